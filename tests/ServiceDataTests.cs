using System.Data;
using System.Net;
using System.Xml.Linq;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services.DRBackup.Models;

namespace GALLANIX.WebServer.Services.Tests
{
    /// <summary>
    /// The services over the database (J05-J07) and the data jobs of reports, billing, cloud metrics,
    /// DR backup, favourites, the upload cache and the licence generator (J41, J52-J57), on the rows of
    /// the "services" seed parts (ids 13000-13999; a commcell read through FOR XML in cvcloud.forxml.sql).
    /// </summary>
    public class ServiceDataTests
    {
        /// <summary>
        /// The cvcloud database takes its port only from sCLOUDINSTANCE itself (nPort serves the
        /// sINSTANCE fallback), so the cloud jobs run on an instance of their own whose
        /// sCLOUDINSTANCE names the stand-in's port.
        /// </summary>
        static Microsoft.Extensions.Hosting.IHost BuildCloudHost()
        {
            // SetValue replaces the earlier line, so building the cloud host again writes the same
            // two values without duplicating them.
            Harness.SetValue(@"Galaxy\Instance013\Database", "sCLOUDINSTANCE", $"127.0.0.1,{Harness.SqlServer.Port}");
            Harness.SetValue(@"Galaxy\Instance013\Database", "pCLOUDACCESS", Harness.EncryptedLogin);
            // The argument names the registry instance the host reads, so these values apply only
            // to this host.
            return Harness.BuildHost("Instance013");
        }

        [Fact]
        public void J05_Authentication_cache_gives_the_session_of_a_token_and_logs_it_off()
        {
            using var host = Harness.BuildHost();
            var auth = host.Resolve<IAuthenticationCacheService>();
            const string token = "QSDK 0D5E1A13-0000-4000-8000-000000013001";

            var session = auth.AddAuthentication(token);
            Assert.Equal((13001, "j05.session", "A1E0B8F4-0000-4000-8000-000000013001"), (session.UserId, session.UserName, session.UserGuid));
            Assert.True(auth.IsAuthenticated(token));

            auth.RemoveAuthentication(token);

            Assert.False(auth.IsAuthenticated(token));
            // The update changes no data. Its affected-row count of 1 shows that row 13001 still
            // exists with a positive tokenExpires after logoff.
            Assert.Equal(1, Harness.Sql("commserv", "UPDATE UMQSDKSessions SET tokenExpires = tokenExpires WHERE id = 13001 AND tokenExpires > 0"));
        }

        [Fact]
        public void J06_Backend_messages_read_a_global_parameter_decode_the_reply_to_a_request_and_check_connectivity()
        {
            using var host = Harness.BuildHost();
            var backend = host.Resolve<IBackendProcessorService>();
            // A port is found and then closed again, so the connectivity check at the end probes a
            // port that nothing is listening on.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            int timeout = backend.GetGlobalParam("nBackendReplyTimeoutMinutes", 5);
            var (code, reply) = backend.HandleMessage(new AppMsg.UserLookupRequest { userName = "J06.Backend" }, typeof(AppMsg.UserLookupResponse));

            // The seeded value, 45, wins over the default of 5 passed in.
            Assert.Equal(45, timeout);
            Assert.Equal(0, code);
            var user = Assert.Single(Assert.IsType<AppMsg.UserLookupResponse>(reply).users).userEntity;
            Assert.Equal((13002, "j06.backend", "A1E0B8F4-0000-4000-8000-000000013002"), (user.userId, user.userName, user.userGUID));
            // An unknown user makes the call throw with status 500 by default. With throwOnError
            // false, the same request gives code -1 and a null reply instead.
            var unexpected = Assert.Throws<HandlerException>(() => backend.HandleMessage(new AppMsg.UserLookupRequest { userName = "nobody.13999" }, typeof(AppMsg.UserLookupResponse)));
            Assert.Equal((int)HttpStatusCode.InternalServerError, unexpected.HttpStatusCode);
            Assert.Equal((-1, null), backend.HandleMessage(new AppMsg.UserLookupRequest { userName = "nobody.13999" }, typeof(AppMsg.UserLookupResponse), throwOnError: false));
            Assert.True(backend.CheckCVConnectivity("127.0.0.1", Harness.SqlServer.Port, "-UseIPv4"));
            Assert.False(backend.CheckCVConnectivity("127.0.0.1", closedPort));
        }

