/*
 * Declares job queries: running job details and summaries, task details, load, success and failure
 * counts, top errors and job options. GetRunningJobDetails has two overloads, one taking a request
 * message and one taking a long job id and the showAttempt flag.
 */
using System.Data.SqlClient;
using System.Collections.Generic;
using AppMsg;
using JobManagerMsg;
using TMMsgMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IJobManagerDbContext
    {
        JobDetailResponse GetRunningJobDetails(int userId, JobDetailRequest request);
        JobDetailResponse GetRunningJobDetails(int userId, long jobId, bool showAttempt);
        GetTaskDetailResp GetTaskDetails(int taskId, int userId, int localeId);
        JobListResponse GetRunningJobSummary (int userId, JobListRequest jobListRequest);
        LoadDetailResp GetLoadDetail(LoadDetailReq loadDetailReq);
        JobSummaryResp GetJobsSummary(int userId, JobSummaryReq request);
        JobsSucessFailCountResp GetJobSuccessFailCount(int userId, JobsSucessFailCountReq  request);
        TopMostJobErrorsResp GetTopMostJobErrors(int userId, TopMostJobErrorsReq request);
        JobListResponse getJobsListSummaryWrapper(int userId, JobListRequest jobListReq);
        GetJobOptionResp JMGetJobOption(GetJobOptionReq getJobOptionReq);
        /// <summary>
        /// Ids here are int, while IsRestoreJob and GetRunningJobDetails take a long job id.
        /// </summary>
        List<int> GetJobID(int subClientId, int clientId);
        bool IsRestoreJob(long jobID);            
    }
}
