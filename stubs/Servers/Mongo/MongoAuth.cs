// Part of the MongoDB stand-in: users (createUser, dropUser, usersInfo) and SCRAM-SHA-1 /
// SCRAM-SHA-256 authentication (saslStart, saslContinue, the handshake's speculativeAuthenticate
// and saslSupportedMechs). As on a server started without --auth, nothing requires a login, but a
// client that sends credentials must present a user created here with the right password.
using System.Security.Cryptography;
using System.Text;
using MongoDB.Bson;

namespace StandIns
{
    internal sealed class MongoAuth
    {
        const string Sha1 = "SCRAM-SHA-1";
        const string Sha256 = "SCRAM-SHA-256";

        sealed class ScramCredential
        {
            public byte[] Salt;
            public int Iterations;
            public byte[] StoredKey;
            public byte[] ServerKey;
        }

        sealed class User
        {
            public string Db;
            public string Name;
            public BsonArray Roles;
            public Dictionary<string, ScramCredential> Credentials = new Dictionary<string, ScramCredential>(StringComparer.Ordinal);
        }

        sealed class Conversation
        {
            public int Id;
            public string Mechanism;
            public User User;
            public string ClientFirstBare;
            public string ServerFirst;
            public string Nonce;
            public string Gs2Header;
            public bool SkipEmptyExchange;
            public bool AwaitingEmpty;
        }

        readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.Ordinal);
        readonly Dictionary<int, Conversation> conversations = new Dictionary<int, Conversation>();

        static string Key(string db, string name) => db + "\u0000" + name;

        static MongoCommandError AuthFailed() => new MongoCommandError(18, "AuthenticationFailed", "Authentication failed.");

        // ---- users -------------------------------------------------------------------------

        public BsonDocument CreateUser(string db, BsonDocument command)
        {
            if (!command[0].IsString || command[0].AsString.Length == 0)
                throw MongoCommandError.BadValue("User name must be a non-empty string");
            string name = command[0].AsString;
            if (db == "$external") throw MongoCommandError.BadValue("Cannot create a SCRAM user in the $external database");
            if (!command.TryGetValue("pwd", out var pwd) || !pwd.IsString || pwd.AsString.Length == 0)
                throw MongoCommandError.BadValue("Must provide a 'pwd' field for all user documents, except those with '$external' as the user's source db");
            if (!(command.GetValue("roles", BsonNull.Value) is BsonArray roles))
                throw MongoCommandError.BadValue("\"createUser\" command requires a \"roles\" array");
            if (users.ContainsKey(Key(db, name)))
                throw new MongoCommandError(51003, "Location51003", $"User \"{name}@{db}\" already exists");
            var mechanisms = command.GetValue("mechanisms", new BsonArray { Sha1, Sha256 }) is BsonArray m && m.Count > 0
                ? m.Select(x => x.AsString).ToList() : new List<string> { Sha1, Sha256 };
            var user = new User { Db = db, Name = name, Roles = (BsonArray)roles.DeepClone() };
            foreach (var mechanism in mechanisms)
            {
                if (mechanism != Sha1 && mechanism != Sha256)
                    throw MongoCommandError.BadValue("Unknown auth mechanism '" + mechanism + "'");
                user.Credentials[mechanism] = MakeCredential(mechanism, name, pwd.AsString);
            }
            users[Key(db, name)] = user;
            return new BsonDocument("ok", 1.0);
        }

        public BsonDocument DropUser(string db, BsonDocument command)
        {
            string name = command[0].IsString ? command[0].AsString : "";
            if (!users.Remove(Key(db, name)))
                throw new MongoCommandError(11, "UserNotFound", $"User '{name}@{db}' not found");
            return new BsonDocument("ok", 1.0);
        }

