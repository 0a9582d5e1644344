// Stand-in for the maker's databrowseMsg message family.
using XmlManagedMsg;

namespace databrowseMsg
{
    public class BrowseRequest : ProcessingInfoBase
    {
    }
}
