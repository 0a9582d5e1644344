// Stand-in for the maker's web utility library (CVWebUtility): string conversions used on
// stored-procedure outputs.
using System;
using System.Globalization;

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
    }
}
