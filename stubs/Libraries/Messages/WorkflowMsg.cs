// Stand-in for the maker's WorkflowMsg message family.
using XmlManagedMsg;

namespace WorkflowMsg
{
    public class GenericResp : ProcessingInfoBase
    {
    }

    public class GetClientForWorkflowReq : ProcessingInfoBase
    {
        public bool alwaysReturnEngine;
        public CvEntitiesMsg.ClientEntity defaultClient;
        public CvEntitiesMsg.WorkflowEntity workflow;
    }

    public class GetClientForWorkflowResp : ProcessingInfoBase
    {
    }
}
