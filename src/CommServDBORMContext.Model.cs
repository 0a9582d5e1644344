/*
 * Defines the EF Core model for task manager and application tables of the CommServ database. The
 * constructor keeps the service provider and takes the configuration and logger from it.
 * OnConfiguring builds a SqlClient connection from the connection string that a new
 * CommservDBContext produces. OnModelCreating maps entities to tables, keys and navigations. Types
 * without a DbSet property here, such as patterns and run time associations, are reached through
 * Set<T>() or navigation properties, as the task manager lookups do.
 */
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
        private IServiceProvider Provider { get; }
        private IConfiguration Configuration { get; }
        private ICVManagedLoggerService Logger { get; }

        /// <summary>
        /// The provider is kept because OnConfiguring builds a CommservDBContext from it.
        /// GetService returns null for an unregistered service, so Configuration or Logger may be
        /// null.
        /// </summary>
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

        /// <summary>
        /// The connection is System.Data.SqlClient's, like the data contexts', so ExecuteCommand's
        /// SqlParameter arguments (outputs included) go to the database as they are.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // A CommservDBContext is created here only to read the connection string, each time
            // this context is configured.
            optionsBuilder.UseSqlServer(new System.Data.SqlClient.SqlConnection(new CommservDBContext(Provider).GetCommServDBConnectionString()));
        }

        /// <summary>
        /// The CommServ tables behind the entity sets, their keys, and the relations the task
        /// manager's queries follow.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // These types are removed from the model, so EF maps no table for them and ignores
            // navigations that point to them.
            modelBuilder.Ignore<Umusers>();
            modelBuilder.Ignore<TmRepeatPattern>();
            modelBuilder.Ignore<TmSubTaskXmloptions>();
            modelBuilder.Ignore<TmJobs>();
            modelBuilder.Ignore<TmAssocEntity>();
            modelBuilder.Ignore<TmAssocFilter>();
            modelBuilder.Ignore<TmAssocWorkFlowEntity>();
            modelBuilder.Entity<SchedHoliday>().ToTable("SchedHoliday");
            modelBuilder.Entity<AppApplication>().ToTable("APP_Application");
            // Composite key: a row is identified by its client group and client pair.
            modelBuilder.Entity<AppClientGroupAssoc>().ToTable("APP_ClientGroupAssoc").HasKey(a => new { a.ClientGroupId, a.ClientId });
            modelBuilder.Entity<TmRunTime>().ToTable("TM_RunTime").HasKey(r => r.RunTimeId);
            // Run times belong to a pattern through PatternId. GetSubTaskForRunTimeAssocId walks
            // from the run time association to the run time, then the pattern, then the pattern's
            // associations.
            modelBuilder.Entity<TmRunTime>().HasOne(r => r.Pattern).WithMany(p => p.TmRunTimes).HasForeignKey(r => r.PatternId);
            modelBuilder.Entity<TmRunTimeAssoc>().ToTable("TM_RunTimeAssoc").HasKey(r => r.RunTimeAssocId);
            modelBuilder.Entity<TmRunTimeAssoc>().HasOne(r => r.RunTime).WithMany(r => r.TmRunTimeAssoc).HasForeignKey(r => r.RunTimeId);
            modelBuilder.Entity<TmPattern>().ToTable("TM_Pattern").HasKey(p => p.PatternId);
            // Owner is left out of the mapping, so it is neither loaded nor saved.
            modelBuilder.Entity<TmPattern>().Ignore(p => p.Owner);
            modelBuilder.Entity<TmPatternAssoc>().ToTable("TM_PatternAssoc").HasKey(a => a.PatternAssocId);
            modelBuilder.Entity<TmPatternAssoc>().HasOne(a => a.Pattern).WithMany(p => p.TmPatternAssocs).HasForeignKey(a => a.PatternId);
            // Pattern associations link a pattern to a subtask; with subtask to task below, this
            // is the path GetTaskForPattern follows.
            modelBuilder.Entity<TmPatternAssoc>().HasOne(a => a.SubTask).WithMany(s => s.TmPatternAssocs).HasForeignKey(a => a.SubTaskId);
            modelBuilder.Entity<TmSubTask>().ToTable("TM_SubTask").HasKey(s => s.SubTaskId);
            modelBuilder.Entity<TmSubTask>().HasOne(s => s.Task).WithMany(t => t.TmSubTask).HasForeignKey(s => s.TaskId);
            modelBuilder.Entity<TmTask>().ToTable("TM_Task").HasKey(t => t.TaskId);
            modelBuilder.Entity<TmSubTaskOptions>().ToTable("TM_SubTaskOptions");
            modelBuilder.Entity<TmSubTaskOptions>().HasOne(o => o.SubTask).WithMany(s => s.TmSubTaskOptions).HasForeignKey(o => o.SubTaskId);
            // Each option row points both to its subtask and, through OptionId, to the static
            // option definition.
            modelBuilder.Entity<TmSubTaskOptions>().HasOne(o => o.TmStaticTaskOption).WithMany(o => o.TmSubTaskOptions).HasForeignKey(o => o.OptionId);
            modelBuilder.Entity<TmStaticTaskOption>().ToTable("TM_StaticTaskOption").HasKey(o => o.OptionId);
        }
    }
}
