// Part of the MongoDB stand-in: users (createUser) and SCRAM-SHA-256 authentication (saslStart,
// saslContinue, the handshake's speculativeAuthenticate and saslSupportedMechs). As on a server
// started without --auth, nothing requires a login, but a client that sends credentials must present
// a user created here with the right password.
using System.Security.Cryptography;
using System.Text;
using MongoDB.Bson;

namespace StandIns
{
    internal sealed class MongoAuth
    {
        const string Sha256 = "SCRAM-SHA-256";

        sealed class ScramCredential
        {
            public byte[] Salt;
            public int Iterations;
            public byte[] StoredKey;
            public byte[] ServerKey;
        }

        sealed class Conversation
        {
            public int Id;
            public ScramCredential Credential;
            public string ClientFirstBare;
            public string ServerFirst;
            public string Nonce;
            public string Gs2Header;
        }

        readonly Dictionary<string, ScramCredential> users = new Dictionary<string, ScramCredential>(StringComparer.Ordinal);
        readonly Dictionary<int, Conversation> conversations = new Dictionary<int, Conversation>();

        static string Key(string db, string name) => db + "\u0000" + name;

        static MongoCommandError AuthFailed() => new MongoCommandError(18, "AuthenticationFailed", "Authentication failed.");

        // ---- users -------------------------------------------------------------------------

        public BsonDocument CreateUser(string db, BsonDocument command)
        {
            if (!command[0].IsString || command[0].AsString.Length == 0)
                throw MongoCommandError.BadValue("User name must be a non-empty string");
            string name = command[0].AsString;
            if (!command.TryGetValue("pwd", out var pwd) || !pwd.IsString || pwd.AsString.Length == 0)
                throw MongoCommandError.BadValue("Must provide a 'pwd' field for all user documents, except those with '$external' as the user's source db");
            if (users.ContainsKey(Key(db, name)))
                throw new MongoCommandError(51003, "Location51003", $"User \"{name}@{db}\" already exists");
            // Only a SCRAM-SHA-256 credential is stored for the user, whereas a real server by
            // default also keeps a SCRAM-SHA-1 credential for a newly created user.
            users[Key(db, name)] = MakeCredential(pwd.AsString);
            return new BsonDocument("ok", 1.0);
        }

        /// <summary>The mechanisms of "db.user", for the handshake's saslSupportedMechs; null when no such user.</summary>
        public BsonArray SupportedMechanisms(string dbDotUser)
        {
            int dot = dbDotUser.IndexOf('.');
            if (dot <= 0) return null;
            // The reply names only SCRAM-SHA-256, where a real server's saslSupportedMechs for a
            // user created with default mechanisms lists SCRAM-SHA-1 as well.
            return users.ContainsKey(Key(dbDotUser.Substring(0, dot), dbDotUser.Substring(dot + 1)))
                ? new BsonArray { Sha256 }
                : null;
        }

        // ---- SCRAM ---------------------------------------------------------------------------

        static ScramCredential MakeCredential(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(28);
            int iterations = 15000;
            // The password is only NFKC-normalized, not run through the full SASLprep profile with
            // its mapping and prohibited-character checks, as a real server does for
            // SCRAM-SHA-256.
            var salted = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormKC)), salt, iterations, HashAlgorithmName.SHA256, 32);
            var clientKey = HMACSHA256.HashData(salted, Encoding.UTF8.GetBytes("Client Key"));
            return new ScramCredential
            {
                Salt = salt,
                Iterations = iterations,
                StoredKey = SHA256.HashData(clientKey),
                ServerKey = HMACSHA256.HashData(salted, Encoding.UTF8.GetBytes("Server Key")),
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
            if (!users.TryGetValue(Key(db, name), out var credential))
                throw AuthFailed();
            // Without saslSupportedMechs (no such user) the driver tries SCRAM-SHA-1: that user fails above.
            if (mechanism != Sha256)
                throw new MongoCommandError(334, "MechanismUnavailable", "Received authentication for mechanism " + mechanism + " which is not enabled");
            string nonce = clientNonce + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            var c = new Conversation
            {
                Id = 1,
                Credential = credential,
                ClientFirstBare = bare,
                Nonce = nonce,
                Gs2Header = gs2,
            };
            c.ServerFirst = $"r={nonce},s={Convert.ToBase64String(credential.Salt)},i={credential.Iterations}";
            conversations[connectionId] = c;
            return Step(c, c.ServerFirst, done: false);
        }

        public BsonDocument SaslContinue(BsonDocument command, int connectionId)
        {
            if (!conversations.TryGetValue(connectionId, out var c) || command.GetValue("conversationId", 0).ToInt32() != c.Id)
                throw new MongoCommandError(17, "ProtocolError", "No SASL session state found");
            string message = Encoding.UTF8.GetString(Payload(command));
            int proofAt = message.LastIndexOf(",p=", StringComparison.Ordinal);
            if (proofAt < 0) { conversations.Remove(connectionId); throw AuthFailed(); }
            string withoutProof = message.Substring(0, proofAt);
            var attrs = Attributes(message);
            var credential = c.Credential;
            try
            {
                if (attrs.GetValueOrDefault("c") != Convert.ToBase64String(Encoding.UTF8.GetBytes(c.Gs2Header)) || attrs.GetValueOrDefault("r") != c.Nonce)
                    throw AuthFailed();
                byte[] proof = Convert.FromBase64String(attrs["p"]);
                string authMessage = c.ClientFirstBare + "," + c.ServerFirst + "," + withoutProof;
                byte[] authBytes = Encoding.UTF8.GetBytes(authMessage);
                byte[] clientSignature = HMACSHA256.HashData(credential.StoredKey, authBytes);
                if (proof.Length != clientSignature.Length) throw AuthFailed();
                byte[] clientKey = new byte[proof.Length];
                for (int i = 0; i < proof.Length; i++) clientKey[i] = (byte)(proof[i] ^ clientSignature[i]);
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(clientKey), credential.StoredKey)) throw AuthFailed();
                string serverFinal = "v=" + Convert.ToBase64String(HMACSHA256.HashData(credential.ServerKey, authBytes));
                // The driver asks for skipEmptyExchange, so the server's final message ends the conversation.
                conversations.Remove(connectionId);
                // The command's options are never read, so the conversation ends here even without
                // skipEmptyExchange, where a real server replies done: false and waits for one
                // more empty saslContinue.
                return Step(c, serverFinal, done: true);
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
