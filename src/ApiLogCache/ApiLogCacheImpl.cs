/*
 * Queues web API request records and has a background collector drain the queue each minute, add
 * user, company and local client names to each record, and write the batch to MongoDB through
 * ApiLogMongoDbAccess. InitializeWebRequestLogThreads starts a control thread that waits on an
 * auto-reset event. On each signal it rereads the "nRestApiLog" global parameter: a positive value
 * turns collection on and starts the collector and summarizer threads, and any other value turns
 * it off. The queue, the enable flag, the Mongo client id and the database access object are
 * static and shared by all instances and threads. Both worker loops test the flag before every
 * pass, so switching collection off lets them exit rather than stopping them.
 */
using CvEntitiesMsg;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using DM2ContentIndexingMsg;
using System.Reflection.Metadata.Ecma335;
using GALLANIX.WebServer.Services.Database;
using System.Linq;
using ApiMsg;
using CVXmlManagedMsgBaseStandard = CvXmlManagedMsg.CVXmlManagedMsgBaseStandard;

namespace GALLANIX.WebServer.Services.ApiLogCache
{
    /// <summary>
    /// Instance members hold the injected services the threads use. Because the queue, flag, client
    /// id and DbAccess are static, every instance sees and changes the same collection state.
    /// </summary>
    class ApiLogCacheImpl : IApiLogCache
    {
        protected ICVManagedLoggerService Logger { get; }
        protected IServiceProvider Provider { get; }
        protected IShareDBContext dbContext { get; }
        protected ICVUsersDbContext userDbContext { get; }

        /// <summary>
        /// Each collector start replaces this, the summarizer replaces it when it is null or
        /// disconnected, and a disable pass sets it to null. Methods called from outside the
        /// threads test it for null before use.
        /// </summary>
        static private ApiLogMongoDbAccess dbAccess = null;
        /// <summary>
        /// Created on first read through GetApiLogModelsQueue. The WebReqs setter can swap in a
        /// different queue.
        /// </summary>
        static private ConcurrentQueue<ApiLogModel> webReqs = null;
        /// <summary>
        /// Only the control thread changes this. Both worker loops check it at the top of every
        /// pass.
        /// </summary>
        static private bool enableApiLog = false;
        /// <summary>
        /// Holds the last value of the nRestApiLog global parameter that was read successfully.
        /// Each new ApiLogMongoDbAccess receives it, and a value above zero means collection is on.
        /// </summary>
        static internal int nMongoClientId = 0;

        #region while loops signaling
        /// <summary>
        /// Created already signaled, so the control thread runs one pass as soon as it starts.
        /// Being auto-reset, each Set releases a single WaitOne and then resets.
        /// </summary>
        private EventWaitHandle ewh = null;

        #endregion

        /// <summary>
        /// Looked up from the CommServe properties on an enable pass while it is still empty. It
        /// stays empty if those properties carry no name. The collector uses it as the company name
        /// for users who have none.
        /// </summary>
        protected string commcellName;

        protected ICommServeRESTApiDBContext commservContext { get; }

        static internal ApiLogMongoDbAccess DbAccess
        {
            get
            {
                return dbAccess;
            } set
            {
                dbAccess = value;
            }
        }

        /// <summary>
        /// The getter goes through GetApiLogModelsQueue, so a read never returns null. After null
        /// is assigned, the next read creates a fresh empty queue.
        /// </summary>
        public static ConcurrentQueue<ApiLogModel> WebReqs
        {
            get
            {
                return GetApiLogModelsQueue();
            }
            set
            {
                webReqs = value;
            }
        }

        public static bool EnableApiLog
        {
            get
            {
                return enableApiLog;
            } set
            {
                enableApiLog = value;
            }
        }

        public ApiLogCacheImpl(IServiceProvider provider, ICVManagedLoggerService logger, IShareDBContext dbContext, ICVUsersDbContext userDbContext,
            ICommServeRESTApiDBContext commservContext)
        {
            Logger = logger;
            Provider = provider;
            this.dbContext = dbContext;
            this.userDbContext = userDbContext;
            this.commservContext = commservContext;
        }


