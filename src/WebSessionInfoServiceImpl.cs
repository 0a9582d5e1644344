/*
 * Exposes per-request session data for the web server by reading the current HttpContext through
 * the injected accessor: headers, the auth token, locale, client IP, logged-in user and client
 * type. Most values come from TokenHelper, which finds headers case-insensitively, decodes them
 * and splits tokens into a prefix (QSDK, QSDKONLY, SAML, otherwise DM2) and a body. User and
 * session lookups go to the authentication cache for non-SAML tokens. For SAML tokens they go to
 * the application cache, which is filled after SAMLTokenHelper validation and a user lookup. It
 * also issues salted HMAC file tokens, maps each one in the application cache to the auth token
 * that created it, and checks them later.
 */
using System;
using CvEntitiesMsg;
using CVWebLibStandard.CVWebCache;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Diagnostics;
using EvExternalCppSharp;
using AppMgrCppSharp;
using CVWebLibStandard;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System.Threading;
using ApiMsg;
using AppMsg;
using GALLANIX.WebServer.Request;
using System.Security.Cryptography;
using System.Text;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Every member reads HttpContext from the accessor at call time, so results reflect whichever
    /// request is current on the calling flow; the instance itself holds only service references.
    /// </summary>
    public sealed class WebSessionInfoServiceImpl : IWebSessionInfoService
    {
        /// <summary>
        /// Resolved on each access; most members dereference it directly and so need an active
        /// request, while Parameters, QueryString and _getClientIP's remote-address check use
        /// null-conditional access.
        /// </summary>
        private HttpContext HttpContext => HttpContextAccessor.HttpContext;
        /// <summary>
        /// Session store for non-SAML tokens, indexed by the full token string.
        /// </summary>
        private IAuthenticationCacheService AuthCache { get; }
        /// <summary>
        /// Shared key-value cache used here for SAML session details, per-session client types and
        /// file-token-to-auth-token mappings.
        /// </summary>
        private IApplicationCacheService AppCache { get; }
        private ICVManagedLoggerService Logger { get; }
        private IHttpContextAccessor HttpContextAccessor { get; }

        /// <summary>
        /// Used only on the SAML path, to fetch user name and GUID by user id.
        /// </summary>
        private IUserLookUpService UserService { get; }
        /// <summary>
        /// Queried for the local CommServe name and host name when CacheImpl lacks either of them.
        /// </summary>
        private ICommServeRESTApiDBContext CommserverRestApiDbContext { get; }
        /// <summary>
        /// Helpers to read a HTTP Context
        /// </summary>

        public WebSessionInfoServiceImpl(IHttpContextAccessor httpContextAccessor,
                                         IAuthenticationCacheService authCache,
                                         ICVManagedLoggerService logger,
                                         IApplicationCacheService appCache,
                                         IUserLookUpService userService,
                                         ICommServeRESTApiDBContext commServeRESTApiDBContext)
        {
            this.HttpContextAccessor = httpContextAccessor;
            this.AuthCache = authCache;
            this.Logger = logger;
            this.AppCache = appCache;
            this.UserService = userService;
            this.CommserverRestApiDbContext = commServeRESTApiDBContext;
        }

        /// <summary>
        /// Get QSDK token from token.
        /// </summary>
        /// <returns></returns>
        public string GetQSDKToken()
        {
            // Throws NotImplementedException for tokens with no recognized prefix; see
            // TokenHelper.GetQSDKTokenForAnyTokenType.
            return TokenHelper.GetQSDKTokenForAnyTokenType(HttpContext);
        }

        /// <summary>
        /// Full request URL with scheme, host, path base, path and query, with components encoded.
        /// </summary>
        public string GetEncodedUrl() => HttpContext.Request.GetEncodedUrl();

        public string GetBaseURL()
        {
            return $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.PathBase}";
        }

        /** HTTP Context Accessors **/
        public string GetWebRequestHeaderValue(string key) =>
            TokenHelper.GetWebRequestHeaderValue(HttpContext, key);

        /// <summary>
        /// Overload for callers that hold a context other than the one the accessor currently
        /// provides.
        /// </summary>
        public string GetWebRequestHeaderValue(HttpContext context, string key) =>
            TokenHelper.GetWebRequestHeaderValue(context, key);

        /// <summary>
        /// Read authtoken for auth header
        /// </summary>
        public string Token => TokenHelper.GetCurrentToken(HttpContext);

        /// <summary>
        /// These header reads return null when the header is absent and are URL-decoded otherwise,
        /// since none of these names is in skipUrlDecode.
        /// </summary>
        public string ShareToken => TokenHelper.GetWebRequestHeaderValue(HttpContext, "SharedTokenID");

        public string PasswordShareToken => TokenHelper.GetWebRequestHeaderValue(HttpContext, "Authsharetoken");

        public string LocaleString => TokenHelper.GetWebRequestHeaderValue(HttpContext, "locale");

        /// <summary>
        /// Maps the locale header to a numeric id through EvLocaleCppSharp, returning 0 when the
        /// header is absent or empty or when the lookup throws.
        /// </summary>
        public uint LocaleId
        {
            get
            {
                var id = 0u;
                try
                {
                    var locale = LocaleString;
                    if (!string.IsNullOrEmpty(locale))
                    {
                        var cvLocaleString = string.Empty;
                        // Only the part before the first comma is looked up, so "en-US,fr" yields
                        // "en-US"; a comma at index 0 falls through to the whole string.
                        var localeSplitIndex = locale.IndexOf(",");
                        if (localeSplitIndex > 0)
                        {
                            cvLocaleString = locale.Substring(0, localeSplitIndex);
                        }
                        else
                        {
                            cvLocaleString = locale;
                        }
                        new EvLocaleCppSharp().getLocaleId(cvLocaleString, out id);
                    }
                }
                catch (Exception)
                {
                    // Any failure, including one from the native lookup, degrades to id 0 and is
                    // logged instead of failing the request.
                    id = 0;
                    Logger.Write(Severity.Error, $"Error: Using default value of locale id [{id}]");
                }
                return id;
            }
        }

        /// <summary>
        /// The Request Http method type. It can be GET, POST, PUT, etc.,
        /// </summary>
        public string HttpMethod => HttpContext.Request.Method;

        /// <summary>
        /// The Request Url for this HttpRequest http://localhost:1234/api/1/0/dir/abcd.txt
        /// But needs to return Path: /api/1/0/dir/abcd.txt
        /// </summary>		
        public string RequestUri => HttpContext.Request.Path;
        /// <summary>
        /// Path base the app is mounted under, kept separate from RequestUri, which excludes it.
        /// </summary>
        public string PathBase => HttpContext.Request.PathBase;

        /// <summary>
        /// Currently connected client type for this token
        /// </summary>
        public DM2ClientType ClientType
        {
            // Caches the integer client type per session GUID with the one-hour rule, so repeated
            // requests within that hour skip the auth database.
            get
            {
                string sessionGuid = SessionGuid;
                // Tokens without a session GUID (not QSDK or QSDKONLY, or not in the auth cache)
                // are UNKNOWN without touching any cache.
                if (string.IsNullOrEmpty(sessionGuid))
                {
                    return DM2ClientType.DM2ClientType_UNKNOWN;
                }

                var cacheKey = string.Format(AppCache.CacheKey.APP_CACHEKEY_CONSOLETYPE, sessionGuid);
                if (!this.AppCache.TryGet(cacheKey, out int consoleType))
                {
                    var authService = HttpContext.RequestServices.GetService<ICVAuthDbContext>();
                    consoleType = authService.GetClientTypeForSession(sessionGuid);
                    AppCache.Set(cacheKey, consoleType, ApplicationCacheEvictionRule.OneHour);
                }
                // Database values that match no DM2ClientType member map to UNKNOWN instead of
                // being cast to an undefined enum value; the raw value stays cached.
                if (!typeof(DM2ClientType).IsEnumDefined(consoleType))
                {
                    return DM2ClientType.DM2ClientType_UNKNOWN;
                }
                return (DM2ClientType)consoleType;
            }
        }

        public string OutputFormat => TokenHelper.GetWebRequestHeaderValue(HttpContext, "FormatOutput");

        /// <summary>
        /// SAML tokens count as logged in when the application cache already holds session details
        /// for the token, otherwise only if the SAML validator accepts them; other tokens defer to
        /// the auth cache.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                bool isLoggedIn = false;
                if (TokenHelper.IsSAMLToken(this.Token))
                {
                    if (this.AppCache.TryGet(Token, out SessionDetails sessionDetails) && sessionDetails != null)
                    {
                        isLoggedIn = true;
                    }
                    else
                    {
                        // Validation here does not fill the cache; GetLoggedInUserInfo does that
                        // on the SAML path.
                        isLoggedIn = SAMLTokenHelper.ValidateSamlToken(Token, out int userId, out string error, out string samlSessionId);
                    }

                }
                else
                {
                    isLoggedIn = AuthCache.IsAuthenticated(this.Token);
                }
                return isLoggedIn;
            }
        }

        public IQueryCollection Parameters
        {
            get
            {
                // Null-conditional access returns null instead of throwing when no request is
                // active.
                return this.HttpContext?.Request?.Query;
            }
        }
        /// <summary>
        /// Includes the leading '?' when a query is present and is an empty string otherwise.
        /// </summary>
        public string QueryString => HttpContext?.Request?.QueryString.ToString();
        /// <summary>
        /// Wraps the string overload and parses the GUID; an unparseable GUID is logged at Verbose
        /// and leaves Guid.Empty, while the lookup's success flag is still returned.
        /// </summary>
        [Obsolete("Obsolete. GetLoggedInUserInfo(out string userGUID, out int userId, out string userName)")]
        public bool GetLoggedInUserInfo(out Guid userGUID, out int userId, out string userName)
        {
            bool success = GetLoggedInUserInfo(out string loggedInUserGUID, out userId, out userName);
            userGUID = Guid.Empty;
            if (!string.IsNullOrEmpty(loggedInUserGUID))
            {
                try
                {
                    userGUID = new Guid(loggedInUserGUID);
                }
                catch (Exception ex)
                {
                    Logger.Write(Severity.Verbose, "Guid : " + loggedInUserGUID);
                    Logger.Write(Severity.Verbose, ex);
                }
            }
            return success;
        }

        /// <summary>
        /// Fills user GUID, id and name for the current token, defaulting to empty strings and 0,
        /// and returns true only when a session or user was found.
        /// </summary>
        public bool GetLoggedInUserInfo(out string userGUID, out int userId, out string userName)
        {
            userGUID = string.Empty;
            userId = 0;
            userName = string.Empty;
            bool success = false;

            if (TokenHelper.IsSAMLToken(this.Token))
            {
                // Cached SAML session details skip both validation and the user lookup.
                if (this.AppCache.TryGet(Token, out SessionDetails sessionDetails) && sessionDetails != null)
                {
                    userGUID = sessionDetails.UserGuid;
                    userId = sessionDetails.UserId;
                    userName = sessionDetails.UserName;
                    success = true;
                }
                else if (SAMLTokenHelper.GetUserId(Token, out userId, out string samlSessionId, out int expiryStamp))
                {

                    // On a cache miss the token is validated; a valid one yields the user id, SAML
                    // session id and expiry, and the first returned user supplies name and GUID.
                    UserEntity user = this.UserService.LookupUserInfo(userId, "", "", "", AppMsg.ListPropertyLevels.LIST_PROPERTY_USERGUID | AppMsg.ListPropertyLevels.LIST_PROPERTY_USERNAME, false)?.users?[0].userEntity;
                    if (user != null)
                    {
                        userName = user.userName;
                        userGUID = user.userGUID;
                        // Builds session details from the lookup so later calls with this token
                        // take the cache branch above.
                        var sessDetails = new SessionDetails(new SessionDetail()
                        {
                            guid = samlSessionId,
                            user = new UserEntity() { userGUID = userGUID.ToString(), userName = userName, userId = userId }
                        });

                        // Entry lifetime is expiryStamp minus the current Unix time, tying the
                        // cached session to the token's remaining validity.
                        this.AppCache.Set(this.Token, sessDetails, expiryStamp - DateTime.Now.ToUnixTime());
                        success = true;
                    }
                }
            }
            else
            {
                // Non-SAML tokens are resolved only through the auth cache indexer; a null result
                // means not logged in.
                SessionDetails sessionDetails = this.AuthCache[this.Token];
                // Assignment inside the condition records success and tests it in one step.
                if (success = sessionDetails != null)
                {
                    userGUID = sessionDetails.UserGuid;
                    userId = sessionDetails.UserId;
                    userName = sessionDetails.UserName;
                }
            }
            return success;
        }

        /// <summary>
        /// The entity is built even on failure and then carries the empty defaults.
        /// </summary>
        public bool GetLoggedInUserInfo(out UserEntity user)
        {
            bool success = GetLoggedInUserInfo(out string userGUID, out int userId, out string userName);
            user = new UserEntity() { userGUID = userGUID, userId = userId, userName = userName };
            return success;
        }

        /// <summary>
        /// Read sessionGuid 
        /// </summary>
        public string SessionGuid
        {
            get
            {
                // A missing token yields an empty string, while a QSDK token absent from the auth
                // cache yields null, so callers such as ClientType test with IsNullOrEmpty.
                if (string.IsNullOrWhiteSpace(Token))
                {
                    return string.Empty;
                }

                TokenHelper.GetTokenParts(Token, out string tokenPrefix, out _);
                // IsQSDKTokenType already covers QSDKONLY, so exactly those two prefixes pass;
                // SAML and unprefixed DM2 tokens are logged and get an empty string.
                if (!TokenHelper.IsQSDKTokenType(tokenPrefix) && !TokenHelper.IsQSDKOnlyTokenType(tokenPrefix))
                {
                    Logger.Write(Severity.Warning, $"Invalid token type (token prefix is)[{tokenPrefix}] to retrive sessionGuid.");
                    return string.Empty;
                }

                return AuthCache[Token]?.SessionGuid;
            }
        }
        public string GetLoggedInUserFullName()
        {
            ICVUsersDbContext usersService = HttpContext.RequestServices.GetService<ICVUsersDbContext>();
            // Returns an empty string when no user is logged in; otherwise the full name comes
            // from the users DB context resolved from request services.
            if (this.GetLoggedInUserInfo(out string _, out int loggedInUserID, out _))
            {
                return usersService.GetUserFullName(loggedInUserID);
            }
            return "";
        }

        public bool GetLoggedInUserGUID(out string userGUID)
        {
            // GUID comes back as a string, empty on failure.
            bool success = this.GetLoggedInUserInfo(out userGUID, out _, out _);
            return success;
        }

        public string ClientIP
        {
            get
            {
                // Prefers the client-location header set by the front-end proxy, then falls back
                // through _getClientIP.
                string clientIp = string.Empty;
                // Endpoint (FE proxy/Console server) sees client ip properly instead of docker ip
                clientIp = GetWebRequestHeaderValue("client-location");
                if (string.IsNullOrEmpty(clientIp))
                {
                    clientIp = _getClientIP();
                }
                return clientIp;
            }
        }

        /// <summary>
        /// Fallback order is the X-Forwarded-For header as sent (URL-decoded, any comma list kept
        /// whole), then the connection's remote address, then a REMOTE_ADDR header; if all are
        /// missing the header read leaves null.
        /// </summary>
        private string _getClientIP()
        {
            string clientIp = string.Empty;

            clientIp = GetWebRequestHeaderValue("X-Forwarded-For");
            if (string.IsNullOrEmpty(clientIp))
            {
                if (HttpContext?.Connection?.RemoteIpAddress != null)
                {
                    clientIp = HttpContext.Connection.RemoteIpAddress.ToString();
                }
            }

            if (string.IsNullOrEmpty(clientIp))
            {
                clientIp = GetWebRequestHeaderValue("REMOTE_ADDR");
            }

            return clientIp;
        }

        /// <summary>
        /// Updates the location for session asynchronous.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="state">The state.</param>
        /// <param name="callback">The callback.</param>
        public void UpdateLocationForSessionAsync(string sessionId, object state, PerformPostLocationCallTask callback)
        {
            string location;

            try
            {
                // The header is read on the request thread and captured by the lambda, so the
                // queued work item never touches HttpContext.
                location = GetWebRequestHeaderValue("client-location");
                // Returns right after queueing; the update and callback run on a thread-pool
                // thread, outside this method's catch.
                ThreadPool.QueueUserWorkItem(x => UpdateLocationForSession(sessionId, state, callback, location));
                return;
            }
            catch (Exception cvfinoEx)
            {
                Logger.Write(Severity.Error, cvfinoEx);
            }
        }

        /// <summary>
        /// Updates the location for session.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="state">The state.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="location">The location.</param>
        private void UpdateLocationForSession(string sessionId, object state, PerformPostLocationCallTask callback, string location)
        {
            // The auth cache is updated only when both session id and location are non-empty, but
            // the callback runs either way with whatever location was read.
            if (!string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(location))
            {
                AuthCache.GetSessionInfo(sessionId, "", true, location);
            }

            if (callback != null)
            {
                callback(state, location);
            }
        }

        /// <summary>
        /// Each call draws a fresh SALT_LENGTH-byte salt, so hashing the same value twice gives
        /// different tokens; the salt is embedded so validation can recompute the hash.
        /// </summary>
        private string GetHMACHash(string value, string key)
        {
            //Generating a random salt
            byte[] saltBytes = new byte[SALT_LENGTH];
            RandomNumberGenerator.Create().GetBytes(saltBytes);
            // Hex without dashes: 8 bytes become 16 uppercase characters, which
            // ValidateFileTokenAndGetAuthToken takes back off the front as SALT_LENGTH * 2.
            string salt = BitConverter.ToString(saltBytes).Replace("-", string.Empty);
            return GetHMACHash(value, key, salt);
        }
        /// <summary>
        /// HMAC-SHA256 keyed by the UTF-8 key over salt followed by value; the result is salt plus
        /// 64 hex characters, 80 in total with the 8-byte salt.
        /// </summary>
        private string GetHMACHash(string value, string key, string salt)
        {
            HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            byte[] valueHash = hmac.ComputeHash(Encoding.UTF8.GetBytes(salt + value));

            return salt + BitConverter.ToString(valueHash).Replace("-", string.Empty);
        }
        /// <summary>
        /// The current auth token is the HMAC key, binding the file GUID to the issuing session's
        /// token.
        /// </summary>
        public string GetFileToken(string fileGUID)
        {
            //Generating a random token with fileGUID and salt
            var fileToken = GetHMACHash(fileGUID, this.Token);

            //Local cache update
            AppCache.Set(fileToken, this.Token, ApplicationCacheEvictionRule.Permanent);
            // The file-token-to-auth-token entry cached above under the Permanent rule is what
            // validation later looks up.
            return fileToken;
        }

        /// <summary>
        /// Validates if the passed token is valid and
        /// extracts the authtoken & fileId used for downloading the file
        /// </summary>
        /// <param name="fileId">FileId passed in the URL</param>
        /// <param name="fileToken">File Token passed in the URL</param>
        /// <param name="authToken">Outparam to hold the passed authtoken if if exists in the local cache</param>
        /// <returns>Returns true if the token is valid,otherwise returns false</returns>
        public bool ValidateFileTokenAndGetAuthToken(string fileId, string fileToken, out string authToken)
        {
            // Succeeds only when the file token maps to a non-empty cached auth token and
            // re-hashing fileId with that token and the file token's own 16-character salt prefix
            // reproduces it exactly.
            if (AppCache.TryGet(fileToken, out authToken) && !string.IsNullOrEmpty(authToken))
            {
                //check whether the fileid passed in the URL is valid 
                var generatedToken = GetHMACHash(fileId, authToken, fileToken.Substring(0, SALT_LENGTH * 2));
                // Ordinal comparison, so hex case must match; both sides come from the same
                // uppercase formatting.
                if (!string.Equals(fileToken, generatedToken))
                {
                    Logger.Write(Severity.Error, "Wrong file token passed for fileId [" + fileId + "]");
                    return false;
                }
                return true;
            }

            // if the auth token is not found , which likely to happed when the session has expired and user has logged out,
            Logger.Write(Severity.Error, "Invalid session for fileId [" + fileId + "].");
            return false;
        }

        /// <summary>
        /// A null or empty csName counts as local; otherwise csName must match the local name, or
        /// csClientName the local host name, ignoring case.
        /// </summary>
        public bool IsTokenforLocalCS(string csName, string csClientName)
        {
            string localCsName = string.Empty;
            string localCsHostName = string.Empty;
            this.GetLocalCsInfo(ref localCsName, ref localCsHostName);
            if (string.IsNullOrEmpty(csName) ||
                string.Equals(csName, localCsName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(csClientName, localCsHostName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads both names from CacheImpl; if either is missing, both are fetched from the
        /// database and added again, so a single miss refreshes the pair.
        /// </summary>
        private void GetLocalCsInfo(ref string localCsName, ref string localCsHostName)
        {
            var localCsNameFromCache = CacheImpl.Get("LocalCSName");
            var localCsHostNameFromCache = CacheImpl.Get("LocalCSHostName");

            if (localCsNameFromCache != null)
            {
                localCsName = localCsNameFromCache.ToString();
                Logger.Write(Severity.Trace, "LOCAL_CS_NAME found in cache : " + localCsName);
            }

            if (localCsHostNameFromCache != null)
            {
                localCsHostName = localCsHostNameFromCache.ToString();
                Logger.Write(Severity.Trace, "LOCAL_CS_HOSTNAME found in cache : " + localCsHostName);
            }

            if (localCsNameFromCache == null || localCsHostNameFromCache == null)
            {
                Logger.Write(Severity.Trace, "Getting CS info from DB");
                CommserverRestApiDbContext.GetCSName(ref localCsName, ref localCsHostName);

                CacheImpl.Add("LocalCSName", localCsName);
                CacheImpl.Add("LocalCSHostName", localCsHostName);
                Logger.Write(Severity.Trace, "LOCAL_CS_NAME added in cache : " + localCsName + ", LOCAL_CS_HOSTNAME added in cache: " + localCsHostName);
            }
        }

        /// <summary>
        /// Entity name will be auto converting to Id.
        /// </summary>
        public bool IsEntityNameToIdFlagSet()
        {
            // Name-based routes or query parameters enable name-to-id conversion whatever the HTTP
            // method.
            bool enable = true;
            if(CVWebUtil.IsAPIForByName(RequestUri) || CVWebUtil.IsAPIQueryParameterForByName(QueryString)) // search entity name returned in response and convert from name to id. 
            {
                return true;
            }
            // LookupNames is parsed as a bool; missing or unparseable values keep the default of
            // true.
            var lookupNamesStr = GetWebRequestHeaderValue("LookupNames");
            if (!string.IsNullOrWhiteSpace(lookupNamesStr))
            {
                // If we can parse then we will use that else skip everything.
                if (bool.TryParse(lookupNamesStr, out bool lookupNames))
                {
                    enable = lookupNames;
                }
            }
            // Outside the by-name case GET never converts: POST without the header gives true,
            // POST with LookupNames false gives false, GET with LookupNames true gives false.
            if (!this.HttpMethod.Equals("get", StringComparison.OrdinalIgnoreCase) && enable)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// These obsolete getters duplicate the properties above and read the same headers.
        /// </summary>
        [Obsolete("Obsolete. Use Token property", false)]
        public string GetLoginToken() => TokenHelper.GetCurrentToken(HttpContext);

        [Obsolete("Obsolete. Use ShareToken property", false)]
        public string GetShareToken() => TokenHelper.GetWebRequestHeaderValue(HttpContext, "SharedTokenID");

        [Obsolete("Obsolete. Use PasswordShareToken property", false)]
        public string GetPswdShareToken() => TokenHelper.GetWebRequestHeaderValue(HttpContext, "Authsharetoken");

        [Obsolete("Obsolete. Use LocaleString property", false)]
        public string GetLocaleString() => TokenHelper.GetWebRequestHeaderValue(HttpContext, "locale");

        [Obsolete("Obsolete. Use OutputFormat property", false)]
        public string GetOutputFormatFlag() => TokenHelper.GetWebRequestHeaderValue(HttpContext, "FormatOutput");

        public HeaderKeys HeaderKeys => headerKeys;

        // Header parameters that require base64 decoding
        static readonly string[] requireBase64Decode = new string[]
        {
            "FileName",
            "ParentFolderPath"
        };

        // Header parameters that CANNOT be url-decoded
        static readonly string[] skipUrlDecode = new string[]
        {
            "Cookie2",
            "Authtoken",
            "X-WOPI-InvalidFileNameError",
            "X-WOPI-ItemVersion",
            "X-WOPI-Lock",
            "X-WOPI-MachineName",
            "X-WOPI-OldLock",
            "X-WOPI-Override",
            "X-WOPI-OverwriteRelativeTarget",
            "X-WOPI-Proof",
            "X-WOPI-ProofOld",
            "X-WOPI-RelativeTarget",
            "X-WOPI-RequestedName",
            "X-WOPI-SessionContext",
            "X-WOPI-SuggestedTarget",
            "X-WOPI-TimeStamp",
            "X-WOPI-ValidRelativeTarget",
            HeaderKeys.HEADER_LOGIN,
            HeaderKeys.HEADER_PASSWORD,
            "ByPassAuthToken"
        };

        /// <summary>
        /// Default-valued struct instance returned by the HeaderKeys property.
        /// </summary>
        static readonly HeaderKeys headerKeys = default(HeaderKeys);

        // Header parameters that require decryption
        static readonly string[] requireDecrypt = new string[] { };

        /// <summary>
        /// Salt size in bytes; salts appear in tokens as twice this many hex characters, so
        /// changing it makes file tokens already issued fail validation.
        /// </summary>
        static int SALT_LENGTH = 8;

        /// <summary>
        /// Holds only static helpers for header reading and token parsing.
        /// </summary>
        public struct TokenHelper
        {
            public static bool IsValidWebContext(HttpContext context)
            {
                return (context?.Request?.Headers != null);
            }

            /// <summary>
            /// Aims to read any value from header 
            /// </summary>
            /// <param name="context"></param>
            /// <param name="key"></param>
            /// <returns></returns>
            public static string GetWebRequestHeaderValue(HttpContext context, string key)
            {
                Trace.Assert(IsValidWebContext(context));

                // Find a matching key
                key = context.Request.Headers.Keys.FirstOrDefault(k => StringComparer.InvariantCultureIgnoreCase.Compare(k, key) == 0);
                // The key lookup ignores case and key becomes the header's actual name or null, so
                // an absent header returns null, and only the first of repeated values is used.
                string val = key == null ? null : context.Request.Headers[key].FirstOrDefault();
                // Null or whitespace values are returned without decoding.
                if (!string.IsNullOrWhiteSpace(val))
                {
                    // FileName and ParentFolderPath arrive base64-encoded UTF-8; invalid base64
                    // throws FormatException to the caller.
                    if (requireBase64Decode.Contains(key, StringComparer.InvariantCultureIgnoreCase))
                    {
                        val = Encoding.UTF8.GetString(Convert.FromBase64String(val));
                    }
                    else if (!skipUrlDecode.Contains(key, StringComparer.InvariantCultureIgnoreCase))
                    {
                        // Every other header outside skipUrlDecode is URL-decoded, which also
                        // turns '+' into a space; tokens and WOPI headers are in that list, so
                        // their characters stay intact.
                        val = System.Web.HttpUtility.UrlDecode(val);
                    }
                }
                return val;
            }

            /// <summary>
            /// Returns the current token from Header, If cookie2 is available then 
            /// it would be returned, else Authtoken header value is returned.
            /// </summary>
            public static string GetCurrentToken(HttpContext context)
            {
                // Falls back to Authtoken only when Cookie2 is absent (null), not when it is
                // present but blank.
                return GetWebRequestHeaderValue(context, "Cookie2") ??
                            GetWebRequestHeaderValue(context, "Authtoken");
            }

            /// <summary>
            /// Gets the token parts
            /// </summary>
            public static void GetTokenParts(string authToken, out string prefix, out string token)
            {
                // Splits at the first space: "QSDK abc" gives prefix QSDK and token abc, while
                // "abc" or " abc" keep the whole string as token with an empty prefix.
                token = authToken;
                prefix = string.Empty;

                if (!string.IsNullOrWhiteSpace(authToken))
                {
                    int tokenPartIndex = authToken.IndexOf(" ");
                    if (tokenPartIndex > 0)
                    {
                        prefix = authToken.Substring(0, tokenPartIndex);
                        token = authToken.Substring(tokenPartIndex + 1);
                    }
                }
            }

            /// <summary>
            /// Gets the token parts
            /// </summary>
            public static void GetTokenParts(string authToken, out TokenType tokenType, out string token)
            {
                // Same split, but the prefix is mapped to TokenType, so unprefixed tokens and
                // unrecognized prefixes both come out as DM2.
                token = authToken;
                tokenType = TokenType.DM2;

                if (!string.IsNullOrWhiteSpace(authToken))
                {
                    int tokenPartIndex = authToken.IndexOf(" ");
                    if (tokenPartIndex > 0)
                    {
                        tokenType = GetTokenTypeEnum(authToken.Substring(0, tokenPartIndex));
                        token = authToken.Substring(tokenPartIndex + 1);
                    }
                }
            }

            /// <summary>
            /// Case-insensitive match against the names QSDK, QSDKONLY and SAML; anything else,
            /// including empty or null, is DM2.
            /// </summary>
            public static TokenType GetTokenTypeEnum(string tokenPrefix)
            {
                if (string.Compare(tokenPrefix, TokenType.QSDK.ToString(), StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return TokenType.QSDK;
                }

                if (string.Compare(tokenPrefix, TokenType.QSDKONLY.ToString(), StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return TokenType.QSDKONLY;
                }

                if (string.Compare(tokenPrefix, TokenType.SAML.ToString(), StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return TokenType.SAML;
                }

                return TokenType.DM2;
            }

            /// <summary>
            /// Since unknown prefixes map to DM2, this is true for every prefix except SAML.
            /// </summary>
            public static bool HasQSDKSessionHelper(string tokenPrefix)
            {
                return IsOfTokenType(tokenPrefix, TokenType.QSDK, TokenType.QSDKONLY, TokenType.DM2);
            }

            public static bool IsOfTokenType(string tokenPrefix, params TokenType[] types)
            {
                TokenType tokenType = GetTokenTypeEnum(tokenPrefix);
                return types.Any(t => t == tokenType);
            }

            /// <summary>
            /// Also true for QSDKONLY, so the QSDK checks elsewhere accept both.
            /// </summary>
            public static bool IsQSDKTokenType(string tokenPrefix)
            {
                TokenType tokenType = GetTokenTypeEnum(tokenPrefix);
                return ((tokenType == TokenType.QSDK) || (tokenType == TokenType.QSDKONLY));
            }

            public static bool IsQSDKOnlyTokenType(string tokenPrefix)
            {
                TokenType tokenType = GetTokenTypeEnum(tokenPrefix);
                return (tokenType == TokenType.QSDKONLY);
            }

            public static bool IsDM2TokenType(string tokenPrefix)
            {
                TokenType tokenType = GetTokenTypeEnum(tokenPrefix);
                return (tokenType == TokenType.DM2);
            }

            public static bool IsSAMLTokenType(string tokenPrefix)
            {
                TokenType tokenType = GetTokenTypeEnum(tokenPrefix);
                return (tokenType == TokenType.SAML);
            }

            /// <summary>
            /// Takes a full token and tests its prefix, unlike the prefix-only checks above.
            /// </summary>
            public static bool IsSAMLToken(string token)
            {
                TokenHelper.GetTokenParts(token, out string prefix, out _);
                TokenType tokenType = GetTokenTypeEnum(prefix);
                return (tokenType == TokenType.SAML);
            }

            /// <summary>
            /// Asking for TokenType.QSDK also accepts QSDKONLY prefixes, through IsQSDKTokenType.
            /// </summary>
            public static bool IsTokenType(string tokenPrefix, TokenType tokenType)
            {
                switch (tokenType)
                {
                    case TokenType.SAML:
                        return IsSAMLTokenType(tokenPrefix);
                    case TokenType.QSDKONLY:
                        return IsQSDKOnlyTokenType(tokenPrefix);
                    case TokenType.QSDK:
                        return IsQSDKTokenType(tokenPrefix);
                    case TokenType.DM2:
                        return IsDM2TokenType(tokenPrefix);
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Get QSDK token for any incoming token.
            /// </summary>
            public static string GetQSDKTokenForAnyTokenType(HttpContext context)
            {
                // Unprefixed tokens (DM2) throw NotImplementedException; SAML returns the full
                // token and QSDK or QSDKONLY return the part after the prefix.
                string currentToken = TokenHelper.GetCurrentToken(context);
                TokenHelper.GetTokenParts(currentToken, out TokenType tokenType, out _);

                if (tokenType == TokenType.DM2)
                {
                    throw new NotImplementedException("Token type is not supported.");
                }

                return TokenHelper.GetLoginToken(currentToken);
            }

            /// <summary>
            /// Gets the login token from 'Authtoken' header in web request.
            /// If qsdk-only token is there in the header then it is returned.
            /// </summary>
            public static string GetLoginToken(HttpContext context)
            {
                return TokenHelper.GetLoginToken(TokenHelper.GetCurrentToken(context));
            }

            /// <summary>
            /// Gets the login token from 'Authtoken' header in web request.
            /// If qsdk-only token is there in the header then it is returned.
            /// </summary>
            public static string GetLoginToken(string authToken)
            {
                // SAML tokens keep their prefix: "SAML xyz" stays whole, "QSDK abc" becomes abc,
                // and an unprefixed token is returned unchanged.
                TokenHelper.GetTokenParts(authToken, out TokenType tokenType, out string token);

                if (tokenType == TokenType.SAML)
                {
                    return authToken;
                }
                return token;
            }
        }
        /// <summary>
        /// Thin overloads over one SAMLTokenManagedCppSharp validation call, differing in which
        /// outputs they surface.
        /// </summary>
        public struct SAMLTokenHelper
        {
            public static bool GetUserId(string token, out int userId)
            {
                bool isValid = ValidateSamlToken(token, out userId, out string error, out string sharedSessionId);
                return isValid;
            }
            public static bool GetUserId(string token, out int userId, out string sharedSessionId, out int expiryStamp)
            {
                bool isValid = ValidateSamlToken(token, out userId, out string error, out sharedSessionId, out expiryStamp);
                return isValid;
            }

            public static bool ValidateSamlToken(string token, out int userId, out string errorString, out string sharedSessionId)
            {
                return ValidateSamlToken(token, out userId, out errorString, out sharedSessionId, out int expiryStampInner);
            }

            public static bool ValidateSamlToken(string token, out int userId, out string errorString, out string sharedSessionId, out int expiryStamp, bool isCvAccountReq = false)
            {
                // Creates a native helper per call, discards its second out value and passes
                // isCvAccountReq through, false by default.
                return new SAMLTokenManagedCppSharp().ValidateSamlToken(token, out userId, out _, out errorString, out expiryStamp, out sharedSessionId, isCvAccountReq);
            }
        }

        /// <summary>
        /// DM2 is 0 and is the result for any token without a recognized prefix.
        /// </summary>
        public enum TokenType
        {
            DM2 = 0,
            QSDK = 1,
            QSDKONLY = 2,
            SAML = 3
        }
    }
}
