// Part of the SQL Server stand-in (TDS over SQLite): TYPE_INFO ([MS-TDS] 2.2.5.4-2.2.5.6) as the client
// sends it for RPC parameters and as the stand-in sends it for result columns and output parameters,
// with the value encodings and the conversions between .NET values and those types.
using System.Globalization;
using System.Text;

namespace StandIns.SqlServer
{
    internal static class TdsType
    {
        public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A,
            Flt4 = 0x3B, DateTime = 0x3D, Flt8 = 0x3E, Int8 = 0x7F, Guid = 0x24, IntN = 0x26, BitN = 0x68,
            FltN = 0x6D, DateTimeN = 0x6F, BigVarBinary = 0xA5, BigVarChar = 0xA7,
            BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF, Xml = 0xF1, Udt = 0xF0,
            Text = 0x23, Variant = 0x62, Tvp = 0xF3;
    }

    /// <summary>A table-valued parameter as received: its type name, column types and rows.</summary>
    internal sealed class TvpTable
    {
        public string TypeName = "";
        public List<TdsTypeInfo> Columns = new List<TdsTypeInfo>();
        public List<string> ColumnNames = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    internal sealed class TdsTypeInfo
    {
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, ignore case/kana/width, sort id 52.
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);

        static TdsTypeInfo()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public byte Type;
        public int Length;          // max length (bytes) for variable types, data size for nullable fixed ones
        public byte[] Collation;
        public TvpTable TvpMeta;    // only for TVP parameters

        public bool IsPlp =>
            Type == TdsType.Xml ||
            ((Type == TdsType.NVarChar || Type == TdsType.BigVarChar || Type == TdsType.BigVarBinary) && Length == 0xFFFF);

        private bool IsUnicode => Type is TdsType.NVarChar or TdsType.NChar;
        private bool IsAnsi => Type is TdsType.BigVarChar or TdsType.BigChar or TdsType.Text;
        private bool IsBinary => Type is TdsType.BigVarBinary or TdsType.BigBinary;

        // ---- the types the stand-in sends ------------------------------------------------------

        public static TdsTypeInfo Int(int size) => new TdsTypeInfo { Type = TdsType.IntN, Length = size };
        public static TdsTypeInfo BitType() => new TdsTypeInfo { Type = TdsType.BitN, Length = 1 };
        public static TdsTypeInfo Float() => new TdsTypeInfo { Type = TdsType.FltN, Length = 8 };
        public static TdsTypeInfo DateTimeType() => new TdsTypeInfo { Type = TdsType.DateTimeN, Length = 8 };
        public static TdsTypeInfo GuidType() => new TdsTypeInfo { Type = TdsType.Guid, Length = 16 };
        public static TdsTypeInfo NVarCharType(bool max) => new TdsTypeInfo { Type = TdsType.NVarChar, Length = max ? 0xFFFF : 8000, Collation = DefaultCollation };
        public static TdsTypeInfo VarBinaryType(bool max) => new TdsTypeInfo { Type = TdsType.BigVarBinary, Length = max ? 0xFFFF : 8000 };

        /// <summary>SQL type name, used for temporary-table columns and messages.</summary>
        public string SqlTypeName
        {
            get
            {
                switch (Type)
                {
                    case TdsType.Int1: return "tinyint";
                    case TdsType.Int2: return "smallint";
                    case TdsType.Int4: return "int";
                    case TdsType.Int8: return "bigint";
                    case TdsType.IntN: return Length switch { 1 => "tinyint", 2 => "smallint", 8 => "bigint", _ => "int" };
                    case TdsType.Bit: case TdsType.BitN: return "bit";
                    case TdsType.Flt4: return "real";
                    case TdsType.Flt8: return "float";
                    case TdsType.FltN: return Length == 4 ? "real" : "float";
                    case TdsType.DateTime: case TdsType.DateTim4: case TdsType.DateTimeN: return "datetime";
                    case TdsType.Guid: return "uniqueidentifier";
                    case TdsType.NVarChar: return "nvarchar";
                    case TdsType.NChar: return "nchar";
                    case TdsType.BigVarChar: return "varchar";
                    case TdsType.BigChar: return "char";
                    case TdsType.Text: return "text";
                    case TdsType.Xml: return "xml";
                    case TdsType.BigVarBinary: return "varbinary";
                    case TdsType.BigBinary: return "binary";
                    case TdsType.Tvp: return "table type";
                    default: return $"type 0x{Type:X2}";
                }
            }
        }