        [Fact]
        public void J06_Backend_global_parameter_reads_the_value_set_last()
        {
            using var host = Harness.BuildHost();
            var settings = host.Resolve<ICommServeRESTApiDBContext>();
            var backend = host.Resolve<IBackendProcessorService>();

            settings.SetGlobalParamValue("nJ06ReplyLimit", "12");
            settings.SetGlobalParamValue("nJ06ReplyLimit", "77");

            // Of two writes to the same name, the later one is read back. 0 is only the default
            // when the parameter is missing.
            Assert.Equal(77, backend.GetGlobalParam("nJ06ReplyLimit", 0));
        }

        [Fact]
        public void J07_User_lookup_finds_a_user_by_login_and_by_email_and_turns_an_unknown_one_into_a_bad_request()
        {
            using var host = Harness.BuildHost();
            var lookup = host.Resolve<IUserLookUpService>();

            var byLogin = lookup.LookupUserInfo(login: "j07.lookup", overrideCache: true);
            // The email is written in mixed case, yet it is expected to find the lower-case user.
            var byEmail = lookup.LookupUserInfo(email: "J07.Lookup@example.test", overrideCache: true);
            var unknown = Assert.Throws<HandlerException>(() => lookup.LookupUserInfo(login: "nobody.13999", overrideCache: true));

            Assert.Equal(13003, Assert.Single(byLogin.users).userEntity.userId);
            Assert.Equal("j07.lookup", Assert.Single(byEmail.users).userEntity.userName);
            // An unknown login is reported as 400 with the message "User not found", not as a
            // server error.
            Assert.Equal((int)HttpStatusCode.BadRequest, unknown.HttpStatusCode);
            Assert.Equal("User not found", unknown.Message);
        }

        [Fact]
        public void J07_User_lookup_keeps_a_login_that_spells_a_number_apart_from_that_user_id()
        {
            using var host = Harness.BuildHost();
            var lookup = host.Resolve<IUserLookUpService>();

            var byId = lookup.LookupUserInfo(userId: 13003, overrideCache: true);
            // This call does not override the cache, so the entry cached for user id 13003 by the
            // call above must not answer a login of "13003". It is expected to find user 13004
            // instead.
            var byLogin = lookup.LookupUserInfo(login: "13003");

            Assert.Equal("j07.lookup", Assert.Single(byId.users).userEntity.userName);
            Assert.Equal(13004, Assert.Single(byLogin.users).userEntity.userId);
        }

        [Fact]
        public void J41_Reports_recognize_the_host_name_of_a_registered_router_commcell()
        {
            using var host = Harness.BuildHost();
            var reports = host.Resolve<ICVReportsDbContext>();

            // Both the short name and the fully qualified name of the registered router are
            // accepted. Another host in the same domain is refused.
            Assert.True(reports.CheckRegisteredCommcellHostname("router13"));
            Assert.True(reports.CheckRegisteredCommcellHostname("router13.example.test"));
            Assert.False(reports.CheckRegisteredCommcellHostname("storage13.example.test"));
        }

        [Fact]
        public void J52_Billing_lists_the_currencies_and_gives_the_symbol_of_one()
        {
            using var host = BuildCloudHost();
            var billing = host.Resolve<IBillingCVCloudDbContext>();

            var currencies = billing.GetCurrencies();
            var symbol = billing.GetCurrencySymbol("GBP");

            // Currencies are expected in code order, EUR, GBP, INR.
            Assert.Equal(new[] { ("EUR", "Euro"), ("GBP", "Pound sterling"), ("INR", "Indian rupee") },
                currencies.Rows.Cast<DataRow>().Select(r => ((string)r["currencyCode"], (string)r["currencyName"])));
            var row = Assert.Single(symbol.Rows.Cast<DataRow>());
            // The symbol query returns a table with a single row, so the currency code is checked
            // along with the symbol.
            Assert.Equal(("GBP", "£"), ((string)row["currencyCode"], (string)row["symbol"]));
        }

        [Fact]
        public void J53_Cloud_metrics_count_the_servers_of_each_health_status()
        {
            using var host = BuildCloudHost();
            var metrics = host.Resolve<ICVReportsCVCloudDbContext>();

            var counts = metrics.GetCommcellHealthStatusCount(13001, 13001, 0);

            Assert.Equal(new[] { ("Good", 2), ("Warning", 1), ("Critical", 1) }, counts.Select(c => (c.Status, c.Count)));
        }

