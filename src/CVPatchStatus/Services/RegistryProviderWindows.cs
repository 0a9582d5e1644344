/*
 * Reads values and subkey names under HKEY_LOCAL_MACHINE for the patch-status code on Windows.
 * GetRegValue uses direct Advapi32 calls: it queries a value once to learn its type and string
 * text, queries again into a byte buffer for numeric types, and closes the opened key on every
 * exit. GetSubkey uses the managed RegistryKey API on the 64-bit view. Both methods report missing
 * data by returning false, and both rewrap any exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace CVPatchStatus.Services {
    public class RegistryProviderWindows : IRegistryProvider {

        readonly string instance;
        const uint ERROR_SUCCESS = 0;

        private static int KEY_READ = 0x20019;

        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        [DllImport("Advapi32.dll")]
        static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out UIntPtr phkResult);

        [DllImport("Advapi32.dll")]
        static extern uint RegCloseKey(UIntPtr hKey);

        [DllImport("Advapi32.dll")]
        static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, ref uint lpType, byte[] lpData, ref uint lpcbData);

        [DllImport("Advapi32.dll")]
        public static extern int RegQueryValueEx(
                   UIntPtr hKey,
                   string lpValueName,
                   int lpReserved,
                   ref uint lpType,
                   StringBuilder lpData,
                   ref uint lpcbData);

        public RegistryProviderWindows(string instance) {
            this.instance = instance;
        }

        /// <summary>
        /// Returns true only for string values and for 32-bit or 64-bit numeric values, each
        /// rendered as text. A key that cannot be opened gives false with value null. Any other
        /// value type gives false with an empty string.
        /// </summary>
        public bool GetRegValue(string registryBase, string keyName, string valueName, out string value) {
            UInt32 type = 0;
            UInt32 size = 1024;
            UIntPtr phkResult = UIntPtr.Zero;
            value = null;
            try {
                string regBase = registryBase + keyName;
                if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, regBase, 0, KEY_READ, out phkResult) == ERROR_SUCCESS) {
                    var lpData = new StringBuilder(1024);
                    // This first call reads string data into lpData and, whatever the value's
                    // type, sets type, which picks the branch below.
                    RegQueryValueEx(phkResult, valueName, 0, ref type, lpData, ref size);
                    switch (type) {
                        case 4: { // REG_DWORD
                            byte[] result = new byte[4];
                            uint dataSize = 4;
                            RegQueryValueEx(phkResult, valueName, 0, ref type, result, ref dataSize);
                            byte[] bytes_para_num = new byte[4];
                            for (int i = 0; i < result.Length; i++)
                                bytes_para_num[i] = result[i];
                            // BitConverter uses the machine's byte order. On little-endian
                            // hardware, stored bytes 2C 01 00 00 become "300".
                            value = BitConverter.ToUInt32(bytes_para_num, 0).ToString();
                            return true;
                        }
                        case 11: { // REG_QWORD
                            byte[] result = new byte[8];
                            uint dataSize = 8;
                            RegQueryValueEx(phkResult, valueName, 0, ref type, result, ref dataSize);
                            byte[] bytes_para_num = new byte[8];
                            for (int i = 0; i < result.Length; i++)
                                bytes_para_num[i] = result[i];
                            // Same as the 32-bit case, but over eight bytes, printed as an
                            // unsigned decimal.
                            value = BitConverter.ToUInt64(bytes_para_num, 0).ToString();
                            return true;
                        }
                        case 1:    // REG_SZ
                        case 2: {   // REG_EXPAND_SZ
                            value = lpData.ToString();
                            return true;
                        }
                        default: {
                            value = string.Empty;
                            return false;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex) {
                // Rethrown as a plain Exception whose message is the original exception's full
                // ToString text. Callers can then only catch Exception and cannot see the original
                // type.
                throw new Exception(ex.ToString());
            }
            finally {
                // Runs on every exit path, including the returns inside the switch, so the key
                // opened above is closed exactly once.
                if (phkResult != UIntPtr.Zero) {
                    var error = RegCloseKey(phkResult);
                }
            }
        }

        /// <summary>
        /// Returns the first name GetSubKeyNames yields. When the key is missing, OpenSubKey
        /// returns null, and the ?. operator turns that into a false result with a null value.
        /// </summary>
        public bool GetSubkey(string registryBase, string keyName, out string value) {
            string regBase = registryBase + keyName;
            try {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                var subKeyNames = rk.OpenSubKey(regBase)?.GetSubKeyNames();
                if (subKeyNames != null && subKeyNames.Length > 0) {
                    value = subKeyNames[0];
                    return true;
                }
                value = null;
                return false;
            }
            catch (Exception ex) {
                throw new Exception(ex.ToString());
            }
        }
    }
}
