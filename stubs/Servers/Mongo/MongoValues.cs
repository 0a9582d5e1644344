// Part of the MongoDB stand-in: BSON value helpers — MongoDB's cross-type ordering and equality,
// dotted field paths, addition that keeps MongoDB's result types, and the error type that becomes
// an { ok: 0 } reply.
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
                case BsonType.String: return 4;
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
                // Symbol values fall to this default and rank after regular expressions here,
                // whereas MongoDB ranks symbols together with strings.
                default: return 13;
            }
        }

        public static bool IsNumber(BsonValue v) =>
            v != null && (v.BsonType == BsonType.Int32 || v.BsonType == BsonType.Int64 || v.BsonType == BsonType.Double || v.BsonType == BsonType.Decimal128);

        public static bool IsNullish(BsonValue v) => v == null || v.BsonType == BsonType.Null || v.BsonType == BsonType.Undefined;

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
                case 4: return Math.Sign(string.CompareOrdinal(a.AsString, b.AsString));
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
                case 8: return a.AsObjectId.CompareTo(b.AsObjectId);
                case 9: return a.AsBoolean.CompareTo(b.AsBoolean);
                case 10: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                // Arrays, binary data, timestamps and regular expressions are ordered by their
                // string form here; MongoDB compares arrays and binary data by their contents and
                // timestamps numerically.
                default: return Math.Sign(string.CompareOrdinal(a.ToString(), b.ToString()));
            }
        }

        static int CompareNumbers(BsonValue a, BsonValue b)
        {
            if (IsIntegral(a) && IsIntegral(b)) return a.ToInt64().CompareTo(b.ToInt64());
            // Mixed Int64/Double pairs and every Decimal128 go through double here, so large longs
            // or decimals that differ can compare equal; MongoDB compares these exactly.
            return a.ToDouble().CompareTo(b.ToDouble()); // NaN sorts below every number
        }

        public static bool IsIntegral(BsonValue v) => v.BsonType == BsonType.Int32 || v.BsonType == BsonType.Int64;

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
                    else
                    {
                        double d = v.ToDouble();
                        if (d == Math.Floor(d) && Math.Abs(d) < 9e18) sb.Append(((long)d).ToString(CultureInfo.InvariantCulture));
                        else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                    }
                    break;
                case 4: sb.Append(v.AsString.Replace("\\", "\\\\").Replace("\"", "\\\"")); break;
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
                case 8: sb.Append(v.AsObjectId.ToString()); break;
                case 9: sb.Append(v.AsBoolean ? '1' : '0'); break;
                case 10: sb.Append(v.AsBsonDateTime.MillisecondsSinceEpoch); break;
                default: sb.Append(v.ToJson()); break;
            }
        }

        // ---- dotted paths -------------------------------------------------------------------

        /// <summary>
        /// The values a query path reaches in a document. An empty list means the path is missing.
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
                // A path that runs through an array reaches nothing here and gives an empty list,
                // whereas MongoDB's queries look into each element of the array.
                if (d.TryGetValue(parts[i], out var child)) Walk(child, parts, i + 1, result);
            }
        }

        /// <summary>The value at a dotted path the way aggregation reads "$a.b". Null when missing.</summary>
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
            // An array along the path ends the walk with null here, while MongoDB's "$a.b" maps
            // over the array's elements and gives an array.
            if (current is BsonDocument d) return d.TryGetValue(part, out var v) ? v : null;
            return null;
        }

        /// <summary>The value at a dotted path, null when missing.</summary>
        public static BsonValue GetPath(BsonDocument doc, string path)
        {
            BsonValue current = doc;
            foreach (var part in path.Split('.'))
            {
                if (current is BsonDocument d) { if (!d.TryGetValue(part, out current)) return null; }
                else return null;
            }
            return current;
        }

        /// <summary>Sets a dotted path, creating sub-documents on the way.</summary>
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
                    // An array along the path is rejected as not viable here, whereas MongoDB's
                    // updates accept numeric parts such as "a.0" as array indexes.
                    if (!(next is BsonDocument))
                        throw new MongoCommandError(28, "PathNotViable",
                            $"Cannot create field '{parts[i + 1]}' in element {{{part}: {next.ToJson()}}}");
                    current = next;
                }
            }
        }

        // ---- numbers ------------------------------------------------------------------------

        /// <summary>Adds two numbers with MongoDB's widening: int + int stays int unless it overflows.</summary>
        public static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.BsonType == BsonType.Double || b.BsonType == BsonType.Double)
                return new BsonDouble(a.ToDouble() + b.ToDouble());
            // With no double operand, a Decimal128 operand is taken through ToInt64 and the sum
            // comes back as an integer type here, while MongoDB keeps a decimal result.
            long x = a.ToInt64(), y = b.ToInt64();
            long sum;
            try { sum = checked(x + y); }
            catch (OverflowException) { return new BsonDouble((double)x + y); }
            if (a.BsonType == BsonType.Int32 && b.BsonType == BsonType.Int32 && sum >= int.MinValue && sum <= int.MaxValue)
                return new BsonInt32((int)sum);
            return new BsonInt64(sum);
        }

        /// <summary>Whether a value counts as true (a projection's 1/true or 0/false).</summary>
        public static bool Truthy(BsonValue v)
        {
            if (IsNullish(v)) return false;
            switch (v.BsonType)
            {
                case BsonType.Boolean: return v.AsBoolean;
                case BsonType.Int32: return v.AsInt32 != 0;
                case BsonType.Int64: return v.AsInt64 != 0;
                case BsonType.Double: return v.AsDouble != 0;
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