        /// <summary>
        ///     Returns a singleton object of ConcurrentQueue
        /// </summary>
        public static ConcurrentQueue<ApiLogModel> GetApiLogModelsQueue()
        {
            if (webReqs == null)
            {
                webReqs = new ConcurrentQueue<ApiLogModel>();
            }
            return webReqs;
        }

        public bool IsApiLogEnabled()
        {
            return EnableApiLog;
        }

        /// <summary>
        /// Returns EA_NOT_SUPPORTED as an int while DbAccess is null, that is, before the first
        /// enable or after a disable. Otherwise the store's own result is passed back; the
        /// connection state is not checked here.
        /// </summary>
        public int ModifyDataRetentionPeriodInDays(int val)
        {
            if (DbAccess == null)
            {
                Logger.Write(Severity.Error, "Collection is not enabled, It should be in enabled state for changing the retention days");
                return (int)CVXmlManagedMsgBaseStandard.EA_NOT_SUPPORTED;
            }

            return DbAccess.ModifyDataRetentionPeriod(val);
        }

        //Fetching Information regarding RestAPI
        public string RetrieveApiInfo(DateTime start, DateTime end, string Op, string username, string clientname, string path, string subsystem, string company)
        {
            // Callers get a string in every case: the store's result when an access object exists
            // and is connected, and this fixed message otherwise.
            if (DbAccess != null && DbAccess.IsConnected)
            {
                return DbAccess.RetrieveApiInfo(start, end, Op, username, path, clientname, company);
            }
            return "Mongo DB is not connected";
        }

        /// <summary>
        /// A value of zero or more is first written to nRestApiLog, followed by a two-second pause,
        /// and then the control thread is signaled. For example, 0 leads the handler to disable
        /// collection and 3 enables it with client id 3. A negative value only signals, so the
        /// handler rereads the stored setting. ewh is created in InitializeWebRequestLogThreads, so
        /// that method must have run first.
        /// </summary>
        public void InterruptRestApiLogCollection(int value)
        {
            if (value > -1)
            {
                new AppMgrCppSharp.CVGlobalParamCppSharp().set("nRestApiLog", value);
                System.Threading.Thread.Sleep(2000);
            }
            ewh.Set();
        }

        /// <summary>
        /// Returns the native status code, and callers compare it against success before trusting
        /// the value passed by ref.
        /// </summary>
        private int getGlobalParam(string name, ref int value)
        {
            return new AppMgrCppSharp.CVGlobalParamCppSharp().get(name, ref value);
        }

        private int setGlobalParam(string name, int value)
        {
            return new AppMgrCppSharp.CVGlobalParamCppSharp().set(name, value);
        }

        /// <summary>
        ///     C# Cache api exported to Adapter to enqueue the web request
        /// </summary>
        /// <param name="apiLogModel"></param>
        public void LogRestAPI(ApiLogModel apiLogModel)
        {
            // Failures are logged and never rethrown to the request path. Entries are queued
            // whether collection is on or off, and the next collector pass drains whatever has
            // built up.
            try
            {
                Logger.Write(Severity.Info, "Adding api to queue");
                WebReqs.Enqueue(apiLogModel);
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e);
            }
        }

        /// <summary>
        /// These global parameter names are reread by the summarizer on every pass. When a read
        /// fails, the defaults apply: count 0, sleep 15 minutes, retention 30 days.
        /// </summary>
        private const string REG_REST_API_LOG_SUMMARY_COUNT = "nRestApiLogSummaryCount";
        private const string REG_REST_API_LOG_SUMMARY_THREAD_SLEEP_TIME = "nRestApiLogSummaryThreadSleepTime";
        private const string REG_REST_API_LOG_SUMMARY_CURRENT_RETENSION_PERIOD = "nRestApiLogSummaryCurrentRetensionPeriod";
        private const string REG_REST_API_LOG_SUMMARY_RETENTION_PERIOD = "nRestApiLogSummaryRetensionPeriod";
        private const int DEFAULT_LOG_SUMMARY_COUNT = 0;
        private const int DEFAULT_LOG_SUMMARY_SLEEP_TIME = 15;
        private const int DEFAULT_LOG_SUMMARY_RETENTION_PERIOD = 30;

