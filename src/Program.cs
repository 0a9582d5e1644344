using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GALLANIX.WebServer.Services
{
    public static class Program
    {
        public static void Main(string[] args) => CreateHostBuilder(args).Build().Run();

        /// <summary>
        /// The host of the services layer; its configuration is the registry of the instance named
        /// by the first argument.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            string instance = args.Length > 0 ? args[0] : "Instance001";
            return new HostBuilder()
                .ConfigureAppConfiguration(config => config.Add(new CVRegistryConfigurationSource(instance)))
                .ConfigureServices(services => services
                    .AddSingleton<ICVManagedLoggerService, CVManagedLoggerServiceImpl>()
                    .AddSingleton<IApplicationCacheService, ApplicationCacheServiceImpl>()
                    .AddHttpContextAccessor());
        }
    }
}
