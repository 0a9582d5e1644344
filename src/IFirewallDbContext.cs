/*
 * Declares one per-user query that returns a ProcessingInfoBase message.
 */
using AppMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IFirewallDbContext
    {
        ProcessingInfoBase GetFirewallEnabledEntitiesResp(int userId);
    }
}
