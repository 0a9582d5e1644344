/*
 * Declares entity-level operations for clients, subclients, virtualization, replication monitors,
 * client properties, anomaly records and indexing setup. Inputs are mostly user, locale, client
 * and subclient ids. Results use typed responses, tuples, or ref and out parameters, and several
 * older-style members return void and fill ref nullable ints. With ref parameters the caller must
 * assign every variable before the call, even ones that are pure outputs.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface ICVIDAEntityDbContext
    {
        AppMsg.GetClientPropertiesResponse EligibleClientsForSubclientPolicy(int userId);

        int GetClientCount(int userId);
        
        AppMsg.GetClientPropertiesResponse GetClientsForEdgeMode(
            AppMsg.GetClientPropertiesRequest request,
            int userId, int localeId);

        AppMsg.CloudAppsClientsResponse GetCloudAppsClientsList(int userId, int cloudAppType, uint localeId);

        /// <summary>
        /// login and password are ref, so the caller's values go in and may be replaced, alongside
        /// the returned credential object.
        /// </summary>
        CommonMsg.UserPassword GetElteraImpersonationCredentials(ref string login, ref string password);

        void MapVirtualServerInstanceTypes(AppMsg.GetClientPropertiesResponse resp);

        /// <summary>
        /// Returns void; the status comes back only by overwriting the caller's flag.
        /// </summary>
        void GetCommCellRegistrationStatus(int userId, ref int flag);

        /// <summary>
        /// userId is nullable. filterVendorId defaults to -1 when omitted through this interface.
        /// </summary>
        int GetSubClientCountWithStoragePolicyforAppType(int? userId, int appTypeId, int cloudAppType, int filterVendorId = -1);

        CvEntitiesMsg.MediaAgentEntity GetActiveMediaAgent(int subclientId, long fromDate, long toDate, int localeId);

        /// <summary>
        /// The o_ values are ref int? and ref string, not out, so the caller must initialize them
        /// before the call even though they carry results.
        /// </summary>
        int AppGetVSPseudoClientServerInfo(int i_clientId,
                                        string i_clientName,
                                        ref int? o_instanceId,
                                        ref int? o_serverType,
                                        ref string o_machineName,
                                        ref string o_userName,
                                        ref string o_userPassword);
        (AppMsg.VMStatusInfoResp resp, bool success) GetVMStatusInfo(long fromDate, long toDate, AppMsg.VmStatusEnum status, string orderByClause, Tuple<int, int> pagingInfo, int filterProviderId, int userId, int localteId);

        (AppMsg.VMStatusInfoResp resp, bool success) GetVMStatusInfo(string guid, int userId, int localeId);
        (AppMsg.VMStatusInfoResp resp, bool success) GetVMStatusInfo(AppMsg.VMStatusInfoReq vmStatusInfoReq);
        (AppMsg.VMStatusInfoResp resp, bool success) GetVMStatusInfoForUser(AppMsg.VMStatusInfoReq vmStatusInfoReq);

        /// <summary>
        /// The VSA client list is filtered by vendor and install OS type. The next member with the
        /// same filters returns clients together with client groups.
        /// </summary>
        TMMsgMsg.GetClientsForPackage GetVSAClientsList(CommonMsg.VSVendor filter, TMMsgMsg.InstallOSType platform, int userId, int localeId);

        TMMsgMsg.GetClientsForPackage GetTenantClientsForAdminAccount(int instanceId);

        ApiMsg.GetVSAClientsAndClientGroups GetVSAClientsAndClientGroups(CommonMsg.VSVendor filter, TMMsgMsg.InstallOSType platform, int userId, int localeId);

        VirtualServerMsg.VMSubClientEntity GetVMSubclientContent(int subclientId, int contentType);

        /// <summary>
        /// The new content object replaces the subclient's content as one unit. The reply is a
        /// CVGuiMsg.GenericResp.
        /// </summary>
        CVGuiMsg.GenericResp SetSubclientContent(int subclientId, VirtualServerMsg.VMSubClientEntity newContentObj, int userId, int localeId);

        /// <summary>
        /// The nullable int lets a result of null be distinguished from any number.
        /// </summary>
        int? CanUserManageSubclient(int subclientId, int userId);

        AppMsg.MemberServers GetVirtualServerProxies(int pseudoClientId);

        void PopulateVirtualServerProperties(int pseudoClientId, EVGuiMsg.GetVirtualMachineDestinationsReq request);

        AppMsg.VSABackUpVMListResponse FetchVMListFromDB(int userId);
        ApiMsg.GetServerClientResponse GetServerClientList(ApiMsg.GetServerClientRequest request);
        /// <summary>
        /// The bool reports whether the property was found. propertyValue is assigned either way.
        /// </summary>
        bool GetClientProperty(int clientId, string propertyName, out string propertyValue);
        ApiMsg.GetClientsForPackageResponse GetClientsForPackageForHealthCare(ApiMsg.GetClientsForPackageRequest request, int userId);

        AppMsg.GetSubClientPropertiesResponse GetExchangeSubclient(int userId);

        AppMsg.GetDistributedAppsClientsResponse FetchDistributedAppsClientsDetailFromDB(AppMsg.GetDistributedAppsClientsRequest request);
        int GetApplicationId(int subclientId);
        int GetSubTaskId(int taskId, int opType);
        BlockReplicationMsg.GetBlockReplicationInfoResp GetContinousReplicationMonitors(BlockReplicationMsg.GetBlockReplicationInfoReq request);
        AppMsg.LiveSyncReplicationResp GetLiveSyncReplicationMonitors(AppMsg.LiveSyncReplicationReq request);
        /// <summary>
        /// Update returns a replication response, while delete below returns a GenericResp.
        /// </summary>
        AppMsg.VSAReplicationResp UpdateStreamingReplicationMonitors(AppMsg.SetVSAReplicationReq request, int userId, int localeId);

        AppMsg.GenericResp DeleteStreamingReplicationMonitors(AppMsg.DeleteVSAReplicationReq request, int userId, int localeId);
        int GetRPOForSubclient(int subclientId);

        ApiMsg.DBPointSolutionInfoResp AppGetDBPointSolutionInfo(int userId);

        AppMsg.BigDataAppInstanceDetailsResponse AppGetDistributedClusterTypeInstanceList(int userId, int appType, int clusterType);

        CVGuiMsg.SLA_Entity RptGetSLAByVSAWrapper(int userId, int clientId, int appId);

        CVGuiMsg.SLA_Entity RptGetSLAByDBAgentWrapper(int userId, int appId);

        bool IsSubclientCreationAllowed(AppMsg.CreateSubClientRequest req);

        CvEntitiesMsg.GenericEntity GetClientInfoFromBackupSet(int backupsetId);
        CvEntitiesMsg.GenericEntity GetClientInfoFromSubclient(int backupsetId);
        /// <summary>
        /// Every result is a ref nullable or ref string that the caller must initialize first.
        /// errCode, hasChanged and propId come back through them, since the method returns void.
        /// </summary>
        void setClientProperty(int clientId, string propName, int propType, string propValue, ref int? errCode, ref int? hasChanged, ref int? propId, ref string errString);
        /// <summary>
        /// The request is passed by ref, so an implementer may replace the caller's object.
        /// </summary>
        void SetlaptopClientProperty(ref AppMsg.LapTopSetClientPropsReq request);
        CvEntitiesMsg.GenericEntity GetClientInformation(int clientId);
        List<CvEntitiesMsg.ClientEntity> GetClientGroupMembers(int clientgroupId);
        String GetClientHostName(int clientId);
        /// <summary>
        /// Both the vendor and the volume calls fill the caller's ref object and return void.
        /// </summary>
        void GetVendors(ref StorageProvisioningMsg.MMSProvInfo request);
        void GetVolumes(ref StorageProvisioningMsg.MMSProvStoragePoolInfo request);
        /// <summary>
        /// scEntity is ref, so it must be assigned before the call and holds the result afterwards.
        /// </summary>
        void GetVMSubclientId(string vmGuid, ref CvEntitiesMsg.SubClientEntity scEntity);
        string GetPlanNameforId(int newPlanId);
        int GetAssociatedPlan(int requestedUserId);
        ApiMsg.GenericResp AppPlanUpdateV2(int userId, int localeId, ApiMsg.UpdatePlanReq request);
        /// <summary>
        /// Uses nullable ref inputs and outputs. subclientId, apptype and instanceId may be passed
        /// as null.
        /// </summary>
        void AppIsClientApplicableForIndexingSetup(int userId, int localeId, int? subclientId, int? apptype, int? instanceId, ref int? isOperationApplicable, ref int? hypervisorClientId, ref int? errCode, ref string errMsg);
        /// <summary>
        /// Unlike the out-parameter version in ICVEdgePlanDbContext, every output here is a ref
        /// int? or ref string that callers must initialize.
        /// </summary>
        void AppValidatePlanTypeForSubclient(int userId, int localeId, int? subclientId, int PlanSubtype, ref int? planId, ref string planName, ref int? planOwnerId, ref int? MAServerPlanClientId, ref int? isMAHavePrerequisitePackage, ref int? associatedDCPlanId, ref int? errCode, ref string errMsg);
        /// <summary>
        /// Returns a reference Tuple read as Item1 and Item2, not a ValueTuple.
        /// </summary>
        Tuple<int, string> LockClient(int i_userId, int i_entityId, int i_value, int i_type, int i_localeId);
        /// <summary>
        /// Combines a request object with out values for applicability, app type, client, plan and
        /// the error pair, on top of the int result.
        /// </summary>
        int AppIsEntityApplicableForIndexingSetup(int userId, int localeId, int subclientId, int backupsetId, ProcessingInfoBase xmlRequest, out int isOperationApplicable, out int apptype, out int clientId, out int planId, out int errCode, out string errString);
        string UpdateVMWareHostValue(int clientId, string newName, int userId, int localeId);
        (int errorCode, string errString) AppWebEditPendingFileSet(ApiMsg.EdgeWebEditFileInfo req);
        (ApiMsg.EdgeWebEditFileInfo, int errorCode, string errString) AppWebEditPendingFileGet(int userId);
        AppMsg.LapTopClientLstResp GetFLAClientList(AppMsg.LapTopClientListReq req);
        AppMsg.AppGetADClientsResp AppGetADClients(int userId, int apptypeId);
        AppMsg.GetAzureADMemberServersResponse AppGetAzureADMemberServers(int userId);
        /// <summary>
        /// taskId defaults to 0 when omitted through this interface.
        /// </summary>
        TMMsgMsg.GetTaskListResp GetReplicationGroups(int userId, int localeId, int applicationId, int appGroupId, int taskId = 0);
        AppMsg.GetSubClientPropertiesResponse GetExchangeComplianceArchiverSubclient(int userId);
        /// <summary>
        /// The bool reports success. clientVersion is assigned either way.
        /// </summary>
        bool GetSPVersionInfo(int clientId, out AppMsg.SPVersionInfo clientVersion);
        List<String> GetUserGroupsOfUser(int userId);
        void GetSubclientEntityDetails(int subclientId, ref CvEntitiesMsg.SubClientEntity subEntity);
        ApiMsg.AnomalyClientList GetAnomalyClientList(ApiMsg.AnomalyClientListReq req);
        /// <summary>
        /// Takes a collection of package-id collections, so several package groups can be checked
        /// in one call.
        /// </summary>
        ICollection<int> ClientsWithInstalledPackages(ICollection<ICollection<int>> packages);
        CvEntitiesMsg.BackupSetEntity GetBackupsetEntityDetails(int backupsetId);
        AppMsg.GetClientPropertiesResponse AppGetClientListToInstallPackages(AppMsg.GetClientPropertiesRequest req);
        AppMsg.GetAgentsListRes GetAgentsList(AppMsg.GetAgentsListReq req);
        /// <summary>
        /// Maps a subclient to its client, with the same types as
        /// ICVClientDbContext.GetClientIdForSubclient.
        /// </summary>
        int GetClientId(int subclientId);
        int GetAppTypeByPackageId(int clientId, int packageId);
        int GetVMClientId(string vmGuid);
        List<int> GetAppIdsForAppGroup(int appGroupId);

        ApiMsg.PruneAnomalyRecordsResp PruneAnomalyRecord(int userId, ApiMsg.PruneAnomalyRecordsReq request);
        ApiMsg.AnomalyInfoResp GetClientAnomalyRecord(int userId, ApiMsg.GetAnomalyInfoReq request);
        /// <summary>
        /// Takes the same client, instance and archival triple as
        /// ICVClientDbContext.GetDataAccessNodes.
        /// </summary>
        CvEntitiesMsg.SubClientEntity GetDefaultSubclientEntityForDistributedClient(int clientId, int instanceId, bool isArchival);
    }
}