        [Fact]
        public void J53_Cloud_metrics_give_the_details_of_a_commcell()
        {
            using var host = BuildCloudHost();
            var metrics = host.Resolve<ICVReportsCVCloudDbContext>();

            // "R&D <lab>" appears as the parsed attribute value below, so XMLEncoder must escape &
            // and < for XElement.Parse to succeed.
            var commcell = XElement.Parse(XMLEncoder.encode(metrics.GetCommcellInfoByCommUniId(1, 14601)));

            Assert.Equal(("14601", "R&D <lab>", "7E0F2C3D-0000-4000-8000-000000014601", "(UTC+01:00) Amsterdam, Berlin", "11.40"),
                ((string)commcell.Attribute("commcellId"), (string)commcell.Attribute("commcellName"), (string)commcell.Attribute("commCellGUID"),
                 (string)commcell.Attribute("timeZone"), (string)commcell.Attribute("version")));
        }

        [Fact]
        public void J54_DR_backup_refuses_a_commcell_without_a_license()
        {
            using var host = Harness.BuildHost();
            var drBackup = host.Resolve<ICVCloudDRbackupDbContext>();

            // This GUID has no licence row. The result is expected to carry return code 2, a
            // message naming the GUID in brackets, and commcell id 0.
            var license = drBackup.VerifyCommCellLicense("7E0F2C3D-0000-4000-8000-000000013003");

            Assert.False(license.licenseFound);
            Assert.Equal(2, license.returnCode);
            Assert.Equal("No DR backup license for CommCell [7E0F2C3D-0000-4000-8000-000000013003].", license.errorMsg);
            Assert.Equal(0, license.commcellId);
        }

        [Fact]
        public void J55_Favourites_are_added_as_a_table_valued_parameter_and_listed_for_the_user()
        {
            using var host = Harness.BuildHost();
            var favourites = host.Resolve<IDM2GenericDbContext>();
            var items = new DataTable();
            // The columns follow the order of the FavoritesColumns names. filePath and
            // fileDisplayName are strings and the rest are ints, so the values in Rows.Add must be
            // in that same order.
            foreach (var column in Enum.GetNames<FavoritesColumns>())
                items.Columns.Add(column, column is "filePath" or "fileDisplayName" ? typeof(string) : typeof(int));
            items.Rows.Add(13001, 13001, 13012, "/home/j55/budget.xlsx", "budget.xlsx", 1700000200, 0, 1, 0, 1700000200, 0);

            bool added = favourites.AddFavorites(items);
            var listed = favourites.GetFavorites(13001, 13001);

            Assert.True(added);
            // The new item is listed first, ahead of the seeded "/home/j55/reports" folder.
            Assert.Equal(new[] { ("/home/j55/budget.xlsx", "budget.xlsx", 0, 1, 1700000200L), ("/home/j55/reports", "reports", 1, 0, 1700000100L) },
                listed.Select(f => (f.Path, f.displayName, f.isFolder, f.isLiveBrowse, f.modificationTime)));
        }

        [Fact]
        public void J56_Upload_cache_finds_the_unfinished_upload_of_the_same_file_to_resume()
        {
            using var host = Harness.BuildHost();
            var cache = host.Resolve<ISyncUploadDownloadDbContext>();

            bool found = cache.CheckCacheForDuplicate(3, 13001, 13001, "/sync/j56/plan.docx", 10485760, 0, out string requestId, out long chunkOffset);

            Assert.True(found);
            // The request id and the offset to resume from, 4194304 (4 × 1024 × 1024), come from
            // the unfinished upload REQ-13001 that matches this file.
            Assert.Equal(("REQ-13001", 4194304L), (requestId, chunkOffset));
        }

        [Fact]
        public void J57_Licence_generator_reports_list_the_SKU_quantities_of_the_commcells_asked_for()
        {
            using var host = Harness.BuildHost();
            var reports = host.Resolve<ICVReportsLGDbContext>();
            // The request is decoded from XML, so user 13002, locale 1036 and commcell 13001
            // arrive the way a web report request would carry them.
            var request = (WebReportMsg.GetCommCellSKUsReq)XMLDecoder.ReadXml("<WebReport_GetCommCellSKUsReq><processinginstructioninfo><user userId=\"13002\"/>"
                + "<locale localeId=\"1036\"/></processinginstructioninfo><commCells commCellId=\"13001\"/></WebReport_GetCommCellSKUsReq>", new WebReportMsg.GetCommCellSKUsReq());

            var response = reports.GetSKUQuantityInfo(request);

            var info = response.processinginstructioninfo;
            // The response echoes the request's processing info, with the user name lg.viewer
            // filled in for user 13002.
            Assert.Equal((13002, "lg.viewer", 1036), (info.user.userId, info.user.userName, info.locale.localeId));
            Assert.Equal(new[] { ("Server", 12), ("Virtual Machine", 250) }, XElement.Parse(XMLEncoder.encode(response)).Elements("skus")
                .Select(s => ((string)s.Attribute("skuName"), (int)s.Attribute("quantity"))));
        }
    }
}
