/*
 * Reads and shapes client, subclient, entity and tenant data from the database for the web server.
 * Each method builds its own SQL text or stored-procedure command, runs it through the context's
 * ExecuteSelect, ExecuteScalar or ExecuteStoredProcedure helpers, and maps the returned DataTable
 * rows, scalar or XML output into tuples, dictionaries or message objects. No fields are shared
 * between the methods, so they can be called in any order. The exceptions are GetEntityBaseInfo,
 * which calls GetMultiCommCellId for every batch that returns rows, and
 * AddStoragePolicyForClients, which changes the response object it is given instead of building a
 * new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using GALLANIX.WebServer.Services;
using AppMsg;
using Microsoft.Extensions.Configuration;
using CvEntitiesMsg;
using TMMsgMsg;
using Microsoft.Extensions.Caching.Memory;
using XmlManagedMsg;
using MongoDB.Bson.Serialization.Serializers;


namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext,
        ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext,
        IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, 
        IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, 
        ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, 
        ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        #region ICVClientDbContext

        /// <summary>
        /// Returns quotaUsedGB from the first RptClientGroupQuotaUsage row for the group with
        /// quotaType 100002. It returns -1 when there is no row or the value is NULL. The userId
        /// and localeId arguments are accepted but play no part in the query.
        /// </summary>
        public long GetClientGroupQuota(int clientGroupId, int userId, int localeId)
        {
            Logger.Write(Severity.Verbose, string.Format("Getting ClientGroupQuotaUsage for ClientGroupId [{0}]", clientGroupId), "GetClientGroupQuota", 1879);

            var dbQuery = "select quotaUsedGB from RptClientGroupQuotaUsage where clientGroupId=@clientGroupId and quotaType = 100002";
            // -1 is the "no quota data" result, so a missing row and a NULL column give the same
            // answer.
            var quotaGB = -1L;

            var dt = this.ExecuteSelect(dbQuery, new ValueTuple<string, object>("@clientGroupId", clientGroupId));

            if (dt?.Rows?.Count > 0)
            {
                // ***** HANDLE NULLs ***** till DB is fixed to get rid of nulls. This is generic code for MC and MSP for Quota.
                if (dt.Rows[0]["quotaUsedGB"] != DBNull.Value)
                {
                    // This is an unboxing cast, so the column must come back as a SQL bigint; any
                    // other numeric type throws InvalidCastException instead of converting.
                    quotaGB = (Int64)dt.Rows[0]["quotaUsedGB"];
                }
            }

            return quotaGB;
        }
        /// <summary>
        /// Takes a comma-separated list of client names and returns one tuple per name produced by
        /// dbo.SplitString. Each tuple holds the matching APP_Client id (0 when no client has that
        /// name), the name exactly as split, and whether the id is in the user's permitted client
        /// set. Example: "srvA,ghost" where only srvA exists and is visible gives (id,"srvA",true)
        /// and (0,"ghost",false).
        /// </summary>
        public List<(int clientId, string clientName, bool hasPermission)> GetClientVisibility(string clientNames, int UserId)
        {
            var sqlCmd = new SqlCommand();

            // string.Format is called without arguments, so the text is used as-is. The batch
            // fills a temp table through sec_getIdaObjectsForUser for the user, then LEFT JOINs
            // it. The temp table is dropped both before and after so that a leftover table on the
            // same connection cannot break CREATE TABLE. READ UNCOMMITTED lets the read see
            // uncommitted rows.
            var dbQuery = string.Format(@" 
            
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            IF OBJECT_ID('tempdb.dbo.#sec_getClientList') IS NOT NULL
		            DROP TABLE #sec_getClientList
	        
            CREATE TABLE #sec_getClientList (clientID INT, appTypeId INT, instanceId INT, backupsetId INT, subclientId INT)
	        EXEC sec_getIdaObjectsForUser @userId, 3 /*CLIENT_ENTITY*/ , 7, 0, '#sec_getClientList'

                SELECT ISNULL(CL.id, 0) clientId,
                Clients.data clientName,
	            IIF(Clist.clientID IS NOT NULL, 1, 0) hasPermission
	            FROM  dbo.SplitString(@clientNames, ',') Clients
		            LEFT JOIN APP_Client CL
			            ON Clients.data  = CL.name
		            LEFT JOIN #sec_getClientList CList
			            ON CL.id = Clist.clientID

            IF OBJECT_ID('tempdb.dbo.#sec_getClientList') IS NOT NULL
		            DROP TABLE #sec_getClientList");

            sqlCmd.CommandText = dbQuery;
            // All names travel in one parameter and are split on the server, so the number of
            // names does not raise the number of SQL parameters.
            sqlCmd.Parameters.AddWithValue("@clientNames", clientNames);
            sqlCmd.Parameters.AddWithValue("@userId", UserId);

            var dt = this.ExecuteSelect(sqlCmd);

            List<(int, string, bool)> result = new List<(int, string, bool)>();

            foreach (DataRow dataRow in dt.Rows)
            {
                // The IIF yields an integer, so permission is decided by comparing its text to
                // "1". clientId can be cast directly because ISNULL turns an unknown name's id
                // into 0.
                result.Add(new(
                    (int)dataRow["clientId"],
                    dataRow["clientName"].ToString(),
                    dataRow["hasPermission"].ToString() == "1"));
            }
            return result;
        }
        /// <summary>
        /// For each id in the clientIds string, it finds the package-map rows for packages 702 and
        /// 1101 whose OS fits the client's OS. A fit means the same OS id, or the same Type and
        /// SubType with Version 'new' or 'any' and PlatformType 'Any' or matching, or a package OS
        /// id of 0. It returns (clientId, appTypeId, installed, configured, archiver configured)
        /// for each resulting row.
        /// </summary>
        public List<ValueTuple<int, int, bool, bool, bool>> GetClientFSPackageStatus(string clientIds)
        {
            var sqlCmd = new SqlCommand();
            // isFSInstalled is 1 when any simInstalledPackages row exists for that client and app
            // type. Both configured flags are NULL, and so 0, when the APP_IDAName row is missing
            // or its status has bit 2 set. Otherwise DefaultSubclient needs a subclient with bit 8
            // set on both the subclient and its backup set. DefaultArchiverSubclient instead needs
            // a subclient with bit 8 set whose backup set has an unmodified 'Is archiving enabled'
            // property equal to '1'.
            sqlCmd.CommandText = @" 
            
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
    
            SELECT 
		        CL.clientId clientId, 
		        CL.apptypeId appTypeId, 
		        IIF(IP.isInstalled IS NOT NULL, 1, 0) isFSInstalled,
		        IIF(DefaultSubclient.id IS NOT NULL, 1, 0) isFSConfigured,
                IIF(DefaultArchiverSubclient.id IS NOT NULL, 1, 0) isArchiverConfigured
			FROM
			(SELECT 
				Client.id clientId,
				PM.apptype apptypeId
	        FROM App_Client Client
            INNER JOIN dbo.SplitIDString(@clientIds) Clients
		        ON CAST(Clients._ID AS INT) = Client.id
	        INNER JOIN simOperatingSystem CL_OS
		        ON Client.simOperatingSystemId = CL_OS.id
	        INNER JOIN simPackageMap PM
		        ON PM.simPackageId IN (702,1101) 
	        INNER JOIN simOperatingSystem PK_OS
		        ON PM.simOSid = PK_OS.id
				AND (PK_OS.id = CL_OS.id
					OR( CL_OS.Type = PK_OS.Type
				        AND CL_OS.SubType = PK_OS.SubType
				        AND PK_OS.Version IN ('new', 'any')
				        AND PK_OS.PlatformType IN ('Any', CL_OS.PlatformType))
			        OR PK_OS.id = 0)
			)CL
			OUTER APPLY
			(
				SELECT TOP 1 1 AS isInstalled FROM simInstalledPackages 
					WHERE ClientId = CL.clientId 
						AND Cl.apptypeId = apptypeId
						AND simPackageId IN (702,1101)
			)IP
			OUTER APPLY
			(
				SELECT status FROM APP_IDAName WHERE clientId = CL.clientId AND apptypeId = CL.apptypeId

			)FSAgent
			OUTER APPLY
			(
				SELECT CASE WHEN FSAgent.status IS NULL THEN NULL
				WHEN FSAgent.status & 2 = 2 THEN NULL
				ELSE (
					SELECT TOP 1 App.id FROM APP_Application App
						INNER JOIN APP_BackupSetName Bkp
							ON App.backupSet = Bkp.id
								AND App.clientId = CL.clientId
								AND App.appTypeId = CL.apptypeId
								AND App.subclientStatus & 8 = 8
								AND Bkp.status & 8 = 8)
				END id
			)DefaultSubclient
            OUTER APPLY
            (
                SELECT CASE WHEN FSAgent.status IS NULL THEN NULL
                WHEN FSAgent.status & 2 = 2 THEN NULL
                ELSE (
                        SELECT TOP 1 App.id FROM APP_Application App
						INNER JOIN APP_BackupsetProp BP
							ON App.clientId = CL.clientId
								AND App.appTypeId = CL.apptypeId
								AND App.subclientStatus & 8 = 8                        
                                AND App.backupset = BP.componentNameId
                                AND BP.attrName = 'Is archiving enabled'
                                AND BP.attrVal = '1'
                                AND BP.modified = 0)
				END id
			)DefaultArchiverSubclient
            ";

            // The ids are sent as one string and split by dbo.SplitIDString, and each piece is
            // CAST to INT. The string therefore has to be in the format that function splits.
            sqlCmd.Parameters.AddWithValue("@clientIds", clientIds);

            var dt = this.ExecuteSelect(sqlCmd);

            var result = new List<(int, int, bool, bool, bool)>();

            foreach (DataRow dataRow in dt.Rows)
            {
                // The column order here must match the tuple order callers read: clientId,
                // appTypeId, then the installed, configured and archiver flags.
                result.Add(new(
                    (int)dataRow["clientId"],
                    (int)dataRow["appTypeId"],
                    dataRow["isFSInstalled"].ToString() == "1",
                    dataRow["isFSConfigured"].ToString() == "1",
                    dataRow["isArchiverConfigured"].ToString() == "1"
                ));
            }
            return result;
        }

        /// <summary>
        /// Returns one subclient of the client and app type as a SubClientEntity, or null when
        /// anything throws. The query requires bit 8 on both the subclient status and its backup
        /// set status. TOP 1 has no ORDER BY, so when several subclients qualify, any one of them
        /// may be returned.
        /// </summary>
        public SubClientEntity GetSubclientEntity(int clientId, int appTypeId)
        {
            try
            {
                var sqlCmd = new SqlCommand();
                // Under FOR XML PATH, the [@...] aliases become attributes. The scalar result is
                // therefore a single CvEntities_SubClientEntity element carrying subclientId and a
                // fixed _type_ of 7, which XMLDecoder can read straight into the entity.
                var dbQuery = string.Format(@" 
				SELECT TOP 1
					[@subclientId] = App.id,
					[@_type_] = 7
					FROM App_Application App (NOLOCK)
						INNER JOIN APP_BackupSetName  BS (NOLOCK)
							ON App.backupset = BS.id
								AND BS.status & 8 = 8
						WHERE App.subclientstatus & 8 = 8 
							AND appTypeId = @appTypeId
							AND clientId = @clientId
					FOR XML PATH('CvEntities_SubClientEntity')
				");
                sqlCmd.CommandText = dbQuery;
                sqlCmd.Parameters.AddWithValue("@clientId", clientId);
                sqlCmd.Parameters.AddWithValue("@appTypeId", appTypeId);

                return (CvEntitiesMsg.SubClientEntity)XMLDecoder.ReadXml(ExecuteScalar<string>(sqlCmd), new CvEntitiesMsg.SubClientEntity());
            }
            catch(Exception ex)
            {
                // The failure is logged as a warning with the ids, and the full exception is
                // logged only at verbose level. Callers see only the null result.
                Logger.Write(Severity.Warning, string.Format("Unable to fetch subclient entity info for clientId : [{0}]; appTypeId : [{1}]", clientId, appTypeId), "GetSubclientEntity", 2062);
                Logger.Write(Severity.Verbose, $"{ex}", "GetSubclientEntity", 2063);
            }
            return null;

        }

        /// <summary>
        /// Fills in dataBackupStoragePolicy on each client of a GetClientPropertiesResponse. It
        /// does this by sending the client ids to the addClientProperties stored procedure and
        /// merging back the policies it reports. It acts only when the runtime type is exactly
        /// GetClientPropertiesResponse, so a null, another type or a subclass is left untouched.
        /// The object is changed in place, and the ref variable is never reassigned.
        /// </summary>
        public void AddStoragePolicyForClients(ref ProcessingInfoBase respObj)
        {
            if (respObj != null && respObj.GetType() == typeof(GetClientPropertiesResponse))
            {
                Logger.Write(Severity.Trace, "Processing addStoragePolicyForClients", "AddStoragePolicyForClients", 2074);

                var clientProps = (GetClientPropertiesResponse)respObj;

                var addClientPropertiesXml = new GetClientPropertiesRequest();

                var association = new Associations();

                var entityList = new List<GenericEntity>();

                foreach (var clientProperty in clientProps.clientProperties)
                {
                    // One GenericEntity is added per client property, in response order. A client
                    // listed twice is therefore sent twice.
                    entityList.Add(new GenericEntity() { clientId = clientProperty.client.clientEntity.clientId });
                }

                association.entity = entityList;
                addClientPropertiesXml.association = association;

                var xmlText = XMLEncoder.encode(addClientPropertiesXml);
                Logger.Write(Severity.Info, "input for addClientProperties SP : " + xmlText, "AddStoragePolicyForClients", 2091);

                // calling sp 
                SqlCommand sqlCmd = new SqlCommand("addClientProperties");

                sqlCmd.Parameters.Add(new SqlParameter("@i_xmlText", SqlDbType.Xml) { Value = xmlText, Direction = ParameterDirection.Input });

                // The output parameter is InputOutput and starts empty, so after the call its
                // Value holds whatever XML the procedure wrote back.
                var errCodeParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
                sqlCmd.Parameters.Add(errCodeParam);

                ExecuteStoredProcedure(sqlCmd);

                var xmlRespObject = errCodeParam.Value.ToString();

                Logger.Write(Severity.Info, "Output of addClientProperties: "+ xmlRespObject, "AddStoragePolicyForClients", 2106);

                // An empty output means there is nothing to merge, and the response stays exactly
                // as received.
                if (xmlRespObject == string.Empty) return;

                var storagePolicyList = new Dictionary<int, Tuple<int, string>>();

                var getClientPropertiesSPOP = (GetClientPropertiesResponse)XMLDecoder.ReadXml(xmlRespObject);

                // Only policies with a non-zero id are kept. Dictionary.Add throws if the
                // procedure output lists the same clientId twice.
                foreach (var clientProperty in getClientPropertiesSPOP.clientProperties)
                {
                    if (clientProperty.clientProps.dataBackupStoragePolicy.storagePolicyId !=0) {
                        Logger.Write(Severity.Diag, $"adding clientId : {clientProperty.client.clientEntity.clientId}, StoragePolicyId : {clientProperty.clientProps.dataBackupStoragePolicy.storagePolicyId}, StoragePolicyName : {clientProperty.clientProps.dataBackupStoragePolicy.storagePolicyName}", "AddStoragePolicyForClients", 2116);
                        storagePolicyList.Add(clientProperty.client.clientEntity.clientId,
                            new Tuple<int, string>(clientProperty.clientProps.dataBackupStoragePolicy.storagePolicyId, clientProperty.clientProps.dataBackupStoragePolicy.storagePolicyName));
                    }
                }
                
                Logger.Write(Severity.Info, "adding storage policy details to the response", "AddStoragePolicyForClients", 2124);

                int clientId = 0;

                // In the second pass, clients found in the map get a brand-new StoragePolicyEntity
                // holding only the id and name, which replaces the previous object entirely.
                // Clients not in the map keep their original policy.
                foreach (var clientProperty in clientProps.clientProperties)
                {
                    clientId = clientProperty.client.clientEntity.clientId;
                    if (storagePolicyList.ContainsKey(clientId))
                    {
                        Logger.Write(Severity.Diag, $"ClientId : {clientId}, value is : {storagePolicyList[clientId]}", "AddStoragePolicyForClients", 2131);
                        Logger.Write(Severity.Diag, $"storagePolicyId is : {storagePolicyList[clientId].Item1}  storagePolicyName : {storagePolicyList[clientId].Item2}", "AddStoragePolicyForClients", 2132);

                        clientProperty.clientProps.dataBackupStoragePolicy = new CvEntitiesMsg.StoragePolicyEntity();
                        clientProperty.clientProps.dataBackupStoragePolicy.storagePolicyId = storagePolicyList[clientId].Item1;
                        clientProperty.clientProps.dataBackupStoragePolicy.storagePolicyName = storagePolicyList[clientId].Item2;
                    }
                }       
            }
        }

        #endregion

        #region ICVUsersDbContext

        /// <summary>
        /// Always returns a non-null CVDate. From the first SchedTimeZone row for the id,
        /// TimeZoneName is copied into TimeZoneName and TimeZoneStdName into newName. A NULL column
        /// or a missing row leaves the matching field at its default.
        /// </summary>
        public CvEntitiesMsg.CVDate GetTimeZoneInformation(int timeZoneId)
        {
            var timezoneDetails = new CvEntitiesMsg.CVDate();
            var dbQuery = "SELECT TimeZoneName AS TimeZoneName, TimeZoneStdName AS TimeZoneStdName FROM SchedTimeZone WITH (NOLOCK) WHERE TimeZoneID = @timeZoneId";

            var dt = this.ExecuteSelect(dbQuery, new ValueTuple<string, object>("@timeZoneId", timeZoneId));

            if (dt?.Rows?.Count > 0)
            {
                if (dt.Rows[0]["TimeZoneName"] != DBNull.Value)
                {
                    timezoneDetails.TimeZoneName = (string)dt.Rows[0]["TimeZoneName"];
                }

                if (dt.Rows[0]["TimeZoneStdName"] != DBNull.Value)
                {
                    timezoneDetails.newName = (string)dt.Rows[0]["TimeZoneStdName"];
                }
                Logger.Write(Severity.Verbose, $"db call timeZonenfo for timeZoneID [{timeZoneId}] retrieved : Value [{timezoneDetails.TimeZoneName}][{timezoneDetails.newName}]", "GetTimeZoneInformation", 2150);
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call instanceId for server [{timeZoneId}] retrieved no data", "GetTimeZoneInformation", 2154);
            }

            return timezoneDetails;
        }

        /// <summary>
        /// Picks a proxy package id from the cloud instance type, then asks
        /// GetClientsForPackageForUser for the user's clients that have that package. kNone gives
        /// 0. The Azure, Amazon and Google SQL instances give the Windows proxy package. The two
        /// Cosmos types follow osFlag: 0 gives 0, 1 Linux, 2 Windows, and any other value stays 0.
        /// Every other type gives the Linux proxy package. localeId is only logged.
        /// </summary>
        public GetClientsForPackage getCloudAppsProxyList(CloudAppsInstanceType cAppInstance, int userId, int localeId, int osFlag = 0)
        {
            /*
             * GetClientsForPackageForUser @appId = 134, @simPackageId = 730 (Linux),  @simPackageId = 1140(Windows)
             */

            Logger.Write(Severity.Info, string.Format("Getting CloudAppsProxyList for Instance Type ={0}, userId ={1}, localeId={2}", cAppInstance, userId, localeId), "getCloudAppsProxyList", 2166);

            var getClientsForPackageResp = new GetClientsForPackage() { };

            string dbQuery = string.Empty;
            string getClientListxml = string.Empty;

            int packageId = 0;

            if (cAppInstance == CloudAppsInstanceType.kNone)
            {
                packageId = 0;
            }
            else if (
                (cAppInstance == CloudAppsInstanceType.kAzureSQLInstance) ||
                (cAppInstance == CloudAppsInstanceType.kAmazonSQLInstance) ||
                (cAppInstance == CloudAppsInstanceType.kGoogleSQLInstance))
            {
                packageId = PackageInfo_simPackageId.k_simPackageId_Oracle_Cloud_Windows_Proxy; // Windows Proxy
            }
            else if (
                (cAppInstance == CloudAppsInstanceType.kCosmosInstance) ||
                (cAppInstance == CloudAppsInstanceType.kCosmosMongoDBInstance))
            {
                // For the Cosmos types the caller chooses the platform. Example:
                // kCosmosMongoDBInstance with osFlag 2 selects the Windows proxy package, while
                // osFlag 5 matches no branch and keeps packageId 0.
                Logger.Write(Severity.Verbose, string.Format("[{0}] supports both unix and win proxies. honoring osFlag as passed: [{1}]", cAppInstance, osFlag), "getCloudAppsProxyList", 2187);

                if (osFlag == 0)
                {
                    packageId = 0; 
                }
                else if (osFlag == 1)
                {
                    packageId = PackageInfo_simPackageId.k_simPackageId_Oracle_Cloud_Linux_Proxy; 
                }
                else if (osFlag == 2)
                {
                    packageId = PackageInfo_simPackageId.k_simPackageId_Oracle_Cloud_Windows_Proxy;
                }
            }
            else
            {
                packageId = PackageInfo_simPackageId.k_simPackageId_Oracle_Cloud_Linux_Proxy; // Linux Proxy
            }


            Logger.Write(Severity.Info, string.Format("The simPackageId for CloudApp instance{0}, user{1} is:{2}", cAppInstance ,userId, packageId), "getCloudAppsProxyList", 2207);

            // The same application id is sent for every instance type; only packageId changes with
            // the instance.
            int appId = 134; // for kOracle, kMariaDB, kCassandra, kMongoSharded, kMongoSingleNode, kMongoReplicaSet, kMySQLInstance

            Logger.Write(Severity.Info, string.Format("Calling Stored procedure GetClientsForPackageForUser with appId = {0} and simpackageID = {1} for User = {2}", appId, packageId, userId), "getCloudAppsProxyList", 2211);

            var getClientListReq = string.Empty;

            //  GetClientsForPackageForUser procedure  properly works only when proper request xml 
            //  <TMMsg_GetClientsForPackage><appType applicationId="134" /> <packageInfo packageId="1074" /> </TMMsg_GetClientsForPackage>', 1 => userid
    
            dbQuery = string.Format(@"EXEC dbo.GetClientsForPackageForUser N'<TMMsg_GetClientsForPackage> 
					                                                                               <appType applicationId=""{1}"" /> 
					                                                                                <packageInfo packageId=""{2}"" /> 
					                                                                    </TMMsg_GetClientsForPackage>', {0}", userId, appId, packageId);

            // The request XML and the user id are written into the EXEC text as integer literals.
            // {0} is the user id passed as the procedure's second argument, {1} the appId
            // attribute and {2} the packageId attribute. The doubled quotes in the verbatim string
            // produce the attribute quotes.
            return ExecuteScalar<TMMsgMsg.GetClientsForPackage>(dbQuery);

        }

        #endregion

        #region IDistributedSystemDbContext

        /// <summary>
        /// Maps each App_Entity entityType to its entityIdInXML name. An empty table gives an empty
        /// dictionary. Writing through the indexer means a repeated entityType keeps the last row
        /// read. A NULL entityType reaches Int32.Parse as an empty string and throws
        /// FormatException.
        /// </summary>
        public Dictionary<int, string> GetEntityTypeNameMap()
        {
            var sqlCmd = new SqlCommand("SELECT entityType,entityIdInXML FROM App_Entity");
            var dt1 = this.ExecuteSelect(sqlCmd);
            var result = new Dictionary<int, string>();

            if ((dt1?.Rows?.Count ?? 0) > 0)
            {
                foreach (DataRow row in dt1.Rows)
                {
                    int type = Int32.Parse(row["entityType"].ToString());
                    string name = row["entityIdInXML"].ToString();
                    Logger.Write(Severity.Trace, string.Format("Adding field {0} for entity type{1}", name, type), "GetEntityTypeNameMap", 2239);
                    result[type] = name;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the tags of the given entities of one type, grouped by entity id. Entities with
        /// no tags do not appear as keys. Example: ids [5,7] with tag rows (5,1) and (5,2) give {5:
        /// [tag 1, tag 2]}. entityType is concatenated into the SQL as an integer, and only the ids
        /// are parameters.
        /// </summary>
        public Dictionary<int, List<CvEntitiesMsg.Tag>> GetTagsInfo(List<int> entityIds, int entityType)
        {
            var result = new Dictionary<int, List<CvEntitiesMsg.Tag>>();

            Logger.Write(Severity.Info, string.Format("Getting tag info for type{0}", entityType), "GetTagsInfo", 2253);

            var idParamName = "entity_id";

            var sqlTemplate = "SELECT A.entity_id,A.entity_tag_id, B.TagValue , A.entity_tag_value from App_EntityTags A " +
                    "INNER JOIN DM2DocTags B ON A.entity_tag_id = B.id " +
                    "WHERE A.entity_type =" + entityType.ToString()  + " AND A.entity_id IN ({0})";

            // SQL will fail when number of params are > 2100. Split the query per 1000 entity ids
            foreach (var entityIdBatch in entityIds.Batch(SQL_ENTITYID_BATCH_SIZE))
            {
                //
                // Create query to execute and add the params
                //
                var tagIdsClause = SqlWhereInParamBuilder.BuildWhereInClause(sqlTemplate, idParamName, entityIdBatch);

                // BuildWhereInClause replaces {0} with one parameter placeholder per id derived
                // from idParamName. AddParamsToCommand must then use the same name and batch so
                // that the placeholders and values line up.
                Logger.Write(Severity.Trace, "UpdateEntityBaseInfo : Query is " + sqlTemplate, "GetTagsInfo", 2261);
                SqlCommand sqlCmd = new SqlCommand(tagIdsClause);
                SqlWhereInParamBuilder.AddParamsToCommand(sqlCmd, idParamName, entityIdBatch);

                // Execute
                var dt1 = this.ExecuteSelect(sqlCmd);

                if ((dt1?.Rows?.Count ?? 0) > 0)
                {
                    foreach (DataRow row in dt1.Rows)
                    {
                        var entityId = Int32.Parse(row["entity_id"].ToString());
                        var tagId = Int32.Parse(row["entity_tag_id"].ToString());

                        var tagName = row["TagValue"].ToString();
                        var tagValue = row["entity_tag_value"].ToString();

                        var tagInfo = new CvEntitiesMsg.Tag();
                        tagInfo.id = tagId;
                        // DataRow values pass through ToString, and a NULL column gives an empty
                        // string rather than null. So name and value are always assigned, and NULL
                        // tag columns arrive as "".
                        if (tagName != null)
                        {
                            tagInfo.name = tagName;
                        }
                        if(tagValue != null)
                        {
                            tagInfo.value = tagValue;
                        }

                        // The first tag seen for an entity creates its list, and later rows append
                        // to it, across batches as well.
                        if (!result.ContainsKey(entityId))
                        {
                            result[entityId] = new List<CvEntitiesMsg.Tag>();
                        }

                        result[entityId].Add(tagInfo);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns company information per entity from App_CompanyEntities rows with modified = 0,
        /// joined to UMDSProviders. The provider's hostName becomes companyName. Ids are batched
        /// like in GetTagsInfo. An entity listed under several companies keeps the last row read,
        /// because the indexer overwrites.
        /// </summary>
        public Dictionary<int, CvEntitiesMsg.EntityBaseInfo> GetEntityBaseInfo(List<int> entityIds, int entityType)
        {
            var result = new Dictionary<int, CvEntitiesMsg.EntityBaseInfo>();

            Logger.Write(Severity.Info, string.Format("Getting base entity info for type{0}", entityType), "GetEntityBaseInfo", 2302);

            var idParamName = "EntityId";

            var sqlTemplate = "Select entityId,companyId,hostName FROM App_CompanyEntities App " +
                            "INNER JOIN  UMDSProviders P ON P.id = App.companyId " +
                            "WHERE entityType = " +  entityType.ToString() + " AND entityId IN ({0}) AND App.modified = 0";

            // SQL will fail when number of params are > 2100. Split the query per 1000 entity ids
            foreach (var entityIdBatch in entityIds.Batch(SQL_ENTITYID_BATCH_SIZE))
            {
                //
                // Create query to execute and add the params
                //
                var tagIdsClause = SqlWhereInParamBuilder.BuildWhereInClause(sqlTemplate, idParamName, entityIdBatch);

                Logger.Write(Severity.Trace, "UpdateEntityBaseInfo : Query is " + tagIdsClause, "GetEntityBaseInfo", 2311);
                SqlCommand sqlCmd = new SqlCommand(tagIdsClause);
                SqlWhereInParamBuilder.AddParamsToCommand(sqlCmd, idParamName, entityIdBatch);

                // Execute
                var dt1 = this.ExecuteSelect(sqlCmd);

                if ((dt1?.Rows?.Count ?? 0) > 0)
                {
                    // The multi-cell id is fetched once for each batch that returned rows and
                    // stamped on every EntityBaseInfo built from that batch.
                    var multiCommCellId = GetMultiCommCellId();
                    Logger.Write(Severity.Trace, String.Format("Multicommcell Id is : {0}", multiCommCellId), "GetEntityBaseInfo", 2322);

                    foreach (DataRow row in dt1.Rows)
                    {
                        var entityId = Int32.Parse(row["entityId"].ToString());
                        var companyId = Int32.Parse(row["companyId"].ToString());

                        var hostName = row["hostName"].ToString();

                        Logger.Write(Severity.Trace, string.Format("Adding company info for entity {0} with company {1}", entityId, hostName), "GetEntityBaseInfo", 2331);

                        CvEntitiesMsg.EntityBaseInfo info = new CvEntitiesMsg.EntityBaseInfo();
                        info.companyId = companyId;
                        info.companyName = hostName;
                        info.multiCommcellId = multiCommCellId;

                        result[entityId] = info;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// True when at least one provider row has serviceType 5; the count itself is discarded.
        /// </summary>
        public bool IsMSPCommcell()
        {
            var dbQuery = "select count(*) from UMDSProviders where serviceType = 5"; // 5 :  Provider Type is Managed Service

            return ExecuteScalar<int>(new SqlCommand(dbQuery)) != 0;
        }

        /// <summary>
        /// Returns a constant 0, so every EntityBaseInfo built by GetEntityBaseInfo carries
        /// multiCommcellId 0.
        /// </summary>
        public int GetMultiCommCellId()
        {
            return 0;
        }
        #endregion

        /// <summary>
        /// Same XML shape and decoding as GetSubclientEntity. Here a subclient qualifies when bit 8
        /// is set on it and its backup set has an unmodified 'Is archiving enabled' property of
        /// '1'; the backup set status bit is not checked. There is no try/catch, so database or
        /// decode exceptions reach the caller.
        /// </summary>
        public SubClientEntity GetArchiveSubclientEntity(int clientId, int appTypeId)
        {
            SqlCommand sqlCmd = new SqlCommand();
            var dbQuery = string.Format(@" 
            
                SELECT TOP 1 
	            	[@subclientId] = App.id,
	            	[@_type_] = 7
	            FROM App_Application App (NOLOCK)
		            INNER JOIN App_BackupsetProp BSProp (NOLOCK)
			             ON App.backupSet = BSProp.componentNameId
						 AND BSProp.attrName = 'Is archiving enabled'
						 AND BSProp.attrVal = '1'
						 AND BSProp.modified = 0
		            WHERE appTypeId = @appTypeId
			            AND clientId = @clientId
						AND App.subclientstatus & 8 = 8
	            FOR XML PATH('CvEntities_SubClientEntity')
            ");
            sqlCmd.CommandText = dbQuery;
            sqlCmd.Parameters.AddWithValue("@clientId", clientId);
            sqlCmd.Parameters.AddWithValue("@appTypeId", appTypeId);

            return (CvEntitiesMsg.SubClientEntity)XMLDecoder.ReadXml(ExecuteScalar<string>(sqlCmd), new CvEntitiesMsg.SubClientEntity());
        }

        /// <summary>
        /// Runs the AppGetTargetMongoCacheForEntities procedure with the request encoded as XML and
        /// decodes its XML output into the response. Both ref error values are reset first. A null
        /// request returns errCode 1 and an empty response without touching the database. Any
        /// exception also returns errCode 1 with a fixed message and a fresh empty response.
        /// </summary>
        public ApiMsg.GetTargetCacheForEntityResp AppGetTargetMongoCacheForEntities(ApiMsg.GetTargetCacheForEntityReq req, ref int errCode, ref string errString)
        {
            var functionName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            ApiMsg.GetTargetCacheForEntityResp getTargetCacheForEntitiesResp = new ApiMsg.GetTargetCacheForEntityResp()
            {
                 
            };

            errCode = 0;
            errString = string.Empty;

            try
            {
                if (req == null)
                {
                    Logger.Write(Severity.Error, "Invalid XML request to call AppGetTargetMongoCacheForEntities. Please check request.", functionName, 2397);
                    errCode = 1;
                    errString = "Invalid XML request. Please check request";
                    return getTargetCacheForEntitiesResp;
                }

                #region Api Request
                var cmd = new SqlCommand("AppGetTargetMongoCacheForEntities");
                
                SqlParameter _i_xmlReq = new SqlParameter()
                {
                    ParameterName = "@i_xmlReq",
                    SqlDbType = SqlDbType.Xml,
                    Value = XMLEncoder.encode(req),
                    Direction = ParameterDirection.Input
                };

                cmd.Parameters.Add(_i_xmlReq);

                string output = string.Empty;
                // Size -1 makes the NVarChar output parameter nvarchar(max), so a long XML
                // response is not cut off. The error-string parameter, by contrast, is capped at
                // 1024 characters.
                SqlParameter _o_xmlResp = new SqlParameter()
                {
                    ParameterName = "@o_xmlResp",
                    SqlDbType = SqlDbType.NVarChar,
                    Size = -1,
                    Direction = ParameterDirection.Output,
                    Value = output
                };

                cmd.Parameters.Add(_o_xmlResp);

                SqlParameter _o_errCode = new SqlParameter("@o_errCode", System.Data.SqlDbType.Int)
                {
                    Value = 0,
                    Direction = System.Data.ParameterDirection.Output
                };

                cmd.Parameters.Add(_o_errCode);

                SqlParameter _o_errString = new SqlParameter("@o_errString", System.Data.SqlDbType.NVarChar, 1024)
                {
                    Value = string.Empty,
                    Direction = System.Data.ParameterDirection.Output
                };

                cmd.Parameters.Add(_o_errString);

                this.ExecuteStoredProcedure(cmd);

                // Output parameters only hold values after ExecuteStoredProcedure returns. The
                // procedure's error code is parsed from text by ConvertToType and passed back
                // as-is, and the XML output is still decoded whatever that code is.
                output = _o_xmlResp.Value.ToString();
                errCode = CVWebUtil.ConvertToType<int>(_o_errCode.Value.ToString());
                errString = _o_errString.Value.ToString();



                #endregion
                if (output != null)
                {
                    // ReadXml fills the existing response instance, so the object returned is the
                    // one created at the top of the method.
                    XMLDecoder.ReadXml(output, getTargetCacheForEntitiesResp);
                }

            }
            catch(Exception e)
            {
                errCode = 1; 
                errString = "Failed to execute stored proc : [AppGetTargetMongoCacheForEntities]";
                Logger.Write(Severity.Fatal, e.ToString(), functionName, 2454);
                getTargetCacheForEntitiesResp = new ApiMsg.GetTargetCacheForEntityResp()
                {
                    
                };
            }
            return getTargetCacheForEntitiesResp;
        }

    }

}
