// The stand-in servers as one program, until stopped: SQL Server on 127.0.0.1:14330 (seeded from
// Seed/), MongoDB on 127.0.0.1:27018 and the web endpoints on 127.0.0.1:8085, the ports that
// stubs/registry names. Arguments: [sqlPort] [mongoPort] [webPort].
namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int Port(int index, int standard) => args.Length > index && int.TryParse(args[index], out int port) ? port : standard;
            string folder = AppContext.BaseDirectory;
            using var sql = SqlServerStandIn.Start(Path.Combine(folder, "Seed"), Port(0, 14330));
            using var mongo = MongoStandIn.Start(Port(1, 27018));
            using var web = WebStandIn.Start(Path.Combine(folder, "Web", "Data"), Port(2, 8085));
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{sql.Port}, MongoDB on 127.0.0.1:{mongo.Port}, web on 127.0.0.1:{web.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
