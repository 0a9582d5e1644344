using System.Globalization;
using System.Net;
using GALLANIX.WebServer.Services.Tests;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void J01_Logging_writes_lines_at_or_above_the_configured_level_into_the_named_file()
        {
            Harness.SetValue(@"Galaxy\Instance001\EventManager", "WebServer_DEBUGLEVEL", "2");
            using var host = Harness.BuildHost();
            var logger = host.Resolve<ICVManagedLoggerService>();
            string id = Guid.NewGuid().ToString("N");

            logger.Write(Severity.Flow, "flow " + id);
            logger.Write(Severity.Info, "info " + id);

            string log = File.ReadAllText(Path.Combine(Harness.LogFolder, "WebServer.log"));
            Assert.Contains("J01_Logging_writes_lines_at_or_above_the_configured_level_into_the_named_file() - flow " + id, log);
            Assert.DoesNotContain("info " + id, log);
            Assert.Equal(2, logger.CurrentLogLevel);
        }

        [Fact]
        public void J02_Registry_configuration_reads_values_of_the_instance_by_section_and_key()
        {
            Harness.SetValue(@"Galaxy\Instance002\Database", "sINSTANCE", @"127.0.0.1,14330");
            using var host = Harness.BuildHost("Instance002");
            var config = host.Resolve<IConfiguration>();

            Assert.Equal(@"127.0.0.1,14330", config[ConfigurationKey.Database.Instance]);
            Assert.Null(config[ConfigurationKey.Database.Port]);
        }

        [Fact]
        public void J03_Application_cache_keeps_values_until_their_lifetime_ends()
        {
            using var host = Harness.BuildHost();
            var cache = host.Resolve<IApplicationCacheService>();
            string key = string.Format(cache.CacheKey.FULLNAME_FOR_USER, Guid.NewGuid());

            cache.Set(key, "Jane Doe", ApplicationCacheEvictionRule.OneHour);
            cache.Set(key + "-gone", "x", 0);

            Assert.True(cache.TryGet(key, out string name));
            Assert.Equal("Jane Doe", name);
            Assert.False(cache.TryGet(key + "-gone", out string _));
            Assert.False(cache.TryGet("never-set", out int _));
        }

        [Fact]
        public void J04_XML_messages_convert_to_XML_and_back_by_their_root_tag()
        {
            using var host = Harness.BuildHost();
            var xml = host.Resolve<IXMLMessageHelperService>();
            var response = new AppMsg.UserLookupResponse { users = new List<AppMsg.UserInfo> {
                new AppMsg.UserInfo { userEntity = new CvEntitiesMsg.UserEntity { userId = 7, userName = "jdoe", userGUID = "G-7" } },
                new AppMsg.UserInfo { userEntity = new CvEntitiesMsg.UserEntity { userId = 8, userName = "asmith" } } } };

            string text = xml.ConvertToString(response);
            var back = xml.ConvertToObject(text, out Type type);

            Assert.StartsWith("<App_UserLookupResponse", text);
            Assert.Equal(typeof(AppMsg.UserLookupResponse), type);
            var users = ((AppMsg.UserLookupResponse)back).users;
            Assert.Equal(new[] { "jdoe", "asmith" }, users.Select(u => u.userEntity.userName));
            Assert.Equal("G-7", users[0].userEntity.userGUID);
        }

        [Fact]
        public void J04_XML_messages_of_unknown_or_other_type_or_malformed_take_the_error_path()
        {
            using var host = Harness.BuildHost();
            var xml = host.Resolve<IXMLMessageHelperService>();
            string generic = xml.ConvertToString(new AppMsg.GenericResp { errorCode = 5, errorMessage = "failed" });

            var unknown = Assert.Throws<XMLMessageException>(() => xml.ConvertToObject("<Nowhere_Thing />", out Type _));
            var mismatch = Assert.Throws<XMLMessageException>(() => xml.ConvertToObject<ApiMsg.GenericResp>(generic));

            Assert.Equal(XMLMessageException.ErrorType.Deserialization, unknown.ErrType);
            Assert.Equal(XMLMessageException.ErrorType.TypeMismatch, mismatch.ErrType);
            Assert.Null(xml.ConvertToObject("<App_GenericResp errorCode=", new AppMsg.GenericResp(), throwOnError: false));
            Assert.Equal(5, xml.ConvertToObject<AppMsg.GenericResp>(generic).errorCode);
        }

        [Fact]
        public void J08_Web_session_answers_from_the_current_request()
        {
            using var host = Harness.BuildHost();
            using var scope = host.Services.CreateScope();
            var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            context.Request.Headers["Authtoken"] = "QSDK 3fa2c1";
            context.Request.Headers["locale"] = "fr-FR,fr;q=0.9";
            context.Request.Headers["LookupNames"] = "caf%C3%A9";
            context.Request.Path = "/Client/byName(clientName='web01')";
            context.Request.Method = "GET";
            context.Connection.RemoteIpAddress = IPAddress.Parse("10.1.2.3");
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
            var session = scope.ServiceProvider.GetRequiredService<IWebSessionInfoService>();

            Assert.Equal("QSDK 3fa2c1", session.Token);
            Assert.Equal("café", session.GetWebRequestHeaderValue("lookupnames"));
            Assert.Equal("10.1.2.3", session.ClientIP);
            Assert.True(session.IsEntityNameToIdFlagSet());
            Assert.Equal((uint)new System.Globalization.CultureInfo("fr-FR").LCID, ((WebSessionInfoServiceImpl)session).LocaleId);
        }

        [Fact]
        public void J08_Web_session_knows_the_user_of_a_cached_SAML_session_and_the_local_CommServe()
        {
            using var host = Harness.BuildHost();
            using var scope = host.Services.CreateScope();
            var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            context.Request.Headers["Authtoken"] = "SAML 5be1d7";
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
            scope.ServiceProvider.GetRequiredService<IApplicationCacheService>().Set("SAML 5be1d7", new SessionDetails(new AppMsg.SessionDetail {
                guid = "S-1", user = new CvEntitiesMsg.UserEntity { userId = 2, userGUID = "G-2", userName = "operator" } }), ApplicationCacheEvictionRule.OneHour);
            var session = scope.ServiceProvider.GetRequiredService<IWebSessionInfoService>();

            Assert.True(session.GetLoggedInUserInfo(out string userGUID, out int userId, out string userName));
            Assert.Equal(("G-2", 2, "operator"), (userGUID, userId, userName));
            Assert.True(session.IsTokenforLocalCS("commserve", "elsewhere.example.test"));
            Assert.True(session.IsTokenforLocalCS("othercell", "cs.example.test"));
            Assert.False(session.IsTokenforLocalCS("othercell", "commserve"));
        }

        [Fact]
        public void J12_The_start_registers_every_service_and_each_resolves()
        {
            IServiceCollection registered = null;
            using var host = Program.CreateHostBuilder(new string[0]).ConfigureServices((_, services) => registered = services).Build();
            using var scope = host.Services.CreateScope();

            var ours = registered.Where(d => d.ServiceType.Namespace.StartsWith("GALLANIX") || d.ServiceType.Namespace.StartsWith("CVPatchStatus")).ToList();

            Assert.Equal(60, ours.Count);
            Assert.All(ours, d => Assert.NotNull(scope.ServiceProvider.GetRequiredService(d.ServiceType)));
            Assert.Contains(registered, d => d.ServiceType == typeof(Microsoft.Extensions.Hosting.IHostedService) && d.ImplementationType == typeof(HostedServices.ApiLogMgr));
        }

        [Fact]
        public void J09_Geolocation_falls_back_over_three_providers_and_finds_the_postal_address()
        {
            using var host = Harness.BuildHost();
            using var scope = host.Services.CreateScope();
            var geo = scope.ServiceProvider.GetRequiredService<IGeoLocationService>();

            var skyhook = geo.GetCoordinatesFromIP("198.51.100.10");
            var maxMind = geo.GetCoordinatesFromIP("198.51.100.20");
            var freeGeo = geo.GetCoordinatesFromIP("198.51.100.30");
            var unknown = geo.GetCoordinatesFromIP("203.0.113.99");

            Assert.Equal((40.7128f, -74.006f), (skyhook.Latitude, skyhook.Longitude));
            Assert.Equal((51.5072f, -0.1276f), (maxMind.Latitude, maxMind.Longitude));
            Assert.Equal((48.8566f, 2.3522f), (freeGeo.Latitude, freeGeo.Longitude));
            Assert.True(float.IsNaN(unknown.Latitude));
            Assert.Equal("New York ,Manhattan ,NY 10007\r\nUnited States", geo.GetAddressFromCoordinates(skyhook));
            Assert.Equal(string.Empty, geo.GetAddressFromCoordinates(GeoCoordinates.Undefined));
        }

        [Fact]
        public void J09_Geolocation_finds_the_postal_address_where_the_decimal_separator_is_a_comma()
        {
            using var host = Harness.BuildHost();
            using var scope = host.Services.CreateScope();
            var geo = scope.ServiceProvider.GetRequiredService<IGeoLocationService>();
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";

            CultureInfo.CurrentCulture = comma;
            string address;
            try
            {
                address = geo.GetAddressFromCoordinates(new GeoCoordinates(51.5072f, -0.1276f));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal("London ,Westminster ,LND SW1A\r\nUnited Kingdom", address);
        }

        [Fact]
        public void J09_Geolocation_addresses_missing_from_the_registry_read_as_absent_every_time()
        {
            using var host = Harness.BuildHost("Instance009");
            var config = host.Resolve<IConfiguration>();

            Assert.Null(config[ConfigurationKey.GeoLocation.SkyhookUrl]);
            Assert.Null(config[ConfigurationKey.GeoLocation.SkyhookUrl]);
        }

        [Fact]
        public void J11_Patch_status_comes_from_the_registry_and_the_peer_and_fails_without_the_peer()
        {
            Harness.SetValue(@"Galaxy\Instance001\InstalledPackages\726", "sInstallState", "Installed");
            Harness.SetValue(@"Galaxy\Instance001\WebServer", "sWebServerHost", "127.0.0.1");
            Harness.SetValue(@"Galaxy\Installer\Data", "bServicePackUpgrade", "0");
            Harness.SetValue(@"Galaxy\Installer\Data", "szSourceDir", Harness.Registry);
            Harness.SetValue(@"Galaxy\Installer\Data", "nOEMId", "1");
            foreach (var (name, value) in new[] { ("sInstallUpdatePhase", "Copying"), ("sInstallUpdateStatus", "Running"),
                ("sInstallUpdatePercentCompletion", "75"), ("sInstallUpdateTitle", "Updates"), ("sLocalizedWindowTitle", "Updating") })
                Harness.SetValue(@"Galaxy\Instance001\UpdateJobInfo", name, value);
            Directory.CreateDirectory(Path.Combine(Harness.Registry, "Galaxy", "Instance001", "Machines", "console01"));
            using var host = Harness.BuildHost();
            var status = host.Resolve<CVPatchStatus.Services.IStatusProvider>();

            CVPatchStatus.Models.Status.ConsolidatedInformation consolidated;
            using (StandIns.WebStandIn.Start(Harness.WebData, 8085))
                consolidated = status.GetConsolidatedInformation();
            var withoutPeer = status.GetConsolidatedInformation();

            var local = consolidated.Info[0];
            Assert.Equal(("console01", "AdminConsole", "Copying", "75"), (local.clientName, local.installedPackages, local.installPhase, local.installPercentage));
            Assert.Equal("websrv01", consolidated.Info[1].clientName);
            Assert.Equal("<svg id=\"adminlogo\"/>", consolidated.images.OEMAdminLogo);
            Assert.Null(withoutPeer);
        }
    }
}
