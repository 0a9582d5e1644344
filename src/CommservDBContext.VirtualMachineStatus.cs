/*
 * Reads virtual-server and VM information for the service layer by running inline SQL or stored
 * procedures through the helpers this context inherits (ExecuteSelect, ExecuteStoredProcedure,
 * ExecuteScalar and Logger). MapVirtualServerInstanceTypes changes a client-properties response in
 * place: it first resets each client's vendor, then fills it from one query result. The procedure
 * wrappers all follow the same order: build the parameter list, execute, then read the output and
 * return-value parameters, which only hold results after execution. The VM status methods send an
 * XML-encoded request and decode the XML reply into VMStatusInfoResp, returning it together with a
 * success flag. The paged GetVMStatusInfo fills in defaults and then hands off to
 * GetVMStatusInfoForUser.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using CvEntitiesMsg;
using AppMsg;
using System.Collections.Generic;
using XmlManagedMsg;
using CommonMsg;
using TMMsgMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Represents a database context for CommServe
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
        /// Map the virtual server vendor for each VS client in the response
        /// This information is needed for grouping in the UI
        /// </summary>
        /// <param name="resp">The response</param>
        public void MapVirtualServerInstanceTypes(GetClientPropertiesResponse resp)
        {
            // Used only as the log source in the catch at the end of the method.
            string methodName = "MapVirtualServerInstanceTypes";

            // Substituted into the query as {1}; it selects the property read from instance
            // properties, which are joined through each client's application instances.
            const string hypervisorType = "Virtual Server Instance Type";
            // Substituted as {2}; it selects the property read directly from client properties, so
            // the query can find a type either way.
            const string cloudHypervisor = "Cloud Hypervisor Type";

            // Any failure, whether from the query or from parsing, is logged and not rethrown. The
            // response keeps whatever vendor values were set before the failure, and the rest stay
            // unknown.
            try
            {
                // Collects the comma-separated client ids for both IN lists in the query.
                StringBuilder sb = new StringBuilder(1024);
                // First pass over the clients. It creates any missing nested objects so the second
                // pass can dereference them without null checks. It also resets every vendor to
                // unknown, and that reset is what the second pass tests. Each entry needs a
                // non-null client.clientEntity.
                foreach (var client in resp.clientProperties)
                {
                    if (null == client.pseudoClientInfo)
                    {
                        client.pseudoClientInfo = new PseudoClientsInfo();
                    }
                    if (null == client.pseudoClientInfo.virtualServerClientProperties)
                    {
                        client.pseudoClientInfo.virtualServerClientProperties = new VirtualServerPseudoClientProperties();
                    }
                    if (null == client.pseudoClientInfo.virtualServerClientProperties.virtualServerInstanceInfo)
                    {
                        client.pseudoClientInfo.virtualServerClientProperties.virtualServerInstanceInfo = new VirtualServerInstance();
                    }
                    // Because every client starts as unknown, only the first row that maps to a
                    // listed vendor is applied to a client. Later rows for the same client are
                    // skipped.
                    client.pseudoClientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vsInstanceType = 
                        VSVendor.eVSVendorUnknown;
                    // Append the client Ids for the last SQL query
                    sb.Append(sb.Length > 0 ? "," : "");
                    // For clients 5, 9 and 12 this builds "5,9,12". With no clients the query is
                    // left with "IN ()", which SQL Server rejects. The catch logs that error and
                    // nothing is mapped.
                    sb.Append(client.client.clientEntity.clientId);
                }

                // Now we find the clientIds of all VS pseudoclients
                // We then map the virtual server instance types to their corresponding pseudoclients
                // We'll use this info to map a given client pack to one of the supported hypervisor types
                string sqlStmt = string.Format(@"SELECT  DISTINCT APP.clientId AS clientId, CAST(IP.attrVal AS INT) AS instanceType
                                                FROM    APP_Application APP WITH(nolock) INNER JOIN APP_InstanceProp IP WITH(nolock) ON (IP.componentNameId = APP.instance AND IP.attrName = '{1}') 
                                                WHERE   clientId IN ({0})
                                                UNION   
                                                SELECT  DISTINCT CLP.componentNameId AS clientId, CAST(CLP.attrVal AS INT) AS instanceType
                                                FROM    APP_ClientProp CLP WITH(nolock)
                                                WHERE   CLP.componentNameId IN ({0}) AND CLP.attrName = '{2}'", sb.ToString(), hypervisorType, cloudHypervisor);
                // The DataTable returned by ExecuteSelect is disposed when the block ends. The
                // UNION removes duplicate (clientId, instanceType) pairs, but a client can still
                // return several rows with different types.
                using (var resultTable = ExecuteSelect(sqlStmt))
                {
                    // The query has no ORDER BY, so when one client has rows with different mapped
                    // types, row order decides which vendor wins.
                    foreach (DataRow row in resultTable.Rows)
                    {
                        // Figure out the hypervisor for this pseudoclient
                        // and populate that information so that the UI grouping can work
                        foreach (var client in resp.clientProperties)
                        {
                            // Parses the row's clientId again for each client it is compared
                            // against. A match needs the same id and a vendor that is still
                            // unknown. For example, with rows (9,100) then (9,102), client 9 takes
                            // the first row's vendor and the second row is skipped.
                            if (client.client.clientEntity.clientId ==
                                Int32.Parse(row["clientId"].ToString()) &&
                                VSVendor.eVSVendorUnknown ==
                                client.pseudoClientInfo.virtualServerClientProperties.virtualServerInstanceInfo.vsInstanceType)
                            {
                                var instanceInfo = client.pseudoClientInfo.virtualServerClientProperties.virtualServerInstanceInfo;
                                // A NULL attrVal arrives here as an empty string. Int32.Parse then
                                // throws, and the catch ends the mapping for all remaining rows.
                                switch (Int32.Parse(row["instanceType"].ToString()))
                                {
                                    // Several type codes can map to the same vendor value, as 100
                                    // and 101 do here, and 201 and 202 further down.
                                    case 100:
                                    case 101:
                                        instanceInfo.vsInstanceType = VSVendor.eVSVMware;
                                        break;
                                    case 102:
                                        instanceInfo.vsInstanceType = VSVendor.eVSMicrosoft;
                                        break;
                                    case 103:
                                        instanceInfo.vsInstanceType = VSVendor.eVSvCloud;
                                        break;
                                    case 201:
                                    case 202:
                                        instanceInfo.vsInstanceType = VSVendor.eVSXen;
                                        break;
                                    case 301:
                                        instanceInfo.vsInstanceType = VSVendor.eVSAmazon;
                                        break;
                                    case 401:
                                        instanceInfo.vsInstanceType = VSVendor.eVSAzure;
                                        break;
                                    case 402:
                                        instanceInfo.vsInstanceType = VSVendor.eVSAzureV2;
                                        break;
                                    case 403:
                                        instanceInfo.vsInstanceType = VSVendor.eVSAzureStack;
                                        break;
                                    case 501:
                                        instanceInfo.vsInstanceType = VSVendor.eVSRedHat;
                                        break;
                                    case 601:
                                        instanceInfo.vsInstanceType = VSVendor.eVSNutanix;
                                        break;
                                    case 701:
                                        instanceInfo.vsInstanceType = VSVendor.eVSOracleVM;
                                        break;
                                    case 901:
                                        instanceInfo.vsInstanceType = VSVendor.eVSOpenStack;
                                        break;
                                    case 1001:
                                        instanceInfo.vsInstanceType = VSVendor.eVSDocker;
                                        break;
                                    case 1101:
                                        instanceInfo.vsInstanceType = VSVendor.eVSOracleCloud;
                                        break;
                                    case 1301:
                                        instanceInfo.vsInstanceType = VSVendor.eVSGoogleCloud;
                                        break;
                                    case 1102:
                                        instanceInfo.vsInstanceType = VSVendor.eVSOracleCloudInfrastructure;
                                        break;
                                    case 1401:
                                        instanceInfo.vsInstanceType = VSVendor.eVSAlibabaCloud;
                                        break;
                                    case 1501:
                                        instanceInfo.vsInstanceType = VSVendor.eVSKubernetes;
                                        break;
                                    case 1502:
                                        instanceInfo.vsInstanceType = VSVendor.eVSOpenShift;
                                        break;
                                    // A code that is not listed leaves the client unknown, so a
                                    // later row for the same client can still set it.
                                    default:
                                        break;
                                }
                                // Stops scanning clients for this row once one has been updated.
                                // If the response contains the same client id twice, a later row
                                // can fill the second entry.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged. The caller cannot tell whether the mapping finished.
                Logger.Write(Severity.Error,
                    ex,
                    methodName);
            }
        }

        // Retrieves the Communicaton Service Registration flag for the CommCell
        public void GetCommCellRegistrationStatus(int userId, ref int flag)
        {
            // The command holds only the procedure name. The method passes it to
            // ExecuteStoredProcedure, which runs it.
            SqlCommand readCmd = new SqlCommand("GetCommCellRegistrationStatus");
            readCmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = System.Data.ParameterDirection.Input });
            // The initial 0 is not sent because the direction is Output-only. The value is read
            // back only after execution.
            SqlParameter outputFlagParam = new SqlParameter("@flag", SqlDbType.Int) { Value = 0, Direction = System.Data.ParameterDirection.Output };
            readCmd.Parameters.Add(outputFlagParam);
            ExecuteStoredProcedure(readCmd);
            // Unboxing with (int) throws InvalidCastException if the procedure leaves the flag as
            // DBNull.
            flag = (int)outputFlagParam.Value;
        }

        /// <summary>
        /// Returns the procedure's count output. filterVendorId defaults to -1 when the caller
        /// passes none.
        /// </summary>
        public int GetSubClientCountWithStoragePolicyforAppType(int? userId, int appTypeId, int cloudAppType, int filterVendorId = -1)
        {
            SqlCommand cmd = new SqlCommand("GetSubclientCountForApptypeServer");
            // No SqlDbType is set on these parameters, so each type is inferred from its CLR
            // value.
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_userId", Value = userId });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_apptype", Value = appTypeId });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_cloudappType", Value = cloudAppType });
            // Output-only, so the preset -1 is not sent to the procedure.
            SqlParameter clientCount = new SqlParameter { ParameterName = "@o_clientCount", Value = -1, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@i_filterVendorId", Value = filterVendorId });
            cmd.Parameters.Add(clientCount);

            ExecuteStoredProcedure(cmd);

            // The count is read only after execution. A DBNull result makes the unboxing cast
            // throw.
            return (int)clientCount.Value;
        }

        /// <summary>
        /// Looks up the media agent recorded on the latest matching job for a subclient within a
        /// date window. It returns an empty entity when nothing is found.
        /// </summary>
        public MediaAgentEntity GetActiveMediaAgent(int subclientId, long fromDate, long toDate, int localeId)
        {
            // Returned unchanged when the script selects no row.
            MediaAgentEntity readResponse = new MediaAgentEntity();            

            // The script takes the highest job id with status 1 or 3 whose start date is BETWEEN
            // the bounds, both inclusive, and that has one of the two index-cache options. It
            // reads the option value as the agent name, resolves it against name, host name or
            // display name, and selects only when both the job and the client are found.
            string sqlStmt = string.Format(@"DECLARE @jobId AS int = (SELECT
                    MAX(BS.jobId)
                FROM JMBkpStats BS (NOLOCK)
                LEFT OUTER JOIN JMJobOptions JO (NOLOCK)
                    ON JO.jobId = BS.jobId
                WHERE BS.appId = {0}
                AND BS.[status] IN (1, 3)
                AND BS.servStartDate BETWEEN {1} AND {2}
                AND JO.attributeName IN ('movement to tape index cache media agent', 'snap index cache media agent'))
                IF @jobId IS NOT NULL
                BEGIN
                    DECLARE @maName AS nvarchar(1024) = (SELECT
                    attributeValue
                    FROM JMJobOptions(NOLOCK)
                    WHERE attributeName IN ('movement to tape index cache media agent', 'snap index cache media agent')
                    AND jobId = @jobId)

                    DECLARE @maId AS int = (SELECT
                    id
                    FROM APP_Client(NOLOCK)
                    WHERE name = @maName
                    OR net_hostname = @maName
                    OR displayName = @maName)
                    IF @maId IS NOT NULL
                    BEGIN

                    DECLARE @maGUID AS uniqueidentifier = (SELECT
                        [GUID]
                    FROM APP_Client(NOLOCK)
                    WHERE id = @maId)
                    SELECT
                        @maId AS mediaAgentId,
                        @maName AS mediaAgentName,
                        @maGUID AS [mediaAgentGUID]

                    END
                END", subclientId, fromDate, toDate);

            //Now fetch the result Media Agent
            foreach(DataRow row in ExecuteSelect(sqlStmt).Rows)
            {
                // The script returns at most one row. The break after the first row makes sure
                // only one is read either way.
                readResponse.mediaAgentId = Int32.Parse(row["mediaAgentId"].ToString());
                readResponse.mediaAgentName = row["mediaAgentName"].ToString();
                // The GUID column is converted to its string form.
                readResponse.GUID = row["mediaAgentGUID"].ToString();
                break;
            }

            return readResponse;
        }

        /// <summary>
        /// Returns the procedure's RETURN status. The server details come back through the ref
        /// arguments.
        /// </summary>
        public int AppGetVSPseudoClientServerInfo(int i_clientId, string i_clientName, ref int? o_instanceId, ref int? o_serverType, ref string o_machineName, ref string o_userName, ref string o_userPassword)
        {
            SqlCommand cmd = new SqlCommand("AppGetVSPseudoClientServerInfo");
            
            // These parameter types are inferred from the values passed in.
            cmd.Parameters.Add(new SqlParameter("@i_clientId", i_clientId));
            cmd.Parameters.Add(new SqlParameter("@i_clientName", i_clientName));
            
            // Always sent as 0, whatever the caller passed in o_instanceId. The caller's value
            // only matters when the procedure returns NULL (see below).
            SqlParameter instanceId = new SqlParameter { ParameterName = "@o_instanceId", Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.Int, Value = 0 };
            cmd.Parameters.Add(instanceId);

            // A null o_serverType is sent to the procedure as a NULL input.
            SqlParameter servertype = new SqlParameter { ParameterName = "@o_serverType", Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.Int, Value = (object)o_serverType ?? DBNull.Value };
            cmd.Parameters.Add(servertype);

            // For variable-length output parameters, Size caps how much of the returned string the
            // provider reads back.
            SqlParameter machineName = new SqlParameter { ParameterName = "@o_machineName", Direction = System.Data.ParameterDirection.InputOutput, SqlDbType = SqlDbType.NVarChar, Size = 512, Value = string.Empty };
            cmd.Parameters.Add(machineName);

            SqlParameter userName = new SqlParameter 
            { 
                ParameterName = "@o_userName", 
                Direction = System.Data.ParameterDirection.InputOutput, 
                SqlDbType = SqlDbType.NVarChar, Size = 512, Value = 
                string.Empty 
            };
            
            // Starts as an empty string, like the machine name. The procedure overwrites it on
            // return.
            cmd.Parameters.Add(userName);
            
            SqlParameter userPassword = new SqlParameter 
            {
                ParameterName = "@o_userPassword", 
                Direction = System.Data.ParameterDirection.InputOutput, 
                SqlDbType = SqlDbType.NVarChar, 
                Size = 521, 
                Value = string.Empty 
            };

            // Added after the user name so that all output parameters are registered before
            // execution.
            cmd.Parameters.Add(userPassword);
            
            // Captures the procedure's RETURN value, which the method hands back as its result.
            SqlParameter ret = new SqlParameter("@ReturnValue", SqlDbType.Int, 4);
            ret.Direction = System.Data.ParameterDirection.ReturnValue;
            cmd.Parameters.Add(ret);
            
            ExecuteStoredProcedure(cmd);

            // If the procedure returns NULL, the caller's existing o_instanceId is left as it was.
            if (instanceId.Value != DBNull.Value)
            {
                o_instanceId = (int?)instanceId.Value;
            }

            // The same rule applies to o_serverType. A NULL result keeps the value the caller
            // sent.
            if (servertype.Value != DBNull.Value)
            {
                o_serverType = (int?)servertype.Value;
            }

            // These strings are always overwritten. A DBNull output becomes an empty string
            // through ToString, not null.
            o_machineName = machineName.Value?.ToString();
            o_userName = userName.Value?.ToString();
            o_userPassword = userPassword.Value?.ToString();

            // Unboxing the return value; it throws if the value is not an int.
            return (int)ret.Value;
        }

        /// <summary>
        /// Builds a VMStatusInfoReq from loose arguments and runs it through
        /// GetVMStatusInfoForUser.
        /// </summary>
        public (VMStatusInfoResp resp, bool success) GetVMStatusInfo(long fromDate, long toDate, VmStatusEnum status, string orderByClause, Tuple<int, int> pagingInfo, int filterProviderId, int userId, int localteId)
        {
            // The long dates are cast to int, so values outside the int range do not survive the
            // cast. Without paging, page 0 with an Int32.MaxValue page size asks for every row in
            // one page.
            VMStatusInfoReq vmStatusInfoReq = new VMStatusInfoReq
            {
                userId = userId,
                fromDate = (int)fromDate,
                toDate = (int)toDate,
                vmStatus = status,
                order = orderByClause,
                pageNo = 0,
                pageSize = Int32.MaxValue,
                locale = new LocaleEntity { localeId = localteId },
                provider = new ProviderEntity() { providerId = filterProviderId } 
            };

            // Item1 is the page number and Item2 the page size. For example, (2, 50) sets pageNo 2
            // and pageSize 50.
            if (pagingInfo != null)
            {
                vmStatusInfoReq.pageNo = pagingInfo.Item1;
                vmStatusInfoReq.pageSize = pagingInfo.Item2;
            }

            // A null or empty order clause is replaced with this default before the request is
            // encoded.
            if (string.IsNullOrEmpty(vmStatusInfoReq.order))
            {
                vmStatusInfoReq.order = "2 ASC";
            }

            return GetVMStatusInfoForUser(vmStatusInfoReq);
        }

        /// <summary>
        /// Sends the request XML to the per-user procedure and decodes the reply. Exceptions from
        /// execution or decoding are not caught here and reach the caller.
        /// </summary>
        public (VMStatusInfoResp resp, bool success) GetVMStatusInfoForUser(VMStatusInfoReq vmStatusInfoReq)
        {
            int returnErrorCode = 0;
            string outputErrorString = string.Empty;
            bool success = true;

            SqlCommand cmd = new SqlCommand("AppGetVMStatusInfoForUser");
            // The full request XML is written to the trace log before the call.
            string vmStatusInfoReqXml = XmlManagedMsg.XMLEncoder.encode(vmStatusInfoReq);
            Logger.Write(Severity.Trace, "XML Input to AppGetVMStatusInfoForUser SP [" + vmStatusInfoReqXml + "] ", "GetVMStatusInfoForUser");
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xmlVMStatusInfoReq",
                SqlDbType = SqlDbType.Xml,
                Value = vmStatusInfoReqXml
            });

            // Output-only, so the preset empty string is not sent. The reply XML is read after
            // execution.
            SqlParameter xmlVMStatusInfoResp = new SqlParameter
            {
                ParameterName = "@o_xmlVMStatusInfoResp",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Output,
                Value = string.Empty
            };
            cmd.Parameters.Add(xmlVMStatusInfoResp);

            // Output-only. The preset -1 does not reach the procedure.
            SqlParameter errorCode = new SqlParameter
            {
                ParameterName = "@o_errCode",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output,
                Value = -1
            };
            cmd.Parameters.Add(errorCode);

            SqlParameter errorString = new SqlParameter
            {
                ParameterName = "@o_errString",
                SqlDbType = SqlDbType.VarChar,
                Direction = ParameterDirection.Output,
                Size = 1024,
                Value = string.Empty
            };
            cmd.Parameters.Add(errorString);

            ExecuteStoredProcedure(cmd);

            // The reply XML is taken as a string whether or not the call succeeded, so it can be
            // logged and decoded below.
            string vmStatusInfoRespXml = xmlVMStatusInfoResp.Value.ToString();
            if (errorCode.Value != null)
            {
                returnErrorCode = (int)errorCode.Value;
            }
            // A DBNull message becomes an empty string. It is used only for the trace line below.
            outputErrorString = errorString.Value?.ToString();
            Logger.Write(Severity.Trace, string.Format("XML Output from AppGetVMStatusInfoForUser SP [{0}] with ErrorCode-[{1}],ErrorMessage-[{2}] ",
                vmStatusInfoRespXml, returnErrorCode, outputErrorString), "GetVMStatusInfoForUser");

            // Only eCVSuccess counts as success here. eCVCompleteWithXReturnCode, which the
            // VMStatusInfoReq overload accepts, is reported as a failure by this method.
            if (returnErrorCode != (int)COMMONErrorCode.eCVSuccess)
            {
                Logger.Write(Severity.Error, "Error in AppGetVMStatusInfoForUser.sp. XML returned: [" + vmStatusInfoRespXml + "]", "GetVMStatusInfoForUser");
                success = false;
            }

            // The reply is decoded even on failure, so the caller gets the procedure's own error
            // content along with success = false.
            VMStatusInfoResp vmStatusInfoResp = XmlManagedMsg.XMLDecoder.ReadXml(vmStatusInfoRespXml, new VMStatusInfoResp()) as VMStatusInfoResp;
            return (resp: vmStatusInfoResp, success: success);
        }

        /// <summary>
        /// Fetches status information for a single VM identified by its GUID.
        /// </summary>
        public (VMStatusInfoResp resp, bool success) GetVMStatusInfo(string guid, int userId, int localeId)
        {
            bool success = true;

            SqlCommand cmd = new SqlCommand("AppGetVMInfoFromGuid");

            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_userId",
                SqlDbType = SqlDbType.Int,
                Value = userId
            });

            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_localeId",
                SqlDbType = SqlDbType.Int,
                Value = localeId
            });

            // No Size is given, so the provider sizes the parameter from the guid string.
            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_VMGUID",
                SqlDbType = SqlDbType.NVarChar,
                Value = guid
            });

            // Output-only with no preset. This procedure has no separate error-code outputs.
            SqlParameter xmlVMStatusInfoResp = new SqlParameter
            {
                ParameterName = "@o_xmlVMStatusInfoResp",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(xmlVMStatusInfoResp);

            ExecuteStoredProcedure(cmd);

            string vmStatusInfoRespXml = xmlVMStatusInfoResp.Value.ToString();

            // ReadXml fills this instance in place, and its return value is ignored.
            VMStatusInfoResp vmStatusInfoResp = new VMStatusInfoResp();
            XmlManagedMsg.XMLDecoder.ReadXml(vmStatusInfoRespXml, vmStatusInfoResp);

            // Because no error-code output exists, success depends on the errorCode decoded from
            // the reply. Any nonzero value marks the call as failed.
            if (vmStatusInfoResp.errorCode != 0)
            {
                success = false;
            }

            return (resp: vmStatusInfoResp, success: success);
        }

        /// <summary>
        /// Runs AppGetVMStatusInfo with an encoded request. Unlike the other overloads, it never
        /// throws: failures come back as a response that carries the error and success = false.
        /// </summary>
        public (VMStatusInfoResp resp, bool success) GetVMStatusInfo(VMStatusInfoReq vmStatusInfoReq)
        {
            bool success = true;

            int returnErrorCode = 0;
            string outputErrorString = string.Empty;

            // Created before the try so the catch can return the same object with its error fields
            // set.
            VMStatusInfoResp vmStatusResp = new VMStatusInfoResp();

            string vmStatusInfoReqXml = XmlManagedMsg.XMLEncoder.encode(vmStatusInfoReq);
            Logger.Write(Severity.Trace, "XML Input to AppGetVMStatusInfo SP [" + vmStatusInfoReqXml + "]", "GetVMStatusInfo");

            SqlCommand cmd = new SqlCommand("AppGetVMStatusInfo");

            cmd.Parameters.Add(new SqlParameter
            {
                ParameterName = "@i_xmlVMStatusInfoReq",
                Value = vmStatusInfoReqXml,
                SqlDbType = SqlDbType.Xml
            });

            SqlParameter xmlVMStatusInfoResp = new SqlParameter
            {
                ParameterName = "@o_xmlVMStatusInfoResp",
                SqlDbType = SqlDbType.Xml,
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(xmlVMStatusInfoResp);

            SqlParameter errCode = new SqlParameter
            {
                ParameterName = "@o_errCode",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };
            cmd.Parameters.Add(errCode);

            SqlParameter errString = new SqlParameter
            {
                ParameterName = "@o_errString",
                SqlDbType = SqlDbType.VarChar,
                Direction = ParameterDirection.Output,
                Size = 1024
            };
            cmd.Parameters.Add(errString);

            // Execution, reading the outputs and decoding are all covered by the try, so any
            // exception on that path is turned into an error response.
            try
            {
                ExecuteStoredProcedure(cmd);

                string vmStatusInfoRespXml = xmlVMStatusInfoResp.Value.ToString();
                // The code is copied into returnErrorCode, which stays 0 when nothing is read.
                if (errCode.Value != null)
                {
                    returnErrorCode = (int)errCode.Value;
                }
                outputErrorString = errString.Value?.ToString();
                Logger.Write(Severity.Trace, string.Format("XML Output from AppGetVMStatusInfo SP [{0}] with ErrorCode-[{1}],ErrorMessage-[{2}] ", vmStatusInfoRespXml, returnErrorCode, outputErrorString), "GetVMStatusInfo");

                // Decoded before the code checks, so a failed call still returns whatever the
                // procedure put into the XML.
                XmlManagedMsg.XMLDecoder.ReadXml(vmStatusInfoRespXml, vmStatusResp);

                // A returned eCVCompleteWithXReturnCode that is not below eCVSuccess is rewritten
                // to eCVSuccess, so the check below accepts it.
                if (returnErrorCode >= (int)COMMONErrorCode.eCVSuccess)
                {
                    if (returnErrorCode == (int)COMMONErrorCode.eCVCompleteWithXReturnCode)
                    {
                        returnErrorCode = (int)COMMONErrorCode.eCVSuccess;
                    }
                }

                // Every other code, including one below eCVSuccess, is logged and reported as a
                // failure.
                if (returnErrorCode != (int)COMMONErrorCode.eCVSuccess)
                {
                    Logger.Write(Severity.Error, string.Format("ErrCode from sp AppGetVMStatusInfo [{0}]", returnErrorCode), "GetVMStatusInfo");
                    success = false;
                }
            }
            catch (Exception ex)
            {
                // The response may already be partly filled by ReadXml. Only errorCode (-1) and
                // errorMessage are set on top of that.
                Logger.Write(Severity.Error, "GetVMStatusInfo request processing failed. Only error field populated vmStatusInfoResp will be sent.", "GetVMStatusInfo");
                vmStatusResp.errorCode = -1;
                vmStatusResp.errorMessage = ex.Message;
                success = false;
            }

            return (resp: vmStatusResp, success: success);
        }

        /// <summary>
        /// Collects the VSA clients for a vendor through dbo.GetClientsForPackageForUser. For
        /// vendors outside the first group, the platform decides which package queries run.
        /// </summary>
        public GetClientsForPackage GetVSAClientsList(VSVendor filter, InstallOSType platform, int userId, int localeId)
        {
            // Starts empty, and its clients list stays null unless a query fills it.
            GetClientsForPackage response = new GetClientsForPackage();
            GetClientsForPackage localResponse = null;

            Logger.Write(Severity.Flow, string.Format("Sending GetClientsForPackage for {0} platform, user {1}", platform, userId), "GetVSAClientsList");

            // The three vendors in the first group use one query without a package filter, and the
            // platform argument is not used for them.
            switch (filter)
            {
                case VSVendor.eVSVMware:
                case VSVendor.eVSAzure:
                case VSVendor.eVSAzureV2:
                    // The procedure receives its request as inline XML text. The vendor enum is
                    // written as its integer value, along with the user id.
                    response = ExecuteScalar<GetClientsForPackage>(string.Format(
                    "EXEC dbo.GetClientsForPackageForUser '<TMMsg_GetClientsForPackage vendor=\"{0}\"><appType applicationId=\"106\"/></TMMsg_GetClientsForPackage>', {1};",
                    (int)filter,
                    userId
                ));
                    break;
                default:
                    // Unix, or both platforms, runs the query for package 1136.
                    if (platform == InstallOSType.eUnix || platform == InstallOSType.eAll)
                    {
                        localResponse = ExecuteScalar<GetClientsForPackage>(string.Format(
                        "EXEC dbo.GetClientsForPackageForUser '<TMMsg_GetClientsForPackage vendor=\"{0}\"><appType applicationId=\"106\"/><packageInfo packageId=\"{1}\"/></TMMsg_GetClientsForPackage>', {2};",
                        (int)filter,
                        1136,
                        userId
                        ));

                        // Results are appended to response.clients, which is created on first use.
                        // A platform that matches neither branch leaves clients null.
                        if (localResponse.clients != null)
                        {
                            if (null == response.clients)
                            {
                                response.clients = new List<ClientEntity>();
                            }
                            response.clients.AddRange(localResponse.clients);
                        }
                    }

                    // Windows, or both platforms, runs the query for package 713. With eAll the
                    // Unix clients come first and the Windows clients follow, with no duplicate
                    // removal.
                    if (platform == InstallOSType.eWindows || platform == InstallOSType.eAll)
                    {
                        localResponse = ExecuteScalar<GetClientsForPackage>(string.Format(
                        "EXEC dbo.GetClientsForPackageForUser '<TMMsg_GetClientsForPackage vendor=\"{0}\"><appType applicationId=\"106\"/><packageInfo packageId=\"{1}\"/></TMMsg_GetClientsForPackage>', {2};",
                        (int)filter,
                        713,
                        userId
                        ));

                        // Same lazy creation as the Unix branch, so one branch's empty result does
                        // not discard the other's clients.
                        if (localResponse.clients != null)
                        {
                            if (null == response.clients)
                            {
                                response.clients = new List<ClientEntity>();
                            }
                            response.clients.AddRange(localResponse.clients);
                        }
                    }
                    break;
            }

            return response;
        }

        /// <summary>
        /// Lists the clients linked to an admin instance id. It throws when none are found or when
        /// the query fails.
        /// </summary>
        public GetClientsForPackage GetTenantClientsForAdminAccount(int instanceId)
        {
            GetClientsForPackage resp = new GetClientsForPackage();
            // Initialized up front so the list is never null on a successful return.
            resp.clients = new List<ClientEntity>();
            List<ClientEntity> clientList = new List<ClientEntity>();

            string errorMsg = string.Empty;

            try
            {                
                var readCmd = new SqlCommand();
                // Matches applications with appTypeId 106 whose admin-instance property equals
                // @instanceId and has modified = 0. The correlated subquery adds the host property
                // of each client's instance.
                readCmd.CommandText = @"SELECT DISTINCT CL.Id AS clientId, CL.name AS clientName,
					(SELECT attrVal FROM APP_InstanceProp WHERE attrName = 'Virtual Server Host' AND componentNameId = SC.instance) AS clientHost
                    FROM APP_Application SC INNER JOIN APP_Client CL ON SC.clientId = CL.id
                    INNER JOIN APP_InstanceProp AI ON AI.componentNameId = SC.instance
                    WHERE SC.appTypeId = 106 AND AI.attrName = 'Amazon Admin Instance Id' AND AI.modified = 0 AND AI.attrVal = @instanceId";
                // The instance id is passed as a parameter rather than formatted into the SQL
                // text.
                readCmd.Parameters.Add(new SqlParameter("@instanceId", instanceId));
                var response = ExecuteSelect(readCmd);

                // A null table or zero rows goes to the else branch.
                if (response?.Rows?.Count > 0)
                {
                    foreach (DataRow row in response.Rows)
                    {
                        ClientEntity entity = new ClientEntity();

                        // Columns that come back as DBNull leave that entity field at its default.
                        if(row["clientId"] != DBNull.Value)
                        {
                            entity.clientId = Int32.Parse(row["clientId"].ToString());
                        }

                        if (row["clientName"] != DBNull.Value)
                        {
                            entity.clientName = row["clientName"].ToString();
                        }

                        if (row["clientHost"] != DBNull.Value)
                        {
                            entity.hostName = row["clientHost"].ToString();
                        }

                        clientList.Add(entity);
                    }

                    // Rows are collected in a separate list first and then copied into
                    // resp.clients in one step.
                    resp.clients.AddRange(clientList);
                }
                else
                {
                    // An empty result becomes a NotFound CVDBException, which the catch below
                    // wraps straight away.
                    throw new CVDBException(CVDBException.DBErrorType.NotFound, "No tenant client members for the admin client");
                }

                return resp;
            }
            catch (Exception ex)
            {
                // Every failure, including the NotFound above, is logged and rethrown as a plain
                // Exception. The original exception is kept as InnerException, so callers have to
                // look there for the CVDBException type.
                errorMsg = string.Format("Failure in getting tenant client list for admin instance:  {0}, Message: {1}", instanceId, ex.Message);
                Logger.Write(Severity.Error, errorMsg, "GetTenantClientsForAdminAccount");
                throw new Exception(errorMsg, ex);
            }
        }
    }
}
