/*
 * Extends the CommservDBContext partial class with database calls for application, client, plan
 * and storage data. Each method builds either a stored-procedure command or a query, runs it, and
 * maps the results into message or entity objects. Stored-procedure methods add input and output
 * parameters to a SqlCommand, pass it to ExecuteStoredProcedure, and read the output parameters
 * back. XML messages travel both ways through XmlManagedMsg.XMLEncoder and XMLDecoder. Query
 * methods go through ExecuteSelect, with values either bound as named tuples or formatted into the
 * SQL text, and copy non-NULL columns of the first row into entities. The row-based lookups throw
 * CVDBException with NotFound when no row comes back.
 */
using ApiMsg;
using CvEntitiesMsg;
using CVGuiMsg;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        /// <summary>
        /// Runs AppGetDBPointSolutionInfo for one user and turns its XML output into a
        /// DBPointSolutionInfoResp; the user id is the only input sent.
        /// </summary>
        public DBPointSolutionInfoResp AppGetDBPointSolutionInfo(int userId)
        {
            // The command is created with only the procedure name; running it is left to
            // ExecuteStoredProcedure.
            SqlCommand sqlCommand = new SqlCommand("AppGetDBPointSolutionInfo");
            sqlCommand.Parameters.Add(new SqlParameter() { ParameterName = "@userId", SqlDbType = SqlDbType.Int, Value = userId });

            // The whole response arrives through this XML output parameter, so its value is only
            // meaningful after ExecuteStoredProcedure has run.
            SqlParameter xmlParameter = new SqlParameter() { ParameterName = "@o_xml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(xmlParameter);

            ExecuteStoredProcedure(sqlCommand);

            // ReadXml fills the fresh DBPointSolutionInfoResp from the XML text; the as-cast
            // yields null rather than throwing if a different type comes back.
            var resp = XmlManagedMsg.XMLDecoder.ReadXml(xmlParameter.Value.ToString(), new DBPointSolutionInfoResp()) as DBPointSolutionInfoResp;
            return resp;
        }

        /// <summary>
        /// Asks AppIsEntityApplicableForIndexingSetup whether indexing setup applies to the given
        /// subclient or backup set. The applicability flag, app type, client, plan and error
        /// details come back through out parameters. The error code is also the return value, so
        /// callers can test it directly while still receiving the other outputs.
        /// </summary>
        public int AppIsEntityApplicableForIndexingSetup(int userId, int localeId, int subclientId, int backupsetId, XmlManagedMsg.ProcessingInfoBase xmlRequest, out int isOperationApplicable, out int apptype, out int clientId, out int planId, out int errCode, out string errString)
        {
            SqlCommand sqlCommand = new SqlCommand("AppIsEntityApplicableForIndexingSetup");
            sqlCommand.Parameters.Add(new SqlParameter("@i_userId", System.Data.SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_localeId", System.Data.SqlDbType.Int) { Value = localeId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_subclientId", System.Data.SqlDbType.Int) { Value = subclientId, Direction = ParameterDirection.Input });
            sqlCommand.Parameters.Add(new SqlParameter("@i_backupsetId", System.Data.SqlDbType.Int) { Value = backupsetId, Direction = ParameterDirection.Input });
            // The request message is serialized to XML with XMLEncoder and sent alongside the ids.
            sqlCommand.Parameters.Add(new SqlParameter("@i_xmlRequest", System.Data.SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(xmlRequest), Direction = ParameterDirection.Input });

            // Each output parameter is kept in a local so its value can be read after execution;
            // the names must match the procedure's parameters exactly.
            var outIsOperationApplicableParam = new SqlParameter("@o_isOperationApplicable", System.Data.SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outIsOperationApplicableParam);

            var outApptypeParam = new SqlParameter("@o_appType", System.Data.SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outApptypeParam);

            var outClientIdParam = new SqlParameter("@o_clientId", System.Data.SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outClientIdParam);

            var outPlanIdParam = new SqlParameter("@o_planId", System.Data.SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outPlanIdParam);

            var outErrCodeParam = new SqlParameter("@o_errCode", System.Data.SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outErrCodeParam);

            // The error text is limited by the parameter size of 1024 characters.
            var outErrStringParam = new SqlParameter("@o_errString", System.Data.SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            sqlCommand.Parameters.Add(outErrStringParam);

            ExecuteStoredProcedure(sqlCommand);

            // Output values are converted through their string form with CVWebUtil.ConvertToType.
            // All six out parameters are assigned here, as the out contract requires before the
            // method returns.
            isOperationApplicable = CVWebUtil.ConvertToType<int>(outIsOperationApplicableParam.Value.ToString());
            apptype = CVWebUtil.ConvertToType<int>(outApptypeParam.Value.ToString());
            clientId = CVWebUtil.ConvertToType<int>(outClientIdParam.Value.ToString());
            planId = CVWebUtil.ConvertToType<int>(outPlanIdParam.Value.ToString());
            errCode = CVWebUtil.ConvertToType<int>(outErrCodeParam.Value.ToString());
            errString = outErrStringParam.Value.ToString();

            return errCode;
        }

        /// <summary>
        /// Calls the stored procedure AppGetDistributedClusterTypeInstanceList and returns its output
        /// </summary>
        /// <param name="userId">The current device user</param>
        /// <param name="appType">The application type of the request to check for</param>
        /// <param name="clusterType">The cluster type of the request to check for</param>
        /// <returns></returns>
        public AppMsg.BigDataAppInstanceDetailsResponse AppGetDistributedClusterTypeInstanceList(int userId, int appType, int clusterType)
        {
            // The three integers are formatted into the EXEC text positionally, so their order
            // must match the procedure's parameter order. For example, 5, 64, 2 gives EXEC
            // AppGetDistributedClusterTypeInstanceList 5, 64, 2.
            var command = $"EXEC AppGetDistributedClusterTypeInstanceList {userId}, {appType}, {clusterType}";
            return ExecuteScalar<AppMsg.BigDataAppInstanceDetailsResponse>(command);
        }

        /// <summary>
        /// Get SLA information for VSA
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="clientId">Client ID</param>
        /// <param name="appId">Application ID</param>
        /// <returns>SLA entity</returns>
        public SLA_Entity RptGetSLAByVSAWrapper(int userId, int clientId, int appId)
        {
            // Same positional EXEC pattern: user, client and application ids in that order, with
            // the result requested as SLA_Entity.
            var command = $"EXEC RptGetSLAByVSAWrapper {userId}, {clientId}, {appId}";
            return ExecuteScalar<SLA_Entity>(command);
        }

        /// <summary>
        /// Get SLA information for DBAgents
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="appId">Application ID</param>
        /// <returns>SLA entity</returns>
        public SLA_Entity RptGetSLAByDBAgentWrapper(int userId, int appId)
        {
            // Two-argument variant without a client id; the order, user then application, must
            // match the procedure.
            var command = $"EXEC RptGetSLAByDBAgentWrapper {userId}, {appId}";
            return ExecuteScalar<SLA_Entity>(command);
        }

        /// <summary>
        /// Decides whether a subclient create request may go ahead. The answer is true unless the
        /// instance has the QuameliaLogin global parameter, the request is for a Virtual Server
        /// application, and that backup set already has a counted subclient.
        /// </summary>
        public bool IsSubclientCreationAllowed(AppMsg.CreateSubClientRequest createReq)
        {
            // Starts as allowed. Only the final count check can flip it to false, and every early
            // return hands back true.
            bool bSubclientCreationAllowed = true;

            // Special handling here. Allowed only for Evvedex instances.
            DataTable dtAttrbutes = this.ExecuteSelect("SELECT [name] AS [KeyName], [value] AS [KeyValue] FROM GXGlobalParam WHERE [name] IN (N'QuameliaLogin', N'QuameliaPassword')");
            bool bIsEvvedexInstance = false;
            foreach (DataRow attribute in dtAttrbutes.Rows)
            {
                // Column 0 is the KeyName alias. The comparison ignores case under the current
                // culture, so any casing of the name counts.
                if (String.Compare(attribute[0].ToString(), "QuameliaLogin", StringComparison.CurrentCultureIgnoreCase) == 0) bIsEvvedexInstance = true;
            }

            if (bIsEvvedexInstance)
            {
                int nClientId = 0, nInstanceId = 0, nBackupSetId = 0;
                string cAppName = "";

                // Let's assign all the subclient creation request parameters into local variables for readability.
                if (createReq == null)
                {
                    // The null check sits inside the flagged branch only. A null request on an
                    // instance without QuameliaLogin never reaches it and still gets true.
                    Logger.Write(Severity.Error, "Invalid request object passed into isSubclientCreationAllowed.");
                    return bSubclientCreationAllowed;
                }

                // The app name comparison is case-insensitive, so "virtual server" also matches.
                // Any other application skips the count and is allowed.
                cAppName = createReq.subClientProperties.subClientEntity.appName;
                if (String.Compare(cAppName, "Virtual Server", StringComparison.CurrentCultureIgnoreCase) != 0)
                {
                    Logger.Write(Severity.Error, "This is not a Virtual Server. Subclient creation allowed.");
                    return bSubclientCreationAllowed;
                }

                // These three ids pick the backup set whose existing subclients are counted.
                nClientId = createReq.subClientProperties.subClientEntity.clientId;
                nInstanceId = createReq.subClientProperties.subClientEntity.instanceId;
                nBackupSetId = createReq.subClientProperties.subClientEntity.backupsetId;

                string msg = String.Format("Checking subclients for clientId [{0}], instanceId [{1}], backupSetId [{2}], appName [{3}].", nClientId, nInstanceId, nBackupSetId, cAppName);
                Logger.Write(Severity.Info, msg);

                // Determine app size details
                string sqlSubclientSize = "SELECT COUNT(id) FROM APP_Application WHERE clientId = {0} AND instance = {1} AND backupSet = {2} AND subclientStatus & 4 <> 4 AND subclientName NOT IN ('default', 'Do Not Backup')";
                // The ids are formatted straight into the query. A row counts only when bit 4 of
                // subclientStatus is clear and its name is neither default nor Do Not Backup. For
                // example, status 5 (binary 101) gives 5 & 4 = 4 and is skipped, while status 2
                // gives 0 and is counted.
                sqlSubclientSize = String.Format(sqlSubclientSize, nClientId, nInstanceId, nBackupSetId);
                int nSubclientCount = 0;
                // COUNT returns exactly one row, so a backup set with no matching subclients
                // yields 0 rather than an empty result.
                nSubclientCount = this.ExecuteScalar<int>(sqlSubclientSize);

                msg = String.Format("clientId [{0}], instanceId [{1}], backupSetId [{2}] - nSubclientCount [{3}].", nClientId, nInstanceId, nBackupSetId, nSubclientCount);
                Logger.Write(Severity.Info, msg);

                /* Subclient count shouldn't be more than one. */
                if (nSubclientCount > 0)
                {
                    Logger.Write(Severity.Info, "Special handling : subclient creation is not allowed as another subclient already exists for that client.");
                    // Any count of one or more blocks creation; a backup set already holding one
                    // counted subclient ends here with false.
                    bSubclientCreationAllowed = false;
                }
            }
            else
            {
                Logger.Write(Severity.Info, "No special handling : subclient creation allowed.");
            }

            return bSubclientCreationAllowed;
        }

        /// <summary>
        /// Method to get client details from backupSet
        /// </summary>
        /// <param name="backupsetId"></param>
        public GenericEntity GetClientInfoFromBackupSet(int backupsetId)
        {
            // Entity fields keep their defaults for any column that is NULL in the database.
            GenericEntity entity = new GenericEntity();

            // The backup set id is bound as a named parameter. TOP 1 has no ORDER BY, so when
            // several subclients share the backup set, the row used is whichever the server
            // returns first.
            DataTable clientTable = ExecuteSelect(@"SELECT TOP 1 * from APP_Application where backupSet = @i_backupsetId",
                 ("@i_backupsetId".ToString(), backupsetId));

            if (clientTable?.Rows?.Count > 0)
            {
                if (clientTable.Rows[0]["clientId"] != DBNull.Value)
                {
                    // The direct cast requires the column to hold an Int32; any other stored type
                    // throws InvalidCastException.
                    entity.clientId = (int)clientTable.Rows[0]["clientId"];
                }
                if (clientTable.Rows[0]["instance"] != DBNull.Value)
                {
                    entity.instanceId = (int)clientTable.Rows[0]["instance"];
                }
                if (clientTable.Rows[0]["appTypeId"] != DBNull.Value)
                {
                    // appTypeId is copied into applicationId; the subclient lookup below does not
                    // read this column.
                    entity.applicationId = (int)clientTable.Rows[0]["appTypeId"];
                }
            }
            else
            {
                // An unknown backup set surfaces as a NotFound exception rather than as an empty
                // entity.
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"No client details found for a backupset");
            }
            return entity;
        }

        /// <summary>
        /// Method to get client details from subclient
        /// </summary>
        /// <param name="subclientId"></param>
        public GenericEntity GetClientInfoFromSubclient(int subclientId)
        {
            GenericEntity entity = new GenericEntity();

            // Same shape as the backup set lookup, but keyed on the APP_Application id and bound
            // as @i_subclientId.
            DataTable clientTable = ExecuteSelect(@"SELECT TOP 1 * from APP_Application where id = @i_subclientId",
                 ("@i_subclientId".ToString(), subclientId));

            if (clientTable?.Rows?.Count > 0)
            {
                if (clientTable.Rows[0]["clientId"] != DBNull.Value)
                {
                    entity.clientId = (int)clientTable.Rows[0]["clientId"];
                }
                if (clientTable.Rows[0]["instance"] != DBNull.Value)
                {
                    entity.instanceId = (int)clientTable.Rows[0]["instance"];
                }
                // subclientId is echoed from the argument rather than read from the row, and is
                // set only when a row was found.
                entity.subclientId = subclientId;
            }
            else
            {
                // No row for the id raises NotFound, so callers never receive an entity holding
                // only the echoed id.
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"No client details found for a subclient");
            }
            return entity;
        }

        /// <summary>
        /// Calls the storedprocedure to set the client props for anomaly detection
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="propName"></param>
        /// <param name="propType"></param>
        /// <param name="propValue"></param>
        /// <param name="errCode"></param>
        /// <param name="hasChanged"></param>
        /// <param name="propId"></param>
        /// <param name="errString"></param>
        public void setClientProperty(int clientId, string propName, int propType, string propValue, ref int? errCode, ref int? hasChanged, ref int? propId, ref string errString)
        {
            // Unlike most methods here, the command type is set explicitly to StoredProcedure
            // before execution.
            SqlCommand sqlCommand = new SqlCommand("AppInsertClientProp_Wrapper");
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.AddWithValue("@componentId", clientId);
            // The point-in-time flag and creation time are fixed at 1 and 0 on every call; only
            // the client, name, type and value vary.
            sqlCommand.Parameters.AddWithValue("@isPIT", 1);
            sqlCommand.Parameters.AddWithValue("@createdTime", 0);
            sqlCommand.Parameters.AddWithValue("@attrName", propName);
            sqlCommand.Parameters.AddWithValue("@attrType", propType);
            // AddWithValue infers each SQL type from the .NET value, so propValue is sent as a
            // string parameter and propType as an int.
            sqlCommand.Parameters.AddWithValue("@newAttrVal", propValue);


            // Each output parameter is kept in a local so its value can be read back after
            // ExecuteStoredProcedure runs.
            var outErrorCode = new SqlParameter()
            {
                ParameterName = "@errCode",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Int,
                Value = 0
            };
            sqlCommand.Parameters.Add(outErrorCode);

            var outhasChanged = new SqlParameter()
            {
                ParameterName = "@hasChanged",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Int,
                Value = 0
            };
            sqlCommand.Parameters.Add(outhasChanged);

            var outpropId = new SqlParameter()
            {
                ParameterName = "@propId",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Int,
                Value = 0
            };
            sqlCommand.Parameters.Add(outpropId);

            // The error string buffer is VarChar with Size 255, which limits how much of the
            // procedure's message comes back.
            var outerrString = new SqlParameter()
            {
                ParameterName = "@errString",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.VarChar,
                Value = "",
                Size = 255
            };
            sqlCommand.Parameters.Add(outerrString);

            ExecuteStoredProcedure(sqlCommand);

            // The ref values are updated only when the procedure returned a non-NULL value, so a
            // caller's earlier value survives a NULL output. The int casts require the returned
            // values to be Int32.
            if (outhasChanged.Value != DBNull.Value)
            {
                hasChanged = (int)outhasChanged.Value;
            }
            if (outpropId.Value != DBNull.Value)
            {
                propId = (int)outpropId.Value;
            }
            if (outErrorCode.Value != DBNull.Value)
            {
                errCode = (int)outErrorCode.Value;
            }
            // errString, in contrast, is always overwritten, and becomes null if the value itself
            // is null.
            errString = outerrString.Value?.ToString();
        }

        /// <summary>
        /// Calls the stored procedure APPSetLaptopClientProps and populate the exceptions
        /// </summary>
        /// <param name="request">Laptop client operations request</param>
        public void SetlaptopClientProperty(ref AppMsg.LapTopSetClientPropsReq request)
        {
            // The request travels as one XML parameter that is both input and output, so the
            // procedure can write its results into the same document.
            SqlCommand sqlCommand = new SqlCommand("APPSetLaptopClientProps");

            var inputXmlParam = new SqlParameter("@xmlString", SqlDbType.Xml)
            {
                Direction = ParameterDirection.InputOutput,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            };
            sqlCommand.Parameters.Add(inputXmlParam);

            ExecuteStoredProcedure(sqlCommand);

            // The returned XML is read back into the same request instance the caller passed, so
            // its fields reflect what the procedure wrote.
            XmlManagedMsg.XMLDecoder.ReadXml(inputXmlParam.Value?.ToString(), request);
        }

        ///<summary>
        /// Get the details from client table for the specific hypervisor.
        /// </summary>
        /// <param name="clientId">Agent Client Id</param>
        public GenericEntity GetClientInformation(int clientId)
        {
            GenericEntity entity = new GenericEntity();

            // The client id is formatted into the SQL text. Only clients whose status has bit 0x4
            // clear are matched, and the inner join drops clients without a simOperatingSystem
            // row. Either case ends in NotFound.
            string command = String.Format(@"SELECT CL.id as clientId, CL.name as clientName, OS.[Type] AS osType, CL.net_hostname AS clientHost, CL.displayName as displayName, CL.[GUID] as clientGuid 
                                                    FROM   APP_Client CL INNER JOIN simOperatingSystem OS ON OS.id = CL.simOperatingSystemId 
                                                    WHERE  (CL.id = {0}) AND (([status] & 0x4) = 0) ", clientId);
            DataTable clientTable = ExecuteSelect(command);

            // Each column is copied only when non-NULL, leaving the entity's default otherwise;
            // the string casts require text columns.
            if (clientTable?.Rows?.Count > 0)
            {
                if (clientTable.Rows[0]["osType"] != DBNull.Value)
                {
                    entity.osType = (string)clientTable.Rows[0]["osType"];
                }
                if (clientTable.Rows[0]["clientId"] != DBNull.Value)
                {
                    entity.clientId = (int)clientTable.Rows[0]["clientId"];
                }
                if (clientTable.Rows[0]["clientName"] != DBNull.Value)
                {
                    entity.clientName = (string)clientTable.Rows[0]["clientName"];
                }
                if (clientTable.Rows[0]["clientHost"] != DBNull.Value)
                {
                    entity.hostName = (string)clientTable.Rows[0]["clientHost"];
                }
                if (clientTable.Rows[0]["displayName"] != DBNull.Value)
                {
                    entity.displayName = (string)clientTable.Rows[0]["displayName"];
                }
                if (clientTable.Rows[0]["clientGuid"] != DBNull.Value)
                {
                    // The GUID column is converted with ToString instead of a direct cast, so its
                    // stored type does not have to be string.
                    entity.clientGUID = clientTable.Rows[0]["clientGuid"].ToString();
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"No client details found for a backupset");
            }
            return entity;
        }

        /// <summary>
        /// Get the client group members
        /// </summary>
        /// <param name="clientgroupId">Client Group Id</param>
        public List<ClientEntity> GetClientGroupMembers(int clientgroupId)
        {
            // One ClientEntity is built per association row, in the order the rows come back,
            // since the query has no ORDER BY.
            List<ClientEntity> clientEntities = new List<ClientEntity>();

            DataTable clientTable = ExecuteSelect(@"select CL.id as clientId, CL.Name as clientName, CL.net_hostname as hostName 
                                            from APP_ClientGroupAssoc CG inner join APP_Client CL on CG.clientId = CL.id
                                            where CG.clientGroupId = @clientGroup_id",
                                            ("@clientGroup_id".ToString(), clientgroupId));

            // An empty group is reported as a NotFound exception rather than an empty list, so
            // callers must catch it to treat a group with no members as valid.
            if (clientTable?.Rows?.Count > 0)
            {
                foreach (DataRow row in clientTable.Rows)
                {
                    ClientEntity entity = new ClientEntity();
                    if (row["clientId"] != DBNull.Value)
                    {
                        entity.clientId = (int)row["clientId"];
                    }
                    if (row["clientName"] != DBNull.Value)
                    {
                        entity.clientName = (string)row["clientName"];
                    }
                    if (row["hostName"] != DBNull.Value)
                    {
                        entity.hostName = (string)row["hostName"];
                    }
                    clientEntities.Add(entity);
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"No client group members for the client Group");
            }
            return clientEntities;
        }

        /// <summary>
        /// Get the client host name
        /// </summary>
        /// <param name="clientId">Client Id</param>
        public string GetClientHostName(int clientId)
        {
            string clientHost = string.Empty;
            // The client id is bound as the named parameter @clientId; only the host name column
            // is read.
            DataTable clientTable = ExecuteSelect(@"select net_hostname 
                                            from APP_Client 
                                            where id = @clientId",
                                            ("@clientId".ToString(), clientId));

            if (clientTable?.Rows?.Count > 0)
            {
                if (clientTable.Rows[0]["net_hostname"] != DBNull.Value)
                {
                    // A client row with a NULL net_hostname yields an empty string, unlike a
                    // missing client, which throws.
                    clientHost = (string)clientTable.Rows[0]["net_hostname"];
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"Not able to fetch the client ");
            }
            return clientHost;
        }

        /// <summary>
        /// Calls the stored procedure MM_SProvGetVendors and populates the request
        /// </summary>
        /// <param name="request">Storage provisioning request</param>
        public void GetVendors(ref StorageProvisioningMsg.MMSProvInfo request)
        {
            // The request is encoded into @ipxml, and the answer comes back in the separate @opxml
            // output, which is decoded into the same request instance.
            SqlCommand sqlCommand = new SqlCommand("MM_SProvGetVendors");

            var inputXmlParam = new SqlParameter("@ipxml", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Input,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            };
            sqlCommand.Parameters.Add(inputXmlParam);

            var outputXmlParam = new SqlParameter()
            {
                ParameterName = "@opxml",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Xml,
            };
            sqlCommand.Parameters.Add(outputXmlParam);

            ExecuteStoredProcedure(sqlCommand);

            // If the output is NULL, the null-conditional passes null to ReadXml instead of a
            // string.
            XmlManagedMsg.XMLDecoder.ReadXml(outputXmlParam.Value?.ToString(), request);
        }

        /// <summary>
        /// Calls the stored procedure MM_SProvGetVolumes and populates the request
        /// </summary>
        /// <param name="request">Storage pool provisioning request</param>
        public void GetVolumes(ref StorageProvisioningMsg.MMSProvStoragePoolInfo request)
        {
            // Built like GetVendors, with the storage pool request and the MM_SProvGetVolumes
            // procedure.
            SqlCommand sqlCommand = new SqlCommand("MM_SProvGetVolumes");

            var inputXmlParam = new SqlParameter("@ipxml", SqlDbType.Xml)
            {
                Direction = ParameterDirection.Input,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            };
            sqlCommand.Parameters.Add(inputXmlParam);

            var outputXmlParam = new SqlParameter()
            {
                ParameterName = "@opxml",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Xml,
            };
            sqlCommand.Parameters.Add(outputXmlParam);

            ExecuteStoredProcedure(sqlCommand);

            XmlManagedMsg.XMLDecoder.ReadXml(inputXmlParam.Value?.ToString(), request);
        }

        /// <summary>
        /// Get the VM subclient Id for the VM GUId 
        /// </summary>
        /// <param name="vmGuid">VM Id in Hypervisor</param>
        public void GetVMSubclientId(string vmGuid, ref SubClientEntity scEntity)
        {
            // The batch runs in two steps. First it takes the application id from the most recent
            // qualifying backup job, ordered by servEndDate descending, whose VM carries the given
            // instance UUID and passes the status, app type and operation filters. Then it reads
            // that application's id and name. When no job matches, SET assigns NULL, WHERE ID =
            // NULL matches nothing, and the method throws NotFound. The NOLOCK hints let the reads
            // see uncommitted rows.
            string queryString = @"DECLARE @subclientId INT = 0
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
            // A null vmGuid is sent as an empty string, so the parameter always carries a value.
            DataTable subClientTable = ExecuteSelect(queryString, ("@vmGuid", vmGuid ?? string.Empty));

            // On success only the two fields of the caller's entity change; on failure the
            // exception leaves it untouched.
            if (subClientTable?.Rows?.Count > 0)
            {
                if (subClientTable.Rows[0]["subclientId"] != DBNull.Value)
                {
                    scEntity.subclientId = (int)subClientTable.Rows[0]["subclientId"];
                }
                if (subClientTable.Rows[0]["subclientName"] != DBNull.Value)
                {
                    scEntity.subclientName = (string)subClientTable.Rows[0]["subclientName"];
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"Not able to fetch the details of the subclient");
            }
        }

        /// <summary>
        /// Get the name of plan for a plan id
        /// </summary>
        /// <param name="newPlanId">Plan ID</param>
        public string GetPlanNameforId(int newPlanId)
        {
            string planName = string.Empty;
            // ISNULL around the subquery makes the outer SELECT return exactly one row. An unknown
            // id, or a plan whose flag is nonzero, therefore gives an empty name rather than
            // reaching the NotFound branch. For example, a missing plan 7 returns "".
            string queryString = string.Format("SELECT ISNULL((SELECT TOP 1 name FROM App_Plan WITH (NOLOCK) WHERE id = {0} AND flag = 0), '') AS name", newPlanId);

            DataTable queryTable = ExecuteSelect(queryString);

            if (queryTable?.Rows?.Count > 0)
            {
                if (queryTable.Rows[0]["name"] != DBNull.Value)
                {
                    planName = (string)queryTable.Rows[0]["name"]; ;
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"No plan details are associated for the plan Id ");
            }
            return planName;
        }

        ///<summary>
        /// Get the details of the currently associated plan with the user
        /// </summary>
        /// <param name="requestedUserId">Requesting user Id</param>
        public int GetAssociatedPlan(int requestedUserId)
        {
            int planId = 0;
            // Same single-row pattern: a user without an Associated Plan property gets 0. The CAST
            // means a non-numeric attrVal makes the query itself fail, and TOP 1 without ORDER BY
            // picks any one row when the property appears more than once.
            string queryString = string.Format("SELECT ISNULL((SELECT TOP 1 CAST(attrVal AS int) as planId FROM UMUsersProp WITH (NOLOCK) WHERE componentNameId = {0} AND attrName = 'Associated Plan'), 0) AS planId", requestedUserId);

            DataTable queryTable = ExecuteSelect(queryString);

            if (queryTable?.Rows?.Count > 0)
            {
                if (queryTable.Rows[0]["planId"] != DBNull.Value)
                {
                    // ISNULL takes its type from its first argument, the int from the CAST, so the
                    // column comes back as int and the direct cast holds.
                    planId = (int)queryTable.Rows[0]["planId"];
                }
            }
            else
            {
                throw new CVDBException(CVDBException.DBErrorType.NotFound, $"No Associated plan for user");
            }
            return planId;
        }

        /// <summary>
        /// Sets full details of the given plan
        /// </summary>
        /// <param name="userId">Current device user</param>
        /// <param name="localeId">Defaulfs to 1, not used</param>
        /// <param name="request">Update plan request</param>
        /// <returns>Response object</returns>
        public ApiMsg.GenericResp AppPlanUpdateV2(int userId, int localeId, UpdatePlanReq request)
        {
            // The update request is sent as XML in an InputOutput parameter, and the reply is read
            // from that same parameter after execution.
            SqlCommand sqlCommand = new SqlCommand("AppPlanUpdateV2");

            sqlCommand.Parameters.AddWithValue("@i_userId", userId);
            // localeId is passed through to the procedure unchanged.
            sqlCommand.Parameters.AddWithValue("@i_localeId", localeId);

            var respParam = new SqlParameter()
            {
                ParameterName = "@x_xmlData",
                Direction = ParameterDirection.InputOutput,
                SqlDbType = SqlDbType.Xml,
                Value = XmlManagedMsg.XMLEncoder.encode(request)
            };
            sqlCommand.Parameters.Add(respParam);

            ExecuteStoredProcedure(sqlCommand);

            // The returned XML is decoded into a new GenericResp; the explicit cast throws if
            // ReadXml returns a different type.
            return (ApiMsg.GenericResp)XmlManagedMsg.XMLDecoder.ReadXml(respParam.Value?.ToString(), new ApiMsg.GenericResp());
        }


        /// <summary>
        /// Calls the stored procedure AppIsClientApplicableForIndexingSetup and returns its output
        /// </summary>
        /// <param name="userId">The user</param>
        /// <param name="localeId">Default to 1, not used</param>
        /// <param name="subclientId">The subclient to check for, from the abstract request</param>
        /// <param name="apptype">App type of the subclient to check for, from the abstract request</param>
        /// <param name="instanceId">Instance ID to check for, from the abstract request</param>
        /// <param name="isOperationApplicable">1 if the check passes, out</param>
        /// <param name="hypervisorClientId">ClientID of hypervisor on which the subclient exists</param>
        /// <param name="errCode">Error code if a failure occurs, out</param>
        /// <param name="errMsg">Error string if a failure occurs, out</param>
        public void AppIsClientApplicableForIndexingSetup(int userId, int localeId, int? subclientId, int? apptype, int? instanceId, ref int? isOperationApplicable, ref int? hypervisorClientId, ref int? errCode, ref string errMsg)
        {
            SqlCommand sqlCommand = new SqlCommand("AppIsClientApplicableForIndexingSetup");

            sqlCommand.Parameters.AddWithValue("@i_userId", userId);
            sqlCommand.Parameters.AddWithValue("@i_localeId", localeId);
            sqlCommand.Parameters.AddWithValue("@i_subclientId", subclientId);
            sqlCommand.Parameters.AddWithValue("@i_appType", apptype);
            sqlCommand.Parameters.AddWithValue("@i_instanceId", instanceId);
            // hypervisorClientId serves twice: its incoming value is sent as @i_clientId, and it
            // is overwritten from @o_clientId after execution.
            sqlCommand.Parameters.AddWithValue("@i_clientId", hypervisorClientId);

            // These output parameters carry no seed values; they exist only so the procedure's
            // results can be read back.
            var outClientIdParam = new SqlParameter()
            {
                ParameterName = "@o_clientId",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Int
            };
            sqlCommand.Parameters.Add(outClientIdParam);

            var respParam = new SqlParameter()
            {
                ParameterName = "@o_isOperationApplicable",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Int
            };
            sqlCommand.Parameters.Add(respParam);

            var outErrorCodeParam = new SqlParameter()
            {
                ParameterName = "@o_errCode",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.Int
            };
            sqlCommand.Parameters.Add(outErrorCodeParam);

            var outErrorStringParam = new SqlParameter()
            {
                ParameterName = "@o_errString",
                Direction = ParameterDirection.Output,
                SqlDbType = SqlDbType.NVarChar,
                Size = 1024
            };
            // The error message buffer is NVarChar with Size 1024.
            sqlCommand.Parameters.Add(outErrorStringParam);

            ExecuteStoredProcedure(sqlCommand);

            // The as-casts turn a NULL (DBNull) output into null instead of throwing. Each
            // nullable ref therefore shows whether the procedure set that value, and every ref
            // argument is overwritten, including values the caller passed in.
            hypervisorClientId = outClientIdParam?.Value as int?;
            isOperationApplicable = respParam?.Value as int?;
            errCode = outErrorCodeParam?.Value as int?;
            errMsg = outErrorStringParam?.Value.ToString();
        }
    }
}
