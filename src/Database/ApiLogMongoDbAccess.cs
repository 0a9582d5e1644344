using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using MongoDB;
using MongoDB.Driver;
using MongoDB.Bson;
using Newtonsoft.Json;

namespace GALLANIX.WebServer.Services.Database {
    /// <summary>
    /// Executes the mongoDB Db related queries
    /// </summary>
    class ApiLogMongoDbAccess {

        #region Private Members
        private MongoClient client;
        private IMongoDatabase db;
        private int clientId;
        internal const string ApiLogTbl = "ApiLog";
        private bool isConnected;
        #endregion

        /// <summary>
        /// Gets the service provider.
        /// </summary>
        protected IServiceProvider Provider { get; }
        /// <summary>
        /// Gets the logger service.
        /// </summary>
        /// <value>
        /// The logger service.
        /// </value>
        protected ICVManagedLoggerService Logger { get; }

        #region CTOR

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiLogMongoDbAccess" /> class.
        /// </summary>
        /// <param name="provider">The service provider.</param>
        /// <param name="clientid">Used to retrieve the client specific connection string.</param>
        public ApiLogMongoDbAccess(IServiceProvider provider, int clientid = 0) {
            Provider = provider;
            // ClientId must be set before SetupConnection, because it selects the client-specific
            // connection string.
            ClientId = clientid;
            // The logger must be resolved before SetupConnection, because every failure path there
            // writes to it.
            Logger = provider.GetService<ICVManagedLoggerService>();
            SetupConnection();
        }
        #endregion


