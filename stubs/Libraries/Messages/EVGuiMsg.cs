// Stand-in for the maker's EVGuiMsg message family.
using XmlManagedMsg;

namespace EVGuiMsg
{
    public class BLREligibleClientsResp : ProcessingInfoBase
    {
    }

    public class CN2GetRegCommcellsResp : ProcessingInfoBase
    {
    }

    public class DT_node : ProcessingInfoBase
    {
    }

    public class GenericResp : ProcessingInfoBase
    {
    }

    public class GetVirtualMachineDestinationsReq : ProcessingInfoBase
    {
        public string esxServerName;
        public CvEntitiesMsg.GenericEntity instanceEntity;
    }

    public class IdName : ProcessingInfoBase
    {
        public uint id;
    }

    public class MediaAgentMountPathInfo : ProcessingInfoBase
    {
    }

    public class RegistrationInformation : ProcessingInfoBase
    {
        public string ccguid;
        public uint ccinstalltime;
        public uint majorbrandid;
        public uint minibrandid;
    }

    public class UMDSProviderListReq : ProcessingInfoBase
    {
    }

    public class UMDSProviderListResp : ProcessingInfoBase
    {
    }
}