        /// <summary>
        /// Collector thread body; it returns at its first pass after collection is switched off.
        /// Entries are built and dropped even when the database is unreachable.
        /// </summary>
        private void DequeueWebReqData()
        {
            // Both buffers are reused from pass to pass and cleared at the start of each one.
            Queue<ApiLogModel> localQ = new Queue<ApiLogModel>();
            List<ApiMongoDbModel> localEntryList = new List<ApiMongoDbModel>();

            // Each thread start builds a fresh access object from the current nMongoClientId. The
            // loop below runs even if this object fails to connect.
            DbAccess = new ApiLogMongoDbAccess(Provider, nMongoClientId);
            if (!DbAccess.IsConnected)
            {
                Logger.Write(Severity.Info, "Connection to MongoDb failed, we will just go ahead with logging in file.");
            }
            // The local client id and name are resolved once per thread start and stamped on every
            // entry. The name is kept only when exactly one record comes back, while the id is
            // kept even without a name. An exception leaves them at 0 and "".
            int clientId = 0;
            string clientName = "";
            try
            {
                uint lclClientId = 0;
                AppMgrCppSharp.CVClientCppSharp.GetLocalClientId(ref lclClientId);
                List<int> lclClientIdList = new List<int>();
                lclClientIdList.Add((int)lclClientId);
                List<ClientEntity> lclClientInfo = this.dbContext.GetClientInformation(lclClientIdList);
                if ((lclClientInfo != null) && (lclClientInfo.Count == 1))
                {
                    clientName = (lclClientInfo[lclClientInfo.Count - 1]).clientName;
                }
                    clientId = (int)lclClientId;
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception occurred while dequeuing web requests or writing to file: " + e);
            }
            while (EnableApiLog)
            {
                // Only the number of items present at this moment is taken, so requests that
                // arrive during the pass wait for the next one.
                int count = WebReqs.Count;
                Logger.Write(Severity.Info, "Found " + count + " elements in Queue");
                localQ.Clear();
                localEntryList.Clear();
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        ApiLogModel webReq;
                        if (WebReqs.TryDequeue(out webReq))
                        {
                            localQ.Enqueue(webReq);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(Severity.Error, "Exception occurred while dequeuing web requests or writing to file: " + e);
                }
                try
                {
                    foreach (ApiLogModel webReq in localQ)
                    {
                        string path = String.Empty;
                        // Everything after the first ".svc" is kept. For example,
                        // "/Service.svc/Job/123" becomes "/Job/123". Other paths pass through
                        // unchanged.
                        if (webReq.Path.Contains(".svc"))
                        {
                            path = webReq.Path.Substring(webReq.Path.IndexOf(".svc") + 4);
                        }
                        else
                        {
                            path = webReq.Path;
                        }
                        //using filereq path, fetch usename from commcell
                        string userName = String.Empty;
                        int clientid = 0;
                        int consoletype = (int)webReq.ConsoleType;
                        // For /Login, the user name comes from the login request body, and
                        // clientid gets the id found by looking up that name. It stays 0 if the
                        // lookup fails. On other paths both values come from UserEntity when it is
                        // present.
                        if (path.Equals("/Login"))
                        {
                            if (webReq.LoginReq != null && webReq.LoginReq.username != null)
                            {
                                userName = webReq.LoginReq.username;
                            }
                            
                            Umusers umUser = new Umusers();
                            if (userDbContext.GetUserByUserNameOrEmail(userName, ref umUser) == (int)CVXmlManagedMsgBaseStandard.EA_APP_ERROR_NONE)
                            {
                                clientid = umUser.Id;
                            }
                        }
                        else
                        {
                            if (webReq.UserEntity != null)
                            {
                                if(webReq.UserEntity.userName != null)
                                {
                                    userName = webReq.UserEntity.userName;
                                }
                                clientid = webReq.UserEntity.userId;
                            }
                        }
                        //Get company name here
                        var companyName = userDbContext.getOrganizationNameforUser(clientid);

                        // Searches from index 1 to skip the leading slash; for "/Job/123" the
                        // subsystem is "/Job". With no second slash the whole path is used. A path
                        // of length 0 is used as it is.
                        int idxslash = path.Length > 0 ? path.IndexOf('/', 1) : -1;
                        try
                        {
                            // Each entry has its own try block, so one bad request is logged and
                            // skipped without losing the rest of the batch. authorized is the
                            // inverse of Reject, and an empty user name is stored as "System
                            // User".
                            localEntryList.Add(new ApiMongoDbModel
                            {
                                timeStamp = webReq.TimeStamp,
                                path = path,
                                pathsubsystem = idxslash > 0 ? path.Substring(0, idxslash) : path,
                                query = webReq.Query,
                                httpMethod = webReq.HttpMethod,
                                userHostAddress = webReq.UserHostAddress,
                                userAgent = webReq.UserAgent,
                                content = webReq.Content,
                                authorized = !webReq.Reject,
                                clientName = clientName,
                                clientId = clientId,
                                userName = string.IsNullOrEmpty(userName) ? "System User" : userName,
                                processingTime = (int)webReq.ProcessingTime,
                                companyName = string.IsNullOrEmpty(companyName) ? commcellName : companyName,
                                consoleType = consoletype
                            });
                        }
                        catch (Exception e)
                        {
                            Logger.Write(Severity.Error, e);
                        }
                    }
                    // The list is cleared on every path, including when AddApiLogInfo throws and
                    // the outer catch runs. As a result, no entry is carried into a later pass.
                    if (DbAccess.IsConnected && localEntryList.Count > 0)
                    {
                        //Add data to mongo db
                        DbAccess.AddApiLogInfo(localEntryList);
                        localEntryList.Clear();
                    }

                    localEntryList.Clear();
                }
                catch (Exception e)
                {
                    Logger.Write(Severity.Error, e);
                    localEntryList.Clear();
                }
                // Because the sleep comes after the pass, turning collection off is noticed up to
                // a minute later.
                Thread.Sleep(60000); // 1 minute
            }
        }


