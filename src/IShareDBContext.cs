/*
 * Declares database operations behind file shares: share lookup by id, invitation email and invite
 * list handling, notification subscriptions, resolving users and groups for permissions, and edge
 * client checks and block listing. Several lookups hand results back through ref parameters, so
 * callers must assign every such variable before the call.
 * ToggleNotificationAndAlertSubscriptionsForUserOnShare has two overloads, one taking the request
 * as an XML string and one taking a typed AddShareNotificationSubscriptionReq.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IShareDBContext
    {
        /// <summary>
        /// Returns a bool while the share's path, name, client, subclient, owner, status, config
        /// XML and password details come back through ref arguments, each of which the caller must
        /// assign first.
        /// </summary>
        public bool GetShareInfoForShareId(int shareId, ref string osharePath, ref string oshareName, ref int oClientId, ref string oclientName, ref int oAppTypeId, ref int oSubclientId, ref int oUserId, ref string ouserName, ref string ouserGuid, ref int oStatus, ref int ociEnabled, ref int oCloudId, ref int odirectory, ref XElement oxmlConfig, ref int osharedBy,
          ref string password, ref bool isPswdSet);

        public string GetInviteEmailBody(int shareId, int inviteeUserid, int localeid);

        /// <summary>
        /// isalreadyRequested is an out flag, so it is always set on return; toDelete defaults to
        /// false.
        /// </summary>
        public void UpdateShareInviteDetails(int shareId, int userId, out bool isalreadyRequested, bool toDelete = false);

        public List<ShareInviteRequestor> GetShareInviteList(int shareId);

        public ApiMsg.GenericResp ToggleNotificationAndAlertSubscriptionsForUserOnShare(string addShareNotificationReqXml, int userId, int localeId = 0);

        public List<UserGroupDetails> GetUserAndGroupDetailsForPermissions(List<int> userIds, List<int> groupIds);

        public FileStoreShares AppGetFileStoreShares(UserEntity userEntity);

        public List<UserGroupDetails> GetAllShareToUsersForEdgeClientByPath(List<string> syncPaths);

        public List<int> GetShareIdsForTheUserByFileGuids(List<string> syncPaths, int userId);

        public Dictionary<int, List<int>> GetClientIdByShareIds(List<int> shareIds);

        public bool IsEdgeClient(int clientId);

        public int GetEdgeDriveSubClient(int userId);

        public List<int> GetLocalGroupsForUser(int userId);

        public ApiMsg.GenericResp ToggleNotificationAndAlertSubscriptionsForUserOnShare(AddShareNotificationSubscriptionReq request, int localeId, int userId);

        public GetShareNotificationSubscriptionResp GetNotificationAndAlertSubscriptionsForUserOnShare(int shareId, int localeId, int userId);

        public List<ClientEntity> GetClientInformation(List<int> lstClientId);

        /// <summary>
        /// The request is passed by ref, so an implementation may fill ids into it or replace the
        /// caller's object entirely.
        /// </summary>
        public void PopulateIdsFromUserAndGroupNames(ref AddPermissionsReq xmlReq, int userId, int localeId);

        public bool IsClientBlackListed(List<int> lstClient, int userId);

        public bool blackListEdgeDriveClients(int subclientId, List<int> clientIdList, BlackListOperation operation);

        public bool GetShareFolderInfoForUserAndPath(int userId, string path, ref int shareId, ref int status);
    }
}
