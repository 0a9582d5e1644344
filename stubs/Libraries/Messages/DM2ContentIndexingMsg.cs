// Stand-in for the maker's DM2ContentIndexingMsg message family.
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
    }

    public class CheckCredentialResp : ProcessingInfoBase
    {
    }

    public class Error : ProcessingInfoBase
    {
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

    public class ProviderServiceType : ProcessingInfoBase
    {
    }

    public class RetentionJobErrorLevel : ProcessingInfoBase
    {
    }

    public class SetEULAFlagRequest : ProcessingInfoBase
    {
    }

    public class VerifyIndexingLicenseResp : ProcessingInfoBase
    {
    }

    public class WARegisterSiteData : ProcessingInfoBase
    {
    }

    public class WARegisteredSitesResp : ProcessingInfoBase
    {
    }
    public class CloudAppsConstants : ProcessingInfoBase
    {
    }

    public class NASClientsResp : ProcessingInfoBase
    {
    }
}