        /// <summary>
        /// This method gets the API summary log count
        /// </summary>
        /// <value>int</value>
        private void GetSummarizeCount(ref int summarizeCount)
        {
            // On success, the stored parameter value is used. On failure, the count is forced back
            // to 0.
            if (getGlobalParam(REG_REST_API_LOG_SUMMARY_COUNT, ref summarizeCount) == (int)CVXmlManagedMsgBaseStandard.EA_APP_ERROR_NONE)
            {
                Logger.Write(Severity.Info, "nRestApiLogSummaryCount value " + summarizeCount);
            }
            else
            {
                summarizeCount = DEFAULT_LOG_SUMMARY_COUNT;
                Logger.Write(Severity.Info, "nRestApiLogSummaryCount is not set.Default value is " + summarizeCount);
            }
        }

        /// <summary>
        /// This method gets the summarize thread sleep time in minutes
        /// </summary>
        /// <value>int</value>
        private void GetSummarizeThreadSleepTime(ref int sleepTime)
        {
            // The value is in minutes. The summarizer multiplies it by 60000, so the default of 15
            // sleeps 900000 ms.
            if (getGlobalParam(REG_REST_API_LOG_SUMMARY_THREAD_SLEEP_TIME, ref sleepTime) == (int)CVXmlManagedMsgBaseStandard.EA_APP_ERROR_NONE)
            {
                Logger.Write(Severity.Info, "nRestApiLogSummaryThreadSleepTime value " + sleepTime);
            }
            else
            {
                sleepTime = DEFAULT_LOG_SUMMARY_SLEEP_TIME;
                Logger.Write(Severity.Info, "nRestApiLogSummaryThreadSleepTime is not set.Default value is " + sleepTime + " minutes");
            }
        }

