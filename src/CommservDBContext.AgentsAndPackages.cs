/*
 * Wraps SQL Server calls on the CommServe database for plans, client locks, virtualization host
 * names, pending web-edit files, client and agent lists, replication schedules, subclient and
 * backup set lookups, installed packages, service pack versions and anomaly summaries. Most
 * methods follow one of two patterns. Some build a SqlCommand for a stored procedure, encode the
 * request with XmlManagedMsg.XMLEncoder and decode an XML output parameter or scalar result.
 * Others run inline SQL through ExecuteSelect and copy the first row into a message object. All
 * database access goes through the inherited ExecuteStoredProcedure, ExecuteSelect and
 * ExecuteScalar helpers, and each method builds its own command, so calls share no state and need
 * no order.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext,
    IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext,
    IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext,
    ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext,
    ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext,
    ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext,
    ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        public void AppValidatePlanTypeForSubclient(int userId, int localeId, Int32? subclientId, int PlanSubtype, ref Int32? planId, ref String planName,
      ref Int32? planOwnerId, ref Int32? MAServerPlanClientId, ref Int32? isMAHavePrerequisitePackage, ref Int32? associatedDCPlanId, ref Int32? errCode, ref String errMsg)
        {
            SqlCommand cmd = new SqlCommand("AppValidatePlanTypeForSubclient");
            cmd.Parameters.AddWithValue("@i_userId", userId);
            cmd.Parameters.AddWithValue("@i_localeId", localeId);
            cmd.Parameters.AddWithValue("@i_subclientId", subclientId);
            cmd.Parameters.AddWithValue("@i_planId", planId);
            cmd.Parameters.AddWithValue("@i_planSubType", PlanSubtype);

            //Outputs
            SqlParameter planIdPara = new SqlParameter() { ParameterName = "@o_planId", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int, Value = planId };
            cmd.Parameters.Add(planIdPara);

            // Variable-length output parameters need an explicit Size, so 1024 is the longest plan
            // name that can come back.
            SqlParameter planNamePara = new SqlParameter() { ParameterName = "@o_planName", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.NVarChar, Size = 1024 };
            cmd.Parameters.Add(planNamePara);

            SqlParameter planOwnerIdPara = new SqlParameter() { ParameterName = "@o_planOwnerId", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int };
            cmd.Parameters.Add(planOwnerIdPara);

            SqlParameter MAServerPlanPara = new SqlParameter() { ParameterName = "@o_mediaAgentId ", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int };
            cmd.Parameters.Add(MAServerPlanPara);

            SqlParameter isMAHavePrerequisitePara = new SqlParameter() { ParameterName = "@o_isMAHavePackages", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int };
            cmd.Parameters.Add(isMAHavePrerequisitePara);

            SqlParameter associatedDCPlanIdPara = new SqlParameter() { ParameterName = "@o_dcPlanId ", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int };
            SqlParameter errCodePara = new SqlParameter() { ParameterName = "@o_errCode", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int };
            cmd.Parameters.Add(errCodePara);


            SqlParameter errMsgPara = new SqlParameter() { ParameterName = "@o_errString ", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.NVarChar, Size = 1024 };
            cmd.Parameters.Add(associatedDCPlanIdPara);
            cmd.Parameters.Add(errMsgPara);

            // Output values exist only after the procedure has run, so every read of them below
            // must stay after this call.
            ExecuteStoredProcedure(cmd);

            planId = (Int32)planIdPara?.Value;
            planName = planNamePara?.Value.ToString();
            planOwnerId = (Int32)planOwnerIdPara?.Value;
            MAServerPlanClientId = (Int32)MAServerPlanPara?.Value;
            isMAHavePrerequisitePackage = (Int32)isMAHavePrerequisitePara?.Value;
            associatedDCPlanId = (Int32)associatedDCPlanIdPara?.Value;
            errCode = (Int32)errCodePara?.Value;
            errMsg = errMsgPara?.Value.ToString();
        }
        /// <summary>
        /// Runs sec_LockClient by formatting the five integer arguments straight into an EXEC
        /// statement, and returns the procedure's error code and message as a tuple.
        /// </summary>
        public Tuple<Int32, string> LockClient(Int32 i_userId, Int32 i_entityId, Int32 i_value, Int32 i_type, Int32 i_localeId)
        {
            string sCmd = string.Format("EXEC sec_LockClient {0}, {1}, {2}, {3}, {4}",
                                            i_userId, i_entityId, i_value, i_type, i_localeId);

            // The statement's result set is expected to carry the o_errorCode and o_errorString
            // columns read below.
            DataTable dt = ExecuteSelect(sCmd);
            // When ExecuteSelect returns a null table, the method reports code -1 with a fixed
            // message instead of reading rows.
            if (dt == null) return new Tuple<Int32, string>(-1, "DB Error.");

            // Only the first row is read. A value that is not an Int32, such as DBNull, becomes
            // -1, and a message that is not a string becomes a fixed text.
            Int32 dbErrorCode = (dt.Rows[0]["o_errorCode"] is Int32) ? (Int32)dt.Rows[0]["o_errorCode"] : -1;
            String dbErrorMessage = (dt.Rows[0]["o_errorString"] is String) ? (String)dt.Rows[0]["o_errorString"] : "DB response error.";

            return new Tuple<Int32, string>(dbErrorCode, dbErrorMessage);
        }


        /// <summary>
        /// Changes the stored host name of a VMware or vCloud virtualization client. The SQL status
        /// and message come back as a CVGui_GenericResp XML string.
        /// </summary>
        public string UpdateVMWareHostValue(int clientId, string newName, int userId, int localeId)
        {
            // Stays empty when the batch returns no row, so an empty string is the result in that
            // case.
            var xmlString = String.Empty;

            var command = new SqlCommand();

            // The instance lookup only accepts a virtualization client (appTypeId 106) with an
            // instance type attribute; if no instance matches, the SQL returns status 1 with a
            // message and changes nothing. The instance type must be VMware ('101') or vCloud
            // ('103').
            command.CommandText = @"DECLARE @errorCode INT = 0
                                                  DECLARE @errorString NVARCHAR(1024) = N''

                                                  DECLARE @instanceId INT = (SELECT   DISTINCT [instance] 
                                                                             FROM     APP_Application (NOLOCK)
                                                                             WHERE        clientId = @clientId 
                                                                                      AND appTypeId = 106
                                                                                      AND EXISTS( SELECT  * 
                                                                                                  FROM    APP_InstanceProp (NOLOCK)
                                                                                                  WHERE   componentNameId = APP_Application.instance
                                                                                                          AND attrName = 'Virtual Server Instance Type' 
                                                                                                          AND (attrVal = '101' OR attrVal = '103')))

                                                  IF @instanceID IS NOT NULL BEGIN
                                                      UPDATE  APP_InstanceProp SET attrVal = @newName WHERE attrName = 'Virtual Server Host' AND componentNameId = @instanceId
                                                      
                                                      DECLARE @vCloudDefaultGroupID INT = ( SELECT  DISTINCT [attrVal]
                                                                                            FROM    APP_InstanceProp (NOLOCK)
                                                                                            WHERE   componentNameId = @instanceId and attrName = 'Virtual Server vCloud Default Group ID'
                                                                                          )

                                                      IF @vCloudDefaultGroupID IS NOT NULL BEGIN
                                                                UPDATE UMGroupsProp SET attrVal = 'https://' + @newName + '/api/sessions' WHERE componentNameId = @vCloudDefaultGroupID AND attrName = 'External Authentication URL' 
                                                                UPDATE UMGroupsProp SET attrVal = 'https://' + @newName + '/api/session'  WHERE componentNameId = @vCloudDefaultGroupID AND attrName = 'External Token Validation URL' 
                                                      END
                                                  END ELSE BEGIN
                                                      SET @errorCode = 1;
                                                      SET @errorString = N'Host name can be changed for VMWare / vCloud virtual server only'
                                                  END

                                                  SELECT @errorCode   AS [status], @errorString AS [message]";
            command.Parameters.AddWithValue("@clientId", clientId);
            command.Parameters.AddWithValue("@newName", newName);

            // The batch ends with a single SELECT, so the table has one row with status in column
            // 0 and message in column 1.
            var result = this.ExecuteSelect(command);

            if (result.Rows.Count > 0)
            {
                // Column 1 (message) fills errorMessage and column 0 (status) fills errorCode, so
                // a successful rename yields errorCode="0" with an empty message.
                xmlString = String.Format("<CVGui_GenericResp errorMessage=\"{0}\" errorCode=\"{1}\" />", result.Rows[0][1], result.Rows[0][0]);
            }

            return xmlString;
        }

        /// <summary>
        /// Encodes the edit-file request as XML, passes it to AppWebEditPendingFileSet, and returns
        /// the procedure's error code and message as a named tuple.
        /// </summary>
        public (int errorCode, string errString) AppWebEditPendingFileSet(ApiMsg.EdgeWebEditFileInfo req)
        {
            var xmlString = XmlManagedMsg.XMLEncoder.encode(req);
            var cmd = new SqlCommand("AppWebEditPendingFileSet");
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_xmlText", SqlDbType = SqlDbType.Xml, Value = xmlString });
            SqlParameter errCodePara = new SqlParameter { ParameterName = "@o_errCode", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output };
            // Size -1 declares the message output as NVARCHAR(MAX), so a long error text is not
            // cut to a fixed length.
            SqlParameter errMsgPara = new SqlParameter { ParameterName = "@o_errString", SqlDbType = SqlDbType.NVarChar, Direction = ParameterDirection.Output, Size = -1 };
            cmd.Parameters.Add(errCodePara);
            cmd.Parameters.Add(errMsgPara);
            ExecuteStoredProcedure(cmd);

            return ((int)errCodePara.Value, errMsgPara.Value.ToString());
        }

        public (ApiMsg.EdgeWebEditFileInfo, int errorCode, string errString) AppWebEditPendingFileGet(int userId)
        {
            var cmd = new SqlCommand("AppWebEditPendingFileGet");
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            SqlParameter xmlPara = new SqlParameter { ParameterName = "@xmlString", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            SqlParameter errCodePara = new SqlParameter { ParameterName = "@o_errCode", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output };
            SqlParameter errMsgPara = new SqlParameter { ParameterName = "@o_errString", SqlDbType = SqlDbType.NVarChar, Direction = ParameterDirection.Output, Size = -1 };
            cmd.Parameters.Add(xmlPara);
            cmd.Parameters.Add(errCodePara);
            cmd.Parameters.Add(errMsgPara);
            ExecuteStoredProcedure(cmd);

            // ReadXml is given a fresh EdgeWebEditFileInfo as the target, and the as cast yields
            // null if the decoded object has another type.
            var resp = XmlManagedMsg.XMLDecoder.ReadXml(xmlPara.Value.ToString(), new ApiMsg.EdgeWebEditFileInfo()) as ApiMsg.EdgeWebEditFileInfo;

            return (resp, (int)errCodePara.Value, errMsgPara.Value.ToString());
        }

       
        public AppMsg.LapTopClientLstResp GetFLAClientList(AppMsg.LapTopClientListReq req)
        {
            var cmd = new SqlCommand("APPGetFLAClientList");
            var xmlString = XmlManagedMsg.XMLEncoder.encode(req);

            SqlParameter xmlPara = new SqlParameter { ParameterName = "@xmlString", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.InputOutput, Value = xmlString };
            cmd.Parameters.Add(xmlPara);
            this.ExecuteStoredProcedure(cmd);

            // The value read here is what the procedure wrote back, not the request that was sent
            // in.
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlPara.Value.ToString(), new AppMsg.LapTopClientLstResp()) as AppMsg.LapTopClientLstResp;
        }
        public AppMsg.AppGetADClientsResp AppGetADClients(int userId, int apptypeId)
        {
            var cmd = new SqlCommand("AppGetADClients");
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_apptypeId", SqlDbType = SqlDbType.Int, Value = apptypeId });
            SqlParameter xmlPara = new SqlParameter { ParameterName = "@o_xmlData", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(xmlPara);

            this.ExecuteStoredProcedure(cmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(xmlPara.Value.ToString(), new AppMsg.AppGetADClientsResp()) as AppMsg.AppGetADClientsResp;
        }

        public AppMsg.GetAzureADMemberServersResponse AppGetAzureADMemberServers(int userId)
        {
            var cmd = new SqlCommand("AppGetAzureADMemberServers");
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            SqlParameter xmlPara = new SqlParameter { ParameterName = "@o_xmlData", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(xmlPara);

            this.ExecuteStoredProcedure(cmd);

            return XmlManagedMsg.XMLDecoder.ReadXml(xmlPara.Value.ToString(), new AppMsg.GetAzureADMemberServersResponse()) as AppMsg.GetAzureADMemberServersResponse;
        }
        /// <summary>
        /// Loads replication schedules for an application and app group as a task list. Unlike the
        /// output-parameter readers above, this procedure returns its XML as a scalar string.
        /// </summary>
        public TMMsgMsg.GetTaskListResp GetReplicationGroups(int userId, int localeId, int applicationId, int appGroupId, int taskId = 0)
        {
            string sError = string.Empty;

            SqlCommand sqlCommand = new SqlCommand("TM_GetReplicationSchedules");
            // CommandType is set here so ExecuteScalar runs the name as a stored procedure.
            sqlCommand.CommandType = CommandType.StoredProcedure;

            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_localeId", SqlDbType = SqlDbType.Int, Value = localeId });
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_applicationId", SqlDbType = SqlDbType.Int, Value = applicationId });
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_appGroupId", SqlDbType = SqlDbType.Int, Value = appGroupId });
            // taskId defaults to 0 when the caller omits it, and that 0 is sent to the procedure
            // as is.
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_taskId", SqlDbType = SqlDbType.Int, Value = taskId });

            // ReadXml is called without a target object, so the type check below is what ensures a
            // GetTaskListResp comes back.
            object result = XmlManagedMsg.XMLDecoder.ReadXml(this.ExecuteScalar<string>(sqlCommand).ToString(), null);

            // A null result or any other message type is logged and raised as a GenericError
            // CVDBException rather than returned.
            if (null == result || !(result is TMMsgMsg.GetTaskListResp))
            {
                sError = "Invalid response received from DB";
                Logger.Write(Severity.Error, sError, "GetReplicationGroups", 2367);
                throw new CVDBException(CVDBException.DBErrorType.GenericError, sError);
            }

            return (result as TMMsgMsg.GetTaskListResp);
        }

        /// <summary>
        /// Runs AppGetExchangeComplianceArchiverSubclient for a user and returns the single scalar
        /// value through the generic ExecuteScalar, typed as GetSubClientPropertiesResponse.
        /// </summary>
        public AppMsg.GetSubClientPropertiesResponse GetExchangeComplianceArchiverSubclient(int userId)
        {
            SqlCommand command = new SqlCommand("AppGetExchangeComplianceArchiverSubclient");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@userId", userId));
            return this.ExecuteScalar<AppMsg.GetSubClientPropertiesResponse>(command);
        }

        /// <summary>
        /// Fills an existing SubClientEntity for one subclient id from APP_Application joined to
        /// APP_client. Only columns that are not DBNull are copied, so fields for null columns keep
        /// whatever value the caller set.
        /// </summary>
        public void GetSubclientEntityDetails(int subclientId, ref CvEntitiesMsg.SubClientEntity subEntity)
        {
            // The id goes in as a named parameter through the tuple overload of ExecuteSelect. The
            // inner join drops a subclient whose client row is missing, and that case then
            // surfaces as not found.
            DataTable dt = ExecuteSelect(@"SELECT ap.id as subclientId, ap.subclientName, ap.clientId, 
									ac.name as clientName, ap.appTypeId, ap.instance, 
									ap.backupSet FROM APP_Application ap JOIN APP_client ac 
									on ap.clientId = ac.id where ap.id = @subclientId",
                                            ("@subclientId", subclientId));
            // The null-conditional chain treats a null table like an empty one, and both lead to
            // the NotFound exception below.
            if (dt?.Rows?.Count > 0)
            {
                if (dt.Rows[0]["subclientId"] != DBNull.Value)
                {
                    subEntity.subclientId = (int)dt.Rows[0]["subclientId"];
                }
                if (dt.Rows[0]["subclientName"] != DBNull.Value)
                {
                    subEntity.subclientName = (string)dt.Rows[0]["subclientName"];
                }
                if (dt.Rows[0]["clientId"] != DBNull.Value)
                {
                    subEntity.clientId = (int)dt.Rows[0]["clientId"];
                }
                if (dt.Rows[0]["clientName"] != DBNull.Value)
                {
                    subEntity.clientName = (string)dt.Rows[0]["clientName"];
                }
                if (dt.Rows[0]["appTypeId"] != DBNull.Value)
                {
                    // The appTypeId column is stored in the entity's applicationId field.
                    subEntity.applicationId = (int)dt.Rows[0]["appTypeId"];
                }
                // Column and field names differ here: backupSet maps to backupsetId, and instance
                // maps to instanceId.
                if (dt.Rows[0]["backupSet"] != DBNull.Value)
                {
                    subEntity.backupsetId = (int)dt.Rows[0]["backupSet"];
                }
                if (dt.Rows[0]["instance"] != DBNull.Value)
                {
                    subEntity.instanceId = (int)dt.Rows[0]["instance"];
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, "Not able to fetch the details of the subclient entity");
            }
        }

        /// <summary>
        /// Returns the distinct names of the groups a user belongs to. When the user has no group
        /// rows, the result is null rather than an empty list.
        /// </summary>
        public List<String> GetUserGroupsOfUser(int userId)
        {
            List<string> list = null;

            // userId is an int, so formatting it into the SQL text yields a plain numeric literal.
            string sCmd = string.Format(@"SELECT DISTINCT UMGroups.Name groupName FROM UMGroups WITH (NOLOCK) 
                                        INNER JOIN UMUserGroup WITH (NOLOCK) ON UMGroups.id = UMUserGroup.groupId 
                                        WHERE UMUserGroup.userId = {0}", userId);
            var data = ExecuteSelect(sCmd);
            if (data.Rows.Count > 0)
            {
                list = new List<string>();
                // Names are added in whatever order the query returns them, since no ORDER BY is
                // given.
                foreach (DataRow row in data.Rows)
                    list.Add(row["groupName"].ToString());
            }

            return list;
        }
        /// <summary>
        /// Finds clients whose installed packages satisfy at least one of several package sets.
        /// Every id in an inner collection must be installed (AND), and matching any one inner
        /// collection is enough (OR).
        /// </summary>
        public ICollection<int> ClientsWithInstalledPackages(ICollection<ICollection<int>> packages)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            // A null or empty outer collection leaves the builder empty. The query then has no
            // WHERE and returns every client present in simInstalledPackages.
            if (null != packages)
            {
                foreach (var package in packages)
                {
                    // An OR goes before every group except the first, using the builder length as
                    // the first-group test.
                    if (sb.Length > 0)
                    {
                        sb.Append(" OR ");
                    }

                    sb.Append("(");
                    if (null != package && package.Count > 0)
                    {
                        bool blFirstPack = true;
                        foreach (var pack in package)
                        {
                            if (!blFirstPack)
                            {
                                sb.Append(" AND ");
                            }

                            sb.Append("(");
                            // Each package id becomes an EXISTS test tied to the outer row P. For
                            // packages {{10, 20}, {30}} the filter reads ((EXISTS ...10) AND
                            // (EXISTS ...20)) OR ((EXISTS ...30)).
                            sb.AppendFormat(" EXISTS (SELECT 1 FROM simInstalledPackages WITH(NOLOCK) WHERE ClientId = P.ClientId AND simPackageID = {0})", pack);
                            sb.Append(")");

                            blFirstPack = false;
                        }
                    }
                    sb.Append(")");
                }
            }

            // DISTINCT collapses the one row per installed package into one row per client.
            var queryCmd = "SELECT DISTINCT [clientId] FROM [simInstalledPackages] P WITH(NOLOCK) " + (sb.Length > 0 ? "WHERE " + sb.ToString() : "");
            var idList = new List<int>();
            using (var table = ExecuteSelect(queryCmd))
            {
                // Column 0 holds the clientId and is unboxed directly as int.
                foreach (DataRow row in table.Rows)
                    idList.Add((int)row[0]);
            }

            return idList;
        }


        /// <summary>
        /// Resolves a backup set id to its client, agent type, instance and backup set names and
        /// GUIDs by joining APP_Application to the lookup tables. Returns null when no subclient
        /// row references that backup set.
        /// </summary>
        public CvEntitiesMsg.BackupSetEntity GetBackupsetEntityDetails(int backupsetId)
        {
            CvEntitiesMsg.BackupSetEntity backupsetEntity = null;

            // All joins are inner, so a subclient whose client, iDA type, instance or backup set
            // row is missing is left out.
            string queryCmd = @"SELECT  CL.id  AS ClientId, CL.[name] AS ClientName, CL.[GUID]  AS CLientGUID,
                                         IDA.[type] AS ApplicationId, IDA.[name] AS ApplicationName,
                                         INS.id AS InstanceId, INS.[name] AS InstanceName, INS.[GUID] AS InstanceGUID,                                         
                                         BS.Id  AS BackupsetId, BS.[name]  AS BackupsetName, BS.[GUID] As BackupsetGUID

                                 FROM

                                 APP_Application SC WITH (NOLOCK) INNER JOIN APP_Client        CL  WITH (NOLOCK) ON CL.id  = SC.clientId                                 
                                                                  INNER JOIN APP_iDAType       IDA WITH (NOLOCK) ON IDA.[type]  = SC.appTypeId
                                                                  INNER JOIN APP_InstanceName  INS WITH (NOLOCK) ON INS.id = SC.instance 
                                                                  INNER JOIN APP_BackupSetName BS  WITH (NOLOCK) ON BS.id  = SC.backupSet

                                 WHERE SC.backupSet = @backupsetId";

            using (var table = ExecuteSelect(queryCmd, ("@backupsetId", backupsetId)))
            {
                // Only the first matching row is read, even if several subclients reference the
                // same backup set.
                if (table.Rows.Count > 0)
                {
                    // The entity is created only once a row exists, which is why null is the
                    // not-found result.
                    backupsetEntity = new CvEntitiesMsg.BackupSetEntity();

                    var row = table.Rows[0];
                    if (row["ClientId"] != DBNull.Value)
                    {
                        backupsetEntity.clientId = (int)row["ClientId"];
                    }

                    if (row["ClientName"] != DBNull.Value)
                    {
                        backupsetEntity.clientName = (string)row["ClientName"];
                    }

                    // GUID columns are converted with ToString, so the entity gets their text form
                    // whatever their SQL type is.
                    if (row["ClientGUID"] != DBNull.Value)
                    {
                        backupsetEntity.clientGUID = row["ClientGUID"]?.ToString() ?? string.Empty;
                    }

                    if (row["ApplicationId"] != DBNull.Value)
                    {
                        backupsetEntity.applicationId = (int)row["ApplicationId"];
                    }

                    if (row["ApplicationName"] != DBNull.Value)
                    {
                        backupsetEntity.appName = (string)row["ApplicationName"];
                    }

                    if (row["InstanceId"] != DBNull.Value)
                    {
                        backupsetEntity.instanceId = (int)row["InstanceId"];
                    }

                    if (row["InstanceName"] != DBNull.Value)
                    {
                        backupsetEntity.instanceName = (string)row["InstanceName"];
                    }

                    if (row["InstanceGUID"] != DBNull.Value)
                    {
                        backupsetEntity.instanceGUID = row["InstanceGUID"]?.ToString() ?? string.Empty;
                    }

                    if (row["BackupsetId"] != DBNull.Value)
                    {
                        backupsetEntity.backupsetId = (int)row["BackupsetId"];
                    }

                    if (row["BackupsetName"] != DBNull.Value)
                    {
                        backupsetEntity.backupsetName = (string)row["BackupsetName"];
                    }

                    if (row["BackupsetGUID"] != DBNull.Value)
                    {
                        backupsetEntity.backupsetGUID = row["BackupsetGUID"]?.ToString() ?? string.Empty;
                    }
                }
            }

            return backupsetEntity;
        }

        /// <summary>
        /// Reads the newest service pack record installed on a client. The bool reports whether it
        /// has usable release, SP and transaction values, and clientVersion can be set even when
        /// the result is false.
        /// </summary>
        public bool GetSPVersionInfo(int clientId, out AppMsg.SPVersionInfo clientVersion)
        {
            clientVersion = null;
            bool result = false;

            // SPVersionInfoText is built in SQL. Release 11, SP 28 and transaction 4500 with no
            // hotfix give Release11_SP28_4500, while hotfix 3 gives Release11_SP28_HPK3_4500,
            // because a null or 0 upnumber leaves out the _HPK part.
            string getversion = @"SELECT TOP 1 
		                                v.Release as 'release',
		                                v.spmajor as 'SP', 
		                                s.upnumber as 'hotfix', 
		                                v.transactionid as 'transactionID', 
		                                'Release'+CAST(v.Release AS NVARCHAR(12))+'_SP'+CAST(v.spmajor AS NVARCHAR(12))+ IIF((ISNULL(s.upnumber,0))=0,'','_HPK'+ CAST(s.upnumber AS NVARCHAR(12)))+'_'+CAST(v.transactionid AS NVARCHAR(12)) AS SPVersionInfoText
                                FROM simInstalledPackages s(nolock) INNER JOIN  PatchSPVersion v(nolock) ON s.spversionid=v.id 
                                WHERE clientid=@clientId ORDER BY transactionid DESC, upnumber DESC";
            // The row chosen has the highest transactionid and, among ties, the highest upnumber.
            using (var dataTable = ExecuteSelect(getversion, ("@clientId", clientId)))
            {
                if (dataTable.Rows.Count > 0)
                {
                    DataRow row = dataTable.Rows[0];
                    // Each DBNull column falls back to 0 or an empty string. A 0 for release, SP
                    // or transaction then fails the validation below.
                    clientVersion = new AppMsg.SPVersionInfo
                    {
                        release = (row["release"] != DBNull.Value) ? (int)row["release"] : 0,
                        SP = (row["SP"] != DBNull.Value) ? (int)row["SP"] : 0,
                        hotfix = (row["hotfix"] != DBNull.Value) ? (int)row["hotfix"] : 0,
                        transactionID = (row["transactionID"] != DBNull.Value) ? (int)row["transactionID"] : 0,
                        SPVersionInfoText = (row["SPVersionInfoText"] != DBNull.Value) ? (string)row["SPVersionInfoText"] : ""
                    };

                    //release SP transactionID required to pick latest version , so validate that there is a proper version
                    result = ((clientVersion.release > 0) && (clientVersion.SP > 0) && (clientVersion.transactionID > 0));
                }
            }
            // This log line is written whether or not a version was found, with an empty text when
            // none was.
            Logger.Write(Severity.Info, $"Version of clientId[{clientId}] : [{clientVersion?.SPVersionInfoText ?? ""}]", nameof(GetSPVersionInfo));
            return result;
        }

        public AppMsg.GetClientPropertiesResponse AppGetClientListToInstallPackages(AppMsg.GetClientPropertiesRequest req)
        {
            SqlCommand command = new SqlCommand("AppGetClientListToInstallPackages");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_xml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.InputOutput, Value = XmlManagedMsg.XMLEncoder.encode(req) });
            return this.ExecuteScalar<AppMsg.GetClientPropertiesResponse>(command);
        }

        /// <summary>
        /// Passes the encoded agents-list request as an input-only XML parameter to
        /// simGetAgentsList and returns the scalar result, typed as GetAgentsListRes.
        /// </summary>
        public AppMsg.GetAgentsListRes GetAgentsList(AppMsg.GetAgentsListReq req)
        {
            SqlCommand cmd = new SqlCommand("simGetAgentsList");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Input, Value = XmlManagedMsg.XMLEncoder.encode(req) });
            return ExecuteScalar<AppMsg.GetAgentsListRes>(cmd);
        }

        /// <summary>
        /// Looks up the app type for a package on a given client. It reads the client's operating
        /// system id and passes it, with the package id, to simGetAppTypeLicTypeByPackageId.
        /// </summary>
        public int GetAppTypeByPackageId(int clientId, int packageId)
        {
            // 1 is returned when the table is null or has no rows.
            Int32 appType = 1;

            // Both statements run as one batch, so @simos, set from app_client, is available to
            // the EXEC that follows.
            string queryString = @"DECLARE @simos Int
                            SET @simos = (select simOperatingSystemId from app_client nolock where id = @clientId)
                            EXEC simGetAppTypeLicTypeByPackageId @packageId, @simos, 0,0";


            DataTable dt = ExecuteSelect(queryString,
                                ("@clientId", clientId),
                                ("@packageId", packageId));
            if (dt?.Rows?.Count > 0)
            {
                // Only the first column of the first row is used, unboxed as Int32.
                appType = (Int32)(dt.Rows[0][0]);
            }

            return appType;
        }


        #region AnomalyDetection

        /// <summary>
        /// GetAnomalyClientList fetches the anomaly client summary list
        /// </summary>
        public ApiMsg.AnomalyClientList GetAnomalyClientList(ApiMsg.AnomalyClientListReq req)
        {
            // The encoded request is kept so it can appear in the log lines below.
            var xmlText = XmlManagedMsg.XMLEncoder.encode(req);
            var cmd = new SqlCommand("GetAnomalyClientSummaryList");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_xml", SqlDbType = SqlDbType.Xml, Value = xmlText });


            // ExecuteScalar returns the summary typed as AnomalyClientList. A null result is
            // handled in the else branch.
            var response = this.ExecuteScalar<ApiMsg.AnomalyClientList>(cmd);

            if (response != null)
            {
                var respText = XmlManagedMsg.XMLEncoder.encode(response);
                Logger.Write(Severity.Info, $"GetAnomalyClientSummaryList for xml req [{xmlText}] returned response [{respText}]", nameof(GetAnomalyClientList));
                // A missing ErrorResponse also counts as an error here, because its lifted null
                // errorCode compares unequal to 0. In either case the response is still returned
                // to the caller.
                if (response?.ErrorResponse?.errorCode != 0)
                {
                    string warnMsg = $"Error in GetAnomalyClientSummaryList for getting vm policy list for req [{xmlText}]";
                    Logger.Write(Severity.Error, warnMsg, nameof(GetAnomalyClientList));
                }
            }
            else
            {
                // On a null result the caller still gets an object, with errorCode 1 and a message
                // naming the requesting userId.
                response = new ApiMsg.AnomalyClientList();
                response.ErrorResponse = new ApiMsg.GenericResp();
                response.ErrorResponse.errorCode = 1;
                response.ErrorResponse.errorMessage = string.Format("Error in getting file anomaly client list for userId [{0}]", req.userId);

                Logger.Write(Severity.Error, $"GetAnomalyClientSummaryList for xml req [{xmlText}] returned Null response", nameof(GetAnomalyClientList));
            }

            return response;
        }

        #endregion
    }
}
