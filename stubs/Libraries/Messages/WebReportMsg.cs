// Stand-in for the maker's WebReportMsg message family.
using System.Collections.Generic;
using XmlManagedMsg;

namespace WebReportMsg
{
    public class BillingGroup : ProcessingInfoBase
    {
    }

    public class CCClient : ProcessingInfoBase
    {
    }

    public class CheckCloudUserCapabilityReq : ProcessingInfoBase
    {
    }

    public class CheckCloudUserCapabilityResp : ProcessingInfoBase
    {
    }

    public class CloudMetricsUserReq : ProcessingInfoBase
    {
        public CvEntitiesMsg.UserEntity user;
    }

    public class CloudMetricsUserResp : ProcessingInfoBase
    {
    }

    public class CloudUserCapabilityOperationReq : ProcessingInfoBase
    {
    }

    public class CommCell : ProcessingInfoBase
    {
    }

    public class Contract : ProcessingInfoBase
    {
    }

    public class GetCommCellSKUsReq : ProcessingInfoBase
    {
    }

    public class GetCommCellSKUsResp : ProcessingInfoBase
    {
    }

    public class GetCommCellSiteReq : ProcessingInfoBase
    {
    }

    public class GetCommCellSiteResp : ProcessingInfoBase
    {
    }

    public class GetCustomerUserGroupsInfoReq : ProcessingInfoBase
    {
    }

    public class GetCustomerUserGroupsInfoResp : ProcessingInfoBase
    {
    }

    public class GetProxyClientsAssociationResp : ProcessingInfoBase
    {
    }

    public class GetTilesReq : ProcessingInfoBase
    {
    }

    public class GetTilesResp : ProcessingInfoBase
    {
    }

    public class ProfileReq : ProcessingInfoBase
    {
    }

    public class ProfileResp : ProcessingInfoBase
    {
    }

    public class ReportConfigReq : ProcessingInfoBase
    {
    }

    public class SLAReportReq : ProcessingInfoBase
    {
    }

    public class SLAReportResp : ProcessingInfoBase
    {
    }

    public class StoreItemResp : ProcessingInfoBase
    {
    }

    public class TagViewEditReq : ProcessingInfoBase
    {
    }

    public class TagViewEditResp : ProcessingInfoBase
    {
    }
    public class CVReportSearchMetadata : ProcessingInfoBase
    {
        public List<string> columnList;
        public string description;
        public string handlerName;
        public string hyperLink;
        public string reportName;
        public string tableName;
    }

    public class CVReportSearchMsg : ProcessingInfoBase
    {
        public string dataSourceName;
        public int datasourceId;
        public int federationId;
        public CVReportSearchMetadata metaData;
        public int reportId;
        public CVReportSearchMsgType type;
    }

    public enum CVReportSearchMsgType
    {
    }
}
