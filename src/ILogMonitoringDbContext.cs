/*
 * Declares the log monitoring queries and updates: dashboards, monitoring policies, shared and
 * saved searches, templates, cloud clients, syslog status and re-indexing. Several members share a
 * name, so callers pick the overload by argument types and order. The contract sets no shared
 * state or call order.
 */
using System;
using System.Collections.Generic;
using AppMsg;
using LogMonitoringMsg;
using TMMsgMsg;

namespace GALLANIX.WebServer.Services
{
    public interface ILogMonitoringDbContext
    {
        DashBoardListResp LMGetDashBoardList(int userId, GetDashBoardListReq request);
        DashBoardListResp LMDashBoardOperations(int userId, DashBoardOperationReq request);
        LogMonitoringMsg.GenericEntityResponse LMRestoreToPrecookedDashboard(int userId, int monitoringAppType);
        GetMonitoringPoliciesListResp LMGetMonitoringPolicyForUser(int userId, GetMonitoringPoliciesListReq request);
        SharedEntityOpResponse LMDeleteSharedEntityInfo(int userId, DeleteSharedEntityReq request);
        GetCloudClientInfoListResp LMGetCloudAndMonitoringPolicyList(int LoggedInUserId, GetCloudAndMonitoringPolicyListReq request);
        /// <summary>
        /// Has an overload below that drops LoggedInUserId and takes only the request.
        /// </summary>
        GetCloudClientInfoListResp GetLMCloudClientList(int LoggedInUserId, GetCloudClientInfoListReq req);
        GetDisplayNameForFieldNamesResp GetLMNamesFromSolrFieldNames(GetDisplayNameForFieldNamesReq req);
        /// <summary>
        /// Overloaded by the GetGetListOfTemplate below; the two differ only by request type,
        /// GetListOfTemplatesByTemplateId here and GetListOfTemplatesReq there.
        /// </summary>
        GetListOfTemplatesResp GetGetListOfTemplate(GetListOfTemplatesByTemplateId request);
        /// <summary>
        /// Has an overload below with the same two parameters in reverse order, so
        /// LMGetSharedList(userId, request) and LMGetSharedList(request, userId) bind to different
        /// members.
        /// </summary>
        SharedListResp LMGetSharedList(int userId, GetSharedListReq request);
        LMUploadedFileStatusResp GetLMUploadedFileStatus(LMUploadedFileStatusReq request);
        SearchListResp LMGetSearchList(int userId, GetSearchListReq request);
        SharedEntityOpResponse LMUnshareSharedEntityInfo(int userId, UnShareSharedEntityReq request);
        GetListOfTemplatesResp LMtemplateOperations(int userId, LMTemplateOperationReq request);
        GetListOfTemplatesResp GetGetListOfTemplate(GetListOfTemplatesReq request);
        SharedListResp LMGetSharedList(GetSharedListReq request, int userId);
        SearchInfo LMGetSearchInfoById(int searchId);
        ProcessingInfoBase LMSearchOperations(SearchOperationReq request, int userId);
        GetDisplayNameForFieldNamesResp FieldsForMonitoringPolicy(GetDisplayNameForFieldNamesReq request);
        GetMonitoringPolicyResponse GetGlobalMonitoringPolicyList(int userId);
        GetMonitoringPoliciesListResp LMGetMonitoringPolicyList(GetMonitoringPoliciesListReq request, int userId);
        /// <summary>
        /// Takes a GetTaskListResp, a response type, as its input and returns nothing.
        /// </summary>
        void UpdateLMSubTaskOptions(GetTaskListResp resp, int monitoringAppType, int userId);
        MonitoringPolicyEntityListResp GetMonitoringPolicyListForType(MonitoringType type);
        reIndexTimeRangeResp LMGetUnloadedCoresTimeInterval(int userId, GetReIndexTimeRangeReq request);
        GetCloudClientInfoListResp GetLMCloudClientList(GetCloudClientInfoListReq request);
        (List<SyslogPolicyEntity> syslogPolicyEntityList, string thresholdField) GetSyslogStatus();
        (List<MonitoringPolicy> syslogPolicyToBeUpdated, string errorMessage, int statusCode) SetSyslogStatus(SyslogStatus request);
        LogMonitoringJobInfoList GetLmReIndexJobList(int userId, GetLMReIndexJobInfoListReq request);
        CreateTaskResp ReIndexDumpedData(int userId, GetReIndexTimeRangeReq request);
        List<String> getWebServerList();
        /// <summary>
        /// Takes eleven plain values, among them the header flag, template, policy and client ids,
        /// the destination path and file size, and returns an int.
        /// </summary>
        int AddLMUpdateInfo(bool header, int LMtemplateId, int LMPolicyId, int ClientId, int userId, string requestId, string destPath, long fileSize, int flag, int timestamp, string uploadTagForLM);
    }
}
