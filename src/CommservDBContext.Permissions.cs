/*
 * Runs permission, capability, session and login queries against the CommServ SQL database for the
 * web service. Most methods follow one pattern: build a SqlCommand for a stored procedure, bind
 * inputs and typed output parameters, run it through ExecuteStoredProcedure from the base context,
 * then read the outputs back and map DBNull to 0 or an empty string. The entity capability checks
 * all funnel into CheckPermissionOnEntity, which the public wrappers call with either a
 * comma-joined id list or a single id. A few methods instead compose T-SQL text and read one value
 * with ExecuteScalar or a DataTable with ExecuteSelect. XML results are decoded with XMLDecoder
 * into message objects.
 */
using GALLANIX.WebServer.Handlers;
using CvEntitiesMsg;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Main DB class for the web service, contains commservDB stored procedures
    /// </summary>
    public partial class CommservDBContext:
        DatabaseContextBase,
        ICVAlertDbContext,
        IAppFolderConfigDbContext,
        ICVArchiverDbContext,
        IBrowseDBContext,
        ICVClientDbContext,
        ICVCloudConnectorDbContext,
        ICommServeRESTApiDBContext,
        ICVCompanyDbContext,
        IDiscussionDbContext,
        IDistributedStorageDbContext,
        IDistributedSystemDbContext,
        IDM2DbContext,
        IEmailTemplateDbContext,
        IExchangeDbContext,
        IFirewallDbContext,
        ICVIDAEntityDbContext,
        ICViDASqlDBContext,
        IndexingDbContext,
        IIntelliSnapDbContext,
        IJobManagerDbContext,
        ILaptopClientDbContext,
        ILogMonitoringDbContext,
        ICVMCCDbContext,
        ICVMediaManagementDbContext,
        ICVMongoDBContext,
        IOffice365DbContext,
        ICVEdgePlanDbContext,
        ICVRegionDbContext,
        ICVReplicationDbContext,
        ICVReportsDbContext,
        ICVAuthDbContext,
        IShareDBContext,
        IStorageProvRESTApiDBContext,
        ICVTMDataContext,
        ICVTaskMgrUtilDBContext,
        ICVThirdPartyAppsDbContext,
        ICVTMTaskDbContext,
        ICVUsersDbContext,
        IVirtualizationDbContext,
        IWorkflowDbContext
    {
        public bool UserHasCapabilitiesOnEntity(int userId, EntityType entityType, int entityId, List<int> capabilities)
        {
            // For capabilities [5, 12] the procedure receives "5,12"; an empty list sends an empty
            // string.
            return CheckPermissionOnEntity(userId, string.Join(",", capabilities), entityType, entityId, false) != 0;
        }

        /// <summary>
        /// Chooses one of two T-SQL batches by entity type. Client, instance, backupset and
        /// subclient are looked up through sec_getIdaObjectsForUser, which fills a five-column temp
        /// table. Every other type goes through sec_getNonIdaObjectsForThisUser, which fills a
        /// single entityId column. Only integer values are formatted into the text, and the batch
        /// returns 1 or 0.
        /// </summary>
        public bool UserHasPermissionOnEntity(int userId, EntityType entityType, int permissionId, int inheritFromchildern, int entityId)
        {
            string sqlCheck = string.Empty;
            switch (entityType)
            {
                case EntityType.CLIENT_TYPE:
                case EntityType.INSTANCE:
                case EntityType.BACKUPSET:
                case EntityType.SUBCLIENT:
                    // The temp table is dropped first if it already exists, so a second call on
                    // the same connection does not fail on CREATE TABLE. In the EXISTS test each
                    // OR branch pairs the requested type with one fixed type constant, so only the
                    // branch for the requested type can be true. For INSTANCE with id 7, only ({7}
                    // = {8}) holds and a row matches when instanceId = 7.
                    sqlCheck = string.Format(@"IF OBJECT_ID('tempdb.dbo.#UserHasPermissionOnEntity_temp') IS NOT NULL DROP TABLE #UserHasPermissionOnEntity_temp
                       CREATE TABLE #UserHasPermissionOnEntity_temp(clientId INT, appTypeId INT, instanceId INT, backupsetId INT, subclientId INT)

                       EXEC dbo.sec_getIdaObjectsForUser {0}, {1}, {2}, {3}, '#UserHasPermissionOnEntity_temp'
                        
                       SELECT CASE WHEN EXISTS (SELECT 1 FROM #UserHasPermissionOnEntity_temp 
                                                WHERE (({4} = {5})    AND (clientId    = {6})) OR
                                                      (({7} = {8})  AND (instanceId  = {9})) OR
                                                      (({10} = {11}) AND (backupsetId = {12})) OR
                                                      (({13} = {14}) AND (subclientId = {15})) )
                                   THEN 1 
                                   ELSE 0 
                              END",
                      userId, (int)entityType, permissionId, inheritFromchildern,
                      (int)entityType, (int)EntityType.CLIENT_TYPE, entityId,
                      (int)entityType, (int)EntityType.INSTANCE, entityId,
                      (int)entityType, (int)EntityType.BACKUPSET, entityId,
                      (int)entityType, (int)EntityType.SUBCLIENT, entityId);
                    break;

                default:
                    // Non-IDA entities are matched on the single entityId column that the
                    // procedure writes into the temp table.
                    sqlCheck = string.Format(@"IF OBJECT_ID('tempdb.dbo.#UserHasPermissionOnEntity_temp') IS NOT NULL DROP TABLE #UserHasPermissionOnEntity_temp
                       CREATE TABLE #UserHasPermissionOnEntity_temp(entityId INT)

                       EXEC dbo.sec_getNonIdaObjectsForThisUser {0}, {1}, {2}, '#UserHasPermissionOnEntity_temp'

                       SELECT CASE WHEN EXISTS (SELECT 1 FROM #UserHasPermissionOnEntity_temp WHERE entityId = {3}) THEN 1 ELSE 0 END",
                      userId, (int)entityType, permissionId, entityId);
                    break;
            }

            // The batch's final SELECT yields 1 when a matching row exists and 0 otherwise, so any
            // nonzero scalar means permitted.
            if (ExecuteScalar<int>(sqlCheck) != 0)
                return true;

            return false;
        }

        /// <summary>
        /// It will check if a user have certain permission on the client. 
        /// This only checks the client of the application. It doesnt check the inhertraining permission.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="clientId"></param>
        /// <param name="capability"></param>
        /// <returns></returns>
        public bool UserHasCapabilityOnClient(int userId, int clientId, Capabilities capability)
        {
            // Wraps CheckPermissionAssocToEntity with the client entity type; one capability id is
            // sent as its decimal string and any nonzero result counts as allowed.
            return CheckPermissionAssocToEntity(userId, (int)capability, EntityType.CLIENT_TYPE, clientId) != 0;
        }

        public AppMsg.GetOnePassMemberServersResponse GetMemberServers(AppMsg.GetOnePassMemberServersRequest request, int userId, int localeId)
        {
            SqlCommand command = new SqlCommand("GetOnePassMemberServersRequest");
            string reqXml = XMLEncoder.encode(request);
            command.CommandType = CommandType.StoredProcedure;

            SqlParameter xmlText = new SqlParameter();
            xmlText.ParameterName = "@xmlText";
            xmlText.Value = reqXml;
            // InputOutput is required because one parameter carries the request XML in and the
            // response XML back out.
            xmlText.Direction = ParameterDirection.InputOutput;
            xmlText.SqlDbType = SqlDbType.Xml;
            command.Parameters.Add(xmlText);
            ExecuteStoredProcedure(command, 0, 0);
            var retResp = new AppMsg.GetOnePassMemberServersResponse();
            // Reads xmlText.Value after execution, so it decodes whatever the procedure wrote back
            // rather than the request.
            XMLDecoder.ReadXml(xmlText.Value.ToString(), retResp);

            return retResp;
        }

        public AppMsg.ClientMonitoringOperation GetClientMonitoringProperties(int clientId)
        {
            var retResp = new AppMsg.ClientMonitoringOperation();
            retResp.client = new ClientEntity();
            retResp.client.clientId = clientId;
            retResp.Cmonitorprop = new AppMsg.ClientMontioringProp();
            retResp.Cmonitorprop.enabled = 0;
            SqlCommand command = new SqlCommand("LMHyperVOperationOnClient");
            command.CommandType = CommandType.StoredProcedure;

            //IN parameters.
            command.Parameters.AddWithValue("@iClientId", clientId);
            command.Parameters.AddWithValue("@iOperation", 2);

            //OUT Parameters.
            SqlParameter monitoringpolicyId = new SqlParameter();
            monitoringpolicyId.ParameterName = "@o_monitoringPolicyId";
            monitoringpolicyId.Value = 0;
            monitoringpolicyId.Direction = ParameterDirection.Output;
            monitoringpolicyId.SqlDbType = SqlDbType.Int;
            command.Parameters.Add(monitoringpolicyId);

            SqlParameter operationStatus = new SqlParameter();
            operationStatus.ParameterName = "@o_wasOperationAlreadyDone";
            operationStatus.Value = 0;
            operationStatus.Direction = ParameterDirection.Output;
            operationStatus.SqlDbType = SqlDbType.Int;
            command.Parameters.Add(operationStatus);

            SqlParameter errorCode = new SqlParameter();
            errorCode.ParameterName = "@o_errorCode";
            errorCode.Value = 0;
            errorCode.Direction = ParameterDirection.Output;
            errorCode.SqlDbType = SqlDbType.Int;
            command.Parameters.Add(errorCode);

            SqlParameter errorString = new SqlParameter();
            errorString.ParameterName = "@o_errorMessage";
            // Size -1 makes the NVarChar output nvarchar(max), so the message is not truncated.
            errorString.Value = 0;
            errorString.Direction = ParameterDirection.Output;
            errorString.SqlDbType = SqlDbType.NVarChar;
            errorString.Size = -1;
            command.Parameters.Add(errorString);

            ExecuteStoredProcedure(command, 0, 0);
            // A positive policy id marks monitoring enabled and records the id. For example, an
            // output of 14 gives enabled 1 and policyId 14. Otherwise enabled takes the id value
            // itself, so 0 stays 0.
            if ((int)monitoringpolicyId.Value > 0)
            {
                retResp.Cmonitorprop.enabled = 1;
                retResp.Cmonitorprop.monitoringPolicy = new MonitoringPolicyEntity();
                // The boxed value is unboxed as int before widening to ulong; the enclosing branch
                // guarantees it is positive.
                retResp.Cmonitorprop.monitoringPolicy.policyId = (ulong)(int)monitoringpolicyId.Value;
            }
            else
                retResp.Cmonitorprop.enabled = (int)monitoringpolicyId.Value;

            return retResp;

        }

        //
        // Capability Mask
        //
        public AppMsg.CapabilityMask GetUserCapabilities(int userId, string level)
        {
            // Returns the user's capability bitmask from the BigInt @userCaps output of
            // sec_getUserObjects_forListOfEntities for the given level string.
            AppMsg.CapabilityMask mask = new AppMsg.CapabilityMask();
            SqlCommand command = new SqlCommand("sec_getUserObjects_forListOfEntities");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("@userId", userId);
            command.Parameters.AddWithValue("@level", level);
            SqlParameter oUserCaps = new SqlParameter();
            oUserCaps.ParameterName = "@userCaps";
            oUserCaps.Value = 0;
            oUserCaps.Direction = ParameterDirection.Output;
            oUserCaps.SqlDbType = SqlDbType.BigInt;
            command.Parameters.Add(oUserCaps);
            ExecuteStoredProcedure(command, 0, 0);
            // A NULL output means no capabilities and becomes mask 0; otherwise the Int64 value is
            // used as is.
            if (oUserCaps.Value == DBNull.Value)
                mask.value = 0;
            else
                mask.value = (long)oUserCaps.Value;
            return mask;
        }
        /// <summary>
        /// Sends up to five entity type/id pairs to sec_getPermissionsOnEntityWrapper2 and returns
        /// a tuple of error code, error string and result object. The result type depends on
        /// apiMode: 0 decodes into ApiMsg.Permissions, and any other value decodes into
        /// AppMsg.PermissionList.
        /// </summary>
        public (int, string, ProcessingInfoBase) GetPermissionsOnEntity(int userId, int entityType1, int entityId1, int entityType2, int entityId2, int entityType3, int entityId3, int entityType4, int entityId4, int entityType5, int entityId5, int inheritFromChildren = 0, int includeNotMappedPermission = 0, int apiMode = 1)
        {
            SqlCommand command = new SqlCommand("sec_getPermissionsOnEntityWrapper2");
            command.CommandType = CommandType.StoredProcedure;

            command.Parameters.AddWithValue("@userId", userId);
            command.Parameters.AddWithValue("@entityType1", entityType1);
            command.Parameters.AddWithValue("@entityId1", entityId1);
            command.Parameters.AddWithValue("@entityType2", entityType2);
            command.Parameters.AddWithValue("@entityId2", entityId2);
            command.Parameters.AddWithValue("@entityType3", entityType3);
            command.Parameters.AddWithValue("@entityId3", entityId3);
            command.Parameters.AddWithValue("@entityType4", entityType4);
            command.Parameters.AddWithValue("@entityId4", entityId4);
            command.Parameters.AddWithValue("@entityType5", entityType5);
            command.Parameters.AddWithValue("@entityId5", entityId5);
            command.Parameters.AddWithValue("@inheritFromChildren", inheritFromChildren);
            command.Parameters.AddWithValue("@includeNotMappedPermission", includeNotMappedPermission);
            command.Parameters.AddWithValue("@apiMode", apiMode);
            SqlParameter oXMLParm = new SqlParameter();
            oXMLParm.ParameterName = "@o_xml";
            oXMLParm.Value = string.Empty;
            oXMLParm.Direction = ParameterDirection.Output;
            // The procedure returns the permission set as XML in this output, which is decoded
            // only on the success path below.
            oXMLParm.SqlDbType = SqlDbType.Xml;
            command.Parameters.Add(oXMLParm);
            SqlParameter oErrorCodeParm = new SqlParameter();
            oErrorCodeParm.ParameterName = "@o_errorCode";
            oErrorCodeParm.Value = 0;
            oErrorCodeParm.Direction = ParameterDirection.Output;
            oErrorCodeParm.SqlDbType = SqlDbType.Int;
            command.Parameters.Add(oErrorCodeParm);
            SqlParameter oErrorStringParm = new SqlParameter();
            oErrorStringParm.ParameterName = "@o_errorString";
            oErrorStringParm.Value = string.Empty;
            oErrorStringParm.Direction = ParameterDirection.Output;
            oErrorStringParm.SqlDbType = SqlDbType.NVarChar;
            // The error text output is limited to 255 characters.
            oErrorStringParm.Size = 255;
            command.Parameters.Add(oErrorStringParm);
            ExecuteStoredProcedure(command, 0, 0);

            ProcessingInfoBase returnResp = null;
            // The result object is created before the error check, so callers always receive a
            // non-null object of the type that matches apiMode.
            if (apiMode == 0)
                returnResp = new ApiMsg.Permissions();
            else
                returnResp = new AppMsg.PermissionList();

            // Success is detected by a NULL error code, not by 0. When the code is NULL the XML is
            // decoded and (0, "", result) is returned. Any non-NULL code, including an explicit 0,
            // takes the else branch and returns an undecoded object with that code and text.
            if (oErrorCodeParm.Value == DBNull.Value)
            {
                XMLDecoder.ReadXml(oXMLParm.Value.ToString(), returnResp);
                return (0, string.Empty, returnResp);
            }
            else
                return ((int)oErrorCodeParm.Value, oErrorStringParm.Value.ToString(), returnResp);

        }
        
        /// <summary>
        /// Calls the scalar function getGenericXMLFromEntityType with up to five type/id pairs.
        /// Unused pairs default to 0, and exclude, includeAll and a quoted returnVariable name are
        /// passed as well. The XML string it returns is decoded into a GenericEntity.
        /// </summary>
        public GenericEntity GetGenericXMLFromEntityType(int entityType1, int entityId1, int entityType2 = 0, int entityId2 = 0, int entityType3 = 0, int entityId3 = 0, int entityType4 = 0, int entityId4 = 0, int entityType5 = 0, int entityId5 = 0, int exclude = 0, int includeAll = 0, string returnVariable = "entity")
        {
            // returnVariable is the only value placed inside quotes, so its single quotes are
            // doubled first. For example, o'x becomes 'o''x'.
            string cmd = string.Format("select dbo.getGenericXMLFromEntityType({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},'{12}')",
                        entityType1,
                        entityId1,
                        entityType2,
                        entityId2,
                        entityType3,
                        entityId3,
                        entityType4,
                        entityId4,
                        entityType5,
                        entityId5,
                        exclude,
                        includeAll,
                        FormatSQLString(returnVariable));

            // ExecuteScalar<string> reads the first column of the first row, which is the
            // function's XML text.
            String xmlString = this.ExecuteScalar<string>(cmd);
            var entity = new GenericEntity();
            XMLDecoder.ReadXml(xmlString, entity);
            return entity;
        }

        #region Cloud Properties
        /// <summary>
        /// Lists every static provider attribute. Each attribute's string is taken from the type
        /// map row with providerTypeId -1 when such a row exists, and falls back to the static
        /// attribute's own string otherwise.
        /// </summary>
        public AppMsg.UMDSProviderAttributeMap GetStaticAttributeList()
        {
            var umdsProviderAttributeMap = new AppMsg.UMDSProviderAttributeMap();
            umdsProviderAttributeMap.attributeMap = new List<AppMsg.CustomProviderAttribute>();
            // The LEFT OUTER JOIN keeps attributes that have no mapping row, and ISNULL then falls
            // back to the static attributeString for them.
            string strSql = @"select id,flags,name,ISNULL(UMProviderTypeAttributeMap.attributeString ,UMProviderStaticAttribute.attributeString ) as attributeString "
                          + @" from UMProviderStaticAttribute  WITH(NOLOCK) "
                          + @" LEFT OUTER JOIN UMProviderTypeAttributeMap with(NOLOCK) "
                          + @" On providerTypeId = -1 and id=attributeId";
            var dtAttrList = ExecuteSelect(strSql);
            // Checking dtAttrList?.Rows in the loop condition makes a null table yield an empty
            // attribute list instead of throwing.
            for (int i = 0; dtAttrList?.Rows != null && i < dtAttrList.Rows.Count; i++)
            {
                var customProviderAttribute = new AppMsg.CustomProviderAttribute();
                // Direct unboxing requires the id column to come back as a 32-bit int.
                customProviderAttribute.attrId = (int)dtAttrList.Rows[i]["id"];
                customProviderAttribute.attributeName = dtAttrList.Rows[i]["name"].ToString();
                customProviderAttribute.customAttributeString = dtAttrList.Rows[i]["attributeString"].ToString();
                // flags is unboxed as long, so the column must be bigint. Convert.ToInt32 then
                // throws OverflowException for values outside the int range.
                customProviderAttribute.attrTypeFlags = Convert.ToInt32((long)dtAttrList.Rows[i]["flags"]);
                umdsProviderAttributeMap.attributeMap.Add(customProviderAttribute);
            }
            return umdsProviderAttributeMap;
        }
        #endregion //END Cloud Properties

        /// <summary>
        /// Records a session through QSDK_CreateSession and checks the errorCode column of the
        /// single returned row. On success it returns the caller's token with a "QSDK " prefix. On
        /// any failure it logs the error and throws a HandlerException with HTTP status 500.
        /// </summary>
        public string CreateQSDKSession(int userId, string clientName, int clientType, int timeout, string deviceId, string guid, string tokenStr, int loginType = 0)
        {
            // Starting at -1 means an empty or multi-row result is treated as a failure, because
            // errorCode stays -1 unless exactly one row is read.
            int errorCode = -1;
            DataTable retTable = new DataTable();
            using (SqlCommand sqlcommand = new SqlCommand())
            {
                sqlcommand.CommandText = @"QSDK_CreateSession";
                sqlcommand.CommandType = CommandType.StoredProcedure;
                Logger.Write(Severity.Verbose, $"Received params: userId[{userId}], guid[{guid}], clientName[{clientName}], clientType[{clientType}], " +
                    $"timeout[{timeout}], deviceId [{deviceId}], loginType [{loginType}]", nameof(CreateQSDKSession));

                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.String, ParameterName = "@guid", Value = guid });
                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.Int32, ParameterName = "@userId", Value = userId });
                // Null or empty client names and device ids are sent as empty strings rather than
                // DBNull.
                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.String, ParameterName = "@clientHostName", Value = string.IsNullOrEmpty(clientName) ? string.Empty : clientName });
                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.Int32, ParameterName = "@consoleType", Value = (int)clientType });
                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.Int32, ParameterName = "@timeout", Value = timeout });
                // Location is always sent empty.
                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.String, ParameterName = "@location", Value = string.Empty });
                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.String, ParameterName = "@deviceId", Value = string.IsNullOrEmpty(deviceId) ? string.Empty : deviceId });
                sqlcommand.Parameters.Add(new SqlParameter() { DbType = DbType.Int32, ParameterName = "@loginType", Value = loginType });

                retTable = ExecuteSelect(sqlcommand);
                if (retTable?.Rows?.Count == 1)
                {
                    errorCode = Convert.ToInt32(retTable.Rows[0]["errorCode"]);
                }

                if (errorCode != 0)
                {
                    var qSDKFailure = new StringBuilder("Error occured on QSDK Session creation in DB. ");

                    // Two known codes get specific reasons: user not found or disabled, and an
                    // invalid session GUID. Any other nonzero code, including the initial -1, is
                    // reported as an unknown error.
                    if (errorCode == (int)QSDKErrors.QERROR_DB_FETCH_USER_FAILED)
                    {
                        qSDKFailure.Append($"Failure Reason: " + $"userId [{userId}] not found or disabled");
                    }
                    else if (errorCode == (int)QSDKErrors.QERROR_SERVER_INVALIDSESSID)
                    {
                        qSDKFailure.Append($"Failure Reason: " + $"Invalid Session GUID passed: [{guid}]");
                    }
                    else
                    {
                        qSDKFailure.Append($"Failure Reason: Unknown error");
                    }

                    Logger.Write(Severity.Error, qSDKFailure.ToString(), nameof(CreateQSDKSession));
                    // The thrown exception carries the database error code and the same text that
                    // was logged.
                    throw new HandlerException((HttpStatusCode)500, errorCode, qSDKFailure.ToString(), (GenericEntity)null, nameof(CreateQSDKSession));
                }
                else
                {
                    // The result is built from tokenStr alone, so "abc" becomes "QSDK abc"; guid
                    // is used only for the database record and messages.
                    return $"QSDK {tokenStr}";
                }
            }
        }

        /// <summary>
        /// Logs in a directory user through sec_ADUserLogin, passing name, domain, group list,
        /// GUID, e-mail and canonical name. The procedure's user id, capability mask, error code
        /// and error text are returned through out parameters.
        /// </summary>
        public void ADUserLogin(string username, string domain, string groups, string userGuid, string email, out int userId, out long capability, out int errorCode, out string errorString, string canonicalName = "")
        {
            // All outs are reset first, so a caller sees 0 or an empty string for any output the
            // procedure leaves unset.
            userId = 0;
            capability = 0;
            errorString = string.Empty;
            errorCode = 0;

            SqlCommand sqlCommand = new SqlCommand()
            {
                CommandText = "sec_ADUserLogin",
                CommandType = CommandType.StoredProcedure
            };

            // The array holds exactly 15 parameters at indexes 0 to 14, so adding a parameter
            // means enlarging the array as well.
            SqlParameter[] sp = new SqlParameter[15];
            sp[0] = new SqlParameter() { DbType = DbType.String, Size = 1024, ParameterName = "@i_userName", Value = username };
            sp[1] = new SqlParameter() { DbType = DbType.String, Size = 1024, ParameterName = "@i_domainName    ", Value = domain };
            sp[2] = new SqlParameter() { DbType = DbType.String, Size = 1024, ParameterName = "@i_groupList ", Value = groups };
            sp[3] = new SqlParameter() { DbType = DbType.Int64, ParameterName = "@i_capability", Value = 0 };
            sp[4] = new SqlParameter() { DbType = DbType.Int32, ParameterName = "@i_isDominoLogin ", Value = 0 };
            // The outputs are sp[5] for the capability mask and sp[12] to sp[14] for user id,
            // error code and error text. All other entries are inputs, several of them fixed at 0
            // or 1.
            sp[5] = new SqlParameter() { DbType = DbType.Int64, ParameterName = "@o_userCap", Direction = ParameterDirection.Output, Value = 0 };

            sp[6] = new SqlParameter() { DbType = DbType.String, Size = 1024, ParameterName = "@i_xmlText", Value = "" };
            sp[7] = new SqlParameter() { DbType = DbType.String, Size = 1024, ParameterName = "@i_userGuid    ", Value = userGuid };
            sp[8] = new SqlParameter() { DbType = DbType.String, Size = 1024, ParameterName = "@i_userEMail", Value = email };
            sp[9] = new SqlParameter() { DbType = DbType.Int32, ParameterName = "@i_isSearch", Value = 0 };
            sp[10] = new SqlParameter() { DbType = DbType.Int32, ParameterName = "@i_updateSmtp", Value = 1 };
            // A null or empty canonical name is sent as an empty string.
            sp[11] = new SqlParameter() { DbType = DbType.String, ParameterName = "@i_canonicalName", Value = string.IsNullOrEmpty(canonicalName) ? string.Empty : canonicalName };
            sp[12] = new SqlParameter() { DbType = DbType.Int32, ParameterName = "@o_userId", Value = -1, Direction = ParameterDirection.Output };
            sp[13] = new SqlParameter() { DbType = DbType.Int32, ParameterName = "@o_errorCode", Value = -1, Direction = ParameterDirection.Output };
            sp[14] = new SqlParameter() { DbType = DbType.String, Size = 1024, ParameterName = "@o_errorString", Value = string.Empty, Direction = ParameterDirection.Output };

            foreach (SqlParameter s in sp)
                sqlCommand.Parameters.Add(s);
            ExecuteStoredProcedure(sqlCommand, 0, 0);

            // Each output is looked up by name after execution, and null or DBNull maps to 0 or an
            // empty string. Convert handles whatever numeric type the provider returns.
            userId = (sqlCommand.Parameters["@o_userId"].Value == null || sqlCommand.Parameters["@o_userId"].Value == DBNull.Value) ? 0 : Convert.ToInt32(sqlCommand.Parameters["@o_userId"].Value);
            errorCode = (sqlCommand.Parameters["@o_errorCode"].Value == null || sqlCommand.Parameters["@o_errorCode"].Value == DBNull.Value) ? 0 : Convert.ToInt32(sqlCommand.Parameters["@o_errorCode"].Value);
            errorString = (sqlCommand.Parameters["@o_errorString"].Value == null || sqlCommand.Parameters["@o_errorString"].Value == DBNull.Value) ? string.Empty : sqlCommand.Parameters["@o_errorString"].Value.ToString();
            capability = (sqlCommand.Parameters["@o_userCap"].Value == null || sqlCommand.Parameters["@o_userCap"].Value == DBNull.Value) ? 0 : Convert.ToInt64(sqlCommand.Parameters["@o_userCap"].Value);
        }

        /// <summary>
        /// Encodes the logoff request as XML and passes it to AppLogoffUserSessions in one XML
        /// parameter. Returns true when the integer that ExecuteStoredProcedure returns is greater
        /// than 0.
        /// </summary>
        public bool RemoveSessions(ApiMsg.LogoffUsersRequest req)
        {
            string cmdTxt = (new XMLEncoder()).encodeObject(req);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "AppLogoffUserSessions";
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter sessions = new SqlParameter { ParameterName = "sessions", Value = cmdTxt, DbType = DbType.Xml };
            cmd.Parameters.Add(sessions);
            int retVal = this.ExecuteStoredProcedure(cmd, 0, 0);
            return (retVal > 0);
        }

        /// <summary>
        /// Doubles single quotes so the text can sit inside a T-SQL string literal; for example,
        /// it's becomes it''s. A null input returns null.
        /// </summary>
        private string FormatSQLString(string sql)
        {
            return sql?.Replace("'", "''");
        }

        /// <summary>
        /// Checks one permission id by passing its decimal string as a one-item list, with
        /// allCapabilities false.
        /// </summary>
        public int CheckPermissionAssocToEntity(int userId, int permissionId, EntityType entityType, int entityId)
        {
            return CheckPermissionOnEntity(userId, permissionId.ToString(), entityType, entityId, false);
        }

        public int UserHasCapabililty(int iUserId, int iAnyCapability = 0, string sPermissionId = "")
        {
            SqlCommand spCmd = new SqlCommand("sec_userHasCapability");
            spCmd.CommandType = CommandType.StoredProcedure;
            spCmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", Value = iUserId, SqlDbType = SqlDbType.Int });
            spCmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_capability", Value = 0, SqlDbType = SqlDbType.BigInt });
            spCmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_anyCapability", Value = iAnyCapability, SqlDbType = SqlDbType.Int });
            spCmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_permissionId", Value = sPermissionId, SqlDbType = SqlDbType.VarChar });

            // The output parameter has no initial value; only its direction and type are set
            // before execution.
            SqlParameter oUserHasCapability = new SqlParameter() { ParameterName = "@o_userHasCapability", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output };
            spCmd.Parameters.Add(oUserHasCapability);

            int returnVal = 0;
            ExecuteStoredProcedure(spCmd, 0, 0);

            if (oUserHasCapability.Value != DBNull.Value)
                returnVal = (int)oUserHasCapability.Value;

            return returnVal;
        }

        public int CheckRepPlanEntitiesSecurity(int planId, int userId, long planSubtype = 0)
        {
            SqlCommand spCmd = new SqlCommand("sec_CheckRepPlanEntitiesSecurity");
            int HasPermission = 0;
            spCmd.CommandType = CommandType.StoredProcedure;
            spCmd.Parameters.AddWithValue("@i_entityId", planId);
            spCmd.Parameters.AddWithValue("@i_entityType", (int)EntityType.RETENTION_PLAN);
            spCmd.Parameters.AddWithValue("@i_planSubtype", planSubtype);
            spCmd.Parameters.AddWithValue("@i_userId", userId);
            spCmd.Parameters.AddWithValue("@i_selectOutput", 0);

            SqlParameter oHasPermission = new SqlParameter("@o_hasPermission", SqlDbType.Int, 1024);
            oHasPermission.Value = 0;
            oHasPermission.Direction = ParameterDirection.Output;
            spCmd.Parameters.Add(oHasPermission);
            ExecuteStoredProcedure(spCmd, 0, 0);

            // A NULL output maps to 0. Otherwise the value is turned into text and converted back
            // to int with CVWebUtil.ConvertToType.
            if (oHasPermission.Value == DBNull.Value)
                HasPermission = 0;
            else
                HasPermission = CVWebUtil.ConvertToType<int>(oHasPermission.Value.ToString());

            return HasPermission;
        }

        internal int CheckPermissionOnEntity(int userId, string permissionList, EntityType entityType, int entityId, bool allCapabilities)
        {
            SqlCommand spCmd = new SqlCommand("sec_checkPermissionOnEntity");
            int HasPermission = 0;
            spCmd.CommandType = CommandType.StoredProcedure;
            spCmd.Parameters.AddWithValue("@userId", userId);
            spCmd.Parameters.AddWithValue("@permissionIdList", permissionList);
            // @isAllowed is seeded with 0 and marked InputOutput so the procedure can write the
            // result back into it; AddWithValue infers Int from the seed.
            var isAllowedParm = spCmd.Parameters.AddWithValue("@isAllowed", HasPermission);
            isAllowedParm.Direction = ParameterDirection.InputOutput;
            spCmd.Parameters.AddWithValue("@entityType1", (int)entityType);
            spCmd.Parameters.AddWithValue("@entityId1", entityId);
            spCmd.Parameters.AddWithValue("@AndOperation", allCapabilities ? 1 : 0);
            ExecuteStoredProcedure(spCmd, 0, 0);
            // A NULL @isAllowed is treated as not allowed (0); otherwise the value is unboxed as
            // int and returned unchanged.
            if (isAllowedParm.Value == DBNull.Value)
                HasPermission = 0;
            else
                HasPermission = (int)isAllowedParm.Value;

            return HasPermission;
        }

        /// <summary>
        /// Starts adminId at 0 and lets getAdminUserId fill it through the ref argument, so 0 is
        /// returned if that call leaves it unchanged.
        /// </summary>
        public int GetAdminUserId()
        {
            int adminId = 0;
            getAdminUserId(ref adminId);
            return adminId;
        }

        #region CVCloud
        public AppMsg.CloudAuthorization GetCloudAuthorizationInfo(string email)
        {
            AppMsg.CloudAuthorization retResponse = new AppMsg.CloudAuthorization();
            SqlCommand command = new SqlCommand("AppGetCloudAuthorizationInfo");
            command.Parameters.AddWithValue("@email", email);
            SqlParameter xmlResp = new SqlParameter();
            xmlResp.ParameterName = "@xmlText";
            xmlResp.Direction = ParameterDirection.Output;
            xmlResp.SqlDbType = SqlDbType.Xml;
            command.Parameters.Add(xmlResp);
            // The command type is left at its default, so the procedure name is run as command
            // text with the bound parameters.
            ExecuteStoredProcedure(command, 0, 0);

            return XmlManagedMsg.XMLDecoder.ReadXml(xmlResp.Value.ToString(), new AppMsg.CloudAuthorization()) as AppMsg.CloudAuthorization;
        }
        #endregion
    }
}
