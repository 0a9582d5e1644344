/*
 * Declares the user-account reads and writes the web server's services rely on: identities,
 * preferences, TFA settings, sessions, usage quotas and plan roles, looked up by user id, login,
 * email, GUID or session id. Many members pair a bool or int return with ref or out parameters, so
 * callers declare those variables first and read them after the call. The contract sets no shared
 * state and no required order of calls.
 */
using System;
using System.Collections.Generic;
using AppMsg;
using CvEntitiesMsg;
using DM2ContentIndexingMsg;
namespace GALLANIX.WebServer.Services
{
    public interface ICVUsersDbContext
    {
        bool GetProviderIdOfUser(int userId, ref int umDSproviderId);
        GetUserPropertiesResponse GetLaptopUsersForAdminDLO(GetUserPropertiesRequest request);
        ProcessingInfoBase GetUsersNewForAdminDLO(GetUserPropertiesRequest request);
        /// <summary>
        /// includeAdditionalSettings is optional and defaults to false; UpdateUMUserPreferences
        /// below writes a preference under the same userId and preferenceName pair.
        /// </summary>
        GetUserPreferenceResponse GetUMUserPreferences(int userId, string preferenceName, bool includeAdditionalSettings = false);
        GenericResp UpdateUMUserPreferences(int userId, string preferenceName, string preferenceVal, int encode = 0);
        ApplicationLicenseResponse GetApplicationLicense(ApplicationLicenseRequest req);
        AuxiliaryApplicationResponse GetTier2Applications(int userId, int details);
        ApiMsg.GetHasAccessToComponentsResponse GetComponents(int userId, string components);
        string GetUserEmail(int userId);
        string GetUserFullName(int userId);
        Umusers GetUmUserById(int userId);
        GenericEntity GetClientInfoFromInstance(int instanceId);
        void GetLoggedInUserEmailCCNumber(int userId, string CsClientName, ref string userEmail, ref int ccnumber);
        string getOrganizationNameforUser(int userId);
        int AssociateUserToDefaultPlan(ApiMsg.UpdatePlanUsers xmlReq, ref string errorString);
        int SetPasswordForNewUser(string emailId, string password);
        /// <summary>
        /// Out parameters must be assigned by any implementation before it returns normally, so
        /// username and email hold a value whatever the bool result; checkOnlyOnActiveUsers
        /// defaults to true.
        /// </summary>
        bool IsUserPresentAlreadyWithGUID(string userGuid, out string username, out string email, bool checkOnlyOnActiveUsers = true);
        bool IsUserPresentAlreadyWithLogin(string login, out int userId, out string email, out bool isUserEnabled, bool checkOnlyOnActiveUsers = true);
        int GetUserInfoForEmail(string email, out string userName, out int userId);
        long GetContainerCapability(string userGUID);
        /// <summary>
        /// Returns the user's provider type and, through six out parameters, the id, name and GUID
        /// of both the user's provider and its owner provider.
        /// </summary>
        DM2ContentIndexingMsg.ProviderServiceType GetProviderTypeForUser(int userId, out int providerId, out string providerName, out int ownerProviderId, out string ownerProviderName, out string providerGuid, out string ownerProviderGuid);
        /// <summary>
        /// uInfo is ref, so the caller passes an assigned Umusers variable and reads back whatever
        /// the implementation leaves in it, next to the int return.
        /// </summary>
        int GetUserByUserNameOrEmail(string login, ref Umusers uInfo);
        bool GetTFAStatusForUser(int userId);
        bool GetTFAStatusForNewUser(String userName, String groupList, int providerId, string domain);
        (int groupId, string groupName) getUserGroupForUser(int userId);
        List<UserSubclients> getSubclientEntitiesForUser(int userId, CvEntitiesMsg.EntityType entityType);
        List<int> GetTenantUsers(int dsProviderId);
        bool GetEULAFlag(int userId, out int eulaFlag);
        bool IsUserAdmin(int userId);
        bool IsTFADisabledForUser(int id);
        /// <summary>
        /// The Obsolete attribute carries a message only, so each use still builds but raises a
        /// warning; its eight out parameters carry userId, userGuid, username, secret, OTP, mailTo
        /// and the error string and code.
        /// </summary>
        [System.Obsolete("Do not use this method. This doesn't contain the whole TFA logic. Please use AuthenticationCore::ValidateTfaAndSendEmail")]
        bool TFA_IsValidGalaxyUser(string login, string userPswd, int localeId, out int userId, out string userGuid,
            out string username, out string secret, out string OTP, out string mailTo,
            out string errorString, out int errorCode);
        void TFA_GetEmailSettings(out String SMTPServer, out int SMTPPort, out string mailFrom, out int credRequired,
            out string SMTPUsername, out string SMTPPassword, out int SMTPSSL, out string docURL,
            out String customTFAEmailWithSecret, out string customTFAEmailWithoutSecret, out string customTFAEmailSubject,
            out string errorString, out int errorCode);
        /// <summary>
        /// The last two parameters, companyNameFromSamlToken and email, are optional; results and
        /// error details come back through six out parameters.
        /// </summary>
        bool IsValidAutoLoginUser(string userName, int loginType, string samlAppKey, int localeId, out int userId,
            out string login, out string displayName, out string userGuid, out string errorString, out int errorCode,
            string companyNameFromSamlToken = "", string email = "");
        int GetUMSessionAuditFlag(string sessionId);
        string RenewSession(string currentSession, string deviceId, out int userId, out string username, out int timeout, out int errorCode, out string errorString);
        OwnershipCheckResp OwnershipCheck(OwnershipCheckReq request);
        bool CanUserLogin(int userId, bool populateUserCredentials = false);
        bool IsUserEnabled(string sessionId);
        ApiMsg.UsageOperationResp GetUsageQuota(int userId);
        ApiMsg.UsageOperationResp UpdateUsageQuota(int userId, long downloadQuota, long uploadQuota);
        ApiMsg.UsageOperationResp ResetUsageQuota(int userId);
        bool GetLoginType(string sessionGuid, out int loginType);
        UserInfo CheckUserExistsByNameOrEmail(string username, string email, int callerId);
        string GetUserGuid(int userId);
        void UpdateUserGuidForUserId(int userId, string guidToUpdate);
        bool GetPlanUserRole(int userId, ref ApiMsg.PlanUserRole role);
    }
}
