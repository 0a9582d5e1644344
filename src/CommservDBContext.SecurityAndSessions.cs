namespace GALLANIX.WebServer.Services
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;

    using EVGui = EVGuiMsg;
    using QCommonMsg = XmlManagedMsg.QCommonMsg;

    public partial class CommservDBContext
    {
        #region User management relared methods

        /// <summary>
        /// Get's the list of entities the user has permissions on
        /// </summary>
        /// <param name="ownerId">Id of user entity making the request</param>
        /// <param name="localeId">LocaleID</param>
        /// <param name="xmlReq">Request that is being made</param>
        /// <param name="browserId">BrowserId to be used while calling stored procedures</param>
        /// <param name="pipeId">PipeId to be used while calling stored procedures</param>
        /// <param name="pipeType">PipeType to be used while calling stored procedures</param>
        /// <param name="restrictedVisibility">Value for restricted visibility</param>
        /// <param name="forViewUserOrGroupInAD">To Get EmailId details</param>
        public EVGui.UMDSProviderListResp GetUMDSProviderList(int ownerId, int localeId, EVGui.UMDSProviderListReq xmlReq, int browserId, int pipeId, int pipeType, int restrictedVisibility, int forViewUserOrGroupInAD = 0)
        {
            var cmd = new SqlCommand()
            {
                CommandText = "sec_UMDSProviderListReq",
                CommandType = CommandType.StoredProcedure
            };

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@ownerId", ownerId));
            cmd.Parameters.Add(new SqlParameter("@locale_in", localeId));
            // The request message is serialised to an XML string and passed to the procedure as
            // @xmlString.
            cmd.Parameters.Add(new SqlParameter("@xmlString", XmlManagedMsg.XMLEncoder.encode(xmlReq)));
            cmd.Parameters.Add(new SqlParameter("@BrowserIDParam", browserId));
            cmd.Parameters.Add(new SqlParameter("@PipeIDParam", pipeId));
            cmd.Parameters.Add(new SqlParameter("@PipeTypeParam", pipeType));
            cmd.Parameters.Add(new SqlParameter("@bRestrictedViewEnabled", restrictedVisibility));
            cmd.Parameters.Add(new SqlParameter("@forViewUserOrGroupInAD", forViewUserOrGroupInAD));
            // The procedure's scalar result is decoded directly into the response message.
            return this.ExecuteScalar<EVGui.UMDSProviderListResp>(cmd);
        }

        /// <summary>
        /// Check if value for advance setting nRestrictedViewEnabled is set to 1
        /// </summary>
        public int GetRestrictedVisibility()
        {
            // When several enabled, non-deleted rows exist, the one with the highest id wins.
            string query = "select top 1 value from APP_AdvanceSettings where keyname = 'nRestrictedViewEnabled' and enabled = 1 and deleted = 0 order by id desc";
            int value = 0;
            var table = ExecuteSelect(query);
            // A missing row or a non-numeric value leaves value at 0, because TryParse sets its
            // out argument to 0 on failure. Restricted visibility is therefore off by default.
            if (table.Rows.Count == 0 || !int.TryParse(table.Rows[0]["value"].ToString(), out value))
                Logger.Write(Severity.Diag, $"Restricted visibility is not set on CS. Defaulting to {value}");

            return value;
        }

        /// <summary>
        /// Queries the Commserve DB for the given user and determines
        /// if the user has admin privileges.
        /// </summary>
        /// <param name="userId">Entity Id of user to be verified for admin privileges</param>
        public bool IsAdminUser(int userId)
        {

            bool isUserAdmin = false;
            var cmd = new SqlCommand();
            cmd.CommandText = "sec_isUserAdmin";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_userId", userId);
            SqlParameter parameter = new SqlParameter("@o_isUserAdmin", SqlDbType.BigInt);
            parameter.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(parameter);
            ExecuteStoredProcedure(cmd, 0, 0);

            // The output is declared BigInt, but only a value of exactly 1 means admin. DBNull
            // yields false. int.Parse throws if the returned value exceeds the int range.
            if (parameter != null && parameter.Value != null && parameter.Value != DBNull.Value)
            {
                isUserAdmin = int.Parse(parameter.Value.ToString()) == 1;
            }
            return isUserAdmin;
        }

        /// <summary>
        /// Get User Role information [Associations, Category and Role information]
        /// </summary>
        /// <param name="userId">Entity Id of user for whom the information is requested for</param>
        /// <param name="errorcode">Error encountered Index on fetching the information</param>
        /// <param name="errorString">Error encountered on fetching the information</param>
        /// <param name="resp">User Role information [Associations, Category and Role information]</param>
        public void GetUserRole(int userId, ref int errorcode, ref string errorString, ref ApiMsg.GetUserMappings resp)
        {
            var cmd = new SqlCommand("AppGetUserRole");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            var somrMsgParam = new SqlParameter { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(somrMsgParam);
            var errorCodeParam = new SqlParameter { ParameterName = "@o_errCode", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output, Value = 0 };
            cmd.Parameters.Add(errorCodeParam);
            var errorStringParam = new SqlParameter { ParameterName = "@o_errString", SqlDbType = SqlDbType.NVarChar, Size = 1024, Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errorStringParam);
            this.ExecuteStoredProcedure(cmd);
            // The direct cast assumes the procedure always sets @o_errCode. A DBNull there throws
            // InvalidCastException.
            errorcode = (int)errorCodeParam.Value;
            errorString = errorStringParam.Value as string;
            // The XML output is converted through ToString. A DBNull output becomes an empty
            // string before decoding.
            resp = XmlManagedMsg.XMLDecoder.ReadXml(somrMsgParam.Value.ToString(), new ApiMsg.GetUserMappings()) as ApiMsg.GetUserMappings;
        }

        /// <summary>
        /// Implements sec_cloneSecurityAssociationsFromEntity endpoint to clone
        /// all the associations associated with an entity onto a less privileged one.
        /// Example use case : dedupeEngine to alias, plan to subclient etc.
        /// </summary>
        /// <param name="flags">flags for the stored procedure sec_cloneSecurityAssociationsFromEntity</param>
        /// <param name="callerId">Unique Id of the caller or user entity</param>
        /// <param name="errorCode">Error code generated by the stored procedure call</param>
        /// <param name="errorString">Error string generated by the stored procedure call</param>
        /// <param name="srcEntityType1">Source entity type of the first entity for which the associations need to be cloned</param>
        /// <param name="srcEntityId1">Source entity id of the first entity for which the associations need to be cloned</param>
        /// <param name="destEntityType1">Destination entity type of the first entity for which the associations need to be cloned</param>
        /// <param name="destEntityId1">Destination entity id of the first entity for which the associations need to be cloned</param>
        /// <param name="srcEntityType2">Source entity type of the second entity for which the associations need to be cloned</param>
        /// <param name="srcEntityId2">Source entity id of the second entity for which the associations need to be cloned</param>
        /// <param name="destEntityType2">Destination entity type of the second entity for which the associations need to be cloned</param>
        /// <param name="destEntityId2">Destination entity id of the second entity for which the associations need to be cloned</param>
        /// <param name="srcEntityType3">Source entity type of the third entity for which the associations need to be cloned</param>
        /// <param name="srcEntityId3">Source entity id of the third entity for which the associations need to be cloned</param>
        /// <param name="destEntityType3">Destination entity type of the third entity for which the associations need to be cloned</param>
        /// <param name="destEntityId3">Destination entity id of the third entity for which the associations need to be cloned</param>
        /// <param name="srcEntityType4">Source entity type of the fourth entity for which the associations need to be cloned</param>
        /// <param name="srcEntityId4">Source entity id of the fourth entity for which the associations need to be cloned</param>
        /// <param name="destEntityType4">Destination entity type of the fourth entity for which the associations need to be cloned</param>
        /// <param name="destEntityId4">Destination entity id of the fourth entity for which the associations need to be cloned</param>
        /// <param name="srcEntityType5">Source entity type of the fifth entity for which the associations need to be cloned</param>
        /// <param name="srcEntityId5">Source entity id of the fifth entity for which the associations need to be cloned</param>
        /// <param name="destEntityType5">Destination entity type of the fifth entity for which the associations need to be cloned</param>
        /// <param name="destEntityId5">Destination entity id of the fifth entity for which the associations need to be cloned</param>
        /// <param name="ownerSecurityAssociation">Security association to be applied for owner (firs-time association)</param>
        public int sec_cloneSecurityAssociationsFromEntity(
            int flags, int callerId, out int errorCode, out string errorString,
            int srcEntityType1, int srcEntityId1, int destEntityType1, int destEntityId1,
            int srcEntityType2, int srcEntityId2, int destEntityType2, int destEntityId2,
            int srcEntityType3, int srcEntityId3, int destEntityType3, int destEntityId3,
            int srcEntityType4, int srcEntityId4, int destEntityType4, int destEntityId4,
            int srcEntityType5, int srcEntityId5, int destEntityType5, int destEntityId5,
            int ownerSecurityAssociation)
        {
            // All parameters are typed Int. The five source and destination groups are always
            // sent, so callers pass values for unused groups as well.
            SqlCommand cmd = new SqlCommand("sec_cloneSecurityAssociationsFromEntity");
            cmd.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int) { Value = flags, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@callerId", SqlDbType.Int) { Value = callerId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityType1", SqlDbType.Int) { Value = srcEntityType1, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityId1", SqlDbType.Int) { Value = srcEntityId1, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityType1", SqlDbType.Int) { Value = destEntityType1, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityId1", SqlDbType.Int) { Value = destEntityId1, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityType2", SqlDbType.Int) { Value = srcEntityType2, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityId2", SqlDbType.Int) { Value = srcEntityId2, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityType2", SqlDbType.Int) { Value = destEntityType2, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityId2", SqlDbType.Int) { Value = destEntityId2, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityType3", SqlDbType.Int) { Value = srcEntityType3, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityId3", SqlDbType.Int) { Value = srcEntityId3, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityType3", SqlDbType.Int) { Value = destEntityType3, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityId3", SqlDbType.Int) { Value = destEntityId3, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityType4", SqlDbType.Int) { Value = srcEntityType4, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityId4", SqlDbType.Int) { Value = srcEntityId4, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityType4", SqlDbType.Int) { Value = destEntityType4, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityId4", SqlDbType.Int) { Value = destEntityId4, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityType5", SqlDbType.Int) { Value = srcEntityType5, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@srcEntityId5", SqlDbType.Int) { Value = srcEntityId5, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityType5", SqlDbType.Int) { Value = destEntityType5, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@destEntityId5", SqlDbType.Int) { Value = destEntityId5, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@ownerSecurityAssociation", SqlDbType.Int) { Value = ownerSecurityAssociation, Direction = ParameterDirection.Input });
            // The error outputs are preset to 0 and an empty string.
            var errorCodeParam = new SqlParameter("@errorCode", SqlDbType.Int, 1024) { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errorCodeParam);
            var errorStringParam = new SqlParameter("@errorString", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errorStringParam);

            this.ExecuteStoredProcedure(cmd);

            // The error code is converted from its string form. The same value is both written to
            // errorCode and returned, so callers may use either one.
            errorCode = CVWebUtil.ConvertToType<int>(errorCodeParam.Value.ToString());
            errorString = errorStringParam.Value.ToString();

            return errorCode;
        }

        /// <summary>
        /// Fetches list of CVD Session [Audit] records from Commserve
        /// </summary>
        /// <param name="pageSize">Maximum size of Audit Sessions. Default : 2147483647</param>
        /// <param name="timeStamp">lastTimeStamp when pagination is being used in UI; Default : 2147483647</param>
        /// <param name="timeStampLogin">Flag to switch between loginTime and logoutTime based sorting; True implies loginTime is used for sorting; Default : false</param>
        /// <param name="userId">Entity Id of user for whom the audit needs to be filtered; Default : 0</param>
        /// <param name="onlyLoggedIn">Flag to monitor currently logged in sessions; Default :  true</param>
        public List<ApiMsg.SessionAudit> GetAuditedSessions(int pageSize = 2147483647, long timeStamp = 2147483647, bool timeStampLogin = false, int userId = 0, bool onlyLoggedIn = true)
        {
            List<ApiMsg.SessionAudit> sessions = new List<ApiMsg.SessionAudit>();
            SqlCommand sqlCommand = new SqlCommand("App_GetAuditedSessions")
            {
                CommandType = CommandType.StoredProcedure
            };

            // A userId of 0 is passed through unchanged as the default filter value.
            sqlCommand.Parameters.Add(new SqlParameter("@userId", userId));
            sqlCommand.Parameters.Add(new SqlParameter("@pageSize", pageSize));
            // True restricts the result to sessions that are still active.
            sqlCommand.Parameters.Add(new SqlParameter("@onlyActive", onlyLoggedIn ? 1 : 0));
            // The default of 2147483647 acts as an upper bound, so the first page starts from the
            // newest records. For later pages, pass the last timestamp already shown.
            sqlCommand.Parameters.Add(new SqlParameter("@lastTimeStamp", timeStamp));
            // The sort column is chosen by name. True sorts on createdTime (login), and false
            // sorts on logoutTime.
            sqlCommand.Parameters.Add(new SqlParameter("@sortCol", timeStampLogin ? "createdTime" : "logoutTime"));

            var dataTable = this.ExecuteSelect(sqlCommand);
            foreach (DataRow row in dataTable.Rows)
            {
                // Columns are read by position 0 to 9. Reordering or retyping the procedure's
                // result set breaks these direct casts. For example, a bigint in column 3 would
                // throw InvalidCastException instead of converting. Null columns become 0 or an
                // empty string.
                sessions.Add(new ApiMsg.SessionAudit
                {
                    user = new CvEntitiesMsg.UserEntity
                    {
                        userId = row[0] == DBNull.Value ? 0 : (int)row[0],
                        userName = row[1] == DBNull.Value ? string.Empty : (string)row[1],
                    },
                    sessionId = row[2] == DBNull.Value ? string.Empty : (string)row[2],
                    loginTime = row[3] == DBNull.Value ? 0 : (int)row[3],
                    logoutTime = row[4] == DBNull.Value ? 0 : (int)row[4],
                    consoleType = row[5] == DBNull.Value ? 0 : (ApiMsg.DM2ClientType)row[5],
                    host = row[6] == DBNull.Value ? string.Empty : (string)row[6],
                    browserSessionId = row[7] == DBNull.Value ? 0 : (int)row[7],
                    lastAccessedTime = row[8] == DBNull.Value ? 0 : (int)row[8],
                    location = row[9] == DBNull.Value ? string.Empty : (string)row[9],
                });
            }
            return sessions;
        }

        /// <summary>
        /// Gets the entities of the given type on which the user has the given permission
        /// </summary>
        /// <param name="userId">Entity Id of the user</param>
        /// <param name="permissionId">Permission to be checked</param>
        /// <param name="entityType">Type of the entities to be returned</param>
        public List<CvEntitiesMsg.GenericEntity> GetEntitiesListWithPermission(int userId, int permissionId, CvEntitiesMsg.EntityType entityType)
        {
            var entities = new List<CvEntitiesMsg.GenericEntity>();
            SqlCommand cmd = new SqlCommand("sec_getNonIdaObjectsForThisUserWrapper");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@entityTypeReq", (int)entityType));
            cmd.Parameters.Add(new SqlParameter("@permissionId", permissionId));

            DataTable securityAssociations = this.ExecuteSelect(cmd);
            List<string> ids = new List<string>();

            foreach (DataRow row in securityAssociations.Rows)
            {
                // int.Parse throws if the first column is DBNull or not numeric. One bad row fails
                // the whole call.
                int id = int.Parse(row[0].ToString());

                // Only the field matching entityType receives the id, and the others stay 0.
                // entityId always carries the id, so callers can read it whatever the type.
                entities.Add(new CvEntitiesMsg.GenericEntity
                {
                    _type_ = entityType,
                    userId = (entityType == CvEntitiesMsg.EntityType.user) ? id : 0,
                    userGroupId = (entityType == CvEntitiesMsg.EntityType.usergroup) ? id : 0,
                    roleId = (uint)((entityType == CvEntitiesMsg.EntityType.role) ? id : 0),
                    providerId = (entityType == CvEntitiesMsg.EntityType.providerApp) ? id : 0,
                    clientGroupId = (entityType == CvEntitiesMsg.EntityType.ClientGroup) ? id : 0,
                    planId = ((int)entityType == 158/*EntityType.plan*/) ? id : 0,
                    entityId = id,
                });
                ids.Add(row[0].ToString());
            }

            // Logic to also add system defined roles if there are no roles with specified permission
            // only if the role is being search for
            if (entityType == CvEntitiesMsg.EntityType.role)
            {
                // Public roles (isPrivate = 0) are added only when the user row exists and has
                // flag bit 0x20000 clear. Otherwise the batch yields no rows. These ids are
                // appended after the procedure's rows without removing duplicates, so a role can
                // appear twice.
                var query = @"IF EXISTS(SELECT 1 FROM UMUsers (NOLOCK) WHERE id = @i_userId AND (flags & 0x20000) = 0)
                                BEGIN
                                    SELECT DISTINCT id from UMRoles WITH(NOLOCK) WHERE isPrivate = 0
                                END";
                DataTable rolesTbl = this.ExecuteSelect(query, ("@i_userId", userId));

                foreach (DataRow row in rolesTbl.Rows)
                {
                    int id = int.Parse(row[0].ToString());
                    entities.Add(new CvEntitiesMsg.GenericEntity
                    {
                        _type_ = CvEntitiesMsg.EntityType.role,
                        roleId = (uint)id,
                        entityId = id
                    });
                }
                Logger.Write(Severity.Info, $"User with Id : [{userId}] has rights to view [{rolesTbl?.Rows.Count}] system-generated/public roles.");
            }

            // The null-conditional check keeps the comparison false for an empty list, so the else
            // branch logs the no-associations message.
            if (entities?.Count > 0)
            {
                Logger.Write(Severity.Verbose, $"Found [{entities.Count}] entries for user: [{userId}]; entityType: [{entityType}]; permissionId: [{permissionId}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"No security associations found for user: [{userId}]; entityType: [{entityType}]; permissionId: [{permissionId}]");
            }

            return entities;
        }

        /// <summary>
        /// use only if it is a single column result
        /// </summary>
        /// <param name="userId">Entity Id of the user</param>
        /// <param name="permissionId">Permission to be checked</param>
        /// <param name="entityType">Type of the entities to be returned</param>
        /// <returns>Comma separated ids of the entities</returns>
        public string GetEntitiesWithPermission(int userId, int permissionId, CvEntitiesMsg.EntityType entityType)
        {
            string entities = string.Empty;
            SqlCommand cmd = new SqlCommand("sec_getNonIdaObjectsForThisUserWrapper");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@entityTypeReq", (int)entityType));
            cmd.Parameters.Add(new SqlParameter("@permissionId", permissionId));

            DataTable table = this.ExecuteSelect(cmd);
            List<string> ids = new List<string>();

            foreach (DataRow row in table.Rows)
            {
                ids.Add(row[0].ToString());
            }

            // Ids are joined with commas, for example rows 5, 9 and 12 give "5,9,12". No rows give
            // an empty string.
            entities = string.Join(",", ids.ToArray());
            return entities;
        }

        /// <summary>
        /// Checks if user has permission to view permission(_CV_PERMISSIONS in WORD_Viewer table) on entity type (entityType)
        /// Sample use case :   Check if the user has permission on 'ListView' - Where permission is 'ListViewFolderView' and entityType is 'CommservEntity' 
        /// entityType for GlobalFilter is  'GlobalFilter'
        /// Global Filter is currently one level hierarchy and uses PipeID value of 48 (global filter pipe)
        /// entityType for commserv is  'CommservEntity'
        /// Sample use case : Global Filter is currently one level hierarchy and uses PipeID value of 48 (global filter pipe)
        /// </summary>
        public bool HasPermissionOnEntityType(int userId, string permissionIds, CvEntitiesMsg.EntityType entityType)
        {
            var query = string.Empty;

            // The user id and entity type are formatted into the batch as integers. The permission
            // id list is passed as a parameter and split by SplitIDString into #permissionIdTbl,
            // which the procedure reads by name. The trailing -1, 0, 1 fill @permissionId,
            // @AndOperation and @isReturned, in the order given in the inline signature comment.
            query = string.Format(@" DECLARE @permissionIds NVARCHAR(MAX)=@i_permissionIds
                    IF OBJECT_ID('tempdb.dbo.#permissionIdTbl') IS NOT NULL DROP TABLE #permissionIdTbl
                    CREATE TABLE #permissionIdTbl ( i_permissionId INT )
                    DECLARE @isAllowed INT
                    INSERT INTO #permissionIdTbl
                    SELECT _ID FROM dbo.SplitIDString(@permissionIds)

                    -- sec_checkPermissionOnEntityType @userId,@entityType,@isAllowed OUTPUT,@permissionId,@AndOperation,@isReturned                 
                    EXEC dbo.sec_checkPermissionOnEntityType {0}, {1}, @isAllowed OUTPUT, -1, 0, 1 ", userId, (int)entityType);

            Logger.Write(Severity.Trace, "Going to execute query [" + query + "] ");

            // A null permission list is sent as an empty string. Any non-zero scalar from the
            // procedure counts as permission granted.
            var count = this.ExecuteScalar<int>(query, ("@i_permissionIds", (object)(permissionIds ?? string.Empty)));
            if (count != 0)
            {
                return true;
            }
            return false;
        }

        public List<CvEntitiesMsg.GenericEntity> GetiDAObjectsWithPermission(int userId, int permissionId, CvEntitiesMsg.EntityType entityType, bool inheritFromChildren = false)
        {
            SqlCommand cmd = new SqlCommand("sec_getIdaObjectsForUserWrapper");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@entityTypeReq", (int)entityType));
            cmd.Parameters.Add(new SqlParameter("@permissionId", permissionId));
            cmd.Parameters.Add(new SqlParameter("@inheritFromChildren", inheritFromChildren ? 1 : 0));

            var table = this.ExecuteSelect(cmd);
            var entities1 = new List<CvEntitiesMsg.GenericEntity>();

            foreach (DataRow row in table.Rows)
            {
                // Columns 0, 1 and 4 are parsed as client, application and subclient ids, and
                // columns 2 and 3 are not read. A null in any parsed column throws.
                var instance = new CvEntitiesMsg.GenericEntity
                {
                    _type_ = entityType,
                    clientId = int.Parse(row[0].ToString()),
                    applicationId = int.Parse(row[1].ToString()),
                    subclientId = int.Parse(row[4].ToString()),
                };

                // entityId is set only for client and subclient. For every other type it keeps its
                // default.
                if (entityType == CvEntitiesMsg.EntityType.client)
                {
                    instance.entityId = instance.clientId;
                }
                else if (entityType == CvEntitiesMsg.EntityType.subclient)
                {
                    instance.entityId = instance.subclientId;
                }

                entities1.Add(instance);
            }

            if (entities1?.Count > 0)
            {
                Logger.Write(Severity.Verbose, $"Found [{entities1.Count}] entries for user: [{userId}]; entityType: [{entityType}]; permissionId: [{permissionId}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"No security associations found for user: [{userId}]; entityType: [{entityType}]; permissionId: [{permissionId}]");
            }

            return entities1;
        }

        /// <summary>
        /// Accepts entity name string
        /// returns entity name id converted entity object string
        /// </summary>
        /// <param name="xmlReq"></param>
        public CvEntitiesMsg.GenericEntity ConvertEntityNameToId(string xmlReq)
        {
            SqlCommand sqlCommand = new SqlCommand("EntityNameToIdConverter");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // The XML is sent as an InputOutput parameter, but the result is taken from the scalar
            // the procedure returns, not from the parameter after execution.
            SqlParameter paramString = new SqlParameter("@var", SqlDbType.Xml)
            {
                Value = xmlReq,
                Direction = ParameterDirection.InputOutput
            };
            sqlCommand.Parameters.Add(paramString);
            return this.ExecuteScalar<CvEntitiesMsg.GenericEntity>(sqlCommand);
        }
        #endregion

        #region QSDK actions

        public void GetTrustedConnectionSession(out int userId, out Guid sessionGuid, out int timeout)
        {
            var cmd = new SqlCommand("QSDKCreateTrustedSession") { CommandType = CommandType.StoredProcedure };
            var dataTable = this.ExecuteSelect(cmd);
            // This assumes the procedure returns at least one row with an int user id, a GUID
            // string and an int timeout. An empty table throws.
            userId = (int)dataTable.Rows[0][0];

            // A GUID string that cannot be parsed leaves sessionGuid as Guid.Empty, with no error.
            _ = Guid.TryParse((string)dataTable.Rows[0][1], out sessionGuid);
            timeout = (int)dataTable.Rows[0][2];
        }

        /// <summary>
        /// Get Client Type by Session GUID.
        /// </summary>
        /// <param name="sessionId">Session GUID</param>
        public int GetClientTypeForSession(string sessionId)
        {
            SqlCommand command = new SqlCommand("SELECT U.consoleType" +
                                        "\r\n                        FROM UMQSDKSessions U (NOLOCK)" +
                                        "\r\n                        WHERE U.GUID = @sId");
            command.Parameters.AddWithValue("@sId", sessionId);
            // Any failure is logged and reported as client type 0, so callers cannot tell an error
            // from a stored value of 0.
            try
            {
                return this.ExecuteScalar<int>(command);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                return 0;
            }
        }

        /// <summary>
        /// Gets role id from role name
        /// </summary>
        /// <param name="roleName">role Name</param>
        public int GetRoleIdFromRoleName(string roleName)
        {

            string query = "SELECT id FROM UMroles (NOLOCK) where name =@roleName";
            int RoleId = 0;
            // Only the first matching row is used. With duplicate role names, which one is
            // returned is not defined because the query has no ORDER BY.
            var dt = this.ExecuteSelect(query, ("@roleName", roleName));
            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["id"] != DBNull.Value)
                {
                    RoleId = (int)dt.Rows[0]["id"];
                }
                Logger.Write(Severity.Verbose, String.Format("db call to find role id for given roleName [{0}] retrieved : Value [{1}]", roleName, RoleId));
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to find role id for given roleName [" + roleName + "] retrieved no data");
            }
            // The result is 0 when no role matches or when the id column is null.
            return RoleId;

        }

        public bool GetAssocToCMCredentials(int credentialId, int assocId, int userId, out string login, out string password, out string credInfoXML)
        {
            bool ret = false;
            login = password = credInfoXML = null;

            // The batch first lists the credential ids this user may view into
            // #credIdsfromSecurityList through sec_getNonIdaObjectsForThisUser. It selects the
            // credential only when the requested id is in that list. An empty result can therefore
            // mean either that the association does not exist or that the user lacks view
            // permission on the credential.
            var command = $@"
            IF OBJECT_ID('tempdb.dbo.#credIdsfromSecurityList') IS NOT NULL  DROP TABLE #credIdsfromSecurityList; 

            CREATE TABLE #credIdsfromSecurityList (credId INT);
            EXEC sec_getNonIdaObjectsForThisUser {userId}, {(int)CvEntitiesMsg.EntityType.saCredentials}, {(int)CvEntitiesMsg.PermissionTypes.CVPermission_ViewCredentials}, '#credIdsfromSecurityList';

            IF EXISTS(SELECT 1 FROM #credIdsfromSecurityList WHERE credId = {credentialId}) BEGIN
                EXEC AppGetAssocToCMCredentials {assocId}, {credentialId}
            END";

            var r = this.ExecuteSelect(command);
            // This assigns ret from the row count inside the condition. Only the first row is
            // read, even if the procedure returns more.
            if (ret = r.Rows.Count > 0)
            {
                ret = true;

                var row = r.Rows[0];
                login = row["userName"] == DBNull.Value ? null : row["userName"].ToString();
                password = row["password"] == DBNull.Value ? null : row["password"].ToString();
                credInfoXML = row["credentialInfoXml"] == DBNull.Value ? null : row["credentialInfoXml"].ToString();

                // Only a non-empty stored password is decrypted. A null or empty value is returned
                // as read.
                if (!string.IsNullOrEmpty(password))
                {
                    // The output buffer holds 1024 characters, and its capacity is passed by
                    // reference as the available size.
                    StringBuilder outputPwd = new StringBuilder(1024);
                    int size = outputPwd.Capacity;
                    // A non-zero QRESULT clears only the password. The login and credential XML
                    // are still returned, and the method still returns true.
                    if ((QCommonMsg.QRESULT)AppMgrCppSharp.QSDKApiCppSharp.QDecryptPasswordAnsi(password, outputPwd, ref size) != 0)
                    {
                        Logger.Write(Severity.Error, "failed to decrypt password for credential [" + credentialId + "]");
                        password = null;
                    }
                    else
                    {
                        password = outputPwd.ToString();
                    }
                }

            }

            return ret;
        }

        public void UpdateUserCredential(int userId, bool force = false)
        {
            var cmd = new SqlCommand("sec_updateUserCredentials");
            cmd.CommandType = CommandType.StoredProcedure;

            var paramString = new SqlParameter("@userId", SqlDbType.Int)
            {
                Value = userId,
                Direction = ParameterDirection.Input
            };
            cmd.Parameters.Add(paramString);

            // The bool is sent to an Int parameter, so SqlClient passes it as 1 or 0.
            paramString = new SqlParameter("@force", SqlDbType.Int)
            {
                Value = force,
                Direction = ParameterDirection.Input
            };
            cmd.Parameters.Add(paramString);

            this.ExecuteStoredProcedure(cmd);
        }

        public TMMsgMsg.EntityListResp GetEntityNameMessageIdMapping()
        {
            // FOR XML PATH produces a single XML document. Its root element is named after the
            // response type, with one entities element per App_Entity row. The '@name' and '@id1'
            // aliases become attributes, and ExecuteScalar decodes the whole document at once.
            string query = @"SELECT EntityNameInXml '@name',EntityTypeNameMessageId '@id1' FROM App_Entity with (nolock) FOR XML PATH('entities'),root('TMMsg_EntityListResp')";
            var resp = this.ExecuteScalar<TMMsgMsg.EntityListResp>(query);
            return resp;
        }

        public TMMsgMsg.EntityListResp GetEntityTypeMessageIdMapping()
        {
            // This uses the same shape as the name mapping, but here id1 carries EntityType and
            // id2 carries the message id.
            string query = @"SELECT EntityType '@id1',EntityTypeNameMessageId '@id2' FROM App_Entity with (nolock) FOR XML PATH('entities'),root('TMMsg_EntityListResp')";
            var resp = this.ExecuteScalar<TMMsgMsg.EntityListResp>(query);
            return resp;
        }

        public ApiMsg.GetWOPIUserPropertiesResp GetWOPIUserProperties(int userId, string property)
        {
            SqlCommand sqlCommand = new SqlCommand("AppGetWOPIUserProperties");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.AddWithValue("@i_userId", userId);
            sqlCommand.Parameters.AddWithValue("@i_propName", property);

            return this.ExecuteScalar<ApiMsg.GetWOPIUserPropertiesResp>(sqlCommand);
        }

        public List<SessionDetails> UpdateQSDKSessions(AppMsg.UpdateSessionDetailsRequest request, bool generateSessionsList)
        {
            List<SessionDetails> sessions = null;
            SqlCommand cmd = new SqlCommand("sec_UpdateQSDKSessionRaw");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@sessions", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(request), Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@generateList", SqlDbType.Int) { Value = generateSessionsList ? 1 : 0, Direction = ParameterDirection.Input });
            var dt =  this.ExecuteSelect(cmd);
            // sessions stays null when no list was requested. When a list was requested but no
            // rows came back, it is an empty list.
            if (generateSessionsList)
            {
                if (dt?.Rows != null)
                {
                    sessions = new List<SessionDetails>();
                    foreach (DataRow row in dt.Rows)
                    {
                        sessions.Add(new SessionDetails(row));
                    }
                }
            }
            return sessions;
        }

        #endregion

        #region Auth relared methods.

        public HashSet<int> GetDomainAssociatedWithServiceCommcell(string remoteCommcellName)
        {
            var set = new HashSet<int>();
            SqlCommand sqlCommand = new SqlCommand("sec_getDomainForServiceCommcell");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add(new SqlParameter("@serviceCommcell", SqlDbType.NVarChar) { Value = remoteCommcellName, Direction = ParameterDirection.Input });
            // Rows with a null providerId are skipped, and the HashSet drops duplicate provider
            // ids.
            foreach (DataRow row in this.ExecuteSelect(sqlCommand).Rows)
            {
                if (row["providerId"] != DBNull.Value)
                {
                    set.Add((int)row["providerId"]);
                }
            }

            return set;
        }

        #endregion
    }
}
