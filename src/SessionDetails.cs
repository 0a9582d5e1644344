using System;
using System.Data;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// A logged-in session: its GUID and the user it belongs to.
    /// </summary>
    public class SessionDetails
    {
        public string SessionGuid { get; }
        public int UserId { get; }
        public string UserGuid { get; }
        public string UserName { get; }

        public SessionDetails(AppMsg.SessionDetail session)
        {
            SessionGuid = session.guid;
            UserId = session.user?.userId ?? 0;
            UserGuid = session.user?.userGUID;
            UserName = session.user?.userName;
        }

        /// <summary>
        /// A session row with the columns guid, userId, userGuid and userName; a missing or NULL
        /// column leaves the default.
        /// </summary>
        public SessionDetails(DataRow row)
        {
            SessionGuid = Read(row, "guid") as string;
            UserId = Read(row, "userId") is object id ? Convert.ToInt32(id) : 0;
            UserGuid = Read(row, "userGuid") as string;
            UserName = Read(row, "userName") as string;
        }

        private static object Read(DataRow row, string column) =>
            row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? row[column] : null;
    }
}
