/*
 * Contract for a REST API log cache: start log threads, set retention days, query logged calls by
 * time window and filters, and record calls.
 */
using System;

namespace GALLANIX.WebServer.Services.ApiLogCache
{
    public interface IApiLogCache
    {
        void InitializeWebRequestLogThreads();
        int ModifyDataRetentionPeriodInDays(int val);
        string RetrieveApiInfo(DateTime start, DateTime end, string Op, string username, string clientname, string path, string subsystem, string company);
        void InterruptRestApiLogCollection(int value);
        void LogRestAPI(ApiLogModel apiLogModel);
        bool IsApiLogEnabled();
    }
}
