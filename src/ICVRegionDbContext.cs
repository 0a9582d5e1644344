/*
 * Declares region get, create, update and delete calls, each taking user, locale and a typed
 * request and returning RegionResp. A separate call sorts destination client ids by geographic
 * closeness to a source entity.
 */
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public interface ICVRegionDbContext
    {
        ApiMsg.RegionResp GetRegions(int userId, int localeId, ApiMsg.GetRegionReq request);
        ApiMsg.RegionResp DeleteRegion(int userId, int localeId, ApiMsg.DeleteRegionReq request);
        ApiMsg.RegionResp CreateRegion(int userId, int localeId, ApiMsg.CreateRegionReq request);
        ApiMsg.RegionResp UpdateRegion(int userId, int localeId, ApiMsg.UpdateRegionReq request);
        ApiMsg.ClientList GetSortedListBasedOnClosestGeoLocation(int sourceEntityId, int sourceEntityType, List<int> destClientIds);
    }
}
