// Part of the MongoDB stand-in: aggregation pipeline stages — $match, $group, $sort, $limit, $skip,
// $project, $addFields/$set, $unset, $count, $unwind, $replaceRoot/$replaceWith, $sortByCount,
// $sample, $facet and a simple $lookup.
using MongoDB.Bson;

namespace StandIns
{
    internal static class MongoPipeline
    {
        /// <summary>Runs a pipeline; lookup gives another collection's documents of the same database (for $lookup).</summary>
        public static List<BsonDocument> Run(IEnumerable<BsonDocument> input, BsonArray pipeline, Func<string, IEnumerable<BsonDocument>> lookup)
        {
            IEnumerable<BsonDocument> docs = input;
            foreach (var stageValue in pipeline)
            {
                if (!(stageValue is BsonDocument stage) || stage.ElementCount != 1)
                    throw new MongoCommandError(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
                var e = stage.GetElement(0);
                docs = RunStage(docs.ToList(), e.Name, e.Value, lookup);
            }
            return docs.ToList();
        }

        /// <summary>An update given as a pipeline: only the stages MongoDB allows there.</summary>
        public static BsonDocument RunUpdatePipeline(BsonDocument doc, BsonArray pipeline)
        {
            var allowed = new HashSet<string> { "$addFields", "$set", "$project", "$unset", "$replaceRoot", "$replaceWith" };
            foreach (var s in pipeline)
                if (!(s is BsonDocument sd) || sd.ElementCount != 1 || !allowed.Contains(sd.GetElement(0).Name))
                    throw MongoCommandError.BadValue("Invalid pipeline stage in an update: " + s.ToJson());
            var result = Run(new[] { (BsonDocument)doc.DeepClone() }, pipeline, _ => Enumerable.Empty<BsonDocument>());
            return result.Single();
        }

        static IEnumerable<BsonDocument> RunStage(List<BsonDocument> docs, string name, BsonValue spec, Func<string, IEnumerable<BsonDocument>> lookup)
        {
            switch (name)
            {
                case "$match":
                    if (!(spec is BsonDocument filter)) throw new MongoCommandError(15959, "Location15959", "the match filter must be an expression in an object");
                    return docs.Where(d => MongoQuery.Matches(d, filter)).ToList();

                case "$group": return Group(docs, spec);

                case "$sort":
                    if (!(spec is BsonDocument sort) || sort.ElementCount == 0)
                        throw new MongoCommandError(15976, "Location15976", "$sort stage must have at least one sort key");
                    return MongoQuery.Sort(docs, sort);

                case "$limit":
                {
                    if (!MongoValues.IsNumber(spec)) throw new MongoCommandError(15957, "Location15957", "the limit must be specified as a number");
                    long n = spec.ToInt64();
                    if (n <= 0) throw new MongoCommandError(15958, "Location15958", "the limit must be positive");
                    return docs.Take((int)Math.Min(n, int.MaxValue)).ToList();
                }
                case "$skip":
                {
                    if (!MongoValues.IsNumber(spec)) throw new MongoCommandError(15972, "Location15972", "Argument to $skip must be a number");
                    long n = spec.ToInt64();
                    if (n < 0) throw new MongoCommandError(15956, "Location15956", "Argument to $skip cannot be negative");
                    return docs.Skip((int)Math.Min(n, int.MaxValue)).ToList();
                }
                case "$project":
                {
                    if (!(spec is BsonDocument ps)) throw new MongoCommandError(15969, "Location15969", "$project specification must be an object");
                    var projection = new MongoQuery.Projection(ps, aggregation: true);
                    return docs.Select(projection.Apply).ToList();
                }
                case "$addFields":
                case "$set":
                {
                    if (!(spec is BsonDocument fields)) throw new MongoCommandError(40272, "Location40272", name + " specification stage must be an object");
                    return docs.Select(d =>
                    {
                        var copy = (BsonDocument)d.DeepClone();
                        AddFields(copy, fields, d, "");
                        return copy;
                    }).ToList();
                }
                case "$unset":
                {
                    var paths = spec is BsonArray a ? a.Select(x => x.AsString).ToList() : new List<string> { spec.AsString };
                    var exclusion = new BsonDocument();
                    foreach (var p in paths) exclusion[p] = 0;
                    var projection = new MongoQuery.Projection(exclusion, aggregation: true);
                    return docs.Select(projection.Apply).ToList();
                }
                case "$count":
                {
                    if (!spec.IsString || spec.AsString.Length == 0 || spec.AsString.StartsWith("$") || spec.AsString.Contains('.'))
                        throw new MongoCommandError(40156, "Location40156", "the count field must be a non-empty string");
                    return docs.Count == 0 ? new List<BsonDocument>() : new List<BsonDocument> { new BsonDocument(spec.AsString, docs.Count) };
                }
                case "$unwind": return Unwind(docs, spec);
                case "$replaceRoot":
                case "$replaceWith":
                {
                    var expr = name == "$replaceRoot" ? spec.AsBsonDocument.GetValue("newRoot", BsonNull.Value) : spec;
                    return docs.Select(d =>
                    {
                        var v = MongoExpression.Evaluate(expr, d);
                        if (!(v is BsonDocument nd))
                            throw new MongoCommandError(40228, "Location40228",
                                "'replacement document' must evaluate to an object, but resulting value was: " + (v == null ? "MISSING" : v.ToJson()) + ". Type of resulting value: '" + MongoValues.TypeName(v) + "'. Input document: " + d.ToJson());
                        return nd;
                    }).ToList();
                }
                case "$sortByCount":
                {
                    var grouped = Group(docs, new BsonDocument { { "_id", spec }, { "count", new BsonDocument("$sum", 1) } });
                    return MongoQuery.Sort(grouped, new BsonDocument("count", -1));
                }
                case "$sample":
                {
                    int size = spec.AsBsonDocument["size"].ToInt32();
                    return docs.OrderBy(_ => Random.Shared.Next()).Take(size).ToList();
                }
                case "$facet":
                {
                    var result = new BsonDocument();
                    foreach (var f in spec.AsBsonDocument)
                        result[f.Name] = new BsonArray(Run(docs, f.Value.AsBsonArray, lookup));
                    return new List<BsonDocument> { result };
                }
                case "$lookup":
                {
                    var l = spec.AsBsonDocument;
                    if (!l.Contains("localField") || !l.Contains("foreignField"))
                        throw MongoCommandError.BadValue("$lookup is supported here only with from, localField, foreignField and as");
                    var foreign = lookup(l["from"].AsString).ToList();
                    string local = l["localField"].AsString, foreignField = l["foreignField"].AsString, asField = l["as"].AsString;
                    return docs.Select(d =>
                    {
                        var copy = (BsonDocument)d.DeepClone();
                        var keys = MongoValues.QueryValues(d, local);
                        if (keys.Count == 0) keys.Add(BsonNull.Value);
                        var flat = keys.SelectMany(k => k is BsonArray ka ? ka.ToList() : new List<BsonValue> { k }).ToList();
                        var matches = foreign.Where(f => flat.Any(k => MongoQuery.Matches(f, new BsonDocument(foreignField, new BsonDocument("$eq", k)))));
                        MongoValues.SetPath(copy, asField, new BsonArray(matches.Select(m => m.DeepClone())));
                        return copy;
                    }).ToList();
                }
                case "$out":
                case "$merge":
                    throw new MongoCommandError(40324, "Location40324", "Unrecognized pipeline stage name: '" + name + "' (not supported by this server)");
                default:
                    throw new MongoCommandError(40324, "Location40324", "Unrecognized pipeline stage name: '" + name + "'");
            }
        }

        static void AddFields(BsonDocument target, BsonDocument fields, BsonDocument root, string prefix)
        {
            foreach (var f in fields)
            {
                string path = prefix + f.Name;
                if (f.Value is BsonDocument sub && sub.ElementCount > 0 && !MongoQuery.IsOperatorDocument(sub))
                {
                    if (!(MongoValues.GetPath(target, path) is BsonDocument)) MongoValues.SetPath(target, path, new BsonDocument());
                    AddFields(target, sub, root, path + ".");
                    continue;
                }
                var value = MongoExpression.Evaluate(f.Value, root);
                if (value == null) MongoValues.UnsetPath(target, path);
                else MongoValues.SetPath(target, path, value);
            }
        }

        static List<BsonDocument> Group(List<BsonDocument> docs, BsonValue specValue)
        {
            if (!(specValue is BsonDocument spec)) throw new MongoCommandError(15947, "Location15947", "a group's fields must be specified in an object");
            if (!spec.Contains("_id")) throw new MongoCommandError(15955, "Location15955", "a group specification must include an _id");
            var idExpr = spec["_id"];
            var fields = new List<(string name, string op, BsonValue arg)>();
            foreach (var e in spec)
            {
                if (e.Name == "_id") continue;
                if (e.Name.StartsWith("$", StringComparison.Ordinal))
                    throw new MongoCommandError(40236, "Location40236", "The field name '" + e.Name + "' cannot be an operator name");
                if (!(e.Value is BsonDocument acc) || acc.ElementCount != 1)
                    throw new MongoCommandError(40234, "Location40234", "The field '" + e.Name + "' must be an accumulator object");
                var a = acc.GetElement(0);
                MongoAccumulator.Create(a.Name, e.Name); // unknown accumulators fail before any grouping
                if (a.Name == "$count" && !(a.Value is BsonDocument cd && cd.ElementCount == 0))
                    throw new MongoCommandError(5424900, "Location5424900", "$count takes no arguments, i.e. $count:{}");
                fields.Add((e.Name, a.Name, a.Value));
            }

            var groups = new Dictionary<string, (BsonValue id, MongoAccumulator[] accs)>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var d in docs)
            {
                var id = MongoExpression.Evaluate(idExpr, d) ?? BsonNull.Value;
                string key = MongoValues.CanonicalKey(id);
                if (!groups.TryGetValue(key, out var g))
                {
                    g = (id, fields.Select(f => MongoAccumulator.Create(f.op, f.name)).ToArray());
                    groups[key] = g;
                    order.Add(key);
                }
                for (int i = 0; i < fields.Count; i++)
                {
                    var value = fields[i].op == "$count" ? new BsonInt32(1) : MongoExpression.Evaluate(fields[i].arg, d);
                    g.accs[i].Add(value);
                }
            }
            var result = new List<BsonDocument>();
            foreach (var key in order)
            {
                var g = groups[key];
                var doc = new BsonDocument("_id", g.id);
                for (int i = 0; i < fields.Count; i++) doc[fields[i].name] = g.accs[i].Result();
                result.Add(doc);
            }
            return result;
        }

