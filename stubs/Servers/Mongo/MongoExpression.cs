// Part of the MongoDB stand-in: aggregation expressions ("$field" paths, $$variables, arithmetic,
// comparison, boolean, conditional, string, date parts such as $dayOfMonth/$month/$year,
// $dateFromParts/$dateToString/$dateTrunc, arrays, type conversion) and the $group accumulators.
using System.Globalization;
using System.Text;
using MongoDB.Bson;

namespace StandIns
{
    internal static class MongoExpression
    {
        /// <summary>Evaluates an expression against a document; null means "missing".</summary>
        public static BsonValue Evaluate(BsonValue expr, BsonDocument root, Dictionary<string, BsonValue> vars = null)
        {
            switch (expr)
            {
                case null: return null;
                case BsonString s when s.Value.StartsWith("$$", StringComparison.Ordinal):
                    return Variable(s.Value.Substring(2), root, vars);
                case BsonString s when s.Value.StartsWith("$", StringComparison.Ordinal):
                {
                    BsonValue current = vars != null && vars.TryGetValue("CURRENT", out var cur) ? cur : root;
                    return MongoValues.ExpressionValue(current, s.Value.Substring(1));
                }
                case BsonArray a:
                {
                    var result = new BsonArray();
                    foreach (var item in a) result.Add(Evaluate(item, root, vars) ?? BsonNull.Value);
                    return result;
                }
                case BsonDocument d:
                {
                    if (d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
                    {
                        if (d.ElementCount != 1)
                            throw new MongoCommandError(15983, "Location15983",
                                "an expression specification must contain exactly one field, the name of the expression. Found " + d.ElementCount + " fields in " + d.ToJson());
                        var e = d.GetElement(0);
                        return Operator(e.Name, e.Value, root, vars);
                    }
                    var obj = new BsonDocument();
                    foreach (var e in d)
                    {
                        var v = Evaluate(e.Value, root, vars);
                        if (v != null) obj[e.Name] = v;
                    }
                    return obj;
                }
                default: return expr;
            }
        }

        static BsonValue Variable(string name, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            string head = name, rest = null;
            int dot = name.IndexOf('.');
            if (dot >= 0) { head = name.Substring(0, dot); rest = name.Substring(dot + 1); }
            BsonValue value;
            if (vars != null && vars.TryGetValue(head, out var bound)) value = bound;
            else switch (head)
            {
                case "ROOT": value = root; break;
                case "CURRENT": value = root; break;
                case "NOW": value = new BsonDateTime(DateTime.UtcNow); break;
                case "REMOVE": return null;
                default: throw new MongoCommandError(17276, "Location17276", "Use of undefined variable: " + head);
            }
            return rest == null || value == null ? value : MongoValues.ExpressionValue(value, rest);
        }

        static List<BsonValue> Args(BsonValue arg, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            if (arg is BsonArray a) return a.Select(x => Evaluate(x, root, vars)).ToList();
            return new List<BsonValue> { Evaluate(arg, root, vars) };
        }

        static List<BsonValue> ArgsExactly(string op, int count, BsonValue arg, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            var args = Args(arg, root, vars);
            if (args.Count != count)
                throw new MongoCommandError(16020, "Location16020", $"Expression {op} takes exactly {count} arguments. {args.Count} were passed in.");
            return args;
        }

        static BsonValue Single(string op, BsonValue arg, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            if (arg is BsonArray a)
            {
                if (a.Count != 1)
                    throw new MongoCommandError(16020, "Location16020", $"Expression {op} takes exactly 1 arguments. {a.Count} were passed in.");
                return Evaluate(a[0], root, vars);
            }
            return Evaluate(arg, root, vars);
        }

        static BsonDocument NamedArgs(string op, BsonValue arg)
        {
            if (arg is BsonDocument d) return d;
            throw new MongoCommandError(40517, "Location40517", op + " expects an object as its argument");
        }

        static int CompareAgg(BsonValue a, BsonValue b)
        {
            // A missing value sorts below null in expression comparisons.
            if (a == null || b == null)
            {
                if (a == null && b == null) return 0;
                if (a == null) return MongoValues.TypeRank(b) <= 1 ? 1 : -1;
                return MongoValues.TypeRank(a) <= 1 ? -1 : 1;
            }
            return MongoValues.Compare(a, b);
        }

        static BsonValue Operator(string op, BsonValue arg, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            switch (op)
            {
                case "$literal": return arg;

                // ---- arithmetic
                case "$add":
                {
                    BsonValue total = new BsonInt32(0);
                    long? dateMs = null;
                    foreach (var v in Args(arg, root, vars))
                    {
                        if (MongoValues.IsNullish(v)) return BsonNull.Value;
                        if (v.BsonType == BsonType.DateTime)
                        {
                            if (dateMs != null) throw new MongoCommandError(16612, "Location16612", "only one date allowed in an $add expression");
                            dateMs = v.AsBsonDateTime.MillisecondsSinceEpoch;
                        }
                        else if (MongoValues.IsNumber(v)) total = MongoValues.Add(total, v);
                        else throw TypeError("$add only supports numeric or date types, not " + MongoValues.TypeName(v));
                    }
                    if (dateMs != null) return new BsonDateTime(dateMs.Value + (long)Math.Round(total.ToDouble()));
                    return total;
                }
                case "$subtract":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    if (MongoValues.IsNullish(a[0]) || MongoValues.IsNullish(a[1])) return BsonNull.Value;
                    if (a[0].BsonType == BsonType.DateTime && a[1].BsonType == BsonType.DateTime)
                        return new BsonInt64(a[0].AsBsonDateTime.MillisecondsSinceEpoch - a[1].AsBsonDateTime.MillisecondsSinceEpoch);
                    if (a[0].BsonType == BsonType.DateTime && MongoValues.IsNumber(a[1]))
                        return new BsonDateTime(a[0].AsBsonDateTime.MillisecondsSinceEpoch - (long)Math.Round(a[1].ToDouble()));
                    if (MongoValues.IsNumber(a[0]) && MongoValues.IsNumber(a[1])) return MongoValues.Add(a[0], Negate(a[1]));
                    throw TypeError($"can't $subtract {MongoValues.TypeName(a[1])} from {MongoValues.TypeName(a[0])}");
                }
                case "$multiply":
                {
                    BsonValue product = new BsonInt32(1);
                    foreach (var v in Args(arg, root, vars))
                    {
                        if (MongoValues.IsNullish(v)) return BsonNull.Value;
                        if (!MongoValues.IsNumber(v)) throw TypeError("$multiply only supports numeric types, not " + MongoValues.TypeName(v));
                        product = MongoValues.Multiply(product, v);
                    }
                    return product;
                }
                case "$divide":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    if (MongoValues.IsNullish(a[0]) || MongoValues.IsNullish(a[1])) return BsonNull.Value;
                    if (!MongoValues.IsNumber(a[0]) || !MongoValues.IsNumber(a[1]))
                        throw TypeError($"$divide only supports numeric types, not {MongoValues.TypeName(a[0])} and {MongoValues.TypeName(a[1])}");
                    if (a[1].ToDouble() == 0) throw MongoCommandError.BadValue("can't $divide by zero");
                    if (a[0].BsonType == BsonType.Decimal128 || a[1].BsonType == BsonType.Decimal128)
                        return new BsonDecimal128(MongoValues.ToDecimal(a[0]) / MongoValues.ToDecimal(a[1]));
                    return new BsonDouble(a[0].ToDouble() / a[1].ToDouble());
                }
                case "$mod":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    if (MongoValues.IsNullish(a[0]) || MongoValues.IsNullish(a[1])) return BsonNull.Value;
                    if (!MongoValues.IsNumber(a[0]) || !MongoValues.IsNumber(a[1])) throw TypeError("$mod only supports numeric types");
                    if (a[1].ToDouble() == 0) throw MongoCommandError.BadValue("can't $mod by zero");
                    if (MongoValues.IsIntegral(a[0]) && MongoValues.IsIntegral(a[1]))
                    {
                        long r = a[0].ToInt64() % a[1].ToInt64();
                        return a[0].BsonType == BsonType.Int32 && a[1].BsonType == BsonType.Int32 ? new BsonInt32((int)r) : new BsonInt64(r);
                    }
                    return new BsonDouble(a[0].ToDouble() % a[1].ToDouble());
                }
                case "$abs": return Unary(op, arg, root, vars, v => v.BsonType switch
                {
                    BsonType.Int32 => v.AsInt32 == int.MinValue ? new BsonInt64(-(long)v.AsInt32) : new BsonInt32(Math.Abs(v.AsInt32)),
                    BsonType.Int64 => new BsonInt64(Math.Abs(v.AsInt64)),
                    BsonType.Decimal128 => new BsonDecimal128(Math.Abs(MongoValues.ToDecimal(v))),
                    _ => new BsonDouble(Math.Abs(v.AsDouble)),
                });
                case "$ceil": return Unary(op, arg, root, vars, v => MongoValues.IsIntegral(v) ? v : new BsonDouble(Math.Ceiling(v.ToDouble())));
                case "$floor": return Unary(op, arg, root, vars, v => MongoValues.IsIntegral(v) ? v : new BsonDouble(Math.Floor(v.ToDouble())));
                case "$sqrt": return Unary(op, arg, root, vars, v => new BsonDouble(Math.Sqrt(v.ToDouble())));
                case "$exp": return Unary(op, arg, root, vars, v => new BsonDouble(Math.Exp(v.ToDouble())));
                case "$ln": return Unary(op, arg, root, vars, v => new BsonDouble(Math.Log(v.ToDouble())));
                case "$log10": return Unary(op, arg, root, vars, v => new BsonDouble(Math.Log10(v.ToDouble())));
                case "$pow":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    if (MongoValues.IsNullish(a[0]) || MongoValues.IsNullish(a[1])) return BsonNull.Value;
                    double r = Math.Pow(a[0].ToDouble(), a[1].ToDouble());
                    if (MongoValues.IsIntegral(a[0]) && MongoValues.IsIntegral(a[1]) && a[1].ToInt64() >= 0 && Math.Abs(r) < 9e15)
                        return a[0].BsonType == BsonType.Int32 && a[1].BsonType == BsonType.Int32 && r >= int.MinValue && r <= int.MaxValue
                            ? new BsonInt32((int)r) : new BsonInt64((long)r);
                    return new BsonDouble(r);
                }
                case "$round":
                case "$trunc":
                {
                    var a = Args(arg, root, vars);
                    var v = a[0];
                    if (MongoValues.IsNullish(v)) return BsonNull.Value;
                    if (!MongoValues.IsNumber(v)) throw TypeError(op + " only supports numeric types, not " + MongoValues.TypeName(v));
                    int place = a.Count > 1 && a[1] != null ? a[1].ToInt32() : 0;
                    if (MongoValues.IsIntegral(v) && place >= 0) return v;
                    if (v.BsonType == BsonType.Decimal128)
                    {
                        decimal d = MongoValues.ToDecimal(v);
                        return new BsonDecimal128(op == "$round" ? Math.Round(d, Math.Max(place, 0), MidpointRounding.ToEven)
                            : Math.Truncate(d * (decimal)Math.Pow(10, place)) / (decimal)Math.Pow(10, place));
                    }
                    double x = v.ToDouble(), scale = Math.Pow(10, place);
                    double r = op == "$round" ? Math.Round(x * scale, MidpointRounding.ToEven) / scale : Math.Truncate(x * scale) / scale;
                    return MongoValues.IsIntegral(v) ? new BsonInt64((long)r) : new BsonDouble(r);
                }

