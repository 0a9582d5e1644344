/*
 * Resolves login tokens to sessions. The indexer looks in the application cache first. On a miss
 * it falls back to Load, which skips blank or invalidated tokens and otherwise asks the auth
 * database through GetSessionInfo. That call caches the session for twenty minutes under the full
 * token and records the token under its user id in tokensOfUser. Logoff and the user-wide
 * RemoveAuthentication end sessions in the database, then call Forget. Forget marks each token
 * invalid for an hour and blanks its cached session, so later lookups stop before reaching the
 * database.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Sessions by login token, kept in the application cache and read from the database on a
    /// miss. A token is "&lt;type&gt; &lt;session GUID&gt;"; a logged-off token is remembered as
    /// invalid, so it is not read from the database again.
    /// </summary>
    public class AuthenticationCacheServiceImpl : IAuthenticationCacheService
    {
        private IApplicationCacheService Cache { get; }
        private ICVAuthDbContext AuthDb { get; }
        private ICVManagedLoggerService Logger { get; }

        /// <summary>
        /// The cached tokens of each user, so that a logoff of the user ends them all.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, bool>> tokensOfUser = new ConcurrentDictionary<int, ConcurrentDictionary<string, bool>>();

        public AuthenticationCacheServiceImpl(IApplicationCacheService cache, ICVAuthDbContext authDb, ICVManagedLoggerService logger)
        {
            Cache = cache;
            AuthDb = authDb;
            Logger = logger;
        }

        /// <summary>
        /// True exactly when the indexer yields a session. On a cache miss this can read the
        /// database and update the session's last access time.
        /// </summary>
        public bool IsAuthenticated(string token) => this[token] != null;

        /// <summary>
        /// A cached null, as Forget leaves, counts as a miss, so the lookup falls to Load, which
        /// then stops at the invalid-token marker. A null token is looked up in the cache under the
        /// empty string, but Load returns null for it regardless.
        /// </summary>
        public SessionDetails this[string token] =>
            Cache.TryGet(token ?? string.Empty, out SessionDetails session) && session != null ? session : Load(token, string.Empty);

        /// <summary>
        /// Reads the token's session; where the user may hold a single session, the user's other
        /// sessions end.
        /// </summary>
        public SessionDetails AddAuthentication(string token, string location = "")
        {
            // Unlike the indexer, this goes straight to Load, so even a cached token is read from
            // the database again, with the given location.
            var session = Load(token, location);
            // The new token is the one kept. The user-wide overload ends every other session of
            // the user in the database and forgets the user's other tracked tokens; Load has just
            // added this token to that set.
            if (session != null && IsSingleSessionPerUser(session.UserId))
                RemoveAuthentication(session.UserId, token);
            return session;
        }

        public SessionDetails GetSessionInfo(string sessionGuid, string authToken = "", bool bUpdateLastAccessTime = true, string clientLocation = "")
        {
            // A null detail means the GUID has no valid session; bUpdateLastAccessTime and
            // clientLocation go to the database lookup as they are.
            var detail = AuthDb.GetSessionInfo(sessionGuid, bUpdateLastAccessTime, clientLocation);
            if (detail == null)
            {
                Logger.Write(Severity.Info, $"no valid session [{sessionGuid}]");
                return null;
            }
            var session = new SessionDetails(detail);
            // Without an auth token the session is returned but neither cached nor tracked per
            // user.
            if (!string.IsNullOrEmpty(authToken))
            {
                Cache.Set(authToken, session, ApplicationCacheEvictionRule.TwentyMinutes);
                // The per-user set is created on first use. Only its keys are ever read; every
                // value stored is true.
                tokensOfUser.GetOrAdd(session.UserId, _ => new ConcurrentDictionary<string, bool>())[authToken] = true;
            }
            return session;
        }

        public void RemoveAuthentication(string token)
        {
            // Resolving the token first gives the user id that Logoff needs; an unknown or already
            // invalidated token does nothing.
            var session = this[token];
            if (session != null)
                Logoff(session.UserId, new[] { token });
        }

        public ApiMsg.LogoffUsersResponse RemoveAuthentication(int userId, List<string> remove, List<string> keep)
        {
            // Except drops tokens found in keep and also duplicates, and a null keep keeps
            // nothing. Example: remove [a, b, a, c] with keep [b] logs off a and c.
            var tokens = remove.Except(keep ?? new List<string>()).ToList();
            // errorCode is 0 when nothing is left to log off or the database removal succeeds, and
            // 1 otherwise; an empty list never reaches the database.
            return new ApiMsg.LogoffUsersResponse { errorCode = tokens.Count == 0 || Logoff(userId, tokens) ? 0 : 1 };
        }

        public void RemoveAuthentication(int userId, string tokenTokeep)
        {
            // Only tokens tracked by this instance are known here; the token to keep is left out
            // of the list to forget.
            var tokens = tokensOfUser.TryGetValue(userId, out var known) ? known.Keys.Where(t => t != tokenTokeep).ToList() : new List<string>();
            // A blank token to keep gives no GUID, so the database request keeps no session of the
            // user.
            string keep = SessionGuidOf(tokenTokeep);
            // The database ends the user's sessions that are not kept, cached here or not.
            AuthDb.RemoveSessions(new ApiMsg.LogoffUsersRequest { userId = userId, keepSessionIds = keep == null ? new List<string>() : new List<string> { keep } });
            Forget(userId, tokens);
        }

        private SessionDetails Load(string token, string location)
        {
            // Forget sets the invalid-token marker for an hour, so while it lasts a logged-off
            // token returns null without a database read.
            if (string.IsNullOrWhiteSpace(token) || Cache.TryGet(string.Format(Cache.CacheKey.APP_CACHEKEY_INVALID_TOKEN, token), out bool _))
                return null;
            // The session GUID is parsed from the token, the full token becomes the cache key, and
            // the last access time is updated.
            return GetSessionInfo(SessionGuidOf(token), token, true, location);
        }

        private bool Logoff(int userId, IList<string> tokens)
        {
            // Each token is mapped to its session GUID for the database request; the tokens are
            // forgotten whatever the database returns.
            bool done = AuthDb.RemoveSessions(new ApiMsg.LogoffUsersRequest { userId = userId, sessionIds = tokens.Select(SessionGuidOf).ToList() });
            Forget(userId, tokens);
            return done;
        }

        private void Forget(int userId, IEnumerable<string> tokens)
        {
            foreach (var token in tokens)
            {
                Cache.Set(string.Format(Cache.CacheKey.APP_CACHEKEY_INVALID_TOKEN, token), true, ApplicationCacheEvictionRule.OneHour);
                // The session is overwritten with null under the temporary rule; the indexer
                // treats a cached null as a miss.
                Cache.Set<SessionDetails>(token, null, ApplicationCacheEvictionRule.Temporary);
                // A user with no tracked set is skipped; an emptied set stays in place after its
                // last token goes.
                if (tokensOfUser.TryGetValue(userId, out var known))
                    known.TryRemove(token, out _);
            }
        }

        private bool IsSingleSessionPerUser(int userId)
        {
            // The flag is cached per user under the one-hour rule, so the database is read again
            // only once the entry is gone.
            string key = string.Format(Cache.CacheKey.APP_CACHEKEY_SINGLE_SESSION_PER_USER, userId);
            if (!Cache.TryGet(key, out bool single))
            {
                single = AuthDb.GetIsSingleSessionPerUser(userId);
                Cache.Set(key, single, ApplicationCacheEvictionRule.OneHour);
            }
            return single;
        }

        private static string SessionGuidOf(string token)
        {
            // Blank tokens give null, which the user-wide RemoveAuthentication reads as no session
            // to keep.
            if (string.IsNullOrWhiteSpace(token))
                return null;
            // Only the session GUID part of the split token is used; the type part is discarded.
            WebSessionInfoServiceImpl.TokenHelper.GetTokenParts(token, out string _, out string sessionGuid);
            return sessionGuid;
        }
    }
}
