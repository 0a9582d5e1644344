/*
 * Declares a single call that returns a GetArchivingClientsResponse for a user id.
 */
using System.Data.SqlClient;
using AppMsg;

namespace GALLANIX.WebServer.Services
{
    public interface ICVArchiverDbContext
    {
        GetArchivingClientsResponse GetServerList(int userId);
    }
}
