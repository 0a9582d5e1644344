// Stand-in for the maker's GlobalBaseMsg message family.
using XmlManagedMsg;

namespace GlobalBaseMsg
{
    public enum MonitoringPolicyStatus
    {
        deleted,
        manuallyStopped,
        notConfigured
    }
}
