// Stand-in for the maker's native application-manager wrappers (AppMgrCppSharp): password
// decryption, the local client's id and the global parameters. The stand-in's "encryption" is
// Base64, so registry and database credentials are stored Base64-encoded.
using System;
using System.Collections.Concurrent;
using System.Text;

namespace AppMgrCppSharp
{
    public static class QSDKApiCppSharp
    {
        /// <summary>
        /// Decodes an encrypted password into output; 0 on success, 1 for text that is not in the
        /// encrypted form, 2 when output (size characters) is too small.
        /// </summary>
        public static uint QDecryptPasswordAnsi(string encrypted, StringBuilder output, ref int size)
        {
            string plain;
            try
            {
                plain = Encoding.UTF8.GetString(Convert.FromBase64String(encrypted ?? string.Empty));
            }
            catch (FormatException)
            {
                return 1;
            }
            if (plain.Length >= size)
                return 2;
            output.Clear().Append(plain);
            size = plain.Length;
            return 0;
        }
    }

    public class CVClientCppSharp
    {
        /// <summary>
        /// The id of the client this process runs on: the registry value nCLIENTID of the key
        /// Galaxy\&lt;instance&gt;\Base. Returns 0 when found, 1 otherwise.
        /// </summary>
        public static int GetLocalClientId(ref uint clientId)
        {
            using (var key = CvDotNetCoreStub.CvRegistry.OpenKey($"Galaxy\\{CVWebLibStandard.AppConf.getFocus()}\\Base"))
            {
                if (uint.TryParse(key?.GetValue("nCLIENTID", null) as string, out uint id))
                {
                    clientId = id;
                    return 0;
                }
            }
            return 1;
        }
    }

    /// <summary>
    /// The CommCell's global parameters, held by the stand-in for the life of the process.
    /// get returns 0 when the parameter exists, 1 otherwise; set returns 0.
    /// </summary>
    public class CVGlobalParamCppSharp
    {
        static readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int get(string name, ref string value)
        {
            if (!values.TryGetValue(name, out var stored))
                return 1;
            value = stored;
            return 0;
        }

        public int get(string name, ref int value)
        {
            if (!values.TryGetValue(name, out var stored) || !int.TryParse(stored, out int number))
                return 1;
            value = number;
            return 0;
        }

        public int set(string name, string value)
        {
            values[name] = value ?? string.Empty;
            return 0;
        }

        public int set(string name, int value) => set(name, value.ToString());
    }

    /// <summary>
    /// Active Directory details of an application; the stand-in has no directory service, so
    /// every lookup reports that none is configured.
    /// </summary>
    public class ApplicationTypeGranADManagedCppSharp
    {
        public ApplicationTypeGranADManagedCppSharp(uint clientId, uint appId)
        {
        }

        public int getADUserName(ref string userName) => 1;
    }
}
