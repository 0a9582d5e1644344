using GALLANIX.WebServer.Handlers;
using System.Linq;
using System.Net;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Looks up user records through the back end and caches each response under its user GUID and
    /// property level, with user id and login entries pointing to that GUID.
    /// </summary>
    public class UserLookUpServiceImpl : IUserLookUpService
    {
        private IBackendProcessorService Processor { get; }
        private ICVManagedLoggerService Logger { get; }

        private IApplicationCacheService AppCache { get; }

        public UserLookUpServiceImpl(
            IBackendProcessorService processor,
            ICVManagedLoggerService logger,
            IApplicationCacheService appCache)
        {
            Processor = processor;
            Logger = logger;
            AppCache = appCache;
        }

        public AppMsg.UserLookupResponse LookupUserInfo(int userId = 0, string userGuid = "", string login = "", string email = "", AppMsg.ListPropertyLevels level = AppMsg.ListPropertyLevels.GlobalGroupId | 
            AppMsg.ListPropertyLevels.LocalOnly, bool overrideCache = false)
        {
            Logger.Write(Severity.Verbose, $"received parameters: userId [{userId}], userGuid [{userGuid}], login [{login}], " +
                                           $"email [{email}], propLevel [{level.ToString()}],overrideCache[{overrideCache}] ");

            //First attempt at fetching the response from cache
            if (!overrideCache && TryGetUserLookUpInfoFromCache(userId, userGuid, login, level, out var response))
            {
                Logger.Write(Severity.Verbose, $"found UserLookupInfo from cache, response is [{XMLEncoder.encodeForLogging(response)}]");
                return response;
            }

            var request = new AppMsg.UserLookupRequest { level = level };
            if (userId != 0)
            {
                request.userId = userId;
            }
            if (!string.IsNullOrWhiteSpace(userGuid))
            {
                request.userGUID = userGuid;
            }
            if (!string.IsNullOrWhiteSpace(login))
            {
                request.userName = login;
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                request.email = email;
            }

            // The back end may reply with either a UserLookupResponse or a GenericResp; a
            // GenericResp is treated as an error.
            var (code, respInfo) = Processor.HandleMessage(request, typeof(AppMsg.UserLookupResponse), typeof(AppMsg.GenericResp));

            //if any other reply was received, consider that an error
            if (respInfo is AppMsg.GenericResp error)
            {
                Logger.Write(Severity.Error, $"received error. GenericResp is [{XMLEncoder.encodeForLogging(respInfo)}]");
                // raise an exception and let the infra treat it accordingly
                throw new HandlerException(HttpStatusCode.BadRequest, error.errorMessage, null);
            }

            // Any reply that is neither expected type becomes null.
            response = respInfo as AppMsg.UserLookupResponse;

            //If we got a response from QSDK we will add cache it for repeated queries
            if (code == 0)
            {
                SetApplicationCacheForUserLookUpInfo(response, level);
            }

            return response;
        }

        //this method tries to fetch the response from the application cache if present.The cache has two distinct parts
        // 1/one fixed value for user guid for a given user id ( repeated queries against same user guid)
        // 2/another for user lookup response corresponding to user guid
        private bool TryGetUserLookUpInfoFromCache(int userId, string userGuid, string login, AppMsg.ListPropertyLevels level, out AppMsg.UserLookupResponse response)
        {
            response = null;

            bool success = false;

            // The user id is checked before the login, so when both are given the login is never
            // used to find the GUID.
            if (string.IsNullOrWhiteSpace(userGuid) && userId != 0)
            {
                AppCache.TryGet($"UserGUID_FOR_{userId}", out userGuid);
            }
            else if (string.IsNullOrWhiteSpace(userGuid) && !string.IsNullOrWhiteSpace(login))
            {
                AppCache.TryGet($"UserGUID_FOR_LOGIN_{login}", out userGuid);
            }

            if (!string.IsNullOrWhiteSpace(userGuid))
            {
                // The property level is part of the key, so the same user fetched at another level
                // is a cache miss.
                success = AppCache.TryGet(
                    string.Format(AppCache.CacheKey.USER_LOOKUP_RESPONSE_FOR_USERGUID_WITH_PROP_LEVEL, userGuid, level), out response);
            }

            return success;
        }

        //this method add the userlookupresponse info to the app cache for future use
        // two distinct entries in cache are added as follows
        // 1/one for user guid for a given user id ( repeated queries against same user guid by one of the parameters- userId, login , email)
        // 2/another for user lookup response corresponding to user guid
        private void SetApplicationCacheForUserLookUpInfo(AppMsg.UserLookupResponse response, AppMsg.ListPropertyLevels level)
        {
            // Only the first user in the response is cached; a null or empty-valued list, or a
            // missing entity, skips caching.
            if (response?.users?.FirstOrDefault()?.userEntity == null)
            {
                return;
            }

            var userId = response.users[0].userEntity.userId;
            var userGuid = response.users[0].userEntity.userGUID;
            var login = response.users[0].userEntity.userName;
            AppCache.Set(string.Format(AppCache.CacheKey.USER_LOOKUP_RESPONSE_FOR_USERGUID_WITH_PROP_LEVEL, userGuid, level), response, ApplicationCacheEvictionRule.Temporary);
            AppCache.Set($"UserGUID_FOR_{userId}", userGuid, ApplicationCacheEvictionRule.Temporary);
            // Logins use their own key prefix, so a login that spells a number does not share an
            // entry with that user id.
            AppCache.Set($"UserGUID_FOR_LOGIN_{login}", userGuid, ApplicationCacheEvictionRule.Temporary);
        }

        /// <summary>
        /// Same as LookupUserInfo, except that a back-end error returns an empty response rather
        /// than throwing.
        /// </summary>
        public AppMsg.UserLookupResponse LookupUserInfoWithNoError(int userId = 0, string userGuid = "", string login = "", string email = "", AppMsg.ListPropertyLevels level = AppMsg.ListPropertyLevels.GlobalGroupId |
                                                                   AppMsg.ListPropertyLevels.LocalOnly, bool overrideCache = false)
        {
            Logger.Write(Severity.Verbose, $"received parameters: userId [{userId}], userGuid [{userGuid}], login [{login}], " +
            $"email [{email}], propLevel [{level.ToString()}],overrideCache[{overrideCache}] ");

            //First attempt at fetching the response from cache
            if (!overrideCache && TryGetUserLookUpInfoFromCache(userId, userGuid, login, level, out var response))
            {
                Logger.Write(Severity.Verbose, $"found UserLookupInfo from cache, response is [{XMLEncoder.encodeForLogging(response)}]");
                return response;
            }

            var request = new AppMsg.UserLookupRequest { level = level };
            if (userId != 0)
            {
                request.userId = userId;
            }
            if (!string.IsNullOrWhiteSpace(userGuid))
            {
                request.userGUID = userGuid;
            }
            if (!string.IsNullOrWhiteSpace(login))
            {
                request.userName = login;
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                request.email = email;
            }
            var (code, respInfo) = Processor.HandleMessage(request, typeof(AppMsg.UserLookupResponse), typeof(AppMsg.GenericResp));
            //if any other reply was received, consider that an error
            if (respInfo is AppMsg.GenericResp)
            {
                response = new AppMsg.UserLookupResponse();
                Logger.Write(Severity.Error, $"received error, but returning empty UserLookupResponse response [{XMLEncoder.encodeForLogging(response)}].GenericResp is [{XMLEncoder.encodeForLogging(respInfo)}]");
                return response;
            }
            response = respInfo as AppMsg.UserLookupResponse;
            //If we got a response from QSDK we will add cache it for repeated queries
            if (code == 0)
            {
                SetApplicationCacheForUserLookUpInfo(response, level);
            }
            return response;
        }
    }
}
