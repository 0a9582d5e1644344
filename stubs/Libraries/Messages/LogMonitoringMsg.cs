// Stand-in for the maker's LogMonitoringMsg message family.
using XmlManagedMsg;

namespace LogMonitoringMsg
{
    public class DashBoardListResp : ProcessingInfoBase
    {
    }

    public class DashBoardOperationReq : ProcessingInfoBase
    {
    }

    public class DeleteSharedEntityReq : ProcessingInfoBase
    {
    }

    public class GenericEntityResponse : ProcessingInfoBase
    {
    }

    public class GetCloudAndMonitoringPolicyListReq : ProcessingInfoBase
    {
    }

    public class GetCloudClientInfoListResp : ProcessingInfoBase
    {
    }

    public class GetDashBoardListReq : ProcessingInfoBase
    {
    }

    public class GetMonitoringPoliciesListReq : ProcessingInfoBase
    {
    }

    public class GetMonitoringPoliciesListResp : ProcessingInfoBase
    {
    }

    public class GetMonitoringPolicyResponse : ProcessingInfoBase
    {
    }

    public class InfoLevel : ProcessingInfoBase
    {
    }

    public class SharedEntityOpResponse : ProcessingInfoBase
    {
    }
    public class AdminOption : ProcessingInfoBase
    {
    }

    public class DataCapturingOptions : ProcessingInfoBase
    {
    }

    public class JobOption : ProcessingInfoBase
    {
    }

    public class LogMonitoringSearchOption : ProcessingInfoBase
    {
    }

    public class MonitorPolicyStatus : ProcessingInfoBase
    {
    }

    public class SearchInfoOption : ProcessingInfoBase
    {
    }

    public class SyslogProtocolType : ProcessingInfoBase
    {
    }
}
