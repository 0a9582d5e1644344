// Stand-in for the maker's GlobalParamsBaseMsg message family.
using XmlManagedMsg;

namespace GlobalParamsBaseMsg
{
    public enum ResultCode
    {
        eClmSuccess
    }
}
