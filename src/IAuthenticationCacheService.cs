/*
 * Declares a session cache keyed by token: checking, adding and removing authentications, with an
 * indexer and GetSessionInfo both returning SessionDetails. The user-level RemoveAuthentication
 * overloads take the tokens to keep or to remove.
 */
using System.Collections.Generic;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Services
{
    public interface IAuthenticationCacheService
    {
        bool IsAuthenticated(string token);
        SessionDetails AddAuthentication(string token, string location = "");
        void RemoveAuthentication(string token);
        ApiMsg.LogoffUsersResponse RemoveAuthentication(int userId, List<string> remove, List<string> keep);
        SessionDetails this[string token] { get; }
        SessionDetails GetSessionInfo(string sessionGuid, string authToken = "", bool bUpdateLastAccessTime = true, string clientLocation = "");
        void RemoveAuthentication(int userId, string tokenTokeep);
    }
}
