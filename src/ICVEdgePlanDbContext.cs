/*
 * Declares plan operations: creating, reading, updating and deleting plans, their storage copies
 * and rules, entity rules and associations, and querying plan values by name or by entity. Most
 * members take a planId with userId and localeId. Errors come back as response objects, error
 * lists, tuples, or an int with out error fields. Some members form a data path: subclient
 * policies yield owners (GetOwnersByEntity), owners yield clients (GetClientsForOwners), and that
 * client collection is the input AssociateClientsWithPlan takes.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface ICVEdgePlanDbContext
    {
        /// <summary>
        /// The read-only list stops callers from editing the returned schedule ids.
        /// </summary>
        IReadOnlyList<int> EnumerateSchedulesForDataCopy(int planId, int copyId);

        /// <summary>
        /// Schedule and task ids are uint here and in GetTaskAssociations, unlike the int ids
        /// elsewhere, so callers converting from int must avoid negative values.
        /// </summary>
        uint GetScheduleIdForSubtask(int planId, int subTaskId);

        int GetStorageCopyIdByName(int planId, int storagePolicyId, string copyName);

        IReadOnlyList<CvEntitiesMsg.GenericEntity> GetTaskAssociations(int planId, uint taskId);

        /// <summary>
        /// libraryId and retention are optional and default to 0 when omitted through this
        /// interface. retention is a long.
        /// </summary>
        CvEntitiesMsg.StoragePolicyEntity StoragePolicyLookup(int planId, int libraryId = 0, long retention = 0);

        /// <summary>
        /// The bool argument chooses between setting and clearing the flag. The result reports
        /// success as a bool.
        /// </summary>
        bool SetPlanAssociationFlag(int planId, ApiMsg.PlanEntities entity, int entityId, bool set);

        string GetClientJobResultDir(int planId, int clientId);

        AppMsg.StoragePolicyInfoResp GetPlanStorageCopies(int policyId);
        /// <summary>
        /// getCopyDetails defaults to false, so callers that omit it get rules without copy
        /// details.
        /// </summary>
        ApiMsg.PlanRulesInfoResp GetPlanStorageRules(int planId, int userId, int localeId, bool getCopyDetails = false);

        ApiMsg.PlanEntityRulesInfoResp GetPlanEntityRules(int planId, int userId, int localeId);

        /// <summary>
        /// Returns an int with the message in the out errorString. The request type is the same one
        /// GetPlanEntityRules returns, so a fetched rule set can be passed back for deletion.
        /// </summary>
        int DeletePlanEntityRules(ApiMsg.PlanEntityRulesInfoResp request, int planId,
                                                        int userId, int localeId, out string errorString);
        /// <summary>
        /// The unnamed ValueTuple pairs an int with a response, read as Item1 and Item2. Updating
        /// the same rule returns only the response.
        /// </summary>
        ValueTuple<int, AppMsg.GenericResp> CreatePlanStorageRule(int planId, ApiMsg.CreateUpdatePlanRuleReq request, int userId, int localeId);
        ProcessingInfoBase CreateUpdatePlanEntityRule(int planId, ApiMsg.CreateUpdatePlanEntityRuleReq request, int userId, int localeId);
        AppMsg.GenericResp UpdatePlanStorageRule(int planId, ApiMsg.CreateUpdatePlanRuleReq request,int userId, int localeId);

        string GetUniqueNameForEntity(int planId, string src, CvEntitiesMsg.EntityType entityType,
                                                                                int userId, int localeId);
        int GetEdgeDriveAssociatedSubclientPolicy(int planId, int clientId, int userId, int localeId);
        int GetOEMId();

       ApiMsg.GenericResp AppPlanDeleteAssociations(int planId, int userId, int localeId);
        /// <summary>
        /// One overload of a pair: this one is looked up by attribute name and returns a
        /// PlanEntities value in its fourth element. The next takes a PlanEntities and returns a
        /// string there instead. C# picks between them by the type of the second argument.
        /// directAssoc defaults to false in both.
        /// </summary>
        ValueTuple<int, int, bool, ApiMsg.PlanEntities, string> AppPlanGetEntityValueInfo(int planId, string attrbuteName, bool directAssoc = false);
        ValueTuple<int, int, bool, string, string> AppPlanGetEntityValueInfo(int planId, ApiMsg.PlanEntities entityId, bool directAssoc = false);
        (int clientId, string engineName) GetIndexServerInfo(int userId, int cloudId = 0, int indexServerNode = 0);
        /// <summary>
        /// retention and versions are nullable, so each can be passed as null independently.
        /// logStoragePolicy is a separate bool.
        /// </summary>
        ApiMsg.GenericResp AppPlanUpdateStoragePolicyProperties(int planId, int? retention, int? versions, bool logStoragePolicy, int userId, int localeId);

        int GetMediaAgentIdByLibraryId(int planId, int libraryId);

        /// <summary>
        /// primaryCopyOnly narrows the details to one copy. The first parameter is named plan, not
        /// planId.
        /// </summary>
        AppMsg.StoragePolicyInfoResp GetStoragePolicyDetails(int plan, int storagePolicyId, bool primaryCopyOnly);

        string AppPlanGetEntityValue(int planId, string entityName, bool directAssoc = false);

        ApiMsg.GenericResp TransferEntityOwnership(ApiMsg.PlanInfo plan, CvEntitiesMsg.EntityType cvEntityType, int entityId);
        /// <summary>
        /// The int result is accompanied by out planId and the error pair. checkPlanOnEntityItself
        /// and plansubType are int switches.
        /// </summary>
        int AppPlanGetEnitityDefaultPlan(int userId, int localeId, int entityId, int entityType, int checkPlanOnEntityItself, int clientId, int plansubType, out int planId, out int errCode, out string errString);
        /// <summary>
        /// The summary comes back as XML text in xmlResp. propertyLevel controls detail.
        /// </summary>
        int AppGetClientDefaultPlanSummary(int userId, int localeId, int clientId, int propertyLevel, out string xmlResp, out int errCode, out string errString);
        int AppGetSubclientPlan(int subclientId);
        ProcessingInfoBase AppPlanGetClientsAssociated(int i_planId, int i_planType, int i_userId);
        /// <summary>
        /// Returns the plan's type and subtype together. The unnamed tuple is read as Item1 and
        /// Item2, and these values are the ones AppPlanGetDetails and AppPlanGetSummaryListV2 take.
        /// </summary>
        ValueTuple<ApiMsg.PlanType, ApiMsg.PlanSubtype> GetPlanType(int planId);
        /// <summary>
        /// skipSecurityCheck defaults to 0 when omitted through this interface. The request object
        /// x_xmlData is passed alongside the already-resolved class, type and subtype.
        /// </summary>
        ApiMsg.GetPlanDetailsResp AppPlanGetDetails(int planId, int userId, ApiMsg.PlanClass planClass,
                                                        ApiMsg.PlanType planType,
                                                        ApiMsg.PlanSubtype planSubtype,
                                                        ApiMsg.GetPlanDetailsReq x_xmlData,
                                                        int localeId, int skipSecurityCheck = 0);
        int AppPlanGetUsersAssociated(int userId);
        void UpdatePlanEdgeDriveAssociationForPlansUsers(int planId);
        /// <summary>
        /// Takes a collection of client entities, the shape GetClientsForOwners returns.
        /// </summary>
        void AssociateClientsWithPlan(ICollection<CvEntitiesMsg.ClientEntity> clients, int planId);

        /// <summary>
        /// primary chooses which copies' storage policy ids are collected for the given subclient
        /// policies.
        /// </summary>
        ICollection<int> GetAssociatedStoragePolicyIds(ICollection<AppMsg.SubClientPolicy> subclients, bool primary);

        /// <summary>
        /// Each owner is returned as an (entity type, id) pair, which GetClientsForOwners takes as
        /// input.
        /// </summary>
        ICollection<ValueTuple<CvEntitiesMsg.EntityType, int>> GetOwnersByEntity(ICollection<AppMsg.SubClientPolicy> subclients);

        ICollection<CvEntitiesMsg.ClientEntity> GetClientsForOwners(ICollection<ValueTuple<CvEntitiesMsg.EntityType, int>> owners);

        /// <summary>
        /// entityType is a list, so one call can count several entity types. companyId narrows the
        /// scope.
        /// </summary>
        ApiMsg.PlanAssociatedEntities AppPlanGetAssociatedEntitiesCount(int planId, bool detailed,
                    int companyId, List<CvEntitiesMsg.EntityType> entityType, int userId, int localeId);
        ApiMsg.GetPlanNumAssocEntitiesResp AppPlanGetNumOfAssocEntities(List<int> planIds, int userId);
        ApiMsg.CreatePlanResp AppPlanCreate(int userId, int localeId,
                                                int ownerId,
                                                ApiMsg.PlanClass planClass,
                                                ApiMsg.CreatePlanReq request);
        ApiMsg.PlanComponentErrorList AppPlanPrepareCSForACApp(int userId, int localeId, int planId, int planSubType);
        /// <summary>
        /// user is an out value. root defaults to true and admin to false when omitted through this
        /// interface.
        /// </summary>
        int AppPlanGetPlanEntitiesCreator(int planId, out CvEntitiesMsg.UserEntity user,
                                                                            int userId,
                                                                            bool root = true,
                                                                            bool admin = false);
        ApiMsg.PlanComponentErrorList AppPlanUpdate(int userId, int localeId, ApiMsg.UpdatePlanReq request);
        /// <summary>
        /// Many filters are combined in one call. planIds defaults to null when omitted through
        /// this interface.
        /// </summary>
        ApiMsg.GetPlanSummaryResp AppPlanGetSummaryListV2(ApiMsg.PlanType type,
                                                            ApiMsg.PlanSubtype subtype,
                                                            int userId,
                                                            bool ownedPlans,
                                                            bool includeComplete,
                                                            bool includeIncomplete,
                                                            bool includeDeleted,
                                                            int forUser,
                                                            int forGroup,
                                                            int forCompany,
                                                            int localeId,
                                                            List<int> planIds = null);
        ApiMsg.PlanAssociations AppPlanGetAssociations(int planId, int userId, int localeId);
        ProcessingInfoBase AppPlanGetSubclientsAssociated(int planId, ApiMsg.PlanSubtype subtype,
                                                                                        int userId, int localeId);
        ApiMsg.GenericResp AppPlanUpdateRetentions(int planId, AppMsg.NameValueMaps input, int userId, int localeId);
        ApiMsg.GenericResp UpdateStorageSnapShotOptionsOnPlan(int planId, bool enable);
        /// <summary>
        /// Returns a GenericResp, while whole-plan schedule deletion below returns a
        /// PlanComponentErrorList.
        /// </summary>
        ApiMsg.GenericResp AppPlanScheduleEntityDelete(int planId, ApiMsg.PlanEntities entity,
                                                                                    int userId, int localeId);
        ApiMsg.PlanComponentErrorList AppPlanScheduleDeleteV2(int planId, int userId, int localeId);
        /// <summary>
        /// Both addon checks return a plain int with no error detail.
        /// </summary>
        int AppPlanIsSnapAddonEnabled(int planId, int snapScheduleEnabled);
        int AppPlanCanDisableAddon(int planId, int addonType);
        int AppGetAssociatedPlanForUser(int userId, int localeId, out int planId, out string planName, out int isUserCentric, out int errorCode, out string errorMessage);
        /// <summary>
        /// Sets a plan value by entity name. The int result is accompanied by out errorCode and
        /// errorMessage.
        /// </summary>
        int AppPlanSetEntityValueV2(int planId, string entityName, string value, out int errorCode, out string errorMessage);
        int AppGetPlanForStoragePolicy(int storagePolicyId);
        /// <summary>
        /// Every output is an out value assigned on any normal return. ICVIDAEntityDbContext has a
        /// member of the same name that takes ref int? values instead, which callers must
        /// initialize first.
        /// </summary>
        int AppValidatePlanTypeForSubclient(int userId, int localeId, int subclientId, int planId,
                                                                                int planSubtype,
                                                                                int skipDCPlanCheck,
                                                                                out int o_planId,
                                                                                out string o_planName,
                                                                                out int o_planOwnerId,
                                                                                out int o_mediaAgent,
                                                                                out int o_IsMAHavePackages,
                                                                                out int dcPlanId,
                                                                                out int errCode,
                                                                                out string errString);
        /// <summary>
        /// idaType defaults to 0 when omitted through this interface.
        /// </summary>
        ApiMsg.PlanContent ApiGetPlanContent(int userId, int localeId, int planId, int idaType = 0);
        ApiMsg.GenericResp UpdatePlanFeaturesOnAssociatedClients(int planId, int userId);
        (int taskId, bool enabled) archGetBackupCopyScheduleInfo(int storagePolicyId);
        ICollection<int> GetPlanAssociatedSubclientForFS(int planId);
        IList<ApiMsg.PlanSummary> GetDerivedPlansList(int planId, bool direct, int userId, int localeId);
        /// <summary>
        /// idaType is typed as ApiMsg.PlanEntities here, whereas ApiGetPlanContent takes it as an
        /// int.
        /// </summary>
        IList<CvEntitiesMsg.SubClientEntity> GetPlansSubclients(int planId, ApiMsg.PlanEntities idaType, int userId, int localeId);
        int AppPlanCalcUpdateDescendentStatus(int planId, int userId, int localeId);
       
        /// <summary>
        /// Returns a plain int for the plan and storage policy pair, with no separate error string.
        /// </summary>
        int AppPlanValidateIndexServer(int planId, int storagePolicyId, int userId, int localeId);
    }
}
