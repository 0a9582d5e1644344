/*
 * Numbers favorites columns in order, from userId at 0 to modified at 10, one index each.
 */
namespace GALLANIX.WebServer.Services
{
    public enum FavoritesColumns
    {
        userId = 0,
        clientId = 1,
        subclientId = 2,
        filePath = 3,
        fileDisplayName = 4,
        fileModificationTime = 5,
        isFolder = 6,
        isLiveBrowse = 7,
        flag = 8,
        created = 9,
        modified = 10
    }
}