        public BsonDocument UsersInfo(string db, BsonDocument command)
        {
            var arg = command[0];
            IEnumerable<User> selected;
            if (MongoValues.IsNumber(arg)) selected = users.Values.Where(u => u.Db == db);
            else if (arg.IsString) selected = users.Values.Where(u => u.Db == db && u.Name == arg.AsString);
            else if (arg is BsonDocument one) selected = users.Values.Where(u => u.Db == one.GetValue("db", db).AsString && u.Name == one.GetValue("user", "").AsString);
            else if (arg is BsonArray many)
                selected = users.Values.Where(u => many.Any(x => x.IsString ? u.Db == db && u.Name == x.AsString
                    : x is BsonDocument xd && u.Db == xd.GetValue("db", db).AsString && u.Name == xd.GetValue("user", "").AsString));
            else throw MongoCommandError.BadValue("usersInfo takes a number, a user name, a document or an array");
            var list = new BsonArray(selected.OrderBy(u => u.Name, StringComparer.Ordinal).Select(u => (BsonValue)new BsonDocument
            {
                { "_id", u.Db + "." + u.Name },
                { "user", u.Name },
                { "db", u.Db },
                { "roles", u.Roles },
                { "mechanisms", new BsonArray(u.Credentials.Keys.OrderBy(k => k, StringComparer.Ordinal)) },
            }));
            return new BsonDocument { { "users", list }, { "ok", 1.0 } };
        }

        /// <summary>The mechanisms of "db.user", for the handshake's saslSupportedMechs; null when no such user.</summary>
        public BsonArray SupportedMechanisms(string dbDotUser)
        {
            int dot = dbDotUser.IndexOf('.');
            if (dot <= 0) return null;
            return users.TryGetValue(Key(dbDotUser.Substring(0, dot), dbDotUser.Substring(dot + 1)), out var user)
                ? new BsonArray(user.Credentials.Keys.OrderBy(k => k, StringComparer.Ordinal))
                : null;
        }

        // ---- SCRAM ---------------------------------------------------------------------------

        static HashAlgorithmName HashOf(string mechanism) => mechanism == Sha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;

        static byte[] Hmac(string mechanism, byte[] key, byte[] data) =>
            mechanism == Sha1 ? HMACSHA1.HashData(key, data) : HMACSHA256.HashData(key, data);

        static byte[] Hash(string mechanism, byte[] data) =>
            mechanism == Sha1 ? SHA1.HashData(data) : SHA256.HashData(data);

        /// <summary>SCRAM-SHA-1 hashes MongoDB's digest of the password (MD5 of "user:mongo:password"); SCRAM-SHA-256 the password itself.</summary>
        static string PasswordFor(string mechanism, string user, string password)
        {
            if (mechanism == Sha256) return password.Normalize(NormalizationForm.FormKC);
            var md5 = MD5.HashData(Encoding.UTF8.GetBytes(user + ":mongo:" + password));
            return Convert.ToHexString(md5).ToLowerInvariant();
        }

