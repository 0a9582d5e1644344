// Stand-in for the maker's ApiMsg message family.
using CvEntitiesMsg;
using XmlManagedMsg;

namespace ApiMsg
{
    public class GenericResp : ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
        public GenericEntity entity;
    }
}
