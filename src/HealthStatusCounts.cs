/*
 * Holds one status label and its count from a result row. A missing column gives null or 0, while
 * DBNull in a present column fails the cast.
 */
using System.Data;

namespace GALLANIX.WebServer.Services
{

    public partial class HealthStatusCounts : IDataRowInitializable
    {
        public string Status { get; set; }
        public int Count { get; set; }

        public void Initialize(DataRow dr)
        {
            Status = dr.Table.Columns.Contains("Status") ? (string)dr["Status"] : null;
            Count = dr.Table.Columns.Contains("Count") ? (int)dr["Count"] : 0;
        }
    }

}
