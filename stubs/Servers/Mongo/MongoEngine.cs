// Part of the MongoDB stand-in: the in-memory store (databases, collections, indexes, cursors) and
// the commands the driver sends for the REST-API log — handshake, insert, find, aggregate, update,
// delete, cursors, indexes — and the TTL monitor.
using MongoDB.Bson;

namespace StandIns
{
    internal sealed class MongoCollectionData
    {
        public readonly string Name;
        public readonly List<BsonDocument> Documents = new List<BsonDocument>();
        public readonly Dictionary<string, BsonDocument> ById = new Dictionary<string, BsonDocument>(StringComparer.Ordinal);
        public readonly List<BsonDocument> Indexes = new List<BsonDocument>();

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
                    case "isMaster": return Hello(command, connectionId, name == "hello");
                    case "saslStart": return auth.SaslStart(db, command, connectionId);
                    case "saslContinue": return auth.SaslContinue(command, connectionId);
                    case "createUser": return auth.CreateUser(db, command);
                    case "ping": return Ok();
                    case "buildInfo": return BuildInfo();
                    case "endSessions": return Ok();
                    case "insert": return Insert(db, command);
                    case "find": return Find(db, command);
                    case "getMore": return GetMore(db, command);
                    case "killCursors": return KillCursors(command);
                    case "aggregate": return Aggregate(db, command);
                    case "update": return Update(db, command);
                    case "delete": return Delete(db, command);
                    case "createIndexes": return CreateIndexes(db, command);
                    case "dropIndexes": return DropIndexes(db, command);
                    case "listIndexes": return ListIndexes(db, command);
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

        /// <summary>The entry of writeErrors for the statement at index that failed.</summary>
        static BsonDocument WriteError(int index, MongoCommandError e) => new BsonDocument { { "index", index }, { "code", e.Code }, { "errmsg", e.Message } };

        /// <summary>A write command's reply: its counts, and the errors of the statements that failed.</summary>
        static BsonDocument WriteReply(BsonDocument counts, BsonArray writeErrors)
        {
            if (writeErrors.Count > 0) counts["writeErrors"] = writeErrors;
            return Ok(counts);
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
                c = new MongoCollectionData(name);
                colls[name] = c;
                created = true;
            }
            return c;
        }

        static IEnumerable<BsonDocument> Matching(MongoCollectionData coll, BsonDocument filter)
        {
            if (coll == null) return Enumerable.Empty<BsonDocument>();
            return coll.Documents.Where(d => MongoQuery.Matches(d, filter)).ToList();
        }

        static BsonDocument OptionalDocument(BsonDocument command, string name)
        {
            if (!command.TryGetValue(name, out var v) || v.IsBsonNull) return null;
            if (!(v is BsonDocument d))
                throw MongoCommandError.TypeMismatch($"BSON field '{command.GetElement(0).Name}.{name}' is the wrong type '{MongoValues.TypeName(v)}', expected type 'object'");
            return d;
        }

