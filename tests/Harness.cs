using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GALLANIX.WebServer.Services.Tests
{
    /// <summary>
    /// One registry folder for the whole test run (a copy of stubs/registry with the log folder
    /// pointed at a temporary one) and the host built the way Program builds it.
    /// </summary>
    public static class Harness
    {
        public static string Root { get; }
        public static string Registry { get; }
        public static string LogFolder { get; }
        public static StandIns.WebStandIn Web { get; }
        public static StandIns.SqlServerStandIn SqlServer { get; }
        public static StandIns.MongoStandIn Mongo { get; }

        /// <summary>
        /// The SQL login of the registry, in the stand-in's encrypted form: a two-digit user name
        /// length, the user name, the password.
        /// </summary>
        public static string EncryptedLogin => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("02sa" + "secret"));

        static Harness()
        {
            string root = AppContext.BaseDirectory;
            // If no ancestor holds stubs/registry, GetDirectoryName reaches null at the file
            // system root, and Path.Combine then throws.
            while (!Directory.Exists(Path.Combine(root, "stubs", "registry")))
                root = Path.GetDirectoryName(root);
            Root = root;
            // A GUID in the name gives each run its own copy, so writes made by SetValue never
            // touch stubs/registry itself.
            Registry = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            LogFolder = Path.Combine(Registry, "logs");
            foreach (var file in Directory.GetFiles(Path.Combine(root, "stubs", "registry"), "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to stubs/registry, so the copy has the same
                // layout.
                string target = Path.Combine(Registry, Path.GetRelativePath(Path.Combine(root, "stubs", "registry"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            SetValue(@"Galaxy\Instance001\EventManager", "dEVLOGDIR", LogFolder);
            Environment.SetEnvironmentVariable(CvDotNetCoreStub.CvRegistry.RootVariable, Registry);

            Web = StandIns.WebStandIn.Start(WebData);
            string web = $"http://127.0.0.1:{Web.Port}";
            SetValue(@"Galaxy\Instance001\GeoLocation", "sSkyhookURL", web + "/accelerator/ip");
            SetValue(@"Galaxy\Instance001\GeoLocation", "sMaxMindURL", web + "/getmyip/");
            SetValue(@"Galaxy\Instance001\GeoLocation", "sFreeGeoURL", web + "/json/");
            SetValue(@"Galaxy\Instance001\GeoLocation", "sReverseGeoURL", web + "/wps2/reverse-geo");

            SqlServer = StandIns.SqlServerStandIn.Start(Path.Combine(root, "stubs", "Servers", "Seed"));
            foreach (var (name, value) in new[] { ("sINSTANCE", "127.0.0.1"), ("sCLOUDINSTANCE", $"127.0.0.1,{SqlServer.Port}"), ("nPort", SqlServer.Port.ToString()),
                ("sDM2INSTANCE", $"127.0.0.1,{SqlServer.Port}"), ("sLGINSTANCE", $"127.0.0.1,{SqlServer.Port}"), ("nRETRYCOUNT", "1"),
                ("pACCESS", EncryptedLogin), ("pEXECACCESS", EncryptedLogin), ("pCLOUDACCESS", EncryptedLogin), ("pDM2ACCESS", EncryptedLogin), ("pLGACCESS", EncryptedLogin) })
                SetValue(@"Galaxy\Instance001\Database", name, value);
            Mongo = StandIns.MongoStandIn.Start();
        }

        public static string WebData => Path.Combine(Root, "stubs", "Servers", "Web", "Data");

        /// <summary>
        /// Writes one registry value, replacing an earlier one of the same name.
        /// </summary>
        public static void SetValue(string key, string name, string value)
        {
            // Registry keys map to nested folders, for example Galaxy\Instance001\Database becomes
            // Galaxy/Instance001/Database under Registry.
            string folder = Path.Combine(Registry, key.Replace('\\', Path.DirectorySeparatorChar));
            string file = Path.Combine(folder, CvDotNetCoreStub.CvRegistry.ValuesFile);
            Directory.CreateDirectory(folder);
            // Drops only lines whose name matches exactly and is followed by a space, ignoring
            // case. Setting "nPort" replaces "NPORT 1433" but keeps "nPortMax 5". The new line
            // goes at the end.
            var lines = File.Exists(file) ? File.ReadAllLines(file).Where(l => !l.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase)).ToList() : new List<string>();
            lines.Add(name + " " + value);
            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// Runs a test's own statement against a store of the SQL Server stand-in; returns the
        /// rows affected.
        /// </summary>
        public static int Sql(string database, string statement, params (string name, object value)[] parameters)
        {
            // Logs in as sa with secret, the login that EncryptedLogin encodes.
            using var connection = new System.Data.SqlClient.SqlConnection($"server=127.0.0.1,{SqlServer.Port};database={database};uid=sa;pwd=secret;");
            connection.Open();
            using var command = new System.Data.SqlClient.SqlCommand(statement, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds a new host on each call. The args can name another registry instance, as
        /// ServiceDataTests does with Instance013.
        /// </summary>
        public static IHost BuildHost(params string[] args) => Program.CreateHostBuilder(args).Build();

        /// <summary>
        /// GetRequiredService throws if T is not registered in the host.
        /// </summary>
        public static T Resolve<T>(this IHost host) => host.Services.GetRequiredService<T>();
    }
}
