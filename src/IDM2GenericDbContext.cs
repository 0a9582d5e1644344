/*
 * Declares a favorites store: items are added and removed as DataTable rows and read back for a
 * user and client as a FavoriteItem list.
 */
using System.Collections.Generic;
using System.Data;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using CVGuiMsg;
using DM2ContentIndexingMsg;
using EVGuiMsg;
using IdaMsg;
using LogMonitoringMsg;
using WorkflowMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IDM2GenericDbContext
    {
        bool AddFavorites(DataTable tblItems);
        List<FavoriteItem> GetFavorites(int userId, int clientId);
        bool RemoveFavorites(DataTable tblItems);
    }
}
