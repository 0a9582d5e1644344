using AppMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Interface to perform database operations for the Indexing REST API
    /// </summary>
    public interface IndexingDbContext
    {
        /// <summary>
        /// Each operation runs under the given userId; list and delete take a guid.
        /// </summary>
        GetIndexingTagRes AppGetIndexTagList(int userId, string guid);
        IndexingTagRes AppCreateIndexTag(int userId, IndexingTagReq req);
        IndexingTagRes AppDeleteIndexTag(int userId, string guid);
    }
}
