// Stand-in for the maker's registry library (CvDotNetCoreStub). It reads the registry folder
// named by the CV_REGISTRY_PATH environment variable: a key path is a folder below it, and the
// key's values are "name value" lines in the file ".properties" inside that folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace CvDotNetCoreStub
{
    public static class CvRegistry
    {
        public const string RootVariable = "CV_REGISTRY_PATH";
        public const string ValuesFile = ".properties";

        public static string Root => Environment.GetEnvironmentVariable(RootVariable) ?? "registry";

        /// <summary>
        /// Opens a key such as "Galaxy\Instance001\Database"; null when the key does not exist.
        /// </summary>
        public static CvRegistryKey OpenKey(string path)
        {
            string folder = Path.Combine(Root, path.Replace('\\', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar));
            return Directory.Exists(folder) ? new CvRegistryKey(folder) : null;
        }
    }

    public sealed class CvRegistryKey : IDisposable
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CvRegistryKey(string folder)
        {
            string file = Path.Combine(folder, CvRegistry.ValuesFile);
            if (!File.Exists(file))
                return;
            foreach (var line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                if (text.Length == 0)
                    continue;
                int space = text.IndexOfAny(new[] { ' ', '\t' });
                string name = space == -1 ? text : text.Substring(0, space);
                values[name] = space == -1 ? string.Empty : text.Substring(space + 1).Trim();
            }
        }

        public object GetValue(string name, object defaultValue)
        {
            return values.TryGetValue(name, out var value) ? value : defaultValue;
        }

        public void Dispose()
        {
        }
    }
}
