// Stand-in for the maker's AppMsg message family.
using XmlManagedMsg;

namespace AppMsg
{
    public class AddRegionMappingResp : ProcessingInfoBase
    {
    }

    public class AdminConsoleExchangeClientsResp : ProcessingInfoBase
    {
    }

    public class AlarmTemplateResp : ProcessingInfoBase
    {
    }

    public class AlertLiveFeed : ProcessingInfoBase
    {
    }

    public class AppGetADClientsResp : ProcessingInfoBase
    {
    }

    public class AppMsgEnums : ProcessingInfoBase
    {
    }

    public class ApplicationAccessCheck : ProcessingInfoBase
    {
    }

    public class ArchGetCopyAppRegion : ProcessingInfoBase
    {
    }

    public class ArchViewCloudSnapRegionsResp : ProcessingInfoBase
    {
    }

    public class AssociateVMToPlanRequest : ProcessingInfoBase
    {
    }

    public class Associations : ProcessingInfoBase
    {
    }

    public class BacklistClientsRequest : ProcessingInfoBase
    {
    }

    public class BacklistClientsResponse : ProcessingInfoBase
    {
    }

    public class BigDataAppInstanceDetailsResponse : ProcessingInfoBase
    {
    }

    public class BlackListOperation : ProcessingInfoBase
    {
    }

    public class CCGetApplicationInfoResp : ProcessingInfoBase
    {
    }

    public class CapabilityMask : ProcessingInfoBase
    {
    }

    public class Client : ProcessingInfoBase
    {
    }

    public class ClientDataMigrationJobResponse : ProcessingInfoBase
    {
    }

    public class ClientMonitoringOperation : ProcessingInfoBase
    {
    }

    public class ClientMontioringProp : ProcessingInfoBase
    {
    }

    public class ClientThirdPartyAppProp : ProcessingInfoBase
    {
    }

    public class CloudAppsClientsResponse : ProcessingInfoBase
    {
    }

    public class CloudAppsInstanceType : ProcessingInfoBase
    {
    }

    public class CloudAuthorization : ProcessingInfoBase
    {
    }

    public class CloudServiceDetails : ProcessingInfoBase
    {
    }

    public class CloudServiceDetailsList : ProcessingInfoBase
    {
    }

    public class CometIDPCommcellInfo : ProcessingInfoBase
    {
    }

    public class CommcellTypeInMultiCommcell : ProcessingInfoBase
    {
    }

    public class CommservEvent : ProcessingInfoBase
    {
    }

    public class CompanyEntityReq : ProcessingInfoBase
    {
    }

    public class CompletedSetupsDetails : ProcessingInfoBase
    {
    }

    public class ConsoleSettingsListResp : ProcessingInfoBase
    {
    }

    public class CreateSubClientRequest : ProcessingInfoBase
    {
    }

    public class CreateTaskResp : ProcessingInfoBase
    {
    }

    public class CredentialType : ProcessingInfoBase
    {
    }

    public class CustomProviderAttribute : ProcessingInfoBase
    {
    }

    public class DM2_ClientSDK : ProcessingInfoBase
    {
    }

    public class DataAccessNodes : ProcessingInfoBase
    {
    }

    public class DeleteVSAReplicationReq : ProcessingInfoBase
    {
    }

    public class EntityDetails : ProcessingInfoBase
    {
    }

    public class EntityTagsReq : ProcessingInfoBase
    {
    }

    public class EntityTagsResp : ProcessingInfoBase
    {
    }

    public class EvExternalCppSharp : ProcessingInfoBase
    {
    }

    public class FavoriteItem : ProcessingInfoBase
    {
    }

    public class FileResourceResponse : ProcessingInfoBase
    {
    }

    public class FileStoreShares : ProcessingInfoBase
    {
    }

    public class FirewallEnabledEntitiesResp : ProcessingInfoBase
    {
    }

    public class GenericEntityResp : ProcessingInfoBase
    {
    }

    public class GenericEntityResponse : ProcessingInfoBase
    {
    }

    public class GenericResp : ProcessingInfoBase
    {
    }

    public class GeoLocationsResponse : ProcessingInfoBase
    {
    }

    public class GetAdditionalSettingsResponse : ProcessingInfoBase
    {
    }

    public class GetAdminConsoleExchangeClientsReq : ProcessingInfoBase
    {
    }

    public class GetAdvancedPatchingOptionsResponse : ProcessingInfoBase
    {
    }

    public class GetAgentsListReq : ProcessingInfoBase
    {
    }

    public class GetAgentsListRes : ProcessingInfoBase
    {
    }

    public class GetArchivingClientsResponse : ProcessingInfoBase
    {
    }

    public class GetAvailableClonesReq : ProcessingInfoBase
    {
    }

