/*
 * Declares authorization and session data access: permission and capability checks on entities,
 * session creation and lookup, directory user login, role and admin queries, security association
 * cloning, entity name and id conversion, and credential reads. Several methods address an entity
 * by up to five type and id pairs. Errors come back in three styles: plain return values, out or
 * ref error code and string pairs, or a tuple carrying errCode and errString.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using CvEntitiesMsg;
using AppMsg;

namespace GALLANIX.WebServer.Services
{
    public interface ICVAuthDbContext
    {
        String GetCommServerGUID();
        /// <summary>
        /// inheritFromchildern is an int here, while GetiDAObjectsWithPermission takes a bool
        /// inheritFromChildren.
        /// </summary>
        bool UserHasPermissionOnEntity(int userId, CvEntitiesMsg.EntityType entityType, int permissionId, int inheritFromchildern, int entityId);
        /// <summary>
        /// allCapabilities defaults to true. The overload below takes int capability ids in a List
        /// rather than Capabilities values and has no such flag.
        /// </summary>
        bool UserHasCapabilitiesOnEntity(int userId, CvEntitiesMsg.EntityType entityType, int entityId, Capabilities[] capabilities, bool allCapabilities = true);
        bool UserHasCapabilitiesOnEntity(int userId, CvEntitiesMsg.EntityType entityType, int entityId, List<int> capabilities);

        /// <summary>
        /// The obsolete message sends callers to the IAuthenticationCacheService indexer, which
        /// returns SessionDetails rather than AppMsg.SessionDetail.
        /// </summary>
        [Obsolete("Do not use this method. Use IAuthenticationCacheService[token] instead.")]
        AppMsg.SessionDetail GetSessionInfo(string sessionGuid, bool updateLastAccessedTime, string location = "");
        bool UserHasCapabilityOnClient(int userId, int clientId, Capabilities capability);
        int CheckPermissionAssocToEntity(int userId, int permissionId, CvEntitiesMsg.EntityType entityType, int entityId);

        /// <summary>
        /// iAnyCapability defaults to 0, the value of Capabilities.EV_ANY_CAPABILITY, and
        /// permission ids are passed as one string.
        /// </summary>
        int UserHasCapabililty(int iUserId, int iAnyCapability = 0, string sPermissionId = "");
        int CheckRepPlanEntitiesSecurity(int planId, int userId, long planSubtype = 0L);

        AppMsg.GetOnePassMemberServersResponse GetMemberServers(AppMsg.GetOnePassMemberServersRequest request, int userId, int localeId);
        AppMsg.ClientMonitoringOperation GetClientMonitoringProperties(int clientId);
        Int32 GetAdminUserId();
        AppMsg.CapabilityMask GetUserCapabilities(int userId, string level);
        (int errCode, string errString, ProcessingInfoBase response) GetPermissionsOnEntity(
            Int32 userId,
            Int32 entityType1,
            Int32 entityId1                        ,
            Int32 entityType2,
            Int32 entityId2                        ,
            Int32 entityType3,
            Int32 entityId3                        ,
            Int32 entityType4,
            Int32 entityId4                        ,
            Int32 entityType5,
            Int32 entityId5,
            Int32 inheritFromChildren = 0,
            Int32 includeNotMappedPermission = 0,
            Int32 apiMode = 1);
        /// <summary>
        /// Unlike GetPermissionsOnEntity above, which requires all five pairs, only the first type
        /// and id pair is required here; the other four pairs, exclude and includeAll default to 0,
        /// and returnVariable defaults to "entity".
        /// </summary>
        GenericEntity GetGenericXMLFromEntityType(
            Int32 entityType1,
            Int32 entityId1,
            Int32 entityType2 = 0,
            Int32 entityId2 = 0,
            Int32 entityType3 = 0,
            Int32 entityId3 = 0,
            Int32 entityType4 = 0,
            Int32 entityId4 = 0,
            Int32 entityType5 = 0,
            Int32 entityId5 = 0, 
            Int32 exclude = 0,
            Int32 includeAll = 0,
            string returnVariable = "entity");
        AppMsg.UMDSProviderAttributeMap GetStaticAttributeList();
        /// <summary>
        /// Takes both a guid string and a tokenStr and returns a String; only loginType is
        /// optional, defaulting to 0.
        /// </summary>
        String CreateQSDKSession(Int32 userId, String clientName, Int32 clientType, Int32 timeout, String deviceId, String guid, string tokenStr, int loginType = 0);

        /// <summary>
        /// Results come back only through the out parameters userId, capability, errorCode and
        /// errorString; canonicalName is optional and defaults to an empty string.
        /// </summary>
        void ADUserLogin(
           string username,
           string domain,
           string groups,
           string userGuid,
           string email,
           out Int32 userId,
           out Int64 capability,
           out Int32 errorCode,
           out string errorString,
           string canonicalName="");
        bool RemoveSessions(ApiMsg.LogoffUsersRequest req);
        AppMsg.CloudAuthorization GetCloudAuthorizationInfo(string email);
        bool IsAdminUser(int userId);

        /// <summary>
        /// Fills its results into ref parameters, so the caller must pass an assigned error code,
        /// error string and GetUserMappings object.
        /// </summary>
        void GetUserRole(
           Int32 userId,
           ref Int32 errorcode,
           ref String errorString,
           ref ApiMsg.GetUserMappings resp);

        /// <summary>
        /// Takes five source and destination entity pairs in fixed positional order, and reports
        /// errors through out errorCode and errorString besides its Int32 return.
        /// </summary>
        Int32 sec_cloneSecurityAssociationsFromEntity(
                            Int32 flags,
                            Int32 callerId,
                            out Int32 errorCode,
                            out String errorString,
                            Int32 srcEntityType1,
                            Int32 srcEntityId1,
                            Int32 destEntityType1,
                            Int32 destEntityId1,
                            Int32 srcEntityType2,
                            Int32 srcEntityId2,
                            Int32 destEntityType2,
                            Int32 destEntityId2,
                            Int32 srcEntityType3,
                            Int32 srcEntityId3,
                            Int32 destEntityType3,
                            Int32 destEntityId3,
                            Int32 srcEntityType4,
                            Int32 srcEntityId4,
                            Int32 destEntityType4,
                            Int32 destEntityId4,
                            Int32 srcEntityType5,
                            Int32 srcEntityId5,
                            Int32 destEntityType5,
                            Int32 destEntityId5,
                            Int32 ownerSecurityAssociation);

        EVGuiMsg.UMDSProviderListResp GetUMDSProviderList(int ownerId, int localeId, EVGuiMsg.UMDSProviderListReq xmlReq, int browserId, int pipeId, int pipeType, int restrictedVisibility, int forViewUserOrGroupInAD = 0);
        Int32 GetRestrictedVisibility();
        List<GenericEntity> GetEntitiesListWithPermission(Int32 userId, Int32 permissionId, EntityType entityType);
        String GetEntitiesWithPermission(Int32 userId, Int32 permissionId, EntityType entityType);
        bool HasPermissionOnEntityType(Int32 userId, String permissionIds, EntityType entityType);
        GenericEntity ConvertEntityNameToId(string xmlReq);
        List<CvEntitiesMsg.GenericEntity> GetiDAObjectsWithPermission(
                int userId,
                Int32 permissionId,
                CvEntitiesMsg.EntityType entityType,
                bool inheritFromChildren = false);
        /// <summary>
        /// Every parameter has a default: pageSize is int.MaxValue, timeStamp is int.MaxValue
        /// widened to long, timeStampLogin is false, userId is 0 and onlyLoggedIn is true.
        /// </summary>
        List<ApiMsg.SessionAudit> GetAuditedSessions(int pageSize = int.MaxValue, long timeStamp = int.MaxValue, bool timeStampLogin = false, int userId = 0, bool onlyLoggedIn = true);

        /// <summary>
        /// Returns three values through out parameters: a user id, a session Guid and a timeout.
        /// </summary>
        void GetTrustedConnectionSession(out int userId, out Guid sessionGuid, out int timeout);
        int GetClientTypeForSession(string sessionId);
        int GetRoleIdFromRoleName(string roleName);

        /// <summary>
        /// Returns a bool and passes login, password and credential XML back through out
        /// parameters.
        /// </summary>
        bool GetAssocToCMCredentials(int credentialId, int assocId, int userId, out string login, out string password, out string credInfoXML);
        void UpdateUserCredential(int userId,bool force=false);

        TMMsgMsg.EntityListResp GetEntityNameMessageIdMapping();
        TMMsgMsg.EntityListResp GetEntityTypeMessageIdMapping();
        ApiMsg.GetWOPIUserPropertiesResp GetWOPIUserProperties(int userId, string property);
        List<SessionDetails> UpdateQSDKSessions(AppMsg.UpdateSessionDetailsRequest request, bool generateSessionsList);
        HashSet<Int32> GetDomainAssociatedWithServiceCommcell(string remoteCommcellName);
        bool GetIsSingleSessionPerUser(int userId);
        AppMsg.GenericResp setServiceCommcellAssociation(string requestXML);
    }
}
