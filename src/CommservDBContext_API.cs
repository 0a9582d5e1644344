/*
 * Data-access methods on one part of a partial database context: they read settings, company,
 * credential and user records and pass requests to stored procedures. The ConnectionString
 * property builds the connection string on first use from configuration, either with integrated
 * security or from an encrypted user-name/password value, and stores it in the application cache.
 * Most methods build a SqlCommand for a stored procedure. Requests go in as XML through XMLEncoder
 * or a caller-supplied string, and responses come back through an XML output parameter decoded
 * with XMLDecoder. The lookup queries return 0, an empty string or a default object when no row
 * matches. Several methods catch exceptions and report failure through error-code values instead
 * of throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using UnmanagedMethodWrapper = AppMgrCppSharp.QSDKApiCppSharp;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        /// <summary>
        /// Runs the stored procedure with no parameters and returns its single scalar result,
        /// converted to string by ExecuteScalar&lt;T&gt; from the base context.
        /// </summary>
        public string GetMetallicLicenseKey()
        {
            SqlCommand commandSP = new SqlCommand("LicGetMetallicLicenseKey");
            commandSP.CommandType = CommandType.StoredProcedure;
            return ExecuteScalar<string>(commandSP);
        }

        /// <summary>
        /// Sends the whole request to the stored procedure as one XML document and lets
        /// ExecuteScalar&lt;T&gt; turn the scalar result into a GenericResp.
        /// </summary>
        public AppMsg.GenericResp AppUpdateAutomationResults(AppMsg.UpdateAutomationResults request)
        {
            SqlCommand commandSP = new SqlCommand("AppUpdateAutomationResults");
            commandSP.CommandType = CommandType.StoredProcedure;

            SqlParameter param;

            // SqlDbType.Xml makes the server treat the encoded request as XML rather than plain
            // text.
            param = new SqlParameter("@i_xmlString", SqlDbType.Xml);
            param.Value = XMLEncoder.encode(request);
            commandSP.Parameters.Add(param);

            return ExecuteScalar<AppMsg.GenericResp>(commandSP);
        }

        /// <summary>
        /// Returns a new CommCellEntity even on failure. Its name and id are set only when the row
        /// exists, so callers must handle default field values.
        /// </summary>
        public CvEntitiesMsg.CommCellEntity getCommcellEntity()
        {
            CvEntitiesMsg.CommCellEntity commserveEntity = new CvEntitiesMsg.CommCellEntity();
            try
            {
                // The row is selected by the fixed id 2, and the same literal is written into
                // commCellId below, so the two must stay in step.
                string selectQuery = "SELECT TOP 1 aliasName FROM App_Commcell WHERE id = 2";
                DataTable dtResultSet = ExecuteSelect(selectQuery);
                // The null-conditional chain makes a null table or null Rows compare as false, so
                // nothing is filled in and the default entity is returned.
                if (dtResultSet?.Rows?.Count > 0)
                {
                    if (dtResultSet.Rows[0]["aliasName"] != DBNull.Value)
                    {
                        commserveEntity.commCellName = dtResultSet.Rows[0]["aliasName"].ToString();
                    }

                    // The id is set whenever a row exists, even when aliasName is NULL and the
                    // name stays unset.
                    commserveEntity.commCellId = 2;
                }
            }
            catch (Exception)
            {
                // Any exception is logged at Trace level only and swallowed, so the caller gets
                // the partly filled or empty entity.
                Logger.Write(Severity.Trace, "Error while fetching commServ info",
                    "getCommcellEntity");
            }

            return commserveEntity;
        }

        /// <summary>
        /// Reads one stored user name and converted password for the given credential id. The ref
        /// arguments keep the caller's values unless a row is found.
        /// </summary>
        public void GetSalesforceConnectedAppCredentials(int credentialId, ref string consumerId, ref string consumerSecret)
        {
            try
            {
                // Both values are bound as parameters, and the password column is passed through
                // the database function before it reaches this code.
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 userName, dbo.pswConvertV5ToV3(password) AS password FROM APP_Credentials WITH (NOLOCK) WHERE recordType = @recordType AND credentialId = @credentialId");
                // AddWithValue infers the SQL type from the CLR value, so the enum member is sent
                // as its underlying numeric value.
                cmd.Parameters.AddWithValue("@recordType", AppMsg.CredentialType.SalesforceConnectedApp);
                cmd.Parameters.AddWithValue("@credentialId", credentialId);
                DataTable credential_tbl = ExecuteSelect(cmd);
                // Only an exact count of one updates the outputs. With TOP 1 the query can return
                // at most one row, so zero rows leaves both ref values unchanged.
                if (credential_tbl != null && credential_tbl.Rows != null && credential_tbl.Rows.Count == 1)
                {
                    // The direct string casts throw on DBNull. If userName is set but password is
                    // NULL, consumerId is already updated when the catch runs and consumerSecret
                    // is not.
                    consumerId = (string)credential_tbl.Rows[0]["userName"];
                    consumerSecret = (string)credential_tbl.Rows[0]["password"];
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so a failed lookup looks to the caller the
                // same as a missing row.
                Logger.Write(Severity.Error, "Error while reading connected app credentials. Error [" + ex.Message + "]", "GetSalesforceConnectedAppCredentials");
            }
        }

        /// <summary>
        /// Keeps the service provider so that ConnectionString can resolve the application cache at
        /// the moment it is first read, not at construction.
        /// </summary>
        public CommservDBContext(IServiceProvider provider)
            : base(provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Each read checks the application cache first. Only the first read, or a read after the
        /// entry is gone, builds the string through GetCommServDBConnectionString.
        /// </summary>
        protected override string ConnectionString
        {
            get
            {
                // The cache service is resolved from the stored provider on each read instead of
                // being held in a field.
                IApplicationCacheService appCache = provider.GetService<IApplicationCacheService>();
                string connectionString;
                if (appCache.TryGet(appCache.CacheKey.APP_CACHEKEY_COMMSERV_CONN_STRING, out connectionString) == false)
                {
                    connectionString = GetCommServDBConnectionString(); 
                    // The built value is stored under the connection-string key with the Permanent
                    // rule, so later reads skip configuration parsing and decryption.
                    appCache.Set(appCache.CacheKey.APP_CACHEKEY_COMMSERV_CONN_STRING, connectionString, ApplicationCacheEvictionRule.Permanent);
                }
                return connectionString;
            }
        }

        /// <summary>
        /// Builds a SQL Server connection string from configuration. It uses integrated security
        /// when the auth type is 1 and otherwise decrypts a stored user-name/password value. It
        /// returns an empty string when that value is missing and null when decryption reports
        /// failure.
        /// </summary>
        public string GetCommServDBConnectionString()
        {
            string userName = string.Empty;
            string password = string.Empty;

            // Port stays null unless the configured value parses as an int. A null port means no
            // ",port" suffix is added to the server part.
            int? port = null;
            int tempport = 0;
            // Example: a configured port "1433" sets port to 1433. An empty or non-numeric value
            // leaves it null.
            if (int.TryParse(Configuration[ConfigurationKey.Database.Port], out tempport))
            {
                port = tempport;
            }
            string instanceName = Configuration[ConfigurationKey.Database.Instance];

            // If the auth-type setting is missing or non-numeric, TryParse leaves authType at 0,
            // which takes the user-name/password branch.
            int authType = 0;
            int.TryParse(Configuration[ConfigurationKey.Database.SQLAuthType], out authType);
            string connectionstring;
            // Only the exact value 1 selects integrated security. Example: instance "HOST\INST"
            // with port 1433 gives "server=HOST\INST,1433;database=commserv;Integrated
            // Security=True;".
            if (1 == authType)
            {
                connectionstring = "server=" + instanceName;
                if (port.HasValue)
                {
                    connectionstring += string.Format(",{0}",port);
                }
                connectionstring += ";database=commserv;Integrated Security=True;";
            }
            else
            {
                // The configuration key is picked by the AccessKey property, so which stored value
                // is read depends on the exec-access setting.
                string registryKeyValue = Configuration["Database:" + AccessKey]; //it could be pEXECACCESS or pACCESS
                // The buffer starts with room for 1024 characters, and that capacity is passed to
                // the native decryptor as the size argument.
                StringBuilder decryptedString = new StringBuilder(1024);
                int stringSize = decryptedString.Capacity;

                // A missing or blank value is logged and ends the method with an empty string.
                // ConnectionString then caches that result.
                if (string.IsNullOrWhiteSpace(registryKeyValue))
                {
                    Logger.Write(Severity.Error, " ERROR:: Connection string Cannot be found in the registry. For key [Database\\" + AccessKey + "]", nameof(GetCommServDBConnectionString));
                    return string.Empty;
                }

                // Any non-zero return from the decryptor is treated as failure and yields null
                // instead of a connection string.
                if (DecryptString(registryKeyValue, ref decryptedString, ref stringSize) != 0)
                {
                    return null;
                }

                // The decrypted text holds a two-digit decimal user-name length, then the user
                // name, then the password.
                if (decryptedString != null)
                {
                    string csConnectionString = decryptedString.ToString();

                    int startPositionOfPassword;
                    // Example: decrypted text "03abcxyz" gives tempPos1 = 3, userName =
                    // Substring(2, 3) = "abc", and the password starts at index 5, giving "xyz".
                    int tempPos1 = int.Parse(csConnectionString.Substring(0, 2));
                    userName = csConnectionString.Substring(2, tempPos1);
                    startPositionOfPassword = tempPos1;

                    // The password is everything after the length prefix and user name, so it may
                    // itself contain any characters.
                    password = csConnectionString.Substring(startPositionOfPassword + 2);
                }
                // The server part is built the same way as in the integrated-security branch, so
                // port handling matches in both cases.
                connectionstring = "server=" + instanceName;
                if (port.HasValue)
                {
                    connectionstring += string.Format(",{0}", port);
                }
                // User name and password are added as uid and pwd, and the whole string ends with
                // a semicolon.
                connectionstring += ";database=commserv;uid=" + userName + ";pwd=" + password + ";";
            }
            return connectionstring;
        }

        /// <summary>
        /// Wraps the native decryption call. The builder is filled with the plain text, size is
        /// passed by reference, and the native return code is turned into an int.
        /// </summary>
        private static int DecryptString(string encryptedString, ref StringBuilder decryptedString, ref int size)
        {
            // Callers treat 0 as success. GetCommServDBConnectionString stops on any other value.
            return (int)AppMgrCppSharp.QSDKApiCppSharp.QDecryptPasswordAnsi(encryptedString, decryptedString, ref size);
        }

        /// <summary>
        /// Chooses the configuration key name for the stored credential once per instance and
        /// caches the result in m_AccessKey, so configuration is read only until the key is set.
        /// </summary>
        string AccessKey
        {
            get
            {
                if (string.IsNullOrEmpty(m_AccessKey))
                {
                    // m_UseExecAccess caches the parsed flag so it is read and logged only once,
                    // even if m_AccessKey is reset.
                    if (m_UseExecAccess.HasValue == false)
                    {
                        bool useExecAccess = false;
                        // A missing setting defaults to "True", so exec access is used unless the
                        // setting is present. A present but unparseable value makes TryParse yield
                        // false.
                        bool.TryParse(Configuration["Database:UseExecAccessForCSDB"] ?? bool.TrueString, out useExecAccess);
                        m_UseExecAccess = useExecAccess;
                        Logger.Write(Severity.Error, string.Format("INFO: Registry UseExecAccessConnection value = [{0}]", m_UseExecAccess.Value), nameof(AccessKey));
                    }
                    // A true flag selects the exec-access key name and false selects the other
                    // one. The flag always has a value by this point.
                    m_AccessKey = (m_UseExecAccess.HasValue && m_UseExecAccess.Value) ? "pEXECACCESS" : "pACCESS";
                }
                return m_AccessKey;
            }
        }

        /// <summary>
        /// Get company customization
        /// </summary>
        public ApiMsg.GetOrganizationPropertiesResponse GetCompanyCustomization(int userId, int localeId, int companyId, int pushCustomization)
        {
            // The caller id, locale, company id and push flag go in as separate parameters. An XML
            // output parameter is declared, and the return value comes through ExecuteScalar<T>.
            SqlCommand commandSP = new SqlCommand("AppGetCompanyCustomization");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@callerId", userId));
            commandSP.Parameters.Add(new SqlParameter("@localeId", localeId));
            commandSP.Parameters.Add(new SqlParameter("@i_providerId", companyId));
            commandSP.Parameters.Add(new SqlParameter("@i_pushCustomization", pushCustomization));
            commandSP.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output });

            return ExecuteScalar<ApiMsg.GetOrganizationPropertiesResponse>(commandSP);
        }

        /// <summary>
        /// Update company customization
        /// </summary>
        public ApiMsg.UpdateOrganizationPropertiesResponse UpdateCompanyCustomization(int userId, int localeId, int companyId, string customization)
        {
            // Same parameter layout as GetCompanyCustomization, except the fourth input is the
            // customization string rather than a push flag.
            SqlCommand commandSP = new SqlCommand("AppSetCompanyCustomization");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@callerId", userId));
            commandSP.Parameters.Add(new SqlParameter("@localeId", localeId));
            commandSP.Parameters.Add(new SqlParameter("@i_providerId", companyId));
            // The customization is passed as a plain string parameter, and its SQL type is
            // inferred from the .NET string.
            commandSP.Parameters.Add(new SqlParameter("@i_customizationString", customization));
            commandSP.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output });

            return ExecuteScalar<ApiMsg.UpdateOrganizationPropertiesResponse>(commandSP);
        }

        /// <summary>
        /// Get company settings
        /// </summary>
        public ApiMsg.GetCompanySettingsResp GetCompanySettings(int userId, string settingIds)
        {
            // The setting ids are passed as one string for the procedure to interpret. The
            // response comes back only through the XML output parameter.
            SqlCommand commandSP = new SqlCommand("AppCompanySettingsGet");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@i_userId", userId));
            commandSP.Parameters.Add(new SqlParameter("@i_settingIds", settingIds));
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            commandSP.Parameters.Add(xmlTextParam);

            // The output parameter's Value is filled only after the procedure has run, so the read
            // below must follow this call.
            ExecuteStoredProcedure(commandSP);

            // A DBNull output becomes an empty string through ToString before it is handed to the
            // decoder.
            string xmlText = xmlTextParam.Value.ToString();
            // The decoder fills a new response object, and the as-cast yields null if ReadXml
            // returns an object of another type.
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlText, new ApiMsg.GetCompanySettingsResp()) as ApiMsg.GetCompanySettingsResp;
        }

        /// <summary>
        /// Set company settings
        /// </summary>
        public ApiMsg.SetCompanySettingsResp SetCompanySettings(int userId, string inputRequest)
        {
            // The caller's request string is passed as is in @i_xmlText. The procedure returns its
            // result in the separate XML output parameter, decoded the same way as in
            // GetCompanySettings.
            SqlCommand commandSP = new SqlCommand("AppCompanySettingsSet");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@i_userId", userId));
            commandSP.Parameters.Add(new SqlParameter("@i_xmlText", inputRequest));

            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            commandSP.Parameters.Add(xmlTextParam);

            ExecuteStoredProcedure(commandSP);

            string xmlText = xmlTextParam.Value.ToString();
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlText, new ApiMsg.SetCompanySettingsResp()) as ApiMsg.SetCompanySettingsResp;
        }

        /// <summary>
        /// Get company email customization
        /// </summary>
        public ApiMsg.GetEmailTemplateSettingsResponse GetCompanyEmailCustomization(int userId, int localeId, int companyId)
        {
            // Follows the same output-XML pattern as the other company getters, with user, locale
            // and company id as inputs.
            SqlCommand commandSP = new SqlCommand("AppGetCompanyEmailCustomization");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@i_userId", userId));
            commandSP.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            commandSP.Parameters.Add(new SqlParameter("@i_providerId", companyId));
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            commandSP.Parameters.Add(xmlTextParam);

            ExecuteStoredProcedure(commandSP);

            string xmlText = xmlTextParam.Value.ToString();
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlText, new ApiMsg.GetEmailTemplateSettingsResponse()) as ApiMsg.GetEmailTemplateSettingsResponse;
        }

        /// <summary>
        /// Set company email customization
        /// </summary>
        public ApiMsg.GenericResp SetCompanyEmailCustomization(int userId, int localeId, int companyId, string inputRequest)
        {
            // One parameter carries the request XML in and the procedure's response XML back out.
            SqlCommand commandSP = new SqlCommand("AppSetCompanyEmailCustomization");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@i_userId", userId));
            commandSP.Parameters.Add(new SqlParameter("@i_localeId", localeId));
            commandSP.Parameters.Add(new SqlParameter("@i_providerId", companyId));
            // InputOutput is needed because the same @o_xmlText parameter holds both the request
            // and the response.
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = inputRequest, Direction = ParameterDirection.InputOutput };
            commandSP.Parameters.Add(xmlTextParam);

            ExecuteStoredProcedure(commandSP);

            // After execution, Value holds the procedure's response, not the original request,
            // unless the procedure leaves it unchanged.
            string xmlText = xmlTextParam.Value.ToString();
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlText, new ApiMsg.GenericResp()) as ApiMsg.GenericResp;
        }

        /// <summary>
        /// Get the default plans for offerings, for the company specified
        /// </summary>
        public ApiMsg.GetOrganizationPropertiesResponse GetCompanyDefaultPlans(int userId, int localeId, int companyId)
        {
            // Returns the same response type as GetCompanyCustomization but reads it from the
            // output parameter after ExecuteStoredProcedure, not through ExecuteScalar<T>.
            SqlCommand commandSP = new SqlCommand("AppGetCompanyDefaultPlans");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@callerId", userId));
            commandSP.Parameters.Add(new SqlParameter("@localeId", localeId));
            commandSP.Parameters.Add(new SqlParameter("@i_providerId", companyId));
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            commandSP.Parameters.Add(xmlTextParam);

            ExecuteStoredProcedure(commandSP);

            string xmlText = xmlTextParam.Value.ToString();
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlText, new ApiMsg.GetOrganizationPropertiesResponse()) as ApiMsg.GetOrganizationPropertiesResponse;
        }

        /// <summary>
        /// Encodes the whole request into a single InputOutput XML parameter and decodes whatever
        /// the procedure writes back into a new response object.
        /// </summary>
        public ApiMsg.GetOrganizationPropertiesResponse GetCompanyClients(ApiMsg.GetOrganizationPropertiesRequest request)
        {
            SqlCommand commandSP = new SqlCommand("AppGetCompanyClients");
            commandSP.CommandType = CommandType.StoredProcedure;

            // The request XML goes into the parameter's Value before execution, and the same
            // parameter returns the response.
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = XMLEncoder.encode(request), Direction = ParameterDirection.InputOutput };
            commandSP.Parameters.Add(xmlTextParam);

            ExecuteStoredProcedure(commandSP);

            ApiMsg.GetOrganizationPropertiesResponse response = new ApiMsg.GetOrganizationPropertiesResponse();
            // ReadXml fills the given instance, so the returned object is the one created just
            // above, not the decoder's return value.
            XMLDecoder.ReadXml(xmlTextParam.Value.ToString(), response);

            return response;
        }

        /// <summary>
        /// Get the company's provider Id from DB
        /// </summary>
        public int GetCompanyId(string providerName)
        {
            // Looks up a company id by host name with a bound parameter. It returns 0 when no row
            // matches or the id is NULL.
            string queryComapnyId = "SELECT id FROM UMDSProviders where hostName = @providerName";
            int companyId = 0;
            // The name and value are passed as a ValueTuple pair to the base ExecuteSelect
            // overload.
            DataTable dtResultSet = ExecuteSelect(queryComapnyId, new ValueTuple<string, object>("@providerName", providerName));
            // Rows is read directly here, so this method expects ExecuteSelect to return a table
            // even when nothing matches.
            if (dtResultSet.Rows.Count > 0)
            {
                if (dtResultSet.Rows[0]["id"] != DBNull.Value)
                {
                    // Only the first row is used if several providers share the host name. The
                    // cast assumes the column holds an int.
                    companyId = (int)dtResultSet.Rows[0]["id"];
                }

                Logger.Write(Severity.Verbose, string.Format("db call to get the providerId for given providerName retrieved : Value [{0}]", companyId));
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get the providerId for given providerName retrieved no data");
            }

            return companyId;

        }

        /// <summary>
        /// Get the company's tenant admin group id
        /// </summary>
        public int GetCompanyTenantAdminGroupId(int companyId)
        {
            // Selects groups of the given company whose groupFlags has bit 0x10000 set. The
            // bitwise AND equals the mask only when that bit is on.
            string queryComapnyId = "SELECT id FROM UMGroups WITH(NOLOCK)  WHERE umdsProviderId = @companyId AND groupFlags & 0x10000 = 0x10000";
            int companyId1 = 0;
            DataTable dtResultSet = ExecuteSelect(queryComapnyId, new ValueTuple<string, object>("@companyId", companyId));
            // A null table or empty result leaves the id at 0. When several groups match, the
            // first row returned is used.
            if (dtResultSet?.Rows?.Count > 0)
            {
                if (dtResultSet.Rows[0]["id"] != DBNull.Value)
                {
                    companyId1 = (int)dtResultSet.Rows[0]["id"];
                }

                Logger.Write(Severity.Verbose, string.Format("db call to get the tenant admin group Id for given copmpany retrieved : Value [{0}]", companyId1));
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get the  the tenant admin group Id for given providerName retrieved no data");
            }

            return companyId1;

        }

        /// <summary>
        /// Get the company's domain name from the Db
        /// </summary>
        public string GetCompanyDomainName(int id)
        {
            // Reads one provider's domain name by id. It returns an empty string when no row
            // exists or the column is NULL.
            string queryDomainName = "SELECT domainName FROM UMDSProviders where id = @id";
            string domainName = string.Empty;
            DataTable dtResultSet = ExecuteSelect(queryDomainName, new ValueTuple<string, object>("@id", id));
            // Rows is read without a null check, the same as in GetCompanyId.
            if (dtResultSet.Rows.Count > 0)
            {
                // The string cast runs only after the DBNull check, so a NULL domain name keeps
                // the empty default.
                if (dtResultSet.Rows[0]["domainName"] != DBNull.Value)
                {
                    domainName = (string)dtResultSet.Rows[0]["domainName"];
                }
                Logger.Write(Severity.Verbose, "db call to get the domainName for given provider retrieved : Value [" + domainName + "]");
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get the domainName for given provider retrieved no data");
            }

            return domainName;
        }

        /// <summary>
        /// Get the company's host name from the Db
        /// </summary>
        public string GetCompanyHostName(int id)
        {
            // Same shape as GetCompanyDomainName but reads hostName. No row or a NULL value gives
            // an empty string.
            string queryHostName = "SELECT hostName FROM UMDSProviders where id = @id";
            string HostName = string.Empty;
            DataTable dtResultSet = ExecuteSelect(queryHostName, new ValueTuple<string, object>("@id", id));
            if (dtResultSet.Rows.Count > 0)
            {
                if (dtResultSet.Rows[0]["hostName"] != DBNull.Value)
                {
                    HostName = (string)dtResultSet.Rows[0]["hostName"];
                }
                Logger.Write(Severity.Verbose, "db call to get the hostName for given provider retrieved : Value [" + HostName + "]");
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get the hostName for given provider retrieved no data");
            }

            return HostName;
        }

        /// <summary>
        /// Sends entity/company XML to the procedure and returns a pair: the procedure's return
        /// value and the XML it writes back, decoded into a GenericResp.
        /// </summary>
        public (int, AppMsg.GenericResp) SetCompanyPropForEntities(string inputRequest)
        {
            SqlCommand commandSP = new SqlCommand("AppEntityCompanySet");
            // The XML parameter is InputOutput, so after execution it holds the procedure's
            // response rather than the request.
            commandSP.Parameters.Add(new SqlParameter("@x_xmlData", SqlDbType.Xml) { Value = inputRequest, Direction = ParameterDirection.InputOutput });
            // The ReturnValue direction captures the integer the procedure returns, which is
            // separate from the XML result.
            var errorCodeParam = new SqlParameter("@errorCode", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
            commandSP.Parameters.Add(errorCodeParam);

            ExecuteStoredProcedure(commandSP);
            AppMsg.GenericResp respMessage = new AppMsg.GenericResp();
            // The response is read back by parameter name from the collection, and ReadXml fills
            // the new GenericResp in place.
            XMLDecoder.ReadXml(commandSP.Parameters["@x_xmlData"].Value.ToString(), respMessage);

            // Convert.ToInt32 turns the boxed return value into the first element of the tuple.
            return (Convert.ToInt32(errorCodeParam.Value), respMessage);
        }

        /// <summary>
        /// Associates companies with one entity and reports the result as a GenericResp. Failures,
        /// including exceptions, are returned as errorCode 1 with a message instead of being
        /// thrown.
        /// </summary>
        public AppMsg.GenericResp AssociateCompaniesWithEntity(int entityType, int entityId, string inputRequest)
        {
            // The procedure returns its status as a result row, so it runs through ExecuteSelect
            // and not ExecuteStoredProcedure.
            SqlCommand commandSP = new SqlCommand("sec_associateCompaniesWithEntity")
            {
                CommandType = CommandType.StoredProcedure
            };
            commandSP.Parameters.Add(new SqlParameter("@entityType", entityType));
            commandSP.Parameters.Add(new SqlParameter("@entityId", entityId));
            // The companies to associate arrive as an XML string that is passed in unchanged.
            commandSP.Parameters.Add(new SqlParameter("@xmlIn", SqlDbType.Xml) { Value = inputRequest, Direction = ParameterDirection.Input });

            int errorCode = 0;
            string errorString = string.Empty;

            try
            {
                // Only the first row is read. Column 0 is the error code and column 1 is the error
                // text, read by position and not by name.
                DataTable dtOut = ExecuteSelect(commandSP);

                if (dtOut?.Rows?.Count > 0)
                {
                    DataRow row = dtOut.Rows[0];
                    {
                        // A NULL code column leaves errorCode at 0, which counts as success.
                        object value = row[0];
                        if (value != DBNull.Value)
                        {
                            errorCode = Convert.ToInt32(value);
                        }
                    }
                    {
                        // A NULL text column leaves errorString empty.
                        object value = row[1];
                        if (value != DBNull.Value)
                        {
                            errorString = value.ToString();
                        }
                    }
                }
                else
                {
                    // An empty result is treated as failure, so callers never see success without
                    // a row from the procedure.
                    errorCode = 1;
                    errorString = "Failure in sec_associateCompaniesWithEntity, did not return any row";
                    Logger.Write(Severity.Error, "sec_associateCompaniesWithEntity did not return any row", nameof(AssociateCompaniesWithEntity));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed conversion of column 0, is reported as code 1
                // with the exception message included.
                errorCode = 1;
                errorString = "Caught exception [" + ex.Message + "] when executing sec_associateCompaniesWithEntity";
                Logger.Write(Severity.Error, errorString, nameof(AssociateCompaniesWithEntity));
            }

            // Both values end up in one response object, whatever path set them.
            return new AppMsg.GenericResp() { errorCode = errorCode, errorMessage = errorString };
        }
    
        /// <summary>
        /// Gets the companies linked to an entity for the calling user. It uses the same output-XML
        /// and decode pattern as the other getters.
        /// </summary>
        public ApiMsg.CompaniesAssociatedWithEntityResponse GetCompaniesAssociatedWithEntity(int userId, int entityType, int entityId)
        {
            SqlCommand commandSP = new SqlCommand("sec_getCompaniesAssociatedWithEntity");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@i_userId", userId));
            commandSP.Parameters.Add(new SqlParameter("@i_entityType", entityType));
            commandSP.Parameters.Add(new SqlParameter("@i_entityId", entityId));
            // The procedure writes the response XML into this output parameter, which is read
            // after execution.
            SqlParameter xmlTextParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            commandSP.Parameters.Add(xmlTextParam);

            ExecuteStoredProcedure(commandSP);

            string xmlText = xmlTextParam.Value.ToString();
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlText, new ApiMsg.CompaniesAssociatedWithEntityResponse()) as ApiMsg.CompaniesAssociatedWithEntityResponse;
        }

        /// <summary>
        /// Gets the details of the company user a session takes on for the given company. All
        /// results come back through out parameters, and errorCode/errorString report failure.
        /// </summary>
        public void ImpersonateResellerAsCompanyUser(string originalSessionGUID, int companyId, int localeId,
            out int companyUserId, out string companyUserLogin, out string companyUserGUID, out string companyUserEmail, out string originalTokenHostName,
            out int errorCode, out string errorString)
        {
            // Every out parameter gets a default first, so the caller sees empty values and code 0
            // for any column the procedure returns as NULL.
            companyUserId = 0;
            companyUserLogin = "";
            companyUserGUID = "";
            companyUserEmail = "";
            originalTokenHostName = "";
            errorCode = 0;
            errorString = "";

            Logger.Write(Severity.Verbose, string.Format("Calling {0} to get impersonation user details for original session Id [{1}] and company Id[{2}].", nameof(ImpersonateResellerAsCompanyUser), originalSessionGUID, companyId), nameof(ImpersonateResellerAsCompanyUser));
            SqlCommand commandSP = new SqlCommand("sec_impersonateResellerAsCompanyUser");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@originalSessionGUID", originalSessionGUID));
            commandSP.Parameters.Add(new SqlParameter("@companyId", companyId));
            commandSP.Parameters.Add(new SqlParameter("@localeId", localeId));

            try
            {
                // One row is expected with seven columns in fixed order: user id, login, GUID,
                // email, original host name, error code and error text.
                DataTable dtOut = ExecuteSelect(commandSP);

                if (dtOut?.Rows?.Count > 0)
                {
                    DataRow row = dtOut.Rows[0];
                    {
                        // Columns are read by index, so a change in the procedure's column order
                        // would shift every value.
                        object value = row[0];
                        if (value != DBNull.Value)
                        {
                            companyUserId = Convert.ToInt32(value);
                        }
                    }
                    {
                        object value = row[1];
                        if (value != DBNull.Value)
                        {
                            companyUserLogin = value.ToString();
                        }
                    }
                    {
                        object value = row[2];
                        if (value != DBNull.Value)
                        {
                            companyUserGUID = value.ToString();
                        }
                    }
                    {
                        object value = row[3];
                        if (value != DBNull.Value)
                        {
                            companyUserEmail = value.ToString();
                        }
                    }
                    {
                        object value = row[4];
                        if (value != DBNull.Value)
                        {
                            originalTokenHostName = value.ToString();
                        }
                    }
                    {
                        // The procedure can report its own error in column 5 even when a row is
                        // returned, so callers must check errorCode as well as the other outputs.
                        object value = row[5];
                        if (value != DBNull.Value)
                        {
                            errorCode = Convert.ToInt32(value);
                        }
                    }
                    {
                        object value = row[6];
                        if (value != DBNull.Value)
                        {
                            errorString = value.ToString();
                        }
                    }
                    Logger.Write(Severity.Info, string.Format("Got impersonation user details for original session Id[{0}] and company Id[{1}]: " +
                            "companyUserId[{2}] companyUserName[{3}] companyUserGUID[{4}] originalHostName[{5}]",
                            originalSessionGUID, companyId, companyUserId, companyUserLogin, companyUserGUID, originalTokenHostName)
                        , nameof(ImpersonateResellerAsCompanyUser));
                }
                else
                {
                    // No row gives code 1 and a fixed message. The identity outputs keep their
                    // empty defaults.
                    errorCode = 1;
                    errorString = "Operator User impersonation failure";
                    Logger.Write(Severity.Error, "sec_impersonateResellerAsCompanyUser did not return any row", nameof(ImpersonateResellerAsCompanyUser));
                }
            }
            catch (Exception ex)
            {
                // An exception also gives code 1 and the same fixed message. The exception text
                // goes only to the log, not to the caller.
                errorCode = 1;
                errorString = "Operator User impersonation failure";
                Logger.Write(Severity.Error, "Caught exception [" + ex.Message + "] when executing sec_impersonateResellerAsCompanyUser", nameof(ImpersonateResellerAsCompanyUser));
            }
        }

        /// <summary>
        /// Has the same inputs, out parameters, defaults and seven-column row layout as
        /// ImpersonateResellerAsCompanyUser, but calls a different procedure and uses its own
        /// messages.
        /// </summary>
        public void getCompanyViewUserDetails(string originalSessionGUID, int companyId, int localeId,
        out int companyUserId, out string companyUserLogin, out string companyUserGUID, out string companyUserEmail, out string originalTokenHostName,
        out int errorCode, out string errorString)
        {
            // Defaults are set before the call so every out parameter is assigned on every path,
            // including a missing row or an exception.
            companyUserId = 0;
            companyUserLogin = "";
            companyUserGUID = "";
            companyUserEmail = "";
            originalTokenHostName = "";
            errorCode = 0;
            errorString = "";

            Logger.Write(Severity.Verbose, string.Format("Calling {0} to get impersonation user details for original session Id [{1}] and company Id[{2}].", nameof(getCompanyViewUserDetails), originalSessionGUID, companyId), nameof(getCompanyViewUserDetails));
            SqlCommand commandSP = new SqlCommand("sec_getCompanyViewUserDetails");
            commandSP.CommandType = CommandType.StoredProcedure;

            commandSP.Parameters.Add(new SqlParameter("@originalSessionGUID", originalSessionGUID));
            commandSP.Parameters.Add(new SqlParameter("@companyId", companyId));
            commandSP.Parameters.Add(new SqlParameter("@localeId", localeId));

            try
            {
                DataTable dtOut = ExecuteSelect(commandSP);

                // Only the first row is read, and its columns are taken by position in the same
                // order as for impersonation.
                if (dtOut?.Rows?.Count > 0)
                {
                    DataRow row = dtOut.Rows[0];
                    {
                        object value = row[0];
                        if (value != DBNull.Value)
                        {
                            companyUserId = Convert.ToInt32(value);
                        }
                    }
                    {
                        object value = row[1];
                        if (value != DBNull.Value)
                        {
                            companyUserLogin = value.ToString();
                        }
                    }
                    {
                        object value = row[2];
                        if (value != DBNull.Value)
                        {
                            companyUserGUID = value.ToString();
                        }
                    }
                    {
                        object value = row[3];
                        if (value != DBNull.Value)
                        {
                            companyUserEmail = value.ToString();
                        }
                    }
                    {
                        object value = row[4];
                        if (value != DBNull.Value)
                        {
                            originalTokenHostName = value.ToString();
                        }
                    }
                    {
                        object value = row[5];
                        if (value != DBNull.Value)
                        {
                            errorCode = Convert.ToInt32(value);
                        }
                    }
                    {
                        object value = row[6];
                        if (value != DBNull.Value)
                        {
                            errorString = value.ToString();
                        }
                    }
                    Logger.Write(Severity.Info, string.Format("Got Company View user details for original session Id[{0}] and company Id[{1}]: " +
                            "companyUserId[{2}] companyUserName[{3}] companyUserGUID[{4}] originalHostName[{5}]",
                            originalSessionGUID, companyId, companyUserId, companyUserLogin, companyUserGUID, originalTokenHostName)
                        , nameof(getCompanyViewUserDetails));
                }
                else
                {
                    // An empty result becomes code 1 with a fixed message, and the user fields
                    // stay empty.
                    errorCode = 1;
                    errorString = "Company View user impersonation failure";
                    Logger.Write(Severity.Error, "sec_getCompanyViewUserDetails did not return any row", nameof(getCompanyViewUserDetails));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their message and returned as code 1, so this method
                // does not throw for database errors.
                errorCode = 1;
                errorString = "Company View user impersonation failure";
                Logger.Write(Severity.Error, "Caught exception [" + ex.Message + "] when executing sec_getCompanyViewUserDetails", nameof(getCompanyViewUserDetails));
            }
        }
    }
}
