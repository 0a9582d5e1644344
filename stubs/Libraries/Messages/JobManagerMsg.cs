// Stand-in for the maker's JobManagerMsg message family.
using XmlManagedMsg;

namespace JobManagerMsg
{
    public class JobDetailRequest : ProcessingInfoBase
    {
        public long jobId;
        public bool selectOutput;
        public bool showAttempt;
    }

    public class JobDetailResponse : ProcessingInfoBase
    {
    }

    public class JobListRequest : ProcessingInfoBase
    {
    }

    public class JobListResponse : ProcessingInfoBase
    {
    }

    public class JobSummaryReq : ProcessingInfoBase
    {
    }

    public class JobSummaryResp : ProcessingInfoBase
    {
    }

    public class JobsSucessFailCountReq : ProcessingInfoBase
    {
    }

    public class JobsSucessFailCountResp : ProcessingInfoBase
    {
    }

    public class LoadDetailReq : ProcessingInfoBase
    {
    }

    public class LoadDetailResp : ProcessingInfoBase
    {
    }

    public class TopMostJobErrorsReq : ProcessingInfoBase
    {
    }

    public class TopMostJobErrorsResp : ProcessingInfoBase
    {
    }
}
