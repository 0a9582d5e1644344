/*
 * Selects among three geolocation providers, numbered 0 through 2.
 */
namespace GALLANIX.WebServer.Services
{
    public enum GeoLocationMethod
    {
        SkyHook = 0,
        MaxMind = 1,
        FreeGeo = 2
    }
}
