/*
 * Contract reading registry values and subkeys; each returns bool plus out string.
 */
namespace CVPatchStatus.Services
{
    public interface IRegistryProvider
    {
        bool GetRegValue(string registryBase, string keyName, string valueName, out string value);
        bool GetSubkey(string registryBase, string keyName, out string value);
    }
}
