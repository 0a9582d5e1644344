/*
 * Runs plan-related reads and writes against the CommServe SQL database for the CommservDBContext
 * partial class. Each method builds its own SqlCommand or SQL batch, runs it through an inherited
 * helper (ExecuteStoredProcedure, ExecuteScalar, ExecuteSelect or ExecuteCommand), and maps the
 * outcome to out values, lists or typed message objects. The stored-procedure wrappers pass
 * requests as XML in an Xml parameter, and the typed response is produced by ExecuteScalar from
 * the finished command. The raw-SQL helpers fit together by type: GetOwnersByEntity returns
 * (EntityType, id) pairs, GetClientsForOwners takes such pairs and returns ClientEntity objects,
 * and AssociateClientsWithPlan takes a ClientEntity collection. No state is shared between calls,
 * so they can run in any order.
 */
using CvEntitiesMsg;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using XmlManagedMsg;
using static GALLANIX.WebServer.Services.IAppFolderConfigDbContext;
using static GALLANIX.WebServer.Services.IDiscussionDbContext;
using static GALLANIX.WebServer.Services.IDM2DbContext;
using static GALLANIX.WebServer.Services.IEmailTemplateDbContext;
using static GALLANIX.WebServer.Services.IExchangeDbContext;
using static GALLANIX.WebServer.Services.ICVIDAEntityDbContext;
using static GALLANIX.WebServer.Services.IIntelliSnapDbContext;
using static GALLANIX.WebServer.Services.IJobManagerDbContext;
using static GALLANIX.WebServer.Services.ILaptopClientDbContext;
using static GALLANIX.WebServer.Services.ILogMonitoringDbContext;
using static GALLANIX.WebServer.Services.ICVMCCDbContext;
using static GALLANIX.WebServer.Services.ICVMediaManagementDbContext;
using static GALLANIX.WebServer.Services.ICVMongoDBContext;
using static GALLANIX.WebServer.Services.IOffice365DbContext;
using static GALLANIX.WebServer.Services.ICVEdgePlanDbContext;
using static GALLANIX.WebServer.Services.ICVRegionDbContext;
using static GALLANIX.WebServer.Services.ICVReportsDbContext;
using static GALLANIX.WebServer.Services.ICVAuthDbContext;
using static GALLANIX.WebServer.Services.IShareDBContext;
using static GALLANIX.WebServer.Services.IVirtualizationDbContext;
using static GALLANIX.WebServer.Services.ICVTMDataContext;
using static GALLANIX.WebServer.Services.ICVTaskMgrUtilDBContext;
using static GALLANIX.WebServer.Services.ICVThirdPartyAppsDbContext;
using static GALLANIX.WebServer.Services.ICVTMTaskDbContext;
using static GALLANIX.WebServer.Services.ICVUsersDbContext;
using static GALLANIX.WebServer.Services.ICVReplicationDbContext;
using static GALLANIX.WebServer.Services.IWorkflowDbContext;
using static GALLANIX.WebServer.Services.ICVAlertDbContext;
using static GALLANIX.WebServer.Services.ICVArchiverDbContext;
using static GALLANIX.WebServer.Services.IBrowseDBContext;
using static GALLANIX.WebServer.Services.ICVClientDbContext;
using static GALLANIX.WebServer.Services.ICVCloudConnectorDbContext;
using static GALLANIX.WebServer.Services.ICommServeRESTApiDBContext;
using static GALLANIX.WebServer.Services.ICVCompanyDbContext;
using static GALLANIX.WebServer.Services.IDistributedStorageDbContext;
using static GALLANIX.WebServer.Services.IDistributedSystemDbContext;
using static GALLANIX.WebServer.Services.IFirewallDbContext;
using static GALLANIX.WebServer.Services.ICViDASqlDBContext;
using static GALLANIX.WebServer.Services.IndexingDbContext;
using static GALLANIX.WebServer.Services.IStorageProvRESTApiDBContext;

