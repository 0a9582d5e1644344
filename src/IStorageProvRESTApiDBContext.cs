/*
 * Declares storage provisioning database calls that mostly take an MMSProv message and return one,
 * covering allocation policies, host registration, capabilities, users and LUN reassignment.
 */
using StorageProvisioningMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IStorageProvRESTApiDBContext
    {
        MMSProvAllocationPolicy GetSProvCreatePolicyResp(MMSProvAllocationPolicy req);
        MMSProvAllocationPolicyType GetCreatePolicyTypeReq(MMSProvAllocationPolicyType req);
        MMSProvGUIResponseHostsTable RegisterHostsResp(MMSProvInfo req);
        MMSProvGUIResponseHostsTable UnRegisterHostsResp(MMSProvInfo req);
        /// <summary>
        /// GetOS and GetSProvUsersResp take no request.
        /// </summary>
        MMSProvInfo GetOS();
        MMSProvGroupInfo GetSProvUsersResp();
        MMSProvInfo GetRemoveCapabilitiesResp(MMSProvInfo req);
        MMSProvAllocationPolicy GetSProvUpdatePolicyResp(MMSProvAllocationPolicy req);
        MMSProvPolicyInfo GetPolicyInfoResp(MMSProvAllocationPolicy req);
        MMSProvInfo GetReAssignLunsToUserResp(MMSProvInfo req);
    }
}
