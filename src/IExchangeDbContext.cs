/*
 * Declares Exchange agent lookups. EmailDiscover takes its request by ref, so the call may replace
 * the caller's object; the two property getters return a string and also hand back propertyValue
 * as out.
 */
using AppMsg;
using CVGuiMsg;
using ApiMsg;
using IdaMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IExchangeDbContext
    {
        bool EmailDiscover(ref EmailDiscoverReq req);
        AdminConsoleExchangeClientsResp GetExchangeClients(GetAdminConsoleExchangeClientsReq request);
        string GetExchangeAgentProperty(int subclientId, string propertyName, out string propertyValue);
        string GetExchangeMailboxBackupsetType(int subclientId, string propertyName, out string propertyValue);
    }
}
