/*
 * Declares snapshot, clone, replication and storage-provisioning queries. Most snapshot and clone
 * members take the user id, locale and a typed request, while the MMSProv members take a single
 * request message and often return that same type. The contract sets no shared state or call
 * order.
 */
using AppMsg;
using ApiMsg;
using EVGuiMsg;
using CVGuiMsg;
using IdaMsg;
using StorageProvisioningMsg;
using WorkflowMsg;
using System.Data.SqlClient;
using System.Collections.Generic;
using DM2ContentIndexingMsg;
namespace GALLANIX.WebServer.Services
{
    public interface IIntelliSnapDbContext
    {
        GetVMSnapshotResp GetSnapShots(int userId, int locale, GetVMSnapshotReq request);
        SnapCloneOperationResponse SnapCloneOperation(int userId, int locale, SnapCloneOperationRequest request);
        GetVolumesOfSnapCloneResponse GetVolumesOfSnapClone(int userId, int locale, GetVolumesOfSnapCloneRequest request);
        NASClientSnapsResp GetNASClientSnaps(int userId, int locale, NASGenericReq request);
        /// <summary>
        /// Takes the request as a string; the four SqlParameter arguments are ref, so the caller
        /// builds them first and reads the response, the client list and the error values from them
        /// after the call, and the call may also replace them.
        /// </summary>
        void ExecuteAppSetArrayAssociationToClient(string request, int userId, ref SqlParameter x_xmlResponse, ref SqlParameter strClientswithNoArray, ref SqlParameter errCode, ref SqlParameter errMsg);
        /// <summary>
        /// strClientIds carries the client ids as one string rather than a list; the result is an
        /// IEnumerable&lt;int&gt; that callers enumerate.
        /// </summary>
        IEnumerable<int> GetApplicableSubclientsForAssociation(UpdateClientAssociationToSnapPlan request, string strClientIds);
        MMSProvInfo RenewLuns(int userId, int locale, MMSProvInfo request);
        GetVolumesOfSnapBackupResponse GetVolumesOfSnapBackup(int userId, int locale, GetVolumesOfSnapBackupReq request);
        GetAvailableClonesResp GetAvailableClones(int userId, int locale, GetAvailableClonesReq request);
        GetClientInfoResp GetCloneSourceTarget(int userId, int locale, GetClientInfoReq request);
        GetDatabaseDetailsResp GetDatabaseDetails(int userId, int locale, GetClientInfoReq request);
        GetDatabaseClientsResp GetDatabaseClients(int userId, int locale, GetClientInfoReq request);
        GetClientForWorkflowResp GetWorkflowClient(int userId, GetClientForWorkflowReq request);
        MMSProvGUIResponseLunsTable GetLunsResp(MMSProvInfo req);
        MMSProvGUIResponseHostsTable GetHostsResp(MMSProvInfo req);
        /// <summary>
        /// Has the same signature as GetHostsResp above, so callers tell the two apart only by
        /// name.
        /// </summary>
        MMSProvGUIResponseHostsTable GetClientsResp(MMSProvInfo req);
        MMSProvLUNImport ListLunsToImportResp(MMSProvInfo req);
        MMSProvInfo GetAddCapabilitiesResp(MMSProvInfo req);
        MMSProvArrayFamilyInfo GetArraysResp(MMSProvArrayFamilyInfo req);
        MMSProvInfo GetHostDetailsResp(MMSProvInfo req);
        /// <summary>
        /// Unlike the other MMSProv members, takes plain values instead of a request message.
        /// </summary>
        MMSProvFeatureList GetFeatureIdsResp(int iUser, int iDef, string sPermission);
        MMSProvRegHostReportsInfo GetHostReports(MMSProvArrayFamilyInfo req);
        MMSProvInfo GetIdentifiersResp(MMSProvInfo req);
        MMSProvInfo ImportStorageResp(MMSProvInfo req, int reserveInt, string reserveStr);
        MMSProvInfo GetListLunsToMountResp(MMSProvInfo req);
        MMSProvPolicyInfo GetSProvListPolicyResp(MMSProvPolicyInfo req);
        MMSProvAllocationPolicyTypeList GetSProvListPolicyTypeResp(MMSProvAllocationPolicyType req);
        MMSProvInfo GetUnMapParamsResp(MMSProvInfo req);
        MMSProvInfo GetLunDetailsResp(MMSProvInfo req);
        MMSProvInfo GetVendorReport(MMSProvArrayFamilyInfo req);
        MMSProvArrayFamilyInfo GetStoragePoolsResp(MMSProvArrayFamilyInfo req);
        MMSProvAllocationPolicy GetDeletePolicyResp(MMSProvAllocationPolicy req);
        MMSProvInfo GetPolicyStorageInfoResp(int policyId, MMSProvAllocationPolicy req);
        /// <summary>
        /// The region mapping pair is keyed differently: AddRegionMapping takes a copy id and a
        /// RegionMap, while ListRegionMapping takes a request message.
        /// </summary>
        AddRegionMappingResp AddRegionMapping(int copyId, RegionMap regionMap);
        ListRegionMappingResp ListRegionMapping(ListRegionMappingReq request);
        GetReplicationVendorsResp GetReplicationVendorEntities(int userId, int locale);
    }
}