        // ---- reading what the client sends -----------------------------------------------------

        public static TdsTypeInfo Read(TdsReader r)
        {
            var info = new TdsTypeInfo { Type = r.ReadByte() };
            switch (info.Type)
            {
                case TdsType.Null: case TdsType.Int1: case TdsType.Bit: case TdsType.Int2: case TdsType.Int4:
                case TdsType.DateTim4: case TdsType.Flt4: case TdsType.DateTime:
                case TdsType.Flt8: case TdsType.Int8:
                    info.Length = FixedSize(info.Type);
                    break;
                case TdsType.Guid: case TdsType.IntN: case TdsType.BitN: case TdsType.FltN:
                case TdsType.DateTimeN:
                    info.Length = r.ReadByte();
                    break;
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                    info.Length = r.ReadUInt16();
                    break;
                case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar:
                    info.Length = r.ReadUInt16();
                    info.Collation = r.ReadBytes(5);
                    break;
                case TdsType.Text:
                    info.Length = r.ReadInt32();
                    info.Collation = r.ReadBytes(5);
                    break;
                case TdsType.Xml:
                    if (r.ReadByte() != 0)
                    {
                        // The XML schema collection is read and discarded, so typed XML is not
                        // validated as SQL Server validates it.
                        r.ReadBVarChar();   // database
                        r.ReadBVarChar();   // owning schema
                        r.ReadUsVarChar();  // xml schema collection
                    }
                    break;
                case TdsType.Tvp:
                    info.TvpMeta = ReadTvpMetadata(r);
                    break;
                default:
                    throw SqlErrorException.NotSupported($"parameters of TDS type 0x{info.Type:X2}");
            }
            return info;
        }

        private static int FixedSize(byte type) => type switch
        {
            TdsType.Null => 0,
            TdsType.Int1 or TdsType.Bit => 1,
            TdsType.Int2 => 2,
            TdsType.Int4 or TdsType.DateTim4 or TdsType.Flt4 => 4,
            _ => 8,
        };

        private static TvpTable ReadTvpMetadata(TdsReader r)
        {
            var tvp = new TvpTable();
            r.ReadBVarChar();                      // database (empty)
            string schema = r.ReadBVarChar();
            tvp.TypeName = r.ReadBVarChar();
            ushort count = r.ReadUInt16();
            if (count != 0xFFFF)
            {
                for (int i = 0; i < count; i++)
                {
                    r.ReadUInt32();                // user type
                    ushort flags = r.ReadUInt16();
                    // Table-valued parameter columns flagged as having a server default are
                    // refused here, whereas SQL Server accepts them and fills in the default.
                    if ((flags & 0x0200) != 0)
                        throw SqlErrorException.NotSupported("table-valued parameter columns with server defaults");
                    tvp.Columns.Add(Read(r));
                    tvp.ColumnNames.Add(r.ReadBVarChar());
                }
            }
            // optional TVP_ORDER_UNIQUE (0x10) and TVP_COLUMN_ORDERING (0x11), then TVP_END_TOKEN
            while (true)
            {
                byte token = r.ReadByte();
                if (token == 0x00) break;
                if (token == 0x10)
                {
                    ushort n = r.ReadUInt16();
                    for (int i = 0; i < n; i++) { r.ReadUInt16(); r.ReadByte(); }
                }
                else if (token == 0x11)
                {
                    ushort n = r.ReadUInt16();
                    for (int i = 0; i < n; i++) r.ReadUInt16();
                }
                else throw new InvalidDataException($"unexpected TVP metadata token 0x{token:X2}");
            }
            return tvp;
        }

