// Stand-in for the maker's AppMsg message family.
using System;
using System.Collections.Generic;
using XmlManagedMsg;

namespace AppMsg
{
    public class ADSIDInfo : ProcessingInfoBase
    {
    }

    public class AddRegionMappingResp : ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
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
        public int destRegionId;
        public string destRegionName;
        public string destRegionCode;
        public int srcRegionId;
        public string srcRegionName;
        public string srcRegionCode;
    }

    public class ArchViewCloudSnapRegionsResp : ProcessingInfoBase
    {
    }

    public class AssociateVMToPlanRequest : ProcessingInfoBase
    {
    }

    public class Associations : ProcessingInfoBase
    {
        public List<CvEntitiesMsg.GenericEntity> entity;
    }

    public class BacklistClientsRequest : ProcessingInfoBase
    {
        public List<CvEntitiesMsg.ClientEntity> clients;
        public BlackListOperation operation;
        public CvEntitiesMsg.SubClientEntity subclient;
    }

    public class BacklistClientsResponse : ProcessingInfoBase
    {
        public GenericResp status;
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

    public static class CVConstants
    {
        public const string GetLatestSPFilesSP = "GetLatestSPFilesSP";
        public const string GetSPUpdateListSP = "GetSPUpdateListSP";
    }

    public class CapabilityMask : ProcessingInfoBase
    {
        public long value;
    }

    public class Client : ProcessingInfoBase
    {
        public CvEntitiesMsg.ClientEntity clientEntity;
        public int cvdPort;
        public int evmgrcPort;
    }

    public class ClientDataMigrationJobResponse : ProcessingInfoBase
    {
    }

    public class ClientMonitoringOperation : ProcessingInfoBase
    {
        public ClientMontioringProp Cmonitorprop;
        public CvEntitiesMsg.ClientEntity client;
    }

    public class ClientMontioringProp : ProcessingInfoBase
    {
        public int enabled;
        public CvEntitiesMsg.MonitoringPolicyEntity monitoringPolicy;
    }

    public class ClientProperties : ProcessingInfoBase
    {
        public Client client;
        public ClientProps clientProps;
        public PseudoClientsInfo pseudoClientInfo;
    }

    public class ClientProps : ProcessingInfoBase
    {
        public CvEntitiesMsg.StoragePolicyEntity dataBackupStoragePolicy;
    }

    public class ClientThirdPartyAppProp : ProcessingInfoBase
    {
    }

    public class CloudAppsClientsResponse : ProcessingInfoBase
    {
    }

    public enum CloudAppsInstanceType
    {
        kNone,
        kAzureSQLInstance,
        kAmazonSQLInstance,
        kGoogleSQLInstance,
        kCosmosInstance,
        kCosmosMongoDBInstance,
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

    public enum CommcellTypeInMultiCommcell
    {
    }

    public class CommservEvent : ProcessingInfoBase
    {
        public int acknowledge;
        public CvEntitiesMsg.ClientEntity clientEntity;
        public string description;
        public string eventCode;
        public string eventCodeString;
        public int id;
        public long jobId;
        public int severity;
        public string subsystem;
        public long timeSource;
        public int type;
    }

    public class CompanyEntityReq : ProcessingInfoBase
    {
    }

    public class CompletedSetupsDetails : ProcessingInfoBase
    {
    }

    public class ConsoleSettings : ProcessingInfoBase
    {
    }

    public class ConsoleSettingsListResp : ProcessingInfoBase
    {
        public ConsoleSettings consoleSettings;
    }

    public class CreateSubClientRequest : ProcessingInfoBase
    {
        public SubClientProperties subClientProperties;
    }

    public class CreateTaskResp : ProcessingInfoBase
    {
    }

    public enum CredentialType
    {
        SalesforceConnectedApp,
    }

    public class CustomProviderAttribute : ProcessingInfoBase
    {
        public int attrId;
        public int attrTypeFlags;
        public string attributeName;
        public string customAttributeString;
    }

    public class DataAccessNodes : ProcessingInfoBase
    {
    }

    public enum DataSourceAppType
    {
        Namespace_Id,
        VirtualServer_Id,
        DepartmentDocs,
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
        public int clientId;
        public string displayName;
        public int isFolder;
        public int isLiveBrowse;
        public long modificationTime;
        public string Path;
        public int subclientId;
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
        public int errorCode;
        public string errorString;
    }

    public class GenericResp : ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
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
        public int clientId;
        public int patchingOptions;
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
        public Associations association;
    }

    public class GetClientPropertiesResponse : ProcessingInfoBase
    {
        public List<ClientProperties> clientProperties;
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
        public List<CommservEvent> commservEvents;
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
        public OSType osType;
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

    public class GetLatestSPFilesInfoRequest : ProcessingInfoBase
    {
        public enum OSType
        {
            Windows,
        }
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
        public int clientId;
    }

    public class GetSalesforcePropertiesResponse : ProcessingInfoBase
    {
        public int instanceId;
        public List<NameValueMap> properties;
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
        public int currSP;
        public int desiredSP;
        public bool isFileServer;
        public int licenseMode;
        public int macID;
        public OSType osType;
        public int withLatest;

        public enum OSType
        {
            Windows,
            Unix,
        }
    }

    public class GetUpdatesListResponse : ProcessingInfoBase
    {
    }

    public class GetUserPreferenceResponse : ProcessingInfoBase
    {
        public ConsoleSettings consoleSettings;
        public NameValueMap nameValueMap;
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
        public CvEntitiesMsg.GenericEntity entity;
        public bool expandClientGroup;
        public int jobId;
    }

    public class GetVSMemberServersResponse : ProcessingInfoBase
    {
    }

    public class GetVersionInfoResponse : ProcessingInfoBase
    {
        public SPVersionInfo commcellVersion;
        public SPVersionInfo webServerVersion;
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
        public uint id;
        public string name;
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
        public bool getAllProperties;
        public bool getContent;
        public bool getFsLikeClients;
        public bool getSchedules;
    }

    public class LapTopClientListReq : ProcessingInfoBase
    {
        public CvEntitiesMsg.ClientEntity client;
        public LapTopClientListFilter filter;
        public CvEntitiesMsg.UserEntity user;
    }

    public class LapTopClientLstResp : ProcessingInfoBase
    {
        public GenericResp error;
    }

    public class LapTopSetClientPropsReq : ProcessingInfoBase
    {
    }

    public class LaptopActivatedByUserOrUserGroupReq : ProcessingInfoBase
    {
    }

    public class LaptopActivatedByUserOrUserGroupResp : ProcessingInfoBase
    {
        public GenericResp error;
    }

    public class LicenseAndRegistrationInfo : ProcessingInfoBase
    {
    }

    public enum ListOperationType
    {
        REMOVE,
        UPSERTOPERATION,
    }

    [Flags]
    public enum ListPropertyLevels
    {
        LIST_LEVEL_MINIMUM = 1,
        LocalOnly = 2,
        GlobalGroupId = 4,
        LIST_PROPERTY_USERGUID = 8,
        LIST_PROPERTY_USERNAME = 16,
    }

    public class ListRegionMappingReq : ProcessingInfoBase
    {
        public int appId;
        public int copyId;
        public int srcRegionId;
    }

    public class ListRegionMappingResp : ProcessingInfoBase
    {
        public List<ArchGetCopyAppRegion> regionMap;
        public int status;
    }

    public class LiveFeedDescriptionRequest : ProcessingInfoBase
    {
        public ulong liveFeedId;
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
        public List<StorageProvisioningMsg.MMSProvFeatureIds> featureList;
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
        public bool isLicensed;
    }

    public class MemberServers : ProcessingInfoBase
    {
    }

    public class MonitoringPolicy : ProcessingInfoBase
    {
        public LogMonitoringMsg.DataCapturingOptions dataCapturingOptions;
        public string description;
        public bool disabled;
        public string monitoringPolicyName;
        public ulong monitoringPolicyid;
        public List<TMMsgMsg.MonitoringType> monitoringTypes;
    }

    public class NASClientSnapsResp : ProcessingInfoBase
    {
    }

    public class NASGenericReq : ProcessingInfoBase
    {
        public List<int> listOfIds;
    }

    public class NFSIndexServerResponse : ProcessingInfoBase
    {
    }

    public class NameValueMap : ProcessingInfoBase
    {
        public string name;
        public string value;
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

    public static class PackageInfo_simPackageId
    {
        public const int k_simPackageId_Oracle_Cloud_Linux_Proxy = 730;
        public const int k_simPackageId_Oracle_Cloud_Windows_Proxy = 1140;
    }

    public class PermissionList : ProcessingInfoBase
    {
    }

    public class PseudoClientsInfo : ProcessingInfoBase
    {
        public VirtualServerPseudoClientProperties virtualServerClientProperties;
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
        public int SP;
        public string SPVersionInfoText;
        public int hotfix;
        public int release;
        public int transactionID;
    }

    public class SecurityAssociationForEntityList : ProcessingInfoBase
    {
    }

    public class ServiceCommcellProperties : ProcessingInfoBase
    {
    }

    public class SessionDetail : ProcessingInfoBase
    {
        public string guid;
        public string hostName;
        public int lastAccesstime;
        public string location;
        public int timeout;
        public CvEntitiesMsg.UserEntity user;
    }

    public class SetBrowseFooterInfoRequest : ProcessingInfoBase
    {
    }

    public class SetClientThirdPartyAppPropReq : ProcessingInfoBase
    {
        public List<ClientThirdPartyAppProp> clientThirdPartyApps;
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
        public CommonMsg.UserPassword password;
    }

    public enum SharePermission
    {
        ALLOW_VIEW_AND_DOWNLOAD,
    }

    public enum ShareUserType
    {
        USER_OR_GROUP_NOT_APPLICABLE,
        USR_EMAIL,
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
        public SubClientProperties subClientPolicy;
    }

    public class SubClientProperties : ProcessingInfoBase
    {
        public CvEntitiesMsg.BackupSetEntity backupSetEntity;
        public CvEntitiesMsg.SubClientEntity subClientEntity;
    }

    public class SyslogStatus : ProcessingInfoBase
    {
        private bool enabledValue;
        private bool enabledWasSet;
        private int portValue;
        private bool portWasSet;
        private LogMonitoringMsg.SyslogProtocolType protocolTypeValue;
        private bool protocolTypeWasSet;
        public string caFileContent;
        public string caFileName;
        public string hostname;
        public List<TMMsgMsg.SyslogPolicyEntity> syslogPolicy;
        public bool enabled { get => enabledValue; set { enabledValue = value; enabledWasSet = true; } }
        public int port { get => portValue; set { portValue = value; portWasSet = true; } }
        public LogMonitoringMsg.SyslogProtocolType protocolType { get => protocolTypeValue; set { protocolTypeValue = value; protocolTypeWasSet = true; } }
        public bool iscaFileContentSet => caFileContent != null;
        public bool iscaFileNameSet => caFileName != null;
        public bool isenabledSet => enabledWasSet;
        public bool isportSet => portWasSet;
        public bool isprotocolTypeSet => protocolTypeWasSet;
        public bool issyslogPolicySet => syslogPolicy != null;
    }

    public class UMDSProviderAttributeMap : ProcessingInfoBase
    {
        public List<CustomProviderAttribute> attributeMap;
    }

    public class UpdateAutomationResults : ProcessingInfoBase
    {
    }

    public class UpdateClientAssociationToSnapPlan : ProcessingInfoBase
    {
        public List<int> appIds;
        public bool includeAllAppTypes;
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
        public CvEntitiesMsg.UserEntity userEntity;
    }

    public class UserLookupRequest : ProcessingInfoBase
    {
        public string email;
        public ListPropertyLevels level;
        public string userGUID;
        public int userId;
        public string userName;
    }

    public class UserLookupResponse : ProcessingInfoBase
    {
        public List<UserInfo> users;
    }

    public class UserStoragePolicyMsg : ProcessingInfoBase
    {
        public List<CvEntitiesMsg.StoragePolicyEntity> policies;
    }

    public class VMStatusInfoReq : ProcessingInfoBase
    {
        public int fromDate;
        public CvEntitiesMsg.LocaleEntity locale;
        public string order;
        public int pageNo;
        public int pageSize;
        public CvEntitiesMsg.ProviderEntity provider;
        public int toDate;
        public int userId;
        public VmStatusEnum vmStatus;
    }

    public class VMStatusInfoResp : ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
    }

    public class VSABackUpVMListResponse : ProcessingInfoBase
    {
    }

    public class VSAReplicationResp : ProcessingInfoBase
    {
        public GenericResp resp;
    }

    public class VirtualServerInstance : ProcessingInfoBase
    {
        public CommonMsg.VSVendor vsInstanceType;
    }

    public class VirtualServerPseudoClientProperties : ProcessingInfoBase
    {
        public VirtualServerInstance virtualServerInstanceInfo;
    }

    public class VmStatusEnum : ProcessingInfoBase
    {
    }
}
