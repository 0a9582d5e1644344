/*
 * Entity classes for database rows, linked through navigation properties. A parent type holds a
 * collection of child rows, and each child points back through a navigation that sits beside a
 * matching id column. AppClient, AppPlan and AppThirdPartyApp each own a collection of property
 * rows with an attribute name, type and value. AppSyncCloudFolder owns configuration and
 * statistics rows, and several types reference a Umusers row through Owner. Constructors that have
 * collections start them as empty HashSets, so a new entity can take children before anything is
 * loaded or saved.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class AppClient
    {
        public AppClient()
        {
            // AppClientProp does not override Equals, so this HashSet compares by reference. Two
            // distinct instances with the same Id are both kept.
            AppClientProp = new HashSet<AppClientProp>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int SimOperatingSystemId { get; set; }
        public string NetHostname { get; set; }
        public string ClientPassword { get; set; }
        public int RefTime { get; set; }
        public int Modified { get; set; }
        public int OfflineEntity { get; set; }
        public int OfflineTimeStamp { get; set; }
        public string CsHostName { get; set; }
        public string ClientDescription { get; set; }
        public string JobResultDir { get; set; }
        public int ClientSkewTime { get; set; }
        public int CvdPort { get; set; }
        public int EvmgrcPort { get; set; }
        public int Status { get; set; }
        public int ReleaseId { get; set; }
        public int SpaceCheckFlags { get; set; }
        public int CcpId { get; set; }
        public int CcpTime { get; set; }
        public int OrigCcid { get; set; }
        /// <summary>
        /// This is nullable, unlike the int columns, so a row may hold no GUID value.
        /// </summary>
        public Guid? Guid { get; set; }
        public int SpecialClientFlags { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// This collection is not virtual, unlike the collections on AppPlan and
        /// AppSyncCloudFolder. A lazy-loading proxy, if one is enabled, therefore cannot load it on
        /// first access.
        /// </summary>
        public ICollection<AppClientProp> AppClientProp { get; set; }
    }

    public class AppClientProp
    {
        public int Id { get; set; }
        /// <summary>
        /// Paired with the ComponentName navigation, this name follows the EF Core convention of
        /// navigation name plus principal key name. That convention makes it the foreign key to
        /// AppClient.Id.
        /// </summary>
        public int ComponentNameId { get; set; }
        public string AttrName { get; set; }
        public int AttrType { get; set; }
        public string AttrVal { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
        public int CcpId { get; set; }

        /// <summary>
        /// This is the back reference to the owning AppClient, the inverse of
        /// AppClient.AppClientProp.
        /// </summary>
        public AppClient ComponentName { get; set; }
    }

    public class AppCommCell
    {
        public AppCommCell()
        {
        }

        public int Id { get; set; }
        public int Number { get; set; }
        public int ClientId { get; set; }
        public int ParentId { get; set; }
        public string AliasName { get; set; }
        public int Flags { get; set; }
        public int RefTime { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public string SmtpServer { get; set; }
        public string TimeZone { get; set; }
        public string IpAddress { get; set; }
        public int Modified { get; set; }
        public int CcOpMode { get; set; }
        public string DrIpAddress { get; set; }
        public string EncNumber { get; set; }
        public string CsGUID { get; set; }
        /// <summary>
        /// As a byte, this holds only values 0 through 255.
        /// </summary>
        public byte Type { get; set; }
    }

    /// <summary>
    /// This is a standalone row with no navigation properties. It keeps an int, a long and a string
    /// value column alongside DataType.
    /// </summary>
    public class AppComponentProp
    {
        public int Id { get; set; }
        public int ComponentType { get; set; }
        public int ComponentId { get; set; }
        public int PropertyTypeId { get; set; }
        public int DataType { get; set; }
        public int LongVal { get; set; }
        public long LonglongVal { get; set; }
        public string StringVal { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
    }

    public class AppNotificationSubscription
    {
        public int SubscriptionId { get; set; }
        public int AutoExpire { get; set; }
        public int SessionId { get; set; }
        public int QclientId { get; set; }
        public string SubscriberId { get; set; }
        public int Type { get; set; }
        public string Filter { get; set; }
        public int LocaleId { get; set; }

        /// <summary>
        /// This navigation is paired with SessionId by the same naming convention. Being virtual
        /// lets a lazy-loading proxy, if enabled, load it on access.
        /// </summary>
        public virtual Umqsdksessions Session { get; set; }
    }
    public class AppPlan
    {
        public AppPlan()
        {
            // This HashSet uses reference equality, as AppPlanProp does not override Equals.
            AppPlanProp = new HashSet<AppPlanProp>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public Guid? Guid { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
        public int Pclass { get; set; }
        /// <summary>
        /// This is nullable, so a plan may have no owner, and the Owner relationship is optional by
        /// convention. AppSyncCloudFolder and AppThirdPartyApp use a non-nullable OwnerId, which
        /// makes their Owner required.
        /// </summary>
        public int? OwnerId { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
        public int OrigCcid { get; set; }
        public int Flag { get; set; }
        public string Description { get; set; }

        public virtual Umusers Owner { get; set; }
        public virtual ICollection<AppPlanProp> AppPlanProp { get; set; }
    }

    public class AppPlanProp
    {
        public int Id { get; set; }
        /// <summary>
        /// With ComponentName, this becomes the foreign key to AppPlan.Id by naming convention.
        /// </summary>
        public int ComponentNameId { get; set; }
        public string AttrName { get; set; }
        public int AttrType { get; set; }
        public string AttrVal { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }

        public virtual AppPlan ComponentName { get; set; }
    }

    public class AppSyncCloudConfig
    {
        public int SyncConfigId { get; set; }
        /// <summary>
        /// By naming convention this matches the SyncWebFolder navigation, linking each
        /// configuration row to an AppSyncCloudFolder.
        /// </summary>
        public int SyncWebFolderId { get; set; }
        public string SyncPath { get; set; }
        public int ClientId { get; set; }
        public int SubclientId { get; set; }
        public int SyncType { get; set; }
        public int ScFilterFileId { get; set; }
        public int Created { get; set; }
        public int Flag { get; set; }
        public string ConfigOptions { get; set; }
        public int LastRestoreSyncJobId { get; set; }
        public int ParentShareId { get; set; }

        public virtual AppSyncCloudFolder SyncWebFolder { get; set; }
    }

    public class AppSyncCloudFolder
    {
        public AppSyncCloudFolder()
        {
            // Both child collections start empty, so configuration and statistics rows can be
            // added to a new folder directly.
            AppSyncCloudConfig = new HashSet<AppSyncCloudConfig>();
            AppSyncCloudStats = new HashSet<AppSyncCloudStats>();
        }

        public string SyncWebFolderName { get; set; }
        public string Description { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
        public int Flag { get; set; }
        public int OwnerId { get; set; }
        /// <summary>
        /// The configuration and statistics rows refer to a folder through this value in their own
        /// SyncWebFolderId columns.
        /// </summary>
        public int SyncWebFolderId { get; set; }

        public virtual Umusers Owner { get; set; }
        public virtual ICollection<AppSyncCloudConfig> AppSyncCloudConfig { get; set; }
        public virtual ICollection<AppSyncCloudStats> AppSyncCloudStats { get; set; }
    }

    public class AppSyncCloudStats
    {
        public int SyncStatId { get; set; }
        /// <summary>
        /// This links the statistics row to its folder in the same way as
        /// AppSyncCloudConfig.SyncWebFolderId.
        /// </summary>
        public int SyncWebFolderId { get; set; }
        public int DestClientId { get; set; }
        public int SourceSubclientId { get; set; }
        public int LastBackupSyncJobId { get; set; }
        public int LastSuccessSyncJobId { get; set; }
        public int CurrentRestoreJobId { get; set; }
        public int SyncStatus { get; set; }
        public int RetryCount { get; set; }

        public virtual AppSyncCloudFolder SyncWebFolder { get; set; }
    }

    public class AppThirdPartyApp
    {
        public AppThirdPartyApp()
        {
            // This starts the property collection empty, with reference equality on
            // AppThirdPartyAppProp instances.
            AppThirdPartyAppProp = new HashSet<AppThirdPartyAppProp>();
        }

        public int Id { get; set; }
        public int AppType { get; set; }
        public string AppKey { get; set; }
        public string AppName { get; set; }
        public string AppToken { get; set; }
        public string AppSecret { get; set; }
        public string AppDescription { get; set; }
        public int OwnerId { get; set; }
        public int IsEnabled { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
        public string Props { get; set; }
        public int Flags { get; set; }

        /// <summary>
        /// This is non-virtual, as on AppClient, while Owner below is virtual.
        /// </summary>
        public ICollection<AppThirdPartyAppProp> AppThirdPartyAppProp { get; set; }
        public virtual Umusers Owner { get; set; }
    }

    public class AppThirdPartyAppProp
    {
        public int Id { get; set; }
        /// <summary>
        /// With ComponentName, this becomes the foreign key to AppThirdPartyApp.Id by naming
        /// convention.
        /// </summary>
        public int ComponentNameId { get; set; }
        public string AttrName { get; set; }
        public int AttrType { get; set; }
        public string AttrVal { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }

        public AppThirdPartyApp ComponentName { get; set; }
    }

    public class ArchGroupCopy
    {
        public ArchGroupCopy()
        {
        }

        /// <summary>
        /// The identifiers here are short, so they stay within -32768 to 32767, a narrower range
        /// than the int ids of other entity types.
        /// </summary>
        public short Id { get; set; }
        public short ArchGroupId { get; set; }
        public short Copy { get; set; }
        public string Name { get; set; }
        public int Flags { get; set; }
        public byte MaxMultiplex { get; set; }
        public byte IsActive { get; set; }
        public byte Type { get; set; }
        public int StartTime { get; set; }
        public int WaitForIfOffline { get; set; }
        public int WaitForIfBusy { get; set; }
        public int ArchCheckStartTime { get; set; }
        public int OrigCccommCellId { get; set; }
        public short OrigCcarchCopyId { get; set; }
        public short SourceCopyId { get; set; }
        public short DelayedDays { get; set; }
        public int MaxStreamNum { get; set; }
        public int ArchCheckValidPeriod { get; set; }
        public int CalendarId { get; set; }
        public int SidbstoreId { get; set; }
        public byte EncType { get; set; }
        public short EncKeyLen { get; set; }
        public byte IsSnapCopy { get; set; }
        public byte IsMirrorCopy { get; set; }
        public int NwwriteSpeed { get; set; }
        public int SidbsnapIntervalHours { get; set; }
        public int SiloAppId { get; set; }
        public int NDataInstance { get; set; }
        public string Description { get; set; }
        public int DedupeFlags { get; set; }
        public int BlockCacheValidDays { get; set; }
        public int NSiloStreams { get; set; }
        public int SilosInCache { get; set; }
        public int SiloRestoreMaclientId { get; set; }
        public int SiloRestoreClientId { get; set; }
        public int SealStoreTaskId { get; set; }
        /// <summary>
        /// This is a long, so it has 64 flag bits, while Flags and DedupeFlags are 32-bit ints.
        /// </summary>
        public long ExtendedFlags { get; set; }
        public int DestMediaCopyId { get; set; }
        public int MaxCacheDbsizeMb { get; set; }
        public int DdblimitExtensionTimeStamp { get; set; }
        /// <summary>
        /// This is stored as a string beside the int DdblimitExtensionTimeStamp. The two are
        /// separate properties, and nothing in this class keeps them in step.
        /// </summary>
        public string DdblimitExtensionTimeStampEncrypted{ get; set; }
        public int ArchCheckValidPeriodType { get; set; }
        public int EndTime { get; set; }
    }

    /// <summary>
    /// This class has no navigation properties, so OwnerId and UmdsProviderId are plain values, and
    /// no relationship is inferred for them from this class.
    /// </summary>
    public class CcOauthApplication
    {
        public int Id { get; set; }
        public int UmdsProviderId { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public string EmailAddress { get; set; }
        public string AssocWebconsole { get; set; }
        public int AppType { get; set; }
        public int OwnerId { get; set; }
        public int Flags { get; set; }
        public int Created { get; set; }
        public int Modified { get; set; }
        public string Props { get; set; }
    }
}
