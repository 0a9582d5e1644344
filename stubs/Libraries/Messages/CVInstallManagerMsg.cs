// Stand-in for the maker's CVInstallManagerMsg message family.
using XmlManagedMsg;

namespace CVInstallManagerMsg
{
    public class ActiveDirectory : ProcessingInfoBase
    {
    }
}
