/*
 * Implements the client, cloud connector and task manager utility parts of CommservDBContext
 * against the CommServ database. Most methods build a parameterized query or stored procedure
 * command and run it through the shared ExecuteSelect, ExecuteScalar or ExecuteStoredProcedure
 * helpers. They map rows or an XML output parameter into message objects, and log and return an
 * empty response when nothing is found. Client properties are read with GetClientProperty and
 * written through SetClientPropertyWithWrapper; SetPatchOptions combines the two to change one bit
 * of a mask. The task manager lookups follow CommServDBORMContext navigations instead of SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using DM2ContentIndexingMsg;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        #region ICVClientDbContext

        // Client properties written and read by the patching and infrastructure-machine methods.
        private const string PROP_ADVANCED_PATCHING_OPTIONS = "Advanced Patching Options";
        private const string PROP_IS_INFRASTRUCTURE_MACHINE = "Is Infrastructure Machine";
        // Subclient property holding the data access nodes XML of a distributed client.
        private const string PROP_DATA_ACCESS_NODES = "Data Access Nodes";
        // Web server package id, as in GetAnalyticWebServerURL.
        private const int WEBSERVER_PACKAGE_ID = 252;

        /// <summary>
        /// Reads the client's patching option bits (one client property holding an int mask).
        /// </summary>
        public AppMsg.GetAdvancedPatchingOptionsResponse GetAdvancedUpdateOptions(int clientID)
        {
            // clientId is set even when no options are found; patchingOptions is then left as the
            // message type initialises it.
            var response = new AppMsg.GetAdvancedPatchingOptionsResponse { clientId = clientID };
            // A missing or non-numeric property means no option is set.
            if (GetClientProperty(clientID, PROP_ADVANCED_PATCHING_OPTIONS, out string value) && int.TryParse(value, out int options))
                response.patchingOptions = options;
            Logger.Write(Severity.Verbose, $"Advanced patching options for client [{clientID}] : [{response.patchingOptions}]");
            return response;
        }

        /// <summary>
        /// Sets (value true) or clears (value false) the option bit type in the client's patching
        /// options; true when the property was written without error.
        /// </summary>
        public bool SetPatchOptions(int clientID, int type, bool value)
        {
            // Types of zero or below are refused before anything is read or written.
            if (type <= 0)
            {
                Logger.Write(Severity.Error, $"Invalid patch option type [{type}] for client [{clientID}]");
                return false;
            }
            int current = GetAdvancedUpdateOptions(clientID).patchingOptions;
            // Example: current 5 (binary 101) with type 2 and value true gives 7; with type 4 and
            // value false it gives 1. A type with several bits sets or clears them all.
            int updated = value ? (current | type) : (current & ~type);
            // The new mask is stored as decimal text, with the same attribute type argument of 10
            // that SetClientIsInfrastructureMachineFlag passes.
            int errCode = SetClientPropertyWithWrapper(clientID, PROP_ADVANCED_PATCHING_OPTIONS, 10, updated.ToString(), out string errString);
            if (errCode != 0)
            {
                Logger.Write(Severity.Error, $"Failed to set patch option [{type}]=[{value}] for client [{clientID}]. Error [{errCode}] [{errString}]");
                return false;
            }
            Logger.Write(Severity.Info, $"Patch options of client [{clientID}] changed from [{current}] to [{updated}]");
            return true;
        }

        public List<CvEntitiesMsg.ClientEntity> GetClientEntitiesForIds(List<int> clientIds)
        {
            var result = new List<CvEntitiesMsg.ClientEntity>();
            if (clientIds == null || clientIds.Count == 0)
                return result;

            // The ids go in as one parameter and are split in SQL; ids with no client are skipped.
            const string query = @"SELECT CL.id AS clientId, CL.name AS clientName, CL.displayName AS displayName, CL.net_hostname AS hostName, CL.[GUID] AS clientGuid
                                   FROM APP_Client CL WITH (NOLOCK)
                                   INNER JOIN dbo.SplitIDString(@clientIds) Clients ON CAST(Clients._ID AS INT) = CL.id";
            // The ids are joined as text such as "1,2,3" and split by dbo.SplitIDString; the inner
            // join drops ids with no client.
            DataTable table = ExecuteSelect(query, ("@clientIds", string.Join(",", clientIds)));
            foreach (DataRow row in table.Rows)
            {
                // clientId comes from the join on CL.id, so it is never DBNull; the text columns
                // map DBNull to null.
                result.Add(new CvEntitiesMsg.ClientEntity
                {
                    clientId = Convert.ToInt32(row["clientId"]),
                    clientName = row["clientName"] == DBNull.Value ? null : row["clientName"].ToString(),
                    displayName = row["displayName"] == DBNull.Value ? null : row["displayName"].ToString(),
                    hostName = row["hostName"] == DBNull.Value ? null : row["hostName"].ToString(),
                    GUID = row["clientGuid"] == DBNull.Value ? null : row["clientGuid"].ToString()
                });
            }
            Logger.Write(Severity.Verbose, $"Fetched [{result.Count}] client entities for [{clientIds.Count}] ids");
            return result;
        }

        /// <summary>
        /// Data access nodes XML stored on the default (or, with isArchival, the archiving)
        /// subclient of the distributed client's instance; empty when there is none.
        /// </summary>
        public AppMsg.DataAccessNodes GetDataAccessNodes(int clientId, int instanceId, bool isArchival)
        {
            // Same subclient choice as GetDefaultSubclientEntityForDistributedClient.
            const string query = @"SELECT TOP 1 SCP.attrVal
                FROM APP_Application App WITH (NOLOCK)
                INNER JOIN APP_BackupSetName AppB WITH (NOLOCK) ON App.backupSet = AppB.id
                LEFT JOIN APP_BackupSetProp AppBP WITH (NOLOCK)
                    ON AppB.id = AppBP.componentNameId AND AppBP.attrName = 'Is Archiving Enabled' AND AppBP.attrVal = '1' AND AppBP.modified = 0
                INNER JOIN APP_SubClientProp SCP WITH (NOLOCK)
                    ON SCP.componentNameId = App.id AND SCP.attrName = @attrName AND SCP.modified = 0
                WHERE App.instance = @instanceId AND App.clientId = @clientId AND App.subclientstatus & 8 = 8
                    AND ((@isArchival = 1 AND AppBP.componentNameId IS NOT NULL) OR (@isArchival = 0 AND AppBP.componentNameId IS NULL))";
            var command = new SqlCommand(query);
            command.Parameters.AddWithValue("@clientId", clientId);
            command.Parameters.AddWithValue("@instanceId", instanceId);
            // AddWithValue sends the bool as a SQL bit, which the query's = 1 and = 0 tests
            // compare against.
            command.Parameters.AddWithValue("@isArchival", isArchival);
            command.Parameters.AddWithValue("@attrName", PROP_DATA_ACCESS_NODES);

            var nodes = new AppMsg.DataAccessNodes();
            DataTable table = ExecuteSelect(command);
            // Only the first column of the first row is read; no row or a NULL value gives an
            // empty string.
            string xml = (table.Rows.Count > 0 && table.Rows[0][0] != DBNull.Value) ? table.Rows[0][0].ToString() : string.Empty;
            if (string.IsNullOrWhiteSpace(xml))
            {
                Logger.Write(Severity.Verbose, $"No data access nodes for client [{clientId}] instance [{instanceId}] archival [{isArchival}]");
                return nodes;
            }
            // Drop an XML declaration, as GetVirtualServerProxies does.
            if (xml.StartsWith("<?xml"))
                xml = xml.Substring(xml.IndexOf('>') + 1);
            // After the declaration is cut at its first '>', for example "<?xml ...?><a/>" becomes
            // "<a/>". ReadXml's return value is not used, and the nodes object passed to it is
            // returned.
            XMLDecoder.ReadXml(xml, nodes);
            return nodes;
        }

        /// <summary>
        /// Admin console additional settings visible to the user: AppGetConsoleSettingsList with
        /// onlyConsoleSettings set.
        /// </summary>
        public AppMsg.GetAdditionalSettingsResponse GetAdditionalSettingsForAC(int userId)
        {
            var cmd = new SqlCommand("AppGetConsoleSettingsList") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "i_userId", Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "onlyConsoleSettings", Value = 1, Direction = ParameterDirection.Input });
            // The XML output parameter starts as an empty string; after the call its Value holds
            // the procedure's XML or DBNull.
            var responseParam = new SqlParameter() { ParameterName = "xmlStr", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(responseParam);

            ExecuteStoredProcedure(cmd);

            var response = new AppMsg.GetAdditionalSettingsResponse();
            // DBNull.ToString() gives an empty string, so a NULL output also takes the
            // empty-response path.
            string xml = responseParam.Value?.ToString();
            if (string.IsNullOrEmpty(xml))
            {
                Logger.Write(Severity.Verbose, $"No admin console settings returned for user [{userId}]");
                return response;
            }
            // The cast uses as, so a decoded object of another type gives null rather than an
            // exception.
            return XMLDecoder.ReadXml(xml, response) as AppMsg.GetAdditionalSettingsResponse;
        }

        /// <summary>
        /// Properties of the client's Salesforce instance (request.clientId).
        /// </summary>
        public AppMsg.GetSalesforcePropertiesResponse GetSalesforceProperties(AppMsg.GetSalesforcePropertiesRequest request)
        {
            // properties starts as an empty list, so callers get a list even on the early returns.
            var response = new AppMsg.GetSalesforcePropertiesResponse { properties = new List<AppMsg.NameValueMap>() };
            if (request == null)
            {
                Logger.Write(Severity.Error, "GetSalesforceProperties called with no request");
                return response;
            }
            // GetSalesforceInstanceForNameChange returns 0 when the client has no such instance,
            // which ends the lookup here.
            response.instanceId = GetSalesforceInstanceForNameChange(request.clientId);
            if (response.instanceId == 0)
            {
                Logger.Write(Severity.Warning, $"No Salesforce instance found for client [{request.clientId}]");
                return response;
            }

            // Every property row of the instance with modified = 0 becomes a name and value pair;
            // a NULL value becomes null.
            const string query = @"SELECT attrName AS name, attrVal AS value
                                   FROM APP_InstanceProp WITH (NOLOCK)
                                   WHERE componentNameId = @instanceId AND modified = 0";
            foreach (DataRow row in ExecuteSelect(query, ("@instanceId", response.instanceId)).Rows)
            {
                response.properties.Add(new AppMsg.NameValueMap
                {
                    name = row["name"].ToString(),
                    value = row["value"] == DBNull.Value ? null : row["value"].ToString()
                });
            }
            Logger.Write(Severity.Verbose, $"Fetched [{response.properties.Count}] properties of Salesforce instance [{response.instanceId}]");
            return response;
        }

        /// <summary>
        /// Cloud apps access nodes: the proxy list of getCloudAppsProxyList for the request's
        /// instance type, for the user of the request's processing info.
        /// </summary>
        public ApiMsg.GetCloudAppsAccessNodesResp GetCloudAppsAccessNodes(ApiMsg.GetCloudAppsAccessNodesReq request)
        {
            var response = new ApiMsg.GetCloudAppsAccessNodesResp { accessNodes = new List<CvEntitiesMsg.ClientEntity>() };
            if (request == null)
            {
                Logger.Write(Severity.Error, "GetCloudAppsAccessNodes called with no request");
                return response;
            }
            // A request without processing info, user or locale falls back to id 0 for that value.
            int userId = request.processinginstructioninfo?.user?.userId ?? 0;
            int localeId = request.processinginstructioninfo?.locale?.localeId ?? 0;
            // The instance type and OS flag go to the proxy list call as given; a null result or
            // client list leaves accessNodes empty.
            var proxies = getCloudAppsProxyList(request.instanceType, userId, localeId, request.osFlag);
            if (proxies?.clients != null)
                response.accessNodes.AddRange(proxies.clients);
            return response;
        }

        /// <summary>
        /// Default backup set of the laptop client, with its default subclient; 0 and 0 when the
        /// client has none.
        /// </summary>
        public int GetCloudLaptopBackupSetId(int clientId, out int subclientId)
        {
            subclientId = 0;
            // ORDER BY App.id makes the lowest matching subclient id, together with its backup
            // set, the one returned.
            const string query = @"SELECT TOP 1 App.backupSet AS backupSetId, App.id AS subclientId
                FROM APP_Application App WITH (NOLOCK)
                INNER JOIN APP_BackupSetName BS WITH (NOLOCK) ON App.backupSet = BS.id AND BS.status & 8 = 8
                WHERE App.clientId = @clientId AND App.subclientStatus & 8 = 8
                ORDER BY App.id";
            DataTable table = ExecuteSelect(query, ("@clientId", clientId));
            if (table.Rows.Count == 0)
            {
                Logger.Write(Severity.Verbose, $"No default backup set found for laptop client [{clientId}]");
                return 0;
            }
            // subclientId is set only once a row is found; otherwise it stays 0.
            subclientId = Convert.ToInt32(table.Rows[0]["subclientId"]);
            return Convert.ToInt32(table.Rows[0]["backupSetId"]);
        }

        /// <summary>
        /// Backup content of the client's associated plan for the given agent type, read with
        /// AppGetPlanContent for the logged in user.
        /// </summary>
        public AppMsg.GetSourceBackupContentResp GetSourceBackupContentFromDB(int loggedInUserId, int clientId, int appTypeId)
        {
            var response = new AppMsg.GetSourceBackupContentResp();
            // ISNULL around the subquery turns a client with no plan property into 0, so the
            // scalar is never NULL.
            const string planQuery = @"SELECT ISNULL((SELECT TOP 1 CAST(attrVal AS INT) FROM APP_ClientProp WITH (NOLOCK)
                                       WHERE componentNameId = @clientId AND attrName = 'Associated plan' AND modified = 0), 0)";
            int planId = ExecuteScalar<int>(planQuery, ("@clientId", clientId));
            // Plan ids of 0 or below mean no plan, and AppGetPlanContent is not called.
            if (planId <= 0)
            {
                Logger.Write(Severity.Warning, $"Client [{clientId}] has no associated plan, no backup content to return");
                return response;
            }

            var cmd = new SqlCommand("AppGetPlanContent") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = loggedInUserId, Direction = ParameterDirection.Input });
            // The locale is sent as 0 for every call.
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int) { Value = planId, Direction = ParameterDirection.Input });
            // The agent type is sent as text; for example, 33 goes as "33".
            cmd.Parameters.Add(new SqlParameter("@i_idaType", SqlDbType.NVarChar) { Value = appTypeId.ToString(), Direction = ParameterDirection.Input });
            var xmlParam = new SqlParameter { ParameterName = "@o_xmlResp", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(xmlParam);

            ExecuteStoredProcedure(cmd);

            // A NULL output turns into an empty string through ToString and returns the empty
            // response.
            string xml = xmlParam.Value?.ToString();
            if (string.IsNullOrEmpty(xml))
            {
                Logger.Write(Severity.Warning, $"AppGetPlanContent returned no content for plan [{planId}] of client [{clientId}], appType [{appTypeId}]");
                return response;
            }
            return XMLDecoder.ReadXml(xml, response) as AppMsg.GetSourceBackupContentResp;
        }

        /// <summary>
        /// Instance id of the client's Salesforce instance, 0 when it has none.
        /// </summary>
        public int GetSalesforceInstanceForNameChange(int clientId)
        {
            // Same Salesforce test as GetSubclientDetail: the instance's cloud apps type property.
            const string query = @"SELECT ISNULL((SELECT TOP 1 SC.instance
                FROM APP_Application SC WITH (NOLOCK)
                INNER JOIN APP_InstanceProp IP WITH (NOLOCK)
                    ON SC.instance = IP.componentNameId AND IP.attrName = 'Cloud Apps Instance Type' AND IP.attrVal = @cloudAppType AND IP.modified = 0
                WHERE SC.clientId = @clientId
                ORDER BY SC.instance), 0)";
            // attrVal is compared as text, so the enum value is converted with ToString. TOP 1
            // with ORDER BY SC.instance picks the lowest instance id, and ISNULL makes 0 the
            // no-match result.
            int instanceId = ExecuteScalar<int>(query, ("@clientId", clientId),
                ("@cloudAppType", ((int)CloudAppsConstants.CloudAppType.CLOUD_APPS).ToString()));
            Logger.Write(Severity.Verbose, $"Salesforce instance of client [{clientId}] : [{instanceId}]");
            return instanceId;
        }

        /// <summary>
        /// One row per id of the comma separated list: client name, OS type, whether the client
        /// exists, whether it has the file system package, and isValid when both hold and the
        /// client is not deleted.
        /// </summary>
        public DataTable ValidateClientForEpicServer(string clientIds)
        {
            // The batch starts with READ UNCOMMITTED, which covers every table read instead of
            // per-table NOLOCK hints.
            const string query = @"SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

                SELECT CAST(Clients._ID AS INT) AS clientId,
                    CL.name AS clientName,
                    OS.[Type] AS osType,
                    CASE WHEN CL.id IS NULL THEN 0 ELSE 1 END AS clientExists,
                    CASE WHEN FS.isInstalled IS NULL THEN 0 ELSE 1 END AS isFSInstalled,
                    CASE WHEN CL.id IS NOT NULL AND (CL.status & 0x4) = 0 AND FS.isInstalled IS NOT NULL THEN 1 ELSE 0 END AS isValid
                FROM dbo.SplitIDString(@clientIds) Clients
                LEFT JOIN APP_Client CL ON CL.id = CAST(Clients._ID AS INT)
                LEFT JOIN simOperatingSystem OS ON OS.id = CL.simOperatingSystemId
                LEFT JOIN (SELECT DISTINCT ClientId, 1 AS isInstalled FROM simInstalledPackages
                           WHERE simPackageId IN (@fsPackageId1, @fsPackageId2)) FS ON FS.ClientId = CL.id";
            // The LEFT JOINs keep a row for each listed id, even one with no client, and a null
            // list is sent as empty. Example: "5,9", where only client 5 exists and has either
            // package, gives 5 with isValid 1 if not deleted, and 9 with clientExists 0.
            DataTable table = ExecuteSelect(query, ("@clientIds", clientIds ?? string.Empty), ("@fsPackageId1", 702), ("@fsPackageId2", 1101));
            Logger.Write(Severity.Verbose, $"Epic server validation for clients [{clientIds}] returned [{table.Rows.Count}] rows");
            return table;
        }

        /// <summary>
        /// The CommServe (client 2) when it has the web server package, else the lowest-id
        /// non-deleted client that has it.
        /// </summary>
        public bool GetDefaultWebServerClientId(out int defaultWSClientId)
        {
            const string query = @"SELECT ISNULL((SELECT TOP 1 SIM.ClientId
                FROM simInstalledPackages SIM WITH (NOLOCK)
                INNER JOIN APP_Client CL WITH (NOLOCK) ON CL.id = SIM.ClientId AND (CL.status & 0x4) = 0
                WHERE SIM.simPackageID = @webServerPackageId
                ORDER BY CASE WHEN SIM.ClientId = 2 THEN 0 ELSE 1 END, SIM.ClientId), 0)";
            // Client 2 ranks first, then the rest by id. ISNULL gives 0 when no non-deleted client
            // has the package, and the method then returns false.
            defaultWSClientId = ExecuteScalar<int>(query, ("@webServerPackageId", WEBSERVER_PACKAGE_ID));
            Logger.Write(Severity.Verbose, $"Default web server client id : [{defaultWSClientId}]");
            return defaultWSClientId > 0;
        }

        public ApiMsg.GenericResp SetClientIsInfrastructureMachineFlag(int userId, int localeId,
            int clientId, int setAsInfrastructureMachine)
        {
            var response = new ApiMsg.GenericResp();
            // Any non-zero argument stores "1"; zero stores "0".
            string value = setAsInfrastructureMachine != 0 ? "1" : "0";
            response.errorCode = SetClientPropertyWithWrapper(clientId, PROP_IS_INFRASTRUCTURE_MACHINE, 10, value, out string errString);
            response.errorMessage = errString ?? string.Empty;
            // userId and localeId are only logged; the property write does not use them.
            Logger.Write(response.errorCode == 0 ? Severity.Info : Severity.Error,
                $"Set infrastructure machine flag [{value}] on client [{clientId}] by user [{userId}], locale [{localeId}]: error [{response.errorCode}] [{response.errorMessage}]");
            return response;
        }

        public bool GetClientIsInfrastructureMachineFlag(int clientId)
        {
            // Only the exact text "1" counts as set; a missing property reads as false.
            return GetClientProperty(clientId, PROP_IS_INFRASTRUCTURE_MACHINE, out string value) && value == "1";
        }

        /// <summary>
        /// Writes one client property through AppInsertClientProp_Wrapper; returns its error code.
        /// </summary>
        private int SetClientPropertyWithWrapper(int clientId, string attrName, int attrType, string attrVal, out string errString)
        {
            // @isPIT and @createdTime are passed as 1 and 0 on every write.
            var cmd = new SqlCommand("AppInsertClientProp_Wrapper") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@componentId", clientId);
            cmd.Parameters.AddWithValue("@isPIT", 1);
            cmd.Parameters.AddWithValue("@createdTime", 0);
            cmd.Parameters.AddWithValue("@attrName", attrName);
            cmd.Parameters.AddWithValue("@attrType", attrType);
            cmd.Parameters.AddWithValue("@newAttrVal", attrVal);
            // Four output parameters are passed; only @errCode and @errString are read back, and
            // @hasChanged and @propId are ignored.
            var errCodeParam = new SqlParameter { ParameterName = "@errCode", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int, Value = 0 };
            var hasChangedParam = new SqlParameter { ParameterName = "@hasChanged", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int, Value = 0 };
            var propIdParam = new SqlParameter { ParameterName = "@propId", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Int, Value = 0 };
            // An output VarChar parameter needs a Size, so the returned message is limited to 255
            // characters.
            var errStringParam = new SqlParameter { ParameterName = "@errString", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.VarChar, Size = 255, Value = "" };
            cmd.Parameters.Add(errCodeParam);
            cmd.Parameters.Add(hasChangedParam);
            cmd.Parameters.Add(propIdParam);
            cmd.Parameters.Add(errStringParam);

            ExecuteStoredProcedure(cmd);

            errString = errStringParam.Value == DBNull.Value ? string.Empty : errStringParam.Value?.ToString();
            // A NULL error code is read as success (0).
            return errCodeParam.Value == DBNull.Value ? 0 : Convert.ToInt32(errCodeParam.Value);
        }

        #endregion ICVClientDbContext

        #region ICVCloudConnectorDbContext

        public bool GetCommCellInfoForRegistration(int commCellId, out string commCellGuid, out string commCellName, out int commCellInstallTime, out int commCellBrandId, out int commCellMiniBrandId)
        {
            // Every output starts empty or zero, so a false return leaves them that way.
            commCellGuid = string.Empty;
            commCellName = string.Empty;
            commCellInstallTime = 0;
            commCellBrandId = 0;
            commCellMiniBrandId = 0;

            // GetCommCellInfo leaves the info untouched for an unknown commcell, so an unset GUID
            // means not found.
            var info = new EVGuiMsg.RegistrationInformation();
            if (!GetCommCellInfo(commCellId, ref info) || string.IsNullOrEmpty(info.ccguid))
            {
                Logger.Write(Severity.Error, $"No registration information found for commcell [{commCellId}]");
                return false;
            }
            // The name is the commcell's alias; a missing row or NULL alias leaves it empty while
            // the method still returns true.
            DataTable table = ExecuteSelect("SELECT aliasName FROM APP_Commcell WITH (NOLOCK) WHERE id = @commCellId", ("@commCellId", commCellId));
            if (table.Rows.Count > 0 && table.Rows[0][0] != DBNull.Value)
                commCellName = table.Rows[0][0].ToString();

            commCellGuid = info.ccguid;
            commCellInstallTime = (int)info.ccinstalltime;
            commCellBrandId = (int)info.majorbrandid;
            commCellMiniBrandId = (int)info.minibrandid;
            return true;
        }

        #endregion ICVCloudConnectorDbContext

        #region ICVTaskMgrUtilDBContext

        /// <summary>
        /// Task of the subtask the pattern is associated with (TM_PatternAssoc), preferring
        /// associations not marked deleted; null when the pattern has none.
        /// </summary>
        public TmTask GetTaskForPattern(int patternId, CommServDBORMContext dbContext)
        {
            // A context passed in by the caller is used and left open. One created here is
            // disposed in finally, after FirstOrDefault has run the query.
            var db = dbContext ?? new CommServDBORMContext(provider);
            try
            {
                // Ties on Deleted go to the lowest PatternAssocId, so the same data always gives
                // the same task. The SubTask.Task navigation is translated into joins in the same
                // query.
                return db.Set<TmPatternAssoc>()
                         .Where(assoc => assoc.PatternId == patternId)
                         .OrderBy(assoc => assoc.Deleted)
                         .ThenBy(assoc => assoc.PatternAssocId)
                         .Select(assoc => assoc.SubTask.Task)
                         .FirstOrDefault();
            }
            finally
            {
                if (dbContext == null)
                    db.Dispose();
            }
        }

        /// <summary>
        /// Subtask behind a run time association: TM_RunTimeAssoc -> TM_RunTime -> pattern ->
        /// TM_PatternAssoc -> TM_SubTask. The argument is the runTimeAssocId despite its name.
        /// </summary>
        public TmSubTask GetSubTaskForRunTimeAssocId(int subtaskId)
        {
            // A context is created for this call only and disposed when the method returns.
            using var db = new CommServDBORMContext(provider);
            var subTask = db.Set<TmRunTimeAssoc>()
                            .Where(runTimeAssoc => runTimeAssoc.RunTimeAssocId == subtaskId)
                            .SelectMany(runTimeAssoc => runTimeAssoc.RunTime.Pattern.TmPatternAssocs)
                            .OrderBy(assoc => assoc.Deleted)
                            .ThenBy(assoc => assoc.PatternAssocId)
                            .Select(assoc => assoc.SubTask)
                            .FirstOrDefault();
            // No match only logs a warning; the caller gets null.
            if (subTask == null)
                Logger.Write(Severity.Warning, $"No subtask found for run time association [{subtaskId}]");
            return subTask;
        }

        #endregion ICVTaskMgrUtilDBContext
    }
}
