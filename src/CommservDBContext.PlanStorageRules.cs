/*
 * Wraps the plan-related stored procedures, scalar SQL functions and queries behind typed methods
 * on the shared database context. Each method builds a command, runs it through
 * ExecuteStoredProcedure, ExecuteSelect or ExecuteScalar, and then reads the result from a return
 * value, from output or input-output parameters, or from result rows. Requests and responses that
 * travel as XML are encoded with XMLEncoder on the way in and decoded with XMLDecoder on the way
 * out. The methods keep no state between calls. Only UpdatePlanStorageRule calls another method
 * here: it reuses the storage-rule create path.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext,  ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        /// <summary>
        /// Encodes the rule request as XML and sends it as an input-output parameter of
        /// PlanRuleCreateUpdateV2. The procedure writes its response XML back into that same
        /// parameter. The first tuple item is the procedure's return value, and the second is the
        /// decoded response.
        /// </summary>
        public (int, AppMsg.GenericResp) CreatePlanStorageRule(int planId, ApiMsg.CreateUpdatePlanRuleReq create, int userId, int localeId)
        {
            SqlParameter parameter;
            SqlParameter parameter1;

            SqlCommand sqlCmd1 = new SqlCommand("PlanRuleCreateUpdateV2");
            sqlCmd1.Parameters.Add(new SqlParameter("@inUserId", System.Data.SqlDbType.Int) { Value = userId, Direction = System.Data.ParameterDirection.Input });
            sqlCmd1.Parameters.Add(new SqlParameter("@inLocaleId", System.Data.SqlDbType.Int) { Value = localeId, Direction = System.Data.ParameterDirection.Input });
            // InputOutput direction lets the procedure overwrite the request XML with its
            // response. That response is what gets decoded at the return, so this parameter must
            // not be made input-only.
            parameter1 = new SqlParameter("@inXml", System.Data.SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(create), Direction = System.Data.ParameterDirection.InputOutput };
            sqlCmd1.Parameters.Add(parameter1);
            // A ReturnValue parameter captures the procedure's RETURN status. The caller receives
            // that status as the integer rule id.
            parameter = new SqlParameter("@rv_planRuleId", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
            sqlCmd1.Parameters.Add(parameter);
            ExecuteStoredProcedure(sqlCmd1);

            // Both values are read only after the procedure has run, because SqlClient fills
            // output and return parameters during execution. The response string is decoded into a
            // fresh GenericResp and cast back with as.
            return (Convert.ToInt32(parameter.Value), XMLDecoder.ReadXml(parameter1.Value.ToString(), new AppMsg.GenericResp()) as AppMsg.GenericResp);
        }

        /// <summary>
        /// Goes down exactly the same procedure path as the create call. The integer from the
        /// return value is dropped, and only the decoded response reaches the caller.
        /// </summary>
        public AppMsg.GenericResp UpdatePlanStorageRule(int planId, ApiMsg.CreateUpdatePlanRuleReq update, int userId, int localeId)
        {
            return CreatePlanStorageRule(planId, update, userId, localeId).Item2;
        }

        /// <summary>
        /// Produces an entity name in one of two ways. When src is null, empty or whitespace, no
        /// database call is made and the result is the enum member's name joined to a new GUID, for
        /// example egEntitySubClientPolicy_ followed by 36 GUID characters. Otherwise
        /// AppGetUniqueEntityName is asked for a unique variant of src for that entity type and
        /// user, and its output replaces the GUID default.
        /// </summary>
        public string GetUniqueNameForEntity(int planId, string src, CvEntitiesMsg.EntityType entityType, int userId, int localeId)
        {
            // Interpolating an enum gives its member name. An integer value with no named member
            // prints as its number instead.
            string unique = $"{entityType}_{Guid.NewGuid()}";

            if (!string.IsNullOrWhiteSpace(src))
            {
                var sqlCmd = new SqlCommand("AppGetUniqueEntityName");
                sqlCmd.Parameters.Add(new SqlParameter("@i_entityTypeId", System.Data.SqlDbType.Int) { Value = (int)entityType, Direction = System.Data.ParameterDirection.Input });
                sqlCmd.Parameters.Add(new SqlParameter("@i_entityName", System.Data.SqlDbType.NVarChar, 1024) { Value = src, Direction = System.Data.ParameterDirection.Input });
                sqlCmd.Parameters.Add(new SqlParameter("@i_userId", System.Data.SqlDbType.Int) { Value = userId, Direction = System.Data.ParameterDirection.Input });

                // The output parameter is sized to 1024 characters, so any longer name the
                // procedure produces is cut to that length.
                var unique1 = new SqlParameter("@o_uniqueEntityName", System.Data.SqlDbType.NVarChar, 1024)
                { Value = String.Empty, Direction = System.Data.ParameterDirection.Output };
                sqlCmd.Parameters.Add(unique1);
                ExecuteStoredProcedure(sqlCmd);
                // DBNull.Value.ToString() returns an empty string. If the procedure leaves the
                // output unset, the result is therefore empty rather than the GUID name.
                unique = unique1.Value.ToString();
            }
            return unique;
        }


        /// <summary>
        /// Looks up the entityId of the subclient-policy row tied to the given client in
        /// App_EdgeDriveAssociation. The entity type is a constant formatted into the SQL text as
        /// an integer, while clientId is passed as a parameter.
        /// </summary>
        public int GetEdgeDriveAssociatedSubclientPolicy(int planId, int clientId, int userId, int localeId)
        {
            string sQuery = string.Format("SELECT entityId FROM App_EdgeDriveAssociation WHERE (entityType = {0}) AND (clientId = @clientId)", (int)CvEntitiesMsg.EntityType.egEntitySubClientPolicy);
            return ExecuteScalar<int>(sQuery, ("clientId", clientId));
        }

        /// <summary>
        /// Runs GetOEMId and returns its RETURN value. The initial Value of 0 is replaced once the
        /// procedure finishes.
        /// </summary>
        public int GetOEMId()
        {
            SqlCommand cmd = new SqlCommand("GetOEMId");
            DbParameter parameter = new SqlParameter("@return", SqlDbType.Int);
            parameter.Value = 0;
            parameter.Direction = ParameterDirection.ReturnValue;
            cmd.Parameters.Add(parameter);
            ExecuteStoredProcedure(cmd);
            return Convert.ToInt32(parameter.Value);
        }

        /// <summary>
        /// Passes the plan, user and locale to AppPlanDeleteAssociationsV2 with an XML input-output
        /// slot that starts empty. The typed ExecuteScalar overload produces the GenericResp from
        /// the executed command.
        /// </summary>
        public ApiMsg.GenericResp AppPlanDeleteAssociations(int planId, int userId, int localeId)
        {
            SqlCommand cmd = new SqlCommand("AppPlanDeleteAssociationsV2") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int) { Value = planId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.InputOutput });
            return ExecuteScalar<ApiMsg.GenericResp>(cmd);
        }

        /// <summary>
        /// Lists the analytics engines for the fixed 'EDGE Drive' type and this user, then takes
        /// the first row that passes both filters; a filter of 0 accepts any value. For example,
        /// with indexServerNode 0 and cloudId 7, the first row whose cloudId is 7 wins. If nothing
        /// matches, or no table comes back, the result is (0, "").
        /// </summary>
        public (int clientId, string engineName) GetIndexServerInfo(int userId, int cloudId = 0, int indexServerNode = 0)
        {
            int pseudoClientId = 0;
            string engineName = string.Empty;
            // userId is an int, so interpolating it yields only digits inside the EXEC text.
            string sql = $"EXEC DM2GetAllAnalyticsEngine 'EDGE Drive', {userId}";

            var dt = ExecuteSelect(sql);
            // When dt or its Rows is null, the comparison is against a null int? and evaluates to
            // false, so the loop body never runs.
            for (int i = 0; i < dt?.Rows?.Count; i++)
            {
                // The is-int checks turn DBNull, or a column of another numeric type, into 0
                // instead of throwing on the cast.
                int clientId = dt.Rows[i]["clientId"] is int ? (int)dt.Rows[i]["clientId"] : 0;
                int cid = dt.Rows[i]["cloudId"] is int ? (int)dt.Rows[i]["cloudId"] : 0;
                // The node filter is checked first. A row with a matching node but the wrong cloud
                // is skipped, and the scan moves on to the next row.
                if (indexServerNode == 0 || indexServerNode == clientId)
                {
                    if (cloudId == 0 || cloudId == cid)
                    {
                        pseudoClientId = dt.Rows[i]["indexServerClientId"] is int ? (int)dt.Rows[i]["indexServerClientId"] : 0;
                        engineName = dt.Rows[i]["engineName"] is string ? (string)dt.Rows[i]["engineName"] : string.Empty;
                        // break keeps the first match. Any later rows that also match are ignored.
                        break;
                    }
                }
            }
            return (pseudoClientId, engineName);
        }

        /// <summary>
        /// Builds an UpdatePlanSubclientsStoragePropsReq for the plan and sends it as XML to
        /// AppPlanUpdateSubclientStoragePropsV2. The response is decoded from the same input-output
        /// parameter after the procedure runs.
        /// </summary>
        public ApiMsg.GenericResp AppPlanUpdateStoragePolicyProperties(int planId, int? retention, int? versions, bool logStoragePolicy, int userId, int localeId)
        {
            // logStoragePolicy is sent as 1 or 0.
            var req = new ApiMsg.UpdatePlanSubclientsStoragePropsReq() { plan = new CvEntitiesMsg.PlanEntity { planId = planId }, logStoragePolicy = logStoragePolicy ? 1 : 0 };
            // Retention and version counts are set only when supplied. A null leaves the request
            // type's own default in place.
            if (retention.HasValue) req.retentionDays = retention.Value;
            if (versions.HasValue) req.syncFullVersions = versions.Value;
            string xml = XMLEncoder.encode(req);
            var cmd = new SqlCommand("AppPlanUpdateSubclientStoragePropsV2");
            cmd.Parameters.Add(new SqlParameter("i_userId", SqlDbType.Int) { Direction = ParameterDirection.Input, Value = userId });
            cmd.Parameters.Add(new SqlParameter("i_localeId", SqlDbType.Int) { Direction = ParameterDirection.Input, Value = localeId });
            var xmlParam = new SqlParameter("x_xmlData", SqlDbType.Xml) { Direction = ParameterDirection.InputOutput, Value = xml };
            cmd.Parameters.Add(xmlParam);
            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(xmlParam.Value.ToString(), new ApiMsg.GenericResp()) as ApiMsg.GenericResp;
        }

        /// <summary>
        /// Calls AppGetStoragePolicyInfo for one storage policy. The primaryCopyOnly flag is sent
        /// as 1 or 0, and the XML slot starts empty. The typed ExecuteScalar overload builds the
        /// StoragePolicyInfoResp.
        /// </summary>
        public AppMsg.StoragePolicyInfoResp GetStoragePolicyDetails(int planId, int storagePolicyId, bool primaryCopyOnly)
        {
            var cmd = new SqlCommand("AppGetStoragePolicyInfo");
            cmd.CommandType = CommandType.StoredProcedure;
            // The name-and-value constructor infers the SQL type from the boxed value, so both ids
            // here go as Int.
            cmd.Parameters.Add(new SqlParameter("@i_storagePolicyId", storagePolicyId));
            cmd.Parameters.Add(new SqlParameter("@i_primaryCopyOnly", primaryCopyOnly ? 1 : 0));
            cmd.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = "", Direction = ParameterDirection.InputOutput });
            return ExecuteScalar<AppMsg.StoragePolicyInfoResp>(cmd);
        }

        public string AppPlanGetEntityValue(int planId, string entityName, bool directAssoc = false)
        {
            return ExecuteScalar<string>("SELECT dbo.AppPlanGetEntityValueV2(@planId, @entityName, @mode)",
                 ("@planId", planId), ("@entityName", entityName), ("@mode", directAssoc ? 2 : 1));
        }

        /// <summary>
        /// Runs AppPlanGetPlanComponentsV2 for the plan and returns data from the first row whose
        /// column 2 equals attributeName, ignoring case. The tuple holds column 1, column 0,
        /// whether column 6 equals 2, column 5 as a PlanEntities value, and column 4. With no match
        /// the result is (0, -1, false, egNone, ""). The direct casts require each of those columns
        /// to hold a non-null value of the cast type.
        /// </summary>
        public (int, int, bool, ApiMsg.PlanEntities, string) AppPlanGetEntityValueInfo(int planId, string attributeName, bool directAssoc = false)
        {
            // planId is an int, so string.Format writes only digits into the EXEC text. The using
            // block disposes the DataTable when the scan ends, including on an early return.
            using (var dt = ExecuteSelect(string.Format("EXEC AppPlanGetPlanComponentsV2 {0}", planId)))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if (string.Compare((string)dr[2], attributeName, true) == 0)
                    {
                        return ((int)dr[1], (int)dr[0], (int)(dr[6]) == 2, (ApiMsg.PlanEntities)(dr[5]), (string)dr[4]);
                    }
                }
            }

            return (0, -1, false, ApiMsg.PlanEntities.egNone, string.Empty);
        }

        /// <summary>
        /// Same scan as the name-based overload, but it matches column 5 against the numeric value
        /// of entityId. It returns the column 2 name in place of the entity value. The not-found
        /// result is (0, -1, false, "", "").
        /// </summary>
        public (int, int, bool, string, string) AppPlanGetEntityValueInfo(int planId, ApiMsg.PlanEntities entityId, bool directAssoc = false)
        {
            using (var dt = ExecuteSelect(string.Format("EXEC AppPlanGetPlanComponentsV2 {0}", planId)))
            {
                foreach (DataRow dr in dt.Rows)
                    if ((int)dr[5] == (int)entityId)
                        return ((int)dr[1], (int)dr[0], (int)(dr[6]) == 2, (string)dr[2], (string)dr[4]);
            }
            return (0, -1, false, string.Empty, string.Empty);
        }

        public ApiMsg.GenericResp TransferEntityOwnership(ApiMsg.PlanInfo plan, CvEntitiesMsg.EntityType cvEntityType, int entityId)
        {
            var sqlCmd = new SqlCommand("sec_setCreatorForEntity");
            sqlCmd.CommandType = CommandType.StoredProcedure;
            // This nested query runs first, as its own round trip, while the parameter list is
            // still being built.
            sqlCmd.Parameters.Add(new SqlParameter("@loggedInUserId", SqlDbType.Int) { Value = ExecuteScalar<int>("SELECT TOP 1 id FROM UMUsers WHERE (flags & 0x40) <> 0"), Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@creatorRoleId", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@creatorPermissions", SqlDbType.NVarChar,-1) { Value = "", Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityType5", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityId5", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@creatorUserGroupId", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@returnCursor", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Input });
            // Dereferences plan.summary.planOwner, so the plan must arrive with its summary and
            // owner filled in.
            sqlCmd.Parameters.Add(new SqlParameter("@creatorUserId", SqlDbType.Int) { Value = plan.summary.planOwner.userId, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityType1", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? 3 : (int)cvEntityType, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityId1", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? 2 : entityId, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityType2", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? 4 : 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityId2", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? 1030 : 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityType3", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? 5 : 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityId3", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? 1 : 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityType4", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? 6 : 0, Direction = ParameterDirection.Input });
            sqlCmd.Parameters.Add(new SqlParameter("@entityId4", SqlDbType.Int) { Value = (cvEntityType == CvEntitiesMsg.EntityType.egEntitySubClientPolicy) ? entityId : 0, Direction = ParameterDirection.Input });

            // Add returns the parameter it was given. Keeping that reference lets the error code
            // and string be read back after execution.
            SqlParameter errorCode = sqlCmd.Parameters.Add(new SqlParameter("@errorCode", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.InputOutput });
            SqlParameter errorString = sqlCmd.Parameters.Add(new SqlParameter("@errorString", SqlDbType.NVarChar, -1) { Value = "", Direction = ParameterDirection.InputOutput });
            // The command runs through ExecuteSelect and the table it returns is not used. Only
            // the two input-output values feed the response.
            ExecuteSelect(sqlCmd);
            return new ApiMsg.GenericResp { errorCode = (int)errorCode.Value, errorMessage = (string)errorString.Value };
        }

        /// <summary>
        /// Resolves the default plan for an entity through AppPlanGetEnitityDefaultPlan. planId,
        /// errCode and errString come back as out values, and the same errCode is also the return
        /// value. Callers can therefore branch on the return and still read the message.
        /// </summary>
        public int AppPlanGetEnitityDefaultPlan(int userId, int localeId, int entityId, int entityType, int checkPlanOnEntityItself, int clientId, int plansubType, out int planId, out int errCode, out string errString)
        {
            var cmd = new SqlCommand("AppPlanGetEnitityDefaultPlan");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_entityType", SqlDbType.Int) { Value = entityType, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_entityId", SqlDbType.Int) { Value = entityId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_checkPlanOnEntityItself", SqlDbType.Int) { Value = checkPlanOnEntityItself, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_clientID", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_plansubType", SqlDbType.Int) { Value = plansubType, Direction = ParameterDirection.Input });

            var rsPlanId = new SqlParameter("@o_planId", SqlDbType.Int, 1024)
            { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(rsPlanId);
            // The error code is declared as NVarChar text. It is read back as a string and
            // converted to int with CVWebUtil.ConvertToType.
            var rsErrCode = new SqlParameter("@o_errCode", SqlDbType.NVarChar, 1024)
            { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(rsErrCode);
            var rsErrString = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024)
            { Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(rsErrString);
            ExecuteStoredProcedure(cmd);

            // Each output is turned into a string and then converted. A DBNull output therefore
            // arrives at the converter as an empty string.
            planId = CVWebUtil.ConvertToType<int>(rsPlanId.Value.ToString());
            errCode = CVWebUtil.ConvertToType<int>(rsErrCode.Value.ToString());
            errString = rsErrString.Value.ToString();

            return errCode;
        }

        /// <summary>
        /// Fetches the client's default-plan summary as raw XML at the requested property level. It
        /// follows the same out-parameter and error-code pattern as the default-plan lookup above:
        /// the XML is handed back undecoded, and errCode is both an out value and the return.
        /// </summary>
        public int AppGetClientDefaultPlanSummary(int userId, int localeId, int clientId, int propertyLevel, out string xmlResp, out int errCode, out string errString)
        {
            var cmd = new SqlCommand("AppGetClientDefaultPlanSummary");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_clientID", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_propertyLevel", SqlDbType.Int) { Value = propertyLevel, Direction = ParameterDirection.Input });

            // For an Output-direction parameter the initial Value of 0 is not sent. The
            // procedure's XML replaces it.
            var rsXml = new SqlParameter("@o_xmlText", SqlDbType.Xml)
            { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(rsXml);
            var rsErrCode = new SqlParameter("@o_errCode", SqlDbType.NVarChar, 1024)
            { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(rsErrCode);
            var rsErrString = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024)
            { Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(rsErrString);
            ExecuteStoredProcedure(cmd);

            xmlResp = rsXml.Value.ToString();
            errCode = CVWebUtil.ConvertToType<int>(rsErrCode.Value.ToString());
            errString = rsErrString.Value.ToString();

            return errCode;
        }

        /// <summary>
        /// Reads the 'associated plan' attribute of a subclient, comparing the name in lower case
        /// and taking only rows with modified = 0, and casts it to INT. ISNULL turns a missing row
        /// into 0. The query expects at most one matching row, because SQL Server raises an error
        /// when a scalar subquery returns more.
        /// </summary>
        public int AppGetSubclientPlan(int subclientId)
        {
            string sQuery = string.Format("SELECT ISNULL((SELECT CAST(attrVal AS INT) FROM APP_SubClientProp WHERE componentNameId = {0} AND modified=0 AND LOWER(attrName)='associated plan'), 0)", subclientId);
            return ExecuteScalar<int>(sQuery);
        }

        /// <summary>
        /// Reads type and subtype for one plan with a parameterized NOLOCK query. Each value falls
        /// back to pUnknown or pInvalid unless exactly one row came back and the stored number is a
        /// defined member of its enum. For example, zero rows or a subtype outside the enum gives
        /// pInvalid for the subtype.
        /// </summary>
        public (ApiMsg.PlanType, ApiMsg.PlanSubtype) GetPlanType(int planId)
        {
            var cmd = new SqlCommand("SELECT P.type, P.subtype FROM App_Plan P WITH(NOLOCK) WHERE id = @planId");
            cmd.Parameters.Add(new SqlParameter("@planId", SqlDbType.Int) { Value = planId });
            DataTable dtType = ExecuteSelect(cmd);

            return (
                (ApiMsg.PlanType)(dtType?.Rows?.Count == 1 && Enum.IsDefined(typeof(ApiMsg.PlanType), dtType.Rows[0][0]) ? (ApiMsg.PlanType)dtType.Rows[0][0] : ApiMsg.PlanType.pUnknown),
                (ApiMsg.PlanSubtype)(dtType?.Rows?.Count == 1 && Enum.IsDefined(typeof(ApiMsg.PlanSubtype), dtType.Rows[0][1]) ? (ApiMsg.PlanSubtype)dtType.Rows[0][1] : ApiMsg.PlanSubtype.pInvalid)
               );
        }

        /// <summary>
        /// Runs AppPlanGetClientsAssociated and hands its XML output to the
        /// IXMLMessageHelperService resolved from Provider. The procedure name and a fixed number
        /// are passed along with it, and that service's parsed object becomes the result.
        /// </summary>
        public ProcessingInfoBase AppPlanGetClientsAssociated(int i_planId, int i_planType, int i_userId)
        {
            var cmd = new SqlCommand("AppPlanGetClientsAssociated");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int) { Value = i_planId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_planType", SqlDbType.Int) { Value = i_planType, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = i_userId, Direction = ParameterDirection.Input });
            var rsXml = new SqlParameter("@o_xmlClients", SqlDbType.Xml) { Value = 0, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(rsXml);
            ExecuteStoredProcedure(cmd);
            return Provider.GetService<IXMLMessageHelperService>().ConvertToObject(rsXml.Value.ToString(), out var _, true, "AppPlanGetClientsAssociated", 1542);
        }

        /// <summary>
        /// Sends plan id, user, class, type, subtype and locale as integers, along with the request
        /// encoded as input-output XML. skipSecurityCheck defaults to 0 and is passed through
        /// unchanged. The typed ExecuteScalar overload yields the GetPlanDetailsResp.
        /// </summary>
        public ApiMsg.GetPlanDetailsResp AppPlanGetDetails(int planId, int userId, ApiMsg.PlanClass planClass, ApiMsg.PlanType planType, ApiMsg.PlanSubtype planSubtype, ApiMsg.GetPlanDetailsReq x_xmlData, int localeId, int skipSecurityCheck = 0)
        {
            var cmd = new SqlCommand("AppPlanGetDetailsV2");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int) { Value = planId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_planClass", SqlDbType.Int) { Value = (int)planClass, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_planType", SqlDbType.Int) { Value = (int)planType, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_planSubtype", SqlDbType.Int) { Value = (int)planSubtype, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("x_xmlData", System.Data.SqlDbType.Xml) { Value = XMLEncoder.encode(x_xmlData), Direction = System.Data.ParameterDirection.InputOutput });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_skipSecurityCheck", SqlDbType.Int) { Value = skipSecurityCheck, Direction = ParameterDirection.Input });
            return ExecuteScalar<ApiMsg.GetPlanDetailsResp>(cmd);
        }

        public int AppPlanGetUsersAssociated(int userId)
        {
            var cmd = new SqlCommand("AppPlanGetUsersAssociated");
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });

            var usersCount = cmd.Parameters.Add(new SqlParameter("@o_usersCount", System.Data.SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output });
            ExecuteStoredProcedure(cmd);

            return CVWebUtil.ConvertToType<int>(usersCount.Value.ToString());
        }

        /// <summary>
        /// Deletes a plan's schedules through AppPlanScheduleDeleteV2. The typed ExecuteScalar
        /// overload builds the PlanComponentErrorList from the command and its XML output.
        /// </summary>
        public ApiMsg.PlanComponentErrorList AppPlanScheduleDeleteV2(int planId, int userId, int localeId)
        {
            SqlCommand cmd = new SqlCommand("AppPlanScheduleDeleteV2") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int) { Value = planId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            var retValueXml = new SqlParameter("@o_xmlText", System.Data.SqlDbType.Xml) { Value = string.Empty, Direction = System.Data.ParameterDirection.Output };
            cmd.Parameters.Add(retValueXml);
            return ExecuteScalar<ApiMsg.PlanComponentErrorList>(cmd);
        }

        /// <summary>
        /// Both arguments are ints formatted into the SQL text, so the call carries only numeric
        /// literals; for example, (5, 1) becomes SELECT dbo.AppPlanIsSnapAddonEnabled(5,1).
        /// </summary>
        public int AppPlanIsSnapAddonEnabled(int planId, int snapScheduleEnabled)
        {
            string sql = string.Format("SELECT dbo.AppPlanIsSnapAddonEnabled({0},{1})", planId, snapScheduleEnabled);
            return ExecuteScalar<int>(sql);
        }
        /// <summary>
        /// Evaluates AppPlanCanDisableAddon for the plan and add-on type and returns the function's
        /// integer result as is. Both values are formatted into the query text as numbers.
        /// </summary>
        public int AppPlanCanDisableAddon(int planId, int addonType)
        {
            string sql = string.Format("SELECT dbo.AppPlanCanDisableAddon({0},{1})", planId, addonType);
            return ExecuteScalar<int>(sql);
        }
    }
}
