// Part of the SQL Server stand-in (TDS over SQLite): one client connection. PRELOGIN is answered with
// ENCRYPT_NOT_SUP (no TLS at all), LOGIN7 with any user and password (the login's database picks the
// store), then SQL batches, RPC requests (sp_executesql and stored procedures) and attention
// ([MS-TDS] 2.2.6).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace StandIns.SqlServer
{
    /// <summary>One parameter of an RPC request, as sent.</summary>
    internal sealed class RpcParameter
    {
        public string Name;          // exactly as sent ("@o_xmlMsg " keeps its space) — echoed in RETURNVALUE
        public bool IsOutput;
        public bool IsDefault;
        public TdsTypeInfo Type;
        public object Value;
    }

    internal sealed class RpcCall
    {
        public string ProcName;
        public List<RpcParameter> Parameters = new List<RpcParameter>();
    }

    internal sealed class TdsSession
    {
        private const int DefaultPacketSize = 4096;
        private const string ServerName = "127.0.0.1";

        private readonly TcpClient _client;
        private readonly Func<string, SqlStore> _findStore;
        private int _packetSize = DefaultPacketSize;
        private SqlStore _store;

        public TdsSession(TcpClient client, Func<string, SqlStore> findStore)
        {
            _client = client;
            _findStore = findStore;
        }

        public void Run()
        {
            using var stream = _client.GetStream();
            while (true)
            {
                var message = TdsPackets.ReadMessage(stream);
                if (message == null) return;
                byte[] reply;
                switch (message.Type)
                {
                    case TdsPacketType.PreLogin: reply = PreLoginReply(); break;
                    case TdsPacketType.Login7:
                    {
                        reply = Login(message.Payload, out int packetSize);
                        Send(stream, reply);
                        if (packetSize == 0) return;
                        _packetSize = packetSize; // later messages use the negotiated size
                        continue;
                    }
                    case TdsPacketType.SqlBatch: reply = Batch(message.Payload); break;
                    case TdsPacketType.Rpc: reply = Rpc(message.Payload); break;
                    // Messages are read one at a time, so an attention is answered only after the
                    // batch it would cancel has already run to its end, while SQL Server stops the
                    // running batch.
                    case TdsPacketType.Attention:
                    {
                        var r = new TdsResponse();
                        r.Done(TdsResponse.DoneAttention);
                        reply = r.ToArray();
                        break;
                    }
                    default:
                    {
                        var r = new TdsResponse();
                        r.Error(new SqlErrorException(4002, $"The stand-in does not handle TDS message type 0x{message.Type:X2}.", 16), ServerName);
                        r.Done(TdsResponse.DoneError);
                        Send(stream, r.ToArray());
                        return;
                    }
                }
                Send(stream, reply);
            }
        }

        private void Send(Stream stream, byte[] payload) =>
            TdsPackets.WriteMessage(stream, TdsPacketType.TabularResult, payload, _packetSize);

        // ---- PRELOGIN / LOGIN7 ---------------------------------------------------------------------

        private static byte[] PreLoginReply()
        {
            // option table: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, terminator; then the data
            var options = new (byte Token, byte[] Data)[]
            {
                (0x00, new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }), // version 16.0.4000
                (0x01, new byte[] { 0x02 }),                    // ENCRYPT_NOT_SUP
                (0x02, new byte[] { 0x00 }),                    // instance: default
                (0x03, Array.Empty<byte>()),                    // thread id
                (0x04, new byte[] { 0x00 }),                    // MARS off
            };
            // MARS is always answered as off, even when the client asks for it, where SQL Server
            // can turn it on.
            var w = new TdsWriter();
            int offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                w.WriteByte(token);
                w.WriteByte((byte)(offset >> 8)); w.WriteByte((byte)offset);
                w.WriteByte((byte)(data.Length >> 8)); w.WriteByte((byte)data.Length);
                offset += data.Length;
            }
            w.WriteByte(0xFF);
            foreach (var (_, data) in options) w.WriteBytes(data);
            return w.ToArray();
        }

        private byte[] Login(byte[] login, out int packetSize)
        {
            var response = new TdsResponse();
            uint requestedPacketSize = BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(8));
            string database = ReadLoginString(login, 68);
            // An empty database name picks the store named commserv, where SQL Server would open
            // the login's default database; the password in the login record is never read.
            if (string.IsNullOrWhiteSpace(database)) database = "commserv";

            _store = _findStore(database);
            if (_store == null)
            {
                packetSize = 0;
                response.Error(new SqlErrorException(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11), ServerName);
                response.Done(TdsResponse.DoneError);
                return response.ToArray();
            }

            packetSize = requestedPacketSize is >= 512 and <= 32767 ? (int)requestedPacketSize : DefaultPacketSize;
            response.EnvChange(1, _store.Name, "master");                                       // database
            response.EnvChangeBinary(7, TdsTypeInfo.DefaultCollation, Array.Empty<byte>());    // collation
            response.EnvChange(2, "us_english", "");                                            // language
            response.LoginAck();
            response.EnvChange(4, packetSize.ToString(), DefaultPacketSize.ToString());         // packet size
            response.Done(TdsResponse.DoneFinal);
            return response.ToArray();
        }

        private static string ReadLoginString(byte[] login, int offsetField)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offsetField));
            int chars = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offsetField + 2));
            if (chars == 0 || offset + chars * 2 > login.Length) return "";
            return Encoding.Unicode.GetString(login, offset, chars * 2);
        }

        // ---- requests ------------------------------------------------------------------------------

        private static int SkipAllHeaders(byte[] payload)
        {
            // The ALL_HEADERS block, with any transaction descriptor in it, is skipped unread, and
            // a total length below 4 or beyond the payload is taken as no headers at all.
            if (payload.Length < 4) return 0;
            uint total = BinaryPrimitives.ReadUInt32LittleEndian(payload);
            return total >= 4 && total <= payload.Length ? (int)total : 0;
        }

        private byte[] Batch(byte[] payload)
        {
            int start = SkipAllHeaders(payload);
            string sql = Encoding.Unicode.GetString(payload, start, payload.Length - start);
            var response = new TdsResponse();
            // All batches and RPC calls on one store run one at a time under this lock, across
            // every session, while SQL Server runs sessions side by side.
            lock (_store.Sync)
            {
                try
                {
                    new SqlEngine(_store, response).RunBatch(sql, new Scope());
                    response.EndBatch();
                }
                catch (Exception e)
                {
                    response.Error(AsSqlError(e), ServerName);
                    response.Done(TdsResponse.DoneError);
                }
            }
            return response.ToArray();
        }

        private byte[] Rpc(byte[] payload)
        {
            var response = new TdsResponse();
            List<RpcCall> calls;
            try
            {
                calls = ParseRpc(payload);
            }
            catch (Exception e) when (e is SqlErrorException or InvalidDataException)
            {
                response.Error(AsSqlError(e), ServerName);
                response.DoneProc(TdsResponse.DoneError);
                return response.ToArray();
            }

            lock (_store.Sync)
            {
                for (int c = 0; c < calls.Count; c++)
                {
                    var call = calls[c];
                    ushort more = c < calls.Count - 1 ? TdsResponse.DoneMore : (ushort)0;
                    try
                    {
                        var args = call.Parameters.Select(p => new CallArgument
                        {
                            Name = p.Name,
                            Value = p.Value,
                            IsOutput = p.IsOutput,
                            IsDefault = p.IsDefault,
                        }).ToList();
                        int status = new SqlEngine(_store, response).CallProcedure(call.ProcName, args, 1);

                        // output values are converted before anything is written, so a failed
                        // conversion still gives a clean error
                        var outputs = new List<(ushort Ordinal, RpcParameter Param, TdsTypeInfo Type, object Value)>();
                        for (int i = 0; i < call.Parameters.Count; i++)
                        {
                            var p = call.Parameters[i];
                            if (!p.IsOutput) continue;
                            var type = p.Type.Nullable();
                            outputs.Add(((ushort)i, p, type, type.Coerce(args[i].Value)));
                        }
                        response.ReturnStatus(status);
                        foreach (var o in outputs) response.ReturnValue(o.Ordinal, o.Param.Name, o.Type, o.Value);
                        response.DoneProc(more);
                    }
                    catch (Exception e)
                    {
                        response.Error(AsSqlError(e), ServerName);
                        response.DoneProc(TdsResponse.DoneError);
                        break;
                    }
                }
            }
            return response.ToArray();
        }

        /// <summary>Anything else that goes wrong still reaches the client as an error, not a dropped connection.</summary>
        private static SqlErrorException AsSqlError(Exception e) =>
            e as SqlErrorException ?? new SqlErrorException(50000, $"SQL Server stand-in internal error: {e.GetType().Name}: {e.Message}");

        private static readonly string[] ProcIdNames =
        {
            "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
            "sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql",
            "sp_prepare", "sp_execute", "sp_prepexec", "sp_prepexecrpc", "sp_unprepare",
        };

        private static List<RpcCall> ParseRpc(byte[] payload)
        {
            var r = new TdsReader(payload, SkipAllHeaders(payload));
            var calls = new List<RpcCall>();
            while (!r.AtEnd)
            {
                var call = new RpcCall();
                ushort nameLength = r.ReadUInt16();
                if (nameLength == 0xFFFF)
                {
                    ushort id = r.ReadUInt16();
                    call.ProcName = id < ProcIdNames.Length ? ProcIdNames[id] : $"proc id {id}";
                }
                else
                    call.ProcName = r.ReadUnicode(nameLength);
                r.ReadUInt16(); // option flags
                while (!r.AtEnd)
                {
                    byte next = r.Peek();
                    if (next == 0x80 || next == 0xFF || next == 0xFE) { r.ReadByte(); break; } // next RPC in the batch
                    var p = new RpcParameter { Name = r.ReadBVarChar() };
                    byte status = r.ReadByte();
                    p.IsOutput = (status & 0x01) != 0;
                    p.IsDefault = (status & 0x02) != 0;
                    p.Type = TdsTypeInfo.Read(r);
                    p.Value = p.Type.ReadValue(r);
                    call.Parameters.Add(p);
                }
                calls.Add(call);
            }
            return calls;
        }
    }
}
