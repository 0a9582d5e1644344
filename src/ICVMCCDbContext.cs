/*
 * Declares the database operations for a multi-commcell setup. They read this commcell's identity,
 * web endpoints, landing page, redirect rules and service-commcell properties, sync company and
 * user data, and link or unlink subscribers on a cloud service. Several lookups report success as
 * a bool and hand values back through ref or out parameters.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface ICVMCCDbContext
    {
        /// <summary>
        /// All three identifiers are ref, so callers supply starting values and read back whatever
        /// the implementation assigns after the bool result.
        /// </summary>
        bool GetCommcellIdentifier(ref String commcellGuid, ref int commcellId, ref int commcellClientId);
        bool GetWebEndpointsForMultiCommcell(ref string commcellGuid, int commcellId, out string webEndPoints);
        AppMsg.GetLandingPageResponse GetMulticommcellLandingPage(int userId);
        AppMsg.ServiceCommcellProperties GetServiceCommcellProperties(int commcellId, int commcellClientId = 0, int localeId = 0);
        AppMsg.RedirectRules GetRedirectRulesForMulticommcell();
        bool GetUserCredentialsForMulticommcell(out string umcredsXml, out string csGUID);
        ApiMsg.GetUserSpaceforRouterCSResp GetUMSpaceForMulticommcell();
        int GetCommcellRoleForMultiCommcell(int commcellId);
        void MCC_GetCompanyPropertiesForServiceCommcell(string o_xmlText, out List<CommservDBContext.MCC_GetCompanyPropertiesForServiceCommcellResult> resultSet);
        void MCC_SyncCompanyCreateRequestResponseOnGDP(string inputAssociationXML, string i_reponseXML, int errorButContinue, out List<CommservDBContext.MCC_SyncCompanyCreateRequestResponseOnGDPResult> resultSet);
        AppMsg.GenericEntityResponse LinkSubscriberOnCloudService(string reqXml, int userId, string subscriberGUID);
        /// <summary>
        /// Besides the response, shouldDeleteApp is an out value that the caller reads after the
        /// call returns.
        /// </summary>
        AppMsg.GenericEntityResponse UnLinkSubscriberOnCloudService(string reqXml, int userId, string subscriberGUID, out bool shouldDeleteApp);
        AppMsg.GenericEntityResponse UpdateServiceCommcellProperties(string reqXml, int userId);
        ProcessingInfoBase ConvertEntityGUIDSToEntityIds(ProcessingInfoBase input);
    }
}
