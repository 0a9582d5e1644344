/*
 * Declares the database-agent queries for SQL jobs, database instances, clones, cloud database
 * clients, restore options and subclient associations. Most lookups take the whole request as a
 * string, while GetDBInstanceVersions takes a typed request plus a user id and returns object, so
 * its callers must cast the result.
 */
using ApiMsg;
using AppMsg;
using CVGuiMsg;
using IdaMsg;

namespace GALLANIX.WebServer.Services
{
    public interface ICViDASqlDBContext
    {
        SqlJobInfo GetSqlJobInfo(int userId, int clientId, int instanceId, string databaseName);
        SqlJobInfo GetSqlToTimeFromPIT(int userId, int clientId, int instanceId, string databaseName, int pointInTimeVal);
        GetDBInstancesResponse GetDBInstanceList(string xmlReq);
        GetDatabasesResponse GetDatabaseList(string xmlReq);
        GetClonesResponse GetDatabaseClonesList(string xmlReq);
        CloudAppsClientsResponse GetCloudDBPseudoClientList(string xmlReq);
        GetCloudServiceOptionsListResp GetCloudDBRestoreOptions(string xmlReq);
        ArchViewCloudSnapRegionsResp GetCloudBackupRegions(string xmlReq);
        object GetDBInstanceVersions(GetDBInstanceVersionsReq xmlReq, int userId);
        GetSQLDatabaseConfigurationResponse GetAssociatedSubclientsForDBs(string _sBackupReq);
        int GetSQLDatabaseNameId(string _sDatabaseName);
    }
	
}
