// Stand-in for the maker's BlockReplicationMsg message family.
using XmlManagedMsg;

namespace BlockReplicationMsg
{
    public class BlockReplicationInfo : ProcessingInfoBase
    {
    }

    public class GetBlockReplicationBootInfoReq : ProcessingInfoBase
    {
    }

    public class GetBlockReplicationBootInfoResp : ProcessingInfoBase
    {
    }

    public class GetBlockReplicationInfoReq : ProcessingInfoBase
    {
    }

    public class GetBlockReplicationInfoResp : ProcessingInfoBase
    {
    }

    public class SetBlockReplicationBootInfoReq : ProcessingInfoBase
    {
    }
}