                // ---- comparison
                case "$eq": { var a = ArgsExactly(op, 2, arg, root, vars); return CompareAgg(a[0], a[1]) == 0; }
                case "$ne": { var a = ArgsExactly(op, 2, arg, root, vars); return CompareAgg(a[0], a[1]) != 0; }
                case "$gt": { var a = ArgsExactly(op, 2, arg, root, vars); return CompareAgg(a[0], a[1]) > 0; }
                case "$gte": { var a = ArgsExactly(op, 2, arg, root, vars); return CompareAgg(a[0], a[1]) >= 0; }
                case "$lt": { var a = ArgsExactly(op, 2, arg, root, vars); return CompareAgg(a[0], a[1]) < 0; }
                case "$lte": { var a = ArgsExactly(op, 2, arg, root, vars); return CompareAgg(a[0], a[1]) <= 0; }
                case "$cmp": { var a = ArgsExactly(op, 2, arg, root, vars); return Math.Sign(CompareAgg(a[0], a[1])); }

                // ---- boolean
                case "$and":
                    foreach (var item in arg is BsonArray aa ? aa : new BsonArray { arg })
                        if (!MongoValues.Truthy(Evaluate(item, root, vars))) return false;
                    return true;
                case "$or":
                    foreach (var item in arg is BsonArray oa ? oa : new BsonArray { arg })
                        if (MongoValues.Truthy(Evaluate(item, root, vars))) return true;
                    return false;
                case "$not": return !MongoValues.Truthy(Single(op, arg, root, vars));

