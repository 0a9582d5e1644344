// Stand-in for the maker's VirtualServerMsg message family.
using XmlManagedMsg;

namespace VirtualServerMsg
{
    public class VMSubClientEntity : ProcessingInfoBase
    {
    }
}
