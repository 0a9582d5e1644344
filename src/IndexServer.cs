using System.Data;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Index server row mapped by column name; absent columns get null or 0.
    /// </summary>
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
            // A DBNull value in a present column makes these casts throw rather than defaulting.
            ServerName = dr.Table.Columns.Contains("serverName") ? (string)dr["serverName"] : null;
            ClientId = dr.Table.Columns.Contains("clientId") ? (int)dr["clientId"] : 0;
            ClientName = dr.Table.Columns.Contains("clientName") ? (string)dr["clientName"] : null;
            CloudId = dr.Table.Columns.Contains("cloudId") ? (int)dr["cloudId"] : 0;
            HostName = dr.Table.Columns.Contains("hostName") ? (string)dr["hostName"] : null;
            BasePort = dr.Table.Columns.Contains("basePort") ? (int)dr["basePort"] : 0;
            Version = dr.Table.Columns.Contains("version") ? (string)dr["version"] : null;
            EngineName = dr.Table.Columns.Contains("engineName") ? (string)dr["engineName"] : null;
            // serverType takes precedence over cloudType when both columns exist; neither gives 0.
            CloudType = dr.Table.Columns.Contains("serverType") ? (int)dr["serverType"] : dr.Table.Columns.Contains("cloudType") ? (int)dr["cloudType"] : 0;
            IndexServerClientId = dr.Table.Columns.Contains("indexServerClientId") ? (int)dr["indexServerClientId"] : 0;
            InternalCloudName = dr.Table.Columns.Contains("internalCloudName") ? (string)dr["internalCloudName"] : null;
        }
    }
}
