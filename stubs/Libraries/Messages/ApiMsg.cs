// Stand-in for the maker's ApiMsg message family.
using System.Collections.Generic;
using CvEntitiesMsg;
using XmlManagedMsg;

namespace ApiMsg
{
    public class GenericResp : ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
        public GenericEntity entity;
    }

    public class AddPermissionsReq : ProcessingInfoBase
    {
    }

    public class AddShareNotificationSubscriptionReq : ProcessingInfoBase
    {
    }

    public class AnomalyClientList : ProcessingInfoBase
    {
        public GenericResp ErrorResponse;
    }

    public class AnomalyClientListReq : ProcessingInfoBase
    {
        public int userId;
    }

    public class AnomalyInfoResp : ProcessingInfoBase
    {
    }

    public class ArrayReplicationEntitiesResp : ProcessingInfoBase
    {
    }

    public class ClientList : ProcessingInfoBase
    {
        public List<ClientOrder> clients;
    }

    public class ClientOrder : ProcessingInfoBase
    {
        public CvEntitiesMsg.ClientEntity client;
    }

    public class CommCellProperties : ProcessingInfoBase
    {
        public CvEntitiesMsg.CommCellEntity commcell;
        public bool iscommcellSet => commcell != null;
    }

    public class CommservApplianceType : ProcessingInfoBase
    {
    }

    public class CompaniesAssociatedWithEntityResponse : ProcessingInfoBase
    {
    }

    public class CreatePlanReq : ProcessingInfoBase
    {
    }

    public class CreatePlanResp : ProcessingInfoBase
    {
    }

    public class CreateRegionReq : ProcessingInfoBase
    {
    }

    public class CreateUpdatePlanEntityRuleReq : ProcessingInfoBase
    {
    }

    public class CreateUpdatePlanRuleReq : ProcessingInfoBase
    {
    }

    public class CustomEntity : ProcessingInfoBase
    {
        public int entityType;
        public string entityName;
    }

    public class CustomEntityOperationResp : ProcessingInfoBase
    {
        public GenericResp error;
        public CustomEntity entity;
    }

    public class CvXmlManagedMsg : ProcessingInfoBase
    {
    }

    public class DBPointSolutionInfoResp : ProcessingInfoBase
    {
    }

    public enum DM2ClientType
    {
        DM2ClientType_UNKNOWN,
    }

    public class DeleteRegionReq : ProcessingInfoBase
    {
    }

    public class DeleteResourcePoolReq : ProcessingInfoBase
    {
        public ResourcePoolEntity resourcePool;
    }

    public class DeleteResourcePoolResp : ProcessingInfoBase
    {
        public GenericResp error;
    }

    public class EdgeWebEditFileInfo : ProcessingInfoBase
    {
    }

    public class EmailTemplateInfo : ProcessingInfoBase
    {
    }

    public class GetAnomalyInfoReq : ProcessingInfoBase
    {
    }

    public class GetArrayReplicationEntities : ProcessingInfoBase
    {
    }

    public class GetClientsApplicableForMigrationRespV2 : ProcessingInfoBase
    {
    }

    public class GetClientsForPackageRequest : ProcessingInfoBase
    {
        public int packageId;
    }

    public class GetClientsForPackageResponse : ProcessingInfoBase
    {
    }

    public class GetClientsForRestoreResponse : ProcessingInfoBase
    {
        public List<CvEntitiesMsg.GenericEntity> genericEntityList;
        public GenericResp genericerror;
    }

    public class GetCloudAppsAccessNodesReq : ProcessingInfoBase
    {
        public AppMsg.CloudAppsInstanceType instanceType;
        public int osFlag;
    }

    public class GetCloudAppsAccessNodesResp : ProcessingInfoBase
    {
        public List<CvEntitiesMsg.ClientEntity> accessNodes;
    }

    public class GetCompanySettingsResp : ProcessingInfoBase
    {
    }

    public class GetEmailTemplateSettingsResponse : ProcessingInfoBase
    {
    }

    public class GetHasAccessToComponentsResponse : ProcessingInfoBase
    {
    }

    public class GetNavItemsResp : ProcessingInfoBase
    {
    }

    public class GetOrganizationPropertiesRequest : ProcessingInfoBase
    {
    }

    public class GetOrganizationPropertiesResponse : ProcessingInfoBase
    {
    }

    public class GetPlanDetailsReq : ProcessingInfoBase
    {
    }

    public class GetPlanDetailsResp : ProcessingInfoBase
    {
        public PlanInfo plan;
    }

    public class GetPlanNumAssocEntitiesResp : ProcessingInfoBase
    {
    }

    public class GetPlanSummaryResp : ProcessingInfoBase
    {
    }

    public class GetRegionReq : ProcessingInfoBase
    {
    }

    public class GetReplicationGroupResp : ProcessingInfoBase
    {
    }

    public class GetResourcePoolDetailsResp : ProcessingInfoBase
    {
    }

    public class GetServerClientRequest : ProcessingInfoBase
    {
    }

    public class GetServerClientResponse : ProcessingInfoBase
    {
    }

    public class GetShareNotificationSubscriptionResp : ProcessingInfoBase
    {
    }

    public class GetTargetCacheForEntityReq : ProcessingInfoBase
    {
    }

    public class GetTargetCacheForEntityResp : ProcessingInfoBase
    {
    }

    public class GetUserMappings : ProcessingInfoBase
    {
    }

    public class GetUserSpaceforRouterCSResp : ProcessingInfoBase
    {
    }

    public class GetVSAClientsAndClientGroups : ProcessingInfoBase
    {
        public List<CvEntitiesMsg.ClientEntity> clients;
        public List<CvEntitiesMsg.ClientGroupEntity> clientGroups;
    }

    public class GetWOPIUserPropertiesResp : ProcessingInfoBase
    {
    }

    public enum ListPropertyLevels
    {
        basic,
        detailed,
    }

    public class LockedAccount : ProcessingInfoBase
    {
        public CvEntitiesMsg.UserEntity user;
        public long modifiedTime;
    }

    public class LogoffUsersRequest : ProcessingInfoBase
    {
        public int userId;
        public List<string> sessionIds;
        public List<string> keepSessionIds;
    }

    public class LogoffUsersResponse : ProcessingInfoBase
    {
        public int errorCode;
    }

    public class MQConnectionInfo : ProcessingInfoBase
    {
    }

    public class Permissions : ProcessingInfoBase
    {
    }

    public class PlanAssociatedEntities : ProcessingInfoBase
    {
    }

    public class PlanAssociatedEntitiesReq : ProcessingInfoBase
    {
        public CvEntitiesMsg.PlanEntity plan;
        public ListPropertyLevels propertyLevel;
        public List<CvEntitiesMsg.EntityType> entityType;
        public CvEntitiesMsg.ProviderEntity company;
    }

    public class PlanAssociations : ProcessingInfoBase
    {
    }

    public enum PlanClass
    {
    }

    public class PlanComponentErrorList : ProcessingInfoBase
    {
    }

    public class PlanContent : ProcessingInfoBase
    {
    }

    public enum PlanEntities
    {
        egNone,
        CLIENTGROUP,
        STORAGEPOLICY,
        COPY,
        SCHEDULE,
        DATA_BACKUP,
        APP_MGMT_RULE,
        SCHEDULING_RULE,
        ALERT_RULE,
        LOG_MONITORING,
        SECURITY,
        USERS_AND_USERGROUPS,
        SECURITYASSOCIATION,
        USERGROUP,
        USER,
        ServerSubclient,
        OracleSubclient,
        LaptopSubclient,
    }

    public class PlanEntityRulesInfoResp : ProcessingInfoBase
    {
    }

    public class PlanInfo : ProcessingInfoBase
    {
        public PlanSummary summary;
    }

    public enum PlanInheritanceType
    {
        Direct,
        All,
    }

    public class PlanRulesInfoResp : ProcessingInfoBase
    {
    }

    public enum PlanSubtype
    {
        pInvalid,
    }

    public class PlanSummary : ProcessingInfoBase
    {
        public CvEntitiesMsg.PlanEntity plan;
        public CvEntitiesMsg.PlanEntity parent;
        public CvEntitiesMsg.UserEntity planOwner;
    }

    public enum PlanType
    {
        pUnknown,
    }

    public enum PlanUserRole
    {
    }

    public class PruneAnomalyRecordsReq : ProcessingInfoBase
    {
    }

    public class PruneAnomalyRecordsResp : ProcessingInfoBase
    {
    }

    public class RegionResp : ProcessingInfoBase
    {
    }

    public enum ResourcePoolAppType
    {
    }

    public class ResourcePoolEntity : ProcessingInfoBase
    {
        public int resourcePoolId;
    }

    public class ServerModeSettings : ProcessingInfoBase
    {
    }

    public class SessionAudit : ProcessingInfoBase
    {
        public CvEntitiesMsg.UserEntity user;
        public string sessionId;
        public int loginTime;
        public int logoutTime;
        public DM2ClientType consoleType;
        public string host;
        public int browserSessionId;
        public int lastAccessedTime;
        public string location;
    }

    public class SetCompanySettingsResp : ProcessingInfoBase
    {
    }

    public class ShareInviteRequestor : ProcessingInfoBase
    {
        public int id;
        public string fullName;
        public string email;
        public CvEntitiesMsg.CVDate requested;
    }

    public class UnlockAccountsReq : ProcessingInfoBase
    {
    }

    public class UnlockAccountsResp : ProcessingInfoBase
    {
    }

    public class UpdateOrganizationPropertiesResponse : ProcessingInfoBase
    {
    }

    public class UpdatePlanReq : ProcessingInfoBase
    {
    }

    public class UpdatePlanSubclientsStoragePropsReq : ProcessingInfoBase
    {
        public CvEntitiesMsg.PlanEntity plan;
        public int logStoragePolicy;
        public int retentionDays;
        public int syncFullVersions;
    }

    public class UpdatePlanUsers : ProcessingInfoBase
    {
    }

    public class UpdateRegionReq : ProcessingInfoBase
    {
    }

    public class UsageOperationResp : ProcessingInfoBase
    {
        public UsageQuota usage;
        public GenericResp error;
    }

    public class UsageQuota : ProcessingInfoBase
    {
        public long downloadQuota;
        public long uploadQuota;
    }
}
