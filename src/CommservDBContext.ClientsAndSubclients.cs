/*
 * Looks up and changes client, subclient, backupset, NAS, NFS object store and laptop records in
 * the database for the web server, through stored procedures and a few inline SELECT statements.
 * Most methods follow the same pattern: build a SqlCommand, add typed input parameters, keep
 * references to any output parameters, run the command through the context's
 * ExecuteStoredProcedure, ExecuteScalar or ExecuteSelect, and then read the output values or the
 * first row. Request messages are serialized with XMLEncoder.encode before they are sent. XML
 * responses are parsed back into message objects with XMLDecoder.ReadXml. The single-id lookups
 * throw when they do not find exactly one row, while GetSubclientDetail returns false in that
 * case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DM2ContentIndexingMsg;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext: DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext,
    IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext,
    IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext,
    IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext,
    IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext,
    ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext,
    ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext,
    ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext,
    IVirtualizationDbContext, IWorkflowDbContext
    {

	/// <summary>
        /// Check if a Client instance is applicable for configuring Indexing settings.
	/// </summary>
        public int AppIsClientApplicableForIndexingSetupEx(int i_userId, int i_localeId, int i_clientId, out int o_planId, out string o_planName, out int o_planOwnerId, out int o_mediaAgentId, out int o_isMAHavePackages, out int o_dcPlanId, out int o_errCode, out string o_errString)
        {
            // One variable is reused for every parameter, so each output parameter is also copied
            // into its own local. Those locals are the only way to read the values that the
            // procedure writes back after execution.
            SqlParameter param = null;

            // build the SP
            SqlCommand spCommand = new SqlCommand("AppIsClientApplicableForIndexingSetupEx");

            param = new SqlParameter("@i_userId", SqlDbType.Int) { Value = i_userId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            param = new SqlParameter("@i_localeId", SqlDbType.Int) { Value = i_localeId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            param = new SqlParameter("@i_clientId", SqlDbType.Int) { Value = i_clientId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            // Output values are filled in only when ExecuteStoredProcedure returns, so the initial
            // 0 is just a placeholder for the output parameter.
            param = new SqlParameter("@o_planId", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_planIdParamValue = param;

            // For a string output, the size caps what SqlClient returns, so a plan name longer
            // than 1024 characters would come back cut to 1024.
            param = new SqlParameter("@o_planName", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_planNameParamValue = param;

            param = new SqlParameter("@o_planOwnerId", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_planOwnerIdValue = param;

            param = new SqlParameter("@o_mediaAgentId", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_mediaAgentIdValue = param;

            param = new SqlParameter("@o_isMAHavePackages", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_isMAHavePackagesValue = param;

            // Unlike the other outputs, @o_dcPlanId is InputOutput, so its initial 0 is also sent
            // to the procedure as an input value.
            param = new SqlParameter("@o_dcPlanId", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.InputOutput};
            spCommand.Parameters.Add(param);
            var o_dcPlanIdValue = param;

            param = new SqlParameter("@o_errCode", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_errCodeValue = param;

            param = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_errStringValue = param;

            // execute the sp command
            ExecuteStoredProcedure(spCommand);

            // Each output is read back through its string form and converted with
            // CVWebUtil.ConvertToType. A NULL output becomes DBNull, whose ToString is an empty
            // string, before the conversion runs.
            o_planId = CVWebUtil.ConvertToType<Int32>(o_planIdParamValue.Value.ToString());
            o_planName = o_planNameParamValue.Value.ToString();          //for ex. "My Plan"
            o_planOwnerId = CVWebUtil.ConvertToType<Int32>(o_planOwnerIdValue.Value.ToString());
            o_mediaAgentId = CVWebUtil.ConvertToType<Int32>(o_mediaAgentIdValue.Value.ToString());
            o_isMAHavePackages = CVWebUtil.ConvertToType<Int32>(o_isMAHavePackagesValue.Value.ToString());
            o_dcPlanId = CVWebUtil.ConvertToType<Int32>(o_dcPlanIdValue.Value.ToString());
            o_errCode = CVWebUtil.ConvertToType<Int32>(o_errCodeValue.Value.ToString());
            o_errString = o_errStringValue.Value.ToString();
            // The error code is both assigned to the out parameter and returned, so callers can
            // branch on the return value alone.
            return o_errCode;
        }

	/// <summary>
        /// The agent install procedures have already been run. This indicates that they should have succeeded; setup the plan and mark the client for indexing.
	/// </summary>
        public int AppCompleteClientSetupForAdvancedIndexing(int i_userId, int i_localeId, int i_clientId, int i_serverplanId, int i_dcPlanId, out int o_errCode, out string o_errString)
        { 
            // Same pattern as the previous method, but only the error code and error string come
            // back as outputs. The plan ids are inputs here.
            SqlParameter param = null;

            // build the SP
            SqlCommand spCommand = new SqlCommand("AppCompleteClientSetupForAdvancedIndexing");

            param = new SqlParameter("@i_userId", SqlDbType.Int) { Value = i_userId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            param = new SqlParameter("@i_localeId", SqlDbType.Int) { Value = i_localeId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            param = new SqlParameter("@i_clientId", SqlDbType.Int) { Value = i_clientId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            param = new SqlParameter("@i_serverplanId", SqlDbType.Int) { Value = i_serverplanId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            param = new SqlParameter("@i_dcPlanId", SqlDbType.Int) { Value = i_dcPlanId, Direction = ParameterDirection.Input };
            spCommand.Parameters.Add(param);

            param = new SqlParameter("@o_errCode", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_errCodeValue = param;

            param = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            spCommand.Parameters.Add(param);
            var o_errStringValue = param;

            // execute the sp command
            ExecuteStoredProcedure(spCommand);

            // The error code is converted from the output parameter's string form, the same way as
            // in the applicability check above.
            o_errCode = CVWebUtil.ConvertToType<Int32>(o_errCodeValue.Value.ToString());
            o_errString = o_errStringValue.Value.ToString();          //for ex. "Some Advanced Indexing Error happened"

            return o_errCode;
        }

	/// <summary>
        /// Return backupset properties and entities. The input request specifies what attributes to return info for.
	/// </summary>
        public AppMsg.GetBackupsetPropertiesResponse AppGetBackupsetListForAdminConsole(int userId,
                                            int localeId,
                                            AppMsg.GetBackupsetPropertiesRequest req)
        {
            _ = string.Empty;

            // The typed request is serialized to XML text and sent as i_xmlReq. No SqlDbType is
            // set for it, so SqlClient infers the parameter type from the string value.
            var xmlReq = XmlManagedMsg.XMLEncoder.encode(req);
            string xmlResp;

            SqlCommand cmd = new SqlCommand("AppGetBackupsetListForAdminConsole");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter()
            {
                ParameterName = "i_xmlReq",
                Value = xmlReq,
                Direction = ParameterDirection.Input
            });
            // The response comes back through an XML-typed output parameter, which is kept in a
            // local so it can be read after execution.
            var xmlRespSqlParam = new SqlParameter()
            {
                ParameterName = "o_xmlResp",
                Value = string.Empty,
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Xml
            };
            cmd.Parameters.Add(xmlRespSqlParam);
            ExecuteStoredProcedure(cmd);

            // If the procedure leaves the output NULL, Value is DBNull and its ToString is empty.
            // In that case an empty response object is returned and no parsing is attempted.
            if (string.IsNullOrEmpty(xmlRespSqlParam.Value.ToString()))
            {
                return new AppMsg.GetBackupsetPropertiesResponse();
            }

            xmlResp = xmlRespSqlParam.Value.ToString();
            // ReadXml fills the supplied new instance. The as cast yields null if the decoder
            // hands back an object of a different type.
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlResp, new AppMsg.GetBackupsetPropertiesResponse()) as AppMsg.GetBackupsetPropertiesResponse;
        }

	/// <summary>
        /// Return subclient properties and entities. The input request specifies what attributes to return info for.
	/// </summary>
        public AppMsg.GetSubClientPropertiesResponse AppGetSubclientListForAdminConsole(int userId,
                                            int localeId,
                                            AppMsg.GetSubClientPropertiesRequest req)
        {
            _ = string.Empty;

            var xmlReq = XmlManagedMsg.XMLEncoder.encode(req);
            string xmlResp;

            // Mirrors the backupset method above, with a subclient request and response type.
            SqlCommand cmd = new SqlCommand("AppGetSubClientListForAdminConsole");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter()
            {
                ParameterName = "i_xmlReq",
                Value = xmlReq,
                Direction = ParameterDirection.Input
            });
            var xmlRespSqlParam = new SqlParameter()
            {
                ParameterName = "o_xmlResp",
                Value = string.Empty,
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Xml
            };
            cmd.Parameters.Add(xmlRespSqlParam);
            ExecuteStoredProcedure(cmd);

            // A NULL or empty output yields an empty GetSubClientPropertiesResponse rather than a
            // parse attempt.
            if (string.IsNullOrEmpty(xmlRespSqlParam.Value.ToString()))
            {
                return new AppMsg.GetSubClientPropertiesResponse();
            }

            xmlResp = xmlRespSqlParam.Value.ToString();
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlResp, new AppMsg.GetSubClientPropertiesResponse()) as AppMsg.GetSubClientPropertiesResponse;
        }

	/// <summary>
        /// Gets the LaptopClient list
	/// </summary>
        public AppMsg.LapTopClientLstResp APPGetLaptopClientList(AppMsg.LapTopClientListReq lapTopClientListReq, string userGroupGUIDs)
        {
            // The serialized request travels in an InputOutput XML parameter. The group GUID
            // string is passed as NVarChar with no explicit size.
            SqlCommand sqlCommand = new SqlCommand("APPGetLaptopClientList");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@xmlString",
                SqlDbType = SqlDbType.Xml,
                Value = XmlManagedMsg.XMLEncoder.encode(lapTopClientListReq),
                Direction = ParameterDirection.InputOutput,
            });
            sqlCommand.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@in_userGroupGUIDs",
                SqlDbType = SqlDbType.NVarChar,
                Value = userGroupGUIDs,
                Direction = ParameterDirection.Input,
            });
            // The typed ExecuteScalar returns the procedure's result as a LapTopClientLstResp.
            // Nothing is read from the InputOutput parameter here.
            return this.ExecuteScalar<AppMsg.LapTopClientLstResp>(sqlCommand);
        }

	/// <summary>
        /// Fetch the indexing v2 enabled response
	/// </summary>
        public AppMsg.GetIndexingV2EnabledResp GetIndexingV2Enabled(AppMsg.GetIndexingV2EnabledReq request)
        {
            // The caller's request object is changed in place: its processing instruction info is
            // replaced with the one from GetProcessingInstructionInfoObj before serialization.
            request.processinginstructioninfo = GetProcessingInstructionInfoObj();
            SqlCommand sqlCommand = new SqlCommand("AppGetIndexingV2Enabled")
            {
                CommandType = CommandType.StoredProcedure,
            };
            // Although the parameter is named inOutXml, it is sent as Input only. The response
            // comes from ExecuteScalar, not from this parameter.
            sqlCommand.Parameters.Add(new SqlParameter("inOutXml", System.Data.SqlDbType.Xml)
            {
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                Direction = ParameterDirection.Input,
            });
            return this.ExecuteScalar<AppMsg.GetIndexingV2EnabledResp>(sqlCommand);
        }

        /// <summary>
        /// Get the NASClientLUNsResp object based on arrayVolumeId
        /// </summary>
        /// <param name="arrayVolumeId"></param>
        /// <returns></returns>
        public NASClientLUNsResp GetNASClientLUNs(string arrayVolumeId)
        {
            SqlCommand sqlCommand = new SqlCommand("NASClientLUNs");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // AddWithValue infers the SQL type from the .NET string, so the volume ids are sent as
            // Unicode text exactly as the caller formatted them.
            sqlCommand.Parameters.AddWithValue("@ArrayVolumeIDs", arrayVolumeId);
            return this.ExecuteScalar<NASClientLUNsResp>(sqlCommand);
        }

	/// <summary>
        /// Fetch the nas clients list
	/// </summary>
        public ProcessingInfoBase GetNASClients()
        {
            // These two namespace names are passed to the decoder only when the response is
            // GUI-formatted.
            string xmlNameSpace = "CVGuiMsg";
            string xmlNameSpace2 = "XmlManagedMsg";

            string xmlResp = string.Empty;
            // The procedure runs as plain command text through ExecuteSelect, and the XML is
            // expected in the first column of the first row.
            string SqlCmd = "EXEC NASClients";
            DataTable dtResult = ExecuteSelect(SqlCmd);
            // A null table, a table with no rows, or a DBNull first cell all leave xmlResp empty,
            // which leads to the empty NASClientsResp below.
            if (dtResult?.Rows?.Count > 0 && dtResult.Rows[0][0] != System.DBNull.Value)
            {
                xmlResp = (string)dtResult.Rows[0][0];
            }

            if (string.IsNullOrEmpty(xmlResp))
            {
                return new NASClientsResp();
            }

            // The decoding path is chosen by a substring test. If "CVGui" appears anywhere in the
            // text, the decoder is given no target object plus the two namespaces, and whatever
            // ProcessingInfoBase it builds is returned. Otherwise the text is read into a
            // NASClientsResp. Callers therefore have to check the runtime type of the result.
            if (xmlResp.Contains("CVGui"))
            {
                // Gui output type
                return (XmlManagedMsg.XMLDecoder.ReadXml(xmlResp, null, xmlNameSpace, xmlNameSpace2) as ProcessingInfoBase);
            }
            else
            {
                return (XmlManagedMsg.XMLDecoder.ReadXml(xmlResp, new NASClientsResp())) as NASClientsResp;
            }
        }

        /// <summary>
        /// Get The NASClientVolumesResp object based on clientId and StoragePoolIds
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="StoragePoolIds"></param>
        /// <returns></returns>
        public NASClientVolumesResp GetNASClientVolumes(int clientId, string StoragePoolIds)
        {
            SqlCommand sqlCommand = new SqlCommand("NASClientVolumes");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // Both values are sent with inferred types: clientId as an int, and StoragePoolIds as
            // the caller's string unchanged.
            sqlCommand.Parameters.AddWithValue("@clientId", clientId);
            sqlCommand.Parameters.AddWithValue("@StoragePoolIds", StoragePoolIds);
            return this.ExecuteScalar<NASClientVolumesResp>(sqlCommand);
        }

        /// <summary>
        /// Gets the distributed apps clients request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public AppMsg.GetDistributedAppsClientsResponse AppGetDistributedAppsClients(AppMsg.GetDistributedAppsClientsRequest request)
        {
            SqlCommand sqlCommand = new SqlCommand("AppGetDistributedAppsClients");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // The serialized request is the only input. The typed ExecuteScalar returns the
            // procedure's result as the response message.
            sqlCommand.Parameters.Add(new SqlParameter()
            {
                ParameterName = "@i_xml",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Input
            });
            return this.ExecuteScalar<AppMsg.GetDistributedAppsClientsResponse>(sqlCommand);
        }

        /// <summary>
        /// Get NASClientAggregatesResp object based on the clientId
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        public DM2ContentIndexingMsg.NASClientAggregatesResp GetNASClientAggregates(int clientId)
        {
            string response = string.Empty;
            SqlCommand sqlCommand = new SqlCommand("NASClientAggregates");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // Only the client id is sent. The aggregates come back through ExecuteScalar as
            // NASClientAggregatesResp.
            sqlCommand.Parameters.AddWithValue("@clientId", clientId);
            return this.ExecuteScalar<NASClientAggregatesResp>(sqlCommand);
        }

        /// <summary>
        /// retieve the clientId for a subclientId
        /// </summary>
        public int GetClientIdForSubclient(int subclientId)
        {
            // -1 marks "not found". It stays -1 unless the query returns exactly one row, so zero
            // rows or several rows both end in the exception below.
            int clientId = -1;
            try
            {
                // The subclient id is bound as a typed Int parameter and not concatenated into the
                // SQL text.
                SqlCommand sqlCommand = new SqlCommand("SELECT clientId FROM APP_Application WHERE id = @subclientId");
                sqlCommand.Parameters.Add(new SqlParameter("@subclientId", System.Data.SqlDbType.Int) { Value = subclientId });
                DataTable dtResult = ExecuteSelect(sqlCommand);

                if (dtResult != null && dtResult.Rows != null && dtResult.Rows.Count == 1)
                {
                    // Convert.ToInt32 on a NULL clientId column (DBNull) throws
                    // InvalidCastException, which the catch below logs and rethrows.
                    clientId = System.Convert.ToInt32(dtResult.Rows[0]["clientId"]);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and rethrown as a plain Exception whose message is the
                // original exception's full text. The original type and stack are not kept as an
                // inner exception.
                Logger.Write(Severity.Error, e.ToString());
                throw new Exception(e.ToString());
            }
            // The not-found exception is thrown outside the try, so it is not caught and
            // re-wrapped by the catch above.
            if (clientId == -1)
            {
                var message = string.Format("No entry for subclient id :: {0} in DB", subclientId);
                Logger.Write(Severity.Error, message);
                throw new Exception(message);
            }

            return clientId;
        }

        /// <summary>
        /// retieve the clientId for a client name
        /// </summary>
        public int GetClientId(string clientName)
        {
            int clientId = -1;
            try
            {
                // The name is matched with =, so case and accent sensitivity follow the database
                // collation. If two clients share a name, Count is 2 and the "No entry" exception
                // is thrown.
                SqlCommand sqlCommand = new SqlCommand("SELECT id as clientId FROM App_client WHERE name = @clientName");
                sqlCommand.Parameters.Add(new SqlParameter("@clientName", System.Data.SqlDbType.NVarChar) { Value = clientName });
                DataTable dtResult = ExecuteSelect(sqlCommand);

                if (dtResult != null && dtResult.Rows != null && dtResult.Rows.Count == 1)
                {
                    clientId = System.Convert.ToInt32(dtResult.Rows[0]["clientId"]);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e.ToString());
                throw new Exception(e.ToString());
            }
            if (clientId == -1)
            {
                var message = string.Format("No entry for client name :: {0} in DB", clientName);
                Logger.Write(Severity.Error, message);
                throw new Exception(message);
            }

            return clientId;
        }

        /// <summary>
        /// Asks sec_IsClientOwner whether the user owns the client and reads the answer from the
        /// first cell of the first row. The answer may be a boolean or an integer. It returns false
        /// when no row or a NULL comes back, and it rethrows query failures after logging them.
        /// </summary>
        public bool IsClientOwner(int clientId, int userId)
        {
            Logger.Write(Severity.Info, string.Format("Determining if userId:[{0}] is owner of clientId:[{1}]", userId, clientId));
            bool isOwner = false;

            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.CommandText = "sec_IsClientOwner";
            sqlCommand.CommandType = CommandType.StoredProcedure;
            SqlParameter sqlParamUserId = new SqlParameter()
            {
                ParameterName = "@i_userId",
                SqlDbType = SqlDbType.Int,
                Value = userId
            };
            SqlParameter sqlParamClientId = new SqlParameter()
            {
                ParameterName = "@i_clientId",
                SqlDbType = SqlDbType.Int,
                Value = clientId
            };
            // The flags input is always sent as 0 from this method.
            SqlParameter sqlParamFlags = new SqlParameter()
            {
                ParameterName = "@i_flags",
                SqlDbType = SqlDbType.Int,
                Value = 0
            };
            sqlCommand.Parameters.AddRange(new SqlParameter[] { sqlParamUserId, sqlParamClientId, sqlParamFlags });

            try
            {
                DataTable dtResult = ExecuteSelect(sqlCommand);

                // Rows is not null-checked here, unlike the other lookups in this file. Only the
                // first row and column are read.
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    if (dtResult.Rows[0][0] != null && dtResult.Rows[0][0] != DBNull.Value)
                    {
                        // want stays 0 unless int parsing runs and succeeds. Example: "True"
                        // parses as a bool, int parsing is skipped, and isOwner is true. With "1",
                        // bool parsing fails and resets isOwner to false, then int parsing sets
                        // want to 1, so isOwner becomes true. With "0" or "2", the result is
                        // false.
                        int want = 0;
                        // Our db needs to return int, but earlier it was returning boolean.
                        // If this change is really needed have a backward compatibility function before trying to continue.
                        if (bool.TryParse(dtResult.Rows[0][0].ToString(), out isOwner) || int.TryParse(dtResult.Rows[0][0].ToString(), out want))
                        {
                            isOwner = isOwner || (want == 1);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only query or conversion errors reach this point. A missing or NULL result
                // simply leaves isOwner false.
                Logger.Write(Severity.Error, e.ToString());
                throw new Exception(e.ToString());
            }

            Logger.Write(Severity.Info, string.Format("Is userId:[{0}] owner of clientId:[{1}]? [{2}]", userId, clientId, isOwner));
            return isOwner;
        }

        /// <summary>
        /// retieve the appTypeId for a subclientId
        /// </summary>
        public int GetAppTypeIdForSubClient(int subclientId, out int subclientStatus)
        {
            // appTypeId uses -1 as its not-found marker. subclientStatus is set to 0 up front so
            // the out parameter has a value on the normal return path.
            int appTypeId = -1;
            subclientStatus = 0;
            try
            {
                SqlCommand sqlCommand = new SqlCommand("SELECT appTypeId, subclientStatus FROM APP_Application WHERE id = @subclientId");
                sqlCommand.Parameters.Add(new SqlParameter("@subclientId", System.Data.SqlDbType.Int) { Value = subclientId });
                DataTable dtResult = ExecuteSelect(sqlCommand);

                if (dtResult != null && dtResult.Rows != null && dtResult.Rows.Count == 1)
                {
                    // Both columns come from the same single row. A NULL in either column makes
                    // Convert.ToInt32 throw, and the catch below logs and rethrows it.
                    subclientStatus = System.Convert.ToInt32(dtResult.Rows[0]["subclientStatus"]);
                    appTypeId = System.Convert.ToInt32(dtResult.Rows[0]["appTypeId"]);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e.ToString());
                throw new Exception(e.ToString());
            }
            // As with the client lookup, zero or several rows leave -1 and raise this exception
            // outside the try block.
            if (appTypeId == -1)
            {
                var message = string.Format("No entry for subclient id :: {0} in DB", subclientId);
                Logger.Write(Severity.Error, message);
                throw new Exception(message);
            }

            return appTypeId;
        }

        /// <summary>
        /// Get subclient details
        /// </summary>
        public bool GetSubclientDetail(int subclientId, out CvEntitiesMsg.GenericEntity genericEntity, out bool isSalesforceInstance)
        {
            // Unlike the id lookups, this method reports "not found" by returning false, with
            // genericEntity left null and isSalesforceInstance left false. It does not throw.
            bool retVal = false;

            genericEntity = null;
            isSalesforceInstance = false;

            // The LEFT JOIN matches only instance property rows whose attribute name is 'Cloud
            // Apps Instance Type' and whose attrVal equals the CLOUD_APPS enum number written into
            // the SQL text. The CASE turns a missing match (NULL) or 0 into 0, and anything else
            // into 1. If several property rows match, the subclient appears more than once, Count
            // is not 1, and false is returned.
            SqlCommand sqlCommand = new SqlCommand("SELECT SC.appTypeId,SC.clientId,SC.instance,SC.backupSet, (CASE WHEN ISNULL(IP.attrval, 0) = 0 THEN 0 ELSE 1 END) as 'isSalesforceInstance' " +
                "FROM APP_Application SC " +
                "LEFT OUTER JOIN APP_InstanceProp IP ON SC.instance = IP.componentNameId AND IP.attrName = 'Cloud Apps Instance Type' and IP.attrVal = '" + (int)CloudAppsConstants.CloudAppType.CLOUD_APPS + "' " +
                "WHERE SC.Id = @subclientId");
            sqlCommand.Parameters.Add(new SqlParameter("@subclientId", System.Data.SqlDbType.Int) { Value = subclientId });
            DataTable dtResult = ExecuteSelect(sqlCommand);

            if (dtResult != null && dtResult.Rows != null && dtResult.Rows.Count == 1)
            {
                // Each id is converted with Convert.ToInt32. This method has no catch, so a NULL
                // column throws straight to the caller.
                genericEntity = new CvEntitiesMsg.GenericEntity
                {
                    applicationId = System.Convert.ToInt32(dtResult.Rows[0]["appTypeId"]),
                    clientId = System.Convert.ToInt32(dtResult.Rows[0]["clientId"]),
                    instanceId = System.Convert.ToInt32(dtResult.Rows[0]["instance"]),
                    backupsetId = System.Convert.ToInt32(dtResult.Rows[0]["backupSet"])
                };

                isSalesforceInstance = System.Convert.ToInt32(dtResult.Rows[0]["isSalesforceInstance"]) == 1;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Check if a subclient name is UNIQUE across CC
        /// </summary>
        public bool isSubclientNameUnique(string subclientName)
        {
            // TOP 1 is used because only existence matters. Rows with bit 0x4 set in
            // subclientStatus are ignored. There is no client filter, so the name is compared
            // against every matching subclient. NOLOCK allows uncommitted rows to be seen.
            var selectQuery = "SELECT TOP 1 id FROM App_application (NOLOCK) where subclientName = @subclientName AND ((subclientStatus & 0x00004) = 0)";
            DataTable table = ExecuteSelect(selectQuery, new ValueTuple<string, object>[] { new ValueTuple<string, object>("@subclientName", subclientName) });
            // The returned table is used without a null check. Any row with a non-null id means
            // the name is taken.
            if (table.Rows.Count > 0 && table.Rows[0]["id"] != System.DBNull.Value)
            {
                Logger.Write(Severity.Verbose, "subclient name [" + subclientName + "] is NOT unique");
                return false;
            }

            Logger.Write(Severity.Verbose, "subclient name [" + subclientName + "] is unique");
            return true;
        }

        /// <summary>
        /// Get generic entity
        /// </summary>
        public List<CvEntitiesMsg.GenericEntity> GetGenericEntity(int iclientId)
        {
            // Selects distinct client, instance, backupset and application combinations for one
            // client, limited to appTypeId 33. The client id is bound as a parameter.
            string selectStmt = @"DECLARE @hasCapabilities INT = 1
                SELECT DISTINCT SC.backupSet AS backupsetId, SC.instance AS instanceId, SC.appTypeId AS applicationId, SC.clientId AS clientId, CL.name AS clientName, @hasCapabilities AS tagId
                FROM   APP_Application SC
                INNER JOIN APP_Client CL ON CL.id = SC.clientId
                WHERE SC. clientId = @clientId and SC.appTypeId = 33";
            DataTable table = ExecuteSelect(selectStmt, new ValueTuple<string, object>[] { new ValueTuple<string, object>("@clientId", iclientId) });
            var backupEntities= new List<CvEntitiesMsg.GenericEntity>();
            // If table or Rows is null, the lifted comparison with null is false, the loop does
            // not run, and an empty list is returned.
            for (int index = 0; index < table?.Rows?.Count; index++)
            {
                // The direct (int) casts need integer columns. A NULL value would throw
                // InvalidCastException, because this method has no catch. subclientId is set to -1
                // because the query selects no subclient id.
                backupEntities.Add(new CvEntitiesMsg.GenericEntity
                {
                    clientName = table.Rows[index]["clientName"].ToString(),
                    clientId = (int)table.Rows[index]["clientId"],
                    applicationId = (int)table.Rows[index]["applicationId"],
                    instanceId = (int)table.Rows[index]["instanceId"],
                    backupsetId = (int)table.Rows[index]["backupsetId"],
                    subclientId = (int)-1
                });
            }
            return backupEntities;
        }

	/// <summary>
        /// AppGetIndexServersforNFSObjectStore returns the list of index servers available in range for NFS based Object Stores
	/// </summary>
        public AppMsg.NFSIndexServerResponse AppGetIndexServersforNFSObjectStore(string xmlString, ref int errCode, ref string errString)
        {
            // The caller supplies the already-serialized request XML, which is passed through
            // unchanged.
            SqlCommand sqlCommand = new SqlCommand(@"AppGetIndexServersforNFSObjectStore");
            sqlCommand.Parameters.Add(new SqlParameter() { ParameterName = "@xmlString", SqlDbType = SqlDbType.Xml, Value = xmlString, Direction = ParameterDirection.Input });
            string msgResp = string.Empty;
            // Size -1 makes the output nvarchar(max), so a long response is not truncated. The
            // error string output, by contrast, is limited to 1024 characters.
            SqlParameter prmXML = new SqlParameter()
            {
                ParameterName = "@o_xmlResp",
                SqlDbType = SqlDbType.NVarChar,
                Size = -1,
                Direction = ParameterDirection.Output,
                Value = msgResp
            };
            sqlCommand.Parameters.Add(prmXML);

            SqlParameter prmErrCode = new SqlParameter("@o_errCode", SqlDbType.Int)
            {
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(prmErrCode);

            SqlParameter prmErrorString = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(prmErrorString);

            ExecuteStoredProcedure(sqlCommand);

            // The full raw response text is written to the trace log before it is decoded.
            Logger.Write(Severity.Trace, $"Stored Proc [AppGetIndexServersforNFSObjectStore] returned response : {prmXML.Value.ToString()}");

            // The error code and string are handed back through the ref parameters, but decoding
            // happens whatever errCode is, so callers must check errCode themselves.
            errCode = CVWebUtil.ConvertToType<Int32>(prmErrCode.Value.ToString());
            errString = prmErrorString.Value.ToString();

            // The response text is read into a new NFSIndexServerResponse. The as cast yields null
            // if the decoder returns a different type.
            return XmlManagedMsg.XMLDecoder.ReadXml(prmXML.Value.ToString(), new AppMsg.NFSIndexServerResponse()) as AppMsg.NFSIndexServerResponse;
        }

	/// <summary>
        /// AppGetNFSObjectStore gets cleint with MA and MMReports of NFS based Object Storage along with cloud, GDSP and Reports details
	/// </summary>
        public AppMsg.GetNFSStoreResp AppGetNFSObjectStore(string xmlString, ref int errCode, ref string errString)
        {
            // Same parameter layout and flow as the index-server lookup above, with the store
            // response type instead.
            SqlCommand sqlCommand = new SqlCommand(@"AppGetNFSObjectStore");
            sqlCommand.Parameters.Add(new SqlParameter() { ParameterName = "@xmlString", SqlDbType = SqlDbType.Xml, Value = xmlString, Direction = ParameterDirection.Input });
            string msgResp = string.Empty;
            SqlParameter prmXML = new SqlParameter()
            {
                ParameterName = "@o_xmlResp",
                SqlDbType = SqlDbType.NVarChar,
                Size = -1,
                Direction = ParameterDirection.Output,
                Value = msgResp
            };
            sqlCommand.Parameters.Add(prmXML);

            SqlParameter prmErrCode = new SqlParameter("@o_errCode", SqlDbType.Int)
            {
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(prmErrCode);

            SqlParameter prmErrorString = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(prmErrorString);

            ExecuteStoredProcedure(sqlCommand);

            Logger.Write(Severity.Trace, $"Stored Proc [AppGetNFSObjectStore] returned response : {prmXML.Value.ToString()}");

            // As above, the error values are copied out and the XML is decoded regardless of
            // errCode.
            errCode = CVWebUtil.ConvertToType<Int32>(prmErrCode.Value.ToString());
            errString = prmErrorString.Value.ToString();

            return XmlManagedMsg.XMLDecoder.ReadXml(prmXML.Value.ToString(), new AppMsg.GetNFSStoreResp()) as AppMsg.GetNFSStoreResp;
        }

        /// <summary>
        /// AppGetDeviceList gets the list of devices
        /// </summary>
        public AppMsg.LapTopClientLstResp AppGetDeviceList(string xmlString, ref int errCode, ref string errString)
        {
            // The request XML is sent as InputOutput, but the device list is read only from the
            // separate @o_xmlResp output.
            SqlCommand sqlCommand = new SqlCommand(@"APPGetDevicesList");
            sqlCommand.Parameters.Add(new SqlParameter() { ParameterName = "@xmlString", SqlDbType = SqlDbType.Xml, Value = xmlString, Direction = ParameterDirection.InputOutput });
            string msgResp = string.Empty;
            SqlParameter prmXML = new SqlParameter()
            {
                ParameterName = "@o_xmlResp",
                SqlDbType = SqlDbType.NVarChar,
                Size = -1,
                Direction = ParameterDirection.Output,
                Value = msgResp
            };
            sqlCommand.Parameters.Add(prmXML);

            SqlParameter prmErrCode = new SqlParameter("@o_errCode", SqlDbType.Int)
            {
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(prmErrCode);

            SqlParameter prmErrorString = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(prmErrorString);

            ExecuteStoredProcedure(sqlCommand);

            // The response text, error code and error string are all read from their output
            // parameters after execution.
            msgResp= prmXML.Value.ToString();
            errCode = CVWebUtil.ConvertToType<Int32>(prmErrCode.Value.ToString());
            errString = prmErrorString.Value.ToString();

            // ReadXml fills this instance in place and its own return value is discarded, so the
            // method returns the object created here.
            AppMsg.LapTopClientLstResp lapTopClientList = new AppMsg.LapTopClientLstResp();
            if (msgResp != null)
            {
                XmlManagedMsg.XMLDecoder.ReadXml(msgResp, lapTopClientList);
            }

            return lapTopClientList;
        }
    }
}