    public class GetAvailableClonesResp : ProcessingInfoBase
    {
    }

    public class GetAzureADMemberServersResponse : ProcessingInfoBase
    {
    }

    public class GetBackupsetPropertiesRequest : ProcessingInfoBase
    {
    }

    public class GetBackupsetPropertiesResponse : ProcessingInfoBase
    {
    }

    public class GetClientInfoReq : ProcessingInfoBase
    {
    }

    public class GetClientInfoResp : ProcessingInfoBase
    {
    }

    public class GetClientPropertiesRequest : ProcessingInfoBase
    {
    }

    public class GetClientPropertiesResponse : ProcessingInfoBase
    {
    }

    public class GetClientsForIPAddressRequest : ProcessingInfoBase
    {
    }

    public class GetClientsForIPAddressResponse : ProcessingInfoBase
    {
    }

    public class GetClonesResponse : ProcessingInfoBase
    {
    }

    public class GetCloudServiceOptionsListResp : ProcessingInfoBase
    {
    }

    public class GetCommservEventsResp : ProcessingInfoBase
    {
    }

    public class GetComplianceSearchUrlsResp : ProcessingInfoBase
    {
    }

    public class GetDBInstanceVersionsReq : ProcessingInfoBase
    {
    }

    public class GetDBInstancesResponse : ProcessingInfoBase
    {
    }

    public class GetDatabaseClientsResp : ProcessingInfoBase
    {
    }

    public class GetDatabaseDetailsResp : ProcessingInfoBase
    {
    }

    public class GetDatabasesResponse : ProcessingInfoBase
    {
    }

    public class GetDefaultDRSMListResp : ProcessingInfoBase
    {
    }

    public class GetDistributedAppsClientsRequest : ProcessingInfoBase
    {
    }

    public class GetDistributedAppsClientsResponse : ProcessingInfoBase
    {
    }

    public class GetDistributedSystemAccessNodesResp : ProcessingInfoBase
    {
    }

    public class GetDistributedSystemClientGroupInfoListResp : ProcessingInfoBase
    {
    }

    public class GetDistributedSystemClientGroupInfoResp : ProcessingInfoBase
    {
    }

    public class GetEDiscoveryClientPropertiesResponse : ProcessingInfoBase
    {
    }

    public class GetFBRMAList : ProcessingInfoBase
    {
    }

    public class GetIndexingTagRes : ProcessingInfoBase
    {
    }

    public class GetIndexingV2EnabledReq : ProcessingInfoBase
    {
    }

    public class GetIndexingV2EnabledResp : ProcessingInfoBase
    {
    }

    public class GetLMReIndexJobInfoListReq : ProcessingInfoBase
    {
    }

    public class GetLandingPageResponse : ProcessingInfoBase
    {
    }

    public class GetMonitoredNodesFailoverReq : ProcessingInfoBase
    {
    }

    public class GetMonitoredNodesFailoverResp : ProcessingInfoBase
    {
    }

    public class GetNFSStoreResp : ProcessingInfoBase
    {
    }

    public class GetO365MemberServersResponse : ProcessingInfoBase
    {
    }

    public class GetOffice365PseudoClientsReq : ProcessingInfoBase
    {
    }

    public class GetOnePassMemberServersRequest : ProcessingInfoBase
    {
    }

    public class GetOnePassMemberServersResponse : ProcessingInfoBase
    {
    }

    public class GetOutlookAddinStoreDetailsReq : ProcessingInfoBase
    {
    }

    public class GetReplicationStoragePolicyCopyListReq : ProcessingInfoBase
    {
    }

    public class GetReplicationStoragePolicyCopyListResp : ProcessingInfoBase
    {
    }

    public class GetReplicationStoragePolicyListReq : ProcessingInfoBase
    {
    }

    public class GetReplicationStoragePolicyListResp : ProcessingInfoBase
    {
    }

    public class GetReplicationVendorsResp : ProcessingInfoBase
    {
    }

    public class GetSQLDatabaseConfigurationResponse : ProcessingInfoBase
    {
    }

    public class GetSalesforcePropertiesRequest : ProcessingInfoBase
    {
    }

    public class GetSalesforcePropertiesResponse : ProcessingInfoBase
    {
    }

    public class GetSourceBackupContentResp : ProcessingInfoBase
    {
    }

    public class GetStorageReplicationEntityDetailsReq : ProcessingInfoBase
    {
    }

    public class GetStorageReplicationEntityDetailsResp : ProcessingInfoBase
    {
    }

    public class GetStorageReplicationEntityListReq : ProcessingInfoBase
    {
    }

    public class GetStorageReplicationEntityListResp : ProcessingInfoBase
    {
    }

    public class GetSubClientPropertiesRequest : ProcessingInfoBase
    {
    }

