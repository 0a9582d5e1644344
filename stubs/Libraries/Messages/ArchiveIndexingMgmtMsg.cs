// Stand-in for the maker's ArchiveIndexingMgmtMsg message family.
using XmlManagedMsg;

namespace ArchiveIndexingMgmtMsg
{
    public enum ArchiveIndexingGeneralErrorType
    {
        GENERAL_ERROR_EMAIL_MULTIPLE_LOGIN = 1135,
        GENERAL_ERROR_LOGIN_NOT_FOUND = 1136
    }
}
