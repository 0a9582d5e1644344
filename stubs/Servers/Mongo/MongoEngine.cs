// Part of the MongoDB stand-in: the in-memory store (databases, collections, indexes, cursors) and
// the commands the driver sends — handshake and admin commands, CRUD, aggregate, cursors and indexes.
using System.Net;
using MongoDB.Bson;

namespace StandIns
{
    internal sealed class MongoCollectionData
    {
        public readonly string Name;
        public readonly List<BsonDocument> Documents = new List<BsonDocument>();
        public readonly Dictionary<string, BsonDocument> ById = new Dictionary<string, BsonDocument>(StringComparer.Ordinal);
        public readonly List<BsonDocument> Indexes = new List<BsonDocument>();
        public readonly Guid Uuid = Guid.NewGuid();

        public MongoCollectionData(string name)
        {
            Name = name;
            Indexes.Add(new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } });
        }
    }

    internal sealed class MongoCursor
    {
        public long Id;
        public string Namespace;
        public List<BsonDocument> Documents;
        public int Position;
    }

    internal sealed class MongoEngine
    {
        const int MaxBsonObjectSize = 16 * 1024 * 1024;
        const int MaxMessageSizeBytes = 48000000;
        const int MaxWriteBatchSize = 100000;
        const int DefaultBatchSize = 101;

        readonly object sync = new object();
        readonly Dictionary<string, Dictionary<string, MongoCollectionData>> databases = new Dictionary<string, Dictionary<string, MongoCollectionData>>(StringComparer.Ordinal);
        readonly Dictionary<long, MongoCursor> cursors = new Dictionary<long, MongoCursor>();
        readonly MongoAuth auth = new MongoAuth();

        static readonly HashSet<string> IgnoredTopLevelIndexOptions = new HashSet<string>(StringComparer.Ordinal) { "v", "key", "name", "ns", "background" };

        public BsonDocument RunCommand(string db, BsonDocument command, int connectionId, bool legacy)
        {
            if (command.ElementCount == 0) throw new MongoCommandError(59, "CommandNotFound", "no such command: ''");
            string name = command.GetElement(0).Name;
            lock (sync)
            {
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster": return Hello(command, connectionId, name == "hello");
                    case "saslStart": return auth.SaslStart(db, command, connectionId);
                    case "saslContinue": return auth.SaslContinue(command, connectionId);
                    case "logout": auth.Forget(connectionId); return Ok();
                    case "createUser": return auth.CreateUser(db, command);
                    case "dropUser": return auth.DropUser(db, command);
                    case "usersInfo": return auth.UsersInfo(db, command);
                    case "ping": return Ok();
                    case "buildInfo":
                    case "buildinfo": return BuildInfo();
                    case "endSessions":
                    case "killAllSessions":
                    case "refreshSessions": return Ok();
                    case "whatsmyuri": return Ok(new BsonDocument("you", "127.0.0.1"));
                    case "connectionStatus":
                        return Ok(new BsonDocument("authInfo", new BsonDocument { { "authenticatedUsers", new BsonArray() }, { "authenticatedUserRoles", new BsonArray() } }));
                    case "getParameter": return GetParameter(command);
                    case "setParameter": return SetParameter(command);
                    case "hostInfo":
                        return Ok(new BsonDocument { { "system", new BsonDocument { { "hostname", Dns.GetHostName() }, { "currentTime", DateTime.UtcNow } } }, { "os", new BsonDocument("type", Environment.OSVersion.Platform.ToString()) } });
                    case "insert": return Insert(db, command);
                    case "find": return Find(db, command);
                    case "getMore": return GetMore(db, command);
                    case "killCursors": return KillCursors(command);
                    case "count": return Count(db, command);
                    case "distinct": return Distinct(db, command);
                    case "aggregate": return Aggregate(db, command);
                    case "update": return Update(db, command);
                    case "delete": return Delete(db, command);
                    case "findAndModify":
                    case "findandmodify": return FindAndModify(db, command);
                    case "createIndexes": return CreateIndexes(db, command);
                    case "dropIndexes":
                    case "deleteIndexes": return DropIndexes(db, command);
                    case "listIndexes": return ListIndexes(db, command);
                    case "create": return Create(db, command);
                    case "drop": return Drop(db, command);
                    case "dropDatabase": return DropDatabase(db);
                    case "listCollections": return ListCollections(db, command);
                    case "listDatabases": return ListDatabases(command);
                    default:
                        throw new MongoCommandError(59, "CommandNotFound", "no such command: '" + name + "'");
                }
            }
        }

        static BsonDocument Ok(BsonDocument fields = null)
        {
            var reply = fields ?? new BsonDocument();
            reply["ok"] = 1.0;
            return reply;
        }

        // ---- handshake ------------------------------------------------------------------------

        /// <summary>Forgets a closed connection's authentication state.</summary>
        public void ConnectionClosed(int connectionId)
        {
            lock (sync) auth.Forget(connectionId);
        }

        BsonDocument Hello(BsonDocument command, int connectionId, bool isHello)
        {
            var reply = new BsonDocument();
            if (command.GetValue("helloOk", false).ToBoolean()) reply["helloOk"] = true;
            reply[isHello ? "isWritablePrimary" : "ismaster"] = true;
            reply["maxBsonObjectSize"] = MaxBsonObjectSize;
            reply["maxMessageSizeBytes"] = MaxMessageSizeBytes;
            reply["maxWriteBatchSize"] = MaxWriteBatchSize;
            reply["localTime"] = new BsonDateTime(DateTime.UtcNow);
            reply["logicalSessionTimeoutMinutes"] = 30;
            reply["connectionId"] = connectionId;
            reply["minWireVersion"] = 0;
            reply["maxWireVersion"] = 21;
            reply["readOnly"] = false;
            if (command.TryGetValue("saslSupportedMechs", out var who) && who.IsString && auth.SupportedMechanisms(who.AsString) is BsonArray mechanisms)
                reply["saslSupportedMechs"] = mechanisms;
            if (command.GetValue("speculativeAuthenticate", BsonNull.Value) is BsonDocument speculative && auth.Speculative(speculative, connectionId) is BsonDocument step)
                reply["speculativeAuthenticate"] = step;
            return Ok(reply);
        }

        static BsonDocument BuildInfo() => Ok(new BsonDocument
        {
            { "version", "7.0.0" },
            { "gitVersion", "in-memory-stand-in" },
            { "versionArray", new BsonArray { 7, 0, 0, 0 } },
            { "bits", 64 },
            { "debug", false },
            { "maxBsonObjectSize", MaxBsonObjectSize },
            { "storageEngines", new BsonArray { "inMemory" } },
        });

        // ---- storage helpers ----------------------------------------------------------------------

        static string CollectionName(BsonDocument command)
        {
            var v = command[0];
            if (!v.IsString || v.AsString.Length == 0)
                throw new MongoCommandError(73, "InvalidNamespace", $"collection name has invalid type {MongoValues.TypeName(v)}");
            return v.AsString;
        }

        MongoCollectionData GetCollection(string db, string name)
        {
            return databases.TryGetValue(db, out var colls) && colls.TryGetValue(name, out var c) ? c : null;
        }

        MongoCollectionData GetOrCreateCollection(string db, string name, out bool created)
        {
            created = false;
            if (!databases.TryGetValue(db, out var colls))
            {
                colls = new Dictionary<string, MongoCollectionData>(StringComparer.Ordinal);
                databases[db] = colls;
            }
            if (!colls.TryGetValue(name, out var c))
            {
                if (name.StartsWith("system.", StringComparison.Ordinal) || name.Contains('$'))
                    throw new MongoCommandError(73, "InvalidNamespace", "Invalid collection name: " + name);
                c = new MongoCollectionData(name);
                colls[name] = c;
                created = true;
            }
            return c;
        }

        static IEnumerable<BsonDocument> Matching(MongoCollectionData coll, BsonDocument filter)
        {
            if (coll == null) return Enumerable.Empty<BsonDocument>();
            // An equality on _id finds its document directly.
            if (filter != null && filter.ElementCount == 1 && filter.GetElement(0).Name == "_id" && !MongoQuery.IsOperatorDocument(filter[0]) && !(filter[0] is BsonRegularExpression))
                return coll.ById.TryGetValue(MongoValues.CanonicalKey(filter[0]), out var one) ? new[] { one } : Enumerable.Empty<BsonDocument>();
            return coll.Documents.Where(d => MongoQuery.Matches(d, filter)).ToList();
        }

        static BsonDocument OptionalDocument(BsonDocument command, string name)
        {
            if (!command.TryGetValue(name, out var v) || v.IsBsonNull) return null;
            if (!(v is BsonDocument d))
                throw MongoCommandError.TypeMismatch($"BSON field '{command.GetElement(0).Name}.{name}' is the wrong type '{MongoValues.TypeName(v)}', expected type 'object'");
            return d;
        }

        static MongoCommandError DuplicateKey(string db, MongoCollectionData coll, BsonDocument index, BsonDocument doc)
        {
            var key = index["key"].AsBsonDocument;
            var parts = key.Names.Select(n => n + ": " + (MongoValues.GetPath(doc, n) ?? BsonNull.Value).ToJson());
            return new MongoCommandError(11000, "DuplicateKey",
                $"E11000 duplicate key error collection: {db}.{coll.Name} index: {index["name"].AsString} dup key: {{ {string.Join(", ", parts)} }}");
        }

        /// <summary>Fails when a document would break the _id index or a unique index (ignoring the document it replaces).</summary>
        static void CheckUnique(string db, MongoCollectionData coll, BsonDocument doc, BsonDocument replacing)
        {
            string idKey = MongoValues.CanonicalKey(doc["_id"]);
            if (coll.ById.TryGetValue(idKey, out var existing) && !ReferenceEquals(existing, replacing))
                throw DuplicateKey(db, coll, coll.Indexes[0], doc);
            foreach (var index in coll.Indexes)
            {
                if (!index.GetValue("unique", false).ToBoolean() || index["name"] == "_id_") continue;
                var keyNames = index["key"].AsBsonDocument.Names.ToList();
                string KeyOf(BsonDocument d) => string.Join("|", keyNames.Select(n => MongoValues.CanonicalKey(MongoValues.GetPath(d, n) ?? BsonNull.Value)));
                if (index.GetValue("sparse", false).ToBoolean() && keyNames.All(n => MongoValues.GetPath(doc, n) == null)) continue;
                string k = KeyOf(doc);
                foreach (var other in coll.Documents)
                    if (!ReferenceEquals(other, replacing) && KeyOf(other) == k)
                        throw DuplicateKey(db, coll, index, doc);
            }
        }

        static void Store(MongoCollectionData coll, BsonDocument doc)
        {
            coll.Documents.Add(doc);
            coll.ById[MongoValues.CanonicalKey(doc["_id"])] = doc;
        }

        static void Replace(MongoCollectionData coll, BsonDocument old, BsonDocument updated)
        {
            int i = coll.Documents.IndexOf(old);
            coll.Documents[i] = updated;
            coll.ById.Remove(MongoValues.CanonicalKey(old["_id"]));
            coll.ById[MongoValues.CanonicalKey(updated["_id"])] = updated;
        }

        static void RemoveDocuments(MongoCollectionData coll, ICollection<BsonDocument> docs)
        {
            if (docs.Count == 0) return;
            var set = new HashSet<BsonDocument>(docs, ReferenceEqualityComparer.Instance);
            coll.Documents.RemoveAll(d => set.Contains(d));
            foreach (var d in docs) coll.ById.Remove(MongoValues.CanonicalKey(d["_id"]));
        }

        /// <summary>Gives a document (owned by the caller, not cloned) an _id in front.</summary>
        static BsonDocument WithId(BsonDocument doc)
        {
            var copy = doc;
            if (!copy.Contains("_id")) copy.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            else MongoValues.IdFirst(copy);
            if (copy["_id"] is BsonArray) throw MongoCommandError.BadValue("can't use an array for _id");
            return copy;
        }

        // ---- cursors -------------------------------------------------------------------------------

        static int? BatchSize(BsonValue v, string command)
        {
            if (v == null || v.IsBsonNull) return null;
            if (!MongoValues.IsNumber(v)) throw MongoCommandError.TypeMismatch($"BSON field '{command}.batchSize' is the wrong type '{MongoValues.TypeName(v)}', expected type 'int'");
            long n = v.ToInt64();
            if (n < 0) throw MongoCommandError.BadValue("BatchSize value must be non-negative, but received: " + n);
            return (int)Math.Min(n, int.MaxValue);
        }

        static List<BsonDocument> TakeBatch(MongoCursor cursor, int? batchSize)
        {
            var batch = new List<BsonDocument>();
            long bytes = 0;
            int limit = batchSize ?? int.MaxValue;
            while (cursor.Position < cursor.Documents.Count && batch.Count < limit)
            {
                var doc = cursor.Documents[cursor.Position];
                long size = doc.ToBson().Length;
                if (batch.Count > 0 && bytes + size > MaxBsonObjectSize) break;
                bytes += size;
                batch.Add(doc);
                cursor.Position++;
            }
            return batch;
        }

        BsonDocument CursorReply(string ns, List<BsonDocument> results, int? batchSize, bool singleBatch)
        {
            var cursor = new MongoCursor { Namespace = ns, Documents = results };
            var batch = TakeBatch(cursor, batchSize ?? DefaultBatchSize);
            long id = 0;
            if (cursor.Position < results.Count && !singleBatch)
            {
                do id = Random.Shared.NextInt64(1, long.MaxValue); while (cursors.ContainsKey(id));
                cursor.Id = id;
                cursors[id] = cursor;
            }
            return Ok(new BsonDocument("cursor", new BsonDocument
            {
                { "firstBatch", new BsonArray(batch) },
                { "id", id },
                { "ns", ns },
            }));
        }

        BsonDocument GetMore(string db, BsonDocument command)
        {
            var idValue = command[0];
            if (idValue.BsonType != BsonType.Int64)
                throw MongoCommandError.TypeMismatch($"Field 'getMore' must be of type long in: {command.ToJson()}");
            long id = idValue.AsInt64;
            if (!command.TryGetValue("collection", out var collValue) || !collValue.IsString)
                throw new MongoCommandError(40414, "Location40414", "BSON field 'getMore.collection' is missing but a required field");
            if (!cursors.TryGetValue(id, out var cursor))
                throw new MongoCommandError(43, "CursorNotFound", $"cursor id {id} not found");
            string ns = db + "." + collValue.AsString;
            if (cursor.Namespace != ns)
                throw new MongoCommandError(13, "Unauthorized", $"Requested getMore on namespace '{ns}', but cursor belongs to a different namespace {cursor.Namespace}");
            var batch = TakeBatch(cursor, BatchSize(command.GetValue("batchSize", BsonNull.Value), "getMore"));
            if (cursor.Position >= cursor.Documents.Count)
            {
                cursors.Remove(id);
                id = 0;
            }
            return Ok(new BsonDocument("cursor", new BsonDocument
            {
                { "nextBatch", new BsonArray(batch) },
                { "id", id },
                { "ns", cursor.Namespace },
            }));
        }

        BsonDocument KillCursors(BsonDocument command)
        {
            var killed = new BsonArray();
            var notFound = new BsonArray();
            if (!(command.GetValue("cursors", BsonNull.Value) is BsonArray ids))
                throw new MongoCommandError(40414, "Location40414", "BSON field 'killCursors.cursors' is missing but a required field");
            foreach (var idValue in ids)
            {
                long id = idValue.ToInt64();
                if (cursors.Remove(id)) killed.Add(id);
                else notFound.Add(id);
            }
            return Ok(new BsonDocument
            {
                { "cursorsKilled", killed },
                { "cursorsNotFound", notFound },
                { "cursorsAlive", new BsonArray() },
                { "cursorsUnknown", new BsonArray() },
            });
        }

        // ---- CRUD ------------------------------------------------------------------------------------

        BsonDocument Insert(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            if (!(command.GetValue("documents", BsonNull.Value) is BsonArray documents))
                throw new MongoCommandError(40414, "Location40414", "BSON field 'insert.documents' is missing but a required field");
            bool ordered = command.GetValue("ordered", true).ToBoolean();
            var coll = GetOrCreateCollection(db, name, out _);
            int n = 0;
            var writeErrors = new BsonArray();
            for (int i = 0; i < documents.Count; i++)
            {
                try
                {
                    if (!(documents[i] is BsonDocument d)) throw MongoCommandError.TypeMismatch("insert documents must be objects");
                    var doc = WithId(d);
                    CheckUnique(db, coll, doc, null);
                    Store(coll, doc);
                    n++;
                }
                catch (MongoCommandError e)
                {
                    writeErrors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "errmsg", e.Message } });
                    if (ordered) break;
                }
            }
            var reply = new BsonDocument("n", n);
            if (writeErrors.Count > 0) reply["writeErrors"] = writeErrors;
            return Ok(reply);
        }

        BsonDocument Find(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            var filter = OptionalDocument(command, "filter");
            var sort = OptionalDocument(command, "sort");
            var projectionSpec = OptionalDocument(command, "projection");
            long skip = command.GetValue("skip", 0).ToInt64();
            long limit = command.GetValue("limit", 0).ToInt64();
            if (skip < 0) throw MongoCommandError.BadValue("Skip value must be non-negative, but received: " + skip);
            bool singleBatch = command.GetValue("singleBatch", false).ToBoolean();
            if (limit < 0) { limit = -limit; singleBatch = true; }
            int? batchSize = BatchSize(command.GetValue("batchSize", BsonNull.Value), "find");

            var coll = GetCollection(db, name);
            IEnumerable<BsonDocument> results = Matching(coll, filter);
            if (sort != null && sort.ElementCount > 0) results = MongoQuery.Sort(results, sort);
            if (skip > 0) results = results.Skip((int)Math.Min(skip, int.MaxValue));
            if (limit > 0) results = results.Take((int)Math.Min(limit, int.MaxValue));
            var projection = projectionSpec != null && projectionSpec.ElementCount > 0 ? new MongoQuery.Projection(projectionSpec, aggregation: false) : null;
            var list = results.Select(d => projection != null ? projection.Apply(d) : (BsonDocument)d.DeepClone()).ToList();
            if (limit > 0 && batchSize != null && batchSize > limit) batchSize = (int)limit;
            return CursorReply(db + "." + name, list, batchSize, singleBatch);
        }

        BsonDocument Count(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            var query = OptionalDocument(command, "query");
            long skip = command.GetValue("skip", 0).ToInt64();
            long limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
            if (skip < 0) throw MongoCommandError.BadValue("skip value is negative in count query");
            var coll = GetCollection(db, name);
            long n = coll == null ? 0 : query == null || query.ElementCount == 0 ? coll.Documents.Count : Matching(coll, query).Count();
            n = Math.Max(0, n - skip);
            if (limit > 0) n = Math.Min(n, limit);
            return Ok(new BsonDocument("n", n <= int.MaxValue ? (BsonValue)(int)n : n));
        }

        BsonDocument Distinct(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            if (!command.TryGetValue("key", out var keyValue) || !keyValue.IsString)
                throw new MongoCommandError(40414, "Location40414", "BSON field 'distinct.key' is missing but a required field");
            var query = OptionalDocument(command, "query");
            var values = new BsonArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in Matching(GetCollection(db, name), query))
                foreach (var v in MongoValues.QueryValues(d, keyValue.AsString))
                    foreach (var item in v is BsonArray a ? a.ToList() : new List<BsonValue> { v })
                        if (seen.Add(MongoValues.CanonicalKey(item))) values.Add(item);
            var sorted = values.OrderBy(x => x, Comparer<BsonValue>.Create(MongoValues.Compare));
            return Ok(new BsonDocument("values", new BsonArray(sorted)));
        }

        BsonDocument Aggregate(string db, BsonDocument command)
        {
            var target = command[0];
            if (!(command.GetValue("pipeline", BsonNull.Value) is BsonArray pipeline))
                throw new MongoCommandError(40414, "Location40414", "BSON field 'aggregate.pipeline' is missing but a required field");
            if (!command.Contains("cursor") && !command.GetValue("explain", false).ToBoolean())
                throw new MongoCommandError(9, "FailedToParse", "The 'cursor' option is required, except for aggregate with the explain argument");
            var cursorOptions = OptionalDocument(command, "cursor") ?? new BsonDocument();
            int? batchSize = BatchSize(cursorOptions.GetValue("batchSize", BsonNull.Value), "aggregate");

            IEnumerable<BsonDocument> input;
            string ns;
            if (target.IsString)
            {
                ns = db + "." + target.AsString;
                var coll = GetCollection(db, target.AsString);
                input = coll == null ? Enumerable.Empty<BsonDocument>() : coll.Documents.ToList();
            }
            else if (MongoValues.IsNumber(target) && target.ToInt32() == 1)
            {
                ns = db + ".$cmd.aggregate";
                input = new[] { new BsonDocument() };
                if (pipeline.Count > 0 && pipeline[0] is BsonDocument first && first.ElementCount == 1 && first.GetElement(0).Name == "$documents")
                {
                    input = first[0].AsBsonArray.Select(x => x.AsBsonDocument).ToList();
                    pipeline = new BsonArray(pipeline.Skip(1));
                }
                else throw MongoCommandError.BadValue("aggregate: 1 is supported only with $documents");
            }
            else throw MongoCommandError.TypeMismatch("Invalid aggregate target " + target.ToJson());

            var results = MongoPipeline.Run(input, pipeline, other =>
            {
                var c = GetCollection(db, other);
                return c == null ? Enumerable.Empty<BsonDocument>() : c.Documents.ToList();
            });
            var list = results.Select(d => (BsonDocument)d.DeepClone()).ToList();
            return CursorReply(ns, list, batchSize, singleBatch: false);
        }

        BsonDocument Update(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            if (!(command.GetValue("updates", BsonNull.Value) is BsonArray updates))
                throw new MongoCommandError(40414, "Location40414", "BSON field 'update.updates' is missing but a required field");
            bool ordered = command.GetValue("ordered", true).ToBoolean();
            int n = 0, nModified = 0;
            var upserted = new BsonArray();
            var writeErrors = new BsonArray();
            for (int i = 0; i < updates.Count; i++)
            {
                try
                {
                    var statement = updates[i].AsBsonDocument;
                    var q = statement.GetValue("q", new BsonDocument()).AsBsonDocument;
                    var u = statement.GetValue("u", BsonNull.Value);
                    if (u.IsBsonNull) throw new MongoCommandError(40414, "Location40414", "BSON field 'update.updates.u' is missing but a required field");
                    bool multi = statement.GetValue("multi", false).ToBoolean();
                    bool upsert = statement.GetValue("upsert", false).ToBoolean();
                    if (statement.Contains("arrayFilters")) throw MongoCommandError.BadValue("arrayFilters are not supported by this server");
                    if (multi && u is BsonDocument ud && ud.ElementCount > 0 && !ud.GetElement(0).Name.StartsWith("$"))
                        throw new MongoCommandError(9, "FailedToParse", "multi update is not supported for replacement-style update");

                    var coll = GetCollection(db, name);
                    var matches = Matching(coll, q).ToList();
                    if (!multi && matches.Count > 1) matches = matches.Take(1).ToList();
                    if (matches.Count == 0)
                    {
                        if (!upsert) continue;
                        coll = GetOrCreateCollection(db, name, out _);
                        var doc = WithId(MongoUpdate.Apply(MongoUpdate.UpsertSeed(q), u, isInsert: true));
                        CheckUnique(db, coll, doc, null);
                        Store(coll, doc);
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                        n++;
                        continue;
                    }
                    foreach (var old in matches)
                    {
                        var updated = MongoUpdate.Apply(old, u, isInsert: false);
                        n++;
                        if (MongoValues.Equal(old, updated) && old.ElementCount == updated.ElementCount) continue;
                        CheckUnique(db, coll, updated, old);
                        Replace(coll, old, updated);
                        nModified++;
                    }
                }
                catch (MongoCommandError e)
                {
                    writeErrors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "errmsg", e.Message } });
                    if (ordered) break;
                }
            }
            var reply = new BsonDocument { { "n", n }, { "nModified", nModified } };
            if (upserted.Count > 0) reply["upserted"] = upserted;
            if (writeErrors.Count > 0) reply["writeErrors"] = writeErrors;
            return Ok(reply);
        }

        BsonDocument Delete(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            if (!(command.GetValue("deletes", BsonNull.Value) is BsonArray deletes))
                throw new MongoCommandError(40414, "Location40414", "BSON field 'delete.deletes' is missing but a required field");
            bool ordered = command.GetValue("ordered", true).ToBoolean();
            int n = 0;
            var writeErrors = new BsonArray();
            for (int i = 0; i < deletes.Count; i++)
            {
                try
                {
                    var statement = deletes[i].AsBsonDocument;
                    var q = statement.GetValue("q", new BsonDocument()).AsBsonDocument;
                    long limit = statement.GetValue("limit", 0).ToInt64();
                    if (limit != 0 && limit != 1) throw MongoCommandError.BadValue("The limit field in delete objects must be 0 or 1. Got " + limit);
                    var coll = GetCollection(db, name);
                    if (coll == null) continue;
                    var matches = Matching(coll, q).ToList();
                    if (limit == 1 && matches.Count > 1) matches = matches.Take(1).ToList();
                    RemoveDocuments(coll, matches);
                    n += matches.Count;
                }
                catch (MongoCommandError e)
                {
                    writeErrors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "errmsg", e.Message } });
                    if (ordered) break;
                }
            }
            var reply = new BsonDocument("n", n);
            if (writeErrors.Count > 0) reply["writeErrors"] = writeErrors;
            return Ok(reply);
        }

        BsonDocument FindAndModify(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            var query = OptionalDocument(command, "query") ?? new BsonDocument();
            var sort = OptionalDocument(command, "sort");
            var fields = OptionalDocument(command, "fields");
            bool remove = command.GetValue("remove", false).ToBoolean();
            bool returnNew = command.GetValue("new", false).ToBoolean();
            bool upsert = command.GetValue("upsert", false).ToBoolean();
            command.TryGetValue("update", out var update);
            if (remove == (update != null && !update.IsBsonNull))
                throw new MongoCommandError(9, "FailedToParse", "Either an update or remove=true must be specified");
            var projection = fields != null && fields.ElementCount > 0 ? new MongoQuery.Projection(fields, aggregation: false) : null;
            BsonValue Shape(BsonDocument d) => d == null ? BsonNull.Value : projection != null ? projection.Apply(d) : (BsonDocument)d.DeepClone();

            var coll = GetCollection(db, name);
            var matches = Matching(coll, query);
            if (sort != null) matches = MongoQuery.Sort(matches, sort);
            var target = matches.FirstOrDefault();
            var lastError = new BsonDocument("n", 0);
            BsonValue value = BsonNull.Value;
            if (remove)
            {
                if (target != null)
                {
                    RemoveDocuments(coll, new[] { target });
                    lastError["n"] = 1;
                    value = Shape(target);
                }
            }
            else if (target != null)
            {
                var updated = MongoUpdate.Apply(target, update, isInsert: false);
                bool changed = !(MongoValues.Equal(target, updated) && target.ElementCount == updated.ElementCount);
                if (changed)
                {
                    CheckUnique(db, coll, updated, target);
                    Replace(coll, target, updated);
                }
                lastError = new BsonDocument { { "n", 1 }, { "updatedExisting", true } };
                value = Shape(returnNew ? updated : target);
            }
            else if (upsert)
            {
                coll = GetOrCreateCollection(db, name, out _);
                var doc = WithId(MongoUpdate.Apply(MongoUpdate.UpsertSeed(query), update, isInsert: true));
                CheckUnique(db, coll, doc, null);
                Store(coll, doc);
                lastError = new BsonDocument { { "n", 1 }, { "updatedExisting", false }, { "upserted", doc["_id"] } };
                value = returnNew ? Shape(doc) : BsonNull.Value;
            }
            return Ok(new BsonDocument { { "lastErrorObject", lastError }, { "value", value } });
        }

        // ---- indexes ---------------------------------------------------------------------------------

        /// <summary>The name MongoDB gives an index with no name: field_direction pairs joined by "_".</summary>
        static string IndexName(BsonDocument key)
        {
            return string.Join("_", key.Select(e =>
            {
                string v = e.Value.IsString ? e.Value.AsString
                    : MongoValues.IsNumber(e.Value) && e.Value.ToDouble() == Math.Floor(e.Value.ToDouble()) ? ((long)e.Value.ToDouble()).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : e.Value.ToString();
                return e.Name + "_" + v;
            }));
        }

        static BsonDocument SignificantOptions(BsonDocument spec)
        {
            var options = new BsonDocument();
            foreach (var e in spec)
                if (!IgnoredTopLevelIndexOptions.Contains(e.Name)) options[e.Name] = e.Value;
            // unique: false and sparse: false are the defaults
            foreach (var flag in new[] { "unique", "sparse", "hidden" })
                if (options.TryGetValue(flag, out var f) && !MongoValues.Truthy(f)) options.Remove(flag);
            return options;
        }

        static bool SameOptions(BsonDocument a, BsonDocument b)
        {
            var oa = SignificantOptions(a);
            var ob = SignificantOptions(b);
            if (oa.ElementCount != ob.ElementCount) return false;
            foreach (var e in oa)
                if (!ob.TryGetValue(e.Name, out var other) || !MongoValues.Equal(e.Value, other)) return false;
            return true;
        }

        static bool SameKey(BsonDocument a, BsonDocument b)
        {
            var ka = a["key"].AsBsonDocument; var kb = b["key"].AsBsonDocument;
            if (ka.ElementCount != kb.ElementCount) return false;
            for (int i = 0; i < ka.ElementCount; i++)
            {
                var ea = ka.GetElement(i); var eb = kb.GetElement(i);
                if (ea.Name != eb.Name || !MongoValues.Equal(ea.Value, eb.Value)) return false;
            }
            return true;
        }

        static string Describe(BsonDocument spec) => spec.ToJson();

        BsonDocument CreateIndexes(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            if (!(command.GetValue("indexes", BsonNull.Value) is BsonArray specs) || specs.Count == 0)
                throw MongoCommandError.BadValue("Must specify at least one index to create");

            var existing = GetCollection(db, name);
            var current = existing?.Indexes ?? new MongoCollectionData(name).Indexes;
            int before = current.Count;
            var toAdd = new List<BsonDocument>();
            foreach (var item in specs)
            {
                if (!(item is BsonDocument raw)) throw MongoCommandError.TypeMismatch("The elements of the 'indexes' array must be objects");
                if (!(raw.GetValue("key", BsonNull.Value) is BsonDocument key) || key.ElementCount == 0)
                    throw new MongoCommandError(67, "CannotCreateIndex", "Index keys cannot be an empty field.");
                foreach (var k in key)
                {
                    bool okValue = (MongoValues.IsNumber(k.Value) && k.Value.ToDouble() != 0)
                        || (k.Value.IsString && new[] { "text", "2d", "2dsphere", "hashed", "geoHaystack", "wildcard" }.Contains(k.Value.AsString));
                    if (!okValue)
                        throw new MongoCommandError(67, "CannotCreateIndex",
                            $"Error in specification {raw.ToJson()} :: caused by :: Values in the index key pattern can only be numbers or strings, or are not valid index types: {k.Name}: {k.Value.ToJson()}");
                }
                string indexName = raw.TryGetValue("name", out var n) && n.IsString ? n.AsString : IndexName(key);
                var spec = new BsonDocument { { "v", 2 }, { "key", key }, { "name", indexName } };
                foreach (var e in raw)
                    if (e.Name != "v" && e.Name != "key" && e.Name != "name" && e.Name != "ns") spec[e.Name] = e.Value;
                if (spec.TryGetValue("expireAfterSeconds", out var ttl))
                {
                    if (!MongoValues.IsNumber(ttl) || ttl.ToDouble() < 0 || double.IsNaN(ttl.ToDouble()))
                        throw new MongoCommandError(67, "CannotCreateIndex",
                            $"Error in specification {raw.ToJson()} :: caused by :: TTL index 'expireAfterSeconds' option must be numeric and non-negative, but received: {ttl.ToJson()}");
                    if (key.ElementCount > 1)
                        throw new MongoCommandError(67, "CannotCreateIndex",
                            $"Error in specification {raw.ToJson()} :: caused by :: TTL indexes are single-field indexes, compound indexes do not support TTL");
                    if (key.GetElement(0).Name == "_id")
                        throw new MongoCommandError(67, "CannotCreateIndex", "The field 'expireAfterSeconds' is not valid for an _id index specification.");
                }

                bool duplicate = false;
                foreach (var other in current.Concat(toAdd))
                {
                    string otherName = other["name"].AsString;
                    if (otherName == indexName)
                    {
                        if (!SameKey(other, spec))
                            throw new MongoCommandError(86, "IndexKeySpecsConflict",
                                "An existing index has the same name as the requested index. When index names are not specified, they are auto generated and can cause conflicts. Please refer to our documentation. Requested index: "
                                + Describe(spec) + ", existing index: " + Describe(other));
                        if (!SameOptions(other, spec))
                            throw new MongoCommandError(85, "IndexOptionsConflict",
                                "An equivalent index already exists with the same name but different options. Requested index: " + Describe(spec) + ", existing index: " + Describe(other));
                        duplicate = true;
                        break;
                    }
                    if (SameKey(other, spec))
                    {
                        if (SameOptions(other, spec))
                            throw new MongoCommandError(85, "IndexOptionsConflict", "Index already exists with a different name: " + otherName);
                        // Two indexes on one key pattern may differ only by collation, partial filter or text options.
                        bool mayCoexist = !MongoValues.Equal(other.GetValue("collation", BsonNull.Value), spec.GetValue("collation", BsonNull.Value))
                            || !MongoValues.Equal(other.GetValue("partialFilterExpression", BsonNull.Value), spec.GetValue("partialFilterExpression", BsonNull.Value));
                        if (!mayCoexist)
                            throw new MongoCommandError(85, "IndexOptionsConflict",
                                "An equivalent index already exists with a different name and options. Requested index: " + Describe(spec) + ", existing index: " + Describe(other));
                    }
                }
                if (!duplicate) toAdd.Add(spec);
            }

            bool created = false;
            var coll = existing ?? GetOrCreateCollection(db, name, out created);
            foreach (var spec in toAdd)
            {
                if (spec.GetValue("unique", false).ToBoolean())
                {
                    var keyNames = spec["key"].AsBsonDocument.Names.ToList();
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var d in coll.Documents)
                    {
                        if (spec.GetValue("sparse", false).ToBoolean() && keyNames.All(k => MongoValues.GetPath(d, k) == null)) continue;
                        string k = string.Join("|", keyNames.Select(x => MongoValues.CanonicalKey(MongoValues.GetPath(d, x) ?? BsonNull.Value)));
                        if (!seen.Add(k)) throw DuplicateKey(db, coll, spec, d);
                    }
                }
            }
            coll.Indexes.AddRange(toAdd);
            var reply = new BsonDocument
            {
                { "numIndexesBefore", before },
                { "numIndexesAfter", coll.Indexes.Count },
                { "createdCollectionAutomatically", created },
            };
            if (toAdd.Count == 0) reply["note"] = "all indexes already exist";
            return Ok(reply);
        }

        BsonDocument DropIndexes(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            var coll = GetCollection(db, name);
            if (coll == null) throw new MongoCommandError(26, "NamespaceNotFound", $"ns not found {db}.{name}");
            if (!command.TryGetValue("index", out var which))
                throw new MongoCommandError(40414, "Location40414", "BSON field 'dropIndexes.index' is missing but a required field");
            int before = coll.Indexes.Count;
            if (which.IsString && which.AsString == "*")
            {
                coll.Indexes.RemoveAll(i => i["name"].AsString != "_id_");
                return Ok(new BsonDocument { { "nIndexesWas", before }, { "msg", "non-_id indexes dropped for collection" } });
            }
            var names = new List<string>();
            if (which.IsString) names.Add(which.AsString);
            else if (which is BsonArray list) names.AddRange(list.Select(x => x.AsString));
            else if (which is BsonDocument key)
            {
                var found = coll.Indexes.FirstOrDefault(i => SameKey(i, new BsonDocument("key", key)));
                if (found == null) throw new MongoCommandError(27, "IndexNotFound", "can't find index with key: " + key.ToJson());
                names.Add(found["name"].AsString);
            }
            else throw MongoCommandError.TypeMismatch("BSON field 'dropIndexes.index' is the wrong type");
            foreach (var indexName in names)
            {
                if (indexName == "_id_") throw new MongoCommandError(72, "InvalidOptions", "cannot drop _id index");
                if (!coll.Indexes.Any(i => i["name"].AsString == indexName))
                    throw new MongoCommandError(27, "IndexNotFound", "index not found with name [" + indexName + "]");
            }
            coll.Indexes.RemoveAll(i => names.Contains(i["name"].AsString));
            return Ok(new BsonDocument("nIndexesWas", before));
        }

        BsonDocument ListIndexes(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            var coll = GetCollection(db, name);
            if (coll == null) throw new MongoCommandError(26, "NamespaceNotFound", $"ns does not exist: {db}.{name}");
            var cursorOptions = OptionalDocument(command, "cursor") ?? new BsonDocument();
            var list = coll.Indexes.Select(i => (BsonDocument)i.DeepClone()).ToList();
            return CursorReply(db + "." + name, list, BatchSize(cursorOptions.GetValue("batchSize", BsonNull.Value), "listIndexes"), singleBatch: false);
        }

        // ---- collections and databases ------------------------------------------------------------

        BsonDocument Create(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            if (GetCollection(db, name) != null)
                throw new MongoCommandError(48, "NamespaceExists", $"Collection {db}.{name} already exists.");
            GetOrCreateCollection(db, name, out _);
            return Ok();
        }

        BsonDocument Drop(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            var coll = GetCollection(db, name);
            if (coll == null) return Ok();
            databases[db].Remove(name);
            foreach (var id in cursors.Where(c => c.Value.Namespace == db + "." + name).Select(c => c.Key).ToList()) cursors.Remove(id);
            return Ok(new BsonDocument { { "nIndexesWas", coll.Indexes.Count }, { "ns", db + "." + name } });
        }

        BsonDocument DropDatabase(string db)
        {
            databases.Remove(db);
            return Ok();
        }

        BsonDocument ListCollections(string db, BsonDocument command)
        {
            var filter = OptionalDocument(command, "filter");
            bool nameOnly = command.GetValue("nameOnly", false).ToBoolean();
            var cursorOptions = OptionalDocument(command, "cursor") ?? new BsonDocument();
            var list = new List<BsonDocument>();
            if (databases.TryGetValue(db, out var colls))
            {
                foreach (var c in colls.Values.OrderBy(c => c.Name, StringComparer.Ordinal))
                {
                    var info = new BsonDocument
                    {
                        { "name", c.Name },
                        { "type", "collection" },
                        { "options", new BsonDocument() },
                        { "info", new BsonDocument { { "readOnly", false }, { "uuid", new BsonBinaryData(c.Uuid, GuidRepresentation.Standard) } } },
                        { "idIndex", new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } },
                    };
                    if (filter != null && !MongoQuery.Matches(info, filter)) continue;
                    list.Add(nameOnly ? new BsonDocument { { "name", c.Name }, { "type", "collection" } } : info);
                }
            }
            return CursorReply(db + ".$cmd.listCollections", list, BatchSize(cursorOptions.GetValue("batchSize", BsonNull.Value), "listCollections"), singleBatch: false);
        }

        BsonDocument ListDatabases(BsonDocument command)
        {
            var filter = OptionalDocument(command, "filter");
            bool nameOnly = command.GetValue("nameOnly", false).ToBoolean();
            var list = new BsonArray();
            long total = 0;
            foreach (var db in databases.Keys.OrderBy(x => x, StringComparer.Ordinal))
            {
                long size = databases[db].Values.Sum(c => c.Documents.Sum(d => (long)d.ToBson().Length));
                total += size;
                var entry = nameOnly ? new BsonDocument("name", db)
                    : new BsonDocument { { "name", db }, { "sizeOnDisk", size }, { "empty", databases[db].Values.All(c => c.Documents.Count == 0) } };
                if (filter != null && !MongoQuery.Matches(entry, filter)) continue;
                list.Add(entry);
            }
            var reply = new BsonDocument("databases", list);
            if (!nameOnly) { reply["totalSize"] = total; reply["totalSizeMb"] = total / (1024 * 1024); }
            return Ok(reply);
        }

        // ---- server parameters (the TTL monitor's) ---------------------------------------------------

        bool ttlMonitorEnabled = true;
        int ttlMonitorSleepSecs = 60;
        DateTime lastTtlPass = DateTime.UtcNow;

        BsonDocument ParameterValues() => new BsonDocument
        {
            { "featureCompatibilityVersion", new BsonDocument("version", "7.0") },
            { "ttlMonitorEnabled", ttlMonitorEnabled },
            { "ttlMonitorSleepSecs", ttlMonitorSleepSecs },
        };

        BsonDocument GetParameter(BsonDocument command)
        {
            var all = ParameterValues();
            var arg = command[0];
            bool everything = arg.IsString && arg.AsString == "*" || arg is BsonDocument d && d.GetValue("allParameters", false).ToBoolean();
            var reply = new BsonDocument();
            foreach (var e in command.Skip(1))
            {
                if (e.Name.StartsWith("$", StringComparison.Ordinal) || e.Name == "lsid" || e.Name == "comment") continue;
                if (!all.TryGetValue(e.Name, out var v)) throw new MongoCommandError(72, "InvalidOptions", "no option found to get");
                reply[e.Name] = v;
            }
            if (everything) reply = all;
            if (reply.ElementCount == 0) throw new MongoCommandError(72, "InvalidOptions", "no option found to get");
            return Ok(reply);
        }

        BsonDocument SetParameter(BsonDocument command)
        {
            var reply = new BsonDocument();
            foreach (var e in command.Skip(1))
            {
                if (e.Name.StartsWith("$", StringComparison.Ordinal) || e.Name == "lsid" || e.Name == "comment") continue;
                switch (e.Name)
                {
                    case "ttlMonitorEnabled":
                        reply["was"] = ttlMonitorEnabled;
                        ttlMonitorEnabled = e.Value.ToBoolean();
                        break;
                    case "ttlMonitorSleepSecs":
                        if (!MongoValues.IsNumber(e.Value) || e.Value.ToInt64() < 1)
                            throw MongoCommandError.BadValue("Invalid value for parameter ttlMonitorSleepSecs: " + e.Value);
                        reply["was"] = ttlMonitorSleepSecs;
                        ttlMonitorSleepSecs = (int)Math.Min(e.Value.ToInt64(), int.MaxValue);
                        break;
                    default:
                        throw new MongoCommandError(72, "InvalidOptions", "Attempted to set unknown parameter '" + e.Name + "' by setParameter or the parameter is not supported by this server");
                }
            }
            if (reply.ElementCount == 0) throw new MongoCommandError(72, "InvalidOptions", "no option found to set, use help:true to see options ");
            return Ok(reply);
        }

        /// <summary>Called every second: runs a TTL pass when the monitor is on and its sleep has passed.</summary>
        public void TtlMonitorTick()
        {
            lock (sync)
            {
                if (!ttlMonitorEnabled || (DateTime.UtcNow - lastTtlPass).TotalSeconds < ttlMonitorSleepSecs) return;
                lastTtlPass = DateTime.UtcNow;
                RemoveExpiredDocuments();
            }
        }

        // ---- TTL -------------------------------------------------------------------------------------

        /// <summary>Removes documents whose TTL-indexed date is older than the index's expireAfterSeconds.</summary>
        public void RemoveExpiredDocuments()
        {
            lock (sync)
            {
                var now = DateTime.UtcNow;
                foreach (var colls in databases.Values)
                    foreach (var coll in colls.Values)
                        foreach (var index in coll.Indexes.ToList())
                        {
                            if (!index.TryGetValue("expireAfterSeconds", out var ttl) || !MongoValues.IsNumber(ttl)) continue;
                            var key = index["key"].AsBsonDocument;
                            if (key.ElementCount != 1) continue;
                            string field = key.GetElement(0).Name;
                            double seconds = ttl.ToDouble();
                            var expired = coll.Documents.Where(d =>
                            {
                                var v = MongoValues.GetPath(d, field);
                                IEnumerable<BsonValue> dates = v is BsonArray a ? a : v != null ? new[] { v } : Enumerable.Empty<BsonValue>();
                                var earliest = dates.Where(x => x.BsonType == BsonType.DateTime).Select(x => x.ToUniversalTime()).DefaultIfEmpty(DateTime.MaxValue).Min();
                                return earliest != DateTime.MaxValue && (now - earliest).TotalSeconds >= seconds;
                            }).ToList();
                            RemoveDocuments(coll, expired);
                        }
            }
        }
    }
}
