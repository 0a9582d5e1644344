namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Distributed storage data, served by CommservDBContext.
    /// </summary>
    public interface IDistributedStorageDbContext
    {
    }
}
