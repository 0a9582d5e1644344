using System.Collections.Generic;
using System.Data;
using static GALLANIX.WebServer.Services.ApiMsg;
using static GALLANIX.WebServer.Services.AppMsg;
using static GALLANIX.WebServer.Services.CvEntitiesMsg;
using static GALLANIX.WebServer.Services.CVGuiMsg;
using static GALLANIX.WebServer.Services.DM2ContentIndexingMsg;
using static GALLANIX.WebServer.Services.EVGuiMsg;
using static GALLANIX.WebServer.Services.IdaMsg;
using static GALLANIX.WebServer.Services.LogMonitoringMsg;
using static GALLANIX.WebServer.Services.WorkflowMsg;
using unity = GALLANIX.WebServer.Services.UnifiedSearchMsg;
using DBObject = CVXmlManagedMsgBaseStandard.DBObjectPSM;
using Base = CVXmlManagedMsgBaseStandard;
using TaskMgmt = CVXmlManagedMsgTaskMgrStandard;
using Workflow = CVXmlManagedMsgWorkflowStandard;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Data-access contract for a user's favourite items.
    /// </summary>
    public interface IDM2GenericDbContext
    {
        /// <summary>
        /// Items are passed as a DataTable, so the column layout must match what the implementation
        /// reads.
        /// </summary>
        bool AddFavorites(DataTable tblItems);
        List<FavoriteItem> GetFavorites(int userId, int clientId);
        /// <summary>
        /// Takes the same DataTable shape as AddFavorites.
        /// </summary>
        bool RemoveFavorites(DataTable tblItems);
    }
}
