/*
 * Wraps SQL Server stored procedures for task manager, app sync, workflow, log monitoring,
 * virtualization and indexing callers as methods on a partial context class. Each method builds
 * SqlParameter objects for its inputs and any output values, then runs the procedure through one
 * of several paths. Those paths are ExecuteCommand on a CommServDBORMContext passed in by the
 * caller, a raw DbCommand on that context's own connection, or the class's ExecuteSelect and
 * ExecuteStoredProcedure helpers. After execution, output parameter values or result-set rows are
 * copied into ref arguments, typed lists or single result objects. Failure handling differs by
 * method: some log and return 1, some log and rethrow, and some log and return null or an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using MongoDB.Driver.Core.Operations;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        #region ITMTaskDataContext
        /// <summary>
        /// Method definition for TM_doesLiveSyncTaskNeedToRun sp
        /// </summary>
        public int TM_doesLiveSyncTaskNeedToRun(int iSubTaskId, int? initFrom, int localeId, ref int? oRunIt, ref int? oErrorCode, ref string oErrorString, ref XElement oXmlString, CommServDBORMContext db)
        {
            // Returns 0 once the procedure has run and its outputs are copied into the ref
            // arguments. Any exception is logged, oRunIt is set to 0 and control falls through to
            // return 1, so callers must check the return value instead of catching.
            try
            {
                //output param
                SqlParameter oRunItParam = new SqlParameter("@oRunIt", SqlDbType.Int);
                // Output-only, so the value the procedure writes is readable on this object once
                // ExecuteCommand returns.
                oRunItParam.Direction = ParameterDirection.Output;
                SqlParameter oErrorCodeParam = new SqlParameter("oErrorCode", SqlDbType.Int);
                oErrorCodeParam.Direction = ParameterDirection.Output;
                // A size of 2000 limits the error text that comes back to at most 2000 characters.
                SqlParameter oErrorStringParam = new SqlParameter("oErrorString", SqlDbType.NVarChar, 2000);
                oErrorStringParam.Direction = ParameterDirection.Output;
                SqlParameter oXmlStringParam = new SqlParameter("oXmlString", SqlDbType.Xml);
                // When the caller supplies XML it is sent into the procedure and also received
                // back; with null the parameter only receives.
                if (oXmlString != null)
                    oXmlStringParam.Direction = ParameterDirection.InputOutput;
                else
                    oXmlStringParam.Direction = ParameterDirection.Output;
                // A value is set in both branches, so an output-only parameter still carries an
                // empty string rather than no value.
                oXmlStringParam.Value = oXmlString != null ? oXmlString.ToString() : "";

                // The EXEC text passes arguments by position, so the placeholder order must match
                // the procedure's declared parameter order. A null initFrom is sent as
                // DBNull.Value so the procedure receives SQL NULL.
                db.ExecuteCommand("Exec TM_doesLiveSyncTaskNeedToRun @iSubTaskId,@initFrom, @localeId ,@oRunIt OUTPUT, @oErrorCode OUTPUT , @oErrorString OUTPUT,@oXmlString OUTPUT", new SqlParameter("@iSubTaskId", iSubTaskId), new SqlParameter("@initFrom", (object)initFrom ?? DBNull.Value), new SqlParameter("@localeId", localeId), oRunItParam, oErrorCodeParam, oErrorStringParam, oXmlStringParam);
                // This cast has no type check, so a DBNull result throws here. The catch block
                // then sets oRunIt to 0 and the method returns 1.
                oRunIt = (int)oRunItParam.Value;
                // A SQL NULL output arrives as DBNull.Value, which fails the int test, so the
                // error code falls back to 0.
                if (oErrorCodeParam != null && oErrorCodeParam.Value != null && oErrorCodeParam.Value is int)
                    oErrorCode = (int)oErrorCodeParam.Value;
                else
                    oErrorCode = 0;
                // DBNull or any non-string value gives an empty string, so callers never receive
                // null here after a successful call.
                if (oErrorStringParam != null && oErrorStringParam.Value != null && oErrorStringParam.Value is string)
                    oErrorString = (string)oErrorStringParam.Value;
                else
                    oErrorString = "";
                // Text returned in the XML output is parsed into a new XElement. Otherwise
                // oXmlString is set to null, even when the caller passed an element in.
                if (oXmlStringParam != null && oXmlStringParam.Value != null && oXmlStringParam.Value is string)
                    oXmlString = XElement.Parse((string)oXmlStringParam.Value);
                else
                    oXmlString = null;
                return 0;
            }
            catch (Exception excp)
            {
                // Two entries are written: the first records the inputs for tracing the failed
                // call, the second records the exception itself.
                Logger.Write(Severity.Error, $"Error while executing [TM_doesLiveSyncTaskNeedToRun] sp with inputs: [{iSubTaskId}], [{initFrom}], [{localeId}], [{oRunIt}]", $"TM_doesLiveSyncTaskNeedToRun");
                Logger.Write(Severity.Error, excp, $"TM_doesLiveSyncTaskNeedToRun");
                // After a failure the flag is 0 regardless of what the caller passed in or what
                // was assigned before the exception.
                oRunIt = 0;
            }
            // Reached only through the catch block; 1 tells the caller the call failed.
            return 1;
        }

        /// <summary>
        /// Method definition for TM_InsertJobAndOptions sp
        /// </summary>
        public int TM_InsertJobAndOptions(int i_jobRequestId, int i_assocId, int i_taskId, int i_subTaskId, int i_subTaskType, long i_predjobId, string i_sequenceNumber, int i_appId, int i_submissionStatus, int i_userId, long i_backupLevel, int i_assocPosition, XElement i_association, XElement i_jobXMLOptions, ref long? o_jobId, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            // Failures here are logged and rethrown, so whenever the method returns normally the
            // result is 0.
            try
            {
                //output param
                SqlParameter errorcodeParameter = new SqlParameter("@errorCode", SqlDbType.Int);
                errorcodeParameter.Direction = ParameterDirection.Output;
                SqlParameter errorStringParameter = new SqlParameter("@errorString", SqlDbType.NVarChar, 2000);
                errorStringParameter.Direction = ParameterDirection.Output;
                // The job id doubles as an input only when the caller already holds a positive id.
                // For example, o_jobId = 42 sends 42 to the procedure, while null or 0 leaves the
                // parameter output-only for the procedure to fill.
                SqlParameter jobId = new SqlParameter("@o_jobId", SqlDbType.BigInt);
                if (o_jobId != null && o_jobId.Value > 0)
                {
                    jobId.Direction = ParameterDirection.InputOutput;
                    jobId.Value = (long)o_jobId;
                }
                else
                {
                    jobId.Direction = ParameterDirection.Output;
                }

                // Placeholders are bound to the procedure by position, so their order must match
                // its signature. The two long values are typed BigInt explicitly, a null sequence
                // number becomes DBNull.Value, and null association or options XML is sent as an
                // empty string.
                db.ExecuteCommand("EXEC TM_InsertJobAndOptions @i_jobRequestId, @i_assocId, @i_taskId, @i_subTaskId, @i_subTaskType,@i_predjobId, @i_sequenceNumber, @i_appId, @i_submissionStatus, @i_userId, @i_backupLevel,@i_assocPosition,@i_association, @i_jobOptionsXML, @o_jobId OUTPUT, @errorCode OUTPUT, @errorString OUTPUT  ", new SqlParameter("@i_jobRequestId", i_jobRequestId), new SqlParameter("@i_assocId", i_assocId), new SqlParameter("@i_taskId", i_taskId), new SqlParameter("@i_subTaskId", i_subTaskId), new SqlParameter("@i_subTaskType", i_subTaskType), new SqlParameter() { ParameterName = "i_predjobId", Value = i_predjobId, SqlDbType = SqlDbType.BigInt }, new SqlParameter() { ParameterName = "i_sequenceNumber", Value = (object)i_sequenceNumber ?? DBNull.Value, SqlDbType = SqlDbType.VarChar }, new SqlParameter("@i_appId", i_appId), new SqlParameter("@i_submissionStatus", i_submissionStatus), new SqlParameter("@i_userId", i_userId), new SqlParameter() { ParameterName = "i_backupLevel", Value = i_backupLevel, SqlDbType = SqlDbType.BigInt }, new SqlParameter("@i_assocPosition", i_assocPosition), new SqlParameter("@i_association", i_association != null ? i_association.ToString() : ""), new SqlParameter("@i_jobOptionsXML", i_jobXMLOptions != null ? i_jobXMLOptions.ToString() : ""), jobId, errorcodeParameter, errorStringParameter);
                // Both casts are unchecked, so a NULL job id or error code from the procedure
                // throws and goes to the catch block, which logs and rethrows.
                o_jobId = (long)jobId.Value;
                errorCode = (int)errorcodeParameter.Value;
                // When the procedure returns NULL or a non-string, errorString keeps whatever
                // value the caller passed in.
                if (errorStringParameter != null && errorStringParameter.Value != null && errorStringParameter.Value is string)
                    errorString = (string)errorStringParameter.Value;
                return 0;
            }
            catch (Exception excp)
            {
                // Only the association XML is included in this log entry; the job options XML is
                // not written.
                Logger.Write(Severity.Error, $"Error while executing [TM_InsertJobAndOptions] sp with inputs: [{i_jobRequestId}] ,[{i_assocId}],[{i_taskId}],[{i_subTaskId}],[{i_subTaskType}],[{i_predjobId}],[{i_sequenceNumber}],[{i_appId}],[{i_submissionStatus}],[{i_userId}],[{i_backupLevel}],[{i_assocPosition}],[{(i_association != null ? i_association.ToString() : "")}]", $"TM_InsertJobAndOptions");
                Logger.Write(Severity.Error, excp, $"TM_InsertJobAndOptions");
                // A bare throw rethrows with the original stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Method definition for TM_InsertRunTaskOptions sp
        /// </summary>
        public int TM_InsertRunTaskOptions(int i_taskId, int i_subTaskId, long i_jobId, XElement i_xml, ref int? errorCode, ref string errorString, CommServDBORMContext db)
        {
            // Outputs fall back to 0 and an empty string on NULL; exceptions are logged and
            // rethrown, so a normal return is 0.
            try
            {
                //output param
                SqlParameter errorcodeParameter = new SqlParameter("@errorCode", SqlDbType.Int);
                errorcodeParameter.Direction = ParameterDirection.Output;
                SqlParameter errorStringParameter = new SqlParameter("@errorString", SqlDbType.NVarChar, 2000);
                errorStringParameter.Direction = ParameterDirection.Output;

                // i_xml must not be null, because it is serialized here to fill the Xml-typed
                // parameter. The EXEC text binds arguments by position, so their order must follow
                // the procedure signature.
                db.ExecuteCommand("EXEC TM_InsertRunTaskOptions @i_taskId, @i_subTaskId, @i_jobId, @i_xml, @errorCode OUTPUT, @errorString OUTPUT  ", new SqlParameter("@i_taskId", i_taskId), new SqlParameter("@i_subTaskId", i_subTaskId), new SqlParameter() { ParameterName = "i_jobId", Value = i_jobId, SqlDbType = SqlDbType.BigInt }, new SqlParameter() { ParameterName = "i_xml", Value = i_xml.ToString(), SqlDbType = SqlDbType.Xml }, errorcodeParameter, errorStringParameter);
                // DBNull or a non-int output yields an error code of 0.
                if (errorcodeParameter != null && errorcodeParameter.Value != null && errorcodeParameter.Value is int)
                    errorCode = (int)errorcodeParameter.Value;
                else
                    errorCode = 0;
                // DBNull or a non-string output yields an empty error string.
                if (errorStringParameter != null && errorStringParameter.Value != null && errorStringParameter.Value is string)
                    errorString = (string)errorStringParameter.Value;
                else
                    errorString = "";
                return 0;
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, $"Error while executing [TM_InsertRunTaskOptions] sp with inputs: [{i_taskId}], [{i_subTaskId}], [{i_jobId}], [{i_xml.ToString()}]", $"TM_InsertRunTaskOptions");
                Logger.Write(Severity.Error, excp, $"TM_InsertRunTaskOptions");
                throw;
            }
        }

        /// <summary>
        /// Method definition for TM_GetBackupEntity sp
        /// </summary>
        public List<TM_BackupEntity> TM_GetBackupEntity(int i_taskId, int i_subtaskId, string i_timeZoneName, int i_getLevel, int i_initFrom, XElement i_runTaskOptions, ref string errorString, int? jobStartTime, XElement assocsXML, CommServDBORMContext db, int i_localeId)
        {
            // Starts as an empty list, so a procedure that returns no rows gives the caller an
            // empty list, not null.
            List<TM_BackupEntity> result = new List<TM_BackupEntity>();
            // Logged at Flow level before execution, with null XML arguments shown as empty
            // strings.
            Logger.Write(Severity.Flow, $"Sending TM_GetBackupEntity request with inputs : [{i_taskId}], [{i_subtaskId}], [{i_timeZoneName}], [{i_getLevel}], [{i_initFrom}], [{(i_runTaskOptions != null ? i_runTaskOptions.ToString() : "")}],  [{(assocsXML != null ? assocsXML.ToString() : "")}], [{i_localeId}]", "TM_GetBackupEntity");
            try
            {
                DataTable dataResultSet = new DataTable();
                // The command runs on the caller's context connection. That connection is opened
                // only when it is not already open, and this method does not close it.
                DbConnection conn = db.Database.GetDbConnection();
                ConnectionState initialState = conn.State;
                // A size of -1 maps to NVARCHAR(MAX), so the error text is not cut to a fixed
                // length.
                SqlParameter errorStringParam = new SqlParameter("@o_errorString", SqlDbType.NVarChar, -1);
                errorStringParam.Direction = ParameterDirection.Output;
                if (initialState != ConnectionState.Open)
                    conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // With CommandType.StoredProcedure, parameters are bound by name rather than
                    // by position. This is why optional ones can be left out and the error
                    // parameter can sit in the middle of the list.
                    cmd.CommandText = $"TM_GetBackupEntity";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@i_taskId", i_taskId));
                    cmd.Parameters.Add(new SqlParameter("@i_subtaskId", i_subtaskId));
                    // A null or empty time zone name is sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("i_timeZoneName", !string.IsNullOrEmpty(i_timeZoneName) ? i_timeZoneName : ""));
                    cmd.Parameters.Add(new SqlParameter("i_getLevel", i_getLevel));
                    cmd.Parameters.Add(new SqlParameter("i_initFrom", i_initFrom));
                    // Job start time, run-task options and association XML are added only when
                    // supplied; otherwise the procedure falls back on its own handling of the
                    // missing arguments.
                    if (jobStartTime.HasValue)
                        cmd.Parameters.Add(new SqlParameter("i_jobStartTime", jobStartTime.Value));
                    if (i_runTaskOptions != null)
                        cmd.Parameters.Add(new SqlParameter("i_runTaskOptions", i_runTaskOptions.ToString()));
                    cmd.Parameters.Add(errorStringParam);
                    if (assocsXML != null)
                        cmd.Parameters.Add(new SqlParameter("i_assocsXML", assocsXML.ToString()));
                    cmd.Parameters.Add(new SqlParameter("i_localeID", i_localeId));
                    // The reader is fully loaded and disposed before any output is inspected.
                    // SqlClient populates output parameters only after the reader closes, so
                    // errorString can be read only after this block.
                    using (var dataReader = cmd.ExecuteReader())
                        dataResultSet.Load(dataReader);
                }

                // On NULL or a non-string value, errorString keeps the caller's value.
                if (errorStringParam != null && errorStringParam.Value != null && errorStringParam.Value is string)
                {
                    errorString = (string)errorStringParam.Value;
                }

                // Each row becomes one entity. The columns are cast directly, so a missing column
                // or a NULL value throws; the exception is logged and rethrown.
                if (dataResultSet != null && dataResultSet.Rows != null && dataResultSet.Rows.Count > 0)
                {
                    result = new List<TM_BackupEntity>();
                    foreach (DataRow row in dataResultSet.Rows)
                    {
                        result.Add(new TM_BackupEntity()
                        {
                            appId = (int)row["appId"],
                            appTypeId = (int)row["appTypeId"],
                            clientId = (int)row["clientId"],
                            instanceId = (int)row["instanceId"],
                            backupsetId = (int)row["backupsetId"],
                            status = (int)row["status"],
                            bkpLevel = (int)row["bkpLevel"],
                        });
                    }
                }
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, excp, $"TM_GetBackupEntity");
                throw;
            }
            return result;
        }
        #endregion ITMTaskDataContext

        #region IAppSyncDataContext
        /// <summary>
        /// Method definition for AppSyncGetJobReqInfo sp
        /// </summary>
        public List<SyncJobReqInfo> AppSyncGetJobReqInfo(int i_sourceSubClientId, int i_destClientId)
        {
            // Name/value tuples are handed to the generic ExecuteStoredProcedure overload, which
            // produces the typed list through its out argument.
            ExecuteStoredProcedure("AppSyncGetJobReqInfo", out List<SyncJobReqInfo> result, ("i_sourceSubClientId", i_sourceSubClientId), ("i_destClientId", i_destClientId));
            return result;
        }

        /// <summary>
        /// Method definition for AppSyncGetSyncList sp
        /// </summary>
        public List<SyncInfo> AppSyncGetSyncList()
        {
            // Exceptions are logged and swallowed, so callers receive an empty or partly filled
            // list rather than an error.
            List<SyncInfo> result = new List<SyncInfo>();
            try
            {
                // Runs as a plain EXEC with no parameters through the class's ExecuteSelect
                // helper.
                DataTable dataResultSet = ExecuteSelect($"EXEC dbo.AppSyncGetSyncList");
                if (dataResultSet != null && dataResultSet.Rows != null && dataResultSet.Rows.Count > 0)
                {
                    foreach (DataRow row in dataResultSet.Rows)
                    {
                        // The direct casts throw on DBNull. That ends the loop, and the rows
                        // already added are still returned.
                        result.Add(new SyncInfo()
                        {
                            sourceSubclientId = (int)row["sourceSubclientId"],
                            destClientId = (int)row["destClientId"],
                            destPhysicalClientId = (int)row["destPhysicalClientId"],
                            syncWebfolders = (string)row["syncWebfolders"],
                        });
                    }
                }
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, excp, $"AppSyncGetSyncList");
            }
            return result;
        }

        /// <summary>
        /// Method definition for AppSyncProcessSyncJob sp
        /// </summary>
        public AppSyncProcessSyncJobResult AppSyncProcessSyncJob(int i_sourceSubclientId, int i_destClientId, string i_syncWebFolders, long i_jobId, int i_restoreToTime, int i_syncStatus)
        {
            // Stays null when the procedure returns no rows or the call fails, so callers must
            // treat null as "no status".
            AppSyncProcessSyncJobResult result = null;
            Logger.Write(Severity.Flow, $"Sending AppSyncProcessSyncJob request for i_sourceSubclientId : {i_sourceSubclientId}, i_destClientId : {i_destClientId} i_syncWebFolders : {i_syncWebFolders}, i_jobId : {i_jobId}, i_restoreToTime : {i_restoreToTime}, i_syncStatus : {i_syncStatus}", "AppSyncProcessSyncJob");
            try
            {
                // A text command with named placeholders whose order must follow the procedure's
                // parameters. AddWithValue infers the SQL types from the CLR types of the
                // arguments.
                SqlCommand cmd = new SqlCommand("EXEC dbo.AppSyncProcessSyncJob @sourceSubclientId,@destClientId,@syncWebFolders,@jobId,@restoreToTime,@syncStatus");
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("@sourceSubclientId", i_sourceSubclientId);
                cmd.Parameters.AddWithValue("@destClientId", i_destClientId);
                // A null folder list is sent as an empty string.
                cmd.Parameters.AddWithValue("@syncWebFolders", i_syncWebFolders ?? "");
                cmd.Parameters.AddWithValue("@jobId", i_jobId);
                cmd.Parameters.AddWithValue("@restoreToTime", i_restoreToTime);
                cmd.Parameters.AddWithValue("@syncStatus", i_syncStatus);
                // Only the o_syncStatus column of the first row is used; any further rows are
                // ignored.
                DataTable dataResultSet = ExecuteSelect(cmd);
                if (dataResultSet != null && dataResultSet.Rows != null && dataResultSet.Rows.Count > 0)
                {
                    result = new AppSyncProcessSyncJobResult()
                    {
                        o_syncStatus = (int)dataResultSet.Rows[0]["o_syncStatus"],
                    };
                }
            }
            catch (Exception excp)
            {
                // The exception is logged and not rethrown, so a failure surfaces to callers only
                // as a null result.
                Logger.Write(Severity.Error, excp, $"AppSyncProcessSyncJob");
            }
            return result;
        }
        #endregion IAppSyncDataContext

        #region Workflow
        /// <summary>
        /// Method definition for TM_decoupleTask sp
        /// </summary>
        public int TM_decoupleTask(int ownerID, int locale_in, string i_sequenceNumber, int i_taskId, int i_assocId, ref int errorCode, ref string errorString)
        {
            // Returns 0 on success, or 1 after logging a failure. The command goes through the
            // class's own ExecuteStoredProcedure helper rather than a caller-supplied context.
            try
            {
                SqlCommand cmd = new SqlCommand("TM_decoupleTask");
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@ownerID", ownerID);
                cmd.Parameters.AddWithValue("@locale_in", locale_in);
                cmd.Parameters.AddWithValue("i_sequenceNumber", i_sequenceNumber);
                cmd.Parameters.AddWithValue("i_taskId", i_taskId);
                cmd.Parameters.AddWithValue("i_assocId", i_assocId);
                // The output parameters are added to the command itself, so their Value holds the
                // procedure's outputs once execution finishes.
                SqlParameter errorcodeParameter = cmd.Parameters.Add("@errorCode", SqlDbType.Int);
                errorcodeParameter.Direction = ParameterDirection.Output;
                SqlParameter errorStringParameter = cmd.Parameters.Add("@errorString", SqlDbType.NVarChar, 2000);
                errorStringParameter.Direction = ParameterDirection.Output;
                ExecuteStoredProcedure(cmd, 0, 0);

                // DBNull or a non-int output gives 0, and the string output is handled the same
                // way with an empty-string fallback.
                if (errorcodeParameter != null && errorcodeParameter.Value != null && errorcodeParameter.Value is int)
                    errorCode = (int)errorcodeParameter.Value;
                else
                    errorCode = 0;
                if (errorStringParameter != null && errorStringParameter.Value != null && errorStringParameter.Value is string)
                    errorString = (string)errorStringParameter.Value;
                else
                    errorString = "";
                return 0;
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, $"Error while executing [TM_decoupleTask] sp with inputs: [{ownerID}], [{locale_in}], [{i_sequenceNumber}], [{i_taskId}], [{i_assocId}]", $"TM_decoupleTask");
                Logger.Write(Severity.Error, excp, $"TM_decoupleTask");
            }
            return 1;
        }

        /// <summary>
        /// Sends the caller's XML in, and replaces it with the procedure's XML output when that
        /// output is a string. On failure the error is logged, xmlText is left as it was, and 1 is
        /// returned.
        /// </summary>
        public int TM_GetTaskDetailByJob(long jobId, int userId, int localeId_in, ref XElement xmlText)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("TM_GetTaskDetailByJob");
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@jobId", jobId);
                cmd.Parameters.AddWithValue("@userId", userId);
                cmd.Parameters.AddWithValue("localeId_in", localeId_in);
                // InputOutput of type Xml. A null xmlText is sent as an empty string so the
                // parameter always has a value.
                SqlParameter xmlTextParam = new SqlParameter() { ParameterName = "xmlText", Value = xmlText != null ? xmlText.ToString() : "", Direction = ParameterDirection.InputOutput, SqlDbType = SqlDbType.Xml };
                cmd.Parameters.Add(xmlTextParam);
                ExecuteStoredProcedure(cmd, 0, 0);

                // When the output is not a string, for example DBNull, xmlText keeps the caller's
                // element and 0 is still returned.
                if (xmlTextParam != null && xmlTextParam.Value != null && xmlTextParam.Value is string)
                    xmlText = XElement.Parse((string)xmlTextParam.Value);
                return 0;
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, $"Error while executing [TM_GetTaskDetailByJob] sp with inputs: [{jobId}], [{userId}], [{localeId_in}], [{(xmlText != null ? xmlText.ToString() : "")}]", $"TM_GetTaskDetailByJob");
                Logger.Write(Severity.Error, excp, $"TM_GetTaskDetailByJob");
            }
            return 1;
        }

        /// <summary>
        /// Method definition for PopulateCaseManagerDiscovery sp
        /// </summary>
        public List<PopulateCaseManagerDiscoveryResult> PopulateCaseManagerDiscovery()
        {
            // An empty list is returned when there are no rows or when the call throws.
            List<PopulateCaseManagerDiscoveryResult> result = new List<PopulateCaseManagerDiscoveryResult>();
            try
            {
                SqlCommand cmd = new SqlCommand("PopulateCaseManagerDiscovery");
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                DataTable dataResultSet = ExecuteSelect(cmd);
                if (dataResultSet != null && dataResultSet.Rows != null && dataResultSet.Rows.Count > 0)
                {
                    foreach (DataRow row in dataResultSet.Rows)
                    {
                        // Each row yields three string columns; a NULL in any of them throws and
                        // ends the loop early.
                        result.Add(new PopulateCaseManagerDiscoveryResult()
                        {
                            subclientEntity = (string)row["subclientEntity"],
                            oldXml = (string)row["oldXml"],
                            newXml = (string)row["newXml"],
                        });
                    }
                }
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, $"Error while executing [PopulateCaseManagerDiscovery] sp ]", $"PopulateCaseManagerDiscovery");
                Logger.Write(Severity.Error, excp, $"PopulateCaseManagerDiscovery");
            }
            return result;
        }

        /// <summary>
        /// Method definition for AppSharingGetEdgeClientShareDetails sp
        /// </summary>
        public List<AppSharingGetEdgeClientShareDetailsResult> AppSharingGetEdgeClientShareDetails(int i_batchCount, int i_minId)
        {
            // The batch count and minimum id are passed through unchanged, and each result row
            // becomes one entry.
            List<AppSharingGetEdgeClientShareDetailsResult> result = new List<AppSharingGetEdgeClientShareDetailsResult>();
            try
            {
                SqlCommand cmd = new SqlCommand("AppSharingGetEdgeClientShareDetails");
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("i_batchCount", i_batchCount);
                cmd.Parameters.AddWithValue("i_minId", i_minId);
                DataTable dataResultSet = ExecuteSelect(cmd);
                if (dataResultSet != null && dataResultSet.Rows != null && dataResultSet.Rows.Count > 0)
                {
                    foreach (DataRow row in dataResultSet.Rows)
                    {
                        // The direct casts throw on NULL columns; the catch logs the error and
                        // returns whatever rows were mapped before that point.
                        result.Add(new AppSharingGetEdgeClientShareDetailsResult()
                        {
                            syncPath = (string)row["syncPath"],
                            clientId = (int)row["clientId"],
                            subclientId = (int)row["subclientId"],
                            syncConfigId = (int)row["syncConfigId"],
                            login = (string)row["login"],
                        });
                    }
                }
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, $"Error while executing [AppSharingGetEdgeClientShareDetails] sp with inputs {i_batchCount},{i_minId}]", $"AppSharingGetEdgeClientShareDetails");
                Logger.Write(Severity.Error, excp, $"AppSharingGetEdgeClientShareDetails");
            }
            return result;
        }

        /// <summary>
        /// Method definition for WFGetWorkflowClient sp
        /// </summary>
        public XElement WFGetWorkflowClient(XElement i_xmlText, int? userId)
        {
            // i_xmlText must not be null. It is dereferenced in this log call, which sits outside
            // the try block, so a null argument throws to the caller without being logged.
            Logger.Write(Severity.Flow, $"Sending WFGetWorkflowClient request for xml : {i_xmlText.ToString()} and userId : {userId}", "WFGetWorkflowClient");
            XElement result = null;
            try
            {
                SqlCommand cmd = new SqlCommand("EXEC dbo.WFGetWorkflowClient @xmlText,@userId");
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("@xmlText", i_xmlText.ToString());
                // A null userId is sent as DBNull.Value so the procedure receives SQL NULL.
                cmd.Parameters.AddWithValue("@userId", (object)userId ?? DBNull.Value);
                DataTable dataResultSet = ExecuteSelect(cmd);
                if (dataResultSet != null && dataResultSet.Rows != null && dataResultSet.Rows.Count > 0)
                {
                    // Only the o_xmlText column of the first row is parsed. Text that is not
                    // well-formed XML throws; the catch logs it and the method returns null.
                    result = XElement.Parse(dataResultSet.Rows[0]["o_xmlText"].ToString());
                }
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, excp, $"WFGetWorkflowClient");
            }
            return result;
        }
        #endregion Workflow

        #region LogMonitoringDbContext
        /// <summary>
        /// Method definition for LMGetMonitoringPolicyForUser sp
        /// </summary>
        public int LMGetMonitoringPolicyForUser(int userid, int includeDisabled, int lmAppType, ref int? o_Count, CommServDBORMContext Db)
        {
            // Returns 0 on success. Failures are logged with their inputs and then rethrown.
            try
            {
                SqlParameter oCountParam = new SqlParameter("@o_Count", SqlDbType.Int);
                oCountParam.Direction = ParameterDirection.Output;

                // The EXEC text binds arguments by position, so their order must match the
                // procedure signature.
                Db.ExecuteCommand("EXEC LMGetMonitoringPolicyForUser @userid, @includeDisabled,@lmAppType, @o_Count OUTPUT", new SqlParameter("@userid", userid), new SqlParameter("@includeDisabled", includeDisabled), new SqlParameter("@lmAppType", lmAppType), oCountParam);

                // A NULL or non-int count becomes 0, so o_Count is never left null after a
                // successful call.
                if (oCountParam.Value != null && oCountParam.Value is int)
                    o_Count = (int)oCountParam.Value;
                else
                    o_Count = 0;
                return 0;
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, $"Error while executing [LMGetMonitoringPolicyForUser] sp with inputs: [{userid}], [{includeDisabled}], [{lmAppType}]", $"LMGetMonitoringPolicyForUser");
                Logger.Write(Severity.Error, excp, $"LMGetMonitoringPolicyForUser");
                throw excp;
            }
        }
        #endregion LogMonitoringDbContext

        #region VirtualizationMgmtDbContext
        /// <summary>
        /// Method definition for TM_GetAdminEntity sp
        /// </summary>
        public List<TM_AdminEntity> TM_GetAdminEntity(int i_taskId, int i_subtaskId, int i_initFrom
            , CommServDBORMContext dbContext)
        {
            // Initialized empty, so a call that returns no rows yields an empty list. Exceptions
            // are rethrown rather than returning this list.
            var adminEntityResultSet = new List<TM_AdminEntity>();
            try
            {
                DataTable dataResultSet = new DataTable();
                // Runs on the caller context's connection, opening it only when needed; the method
                // does not close it.
                DbConnection conn = dbContext.Database.GetDbConnection();
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"TM_GetAdminEntity";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@i_taskId", i_taskId));
                    cmd.Parameters.Add(new SqlParameter("@i_subtaskId", i_subtaskId));
                    cmd.Parameters.Add(new SqlParameter("i_initFrom", i_initFrom));
                    using (var dataReader = cmd.ExecuteReader())
                        dataResultSet.Load(dataReader);
                }
                // Capacity is sized to the row count. The null-conditional checks make a missing
                // row collection count as zero rows.
                adminEntityResultSet = new List<TM_AdminEntity>(dataResultSet.Rows?.Count ?? 0);
                for (int rowIndex = 0; rowIndex < (dataResultSet.Rows?.Count ?? 0); rowIndex++)
                {
                    TM_AdminEntity eachRow = new TM_AdminEntity();
                    (eachRow as IDataRowInitializable).Initialize(dataResultSet.Rows[rowIndex]);
                    adminEntityResultSet.Add(eachRow);
                }
            }
            catch (Exception exc)
            {
                Logger.Write(Severity.Error, exc, $"TM_GetAdminEntity");
                throw;
            }

            return adminEntityResultSet;
        }
        #endregion VirtualizationMgmtDbContext
        #region IndexingDbContext
        /// <summary>
        /// Method definition for TM_GetNextJobId sp
        /// </summary>
        public long TM_GetNextJobId(CommServDBORMContext dbContext)
        {
            // Logged at Flow level before the connection is touched, so the entry appears even if
            // opening the connection fails.
            Logger.Write(Severity.Flow, "Calling TM_GetNextJobId", "TM_GetNextJobId");
            try
            {
                DataTable dataResultSet = new DataTable();
                DbConnection conn = dbContext.Database.GetDbConnection();
                // The context's connection is opened only when it is not already open and is left
                // open afterwards.
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"TM_GetNextJobId";
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (var dataReader = cmd.ExecuteReader())
                        dataResultSet.Load(dataReader);
                    if (dataResultSet != null && dataResultSet.Rows != null && dataResultSet.Rows.Count > 0)
                    {
                        // newJobId is read as an int and widened to the long return type; for
                        // example, a stored 1001 returns 1001L.
                        return (int)dataResultSet.Rows[0]["newJobId"];
                    }
                }
            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, excp, $"TM_GetNextJobId");
                throw;
            }
            // -1 is returned when the procedure produces no rows, and callers must treat it as "no
            // id".
            return -1;
        }
        #endregion
    }
}
