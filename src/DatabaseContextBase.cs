/*
 * Gives derived database contexts retrying helpers over SqlConnection: non-query text commands,
 * selects into a DataTable or a list of row-initialized objects, stored procedures, and scalar
 * reads. String and tuple overloads only build a parameterized SqlCommand and delegate to the
 * SqlCommand overloads. Each of those opens one connection from the derived ConnectionString,
 * reads the retry count and timeout from configuration on each call (defaults 5 and 600 seconds),
 * retries on any exception and finally rethrows the last one. Row-mapped and scalar helpers sit on
 * ExecuteSelect and share its retry behavior.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    ///  base class for Database context. provides database access base functionalities
    /// </summary>
    public abstract class DatabaseContextBase
    {
        /// <summary>
        /// Read once per helper call to open a fresh connection.
        /// </summary>
        protected abstract string ConnectionString { get; }
        protected IConfiguration Configuration { get; }
        protected ICVManagedLoggerService Logger { get; }
        protected IServiceProvider Provider { get; }
        /// <summary>
        /// Logger and configuration are resolved once here; the provider is kept for later lookups
        /// such as the session service.
        /// </summary>
        protected DatabaseContextBase(IServiceProvider provider)
        {
            Logger = provider.GetService<ICVManagedLoggerService>();
            Configuration = provider.GetService<IConfiguration>();
            Provider = provider;
        }

        /// <summary>
        /// Forces text mode and retries ExecuteNonQuery on the one connection opened before the
        /// loop, so a failure to open is not retried and escapes directly. Returns the affected row
        /// count.
        /// </summary>
        protected int ExecuteCommand(SqlCommand cmd)
        {
            int result = 0;
            var lastError = default(Exception);


            // A missing or non-numeric setting falls back to 5. A value of 0 or less runs the loop
            // zero times, so nothing executes and 0 is returned without an error.
            if (!int.TryParse(Configuration[ConfigurationKey.Database.RetryCount], out int maxRetryCount))
                maxRetryCount = 5;
            if (!int.TryParse(Configuration[ConfigurationKey.Database.OperationTimeout], out int commandTimeout))
                commandTimeout = 600; // 10 min

            using (var conn = new SqlConnection(ConnectionString))
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                cmd.CommandType = CommandType.Text;
                cmd.Connection = conn;
                cmd.CommandTimeout = commandTimeout;
                for (int i = 0; i < maxRetryCount; ++i)
                {
                    Logger.Write(i == 0 ? Severity.Debug : Severity.Info, $"attempt [{i}] to executing command [{cmd.CommandText.Replace("\n", "")}] against {conn.DataSource}::{conn.Database}");
                    try
                    {
                        var sw = new Stopwatch();
                        sw.Start();
                        result = cmd.ExecuteNonQuery();
                        sw.Stop();
                        lastError = null;
                        // Detaches the command from the connection that the using block is about
                        // to dispose.
                        cmd.Connection = null;
                        Logger.Write(Severity.Info, $"non query command executed successfully in {sw.ElapsedMilliseconds} ms. total {result} rows affected.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Only the last failed attempt detaches; earlier failures keep the
                        // connection for the next try.
                        if (i == maxRetryCount - 1)
                            cmd.Connection = null;
                        Logger.Write(Severity.Error, ex);
                        lastError = ex;
                    }
                }
            }
            // lastError is cleared on success, so it is non-null only when every attempt failed.
            if (lastError != null)
                throw lastError;
            return result;
        }


        /// <summary>
        /// AddWithValue infers each SQL type from the CLR value; a null args array adds no
        /// parameters.
        /// </summary>
        protected int ExecuteCommand(string statement, params (string column, object value)[] args)
        {
            var cmd = new SqlCommand(statement);
            for (int i = 0; i < (args?.Length ?? 0); ++i)
                cmd.Parameters.AddWithValue(args[i].column, args[i].value);
            return ExecuteCommand(cmd);
        }


        /// <summary>
        /// Fills a single DataTable through a SqlDataAdapter, keeping the command's CommandType, so
        /// it serves both text and stored-procedure commands. Rows are cleared before each attempt
        /// so that rows from a failed partial fill do not carry over.
        /// </summary>
        protected DataTable ExecuteSelect(SqlCommand cmd)
        {
            var result = new DataTable();
            Exception lastError = default;

            if (!int.TryParse(Configuration[ConfigurationKey.Database.RetryCount], out int maxRetryCount))
                maxRetryCount = 5;
            if (!int.TryParse(Configuration[ConfigurationKey.Database.OperationTimeout], out int commandTimeout))
                commandTimeout = 600; // 10 min

            using (var conn = new SqlConnection(ConnectionString))
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                cmd.Connection = conn;
                for (int i = 0; i < maxRetryCount; ++i)
                {
                    Logger.Write(i == 0 ? Severity.Flow : Severity.Info, $"attempt [{i}] to executing select command [{cmd.CommandText.Replace("\n", "")}] against {conn.DataSource}::{conn.Database}");
                    result.Clear();
                    try
                    {
                        using (var adapter = new SqlDataAdapter(cmd))
                        {
                            // The adapter's select command is cmd itself, so this timeout stays
                            // set on the caller's command.
                            adapter.SelectCommand.CommandTimeout = commandTimeout;
                            var sw = new Stopwatch();
                            sw.Start();
                            adapter.Fill(result);
                            sw.Stop();
                            lastError = null;
                            cmd.Connection = null;
                            Logger.Write(Severity.Flow, $"select command executed : total {result.Rows.Count} rows fetched in {sw.ElapsedMilliseconds} ms.");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(Severity.Error, ex);
                        lastError = ex;
                    }
                }
            }
            // Detaches on every exit, including the case where all attempts failed.
            cmd.Connection = null;
            if (lastError != null)
                throw lastError;

            return result;
        }

        /// <summary>
        ///  executes select statement against database instance, optionally passing parameters
        /// </summary>
        /// <param name="statement">select statement with parameters in the form of "SELECT * FROM x WHERE field=@Param1..."</param>
        /// <param name="args">one or more arguments pair in the form of "parameter name","value". the value can be any Tsql data types</param>
        /// <returns></returns>
        protected DataTable ExecuteSelect(string statement, params (string column, object value)[] args)
        {
            var cmd = new SqlCommand(statement);
            for (int i = 0; i < (args?.Length ?? 0); ++i)
                cmd.Parameters.AddWithValue(args[i].column, args[i].value);
            return ExecuteSelect(cmd);
        }
        /// <summary>
        /// Maps each row through T.Initialize into a list presized to the row count; an empty
        /// result gives an empty list.
        /// </summary>
        protected void ExecuteSelect<T>(string statement, out List<T> result, params (string column, object value)[] args) where T : IDataRowInitializable, new()
        {
            var datatable = ExecuteSelect(statement, args);
            result = new List<T>(datatable.Rows?.Count ?? 0);
            for (int i = 0; i < (datatable.Rows?.Count ?? 0); ++i)
            {
                var item = new T();
                item.Initialize(datatable.Rows[i]);
                result.Add(item);
            }
        }
        protected void ExecuteSelect<T>(SqlCommand cmd, out List<T> result) where T : IDataRowInitializable, new()
        {
            var datatable = ExecuteSelect(cmd);
            result = new List<T>(datatable.Rows?.Count ?? 0);
            for (int i = 0; i < (datatable.Rows?.Count ?? 0); ++i)
            {
                var item = new T();
                item.Initialize(datatable.Rows[i]);
                result.Add(item);
            }
        }

        /// <summary>
        /// Same retry loop as ExecuteCommand but forces StoredProcedure mode. A nonzero custom
        /// value replaces the configured one, and 0 keeps it: custom_retry 3 with RetryCount 5 in
        /// configuration gives three attempts.
        /// </summary>
        protected int ExecuteStoredProcedure(SqlCommand sp, int custom_timeout = 0, int custom_retry = 0)
        {
            int result = 0;
            var lastError = default(Exception);
            if (!int.TryParse(Configuration[ConfigurationKey.Database.RetryCount], out int maxRetryCount))
                maxRetryCount = 5;
            if (!int.TryParse(Configuration[ConfigurationKey.Database.OperationTimeout], out int commandTimeout))
                commandTimeout = 600; // 10 min
            if (custom_timeout != 0)
                commandTimeout = custom_timeout;
            if (custom_retry != 0)
                maxRetryCount = custom_retry;

            using (var conn = new SqlConnection(ConnectionString))
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                sp.CommandType = CommandType.StoredProcedure;
                sp.Connection = conn;
                sp.CommandTimeout = commandTimeout;
                for (int i = 0; i < maxRetryCount; ++i)
                {
                    Logger.Write(i == 0 ? Severity.Debug : Severity.Info, $"attempt [{i}] to execute stored procedure [{sp.CommandText}] against {conn.DataSource}::{conn.Database}");
                    try
                    {
                        var sw = new Stopwatch();
                        sw.Start();
                        result = sp.ExecuteNonQuery();
                        sw.Stop();
                        lastError = null;
                        sp.Connection = null;
                        Logger.Write(Severity.Info, $"stored procedure {sp.CommandText} executed successfully in {sw.ElapsedMilliseconds} ms. total {result} rows affected.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(Severity.Error, ex);
                        lastError = ex;
                    }
                }
            }
            if (lastError != null)
                throw lastError;

            return result;
        }

        /// <summary>
        ///  executes stored procedure against database instance, passing parameters
        /// </summary>
        /// <param name="procName">name of the procedure to be executed.</param>
        /// <param name="args">one or more argument pairs in the form of "parameter name", value"
        /// <br>special parameters are</br>
        /// <br>- $CUSTOM_TIMEOUT - specify a custim timeout for this execution</br>
        /// <br>- $CUSTOM_RETRY - specify a custom retry count for this execution</br>
        /// </param>
        /// <returns></returns>
        protected int ExecuteStoredProcedure(string procName, params (string column, object value)[] args)
        {
            // The values of these pseudo-parameters must be boxed ints, or the unboxing cast
            // throws InvalidCastException.
            const string CUSTOM_TIMEOUT_PARAM_NAME = "$CUSTOM_TIMEOUT";
            const string CUSTOM_RETRY_PARAM_NAME = "$CUSTOM_RETRY";
            var cmd = new SqlCommand(procName);
            int custom_timeout = 0;
            int custom_retry = 0;
            for (int i = 0; i < (args?.Length ?? 0); ++i)
            {
                // Name matching is ordinal and case-sensitive; a later duplicate overrides an
                // earlier one, and every other pair becomes a SQL parameter.
                if (string.Equals(args[i].column, CUSTOM_TIMEOUT_PARAM_NAME))
                    custom_timeout = (int)args[i].value;
                else if (string.Equals(args[i].column, CUSTOM_RETRY_PARAM_NAME))
                    custom_retry = (int)args[i].value;
                else
                    cmd.Parameters.AddWithValue(args[i].column, args[i].value);
            }

            return ExecuteStoredProcedure(cmd, custom_timeout, custom_retry);
        }


        /// <summary>
        /// Runs the procedure through ExecuteSelect to get both its rows and its return code. A
        /// ReturnValue parameter with a GUID name is added only when the caller supplied none, and
        /// it is removed afterwards.
        /// </summary>
        protected int ExecuteStoredProcedure<T>(SqlCommand cmd, out List<T> result) where T : IDataRowInitializable, new()
        {
            // check if command contains return parameter, if not add one
            cmd.CommandType = CommandType.StoredProcedure;
            // hacky way to stop as soon as a return parameter is found.
            bool shouldRemoveReturnParam = true;
            // The flag is recomputed after each parameter is tested. With [input, return] it turns
            // false after the second parameter and the loop stops; with no parameters it stays
            // true.
            for (int i = 0; i < cmd.Parameters.Count && shouldRemoveReturnParam != false; shouldRemoveReturnParam = (cmd.Parameters[i].Direction != ParameterDirection.ReturnValue), ++i) ;

            if (shouldRemoveReturnParam)
                cmd.Parameters.Add(new SqlParameter
                {
                    ParameterName = System.Guid.NewGuid().ToString(),
                    Direction = ParameterDirection.ReturnValue
                });
            // Return and output values are filled only once the data reader closes, which happens
            // inside Fill.
            var datatable = ExecuteSelect(cmd);
            result = new List<T>(datatable.Rows?.Count ?? 0);
            for (int i = 0; i < (datatable.Rows?.Count ?? 0); ++i)
            {
                var item = new T();
                item.Initialize(datatable.Rows[i]);
                result.Add(item);
            }
            int retVal = 0;
            // assuming exactly 1 return param in the collection
            // fetch the return param value, and drop if it was a temporarily
            // added param.
            for (int i = 0; i < cmd.Parameters.Count; ++i)
                if (cmd.Parameters[i].Direction == ParameterDirection.ReturnValue)
                {
                    retVal = (int)cmd.Parameters[i].Value;
                    if (shouldRemoveReturnParam)
                        cmd.Parameters.RemoveAt(i);
                    break;
                }
            return retVal;
        }
        /// <summary>
        /// Tuples are read positionally, and no pseudo-parameter names are recognized here, so
        /// every pair becomes a SQL parameter.
        /// </summary>
        protected int ExecuteStoredProcedure<T>(string procName, out List<T> result, params (string, object)[] args) where T : IDataRowInitializable, new()
        {
            var cmd = new SqlCommand(procName);
            for (int i = 0; i < (args?.Length ?? 0); ++i)
                cmd.Parameters.AddWithValue(args[i].Item1, args[i].Item2);
            return ExecuteStoredProcedure(cmd, out result);
        }

        /// <summary>
        /// Runs the command as a select. For a stored procedure, the value comes from the first
        /// output or input-output parameter if there is one; otherwise it comes from the first
        /// column of the result. The value is then returned as is, unserialized from XML, or
        /// converted to T.
        /// </summary>
        protected T ExecuteScalar<T>(SqlCommand cmd)
        {
            var result = default(T);
            var set = ExecuteSelect(cmd);
            object value = null;
            if (cmd.CommandType == CommandType.StoredProcedure)
            {
                // check if output parameter was specified
                foreach (SqlParameter param in cmd.Parameters)
                {
                    if (param.Direction == ParameterDirection.InputOutput || param.Direction == ParameterDirection.Output)
                    {
                        Logger.Write(Severity.Info, $"parameter {param.ParameterName} will be used as output value to be converted to requested {typeof(T)}.");
                        // The value is taken as text, so a DBNull output becomes an empty string
                        // rather than falling back to the result set.
                        value = param.Value.ToString();
                        break;
                    }
                }
            }
            if (value == null)
            {
                if (set.Columns.Count > 1)
                    Logger.Write(Severity.Warning, $"scalar execution yielded multi-column result set, all columns except first one are ignored");
                // Zero rows give default(T) for a value type such as int; a string or a message
                // takes the combining path and gets "" (an empty message).
                if (set.Rows.Count == 1)
                {
                    value = set.Rows[0][0];
                }
                else if (set.Rows.Count == 0 && typeof(T).IsValueType)
                {
                    return result;
                }
                else
                {
                    // Example: rows 1 and 2 combine to "12", which for an int T is then parsed to
                    // 12 below.
                    Logger.Write(Severity.Warning, $"scalar execution yielded multi-row result set. combining row values.");
                    var sb = new StringBuilder(1024);
                    foreach (DataRow row in set.Rows)
                        sb.Append(row[0].ToString());
                    value = sb.ToString();

                }

            }

            // Returned unchanged when it already is a T, such as a string column requested as
            // string.
            if (value is T resultType)
            {
                result = resultType;
            }
            else if (typeof(T).IsSubclassOf(typeof(ProcessingInfoBase)))
            {
                // The message is created through its parameterless constructor and filled from the
                // XML text. A value that is neither a string nor an XmlDocument leaves result at
                // default.
                if (value is string used_string_value)
                {
                    Logger.Write(Severity.Info, $"instantiate {typeof(T)} message initializing it with [{used_string_value}].");
                    result = (T)XmlManagedMsg.XMLDecoder.Unserialize(used_string_value, Activator.CreateInstance(typeof(T)));
                }
                else if (value is XmlDocument xdoc)
                {
                    Logger.Write(Severity.Info, $"instantiate {typeof(T)} message initializing it with [{xdoc}].");
                    result = (T)XmlManagedMsg.XMLDecoder.Unserialize(xdoc.ToString(), Activator.CreateInstance(typeof(T)));
                }

            }
            else
            {
                Logger.Write(Severity.Info, $"converting [{value}] value to requested type [{typeof(T)}].");
                // TypeDescriptor conversion parses strings, so an output parameter's text like
                // "42" becomes int 42; a value of another type, such as an int column read as
                // uint, is changed to T.
                var converter = TypeDescriptor.GetConverter(typeof(T));
                // Convert.ChangeType is used when the converter cannot take value's type, and it
                // throws when value cannot become T.
                result = converter.CanConvertFrom(value.GetType()) ? (T)converter.ConvertFrom(value) : (T)Convert.ChangeType(value, typeof(T));
            }
            return result;
        }
        protected T ExecuteScalar<T>(string statement, params (string column, object value)[] args)
        {
            var cmd = new SqlCommand(statement);
            for (int i = 0; i < (args?.Length ?? 0); ++i)
                cmd.Parameters.AddWithValue(args[i].column, args[i].value);
            return ExecuteScalar<T>(cmd);
        }

        /// <summary>
        /// Queries the session service on each call, so the user and locale reflect whoever is
        /// logged in at that moment.
        /// </summary>
        public CvEntitiesMsg.ProcessingInstructionInfo GetProcessingInstructionInfoObj()
        {
            var session = Provider.GetService<IWebSessionInfoService>();
            session.GetLoggedInUserInfo(out string userGUID, out int userId, out string userName);
            return new CvEntitiesMsg.ProcessingInstructionInfo
            {
                user = new CvEntitiesMsg.UserEntity
                {
                    userGUID = userGUID,
                    userId = userId,
                    userName = userName
                },
                locale = new CvEntitiesMsg.LocaleEntity
                {
                    localeId = (int)session.LocaleId
                }
            };
        }
    }

}
