/*
 * Declares company (organization) operations: customization, settings, email templates, default
 * plans, entity associations, client lists, and two calls that resolve a company user for a
 * reseller session. Most members take userId, localeId and companyId, and several accept their
 * input as one serialized inputRequest string rather than a typed object.
 */
using System;
using System.Collections.Concurrent;

namespace GALLANIX.WebServer.Services
{
    public interface ICVCompanyDbContext
    {
        /// <summary>
        /// pushCustomization is an int switch passed with the company id. The reply shares its type
        /// with GetCompanyDefaultPlans and GetCompanyClients.
        /// </summary>
        ApiMsg.GetOrganizationPropertiesResponse GetCompanyCustomization(int userId, int localeId, int companyId, int pushCustomization);
        ApiMsg.UpdateOrganizationPropertiesResponse UpdateCompanyCustomization(int userId, int localeId, int companyId, string customization);
        ApiMsg.GetCompanySettingsResp GetCompanySettings(int userId, string settingIds);
        ApiMsg.SetCompanySettingsResp SetCompanySettings(int userId, string inputRequest);
        ApiMsg.GetEmailTemplateSettingsResponse GetCompanyEmailCustomization(int userId, int localeId, int companyId);
        ApiMsg.GenericResp SetCompanyEmailCustomization(int userId, int localeId, int companyId, string inputRequest);
        ApiMsg.GetOrganizationPropertiesResponse GetCompanyDefaultPlans(int userId, int localeId, int companyId);
        int GetCompanyId(string providerName);
        int GetCompanyTenantAdminGroupId(int CompanyId);
        string GetCompanyDomainName(int id);
        /// <summary>
        /// Returns an int with a response object as an unnamed ValueTuple, read as Item1 and Item2.
        /// </summary>
        ValueTuple<int, AppMsg.GenericResp> SetCompanyPropForEntities(string inputRequest);
        AppMsg.GenericResp AssociateCompaniesWithEntity(int entityType, int entityId, string inputRequest);
        ApiMsg.CompaniesAssociatedWithEntityResponse GetCompaniesAssociatedWithEntity(int userId, int entityType, int entityId);

        /// <summary>
        /// Returns void, so every result, including errorCode and errorString, comes only through
        /// the out parameters, which are assigned on any normal return. The original session GUID
        /// is the input from which the company user's login, GUID and email are resolved.
        /// </summary>
        void ImpersonateResellerAsCompanyUser(string originalSessionGUID,
                                                int companyId,
                                                int localeId,
                                           out int companyUserId,
                                           out string companyUserLogin,
                                           out string companyUserGUID,
                                           out string companyUserEmail,
                                           out string originalTokenHostName,
                                           out int errorCode,
                                           out string errorString);

        /// <summary>
        /// Has the same parameter list and out-only result style as
        /// ImpersonateResellerAsCompanyUser.
        /// </summary>
        void getCompanyViewUserDetails(string originalSessionGUID,
                                        int companyId,
                                        int localeId,
                                        out int companyUserId,
                                        out string companyUserLogin,
                                        out string companyUserGUID,
                                        out string companyUserEmail,
                                        out string originalTokenHostName,
                                        out int errorCode,
                                        out string errorString);
        ApiMsg.GetOrganizationPropertiesResponse GetCompanyClients(ApiMsg.GetOrganizationPropertiesRequest request);
        (int errorCode, ApiMsg.GetClientsApplicableForMigrationRespV2 configDetails) CheckClientsApplicableForMigration(string inputRequest);
        ProcessingInfoBase GetEntitiesAssociatedWithCompany(string inputRequest);
        /// <summary>
        /// companyEntityReq is optional and defaults to null when a caller omits it through this
        /// interface.
        /// </summary>
        EVGuiMsg.UMDSProviderListResp GetCompanyList(int userId, int localeId, AppMsg.CompanyEntityReq companyEntityReq = null);
        string GetCompanyHostName(int id);
    }
}
