// Part of the MongoDB stand-in: query filters (equality, comparison, $in/$nin, $and/$or/$nor,
// $exists, $regex, $not, $elemMatch, $size, $all, $type, $mod, $expr), projections and sorting.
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

        static IEnumerable<BsonDocument> Clauses(BsonValue value, string op)
        {
            if (!(value is BsonArray a) || a.Count == 0) throw MongoCommandError.BadValue(op + " must be a nonempty array");
            foreach (var item in a)
            {
                if (!(item is BsonDocument d)) throw MongoCommandError.BadValue(op + " argument's entries must be objects");
                yield return d;
            }
        }

        static bool MatchElement(BsonDocument doc, string name, BsonValue value)
        {
            switch (name)
            {
                case "$and": return Clauses(value, name).ToList().All(f => Matches(doc, f));
                case "$or": return Clauses(value, name).ToList().Any(f => Matches(doc, f));
                case "$nor": return !Clauses(value, name).ToList().Any(f => Matches(doc, f));
                case "$expr": return MongoValues.Truthy(MongoExpression.Evaluate(value, doc));
                case "$comment": return true;
            }
            if (name.StartsWith("$", StringComparison.Ordinal))
                throw MongoCommandError.BadValue("unknown top level operator: " + name);

            var values = MongoValues.QueryValues(doc, name);
            if (IsOperatorDocument(value)) return MatchOperators(values, value.AsBsonDocument, name);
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

        // Large plain $in lists (a delete by many _id values) are looked up by canonical key; the
        // set (or null when the list holds regexes) is built once per list.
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
                    Keys = l.All(x => !(x is BsonRegularExpression) && !IsOperatorDocument(x))
                        ? new HashSet<string>(l.Select(MongoValues.CanonicalKey), StringComparer.Ordinal) : null,
                }).Keys;
                if (set != null)
                {
                    if (values.Count == 0) return set.Contains(MongoValues.CanonicalKey(BsonNull.Value));
                    return AnyValue(values, v => set.Contains(MongoValues.CanonicalKey(v)));
                }
            }
            foreach (var item in list)
            {
                if (item is BsonRegularExpression re)
                {
                    if (AnyValue(values, v => RegexMatches(re.Pattern, re.Options, v))) return true;
                }
                else if (IsOperatorDocument(item)) throw MongoCommandError.BadValue("cannot nest $ under " + op);
                else if (MatchEquals(values, item)) return true;
            }
            return false;
        }

        static bool MatchOperators(List<BsonValue> values, BsonDocument ops, string path)
        {
            foreach (var e in ops)
            {
                var arg = e.Value;
                bool ok;
                switch (e.Name)
                {
                    case "$eq": ok = arg is BsonRegularExpression r0 ? AnyValue(values, v => v is BsonRegularExpression && MongoValues.Equal(v, r0)) : MatchEquals(values, arg); break;
                    case "$ne": ok = !MatchEquals(values, arg); break;
                    case "$gt": ok = MatchCompare(values, arg, c => c > 0); break;
                    case "$gte": ok = MatchCompare(values, arg, c => c >= 0); break;
                    case "$lt": ok = MatchCompare(values, arg, c => c < 0); break;
                    case "$lte": ok = MatchCompare(values, arg, c => c <= 0); break;
                    case "$in": ok = MatchIn(values, arg, "$in"); break;
                    case "$nin": ok = !MatchIn(values, arg, "$nin"); break;
                    case "$exists": ok = (values.Count > 0) == MongoValues.Truthy(arg); break;
                    case "$regex":
                    {
                        string pattern, options = ops.GetValue("$options", "").ToString();
                        if (arg is BsonRegularExpression re)
                        {
                            pattern = re.Pattern;
                            if (!ops.Contains("$options")) options = re.Options;
                        }
                        else if (arg.IsString) pattern = arg.AsString;
                        else throw MongoCommandError.BadValue("$regex has to be a string");
                        ok = AnyValue(values, v => RegexMatches(pattern, options, v));
                        break;
                    }
                    case "$options":
                        if (!ops.Contains("$regex")) throw MongoCommandError.BadValue("$options needs a $regex");
                        ok = true;
                        break;
                    case "$not":
                        if (arg is BsonRegularExpression nre) ok = !AnyValue(values, v => RegexMatches(nre.Pattern, nre.Options, v));
                        else if (arg is BsonDocument nd && nd.ElementCount > 0) ok = !MatchOperators(values, nd, path);
                        else throw MongoCommandError.BadValue("$not needs a regex or a document");
                        break;
                    case "$size":
                        if (!MongoValues.IsNumber(arg)) throw MongoCommandError.BadValue("$size needs a number");
                        ok = values.Any(v => v is BsonArray a && a.Count == arg.ToInt64());
                        break;
                    case "$all":
                        if (!(arg is BsonArray all)) throw MongoCommandError.BadValue("$all needs an array");
                        ok = all.Count > 0 && all.All(item => item is BsonRegularExpression re2
                            ? AnyValue(values, v => RegexMatches(re2.Pattern, re2.Options, v))
                            : MatchEquals(values, item));
                        break;
                    case "$elemMatch":
                        if (!(arg is BsonDocument em)) throw MongoCommandError.BadValue("$elemMatch needs an Object");
                        ok = values.Any(v => v is BsonArray a && a.Any(item => ElementMatches(item, em)));
                        break;
                    case "$type":
                        ok = AnyValue(values, v => TypeMatches(v, arg));
                        break;
                    case "$mod":
                        if (!(arg is BsonArray m) || m.Count != 2 || !MongoValues.IsNumber(m[0]) || !MongoValues.IsNumber(m[1]))
                            throw MongoCommandError.BadValue("malformed mod, needs to be an array of two numbers");
                        long divisor = m[0].ToInt64(), remainder = m[1].ToInt64();
                        if (divisor == 0) throw MongoCommandError.BadValue("divisor cannot be 0");
                        ok = AnyValue(values, v => MongoValues.IsNumber(v) && (long)Math.Truncate(v.ToDouble()) % divisor == remainder);
                        break;
                    case "$comment": ok = true; break;
                    default: throw MongoCommandError.BadValue("unknown operator: " + e.Name);
                }
                if (!ok) return false;
            }
            return true;
        }

        static readonly HashSet<string> LogicalOperators = new HashSet<string>(StringComparer.Ordinal) { "$and", "$or", "$nor", "$expr" };

        // $elemMatch: { $gt: 1 } tests array elements themselves; { a: 1 } or { $or: [...] } tests sub-documents.
        static bool ElementMatches(BsonValue item, BsonDocument spec)
        {
            if (IsOperatorDocument(spec) && !LogicalOperators.Contains(spec.GetElement(0).Name))
                return MatchOperators(new List<BsonValue> { item }, spec, "");
            return item is BsonDocument d && Matches(d, spec);
        }

        static bool TypeMatches(BsonValue v, BsonValue spec)
        {
            if (spec is BsonArray many) return many.Any(s => TypeMatches(v, s));
            if (spec.IsString)
            {
                string name = spec.AsString;
                if (name == "number") return MongoValues.IsNumber(v);
                return MongoValues.TypeName(v) == name;
            }
            if (MongoValues.IsNumber(spec)) return (int)v.BsonType == spec.ToInt32();
            throw MongoCommandError.BadValue("type must be represented as a number or a string");
        }

        public static Regex GetRegex(string pattern, string options)
        {
            return regexCache.GetOrAdd(options + "/" + pattern, _ =>
            {
                var ro = RegexOptions.CultureInvariant;
                foreach (char c in options ?? "")
                {
                    switch (c)
                    {
                        case 'i': ro |= RegexOptions.IgnoreCase; break;
                        case 'm': ro |= RegexOptions.Multiline; break;
                        case 's': ro |= RegexOptions.Singleline; break;
                        case 'x': ro |= RegexOptions.IgnorePatternWhitespace; break;
                        case 'u': break;
                        default: throw MongoCommandError.BadValue("invalid flag in regex options: " + c);
                    }
                }
                try { return new Regex(pattern, ro); }
                catch (ArgumentException e) { throw new MongoCommandError(51091, "Location51091", "Regular expression is invalid: " + e.Message); }
            });
        }

        static bool RegexMatches(string pattern, string options, BsonValue v)
        {
            string s = v.BsonType == BsonType.String ? v.AsString : v.BsonType == BsonType.Symbol ? v.AsBsonSymbol.Name : null;
            return s != null && GetRegex(pattern, options).IsMatch(s);
        }

        // ---- sorting ------------------------------------------------------------------------

        public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument spec)
        {
            if (spec == null || spec.ElementCount == 0) return docs.ToList();
            var keys = new List<(string path, int dir)>();
            foreach (var e in spec)
            {
                if (e.Value is BsonDocument meta && meta.Contains("$meta")) continue; // text score: no ordering here
                if (!MongoValues.IsNumber(e.Value) || (e.Value.ToDouble() != 1 && e.Value.ToDouble() != -1))
                    throw new MongoCommandError(15975, "Location15975", "$sort key ordering must be 1 (for ascending) or -1 (for descending)");
                keys.Add((e.Name, e.Value.ToDouble() > 0 ? 1 : -1));
            }
            var list = docs.ToList();
            var sorted = list.Select((d, i) => (d, i)).ToList();
            sorted.Sort((x, y) =>
            {
                foreach (var (path, dir) in keys)
                {
                    int c = MongoValues.Compare(SortKey(x.d, path, dir), SortKey(y.d, path, dir));
                    if (c != 0) return c * dir;
                }
                return x.i.CompareTo(y.i);
            });
            return sorted.Select(p => p.d).ToList();
        }

        static BsonValue SortKey(BsonDocument doc, string path, int dir)
        {
            var values = MongoValues.QueryValues(doc, path);
            if (values.Count == 0) return BsonNull.Value;
            BsonValue best = null;
            foreach (var v in values)
            {
                IEnumerable<BsonValue> candidates = v is BsonArray a && a.Count > 0 ? a : new[] { v };
                foreach (var c in candidates)
                    if (best == null || (dir > 0 ? MongoValues.Compare(c, best) < 0 : MongoValues.Compare(c, best) > 0)) best = c;
            }
            return best ?? BsonNull.Value;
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
        /// A projection as find's projection or the $project stage reads it: 1/true includes, 0/false
        /// excludes, anything else is an expression (computed field). _id stays unless excluded.
        /// </summary>
        public sealed class Projection
        {
            readonly ProjectionNode root = new ProjectionNode();
            readonly bool inclusion;
            readonly bool excludeId;
            readonly List<string> exclusions = new List<string>();
            bool excludeIdFlag;

            public Projection(BsonDocument spec, bool aggregation)
            {
                bool? mode = null;
                void Visit(BsonDocument d, string prefix)
                {
                    foreach (var e in d)
                    {
                        string path = prefix + e.Name;
                        var v = e.Value;
                        if (e.Name.StartsWith("$", StringComparison.Ordinal))
                            throw new MongoCommandError(16410, "Location16410", "FieldPath field names may not start with '$'. Consider using $getField or $setField.");
                        if (v is BsonDocument sub && !IsOperatorDocument(sub) && sub.ElementCount > 0)
                        {
                            Visit(sub, path + ".");
                            continue;
                        }
                        if (v is BsonDocument ops && IsOperatorDocument(ops) && !aggregation)
                        {
                            string op = ops.GetElement(0).Name;
                            if (op == "$slice" || op == "$elemMatch" || op == "$meta")
                                throw MongoCommandError.BadValue("projection operator " + op + " is not supported by this server");
                        }
                        bool isFlag = v.IsBoolean || MongoValues.IsNumber(v);
                        if (isFlag && !MongoValues.Truthy(v))
                        {
                            if (path == "_id") { excludeIdFlag = true; continue; }
                            if (mode == true) throw new MongoCommandError(31254, "Location31254", $"Cannot do exclusion on field {path} in inclusion projection");
                            mode = false;
                            exclusions.Add(path);
                            continue;
                        }
                        if (path != "_id")
                        {
                            if (mode == false)
                                throw new MongoCommandError(31253, "Location31253", $"Cannot do inclusion on field {path} in exclusion projection");
                            mode = true;
                        }
                        var node = root;
                        foreach (var part in path.Split('.')) node = node.Child(part);
                        if (isFlag) node.Leaf = true;
                        else node.Expression = v;
                    }
                }
                Visit(spec ?? new BsonDocument(), "");
                excludeId = excludeIdFlag;
                // Only _id named (kept or computed) keeps only _id; nothing named, or only _id: 0, excludes.
                inclusion = mode == true || (mode == null && root.Children.ContainsKey("_id"));
                if (aggregation && mode == null && root.Order.Count == 0 && exclusions.Count == 0 && !excludeIdFlag)
                    throw new MongoCommandError(51272, "Location51272", "Invalid $project :: caused by :: projection specification must have at least one field");
            }

            public BsonDocument Apply(BsonDocument doc)
            {
                if (inclusion)
                {
                    var result = new BsonDocument();
                    if (!excludeId && !root.Children.ContainsKey("_id") && doc.TryGetValue("_id", out var id))
                        result.Add("_id", id);
                    Include(doc, root, result, doc);
                    if (excludeId) result.Remove("_id");
                    MongoValues.IdFirst(result);
                    return result;
                }
                var copy = (BsonDocument)doc.DeepClone();
                foreach (var path in exclusions) Exclude(copy, path.Split('.'), 0);
                if (excludeId) copy.Remove("_id");
                return copy;
            }

            static void Include(BsonDocument src, ProjectionNode node, BsonDocument dst, BsonDocument rootDoc)
            {
                // Included fields keep the document's order; computed fields follow in projection order.
                foreach (var e in src)
                {
                    if (!node.Children.TryGetValue(e.Name, out var child) || child.Expression != null) continue;
                    if (child.Leaf) { dst[e.Name] = e.Value.DeepClone(); continue; }
                    if (e.Value is BsonDocument sub)
                    {
                        var part = new BsonDocument();
                        Include(sub, child, part, rootDoc);
                        dst[e.Name] = part;
                    }
                    else if (e.Value is BsonArray arr)
                    {
                        var mapped = new BsonArray();
                        foreach (var item in arr)
                            if (item is BsonDocument itemDoc)
                            {
                                var part = new BsonDocument();
                                Include(itemDoc, child, part, rootDoc);
                                mapped.Add(part);
                            }
                        dst[e.Name] = mapped;
                    }
                }
                foreach (var name in node.Order)
                {
                    var child = node.Children[name];
                    if (child.Expression != null)
                    {
                        var value = MongoExpression.Evaluate(child.Expression, rootDoc);
                        if (value != null) dst[name] = value;
                    }
                    else if (!child.Leaf && child.Children.Values.Any(HasExpression) && !src.Contains(name))
                    {
                        var part = new BsonDocument();
                        Include(new BsonDocument(), child, part, rootDoc);
                        dst[name] = part;
                    }
                }
            }

            static bool HasExpression(ProjectionNode n) => n.Expression != null || n.Children.Values.Any(HasExpression);

            static void Exclude(BsonValue current, string[] parts, int i)
            {
                if (current is BsonDocument d)
                {
                    if (i == parts.Length - 1) { d.Remove(parts[i]); return; }
                    if (d.TryGetValue(parts[i], out var next)) Exclude(next, parts, i + 1);
                }
                else if (current is BsonArray a)
                {
                    foreach (var item in a) Exclude(item, parts, i);
                }
            }
        }
    }
}
