// Part of the MongoDB stand-in: aggregation expressions ("$field" paths, $size, the date parts
// $year/$month/$dayOfMonth/$hour and $dateFromParts) and the $group accumulators.
using MongoDB.Bson;

namespace StandIns
{
    internal static class MongoExpression
    {
        /// <summary>Evaluates an expression against a document; null means "missing".</summary>
        public static BsonValue Evaluate(BsonValue expr, BsonDocument root)
        {
            switch (expr)
            {
                case null: return null;
                case BsonString s when s.Value.StartsWith("$", StringComparison.Ordinal):
                    return MongoValues.ExpressionValue(root, s.Value.Substring(1));
                case BsonDocument d:
                {
                    if (d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
                    {
                        if (d.ElementCount != 1)
                            throw new MongoCommandError(15983, "Location15983",
                                "an expression specification must contain exactly one field, the name of the expression. Found " + d.ElementCount + " fields in " + d.ToJson());
                        var e = d.GetElement(0);
                        return Operator(e.Name, e.Value, root);
                    }
                    var obj = new BsonDocument();
                    foreach (var e in d)
                    {
                        var v = Evaluate(e.Value, root);
                        if (v != null) obj[e.Name] = v;
                    }
                    return obj;
                }
                default: return expr;
            }
        }

        static BsonValue Single(string op, BsonValue arg, BsonDocument root)
        {
            if (arg is BsonArray a)
            {
                if (a.Count != 1)
                    throw new MongoCommandError(16020, "Location16020", $"Expression {op} takes exactly 1 arguments. {a.Count} were passed in.");
                return Evaluate(a[0], root);
            }
            return Evaluate(arg, root);
        }

        static BsonDocument NamedArgs(string op, BsonValue arg)
        {
            if (arg is BsonDocument d) return d;
            throw new MongoCommandError(40517, "Location40517", op + " expects an object as its argument");
        }

        /// <summary>
        /// Only $year, $month, $dayOfMonth, $hour, $dateFromParts and $size are known here, and any
        /// other operator fails with code 168; MongoDB evaluates its full set of aggregation
        /// expression operators.
        /// </summary>
        static BsonValue Operator(string op, BsonValue arg, BsonDocument root)
        {
            switch (op)
            {
                // ---- dates
                case "$year": return DatePart(op, arg, root, d => d.Year);
                case "$month": return DatePart(op, arg, root, d => d.Month);
                case "$dayOfMonth": return DatePart(op, arg, root, d => d.Day);
                case "$hour": return DatePart(op, arg, root, d => d.Hour);
                case "$dateFromParts": return DateFromParts(NamedArgs(op, arg), root);

                // ---- arrays
                case "$size":
                {
                    var v = Single(op, arg, root);
                    if (!(v is BsonArray a)) throw new MongoCommandError(17124, "Location17124", "The argument to $size must be an array. Type of argument is " + MongoValues.TypeName(v));
                    return a.Count;
                }
                default:
                    throw new MongoCommandError(168, "InvalidPipelineOperator", "Unrecognized expression '" + op + "'");
            }
        }

        // ---- dates ------------------------------------------------------------------------------

        static DateTime AsDate(string op, BsonValue v)
        {
            if (v?.BsonType == BsonType.DateTime) return v.ToUniversalTime();
            throw new MongoCommandError(16006, "Location16006", $"can't convert from BSON type {MongoValues.TypeName(v)} to Date");
        }

        /// <summary>
        /// Here the argument must be a single expression that yields a BSON date. MongoDB also
        /// accepts the {date, timezone} object form and Timestamp or ObjectId values, which all
        /// fail here with 16006.
        /// </summary>
        static BsonValue DatePart(string op, BsonValue arg, BsonDocument root, Func<DateTime, int> part)
        {
            var dateV = Single(op, arg, root);
            if (MongoValues.IsNullish(dateV)) return BsonNull.Value;
            return part(AsDate(op, dateV));
        }

        /// <summary>
        /// Here a missing year defaults to 1970, and timezone or ISO week fields are ignored.
        /// MongoDB requires either year or isoWeekYear and applies the given timezone.
        /// </summary>
        static BsonValue DateFromParts(BsonDocument d, BsonDocument root)
        {
            long Part(string name, long dflt)
            {
                if (!d.Contains(name)) return dflt;
                var v = Evaluate(d[name], root);
                if (MongoValues.IsNullish(v)) throw new NullPart();
                if (!MongoValues.IsNumber(v)) throw new MongoCommandError(40515, "Location40515", $"'{name}' must evaluate to an integer, found {MongoValues.TypeName(v)}");
                return v.ToInt64();
            }
            try
            {
                long year = Part("year", 1970);
                if (year < 1 || year > 9999) throw new MongoCommandError(40523, "Location40523", "'year' must evaluate to an integer in the range 1 to 9999, found " + year);
                var local = new DateTime((int)year, 1, 1).AddMonths((int)Part("month", 1) - 1).AddDays(Part("day", 1) - 1);
                local = local.AddHours(Part("hour", 0)).AddMinutes(Part("minute", 0)).AddSeconds(Part("second", 0)).AddMilliseconds(Part("millisecond", 0));
                return new BsonDateTime(DateTime.SpecifyKind(local, DateTimeKind.Utc));
            }
            catch (NullPart) { return BsonNull.Value; }
        }

        sealed class NullPart : Exception { }
    }

    /// <summary>One running $group accumulator ($sum, $push).</summary>
    internal abstract class MongoAccumulator
    {
        public abstract void Add(BsonValue value);
        public abstract BsonValue Result();

        /// <summary>
        /// Only $sum and $push are known here. MongoDB's other group accumulators, such as $avg,
        /// $min, $max, $first and $last, fail here with 15952.
        /// </summary>
        public static MongoAccumulator Create(string op, string field)
        {
            switch (op)
            {
                case "$sum": return new Sum();
                case "$push": return new Push();
                default:
                    throw new MongoCommandError(15952, "Location15952", "unknown group operator '" + op + "'");
            }
        }

        sealed class Sum : MongoAccumulator
        {
            BsonValue total = new BsonInt32(0);
            public override void Add(BsonValue value)
            {
                if (MongoValues.IsNumber(value)) total = MongoValues.Add(total, value);
            }
            public override BsonValue Result() => total;
        }

        sealed class Push : MongoAccumulator
        {
            readonly BsonArray items = new BsonArray();
            public override void Add(BsonValue value)
            {
                if (value == null) return;
                items.Add(value);
            }
            public override BsonValue Result() => items;
        }
    }
}
