/*
 * Exercises the task manager data context and the ORM context against the seeded commserv data,
 * using a fresh host in each test. The job id tests pass the ORM context into the task manager
 * methods, so both work on the one connection the host resolves. The expected ids depend on the
 * seeded rows.
 */
using System.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services.Tests
{
    public class OrmDataTests
    {
        [Fact]
        public void J45_Task_manager_data_hands_out_job_ids_through_the_ORM_connection()
        {
            using var host = Harness.BuildHost();
            var tm = host.Resolve<ICVTMDataContext>();
            var orm = host.Resolve<CommServDBORMContext>();

            long first = tm.TM_GetNextJobId(orm);
            long second = tm.TM_GetNextJobId(orm);

            // Consecutive values show that each call advances the counter, instead of reading the
            // same id twice.
            Assert.Equal((14101, 14102), (first, second));
        }

        [Fact]
        public void J45_Task_manager_data_hands_back_the_job_id_of_new_job_options()
        {
            using var host = Harness.BuildHost();
            var tm = host.Resolve<ICVTMDataContext>();
            var orm = host.Resolve<CommServDBORMContext>();
            long? jobId = null;
            int? errorCode = null;
            string errorString = null;

            tm.TM_InsertJobOptions(14141, 14201, 14211, 1, "<associations clientId=\"2\"/>", ref jobId, ref errorCode, ref errorString, orm);

            // The job id, error code and error string all come back through the ref arguments, not
            // a return value.
            Assert.Equal((14151L, 0, ""), (jobId, errorCode, errorString));
        }

        [Fact]
        public void J58_ORM_context_runs_commands_with_parameters_and_reads_entity_sets()
        {
            using var host = Harness.BuildHost();
            var orm = host.Resolve<CommServDBORMContext>();

            // One affected row is expected, so exactly one holiday row for client 2 starts in
            // month 12.
            int rows = orm.ExecuteCommand("UPDATE SchedHoliday SET Description = @description WHERE ClientId = @clientId AND StartMonth = @month",
                new SqlParameter("@description", "Christmas Day"), new SqlParameter("@clientId", 2), new SqlParameter("@month", 12));
            var holidays = orm.SchedHoliday.Where(h => h.ClientId == 2).OrderBy(h => h.Id).ToList();
            var subclients = orm.AppApplication.Where(a => a.ClientId == 2).OrderBy(a => a.Id).ToList();
            // Reading o.TmStaticTaskOption.Xpath inside the projection needs the navigation from
            // sub-task options to their static options.
            var options = orm.TmSubTaskOptions.Where(o => o.SubTaskId == 14211).OrderBy(o => o.Id).Select(o => new { o.TmStaticTaskOption.Xpath, o.Value }).ToList();

            Assert.Equal(1, rows);
            Assert.Equal(new[] { "Christmas Day", "New Year" }, holidays.Select(h => h.Description));
            Assert.Equal(new[] { (1, "default", (short)14), (2, "job results", (short)14) }, subclients.Select(a => (a.AppNumber, a.SubclientName, a.DataArchGrpId)));
            Assert.Equal(new[] { ("backupOpts/backupLevel", "INCREMENTAL"), ("backupOpts/runIncrementalBackup", "1") }, options.Select(o => (o.Xpath, o.Value)));
            // An error from the server reaches the caller as SqlException and is not swallowed.
            Assert.Throws<SqlException>(() => orm.ExecuteCommand("UPDATE NoSuchTable SET x = 1"));
        }
    }
}