        /// <summary>Reads one value of this type; null for SQL NULL. A TVP yields a TvpTable.</summary>
        public object ReadValue(TdsReader r)
        {
            switch (Type)
            {
                case TdsType.Null: return null;
                case TdsType.Int1: case TdsType.Bit: case TdsType.Int2: case TdsType.Int4:
                case TdsType.DateTim4: case TdsType.Flt4: case TdsType.DateTime:
                case TdsType.Flt8: case TdsType.Int8:
                    return DecodeFixed(Type, r, Length);
                case TdsType.IntN: case TdsType.BitN: case TdsType.FltN: case TdsType.DateTimeN:
                {
                    int len = r.ReadByte();
                    if (len == 0) return null;
                    byte fixedType = Type switch
                    {
                        TdsType.IntN => len switch { 1 => TdsType.Int1, 2 => TdsType.Int2, 4 => TdsType.Int4, _ => TdsType.Int8 },
                        TdsType.BitN => TdsType.Bit,
                        TdsType.FltN => len == 4 ? TdsType.Flt4 : TdsType.Flt8,
                        _ => len == 4 ? TdsType.DateTim4 : TdsType.DateTime,
                    };
                    return DecodeFixed(fixedType, r, len);
                }
                case TdsType.Guid:
                {
                    int len = r.ReadByte();
                    return len == 0 ? null : new Guid(r.ReadBytes(16));
                }
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                    return IsPlp ? r.ReadPlp() : ReadShortLenBytes(r);
                case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar:
                {
                    var bytes = IsPlp ? r.ReadPlp() : ReadShortLenBytes(r);
                    return bytes == null ? null : DecodeText(bytes);
                }
                case TdsType.Text:
                {
                    int len = r.ReadInt32();
                    return len == -1 ? null : DecodeText(r.ReadBytes(len));
                }
                case TdsType.Xml:
                {
                    var bytes = r.ReadPlp();
                    if (bytes == null) return null;
                    return Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
                }
                case TdsType.Tvp:
                {
                    var table = new TvpTable { TypeName = TvpMeta.TypeName, Columns = TvpMeta.Columns, ColumnNames = TvpMeta.ColumnNames };
                    while (true)
                    {
                        byte token = r.ReadByte();
                        if (token == 0x00) break;
                        if (token != 0x01) throw new InvalidDataException($"unexpected TVP row token 0x{token:X2}");
                        var row = new object[table.Columns.Count];
                        for (int i = 0; i < row.Length; i++) row[i] = table.Columns[i].ReadValue(r);
                        table.Rows.Add(row);
                    }
                    return table;
                }
                default:
                    throw SqlErrorException.NotSupported($"values of TDS type 0x{Type:X2}");
            }
        }

        private static byte[] ReadShortLenBytes(TdsReader r)
        {
            ushort len = r.ReadUInt16();
            return len == 0xFFFF ? null : r.ReadBytes(len);
        }

        private string DecodeText(byte[] bytes) =>
            IsUnicode ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes);

        private static object DecodeFixed(byte type, TdsReader r, int len)
        {
            switch (type)
            {
                case TdsType.Int1: return r.ReadByte();
                case TdsType.Bit: return r.ReadByte() != 0;
                case TdsType.Int2: return r.ReadInt16();
                case TdsType.Int4: return r.ReadInt32();
                case TdsType.Int8: return r.ReadInt64();
                case TdsType.Flt4: return r.ReadSingle();
                case TdsType.Flt8: return r.ReadDouble();
                case TdsType.DateTim4:
                {
                    ushort days = r.ReadUInt16();
                    ushort minutes = r.ReadUInt16();
                    return Epoch1900.AddDays(days).AddMinutes(minutes);
                }
                case TdsType.DateTime:
                {
                    int days = r.ReadInt32();
                    uint ticks300 = r.ReadUInt32();
                    return Epoch1900.AddDays(days).AddMilliseconds(Math.Round(ticks300 * 10 / 3.0));
                }
                default: throw new InvalidDataException("not a fixed type");
            }
        }

        // ---- writing what the stand-in sends ---------------------------------------------------

        /// <summary>The nullable (N) form of a fixed type, as needed for output parameters.</summary>
        public TdsTypeInfo Nullable()
        {
            switch (Type)
            {
                case TdsType.Int1: return Int(1);
                case TdsType.Int2: return Int(2);
                case TdsType.Int4: return Int(4);
                case TdsType.Int8: return Int(8);
                case TdsType.Bit: return BitType();
                case TdsType.Flt4: return new TdsTypeInfo { Type = TdsType.FltN, Length = 4 };
                case TdsType.Flt8: return Float();
                case TdsType.DateTime: return DateTimeType();
                case TdsType.DateTim4: return new TdsTypeInfo { Type = TdsType.DateTimeN, Length = 4 };
                case TdsType.Text: return new TdsTypeInfo { Type = TdsType.BigVarChar, Length = 0xFFFF, Collation = Collation ?? DefaultCollation };
                default: return this;
            }
        }

