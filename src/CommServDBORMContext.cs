/*
 * Runs one raw SQL command with retries. The attempt count comes from configuration. Each attempt
 * is logged and timed. The first success ends the loop and returns the affected-row count. If
 * every attempt fails, the last exception is thrown.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services
{
    public partial class CommServDBORMContext : DbContext
    {
        public int ExecuteCommand(string statement, params object[] args)
        {
            var result = 0;

            Exception lastEx = null;

            // A missing or non-numeric setting falls back to 5 attempts. A setting of 0 or less
            // skips the loop, so nothing runs and 0 is returned.
            if (!int.TryParse(Configuration[ConfigurationKey.Database.RetryCount], out var retries))
                retries = 5;

            for (var retry = 0; retry < retries; retry++)
            {
                Logger.Write(retry == 0 ? Severity.Info : Severity.Warn, $"attempt [i] to executing command [{statement.Replace("\n", "")}] ", nameof(ExecuteCommand), 2102);
                try
                {
                    var sw = new Stopwatch();
                    sw.Start();
                    result = Database.ExecuteSqlRaw(statement, args);
                    sw.Stop();

                    // Clearing the saved error here keeps the final check from throwing after a
                    // late success. For example, with 3 attempts where the first two fail, the
                    // third attempt's row count is returned.
                    lastEx = null;

                    Logger.Write(Severity.Info, $"non query command executed successfully in {sw.ElapsedMilliseconds} ms. total {result} rows affected.", nameof(ExecuteCommand), 2114);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Write(Severity.Error, ex, nameof(ExecuteCommand), 2121);
                    lastEx = ex;
                }
            }

            if (lastEx != null)
                throw lastEx;

            return result;
        }
    }
}
