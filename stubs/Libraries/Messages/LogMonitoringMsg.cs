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

    public enum InfoLevel
    {
        LevelBasic
    }

    public class SharedEntityOpResponse : ProcessingInfoBase
    {
    }
    public class AdminOption : ProcessingInfoBase
    {
        public LogMonitoringSearchOption logMonitoringSearchOption;
    }

    public class DataCapturingOptions : ProcessingInfoBase
    {
        public bool doNotMonitorOldData;
    }

    public class JobOption : ProcessingInfoBase
    {
        public AdminOption adminOpts;
    }

    public class LogMonitoringSearchOption : ProcessingInfoBase
    {
        public SearchInfoOption search;
    }

    public enum MonitorPolicyStatus
    {
        MP_STATUS_DELETED,
        MP_STATUS_DISABLED
    }

    public class SearchInfoOption : ProcessingInfoBase
    {
        public TMMsgMsg.MonitoringApplicationType appType;
        public CvEntitiesMsg.UserEntity creator;
        public bool isPrivate;
        public ulong searchId;
        public string searchName;
        public int status;
        public string urlInfo;
    }

    public enum SyslogProtocolType
    {
        tlsSyslog
    }
}
