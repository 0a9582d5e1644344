/*
 * Runs stored procedures and inline SQL against SQL Server for plans and regions: plan association
 * counts, plan entity values, subclient plan validation, plan content, derived plans, region
 * create/get/update/delete, geo-sorted client lists and block-level replication data. Each method
 * builds a fresh SqlCommand, adds named parameters and hands it to an inherited helper.
 * ExecuteScalar<T> produces the typed reply, ExecuteStoredProcedure is followed by reading output
 * parameters back, and ExecuteSelect returns a DataTable whose rows are mapped by column position.
 * Request objects are serialized with XMLEncoder before being sent as XML parameters, and no
 * method here reads or writes shared fields, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using ApiMsg;
using XmlManagedMsg;
using Newtonsoft.Json;
using System.Linq;
using System.Collections;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Primitives;
using CvEntitiesMsg;
using MongoDB.Driver;
using System.Data.Common;
using Microsoft.Extensions.Caching.Memory;
using BlockReplicationMsg;
using TMMsgMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Common service database context.
    /// It contains the different DB contexts intefaces for all GALLANIX services that use the CommservDB database connection.
    /// </summary>
    public partial class CommservDBContext : DatabaseContextBase,
                                             ICVAlertDbContext,
                                             IAppFolderConfigDbContext,
                                             ICVArchiverDbContext,
                                             IBrowseDBContext,
                                             ICVClientDbContext,
                                             ICVCloudConnectorDbContext,
                                             ICommServeRESTApiDBContext,
                                             ICVCompanyDbContext,
                                             IDiscussionDbContext,
                                             IDistributedStorageDbContext,
                                             IDistributedSystemDbContext,
                                             IDM2DbContext,
                                             IEmailTemplateDbContext,
                                             IExchangeDbContext,
                                             IFirewallDbContext,
                                             ICVIDAEntityDbContext,
                                             ICViDASqlDBContext,
                                             IndexingDbContext,
                                             IIntelliSnapDbContext,
                                             IJobManagerDbContext,
                                             ILaptopClientDbContext,
                                             ILogMonitoringDbContext,
                                             ICVMCCDbContext,
                                             ICVMediaManagementDbContext,
                                             ICVMongoDBContext,
                                             IOffice365DbContext,
                                             ICVEdgePlanDbContext,
                                             ICVRegionDbContext,
                                             ICVReplicationDbContext,
                                             ICVReportsDbContext,
                                             ICVAuthDbContext,
                                             IShareDBContext,
                                             IStorageProvRESTApiDBContext,
                                             ICVTMDataContext,
                                             ICVTaskMgrUtilDBContext,
                                             ICVThirdPartyAppsDbContext,
                                             ICVTMTaskDbContext,
                                             ICVUsersDbContext,
                                             IVirtualizationDbContext,
                                             IWorkflowDbContext

    {
        /// <summary>
        /// Get the associated entities of given types of the plan.  
        /// </summary>
        /// <param name="planId">Plan Id</param>
        /// <param name="detailed">Flag to indicate whether to return detailed entity info</param>
        /// <param name="companyId">Associated entities that belong to the specified company. If 0 is supplied, no filtering of the company.</param>
        /// <param name="entityType">List of PlanEntities that filters the entity types that need to be fetched.</param>
        /// <param name="userId">User attempting to perform an operation</param>
        /// <param name="localeId">GM locale id</param>
        /// <returns>Response object of type PlanAssociatedEntities.</returns>
        public ApiMsg.PlanAssociatedEntities AppPlanGetAssociatedEntitiesCount(
            int planId,
            bool detailed,
            int companyId,
            List<CvEntitiesMsg.EntityType> entityType,
            int userId,
            int localeId)
        {
            // Declared before the request is built and assigned only once the request has been
            // encoded, so the parameter always carries the fully populated request, including the
            // company filter decided below.
            SqlParameter xmlParam = null;
            // The whole request, including caller identity, locale and the entity-type filter,
            // travels to the procedure as one XML document rather than as separate scalar
            // parameters. A true detailed flag selects ListPropertyLevels.detailed and false
            // selects basic.
            ApiMsg.PlanAssociatedEntitiesReq request = new ApiMsg.PlanAssociatedEntitiesReq
            {
                plan = new CvEntitiesMsg.PlanEntity()
                {
                    planId = planId
                },
                processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo()
                {
                    user = new CvEntitiesMsg.UserEntity()
                    {
                        userId = userId
                    },
                    locale = new CvEntitiesMsg.LocaleEntity()
                    {
                        localeId = localeId
                    }
                },
                propertyLevel = detailed ? ApiMsg.ListPropertyLevels.detailed : ApiMsg.ListPropertyLevels.basic,
                entityType = entityType
            };
            // A companyId of 0 means no company filter, so company is left null and the encoded
            // request has no company element. For example, companyId 42 produces a ProviderEntity
            // with providerId 42, and the procedure should then return only entities of that
            // company.
            if (companyId != 0)
            {
                request.company = new CvEntitiesMsg.ProviderEntity();
                request.company.providerId = companyId;
            }
            else
            {
                // The initializer above never sets company, so this assignment only makes the
                // no-filter case explicit.
                request.company = null;
            }
            // The V2 procedure takes its entire input from the single XML parameter added below.
            SqlCommand sqlCommand = new SqlCommand("AppPlanGetAssociatedEntitiesCountV2");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            SqlParameterCollection parameters = sqlCommand.Parameters;
            // InputOutput, so the same parameter carries the encoded request in. The typed result
            // comes back from ExecuteScalar rather than from this method reading xmlParam.Value.
            xmlParam = new SqlParameter("@o_xmlText", SqlDbType.Xml)
            {
                Direction = ParameterDirection.InputOutput,
                Value = XMLEncoder.encode(request)
            };
            parameters.Add(xmlParam);

            // The result type is fixed by the generic argument. This method adds no checks of its
            // own on what comes back.
            return ExecuteScalar<ApiMsg.PlanAssociatedEntities>(sqlCommand);
        }
        /// <summary>
        /// New stored procedure to get derived entities for different entities for a given plan.
        /// </summary>
        /// <param name="planIds">PlanIds</param>
        /// <param name="userId">User attempting to perform an operation</param>
        /// <returns>Response object of type GetPlanNumAssocEntitiesResp</returns>
        public ApiMsg.GetPlanNumAssocEntitiesResp AppPlanGetNumOfAssocEntities(List<int> planIds, int userId)
        {
            // Plan ids go to this procedure as one delimited string rather than as a table-valued
            // or XML parameter.
            SqlCommand sqlCommand = new SqlCommand("AppPlanGetNumOfAssocEntities");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // A null or empty list returns an empty response object without touching the database,
            // so callers get a non-null result either way.
            if (planIds != null && planIds.Count > 0)
            {
                // The ids are joined with commas and no spaces. For example, planIds [3, 7, 12]
                // become the single value "3,7,12".
                sqlCommand.Parameters.Add(new SqlParameter("@i_planIds", SqlDbType.VarChar)
                {
                    Value = string.Join(",", planIds),
                    Direction = ParameterDirection.Input
                });
            }
            else
            {
                return new ApiMsg.GetPlanNumAssocEntitiesResp();
            }

            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int)
            {
                Value = userId,
                Direction = ParameterDirection.Input
            });

            // The XML parameter starts as an empty string and is InputOutput, so nothing
            // meaningful is sent in on it. Only userId and the id string carry input.
            sqlCommand.Parameters.Add(new SqlParameter("@o_xmlText", SqlDbType.Xml)
            {
                Value = "",
                Direction = ParameterDirection.InputOutput
            });

            // The response object is produced by ExecuteScalar from this command. The method does
            // not inspect the XML parameter afterwards.
            return ExecuteScalar<ApiMsg.GetPlanNumAssocEntitiesResp>(sqlCommand);
        }

        /// <summary>
        /// Set an entity value on the plan.
        /// </summary>
        /// <param name="planId">Plan Id</param>
        /// <param name="entityName">Entity name to set on the plan</param> 
        /// <param name="entityValue">Value to set for the entity</param>
        /// <returns>errorId</returns>
        public int AppPlanSetEntityValueV2(int planId,
                                           string entityName,
                                           string entityValue,
                                           out int errorCode,
                                           out string errorMessage)
        {
            // CommandType is not set on this command. The procedure name and parameter names below
            // are the only things that identify the call.
            SqlCommand sqlCommand = new SqlCommand("AppPlanSetEntityValueV2");

            // Without an explicit SqlDbType, the parameter type is inferred from the boxed int
            // value.
            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_planId",
                Value = planId
            });

            // With Size fixed at 1024, at most 1024 characters of the entity name are sent. The
            // VarChar type also means the text goes as non-Unicode.
            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_entityName",
                SqlDbType = SqlDbType.VarChar,
                Size = 1024,
                Value = entityName
            });

            // The value follows the same 1024-character, non-Unicode limit as the entity name.
            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_value",
                SqlDbType = SqlDbType.VarChar,
                Size = 1024,
                Value = entityValue
            });

            // Output-only parameters are read back after execution. The initial Value of 0 sets no
            // input, and the explicit Int type ties the output's width down.
            SqlParameter ierrcode = new SqlParameter
            {
                ParameterName = "@o_errorCode",
                SqlDbType = SqlDbType.Int,
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(ierrcode);

            // Variable-length output parameters need an explicit Size for SqlClient to allocate
            // room for the returned text. Here up to 1024 characters of the message come back.
            SqlParameter ierrmsg = new SqlParameter
            {
                ParameterName = "@o_errorMsg",
                SqlDbType = SqlDbType.NVarChar,
                Size = 1024,
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(ierrmsg);
            // Output parameter values are only populated after this call returns, so the reads
            // below must stay after it.
            ExecuteStoredProcedure(sqlCommand);

            // The code is routed through ToString and CVWebUtil.ConvertToType<int> rather than a
            // direct cast. The same number is both written to errorCode and returned, so callers
            // can use either.
            errorCode = CVWebUtil.ConvertToType<int>(ierrcode.Value.ToString());
            errorMessage = ierrmsg.Value.ToString();
            return errorCode;
        }

        /// <summary>
        /// Stored procedure to validate plantype for subclients.
        /// </summary>
        /// <param name="userId">User attempting to perform an operation</param>
        /// <param name="localeId">GM locale id</param>
        /// <param name="subclientId">Client or Subclient Id </param>
        /// <param name="planId">Plan Id</param>
        /// <param name="planSubtype">Plan serverType</param>
        /// <param name="skipDCPlanCheck">SkipDCPlanCheck</param>
        /// <param name="o_planId">int output. planId of the plan applied on subclient.</param>
        /// <param name="planName">str output. planName of the plan applied on subclient.</param>
        /// <param name="planOwnerId">int output. Plan owner Id of the plan which is applied on subclient.</param>
        /// <param name="mediaAgent">int output. Media Agent Id of the plan which is applied on subclient.</param>
        /// <param name="isMAHavePackages">int output. isMAHavePackages of the plan which is applied on subclient.</param>
        /// <param name="dcPlanId">int output. Data CCentral planId of the plan which is applied on subclient.</param>
        /// <param name="errCode">int output. Error Code.</param>
        /// <param name="errString">str output. Error String.</param>
        /// <returns>PlanType</returns>
        public int AppValidatePlanTypeForSubclient(int userId,
                                      int localeId,
                                      int subclientId,
                                      int planId,
                                      int planSubtype,
                                      int skipDCPlanCheck,
                                      out int o_planId,
                                      out string planName,
                                      out int planOwnerId,
                                      out int mediaAgent,
                                      out int isMAHavePackages,
                                      out int dcPlanId,
                                      out int errCode,
                                      out string errString
                                      )
        {
            // CommandType is not set here. All six inputs and eight outputs are bound by name.
            SqlCommand sqlCommand = new SqlCommand("AppValidatePlanTypeForSubclient");

            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int)
            {
                Value = userId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int)
            {
                Value = localeId,
                Direction = ParameterDirection.Input
            });

            // The subclient, plan, subtype and skip-flag parameters carry no SqlDbType, so each is
            // typed from its boxed int value.
            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_subClientId",
                Value = subclientId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_planId",
                Value = planId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_planSubType",
                Value = planSubtype,
                Direction = ParameterDirection.Input
            });

            // skipDCPlanCheck is passed through as an int, not a bool, so whatever flag values the
            // procedure accepts reach it unchanged.
            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_skipDCPlanCheck",
                Value = skipDCPlanCheck,
                Direction = ParameterDirection.Input
            });

            // The eight output parameters are kept in locals so their values can be read after
            // ExecuteStoredProcedure. Numeric outputs are typed as Int from their initial Value of
            // 0.
            SqlParameter iplanid = new SqlParameter
            {
                ParameterName = "@o_planId",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(iplanid);

            // Both string outputs, plan name and error string, get NVarChar with Size 1024 because
            // SqlClient needs a size to return variable-length text. Longer text from the
            // procedure would not fit.
            SqlParameter iplanname = new SqlParameter
            {
                ParameterName = "@o_planName",
                SqlDbType = SqlDbType.NVarChar,
                Size = 1024,
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(iplanname);


            SqlParameter iownerid = new SqlParameter
            {
                ParameterName = "@o_planOwnerId",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(iownerid);


            SqlParameter imediaagentid = new SqlParameter
            {
                ParameterName = "@o_mediaAgentId",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(imediaagentid);


            SqlParameter imediaagentpackages = new SqlParameter
            {
                ParameterName = "@o_isMAHavePackages",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(imediaagentpackages);


            SqlParameter idcplanid = new SqlParameter
            {
                ParameterName = "@o_dcPlanId",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(idcplanid);

            SqlParameter ierrcode = new SqlParameter
            {
                ParameterName = "@o_errCode",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(ierrcode);

            SqlParameter ierrstr = new SqlParameter
            {
                ParameterName = "@o_errString",
                SqlDbType = SqlDbType.NVarChar,
                Size = 1024,
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(ierrstr);

            // All out arguments are assigned only after execution, from the parameter values the
            // procedure left behind.
            ExecuteStoredProcedure(sqlCommand);

            // Each numeric output is converted through its string form with
            // CVWebUtil.ConvertToType<int>. Each string output is taken as ToString of the
            // parameter value.
            o_planId = CVWebUtil.ConvertToType<int>(iplanid.Value.ToString());
            planName = iplanname.Value.ToString();
            planOwnerId = CVWebUtil.ConvertToType<int>(iownerid.Value.ToString());
            mediaAgent = CVWebUtil.ConvertToType<int>(imediaagentid.Value.ToString());
            isMAHavePackages = CVWebUtil.ConvertToType<int>(imediaagentpackages.Value.ToString());
            dcPlanId = CVWebUtil.ConvertToType<int>(idcplanid.Value.ToString());
            errCode = CVWebUtil.ConvertToType<int>(ierrcode.Value.ToString());
            errString = ierrstr.Value.ToString();

            // The return value is the error code, the same value placed in errCode, and not any of
            // the plan fields read above.
            return errCode;
        }

        /// <summary>
        /// Get the ids of the file system subclients associated with the plan.
        /// </summary>
        /// <param name="planId">Plan Id</param>
        /// <returns>Subclient ids</returns>
        public ICollection<int> GetPlanAssociatedSubclientForFS(int planId)
        {
            // The plan association is stored as text in attrval, so the int plan id is cast to
            // NVARCHAR(32) for the comparison. Only rows with modified=0 and attrname 'Associated
            // Plan' count. The second join keeps only applications whose appTypeId is listed under
            // appGroupId 35 in APP_AppTypeGroupAssoc.
            string cmd = @"SELECT AAP.id FROM App_SubclientProp ASCP WITH (NOLOCK)
            INNER JOIN APP_Application AAP  WITH (NOLOCK)
            ON ASCP.componentnameid=AAP.id
            AND ASCP.attrname='Associated Plan' 
            AND ASCP.modified=0
            AND ASCP.attrval=CAST(@planId AS NVARCHAR(32))
            INNER JOIN APP_AppTypeGroupAssoc AATG WITH(NOLOCK) 
            ON AATG.appGroupId=35 
            AND AATG.appTypeId=AAP.appTypeId";
            
            SqlCommand sqlCommand = new SqlCommand(cmd);
            // The plan id is sent as a typed parameter and converted inside SQL, so no plan value
            // is concatenated into the query text.
            sqlCommand.Parameters.Add(new SqlParameter("@planId", SqlDbType.Int) { Value = planId });

            var dt = ExecuteSelect(sqlCommand);
            var result = new List<int>();  
            // The loop bound treats a null Rows collection as zero rows, giving an empty list.
            // Each row's first column, AAP.id, is unboxed directly as int.
            for (int rowIdx = 0; rowIdx < (dt.Rows?.Count ?? 0); rowIdx++)
            {               
                result.Add((int) dt.Rows[rowIdx][0]);
            }
            return result;
            
        }

        /// <summary>
        /// Get the content for a given plan.
        /// </summary>
        /// <param name="userId">User attempting to perform an operation</param>
        /// <param name="localeId">GM locale id</param>
        /// <param name="planId">Plan Id</param>
        /// <returns>Response object of type PlanContent.</returns>
        public ApiMsg.PlanContent ApiGetPlanContent(int userId,
                                                     int localeId,
                                                     int planId,
                                                     int idaType = 0)
        {
            // The procedure takes user, locale, plan and IDA type as four scalar inputs and
            // returns its reply through an XML output parameter.
            SqlCommand sqlCommand = new SqlCommand("AppGetPlanContent");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int)
            {
                Value = userId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int)
            {
                Value = localeId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int)
            {
                Value = planId,
                Direction = ParameterDirection.Input
            });

            // The IDA type is sent as text, not as an int. For example, the default idaType of 0
            // is sent as the string "0".
            sqlCommand.Parameters.Add(new SqlParameter("@i_idaType", SqlDbType.NVarChar)
            {
                Value = idaType.ToString(),
                Direction = ParameterDirection.Input
            });

            // This output-only XML parameter has no Size. The typed PlanContent comes back through
            // ExecuteScalar.
            SqlParameter xmlParam = new SqlParameter()
            {
                ParameterName = "@o_xmlResp",
                Value = string.Empty,
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Xml
            };
            sqlCommand.Parameters.Add(xmlParam);

            return ExecuteScalar<ApiMsg.PlanContent>(sqlCommand);
        }

        /// <summary>
        /// Update the plan features on the clients associated with the plan.
        /// </summary>
        /// <param name="planId">Plan Id</param>
        /// <param name="userId">User attempting to perform an operation</param>
        /// <returns>Response object of type GenericResp.</returns>
        public ApiMsg.GenericResp UpdatePlanFeaturesOnAssociatedClients(int planId,int userId)
        {
            // The V2 procedure takes only the plan and the acting user. Its outcome comes back as
            // a GenericResp through the XML output parameter below.
            SqlCommand sqlCommand = new SqlCommand("AppPlanUpdateClientFeaturesV2");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // Adding Input Parameters to SQL Command Object.
            sqlCommand.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int)
            {
                Value = planId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int)
            {
                Value = userId,
                Direction = ParameterDirection.Input
            });

            // Value is set to an empty string, but the direction is Output, so nothing is sent in
            // on this parameter.
            sqlCommand.Parameters.Add(new SqlParameter("@o_xmlResult", SqlDbType.Xml)
            {
                Value = "",
                Direction = ParameterDirection.Output
            });

            return ExecuteScalar<ApiMsg.GenericResp>(sqlCommand);
        }


        /// <summary>
        /// Validates the availability of a mediaagent for the selected storage pool. This will also return the indexserver 
        /// associated to the mediaagent.
        /// </summary>
        /// <param name="planId">Id of the plan that is being saved</param>
        /// <param name="storagePolicyId">Storage pool id selected for the DC Plan.</param>
        /// <param name="userId">Id of the user performaing the operation.</param>
        /// <param name="localeId">Id of the clients locale</param>
        /// <returns>Returns 0 for invalid, 1 for valid mediaagent</returns>
        public int AppPlanValidateIndexServer(int planId, 
            int storagePolicyId, 
            int userId, 
            int localeId)
        {
            // The plan and storage policy ids are logged before the call. Together with the
            // response log after it, a call can be traced from request to result.
            Logger.Write(Severity.Flow, string.Format("[{0}]: [{1}] Validating storage type and copy before selecting index server",
                                                       planId, storagePolicyId), nameof(AppPlanValidateIndexServer));

            SqlCommand sqlCommand = new SqlCommand("AppPlanValidateIndexServer");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // Adding Input Parameters to SQL Command Object.
            sqlCommand.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int)
            {
                Value = planId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int)
            {
                Value = userId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_storagePolicyId",
                Value = storagePolicyId,
                Direction = ParameterDirection.Input
            });
            // Despite the name ierrstr, this parameter holds the @o_isvalid output that becomes
            // the method's return value.
            SqlParameter ierrstr = new SqlParameter
            {
                ParameterName = "@o_isvalid",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(ierrstr);

            // The error code and message outputs are logged after execution but not returned, so
            // callers only see the validity flag.
            SqlParameter ierrcode = new SqlParameter
            {
                ParameterName = "@o_errorCode",
                Value = 0,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(ierrcode);

            SqlParameter imsgstr = new SqlParameter
            {
                ParameterName = "@o_errorMsg",
                SqlDbType = SqlDbType.NVarChar,
                Size = 1024,
                Value = string.Empty,
                Direction = ParameterDirection.Output
            };
            sqlCommand.Parameters.Add(imsgstr);

           // Output values are only available after this call, and both the log line and the
           // return value read them.
           ExecuteStoredProcedure(sqlCommand);

            Logger.Write(Severity.Verbose, string.Format("[{0}]: [{1}] Response from SP: [{2}] [{3}] [{4}]",
                planId, storagePolicyId, ierrstr.Value.ToString(), ierrcode.Value.ToString(),
                imsgstr.Value.ToString()), nameof(AppPlanValidateIndexServer));

            // The validity output is converted through its string form. Per the method's contract,
            // 1 means a valid media agent and 0 means invalid.
            return CVWebUtil.ConvertToType<int>(ierrstr.Value.ToString());
        }
        /// <summary>
        /// Get schedule info for plan
        /// </summary>
        /// <param name="storagePolicyId">storage policy id</param>
        /// <returns>Returns task id and if enabled</returns>
        public (int taskId, bool enabled) archGetBackupCopyScheduleInfo(int storagePolicyId)
        {
            // The second column computes the enabled flag bitwise from disabled. disabled 0 gives
            // ~0 = -1 and 1 & -1 = 1, so enabled. disabled 1 gives ~1 = -2 and 1 & -2 = 0, so not
            // enabled. Only the low bit of disabled matters here. The query keeps only tasks
            // linked to the policy, not deleted, and having a subtask of operation type 4028.
            string cmd =
            @"SELECT T.taskId, (1 & (~T.disabled))
                            FROM TM_AssocEntity AE WITH(NOLOCK)
                            INNER JOIN TM_Task T WITH(NOLOCK) ON AE.taskId = T.taskId
                            INNER JOIN TM_SubTask ST WITH(NOLOCK) ON ST.taskId = T.taskId
                                  AND ST.operationType = 4028 /*TASK_OPERATION_TYPE_SNAP_TO_TAPE*/
                            WHERE AE.policyId = @i_policyId
                            AND T.deleted = 0";

            SqlCommand sqlCommand = new SqlCommand(cmd);
            sqlCommand.Parameters.Add(new SqlParameter("@i_policyId", SqlDbType.Int) { Value = storagePolicyId });

            // Fetch data                                 
            var dt = ExecuteSelect(sqlCommand);

            int taskId = 0;
            // A result is taken only when exactly one row matches. Zero rows, more than one row or
            // a null table leave taskId at 0.
            if (dt?.Rows?.Count == 1)
            {
                taskId = (int)dt.Rows[0][0];
            }

            int taskEnabled = 0;
            // The same exactly-one-row rule applies to the flag, so an ambiguous or empty result
            // yields (0, false).
            if (dt?.Rows?.Count == 1)
            {
                taskEnabled = (int)dt.Rows[0][1];
            }

            // Only a computed value of exactly 1 counts as enabled.
            return (taskId, taskEnabled == 1);
        }

        /// <summary>
        /// Get the list of derived plans (up-next) for the given plan
        /// </summary>
        /// <param name="planId">Plan Id</param>
        /// <param name="direct">Whether it should fetch the direct decendant up-nexts</param>
        /// <param name="userId">User attempting to perform an operation</param>
        /// <param name="localeId">Locale Id</param>
        /// <returns>IList<ApiMsg.PlanSummary></returns>
        public IList<ApiMsg.PlanSummary> GetDerivedPlansList(
           int planId,
           bool direct,
           int userId, 
           int localeId)
        {
            // Before calling the procedure, a user id of -1 is replaced in SQL by the first
            // UMUSERS id whose flags contain bit 0x040. Any other user id passes through
            // unchanged. If no user matches, the subquery yields NULL and that is passed as the
            // user. Running this as one batch keeps the substitution and the EXEC on the same
            // connection.
            string cmd =
                 @"DECLARE @userId INT = IIF( @i_userId = -1, (SELECT TOP 1 ISNULL(id, 0) FROM UMUSERS (NOLOCK) WHERE (flags & 0x040) =  0x040), @i_userId);
                            EXEC AppPlanGetDerivedPlansV2 @i_planId, @i_inheritanceType, @userId, @i_localeId;";

            SqlCommand sqlCommand = new SqlCommand(cmd);
            // CommandType.Text is required because the batch declares a variable before the EXEC,
            // which a stored-procedure command cannot express.
            sqlCommand.CommandType = CommandType.Text;
            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId });
            sqlCommand.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int) { Value = planId });
            // direct selects PlanInheritanceType.Direct, and false selects
            // PlanInheritanceType.All, so descendants at every level are requested.
            sqlCommand.Parameters.Add(new SqlParameter("@i_inheritanceType", SqlDbType.Int) { Value = direct ? (int)ApiMsg.PlanInheritanceType.Direct : (int)ApiMsg.PlanInheritanceType.All });
            sqlCommand.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId });

            IList<ApiMsg.PlanSummary> plans = new List<ApiMsg.PlanSummary>();

            // Fetch data
            DataTable dataTable = ExecuteSelect(sqlCommand);
            // Rows are mapped by position: 0 and 1 are the derived plan's id and name, 2 and 3 are
            // its parent's id and name. Null names become empty strings. Field<int> throws on a
            // null id, so both id columns must be non-null.
            foreach (DataRow row in dataTable.Rows)
            {
                plans.Add(new ApiMsg.PlanSummary()
                {
                    plan = new CvEntitiesMsg.PlanEntity()
                    {
                        planId = row.Field<int>(0),
                        planName = row.IsNull(1) ? string.Empty : row.Field<string>(1)
                    },
                    parent = new CvEntitiesMsg.PlanEntity()
                    {
                        planId = row.Field<int>(2),
                        planName = row.IsNull(3) ? string.Empty : row.Field<string>(3)
                    }
                });
            }

            return plans;
        }
        /// <summary>
        /// Returns the subclient associated with the plan and idatype.
        /// </summary>
        /// <param name="planId">Id of the plan</param>
        /// <param name="idaType">Idatype filed for which we want to get the subclient details</param>
        /// <returns>Subclients associated with the plan</returns>
        public IList<CvEntitiesMsg.SubClientEntity> GetPlansSubclients(
           int planId,
           ApiMsg.PlanEntities idaType,
           int userId,
           int localeId)
        {
            List<CvEntitiesMsg.SubClientEntity> subclientEntities = new List<CvEntitiesMsg.SubClientEntity>();
            // The join condition does the filtering. An application row matches when its backupSet
            // equals the attribute value stored for the given plan under the chosen attribute
            // name.
            string cmd = @"SELECT SC.id, subclientName 
                                 FROM APP_Application SC WITH(NOLOCK) INNER JOIN App_PlanProp PP WITH(NOLOCK) ON componentNameId = @planId    AND
                                                                                                                 attrName = @attrName         AND
                                                                                                                 SC.backupSet = PP.attrVal";
            // The attribute name is picked from the IDA type. ServerSubclient maps to "Subclient
            // policy 4", OracleSubclient to "Subclient policy 3" and LaptopSubclient to "Subclient
            // policy 2". Every other value falls through to the fixed GUID string.
            var dt = ExecuteSelect(cmd,
                ("@planId", planId),
                ("@attrName", (idaType == ApiMsg.PlanEntities.ServerSubclient ? "Subclient policy 4" :
                (idaType == ApiMsg.PlanEntities.OracleSubclient ? "Subclient policy 3" :
                (idaType == ApiMsg.PlanEntities.LaptopSubclient ? "Subclient policy 2" :
                "060F137A-21B5-4A0A-AF34-B9E998B7BEE6")))));

            // Column 0 is the subclient id and column 1 its name. A null name comes through as
            // null, because Field<string> does not substitute an empty string.
            foreach (DataRow row in dt.Rows)
            {
                subclientEntities.Add(new CvEntitiesMsg.SubClientEntity()
                {
                    subclientId = row.Field<int>(0),
                    subclientName = row.Field<string>(1),
                });
            }
            return subclientEntities;
        }

        /// <summary>
        /// Calculate and update the status of the descendent plans of the given plan.
        /// </summary>
        /// <param name="planId">Plan Id</param>
        /// <param name="userId">User attempting to perform an operation</param>
        /// <param name="localeId">Locale Id</param>
        /// <returns>Return value of the stored procedure</returns>
        public int AppPlanCalcUpdateDescendentStatus(int planId, int userId, int localeId)
        {
            // Only the plan id is sent to the V2 procedure. The result is the procedure's integer
            // return code, captured through a ReturnValue parameter.
            SqlCommand sqlCommand = new SqlCommand("AppPlanCalcUpdateDescendentStatusV2");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int)
            {
                Value = planId,
                Direction = ParameterDirection.Input
            });

            // A ReturnValue parameter receives the procedure's RETURN status. Its name is not
            // bound to any procedure argument.
            var p_returnValue = sqlCommand.Parameters.Add(new SqlParameter("@rv", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });

            ExecuteStoredProcedure(sqlCommand);
            // Convert.ToInt32 turns the boxed return value into the method's result. It must run
            // after execution, when the value has been filled in.
            return Convert.ToInt32(p_returnValue.Value);
        }

        // Enables or disables snapshot options on a plan through a stored procedure and wraps the
        // procedure's error code and message in a GenericResp. The bool is sent as 1 or 0.
        public ApiMsg.GenericResp UpdateStorageSnapShotOptionsOnPlan(int planId, bool enable)
        {
            SqlCommand sqlCommand = new SqlCommand("AppPlanUpdateSnapShotOptions");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.Add(new SqlParameter("@i_planId", SqlDbType.Int)
            {
                Value = planId,
                Direction = ParameterDirection.Input
            });

            sqlCommand.Parameters.Add(new SqlParameter("@i_enable", SqlDbType.Int)
            {
                Value = enable ? 1 : 0,
                Direction = ParameterDirection.Input
            });

            // Both error parameters are InputOutput with initial values of 0 and "". A size of -1
            // makes the error string NVARCHAR(MAX), so the message is not cut to a fixed length.
            var p_errorCode = sqlCommand.Parameters.Add(new SqlParameter("@o_errorCode", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.InputOutput });
            var p_errorString = sqlCommand.Parameters.Add(new SqlParameter("@o_errorString", SqlDbType.NVarChar, -1) { Value = "", Direction = ParameterDirection.InputOutput });

            ExecuteStoredProcedure(sqlCommand);
            // The outputs are cast directly to int and string. The response reflects whatever the
            // procedure left in the two parameters.
            return new ApiMsg.GenericResp
            {
                errorCode = (int)p_errorCode.Value,
                errorMessage = (string)p_errorString.Value
            };
        }

        // Fetches regions: the request is XML-encoded and passed with the user and locale ids to
        // the procedure, and the typed RegionResp comes from ExecuteScalar. The other region
        // methods below follow the same shape and differ only in procedure name and request type.
        public ApiMsg.RegionResp GetRegions(int userId, int localeId, ApiMsg.GetRegionReq request)
        {
            var inXml = XMLEncoder.encode(request);
            SqlCommand sqlCommand = new SqlCommand("RegionGet");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // Adding input parameters
            SqlParameter userIdParam = new SqlParameter()
            {
                ParameterName = "@inUserId",
                Value = userId,
                Direction = ParameterDirection.Input,
                SqlDbType = SqlDbType.Int
            };

            SqlParameter localeIdParam = new SqlParameter()
            {
                ParameterName = "@inLocaleId",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = localeId
            };

            SqlParameter inxmlParam = new SqlParameter()
            {
                ParameterName = "@inXml",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Input,
                Value = inXml
            };

            sqlCommand.Parameters.Add(userIdParam);
            sqlCommand.Parameters.Add(localeIdParam);
            sqlCommand.Parameters.Add(inxmlParam);
            // The parameters are added after all three are built. Stored-procedure parameters are
            // bound by name, so the order of these Add calls does not change the call.
            return this.ExecuteScalar<ApiMsg.RegionResp>(sqlCommand);
        }
        // Deletes a region. The encoded DeleteRegionReq is input-only, and the outcome returns as
        // a RegionResp from ExecuteScalar.
        public ApiMsg.RegionResp DeleteRegion(int userId, int localeId, ApiMsg.DeleteRegionReq request)
        {
            var inXml = XMLEncoder.encode(request);
            SqlCommand sqlCommand = new SqlCommand("RegionDelete");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // Adding input parameters
            SqlParameter userIdParam = new SqlParameter()
            {
                ParameterName = "@inUserId",
                Value = userId,
                Direction = ParameterDirection.Input,
                SqlDbType = SqlDbType.Int
            };

            SqlParameter localeIdParam = new SqlParameter()
            {
                ParameterName = "@inLocaleId",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = localeId
            };

            SqlParameter inxmlParam = new SqlParameter()
            {
                ParameterName = "@inXml",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Input,
                Value = inXml
            };

            sqlCommand.Parameters.Add(userIdParam);
            sqlCommand.Parameters.Add(localeIdParam);
            sqlCommand.Parameters.Add(inxmlParam);
            return this.ExecuteScalar<ApiMsg.RegionResp>(sqlCommand);
        }
        // Creates a region from the encoded CreateRegionReq. Like the other region calls, nothing
        // is read back from the parameters themselves.
        public ApiMsg.RegionResp CreateRegion(int userId, int localeId, ApiMsg.CreateRegionReq request)
        {
            var inXml = XMLEncoder.encode(request);
            SqlCommand sqlCommand = new SqlCommand("RegionCreate");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // Adding input parameters
            SqlParameter userIdParam = new SqlParameter()
            {
                ParameterName = "@inUserId",
                Value = userId,
                Direction = ParameterDirection.Input,
                SqlDbType = SqlDbType.Int
            };

            SqlParameter localeIdParam = new SqlParameter()
            {
                ParameterName = "@inLocaleId",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = localeId
            };

            SqlParameter inxmlParam = new SqlParameter()
            {
                ParameterName = "@inXml",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Input,
                Value = inXml
            };

            sqlCommand.Parameters.Add(userIdParam);
            sqlCommand.Parameters.Add(localeIdParam);
            sqlCommand.Parameters.Add(inxmlParam);
            return this.ExecuteScalar<ApiMsg.RegionResp>(sqlCommand);
        }
        // Updates a region from the encoded UpdateRegionReq using the same three inputs as the
        // create, get and delete calls.
        public ApiMsg.RegionResp UpdateRegion(int userId, int localeId, ApiMsg.UpdateRegionReq request)
        {
            var inXml = XMLEncoder.encode(request);
            SqlCommand sqlCommand = new SqlCommand("RegionUpdate");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // Adding input parameters
            SqlParameter userIdParam = new SqlParameter()
            {
                ParameterName = "@inUserId",
                Value = userId,
                Direction = ParameterDirection.Input,
                SqlDbType = SqlDbType.Int
            };

            SqlParameter localeIdParam = new SqlParameter()
            {
                ParameterName = "@inLocaleId",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = localeId
            };

            SqlParameter inxmlParam = new SqlParameter()
            {
                ParameterName = "@inXml",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Input,
                Value = inXml
            };

            sqlCommand.Parameters.Add(userIdParam);
            sqlCommand.Parameters.Add(localeIdParam);
            sqlCommand.Parameters.Add(inxmlParam);
            return this.ExecuteScalar<ApiMsg.RegionResp>(sqlCommand);
        }

        /// <summary>
        /// Calls DB sp to get geographically closest client to the source client based on defined rules/preferences
        /// </summary>
        /// <param name="sourceEntityId">Source Entity Id</param>
        /// <param name="sourceEntityType">Source Entity Type</param>
        /// <param name="destClientIds">Destination Client Ids that must be evaluated against</param>
        /// <returns>Sorted list of the destination clients</returns>
        public ApiMsg.ClientList GetSortedListBasedOnClosestGeoLocation(int sourceEntityId, int sourceEntityType, List<int> destClientIds)
        {
            // The destination ids are wrapped into a ClientList so the procedure gets them as XML.
            // The order of destClientIds is the order sent.
            ApiMsg.ClientList sortedList = new ApiMsg.ClientList
            {
                clients = new List<ApiMsg.ClientOrder>()
            };

            // destClientIds must not be null. An empty list still calls the procedure, with a list
            // that holds no clients. For example, ids [5, 9] become two ClientOrder entries with
            // clientId 5 and 9.
            foreach(var client in destClientIds)
            {
                sortedList.clients.Add(new ApiMsg.ClientOrder
                {
                    client = new CvEntitiesMsg.ClientEntity
                    {
                        clientId = client
                    }
                });
            }
            var inXml = XMLEncoder.encode(sortedList);
            SqlCommand sqlCommand = new SqlCommand("RegionRuleEvaluator");
            sqlCommand.CommandType = CommandType.StoredProcedure;

            // Adding input parameters
            SqlParameter entityIdParam = new SqlParameter()
            {
                ParameterName = "@i_entityId",
                Value = sourceEntityId,
                Direction = ParameterDirection.Input,
                SqlDbType = SqlDbType.Int
            };

            SqlParameter entityTypeParam = new SqlParameter()
            {
                ParameterName = "@i_entityType",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = sourceEntityType
            };

            // InputOutput: the same XML parameter carries the unsorted client list in. The sorted
            // ClientList is returned by ExecuteScalar.
            SqlParameter xmlParam = new SqlParameter()
            {
                ParameterName = "@o_xml",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.InputOutput,
                Value = inXml
            };

            sqlCommand.Parameters.Add(entityIdParam);
            sqlCommand.Parameters.Add(entityTypeParam);
            sqlCommand.Parameters.Add(xmlParam);

            return this.ExecuteScalar<ApiMsg.ClientList>(sqlCommand);
        }

        /// <summary>
        /// Get the block level replication statistics.
        /// </summary>
        /// <param name="xmlReq">Request xml</param>
        /// <returns>the BlockReplicationInfo object</returns>
        public BlockReplicationMsg.BlockReplicationInfo GetReplicationStatistics(string xmlReq)
        {
            SqlCommand sqlCommand = new SqlCommand("BLRGetReplicationStats");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            // This SqlParameter constructor takes a name and a value, and infers the parameter
            // type from the string. The request XML is passed through as given, with no encoding
            // here.
            sqlCommand.Parameters.Add(new SqlParameter("@i_xmlString", (object)xmlReq));
            return this.ExecuteScalar<BlockReplicationMsg.BlockReplicationInfo>(sqlCommand);
        }

        /// <summary>
        /// Get the task info for a blr task based on replication group id.
        /// </summary>
        /// <param name="repGroupId">replication group id</param>
        /// <returns>the TaskInfo object</returns>
        public TMMsgMsg.TaskInfo getBlrPairTaskInfo(int repGroupId)
        {
            //Currently fetches blr task info directly from db.
            string cmd =
                    "SELECT attrXML FROM App_ReplicationGroupProp WITH(NOLOCK) WHERE componentNameId = @repGroupId AND attrName = 'Virtual Server Block Level Replication Restore XML' ";

            // Only the first row's attrXML is used, even if several rows match.
            var dt = ExecuteSelect(cmd, ("@repGroupId", repGroupId));
            if (dt?.Rows?.Count > 0)
            {
                object value = dt.Rows[0][0];
                // A NULL attrXML yields null without logging. Only the no-rows case below writes a
                // log line.
                if (value != DBNull.Value)
                {
                    TMMsgMsg.TaskInfo blrTaskInfo = new TMMsgMsg.TaskInfo();
                    // The stored XML is decoded into a fresh TaskInfo.
                    XMLDecoder.ReadXml((string)value, blrTaskInfo);
                    return blrTaskInfo;
                }
            }
            else
            {
                Logger.Write(Severity.Verbose, "db call to get blrtaskInfo template of a replication group retrieved no data", nameof(getBlrPairTaskInfo));
            }
            // Reached when no rows match or the first row's XML is NULL. Callers must handle a
            // null TaskInfo.
            return null;
        }
    }
}
