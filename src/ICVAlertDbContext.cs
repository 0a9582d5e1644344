/*
 * Declares alert data access for subscriptions, rule and alert details, enabling, disabling and
 * deleting alerts and their notification types, default templates, locale updates, and client
 * flags. Many calls take both a user id and a locale id and return a CVGuiMsg response;
 * UpdateLocaleForAlerts returns an ApiMsg.GenericResp instead.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using CvEntitiesMsg;
using AppMsg;
using CVGuiMsg;


namespace GALLANIX.WebServer.Services
{
    public interface ICVAlertDbContext
    {
        CVGuiMsg.GetSubscriptionbasedAlertsResp GetSubscriptionbasedAlerts(CVGuiMsg.GetSubscriptionbasedAlertsReq req);
        CVGuiMsg.SetSubscriptionbasedAlertsResp SetSubscriptionbasedAlerts(CVGuiMsg.SetSubscriptionbasedAlertsReq req);
        /// <summary>
        /// Takes alertId as a ulong, unlike the int alertId of the other alert calls.
        /// </summary>
        CVGuiMsg.AlertRuleAdvancedDetailResp RetrieveAlertRuleDetail(int userId, ulong alertId, int localeId);
        CVGuiMsg.AlertDetailResp GetAlertDetail(int userId, int alertId, int localeId);
        CVGuiMsg.GenericResp EnableAlert(int userId, int alertId, int localeId);
        CVGuiMsg.GenericResp DisableAlert(int userId, int alertId, int localeId);
        CVGuiMsg.GenericResp DeleteAlert(int userId, int alertId, int localeId);
        AlertLiveFeed GetAlertFeedDetails(int liveFeedId);
        CVGuiMsg.AlertListResp GetAlertListForEntity(int userId, GenericEntity genericEntity);
        bool CheckUserPreferenceForHiddenClients(Int32 userId, Dictionary<String, bool> userSetting);
        int GetClientSpecialFlags(Int32 clientId);
        CVGuiMsg.AlertStaticInfoResp GetAlertStaticInfo(int userId, int localeId, int categoryId, int alertTypeId);
        /// <summary>
        /// Here localeId is a UInt32 and alertTypeId comes first, so the argument order differs
        /// from GetAlertStaticInfo.
        /// </summary>
        CVGuiMsg.AlertMsgsForLocaleResp GetDefaultAlertTemplate(Int32 alertTypeId, UInt32 localeId, Int32 queryId, List<int> criteriaList);
        CVGuiMsg.GenericResp EnableNotificationTypeForAlert(int userId, int alertId, int notifType, int localeId);
        CVGuiMsg.GenericResp DisableNotificationTypeForAlert(int userId, int alertId, int notifType, int localeId);
        ApiMsg.GenericResp UpdateLocaleForAlerts(int userId, int localeId);
        void UpdateAlertForImmediateJobs(int alertId, int alertType, CVGuiMsg.CommCellTreeNode commCellTreeNode);
    }
}
