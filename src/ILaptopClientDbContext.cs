/*
 * Declares laptop client operations: lock a client, list client summaries, read one device's
 * properties and list laptops activated by a user or user group; sUserGroupGuids is optional.
 */
using AppMsg;


namespace GALLANIX.WebServer.Services
{
    public interface ILaptopClientDbContext
    {
        GenericEntityResponse LockClient(int userId, int clientId, int value, int localeId);
        LapTopClientLstResp GetClientSummary (LapTopClientListReq req, string sUserGroupGuids = "");
        LapTopClientLstResp GetDeviceProperties(int userId,int clientId);
        LaptopActivatedByUserOrUserGroupResp GetActivatedLaptops(int userId, int localeId, LaptopActivatedByUserOrUserGroupReq req);
    }

}