        static ScramCredential MakeCredential(string mechanism, string user, string password)
        {
            var salt = RandomNumberGenerator.GetBytes(mechanism == Sha1 ? 16 : 28);
            int iterations = mechanism == Sha1 ? 10000 : 15000;
            int length = mechanism == Sha1 ? 20 : 32;
            var salted = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(PasswordFor(mechanism, user, password)), salt, iterations, HashOf(mechanism), length);
            var clientKey = Hmac(mechanism, salted, Encoding.UTF8.GetBytes("Client Key"));
            return new ScramCredential
            {
                Salt = salt,
                Iterations = iterations,
                StoredKey = Hash(mechanism, clientKey),
                ServerKey = Hmac(mechanism, salted, Encoding.UTF8.GetBytes("Server Key")),
            };
        }

        static Dictionary<string, string> Attributes(string message)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in message.Split(','))
                if (part.Length >= 2 && part[1] == '=') result[part.Substring(0, 1)] = part.Substring(2);
            return result;
        }

        static byte[] Payload(BsonDocument command)
        {
            var p = command.GetValue("payload", BsonNull.Value);
            if (p is BsonBinaryData b) return b.Bytes;
            if (p.IsString) return Encoding.UTF8.GetBytes(p.AsString);
            throw MongoCommandError.BadValue("Missing SASL payload");
        }

        static BsonDocument Step(Conversation c, string payload, bool done) => new BsonDocument
        {
            { "conversationId", c.Id },
            { "done", done },
            { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) },
            { "ok", 1.0 },
        };

        public BsonDocument SaslStart(string db, BsonDocument command, int connectionId)
        {
            string mechanism = command.GetValue("mechanism", "").ToString();
            if (mechanism != Sha1 && mechanism != Sha256)
                throw new MongoCommandError(334, "MechanismUnavailable", "Received authentication for mechanism " + mechanism + " which is not enabled");
            string message = Encoding.UTF8.GetString(Payload(command));
            // gs2 header ("n,," — no channel binding), then the bare message "n=user,r=nonce"
            int first = message.IndexOf(',');
            int second = first < 0 ? -1 : message.IndexOf(',', first + 1);
            if (first < 0 || second < 0 || !(message.StartsWith("n,", StringComparison.Ordinal) || message.StartsWith("y,", StringComparison.Ordinal)))
                throw MongoCommandError.BadValue("Incorrect SCRAM client|server first message header");
            string gs2 = message.Substring(0, second + 1);
            string bare = message.Substring(second + 1);
            var attrs = Attributes(bare);
            if (!attrs.TryGetValue("n", out var name) || !attrs.TryGetValue("r", out var clientNonce))
                throw MongoCommandError.BadValue("Invalid SCRAM client first message");
            name = name.Replace("=2C", ",").Replace("=3D", "=");
            conversations.Remove(connectionId);
            if (!users.TryGetValue(Key(db, name), out var user) || !user.Credentials.TryGetValue(mechanism, out var credential))
                throw AuthFailed();
            string nonce = clientNonce + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            var c = new Conversation
            {
                Id = 1,
                Mechanism = mechanism,
                User = user,
                ClientFirstBare = bare,
                Nonce = nonce,
                Gs2Header = gs2,
                SkipEmptyExchange = command.GetValue("options", new BsonDocument()) is BsonDocument o && o.GetValue("skipEmptyExchange", false).ToBoolean(),
            };
            c.ServerFirst = $"r={nonce},s={Convert.ToBase64String(credential.Salt)},i={credential.Iterations}";
            conversations[connectionId] = c;
            return Step(c, c.ServerFirst, done: false);
        }

        public BsonDocument SaslContinue(BsonDocument command, int connectionId)
        {
            if (!conversations.TryGetValue(connectionId, out var c) || command.GetValue("conversationId", 0).ToInt32() != c.Id)
                throw new MongoCommandError(17, "ProtocolError", "No SASL session state found");
            if (c.AwaitingEmpty)
            {
                conversations.Remove(connectionId);
                return Step(c, "", done: true);
            }
            string message = Encoding.UTF8.GetString(Payload(command));
            int proofAt = message.LastIndexOf(",p=", StringComparison.Ordinal);
            if (proofAt < 0) { conversations.Remove(connectionId); throw AuthFailed(); }
            string withoutProof = message.Substring(0, proofAt);
            var attrs = Attributes(message);
            var credential = c.User.Credentials[c.Mechanism];
            try
            {
                if (attrs.GetValueOrDefault("c") != Convert.ToBase64String(Encoding.UTF8.GetBytes(c.Gs2Header)) || attrs.GetValueOrDefault("r") != c.Nonce)
                    throw AuthFailed();
                byte[] proof = Convert.FromBase64String(attrs["p"]);
                string authMessage = c.ClientFirstBare + "," + c.ServerFirst + "," + withoutProof;
                byte[] authBytes = Encoding.UTF8.GetBytes(authMessage);
                byte[] clientSignature = Hmac(c.Mechanism, credential.StoredKey, authBytes);
                if (proof.Length != clientSignature.Length) throw AuthFailed();
                byte[] clientKey = new byte[proof.Length];
                for (int i = 0; i < proof.Length; i++) clientKey[i] = (byte)(proof[i] ^ clientSignature[i]);
                if (!CryptographicOperations.FixedTimeEquals(Hash(c.Mechanism, clientKey), credential.StoredKey)) throw AuthFailed();
                string serverFinal = "v=" + Convert.ToBase64String(Hmac(c.Mechanism, credential.ServerKey, authBytes));
                if (c.SkipEmptyExchange)
                {
                    conversations.Remove(connectionId);
                    return Step(c, serverFinal, done: true);
                }
                c.AwaitingEmpty = true;
                return Step(c, serverFinal, done: false);
            }
            catch (FormatException) { conversations.Remove(connectionId); throw AuthFailed(); }
            catch (MongoCommandError) { conversations.Remove(connectionId); throw; }
        }

        /// <summary>The handshake's speculative saslStart; null when it cannot start (the client then asks again).</summary>
        public BsonDocument Speculative(BsonDocument request, int connectionId)
        {
            if (!request.Contains("saslStart")) return null;
            string db = request.GetValue("db", "admin").ToString();
            try
            {
                var reply = SaslStart(db, request, connectionId);
                reply.Remove("ok");
                return reply;
            }
            catch (MongoCommandError) { return null; }
        }

        public void Forget(int connectionId) => conversations.Remove(connectionId);
    }
}
