using ApiMsg;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
  /// <summary>
  /// Partial class to contain all additional methods used by webservices
  /// </summary>
  public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext,
    ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext,
    IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext,
    ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext,
    ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext,
    ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
  {

    #region Method helpers to allow CvWebService to do SP execution on ICommServeEntityDBContext without losing reference
    /// <summary>
    /// method to get user group name
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    /// 
    public (int groupId, string groupName) getUserGroupForUser(int userId)
    {
      var org = getOrganizationNameforUser(userId);
      var groupId = Convert.ToInt32(0);
      var groupName = string.Empty;
      // A user outside any organization gets group id 0 and an empty name without querying the
      // groups table.
      if (string.IsNullOrEmpty(org))
      {
        // user does not belong to any org, so groupid and name will be empty
        return (groupId, groupName);
      }

      // The user's groups are matched with IN; with several, the first row returned is used.
      var cmd = "SELECT id, name from UMDSGroups (NOLOCK) where id IN (SELECT groupId from UMUserGroup (NOLOCK) where userId = @userId)";
      var dt = ExecuteSelect(cmd, ("@userId", userId));
      // With no matching row the defaults 0 and empty are returned.
      if (dt.Rows.Count > 0)
      {
        if (dt.Rows[0]["name"] != DBNull.Value)
        {
          groupName = (string)dt.Rows[0]["name"];
        }

        if (dt.Rows[0]["id"] != DBNull.Value)
        {
          groupId = (int)dt.Rows[0]["id"];
        }

        Logger.Write(Severity.Verbose, $"db call group name for given userId [{userId}] retrieved : Value [{groupName}]");
      }

      return (groupId, groupName);
    }


    /// <summary>
    /// To Get Subclient EntityList for a user
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="entityType"></param>
    /// <returns></returns>
    /// 
    public List<UserSubclients> getSubclientEntitiesForUser(int userId, CvEntitiesMsg.EntityType entityType)
    {
      // The procedure fills the list through the out parameter, and that list is returned as is.
      ExecuteStoredProcedure<UserSubclients>("GetSublientsForUser",out List < UserSubclients> userSubClients, ("i_userId", userId), ("i_entityType", entityType));
      return userSubClients;
    }


    /// <summary>
    /// To Get Tenant users For the provider
    /// </summary>
    /// <param name="dsProviderId"></param>
    /// <returns></returns>
    public List<int> GetTenantUsers(int dsProviderId)
    {
      var tenantUsers = new List<int>();

      string cmdText = "SELECT umU.id FROM UMUsers umU JOIN UMDSProviders umDP on umU.umDSproviderId = umDP.id and umDP.id = @dsProviderId";

      var dt = ExecuteSelect(cmdText, ("@dsProviderId", dsProviderId));
      // An empty result is reported by throwing NotFound, never by returning an empty list. Rows
      // with a NULL id are skipped.
      if (dt?.Rows?.Count > 0)
      {
        foreach (DataRow row in dt.Rows)
        {
          if (row["id"] != DBNull.Value)
          {
            tenantUsers.Add((int)row["id"]);
          }
        }

        return tenantUsers;
      }
      else
      {
        throw new CVDBException(CVDBException.DBErrorType.NotFound, "No userIds found for the given tenant\\provider id");
      }
    }

    /// <summary>
    /// This API is used get user EULA flag from database, flag indicates,
    /// whether user accepted EULA or not.
    /// </summary>
    /// <param name="userid">user id</param>
    /// <param name="eulaFlag">to store fetched eula flag</param>
    /// <returns>true/false</returns>
    public bool GetEULAFlag(int userId, out int eulaFlag)
    {
      bool retVal = false;
      eulaFlag = 0;

      Logger.Write(Severity.Verbose, $"Received input param: userId = [{userId}]");

      // Only unmodified rows (modified = 0) are read.
      var cmdText = new SqlCommand(@"SELECT top 1 attrVal FROM UMUsersProp with (nolock) 
                        WHERE componentNameId = @userId AND modified = 0 AND attrName='EULA Flag'");

      cmdText.Parameters.AddWithValue("@userId", userId);

      try
      {
        DataTable dt = ExecuteSelect(cmdText);
        // true is returned only when exactly one flag row is found. Otherwise, or on an exception,
        // eulaFlag stays 0.
        if (dt?.Rows?.Count == 1)
        {
          eulaFlag = Convert.ToInt32(dt.Rows[0][0]);
          Logger.Write(Severity.Verbose, $"EULF flag of User [userId = {userId}] is {eulaFlag}");
          retVal = true;
        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, ex);
      }

      return retVal;
    }

    /// <summary>
    /// This API is used to know whether TFA is disabled for this user
    /// </summary>
    /// <param name="userId">user id</param>
    /// <returns>true/false</returns>
    public bool IsTFADisabledForUser(int userId)
    {
      // userId 0 is treated as having two-factor authentication disabled, without asking the
      // database.
      if (userId == 0)
      {
        return true;
      }

      DataTable dt = new DataTable();
      bool isDisabled = false;
      try
      {
        SqlCommand cmd = new SqlCommand("TFA_IsDisabledForUser")
        {
          CommandType = CommandType.StoredProcedure
        };
        cmd.Parameters.Add(new SqlParameter("@i_usrId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
        
        // Only the user id is checked; the group list, provider and domain are passed as empty or
        // zero.
        cmd.Parameters.AddWithValue("@i_groupList", "");
        cmd.Parameters.AddWithValue("@i_providerId", 0);
        cmd.Parameters.AddWithValue("@i_domainName", "");
        dt = ExecuteSelect(cmd);
        if (dt?.Rows?.Count == 1)
        {
          // Any count above zero from the procedure means disabled.
          isDisabled = (Convert.ToInt32(dt.Rows[0][0]) > 0);
        }
      }
      catch
      {
        Logger.Write(Severity.Error, $"Unable to determine if TFA is disabled for this user having userId [{userId}]");
      }

      return isDisabled;
    }

    /// <summary>
    /// This API is used to check if the user can login to the Commcell (i.e user may be 
    /// disabled or blocked or decommissioned or logging at disabled hours etc
    /// </summary>
    /// <param name="userId">user id</param>
    /// <param name="populateUserCredentials">an optional input param </param>
    /// <returns>true/false</returns>
    public bool CanUserLogin(int userId, bool populateUserCredentials = false)
    {
      Logger.Write(Severity.Verbose, $"Received params: userId[{userId}], populateUserCredentials [{populateUserCredentials}])");
      bool canLogin = false;

      try
      {

        SqlCommand cmd = new SqlCommand("sec_canLogin")
        {
          CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.AddWithValue("@userId", userId);
        SqlParameter p = cmd.Parameters.Add("@canUserLogin", SqlDbType.Int);
        p.Direction = ParameterDirection.Output;
        cmd.Parameters.AddWithValue("@populateUserCredentials", populateUserCredentials);

        // Execute Command
        ExecuteSelect(cmd);

        // The output parameter is read only after execution. Only the value 1 allows login; NULL
        // or any other value gives false.
        if (p != null && p.Value != DBNull.Value)
        {
          canLogin = (int.Parse(p.Value.ToString()) == 1);
        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, $"error in sec_canLogin SP execution for userId [{userId}]");
        Logger.Write(Severity.Error, "Exception: " + ex.ToString());
        return false;
      }

      return canLogin;

    }

    /// <summary>
    /// Customised SP to determine if the user is valid
    /// </summary>
    /// <param name="login">login name</param>
    /// <param name="userPswd">user password</param>
    /// <param name="localeId">locale id</param>
    /// <param name="userId">[OUT] user id</param>
    /// <param name="userGuid">[OUT] user guid</param>
    /// <param name="username">[OUT] user name</param>
    /// <param name="secret">[OUT] TFA secret key</param>
    /// <param name="OTP">[OUT] OTP to be sent by email</param>
    /// <param name="mailTo">[OUT] email</param>
    /// <param name="errorString">[OUT] error string</param>
    /// <param name="errorCode">[OUT] error code</param>
    /// <returns>true/false</returns>
    public bool TFA_IsValidGalaxyUser(string login, string userPswd, int localeId, out int userId, out string userGuid, out string username, out string secret, out string OTP, out string mailTo, out string errorString, out int errorCode)
    {
      userId = errorCode = 0;
      userGuid = username = secret = OTP = mailTo = errorString = string.Empty;

      Logger.Write(Severity.Verbose, "Received params: userId[" + (login ?? "null") + "], userPswd[****](masked for security purpose)");

      bool isValid = false;
      DataTable dt = new DataTable();
      const string cmdText = "TFA_IsValidGalaxyUser";

      try
      {
        SqlCommand cmd = new SqlCommand(cmdText)
        {
          CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.AddWithValue("@loginName", login);
        cmd.Parameters.AddWithValue("@userPswd", userPswd);
        cmd.Parameters.AddWithValue("@localeId", localeId);

        // Execute Command
        dt = ExecuteSelect(cmd);

        // The outputs are filled from the row even when retVal says the user is invalid, so
        // callers can read errorCode and errorString. With zero or several rows every output keeps
        // its empty default.
        if (dt?.Rows?.Count == 1)
        {
          // DB call returns 1 when the user is valid, has passed operation rules check and has passed blocked user check
          isValid = (Convert.ToInt32(dt.Rows[0]["retVal"]) > 0);


          userId = Convert.ToInt32(dt.Rows[0]["userId"]);
          userGuid = Convert.ToString(dt.Rows[0]["userGuid"]);
          // The login name is replaced by the form stored in the database, and username is
          // returned in that form.
          login = Convert.ToString(dt.Rows[0]["login"]);
          username = login;
          secret = Convert.ToString(dt.Rows[0]["secret"]);
          OTP = Convert.ToString(dt.Rows[0]["OTP"]);
          mailTo = Convert.ToString(dt.Rows[0]["mailTo"]);
          errorString = Convert.ToString(dt.Rows[0]["errorString"]);
          errorCode = Convert.ToInt32(dt.Rows[0]["errorCode"]);

          Logger.Write(Severity.Verbose, $"User validated [{isValid}], loginName[{login ?? "null"}], id[{userId}], guid[{userGuid ?? "null"}]");
        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, "User validation failed, login name[" + (login ?? "null") + "]");
        Logger.Write(Severity.Error, "Exception: " + ex.ToString());
        return false;
      }

      return isValid;

    }

    /// <summary>
    /// This SP will return email settings to send email
    /// </summary>
    /// <param name="SMTPServer">[OUT] server</param>
    /// <param name="SMTPPort">[OUT] port</param>
    /// <param name="mailFrom">[OUT] from field for email</param>
    /// <param name="credRequired">[OUT] isCredRequired</param>
    /// <param name="SMTPUsername">[OUT] username</param>
    /// <param name="SMTPPassword">[OUT] password</param>
    /// <param name="SMTPSSL">[OUT] is SSL enabled</param>
    /// <param name="docURL">[OUT] documentation url</param>
    /// <param name="customTFAEmailWithSecret">[OUT] custom email content with secret</param>
    /// <param name="customTFAEmailWithoutSecret">[OUT] custom email content withOut secret</param>
    /// <param name="customTFAEmailSubject">[OUT] custom email subject</param>
    /// <param name="errorString">[OUT] error string</param>
    /// <param name="errorCode">[OUT] error code</param>
    public void TFA_GetEmailSettings(out string SMTPServer, out int SMTPPort, out string mailFrom, out int credRequired, out string SMTPUsername, out string SMTPPassword, out int SMTPSSL, out string docURL, out string customTFAEmailWithSecret, out string customTFAEmailWithoutSecret, out string customTFAEmailSubject, out string errorString, out int errorCode)
    {
      DataTable dt = new DataTable();
      const string cmdText = "TFA_GetEmailSettings";

      SMTPServer = mailFrom = SMTPUsername = SMTPPassword = docURL = customTFAEmailWithSecret = customTFAEmailWithoutSecret = customTFAEmailSubject = errorString = string.Empty;
      SMTPPort = credRequired = SMTPSSL = errorCode = 0;

      try
      {
        SqlCommand cmd = new SqlCommand(cmdText)
        {
          CommandType = CommandType.StoredProcedure
        };

        // Execute Command
        dt = ExecuteSelect(cmd);

        // With no single row, every setting stays empty or zero and errorCode stays 0. Only an
        // exception sets the error fields.
        if (dt?.Rows?.Count == 1)
        {
          SMTPServer = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.SMTPServer.ToString()]);
          SMTPPort = Convert.ToInt32(dt.Rows[0][Columns_TFA_GetEmailSettings.SMTPPort.ToString()]);
          mailFrom = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.mailFrom.ToString()]);
          credRequired = Convert.ToInt32(dt.Rows[0][Columns_TFA_GetEmailSettings.credRequired.ToString()]);
          SMTPUsername = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.SMTPUsername.ToString()]);
          SMTPPassword = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.SMTPPassword.ToString()]);
          SMTPSSL = Convert.ToInt32(dt.Rows[0][Columns_TFA_GetEmailSettings.SMTPSSL.ToString()]);
          docURL = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.docURL.ToString()]);
          customTFAEmailWithSecret = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.customTFAEmailWithSecret.ToString()]);
          customTFAEmailWithoutSecret = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.customTFAEmailWithoutSecret.ToString()]);
          customTFAEmailSubject = Convert.ToString(dt.Rows[0][Columns_TFA_GetEmailSettings.customTFAEmailSubject.ToString()]);

          Logger.Write(Severity.Verbose, $"SMTPServer [{SMTPServer ?? "null"}], SMTPPort[{SMTPPort}]");
        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, "Exception: " + ex.ToString());
        // 1005 is the code this method reports when the settings query throws.
        errorCode = 1005;
        errorString = "Exception while executing TFA_GetEmailSettings";
      }
    }

    public bool IsValidAutoLoginUser(string userName, int loginType, string samlAppKey, int localeId, out int userId, out string login, out string displayName, out string userGuid, out string errorString, out int errorCode, string companyNameFromSamlToken = "", string email = "")
    {
      Logger.Write(Severity.Verbose, $"Received params are userName [{userName ?? "null"}], loginType [{loginType}], email [{email}]");
      if (!string.IsNullOrWhiteSpace(samlAppKey))
      {
        Logger.Write(Severity.Verbose, "Received params(additional) are samlAppKey [" + samlAppKey + "], companyNameFromSamlToken [" + companyNameFromSamlToken + "], email [" + email + "]");
      }
      DataTable dt = new DataTable();
      displayName = login = userGuid = errorString = string.Empty;
      userId = errorCode = 0;

      const string cmdText = "isValidAutoLoginUser";

      try
      {
        SqlCommand cmd = new SqlCommand(cmdText);
        cmd.CommandType = CommandType.StoredProcedure;

        cmd.Parameters.AddWithValue("@" + InputColumns_IsValidAutoLoginUser.userName.ToString(), userName);
        cmd.Parameters.AddWithValue("@" + InputColumns_IsValidAutoLoginUser.localeId.ToString(), localeId);
        cmd.Parameters.AddWithValue("@" + InputColumns_IsValidAutoLoginUser.appKey.ToString(), samlAppKey);
        cmd.Parameters.AddWithValue("@" + InputColumns_IsValidAutoLoginUser.loginType.ToString(), loginType);
        cmd.Parameters.AddWithValue("@" + InputColumns_IsValidAutoLoginUser.companyNameFromSamlResponse.ToString(), companyNameFromSamlToken);
        cmd.Parameters.AddWithValue("@" + InputColumns_IsValidAutoLoginUser.email.ToString(), email);

        // Execute Command
        dt = ExecuteSelect(cmd);

        if (dt?.Rows?.Count == 1)
        {
          errorString = Convert.ToString(dt.Rows[0][Columns_IsValidAutoLoginUser.errorString.ToString()]);
          errorCode = Convert.ToInt32(dt.Rows[0][Columns_IsValidAutoLoginUser.errorCode.ToString()]);
          userId = Convert.ToInt32(dt.Rows[0][Columns_IsValidAutoLoginUser.userId.ToString()]);
          login = Convert.ToString(dt.Rows[0][Columns_IsValidAutoLoginUser.login.ToString()]);
          userGuid = Convert.ToString(dt.Rows[0][Columns_IsValidAutoLoginUser.userGuid.ToString()]);
          displayName = Convert.ToString(dt.Rows[0][Columns_IsValidAutoLoginUser.displayName.ToString()]);

          Logger.Write(Severity.Verbose, $"Auto Login User. errorCode:[{errorCode}], errorString : [{errorString ?? "null"}]  , userId[{userId}], login[{login ?? "null"}], GUID[{userGuid ?? "null"}] , displayName : [{displayName ?? "null"}]");
        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, "AutoLogin User validation failed, userName : [" + userName + "]");
        Logger.Write(Severity.Error, ex);
        return false;
      }

      // Success requires both a nonzero userId and a zero errorCode. An empty result set leaves
      // userId at 0 and so returns false.
      if (userId == 0 || errorCode != 0)
      {
        return false;
      }

      return true;  // if we are not returning false by now, then the user is valid

    }

    /// <summary>
    /// This API is used to check if the user is currently enabled in the system.
    /// 
    /// This is to be used specifically to enabled/disable the user sessions. Session will be able to determine if its user is enabled currently 
    /// or not. Depending on this info, the session will be active or not. So, when user is disabled, the session will be disabled automatically and 
    /// all apis will return invalid session.
    /// </summary>
    /// <param name="sessionId">current session id</param>
    /// <returns>flag. true/false</returns>
    public bool IsUserEnabled(string sessionId)
    {
      bool isEnabled = false;
      // A blank session id is rejected before any query is run.
      if (string.IsNullOrWhiteSpace(sessionId))
      {
        Logger.Write(Severity.Error, "Received empty session id.");
        return false;
      }

      Logger.Write(Severity.Verbose, $"Received input param: session id :[{sessionId}]");

      // The enabled=1 filter means a returned row by itself says the user is enabled. A missing
      // session or a disabled user both give no rows and false.
      var cmdText = new SqlCommand(@"select top 1 enabled from umusers with (nolock) where id = (select userId from UMSessionAudit with (nolock) where sessionId = @sessionId) and enabled=1");

      cmdText.Parameters.AddWithValue("@sessionId", sessionId);

      try
      {
        DataTable dt = ExecuteSelect(cmdText);
        if ((dt != null) && (dt.Rows != null))
        {
          if (dt.Rows.Count == 1)
          {
            Logger.Write(Severity.Verbose, "User enable flag: true");
            isEnabled = true;
          }

        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, ex);
        isEnabled = false;
      }

      Logger.Write(Severity.Verbose, $" IsUserEnabled = [{isEnabled}]");

      return isEnabled;
    }

    /// <summary>
    /// This method is used to get usage quota information from Db
    /// </summary>
    /// <param name="userId">userId for which information is required</param>
    /// <returns>Operation object that contains usage quota information</returns>
    public UsageOperationResp GetUsageQuota(int userId)
    {
      var res = new UsageOperationResp { usage = new UsageQuota { downloadQuota = 0, uploadQuota = 0 }, error = new GenericResp { errorCode = 0, errorMessage = string.Empty } };

      Logger.Write(Severity.Verbose, $"Prearing to [GET] Usage quota information for user [{userId}]");

      DataTable dt = ExecuteSelect(
        $"SELECT attrName, attrVal FROM UMUsersProp with(nolock) where componentNameId = @i_userId and (attrName = 'UploadUsageQuota' OR attrName = 'DownloadUsageQuota')",
        ("@i_userId", userId));

      // Missing quota rows leave the corresponding quota at 0.
      if (dt?.Rows?.Count > 0)
      {
        foreach (DataRow dr in dt.Rows)
        {
          string attr = (string)dr["attrName"];
          if (!string.IsNullOrEmpty(attr))
          {
            if (attr.Equals("UploadUsageQuota", StringComparison.InvariantCultureIgnoreCase))
            {
              // A NULL value counts as 0. Non-numeric text makes long.Parse throw, and that
              // exception is not caught here.
              string attrVal = dr["attrVal"] != DBNull.Value ? (string)dr["attrVal"] : "0";
              res.usage.uploadQuota = (long.Parse(attrVal));

            }
            else if (attr.Equals("DownloadUsageQuota", StringComparison.InvariantCultureIgnoreCase))
            {
              string attrVal = dr["attrVal"] != DBNull.Value ? (string)dr["attrVal"] : "0";
              res.usage.downloadQuota = (long.Parse(attrVal));
            }
            else
            {
              // An unexpected attribute marks the response with error 9000, but the remaining rows
              // are still processed.
              res.error = new GenericResp { errorCode = 9000 };
              Logger.Write(Severity.Warning, "Invalid attribute returned by select statement. AttrName : [" + attr + "]");
            }
          }
        }
      }

      return res;
    }

    /// <summary>
    /// This method is used to update usage quota in the database.
    /// </summary>
    /// <param name="userId">userId for which the values need to be updated</param>
    /// <param name="downloadQuota">download quota value</param>
    /// <param name="uploadQuota">upload quota value</param>
    /// <returns>Operation response object that contains the updated values</returns>
    public UsageOperationResp UpdateUsageQuota(int userId, long downloadQuota, long uploadQuota)
    {
      //set download and upload quota
      UsageOperationResp res = new UsageOperationResp { usage = new UsageQuota { downloadQuota = 0, uploadQuota = 0 }, error = new GenericResp { errorCode = 0, errorMessage = string.Empty } };


      Logger.Write(Severity.Verbose, $"Preparing to [UPDATE] usage quota information for user [{userId}]");

      long usage = 0;

      DataTable dt = ExecuteSelect(
        $"SELECT attrName, attrVal FROM UMUsersProp with(nolock) where componentNameId = @i_userId and attrName = 'UploadUsageQuota'",
        ("@i_userId", userId));

      if (dt?.Rows?.Count > 0)
      {
        // The stored upload value is added to, not overwritten. For example, a stored "100" with
        // uploadQuota 50 is written back as 150. If the stored text does not parse as a long,
        // nothing is written and the response keeps 0 for upload.
        if (long.TryParse((string)dt.Rows[0]["attrVal"], out usage))
        {
          usage += uploadQuota;
          res.usage.uploadQuota = usage;
          ExecuteCommand(
            $"UPDATE UMUsersProp set attrVal = @i_uploadUsage where componentNameId = @i_userId and attrName = 'UploadUsageQuota'",
            ("@i_uploadUsage", usage),
            ("@i_userId", userId));

          res.usage.uploadQuota = usage;

        }
      }
      else // row does not exist already. so create a new entry for this
      {
        ExecuteCommand(
          $"INSERT INTO UMUsersProp(componentNameId, attrname, attrVal, attrType, created, modified) values (@i_componentNameId, @i_attrname, @i_attrVal, @i_attrType, @i_created, @i_modified)",
          ("@i_componentNameId", userId),
          ("@i_attrname", "UploadUsageQuota"),
          ("@i_attrVal", uploadQuota.ToString()),
          ("@i_attrType", 7),
          ("@i_created", (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds),
          ("@i_modified", 0));

        res.usage.uploadQuota = uploadQuota;
      }

      dt = ExecuteSelect(
        $"SELECT attrName, attrVal FROM UMUsersProp with(nolock) where componentNameId = @i_userId and attrName = 'DownloadUsageQuota'",
        ("@i_userId", userId));

      if (dt?.Rows?.Count > 0)
      {
        if (long.TryParse((string)dt.Rows[0]["attrVal"], out usage))
        {
          usage += downloadQuota;
          res.usage.downloadQuota = usage;
          ExecuteCommand(
            $"UPDATE UMUsersProp set attrVal = @i_downloadUsage where componentNameId = @i_userId and attrName = 'DownloadUsageQuota'",
            ("@i_downloadUsage", usage),
            ("@i_userId", userId));

          res.usage.downloadQuota = usage;
        }
      }
      else // row does not exist already. so create a new entry for this
      {
        ExecuteCommand(
          $"INSERT INTO UMUsersProp(componentNameId, attrname, attrVal, attrType, created, modified) values (@i_componentNameId, @i_attrname, @i_attrVal, @i_attrType, @i_created, @i_modified)",
          ("@i_componentNameId", userId),
          ("@i_attrname", "DownloadUsageQuota"),
          ("@i_attrVal", downloadQuota.ToString()),
          ("@i_attrType", 7),
          ("@i_created", (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds),
          ("@i_modified", 0));

        res.usage.downloadQuota = downloadQuota;
      }

      return res;
    }

    /// <summary>
    ///This method is used to reset usage quota for a given user
    /// </summary>
    /// <param name="userId">userId for which quota information is to be reset</param>
    /// <returns>An operation object that contains the updated usage quota values</returns>
    public UsageOperationResp ResetUsageQuota(int userId)
    {
      var res = new UsageOperationResp { error = new GenericResp { errorCode = 0, errorMessage = string.Empty } };

      Logger.Write(Severity.Verbose, $"Preparing to [RESET] usage quota information for user [{userId}]");

      DataTable dt = ExecuteSelect(
        $"SELECT attrName, attrVal FROM UMUsersProp with(nolock) where componentNameId = @i_userId and attrName = 'UploadUsageQuota'",
        ("@i_userId", userId));

      // Only existing rows are zeroed; no rows are created here. The response reports 0 for both
      // quotas either way.
      if (dt?.Rows?.Count > 0)
      {
        ExecuteCommand(
          $"UPDATE UMUsersProp set attrVal = @i_uploadUsage where componentNameId = @i_userId and attrName = 'UploadUsageQuota'",
          ("@i_uploadUsage", 0),
          ("@i_userId", userId));
      }

      dt = ExecuteSelect(
        $"SELECT attrName, attrVal FROM UMUsersProp with(nolock) where componentNameId = @i_userId and attrName = 'DownloadUsageQuota'",
        ("@i_userId", userId));

      if (dt?.Rows?.Count > 0)
      {
        ExecuteCommand(
          $"UPDATE UMUsersProp set attrVal = @i_downloadUsage where componentNameId = @i_userId and attrName = 'DownloadUsageQuota'",
          ("@i_downloadUsage", 0),
          ("@i_userId", userId));
      }

      res.usage = new UsageQuota { downloadQuota = 0, uploadQuota = 0 };

      return res;
    }

    /// <summary>
    /// This method is used to fetch session flag for a user
    /// </summary>
    /// <param name="sessionId">session id for which flag is to be fetched/param>
    /// <returns>session flag. false(0) or true(1)</returns>
    public int GetUMSessionAuditFlag(string sessionId)
    {
      int retVal = 0;

      Logger.Write(Severity.Verbose, $"Received input param: sessionId = [{sessionId}]");

      var cmdText = new SqlCommand(
        @"SELECT top 1 flag FROM UMSessionAudit with (nolock) 
                        WHERE sessionId = @sessionId");

      cmdText.Parameters.AddWithValue("@sessionId", sessionId);

      try
      {
        DataTable dt = ExecuteSelect(cmdText);
        // An unknown session and a query error both give 0, the same as a stored flag of 0.
        if (dt?.Rows?.Count == 1)
        {
          retVal = Convert.ToInt32(dt.Rows[0][0]);

        }
        else
        {
          Logger.Write(Severity.Error, $"Session[{sessionId}] was not found.");
        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, ex);
      }

      return retVal;
    }
    /// <summary>
    /// This API is used to extend Session.
    /// </summary>
    /// <param name="currentSession">Current Session Id.</param>
    /// <returns>New Session Id.(or)empty string in case of any error</returns>
    public string RenewSession(string currentSession, string deviceId, out int userId, out string username, out int timeout, out int errorCode, out string errorString)
    {
      string sessionId = string.Empty;
      errorCode = 0;
      errorString = string.Empty;
      userId = 0;
      // The caller gets 10080 as the timeout unless a renewal succeeds and the procedure returns
      // its own value.
      timeout = 10080;
      username = string.Empty;
      try
      {

        SqlCommand cmd = new SqlCommand("sec_RenewUserSession")
        {
          CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.AddWithValue("@i_CurSessionId", currentSession);
        cmd.Parameters.AddWithValue("@i_DeviceId", deviceId);

        // Size 36 matches the hyphenated text form of a Guid.
        SqlParameter p = cmd.Parameters.Add("@o_NewSessionId", SqlDbType.NVarChar, 36);
        p.Direction = ParameterDirection.Output;
        SqlParameter e = cmd.Parameters.Add("@o_errorCode", SqlDbType.Int);
        e.Direction = ParameterDirection.Output;
        SqlParameter u = cmd.Parameters.Add("@o_Username", SqlDbType.NVarChar, 510);
        u.Direction = ParameterDirection.Output;
        SqlParameter pEs = cmd.Parameters.Add("@o_errorString", SqlDbType.NVarChar, 1024);
        pEs.Direction = ParameterDirection.Output;
        SqlParameter p1 = cmd.Parameters.Add("@o_UserId", SqlDbType.Int);
        p1.Direction = ParameterDirection.Output;

        SqlParameter p2 = cmd.Parameters.Add("@o_Timeout", SqlDbType.Int);
        p2.Direction = ParameterDirection.Output;

        // Execute Command
        ExecuteSelect(cmd);

        Guid newSessionId = new Guid();
        int errno;

        // A nonzero error code from the procedure takes precedence, so the new session id is not
        // read at all. If the procedure gives no error string, a generic message is used.
        if ((e != null) && e.Value != DBNull.Value && int.TryParse(e.Value.ToString(), out errno) && errno != 0)
        {
          if ((pEs != null) && (pEs.Value != DBNull.Value))
          {
            errorString = pEs.Value.ToString();
          }
          else
          {
            errorString = "Error in renewing token. Please check webserver logs for more details.";
          }

          errorCode = errno;
        }
        else
        {
          // On success the new session id must parse as a Guid, and a username must come back.
          // Only then are timeout, userId and the returned session id filled in; otherwise the
          // result stays an empty string.
          if ((p != null) && (p.Value != DBNull.Value) && (Guid.TryParse(p.Value.ToString(), out newSessionId)))
          {
            username = string.Empty;

            if ((u != null) && (u.Value != DBNull.Value))
            {
              username = u.Value.ToString();
              timeout = int.Parse(p2.Value.ToString());
              userId = int.Parse(p1.Value.ToString());
              sessionId = newSessionId.ToString();
            }
            else
            {
              // -1 marks the case where a session id came back but no username did.
              errorCode = -1;
              errorString = "Invalid username found while renewing session";
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Write(Severity.Error, ex);
        // On an exception errorCode stays 0, so errorString and the empty return value are what
        // signal the failure.
        errorString = ex.Message;
      }

      return sessionId;
    }


  }

  #endregion //Method helpers to allow CvWebService to do SP execution

}
