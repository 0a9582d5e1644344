/*
 * Maps one database row describing an index server into plain properties, accepting result sets
 * that carry only some of the columns. Each property is read only when its column exists and is
 * not DBNull; otherwise strings become null and ints 0. Present values are cast directly, so a
 * column of another type throws InvalidCastException.
 */
using System.Data;

namespace GALLANIX.WebServer.Services
{
    public class IndexServer : IDataRowInitializable
    {
        public string ServerName { get; set; }
        public int ClientId { get; set; }
        public string ClientName { get; set; }
        public int CloudId { get; set; }
        public string HostName { get; set; }
        public int BasePort { get; set; }
        public string Version { get; set; }
        public string EngineName { get; set; }
        public int CloudType { get; set; }
        public int IndexServerClientId { get; set; }
        public string InternalCloudName { get; set; }
        public void Initialize(DataRow dr)
        {
            // A DBNull value in a present column defaults to null or 0, like an absent column.
            ServerName = dr.Table.Columns.Contains("serverName") && !dr.IsNull("serverName") ? (string)dr["serverName"] : null;
            ClientId = dr.Table.Columns.Contains("clientId") && !dr.IsNull("clientId") ? (int)dr["clientId"] : 0;
            ClientName = dr.Table.Columns.Contains("clientName") && !dr.IsNull("clientName") ? (string)dr["clientName"] : null;
            CloudId = dr.Table.Columns.Contains("cloudId") && !dr.IsNull("cloudId") ? (int)dr["cloudId"] : 0;
            HostName = dr.Table.Columns.Contains("hostName") && !dr.IsNull("hostName") ? (string)dr["hostName"] : null;
            BasePort = dr.Table.Columns.Contains("basePort") && !dr.IsNull("basePort") ? (int)dr["basePort"] : 0;
            Version = dr.Table.Columns.Contains("version") && !dr.IsNull("version") ? (string)dr["version"] : null;
            EngineName = dr.Table.Columns.Contains("engineName") && !dr.IsNull("engineName") ? (string)dr["engineName"] : null;
            // serverType takes precedence whenever that column exists, even when it holds DBNull.
            // Example: serverType DBNull with cloudType 3 gives 0, while a row with no serverType
            // column and cloudType 3 gives 3.
            CloudType = dr.Table.Columns.Contains("serverType") ? (dr.IsNull("serverType") ? 0 : (int)dr["serverType"]) : dr.Table.Columns.Contains("cloudType") && !dr.IsNull("cloudType") ? (int)dr["cloudType"] : 0;
            IndexServerClientId = dr.Table.Columns.Contains("indexServerClientId") && !dr.IsNull("indexServerClientId") ? (int)dr["indexServerClientId"] : 0;
            InternalCloudName = dr.Table.Columns.Contains("internalCloudName") && !dr.IsNull("internalCloudName") ? (string)dr["internalCloudName"] : null;
        }
    }
}
