/*
 * Wraps a set of database calls for laptop anomaly records, SQL job and point-in-time lookups,
 * database, instance and clone listings, index tags, and snapshot, clone and array operations.
 * Most methods follow one of two patterns. In the first, a request object is XML-encoded into an
 * input parameter, the procedure runs through ExecuteStoredProcedure, and the XML output parameter
 * is decoded into a fresh response instance. In the second, ExecuteScalar<T> reads the reply
 * directly. Two methods build their own SELECT text instead, and most methods create a new
 * SqlCommand per call, so no command state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Authentication;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using MongoDB.Driver;
using Newtonsoft.Json;
using XmlManagedMsg;
using ApiMsg;
using AppMsg;
using DM2ContentIndexingMsg;
using CvEntitiesMsg;
using StorageProvisioningMsg;
using IdaMsg;
using EVGuiMsg;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext
    {
        #region Laptop anomaly detection

        public AnomalyInfoResp GetClientAnomalyRecord(int userId, GetAnomalyInfoReq request)
        {
            var cmd = new SqlCommand("GetAggregatedFsNodeActivity");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@inputXml", SqlDbType.Xml) { ParameterName = "@inputXml", Value = XMLEncoder.encode(request) });
            // The output parameter is kept in a local so its Value can be read after execution.
            // Without the Output direction, the procedure's reply would not be copied back into
            // it.
            var outputPram = new SqlParameter("@outputXml", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            // ReadXml fills a new AnomalyInfoResp. The "as" cast yields null instead of throwing
            // if the decoder hands back some other type.
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new AnomalyInfoResp()) as AnomalyInfoResp;
        }

        public PruneAnomalyRecordsResp PruneAnomalyRecord(int userId, PruneAnomalyRecordsReq request)
        {
            var cmd = new SqlCommand("PruneFsNodeActivity");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter("@inputXml", SqlDbType.Xml) { ParameterName = "@inputXml", Value = XMLEncoder.encode(request) });
            var outputPram = new SqlParameter("@outputXml", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new PruneAnomalyRecordsResp()) as PruneAnomalyRecordsResp;
        }
        #endregion
        /// <summary>
        /// Looks up the subclient of a client instance whose status has bit 8 set, choosing between
        /// an archiving and a non-archiving backup set. It returns the subclient decoded from XML
        /// that SQL Server builds itself.
        /// </summary>
        public SubClientEntity GetDefaultSubclientEntityForDistributedClient(int clientId, int instanceId, bool isArchival)
        {
            var cmd = new SqlCommand();

            // The LEFT JOIN only matches a backup set that has an active archiving property row.
            // @isArchival then keeps rows with a match (1) or without one (0). Example: with
            // isArchival false, a backup set carrying that property with value '1' gives a
            // non-null componentNameId, so its subclient is dropped. The bracketed @ aliases
            // become attributes of a CvEntities_SubClientEntity element, one element per matching
            // row.
            string query = $@"
            
                SELECT [@subclientId] = App.id,
                    [@applicationId] = App.appTypeId,
                    [@_type_] = 7
	            FROM App_Application App WITH (NOLOCK)
                INNER JOIN APP_BackupSetName AppB WITH (NOLOCK)
                        ON App.backupSet = AppB.id
                        LEFT JOIN APP_BackupSetProp AppBP WITH (NOLOCK)
                        ON AppB.id = AppBP.componentNameId
                            AND AppBP.attrName = 'Is Archiving Enabled'
                            AND AppBP.attrVal = '1'
                            AND AppBP.modified = 0
		            WHERE App.instance = @instanceId
			            AND App.clientId = @clientId
						AND App.subclientstatus & 8 = 8
                        AND ((@isArchival = 1 AND AppBP.componentNameId IS NOT NULL) OR (@isArchival = 0 AND AppBP.componentNameId IS NULL))
                FOR XML PATH('CvEntities_SubClientEntity')";

            cmd.CommandText = query;
            cmd.Parameters.AddWithValue("@clientId", clientId);
            cmd.Parameters.AddWithValue("@instanceId", instanceId);
            // AddWithValue sends the bool as a bit, so the query's comparisons with 1 and 0 match
            // true and false.
            cmd.Parameters.AddWithValue("@isArchival", isArchival);

            // ExecuteScalar<string> reads the XML text of the FOR XML result, and ReadXml decodes
            // it into a new SubClientEntity. The direct cast throws if the decoder returns another
            // type.
            return (SubClientEntity)XMLDecoder.ReadXml(ExecuteScalar<string>(cmd), new SubClientEntity());
        }

        /// <summary>
        /// Reads SQL job info for one database of a client instance through ExecuteScalar. All four
        /// inputs are typed explicitly, so the database name travels as NVarChar.
        /// </summary>
        public SqlJobInfo GetSqlJobInfo(int userId, int clientId, int instanceId,string databaseName)
        {
            string methodName = "GetsqlJobInfo";
            var cmd = new SqlCommand("AppGetSqlJobList");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_clientId", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_instanceId", SqlDbType.Int) { Value = instanceId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_databaseName", SqlDbType.NVarChar) { Value = databaseName, Direction = ParameterDirection.Input });

            try
            {
                return ExecuteScalar<SqlJobInfo>(cmd);
            }
            catch (Exception ex)
            {
                // Any failure is logged under the method tag and rethrown as a plain Exception
                // that keeps the original as InnerException. Callers therefore see one exception
                // type whatever failed underneath.
                Logger.Write(Severity.Error, ex, methodName, 63);
                throw new Exception("Failed to execute the stored procedure to get SQL job list.", ex);
            }
        }

        public SqlJobInfo GetSqlToTimeFromPIT(int userId, int clientId, int instanceId, string databaseName,int pointInTimeVal)
        {
            string methodName = "GetSqlToTimeFromPIT";
            var cmd = new SqlCommand("AppGetSqlToTimeFromPIT");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_userId", SqlDbType.Int) { Value = userId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_clientId", SqlDbType.Int) { Value = clientId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_instanceId", SqlDbType.Int) { Value = instanceId, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_databaseName", SqlDbType.NVarChar) { Value = databaseName, Direction = ParameterDirection.Input });
            cmd.Parameters.Add(new SqlParameter("@i_pit", SqlDbType.Int) { Value = pointInTimeVal, Direction = ParameterDirection.Input });
            try
            {
                return ExecuteScalar<SqlJobInfo>(cmd);
            }
            catch (Exception ex)
            {
                // As in GetSqlJobInfo, the error is logged and then wrapped, and the inner
                // exception carries the original database error.
                Logger.Write(Severity.Error, ex, methodName, 106);
                throw new Exception("Failed to execute the stored procedure to get point in time value.", ex);
            }
        }
        #region Database

        /// <summary>This method is used to Get Database Instance List.</summary>
        /// <param name="xmlReq">Get Database Instance List Request in XML format</param>
        /// <returns>Get Database Instance List Response in XML format</returns>
        public GetDBInstancesResponse GetDBInstanceList(string xmlReq)
        {
            // The caller supplies a ready XML string, which is passed untouched as @i_xmlString.
            // GetDatabaseList, GetDatabaseClonesList and GetCloudDBPseudoClientList use the same
            // shape with other procedures.
            var cmd = new SqlCommand("AppGetDBInstanceList");

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlString", xmlReq));

            return ExecuteScalar<GetDBInstancesResponse>(cmd);
        }

        /// <summary>This method is used to Get Database List.</summary>
        /// <param name="xmlReq">Get Database List Request in XML format</param>
        /// <returns>Get Database List Response in XML format</returns>
        public GetDatabasesResponse GetDatabaseList(string xmlReq)
        {
            var cmd = new SqlCommand("AppGetDBDatabaseList");

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlString", xmlReq));

            return ExecuteScalar<GetDatabasesResponse>(cmd);
        }

        /// <summary>This method is used to Get Database Clones.</summary>
        /// <param name="xmlReq">Get Database Clones Request in XML format</param>
        /// <returns>Get Database Clones Request XML format</returns>
        public GetClonesResponse GetDatabaseClonesList(string xmlReq)
        {
            var cmd = new SqlCommand("AppGetDBClonesList");

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlString", xmlReq));

            return ExecuteScalar<GetClonesResponse>(cmd);
        }
        /// <summary>This method is used to GetCloudDBPseudoClientList.</summary>
        /// <param name="xmlReq">Get Cloud DB Clients List Request in XML format</param>
        /// <returns>Cloud DB Clients List in XML format</returns>
        public CloudAppsClientsResponse GetCloudDBPseudoClientList(string xmlReq)
        {
            var cmd = new SqlCommand("AppGetCloudDBPseudoClientList");

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xmlString", xmlReq));

            return ExecuteScalar<CloudAppsClientsResponse>(cmd);
        }
        /// <summary>This method is used to Get Cloud DB Restore Options.</summary>
        /// <param name="xmlReq">Get Cloud DB Restore Options Request in XML format</param>
        /// <returns>Get Cloud DB Restore Options Response in XML format</returns>
        public GetCloudServiceOptionsListResp GetCloudDBRestoreOptions(string xmlReq)
        {
            // This procedure and archViewCloudSnapRegions take their XML under @i_xml rather than
            // @i_xmlString. The parameter name has to match what each procedure declares.
            var cmd = new SqlCommand("AppGetCloudServiceOptions");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xml", xmlReq));
            return ExecuteScalar<GetCloudServiceOptionsListResp>(cmd);
        }
        /// <summary>This method is used to get cloud backup regions.</summary>
        /// <param name="xmlReq">Get Cloud DB Backup Regions Request in XML format</param>
        /// <returns>Get Cloud Backup Regions Response in XML format</returns>

        public ArchViewCloudSnapRegionsResp GetCloudBackupRegions(string xmlReq)
        {
            var cmd = new SqlCommand("archViewCloudSnapRegions");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_xml", xmlReq));
            return ExecuteScalar<ArchViewCloudSnapRegionsResp>(cmd);
        }

        /// <summary>This method is used to get DBInstanceVersions.</summary>
        /// <param name="xmlReq">Get DB Instance Versions Request in Object</param>        
        /// <returns>DB InstanceVersions in Object</returns>
        public object GetDBInstanceVersions(GetDBInstanceVersionsReq xmlReq, int userId)
        {
            // The request object is changed in place. A missing processing-instruction block is
            // created so that the user can be set on it next.
            if (xmlReq.processinginstructioninfo is null)
            {
                xmlReq.processinginstructioninfo = new ProcessingInstructionInfo();
            }
            // The user is replaced with one that carries only userId. Any user the caller put in
            // the request is overwritten before encoding.
            xmlReq.processinginstructioninfo.user = new UserEntity
            {
                userId = userId
            };
            string message = string.Empty;

            var xmlString = XMLEncoder.encode(xmlReq);

            var cmd = new SqlCommand("AppGetDBInstanceVersions");

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("i_xmlString", xmlString));

            // Unlike the other calls here, ReadXml is given null instead of a template instance.
            // The method returns whatever object that yields, typed as object, so callers must
            // cast it.
            object result = XMLDecoder.ReadXml(ExecuteScalar<string>(cmd).ToString(), null);

            // A null decode is treated as a bad reply: it is logged and raised as a CVDBException
            // with GenericError instead of being returned.
            if (result is null)
            {
                message = "Invalid response received from DB";
                Logger.Write(Severity.Error, message, "GetDBInstanceVersions", 205);
                throw new CVDBException(CVDBException.DBErrorType.GenericError, message);
            }
            return result;
        }

        /// <summary>This method is used to Get SQL list of database Configurations.</summary>
        /// <param name="_sBackupReq">Get SQL List of Database configurations Request in XML format</param>
        /// <returns>Get SQL List of Database configurations Response in XML format</returns>
        public GetSQLDatabaseConfigurationResponse GetAssociatedSubclientsForDBs(string _sBackupReq)
        {
            // The single @XmlInputOutput parameter carries the request in. The reply is read with
            // ExecuteScalar as a GetSQLDatabaseConfigurationResponse.
            var cmd = new SqlCommand("AppGetSQLPossibleAssociatedAppIDs");

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@XmlInputOutput", _sBackupReq));

            return ExecuteScalar<GetSQLDatabaseConfigurationResponse>(cmd);
        }

        /// <summary>This method is used to Get database id for selected database on selected SQL instance.</summary>
        /// <param name="_sDatabaseName">Database Name</param>
        /// <returns>csDB Database Id</returns>
        public int GetSQLDatabaseNameId(string _sDatabaseName)
        {
            string methodName = "GetSQLDatabaseNameId";
            var cmd = new SqlCommand("SqlGetSqlNames_V1");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@i_Name", SqlDbType.NVarChar) { Value = _sDatabaseName, Direction = ParameterDirection.Input });
            // The fixed @i_Type value of 1 is sent with every name lookup. The name goes as
            // NVarChar, so non-ASCII database names keep their characters.
            cmd.Parameters.Add(new SqlParameter("@i_Type", SqlDbType.Int) { Value = 1, Direction = ParameterDirection.Input });

            try
            {
                // ExecuteScalar<int> yields the id. Failures are logged and wrapped in the same
                // way as the SQL job lookups.
                return ExecuteScalar<int>(cmd);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, ex, methodName, 246);
                throw new Exception($"Failed to execute the stored procedure to get database id value.", ex);
            }
        }
        /// <summary>
        /// Gets the Index Tag List
        /// </summary>
        /// <param name="guid">The index tag GUID</param>
        /// <returns>The GetIndexingTag response</returns>
        public GetIndexingTagRes AppGetIndexTagList(int userId, string guid)
        {
            SqlCommand cmd = new SqlCommand("AppGetIndexTagList");
            // Parameters here are built with an explicit SqlDbType. The tag GUID travels as
            // VarChar text.
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_tagid", SqlDbType = SqlDbType.VarChar, Value = guid });
            // Tag data comes back only through @o_xmlText, which is decoded after
            // ExecuteStoredProcedure into a new GetIndexingTagRes.
            var outputPram = new SqlParameter() { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new GetIndexingTagRes()) as GetIndexingTagRes;
        }

        /// <summary>
        /// Creates the Index Tag
        /// </summary>
        /// <param name="req">The IndexingTag request</param>
        /// <returns>The IndexingTag response</returns>
        public IndexingTagRes AppCreateIndexTag(int userId, IndexingTagReq req)
        {
            SqlCommand cmd = new SqlCommand("AppCreateIndexTag");
            // The request is encoded first and sent as an Xml-typed input alongside the user id.
            var stringXml = XMLEncoder.encode(req);
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_xmlText", SqlDbType = SqlDbType.Xml, Value = stringXml});
            var outputPram = new SqlParameter() { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            // The procedure's reply is decoded into a fresh IndexingTagRes, the same response type
            // that AppDeleteIndexTag returns.
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new IndexingTagRes()) as IndexingTagRes;
        }

        /// <summary>
        /// Deletes the Index Tag
        /// </summary>
        /// <param name="guid">The index tag GUID</param>
        /// <returns>The IndexingTag response</returns>
        public IndexingTagRes AppDeleteIndexTag(int userId, string guid)
        {
            SqlCommand cmd = new SqlCommand("AppDeleteIndexTag");
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_userId", SqlDbType = SqlDbType.Int, Value = userId });
            // Deletion identifies the tag by its GUID string under @i_tagGuid, whereas the list
            // call sends the same kind of value as @i_tagid.
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_tagGuid", SqlDbType = SqlDbType.VarChar, Value = guid });
            var outputPram = new SqlParameter() { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new IndexingTagRes()) as IndexingTagRes;
        }

        #endregion
        #region Storage Provisioning

        public GetVMSnapshotResp  GetSnapShots(int userId, int locale, GetVMSnapshotReq request)
        {
            // Snapshot listing sends the user id, the locale and the encoded request, then decodes
            // the @o_xmlText output into a GetVMSnapshotResp.
            SqlCommand cmd = new SqlCommand("VMP_GetSnapShots");
            cmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            // The locale argument is bound to the parameter named @i_localId.
            cmd.Parameters.Add(new SqlParameter("@i_localId", locale));
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_xmlText", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });
            var outputPram = new SqlParameter("@o_xmlText", SqlDbType.Xml) { Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new GetVMSnapshotResp()) as GetVMSnapshotResp;
        }

        public SnapCloneOperationResponse SnapCloneOperation(int userId, int locale, SnapCloneOperationRequest request)
        {
            // This ExecuteScalar overload takes SQL text plus name and value tuples, so the
            // procedure is called through an EXEC statement. Only the encoded request is bound,
            // and the single result is read as the response.
            return ExecuteScalar<SnapCloneOperationResponse>("EXEC MM_SMSnapCloneOperation @request", ("@request", XMLEncoder.encode(request)));
        }

        public GetVolumesOfSnapCloneResponse GetVolumesOfSnapClone(int userId, int locale, GetVolumesOfSnapCloneRequest request)
        {
            // Uses the same EXEC-text form as SnapCloneOperation, here for the volume lookup.
            return ExecuteScalar<GetVolumesOfSnapCloneResponse>("EXEC MM_SMGetVolumesOfSnapClone @request", ("@request", XMLEncoder.encode(request)));
        }

        public NASClientSnapsResp GetNASClientSnaps(int userId, int locale, NASGenericReq request)
        {
            // listOfIds must not be null, because its Count is read right away to size the element
            // array.
            var volumes = request.listOfIds;
            Logger.Write(Severity.Verbose, "Received request for GetNASClientSnaps.", "GetNASClientSnaps", 109);

            XElement idsXml;
            var xmlns = new XElement[volumes.Count];

            // Each volume id becomes its own ArrayVolumeID element. Example: ids 5 and 9 give
            // <ArrayVolumeIDs><ArrayVolumeID>5</ArrayVolumeID><ArrayVolumeID>9</ArrayVolumeID></ArrayVolumeIDs>,
            // and an empty list gives just <ArrayVolumeIDs />.
            for (int count = 0; count < volumes.Count; count++)
            {
                xmlns[count] = new XElement("ArrayVolumeID", volumes[count]);
            }

            idsXml = new XElement("ArrayVolumeIDs", xmlns);
            // The XML string is bound as @request to NASClientSnaps, and the reply is read as a
            // NASClientSnapsResp.
            return ExecuteScalar<NASClientSnapsResp>("EXEC NASClientSnaps @request", ("@request", idsXml.ToString()));
        }

        /// <summary>
        /// Runs the array-association procedure and hands its four outputs back through ref
        /// parameters. Whatever the caller passed in for them is discarded and replaced by new
        /// SqlParameter objects bound to this command.
        /// </summary>
        public void ExecuteAppSetArrayAssociationToClient(
                                                          string request,
                                                          int userId,
                                                          ref SqlParameter x_xmlResponse,
                                                          ref SqlParameter strClientswithNoArray,
                                                          ref SqlParameter errCode,
                                                          ref SqlParameter errMsg)
        {
            var cmd = new SqlCommand("AppSetArrayAssociationToClient");
            cmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@i_xmlText", Value = request, SqlDbType = SqlDbType.Xml });
            // The clients-without-arrays text and the error message are NVarChar outputs with Size
            // 1024, so longer values come back cut to 1024 characters.
            strClientswithNoArray = new SqlParameter() { ParameterName = "@o_clientsWithNoArrays", SqlDbType = SqlDbType.NVarChar, Size = 1024, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(strClientswithNoArray);
            x_xmlResponse = new SqlParameter() { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(x_xmlResponse);
            errCode = new SqlParameter() { ParameterName = "@o_errCode", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errCode);
            errMsg = new SqlParameter() { ParameterName = "@o_errString", SqlDbType = SqlDbType.NVarChar, Size = 1024, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(errMsg);

            // The four outputs are only filled once this runs, so the caller reads their Value
            // after the method returns.
            ExecuteStoredProcedure(cmd);

        }

        public IEnumerable<int> GetApplicableSubclientsForAssociation(UpdateClientAssociationToSnapPlan request,string strClientIds)
        {
            // Client ids are filtered next with int.TryParse, which accepts surrounding spaces.
            // Example: "12, abc , 7" becomes "12,7", because " abc " fails and is dropped while "
            // 7" parses.
            string sqlStatement = "";

            // Only numeric client ids are allowed into the statement.
            strClientIds = string.Join(",", (strClientIds ?? string.Empty).Split(',')
                .Select(id => int.TryParse(id, out int parsedId) ? parsedId.ToString() : null)
                .Where(id => id != null));

            // Filters Depending on the plan subtype.
            if (request.includeAllAppTypes)
            {
                // When includeAllAppTypes is set, two application types are excluded. Any
                // subclient with one of the masked status bits 0x2, 0x4, 0x10, 0x20 or 0x40 set is
                // skipped, as are the DDBBackup and IndexBackup subclients.
                sqlStatement = string.Format(@"SELECT id AS SubClientId FROM APP_Application WITH (NOLOCK) 
                                                                                                    WHERE clientId IN ({0}) 
                                                                                                        AND appTypeId NOT IN (1000,1030) 
                                                                                                        AND (( subclientStatus & 0x00002 ) = 0) 
                                                                                                        AND ((subclientStatus & 0x00004) = 0) 
                                                                                                        AND ((subclientStatus & 0x00010) = 0) 
                                                                                                        AND ((subclientStatus & 0x00020) = 0)
                                                                                                        AND (( subclientStatus & 0x00040 ) = 0)
                                                                                                        AND subclientName NOT IN ('DDBBackup', 'IndexBackup')",
                                                                                                    strClientIds);
            }
            else
            {
                string strApps = string.Empty;
                // appIds are joined with commas and no leading comma before the first one.
                // Example: [33, 29] becomes "33,29".
                for (int count = 0; count < request.appIds.Count; count++)
                {
                    strApps += ((count == 0) ? request.appIds[count].ToString() : "," + request.appIds[count].ToString());
                }
                // Applies the same status and name filters as the branch above, limited to the
                // listed application types.
                sqlStatement = string.Format(@"SELECT id AS SubClientId FROM APP_Application WITH (NOLOCK) 
                                                                                    WHERE clientId IN ({0}) AND appTypeId IN ({1}) 
                                                                                            AND (( subclientStatus & 0x00002 ) = 0) 
                                                                                            AND ((subclientStatus & 0x00004) = 0) 
                                                                                            AND ((subclientStatus & 0x00010) = 0) 
                                                                                            AND ((subclientStatus & 0x00020) = 0)
                                                                                            AND (( subclientStatus & 0x00040 ) = 0)
                                                                                            AND subclientName NOT IN ('DDBBackup', 'IndexBackup')",
                                                                                        strClientIds, strApps);
            }

            var result = ExecuteSelect(sqlStatement);
            // The list stays null when no rows match. Callers get null rather than an empty
            // sequence and must check for it.
            List<int> subclientIds = null;
            if (result.Rows.Count > 0)
            {
                subclientIds = new List<int>();
                foreach (DataRow row in result.Rows)
                {
                    // Each id is read back through its string form with int.Parse.
                    subclientIds.Add(int.Parse(row["SubClientId"].ToString()));
                }
            }

            return subclientIds;
        }

        public MMSProvInfo RenewLuns(int userId, int locale, MMSProvInfo request)
        {
            SqlCommand cmd = new SqlCommand("MM_SProvRenewLuns");
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@ipxml", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });
            var outputPram = new SqlParameter() { ParameterName = "@opxml", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new MMSProvInfo()) as MMSProvInfo;
        }
        #endregion

        #region Monitoring

        public GetVolumesOfSnapBackupResponse GetVolumesOfSnapBackup(int userId, int locale, GetVolumesOfSnapBackupReq request)
        {
            // This command sets CommandType in its own initializer. Unlike its neighbours, it
            // reads the reply with ExecuteScalar instead of from an output parameter.
            SqlCommand cmd = new SqlCommand("MM_SMGetVolumesOfSnapBackup") { CommandType = CommandType.StoredProcedure };

            cmd.Parameters.Add(new SqlParameter("@i_userId", userId));
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@xmlTextInput", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });

            return ExecuteScalar<GetVolumesOfSnapBackupResponse>(cmd);
        }

        public GetAvailableClonesResp GetAvailableClones(int userId, int locale, GetAvailableClonesReq request)
        {
            SqlCommand cmd = new SqlCommand("MM_SMGetAvailableClones");
            // The encoded request is the only input, and the reply is decoded from @o_xmlText into
            // a GetAvailableClonesResp.
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@xmlTextInput", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });

            var outputPram = new SqlParameter() { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new GetAvailableClonesResp()) as GetAvailableClonesResp;
        }

        public GetClientInfoResp GetCloneSourceTarget(int userId, int locale, GetClientInfoReq request)
        {
            // GetCloneSourceTarget and GetDatabaseDetails take the same GetClientInfoReq type but
            // call different procedures and decode into different response types. This one also
            // sends the user id as @userId.
            SqlCommand cmd = new SqlCommand("MM_SMGetCloneSourceTarget");

            cmd.Parameters.Add(new SqlParameter("@userId", userId));
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@xmlTextInput", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });

            var outputPram = new SqlParameter() { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new GetClientInfoResp()) as GetClientInfoResp;
        }

        public GetDatabaseDetailsResp GetDatabaseDetails(int userId, int locale, GetClientInfoReq request)
        {
            // Database details use the same pattern of encoded XML in and XML output out, decoded
            // into a new GetDatabaseDetailsResp.
            SqlCommand cmd = new SqlCommand("MM_SMGetDatabaseDetails");
            cmd.Parameters.Add(new SqlParameter() { ParameterName = "@xmlTextInput", Value = XMLEncoder.encode(request), SqlDbType = SqlDbType.Xml });

            var outputPram = new SqlParameter() { ParameterName = "@o_xmlText", SqlDbType = SqlDbType.Xml, Direction = ParameterDirection.Output };
            cmd.Parameters.Add(outputPram);

            ExecuteStoredProcedure(cmd);
            return XMLDecoder.ReadXml(outputPram.Value.ToString(), new GetDatabaseDetailsResp()) as GetDatabaseDetailsResp;
        }
        #endregion
    }
}