        /// <summary>
        /// Setup the DB connection
        ///  using connection string
        /// </summary>
        private void SetupConnection() {
            var dbhelper = Provider.GetService<ICVMongoDBContext>();
            // An empty or whitespace-only result is treated as "no database configured", not as an
            // error.
            var connectionString = dbhelper.GetMongoDBConnectionString(ClientId, 2, 5);

            if (!string.IsNullOrWhiteSpace(connectionString)) {
                try {
                    client = new MongoClient(connectionString);
                    db = new MongoClient(connectionString).GetDatabase("RestApiLog");

                    try {
                        // The first index is a TTL index. MongoDB deletes each document once its
                        // timeStamp is more than 168 hours (7 days) old. It only works while
                        // timeStamp is stored as a BSON date. ModifyDataRetentionPeriod replaces
                        // this index to change the 7-day period.
                        ApiInfo.Indexes.CreateOne(
                                new CreateIndexModel<ApiMongoDbModel>(
                                    Builders<ApiMongoDbModel>.IndexKeys.Descending("timeStamp"),
                                    new CreateIndexOptions { Background = true, ExpireAfter = new TimeSpan(168, 0, 0) }
                                )
                            );
                        // Create a composite index incorporating filters that user may use
                        ApiInfo.Indexes.CreateOne(
                                new CreateIndexModel<ApiMongoDbModel>(
                                    Builders<ApiMongoDbModel>.IndexKeys.Combine(
                                        Builders<ApiMongoDbModel>.IndexKeys.Descending(_ => _.timeStamp),
                                        Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.userName),
                                        Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.clientName),
                                        Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.path),
                                        Builders<ApiMongoDbModel>.IndexKeys.Ascending(_ => _.pathsubsystem)),
                                    new CreateIndexOptions() { Name = "CompositeFilter", Background = true }
                                )
                            );
                    } catch (Exception e) {
                        // If either index cannot be created, IsConnected stays false and the
                        // method returns before the line that sets it true. A reachable server
                        // with failed indexes is therefore treated as not connected.
                        Logger.Write(Severity.Error, "IndexCreation failed with error" + e, "SetupConnection", 66);
                        IsConnected = false;
                        return;
                    }
                    IsConnected = true;
                } catch (Exception e) {
                    Logger.Write(Severity.Error, "Connection error" + e, "SetupConnection", 76);
                    IsConnected = false;
                }
            } else {
                // With no connection string, no client or database is created, and IsConnected
                // stays false.
                Logger.Write(Severity.Verbose, "Connectionstring is empty", "SetupConnection", 83);
                IsConnected = false;
            }
        }


        /// <summary>
        /// Gets the api log mongo db collection.
        /// </summary>
        internal IMongoCollection<ApiMongoDbModel> ApiInfo => db.GetCollection<ApiMongoDbModel>(ApiLogTbl);

        /// <summary>
        /// Gets or sets whether connection is established or not
        /// </summary>
        public bool IsConnected {
            get { return isConnected; }
            set { isConnected = value; }
        }

        /// <summary>
        /// Gets or sets the clientId.
        /// </summary>
        /// <value>
        /// The clientId.
        /// </value>
        public int ClientId {
            get { return clientId; }
            set { clientId = value; }
        }

        /// <summary>
        /// Adds list of documents as Api info
        /// </summary>
        /// <param name="apiInfo">List of Api info</param>
        public void AddApiLogInfo(List<ApiMongoDbModel> apiInfo) {
            if (apiInfo != null) {
                try {
                    ApiInfo.InsertMany(apiInfo);
                } catch (MongoWriteConcernException e) {
                    Logger.Write(Severity.Error, e,"AddApiLogInfo",118);
                } catch (Exception e) {
                    Logger.Write(Severity.Error,e,"AddApiLogInfo", 122);
                }
            }
        }

        /// <summary>
        /// Adds Api log info passed as param
        /// </summary>
        /// <param name="apiInfo">Api log info</param>
        public void AddApiLogInfo(ApiMongoDbModel apiInfo) {
            if (apiInfo != null) {
                try {
                    // A null record is ignored without logging anything.
                    ApiInfo.InsertOne(apiInfo);
                } catch (MongoWriteConcernException e) {
                    Logger.Write(Severity.Error, e ,"AddApiLogInfo",140); 
                } catch (Exception e) {
                    Logger.Write(Severity.Error, e,"AddApiLogInfo", 144);
                }
            }
        }

        /// <summary>
        /// Retrieve Api info based on the filter parameters
        /// Return value in json format if success, else empty string
        /// </summary>
        /// <param name="start">Start datetime</param>
        /// <param name="end">End datetime</param>
        /// <param name="rows">Number of rows to retrieve</param>
        /// <param name="op">Type of data needed: Raw api log or transformed data for graphical representation</param>
        /// <param name="username">Filter based on user</param>
        /// <param name="clientname">Filter based on client name</param>
        /// <param name="path">Filter based on path or number of apis calls</param>
        /// <param name="subsystem">Filter based on subsystem</param>
        /// <param name="companyname">Filter based on company id</param>
        /// <returns></returns>
        public string RetrieveApiInfo(DateTime start, DateTime end, int rows=100, string op = "data", string username="", string clientname="", string path="", string subsystem="", string companyname="") {
            // Both ends of the time range are inclusive, so a record stamped exactly at start or
            // end is returned.
            var filter = Builders<ApiMongoDbModel>.Filter.Gte(x => x.timeStamp, start);
            filter &= Builders<ApiMongoDbModel>.Filter.Lte(x => x.timeStamp, end);
            // An empty string means "do not filter on this field". A null argument throws
            // NullReferenceException here, because Length is read without a null check.
            if (username.Length > 0)
                filter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.userName, username);
            if (clientname.Length > 0)
                filter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.clientName, clientname);
            if (path.Length > 0)
                filter &= Builders<ApiMongoDbModel>.Filter.Regex(x => x.path, new BsonRegularExpression(path));
            if (subsystem.Length > 0)
                filter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.pathsubsystem, subsystem);
            if (companyname.Length > 0)
                filter &= Builders<ApiMongoDbModel>.Filter.Eq(x => x.companyName, companyname);

            //
            // Retrieve the API log based on the filter.
            //
            if (op == "data") {
                var doc = ApiInfo.Find(filter).SortByDescending(x => x.timeStamp).Limit(rows);
                // CountDocuments sends an extra count query to the server. When nothing matches,
                // this block does not return, and the call ends with the empty string at the
                // bottom.
                if (doc != null && doc.CountDocuments() > 0) {
                    // ToJson uses the MongoDB driver's JSON writer, so the output format differs
                    // from the Newtonsoft-serialized branches.
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve data for api timeline moving chart
            //
            if (op == "apitimeline") {
                var projection = Builders<ApiMongoDbModel>.Projection.
                         Include(p => p.path).
                         Include(p => p.timeStamp);

                var doc = ApiInfo.Find(filter).Project(projection).SortByDescending(x => x.timeStamp).Limit(rows);
                
                if (doc != null && doc.CountDocuments() > 0) {
                    // The projection yields BsonDocuments. They are mapped to plain .NET values
                    // (dictionaries, DateTime and similar) so Newtonsoft.Json can serialize them.
                    return JsonConvert.SerializeObject(doc.ToList().ConvertAll(d => BsonTypeMapper.MapToDotNetValue(d)), Formatting.Indented);
                }
            }

            //
            // To retrieve the APIs grouped and sorted based on the number of calls for api grid
            //
            if (op == "groupbyapi") {
                // Each path appears once, with its number of calls, in descending order of count.
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.path, g => new { ApiCount = g.Select(x => x.path).Count(), Api = g.Key }).
                    SortByDescending(x => x.ApiCount);
                // Unlike the "data" and "apitimeline" branches, the grouped branches return an
                // empty JSON array when nothing matches, not an empty string.
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve data grouped by httpMethod
            //
            if (op == "groupbyhttpmethod") {
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.httpMethod, g => new { MethodCount = g.Select(x => x.httpMethod).Count(), Method = g.Key }).
                    SortByDescending(x => x.MethodCount);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            
            if (op == "groupbyapiavgprocessingtime") {
                // This averages processingTime per path, and paths are listed slowest first.
                var doc = ApiInfo.Aggregate().Match(filter).
                        Group(x => x.path, g => new { ProcTimeAvgCount = g.Select(x => x.processingTime).Average(), Api = g.Key }).
                        SortByDescending(x => x.ProcTimeAvgCount);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve pie chart data for Api vs hour
            //
            if (op == "groupbyhr") {
                //get only relevant columns
                var projection = Builders<gphr>.Projection.
                         Include(p => p.apicount).
                         Include(p => p.avgproctime).
                         Include(p => p.bucket);

                //project to return only the fields we're interested in it
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(k => new DateTime(k.timeStamp.Year,
                        k.timeStamp.Month,
                        k.timeStamp.Day,
                        k.timeStamp.Hour, 0, 0),
                        g => new gphr {
                                        apicount = g.Select(x => x.path).Count(),
                                        avgproctime = g.Select(x => x.processingTime).Average(),
                                        bucket = g.Key
                            }).
                           SortByDescending(x => x.bucket).Project(projection);

                if (doc != null) {
                    return JsonConvert.SerializeObject(doc.ToList().ConvertAll(d => BsonTypeMapper.MapToDotNetValue(d)), Formatting.Indented);
                }
            }

            //
            // To retrieve pie chart data for Api and standard api 
            //
            if (op == "groupbystandard") {
                //get only relevant columns
                var projection = Builders<gphr>.Projection.
                         Include(p => p.apicount).
                         Include(p => p.avgproctime).
                         Include(p => p.bucket);

                // This produces the same hourly buckets and fields as "groupbyhr".
                var doc = ApiInfo.Aggregate().Match(filter).
                                    Group(k => new DateTime(k.timeStamp.Year,
                                                k.timeStamp.Month,
                                                k.timeStamp.Day,
                                                k.timeStamp.Hour, 0, 0), 
                                             g => new gphr {
                                                    apicount = g.Select(x => x.path).Count(),
                                                    avgproctime = g.Select(x => x.processingTime).Average(),
                                                    bucket = g.Key
                                                }).
                                            SortByDescending(x => x.bucket).Project(projection);
                if (doc != null) {
                    return JsonConvert.SerializeObject(doc.ToList().ConvertAll(d => BsonTypeMapper.MapToDotNetValue(d)), Formatting.Indented);
                }
            }


            //
            // To retrieve pie chart data for Api vs subsystem
            //
            if (op == "groupbysubsystem") {
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.pathsubsystem, g => new { ApiCount = g.Select(x => x.pathsubsystem).Count(), SubSystem = g.Key }).
                    SortByDescending(x => x.ApiCount);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve pie chart data for Api vs user
            //
            if (op == "groupbyusername") {
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.userName, g => new { UserAPICount = g.Select(x => x.userName).Count(), UserName = g.Key }).
                    SortByDescending(x => x.UserAPICount).Limit(5);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve pie chart data for Api vs client
            //
            if (op == "groupbyclient") {
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.clientName, g => new { ApiCount = g.Select(x => x.clientName).Count(), clientname = g.Key }).
                    SortByDescending(x => x.ApiCount);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve pie chart data for Api vs useragent
            //
            if (op == "groupbyuseragent") {
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.userAgent, g => new { AgentCount = g.Select(x => x.userAgent).Count(), Agent = g.Key }).
                    SortByDescending(x => x.AgentCount);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve pie chart data for Api vs authorization
            //
            if (op == "groupbyuserauth") {
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.authorized, g => new { authCount = g.Select(x => x.authorized).Count(), AuthState = g.Key }).
                    SortByDescending(x => x.authCount);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }

            //
            // To retrieve pie chart data for Api vs company name
            //
            if (op == "groupbycompany") {
                var doc = ApiInfo.Aggregate().Match(filter).
                    Group(x => x.companyName, g => new { ApiCount = g.Select(x => x.companyName).Count(), companyname = g.Key }).
                    SortByDescending(x => x.ApiCount);
                if (doc != null) {
                    return doc.ToList().ToJson();
                }
            }
            // An op value that matches none of the branches also ends here and yields the empty
            // string.
            return "";
        }

        /// <summary>
        /// Modifies the Mongodb time to live index by dropping the index and creating
        /// new index with new val 
        /// </summary>
        /// <param name="val">number of days of api log to be retained</param>
        /// <returns>0 if success 1 if failure</returns>
        public int ModifyDataRetentionPeriod(int val) {
           
            try {
                //
                // Delete timestamp index
                //
                ApiInfo.Indexes.DropOne("timeStamp_-1");
                Logger.DebugLvl("ModifyDataRetentionPeriod", 10, "Successfully dropped the index named timeStamp");

            }
            catch (Exception e) {
                Logger.Write(Severity.Error,"Possible to drop the TTL index named timeStamp","ModifyDataRetentionPeriod",293);
                Logger.Write(Severity.Error, e,"ModifyDataRetentionPeriod", 294);
            }

            // The new index is created even when the drop above failed. Only a failure here makes
            // the method return 1, so a failed drop alone still returns 0.
            try {
                // Create the timetolive index with new value
                ApiInfo.Indexes.CreateOne(
                    new CreateIndexModel<ApiMongoDbModel>(
                        Builders<ApiMongoDbModel>.IndexKeys.Descending("timeStamp"),
                        new CreateIndexOptions { Background = true, ExpireAfter = new TimeSpan(val*24, 0, 0) }
                    )
                );
            }
            catch (Exception e) {
                Logger.Write(Severity.Error, "Failed to create the new TTL index with name timeStamp", "ModifyDataRetentionPeriod", 304);
                Logger.Write(Severity.Error, e,"ModifyDataRetentionPeriod",305);
                return 1;
            }

            return 0;
        }
    }
}
