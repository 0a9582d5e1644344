// Stand-in for the maker's IdaMsg message family.
using XmlManagedMsg;

namespace IdaMsg
{
    public class CMCaseDetailsResp : ProcessingInfoBase
    {
    }

    public class CMDefinitionReq : ProcessingInfoBase
    {
    }

    public class CMDefinitionResp : ProcessingInfoBase
    {
    }

    public class EmailDiscoverReq : ProcessingInfoBase
    {
        public CvEntitiesMsg.GenericEntity entity;
    }

    public class GenericResp : ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
    }

    public class GetCloudAppAssociationsResp : ProcessingInfoBase
    {
    }

    public class GetCloudAppPolicyAssociationReq : ProcessingInfoBase
    {
    }

    public class GetExchangeCloudAppUserRequest : ProcessingInfoBase
    {
    }

    public class GetExchangeCloudAppUserResponse : ProcessingInfoBase
    {
    }

    public class GetOffice365OneDriveV2PseudoClientsReq : ProcessingInfoBase
    {
    }

    public class GetOffice365OneDriveV2PseudoClientsResp : ProcessingInfoBase
    {
    }

    public class GetOneDriveAllUsersReq : ProcessingInfoBase
    {
    }

    public class GetOneDriveAllUsersResp : ProcessingInfoBase
    {
    }

    public class GetVMInfoReq : ProcessingInfoBase
    {
        public VMEntity vmEntity;
    }

    public class GetVMInfoResp : ProcessingInfoBase
    {
    }

    public class GetVMPolicyReq : ProcessingInfoBase
    {
    }

    public class GetVMPolicyResp : ProcessingInfoBase
    {
        public GenericResp errorResp;
    }

    public class GetVirtualMachinesReq : ProcessingInfoBase
    {
    }

    public class GetVirtualMachinesResp : ProcessingInfoBase
    {
        public GenericResp error;
    }

    public class VMEntity : ProcessingInfoBase
    {
        public string vmGUID;
        public string vmName;
    }
}