        /// <summary>
        /// This method gets the present Summarized data retention period
        /// </summary>
        /// <value>int</value>
        private void GetCurrentsummaryRetionPeriod(ref int currentRetentionPeriod)
        {
            // The current period is the retention last applied to the store. Persisting it lets a
            // restarted summarizer reapply it before the loop begins.
            if (getGlobalParam(REG_REST_API_LOG_SUMMARY_CURRENT_RETENSION_PERIOD, ref currentRetentionPeriod) == (int)CVXmlManagedMsgBaseStandard.EA_APP_ERROR_NONE)
            {
                Logger.Write(Severity.Info, "nRestApiLogSummaryCurrentRetensionPeriod value " + currentRetentionPeriod);
            }
            else
            {
                currentRetentionPeriod = DEFAULT_LOG_SUMMARY_RETENTION_PERIOD;
                Logger.Write(Severity.Info, "nRestApiLogSummaryCurrentRetensionPeriod is not set.Default value is " + currentRetentionPeriod + " days");
            }
        }

        /// <summary>
        /// This method sets the present Summarized data retention period to global parameters
        /// </summary>
        /// <value>int</value>
        private void SetCurrentSummaryRetensionPeriod(int value)
        {
            // The result is only logged. A failed write leaves the old stored value, which is read
            // back on the next thread start.
            if (setGlobalParam(REG_REST_API_LOG_SUMMARY_CURRENT_RETENSION_PERIOD, value) != (int)CVXmlManagedMsgBaseStandard.EA_APP_ERROR_NONE)
            {
                Logger.Write(Severity.Info, "Not able to set GxGlobalParam for property " + REG_REST_API_LOG_SUMMARY_CURRENT_RETENSION_PERIOD + " with value " + value);
            }
            else
            {
                Logger.Write(Severity.Info, "Success in setting GxGlobalParam for property " + REG_REST_API_LOG_SUMMARY_CURRENT_RETENSION_PERIOD + " with value " + value);
            }
        }

        /// <summary>
        /// This method gets the Summarized data retention period
        /// </summary>
        /// <value>int</value>
        private void GetSummaryRetionPeriod(ref int retentionPeriod)
        {
            // This is the requested retention, compared each pass against the one last applied.
            if (getGlobalParam(REG_REST_API_LOG_SUMMARY_RETENTION_PERIOD, ref retentionPeriod) == (int)CVXmlManagedMsgBaseStandard.EA_APP_ERROR_NONE)
            {
                Logger.Write(Severity.Info, "nRestApiLogSummaryRetensionPeriod value " + retentionPeriod);
            }
            else
            {
                retentionPeriod = DEFAULT_LOG_SUMMARY_RETENTION_PERIOD;
                Logger.Write(Severity.Info, "nRestApiLogSummaryRetensionPeriod is not set.Default value is " + retentionPeriod + " days");
            }
        }

        /// <summary>
        /// Summarizer thread body; it returns at its first pass after collection is switched off
        /// and re-reads its settings from global parameters on every pass.
        /// </summary>
        private void RestApiLogSummarize()
        {
            Logger.Write(Severity.Info, "Starting the Rest API Log Summarize thread");
            // If the collector's connected access object is already there, it is reused. Otherwise
            // a new one is created and stored in the shared static, which may replace the object
            // the collector created.
            if (DbAccess == null || !DbAccess.IsConnected)
            {
                DbAccess = new ApiLogMongoDbAccess(Provider, nMongoClientId);
            }
            int summarizeCount = 0;
            int Summarizesleeptime = DEFAULT_LOG_SUMMARY_SLEEP_TIME;
            int currentRetentionPeriod = DEFAULT_LOG_SUMMARY_RETENTION_PERIOD;
            int retentionPeriod = DEFAULT_LOG_SUMMARY_RETENTION_PERIOD;

            // The persisted period is applied to the store once before the loop, without checking
            // the result.
            GetCurrentsummaryRetionPeriod(ref currentRetentionPeriod);
            DbAccess.SetSummaryRetensionPeriod(currentRetentionPeriod);
            while (EnableApiLog)
            {
                GetSummarizeCount(ref summarizeCount);
                GetSummarizeThreadSleepTime(ref Summarizesleeptime);
                GetSummaryRetionPeriod(ref retentionPeriod);
                // For example, with current 30 and the parameter changed to 45, the store gets 45
                // and the current value is saved as 45. If the store returns false, current stays
                // 30 and the change is tried again on the next pass.
                if (currentRetentionPeriod != retentionPeriod)
                {
                    if (DbAccess.SetSummaryRetensionPeriod(retentionPeriod))
                    {
                        currentRetentionPeriod = retentionPeriod;
                        SetCurrentSummaryRetensionPeriod(retentionPeriod);
                    }
                }
                try
                {
                    // Summarization is skipped while disconnected. Exceptions are logged and the
                    // loop keeps going.
                    if (DbAccess.IsConnected)
                    {
                        DbAccess.SummarizeData(summarizeCount);
                    }
                }
                catch(Exception e)
                {
                    Logger.Write(Severity.Info, "Exception occured " + e.Message);
                }
                Logger.Write(Severity.Info, "Rest Api log Summarize will sleep for " + Summarizesleeptime + " minutes");
                Thread.Sleep(Summarizesleeptime * 60 * 1000); // to minutes
            }
        }

