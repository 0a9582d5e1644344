/*
 * Reads and writes CommServe database records for Office 365 clients, MongoDB connection status
 * and plan-related entities: schedules, storage copies, storage policies, plan rules and
 * association flags. Most methods take one of two paths. Some build a stored-procedure SqlCommand
 * and XML-encode the request object into an Xml parameter. Others run a parameterized inline query
 * through the inherited ExecuteSelect, ExecuteScalar or ExecuteCommand helpers. Several methods
 * that take a request first overwrite its processinginstructioninfo, so the caller's object is
 * changed. The plan-rule methods run ExecuteStoredProcedure and read their output or input-output
 * parameters only after that call returns, so the parameter objects are kept in locals.
 */
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using IdaMsg;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase
                                   , ICVAlertDbContext
                                   , IAppFolderConfigDbContext
                                   , ICVArchiverDbContext
                                   , IBrowseDBContext
                                   , ICVClientDbContext
                                   , ICVCloudConnectorDbContext
                                   , ICommServeRESTApiDBContext
                                   , ICVCompanyDbContext
                                   , IDiscussionDbContext
                                   , IDistributedStorageDbContext
                                   , IDistributedSystemDbContext
                                   , IDM2DbContext
                                   , IEmailTemplateDbContext
                                   , IExchangeDbContext
                                   , IFirewallDbContext
                                   , ICVIDAEntityDbContext
                                   , ICViDASqlDBContext
                                   , IndexingDbContext
                                   , IIntelliSnapDbContext
                                   , IJobManagerDbContext
                                   , ILaptopClientDbContext
                                   , ILogMonitoringDbContext
                                   , ICVMCCDbContext
                                   , ICVMediaManagementDbContext
                                   , ICVMongoDBContext
                                   , IOffice365DbContext
                                   , ICVEdgePlanDbContext
                                   , ICVRegionDbContext
                                   , ICVReplicationDbContext
                                   , ICVReportsDbContext
                                   , ICVAuthDbContext
                                   , IShareDBContext
                                   , IStorageProvRESTApiDBContext
                                   , ICVTMDataContext
                                   , ICVTaskMgrUtilDBContext
                                   , ICVThirdPartyAppsDbContext
                                   , ICVTMTaskDbContext
                                   , ICVUsersDbContext
                                   , IVirtualizationDbContext
                                   , IWorkflowDbContext
    {
        public bool SetMongoDBConnectionStatus(int clientId, int connStatus)
        {
            // Returns a success flag instead of throwing: any exception from building or running
            // the statement is logged at Error severity and turned into false.
            Logger.Write(Severity.Verbose, String.Format("Preparing to set mongodb connection status in Commserv DB. clientId : [{0}]; status : [{1}]", clientId, connStatus), "SetMongoDBConnectionStatus");
            try
            {
                // The DELETE runs only when an existing 'MongoDB Connection Status' row for the
                // client has modified = 0, while the INSERT always runs. The status is stored as
                // text with attrType 2, and created is the current UTC time from dbo.GetUnixTime.
                // For example, clientId 12 with connStatus 1 leaves a row whose attrVal is '1'.
                string query = @"DECLARE @nowTime INT = dbo.GetUnixTime(GETUTCDATE())
                                       
                                       IF EXISTS(select 1 from App_ClientProp where componentNameId = @clientId and attrName = 'MongoDB Connection Status' and modified = 0)
                                       DELETE FROM App_ClientProp WHERE componentNameId = @clientId and attrName = 'MongoDB Connection Status'

                                       INSERT INTO App_ClientProp (componentNameId, attrName, attrType, attrVal, created, modified, ccpId)
                                       VALUES(@clientId, 'MongoDB Connection Status', 2, @connStatus, @nowTime, 0, 0)";
                // The status is sent as a string because attrVal is written directly from
                // @connStatus; @clientId goes in as an int.
                ExecuteCommand(query, ("@clientId", clientId), ("@connStatus", connStatus.ToString()));
                Logger.Write(Severity.Flow, String.Format("Updated mongodb connection status in Commserv DB. clientId : [{0}]; status : [{1}]", clientId, connStatus), "SetMongoDBConnectionStatus");
                return true;
            }
            catch (Exception ex)
            {                
                Logger.Write(Severity.Error, String.Format("Failed to set mongodb connection status in DB. Exception : [{0}]", ex.ToString()), "SetMongoDBConnectionStatus");
            }

            return false;
        }

        public IdaMsg.GetCloudAppAssociationsResp GetOneDriveUserPolicyAssociation(IdaMsg.GetCloudAppPolicyAssociationReq req)
        {
            return null;
        }

        /// <summary>
        /// Gets the O365 cloud apps V2 pseudo clients.
        /// </summary>
        public IdaMsg.GetOffice365OneDriveV2PseudoClientsResp GetO365CloudAppsPseudoClients()
        {
            IdaMsg.GetOffice365OneDriveV2PseudoClientsReq request = new IdaMsg.GetOffice365OneDriveV2PseudoClientsReq();
            // The stored procedure receives the whole request as XML, so the processing
            // instruction info must be set before XMLEncoder.encode serializes it.
            request.processinginstructioninfo = GetProcessingInstructionInfoObj();
            SqlCommand sqlCommand = new SqlCommand("GetOffice365OneDriveV2PseudoClients")
            {
                CommandType = CommandType.StoredProcedure,
            };

            sqlCommand.Parameters.Add(new SqlParameter("inXmlReq", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });
            // ExecuteScalar<T> runs the procedure and yields the typed response. Nothing here
            // checks for a null or empty result, so any such case is handled inside that helper.
            return ExecuteScalar<IdaMsg.GetOffice365OneDriveV2PseudoClientsResp>(sqlCommand);
        }

        public IdaMsg.GetOneDriveAllUsersResp GetOneDriveV1ClientUsers(IdaMsg.GetOneDriveAllUsersReq request)
        {
            // Overwrites the processinginstructioninfo on the caller's request object before
            // encoding, so the caller sees the new value after the call.
            request.processinginstructioninfo = GetProcessingInstructionInfoObj();
            SqlCommand sqlCommand = new SqlCommand("AppOneDriveAllUsersAssocGetInfo")
            {
                CommandType = CommandType.StoredProcedure,
            };

            // The whole request, including any paging or filter fields it carries, reaches the
            // procedure only through this single i_xmlString parameter.
            sqlCommand.Parameters.Add(new SqlParameter("i_xmlString", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });
            return ExecuteScalar<IdaMsg.GetOneDriveAllUsersResp>(sqlCommand);
        }

        public IdaMsg.GetExchangeCloudAppUserResponse GetOffice365User(IdaMsg.GetExchangeCloudAppUserRequest request)
        {
            // Same pattern as the other request-based calls: stamp the request, encode it as
            // i_xmlString, and let ExecuteScalar<T> produce the typed response.
            request.processinginstructioninfo = GetProcessingInstructionInfoObj();

            SqlCommand sqlCommand = new SqlCommand("AppExchangeCloudAppUserGetInfo")
            {
                CommandType = CommandType.StoredProcedure
            };

            sqlCommand.Parameters.Add(new SqlParameter("i_xmlString", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });
            return ExecuteScalar<IdaMsg.GetExchangeCloudAppUserResponse>(sqlCommand);
        }

        public OneDriveInstance UpdateOneDriveV1AzureProperties(UpdateInstancePropertiesRequest request)
        {
            // The request is stamped and encoded before the update runs, and the updated
            // OneDriveInstance comes back from the same command through ExecuteScalar<T>.
            request.processinginstructioninfo = GetProcessingInstructionInfoObj();
            SqlCommand sqlCommand = new SqlCommand("AppUpdateOneDriveV1AzureProperties")
            {
                CommandType = CommandType.StoredProcedure,
            };

            sqlCommand.Parameters.Add(new SqlParameter("i_xmlString", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });
            return ExecuteScalar<OneDriveInstance>(sqlCommand);
        }

        public GetO365MemberServersResponse GetO365MemberServers(int userId, int cloudType)
        {
            // Takes plain ints rather than a request object, so no processing instruction info is
            // attached to this call.
            SqlCommand sqlCommand = new SqlCommand("GetOffice365MemberServers")
            {
                CommandType = CommandType.StoredProcedure,
            };

            sqlCommand.Parameters.Add(new SqlParameter("userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_cloudType", SqlDbType.Int) { Value = cloudType, Direction = ParameterDirection.Input });
            // An Xml output parameter is declared for the procedure's signature. The method's
            // result still comes from ExecuteScalar<T>, not from reading this parameter directly.
            sqlCommand.Parameters.Add(new SqlParameter("@xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output });

            return this.ExecuteScalar<GetO365MemberServersResponse>(sqlCommand);
        }

        public OneDriveInstance GetOneDriveAzureProperties(int ClientId)
        {
            SqlCommand sqlCommand = new SqlCommand("AppGetOneDriveAzureProperties")
            {
                CommandType = CommandType.StoredProcedure,
            };

            // Looks up by client id alone, with no user id, so no per-user filter is passed to the
            // procedure.
            sqlCommand.Parameters.Add(new SqlParameter("i_clientId", SqlDbType.Int) { Value = ClientId, Direction = ParameterDirection.Input });
            return this.ExecuteScalar<OneDriveInstance>(sqlCommand);
        }

        /// <summary>
        /// Gets the office 365 pseudo clients.
        /// </summary>
        /// <param name="request">The request.</param>
        public Office365PseudoClientsResp GetOffice365PseudoClients(GetOffice365PseudoClientsReq request)
        {
            // The request is stamped and encoded into inOutXmlReq, declared here as input only,
            // and the typed response comes from ExecuteScalar<T>.
            request.processinginstructioninfo = GetProcessingInstructionInfoObj();
            SqlCommand sqlCommand = new SqlCommand("GetOffice365PseudoClients")
            {
                CommandType = CommandType.StoredProcedure,
            };

            sqlCommand.Parameters.Add(new SqlParameter("inOutXmlReq", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });
            return ExecuteScalar<Office365PseudoClientsResp>(sqlCommand);
        }
        public Office365ConnectionProperties GetOffice365ConnectionProperties(int clientId, int userId)
        {
            SqlCommand sqlCommand = new SqlCommand("AppGetOffice365ConnectionProperties")
            {
                CommandType = CommandType.StoredProcedure,
            };

            // Both the client id and the requesting user id are passed, so the procedure can scope
            // the returned connection properties to that user.
            sqlCommand.Parameters.Add(new SqlParameter("i_clientId", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });

            return this.ExecuteScalar<Office365ConnectionProperties>(sqlCommand);
        }

        public Office365ClientInfoResp GetOffice365ClientInfo(int backupsetId, int userId)
        {
            SqlCommand sqlCommand = new SqlCommand("AppGetOffice365ClientInfo")
            {
                CommandType = CommandType.StoredProcedure,
            };

            // Keyed by backup set rather than client. The @o_xmlString output is declared for the
            // procedure, and the response object is produced by ExecuteScalar<T>.
            sqlCommand.Parameters.Add(new SqlParameter("i_backupSetId", SqlDbType.Int) { Value = backupsetId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@o_xmlString", SqlDbType.Xml) { Direction = ParameterDirection.Output });

            return this.ExecuteScalar<Office365ClientInfoResp>(sqlCommand);
        }

        /// <summary>
        /// Gets the office-365 client overview
        /// </summary>
        public Office365ClientOverviewResp GetOffice365Overview(int backupsetId, int userId, int mode)
        {
            SqlCommand sqlCommand = new SqlCommand("AppOffice365ClientOverview")
            {
                CommandType = CommandType.StoredProcedure,
            };

            // i_mode is passed through unchanged to AppOffice365ClientOverview; this method gives
            // its values no meaning of its own.
            sqlCommand.Parameters.Add(new SqlParameter("i_backupsetId", SqlDbType.Int) { Value = backupsetId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("i_mode", SqlDbType.Int) { Value = mode, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@o_xmlString", SqlDbType.Xml) { Direction = ParameterDirection.Output });

            return this.ExecuteScalar<Office365ClientOverviewResp>(sqlCommand);
        }

        public Office365PseudoClientsResp GetSharePointOnPremClients(GetOffice365PseudoClientsReq request)
        {
            // Reuses the Office 365 pseudo-client request and response types, but calls a
            // different procedure and declares the XML parameter InputOutput.
            request.processinginstructioninfo = GetProcessingInstructionInfoObj();
            SqlCommand sqlCommand = new SqlCommand("AppGetSharePointOnPremClients")
            {
                CommandType = CommandType.StoredProcedure,
            };

            sqlCommand.Parameters.Add(new SqlParameter("inOutXml", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.InputOutput });
            return ExecuteScalar<Office365PseudoClientsResp>(sqlCommand);
        }

        /// <summary>
        /// Gets the backup set count of an Office 365 Client in the commserve.
        /// </summary>
        /// <param name="clientId">the client id</param>        
        public bool GetOffice365BackupsetCount(int clientId, out string propertyValue)
        {
            // Returns true when a row comes back and puts the count in propertyValue as text.
            // COUNT yields one row even when no rows match, so an unknown client gives true and
            // "0". For example, rows with backupSet 5, 5 and 7 give "2".
            bool result = default;
            propertyValue = null;

            var query = "SELECT COUNT (DISTINCT backupSet) FROM APP_Application (NOLOCK) WHERE clientId = @clientId";            
            var dtBackupSetCount = this.ExecuteSelect(query, ("@clientId", clientId));
            // The null-conditional chain turns a null table or null Rows into false, leaving
            // propertyValue null.
            if (dtBackupSetCount?.Rows?.Count > 0)
            {                    
                propertyValue = dtBackupSetCount.Rows[0][0].ToString();                
                result = true;
            }            
            return result;
        }

        public IReadOnlyList<int> EnumerateSchedulesForDataCopy(int planId, int copyId)
        {
            var result = new List<int>(10);
            // Gathers schedule task ids from two kinds of association. The first are tasks tied
            // directly to the copy. The second are tasks tied to the copy's storage policy with
            // copyId = 0, meaning they cover the whole policy. Rows with exclude set are skipped,
            // and UNION removes a task id found by both halves.
            var selectQuery = @"SELECT  AE.taskId 
                         FROM    TM_AssocEntity AE WITH(NOLOCK) INNER JOIN archGroupCopy GC WITH(NOLOCK) ON AE.copyId = GC.id AND GC.id = @copyId
						 WHERE   AE.exclude = 0
                         UNION
                         SELECT  AE.taskId
                         FROM    TM_AssocEntity AE WITH(NOLOCK) INNER JOIN archGroupCopy GC WITH(NOLOCK) ON AE.policyId = GC.archGroupId AND AE.copyId = 0 AND GC.id = @copyId
						 WHERE   AE.exclude = 0";
            // Only copyId is sent to the query, so the result depends on the copy alone.
            var dt = ExecuteSelect(selectQuery, ("@copyId", copyId));
            foreach (DataRow row in dt.Rows)
            {
                // Convert.ToInt32 accepts any numeric column type the driver returns for taskId.
                result.Add(Convert.ToInt32(row[0]));
            }
            // The list is returned as a read-only wrapper, so callers cannot add to or remove from
            // it.
            return result.AsReadOnly();
        }

        #region QS - Backup wizard REST APIs

        /// <summary>
        /// Gets the id of the plan that uses the given storage policy.
        /// </summary>
        /// <param name="storagePolicyId"></param>
        /// <returns>0 if not found</returns>
        public int AppGetPlanForStoragePolicy(int storagePolicyId)
        {
            // Matches plans whose 'Storage policy' or 'Log storage policy' property holds the
            // policy id as text. ISNUMERIC filters out non-numeric values, and ISNULL turns "no
            // plan" into 0. For example, policy 42 matches attrVal '42' but not '042'. TOP 1
            // returns a single plan when several match.
            string queryPlan = @"Select ISNULL((SELECT TOP 1 p.id    FROM      APP_Plan P    INNER JOIN App_PlanProp PP WITH(NOLOCK) ON PP.componentNameId = P.id AND (PP.attrName='Storage policy' OR PP.attrName = 'Log storage policy') 
and ISNUMERIC(attrVal) = 1 and attrVal = cast(@storagePolicyId as varchar(255))) , 0)";
            return this.ExecuteScalar<int>(queryPlan, ("@storagePolicyId", storagePolicyId));
        }
        public uint GetScheduleIdForSubtask(int planId, int subTaskId)
        {
            var query = @"SELECT ST.taskId FROM TM_SubTask ST WITH(NOLOCK) WHERE ST.subTaskId = @subTaskId";
            // Maps a subtask to its parent schedule, the TM_Task id; planId takes no part in the
            // lookup.
            return this.ExecuteScalar<uint>(query, ("@subTaskId", subTaskId));
        }
        public int GetStorageCopyIdByName(int planId, int storagePolicyId, string copyName)
        {
            // The copy name must match exactly, and the name is only unique within one storage
            // policy, so archGroupId is part of the filter. CAST keeps the scalar an int for
            // ExecuteScalar<int>.
            var query = @"SELECT CAST(id AS int) FROM archGroupCopy WITH(NOLOCK) WHERE archGroupId = @storagePolicyId AND name = @copyName";
            return this.ExecuteScalar<int>(query, ("@storagePolicyId", storagePolicyId), ("@copyName", copyName));
        }
        public int GetMediaAgentIdByLibraryId(int planId, int libraryId)
        {
            // Only active library controllers count. ISNULL maps a NULL ClientId on the chosen row
            // to 0.
            var query = "SELECT TOP 1 ISNULL(ClientId, 0) FROM MMLibraryController WITH(NOLOCK) WHERE LibraryId = @libraryId AND LibraryControllerActive <> 0";
            return this.ExecuteScalar<int>(query, ("@libraryId", libraryId));
        }
        public IReadOnlyList<GenericEntity> GetTaskAssociations(int planId, uint taskId)
        {
            var result = new List<GenericEntity>();
            var query = @"SELECT * FROM TM_AssocEntity WITH(NOLOCK) WHERE taskId = @taskId";
            // The direct casts expect each column to hold exactly the CLR type named (workflowId
            // an int, logMonitoringPolicyId a bigint); a NULL throws InvalidCastException for the
            // whole call.
            foreach (DataRow row in ExecuteSelect(query, ("@taskId", (int)taskId)).Rows)
            {
                // Several column names differ from the entity properties: apptypeId fills
                // applicationId, policyId fills storagePolicyId, srmReportType fills
                // srmTemplateId, and logMonitoringPolicyId fills policyId.
                result.Add(new GenericEntity
                {
                    applicationId = (int)row["apptypeId"],
                    backupsetId = (int)row["backupsetId"],
                    clientGroupId = (int)row["clientGroupId"],
                    copyId = (int)row["copyId"],
                    instanceId = (int)row["instanceId"],
                    mediaAgentId = (int)row["MediaAgentId"],
                    storagePolicyId = (int)row["policyId"],
                    srmReportSet = (int)row["srmReportSet"],
                    srmTemplateId = (int)row["srmReportType"],
                    subclientId = (int)row["subclientId"],
                    workflowId = (uint)(int)row["workflowId"],
                    sidbStoreId = (int)row["sidbStoreId"],
                    libraryId = (int)row["libraryId"],
                    policyId = (ulong)(long)row["logMonitoringPolicyId"],
                });
            }
            return result.AsReadOnly();
        }
        public StoragePolicyEntity StoragePolicyLookup(int planId, int libraryId = 0, long retention = 0)
        {
            // Returns null when nothing matches or when the first column is not an integer, so
            // callers must check before use.
            StoragePolicyEntity result = null;
            // Finds a non-type-2 storage policy through its default copy, following the chain of
            // data path, drive pool, master pool and library. A libraryId or retention of 0
            // disables that filter. For example, (0, 30) finds any policy whose default copy keeps
            // data 30 days, on any library.
            var query = @"SELECT TOP 1 
                                SP.id AS storagePolicyId, 
                                SP.name AS storagePolicyName 

                        FROM    archGroup SP WITH(NOLOCK) INNER JOIN archAgingRule AR  WITH(NOLOCK) ON AR.copyId        = SP.defaultCopy
                                                          INNER JOIN archGroupCopy GC  WITH(NOLOCK) ON GC.id            = SP.defaultCopy
                                                          INNER JOIN MMDataPath    DP  WITH(NOLOCK) ON DP.CopyId        = SP.defaultCopy
                                                          INNER JOIN MMDrivePool   DRP WITH(NOLOCK) ON DRP.DrivePoolId  = DP.DrivePoolId
                                                          INNER JOIN MMMasterPool  MP  WITH(NOLOCK) ON MP.MasterPoolId  = DRP.MasterPoolId
                                                          INNER JOIN MMLibrary      L  WITH(NOLOCK) ON L.LibraryId      = MP.LibraryId
                        WHERE       SP.type <> 2
                                AND ((L.LibraryId = @libraryId) OR (@libraryId = 0))
                                AND ((AR.retentionDays = @retention) OR (@retention = 0))";
            // retention is sent as a long and compared against archAgingRule.retentionDays.
            var dtResult = ExecuteSelect(query, ("@libraryId", libraryId), ("@retention", retention));
            if (dtResult != null &&
                dtResult.Rows?.Count > 0 &&
                int.TryParse(dtResult.Rows[0][0].ToString(), out int storagePolilcyId))
            {
                // Only the first row is used, since the query itself asks for TOP 1.
                result = new StoragePolicyEntity
                {
                    storagePolicyId = storagePolilcyId,
                    storagePolicyName = dtResult.Rows[0][1].ToString(),
                };
            }
            return result;
        }
        public bool SetPlanAssociationFlag(int planId, PlanEntities entity, int entityId, bool set)
        {
            var result = false;
            // 536870912 is 2^29. Setting ORs bit 29 into the flags column, and clearing ANDs with
            // its complement, so all other bits are left as they were.
            var flag = set ? "|= 536870912" : "&= ~536870912";
            // Picks the table, flag column and key column for each entity type. SCHEDULE and
            // DATA_BACKUP both update TM_Task. Six rule and policy types share
            // APP_ConfigurationPolicy. User groups use groupFlags. Only these fixed SQL fragments
            // are interpolated, and entityId is always bound as a parameter.
            var query = entity switch
            {
                PlanEntities.CLIENTGROUP => $"UPDATE APP_ClientGroup         SET flag        {flag} WHERE id = @entityId",
                PlanEntities.STORAGEPOLICY => $"UPDATE archGroup               SET flags       {flag} WHERE id = @entityId",
                PlanEntities.COPY => $"UPDATE archGroupCopy           SET flags       {flag} WHERE id = @entityId",
                PlanEntities.SCHEDULE => $"UPDATE TM_Task                 SET flags       {flag} WHERE taskId = @entityId",
                PlanEntities.DATA_BACKUP => $"UPDATE TM_Task                 SET flags       {flag} WHERE taskId = @entityId",
                PlanEntities.APP_MGMT_RULE => $"UPDATE APP_ConfigurationPolicy SET flags       {flag} WHERE policyId = @entityId",
                PlanEntities.SCHEDULING_RULE => $"UPDATE APP_ConfigurationPolicy SET flags       {flag} WHERE policyId = @entityId",
                PlanEntities.ALERT_RULE => $"UPDATE APP_ConfigurationPolicy SET flags       {flag} WHERE policyId = @entityId",
                PlanEntities.LOG_MONITORING => $"UPDATE APP_ConfigurationPolicy SET flags       {flag} WHERE policyId = @entityId",
                PlanEntities.SECURITY => $"UPDATE APP_ConfigurationPolicy SET flags       {flag} WHERE policyId = @entityId",
                PlanEntities.USERS_AND_USERGROUPS => $"UPDATE APP_ConfigurationPolicy SET flags       {flag} WHERE policyId = @entityId",
                PlanEntities.SECURITYASSOCIATION => $"UPDATE UMRoles                 SET flags       {flag} WHERE id = @entityId",
                PlanEntities.USERGROUP => $"UPDATE UMGroups                SET groupFlags  {flag} WHERE id = @entityId",
                PlanEntities.USER => $"UPDATE UMUsers                 SET flags       {flag} WHERE id = @entityId",
                _ => null,
            };
            // The assignment inside the condition sets result to whether a statement exists. true
            // means the UPDATE was sent, not that a row with that id was found.
            if (result = !string.IsNullOrEmpty(query))
            {
                this.ExecuteCommand(query, ("@entityId", entityId));
            }
            return result;
        }
        public string GetClientJobResultDir(int jobId, int clientId)
        {
            // 54 is binary 110110, so a client is returned only when none of the bits with values
            // 2, 4, 16 and 32 are set in its status.
            var query = $@"SELECT jobResultDir FROM APP_Client WHERE id = @clientId AND (status & {54}) = 0";
            // The parameter name has no @ prefix, unlike the @clientId in the query text.
            return this.ExecuteScalar<string>(query, ("clientId", clientId));
        }
        public int DeletePlanEntityRules(PlanEntityRulesInfoResp request, int planId, int userId, int localeId, out string errorString)
        {
            // The procedure reports failure through the @o_errorCode and @o_errorString output
            // parameters rather than an exception, and both are read only after
            // ExecuteStoredProcedure returns.
            SqlCommand sqlCommand = new SqlCommand("AppPlanEntityRulesDeleteV2");
            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@planId", SqlDbType.Int) { Value = planId, Direction = ParameterDirection.Input });
            // The rule list to delete travels as the XML-encoded PlanEntityRulesInfoResp,
            // alongside the plan id and the caller's user and locale.
            sqlCommand.Parameters.Add(new SqlParameter("@xmlData", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.Input });

            SqlParameter outputErrorCode = new SqlParameter("@o_errorCode", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputErrorCode);

            // The error text output is limited to 1024 characters by the declared size.
            SqlParameter outputErrorString = new SqlParameter("@o_errorString", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputErrorString);

            this.ExecuteStoredProcedure(sqlCommand);
            // The code is parsed from its string form. If the procedure leaves the string output
            // NULL, DBNull.ToString() gives an empty errorString.
            var error = CVWebUtil.ConvertToType<int>(outputErrorCode.Value.ToString());
            errorString = outputErrorString.Value.ToString();
            return error;
        }
        public PlanEntityRulesInfoResp GetPlanEntityRules(int planId, int userId, int localeId)
        {
            SqlCommand sqlCommand = new SqlCommand("AppPlanEntityRulesGetV2");
            sqlCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            // The plan rules are requested by entity type and id, with the type fixed to PLAN, so
            // planId is always read as a plan id.
            sqlCommand.Parameters.Add(new SqlParameter("@i_entityType", SqlDbType.Int) { Value = Convert.ToInt32(EntityType.PLAN), Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_entityId", SqlDbType.Int) { Value = planId, Direction = ParameterDirection.Input });

            var outputParameter = new SqlParameter("@x_XmlData", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputParameter);

            this.ExecuteStoredProcedure(sqlCommand);
            // The XML output is read into a new PlanEntityRulesInfoResp instance, which
            // XMLDecoder.ReadXml fills and returns.
            return XMLDecoder.ReadXml(outputParameter.Value.ToString(), new PlanEntityRulesInfoResp()) as PlanEntityRulesInfoResp;
        }
        public PlanRulesInfoResp GetPlanStorageRules(int planId, int userId, int localeId, bool getCopyDetails = false)
        {
            SqlCommand sqlCommand = new SqlCommand("PlanRulesGetV2");
            sqlCommand.Parameters.Add(new SqlParameter("@i_UserId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_LocaleId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_entityType", SqlDbType.Int) { Value = Convert.ToInt32(EntityType.PLAN), Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_entityId", SqlDbType.Int) { Value = planId, Direction = ParameterDirection.Input });

            // @x_XmlData is InputOutput. Its input value "15" asks the procedure for copy details,
            // and an empty string is sent otherwise.
            var executeMode = string.Empty;
            if (getCopyDetails)
            {
                executeMode = "15";
            }

            SqlParameter inOutParameter = new SqlParameter("@x_XmlData", SqlDbType.Xml) { Value = executeMode, Direction = ParameterDirection.InputOutput };
            sqlCommand.Parameters.Add(inOutParameter);

            this.ExecuteStoredProcedure(sqlCommand);
            // The DBNull guard applies only when copy details were requested, and in that case it
            // returns an empty PlanRulesInfoResp instead of decoding.
            if (getCopyDetails && (inOutParameter.Value == DBNull.Value)) //Stored Procedure PlanRulesGetV2 may return DBNull
            {
                return new PlanRulesInfoResp();
            }
            return XMLDecoder.ReadXml(inOutParameter.Value.ToString(), new PlanRulesInfoResp()) as PlanRulesInfoResp;
        }
        public StoragePolicyInfoResp GetPlanStorageCopies(int policyId)
        {
            // Wraps the copy details for detail level 15 in a storage element under a
            // StoragePolicyInfoResp root, giving
            // <StoragePolicyInfoResp><storage>…</storage></StoragePolicyInfoResp>, which
            // ExecuteScalar<T> turns into the response type.
            var query = @"SELECT (SELECT dbo.GetStoragePolicyCopyDetails(@storagePolicyId, 15) FOR XML PATH('storage'), TYPE) FOR XML PATH(''), ROOT('StoragePolicyInfoResp')";
            return this.ExecuteScalar<StoragePolicyInfoResp>(query, ("@storagePolicyId", policyId));
        }

        public ProcessingInfoBase CreateUpdatePlanEntityRule(int planId, CreateUpdatePlanEntityRuleReq request, int userId, int localeId)
        {
            SqlCommand sqlCommand = new SqlCommand("AppPlanEntityRuleCreateUpdateV2");

            sqlCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });

            // @inXml is InputOutput, so after the call it holds the XML the procedure writes back,
            // and the method builds its response from that XML rather than from the request.
            SqlParameter inputParameter = new SqlParameter("@inXml", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.InputOutput };
            sqlCommand.Parameters.Add(inputParameter);

            SqlParameter outputParameter = new SqlParameter("@rv_planRuleId", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
            sqlCommand.Parameters.Add(outputParameter);

            // Parameter values, including the rewritten @inXml, are available only after this call
            // returns, so the conversion below must stay after it.
            this.ExecuteStoredProcedure(sqlCommand);

            // The message helper is resolved from the service provider on each call. It turns the
            // returned XML into an object of whatever type the XML describes, and that detected
            // type is discarded.
            var response = this.Provider.GetService<IXMLMessageHelperService>()
                .ConvertToObject(inputParameter.Value.ToString(), out var type, true);
            return response;
        }

        #endregion // QS
    }
}
