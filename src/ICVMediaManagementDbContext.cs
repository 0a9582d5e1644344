/*
 * Declares media management queries against the database. They cover mount paths, media agents,
 * storage policies and their copies, storage replication entities, infrastructure and resource
 * pools, and deduplication support. Lookups take explicit ids or typed request objects.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public interface ICVMediaManagementDbContext
    {
        EVGuiMsg.MediaAgentMountPathInfo GetMountPathInfo(int i_userId, int i_libraryId, int i_mountPathId, int i_isSummary);
        /// <summary>
        /// Errors come back through ref o_errorCode and o_errStr in addition to the returned
        /// ProcessingInfoBase. Switches such as i_extendedInfo and i_excludeDeconfigured are passed
        /// as ints, not bools.
        /// </summary>
        ProcessingInfoBase GetMediaAgents(int i_userId, int i_localeId, int i_extendedInfo, int i_excludeDeconfigured, int i_includeMAWithWebserverOnly, ref int o_errorCode, ref string o_errStr);
        Int32 GetDefaultSnapCopy(int storagePolicyId);
        int GetMediaAgentForLibrary(int libraryId);
        /// <summary>
        /// Every parameter after oUser has a default, so a call with only the user uses capability
        /// 4 and leaves all the flags false.
        /// </summary>
        AppMsg.UserStoragePolicyMsg GetStoragePolicesForUser(CvEntitiesMsg.UserEntity oUser, bool fetchOnlyCIEnabledPolicies = false, int userCapability = 4, bool bNoPlanEntities = false, bool getAllSchedules = false);
        AppMsg.StoragePolicyInfoResp GetStoragePolicyProperties(int iSpId, int iUserId, int iPrimaryCopyOnly);
        /// <summary>
        /// Overloads GetMediaAgents by parameter list: a call with only a user id binds here and
        /// returns a registered-sites response instead of ProcessingInfoBase.
        /// </summary>
        DM2ContentIndexingMsg.WARegisteredSitesResp GetMediaAgents(int userId);
        AppMsg.GetFBRMAList GetFBRMAList(AppMsg.OSType osType, int userId, int localeId);
        AppMsg.InfrastructurePoolResp GetInfrastructurePoolDetails(AppMsg.InfrastructurePoolGetReq request);
        AppMsg.GetReplicationStoragePolicyListResp GetReplicationStoragePolicyList(AppMsg.GetReplicationStoragePolicyListReq req);
        AppMsg.GetReplicationStoragePolicyCopyListResp GetReplicationStoragePolicyCopyList(AppMsg.GetReplicationStoragePolicyCopyListReq req);
        AppMsg.GetStorageReplicationEntityDetailsResp GetStorageReplicationEntityDetails(AppMsg.GetStorageReplicationEntityDetailsReq req);
        AppMsg.GetStorageReplicationEntityListResp GetStorageReplicationEntityList(AppMsg.GetStorageReplicationEntityListReq req);
        AppMsg.SetStorageReplicationEntityResp SetStorageReplicationEntity(AppMsg.SetStorageReplicationEntityReq req);
        bool DoesStorageSupportDeduplication(CvEntitiesMsg.StoragePoolEntity entity);
        String ArchGetStoragePolicyCopyInfoWithPrecedenceForAC(int i_BackupSetId, int i_SubclientId, int i_UserId);
        ApiMsg.GetResourcePoolDetailsResp GetResourcePoolFromPlan(Int32 planId, ApiMsg.ResourcePoolAppType resourcepoolAppType, Int32 storagePoolId, Int32 userId, Int32 localeId);
        ApiMsg.DeleteResourcePoolResp DeleteResourcePool(ApiMsg.DeleteResourcePoolReq request);

    }
}