    public class GetSubClientPropertiesResponse : ProcessingInfoBase
    {
    }

    public class GetUpdatesListRequest : ProcessingInfoBase
    {
    }

    public class GetUpdatesListResponse : ProcessingInfoBase
    {
    }

    public class GetUserPreferenceResponse : ProcessingInfoBase
    {
    }

    public class GetUserPropertiesRequest : ProcessingInfoBase
    {
    }

    public class GetUserPropertiesResponse : ProcessingInfoBase
    {
    }

    public class GetVMSnapshotReq : ProcessingInfoBase
    {
    }

    public class GetVMSnapshotResp : ProcessingInfoBase
    {
    }

    public class GetVSAVirtualClientsReq : ProcessingInfoBase
    {
    }

    public class GetVSAVirtualClientsResponse : ProcessingInfoBase
    {
    }

    public class GetVSMemberServersRequest : ProcessingInfoBase
    {
    }

    public class GetVSMemberServersResponse : ProcessingInfoBase
    {
    }

    public class GetVersionInfoResponse : ProcessingInfoBase
    {
    }

    public class GetVolumesOfSnapBackupReq : ProcessingInfoBase
    {
    }

    public class GetVolumesOfSnapBackupResponse : ProcessingInfoBase
    {
    }

    public class GetVolumesOfSnapCloneRequest : ProcessingInfoBase
    {
    }

    public class GetVolumesOfSnapCloneResponse : ProcessingInfoBase
    {
    }

    public class GetWebconsoleUrlListResponse : ProcessingInfoBase
    {
    }

    public class GlobalEntitySearchGetMultiCommCellUserDetails : ProcessingInfoBase
    {
    }

    public class GlobalEntitySearchInsertResp : ProcessingInfoBase
    {
    }

    public class GlobalEntitySearchReq : ProcessingInfoBase
    {
    }

    public class GlobalEntitySearchResp : ProcessingInfoBase
    {
    }

    public class IdName : ProcessingInfoBase
    {
    }

    public class IndexingTagReq : ProcessingInfoBase
    {
    }

    public class IndexingTagRes : ProcessingInfoBase
    {
    }

    public class InfrastructurePoolGetReq : ProcessingInfoBase
    {
    }

    public class InfrastructurePoolResp : ProcessingInfoBase
    {
    }

    public class LapTopClientListFilter : ProcessingInfoBase
    {
    }

    public class LapTopClientListReq : ProcessingInfoBase
    {
    }

    public class LapTopClientLstResp : ProcessingInfoBase
    {
    }

    public class LapTopSetClientPropsReq : ProcessingInfoBase
    {
    }

    public class LaptopActivatedByUserOrUserGroupReq : ProcessingInfoBase
    {
    }

    public class LaptopActivatedByUserOrUserGroupResp : ProcessingInfoBase
    {
    }

    public class LicenseAndRegistrationInfo : ProcessingInfoBase
    {
    }

    public enum ListOperationType
    {
        REMOVE,
        UPSERTOPERATION,
    }

    public enum ListPropertyLevels
    {
        LIST_LEVEL_MINIMUM,
        LocalOnly,
        GlobalGroupId,
    }

    public class ListRegionMappingReq : ProcessingInfoBase
    {
    }

    public class ListRegionMappingResp : ProcessingInfoBase
    {
    }

    public class LiveFeedDescriptionRequest : ProcessingInfoBase
    {
    }

    public class LiveSyncReplicationReq : ProcessingInfoBase
    {
    }

    public class LiveSyncReplicationResp : ProcessingInfoBase
    {
    }

    public class LogMonitoringJobInfoList : ProcessingInfoBase
    {
    }

    public class MMSProvAllocationPolicyTypeList : ProcessingInfoBase
    {
    }

    public class MMSProvArrayFamilyInfo : ProcessingInfoBase
    {
    }

    public class MMSProvFeatureList : ProcessingInfoBase
    {
    }

    public class MMSProvGUIResponseLunsTable : ProcessingInfoBase
    {
    }

    public class MMSProvLUNImport : ProcessingInfoBase
    {
    }

    public class MMSProvRegHostReportsInfo : ProcessingInfoBase
    {
    }

    public class MSPLicenseInfo : ProcessingInfoBase
    {
    }

    public class MemberServers : ProcessingInfoBase
    {
    }

    public class MonitoringPolicy : ProcessingInfoBase
    {
    }

    public class NASClientSnapsResp : ProcessingInfoBase
    {
    }

    public class NASGenericReq : ProcessingInfoBase
    {
    }

    public class NFSIndexServerResponse : ProcessingInfoBase
    {
    }

    public class NameValueMap : ProcessingInfoBase
    {
    }

