// Part of the MongoDB stand-in: BSON value helpers — MongoDB's cross-type ordering and equality,
// dotted field paths, numeric arithmetic that keeps MongoDB's result types, and the error type that
// becomes an { ok: 0 } reply.
using System.Globalization;
using System.Text;
using MongoDB.Bson;

namespace StandIns
{
    /// <summary>A command failure; the reply is { ok: 0, errmsg, code, codeName }.</summary>
    internal sealed class MongoCommandError : Exception
    {
        public int Code { get; }
        public string CodeName { get; }

        public MongoCommandError(int code, string codeName, string message) : base(message)
        {
            Code = code;
            CodeName = codeName;
        }

        public static MongoCommandError BadValue(string message) => new MongoCommandError(2, "BadValue", message);
        public static MongoCommandError FailedToParse(string message) => new MongoCommandError(9, "FailedToParse", message);
        public static MongoCommandError TypeMismatch(string message) => new MongoCommandError(14, "TypeMismatch", message);

        public BsonDocument ToDocument() => new BsonDocument
        {
            { "ok", 0.0 },
            { "errmsg", Message },
            { "code", Code },
            { "codeName", CodeName },
        };
    }

    internal static class MongoValues
    {
        /// <summary>Rank of a value's type in MongoDB's comparison order; missing (null) ranks as null.</summary>
        public static int TypeRank(BsonValue v)
        {
            if (v == null) return 2;
            switch (v.BsonType)
            {
                case BsonType.MinKey: return 1;
                case BsonType.Null:
                case BsonType.Undefined: return 2;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128: return 3;
                case BsonType.String:
                case BsonType.Symbol: return 4;
                case BsonType.Document: return 5;
                case BsonType.Array: return 6;
                case BsonType.Binary: return 7;
                case BsonType.ObjectId: return 8;
                case BsonType.Boolean: return 9;
                case BsonType.DateTime: return 10;
                case BsonType.Timestamp: return 11;
                case BsonType.RegularExpression: return 12;
                case BsonType.JavaScript:
                case BsonType.JavaScriptWithScope: return 13;
                case BsonType.MaxKey: return 14;
                default: return 13;
            }
        }

        public static bool IsNumber(BsonValue v) =>
            v != null && (v.BsonType == BsonType.Int32 || v.BsonType == BsonType.Int64 || v.BsonType == BsonType.Double || v.BsonType == BsonType.Decimal128);

        public static bool IsNullish(BsonValue v) => v == null || v.BsonType == BsonType.Null || v.BsonType == BsonType.Undefined;

        static string StringOf(BsonValue v) => v.BsonType == BsonType.Symbol ? v.AsBsonSymbol.Name : v.AsString;

        /// <summary>Compares two values in MongoDB's order (types first, then values).</summary>
        public static int Compare(BsonValue a, BsonValue b)
        {
            int ra = TypeRank(a), rb = TypeRank(b);
            if (ra != rb) return ra.CompareTo(rb);
            switch (ra)
            {
                case 1:
                case 2:
                case 14: return 0;
                case 3: return CompareNumbers(a, b);
                case 4: return Math.Sign(string.CompareOrdinal(StringOf(a), StringOf(b)));
                case 5:
                {
                    var da = a.AsBsonDocument; var db = b.AsBsonDocument;
                    int n = Math.Min(da.ElementCount, db.ElementCount);
                    for (int i = 0; i < n; i++)
                    {
                        var ea = da.GetElement(i); var eb = db.GetElement(i);
                        int c = TypeRank(ea.Value).CompareTo(TypeRank(eb.Value));
                        if (c != 0) return c;
                        c = Math.Sign(string.CompareOrdinal(ea.Name, eb.Name));
                        if (c != 0) return c;
                        c = Compare(ea.Value, eb.Value);
                        if (c != 0) return c;
                    }
                    return da.ElementCount.CompareTo(db.ElementCount);
                }
                case 6:
                {
                    var aa = a.AsBsonArray; var ab = b.AsBsonArray;
                    int n = Math.Min(aa.Count, ab.Count);
                    for (int i = 0; i < n; i++)
                    {
                        int c = Compare(aa[i], ab[i]);
                        if (c != 0) return c;
                    }
                    return aa.Count.CompareTo(ab.Count);
                }
                case 7:
                {
                    var ba = a.AsBsonBinaryData; var bb = b.AsBsonBinaryData;
                    int c = ba.Bytes.Length.CompareTo(bb.Bytes.Length);
                    if (c != 0) return c;
                    c = ((int)ba.SubType).CompareTo((int)bb.SubType);
                    if (c != 0) return c;
                    return Math.Sign(ba.Bytes.AsSpan().SequenceCompareTo(bb.Bytes));
                }
                case 8: return a.AsObjectId.CompareTo(b.AsObjectId);
                case 9: return a.AsBoolean.CompareTo(b.AsBoolean);
                case 10: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 11: return ((ulong)a.AsBsonTimestamp.Value).CompareTo((ulong)b.AsBsonTimestamp.Value);
                case 12:
                {
                    var xa = a.AsBsonRegularExpression; var xb = b.AsBsonRegularExpression;
                    int c = string.CompareOrdinal(xa.Pattern, xb.Pattern);
                    return c != 0 ? Math.Sign(c) : Math.Sign(string.CompareOrdinal(xa.Options, xb.Options));
                }
                default: return Math.Sign(string.CompareOrdinal(a.ToString(), b.ToString()));
            }
        }

