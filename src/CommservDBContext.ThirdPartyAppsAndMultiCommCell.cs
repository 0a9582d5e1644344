/*
 * Reads and writes database records for SAML and third-party apps, vCloud user lookups,
 * multi-commcell and cloud service settings, task lists and user checks. Each method builds a
 * SqlCommand, either inline SQL or a stored procedure. It runs the command through ExecuteSelect,
 * ExecuteCommand, ExecuteStoredProcedure or ExecuteScalar and reads the first cell or row of the
 * result. XML-based calls serialize the request with XMLEncoder.encode and pass it as an Xml
 * parameter. They take the reply from the first result cell or from an output parameter and
 * deserialize it with ReadXml into a new message object. Methods share no state beyond the
 * inherited execution helpers and Logger. Most lookups accept exactly one result row and otherwise
 * fall back to false, 0, null or empty; some catch and log exceptions, while others let them reach
 * the caller.
 */
using EVGuiMsg;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using XmlManagedMsg;
using static AppMsg.AppMsgEnums;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;
using static Microsoft.EntityFrameworkCore.EntityState;
using static XmlManagedMsg.XMLDecoder;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext,
        ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext,
        IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext,
        IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext,
        IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext,
        IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext,
        ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        /// <summary>
        /// Stores a user's 'Object ID' property in UMUSERSProp. It updates the live row
        /// (modified=0) when one exists and inserts one otherwise. Returns true only when the write
        /// touched exactly one row. Returns false when the probe query yields nothing usable or the
        /// write affects any other number of rows.
        /// </summary>
        public bool UpdateObjectID(int userId, string objectID)
        {
            Logger.Write(Severity.Trace, string.Format("Received params:userID[{0}], objectID : [{1}]", userId, objectID));

            bool isOperationSuccessful = false;

            // The ISNULL wrapper makes the probe always return a single value: 1 when a live
            // 'Object ID' row exists for the user and -1 when none does. The branch below chooses
            // between update and insert from that one cell.
            SqlCommand dbCommand = new SqlCommand("SELECT ISNULL((SELECT 1 FROM UMUSERSProp with (nolock) WHERE attrName='Object ID' AND componentNameId =@userId AND modified=0),-1)");
            dbCommand.Parameters.AddWithValue("@userId", userId);

            DataTable dt = ExecuteSelect(dbCommand);

            if (dt != null && dt.Rows != null && dt.Rows.Count == 1
                && dt.Rows[0][0] != DBNull.Value)
            {
                // Example: a user who already has a live row gets 1 and takes the UPDATE path; a
                // user with no row gets -1 and takes the INSERT path.
                if (Convert.ToInt32(dt.Rows[0][0]) == 1)
                {
                    dbCommand = new SqlCommand("UPDATE UMUSERSProp SET attrVal=@objectId WHERE attrName = 'Object ID' AND componentNameId = @userId AND modified = 0");
                    dbCommand.Parameters.AddWithValue("@objectId", objectID);
                    dbCommand.Parameters.AddWithValue("@userId", userId);
                }
                else
                {
                    // The new row is marked live (modified=0) with attrType 1 and a created stamp
                    // from dbo.GetUnixTime on the current UTC time. A later call then finds it
                    // through the probe and updates it instead of inserting a second row.
                    dbCommand = new SqlCommand("INSERT INTO UMUSERSProp(componentNameId,attrName,attrType,attrVal,created,modified) VALUES (@userId,'Object ID',1,@objectId,dbo.GetUnixTime(GETUTCDATE()),0)");
                    dbCommand.Parameters.AddWithValue("@userId", userId);
                    dbCommand.Parameters.AddWithValue("@objectId", objectID);
                }
                dbCommand.CommandType = CommandType.Text;

                // An UPDATE that matches several live rows also counts as a failure here, because
                // any count other than one affected row makes the result false.
                isOperationSuccessful = (ExecuteCommand(dbCommand) == 1);

                if (!isOperationSuccessful)
                {
                    Logger.Write(Severity.Error, "error in configuring(update/insert operation) Object ID umusersprop entry");
                }


            }
            return isOperationSuccessful;
        }

        /// <summary>
        /// Finds the owning company of the directory provider whose 'SAML IDP' property points at
        /// the third-party app with this key. The app id is cast to nvarchar because attrVal stores
        /// it as text. Returns true only for exactly one match with a non-null ownerCompany above
        /// zero. Zero or several matches, a NULL, or any exception all give false.
        /// </summary>
        public bool DoesSAMLAppBelongToACompany(string samlAppKey)
        {
            DataTable resultTable = new DataTable();
            try
            {
                SqlCommand dbCommand = new SqlCommand(@"select umds.ownerCompany from App_ThirdPartyApp app with (nolock)  join UMDSProviderProp umdsProp with (nolock) 
                                    on CAST(app.id as nvarchar)= umdsProp.attrVal
                                    join UMDSProviders umds with (nolock) on umds.id = componentNameId
                                    where app.appKey = @samlAppKey and umdsProp.attrName = 'SAML IDP' and umdsProp.modified=0");
                dbCommand.Parameters.AddWithValue("@samlAppKey", samlAppKey);

                resultTable = ExecuteSelect(dbCommand);

                if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1
                    && resultTable.Rows[0][0] != DBNull.Value)
                {
                    // Example: an ownerCompany of 12 gives true; an ownerCompany of 0 gives false.
                    var isAssociationsEnabled = Convert.ToInt32(resultTable.Rows[0][0]) > 0;

                    Logger.Write(Severity.Trace, string.Format("Associations enabled status [{0}]", isAssociationsEnabled));

                    return isAssociationsEnabled;
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception: [" + e.ToString() + "]");
            }

            return false;
        }

        /// <summary>
        /// Calls sec_getVcloudUserGroupProp for a login and returns the procedure's first column. A
        /// value above zero fills the out values from columns 1, 4 and 5; columns 2 and 3 are not
        /// read. Zero or below leaves them at 0 and empty. Returns -1 when the procedure yields
        /// other than exactly one row. There is no try block, so database and conversion errors
        /// reach the caller.
        /// </summary>
        public int GetVcloudUserGroupProp(string userName, out int userId, out string externalAuthenticationUrl, out string externalTokenvalidationUrl)
        {
            // The out values are set before the query so that every return path leaves them
            // assigned.
            userId = 0;
            externalAuthenticationUrl = externalTokenvalidationUrl = String.Empty;

            Logger.Write(Severity.Verbose, $"Param: login : [{userName}]");

            SqlCommand dbCommand = new SqlCommand("sec_getVcloudUserGroupProp");
            dbCommand.CommandType = CommandType.StoredProcedure;

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@i_login";
            parameter.DbType = DbType.String;
            parameter.Value = userName;
            dbCommand.Parameters.Add(parameter);

            DataTable dt = ExecuteSelect(dbCommand);

            int spReturnVal = -1;
            if (dt != null && dt.Rows != null && dt.Rows.Count == 1)
            {
                spReturnVal = Convert.ToInt32(dt.Rows[0][0]);

                if (spReturnVal > 0)
                {
                    userId = Convert.ToInt32(dt.Rows[0][1]);
                    // Convert.ToString turns a DBNull URL into an empty string rather than null.
                    externalAuthenticationUrl = Convert.ToString(dt.Rows[0][4]);
                    externalTokenvalidationUrl = Convert.ToString(dt.Rows[0][5]);
                    Logger.Write(Severity.Verbose, String.Format("Vcloud group properties for username [{0}] having userId [{1}] are externalAuthenticationUrl = [{2}] and externalTokenvalidationUrl = [{3}]",
                        userName, userId, externalAuthenticationUrl, externalTokenvalidationUrl));
                }
                else
                {
                    Logger.Write(Severity.Verbose, "User with username [" + userName + "] is not a vcloud user");
                }
            }
            else
            {
                Logger.Write(Severity.Error, "Error in executing stored procedure sec_getVcloudUserGroup for input [" + userName + "]");
            }

            return spReturnVal;
        }

        /// <summary>
        /// Returns true when at least one App_InstanceProp row has the given instance-type
        /// attribute with value 103. ISNULL keeps the count at 0 rather than NULL, so an empty
        /// table reads as false.
        /// </summary>
        public bool IsVcloudDirectorClientPresent()
        {
            SqlCommand dbCommand = new SqlCommand(@"select ISNULL((select count(*) from App_InstanceProp (nolock) where attrName = 'Virtual Server Instance Type' and attrVal = 103),0)");

            DataTable dt = ExecuteSelect(dbCommand);

            bool returnVal = false;
            if (dt?.Rows?.Count == 1 && dt.Rows[0][0] != DBNull.Value)
            {
                if (Convert.ToInt32(dt.Rows[0][0]) > 0)
                {
                    returnVal = true;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Returns the raw props text stored for the app key. Returns null when there is no single
        /// match, when the value is NULL, or when the query throws. Callers must treat null as "not
        /// found" rather than expect an empty string.
        /// </summary>
        public string GetPropsOfTheSamlApp(string samlAppKey)
        {
            var resultTable = new DataTable();
            try
            {
                SqlCommand dbCommand = new SqlCommand("select props from App_ThirdPartyApp with(nolock) where appKey = @samlAppKey");
                dbCommand.Parameters.AddWithValue("@samlAppKey", samlAppKey);

                resultTable = ExecuteSelect(dbCommand);

                if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1
                    && resultTable.Rows[0][0] != DBNull.Value)
                {
                    return Convert.ToString(resultTable.Rows[0][0]);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception: " + e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Fills the three ref values from the single row of MCC_GetCommcellTypeForMultiCommcell:
        /// type, name and web console URL. Returns true on every path, including no row and
        /// exceptions. Callers can detect a miss only because the ref values come back unchanged.
        /// </summary>
        public bool GetCommcellTypeForMultiCommcellFromDB(ref AppMsg.CommcellTypeInMultiCommcell commcellTypeInMultiCommcell, ref string commcellName, ref string commcellWebconsoleUrl)
        {
            try
            {
                SqlCommand dbCommand = new SqlCommand("MCC_GetCommcellTypeForMultiCommcell");
                dbCommand.CommandType = CommandType.StoredProcedure;

                var resultTable = ExecuteSelect(dbCommand);

                if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
                {
                    // Enum.TryParse ignores case here. When the text does not parse, it sets the
                    // ref to the enum's default value instead of keeping the caller's value.
                    Enum.TryParse(Convert.ToString(resultTable.Rows[0][0]), true, out commcellTypeInMultiCommcell);
                    commcellName = Convert.ToString(resultTable.Rows[0][1]);
                    commcellWebconsoleUrl = Convert.ToString(resultTable.Rows[0][2]);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception: [" + e.ToString() + "]");
            }

            return true;
        }

        /// <summary>
        /// Follows the same pattern as the lookup above, but the second and third columns are the
        /// global commcell name and this commcell's name. It also returns true on every path.
        /// </summary>
        public bool GetCommcellTypeAndNameForMultiCommcellFromDB(ref AppMsg.CommcellTypeInMultiCommcell commcellTypeInMultiCommcell, ref string globalcommcellName, ref string commcellName)
        {
            try
            {
                SqlCommand dbCommand = new SqlCommand("MCC_GetCommcellTypeAndNameForMultiCommcell");
                dbCommand.CommandType = CommandType.StoredProcedure;

                var resultTable = ExecuteSelect(dbCommand);

                if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
                {
                    Enum.TryParse(Convert.ToString(resultTable.Rows[0][0]), true, out commcellTypeInMultiCommcell);
                    globalcommcellName = Convert.ToString(resultTable.Rows[0][1]);
                    commcellName = Convert.ToString(resultTable.Rows[0][2]);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception: [" + e.ToString() + "]");
            }

            return true;
        }

        /// <summary>
        /// Runs MCC_GetServiceCommcellProperties with the given filters, passing the defaults of 0
        /// and an empty string through unchanged. Returns the first cell of the single result row
        /// as respXml. Returns false with an empty respXml when the procedure yields other than one
        /// row or throws.
        /// </summary>
        public bool GetMulticommcellProperties(out string respXml, int commcellId = 0, int commcellClientId = 0, string commcellGuid = "", int localeId = 0)
        {
            try
            {
                SqlCommand dbCommand = new SqlCommand("MCC_GetServiceCommcellProperties");
                dbCommand.CommandType = CommandType.StoredProcedure;
                dbCommand.Parameters.AddWithValue("@icommcellId", commcellId);
                dbCommand.Parameters.AddWithValue("@icommcellClientId", commcellClientId);
                dbCommand.Parameters.AddWithValue("@icommcellGuid", commcellGuid);
                dbCommand.Parameters.AddWithValue("@ilocaleId", localeId);

                var resultTable = ExecuteSelect(dbCommand);

                if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
                {
                    respXml = Convert.ToString(resultTable.Rows[0][0]);
                }
                else
                {
                    respXml = string.Empty;
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception: [" + e.ToString() + "]");
                respXml = string.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends only the first entry of request.clientThirdPartyApps, serialized to XML, to
        /// MCC_SetMultiCCMappingsandSecurity along with the acting user. The single-cell XML reply
        /// is deserialized into the response. The list must hold at least one entry, or the index
        /// throws before any database work.
        /// </summary>
        public AppMsg.SetClientThirdPartyAppPropResp SetMultiCommcellAppSecurity(AppMsg.SetClientThirdPartyAppPropReq request, int userId)
        {

            SqlCommand dbCommand = new SqlCommand("MCC_SetMultiCCMappingsandSecurity");

            string strOutput = string.Empty;

            AppMsg.ClientThirdPartyAppProp appProps = request.clientThirdPartyApps[0];


            SqlParameter xmlParam = new SqlParameter
            {
                ParameterName = "@XMLTEXT",
                Value = XMLEncoder.encode(appProps),
                SqlDbType = System.Data.SqlDbType.Xml,
                Direction = System.Data.ParameterDirection.Input
            };
            dbCommand.Parameters.Add(xmlParam);
            dbCommand.Parameters.AddWithValue("@USERID", userId);

            dbCommand.CommandType = CommandType.StoredProcedure;

            var resultTable = ExecuteSelect(dbCommand);

            // When there is no single result row, strOutput stays empty and ReadXml receives that
            // empty text.
            if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
            {
                strOutput = Convert.ToString(resultTable.Rows[0][0]);
            }

            Logger.Write(Severity.Verbose, "output of MCC_SetMultiCCMappingsandSecurity is : " + strOutput);

            return ReadXml(strOutput, new AppMsg.SetClientThirdPartyAppPropResp()) as AppMsg.SetClientThirdPartyAppPropResp;
        }

        /// <summary>
        /// Serializes the whole request to XML and logs it at Trace. Runs
        /// MCC_SetCloudServiceDetails with the XML and the user id, then reads the first cell of
        /// the single result row as a GenericEntityResponse.
        /// </summary>
        public AppMsg.GenericEntityResponse SetCloudServiceDetailsinLocalCS(AppMsg.SetCloudServiceDetailsReq setCloudServiceDetailsReq, int userId)
        {
            SqlCommand dbCommand = new SqlCommand("MCC_SetCloudServiceDetails");

            string strOutput = string.Empty;
            string setCloudServiceDetailsReqXml = string.Empty;

            setCloudServiceDetailsReqXml = XMLEncoder.encode(setCloudServiceDetailsReq);
            Logger.Write(Severity.Trace, "Input to SP: " + setCloudServiceDetailsReqXml);

            SqlParameter xmlParam = new SqlParameter
            {
                ParameterName = "@xmlText",
                Value = setCloudServiceDetailsReqXml,
                SqlDbType = System.Data.SqlDbType.Xml,
                Direction = System.Data.ParameterDirection.Input
            };

            SqlParameter userIdParam = new SqlParameter
            {
                ParameterName = "@userId",
                Value = userId,
                SqlDbType = System.Data.SqlDbType.Int,
                Direction = System.Data.ParameterDirection.Input
            };

            dbCommand.Parameters.Add(xmlParam);
            dbCommand.Parameters.Add(userIdParam);

            dbCommand.CommandType = CommandType.StoredProcedure;

            var resultTable = ExecuteSelect(dbCommand);
            if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
            {
                strOutput = Convert.ToString(resultTable.Rows[0][0]);
            }

            Logger.Write(Severity.Verbose, "output of MCC_SetCloudServiceDetails is : " + strOutput);

            return ReadXml(strOutput, new AppMsg.GenericEntityResponse()) as AppMsg.GenericEntityResponse;
        }

        public AppMsg.CloudServiceDetails GetCloudServiceDetails(int userId)
        {
            SqlCommand dbCommand = new SqlCommand("MCC_GetCloudServiceDetails");

            string strOutput = string.Empty;

            SqlParameter userIdParam = new SqlParameter
            {
                ParameterName = "@userId",
                Value = userId,
                SqlDbType = System.Data.SqlDbType.Int,
                Direction = System.Data.ParameterDirection.Input
            };
            dbCommand.Parameters.Add(userIdParam);

            // The output parameter is declared with no size and no value; its Value has meaning
            // only after the procedure has run.
            SqlParameter xmlParam = new SqlParameter("@xmlText", System.Data.SqlDbType.Xml);
            xmlParam.Direction = System.Data.ParameterDirection.Output;
            dbCommand.Parameters.Add(xmlParam);

            dbCommand.CommandType = CommandType.StoredProcedure;
            ExecuteStoredProcedure(dbCommand);

            // If the procedure leaves @xmlText NULL, Value holds DBNull, whose ToString is an
            // empty string, so ReadXml receives empty text.
            Logger.Write(Severity.Verbose, "output of MCC_GetCloudServiceDetails is : " + xmlParam.Value.ToString());

            return ReadXml(xmlParam.Value.ToString(), new AppMsg.CloudServiceDetails()) as AppMsg.CloudServiceDetails;
        }

        /// <summary>
        /// Runs MCC_GetCloudServiceDetailsOnLocalCS with the user id and the redirect URL. The URL
        /// defaults to an empty string and is sent as NVarChar, not as NULL. The first cell of the
        /// single result row is deserialized into a CloudServiceDetailsList.
        /// </summary>
        public AppMsg.CloudServiceDetailsList GetCloudServiceDetailsOnLocalCS(int userId, string redirectUrl = "")
        {
            SqlCommand dbCommand = new SqlCommand("MCC_GetCloudServiceDetailsOnLocalCS");

            string strOutput = string.Empty;

            SqlParameter userIdParam = new SqlParameter
            {
                ParameterName = "@userId",
                Value = userId,
                SqlDbType = System.Data.SqlDbType.Int,
                Direction = System.Data.ParameterDirection.Input
            };
            dbCommand.Parameters.Add(userIdParam);

            SqlParameter redirectUrlParam = new SqlParameter
            {
                ParameterName = "@redirectUrl",
                Value = redirectUrl,
                SqlDbType = System.Data.SqlDbType.NVarChar,
                Direction = System.Data.ParameterDirection.Input
            };
            dbCommand.Parameters.Add(redirectUrlParam);

            dbCommand.CommandType = CommandType.StoredProcedure;

            var resultTable = ExecuteSelect(dbCommand);

            if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
            {
                strOutput = Convert.ToString(resultTable.Rows[0][0]);
            }

            Logger.Write(Severity.Verbose, "output of MCC_GetCloudServiceDetailsOnLocalCS is : " + strOutput);

            return ReadXml(strOutput, new AppMsg.CloudServiceDetailsList()) as AppMsg.CloudServiceDetailsList;
        }

        public AppMsg.CompletedSetupsDetails GetCompletedSetupsInCloudService(int userId)
        {
            AppMsg.CompletedSetupsDetails response = new AppMsg.CompletedSetupsDetails();
            SqlCommand dbCommand = new SqlCommand("MCC_GetCompletedSetupsForCompany");

            string strOutput = string.Empty;
            string cloudServiceLogin = string.Empty;

            SqlParameter userIdParam = new SqlParameter
            {
                ParameterName = "@i_userId",
                Value = userId,
                SqlDbType = System.Data.SqlDbType.Int,
                Direction = System.Data.ParameterDirection.Input
            };
            dbCommand.Parameters.Add(userIdParam);

            dbCommand.CommandType = CommandType.StoredProcedure;

            var resultTable = ExecuteSelect(dbCommand);

            if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
            {
                strOutput = Convert.ToString(resultTable.Rows[0][0]);
            }

            Logger.Write(Severity.Verbose, "output of MCC_GetCompletedSetupsForCompany is : " + strOutput);

            return ReadXml(strOutput, new AppMsg.CompletedSetupsDetails()) as AppMsg.CompletedSetupsDetails;
        }

        /// <summary>
        /// Reads the isEnabled flags of the CloudMonitoringService row with id 9. Bit 1 appears as
        /// 'Enabled in public upload' and bit 2 as 'Enabled in private upload'. The result is
        /// licensed when either bit is set and false when the row is missing.
        /// </summary>
        public AppMsg.MSPLicenseInfo isMSPLicensed()
        {
            AppMsg.MSPLicenseInfo response = new AppMsg.MSPLicenseInfo();

            bool isMSPAppLicenseEnabled = false;

            SqlCommand dbCommand = new SqlCommand(@"SELECT CASE WHEN isEnabled&1 = 1 THEN 1 ELSE 0 END AS 'Enabled in public upload', CASE WHEN isEnabled & 2 = 2 THEN 1 ELSE 0 END AS 'Enabled in private upload' from CloudMonitoringService where id = 9");

            var resultTable = ExecuteSelect(dbCommand);

            if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
            {
                // Example: isEnabled 2 gives columns 0 and 1, so licensed. isEnabled 3 gives 1 and
                // 1, so licensed. isEnabled 4 gives 0 and 0, so not licensed.
                if (Convert.ToInt32(resultTable.Rows[0][0]) == 1 || Convert.ToInt32(resultTable.Rows[0][1]) == 1)
                {
                    isMSPAppLicenseEnabled = true;
                }
            }

            response.isLicensed = isMSPAppLicenseEnabled;

            return response;
        }

        public AppMsg.SetClientThirdPartyAppPropResp ProcessThirdPartyAppReq(AppMsg.SetClientThirdPartyAppPropReq request)
        {
            SqlCommand dbCommand = new SqlCommand("AppSetThirdPartyAppInfo");

            string strOutput = string.Empty;
            string strRequestXml = string.Empty;

            strRequestXml = XMLEncoder.encode(request);
            Logger.Write(Severity.Trace, "Input to SP: " + strRequestXml);

            SqlParameter xmlParam = new SqlParameter
            {
                ParameterName = "@in_xml",
                Value = strRequestXml,
                SqlDbType = System.Data.SqlDbType.Xml,
                Direction = System.Data.ParameterDirection.Input
            };

            dbCommand.Parameters.Add(xmlParam);

            dbCommand.CommandType = CommandType.StoredProcedure;

            var resultTable = ExecuteSelect(dbCommand);
            if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count == 1)
            {
                strOutput = Convert.ToString(resultTable.Rows[0][0]);
            }
            Logger.Write(Severity.Verbose, "output of AppSetThirdPartyAppInfo is : " + strOutput);

            return ReadXml(strOutput, new AppMsg.SetClientThirdPartyAppPropResp()) as AppMsg.SetClientThirdPartyAppPropResp;
        }

        /// <summary>
        /// Reads csGUID of the App_Commcell row with id 2 through ExecuteScalar&lt;Guid&gt;.
        /// Guid.ToString returns the hyphenated 32-digit form.
        /// </summary>
        public string GetCommServGUID()
        {
            return ExecuteScalar<Guid>("SELECT TOP 1 csGUID FROM App_Commcell (nolock) WHERE id = 2").ToString();
        }

        public EVGuiMsg.CN2GetRegCommcellsResp GetRegisteredCloudServiceCommcells(int userId)
        {
            SqlCommand dbCommand = new SqlCommand("MCC_GetRegisteredCloudServiceCommcells");

            string strOutput = string.Empty;

            SqlParameter userIdParam = new SqlParameter
            {
                ParameterName = "@userId",
                Value = userId,
                SqlDbType = System.Data.SqlDbType.Int,
                Direction = System.Data.ParameterDirection.Input
            };
            dbCommand.Parameters.Add(userIdParam);

            SqlParameter xmlParam = new SqlParameter("@xmlText", System.Data.SqlDbType.Xml);
            xmlParam.Direction = System.Data.ParameterDirection.Output;
            dbCommand.Parameters.Add(xmlParam);

            dbCommand.CommandType = CommandType.StoredProcedure;
            ExecuteStoredProcedure(dbCommand);

            Logger.Write(Severity.Verbose, "output of MCC_GetCloudServiceDetails is : " + xmlParam.Value.ToString());

            var response = new EVGuiMsg.CN2GetRegCommcellsResp();
            ReadXml(xmlParam.Value.ToString(), response);

            return response;
        }

        /// <summary>
        /// Copies the 'CloudServiceEndPointForRouting' value from GXGlobalParam into the ref string
        /// and returns 0. Returns 1, leaving the ref string unchanged, when the parameter is absent
        /// or the query throws. If several rows match, the first one returned is used.
        /// </summary>
        public int GetCloudServiceRoutingEndPoint(ref string cloudServiceEndpoint)
        {
            try
            {
                SqlCommand dbCommand = new SqlCommand(@"select value from GXGlobalParam (NOLOCK) where name = 'CloudServiceEndPointForRouting'");
                dbCommand.CommandType = CommandType.Text;

                var resultTable = ExecuteSelect(dbCommand);

                if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count > 0)
                {
                    cloudServiceEndpoint = Convert.ToString(resultTable.Rows[0][0]);
                    Logger.Write(Severity.Verbose, "cloudServiceEndpoint: " + cloudServiceEndpoint);
                    return 0;
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception cloudServiceEndpoint: " + e.ToString());
            }

            return 1;
        }

        /// <summary>
        /// Sets tPoolMinSize from SQL that prefers the 'IDPMinThreadsInApplication' global
        /// parameter. When that parameter is missing or 0, the SQL uses three times the count of
        /// app_commcellprop rows with commcelltype above 0. A result from 1 to 19 is raised to 20,
        /// anything above 120 is cut to 120, and 0 stays 0.
        /// </summary>
        public void GetMinThreadPoolSizeForApplication(ref int tPoolMinSize)
        {
            try
            {
                // Example: with no parameter and 5 qualifying rows, 15 is raised to 20. With 50
                // rows, 150 is cut to 120. A parameter of 40 is used as is, and a parameter of 10
                // is raised to 20.
                SqlCommand dbCommand = new SqlCommand(@"DECLARE @threads INT SELECT @threads = value FROM gxglobalparam WITH(NOLOCK) WHERE NAME = 'IDPMinThreadsInApplication'
                    IF @threads IS NULL OR @threads = 0SELECT @threads = count(*) * 3 FROM app_commcellprop WITH(NOLOCK) WHERE commcelltype > 0 
                    IF @threads IS NULL SET @threads = 0 IF @threads > 0 AND @threads<20 SET @threads = 20 IF @threads > 120 SET @threads = 120 SELECT @threads");
                dbCommand.CommandType = CommandType.Text;

                var resultTable = ExecuteSelect(dbCommand);

                // When there is no row or an exception occurs, tPoolMinSize keeps whatever value
                // the caller passed in.
                if (resultTable != null && resultTable.Rows != null && resultTable.Rows.Count > 0)
                {
                    tPoolMinSize = Convert.ToInt32(resultTable.Rows[0][0]);
                    Logger.Write(Severity.Error, string.Format("IDPMinThreadsInApplication: {0}", tPoolMinSize));
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, "Exception GetMinThreadPoolSizeForApplication: " + e.ToString());
            }
        }

        /// <summary>
        /// Reads the taskId that owns the subtask through ExecuteScalar&lt;int&gt; and returns it
        /// as uint.
        /// </summary>
        public uint GetTaskIdForSubtask(int subTaskId)
        {
            return (uint)ExecuteScalar<int>(
                "SELECT taskId FROM TM_SubTask WITH(NOLOCK) WHERE subTaskId = @subTaskId",
                ("@subTaskId", subTaskId));
        }

        public TMMsgMsg.GetTaskListResp GetTaskList(int userId, int localeId, TMMsgMsg.GetTaskListReq taskListReq)
        {
            SqlCommand dbCommand = new SqlCommand("TM_GetTaskList");

            dbCommand.CommandType = CommandType.StoredProcedure;

            dbCommand.Parameters.Add(new SqlParameter("@userId", System.Data.SqlDbType.Int)
            {
                Value = userId,
                Direction = ParameterDirection.Input
            });

            dbCommand.Parameters.Add(new SqlParameter("@localeId_in", System.Data.SqlDbType.Int)
            {
                Value = localeId,
                Direction = ParameterDirection.Input
            });

            SqlParameter paramRequest = new SqlParameter("@xmlText", System.Data.SqlDbType.Xml)
            {
                Value = XMLEncoder.encode(taskListReq),
                Direction = ParameterDirection.InputOutput
            };
            dbCommand.Parameters.Add(paramRequest);

            dbCommand.Parameters.AddWithValue("toOutput", 1);

            ExecuteStoredProcedure(dbCommand);

            return ReadXml(paramRequest.Value.ToString(), new TMMsgMsg.GetTaskListResp()) as TMMsgMsg.GetTaskListResp;
        }

        /// <summary>
        /// Returns the umDSproviderId of the enabled user (enabled = 1) with the given id. Returns
        /// false with 0 when the user does not exist, is disabled, or has a value that cannot be
        /// converted. ExecuteSelect runs outside the try, so only conversion errors are caught
        /// here.
        /// </summary>
        public bool GetProviderIdOfUser(int userId, ref int umDSproviderId)
        {
            umDSproviderId = 0;
            bool success = false;
            string queryStatement =
                "SELECT TOP 1 umDSproviderId FROM UMUsers with (nolock) where id = @userId and enabled = 1";
            var parameters = new (string, object)[] { ("@userId", userId) };
            var dataTable = this.ExecuteSelect(queryStatement, parameters);
            try
            {
                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count == 1)
                {
                    umDSproviderId = Convert.ToInt32(dataTable.Rows[0]["umDSproviderId"]);
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetProviderIdOfUser");
                success = false;
            }
            return success;
        }

        // output the required loginType as out param from UMQSDKSessions
        public bool GetLoginType(string sessionGuid, out int loginType)
        {
            // Callers see 999 when no session row matches the GUID or when its loginType cannot be
            // converted.
            loginType = 999;

            bool success = false;
            string queryStatement =
                "Select top 1 loginType FROM UMQSDKSessions with (nolock) where GUID = @sessionGuid";
            var parameters = new (string, object)[] { ("@sessionGuid", sessionGuid) };
            var dataTable = this.ExecuteSelect(queryStatement, parameters);
            try
            {
                if (dataTable?.Rows?.Count == 1)
                {
                    loginType = Convert.ToInt32(dataTable.Rows[0][0]);
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, "GetLoginType");
                success = false;
            }
            return success;
        }

        //getter to get cloudid from an afile id if cloudId > 0
        public int GetCloudIdForArchFile(long aFileId)
        {
            int cloudId = 0;
            try
            {
                if (aFileId <= 0)
                {
                    Logger.Write(Severity.Verbose, String.Format("Input afileId [{0}] is invalid", aFileId));
                }
                else
                {
                    SqlCommand dbCommand = new SqlCommand(@"SELECT TOP 1 cloudId FROM archfile with (nolock) WHERE id= @id AND cloudId > 0");
                    dbCommand.Parameters.AddWithValue(@"@id", aFileId);

                    var resultTable = ExecuteSelect(dbCommand);
                    if (resultTable == null || resultTable.Rows == null
                        || resultTable.Rows.Count < 1 || !int.TryParse(resultTable.Rows[0][0].ToString(),out cloudId))
                    {
                        cloudId = 0;
                    }

                    Logger.Write(Severity.Verbose, String.Format("Fetched CloudId [{0}] for input afileId [{1}", cloudId, aFileId));
                }
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e);
                cloudId = -1;
            }

            return cloudId;
        }

        public bool IsUserAdmin(int userId)
        {
            bool returnVal = false;
            try
            {
                SqlCommand dbCommand = new SqlCommand("sec_isUserAdmin");
                dbCommand.CommandType = CommandType.StoredProcedure;
                dbCommand.Parameters.AddWithValue("@i_userid", userId);
                SqlParameter resultOutputParam = null;
                resultOutputParam = dbCommand.Parameters.Add("@o_isUserAdmin", SqlDbType.Int);
                resultOutputParam.Direction = ParameterDirection.Output;
                // The returned table is discarded; the answer comes only from the output
                // parameter.
                ExecuteSelect(dbCommand);
                if (resultOutputParam != null && (int)resultOutputParam.Value == 1)
                {
                    returnVal = true;
                }
                Logger.Write(Severity.Verbose, String.Format(" isAdmin = [{0}] for userId [{1}]", returnVal, userId));
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [sec_isUserAdmin] sp with userId: [{0}]", userId));
                Logger.Write(Severity.Error, e);
            }

            return returnVal;
        }

        //get the admin userId if present from db
        public bool getAdminUserId(ref int adminUserId)
        {
            try
            {
                // ISNULL covers only a NULL id in a matching row. When no row matches, the result
                // table is empty and the check below supplies 0.
                SqlCommand dbCommand = new SqlCommand(@"SELECT TOP 1 ISNULL(id, 0) FROM UMUSERS (NOLOCK) WHERE (flags & 0x040) =  0x040");

                var resultTable = ExecuteSelect(dbCommand);
                if (resultTable == null || resultTable.Rows == null
                    || resultTable.Rows.Count < 1 || !int.TryParse(resultTable.Rows[0][0].ToString(), out adminUserId))
                {
                    adminUserId = 0;
                }

                Logger.Write(Severity.Verbose, String.Format("Admin UserId [{0}]", adminUserId));
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Error, e);
            }

            return true;
        }
    }
}
