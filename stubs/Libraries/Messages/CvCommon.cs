// Stand-in for the maker's CvCommon message family.
using XmlManagedMsg;

namespace CvCommon
{
    public enum PackageId
    {
        PackageIdMongoDB,
        PackageIdMongoDBLite
    }
}
