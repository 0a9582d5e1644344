/*
 * Reads and writes commcell-wide settings, licence and registration data, permissions, navigation
 * settings, e-mail configuration and locked accounts through stored procedures, a scalar function
 * and inline SQL. Most methods build a SqlCommand with typed input parameters and pass it to the
 * shared ExecuteStoredProcedure, ExecuteScalar or ExecuteSelect helpers. They then read output
 * parameters or the first result row, and decode XML output with XMLDecoder into a new message
 * object. Failure handling differs by method: some replace a null result with an empty object,
 * some log and rethrow, some log and return false, and others log and return an empty list. Each
 * command is disposed by its using declaration when the method returns.
 */
using AppMsg;
using CvEntitiesMsg;
using CVGuiMsg;
using EVGuiMsg;
using MongoDB.Bson.Serialization.Serializers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using ApiMsg;
using static EVGuiMsg.DT_node;
using static AppMsg.GetDefaultDRSMListResp;
using static ApiMsg.ServerModeSettings;
using System.Reflection;
using static CvEntitiesMsg.InfrastructureResult;
using static DM2ContentIndexingMsg.RetentionJobErrorLevel;
using static AppMsg.ApplicationAccessCheck;
using static AppMsg.SetBrowseFooterInfoRequest;
using static DM2ContentIndexingMsg.GetIndexingSettingsResp;
using static DM2ContentIndexingMsg.VerifyIndexingLicenseResp;
using static AppMsg.ClientDataMigrationJobResponse;
using static DM2ContentIndexingMsg.IndexingGetJobReq;
using static DM2ContentIndexingMsg.IndexingGetJobResp;
using static DM2ContentIndexingMsg.IndexingV2GetJobListReq;
using static DM2ContentIndexingMsg.IndexingV2GetJobListResp;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVClientDbContext, IStorageProvRESTApiDBContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IWorkflowDbContext, IVirtualizationDbContext, IFirewallDbContext, IBrowseDBContext, IEmailTemplateDbContext, IDM2DbContext, ICVCloudConnectorDbContext, IIntelliSnapDbContext, IndexingDbContext, ICVArchiverDbContext, IExchangeDbContext, IOffice365DbContext, ILogMonitoringDbContext, IShareDBContext, ILaptopClientDbContext, IDistributedStorageDbContext, ICVAuthDbContext, ICVIDAEntityDbContext, IJobManagerDbContext, IAppFolderConfigDbContext, ICVUsersDbContext, ICVReplicationDbContext, ICVReportsDbContext, IDiscussionDbContext, ICVTMDataContext, ICVTMTaskDbContext, ICVThirdPartyAppsDbContext, ICVRegionDbContext, IDistributedSystemDbContext, ICVAlertDbContext, ICVMediaManagementDbContext, ICVEdgePlanDbContext, ICVTaskMgrUtilDBContext, ICVMCCDbContext, ICVMongoDBContext, ICViDASqlDBContext
    {
        /// <summary>
        /// Looks up an entity of the given type by name, scoped to the user, through
        /// AppGetEntityIdByName. Returns the IdName decoded from the procedure's XML output
        /// parameter. What comes back for a name that does not exist depends on what the procedure
        /// writes and how the decoder handles it.
        /// </summary>
        public AppMsg.IdName IsEntityExists(int userId, int typeId, string name)
        {
            using SqlCommand command = new SqlCommand("AppGetEntityIdByName");           
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_entityTypeId", SqlDbType.Int) { Value = typeId, Direction = ParameterDirection.Input });           
            command.Parameters.Add(new SqlParameter("@i_entityName", SqlDbType.NVarChar) { Value = name, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
           
            // The output XML parameter is seeded with an empty string. After execution its Value
            // holds what the procedure wrote, and that value is read back as text.
            var oParam = new SqlParameter("@o_xmlResponse", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output };
            command.Parameters.Add(oParam);

            ExecuteStoredProcedure(command, 0);

            // ReadXml fills the instance passed to it. The "as" cast yields null rather than
            // throwing if a different type comes back.
            return XmlManagedMsg.XMLDecoder.ReadXml(oParam.Value.ToString(), new AppMsg.IdName()) as AppMsg.IdName;           
        }


        /// <summary>
        /// Get the CommcellInfo from the commcell.
        /// </summary>
        public ApiMsg.CommCellProperties GetCommcellInfo()
        {
            // Declared as object so the null check below can swap in a default instance before the
            // typed cast on return.
            object response = null;
            using var command = new SqlCommand("AppGetCSVersionInfo");
            command.CommandType = CommandType.StoredProcedure;

            // When ExecuteScalar yields null, a default CommCellProperties is substituted. Because
            // of this, callers of this method never receive null.
            response = ExecuteScalar<ApiMsg.CommCellProperties>(command);
            if (response == null)
            {
                response = new ApiMsg.CommCellProperties();
            }

            // The response is non-null at this point, so ToString cannot throw, and the full
            // properties text is written to the log at Info level.
            Logger.Write(Severity.Info, $"Response from DB : {response.ToString()}");

            return response as ApiMsg.CommCellProperties;
        }

        /// <summary>
        /// Get the CommserviceApplianceType from the commcell.
        /// </summary>
        public ApiMsg.CommservApplianceType GetCSApplianceType(int userId)
        {
            // Follows the same pattern as GetCommcellInfo, except the user id is forwarded to the
            // procedure, so the result can vary by caller.
            object response = null;

            using var command = new SqlCommand("GetCSApplianceTypeInfo");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });

            // A null scalar result is replaced by a default CommservApplianceType, so the method
            // never returns null.
            response = ExecuteScalar<ApiMsg.CommservApplianceType>(command);
            if (response == null)
            {
                response = new ApiMsg.CommservApplianceType();
            }

            Logger.Write(Severity.Info, $"Response from DB : {response.ToString()}");

            return response as ApiMsg.CommservApplianceType;
        }

        /// <summary>
        /// Reads one additional setting value for a client by key name and category through the
        /// scalar function AppGetAdditionalSettingForClient, and returns it as a string.
        /// </summary>
        public string GetAdvanceClientSettings(int entityId, string keyName, string relativePath)
        {
            // Validation runs outside the try block, so this exception reaches the caller without
            // being logged. For example, entityId 5 with an empty keyName throws a message that
            // lists all three values.
            if (entityId == 0 || string.IsNullOrWhiteSpace(keyName) || string.IsNullOrWhiteSpace(relativePath))
            {
                throw new Exception(string.Format("entityId ,keyName and  relativePath are Mandatory for retrieving AdvanceClientSettings." +
                "entityId:[{0}],keyName:[{1}],relativePath:[{2}]", entityId, keyName, relativePath));
            }
            try
            {
                // Inline SELECT of a scalar function rather than a procedure call. relativePath is
                // passed as the function's category argument. Both string parameters are declared
                // as NVarChar of length 512.
                using var command = new SqlCommand("SELECT dbo.AppGetAdditionalSettingForClient( @i_ClientID, @i_KeyName, @i_Category )");
                command.Parameters.Add(new SqlParameter("@i_ClientID", SqlDbType.Int) { Value = entityId });
                command.Parameters.Add(new SqlParameter("@i_KeyName", SqlDbType.NVarChar, 512) { Value = keyName });
                command.Parameters.Add(new SqlParameter("@i_Category", SqlDbType.NVarChar, 512) { Value = relativePath });               
                return ExecuteScalar<string>(command);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex.ToString());
                // Any failure during the query is logged and rethrown as a plain Exception whose
                // message is the full text of the original. Callers therefore cannot catch by the
                // original exception type.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Fetches default alarm templates for the given user, commcell, commcell group, company
        /// and public flag, filtered by a version string of up to 128 characters.
        /// </summary>
        public AlarmTemplateResp GetDefaultAlarmList(int userId, int commcellID,
            int ccGroupId, int companyId, int isPublic, string versionWithServicePack)
        {

            using var command = new SqlCommand("GetDefaultAlrmTemplates");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_commcellID", SqlDbType.Int) { Value = commcellID, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_ccGroupId", SqlDbType.Int) { Value = ccGroupId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_companyId", SqlDbType.Int) { Value = companyId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_isPublic", SqlDbType.Int) { Value = isPublic, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_version", SqlDbType.NVarChar, 128) { Value = versionWithServicePack, Direction = ParameterDirection.Input });

            AlarmTemplateResp alarmTemplateResp = ExecuteScalar<AlarmTemplateResp>(command);
            // A null result from the procedure becomes an empty AlarmTemplateResp, so callers
            // never need a null check.
            if (null == alarmTemplateResp)
            {
                alarmTemplateResp = new AlarmTemplateResp();
            }
            return alarmTemplateResp;
        }

        public int CheckPermissionOnEntity(int userId, int permissionId, int entityType, int entityId)
        {
            using var checkPermissionCommand = new SqlCommand("sec_checkPermissionOnEntity");
            checkPermissionCommand.CommandType = CommandType.StoredProcedure;

            checkPermissionCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            checkPermissionCommand.Parameters.Add(new SqlParameter("@entityType1", SqlDbType.Int) { Value = entityType, Direction = ParameterDirection.Input });
            // The procedure takes a list of permission ids as text. Here a single id is sent as
            // its decimal string, so 31 becomes "31".
            checkPermissionCommand.Parameters.Add(new SqlParameter("@permissionIdList", SqlDbType.VarChar) { Value = permissionId.ToString(), Direction = ParameterDirection.Input });
            checkPermissionCommand.Parameters.Add(new SqlParameter("@entityId1", SqlDbType.Int) { Value = entityId, Direction = ParameterDirection.Input });

            // The output parameter is seeded with 0. Its Value is replaced by whatever the
            // procedure writes back.
            SqlParameter outIsAllowedParam = checkPermissionCommand.Parameters.Add(new SqlParameter("@isAllowed", SqlDbType.Int) { Value = 0, Direction = ParameterDirection.Output });            
            ExecuteStoredProcedure(checkPermissionCommand, 0);

            // Unboxing cast. If the procedure leaves the output as DBNull, this line throws
            // InvalidCastException instead of returning 0.
            return (int)outIsAllowedParam.Value;
        }

        /// <summary>
        /// Fetches global parameters by name and returns name/value pairs in result-set order. Only
        /// names the procedure returns appear in the list.
        /// </summary>
        public List<(string paramName, string paramValue)> GetGlobalParams(List<string> listParamNames)
        {
            using var command = new SqlCommand("AppGetGlobalParams");
            command.CommandType = CommandType.StoredProcedure;
            // Names are sent as one comma-joined string, so ["A","B"] becomes "A,B". An empty list
            // sends an empty string, and a null list makes string.Join throw
            // ArgumentNullException.
            command.Parameters.Add(new SqlParameter("@i_paramNames", SqlDbType.VarChar) { Value = string.Join(",", listParamNames), Direction = ParameterDirection.Input });

            var dataTable = ExecuteSelect(command);
            List<(string paramName, string paramValue)> outList = new List<(string paramName, string paramValue)>();
            foreach (DataRow row in dataTable.Rows)
            {
                // ToString turns a DBNull column into an empty string, so a parameter with no
                // value yields ("name", "").
                outList.Add((row["name"].ToString(), row["value"].ToString()));
            }

            return outList;
        }

        /// <summary>
        /// Writes a release id into the caller's IdName and returns that same instance, so the
        /// argument itself is modified.
        /// </summary>
        public EVGuiMsg.IdName GetCSVersion(EVGuiMsg.IdName csVersion)
        {
            int releaseId = 0;

            // Getting release Id from APP_Client table
            string query = $"SELECT releaseId FROM APP_Client WHERE Id = 2";           
            // Any failure, including a DBNull releaseId that Convert.ToInt32 cannot convert, is
            // logged and swallowed. In that case the id stays 0.
            try
            {
                using SqlCommand appClientCmd = new SqlCommand(query);
                var dataTable = ExecuteSelect(appClientCmd);               

                // Only a result of exactly one row is used. Zero rows or several rows leave
                // releaseId at 0.
                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count == 1)
                {
                    releaseId = Convert.ToInt32(dataTable.Rows[0]["releaseId"]);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, MethodBase.GetCurrentMethod().Name);
            }

            // The signed release id is cast to uint for the message field.
            csVersion.id = (uint)releaseId;
            return csVersion;
        }

        /// <summary>
        /// Set end user license aggrement flag.
        /// </summary>
        public AppMsg.GenericResp SetEULAFlag(DM2ContentIndexingMsg.SetEULAFlagRequest req)
        {
            using SqlCommand command = new SqlCommand("AppSetEULAFlag");
            // Runs AppSetEULAFlag with the user id and the flag converted to an integer.
            command.CommandType = CommandType.StoredProcedure;
            // These parameters are built without a SqlDbType, so the provider infers the database
            // type from each value.
            command.Parameters.Add(new SqlParameter() { ParameterName = "@userId",
                Value = req.userId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter() { ParameterName = "@flag",
                Value = Convert.ToInt32(req.EULAflag), Direction = ParameterDirection.Input });

            // No try block surrounds this call, so a database failure propagates to the caller
            // instead of producing an error response.
            ExecuteStoredProcedure(command, 0);

            // Once execution returns, success with errorCode 0 is reported unconditionally.
            return new AppMsg.GenericResp() { errorCode = 0 };
        }

        /// <summary>
        /// Builds licence and registration details with one inline batch that returns a single XML
        /// column, then decodes it into the response.
        /// </summary>
        public LicenseAndRegistrationInfo GetLicenseAndRegistrationInfo(int userId)
        {
            // Created up front so that an empty or null result set still returns a default,
            // non-null object.
            LicenseAndRegistrationInfo licenseAndRegInfo = new LicenseAndRegistrationInfo();

            const string query = @"
 DECLARE @commcellId INT
                                                    DECLARE @machineId INT
                                                    DECLARE @oemId INT
                                                    DECLARE @oemName VARCHAR(32)
                                                    DECLARE @ccOpMode INT
                                                    DECLARE @commserveGuid VARCHAR(128)
                                                    DECLARE @csHostName VARCHAR(64)
                                                    DECLARE @licenseIpAddress VARCHAR(64)
					DECLARE @isLicenseServer INT
                                                    SET @commcellId = ISNULL((SELECT CommCellId FROM LicCsl
						                                                    WHERE id = (SELECT MAX(id) FROM LicCsl)), 0)
                                                    SET @machineId = ISNULL((SELECT MachineId FROM LicCsl
						                                                    WHERE id = (SELECT MAX(id) FROM LicCsl)), 0)

                                                    DECLARE @d1 INT = (CASE WHEN @machineId = -1 THEN 255 WHEN @machineId < 0 THEN ~(~@machineId / POWER(2, 24)) & 255 ELSE (@machineId / POWER(2, 24)) & 255 END)
                                                    DECLARE @d2 INT = (CASE WHEN @machineId = -1 THEN 255 WHEN @machineId < 0 THEN ~(~@machineId / POWER(2, 16)) & 255 ELSE (@machineId / POWER(2, 16)) & 255 END)
                                                    DECLARE @d3 INT = (CASE WHEN @machineId = -1 THEN 255 WHEN @machineId < 0 THEN ~(~@machineId / POWER(2,  8)) & 255 ELSE (@machineId / POWER(2,  8)) & 255 END)
                                                    DECLARE @d4 INT = (CASE WHEN @machineId = -1 THEN 255 ELSE @machineId & 255 END)

                                                    SET @licenseIpAddress = CONVERT(VARCHAR(10),@d1)+'.'+CONVERT(VARCHAR(10),@d2)+'.'+CONVERT(VARCHAR(10),@d3)+'.'+CONVERT(VARCHAR(10),@d4)
                                                    SET @oemId = ISNULL((SELECT OemId FROM LicCsl
						                                                    WHERE id = (SELECT MAX(id) FROM LicCsl)), 0)
                                                    SET @oemName = ISNULL((SELECT name from simMiniBrand where MiniBrandId = @oemId), '')
                                                    SET @ccOpMode = ISNULL((SELECT ccOpMode FROM APP_Commcell WHERE id = 2), 0)
                                                    SET @csHostName = ISNULL((SELECT net_hostname FROM APP_Client WHERE id IN (SELECT clientId FROM APP_CommCell WHERE id = 2)), '')
                                                    SET @commserveGuid = ISNULL((SELECT csGuid FROM APP_Commcell WHERE id = 2),'')
                                                    SET @commserveGuid = REPLACE(@commserveGuid, '-', '')
                                                    DECLARE @serialNo VARCHAR(64) = ''
                                                    DECLARE @regCode VARCHAR(64) = ''
                                                    IF LEN(@commserveGuid) > 0
                                                    BEGIN
	                                                    SET @serialNo = SUBSTRING(@commserveGuid , 1, 4)
			                                                    + '-' +SUBSTRING(@commserveGuid , 5, 4)
			                                                    + '-' + SUBSTRING(@commserveGuid , 9, 4)
			                                                    + '-' + SUBSTRING(@commserveGuid , 13, 4)
			                                                    + '-' + SUBSTRING(@commserveGuid , 17, 6)
	                                                    SET @regCode = SUBSTRING(@commserveGuid , 23, 3)
			                                                    + '-' +SUBSTRING(@commserveGuid , 26, 3)
			                                                    + '-' + SUBSTRING(@commserveGuid , 29, 4)
                                                    END
                                                    DECLARE @EncLicKey VARCHAR(MAX)
                                                    SET @EncLicKey = ISNULL((SELECT EncLicKey FROM LicCsl
						                                                    WHERE id = (SELECT MAX(id) FROM LicCsl)), '')
                                                    DECLARE @ExpiryDateStartingFrom INT = 0
                                                    DECLARE @numOfEvalInstalls INT = 0
                                                    DECLARE @numOfEvalInstallsExpired INT = 0
                                                    DECLARE @ExpDate DATETIME
                                                    SET @numOfEvalInstalls = (SELECT COUNT(*) FROM LicUsage WHERE Eval = 1)
                                                    SET @numOfEvalInstallsExpired = (SELECT COUNT(*) FROM LicUsage WHERE Eval = 1 AND ExpiryDateUTC < GETUTCDATE())
                                                    IF @numOfEvalInstallsExpired < @numOfEvalInstalls
                                                    BEGIN
	                                                    SET @ExpDate = (SELECT TOP 1 ExpiryDateUTC FROM LicUsage WHERE OpType = 'Install' AND Eval = 1 ORDER BY ExpiryDateUTC ASC)
	                                                    SET @ExpiryDateStartingFrom = ( dbo.GetUnixTime( @ExpDate ) )
                                                    END
					SET @isLicenseServer = ISNULL((select case when attrVal=7 then 1
															else 0  
														end as LicServer  from LicUsageBasedConfig where attrName = 'InheritedLictype'
														), 0)
					
                                                    DECLARE @o_responseXML XML
                                                    SET @o_responseXML = (
		                                                    SELECT
			                                                    @commcellId as '@commcellId',
			                                                    @csHostName as '@csHostNameOrAddress',
			                                                    @licenseIpAddress as '@licenseIpAddress',
			                                                    @oemName as '@oemName',
			                                                    @ccOpMode as '@licenseMode',
			                                                    @serialNo as '@serialNo',
			                                                    @regCode as '@regCode',
			                                                    @EncLicKey as '@encLic',
			                                                    @ExpiryDateStartingFrom as '@expiryDate',
									@isLicenseServer as '@isLicenseServer'
			                                                    FOR XML PATH ('EVGui_LicenseAndRegistrationInfo')
		                                                    )
                                                    SELECT @o_responseXML LicResp
                                                    ";

            // The batch also strips dashes from csGuid and, when the result is non-empty, slices
            // it into a serial number (groups of 4-4-4-4-6 characters) and a registration code
            // (groups of 3-3-4). Expiry is the earliest evaluation install expiry as Unix time,
            // set only while some evaluation usage is unexpired, and otherwise 0. isLicenseServer
            // is 1 when InheritedLictype equals 7.
            DataTable dataTable = ExecuteSelect(query);

            // A null table or Rows collection makes this condition false, and the default object
            // is returned.
            if (dataTable?.Rows?.Count > 0)
            {               
                // Populates the pre-created object in place from the LicResp XML column of the
                // first row.
                XmlManagedMsg.XMLDecoder.ReadXml(dataTable.Rows[0]["LicResp"].ToString(), licenseAndRegInfo);
                Logger.Write(Severity.Verbose, $"db call for retrieved value: [{dataTable}] ");
                return licenseAndRegInfo;
            }
            return licenseAndRegInfo;
        }

        /// <summary>
        /// Get Software Updates List
        /// </summary>
        public GetUpdatesListResponse GetServicepackUpdateList(GetUpdatesListRequest request)
        {
            // Lists available service pack updates for the request's licence mode, machine,
            // current and desired pack, and whether to include the latest.
            using var command = new SqlCommand(CVConstants.GetSPUpdateListSP);
            command.CommandType = CommandType.StoredProcedure;
            // When the request is not for a file server, -1 is sent as the OS type. For a file
            // server, Unix stays Unix and every other value is sent as Windows.
            var osType = !request.isFileServer ? -1 : (int)(request.osType == GetUpdatesListRequest.OSType.Unix ? GetUpdatesListRequest.OSType.Unix : GetUpdatesListRequest.OSType.Windows);
            command.Parameters.Add(new SqlParameter("@i_licenseMode", SqlDbType.Int) { Value = request.licenseMode, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_fileServer", SqlDbType.Int) { Value = request.isFileServer ? 1 : 0, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_osType", SqlDbType.Int) { Value = osType, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_macId", SqlDbType.Int) { Value = request.macID, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_withLatest", SqlDbType.Int) { Value = request.withLatest, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_currSP", SqlDbType.Int) { Value = request.currSP, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_desiredSP", SqlDbType.Int) { Value = request.desiredSP, Direction = ParameterDirection.Input });
            // Output XML parameter seeded with an empty string. After execution it holds the
            // update list that is decoded below.
            var updates = new SqlParameter("@o_spUpdatesXml", SqlDbType.Xml) { Direction = ParameterDirection.Output, Value = string.Empty };
            command.Parameters.Add(updates);
            ExecuteStoredProcedure(command, 0);

            GetUpdatesListResponse resp = new GetUpdatesListResponse();
            // A fresh response is filled from the returned XML, so the caller's request object is
            // left untouched.
            XmlManagedMsg.XMLDecoder.ReadXml(updates.Value.ToString(), resp);
            return resp;
        }

        /// <summary>
        /// Call stored procedure to retrieve the latest SP with files info
        /// </summary>
        /// <param name="lSP">The latest SP</param>
        /// <param name="lSPFilesInfo">latest SP files info</param>
        public void GetLatestSPFilesInfo(out int lSP, out string lSPFilesInfo)
        {
            // The OS type is fixed to Windows, so this method never asks for another platform's
            // latest pack.
            using var command = new SqlCommand(CVConstants.GetLatestSPFilesSP);
            command.CommandType = CommandType.StoredProcedure;

            var fileInfo = new SqlParameter("@o_lastestSPInfo", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            var OSType = new SqlParameter("@i_OSType", SqlDbType.Int) { Value = (int)GetLatestSPFilesInfoRequest.OSType.Windows, Direction = ParameterDirection.Input };
            // The @o_lastSP output is added without keeping a reference to it, which is why it is
            // read back by name after execution.
            command.Parameters.Add(new SqlParameter("@o_lastSP", SqlDbType.Int) { Direction = ParameterDirection.Output });
            command.Parameters.Add(fileInfo);
            command.Parameters.Add(OSType);
            ExecuteStoredProcedure(command, 0);
            // Unboxing cast. If the procedure returns DBNull for the last pack, this line throws
            // InvalidCastException.
            lSP = (int)command.Parameters["@o_lastSP"].Value;
            // Returns the raw XML text without decoding it. Parsing is left to the caller.
            lSPFilesInfo = fileInfo.Value.ToString();
        }

        /// <summary>
        /// Calls AppUpdateStatusForSync for the subclient and web server client, with a job id of
        /// 0.
        /// </summary>
        public void startSyncDown(int subclientId, int webserverClientId)
        {
            using var command = new SqlCommand("AppUpdateStatusForSync");
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@i_subClientId", SqlDbType.Int) { Value = subclientId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_bkpClientId", SqlDbType.Int) { Value = webserverClientId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_jobId", SqlDbType.BigInt) { Value = 0, Direction = ParameterDirection.Input });

            ExecuteStoredProcedure(command, 0);
        }

        /// <summary>
        /// Returns geo locations visible to the user inside a latitude/longitude box, paged by
        /// index and row count. Despite their prefixes, all of these arguments are integers.
        /// </summary>
        public AppMsg.GeoLocationsResponse GetGeoLocations(int userId, int strMinLat, int strMaxLat, int strMinLon, int strMaxLon, int strIndex, int strRows)
        {
            using SqlCommand command = new SqlCommand("AppGetGeoLocations");
            command.CommandType = CommandType.StoredProcedure;
            // Built with the value-only constructor, so the database type of the user id is
            // inferred from the int value.
            command.Parameters.Add(new SqlParameter("@userId", userId));
            command.Parameters.Add(new SqlParameter("@minLat", SqlDbType.Int) { Value = strMinLat, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@maxLat", SqlDbType.Int) { Value = strMaxLat, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@minLon", SqlDbType.Int) { Value = strMinLon, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("maxLon", SqlDbType.Int) { Value = strMaxLon, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@index", SqlDbType.Int) { Value = strIndex, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@rows", SqlDbType.Int) { Value = strRows, Direction = ParameterDirection.Input });

            var oParam = new SqlParameter("@xmlString", SqlDbType.Xml) { Value = string.Empty, Direction = ParameterDirection.Output };
            command.Parameters.Add(oParam);

            ExecuteStoredProcedure(command, 0);

            // Decodes the @xmlString output into a new GeoLocationsResponse. The "as" cast yields
            // null for any other returned type.
            return XmlManagedMsg.XMLDecoder.ReadXml(oParam.Value.ToString(), new AppMsg.GeoLocationsResponse()) as AppMsg.GeoLocationsResponse;
        }

        /// <summary>
        /// Returns the e-mail server configuration as raw XML text from the o_responseXML column of
        /// the first row.
        /// </summary>
        public string GetEmailServerDetails()
        {
            string respStr = string.Empty;
            using var command = new SqlCommand("AppGetEmailConfigDetails");
            command.CommandType = CommandType.StoredProcedure;
            var dataTable = ExecuteSelect(command);
            // An empty string is returned when there are no rows or the column is DBNull, so
            // callers can test for emptiness rather than null.
            if (dataTable?.Rows?.Count > 0 && dataTable.Rows[0]["o_responseXML"] != DBNull.Value)
            {
                respStr = dataTable.Rows[0]["o_responseXML"].ToString();
            }

            return respStr;
        }

        /// <summary>
        /// Reads navigation settings for a user and provider. It returns the procedure's error code
        /// both as the method result and through errCode, along with the decoded items and the
        /// error text.
        /// </summary>
        public int AppNavSettingsGet
        (
            int userId, int providerId,
            out GetNavItemsResp respObject, 
            out int errCode, 
            out string errorString
        )
        {
            using SqlCommand command = new SqlCommand("AppNavSettingsGet");
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_providerId", SqlDbType.Int) { Value = providerId, Direction = ParameterDirection.Input });
            
            // Output XML parameter seeded with 0. After execution it holds the navigation items
            // that are decoded below.
            var oParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = 0, Direction = ParameterDirection.Output };
            command.Parameters.Add(oParam);

            // The error code comes back as NVarChar text, which is why it is converted to int with
            // ConvertToType below.
            var oErrCode = new SqlParameter("@o_errCode", SqlDbType.NVarChar, 1024) { Value = 0, Direction = ParameterDirection.Output };
            command.Parameters.Add(oErrCode);

            var oErrStr = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            command.Parameters.Add(oErrStr);

            ExecuteStoredProcedure(command, 0);

            // The outputs are read only after execution, because ADO.NET fills output parameter
            // values once the procedure has completed.
            respObject = XmlManagedMsg.XMLDecoder.ReadXml(oParam.Value.ToString(), new GetNavItemsResp()) as GetNavItemsResp;
            errCode = CVWebUtil.ConvertToType<int>(oErrCode.Value.ToString());
            errorString = oErrStr.Value.ToString();

            return errCode;
        }

        /// <summary>
        /// Saves navigation settings. The caller's object is encoded into the same parameter that
        /// carries the procedure's reply.
        /// </summary>
        public int AppNavSettingsSet
        (
            int userId, int providerId, 
            ref ProcessingInfoBase xmlObject, 
            out int errCode, 
            out string errorString
        )
        {
            using SqlCommand command = new SqlCommand("AppNavSettingsSet");
            command.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            command.Parameters.Add(new SqlParameter("@i_providerId", SqlDbType.Int) { Value = providerId, Direction = ParameterDirection.Input });

            // This parameter is InputOutput: it sends the encoded settings in and receives the
            // reply XML back.
            var iParam = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Value = XmlManagedMsg.XMLEncoder.encode(xmlObject), Direction = ParameterDirection.InputOutput };
            command.Parameters.Add(iParam);

            var oErrCode = new SqlParameter("@o_errCode", SqlDbType.NVarChar, 1024) { Value = 0, Direction = ParameterDirection.Output };
            command.Parameters.Add(oErrCode);

            var oErrStr = new SqlParameter("@o_errString", SqlDbType.NVarChar, 1024) { Value = string.Empty, Direction = ParameterDirection.Output };
            command.Parameters.Add(oErrStr);

            ExecuteStoredProcedure(command, 0);


            // The ref argument is replaced by the decoded ApiMsg.GenericResp, so after the call
            // the caller no longer holds the object it passed in.
            xmlObject = XmlManagedMsg.XMLDecoder.ReadXml(iParam.Value.ToString(), new ApiMsg.GenericResp()) as ApiMsg.GenericResp;
            errCode = CVWebUtil.ConvertToType<int>(oErrCode.Value.ToString());
            errorString = oErrStr.Value.ToString();

            return errCode;
        }

        /// <summary>
        /// Encodes the SMTP settings to XML and runs AppSetEmailConfigDetails through an inline
        /// EXEC. The scalar result is returned as a GenericEntityResponse, and a null result is not
        /// replaced here.
        /// </summary>
        public GenericEntityResponse AppSetEmailConfigDetails(SetSMTPInfo setSMTPInfo)
        {
            const string query = @"EXEC AppSetEmailConfigDetails @inputXml";
            return ExecuteScalar<GenericEntityResponse>(query, 
                ("@inputXml", XmlManagedMsg.XMLEncoder.encode(setSMTPInfo)));
        }

        /// <summary>
        /// Fills registration details for the commcell with the given id. It returns false only
        /// when an exception occurs, and returns true with the object unchanged when no row
        /// matches.
        /// </summary>
        public bool GetCommCellInfo(int commCellId, ref EVGuiMsg.RegistrationInformation registrationInformation)
        {
            // Install time is the smallest non-zero created value in GxGlobalParam. Brand id comes
            // from the latest LicCSL row for this commcell number, falling back to the latest row
            // overall. The mini brand id is read from GxGlobalParam only when the id is 2, and
            // defaults to 1 otherwise.
            string query = @"SELECT CAST(CC.csGUID AS  NVARCHAR(100))                                                         AS commCellGuid, 
                                           CC.aliasName                                                                                     AS commCellName, 
                                           (SELECT MIN(created) FROM GxGlobalParam WHERE created > 0)                                       AS commCellInstallTime,
                                           ISNULL((SELECT TOP 1 OEMId FROM LicCSL WHERE CommCellId = CC.number ORDER BY id DESC), 
                                                  (SELECT TOP 1 OEMId FROM LicCSL ORDER BY id DESC))                                        AS commCellBrandId,       
                                           CAST(ISNULL((SELECT value FROM GxGlobalParam WHERE name = 'MiniBrandId' AND @commCellId = 2), 1) AS INT) AS commCellMiniBrandId
                                           FROM APP_Commcell CC WHERE  CC.id = @commCellId";

            try
            {
                var dataTable = ExecuteSelect(query, ("@commCellId", commCellId));
                if (dataTable?.Rows?.Count > 0)
                {
                    // The DataRow indexer returns DBNull rather than null, so "??" has no effect
                    // here. ToString maps DBNull to an empty string, but Convert.ToUInt32 on
                    // DBNull throws, and the catch turns that into false.
                    registrationInformation.ccguid = (dataTable.Rows[0]["commCellGuid"] ?? "").ToString();
                    // Install time is stored as an unsigned 32-bit value. A value outside that
                    // range throws OverflowException, which the catch also turns into false.
                    registrationInformation.ccinstalltime = Convert.ToUInt32(dataTable.Rows[0]["commCellInstallTime"] ?? 0);
                    registrationInformation.majorbrandid = Convert.ToUInt32(dataTable.Rows[0]["commCellBrandId"] ?? 0);
                    registrationInformation.minibrandid = Convert.ToUInt32(dataTable.Rows[0]["commCellMiniBrandId"] ?? 0);
                }

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Exception occured : {0}", ex));
                return false;
            }

            return true;
        }

        /// <summary>
        ///Fetches locked accounts from DB
        /// </summary>
        /// <returns>List of locked accounts</returns>
        public List<ApiMsg.LockedAccount> GetLockedAccounts()
        {
            // Returns accounts currently reported as locked, each with user id, login and lock
            // time.
            List<ApiMsg.LockedAccount> lockedAccountsInfo = new List<ApiMsg.LockedAccount>();
            try
            {
                const string query = @"sec_getLockedAccounts";

                using var command = new SqlCommand(query);
                command.CommandType = CommandType.StoredProcedure;

                DataTable dataTable = ExecuteSelect(command);
                //Check if we get result
                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0)
                {
                    foreach (DataRow row in dataTable.Rows)
                    {
                        ApiMsg.LockedAccount userAccntlockeduntil = new ApiMsg.LockedAccount();
                        int userIDInt = 0;
                        // Rows whose USERID is DBNull or not parseable as an integer are skipped
                        // rather than failing the whole call.
                        var userIdobj = row["USERID"];
                        //Needed to make sure if the data fectched is not empty
                        if ((null != userIdobj) && (userIdobj != DBNull.Value) &&
                            int.TryParse(userIdobj.ToString(), out userIDInt))
                        {
                            userAccntlockeduntil.user = new UserEntity();
                            userAccntlockeduntil.user.userId = userIDInt;
                            userAccntlockeduntil.user.userName = row["LOGIN"].ToString();
                            // LOCKTIME must parse as a long. A bad value throws to the catch
                            // below, which discards every account gathered so far.
                            userAccntlockeduntil.modifiedTime = long.Parse(row["LOCKTIME"].ToString());
                            lockedAccountsInfo.Add(userAccntlockeduntil);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, String.Format("Exception occured : {0}", ex));
                // After any failure the result is emptied, so callers get either the complete list
                // or nothing, never a partial list.
                lockedAccountsInfo.Clear();
            }
            // Logs the final count, which is 0 after a failure, on every path before returning.
            Logger.Write(Severity.Info, String.Format("{0} lockedAccounts found", lockedAccountsInfo.Count));
            return lockedAccountsInfo;
        }
    }
}
