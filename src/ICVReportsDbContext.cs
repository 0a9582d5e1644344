/*
 * Declares report-server database operations: profiles and profile paths, cloud user capabilities,
 * tiles, tags, SLA and search data sources, alarms, and entity permission checks. It also covers
 * metrics server detection, analytics web server and admin credential lookups, the store item
 * cache and customer user groups.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public interface ICVReportsDbContext
    {
        WebReportMsg.ProfileResp ManageProfileOps(WebReportMsg.ProfileReq request);
        WebReportMsg.CloudMetricsUserResp RptGetCommCellUserSecurity(int userId);
        /// <summary>
        /// Takes both folder responses together with the commcell group id and name; companyId
        /// defaults to 0 when omitted.
        /// </summary>
        void ManageProfilePath(AppMsg.FileResourceResponse FResourceSubFolderResp, AppMsg.FileResourceResponse FResourceCustomerFolderResp, int userId, int ccgroupId, string ccGroupName, int docShareFolderId, int companyId = 0);
        ProcessingInfoBase ManageAssociateCloudUserCapabilityOperation(WebReportMsg.CloudUserCapabilityOperationReq req);
        WebReportMsg.CheckCloudUserCapabilityResp CheckCloudUserCapability(WebReportMsg.CheckCloudUserCapabilityReq req);
        WebReportMsg.GetTilesResp GetTilesInfoFromCommServer(WebReportMsg.GetTilesReq req, Int32 userId, Int32 localeId);
        WebReportMsg.TagViewEditResp WebReportsTagOperations(WebReportMsg.TagViewEditReq req, string locale);
        /// <summary>
        /// Returns an int rather than a bool; clientName is optional.
        /// </summary>
        int IsMetricsReportingServer(int clientId, string clientName = "");
        CVGuiMsg.CVReportSearchMsgList ReportSearchDataSourceInfo(bool bneedFailureaswell);
        WebReportMsg.SLAReportResp WR_SLA_Wrapper(WebReportMsg.SLAReportReq req, int userId);
        CVGuiMsg.AlarmResponse AlrmAddEditAlarm(Int32 userId, CVGuiMsg.AlarmRequest req, Int32 queryId);
        int CheckEntityPermission(int userId, int entitytype, int entityId);
        int GetReportAnalyticClient();
        bool CheckRegisteredCommcellHostname(string hostName);
        /// <summary>
        /// The bool result goes with a ref URL string that the implementation can fill.
        /// </summary>
        bool GetAnalyticWebServerURL(ref string AnalyticWebServerURL);
        /// <summary>
        /// Same pattern: a bool result, with userName and userGUID handed back by ref.
        /// </summary>
        bool GetAdminCredentials(ref string userName, ref string userGUID);
        string GetClientName(int clientId);
        bool IsMetricInstalled(int nClientId = 0);
        WebReportMsg.StoreItemResp UpdateStoreItemCache(WebReportMsg.StoreItemResp req, int flags);
        WebReportMsg.GetCustomerUserGroupsInfoResp GetCustomerUserGroupsInfo(WebReportMsg.GetCustomerUserGroupsInfoReq infoReq);
        WebReportMsg.GetProxyClientsAssociationResp GetProxyClientsAssociation(int userId);
        int GetQueryIdFromRuleName(string ruleName);
        CVGuiMsg.AlarmResponse AlrmAddFromTemplate(int userId, CVGuiMsg.AlarmRequest req);
    }
}
