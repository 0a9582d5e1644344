/*
 * Starts the services layer as a generic .NET host: Main builds the host from CreateHostBuilder
 * and runs it until the host shuts down. CreateHostBuilder picks a registry instance name and
 * loads that instance's registry values as app configuration. It then registers loggers, caches,
 * helper services and a long series of database contexts, followed by HTTP context access and the
 * ApiLogMgr hosted service. The configuration and service delegates run only when Build is called,
 * and the same instance name reaches both AddCVRegistry and SetupCVPatchStatus.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GALLANIX.WebServer.Services.HostedServices;

namespace GALLANIX.WebServer.Services
{
    public static class Program
    {
        /// <summary>
        /// Run blocks until the host stops, starting hosted services such as ApiLogMgr first; a
        /// failure thrown during Build ends Main before any service starts.
        /// </summary>
        public static void Main(string[] args) => CreateHostBuilder(args).Build().Run();

        /// <summary>
        /// The host of the services layer: configuration from the registry of the instance named by
        /// the first argument (default Instance001), every service of ServiceExtensions, and the
        /// REST API log collector.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Only the first argument is read, and an empty string is taken as given rather than
            // defaulted; with args ["Instance002"], Instance002 is the instance read from the
            // registry and passed to SetupCVPatchStatus.
            string instance = args.Length > 0 ? args[0] : "Instance001";
            // A bare HostBuilder adds no appsettings files, environment variables or default
            // logging providers, so configuration here comes only from AddCVRegistry.
            return new HostBuilder()
                .ConfigureAppConfiguration(config => config.AddCVRegistry(instance))
                .ConfigureServices(services => services
                    .AddCVLoggerService().AddCVCacheLoggerService().AddRequestResponseLoggerService()
                    .AddApplicationCacheService().AddXMLMessageHelper().AddQSDKAuthCacheService().AddBackendProcessor()
                    .AddUserLookUpService().AddWebSessionInfoService().AddGeolocationService()
                    .AddAlertDbContext().AddAppFolderConfigDbContext().AddArchiverDbContext().AddBrowseDBContext()
                    .AddClientDbContext().AddCloudConnectorDbContext().AddCommServeRESTApiDBContext().AddCompanyDbContext()
                    .AddDiscussionContext().AddDistributedSystemDbContext().AddDistributedStorageDbContext().AddDM2DbContext()
                    .AddEmailTemplateDbContext().AddExchangeDbContext().AddFirewallDbContext().AddIDAEntityDbContext()
                    .AddDatabaseIDADbContext().AddIndexingDbContext().AddIntelliSnapDbContext().AddJobManagerDbContext()
                    .AddLaptopClientDbContext().AddLogMonitoringDbContext().AddMCCDbContext().AddMediaManagementDbContext()
                    .AddMongoDbContext().AddOffice365DbContext().AddEdgePlanDbContext().AddRegionDbContext()
                    .AddReplicationDbContext().AddReportsDbContext().AddAuthorizationDbContext().AddShareDBContext()
                    .AddStorageProvDbContext().AddTMDataContext().AddCommServDBORMContext().AddTaskMgrUtilDBContext()
                    .AddThirdPartyAppsDbContext().AddTMTaskDbContext().AddUsersDbContext().AddVirtualizationDbContext()
                    .AddWorkflowDbContext().AddBillingDbContext().AddReportsCVCloudDbContext().AddDRBackupDbContext()
                    .AddDM2GenericDbContext().AddSyncUploadDownloadDbContext().AddReportsLGDbContext()
                    .AddApiLogCacheContext().SetupCVPatchStatus(instance)
                    .AddHttpContextAccessor()
                    .AddHostedService<ApiLogMgr>());
        }
    }
}
