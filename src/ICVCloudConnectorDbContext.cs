/*
 * Declares one registration lookup that returns a success flag and, through out parameters, the
 * CommCell GUID, name, install time and two brand ids.
 */
using System.Collections.Concurrent;

namespace GALLANIX.WebServer.Services
{
    public interface ICVCloudConnectorDbContext
    {
        bool GetCommCellInfoForRegistration(int commCellId, out string commCellGuid, out string commCellName, out int commCellInstallTime, out int commCellBrandId, out int commCellMiniBrandId);
    }
}
