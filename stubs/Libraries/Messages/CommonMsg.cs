// Stand-in for the maker's CommonMsg message family.
using XmlManagedMsg;

namespace CommonMsg
{
    public class IPAddress : ProcessingInfoBase
    {
        public string address;
    }

    public enum UserAuthorization
    {
        UA_RESTORE,
        UA_BROWSE,
        UA_DOWNLOAD,
        UA_OOP_RESTORE,
        UA_COPY_BIN,
        UA_FILE_RECALL,
        UA_ARCHIVE_RECALL,
        UA_DDB_RECALL,
        UA_NC_PRUNED,
        UA_DOCUMENT_RESTORE,
        UA_CUSTOM_WEBVIEW
    }

    public class UserPassword : ProcessingInfoBase
    {
        public string userName;
        public byte[] password;
        public bool isSet;
    }

    public enum VSVendor
    {
        eVSVendorUnknown,
        eVSVMware,
        eVSMicrosoft,
        eVSvCloud,
        eVSXen,
        eVSAmazon,
        eVSAzure,
        eVSAzureV2,
        eVSAzureStack,
        eVSRedHat,
        eVSNutanix,
        eVSOracleVM,
        eVSOpenStack,
        eVSDocker,
        eVSOracleCloud,
        eVSGoogleCloud,
        eVSOracleCloudInfrastructure,
        eVSAlibabaCloud,
        eVSKubernetes,
        eVSOpenShift,
        VMW,
        AZURE,
        AZURE_V2
    }

    public enum COMMONErrorCode
    {
        eCVSuccess,
        eCVCompleteWithXReturnCode
    }

    public enum ErrorCode
    {
        ErrorCode_NoError,
        ErrorCode_Abort
    }
}
