/*
 * Reporting-side data access for the CommServe database: each method builds one or more SqlCommand
 * objects for a stored procedure or inline SQL, runs them through the base-class helpers
 * ExecuteSelect, ExecuteScalar or ExecuteStoredProcedure, and maps the first row or scalar result
 * into a message or primitive type. Request objects are serialized with XMLEncoder.encode and
 * passed as a single parameter, and XML replies come back either through the typed ExecuteScalar
 * helper or through XMLDecoder.ReadXml. Most methods catch every exception, log it and return
 * their starting default (null, 0, -1, false or an empty string), so a failure and an empty result
 * look the same to the caller. GetCommServerGUID, UserHasCapabilitiesOnEntity and GetSessionInfo
 * have no catch and let exceptions reach the caller. Three methods read the same GXGlobalParam row
 * 'AdvanceReportSearchClient', and GetAnalyticWebServerURL chains that lookup into package and
 * port queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using AppMsg;
using CvEntitiesMsg;
using CVGuiMsg;
using WebReportMsg;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Data context used to access Commserv database
    /// </summary>
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        /// <summary>
        /// Sends the encoded request to wr_ManageAssociateCloudUserCapabilityOperation and decodes
        /// the first cell of the first returned row as a ProcessingInfoBase. Unlike its sibling
        /// methods it reads the raw table rather than using ExecuteScalar. A missing row, a DBNull
        /// cell and a caught exception all leave responseXml empty before the decode.
        /// </summary>
        public ProcessingInfoBase ManageAssociateCloudUserCapabilityOperation(CloudUserCapabilityOperationReq req)
        {

            const string SP_NAME = "wr_ManageAssociateCloudUserCapabilityOperation";
            // Starts empty so the decode at the end still runs when nothing was read; in that case
            // the result depends on what ReadXml gives back for an empty string.
            string responseXml = string.Empty;
            // Encoding happens before the try, so an exception from XMLEncoder.encode reaches the
            // caller instead of being logged.
            string requestXml = XMLEncoder.encode(req);
            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;
                // Typed explicitly as SqlDbType.Xml. CheckCloudUserCapability passes the same kind
                // of string through AddWithValue, which infers an NVarChar parameter from a string
                // value.
                cmd.Parameters.Add(new SqlParameter { ParameterName = "@request", Value = requestXml, SqlDbType = SqlDbType.Xml });

                DataTable dataTable = ExecuteSelect(cmd);
                // If dataTable or Rows is null, the null-conditional chain yields a null count,
                // and null > 0 evaluates to false, so no row is indexed.
                if (dataTable?.Rows?.Count > 0)
                {
                    if (dataTable.Rows[0][0] != DBNull.Value)
                    {
                        responseXml = dataTable.Rows[0][0].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(ManageAssociateCloudUserCapabilityOperation), 190);
            }
            // Reached after the catch as well, so a failed call still decodes the empty string;
            // the as cast yields null when the decoded object is not a ProcessingInfoBase.
            return XMLDecoder.ReadXml(responseXml, null) as ProcessingInfoBase;
        }
        /// <summary>
        /// Passes the encoded request to wr_CheckCloudUserCapability and returns the typed
        /// ExecuteScalar result cast to the response type. It returns null when any exception
        /// inside the try was caught.
        /// </summary>
        public CheckCloudUserCapabilityResp CheckCloudUserCapability(CheckCloudUserCapabilityReq req)
        {
            const string SP_NAME = "wr_CheckCloudUserCapability";
            CheckCloudUserCapabilityResp response = null;
            // Outside the try, like the other encode calls before a try in this class, so an
            // encoding failure is not caught here.
            string requestXml = XMLEncoder.encode(req);

            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@request", requestXml);
                // The explicit cast throws InvalidCastException if the helper hands back another
                // type; that is caught below and leaves response null.
                response = (CheckCloudUserCapabilityResp)ExecuteScalar<CheckCloudUserCapabilityResp>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(CheckCloudUserCapability), 211);
            }
            return response;
        }
        /// <summary>
        /// Looks up proxy client associations for one user through wr_GetProxyClientsAssociation.
        /// The user id is the only input, and the method returns null on any caught failure.
        /// </summary>
        public GetProxyClientsAssociationResp GetProxyClientsAssociation(int userId)
        {
            const string SP_NAME = "wr_GetProxyClientsAssociation";
            GetProxyClientsAssociationResp response = null;
            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@i_UserId", userId);
                response = (GetProxyClientsAssociationResp)ExecuteScalar<GetProxyClientsAssociationResp>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(GetProxyClientsAssociation), 230);
            }
            return response;
        }
        /// <summary>
        /// Asks RptGetTiles for tile data, passing the encoded request together with the caller's
        /// user id and locale id as three separate parameters.
        /// </summary>
        public GetTilesResp GetTilesInfoFromCommServer(GetTilesReq req, int userId, int localeId)
        {

            const string SP_NAME = "RptGetTiles";

            // Encoded before the try, so only the database call and the cast are covered by the
            // catch.
            string requestXml = XMLEncoder.encode(req);
            GetTilesResp retObj = null;
            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@i_RequestXML", requestXml);
                cmd.Parameters.AddWithValue("@i_UserId", userId);
                cmd.Parameters.AddWithValue("@i_LocaleId", localeId);
                retObj = (GetTilesResp)ExecuteScalar<GetTilesResp>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(GetTilesInfoFromCommServer), 252);
            }

            return retObj;
        }

        /// <summary>
        /// Runs WebReportsTagOperations with the encoded request and the locale string exactly as
        /// given; the response is null when the call or the cast fails.
        /// </summary>
        public TagViewEditResp WebReportsTagOperations(TagViewEditReq req, string locale)
        {
            const string SP_NAME = "WebReportsTagOperations";

            string requestXml = XMLEncoder.encode(req);
            TagViewEditResp retObj = null;
            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@req", requestXml);
                cmd.Parameters.AddWithValue("@locale", locale);
                retObj = (TagViewEditResp)ExecuteScalar<TagViewEditResp>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, nameof(WebReportsTagOperations), 273);
            }

            return retObj;
        }

        /// <summary>
        /// Asks wr_IsMetricsReportingServer about a client by id and name. The name defaults to an
        /// empty string when callers pass only the id.
        /// </summary>
        public int IsMetricsReportingServer(int clientId, string clientName="")
        {
            const string SP_NAME = "wr_IsMetricsReportingServer";
            // Zero is returned both when the procedure answers 0 and when any exception was
            // caught, so the two cases cannot be told apart here.
            int nRetVal = 0;

            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@i_clientName", clientName);
                cmd.Parameters.AddWithValue("@i_clientId", clientId);
                // The (int) cast unboxes; if the helper returned null, unboxing would throw
                // NullReferenceException, which is caught and leaves 0.
                nRetVal = (int)ExecuteScalar<int>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "IsMetricsReportingServer", 293);
            }
            return nRetVal;
        }

        /// <summary>
        /// Runs WR_SLA with the encoded SLA request as an Xml parameter and the user id as an Int
        /// parameter, and returns the typed result or null.
        /// </summary>
        public WebReportMsg.SLAReportResp WR_SLA_Wrapper(SLAReportReq req, int userId)
        {
            SLAReportResp response = null;
            try
            {
                SqlCommand command = new SqlCommand("WR_SLA");
                command.CommandType = CommandType.StoredProcedure;


                // Encoding happens inside the object initializer here, so unlike the methods above
                // an XMLEncoder failure is caught and logged.
                command.Parameters.Add(new SqlParameter() { ParameterName = "@i_req", SqlDbType = SqlDbType.Xml, Value = XMLEncoder.encode(req) });
                command.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
                
                response = (SLAReportResp)ExecuteScalar<SLAReportResp>(command);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "WR_SLA_Wrapper", 325);
            }
            return response;
        }

        public AlarmResponse AlrmAddEditAlarm(int userId, AlarmRequest req, int queryId)
        {
            AlarmResponse response = null;
            try
            {
                SqlCommand command = new SqlCommand("AlrmAddEditAlarm");
                command.CommandType = CommandType.StoredProcedure;

                
                command.Parameters.Add(new SqlParameter() { ParameterName = "@i_inXML", SqlDbType = SqlDbType.Xml, Value = XMLEncoder.encode(req) });
                command.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
                command.Parameters.Add(new SqlParameter() { ParameterName = "@i_queryId", SqlDbType = SqlDbType.Int, Value = queryId });

                response = (AlarmResponse)ExecuteScalar<AlarmResponse>(command);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "AlrmAddEditAlarm", 364);
            }
            return response;
        }

        /// <summary>
        /// Builds the list of report search data sources in two stages. First it checks that the
        /// global parameter names a search client. Then it reads cvreportsearch and maps each row
        /// into a CVReportSearchMsg. The flag decides whether rows with a nonzero status are
        /// included.
        /// </summary>
        public CVReportSearchMsgList ReportSearchDataSourceInfo(bool bneedFailureaswell)
        {
            // Created before the try so every exit, including the early return and the catch,
            // returns a non-null object.
            CVReportSearchMsgList res = new CVReportSearchMsgList();

            try
            {
                SqlCommand sqlCommand = new SqlCommand("select value from GXGlobalParam where name = 'AdvanceReportSearchClient' and modified = 0");
                sqlCommand.CommandType = CommandType.Text;
                DataTable retTable = ExecuteSelect(sqlCommand);

                int clientId = 0;

                if ((retTable != null) && (retTable.Rows != null) && retTable.Rows.Count > 0)
                {
                    // Convert.ToInt32 throws on a DBNull or non-numeric value; the catch then logs
                    // and returns the empty result.
                    clientId = Convert.ToInt32(retTable.Rows[0][0]);
                }

                // A missing row leaves 0, and any stored value below 1 is treated the same way, so
                // both 0 and -1 skip the table query and return an empty result.
                if (clientId < 1)
                {
                    Logger.Write(Severity.Verbose, "AdvanceReportSearchClient is not specified !", "ReportSearchDataSourceInfo", 388);
                    return res;
                }

                Logger.Write(Severity.Info, "AdvanceReportSearchClient is specified !", "ReportSearchDataSourceInfo", 392);

                // NOLOCK lets this read see uncommitted rows without waiting on locks held by
                // writers.
                string sqlcc = "SELECT SlrDataSourceName, SlrFederationID, SlrDataSourceID, SlrMetaData, Type,ReportID FROM cvreportsearch WITH (NOLOCK)";
                // With the flag false only rows whose status is 0 are listed; with it true every
                // row is returned whatever its status.
                if (!bneedFailureaswell)
                {
                    sqlcc += " WHERE status = 0 ";
                }
                sqlCommand = new SqlCommand(sqlcc);
                sqlCommand.CommandType = CommandType.Text;
                retTable = ExecuteSelect(sqlCommand);

                if ((retTable != null) && (retTable.Rows != null) && retTable.Rows.Count > 0)
                {
                    // The list is only allocated when at least one row exists; with no rows
                    // dataSourceList keeps whatever the CVReportSearchMsgList constructor sets.
                    res.dataSourceList = new List<CVReportSearchMsg>();
                    foreach (DataRow row in retTable.Rows)
                    {
                        CVReportSearchMsg dataSource = new CVReportSearchMsg();
                        // ToString turns a DBNull metadata cell into an empty string before
                        // decoding, and the as cast yields null for anything that is not a
                        // CVReportSearchMetadata.
                        CVReportSearchMetadata metadata = XMLDecoder.ReadXml(row["SlrMetaData"].ToString(), new CVReportSearchMetadata()) as CVReportSearchMetadata;
                        if (metadata != null)
                        {
                            // Copies six fields into a fresh metadata object; when decoding gave
                            // null, metaData stays at the CVReportSearchMsg default.
                            dataSource.metaData = new CVReportSearchMetadata();
                            dataSource.metaData.reportName = metadata.reportName;
                            dataSource.metaData.tableName = metadata.tableName;
                            dataSource.metaData.handlerName = metadata.handlerName;
                            dataSource.metaData.description = metadata.description;
                            dataSource.metaData.hyperLink = metadata.hyperLink;
                            dataSource.metaData.columnList = metadata.columnList;
                        }

                        // A DBNull in any of these numeric columns throws, which ends the loop;
                        // rows already added stay in the list, so the caller can get a partial
                        // result.
                        dataSource.reportId = Convert.ToInt32(row["ReportID"]);
                        dataSource.federationId = Convert.ToInt32(row["SlrFederationID"]);
                        dataSource.datasourceId = Convert.ToInt32(row["SlrDataSourceID"]);
                        dataSource.dataSourceName = Convert.ToString(row["SlrDataSourceName"]);
                        // The integer is cast straight to the enum, so any stored number is
                        // accepted, including values with no named member.
                        dataSource.type = (CVReportSearchMsgType)Convert.ToInt32(row["Type"]);

                        res.dataSourceList.Add(dataSource);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "ReportSearchDataSourceInfo", 434);
            }

            return res;
        }

        public int CheckEntityPermission(int userId, int entitytype, int entityId)
        {
            int nRetVal = 0;
            try
            {
                SqlCommand cmd = new SqlCommand();

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "sec_checkPermissionOnEntity";
                cmd.Parameters.AddWithValue("@userId", userId);
                cmd.Parameters.AddWithValue("@permissionIdList", 132);
                cmd.Parameters.AddWithValue("@entityType1", entitytype);
                cmd.Parameters.AddWithValue("@entityId1", entityId);
                SqlParameter isAllowedParm = new SqlParameter("@isAllowed", DbType.Int32) { Direction = ParameterDirection.Output };
                cmd.Parameters.Add(isAllowedParm);

                ExecuteStoredProcedure(cmd);

                // The output value is only available after ExecuteStoredProcedure completes; if
                // the procedure leaves it unset it is DBNull and the result stays 0.
                if (isAllowedParm.Value != DBNull.Value)
                {
                    nRetVal = Convert.ToInt32(isAllowedParm.Value);
                }

                // This is the normal exit; the return after the catch is reached only when an
                // exception was logged.
                return nRetVal;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "CheckEntityPermission", 461);
            }

            return nRetVal;
        }

        /// <summary>
        /// Returns the search client id stored in the 'AdvanceReportSearchClient' global parameter,
        /// or -1 when the row is missing or the read fails. Unlike ReportSearchDataSourceInfo it
        /// does not reject stored values below 1.
        /// </summary>
        public int GetReportAnalyticClient()
        {
            int nClientId = -1;

            try
            {
                SqlCommand cmd = new SqlCommand("select value from GXGlobalParam (NOLOCK) where name = 'AdvanceReportSearchClient'  and modified = 0");
                cmd.CommandType = CommandType.Text;
                DataTable dataTable = ExecuteSelect(cmd);

                if ((dataTable != null) && (dataTable.Rows != null) && dataTable.Rows.Count > 0)
                {
                    nClientId = Convert.ToInt32(dataTable.Rows[0][0]);
                }

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetReportAnalyticClient", 483);
            }

            return nClientId;
        }


        /// <summary>
        /// Returns true when the given host name matches either the alias of a registered CommCell
        /// or its CommServe host name, and only for CommCells whose type has the router-service or
        /// IdP-service bit set.
        /// </summary>
        public bool CheckRegisteredCommcellHostname(string hostNameToCheck)
        {
            const int ROUTER_SERVICE_COMMCELL_TYPE = 2;
            const int IDP_SERVICE_COMMCELL_TYPE = 8;

            bool retVal = false;

            try
            {
                // The test CommcellType & flag = flag checks a single bit. For example, type 10
                // matches both flags (10 & 2 = 2, 10 & 8 = 8), while type 4 matches neither (4 & 2
                // = 0, 4 & 8 = 0).
                string checkCommcellByAliasNameQuery = "SELECT APP_CommCell.aliasName FROM APP_CommCell INNER JOIN APP_CommCellProp ON APP_CommCell.id=APP_CommCellProp.CommCellId " +
                                                       "WHERE ((APP_CommCellProp.CommcellType & @RouterServiceCommcellType =@RouterServiceCommcellType) OR (APP_CommCellProp.CommcellType & @IdpServiceCommcellType=@IdpServiceCommcellType)) AND APP_CommCell.aliasName=@hostNameToCheck";

                string checkCommcellByClientNameQuery = "SELECT APP_CommCellInfo.CCHostName FROM APP_CommCellInfo INNER JOIN APP_CommCellProp ON APP_CommCellInfo.commcellId=APP_CommCellProp.CommCellId ";
                checkCommcellByClientNameQuery += "WHERE ((APP_CommCellProp.CommcellType & @RouterServiceCommcellType =@RouterServiceCommcellType) OR (APP_CommCellProp.CommcellType & @IdpServiceCommcellType=@IdpServiceCommcellType))  AND APP_CommCellInfo.CCHostName=@hostNameToCheck";

                // Each query gets its own SqlCommand and its own parameter set because the two
                // commands are executed independently.
                SqlCommand sqlCommand = new SqlCommand(checkCommcellByAliasNameQuery);
                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.Parameters.AddWithValue("@RouterServiceCommcellType", ROUTER_SERVICE_COMMCELL_TYPE);
                sqlCommand.Parameters.AddWithValue("@IdpServiceCommcellType", IDP_SERVICE_COMMCELL_TYPE);
                sqlCommand.Parameters.AddWithValue("@hostNameToCheck", hostNameToCheck);


                SqlCommand sqlCommand2 = new SqlCommand(checkCommcellByClientNameQuery);
                sqlCommand2.CommandType = CommandType.Text;
                sqlCommand2.Parameters.AddWithValue("@RouterServiceCommcellType", ROUTER_SERVICE_COMMCELL_TYPE);
                sqlCommand2.Parameters.AddWithValue("@IdpServiceCommcellType", IDP_SERVICE_COMMCELL_TYPE);
                sqlCommand2.Parameters.AddWithValue("@hostNameToCheck", hostNameToCheck);

                // Both queries run every time, even when the alias query already found a row.
                DataTable retTableByAlias = ExecuteSelect(sqlCommand);
                DataTable retTableByClient = ExecuteSelect(sqlCommand2);

                // Any row from either lookup is enough for true; when both tables are empty, null
                // or the queries fail, the result stays false.
                if (((retTableByAlias != null) && (retTableByAlias.Rows != null) && retTableByAlias.Rows.Count > 0) || 
                    ((retTableByClient != null) && (retTableByClient.Rows != null) && retTableByClient.Rows.Count > 0))
                {

                    retVal = true;
                }

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "CheckRegisteredCommcellHostname", 523);
            }

            // Logged after the catch, so a failed lookup also logs "Result : False".
            Logger.Write(Severity.Info, "Result : " + retVal, "CheckRegisteredCommcellHostname", 525);

            return retVal;
        }
        
        /// <summary>
        /// Builds the search web service URL in three stages. It reads the analytics client id from
        /// the global parameter, chooses a web server client by package, and then reads that
        /// client's port and host name. AnalyticWebServerURL is written only when the last stage
        /// finds a row, so on any other outcome it keeps the value the caller passed in.
        /// </summary>
        public bool GetAnalyticWebServerURL(ref string AnalyticWebServerURL)
        {
            bool bretss = false;
            int nclientId = -1;
            int IISPackage = 252;
            int metricPackage = 727;
            int apacheClientId = 0;
            int webserverclientId = 0;
            int metricclientId = 0;
            int IISWebapiPort = 0;
            string hostName = string.Empty;

            try
            {
                // Kept in its own try so a failure here still lets the second block run with
                // nclientId at -1. That path takes the else branch and then logs that no web
                // server was found.
                SqlCommand cmd = new SqlCommand("select value from GXGlobalParam (NOLOCK) where name = 'AdvanceReportSearchClient'  and modified = 0");
                cmd.CommandType = CommandType.Text;
                DataTable dataTable = ExecuteSelect(cmd);

                if ((dataTable != null) && (dataTable.Rows != null) && dataTable.Rows.Count > 0)
                {
                    nclientId = Convert.ToInt32(dataTable.Rows[0][0]);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetAnalyticWebServerURL", 546);
            }

            try
            {
                if (nclientId > 0)
                {
                    Logger.Write(Severity.Info, String.Format("AnalyticclientId is specified !{0}", nclientId), "GetAnalyticWebServerURL", 555);

                    // Three subqueries, each defaulting to 0 through ISNULL: the analytics client
                    // itself if it has the IISPackage package, the highest client id that has the
                    // metric package, and the highest client id that has the IISPackage package.
                    SqlCommand sqlCommand = new SqlCommand("SELECT ISNULL((SELECT clientid FROM simInstalledPackages (NOLOCK) AS SIM WHERE simPackageID  = @simwebserverPackageID AND ClientId =@AnalyticclientId),0) AS AnalyticWebServerClientId, " +
                                                            "ISNULL((SELECT TOP (1) clientid FROM simInstalledPackages (NOLOCK) AS SIM WHERE simPackageID = @simMetricPackageID ORDER BY ClientId DESC),0)AS MetricWebServerClientId, " +
                                                            "ISNULL((SELECT TOP (1) clientid FROM simInstalledPackages (NOLOCK) AS SIM WHERE simPackageID = @simwebserverPackageID ORDER BY ClientId DESC),0) AS WebServerClientId ");
                    sqlCommand.Parameters.AddWithValue("@AnalyticclientId", nclientId);
                    sqlCommand.Parameters.AddWithValue("@simwebserverPackageID", IISPackage);
                    sqlCommand.Parameters.AddWithValue("@simMetricPackageID", metricPackage);
                    sqlCommand.CommandType = CommandType.Text;
                    DataTable dataTable = ExecuteSelect(sqlCommand);

                    if ((dataTable != null) && (dataTable.Rows != null) && dataTable.Rows.Count > 0)
                    {
                        apacheClientId = Convert.ToInt32(dataTable.Rows[0][0]);
                        metricclientId = Convert.ToInt32(dataTable.Rows[0][1]);
                        webserverclientId = Convert.ToInt32(dataTable.Rows[0][2]);
                    }

                    // The analytics client wins when it has the package. Otherwise the metric
                    // client is used, and otherwise the highest IISPackage client from the third
                    // column. For example, with columns 0, 9 and 12 the chosen id is 9.
                    if (apacheClientId > 0)
                    {
                        webserverclientId = apacheClientId;
                    }
                    else if (metricclientId > 0)
                    {
                        webserverclientId = metricclientId;
                    }
                }
                else
                {
                    Logger.Write(Severity.Verbose, "AdvanceReportSearchClient is not specified !", "GetAnalyticWebServerURL", 581);
                }

                // Stays 0 when no analytics client is configured, because the selection above only
                // runs for nclientId > 0.
                if (webserverclientId > 0)
                {
                    Logger.Write(Severity.Info, String.Format("WebServerClientId is  !{0}", webserverclientId), "GetAnalyticWebServerURL", 584);

                    // Pivots the client's properties into one row: MAX(CASE ...) picks each named
                    // port attribute, and ISNULL gives 0 when it is absent. The join on
                    // simInstalledPackages returns no row for a client without the IISPackage
                    // package.
                    SqlCommand IISsqlCommand = new SqlCommand("SELECT componentNameId, " +
                        "ISNULL(MAX(CASE WHEN attrName='DM2WebService Web Site Port' THEN attrVal END),0) AS IISPort, " +
                        "ISNULL(MAX(CASE WHEN attrName='DM2WebService Apache Port' THEN attrVal END),0 ) AS ApachePort, " +
                        "name, net_hostname " +
                        "FROM APP_ClientProp AS appClientProp (NOLOCK) " +
                        "JOIN APP_Client (NOLOCK) AS appClient " +
                        "ON appClient.id = appClientProp.componentNameId " +
                        "JOIN simInstalledPackages (NOLOCK) AS SIM " +
                        "ON appClient.id = SIM.ClientId " +
                        "AND SIM.simPackageID = @simPackageID " +
                        "WHERE appClientProp.componentNameId =@AnalyticclientId " +
                        "GROUP BY componentNameId, name, net_hostname ");
                    // The parameter named @AnalyticclientId is bound to the web server client
                    // chosen above, not to the id from the global parameter.
                    IISsqlCommand.Parameters.AddWithValue("@AnalyticclientId", webserverclientId);
                    IISsqlCommand.Parameters.AddWithValue("@simPackageID", IISPackage);
                    IISsqlCommand.CommandType = CommandType.Text;
                    DataTable IISdataTable = ExecuteSelect(IISsqlCommand);

                    if ((IISdataTable != null) && (IISdataTable.Rows != null) && IISdataTable.Rows.Count > 0)
                    {
                        Convert.ToInt32(IISdataTable.Rows[0][0]);
                        // Column 1 is the IIS port and column 4 is net_hostname; column 3 (name)
                        // is not read.
                        IISWebapiPort = Convert.ToInt32(IISdataTable.Rows[0][1]);
                        Convert.ToInt32(IISdataTable.Rows[0][2]);
                        hostName = Convert.ToString(IISdataTable.Rows[0][4]);
                        bretss = true;
                    }

                    if (bretss)
                    {
                        AnalyticWebServerURL = string.Format("http://{0}:{1}/SearchSvc/CVWebService.svc", hostName, IISWebapiPort);
                        Logger.Write(Severity.Verbose, "AnalyticWebServerURL [" + AnalyticWebServerURL + "]", "GetAnalyticWebServerURL", 619);
                    }
                }
                else
                {
                    Logger.Write(Severity.Verbose, "no webserver found!", "GetAnalyticWebServerURL", 623);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetAnalyticWebServerURL", 627);
            }
            // True only when the port and host row was read and the URL was written.
            return bretss;
        }
        
        /// <summary>
        /// Fills the ref arguments with the login and GUID of one enabled user whose FLAGS include
        /// every bit of the mask. The arguments are left untouched when no such user exists or the
        /// query fails.
        /// </summary>
        public bool GetAdminCredentials(ref string userName, ref string userGUID)
        {
            bool blocalclientName = false;

            try
            {
                // TOP 1 with ORDER BY credSetTime DESC picks the matching user whose credentials
                // were set most recently.
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 login, userGUID from UMUsers WHERE (FLAGS & 67) = 67 AND enabled = 1 ORDER BY credSetTime DESC");
                cmd.CommandType = CommandType.Text;
                DataTable dataTable = ExecuteSelect(cmd);
                if ((dataTable != null) && (dataTable.Rows != null) && dataTable.Rows.Count > 0)
                {
                    userName = Convert.ToString(dataTable.Rows[0][0]);
                    userGUID = Convert.ToString(dataTable.Rows[0][1]);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetAdminCredentials", 649);
            }
            return blocalclientName;
        }

        /// <summary>
        /// Returns the name of the client with the given id, or an empty string when there is no
        /// such client or the query fails.
        /// </summary>
        public string GetClientName(int clientId)
        {
            string clientName = string.Empty;

            try
            {
                SqlCommand cmd = new SqlCommand("SELECT name FROM APP_Client WITH (NOLOCK) WHERE id = @clientId");
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@clientId", clientId);

                DataTable dataTable = ExecuteSelect(cmd);

                if ((dataTable != null) && (dataTable.Rows != null) && dataTable.Rows.Count > 0)
                {
                    clientName = Convert.ToString(dataTable.Rows[0][0]);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetClientName", 671);
            }

            return clientName;
        }

        /// <summary>
        /// Checks if Metric is Installed.
        /// </summary>
        public bool IsMetricInstalled(int nClientId = 0)
        {
            bool isMetricInstalled = false;
            // With nClientId 0 the query asks whether any client has the metric package; otherwise
            // it asks about that one client only.
            int metricPackage = 727;
            int metricclientId = 0;
            try
            {
                SqlCommand cmd = null; 
                if (nClientId == 0)
                {
                    // TOP (1) without ORDER BY returns an arbitrary matching row, which is enough
                    // because only the presence of a positive id is tested.
                    cmd = new SqlCommand("(SELECT TOP (1) clientid FROM simInstalledPackages (NOLOCK) AS SIM WHERE simPackageID = @simMetricPackageID)");
                    
                }
                else
                {
                    cmd = new SqlCommand("(SELECT TOP (1) clientid FROM simInstalledPackages (NOLOCK) AS SIM WHERE simPackageID = @simMetricPackageID AND clientId = @nClientId)");
                    cmd.Parameters.AddWithValue("@nClientId", nClientId);
                }
                    cmd.Parameters.AddWithValue("@simMetricPackageID", metricPackage);
                    cmd.CommandType = CommandType.Text;
                    DataTable dataTable = ExecuteSelect(cmd);

                    if ((dataTable != null) && (dataTable.Rows != null) && dataTable.Rows.Count > 0)
                    {
                        metricclientId = Convert.ToInt32(dataTable.Rows[0][0]);
                    }

                // An empty result leaves metricclientId at 0 and the answer false.
                if (metricclientId > 0)
                {
                    isMetricInstalled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "IsMetricInstalled", 707);
            }
            return isMetricInstalled;
        }

        /// <summary>
        /// Utility API to update all StoreItem in cache
        /// </summary>
        /// <param name="req">StoreItemResp object containing the store items</param>
        public WebReportMsg.StoreItemResp UpdateStoreItemCache(WebReportMsg.StoreItemResp req, int flags)
        {

            // Sends the encoded store-item list and the caller's flags to UpdateDCStoreItemCache
            // and returns the procedure's StoreItemResp, or null on failure.
            var SP_NAME = "UpdateDCStoreItemCache";
            StoreItemResp response = null;
            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add(new SqlParameter() { ParameterName = "@request", SqlDbType = SqlDbType.Xml, Value = XMLEncoder.encode(req) });
                cmd.Parameters.Add(new SqlParameter() { ParameterName = "@flags", SqlDbType = SqlDbType.Int, Value = flags });

                response = (WebReportMsg.StoreItemResp)ExecuteScalar<WebReportMsg.StoreItemResp>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "UpdateStoreItemCache", 739);
            }

            return response;
        }

        /// <summary>
        /// Used by the services to provide Customer User/Group details from their Name/Smtp/Full Name/GUID etc.
        /// </summary>
        /// <param name="infoReq">GetCustomerUserGroupsInfoReq object specifying the details required of the user/group</param>
        public GetCustomerUserGroupsInfoResp GetCustomerUserGroupsInfo(GetCustomerUserGroupsInfoReq infoReq)
        {
            // Sends the whole encoded request to wr_GetCustomerUserOrGroupInfo as one Xml
            // parameter and returns its typed reply, or null when the call or the cast fails.
            var SP_NAME = "wr_GetCustomerUserOrGroupInfo";
            GetCustomerUserGroupsInfoResp response = null;
            try
            {
                SqlCommand cmd = new SqlCommand(SP_NAME);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add(new SqlParameter() { ParameterName = "@request", SqlDbType = SqlDbType.Xml, Value = XMLEncoder.encode(infoReq) });

                response = (GetCustomerUserGroupsInfoResp)ExecuteScalar<GetCustomerUserGroupsInfoResp>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetCustomerUserGroupsInfo", 766);
            }

            return response;
        }

        /// <summary>
        /// Creates alarm from a template for a user
        /// </summary>
        /// <param name="userId">userId of the user executing the request</param>
        /// <param name="req">Request message that captures alaram creation details</param>
        /// <returns>AlarmResponse</returns>
        public CVGuiMsg.AlarmResponse AlrmAddFromTemplate(int userId, CVGuiMsg.AlarmRequest req)
        {

            // Same pattern as AlrmAddEditAlarm but calls AlrmAddFromTemplate and sends no query
            // id.
            AlarmResponse response = null;
            try
            {
                SqlCommand command = new SqlCommand("AlrmAddFromTemplate");
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add(new SqlParameter() { ParameterName = "@i_inXML", SqlDbType = SqlDbType.Xml, Value = XMLEncoder.encode(req) });
                command.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
                response = (CVGuiMsg.AlarmResponse)ExecuteScalar<CVGuiMsg.AlarmResponse>(command);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "AlrmAddFromTemplate", 797);
            }
            return response;
        }

        /// <summary>
        /// Gets the GUID of the CommServe client
        /// </summary>
        /// <returns>CommServe GUID as string</returns>
        public string GetCommServerGUID()
        {
            // No try here, so a database error reaches the caller. The returned text is the
            // ToString of the value read for client id 2.
            return ExecuteScalar<Guid>("SELECT TOP 1 GUID FROM App_Client (nolock) WHERE id = 2").ToString();
        }

        /// <summary>
        /// Method for checking whether the user has permission on the entity
        /// </summary>
        /// <param name="userId">userId of the logged in user</param>
        /// <param name="entityType">entityType</param>
        /// <param name="entityId">entityId</param>
        /// <param name="capabilities">Required capabilities</param>
        /// <param name="allCapabilities">True if user should have all capabilities on the entity specified else false</param>
        /// <returns>True if user has the required permissions else returns false</returns>
        public bool UserHasCapabilitiesOnEntity(int userId, EntityType entityType, int entityId, Capabilities[] capabilities, bool allCapabilities = true)
        {
            // Joins the capability values into a comma-separated list and delegates the check to
            // CheckPermissionOnEntity, returning true for any nonzero answer.
            const string sp = "sec_checkPermissionOnEntity";
            SqlParameterCollection parameters = new SqlCommand(sp) { CommandType = CommandType.StoredProcedure }.Parameters;
            parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            var permissionsList = new StringBuilder();
            // The separator is left out before the first item. For example, capabilities with
            // integer values 3, 7 and 9 give "3,7,9", and an empty array gives an empty string.
            for (var i = 0; i < capabilities.Length; i++)
            {
                permissionsList.AppendFormat("{0}{1}", i == 0 ? "" : ",", (int)capabilities[i]);
            }
            // With exactly one capability the flag passed on is always false; with two or more the
            // caller's value is kept.
            allCapabilities = (capabilities.Length == 1) ? false : allCapabilities;
            return (0 != CheckPermissionOnEntity(userId, permissionsList.ToString(), entityType, entityId, allCapabilities));
        }

        /// <summary>
        /// Gets the session guid information
        /// </summary>
        /// <param name="sessionGuid">Session guid</param>
        /// <param name="updateLastAccessedTime">If true, session's last accessed time is updated to current time</param>
        public SessionDetail GetSessionInfo(string sessionGuid, bool updateLastAccessedTime, string location = "")
        {
            // Validates a session GUID through QSDK_GetSessionInfo and maps the returned row into
            // a SessionDetail. It has no catch, so database errors propagate to the caller.
            SqlCommand sqlCommand = new SqlCommand(@"QSDK_GetSessionInfo")
            {
                CommandType = CommandType.StoredProcedure
            };

            sqlCommand.Parameters.AddWithValue("@guid", sessionGuid);
            // The procedure takes the flag as an integer, so the bool is mapped to 1 or 0.
            sqlCommand.Parameters.AddWithValue("@updateLastAccessedTime", updateLastAccessedTime ? 1 : 0);
            sqlCommand.Parameters.AddWithValue("@location", location);

            DataTable dtSessionDetail = ExecuteSelect(sqlCommand);
            // Exactly one row is required; zero rows or more than one are both treated as an
            // invalid session.
            if (dtSessionDetail == null || dtSessionDetail.Rows == null || dtSessionDetail.Rows.Count != 1)
            {
                // Invalid session GUID
                return null;
            }

            // Starts at -1 so that a DBNull errorCode also leads to the null return below.
            int retCode = -1;
            DataRow row = dtSessionDetail.Rows[0];

            SessionDetail session = new SessionDetail();
            session.user = new UserEntity();


            object val = null;

            // The DataRow indexer throws ArgumentException if the result set has no column of this
            // name, and the same applies to each column read below.
            val = row["errorCode"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                retCode = Convert.ToInt32(val);
            }

            // Any nonzero error code rejects the session, whatever the other columns hold.
            if (retCode != 0)
            {
                return null;
            }

            // Each field below is optional: a DBNull cell leaves that member at its default
            // instead of failing the whole lookup.
            val = row["userId"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                session.user.userId = Convert.ToInt32(val);
            }

            val = row["userName"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                session.user.userName = Convert.ToString(val);
            }

            val = row["userGuid"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                session.user.userGUID = Convert.ToString(val);
            }

            val = row["clientHostName"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                session.hostName = Convert.ToString(val);
            }

            val = row["lastAccessTime"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                // lastAccessTime and Timeout are read as integers, so a value outside the Int32
                // range throws OverflowException from Convert.ToInt32.
                session.lastAccesstime = Convert.ToInt32(val);
            }

            val = row["Timeout"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                session.timeout = Convert.ToInt32(val);
            }

            val = row["location"];
            if (null != val && !DBNull.Value.Equals(val))
            {
                session.location = Convert.ToString(val);
            }

            // The GUID comes from the caller's argument, not from the returned row.
            session.guid = sessionGuid;

            return session;
        }
    }
}
