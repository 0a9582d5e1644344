using System.Data.SqlClient;
using AppMsg;
using CVXmlManagedMsgStandard;
using CommonUtility;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Lists the archiving servers a user can see.
    /// </summary>
    public interface ICVArchiverDbContext
    {
        GetArchivingClientsResponse GetServerList(int userId);
    }
}
