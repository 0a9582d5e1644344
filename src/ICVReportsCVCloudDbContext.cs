/*
 * Declares cloud metrics reporting operations. They cover commcell group associations, metrics
 * users and reports, processing of collected results, health counts, license server updates, and
 * checking a commcell GUID as a child.
 */
using AppMsg;
using System.Collections.Generic;
namespace GALLANIX.WebServer.Services
{
    public interface ICVReportsCVCloudDbContext
    {
        void UpdateCommCellGroupAssociation(string currentAssociation);
        void ManageMetricsUsers(int operation, int userId, WebReportMsg.CloudMetricsUserResp userProp);
        int ProcessCollectedResults();        
        List<HealthStatusCounts> GetCommcellHealthStatusCount(int userid, int csuid, int groupid);
        GenericResp ManageMetricsReports(int userId, WebReportMsg.ReportConfigReq req);
        WebReportMsg.CommCell GetCommcellInfoByCommUniId(int userId, int commcellID);

        int RptGetLicenseServerUpdate_Wrapper(string ccguid, out string outputMessage);

        bool IsValidChildCommCell(string ccguid);
    }
}
