/*
 * Declares reads and writes of distributed-system client group settings: one group by id, a user's
 * full group list and the access nodes for an app type, with a single setter that takes a request
 * message.
 */
using AppMsg;
namespace GALLANIX.WebServer.Services
{
    public interface IDistributedSystemDbContext
    {
        GetDistributedSystemClientGroupInfoResp AppGetDistributedSystemClientGroupInfo(int userId, int clientGroupId);
        SetDistributedSystemClientGroupInfoResp AppSetDistributedSystemClientGroupInfo(SetDistributedSystemClientGroupInfoReq request);
        GetDistributedSystemClientGroupInfoListResp AppGetDistributedSystemClientGroupInfoList(int userId);
        GetDistributedSystemAccessNodesResp AppGetDistributedSystemAccessNodes(int userId, int appTypeId);
    }
}
