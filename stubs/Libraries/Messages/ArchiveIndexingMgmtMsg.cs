// Stand-in for the maker's ArchiveIndexingMgmtMsg message family.
using XmlManagedMsg;

namespace ArchiveIndexingMgmtMsg
{
    public enum ArchiveIndexingGeneralErrorType
    {
    }
}
