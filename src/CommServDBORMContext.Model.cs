using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALLANIX.WebServer.Services.Database.CommServDBORM.Models;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Entity sets over the CommServ database, reached with the same registry settings as
    /// CommservDBContext.
    /// </summary>
    public partial class CommServDBORMContext
    {
        IServiceProvider Provider { get; }
        IConfiguration Configuration { get; }
        ICVManagedLoggerService Logger { get; }

        public CommServDBORMContext(IServiceProvider provider)
        {
            Provider = provider;
            Configuration = provider.GetService<IConfiguration>();
            Logger = provider.GetService<ICVManagedLoggerService>();
        }

        public DbSet<SchedHoliday> SchedHoliday { get; set; }
        public DbSet<AppClientGroupAssoc> AppClientGroupAssoc { get; set; }
        public DbSet<TmRunTime> TmRunTime { get; set; }
        public DbSet<AppApplication> AppApplication { get; set; }
        public DbSet<TmSubTaskOptions> TmSubTaskOptions { get; set; }
        public DbSet<TmStaticTaskOption> TmStaticTaskOption { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlServer(new CommservDBContext(Provider).GetCommServDBConnectionString());
        }
    }
}
