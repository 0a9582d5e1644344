/*
 * Backs the REST API with CommServe database lookups and updates: client properties, versions,
 * licenses, users and capabilities, global parameters, short URLs and the global entity search.
 * Most bool methods report failure through a false return and hand results back through a ref
 * argument, which they leave as the caller passed it when the lookup fails. Typed responses come
 * back in one of two ways. Either the method declares an @o_xmlText output parameter and passes
 * the command to ExecuteScalar<T>, or it sends an encoded request through ExecuteSPWithXML and
 * replaces a null result with an empty response object. EntitySearchInsertAsync queues the insert
 * on the thread pool and returns at once, so its outcome reaches only the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// ICommServeRESTApiDBContext members: properties, users, global parameters, short URLs and
    /// the global entity search.
    /// </summary>
    public partial class CommservDBContext
    {
        #region properties, versions and licenses

        /// <summary>
        /// Reads the current (modified = 0) APP_ClientProp value of the client; propValue is left
        /// unchanged when the property is not set.
        /// </summary>
        public bool GetPropertyValue(int clientId, string propName, ref string propValue)
        {
            // When the property is absent, propValue keeps whatever the caller put in it, so a
            // caller can preload a default and still read a usable value after a false return.
            if (!GetClientProperty(clientId, propName, out string value))
            {
                Logger.Write(Severity.Verbose, $"property [{propName}] not set for client [{clientId}]");
                return false;
            }
            propValue = value;
            return true;
        }

        public bool GetOemId(ref int oemid)
        {
            try
            {
                // The assignment only happens if GetOEMId returns normally; if it throws, oemid
                // keeps the caller's value and the exception is logged and turned into false.
                oemid = GetOEMId();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                return false;
            }
        }

        /// <summary>
        /// Installed service pack versions of the CommServe client and the web server client.
        /// </summary>
        public AppMsg.GetVersionInfoResponse GetVersionInfo(int commcellClientId, int webServerClientId)
        {
            // Each version is filled only when its own lookup succeeds. A failed lookup leaves
            // that field at the response's default, so a response can carry the CommServe version
            // but not the web server version, or the reverse.
            var response = new AppMsg.GetVersionInfoResponse();
            if (GetSPVersionInfo(commcellClientId, out AppMsg.SPVersionInfo commcellVersion))
                response.commcellVersion = commcellVersion;
            if (GetSPVersionInfo(webServerClientId, out AppMsg.SPVersionInfo webServerVersion))
                response.webServerVersion = webServerVersion;
            return response;
        }

        /// <summary>
        /// The documentation URL configured on the CommServe (returned by TFA_GetEmailSettings).
        /// </summary>
        public bool GetDocLink(ref string docLink)
        {
            // The procedure returns every email setting, but only the documentation URL and the
            // error outputs are used; the rest are discarded.
            TFA_GetEmailSettings(out _, out _, out _, out _, out _, out _, out _, out string docURL,
                out _, out _, out _, out string errorString, out int errorCode);
            // An empty URL with error code 0 still counts as unavailable, so success needs both a
            // zero code and a non-empty URL.
            if (errorCode != 0 || string.IsNullOrEmpty(docURL))
            {
                Logger.Write(Severity.Warning, $"documentation link not available. error [{errorCode}] [{errorString}]");
                return false;
            }
            docLink = docURL;
            return true;
        }

        public DM2ContentIndexingMsg.ApplicationLicenseResponse GetApplicationLicenses(DM2ContentIndexingMsg.ApplicationLicenseRequest req)
        {
            return GetApplicationLicense(req);
        }

        /// <summary>
        /// The id of the client this web server runs on (registry value nCLIENTID). The
        /// 32-bit destination mapping is only logged: the code base keeps no mapping source for it.
        /// </summary>
        public bool GetDestinationClientID(ref int destclientId, bool consider32BitDestinationMapping = false)
        {
            // Zero stands for "not read": the helper's own result is not checked, only whether it
            // changed localClientId from its initial 0.
            uint localClientId = 0;
            GetLocalClientIdHelper(ref localClientId);
            if (localClientId == 0)
            {
                Logger.Write(Severity.Error, "unable to read the local client id");
                return false;
            }
            // The uint is cast without a range check, so in the default unchecked context a value
            // above int.MaxValue would come out negative.
            destclientId = (int)localClientId;
            // consider32BitDestinationMapping affects nothing but this log line; the returned id
            // is the local client id either way.
            Logger.Write(Severity.Verbose, $"destination client id [{destclientId}], 32-bit mapping requested [{consider32BitDestinationMapping}]");
            return true;
        }

        public AppMsg.GetComplianceSearchUrlsResp GetComplianceSearchUrls()
        {
            using var command = new SqlCommand("AppGetComplianceSearchUrls") { CommandType = CommandType.StoredProcedure };
            // The response comes back in this XML output parameter, which is initialised to an
            // empty string before execution.
            command.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            return ExecuteScalar<AppMsg.GetComplianceSearchUrlsResp>(command);
        }

        public AppMsg.OutlookAddinStoreDetailsResponse GetOutlookAddinStoreDetails(AppMsg.GetOutlookAddinStoreDetailsReq req)
        {
            // The null-coalescing fallback means this method hands back an empty response object
            // rather than null.
            return ExecuteSPWithXML<AppMsg.GetOutlookAddinStoreDetailsReq, AppMsg.OutlookAddinStoreDetailsResponse>("AppGetOutlookAddinStoreDetails", req)
                ?? new AppMsg.OutlookAddinStoreDetailsResponse();
        }

        /// <summary>
        /// Returns null when no live task has that name.
        /// </summary>
        public int? getTaskIdForCopySoftware(string taskName)
        {
            // If several undeleted tasks share the name, TOP 1 with ORDER BY taskId DESC picks the
            // newest; for example, tasks 12 and 40 both named X give 40. A null name is sent as
            // DBNull, and "taskName = NULL" matches no row under the default ANSI_NULLS setting.
            var dt = ExecuteSelect("SELECT TOP 1 taskId FROM TM_Task WITH(NOLOCK) WHERE taskName = @taskName AND deleted = 0 ORDER BY taskId DESC",
                ("@taskName", (object)taskName ?? DBNull.Value));
            // The null-conditionals make a null table, an empty table and a NULL taskId all fall
            // through to the null return.
            if (dt?.Rows?.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                return Convert.ToInt32(dt.Rows[0][0]);
            Logger.Write(Severity.Info, $"no task found with name [{taskName}]");
            return null;
        }

        /// <summary>
        /// Ids and names of the entities of one type visible to the user; whereClause is handed to
        /// the procedure as a value, never put into the statement.
        /// </summary>
        public AppMsg.EntityDetails GetNameIdEntity(int entityType, int userId, string whereClause = "")
        {
            using var command = new SqlCommand("AppGetNameIdEntity") { CommandType = CommandType.StoredProcedure };
            command.Parameters.Add(new SqlParameter("@i_entityType", SqlDbType.Int) { Value = entityType });
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId });
            // A null whereClause is sent as an empty string. The size -1 makes the parameter
            // nvarchar(max), so long clauses are not truncated.
            command.Parameters.Add(new SqlParameter("@i_whereClause", SqlDbType.NVarChar, -1) { Value = whereClause ?? string.Empty });
            command.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            return ExecuteScalar<AppMsg.EntityDetails>(command);
        }

        #endregion

        #region users and security

        public bool GetUserID(string userGuid, ref int userId)
        {
            // A blank guid returns false before any query runs and without logging.
            if (string.IsNullOrWhiteSpace(userGuid))
                return false;
            // Users whose login contains "Deleted" are excluded, so a deleted user's guid does not
            // resolve to an id.
            var dt = ExecuteSelect("SELECT id FROM UMUsers WITH(NOLOCK) WHERE userGuid = @userGuid AND login NOT LIKE '%Deleted%'", ("@userGuid", userGuid));
            // Exactly one match is required. Zero rows, or two rows sharing a guid, both give
            // false and leave userId unchanged.
            if (dt?.Rows?.Count != 1)
            {
                Logger.Write(Severity.Verbose, $"[{dt?.Rows?.Count ?? 0}] users found for guid [{userGuid}]");
                return false;
            }
            userId = Convert.ToInt32(dt.Rows[0][0]);
            return true;
        }

        public bool GetUserGuid(int userId, ref string userGuid)
        {
            // This calls the string-returning overload; null or empty from it means no user, and
            // userGuid is left unchanged.
            string guid = GetUserGuid(userId);
            if (string.IsNullOrEmpty(guid))
                return false;
            userGuid = guid;
            return true;
        }

        /// <summary>
        /// Capability mask of the user over every entity the user is associated with.
        /// </summary>
        public bool GetUserCapabilities(int userId, ref long userCaps)
        {
            // The level string picks the scope: "ALL" here covers every association, while
            // GetUserCapabilitiesAtCommcell passes "COMMCELL".
            return RestApiUserCapabilities(userId, "ALL", ref userCaps);
        }

        /// <summary>
        /// Capability mask of the user from its CommCell level associations only.
        /// </summary>
        public bool GetUserCapabilitiesAtCommcell(int userId, ref long userCaps)
        {
            return RestApiUserCapabilities(userId, "COMMCELL", ref userCaps);
        }

        private bool RestApiUserCapabilities(int userId, string level, ref long userCaps)
        {
            try
            {
                // If GetUserCapabilities throws, userCaps is never assigned, so the caller's value
                // survives the false return.
                userCaps = GetUserCapabilities(userId, level).value;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, $"failed to get [{level}] capabilities of user [{userId}]: {ex}");
                return false;
            }
        }

        /// <summary>
        /// 1 when the user may manage the schedule (an admin, or the owner or run user of the
        /// live task), 0 otherwise.
        /// </summary>
        public int CheckScheduleSecurity(int taskId, int userId, int reportId)
        {
            // Admins return 1 before the task is looked at, so they pass even for a deleted or
            // nonexistent task id.
            if (IsUserAdmin(userId))
                return 1;
            // Non-admins need the task to be live and to be either its owner or its run user; any
            // match gives a count above 0.
            int count = ExecuteScalar<int>("SELECT COUNT(1) FROM TM_Task WITH(NOLOCK) WHERE taskId = @taskId AND deleted = 0 AND (ownerId = @userId OR runUserId = @userId)",
                ("@taskId", taskId), ("@userId", userId));
            // reportId plays no part in the decision; it appears only in this log line.
            Logger.Write(Severity.Verbose, $"schedule [{taskId}] of report [{reportId}] for user [{userId}]: allowed [{count > 0}]");
            return count > 0 ? 1 : 0;
        }

        #endregion

        #region global parameters

        public string GetGlobalParamValue(string inName)
        {
            // When no parameter of that name comes back, FirstOrDefault yields null.
            return GetGlobalParams(new List<string> { inName }).Select(p => p.paramValue).FirstOrDefault();
        }

        /// <summary>
        /// Retires the current row of the parameter (modified = now) and adds the new value.
        /// </summary>
        public void SetGlobalParamValue(string inName, string value)
        {
            // The UPDATE must run before the INSERT; in the other order the new row, with modified
            // = 0, would be retired along with the old one. Both statements use one @nowTime, so
            // the retired row's modified equals the new row's created, which keeps the history
            // contiguous.
            const string query = @"DECLARE @nowTime INT = dbo.GetUnixTime(GETUTCDATE())
                                   UPDATE GXGlobalParam SET modified = @nowTime WHERE name = @name AND modified = 0
                                   INSERT INTO GXGlobalParam (name, value, created, modified) VALUES (@name, @value, @nowTime, 0)";
            // A null value is stored as an empty string rather than NULL.
            ExecuteCommand(query, ("@name", inName), ("@value", (object)value ?? string.Empty));
            Logger.Write(Severity.Info, $"global parameter [{inName}] set to [{value}]");
        }

        #endregion

        #region short URLs

        /// <summary>
        /// Resolves a short URL to its long URL (or looks one up from the other, as the procedure
        /// decides by flag); returns the procedure's error code.
        /// </summary>
        public int GetLongUrl(int userId, ref string shortUrl, ref string longUrl, int flag = 0)
        {
            using var command = new SqlCommand("AppGetLongUrl") { CommandType = CommandType.StoredProcedure };
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId });
            // Both URLs are sent as InputOutput, so whichever one the caller already knows goes in
            // and the procedure can fill the other; null is sent as DBNull.
            var ioShort = command.Parameters.Add(new SqlParameter("@io_shortUrl", SqlDbType.NVarChar, -1) { Value = (object)shortUrl ?? DBNull.Value, Direction = ParameterDirection.InputOutput });
            var ioLong = command.Parameters.Add(new SqlParameter("@io_longUrl", SqlDbType.NVarChar, -1) { Value = (object)longUrl ?? DBNull.Value, Direction = ParameterDirection.InputOutput });
            command.Parameters.Add(new SqlParameter("@i_flag", SqlDbType.Int) { Value = flag });
            var ret = command.Parameters.Add(new SqlParameter("@return", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });
            ExecuteStoredProcedure(command);
            // A DBNull output keeps the caller's original value instead of overwriting it with
            // null.
            shortUrl = ioShort.Value == DBNull.Value ? shortUrl : ioShort.Value.ToString();
            longUrl = ioLong.Value == DBNull.Value ? longUrl : ioLong.Value.ToString();
            // When the procedure supplies no return value, 0 is reported.
            return ret.Value == DBNull.Value ? 0 : Convert.ToInt32(ret.Value);
        }

        /// <summary>
        /// Creates (or finds) the short URL of url for the user; returns the procedure's error code.
        /// </summary>
        public int getShortUrl(string url, int userId, ref string shortUrl, AppMsg.UrlConvertionFlag flag = AppMsg.UrlConvertionFlag.None)
        {
            using var command = new SqlCommand("AppGetShortUrl") { CommandType = CommandType.StoredProcedure };
            command.Parameters.Add(new SqlParameter("@i_longUrl", SqlDbType.NVarChar, -1) { Value = (object)url ?? DBNull.Value });
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId });
            // The enum is sent as its underlying integer value.
            command.Parameters.Add(new SqlParameter("@i_flag", SqlDbType.Int) { Value = (int)flag });
            var oShort = command.Parameters.Add(new SqlParameter("@o_shortUrl", SqlDbType.NVarChar, -1) { Value = string.Empty, Direction = ParameterDirection.Output });
            var ret = command.Parameters.Add(new SqlParameter("@return", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });
            ExecuteStoredProcedure(command);
            // shortUrl is replaced only when the procedure produced a value; otherwise the
            // caller's value stays.
            if (oShort.Value != DBNull.Value)
                shortUrl = oShort.Value.ToString();
            return ret.Value == DBNull.Value ? 0 : Convert.ToInt32(ret.Value);
        }

        #endregion

        #region global entity search

        /// <summary>
        /// Multi-CommCell global search runs from a router CommCell, so it is enabled when this
        /// CommServe is configured as one.
        /// </summary>
        public bool CheckMultiCSGlobalSearchEnabled(ref bool res)
        {
            try
            {
                // Any exception from the router check yields false and leaves res as the caller
                // passed it.
                res = isConfiguredAsRouterCS();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex);
                return false;
            }
        }

        public string GetUserTimestampEntitySearch(int userId, string csGUID)
        {
            using var command = new SqlCommand("cvEntitySearchGetUserTimestamp") { CommandType = CommandType.StoredProcedure };
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId });
            // The CommCell guid is bounded to 128 characters; null is sent as DBNull.
            command.Parameters.Add(new SqlParameter("@i_csGuid", SqlDbType.NVarChar, 128) { Value = (object)csGUID ?? DBNull.Value });
            return ExecuteScalar<string>(command);
        }

        public AppMsg.GlobalEntitySearchGetMultiCommCellUserDetails getMultiCommcellUserMapping(int loggedInUserId)
        {
            using var command = new SqlCommand("cvEntitySearchGetMultiCommcellUserMapping") { CommandType = CommandType.StoredProcedure };
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = loggedInUserId });
            command.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            return ExecuteScalar<AppMsg.GlobalEntitySearchGetMultiCommCellUserDetails>(command);
        }

        public void updateStatusEntitySearch(int userId, int tstatus)
        {
            // The status is written for the user without any result being read back.
            ExecuteStoredProcedure("cvEntitySearchUpdateStatus", ("@i_userId", userId), ("@i_status", tstatus));
        }

        public AppMsg.GlobalEntitySearchResp EntitySearch(AppMsg.GlobalEntitySearchReq req)
        {
            return ExecuteSPWithXML<AppMsg.GlobalEntitySearchReq, AppMsg.GlobalEntitySearchResp>("cvEntitySearch", req)
                ?? new AppMsg.GlobalEntitySearchResp();
        }

        public AppMsg.GlobalEntitySearchResp EntityList(AppMsg.GlobalEntitySearchReq req)
        {
            return ExecuteSPWithXML<AppMsg.GlobalEntitySearchReq, AppMsg.GlobalEntitySearchResp>("cvEntityList", req)
                ?? new AppMsg.GlobalEntitySearchResp();
        }

        /// <summary>
        /// Runs the tag procedure the caller names with the encoded request.
        /// </summary>
        public AppMsg.EntityTagsResp EntityTag(string spName, AppMsg.EntityTagsReq req)
        {
            // The procedure to run is whatever name the caller passes, so this one method serves
            // several tag procedures that share the request and response types.
            return ExecuteSPWithXML<AppMsg.EntityTagsReq, AppMsg.EntityTagsResp>(spName, req)
                ?? new AppMsg.EntityTagsResp();
        }

        public void cvEntitySearchInsertSearchEntity(int userId, int entityType, int entityId = 0)
        {
            // entityId defaults to 0 when the caller gives only a user and entity type.
            ExecuteStoredProcedure("cvEntitySearchInsertSearchEntity", ("@i_userId", userId), ("@i_entityType", entityType), ("@i_entityId", entityId));
        }

        public void cvEntitySearchDeleteSearchEntity(int userId, int entityType, int entityId)
        {
            ExecuteStoredProcedure("cvEntitySearchDeleteSearchEntity", ("@i_userId", userId), ("@i_entityType", entityType), ("@i_entityId", entityId));
        }

        /// <summary>
        /// Stores the search entities of inpXML (all of the user's entities of entityType when
        /// inpXML is null) for the user.
        /// </summary>
        public AppMsg.GlobalEntitySearchInsertResp EntitySearchInsert(int uid, int entityType = 0, AppMsg.GlobalEntitySearchResp inpXML = null)
        {
            using var command = new SqlCommand("cvEntitySearchInsert") { CommandType = CommandType.StoredProcedure };
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = uid });
            command.Parameters.Add(new SqlParameter("@i_entityType", SqlDbType.Int) { Value = entityType });
            // A null inpXML goes to the procedure as DBNull; otherwise the response object is
            // encoded to XML and sent as the input.
            command.Parameters.Add(new SqlParameter("@i_xmlText", SqlDbType.Xml) { Value = inpXML == null ? DBNull.Value : XmlManagedMsg.XMLEncoder.encode(inpXML) });
            command.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output });
            return ExecuteScalar<AppMsg.GlobalEntitySearchInsertResp>(command);
        }

        public void EntitySearchInsertAsync(int uid, int entityType = 0, AppMsg.GlobalEntitySearchResp inpXML = null)
        {
            // The task is neither awaited nor returned. The catch inside keeps failures from going
            // unobserved, but the caller learns nothing of the insert's completion or its
            // response.
            Task.Run(() =>
            {
                try
                {
                    EntitySearchInsert(uid, entityType, inpXML);
                }
                catch (Exception ex)
                {
                    Logger.Write(Severity.Error, $"entity search insert failed for user [{uid}], entity type [{entityType}]: {ex}");
                }
            });
        }

        #endregion
    }
}
