// Stand-in for the maker's web utility library (CVWebUtility): string conversions used on
// stored-procedure outputs, and the test for entities addressed by name ("byName(...)").
using System;
using System.Globalization;
using System.Linq;

namespace CVWebUtility
{
    public static class CVWebUtil
    {
        /// <summary>
        /// Converts text to T (numbers, booleans, enums by name or number); empty text gives the
        /// default of T.
        /// </summary>
        public static T ConvertToType<T>(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return default;
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
                return (T)Enum.Parse(type, value, true);
            if (type == typeof(bool) && int.TryParse(value, out int flag))
                return (T)(object)(flag != 0);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when a path segment addresses an entity by name, as in /Client/byName(clientName='x').
        /// </summary>
        public static bool IsAPIForByName(string requestUri) =>
            (requestUri ?? string.Empty).Split('/').Any(segment => segment.StartsWith("byName(", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// True when a query parameter's value addresses an entity by name, as in ?clientId=byName(clientName='x').
        /// </summary>
        public static bool IsAPIQueryParameterForByName(string queryString) =>
            (queryString ?? string.Empty).TrimStart('?').Split('&').Any(pair => pair.Substring(pair.IndexOf('=') + 1).StartsWith("byName(", StringComparison.OrdinalIgnoreCase));
    }
}
