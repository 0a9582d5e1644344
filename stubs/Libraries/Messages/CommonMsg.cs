// Stand-in for the maker's CommonMsg message family.
using XmlManagedMsg;

namespace CommonMsg
{
    public class IPAddress : ProcessingInfoBase
    {
    }

    public class UserAuthorization : ProcessingInfoBase
    {
    }

    public class UserPassword : ProcessingInfoBase
    {
    }

    public class VSVendor : ProcessingInfoBase
    {
    }
    public class COMMONErrorCode : ProcessingInfoBase
    {
    }

    public class ErrorCode : ProcessingInfoBase
    {
    }
}
