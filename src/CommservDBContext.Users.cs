/*
 * Looks up, reads and updates user accounts through the UMUsers table and related stored
 * procedures, and turns the results into message objects, out or ref values, or integer status
 * codes. Most methods build a SqlCommand and pass it to one of the ExecuteSelect, ExecuteScalar,
 * ExecuteCommand or ExecuteStoredProcedure helpers. They then read either the first row of the
 * returned DataTable or an XML output parameter, which XmlManagedMsg.XMLDecoder decodes into a
 * response type. Where the XML output is empty, the method returns a new empty response object
 * instead of null. GetUserGuid, GetUserEmail and GetUserFullName all rely on GetUmUserById, and
 * GetUserFullName also caches names for an hour. The public GUID and login presence checks simply
 * forward to private lookup methods.
 */
using ArchiveIndexingMgmtMsg;
using System;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Xml.Schema;
using System.Diagnostics;
using System.Text;
using System.Data.Common;
using Microsoft.Extensions.Configuration;



namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext,
         ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext,
        ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext,
        IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext,
        ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext,
        ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext,
        ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext,
        ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext,
        IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext,
        ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {


        /// <summary>
        /// Checks whether an enabled user account exists for the given login
        /// </summary>
        /// <param name="userName">account user name</param>
        /// <returns>true if an enabled account was found, otherwise false</returns>
        public bool IsUserDisabled(string userName, ref int enabled)
        {
            // ret becomes true only when the query returns a row, and the query already filters on
            // enabled=1. So a true result means an enabled account with this login exists, and
            // enabled is then set to 1. In every other case enabled keeps whatever value the
            // caller passed in.
            bool ret = false;

            // A null, empty or whitespace-only name returns false without running any query.
            if (string.IsNullOrWhiteSpace(userName))
            {
                Logger.Write(Severity.Error, "Received empty user name.");
                return false;
            }

            Logger.Write(Severity.Verbose, "Received input param: userName :[" + userName + "]");

            // TOP 1 limits the result to at most one row, so the Count == 1 check below passes
            // whenever any enabled account has this login.
            var cmd = new SqlCommand("select top 1 enabled from umusers with (nolock) where login = @userName and enabled=1");
            cmd.Parameters.AddWithValue("@userName", userName);
            try
            {
                // Any exception from the query is caught and logged, and the caller then gets
                // false, exactly as for a missing or disabled account.
                var dt = ExecuteSelect(cmd);
                if (dt != null && dt.Rows != null && dt.Rows.Count == 1)
                {
                    enabled = Convert.ToInt32(dt.Rows[0][0]);

                    Logger.Write(Severity.Verbose, String.Format("User enable flag: [{0}]", dt.Rows[0][0]));
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                ret = false;
            }

            return ret;
        }


        public AppMsg.GetUserPropertiesResponse GetLaptopUsersForAdminDLO(AppMsg.GetUserPropertiesRequest request)
        {
            AppMsg.GetUserPropertiesResponse result;
            // The request is serialized to XML and sent as the @xmlText parameter.
            // ExecuteScalar<T> returns the typed response directly, and this method applies no
            // empty-result fallback of its own.
            String xmlReqStr = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("sec_getLaptopUsersForAdminDLO");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@xmlText", Value = xmlReqStr, SqlDbType = SqlDbType.Xml });
            result = ExecuteScalar<AppMsg.GetUserPropertiesResponse>(cmd);
            return result;
        }

        public ProcessingInfoBase GetUsersNewForAdminDLO(AppMsg.GetUserPropertiesRequest request)
        {
            ProcessingInfoBase result;
            String xmlReqStr = XmlManagedMsg.XMLEncoder.encode(request);
            SqlCommand cmd = new SqlCommand("sec_getUsersNewForAdminDLO");
            cmd.CommandType = CommandType.StoredProcedure;
            // A single InputOutput parameter carries the serialized request in and the response
            // XML back out. Its Value is therefore read only after the procedure has run. The as
            // cast yields null if the decoded object is not a ProcessingInfoBase.
            SqlParameter responseParam = new SqlParameter() { ParameterName = "@xmlText", Value = xmlReqStr, Direction = ParameterDirection.InputOutput, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(responseParam);
            ExecuteStoredProcedure(cmd);
            result = XmlManagedMsg.XMLDecoder.ReadXml(responseParam.Value.ToString(), null) as ProcessingInfoBase;
            return result;
        }
        /// <summary>
        /// Gets preference name and value for given user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        public AppMsg.NameValueMap GetUserNameValueMap(int userId, string preferenceName)
        {
            AppMsg.NameValueMap result;
            // Sends the user id and the preference name string to sec_getUMUserProps and receives
            // the answer in the responseXML output parameter.
            SqlCommand cmd = new SqlCommand("sec_getUMUserProps");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "userId", Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "preferenceNames", Value = preferenceName, Direction = ParameterDirection.Input });
            SqlParameter responseParam = new SqlParameter() { ParameterName = "responseXML", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(responseParam);

            ExecuteStoredProcedure(cmd);

            // An empty string, or a DBNull value (whose ToString is empty), produces a new empty
            // NameValueMap rather than null.
            if (string.IsNullOrEmpty(responseParam.Value.ToString()))
            {
                return new AppMsg.NameValueMap();
            }

            result = XmlManagedMsg.XMLDecoder.ReadXml(responseParam.Value.ToString(), new AppMsg.NameValueMap()) as AppMsg.NameValueMap;
            return result;
        }

        /// <summary>
        /// Gets console settings for given user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public AppMsg.ConsoleSettingsListResp GetUserConsoleSettings(int userId)
        {
            AppMsg.ConsoleSettingsListResp result;

            // The onlyConsoleSettings flag is always sent as 0. The list comes back in the XML
            // output parameter xmlStr.
            SqlCommand cmd = new SqlCommand("AppGetConsoleSettingsList");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "i_userId", Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "onlyConsoleSettings", Value = 0, Direction = ParameterDirection.Input });
            SqlParameter responseParam = new SqlParameter() { ParameterName = "xmlStr", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(responseParam);

            ExecuteStoredProcedure(cmd);

            // Empty or DBNull output yields an empty ConsoleSettingsListResp, which
            // GetUMUserPreferences relies on when it reads .consoleSettings.
            if (string.IsNullOrEmpty(responseParam.Value.ToString()))
            {
                return new AppMsg.ConsoleSettingsListResp();
            }

            result = XmlManagedMsg.XMLDecoder.ReadXml(responseParam.Value.ToString(), new AppMsg.ConsoleSettingsListResp()) as AppMsg.ConsoleSettingsListResp;
            return result;
        }

        /// <summary>
        /// Updates preference name and value for given user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="preferenceName"></param>
        /// <param name="preferenceVal"></param>
        /// <returns></returns>
        public AppMsg.GenericResp UpdateUMUserPreferences(int userId, string preferenceName, string preferenceVal, int encode = 0)
        {
            AppMsg.GenericResp retVal = new AppMsg.GenericResp();

            // The procedure runs through ExecuteSelect because it reports its outcome as a result
            // row: column 0 holds the error code and column 1 the message.
            var cmd = new SqlCommand("TFA_UpdateUMUsersProp");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "id", Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "attr", Value = preferenceName, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "val", Value = preferenceVal, Direction = ParameterDirection.Input });
            // encode defaults to 0 and is passed to the procedure unchanged.
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "encode", Value = encode, Direction = ParameterDirection.Input });

            var dt = ExecuteSelect(cmd);

            // A null table, or one with no rows, is reported as errorCode -1 with a fixed message.
            // Otherwise the procedure's own code and message are copied, so a successful update
            // reports whatever code the procedure returns.
            if (dt == null || dt.Rows == null || dt.Rows.Count < 1)
            {
                retVal.errorCode = -1;
                retVal.errorMessage = "Unable to update user preference";
            }
            else
            {
                retVal.errorCode = Convert.ToInt32(dt.Rows[0][0]);
                retVal.errorMessage = dt.Rows[0][1].ToString();
            }
            return retVal;
        }


        public AppMsg.GetUserPreferenceResponse GetUMUserPreferences(int userId, string preferenceName, bool includeAdditionalSettings = false)
        {
            // The name/value map is always fetched. Console settings cost a second procedure call
            // and are fetched only when includeAdditionalSettings is true.
            var retVal = new AppMsg.GetUserPreferenceResponse();
            retVal.nameValueMap = this.GetUserNameValueMap(userId, preferenceName);

            if (includeAdditionalSettings)
            {
                // GetUserConsoleSettings returns an empty response object for empty output, so its
                // consoleSettings member may be null without the call itself being null.
                retVal.consoleSettings = this.GetUserConsoleSettings(userId).consoleSettings;
            }

            return retVal;
        }

        /// <summary>
        /// Gets Application license for the given user id
        /// </summary>
        /// <param name="req">Application License request</param>
        /// <returns></returns>
        public DM2ContentIndexingMsg.ApplicationLicenseResponse GetApplicationLicense(DM2ContentIndexingMsg.ApplicationLicenseRequest req)
        {
            DM2ContentIndexingMsg.ApplicationLicenseResponse result;
            // The request XML goes in as i_xmlText with no explicit SqlDbType, so its type is
            // inferred from the string value. The answer comes back in the XML output parameter
            // o_xmlText.
            var xmlReqStr = XmlManagedMsg.XMLEncoder.encode(req) ;
            SqlCommand cmd = new SqlCommand("APPGetApplicationLicenses");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "i_xmlText", Value = xmlReqStr, Direction = ParameterDirection.Input });
            SqlParameter m_XMLText = new SqlParameter() { ParameterName = "o_xmlText", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(m_XMLText);
            this.ExecuteStoredProcedure(cmd);

            // Empty or DBNull output returns an empty ApplicationLicenseResponse instead of null.
            if (string.IsNullOrEmpty(m_XMLText.Value.ToString()))
            {
                return new DM2ContentIndexingMsg.ApplicationLicenseResponse();
            }

            result = XmlManagedMsg.XMLDecoder.ReadXml(m_XMLText.Value.ToString(), new DM2ContentIndexingMsg.ApplicationLicenseResponse()) as DM2ContentIndexingMsg.ApplicationLicenseResponse;
            return result;
        }

        /// <summary>
        /// To get Tier 2 applications to which the user has access (additional components to play with) based on various criteria.
        /// </summary>
        /// <param name="userId">User ID of the logged in user</param>
        /// <param name="details">Applications whose details need to be retreived</param>
        /// <returns>XML containing the list of applications to which the user has access</returns>
        public DM2ContentIndexingMsg.AuxiliaryApplicationResponse GetTier2Applications(int userId, int details)
        {
            DM2ContentIndexingMsg.AuxiliaryApplicationResponse result;
            SqlCommand cmd = new SqlCommand("sec_getAuxiliaryApplications");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "userId", Value = userId, Direction = ParameterDirection.Input });
            // The details argument is sent under the procedure parameter name applications.
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "applications", Value = details, Direction = ParameterDirection.Input });
            SqlParameter responseParam = new SqlParameter() { ParameterName = "outXml", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(responseParam);

            ExecuteStoredProcedure(cmd);

            // If the procedure leaves outXml empty, the caller receives an empty
            // AuxiliaryApplicationResponse.
            if (string.IsNullOrEmpty(responseParam.Value.ToString()))
            {
                return new DM2ContentIndexingMsg.AuxiliaryApplicationResponse();
            }

            result = XmlManagedMsg.XMLDecoder.ReadXml(responseParam.Value.ToString(), new DM2ContentIndexingMsg.AuxiliaryApplicationResponse()) as DM2ContentIndexingMsg.AuxiliaryApplicationResponse;
            return result;
        }
       
        /// <summary>
        /// Gets the user access to components 
        /// </summary>
        /// <param name="userId">user to check component access for</param>
        /// <param name="components">components to check ex: Save_Plan</param>
        /// <returns></returns>
        public ApiMsg.GetHasAccessToComponentsResponse GetComponents(int userId, string components)
        {
            ApiMsg.GetHasAccessToComponentsResponse result;
            SqlCommand cmd = new SqlCommand("AppGetUserHasAccessToComponents");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "userId", Value = userId, Direction = ParameterDirection.Input });
            // components is passed as a single NVarChar value, exactly as the caller supplied it.
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "components", Value = components, Direction = ParameterDirection.Input, SqlDbType = SqlDbType.NVarChar });
            SqlParameter responseParam = new SqlParameter() { ParameterName = "o_xml", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            cmd.Parameters.Add(responseParam);

            ExecuteStoredProcedure(cmd);

            // Empty or DBNull output yields an empty GetHasAccessToComponentsResponse.
            if (string.IsNullOrEmpty(responseParam.Value.ToString()))
            {
                return new ApiMsg.GetHasAccessToComponentsResponse();
            }

            result = XmlManagedMsg.XMLDecoder.ReadXml(responseParam.Value.ToString(), new ApiMsg.GetHasAccessToComponentsResponse()) as ApiMsg.GetHasAccessToComponentsResponse;
            return result;
        }


        /// <summary>Get the userguid for the user provided</summary>
        public string GetUserGuid(int userId)
        {
            // Each call runs its own query through GetUmUserById. A missing user, a duplicate id
            // or a query error all yield null through the null-conditional access.
            Umusers userInfo = this.GetUmUserById(userId);
            return userInfo?.UserGuid;
        }

        /// <summary>Get the email address for the user provided</summary>
        public string GetUserEmail(int userId)
        {
            Umusers userInfo = this.GetUmUserById(userId);
            return userInfo?.Email;
        }

        /// <summary>Gets the full name for the user the user Id provided</summary>
        public string GetUserFullName(int userId)
        {
            // A new cache service instance is created on every call. The key is the
            // FULLNAME_FOR_USER format string filled in with the user id.
            ApplicationCacheServiceImpl cache = new ApplicationCacheServiceImpl();
            string cacheKey = string.Format(cache.CacheKey.FULLNAME_FOR_USER, userId);
            cache.TryGet(cacheKey, out string userFullname);
            // A cache miss and a blank cached value both fall through to the database lookup.
            if (string.IsNullOrWhiteSpace(userFullname))
            {
                Umusers userInfo = this.GetUmUserById(userId);
                userFullname = userInfo?.Name;
                // Blank names are logged and never cached, so a user without a name is looked up
                // in the database again on every call.
                if (string.IsNullOrWhiteSpace(userFullname))
                {
                    Logger.Write(Severity.Verbose, $"Name of userId#{userId} is empty.");
                }
                else
                {
                    // Only non-blank names are stored, and they are evicted under the one-hour
                    // rule.
                    cache.Set(cacheKey, userFullname, ApplicationCacheEvictionRule.OneHour);
                }
            }

            return userFullname;

        }
        /// <summary>Initialize a <see cref="Umusers"/>object based on the user Id provided</summary>
        public Umusers GetUmUserById(int userId)
        {
            Umusers userData = null;
            string query = "SELECT name, login, email, userGuid, enabled, flags FROM UMUsers WHERE id = @id";

            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.AddWithValue("@id", userId);
            try
            {
                DataTable dt = ExecuteSelect(cmd);
                // Exactly one row is required. A null table, zero rows or several rows all leave
                // userData null.
                if (dt?.Rows?.Count == 1)
                {
                    // String columns go through ToString, so DBNull becomes an empty string. A
                    // DBNull in enabled or flags makes Convert.ToInt32 throw, and the catch then
                    // returns null.
                    userData = new Umusers
                    {
                        Id = userId,
                        Name = dt.Rows[0]["name"].ToString(),
                        Login = dt.Rows[0]["login"].ToString(),
                        Email = dt.Rows[0]["email"].ToString(),
                        UserGuid = dt.Rows[0]["userGuid"].ToString(),
                        Enabled = Convert.ToInt32(dt.Rows[0]["enabled"]),
                        Flags = Convert.ToInt32(dt.Rows[0]["flags"])
                    };
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers see null both for a missing user and
                // for a failed query.
                Logger.Write(Severity.Error, ex);
            }

            return userData;
        }

        /// <summary>Get the client pseudo information based on the instance id provided</summary>
        public CvEntitiesMsg.GenericEntity GetClientInfoFromInstance(int instanceId)
        {
            CvEntitiesMsg.GenericEntity clientInfo = new CvEntitiesMsg.GenericEntity();
            // instanceId is an int, so only a number can be formatted into this query text.
            string query = $"SELECT TOP 1 clientId from APP_Application with (nolock) where instance = {instanceId}";

            DataTable dt = this.ExecuteSelect(query);

            // A match fills clientId from the first row. No match throws a NotFound CVDBException
            // instead of returning an empty entity.
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                // clientId is parsed from its string form, so a DBNull value (empty string) would
                // make int.Parse throw.
                clientInfo.clientId = int.Parse(dr["clientId"].ToString());
                clientInfo.instanceId = instanceId;
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, "No client details found for a Instance");
            }
            return clientInfo;
        }

        /// <param name="email"></param>
        /// <param name="userName"></param>
        /// <param name="userId"></param>
        /// <returns>
        /// accepted values : -1 error, 0 email not registered as user in Commcell, 1-user exists with specified email
        /// </returns>
        public int GetUserInfoForEmail(string email, out string userName, out int userId)
        {
            // The return value starts at -1, userName at empty and userId at -1. These defaults
            // remain unless the procedure returns exactly one row.
            int retVal = -1;
            userName = string.Empty;
            userId = -1;

            Logger.Write(Severity.Verbose, "Param: email : [" + email + "]");

            SqlCommand cmd = new SqlCommand("sec_getLoginForEmail");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_email", email);
            var dt = this.ExecuteSelect(cmd);

            if (dt != null && dt.Rows != null && dt.Rows.Count == 1)
            {
                // Column 0 holds a status. Only a value of 1 fills userName from column 1 and
                // userId from column 2. Any other value, such as 0, is returned unchanged with
                // userName and userId at their defaults.
                retVal = Convert.ToInt32(dt.Rows[0][0]);
                // 1 -> found username , 0 -> not found
                if (retVal == 1)
                {
                    userName = Convert.ToString(dt.Rows[0][1]);
                    userId = Convert.ToInt32(dt.Rows[0][2]);
                    Logger.Write(Severity.Verbose, String.Format("Replacing email login [{0}] with username [{1}] and user id [{2}]", email, userName, userId));
                }
                else
                {
                    Logger.Write(Severity.Error, String.Format("Received [{0}] number of usernames for email [{1}], hence erroring out", retVal, email));
                }
            }
            else
            {
                // A null table, or a row count other than one, keeps the -1 result.
                Logger.Write(Severity.Error, "Error in executing stored procedure sec_getLoginForEmail for input [" + email + "]");
            }

            return retVal;
        }

        /// <summary>
        /// Retrieved the user's email and commcell cc number if the user's name and CS client name are available
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="CsClientName"></param>
        /// <param name="userEmail"></param>
        /// <param name="ccnumber"></param>
        public void GetLoggedInUserEmailCCNumber(int userId,string CsClientName, ref String userEmail, ref int ccnumber)
        {
            // userId is formatted into the batch as an int, while the client name is sent through
            // the @csClientName parameter. ISNULL turns a missing user into an empty email and a
            // missing APP_CommCell alias into 0, so the final SELECT returns one row.
            var csClientSql = $"DECLARE  @userMail nvarchar(255) = ''\r\n" +
                    $"                    DECLARE @commcellNumber int = -1\r\n" +
                    $"                    SET @userMail = ISNULL((SELECT email from UMUsers with (nolock) where id = {userId}),'')\r\n" +
                    "                    SET @commcellNumber = ISNULL((SELECT number from APP_CommCell with (nolock) where aliasName = @csClientName),0)\r\n" +
                    $"                    SELECT @userMail AS userMail, @commcellNumber AS commcellNumber";
            // A null client name is sent as an empty string.
            DataTable dt = this.ExecuteSelect(csClientSql, ("@csClientName", (object)(CsClientName ?? string.Empty)));
            if (dt?.Rows?.Count > 0)
            {
                // userEmail and ccnumber are ref parameters and are overwritten only when their
                // columns hold values. If no rows come back, the caller's values stay as they
                // were.
                if (dt.Rows[0]["userMail"] != DBNull.Value)
                {
                    userEmail = (string)dt.Rows[0]["userMail"];
                }
                if (dt.Rows[0]["commcellNumber"]!=DBNull.Value)
                {
                    // The unboxing cast requires commcellNumber to arrive as an int, which the int
                    // variable declared in the batch provides.
                    ccnumber = (int)dt.Rows[0]["commcellNumber"];
                }
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call for GetLoggedInUserEmailCCNumber retrieved no data");
            }
        }

        /// <summary>
        /// Get the organization name for a combine reseller user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string getOrganizationNameforUser(int userId)
        {
            SqlCommand command = new SqlCommand();
            // Calls the scalar SQL function with the user id sent as Int64.
            command.CommandText = "SELECT dbo.AppGetOrganizationNameForUser(@userId)";
            SqlParameter userIdParam = new SqlParameter()
            {
                ParameterName = "@userId",
                Value = userId,
                DbType = DbType.Int64
            };
            command.Parameters.Add(userIdParam);
            var result = this.ExecuteScalar<string>(command);
            // A null result becomes an empty string, so callers always receive a non-null name.
            if (result != null)
            {
                return result.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Wrapper to access the stored proc AppACAssociateUserToDefaultPlan to associate users
        /// to the Activity Control Default Plan
        /// </summary>
        /// <param name="xmlReq"></param>
        /// <returns></returns>
        public int AssociateUserToDefaultPlan(ApiMsg.UpdatePlanUsers xmlReq, ref string errorString)
        {
            SqlCommand cmd = new SqlCommand("AppACAssociateUserToDefaultPlan");
            cmd.Parameters.Add(new SqlParameter("@xmltext", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(xmlReq), Direction = ParameterDirection.Input });
            // @errorCode starts at 0 and is read back after execution. The unboxing cast needs the
            // procedure to leave an int there, because a DBNull value would make the cast throw.
            SqlParameter errorCode = new SqlParameter("@errorCode", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.InputOutput };
            // NVarChar sized as max, so the output string length is bounded only by the procedure.
            SqlParameter m_errorString = new SqlParameter("@errorString", SqlDbType.NVarChar, -1) { Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errorCode);
            cmd.Parameters.Add(m_errorString);
            ExecuteStoredProcedure(cmd);
            // errorString is assigned before the code is returned, so the caller receives both the
            // message and the code.
            errorString = m_errorString.Value.ToString();

            return (int)(errorCode.Value);
        }

        /// <summary>
        /// API to update the email ID and password for a new user from AD Scan (happens only from Phone login).
        /// </summary>
        /// <param name="emailId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public int SetPasswordForNewUser(string emailId, string password)
        {
            // Writes the given email and password into the UMUsers row whose id is 1, whatever the
            // email is. Both values travel as parameters, and the result is passed straight
            // through from ExecuteCommand.
            string query = "UPDATE UMUsers SET email = @emailId, password = @password WHERE id = 1";

            return this.ExecuteCommand(query, ("@emailId", (object)emailId), ("@password", (object)password));
        }

        #region MFA APIs
        /// <summary>
        /// Determines if there are other active users in commcell for the user GUID provided
        /// </summary>
        /// <param name="userGuid">user guid taken fro Azure token</param>
        /// <param name="username">username of the commcell account</param>
        /// <param name="email">email address associated with the commcell account</param>
        /// <returns>True if there are other active users in commcell for the user GUID provided else False </returns>
        public bool IsUserPresentAlreadyWithGUID(string userGuid, out string username, out string email, bool checkOnlyOnActiveUsers = true)
        {
            // Forwards unchanged. checkOnlyOnActiveUsers defaults to true, which limits the match
            // to enabled accounts.
            return this.GetLoginForGUID(userGuid, out username, out email, checkOnlyOnActiveUsers);
        }

        /// <summary>
        /// This function gets login for the GUID from the UMUsers table
        /// </summary>
        /// <param name="userGUID"></param>
        /// <returns></returns>
        private bool GetLoginForGUID(string userGuid, out string username, out string email, bool checkOnlyOnActiveUsers = true)
        {
            // Both outputs start empty, so every return path leaves them assigned.
            username = email = string.Empty;
            bool Retval = false;

            if (string.IsNullOrWhiteSpace(userGuid))
            {
                Logger.Write(Severity.Error, "userGuid is invalid or empty : [" + userGuid + "]");
                return false;
            }

            // Logins containing 'Deleted' anywhere are excluded from the match. The enabled filter
            // is appended only when checkOnlyOnActiveUsers is true.
            var queryText = "select login as username, email as email FROM umusers with(nolock) where userGuid = @userGuid and login not like '%Deleted%' ";
            if (checkOnlyOnActiveUsers)
            {
                queryText += " and enabled = 1";
            }
            var cmd = new SqlCommand(queryText);
            cmd.Parameters.AddWithValue("@userGuid", userGuid);

            var dt = this.ExecuteSelect(cmd);
            // Only a single match counts. Two accounts sharing a GUID return false, just like no
            // match, with the outputs left empty.
            if (dt != null && dt.Rows != null && dt.Rows.Count == 1)
            {
                username = Convert.ToString(dt.Rows[0]["username"]);
                email = Convert.ToString(dt.Rows[0]["email"]);
                Retval = true;
                Logger.Write(Severity.Trace, "Found user with username[" + username + "], email[" + email + "] for userguid =[" + userGuid + "]");
            }
            else
            {
                Logger.Write(Severity.Trace, checkOnlyOnActiveUsers ? "No active user found for userguid=[" + userGuid + "]" : "No user found for userguid=[" + userGuid + "]");
            }
            return Retval;
        }

        /// <summary>
        /// This function returns whether a user is present in the commcell DB
        /// </summary>
        /// <param name="login"></param>
        /// <param name="userId"></param>
        public bool IsUserPresentAlreadyWithLogin(string login, out int userId, out string email, out bool isUserEnabled, bool checkOnlyOnActiveUsers = true)
        {
            // Forwards unchanged. With the default checkOnlyOnActiveUsers of true, disabled
            // accounts are not found.
            return this.GetIdForLogin(login, out  userId, out email, out isUserEnabled, checkOnlyOnActiveUsers);
        }

        /// <summary>
        /// This function gets the userId for the given login
        /// </summary>
        /// <param name="login"></param>
        /// <returns userId></returns>
        private bool GetIdForLogin(string login, out int id, out string email, out bool isUserEnabled, bool checkOnlyOnActiveUsers = true)
        {
            // The outputs start as 0, empty and false. They keep these values on every path that
            // returns before reading a row.
            id = 0;
            email = string.Empty;
            isUserEnabled = false;
            bool retVal = false;

            if (string.IsNullOrWhiteSpace(login))
            {
                return false;
            }

            // ISNULL maps a null id to '0', which the parse below reads as 0, giving a false
            // result.
            StringBuilder queryText = new StringBuilder("SELECT ISNULL(id, '0') as id, email as email,enabled as enabled FROM UMUsers with(nolock) WHERE login = @login");
            if (checkOnlyOnActiveUsers)
            {
                queryText.Append(" and enabled = 1");
            }

            var cmd = new SqlCommand(queryText.ToString());

            cmd.Parameters.AddWithValue("@login", login);

            var dt = this.ExecuteSelect(cmd);

            // Zero rows or several rows leave the defaults in place and return false.
            if (dt != null && dt.Rows != null && dt.Rows.Count == 1)
            {
                string userIdStr = Convert.ToString(dt.Rows[0]["id"]);
                email = Convert.ToString(dt.Rows[0]["email"]);
                // Convert.ToBoolean treats any nonzero enabled value as true. When
                // checkOnlyOnActiveUsers is true, only enabled rows reach this point.
                isUserEnabled = Convert.ToBoolean(dt.Rows[0]["enabled"]);
                if (!int.TryParse(userIdStr, out id))
                {
                    Logger.Write(Severity.Error, "TryParse failed. Received user id is [" + userIdStr + "]");
                    retVal = false;
                }
                else
                {
                    Logger.Write(Severity.Trace, String.Format("Found userId [{0}], email[{1}] for the given login [{2}]", id, email, login));
                    // A parsed id of 0 still returns false. In that case email and isUserEnabled
                    // keep the values read from the row.
                    retVal = (id != 0);
                }
            }
            return retVal;
        }
        #endregion

        /// <summary>
        /// This function gets the Container Capability for a user GUID from the DB
        /// </summary>
        /// <param name="userGUID"></param>
        /// <returns></returns>
        public long GetContainerCapability(string userGUID)
        {
            long containersCount = 0;

            Logger.Write(Severity.Verbose, "Received params: userGUID [" + userGUID + "]");

            // A null or empty GUID returns 0 without running the procedure.
            if (string.IsNullOrEmpty(userGUID))
            {
                return containersCount;
            }
            DataTable Retval = new DataTable();
            try
            {
                SqlCommand cmd = new SqlCommand("GetUserCapabilities");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@i_userGuid", userGUID);
                Retval = this.ExecuteSelect(cmd);


                // The count stays 0 when the procedure returns a null table, no rows, no columns,
                // or DBNull in the first cell. Otherwise the first cell is converted to a long.
                if (Retval != null && Retval.Rows != null && Retval.Rows.Count > 0 &&
                    Retval.Columns.Count > 0 && Retval.Rows[0][0] != DBNull.Value)
                {
                    containersCount = Convert.ToInt64(Retval.Rows[0][0]);
                }
                Logger.Write(Severity.Verbose, String.Format("Returned value :[{0}] for userGUID : [{1}]", containersCount, userGUID));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The method still returns the count it had
                // reached, which is 0 unless the conversion had already succeeded.
                Logger.Write(Severity.Error, ex.Message);
            }
            return containersCount;
        }

        /// <summary>
        /// Gets proivder Type of the user from DB
        /// </summary>
        /// <param name="userId">UserId</param>
        /// <param name="providerId">ProviderId of User</param>
        /// <param name="providerName">Provider Name</param>
        /// <param name="ownerProviderId">OwnerProviderId of User</param>
        /// <param name="ownerProviderName">Owner Provider Name</param>
        /// <param name="providerGuid">Provider Guid</param>
        /// <param name="ownerProviderGuid">Owner Provider GUid</param>
        /// <returns></returns>
        public DM2ContentIndexingMsg.ProviderServiceType GetProviderTypeForUser(int userId, out int providerId, out string providerName,
            out int ownerProviderId, out string ownerProviderName, out string providerGuid, out string ownerProviderGuid)
        {
            // All outputs start at 0 or empty and the provider type at kInternal. These values are
            // returned unchanged when the user has no matching row.
            providerId = ownerProviderId = 0;
            providerName = ownerProviderName = providerGuid = ownerProviderGuid = string.Empty;
            DM2ContentIndexingMsg.ProviderServiceType providerType = DM2ContentIndexingMsg.ProviderServiceType.kInternal;

            SqlCommand cmd = new SqlCommand();
            // Column order is: 0 provider id, 1 provider domainName, 2 serviceType, 3 owner id, 4
            // owner domainName, 5 provider guid, 6 owner guid. The INNER JOIN drops users without
            // a provider. The LEFT JOIN with ISNULL turns a missing owner into id 0 and name '',
            // but the owner guid is not wrapped in ISNULL.
            string sqlCommand = "select A.id, a.domainName, A.serviceType, ISNULL(B.id,0), ISNULL(b.domainName,'')" +
                    " , A.guid, B.guid\r\n                    FROM "+
                    " umusers u with (nolock)\r\n                    INNER JOIN UMDSProviders A WITH(NOLOCK) on A.ID = U.umDSproviderId" +
                    "\r\n                    LEFT JOIN UMDSProviders B WITH(NOLOCK) on b.id=a.ownerCompany" +
                    "\r\n                    WHERE u.id=@userId";

            cmd.CommandText = sqlCommand;
            cmd.Parameters.AddWithValue("@userId", userId);

            DataTable Retval = this.ExecuteSelect(cmd);

            if (Retval != null && Retval.Rows.Count > 0 && Retval.Rows[0][0] != null)
            {
                int temp;
                // If the id cannot be parsed, TryParse leaves providerId at 0.
                if (Int32.TryParse(Retval.Rows[0][0].ToString(), out temp))
                {
                    providerId = temp;
                }

                providerName = Retval.Rows[0][1].ToString();

                string providerTypeStr = Retval.Rows[0][2].ToString();
                providerGuid = Retval.Rows[0][5].ToString();

                int tempType;

                // Any parsed integer is cast to the enum, even one that has no named member.
                if (Int32.TryParse(providerTypeStr, out tempType))
                {
                    providerType = (DM2ContentIndexingMsg.ProviderServiceType)tempType;
                }

                // Column 3 is wrapped in ISNULL and so is 0 when no owner exists. A DBNull owner
                // guid becomes an empty string through ToString.
                if (Retval.Rows[0][3] != null)
                {
                    ownerProviderId = Convert.ToInt32(Retval.Rows[0][3]);
                    ownerProviderName = Retval.Rows[0][4].ToString();
                    ownerProviderGuid = Retval.Rows[0][6].ToString();
                }
            }

            return providerType;
        }

        /// <summary>
        /// Retrieve the user details from the DB for given login or email
        /// </summary>
        /// <param name="login">Could be an email or login identifier</param>
        /// <param name="uInfo"></param>
        /// <returns>Error Code</returns>
        public int GetUserByUserNameOrEmail(string login, ref Umusers uInfo)
        {
            // A null or empty login returns the login-not-found code without running a query.
            if (string.IsNullOrEmpty(login))
            {
                return (int)ArchiveIndexingGeneralErrorType.GENERAL_ERROR_LOGIN_NOT_FOUND;       //1136
            }

            // Upper on both sides makes the comparison case-insensitive. The value may match
            // either the login or the email of an enabled user.
            var queryStr = "select u.id, u.login, u.email, u.userGuid" +
                     " from umusers u with (nolock) where (Upper(u.login) = Upper(@login) or Upper(u.email) = Upper(@login)) and u.enabled = 1";

            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = queryStr;
            cmd.Parameters.AddWithValue("@login", login);
            DataTable Retval = this.ExecuteSelect(cmd);

            // Several matches, for example one account's login equalling another's email, return
            // the multiple-login code. uInfo is replaced only on exactly one match, and 0 means
            // success.
            if (Retval.Rows.Count > 1)
            {
                return (int)ArchiveIndexingGeneralErrorType.GENERAL_ERROR_EMAIL_MULTIPLE_LOGIN;   //1135
            }
            else if (Retval.Rows.Count < 1)
            {
                return (int)ArchiveIndexingGeneralErrorType.GENERAL_ERROR_LOGIN_NOT_FOUND;       //1136
            }
            else if (Retval.Rows.Count == 1)
            {
                // Only the id, login, email and guid are filled; the other Umusers members keep
                // their defaults.
                uInfo = new Umusers()
                {
                    Id = Convert.ToInt32(Retval.Rows[0]["id"]),
                    Login = Retval.Rows[0]["login"].ToString(),
                    Email = Retval.Rows[0]["email"].ToString(),
                    UserGuid = Retval.Rows[0]["userGuid"].ToString()
                };
            }
            return 0;
        }

        /// <summary>
        /// Calls the same TFA_IsDisabledForUser procedure as GetTFAStatusForUser, but with user id
        /// 0. The user is identified instead by group list, provider id and domain, and userName
        /// appears only in log messages.
        /// </summary>
        public bool GetTFAStatusForNewUser(string userName, string groupList, int providerId, string domain)
        {
            bool retVal = false;

            try
            {
                SqlCommand cmd = new SqlCommand("TFA_IsDisabledForUser");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@i_usrId", 0);
                cmd.Parameters.AddWithValue("@i_groupList", groupList);
                cmd.Parameters.AddWithValue("@i_providerId", providerId);
                cmd.Parameters.AddWithValue("@i_domainName", domain);
                DataTable dt = ExecuteSelect(cmd);
                // The result is true only when the first column of the first row is 0. No row, or
                // any other value, gives false.
                if (dt != null && dt.Rows?.Count > 0 && Convert.ToInt32(dt.Rows[0][0]) == 0)
                {
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
                Logger.Write(Severity.Verbose, String.Format(" isTFAEnabled = [{0}] for user [{1}] domain [{2}] ",
                    retVal.ToString(), userName, domain));
            }
            catch (Exception ex)
            {
                // Any error, including a DBNull in the first cell making Convert.ToInt32 throw, is
                // logged and the method returns false.
                Logger.Write(Severity.Error, "Error while executing [TFA_IsDisabledForNewUser] sp with user: [" +
                    userName + "] domain: [" + domain + "]");
                Logger.Write(Severity.Error, ex);
            }
            return retVal;
        }

        public bool GetTFAStatusForUser(int userId)
        {
            bool retVal = false;
            try
            {
                // This is the opposite case to GetTFAStatusForNewUser: a real user id is sent with
                // an empty group list and domain and a provider id of 0.
                SqlCommand cmd = new SqlCommand("TFA_IsDisabledForUser");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@i_usrId", userId);
                cmd.Parameters.AddWithValue("@i_groupList", "");
                cmd.Parameters.AddWithValue("@i_providerId", 0);
                cmd.Parameters.AddWithValue("@i_domainName", "");
                DataTable dt = ExecuteSelect(cmd);
                // The same rule applies here: a 0 in the first cell gives true, and anything else
                // gives false.
                if (dt != null && dt.Rows?.Count > 0 && Convert.ToInt32(dt.Rows[0][0]) == 0)
                {
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
                Logger.Write(Severity.Verbose, String.Format(" isTFAEnabled = [{0}] for userId [{1}]", retVal.ToString(), userId));
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the user id and swallowed, so the caller receives
                // false.
                Logger.Write(Severity.Error, $"Error while executing [TFA_IsDisabledForUser] sp with userId: [{userId}]");
                Logger.Write(Severity.Error, ex);
            }
            return retVal;
        }
    }
}