        /// <summary>Fails when a document would break the _id index.</summary>
        static void CheckUnique(string db, MongoCollectionData coll, BsonDocument doc)
        {
            if (coll.ById.ContainsKey(MongoValues.CanonicalKey(doc["_id"])))
                throw new MongoCommandError(11000, "DuplicateKey",
                    $"E11000 duplicate key error collection: {db}.{coll.Name} index: _id_ dup key: {{ _id: {doc["_id"].ToJson()} }}");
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
                    CheckUnique(db, coll, doc);
                    Store(coll, doc);
                    n++;
                }
                catch (MongoCommandError e)
                {
                    writeErrors.Add(WriteError(i, e));
                    if (ordered) break;
                }
            }
            return WriteReply(new BsonDocument("n", n), writeErrors);
        }

        BsonDocument Find(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            var filter = OptionalDocument(command, "filter");
            var sort = OptionalDocument(command, "sort");
            var projectionSpec = OptionalDocument(command, "projection");
            long limit = command.GetValue("limit", 0).ToInt64();
            bool singleBatch = command.GetValue("singleBatch", false).ToBoolean();
            if (limit < 0) { limit = -limit; singleBatch = true; }
            int? batchSize = BatchSize(command.GetValue("batchSize", BsonNull.Value), "find");

            var coll = GetCollection(db, name);
            IEnumerable<BsonDocument> results = Matching(coll, filter);
            if (sort != null && sort.ElementCount > 0) results = MongoQuery.Sort(results, sort);
            if (limit > 0) results = results.Take((int)Math.Min(limit, int.MaxValue));
            var projection = projectionSpec != null && projectionSpec.ElementCount > 0 ? new MongoQuery.Projection(projectionSpec) : null;
            var list = results.Select(d => projection != null ? projection.Apply(d) : (BsonDocument)d.DeepClone()).ToList();
            if (limit > 0 && batchSize != null && batchSize > limit) batchSize = (int)limit;
            return CursorReply(db + "." + name, list, batchSize, singleBatch);
        }

        BsonDocument Aggregate(string db, BsonDocument command)
        {
            string name = CollectionName(command);
            if (!(command.GetValue("pipeline", BsonNull.Value) is BsonArray pipeline))
                throw new MongoCommandError(40414, "Location40414", "BSON field 'aggregate.pipeline' is missing but a required field");
            var cursorOptions = OptionalDocument(command, "cursor") ?? new BsonDocument();
            int? batchSize = BatchSize(cursorOptions.GetValue("batchSize", BsonNull.Value), "aggregate");

            var coll = GetCollection(db, name);
            IEnumerable<BsonDocument> input = coll == null ? Enumerable.Empty<BsonDocument>() : coll.Documents.ToList();
            var results = MongoPipeline.Run(input, pipeline);
            var list = results.Select(d => (BsonDocument)d.DeepClone()).ToList();
            return CursorReply(db + "." + name, list, batchSize, singleBatch: false);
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
                    var u = statement["u"].AsBsonDocument;
                    bool multi = statement.GetValue("multi", false).ToBoolean();
                    bool upsert = statement.GetValue("upsert", false).ToBoolean();

                    var coll = GetCollection(db, name);
                    var matches = Matching(coll, q).ToList();
                    if (!multi && matches.Count > 1) matches = matches.Take(1).ToList();
                    if (matches.Count == 0)
                    {
                        if (!upsert) continue;
                        coll = GetOrCreateCollection(db, name, out _);
                        var doc = WithId(MongoUpdate.Apply(MongoUpdate.UpsertSeed(q), u, isInsert: true));
                        CheckUnique(db, coll, doc);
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
                        Replace(coll, old, updated);
                        nModified++;
                    }
                }
                catch (MongoCommandError e)
                {
                    writeErrors.Add(WriteError(i, e));
                    if (ordered) break;
                }
            }
            var reply = new BsonDocument { { "n", n }, { "nModified", nModified } };
            if (upserted.Count > 0) reply["upserted"] = upserted;
            return WriteReply(reply, writeErrors);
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
                    var coll = GetCollection(db, name);
                    if (coll == null) continue;
                    var matches = Matching(coll, q).ToList();
                    RemoveDocuments(coll, matches);
                    n += matches.Count;
                }
                catch (MongoCommandError e)
                {
                    writeErrors.Add(WriteError(i, e));
                    if (ordered) break;
                }
            }
            return WriteReply(new BsonDocument("n", n), writeErrors);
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
                string indexName = raw.TryGetValue("name", out var n) && n.IsString ? n.AsString : IndexName(key);
                var spec = new BsonDocument { { "v", 2 }, { "key", key }, { "name", indexName } };
                foreach (var e in raw)
                    if (e.Name != "v" && e.Name != "key" && e.Name != "name" && e.Name != "ns") spec[e.Name] = e.Value;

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
                        throw new MongoCommandError(85, "IndexOptionsConflict",
                            "An equivalent index already exists with a different name and options. Requested index: " + Describe(spec) + ", existing index: " + Describe(other));
                    }
                }
                if (!duplicate) toAdd.Add(spec);
            }

            bool created = false;
            var coll = existing ?? GetOrCreateCollection(db, name, out created);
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
            // The driver's DropOne sends the index by name.
            string indexName = command.GetValue("index", BsonNull.Value).ToString();
            int before = coll.Indexes.Count;
            if (!coll.Indexes.Any(i => i["name"].AsString == indexName))
                throw new MongoCommandError(27, "IndexNotFound", "index not found with name [" + indexName + "]");
            coll.Indexes.RemoveAll(i => i["name"].AsString == indexName);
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

        // ---- TTL -------------------------------------------------------------------------------------

        // MongoDB's TTL monitor removes expired documents every ttlMonitorSleepSecs (60) seconds.
        const int TtlMonitorSleepSecs = 60;
        DateTime lastTtlPass = DateTime.UtcNow;

        /// <summary>Called every second: runs a TTL pass when the monitor's sleep has passed.</summary>
        public void TtlMonitorTick()
        {
            lock (sync)
            {
                if ((DateTime.UtcNow - lastTtlPass).TotalSeconds < TtlMonitorSleepSecs) return;
                lastTtlPass = DateTime.UtcNow;
                RemoveExpiredDocuments();
            }
        }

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
                                return v != null && v.BsonType == BsonType.DateTime && (now - v.ToUniversalTime()).TotalSeconds >= seconds;
                            }).ToList();
                            RemoveDocuments(coll, expired);
                        }
            }
        }
    }
}
