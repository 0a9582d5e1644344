// Part of the SQL Server stand-in: a TDS server on 127.0.0.1 that System.Data.SqlClient (and
// Microsoft.Data.SqlClient with Encrypt=False) can log in to, backed by in-memory SQLite stores.
//
//   using var sql = SqlServerStandIn.Start(seedFolder);          // port 0 = a free loopback port
//   var cs = $"server=127.0.0.1,{sql.Port};database=commserv;uid=sa;pwd=x;";
//
// Each store (commserv, cvcloud, CvLicGen, DM2, and any other <name>.sql in the seed folder) is one
// SQLite database created from <seedFolder>/<name>.sql and <name>.<part>.sql at start and shared by every connection for the
// life of the stand-in. A seed file is T-SQL-ish text whose batches are separated by lines holding only
// GO; CREATE TABLE/INSERT are SQLite SQL, CREATE PROCEDURE and CREATE TYPE … AS TABLE are run by the
// stand-in (see SqlEngine).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using StandIns.SqlServer;

namespace StandIns
{
    public sealed class SqlServerStandIn : IDisposable
    {
        private static readonly string[] KnownDatabases = { "commserv", "cvcloud", "CvLicGen", "DM2" };

        private readonly TcpListener _listener;
        private readonly Dictionary<string, SqlStore> _stores;
        private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
        private volatile bool _disposed;

        public int Port { get; }

        private SqlServerStandIn(TcpListener listener, Dictionary<string, SqlStore> stores)
        {
            _listener = listener;
            _stores = stores;
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Creates the stores from the seed folder and starts listening on 127.0.0.1.</summary>
        public static SqlServerStandIn Start(string seedFolder, int port = 0)
        {
            var stores = new Dictionary<string, SqlStore>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var names = new List<string>(KnownDatabases);
                if (Directory.Exists(seedFolder))
                    foreach (var file in Directory.GetFiles(seedFolder, "*.sql"))
                    {
                        string name = Path.GetFileNameWithoutExtension(file).Split('.')[0];
                        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
                    }
                foreach (var name in names)
                {
                    var store = new SqlStore(name);
                    stores[name] = store;
                    foreach (var file in FindSeedFiles(seedFolder, name))
                        Seed(store, file);
                }

                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                var server = new SqlServerStandIn(listener, stores);
                var acceptThread = new Thread(server.AcceptLoop) { IsBackground = true, Name = "sql-stand-in accept" };
                acceptThread.Start();
                return server;
            }
            catch
            {
                foreach (var s in stores.Values) s.Dispose();
                throw;
            }
        }

        /// <summary>The seed files of a store: &lt;name&gt;.sql, then &lt;name&gt;.&lt;part&gt;.sql in name order.</summary>
        private static IEnumerable<string> FindSeedFiles(string folder, string name)
        {
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            return Directory.GetFiles(folder, "*.sql")
                .Where(f => Path.GetFileNameWithoutExtension(f).Split('.')[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileNameWithoutExtension(f).Length > name.Length ? 1 : 0).ThenBy(f => f, StringComparer.Ordinal);
        }

        /// <summary>Runs a seed file batch by batch (batches are separated by lines holding only GO).</summary>
        private static void Seed(SqlStore store, string file)
        {
            if (file == null) return;
            var batches = Regex.Split(File.ReadAllText(file), @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            var discard = new TdsResponse();
            for (int i = 0; i < batches.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(batches[i])) continue;
                try
                {
                    lock (store.Sync) new SqlEngine(store, discard).RunBatch(batches[i], new Scope());
                }
                catch (SqlErrorException e)
                {
                    throw new InvalidOperationException(
                        $"Seed {Path.GetFileName(file)}, batch {i + 1}: error {e.Number}: {e.Message}\n{batches[i].Trim()}", e);
                }
            }
        }

        private SqlStore FindStore(string database) =>
            _stores.TryGetValue(database.Trim(), out var store) ? store : null;

        private void AcceptLoop()
        {
            while (!_disposed)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception) when (_disposed)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                client.NoDelay = true;
                _clients[client] = 0;
                var thread = new Thread(() => Serve(client)) { IsBackground = true, Name = "sql-stand-in session" };
                thread.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                new TdsSession(client, FindStore).Run();
            }
            catch (Exception)
            {
                // the client went away or sent something unreadable: drop the connection
            }
            finally
            {
                _clients.TryRemove(client, out _);
                client.Dispose();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _listener.Stop();
            foreach (var client in _clients.Keys) client.Dispose();
            foreach (var store in _stores.Values) store.Dispose();
        }
    }
}
