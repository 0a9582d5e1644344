// Stand-in for the maker's TMMsgMsg message family.
using XmlManagedMsg;

namespace TMMsgMsg
{
    public class BlockLevelOperation : ProcessingInfoBase
    {
    }

    public class DRReplicationInfo : ProcessingInfoBase
    {
    }

    public class EntityListResp : ProcessingInfoBase
    {
    }

    public class GenericResp : ProcessingInfoBase
    {
    }

    public class GetClientsForPackage : ProcessingInfoBase
    {
    }

    public class GetCloudClientInfoListReq : ProcessingInfoBase
    {
    }

    public class GetDisplayNameForFieldNamesReq : ProcessingInfoBase
    {
    }

    public class GetDisplayNameForFieldNamesResp : ProcessingInfoBase
    {
    }

    public class GetJobOptionReq : ProcessingInfoBase
    {
    }

    public class GetJobOptionResp : ProcessingInfoBase
    {
    }

    public class GetListOfTemplatesByTemplateId : ProcessingInfoBase
    {
    }

    public class GetListOfTemplatesReq : ProcessingInfoBase
    {
    }

    public class GetListOfTemplatesResp : ProcessingInfoBase
    {
    }

    public class GetReIndexTimeRangeReq : ProcessingInfoBase
    {
    }

    public class GetSearchListReq : ProcessingInfoBase
    {
    }

    public class GetSharedListReq : ProcessingInfoBase
    {
    }

    public class GetTaskDetailResp : ProcessingInfoBase
    {
    }

    public class GetTaskListReq : ProcessingInfoBase
    {
    }

    public class GetTaskListResp : ProcessingInfoBase
    {
    }

    public class InstallOSType : ProcessingInfoBase
    {
    }

    public class LMTemplateOperationReq : ProcessingInfoBase
    {
    }

    public class LMUploadedFileStatusReq : ProcessingInfoBase
    {
    }

    public class LMUploadedFileStatusResp : ProcessingInfoBase
    {
    }

    public class MonitoringApplicationType : ProcessingInfoBase
    {
    }

    public class MonitoringPolicyEntityListResp : ProcessingInfoBase
    {
    }

    public class MonitoringType : ProcessingInfoBase
    {
    }

    public class ReplicationGroupListResp : ProcessingInfoBase
    {
    }

    public class ReplicationType : ProcessingInfoBase
    {
    }

    public class SearchInfo : ProcessingInfoBase
    {
    }

    public class SearchListResp : ProcessingInfoBase
    {
    }

    public class SearchOperationReq : ProcessingInfoBase
    {
    }

    public class SharedListResp : ProcessingInfoBase
    {
    }

    public class SyslogPolicyEntity : ProcessingInfoBase
    {
    }

    public class TaskInfo : ProcessingInfoBase
    {
    }

    public class TaskOperationReq : ProcessingInfoBase
    {
    }

    public class UnShareSharedEntityReq : ProcessingInfoBase
    {
    }

    public class reIndexTimeRangeResp : ProcessingInfoBase
    {
    }
}