                // ---- conditional
                case "$cond":
                {
                    BsonValue ifE, thenE, elseE;
                    if (arg is BsonArray ca)
                    {
                        if (ca.Count != 3) throw new MongoCommandError(16020, "Location16020", "Expression $cond takes exactly 3 arguments. " + ca.Count + " were passed in.");
                        ifE = ca[0]; thenE = ca[1]; elseE = ca[2];
                    }
                    else
                    {
                        var d = NamedArgs(op, arg);
                        if (!d.Contains("if") || !d.Contains("then") || !d.Contains("else"))
                            throw new MongoCommandError(17080, "Location17080", "Missing 'if' parameter to $cond");
                        ifE = d["if"]; thenE = d["then"]; elseE = d["else"];
                    }
                    return MongoValues.Truthy(Evaluate(ifE, root, vars)) ? Evaluate(thenE, root, vars) : Evaluate(elseE, root, vars);
                }
                case "$ifNull":
                {
                    if (!(arg is BsonArray ia) || ia.Count < 2)
                        throw new MongoCommandError(1257300, "Location1257300", "$ifNull needs at least two arguments");
                    for (int i = 0; i < ia.Count - 1; i++)
                    {
                        var v = Evaluate(ia[i], root, vars);
                        if (!MongoValues.IsNullish(v)) return v;
                    }
                    return Evaluate(ia[ia.Count - 1], root, vars);
                }
                case "$switch":
                {
                    var d = NamedArgs(op, arg);
                    foreach (var b in d.GetValue("branches", new BsonArray()).AsBsonArray)
                        if (MongoValues.Truthy(Evaluate(b["case"], root, vars))) return Evaluate(b["then"], root, vars);
                    if (d.Contains("default")) return Evaluate(d["default"], root, vars);
                    throw new MongoCommandError(40066, "Location40066", "$switch could not find a matching branch for an input, and no default was specified.");
                }

