// Part of the MongoDB stand-in: aggregation pipeline stages — $match, $group, $sort, $limit and
// $project.
using MongoDB.Bson;

namespace StandIns
{
    internal static class MongoPipeline
    {
        /// <summary>Runs a pipeline over a collection's documents.</summary>
        public static List<BsonDocument> Run(IEnumerable<BsonDocument> input, BsonArray pipeline)
        {
            IEnumerable<BsonDocument> docs = input;
            foreach (var stageValue in pipeline)
            {
                if (!(stageValue is BsonDocument stage) || stage.ElementCount != 1)
                    throw new MongoCommandError(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
                var e = stage.GetElement(0);
                docs = RunStage(docs.ToList(), e.Name, e.Value);
            }
            return docs.ToList();
        }

        /// <summary>
        /// Only $match, $group, $sort, $limit and $project run here. MongoDB's other stages, such
        /// as $skip, $unwind or $lookup, fail with 40324.
        /// </summary>
        static IEnumerable<BsonDocument> RunStage(List<BsonDocument> docs, string name, BsonValue spec)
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
                case "$project":
                {
                    if (!(spec is BsonDocument ps)) throw new MongoCommandError(15969, "Location15969", "$project specification must be an object");
                    var projection = new MongoQuery.Projection(ps);
                    return docs.Select(projection.Apply).ToList();
                }
                default:
                    throw new MongoCommandError(40324, "Location40324", "Unrecognized pipeline stage name: '" + name + "'");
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
                    var value = MongoExpression.Evaluate(fields[i].arg, d);
                    g.accs[i].Add(value);
                }
            }
            var result = new List<BsonDocument>();
            // MongoDB does not guarantee the order of $group output. Here groups come out in the
            // order in which their _id first appeared in the input.
            foreach (var key in order)
            {
                var g = groups[key];
                var doc = new BsonDocument("_id", g.id);
                for (int i = 0; i < fields.Count; i++) doc[fields[i].name] = g.accs[i].Result();
                result.Add(doc);
            }
            return result;
        }
    }
}
