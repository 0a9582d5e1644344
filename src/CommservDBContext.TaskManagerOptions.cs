/*
 * Adds CommServ database calls to the shared context class for VM job checks, OSC job requests,
 * replication checks, eDiscovery and task options, calendar arithmetic and scheduler bookkeeping.
 * Some methods take a CommServDBORMContext, open its underlying DbConnection if it is not already
 * open, and run a command on it. Others go through the inherited ExecuteSelect, ExecuteScalar,
 * ExecuteCommand and ExecuteStoredProcedure helpers. Results come back as return values, ref
 * parameters or small result objects. Error handling differs by method: some log and rethrow,
 * while others log and return null or 1, so callers must check the contract of each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext,
                                     IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext,
                                     ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext,
                                     IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext,
                                     ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext,
                                     ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext,
                                     ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext,
                                     IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext,
                                     ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext

    {
        #region VMP

        /// <summary>
        /// Function to validate vm job
        /// </summary>
        public VMP_ValidateVmJobResult VMP_ValidateVMJob(int i_userId, int i_localId, XElement i_xml, CommServDBORMContext dbContext)
        {
            // This log line sits outside the try block, so a null i_xml throws here before
            // anything is logged by the catch below.
            Logger.Write(Severity.Flow, String.Format("Calling VMP_ValidateVMJob with parameters : [{0}], [{1}], [{2}]", i_userId, i_localId, i_xml.ToString()), "VMP_ValidateVMJob", 1906);
            VMP_ValidateVmJobResult reply = null;
            try
            {
                DataTable result = new DataTable();
                // The EF context's own connection is reused and opened only when needed. It is not
                // closed here, so it stays owned by dbContext.
                DbConnection clusterConnection = dbContext.Database.GetDbConnection();

                if (clusterConnection.State != ConnectionState.Open)
                    clusterConnection.Open();

                using (var command = clusterConnection.CreateCommand())
                {
                    // With CommandType.StoredProcedure the text is just the procedure name, and
                    // the parameters are bound by name instead of by position.
                    command.CommandText = "VMP_ValidateVMJob";
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.Add(new SqlParameter("@i_userId", i_userId));
                    command.Parameters.Add(new SqlParameter("@i_localId", i_localId));
                    // The XML travels as its string form, typed SqlDbType.Xml so the server
                    // receives it as an xml value.
                    command.Parameters.Add(new SqlParameter
                    {
                        ParameterName = "i_xml",
                        Value = i_xml.ToString(),
                        Direction = ParameterDirection.Input,
                        SqlDbType = SqlDbType.Xml
                    });

                    // The whole result set is copied into a DataTable, so the reader is closed
                    // before any row is inspected.
                    using (var dr = command.ExecuteReader())
                    {
                        result.Load(dr);
                    }

                    // Only the first row is read. When the procedure returns no rows, reply stays
                    // null, so callers get null rather than a result with errorCode 0.
                    if (result != null && result.Rows != null && result.Rows.Count > 0)
                    {
                        reply = new VMP_ValidateVmJobResult();

                        // A direct cast means the errorCode column must hold a non-null int for
                        // this to succeed.
                        reply.errorCode = (int)result.Rows[0]["errorCode"];

                        // The is-string test rejects DBNull, so a NULL errorString leaves
                        // reply.errorString null instead of failing.
                        if (result.Rows[0]["errorString"] != null && result.Rows[0]["errorString"] is string)
                        {
                            reply.errorString = (string)result.Rows[0]["errorString"];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so callers see the failure rather than a
                // null reply.
                Logger.Write(Severity.Error, ex, "VMP_ValidateVMJob", 1947);
                throw;
            }

            return reply;
        }

        #endregion

        #region vCenterDB

        /// <summary>
        /// This procedures processes the VM job when backup request comes over OSC
        /// </summary>
        /// <param name="i_taskId">taskId of task for the job</param>
        /// <param name="i_subTaskId">subtaskid of the task for job</param>
        /// <param name="i_userId">userid of the job</param>
        /// <param name="i_association">association xml of the job</param>
        /// <param name="o_jobIsRunning">tells if job is already running, so could not start it due to that</param>
        /// <param name="o_jobId">Job id which may or may not have been started</param>
        /// <param name="errorCode">error code of sp</param>
        /// <param name="errorString">error string of sp</param>
        /// <param name="db">db connection</param>
        /// <returns>int return value of sp</returns>
        public int TM_ProcessOSCRequest(int i_taskId, int i_subTaskId, int i_userId, XElement i_association, ref int? o_jobIsRunning, ref long? o_jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            try
            {
                // Output parameters are kept in variables so their Value can be read after
                // ExecuteCommand fills them. The NVarChar size of 2000 caps the message length
                // that can come back.
                var outJobIsRunning = new SqlParameter("@o_jobIsRunning", SqlDbType.Int) { Direction = ParameterDirection.Output };
                var outJobId = new SqlParameter("@o_jobId", SqlDbType.BigInt) { Direction = ParameterDirection.Output };
                var errorCodeParam = new SqlParameter("@errorCode", SqlDbType.Int) { Direction = ParameterDirection.Output };
                var errorStrParam = new SqlParameter("@errorString", SqlDbType.NVarChar, 2000) { Direction = ParameterDirection.Output };

                // Each output needs both the OUTPUT keyword in the EXEC text and Direction.Output
                // on its parameter. Without either one, the value never reaches the C# side.
                db.ExecuteCommand("EXEC TM_ProcessOSCRequest @i_taskId, @i_subTaskId,@i_userId,@i_association,@o_jobIsRunning OUTPUT,@o_jobId OUTPUT, @errorCode OUTPUT, @errorString OUTPUT ",
                    new SqlParameter("@i_taskId", i_taskId), new SqlParameter("@i_subTaskId", i_subTaskId), new SqlParameter("@i_userId", i_userId), new SqlParameter
                    {
                        ParameterName = "i_association",
                        Value = i_association.ToString(),
                        SqlDbType = SqlDbType.Xml
                    }, outJobIsRunning, outJobId, errorCodeParam, errorStrParam);

                // These casts expect the procedure to set both outputs. A NULL output arrives as
                // DBNull, the cast throws, and the catch logs and rethrows.
                o_jobIsRunning = (int)outJobIsRunning.Value;
                o_jobId = (long)outJobId.Value;

                // Error outputs are normalised: a NULL errorCode arrives as DBNull, fails the
                // is-int test, and becomes 0.
                if (errorCodeParam != null && errorCodeParam.Value != null && errorCodeParam.Value is int)
                {
                    errorCode = (int)errorCodeParam.Value;
                }
                else
                {
                    errorCode = 0;
                }

                // In the same way, a NULL errorString becomes an empty string, never null.
                if (errorStrParam != null && errorStrParam.Value != null && errorStrParam.Value is string)
                {
                    errorString = (string)errorStrParam.Value;
                }
                else
                {
                    errorString = "";
                }
                // The return value is 0 whenever the call completes. The procedure's outcome is
                // reported only through errorCode and errorString.
                return 0;
            }
            catch (Exception ex)
            {
                // Inputs are logged first and the exception second, then it is rethrown.
                Logger.Write(Severity.Error, String.Format("Error while executing [TM_ProcessOSCRequest] sp with inputs: [{0}], [{1}], [{2}], [{3}]", i_taskId, i_subTaskId, i_userId, i_association.ToString()), "TM_ProcessOSCRequest", 1996);
                Logger.Write(Severity.Error, ex, "TM_ProcessOSCRequest", 1997);
                throw;
            }
        }

        #endregion vCenterDB

        #region Replication

        /// <summary>
        /// Sending AppLiveSync check request for deleting previous replication job.
        /// </summary>
        public XElement AppLiveSyncCheckReverseReplication(String i_xmlString)
        {
            XElement reply = null;
            Logger.Write(Severity.Flow, "Sending AppLiveSyncCheckReverseReplication request for request " + i_xmlString, "AppLiveSyncCheckReverseReplication", 2006);
            try
            {
                // The XML is embedded as a quoted SQL literal, so each single quote is doubled to
                // keep it inside the literal, for example a'b becomes 'a''b'.
                DataTable result = ExecuteSelect(string.Format("EXEC dbo.AppLiveSyncCheckReverseReplication '{0}'", i_xmlString?.Replace("'", "''")));
                if (result != null && result.Rows != null && result.Rows.Count > 0)
                {
                    // Only the o_xmlString column of the first row is parsed. Malformed XML throws
                    // here and is handled by the catch below.
                    reply = XElement.Parse(result.Rows[0]["o_xmlString"].ToString());
                }
            }
            catch (Exception ex)
            {
                // Failures are logged but not rethrown, so a null return can mean no rows, bad XML
                // or a database error.
                Logger.Write(Severity.Error, ex, "AppLiveSyncCheckReverseReplication", 2018);
            }

            return reply;
        }

        #endregion Replication

        #region SEAGetEDiscoveryDatasourceJobOptions
        /// <summary>
        /// Gets the eDiscovery job options of a datasource
        /// </summary>
        /// <param name="i_EntityId">i_EntityId</param>
        /// <param name="i_EntityType">i_EntityType</param>
        /// <param name="i_DatasourceId">i_DatasourceId</param>
        /// <param name="i_ClientId">i_ClientId</param>
        /// <param name="o_ErrorCode">o_ErrorCode</param>
        /// <param name="o_ErrorMsg">o_ErrorMsg</param>
        /// <param name="o_IsInventory">o_IsInventory</param>
        /// <param name="dbContext">dbContext</param>
        public List<EDiscoveryJobOption> SEAGetEDiscoveryDatasourceJobOptions(int i_EntityId, int i_EntityType, int i_DatasourceId, int i_ClientId, ref int o_ErrorCode, ref string o_ErrorMsg, ref int o_IsInventory, CommServDBORMContext dbContext)
        {
            List<EDiscoveryJobOption> reply = null;
            try
            {
                DataTable result = new DataTable();
                // This uses the same connection handling as VMP_ValidateVMJob: it opens the
                // context's connection if needed and leaves it open for the context.
                DbConnection clusterConnection = dbContext.Database.GetDbConnection();


                if (clusterConnection.State != ConnectionState.Open)
                    clusterConnection.Open();

                using (var command = clusterConnection.CreateCommand())
                {
                    command.CommandText = "SEAGetEDiscoveryDatasourceJobOptions";
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.Add(new SqlParameter("@i_EntityId", i_EntityId));
                    command.Parameters.Add(new SqlParameter("@i_EntityType", i_EntityType));
                    command.Parameters.Add(new SqlParameter("@i_DatasourceId", i_DatasourceId));
                    command.Parameters.Add(new SqlParameter("@i_ClientId", i_ClientId));


                    // The three output parameters are held in variables so their values can be
                    // read once execution finishes.
                    var outErrorCodeParam = new SqlParameter("@o_ErrorCode", SqlDbType.Int) { Direction = ParameterDirection.Output };
                    command.Parameters.Add(outErrorCodeParam);


                    var outErrorMsgParam = new SqlParameter("@o_ErrorMsg", SqlDbType.NVarChar, 2000) { Direction = ParameterDirection.Output };
                    command.Parameters.Add(outErrorMsgParam);


                    var outIsInventoryParam = new SqlParameter("@o_IsInventory", SqlDbType.Int) { Direction = ParameterDirection.Output };
                    command.Parameters.Add(outIsInventoryParam);

                    // SqlClient fills output parameters only after the data reader is closed,
                    // which is why the outputs are read after this using block ends.
                    using (var dr = command.ExecuteReader())
                    {
                        result.Load(dr);
                    }

                    // Each output falls back to a default when it is NULL or not of the expected
                    // type: 0 for the int outputs and an empty string for the message.
                    if (outErrorCodeParam != null && outErrorCodeParam.Value != null && outErrorCodeParam.Value is int)
                    {
                        o_ErrorCode = (int)outErrorCodeParam.Value;
                    }
                    else
                    {
                        o_ErrorCode = 0;
                    }

                    if (outErrorMsgParam != null && outErrorMsgParam.Value != null && outErrorMsgParam.Value is string)
                    {
                        o_ErrorMsg = (string)outErrorMsgParam.Value;
                    }
                    else
                    {
                        o_ErrorMsg = "";
                    }

                    if (outIsInventoryParam != null && outIsInventoryParam.Value != null && outIsInventoryParam.Value is int)
                    {
                        o_IsInventory = (int)outIsInventoryParam.Value;
                    }
                    else
                    {
                        o_IsInventory = 0;
                    }
                }

                // The list is presized to the row count, so an empty result gives an empty list,
                // not null.
                reply = new List<EDiscoveryJobOption>(result.Rows?.Count ?? 0);

                for (int i = 0; i < (result.Rows?.Count ?? 0); i++)
                {
                    // OptionId must be a bigint and OptionType an int for these casts to succeed.
                    // A NULL OptionValue becomes a null value.
                    EDiscoveryJobOption option = new EDiscoveryJobOption
                    {
                        optionId = (long)result.Rows[i]["OptionId"],
                        type = (int)result.Rows[i]["OptionType"],
                        value = result.Rows[i]["OptionValue"] is string ? (string)result.Rows[i]["OptionValue"] : null
                    };
                    reply.Add(option);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. If the failure happens before the list exists,
                // the method returns null. If it happens inside the loop, the partly filled list
                // is returned, and the ref outputs may already have been set.
                Logger.Write(Severity.Error, ex, "SEAGetEDiscoveryDatasourceJobOptions", 2091);
            }

            return reply;
        }

        #endregion SEAGetEDiscoveryDatasourceJobOptions

        #region TMGetStaticTaskOptions

        /// <summary>
        /// Gets all the TmStaticTaskOption from DB.
        /// </summary>
        /// <returns>A List of TmStaticTaskOption</returns>
        public List<TmStaticTaskOption> GetStaticTaskOptions()
        {
            // A new context is built from provider on every call, and enumerating the DbSet loads
            // every TmStaticTaskOption row into the list.
            return new List<TmStaticTaskOption>(new CommServDBORMContext(provider).TmStaticTaskOption);
        }

        #endregion TMGetStaticTaskOptions

        #region GetDay

        public DateTime? GetDay(int dayStartOffset, int weekOffset, int dayOfweekOffset, int year, int month, int calendarId)
        {
            try
            {
                // The command is created without a connection and handed to ExecuteStoredProcedure
                // for execution.
                SqlCommand command = new SqlCommand("GetDay");

                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@DayStartOffset", dayStartOffset);
                command.Parameters.AddWithValue("@weekOffset", weekOffset);
                command.Parameters.AddWithValue("@dayOfweekOffset", dayOfweekOffset);
                command.Parameters.AddWithValue("@year", year);
                command.Parameters.AddWithValue("@month", month);
                command.Parameters.AddWithValue("@calendarId", calendarId);
                // The result is read from a ReturnValue parameter typed DateTime, not from a
                // result set.
                var returnparam = (SqlParameter)command.Parameters.Add("@RETURN_VALUE", SqlDbType.DateTime);
                returnparam.Direction = ParameterDirection.ReturnValue;
                ExecuteStoredProcedure(command);
                // A NULL result arrives as DBNull, which this cast rejects. That lands in the
                // catch, which also ends with a null return.
                return (DateTime?)returnparam.Value;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [GetDay] sp with inputs: [{0}], [{1}], [{2}], [{3}], [{4}], [{5}]", dayStartOffset, weekOffset, dayOfweekOffset, year, month, calendarId), "GetDay", 154);
                Logger.Write(Severity.Error, ex, "GetDay", 155);
            }
            // This line is reached only after an exception, so null here signals a logged failure.
            return null;
        }

        #endregion

        /// <summary>
        /// Returns 0 on success and 1 on a logged failure, and delivers the computed time through
        /// nextRunTime.
        /// </summary>
        public int TM_IncrementMonthByCustomCal(int lastRunTime, int calId, int incrCount, ref int nextRunTime)
        {
            try
            {
                SqlCommand command = new SqlCommand("TM_IncrementMonthByCustomCal");
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@lastRunTime", lastRunTime);
                command.Parameters.AddWithValue("@calId", calId);
                command.Parameters.AddWithValue("@incrCount", incrCount);
                // Although it is named nextRunTime, this parameter is the procedure's ReturnValue,
                // so the new time is the procedure's return code.
                var returnparam = (SqlParameter)command.Parameters.Add("@nextRunTime", SqlDbType.Int);
                returnparam.Direction = ParameterDirection.ReturnValue;
                ExecuteStoredProcedure(command);
                // nextRunTime is written only on success. On failure the caller's value is left
                // unchanged and the method returns 1.
                nextRunTime = (int)returnparam.Value;
                return 0;

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [TM_IncrementMonthByCustomCal] sp with inputs: [{0}], [{1}], [{2}]", lastRunTime, calId, incrCount), "TM_IncrementMonthByCustomCal", 179);
                Logger.Write(Severity.Error, ex, "TM_IncrementMonthByCustomCal", 180);
            }
            return 1;
        }

        /// <summary>
        /// Returns 0 on success and 1 on a logged failure, passing month and year back through the
        /// ref parameters.
        /// </summary>
        public int GetYearMonthOfDay(int nextRunTime, int calId, ref int month, ref int year)
        {
            try
            {
                SqlCommand command = new SqlCommand("GetYearMonthOfDay");
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@nextRunTime", nextRunTime);
                command.Parameters.AddWithValue("@calId", calId);
                // Month and year come back as two Output parameters rather than as a return value.
                var returnparam = (SqlParameter)command.Parameters.Add("@month", SqlDbType.Int);
                returnparam.Direction = ParameterDirection.Output;
                var returnparam1 = (SqlParameter)command.Parameters.Add("@year", SqlDbType.Int);
                returnparam1.Direction = ParameterDirection.Output;
                ExecuteStoredProcedure(command);
                // month is assigned before year, so if the year cast throws, month has already
                // changed even though the method returns 1.
                month = (int)returnparam.Value;
                year = (int)returnparam1.Value;
                return 0;

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [GetYearMonthOfDay] sp with inputs: [{0}], [{1}]", nextRunTime, calId), "GetYearMonthOfDay", 207);
                Logger.Write(Severity.Error, ex, "GetYearMonthOfDay", 208);
            }
            return 1;
        }

        public string GetOptionValue(int subTaskId, long optionId, CommServDBORMContext dbContext)
        {
            // The query filters on both option and subtask ids, and ToList loads every match. With
            // no ordering, which duplicate lands first is not fixed, and null is returned when
            // nothing matches.
            var optionList = dbContext.TmSubTaskOptions.Where(x => x.OptionId == optionId && x.SubTaskId == subTaskId).ToList();
            if (optionList.Count > 0)
            {
                return optionList[0].Value;
            }
            return null;
        }


        public List<TmSubTaskOptions> GetOptionStringList(int subTaskId, long optionId, CommServDBORMContext dbContext)
        {
            // Returns every matching row, or an empty list when none match.
            return dbContext.TmSubTaskOptions.Where(x => x.OptionId == optionId && x.SubTaskId == subTaskId).ToList();
        }

        public long? GetBitwiseOption(long? jobId, int? taskId, int? subTaskId, int? optionType, CommServDBORMContext dbContext)
        {
            try
            {
                DbConnection clusterConnection = dbContext.Database.GetDbConnection();

                if (clusterConnection.State != ConnectionState.Open)
                    clusterConnection.Open();

                using (var command = clusterConnection.CreateCommand())
                {
                    // This batch stores the scalar function's result in a variable and selects it,
                    // so ExecuteScalar reads exactly one value.
                    command.CommandText = "DECLARE @val bigint; "
                                        + "   SELECT @val = dbo.GetBitwiseOption(@jobId, @taskId, @subTaskId , @optionType); SELECT @val ";

                    // Null arguments are sent as DBNull so the function receives SQL NULL for
                    // them.
                    command.Parameters.Add(new SqlParameter("@jobId", (object)jobId ?? DBNull.Value));
                    command.Parameters.Add(new SqlParameter("@taskId", (object)taskId ?? DBNull.Value));
                    command.Parameters.Add(new SqlParameter("@subTaskId", (object)subTaskId ?? DBNull.Value));
                    command.Parameters.Add(new SqlParameter("@optionType", (object)optionType ?? DBNull.Value));

                    var result = command.ExecuteScalar();

                    // A null object casts to a null long?, but a DBNull from a NULL select does
                    // not. Such a failure is logged and rethrown.
                    return (long?)result;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [GetBitwiseOption] sp with inputs: [{0}], [{1}], [{2}], [{3}]", jobId, taskId, subTaskId, optionType), "GetBitwiseOption", 251);
                Logger.Write(Severity.Error, ex, "GetBitwiseOption", 252);
                throw;
            }
        }

        public string GetExtendedOptionString(long? jobId, int? taskId, int? subTaskId, int? optionType, CommServDBORMContext dbContext)
        {
            try
            {
                DbConnection clusterConnection = dbContext.Database.GetDbConnection();

                if (clusterConnection.State != ConnectionState.Open)
                    clusterConnection.Open();

                using (var command = clusterConnection.CreateCommand())
                {
                    // The scalar function is selected directly, so ExecuteScalar returns its
                    // single value.
                    command.CommandText = "   SELECT dbo.GetExtendedOptionString(@jobId, @taskId, @subTaskId , @optionType)";

                    command.Parameters.Add(new SqlParameter("@jobId", (object)jobId ?? DBNull.Value));
                    command.Parameters.Add(new SqlParameter("@taskId", (object)taskId ?? DBNull.Value));
                    command.Parameters.Add(new SqlParameter("@subTaskId", (object)subTaskId ?? DBNull.Value));
                    command.Parameters.Add(new SqlParameter("@optionType", (object)optionType ?? DBNull.Value));

                    var result = command.ExecuteScalar();

                    // The cast expects a string or null, and any exception is logged and rethrown.
                    return (string)result;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [GetExtendedOptionString] sp with inputs: [{0}], [{1}], [{2}], [{3}]", jobId, taskId, subTaskId, optionType), "GetExtendedOptionString", 279);
                Logger.Write(Severity.Error, ex, "GetExtendedOptionString", 280);
                throw;
            }
        }

        /// <summary>
        /// This calls TM_GetTaskDetail sp with input parameters
        /// </summary>
        /// <param name="taskId">task id</param>
        /// <param name="userId">user id</param>
        /// <param name="localeId">cultureLocaleId</param>
        /// <param name="dbContext">db context</param>
        /// <returns>GetTaskDetailResp response</returns>
        public TMMsgMsg.GetTaskDetailResp GetTaskInfo(int taskId, int userId, int localeId, CommServDBORMContext dbContext)
        {
            // reply is created up front and filled in place by XMLDecoder.Unserialize, then
            // returned.
            TMMsgMsg.GetTaskDetailResp reply = new TMMsgMsg.GetTaskDetailResp();
            bool disposeDbContext = false;
            CommServDBORMContext dbContextToUse;
            // When no context is passed, a private one is created and marked for disposal. A
            // caller's context is never disposed here.
            if (dbContext == null)
            {
                dbContextToUse = new CommServDBORMContext(provider);
                disposeDbContext = true;
            }
            else
            {
                dbContextToUse = dbContext;
            }
            DataTable tasks = new DataTable();
            try
            {
                DbConnection clusterConnection = dbContextToUse.Database.GetDbConnection();

                if (clusterConnection.State != ConnectionState.Open)
                    clusterConnection.Open();

                using (var command = clusterConnection.CreateCommand())
                {
                    // The three integers are formatted straight into the EXEC text as positional
                    // arguments.
                    command.CommandText = String.Format("EXEC dbo.TM_GetTaskDetail {0}, {1}, {2}", taskId, userId, localeId);
                    using (var dr = command.ExecuteReader())
                    {
                        tasks.Load(dr);
                    }

                    // The first column of every row is appended in row order. For example, rows
                    // "<a" and "/>" join into "<a/>" before it is unserialized into reply.
                    StringBuilder output = new StringBuilder(1024);
                    foreach (DataRow row in tasks.Rows)
                    {
                        output.Append(row[0].ToString());
                    }

                    XMLDecoder.Unserialize(output.ToString(), reply);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [TM_GetTaskDetail] sp with inputs: [{0}], [{1}], [{2}]", taskId, userId, localeId), "GetTaskInfo", 325);
                Logger.Write(Severity.Error, ex, "GetTaskInfo", 326);
                throw;
            }
            finally
            {
                // The finally block disposes only the context this method created, on both success
                // and failure.
                if (disposeDbContext)
                {
                    dbContextToUse.Dispose();
                }
            }
            return reply;
        }

        public string executeScalarWrapper(string sqlQuery)
        {
            // Passes the SQL text unchanged to the inherited ExecuteScalar with a string result.
            return this.ExecuteScalar<string>(sqlQuery);
        }

        /// <summary>
        /// Looks up a GXGlobalParam value by name. A null dbContext means a private context is
        /// created here and disposed in the finally block.
        /// </summary>
        public string getGlobalParamValueString(string inName, CommServDBORMContext dbContext)
        {
            bool disposeDbContext = false;
            CommServDBORMContext dbContextToUse;
            if (dbContext == null)
            {
                dbContextToUse = new CommServDBORMContext(provider);
                disposeDbContext = true;
            }
            else
            {
                dbContextToUse = dbContext;
            }
            try
            {
                DbConnection sqlConnection = dbContextToUse.Database.GetDbConnection();

                if (sqlConnection.State != ConnectionState.Open)
                    sqlConnection.Open();

                using (var command = sqlConnection.CreateCommand())
                {
                    // This is a NOLOCK read by parameterised name. A null name is sent as DBNull,
                    // and name = NULL matches no row.
                    command.CommandText = "SELECT value FROM GXGlobalParam WITH (NOLOCK) WHERE name = @name ";
                    command.Parameters.Add(new SqlParameter("@name", (object)inName ?? DBNull.Value));

                    // When no row matches, ExecuteScalar returns null and the cast gives a null
                    // string.
                    return (string)command.ExecuteScalar();
                }

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "getGlobalParamValueString", 367);
                throw;
            }
            finally
            {
                if (disposeDbContext)
                {
                    dbContextToUse.Dispose();
                }
            }

        }

        public string GetWorkFlowName(int workFlowId)
        {
            // The workflow id is formatted into the query text, and the Name column is read
            // through ExecuteScalar<string>.
            return this.ExecuteScalar<string>(string.Format("SELECT Name FROM WF_Definition WHERE WorkflowId = {0}", workFlowId));
        }

        public void UpdateNextRunTimeForCustomQueries(int taskid, CommServDBORMContext db)
        {
            // Sets nextRunTime to the current UTC time, but only for this task's mapping rows with
            // isScheduled = 1.
            db.ExecuteCommand($"Update NTNotificationQueryMapping set nextRunTime = GetUTCDate() where TaskId = {taskid} and isScheduled = 1");
        }


        public void clearAllSchedulingFlagsOnStartUp()
        {
            // With no WHERE clause, this resets the scheduling flag on every TM_Pattern row.
            this.ExecuteCommand("update TM_Pattern set scheduling = 0");
        }

        public void sanitizeTMRunTimes()
        {
            // First pass: any still-unprocessed run time that has an associated TM_RunTimeAssoc
            // row with processed = 1 is marked processed too.
            this.ExecuteCommand(@"UPDATE TM_RunTime 
									SET processed = 1
									FROM TM_RunTime RT
									INNER JOIN TM_RunTimeAssoc RTA ON RT.runTimeId = RTA.runTimeId AND RTA.processed = 1
									WHERE RT.processed = 0");

            // Second pass: unprocessed run times more than 25 hour boundaries past nextRunTime are
            // marked processed. DATEDIFF counts hour boundaries crossed, so 26 gives true and 25
            // gives false even when the real gap is 25 hours 59 minutes.
            this.ExecuteCommand(@"UPDATE TM_RunTime 
									SET processed = 1
									WHERE DATEDIFF(hour, nextRunTime, GETUTCDATE()) > 25
									AND processed = 0");
        }

        public void clearAllRunTimeAssocFlag()
        {
            // Clears firing on every TM_RunTimeAssoc row, with no filter.
            this.ExecuteCommand("update TM_RunTimeAssoc SET firing = 0");
        }

        public void setProccessedRunTime(int patternId)
        {
            // patternId is matched against runTimeAssocId, and every run time linked to that
            // association is marked processed.
            this.ExecuteCommand($"UPDATE TM_RunTime SET processed=1 WHERE runTimeId IN (SELECT runTimeId FROM TM_RunTimeAssoc WHERE runTimeAssocId = {patternId})");
        }

        public void setProccessedRunTimeAssoc(int patternId)
        {
            // Marks the association itself processed and clears its firing flag in one statement.
            this.ExecuteCommand($"UPDATE TM_RunTimeAssoc SET firing = 0, processed=1 WHERE runTimeAssocId = {patternId}");
        }

        public void ClearSyncStatus(int sourceSubclientId, int destClientId)
        {
            // Only rows for this source subclient and destination client pair with syncStatus 1
            // are reset to 0. Other status values are left as they are.
            this.ExecuteCommand($"UPDATE App_SyncCloudStats SET syncStatus = 0 WHERE sourceSubclientId = {sourceSubclientId} and destClientId = {destClientId} AND syncStatus = 1");
        }
    }
}
