/*
 * Provides part of a database context class that serves many data-access interfaces. Each public
 * method builds its own SqlCommand, either inline SQL or a named stored procedure, binds its
 * arguments as parameters, and runs it through the inherited ExecuteSelect, ExecuteScalar or
 * ExecuteStoredProcedure helpers. Results come back as scalars, as DataTable cells copied into
 * plain values, or as XML strings from output parameters, which several methods turn into message
 * objects with XMLDecoder. Procedure error codes reach callers through ref or out parameters;
 * FillClientInfoFromBackupset is the only method that catches an exception, which it logs.
 * CreateAppSmartFolder is the one method that chains two commands, inserting a row and then
 * querying for its id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;


namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        // SQL Server takes at most 2100 parameters, so entity id lists go in batches of 1000.
        private const int SQL_ENTITYID_BATCH_SIZE = 1000;

        private enum MongoConnectionError { NoError = 0 }

        private IServiceProvider provider;
        private string m_AccessKey;
        private bool? m_UseExecAccess;

        /// <summary>
        /// Forwards to the native client wrapper, which writes the local client id into the ref
        /// argument.
        /// </summary>
        private void GetLocalClientIdHelper(ref uint clientId) => AppMgrCppSharp.CVClientCppSharp.GetLocalClientId(ref clientId);

        /// <summary>
        /// Inserts a smart folder row, then reads its id back by matching name, folder type, owner
        /// and created value, because the insert's result is not used to get the id. If two rows
        /// share all four values, the lookup cannot tell them apart.
        /// </summary>
        public int CreateAppSmartFolder(string name, string description, int folderType, int flag, int status, string rawXml, string ruleQuery, int ownerId, int created, int modified)
        {
            SqlCommand cmd = new SqlCommand("Insert into App_SmartFolder(name, description,folderType,flag,status,rawXml,ruleQuery,ownerId,created,modified) values(@name, @description,@folderType,@flag,@status,@rawXml,@ruleQuery,@ownerId,@created,@modified)");
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@description", description);
            cmd.Parameters.AddWithValue("@folderType", folderType);
            cmd.Parameters.AddWithValue("@flag", flag);
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@rawXml", rawXml);
            cmd.Parameters.AddWithValue("@ruleQuery", ruleQuery);
            cmd.Parameters.AddWithValue("@ownerId", ownerId);
            cmd.Parameters.AddWithValue("@created", created);
            cmd.Parameters.AddWithValue("@modified", modified);
            ExecuteSelect(cmd);
            // A fresh command is built because the insert's ten parameters stay bound to the first
            // one. Only the four lookup keys are bound again.
            cmd = new SqlCommand("Select id from App_SmartFolder where name = @name and folderType = @folderType and ownerId = @ownerId and created = @created");

            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@folderType", folderType);
            cmd.Parameters.AddWithValue("@ownerId", ownerId);
            cmd.Parameters.AddWithValue("@created", created);
            // The id found by the second query is the method's return value.
            int nextId = ExecuteScalar<int>(cmd);
            return nextId;
        }
        /// <summary>
        /// With a positive parent id, only that parent's children are searched, through the
        /// association table. With a parent id of zero or less, every folder with the name is
        /// counted, except those whose flag has the 2 bit set. The result is true when the count is
        /// above zero.
        /// </summary>
        public bool DoesFolderAlreadyExist(string folderName, int parentFolderId)
        {
            SqlCommand cmd;
            if (parentFolderId > 0)
            {
                // The join keeps association rows whose componentId is a folder id, so a child
                // with the name under another parent does not count.
                cmd = new SqlCommand("SELECT count(1) " +
                                        "FROM App_SmartFolder  folder with(nolock), App_SmartFolderAssoc assoc with(nolock) " +
                                        "Where assoc.folderid = @parentFolderId and " +
                                        "assoc.componentType = @componentType and " +
                                        "assoc.componentId = folder.id and folder.name = @folderName");
                cmd.Parameters.AddWithValue("@parentFolderId", parentFolderId);
                cmd.Parameters.AddWithValue("@folderName", folderName);
                cmd.Parameters.AddWithValue("@componentType", 127);//Smart folder
            }
            else
            {
                cmd = new SqlCommand("SELECT count(1) " +
                                            "FROM App_SmartFolder folder with(nolock) " +
                                            "Where folder.name = @folderName and folder.flag & @folderFlag != @folderFlag");
                cmd.Parameters.AddWithValue("@folderName", folderName);
                cmd.Parameters.AddWithValue("@folderFlag", 2);

            }
                return ExecuteScalar<int>(cmd) > 0;
        }
        public string AppSmartFolderGetPropertyDetails(int userId, int localeId, int folderType, int propId)
        {
            // Passes user, locale, folder type and property id to the procedure and returns its
            // scalar result as a string.
            SqlCommand cmd = new SqlCommand("AppSmartFolderGetPropertyDetails");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_userId", userId);
            cmd.Parameters.AddWithValue("@i_localeId", localeId);
            cmd.Parameters.AddWithValue("@i_folderType", folderType);
            cmd.Parameters.AddWithValue("@i_propId", propId);
            return ExecuteScalar<string>(cmd);
        }
        public void AppSmartFolderPopulateAssoc(int folderId, string ruleQuery)
        {
            // Gives the procedure the folder id and its rule query. Nothing is read back, so the
            // caller learns of a failure only through whatever the helper raises.
            SqlCommand cmd = new SqlCommand("AppSmartFolderPopulateAssoc");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_folderId", folderId);
            cmd.Parameters.AddWithValue("@i_RuleQuery", ruleQuery);
            ExecuteStoredProcedure(cmd);
        }
        public void Sec_deleteSecurityAssociationsForEntity(int entityType1, int entityId1)
        {
            // Passes the entity type and id pair to the procedure. No output is read.
            SqlCommand cmd = new SqlCommand("sec_deleteSecurityAssociationsForEntity");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@entityType1", entityType1);
            cmd.Parameters.AddWithValue("@entityId1", entityId1);
            ExecuteStoredProcedure(cmd);
        }
        /// <summary>
        /// errCode and errString are in-out values that keep the caller's values unless the
        /// procedure's outputs hold something after the call.
        /// </summary>
        public void Sec_setCreatorForEntity(int loggedInUserId, int creatorRoleId, string creatorPermissions, ref int errCode, ref string errString, int entityType1, int entityId1, int creatorUserId)
        {
            SqlCommand cmd = new SqlCommand("sec_setCreatorForEntity");
            cmd.CommandType = CommandType.StoredProcedure;
            // Both outputs are InputOutput and seeded with 0 and an empty string. A procedure that
            // does not set them therefore hands back 0 and empty text. Size 2000 caps the returned
            // message length.
            var errCodeParam = new SqlParameter { ParameterName = "@errorCode", Value = 0, Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.Int };
            var errStrParam = new SqlParameter { ParameterName = "@errorString", Value = string.Empty, Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.NVarChar, Size = 2000 };
            cmd.Parameters.AddWithValue("@loggedInUserId", loggedInUserId);
            cmd.Parameters.AddWithValue("@creatorRoleId", creatorRoleId);
            cmd.Parameters.AddWithValue("@creatorPermissions", creatorPermissions);
            cmd.Parameters.AddWithValue("@entityType1", entityType1);
            cmd.Parameters.AddWithValue("@entityId1", entityId1);
            cmd.Parameters.AddWithValue("@creatorUserId", creatorUserId);
            cmd.Parameters.Add(errCodeParam);
            cmd.Parameters.Add(errStrParam);

            ExecuteStoredProcedure(cmd);

            // The error code is unboxed straight to int, so the procedure is expected to return an
            // int value here.
            if (errCodeParam != null && errCodeParam.Value != null)
            {
                errCode = (int)errCodeParam.Value;
            }
            if (errStrParam != null && errStrParam.Value != null)
            {
                errString = errStrParam.Value.ToString();
            }
        }
        /// <summary>
        /// Returns the preview XML as raw text. The caller must decode it.
        /// </summary>
        public string AppSmartFolderPreview(int userId, int folderType, string rule)
        {
            SqlCommand cmd = new SqlCommand("AppSmartFolderPreview");
            cmd.CommandType = CommandType.StoredProcedure;
            // Size -1 declares NVARCHAR(MAX), so a long preview result is not cut to a fixed
            // length.
            SqlParameter outXmlParam = new SqlParameter { ParameterName = "@outPutXml", Value = string.Empty, Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.NVarChar, Size = -1 };
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@folderType", folderType));
            cmd.Parameters.Add(new SqlParameter("@rule", rule));
            cmd.Parameters.Add(outXmlParam);
            ExecuteStoredProcedure(cmd);
            return outXmlParam.Value.ToString();
        }
        /// <summary>
        /// Fills an empty SecurityAssociationForEntityList from the procedure's XML output. If the
        /// output value is null, the empty list is returned.
        /// </summary>
        public AppMsg.SecurityAssociationForEntityList GetSecurityAssociationForEntity(int userId, int entityType, int entityId)
        {
            AppMsg.SecurityAssociationForEntityList response = new AppMsg.SecurityAssociationForEntityList();

            SqlCommand cmd = new SqlCommand("sec_getSecurityForEntity");
            cmd.CommandType = CommandType.StoredProcedure;
            // The Xml output is seeded with an empty string so that it can be sent as InputOutput.
            var xmlOut = new SqlParameter { ParameterName = "@xmlOut", Value = string.Empty, Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@entityType1", entityType);
            cmd.Parameters.AddWithValue("@entityId1", entityId);
            cmd.Parameters.Add(xmlOut);

            ExecuteStoredProcedure(cmd);

            if (xmlOut.Value != null)
            {
                // The output is wrapped in an App_SecurityAssociationForEntityList element so that
                // the decoder sees one root element, whatever number of entries the procedure
                // returns.
                XmlManagedMsg.XMLDecoder.ReadXml(string.Format("<App_SecurityAssociationForEntityList>{0}</App_SecurityAssociationForEntityList>", xmlOut.Value), response);
            }
            return response;
        }
        /// <summary>
        /// Returns the creator user id recorded for the entity, or 0 when the output comes back as
        /// DBNull.
        /// </summary>
        public int Sec_getCreatorForEntity(CvEntitiesMsg.EntityType entityType, int entityId)
        {
            int creatorUserId = 0;
            SqlCommand cmd = new SqlCommand();

            cmd.CommandText = "sec_getCreatorForEntity";
            cmd.CommandType = CommandType.StoredProcedure;
            SqlParameter outParam = null;

            // Output parameters are registered before the inputs. SqlClient binds stored procedure
            // parameters by name, so the order does not change the call.
            outParam = cmd.Parameters.Add("@creatorUserId", SqlDbType.Int);
            outParam.Direction = ParameterDirection.Output;

            // The creator user group output is registered, but its value is not read.
            cmd.Parameters.Add("@creatorUserGroupId", SqlDbType.Int).Direction = ParameterDirection.Output;

            //IN parameters
            cmd.Parameters.AddWithValue("@entityType1", (int)entityType);
            cmd.Parameters.AddWithValue("@entityId1", entityId);
            cmd.Parameters.AddWithValue("@returnCursor", 0);

            //Execute.
            ExecuteStoredProcedure(cmd);

            // outParam was assigned from Parameters.Add just above, so only the DBNull test can
            // change the result.
            if (outParam != null)
            {
                if (outParam.Value != DBNull.Value)
                {
                    creatorUserId = (int)outParam.Value;
                }
            }
            return creatorUserId;
        }
        public void DoAudit(string auditReq)
        {
            // Sends the caller-built audit XML straight to the procedure. Its content is not
            // checked here.
            SqlCommand cmd = new SqlCommand("EvGuiAuditGeneric");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_xml", auditReq);

            ExecuteStoredProcedure(cmd);
        }
        /// <summary>
        /// Asks ExecuteScalar for a GetArchivingClientsResponse directly, so turning the
        /// procedure's first value into that type is left to the generic helper.
        /// </summary>
        public AppMsg.GetArchivingClientsResponse GetServerList(int userId)
        {
            SqlCommand cmd = new SqlCommand("SIMGetclientswithAnalyticsJobs");

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_UserId", userId);
            return ExecuteScalar<AppMsg.GetArchivingClientsResponse>(cmd);
        }
        /// <summary>
        /// Copies the client, application type and instance ids from the first APP_Application row
        /// for the association's backup set into the ref argument.
        /// </summary>
        public bool FillClientInfoFromBackupset(ref CvEntitiesMsg.GenericEntity association)
        {
            bool result = false;
            SqlCommand cmd = new SqlCommand("select top 1 clientId, appTypeId, instance from APP_Application where backupSet = @backupset");
            cmd.Parameters.AddWithValue("@backupset", association.backupsetId);
            try
            {
                DataTable table = ExecuteSelect(cmd);
                // TOP 1 caps the result at one row, so Count == 1 means a match was found. With no
                // match, the association is left unchanged and false is returned.
                if (table != null && table.Rows != null && table.Rows.Count == 1)
                {
                    association.clientId = Convert.ToInt32(table.Rows[0]["clientId"]);
                    association.applicationId = Convert.ToInt32(table.Rows[0]["appTypeId"]);
                    association.instanceId = Convert.ToInt32(table.Rows[0]["instance"]);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed Convert of a NULL column, is logged and turned
                // into false instead of being rethrown. Fields set before the failure keep their
                // new values.
                Logger.Write(Severity.Error, ex);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// The request XML goes in and the procedure's result comes back through the same
        /// InputOutput Xml parameter.
        /// </summary>
        public databrowseMsg.BrowseRequest CreateBrowseRequest(int userId, XElement reqXML)
        {
            SqlCommand cmd = new SqlCommand("AppSharingCreateBrowseRequest");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("i_userId", userId)
            {
                Direction = System.Data.ParameterDirection.Input
            });
            var xmlParam = new SqlParameter { ParameterName = "xmlString", Value = reqXML.ToString(), Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(xmlParam);
            ExecuteStoredProcedure(cmd);
            // An empty result gives a default BrowseRequest. Otherwise the XML is decoded into a
            // new one, and the as-cast yields null if the decoder returns another type.
            if (string.IsNullOrEmpty(xmlParam.Value.ToString()))
            {
                return new databrowseMsg.BrowseRequest();
            }
            return (XmlManagedMsg.XMLDecoder.ReadXml(xmlParam.Value.ToString(), new databrowseMsg.BrowseRequest()) as databrowseMsg.BrowseRequest);
        }
        /// <summary>
        /// Returns null only when ExecuteSelect gives no table. A family with no rows gives an
        /// empty list.
        /// </summary>
        public List<string> GetFileExtensionList(string strExtensionFamily)
        {
            List<string> fileExtensions = null;
            SqlCommand cmd = new SqlCommand("select extension from App_FileTypeAndExtensions where typeName=@typeName");
            cmd.Parameters.AddWithValue("@typeName", strExtensionFamily);
            DataTable table = ExecuteSelect(cmd);
            if (table != null && table.Rows != null)
            {
                fileExtensions = new List<string>();
                foreach (DataRow rec in table.Rows)
                {
                    // Each row's first column is cast directly to string, so the extension column
                    // is expected to be non-NULL.
                    fileExtensions.Add((string)rec[0]);
                }
            }
            return fileExtensions;
        }
        /// <summary>
        /// The return value and errorCode are always the same number.
        /// </summary>
        public int IsRestoreAuthorized(int entityId, int entityType, int userId, int localeId, out int errorCode, out string errorMessage)
        {
            // errorCode starts at -1, so -1 is returned when the procedure gives no row or column
            // 3 is NULL.
            errorCode = -1;
            errorMessage = "";
            SqlCommand cmd = new SqlCommand("sec_isRestoreAuthorized");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_entityId", entityId);
            cmd.Parameters.AddWithValue("@i_type", entityType);
            cmd.Parameters.AddWithValue("@i_userId", userId);
            cmd.Parameters.AddWithValue("@i_localeId", localeId);
            DataTable table = ExecuteSelect(cmd);
            if (table != null && table.Rows != null && table.Rows.Count > 0)
            {
                // Only the first row is read, and the code and message are taken by position from
                // columns 3 and 4, so the procedure's column order must stay fixed.
                if (table.Rows[0][3] != DBNull.Value)
                    errorCode = Convert.ToInt32(table.Rows[0][3]);
                if (table.Rows[0][4] != DBNull.Value)
                    errorMessage = Convert.ToString(table.Rows[0][4]);
            }
            else
            {
                // A missing row is logged, but the method still returns normally with -1 and an
                // empty message.
                Logger.Write(Severity.Error, "No record was returned from SP sec_isRestoreAuthorized");
            }
    return errorCode;
        }
        /// <summary>
        /// xmlResp is both input and output. Whatever the caller passes is sent, and it is replaced
        /// by the procedure's XML after the call.
        /// </summary>
        public int AppGetLaptopsApplicableForMigration(int userId, int localeId, ref string xmlResp, out int errCode, out string errString)
        {
            SqlCommand cmd = new SqlCommand("AppGetLaptopsApplicableForMigration");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            SqlParameter xmlTextParam = new SqlParameter("@xmlString", SqlDbType.Xml) { Value = xmlResp, Direction = ParameterDirection.InputOutput };
            cmd.Parameters.Add(xmlTextParam);
            SqlParameter errCodeParam = new SqlParameter("@o_errorCode", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errCodeParam);
            // The NVarChar size of 1024 limits how much error text comes back.
            SqlParameter errStringParam = new SqlParameter("@o_errorString", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errStringParam);
            ExecuteStoredProcedure(cmd);
            // The three outputs are read right after execution and are not checked for DBNull
            // first.
            xmlResp = xmlTextParam.Value.ToString();
            // The code is converted from its text form with CVWebUtil.ConvertToType. The same
            // value is stored in errCode and returned.
            errCode = CVWebUtil.ConvertToType<int>(errCodeParam.Value.ToString());
            errString = errStringParam.Value.ToString();
            return errCode;
        }
        public string AppGetEligibleDCPlans(int userId, string simPackageId, int contentAnalyzerEnabled, int entityPolicyEnabled, int ciPolicyEnabled, int cloudType, int appType, int clientId)
        {
            SqlCommand cmd = new SqlCommand("AppGetEligibleDCPlans");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_simPackageIds", SqlDbType.NVarChar) { Value = simPackageId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_contentAnalyzerEnabled", SqlDbType.Int) { Value = contentAnalyzerEnabled, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_entityPolicyEnabled", SqlDbType.Int) { Value = entityPolicyEnabled, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_ciPolicyEnabled", SqlDbType.Int) { Value = ciPolicyEnabled, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_cloudType", SqlDbType.Int) { Value = cloudType, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_TargetApp", SqlDbType.Int) { Value = appType, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_clientId", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(xmlTextParam);
            ExecuteStoredProcedure(cmd);
            return xmlTextParam.Value.ToString();
        }
        /// <summary>
        /// Logs the raw XML at Info level, then casts the one-argument ReadXml result. The XML must
        /// decode to GetEDiscoveryClientPropertiesResponse, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public AppMsg.GetEDiscoveryClientPropertiesResponse AppGetCaseManagerClientProperties(int clientId, int userId)
        {
            SqlCommand cmd = new SqlCommand("AppGetCaseManagerClientProperties");
            cmd.Parameters.Add(new SqlParameter("@i_clientId", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
            cmd.Parameters.Add(xmlTextParam);
            ExecuteStoredProcedure(cmd);
            string outputXml = xmlTextParam.Value.ToString();
            Logger.Write(Severity.Info, $"Output of AppGetCaseManagerClientProperties: {outputXml}");
            return (AppMsg.GetEDiscoveryClientPropertiesResponse)XmlManagedMsg.XMLDecoder.ReadXml(outputXml);
        }
        /// <summary>
        /// Follows the same pattern: the case id goes in, the hold details come back as XML, which
        /// is logged and cast to CMCaseDetailsResp.
        /// </summary>
        public IdaMsg.CMCaseDetailsResp CMGetHoldDetails(int caseId)
        {
            SqlCommand cmd = new SqlCommand("CMGetHoldDetails");
            cmd.Parameters.Add(new SqlParameter("@inCaseId", SqlDbType.Int) { Value = caseId, Direction = ParameterDirection.Input });
            SqlParameter xmlParam = new SqlParameter("@outXml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
            cmd.Parameters.Add(xmlParam);
            ExecuteStoredProcedure(cmd);
            string outputXml = xmlParam.Value.ToString();
            Logger.Write(Severity.Info, $"Output of CMGetHoldDetails: {outputXml}");
            return (IdaMsg.CMCaseDetailsResp)XmlManagedMsg.XMLDecoder.ReadXml(outputXml);
        }
        public IdaMsg.CMDefinitionResp CMDefinitionOperations(IdaMsg.CMDefinitionReq definitionReq)
        {
            // The request object is encoded to XML first, because the procedure takes its whole
            // input as one Xml parameter.
            string reqXML = XmlManagedMsg.XMLEncoder.encode(definitionReq);
            SqlCommand cmd = new SqlCommand("CMDefinitionOperations");
            cmd.Parameters.Add(new SqlParameter("@inXML", SqlDbType.Xml) { Value = reqXML, Direction = ParameterDirection.Input });
            SqlParameter xmlParam = new SqlParameter("@outXml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
            cmd.Parameters.Add(xmlParam);
            ExecuteStoredProcedure(cmd);
            string outputXml = xmlParam.Value.ToString();
            Logger.Write(Severity.Info, $"Output of CMDefinitionOperations: {outputXml}");
            return (IdaMsg.CMDefinitionResp)XmlManagedMsg.XMLDecoder.ReadXml(outputXml);
        }
        /// <summary>
        /// The request is encoded to XML, and the procedure's XML output is returned undecoded. The
        /// brackets in the log make an empty result visible.
        /// </summary>
        public string GetVMClientAssociation(AppMsg.AssociateVMToPlanRequest reqXML)
        {
            string xmlText = XmlManagedMsg.XMLEncoder.encode(reqXML);
            SqlCommand cmd = new SqlCommand("AppGetVMClientAssoc");
            cmd.Parameters.Add(new SqlParameter("@i_xml", SqlDbType.Xml) { Value = xmlText, Direction = ParameterDirection.Input });
            SqlParameter xmlParam = new SqlParameter("@o_xml", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
            cmd.Parameters.Add(xmlParam);
            ExecuteStoredProcedure(cmd);
            string resultXml = xmlParam.Value.ToString();
            Logger.Write(Severity.Info, $"Output of AppGetVMClientAssoc: [{resultXml}]");
            return resultXml;
        }
        /// <summary>
        /// ISNULL turns a missing property row into the marker 'Not Set'. Any other value, whatever
        /// its content, counts as needing an update. Only rows with modified=0 are looked at.
        /// </summary>
        public bool DoesClientNeedCriticalUpdate(int clientId)
        {
            bool val = false;
            string cmdText = "SELECT ISNULL((SELECT attrVal FROM APP_ClientProp With (nolock) WHERE componentNameId = @componentNameId AND modified=0 AND LOWER(attrName) = 'Needs Critical Update'), 'Not Set')";
            // The tuple overload binds the client id to @componentNameId without building a
            // SqlCommand by hand.
            string status = ExecuteScalar<string>(cmdText, ("@componentNameId", (object)clientId));
            if (!status.Equals("Not Set"))
            {
                val = true;
                Logger.Write(Severity.Verbose, $"Client [{clientId}] need Critical Updates.");
            }
            else
            {
                val = false;
                Logger.Write(Severity.Verbose, $"Client [{clientId}] doesn't need Critical Updates.");
            }
            return val;
        }
        /// <summary>
        /// Returns the instance of one application row with app type 106 on the given client. It
        /// returns 0 when no row exists or the column is NULL, and both outcomes are logged at
        /// Verbose.
        /// </summary>
        public int GetInstance(int serverId)
        {
            string cmdText = "SELECT DISTINCT TOP 1 instance FROM APP_Application (NOLOCK) WHERE  appTypeId = 106 AND clientId = @serverId";
            int instance = 0;
            var table = ExecuteSelect(cmdText, ("@serverId", (object)serverId));

            // The null-conditional chain makes a null table or null Rows fall to the else branch,
            // the same as an empty result.
            if (table?.Rows?.Count > 0)
            {
                if (table.Rows[0]["instance"] != DBNull.Value)
		{
                    // Unboxing with (int) needs the column to be SQL int. Another numeric type
                    // would throw here.
                    instance = (int)table.Rows[0]["instance"];
                }
                Logger.Write(Severity.Verbose, $"db call instanceId for server [{serverId}] retrieved : Value [{instance}]");
            }
            else
            {
                Logger.Write(Severity.Verbose, $"db call instanceId for server [{serverId}] retrieved no data");
            }

            return instance;
        }
        /// <summary>
        /// Looks up a client name by GUID, limited to rows with specialClientFlags 11. Empty string
        /// is returned when nothing matches or the name is NULL.
        /// </summary>
        public string GetClientName(string vmGuid)
        {
            string result = string.Empty;
            string cmdText = "SELECT DISTINCT TOP 1 name FROM APP_Client (NOLOCK) WHERE GUID = @vmGuid AND specialClientFlags = 11";
            var table = ExecuteSelect(cmdText, ("@vmGuid", (object)vmGuid));

            if (table?.Rows?.Count > 0 && table.Rows[0]["name"]  != DBNull.Value)
            {
                result = (string) table.Rows[0]["name"];
            }

            return result;
        }
        /// <summary>
        /// Sends the user name and both passwords to the procedure and returns its XML output
        /// decoded as a GenericResp.
        /// </summary>
        public CVGuiMsg.GenericResp SetUserCredentialsForClient(int userId, int ClientId, string userName, string userCurrentPassword, string userNewPassword)
        {
            SqlCommand cmd = new SqlCommand("AppSetUserCredentials");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_clientId", SqlDbType.Int) { Value = ClientId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_userName", SqlDbType.NVarChar) { Value = userName, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_currentPassword", SqlDbType.NVarChar) { Value = userCurrentPassword, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_newPassword", SqlDbType.NVarChar) { Value = userNewPassword, Direction = ParameterDirection.Input });
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(xmlTextParam);
            ExecuteStoredProcedure(cmd);

            // The as-cast gives null instead of throwing if the decoder returns a type other than
            // GenericResp.
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlTextParam.Value.ToString(), new CVGuiMsg.GenericResp()) as CVGuiMsg.GenericResp;
        }
    }
}
