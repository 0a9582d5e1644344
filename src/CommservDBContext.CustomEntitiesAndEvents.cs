/*
 * Runs database operations for the web server and maps their results into message objects. Each
 * method builds a fresh SqlCommand, usually for a stored procedure. Inputs are bound as typed
 * parameters or as a request encoded to XML with XMLEncoder. The command then runs through
 * ExecuteSelect, ExecuteScalar or ExecuteStoredProcedure, inherited from the base context, and the
 * table, scalar or output parameters are copied into the response. The custom entity methods share
 * one contract: @o_errorCode and @o_errorString are read back after execution into response.error,
 * and either one being set means failure. No method keeps state between calls, so they can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Xml = XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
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
        /// Sends the whole request as one XML parameter to sec_UnlockUserAccounts. The first cell
        /// of the first result row is read as the number of accounts that could not be unlocked.
        /// The method returns true only when that cell parses and equals 0. A null table, no rows,
        /// a NULL cell or non-numeric text all take the else branch and return false. For example,
        /// a cell of "2" logs 2 and returns false, while "0" returns true.
        /// </summary>
        public bool UnlockUserAccounts(ApiMsg.UnlockAccountsReq request)
        {
            var command = new System.Data.SqlClient.SqlCommand("sec_UnlockUserAccounts")
            {
                CommandType = System.Data.CommandType.StoredProcedure,
            };

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@lockedAccounts",
                Value = XmlManagedMsg.XMLEncoder.encode(request),
                Direction = System.Data.ParameterDirection.Input,
                SqlDbType = System.Data.SqlDbType.Xml
            });

            var dt = ExecuteSelect(command);
            int unlockedCount = Int32.MaxValue;

            // The tests run left to right, so each index is only read after the one before it is
            // known to exist: table, at least one row, a non-null and non-DBNull first cell, then
            // a successful parse.
            if (dt != null && dt.Rows.Count > 0 && null != dt.Rows[0][0] && DBNull.Value != dt.Rows[0][0]
                && Int32.TryParse(dt.Rows[0][0].ToString(), out unlockedCount))
            {
                Logger.Write(Severity.Error, string.Format("Number of accounts which could not be unlocked: [{0}]", unlockedCount), "UnlockUserAccounts", 1630);
                return (unlockedCount == 0);
            }
            else
            {
                Logger.Write(Severity.Verbose, "Call to unlock accounts did not return a valid data set.", "UnlockUserAccounts", 1633);
                return false;
            }
        }

        public ApiMsg.UnlockAccountsResp UnlockUserAccountsV2(ApiMsg.UnlockAccountsReq request)
        {
            var command = new System.Data.SqlClient.SqlCommand("sec_tryUnlockUserAccounts")
            {
                CommandType = System.Data.CommandType.StoredProcedure,
            };

            var inputParam = XmlManagedMsg.XMLEncoder.encode(request);

            // The parameter object is kept so its value can be read after execution; only then
            // does it hold what the procedure wrote back.
            var xmlParam = command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@xmlText",
                Value = inputParam,
                Direction = System.Data.ParameterDirection.InputOutput,
                SqlDbType = System.Data.SqlDbType.Xml
            });

            ExecuteStoredProcedure(command);
          
            // ReadXml is given a fresh UnlockAccountsResp to fill. The as-cast yields null if the
            // decoder returns an object of any other type.
            return XmlManagedMsg.XMLDecoder.ReadXml(xmlParam.Value.ToString(), new ApiMsg.UnlockAccountsResp()) as ApiMsg.UnlockAccountsResp;
        }

        /// <summary>
        /// Returns a non-null response on every path. A null scalar result is replaced with an
        /// empty object. Any exception from encoding, execution or mapping is logged, and the
        /// initially created empty object is returned instead.
        /// </summary>
        public AppMsg.GetMonitoredNodesFailoverResp GetFailoverConfigDetails(AppMsg.GetMonitoredNodesFailoverReq request)
        {
            AppMsg.GetMonitoredNodesFailoverResp functionResponse = new AppMsg.GetMonitoredNodesFailoverResp();
            try
            {
                var command = new System.Data.SqlClient.SqlCommand("AppGetCSFailoverConfig");
                command.CommandType = System.Data.CommandType.StoredProcedure;
              
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@i_xmlString", System.Data.SqlDbType.Xml)
                {
                    Value = XmlManagedMsg.XMLEncoder.encode(request),
                    Direction = System.Data.ParameterDirection.Input,
                });

                // The typed scalar replaces the pre-built object, so the null check below is what
                // keeps the non-null guarantee.
                functionResponse = ExecuteScalar<AppMsg.GetMonitoredNodesFailoverResp>(command);
                if (functionResponse == null)
                {
                    functionResponse = new AppMsg.GetMonitoredNodesFailoverResp();
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, string.Format("Exception occured : {0}", ex), "GetFailoverConfigDetails", 1674);
            }
           
            return functionResponse;
        }

        /// <summary>
        /// Creates a custom entity through AppCreateCustomEntity, sending the type and name as
        /// typed inputs and getting two outputs for the error code and error text. The error
        /// outputs are checked first: any reported error returns early with entity still null.
        /// Otherwise the returned row, if there is one, is mapped into response.entity.
        /// </summary>
        public ApiMsg.CustomEntityOperationResp CreateCustomEntity(ApiMsg.CustomEntity entity)
        {
            // error is created up front so every return path, including the catch block, can set
            // its fields without a null check.
            ApiMsg.CustomEntityOperationResp response = new ApiMsg.CustomEntityOperationResp() { error = new ApiMsg.GenericResp() };

            try
            {
                var command = new System.Data.SqlClient.SqlCommand("AppCreateCustomEntity") { CommandType = System.Data.CommandType.StoredProcedure };

                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@i_entityType", System.Data.SqlDbType.Int)
                {
                    Value = entity.entityType,
                    Direction = System.Data.ParameterDirection.Input
                });


                // The declared size of 128 limits the NVarChar input, so at most 128 characters of
                // the name are sent.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@i_entityName", System.Data.SqlDbType.NVarChar, 128)
                {
                    Value = entity.entityName,
                    Direction = System.Data.ParameterDirection.Input,
                });

                // The output parameters are kept in locals because their values only become
                // readable after the command has run.
                System.Data.SqlClient.SqlParameter errCode = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorCode", System.Data.SqlDbType.Int)
                {
                    Value = 0,
                    Direction = System.Data.ParameterDirection.Output,
                });


                System.Data.SqlClient.SqlParameter errString = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorString", System.Data.SqlDbType.NVarChar, 1024)
                {
                    Value = string.Empty,
                    Direction = System.Data.ParameterDirection.Output,
                });

                // The command runs once and returns the created row's columns. The output
                // parameters are read after it has completed.
                var dt = ExecuteSelect(command);
                    
                // The code is copied only when the value is present, not DBNull and parses as an
                // integer. Otherwise errorCode keeps the value GenericResp started with.
                if (errCode != null && errCode.Value != null && errCode.Value != DBNull.Value)
                {
                    int code = 0;
                    if (Int32.TryParse(errCode.Value.ToString(), out code))
                    {
                        response.error.errorCode = code;
                    }
                }

                if (errString != null && errString.Value != null && errString.Value != DBNull.Value)
                {
                    response.error.errorMessage = errString.Value.ToString();
                }

                // Either signal counts as failure. A code of 0 together with a non-empty message
                // still takes this early return.
                if(response.error.errorCode != 0 || !string.IsNullOrEmpty(response.error.errorMessage))
                {
                    Logger.Write(Severity.Verbose, string.Format("Custom entity creation : [{0}] failed with error Code:[{1}] and errorString:[{2}]", entity.entityName, response.error.errorCode, response.error.errorMessage), "CreateCustomEntity", 1728);
                    return response;
                }
                   
                // The null-conditional chain makes a null table or null Rows compare as false, so
                // no entity object is created when nothing came back.
                if(dt?.Rows?.Count > 0)
                {
                    response.entity = new ApiMsg.CustomEntity();

                    // Every row writes into the same entity object. With several rows, the last
                    // row's values are returned and one success line is logged for each row.
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        // The column is entityTypeName, not entityName; the string cast throws on a
                        // NULL name.
                        response.entity.entityType = (int)row["entityType"];
                        response.entity.entityName = (string)row["entityTypeName"];

                        Logger.Write(Severity.Verbose, "Successfully created entity: [" + response.entity.entityName + "]", "CreateCustomEntity", 1740);

                    }
                        
                }

                return response;
                   
            }
            catch (Exception ex)
            {
                // After an exception the response carries the exception message, and entity stays
                // null.
                Logger.Write(Severity.Error, ex, "CreateCustomEntity", 1748);
                response.error.errorMessage = ex.Message;
                 
            }
                
            return response;
        }

        /// <summary>
        /// Follows the same steps as CreateCustomEntity against AppUpdateCustomEntity: typed
        /// inputs, error outputs checked first with an early return, then the returned row mapped
        /// into response.entity. Its catch block logs the formatted exception, copies ex.Message
        /// into the error and returns right away with entity null.
        /// </summary>
        public ApiMsg.CustomEntityOperationResp UpdateCustomEntity(ApiMsg.CustomEntity entity)
        {
            ApiMsg.CustomEntityOperationResp response = new ApiMsg.CustomEntityOperationResp();

            response.error = new ApiMsg.GenericResp();

            try
            {
                var command = new System.Data.SqlClient.SqlCommand("AppUpdateCustomEntity");
                command.CommandType = System.Data.CommandType.StoredProcedure;

                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@i_entityType", System.Data.SqlDbType.Int)
                {
                    Value = entity.entityType,
                    Direction = System.Data.ParameterDirection.Input
                });


                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@i_entityName", System.Data.SqlDbType.NVarChar, 128)
                {
                    Value = entity.entityName,
                    Direction = System.Data.ParameterDirection.Input,
                });

                // These output parameters are read only after ExecuteSelect completes; before that
                // their values are just the initial placeholders.
                System.Data.SqlClient.SqlParameter errCode = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorCode", System.Data.SqlDbType.Int)
                {
                    Value = 0,
                    Direction = System.Data.ParameterDirection.Output,
                });


                System.Data.SqlClient.SqlParameter errString = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorString", System.Data.SqlDbType.NVarChar, 1024)
                {
                    Value = string.Empty,
                    Direction = System.Data.ParameterDirection.Output,
                });

                // As in CreateCustomEntity, the procedure runs once, returning the updated row;
                // the outputs are read after it has completed.
                var dt = ExecuteSelect(command);

                if (errCode != null && errCode.Value != null && errCode.Value != DBNull.Value)
                {
                    int code = 0;
                    if (Int32.TryParse(errCode.Value.ToString(), out code))
                    {
                        response.error.errorCode = code;
                    }
                }

                if (errString != null && errString.Value != null && errString.Value != DBNull.Value)
                {
                    response.error.errorMessage = errString.Value.ToString();
                }

                // A non-zero code or any error text ends the call here, so a row the procedure may
                // also have returned is not mapped.
                if (response.error.errorCode != 0 || !string.IsNullOrEmpty(response.error.errorMessage))
                {
                    Logger.Write(Severity.Verbose, string.Format("Update of custom entity: [{0}] failed with error Code:[{1}] and errorString:[{2}]", entity.entityName, response.error.errorCode, response.error.errorMessage), "UpdateCustomEntity", 1802);
                    return response;
                }

                if (dt?.Rows?.Count > 0)
                {
                    response.entity = new ApiMsg.CustomEntity();

                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        // Both casts throw on a DBNull cell or an unexpected column type. That
                        // exception is caught below, and the response then carries its message.
                        response.entity.entityType = (int)row["entityType"];
                        response.entity.entityName = (string)row["entityTypeName"];

                        Logger.Write(Severity.Verbose, "Successfully updated entity: [" + response.entity.entityName + "]", "UpdateCustomEntity", 1814);

                    }

                }

                return response;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, string.Format("Exception occured : [{0}]", ex), "UpdateCustomEntity", 1822);
                response.error.errorMessage = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Deletes a custom entity by type only, through AppDeleteCustomEntity. It reads no result
        /// set and has no try/catch, so execution errors reach the caller. The outcome is reported
        /// only through the two output parameters copied into response.error. response.entity is
        /// never set, and no log line is written.
        /// </summary>
        public ApiMsg.CustomEntityOperationResp DeleteCustomEntity(int entityType)
        {
            ApiMsg.CustomEntityOperationResp response = new ApiMsg.CustomEntityOperationResp();
            response.error = new ApiMsg.GenericResp();
            var command = new System.Data.SqlClient.SqlCommand("AppDeleteCustomEntity") { CommandType = System.Data.CommandType.StoredProcedure };

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@i_entityType", System.Data.SqlDbType.Int)
            {
                Value = entityType,
                Direction = System.Data.ParameterDirection.Input
            });

            System.Data.SqlClient.SqlParameter errCode = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorCode", System.Data.SqlDbType.Int)
            {
                Value = 0,
                Direction = System.Data.ParameterDirection.Output,
            });

            // Here the size is set in the initializer instead of the constructor; either way the
            // error text output holds up to 1024 characters.
            System.Data.SqlClient.SqlParameter errString = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorString", System.Data.SqlDbType.NVarChar)
            {
                Value = string.Empty,
                Direction = System.Data.ParameterDirection.Output,
                Size = 1024,
            });

            // Output parameter values are filled in only once execution completes, which is why
            // they are read after this call.
            ExecuteStoredProcedure(command);

            if (errCode != null && errCode.Value != null && errCode.Value != DBNull.Value)
            {
                int code = 0;
                if (Int32.TryParse(errCode.Value.ToString(), out code))
                {
                    response.error.errorCode = code;
                }
            }

            if (errString != null && errString.Value != null && errString.Value != DBNull.Value)
            {
                response.error.errorMessage = errString.Value.ToString();
            }

            return response;
        }

        /// <summary>
        /// Returns the first column of the first row as a string. When the table is null or has no
        /// rows, the result is an empty string. Convert.ToString also turns a DBNull cell into an
        /// empty string, so every no-data case looks the same to the caller.
        /// </summary>
        public string GetClientListForProxy(int userId)
        {
            string clientList = string.Empty;

            var command = new System.Data.SqlClient.SqlCommand("AppGetClientListForProxy") { CommandType = System.Data.CommandType.StoredProcedure };

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@userId", System.Data.SqlDbType.Int)
            {
                Value = userId,
                Direction = System.Data.ParameterDirection.Input
            });

            System.Data.DataTable dt = ExecuteSelect(command);
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                clientList = Convert.ToString(dt.Rows[0][0]);
            }

            return clientList;
        }

        /// <summary>
        /// Reads one custom entity by type. Unlike create and update, a reported error is only
        /// logged: the method still maps the first returned row, so a response can carry both an
        /// error and an entity. Only row 0 is used, and each column is checked for DBNull before it
        /// is copied. After an exception the response returns with its error object as created;
        /// ex.Message is not copied into it.
        /// </summary>
        public ApiMsg.CustomEntityOperationResp GetCustomEntity(int entityType)
        {
            ApiMsg.CustomEntityOperationResp response = new ApiMsg.CustomEntityOperationResp();

            response.error = new ApiMsg.GenericResp();
            try
            {
                var command = new System.Data.SqlClient.SqlCommand("AppGetCustomEntity");
                command.CommandType = System.Data.CommandType.StoredProcedure;

                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@i_entityType", System.Data.SqlDbType.Int)
                {
                    Value = entityType,
                    Direction = System.Data.ParameterDirection.Input
                });


                System.Data.SqlClient.SqlParameter errCode = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorCode", System.Data.SqlDbType.Int)
                {
                    Value = 0,
                    Direction = System.Data.ParameterDirection.Output,
                });


                System.Data.SqlClient.SqlParameter errString = command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@o_errorString", System.Data.SqlDbType.NVarChar, 1024)
                {
                    Value = string.Empty,
                    Direction = System.Data.ParameterDirection.Output,
                });

                var dt = ExecuteSelect(command);

                if (errCode != null && errCode.Value != null && errCode.Value != DBNull.Value)
                {
                    int code = 0;
                    if (Int32.TryParse(errCode.Value.ToString(), out code))
                    {
                        response.error.errorCode = code;
                    }
                }

                if (errString != null && errString.Value != null && errString.Value != DBNull.Value)
                {
                    response.error.errorMessage = errString.Value.ToString();
                }

                // No return here, so the row mapping below still runs after a reported error.
                if (response.error.errorCode != 0 || !string.IsNullOrEmpty(response.error.errorMessage))
                {
                    Logger.Write(Severity.Verbose, string.Format("retrieval of custom entity: [{0}] failed with error Code:[{1}] and errorString:[{2}]", entityType, response.error.errorCode, response.error.errorMessage), "GetCustomEntity", 1934);
                }

                if (dt?.Rows?.Count > 0)
                {
                    response.entity = new ApiMsg.CustomEntity();
                    // The DBNull checks let a row with a NULL type or name produce a partly filled
                    // entity instead of throwing.
                    if (dt.Rows[0]["entityType"] != DBNull.Value)
                    {
                        response.entity.entityType = (int)dt.Rows[0]["entityType"];
                    }

                    if (dt.Rows[0]["entityTypeName"] != DBNull.Value)
                    {
                        // ToString is used in place of a cast, so any non-null column type is
                        // accepted for the name.
                        response.entity.entityName = dt.Rows[0]["entityTypeName"].ToString();
                    }

                }
  
                return response;
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, string.Format("Exception occured : [{0}]", ex), "GetCustomEntity", 1948);
                return response;
            }
        }

        /// <summary>
        /// Builds a GetClientsForPackageRequest that holds only packageId and sends it as XML
        /// together with the user id. The first cell of the first row is then decoded into the
        /// response object. With a null table or no rows, the response is returned as constructed.
        /// </summary>
        public ApiMsg.GetClientsForPackageResponse GetProxyClientListByPackageId(int packageId,int userId)
        {
            ApiMsg.GetClientsForPackageResponse response = new ApiMsg.GetClientsForPackageResponse();

            var command = new System.Data.SqlClient.SqlCommand("GetClientsForPackageForHealthCare");
            command.CommandType = System.Data.CommandType.StoredProcedure;

            var clientRequest = new ApiMsg.GetClientsForPackageRequest();
            clientRequest.packageId = packageId;


            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@inputxml", System.Data.SqlDbType.Xml)
            {
                Value = Xml.XMLEncoder.encode(clientRequest),
                Direction = System.Data.ParameterDirection.Input
            });

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@userId", System.Data.SqlDbType.Int)
            {
                Value = userId,
                Direction = System.Data.ParameterDirection.Input
            });

            

            System.Data.DataTable dt = ExecuteSelect(command);

            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                // Convert.ToString turns a DBNull cell into an empty string before it reaches the
                // decoder.
                Xml.XMLDecoder.ReadXml(Convert.ToString(dt.Rows[0][0]), response);
            }

            return response;
           
        }

        /// <summary>
        /// Passes only the user id to AppGetAnomalousJobDetails and returns ExecuteScalar's typed
        /// result directly. Unlike GetFailoverConfigDetails, it does no null replacement and no
        /// exception handling.
        /// </summary>
        public CVGuiMsg.AnomalyResponse GetJobAnomalyData(int userId)
        {
            var command = new System.Data.SqlClient.SqlCommand("AppGetAnomalousJobDetails");
            command.CommandType = System.Data.CommandType.StoredProcedure;
            
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@userId", System.Data.SqlDbType.Int)
            {
                Value = userId,
                Direction = System.Data.ParameterDirection.Input
            });

           return ExecuteScalar<CVGuiMsg.AnomalyResponse>(command);
           
        }

        /// <summary>
        /// Reads the name and csHostName columns of the APP_Client row whose id is 2 and writes
        /// them into the ref arguments. When no row comes back, both arguments keep the values the
        /// caller passed in. A NULL column becomes an empty string through DBNull.ToString.
        /// </summary>
        public void GetCSName(ref string clientName, ref string csHostName)
        {
            string sql = "SELECT  name, csHostName FROM APP_Client (nolock) WHERE id = 2";

            var dtbl = ExecuteSelect(sql);
            if (dtbl?.Rows?.Count > 0)
            {
                clientName = dtbl.Rows[0][0].ToString();
                csHostName = dtbl.Rows[0][1].ToString();
            }
        }


        /// <summary>
        /// Builds the processing instruction block from the current web session. The session
        /// service is resolved from Provider on every call. GetLoggedInUserInfo supplies the user's
        /// GUID, id and name through out parameters, and LocaleId is cast to int to fill localeId.
        /// </summary>
        private CvEntitiesMsg.ProcessingInstructionInfo GetProcessingInstructionInfoObj()
        {
            var gui = Provider.GetService<IWebSessionInfoService>();
            string userGUID;
            int userId;
            string userName;

            gui.GetLoggedInUserInfo(out userGUID, out userId, out userName);
            var pInfo = new CvEntitiesMsg.ProcessingInstructionInfo();
            pInfo.user = new CvEntitiesMsg.UserEntity();
            pInfo.user.userGUID = userGUID;
            pInfo.user.userId = userId;
            pInfo.user.userName = userName;
            pInfo.locale = new CvEntitiesMsg.LocaleEntity();
            pInfo.locale.localeId = (int)gui.LocaleId;
            return pInfo;
        }

        public R ExecuteSPWithXML<T, R>(string spName, T request)
            where T : ProcessingInfoBase
            where R : ProcessingInfoBase
        {

            request.processinginstructioninfo = GetProcessingInstructionInfoObj();

            var command = new System.Data.SqlClient.SqlCommand("EXEC " + spName + " @inputXml");
            command.Parameters.AddWithValue("@inputXml", Xml.XMLEncoder.encode(request));
            return ExecuteScalar<R>(command);
        }

        /// <summary>
        /// Runs the executeSP procedure with a message id and an XML string. The XML is passed
        /// through as given, with no encoding step, and the scalar result is returned as a string.
        /// </summary>
        public string CallExecuteSP(string request, uint messageId)
        {

            var command = new System.Data.SqlClient.SqlCommand("executeSP");
            command.CommandType = System.Data.CommandType.StoredProcedure;


            // The uint is cast to int in C#'s default unchecked context, so ids above
            // Int32.MaxValue wrap around: 4294967295 becomes -1, and 2147483648 becomes
            // -2147483648.
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@messageID",
                Value = (int)messageId,
                SqlDbType = System.Data.SqlDbType.Int
            });

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@i_xml",
                SqlDbType = System.Data.SqlDbType.Xml,
                Value = request
            });

            return ExecuteScalar<string>(command);
           
           
        }

        /// <summary>
        /// Looks up the 'basedn' advanced setting for the provider whose domainName matches, using
        /// a parameterized text query that joins APP_AdvanceSettings to UMDSProviders. Returns an
        /// empty string when nothing matches. Any exception is logged and also yields an empty
        /// string.
        /// </summary>
        public string GetBaseDNForDomain(string domainName)
        {
            string baseDN = "";

            try
            {

                var command = new System.Data.SqlClient.SqlCommand();

                string sqlCommand = @"select value from APP_AdvanceSettings ADS with(nolock)
                               inner join UMDSProviders P with(nolock)
                               on ADS.entityId = P.id and ADS.entityType = 61 and P.domainName=@domainName
							   and ADS.keyName='basedn' and ADS.relativePath='CommServDB.Console' ";

                command.CommandText = sqlCommand;
                command.Parameters.AddWithValue("@domainName", domainName);

                var result = ExecuteSelect(command);
                // A NULL value arrives as DBNull, whose ToString is empty, so it also yields an
                // empty base DN. Only the first matching row is used.
                if (result != null && result.Rows != null && result.Rows.Count > 0 && result.Rows[0][0] != null)
                {
                    baseDN = result.Rows[0][0].ToString();
                }

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetBaseDNForDomain", 2075);
            }
            return baseDN;
        }

        /// <summary>
        /// Fetches a page of events through AppGetCommservEvents and maps every returned row into a
        /// CommservEvent. By default it shows only major and critical events, with clientId -1,
        /// pageNo 0 and pageSize -1. Each bool flag is sent as 1 or 0. Filtering, paging and
        /// ordering all happen in the procedure; this method only maps the rows it gets back.
        /// </summary>
        public AppMsg.GetCommservEventsResp getEventsListFiltered(int userId
                        , int localeId
                        , long fromDate
                        , long toDate
                        , int clientId = -1
                        , bool showInfo = false
                        , bool showMinor = false
                        , bool showMajor = true
                        , bool showCritical = true
                        , int pageNo = 0
                        , int pageSize = -1
                        , bool showGuiAudit = false
                        , string orderByClause = ""
                        , int jobId = 0
                        , bool showAnomalous = false
        )
        {

            AppMsg.GetCommservEventsResp response = new AppMsg.GetCommservEventsResp();

            response.commservEvents = new List<AppMsg.CommservEvent>();
            // Capacity is only a pre-allocation. With pageSize 50 the list reserves 50 slots; 0 or
            // the default -1 skip this step, since a negative Capacity would throw.
            if (pageSize > 0)
            {
                response.commservEvents.Capacity = pageSize;
            }

            var sql = "AppGetCommservEvents";
            var command = new System.Data.SqlClient.SqlCommand(sql) { CommandType = System.Data.CommandType.StoredProcedure };

            command.Parameters.AddWithValue("@userId", userId);
            command.Parameters.AddWithValue("@localeId", localeId);
            command.Parameters.AddWithValue("@clientId", clientId);
            command.Parameters.AddWithValue("@fromTime", fromDate);
            command.Parameters.AddWithValue("@toTime", toDate);
            command.Parameters.AddWithValue("@showInfo", showInfo ? 1 : 0);
            command.Parameters.AddWithValue("@showMinor", showMinor ? 1 : 0);
            command.Parameters.AddWithValue("@showMajor", showMajor ? 1 : 0);
            command.Parameters.AddWithValue("@showCritical", showCritical ? 1 : 0);
            command.Parameters.AddWithValue("@pageNo", pageNo);
            command.Parameters.AddWithValue("@pageSize", pageSize);
            command.Parameters.AddWithValue("@showGuiAuditEvents", showGuiAudit ? 1 : 0);
            command.Parameters.AddWithValue("@orderByClause", orderByClause);
            command.Parameters.AddWithValue("@jobId", jobId);
            command.Parameters.AddWithValue("@showAnomalous", showAnomalous ? 1 : 0);

            var dt = ExecuteSelect(command);
            // A null table still produces a response with an empty, non-null list.
            if (dt != null)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    var e = new AppMsg.CommservEvent();
                    e.clientEntity = new CvEntitiesMsg.ClientEntity();

                    // These casts unbox the cells directly, so each column must hold exactly that
                    // CLR type. A NULL or differently typed value throws, and nothing here catches
                    // it.
                    e.acknowledge = (int)row["acknowledge"];
                    e.description = row["description"].ToString();
                    e.eventCode = row["messageId"].ToString();
                    // DBNull.ToString returns an empty string, so this test leaves eventCodeString
                    // unset for both NULL and empty values. The jobId check below uses the same
                    // test.
                    if (!string.IsNullOrEmpty(row["eventCodeString"].ToString()))
                    {
                        e.eventCodeString = row["eventCodeString"].ToString();
                    }
                    e.id = (int)row["id"];
                    if (!string.IsNullOrEmpty(row["jobId"].ToString()))
                    {
                        // The unboxing cast requires the column to hold a long; a cell of another
                        // numeric type would throw InvalidCastException.
                        e.jobId = (long)row["jobId"];
                    }
                    e.severity = (int)row["severity"];
                    e.subsystem = row["subsystem"].ToString();
                    // eventTime becomes whole seconds since 1970-01-01 by subtracting and then
                    // truncating. For example, an eventTime one day and 1.5 seconds past that
                    // point gives 86401.5 seconds, which is stored as 86401.
                    e.timeSource = (long)((DateTime)row["eventTime"] - new DateTime(1970, 1, 1)).TotalSeconds;
                    e.type = (int)row["type"];
                    // A DataRow cell is DBNull rather than null, so a DBNull clientId leaves
                    // clientId unset.
                    if (row[@"clientId"] != DBNull.Value)
                    {
                        e.clientEntity.clientId = (int)row["clientId"];
                    }
                    e.clientEntity.clientName = row[@"clientName"].ToString();
                    // displayName is copied only when it is non-empty, so a DBNull or blank value
                    // leaves it unset. clientName, by contrast, takes the empty string.
                    if (row[@"displayName"] != null && !string.IsNullOrEmpty(row[@"displayName"].ToString()))
                    {
                        e.clientEntity.displayName = row[@"displayName"].ToString();
                    }
                    response.commservEvents.Add(e);
                }
            }

            return response;

        }

        /// <summary>
        /// Fetches a single event by id with an inline parameterized query filtered by
        /// dbo.isVisible for the user, so an event the user cannot see returns no row. The response
        /// list stays empty unless exactly one row comes back.
        /// </summary>
        public AppMsg.GetCommservEventsResp getEventDetails(int userId, int localeId, int eventId)
        {

            AppMsg.GetCommservEventsResp response = new AppMsg.GetCommservEventsResp();
            response.commservEvents = new List<AppMsg.CommservEvent>();

            // The query rebuilds jobId in BIGINT from two 32-bit halves as 2^32 * jobId_h +
            // jobId_l; for example, jobId_h 1 and jobId_l 5 give 4294967301. ISNULL maps a NULL
            // clientID to -1.
            var sql =   @"SELECT  id, commCellID, messageId, ISNULL(clientID, -1) clientID, client, severity, (POWER(CONVERT(BIGINT, 2), 32) * jobId_h + jobId_l) as jobId, timeSource, subsystem, [type], ack,
                                                     dbo.fn_EvFormatEventMsgText(id, @localeId, messageId, 1, commCellID) as [description]
                                             FROM    evMsg
                                             WHERE       id = @eventId
                                                     AND (dbo.isVisible(@userId, jobId_l, commCellID, clientID, userID, libraryId, maClientId, mediaId, driveId) > 0)";
            var command = new System.Data.SqlClient.SqlCommand(sql);
            command.Parameters.AddWithValue("@eventId", eventId);
            command.Parameters.AddWithValue("@userId", userId);
            command.Parameters.AddWithValue("@localeId", localeId);

            var dt = ExecuteSelect(command);
            if (dt != null && dt.Rows != null && dt.Rows.Count == 1)
            {
                var row = dt.Rows[0];
                var e = new AppMsg.CommservEvent();
                e.clientEntity = new CvEntitiesMsg.ClientEntity();

                // e.acknowledge
                e.acknowledge = (int)row["ack"];

                // e.description
                e.description = row["description"].ToString();

                // e.eventCode
                e.eventCode = row["messageId"].ToString();

                // e.id
                e.id = (int)row["id"];

                // e.jobId
                if (!string.IsNullOrEmpty(row["jobId"].ToString()))
                {
                    // The BIGINT expression arrives as a long, so this unboxing cast matches. If
                    // either half is NULL, the sum is NULL, and the empty-string check above skips
                    // it.
                    e.jobId = (long)row["jobId"];
                }

                // e.severity
                e.severity = (int)row["severity"];

                // e.subsystem
                e.subsystem = (string)row["subsystem"];

                // e.timeSource
                e.timeSource = (int)row["timeSource"];

                // e.type
                e.type = (int)row["type"];

                // e.clientEntity.clientId
                if (!string.IsNullOrEmpty(row["clientID"].ToString()))
                {
                    // Because of the ISNULL in the query, clientID always has a value here, so
                    // this branch assigns -1 for rows whose clientID is NULL.
                    e.clientEntity.clientId = (int)row["clientID"];
                }

                // e.clientEntity.clientName
                e.clientEntity.clientName = (string)row["client"];

                // At most one event is added, since the branch requires exactly one row.
                response.commservEvents.Add(e);
            }

            return response;
        }

        /// <summary>
        /// Reads a client's MQ connection details from the first row returned by
        /// APPGetMQConnectString and hands them back through ref parameters. errorCode, errorString
        /// and mqClientId are overwritten on every successful read. connectionString is set only
        /// when errorCode is 0; otherwise it keeps the caller's value.
        /// </summary>
        public void APPGetMQConnectString(int clientId, ref int errorCode, ref string errorString, ref string connectionString, ref int mqClientId)
        {

            var command = new System.Data.SqlClient.SqlCommand(@"APPGetMQConnectString");
            command.CommandType = System.Data.CommandType.StoredProcedure;

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@clientId", System.Data.SqlDbType.Int)
            {
                Value = clientId,
                Direction = System.Data.ParameterDirection.Input
            });

            var result = ExecuteSelect(command);
            // The first row must exist, and r_errorCode and r_mqClientId must hold integer text.
            // Int32.Parse throws on a NULL value (empty string) or non-numeric text, and nothing
            // in this method catches it.
            errorCode = Int32.Parse(result.Rows[0]["r_errorCode"].ToString());
            errorString = result.Rows[0]["r_errorMessage"].ToString();
            mqClientId = Int32.Parse(result.Rows[0]["r_mqClientId"].ToString());

            if (errorCode == 0)
            {
                connectionString = result.Rows[0]["r_connectString"].ToString();
            }

        }

        /// <summary>
        /// Sends the user id, locale id and encoded request to ML_SetSmartMAStateMgmtProperties,
        /// and returns ExecuteScalar's typed result without null handling or exception handling.
        /// </summary>
        public AppMsg.GenericEntityResponse SetSmartMAStateDetails(int userId, int localeId, CVGuiMsg.SetSmartMAStateManagementReq request)
        {
            var command = new System.Data.SqlClient.SqlCommand("ML_SetSmartMAStateMgmtProperties");
            command.CommandType = System.Data.CommandType.StoredProcedure;

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@userId",
                Value = userId,
                SqlDbType = System.Data.SqlDbType.Int
            });

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@localeId",
                Value = localeId,
                SqlDbType = System.Data.SqlDbType.Int
            });

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@inputXml",
                SqlDbType = System.Data.SqlDbType.Xml,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            });
            return ExecuteScalar<AppMsg.GenericEntityResponse>(command);
        }

        /// <summary>
        /// Reads the smart MA state settings for a user from ML_GetSmartMAStateMgmtProperties and
        /// returns the typed scalar result as is.
        /// </summary>
        public CVGuiMsg.SmartMAStateManagementResp GetSmartMAStateDetails(int userId)
        {

            string sql = "ML_GetSmartMAStateMgmtProperties";
            var command = new System.Data.SqlClient.SqlCommand(sql);
            command.CommandType = System.Data.CommandType.StoredProcedure;

            command.Parameters.Add(new System.Data.SqlClient.SqlParameter()
            {
                ParameterName = "@userId",
                Value = userId,
                SqlDbType = System.Data.SqlDbType.Int
            });

            return ExecuteScalar<CVGuiMsg.SmartMAStateManagementResp>(command);
        }
    }

}
