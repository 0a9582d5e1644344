/*
 * Maps calls from many database-context interfaces onto CommServe stored procedures and inline
 * SQL, one method per operation, sharing no state beyond the inherited execution helpers and the
 * logger. Most methods serialize a request message to XML with XMLEncoder and pass it as an Xml
 * parameter. They then run it through ExecuteStoredProcedure, ExecuteScalar or ExecuteSelect and
 * return either the decoded message or values read from output parameters and result rows. Failure
 * handling differs by method: some build an error response with code 1, some throw CVDBException,
 * some return false, zero or default values, and some pass back the helper's result unchecked.
 * Every command or query is built inside its own method, so the methods need no particular call
 * order.
 */
namespace GALLANIX.WebServer.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using GALLANIX.WebServer.Handlers;
    using UserEntity = CvEntitiesMsg.UserEntity;

    /// <summary>
    ///     Provides Database-wide Stored Procedure calls to CommServeDB.
    /// </summary>
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext,
                                              IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext,
                                              ICVClientDbContext, ICVCloudConnectorDbContext,
                                              ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext,
                                              IDistributedStorageDbContext, IDistributedSystemDbContext,
                                              IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext,
                                              ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext,
                                              IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext,
                                              ILogMonitoringDbContext, IDM2DbContext, ICVMCCDbContext,
                                              ICVMediaManagementDbContext, ICVMongoDBContext,
                                              IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext,
                                              ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext,
                                              IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext,
                                              ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext,
                                              ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        #region Public Methods

        #region CVAlertDbContext

        /// <summary>Checks ownership</summary>
        /// <param name="request">OwnershipCheckReq containing the ownership check details</param>
        /// <returns></returns>
        public AppMsg.OwnershipCheckResp OwnershipCheck(AppMsg.OwnershipCheckReq request)
        {
            AppMsg.OwnershipCheckResp response = new AppMsg.OwnershipCheckResp();
            var cmd = new SqlCommand("sec_ownershipCheck");
            cmd.CommandType = CommandType.StoredProcedure;
            // The single @i_xmlText parameter carries the encoded request in and the procedure's
            // reply out, which is why it is InputOutput; after execution its Value holds the reply
            // XML that is logged and decoded into response.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xmlText",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.InputOutput
            });
            this.ExecuteStoredProcedure(cmd);

            Logger.Write(Severity.Verbose, $"Output from sec_ownershipCheck : {cmd.Parameters["@i_xmlText"].Value.ToString()}", "OwnershipCheck");
            // ReadXml fills the pre-built response object, so the method returns that instance
            // rather than a newly created one.
            XmlManagedMsg.XMLDecoder.ReadXml(cmd.Parameters["@i_xmlText"].Value.ToString(), response);
            return response;
        }

        #endregion CVAlertDbContext

        #region IndexingDbContext
        // Looks up a user visible to callerId by username or email; AddWithValue infers each SQL
        // type from the .NET value, and ExecuteScalar maps the single result to UserInfo.
        public AppMsg.UserInfo CheckUserExistsByNameOrEmail(string username, string email, int callerId)
        {
            var cmd = new SqlCommand("sec_checkIfAnyUserVisible");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@username", username);
            cmd.Parameters.AddWithValue("@email", email);
            cmd.Parameters.AddWithValue("@callerId", callerId);
            var response = ExecuteScalar<AppMsg.UserInfo>(cmd);
            return response;
        }
        #endregion IndexingDbContext

        #region ICVAuthDbContext

        // Writes a new user GUID only when the input is valid and differs from the stored one.
        // Valid means userId above zero and a non-blank string that Guid.TryParse accepts. The raw
        // string is stored uppercased, not the parsed Guid's canonical form, and the previous
        // value goes into origUserGuid. Example: stored "ab12…" and input "AB12…" compare equal
        // ignoring case, so nothing is written.
        public void UpdateUserGuidForUserId(int userId, string guidToUpdate)
        {
            if (userId > 0 && !string.IsNullOrWhiteSpace(guidToUpdate) && Guid.TryParse(guidToUpdate, out var guid) && !string.IsNullOrWhiteSpace(guid.ToString()))
            {
                Logger.Write(Severity.Trace, $"received userguid [{guidToUpdate}] is in correct format. attempting to update userguid for user [{userId}]");
                // A null stored GUID becomes an empty string, so it still compares against the
                // input and is saved as origUserGuid as an empty string.
                var userGuid = GetUserGuid(userId) ?? string.Empty;

                // Comparison ignores case, so an update that would differ only in letter case is
                // skipped.
                if (!string.Equals(guidToUpdate, userGuid, StringComparison.OrdinalIgnoreCase))
                {
                    var sql = "UPDATE UMUsers set userGuid = @i_userGuid, origUserGuid = @i_origUserGuid where id = @i_userId";

                    // Only a return of exactly 1 from ExecuteCommand counts as success; 0, for
                    // example when no row has that id, or any other count takes the failure
                    // branch.
                    if (1 == this.ExecuteCommand(sql, new [] {
                                new ValueTuple<string, object>("@i_userGuid", guidToUpdate.ToUpper()),
                                new ValueTuple<string, object>("@i_origUserGuid", userGuid),
                                new ValueTuple<string, object>("@i_userId", userId)
                        }))
                    {
                        Logger.Write(Severity.Error, $"successfully updated userguid from [{userGuid}] to [{guidToUpdate}] for userId [{userId}]");
                    }
                    else
                    {
                        Logger.Write(Severity.Error, $"Failed to update userguid to [{guidToUpdate}] for userId [{userId}]");
                    }
                }
            }
            else
            {
                Logger.Write(Severity.Error, $"Received userGuid [{guidToUpdate}]is empty or in invalid format. Received userId is [{userId}]");
            }
        }
        #endregion ICVAuthDbContext

        #region ICVUsersDbContext

        /// <summary>
        /// Calls stored procedure to get the role type of a provided user id.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="role"></param>
        /// <returns>false if it is unable to fetch roles</returns>
        public bool GetPlanUserRole(int userId, ref ApiMsg.PlanUserRole role)
        {
            // Fetches the user's role through output parameters; only @o_errCode and @o_userRole
            // are read, while @o_providerId and @o_errString are bound but ignored here.
            var cmd = new SqlCommand("AppGetUserRoleType");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@i_userId", userId);
            var p = new SqlParameter { ParameterName = "@o_userRole", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output, Value = 0 };
            cmd.Parameters.Add(p);
            var providerId = new SqlParameter { ParameterName = "@o_providerId", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output, Value = 0 };
            cmd.Parameters.Add(providerId);
            var errCode = new SqlParameter { ParameterName = "@o_errCode", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output, Value = 0 };
            cmd.Parameters.Add(errCode);
            var errString = new SqlParameter { ParameterName = "@o_errString", SqlDbType = SqlDbType.NVarChar, Size = 2014, Value = string.Empty, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errString);

            this.ExecuteStoredProcedure(cmd);
            // The unboxing cast expects the procedure to have set @o_errCode to an integer; any
            // non-zero code returns false and leaves the caller's role untouched.
            if ((int)errCode.Value != 0)
            {
                Logger.Write(Severity.Verbose, "Unable to fetch roles for given userId");
                return false;
            }
            // The integer from @o_userRole is unboxed straight into PlanUserRole, so any value the
            // procedure returns becomes the enum value even if no named member matches.
            role = (ApiMsg.PlanUserRole)p.Value;
            return true;
        }
        #endregion ICVUsersDbContext

        #region IVirtualizationDbContext
        // Always returns a non-null response. A procedure-reported error is logged but returned as
        // is, and a null result is replaced by a new response whose errorResp has code 1, so
        // callers must check errorResp instead of catching exceptions.
        public IdaMsg.GetVMPolicyResp GetVMPolicyList(IdaMsg.GetVMPolicyReq request, int userId)
        {
            var xmlText = XmlManagedMsg.XMLEncoder.encode(request);
            var cmd = new SqlCommand("AppGetVMPolicy");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_xmlText", SqlDbType = SqlDbType.Xml, Value = xmlText });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_uid", SqlDbType = SqlDbType.Int, Value = userId });
            var response = this.ExecuteScalar<IdaMsg.GetVMPolicyResp>(cmd);
            if (response != null)
            {
                // The response is encoded back to XML only so the whole reply can be written to
                // the Info log next to the request.
                var resp = XmlManagedMsg.XMLEncoder.encode(response);
                Logger.Write(Severity.Info, $"AppGetVMPolicy for user [{userId}] and xml req [{xmlText}] returned response [{resp}]");
                if ((response?.errorResp?.errorCode ?? 0) != 0)
                {
                    var error = $"Error in AppGetVMPolicy for getting vm policy list for userId [{userId}], req [{xmlText}]";
                    Logger.Write(Severity.Error, error);
                }
            }
            else
            {
                // Synthesized reply for a null result: errorCode 1 plus a message naming the user
                // id.
                response = new IdaMsg.GetVMPolicyResp();
                response.errorResp = new IdaMsg.GenericResp();
                response.errorResp.errorCode = 1;
                response.errorResp.errorMessage = $"Error in getting vm policy list for userId [{userId}]";
                Logger.Write(Severity.Error, $"AppGetVMPolicy for user {userId} and xml req [{xmlText}] returned Null response");
            }
            return response;
        }

        // Resolves the subclient of a VM through its latest qualifying backup job. If no job
        // matches, the returned IdName keeps its default id and name.
        public AppMsg.IdName GetVMSubclient(string vmGuid)
        {
            var vsa = new AppMsg.IdName();
            // The subquery joins backup stats to VM properties and to the client property holding
            // the VM instance UUID, filtering on the listed status, type and operation values. It
            // keeps the TOP(1) appId ordered by servEndDate descending, which is the newest
            // matching job. When no row matches, @subclientId becomes NULL and the final SELECT on
            // that id returns no rows.
            string query = @"DECLARE @subclientId INT = 0
                                                  SET @subclientId =  (
                                                                        SELECT TOP(1) appId
                                                                        FROM JMBkpStats bkpStats WITH (NOLOCK) 
                                                                        INNER JOIN APP_VMProp vmProp WITH (NOLOCK) 
                                                                        ON  bkpStats.jobId = vmProp.jobId
                                                                        JOIN App_clientprop cp WITH (NOLOCK) 
                                                                        ON  cp.componentNameId = vmProp.VMclientId 
                                                                        AND cp.attrName='Virtual Machine Instance UUID' AND cp.attrVal= @vmGuid 
                                                                        AND vmProp.attrName = 'vmStatus' AND (vmProp.attrVal ='0' OR vmProp.attrVal ='3')  
                                                                        AND appType = 106 AND bkpStats.status in ( 1,3,14) 
                                                                        AND opType <> 14 ORDER BY servEndDate DESC 
                                                                      )
                            SELECT ID as [subclientId],subclientName FROM APP_APPLICATION  WITH (NOLOCK) WHERE ID=@subclientId ";

            var vmList = ExecuteSelect(query, ("@vmGuid", (object)vmGuid));
            // The loop copies each row into the same object, so if several rows came back the last
            // one's values would remain; uint.Parse throws on a negative or non-numeric id.
            foreach (DataRow row in vmList.Rows)
            {
                vsa.id = uint.Parse(row["subclientId"].ToString());
                vsa.name = row["subclientName"].ToString();
            }
            return vsa;
        }
        // Lists VMs through VMP_GetAvailableVMs, passing the encoded request, user id and locale
        // (bound as @i_localId) and reading the reply from the @o_xmlText output parameter.
        public IdaMsg.GetVirtualMachinesResp GetVirtualMachineList(IdaMsg.GetVirtualMachinesReq request, int userId, int localeId)
        {
            var cmdLogString = XmlManagedMsg.XMLEncoder.encode(request);

            var cmd = new SqlCommand("VMP_GetAvailableVMs");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_xmlText", SqlDbType = SqlDbType.Xml, Value = cmdLogString });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_localId", SqlDbType = SqlDbType.Int, Value = localeId });
            var outParameter = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outParameter);
            // The procedure runs outside the try block, so exceptions from execution propagate to
            // the caller; only HandlerException raised while decoding or logging is turned into an
            // error response.
            this.ExecuteStoredProcedure(cmd);
            IdaMsg.GetVirtualMachinesResp response = new IdaMsg.GetVirtualMachinesResp();

            try
            {
                // Only a C# null Value takes the else branch; otherwise the decoded object
                // replaces the pre-built response.
                if (outParameter.Value != null)
                {
                    var resp = outParameter.Value.ToString();
                    // If ReadXml returns something that is not a GetVirtualMachinesResp, the
                    // as-cast gives null, the null-conditional check below skips the error log,
                    // and null is returned.
                    response = XmlManagedMsg.XMLDecoder.ReadXml(resp, new IdaMsg.GetVirtualMachinesResp()) as IdaMsg.GetVirtualMachinesResp;
                    Logger.Write(Severity.Trace, $"GetVirtualMachineList for user {userId} and xml request [{cmdLogString}] returned response [{resp}]");
                    if ((response?.error?.errorCode ?? 0) != 0)
                    {
                        var error = "";
                        // The procedure's own error message is preferred for the log; a generic
                        // message naming the user and request is used only when it is null or
                        // empty.
                        if (string.IsNullOrEmpty(response.error?.errorMessage))
                            error = $"Error in GetAvailableVMs for getting vm details for userId [{userId}], req [{cmdLogString}]";
                        else
                            error = response.error?.errorMessage;

                        Logger.Write(Severity.Error, error);
                    }
                }
                else
                {
                    // Same error shape as the catch block below: errorCode 1 and a message naming
                    // the user id, set on the pre-built response.
                    response.error = new IdaMsg.GenericResp();
                    response.error.errorCode = 1;
                    response.error.errorMessage = $"Error in getting vm details for userId [{userId}]";
                    Logger.Write(Severity.Error, $"GetAvailableVMs for user {userId} and xml req [{cmdLogString}] returned Null response");
                }
            }
            catch (HandlerException)
            {
                response.error = new IdaMsg.GenericResp();
                response.error.errorCode = 1;
                response.error.errorMessage = $"Error in getting vm details for userId [{userId}]";
                Logger.Write(Severity.Error, $"GetAvailableVMs for user {userId} and xml req [{cmdLogString}] returned Null response");
            }
            return response;
        }

        #endregion IVirtualizationDbContext

        #region ICVReplicationDbContext
        /// <summary>
        /// Get Continuous Replication Monitor Boot Info
        /// </summary>
        /// <param name="request">GetBlockReplicationBootInfoReq containing entity </param>
        /// <returns>GetBlockReplicationBootInfoResp containing replication monitor boot info</returns>
        public BlockReplicationMsg.GetBlockReplicationBootInfoResp GetContinuousReplicationMonitorBootInfo(BlockReplicationMsg.GetBlockReplicationBootInfoReq request)
        {
            // Returns whatever ExecuteScalar yields for the encoded request, with no null or
            // error-code check, so callers handle both.
            var cmd = new SqlCommand("GetBlockReplicationBootInfo");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_xmlString", SqlDbType = SqlDbType.Xml, Value = XmlManagedMsg.XMLEncoder.encode(request) });

            return this.ExecuteScalar<BlockReplicationMsg.GetBlockReplicationBootInfoResp>(cmd);
        }

        // Returns only successful responses. A null result throws CVDBException with a message
        // string, and a non-zero errorCode is logged and thrown with the response object attached.
        public AppMsg.GenericResp UpdateContinuousReplicationMonitorBootInfo(BlockReplicationMsg.SetBlockReplicationBootInfoReq request)
        {
            var cmd = new SqlCommand("SetBlockReplicationBootInfo");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_xmlString", SqlDbType = SqlDbType.Xml, Value = XmlManagedMsg.XMLEncoder.encode(request) });

            var response = this.ExecuteScalar<AppMsg.GenericResp>(cmd);
            if (response != null)
            {
                if (response.errorCode != 0)
                {
                    Logger.Write(Severity.Error, "Error in ICVIDAEntityDbContext::SetContinousReplicationMonitorBootInfo");
                    throw new CVDBException(CVDBException.DBErrorType.GenericError, response);
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.GenericError, "SetBlockReplicationBootInfo sp returned Null response");
            }

            return response;
        }

        #endregion ICVReplicationDbContext

        #region IVirtualizationDbContext

        /// <summary>
        ///   This methods will call stored procedure to get the VM information
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IdaMsg.GetVMInfoResp GetVMInfo(IdaMsg.GetVMInfoReq request)
        {
            // A missing vmEntity or a null name or GUID is sent as an empty string, so the
            // procedure always receives both parameters.
            string vmName = request.vmEntity?.vmName ?? string.Empty;
            string vmGuid = request.vmEntity?.vmGUID ?? string.Empty;
            // The user id sent to AppGetVMInfo is fixed at 1 whatever the request contains.
            int userId = 1;

            var cmd = new SqlCommand("AppGetVMInfo");
            cmd.CommandType = CommandType.StoredProcedure;
            // These parameters set no SqlDbType, so their SQL types are inferred from the values:
            // strings for the name and GUID, int for the user id.
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@vmName", Value = vmName, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@vmGuid", Value = vmGuid, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@userId", Value = userId, Direction = ParameterDirection.Input });

            return this.ExecuteScalar<IdaMsg.GetVMInfoResp>(cmd);
        }

        #endregion IVirtualizationDbContext

        #region ICViDASqlDBContext
        // Returns instance properties for application type 106 on one client, filled by
        // ExecuteSelect into the out list. A non-zero clientId selects by id and ignores
        // clientName. With clientId 0, the client is the TOP 1 APP_Client row whose name equals
        // clientName. Example: (0, "hv01") resolves by name, (7, "hv01") uses id 7 only.
        public List<VSInstanceProperty> GetVSInstanceProperties(int clientId, string clientName)
        {
            List<VSInstanceProperty> properties;

            // Values are returned raw unless App_CredProps has a matching entry for the attribute
            // name (table 41, same checksum, flag bit 32 clear) and the value begins with '5'.
            // Only then is it passed through dbo.pswConvertV5ToV3 before being returned as
            // attrVal.
            this.ExecuteSelect<VSInstanceProperty>(@"SELECT    CL.id, CL.name, CL.net_hostname, APP.instance, INN.name, IP.attrName, IIF(CP.attrPwdName IS NULL, IP.attrVal, IIF(SUBSTRING(IP.attrVal, 1, 1) = '5', dbo.pswConvertV5ToV3(IP.attrVal), IP.attrVal)) AS attrVal
                                       FROM      APP_Client CL WITH(NOLOCK) INNER JOIN APP_Application   APP WITH(NOLOCK) ON APP.clientId = CL.id
                                                                            INNER JOIN APP_InstanceName  INN WITH(NOLOCK) ON INN.id = APP.instance
                                                                            INNER JOIN APP_InstanceProp   IP WITH(NOLOCK) ON IP.componentNameId = APP.instance
                                                                            LEFT OUTER JOIN App_CredProps CP WITH(NOLOCK) ON CP.tableId = 41 AND CP.attrPwdName = IP.attrName AND CP.cs_attrPwdName = CHECKSUM(IP.attrName) AND CP.flags & 32 = 0
                                       WHERE     APP.appTypeId = 106 
                                             AND (((@clientId = 0) AND (APP.clientId = (SELECT TOP 1 id FROM APP_Client WHERE name = @clientName)))
		                                         OR
                                                 (APP.clientId = @clientId))",
                                      out properties, ("@clientId", clientId), ("@clientName", clientName));

            return properties;
        }

        // Same columns and credential conversion as the client overload, but filtered to a single
        // instance id instead of a client.
        public List<VSInstanceProperty> GetVSInstanceProperties(int instanceId)
        {
            List<VSInstanceProperty> properties;

            // Only the WHERE clause differs from the overload above, so a change to the column
            // list or the App_CredProps join must be made in both queries.
            this.ExecuteSelect<VSInstanceProperty>(@"SELECT   CL.id, CL.name, CL.net_hostname, APP.instance, INN.name, IP.attrName, IIF(CP.attrPwdName IS NULL, IP.attrVal, IIF(SUBSTRING(IP.attrVal, 1, 1) = '5', dbo.pswConvertV5ToV3(IP.attrVal), IP.attrVal)) AS attrVal
                                       FROM     APP_Client CL WITH(NOLOCK) INNER JOIN APP_Application   APP WITH(NOLOCK) ON APP.clientId = CL.id
                                                                           INNER JOIN APP_InstanceName  INN WITH(NOLOCK) ON INN.id = APP.instance
                                                                           INNER JOIN APP_InstanceProp   IP WITH(NOLOCK) ON IP.componentNameId = APP.instance
                                                                           LEFT OUTER JOIN App_CredProps CP WITH(NOLOCK) ON CP.tableId = 41 AND CP.attrPwdName = IP.attrName AND CP.cs_attrPwdName = CHECKSUM(IP.attrName) AND CP.flags & 32 = 0

                                       WHERE        APP.appTypeId = 106
                                                AND
                                                    APP.instance = @instanceId",
                                      out properties, ("@instanceId", instanceId));

            return properties;
        }
        #endregion ICViDASqlDBContext

        #region IDM2DbContext

        public AppMsg.GetVSMemberServersResponse AppGetVSMemberServers(CvEntitiesMsg.EntityType entityType, int entityId, int jobId,
                                                                       bool expandClientGroup, int userId, int localeId)
        {
            var cmd = new SqlCommand("AppGetVSMemberServers");
            cmd.CommandType = CommandType.StoredProcedure;

            // The user id travels inside processinginstructioninfo of the encoded request rather
            // than as its own parameter.
            AppMsg.GetVSMemberServersRequest request = new AppMsg.GetVSMemberServersRequest
            {
                entity = new CvEntitiesMsg.GenericEntity { _type_ = entityType },
                expandClientGroup = expandClientGroup,
                jobId = jobId,
                processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo
                {
                    user = new CvEntitiesMsg.UserEntity { userId = userId }
                }
            };

            // The entity id is stored in the field matching entityType; for any other type only
            // the type is sent and entityId is dropped.
            if (entityType == CvEntitiesMsg.EntityType.APPLICATION)
            {
                request.entity.applicationId = entityId;
            }
            else if (entityType == CvEntitiesMsg.EntityType.SUBCLIENT)
            {
                request.entity.subclientId = entityId;
            }
            else if (entityType == CvEntitiesMsg.EntityType.INSTANCE)
            {
                request.entity.instanceId = entityId;
            }

            // Prepare the command
            cmd.Parameters.Add(new SqlParameter("@xmlText", SqlDbType.Xml)
            {
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                Direction = ParameterDirection.Input
            });

            // Execute
            return this.ExecuteScalar<AppMsg.GetVSMemberServersResponse>(cmd);
        }

        /// <summary>
        /// Non Impersonation API
        /// </summary>
        public ApiMsg.ArrayReplicationEntitiesResp GetArrayReplicationEntities(ApiMsg.GetArrayReplicationEntities request)
        {
            string errString = string.Empty;
            var cmd = new SqlCommand("AppGetArrayReplicationEntities");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xmlString",
                SqlDbType = SqlDbType.Xml,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            });

            // ReadXml gets a null target here, and its result is then tested by runtime type to
            // tell an error reply from a data reply.
            var result = XmlManagedMsg.XMLDecoder.ReadXml(this.ExecuteScalar<string>(cmd).ToString(), null);

            if (result != null)
            {
                AppMsg.GenericResp genericResp = result as AppMsg.GenericResp;
                if (genericResp != null)
                {
                    errString = genericResp.errorMessage;
                    // An error reply without a message gets a default text, which is logged and
                    // carried on the thrown exception.
                    if (string.IsNullOrEmpty(errString))
                    {
                        errString = "Failed to get replication monitor details.";
                        genericResp.errorMessage = errString;
                    }
                    Logger.Write(Severity.Error, errString);
                    throw new CVDBException(CVDBException.DBErrorType.GenericError, genericResp);
                }
                // Any non-null result that is not a GenericResp is returned through an as-cast, so
                // a different type would come back as null.
                return result as ApiMsg.ArrayReplicationEntitiesResp;
            }

            errString = "Invalid response received from DB";
            Logger.Write(Severity.Error, errString);
            throw new CVDBException(CVDBException.DBErrorType.GenericError, errString);
        }

        public CvEntitiesMsg.GenericEntity GetSubClientDetailsForBrowse(int subclientId)
        {
            // Collects the subclient's client, app type, instance and backup set ids and the
            // client name into variables, then emits one CvEntities_GenericEntity element whose
            // attributes carry them. appTypeId goes out as applicationId and the constant
            // @hasCapabilities = 1 as tagId. The subclientId is an int placed directly into the
            // query text.
            var query = $@"DECLARE @clientId int,
                                                        @apptypeId int,
                                                        @instanceId int,
                                                        @backupsetId int,
                                                        @subclientId int,
                                                        @clientName varchar(510),
                                                        @hasCapabilities int = 1

                                                SELECT
                                                  @clientId = SC.clientId,
                                                  @apptypeId = SC.appTypeId,
                                                  @instanceId = SC.instance,
                                                  @backupsetId = SC.backupSet,
                                                  @subclientId = SC.id,
                                                  @clientName = CL.name
                                                FROM APP_Application SC
                                                INNER JOIN APP_Client CL
                                                  ON CL.id = SC.clientId
                                                WHERE SC.id = {subclientId}

                                                SELECT
                                                  @clientName AS '@clientName',
                                                  @apptypeId AS '@applicationId',
                                                  @clientId AS '@clientId',
                                                  ISNULL(@subclientId, 0) AS '@subclientId',
                                                  @backupsetId AS '@backupsetId',
                                                  @instanceId AS '@instanceId',
                                                  @hasCapabilities AS '@tagId'
                                                FOR xml PATH ('CvEntities_GenericEntity')";

            return this.ExecuteScalar<CvEntitiesMsg.GenericEntity>(query);
        }

        #endregion IDM2DbContext

        #region ICVMCCDbContext
        // Passes the encoded request to AppGetVSPseudoClientsForUser and returns ExecuteScalar's
        // result unchecked.
        public AppMsg.GetVSAVirtualClientsResponse GetVSPseudoClientsForPermission(AppMsg.GetVSAVirtualClientsReq request)
        {
            var cmd = new SqlCommand("AppGetVSPseudoClientsForUser");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@xmlText",
                SqlDbType = SqlDbType.Xml,
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                Direction = ParameterDirection.Input
            });

            return this.ExecuteScalar<AppMsg.GetVSAVirtualClientsResponse>(cmd);
        }

        // Sends the login and password to the procedure and reads its status back through
        // InputOutput parameters; the string parameter has size -1, which maps to nvarchar(max).
        public (CVGuiMsg.GenericResp, bool) SetElteraImpersonationCredentials(string login, string password)
        {
            var cmd = new SqlCommand("AppSetElteraImpersonationCredentials");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_login", Value = login });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_password", Value = password });
            var errorCode = new SqlParameter("@o_errorCode", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.InputOutput };
            cmd.Parameters.Add(errorCode);
            var errorString = new SqlParameter("@o_errorString", SqlDbType.NVarChar, -1) { Value = string.Empty, Direction = ParameterDirection.InputOutput };
            cmd.Parameters.Add(errorString);

            this.ExecuteStoredProcedure(cmd);

            int errCode = Convert.ToInt32(errorCode.Value);
            string errString = errorString.Value.ToString();
            // The message becomes "Success" only when the code is 0 and the string is empty.
            // Otherwise the procedure's string is kept, so code 5 with an empty string yields an
            // empty message and false.
            var response = new CVGuiMsg.GenericResp { errorCode = errCode, errorMessage = errString == string.Empty && errCode == 0 ? "Success" : errString };
            return (response, errCode == 0);
        }

        // A null result throws CVDBException. A non-zero errorCode is only logged and the response
        // is still returned, so callers must check errorCode themselves.
        public AppMsg.GenericResp DeleteReplicationGroup(int replicationGroupId, int userId, int localeId)
        {
            var cmd = new SqlCommand("AppDeleteReplicationGroup");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_replicationGroupId", SqlDbType.Int) { Value = replicationGroupId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_localeId", SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });

            var response = this.ExecuteScalar<AppMsg.GenericResp>(cmd);
            if (response != null && response.errorCode != 0)
            {
                Logger.Write(Severity.Error, $"Error in delete replication group {replicationGroupId}, errorCode {response.errorCode}, errorMessage {response.errorMessage}");
            }
            else if (response == null)
            {
                string error = "Error executing procedure AppDeleteRelicationGroup";
                Logger.Write(Severity.Error, error);
                throw new CVDBException(CVDBException.DBErrorType.GenericError, error);
            }

            return response;
        }

        #endregion ICVMCCDbContext

        #region Workflow API
        // Builds the request with an empty default ClientEntity, the given workflow and the
        // alwaysReturnEngine flag. Parameters use the (name, value) constructor, so their types
        // are inferred. The reply is returned unchecked.
        public WorkflowMsg.GetClientForWorkflowResp getClientForWorkflow(CvEntitiesMsg.WorkflowEntity workflow, int userId, bool alwaysReturnEngine)
        {
            WorkflowMsg.GetClientForWorkflowReq request = new WorkflowMsg.GetClientForWorkflowReq();

            CvEntitiesMsg.ClientEntity defaultClient = new CvEntitiesMsg.ClientEntity();

            request.defaultClient = defaultClient;
            request.workflow = workflow;
            request.alwaysReturnEngine = alwaysReturnEngine;

            var cmd = new SqlCommand("WFGetWorkflowClient");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlText", XmlManagedMsg.XMLEncoder.encode(request)));
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            return this.ExecuteScalar<WorkflowMsg.GetClientForWorkflowResp>(cmd);
        }

        // Returns the procedure's first result column and sets the two ref flags from the second
        // and third. All three start at 0 and stay 0 unless exactly one row comes back.
        public int canPerformWorkFlowFileUpload(int m_userId, int m_workFlowId, int m_WFClient, int m_WFJobId, ref int isValidClient, ref int isValidJob)
        {
            isValidClient = 0;
            isValidJob = 0;
            int retValue = 0;


            var cmd = new SqlCommand("sec_canUploadFileForWorkFlow");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@userId", m_userId);
            cmd.Parameters.AddWithValue("@workflowId", m_workFlowId);
            cmd.Parameters.AddWithValue("@clientId", m_WFClient);
            cmd.Parameters.AddWithValue("@jobId", m_WFJobId);

            // ExecuteSelect runs before the try block, so failures in executing the procedure
            // propagate; only reading and converting the row is guarded.
            DataTable result = ExecuteSelect(cmd);
            try
            {
                if (result != null && result.Rows != null && result.Rows.Count == 1)
                {
                    // Conversions run in order, so if the third column fails to convert, retValue
                    // and isValidClient keep their new values while isValidJob stays 0 and the
                    // error is logged.
                    retValue = Convert.ToInt32(result.Rows[0][0]);
                    isValidClient = Convert.ToInt32(result.Rows[0][1]);
                    isValidJob = Convert.ToInt32(result.Rows[0][2]);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, 
                    $"Error while executing [sec_canUploadFileForWorkFlow] sp with userId: [{m_userId}], workflowId : [{m_workFlowId}], clientId : [{m_WFClient}], jobId : [{m_WFJobId}]");
                Logger.Write(Severity.Error, ex);
            }
            return retValue;
        }
        #endregion Workflow API
        #endregion Public Methods

        public partial class MCC_GetCompanyPropertiesForServiceCommcellResult
        {
            /// <summary>
            /// Plain auto-properties with no validation, so a new instance has id 0 and null
            /// strings until they are set.
            /// </summary>
            public int id { get; set; }

            public string serviceCommcell { get; set; }

            public string redirectURL { get; set; }

            public string providerXML { get; set; }
        }
    }
}
