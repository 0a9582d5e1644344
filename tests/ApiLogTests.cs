using System.Text;
using GALLANIX.WebServer.Services.ApiLogCache;
using Microsoft.Extensions.Hosting;
using MongoDB.Bson;
using MongoDB.Driver;

namespace GALLANIX.WebServer.Services.Tests
{
    public class ApiLogTests
    {
        const int LogServer = 14500;

        static IMongoDatabase Log => new MongoClient($"mongodb://127.0.0.1:{Harness.Mongo.Port}").GetDatabase("RestApiLog");

        /// <summary>
        /// Polls the condition every 200 ms. It returns true as soon as the condition holds, or
        /// false once the deadline passes, so a condition already true returns at once without
        /// sleeping.
        /// </summary>
        static bool Within(TimeSpan time, Func<bool> condition)
        {
            var until = DateTime.UtcNow + time;
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        [Fact]
        public void J10_REST_API_log_collects_calls_summarizes_them_answers_queries_changes_retention_and_stops_when_switched_off()
        {
            new MongoClient($"mongodb://127.0.0.1:{Harness.Mongo.Port}").GetDatabase("admin")
                .RunCommand<BsonDocument>(new BsonDocument { { "createUser", "apilog" }, { "pwd", "secret" }, { "roles", new BsonArray() } });
            // The credential uses the same length-prefixed form as Harness.EncryptedLogin, where
            // "06" is the length of "apilog".
            Harness.Sql("commserv", "INSERT INTO APP_MongoDBConnection (clientId, hostName, port, authcred) VALUES (@id, '127.0.0.1', @port, @cred)",
                ("@id", LogServer), ("@port", Harness.Mongo.Port), ("@cred", Convert.ToBase64String(Encoding.UTF8.GetBytes("06apilog" + "secret"))));
            var globalParams = new AppMgrCppSharp.CVGlobalParamCppSharp();
            globalParams.set("nRestApiLog", LogServer);
            globalParams.set("nRestApiLogSummaryThreadSleepTime", 60);
            globalParams.set("nRestApiLogSummaryCount", 1000);
            // Yesterday's UTC midnight starts the query window, so calls made just after midnight
            // still fall inside it.
            DateTime start = DateTime.UtcNow.Date.AddDays(-1);

            // The collector of the first start writes the queued calls; the summarizer of the next
            // start, allowed to summarize, moves them into the summary.
            using var collecting = Harness.BuildHost();
            var log = collecting.Resolve<IApiLogCache>();
            foreach (var (path, method, user, name) in new[] { ("/Client/2", "GET", 14501, "alice"), ("/Client/2", "GET", 14501, "alice"), ("/Job/7", "POST", 14502, "bob"), ("/Service.svc", "GET", 14503, "carol") })
                log.LogRestAPI(new ApiLogModel(DateTime.UtcNow, path, "", method, "10.0.0.1", "tests", "", "QSDK 1", false, 12,
                    new CvEntitiesMsg.UserEntity { userId = user, userName = name }, null, ApiMsg.DM2ClientType.DM2ClientType_UNKNOWN));
            collecting.Start();
            Assert.True(Within(TimeSpan.FromSeconds(30), () => Log.GetCollection<BsonDocument>("ApiLog").CountDocuments(new BsonDocument()) == 4));
            // Read before the summarizing host starts, because that host is expected to remove
            // every raw document.
            var stored = Log.GetCollection<BsonDocument>("ApiLog").Find(new BsonDocument("path", "/Job/7")).Single();

            globalParams.set("nRestApiLogSummaryCount", 0);
            using var summarizing = Harness.BuildHost();
            summarizing.Start();
            Assert.True(Within(TimeSpan.FromSeconds(30), () => Log.GetCollection<BsonDocument>("ApiLog").CountDocuments(new BsonDocument()) == 0));

            // One minute past now, so the window's end is later than every logged call.
            DateTime end = DateTime.UtcNow.AddMinutes(1);
            string data = log.RetrieveApiInfo(start, end, "data", "alice", "", "", "", "");
            string byUser = log.RetrieveApiInfo(start, end, "groupbyusername", "", "", "", "", "");
            string timeline = log.RetrieveApiInfo(start, end, "apitimeline", "", "", "", "", "tenant14500");
            string nothing = log.RetrieveApiInfo(start, end, "data", "nobody", "", "", "", "");
            // Both calls are expected to return 0. The index check below shows the later value, 3
            // days (3 × 86400 = 259200 seconds), is the one kept.
            var changed = (log.ModifyDataRetentionPeriodInDays(30), log.ModifyDataRetentionPeriodInDays(3));

            Assert.Equal(("bob", "commserve", "POST", 0), (stored["userName"].AsString, stored["clientName"].AsString, stored["httpMethod"].AsString, stored["consoleType"].AsInt32));
            var aliceRows = Newtonsoft.Json.Linq.JArray.Parse(data);
            // Alice's two identical calls are expected as one row with count 2. The company name
            // is the same value that the timeline query passes as its last argument.
            Assert.Equal(("/Client/2", 2, "tenant14500"), ((string)aliceRows.Single()["path"], (int)aliceRows.Single()["count"], (string)aliceRows.Single()["companyName"]));
            Assert.Contains("\"UserName\" : \"alice\", \"UserAPICount\" : 2", byUser);
            Assert.Contains("\"UserName\" : \"bob\", \"UserAPICount\" : 1", byUser);
            Assert.Contains("/Client/2", timeline);
            Assert.DoesNotContain("/Job/7", timeline);
            Assert.Equal("", nothing);
            Assert.Equal((0, 0), changed);
            Assert.Contains(Log.GetCollection<BsonDocument>("ApiLog").Indexes.List().ToList(),
                index => index["name"] == "timeStamp_-1" && index.GetValue("expireAfterSeconds", 0).ToDouble() == 3 * 86400);

            // After the interruption, the enabled flag is expected to clear within 10 seconds, and
            // a retention change then gives EA_NOT_SUPPORTED instead of 0.
            log.InterruptRestApiLogCollection(0);
            Assert.True(Within(TimeSpan.FromSeconds(10), () => !log.IsApiLogEnabled()));
            Assert.Equal((int)CvXmlManagedMsg.CVXmlManagedMsgBaseStandard.EA_NOT_SUPPORTED, log.ModifyDataRetentionPeriodInDays(9));
        }
    }
}