        static int CompareNumbers(BsonValue a, BsonValue b)
        {
            if (IsIntegral(a) && IsIntegral(b)) return a.ToInt64().CompareTo(b.ToInt64());
            if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
            {
                try { return ToDecimal(a).CompareTo(ToDecimal(b)); } catch (OverflowException) { }
            }
            double x = a.ToDouble(), y = b.ToDouble();
            if (double.IsNaN(x)) return double.IsNaN(y) ? 0 : -1; // NaN sorts below every number
            if (double.IsNaN(y)) return 1;
            return x.CompareTo(y);
        }

        public static bool IsIntegral(BsonValue v) => v.BsonType == BsonType.Int32 || v.BsonType == BsonType.Int64;

        public static decimal ToDecimal(BsonValue v) => v.BsonType switch
        {
            BsonType.Decimal128 => (decimal)v.AsDecimal128,
            BsonType.Int32 => v.AsInt32,
            BsonType.Int64 => v.AsInt64,
            _ => (decimal)v.AsDouble,
        };

        public static bool Equal(BsonValue a, BsonValue b) => Compare(a, b) == 0;

        /// <summary>A string equal for values MongoDB holds equal (1, 1L and 1.0 alike), for hashing.</summary>
        public static string CanonicalKey(BsonValue v)
        {
            var sb = new StringBuilder();
            AppendKey(sb, v);
            return sb.ToString();
        }

