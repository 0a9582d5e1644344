using System;
using System.IO;
using System.Linq;

namespace CVPatchStatus.Services
{
    public class RegistryProviderLinux : IRegistryProvider
    {
        readonly string instance;

        public RegistryProviderLinux(string instance)
        {
            this.instance = instance;
        }

        /// <summary>
        /// The key regBase + field is a folder of the registry folder, its values lines of the file
        /// in it. The first line containing key wins; every occurrence of key is removed and the
        /// rest trimmed. Example: "sCSHOSTNAME host1" gives "host1".
        /// </summary>
        public bool GetRegValue(string regBase, string field, string key, out string value)
        {
            string file = Path.Combine(Folder(regBase + field), CvDotNetCoreStub.CvRegistry.ValuesFile);
            if (!File.Exists(file))
            {
                value = null;
                return false;
            }
            var contents = File.ReadAllLines(file);
            foreach (var line in contents)
            {
                if (line.Contains(key))
                {
                    value = line.Replace(key, string.Empty).Trim();
                    return true;
                }
            }
            value = null;
            return false;
        }

        public bool GetSubkey(string registryBase, string keyName, out string value)
        {
            string regBase = Folder(registryBase + keyName);
            var folderList = Directory.GetDirectories(regBase);
            if (folderList != null && folderList.Length > 0)
            {
                value = folderList[0];
                // Strips the parent path and its separator so only the folder name remains, like
                // the subkey name on Windows.
                value = value.Substring(value.IndexOf(regBase) + regBase.Length + 1);
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// The registry folder of a key path: from its Galaxy node on, below the registry root
        /// ("SOFTWARE\Vendor\Galaxy\Instance001\CommServe" is &lt;root&gt;/Galaxy/Instance001/CommServe).
        /// </summary>
        static string Folder(string registryPath)
        {
            int galaxy = registryPath.IndexOf(@"Galaxy\", StringComparison.OrdinalIgnoreCase);
            string relative = (galaxy == -1 ? registryPath : registryPath.Substring(galaxy)).TrimEnd('\\');
            return Path.Combine(CvDotNetCoreStub.CvRegistry.Root, relative.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
