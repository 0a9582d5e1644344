// Part of the SQL Server stand-in (TDS over SQLite): TDS packets on the socket, and little-endian
// readers/writers for message payloads ([MS-TDS] 2.2.3 packet header, 2.2.5 data encodings).
using System.Buffers.Binary;
using System.Text;

namespace StandIns.SqlServer
{
    internal static class TdsPacketType
    {
        public const byte SqlBatch = 0x01;
        public const byte Rpc = 0x03;
        public const byte TabularResult = 0x04;
        public const byte Attention = 0x06;
        public const byte Login7 = 0x10;
        public const byte Sspi = 0x11;
        public const byte PreLogin = 0x12;
    }

    internal sealed class TdsMessage
    {
        public byte Type;
        public byte[] Payload;
    }

    internal static class TdsPackets
    {
        private const int HeaderSize = 8;

        /// <summary>Reads packets up to the one flagged end-of-message; null when the peer closed.</summary>
        public static TdsMessage ReadMessage(Stream stream)
        {
            var payload = new MemoryStream();
            var header = new byte[HeaderSize];
            byte type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, HeaderSize)) return null;
                type = header[0];
                byte status = header[1];
                int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                if (length < HeaderSize) throw new InvalidDataException("bad TDS packet length");
                var body = new byte[length - HeaderSize];
                if (!ReadExactly(stream, body, body.Length)) return null;
                payload.Write(body, 0, body.Length);
                // Only the end-of-message status bit is acted on; reset-connection and ignore bits
                // are dropped, whereas SQL Server acts on them.
                if ((status & 0x01) != 0) break;
            }
            return new TdsMessage { Type = type, Payload = payload.ToArray() };
        }

        public static void WriteMessage(Stream stream, byte type, byte[] payload, int packetSize)
        {
            int chunk = packetSize - HeaderSize;
            int offset = 0;
            byte packetId = 1;
            var output = new MemoryStream(payload.Length + (payload.Length / chunk + 1) * HeaderSize);
            do
            {
                int n = Math.Min(chunk, payload.Length - offset);
                bool last = offset + n >= payload.Length;
                output.WriteByte(type);
                output.WriteByte(last ? (byte)0x01 : (byte)0x00);
                output.WriteByte((byte)((n + HeaderSize) >> 8));
                output.WriteByte((byte)(n + HeaderSize));
                // The SPID is always written as 0, whereas SQL Server puts the session's SPID in
                // each response packet header.
                output.WriteByte(0x00); // SPID
                output.WriteByte(0x33);
                output.WriteByte(packetId++);
                output.WriteByte(0x00); // window
                output.Write(payload, offset, n);
                offset += n;
            } while (offset < payload.Length);
            stream.Write(output.GetBuffer(), 0, (int)output.Length);
            stream.Flush();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }
    }

    /// <summary>Reads a message payload.</summary>
    internal sealed class TdsReader
    {
        private readonly byte[] _data;
        public int Position { get; set; }

        public TdsReader(byte[] data, int position = 0)
        {
            _data = data;
            Position = position;
        }

        public int Length => _data.Length;
        public bool AtEnd => Position >= _data.Length;
        public byte Peek() => _data[Position];

        private void Need(int n)
        {
            if (Position + n > _data.Length) throw new InvalidDataException("TDS message ends too early");
        }

        public byte ReadByte() { Need(1); return _data[Position++]; }
        public ushort ReadUInt16() { Need(2); var v = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(Position)); Position += 2; return v; }
        public short ReadInt16() => (short)ReadUInt16();
        public uint ReadUInt32() { Need(4); var v = BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(Position)); Position += 4; return v; }
        public int ReadInt32() => (int)ReadUInt32();
        public ulong ReadUInt64() { Need(8); var v = BinaryPrimitives.ReadUInt64LittleEndian(_data.AsSpan(Position)); Position += 8; return v; }
        public long ReadInt64() => (long)ReadUInt64();
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());
        public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());

        public byte[] ReadBytes(int n)
        {
            Need(n);
            var b = new byte[n];
            Array.Copy(_data, Position, b, 0, n);
            Position += n;
            return b;
        }

        public string ReadUnicode(int chars) => Encoding.Unicode.GetString(ReadBytes(chars * 2));
        public string ReadBVarChar() => ReadUnicode(ReadByte());
        public string ReadUsVarChar() => ReadUnicode(ReadUInt16());

        /// <summary>Reads a PLP (partially length-prefixed) value; null for PLP_NULL.</summary>
        public byte[] ReadPlp()
        {
            ulong total = ReadUInt64();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                uint chunk = ReadUInt32();
                if (chunk == 0) break;
                ms.Write(ReadBytes((int)chunk));
            }
            return ms.ToArray();
        }
    }

    /// <summary>Builds a message payload.</summary>
    internal sealed class TdsWriter
    {
        private readonly MemoryStream _ms = new MemoryStream();

        public int Position => (int)_ms.Length;
        public byte[] ToArray() => _ms.ToArray();

        public void WriteByte(byte b) => _ms.WriteByte(b);
        public void WriteBytes(ReadOnlySpan<byte> b) => _ms.Write(b);

        public void WriteUInt16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _ms.Write(b); }
        public void WriteInt16(short v) => WriteUInt16((ushort)v);
        public void WriteUInt32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _ms.Write(b); }
        public void WriteInt32(int v) => WriteUInt32((uint)v);
        public void WriteUInt64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); _ms.Write(b); }
        public void WriteInt64(long v) => WriteUInt64((ulong)v);
        public void WriteSingle(float v) => WriteInt32(BitConverter.SingleToInt32Bits(v));
        public void WriteDouble(double v) => WriteInt64(BitConverter.DoubleToInt64Bits(v));

        public void WriteBVarChar(string s)
        {
            s ??= "";
            if (s.Length > 255) s = s.Substring(0, 255);
            WriteByte((byte)s.Length);
            WriteBytes(Encoding.Unicode.GetBytes(s));
        }

        public void WriteUsVarChar(string s)
        {
            s ??= "";
            if (s.Length > 65535) s = s.Substring(0, 65535);
            WriteUInt16((ushort)s.Length);
            WriteBytes(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>Writes a PLP value of known length in one chunk; null writes PLP_NULL.</summary>
        public void WritePlp(byte[] data)
        {
            if (data == null) { WriteUInt64(ulong.MaxValue); return; }
            WriteUInt64((ulong)data.Length);
            if (data.Length > 0)
            {
                WriteUInt32((uint)data.Length);
                WriteBytes(data);
            }
            WriteUInt32(0);
        }

        /// <summary>Overwrites one byte already written (used to clear DONE_MORE on the last DONE).</summary>
        public void Patch(int position, byte value)
        {
            var buffer = _ms.GetBuffer();
            buffer[position] = value;
        }

        public byte ByteAt(int position) => _ms.GetBuffer()[position];
    }
}
