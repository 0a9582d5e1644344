// Stand-in for the maker's TMMsgMsg message family.
using System.Collections.Generic;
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
        public List<CvEntitiesMsg.ClientEntity> clients;
        public CvEntitiesMsg.PackageEntity packageInfo;
    }

    public class GetCloudClientInfoListReq : ProcessingInfoBase
    {
        public CvEntitiesMsg.UserEntity userEntity;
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
        public MonitoringApplicationType appType;
        public bool includeMySearchesOnly;
        public LogMonitoringMsg.InfoLevel infoLevel;
        public PageInfo pageInfo;
        public int status;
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
        public List<TaskInfo> taskDetail;
    }

    public enum InstallOSType
    {
        eAll,
        eUnix,
        eWindows,
        ALL,
        UNIX,
        WINDOWS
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

    public enum MonitoringApplicationType
    {
        MONITOR_APP_UNKNOWN,
        MONITOR_APP_LOGVIEWER
    }

    public class MonitoringPolicyEntityListResp : ProcessingInfoBase
    {
    }

    public enum MonitoringType
    {
        enableSyslog
    }

    public class PageInfo : ProcessingInfoBase
    {
    }

    public class ReplicationGroupListResp : ProcessingInfoBase
    {
    }

    public enum ReplicationType
    {
        BLOCK_LEVEL,
        PERIODIC_REPLICATION
    }

    public class SearchInfo : ProcessingInfoBase
    {
        public CvEntitiesMsg.UserEntity creator;
        public bool isPrivate;
        public ulong searchId;
        public string searchName;
        public int status;
        public string urlInfo;
    }

    public class SearchListResp : ProcessingInfoBase
    {
        public List<SearchInfo> searchInfoList;
    }

    public class SearchOperationReq : ProcessingInfoBase
    {
    }

    public class SharedListResp : ProcessingInfoBase
    {
    }

    public class SubTaskInfo : ProcessingInfoBase
    {
        public LogMonitoringMsg.JobOption options;
    }

    public class SyslogPolicyEntity : ProcessingInfoBase
    {
        public bool enabled;
        public bool isenabledSet;
        public string name;
    }

    public class TaskInfo : ProcessingInfoBase
    {
        public List<SubTaskInfo> subTasks;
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
