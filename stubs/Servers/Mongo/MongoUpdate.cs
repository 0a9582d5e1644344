// Part of the MongoDB stand-in: update documents — operators ($set, $unset, $inc, $mul, $min, $max,
// $setOnInsert, $push, $addToSet, $pull, $pullAll, $pop, $rename, $currentDate), replacement documents
// and pipeline-style updates — and the seed document an upsert starts from.
using MongoDB.Bson;

namespace StandIns
{
    internal static class MongoUpdate
    {
        static readonly HashSet<string> Operators = new HashSet<string>(StringComparer.Ordinal)
        {
            "$set", "$unset", "$inc", "$mul", "$min", "$max", "$setOnInsert", "$push", "$addToSet",
            "$pull", "$pullAll", "$pop", "$rename", "$currentDate",
        };

        /// <summary>Applies an update (operators, a replacement or a pipeline) and returns the new document.</summary>
        public static BsonDocument Apply(BsonDocument original, BsonValue update, bool isInsert)
        {
            BsonDocument result;
            if (update is BsonArray pipeline)
            {
                result = MongoPipeline.RunUpdatePipeline(original, pipeline);
            }
            else if (update is BsonDocument u && u.ElementCount > 0 && u.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
            {
                result = (BsonDocument)original.DeepClone();
                ApplyOperators(result, u, isInsert);
            }
            else if (update is BsonDocument replacement)
            {
                foreach (var e in replacement)
                    if (e.Name.StartsWith("$", StringComparison.Ordinal))
                        throw MongoCommandError.BadValue("The dollar ($) prefixed field '" + e.Name + "' in '" + e.Name + "' is not allowed in the context of an update's replacement document.");
                result = (BsonDocument)replacement.DeepClone();
                if (original.TryGetValue("_id", out var id))
                {
                    if (result.TryGetValue("_id", out var newId) && !MongoValues.Equal(id, newId))
                        throw new MongoCommandError(66, "ImmutableField",
                            "After applying the update, the (immutable) field '_id' was found to have been altered to _id: " + newId.ToJson());
                    result["_id"] = id;
                }
                MongoValues.IdFirst(result);
                return result;
            }
            else throw new MongoCommandError(9, "FailedToParse", "Update argument must be either an object or an array");

            if (original.TryGetValue("_id", out var oldId) && (!result.TryGetValue("_id", out var resultId) || !MongoValues.Equal(oldId, resultId)))
                throw new MongoCommandError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
            MongoValues.IdFirst(result);
            return result;
        }

        static void ApplyOperators(BsonDocument doc, BsonDocument update, bool isInsert)
        {
            var paths = new List<string>();
            foreach (var op in update)
            {
                if (!Operators.Contains(op.Name))
                    throw new MongoCommandError(9, "FailedToParse",
                        $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
                if (!(op.Value is BsonDocument fields))
                    throw new MongoCommandError(9, "FailedToParse",
                        $"Modifiers operate on fields but we found type {MongoValues.TypeName(op.Value)} instead. For example: {{$mod: {{<field>: ...}}}} not {{{op.Name}: {op.Value.ToJson()}}}");
                foreach (var f in fields)
                {
                    if (f.Name.Length == 0 || f.Name.Split('.').Any(p => p.Length == 0))
                        throw new MongoCommandError(56, "EmptyFieldName", "An update path '" + f.Name + "' contains an empty field name, which is not allowed.");
                    if (f.Name.Split('.').Any(p => p.StartsWith("$", StringComparison.Ordinal)))
                        throw MongoCommandError.BadValue("The positional operator and array filters are not supported by this server: " + f.Name);
                    paths.Add(f.Name);
                    if (op.Name == "$rename") paths.Add(f.Value.IsString ? f.Value.AsString : "");
                }
            }
            for (int i = 0; i < paths.Count; i++)
                for (int j = i + 1; j < paths.Count; j++)
                {
                    string a = paths[i], b = paths[j];
                    if (a == b || a.StartsWith(b + ".", StringComparison.Ordinal) || b.StartsWith(a + ".", StringComparison.Ordinal))
                        throw new MongoCommandError(40, "ConflictingUpdateOperators", $"Updating the path '{b}' would create a conflict at '{(a.Length <= b.Length ? a : b)}'");
                }

            foreach (var op in update)
            {
                foreach (var f in op.Value.AsBsonDocument)
                {
                    string path = f.Name;
                    var arg = f.Value;
                    switch (op.Name)
                    {
                        case "$set": MongoValues.SetPath(doc, path, arg.DeepClone()); break;
                        case "$setOnInsert": if (isInsert) MongoValues.SetPath(doc, path, arg.DeepClone()); break;
                        case "$unset": MongoValues.UnsetPath(doc, path); break;
                        case "$inc":
                        case "$mul":
                        {
                            if (!MongoValues.IsNumber(arg))
                                throw MongoCommandError.TypeMismatch($"Cannot {(op.Name == "$inc" ? "increment" : "multiply")} with non-numeric argument: {{{path}: {arg.ToJson()}}}");
                            var current = MongoValues.GetPath(doc, path);
                            if (current == null)
                            {
                                MongoValues.SetPath(doc, path, op.Name == "$inc" ? arg : MongoValues.Multiply(arg, new BsonInt32(0)));
                                break;
                            }
                            if (!MongoValues.IsNumber(current))
                                throw MongoCommandError.TypeMismatch(
                                    $"Cannot apply {op.Name} to a value of non-numeric type. {{_id: {doc.GetValue("_id", BsonNull.Value).ToJson()}}} has the field '{path.Split('.').Last()}' of non-numeric type {MongoValues.TypeName(current)}");
                            MongoValues.SetPath(doc, path, op.Name == "$inc" ? MongoValues.Add(current, arg) : MongoValues.Multiply(current, arg));
                            break;
                        }
                        case "$min":
                        case "$max":
                        {
                            var current = MongoValues.GetPath(doc, path);
                            int c = current == null ? 0 : MongoValues.Compare(arg, current);
                            if (current == null || (op.Name == "$min" ? c < 0 : c > 0)) MongoValues.SetPath(doc, path, arg.DeepClone());
                            break;
                        }
                        case "$currentDate":
                        {
                            bool timestamp = arg is BsonDocument t && t.GetValue("$type", "date").ToString() == "timestamp";
                            BsonValue now = timestamp
                                ? new BsonTimestamp((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 1)
                                : new BsonDateTime(DateTime.UtcNow);
                            MongoValues.SetPath(doc, path, now);
                            break;
                        }
                        case "$rename":
                        {
                            if (!arg.IsString) throw MongoCommandError.BadValue("The 'to' field for $rename must be a string: " + path + ": " + arg.ToJson());
                            var current = MongoValues.GetPath(doc, path);
                            if (current == null) break;
                            MongoValues.UnsetPath(doc, path);
                            MongoValues.SetPath(doc, arg.AsString, current);
                            break;
                        }
                        case "$push":
                        case "$addToSet":
                        {
                            var array = ArrayAt(doc, path, op.Name);
                            IEnumerable<BsonValue> items;
                            BsonDocument modifiers = null;
                            if (arg is BsonDocument each && each.Contains("$each"))
                            {
                                if (!(each["$each"] is BsonArray list))
                                    throw MongoCommandError.BadValue("The argument to $each in " + op.Name + " must be an array but it was of type: " + MongoValues.TypeName(each["$each"]));
                                items = list;
                                modifiers = each;
                            }
                            else items = new[] { arg };
                            if (op.Name == "$addToSet")
                            {
                                foreach (var item in items)
                                    if (!array.Any(x => MongoValues.Equal(x, item))) array.Add(item.DeepClone());
                                break;
                            }
                            int position = modifiers != null && modifiers.Contains("$position") ? modifiers["$position"].ToInt32() : array.Count;
                            if (position < 0) position = Math.Max(0, array.Count + position);
                            position = Math.Min(position, array.Count);
                            foreach (var item in items) array.Insert(position++, item.DeepClone());
                            if (modifiers != null && modifiers.Contains("$sort"))
                            {
                                var sortSpec = modifiers["$sort"];
                                List<BsonValue> sorted;
                                if (sortSpec is BsonDocument byFields)
                                    sorted = MongoQuery.Sort(array.Select(x => x as BsonDocument ?? new BsonDocument()), byFields).Cast<BsonValue>().ToList();
                                else
                                {
                                    int dir = sortSpec.ToInt32();
                                    sorted = array.Select((v, i) => (v, i)).OrderBy(p => p, Comparer<(BsonValue v, int i)>.Create((x, y) =>
                                    {
                                        int c = MongoValues.Compare(x.v, y.v) * dir;
                                        return c != 0 ? c : x.i.CompareTo(y.i);
                                    })).Select(p => p.v).ToList();
                                }
                                array.Clear();
                                array.AddRange(sorted);
                            }
                            if (modifiers != null && modifiers.Contains("$slice"))
                            {
                                int slice = modifiers["$slice"].ToInt32();
                                var kept = slice >= 0 ? array.Take(slice).ToList() : array.Skip(Math.Max(0, array.Count + slice)).ToList();
                                array.Clear();
                                array.AddRange(kept);
                            }
                            break;
                        }
                        case "$pop":
                        {
                            var current = MongoValues.GetPath(doc, path);
                            if (current == null) break;
                            if (!(current is BsonArray array))
                                throw MongoCommandError.TypeMismatch("Path '" + path + "' contains an element of non-array type '" + MongoValues.TypeName(current) + "'");
                            if (array.Count > 0)
                            {
                                if (arg.ToDouble() < 0) array.RemoveAt(0);
                                else array.RemoveAt(array.Count - 1);
                            }
                            break;
                        }
                        case "$pull":
                        case "$pullAll":
                        {
                            var current = MongoValues.GetPath(doc, path);
                            if (current == null) break;
                            if (!(current is BsonArray array))
                                throw MongoCommandError.BadValue("Cannot apply $pull to a non-array value");
                            Func<BsonValue, bool> remove;
                            if (op.Name == "$pullAll")
                            {
                                if (!(arg is BsonArray all)) throw MongoCommandError.BadValue("$pullAll requires an array argument but was given a " + MongoValues.TypeName(arg));
                                remove = x => all.Any(y => MongoValues.Equal(x, y));
                            }
                            else if (MongoQuery.IsOperatorDocument(arg))
                                remove = x => MongoQuery.Matches(new BsonDocument("v", x), new BsonDocument("v", arg));
                            else if (arg is BsonDocument cond)
                                remove = x => x is BsonDocument xd && MongoQuery.Matches(xd, cond);
                            else
                                remove = x => MongoValues.Equal(x, arg);
                            var kept = array.Where(x => !remove(x)).ToList();
                            array.Clear();
                            array.AddRange(kept);
                            break;
                        }
                    }
                }
            }
        }

        static BsonArray ArrayAt(BsonDocument doc, string path, string op)
        {
            var current = MongoValues.GetPath(doc, path);
            if (current == null)
            {
                var created = new BsonArray();
                MongoValues.SetPath(doc, path, created);
                return created;
            }
            if (current is BsonArray array) return array;
            throw MongoCommandError.BadValue(
                $"The field '{path}' must be an array but is of type {MongoValues.TypeName(current)} in document {{_id: {doc.GetValue("_id", BsonNull.Value).ToJson()}}}");
        }

        /// <summary>The document an upsert starts from: the query's equality conditions (also inside $and).</summary>
        public static BsonDocument UpsertSeed(BsonDocument query)
        {
            var seed = new BsonDocument();
            void Collect(BsonDocument q)
            {
                foreach (var e in q)
                {
                    if (e.Name == "$and" && e.Value is BsonArray clauses)
                    {
                        foreach (var c in clauses) if (c is BsonDocument cd) Collect(cd);
                        continue;
                    }
                    if (e.Name.StartsWith("$", StringComparison.Ordinal)) continue;
                    if (e.Value is BsonRegularExpression) continue;
                    if (MongoQuery.IsOperatorDocument(e.Value))
                    {
                        var ops = e.Value.AsBsonDocument;
                        if (ops.TryGetValue("$eq", out var eq)) MongoValues.SetPath(seed, e.Name, eq.DeepClone());
                        else if (ops.TryGetValue("$in", out var inList) && inList is BsonArray one && one.Count == 1 && !(one[0] is BsonRegularExpression))
                            MongoValues.SetPath(seed, e.Name, one[0].DeepClone());
                        continue;
                    }
                    MongoValues.SetPath(seed, e.Name, e.Value.DeepClone());
                }
            }
            Collect(query ?? new BsonDocument());
            return seed;
        }
    }
}
