// Part of the MongoDB stand-in: a server speaking the MongoDB wire protocol on 127.0.0.1, keeping its
// data in memory. This file holds the listener, the connections and the message framing (OP_MSG,
// and the legacy OP_QUERY/OP_REPLY pair the driver's handshake uses).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace StandIns
{
    /// <summary>
    /// An in-memory MongoDB server on a loopback port, as far as MongoDB.Driver needs it for the
    /// REST-API log. Start it, point a connection string at 127.0.0.1:Port, dispose it to stop.
    /// </summary>
    public sealed class MongoStandIn : IDisposable
    {
        const int OpReply = 1;
        const int OpQuery = 2004;
        const int OpMsg = 2013;
        const int MaxMessageSize = 48000000;

        readonly TcpListener listener;
        readonly CancellationTokenSource stopping = new CancellationTokenSource();
        readonly MongoEngine engine = new MongoEngine();
        readonly object clientsLock = new object();
        readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        readonly Timer ttlMonitor;
        int nextConnectionId;
        int nextResponseId;
        int disposed;

        /// <summary>The loopback port the stand-in listens on.</summary>
        public int Port { get; }

        MongoStandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptLoopAsync();
            // MongoDB's TTL monitor removes expired documents every ttlMonitorSleepSecs (60) seconds.
            ttlMonitor = new Timer(_ => { try { engine.TtlMonitorTick(); } catch (Exception) { } }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>Starts a stand-in on the given loopback port; 0 picks a free one.</summary>
        public static MongoStandIn Start(int port = 0) => new MongoStandIn(port);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            stopping.Cancel();
            ttlMonitor.Dispose();
            try { listener.Stop(); } catch (SocketException) { }
            lock (clientsLock)
            {
                foreach (var c in clients) { try { c.Close(); } catch (Exception) { } }
                clients.Clear();
            }
        }

        async Task AcceptLoopAsync()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping.Token).ConfigureAwait(false); }
                catch (Exception) { break; }
                client.NoDelay = true;
                lock (clientsLock)
                {
                    if (stopping.IsCancellationRequested) { client.Close(); break; }
                    clients.Add(client);
                }
                _ = ServeAsync(client, Interlocked.Increment(ref nextConnectionId));
            }
        }

        async Task ServeAsync(TcpClient client, int connectionId)
        {
            try
            {
                using var stream = client.GetStream();
                var header = new byte[16];
                while (!stopping.IsCancellationRequested)
                {
                    if (!await ReadExactAsync(stream, header).ConfigureAwait(false)) break;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0));
                    int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    if (length < 16 || length > MaxMessageSize) break;
                    var body = new byte[length - 16];
                    if (!await ReadExactAsync(stream, body).ConfigureAwait(false)) break;

                    byte[] reply;
                    switch (opCode)
                    {
                        case OpMsg: reply = HandleMsg(body, requestId, connectionId); break;
                        case OpQuery: reply = HandleQuery(body, requestId, connectionId); break;
                        default: reply = null; break; // older opcodes and compression are not offered
                    }
                    if (reply != null) await stream.WriteAsync(reply, stopping.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally
            {
                engine.ConnectionClosed(connectionId);
                lock (clientsLock) clients.Remove(client);
                try { client.Close(); } catch (Exception) { }
            }
        }

        static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read)).ConfigureAwait(false);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        // OP_MSG: flagBits, then sections — kind 0 is the command body, kind 1 a named sequence
        // of documents that joins the body as an array field (insert's "documents" and the like).
        byte[] HandleMsg(byte[] body, int requestId, int connectionId)
        {
            // flagBits: the driver sets neither checksumPresent nor moreToCome for these commands
            int end = body.Length;
            // The flagBits are skipped unchecked here. If checksumPresent is set, the trailing
            // checksum is read as another section. If moreToCome is set, a reply is still sent.
            // MongoDB verifies the checksum and sends no reply for moreToCome.
            int pos = 4;
            BsonDocument command = null;
            var sequences = new List<KeyValuePair<string, BsonArray>>();
            BsonDocument reply;
            try
            {
                while (pos < end)
                {
                    byte kind = body[pos++];
                    if (kind == 0)
                    {
                        int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                        command = ReadDocument(body, pos, size);
                        pos += size;
                    }
                    else if (kind == 1)
                    {
                        int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                        int sectionEnd = pos + size;
                        pos += 4;
                        string identifier = ReadCString(body, ref pos);
                        var docs = ReadDocuments(body, pos, sectionEnd - pos);
                        pos = sectionEnd;
                        sequences.Add(new KeyValuePair<string, BsonArray>(identifier, docs));
                    }
                    else throw new MongoCommandError(40432, "Location40432", "Unknown section kind " + kind);
                }
                if (command == null) throw new MongoCommandError(40587, "Location40587", "OP_MSG requires exactly one body section");
                foreach (var s in sequences)
                {
                    if (command.Contains(s.Key)) throw new MongoCommandError(40433, "Location40433", "Duplicate field " + s.Key);
                    command[s.Key] = s.Value;
                }
                string db = command.GetValue("$db", BsonNull.Value).IsString ? command["$db"].AsString : null;
                if (db == null) throw new MongoCommandError(40571, "Location40571", "OP_MSG requests require a $db argument");
                reply = engine.RunCommand(db, command, connectionId, legacy: false);
            }
            catch (MongoCommandError e) { reply = e.ToDocument(); }
            catch (Exception e) { reply = new MongoCommandError(1, "InternalError", e.Message).ToDocument(); }

            byte[] doc = reply.ToBson();
            var message = new byte[16 + 4 + 1 + doc.Length];
            WriteHeader(message, requestId, OpMsg);
            // flagBits stay 0; one kind 0 section
            message[20] = 0;
            Buffer.BlockCopy(doc, 0, message, 21, doc.Length);
            return message;
        }

        // Legacy OP_QUERY: only commands on "<db>.$cmd" are served (the handshake's hello/isMaster),
        // answered with OP_REPLY.
        byte[] HandleQuery(byte[] body, int requestId, int connectionId)
        {
            int pos = 4; // flags
            string ns = ReadCString(body, ref pos);
            pos += 8; // numberToSkip, numberToReturn
            int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            BsonDocument query = ReadDocument(body, pos, size);
            BsonDocument reply;
            int responseFlags = 8; // AwaitCapable
            if (ns.EndsWith(".$cmd", StringComparison.Ordinal))
            {
                string db = ns.Substring(0, ns.Length - 5);
                if (query.ElementCount > 0 && query.GetElement(0).Name == "$query" && query[0].IsBsonDocument)
                    query = query[0].AsBsonDocument;
                try { reply = engine.RunCommand(db, query, connectionId, legacy: true); }
                catch (MongoCommandError e) { reply = e.ToDocument(); }
                catch (Exception e) { reply = new MongoCommandError(1, "InternalError", e.Message).ToDocument(); }
            }
            else
            {
                responseFlags |= 2; // QueryFailure
                reply = new BsonDocument { { "$err", "OP_QUERY is only supported for commands" }, { "code", 5739101 }, { "ok", 0.0 } };
            }
            byte[] doc = reply.ToBson();
            var message = new byte[16 + 20 + doc.Length];
            WriteHeader(message, requestId, OpReply);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(16), responseFlags);
            BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(20), 0);  // cursorID
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(28), 0);  // startingFrom
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(32), 1);  // numberReturned
            Buffer.BlockCopy(doc, 0, message, 36, doc.Length);
            return message;
        }

        void WriteHeader(byte[] message, int responseTo, int opCode)
        {
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(0), message.Length);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref nextResponseId));
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
        }

        static BsonDocument ReadDocument(byte[] buffer, int offset, int size)
        {
            if (size < 5 || offset + size > buffer.Length)
                throw new MongoCommandError(10334, "BSONObjectTooLarge", "Invalid BSON document size " + size);
            using var stream = new MemoryStream(buffer, offset, size, writable: false);
            using var reader = new BsonBinaryReader(stream);
            return BsonSerializer.Deserialize<BsonDocument>(reader);
        }

        // One reader for a whole document sequence: inserts of many documents parse quickly.
        static BsonArray ReadDocuments(byte[] buffer, int offset, int size)
        {
            var docs = new BsonArray();
            if (size < 0 || offset + size > buffer.Length)
                throw new MongoCommandError(10334, "BSONObjectTooLarge", "Invalid document sequence size " + size);
            using var stream = new MemoryStream(buffer, offset, size, writable: false);
            using var reader = new BsonBinaryReader(stream);
            var context = BsonDeserializationContext.CreateRoot(reader);
            while (stream.Position < size)
                docs.Add(MongoDB.Bson.Serialization.Serializers.BsonDocumentSerializer.Instance.Deserialize(context));
            return docs;
        }

        static string ReadCString(byte[] buffer, ref int pos)
        {
            int start = pos;
            while (pos < buffer.Length && buffer[pos] != 0) pos++;
            string s = Encoding.UTF8.GetString(buffer, start, pos - start);
            pos++; // the terminating zero
            return s;
        }
    }
}