    public class NameValueMaps : ProcessingInfoBase
    {
    }

    public class OSType : ProcessingInfoBase
    {
    }

    public class Office365ClientInfoResp : ProcessingInfoBase
    {
    }

    public class Office365ClientOverviewResp : ProcessingInfoBase
    {
    }

    public class Office365ConnectionProperties : ProcessingInfoBase
    {
    }

    public class Office365PseudoClientsResp : ProcessingInfoBase
    {
    }

    public class OneDriveInstance : ProcessingInfoBase
    {
    }

    public class OutlookAddinStoreDetailsResponse : ProcessingInfoBase
    {
    }

    public class OwnershipCheckReq : ProcessingInfoBase
    {
    }

    public class OwnershipCheckResp : ProcessingInfoBase
    {
    }

    public class PermissionList : ProcessingInfoBase
    {
    }

    public class RedirectRules : ProcessingInfoBase
    {
    }

    public class RedirectsForUser : ProcessingInfoBase
    {
    }

    public class RegionMap : ProcessingInfoBase
    {
    }

    public class SPVersionInfo : ProcessingInfoBase
    {
    }

    public class SecurityAssociationForEntityList : ProcessingInfoBase
    {
    }

    public class ServiceCommcellProperties : ProcessingInfoBase
    {
    }

    public class SessionDetail : ProcessingInfoBase
    {
    }

    public class SetBrowseFooterInfoRequest : ProcessingInfoBase
    {
    }

    public class SetClientThirdPartyAppPropReq : ProcessingInfoBase
    {
    }

    public class SetClientThirdPartyAppPropResp : ProcessingInfoBase
    {
    }

    public class SetCloudServiceDetailsReq : ProcessingInfoBase
    {
    }

    public class SetDistributedSystemClientGroupInfoReq : ProcessingInfoBase
    {
    }

    public class SetDistributedSystemClientGroupInfoResp : ProcessingInfoBase
    {
    }

    public class SetSMTPInfo : ProcessingInfoBase
    {
    }

    public class SetStorageReplicationEntityReq : ProcessingInfoBase
    {
    }

    public class SetStorageReplicationEntityResp : ProcessingInfoBase
    {
    }

    public class SetVSAReplicationReq : ProcessingInfoBase
    {
    }

    public class ShareBrowseInfo : ProcessingInfoBase
    {
    }

    public class SharePermission : ProcessingInfoBase
    {
    }

    public class ShareUserType : ProcessingInfoBase
    {
    }

    public class SnapCloneOperationRequest : ProcessingInfoBase
    {
    }

    public class SnapCloneOperationResponse : ProcessingInfoBase
    {
    }

    public class SqlJobInfo : ProcessingInfoBase
    {
    }

    public class StoragePolicyInfoResp : ProcessingInfoBase
    {
    }

    public class SubClientPolicy : ProcessingInfoBase
    {
    }

    public class SyslogStatus : ProcessingInfoBase
    {
    }

    public class UMDSProviderAttributeMap : ProcessingInfoBase
    {
    }

    public class UpdateAutomationResults : ProcessingInfoBase
    {
    }

    public class UpdateClientAssociationToSnapPlan : ProcessingInfoBase
    {
    }

    public class UpdateInstancePropertiesRequest : ProcessingInfoBase
    {
    }

    public class UpdateSessionDetailsRequest : ProcessingInfoBase
    {
    }

    public enum UrlConvertionFlag
    {
        None,
    }

    public class UserInfo : ProcessingInfoBase
    {
    }

    public class UserLookupRequest : ProcessingInfoBase
    {
    }

    public class UserLookupResponse : ProcessingInfoBase
    {
    }

    public class UserStoragePolicyMsg : ProcessingInfoBase
    {
    }

    public class VMStatusInfoReq : ProcessingInfoBase
    {
    }

    public class VMStatusInfoResp : ProcessingInfoBase
    {
    }

    public class VSABackUpVMListResponse : ProcessingInfoBase
    {
    }

    public class VSAReplicationResp : ProcessingInfoBase
    {
    }

    public class VmStatusEnum : ProcessingInfoBase
    {
    }
    public class ADSIDInfo : ProcessingInfoBase
    {
    }

    public class CVConstants : ProcessingInfoBase
    {
    }

    public class DataSourceAppType : ProcessingInfoBase
    {
    }

    public class GetLatestSPFilesInfoRequest : ProcessingInfoBase
    {
    }

    public class PackageInfo_simPackageId : ProcessingInfoBase
    {
    }

    public class PseudoClientsInfo : ProcessingInfoBase
    {
    }

    public class VirtualServerInstance : ProcessingInfoBase
    {
    }

    public class VirtualServerPseudoClientProperties : ProcessingInfoBase
    {
    }
}
