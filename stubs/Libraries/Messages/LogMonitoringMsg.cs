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
}
