// Part of the web stand-in: the outside geolocation services (address to coordinates through
// three providers, coordinates to a postal address) and a peer web server's
// /api/PatchInformation, answered from the data files in Web/Data.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace StandIns
{
    public sealed class WebStandIn : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JsonElement addresses;
        readonly JsonElement places;
        readonly string patchInformation;

        public int Port { get; }

        WebStandIn(string dataFolder, int port)
        {
            using (var geo = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataFolder, "geolocation.json"))))
            {
                addresses = geo.RootElement.GetProperty("addresses").Clone();
                places = geo.RootElement.GetProperty("places").Clone();
            }
            patchInformation = File.ReadAllText(Path.Combine(dataFolder, "PatchInformation.json"));
            Port = port == 0 ? FreePort() : port;
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Serves the files of dataFolder on 127.0.0.1:port (0 picks a free port).
        /// </summary>
        public static WebStandIn Start(string dataFolder, int port = 0) => new WebStandIn(dataFolder, port);

        public void Dispose() => listener.Close();

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                try
                {
                    var (status, type, body) = Answer(context.Request);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = type;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ex.Message));
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        (int, string, string) Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            if (path.Equals("/api/PatchInformation", StringComparison.OrdinalIgnoreCase))
                return (200, "application/json", patchInformation);
            if (path == "/accelerator/ip")
            {
                var known = Known(request.QueryString["ip"], "skyhook");
                return known is JsonElement a
                    ? (200, "application/json", $"{{\"data\":{{\"location\":{{\"latitude\":{Number(a, "latitude")},\"longitude\":{Number(a, "longitude")}}}}}}}")
                    : (200, "application/json", "{\"data\":{}}");
            }
            if (path == "/getmyip/")
            {
                var known = Known(request.QueryString["ip"], "maxmind");
                var reply = new XElement("response", new XAttribute("status_code", known == null ? "failure" : "success"));
                if (known is JsonElement a)
                    reply.Add(new XAttribute("latitude", Number(a, "latitude")), new XAttribute("longitude", Number(a, "longitude")));
                return (200, "text/xml", reply.ToString());
            }
            if (path.StartsWith("/json/"))
            {
                var known = Known(path.Substring("/json/".Length), "freegeo");
                return known is JsonElement a
                    ? (200, "application/json", $"{{\"ip\":\"{path.Substring(6)}\",\"latitude\":{Number(a, "latitude")},\"longitude\":{Number(a, "longitude")}}}")
                    : (404, "application/json", "{\"message\":\"unknown address\"}");
            }
            if (path == "/wps2/reverse-geo" && request.HttpMethod == "POST")
                return ReverseGeo(new StreamReader(request.InputStream).ReadToEnd());
            return (404, "text/plain", "not found");
        }

        /// <summary>
        /// The entry of address, where provider knows it.
        /// </summary>
        JsonElement? Known(string address, string provider)
        {
            foreach (var entry in addresses.EnumerateArray())
                if (entry.GetProperty("address").GetString() == address &&
                    entry.GetProperty("providers").EnumerateArray().Any(p => p.GetString() == provider))
                    return entry;
            return null;
        }

        static string Number(JsonElement entry, string name) => entry.GetProperty(name).GetDouble().ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The place within a hundredth of a degree of the requested point.
        /// </summary>
        (int, string, string) ReverseGeo(string body)
        {
            var request = XElement.Parse(body);
            XNamespace ns = request.Name.Namespace;
            var point = request.Element(ns + "point");
            if (!double.TryParse(point?.Element(ns + "latitude")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) ||
                !double.TryParse(point?.Element(ns + "longitude")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
                return (400, "text/xml", "<ReverseGeoRS><error>bad point</error></ReverseGeoRS>");
            foreach (var place in places.EnumerateArray())
            {
                if (Math.Abs(place.GetProperty("latitude").GetDouble() - latitude) < 0.01 &&
                    Math.Abs(place.GetProperty("longitude").GetDouble() - longitude) < 0.01)
                {
                    var address = new XElement(ns + "street-address",
                        new XElement(ns + "postal-code", place.GetProperty("postalCode").GetString()),
                        new XElement(ns + "metro1", place.GetProperty("city").GetString()),
                        new XElement(ns + "metro2", place.GetProperty("metro2").GetString()),
                        new XElement(ns + "state", new XAttribute("code", place.GetProperty("state").GetString())),
                        new XElement(ns + "country", place.GetProperty("country").GetString()));
                    return (200, "text/xml", new XElement(ns + "ReverseGeoRS", new XElement(ns + "reverse-geo-result", address)).ToString());
                }
            }
            return (200, "text/xml", new XElement(ns + "ReverseGeoRS").ToString());
        }
    }
}
