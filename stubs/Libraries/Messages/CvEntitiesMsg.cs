// Stand-in for the maker's CvEntitiesMsg message family.
using XmlManagedMsg;

namespace CvEntitiesMsg
{
    public class GenericEntity : ProcessingInfoBase
    {
        public EntityType _type_;
        public int entityId;
        public int clientId;
        public string clientName;
        public string clientGUID;
        public string displayName;
        public string hostName;
        public string osType;
        public int applicationId;
        public int instanceId;
        public string instanceName;
        public int backupsetId;
        public int subclientId;
        public int clientGroupId;
        public int copyId;
        public int mediaAgentId;
        public int storagePolicyId;
        public int srmReportSet;
        public int srmTemplateId;
        public uint workflowId;
        public int sidbStoreId;
        public int libraryId;
        public ulong policyId;
        public int userId;
        public string userName;
        public int userGroupId;
        public uint roleId;
        public int providerId;
        public int planId;
    }
    public class BackupSetEntity : ProcessingInfoBase
    {
        public int clientId;
        public string clientName;
        public string clientGUID;
        public int applicationId;
        public string appName;
        public int instanceId;
        public string instanceName;
        public string instanceGUID;
        public int backupsetId;
        public string backupsetName;
        public string backupsetGUID;
    }

    public class CVDate : ProcessingInfoBase
    {
        public int time;
        public string TimeZoneName;
        public string newName;
    }

    public class ClientEntity : ProcessingInfoBase
    {
        public int clientId;
        public string clientName;
        public string displayName;
        public string hostName;
        public string GUID;
    }

    public class ClientGroupEntity : ProcessingInfoBase
    {
        public int clientGroupId;
    }

    public class CommCellEntity : ProcessingInfoBase
    {
        public int commCellId;
        public string commCellName;
        public bool iscommCellNameSet => commCellName != null;
    }

    public class EntityBaseInfo : ProcessingInfoBase
    {
        public int companyId;
        public string companyName;
        public int multiCommcellId;
    }

    public enum EntityType
    {
        CLIENT,
        Client,
        client,
        CLIENT_TYPE,
        APPLICATION,
        INSTANCE,
        BACKUPSET,
        SUBCLIENT,
        subclient,
        ClientGroup,
        user,
        usergroup,
        role,
        providerApp,
        saCredentials,
        PLAN,
        RETENTION_PLAN,
        egEntitySubClientPolicy
    }

    public class InfrastructureResult : ProcessingInfoBase
    {
    }

    public class LocaleEntity : ProcessingInfoBase
    {
        public int localeId;
    }

    public class MediaAgentEntity : ProcessingInfoBase
    {
        public int mediaAgentId;
        public string mediaAgentName;
        public string GUID;
    }

    public class PackageEntity : ProcessingInfoBase
    {
        public int packageId;
    }

    public enum PermissionTypes
    {
        CVPermission_ViewCredentials
    }

    public class PlanEntity : ProcessingInfoBase
    {
        public int planId;
        public string planName;
    }

    public class ProcessingInstructionInfo : ProcessingInfoBase
    {
        public UserEntity user;
        public LocaleEntity locale;
    }

    public class ProviderEntity : ProcessingInfoBase
    {
        public int providerId;
    }

    public class ReplicationGroupEntity : ProcessingInfoBase
    {
        public int replicationGroupId;
    }

    public class StoragePolicyEntity : ProcessingInfoBase
    {
        public int storagePolicyId;
        public string storagePolicyName;
    }

    public class StoragePoolEntity : ProcessingInfoBase
    {
        int storagePoolIdValue;
        bool storagePoolIdSet;

        public int storagePoolId { get => storagePoolIdValue; set { storagePoolIdValue = value; storagePoolIdSet = true; } }
        public string storagePoolName;
        public bool isstoragePoolIdSet => storagePoolIdSet;
        public bool isstoragePoolNameSet => storagePoolName != null;
    }

    public class SubClientEntity : ProcessingInfoBase
    {
        public int clientId;
        public string clientName;
        public int applicationId;
        public string appName;
        public int instanceId;
        public int backupsetId;
        public int subclientId;
        public string subclientName;
    }

    public class Tag : ProcessingInfoBase
    {
        public int id;
        public string name;
        public string value;
    }

    public class UserEntity : ProcessingInfoBase
    {
        public int userId;
        public string userName;
        public string userGUID;
    }

    public class WorkflowEntity : ProcessingInfoBase
    {
    }
    public class MonitoringPolicyEntity : ProcessingInfoBase
    {
        public ulong policyId;
    }
}
