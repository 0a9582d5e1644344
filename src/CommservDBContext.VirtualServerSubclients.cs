/*
 * Reads and updates virtual-server subclient content, proxies, client and application lookups, and
 * replication monitor data for the database context. Most methods build a T-SQL string or
 * stored-procedure SqlCommand and pass it to the shared ExecuteScalar, ExecuteSelect or
 * ExecuteStoredProcedure helpers. Those helpers turn the result into a scalar, a DataTable or an
 * XML-deserialized message. Request objects go to stored procedures as XML parameters produced by
 * XMLEncoder. Property reads treat the row whose modified column is 0 as the current value.
 * SetSubclientContent keeps history by stamping the old row with the current Unix time before
 * inserting a new current row, and it checks CanUserManageSubclient first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        /// <summary>
        /// Collects the clients and client groups usable for the given vendor and platform by
        /// running the same stored procedure once or several times and merging the results. The
        /// localeId argument is not used by the method body.
        /// </summary>
        public ApiMsg.GetVSAClientsAndClientGroups GetVSAClientsAndClientGroups(CommonMsg.VSVendor filter, TMMsgMsg.InstallOSType platform, int userId, int localeId)
        {
            // The single @i_xml parameter carries the whole request as an XML string, so each
            // variant below only changes the XML text.
            const string query = "EXEC dbo.AppGetVSAClientsAndClientGroups @i_xml;";
            // Starts empty with null lists; the lists are created only when a package query
            // actually returns entries, so a platform that matches no branch returns an object
            // whose clients and clientGroups are both null.
            ApiMsg.GetVSAClientsAndClientGroups result = new ApiMsg.GetVSAClientsAndClientGroups();
            ApiMsg.GetVSAClientsAndClientGroups packageResult = null;

            Logger.Write(Severity.Flow, string.Format("Sending AppGetVSAClientsAndClientGroups for {0} platform, user {1}", platform, userId));

            // Builds the request for one package id, reusing the vendor and user of the outer
            // call; the UNIX branch passes 1136 and the Windows branch passes 713.
            string PackageRequestXml(int packageId)
            {
                return string.Format("<Api_GetVSAClientsAndClientGroups vendor=\"{0}\"><appType applicationId=\"106\"/><packageInfo packageId=\"{1}\"/><user userId=\"{2}\"/></Api_GetVSAClientsAndClientGroups>", (int)filter, packageId, userId);
            }

            // For these three vendors the platform argument is ignored: one query without
            // packageInfo is run and its result is returned directly, unmerged.
            if (filter == CommonMsg.VSVendor.VMW || filter == CommonMsg.VSVendor.AZURE || filter == CommonMsg.VSVendor.AZURE_V2)
            {
                string requestXml = string.Format("<Api_GetVSAClientsAndClientGroups vendor=\"{0}\"><appType applicationId=\"106\"/><user userId=\"{1}\"/></Api_GetVSAClientsAndClientGroups>", (int)filter, userId);
                // Returned as-is, so whatever ExecuteScalar yields for this vendor goes straight
                // to the caller.
                result = ExecuteScalar<ApiMsg.GetVSAClientsAndClientGroups>(query, ("@i_xml", requestXml));
                return result;
            }

            // ALL matches both this block and the Windows block below, so for ALL the result is
            // the UNIX package result followed by the Windows package result.
            if (platform == TMMsgMsg.InstallOSType.UNIX || platform == TMMsgMsg.InstallOSType.ALL)
            {
                packageResult = ExecuteScalar<ApiMsg.GetVSAClientsAndClientGroups>(query, ("@i_xml", PackageRequestXml(1136)));
                if (packageResult.clients != null)
                {
                    if (result.clients == null)
                    {
                        result.clients = new List<CvEntitiesMsg.ClientEntity>();
                    }
                    // Clients are appended without any duplicate check, here and in the Windows
                    // block, so a client returned for both packages appears twice when platform is
                    // ALL.
                    result.clients.AddRange(packageResult.clients);
                }
                if (packageResult.clientGroups != null)
                {
                    if (result.clientGroups == null)
                    {
                        result.clientGroups = new List<CvEntitiesMsg.ClientGroupEntity>();
                    }
                    result.clientGroups.AddRange(packageResult.clientGroups);
                }
            }

            // Runs after the UNIX block, so when platform is ALL the lists may already hold UNIX
            // entries that the merge below has to respect.
            if (platform == TMMsgMsg.InstallOSType.WINDOWS || platform == TMMsgMsg.InstallOSType.ALL)
            {
                packageResult = ExecuteScalar<ApiMsg.GetVSAClientsAndClientGroups>(query, ("@i_xml", PackageRequestXml(713)));
                if (packageResult.clients != null)
                {
                    if (result.clients == null)
                    {
                        result.clients = new List<CvEntitiesMsg.ClientEntity>();
                    }
                    result.clients.AddRange(packageResult.clients);
                }
                if (packageResult.clientGroups != null)
                {
                    if (result.clientGroups == null)
                    {
                        result.clientGroups = new List<CvEntitiesMsg.ClientGroupEntity>();
                        result.clientGroups.AddRange(packageResult.clientGroups);
                    }
                    else
                    {
                        // Groups from the Windows query are added only when no group with the same
                        // clientGroupId is already present. For example, with UNIX groups {5, 8}
                        // and Windows groups {8, 9}, the result is {5, 8, 9}.
                        foreach (CvEntitiesMsg.ClientGroupEntity clientGroup in packageResult.clientGroups)
                        {
                            if (!result.clientGroups.Exists(x => x.clientGroupId == clientGroup.clientGroupId))
                            {
                                result.clientGroups.Add(clientGroup);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the current XML-stored content of a subclient for the kind of content selected
        /// by contentType, deserialized into a VMSubClientEntity.
        /// </summary>
        public VirtualServerMsg.VMSubClientEntity GetVMSubclientContent(int subclientId, int contentType)
        {
            string errorMessage = string.Empty;
            string attributeName = string.Empty;

            // contentType 2 selects the filters attribute and 3 the disk filters attribute; any
            // other value, including 0 or a negative number, falls through to the dynamic content
            // attribute.
            if (contentType == 2)
            {
                attributeName = "Virtual Server Filters";
            }
            else if (contentType == 3)
            {
                attributeName = "Virtual Server Disk Filters";
            }
            else
            {
                attributeName = "Virtual Server Dyanimc Content";
            }

            try
            {
                SqlCommand command = new SqlCommand();
                // ISNULL replaces a missing current row (modified = 0) with an empty
                // VirtualServer_VMSubClientEntity element, so a subclient with no stored content
                // yields an empty entity rather than a null result.
                command.CommandText = @"SELECT ISNULL((SELECT  attrVal
                                                    FROM    APP_SubClientProp (NOLOCK)
                                                    WHERE       componentNameId = @subclientId
                                                            AND attrName = @attrName
                                                            AND modified = 0),
                                                    '<VirtualServer_VMSubClientEntity />')";
                command.Parameters.AddWithValue("@subclientId", subclientId);
                command.Parameters.AddWithValue("@attrName", attributeName);

                VirtualServerMsg.VMSubClientEntity content = ExecuteScalar<VirtualServerMsg.VMSubClientEntity>(command);
                Logger.Write(Severity.Flow, string.Format("Request for subclient {0} content processed successfully. Value response will be sent.", subclientId));
                return content;
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Failure in getting subclient content for {0}, Message: {1}", subclientId, ex.Message);
                Logger.Write(Severity.Error, errorMessage);
                // Any failure, from SQL or from deserialization, is logged and rethrown as a plain
                // Exception whose message names the subclient id, with the original kept as the
                // inner exception.
                throw new Exception(errorMessage, ex);
            }
        }

        /// <summary>
        /// Replaces the dynamic content of a virtual-server subclient after a permission check,
        /// storing the new XML as a new current row. The old row is kept with a timestamp as
        /// history. The localeId argument is not used.
        /// </summary>
        public CVGuiMsg.GenericResp SetSubclientContent(int subclientId, VirtualServerMsg.VMSubClientEntity newContentObj, int userId, int localeId)
        {
            const string xmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>";
            string errorMessage = string.Empty;
            CVGuiMsg.GenericResp response = new CVGuiMsg.GenericResp();

            // The stored attribute value is a full XML document. The prefix check compares only
            // the first six characters of the header, case-insensitively, and prepends the UTF-8
            // declaration when the encoder output lacks one.
            string newContentXml = XmlManagedMsg.XMLEncoder.encode(newContentObj);
            if (!newContentXml.StartsWith(xmlHeader.Substring(0, 6), StringComparison.InvariantCultureIgnoreCase))
            {
                newContentXml = string.Format("{0}{1}", xmlHeader, newContentXml);
            }

            // In the batch, the existence check runs only when no current content row exists. A
            // subclient that already has content is accepted without checking APP_Application.
            // When the new XML equals the stored XML nothing is written, yet errorCode 0 is still
            // returned.
            string query = @"DECLARE @subclientId INT = @i_subclientId

                            DECLARE @subclientContent_new NVARCHAR(MAX) = @i_newContentXml

                            DECLARE @errCode AS INT = 0
                            DECLARE @errMessage AS NVARCHAR(MAX) = N''

                            DECLARE @currentTime INT = dbo.GetUnixTime(GETUTCDATE())
                            DECLARE @attributeName NVARCHAR(32) = N'Virtual Server Dyanimc Content'

                            DECLARE @ccpId INT = NULL
                            DECLARE @subclientContent_old NVARCHAR(MAX) = NULL


                            SELECT  @ccpId = ccpId, @subclientContent_old = attrVal
                            FROM    APP_SubClientProp
                            WHERE       componentNameId = @subclientId
                                    AND attrName = @attributeName
                                    AND modified = 0

                            IF @ccpId IS NULL BEGIN

                                IF NOT EXISTS (SELECT * FROM APP_Application WHERE id = @subclientId AND appTypeId = 106) BEGIN

                                    SET @errCode = 2 /*Hardcoding this value to 2 for handling REST API error code*/
                                    SET @errMessage = N'Subclient with id = ' + CAST(@subclientId AS NVARCHAR(32)) + ' does not exist or not of Virtual Server type'

                                END
                            END

                            IF (@errCode = 0) AND (@subclientContent_old IS NULL OR @subclientContent_old <> @subclientContent_new) BEGIN

                                UPDATE APP_SubClientProp SET modified = @currentTime WHERE componentNameId = @subclientId and attrName = @attributeName AND modified = 0

                                INSERT INTO APP_SubClientProp(componentNameId, attrName, attrType, attrVal, created, modified, ccpId)
                                VALUES( @subclientId, @attributeName, 1, @subclientContent_new, @currentTime, 0, ISNULL(@ccpId, 0))

                            END

                            SELECT @errCode AS '@errorCode', @errMessage AS '@errorMessage' FOR XML PATH('CVGui_GenericResp')";

            // The write happens only when the user check returns a non-zero value; 0, including
            // the 0 that CanUserManageSubclient returns for a null or unparseable result, leads to
            // AccessDenied.
            int? canManage = CanUserManageSubclient(subclientId, userId);
            if (canManage.HasValue && canManage.Value != 0)
            {
                response = ExecuteScalar<CVGuiMsg.GenericResp>(query, ("@i_subclientId", subclientId), ("@i_newContentXml", newContentXml));
                // errorCode 2 is the value the batch sets when the subclient does not exist or has
                // a different appTypeId; it is surfaced as NotFound, while other responses are
                // returned to the caller.
                if (response.errorCode == 2)
                {
                    throw new CVDBException(CVDBException.DBErrorType.NotFound, response);
                }
                Logger.Write(Severity.Flow, string.Format("Request for subclient {0} content modification processed successfully.", subclientId));
                return response;
            }

            // Reached only when permission is denied; errorMessage is still the empty string
            // assigned at the start of the method.
            throw new CVDBException(CVDBException.DBErrorType.AccessDenied, errorMessage);
        }

        /// <summary>
        /// Asks the sec_canManageSubclient procedure whether the user may manage the subclient and
        /// returns its output value. The declared return type is nullable, but every path returns
        /// an int.
        /// </summary>
        public int? CanUserManageSubclient(int subclientId, int userId)
        {
            int canManageValue = 0;
            SqlCommand command = new SqlCommand("sec_canManageSubclient");
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", Value = userId, SqlDbType = SqlDbType.Int });
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_subclientId", Value = subclientId, SqlDbType = SqlDbType.Int });
            // The output parameter is seeded with -1; after the call its value is replaced by
            // whatever the procedure writes, or DBNull if it writes nothing.
            SqlParameter canManageParameter = new SqlParameter { ParameterName = "@o_canManage", Value = -1, SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output };
            command.Parameters.Add(canManageParameter);

            ExecuteStoredProcedure(command, 0, 0);

            // A DBNull output or a value that fails int.TryParse leaves canManageValue at 0, which
            // callers treat as "cannot manage".
            if (canManageParameter.Value != DBNull.Value)
            {
                int.TryParse(canManageParameter.Value.ToString(), out canManageValue);
            }
            return canManageValue;
        }

        /// <summary>
        /// Returns the member servers (proxies) configured on the virtual-server instance of a
        /// pseudo-client, or null when no such configuration is stored.
        /// </summary>
        public AppMsg.MemberServers GetVirtualServerProxies(int pseudoClientId)
        {
            // The instance is chosen in three steps. First the pseudo-client's appTypeId 106
            // instance that is not flagged as a discovered VM instance (attribute missing or '0').
            // Otherwise any appTypeId 106 instance of that client. If that instance has 'Amazon
            // Enable Admin Account' set to '1', the lookup moves to the instance named by 'Amazon
            // Admin Instance Id', or 0 when that attribute is missing.
            string query = @"DECLARE @instanceId INTEGER
                    SET @instanceId = ( SELECT DISTINCT  APP.instance
                                        FROM APP_Application APP WITH(nolock)
                                        LEFT JOIN APP_InstanceProp P WITH(nolock) ON P.componentNameId=APP.instance AND attrName='Discovered VM Instance' and P.modified = 0
                                         WHERE APP.clientId = @pseudoClientId AND APP.appTypeId = 106 AND (P.attrVal IS NULL OR P.attrVal = '0'))
                    IF(@instanceId IS NULL)
                    BEGIN
                        SET @instanceId = (  SELECT DISTINCT instance FROM APP_Application  WITH(nolock) WHERE  clientId = @pseudoClientId AND appTypeId = 106)
                    END

                    IF EXISTS (SELECT * FROM APP_InstanceProp  WITH(nolock) WHERE componentNameId = @instanceId AND attrName = 'Amazon Enable Admin Account' AND attrVal = '1' AND modified = 0)
                    SET @instanceId = CAST(ISNULL((SELECT attrVal FROM APP_InstanceProp WITH(nolock) WHERE componentNameId = @instanceId and attrName = 'Amazon Admin Instance Id' and modified = 0),0) AS int)

                            SELECT   attrVal
                            FROM     APP_InstanceProp
                            WHERE    componentNameId = @instanceId
                            AND modified = 0
                    AND attrName = 'Vs Member Servers'";

            SqlCommand command = new SqlCommand();
            command.CommandText = query;
            command.Parameters.AddWithValue("@pseudoClientId", pseudoClientId);

            AppMsg.MemberServers memberServers = null;
            string memberServersXml = ExecuteScalar<string>(command);
            if (!string.IsNullOrWhiteSpace(memberServersXml))
            {
                // An XML declaration is stripped by cutting everything up to and including its
                // first '>' before the text is decoded into a new MemberServers object; other text
                // is passed to ReadXml unchanged.
                if (memberServersXml.StartsWith("<?xml version=\"1.0\""))
                {
                    int headerEnd = memberServersXml.IndexOf(">");
                    memberServersXml = memberServersXml.Substring(headerEnd + 1);
                }
                memberServers = new AppMsg.MemberServers();
                XmlManagedMsg.XMLDecoder.ReadXml(memberServersXml, memberServers);
            }
            return memberServers;
        }

        /// <summary>
        /// Fills the instance details of a destinations request in place from the pseudo-client's
        /// appTypeId 106 application. The caller must supply a request whose instanceEntity is
        /// already created.
        /// </summary>
        public void PopulateVirtualServerProperties(int pseudoClientId, EVGuiMsg.GetVirtualMachineDestinationsReq request)
        {
            // TOP 1 without ORDER BY takes whichever matching row the server returns first.
            // clientHost comes from the instance's 'Virtual Server Host' property and is null when
            // that property has no current row.
            string query = @"SELECT TOP 1 CL.Id AS clientId, CL.name AS clientName,
                                    (SELECT attrVal FROM APP_InstanceProp WHERE attrName = 'Virtual Server Host' AND componentNameId =  SC.instance AND modified = 0) AS clientHost,
                                    SC.instance AS instanceId, AIN.name AS instanceName
                            FROM    APP_Application SC INNER JOIN APP_Client CL ON SC.clientId = CL.id
                                                       LEFT  JOIN APP_InstanceName AIN ON SC.instance = AIN.id
                            WHERE   SC.appTypeId = 106 AND CL.id = @pseudoClientId";

            DataTable table = ExecuteSelect(query, ("@pseudoClientId", pseudoClientId));
            // With no matching row the request is left completely unchanged, so the caller cannot
            // tell from the return value whether anything was filled.
            if (table.Rows.Count > 0)
            {
                DataRow row = table.Rows[0];
                request.esxServerName = row["clientHost"].ToString();
                request.instanceEntity.applicationId = 106;
                request.instanceEntity.clientId = pseudoClientId;
                request.instanceEntity.clientName = row["clientName"].ToString();
                // int.Parse is used on the instance column's text, so a value that does not parse
                // as an integer throws instead of leaving the field unset.
                request.instanceEntity.instanceId = int.Parse(row["instanceId"].ToString());
                request.instanceEntity.instanceName = row["instanceName"].ToString();
            }
        }

        /// <summary>
        /// Runs AppGetVSABackedUpVMList for the user and returns its deserialized response. A null
        /// result is replaced by an empty response object so the caller and the log line never see
        /// null.
        /// </summary>
        public AppMsg.VSABackUpVMListResponse FetchVMListFromDB(int userId)
        {
            SqlCommand command = new SqlCommand("AppGetVSABackedUpVMList");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter { ParameterName = "userId", Value = userId });

            AppMsg.VSABackUpVMListResponse response = ExecuteScalar<AppMsg.VSABackUpVMListResponse>(command);
            if (response == null)
            {
                response = new AppMsg.VSABackUpVMListResponse();
            }
            Logger.Write(Severity.Info, "Response from DB : " + response.ToString());
            return response;
        }

        /// <summary>
        /// The request is sent as an XML parameter marked InputOutput; the method returns only the
        /// scalar result of the procedure, not the parameter's value after execution.
        /// </summary>
        public ApiMsg.GetServerClientResponse GetServerClientList(ApiMsg.GetServerClientRequest request)
        {
            SqlCommand command = new SqlCommand("APPGetServerClientList");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@xmlString", SqlDbType.Xml)
            {
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                Direction = ParameterDirection.InputOutput
            });
            return ExecuteScalar<ApiMsg.GetServerClientResponse>(command);
        }

        /// <summary>
        /// Looks up the current value of a named client property. It returns false with
        /// propertyValue null when no current row exists, and true otherwise.
        /// </summary>
        public bool GetClientProperty(int clientId, string propertyName, out string propertyValue)
        {
            bool found = false;
            propertyValue = null;

            string query = "SELECT TOP 1 attrVal FROM APP_ClientProp WHERE modified = 0 AND componentNameId = @clientId AND attrName = @propertyName";
            DataTable table = ExecuteSelect(query, ("@clientId", clientId), ("@propertyName", propertyName));

            // The null-conditional checks make a null table or rows collection count as "not
            // found" rather than throwing.
            if (table?.Rows?.Count > 0)
            {
                // A stored NULL becomes an empty string through DBNull.ToString(), so found is
                // true with an empty value in that case.
                propertyValue = table.Rows[0][0].ToString();
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Passes the user id and the XML-encoded request to GetClientsForPackageForHealthCare.
        /// Like the other readers here, it replaces a null result with an empty response before
        /// logging it.
        /// </summary>
        public ApiMsg.GetClientsForPackageResponse GetClientsForPackageForHealthCare(ApiMsg.GetClientsForPackageRequest request, int userId)
        {
            ApiMsg.GetClientsForPackageResponse response = null;
            SqlCommand command = new SqlCommand("GetClientsForPackageForHealthCare");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@inputxml", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(request), Direction = ParameterDirection.Input });

            response = ExecuteScalar<ApiMsg.GetClientsForPackageResponse>(command);
            if (response == null)
            {
                response = new ApiMsg.GetClientsForPackageResponse();
            }
            Logger.Write(Severity.Info, "Response from DB : " + response.ToString());
            return response;
        }

        /// <summary>
        /// Returns the Exchange subclient properties that AppGetUserExchangeSubclient reports for
        /// the user, or an empty response object when the procedure yields nothing.
        /// </summary>
        public AppMsg.GetSubClientPropertiesResponse GetExchangeSubclient(int userId)
        {
            AppMsg.GetSubClientPropertiesResponse response = null;
            SqlCommand command = new SqlCommand("AppGetUserExchangeSubclient");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });

            response = ExecuteScalar<AppMsg.GetSubClientPropertiesResponse>(command);
            if (response == null)
            {
                response = new AppMsg.GetSubClientPropertiesResponse();
            }
            Logger.Write(Severity.Info, "Response from DB : " + response.ToString());
            return response;
        }

        /// <summary>
        /// Sends the XML-encoded request to AppGetDistributedAppsClients and returns its
        /// deserialized result, substituting an empty response for null.
        /// </summary>
        public AppMsg.GetDistributedAppsClientsResponse FetchDistributedAppsClientsDetailFromDB(AppMsg.GetDistributedAppsClientsRequest request)
        {
            AppMsg.GetDistributedAppsClientsResponse response = null;
            SqlCommand command = new SqlCommand("AppGetDistributedAppsClients");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_xml", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(request), Direction = ParameterDirection.Input });

            response = ExecuteScalar<AppMsg.GetDistributedAppsClientsResponse>(command);
            if (response == null)
            {
                response = new AppMsg.GetDistributedAppsClientsResponse();
            }
            Logger.Write(Severity.Info, "Response from DB : " + response.ToString());
            return response;
        }

        /// <summary>
        /// Returns the appTypeId of the subclient's application row; COALESCE makes a nonexistent
        /// subclient id return 0 instead of NULL.
        /// </summary>
        public int GetApplicationId(int subclientId)
        {
            string query = "select COALESCE((SELECT appTypeId AS applicationId FROM APP_Application WHERE id = @subclientId), 0)";
            return ExecuteScalar<int>(query, ("@subclientId", subclientId));
        }

        /// <summary>
        /// Returns the distinct application type ids associated with an application group.
        /// </summary>
        public List<int> GetAppIdsForAppGroup(int appGroupId)
        {
            Logger.Write(Severity.Verbose, string.Format("Recieved request to fetch applications Ids for app group Id: [{0}]", appGroupId));

            // Non-positive group ids return null without querying, while a valid id with no
            // associations returns an empty list, so callers must handle both null and empty.
            if (appGroupId <= 0)
            {
                Logger.Write(Severity.Error, string.Format("Invalid appgroup: [{0}]. Will not query CS DB for applicationIds", appGroupId));
                return null;
            }

            SqlCommand command = new SqlCommand("select distinct appTypeId from APP_AppTypeGroupAssoc with(nolock) where appGroupId = @appGroupId");
            command.Parameters.Add(new SqlParameter("@appGroupId", appGroupId));

            DataTable table = ExecuteSelect(command);
            List<int> appIds = new List<int>();
            foreach (DataRow row in table.Rows)
            {
                // Each id is parsed from the cell's text, so a non-numeric or NULL value in the
                // column throws.
                appIds.Add(int.Parse(row[0].ToString()));
            }

            Logger.Write(Severity.Info, string.Format("Returning [{0}] application Ids for appgroup: [{1}]", appIds?.Count, appGroupId));
            return appIds;
        }

        /// <summary>
        /// Returns the owning client id of a subclient, or 0 when no application row has that id.
        /// </summary>
        public int GetClientId(int subclientId)
        {
            string query = "SELECT COALESCE((SELECT clientId FROM APP_Application (NOLOCK) WHERE id = @subclientId), 0)";
            return ExecuteScalar<int>(query, ("@subclientId", subclientId));
        }

        /// <summary>
        /// Finds the client whose current 'Virtual Machine Instance UUID' property equals the given
        /// GUID text. A null GUID is sent as an empty string, and no match yields 0.
        /// </summary>
        public int GetVMClientId(string vmGuid)
        {
            string query = "SELECT COALESCE((SELECT componentNameId FROM App_ClientProp (NOLOCK) WHERE attrName = 'Virtual Machine Instance UUID' AND attrVal = @vmGuid AND modified = 0), 0)";
            return ExecuteScalar<int>(query, ("@vmGuid", vmGuid ?? string.Empty));
        }

        /// <summary>
        /// Passes the XML-encoded request to GetBlockReplicationInfo and returns the deserialized
        /// result without any null or error checks.
        /// </summary>
        public BlockReplicationMsg.GetBlockReplicationInfoResp GetContinousReplicationMonitors(BlockReplicationMsg.GetBlockReplicationInfoReq request)
        {
            SqlCommand command = new SqlCommand("GetBlockReplicationInfo");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xmlString",
                SqlDbType = SqlDbType.Xml,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            });
            return ExecuteScalar<BlockReplicationMsg.GetBlockReplicationInfoResp>(command);
        }

        /// <summary>
        /// Reads live-sync replication monitor details. The procedure's XML is decoded without a
        /// target type, so the decoded object's runtime type decides whether it is an error or a
        /// result.
        /// </summary>
        public AppMsg.LiveSyncReplicationResp GetLiveSyncReplicationMonitors(AppMsg.LiveSyncReplicationReq request)
        {
            string errorMessage = string.Empty;
            SqlCommand command = new SqlCommand("AppLiveSyncReplicationsGetInfo");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xmlString",
                SqlDbType = SqlDbType.Xml,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            });

            // ToString() is called on the scalar string directly, so a null result from the
            // procedure throws before decoding.
            object decoded = XmlManagedMsg.XMLDecoder.ReadXml(ExecuteScalar<string>(command).ToString(), null);
            if (decoded != null)
            {
                // A GenericResp means the procedure reported an error; an empty errorMessage is
                // replaced with a default text before logging and throwing.
                if (decoded is AppMsg.GenericResp genericResp)
                {
                    errorMessage = genericResp.errorMessage;
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = "Failed to get replication monitor details.";
                    }
                    Logger.Write(Severity.Error, errorMessage);
                    throw new CVDBException(CVDBException.DBErrorType.GenericError, genericResp);
                }
                // Any decoded type other than LiveSyncReplicationResp makes this return null
                // rather than throw.
                return decoded as AppMsg.LiveSyncReplicationResp;
            }

            errorMessage = "Invalid response received from DB";
            Logger.Write(Severity.Error, errorMessage);
            throw new CVDBException(CVDBException.DBErrorType.GenericError, errorMessage);
        }

        /// <summary>
        /// Sends a streaming replication update to AppVSAReplicationSetInfo and returns the
        /// response when its embedded errorCode is 0 or its resp part is null. The userId and
        /// localeId arguments are not used by the body.
        /// </summary>
        public AppMsg.VSAReplicationResp UpdateStreamingReplicationMonitors(AppMsg.SetVSAReplicationReq request, int userId, int localeId)
        {
            AppMsg.VSAReplicationResp response = new AppMsg.VSAReplicationResp();
            string requestXml = XmlManagedMsg.XMLEncoder.encode(request);

            try
            {
                SqlCommand command = new SqlCommand("AppVSAReplicationSetInfo");
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@i_xmlString",
                    SqlDbType = SqlDbType.Xml,
                    Value = requestXml
                });

                response = ExecuteScalar<AppMsg.VSAReplicationResp>(command);
                if (response != null)
                {
                    // A null resp is accepted as success; only a present resp with a non-zero
                    // errorCode counts as failure.
                    if (response.resp != null && response.resp.errorCode != 0)
                    {
                        throw new CVDBException(CVDBException.DBErrorType.GenericError, response.resp);
                    }
                }
                else
                {
                    throw new CVDBException(CVDBException.DBErrorType.GenericError, "SetVSAReplicationReq request returned Null response");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                throw new CVDBException(CVDBException.DBErrorType.GenericError, "Unexpected error : " + ex.Message + " at " + ex.StackTrace.Replace('\n', ' ').Remove(13));
            }
            return response;
        }

        /// <summary>
        /// Deletes streaming replication entries through AppVSAReplicationsDeleteInfo and returns
        /// the GenericResp only when its errorCode is 0.
        /// </summary>
        public AppMsg.GenericResp DeleteStreamingReplicationMonitors(AppMsg.DeleteVSAReplicationReq request, int userId, int localeId)
        {
            string requestXml = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand command = new SqlCommand("AppVSAReplicationsDeleteInfo");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xmlString",
                SqlDbType = SqlDbType.Xml,
                Value = requestXml
            });

            AppMsg.GenericResp response = ExecuteScalar<AppMsg.GenericResp>(command);
            if (response != null)
            {
                // A non-zero errorCode is logged and rethrown as a CVDBException carrying the
                // whole response, so callers can read the procedure's error details.
                if (response.errorCode != 0)
                {
                    Logger.Write(Severity.Error, "Error in ICVIDAEntityDbContext::DeleteStreamingReplicationMonitors");
                    throw new CVDBException(CVDBException.DBErrorType.GenericError, response);
                }
            }
            else
            {
                // A null response raises a plain Exception, not a CVDBException, so callers that
                // catch only CVDBException will not handle this case.
                throw new Exception("AppVSAReplicationDeleteInfo request returned Null response");
            }
            return response;
        }

        /// <summary>
        /// Returns the RPO in minutes for a subclient from its associated plan, falling back to 240
        /// minutes when there is no plan or the plan has no RPO.
        /// </summary>
        public int GetRPOForSubclient(int subclientId)
        {
            int rpoInMinutes = 0;
            int planId = 0;
            // The outer ISNULL turns a missing 'Associated plan' row into 0, and the inner one
            // turns a NULL attrVal into '0', so 0 always means "no plan".
            string query = @"SELECT ISNULL((SELECT CAST(ISNULL(attrVal, '0') AS INT)
                                            FROM   APP_SubclientProp (NOLOCK)
                                            WHERE      componentNameId = @subclientId
                                                AND modified = 0
                                                AND attrName = 'Associated plan'),0)";
            planId = ExecuteScalar<int>(query, ("@subclientId", subclientId));

            int defaultRpoInMinutes = 240;
            if (planId == 0)
            {
                rpoInMinutes = defaultRpoInMinutes;
                Logger.Write(Severity.Flow, string.Format("Subclient id [{0}] is not associated with any Plans. Setting default RPO as [{1}] minutes", subclientId, rpoInMinutes));
            }
            else
            {
                Logger.Write(Severity.Flow, string.Format("Subclient id [{0}] is associated with Plan id [{1}].", subclientId, planId));

                query = @"SELECT CAST(ISNULL(attrVal, '0') AS INT)
                          FROM   App_PlanProp (NOLOCK)
                              WHERE      componentNameId = @planId
                                  AND modified = 0
                                  AND attrName = 'RPO In Minutes'";
                // The plan's 'RPO In Minutes' value is read as an integer. For example, a plan
                // storing '60' gives 60, while a stored '0' or NULL gives 0 and is then replaced
                // by the 240-minute default below.
                rpoInMinutes = ExecuteScalar<int>(query, ("@planId", planId));
                if (rpoInMinutes == 0)
                {
                    rpoInMinutes = defaultRpoInMinutes;
                }
                Logger.Write(Severity.Flow, string.Format("Setting RPO as [{0}] minutes.", rpoInMinutes));
            }
            return rpoInMinutes;
        }
    }
}
