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
        /// Here regBase is a file path and field is not used. The first line containing key wins;
        /// every occurrence of key is removed and the rest trimmed. Example: "sCSHOSTNAME host1"
        /// gives "host1".
        /// </summary>
        public bool GetRegValue(string regBase, string field, string key, out string value)
        {
            if (!File.Exists(regBase))
            {
                value = null;
                return false;
            }
            var contents = File.ReadAllLines(regBase);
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
            string regBase = registryBase + keyName;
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
    }
}
