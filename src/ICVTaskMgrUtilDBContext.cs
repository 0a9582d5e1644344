/*
 * Declares task manager utility operations on the database. They cover static and per-subtask
 * options, custom calendar date math, next run time updates, schedule pattern and run time
 * bookkeeping, and flag clearing. They also cover holidays, plan and workflow lookups, and
 * operation window checks. Many methods take a CommServDBORMContext from the caller so that
 * related work can share that context.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface ICVTaskMgrUtilDBContext
    {
        List<TmStaticTaskOption> GetStaticTaskOptions();
        /// <summary>
        /// Returns a nullable DateTime, so callers need to handle a null result.
        /// </summary>
        DateTime? GetDay(int dayStartOffset, int weekOffset, int dayOfweekOffset, int year, int month, int calendarId);
        /// <summary>
        /// nextRunTime comes back by ref alongside the int result; run times here are plain ints,
        /// not DateTime.
        /// </summary>
        int TM_IncrementMonthByCustomCal(int lastRunTime, int calId, int incrCount, ref int nextRunTime);
        /// <summary>
        /// month and year come back by ref for the given run time and calendar.
        /// </summary>
        int GetYearMonthOfDay(int nextRunTime, int calId, ref int month, ref int year);
        String GetOptionValue(int subTaskId, long optionId, CommServDBORMContext dbContext);
        List<TmSubTaskOptions> GetOptionStringList(int subTaskId, long optionId, CommServDBORMContext dbContext);
        /// <summary>
        /// Every id is nullable and the result is a nullable long; GetExtendedOptionString takes
        /// the same set of keys.
        /// </summary>
        long? GetBitwiseOption(long? jobId, int? taskId, int? subTaskId, int? optionType, CommServDBORMContext dbContext);
        String GetExtendedOptionString(long? jobId, int? taskId, int? subTaskId, int? optionType, CommServDBORMContext dbContext);
        TMMsgMsg.GetTaskDetailResp GetTaskInfo(int taskId, int userId, int localeId, CommServDBORMContext db);
        string getGlobalParamValueString(string inName, CommServDBORMContext dbContext);
        string executeScalarWrapper(string sqlQuery);
        void UpdateNextRunTimeForCustomQueries(int taskid, CommServDBORMContext db);
        void ClearSyncStatus(int sourceSubclientId, int destClientId);

        /// <summary>
        /// These void calls take at most a pattern id and return nothing, so their outcome cannot
        /// be read from a result.
        /// </summary>
        void clearAllSchedulingFlagsOnStartUp();
        void sanitizeTMRunTimes();
        void clearAllRunTimeAssocFlag();
        void setProccessedRunTime(int patternId);
        void setProccessedRunTimeAssoc(int patternId);
        /// <summary>
        /// oErrorCode and errorString come back by ref.
        /// </summary>
        void setSchedulePolicyCreator(int userId, int taskId, ref int? oErrorCode, ref string errorString, CommServDBORMContext dBORMContext);
        void UpdateNextRunTimeForMetricsAlerts(string externalQueryId, int queryType, int taskId, CommServDBORMContext db);

        int UpdateAlertRuleDetailsForMetricsAlerts(string externalQueryId, int taskId);
        /// <summary>
        /// xml is ref, so the string passed in can be replaced with the converted text.
        /// </summary>
        void EntityIdToNameConverter(ref string xml);
        ShareInfo AppSharingGetSharedFolderInfo(int shareId);
        void markClientOnlineOrOffline(int clientId, int errorCode);
        AppMsg.Associations ExpandAssociations(String associationsXml, CommServDBORMContext db);
        CvEntitiesMsg.GenericEntity RetrieveParentsForSc(int subclientId, CommServDBORMContext db);

        List<int> ArchGetMAListFromSubclientList(String xml, CommServDBORMContext db);

        int GetEdgeClientsClientGroup();
        TmTask GetTaskForPattern(int patternId, CommServDBORMContext dbContext);
        TmRunTime GetRunTimeForPattern(int patternId, CommServDBORMContext db);
        TmSubTask GetSubTaskForRunTimeAssocId(int subtaskId);
        List<TM_TimezoneJobstartTime> TM_getTaskTimezones(int patternId, CommServDBORMContext db);
        int incrementMonthByPattern(int calendarId, int FreqInterval, int FreqRelativeInterval, int year, int month, CommServDBORMContext db);
        /// <summary>
        /// Takes the candidate run time, the calendar and the skip settings; skipDayNumber is a
        /// long while the other skip fields are ints.
        /// </summary>
        int CheckIfException(int nextRunTime, int calId, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber, CommServDBORMContext db);
        string GetWorkFlowName(int workFlowId);
        TMMsgMsg.GetTaskListResp TM_GetTaskList(int userId, int localeId, String taskListReq);
        List<SchedHoliday> GetHolidaysForClient(int clientId, CommServDBORMContext dbContext);
        List<SchedHoliday> GetHolidaysForVaultTracker(int vtPolicyId, CommServDBORMContext dbContext);
        /// <summary>
        /// planId and planName come back by ref with the bool result.
        /// </summary>
        bool GetIsScheduleAssociatedToPlan(int taskId, ref int planId, ref string planName);
        bool CheckIfSearchIsImplicitAssociatedtoScheduleOnly(int searchId);
        void DeleteFromLMUserSearch(int searchId);
        void DeleteScheduleAssociationForLMPolicy(int monitoringPolicy);
        void changeTaskOwner(int oldOwnerId, int newOwnerId);
        void MarkCreateTaskReqProcessed(int createTaskReqId);
        void MarkPatternDeleted(int patternId, CommServDBORMContext db);
        void MarkPatternDeletedForDeletedTask(int patternId, CommServDBORMContext db);
        void ClearPatternScheduling(int patternId);
        void DeleteUnprocessedRunTimeForPattern(int patternId, CommServDBORMContext db);
        void DeleteAllRunTimesForPattern(int patternId, CommServDBORMContext db);
        void MarkRunTimeAssocProcssed(int runTimeAssocId);
        void MarkRunTimeProcssed(int runTimeId);
        int GetWorkflowIdForName(String workflowName);
        string GetInstanceNameForId(int instanceId);
        Dictionary<string, string> GetInstanceProperties(int instanceId, List<string> attrNames);
        int GetSyncJobCount();
        void clearSubTaskProcessingFlag();
        /// <summary>
        /// Returns an int and also sets matchLevel and isOpAllowed by ref. schedulePolicyId is a
        /// long and isForJobStart an int flag.
        /// </summary>
        int IsOperationAllowed(int clientId, int appTypeId, int opType, int instanceId, int backupSetId, int subClientId, long schedulePolicyId, int isForJobStart, CommServDBORMContext db, ref int matchLevel, ref bool isOpAllowed);
        /// <summary>
        /// This call and the next take XML by ref, so the string passed in may be replaced;
        /// includeDoNotSubmitJobFilter is an int flag.
        /// </summary>
        void TM_GetNextBackupInfo(ref string xml);
        void TMFilterSubclientsByOperationWindowWrapper(ref string xml, int includeDoNotSubmitJobFilter);
        List<CvEntitiesMsg.GenericEntity> AppPlanGetSchedulePolicyClients(int planId, CommServDBORMContext dBORMContext);
    }
}
