/*
 * Data-access methods on the shared database context that call stored procedures or inline SQL for
 * migration candidates, companies, distributed-system client groups, analytics engines, email
 * templates, agent properties, firewall entities and client lists. Most methods follow the same
 * sequence: build a SqlCommand, add typed input parameters and an XML or text output parameter,
 * run it through the base class helpers, and then decode the output XML into a message object.
 * Each method builds its own command and keeps no state between calls, so the methods can be
 * called in any order. Request objects are encoded with XmlManagedMsg.XMLEncoder, and replies are
 * read back with XMLDecoder.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedSystemDbContext, IDistributedStorageDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        #region Public Methods

        /// <summary>
        /// Get the clients applicable for migration
        /// </summary>
        /// <param name="inputRequest">Request xml</param>
        /// <returns>Error code and the decoded response</returns>
        public (int errorCode, ApiMsg.GetClientsApplicableForMigrationRespV2 configDetails) CheckClientsApplicableForMigration(string inputRequest)
        {
            var sqlCommand = new SqlCommand("AppGetClientsApplicableForMigration");
            // The single XML parameter is InputOutput: it carries the request into the procedure,
            // and after execution it holds the procedure's reply, which is decoded below.
            sqlCommand.Parameters.Add(new SqlParameter("@x_xmlData", SqlDbType.Xml) { Value = inputRequest, Direction = ParameterDirection.InputOutput });
            // ReturnValue captures the procedure's RETURN status. It is read only after execution
            // and converted to int for the tuple's first item.
            var errorCode = new SqlParameter("@errorCode", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
            sqlCommand.Parameters.Add(errorCode);
            ExecuteStoredProcedure(sqlCommand);
            var response = new ApiMsg.GetClientsApplicableForMigrationRespV2();
            // ReadXml fills the fresh response instance from the XML that the procedure wrote back
            // into the same parameter.
            XmlManagedMsg.XMLDecoder.ReadXml(sqlCommand.Parameters["@x_xmlData"].Value.ToString(), response);

            return (Convert.ToInt32(errorCode.Value), response);
        }

        /// <summary>
        /// Fetch all entities associated with this company
        /// </summary>
        /// <returns>Return count and list of all entities associated with this company</returns>
        public ProcessingInfoBase GetEntitiesAssociatedWithCompany(string inputRequest)
        {
            var sqlCommand = new SqlCommand("AppCompanyGetAssociatedEntities");
            //Input
            sqlCommand.Parameters.Add(new SqlParameter("@x_xmlData", SqlDbType.Xml) { Value = inputRequest, Direction = ParameterDirection.InputOutput });
            //Output.
            var errorCode = new SqlParameter("@errorCode", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
            sqlCommand.Parameters.Add(errorCode);
            ExecuteStoredProcedure(sqlCommand);
            // Passing null as the target lets the decoder choose the result type from the XML
            // itself. The "as" cast below yields null when that type is not a ProcessingInfoBase.
            // The return code captured above is not consulted.
            var compAssEntResp = XmlManagedMsg.XMLDecoder.ReadXml(sqlCommand.Parameters["@x_xmlData"].Value.ToString(), null); ;
            return compAssEntResp as ProcessingInfoBase;
        }

        /// <summary>
        /// Return a list of Companies available to a user
        /// 
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="localeId"></param>
        /// <param name="companyEntityReq">Input object containing url encoded filteroption and sort option in XML
        /// <see cref="FilterAndSortOption"/>
        /// </param>
        public EVGuiMsg.UMDSProviderListResp GetCompanyList(int userId, int localeId, AppMsg.CompanyEntityReq companyEntityReq = null)
        {
            var sqlCommand = new SqlCommand("AppCompanyGetSummaryList");
            // With no filter request, an empty string is sent as the XML input, and the procedure
            // receives no filter or sort options.
            string inputRequest = string.Empty;
            if (companyEntityReq != null)
            {
                inputRequest = XmlManagedMsg.XMLEncoder.encode(companyEntityReq);
            }
            sqlCommand.Parameters.AddRange(new SqlParameter[]{
                            new SqlParameter("@i_callerId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input},
                            new SqlParameter("@i_localeID", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input},
                            new SqlParameter("@o_xmlData", SqlDbType.Xml) {Direction = ParameterDirection.Output},
                            new SqlParameter("@i_inputReq", SqlDbType.Xml) {Value = inputRequest, Direction = ParameterDirection.Input},
            });
            ExecuteStoredProcedure(sqlCommand);
            // Unserialize picks the message type from the XML. The "as" cast returns null if the
            // output is not a UMDSProviderListResp.
            return XmlManagedMsg.XMLDecoder.Unserialize(sqlCommand.Parameters["@o_xmlData"].Value.ToString()) as EVGuiMsg.UMDSProviderListResp;
        }

        /// <summary>
        /// Reads the first row's r_MongoClientId value. It returns true only when that value parses
        /// as an integer greater than 1; for example, 1 gives false and 2 gives true. It also
        /// returns false when there are no rows or the value is not numeric.
        /// </summary>
        public bool IsMongoDbInstalled(uint ClientId)
        {
            var sqlCommand = new SqlCommand("AppGetMongoDbClientId");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // The unsigned id is narrowed with Convert.ToInt32, which throws OverflowException for
            // values above int.MaxValue.
            sqlCommand.Parameters.Add(new SqlParameter("@clientId", SqlDbType.Int) { Value = Convert.ToInt32(ClientId), Direction = ParameterDirection.Input });
            var dataTable = ExecuteSelect(sqlCommand);

            if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0)
            {
                var clientCount = dataTable.Rows[0]["r_MongoClientId"];
                int cnt = 0;
                if (clientCount != null && int.TryParse(clientCount.ToString(), out cnt))
                {
                    return (cnt > 1);
                }
            }


            return false;
        }

        /// <summary>
        /// Get distributed system client group info by client group id
        /// </summary> 
        /// <param name="userId">user id</param>
        /// <param name="clientGroupId">client group id</param>
        /// <returns>Return the details of a client group and the list of clients in the client group</returns>
        public AppMsg.GetDistributedSystemClientGroupInfoResp AppGetDistributedSystemClientGroupInfo(int userId, int clientGroupId)
        {
            var sqlCommand = new SqlCommand("AppGetDistributedSystemClientGroupInfo");
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_clientGroupId", SqlDbType = SqlDbType.Int, Value = clientGroupId });
            var outputXml = new SqlParameter { ParameterName = "@o_xml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputXml);
            ExecuteStoredProcedure(sqlCommand);
            // The output XML parameter is decoded into a new response instance. The cast is a
            // safeguard in case ReadXml returns a different type.
            var response = XmlManagedMsg.XMLDecoder.ReadXml(outputXml.Value.ToString(), new AppMsg.GetDistributedSystemClientGroupInfoResp()) as AppMsg.GetDistributedSystemClientGroupInfoResp;
            return response;
        }

        /// <summary>
        /// Set distributed system client group info
        /// </summary>
        /// <param name="request">A <see cref="AppMsg.SetDistributedSystemClientGroupInfoReq"/> object containing info required to set a client group info</param>
        /// <returns>Return status of the operation along with errorCode and errorMessage, if fails</returns>
        public AppMsg.SetDistributedSystemClientGroupInfoResp AppSetDistributedSystemClientGroupInfo(AppMsg.SetDistributedSystemClientGroupInfoReq request)
        {
            var sqlCommand = new SqlCommand("AppSetDistributedSystemClientGroupInfo");
            // The whole request object is encoded to XML and sent as one parameter. The procedure
            // reports the status and any error text in @o_xml.
            var xmlMessage = XmlManagedMsg.XMLEncoder.encode(request);
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_xml", SqlDbType = SqlDbType.Xml, Value = xmlMessage });
            var outputXml = new SqlParameter { ParameterName = "@o_xml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputXml);
            ExecuteStoredProcedure(sqlCommand);
            var response = XmlManagedMsg.XMLDecoder.ReadXml(outputXml.Value.ToString(), new AppMsg.SetDistributedSystemClientGroupInfoResp()) as AppMsg.SetDistributedSystemClientGroupInfoResp;
            return response;
        }

        /// <summary>
        /// Get distributed system client group info for the clients authorized for the client caller
        /// </summary> 
        /// <param name="userId">caller user id</param>
        /// <returns>Return the details of distributed client groups for the clients authorized for the caller</returns>
        public AppMsg.GetDistributedSystemClientGroupInfoListResp AppGetDistributedSystemClientGroupInfoList(int userId)
        {
            var sqlCommand = new SqlCommand("AppGetDistributedSystemClientGroupInfoList");
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });

            var outputXml = new SqlParameter { ParameterName = "@o_xml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputXml);
            ExecuteStoredProcedure(sqlCommand);
            // The list of groups is limited by the caller's user id in the procedure, and the
            // reply is decoded the same way as the single-group call.
            var response = XmlManagedMsg.XMLDecoder.ReadXml(outputXml.Value.ToString(), new AppMsg.GetDistributedSystemClientGroupInfoListResp()) as AppMsg.GetDistributedSystemClientGroupInfoListResp;
            return response;
        }

        /// <summary>
        /// Get distributed system access nodes
        /// </summary> 
        /// <param name="userId">user id</param>
        /// <returns>Return the list of access nodes for access node group for the clients authorized for the caller</returns>
        public AppMsg.GetDistributedSystemAccessNodesResp AppGetDistributedSystemAccessNodes(int userId, int appTypeId)
        {
            var sqlCommand = new SqlCommand("AppGetDistributedSystemAccessNodes");
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            // appTypeId narrows the access nodes to one application type. The value is passed
            // as-is, without validation.
            sqlCommand.Parameters.Add(new SqlParameter { ParameterName = "@i_appTypeId", SqlDbType = SqlDbType.Int, Value = appTypeId });
            var outputXml = new SqlParameter { ParameterName = "@o_xml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputXml);
            ExecuteStoredProcedure(sqlCommand);
            var response = XmlManagedMsg.XMLDecoder.ReadXml(outputXml.Value.ToString(), new AppMsg.GetDistributedSystemAccessNodesResp()) as AppMsg.GetDistributedSystemAccessNodesResp;
            return response;
        }

        /// <summary>
        /// Fetches all analytics engines configured on the server
        /// </summary>
        /// <param name="engineType">Optionally, specify engine type to filetr engines based on it</param>
        /// <returns> List of analytics engines inforamtion</returns>
        public List<IndexServer> GetAllAnalyticsEngines(string engineType = "", int userId = 0, int permissionId = 0)
        {
            // The generic helper binds the named tuples as parameters and maps the result rows to
            // IndexServer objects. The defaults of "" and 0 are sent unchanged rather than as
            // NULL.
            this.ExecuteStoredProcedure<IndexServer>("DM2GetAllAnalyticsEngine", out var indexServers, ("i_Type", engineType), ("i_userId", userId), ("i_permissionId", permissionId));
            return indexServers;
        }



        /// <summary>
        /// Returns the procedure's raw XML text, or null when the output is DBNull-free but empty,
        /// because Value?.ToString() is used rather than a decoder. Callers must decode the XML
        /// themselves.
        /// </summary>
        public string GetEmailTemplates(int userId, int localeId, string listIds, int? templateTypeId, int? ownerCompanyId, AppMsg.ListPropertyLevels listPropertyLevel, int? filterLocaleId)
        {
            var command = new SqlCommand("AppGetEmailTemplates");

            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_userId", userId));
            command.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            // A null, empty or whitespace-only id list becomes SQL NULL. Size -1 declares
            // NVARCHAR(MAX), so long comma-style lists are not truncated.
            command.Parameters.Add(new SqlParameter("@i_idList", SqlDbType.NVarChar, -1) { Value = (string.IsNullOrWhiteSpace(listIds) ? (object)(DBNull.Value) : listIds) });
            // Optional filters map null to DBNull so the procedure can treat them as "no filter".
            // The same pattern is used for owner company and filter locale.
            command.Parameters.Add(new SqlParameter("@i_templateType", SqlDbType.Int) { Value = (!templateTypeId.HasValue ? (object)DBNull.Value : templateTypeId) });
            command.Parameters.Add(new SqlParameter("@i_ownerCompanyId", SqlDbType.Int) { Value = (!ownerCompanyId.HasValue ? (object)DBNull.Value : ownerCompanyId) });
            // The enum is sent as its underlying int value, so the procedure depends on the enum's
            // numeric values staying stable.
            command.Parameters.Add(new SqlParameter("@i_listPropertyLevel", SqlDbType.Int) { Value = (int)listPropertyLevel });
            command.Parameters.Add(new SqlParameter("@i_filterLocaleId", SqlDbType.Int) { Value = (!filterLocaleId.HasValue ? (object)DBNull.Value : filterLocaleId) });
            var outputXml = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            command.Parameters.Add(outputXml);
            ExecuteStoredProcedure(command);
            var result = outputXml.Value?.ToString();
            return result;

        }
        
        /// <summary>
        /// Mirrors GetEmailTemplates without the type and owner filters, and returns the raw output
        /// XML text.
        /// </summary>
        public string GetEmailTemplateTypes(int userId, int localeId, string listIds, AppMsg.ListPropertyLevels listPropertyLevel, int? filterLocaleId)
        {
            var command = new SqlCommand("AppGetEmailTemplateTypes");

            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_userId", userId));
            command.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            command.Parameters.Add(new SqlParameter("@i_idList", SqlDbType.NVarChar, -1) { Value = (string.IsNullOrWhiteSpace(listIds) ? (object)(DBNull.Value) : listIds) });
            command.Parameters.Add(new SqlParameter("@i_listPropertyLevel", SqlDbType.Int) { Value = (int)listPropertyLevel });
            // The nullable filterLocaleId is bound to the procedure's default-content-locale
            // parameter, not to a filter-locale parameter.
            command.Parameters.Add(new SqlParameter("@i_defaultContentLocaleId", SqlDbType.Int) { Value = (!filterLocaleId.HasValue ? (object)DBNull.Value : filterLocaleId) });
            var outputXml = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            command.Parameters.Add(outputXml);
            ExecuteStoredProcedure(command);
            var result = outputXml.Value?.ToString();
            return result;


        }
        
        public string DeleteEmailTemplate(int userId, int localeId, int templateId)
        {
            var command = new SqlCommand("DeleteEmailTemplate");

            command.Parameters.Add(new SqlParameter("@i_userId", userId));
            command.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            command.Parameters.Add(new SqlParameter("@i_templateId", SqlDbType.Int) { Value = templateId });
            var outputXml = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            command.Parameters.Add(outputXml);
            ExecuteStoredProcedure(command);
            var result = outputXml.Value?.ToString();
            return result;


        }
        
        /// <summary>
        /// The same call serves both create and update. The encoded template info goes in as one
        /// XML parameter, and the procedure decides which action applies.
        /// </summary>
        public string CreateUpdateEmailTemplate(int userId, int localeId, ApiMsg.EmailTemplateInfo emailTemplateInfoRequest)
        {
            var command = new SqlCommand("CreateUpdateEmailTemplate");

            command.Parameters.Add(new SqlParameter("@i_userId", userId));
            command.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            var emailTemplateInfoXml = XmlManagedMsg.XMLEncoder.encode(emailTemplateInfoRequest);
            command.Parameters.Add(new SqlParameter { ParameterName = "@i_emailTemplateInfoXml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Input, Value = emailTemplateInfoXml });
            var outputXml = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            command.Parameters.Add(outputXml);
            ExecuteStoredProcedure(command);
            var result = outputXml.Value?.ToString();
            return result;


        }
        
        /// <summary>
        /// A null template type is sent as SQL NULL, which leaves the token list unfiltered by
        /// type.
        /// </summary>
        public string GetEmailTemplateTokens(int userId, int localeId, int? templateTypeId)
        {
            var command = new SqlCommand("AppGetEmailTemplateTokens");

            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_userId", userId));
            command.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            command.Parameters.Add(new SqlParameter("@i_templateType", SqlDbType.Int) { Value = (!templateTypeId.HasValue ? (object)DBNull.Value : templateTypeId) });
            var outputXml = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            command.Parameters.Add(outputXml);
            ExecuteStoredProcedure(command);
            var result = outputXml.Value?.ToString();
            return result;


        }

        /// <summary>
        /// Query APP_Application to get the client, application and instance of the backup set
        /// </summary>
        /// <returns> True : sucessfully found the backup set details
        ///           False: dataTable return empty else exception </returns>
        public bool EmailDiscover(ref IdaMsg.EmailDiscoverReq req)
        {
            // Stays false unless a row is found and all three ids convert, so any failure path
            // reports false.
            bool retval = false;

            // TOP 1 limits the result to at most one row, so the Count == 1 check below is true
            // exactly when some application row matches the backup set.
            var command = new SqlCommand("select top 1 clientId, appTypeId, instance from APP_Application where backupSet = @backupset");
            command.Parameters.AddWithValue("@backupset", req.entity.backupsetId);
            try
            {
                var dataTable = ExecuteSelect(command);
                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count == 1)
                {
                    // The request is passed by ref and its entity is updated in place. The caller
                    // sees the client, application type and instance ids on return.
                    req.entity.clientId = Convert.ToInt32(dataTable.Rows[0]["clientId"]);
                    req.entity.applicationId = Convert.ToInt32(dataTable.Rows[0]["appTypeId"]);
                    req.entity.instanceId = Convert.ToInt32(dataTable.Rows[0]["instance"]);
                    retval = true;

                }  
            }           
            catch (Exception exp)
            {
                Logger.Write(Severity.Error, exp, "EmailDiscover");
                retval = false;
            }
            
            return retval;

        }

        /// <summary>
        /// Get Exchange client details
        /// </summary>
        /// <param name="request">A <see cref="AppMsg.GetAdminConsoleExchangeClientsReq"/> object containing exchange client id</param>
        /// <returns>Return status of the operation along with errorCode and errorMessage, if fails</returns>
        public AppMsg.AdminConsoleExchangeClientsResp GetExchangeClients(AppMsg.GetAdminConsoleExchangeClientsReq request)
        {
            var cmd = new SqlCommand("GetAdminConsoleExchangeClients");
            cmd.CommandType = CommandType.StoredProcedure;
            // The encoded request is bound with an inferred type, and ExecuteScalar<T> turns the
            // single returned value into the response message.
            cmd.Parameters.Add(new SqlParameter("@inOutXmlReq", XmlManagedMsg.XMLEncoder.encode(request)));
            return ExecuteScalar<AppMsg.AdminConsoleExchangeClientsResp>(cmd);
        }

        /// <summary>
        /// Resolves the subclient through APP_Application to its client, then through APP_IDAName
        /// to a component id. It then reads that component's unmodified (modified = 0) attribute by
        /// name. The return value and the out parameter are always the same value, and both are
        /// null when no row matches.
        /// </summary>
        public string GetExchangeAgentProperty(int subclientId, string propertyName, out string propertyValue)
        {
            propertyValue = null;
            var sql = "SELECT TOP 1 attrVal FROM APP_IDAProp (NOLOCK) WHERE modified = 0 " +
                    "AND componentNameId = (SELECT TOP 1 id FROM APP_IDAName (NOLOCK) WHERE clientId = (SELECT TOP 1 clientId FROM APP_Application (NOLOCK) WHERE id = @subclientId)) " +
                    "AND attrName = @propertyName";

            // The subclient id and property name are bound as parameters, not concatenated into
            // the SQL text.
            var dt = ExecuteSelect(sql, ("@subclientId", subclientId), ("@propertyName", propertyName));
            if (dt?.Rows?.Count > 0)
            {
                propertyValue = dt.Rows[0][0].ToString();
            }
            return propertyValue;
        }
        public string GetExchangeMailboxBackupsetType(int subclientId, string propertyName, out string propertyValue)
        {
            propertyValue = null;
            // Here the subclient is resolved to its backup set, and the attribute is read from
            // that backup set's property table instead of the client-level one.
            var sql = "SELECT TOP 1 attrVal FROM APP_BackupSetProp (NOLOCK) where componentNameId = (SELECT TOP 1 backupSet FROM APP_Application (NOLOCK) where id = @subclientId) AND attrName = @propertyName";

            var dt = ExecuteSelect(sql, ("@subclientId", subclientId), ("@propertyName", propertyName));
            if (dt?.Rows?.Count > 0)
            {
                propertyValue = dt.Rows[0][0].ToString();
            }
            return propertyValue;
        }

        /// <summary>
        /// Method to fetch firewall enabled entities from commserve based on userid permissions
        /// </summary>
        public ProcessingInfoBase GetFirewallEnabledEntitiesResp(int userId)
        {
            // Created before the try block so that an empty response object, not null, is returned
            // when the query fails or finds no rows.
            var firewallEabledEntitiesResp = new AppMsg.FirewallEnabledEntitiesResp();
            try
            {
                var cmd = new SqlCommand("AppGetFirewallEnabledEntities");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
                // The output parameter is declared as NVARCHAR(MAX), but the result is read from
                // the returned rows rather than from this parameter.
                var outputParam = new SqlParameter { ParameterName = "o_xmlText", Value = string.Empty, Size = -1, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.NVarChar };
                cmd.Parameters.Add(outputParam);
                var result = ExecuteSelect(cmd);
                if (result != null && result.Rows != null && result.Rows.Count > 0)
                {

                    // Each row's first column holds XML that is decoded into the same response
                    // object. With several rows, later rows can overwrite or add to what earlier
                    // rows set.
                    foreach (DataRow dr in result.Rows)

                    {
                        XmlManagedMsg.XMLDecoder.ReadXml(dr[0].ToString(), firewallEabledEntitiesResp);

                    }
                }
                else
                {
                    Logger.Write(Severity.Error, "Failed to get firewall enabled entities response", "GetFirewallEnabledEntitiesResp");
                }

            }

            catch (Exception ex)
            {
                Logger.Write(Severity.Error, $"Exception occured while fetch firewall enabled entities response from AppGetFirewallEnabledEntities.sp.  [{ex}]", "GetFirewallEnabledEntitiesResp");
            }

            return firewallEabledEntitiesResp;
        }

        public AppMsg.GetClientPropertiesResponse EligibleClientsForSubclientPolicy(int userId)
        {
            var sqlCommand = new SqlCommand("AppGetEligibleClientsForSubclientPolicy");
            sqlCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            var outputXml = new SqlParameter("@o_xml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outputXml);
            ExecuteStoredProcedure(sqlCommand);
            // The output is read back by name from the parameter collection, which is the same
            // object as outputXml.
            var response = XmlManagedMsg.XMLDecoder.ReadXml(sqlCommand.Parameters["@o_xml"].Value.ToString(), new AppMsg.GetClientPropertiesResponse()) as AppMsg.GetClientPropertiesResponse;
            return response;
        }

        public int GetSubTaskId(int taskId, int opType)
        {
            // Both ids are formatted into the SQL text. ExecuteScalar returns the first column of
            // the first row when several subtasks share the operation type.
            var sql = $"SELECT subTaskId from tm_task T (NOLOCK) INNER JOIN TM_SubTask ST (NOLOCK) on T.taskId = ST.taskId WHERE t.taskId = {taskId} and ST.operationType = {opType}";
            return ExecuteScalar<int>(sql);
        }



        public int GetClientCount(int userId)
        {
            // A fixed value of 2 is passed as the second argument of getClientCount, and 0 as the
            // third. Only the user id varies between calls.
            int clientId = 2;
            // The batch declares an output variable, runs the procedure, and then selects the
            // variable so that ExecuteScalar can return the count as a single value.
            return ExecuteScalar<int>(@$"
                                        DECLARE @count int;
                                        EXEC [getClientCount] {userId}, {clientId}, 0, @count output
                                        SELECT @count;
                                        ");
        }

        public AppMsg.GetClientPropertiesResponse GetClientsForEdgeMode(AppMsg.GetClientPropertiesRequest request, int userId, int localeId)
        {
            // The caller's user and locale are wrapped as processing instructions, so the
            // procedure applies that user's permissions and locale.
            var pInfo = new CvEntitiesMsg.ProcessingInstructionInfo
            {
                user = new CvEntitiesMsg.UserEntity
                {
                    userId = userId
                },
                locale = new CvEntitiesMsg.LocaleEntity
                {
                    localeId = localeId
                }
            };
            // This overwrites any processing info already on the caller's request object. The
            // change remains visible to the caller after the call.
            request.processinginstructioninfo = pInfo;
            var xmlRequest = XmlManagedMsg.XMLEncoder.encode(request);
            Logger.Write(Severity.Trace, "Calling stored procedure AppGetclientlistAndPropsForAdminConsole with request xml [" + xmlRequest + "]", "GetClientsForEdgeMode");
            var cmd = new SqlCommand("AppGetclientlistAndPropsForAdminConsole");


            cmd.Parameters.Add(new SqlParameter { ParameterName = "@xmlText", Value = xmlRequest, SqlDbType = SqlDbType.Xml });
            // NVARCHAR(MAX) output with an initial empty value. The reply is decoded from this
            // text after execution.
            var resp = new SqlParameter { ParameterName = "@o_xmlResp", Direction = ParameterDirection.Output, SqlDbType = SqlDbType.NVarChar, Size = -1, Value = string.Empty };
            cmd.Parameters.Add(resp);
            ExecuteStoredProcedure(cmd);

            var clientProperiesResp = XmlManagedMsg.XMLDecoder.ReadXml(resp.Value.ToString(), new AppMsg.GetClientPropertiesResponse()) as AppMsg.GetClientPropertiesResponse;

            return clientProperiesResp;
        }

        /// <summary>
        /// Return a list of all clients for which the user has cloud apps permissions
        /// </summary>
        /// <param name="userId">userId</param>
        /// <param name="cloudAppType">cloud apps type</param>
        public AppMsg.CloudAppsClientsResponse GetCloudAppsClientsList(int userId, int cloudAppType, uint localeId)
        {
            // A zero user id short-circuits to null without contacting the database, so callers
            // must handle a null response.
            if (userId == 0) return null;

            Logger.Write(Severity.Trace, $"Calling stored procedure AppGetCloudAppsClients for userId {userId} and cloudappType {cloudAppType}", "GetCloudAppsClientsList");
            var cmd = new SqlCommand("AppGetCloudAppsClients");

            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", Value = userId });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_cloudappType", Value = cloudAppType });
            var resp = new SqlParameter { ParameterName = "@o_xmlText", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(resp);
            ExecuteStoredProcedure(cmd);
            // resp.Value is converted directly, so a DBNull output becomes an empty string before
            // decoding.
            var strResp = resp.Value.ToString();
            Logger.Write(Severity.Info, "Database Response : " + strResp, "GetCloudAppsClientsList");
            return XmlManagedMsg.XMLDecoder.ReadXml(strResp, new AppMsg.CloudAppsClientsResponse()) as AppMsg.CloudAppsClientsResponse;

        }

        /// <summary>
        /// Method to get impersonation credentials from CommServDB
        /// </summary>
        public CommonMsg.UserPassword GetElteraImpersonationCredentials(ref string login, ref string password)
        {
            // Fills both the returned object and the two ref strings from the same
            // global-parameter rows. Values for keys that are not found are left unchanged.
            var userPassword = new CommonMsg.UserPassword();

            // The query selects at most the two named keys. The using block disposes the DataTable
            // after the loop.
            using (var dt = ExecuteSelect("SELECT [name] AS [KeyName], [value] AS [KeyValue] FROM GXGlobalParam WHERE [name] IN (N'TelestraLogin', N'TelestraPassword')"))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // The name is compared case-insensitively. A matching row sets the login; any
                    // other row returned is treated as the password row.
                    if (string.Compare(dr[0].ToString(), "TelestraLogin", true) == 0)
                    {
                        login = dr[1].ToString();
                        userPassword.userName = dr[1].ToString();
                    }
                    else
                    {
                        password = dr[1].ToString();
                        // The password is stored in the message as ASCII bytes. Characters outside
                        // ASCII become '?' during this conversion.
                        userPassword.password = System.Text.Encoding.ASCII.GetBytes(dr[1].ToString());
                    }
                }
            }
            return userPassword;
        }




        #endregion


    }

}
