/*
 * Data-access methods on the database context for task-manager patterns, run times and subtasks,
 * log-monitoring searches, operation-window checks, plan schedule clients, multi-commcell
 * redirects, SAML and OAuth app lookups, and user SID storage. Most methods build SQL text or a
 * SqlCommand and hand it to the class's shared helpers ExecuteScalar, ExecuteCommand,
 * ExecuteSelect or ExecuteStoredProcedure. Methods that take a CommServDBORMContext run through
 * that context instead, and some of them open its connection themselves when it is not already
 * open. Several methods report failure as 1 and success as 0, while others return null or false
 * and log the error.
 */
using AppMsg;
using CvEntitiesMsg;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase,
        ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext,
        ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext,
        IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext,
        ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext,IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext,
        ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext,
        ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext,
        ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        /// <summary>
        /// Returns true only when the search row exists, has no dashboard, alert or shared-entity
        /// association, and its searchInfo XML has isImplicitSearch set to 1. If any condition
        /// fails, the inner select yields no row and the outer isnull turns that into 0. For
        /// example, searchId 42 with an APP_LMAlertInfo row gives 0, and 0 != 42 gives false.
        /// </summary>
        public bool CheckIfSearchIsImplicitAssociatedtoScheduleOnly(int searchId)
        {
            string sQuery = string.Format(@"select isnull(( select distinct LMUserSearch.searchId
						from LMUserSearch 
						left join LMDashSearchAssoc 
						on LMDashSearchAssoc.searchId = LMUserSearch.searchId 
						left join APP_LMAlertInfo
						on LMUserSearch.searchId = APP_LMAlertInfo.SearchId
						left join App_SharedEntityInfo
						on LMUserSearch.searchId = App_SharedEntityInfo.OriginalEntityId
						where LMUserSearch.searchId = {0} and (LMDashSearchAssoc.searchId is null)
						and (APP_LMAlertInfo.SearchId is null)
						and (App_SharedEntityInfo.OriginalEntityId is null)
						and IsNull(convert(xml,searchInfo).value('(/LogMonitoring_SearchURLInfo/@isImplicitSearch)[1]','int'),0)=1),0)", searchId);

            // The scalar is the matched searchId or the fallback 0, so equality with the input is
            // the test. A searchId of 0 compares equal to the fallback and yields true.
            return this.ExecuteScalar<int>(sQuery) == searchId;
        }
        public void DeleteFromLMUserSearch(int searchId)
        {
            // Deletes only the LMUserSearch row. A missing row is a no-op.
            string sQuery = string.Format(" DELETE FROM LMUserSearch WHERE searchId = {0}", searchId);
            ExecuteCommand(sQuery);
        }

        public void DeleteScheduleAssociationForLMPolicy(int monitoringPolicy)
        {
            // Removes only the 'lm task id' property of the policy and leaves its other
            // APP_MonitoringPolicyProp rows in place.
            string sQuery = string.Format(" DELETE FROM APP_MonitoringPolicyProp WHERE attrName='lm task id' and monitorPolicyId = {0}", monitoringPolicy);
            ExecuteCommand(sQuery);
        }

        public void changeTaskOwner(int oldOwnerId, int newOwnerId)
        {
            // Every task whose ownerId matches the old owner gets both ownerId and runUserId set
            // to the new owner. Tasks are matched on ownerId only, so an existing runUserId is
            // overwritten even if it named someone else.
            string sQuery = string.Format("update TM_Task set ownerId = {0} , runUserId = {1} where ownerId = {2}", newOwnerId, newOwnerId, oldOwnerId);
            ExecuteCommand(sQuery);
        }

        public void MarkCreateTaskReqProcessed(int createTaskReqId)
        {
            string sQuery = string.Format("update TM_CreateTaskRequest set processed = 1 where id = {0}", createTaskReqId);
            ExecuteCommand(sQuery);
        }

        public void MarkPatternDeleted(int patternId, CommServDBORMContext db)
        {
            // Runs through the passed context's ExecuteCommand rather than this context, so the
            // update uses the caller's context.
            string sQuery = string.Format("update TM_Pattern set deleted = 1 where patternId = {0}", patternId);
            db.ExecuteCommand(sQuery);
        }

        public void MarkPatternDeletedForDeletedTask(int patternId, CommServDBORMContext db)
        {
            // Marks the pattern deleted only when no TM_PatternAssoc row for it joins to an
            // existing TM_SubTask. Association rows whose subtask no longer exists do not block
            // it. For example, pattern 7 with one association to a deleted subtask gets deleted =
            // 1, but one association to a live subtask leaves it unchanged.
            string sQuery = string.Format(@"UPDATE P SET P.deleted = 1
									FROM TM_Pattern P
									WHERE P.patternId = {0} AND NOT EXISTS (SELECT 1 FROM TM_PatternAssoc PA
									INNER JOIN TM_SubTask ST ON ST.subtaskId = PA.subtaskId
									WHERE PA.patternId = P.patternId)", patternId);
            db.ExecuteCommand(sQuery);
        }

        public void ClearPatternScheduling(int patternId)
        {
            // Resets only the scheduling column. The pattern row and its run times stay as they
            // are.
            string sQuery = string.Format("update TM_Pattern set scheduling = 0 where patternId = {0}",patternId);
            ExecuteCommand(sQuery);
        }

        public void DeleteUnprocessedRunTimeForPattern(int patternId, CommServDBORMContext db)
        {
            // Both {0} placeholders are filled from the single patternId argument. The existence
            // check reads with NOLOCK and the delete runs only if it finds rows. Rows already
            // marked processed are kept.
            string sQuery = string.Format(@"IF EXISTS(SELECT 1 FROM TM_RunTime(NOLOCK) WHERE patternId = {0} and processed = 0) 
                                BEGIN
                                    DELETE TM_RunTime WHERE patternId = {0} and processed = 0
                                END", patternId);
            db.ExecuteCommand(sQuery);
        }

        public void DeleteAllRunTimesForPattern(int patternId, CommServDBORMContext db)
        {
            // Unlike DeleteUnprocessedRunTimeForPattern, this removes processed and unprocessed
            // run times alike.
            string sQuery = string.Format("delete TM_RunTime where patternId = {0}", patternId);
            db.ExecuteCommand(sQuery);
        }

        public void MarkRunTimeAssocProcssed(int runTimeAssocId)
        {
            // Marks one TM_RunTimeAssoc row processed by its id. An unknown id updates nothing.
            string sQuery = string.Format("update TM_RunTimeAssoc set processed = 1 where runTimeAssocId = {0}", runTimeAssocId);
            ExecuteCommand(sQuery);
        }

        public void MarkRunTimeProcssed(int runTimeId)
        {
            // Marks one TM_RunTime row processed by its id. An unknown id updates nothing.
            string sQuery = string.Format("update TM_RunTime set processed = 1 where runTimeId = {0}", runTimeId);
            ExecuteCommand(sQuery);
        }

        public int GetWorkflowIdForName(string workflowName)
        {
            // The name is sent as a parameter, and a null name is sent as an empty string. The
            // (flags&1) = 0 filter excludes definitions with the lowest flag bit set.
            string sQuery = "SELECT WorkflowId FROM WF_Definition (NOLOCK) where name=@workflowName AND (flags&1) = 0 ";
            return this.ExecuteScalar<int>(sQuery, new (string, object)[] { ("@workflowName", (object)(workflowName ?? string.Empty)) });
        }

        public string GetInstanceNameForId(int instanceId)
        {
            // Looks up the instance name by id and returns the first column of the first row
            // through ExecuteScalar.
            string sQuery = string.Format("SELECT name FROM APP_InstanceName (NOLOCK) where id={0} ", instanceId);
            return this.ExecuteScalar<string>(sQuery);
        }

        public Dictionary<string, string> GetInstanceProperties(int instanceId, List<string> attrNames)
        {
            // Starts with every property of the instance. The IN filter below is appended only
            // when names are given.
            StringBuilder sQuery = new StringBuilder(string.Format("SELECT AttrName, attrVal FROM App_InstanceProp (NOLOCK) WHERE componentnameId = {0} ", instanceId));
            List<(string, object)> queryParams = new List<(string, object)>();

            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            // A null or empty attrNames list leaves the query unfiltered, so all properties of the
            // instance are returned.
            if (attrNames != null && attrNames.Count > 0)
            {
                sQuery.Append(" AND attrName IN (");
                for (int i = 0; i < attrNames.Count; i++)
                {
                    string attrName = attrNames[i];
                    // Each name gets its own numbered parameter. For ["a","b"] the text becomes "
                    // AND attrName IN (@attrName0 , @attrName1) " with two matching parameters.
                    string paramName = "@attrName" + i;
                    sQuery.Append(paramName);
                    queryParams.Add((paramName, (object)(attrName ?? string.Empty)));
                    if (i < (attrNames.Count - 1))
                    {
                        sQuery.Append(" , ");
                    }
                }
                sQuery.Append(") ");
            }
            System.Data.DataTable dataTable = this.ExecuteSelect(sQuery.ToString(), queryParams.ToArray());

            if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    // Rows with an empty AttrName are skipped. When a name repeats, the first row
                    // read wins and later duplicates are ignored, so Add never sees a duplicate
                    // key.
                    if ((row["AttrName"] == null || !string.IsNullOrEmpty((string)row["AttrName"])) && !returnValue.ContainsKey((string)row["AttrName"]))
                    {
                        returnValue.Add((string)row["AttrName"], (string)row["attrVal"]);
                    }
                }
            }

            return returnValue;
        }

        public int GetSyncJobCount()
        {
            // Counts the rows in App_SyncCloudStats whose syncStatus is 1.
            string sQuery = "SELECT COUNT(*) FROM App_SyncCloudStats WHERE syncStatus = 1";
            return this.ExecuteScalar<int>(sQuery.ToString());
        }

        public void clearSubTaskProcessingFlag()
        {
            // Subtracting 33554432 clears that bit only because the WHERE clause limits the update
            // to rows where it is set. Running the update again changes nothing, and the Flags
            // value cannot drop below its other bits. Only subtasks with OperationType 1007 are
            // touched.
            string sQuery = "UPDATE TM_SubTask SET Flags = flags - 33554432 WHERE (flags & 33554432 )>0 AND OperationType = 1007";
            this.ExecuteCommand(sQuery);
        }

        /// <summary>
        /// Returns 0 when the check ran and 1 when no row came back or an exception occurred. The
        /// actual result goes out through isOpAllowed and matchLevel, which keep their incoming
        /// values on failure. The function's second argument is fixed at 2.
        /// </summary>
        public int IsOperationAllowed(int clientId, int appTypeId, int opType, int instanceId, int backupSetId, int subClientId, long schedulePolicyId, int isForJobStart,CommServDBORMContext db,ref int matchLevel,ref bool isOpAllowed)
        {

           int returnValue = 0;

            try
            {
                // Uses the passed context's connection and opens it only if it is not already
                // open, so an open connection is reused.
                DbConnection dbConnection = db.Database.GetDbConnection();
                if (dbConnection.State != ConnectionState.Open)
                {
                    dbConnection.Open();
                }
                using (var command = dbConnection.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT isOperationAllowed, MatchLevel FROM dbo.IsOperationAllowedAndMatchedLevel({0}, 2, {1}, {2}, {3}, {4}, {5}, {6},{7})", opType, clientId, appTypeId, instanceId, backupSetId, subClientId, schedulePolicyId, isForJobStart);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                       // Only the first row is read. A positive isOperationAllowed value maps to
                       // true.
                       if(reader.HasRows) {
                            reader.Read();
                            isOpAllowed = reader.GetInt32(0) > 0;
                            matchLevel = reader.GetInt32(1);
                        }
                       else
                        {
                            string errorMsg = string.Format(string.Format("No data returned from function call. Failed to check operation window for inputs client {0}, Apptype {1},Operation {2}, instance {3}, backupset {4}, subclient {5}, schedulePolicyId {6}, CheckjobStart {7}", clientId, appTypeId, opType, instanceId, backupSetId, subClientId, schedulePolicyId, isForJobStart));
                            Logger.Write(Severity.Error, errorMsg);
                            // An empty result counts as failure even though no exception was
                            // thrown.
                            returnValue = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format(string.Format("Failed to check operation window for inputs client {0}, Apptype {1},Operation {2}, instance {3}, backupset {4}, subclient {5}, schedulePolicyId {6}, CheckjobStart {7}", clientId, appTypeId, opType, instanceId, backupSetId, subClientId, schedulePolicyId, isForJobStart));
                Logger.Write(Severity.Error, errorMsg);
                Logger.Write(Severity.Error, ex);
                // Any exception, including a failure to open the connection, is logged and
                // reported as 1.
                returnValue = 1;
            }
        
             return returnValue;
        }

        public void TM_GetNextBackupInfo(ref string xml)
        {
            // @inputxml is both input and output. The procedure's returned XML replaces the
            // caller's string through the ref parameter.
            SqlCommand cmd = new SqlCommand("TM_GetNextBackupInfo");
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter paramOutput = new SqlParameter("@inputxml", SqlDbType.Xml);
            paramOutput.Value = xml;
            paramOutput.Direction = System.Data.ParameterDirection.InputOutput;
            cmd.Parameters.Add(paramOutput);
            this.ExecuteStoredProcedure(cmd);
            xml = (string)paramOutput.Value;
        }

        public void TMFilterSubclientsByOperationWindowWrapper(ref string xml, int includeDoNotSubmitJobFilter)
        {
            // Same in/out XML exchange as TM_GetNextBackupInfo, plus the extra
            // includeDoNotSubmitJobFilter argument passed through unchanged.
            SqlCommand cmd = new SqlCommand("TMFilterSubclientsByOperationWindowWrapper");
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter paramOutput = new SqlParameter("@inputxml", SqlDbType.Xml);
            paramOutput.Value = xml;
            paramOutput.Direction = System.Data.ParameterDirection.InputOutput;
            cmd.Parameters.Add(paramOutput);
            cmd.Parameters.AddWithValue("includeDoNotSubmitJobFilter", includeDoNotSubmitJobFilter);
            this.ExecuteStoredProcedure(cmd);
            xml = (string)paramOutput.Value;
        }

        public List<GenericEntity> AppPlanGetSchedulePolicyClients(int planId, CommServDBORMContext dBORMContext)
        {
            // Stays null when the procedure returns no rows or an exception is caught. Callers get
            // null, not an empty list, in those cases.
            List<GenericEntity> returnValue = null;
            System.Data.DataTable dataTable = new System.Data.DataTable();

            // An empty string here makes the log read "with  dbContext", while a null context
            // reads "with no dbContext".
            string ifUseContext = dBORMContext != null ? "" : "no";
            Logger.Write(Severity.Flow, $"Sending AppPlanGetSchedulePolicyClients request for planId {planId} with {ifUseContext} dbContext. ");

            try
            {
                if (dBORMContext == null)
                {
                    // Without a context, the procedure is run as EXEC text through this context's
                    // ExecuteSelect, with planId written as a quoted literal.
                    dataTable = ExecuteSelect(String.Format("EXEC dbo.AppPlanGetSchedulePolicyClients '{0}'", planId));
                }

                else
                {
                    // With a context, the procedure is run on that context's connection, which is
                    // opened first if needed, and the reader is loaded into the table.
                    DbConnection dbConnection = dBORMContext.Database.GetDbConnection();
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using (var command = dbConnection.CreateCommand())
                    {
                        command.CommandText = "AppPlanGetSchedulePolicyClients";
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("i_planId", planId));
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            dataTable.Load(reader);
                        }
                    }
                }

                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0)
                {
                    returnValue = new List<GenericEntity>(dataTable.Rows?.Count ?? 0);
                    for (int x = 0; x < (dataTable.Rows?.Count ?? 0); ++x)
                    {
                        // Each row becomes a CLIENT entity carrying only clientId. The (int) cast
                        // expects a non-null integer column, and anything else throws and lands in
                        // the catch.
                        GenericEntity entity = new GenericEntity()
                        {
                            clientId = (int)dataTable.Rows[x]["clientId"],
                            _type_ = EntityType.CLIENT
                        };
                        returnValue.Add(entity);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Checks whether commcell redirect has been enabled on any app.
        /// </summary>
        public int HasCommcellRedirectBeenEnabledOnAnyApp()
        {
            // Returns the stored procedure's scalar result as an int.
            SqlCommand cmd = new SqlCommand("MCC_IsRedirectEnabledOnAnyApp");
            cmd.CommandType = CommandType.StoredProcedure;
            return this.ExecuteScalar<int>(cmd);
        }

        /// <summary>
        /// Returns url of clientsso application in CVAccounts application
        /// </summary>
        public GetWebconsoleUrlListResponse GetCVAccountsSSOconsoleUrlFromDB(string clientName)
        {
            // The client name is passed to the procedure, and the scalar result is requested as a
            // GetWebconsoleUrlListResponse.
            SqlCommand cmd = new SqlCommand("CVAccounts_ssoUrlforClient");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@client", clientName);
            return this.ExecuteScalar<GetWebconsoleUrlListResponse>(cmd);
        }

        /// <summary>
        /// Unlinks the Pelvevel ID from the local user.
        /// </summary>
        public GenericResp unlinkPelvevelId(int commcellId, string localuserGUID, string pelvevelIdGUID)
        {
          
            DataTable dataTable = new DataTable();

            GenericResp response = new GenericResp();
            // errorCode defaults to 1. It is replaced only when the procedure returns exactly one
            // row, in which case the first column is used.
            Int32 returnValue = 1;
            SqlCommand cmd = new SqlCommand("MCC_UnLinkPelvevelId") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@commcellId ", commcellId);
            cmd.Parameters.AddWithValue("@pelvevelUserGuid ", pelvevelIdGUID);
            cmd.Parameters.AddWithValue("@localUserGuid ", localuserGUID);
            dataTable = ExecuteSelect(cmd);
            if (dataTable?.Rows?.Count == 1)
            {
                returnValue = Convert.ToInt32(dataTable.Rows[0][0]);
                Logger.Write(Severity.Verbose, string.Format("output returned [{0}]", returnValue));
            }

            response.errorCode = returnValue;
            return response;
        }
        /// <summary>
        /// 
        /// This method is to deal with a request from Commcell to add an Pelvevel ID Account
        /// 
        /// </summary>
        public bool LinkPelvevelId(ref string outXML, string pelvevelId, int commcellId, string userEntity)
        {
            DataTable dataTable = new DataTable();
            // Returns true on every path that does not throw. outXML keeps its incoming value
            // unless exactly one row comes back, and then it takes the first column.
            SqlCommand cmd = new SqlCommand("MCC_LinkPelvevelIdInCloud");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@pelvevelId ", pelvevelId);
            cmd.Parameters.AddWithValue("@commcellId ", commcellId);
            cmd.Parameters.AddWithValue("@userEntity ", userEntity);
            dataTable = ExecuteSelect(cmd);
            if (dataTable != null)
            {
                if (dataTable.Rows != null && dataTable.Rows.Count == 1)
                {
                    outXML = Convert.ToString(dataTable.Rows[0][0]);
                    Logger.Write(Severity.Verbose, "output returned [" + outXML + "]");
                }
            }
            return true;
        }



        public CCGetApplicationInfoResp GetAllOAuthAppsForLogin(string hostUrl, int appType)
        {
            SqlCommand cmd = new SqlCommand("AppGetOAuthAppForURL");
            // The host URL is sent as NVarChar with Size -1, which maps to nvarchar(max), so long
            // URLs are not truncated.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_hostURL",
                Value = hostUrl,
                SqlDbType = SqlDbType.NVarChar,
                Size = -1
            });
            cmd.Parameters.AddWithValue("@i_appType", appType);
            // The procedure writes its result into this output parameter, which is read after
            // execution.
            SqlParameter param = new SqlParameter("@out_xml", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(param);
            ExecuteStoredProcedure(cmd);

            // The output XML is decoded into a new CCGetApplicationInfoResp. A null output value
            // would throw at ToString.
            return XMLDecoder.ReadXml(((SqlParameter)param).Value.ToString(), new CCGetApplicationInfoResp()) as CCGetApplicationInfoResp;
        }

        public RedirectsForUser GetRedirectListforUser(string userName, int protocol, string webconsoleURL, int appType = 0, bool getDistinctSAMLAppType = false)
        {
            SqlCommand cmd = new SqlCommand("MCC_HandleRedirectsForUser");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@USER", userName);
            cmd.Parameters.AddWithValue("@PROTOCOL", protocol);
            cmd.Parameters.AddWithValue("@AppType", appType);
            cmd.Parameters.AddWithValue("@webconsoleURL", webconsoleURL);
            // isWebRequest is always sent as 1 from this method.
            cmd.Parameters.AddWithValue("@isWebRequest", (int)1);
            cmd.Parameters.AddWithValue("@getDistinctSAMLAppType", getDistinctSAMLAppType);
            // The scalar result is requested as a RedirectsForUser.
            return this.ExecuteScalar<RedirectsForUser>(cmd);
            
        }

        public List<string> GetRedirectListforRouterCommcell()
        {
           
            SqlCommand cmd = new SqlCommand("MCC_GetServiceCommcellForRouterCommcell");
            cmd.CommandType = CommandType.StoredProcedure;
            // The procedure takes no parameters. The second column (index 1) of each returned row
            // is collected as a string.
            DataTable dataTable = ExecuteSelect(cmd);
            List<string> csList = new List<string>();
            foreach (DataRow cs in dataTable.Rows)
            {
                csList.Add(cs[1].ToString());
            }

            return csList;
        }

        public CometIDPCommcellInfo GetServiceCommcellList(int userId)
        {
            // The user id is passed to the procedure, and the scalar result is requested as a
            // CometIDPCommcellInfo.
            SqlCommand cmd = new SqlCommand("MCC_GetServiceCommcellListForUserXML");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@userId", userId);
            return this.ExecuteScalar<CometIDPCommcellInfo>(cmd);
        }

        public RedirectsForUser GetMultiCommcellsForUser(int userId)
        {
            SqlCommand cmd = new SqlCommand("MCC_GetMultiCommcellsForUser");
            // Stays empty unless exactly one row is returned. The empty string is still passed to
            // the decoder below.
            string outXml = string.Empty;
            SqlParameter userIdParam = new SqlParameter()
            {
                ParameterName = "@userId",
                Value = userId,
                SqlDbType = SqlDbType.Int,
                Direction = System.Data.ParameterDirection.Input,
            };
            cmd.Parameters.Add(userIdParam);
            cmd.CommandType = CommandType.StoredProcedure;
            DataTable dataTable = ExecuteSelect(cmd);

            if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count == 1)
            {
                outXml = Convert.ToString(dataTable.Rows[0][0]);
            }
            Logger.Write(Severity.Verbose, "output of MCC_GetMultiCommcellsForUser is : " + outXml);
            return XMLDecoder.ReadXml(outXml, new RedirectsForUser()) as RedirectsForUser;
        }

        public bool isConfiguredAsRouterCS()
        {
            bool returnValue = false;
            // Reads the longVal of the router-commcell property for component 2 using named
            // parameters.
            SqlCommand cmd = new SqlCommand("SELECT longVal from APP_ComponentProp WITH(NOLOCK) where componentType = @componentType and propertyTypeId = @propertyTypeId  and componentId = @componentId");
            cmd.Parameters.AddWithValue("@componentType", RouterCSConstants.CV_COMPONENT_ROUTERCOMMCELL_CS_TYPE);
            cmd.Parameters.AddWithValue("@propertyTypeId", RouterCSConstants.CV_COMPONENT_ROUTERCS);
            cmd.Parameters.AddWithValue("@componentId", 2);

            DataTable dataTable = ExecuteSelect(cmd);
            //The output of above query is the value of RouterCS configured. it can be 1 or 0 based on whether commcell is configured or not. 
            if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count == 1)
            {
                // Only a single row whose value converts to 1 gives true. No row, several rows, or
                // any other value gives false.
                if (Convert.ToInt32(dataTable.Rows[0][0]) == 1)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// operationType defaults to REMOVE when the caller omits it, and errorMessage defaults to
        /// an empty string.
        /// </summary>
        public GenericResp syncUsersonRouterCS(string userXML, string commcellGUID, ListOperationType operationType = ListOperationType.REMOVE, string errorMessage = "")
        {
            SqlCommand cmd = new SqlCommand("sec_SyncUsersFromRemoteCommcell") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@i_usersXml ", userXML);
            cmd.Parameters.AddWithValue("@commcellGUID ", commcellGUID);
            cmd.Parameters.AddWithValue("@operationType ", operationType);
            // set it as one because these user are coming from multiComm
            cmd.Parameters.AddWithValue("@requestType ", 1);
            cmd.Parameters.AddWithValue("@errorMessage ", errorMessage);


            // The scalar result is requested as a GenericResp.
            return this.ExecuteScalar<GenericResp>(cmd);
        }


        public bool IsAutoCreateUserFlagEnabledInSAMLApp(string samlAppKey)
        {
            DataTable dataTable = new DataTable();

            try
            {
                SqlCommand cmd = new SqlCommand("select flags from App_ThirdPartyApp with(nolock) where appKey =@samlAppKey");
                cmd.Parameters.AddWithValue("@samlAppKey", samlAppKey);
                dataTable = ExecuteSelect(cmd);
                // A missing row, several rows or a NULL flags value all fall through to false.
                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count == 1 && dataTable.Rows[0][0] != DBNull.Value)
                {
                    //checking 2nd bit in flags
                    bool isAutoCreateUserFlagEnabled = (Convert.ToInt32(dataTable.Rows[0][0]) & 2) == 2;
                    Logger.Write(Severity.Trace, $"Auto-create user flag status [{isAutoCreateUserFlagEnabled}] in saml app having key- [{samlAppKey}]");
                    return isAutoCreateUserFlagEnabled;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the method returns false, the same answer as a
                // disabled flag.
                Logger.Write(Severity.Error, "Exception: [" + ex.ToString() + "]");
            }
            return false;
        }

        /// <summary>
        /// This function is to check if the IdP authentication rule is enabled in saml app/ global settings.
        /// </summary>
        /// <param name="samlAppKey">app key of the samlAppl;</param>
        /// <returns>true if the redirect rule could be checked, false otherwise</returns>
        public bool CheckRedirectRuleEnabledOnSamlApp(string samlAppKey, string email, string username, out bool isEnabled, out int domainId, out string domainName, string companyNameFromSamlResponse = "")
        {
            // The return value says whether the check ran, and isEnabled carries the answer. All
            // out parameters get defaults here so they are assigned on every path, including the
            // catch.
            bool returnValue = false;
            isEnabled = false;
            // Null email or username becomes an empty string before it is logged and sent to the
            // procedure.
            email = email ?? "";
            username = username ?? "";
            domainName = string.Empty;
            domainId = 0;

            Logger.Write(Severity.Verbose, "received params: login [" + username + "], email [" + email + "], samlAppKey [" + samlAppKey + "], companyNameFromSamlResponse [" + companyNameFromSamlResponse + "]");

            try
            {
                SqlCommand cmd = new SqlCommand("IsSAMLAutoRedirectRuleEnableForUser") { CommandType = CommandType.StoredProcedure};
                cmd.Parameters.AddWithValue("@i_username", username);
                cmd.Parameters.AddWithValue("@i_email", email);
                cmd.Parameters.AddWithValue("@i_appKey", samlAppKey);
                cmd.Parameters.AddWithValue("@i_companyNameFromSamlResponse", companyNameFromSamlResponse);
                SqlParameter returnValueOutParam = cmd.Parameters.Add("@o_isEligible", System.Data.SqlDbType.Int);
                SqlParameter domainIdOutParam = cmd.Parameters.Add("@o_domainId", System.Data.SqlDbType.Int);
                SqlParameter domainNameOutParam = cmd.Parameters.Add("@o_domainName", System.Data.SqlDbType.NVarChar, 512);
                // The chained assignment sets all three parameters to Output in one statement.
                returnValueOutParam.Direction = domainIdOutParam.Direction = domainNameOutParam.Direction = System.Data.ParameterDirection.Output;



                ExecuteStoredProcedure(cmd);

                if (returnValueOutParam != null)
                {
                    // The output value is cast straight to int, so a NULL @o_isEligible throws and
                    // the catch returns false.
                    isEnabled = ((int)returnValueOutParam.Value == 1) ? true : false;
                    string stringBoolValue = isEnabled ? " having " : " NOT having ";
                    Logger.Write(Severity.Trace, "username [" + username + "] having email [" + email + "] is" + stringBoolValue + "redirect rule enabled in saml app [" + samlAppKey + "]");
                    // Domain id and name are read only when the rule is enabled. Otherwise they
                    // keep 0 and an empty string.
                    if (isEnabled)
                    {
                        // A DBNull output keeps the default 0 for domainId.
                        if (domainIdOutParam != null && domainIdOutParam.Value != DBNull.Value)
                        {
                            domainId = (int)domainIdOutParam.Value;
                        }

                        // A DBNull output keeps the default empty string for domainName.
                        if (domainNameOutParam != null && domainNameOutParam.Value != DBNull.Value)
                        {
                            domainName = domainNameOutParam.Value.ToString();
                        }
                        Logger.Write(Severity.Trace, string.Format("Aforementioned user [{0}]/[{1}] is having the redirect rule in domain having domain ID [{2}] and domain Name [{3}] associated in the saml app [{4}]", username, email, domainId, domainName, samlAppKey));

                    }
                    // Reaching this point means the procedure ran, whether or not the rule is
                    // enabled.
                    returnValue = true;
                }
                else
                {
                    Logger.Write(Severity.Error, "Couldn't check Redirection rules. Returning false.");
                    returnValue = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, "Exception: [" + ex.ToString() + "]");
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Saves the AD SID information of a user.
        /// </summary>
        /// <returns>0 on success, error code otherwise</returns>
        public int ConfigureUserSID(int userId, string sID)
        {
            // Starts at 1, so a blank SID, a result without exactly one row, or an exception all
            // report failure.
            int returnValue = 1;
            DataTable dataTable = new DataTable();
            string sqlQuery = "AppConfigureUserSID";

            Logger.Write(Severity.Trace, string.Format("Received params:userID[{0}], SID : [{1}]", userId, sID));

            // A null, empty or whitespace SID returns 1 without calling the database.
            if (string.IsNullOrWhiteSpace(sID))
            {
                return returnValue;
            }

            try
            {
                //Decode XML before saving into Database
                ADSIDInfo sidInfo = new ADSIDInfo();
                // The XML is decoded first, so a decode exception goes to the catch before the
                // procedure runs. The original sID string, not the decoded object, is what gets
                // saved.
                XMLDecoder.ReadXml(sID, sidInfo);

                SqlCommand cmd = new SqlCommand(sqlQuery) { CommandType = CommandType.StoredProcedure };
                cmd.Parameters.AddWithValue("@userId", userId);
                cmd.Parameters.AddWithValue("@ADSIDInfo", sID);
                dataTable = ExecuteSelect(cmd);
                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count == 1)
                {
                    // The procedure's errorCode column from its single row becomes the result,
                    // where 0 means success.
                    returnValue = Convert.ToInt32(dataTable.Rows[0]["errorCode"]);
                }
                if (returnValue != 0)
                {
                    Logger.Write(Severity.Error, "Something went wrong in configuring umusersprop property 'User SID'");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the user id and reported as 1.
                Logger.Write(Severity.Error, string.Format("AppConfigureSID failed for userID: [{0}],Exception: {1}", userId, ex.ToString()));
                returnValue = 1;
            }
            return returnValue;
        }
    }
}
