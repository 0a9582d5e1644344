// Stand-in for the maker's WorkflowMsg message family.
using XmlManagedMsg;

namespace WorkflowMsg
{
    public class GenericResp : ProcessingInfoBase
    {
    }

    public class GetClientForWorkflowReq : ProcessingInfoBase
    {
    }

    public class GetClientForWorkflowResp : ProcessingInfoBase
    {
    }
}
