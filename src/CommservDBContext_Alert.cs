/*
 * Gives the web server its alert operations against the database behind this context. Most methods
 * build a SqlCommand for a stored procedure, bind caller, alert and locale ids, and hand it to the
 * shared ExecuteScalar or ExecuteStoredProcedure helpers of this partial class. The subscription
 * and entity-list methods instead send an XML-encoded request and decode an XML output parameter,
 * falling back to an empty response object. GetDefaultAlertTemplate runs each returned message
 * through FormatMessage, which expands layout markers and keeps or drops conditional blocks
 * according to the selected criteria. A few methods run inline SQL against the preference, client
 * and notification-rule tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using XmlManagedMsg;
using System.Linq;
using CVGuiMsg;
using System.Text.RegularExpressions;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        /// <summary>
        /// Serializes the request to XML, runs APPGetSubscriptionbasedAlerts and decodes the
        /// procedure's out_Xml parameter into the response. An empty or NULL output yields a new,
        /// empty response object rather than null.
        /// </summary>
        public CVGuiMsg.GetSubscriptionbasedAlertsResp GetSubscriptionbasedAlerts(CVGuiMsg.GetSubscriptionbasedAlertsReq request)
        {
            string inputXml = XMLEncoder.encode(request); //get string of request object
            SqlCommand commandNew = new SqlCommand("APPGetSubscriptionbasedAlerts");
            commandNew.CommandType = CommandType.StoredProcedure;
            commandNew.Parameters.Add(new SqlParameter() { ParameterName = "in_Xml", Value = inputXml });
            // Declared as an Xml output so the procedure can return the whole response document in
            // one value; the initial empty Value is only a placeholder that is replaced after
            // execution.
            SqlParameter outputXmlpara = new SqlParameter() { ParameterName = "out_Xml", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            commandNew.Parameters.Add(outputXmlpara);
            ExecuteStoredProcedure(commandNew, 0, 0);
            // A NULL output comes back as DBNull, whose ToString is an empty string, so the check
            // below covers both NULL and empty XML.
            string strOutputXml = outputXmlpara.Value.ToString();
            if (string.IsNullOrEmpty(strOutputXml))
            {
                CVGuiMsg.GetSubscriptionbasedAlertsResp cgaResp = new CVGuiMsg.GetSubscriptionbasedAlertsResp();
                return cgaResp;
            }
            // ReadXml is given a fresh instance to fill; the as-cast gives null if the decoder
            // hands back an object of some other type.
            return XMLDecoder.ReadXml(outputXmlpara.Value.ToString(), new CVGuiMsg.GetSubscriptionbasedAlertsResp()) as CVGuiMsg.GetSubscriptionbasedAlertsResp;
        }
        /// <summary>
        /// Same round trip as GetSubscriptionbasedAlerts, but through APPSetSubscriptionbasedAlerts
        /// and with the Set response type. It keeps the same empty-response fallback, so callers
        /// get an object either way.
        /// </summary>
        public CVGuiMsg.SetSubscriptionbasedAlertsResp SetSubscriptionbasedAlerts(CVGuiMsg.SetSubscriptionbasedAlertsReq request)
        {
            string inputXml = XMLEncoder.encode(request); //get string of request object
            SqlCommand commandNew = new SqlCommand("APPSetSubscriptionbasedAlerts");
            commandNew.CommandType = CommandType.StoredProcedure;
            commandNew.Parameters.Add(new SqlParameter() { ParameterName = "in_Xml", Value = inputXml });
            SqlParameter outputXmlpara = new SqlParameter() { ParameterName = "out_Xml", Value = string.Empty, Direction = ParameterDirection.Output, SqlDbType = SqlDbType.Xml };
            commandNew.Parameters.Add(outputXmlpara);
            ExecuteStoredProcedure(commandNew, 0, 0);
            string strOutputXml = outputXmlpara.Value.ToString();
            if (string.IsNullOrEmpty(strOutputXml))
            {
                CVGuiMsg.SetSubscriptionbasedAlertsResp cgaResp = new CVGuiMsg.SetSubscriptionbasedAlertsResp();

                return cgaResp;
            }
            return XMLDecoder.ReadXml(outputXmlpara.Value.ToString(), new CVGuiMsg.SetSubscriptionbasedAlertsResp()) as CVGuiMsg.SetSubscriptionbasedAlertsResp;
        }

        /// <summary>
        /// Unlike the subscription methods, the result comes straight from ExecuteScalar, typed as
        /// the advanced-detail response, with no XML output parameter to read.
        /// </summary>
        public CVGuiMsg.AlertRuleAdvancedDetailResp RetrieveAlertRuleDetail(int userId, ulong alertId, int localeId)
        {
            SqlCommand commandNew = new SqlCommand("br_ntGetAlertRuleDetail");
            commandNew.CommandType = CommandType.StoredProcedure;
            commandNew.Parameters.Add(new SqlParameter("@callerID", (int)userId));
            // alertId arrives as ulong but is bound as an int, so the procedure only ever receives
            // values in the int range.
            commandNew.Parameters.Add(new SqlParameter("@alertId", (int)alertId));
            commandNew.Parameters.Add(new SqlParameter("@localeId", localeId));

            return ExecuteScalar<CVGuiMsg.AlertRuleAdvancedDetailResp>(commandNew);
        }

        public CVGuiMsg.AlertDetailResp GetAlertDetail(int userId, int alertId, int localeId)
        {
            SqlCommand adCmd = new SqlCommand("br_NTAlertDetail");
            adCmd.CommandType = CommandType.StoredProcedure;
            adCmd.Parameters.AddWithValue("@callerId", userId);
            adCmd.Parameters.AddWithValue("@notifID", alertId);
            adCmd.Parameters.AddWithValue("@localeId", localeId);
            return ExecuteScalar<CVGuiMsg.AlertDetailResp>(adCmd);
        }

        /// <summary>
        /// Enable Alerts
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="alertId"></param>
        /// <returns></returns>
        public CVGuiMsg.GenericResp EnableAlert(int userId, int alertId, int localeId)
        {
            // EnableAlert and DisableAlert share br_ntPerformAlertOp and differ only in opId,
            // which is 0 here for enable and 1 in DisableAlert.
            SqlCommand comm = new SqlCommand("br_ntPerformAlertOp");
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("callerID", userId);
            comm.Parameters.AddWithValue("alertId", alertId);
            comm.Parameters.AddWithValue("locale", localeId);
            comm.Parameters.AddWithValue("opId", 0);
            return ExecuteScalar<CVGuiMsg.GenericResp>(comm);
        }

        /// <summary>
        /// Disable the alert
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="alertId"></param>
        /// <returns></returns>
        public CVGuiMsg.GenericResp DisableAlert(int userId, int alertId, int localeId)
        {
            SqlCommand comm = new SqlCommand("br_ntPerformAlertOp");
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("callerID", userId);
            comm.Parameters.AddWithValue("alertId", alertId);
            comm.Parameters.AddWithValue("locale", localeId);
            comm.Parameters.AddWithValue("opId", 1); // op for disable alert is 1
            return ExecuteScalar<CVGuiMsg.GenericResp>(comm);
        }

        /// <summary>
        /// Delete the alert
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="alertId"></param>
        /// <returns></returns>
        public CVGuiMsg.GenericResp DeleteAlert(int userId, int alertId, int localeId)
        {
            // Deletion uses its own procedure rather than an opId of br_ntPerformAlertOp, but
            // takes the same caller, alert and locale arguments and returns the same GenericResp
            // type.
            SqlCommand comm = new SqlCommand(Convert.ToString("br_NTAlertDelete"));
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@callerID", userId);
            comm.Parameters.AddWithValue("@alertId", alertId);
            comm.Parameters.AddWithValue("@locale", localeId);
            return ExecuteScalar<CVGuiMsg.GenericResp>(comm);
        }

        #region Alert Feed Section

        public AppMsg.AlertLiveFeed GetAlertFeedDetails(int liveFeedId)
        {
            SqlCommand comm = new SqlCommand("br_NTGetLiveFeedAlertDescription");
            comm.CommandType = CommandType.StoredProcedure;
            AppMsg.LiveFeedDescriptionRequest inputXmlObj = new AppMsg.LiveFeedDescriptionRequest();
            inputXmlObj.liveFeedId = (ulong)liveFeedId;
            string inputXml = XMLEncoder.encode(inputXmlObj);
            comm.Parameters.AddWithValue("@inputXML", inputXml);

            return ExecuteScalar<AppMsg.AlertLiveFeed>(comm);
        }


        #endregion Alert Feed Section

        #region Alert RuleBased Section


        /// <summary>
        /// Fetches the list of alert associated
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="genericEntity"></param>
        /// <returns></returns>
        public CVGuiMsg.AlertListResp GetAlertListForEntity(int userId, CvEntitiesMsg.GenericEntity genericEntity)
        {
            CVGuiMsg.AlertListResp outputXmlObj = new CVGuiMsg.AlertListResp(); //create default output XML object
            SqlCommand comm = new SqlCommand("NTGetNotifRuleForEntity");
            comm.CommandType = CommandType.StoredProcedure;
            string inputXml = "";
            inputXml = XMLEncoder.encode(genericEntity);
            comm.Parameters.AddWithValue("userId", userId);
            // xmlText is InputOutput: it carries the encoded entity into NTGetNotifRuleForEntity
            // and brings the reply back in the same parameter, so the value read afterwards is
            // whatever the procedure left in it.
            SqlParameter outputXml = new SqlParameter() { ParameterName = "xmlText", Direction = ParameterDirection.InputOutput, Value = inputXml, SqlDbType = SqlDbType.Xml };
            comm.Parameters.Add(outputXml);
            ExecuteStoredProcedure(comm);
            // An empty or NULL reply gives a new AlertListResp, so callers receive an object
            // rather than null.
            if (String.IsNullOrEmpty(outputXml.Value.ToString()))
            {
                //return default output XML object instead of null
                return new CVGuiMsg.AlertListResp();
            }
            else
            {
                // Return the decoded output XML object
                return XMLDecoder.ReadXml(outputXml.Value.ToString(), new CVGuiMsg.AlertListResp()) as CVGuiMsg.AlertListResp;
            }
        }

        /// <summary>
        /// Reads the user's stored preference XML and, for each listed attribute whose value parses
        /// as a positive integer, sets the matching entry in userSetting to true; returns true if
        /// at least one did. Entries are only ever set to true here, never cleared, and any
        /// exception is logged and yields false even if some entries were already set.
        /// </summary>
        public bool CheckUserPreferenceForHiddenClients(int userId, Dictionary<string, bool> userSetting)
        {
            string methodName = "CheckUserPreferenceForHiddenClients";
            // Keys are XPath expressions selecting attributes on the root
            // userprefs_UserPreferences element; values are the setting names written into
            // userSetting.
            Dictionary<string, string> prefDictionary = new Dictionary<string, string>();
            bool returnValue = false;

            //store the preferences that user needs to be checked
            prefDictionary.Add("userprefs_UserPreferences/@showVirtualServerDiscoveredClients", "showVirtualServerDiscoveredClients");
            prefDictionary.Add("userprefs_UserPreferences/@showAddInClients", "showAddInClients");
            prefDictionary.Add("userprefs_UserPreferences/@showEDCDiscoveredClients", "showEDCDiscoveredClients");
            prefDictionary.Add("userprefs_UserPreferences/@showMiniSRMClients", "showMiniSRMClients");
            prefDictionary.Add("userprefs_UserPreferences/@showFileShareArchiverClients", "showFileShareArchiverClients");
            prefDictionary.Add("userprefs_UserPreferences/@showUnlicensedWithSoftware", "showUnlicensedWithSoftware");
            prefDictionary.Add("userprefs_UserPreferences/@showUnlicensedWithoutSoftware", "showUnlicensedWithoutSoftware");
            prefDictionary.Add("userprefs_UserPreferences/@showCaseManagerClients", "showCaseManagerClients");
            try
            {
                StringBuilder _sbControllQuery = new StringBuilder();
                // Reads one row of UMUserPrefs for the user; its value column holds the preference
                // XML that is parsed below.
                _sbControllQuery.Append(string.Format("select top 1 value from UMUserPrefs where userId={0}", userId));
                string querredPrefs = ExecuteScalar<String>(_sbControllQuery.ToString()).ToString();
                // With no stored preferences the method logs and returns false without touching
                // userSetting.
                if (querredPrefs == null || querredPrefs.Length == 0)
                {
                    Logger.Write(Severity.Flow, string.Format("No user preference for userId [{0}] ", userId), methodName);
                    return false;
                }
                XmlDocument docPref = new XmlDocument();
                Logger.Write(Severity.Flow, string.Format("Loading user preference for userId [{0}] ", userId), methodName);

                // LoadXml throws on malformed XML; the catch below turns that into a logged false.
                docPref.LoadXml(querredPrefs);
                foreach (String key in prefDictionary.Keys)
                {
                    XmlNode node = docPref.SelectSingleNode(key);
                    if (node != null && node.Value != null)
                    {
                        int nodeValue = 0;
                        // Only positive integers count as enabled: "1" or "2" mark the setting,
                        // while "0", "-1" or "yes" leave userSetting as it was.
                        if (int.TryParse(node.Value, out nodeValue) && nodeValue > 0)
                        {

                            // Adding a false entry first keeps the key present before the
                            // assignment; either way the setting ends up true.
                            if (!userSetting.ContainsKey(prefDictionary[key]))
                            {
                                userSetting.Add(prefDictionary[key], false);
                            }
                            userSetting[prefDictionary[key]] = true;
                            returnValue = true;
                        }
                    }
                }

            }
            catch (Exception excp)
            {
                Logger.Write(Severity.Error, excp, methodName);
                returnValue = false;
            }

            return returnValue;

        }

        /// <summary>
        /// Returns the specialClientFlags value of the App_client row with this id, as read by
        /// ExecuteScalar&lt;int&gt;.
        /// </summary>
        public int GetClientSpecialFlags(int clientId)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("select specialClientFlags from App_client where Id={0}", clientId));
            int flag = ExecuteScalar<int>(sb.ToString());

            return flag;
        }

        #endregion Alert RuleBased Section


        #region Alert Notification Configuration
        public CVGuiMsg.AlertStaticInfoResp GetAlertStaticInfo(Int32 userId, Int32 localeId, int categoryId, int alertTypeId)
        {
            // Passes user, locale, category and alert type straight to br_NTAlertStaticInfo and
            // returns its typed result.
            SqlCommand ndCmd = new SqlCommand("br_NTAlertStaticInfo");
            ndCmd.CommandType = CommandType.StoredProcedure;
            ndCmd.Parameters.AddWithValue("userID", userId);
            ndCmd.Parameters.AddWithValue("localeId", localeId);
            ndCmd.Parameters.AddWithValue("inpCategoryId", categoryId);
            ndCmd.Parameters.AddWithValue("inpAlertTypeId", alertTypeId);
            return ExecuteScalar<CVGuiMsg.AlertStaticInfoResp>(ndCmd);
        }

        public CVGuiMsg.AlertMsgsForLocaleResp GetDefaultAlertTemplate(Int32 alertTypeId, UInt32 localeId, int queryId, List<int> criteriaList)
        {
            // Builds an AlertMsgsForLocaleReq carrying alert type, locale, query id and the
            // selected criteria, sends it as xmlInput alongside the same ids as scalar parameters,
            // then post-processes every returned template with FormatMessage.
            SqlCommand commandNew = new SqlCommand("Br_NTMsgTemplatesForAlert");
            commandNew.CommandType = CommandType.StoredProcedure;

            CVGuiMsg.AlertMsgsForLocaleReq inputXmlObj = new CVGuiMsg.AlertMsgsForLocaleReq();
            inputXmlObj.alertTypeId = (System.Int32)alertTypeId;
            inputXmlObj.locale = new CVGuiMsg.Locale();
            inputXmlObj.locale.localeID = localeId;
            inputXmlObj.queryId = queryId;
            inputXmlObj.alertCriteria = criteriaList;

            string inputXml = XmlManagedMsg.XMLEncoder.encode(inputXmlObj);

            commandNew.Parameters.AddWithValue("alertTypeId", alertTypeId);
            // The unsigned locale id is bound as an int.
            commandNew.Parameters.AddWithValue("localeId", (int)localeId);
            commandNew.Parameters.AddWithValue("queryId", queryId);
            commandNew.Parameters.AddWithValue("xmlInput", inputXml);
            var retVal = ExecuteScalar<CVGuiMsg.AlertMsgsForLocaleResp>(commandNew);
            // retVal is used without a null check, so this relies on ExecuteScalar returning an
            // object; only its msgs list may be absent.
            if (retVal.msgs != null)
            {
                retVal.msgs.ForEach(x =>
                {
                    // Plain and HTML bodies are formatted separately because markers expand
                    // differently, MsgNewLine_ becoming a newline in one and <br> in the other.
                    // FormatMessage sorts criteriaList in place, so the caller's list comes back
                    // sorted.
                    x.notifMessage = FormatMessage(x.notifMessage, false, criteriaList);
                    x.notifMessageHtml = FormatMessage(x.notifMessageHtml, true, criteriaList);
                });
            }
            return retVal;
        }

        /// <summary>
        /// Enable the notification types - email,report SNMP ,eventviewer
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="alertId"></param>
        /// <param name="notifType"></param>
        /// <param name="localeId"></param>
        /// <returns></returns>
        public CVGuiMsg.GenericResp EnableNotificationTypeForAlert(int userId, int alertId, int notifType, int localeId)
        {
            CVGuiMsg.GenericResp response = new CVGuiMsg.GenericResp();
            SqlCommand commandNew = new SqlCommand("br_ntEnableDisableNotificationTypeForNTRule");
            commandNew.CommandType = CommandType.StoredProcedure;
            //Input Params
            commandNew.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            // Enable and disable share one procedure; @i_userAction picks the direction from
            // SNMPNotificationType, and notifType names which notification channel of the rule is
            // switched.
            commandNew.Parameters.Add(new SqlParameter("@i_userAction", SqlDbType.Int) { Value = (int)SNMPNotificationType.Enable_NotificationType, Direction = ParameterDirection.Input });
            commandNew.Parameters.Add(new SqlParameter("@i_ntRuleId", SqlDbType.Int) { Value = alertId, Direction = ParameterDirection.Input });
            commandNew.Parameters.Add(new SqlParameter("@i_notifType", SqlDbType.Int) { Value = notifType, Direction = ParameterDirection.Input });
            commandNew.Parameters.Add(new SqlParameter("@locale", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });

            return ExecuteScalar<CVGuiMsg.GenericResp>(commandNew);
        }

        /// <summary>
        /// Disable the notification types - email,report SNMP ,eventviewer
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="alertId"></param>
        /// <param name="notifType"></param>
        /// <param name="localeId"></param>
        /// <returns></returns>
        public CVGuiMsg.GenericResp DisableNotificationTypeForAlert(int userId, int alertId, int notifType, int localeId)
        {
            CVGuiMsg.GenericResp response = new CVGuiMsg.GenericResp();
            SqlCommand commandNew = new SqlCommand("br_ntEnableDisableNotificationTypeForNTRule");
            commandNew.CommandType = CommandType.StoredProcedure;
            //Input Params
            commandNew.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            // Identical to the enable call except for the Disable_NotificationType action value.
            commandNew.Parameters.Add(new SqlParameter("@i_userAction", SqlDbType.Int) { Value = (int)SNMPNotificationType.Disable_NotificationType, Direction = ParameterDirection.Input });
            commandNew.Parameters.Add(new SqlParameter("@i_ntRuleId", SqlDbType.Int) { Value = alertId, Direction = ParameterDirection.Input });
            commandNew.Parameters.Add(new SqlParameter("@i_notifType", SqlDbType.Int) { Value = notifType, Direction = ParameterDirection.Input });
            commandNew.Parameters.Add(new SqlParameter("@locale", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });

            return ExecuteScalar<CVGuiMsg.GenericResp>(commandNew);
        }

        /// <summary>
        /// Function to remove extra blank spaces in a string based on a pattern and replace String
        /// </summary>
        /// <param name="inputString">InputString in which the extra spaces needs to be removed</param>
        /// <param name="patternStr">Pattern occurence in which the extra spaces needs to be removed</param>
        /// <param name="replaceStr">string to be replaced with occurence in which the extra spaces needs to be removed</param>
        /// <returns></returns>
        public static String RemoveDuplicateWhitespace(string inputString, string patternStr, string replaceStr)
        {
            // A new Regex is built from patternStr on every call and every match is replaced;
            // nothing here is specific to whitespace, the pattern alone decides what is removed.
            Regex regex = new Regex(patternStr);
            return regex.Replace(inputString, replaceStr);
        }

        /// <remarks>
        /// This will conver html messages 
        /// </remarks>
        internal static string FormatMessage(string formatMessage, bool isHtml, List<int> criteriaSelected)
        {
            // Expands layout markers, then resolves conditional blocks written as <MsgTokSep ids
            // body MsgTokSep>, and finally tidies HTML list items or a JSON tail. Null input is
            // returned unchanged.
            if (formatMessage == null) return formatMessage;

            List<ReplaceStringStruct> replaceList = new List<ReplaceStringStruct>();
            // Markers are replaced in list order: MsgNewLine_ becomes <br> for HTML or a newline
            // for text, MsgTab_ vanishes in HTML or becomes a tab, and MsgHrzSep becomes the row
            // of equal signs also kept in horizontalRule.
            replaceList.Add(new ReplaceStringStruct
            {
                sourceString = "MsgNewLine_",
                replaceString = (isHtml ? @"<br>" : "\n"),
            });
            replaceList.Add(new ReplaceStringStruct
            {
                sourceString = "MsgTab_",
                replaceString = (isHtml ? @"" : "\t"),
            });
            replaceList.Add(new ReplaceStringStruct
            {
                sourceString = "MsgHrzSep",
                replaceString = @"==============================================================================================================",
            });
            var horizontalRule = "==============================================================================================================";

            var isJson = false;
            // A message counts as JSON when its trimmed text starts with { and ends with }; JSON
            // keeps the literal angle-bracket markers even in HTML mode and gets the tail cleanup
            // at the end instead of the list cleanup.
            if (formatMessage.Trim().StartsWith('{') && formatMessage.Trim().EndsWith('}'))
            {
                isJson = true;
            }

            foreach (var replaceEntry in replaceList)
            {
                formatMessage = formatMessage.Replace(replaceEntry.sourceString, replaceEntry.replaceString);
            }

            // Sorts the caller's list in place; the lookups below use Contains.
            criteriaSelected.Sort();

            var openToken = "<MsgTokSep";
            // HTML templates that are not JSON carry the block markers HTML-escaped, so the search
            // strings switch to their &lt; and &gt; forms.
            if (isHtml && !isJson)
                openToken = "&lt;MsgTokSep";
            var closeToken = "MsgTokSep>";
            if (isHtml && !isJson)
                closeToken = "MsgTokSep&gt;";
            // Only the closing token's length is needed, to skip past it when splicing the text
            // back together.
            var tokenLength = closeToken.Length;
            while (true)
            {
                // Each pass handles the first remaining block and removes its opening marker, so
                // the loop ends; it also stops early, leaving the rest of the text as is, when a
                // space or the closing token cannot be found.
                var start = formatMessage.IndexOf(openToken);
                if (start < 0)
                    break;
                var messageStart = formatMessage.IndexOf(' ', start + 1);
                if (messageStart < 0)
                    break;
                var messageEnd = formatMessage.IndexOf(' ', messageStart + 1);
                if (messageEnd < 0)
                    break;
                // The criteria list is the text between the first two spaces after the marker.
                // Example: in A<MsgTokSep 3,5 text MsgTokSep>B, start is 1, messageStart 11 and
                // messageEnd 15, giving "3" and "5 "; the trailing space still parses as 5.
                var tokenCriteria = formatMessage.Substring(messageStart + 1, messageEnd - messageStart).Split(',');
                
                // The search starts at messageStart, so the first close token after the criteria
                // list ends the block; in the example end is 21 and end + tokenLength is 31, the
                // position of B.
                var end = formatMessage.IndexOf(closeToken, messageStart);
                if (end < 0)
                    break;
                var shouldRemove = false;
                foreach(var strCriteriaId in tokenCriteria)
                {
                    int criteriaId;
                    // One matching id is enough: with criteriaSelected [5] the example block
                    // matches, with [7] it does not.
                    if (int.TryParse(strCriteriaId, out criteriaId) && criteriaSelected.Contains(criteriaId))
                    {
                        shouldRemove = true;
                        break;
                    }
                }

                // When shouldRemove is false the whole block goes, turning the example into AB;
                // when true only the markers and criteria list go and the body from messageEnd to
                // end stays, giving A text B.
                if (!shouldRemove)
                    formatMessage = formatMessage.Substring(0, start) + formatMessage.Substring(end + tokenLength);
                else
                    formatMessage = formatMessage.Substring(0, start) + formatMessage.Substring(messageEnd, end - messageEnd) + formatMessage.Substring(end + tokenLength);
            }

            if (isHtml && !isJson)
            {
                // Blocks dropped above can leave list items holding only whitespace; those are
                // deleted first.
                var regexAlwaysEmptyList = "<li>\\s*</li>";
                formatMessage = RemoveDuplicateWhitespace(formatMessage, regexAlwaysEmptyList, "");

                // Items holding only equal signs, the expanded MsgHrzSep, are then replaced by the
                // bare rule, so <li> ==== </li> becomes the row of equal signs without list
                // markup.
                var regexSeparator = "<li>" //starting
                                 + "\\s*"//can be zero or more empty spaces
                                            + @"\=*" //could be separator line, which is made of equal signs
                                 + "\\s*"
                                 + "</li>"; //Closing of the same li tag
                formatMessage = RemoveDuplicateWhitespace(formatMessage, regexSeparator, horizontalRule);
            }

            // Removed blocks can leave a trailing comma before the closing brace. Trimming the
            // tail around the outer closing brace and appending one '}' keeps the JSON closed;
            // braces that were nested at the very end are kept.
            char[] charsToTrim = { ',', ' ', '\n', '\r', '\t' };
            // Example: {"a":1, } has nothing to trim at first, loses its last brace to become
            // {"a":1, , trims to {"a":1 and gets } back, giving {"a":1}.
            if (isJson)
            {
                formatMessage = formatMessage.TrimEnd(charsToTrim);
                if (formatMessage.EndsWith('}'))
                    formatMessage = formatMessage.Substring(0, formatMessage.Length - 1);
                formatMessage = formatMessage.TrimEnd(charsToTrim) + "}";
            }

            return formatMessage;
        }

        /// <summary>
        /// Passes the user and locale to NTUpdateAlertMessageForLocale and returns its typed
        /// result.
        /// </summary>
        public ApiMsg.GenericResp UpdateLocaleForAlerts(int userId, int localeId)
        {
            ApiMsg.GenericResp response = new ApiMsg.GenericResp();
            SqlCommand commandNew = new SqlCommand("NTUpdateAlertMessageForLocale");
            commandNew.CommandType = CommandType.StoredProcedure;
            //Input Params
            commandNew.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            commandNew.Parameters.Add(new SqlParameter("@localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });

            return ExecuteScalar<ApiMsg.GenericResp>(commandNew);
        }

        /// <summary>
        /// Prepares a rule for immediate jobs in three ordered statements: store the entity tree,
        /// add missing selection criteria, then attach a token-rule property when criterion 14 is
        /// selected. The order matters because the last check can be satisfied by a row the second
        /// statement just inserted.
        /// </summary>
        public void UpdateAlertForImmediateJobs(int alertId, int alertType, CVGuiMsg.CommCellTreeNode commCellTreeNode)
        {
            // The entity tree is XML-encoded and bound as @xmlEntityList; OR-ing status with 4
            // sets that bit without clearing others, and only revision 1 of the rule is changed.
            ExecuteCommand(String.Format(@"UPDATE NTNotificationRule SET XmlEntityList = @xmlEntityList, status = status | 4 WHERE ID = {0} AND revision=1 ", alertId), ("@xmlEntityList", (object)XmlManagedMsg.XMLEncoder.encode(commCellTreeNode)));
            // Each candidate pairs a listed criterion of this alert type with settings copied from
            // the rule's existing NTSelCriteria rows, so a rule with no criteria rows gets
            // nothing; EXCEPT drops rows already present, so rerunning adds no duplicates.
            ExecuteCommand(String.Format(@"INSERT NTSelCriteria(availCriteriaid, esclationLevel, ruleId, reportingOptions, delayTimeSeconds, persistTimeSeconds) 
                SELECT criteriaId, NTSelCriteria.esclationLevel, NTSelCriteria.ruleId, NTSelCriteria.reportingOptions, NTSelCriteria.delayTimeSeconds, NTSelCriteria.persistTimeSeconds
                FROM NTAvailCriteria (NOLOCK), NTSelCriteria (NOLOCK) WHERE alertTypeId = {0} And CriteriaID IN (3,4,46,57,76,14) AND NTSelCriteria.ruleId = {1}
                EXCEPT
                SELECT availCriteriaid, esclationLevel, ruleId, reportingOptions, delayTimeSeconds, persistTimeSeconds
                FROM NTSelCriteria (NOLOCK) WHERE ruleId = {1}", alertType, alertId));

            // For ImmediateJobs add critera COMMSERV_DB_FAILED_MSG for Alert Message
            ExecuteCommand(String.Format(@"IF EXISTS(SELECT 1  FROM NTSelCriteria WHERE ruleId = {0} AND availCriteriaid = 14)
                BEGIN
                    INSERT INTO NTnotificationProp(componentNameId, attrName, attrType, attrVal, created, modified)
                    SELECT {0},'Alert Token Rule Xml',1,'<?xml version=''1.0'' encoding=''UTF-8''?><CVGui_AlertTokenRuleGroup groupOperator=""1""><rules groupOperator=""0""><rules groupOperator=""2""><alertTokenRule tokenMessage=""STATUS"" tokenId=""1241514007"" tokenType=""1"" tokenFormat=""1"" value=""killed"" tokenOperator=""2"" /></rules><rules groupOperator=""2""><alertTokenRule tokenMessage=""DETECTED CRITERIA"" tokenId=""1241513998"" tokenType=""1"" tokenFormat=""1"" value=""1241514104"" tokenOperator=""0"" /></rules></rules><rules groupOperator=""0""><rules groupOperator=""2""><alertTokenRule tokenMessage=""DETECTED CRITERIA"" tokenId=""1241513998"" tokenType=""1"" tokenFormat=""0"" value=""1241514104"" tokenOperator=""1"" /></rules></rules></CVGui_AlertTokenRuleGroup>',dbo.getunixtime(getutcdate()),0
                END", alertId));
        }
        #endregion Alert Notification Configuration
    }
}
