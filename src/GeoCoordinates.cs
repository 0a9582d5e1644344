/*
 * Holds a latitude/longitude pair as floats and keeps one rule in its value constructors: if
 * either part is NaN or fails to parse, both parts become NaN, the same state as Undefined. Text
 * input comes either as one string split at a separator or as two separate strings. Both parse
 * with the current culture, and ToString writes the colon-separated form that the first
 * constructor reads by default. Equality, through both Equals and ==, treats two all-NaN values as
 * equal, so any unparsable input compares equal to Undefined.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class GeoCoordinates
    {
        /// <summary>
        /// Both parts are NaN, so every failed parse compares equal to this value.
        /// </summary>
        public static GeoCoordinates Undefined = new GeoCoordinates(float.NaN, float.NaN);


        public float Latitude { get { return _latitude; } }
        public float Longitude { get { return _longitude; } }

        private float _latitude;
        private float _longitude;

        /// <summary>
        /// Example: "12.5:-3.25" splits at the first separator into 12.5 and -3.25. Both "12.5"
        /// with no separator and "a:3" give NaN for both parts.
        /// </summary>
        public GeoCoordinates(string coordinates, char separator = ':') : this(float.NaN, float.NaN)
        {
            int sep = coordinates.IndexOf(separator);
            if (sep != -1)
            {
                // TryParse writes 0 to its out field on failure, so this reset is what turns a
                // failed parse into NaN rather than 0.
                if (!float.TryParse(coordinates.Substring(0, sep), out _latitude) ||
                    !float.TryParse(coordinates.Substring(sep + 1), out _longitude))
                {
                    _latitude = _longitude = float.NaN;
                }
            }
            else
            {
                _latitude = _longitude = float.NaN;
            }

            // Text that parses to NaN still succeeds in TryParse, so this check forces the other
            // half to NaN as well.
            if (float.IsNaN(_latitude) || float.IsNaN(_longitude))
            {
                _latitude = _longitude = float.NaN;
            }
        }

        public GeoCoordinates(string latitude, string longitude) : this(float.NaN, float.NaN)
        {
            // Same failure rule as the single-string form: one bad part makes both parts NaN.
            if (!float.TryParse(latitude, out _latitude) ||
                !float.TryParse(longitude, out _longitude))
            {
                _latitude = _longitude = float.NaN;
            }

            if (float.IsNaN(_latitude) || float.IsNaN(_longitude))
            {
                _latitude = _longitude = float.NaN;
            }
        }
        
        /// <summary>
        /// The NaN defaults make new GeoCoordinates() equal to Undefined.
        /// </summary>
        public GeoCoordinates(float latitude = float.NaN, float longitude = float.NaN)
        {
            _latitude = (float.IsNaN(latitude) || float.IsNaN(longitude)) ? float.NaN : latitude;
            _longitude = (float.IsNaN(latitude) || float.IsNaN(longitude)) ? float.NaN : longitude;
        }

        public GeoCoordinates(GeoCoordinates other)
        {
            _latitude = other.Latitude;
            _longitude = other.Longitude;
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", Latitude, Longitude);
        }

        public override bool Equals(object obj)
        {
            return (obj is GeoCoordinates) && (Equals((GeoCoordinates)obj));
        }

        /// <summary>
        /// float.Equals counts NaN equal to NaN and 0 equal to -0, so this matches == for every
        /// pair of values.
        /// </summary>
        public bool Equals(GeoCoordinates other)
        {
            return Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-and-add wrap on overflow instead of throwing.
            unchecked
            {
                int hash = -1416534245;
                hash = hash * -1521134295 + Latitude.GetHashCode();
                hash = hash * -1521134295 + Longitude.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(GeoCoordinates lhv, GeoCoordinates rhv)
        {
            // Special case: if both lat/lon are NaN, we're equal even if they contain
            // different NaN values. Unfortunately same as ".Equals()".
            if (ReferenceEquals(lhv, rhv))
            {
                return true;
            }
            if (ReferenceEquals(lhv, null) || ReferenceEquals(rhv, null))
            {
                return false;
            }
            // Plain float == is false for NaN, so the first branch is what makes two all-NaN
            // instances equal.
            return (float.IsNaN(lhv.Latitude) && float.IsNaN(rhv.Latitude)
                && float.IsNaN(lhv.Longitude) && float.IsNaN(rhv.Longitude))
                || (lhv.Latitude == rhv.Latitude && lhv.Longitude == rhv.Longitude);
        }

        public static bool operator !=(GeoCoordinates lhv, GeoCoordinates rhv)
        {
            return !(lhv == rhv);
        }
    }
}
