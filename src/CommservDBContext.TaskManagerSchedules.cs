/*
 * Holds database helpers for schedules, holidays, report alerts, shares, associations, task run
 * times and plan links. Each method runs on its own, with no state shared between them. Some run
 * LINQ queries or stored procedures through a CommServDBORMContext that the caller passes in.
 * Others build a SqlCommand and hand it to the base class helpers ExecuteCommand, ExecuteScalar,
 * ExecuteStoredProcedure or ExecuteSelect. Output parameters are read only after their command has
 * run. The methods that open the context's connection when it is closed leave it open for the
 * context to manage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using GALLANIX.WebServer.Services.Database.CommServDBORM.Models;

namespace GALLANIX.WebServer.Services
{
    public partial class CommservDBContext : DatabaseContextBase, ICVAlertDbContext, IAppFolderConfigDbContext, ICVArchiverDbContext, IBrowseDBContext, ICVClientDbContext, ICVCloudConnectorDbContext, ICommServeRESTApiDBContext, ICVCompanyDbContext, IDiscussionDbContext, IDistributedStorageDbContext, IDistributedSystemDbContext, IDM2DbContext, IEmailTemplateDbContext, IExchangeDbContext, IFirewallDbContext, ICVIDAEntityDbContext, ICViDASqlDBContext, IndexingDbContext, IIntelliSnapDbContext, IJobManagerDbContext, ILaptopClientDbContext, ILogMonitoringDbContext, ICVMCCDbContext, ICVMediaManagementDbContext, ICVMongoDBContext, IOffice365DbContext, ICVEdgePlanDbContext, ICVRegionDbContext, ICVReplicationDbContext, ICVReportsDbContext, ICVAuthDbContext, IShareDBContext, IStorageProvRESTApiDBContext, ICVTMDataContext, ICVTaskMgrUtilDBContext, ICVThirdPartyAppsDbContext, ICVTMTaskDbContext, ICVUsersDbContext, IVirtualizationDbContext, IWorkflowDbContext
    {
        /// <summary>
        /// Returns holiday list for the client/client group.
        /// </summary>
        public List<SchedHoliday> GetHolidaysForClient(int iClientId, CommServDBORMContext context)
        {
            // A holiday matches in one of two ways: it is set on the client itself (group and
            // policy both 0), or it is set on the client's group (client and policy both 0). The
            // group compared is taken from the first association row the inner query returns for
            // this client. Example: client 5 in group 12 gets rows (client 5, group 0) and (client
            // 0, group 12), but not (client 5, group 12).
            return context.SchedHoliday.Where(h => (h.ClientId == iClientId && h.GroupId == 0 && h.VtPolicyId == 0) ||
                                                    ((context.AppClientGroupAssoc.Where(g => g.ClientId == iClientId)
                                                        .FirstOrDefault().ClientGroupId == h.GroupId) && h.ClientId == 0 && h.VtPolicyId == 0))
                                                .ToList();
        }
        /// <summary>
        /// Returns holiday list for the Vaulttracker policy.
        /// </summary>
        public List<SchedHoliday> GetHolidaysForVaultTracker(int vtPolicyId, CommServDBORMContext context)
        {
            // Only the policy id is filtered, so client and group ids on the row do not affect the
            // match.
            return context.SchedHoliday.Where(h => h.VtPolicyId == vtPolicyId)
                                                .ToList();
        }

        /// <summary>
        /// Sets Schedule policy creator user
        /// </summary>
        public void setSchedulePolicyCreator(int userId, int taskId, ref int? oErrorCode, ref string errorString, CommServDBORMContext db)
        {
            // The output parameters are kept in locals so that their values can be read back once
            // the procedure returns.
            SqlParameter errorCodeParam = new SqlParameter("@errorCode", SqlDbType.Int);
            errorCodeParam.Direction = ParameterDirection.Output;
            // The procedure's error text is limited to 2000 NVarChar characters.
            SqlParameter errorStringParam = new SqlParameter("@errorString", SqlDbType.NVarChar, 2000);
            errorStringParam.Direction = ParameterDirection.Output;
            db.ExecuteCommand("EXEC sec_setSchedulePolicyCreator @creatorUserId, @taskId, @errorCode OUTPUT, @errorString OUTPUT",
                    new SqlParameter("@creatorUserId", userId),
                    new SqlParameter("@taskId", taskId),
                    errorCodeParam,
                    errorStringParam);
            // An output the procedure leaves unset comes back as DBNull, which is neither null nor
            // int, so the code falls through to a default of 0.
            if (errorCodeParam != null && errorCodeParam.Value != null && errorCodeParam.Value is int)
            {
                oErrorCode = (int)errorCodeParam.Value;
            }
            else
            {
                oErrorCode = 0;
            }

            // As with the code, a missing or non-string message becomes an empty string, so
            // callers never receive null.
            if (errorStringParam != null && errorStringParam.Value != null && errorStringParam.Value is string)
            {
                errorString = (string)errorStringParam.Value;
            }
            else
            {
                errorString = "";
            }
        }

        /// <summary>
        /// When user updates a Metrics report or Health report with alerts, the corresponding alerts need to be fired
        /// on the next schedule cycle.
        /// </summary>
        public void UpdateNextRunTimeForMetricsAlerts(string externalQueryId, int queryType, int taskId, CommServDBORMContext db)
        {
            // Setting nextRunTime to the current UTC time makes the matching mappings due on the
            // next cycle. Rows are matched on attributes read from xmlInfo. A missing
            // externalQueryId counts as 0 and a missing queryType counts as 1. For example, with
            // queryType 2 only rows whose XML says queryType 2 are touched. queryType is formatted
            // into the text, while the trimmed id goes in as a parameter.
            db.ExecuteCommand(
                String.Format("Update NTNotificationQueryMapping set nextRunTime = GetUTCDate() " +
                                "where IsNull(convert(xml,NTNotificationQueryMapping.xmlInfo).value('(CVGui_QueryAdditionalInfo/externalQueryInfo/@externalQueryId)[1]','int'),0) = @externalQueryId " +
                                "and IsNull(convert(xml,NTNotificationQueryMapping.xmlInfo).value('(CVGui_QueryAdditionalInfo/externalQueryInfo/@queryType)[1]','int'),1)={0}",
                                queryType),
                new SqlParameter("@externalQueryId", externalQueryId.Trim()));
        }

        /// <summary>
        /// Update the EntityAlertRule details for the default custom alerts for Metrics and Health report
        /// Returns the alert query id if the default custom alert was found
        /// </summary>
        public int UpdateAlertRuleDetailsForMetricsAlerts(string externalQueryId, int taskId)
        {
            // The two halves of the UNION split on the alarm's report name. A 'Health Report'
            // alarm looks up the default Health report rule. Any other report name looks up the
            // default Metrics report rule. Both halves also require queryType 2 in the NTQueryList
            // XML. The doubled quotes are SQL escapes for single quotes inside the XPath string
            // literals.
            int queryId = ExecuteScalar<int>(
              "SELECT NTQueryList.queryId from NTQueryList inner join  CustomAlarmProps on CustomAlarmProps.alarmId = @externalQueryId and CustomAlarmProps.reportName = 'Health Report'\r\n" +
              "                    where convert(xml,NTQueryList.xmlInfo).exist('App_AdditionalQueryDetails/externalQueryEntity[@queryType=2]')=1\r\n" +
              "\t                and convert(xml,NTQueryList.xmlInfo).exist('App_AdditionalQueryDetails/externalQueryEntity[@externalQueryName=''Default Custom rule for Health report'']')=1\r\n" +
              "                    union\r\n" +
              "                    SELECT NTQueryList.queryId from NTQueryList inner join  CustomAlarmProps on CustomAlarmProps.alarmId = @externalQueryId and CustomAlarmProps.reportName != 'Health Report'\r\n" +
              "                    where convert(xml,NTQueryList.xmlInfo).exist('App_AdditionalQueryDetails/externalQueryEntity[@queryType=2]')=1\r\n" +
              "\t                and convert(xml,NTQueryList.xmlInfo).exist('App_AdditionalQueryDetails/externalQueryEntity[@externalQueryName=''Default Custom rule for Metrics report'']')=1",
                ("@externalQueryId", externalQueryId));
            // The mappings are rebound only when a positive query id was found. Otherwise nothing
            // is written and the non-positive value is returned.
            if (queryId > 0)
            {
                // Mappings for this external id with queryType 2 are attached to the found query.
                // Rows without a queryType attribute count as 1 and are left out. taskId is
                // cleared to 0, the row is marked scheduled, and nextRunTime is set to the
                // far-future datetime in the text, so the scheduler does not pick these rows up on
                // its own.
                ExecuteCommand(
                    String.Format("Update NTNotificationQueryMapping set taskId = 0, queryId = {0}, isScheduled = 1, nextRunTime = cast('12/31/9999 23:59:59' as datetime) " +
                                    "where IsNull(convert(xml,NTNotificationQueryMapping.xmlInfo).value('(CVGui_QueryAdditionalInfo/externalQueryInfo/@externalQueryId)[1]','int'),0) = @externalQueryId and " +
                                    "IsNull(convert(xml,NTNotificationQueryMapping.xmlInfo).value('(CVGui_QueryAdditionalInfo/externalQueryInfo/@queryType)[1]','int'),1)=2",
                                    queryId),
                    ("@externalQueryId", externalQueryId.Trim()));
            }
            // The caller gets the query id whether or not the update ran, so it can tell when the
            // default rule was found.
            return queryId;
        }

        /// <summary>
        /// Used for converting alert entity Id to alert entity Name
        /// </summary>
        public void EntityIdToNameConverter(ref string xml)
        {
            // The stored procedure rewrites the XML it receives, replacing entity ids with names.
            // Its single InputOutput parameter carries the text both ways.
            SqlCommand sqlCmd = new SqlCommand("EntityIdToNameConverter");
            sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
            SqlParameter param = new SqlParameter
            {
                ParameterName = "var",
                Value = xml.ToString(),
                Direction = System.Data.ParameterDirection.InputOutput,
                SqlDbType = System.Data.SqlDbType.Xml
            };
            sqlCmd.Parameters.Add(param);
            ExecuteStoredProcedure(sqlCmd);
            // The caller's string is overwritten with whatever the procedure returned in the same
            // parameter.
            xml = (string)(param.Value);
        }

        /// <summary>
        /// Retrieves the share properties based on the share id
        /// </summary>
        public ShareInfo AppSharingGetSharedFolderInfo(int shareId)
        {
            //Create a share information object
            ShareInfo share = new ShareInfo();
            // Each int output is seeded with a value of its type through AddWithValue, and the
            // casts below rely on it; the string outputs are NVarChar(max). The o_directory value 1
            // maps to true, and any other value maps to false.
            SqlCommand sqlCmd = new SqlCommand("AppSharingGetSharedFolderInfo");
            sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
            sqlCmd.Parameters.AddWithValue("i_shareId", shareId);
            // Although the name suggests input and output, the direction is set to Output only, so
            // no path is sent to the procedure.
            SqlParameter sharePath = sqlCmd.Parameters.Add("io_sharePath", SqlDbType.NVarChar, -1);
            sharePath.Direction = System.Data.ParameterDirection.Output;
            SqlParameter shareName = sqlCmd.Parameters.Add("o_shareName", SqlDbType.NVarChar, -1);
            shareName.Direction = System.Data.ParameterDirection.Output;
            SqlParameter clientId = sqlCmd.Parameters.AddWithValue("o_clientId", 0);
            clientId.Direction = System.Data.ParameterDirection.Output;
            SqlParameter clientName = sqlCmd.Parameters.Add("o_clientName", SqlDbType.NVarChar, -1);
            clientName.Direction = System.Data.ParameterDirection.Output;
            SqlParameter appTypeId = sqlCmd.Parameters.AddWithValue("o_appTypeId", 0);
            appTypeId.Direction = System.Data.ParameterDirection.Output;
            SqlParameter subclientId = sqlCmd.Parameters.AddWithValue("o_subclientId", 0);
            subclientId.Direction = System.Data.ParameterDirection.Output;
            SqlParameter userId = sqlCmd.Parameters.AddWithValue("o_userId", 0);
            userId.Direction = System.Data.ParameterDirection.Output;
            SqlParameter userName = sqlCmd.Parameters.Add("o_userName", SqlDbType.NVarChar, -1);
            userName.Direction = System.Data.ParameterDirection.Output;
            SqlParameter userGUID = sqlCmd.Parameters.Add("o_userGuid", SqlDbType.NVarChar, -1);
            userGUID.Direction = System.Data.ParameterDirection.Output;
            SqlParameter status = sqlCmd.Parameters.AddWithValue("o_status", 0);
            status.Direction = System.Data.ParameterDirection.Output;
            SqlParameter ciEnabled = sqlCmd.Parameters.AddWithValue("o_ciEnabled", 0);
            ciEnabled.Direction = System.Data.ParameterDirection.Output;
            SqlParameter cloudId = sqlCmd.Parameters.AddWithValue("o_cloudId", 0);
            cloudId.Direction = System.Data.ParameterDirection.Output;
            SqlParameter directory = sqlCmd.Parameters.AddWithValue("o_directory", 0);
            directory.Direction = System.Data.ParameterDirection.Output;
            SqlParameter sharedBy = sqlCmd.Parameters.AddWithValue("o_sharedBy", 0);
            sharedBy.Direction = System.Data.ParameterDirection.Output;
            // The configuration comes back as XML text and is parsed into an element further down.
            SqlParameter xmlConfig = sqlCmd.Parameters.Add("o_xmlConfig", SqlDbType.Xml);
            xmlConfig.Direction = System.Data.ParameterDirection.Output;
            // The output parameters hold their values only once this call has completed, so every
            // assignment below has to come after it.
            ExecuteStoredProcedure(sqlCmd);
            //Assign the shareinfo attributes
            share.shareId = shareId;
            share.shareName = (string)shareName.Value;
            share.sharePath = (string)sharePath.Value;
            share.clientId = (int)clientId.Value;
            share.clientName = (string)clientName.Value;
            share.apptypeId = (int)appTypeId.Value;
            share.subclientId = (int)subclientId.Value;
            share.userId = (int)userId.Value;
            share.userName = (string)userName.Value;
            share.userGUID = (string)userGUID.Value;
            share.status = (int)status.Value;
            share.ciEnabled = (int)ciEnabled.Value;
            share.cloudId = (int)cloudId.Value;
            share.directory = ((int)directory.Value == 1) ? true : false;
            // XElement.Parse throws an XmlException if the returned configuration is not
            // well-formed XML.
            share.xmlConfig = XElement.Parse((string)xmlConfig.Value);
            share.sharedBy = (int)sharedBy.Value;
            return share;
        }
        /// <summary>
        /// Update Client online/offline status in Opencluster - Active client continuous update.
        /// </summary>
        public void markClientOnlineOrOffline(int clientId, int errorCode)
        {
            // Both arguments are ints, so the formatted text is only digits and an optional minus
            // sign.
            ExecuteCommand(string.Format("Exec JMUpdateCCR {0}, {1}", clientId, errorCode));
        }

        /// <summary>
        /// Expands group associations into a normal associations xml.
        /// </summary>
        /// <param name="associationsXml">Associations xml</param>
        /// <param name="Db">DB Context</param>
        /// <returns>Associations entity containing resolved associations</returns>
        public AppMsg.Associations ExpandAssociations(string associationsXml, CommServDBORMContext Db)
        {
            StringBuilder sb = new StringBuilder();
            AppMsg.Associations associations = new AppMsg.Associations();
            // The query shreds each App_Associations/entity node of the input. Only entities that
            // name a client group and have no client id (or client id 0) are joined to their
            // group's members. Each member becomes one entity element carrying a clientId.
            // Entities that already name a client give no rows and are absent from the result.
            // Example: an input entity with clientGroupId 3, where group 3 holds clients 7 and 9,
            // yields two entity elements with clientId 7 and clientId 9.
            string query = @"SELECT APP_ClientGroupAssoc.clientId '@clientId'
                        FROM @xml.nodes('App_Associations/entity') R(ref)
                        INNER JOIN APP_ClientGroupAssoc WITH (NOLOCK)
                        ON ref.value('@clientGroupId', 'INTEGER') = APP_ClientGroupAssoc.clientGroupId
                        AND ISNULL(ref.value('@clientId', 'INTEGER'), 0) = 0
                        FOR XML PATH('entity'), root('App_Associations')";

            try
            {
                // The query runs on the context's own connection, which is opened here if needed
                // and not closed afterwards.
                var conn = Db.Database.GetDbConnection();
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = query;
                    // A null input is sent as DBNull, which gives no nodes and an empty result.
                    command.Parameters.Add(new SqlParameter("@xml", SqlDbType.Xml) { Value = (object)associationsXml ?? DBNull.Value });

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            // A long FOR XML result can arrive split across several rows, so every
                            // row is appended to rebuild the document before it is decoded.
                            while (reader.Read())
                            {
                                sb.Append(reader.GetString(0));
                            }
                        }
                    }
                }

                // With no expanded entities the method returns the empty Associations object
                // created above.
                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    XmlManagedMsg.XMLDecoder.ReadXml(sb.ToString(), associations);
                }
            }
            catch (Exception e)
            {
                // The error is logged and then rethrown, so callers still see the failure.
                Logger.Write(Severity.Error, e, "ExpandAssociations", 626);
                throw;
            }

            return associations;
        }

        /// <summary>
        /// Retrieves parents of subclient and creates a generic entity object to query report for schedule
        /// </summary>
        public CvEntitiesMsg.GenericEntity RetrieveParentsForSc(int subclientId, CommServDBORMContext db)
        {
            // If no subclient has this id, the caller gets an entity with every field left at its
            // default.
            CvEntitiesMsg.GenericEntity scEntity = new CvEntitiesMsg.GenericEntity();
            GALLANIX.WebServer.Services.Database.CommServDBORM.Models.AppApplication subClientV1 = db.AppApplication
                .Where(subClient => subClient.Id == subclientId)
                .FirstOrDefault(); //subclient
            // The client, application type, instance and backup set are copied from the subclient
            // row to fill in the parent chain.
            if (subClientV1 != null)
            {
                scEntity.clientId = subClientV1.ClientId;
                scEntity.applicationId = subClientV1.AppTypeId;
                scEntity.instanceId = subClientV1.Instance;
                scEntity.backupsetId = subClientV1.BackupSet;
                scEntity.subclientId = subClientV1.Id;
            }
            return scEntity;
        }

        /// <summary>
        /// Get list of media agents, given list of subclient
        /// </summary>
        public List<int> ArchGetMAListFromSubclientList(string xml, CommServDBORMContext dbContext)
        {
            List<int> mediaAgentIds = new List<int>();
            DataTable spResponse = new DataTable();
            try
            {
                // When no context is supplied, the procedure runs through the base ExecuteSelect
                // helper. Otherwise it runs on the context's connection, which is opened if
                // closed.
                if (dbContext == null)
                {
                    SqlCommand sqlCmd = new SqlCommand("ArchGetMAListFromSubclientList");
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.AddWithValue("i_assocList", xml);
                    spResponse = ExecuteSelect(sqlCmd);
                }
                else
                {
                    var conn = dbContext.Database.GetDbConnection();
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }

                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "ArchGetMAListFromSubclientList";
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("i_assocList", xml));
                        using (DbDataReader dbReader = command.ExecuteReader())
                        {
                            // DataTable.Load reads every row from the reader before the reader is
                            // disposed.
                            spResponse.Load(dbReader);
                        }
                    }
                }
                // An empty list comes back when there is no table or row collection to read.
                if (spResponse == null || spResponse.Rows == null)
                {
                    return new List<int>();
                }
                foreach (DataRow row in spResponse.Rows)
                {
                    // Each row gives one id from its mediaAgentId column. Duplicates are kept as
                    // returned.
                    mediaAgentIds.Add(Convert.ToInt32(row["mediaAgentId"]));
                }
            }
            catch (System.Exception exp)
            {
                // Errors are logged, together with the input XML, and then swallowed. The caller
                // receives the ids gathered before the failure, which may be none.
                Logger.Write(Severity.Error, "Error while executing [ArchGetMAListFromSubclientList] sp with inputs: [" + xml + "]", "ArchGetMAListFromSubclientList", 699);
                Logger.Write(Severity.Error, exp, "ArchGetMAListFromSubclientList", 700);
            }
            return mediaAgentIds;
        }

        /// <summary>
        /// Retrieves the Edge Clients client group
        /// </summary>
        /// <returns>Client group id of Edge Client</returns>
        public int GetEdgeClientsClientGroup()
        {
            // The query returns the id of the first group that has this bit set in its flag
            // column.
            const string query = "SELECT TOP 1 id FROM App_clientGroup WHERE flag & 0x2000000 <> 0";
            return ExecuteScalar<int>(query);
        }

        /// <summary>
        /// Gets run time of the task based on the pattern id
        /// </summary>
        /// <param name="patternId">patternid of the task</param>
        /// <param name="context">commcell context</param>
        /// <returns>Task run time</returns>
        public TmRunTime GetRunTimeForPattern(int patternId, CommServDBORMContext context)
        {
            // Sorting by RunTimeId in descending order picks the most recently added run time for
            // the pattern. If there is none, the result is null.
            return context.TmRunTime.Where(run => run.PatternId == patternId)
                                    .OrderByDescending(run => run.RunTimeId)
                                    .Take(1)
                                    .FirstOrDefault();
        }

        /// <summary>
        /// Retrieves all the timezone standard names and the local job start times associated with the task
        /// </summary>
        /// <param name="patternId">pattern id of the schedule task</param>
        /// <param name="db">commcell context</param>
        public List<TM_TimezoneJobstartTime> TM_getTaskTimezones(int patternId, CommServDBORMContext db)
        {
            // Column 0 of each result row is read as the timezone standard name and column 1 as
            // the local job start time.
            List<TM_TimezoneJobstartTime> timezones = new List<TM_TimezoneJobstartTime>();
            int jobStartTime = 0;
            try
            {
                DataTable spResponse = new DataTable();
                var conn = db.Database.GetDbConnection();
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = "TM_getTaskTimezones";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("i_patternId", patternId));
                    using (DbDataReader dbReader = command.ExecuteReader())
                    {
                        spResponse.Load(dbReader);
                    }
                    foreach (DataRow row in spResponse.Rows)
                    {
                        // Rows that fail this check are logged and skipped, and the remaining rows
                        // are still processed.
                        if (row[0] == null || row[1] == null)
                        {
                            Logger.Write(Severity.Error, (String.Format("Null data returned for {0} column. So not processing it. ", (row[0] == null) ? "Timezone" : "JobStartTime")), "TM_getTaskTimezones", 776);
                            continue;
                        }
                        // The start time is parsed from its text form. For example, "3600" gives
                        // 3600, while text that is not an integer is logged and the row is
                        // skipped.
                        if (!Int32.TryParse(row[1].ToString(), out jobStartTime))
                        {
                            Logger.Write(Severity.Error, "Invalid data " + row[1].ToString() + " returned for JobStartTime column. So not processing it. ", "TM_getTaskTimezones", 782);
                            continue;
                        }
                        timezones.Add(new TM_TimezoneJobstartTime
                        {
                            timezoneStdName = Convert.ToString(row[0]),
                            jobStartTime = jobStartTime
                        });
                    }
                }
            }
            catch (System.Exception exp)
            {
                Logger.Write(Severity.Error, String.Format("Error while executing [TM_getTaskTimezones] sp with inputs: [{0}]", patternId), "TM_getTaskTimezones", 796);
                Logger.Write(Severity.Error, exp, "TM_getTaskTimezones", 797);
                // Unlike the media agent lookup, this method rethrows after logging, so a failed
                // call returns no partial list.
                throw;
            }
            return timezones;
        }

        /// <summary>
        /// Finding out the next date which will be the nextrun time based on the pattern that is in the calendar table
        /// </summary>
        /// <param name="calendarId">calendarId that is associated with the runtime</param>
        /// <param name="FreqInterval">whether month, day, hour or minute</param>
        /// <param name="FreqRelativeInterval">interval between each frequency which could be 
        /// like first day of next month to 24th day of the next month</param>
        /// <param name="year">year of the run  </param>
        /// <param name="month">month of the run</param>
        public int incrementMonthByPattern(int calendarId, int FreqInterval, int FreqRelativeInterval, int year, int month, CommServDBORMContext db)
        {
            // The parameter is seeded with 0 and marked InputOutput so that the procedure can
            // write the computed next run time back into it.
            int? nextRunUTCTime = 0;
            SqlParameter nextRunUTCTimeParam = new SqlParameter("nextRunUTCTime", nextRunUTCTime);
            nextRunUTCTimeParam.Direction = ParameterDirection.InputOutput;
            db.ExecuteCommand("EXEC TM_IncrementMonthByPattern @year, @month, @calId, @freq_relative_interval, @freq_interval, @nextRunUTCTime OUTPUT",
            new SqlParameter("year", year),
            new SqlParameter("month", month),
            new SqlParameter("calId", calendarId),
            new SqlParameter("freq_relative_interval", FreqRelativeInterval),
            new SqlParameter("freq_interval", FreqInterval),
            nextRunUTCTimeParam);

            // The next run UTC time is read back from the output parameter once the procedure has
            // finished.
            nextRunUTCTime = (int?)(nextRunUTCTimeParam.Value);
            return nextRunUTCTime.Value;
        }

        /// <summary>
        /// Checks if the nextRunTime is an exception or not
        /// </summary>
        /// <returns>It acts both as an input and an output it is passed with the value 
        /// of the next run time and if the day is an exception it is changed to the next run time
        /// otherwise it remains the effectiveStartDay</returns>
        public int CheckIfException(int nextRunTime, int calId, int skipOccurence, int skipDay, int skipWhen, long skipDayNumber, CommServDBORMContext db)
        {
            // The return value goes in as 0 through an InputOutput parameter. After the call it
            // holds the run time the procedure settled on.
            int retVal = 0;
            SqlParameter retValParam = new SqlParameter("retVal", retVal);
            retValParam.Direction = System.Data.ParameterDirection.InputOutput;
            db.ExecuteCommand("EXEC TM_WeeklyException @nextRunTime, @calId, @skipOccurence, @skipDay, @skipWhen, @skipDayNumber, @retVal OUTPUT",
            new SqlParameter("nextRunTime", nextRunTime),
            new SqlParameter("calId", calId),
            new SqlParameter("skipOccurence", skipOccurence),
            new SqlParameter("skipDay", skipDay),
            new SqlParameter("skipWhen", skipWhen),
            new SqlParameter("skipDayNumber", skipDayNumber),
            retValParam);

            // The int cast expects the procedure to have set the output to an integer.
            retVal = (int)(retValParam.Value);
            return retVal;
        }

        /// <summary>
        /// Takes a tasklist request and returns the corresponding dataset.
        /// </summary>
        /// <param name="userId">User id of logged in user.</param>
        /// <param name="localeId">Locale of the client.</param>
        /// <param name="taskListReq">Tasklist request as a string.</param>
        /// <returns>Xml serialized object of task list.</returns>
        public TMMsgMsg.GetTaskListResp TM_GetTaskList(int userId, int localeId, string taskListReq)
        {
            // xmlText carries the request in and is marked InputOutput. toOutput is sent as 0.
            // Turning the result into a GetTaskListResp is left to the base ExecuteScalar
            // overload.
            SqlCommand sqlCmd = new SqlCommand("TM_GetTaskList");
            sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
            sqlCmd.Parameters.AddWithValue("userId", userId);
            sqlCmd.Parameters.AddWithValue("localeId_in", localeId);
            sqlCmd.Parameters.AddWithValue("xmlText", taskListReq).Direction = System.Data.ParameterDirection.InputOutput;
            sqlCmd.Parameters.AddWithValue("toOutput", 0);
            return ExecuteScalar<TMMsgMsg.GetTaskListResp>(sqlCmd);
        }

        /// <summary>
        /// Get plan association if exists for schedule task.
        /// </summary>
        /// <param name="taskId">Task Id.</param>
        /// <returns>True id association if exists, False otherwise.</returns>
        public bool GetIsScheduleAssociatedToPlan(int taskId, ref int planId, ref string planName)
        {
            StringBuilder cmdText = new StringBuilder();
            // The query finds plans whose 'Schedule policy' or 'Log schedule policy' property
            // holds this task id as text. Plans with flag bit 0x04 or bit 0x40000000 set are
            // excluded. The match is serialized as a CvEntities_PlanEntity element. When nothing
            // matches, ISNULL returns an empty element, so the decoded entity has no positive
            // planId.
            cmdText.Append(string.Format(@"SELECT ISNULL((SELECT    P .id '@planId', p.name '@planName'
                                FROM      APP_Plan P 
                                INNER JOIN App_PlanProp PP ON PP.componentNameId = P.id AND PP.attrName IN('Schedule policy', 'Log schedule policy') AND PP.attrVal = '{0}'
                                WHERE (P.flag & 0x04 = 0) 
                                AND (P.flag & 0x40000000 = 0)
                                For xml path('CvEntities_PlanEntity')),'<CvEntities_PlanEntity/>')", taskId));
            var plan = ExecuteScalar<CvEntitiesMsg.PlanEntity>(cmdText.ToString());
            // When there is no match the method returns false and leaves the caller's planId and
            // planName unchanged.
            if (plan == null || plan.planId <= 0)
            {
                return false;
            }
            else
            {
                // Both ref values are filled in only when a plan was found.
                planId = plan.planId;
                planName = plan.planName;
                return true;
            }
        }
    }
}
