// Stand-in for the maker's QSDKLoginMsg message family.
using XmlManagedMsg;

namespace QSDKLoginMsg
{
    public class QHeaderMsg : ProcessingInfoBase
    {
    }
}
