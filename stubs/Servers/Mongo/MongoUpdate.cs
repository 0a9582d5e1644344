// Part of the MongoDB stand-in: update documents — the $inc and $setOnInsert operators — and the
// seed document an upsert starts from.
using MongoDB.Bson;

namespace StandIns
{
    internal static class MongoUpdate
    {
        static readonly HashSet<string> Operators = new HashSet<string>(StringComparer.Ordinal)
        {
            "$inc", "$setOnInsert",
        };

        /// <summary>Applies an operator update and returns the new document.</summary>
        public static BsonDocument Apply(BsonDocument original, BsonDocument update, bool isInsert)
        {
            var result = (BsonDocument)original.DeepClone();
            ApplyOperators(result, update, isInsert);
            MongoValues.IdFirst(result);
            return result;
        }

        static void ApplyOperators(BsonDocument doc, BsonDocument update, bool isInsert)
        {
            foreach (var op in update)
            {
                if (!Operators.Contains(op.Name))
                    throw new MongoCommandError(9, "FailedToParse",
                        $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
            }

            foreach (var op in update)
            {
                foreach (var f in op.Value.AsBsonDocument)
                {
                    string path = f.Name;
                    var arg = f.Value;
                    switch (op.Name)
                    {
                        case "$setOnInsert": if (isInsert) MongoValues.SetPath(doc, path, arg.DeepClone()); break;
                        case "$inc":
                        {
                            if (!MongoValues.IsNumber(arg))
                                throw MongoCommandError.TypeMismatch($"Cannot increment with non-numeric argument: {{{path}: {arg.ToJson()}}}");
                            var current = MongoValues.GetPath(doc, path);
                            if (current == null)
                            {
                                MongoValues.SetPath(doc, path, arg);
                                break;
                            }
                            if (!MongoValues.IsNumber(current))
                                throw MongoCommandError.TypeMismatch(
                                    $"Cannot apply $inc to a value of non-numeric type. {{_id: {doc.GetValue("_id", BsonNull.Value).ToJson()}}} has the field '{path.Split('.').Last()}' of non-numeric type {MongoValues.TypeName(current)}");
                            MongoValues.SetPath(doc, path, MongoValues.Add(current, arg));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>The document an upsert starts from: the query's equality conditions.</summary>
        public static BsonDocument UpsertSeed(BsonDocument query)
        {
            var seed = new BsonDocument();
            foreach (var e in query ?? new BsonDocument())
            {
                if (e.Name.StartsWith("$", StringComparison.Ordinal)) continue;
                if (e.Value is BsonRegularExpression) continue;
                if (MongoQuery.IsOperatorDocument(e.Value)) continue;
                MongoValues.SetPath(seed, e.Name, e.Value.DeepClone());
            }
            return seed;
        }
    }
}
