/*
 * Defines record types that carry job, sync, sharing, discovery and instance data through the web
 * server's services. Types implementing IDataRowInitializable fill themselves from a
 * System.Data.DataRow in Initialize. Initialize looks up each column by name and falls back to 0,
 * null or, in one case, an empty string when the table lacks that column, so one class can be
 * loaded from queries that select different column sets. The other types are plain holders whose
 * properties callers set directly; those with explicit backing fields start numbers at 0 and
 * strings at null. No type here holds static or shared state or needs its members called in a set
 * order.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.Common;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Flat set of integer ids and flags describing one entity plus an optional workflow option
    /// string, loaded from a DataRow by Initialize.
    /// </summary>
    public class TM_AdminEntity : IDataRowInitializable
    {
        public int policyId { get; set; }
        public int copyId { get; set; }
        public int srmReportSet { get; set; }
        public int srmReportType { get; set; }
        public int trackingPolicyId { get; set; }
        public int mediaAgentId { get; set; }
        public int agentLessPolicyId { get; set; }
        public int workFlowId { get; set; }
        public int sidbStoreId { get; set; }
        public int libraryId { get; set; }
        public int logMonitoringPolicyId { get; set; }
        public int entityId { get; set; }
        public int entityType { get; set; }
        public int dataSourceId { get; set; }
        public int clientGroupId { get; set; }
        public int clientId { get; set; }
        public int appTypeId { get; set; }
        public int instanceId { get; set; }
        public int backupsetId { get; set; }
        public int appId { get; set; }
        public int exclude { get; set; }
        public string workflowOption { get; set; }

        /// <summary>
        /// Each int property takes the column of the same name when the row's table has it, else 0.
        /// The unboxing cast (System.Int32) succeeds only if the stored value is a boxed Int32; a
        /// DBNull or a value of another integer type such as Int64 raises InvalidCastException.
        /// Only the string column is checked for DBNull. Example: a table holding just policyId=5
        /// and copyId=2 yields policyId 5, copyId 2 and 0 for every other int.
        /// </summary>
        public void Initialize(DataRow dr)
        {
            // Checking Columns.Contains before indexing matters because the DataRow indexer throws
            // ArgumentException for a column name the table does not have.
            policyId = dr.Table.Columns.Contains("policyId") ? 
                (System.Int32)dr["policyId"] : (int)0;
            copyId = dr.Table.Columns.Contains("copyId") ? 
                (System.Int32)dr["copyId"] : (int)0;
            srmReportSet = dr.Table.Columns.Contains("srmReportSet") ? 
                (System.Int32)dr["srmReportSet"] : (int)0;
            srmReportType = dr.Table.Columns.Contains("srmReportType") ? 
                (System.Int32)dr["srmReportType"] : (int)0;
            trackingPolicyId = dr.Table.Columns.Contains("trackingPolicyId") ? 
                (System.Int32)dr["trackingPolicyId"] : (int)0;
            mediaAgentId = dr.Table.Columns.Contains("mediaAgentId") ? 
                (System.Int32)dr["mediaAgentId"] : (int)0;
            agentLessPolicyId = dr.Table.Columns.Contains("agentLessPolicyId") ? 
                (System.Int32)dr["agentLessPolicyId"] : (int)0;
            workFlowId = dr.Table.Columns.Contains("workFlowId") ? 
                (System.Int32)dr["workFlowId"] : (int)0;
            sidbStoreId = dr.Table.Columns.Contains("sidbStoreId") ? 
                (System.Int32)dr["sidbStoreId"] : (int)0;
            libraryId = dr.Table.Columns.Contains("libraryId") ? 
                (System.Int32)dr["libraryId"] : (int)0;
            logMonitoringPolicyId = dr.Table.Columns.Contains("logMonitoringPolicyId") ? 
                (System.Int32)dr["logMonitoringPolicyId"] : (int)0;
            entityId = dr.Table.Columns.Contains("entityId") ? 
                (System.Int32)dr["entityId"] : (int)0;
            entityType = dr.Table.Columns.Contains("entityType") ? 
                (System.Int32)dr["entityType"] : (int)0;
            dataSourceId = dr.Table.Columns.Contains("dataSourceId") ? 
                (System.Int32)dr["dataSourceId"] : (int)0;
            clientGroupId = dr.Table.Columns.Contains("clientGroupId") ? 
                (System.Int32)dr["clientGroupId"] : (int)0;
            clientId = dr.Table.Columns.Contains("clientId") ? 
                (System.Int32)dr["clientId"] : (int)0;
            appTypeId = dr.Table.Columns.Contains("appTypeId") ? 
                (System.Int32)dr["appTypeId"] : (int)0;
            instanceId = dr.Table.Columns.Contains("instanceId") ? 
                (System.Int32)dr["instanceId"] : (int)0;
            backupsetId = dr.Table.Columns.Contains("backupsetId") ? 
                (System.Int32)dr["backupsetId"] : (int)0;
            appId = dr.Table.Columns.Contains("appId") ?
               (System.Int32)dr["appId"] : (int)0;
            exclude = dr.Table.Columns.Contains("exclude") ?
              (System.Int32)dr["exclude"] : (int)0;
            // workflowOption is read from the syncJobFlags column, not from a column of its own
            // name, and that column must hold a string; a missing column or DBNull gives null.
            // SyncJobReqInfo reads the same column name as an Int32, so each query must supply the
            // type its target class expects.
            workflowOption = dr.Table.Columns.Contains("syncJobFlags") && dr["syncJobFlags"] != DBNull.Value ? (System.String)dr["syncJobFlags"] : null;
        }

    }

    /// <summary>
    /// One option record with an id, a numeric type and a text value, loaded from OptionId,
    /// OptionType and OptionValue columns.
    /// </summary>
    public class EDiscoveryJobOption : IDataRowInitializable
    {
        public long optionId { get; set; }
        public int type { get; set; }
        public string value { get; set; }

        public void Initialize(System.Data.DataRow dr)
        {
            // OptionId is unboxed as Int32 and then widened to long, so the column must hold an
            // Int32 even though the property is 64-bit; ids beyond the Int32 range cannot arrive
            // through this path.
            optionId = dr.Table.Columns.Contains("OptionId") ?
                (System.Int32)dr["OptionId"] : (int)0;
            type = dr.Table.Columns.Contains("OptionType") ? 
                (System.Int32)dr["OptionType"] : (int)0;
            // Unlike the other string readers in this file, a missing column or DBNull gives an
            // empty string rather than null, so callers can use value without a null check.
            value = dr.Table.Columns.Contains("OptionValue") && dr["OptionValue"] != DBNull.Value ?
                (String)dr["OptionValue"] : "";
        }
    }

    /// <summary>
    /// Result holder pairing an error code, 0 until set, with an error text that stays null until
    /// set.
    /// </summary>
    public class VMP_ValidateVmJobResult
    {
        private int _errorCode = 0;
        private string _errorString;
        public VMP_ValidateVmJobResult() { }
        public int errorCode
        {
            get
            {
                return _errorCode;
            }
            set
            {
                // The setter writes only when the value differs; no change notification is
                // attached, so the end state matches a plain assignment.
                if (_errorCode != value)
                {
                    _errorCode = value;
                }
            }
        }
        public string errorString
        {
            get
            {
                return _errorString;
            }
            set
            {
                if (_errorString != value)
                {
                    _errorString = value;
                }
            }
        }
    }

    /// <summary>
    /// Request record for a sync job: source client, application, instance, backup set and
    /// subclient, the items, the time window, the destination and the config option strings.
    /// </summary>
    public class SyncJobReqInfo : IDataRowInitializable
    {
        public int srcClientId { get; set; }
        public int srcApplicationId { get; set; }
        public int srcInstanceId { get; set; }
        public int srcBackupSetId { get; set; }
        public int srcSubClientId { get; set; }
        public string srcItems { get; set; }
        public int useMapFile { get; set; }
        public int ownerId { get; set; }
        public int toTime { get; set; }
        public int fromTime { get; set; }
        public int destClientId { get; set; }
        public string destPath { get; set; }
        public int syncJobFlags { get; set; }
        public string syncWebfolders { get; set; }
        public string sourceConfigOptions { get; set; }
        public string destConfigOptions { get; set; }

        /// <summary>
        /// Int columns fall back to 0 and string columns to null when absent. String columns also
        /// map DBNull to null, while int columns must hold a boxed Int32 and never DBNull. toTime
        /// and fromTime are kept as the 32-bit ints read, with no conversion.
        /// </summary>
        public void Initialize(DataRow dr)
        {
            srcClientId = dr.Table.Columns.Contains("srcClientId") ? (System.Int32)dr["srcClientId"] : (int)0;
            srcApplicationId = dr.Table.Columns.Contains("srcApplicationId") ? (System.Int32)dr["srcApplicationId"] : (int)0;
            srcInstanceId = dr.Table.Columns.Contains("srcInstanceId") ? (System.Int32)dr["srcInstanceId"] : (int)0;
            srcBackupSetId = dr.Table.Columns.Contains("srcBackupSetId") ? (System.Int32)dr["srcBackupSetId"] : (int)0;
            srcSubClientId = dr.Table.Columns.Contains("srcSubClientId") ? (System.Int32)dr["srcSubClientId"] : (int)0;
            srcItems = dr.Table.Columns.Contains("srcItems") && dr["srcItems"] != DBNull.Value ? (System.String)dr["srcItems"] : null;
            useMapFile = dr.Table.Columns.Contains("useMapFile") ? (System.Int32)dr["useMapFile"] : (int)0;
            ownerId = dr.Table.Columns.Contains("ownerId") ? (System.Int32)dr["ownerId"] : (int)0;
            toTime = dr.Table.Columns.Contains("toTime") ? (System.Int32)dr["toTime"] : (int)0;
            fromTime = dr.Table.Columns.Contains("fromTime") ? (System.Int32)dr["fromTime"] : (int)0;
            destClientId = dr.Table.Columns.Contains("destClientId") ? (System.Int32)dr["destClientId"] : (int)0;
            destPath = dr.Table.Columns.Contains("destPath") && dr["destPath"] != DBNull.Value ? (System.String)dr["destPath"] : null;
            syncJobFlags = dr.Table.Columns.Contains("syncJobFlags") ? (System.Int32)dr["syncJobFlags"] : (int)0;
            syncWebfolders = dr.Table.Columns.Contains("syncWebfolders") && dr["syncWebfolders"] != DBNull.Value ? (System.String)dr["syncWebfolders"] : null;
            sourceConfigOptions = dr.Table.Columns.Contains("sourceConfigOptions") && dr["sourceConfigOptions"] != DBNull.Value ? (System.String)dr["sourceConfigOptions"] : null;
            destConfigOptions = dr.Table.Columns.Contains("destConfigOptions") && dr["destConfigOptions"] != DBNull.Value ? (System.String)dr["destConfigOptions"] : null;
        }
    }

    /// <summary>
    /// Holder for a sync target: the source subclient, the destination client and its physical
    /// client id, and the web folders string. Ids default to 0 and syncWebfolders to null.
    /// </summary>
    public class SyncInfo
    {
        private int _sourceSubclientId = 0;
        private int _destClientId = 0;
        private string _syncWebfolders;
        private int _destPhysicalClientId = 0;
        public SyncInfo() { }

        public int sourceSubclientId
        {
            get
            {
                return _sourceSubclientId;
            }
            set
            {
                if (_sourceSubclientId != value)
                {
                    _sourceSubclientId = value;
                }
            }
        }
        public int destClientId
        {
            get
            {
                return _destClientId;
            }
            set
            {
                if (_destClientId != value)
                {
                    _destClientId = value;
                }
            }
        }
        public string syncWebfolders
        {
            get
            {
                return _syncWebfolders;
            }
            set
            {
                if (_syncWebfolders != value)
                {
                    _syncWebfolders = value;
                }
            }
        }
        public int destPhysicalClientId
        {
            get
            {
                return _destPhysicalClientId;
            }
            set
            {
                if (_destPhysicalClientId != value)
                {
                    _destPhysicalClientId = value;
                }
            }
        }
    }

    /// <summary>
    /// Carries a single status value, 0 until a caller sets o_syncStatus.
    /// </summary>
    public class AppSyncProcessSyncJobResult
    {
        private int _o_syncStatus = 0;
        public AppSyncProcessSyncJobResult() { }
        public int o_syncStatus
        {
            get
            {
                return _o_syncStatus;
            }
            set
            {
                if (_o_syncStatus != value)
                {
                    _o_syncStatus = value;
                }
            }
        }
    }

    /// <summary>
    /// Three string slots, all null until set; nothing here parses or checks the XML held in oldXml
    /// and newXml.
    /// </summary>
    public class PopulateCaseManagerDiscoveryResult
    {
        private string _subclientEntity;
        private string _oldXml;
        private string _newXml;
        public PopulateCaseManagerDiscoveryResult() { }
        public string subclientEntity
        {
            get
            {
                return _subclientEntity;
            }
            set
            {
                if (_subclientEntity != value)
                {
                    _subclientEntity = value;
                }
            }
        }
        public string oldXml
        {
            get
            {
                return _oldXml;
            }
            set
            {
                if (_oldXml != value)
                {
                    _oldXml = value;
                }
            }
        }
        public string newXml
        {
            get
            {
                return _newXml;
            }
            set
            {
                if (_newXml != value)
                {
                    _newXml = value;
                }
            }
        }
    }

    /// <summary>
    /// Share details for one client: the sync path, the client, subclient and sync config ids, and
    /// a login string. Ids default to 0 and the strings to null.
    /// </summary>
    public class AppSharingGetEdgeClientShareDetailsResult
    {
        private string _syncPath;
        private int _clientId = 0;
        private int _subclientId = 0;
        private int _syncConfigId = 0;
        private string _login;
        public AppSharingGetEdgeClientShareDetailsResult() { }
        public string syncPath
        {
            get
            {
                return _syncPath;
            }
            set
            {
                if (_syncPath != value)
                {
                    _syncPath = value;
                }
            }

        }
        public int clientId
        {
            get
            {
                return _clientId;
            }
            set
            {
                if (_clientId != value)
                {
                    _clientId = value;
                }
            }
        }

        public int subclientId
        {
            get
            {
                return _subclientId;
            }
            set
            {
                if (_subclientId != value)
                {
                    _subclientId = value;
                }
            }
        }

        public int syncConfigId
        {
            get
            {
                return _syncConfigId;
            }
            set
            {
                if (_syncConfigId != value)
                {
                    _syncConfigId = value;
                }
            }
        }

        public string login
        {
            get
            {
                return _login;
            }
            set
            {
                if (_login != value)
                {
                    _login = value;
                }
            }
        }
    }

    /// <summary>
    /// Plain pair of a time zone standard name and a job start time; it has no Initialize, so
    /// callers fill it directly.
    /// </summary>
    public class TM_TimezoneJobstartTime
    {
        public string timezoneStdName { get; set; }
        public int jobStartTime { get; set; }
    }

    /// <summary>
    /// Plain share description with no Initialize, so it is built by callers rather than mapped
    /// from a DataRow.
    /// </summary>
    public class ShareInfo
    {
        public int shareId { get; set; }
        public string shareName { get; set; }
        public string sharePath { get; set; }
        public int clientId { get; set; }
        public string clientName { get; set; }
        public int apptypeId { get; set; }
        public int subclientId { get; set; }
        public int userId { get; set; }
        public string userName { get; set; }
        public string userGUID { get; set; }
        public int status { get; set; }
        public int ciEnabled { get; set; }
        public int cloudId { get; set; }
        public bool directory { get; set; }
        /// <summary>
        /// Holds a parsed XElement rather than a string, so consumers work with the element tree
        /// directly.
        /// </summary>
        public System.Xml.Linq.XElement xmlConfig { get; set; }
        public bool isPswdSet { get; set; }
        public string password { get; set; }
        public int sharedBy { get; set; }
    }

    /// <summary>
    /// Five ids locating one subclient under its client, application type, instance and backup set.
    /// </summary>
    public class UserSubclients : IDataRowInitializable
    {
        public int ClientId { get; set; }
        public int AppTypeId { get; set; }
        public int InstanceId { get; set; }
        public int BackupsetId { get; set; }
        public int SubclientId { get; set; }

        /// <summary>
        /// Column names are lower camel case while the properties are Pascal case, and AppTypeId
        /// comes from the appId column. Each present column must hold an Int32; absent ones give 0.
        /// </summary>
        public void Initialize(DataRow dr)
        {
            ClientId = dr.Table.Columns.Contains("clientId") ? (System.Int32)dr["clientId"] : (int)0;
            AppTypeId = dr.Table.Columns.Contains("appId") ? (System.Int32)dr["appId"] : (int)0;
            InstanceId = dr.Table.Columns.Contains("instanceId") ? (System.Int32)dr["instanceId"] : (int)0;
            BackupsetId = dr.Table.Columns.Contains("backupsetId") ? (System.Int32)dr["backupsetId"] : (int)0;
            SubclientId = dr.Table.Columns.Contains("subclientId") ? (System.Int32)dr["subclientId"] : (int)0;
        }
    }

    /// <summary>
    /// One client property row: the client's id, name and host name, an instance number and an
    /// attribute name/value pair.
    /// </summary>
    public class VSInstanceProperty : IDataRowInitializable
    {
        public int ClientId { get; set; }
        public string ClientName { get; set; }
        public string ClientHostName { get; set; }
        public int Instance { get; set; }
        public string Name { get; set; }
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }

        /// <summary>
        /// ClientId comes from the id column, and ClientName and Name both read the same name
        /// column, so they always hold the same value after Initialize.
        /// </summary>
        public void Initialize(DataRow dr)
        {
            ClientId = dr.Table.Columns.Contains("id") ? (System.Int32)dr["id"] : (int)0;
            // These string columns have no DBNull check, unlike the other classes here. A present
            // column must hold a string, because casting DBNull to System.String raises
            // InvalidCastException; only a missing column yields null.
            ClientName = dr.Table.Columns.Contains("name") ? (System.String)dr["name"] : null;
            ClientHostName = dr.Table.Columns.Contains("net_hostname") ? (System.String)dr["net_hostname"] : null;
            Instance = dr.Table.Columns.Contains("instance") ? (System.Int32)dr["instance"] : (int)0;
            Name = dr.Table.Columns.Contains("name") ? (System.String)dr["name"] : null;
            PropertyName = dr.Table.Columns.Contains("attrName") ? (System.String)dr["attrName"] : null;
            PropertyValue = dr.Table.Columns.Contains("attrVal") ? (System.String)dr["attrVal"] : null;
        }
    }
}
