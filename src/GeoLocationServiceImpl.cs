/*
 * Resolves an IP address to latitude and longitude, and coordinates to an address string, using
 * outbound HTTP lookups backed by the application cache. A coordinate lookup either tries three
 * providers in the fixed order Skyhook, MaxMind, FreeGeo until one returns something other than
 * GeoCoordinates.Undefined, or calls a single chosen provider. Defined coordinates are cached
 * under a key built from the IP. An address lookup posts an XML request to a reverse-geocoding
 * endpoint, builds the text from the XML reply and caches it. GetAddressFromIP chains the two
 * steps and checks the cache before each one. Every provider call catches and logs its own errors
 * and returns Undefined instead of throwing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace GALLANIX.WebServer.Services
{
    public class GeoLocationServiceImpl : IGeoLocationService
    {
        public enum Service
        {
            SkyHook,
            MaxMind,
            FreeGeo
        }
        
        /// <summary>
        /// Supplies the current request, so the overloads without an IP can read the caller's
        /// remote address.
        /// </summary>
        private IHttpContextAccessor httpContextAccessor { get; }
        private ICVManagedLoggerService Logger { get; }
        private IApplicationCacheService ApplicationCache { get; }
        /// <summary>
        /// Source of the provider URLs; each lookup falls back to a built-in URL when its
        /// configuration key is missing.
        /// </summary>
        private IConfiguration Configuration { get; }

        public GeoLocationServiceImpl(IHttpContextAccessor contextAccessor, IApplicationCacheService cache, ICVManagedLoggerService logger, IConfiguration configuration)
        {
            Configuration = configuration;
            httpContextAccessor = contextAccessor;
            ApplicationCache = cache;
            Logger = logger;
        }

        /// <summary>
        /// Dereferences the current HttpContext and its remote address, so it needs an active
        /// request with a known remote IP; otherwise the property chain throws.
        /// </summary>
        public GeoCoordinates GetCoordinatesFromIP()
        {
            return GetCoordinatesFromIP(httpContextAccessor.HttpContext.Connection.RemoteIpAddress.ToString());
        }

        public GeoCoordinates GetCoordinatesFromIP(GeoLocationMethod service)
        {
            return GetCoordinatesFromIP(httpContextAccessor.HttpContext.Connection.RemoteIpAddress.ToString(), service);
        }

        /// <summary>
        /// Tries Skyhook, then MaxMind, then FreeGeo, and stops at the first defined result. A
        /// cached Undefined entry counts as a miss, so those IPs are looked up again.
        /// </summary>
        public GeoCoordinates GetCoordinatesFromIP(string ip)
        {
            // This key format is shared with GetAddressFromIP, which reads the same entry
            // directly.
            var cacheKey = string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_COORDS, ip);
            GeoCoordinates coord;

            if (!ApplicationCache.TryGet(cacheKey, out coord) || coord == GeoCoordinates.Undefined)
            {
                // One client with a 10-second timeout is shared by all fallback calls, so a miss
                // at every provider can take up to about 30 seconds.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    coord = GetCoordinatesFromIPSkyhook(client, ip);

                    if (coord == GeoCoordinates.Undefined)
                    {
                        coord = GetCoordinatesFromIPMaxMind(client, ip);
                    }

                    if (coord == GeoCoordinates.Undefined)
                    {
                        coord = GetCoordinatesFromIPFreeGeo(client, ip);
                    }
                }

                // Only defined coordinates are stored, with int.MaxValue as the duration argument,
                // so a failed lookup is retried on the next call.
                if (coord != GeoCoordinates.Undefined)
                {
                    ApplicationCache.Set(cacheKey, coord, int.MaxValue);
                }
            }

            return coord;
        }

        /// <summary>
        /// Uses the same cache handling as the fallback overload but calls only the chosen
        /// provider; any value other than SkyHook or MaxMind goes to FreeGeo. The key does not
        /// include the provider, so a result cached from one provider answers later calls for the
        /// same IP regardless of service.
        /// </summary>
        public GeoCoordinates GetCoordinatesFromIP(string ip, GeoLocationMethod service)
        {
            var cacheKey = string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_COORDS, ip);
            GeoCoordinates coord;

            if (!ApplicationCache.TryGet(cacheKey, out coord) || coord == GeoCoordinates.Undefined)
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    switch (service)
                    {
                        case GeoLocationMethod.SkyHook:
                            coord = GetCoordinatesFromIPSkyhook(client, ip);
                            break;
                        case GeoLocationMethod.MaxMind:
                            coord = GetCoordinatesFromIPMaxMind(client, ip);
                            break;
                        default:
                            coord = GetCoordinatesFromIPFreeGeo(client, ip);
                            break;
                    }
                }

                if (coord != GeoCoordinates.Undefined)
                {
                    ApplicationCache.Set(cacheKey, coord, int.MaxValue);
                }
            }

            return coord;
        }

        public GeoCoordinates GetCoordinatesFromIP(IPAddress ip)
        {
            return GetCoordinatesFromIP(ip.ToString());
        }

        public GeoCoordinates GetCoordinatesFromIP(IPAddress ip, GeoLocationMethod service)
        {
            return GetCoordinatesFromIP(ip.ToString(), service);
        }

        /// <summary>
        /// Forwards the address string carried by the message type.
        /// </summary>
        public GeoCoordinates GetCoordinatesFromIP(CommonMsg.IPAddress ip)
        {
            return GetCoordinatesFromIP(ip.address);
        }

        public GeoCoordinates GetCoordinatesFromIP(CommonMsg.IPAddress ip, GeoLocationMethod service)
        {
            return GetCoordinatesFromIP(ip.address, service);
        }

        /// <summary>
        /// Sends a GET with version, IP, key and user as query parameters and reads
        /// data.location.latitude and longitude from the JSON reply. A non-success status or any
        /// exception, such as a timeout or a parse error, is logged and yields Undefined.
        /// </summary>
        protected GeoCoordinates GetCoordinatesFromIPSkyhook(HttpClient client, string address)
        {
            GeoCoordinates coord = null;
            string url = (Configuration[ConfigurationKey.GeoLocation.SkyhookUrl] ?? "https://context.skyhookwireless.com/accelerator/ip") + "?version=2.0&ip=" +
                         address +
                         "&key=YOUR_SKYHOOK_API_KEY&user=geolookup@mail.example";
            try
            {
                var response = client.GetAsync(url).Result;
                if (response.IsSuccessStatusCode)
                {
                    var jobj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                    // loc serves only as a presence test: if data.location is absent or blank,
                    // parsing is skipped and coord stays null.
                    var loc = jobj?["data"]?["location"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(loc))
                    {
                        // Missing latitude or longitude fields are passed as empty strings rather
                        // than null.
                        GeoCoordinates local = new GeoCoordinates(jobj?["data"]?["location"]?["latitude"]?.ToString() ?? string.Empty, jobj?["data"]?["location"]?["longitude"]?.ToString() ?? string.Empty);
                        coord = local == GeoCoordinates.Undefined ? GeoCoordinates.Undefined : local;
                    }
                }
                else
                {
                    Logger.Write(Severity.Error,
                        $"error getting geo coordinates for ip '{address}' using Skyhook service. HTTP response status '{response.StatusCode}'.");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, $"error getting geo coordinates using Skyhook service : ip '{address}' : {ex}");
            }

            // coord is still null on every failure path, so callers always get Undefined rather
            // than null.
            return coord ?? GeoCoordinates.Undefined;
        }
        
        /// <summary>
        /// Appends the IP as an ip query parameter and expects XML whose root element carries
        /// status_code, latitude and longitude as attributes.
        /// </summary>
        protected GeoCoordinates GetCoordinatesFromIPMaxMind(HttpClient client, string address)
        {
            GeoCoordinates coord = null;
            string url = (Configuration[ConfigurationKey.GeoLocation.MaxMindUrl] ?? "https://geoip.vendor.example/getmyip/") + "?ip=" + address;

            try
            {
                var response = client.GetAsync(url).Result;
                if (response.IsSuccessStatusCode)
                {
                    var xmlDoc = XDocument.Parse(response.Content.ReadAsStringAsync().Result);
                    // The comparison ignores case; a missing attribute gives null, which never
                    // compares equal to "success", so coord stays null.
                    if (string.Compare(xmlDoc?.Root?.Attribute("status_code")?.Value, "success", true) == 0)
                    {
                        GeoCoordinates local = new GeoCoordinates(xmlDoc?.Root?.Attribute("latitude")?.Value ?? string.Empty, xmlDoc?.Root?.Attribute("longitude")?.Value ?? string.Empty);
                        coord = local == GeoCoordinates.Undefined ? GeoCoordinates.Undefined : local;
                    }
                }
                else
                {
                    Logger.Write(Severity.Error,
                        $"error getting geo coordinates for ip '{address}' using MaxMind service. HTTP response status '{response.StatusCode}'.");
                }
            }
            catch(Exception ex)
            {
                Logger.Write(Severity.Error, $"error getting geo coordinates using MaxMind service : ip '{address}' : {ex}");
            }

            return coord ?? GeoCoordinates.Undefined;
        }

        /// <summary>
        /// Appends the IP to the URL path and reads top-level latitude and longitude from the JSON
        /// reply. Unlike the Skyhook parser there is no presence check, so a reply without these
        /// fields is passed on as two empty strings.
        /// </summary>
        protected GeoCoordinates GetCoordinatesFromIPFreeGeo(HttpClient client, string address)
        {
            GeoCoordinates coord = null;
            string url = (Configuration[ConfigurationKey.GeoLocation.FreeGeoUrl] ?? "http://freegeoip.net/json/") + address;

            try
            {
                var response = client.GetAsync(url).Result;
                if (response.IsSuccessStatusCode)
                {
                    //The response of freegeoip is a JSON string.
                    var jsonObj = JObject.Parse(response.Content.ReadAsStringAsync().Result);

                    GeoCoordinates local = new GeoCoordinates(jsonObj?["latitude"]?.ToString() ?? string.Empty, jsonObj?["longitude"]?.ToString() ?? string.Empty);
                    coord = local == GeoCoordinates.Undefined ? GeoCoordinates.Undefined : local;
                }
                else
                {
                    Logger.Write(Severity.Error,
                        $"error getting geo coordinates for ip '{address}' using FreeGeo service. HTTP response status '{response.StatusCode}'.");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Error, $"error getting geo coordinates using FreeGeo service : ip '{address}' : {ex}");
            }

            return coord ?? GeoCoordinates.Undefined;
        }

        /// <summary>
        /// An Undefined value returns an empty string at once, with no cache or network access.
        /// </summary>
        public string GetAddressFromCoordinates(GeoCoordinates coord)
        {
            return coord == GeoCoordinates.Undefined ? string.Empty : GetAddressFromCoordinates(coord.Latitude, coord.Longitude);
        }

        /// <summary>
        /// Posts a reverse-geocoding XML request for the point and formats the reply as city,
        /// metro, state and zip on one line, then CRLF and the country. On success the text is
        /// cached for 86400 under a key formatted from both floats, and a cache hit, even an empty
        /// one, is returned directly. Failures are logged and nothing is cached.
        /// </summary>
        public string GetAddressFromCoordinates(float latitude, float longitude)
        {
            string fullAddress = string.Empty;

            if (!ApplicationCache.TryGet(
                string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_ADDRESS, latitude, longitude), out fullAddress))
            {
                string city = string.Empty;
                string state = string.Empty;
                string country = string.Empty;
                string zip = string.Empty;
                // addr collects the formatted pieces; 1024 is only the initial capacity.
                StringBuilder addr = new StringBuilder(1024);

                StringBuilder rqs = new StringBuilder(1024);
                // The float coordinates are formatted into the XML with the invariant culture,
                // so the decimal separator is always a period.
                rqs.AppendFormat(CultureInfo.InvariantCulture, @"<ReverseGeoRQ xmlns=""http://skyhookwireless.com/wps/2005"" version=""2.24"" street-address-lookup=""full"">
                                      <authentication version=""2.2"">
                                        <key key=""YOUR_SKYHOOK_REVERSE_GEO_KEY"" username=""YOUR_SKYHOOK_USERNAME"" />
                                      </authentication>
                                      <point>
                                        <latitude>{0}</latitude>
                                        <longitude>{1}</longitude>
                                      </point>
                                    </ReverseGeoRQ>", latitude, longitude);
                try
                {
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    {
                        // The body is the ASCII bytes of the request XML, sent as raw stream
                        // content with no content type set here.
                        var response = client.PostAsync(Configuration[ConfigurationKey.GeoLocation.ReverseGeoUrl] ?? "https://api.skyhookwireless.com/wps2/reverse-geo",
                            new StreamContent(new System.IO.MemoryStream(Encoding.ASCII.GetBytes(rqs.ToString())))).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            string result = response.Content.ReadAsStringAsync().Result;
                            // A blank reply skips parsing, but the current fullAddress is still
                            // cached below, so this point is not queried again until that entry
                            // expires.
                            if (!string.IsNullOrWhiteSpace(result))
                            {
                                //Skyhook returns an XML respose. (the address is split into different nodes in the XML)
                                //start processing the returned XML. Fetch all the nodes, assign it a variable first
                                using (System.IO.StringReader sr = new System.IO.StringReader(result))
                                {
                                    using (XmlReader reader = XmlReader.Create(sr))
                                    {
                                        // Load the XmlReader instance into an XmlDocument instance.
                                        XmlDocument doc = new XmlDocument();
                                        doc.Load(reader);
                                        // Each value comes from the first element with that tag
                                        // anywhere in the document; state takes the element's code
                                        // attribute rather than its text.
                                        city = doc.GetElementsByTagName("metro1")?.Item(0)?.InnerText ?? string.Empty;
                                        state = doc.GetElementsByTagName("state")?.Item(0)?.Attributes?["code"]?.Value ??
                                                string.Empty;
                                        zip = doc.GetElementsByTagName("postal-code")?.Item(0)?.InnerText ?? string.Empty;
                                        country = doc.GetElementsByTagName("country")?.Item(0)?.InnerText ?? string.Empty;
                                        var metro2 = doc.GetElementsByTagName("metro2")?.Item(0)?.InnerText ?? string.Empty;

                                        addr.Append(city);

                                        // metro2 is added only when it is present and differs from
                                        // city, ignoring case; the " ," separator is used only
                                        // when text already precedes it.
                                        if (!string.IsNullOrWhiteSpace(metro2) && String.Compare(city, metro2, true) != 0)
                                            addr.AppendFormat("{0}{1}", addr.Length > 0 ? " ," : string.Empty, metro2);

                                        if (!string.IsNullOrWhiteSpace(state))
                                            addr.AppendFormat("{0}{1}", addr.Length > 0 ? " ," : string.Empty, state);

                                        // Inside this branch zip is non-blank, so its separator is
                                        // always one space. For example, city Springfield, metro2
                                        // Greene, state MO, zip 65801 and country United States
                                        // give "Springfield ,Greene ,MO 65801", then CRLF, then
                                        // "United States".
                                        if (!string.IsNullOrWhiteSpace(zip))
                                            addr.AppendFormat("{0}{1}", !string.IsNullOrWhiteSpace(zip) ? " " : addr.Length > 0 ? " ," : string.Empty,
                                                zip);

                                        if (!string.IsNullOrWhiteSpace(country))
                                            addr.Append("\r\n" + country);

                                        fullAddress = addr.ToString();
                                    }
                                }
                            }


                            //cache the address for future lookups
                            ApplicationCache.Set(
                                string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_ADDRESS, latitude, longitude), fullAddress, 86400);
                        }
                        else
                        {
                            Logger.Write(Severity.Error,
                                $"error getting address for '{latitude}:{longitude}' using SkyHook service. HTTP response status '{response.StatusCode}'.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(Severity.Error, $"error getting address using SkyHook service for '{latitude}:{longitude}' : {ex}");
                }
            }
            return fullAddress;
        }

        /// <summary>
        /// Reads the coordinates from the cache and calls GetCoordinatesFromIP only on a miss; if
        /// the result is Undefined, the address stays empty. The address cache is checked before
        /// GetAddressFromCoordinates, which checks the same key again itself.
        /// </summary>
        public string GetAddressFromIP(string ip)
        {
            string address = string.Empty;
            GeoCoordinates coord;

            if (!ApplicationCache.TryGet(string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_COORDS, ip), out coord))
            {
                coord = GetCoordinatesFromIP(ip);
            }

            if (coord != GeoCoordinates.Undefined)
            {
                if (!ApplicationCache.TryGet(
                    string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_ADDRESS, coord.Latitude, coord.Longitude),
                    out address))
                {
                    address = GetAddressFromCoordinates(coord.Latitude, coord.Longitude);
                }
            }

            return address;
        }

        /// <summary>
        /// Follows the same two-step path, but a coordinate cache miss is resolved with the chosen
        /// provider only.
        /// </summary>
        public string GetAddressFromIP(string ip, GeoLocationMethod service)
        {
            string address = string.Empty;
            GeoCoordinates coord;

            if (!ApplicationCache.TryGet(string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_COORDS, ip), out coord))
            {
                coord = GetCoordinatesFromIP(ip, service);
            }

            if (coord != GeoCoordinates.Undefined)
            {
                if (!ApplicationCache.TryGet(
                    string.Format(ApplicationCache.CacheKey.APP_CACHEKEY_ADDRESS, coord.Latitude, coord.Longitude),
                    out address))
                {
                    address = GetAddressFromCoordinates(coord.Latitude, coord.Longitude);
                }
            }

            return address;
        }
    }
}
