/*
 * Declares a single bool check keyed by an unsigned client id.
 */
namespace GALLANIX.WebServer.Services
{
    public interface IDiscussionDbContext
    {
        bool IsMongoDbInstalled(uint ClientId);
    }
}
