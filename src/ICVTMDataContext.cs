/*
 * Declares the task manager's database operations. They cover security checks, job and option
 * inserts, job ids, replication and live sync run decisions, sync processing, maintenance and
 * schedule pattern reads. Many methods take a CommServDBORMContext from the caller, so several
 * calls can share one context. Error codes and strings come back through ref parameters, often
 * nullable ints.
 */
using System;
using System.Xml;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Xml.Linq;


namespace GALLANIX.WebServer.Services
{
    public interface ICVTMDataContext
    {
        void TM_SecurityCheckForTask(int userId, int localeId_in, int? operation, ref String xmlText, CommServDBORMContext dbContext);
        List<GetStoragePolicyForUserResult> daGetStoragePolicyForUser(int user_id, CommServDBORMContext dbContext);
        /// <summary>
        /// Unlike the other insert calls, this one takes nullable ids, a non-nullable ref errorCode
        /// and no database context.
        /// </summary>
        void TM_InsertJobResubmitOptions(int? i_taskId, int? i_userId, long? i_submitjobId, ref int errorCode, ref String errorString);

        XElement TM_GetXMLJobOptions(long jobId);
        /// <summary>
        /// TM_setAlert takes the caller's context while TM_removeAlert does not, so the two calls
        /// cannot be assumed to run on the same context.
        /// </summary>
        void TM_setAlert(int i_taskId, int alertId, CommServDBORMContext dbContext);
        void TM_removeAlert(int i_taskId, int alertId);
        /// <summary>
        /// o_jobId goes in, NULL when it is null, and comes back with the procedure's job id.
        /// </summary>
        void TM_InsertJobOptions(int i_jobRequestId, int i_taskId, int i_subTaskId, int i_userId, string i_association, ref long? o_jobId, ref int? errorCode, ref string errorString, CommServDBORMContext dbTbl);
        XElement AppLiveSyncReplicationsGetInfo(String i_xmlString);
        /// <summary>
        /// Returns an int while also reporting through nullable ref errorCode and errorString.
        /// </summary>
        int TM_AddMissingEnities(int i_taskId, int i_subTaskId, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        int TM_AddBitOptions(int i_taskId, int i_subTaskId, int i_subTaskType, ref int? errorCode, ref string errorString, CommServDBORMContext db);

        /// <summary>
        /// Each of the three pattern readers is void and hands back only the error code and string
        /// by ref.
        /// </summary>
        void TM_GetContinuousPatterns(ref int oErrorCode, ref string oErrorString);
        void TM_GetJobCompletedPatterns(ref int oErrorCode, ref string oErrorString);
        void TM_GetVSAJobCompletedPatterns(ref int oErrorCode, ref string oErrorString);

        AppJobDetailUpdateSubscriptionResp AppJobDetailUpdateSubscription(int subscriptionId, string jobListXml, CommServDBORMContext db);

        /// <summary>
        /// Takes five entity type and id pairs in fixed order; each type goes with the id that
        /// follows it.
        /// </summary>
        int sec_deleteSecurityAssociationsForEntity(int entityType1, int entityId1, int entityType2, int entityId2, int entityType3, int entityId3, int entityType4, int entityId4, int entityType5, int entityId5);

        /// <summary>
        /// oRunIt, the error pair and oXmlString are all ref, so the run decision and any XML
        /// detail reach the caller alongside the int result. initFrom may be null.
        /// </summary>
        int TM_doesReplicationTaskNeedToRun(int iSubTaskId, int? initFrom, int localeId, ref int? oRunIt, ref int? oErrorCode, ref String oErrorString, ref XElement oXmlString, CommServDBORMContext db);
        void TM_maintenance(ref XElement element, CommServDBORMContext db);
        void AppSyncMaintenance(ref int errorCode, ref string errorString, ref XElement element);
        List<SyncInfo> AppSyncGetSyncList();
        int AppCalculateRPOInterval(int rpoInterval, int isForPlan);
        int TM_ResetNextStartTimeForContSched(XElement inputXml, ref int? oErrorCode, ref string oErrorString, CommServDBORMContext db);
        /// <summary>
        /// Same shape as TM_doesReplicationTaskNeedToRun, but for live sync tasks.
        /// </summary>
        int TM_doesLiveSyncTaskNeedToRun(int iSubTaskId, int? initFrom, int localeId, ref int? oRunIt, ref int? oErrorCode, ref String oErrorString, ref XElement oXmlString, CommServDBORMContext db);
        /// <summary>
        /// As in TM_InsertJobOptions, o_jobId is a nullable ref that carries the job id back. The
        /// association and job options go in as XElement, and i_predjobId and i_backupLevel are
        /// longs.
        /// </summary>
        int TM_InsertJobAndOptions(int i_jobRequestId, int i_assocId, int i_taskId, int i_subTaskId, int i_subTaskType,
            long i_predjobId, string i_sequenceNumber, int i_appId, int i_submissionStatus, int i_userId,
            long i_backupLevel, int i_assocPosition, XElement i_association, XElement i_jobXMLOptions, ref long? o_jobId,
            ref int? errorCode, ref string errorString, CommServDBORMContext db);
        int TM_InsertRunTaskOptions(int i_taskId, int i_subTaskId, long i_jobId, XElement i_xml, ref int? errorCode, ref string errorString, CommServDBORMContext db);
        /// <summary>
        /// errorString is ref but there is no error code. jobStartTime is nullable, and localeId
        /// comes last, after the context.
        /// </summary>
        List<TM_BackupEntity> TM_GetBackupEntity(int i_taskId, int i_subtaskId, String i_timeZoneName, int i_getLevel, int i_initFrom, XElement i_runTaskOptions, ref string errorString, int? jobStartTime, XElement assocsXML, CommServDBORMContext db, int localeId);
        List<SyncJobReqInfo> AppSyncGetJobReqInfo(int i_sourceSubClientId, int i_destClientId);
        AppSyncProcessSyncJobResult AppSyncProcessSyncJob(int i_sourceSubclientId, int i_destClientId, string i_syncWebFolders, long i_jobId, int i_restoreToTime, int i_syncStatus);
        int TM_decoupleTask(int ownerID, int locale_in, String i_sequenceNumber, int i_taskId, int i_assocId, ref int errorCode, ref String errorString);
        int TM_GetTaskDetailByJob(Int64 jobId, int userId, int localeId_in, ref XElement xmlText);
        List<PopulateCaseManagerDiscoveryResult> PopulateCaseManagerDiscovery();
        List<AppSharingGetEdgeClientShareDetailsResult> AppSharingGetEdgeClientShareDetails(int i_batchCount, int i_minId);
        System.Xml.Linq.XElement WFGetWorkflowClient(System.Xml.Linq.XElement i_xmlText, int? userId);
        int LMGetMonitoringPolicyForUser(int userid, int includeDisabled, int lmAppType, ref int? o_Count, CommServDBORMContext Db);
        List<TM_AdminEntity> TM_GetAdminEntity(int i_taskId, int i_subtaskId, int i_initFrom, CommServDBORMContext dbContext);
        long TM_GetNextJobId(CommServDBORMContext dbContext);
        VMP_ValidateVmJobResult VMP_ValidateVMJob(int i_userId, int i_localId, XElement i_xml, CommServDBORMContext db);
        /// <summary>
        /// o_jobIsRunning and o_jobId report job state alongside the error pair, all through
        /// nullable ref parameters.
        /// </summary>
        int TM_ProcessOSCRequest(int i_taskId, int i_subTaskId, int i_userId, XElement i_association, ref int? o_jobIsRunning, ref long? o_jobId, ref int? errorCode, ref String errorString, CommServDBORMContext db);
        XElement AppLiveSyncCheckReverseReplication(String i_xmlString);
        /// <summary>
        /// o_IsInventory comes back by ref together with o_ErrorCode and o_ErrorMsg.
        /// </summary>
        List<EDiscoveryJobOption> SEAGetEDiscoveryDatasourceJobOptions(int i_EntityId, int i_EntityType, int i_DatasourceId, Int32 i_ClientId, ref int o_ErrorCode, ref string o_ErrorMsg, ref int o_IsInventory, CommServDBORMContext db);
    }
}
