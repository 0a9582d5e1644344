/*
 * Hosted service that, when the host starts, asks the injected API log cache to start its
 * web-request log threads.
 */
using GALLANIX.WebServer.Services.ApiLogCache;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.WebServer.Services.HostedServices
{
    public class ApiLogMgr : IHostedService
    {
        private IApiLogCache apiCacheContext { get; set; }

        public ApiLogMgr(IApiLogCache apiCacheContext)
        {
            this.apiCacheContext = apiCacheContext;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            apiCacheContext.InitializeWebRequestLogThreads();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stopping does nothing here, so this service does not halt those threads.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
