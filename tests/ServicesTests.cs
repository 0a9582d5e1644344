using Microsoft.Extensions.Configuration;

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
    }
}
