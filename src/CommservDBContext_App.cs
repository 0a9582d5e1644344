/*
 * Adds to the partial database context a set of data-access methods for replication groups, their
 * block-level pairs, plans and credentials, plus a few report-profile and user-role lookups. The
 * methods follow two patterns. In the first, a parameterized inline query runs through
 * ExecuteSelect, and only the first row's cells are read, with DBNull checks and a fallback of 0,
 * -1 or null. In the second, a stored procedure runs through ExecuteScalar to get a typed
 * response, or through ExecuteStoredProcedure when results come back in output parameters. Output
 * XML is turned into message objects with XMLDecoder.Unserialize, and several methods try a
 * success type first and fall back to a generic error type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using XmlManagedMsg;
using System.Text;
using System.Net.Mail;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        /// <summary>
        /// Returns the plan id stored as the 'Associated Plan' property of a replication group, or
        /// 0 when there is no such row or its value is NULL. The CONVERT to INT is done in SQL, so
        /// the cell arrives as an int and the unboxing cast below matches it.
        /// </summary>
        public int getReplicationGroupPlan(int repGroupId)
        {            
            int planId = 0;

            string cmd = @"SELECT CONVERT(INT,attrVal) FROM App_ReplicationGroupProp WITH(NOLOCK) WHERE componentNameId = @repGroupId AND attrName = 'Associated Plan' ";

            var param = new (string, object)[]
            {
                ("@repGroupId", repGroupId)
            };

            DataTable table = ExecuteSelect(cmd, param);
            // The ?. chain makes a null table or null Rows compare as false against 0, so such a
            // result takes the else branch and is logged the same way as an empty result.
            if (table?.Rows?.Count > 0)
            {
                // Only the first row is read, and the query has no ORDER BY, so if the property
                // exists more than once, the row order from SQL Server decides which one is used.
                object _planId = table.Rows[0][0];
                if (_planId != DBNull.Value)
                {
                    planId = (int)_planId;
                }
            }
            else
            {
                // Logged at Verbose only, and the method still returns 0, so callers cannot tell a
                // missing row from a NULL value.
                Logger.Write(Severity.Verbose, "db call to get plan associated to replication group retrieved no data");
            }

            return planId;
        }
        
        /// <summary>
        /// Returns the backupSet of an APP_Application row for the client with appTypeId 106, or 0
        /// when nothing matches or the column is NULL. DISTINCT TOP 1 without ORDER BY yields one
        /// of the distinct values when the client has several.
        /// </summary>
        public int getBackupset(int clientId)
        {
            string cmd = @"SELECT DISTINCT TOP 1 backupSet FROM APP_Application WITH(NOLOCK) WHERE appTypeId = 106 AND clientId = @clientId";
            
            int instId = 0;

            var param = new (string, object)[]
            {
                ("@clientId" , clientId),
            };

            DataTable table = ExecuteSelect(cmd, param);
            if (table?.Rows?.Count > 0)
            {
                if (table.Rows[0]["backupSet"] != DBNull.Value)
                {
                    instId = (int)table.Rows[0]["backupSet"];
                }

                // This log runs on every row hit, so it also reports Value [0] when the column was
                // NULL.
                Logger.Write(Severity.Verbose, $"db call instanceId for server [{clientId}] retrieved : Value [{instId}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call instanceId for server [{clientId}] retrieved no data");
            }

            return instId;
        }

        /// <summary>
        /// Returns the type column of the replication group row with the given id. A missing row
        /// and a NULL type both give 0, the same value a stored 0 would give.
        /// </summary>
        public int getReplicationGroupType(int repGroupId)
        {
            string cmd = @"SELECT type FROM App_ReplicationGroup WITH(NOLOCK) WHERE id = @repGroupId";

            var param = new (string, object)[]
            {
                ("@repGroupId", repGroupId)
            };

            DataTable table = ExecuteSelect(cmd, param);
            if (table?.Rows?.Count > 0)
            {
                object type = table.Rows[0][0];
                if (type != DBNull.Value)
                {
                    return (int)type;
                }
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get type of replication group retrieved no data");
            }
            
            return 0;
        }
        /// <summary>
        /// Walks from the group to its task through App_replicationGroupAssociation, then to that
        /// task's subtasks and their option rows with optionId 1419848658, and returns the option
        /// value as an int, or 0 when nothing is found.
        /// </summary>
        public int getReplicationGroupDestinationVendor(int repGroupId)
        {
            // In SQL, the CASE with TRY_CONVERT turns any value that is not a valid INT into 0. A
            // non-numeric option therefore still yields a row and returns 0 instead of raising a
            // conversion error.
            string cmd = @"SELECT CASE WHEN TRY_CONVERT(INT,value) IS NULL THEN 0 ELSE CONVERT(INT,value) END FROM TM_Subtaskoptions tmso WITH(NOLOCK) INNER JOIN TM_SubTask tms WITH (NOLOCK) ON tmso.subTaskId = tms.subTaskId INNER JOIN App_replicationGroupAssociation rga WITH (NOLOCK) ON rga.taskId = tms.taskId WHERE tmso.optionId = 1419848658 AND rga.componentNameId = @repGroupId";

            var param = new (string, object)[]
            {
                ("@repGroupId", repGroupId)
            };

            DataTable table = ExecuteSelect(cmd, param);
            if (table?.Rows?.Count > 0)
            {
                // When several subtasks carry the option, only the first returned row is used.
                object vendor = table.Rows[0][0];
                if (vendor != DBNull.Value)
                {
                    return (int)vendor;
                }
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get destination vendor of replication group retrieved no data");
            }

            return 0;
        }
        
        public EVGuiMsg.BLREligibleClientsResp BLRGetEligibleClients(string xmlReq)
        {
            SqlCommand cmd = new SqlCommand("BLRGetEligibleClients");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlString", xmlReq));
            return ExecuteScalar<EVGuiMsg.BLREligibleClientsResp>(cmd);
        }

        /// <summary>
        /// Creates or syncs a replication group through AppSyncReplicationGroup. The procedure
        /// writes a single XML output that is decoded either as a ReplicationGroupEntity on success
        /// or as a GenericEntityResponse describing a failure. On success the group id is handed
        /// back through the ref parameter.
        /// </summary>
        public AppMsg.GenericEntityResponse updateReplicationGroupTables(ref int repGroupId, int taskId, string inputXML, string replicationGroupName, int planId, int operationId)
        {
            AppMsg.GenericEntityResponse resp = new AppMsg.GenericEntityResponse();
            SqlCommand cmd = new SqlCommand("AppSyncReplicationGroup");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@repGroupId", repGroupId));
            cmd.Parameters.Add(new SqlParameter("@taskId", taskId));
            cmd.Parameters.Add(new SqlParameter("@blrPairsXML", inputXML));
            cmd.Parameters.Add(new SqlParameter("@replicationGroupName", replicationGroupName));
            cmd.Parameters.Add(new SqlParameter("@planId", planId));
            cmd.Parameters.Add(new SqlParameter("@operation", operationId));

            // Declared as an XML output. Its Value is read only after ExecuteStoredProcedure
            // returns, which is why it has to be added to the command before the call.
            SqlParameter outputXml = new SqlParameter("@repGroupXML", SqlDbType.Xml)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(outputXml);

            ExecuteStoredProcedure(cmd);

            var replicaGroupEntity = XMLDecoder.Unserialize(outputXml.Value.ToString(), new CvEntitiesMsg.ReplicationGroupEntity()) as CvEntitiesMsg.ReplicationGroupEntity;

            // A null decode or a replicationGroupId of 0 counts as failure. The entity type is
            // tried first because only it carries the group id.
            if( replicaGroupEntity == null || replicaGroupEntity.replicationGroupId == 0)
            {
                // On failure the same XML is decoded again as a GenericEntityResponse and returned
                // directly, and repGroupId keeps the value the caller passed in.
                return XMLDecoder.Unserialize(outputXml.Value.ToString(), new AppMsg.GenericEntityResponse()) as AppMsg.GenericEntityResponse;
            }
            else
            {
                // Example: if the caller passed 0 and the output XML reports replicationGroupId
                // 57, the caller's variable becomes 57.
                repGroupId = replicaGroupEntity.replicationGroupId;
            }

            // The success path returns the default-constructed response created at the top, so
            // callers tell success apart by the updated repGroupId and the response contents.
            return resp;
        }
        /// <summary>
        /// Asks AppGetXmlForContRepGroupFailoverFailback for a BlockLevelOperation for the group,
        /// passing operationType and rpTimeOfDay unchanged. Failures are reported through the
        /// errorCode and errorString ref parameters instead of exceptions.
        /// </summary>
        public TMMsgMsg.BlockLevelOperation getXmlForContRepGroupFailover(int repGroupId, int operationType, int rpTimeOfDay, ref int errorCode, ref string errorString)
        {
            SqlCommand cmd = new SqlCommand("AppGetXmlForContRepGroupFailoverFailback");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@repGroupId", repGroupId));
            cmd.Parameters.Add(new SqlParameter("@operationType", operationType));
            cmd.Parameters.Add(new SqlParameter("@rpTimeOfDay", rpTimeOfDay));
            
            SqlParameter outputXml = new SqlParameter("@blockXML", SqlDbType.Xml)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(outputXml);

            ExecuteStoredProcedure(cmd);

            var blockInfo = XMLDecoder.Unserialize(outputXml.Value.ToString(), new TMMsgMsg.BlockLevelOperation()) as TMMsgMsg.BlockLevelOperation;

            // When the output XML does not decode as a BlockLevelOperation, it is decoded as a
            // GenericResp, its code and message are copied to the ref parameters, and null is
            // returned. Callers must check for null before using the result.
            if (blockInfo == null)
            {
                var errorResp = XMLDecoder.Unserialize(outputXml.Value.ToString(), new AppMsg.GenericResp()) as AppMsg.GenericResp;
                errorCode = errorResp.errorCode;
                errorString = errorResp.errorMessage;
                return null;
            }

            return blockInfo;
        }

        public TMMsgMsg.DRReplicationInfo getXmlForPeriodRepGroupFailover(int repGroupId, ref int errorCode, ref string errorString)
        {
            SqlCommand cmd = new SqlCommand("AppGetXmlForPeriodRepGroupFailoverFailback");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@repGroupId", repGroupId));

            SqlParameter outputXml = new SqlParameter("@repInfoXML", SqlDbType.Xml)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(outputXml);

            ExecuteStoredProcedure(cmd);

            var repInfo = XMLDecoder.Unserialize(outputXml.Value.ToString(), new TMMsgMsg.DRReplicationInfo()) as TMMsgMsg.DRReplicationInfo;

            if (repInfo == null)
            {
                var errorResp = XMLDecoder.Unserialize(outputXml.Value.ToString(), new AppMsg.GenericResp()) as AppMsg.GenericResp;
                errorCode = errorResp.errorCode;
                errorString = errorResp.errorMessage;
                return null;
            }

            return repInfo;
        }

        /// <summary>
        /// Collects the entities associated with a group and infers its replication type from them.
        /// Rows with a NULL taskId contribute their blrpairId. The first row with a taskId adds
        /// that id, sets the type to PERIODIC_REPLICATION and ends the loop. Example: rows (NULL,
        /// 5), (NULL, 6) give [5, 6] with BLOCK_LEVEL, while rows (12, NULL) give [12] with
        /// PERIODIC_REPLICATION.
        /// </summary>
        public List<int> getReplicationGroupAssocId(int repGroupId, ref TMMsgMsg.ReplicationType type, ref string replicationGroupName)
        {
            string cmd = "";
            List<int> associatedEntities = new List<int>();
            
            //NOTE: only one assoc entity type allowed for Continuous ReplicationGroups
            cmd = "SELECT RA.taskId, RA.blrpairId, R.name FROM App_ReplicationGroupAssociation RA WITH(NOLOCK) JOIN App_ReplicationGroup R WITH(NOLOCK)"
                + "    ON R.id = RA.componentNameId WHERE componentNameId = @repGroupId";
                      
            var param = new (string, object)[]
            {
                ("@repGroupId", repGroupId)
            };

            DataTable table = ExecuteSelect(cmd, param);

            // Type is reset to BLOCK_LEVEL before the rows are checked, so an empty result still
            // overwrites the caller's value and returns an empty list.
            type = TMMsgMsg.ReplicationType.BLOCK_LEVEL;

            if (table?.Rows?.Count > 0)
            {
                // The name comes from the joined App_ReplicationGroup row, and only the first
                // row's value is taken. When it is NULL, the caller's replicationGroupName is left
                // unchanged.
                object _repGrpName = table.Rows[0][2];
                if (_repGrpName != DBNull.Value)
                {
                    replicationGroupName = (string)_repGrpName;
                }

                // The outer Count check already ensures rows exist. The loop runs to the end of
                // the rows unless a task id stops it early.
                for (int i = 0; i < table?.Rows?.Count; i++)
                {
                    object taskId = table.Rows[i][0];
                    object pairId = table.Rows[i][1];
                    if (taskId != DBNull.Value)
                    {
                        associatedEntities.Add((int)taskId);
                        type = TMMsgMsg.ReplicationType.PERIODIC_REPLICATION;
                        // Breaking here means any pair ids added before this row stay in the list
                        // ahead of the task id.
                        break;
                    }
                    else
                    {
                        associatedEntities.Add((int)pairId);
                    }
                }
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get associated entities of replication group retrieved no data");
            }

			return associatedEntities;
		}

        /// <summary>
        /// Returns the procedure's list of replication groups as a typed response, scoped by the
        /// userId and localeId passed through.
        /// </summary>
        public TMMsgMsg.ReplicationGroupListResp getReplicationGroupList(int userId, int localeId)
        {
            SqlCommand cmd = new SqlCommand("AppGetReplicationGroupList");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@localeId", localeId));

            return ExecuteScalar<TMMsgMsg.ReplicationGroupListResp>(cmd);
        }

        public AppMsg.GenericResp setCredentialForReplicationGroup(int repGroupId, int operationId, string userName, string password, int credentialId, int userId)
        {
            SqlCommand cmd = new SqlCommand("AppSetCredentialForReplicationGroup");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@repGroupId", repGroupId));
            cmd.Parameters.Add(new SqlParameter("@operationId", operationId));
            cmd.Parameters.Add(new SqlParameter("@userName", userName));
            cmd.Parameters.Add(new SqlParameter("@password", password));
            cmd.Parameters.Add(new SqlParameter("@credentialId", credentialId));
            cmd.Parameters.Add(new SqlParameter("@userId", userId));

            SqlParameter outputXml = new SqlParameter("@outputXML", SqlDbType.Xml)
            {
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(outputXml);

            ExecuteStoredProcedure(cmd);

            AppMsg.GenericResp resp = XMLDecoder.Unserialize(outputXml.Value.ToString(), new AppMsg.GenericResp()) as AppMsg.GenericResp;

            return resp;
        }

        public TMMsgMsg.TaskOperationReq getAssociatedTasksForReplicationGroup(string inpXMLStr)
        {
            SqlCommand cmd = new SqlCommand("AppGetAssociatedTasksForReplicationGroup");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlText", inpXMLStr));

            return ExecuteScalar<TMMsgMsg.TaskOperationReq>(cmd);
        }

        /// <summary>
        /// Writes one named attribute for the group through AppSetReplicationGroupProp. attrType
        /// and isXml are ints passed through unchanged, and the outcome comes back as a
        /// GenericResp.
        /// </summary>
        public AppMsg.GenericResp setReplicationGroupProp(int repGroupId, string attrName, int attrType, string attrVal, int isXml)
        {
            SqlCommand cmd = new SqlCommand("AppSetReplicationGroupProp");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@repGroupId", repGroupId));
            cmd.Parameters.Add(new SqlParameter("@attrName", attrName));
            cmd.Parameters.Add(new SqlParameter("@attrType", attrType));
            cmd.Parameters.Add(new SqlParameter("@attrVal", attrVal));
            cmd.Parameters.Add(new SqlParameter("@isXml", isXml));

            return ExecuteScalar<AppMsg.GenericResp>(cmd);
        }

        /// <summary>
        /// Fetches continuous replication pair information through the wrapper procedure,
        /// forwarding the request XML, locale and user unchanged.
        /// </summary>
        public BlockReplicationMsg.GetBlockReplicationInfoResp getContinuousReplicationPairs(string inpXMLStr, int localeId, int userId)
        {
            SqlCommand cmd = new SqlCommand("AppGetBlockReplicationInfoWrapper");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlText", inpXMLStr));
            cmd.Parameters.Add(new SqlParameter("@localeId", localeId));
            cmd.Parameters.Add(new SqlParameter("@userId", userId));

            return ExecuteScalar<BlockReplicationMsg.GetBlockReplicationInfoResp>(cmd);
        }

        /// <summary>
        /// Hands the pair XML, the group id and the caller's user and locale to AppDeleteBlrPairs
        /// and returns its GenericResp.
        /// </summary>
        public AppMsg.GenericResp deleteContinuousReplicationPairs(string blrPairsXML, int repGroupId, int i_userId, int i_localeId)
        {
            SqlCommand cmd = new SqlCommand("AppDeleteBlrPairs");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@blrPairsXML", blrPairsXML));
            cmd.Parameters.Add(new SqlParameter("@repGroupId", repGroupId));
            cmd.Parameters.Add(new SqlParameter("@i_userId", i_userId));
            cmd.Parameters.Add(new SqlParameter("@i_localeId", i_localeId));

            return ExecuteScalar<AppMsg.GenericResp>(cmd);
        }

        /// <summary>
        /// Takes no parameters. The procedure decides what counts as incomplete, and its
        /// GenericResp is returned.
        /// </summary>
        public AppMsg.GenericResp cleanupIncompleteReplicationGroups()
        {
            SqlCommand cmd = new SqlCommand("AppCleanupIncompleteReplicationGroups");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            return ExecuteScalar<AppMsg.GenericResp>(cmd);

        }

        /// <summary>
        /// Sends the group name with the user and locale to AppCheckReplicationGroupExistence. The
        /// result uses the ApiMsg GenericResp type, not the AppMsg one used elsewhere in this file.
        /// </summary>
        public ApiMsg.GenericResp checkIfReplicationGroupExists(string repGroupName, int userId, int localeId)
        {
            SqlCommand cmd = new SqlCommand("AppCheckReplicationGroupExistence");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@replicationGroupName", repGroupName));
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@localeId", localeId));

            return ExecuteScalar<ApiMsg.GenericResp>(cmd);

        }

        /// <summary>
        /// Returns the subclientId of the BlrPair row with the given id, or 0 when the row is
        /// missing or the column is NULL. The local named vendor holds that subclient id.
        /// </summary>
        public int getBlrSubclientId(int blrpairId)
        {
            string cmd = "";
            cmd = @"SELECT subclientId FROM BlrPair WITH(NOLOCK) WHERE id = @blrpairId";
            var param = new (string, object)[]
            {
                ("@blrpairId", blrpairId)
            };

            DataTable table = ExecuteSelect(cmd, param);
            if (table?.Rows?.Count > 0)
            {
                object vendor = table.Rows[0][0];
                if (vendor != DBNull.Value)
                {
                    return (int)vendor;
                }
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get subclient of blrpairId retrieved no data");
            }

            return 0;
        }

        /// <summary>
        /// Returns the procedure's detailed view of one group as a GetReplicationGroupResp, scoped
        /// by user and locale.
        /// </summary>
        public ApiMsg.GetReplicationGroupResp getReplicationGroupDetails(int repGroupId, int userId, int localeId)
        {
            SqlCommand cmd = new SqlCommand("AppGetReplicationGroupDetails");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@localeId", localeId));
            cmd.Parameters.Add(new SqlParameter("@repGroupId", repGroupId));
            return ExecuteScalar<ApiMsg.GetReplicationGroupResp>(cmd);
        }
        
        /// <summary>
        /// Asks AppGetUserRoleType for the user's role and returns true only for role 0 or 1, the
        /// values the code names mspAdminRole and tenantAdminRole. All four outputs are registered
        /// before the call, and their values are read after it.
        /// </summary>
        public bool replicationGroupSecurityCheck(int userId)
        {
            const int mspAdminRole = 0;
            const int tenantAdminRole = 1;

            SqlCommand cmd = new SqlCommand("AppGetUserRoleType");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
			cmd.Parameters.AddWithValue("@i_userId", userId);
			
			SqlParameter p_userRole = new SqlParameter
			{
				ParameterName = "@o_userRole",
				SqlDbType = System.Data.SqlDbType.Int,
				Direction = ParameterDirection.Output,
				Value = 0
			};
			cmd.Parameters.Add(p_userRole);

			SqlParameter p_providerId = new SqlParameter
			{
				ParameterName = "@o_providerId",
				SqlDbType = System.Data.SqlDbType.Int,
				Direction = ParameterDirection.Output,
				Value = 0
			};
			cmd.Parameters.Add(p_providerId);

			SqlParameter p_errCode = new SqlParameter
			{
				ParameterName = "@o_errCode",
				SqlDbType = System.Data.SqlDbType.Int,
				Direction = ParameterDirection.Output,
				Value = 0
			};
			cmd.Parameters.Add(p_errCode);

			// The error string output needs an explicit Size because NVarChar output parameters
			// have no length to infer from.
			SqlParameter p_errString = new SqlParameter
			{
				ParameterName = "@o_errString",
				SqlDbType = System.Data.SqlDbType.NVarChar,
				Size = 2014,
				Value = string.Empty,
				Direction = ParameterDirection.Output
			};
			cmd.Parameters.Add(p_errString);

			ExecuteStoredProcedure(cmd);
			
			// A nonzero error code returns false before the role is examined, so an unresolved
			// user is never treated as an admin.
			if ((int)p_errCode.Value != 0)
			{
				Logger.Write(Severity.Verbose, "Unable to fetch roles for given userId");
				return false;
			}
			
			var role = (int)p_userRole.Value;
			
			// Example: role 1 returns true, while role 2 falls through to the log line and returns
			// false.
			if(role==mspAdminRole || role==tenantAdminRole)
			{
				return true;
			}
			
			Logger.Write(Severity.Verbose, "User is neither MSP admin nor tenant admin");
			return false;
        }

        /// <summary>
        /// Runs AppUpdatePlanAssocEntities with the current user, new user and plan id, and returns
        /// the procedure's scalar result as an int.
        /// </summary>
        public int flipUserIdForPlanAssocEntities(int currUserId, int newUserId, int planId)
        {
            SqlCommand cmd = new SqlCommand("AppUpdatePlanAssocEntities");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@currUserId", currUserId));
            cmd.Parameters.Add(new SqlParameter("@newUserId", newUserId));
            cmd.Parameters.Add(new SqlParameter("@planId", planId));
            return ExecuteScalar<int>(cmd);
        }

        /// <summary>
        /// Joins the pair to its subclient and reads the subclient property 'Virtual Server Block
        /// Level Replication Restore XML' where modified = 0, then builds a TaskInfo from that XML.
        /// Returns null when there is no row or the value is NULL.
        /// </summary>
        public TMMsgMsg.TaskInfo GetTaskInfoXMLForContinuousReplGrpBLRPair(int pairId)
        {
            string cmd = "SELECT SUB.attrval from APP_SubClientProp SUB WITH(NOLOCK) JOIN BlrPair BLR WITH(NOLOCK) "
            + "ON BLR.subClientId = SUB.componentNameId "
            + "WHERE SUB.attrname = 'Virtual Server Block Level Replication Restore XML' AND SUB.modified = 0 and BLR.id = @pairId";

            var param = new (string, object)[]
            {
                ("@pairId", pairId)
            };

            DataTable table = ExecuteSelect(cmd, param);
            if (table?.Rows?.Count > 0)
			{
				object xmlString = table.Rows[0][0];
				if (xmlString != DBNull.Value)
				{
					var taskInfoObj = new TMMsgMsg.TaskInfo();
					// ReadXml is given the new object to fill, and that object is returned, not
					// any result of the call.
					XMLDecoder.ReadXml((string)xmlString, taskInfoObj);
					return taskInfoObj;
				}
			}
			else
			{
				Logger.Write(Severity.Verbose, "db call to get GetTaskInfoXMLForContinuousReplGrpBLRPair for a pair retrieved no data");
			}

            return null;
        }

        public AppMsg.GenericResp UpdateReplicationRecoveryOptions(string xmlstr, int userId, int localeId)
        {
            SqlCommand cmd = new SqlCommand("AppUpdateContinuousReplicationTaskInfo");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;

            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@localeId", localeId));

            SqlParameter outputXml = new SqlParameter("@xmlstr", SqlDbType.Xml)
            {
                Value = xmlstr,
                Direction = ParameterDirection.InputOutput
            };

            cmd.Parameters.Add(outputXml);

            ExecuteStoredProcedure(cmd);

            AppMsg.GenericResp resp = XMLDecoder.Unserialize(outputXml.Value.ToString(), new AppMsg.GenericResp()) as AppMsg.GenericResp;
            return resp;
        }
        /// <summary>
        /// Finds the QueryId of an NTqueryList row whose xmlInfo has an externalQueryEntity with
        /// queryType 2 and a name matching ruleName regardless of case. Returns -1 when nothing
        /// matches or when any exception occurs, and the exception is logged.
        /// </summary>
        public int GetQueryIdFromRuleName(string ruleName)
        {
            int queryId = -1;
            try
            {
                StringBuilder queryString = new StringBuilder();
                // The parameter is copied into the T-SQL variable @var because the XQuery inside
                // exist() reads it through sql:variable.
                queryString.Append(string.Format("declare @var nvarchar(max) \n"));
                queryString.Append(string.Format("set @var = @ruleName \n"));
                // Matching ignores case on both sides: the name is upper-cased in C# before
                // binding, and the stored @externalQueryName is upper-cased in XQuery by
                // upper-case(). For example, rule 'myRule' matches a stored 'MYRULE' or 'MyRule'.
                queryString.Append(string.Format("select QueryId from NTqueryList with (nolock) where  convert(xml,NTQueryList.xmlInfo).exist('App_AdditionalQueryDetails/externalQueryEntity[@queryType=2]')=1  and convert(xml,NTQueryList.xmlInfo).exist('App_AdditionalQueryDetails/externalQueryEntity[upper-case(@externalQueryName)=sql:variable(\"@var\")]')=1"));

                SqlCommand cmd = new SqlCommand(queryString.ToString());
                cmd.CommandType = System.Data.CommandType.Text;
                // A null ruleName throws here, and the catch below turns that into a logged error
                // and a result of -1.
                cmd.Parameters.AddWithValue("@ruleName", ruleName.ToUpper());

                DataTable table = ExecuteSelect(cmd);

                if (table?.Rows?.Count > 0 && table.Rows[0][0] != DBNull.Value)
                {
                    // Only the first matching row is used. The value is parsed from its text form
                    // rather than unboxed.
                    queryId = int.Parse(table.Rows[0][0].ToString());
                }
            }
            catch(Exception exe)
            {
                Logger.Write(Severity.Error, exe);
            }

            return queryId;
        }

        /// <summary>
        /// Serializes the whole request with XMLEncoder and sends it as a typed Xml parameter, so
        /// the procedure receives the full message object as XML.
        /// </summary>
        public WebReportMsg.ProfileResp ManageProfileOps(WebReportMsg.ProfileReq request)
        {
            SqlCommand cmd = new SqlCommand("wr_ManageProfileOps");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@request", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });
            return ExecuteScalar<WebReportMsg.ProfileResp>(cmd);
        }

        /// <summary>
        /// Sends the user, group, doc-share folder and company ids plus two file-resource responses
        /// encoded as XML to wr_ManageProfilePath. Nothing is returned, and companyId is 0 when
        /// omitted.
        /// </summary>
        public void ManageProfilePath(AppMsg.FileResourceResponse FResourceSubFolderResp, AppMsg.FileResourceResponse FResourceCustomerFolderResp, int userId, int ccgroupId, string ccGroupName, int docShareFolderId, int companyId = 0)
        {
            SqlCommand cmd = new SqlCommand("wr_ManageProfilePath");
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", Value = userId });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_CCGroupId", Value = ccgroupId });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_CCGroupName", Value = ccGroupName });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_docShareFolderId", Value = docShareFolderId });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_companyId", Value = companyId });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@requestSubFolder", Value = XMLEncoder.encode(FResourceSubFolderResp), SqlDbType = SqlDbType.Xml });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@requestCustomerFolder", Value = XMLEncoder.encode(FResourceCustomerFolderResp), SqlDbType = SqlDbType.Xml });
            ExecuteStoredProcedure(cmd);
        }

        /// <summary>
        /// Builds a CloudMetricsUserReq holding only the user id, encodes it, and passes it to
        /// wr_getCommcellForUser. Encoding happens outside the try, so errors there reach the
        /// caller, while errors from running the command are logged and give a null result.
        /// </summary>
        public WebReportMsg.CloudMetricsUserResp RptGetCommCellUserSecurity(int userId)
        {
            var req = new WebReportMsg.CloudMetricsUserReq();
            req.user = new CvEntitiesMsg.UserEntity();
            req.user.userId = userId;

            var reqxml = XMLEncoder.encode(req);

            string cmdText = "wr_getCommcellForUser";
            WebReportMsg.CloudMetricsUserResp response = null;

            try
            {
                SqlCommand cmd = new SqlCommand(cmdText);

                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // AddWithValue infers the parameter type from the string, so @request is sent as
                // text rather than declared as Xml the way ManageProfileOps does.
                cmd.Parameters.AddWithValue("@request", reqxml);

                response = ExecuteScalar<WebReportMsg.CloudMetricsUserResp>(cmd);
            }
            catch (Exception exe)
            {
                Logger.Write(Severity.Error, exe);
            }
            return response;

        }
    }
}
