/*
 * Contract exposing the current web request's session and caller details: token, authentication
 * state, headers, query parameters, locale, URL pieces, client IP and type, plus logged-in user
 * lookups and file-token exchange.
 */
using System;
using Microsoft.AspNetCore.Http;
using CvEntitiesMsg;
using GALLANIX.WebServer.Request;

namespace GALLANIX.WebServer.Services
{
    public interface IWebSessionInfoService
    {
        string Token { get; }
        bool IsAuthenticated { get; }
        HeaderKeys HeaderKeys { get; }
        IQueryCollection Parameters {get;}

        /// <summary>
        /// The three GetLoggedInUserInfo overloads differ only in output: a string GUID, a Guid, or
        /// a whole UserEntity.
        /// </summary>
        bool GetLoggedInUserInfo(out string userGUID, out int userId, out string userName);

        bool GetLoggedInUserInfo(out Guid userGUID, out int userId, out string userName);

        bool GetLoggedInUserGUID(out string userGUID);

        string GetLoggedInUserFullName();

        string GetQSDKToken();

        bool GetLoggedInUserInfo(out UserEntity user);
        /// <summary>
        /// One overload takes an explicit HttpContext; the other takes only the header key.
        /// </summary>
        string GetWebRequestHeaderValue(HttpContext context, string key);
        string GetWebRequestHeaderValue(string key);

        string GetEncodedUrl();

        string GetBaseURL();

        string LocaleString { get; }

        string HttpMethod { get; }
        string RequestUri { get; }
        string PathBase { get; }
        string QueryString { get; }

        uint LocaleId { get; }

        string SessionGuid { get; }

        string PasswordShareToken { get; }

        string ClientIP { get; }

        ApiMsg.DM2ClientType ClientType { get; }
        void UpdateLocationForSessionAsync(string sessionId, object state, PerformPostLocationCallTask callback);

        bool ValidateFileTokenAndGetAuthToken(string fileId, string fileToken, out string authToken);

        string GetFileToken(string fileGUID);

        bool IsTokenforLocalCS(string csName, string csClientName);

        bool IsEntityNameToIdFlagSet();

    }

    /// <summary>
    /// Callback type passed to UpdateLocationForSessionAsync, taking an object state and a location
    /// string, the same parameter shapes that method accepts.
    /// </summary>
    public delegate void PerformPostLocationCallTask(object state, string location);
}
