using System.Net;

namespace GALLANIX.WebServer.Services
{
    // Other definitions of GeoCoordinates and GeoLocationMethod than the ones the services use (in
    // GeoCoordinates.cs and GeoLocationMethod.cs); they cannot compile beside those.
#if false
    /// <summary>
    /// Holds a latitude and longitude pair as single-precision floats.
    /// </summary>
    public class GeoCoordinates
    {
        public float Latitude { get; set; }
        public float Longitude { get; set; }

        public GeoCoordinates(float latitude, float longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    /// <summary>
    /// Selects which lookup backend to use.
    /// </summary>
    public enum GeoLocationMethod
    {
        /// <summary>
        /// The first member, so it is the enum's default value.
        /// </summary>
        Unknown,
        IpApi,
        IpGeoLocation,
        MaxMindDB
    }

#endif
    /// <summary>
    /// Looks up coordinates and addresses from IP addresses. Each overload comes in two forms: one
    /// picks a service itself and one uses the service passed in.
    /// </summary>
    public interface IGeoLocationService
    {
        #region GetCordinates
        
        /// <summary>
        /// Get location from IP address using public services
        /// </summary>
        /// <returns>GeoCoordinates</returns>
        GeoCoordinates GetCoordinatesFromIP();
        
        /// <summary>
        /// Get location from IP address using specific service
        /// </summary>
        /// <param name="service"></param>
        /// <returns>GeoCoordinates</returns>
        GeoCoordinates GetCoordinatesFromIP(GeoLocationMethod service);

        /// <summary>
        /// Get location using IPV4 string using public services
        /// </summary>
        /// <param name="ip">IPV4 in string format</param>
        /// <returns>GeoCoordinates</returns>>
        GeoCoordinates GetCoordinatesFromIP(string ip);

        /// <summary>
        /// Get location using IPV4 string using specific service
        /// </summary>
        /// <param name="ip">IPV4 in string format</param>
        /// <param name="service"></param>
        /// <returns>GeoCoordinates</returns>>
        GeoCoordinates GetCoordinatesFromIP(string ip, GeoLocationMethod service);

        /// <summary>
        /// Get location using Dot net core IP Address Object
        /// </summary>
        /// <param name="ip">IP address Object</param>
        /// <returns>GeoCoordinates</returns>
        GeoCoordinates GetCoordinatesFromIP(IPAddress ip);

        /// <summary>
        /// Get location using Dot net core IP Address Object and using specific service
        /// </summary>
        /// <param name="ip">IP address Object</param>
        /// <returns>GeoCoordinates</returns>
        GeoCoordinates GetCoordinatesFromIP(IPAddress ip, GeoLocationMethod service);

        /// <summary>
        /// Get location using CvCore IP Address Object using public services
        /// </summary>
        /// <param name="ip">IP address Object</param>
        /// <returns>GeoCoordinates</returns>
        GeoCoordinates GetCoordinatesFromIP(CommonMsg.IPAddress ip);

        /// <summary>
        /// Get location using CvCore IP Address Object and using specific service
        /// </summary>
        /// <param name="ip">IP address Object</param>
        /// <returns>GeoCoordinates</returns>
        GeoCoordinates GetCoordinatesFromIP(CommonMsg.IPAddress ip, GeoLocationMethod service);

        #endregion

        #region GetAddress
        /// <summary>
        /// Get address from cordinates
        /// </summary>
        /// <param name="latitude">latitude</param>
        /// <param name="longitude">longitude</param>
        /// <returns>Address in string format, null if not found</returns>
        string GetAddressFromCoordinates(float latitude, float longitude);

        /// <summary>
        /// Get address from cordinates
        /// </summary>
        /// <param name="coords">GeoCoordinates object</param>
        /// <returns>Address in string format, null if not found</returns>
        string GetAddressFromCoordinates(GeoCoordinates coords);

        /// <summary>
        /// Get Address from IP
        /// </summary>
        /// <param name="ip">IP in string format</param>
        /// <returns>Address in string format, null if not found</returns>
        string GetAddressFromIP(string ip);

        /// <summary>
        /// Get Address from IP using specific Geolocation Service
        /// </summary>
        /// <param name="ip">IP in string format</param>
        /// <param name="service">Geolocation service</param>
        /// <returns>Address in string format, null if not found</returns>
        string GetAddressFromIP(string ip, GeoLocationMethod service);
        #endregion
    }

}
