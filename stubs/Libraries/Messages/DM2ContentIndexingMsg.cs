// Stand-in for the maker's DM2ContentIndexingMsg message family.
using System.Collections.Generic;
using XmlManagedMsg;

namespace DM2ContentIndexingMsg
{
    public class ApplicationLicenseRequest : ProcessingInfoBase
    {
    }

    public class ApplicationLicenseResponse : ProcessingInfoBase
    {
    }

    public class AuxiliaryApplicationResponse : ProcessingInfoBase
    {
    }

    public class CheckCredentialReq : ProcessingInfoBase
    {
        public string username;
    }

    public class CheckCredentialResp : ProcessingInfoBase
    {
        public List<Error> errList;
        public string token;
        public string userName;
    }

    public class Error : ProcessingInfoBase
    {
        public string errLogMessage;
        public int errorCode;

        public enum ErrorCode
        {
            ErrHSM_INVALID_INPUT_DATA,
            ErrHSM_INVALID_POLICY_ID,
            ErrHSM_NO_ERROR
        }
    }

    public class GResultItem : ProcessingInfoBase
    {
    }

    public class GetIndexingSettingsResp : ProcessingInfoBase
    {
    }

    public class IndexingGetJobReq : ProcessingInfoBase
    {
    }

    public class IndexingGetJobResp : ProcessingInfoBase
    {
    }

    public class IndexingV2GetJobListReq : ProcessingInfoBase
    {
    }

    public class IndexingV2GetJobListResp : ProcessingInfoBase
    {
    }

    public class NASClientAggregatesResp : ProcessingInfoBase
    {
    }

    public class NASClientLUNsResp : ProcessingInfoBase
    {
    }

    public class NASClientVolumesResp : ProcessingInfoBase
    {
    }

    public enum ProviderServiceType
    {
        kInternal
    }

    public class RetentionJobErrorLevel : ProcessingInfoBase
    {
    }

    public class SetEULAFlagRequest : ProcessingInfoBase
    {
        public bool EULAflag;
        public int userId;
    }

    public class VerifyIndexingLicenseResp : ProcessingInfoBase
    {
    }

    public class WARegisterSiteData : ProcessingInfoBase
    {
        public string siteData;
        public int userPermission;
    }

    public class WARegisteredSitesResp : ProcessingInfoBase
    {
        public Error errorObject;
        public List<WARegisterSiteData> listOfSites;
    }
    public static class CloudAppsConstants
    {
        public enum CloudAppType
        {
            CLOUD_APPS
        }
    }

    public class NASClientsResp : ProcessingInfoBase
    {
    }
}
