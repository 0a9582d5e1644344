// Stand-in for the maker's StorageProvisioningMsg message family.
using XmlManagedMsg;

namespace StorageProvisioningMsg
{
    public class MMSProvAllocationPolicy : ProcessingInfoBase
    {
        public int policyId;
    }

    public class MMSProvAllocationPolicyType : ProcessingInfoBase
    {
    }

    public class MMSProvGUIResponseHostsTable : ProcessingInfoBase
    {
    }

    public class MMSProvGroupInfo : ProcessingInfoBase
    {
    }

    public class MMSProvInfo : ProcessingInfoBase
    {
    }

    public class MMSProvPolicyInfo : ProcessingInfoBase
    {
    }

    public class MMSProvStoragePoolInfo : ProcessingInfoBase
    {
    }
    public class MMSProvFeatureIds : ProcessingInfoBase
    {
        public int featureId;
        public string featureName;
    }
}
