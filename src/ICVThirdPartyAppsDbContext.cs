/*
 * Declares database operations for third-party app integration. They cover commcell redirects, SSO
 * and SAML app lookups, OAuth apps for login, and linking or unlinking a pelvevel id. They also
 * cover router commcell user sync, multi-commcell type and properties, cloud service details and
 * MSP licensing. Many lookups return a bool and hand values back through ref or out parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace GALLANIX.WebServer.Services
{
    public interface ICVThirdPartyAppsDbContext
    {
        int HasCommcellRedirectBeenEnabledOnAnyApp();
        AppMsg.GetWebconsoleUrlListResponse GetCVAccountsSSOconsoleUrlFromDB(string clientName);
        AppMsg.GenericResp unlinkPelvevelId(int commcellId, string localuserGUID, string pelvevelIdGUID);
        /// <summary>
        /// outXML is ref, so the bool result comes with whatever XML the implementation writes into
        /// it.
        /// </summary>
        bool LinkPelvevelId(ref string outXML, string pelvevelId, int commcellId, string userEntity);
        /// <summary>
        /// protocol is an int; appType defaults to 0 and getDistinctSAMLAppType to false.
        /// </summary>
        AppMsg.RedirectsForUser GetRedirectListforUser(string userName, int protocol, string webconsoleURL, int appType = 0, bool getDistinctSAMLAppType = false);
        AppMsg.CometIDPCommcellInfo GetServiceCommcellList(int userId);
        AppMsg.RedirectsForUser GetMultiCommcellsForUser(int userId);
        List<String> GetRedirectListforRouterCommcell();
        Boolean isConfiguredAsRouterCS();
        /// <summary>
        /// operationType defaults to UPSERTOPERATION, so a call with only the XML and GUID requests
        /// an upsert.
        /// </summary>
        AppMsg.GenericResp syncUsersonRouterCS(string userXML, string commcellGUID, AppMsg.ListOperationType operationType = AppMsg.ListOperationType.UPSERTOPERATION, string errorMessage = "");
        int ConfigureUserSID(int userId, string sid);
        bool UpdateObjectID(int userId, string objectID);
        bool DoesSAMLAppBelongToACompany(string samlAppKey);
        AppMsg.CCGetApplicationInfoResp GetAllOAuthAppsForLogin(string hostUrl, Int32 appType);
        Boolean IsVcloudDirectorClientPresent();
        /// <summary>
        /// Returns an int and hands back userId and both URLs through out parameters.
        /// </summary>
        int GetVcloudUserGroupProp(string userName, out int userId, out string externalAuthenticationUrl, out string externalTokenvalidationUrl);
        /// <summary>
        /// All three arguments are ref and are read back after the bool result.
        /// </summary>
        bool GetCommcellTypeForMultiCommcellFromDB(ref AppMsg.CommcellTypeInMultiCommcell commcellTypeInMultiCommcell, ref string commcellName, ref string commcellWebconsoleUrl);
        bool GetCommcellTypeAndNameForMultiCommcellFromDB(ref AppMsg.CommcellTypeInMultiCommcell commcellTypeInMultiCommcell, ref string globalcommcellName, ref string commcellName);
        /// <summary>
        /// Every key after respXml is optional; respXml is out and must be assigned by the
        /// implementation.
        /// </summary>
        bool GetMulticommcellProperties(out string respXml, int commcellId = 0, int commcellClientId = 0, string commcellGuid = "", int localeId = 0);
        bool IsAutoCreateUserFlagEnabledInSAMLApp(string samlAppKey);
        /// <summary>
        /// Reports through a bool result plus out isEnabled, domainId and domainName;
        /// companyNameFromSamlResponse is the last input.
        /// </summary>
        bool CheckRedirectRuleEnabledOnSamlApp(string samlAppKey, string email, string username, out bool isEnabled, out int domainId, out string domainName, string companyNameFromSamlResponse);
        string GetPropsOfTheSamlApp(string samlAppKey);
        AppMsg.SetClientThirdPartyAppPropResp SetMultiCommcellAppSecurity(AppMsg.SetClientThirdPartyAppPropReq request, int userId);
        AppMsg.GenericEntityResponse SetCloudServiceDetailsinLocalCS(AppMsg.SetCloudServiceDetailsReq setCloudServiceDetailsReq, int userId);
        AppMsg.CloudServiceDetails GetCloudServiceDetails(int userId);
        AppMsg.CloudServiceDetailsList GetCloudServiceDetailsOnLocalCS(int userId, string redirectUrl = "");
        AppMsg.CompletedSetupsDetails GetCompletedSetupsInCloudService(int userId);
        AppMsg.MSPLicenseInfo isMSPLicensed();
        string GetCommServGUID();
        EVGuiMsg.CN2GetRegCommcellsResp GetRegisteredCloudServiceCommcells(int userId);
        int GetCloudServiceRoutingEndPoint(ref string cloudServiceEndpoint);
        AppMsg.SetClientThirdPartyAppPropResp ProcessThirdPartyAppReq(AppMsg.SetClientThirdPartyAppPropReq request);
        /// <summary>
        /// The method is void, and tPoolMinSize is ref, so the caller's value stays unless the
        /// implementation sets it.
        /// </summary>
        void GetMinThreadPoolSizeForApplication(ref int tPoolMinSize);
    }
}
