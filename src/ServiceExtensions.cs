/*
 * Extension methods that register the web server's services and database-context interfaces with
 * the dependency-injection container, plus one configuration source. Each returns the collection
 * or builder it was given, so calls can chain at startup. Most database interfaces map to the
 * shared CommservDBContext class, a few map to other context classes, and helper services map to
 * their implementations. Lifetimes differ: most registrations are singletons, the geolocation and
 * session-info services are per scope, and the ORM context is transient. SetupCVPatchStatus also
 * does work at call time, running a static initializer and choosing a registry provider by
 * operating system.
 */
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services {
    public static class ServiceExtensions
    {
         /// <summary>
         /// Singleton: one AuthenticationCacheServiceImpl per container, created on first
         /// resolution and shared by every request and thread for the container's lifetime. Its
         /// cached data therefore outlives any single request.
         /// </summary>
         public static IServiceCollection AddQSDKAuthCacheService(this IServiceCollection services)
        {
            // AddSingleton appends a descriptor, so calling this method twice leaves two
            // registrations. A single-service resolve then gets the last one, and an IEnumerable
            // resolve gets both.
            return services.AddSingleton<IAuthenticationCacheService, AuthenticationCacheServiceImpl>();
        }
        public static IServiceCollection AddApplicationCacheService(this IServiceCollection services)
        {
            return services.AddSingleton<IApplicationCacheService, ApplicationCacheServiceImpl>();
        }
        /// <summary>
        /// Scoped: ASP.NET Core builds one GeoLocationServiceImpl per request scope and disposes it
        /// at scope end if it is disposable. Resolving it from the root provider is rejected when
        /// scope validation is on.
        /// </summary>
        public static IServiceCollection AddGeolocationService(this IServiceCollection services)
        {
            return services.AddScoped<IGeoLocationService, GeoLocationServiceImpl>();
        }
        /// <summary>
        /// Also scoped, so session-info state is not shared between requests. A singleton that took
        /// this service in its constructor would keep one request's instance for good.
        /// </summary>
        public static IServiceCollection AddWebSessionInfoService(this IServiceCollection services)
        {
            return services.AddScoped<IWebSessionInfoService, WebSessionInfoServiceImpl>();
        }
         public static IServiceCollection AddCVLoggerService(this IServiceCollection services)
        {
            // Logger services are singletons, so one instance is shared by all concurrent
            // requests.
            return services.AddSingleton<ICVManagedLoggerService, CVManagedLoggerServiceImpl>();
        }
         public static IServiceCollection AddCVCacheLoggerService(this IServiceCollection services)
        {
            return services.AddSingleton<ICVEntityCacheLoggerService, CVEntityCacheLoggerServiceImpl>();
        }
         public static IServiceCollection AddRequestResponseLoggerService(this IServiceCollection services)
        {
            return services.AddSingleton<ICVRequestResponseLogger, CVRequestResponseLogger>();
        }
         public static IServiceCollection AddXMLMessageHelper(this IServiceCollection services)
        {
            return services.AddSingleton<IXMLMessageHelperService, XMLMessageHelperServiceImpl>();
        }
        public static IServiceCollection AddBackendProcessor(this IServiceCollection services)
        {
            return services.AddSingleton<IBackendProcessorService, BackendProcessorServiceImpl>();
        }

        /// <summary>
        /// This expression-bodied member registers exactly like the block-bodied methods around it.
        /// </summary>
        public static IServiceCollection AddSyncUploadDownloadDbContext(this IServiceCollection services)
        =>
            services.AddSingleton<ISyncUploadDownloadDbContext, SyncUploadDownloadDbContext>();

        /// <summary>
        /// Many interfaces from here on map to CommservDBContext, but each AddSingleton call is its
        /// own registration. The container therefore builds a separate CommservDBContext singleton
        /// per interface rather than one shared object. Example: resolving ICVEdgePlanDbContext and
        /// IAppFolderConfigDbContext yields two different instances.
        /// </summary>
        public static IServiceCollection AddEdgePlanDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVEdgePlanDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddAppFolderConfigDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IAppFolderConfigDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddRegionDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVRegionDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddClientDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVClientDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddMongoDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVMongoDBContext, CommservDBContext>();
        }
        public static IServiceCollection AddTMTaskDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVTMTaskDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddTMDataContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVTMDataContext, CommservDBContext>();
        }
        public static IServiceCollection AddTaskMgrUtilDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVTaskMgrUtilDBContext, CommservDBContext>();
        }
        public static IServiceCollection AddDM2DbContext(this IServiceCollection services)
        {
            // Contrast with AddDM2GenericDbContext, which maps a different DM2 interface to
            // DM2DBContext instead.
            return services.AddSingleton<IDM2DbContext, CommservDBContext>();
        }
        public static IServiceCollection AddAuthorizationDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVAuthDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddIDAEntityDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVIDAEntityDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddUsersDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVUsersDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddCommServeRESTApiDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICommServeRESTApiDBContext, CommservDBContext>();
        }
        public static IServiceCollection AddJobManagerDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IJobManagerDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddWorkflowDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IWorkflowDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddMediaManagementDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVMediaManagementDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddIntelliSnapDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IIntelliSnapDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddEmailTemplateDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IEmailTemplateDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddDRBackupDbContext(this IServiceCollection services)
        {
            // DR backup maps to its own context class rather than CommservDBContext.
            return services.AddSingleton<ICVCloudDRbackupDbContext, CVCloudDRbackupDbContext>();
        }
        /// <summary>
        /// Configuration sources are read in the order they are added, and later ones win for the
        /// same key. Where this call sits among the builder's other Add calls decides whether
        /// registry values override other sources or are overridden by them.
        /// </summary>
        public static Microsoft.Extensions.Configuration.IConfigurationBuilder AddCVRegistry(this Microsoft.Extensions.Configuration.IConfigurationBuilder builder, string instance)
        {
            builder.Add(new CVRegistryConfigurationSource(instance));
            return builder;
        }
        public static IServiceCollection AddCommServDBORMContext(this IServiceCollection services)
        {
            // Transient: a new CommServDBORMContext for every resolution. It is registered as its
            // own concrete type, so consumers request the class itself rather than an interface.
            return services.AddTransient<CommServDBORMContext, CommServDBORMContext>();
        }

        public static IServiceCollection AddCompanyDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVCompanyDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddDistributedStorageDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IDistributedStorageDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddAlertDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVAlertDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddLogMonitoringDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ILogMonitoringDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddExchangeDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IExchangeDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddBrowseDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<IBrowseDBContext, CommservDBContext>();
        }

        public static IServiceCollection AddCloudConnectorDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVCloudConnectorDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddShareDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<IShareDBContext, CommservDBContext>();
        }
        public static IServiceCollection AddOffice365DbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IOffice365DbContext, CommservDBContext>();
        }
        public static IServiceCollection AddDM2GenericDbContext(this IServiceCollection services)
        {
            // Maps to DM2DBContext, not to the CommservDBContext that AddDM2DbContext uses.
            return services.AddSingleton<IDM2GenericDbContext, DM2DBContext>();
        }
        public static IServiceCollection AddThirdPartyAppsDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVThirdPartyAppsDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddVirtualizationDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IVirtualizationDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddReportsDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVReportsDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddReportsCVCloudDbContext(this IServiceCollection services)
        {
            // The reports cloud interface and the billing interface in AddBillingDbContext both
            // map to CVCloudDBContext, again as two separate singletons.
            return services.AddSingleton<ICVReportsCVCloudDbContext, CVCloudDBContext>();
        }
 public static IServiceCollection AddUserLookUpService(this IServiceCollection services)
        {
            return services.AddSingleton<IUserLookUpService, UserLookUpServiceImpl>();
        }

        public static IServiceCollection AddLaptopClientDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ILaptopClientDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddDiscussionContext(this IServiceCollection services)
        {
            return services.AddSingleton<IDiscussionDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddArchiverDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVArchiverDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddReportsLGDbContext(this IServiceCollection services)
        {
            // Reports LG maps to its own LGDBContext class.
            return services.AddSingleton<ICVReportsLGDbContext, LGDBContext>();
        }
        public static IServiceCollection AddDatabaseIDADbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICViDASqlDBContext, CommservDBContext>();
        }
		public static IServiceCollection AddStorageProvDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IStorageProvRESTApiDBContext, CommservDBContext>();
        }
        public static IServiceCollection AddReplicationDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVReplicationDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddMCCDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVMCCDbContext, CommservDBContext>();
        }
        public static IServiceCollection AddBillingDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IBillingCVCloudDbContext, CVCloudDBContext>();
        }

		public static IServiceCollection AddApiLogCacheContext(this IServiceCollection services)
        {
            // The interface and implementation are reached through the ApiLogCache namespace
            // prefix and registered as a singleton like the other caches.
            return services.AddSingleton<ApiLogCache.IApiLogCache, ApiLogCache.ApiLogCacheImpl>();
        }

        public static IServiceCollection AddFirewallDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IFirewallDbContext, CommservDBContext>();
        }

       public static IServiceCollection AddDistributedSystemDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IDistributedSystemDbContext, CommservDBContext>();
        }

        public static IServiceCollection AddIndexingDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IndexingDbContext, CommservDBContext>();
        }
        public static IServiceCollection SetupCVPatchStatus(this IServiceCollection services, string instance)
        {
            // Initialize runs immediately, while services are still being registered, so it
            // happens even if IStatusProvider is never resolved.
            CVPatchStatus.Services.StatusProviderImpl.Initialize(instance);
            // Register if the underlying platform is Windows or Linux
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Registered as a ready-made instance: it is built now, shared by all consumers,
                // and not disposed by the container because the container did not create it.
                services.AddSingleton<CVPatchStatus.Services.IRegistryProvider>(new CVPatchStatus.Services.RegistryProviderWindows(instance));
            }
            else
            {
                services.AddSingleton<CVPatchStatus.Services.IRegistryProvider>(new CVPatchStatus.Services.RegistryProviderLinux(instance));
            }
            // The container builds StatusProviderImpl lazily on first resolution, after Initialize
            // has already run above.
            services.AddSingleton<CVPatchStatus.Services.IStatusProvider, CVPatchStatus.Services.StatusProviderImpl>();
            return services;
        }
    }
}
