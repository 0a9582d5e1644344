/*
 * Declares Office 365 cloud-app queries for OneDrive users and policy associations, member
 * servers, pseudo clients, connection properties and client overviews, plus one OneDrive Azure
 * properties update. Some members key a client by client id and others by backupset id.
 */
using GALLANIX.WebServer.Services;
using AppMsg;
using IdaMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IOffice365DbContext
    {
        GetCloudAppAssociationsResp GetOneDriveUserPolicyAssociation(GetCloudAppPolicyAssociationReq req);
        GetOneDriveAllUsersResp GetOneDriveV1ClientUsers(GetOneDriveAllUsersReq request);
        GetO365MemberServersResponse GetO365MemberServers(int userId, int cloudType);
        GetExchangeCloudAppUserResponse GetOffice365User(GetExchangeCloudAppUserRequest request);
        OneDriveInstance UpdateOneDriveV1AzureProperties(UpdateInstancePropertiesRequest request);
        OneDriveInstance GetOneDriveAzureProperties(int ClientId);
        GetOffice365OneDriveV2PseudoClientsResp GetO365CloudAppsPseudoClients();
        Office365PseudoClientsResp GetOffice365PseudoClients(GetOffice365PseudoClientsReq request);
        Office365ConnectionProperties GetOffice365ConnectionProperties(int clientId, int userId);
        Office365ClientInfoResp GetOffice365ClientInfo(int backupsetId, int userId);
        Office365ClientOverviewResp GetOffice365Overview(int backupsetId, int userId, int mode);
        Office365PseudoClientsResp GetSharePointOnPremClients(GetOffice365PseudoClientsReq request);

        /// <summary>
        /// Returns a bool and hands the value back as a string through the out propertyValue, not
        /// as a numeric count.
        /// </summary>
        bool GetOffice365BackupsetCount(int clientId, out string propertyValue);
    }
}
