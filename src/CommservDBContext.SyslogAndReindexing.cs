/*
 * Holds database-access code for syslog forwarding settings, log-monitoring reindex jobs, upload
 * bookkeeping, web server lookup and multi-commcell routing data. SetSyslogStatus checks a request
 * and writes host, port, protocol and TLS certificate data into global parameters through
 * CVGlobalParamCppSharp. It then compares the requested per-policy syslog states with monitoring
 * policies that carry a "Send to Syslog" property, and returns the policies whose state must
 * change before it writes the master enable flag. The other methods call stored procedures or
 * parameterized queries: XML goes in through XMLEncoder, and results come back either as XML
 * decoded with XMLDecoder or as DataTable rows copied into result objects. The explicit
 * ICVMCCDbContext members signal a failed lookup with false, 0, empty values or an error-coded
 * GenericEntityResponse, and several of them log exceptions instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using AppMgrCppSharp;
using AppMsg;
using LogMonitoringMsg;
using TMMsgMsg;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        /// <summary>
        /// When administrator enable or disables the SysLog Configuration, it will be set in commserv DB.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public (List<MonitoringPolicy> syslogPolicyToBeUpdated, string errorMessage, int statusCode) SetSyslogStatus(SyslogStatus request)
        {
            string policyConfigDisplayNameFromDB;
            string hostLocationSetInDB = string.Empty;
            string attrNameFromDB = string.Empty;
            bool isSyslogEnabledFromDB = false;
            // Holds the status of the row currently being read; each row of the policy query
            // overwrites it before use.
            int monitorPolicyStatusFromDB = (int)GlobalBaseMsg.MonitoringPolicyStatus.notConfigured; // intialized to not-configured state
            // These codes go back to the caller as the third tuple element: 0 on success, 400 for
            // bad input, 500 when a database write fails.
            const int errorCodeSuccess = 0;
            const int errorCodeInputRequestInvalid = 400;
            const int errorCodeInternalError = 500;
            string errorMessage = string.Empty;
            // Returned on every path. It is empty after an early validation failure, and it may
            // already be filled if only the final enable-flag write fails.
            List<MonitoringPolicy> syslogPolicyToBeUpdated = new List<MonitoringPolicy>();
            // Maps each requested syslog policy name to the enabled state it should end up with.
            // Entries are later looked up by the attrVal column of each policy property row.
            Dictionary<string, bool> syslogConfigStatus = new Dictionary<string, bool>();
            CVGlobalParamCppSharp cvGlobalParamCpp = new CVGlobalParamCppSharp();

            //validate the request content
            if (request.isenabledSet != true)
            {
                //Invalid input
                Logger.Write(Severity.Error, "Invalid Input: Value of enabled for SyslogStatus is missing.", "SetSyslogStatus");
                errorMessage = "Operation failed: Invalid input for Syslog status.";
                return (syslogPolicyToBeUpdated, errorMessage, errorCodeInputRequestInvalid);
            }

            // Host, port and protocol type are required only when enabling. A disable request
            // skips these checks and goes straight to the writes.
            if (request.enabled == true)
            {
                if (string.IsNullOrEmpty(request.hostname) || !request.isportSet)
                {
                    Logger.Write(Severity.Error, "Syslog cannot be enabled with Empty hostName", "SetSyslogStatus");
                    errorMessage = "Syslog cannot be enabled with Empty hostName or empty port";
                    return (syslogPolicyToBeUpdated, errorMessage, errorCodeInputRequestInvalid);
                }

                if (!request.isprotocolTypeSet)
                {
                    Logger.Write(Severity.Error, "Syslog cannot be enabled without protocolType", "SetSyslogStatus");
                    errorMessage = "Syslog cannot be enabled without protocolType";
                    return (syslogPolicyToBeUpdated, errorMessage, errorCodeInputRequestInvalid);
                }
            }

            // The parameter value is "host:port:protocol", with the protocol stored as the integer
            // value of the enum. For example, host "syslog01" and port 514 give "syslog01:514:"
            // followed by that number. The value is also written on a disable request, where a
            // null hostname concatenates as an empty string.
            hostLocationSetInDB = request.hostname + ":" + request.port + ":" + Convert.ToInt32(request.protocolType);
            if (!string.IsNullOrEmpty(hostLocationSetInDB))
            {
                // Any result other than eClmSuccess stops the method before the TLS, policy and
                // enable-flag writes. Parameters already written by this call stay as they are.
                if (cvGlobalParamCpp.set("SyslogHostNameAndPort", hostLocationSetInDB) != (int)GlobalParamsBaseMsg.ResultCode.eClmSuccess)
                {
                    Logger.Write(Severity.Error, string.Format("Error while setting SyslogHostName to : {0} and port to : {1} and protocolType to {2}",
                        hostLocationSetInDB, request.port, request.protocolType));
                    errorMessage = "Error while setting SyslogHostName to " + hostLocationSetInDB + " and port to : " + request.port + "and protocolType to" + request.protocolType;
                    return (syslogPolicyToBeUpdated, errorMessage, errorCodeInternalError);
                }
            }

            // The certificate handling runs only when syslog is being enabled over the tlsSyslog
            // protocol. Other protocols, and disable requests, never read or write the CA
            // parameters.
            if (request != null && request.protocolType == SyslogProtocolType.tlsSyslog && request?.enabled == true)
            {
                //update CA file name and contents in CVGlobalParam table
                string caFileNameFromDB = string.Empty;
                string caFileContentFromDB = string.Empty;

                // A failed read is only logged. The local value stays empty, and the checks below
                // treat that the same as "no CA file stored yet".
                if (cvGlobalParamCpp.get("SyslogCAFileName", ref caFileNameFromDB) != 0)
                {
                    Logger.Write(Severity.Info, "Syslog CA file is not present in the DB or error while fetching syslog CA file");
                }

                if (cvGlobalParamCpp.get("SyslogCAFileContent", ref caFileContentFromDB) != 0)
                {
                    Logger.Write(Severity.Info, "Syslog CA file content is not present in the DB or error while fetching syslog CA file content");
                }

                //if it is first time configuration then customer has to update CA file nad file content for TLS syslog
                //if it is not first time configuration then customer can skip the CA file name inputs in while updating the syslog configuration
                if (string.IsNullOrEmpty(caFileNameFromDB))
                {
                    if (request.iscaFileNameSet != true || (request.iscaFileNameSet == true && string.IsNullOrEmpty(request.caFileName)))
                    {
                        Logger.Write(Severity.Info, "CA file not given in request");
                        errorMessage = "Error while saving syslog configuration information, upload Certificate Authority file";
                        return (syslogPolicyToBeUpdated, errorMessage, errorCodeInputRequestInvalid);
                    }
                }

                // The content is checked on its own, in the same way as the name. A stored name
                // with no stored content still requires content in the request.
                if (string.IsNullOrEmpty(caFileContentFromDB))
                {
                    if (request.iscaFileContentSet != true || (request.iscaFileContentSet == true && string.IsNullOrEmpty(request.caFileContent)))
                    {
                        Logger.Write(Severity.Info, "CA file content not given in request");
                        errorMessage = "Error while saving syslog configuration information, upload Certificate Authority file";
                        return (syslogPolicyToBeUpdated, errorMessage, errorCodeInputRequestInvalid);
                    }
                }

                // The CA file name is rewritten only when it differs from the stored one. The
                // content below is rewritten whenever the request supplies it.
                if (request.iscaFileNameSet == true && !string.IsNullOrEmpty(request.caFileName) && caFileNameFromDB != request.caFileName)
                {
                    if (cvGlobalParamCpp.set("SyslogCAFileName", request.caFileName) != (int)GlobalParamsBaseMsg.ResultCode.eClmSuccess)
                    {
                        Logger.Write(Severity.Error, @"Error while setting caFileName to : " + request.caFileName);
                        errorMessage = "Error while saving syslog configuration information, upload Certificate Authority file";
                        return (syslogPolicyToBeUpdated, errorMessage, errorCodeInternalError);
                    }
                }

                if (request.iscaFileContentSet == true && !string.IsNullOrEmpty(request.caFileContent))
                {
                    // The request carries the certificate as base64. It is decoded to bytes, those
                    // bytes are read as UTF-8 text, and that text is what gets stored. Input that
                    // is not valid base64 makes Convert.FromBase64String throw a FormatException,
                    // which this method does not catch.
                    byte[] caFileContentBytes = Convert.FromBase64String(request.caFileContent);
                    string decodedCAFileContent = System.Text.Encoding.UTF8.GetString(caFileContentBytes);

                    if (cvGlobalParamCpp.set("SyslogCAFileContent", decodedCAFileContent) != (int)GlobalParamsBaseMsg.ResultCode.eClmSuccess)
                    {
                        Logger.Write(Severity.Error, "Error while setting CA file content");
                        errorMessage = "Error while saving syslog configuration information, upload Certificate Authority file";
                        return (syslogPolicyToBeUpdated, errorMessage, errorCodeInternalError);
                    }
                }
            }

            // When syslogPolicy is absent, the dictionary stays empty, so no monitoring policy is
            // returned. The host parameter and the enable flag are still written.
            if (request.issyslogPolicySet == true)
            {
                //get the syslog config status from request
                foreach (SyslogPolicyEntity syslogPolicy in request.syslogPolicy)
                {
                    if (syslogPolicy.isenabledSet == true)
                    {
                        // If a policy name appears twice, the later entry overwrites the earlier
                        // one. When the top-level enabled is false, every entry is forced to false
                        // whatever the entry itself says.
                        syslogConfigStatus[syslogPolicy.name] = syslogPolicy.enabled; //set the enable status received in the request.
                        if (request.enabled == false)
                        {
                            syslogConfigStatus[syslogPolicy.name] = request.enabled; //If 'enable' field for syslog config is disabled, update all supported mon policies as disabled.
                        }
                    }
                    else
                    {
                        // One entry with a missing enabled value rejects the whole request. Global
                        // parameters written earlier in this call are not rolled back.
                        Logger.Write(Severity.Error, "Error: Invalid Input: Value of enabled for " + syslogPolicy.name + " is missing.", "SetSyslogStatus");
                        errorMessage = "Operation failed: Invalid input for " + syslogPolicy.name;
                        return (syslogPolicyToBeUpdated, errorMessage, errorCodeInputRequestInvalid);
                    }
                }
            }

            //get the monitoring policies and check if syslog parameter is set. If is set, then change the status.
            string commandString = "select MP.monitorPolicyId, MP.MonitorPolicyName, MP.description, MP.status, MPProp.attrName, MPProp.attrVal " +
                "from APP_MonitoringPolicy MP with (NOLOCK), APP_MonitoringPolicyProp MPProp with (NOLOCK) " +
                "where MP.monitorPolicyId = MPProp.monitorPolicyId AND MPProp.attrName = @sendToSyslog AND MP.status <> @status";

            // ExecuteSelect takes the parameters as name/value tuples, so both the property name
            // and the deleted status are sent as parameters.
            DataTable dt = ExecuteSelect(commandString, new (string, object)[]
            {
                ("@sendToSyslog", "Send to Syslog"),
                ("@status", (int)GlobalBaseMsg.MonitoringPolicyStatus.deleted)
            });

            // A null table or a table with no rows leaves the returned list empty.
            if (dt?.Rows?.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    MonitoringPolicy monitoringPolicyData = new MonitoringPolicy();
                    DataCapturingOptions dataCaptureOption = new DataCapturingOptions();

                    // The attrVal column, not attrName, holds the syslog policy name that is
                    // matched against the request's keys.
                    attrNameFromDB = dr["attrVal"].ToString();
                    monitorPolicyStatusFromDB = Convert.ToInt32(dr["status"]);
                    // The statuses manuallyStopped and notConfigured count as "syslog off". Every
                    // other status that reaches this point counts as "on", because deleted rows
                    // are already filtered out by the query.
                    isSyslogEnabledFromDB = (monitorPolicyStatusFromDB ==
                                    (int)GlobalBaseMsg.MonitoringPolicyStatus.manuallyStopped ||
                                    monitorPolicyStatusFromDB ==
                                    (int)GlobalBaseMsg.MonitoringPolicyStatus.notConfigured) ? false : true;
                    policyConfigDisplayNameFromDB = dr["MonitorPolicyName"].ToString();
                    Logger.Write(Severity.Info, string.Format("For policy : {0} enabled status in DB is : {1}", policyConfigDisplayNameFromDB, isSyslogEnabledFromDB));

                    //only if the syslog configuration parameter is requested in the syslog parameter
                    if (syslogConfigStatus.ContainsKey(attrNameFromDB))
                    {
                        //Check if there is a need to change the status at monitoring policy level. If there is no change in status, then is no need to update DB
                        if (syslogConfigStatus[attrNameFromDB] == isSyslogEnabledFromDB)
                        {
                            Logger.Write(Severity.Info, "No need to change status for monitoring policy : " + policyConfigDisplayNameFromDB);
                        }
                        else
                        {
                            //if there is a need to change the state, update the monitoring policy
                            Logger.Write(Severity.Info, string.Format("Need to change status for monitoring policy : {0} to : {1}",
                                policyConfigDisplayNameFromDB, request.enabled));
                            monitoringPolicyData.description = dr["description"].ToString();
                            monitoringPolicyData.monitoringPolicyid = Convert.ToUInt64(dr["monitorPolicyId"]);
                            monitoringPolicyData.monitoringPolicyName = dr["MonitorPolicyName"].ToString();
                            // disabled is the inverse of the requested state for this policy name.
                            monitoringPolicyData.disabled = !syslogConfigStatus[attrNameFromDB];
                            monitoringPolicyData.monitoringTypes = new List<MonitoringType>();
                            monitoringPolicyData.monitoringTypes.Add(MonitoringType.enableSyslog);
                            // doNotMonitorOldData is true when a policy is being enabled and false
                            // when it is being disabled.
                            if (monitoringPolicyData.disabled == true)
                            {
                                dataCaptureOption.doNotMonitorOldData = false;
                            }
                            else
                            {
                                dataCaptureOption.doNotMonitorOldData = true;
                            }
                            monitoringPolicyData.dataCapturingOptions = dataCaptureOption;
                            // Only the returned list carries the change. This method does not
                            // write policy status rows itself.
                            syslogPolicyToBeUpdated.Add(monitoringPolicyData);
                        }
                    }
                    else
                    {
                        Logger.Write(Severity.Trace, attrNameFromDB + " is not present in request.");
                    }
                }
            }

            // The master flag is written last, as the string "true" or "false", and only after
            // every earlier step has succeeded.
            string enableSyslog = "false";
            enableSyslog = (request.enabled == true) ? "true" : "false";
            // The result is compared with errorCodeSuccess (0), not with eClmSuccess as the
            // earlier writes are.
            if (cvGlobalParamCpp.set("benableSyslog", enableSyslog) != errorCodeSuccess)
            {
                Logger.Write(Severity.Error, "Error occured while changing Syslog status.");
                errorMessage = "Error occured while changing Syslog Status.";
                return (syslogPolicyToBeUpdated, errorMessage, errorCodeInternalError);
            }
            // On success the error message is the empty string set at the start.
            return (syslogPolicyToBeUpdated, errorMessage, errorCodeSuccess);
        }

        /// <summary>
        /// Once the user submit the create lm policy request, this function will be called to get the lm reindex job info list using the userId from cookie
        /// process the input by LMGetReIndexJobList stored procedure, and return the result(LogMonitoringJobInfoList object).
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public LogMonitoringJobInfoList GetLmReIndexJobList(int userId, GetLMReIndexJobInfoListReq request)
        {
            // Sends the user id and the request, encoded as XML, to LMGetReIndexJobList, then
            // decodes the XML output parameter into a LogMonitoringJobInfoList.
            SqlCommand command = new SqlCommand("LMGetReIndexJobList");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@userId", userId));
            command.Parameters.Add(new SqlParameter() { ParameterName = "@inputXml", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });
            // The output parameter must be added to the command before execution so that the
            // procedure can fill it.
            SqlParameter resultValue = new SqlParameter("@outputXml", SqlDbType.Xml) { Direction = ParameterDirection.Output };

            command.Parameters.Add(resultValue);
            ExecuteStoredProcedure(command);

            // Value is read only after ExecuteStoredProcedure returns, because that is when the
            // output parameter is populated.
            return XMLDecoder.ReadXml(resultValue.Value.ToString(), new LogMonitoringJobInfoList()) as LogMonitoringJobInfoList;
        }

        /// <summary>
        /// This function process the input through LMGetUnloadedCoresTimeInterval and generates the LM reindex job
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public CreateTaskResp ReIndexDumpedData(int userId, GetReIndexTimeRangeReq request)
        {
            // Same input/output XML pattern as GetLmReIndexJobList, but with
            // LMGetUnloadedCoresTimeInterval, and the output is decoded as a CreateTaskResp.
            SqlCommand command = new SqlCommand("LMGetUnloadedCoresTimeInterval");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@userId", userId));
            command.Parameters.Add(new SqlParameter() { ParameterName = "@inputXml", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });
            SqlParameter resultValue = new SqlParameter("@outputXml", SqlDbType.Xml) { Direction = ParameterDirection.Output };

            command.Parameters.Add(resultValue);
            ExecuteStoredProcedure(command);

            return XMLDecoder.ReadXml(resultValue.Value.ToString(), new CreateTaskResp()) as CreateTaskResp;
        }

        public List<string> getWebServerList()
        {
            SqlCommand command = new SqlCommand();
            // Selects the host names of clients that have either of the two package ids installed.
            // GROUP BY gives one row per distinct host name.
            var query = "SELECT net_hostname\r\n" +
                    "    FROM APP_ClientProp AS appClientProp WITH(NOLOCK)\r\n" +
                    "    INNER JOIN APP_Client AS appClient WITH(NOLOCK)\r\n" +
                    "    ON appClient.id = appClientProp.componentNameId\r\n" +
                    "    WHERE appClientProp.componentNameId in (SELECT clientId FROM SimInstalledpackages WITH(NOLOCK) WHERE simpackageid = 252 OR simpackageid = 1174)\r\n" +
                    "    GROUP BY net_hostname";
            command.CommandText = query;
            DataTable clientList = ExecuteSelect(command);
            List<string> returnList = new List<string>();
            if (clientList != null)
            {
                if (clientList.Rows.Count > 0)
                {
                    for (int i = 0; i < clientList.Rows.Count; i++)
                    {
                        // A database NULL arrives as DBNull.Value, not null, so it passes this
                        // check and is added as an empty string.
                        if (clientList.Rows[i][0] != null)
                        {
                            returnList.Add(clientList.Rows[i][0].ToString());
                        }
                    }
                }

            }
            // Returns an empty list when the table is null or has no rows.
            return returnList;
        }

        /// <summary>
        /// Used to upload the LM template and policy header to the components by AppServer.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="LMtemplateId"></param>
        /// <param name="LMPolicyId"></param>
        /// <param name="ClientId"></param>
        /// <param name="userId"></param>
        /// <param name="requestId"></param>
        /// <param name="destPath"></param>
        /// <param name="fileSize"></param>
        /// <param name="flag"></param>
        /// <param name="timestamp"></param>
        /// <param name="uploadTagForLM"></param>
        /// <returns></returns>
        public int AddLMUpdateInfo(bool header, int LMtemplateId, int LMPolicyId, int ClientId, int userId, string requestId, string destPath,
            long fileSize, int flag, int timestamp, string uploadTagForLM)
        {
            // Returns 1 for a missing request id or a negative timestamp, 1 for any exception, and
            // 0 on success, so no exception leaves this method.
            if (string.IsNullOrEmpty(requestId) || timestamp < 0)
            {
                Logger.Write(Severity.Error, "Invalid arguments");
                return 1;
            }

            try
            {
                SqlCommand command = new SqlCommand("APPLMUploadInfo");
                command.CommandType = CommandType.StoredProcedure;

                // This method opens its own connection instead of using the shared execute
                // helpers. The using block disposes the connection even when Fill throws.
                using (SqlConnection sqlConnection = new SqlConnection(GetCommServDBConnectionString()))
                {
                    command.Connection = sqlConnection;
                    sqlConnection.Open();
                    // The bool header flag is passed to the procedure as 1 or 0.
                    command.Parameters.AddWithValue("@i_header", header ? 1 : 0);
                    command.Parameters.AddWithValue("@i_templateId", LMtemplateId);
                    command.Parameters.AddWithValue("@i_monitoringPolicyId", LMPolicyId);
                    command.Parameters.AddWithValue("@i_clientId", ClientId);
                    command.Parameters.AddWithValue("@i_userId", userId);
                    command.Parameters.AddWithValue("@i_requestId", requestId);
                    command.Parameters.AddWithValue("@i_destPath", destPath);
                    command.Parameters.AddWithValue("@i_fileSize", fileSize);
                    command.Parameters.AddWithValue("@i_flag", flag);
                    command.Parameters.AddWithValue("@i_timestamp", timestamp);
                    command.Parameters.AddWithValue("@i_uploadTag", uploadTagForLM);
                    var directoryResponse = new DataTable();
                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    // Fill opens and runs the APPLMUploadInfo procedure on the connection attached
                    // above.
                    adapter.Fill(directoryResponse);

                    sqlConnection.Close();
                }
            }
            catch (Exception excp)
            {
                // Every argument is written to the log so that a failed upload record can be
                // traced.
                Logger.Write(Severity.Error, "Failed to execute command Parameters: header" + header.ToString() +
                    ", lmtemplateid" + LMtemplateId.ToString() + ", ClientId" + ClientId.ToString() + ", userId " + userId.ToString() +
                    "requestId" + requestId + ", destPath" + destPath + ", fileSize" + fileSize.ToString() + ", flag" + flag.ToString() +
                    ", timestamp" + timestamp.ToString() + " uploadTag " + uploadTagForLM);
                // Logs the exception type and stack trace, but not the message.
                Logger.Write(Severity.Error, "Exception " + excp.GetType()?.ToString() + " stack trace \n" + excp.StackTrace);

                return 1;
            }

            return 0;
        }

        ProcessingInfoBase ICVMCCDbContext.ConvertEntityGUIDSToEntityIds(ProcessingInfoBase input)
        {
            // Sends the input as XML to MCC_ConvertEntityGUIDSToEntityIds and decodes the returned
            // scalar string back into a ProcessingInfoBase.
            SqlCommand command = new SqlCommand("MCC_ConvertEntityGUIDSToEntityIds");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@xmlInput", SqlDbType.Xml) { Value = XMLEncoder.encode(input), Direction = ParameterDirection.Input });

            return XMLDecoder.ReadXml(ExecuteScalar<string>(command), null) as ProcessingInfoBase;
        }

        bool ICVMCCDbContext.GetWebEndpointsForMultiCommcell(ref string commcellGuid, int commcellId, out string webEndPoints)
        {
            // A row matches on either the GUID or the id, so a caller may supply only one of them.
            // Success needs exactly one matching row.
            SqlCommand command = new SqlCommand("SELECT AC.csGUID,ACP.WebEndpoints FROM  APP_CommCellProp ACP WITH(NOLOCK) INNER JOIN APP_CommCell AC ON ACP.CommCellId = AC.id Where (AC.csGUID = @commcellGuid OR AC.id = @commcellId)");
            command.Parameters.AddWithValue("@commcellGuid", commcellGuid);
            command.Parameters.AddWithValue("@commcellId", commcellId);
            DataTable entityInit = ExecuteSelect(command);
            // webEndPoints is set to empty before the lookup so that the false path also leaves it
            // assigned.
            webEndPoints = string.Empty;
            if (entityInit != null && entityInit.Rows != null && entityInit.Rows.Count == 1)
            {
                // commcellGuid is overwritten with the stored GUID, so a caller who passed only
                // the id gets the GUID back.
                commcellGuid = Convert.ToString(entityInit.Rows[0][0]);
                webEndPoints = Convert.ToString(entityInit.Rows[0][1]);
                return true;
            }

            return false;
        }

        bool ICVMCCDbContext.GetCommcellIdentifier(ref string commcellGuid, ref int commcellId, ref int commcellClientId)
        {
            // Matches on any of the three identifiers, but only rows with a positive clientId
            // qualify. Exactly one matching row is required.
            SqlCommand command = new SqlCommand("SELECT id,clientId,csGUID FROM APP_CommCell WITH(NOLOCK) where (id = @commcellId OR clientId = @commcellClientId OR csGUID=@commcellGuid) AND clientId > 0");
            command.Parameters.AddWithValue("@commcellGuid", commcellGuid);
            command.Parameters.AddWithValue("@commcellId", commcellId);
            command.Parameters.AddWithValue("@commcellClientId", commcellClientId);

            DataTable entityInit = ExecuteSelect(command);
            if (entityInit != null && entityInit.Rows != null && entityInit.Rows.Count == 1)
            {
                // On success all three ref values are replaced from the row. For example, a caller
                // that knows only the client id gets back the id and GUID too. On failure they
                // keep their input values.
                commcellId = Convert.ToInt32(entityInit.Rows[0][0]);
                commcellClientId = Convert.ToInt32(entityInit.Rows[0][1]);
                commcellGuid = Convert.ToString(entityInit.Rows[0][2]);
                return true;
            }

            return false;
        }

        GetLandingPageResponse ICVMCCDbContext.GetMulticommcellLandingPage(int userId)
        {
            SqlCommand command = new SqlCommand("MCC_GetLandingPageForUser");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("@iUserId", userId);
            // ExecuteScalar<T> returns the procedure's single result already typed as the response
            // object.
            return this.ExecuteScalar<GetLandingPageResponse>(command);
        }

        /// <summary>
        /// Client id and locale default to 0 when the caller omits them.
        /// </summary>
        ServiceCommcellProperties ICVMCCDbContext.GetServiceCommcellProperties(int commcellId, int commcellClientId = 0, int localeId = 0)
        {
            SqlCommand command = new SqlCommand("MCC_GetServiceCommcellProperties");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("@icommcellId", commcellId);
            command.Parameters.AddWithValue("@icommcellClientId", commcellClientId);
            command.Parameters.AddWithValue("@ilocaleId", localeId);
            return this.ExecuteScalar<ServiceCommcellProperties>(command);
        }

        RedirectRules ICVMCCDbContext.GetRedirectRulesForMulticommcell()
        {
            SqlCommand command = new SqlCommand("MCC_FetchRedirectsforRouterCommcell");
            command.CommandType = CommandType.StoredProcedure;
            return this.ExecuteScalar<RedirectRules>(command);
        }

        bool ICVMCCDbContext.GetUserCredentialsForMulticommcell(out string umcredsXml, out string csGUID)
        {
            SqlCommand command = new SqlCommand("MCC_ServiceCS_GetUserCred");
            command.CommandType = CommandType.StoredProcedure;
            DataTable entityResponse = ExecuteSelect(command);
            // Column 0 holds the credentials XML and column 1 holds the GUID. With zero rows or
            // more than one row, both outputs are empty and false is returned.
            if (entityResponse != null && entityResponse.Rows != null && entityResponse.Rows.Count == 1)
            {
                umcredsXml = Convert.ToString(entityResponse.Rows[0][0]);
                csGUID = Convert.ToString(entityResponse.Rows[0][1]);
                return true;
            }
            umcredsXml = string.Empty;
            csGUID = string.Empty;
            return false;
        }

        ApiMsg.GetUserSpaceforRouterCSResp ICVMCCDbContext.GetUMSpaceForMulticommcell()
        {
            SqlCommand command = new SqlCommand("MCC_ServiceCS_GetUMSpace");
            command.CommandType = CommandType.StoredProcedure;
            return this.ExecuteScalar<ApiMsg.GetUserSpaceforRouterCSResp>(command);
        }

        int ICVMCCDbContext.GetCommcellRoleForMultiCommcell(int commcellId)
        {
            SqlCommand command = new SqlCommand("SELECT commcellType FROM  APP_CommCellProp ACP WITH(NOLOCK)  Where ACP.CommCellId = @commcellId");
            command.Parameters.AddWithValue("@commcellId", commcellId);
            DataTable commcellType = ExecuteSelect(command);
            if (commcellType != null && commcellType.Rows != null && commcellType.Rows.Count == 1)
            {
                // With zero rows or more than one row, the method returns 0, which is the same
                // value as a stored commcellType of 0.
                return Convert.ToInt32(commcellType.Rows[0][0]);
            }
            return 0;
        }

        void ICVMCCDbContext.MCC_GetCompanyPropertiesForServiceCommcell(string o_xmlText, out System.Collections.Generic.List<MCC_GetCompanyPropertiesForServiceCommcellResult> resultSet)
        {
            SqlCommand command = new SqlCommand(@"MCC_GetCompanyPropertiesForServiceCommcell");
            // o_xmlText is sent as an ordinary input parameter of the procedure.
            command.Parameters.AddWithValue("@o_xmlText", @o_xmlText);
            command.CommandType = CommandType.StoredProcedure;
            // resultSet is assigned before the try, so it is never null on return. If an exception
            // is logged partway through, it may hold only some of the rows.
            resultSet = new System.Collections.Generic.List<MCC_GetCompanyPropertiesForServiceCommcellResult>();
            try
            {
                DataTable entityResponse = ExecuteSelect(command);
                if (entityResponse != null && entityResponse.Rows != null)
                {
                    foreach (DataRow row in entityResponse.Rows)
                    {
                        MCC_GetCompanyPropertiesForServiceCommcellResult _object = new MCC_GetCompanyPropertiesForServiceCommcellResult();
                        // Columns are read by position: 0 is id, 1 is service commcell, 2 is
                        // redirect URL, 3 is provider XML.
                        _object.id = Convert.ToInt32(row[0]);
                        _object.serviceCommcell = Convert.ToString(row[1]);
                        _object.redirectURL = Convert.ToString(row[2]);
                        _object.providerXML = Convert.ToString(row[3]);
                        resultSet.Add(_object);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Write(Severity.Error, "Error while getting company properties." + exc.ToString());
            }
        }

        void ICVMCCDbContext.MCC_SyncCompanyCreateRequestResponseOnGDP(string inputAssociationXML, string i_reponseXML, int errorButContinue, out System.Collections.Generic.List<MCC_SyncCompanyCreateRequestResponseOnGDPResult> resultSet)
        {
            SqlCommand command = new SqlCommand(@"MCC_SyncCompanyCreateRequestResponseOnGDP");
            command.Parameters.AddWithValue("@inputAssociationXML ", @inputAssociationXML);
            command.Parameters.AddWithValue("@i_reponseXML", @i_reponseXML);
            command.Parameters.AddWithValue("@errorButContinue", @errorButContinue);
            command.CommandType = CommandType.StoredProcedure;
            // As above, the list exists before the try, and an exception during the row loop
            // leaves only the rows read so far.
            resultSet = new System.Collections.Generic.List<MCC_SyncCompanyCreateRequestResponseOnGDPResult>();
            try
            {
                DataTable entityResponse = ExecuteSelect(command);
                if (entityResponse != null && entityResponse.Rows != null)
                {
                    foreach (DataRow row in entityResponse.Rows)
                    {
                        MCC_SyncCompanyCreateRequestResponseOnGDPResult _object = new MCC_SyncCompanyCreateRequestResponseOnGDPResult();
                        // Columns by position: 0 is the modified input XML, 1 is the company error
                        // string, 2 is the returned errorButContinue value.
                        _object.modifiedInputXML = Convert.ToString(row[0]);
                        _object.companyListErrorString = Convert.ToString(row[1]);
                        _object.errorButContinue = Convert.ToInt32(row[2]);
                        resultSet.Add(_object);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Write(Severity.Error, "Error while updating response." + exc.ToString());
            }
        }

        AppMsg.GenericEntityResponse ICVMCCDbContext.UpdateServiceCommcellProperties(string reqXml, int userId)
        {
            SqlCommand command = new SqlCommand("MCC_UpdateServiceCommcellProperties");
            command.Parameters.AddWithValue("@reqXml ", reqXml);
            command.Parameters.AddWithValue("@userId ", userId);
            command.CommandType = CommandType.StoredProcedure;
            try
            {
                // Any exception from the procedure is turned into a response with errorCode 1
                // instead of being thrown.
                return this.ExecuteScalar<AppMsg.GenericEntityResponse>(command);
            }
            catch (Exception exc)
            {
                AppMsg.GenericEntityResponse entityResponse = new AppMsg.GenericEntityResponse();
                entityResponse.errorCode = 1;
                entityResponse.errorString = "Error while updating properties.";
                Logger.Write(Severity.Error, "Error while updating properties." + exc.ToString());
                return entityResponse;
            }
        }

        AppMsg.GenericEntityResponse ICVMCCDbContext.UnLinkSubscriberOnCloudService(string reqXml, int userId, string subscriberCommcellGUID, out bool shouldDeleteApp)
        {
            SqlCommand command = new SqlCommand("MCC_UnLinkSubscriberCommcellFromCloudService");
            command.Parameters.AddWithValue("@xmlText ", reqXml);
            command.Parameters.AddWithValue("@i_userId ", userId);
            command.Parameters.AddWithValue("@subscriberCommcellGUID ", subscriberCommcellGUID);
            command.CommandType = CommandType.StoredProcedure;
            // The response and shouldDeleteApp start as defaults, so the caller gets false unless
            // a result row is read.
            AppMsg.GenericEntityResponse entityResponse = new AppMsg.GenericEntityResponse();
            shouldDeleteApp = false;
            try
            {
                DataTable resultTable = ExecuteSelect(command);
                if (resultTable != null && resultTable.Rows != null)
                {
                    // Only the first row is read: column 0 is XML decoded into the response, and
                    // column 1 is the delete flag. An empty result table makes this indexer throw,
                    // which the catch below turns into an error response.
                    XMLDecoder.ReadXml(Convert.ToString(resultTable.Rows[0][0]), entityResponse);
                    shouldDeleteApp = Convert.ToBoolean(resultTable.Rows[0][1]);
                }
            }
            catch (Exception exc)
            {
                // A fresh response replaces any object that may have been partly filled before the
                // exception.
                entityResponse = new AppMsg.GenericEntityResponse();
                entityResponse.errorCode = 1;
                entityResponse.errorString = "Error while updating properties.";
                Logger.Write(Severity.Error, "Error while executing UnLinkSubscriberOnCloudService." + exc.ToString());
            }

            return entityResponse;
        }

        AppMsg.GenericEntityResponse ICVMCCDbContext.LinkSubscriberOnCloudService(string reqXml, int userId, string subscriberCommcellGUID)
        {
            SqlCommand command = new SqlCommand("MCC_LinkSubscriberCommcellToCloudService");
            command.Parameters.AddWithValue("@xmlText ", reqXml);
            command.Parameters.AddWithValue("@i_userId ", userId);
            command.Parameters.AddWithValue("@subscriberCommcellGUID ", subscriberCommcellGUID);
            command.CommandType = CommandType.StoredProcedure;
            try
            {
                // Same error handling as UpdateServiceCommcellProperties: any failure returns
                // errorCode 1 with a fixed message, and the exception is logged.
                return this.ExecuteScalar<AppMsg.GenericEntityResponse>(command);
            }
            catch (Exception exc)
            {
                AppMsg.GenericEntityResponse entityResponse = new AppMsg.GenericEntityResponse();
                entityResponse.errorCode = 1;
                entityResponse.errorString = "Error while updating properties.";
                Logger.Write(Severity.Error, "Error while executing LinkSubscriberOnCloudService." + exc.ToString());
                return entityResponse;
            }
        }
    }
}
