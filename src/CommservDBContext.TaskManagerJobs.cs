/*
 * Wraps task-manager, alert, replication and maintenance stored procedures of the CommServ
 * database as methods of the partial CommservDBContext. Callers pass plain values and get results
 * back through ref arguments or return values. Each call runs one of three ways: as EXEC text with
 * SqlParameters through ExecuteCommand on a CommServDBORMContext the caller supplies, as a
 * StoredProcedure-type SqlCommand handed to ExecuteStoredProcedure, or as a select whose first row
 * is read. Output parameters are read only after the call returns, and most methods map a missing
 * or mistyped error code to 0 and a missing message to an empty string. Methods without a try
 * block let exceptions reach the caller. The others log through Logger and return null or 1, or
 * leave ref values unchanged.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace GALLANIX.WebServer.Services
{
    using System.Xml.Linq;

    public partial class CommservDBContext
    {
        /// <summary>
        /// Sends xmlText to TM_SecurityCheckForTask as an InputOutput xml parameter and replaces
        /// the caller's string with what the procedure hands back. A null operation is sent as
        /// DBNull, so the procedure sees SQL NULL. Exceptions from ExecuteCommand are not caught
        /// here; they reach the caller with xmlText unchanged.
        /// </summary>
        public void TM_SecurityCheckForTask(int userId, int localeId_in, int? operation, ref string xmlText,
           CommServDBORMContext dbContext)
        {

            var xmlTextO = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "xmlText",
                Value = xmlText,
                Direction = System.Data.ParameterDirection.InputOutput,
                SqlDbType = System.Data.SqlDbType.Xml
            };
            dbContext.ExecuteCommand(
                "Exec TM_SecurityCheckForTask @userId, @localeId_in, @operation,@xmlText OUTPUT",
                new System.Data.SqlClient.SqlParameter { ParameterName = "userId", Value = userId },
                new System.Data.SqlClient.SqlParameter { ParameterName = "localeId_in", Value = localeId_in },
                new System.Data.SqlClient.SqlParameter { ParameterName = "operation", Value = (object)operation ?? DBNull.Value },
                xmlTextO);
            // If the procedure sets the parameter to NULL, Value is DBNull and its ToString gives
            // an empty string, so xmlText becomes "" rather than null.
            xmlText = xmlTextO.Value.ToString();

            return;

        }

        /// <summary>
        /// Records resubmit options for a job through TM_InsertJobResubmitOptions and reports the
        /// procedure's error code and message back through the ref arguments. Exceptions from
        /// ExecuteStoredProcedure are not caught, and then neither ref argument is touched.
        /// </summary>
        public void TM_InsertJobResubmitOptions(int? i_taskId
            , int? i_userId
            , long? i_submitjobId, ref int errorCode
            , ref string errorString)
        {
            var cmd = new System.Data.SqlClient.SqlCommand("TM_InsertJobResubmitOptions");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter() { ParameterName = "i_taskId", Value = i_taskId });
            cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter() { ParameterName = "i_userId", Value = i_userId });

            cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter() { ParameterName = "i_submitjobId", Value = i_submitjobId });
            
            // Direction is Output, so the procedure's value is read from this object's Value after
            // ExecuteStoredProcedure returns.
            var errorCode1 = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorCode",
                Value = errorCode,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.Int
            };
            cmd.Parameters.Add(errorCode1);

            // Size 2000 is the nvarchar length declared for the returned message.
            var errorString1 = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorString",
                Value = errorString,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Size = 2000
            };
            cmd.Parameters.Add(errorString1);
            ExecuteStoredProcedure(cmd);

            // A NULL output comes back as DBNull, which is not int, so it falls to the else branch
            // and errorCode becomes 0. Only a real int is copied; for example, a returned 5 gives
            // errorCode 5.
            if (errorCode1 != null && errorCode1.Value != null && errorCode1.Value is int)
            {
                errorCode = (int)errorCode1.Value;
            }
            else
            {
                errorCode = 0;
            }

            // Same mapping for the message: DBNull or any non-string value gives an empty string,
            // so callers never get null here.
            if (errorString1 != null && errorString1.Value != null && errorString1.Value is string)
            {
                errorString = (string)errorString1.Value;
            }
            else
            {
                errorString = "";
            }
        }

        /// <summary>
        /// Runs TM_GetXMLJobOptions for one job and returns the first row's XML as an XElement. It
        /// returns null when no rows come back or anything throws. The job id is a long formatted
        /// into the EXEC text, so it goes as a literal number rather than as a parameter.
        /// </summary>
        public XElement TM_GetXMLJobOptions(long jobId)
        {
            XElement output = null;
            // Logged at Flow severity before the call, so each request shows in the log even when
            // it later fails.
            Logger.Write(Severity.Flow, $@"Sending TM_GetXMLJobOptions request for jobId {jobId}",
                nameof(TM_GetXMLJobOptions));
            try
            {
                var dt = this.ExecuteSelect($"EXEC dbo.TM_GetXMLJobOptions {jobId}");
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    // The result column is read as "Column1", the name SQL Server gives an unnamed
                    // select column; renaming it in the procedure breaks this read. The text is
                    // parsed; a NULL or malformed XML throws, and the catch then returns null.
                    output = XElement.Parse(dt.Rows[0]["Column1"].ToString());
                }
            }
            catch (Exception exception)
            {
                // The error is logged and swallowed and output stays null, so a caller cannot tell
                // a failure from an empty result.
                Logger.Write(Severity.Error, exception, nameof(TM_GetXMLJobOptions));
            }

            return output;
        }

        /// <summary>
        /// Links an alert to a task through TM_setAlert on the caller's context. Exceptions are not
        /// caught.
        /// </summary>
        public void TM_setAlert(int i_taskId, int alertId, CommServDBORMContext dbContext)
        {
            dbContext.ExecuteCommand(
                        "EXEC TM_setAlert @i_taskId, @alertId",
                        new System.Data.SqlClient.SqlParameter { ParameterName = "i_taskId", Value = i_taskId },
                        new System.Data.SqlClient.SqlParameter { ParameterName = "alertId", Value = alertId }
                     );
        }

        /// <summary>
        /// Counterpart of TM_setAlert. It runs as a StoredProcedure command through
        /// ExecuteStoredProcedure rather than through a caller-supplied context.
        /// </summary>
        public void TM_removeAlert(int i_taskId, int alertId)
        {
            var cmd = new System.Data.SqlClient.SqlCommand("TM_removeAlert");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(
                             new System.Data.SqlClient.SqlParameter()
                             { ParameterName = "i_taskId", Value = i_taskId });
            cmd.Parameters.Add(
                          new System.Data.SqlClient.SqlParameter()
                          { ParameterName = "alertId", Value = alertId });

            ExecuteStoredProcedure(cmd);
        }

        /// <summary>
        /// Passes rpoInterval and isForPlan to AppCalculateRPOInterval but reads nothing back. No
        /// output parameter or result set is taken, and the method returns 0 whatever the procedure
        /// does.
        /// </summary>
        public int AppCalculateRPOInterval(int rpoInterval, int isForPlan)
        {
            var cmd = new System.Data.SqlClient.SqlCommand("AppCalculateRPOInterval");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(
                            new System.Data.SqlClient.SqlParameter()
                            { ParameterName = "rpoInterval", Value = rpoInterval });
            cmd.Parameters.Add(
                         new System.Data.SqlClient.SqlParameter()
                         { ParameterName = "isForPlan", Value = isForPlan });
            ExecuteStoredProcedure(cmd);
            return 0;
        }
        
        /// <summary>
        /// Inserts job options through TM_InsertJobOptions and returns the job id, error code and
        /// message through the ref arguments. o_jobId is sent as InputOutput, so a value the caller
        /// already holds goes to the procedure and may be replaced.
        /// </summary>
        public void TM_InsertJobOptions(int i_jobRequestId, int i_taskId,
          int i_subTaskId, int i_userId, string i_association, ref long? o_jobId, ref int? errorCode,
          ref string errorString, CommServDBORMContext dbTbl)
        {
            
            // Output-only int. Its result is copied into errorCode after the call, with DBNull
            // mapped to 0.
            var errorCodel = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorCode",
                Value = errorCode,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.Int
            };

            var errorString1 = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorString",
                Value = errorString,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Size = 2000
            };

            // A null o_jobId is sent as DBNull, so the procedure receives SQL NULL for it.
            var jobIdParameter = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "o_jobId",
                Value = (object)o_jobId ?? DBNull.Value,
                Direction = System.Data.ParameterDirection.InputOutput,
                SqlDbType = System.Data.SqlDbType.BigInt
            };

            // The four int inputs use the SqlParameter(name, value) constructor, so their types
            // are inferred from the values. i_association is typed xml, and a null or empty string
            // is sent as an empty string.
            dbTbl.ExecuteCommand(
             "EXEC TM_InsertJobOptions @i_jobRequestId, @i_taskId, @i_subTaskId, @i_userId, @i_association, @o_jobId OUTPUT, @errorCode OUTPUT, @errorString OUTPUT  ",
             new System.Data.SqlClient.SqlParameter("@i_jobRequestId", i_jobRequestId),
             new System.Data.SqlClient.SqlParameter("@i_taskId", i_taskId),
             new System.Data.SqlClient.SqlParameter("@i_subTaskId", i_subTaskId),
             new System.Data.SqlClient.SqlParameter("@i_userId", i_userId),
             new System.Data.SqlClient.SqlParameter()
             {
                 ParameterName = "i_association",
                 Value = string.IsNullOrEmpty(i_association) ? "" : i_association,
                 Direction = System.Data.ParameterDirection.Input,
                 SqlDbType = System.Data.SqlDbType.Xml
             }, jobIdParameter, errorCodel, errorString1);
            // The as-cast maps DBNull to null: a returned 42 gives o_jobId 42, and a NULL gives
            // null instead of throwing.
            o_jobId = jobIdParameter.Value as long?;

            // DBNull and non-int values map to 0, so errorCode is never left null after the call,
            // even though it is nullable.
            if (errorCodel != null && errorCodel.Value != null && errorCodel.Value is int)
            {
                errorCode = (int)errorCodel.Value;
            }
            else
            {
                errorCode = 0;
            }

            if (errorString1 != null && errorString1.Value != null && errorString1.Value is string)
            {
                errorString = (string)errorString1.Value;
            }
            else
            {
                errorString = "";
            }


        }

        /// <summary>
        /// Sends an XML request to AppLiveSyncReplicationsGetInfo and returns the o_xmlString
        /// column of the first row, parsed as an XElement. It returns null when no rows come back
        /// or any exception is caught. A null request is sent as an empty string.
        /// </summary>
        public XElement AppLiveSyncReplicationsGetInfo(string i_xmlString)
        {
            XElement output = null;
            // The full request XML is written into the Flow log line.
            Logger.Write(Severity.Flow, $@"Sending AppLiveSyncReplicationsGetInfo request for request {i_xmlString}",
                nameof(AppLiveSyncReplicationsGetInfo));
            try
            {
                // The request is bound to @i_xmlString through the tuple-array argument of
                // ExecuteSelect rather than formatted into the command text.
                var dt = this.ExecuteSelect("EXEC dbo.AppLiveSyncReplicationsGetInfo @i_xmlString",
                    new (string, object)[] { ("@i_xmlString", i_xmlString ?? "") });
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    // Same rule as above: a NULL or malformed XML is logged by the catch and the
                    // method returns null.
                    output = XElement.Parse(dt.Rows[0]["o_xmlString"].ToString());
                }
            }
            catch (Exception exception)
            {
                Logger.Write(Severity.Error, exception, nameof(AppLiveSyncReplicationsGetInfo));
            }

            return output;
        }
        
        /// <summary>
        /// Runs TM_AddMissingEnities for a task and subtask and copies its error outputs into the
        /// ref arguments. The returned int is 0 on every path that does not throw, so only
        /// errorCode and errorString tell success from failure.
        /// </summary>
        public int TM_AddMissingEnities(int i_taskId, int i_subTaskId, ref int? errorCode,
            ref string errorString, CommServDBORMContext db)
        {

            var errorCodeSql = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorCode",
                Value = errorCode,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.Int
            };
            var errorStringSql = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorString",
                Value = errorString,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Size = 2000
            };

            // The names in the EXEC text line up with the ParameterName values given to the
            // parameter objects; a mismatch leaves a placeholder unbound.
            db.ExecuteCommand("EXEC TM_AddMissingEnities @i_taskId, @i_subTaskId, @errorCode OUTPUT, @errorString OUTPUT ", new System.Data.SqlClient.SqlParameter { ParameterName = "i_taskId", Value = i_taskId }
                          , new System.Data.SqlClient.SqlParameter { ParameterName = "i_subTaskId", Value = i_subTaskId },
                          errorCodeSql,
                          errorStringSql);

            // A DBNull or non-int code becomes 0, and a DBNull or non-string message becomes
            // empty, as in the other wrappers.
            if (errorCodeSql != null && errorCodeSql.Value != null && errorCodeSql.Value is int)
            {
                errorCode = (int)errorCodeSql.Value;
            }
            else
            {
                errorCode = 0;
            }

            if (errorStringSql != null && errorStringSql.Value != null && errorStringSql.Value is string)
            {
                errorString = (string)errorStringSql.Value;
            }
            else
            {
                errorString = "";
            }

            return 0;
        }

        /// <summary>
        /// Same pattern as TM_AddMissingEnities, with an extra i_subTaskType input. It returns 0
        /// when no exception escapes and leaves the outcome to errorCode and errorString.
        /// </summary>
        public int TM_AddBitOptions(int i_taskId, int i_subTaskId, int i_subTaskType, ref int? errorCode,
            ref string errorString, CommServDBORMContext db)
        {
            var errorCodeSql = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorCode",
                Value = errorCode,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.Int
            };
            var errorStringSql = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "errorString",
                Value = errorString,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Size = 2000
            };

            db.ExecuteCommand("EXEC TM_AddBitOptions @i_taskId, @i_subTaskId, @i_subTaskType, @errorCode OUTPUT, @errorString OUTPUT ",
                        (new System.Data.SqlClient.SqlParameter { ParameterName = "i_taskId", Value = i_taskId }), (new System.Data.SqlClient.SqlParameter { ParameterName = "i_subTaskId", Value = i_subTaskId }),
                        new System.Data.SqlClient.SqlParameter { ParameterName = "i_subTaskType", Value = i_subTaskType },
                        errorCodeSql,
                        errorStringSql);

            if (errorCodeSql != null && errorCodeSql.Value != null && errorCodeSql.Value is int)
            {
                errorCode = (int)errorCodeSql.Value;
            }
            else
            {
                errorCode = 0;
            }

            if (errorStringSql != null && errorStringSql.Value != null && errorStringSql.Value is string)
            {
                errorString = (string)errorStringSql.Value;
            }
            else
            {
                errorString = "";
            }

            return 0;
        }

        /// <summary>
        /// Sends a job-list XML to AppJobDetailUpdateSubscription for one subscription and returns
        /// the first row's o_responseXML in a response object. It returns null when no row comes
        /// back or anything throws. It works on the context's own DbConnection, so the result set
        /// can be loaded straight into a DataTable.
        /// </summary>
        public AppJobDetailUpdateSubscriptionResp AppJobDetailUpdateSubscription(int subscriptionId, string jobListXml, CommServDBORMContext dbContext)
        {
            AppJobDetailUpdateSubscriptionResp output = null;
            Logger.Write(Severity.Flow, $@"Sending AppJobDetailUpdateSubscription request for subscriptionId : {subscriptionId} and xml : {jobListXml}",
                nameof(AppJobDetailUpdateSubscription));
            try
            {
                var dt = new System.Data.DataTable();
                var conn = dbContext.Database.GetDbConnection();
                // The connection is opened only when it is not already open. It is not closed
                // here, so an opened connection stays with the context after the call.
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    conn.Open();
                }

                using (var command = conn.CreateCommand())
                {


                    // subscriptionId is an int formatted into the text. The XML goes as a
                    // parameter, with null sent as an empty string.
                    command.CommandText = $"EXEC dbo.AppJobDetailUpdateSubscription {subscriptionId}, @jobListXml";
                    command.CommandType = System.Data.CommandType.Text;
                    var jobListParam = command.CreateParameter();
                    jobListParam.ParameterName = "@jobListXml";
                    jobListParam.Value = jobListXml ?? "";
                    command.Parameters.Add(jobListParam);

                    // DataTable.Load reads the whole result set before the reader and then the
                    // command are disposed.
                    using (var dataReader = command.ExecuteReader())
                    {
                        dt.Load(dataReader);
                    }
                }

                
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    // A DBNull column yields an empty string and any other value is cast to
                    // string. A non-string value throws, and the catch then returns null.
                    output = new AppJobDetailUpdateSubscriptionResp()
                    {
                        o_responseXML = dt.Rows[0]["o_responseXML"] != DBNull.Value ? (string)dt.Rows[0]["o_responseXML"] : ""
                    };
                }
            }
            catch (Exception exception)
            {
                Logger.Write(Severity.Error, exception, nameof(AppJobDetailUpdateSubscription));
            }

            return output;
        }
        
        /// <summary>
        /// Runs TM_GetContinuousPatterns and reports only its error code and message; no result set
        /// is read.
        /// </summary>
        public void TM_GetContinuousPatterns(ref int oErrorCode, ref string oErrorString)
        {
            var cmd = new System.Data.SqlClient.SqlCommand("TM_GetContinuousPatterns");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            var errorCode = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "oErrorCode",
                Value = oErrorCode,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.Int
            };
            cmd.Parameters.Add(errorCode);

            var errorString = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "oErrorString",
                Value = oErrorString,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Size = 2000
            };
            cmd.Parameters.Add(errorString);
            // The output values are copied back; unset outputs become 0 and an empty string.
            ExecuteStoredProcedure(cmd);
            oErrorCode = errorCode.Value is int code ? code : 0;
            oErrorString = errorString.Value as string ?? "";
        }
        
        /// <summary>
        /// Same shape as TM_GetContinuousPatterns, for TM_GetJobCompletedPatterns; no result set is
        /// read.
        /// </summary>
        public void TM_GetJobCompletedPatterns(ref int oErrorCode, ref string oErrorString)
        {
            var cmd = new System.Data.SqlClient.SqlCommand("TM_GetJobCompletedPatterns");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            var errorCode = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "oErrorCode",
                Value = oErrorCode,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.Int
            };
            cmd.Parameters.Add(errorCode);

            var errorString = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "oErrorString",
                Value = oErrorString,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Size = 2000
            };
            cmd.Parameters.Add(errorString);
            // As above, the ref arguments are updated from the procedure's outputs.
            ExecuteStoredProcedure(cmd);
            oErrorCode = errorCode.Value is int code ? code : 0;
            oErrorString = errorString.Value as string ?? "";
        }
        
        /// <summary>
        /// Same shape again, for TM_GetVSAJobCompletedPatterns, with the same 0 and empty-string
        /// fallbacks.
        /// </summary>
        public void TM_GetVSAJobCompletedPatterns(ref int oErrorCode, ref string oErrorString)
        {
            var cmd = new System.Data.SqlClient.SqlCommand("TM_GetVSAJobCompletedPatterns");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            var errorCode = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "oErrorCode",
                Value = oErrorCode,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.Int
            };
            cmd.Parameters.Add(errorCode);

            var errorString = new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "oErrorString",
                Value = oErrorString,
                Direction = System.Data.ParameterDirection.Output,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Size = 2000
            };
            cmd.Parameters.Add(errorString);
            // As above, the ref arguments are updated from the procedure's outputs.
            ExecuteStoredProcedure(cmd);
            oErrorCode = errorCode.Value is int code ? code : 0;
            oErrorString = errorString.Value as string ?? "";
        }
        
        /// <summary>
        /// Passes five entity type and id pairs to sec_deleteSecurityAssociationsForEntity. All ten
        /// values are always sent, with AddWithValue inferring int types, and the method returns 0
        /// whatever the procedure does.
        /// </summary>
        public int sec_deleteSecurityAssociationsForEntity(int entityType1, int entityId1, int entityType2, int entityId2, int entityType3, int entityId3, int entityType4, int entityId4, int entityType5, int entityId5)
        {
            var cmd = new System.Data.SqlClient.SqlCommand("sec_deleteSecurityAssociationsForEntity");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@entityType1", entityType1);
            cmd.Parameters.AddWithValue("@entityId1", entityId1);
            cmd.Parameters.AddWithValue("@entityType2", entityType2);
            cmd.Parameters.AddWithValue("@entityId2", entityId2);
            cmd.Parameters.AddWithValue("@entityType3", entityType3);
            cmd.Parameters.AddWithValue("@entityId3", entityId3);
            cmd.Parameters.AddWithValue("@entityType4", entityType4);
            cmd.Parameters.AddWithValue("@entityId4", entityId4);
            cmd.Parameters.AddWithValue("@entityType5", entityType5);
            cmd.Parameters.AddWithValue("@entityId5", entityId5);
            ExecuteStoredProcedure(cmd);
            return 0;

        }
        
        /// <summary>
        /// Asks TM_doesReplicationTaskNeedToRun whether a replication subtask should run and
        /// returns the answer in oRunIt, with the error code, message and XML in the other ref
        /// arguments. It returns 0 after a completed call. After a caught exception it returns 1
        /// and sets oRunIt to 0; the other ref values keep whatever was assigned before the throw.
        /// </summary>
        public int TM_doesReplicationTaskNeedToRun(int iSubTaskId
            , int? initFrom, int localeId
            , ref int? oRunIt, ref int? oErrorCode, ref string oErrorString
            , ref XElement oXmlString, CommServDBORMContext db)
        {
            try
            {
                var oRunItVal = new System.Data.SqlClient.SqlParameter("@oRunIt", System.Data.SqlDbType.Int);
                oRunItVal.Direction = System.Data.ParameterDirection.Output;

                var oErrorCodeVal = new System.Data.SqlClient.SqlParameter("@oErrorCode", System.Data.SqlDbType.Int);
                oErrorCodeVal.Direction = System.Data.ParameterDirection.Output;

                var oErrorStringVal = new System.Data.SqlClient.SqlParameter("@oErrorString", System.Data.SqlDbType.NVarChar
                    , 2000);
                oErrorStringVal.Direction = System.Data.ParameterDirection.Output;

                var oXmlStringVal = new System.Data.SqlClient.SqlParameter("@oXmlString", System.Data.SqlDbType.Xml);

                // A caller-supplied XML is sent in as InputOutput. With null, the parameter is
                // Output only.
                if (oXmlString != null)
                {
                    oXmlStringVal.Direction = System.Data.ParameterDirection.InputOutput;
                }
                else
                {
                    oXmlStringVal.Direction = System.Data.ParameterDirection.Output;
                }

                // Value is set in both cases: the element's text, or an empty string when it is
                // null.
                oXmlStringVal.Value = oXmlString != null ? oXmlString.ToString() : "";

                db.ExecuteCommand("Exec TM_doesReplicationTaskNeedToRun @iSubTaskId,@initFrom, @localeId ,@oRunIt OUTPUT, @oErrorCode OUTPUT , @oErrorString OUTPUT,@oXmlString OUTPUT"
                    , new System.Data.SqlClient.SqlParameter("@iSubTaskId", iSubTaskId)
                    , new System.Data.SqlClient.SqlParameter("@initFrom", (object)initFrom ?? DBNull.Value)
                    , new System.Data.SqlClient.SqlParameter("@localeId", localeId)
                    , oRunItVal, oErrorCodeVal, oErrorStringVal, oXmlStringVal);

                // Direct cast: if the procedure leaves oRunIt NULL, the value is DBNull and the
                // cast throws InvalidCastException. The catch then sets oRunIt to 0 and returns 1.
                oRunIt = (int)oRunItVal.Value;

                if (oErrorCodeVal != null && oErrorCodeVal.Value != null && oErrorCodeVal.Value is int)
                {
                    oErrorCode = (int)oErrorCodeVal.Value;
                }
                else
                {
                    oErrorCode = 0;
                }

                if (oErrorStringVal != null && oErrorStringVal.Value != null && oErrorStringVal.Value is string)
                {
                    oErrorString = (string)oErrorStringVal.Value;
                }
                else
                {
                    oErrorString = "";
                }

                // A NULL XML output gives a null oXmlString. Malformed XML throws from Parse and
                // ends in the catch, after oErrorCode and oErrorString have already been updated.
                if (oXmlStringVal != null && oXmlStringVal.Value != null && oXmlStringVal.Value is string)
                {
                    oXmlString = XElement.Parse((string)oXmlStringVal.Value);
                }
                else
                {
                    oXmlString = null;
                }

                return 0;
            }
            catch (Exception exception)
            {
                // The oRunIt shown here is its value before the reset below: the caller's original
                // if the cast failed, or the procedure's answer if a later step threw.
                Logger.Write(Severity.Error, $"Error while executing [TM_doesReplicationTaskNeedToRun] sp with inputs: [{iSubTaskId}], [{initFrom}], [{localeId}], [{oRunIt}]",
                    nameof(TM_doesReplicationTaskNeedToRun));
                Logger.Write(Severity.Error, exception, nameof(TM_doesReplicationTaskNeedToRun));
                oRunIt = 0;
            }

            return 1;
        }
                
        /// <summary>
        /// Sends an XML document to TM_ResetNextStartTimeForContSched and returns its error outputs
        /// through the ref arguments. It returns 0 after a completed call. It returns 1 when an
        /// exception is caught and logged, and then the ref values are left as they were.
        /// </summary>
        public int TM_ResetNextStartTimeForContSched(
            XElement inputXml, ref int? oErrorCode, ref string oErrorString
            , CommServDBORMContext db)
        {
            try
            {
                var oErrorCodeVal = new System.Data.SqlClient.SqlParameter()
                {
                    ParameterName = "oErrorCode",
                    Value = oErrorCode,
                    Direction = System.Data.ParameterDirection.Output,
                    SqlDbType = System.Data.SqlDbType.Int
                };
                var oErrorStringVal = new System.Data.SqlClient.SqlParameter()
                {
                    ParameterName = "oErrorString",
                    Value = oErrorString,
                    Direction = System.Data.ParameterDirection.Output,
                    SqlDbType = System.Data.SqlDbType.NVarChar,
                    Size = 2000
                };
                // A null inputXml is sent as an empty xml string rather than DBNull.
                db.ExecuteCommand("EXEC TM_ResetNextStartTimeForContSched @inputXml, @oErrorCode OUTPUT, @oErrorString OUTPUT "
                    , new System.Data.SqlClient.SqlParameter()
                    {
                        ParameterName = "inputXml",
                        Value = inputXml != null ? inputXml.ToString() : "",
                        SqlDbType = System.Data.SqlDbType.Xml
                    },
                    oErrorCodeVal, oErrorStringVal);

                if (oErrorCodeVal != null && oErrorCodeVal.Value != null && oErrorCodeVal.Value is int)
                {
                    oErrorCode = (int)oErrorCodeVal.Value;
                }
                else
                {
                    oErrorCode = 0;
                }

                if (oErrorStringVal != null && oErrorStringVal.Value != null && oErrorStringVal.Value is string)
                {
                    oErrorString = (string)oErrorStringVal.Value;
                }
                else
                {
                    oErrorString = "";
                }

                return 0;
            }
            catch (Exception exception)
            {
                // The error values logged here are the caller's, since only ExecuteCommand can
                // throw and the assignments come after it.
                Logger.Write(Severity.Error, $"Error while executing [TM_ResetNextStartTimeForContSched] sp with inputs: [{inputXml}], [{oErrorCode}], [{oErrorString}]",
                    nameof(TM_ResetNextStartTimeForContSched));
                Logger.Write(Severity.Error, exception, nameof(TM_ResetNextStartTimeForContSched));

            }

            return 1;
        }
        
        /// <summary>
        /// Runs TM_maintenance, which takes no input, and replaces element with the XML it returns,
        /// or with null when the output is NULL. On any exception the error is logged and element
        /// keeps the caller's value.
        /// </summary>
        public void TM_maintenance(ref XElement element, CommServDBORMContext db)
        {
            try
            {
                // No Value is set and Direction is Output, so the caller's element is never sent
                // to the procedure.
                var xmlText = new System.Data.SqlClient.SqlParameter()
                {
                    ParameterName = "xmlText",
                    SqlDbType = System.Data.SqlDbType.Xml,
                    Direction = System.Data.ParameterDirection.Output
                };
                db.ExecuteCommand("Exec TM_maintenance @xmlText OUTPUT", xmlText);
                if (xmlText != null && xmlText.Value != null && xmlText.Value is string)
                {
                    element = XElement.Parse((string)xmlText.Value);
                }
                else
                {
                    element = null;
                }
            }
            catch (Exception exception)
            {
                // element here is still the caller's value, because both failure points come
                // before any assignment to it.
                Logger.Write(Severity.Error, $"Error while executing [TM_maintenance] sp with inputs: [{element}]",
                    nameof(TM_maintenance));
                Logger.Write(Severity.Error, exception, nameof(TM_maintenance));

            }
        }
        
        /// <summary>
        /// Runs AppSyncMaintenance with the error code, message and XML all passed both ways, then
        /// copies the outputs back. Unlike TM_maintenance, a NULL XML output leaves element as it
        /// was instead of setting it to null. Exceptions are logged and not rethrown, so callers
        /// see only the ref values assigned before the throw.
        /// </summary>
        public void AppSyncMaintenance(ref int errorCode, ref string errorString, ref XElement element)
        {
            try
            {
                var cmd = new System.Data.SqlClient.SqlCommand("AppSyncMaintenance");
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                // A null errorString is sent as DBNull; these are InputOutput so the procedure
                // reads them as inputs too.
                var errorCodeVal = cmd.Parameters.AddWithValue("@errorCode", errorCode);
                errorCodeVal.Direction = System.Data.ParameterDirection.InputOutput;
                var errorStringVal = cmd.Parameters.AddWithValue("@errorString", (object)errorString ?? DBNull.Value);
                errorStringVal.Direction = System.Data.ParameterDirection.InputOutput;
                errorStringVal.SqlDbType = System.Data.SqlDbType.NVarChar;
                // Size -1 declares nvarchar(max), so the returned message has no fixed length
                // limit.
                errorStringVal.Size = -1;
                // The caller's element goes in as text, or as an empty string when it is null.
                var xmlTextVal = new System.Data.SqlClient.SqlParameter()
                {
                    ParameterName = "xmlText",
                    Value = element != null ? element.ToString() : "",
                    SqlDbType = System.Data.SqlDbType.Xml,
                    Direction = System.Data.ParameterDirection.InputOutput
                };
                cmd.Parameters.Add(xmlTextVal);
                ExecuteStoredProcedure(cmd);

                if (errorCodeVal != null && errorCodeVal.Value != null && errorCodeVal.Value is int)
                {
                    errorCode = (int)errorCodeVal.Value;
                }
                else
                {
                    errorCode = 0;
                }

                if (errorStringVal != null && errorStringVal.Value != null && errorStringVal.Value is string)
                {
                    errorString = (string)errorStringVal.Value;
                }
                else
                {
                    errorString = "";
                }

                // Malformed XML throws from Parse, and the catch logs it after errorCode and
                // errorString have already been updated.
                if (xmlTextVal != null && xmlTextVal.Value != null && xmlTextVal.Value is string)
                {
                    element = XElement.Parse((string)xmlTextVal.Value);
                }
            }
            catch (Exception exception)
            {
                Logger.Write(Severity.Error, $"Error while executing [AppSyncMaintenance] sp with inputs: [{errorCode}], [{errorString}] [{element}]",
                    nameof(AppSyncMaintenance));
                Logger.Write(Severity.Error, exception, nameof(AppSyncMaintenance));
            }
        }
    }
}
