/*
 * Two helpers: one copies ASP.NET Core query-string values into a NameValueCollection, and the
 * other splits any sequence into fixed-size chunks lazily as it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace GALLANIX.WebServer.Services
{
    public static class UtilityExtensions
    {
        public static NameValueCollection ToNVC(this IQueryCollection qc)
        {
            var nv = new NameValueCollection();
            foreach (string key in qc.Keys)
            {
                StringValues value;
                // StringValues converts to one string, joining repeated keys with commas: ?a=1&a=2
                // stores "1,2" under a.
                if (qc.TryGetValue(key, out value))
                {
                    nv.Add(key, value);
                }
                else
                {
                    nv.Add(key, String.Empty);
                }
            }
            return nv;
        }

        /// <summary> Splits an <see cref="IEnumerable{T}"/> into batches of the specified <paramref name="size"/>.
        /// </summary>
        public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int size)
        {
            // Each full batch is yielded as its own new array because bucket is reset to null
            // afterwards, so a consumer can keep earlier batches while later ones fill.
            TSource[] bucket = null;
            var count = 0;

            foreach (var item in source)
            {
                if (bucket == null)
                    bucket = new TSource[size];

                bucket[count++] = item;
                if (count != size)
                    continue;

                yield return bucket;

                bucket = null;
                count = 0;
            }

            // Return the last bucket with all remaining elements
            if (bucket != null && count > 0)
                yield return bucket.Take(count).ToArray();
        }
    }
}