        static List<BsonDocument> Unwind(List<BsonDocument> docs, BsonValue spec)
        {
            string path; string indexField = null; bool preserve = false;
            if (spec.IsString) path = spec.AsString;
            else
            {
                var d = spec.AsBsonDocument;
                path = d["path"].AsString;
                if (d.Contains("includeArrayIndex")) indexField = d["includeArrayIndex"].AsString;
                preserve = d.GetValue("preserveNullAndEmptyArrays", false).ToBoolean();
            }
            if (!path.StartsWith("$", StringComparison.Ordinal))
                throw new MongoCommandError(28818, "Location28818", "path option to $unwind stage should be prefixed with a '$': " + path);
            path = path.Substring(1);
            var result = new List<BsonDocument>();
            foreach (var d in docs)
            {
                var value = MongoValues.GetPath(d, path);
                if (value is BsonArray a && a.Count > 0)
                {
                    for (int i = 0; i < a.Count; i++)
                    {
                        var copy = (BsonDocument)d.DeepClone();
                        MongoValues.SetPath(copy, path, a[i]);
                        if (indexField != null) copy[indexField] = (long)i;
                        result.Add(copy);
                    }
                }
                else if (value != null && !(value is BsonArray) && !MongoValues.IsNullish(value))
                {
                    var copy = (BsonDocument)d.DeepClone();
                    if (indexField != null) copy[indexField] = BsonNull.Value;
                    result.Add(copy);
                }
                else if (preserve)
                {
                    var copy = (BsonDocument)d.DeepClone();
                    if (value is BsonArray) MongoValues.UnsetPath(copy, path);
                    if (indexField != null) copy[indexField] = BsonNull.Value;
                    result.Add(copy);
                }
            }
            return result;
        }
    }
}