        static void AppendKey(StringBuilder sb, BsonValue v)
        {
            int rank = TypeRank(v);
            sb.Append(rank).Append(':');
            switch (rank)
            {
                case 1: case 2: case 14: break;
                case 3:
                    if (IsIntegral(v)) sb.Append(v.ToInt64().ToString(CultureInfo.InvariantCulture));
                    else if (v.BsonType == BsonType.Decimal128)
                    {
                        decimal m;
                        try { m = ToDecimal(v); } catch (OverflowException) { sb.Append(v.ToString()); break; }
                        if (m == decimal.Truncate(m) && m >= long.MinValue && m <= long.MaxValue) sb.Append(((long)m).ToString(CultureInfo.InvariantCulture));
                        else sb.Append(((double)m).ToString("R", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        double d = v.AsDouble;
                        if (d == Math.Floor(d) && Math.Abs(d) < 9e18) sb.Append(((long)d).ToString(CultureInfo.InvariantCulture));
                        else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                    }
                    break;
                case 4: sb.Append(StringOf(v).Replace("\\", "\\\\").Replace("\"", "\\\"")); break;
                case 5:
                    sb.Append('{');
                    foreach (var e in v.AsBsonDocument)
                    {
                        sb.Append(e.Name.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('=');
                        AppendKey(sb, e.Value);
                        sb.Append(',');
                    }
                    sb.Append('}');
                    break;
                case 6:
                    sb.Append('[');
                    foreach (var e in v.AsBsonArray) { AppendKey(sb, e); sb.Append(','); }
                    sb.Append(']');
                    break;
                case 8: sb.Append(v.AsObjectId.ToString()); break;
                case 9: sb.Append(v.AsBoolean ? '1' : '0'); break;
                case 10: sb.Append(v.AsBsonDateTime.MillisecondsSinceEpoch); break;
                default: sb.Append(v.ToJson()); break;
            }
        }

        // ---- dotted paths -------------------------------------------------------------------

        /// <summary>
        /// The values a query path reaches in a document, walking into arrays of sub-documents as
        /// MongoDB queries do. An empty list means the path is missing.
        /// </summary>
        public static List<BsonValue> QueryValues(BsonDocument doc, string path)
        {
            var result = new List<BsonValue>();
            Walk(doc, path.Split('.'), 0, result);
            return result;
        }

        static void Walk(BsonValue current, string[] parts, int i, List<BsonValue> result)
        {
            if (i == parts.Length) { result.Add(current); return; }
            if (current is BsonDocument d)
            {
                if (d.TryGetValue(parts[i], out var child)) Walk(child, parts, i + 1, result);
            }
            else if (current is BsonArray a)
            {
                if (int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < a.Count)
                    Walk(a[index], parts, i + 1, result);
                foreach (var item in a)
                    if (item is BsonDocument) Walk(item, parts, i, result);
            }
        }

        /// <summary>The value at a dotted path the way aggregation reads "$a.b": arrays map to arrays. Null when missing.</summary>
        public static BsonValue ExpressionValue(BsonValue root, string path)
        {
            BsonValue current = root;
            foreach (var part in path.Split('.'))
            {
                current = Step(current, part);
                if (current == null) return null;
            }
            return current;
        }

        static BsonValue Step(BsonValue current, string part)
        {
            if (current is BsonDocument d) return d.TryGetValue(part, out var v) ? v : null;
            if (current is BsonArray a)
            {
                var mapped = new BsonArray();
                foreach (var item in a)
                {
                    var v = Step(item, part);
                    if (v != null && item is BsonDocument) mapped.Add(v);
                }
                return mapped;
            }
            return null;
        }

        /// <summary>The value at a dotted path without array mapping (numeric parts index arrays), null when missing.</summary>
        public static BsonValue GetPath(BsonDocument doc, string path)
        {
            BsonValue current = doc;
            foreach (var part in path.Split('.'))
            {
                if (current is BsonDocument d) { if (!d.TryGetValue(part, out current)) return null; }
                else if (current is BsonArray a && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int i) && i < a.Count) current = a[i];
                else return null;
            }
            return current;
        }

        /// <summary>Sets a dotted path, creating sub-documents on the way (and padding arrays with nulls).</summary>
        public static void SetPath(BsonDocument doc, string path, BsonValue value)
        {
            var parts = path.Split('.');
            BsonValue current = doc;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                string part = parts[i];
                if (part.Length == 0) throw new MongoCommandError(56, "EmptyFieldName", "An empty update path is not valid.");
                if (current is BsonDocument d)
                {
                    if (last) { d[part] = value; return; }
                    if (!d.TryGetValue(part, out var next))
                    {
                        next = new BsonDocument();
                        d[part] = next;
                    }
                    if (!(next is BsonDocument) && !(next is BsonArray))
                        throw new MongoCommandError(28, "PathNotViable",
                            $"Cannot create field '{parts[i + 1]}' in element {{{part}: {next.ToJson()}}}");
                    current = next;
                }
                else if (current is BsonArray a)
                {
                    if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                        throw new MongoCommandError(28, "PathNotViable", $"Cannot create field '{part}' in element {{{parts[i - 1]}: {a.ToJson()}}}");
                    while (a.Count <= index) a.Add(BsonNull.Value);
                    if (last) { a[index] = value; return; }
                    var next = a[index];
                    if (IsNullish(next)) { next = new BsonDocument(); a[index] = next; }
                    if (!(next is BsonDocument) && !(next is BsonArray))
                        throw new MongoCommandError(28, "PathNotViable", $"Cannot create field '{parts[i + 1]}' in element {{{part}: {next.ToJson()}}}");
                    current = next;
                }
            }
        }

        /// <summary>Removes a dotted path; an array element becomes null, as $unset does. True when something was there.</summary>
        public static bool UnsetPath(BsonDocument doc, string path)
        {
            var parts = path.Split('.');
            BsonValue current = doc;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (current is BsonDocument d) { if (!d.TryGetValue(parts[i], out current)) return false; }
                else if (current is BsonArray a && int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out int idx) && idx < a.Count) current = a[idx];
                else return false;
            }
            string lastPart = parts[^1];
            if (current is BsonDocument pd)
            {
                if (!pd.Contains(lastPart)) return false;
                pd.Remove(lastPart);
                return true;
            }
            if (current is BsonArray pa && int.TryParse(lastPart, NumberStyles.None, CultureInfo.InvariantCulture, out int li) && li < pa.Count)
            {
                pa[li] = BsonNull.Value;
                return true;
            }
            return false;
        }

