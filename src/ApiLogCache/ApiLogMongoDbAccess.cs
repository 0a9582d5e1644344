/*
 * Stores REST API request logs in MongoDB and reports on them. Raw entries go in the ApiLog
 * collection and per-day roll-ups go in SummarizeLog, both in the RestApiLog database. The
 * constructor resolves a logger and a connection string from the service provider, opens the
 * database, and ensures a seven-day TTL index and a composite query index on the raw collection,
 * recording the outcome in IsConnected. Writers insert raw entries, and SummarizeData folds raw
 * entries into daily counts with upserts before deleting the oldest raw entries it counted. The
 * two RetrieveApiInfo overloads build a time-window filter and return JSON for a chosen op, one
 * over summaries and one over raw entries, while the retention setters drop and re-create the TTL
 * indexes by their default names.
 */
using System;
using MongoDB.Driver;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;


namespace GALLANIX.WebServer.Services.ApiLogCache
{
    /// <summary>
    /// Every collection access goes through ApiInfo or SummarizeInfo, and both read db, so an
    /// instance is usable only after SetupConnection has assigned db.
    /// </summary>
    class ApiLogMongoDbAccess
    {

        MongoClient client;
        /// <summary>
        /// Left null when the connection string is blank or client construction throws, in which
        /// case both collection getters throw NullReferenceException when used.
        /// </summary>
        IMongoDatabase db;
        /// <summary>
        /// Passed to the connection-string lookup, so it must hold its final value before
        /// SetupConnection runs.
        /// </summary>
        private int clientId = 0;    
        /// <summary>
        /// Collection names shared by readers and writers; renaming them points every method at a
        /// new, empty collection with none of the existing indexes.
        /// </summary>
        internal const string ApiLogTbl = "ApiLog";
        internal const string SummarizeLogTbl = "SummarizeLog";
        
        protected IServiceProvider Provider { get; }
        /// <summary>
        /// Resolved in the constructor before SetupConnection because every failure path there
        /// writes to it.
        /// </summary>
        protected ICVManagedLoggerService Logger { get; }

        public ApiLogMongoDbAccess(IServiceProvider provider, int clientid = 0)
        {
            Provider = provider;
            // ClientId is assigned before SetupConnection is called because the connection-string
            // lookup inside it reads the property.
            ClientId = clientid;
            Logger = Provider.GetService<ICVManagedLoggerService>();
            SetupConnection();
        }