                // ---- strings
                case "$concat":
                {
                    var sb = new StringBuilder();
                    foreach (var v in Args(arg, root, vars))
                    {
                        if (MongoValues.IsNullish(v)) return BsonNull.Value;
                        if (!v.IsString) throw new MongoCommandError(16702, "Location16702", "$concat only supports strings, not " + MongoValues.TypeName(v));
                        sb.Append(v.AsString);
                    }
                    return sb.ToString();
                }
                case "$toLower": return AsText(op, Single(op, arg, root, vars)).ToLowerInvariant();
                case "$toUpper": return AsText(op, Single(op, arg, root, vars)).ToUpperInvariant();
                case "$substr":
                case "$substrBytes":
                case "$substrCP":
                {
                    var a = ArgsExactly(op, 3, arg, root, vars);
                    string s = AsText(op, a[0]);
                    int start = (int)Math.Max(0, a[1].ToInt64()), length = (int)a[2].ToInt64();
                    if (start >= s.Length) return "";
                    if (length < 0 || start + length > s.Length) length = s.Length - start;
                    return s.Substring(start, length);
                }
                case "$strLenCP":
                case "$strLenBytes":
                {
                    var v = Single(op, arg, root, vars);
                    if (v == null || !v.IsString) throw new MongoCommandError(34471, "Location34471", op + " requires a string argument, found: " + MongoValues.TypeName(v));
                    return op == "$strLenBytes" ? Encoding.UTF8.GetByteCount(v.AsString) : v.AsString.Length;
                }
                case "$indexOfCP":
                case "$indexOfBytes":
                {
                    var a = Args(arg, root, vars);
                    if (MongoValues.IsNullish(a[0])) return BsonNull.Value;
                    if (!a[0].IsString || a.Count < 2 || a[1] == null || !a[1].IsString)
                        throw new MongoCommandError(40091, "Location40091", op + " requires a string as the first and second arguments");
                    string s = a[0].AsString;
                    int start = a.Count > 2 ? a[2].ToInt32() : 0;
                    int end = a.Count > 3 ? Math.Min(a[3].ToInt32(), s.Length) : s.Length;
                    if (start > end || start > s.Length) return -1;
                    int found = s.IndexOf(a[1].AsString, start, end - start, StringComparison.Ordinal);
                    return found;
                }
                case "$split":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    if (MongoValues.IsNullish(a[0])) return BsonNull.Value;
                    return new BsonArray(a[0].AsString.Split(a[1].AsString).Select(x => (BsonValue)x));
                }
                case "$trim":
                case "$ltrim":
                case "$rtrim":
                {
                    var d = NamedArgs(op, arg);
                    var input = Evaluate(d.GetValue("input", BsonNull.Value), root, vars);
                    if (MongoValues.IsNullish(input)) return BsonNull.Value;
                    var charsV = d.Contains("chars") ? Evaluate(d["chars"], root, vars) : null;
                    char[] chars = charsV != null && charsV.IsString ? charsV.AsString.ToCharArray() : null;
                    string s = input.AsString;
                    return op == "$trim" ? (chars == null ? s.Trim() : s.Trim(chars))
                        : op == "$ltrim" ? (chars == null ? s.TrimStart() : s.TrimStart(chars))
                        : (chars == null ? s.TrimEnd() : s.TrimEnd(chars));
                }
                case "$strcasecmp":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    return Math.Sign(string.CompareOrdinal(AsText(op, a[0]).ToUpperInvariant(), AsText(op, a[1]).ToUpperInvariant()));
                }
                case "$regexMatch":
                {
                    var d = NamedArgs(op, arg);
                    var input = Evaluate(d.GetValue("input", BsonNull.Value), root, vars);
                    var regex = Evaluate(d.GetValue("regex", BsonNull.Value), root, vars);
                    var optV = d.Contains("options") ? Evaluate(d["options"], root, vars) : null;
                    if (MongoValues.IsNullish(input)) return false;
                    string pattern, options = optV != null && optV.IsString ? optV.AsString : "";
                    if (regex is BsonRegularExpression re) { pattern = re.Pattern; if (options.Length == 0) options = re.Options; }
                    else pattern = regex.AsString;
                    return MongoQuery.GetRegex(pattern, options).IsMatch(input.AsString);
                }
                case "$replaceOne":
                case "$replaceAll":
                {
                    var d = NamedArgs(op, arg);
                    var input = Evaluate(d["input"], root, vars);
                    var find = Evaluate(d["find"], root, vars);
                    var repl = Evaluate(d["replacement"], root, vars);
                    if (MongoValues.IsNullish(input) || MongoValues.IsNullish(find) || MongoValues.IsNullish(repl)) return BsonNull.Value;
                    string s = input.AsString, f = find.AsString;
                    if (op == "$replaceAll") return f.Length == 0 ? s : s.Replace(f, repl.AsString, StringComparison.Ordinal);
                    int at = s.IndexOf(f, StringComparison.Ordinal);
                    return at < 0 ? s : s.Substring(0, at) + repl.AsString + s.Substring(at + f.Length);
                }

                // ---- dates
                case "$year": return DatePart(op, arg, root, vars, d => d.Year);
                case "$month": return DatePart(op, arg, root, vars, d => d.Month);
                case "$dayOfMonth": return DatePart(op, arg, root, vars, d => d.Day);
                case "$hour": return DatePart(op, arg, root, vars, d => d.Hour);
                case "$minute": return DatePart(op, arg, root, vars, d => d.Minute);
                case "$second": return DatePart(op, arg, root, vars, d => d.Second);
                case "$millisecond": return DatePart(op, arg, root, vars, d => d.Millisecond);
                case "$dayOfWeek": return DatePart(op, arg, root, vars, d => (int)d.DayOfWeek + 1);
                case "$dayOfYear": return DatePart(op, arg, root, vars, d => d.DayOfYear);
                case "$week": return DatePart(op, arg, root, vars, d =>
                {
                    // Weeks start on Sunday; days before the year's first Sunday are week 0.
                    int firstSunday = 1 + (7 - (int)new DateTime(d.Year, 1, 1).DayOfWeek) % 7;
                    return d.DayOfYear < firstSunday ? 0 : (d.DayOfYear - firstSunday) / 7 + 1;
                });
                case "$isoWeek": return DatePart(op, arg, root, vars, d => ISOWeek.GetWeekOfYear(d));
                case "$isoWeekYear": return DatePart(op, arg, root, vars, d => ISOWeek.GetYear(d));
                case "$isoDayOfWeek": return DatePart(op, arg, root, vars, d => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek);
                case "$dateFromParts": return DateFromParts(NamedArgs(op, arg), root, vars);
                case "$dateToString": return DateToString(NamedArgs(op, arg), root, vars);
                case "$dateTrunc": return DateTrunc(NamedArgs(op, arg), root, vars);
                case "$dateAdd":
                case "$dateSubtract":
                {
                    var d = NamedArgs(op, arg);
                    var start = Evaluate(d["startDate"], root, vars);
                    var unit = Evaluate(d["unit"], root, vars);
                    var amount = Evaluate(d["amount"], root, vars);
                    if (MongoValues.IsNullish(start) || MongoValues.IsNullish(unit) || MongoValues.IsNullish(amount)) return BsonNull.Value;
                    long n = amount.ToInt64() * (op == "$dateSubtract" ? -1 : 1);
                    var tz = Zone(d.Contains("timezone") ? Evaluate(d["timezone"], root, vars) : null);
                    var local = ToLocal(AsDate(op, start), tz);
                    local = unit.AsString switch
                    {
                        "year" => local.AddYears((int)n),
                        "quarter" => local.AddMonths((int)n * 3),
                        "month" => local.AddMonths((int)n),
                        "week" => local.AddDays(n * 7),
                        "day" => local.AddDays(n),
                        "hour" => local.AddHours(n),
                        "minute" => local.AddMinutes(n),
                        "second" => local.AddSeconds(n),
                        "millisecond" => local.AddMilliseconds(n),
                        _ => throw MongoCommandError.BadValue("unknown time unit value: " + unit.AsString),
                    };
                    return new BsonDateTime(FromLocal(local, tz));
                }

                // ---- arrays
                case "$size":
                {
                    var v = Single(op, arg, root, vars);
                    if (!(v is BsonArray a)) throw new MongoCommandError(17124, "Location17124", "The argument to $size must be an array. Type of argument is " + MongoValues.TypeName(v));
                    return a.Count;
                }
                case "$arrayElemAt":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    if (MongoValues.IsNullish(a[0]) || MongoValues.IsNullish(a[1])) return BsonNull.Value;
                    if (!(a[0] is BsonArray arr)) throw new MongoCommandError(28689, "Location28689", "$arrayElemAt's first argument must be an array, but is " + MongoValues.TypeName(a[0]));
                    long i = a[1].ToInt64();
                    if (i < 0) i += arr.Count;
                    return i >= 0 && i < arr.Count ? arr[(int)i] : null;
                }
                case "$first":
                case "$last":
                {
                    var v = Single(op, arg, root, vars);
                    if (MongoValues.IsNullish(v)) return BsonNull.Value;
                    if (!(v is BsonArray a)) throw new MongoCommandError(28689, "Location28689", op + "'s argument must be an array, but is " + MongoValues.TypeName(v));
                    return a.Count == 0 ? null : op == "$first" ? a[0] : a[a.Count - 1];
                }
                case "$in":
                {
                    var a = ArgsExactly(op, 2, arg, root, vars);
                    if (!(a[1] is BsonArray arr)) throw new MongoCommandError(40081, "Location40081", "$in requires an array as a second argument, found: " + MongoValues.TypeName(a[1]));
                    return arr.Any(x => CompareAgg(x, a[0]) == 0);
                }
                case "$indexOfArray":
                {
                    var a = Args(arg, root, vars);
                    if (MongoValues.IsNullish(a[0])) return BsonNull.Value;
                    var arr = a[0].AsBsonArray;
                    for (int i = 0; i < arr.Count; i++) if (CompareAgg(arr[i], a[1]) == 0) return i;
                    return -1;
                }
                case "$concatArrays":
                {
                    var result = new BsonArray();
                    foreach (var v in Args(arg, root, vars))
                    {
                        if (MongoValues.IsNullish(v)) return BsonNull.Value;
                        if (!(v is BsonArray a)) throw new MongoCommandError(28664, "Location28664", "$concatArrays only supports arrays, not " + MongoValues.TypeName(v));
                        result.AddRange(a);
                    }
                    return result;
                }
                case "$isArray": return Single(op, arg, root, vars) is BsonArray;
                case "$reverseArray":
                {
                    var v = Single(op, arg, root, vars);
                    if (MongoValues.IsNullish(v)) return BsonNull.Value;
                    return new BsonArray(v.AsBsonArray.Reverse());
                }
                case "$slice":
                {
                    var a = Args(arg, root, vars);
                    if (MongoValues.IsNullish(a[0])) return BsonNull.Value;
                    var arr = a[0].AsBsonArray;
                    int start, count;
                    if (a.Count == 2)
                    {
                        int n = a[1].ToInt32();
                        if (n >= 0) { start = 0; count = n; } else { start = Math.Max(0, arr.Count + n); count = -n; }
                    }
                    else
                    {
                        start = a[1].ToInt32();
                        if (start < 0) start = Math.Max(0, arr.Count + start);
                        count = a[2].ToInt32();
                    }
                    return new BsonArray(arr.Skip(start).Take(count));
                }
                case "$range":
                {
                    var a = Args(arg, root, vars);
                    long from = a[0].ToInt64(), to = a[1].ToInt64(), step = a.Count > 2 ? a[2].ToInt64() : 1;
                    if (step == 0) throw MongoCommandError.BadValue("$range requires a non-zero step value");
                    var result = new BsonArray();
                    for (long i = from; step > 0 ? i < to : i > to; i += step) result.Add((int)i);
                    return result;
                }
                case "$filter":
                {
                    var d = NamedArgs(op, arg);
                    var input = Evaluate(d["input"], root, vars);
                    if (MongoValues.IsNullish(input)) return BsonNull.Value;
                    string name = d.GetValue("as", "this").AsString;
                    long limit = d.Contains("limit") ? Evaluate(d["limit"], root, vars).ToInt64() : long.MaxValue;
                    var result = new BsonArray();
                    foreach (var item in input.AsBsonArray)
                    {
                        if (result.Count >= limit) break;
                        var scope = With(vars, name, item);
                        if (MongoValues.Truthy(Evaluate(d["cond"], root, scope))) result.Add(item);
                    }
                    return result;
                }
                case "$map":
                {
                    var d = NamedArgs(op, arg);
                    var input = Evaluate(d["input"], root, vars);
                    if (MongoValues.IsNullish(input)) return BsonNull.Value;
                    string name = d.GetValue("as", "this").AsString;
                    var result = new BsonArray();
                    foreach (var item in input.AsBsonArray)
                        result.Add(Evaluate(d["in"], root, With(vars, name, item)) ?? BsonNull.Value);
                    return result;
                }
                case "$reduce":
                {
                    var d = NamedArgs(op, arg);
                    var input = Evaluate(d["input"], root, vars);
                    if (MongoValues.IsNullish(input)) return BsonNull.Value;
                    var value = Evaluate(d["initialValue"], root, vars);
                    foreach (var item in input.AsBsonArray)
                        value = Evaluate(d["in"], root, With(With(vars, "value", value ?? BsonNull.Value), "this", item));
                    return value;
                }
                case "$objectToArray":
                {
                    var v = Single(op, arg, root, vars);
                    if (MongoValues.IsNullish(v)) return BsonNull.Value;
                    return new BsonArray(v.AsBsonDocument.Select(e => (BsonValue)new BsonDocument { { "k", e.Name }, { "v", e.Value } }));
                }
                case "$arrayToObject":
                {
                    var v = Single(op, arg, root, vars);
                    if (MongoValues.IsNullish(v)) return BsonNull.Value;
                    var result = new BsonDocument();
                    foreach (var item in v.AsBsonArray)
                    {
                        if (item is BsonDocument kv) result[kv["k"].AsString] = kv["v"];
                        else result[item[0].AsString] = item[1];
                    }
                    return result;
                }
                case "$mergeObjects":
                {
                    var result = new BsonDocument();
                    foreach (var v in Args(arg, root, vars))
                        if (v is BsonDocument d) foreach (var e in d) result[e.Name] = e.Value;
                    return result;
                }
                case "$getField":
                {
                    string field; BsonValue input;
                    if (arg is BsonDocument d && d.Contains("field"))
                    {
                        field = Evaluate(d["field"], root, vars).AsString;
                        input = d.Contains("input") ? Evaluate(d["input"], root, vars) : root;
                    }
                    else { field = Evaluate(arg, root, vars).AsString; input = root; }
                    return input is BsonDocument id && id.TryGetValue(field, out var fv) ? fv : null;
                }
                case "$let":
                {
                    var d = NamedArgs(op, arg);
                    var scope = vars;
                    foreach (var e in d["vars"].AsBsonDocument) scope = With(scope, e.Name, Evaluate(e.Value, root, vars) ?? BsonNull.Value);
                    return Evaluate(d["in"], root, scope);
                }

                // ---- accumulators used as expressions
                case "$sum":
                case "$avg":
                case "$min":
                case "$max":
                {
                    var values = arg is BsonArray ? Args(arg, root, vars) : Evaluate(arg, root, vars) is BsonArray single ? single.ToList() : new List<BsonValue> { Evaluate(arg, root, vars) };
                    var acc = MongoAccumulator.Create(op, "expression");
                    foreach (var v in values) acc.Add(v);
                    return acc.Result();
                }

                // ---- types
                case "$type": return MongoValues.TypeName(Single(op, arg, root, vars));
                case "$isNumber": return MongoValues.IsNumber(Single(op, arg, root, vars));
                case "$toString": return Convert(Single(op, arg, root, vars), "string");
                case "$toInt": return Convert(Single(op, arg, root, vars), "int");
                case "$toLong": return Convert(Single(op, arg, root, vars), "long");
                case "$toDouble": return Convert(Single(op, arg, root, vars), "double");
                case "$toDecimal": return Convert(Single(op, arg, root, vars), "decimal");
                case "$toBool": return Convert(Single(op, arg, root, vars), "bool");
                case "$toDate": return Convert(Single(op, arg, root, vars), "date");
                case "$toObjectId": return Convert(Single(op, arg, root, vars), "objectId");
                case "$convert":
                {
                    var d = NamedArgs(op, arg);
                    var input = Evaluate(d.GetValue("input", BsonNull.Value), root, vars);
                    var to = Evaluate(d["to"], root, vars);
                    if (MongoValues.IsNullish(input)) return d.Contains("onNull") ? Evaluate(d["onNull"], root, vars) : BsonNull.Value;
                    try { return Convert(input, to.IsString ? to.AsString : TypeNameOf(to.ToInt32())); }
                    catch (MongoCommandError) when (d.Contains("onError")) { return Evaluate(d["onError"], root, vars); }
                }
                default:
                    throw new MongoCommandError(168, "InvalidPipelineOperator", "Unrecognized expression '" + op + "'");
            }
        }

        static Dictionary<string, BsonValue> With(Dictionary<string, BsonValue> vars, string name, BsonValue value)
        {
            var scope = vars == null ? new Dictionary<string, BsonValue>() : new Dictionary<string, BsonValue>(vars);
            scope[name] = value;
            return scope;
        }

        static MongoCommandError TypeError(string message) => new MongoCommandError(14, "TypeMismatch", message);

        static BsonValue Negate(BsonValue v) => v.BsonType switch
        {
            BsonType.Int32 => v.AsInt32 == int.MinValue ? new BsonInt64(-(long)int.MinValue) : new BsonInt32(-v.AsInt32),
            BsonType.Int64 => new BsonInt64(-v.AsInt64),
            BsonType.Decimal128 => new BsonDecimal128(-MongoValues.ToDecimal(v)),
            _ => new BsonDouble(-v.AsDouble),
        };

        static BsonValue Unary(string op, BsonValue arg, BsonDocument root, Dictionary<string, BsonValue> vars, Func<BsonValue, BsonValue> f)
        {
            var v = Single(op, arg, root, vars);
            if (MongoValues.IsNullish(v)) return BsonNull.Value;
            if (!MongoValues.IsNumber(v)) throw TypeError(op + " only supports numeric types, not " + MongoValues.TypeName(v));
            return f(v);
        }

        static string AsText(string op, BsonValue v)
        {
            if (MongoValues.IsNullish(v)) return "";
            switch (v.BsonType)
            {
                case BsonType.String: return v.AsString;
                case BsonType.Symbol: return v.AsBsonSymbol.Name;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128: return Convert(v, "string").AsString;
                case BsonType.DateTime: return v.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                default: throw new MongoCommandError(16007, "Location16007", $"can't convert from BSON type {MongoValues.TypeName(v)} to String");
            }
        }

        // ---- dates ------------------------------------------------------------------------------

        static DateTime AsDate(string op, BsonValue v)
        {
            switch (v?.BsonType)
            {
                case BsonType.DateTime: return v.ToUniversalTime();
                case BsonType.ObjectId: return v.AsObjectId.CreationTime;
                case BsonType.Timestamp: return DateTimeOffset.FromUnixTimeSeconds(v.AsBsonTimestamp.Timestamp).UtcDateTime;
                default:
                    throw new MongoCommandError(16006, "Location16006", $"can't convert from BSON type {MongoValues.TypeName(v)} to Date");
            }
        }

        static TimeZoneInfo Zone(BsonValue tz)
        {
            if (MongoValues.IsNullish(tz)) return TimeZoneInfo.Utc;
            string s = tz.AsString;
            if (s == "UTC" || s == "GMT" || s == "Z") return TimeZoneInfo.Utc;
            if (s.Length > 0 && (s[0] == '+' || s[0] == '-'))
            {
                string digits = s.Substring(1).Replace(":", "");
                int hours = int.Parse(digits.Substring(0, 2), CultureInfo.InvariantCulture);
                int minutes = digits.Length >= 4 ? int.Parse(digits.Substring(2, 2), CultureInfo.InvariantCulture) : 0;
                var offset = new TimeSpan(hours, minutes, 0);
                if (s[0] == '-') offset = -offset;
                return TimeZoneInfo.CreateCustomTimeZone(s, offset, s, s);
            }
            try { return TimeZoneInfo.FindSystemTimeZoneById(s); }
            catch (Exception) { throw new MongoCommandError(40485, "Location40485", "unrecognized time zone identifier: \"" + s + "\""); }
        }

        static DateTime ToLocal(DateTime utc, TimeZoneInfo tz) =>
            tz == TimeZoneInfo.Utc ? utc : DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, tz), DateTimeKind.Unspecified);

        static DateTime FromLocal(DateTime local, TimeZoneInfo tz)
        {
            if (tz == TimeZoneInfo.Utc) return DateTime.SpecifyKind(local, DateTimeKind.Utc);
            var offset = tz.GetUtcOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified));
            return DateTime.SpecifyKind(local - offset, DateTimeKind.Utc);
        }

        static BsonValue DatePart(string op, BsonValue arg, BsonDocument root, Dictionary<string, BsonValue> vars, Func<DateTime, int> part)
        {
            BsonValue dateV; TimeZoneInfo tz = TimeZoneInfo.Utc;
            if (arg is BsonDocument d && d.Contains("date") && !MongoQuery.IsOperatorDocument(d))
            {
                dateV = Evaluate(d["date"], root, vars);
                if (d.Contains("timezone")) tz = Zone(Evaluate(d["timezone"], root, vars));
            }
            else dateV = Single(op, arg, root, vars);
            if (MongoValues.IsNullish(dateV)) return BsonNull.Value;
            return part(ToLocal(AsDate(op, dateV), tz));
        }

        static BsonValue DateFromParts(BsonDocument d, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            long Part(string name, long dflt)
            {
                if (!d.Contains(name)) return dflt;
                var v = Evaluate(d[name], root, vars);
                if (MongoValues.IsNullish(v)) throw new NullPart();
                if (!MongoValues.IsNumber(v)) throw new MongoCommandError(40515, "Location40515", $"'{name}' must evaluate to an integer, found {MongoValues.TypeName(v)}");
                return v.ToInt64();
            }
            try
            {
                var tz = Zone(d.Contains("timezone") ? Evaluate(d["timezone"], root, vars) : null);
                DateTime local;
                if (d.Contains("isoWeekYear"))
                {
                    long isoYear = Part("isoWeekYear", 1970), week = Part("isoWeek", 1), dow = Part("isoDayOfWeek", 1);
                    local = ISOWeek.ToDateTime((int)isoYear, 1, DayOfWeek.Monday).AddDays((week - 1) * 7 + (dow - 1));
                }
                else
                {
                    long year = Part("year", 1970);
                    if (year < 1 || year > 9999) throw new MongoCommandError(40523, "Location40523", "'year' must evaluate to an integer in the range 1 to 9999, found " + year);
                    local = new DateTime((int)year, 1, 1).AddMonths((int)Part("month", 1) - 1).AddDays(Part("day", 1) - 1);
                }
                local = local.AddHours(Part("hour", 0)).AddMinutes(Part("minute", 0)).AddSeconds(Part("second", 0)).AddMilliseconds(Part("millisecond", 0));
                return new BsonDateTime(FromLocal(local, tz));
            }
            catch (NullPart) { return BsonNull.Value; }
        }

        sealed class NullPart : Exception { }

        static BsonValue DateToString(BsonDocument d, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            var dateV = Evaluate(d.GetValue("date", BsonNull.Value), root, vars);
            if (MongoValues.IsNullish(dateV)) return d.Contains("onNull") ? Evaluate(d["onNull"], root, vars) : BsonNull.Value;
            var tz = Zone(d.Contains("timezone") ? Evaluate(d["timezone"], root, vars) : null);
            string format = d.Contains("format") ? Evaluate(d["format"], root, vars).AsString : "%Y-%m-%dT%H:%M:%S.%LZ";
            var utc = AsDate("$dateToString", dateV);
            var t = ToLocal(utc, tz);
            var offset = tz.GetUtcOffset(utc);
            var sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if (c != '%' || i + 1 >= format.Length) { sb.Append(c); continue; }
                char f = format[++i];
                switch (f)
                {
                    case 'Y': sb.Append(t.Year.ToString("0000", CultureInfo.InvariantCulture)); break;
                    case 'm': sb.Append(t.Month.ToString("00", CultureInfo.InvariantCulture)); break;
                    case 'd': sb.Append(t.Day.ToString("00", CultureInfo.InvariantCulture)); break;
                    case 'H': sb.Append(t.Hour.ToString("00", CultureInfo.InvariantCulture)); break;
                    case 'M': sb.Append(t.Minute.ToString("00", CultureInfo.InvariantCulture)); break;
                    case 'S': sb.Append(t.Second.ToString("00", CultureInfo.InvariantCulture)); break;
                    case 'L': sb.Append(t.Millisecond.ToString("000", CultureInfo.InvariantCulture)); break;
                    case 'j': sb.Append(t.DayOfYear.ToString("000", CultureInfo.InvariantCulture)); break;
                    case 'w': sb.Append((int)t.DayOfWeek + 1); break;
                    case 'u': sb.Append(t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek); break;
                    case 'V': sb.Append(ISOWeek.GetWeekOfYear(t).ToString("00", CultureInfo.InvariantCulture)); break;
                    case 'G': sb.Append(ISOWeek.GetYear(t).ToString("0000", CultureInfo.InvariantCulture)); break;
                    case 'b': sb.Append(CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(t.Month)); break;
                    case 'B': sb.Append(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(t.Month)); break;
                    case 'z': sb.Append(offset < TimeSpan.Zero ? '-' : '+').Append(offset.Duration().ToString("hhmm", CultureInfo.InvariantCulture)); break;
                    case 'Z': sb.Append((int)offset.TotalMinutes); break;
                    case '%': sb.Append('%'); break;
                    default: throw new MongoCommandError(18536, "Location18536", "Invalid format character '%" + f + "' in format string");
                }
            }
            return sb.ToString();
        }

        static BsonValue DateTrunc(BsonDocument d, BsonDocument root, Dictionary<string, BsonValue> vars)
        {
            var dateV = Evaluate(d.GetValue("date", BsonNull.Value), root, vars);
            var unitV = Evaluate(d.GetValue("unit", BsonNull.Value), root, vars);
            if (MongoValues.IsNullish(dateV) || MongoValues.IsNullish(unitV)) return BsonNull.Value;
            long bin = d.Contains("binSize") ? Evaluate(d["binSize"], root, vars).ToInt64() : 1;
            var tz = Zone(d.Contains("timezone") ? Evaluate(d["timezone"], root, vars) : null);
            var t = ToLocal(AsDate("$dateTrunc", dateV), tz);
            var reference = new DateTime(2000, 1, 1);
            DateTime r;
            switch (unitV.AsString)
            {
                case "year": r = new DateTime(t.Year - (int)((t.Year - 2000) % bin + bin) % (int)bin, 1, 1); break;
                case "quarter":
                case "month":
                {
                    long months = (t.Year - 2000) * 12L + t.Month - 1;
                    long size = bin * (unitV.AsString == "quarter" ? 3 : 1);
                    months -= ((months % size) + size) % size;
                    r = reference.AddMonths((int)months);
                    break;
                }
                case "week":
                {
                    string startOfWeek = d.Contains("startOfWeek") ? Evaluate(d["startOfWeek"], root, vars).AsString.ToLowerInvariant() : "sunday";
                    var firstDay = Enum.GetValues<DayOfWeek>().First(x => x.ToString().ToLowerInvariant().StartsWith(startOfWeek.Substring(0, 3)));
                    var refWeek = reference;
                    while (refWeek.DayOfWeek != firstDay) refWeek = refWeek.AddDays(1);
                    r = Bin(t, refWeek, TimeSpan.FromDays(7 * bin));
                    break;
                }
                case "day": r = Bin(t, reference, TimeSpan.FromDays(bin)); break;
                case "hour": r = Bin(t, reference, TimeSpan.FromHours(bin)); break;
                case "minute": r = Bin(t, reference, TimeSpan.FromMinutes(bin)); break;
                case "second": r = Bin(t, reference, TimeSpan.FromSeconds(bin)); break;
                case "millisecond": r = Bin(t, reference, TimeSpan.FromMilliseconds(bin)); break;
                default: throw MongoCommandError.BadValue("unknown time unit value: " + unitV.AsString);
            }
            return new BsonDateTime(FromLocal(r, tz));
        }

        static DateTime Bin(DateTime t, DateTime reference, TimeSpan size)
        {
            long ticks = (t - reference).Ticks;
            long bins = ticks >= 0 ? ticks / size.Ticks : -((-ticks + size.Ticks - 1) / size.Ticks);
            return reference.AddTicks(bins * size.Ticks);
        }

        // ---- conversion ---------------------------------------------------------------------------

        static string TypeNameOf(int code) => code switch
        {
            1 => "double", 2 => "string", 7 => "objectId", 8 => "bool", 9 => "date", 16 => "int", 18 => "long", 19 => "decimal",
            _ => throw MongoCommandError.BadValue("Unknown type name: " + code),
        };

        static BsonValue Convert(BsonValue v, string to)
        {
            if (MongoValues.IsNullish(v)) return BsonNull.Value;
            MongoCommandError Fail() => new MongoCommandError(241, "ConversionFailure",
                $"Unsupported conversion from {MongoValues.TypeName(v)} to {to} in $convert with no onError value");
            try
            {
                switch (to)
                {
                    case "string":
                        return v.BsonType switch
                        {
                            BsonType.String => v,
                            BsonType.Int32 => v.AsInt32.ToString(CultureInfo.InvariantCulture),
                            BsonType.Int64 => v.AsInt64.ToString(CultureInfo.InvariantCulture),
                            BsonType.Double => v.AsDouble.ToString("R", CultureInfo.InvariantCulture),
                            BsonType.Decimal128 => v.AsDecimal128.ToString(),
                            BsonType.Boolean => v.AsBoolean ? "true" : "false",
                            BsonType.ObjectId => v.AsObjectId.ToString(),
                            BsonType.DateTime => v.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                            _ => throw Fail(),
                        };
                    case "int":
                        return v.BsonType switch
                        {
                            BsonType.String => int.Parse(v.AsString, CultureInfo.InvariantCulture),
                            BsonType.Boolean => v.AsBoolean ? 1 : 0,
                            _ when MongoValues.IsNumber(v) => checked((int)Math.Truncate(v.ToDouble())),
                            _ => throw Fail(),
                        };
                    case "long":
                        return v.BsonType switch
                        {
                            BsonType.String => long.Parse(v.AsString, CultureInfo.InvariantCulture),
                            BsonType.Boolean => v.AsBoolean ? 1L : 0L,
                            BsonType.DateTime => v.AsBsonDateTime.MillisecondsSinceEpoch,
                            _ when MongoValues.IsIntegral(v) => v.ToInt64(),
                            _ when MongoValues.IsNumber(v) => checked((long)Math.Truncate(v.ToDouble())),
                            _ => throw Fail(),
                        };
                    case "double":
                        return v.BsonType switch
                        {
                            BsonType.String => double.Parse(v.AsString, CultureInfo.InvariantCulture),
                            BsonType.Boolean => v.AsBoolean ? 1.0 : 0.0,
                            BsonType.DateTime => (double)v.AsBsonDateTime.MillisecondsSinceEpoch,
                            _ when MongoValues.IsNumber(v) => v.ToDouble(),
                            _ => throw Fail(),
                        };
                    case "decimal":
                        return v.BsonType switch
                        {
                            BsonType.String => new BsonDecimal128(decimal.Parse(v.AsString, CultureInfo.InvariantCulture)),
                            BsonType.Boolean => new BsonDecimal128(v.AsBoolean ? 1m : 0m),
                            _ when MongoValues.IsNumber(v) => new BsonDecimal128(MongoValues.ToDecimal(v)),
                            _ => throw Fail(),
                        };
                    case "bool": return MongoValues.Truthy(v);
                    case "date":
                        return v.BsonType switch
                        {
                            BsonType.DateTime => v,
                            BsonType.String => new BsonDateTime(DateTime.Parse(v.AsString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)),
                            BsonType.ObjectId => new BsonDateTime(v.AsObjectId.CreationTime),
                            _ when MongoValues.IsNumber(v) => new BsonDateTime(BsonConstants.UnixEpoch.AddMilliseconds(v.ToDouble())),
                            _ => throw Fail(),
                        };
                    case "objectId":
                        return v.BsonType switch
                        {
                            BsonType.ObjectId => v,
                            BsonType.String => ObjectId.Parse(v.AsString),
                            _ => throw Fail(),
                        };
                    default: throw MongoCommandError.BadValue("Unknown type name: " + to);
                }
            }
            catch (MongoCommandError) { throw; }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw new MongoCommandError(241, "ConversionFailure", $"Failed to parse {to} from {v.ToJson()} in $convert with no onError value: {e.Message}");
            }
        }
    }

    /// <summary>One running $group accumulator ($sum, $avg, $min, $max, $first, $last, $push, $addToSet, $count, $mergeObjects).</summary>
    internal abstract class MongoAccumulator
    {
        public abstract void Add(BsonValue value);
        public abstract BsonValue Result();

        public static MongoAccumulator Create(string op, string field)
        {
            switch (op)
            {
                case "$sum": return new Sum();
                case "$count": return new Sum();
                case "$avg": return new Avg();
                case "$min": return new MinMax(-1);
                case "$max": return new MinMax(1);
                case "$first": return new FirstLast(true);
                case "$last": return new FirstLast(false);
                case "$push": return new Push(false);
                case "$addToSet": return new Push(true);
                case "$mergeObjects": return new Merge();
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

        sealed class Avg : MongoAccumulator
        {
            double sum; decimal decSum; bool dec; long count;
            public override void Add(BsonValue value)
            {
                if (!MongoValues.IsNumber(value)) return;
                if (value.BsonType == BsonType.Decimal128) dec = true;
                sum += value.ToDouble();
                try { decSum += MongoValues.ToDecimal(value); } catch (OverflowException) { }
                count++;
            }
            public override BsonValue Result() =>
                count == 0 ? BsonNull.Value : dec ? new BsonDecimal128(decSum / count) : new BsonDouble(sum / count);
        }

        sealed class MinMax : MongoAccumulator
        {
            readonly int sign; BsonValue best;
            public MinMax(int sign) { this.sign = sign; }
            public override void Add(BsonValue value)
            {
                if (MongoValues.IsNullish(value)) return;
                if (best == null || MongoValues.Compare(value, best) * sign > 0) best = value;
            }
            public override BsonValue Result() => best ?? BsonNull.Value;
        }

        sealed class FirstLast : MongoAccumulator
        {
            readonly bool first; bool seen; BsonValue value;
            public FirstLast(bool first) { this.first = first; }
            public override void Add(BsonValue v)
            {
                if (first && seen) return;
                seen = true;
                value = v ?? BsonNull.Value;
            }
            public override BsonValue Result() => value ?? BsonNull.Value;
        }

        sealed class Push : MongoAccumulator
        {
            readonly bool unique; readonly BsonArray items = new BsonArray(); readonly HashSet<string> keys = new HashSet<string>();
            public Push(bool unique) { this.unique = unique; }
            public override void Add(BsonValue value)
            {
                if (value == null) return;
                if (unique && !keys.Add(MongoValues.CanonicalKey(value))) return;
                items.Add(value);
            }
            public override BsonValue Result() => items;
        }

        sealed class Merge : MongoAccumulator
        {
            readonly BsonDocument merged = new BsonDocument();
            public override void Add(BsonValue value)
            {
                if (value is BsonDocument d) foreach (var e in d) merged[e.Name] = e.Value;
            }
            public override BsonValue Result() => merged;
        }
    }
}
