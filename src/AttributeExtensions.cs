/*
 * Reads one value from a type's attribute of the given kind, searching inherited attributes too.
 * It returns default(TValue) when no such attribute is applied.
 */
using System;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
    public static class AttributeExtensions
    {
        public static TValue GetAttributeValue<TAttribute, TValue>(
            this Type type,
            Func<TAttribute, TValue> valueSelector)
            where TAttribute : Attribute
        {
            if (type.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() is TAttribute att)
            {
                return valueSelector(att);
            }
            return default(TValue);
        }
    }
}