        // ---- numbers ------------------------------------------------------------------------

        /// <summary>Adds two numbers with MongoDB's widening: int + int stays int unless it overflows.</summary>
        public static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
                return new BsonDecimal128(ToDecimal(a) + ToDecimal(b));
            if (a.BsonType == BsonType.Double || b.BsonType == BsonType.Double)
                return new BsonDouble(a.ToDouble() + b.ToDouble());
            long x = a.ToInt64(), y = b.ToInt64();
            long sum;
            try { sum = checked(x + y); }
            catch (OverflowException) { return new BsonDouble((double)x + y); }
            if (a.BsonType == BsonType.Int32 && b.BsonType == BsonType.Int32 && sum >= int.MinValue && sum <= int.MaxValue)
                return new BsonInt32((int)sum);
            return new BsonInt64(sum);
        }

        public static BsonValue Multiply(BsonValue a, BsonValue b)
        {
            if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
                return new BsonDecimal128(ToDecimal(a) * ToDecimal(b));
            if (a.BsonType == BsonType.Double || b.BsonType == BsonType.Double)
                return new BsonDouble(a.ToDouble() * b.ToDouble());
            long x = a.ToInt64(), y = b.ToInt64();
            long product;
            try { product = checked(x * y); }
            catch (OverflowException) { return new BsonDouble((double)x * y); }
            if (a.BsonType == BsonType.Int32 && b.BsonType == BsonType.Int32 && product >= int.MinValue && product <= int.MaxValue)
                return new BsonInt32((int)product);
            return new BsonInt64(product);
        }

        /// <summary>Whether a value counts as true in aggregation ($and, $cond, $expr).</summary>
        public static bool Truthy(BsonValue v)
        {
            if (IsNullish(v)) return false;
            switch (v.BsonType)
            {
                case BsonType.Boolean: return v.AsBoolean;
                case BsonType.Int32: return v.AsInt32 != 0;
                case BsonType.Int64: return v.AsInt64 != 0;
                case BsonType.Double: return v.AsDouble != 0;
                case BsonType.Decimal128: return ToDecimal(v) != 0;
                default: return true;
            }
        }

        /// <summary>The type alias $type uses.</summary>
        public static string TypeName(BsonValue v)
        {
            if (v == null) return "missing";
            return v.BsonType switch
            {
                BsonType.Double => "double",
                BsonType.String => "string",
                BsonType.Document => "object",
                BsonType.Array => "array",
                BsonType.Binary => "binData",
                BsonType.Undefined => "undefined",
                BsonType.ObjectId => "objectId",
                BsonType.Boolean => "bool",
                BsonType.DateTime => "date",
                BsonType.Null => "null",
                BsonType.RegularExpression => "regex",
                BsonType.JavaScript => "javascript",
                BsonType.Symbol => "symbol",
                BsonType.JavaScriptWithScope => "javascriptWithScope",
                BsonType.Int32 => "int",
                BsonType.Timestamp => "timestamp",
                BsonType.Int64 => "long",
                BsonType.Decimal128 => "decimal",
                BsonType.MinKey => "minKey",
                BsonType.MaxKey => "maxKey",
                _ => "unknown",
            };
        }

        /// <summary>Moves _id to the front of a document, as MongoDB stores it.</summary>
        public static void IdFirst(BsonDocument doc)
        {
            if (doc.TryGetValue("_id", out var id) && doc.GetElement(0).Name != "_id")
            {
                doc.Remove("_id");
                doc.InsertAt(0, new BsonElement("_id", id));
            }
        }
    }
}
