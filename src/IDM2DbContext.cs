/*
 * Declares one analytics engine lookup whose three parameters are all optional, so it can be
 * called with none.
 */
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface IDM2DbContext
    {
      
        List<IndexServer> GetAllAnalyticsEngines(string engineType = "", int userId = 0, int permissionId = 0);
    }
}
