// Part of the SQL Server stand-in (TDS over SQLite): one store = one database (commserv, cvcloud,
// CvLicGen, DM2 …) = one in-memory SQLite database shared by every connection to that database for the
// life of the stand-in, plus the procedures, table types and functions created in it.
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace StandIns.SqlServer
{
    internal sealed class SqlStore : IDisposable
    {
        private const int SqliteOk = 0, SqliteRow = 100, SqliteDone = 101;
        private const int SqliteInteger = 1, SqliteFloat = 2, SqliteText = 3, SqliteBlob = 4;

        private readonly SqliteConnection _connection;
        private string _cachedXml;
        private XPathNavigator _cachedNavigator;

        public string Name { get; }

        /// <summary>Held for the whole of each request: one SQLite connection serves them all.</summary>
        public object Sync { get; } = new object();

        public Dictionary<string, ProcedureDefinition> Procedures { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, TableTypeDefinition> TableTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, TableFunction> TableFunctions { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Scalar functions declared RETURNS XML: FOR XML PATH puts their values in unescaped.</summary>
        public HashSet<string> XmlFunctions { get; } = new(StringComparer.OrdinalIgnoreCase);

        public SqlStore(string name)
        {
            Name = name;
            _connection = new SqliteConnection("Data Source=:memory:");
            _connection.Open();
            RegisterFunctions();
        }

        private sqlite3 Db => _connection.Handle;

        private void RegisterFunctions()
        {
            // XML inputs of procedures and the xml type's methods: xml_value(xml, xpath) → string value or
            // NULL; xml_count(xml, xpath); xml_nodes(xml, xpath) → JSON array of the nodes' XML (rows of
            // nodes()); xml_node_value(node, xpath) → xml_value with that node as the path's context.
            _connection.CreateFunction<string, string, string>("xml_value", (xml, xpath) =>
                xml == null || xpath == null ? null : XPathValue(Navigator(xml), xpath), isDeterministic: true);
            _connection.CreateFunction<string, string, string>("xml_node_value", (node, xpath) =>
            {
                if (node == null || xpath == null) return null;
                var context = Navigator(node).Clone();
                context.MoveToChild(XPathNodeType.Element);
                return XPathValue(context, xpath);
            }, isDeterministic: true);
            _connection.CreateFunction<string, string, string>("xml_nodes", (xml, xpath) =>
            {
                if (xml == null || xpath == null) return null;
                var nodes = Navigator(xml).Select(xpath).Cast<XPathNavigator>().Select(n => n.OuterXml);
                return System.Text.Json.JsonSerializer.Serialize(nodes);
            }, isDeterministic: true);
            _connection.CreateFunction<string, string, long>("xml_count", (xml, xpath) =>
            {
                if (xml == null || xpath == null) return 0;
                var result = Navigator(xml).Evaluate(xpath);
                return result is XPathNodeIterator nodes ? nodes.Count : Convert.ToInt64(result, System.Globalization.CultureInfo.InvariantCulture);
            }, isDeterministic: true);

            // FOR XML PATH: xml_escape(value, 0) as element text, xml_escape(value, 1) as an attribute value.
            _connection.CreateFunction<string, long, string>("xml_escape", (value, attribute) =>
            {
                var text = value?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#x0D;");
                return attribute == 0 ? text : text?.Replace("\"", "&quot;").Replace("\n", "&#x0A;").Replace("\t", "&#x09;");
            }, isDeterministic: true);

            // A few T-SQL built-ins SQLite lacks. OBJECT_ID knows tables and views (#name ones under tempdb);
            // ISNUMERIC answers 1 for a number, signed, with a decimal point, thousands commas or an exponent.
            _connection.CreateFunction<string, long?>("object_id", name =>
            {
                // Unlike SQL Server, this drops any database or schema qualifier and looks up only
                // the last name part, checking temporary tables first. So 'otherdb.dbo.t' finds a
                // local t. The number returned is the row's rowid in SQLite's master table, not a
                // SQL Server object id.
                var parts = TSqlLexer.Significant(TSqlLexer.Tokenize(name ?? "")).Where(t => t.Kind is TokenKind.Word or TokenKind.QuotedName).ToList();
                if (parts.Count == 0) return null;
                var rows = QueryRaw("SELECT rowid FROM sqlite_temp_master WHERE name = @n AND type IN ('table', 'view') UNION ALL " +
                                    "SELECT rowid FROM sqlite_master WHERE name = @n AND type IN ('table', 'view')", v => (true, parts[^1].NameText));
                return rows.Count > 0 ? (long?)rows[0][0] : null;
            }, isDeterministic: false);
            _connection.CreateFunction<string>("newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant(), isDeterministic: false);
            _connection.CreateFunction<string, long?>("len", s => s?.TrimEnd(' ').Length, isDeterministic: true);
            // SQL Server's ISNUMERIC also answers 1 for currency symbols such as '$'. This version
            // answers 1 only for text that double.TryParse accepts with Float and AllowThousands,
            // so '$' gives 0, and so does null.
            _connection.CreateFunction<string, long>("isnumeric", s => double.TryParse(s, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out _) ? 1 : 0, isDeterministic: true);
            // Only day, hour, minute and second are known here. Year, month, week and
            // abbreviations such as dd, which SQL Server accepts, fail with the dictionary's
            // KeyNotFoundException. Boundaries are counted by dividing ticks, so 23:59 to 00:01 on
            // the next day gives 1 day.
            _connection.CreateFunction<string, string, string, long?>("datediff", (part, start, end) => start == null || end == null ? null
                : Ticks(end) / DatePartTicks[part] - Ticks(start) / DatePartTicks[part], isDeterministic: true);
            _connection.CreateFunction<string, string, long>("charindex", (find, s) => s == null || find == null ? 0 : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1, isDeterministic: true);
        }

        /// <summary>DATEDIFF's date parts of fixed length: it counts the boundaries of the part crossed.</summary>
        private static readonly Dictionary<string, long> DatePartTicks = new(StringComparer.OrdinalIgnoreCase)
        {
            ["day"] = TimeSpan.TicksPerDay, ["hour"] = TimeSpan.TicksPerHour, ["minute"] = TimeSpan.TicksPerMinute, ["second"] = TimeSpan.TicksPerSecond,
        };

        private static long Ticks(string date) => DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture).Ticks;

        public void DefineFunction(string name, string[] parameters, string expression)
        {
            _connection.CreateFunction(name, (object[] args) => Evaluate(expression, variable =>
            {
                int index = Array.FindIndex(parameters, p => p.Equals(variable, StringComparison.OrdinalIgnoreCase));
                return index == -1 || index >= args.Length ? (false, null) : (true, args[index]);
            }), isDeterministic: false);
        }

        private static string XPathValue(XPathNavigator context, string xpath)
        {
            var result = context.Evaluate(xpath);
            if (result is XPathNodeIterator nodes) return nodes.MoveNext() ? nodes.Current.Value : null;
            return result switch
            {
                double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                bool b => b ? "1" : "0",
                _ => Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture),
            };
        }

        private XPathNavigator Navigator(string xml)
        {
            if (!ReferenceEquals(xml, _cachedXml) && xml != _cachedXml)
            {
                using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
                _cachedNavigator = new XPathDocument(reader).CreateNavigator();
                _cachedXml = xml;
            }
            return _cachedNavigator;
        }

        /// <summary>
        /// Runs SQLite SQL statement by statement. Each @name parameter is bound through
        /// <paramref name="lookup"/> (T-SQL names are case-insensitive, SQLite's are not, so binding goes
        /// by the spelling SQLite reports). A statement with columns gives a result set; a data change
        /// gives its row count.
        /// </summary>
        public void Execute(string sql, Func<string, (bool Found, object Value)> lookup,
                            Action<ResultSet> onResultSet, Action<int, byte> onRowsAffected)
        {
            string remaining = sql;
            while (!string.IsNullOrWhiteSpace(remaining))
            {
                int rc = raw.sqlite3_prepare_v2(Db, remaining, out sqlite3_stmt stmt, out string tail);
                if (rc != SqliteOk) throw Translate(raw.sqlite3_errmsg(Db).utf8_to_string(), remaining);
                remaining = tail;
                if (stmt == null || stmt.IsInvalid) continue; // only comments or whitespace left
                using (stmt)
                {
                    Bind(stmt, lookup);
                    int columns = raw.sqlite3_column_count(stmt);
                    var rows = new List<object[]>();
                    while ((rc = raw.sqlite3_step(stmt)) == SqliteRow)
                    {
                        var row = new object[columns];
                        for (int c = 0; c < columns; c++) row[c] = ReadColumn(stmt, c);
                        rows.Add(row);
                    }
                    if (rc != SqliteDone) throw Translate(raw.sqlite3_errmsg(Db).utf8_to_string(), raw.sqlite3_sql(stmt).utf8_to_string());

                    if (columns > 0)
                    {
                        string text = raw.sqlite3_sql(stmt).utf8_to_string();
                        var names = Enumerable.Range(0, columns).Select(c => ColumnName(raw.sqlite3_column_name(stmt, c).utf8_to_string(), text)).ToList();
                        var declared = Enumerable.Range(0, columns).Select(c => raw.sqlite3_column_decltype(stmt, c).utf8_to_string()).ToList();
                        onResultSet(ResultSet.Build(names, declared, rows));
                    }
                    else
                    {
                        string verb = FirstWord(raw.sqlite3_sql(stmt).utf8_to_string());
                        byte curCmd = verb switch { "INSERT" or "REPLACE" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
                        if (curCmd != 0) onRowsAffected(raw.sqlite3_changes(Db), curCmd);
                    }
                }
            }
        }

        /// <summary>Evaluates one expression (SELECT expr) and returns its SQLite value.</summary>
        public object Evaluate(string expression, Func<string, (bool Found, object Value)> lookup)
        {
            var rows = QueryRaw("SELECT " + expression, lookup);
            return rows.Count > 0 && rows[0].Length > 0 ? rows[0][0] : null;
        }

        /// <summary>Runs one statement and returns its rows as SQLite values (for SELECT @v = …).</summary>
        public List<object[]> QueryRaw(string sql, Func<string, (bool Found, object Value)> lookup)
        {
            int rc = raw.sqlite3_prepare_v2(Db, sql, out sqlite3_stmt stmt, out string _);
            if (rc != SqliteOk) throw Translate(raw.sqlite3_errmsg(Db).utf8_to_string(), sql);
            var rows = new List<object[]>();
            using (stmt)
            {
                Bind(stmt, lookup);
                int columns = raw.sqlite3_column_count(stmt);
                while ((rc = raw.sqlite3_step(stmt)) == SqliteRow)
                {
                    var row = new object[columns];
                    for (int c = 0; c < columns; c++) row[c] = ReadColumn(stmt, c);
                    rows.Add(row);
                }
                if (rc != SqliteDone) throw Translate(raw.sqlite3_errmsg(Db).utf8_to_string(), sql);
            }
            return rows;
        }

        /// <summary>Runs a statement with positional values (?1, ?2 …), for filling temporary tables.</summary>
        public void ExecutePositional(string sql, object[] values)
        {
            int rc = raw.sqlite3_prepare_v2(Db, sql, out sqlite3_stmt stmt, out string _);
            if (rc != SqliteOk) throw Translate(raw.sqlite3_errmsg(Db).utf8_to_string(), sql);
            using (stmt)
            {
                for (int i = 0; i < values.Length; i++) BindValue(stmt, i + 1, values[i]);
                rc = raw.sqlite3_step(stmt);
                if (rc != SqliteDone && rc != SqliteRow) throw Translate(raw.sqlite3_errmsg(Db).utf8_to_string(), sql);
            }
        }

        private static void Bind(sqlite3_stmt stmt, Func<string, (bool Found, object Value)> lookup)
        {
            int count = raw.sqlite3_bind_parameter_count(stmt);
            for (int i = 1; i <= count; i++)
            {
                string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                if (name == null || !name.StartsWith("@")) continue;
                var (found, value) = lookup(name.Substring(1));
                if (!found) throw new SqlErrorException(137, $"Must declare the scalar variable \"{name}\".", 15);
                BindValue(stmt, i, value);
            }
        }

        private static void BindValue(sqlite3_stmt stmt, int i, object value)
        {
            switch (SqlValues.ToSqlite(value))
            {
                case null: raw.sqlite3_bind_null(stmt, i); break;
                case long l: raw.sqlite3_bind_int64(stmt, i, l); break;
                case double d: raw.sqlite3_bind_double(stmt, i, d); break;
                case byte[] b: raw.sqlite3_bind_blob(stmt, i, b); break;
                case string s: raw.sqlite3_bind_text(stmt, i, s); break;
            }
        }

        private static object ReadColumn(sqlite3_stmt stmt, int c)
        {
            switch (raw.sqlite3_column_type(stmt, c))
            {
                case SqliteInteger: return raw.sqlite3_column_int64(stmt, c);
                case SqliteFloat: return raw.sqlite3_column_double(stmt, c);
                case SqliteText: return raw.sqlite3_column_text(stmt, c).utf8_to_string();
                case SqliteBlob: return raw.sqlite3_column_blob(stmt, c).ToArray();
                default: return null;
            }
        }

        /// <summary>
        /// SQLite names an unaliased expression after its text; SQL Server leaves it unnamed. A name is
        /// kept when it is a plain identifier or appears as an alias ('name', "name", [name], AS name).
        /// </summary>
        private static string ColumnName(string name, string sql)
        {
            if (string.IsNullOrEmpty(name) || Regex.IsMatch(name, @"^[\p{L}_#][\p{L}\p{N}_#$@]*$")) return name;
            string quoted = Regex.Escape(name);
            bool aliased = Regex.IsMatch(sql, $@"'{quoted}'|""{quoted}""|\[{quoted}\]|\bAS\s+{quoted}(?!\w)", RegexOptions.IgnoreCase);
            return aliased ? name : "";
        }

        private static string FirstWord(string sql)
        {
            var m = Regex.Match(sql ?? "", @"^\s*(?:--[^\n]*\n\s*)*([A-Za-z]+)");
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
        }

        /// <summary>Turns a SQLite error into the error SQL Server would give, where there is one.</summary>
        private static SqlErrorException Translate(string message, string sql)
        {
            Match m;
            if ((m = Regex.Match(message, @"^no such table: (?:main\.|temp\.)?(.+)$")).Success)
                return new SqlErrorException(208, $"Invalid object name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(message, @"^no such column: (.+)$")).Success)
                return new SqlErrorException(207, $"Invalid column name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(message, @"^no such function: (.+)$")).Success)
                return new SqlErrorException(195, $"'{m.Groups[1].Value}' is not a recognized built-in function name.", 15, 10);
            if ((m = Regex.Match(message, "^near \"(.*)\": syntax error$")).Success)
                return new SqlErrorException(102, $"Incorrect syntax near '{m.Groups[1].Value}'. [SQLite: {sql.Trim()}]", 15);
            if ((m = Regex.Match(message, @"^UNIQUE constraint failed: (.+)$")).Success)
                return new SqlErrorException(2627, $"Violation of UNIQUE KEY constraint. Cannot insert duplicate key ({m.Groups[1].Value}).", 14);
            if ((m = Regex.Match(message, @"^NOT NULL constraint failed: ([^.]+)\.(.+)$")).Success)
                return new SqlErrorException(515, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{m.Groups[1].Value}'; column does not allow nulls.");
            if (message.StartsWith("FOREIGN KEY constraint failed"))
                return new SqlErrorException(547, "The statement conflicted with a FOREIGN KEY constraint.");
            if ((m = Regex.Match(message, @"^(?:table|index|view|trigger) (\S+) already exists$")).Success)
                return new SqlErrorException(2714, $"There is already an object named '{m.Groups[1].Value}' in the database.");
            return new SqlErrorException(50000, $"{message} [SQLite: {sql?.Trim()}]");
        }

        public void Dispose()
        {
            lock (Sync) _connection.Dispose();
        }
    }
}
