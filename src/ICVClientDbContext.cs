/*
 * Declares the client-level contract that web-server services depend on. It covers lookups and
 * updates for clients, subclients, backupsets, indexing setup, NAS storage, patch options and
 * infrastructure flags, keyed mostly by integer user, locale, client and subclient ids. Results
 * come back in three styles: typed message objects, plain values, or an int plus error details in
 * out or ref parameters. Callers must check whichever channel a given member uses. A few members
 * can be chained: the plan ids reported by the indexing applicability check are the kind the
 * setup-completion call takes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections.Concurrent;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Callers that hold this interface instead of a concrete class can be given any
    /// implementation, including a test double, without changing call sites.
    /// </summary>
    public interface ICVClientDbContext
    {
        /// <summary>
        /// xmlResp is passed by ref, so the caller must assign it before the call and reads the
        /// reply from the same variable afterwards. errCode and errString are out, so every
        /// implementer has to assign them on any normal return.
        /// </summary>
        int AppGetLaptopsApplicableForMigration(int userId, int localeId, ref string xmlResp, out int errCode, out string errString);

        /// <summary>
        /// The eligible plans are selected by a SIM package id plus seven int switches and ids, and
        /// come back as one plain string with no typed wrapper.
        /// </summary>
        string AppGetEligibleDCPlans(int userId, string simPackageId, int contentAnalyzerEnabled, int entityPolicyEnabled, int ciPolicyEnabled, int cloudType, int appType, int clientId);

        int GetInstance(int serverId);

        /// <summary>
        /// Both the current and the new password travel in the same call. The reply is typed under
        /// CVGuiMsg, not the ApiMsg or AppMsg GenericResp used by other members, so callers cannot
        /// treat these responses as interchangeable.
        /// </summary>
        CVGuiMsg.GenericResp SetUserCredentialsForClient(int userId, int ClientId, string userName, string userCurrentPassword, string userNewPassword);

        string GetClientName(string vmGuid);

        /// <summary>
        /// This member and the next take the same userId, localeId and request-object shape, for
        /// backupset and subclient listings respectively.
        /// </summary>
        AppMsg.GetBackupsetPropertiesResponse AppGetBackupsetListForAdminConsole(int userId, int localeId, AppMsg.GetBackupsetPropertiesRequest req);
		AppMsg.GetSubClientPropertiesResponse AppGetSubclientListForAdminConsole(int userId, int localeId, AppMsg.GetSubClientPropertiesRequest req);

        bool DoesClientNeedCriticalUpdate(int clientId);

        /// <summary>
        /// The i_ and o_ prefixes mark inputs and out parameters. Besides the int result, the
        /// caller receives the resolved plan, its name and owner, a media agent id, the
        /// o_isMAHavePackages flag, o_dcPlanId and error details. Every out value is assigned on
        /// any normal return.
        /// </summary>
        int AppIsClientApplicableForIndexingSetupEx(int i_userId,
                                                    int i_localeId,
                                                    int i_clientId,
                                                    out int o_planId,
                                                    out string o_planName,
                                                    out int o_planOwnerId,
                                                    out int o_mediaAgentId,
                                                    out int o_isMAHavePackages,
                                                    out int o_dcPlanId,
                                                    out int o_errCode,
                                                    out string o_errString);
        /// <summary>
        /// Takes i_serverplanId and i_dcPlanId, which have the same shape as the o_planId and
        /// o_dcPlanId reported by the applicability check above, so that check's results can be
        /// passed straight in.
        /// </summary>
        int AppCompleteClientSetupForAdvancedIndexing(int i_userId,
                                                     int i_localeId,
                                                     int i_clientId,
                                                     int i_serverplanId,
                                                     int i_dcPlanId,
                                                     out int o_errCode,
                                                     out string o_errString);

        /// <summary>
        /// User-group GUIDs arrive as a single string beside the request object, not as a list.
        /// </summary>
        AppMsg.LapTopClientLstResp APPGetLaptopClientList(AppMsg.LapTopClientListReq lapTopClientListReq, string userGroupGUIDs);

        AppMsg.GetIndexingV2EnabledResp GetIndexingV2Enabled(AppMsg.GetIndexingV2EnabledReq request);

        /// <summary>
        /// Several array volume ids are packed into the one string argument.
        /// </summary>
        DM2ContentIndexingMsg.NASClientLUNsResp GetNASClientLUNs(string arryaVolumeIds);

        /// <summary>
        /// Takes no filter and returns the general ProcessingInfoBase type, so callers must know
        /// which concrete content to expect.
        /// </summary>
        ProcessingInfoBase GetNASClients();
        DM2ContentIndexingMsg.NASClientVolumesResp GetNASClientVolumes(int clientId, string StoragePoolIds);
        AppMsg.GetDistributedAppsClientsResponse AppGetDistributedAppsClients(AppMsg.GetDistributedAppsClientsRequest request);
        DM2ContentIndexingMsg.NASClientAggregatesResp GetNASClientAggregates(int clientId);

        /// <summary>
        /// Maps a subclient to its owning client. ICVIDAEntityDbContext.GetClientId(int) has the
        /// same input and output types.
        /// </summary>
        int GetClientIdForSubclient(int subclient);
        bool IsClientOwner(int clientId, int userId);
        /// <summary>
        /// The app type id is the return value, while the subclient's status comes back separately
        /// through the out parameter.
        /// </summary>
        int GetAppTypeIdForSubClient(int subclientId, out int subclientStatus);
        /// <summary>
        /// The bool result reports success. The entity and the Salesforce-instance flag are out
        /// values that are assigned even when the result is false.
        /// </summary>
        bool GetSubclientDetail(int subclientId, out CvEntitiesMsg.GenericEntity genericEntity, out bool isSalesforceInstance);
        bool isSubclientNameUnique(string subclientName);
        CvEntitiesMsg.UserEntity GetUserEntityForSubclient(int subClientId);
        List<CvEntitiesMsg.GenericEntity> GetGenericEntity(int iclientId);
        bool IsMSPCommcell();
        /// <summary>
        /// errCode and errString are ref, so any values the caller puts in are visible to the
        /// implementer and get overwritten with the outcome.
        /// </summary>
        AppMsg.LapTopClientLstResp AppGetDeviceList(string xmlString, ref int errCode, ref string errString);
        AppMsg.GetClientPropertiesResponse AppGetClientPropertiesForAdminConsole(AppMsg.GetClientPropertiesRequest request);
        AppMsg.GetSubClientPropertiesResponse AppGetSubclientProperties(int userId, int localeId, AppMsg.GetSubClientPropertiesRequest request);
        ApiMsg.MQConnectionInfo CT_GetMQConnectionString(int mqClientId);

        int GetClientOwner(int userId, int clientId);
        List<int> GetInstalledPackageList(int iclientId);
        List<int> GetAgentList(int iclientId);

        int GetUserGroupAddedAsClientOwner(int externalGroupId, int clientId);

        AppMsg.Client GetClientDetails(int clientId);
        int GetClientId(string clientName);
        int GetOnboardedSubclientForVM(string vmName);

        string OnboardedUserIdForSubclient(int subclientId);

        AppMsg.GetClientsForIPAddressResponse FetchClientsForIPAddressesFromDB(AppMsg.GetClientsForIPAddressRequest request);
        int GetSubclientIdByClientName(string subclientName, string clientName, string appName, string backupsetName, string instanceName);
        int GetSubclientStatus(int subclientId);
        /// <summary>
        /// Returns nothing and has no out parameters, so a caller learns of a failure only through
        /// an exception.
        /// </summary>
        void InsertClientProperties(int clientId,
                                     int isPIT,
                                     long createdTime,
                                     string attrName,
                                     int attrType,
                                     string newAttrval);

        /// <summary>
        /// Takes both an instance name and an instance id, together with a flag whose values this
        /// declaration does not define.
        /// </summary>
        ApiMsg.GetClientsForRestoreResponse GetDestinationsToRestore(int userId,
                                                                      int clientId,
                                                                      int appId,
                                                                      int flag,
                                                                      string instanceName,
                                                                      int instanceId);

        AppMsg.GetEDiscoveryClientPropertiesResponse AppGetCaseManagerClientProperties(int clientId,
                                                                         int userId);

        IdaMsg.CMCaseDetailsResp CMGetHoldDetails(int caseId);

        AppMsg.GetNFSStoreResp AppGetNFSObjectStore(string xmlString, ref int errCode, ref string errString);

        AppMsg.NFSIndexServerResponse AppGetIndexServersforNFSObjectStore(string xmlString, ref int errCode, ref string errString);

        IdaMsg.CMDefinitionResp CMDefinitionOperations(IdaMsg.CMDefinitionReq definitionReq);

        /// <summary>
        /// Rules come back as an XML string in respXml, alongside the int result and the error
        /// pair. getDisabled is passed as an int rather than a bool.
        /// </summary>
        int AppEntityExtractionRulesGet(int userId, int localeId,
            int propertyLevel, int getDisabled,
            out string respXml, out int errCode, out string errMsg);

        /// <summary>
        /// The quota is a long, so callers must not narrow it to int.
        /// </summary>
        long GetClientGroupQuota(int clientGroupId, int userId, int localeId);

        /// <summary>
        /// Several client names are packed into one string. The reply pairs each client's id and
        /// name with a permission flag, readable by the tuple element names.
        /// </summary>
        List<(int clientId, string clientName, bool hasPermission)> GetClientVisibility(string clientNames, int UserId);

        /// <summary>
        /// The five tuple elements are unnamed, so callers read them by position (Item1 to Item5).
        /// Client ids arrive packed in one string.
        /// </summary>
        List<ValueTuple<int, int, bool, bool, bool>> GetClientFSPackageStatus(string clientIds);

        CvEntitiesMsg.SubClientEntity GetSubclientEntity(int clientId, int appTypeId);

        /// <summary>
        /// respObj is passed by ref, so an implementer may replace the caller's object, not only
        /// fill it in.
        /// </summary>
        void AddStoragePolicyForClients(ref ProcessingInfoBase respObj);

        CvEntitiesMsg.CVDate GetTimeZoneInformation(int timeZoneId);

        /// <summary>
        /// Both this member and the next are keyed by entity id for a single entity type per call,
        /// so mixed types need separate calls.
        /// </summary>
        Dictionary<int, CvEntitiesMsg.EntityBaseInfo> GetEntityBaseInfo(List<int> entityIds, int entityType);
        Dictionary<int, List<CvEntitiesMsg.Tag>> GetTagsInfo(List<int> entityIds, int entityType);
        Dictionary<int, string> GetEntityTypeNameMap();
        int GetMultiCommCellId();
        CvEntitiesMsg.SubClientEntity GetArchiveSubclientEntity(int clientId, int appTypeId);

        /// <summary>
        /// Uses the same ref error-pair convention as AppGetDeviceList: the caller's initial values
        /// are overwritten.
        /// </summary>
        ApiMsg.GetTargetCacheForEntityResp AppGetTargetMongoCacheForEntities(ApiMsg.GetTargetCacheForEntityReq req, ref int errCode, ref string errString);
        AppMsg.GetAdvancedPatchingOptionsResponse GetAdvancedUpdateOptions(int clientID);
        /// <summary>
        /// type selects which patch option the bool value applies to. The result is a plain bool
        /// with no error detail.
        /// </summary>
        bool SetPatchOptions(int clientID, int type, bool value);
        string GetVMClientAssociation(AppMsg.AssociateVMToPlanRequest reqXML);

        /// <summary>
        /// osFlag defaults to 0. The default comes from this declaration when a caller goes through
        /// the interface, whatever an implementing class declares.
        /// </summary>
        TMMsgMsg.GetClientsForPackage getCloudAppsProxyList(AppMsg.CloudAppsInstanceType cAppInstance, int userId, int localeId, int osFlag = 0);
        List<CvEntitiesMsg.ClientEntity> GetClientEntitiesForIds(List<int> clientIds);

        /// <summary>
        /// Takes the same client, instance and archival triple as
        /// ICVIDAEntityDbContext.GetDefaultSubclientEntityForDistributedClient.
        /// </summary>
        AppMsg.DataAccessNodes GetDataAccessNodes(int clientId, int instanceId, bool isArchival);

        AppMsg.GetAdditionalSettingsResponse GetAdditionalSettingsForAC(int userId);

        AppMsg.GetSalesforcePropertiesResponse GetSalesforceProperties(AppMsg.GetSalesforcePropertiesRequest request);
        ApiMsg.GetCloudAppsAccessNodesResp GetCloudAppsAccessNodes(ApiMsg.GetCloudAppsAccessNodesReq request);
        /// <summary>
        /// Returns the backup set id and hands back the subclient id through the out parameter.
        /// </summary>
        int GetCloudLaptopBackupSetId(int clientId, out int subclientId);
        AppMsg.GetSourceBackupContentResp GetSourceBackupContentFromDB(int loggedInUserId, int clientId, int appTypeId);
        int GetSalesforceInstanceForNameChange(int clientId);

        /// <summary>
        /// Returns an untyped DataTable, so callers read its columns by name or index.
        /// </summary>
        DataTable ValidateClientForEpicServer(string clientIds);
        /// <summary>
        /// The bool reports whether a default was found. The out id is assigned either way.
        /// </summary>
        bool GetDefaultWebServerClientId(out int defaultWSClientId);
        /// <summary>
        /// The flag is set as an int, while GetClientIsInfrastructureMachineFlag below reads it
        /// back as a bool.
        /// </summary>
        ApiMsg.GenericResp SetClientIsInfrastructureMachineFlag(int userId, int localeId,
            int clientId, int setAsInfrastructureMachine);
        bool GetClientIsInfrastructureMachineFlag(int clientId);
    }
}