namespace GALLANIX.WebServer.Services
{
  public partial class CommservDBContext :
    DatabaseContextBase,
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
    /// Finds the plan tied to a user and returns the plan id, name, user-centric flag and error
    /// details through out parameters. All of these are filled from five output parameters after a
    /// single database call.
    /// </summary>
    public int AppGetAssociatedPlanForUser(int userId, int localeId, out int planId, out string planName, out int isUserCentric, out int errorCode, out string errorMessage)
    {
      // No CommandType is set here, so the command keeps the default text type. Its result depends
      // on how ExecuteStoredProcedure runs the command.
      SqlCommand command = new SqlCommand(cmdText: "AppGetAssociatedPlanForUser");
      // The two inputs are typed Int and are passed unchanged, so the user and locale ids are not
      // checked here.
      command.Parameters.Add(new SqlParameter(parameterName: "@userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(new SqlParameter(parameterName: "@localeId", dbType: SqlDbType.Int)
      {
        Value = (object) localeId,
        Direction = ParameterDirection.Input
      });
      // Each output parameter is kept in a local variable because its Value can only be read from
      // that object once the command has run. The seed values 0 and empty string are sent in, and
      // the procedure's output replaces them.
      SqlParameter sqlParameter1 = new SqlParameter(parameterName: "@o_PlanId", dbType: SqlDbType.Int)
      {
        Value = (object) 0,
        Direction = ParameterDirection.Output
      };
      command.Parameters.Add(value: (object) sqlParameter1);
      // An NVarChar output parameter needs a Size for ADO.NET to return data, so 1024 characters
      // is the most text the plan name can bring back.
      SqlParameter sqlParameter2 = new SqlParameter(parameterName: "@o_PlanName", dbType: SqlDbType.NVarChar, size: 1024)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.Output
      };
      command.Parameters.Add(value: (object) sqlParameter2);
      SqlParameter sqlParameter3 = new SqlParameter(parameterName: "@o_UserCentric", dbType: SqlDbType.Int, size: 1024)
      {
        Value = (object) 0,
        Direction = ParameterDirection.Output
      };
      command.Parameters.Add(value: (object) sqlParameter3);
      SqlParameter sqlParameter4 = new SqlParameter(parameterName: "@o_errorCode", dbType: SqlDbType.Int, size: 1024)
      {
        Value = (object) 0,
        Direction = ParameterDirection.Output
      };
      command.Parameters.Add(value: (object) sqlParameter4);
      // The error text uses the same 1024-character output limit as the plan name.
      SqlParameter sqlParameter5 = new SqlParameter(parameterName: "@o_errorString", dbType: SqlDbType.NVarChar, size: 1024)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.Output
      };
      command.Parameters.Add(value: (object) sqlParameter5);
      // The command must run before any output is read. Reading earlier would return only the seed
      // values.
      this.ExecuteStoredProcedure(command);
      // Output values are read only after the call has run. Each is parsed from its string form,
      // so a DBNull value becomes an empty string before conversion.
      planId = CVWebUtil.ConvertToType<int>(value: sqlParameter1.Value.ToString());
      planName = sqlParameter2.Value.ToString();
      isUserCentric = CVWebUtil.ConvertToType<int>(value: sqlParameter3.Value.ToString());
      errorCode = CVWebUtil.ConvertToType<int>(value: sqlParameter4.Value.ToString());
      errorMessage = sqlParameter5.Value.ToString();
      // The return value is the same as the errorCode out parameter, so callers can test either
      // one.
      return errorCode;
    }

    /// <summary>
    /// Links the users and user groups of one plan to the edge drive assigned to that plan by
    /// inserting rows into App_EdgeDriveAssociation in one SQL batch.
    /// </summary>
    public void UpdatePlanEdgeDriveAssociationForPlansUsers(int planId)
    {
      // Flow-level trace of which plan is being processed. It is written before the batch runs, so
      // it appears even if the batch fails.
      Logger.Write(severity: Severity.Flow, message: string.Format(format: "[{0}]: associating plan users with plan's edge drive.", arg0: (object) planId), __lM: nameof (UpdatePlanEdgeDriveAssociationForPlansUsers), __lN: 1713);
      // The whole batch runs only when the plan has a nonzero edge drive stored in APP_PlanProp;
      // with none, @edgeDriveId is 0 and nothing is inserted. Each MERGE only inserts, never
      // updates or deletes, so running this again adds only missing rows and leaves existing
      // associations as they are.
      string sql = "\r\n\r\n                DECLARE @edgeDriveId INT = ISNULL((SELECT CAST(attrVal AS INT) FROM APP_PlanProp WHERE componentNameId = @planId AND attrName = 'Assgined Edge Drive'), 0)\r\n\r\n                IF @edgeDriveId != 0 BEGIN\r\n\r\n                    MERGE   App_EdgeDriveAssociation AS TGT\r\n                    USING   (SELECT componentNameId FROM UMUsersProp WHERE attrName = 'Associated plan' AND attrVal = @planId) AS SRC\r\n                    ON      TGT.clientId = @edgeDriveId AND TGT.entityType = 13 AND TGT.entityId = SRC.componentNameId AND assocType = 0  \r\n                    WHEN    NOT MATCHED THEN \r\n                                INSERT (clientId, entityType, entityId, assocType) VALUES (@edgeDriveId, 13, SRC.componentNameId, 0);\r\n\r\n                    MERGE   App_EdgeDriveAssociation AS TGT\r\n                    USING   (SELECT CAST(attrVal AS INT) AS groupId FROM APP_PlanProp WHERE attrName = 'Associated internal user group' AND componentNameId = @planId) AS SRC\r\n                    ON      TGT.clientId = @edgeDriveId AND TGT.entityType = 15 AND TGT.entityId = SRC.groupId AND assocType = 0 AND EXISTS(SELECT 1 FROM UMGroupsProp WHERE attrName = 'Associated plan' AND attrVal = @planId)\r\n                    WHEN    NOT MATCHED THEN \r\n                                INSERT (clientId, entityType, entityId, assocType) VALUES(@edgeDriveId, 15, SRC.groupId, 0);\r\n\r\n                    MERGE   App_EdgeDriveAssociation AS TGT\r\n                    USING   (SELECT CAST(attrVal AS INT) AS groupId FROM APP_PlanProp WHERE attrName = 'Associated external user group' AND componentNameId = @planId) AS SRC\r\n                    ON      TGT.clientId = @edgeDriveId AND TGT.entityType = 62 AND TGT.entityId = SRC.groupId AND assocType = 0 AND EXISTS(SELECT 1 FROM UMGroupsProp WHERE attrName = 'Associated plan' AND attrVal = @planId)\r\n                    WHEN    NOT MATCHED THEN \r\n                            INSERT (clientId, entityType, entityId, assocType) VALUES(@edgeDriveId, 62, SRC.groupId, 0);\r\n\r\n                END";
      // The plan id is the only value that changes, and it is sent as a real parameter, so the
      // batch text is the same for every call. Users are inserted with entityType 13, internal
      // groups with 15 and external groups with 62, all with assocType 0. For example, a plan with
      // edge drive 40 and users 7 and 9 gives rows (40, 13, 7, 0) and (40, 13, 9, 0).
      this.ExecuteCommand(sql, (@"@planId", (object) planId));
    }

    /// <summary>
    /// Sets the 'Associated plan' property to planId for each given client and adds the 'Need
    /// Activation' and 'Activated Mode' properties where a client does not have them yet. All of
    /// this runs in one SQL batch built from the clients' ids.
    /// </summary>
    public void AssociateClientsWithPlan(
      ICollection<ClientEntity> clients,
      int planId)
    {
      // A null or empty collection leaves the database untouched and only logs at Info level. The
      // caller cannot tell this apart from a successful run.
      if ((clients != null ? clients.Count : 0) > 0)
      {
        // Collects the client ids into the list that is formatted into the SQL text below.
        StringBuilder builder = new StringBuilder();
        foreach (ClientEntity client in (IEnumerable<ClientEntity>) clients)
        {
          // The output is a plain comma-separated list with no trailing comma, for example clients
          // 5, 9 and 12 give "5,9,12".
          builder.Append(builder.Length > 0 ? "," : string.Empty);
          // Only the integer clientId is appended, so the list holds just digits and commas.
          builder.Append(value: (object) client.clientId);
        }
        string qqListIds = builder.ToString();
        // Flow trace with the plan id and the number of clients being associated.
        Logger.Write(severity: Severity.Flow, message: string.Format(format: "[{0}]: associating {1} clients with plan {2}.", arg0: (object) planId, arg1: (object) clients.Count, arg2: (object) planId), __lM: nameof (AssociateClientsWithPlan), __lN: 1764);
        // The id list is formatted into the SQL text five times: once in the IN clause and four
        // times as the string argument to dbo.SplitIDString. All five must stay the same list, or
        // the UPDATE and the inserts would touch different clients.
        string sql = string.Format(format: "DECLARE @currentTime INT = dbo.GetUnixTime(GETUTCDATE())\r\n                                      \r\n                                      UPDATE APP_ClientProp SET modified = @currentTime WHERE attrName = 'Associated plan' AND componentNameId IN ({0})\r\n                                     \r\n                                      INSERT INTO APP_ClientProp (componentNameId, attrName, attrType, attrVal, created, modified, ccpId)     \r\n                                          SELECT _ID, 'Associated plan', 7, '{1}', @currentTime, 0, 0 FROM dbo.SplitIDString('{2}');\r\n                                     \r\n                                      MERGE   APP_ClientProp AS TGT\r\n                                      USING   (SELECT _ID FROM  dbo.SplitIDString('{3}')) AS SRC\r\n                                      ON      TGT.componentNameId = _ID AND attrName = 'Need Activation' AND attrType = 10 AND modified = 0\r\n                                      WHEN    NOT MATCHED THEN \r\n                                                  INSERT (componentNameId, attrName, attrType, attrVal, created, modified, ccpId) VALUES (_ID, 'Need Activation', 10, '0', @currentTime, 0, 0);\r\n                                     \r\n                                      MERGE   APP_ClientProp AS TGT\r\n                                      USING   (SELECT _ID FROM  dbo.SplitIDString('{4}')) AS SRC\r\n                                      ON      TGT.componentNameId = _ID AND attrName = 'Activated Mode' AND attrType = 10 AND modified = 0\r\n                                      WHEN    NOT MATCHED THEN \r\n                                                  INSERT (componentNameId, attrName, attrType, attrVal, created, modified, ccpId) VALUES (_ID, 'Activated Mode', 10, '1', @currentTime, 0, 0);", (object) qqListIds, (object) planId, (object) qqListIds, (object) qqListIds, (object) qqListIds);
        // Order inside the batch matters. The UPDATE first sets modified to the current time on
        // each client's existing 'Associated plan' rows, so only the row inserted next keeps
        // modified = 0. If the insert ran first, the new row would be stamped too. The two MERGEs
        // then add 'Need Activation' = '0' and 'Activated Mode' = '1' only for clients that have
        // no such row with modified = 0, so running the batch again does not duplicate them.
        this.ExecuteCommand(sql);
      }
      else
        Logger.Write(severity: Severity.Info, message: string.Format(format: "[{0}]: clients to plan association skipped : no clients to be associated with plan found.", arg0: (object) planId), __lM: nameof (AssociateClientsWithPlan), __lN: 1789);
    }

    /// <summary>
    /// Returns the distinct data or log storage policy ids behind the backup sets of the given
    /// subclient policies. The result is empty when no usable backup set id is present.
    /// </summary>
    public ICollection<int> GetAssociatedStoragePolicyIds(
      ICollection<AppMsg.SubClientPolicy> subclients,
      bool primary)
    {
      // The result list is created up front, so callers always get a list, never null, including
      // when the input is null or empty.
      List<int> intList = new List<int>();
      if ((subclients != null ? subclients.Count : 0) > 0)
      {
        StringBuilder builder = new StringBuilder();
        foreach (AppMsg.SubClientPolicy subclient in (IEnumerable<AppMsg.SubClientPolicy>) subclients)
        {
          // The null-conditional chain yields null when the policy or its backup set entity is
          // missing, and GetValueOrDefault then turns that into 0.
          int? backupSetId = subclient.subClientPolicy?.backupSetEntity?.backupsetId;
          // Subclient policies with no backup set, or a backup set id of 0 or less, are skipped.
          // If none are left, the query is not run and the result is an empty list.
          if (backupSetId.GetValueOrDefault() > 0)
          {
            // Ids are joined without quotes, for example backup sets 3 and 5 give "3,5" for the IN
            // clause.
            builder.Append(builder.Length > 0 ? "," : string.Empty);
            builder.Append(value: subclient.subClientPolicy.backupSetEntity.backupsetId);
          }
        }
        if (builder.Length > 0)
        {
          // The primary flag picks the column: true reads the data storage policy (dataArchGrpID)
          // and false reads the log one (logArchGrpID). Only appType 1030 rows with bit 8 set in
          // subclientStatus count. DISTINCT makes several backup sets that share a policy yield a
          // single id.
          string sql = "SELECT  DISTINCT CAST(APP." + (primary ? "dataArchGrpID" : "logArchGrpID") + " AS INT)\r\n                                          FROM    APP_BackupSetName BS WITH(NOLOCK) INNER JOIN APP_Application APP WITH(NOLOCK) ON BS.id = APP.backupSet\r\n                                          WHERE   BS.id IN (" + builder.ToString() + ") AND APP.appTypeId = 1030 AND (APP.subclientStatus & 8) != 0";
          // Runs the query as a plain select with the id list as part of the SQL text.
          DataTable dataTable = this.ExecuteSelect(sql);
          // The row count falls back to 0 if Rows is null. Each first-column value is unboxed
          // straight to int, so the column must hold a non-null integer for every row.
          for (int index = 0; index < (dataTable.Rows?.Count ?? 0); ++index)
            intList.Add(item: (int) dataTable.Rows[index][0]);
        }
      }
      // Returned as ICollection<int>. Callers can add to it because the underlying object is a
      // List<int>.
      return (ICollection<int>) intList;
    }

    /// <summary>
    /// Returns the owners (users, user groups and external groups) of the clients whose subclients
    /// are associated with the given subclient policies, as (EntityType, id) pairs with duplicates
    /// removed.
    /// </summary>
    public ICollection<ValueTuple<EntityType, int>> GetOwnersByEntity(
      ICollection<AppMsg.SubClientPolicy> subclients)
    {
      // The result is never null, and it stays empty when the input is null, empty, or has no
      // positive backup set ids.
      List<ValueTuple<EntityType, int>> valueTupleList = new List<ValueTuple<EntityType, int>>();
      if ((subclients != null ? subclients.Count : 0) > 0)
      {
        StringBuilder builder = new StringBuilder();
        foreach (AppMsg.SubClientPolicy subclient in (IEnumerable<AppMsg.SubClientPolicy>) subclients)
        {
          // Uses the same backup set filter as GetAssociatedStoragePolicyIds: only ids greater
          // than 0 are added to the list.
          int? backupSetId = subclient.subClientPolicy?.backupSetEntity?.backupsetId;
          if (backupSetId.GetValueOrDefault() > 0)
          {
            builder.Append(builder.Length > 0 ? "," : string.Empty);
            // The ids are quoted because the subquery compares backupSet against this list. SQL
            // Server converts each quoted literal, so for example '7','11' matches integer ids 7
            // and 11.
            builder.Append(value: "'");
            builder.Append(value: subclient.subClientPolicy.backupSetEntity.backupsetId);
            builder.Append(value: "'");
          }
        }
        if (builder.Length > 0)
        {
          // The inner query walks from policy backup sets to the subclients whose current
          // 'associated subclient policy' points at them, then to their clients. It keeps clients
          // with status bit 4096 set and specialClientFlags 0, and collects those clients' owners
          // into @t.
          string sql = "\r\n                        DECLARE @t AS TABLE(userId INT, userGroupId INT, externalGroupId INT)\r\n                        INSERT INTO @t\r\n                        SELECT userId, userGroupId, externalGroupId FROM dbo.sec_getClientOwners(0) WHERE clientId IN \r\n                        (\r\n                        SELECT\tCL.id\r\n                        FROM\tAPP_Client CL WITH(NOLOCK) INNER JOIN APP_Application SC WITH(NOLOCK) ON CL.id = SC.clientId\t\t \r\n                        WHERE\tCL.status & 4096 > 0 AND CL.specialClientFlags = 0 AND SC.id IN (\r\n                                    SELECT  SCP.componentNameId \r\n                                    FROM    APP_Application SC2 WITH(NOLOCK)\r\n                                            INNER JOIN APP_SubClientProp SCP WITH(NOLOCK) ON SC2.id = SCP.componentNameId AND SCP.attrName = 'associated subclient policy' AND SCP.modified = 0 and SCP.attrVal IN\r\n                                            (\r\n\t\t\t\t\t\t                        SELECT CAST(id AS VARCHAR) FROM APP_Application WHERE appTypeId = 1030 AND backupSet IN (" + builder.ToString() + ")\r\n                                            )\r\n\t\t                        )\r\n                        )\r\n\r\n                        SELECT DISTINCT 13 [EntityType], CO.userId\t\t\t[EntityId]                    \r\n                        FROM  @t CO WHERE EXISTS (SELECT 1 FROM UMUsers WHERE id =  CO.userId) \r\n                        UNION \r\n                        SELECT DISTINCT 15 [EntityType], CO.userGroupId\t    [EntityId]\r\n                        FROM  @t CO WHERE EXISTS (SELECT 1 FROM UMGroups WHERE id =  CO.userGroupId)                       \r\n                        UNION \r\n                        SELECT DISTINCT 62 [EntityType], CO.externalGroupId [EntityId]\r\n                        FROM  @t CO WHERE EXISTS (SELECT 1 FROM UMGroups WHERE id =  CO.externalGroupId)";
          // The batch fills a table variable and then selects from it. That is why a single
          // ExecuteSelect returns only the final UNION result.
          DataTable dataTable = this.ExecuteSelect(sql);
          // Column 0 is the type code chosen in the SQL (13 for user ids, 15 for user group ids,
          // 62 for external group ids), cast to EntityType. Column 1 is the id. For example, a
          // client owned by user 4 and user group 20 yields (13, 4) and (15, 20). Ids with no
          // matching UMUsers or UMGroups row are left out by the EXISTS checks, and UNION removes
          // repeated pairs.
          for (int index = 0; index < (dataTable.Rows?.Count ?? 0); ++index)
            valueTupleList.Add(item: new ValueTuple<EntityType, int>((EntityType) dataTable.Rows[index][0], (int) dataTable.Rows[index][1]));
        }
      }
      // Returned as ICollection, backed by a List, in the order the rows came back.
      return (ICollection<ValueTuple<EntityType, int>>) valueTupleList;
    }

    /// <summary>
    /// Returns the clients owned by any of the given users or groups. The owner pairs are in the
    /// form GetOwnersByEntity produces, and the query filters clients on status bits and
    /// specialClientFlags.
    /// </summary>
    public ICollection<ClientEntity> GetClientsForOwners(
      ICollection<ValueTuple<EntityType, int>> owners)
    {
      // The result list stays empty when no client matches, and the query runs even when owners is
      // empty.
      List<ClientEntity> clientEntityList = new List<ClientEntity>();
      StringBuilder builder1 = new StringBuilder();
      // Both lists start with a dummy "0" so the IN (...) clauses are never empty, even when
      // owners holds no users or no groups. For example a user 4 and a group 20 give user list
      // "0,4" and group list "0,20".
      builder1.Append(value: "0");
      // Separate list for group ids. Its rows are matched with isUser = 0 in UMOwners.
      StringBuilder builder2 = new StringBuilder();
      builder2.Append(value: "0");
      // owners must not be null, because unlike the other methods this one has no null check.
      foreach (ValueTuple<EntityType, int> owner in (IEnumerable<ValueTuple<EntityType, int>>) owners)
      {
        // Anything other than a user (13) is treated as a group, so types 15 and 62 both go to the
        // isUser = 0 list.
        if ((int) owner.Item1 == 13)
          builder1.AppendFormat(format: ",{0}", arg0: (object) owner.Item2);
        else
          builder2.AppendFormat(format: ",{0}", arg0: (object) owner.Item2);
      }
      // This returns clients where bit 4096 is set, bit 2 is clear and specialClientFlags is 0,
      // and that are owned (entityType 3 in UMOwners) by one of the listed users or groups.
      string sql = "SELECT    id AS ClientId, name AS ClientName, displayName AS DisplayName, net_hostName as HostName, [GUID] AS [GUID]\r\n                                  FROM      APP_Client CL WITH(NOLOCK)\r\n                                  WHERE     CL.status & 4096 != 0     \r\n\t\t                                AND CL.status & 2 = 0     \r\n\t\t                                AND CL.specialClientFlags = 0\r\n\t\t                                AND id IN(SELECT entityId \r\n\t\t\t                                      FROM      UMOwners O WITH(NOLOCK) \r\n\t\t\t\t                                  WHERE       entityType = 3 \r\n                                                        AND (((userOrGroupId IN (" + builder1.ToString() + ")) AND (isUser = 1))\r\n                                                            OR \r\n                                                            ((userOrGroupId  IN (" + builder2.ToString() + @")) AND (isUser = 0))))";
      // Both id lists are built only from integers, so the IN clauses contain just digits and
      // commas.
      DataTable dataTable = this.ExecuteSelect(sql);
      // Columns are read by position, so the order here must match the SELECT list: id, name,
      // displayName, net_hostName, GUID. The three name columns are cast directly to string, so a
      // NULL in any of them would fail the cast. GUID uses ToString, so a NULL there becomes an
      // empty string.
      for (int index = 0; index < (dataTable.Rows?.Count ?? 0); ++index)
        clientEntityList.Add(item: new ClientEntity()
        {
          clientId = (int) dataTable.Rows[index][0],
          clientName = (string) dataTable.Rows[index][1],
          displayName = (string) dataTable.Rows[index][2],
          hostName = (string) dataTable.Rows[index][3],
          GUID = dataTable.Rows[index][4].ToString()
        });
      // Returned as ICollection, backed by a List of new ClientEntity objects.
      return (ICollection<ClientEntity>) clientEntityList;
    }

    /// <summary>
    /// Creates a plan through the AppPlanCreateV2 procedure. The whole create request is sent as
    /// XML, and the response is built by ExecuteScalar from the command.
    /// </summary>
    public ApiMsg.CreatePlanResp AppPlanCreate(
      int userId,
      int localeId,
      int ownerId,
      ApiMsg.PlanClass planClass,
      ApiMsg.CreatePlanReq request)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanCreateV2")
      {
        CommandType = CommandType.StoredProcedure
      };
      // These parameters use the value constructor, so their SQL type is inferred from the boxed
      // int and no type is set explicitly.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", value: (object) userId));
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_localeId", value: (object) localeId));
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_ownerId", value: (object) ownerId));
      // The plan class enum goes to the procedure as its underlying integer value.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_classId", value: (object) (int) planClass));
      // The request object is serialized by XMLEncoder. The parameter is InputOutput, so the same
      // parameter carries the procedure's XML reply back.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@x_xmlData", dbType: SqlDbType.Xml)
      {
        Value = (object) XMLEncoder.encode((object) request),
        Direction = ParameterDirection.InputOutput
      });
      // The stored procedure's return value is bound here, but the method returns only what
      // ExecuteScalar builds from the command.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@rv_planId", dbType: SqlDbType.Int)
      {
        Direction = ParameterDirection.ReturnValue
      });
      // The result type is CreatePlanResp. How a failed or empty reply is represented depends on
      // ExecuteScalar.
      return this.ExecuteScalar<ApiMsg.CreatePlanResp>(command);
    }

    /// <summary>
    /// Updates an existing plan through AppPlanUpdateV2 using the XML-encoded update request, and
    /// returns the list of per-component errors built from the procedure's reply.
    /// </summary>
    public ApiMsg.PlanComponentErrorList AppPlanUpdate(
      int userId,
      int localeId,
      ApiMsg.UpdatePlanReq request)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanUpdateV2")
      {
        CommandType = CommandType.StoredProcedure
      };
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_localeId", dbType: SqlDbType.Int)
      {
        Value = (object) localeId,
        Direction = ParameterDirection.Input
      });
      // Same request-in, reply-out XML parameter pattern as AppPlanCreate.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@x_xmlData", dbType: SqlDbType.Xml)
      {
        Value = (object) XMLEncoder.encode((object) request),
        Direction = ParameterDirection.InputOutput
      });
      // The integer return code is bound but not read in this method. Only the XML reply becomes
      // the result.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@rv", dbType: SqlDbType.Int)
      {
        Direction = ParameterDirection.ReturnValue
      });
      // The reply is deserialized as PlanComponentErrorList rather than a generic response.
      return this.ExecuteScalar<ApiMsg.PlanComponentErrorList>(command);
    }

    /// <summary>
    /// Runs the AppPlanPrepareCSForACApp procedure for one plan and subtype, and returns the
    /// component error list built from its XML output. No request body is sent.
    /// </summary>
    public ApiMsg.PlanComponentErrorList AppPlanPrepareCSForACApp(
      int userId,
      int localeId,
      int planId,
      int planSubType)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanPrepareCSForACApp")
      {
        CommandType = CommandType.StoredProcedure
      };
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_localeId", dbType: SqlDbType.Int)
      {
        Value = (object) localeId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planId", dbType: SqlDbType.Int)
      {
        Value = (object) planId,
        Direction = ParameterDirection.Input
      });
      // The plan subtype is passed as a plain int, with no enum conversion at this layer.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planSubType", dbType: SqlDbType.Int)
      {
        Value = (object) planSubType,
        Direction = ParameterDirection.Input
      });
      // The XML parameter starts empty and is InputOutput only so the procedure has somewhere to
      // write its reply.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@x_xmlData", dbType: SqlDbType.Xml)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.InputOutput
      });
      // The result is built by ExecuteScalar from the command's XML output.
      return this.ExecuteScalar<ApiMsg.PlanComponentErrorList>(command);
    }

    /// <summary>
    /// Decides which user counts as the creator of a plan's entities. The user is returned through
    /// the out parameter. The method returns 1 when admin is true and 0 otherwise. The root flag
    /// only changes the wording of the error log.
    /// </summary>
    public int AppPlanGetPlanEntitiesCreator(
      int planId,
      out UserEntity user,
      int userId,
      bool root = true,
      bool admin = false)
    {
      // The out parameter is cleared first, so on the non-admin path it stays null unless a plan
      // is found.
      user = (UserEntity) null;
      int num = 0;
      // The admin id starts at 1 and is then overwritten through getAdminUserId, so 1 is used only
      // if that call leaves it unchanged.
      int adminUserId = 1;
      // adminUserId is resolved on both paths, and the non-admin path uses it only in its error
      // log text.
      getAdminUserId(adminUserId: ref adminUserId);
      // Non-admin path: the creator is the plan owner from the base plan details (mode 0). The
      // return value stays 0 on this path, whether or not an owner was found.
      if (!admin)
      {
        // Base plan details are read with the caller's userId and mode 0. Only the owner field of
        // the reply is used.
        SqlCommand command = new SqlCommand(cmdText: "AppPlanGetBasePlanDetailsV2")
        {
          CommandType = CommandType.StoredProcedure
        };
        command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planId", dbType: SqlDbType.Int)
        {
          Value = (object) planId,
          Direction = ParameterDirection.Input
        });
        command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
        {
          Value = (object) userId,
          Direction = ParameterDirection.Input
        });
        command.Parameters.Add(value: new SqlParameter(parameterName: "@i_mode", dbType: SqlDbType.Int)
        {
          Value = (object) 0,
          Direction = ParameterDirection.Input
        });
        // Empty XML seed. The plan details come back through this InputOutput parameter.
        command.Parameters.Add(value: new SqlParameter(parameterName: "@x_xmlData", dbType: SqlDbType.Xml)
        {
          Value = (object) string.Empty,
          Direction = ParameterDirection.InputOutput
        });
        // The reply may be null or only partly filled, which is why each step below is
        // null-conditional.
        ApiMsg.GetPlanDetailsResp planDetailsResp = this.ExecuteScalar<ApiMsg.GetPlanDetailsResp>(command);
        int? basePlanId = planDetailsResp?.plan?.summary?.plan?.planId;
        // The plan is treated as found only when it has a positive planId. Otherwise user stays
        // null and the error is logged with the response attached.
        if (basePlanId.GetValueOrDefault() > 0)
        {
          // Takes the owner straight from the plan summary, with no check on its userId.
          user = planDetailsResp?.plan?.summary?.planOwner;
          // If the plan exists but has no owner, the requesting user is used in its place, with an
          // empty name.
          if ((object) user == null)
          {
            user = new UserEntity();
            user.userId = userId;
            user.userName = string.Empty;
          }
        }
        else
          Logger.Write(severity: Severity.Error, message: string.Format(format: "error determining {0} plan owner for plan {1} as {2}", arg0: (object) (root ? "root" : "base"), arg1: (object) planId, arg2: (object) adminUserId), conditionalData: (ProcessingInfoBase) planDetailsResp, __lM: nameof (AppPlanGetPlanEntitiesCreator), __lN: 2049);
      }
      else
      {
        // Admin path: the database is not queried, the admin user becomes the creator, and the
        // method returns 1 so callers can tell which path was taken.
        user = new UserEntity()
        {
          userId = adminUserId,
          userName = string.Empty
        };
        num = 1;
      }
      return num;
    }

    /// <summary>
    /// Fetches a plan summary list from AppPlanGetSummaryListV2. It can be filtered by type,
    /// subtype, ownership, completeness, deletion state, a target user, group or company, and an
    /// optional set of plan ids.
    /// </summary>
    public ApiMsg.GetPlanSummaryResp AppPlanGetSummaryListV2(
      ApiMsg.PlanType type,
      ApiMsg.PlanSubtype subtype,
      int userId,
      bool ownedPlans,
      bool includeComplete,
      bool includeIncomplete,
      bool includeDeleted,
      int forUser,
      int forGroup,
      int forCompany,
      int localeId,
      System.Collections.Generic.List<int> planIds = null)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanGetSummaryListV2")
      {
        CommandType = CommandType.StoredProcedure
      };
      // Enum filters are sent as their integer values.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planType", dbType: SqlDbType.Int)
      {
        Value = (object) (int) type,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planSubtype", dbType: SqlDbType.Int)
      {
        Value = (object) (int) subtype,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      // Boolean filters become 1 or 0 integers, for example ownedPlans true sends @i_owner = 1.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_owner", dbType: SqlDbType.Int)
      {
        Value = (object) (ownedPlans ? 1 : 0),
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_includeComplete", dbType: SqlDbType.Int)
      {
        Value = (object) (includeComplete ? 1 : 0),
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_includeIncomplete", dbType: SqlDbType.Int)
      {
        Value = (object) (includeIncomplete ? 1 : 0),
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_includeDeleted", dbType: SqlDbType.Int)
      {
        Value = (object) (includeDeleted ? 1 : 0),
        Direction = ParameterDirection.Input
      });
      // The user, group and company filters are sent unchanged. What a given value such as 0 means
      // is decided by the procedure.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_forUser", dbType: SqlDbType.Int)
      {
        Value = (object) forUser,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_forGroup", dbType: SqlDbType.Int)
      {
        Value = (object) forGroup,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_forCompany", dbType: SqlDbType.Int)
      {
        Value = (object) forCompany,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_localeId", dbType: SqlDbType.Int)
      {
        Value = (object) localeId,
        Direction = ParameterDirection.Input
      });
      // A null or empty planIds list is sent as an empty string, not NULL. Otherwise the ids are
      // sent comma-separated, for example [3, 8] becomes "3,8".
      string planIdsCollection = "";
      if ((planIds?.Count ?? 0) > 0)
        planIdsCollection = string.Join<int>(separator: ",", values: (IEnumerable<int>) planIds);
      // No size is set, so ADO.NET takes it from the string that is sent.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planIds", dbType: SqlDbType.NVarChar)
      {
        Value = (object) planIdsCollection,
        Direction = ParameterDirection.Input
      });
      // The summary comes back as XML through this parameter, and ExecuteScalar builds the
      // GetPlanSummaryResp from it.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@o_xmlText", dbType: SqlDbType.Xml)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.InputOutput
      });
      return this.ExecuteScalar<ApiMsg.GetPlanSummaryResp>(command);
    }

    /// <summary>
    /// Reads what a plan is associated with through AppPlanGetAssociationsV2 and returns the typed
    /// PlanAssociations built from its XML output.
    /// </summary>
    public ApiMsg.PlanAssociations AppPlanGetAssociations(int planId, int userId, int localeId)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanGetAssociationsV2")
      {
        CommandType = CommandType.StoredProcedure
      };
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planId", dbType: SqlDbType.Int)
      {
        Value = (object) planId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_localeId", dbType: SqlDbType.Int)
      {
        Value = (object) localeId,
        Direction = ParameterDirection.Input
      });
      // The empty XML seed is replaced by the procedure's reply.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@x_xmlData", dbType: SqlDbType.Xml)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.InputOutput
      });
      return this.ExecuteScalar<ApiMsg.PlanAssociations>(command);
    }

    /// <summary>
    /// Fetches the subclients associated with a plan. Unlike the other wrappers, it runs the
    /// procedure through ExecuteStoredProcedure and turns the XML output into an object itself,
    /// returning the base ProcessingInfoBase type.
    /// </summary>
    public ProcessingInfoBase AppPlanGetSubclientsAssociated(
      int planId,
      ApiMsg.PlanSubtype subtype,
      int userId,
      int localeId)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanGetSubclientsAssociated")
      {
        CommandType = CommandType.StoredProcedure
      };
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planId", dbType: SqlDbType.Int)
      {
        Value = (object) planId,
        Direction = ParameterDirection.Input
      });
      // The subtype is passed in the parameter named @i_planType.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planType", dbType: SqlDbType.Int)
      {
        Value = (object) (int) subtype,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      // Add returns the parameter it was given, and it is kept so its Value can be read after
      // execution.
      SqlParameter sqlParameter = command.Parameters.Add(value: new SqlParameter(parameterName: "@o_xmlSubclients", dbType: SqlDbType.Xml)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.InputOutput
      });
      // Output is available only after this call, so the conversion below must come after it.
      this.ExecuteStoredProcedure(command);
      // Receives the concrete type found by the converter. It is not used further. The XML helper
      // is resolved from Provider on every call.
      Type objType;
      // throwError is true, so XML that cannot be converted throws instead of returning null.
      return this.Provider.GetService<IXMLMessageHelperService>().ConvertToObject(xml: sqlParameter.Value.ToString(), type: out objType, throwOnError: true, __lM: nameof (AppPlanGetSubclientsAssociated), __lN: 2199);
    }

    /// <summary>
    /// Sends retention settings for a plan to AppPlanUpdateRetentionsV2 as XML name-value maps, and
    /// returns the generic response built from the procedure's result XML.
    /// </summary>
    public ApiMsg.GenericResp AppPlanUpdateRetentions(
      int planId,
      AppMsg.NameValueMaps input,
      int userId,
      int localeId)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanUpdateRetentionsV2")
      {
        CommandType = CommandType.StoredProcedure
      };
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planId", dbType: SqlDbType.Int)
      {
        Value = (object) planId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      // Unlike the create and update calls, the input XML is Input only. The reply uses the
      // separate @o_xmlResult parameter.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_xmlInput", dbType: SqlDbType.Xml)
      {
        Value = (object) XMLEncoder.encode((object) input),
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@o_xmlResult", dbType: SqlDbType.Xml)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.InputOutput
      });
      // The generic response is built by ExecuteScalar from the result XML.
      return this.ExecuteScalar<ApiMsg.GenericResp>(command);
    }

    /// <summary>
    /// Asks AppPlanScheduleEntityDeleteV2 to schedule deletion of one kind of plan entity, and
    /// returns the generic response from the procedure's XML output.
    /// </summary>
    public ApiMsg.GenericResp AppPlanScheduleEntityDelete(
      int planId,
      ApiMsg.PlanEntities entity,
      int userId,
      int localeId)
    {
      SqlCommand command = new SqlCommand(cmdText: "AppPlanScheduleEntityDeleteV2")
      {
        CommandType = CommandType.StoredProcedure
      };
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_planId", dbType: SqlDbType.Int)
      {
        Value = (object) planId,
        Direction = ParameterDirection.Input
      });
      // The PlanEntities enum value is sent as its integer in @i_entityId.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_entityId", dbType: SqlDbType.Int)
      {
        Value = (object) (int) entity,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_userId", dbType: SqlDbType.Int)
      {
        Value = (object) userId,
        Direction = ParameterDirection.Input
      });
      command.Parameters.Add(value: new SqlParameter(parameterName: "@i_localeId", dbType: SqlDbType.Int)
      {
        Value = (object) localeId,
        Direction = ParameterDirection.Input
      });
      // The reply XML arrives in @o_xmlText, seeded empty.
      command.Parameters.Add(value: new SqlParameter(parameterName: "@o_xmlText", dbType: SqlDbType.Xml)
      {
        Value = (object) string.Empty,
        Direction = ParameterDirection.InputOutput
      });
      // The result is built by ExecuteScalar as a GenericResp.
      return this.ExecuteScalar<ApiMsg.GenericResp>(command);
    }
  }
}