        /// <summary>
        /// This loop never exits. Each signal runs exactly one enable or disable pass.
        /// </summary>
        internal void RestApiLogCollectionEventHandling()
        {
            Thread dqThread = null; ;
            Thread summarizeThread = null;
            while (true)
            {
                //Wait here till someone signal us from API    
                ewh.WaitOne();
                int value = 0;
                try
                {
                    // A failed read leaves nMongoClientId at its previous value, so this pass
                    // repeats the previous decision.
                    if (getGlobalParam("nRestApiLog", ref value) == 0)
                    {
                        Logger.Write(Severity.Info, "GlobalParam value " + value);
                        nMongoClientId = value;
                    }

                    if (nMongoClientId > 0)
                    {
                        if (!EnableApiLog)
                        {
                            EnableApiLog = true;
                            Logger.Write(Severity.Info, "Rest Api Log Collection flag is enabled");
                        }
                        // Keeping the thread references stops repeated enable signals from
                        // starting duplicate workers. New threads start only after a disable pass
                        // has cleared these references.
                        if (dqThread == null)
                        {
                            dqThread = new Thread(DequeueWebReqData);
                            dqThread.Start();
                            Logger.Write(Severity.Info, "Started the Rest API Log Collection thread");
                        }
                        if (summarizeThread == null)
                        {
                            summarizeThread = new Thread(RestApiLogSummarize);
                            summarizeThread.Start();
                            Logger.Write(Severity.Info, "Started the Rest API Log Summarize thread");
                        }
                        // The name is fetched only while it is empty, so a successful lookup
                        // happens once.
                        if (string.IsNullOrEmpty(commcellName))
                        {
                            ApiMsg.CommCellProperties commCellProps = commservContext.GetCommcellInfo();
                            commcellName = string.Empty;
                            if ((commCellProps != null) && (commCellProps.iscommcellSet == true))
                            {
                                if (commCellProps.commcell.iscommCellNameSet == true)
                                {
                                    commcellName = commCellProps.commcell.commCellName;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The references are dropped without waiting for the threads. Each worker
                        // exits when it next finds the flag false, which can be after its current
                        // sleep. Clearing the references lets a later enable start new threads.
                        if (EnableApiLog)
                        {
                            EnableApiLog = false;
                            Logger.Write(Severity.Info, "Rest Api Log Collection flag is disabled");
                        }
                        //stop Dqueue
                        if (dqThread != null)
                        {
                            dqThread = null;
                            DbAccess = null;
                            Logger.Write(Severity.Info, "Stopped the Rest API Log Collection thread");
                        }
                        //stop logsummarize
                        if (summarizeThread != null)
                        {
                            summarizeThread = null;
                            DbAccess = null;
                            Logger.Write(Severity.Info, "Stopped the Rest API Log Summarize thread");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged, and the loop goes back to waiting for the next signal.
                    Logger.Write(Severity.Info, e);
                }
            }
        }


        /// <summary>
        ///     Initializes web request logquery data collection thread
        /// </summary>
        public void InitializeWebRequestLogThreads()
        {
            //Initialize thread with method starteventhandling, the thread is launched in waiting mode with the help of waithandler
            //cmd is check if we have to enable or disable.
            try
            {
                Logger.Write(Severity.Info, "Launching initialize thread for api log collection");
                // Because the handle starts signaled, the parameter is read and applied at
                // startup, with no call to InterruptRestApiLogCollection needed.
                ewh = new EventWaitHandle(true, EventResetMode.AutoReset);
                new Thread(RestApiLogCollectionEventHandling).Start();
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "InitializeWebRequestLogThreads exception: " + e);
            }
        }
    }

    /// <summary>
    ///     Holds data for a single webrequest, related to web API requests for logging purpose.
    /// </summary>
    public class ApiLogModel
    {
        /// <summary>
        /// Every argument is stored unchanged, including nulls. The collector relies on Path and
        /// ConsoleType, and on UserEntity or LoginReq depending on the path.
        /// </summary>
        public ApiLogModel(DateTime timeStamp, string path, string query, string httpMethod, string userHostAddress,
            string userAgent, string content, string token, bool reject, long processingTime,
            UserEntity userEntity, CheckCredentialReq loginReq, ApiMsg.DM2ClientType consoleType)
        {
            TimeStamp = timeStamp;
            Path = path;
            Query = query;
            HttpMethod = httpMethod;
            UserHostAddress = userHostAddress;
            UserAgent = userAgent;
            Content = content;
            Reject = reject;
            Token = token;
            this.processingTime = processingTime;
            this.userEntity = userEntity;
            this.loginReq = loginReq;
            this.consoleType = consoleType;
        }

        private DateTime timeStamp;
        private string path;
        private string query = "";
        private string httpMethod;
        private string userHostAddress;
        private string userAgent;
        private string content;
        private bool reject;
        private string token;
        private long processingTime;
        private UserEntity userEntity;
        private CheckCredentialReq loginReq;
        private ApiMsg.DM2ClientType consoleType;

        public DateTime TimeStamp
        {
            get
            {
                return timeStamp;
            }
            set
            {
                timeStamp = value;
            }
        }

        /// <summary>
        /// The collector calls Contains on this value. A null Path therefore throws inside the
        /// outer try, and the rest of that pass's batch is lost.
        /// </summary>
        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
            }
        }

        public string Query
        {
            get
            {
                return query;
            }
            set
            {
                query = value;
            }
        }

        public string HttpMethod
        {
            get
            {
                return httpMethod;
            }
            set
            {
                httpMethod = value;
            }
        }

        public string UserHostAddress
        {
            get
            {
                return userHostAddress;
            }
            set
            {
                userHostAddress = value;
            }
        }

        public string UserAgent
        {
            get
            {
                return userAgent;
            }
            set
            {
                userAgent = value;
            }
        }

        public string Content
        {
            get
            {
                return content;
            }
            set
            {
                content = value;
            }
        }

        /// <summary>
        /// Stored inverted as the authorized field of the database entry.
        /// </summary>
        public bool Reject
        {
            get
            {
                return reject;
            }
            set
            {
                reject = value;
            }
        }

        public string Token
        {
            get
            {
                return token;
            }
            set
            {
                token = value;
            }
        }

        /// <summary>
        /// Narrowed to int when the database entry is built.
        /// </summary>
        public long ProcessingTime
        {
            get
            {
                return processingTime;
            }
            set
            {
                processingTime = value;
            }
        }

        /// <summary>
        /// Supplies the user name and id for every path except /Login.
        /// </summary>
        public UserEntity UserEntity
        {
            get
            {
                return userEntity;
            }
            set
            {
                userEntity = value;
            }
        }

        /// <summary>
        /// Read only when the trimmed path is exactly "/Login".
        /// </summary>
        public CheckCredentialReq LoginReq
        {
            get
            {
                return loginReq;
            }
            set
            {
                loginReq = value;
            }
        }

        /// <summary>
        /// Stored as its integer value in the database entry.
        /// </summary>
        public ApiMsg.DM2ClientType ConsoleType
        {
            get
            {
                return consoleType;
            }
            set
            {
                consoleType = value;
            }
        }
    }
}