        private void SetupConnection()
        {
            // The lookup takes ClientId plus two fixed arguments; a null, empty or whitespace
            // result skips all setup and leaves IsConnected false.
            string connectionString = Provider.GetService<ICVMongoDBContext>().GetMongoDBConnectionString(ClientId, 2, 5);

            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                try
                {
                    // The driver connects lazily, so an unreachable server usually surfaces at the
                    // first CreateOne below, where the inner catch logs it as an index failure
                    // rather than a connection error.
                    client = new MongoClient(connectionString);
                    //Fetch underlying database
                    db = new MongoClient(connectionString).GetDatabase("RestApiLog");
                    // Setting index to TTL Collection , TTL index deletes the document after expireAfter period
                    try
                    {
                        // Create the TTL index (time to live)
                        // This index automatically deletes the documents when a defined time has been reached
                        ApiInfo.Indexes.CreateOne(new CreateIndexModel<ApiMongoDbModel>(Builders<ApiMongoDbModel>.IndexKeys.Descending("timeStamp"), new CreateIndexOptions { Background = true, ExpireAfter = TimeSpan.FromDays(7) }));
                        // Besides the TTL index above, which gets the driver's default name
                        // "timeStamp_-1" that ModifyDataRetentionPeriod later drops, this
                        // composite index leads with timeStamp descending followed by the equality
                        // fields the raw RetrieveApiInfo overload filters on, and is named
                        // CompositeFilter explicitly.
                        ApiInfo.Indexes.CreateOne(new CreateIndexModel<ApiMongoDbModel>(Builders<ApiMongoDbModel>.IndexKeys.Combine(
                            Builders<ApiMongoDbModel>.IndexKeys.Descending(_ => _.timeStamp),
                            Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.userName),
                            Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.clientName),
                            Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.path),
                            Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.pathsubsystem)
                            ), new CreateIndexOptions { Name = "CompositeFilter", Background = true }
                            ));
                    }
                    catch (Exception e)
                    {
                        // Either index failing marks the instance disconnected even though db is
                        // already assigned, so the collection getters still return handles.
                        Logger.Write(Severity.Error, "IndexCreation failed with error" + e, "SetupConnection");
                        IsConnected = false;
                        return;
                    }
                    // Reached only when both CreateOne calls return; the server accepts a create
                    // for an index that already exists with identical keys and options, but an
                    // existing timeStamp index with a different expiry is rejected and takes the
                    // catch above.
                    IsConnected = true;
                }
                catch (Exception e)
                {
                    // Connection Failure
                    Logger.Write(Severity.Error, "Connection error" + e, "SetupConnection");
                    IsConnected = false;
                }
            }
            else
            {
                // A missing connection string is logged at Verbose rather than Error, and db stays
                // null.
                Logger.Write(Severity.Verbose, "Connectionstring is empty", "SetupConnection");
                IsConnected = false;
            }
        }

        /// <summary>
        /// Fetches a fresh collection handle from db on each access, so it throws
        /// NullReferenceException whenever SetupConnection never assigned db.
        /// </summary>
        internal IMongoCollection<ApiMongoDbModel> ApiInfo
        {
            get
            {
                return db.GetCollection<ApiMongoDbModel>(ApiLogTbl);
            }
        }

        /// <summary>
        /// Holds the per-day roll-ups written by AddSummarizedData and read by the summary
        /// RetrieveApiInfo overload; like ApiInfo it needs db to be assigned.
        /// </summary>
        internal IMongoCollection<ApiLogSummarizeModel> SummarizeInfo
        {
            get
            {
                return db.GetCollection<ApiLogSummarizeModel>(SummarizeLogTbl);
            }
        }

        private bool isConnected = false;
        /// <summary>
        /// Only SetupConnection sets it in this class; the read and write methods do not consult it
        /// and call the collections directly.
        /// </summary>
        public bool IsConnected { get { return isConnected; } set { isConnected = value; } }
        public int ClientId { get => clientId; set => clientId = value; }

        /// <summary>
        /// Stores the input info into the Database
        /// </summary>
        /// <param name="apiInfo">Input collection</param>
        public void AddApiLogInfo(List<ApiMongoDbModel> apiInfo)
        {
            // A null list is ignored silently, and insert failures are logged and swallowed, so
            // callers get no signal that entries were lost.
            if (apiInfo != null)
            {
                try
                {
                    // InsertMany is ordered by default, so a failure partway leaves the earlier
                    // entries inserted and skips the rest.
                    ApiInfo.InsertMany(apiInfo);
                }
                catch (MongoWriteConcernException e)
                {
                    Logger.Write(Severity.Error, e, "AddApiLogInfo");
                }
                catch (Exception e)
                {
                    Logger.Write(Severity.Error, e, "AddApiLogInfo");
                }
            }
        }

        /// <summary>
        /// Single-entry form with the same null handling and the same log-and-swallow error
        /// handling as the list overload.
        /// </summary>
        public void AddApiLogInfo(ApiMongoDbModel apiInfo)
        {
            if (apiInfo != null)
            {
                try
                {
                    ApiInfo.InsertOne(apiInfo);
                }
                catch (MongoWriteConcernException e)
                {
                    Logger.Write(Severity.Error, e, "AddApiLogInfo");
                }
                catch (Exception e)
                {
                    Logger.Write(Severity.Error, e, "AddApiLogInfo");
                }
            }
        }
        /// <summary>
        /// Api call to get api log data from database
        /// </summary>
        public string RetrieveApiInfo(DateTime start, DateTime end,string op="data", string username="", string path="", string clientname="", string companyname="")
        {
            // Everything runs inside one try, so a null string argument (its Length throws) or any
            // driver error is logged and becomes the empty string, the same value returned for an
            // unknown op or a data query matching nothing.
            try
            {
                // Both bounds are inclusive; summary timeStamp values are midnights written by
                // AddSummarizedData, so a start of 14:00 on some day excludes that day's row while
                // an end of 14:00 includes it.
                var Gfilter = Builders<ApiLogSummarizeModel>.Filter.Gte(x => x.timeStamp, start);
                Gfilter &= Builders<ApiLogSummarizeModel>.Filter.Lte(x => x.timeStamp, end);

                // An empty string means no condition on that field; each non-empty argument adds
                // an exact-match condition ANDed into Gfilter.
                if (username.Length > 0)
                {
                    Gfilter &= Builders<ApiLogSummarizeModel>.Filter.Eq(x => x.userName, username);
                }
                if (clientname.Length > 0)
                {
                    Gfilter &= Builders<ApiLogSummarizeModel>.Filter.Eq(x => x.clientName, clientname);
                }
                if (companyname.Length > 0)
                {
                    Gfilter &= Builders<ApiLogSummarizeModel>.Filter.Eq(x => x.companyName, companyname);
                }
                if (path.Length > 0)
                {
                    // Leading slashes and backslashes are stripped so "/Api/Users" and "Api/Users"
                    // both become the same search text.
                    if (path.StartsWith("/") || path.StartsWith("\\"))
                    {
                        path = path.TrimStart(new char[2] { '/', '\\' });
                    }

                    path = path.ToLower();
                    // The stored path is lowercased too, so "api/users" matches anywhere in a
                    // stored "/v1/Api/Users/List" regardless of case.
                    Gfilter &= Builders<ApiLogSummarizeModel>.Filter.Where(x => x.path.ToLower().Contains(path));
                }
                // The op branches are tested in sequence and only one can match; an op matching
                // none falls through to the empty string.
                if (op == "data")
                {
                    var result1 = SummarizeInfo.Find(Gfilter).SortByDescending(x => x.timeStamp);
                    // CountDocuments sends a separate count command with the same filter before
                    // ToList fetches the rows; a zero count falls through and returns "" rather
                    // than an empty JSON array.
                    if (result1 != null && result1.CountDocuments() > 0)
                    {
                        // Each model becomes a BsonDocument and then plain .NET values, so
                        // Newtonsoft writes ordinary indented JSON instead of serializing driver
                        // types.
                        return JsonConvert.SerializeObject(result1.ToList().ConvertAll(new Converter<ApiLogSummarizeModel, object>(d => BsonTypeMapper.MapToDotNetValue(d.ToBsonDocument()))), Formatting.Indented).ToString();
                    }
                }

                if (op == "apitimeline")
                {
                    // Only path and timeStamp are requested; MongoDB still returns _id unless it
                    // is excluded, so each item carries three fields.
                    var projection = Builders<ApiLogSummarizeModel>.Projection.Include(p => p.path).Include(p => p.timeStamp);
                    var result2 = SummarizeInfo.Find(Gfilter).Project(projection).SortByDescending(x => x.timeStamp);

                    if (result2 != null && result2.CountDocuments() > 0)
                    {
                        // The projection already yields BsonDocument, so each result is mapped
                        // straight to .NET values without the ToBsonDocument step.
                        return JsonConvert.SerializeObject(result2.ToList().ConvertAll(new Converter<BsonDocument, object>(d => BsonTypeMapper.MapToDotNetValue(d))), Formatting.Indented).ToString();
                    }
                }

                /// <summary>
                /// Api call to get api log data grouped by api
                /// </summary>
                if (op == "groupbyapi")
                {
                    // Sums the stored count of each summary row rather than counting rows: two
                    // daily rows for one path with counts 4 and 6 give ApiCount 10. Groups are
                    // ordered largest first and written with the driver's ToJson, so the output
                    // format differs from the Newtonsoft branches.
                    var results = SummarizeInfo.Aggregate().Match(Gfilter).Group(
                        x => x.path,
                        g => new
                        {
                            Api = g.Key,
                            ApiCount = g.Sum(x => x.count)
                        }).SortByDescending(x => x.ApiCount);
                    if (results != null)
                    {
                        return results.ToList().ToJson();
                    }
                }

                /// <summary>
                /// Api call to get api log data grouped by httpmethod
                /// </summary>
                if (op == "groupbyhttpmethod")
                {
                    // Same summing pattern keyed by httpMethod, largest total first.
                    var results = SummarizeInfo.Aggregate().Match(Gfilter).Group(
                        x => x.httpMethod,
                        g => new
                        {
                            Method = g.Key,
                            MethodCount = g.Sum(x => x.count)
                        }).SortByDescending(x => x.MethodCount);
                    if (results != null)
                    {
                        return results.ToList().ToJson();
                    }
                }

                /// <summary>
                /// Api call to get api log data grouped by username
                /// </summary>
                if (op == "groupbyusername")
                {
                    // Summed per userName across all matching days; this overload returns every
                    // user, not a top few.
                    var results = SummarizeInfo.Aggregate().Match(Gfilter).Group(
                        x => x.userName,
                        g => new
                        {
                            UserName = g.Key,
                            UserAPICount = g.Sum(x => x.count)
                        }).SortByDescending(x => x.UserAPICount);
                    if (results != null)
                    {
                        return results.ToList().ToJson();
                    }
                }

                /// <summary>
                /// Api call to get api log data grouped by client
                /// </summary>
                if (op == "groupbyclient")
                {
                    // Summed per clientName; the output key is spelled clientname in lowercase.
                    var results = SummarizeInfo.Aggregate().Match(Gfilter).Group(
                        x => x.clientName,
                        g => new
                        {
                            clientname = g.Key,
                            ApiCount = g.Sum(x => x.count)
                        }).SortByDescending(x => x.ApiCount);
                    if (results != null)
                    {
                        return results.ToList().ToJson();
                    }
                }

                /// <summary>
                /// Api call to get api log data grouped by company
                /// </summary>
                if (op == "groupbycompany")
                {
                    // Summed per companyName, largest total first.
                    var results = SummarizeInfo.Aggregate().Match(Gfilter).Group(
                        x => x.companyName,
                        g => new
                        {
                            companyname = g.Key,
                            ApiCount = g.Sum(x => x.count)
                        }).SortByDescending(x => x.ApiCount);

                    if (results != null)
                    {
                        return results.ToList().ToJson();
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and execution falls through to the final empty-string
                // return.
                Logger.Write(Severity.Error, e, "RetrieveApiInfo");
            }

            return "";
        }

        /// <summary>
        /// Raw-entry counterpart of the summary overload: it filters ApiLog documents and caps list
        /// results at rows. It has no try, so a null string argument or a driver failure throws to
        /// the caller. Its parameter order differs from the other overload (rows first, clientname
        /// before path), so positional callers must match this signature.
        /// </summary>
        public string RetrieveApiInfo(DateTime start, DateTime end, int rows = 100, string op="data", string username="", string clientname="", string path="", string subsystem="", string companyname="")
        {
            // Inclusive bounds on the raw entries' own request timestamps, not day midnights.
            var Gfilter = Builders<ApiMongoDbModel>.Filter.Gte(x => x.timeStamp, start);
            Gfilter &= Builders<ApiMongoDbModel>.Filter.Lte(x => x.timeStamp, end);

            if (username.Length > 0)
            {
                Gfilter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.userName, username);
            }
            if (clientname.Length > 0)
            {
                Gfilter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.clientName, clientname);
            }
            if (path.Length > 0)
            {
                // Regex.Escape makes the text a literal pattern, so "/api/v1.0" matches only that
                // exact substring and not "/api/v1x0"; no options are passed, so the match is
                // case-sensitive, unlike the summary overload.
                Gfilter &= Builders<ApiMongoDbModel>.Filter.Regex(x => x.path, new BsonRegularExpression(System.Text.RegularExpressions.Regex.Escape(path)));
            }
            if (subsystem.Length > 0)
            {
                // Subsystem is matched exactly; this field has no counterpart in the summary
                // overload.
                Gfilter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.pathsubsystem, subsystem);
            }

            if (companyname.Length > 0)
            {
                Gfilter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.companyName, companyname);
            }

            /// <summary>
            /// Api call to get api log data between start and end
            /// </summary>
            if (op == "data")
            {
                // Newest first with at most rows documents; MongoDB treats a limit of 0 as no
                // limit, so rows 0 returns every match.
                var result1 = ApiInfo.Find(Gfilter).SortByDescending(x => x.timeStamp).Limit(rows);
                // A zero count falls through to the empty string at the end rather than returning
                // an empty array.
                if (result1 != null && result1.CountDocuments() > 0)
                {
                    return result1.ToList().ToJson();
                }
            }

            
            if (op == "apitimeline")
            {
                var projection = Builders<ApiMongoDbModel>.Projection.Include(p => p.path).Include(p => p.timeStamp);
                // Same as the data branch but returns only path and timeStamp (plus _id), newest
                // first and capped at rows.
                var result2 = ApiInfo.Find(Gfilter).Project(projection).SortByDescending(x => x.timeStamp).Limit(rows);

                if (result2 != null && result2.CountDocuments() > 0)
                {
                    return JsonConvert.SerializeObject(result2.ToList().ConvertAll(new Converter<BsonDocument, object>(d => BsonTypeMapper.MapToDotNetValue(d))), Formatting.Indented).ToString();
                }
            }


            /// <summary>
            /// Api call to get api log data grouped by api
            /// </summary>
            if (op == "groupbyapi")
            {
                // Counts raw documents per path, so ApiCount is the number of requests to that
                // path in the window, highest first.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.path,
                    g => new
                    {
                        ApiCount = g.Select(x => x.path).Count(),
                        Api = g.Key
                    }).SortByDescending(x => x.ApiCount);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by httpmethod
            /// </summary>
            if (op == "groupbyhttpmethod")
            {
                // Counts requests per HTTP method, highest first.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.httpMethod,
                    g => new
                    {
                        MethodCount = g.Select(x => x.httpMethod).Count(),
                        Method = g.Key
                    }).SortByDescending(x => x.MethodCount);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by processingtime
            /// </summary>
            if (op == "groupbyapiavgprocessingtime")
            {
                // Averages processingTime over the entries for each path and orders the slowest
                // path first.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.path,
                    g => new
                    {
                        ProcTimeAvgCount = g.Select(x => x.processingTime).Average(),
                        Api = g.Key
                    }).SortByDescending(x => x.ProcTimeAvgCount);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api count and processing time of api log data grouped by hr
            /// </summary>
            if (op == "groupbyhr")
            {
                // After grouping, only the three gphr members are kept in each output document.
                var projection = Builders<gphr>.Projection.Include(p => p.apicount)
                    .Include(p => p.avgproctime).Include(p => p.bucket);

                // Buckets by hour: an entry at 14:37:12 falls in the 14:00:00 bucket of its day.
                // Each bucket reports its entry count and mean processingTime, newest bucket
                // first.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(k => new DateTime(k.timeStamp.Year,
                    k.timeStamp.Month, k.timeStamp.Day, k.timeStamp.Hour, 0, 0), g => new gphr
                    {
                        apicount = g.Select(x => x.path).Count(),
                        avgproctime = g.Select(x => x.processingTime).Average(),
                        bucket = g.Key
                    }).SortByDescending(r => r.bucket).Project(projection);

                if (results != null)
                {
                    return JsonConvert.SerializeObject(results.ToList().ConvertAll(new Converter<BsonDocument, object>(d => BsonTypeMapper.MapToDotNetValue(d))), Formatting.Indented).ToString();
                }
            }


            /// <summary>
            /// Api call to get api count and processing time of api log data grouped by hr
            /// </summary>
            if (op == "groupbystandard")
            {
                var projection = Builders<gphr>.Projection.Include(p => p.apicount)
                    .Include(p => p.avgproctime).Include(p => p.bucket);

                // Builds exactly the same pipeline as groupbyhr, so the two ops return identical
                // output.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(k => new DateTime(k.timeStamp.Year,
                    k.timeStamp.Month, k.timeStamp.Day, k.timeStamp.Hour, 0, 0), g => new gphr
                    {
                        apicount = g.Select(x => x.path).Count(),
                        avgproctime = g.Select(x => x.processingTime).Average(),
                        bucket = g.Key
                    }).SortByDescending(r => r.bucket).Project(projection);

                if (results != null)
                {
                    return JsonConvert.SerializeObject(results.ToList().ConvertAll(new Converter<BsonDocument, object>(d => BsonTypeMapper.MapToDotNetValue(d))), Formatting.Indented).ToString();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by subsystem
            /// </summary>
            if (op == "groupbysubsystem")
            {
                // Counts entries per pathsubsystem value, highest first.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.pathsubsystem,
                    g => new
                    {
                        ApiCount = g.Select(x => x.pathsubsystem).Count(),
                        SubSystem = g.Key
                    }).SortByDescending(x => x.ApiCount);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by username
            /// </summary>
            if (op == "groupbyusername")
            {
                // Limit(5) keeps only the five users with the most requests in the window.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.userName,
                    g => new
                    {
                        UserAPICount = g.Select(x => x.userName).Count(),
                        UserName = g.Key
                    }).SortByDescending(x => x.UserAPICount).Limit(5);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by client
            /// </summary>
            if (op == "groupbyclient")
            {
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.clientName,
                    g => new
                    {
                        ApiCount = g.Select(x => x.clientName).Count(),
                        clientname = g.Key
                    }).SortByDescending(x => x.ApiCount);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by useragent
            /// </summary>
            if (op == "groupbyuseragent")
            {
                // Counts entries per userAgent string; each distinct agent string is its own
                // group.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.userAgent,
                    g => new
                    {
                        AgentCount = g.Select(x => x.userAgent).Count(),
                        Agent = g.Key
                    }).SortByDescending(x => x.AgentCount);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by userauth status
            /// </summary>
            if (op == "groupbyuserauth")
            {
                // One group per distinct authorized value, with the number of entries holding it.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.authorized,
                    g => new
                    {
                        authCount = g.Select(x => x.authorized).Count(),
                        AuthState = g.Key
                    }).SortByDescending(x => x.authCount);
                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }

            /// <summary>
            /// Api call to get api log data grouped by company
            /// </summary>
            if (op == "groupbycompany")
            {
                // Counts entries per companyName, highest first.
                var results = ApiInfo.Aggregate().Match(Gfilter).Group(
                    x => x.companyName,
                    g => new
                    {
                        ApiCount = g.Select(x => x.companyName).Count(),
                        companyname = g.Key
                    }).SortByDescending(x => x.ApiCount);

                if (results != null)
                {
                    return results.ToList().ToJson();
                }
            }
            // Reached for an unknown op or for data and apitimeline queries that matched nothing.
            return "";
        }
        /// <summary>
        /// Api call to set new data retension period
        /// </summary>
        public int ModifyDataRetentionPeriod(int val)
        {   
            // The descending timeStamp TTL index is dropped by its driver-generated name, then
            // re-created with the new expiry. The server rejects an index whose keys match an
            // existing one with different options, so the drop must come first. A failed drop,
            // such as when the index is missing, is only logged and creation still runs.
            try
            {  //TTL index should be dropped and re-created to avoid index creation conflict
                // The index is dropped by its name "timeStamp_-1", and the drop finishes before the
                // new index is requested.
                ApiInfo.Indexes.DropOne("timeStamp_-1");
                Logger.Write(Severity.Info, "Successfully dropped the index named timeStamp", "ModifyDataRetentionPeriod");              
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Possible to drop the TTL index named timeStamp", "ModifyDataRetentionPeriod");
                Logger.Write(Severity.Error, ex, "ModifyDataRetentionPeriod");
            }
            try
            {   //Create the new TTL index
                // The period is in days and converted to hours: val 30 gives 720 hours. In the
                // default unchecked context a val above 89,478,485 wraps when multiplied by 24.
                // TTL expiry is evaluated against the index's current setting, so stored entries
                // follow the new period.
                ApiInfo.Indexes.CreateOne(new CreateIndexModel<ApiMongoDbModel>(Builders<ApiMongoDbModel>.IndexKeys.Descending("timeStamp"), new CreateIndexOptions { Background = true, ExpireAfter = TimeSpan.FromHours(val * 24) }));
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Failed to create the new TTL index with name timeStamp", "ModifyDataRetentionPeriod");
                Logger.Write(Severity.Error, ex, "ModifyDataRetentionPeriod");
                // Returns 1 when creation failed, which leaves ApiLog without a TTL index if the
                // drop succeeded; 0 means the new index exists.
                return 1;
            }
            return 0;

        }
        /// <summary>
        /// Deletes the records from api log table after performing aggregation
        /// </summary>
        private void RemoveLogRecords(int topRecords)
        {
            // Deletes the topRecords oldest raw entries in two steps: fetch their ids, then delete
            // by that id list.
            try
            {
                Logger.Write(Severity.Info, "Starting to delete top " + topRecords + " records from API log table", "RemoveLogRecords");
                var projection = Builders<ApiMongoDbModel>.Projection.Include(column => column._id);
                // An empty filter with an ascending sort puts the oldest entries first, and only
                // _id is projected. MongoDB treats a limit of 0 as no limit, so topRecords 0
                // selects every entry.
                var result = ApiInfo.Find(new BsonDocument()).SortBy(column => column.timeStamp).Limit(topRecords).Project(projection).ToList();
                List<ObjectId> _idList = new List<ObjectId>();
                foreach (var res in result)
                {
                    // The cast requires every _id to be an ObjectId; any other id type throws
                    // InvalidCastException, which is logged and rethrown.
                    _idList.Add((ObjectId)res["_id"]);
                }

                // Becomes an $in on _id with every collected id sent in one delete command.
                var filter = Builders<ApiMongoDbModel>.Filter.Where(d => _idList.Contains(d._id));
                ApiInfo.DeleteMany(filter);
            }

            catch (Exception e)
            {
                Logger.Write(Severity.Error, e, "RemoveLogRecords");
                // Rethrown so the failure stops SummarizeData, which logs it again.
                throw e;
            }
            Logger.Write(Severity.Info, "Success in deleting top " + topRecords + " records from API log table", "RemoveLogRecords");
        }
        /// <summary>
        /// Retrieve aggregrated data from api log table
        /// </summary>
        private List<BsonDocument> GetAggregratedData()
        {
            // On failure the exception is rethrown, so callers never receive the null set here.
            List<BsonDocument> result = null;
            try
            {
                Logger.Write(Severity.Info, "Starting to get aggregrated data from API log table", "GetAggregratedData");
                // Scans the whole collection with no match stage and forms one group per
                // combination of user, path, HTTP method, client, company and calendar day of
                // timeStamp. Count is the number of raw entries in the group: three calls by one
                // user to one path and method on the same day give Count 3. The day parts are
                // computed in UTC because no timezone is given.
                result = ApiInfo.Aggregate().Group(
                    new BsonDocument
                    {
                            { "_id", new BsonDocument
                                {
                                    { "userName", "$userName" },
                                    {"path","$path"},
                                    {"httpMethod","$httpMethod" },
                                    {"clientName","$clientName" },
                                    {"companyName","$companyName" },
                                    {
                                        "day", new BsonDocument
                                        {
                                            { "$dayOfMonth", "$timeStamp"}
                                        }
                                    },
                                    {
                                        "month" , new BsonDocument
                                        {
                                            { "$month", "$timeStamp"}
                                        }
                                    },
                                    {
                                        "year" , new BsonDocument
                                        {
                                            { "$year", "$timeStamp" }
                                        }
                                    }
                                }
                            },
                            { "Count", new BsonDocument
                                {
                                    { "$sum" , 1 }
                                }
                            }
                    }
                    ).ToList();
            }
            catch (Exception e)
            {
                result = null;
                Logger.Write(Severity.Error, e, "GetAggregratedData");
                throw e;
            }
            Logger.Write(Severity.Info, "Success in getting aggregrated data from API log table", "GetAggregratedData");

            return result;
        }
        /// <summary>
        /// Add/Update Aggregrated data to Summary log table
        /// </summary>
        private void AddSummarizedData(List<BsonDocument> result, ref int totalRecord)
        {
            try
            {
                Logger.Write(Severity.Info, "Starting to add/update aggregrated data to Summarize log table", "AddSummarizedData");
                // Taken once, so every summary row inserted in this batch gets the same
                // createdTime.
                DateTime timeCreated = DateTime.Now;
                foreach (var res in result)
                {
                    Logger.Write(Severity.Verbose, "Record : userName : " + (string)res["_id"]["userName"]
                        + " , api : " + (string)res["_id"]["path"] + " , httpMethod : " + (string)res["_id"]["httpMethod"]
                        + " , company : " + (string)res["_id"]["companyName"] + " ,clientName : " + (string)res["_id"]["clientName"]
                        + " ,count " + (int)res["Count"]
                        + " , day " + (int)res["_id"]["day"]
                        + " , month " + (int)res["_id"]["month"]
                        + " , year " + (int)res["_id"]["year"], "AddSummarizedData");

                    // Accumulates entry counts: groups with Count 3 and 5 leave totalRecord at 8,
                    // which SummarizeData uses as the number of oldest raw entries to delete.
                    totalRecord = totalRecord + (int)res["Count"];
                    // Rebuilds midnight of the group's day from its parts, so all entries of one
                    // day share one summary timeStamp, the value the summary reader's window
                    // compares against.
                    DateTime time = new DateTime((int)res["_id"]["year"], (int)res["_id"]["month"], (int)res["_id"]["day"], 0, 0, 0, 0);
                    var userNameFilter = new FilterDefinitionBuilder<ApiLogSummarizeModel>().Eq(summarizeData => summarizeData.userName, (string)res["_id"]["userName"]);
                    var ApiNameFilter = new FilterDefinitionBuilder<ApiLogSummarizeModel>().Eq(summarizeData => summarizeData.path, (string)res["_id"]["path"]);
                    var HttpMethodFilter = new FilterDefinitionBuilder<ApiLogSummarizeModel>().Eq(summarizeData => summarizeData.httpMethod, (string)res["_id"]["httpMethod"]);
                    var CompanyFilter = new FilterDefinitionBuilder<ApiLogSummarizeModel>().Eq(summarizeData => summarizeData.companyName, (string)res["_id"]["companyName"]);
                    var ClientFilter = new FilterDefinitionBuilder<ApiLogSummarizeModel>().Eq(summarizeData => summarizeData.clientName, (string)res["_id"]["clientName"]);
                    var TimeFilter = new FilterDefinitionBuilder<ApiLogSummarizeModel>().Eq(summarizeData => summarizeData.timeStamp, time);

                    // The six equality conditions together identify one summary row per group key
                    // and day.
                    var findFilter = userNameFilter & ApiNameFilter & HttpMethodFilter & CompanyFilter & ClientFilter & TimeFilter;

                    // $inc adds this group's Count to any existing row, and SetOnInsert writes
                    // createdTime only when the upsert creates the row, so later increments do not
                    // reset that row's TTL clock.
                    var update = Builders<ApiLogSummarizeModel>.Update
                        .Inc(p => p.count, (int)res["Count"])
                        .SetOnInsert(p => p.createdTime, timeCreated);

                    UpdateOptions option = new UpdateOptions { IsUpsert = true };
                    // With IsUpsert, a missing row is created from the filter's equality fields
                    // plus count and createdTime: an existing row at 10 with a group Count of 3
                    // ends at 13, while a new row starts at 3.
                    var updateResult = SummarizeInfo.UpdateOne(findFilter, update, option);

                    // ModifiedCount covers only rows that already existed; an upsert that inserts
                    // reports zero, so this line logs only increments.
                    if (updateResult.IsModifiedCountAvailable && updateResult.ModifiedCount > 0)
                    {
                        Logger.Write(Severity.Info, updateResult.ModifiedCount + " rows modified", "AddSummarizedData");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e, "AddSummarizedData");
                // Rows upserted in earlier iterations stay; rethrowing stops the loop and prevents
                // the delete step in SummarizeData.
                throw e;
            }
            Logger.Write(Severity.Info, "Success in adding/updating aggregrated data to Summarize log table", "AddSummarizedData");
        }
        /// <summary>
        /// Api call to set new Summmary data retension period
        /// </summary>
        public bool SetSummaryRetensionPeriod(int retentionPeriod)
        {
            // Same drop-then-create pattern as ModifyDataRetentionPeriod, using the driver's
            // default name for a descending createdTime index.
            try
            {   //TTL index is dropped and re-created to avoid conflict
                SummarizeInfo.Indexes.DropOne("createdTime_-1");
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception while droping TTL index named createdTime", "SetSummaryRetensionPeriod");
                Logger.Write(Severity.Error, e, "SetSummaryRetensionPeriod");
            }
            try
            {   //Create the new TTL index
                // Summary rows expire retentionPeriod days after createdTime, which marks the
                // row's first insert rather than its last increment.
                SummarizeInfo.Indexes.CreateOne(new CreateIndexModel<ApiLogSummarizeModel>(Builders<ApiLogSummarizeModel>.IndexKeys.Descending("createdTime"), new CreateIndexOptions { Background = true, ExpireAfter = TimeSpan.FromDays(retentionPeriod) }));
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Failed to create the new TTL index with name createdTime", "SetSummaryRetensionPeriod");
                Logger.Write(Severity.Error, ex, "SetSummaryRetensionPeriod");
                // False only when creation failed; a failed drop alone still returns true.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Aggregrates and deletes the data in api log table
        /// </summary>
        public void SummarizeData(int summarizeCount)
        {
            try
            {
                // Counts every raw entry via the empty filter, independent of any time window.
                long totalRecords = ApiInfo.CountDocuments(new BsonDocument());
                Logger.Write(Severity.Info, "Total rows in Api Log table is " + totalRecords + ". Summarize count is set to " + summarizeCount + ".", "SummarizeData");

                // Strictly greater: with summarizeCount 1000, exactly 1000 entries take the else
                // branch.
                if (totalRecords > summarizeCount)
                {
                    Logger.Write(Severity.Info, "Starting to summarize API log data", "SummarizeData");

                    // The steps run in order: aggregate, upsert, then delete. Deleting first would
                    // remove entries before they are counted. Each step rethrows, so a failed
                    // aggregation or upsert skips the delete.
                    List<BsonDocument> aggregratedResult = GetAggregratedData();
                    int totalRecord = 0;
                    AddSummarizedData(aggregratedResult, ref totalRecord);
                    // Removes the totalRecord oldest entries by timeStamp, chosen by age rather
                    // than by membership in the aggregated groups.
                    RemoveLogRecords(totalRecord);

                    Logger.Write(Severity.Info, "Success in summarize API log data", "SummarizeData");
                }
                else
                {
                    // Also taken when the two counts are equal.
                    Logger.Write(Severity.Info, "Not summarizing API log data since total record count is less than summarize count", "SummarizeData");
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed, so the caller cannot tell whether summarizing ran or
                // failed.
                Logger.Write(Severity.Error, e, "SummarizeData");
            }
        }
    }
}
