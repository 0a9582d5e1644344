// Stand-in for the maker's CvEntitiesMsg message family.
using XmlManagedMsg;

namespace CvEntitiesMsg
{
    public class GenericEntity : ProcessingInfoBase
    {
    }
    public class BackupSetEntity : ProcessingInfoBase
    {
    }

    public class CVDate : ProcessingInfoBase
    {
    }

    public class ClientEntity : ProcessingInfoBase
    {
    }

    public class ClientGroupEntity : ProcessingInfoBase
    {
    }

    public class CommCellEntity : ProcessingInfoBase
    {
    }

    public class EntityBaseInfo : ProcessingInfoBase
    {
    }

    public class EntityType : ProcessingInfoBase
    {
    }

    public class InfrastructureResult : ProcessingInfoBase
    {
    }

    public class LocaleEntity : ProcessingInfoBase
    {
    }

    public class MediaAgentEntity : ProcessingInfoBase
    {
    }

    public class PackageEntity : ProcessingInfoBase
    {
    }

    public class PermissionTypes : ProcessingInfoBase
    {
    }

    public class PlanEntity : ProcessingInfoBase
    {
    }

    public class ProcessingInstructionInfo : ProcessingInfoBase
    {
    }

    public class ProviderEntity : ProcessingInfoBase
    {
    }

    public class ReplicationGroupEntity : ProcessingInfoBase
    {
    }

    public class StoragePolicyEntity : ProcessingInfoBase
    {
    }

    public class StoragePoolEntity : ProcessingInfoBase
    {
    }

    public class SubClientEntity : ProcessingInfoBase
    {
    }

    public class Tag : ProcessingInfoBase
    {
    }

    public class UserEntity : ProcessingInfoBase
    {
    }

    public class VSInstanceProperty : ProcessingInfoBase
    {
    }

    public class WorkflowEntity : ProcessingInfoBase
    {
    }
    public class MonitoringPolicyEntity : ProcessingInfoBase
    {
    }
}
