// Part of the MongoDB stand-in: query filters (equality, $gte/$lte, $in, regular expressions),
// projections and sorting.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace StandIns
{
    internal static class MongoQuery
    {
        static readonly ConcurrentDictionary<string, Regex> regexCache = new ConcurrentDictionary<string, Regex>();

        public static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            if (filter == null) return true;
            foreach (var e in filter)
                if (!MatchElement(doc, e.Name, e.Value)) return false;
            return true;
        }

        static bool MatchElement(BsonDocument doc, string name, BsonValue value)
        {
            // Every top-level operator is refused here, including $and, $or and $nor, whereas
            // MongoDB evaluates them.
            if (name.StartsWith("$", StringComparison.Ordinal))
                throw MongoCommandError.BadValue("unknown top level operator: " + name);

            var values = MongoValues.QueryValues(doc, name);
            if (IsOperatorDocument(value)) return MatchOperators(values, value.AsBsonDocument);
            if (value is BsonRegularExpression re) return AnyValue(values, v => RegexMatches(re.Pattern, re.Options, v));
            return MatchEquals(values, value);
        }

        public static bool IsOperatorDocument(BsonValue v) =>
            v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal);

        /// <summary>Tests each value, and each element of a value that is an array.</summary>
        static bool AnyValue(List<BsonValue> values, Func<BsonValue, bool> test)
        {
            foreach (var v in values)
            {
                if (test(v)) return true;
                if (v is BsonArray a)
                    foreach (var item in a)
                        if (test(item)) return true;
            }
            return false;
        }

        static bool MatchEquals(List<BsonValue> values, BsonValue target)
        {
            if (values.Count == 0) return MongoValues.IsNullish(target);
            return AnyValue(values, v => MongoValues.Equal(v, target));
        }

        static bool SameBracket(BsonValue a, BsonValue b) => MongoValues.TypeRank(a) == MongoValues.TypeRank(b);

        static bool MatchCompare(List<BsonValue> values, BsonValue target, Func<int, bool> accept)
        {
            if (values.Count == 0)
                return MongoValues.IsNullish(target) && accept(0);
            return AnyValue(values, v => SameBracket(v, target) && accept(MongoValues.Compare(v, target)));
        }

        // Large $in lists (a delete by many _id values) are looked up by canonical key; the set is
        // built once per list.
        sealed class InSet { public HashSet<string> Keys; }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BsonArray, InSet> inSets =
            new System.Runtime.CompilerServices.ConditionalWeakTable<BsonArray, InSet>();

        static bool MatchIn(List<BsonValue> values, BsonValue arg, string op)
        {
            if (!(arg is BsonArray list)) throw MongoCommandError.BadValue(op + " needs an array");
            if (list.Count > 16)
            {
                var set = inSets.GetValue(list, l => new InSet
                {
                    Keys = new HashSet<string>(l.Select(MongoValues.CanonicalKey), StringComparer.Ordinal),
                }).Keys;
                if (values.Count == 0) return set.Contains(MongoValues.CanonicalKey(BsonNull.Value));
                return AnyValue(values, v => set.Contains(MongoValues.CanonicalKey(v)));
            }
            foreach (var item in list)
                if (MatchEquals(values, item)) return true;
            return false;
        }

        static bool MatchOperators(List<BsonValue> values, BsonDocument ops)
        {
            foreach (var e in ops)
            {
                var arg = e.Value;
                bool ok;
                // Only $gte, $lte and $in are known here. MongoDB's $gt, $lt, $eq, $ne, $nin,
                // $exists and its other query operators throw BadValue here.
                switch (e.Name)
                {
                    case "$gte": ok = MatchCompare(values, arg, c => c >= 0); break;
                    case "$lte": ok = MatchCompare(values, arg, c => c <= 0); break;
                    case "$in": ok = MatchIn(values, arg, "$in"); break;
                    default: throw MongoCommandError.BadValue("unknown operator: " + e.Name);
                }
                if (!ok) return false;
            }
            return true;
        }

        public static Regex GetRegex(string pattern, string options)
        {
            return regexCache.GetOrAdd(options + "/" + pattern, _ =>
            {
                var ro = RegexOptions.CultureInvariant;
                foreach (char c in options ?? "")
                {
                    // Only the i and s flags are accepted here, where MongoDB also takes m, x and
                    // u. Patterns are compiled by .NET Regex rather than the PCRE engine MongoDB
                    // uses, so syntax that differs between the two behaves differently.
                    switch (c)
                    {
                        case 'i': ro |= RegexOptions.IgnoreCase; break;
                        case 's': ro |= RegexOptions.Singleline; break;
                        default: throw MongoCommandError.BadValue("invalid flag in regex options: " + c);
                    }
                }
                try { return new Regex(pattern, ro); }
                catch (ArgumentException e) { throw new MongoCommandError(51091, "Location51091", "Regular expression is invalid: " + e.Message); }
            });
        }

        static bool RegexMatches(string pattern, string options, BsonValue v)
        {
            return v.BsonType == BsonType.String && GetRegex(pattern, options).IsMatch(v.AsString);
        }

        // ---- sorting ------------------------------------------------------------------------

        public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument spec)
        {
            if (spec == null || spec.ElementCount == 0) return docs.ToList();
            var keys = new List<(string path, int dir)>();
            foreach (var e in spec)
            {
                if (!MongoValues.IsNumber(e.Value) || (e.Value.ToDouble() != 1 && e.Value.ToDouble() != -1))
                    throw new MongoCommandError(15975, "Location15975", "$sort key ordering must be 1 (for ascending) or -1 (for descending)");
                keys.Add((e.Name, e.Value.ToDouble() > 0 ? 1 : -1));
            }
            var list = docs.ToList();
            var sorted = list.Select((d, i) => (d, i)).ToList();
            // Ties are broken by input position here, so the sort is stable. MongoDB gives no such
            // guarantee for documents with equal sort keys.
            sorted.Sort((x, y) =>
            {
                foreach (var (path, dir) in keys)
                {
                    int c = MongoValues.Compare(SortKey(x.d, path), SortKey(y.d, path));
                    if (c != 0) return c * dir;
                }
                return x.i.CompareTo(y.i);
            });
            return sorted.Select(p => p.d).ToList();
        }

        static BsonValue SortKey(BsonDocument doc, string path)
        {
            var values = MongoValues.QueryValues(doc, path);
            return values.Count == 0 ? BsonNull.Value : values[0];
        }

        // ---- projection ---------------------------------------------------------------------

        sealed class ProjectionNode
        {
            public readonly Dictionary<string, ProjectionNode> Children = new Dictionary<string, ProjectionNode>(StringComparer.Ordinal);
            public readonly List<string> Order = new List<string>();
            public bool Leaf;
            public BsonValue Expression; // a computed field

            public ProjectionNode Child(string name)
            {
                if (!Children.TryGetValue(name, out var child))
                {
                    child = new ProjectionNode();
                    Children[name] = child;
                    Order.Add(name);
                }
                return child;
            }
        }

        /// <summary>
        /// An inclusion projection as find's projection or the $project stage reads it: 1/true
        /// includes a top-level field, anything else is an expression (computed field). _id stays
        /// unless excluded with _id: 0.
        /// </summary>
        public sealed class Projection
        {
            readonly ProjectionNode root = new ProjectionNode();
            readonly bool excludeId;

            /// <summary>
            /// Only inclusion is supported here: a 0 or false on any field other than _id throws
            /// 31254. MongoDB also accepts pure exclusion projections.
            /// </summary>
            public Projection(BsonDocument spec)
            {
                foreach (var e in spec)
                {
                    string path = e.Name;
                    var v = e.Value;
                    bool isFlag = v.IsBoolean || MongoValues.IsNumber(v);
                    if (isFlag && !MongoValues.Truthy(v))
                    {
                        if (path == "_id") { excludeId = true; continue; }
                        throw new MongoCommandError(31254, "Location31254", $"Cannot do exclusion on field {path} in inclusion projection");
                    }
                    // A dotted path such as "a.b" stays a single name here. As an inclusion it
                    // only matches a top-level field with that exact name, and as a computed field
                    // it is written under that name. MongoDB works on the embedded field b of a.
                    var node = root.Child(path);
                    if (isFlag) node.Leaf = true;
                    else node.Expression = v;
                }
            }

            public BsonDocument Apply(BsonDocument doc)
            {
                var result = new BsonDocument();
                if (!excludeId && !root.Children.ContainsKey("_id") && doc.TryGetValue("_id", out var id))
                    result.Add("_id", id);
                Include(doc, root, result, doc);
                if (excludeId) result.Remove("_id");
                MongoValues.IdFirst(result);
                return result;
            }

            static void Include(BsonDocument src, ProjectionNode node, BsonDocument dst, BsonDocument rootDoc)
            {
                // Included fields keep the document's order; computed fields follow in projection order.
                foreach (var e in src)
                {
                    if (!node.Children.TryGetValue(e.Name, out var child) || child.Expression != null) continue;
                    if (child.Leaf) dst[e.Name] = e.Value.DeepClone();
                }
                foreach (var name in node.Order)
                {
                    var child = node.Children[name];
                    if (child.Expression != null)
                    {
                        var value = MongoExpression.Evaluate(child.Expression, rootDoc);
                        if (value != null) dst[name] = value;
                    }
                }
            }
        }
    }
}
