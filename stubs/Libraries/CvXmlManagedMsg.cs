// Stand-in for the maker's base message constants (CvXmlManagedMsg): application error codes.
namespace CvXmlManagedMsg
{
    public enum CVXmlManagedMsgBaseStandard
    {
        EA_APP_ERROR_NONE = 0,
        EA_NOT_SUPPORTED = 1
    }
}
