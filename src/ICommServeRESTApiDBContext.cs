/*
 * Declares the CommServe-wide queries and settings the REST layer uses: version and license data,
 * entity search and tagging, user capabilities and permissions, events, global parameters, short
 * URLs, custom entities and locked accounts. Many members pair a bool or int return with ref or
 * out values, so callers assign ref variables before the call and read them afterwards.
 * ExecuteSPWithXML is the one generic member; the others return fixed message types. The contract
 * sets no shared state or call order between members.
 */
using System;
using System.Collections.Generic;
using AppMsg;
using ApiMsg;
using CVGuiMsg;
using Base = XmlManagedMsg;
using DM2ContentIndexingMsg;
using EVGuiMsg;

namespace GALLANIX.WebServer.Services
{
    public interface ICommServeRESTApiDBContext
    {
        bool GetPropertyValue(int clientId, string propName, ref string propValue);
        bool GetOemId(ref int oemid);
        GetVersionInfoResponse GetVersionInfo(int commcellClientId, int webServerClientId);
        bool GetDocLink(ref string docLink);
        ApplicationLicenseResponse GetApplicationLicenses(ApplicationLicenseRequest req);
        bool GetDestinationClientID(ref int destclientId, bool consider32BitDestinationMapping = false);
        GetComplianceSearchUrlsResp GetComplianceSearchUrls();
        bool GetUserID(string userGuid, ref int userId);
        bool GetUserGuid(int userId, ref string userGuid);
        bool CheckMultiCSGlobalSearchEnabled(ref bool res);
        string GetUserTimestampEntitySearch(int userId, string csGUID);
        GlobalEntitySearchGetMultiCommCellUserDetails getMultiCommcellUserMapping(int loggedInUserId);
        void updateStatusEntitySearch(int userId, int tstatus);
        GlobalEntitySearchResp EntitySearch(GlobalEntitySearchReq req);
        GlobalEntitySearchResp EntityList(GlobalEntitySearchReq req);
        EntityTagsResp EntityTag(string spName, EntityTagsReq req);
        /// <summary>
        /// entityId is optional and defaults to 0, while cvEntitySearchDeleteSearchEntity below
        /// requires it.
        /// </summary>
        void cvEntitySearchInsertSearchEntity(int userId, int entityType, int entityId = 0);
        void cvEntitySearchDeleteSearchEntity(int userId, int entityType, int entityId);
        bool GetUserCapabilitiesAtCommcell(int userId, ref long userCaps);
        int CheckScheduleSecurity(int taskId, int userId, int reportId);
        bool GetUserCapabilities(int userId, ref long userCaps);
        OutlookAddinStoreDetailsResponse GetOutlookAddinStoreDetails(GetOutlookAddinStoreDetailsReq req);
        AppMsg.IdName IsEntityExists(int userId, int typeId, string name);
        CommCellProperties GetCommcellInfo();
        CommservApplianceType GetCSApplianceType(int userId);
        string GetAdvanceClientSettings(int entityId, string keyName, string relativePath);
        AlarmTemplateResp GetDefaultAlarmList(int userId, int commcellID, int ccGroupId, int companyId, int isPublic, string versionWithServicePack);
        int CheckPermissionOnEntity(int userId, int permissionId, int entityType, int entityId);
        /// <summary>
        /// Takes several parameter names at once and returns named tuples, so each value is read
        /// with its paramName beside it; GetGlobalParamValue and SetGlobalParamValue below handle
        /// one name at a time.
        /// </summary>
        List<(string paramName, string paramValue)> GetGlobalParams(List<string> listParamNames);
        LicenseAndRegistrationInfo GetLicenseAndRegistrationInfo(int userId);
        GeoLocationsResponse GetGeoLocations(int userId, int strMinLat, int strMaxLat, int strMinLon, int strMaxLon, int strIndex, int strRows);
        EVGuiMsg.IdName GetCSVersion(EVGuiMsg.IdName csVersion);
        /// <summary>
        /// shortUrl and longUrl are both ref, so the call may change either; flag defaults to 0.
        /// </summary>
        int GetLongUrl(int userId, ref string shortUrl, ref string longUrl, int flag = 0);
        AppMsg.GenericResp SetEULAFlag(SetEULAFlagRequest req);
        string GetEmailServerDetails();
        /// <summary>
        /// respObject, errorCode and errorString are out, so they are assigned on every normal
        /// return; AppNavSettingsSet below takes its message by ref instead, so the call may
        /// replace the caller's object.
        /// </summary>
        int AppNavSettingsGet(int userId, int providerId, out ApiMsg.GetNavItemsResp respObject, out int errorCode, out string errorString);
        int AppNavSettingsSet(int userId, int providerId, ref Base.ProcessingInfoBase xmlObject, out int errorCode, out string errorString);
        void startSyncDown(int subclientId, int webserverClientId);
        GenericEntityResponse AppSetEmailConfigDetails(SetSMTPInfo setSMTPInfo);
        bool GetCommCellInfo(int commCellId, ref RegistrationInformation registrationInformation);
        List<LockedAccount> GetLockedAccounts();
        bool UnlockUserAccounts(UnlockAccountsReq request);
        UnlockAccountsResp UnlockUserAccountsV2(UnlockAccountsReq request);
        GetMonitoredNodesFailoverResp GetFailoverConfigDetails(GetMonitoredNodesFailoverReq request);
        CustomEntityOperationResp CreateCustomEntity(CustomEntity entity);
        CustomEntityOperationResp UpdateCustomEntity(CustomEntity entity);
        CustomEntityOperationResp DeleteCustomEntity(int entityType);
        string GetClientListForProxy(int userId);
        CustomEntityOperationResp GetCustomEntity(int entityType);
        GetClientsForPackageResponse GetProxyClientListByPackageId(int packageId, int userId);
        AnomalyResponse GetJobAnomalyData(int userId);
        void GetCSName(ref string clientName, ref string csHostName);
        string CallExecuteSP(string request, uint messageId);
        /// <summary>
        /// T and R are both constrained to Base.ProcessingInfoBase, the aliased XmlManagedMsg type,
        /// so any request and response messages deriving from it can be used with the same spName
        /// string.
        /// </summary>
        R ExecuteSPWithXML<T, R>(string spName, T request)
            where T : Base.ProcessingInfoBase
            where R : Base.ProcessingInfoBase;
        string GetBaseDNForDomain(string domainName);
        /// <summary>
        /// Only the first four parameters are required; when the rest are left out, clientId is -1,
        /// showMajor and showCritical are true, the other show flags are false, pageNo is 0,
        /// pageSize is -1 and jobId is 0.
        /// </summary>
        GetCommservEventsResp getEventsListFiltered(int userId, int localeId, long fromDate, long toDate, int clientId = -1, bool showInfo = false, bool showMinor = false, bool showMajor = true, bool showCritical = true, int pageNo = 0, int pageSize = -1, bool showGuiAudit = false, string orderByClause = "", int jobId = 0, bool showAnomalous = false);
        GetCommservEventsResp getEventDetails(int userId, int localeId, int eventId);
        /// <summary>
        /// All four outputs are ref, so the caller must assign them before the call and reads
        /// connectionString and mqClientId afterwards.
        /// </summary>
        void APPGetMQConnectString(int clientId, ref int errorCode, ref string errorString, ref string connectionString, ref int mqClientId);
        /// <summary>
        /// Returns nothing, unlike EntitySearchInsert below, which takes the same optional
        /// parameters and returns a GlobalEntitySearchInsertResp.
        /// </summary>
        void EntitySearchInsertAsync(int uid, int entityType = 0, AppMsg.GlobalEntitySearchResp inpXML = null);
        GlobalEntitySearchInsertResp EntitySearchInsert(int uid, int entityType = 0, AppMsg.GlobalEntitySearchResp inpXML = null);
        string GetGlobalParamValue(string inName);
        void SetGlobalParamValue(string inName, string value);
        /// <summary>
        /// Returns Nullable&lt;int&gt;, so callers must handle a result with no value.
        /// </summary>
        Nullable<int> getTaskIdForCopySoftware(string taskName);
        /// <summary>
        /// flag defaults to AppMsg.UrlConvertionFlag.None; the short URL comes back in the ref
        /// shortUrl next to the int return.
        /// </summary>
        int getShortUrl(string url, int userId, ref string shortUrl, AppMsg.UrlConvertionFlag flag = AppMsg.UrlConvertionFlag.None);
        GenericEntityResponse SetSmartMAStateDetails(int userId, int localeId, SetSmartMAStateManagementReq request);
        SmartMAStateManagementResp GetSmartMAStateDetails(int userId);
        AppMsg.GenericResp AppUpdateAutomationResults(UpdateAutomationResults request);
        EntityDetails GetNameIdEntity(int entityType, int userId, string whereClause = "");
        CvEntitiesMsg.CommCellEntity getCommcellEntity();
        string GetMetallicLicenseKey();
        /// <summary>
        /// Both credentials come back through ref strings that the caller must assign first.
        /// </summary>
        void GetSalesforceConnectedAppCredentials(int credentialId, ref string consumerId, ref string consumerSecret);
    }
}
