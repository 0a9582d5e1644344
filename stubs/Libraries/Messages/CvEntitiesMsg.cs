// Stand-in for the maker's CvEntitiesMsg message family.
using XmlManagedMsg;

namespace CvEntitiesMsg
{
    public class GenericEntity : ProcessingInfoBase
    {
    }
}
