/*
 * Contract for finding a user by id, GUID, login or email; every argument is optional, defaulting
 * to 0, empty strings, LIST_LEVEL_MINIMUM and no cache override.
 */
using AppMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IUserLookUpService
    {

        UserLookupResponse LookupUserInfo(int userId = 0, string userGuid = "",
            string login = "", string email = "",
            ListPropertyLevels level = ListPropertyLevels.LIST_LEVEL_MINIMUM,
            bool overrideCache = false);

        UserLookupResponse LookupUserInfoWithNoError(int userId = 0, string userGuid = "",
            string login = "", string email = "",
            ListPropertyLevels level = ListPropertyLevels.LIST_LEVEL_MINIMUM,
            bool overrideCache = false);
    }

}
