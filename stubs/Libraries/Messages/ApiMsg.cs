// Stand-in for the maker's ApiMsg message family.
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
    }

    public class AnomalyClientListReq : ProcessingInfoBase
    {
    }

    public class AnomalyInfoResp : ProcessingInfoBase
    {
    }

    public class ArrayReplicationEntitiesResp : ProcessingInfoBase
    {
    }

    public class CVDotNetStandardStub : ProcessingInfoBase
    {
    }

    public class ClientList : ProcessingInfoBase
    {
    }

    public class ClientOrder : ProcessingInfoBase
    {
    }

    public class CommCellProperties : ProcessingInfoBase
    {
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
    }

    public class CustomEntityOperationResp : ProcessingInfoBase
    {
    }

    public class CvXmlManagedMsg : ProcessingInfoBase
    {
    }

    public class DBPointSolutionInfoResp : ProcessingInfoBase
    {
    }

    public class DM2ClientType : ProcessingInfoBase
    {
    }

    public class DeleteRegionReq : ProcessingInfoBase
    {
    }

    public class DeleteResourcePoolReq : ProcessingInfoBase
    {
    }

    public class DeleteResourcePoolResp : ProcessingInfoBase
    {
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
    }

    public class GetClientsForPackageResponse : ProcessingInfoBase
    {
    }

    public class GetClientsForRestoreResponse : ProcessingInfoBase
    {
    }

    public class GetCloudAppsAccessNodesReq : ProcessingInfoBase
    {
    }

    public class GetCloudAppsAccessNodesResp : ProcessingInfoBase
    {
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
    }

    public class GetWOPIUserPropertiesResp : ProcessingInfoBase
    {
    }

    public class ListPropertyLevels : ProcessingInfoBase
    {
    }

    public class LockedAccount : ProcessingInfoBase
    {
    }

    public class LogoffUsersRequest : ProcessingInfoBase
    {
    }

    public class LogoffUsersResponse : ProcessingInfoBase
    {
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
    }

    public class PlanAssociations : ProcessingInfoBase
    {
    }

    public class PlanClass : ProcessingInfoBase
    {
    }

    public class PlanComponentErrorList : ProcessingInfoBase
    {
    }

    public class PlanContent : ProcessingInfoBase
    {
    }

    public class PlanEntities : ProcessingInfoBase
    {
    }

    public class PlanEntityRulesInfoResp : ProcessingInfoBase
    {
    }

    public class PlanInfo : ProcessingInfoBase
    {
    }

    public class PlanInheritanceType : ProcessingInfoBase
    {
    }

    public class PlanRulesInfoResp : ProcessingInfoBase
    {
    }

    public class PlanSubtype : ProcessingInfoBase
    {
    }

    public class PlanSummary : ProcessingInfoBase
    {
    }

    public class PlanType : ProcessingInfoBase
    {
    }

    public class PlanUserRole : ProcessingInfoBase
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

    public class ResourcePoolAppType : ProcessingInfoBase
    {
    }

    public class ServerModeSettings : ProcessingInfoBase
    {
    }

    public class SessionAudit : ProcessingInfoBase
    {
    }

    public class SetCompanySettingsResp : ProcessingInfoBase
    {
    }

    public class ShareInviteRequestor : ProcessingInfoBase
    {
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
    }

    public class UpdatePlanUsers : ProcessingInfoBase
    {
    }

    public class UpdateRegionReq : ProcessingInfoBase
    {
    }

    public class UsageOperationResp : ProcessingInfoBase
    {
    }
    public class UsageQuota : ProcessingInfoBase
    {
    }
}