        public void Write(TdsWriter w)
        {
            w.WriteByte(Type);
            switch (Type)
            {
                case TdsType.Guid: case TdsType.IntN: case TdsType.BitN: case TdsType.FltN:
                case TdsType.DateTimeN:
                    w.WriteByte((byte)Length);
                    break;
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                    w.WriteUInt16((ushort)Length);
                    break;
                case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar:
                    w.WriteUInt16((ushort)Length);
                    w.WriteBytes(Collation ?? DefaultCollation);
                    break;
                case TdsType.Xml:
                    w.WriteByte(0); // no schema
                    break;
                // Fixed types such as INT4 or FLT8, and TEXT, throw here, whereas SQL Server sends
                // them in column metadata; callers must use the form from Nullable first.
                default:
                    throw SqlErrorException.NotSupported($"sending TDS type 0x{Type:X2}");
            }
        }

        /// <summary>Writes a value already converted by <see cref="Coerce"/> (or null).</summary>
        public void WriteValue(TdsWriter w, object v)
        {
            switch (Type)
            {
                case TdsType.IntN:
                    if (v == null) { w.WriteByte(0); return; }
                    w.WriteByte((byte)Length);
                    switch (Length)
                    {
                        case 1: w.WriteByte((byte)v); break;
                        case 2: w.WriteInt16((short)v); break;
                        case 4: w.WriteInt32((int)v); break;
                        default: w.WriteInt64((long)v); break;
                    }
                    return;
                case TdsType.BitN:
                    if (v == null) { w.WriteByte(0); return; }
                    w.WriteByte(1);
                    w.WriteByte((bool)v ? (byte)1 : (byte)0);
                    return;
                case TdsType.FltN:
                    if (v == null) { w.WriteByte(0); return; }
                    w.WriteByte((byte)Length);
                    if (Length == 4) w.WriteSingle((float)v); else w.WriteDouble((double)v);
                    return;
                case TdsType.DateTimeN:
                {
                    if (v == null) { w.WriteByte(0); return; }
                    var dt = (DateTime)v;
                    if (Length == 4)
                    {
                        var rounded = dt.AddSeconds(30);
                        w.WriteByte(4);
                        w.WriteUInt16((ushort)(rounded.Date - Epoch1900).Days);
                        w.WriteUInt16((ushort)(rounded.Hour * 60 + rounded.Minute));
                        return;
                    }
                    int days = (dt.Date - Epoch1900).Days;
                    long ticks300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks300 >= 300L * 86400) { days++; ticks300 = 0; }
                    w.WriteByte(8);
                    w.WriteInt32(days);
                    w.WriteUInt32((uint)ticks300);
                    return;
                }
                case TdsType.Guid:
                    if (v == null) { w.WriteByte(0); return; }
                    w.WriteByte(16);
                    w.WriteBytes(((Guid)v).ToByteArray());
                    return;
                case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar: case TdsType.Xml:
                {
                    byte[] bytes = null;
                    if (v != null)
                    {
                        var s = (string)v;
                        // Non-Unicode text is always encoded with code page 1252 regardless of
                        // Collation, whereas SQL Server uses the collation's code page.
                        bytes = Type is TdsType.BigVarChar or TdsType.BigChar ? Encoding.GetEncoding(1252).GetBytes(s) : Encoding.Unicode.GetBytes(s);
                        if (!IsPlp && bytes.Length > Length) Array.Resize(ref bytes, Length);
                    }
                    WriteBytesValue(w, bytes);
                    return;
                }
                case TdsType.BigVarBinary: case TdsType.BigBinary:
                {
                    var bytes = (byte[])v;
                    if (bytes != null && !IsPlp && bytes.Length > Length) Array.Resize(ref bytes, Length);
                    WriteBytesValue(w, bytes);
                    return;
                }
                default:
                    throw SqlErrorException.NotSupported($"sending TDS type 0x{Type:X2}");
            }
        }

        private void WriteBytesValue(TdsWriter w, byte[] bytes)
        {
            if (IsPlp) { w.WritePlp(bytes); return; }
            if (bytes == null) { w.WriteUInt16(0xFFFF); return; }
            w.WriteUInt16((ushort)bytes.Length);
            w.WriteBytes(bytes);
        }

        // ---- conversions -----------------------------------------------------------------------

        /// <summary>
        /// Converts a value (from SQLite or from a parameter) to the .NET type this TDS type is written
        /// from; a value that does not convert raises SQL Server's conversion error.
        /// </summary>
        public object Coerce(object v)
        {
            if (v == null || v is DBNull) return null;
            try
            {
                switch (Type)
                {
                    case TdsType.Int1: case TdsType.Int2: case TdsType.Int4: case TdsType.Int8: case TdsType.IntN:
                    {
                        long l = ToInt64(v);
                        int size = Type == TdsType.IntN ? Length : FixedSize(Type);
                        switch (size)
                        {
                            case 1: if (l < 0 || l > 255) throw Overflow(); return (byte)l;
                            case 2: if (l < short.MinValue || l > short.MaxValue) throw Overflow(); return (short)l;
                            case 4: if (l < int.MinValue || l > int.MaxValue) throw Overflow(); return (int)l;
                            default: return l;
                        }
                    }
                    case TdsType.Bit: case TdsType.BitN:
                        if (v is string bs)
                        {
                            if (bs.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                            if (bs.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                        }
                        return ToInt64(v) != 0;
                    case TdsType.Flt4: case TdsType.Flt8: case TdsType.FltN:
                    {
                        double d = v switch
                        {
                            string s when string.IsNullOrWhiteSpace(s) => 0,
                            string s => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
                            bool b => b ? 1 : 0,
                            _ => Convert.ToDouble(v, CultureInfo.InvariantCulture),
                        };
                        return Length == 4 || Type == TdsType.Flt4 ? (object)(float)d : d;
                    }
                    case TdsType.DateTime: case TdsType.DateTim4: case TdsType.DateTimeN:
                        return ToDateTime(v);
                    case TdsType.Guid:
                        return v switch
                        {
                            Guid g => g,
                            byte[] b when b.Length == 16 => new Guid(b),
                            _ => Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture).Trim()),
                        };
                    case TdsType.BigVarChar: case TdsType.BigChar: case TdsType.NVarChar: case TdsType.NChar:
                    case TdsType.Text: case TdsType.Xml:
                        return SqlValues.ToText(v);
                    case TdsType.BigVarBinary: case TdsType.BigBinary:
                        // A string becomes UTF-8 bytes and a long becomes BitConverter bytes in
                        // host byte order, whereas SQL Server converts nvarchar to its UTF-16
                        // bytes and bigint to 8 big-endian bytes.
                        return v switch
                        {
                            byte[] b => b,
                            string s => Encoding.UTF8.GetBytes(s),
                            Guid g => g.ToByteArray(),
                            long l => BitConverter.GetBytes(l),
                            _ => throw new FormatException(),
                        };
                    default:
                        return v;
                }
            }
            catch (SqlErrorException) { throw; }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                // The source type in the message is guessed from a few CLR types, so a long, bool
                // or DateTime is reported as int, whereas SQL Server names the actual source type.
                string from = v is string ? "nvarchar" : v is byte[] ? "varbinary" : v is double ? "float" : "int";
                throw new SqlErrorException(245, $"Conversion failed when converting the {from} value '{SqlValues.ToText(v)}' to data type {SqlTypeName}.");
            }
        }

        private SqlErrorException Overflow() =>
            new SqlErrorException(8115, $"Arithmetic overflow error converting expression to data type {SqlTypeName}.");

        private static long ToInt64(object v) => v switch
        {
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            bool b => b ? 1 : 0,
            double d => (long)Math.Truncate(d),
            float f => (long)Math.Truncate(f),
            string s when string.IsNullOrWhiteSpace(s) => 0, // as CAST('' AS INT) in T-SQL
            string s => long.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture),
            _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// A long is taken as Unix seconds here, whereas SQL Server converts an integer to datetime
        /// as a count of days from 1900-01-01.
        /// </summary>
        private static DateTime ToDateTime(object v) => v switch
        {
            DateTime dt => dt,
            long unixSeconds => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime,
            string s => DateTime.Parse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            _ => throw new FormatException(),
        };
    }
}
