// Part of the SQL Server stand-in (TDS over SQLite): the small T-SQL → SQLite rewrite applied to one
// statement before SQLite runs it. It covers what the data contexts send, nothing like full T-SQL:
//   FROM / JOIN [dbo.]f(args) of a table function   → (f's SELECT with each @parameter as (arg))
//   x.value('path', 'type') / x.exist('path')       → CAST(xml_value(x, 'path') AS type) / (xml_count(x, 'path') > 0)
//   FROM / JOIN x.nodes('path') T(c)                → FROM / JOIN json_each(xml_nodes(x, 'path')) AS T;
//                                                     c.value(…) → CAST(xml_node_value(T.value, …) AS type)
//   OUTER APPLY (SELECT expr name, … FROM …) a      → each a.name as (SELECT expr FROM …): no lateral joins
//   WITH (NOLOCK) / (NOLOCK) and other table hints   → removed
//   TOP n / TOP (n)                                 → LIMIT n at the end of that SELECT
//   ISNULL(…)                                       → IFNULL(…)
//   GETUTCDATE() / GETDATE() / SYSUTCDATETIME() …   → strftime('%Y-%m-%d %H:%M:%f', 'now'[, 'localtime'])
//   DATEDIFF(hour, a, b)                            → datediff('hour', a, b) (SqlStore's function)
//   #t / CREATE TABLE #t                            → "#t" / CREATE TEMP TABLE "#t"
//   dbo.x / [dbo].x                                 → x
//   NVARCHAR(MAX) / VARCHAR(MAX) / VARBINARY(MAX)   → NVARCHAR / VARCHAR / VARBINARY
//   N'…'                                            → '…'
//   SCOPE_IDENTITY() / @@IDENTITY                   → last_insert_rowid(); @@ROWCOUNT → changes()
//   CONVERT(type, expr[, style]) / TRY_CONVERT      → CAST(expr AS type); CAST types mapped to SQLite's
//   'a' + x (a string literal beside +)             → 'a' || x
//   DELETE t … / INSERT t …                         → DELETE FROM t … / INSERT INTO t …
//   UPDATE t SET … FROM t a … [WHERE w]             → … WHERE (w) AND t.rowid = a.rowid (a is the row updated)
//   SET c |= x / SET c &= x                         → SET c = c | (x) / SET c = c & (x)
//   MERGE t AS a USING s AS b ON c WHEN NOT MATCHED → INSERT INTO t (cols) SELECT vals FROM s AS b
//     THEN INSERT (cols) VALUES (vals)                WHERE NOT EXISTS (SELECT 1 FROM t AS a WHERE c)
//   (SELECT …) as a whole statement                 → SELECT …
//   SELECT … FOR XML PATH(…)                        → one string built by SQLite (TSqlRewriter.ForXml.cs)
// Square brackets are left alone: SQLite accepts them.
namespace StandIns.SqlServer
{
    internal static partial class TSqlRewriter
    {
        private static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "READUNCOMMITTED", "READCOMMITTED", "ROWLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX",
            "UPDLOCK", "XLOCK", "HOLDLOCK", "NOWAIT", "READPAST", "SERIALIZABLE", "REPEATABLEREAD",
            "NOEXPAND", "FORCESEEK",
        };

        private const string UtcNow = "strftime('%Y-%m-%d %H:%M:%f', 'now')";
        private const string LocalNow = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";

        /// <summary>Rewrites a statement, or (with <paramref name="isStatement"/> false) an expression.</summary>
        public static string ToSqlite(IEnumerable<Token> statement, bool isStatement = true,
                                      IReadOnlyDictionary<string, TableFunction> tableFunctions = null,
                                      IReadOnlySet<string> xmlFunctions = null)
        {
            var t = statement.ToList();
            if (isStatement) StripStatementParentheses(t);
            if (isStatement) RewriteMerge(t);
            InlineTableFunctions(t, tableFunctions);
            RewriteTempTables(t);
            RewriteXmlMethods(t);
            RemoveTableHints(t);
            RemoveSchemaPrefixes(t);
            RewriteForXml(t, xmlFunctions);
            RemoveMaxLengths(t);
            RewriteFunctions(t);
            RewriteSystemVariables(t);
            RewriteTop(t);
            RewriteOuterApply(t);
            RewriteStringConcatenation(t);
            RewriteCompoundAssignments(t);
            AddMissingFromOrInto(t);
            CorrelateUpdateFrom(t);
            return string.Concat(t.Select(x => x.Kind == TokenKind.String && (x.Text[0] == 'N' || x.Text[0] == 'n') ? x.Text.Substring(1) : x.Text));
        }

        /// <summary>Maps a T-SQL type name to the type SQLite should CAST to.</summary>
        public static string CastTypeFor(string tsqlType)
        {
            string baseName = tsqlType.Split('(')[0].Trim().Trim('[', ']').ToUpperInvariant();
            switch (baseName)
            {
                // BIT maps to INTEGER, so a CAST to bit keeps a value such as 5 as 5, where SQL
                // Server gives 1 for any nonzero value.
                case "INT": case "INTEGER": case "BIGINT": case "SMALLINT": case "TINYINT": case "BIT":
                    return "INTEGER";
                // DECIMAL, NUMERIC and the money types become REAL, a binary floating-point value,
                // unlike SQL Server, where they are exact decimals.
                case "FLOAT": case "REAL": case "DECIMAL": case "NUMERIC": case "MONEY": case "SMALLMONEY":
                    return "REAL";
                case "VARBINARY": case "BINARY": case "IMAGE":
                    return "BLOB";
                default:
                    // Date and time types stay TEXT, so a CAST to one of them gives a string
                    // rather than a date value as in SQL Server.
                    return "TEXT"; // char types, xml, dates, uniqueidentifier, sysname …
            }
        }

        // ---- helpers -------------------------------------------------------------------------

        private static int NextSig(List<Token> t, int i)
        {
            for (int j = i + 1; j < t.Count; j++) if (!t[j].IsTrivia) return j;
            return -1;
        }

        private static int PrevSig(List<Token> t, int i)
        {
            for (int j = i - 1; j >= 0; j--) if (!t[j].IsTrivia) return j;
            return -1;
        }

        /// <summary>Index of the ')' matching the '(' at <paramref name="open"/>, or -1.</summary>
        private static int MatchingParen(List<Token> t, int open)
        {
            int depth = 0;
            for (int j = open; j < t.Count; j++)
            {
                if (t[j].IsSymbol("(")) depth++;
                else if (t[j].IsSymbol(")") && --depth == 0) return j;
            }
            return -1;
        }

        private static Token Raw(string text) => new Token(TokenKind.Word, text);

        // ---- steps ---------------------------------------------------------------------------

        private static void StripStatementParentheses(List<Token> t)
        {
            int first = NextSig(t, -1);
            if (first < 0 || !t[first].IsSymbol("(")) return;
            int close = MatchingParen(t, first);
            int inner = NextSig(t, first);
            if (close < 0 || NextSig(t, close) >= 0 || inner < 0 || !t[inner].IsWord("SELECT")) return;
            t.RemoveAt(close);
            t.RemoveAt(first);
        }

        /// <summary>Only the insert of rows that have no match: the one form of MERGE the data contexts send.</summary>
        private static void RewriteMerge(List<Token> t)
        {
            int first = NextSig(t, -1);
            if (first < 0 || !t[first].IsWord("MERGE")) return;
            int Find(string word, int from)
            {
                for (int j = from, depth = 0; j < t.Count; j++)
                {
                    if (t[j].IsSymbol("(")) depth++;
                    else if (t[j].IsSymbol(")")) depth--;
                    else if (depth == 0 && t[j].IsWord(word)) return j;
                }
                return t.Count;
            }
            int target = NextSig(t, first);
            if (t[target].IsWord("INTO")) target = NextSig(t, target);
            int source = Find("USING", target), on = Find("ON", source), when = Find("WHEN", on), then = Find("THEN", when);
            int insert = then < t.Count ? NextSig(t, then) : -1, values = Find("VALUES", when), open = NextSig(t, values), close = open < 0 ? -1 : MatchingParen(t, open);
            string clause = string.Join(" ", t.Skip(when).Take(then - when).Where(x => !x.IsTrivia).Select(x => x.Upper));
            if (insert < 0 || !t[insert].IsWord("INSERT") || close < 0 || clause is not ("WHEN NOT MATCHED" or "WHEN NOT MATCHED BY TARGET") || Find("WHEN", close) < t.Count)
                throw SqlErrorException.NotSupported("MERGE other than WHEN NOT MATCHED THEN INSERT");
            var merged = new List<Token> { Raw("INSERT INTO ") };
            merged.AddRange(t.GetRange(target, Math.Min(Find("AS", target), source) - target));
            merged.AddRange(t.GetRange(insert + 1, values - insert - 1));
            merged.Add(Raw(" SELECT "));
            merged.AddRange(t.GetRange(open + 1, close - open - 1));
            merged.Add(Raw(" FROM "));
            merged.AddRange(t.GetRange(source + 1, on - source - 1));
            merged.Add(Raw(" WHERE NOT EXISTS (SELECT 1 FROM "));
            merged.AddRange(t.GetRange(target, source - target));
            merged.Add(Raw(" WHERE "));
            merged.AddRange(t.GetRange(on + 1, when - on - 1));
            merged.Add(Raw(")"));
            merged.AddRange(t.Skip(close + 1));
            t.Clear();
            t.AddRange(merged);
        }

        private static void InlineTableFunctions(List<Token> t, IReadOnlyDictionary<string, TableFunction> functions)
        {
            if (functions == null || functions.Count == 0) return;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind is not (TokenKind.Word or TokenKind.QuotedName) || !functions.TryGetValue(t[i].NameText, out var function)) continue;
                int open = NextSig(t, i), start = i, prev = PrevSig(t, i);
                if (prev >= 0 && t[prev].IsSymbol(".")) { start = PrevSig(t, prev); prev = PrevSig(t, start); } // schema
                if (open < 0 || !t[open].IsSymbol("(") || prev < 0 || !t[prev].IsWordIn("FROM", "JOIN")) continue;
                int close = MatchingParen(t, open);
                if (close < 0) continue;
                var args = TSqlLexer.SplitOnCommas(t.GetRange(open + 1, close - open - 1));
                if (args.Count == 1 && args[0].All(x => x.IsTrivia)) args.Clear();
                if (args.Count != function.Parameters.Length)
                    throw args.Count < function.Parameters.Length
                        ? new SqlErrorException(313, $"An insufficient number of arguments were supplied for the procedure or function {t[i].NameText}.")
                        : new SqlErrorException(8144, $"Procedure or function {t[i].NameText} has too many arguments specified.");
                var body = new List<Token> { new Token(TokenKind.Space, " ") };
                foreach (var token in function.Body)
                {
                    int p = token.Kind == TokenKind.Variable
                        ? Array.FindIndex(function.Parameters, x => x.Equals(token.Text.Substring(1), StringComparison.OrdinalIgnoreCase)) : -1;
                    if (p < 0) { body.Add(token); continue; }
                    body.Add(new Token(TokenKind.Symbol, "("));
                    body.AddRange(args[p]);
                    body.Add(new Token(TokenKind.Symbol, ")"));
                }
                body.Add(new Token(TokenKind.Space, " "));
                t.RemoveRange(start, close - start + 1);
                t.InsertRange(start, body);
            }
        }

        /// <summary>#name is a temporary table: SQLite's temp schema, under the quoted name.</summary>
        private static void RewriteTempTables(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind != TokenKind.Word || !t[i].Text.StartsWith('#')) continue;
                t[i] = new Token(TokenKind.QuotedName, "\"" + t[i].Text + "\"");
                int table = PrevSig(t, i);
                if (table > 0 && t[table].IsWord("TABLE") && PrevSig(t, table) >= 0 && t[PrevSig(t, table)].IsWord("CREATE"))
                    t[table] = Raw("TEMP TABLE");
            }
        }

        /// <summary>
        /// The xml type's methods. An ISNULL around x.value(…) keeps the value's type, as in T-SQL, so
        /// that it still compares with a string parameter as a number. A nodes() row is the node's XML
        /// (json_each's value column); c.value(…) reads it with the node as the path's context.
        /// </summary>
        private static void RewriteXmlMethods(List<Token> t)
        {
            var nodeColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // c → T
            for (int i = 0; i < t.Count; i++)
            {
                if (!IsXmlMethod(t, i, "nodes", out int start, out int open, out int close)) continue;
                int alias = NextSig(t, close);
                if (alias >= 0 && t[alias].IsWord("AS")) alias = NextSig(t, alias);
                int columnOpen = alias < 0 ? -1 : NextSig(t, alias);
                if (columnOpen < 0 || !t[columnOpen].IsSymbol("(")) continue;
                int columnClose = MatchingParen(t, columnOpen);
                string table = t[alias].Text;
                nodeColumns[t[NextSig(t, columnOpen)].NameText] = table;
                var replacement = new List<Token> { Raw("json_each(xml_nodes(") };
                replacement.AddRange(t.GetRange(start, PrevSig(t, PrevSig(t, i)) - start + 1));
                replacement.Add(Raw(", "));
                replacement.AddRange(t.GetRange(open + 1, close - open - 1));
                replacement.Add(Raw(")) AS " + table));
                t.RemoveRange(start, columnClose - start + 1);
                t.InsertRange(start, replacement);
            }
            for (int i = 0; i < t.Count; i++)
            {
                bool exist = IsXmlMethod(t, i, "exist", out int start, out int open, out int close);
                if (!exist && !IsXmlMethod(t, i, "value", out start, out open, out close)) continue;
                var args = TSqlLexer.SplitOnCommas(t.GetRange(open + 1, close - open - 1));
                var receiver = t.GetRange(start, PrevSig(t, PrevSig(t, i)) - start + 1);
                var name = receiver.Where(x => !x.IsTrivia).LastOrDefault();
                string function = exist ? "xml_count" : "xml_value";
                if (!exist && name != null && nodeColumns.TryGetValue(name.NameText, out string table))
                {
                    function = "xml_node_value";
                    receiver = new List<Token> { Raw(table + ".value") };
                }
                string type = exist ? null : CastTypeFor(args[1].First(x => x.Kind == TokenKind.String).StringValue);
                var replacement = new List<Token> { Raw(exist ? "(xml_count(" : "CAST(" + function + "(") };
                replacement.AddRange(receiver);
                replacement.Add(Raw(", "));
                replacement.AddRange(args[0]);
                replacement.Add(Raw(exist ? ") > 0)" : ") AS " + type + ")"));
                t.RemoveRange(start, close - start + 1);
                t.InsertRange(start, replacement);

                int isnullOpen = PrevSig(t, start), isnull = isnullOpen < 0 ? -1 : PrevSig(t, isnullOpen);
                int comma = NextSig(t, start + replacement.Count - 1);
                if (exist || isnull < 0 || !t[isnull].IsWord("ISNULL") || !t[isnullOpen].IsSymbol("(") || comma < 0 || !t[comma].IsSymbol(",")) continue;
                t.Insert(MatchingParen(t, isnullOpen) + 1, Raw(" AS " + type + ")"));
                t.Insert(isnull, Raw("CAST("));
            }
        }

        /// <summary>
        /// Whether t[i] is the name of the xml method <paramref name="method"/> (x.method(…)); gives where
        /// its receiver x starts (a name, a.b, @var, or f(…) / (…)) and its parentheses.
        /// </summary>
        private static bool IsXmlMethod(List<Token> t, int i, string method, out int start, out int open, out int close)
        {
            start = open = close = -1;
            if (!t[i].IsWord(method)) return false;
            int dot = PrevSig(t, i), end = dot < 0 ? -1 : PrevSig(t, dot);
            open = NextSig(t, i);
            if (end < 0 || !t[dot].IsSymbol(".") || open < 0 || !t[open].IsSymbol("(")) return false;
            close = MatchingParen(t, open);
            if (t[end].IsSymbol(")"))
            {
                int depth = 0;
                for (start = end; start >= 0; start--)
                {
                    if (t[start].IsSymbol(")")) depth++;
                    else if (t[start].IsSymbol("(") && --depth == 0) break;
                }
                if (start > 0 && t[start - 1].Kind == TokenKind.Word) start--; // convert(xml, col).value(…)
            }
            else
            {
                start = end;
                for (int p = PrevSig(t, start), q = p < 0 ? -1 : PrevSig(t, p);
                     q >= 0 && t[p].IsSymbol(".") && t[q].Kind is TokenKind.Word or TokenKind.QuotedName; p = PrevSig(t, q), q = p < 0 ? -1 : PrevSig(t, p))
                    start = q;
            }
            return start >= 0 && close >= 0;
        }

        /// <summary>
        /// Locking hints are dropped with no effect on how SQLite locks, so NOLOCK, UPDLOCK,
        /// HOLDLOCK and the rest change nothing about reads or writes here.
        /// </summary>
        private static void RemoveTableHints(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].IsSymbol("(")) continue;
                int close = MatchingParen(t, i);
                if (close < 0) continue;
                var inside = t.GetRange(i + 1, close - i - 1).Where(x => !x.IsTrivia).ToList();
                bool onlyHints = inside.Count > 0 && inside.All(x => x.IsSymbol(",") || (x.Kind == TokenKind.Word && TableHints.Contains(x.Text)));
                if (!onlyHints) continue;
                int start = i;
                int prev = PrevSig(t, i);
                if (prev >= 0 && t[prev].IsWord("WITH")) start = prev;
                t.RemoveRange(start, close - start + 1);
                t.Insert(start, new Token(TokenKind.Space, " "));
                i = start;
            }
        }

        private static void RemoveSchemaPrefixes(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                bool isDbo = (t[i].Kind == TokenKind.Word || t[i].Kind == TokenKind.QuotedName) &&
                             t[i].NameText.Equals("dbo", StringComparison.OrdinalIgnoreCase);
                if (!isDbo) continue;
                int prev = PrevSig(t, i), dot = NextSig(t, i);
                if ((prev >= 0 && t[prev].IsSymbol(".")) || dot < 0 || !t[dot].IsSymbol(".")) continue;
                t.RemoveRange(i, dot - i + 1);
                i--;
            }
        }

        /// <summary>NVARCHAR(MAX) and the like: SQLite wants a number or nothing in a type's parentheses.</summary>
        private static void RemoveMaxLengths(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].IsWordIn("NVARCHAR", "VARCHAR", "VARBINARY")) continue;
                int open = NextSig(t, i);
                if (open < 0 || !t[open].IsSymbol("(")) continue;
                int max = NextSig(t, open);
                if (max < 0 || !t[max].IsWord("MAX")) continue;
                int close = NextSig(t, max);
                if (close < 0 || !t[close].IsSymbol(")")) continue;
                t.RemoveRange(open, close - open + 1);
            }
        }

        private static void RewriteFunctions(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind != TokenKind.Word) continue;
                int open = NextSig(t, i);
                if (open < 0 || !t[open].IsSymbol("(")) continue;
                int prev = PrevSig(t, i);
                if (prev >= 0 && t[prev].IsSymbol(".")) continue; // a column or table named like a function
                switch (t[i].Upper)
                {
                    // IFNULL does not convert its result to the first argument's type as SQL
                    // Server's ISNULL does; only an ISNULL around an xml value() gets a CAST, in
                    // RewriteXmlMethods.
                    case "ISNULL":
                        t[i] = Raw("IFNULL");
                        break;
                    case "COUNT_BIG":
                        t[i] = Raw("COUNT");
                        break;
                    case "SCOPE_IDENTITY":
                        t[i] = Raw("last_insert_rowid");
                        break;
                    case "GETUTCDATE": case "SYSUTCDATETIME": case "GETDATE": case "SYSDATETIME":
                    {
                        // The time comes back as text to the millisecond, where SQL Server gives a
                        // datetime (GETDATE) or a datetime2 with up to 100 ns precision
                        // (SYSDATETIME).
                        int close = MatchingParen(t, open);
                        if (close < 0) break;
                        bool utc = t[i].Upper.Contains("UTC");
                        t.RemoveRange(i, close - i + 1);
                        t.Insert(i, Raw(utc ? UtcNow : LocalNow));
                        break;
                    }
                    case "DATEDIFF":
                    {
                        int part = NextSig(t, open);
                        if (part >= 0 && t[part].Kind == TokenKind.Word) t[part] = new Token(TokenKind.String, "'" + t[part].Text + "'");
                        break;
                    }
                    case "CONVERT": case "TRY_CONVERT":
                    {
                        // The style argument is dropped, so a date or number style chosen in
                        // CONVERT has no effect. TRY_CONVERT becomes a plain CAST, so a value that
                        // fails to convert gives SQLite's CAST result (such as 0 for text cast to
                        // INTEGER) instead of NULL.
                        int close = MatchingParen(t, open);
                        if (close < 0) break;
                        var args = TSqlLexer.SplitOnCommas(t.GetRange(open + 1, close - open - 1));
                        if (args.Count < 2) break;
                        string type = TSqlLexer.Join(args[0]).Trim();
                        var replacement = new List<Token> { Raw("CAST"), new Token(TokenKind.Symbol, "(") };
                        replacement.AddRange(args[1]);
                        replacement.Add(Raw(" AS " + CastTypeFor(type)));
                        replacement.Add(new Token(TokenKind.Symbol, ")"));
                        t.RemoveRange(i, close - i + 1);
                        t.InsertRange(i, replacement);
                        break;
                    }
                    case "CAST": case "TRY_CAST":
                    {
                        int close = MatchingParen(t, open);
                        if (close < 0) break;
                        int depth = 0, asAt = -1;
                        for (int j = open + 1; j < close; j++)
                        {
                            if (t[j].IsSymbol("(")) depth++;
                            else if (t[j].IsSymbol(")")) depth--;
                            else if (depth == 0 && t[j].IsWord("AS")) asAt = j;
                        }
                        if (asAt < 0) break;
                        string type = TSqlLexer.Join(t.GetRange(asAt + 1, close - asAt - 1)).Trim();
                        t.RemoveRange(asAt + 1, close - asAt - 1);
                        t.Insert(asAt + 1, Raw(" " + CastTypeFor(type)));
                        // TRY_CAST likewise becomes CAST, with no NULL on a failed conversion.
                        t[i] = Raw("CAST");
                        break;
                    }
                }
            }
        }

        private static void RewriteSystemVariables(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind != TokenKind.Variable || !t[i].Text.StartsWith("@@")) continue;
                switch (t[i].Upper)
                {
                    // @@IDENTITY and SCOPE_IDENTITY() both become last_insert_rowid(), so SQL
                    // Server's difference between them (@@IDENTITY also sees rows a trigger
                    // inserts) is lost.
                    case "@@IDENTITY": t[i] = Raw("last_insert_rowid()"); break;
                    // SQLite's changes() counts only rows changed by the last INSERT, UPDATE or
                    // DELETE; SQL Server's @@ROWCOUNT also counts the rows a SELECT returns.
                    case "@@ROWCOUNT": t[i] = Raw("changes()"); break;
                    // Fixed at 0, where SQL Server gives the last statement's error number and the
                    // number of open transactions.
                    case "@@ERROR": case "@@TRANCOUNT": t[i] = Raw("0"); break;
                    // Every session gets the same 51 here; SQL Server gives each session its own
                    // id.
                    case "@@SPID": t[i] = Raw("51"); break;
                    // A fixed string in place of the server's own name.
                    case "@@SERVERNAME": t[i] = Raw("'127.0.0.1'"); break;
                }
            }
        }

        private static void RewriteTop(List<Token> t)
        {
            while (true)
            {
                int top = -1;
                for (int i = 0; i < t.Count && top < 0; i++)
                {
                    if (!t[i].IsWord("TOP")) continue;
                    int prev = PrevSig(t, i);
                    if (prev >= 0 && t[prev].IsWordIn("SELECT", "DISTINCT", "ALL")) top = i;
                }
                if (top < 0) return;

                int valueStart = NextSig(t, top);
                if (valueStart < 0) return;
                int valueEnd = t[valueStart].IsSymbol("(") ? MatchingParen(t, valueStart) : valueStart;
                if (valueEnd < 0) return;
                string limit = TSqlLexer.Join(t.GetRange(valueStart, valueEnd - valueStart + 1));
                int removeEnd = valueEnd;
                int after = NextSig(t, valueEnd);
                // PERCENT and WITH TIES are dropped: TOP 10 PERCENT returns 10 rows, not ten
                // percent of them, and rows tied with the last one are not added.
                if (after >= 0 && t[after].IsWord("PERCENT")) removeEnd = after;
                after = NextSig(t, removeEnd);
                if (after >= 0 && t[after].IsWord("WITH") && NextSig(t, after) >= 0 && t[NextSig(t, after)].IsWord("TIES"))
                    removeEnd = NextSig(t, after);
                t.RemoveRange(top, removeEnd - top + 1);
                t.Insert(top, new Token(TokenKind.Space, " "));

                // LIMIT goes at the end of this SELECT: before the ')' that closes it, or at the end.
                int depth = 0, end = t.Count;
                for (int j = top; j < t.Count; j++)
                {
                    if (t[j].IsSymbol("(")) depth++;
                    else if (t[j].IsSymbol(")")) { if (depth == 0) { end = j; break; } depth--; }
                    else if (depth == 0 && t[j].IsSymbol(";")) { end = j; break; }
                }
                t.Insert(end, Raw(" LIMIT " + limit + " "));
            }
        }

        /// <summary>
        /// OUTER APPLY (SELECT expr [AS] name, … [FROM …]) alias: SQLite has no lateral join, so the apply
        /// goes and each alias.name becomes the scalar subquery (SELECT expr FROM …), or (expr) without
        /// FROM. That holds for applies of at most one row per outer row, which is what callers send.
        /// </summary>
        private static void RewriteOuterApply(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].IsWord("OUTER")) continue;
                int apply = NextSig(t, i), open = apply < 0 ? -1 : NextSig(t, apply);
                if (apply < 0 || !t[apply].IsWord("APPLY") || open < 0 || !t[open].IsSymbol("(")) continue;
                int close = MatchingParen(t, open), select = NextSig(t, open), alias = close < 0 ? -1 : NextSig(t, close);
                if (alias >= 0 && t[alias].IsWord("AS")) alias = NextSig(t, alias);
                if (select < 0 || !t[select].IsWord("SELECT") || alias < 0 || t[alias].Kind is not (TokenKind.Word or TokenKind.QuotedName)) continue;

                int list = NextSig(t, select), from = close, depth = 0;
                if (t[list].IsWordIn("DISTINCT", "ALL")) list = NextSig(t, list);
                for (int j = list; j < close && from == close; j++)
                {
                    if (t[j].IsSymbol("(")) depth++;
                    else if (t[j].IsSymbol(")")) depth--;
                    else if (depth == 0 && t[j].IsWord("FROM")) from = j;
                }
                var columns = new Dictionary<string, List<Token>>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in TSqlLexer.SplitOnCommas(t.GetRange(list, from - list)))
                {
                    var sig = TSqlLexer.Significant(item);
                    if (sig.Count == 0 || sig[^1].Kind is not (TokenKind.Word or TokenKind.QuotedName)) continue;
                    int end = sig.Count > 1 && sig[^2].IsWord("AS") ? sig.Count - 2
                            : sig.Count > 1 && (sig[^2].Kind != TokenKind.Symbol || sig[^2].IsSymbol(")")) ? sig.Count - 1 : sig.Count;
                    var expression = new List<Token> { new Token(TokenKind.Symbol, "(") };
                    if (from < close) expression.AddRange(t.GetRange(select, list - select).Append(new Token(TokenKind.Space, " ")));
                    expression.AddRange(sig.Take(end).SelectMany(x => new[] { x, new Token(TokenKind.Space, " ") }));
                    if (from < close) expression.AddRange(t.GetRange(from, close - from));
                    expression.Add(new Token(TokenKind.Symbol, ")"));
                    columns[sig[^1].NameText] = expression;
                }

                string name = t[alias].NameText;
                t.RemoveRange(i, alias - i + 1);
                t.Insert(i, new Token(TokenKind.Space, " "));
                for (int j = 0; j < t.Count; j++)
                {
                    if (t[j].Kind is not (TokenKind.Word or TokenKind.QuotedName) || !t[j].NameText.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                    int dot = NextSig(t, j), column = dot < 0 ? -1 : NextSig(t, dot);
                    if (column < 0 || !t[dot].IsSymbol(".") || !columns.TryGetValue(t[column].NameText, out var expression)) continue;
                    t.RemoveRange(j, column - j + 1);
                    t.InsertRange(j, expression);
                    j += expression.Count - 1;
                }
                i = -1; // the next apply, its references now in place
            }
        }

        private static void RewriteStringConcatenation(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                // + turns into || only beside a string literal. Two string columns or variables
                // joined by + stay an addition, which SQLite does numerically, while SQL Server
                // concatenates them.
                if (!t[i].IsSymbol("+")) continue;
                int prev = PrevSig(t, i), next = NextSig(t, i);
                if ((prev >= 0 && t[prev].Kind == TokenKind.String) || (next >= 0 && t[next].Kind == TokenKind.String))
                    t[i] = new Token(TokenKind.Symbol, "||");
            }
        }

        private static void RewriteCompoundAssignments(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].IsSymbol("|=") && !t[i].IsSymbol("&=")) continue;
                int column = PrevSig(t, i), depth = 0, end = i + 1;
                for (; end < t.Count; end++)
                {
                    if (t[end].IsSymbol("(")) depth++;
                    else if (t[end].IsSymbol(")") && --depth < 0) break;
                    else if (depth == 0 && (t[end].IsSymbol(",") || t[end].IsSymbol(";") || t[end].IsWordIn("WHERE", "FROM"))) break;
                }
                t.Insert(end, Raw(")"));
                t[i] = Raw($"= {t[column].Text} {t[i].Text[0]} (");
            }
        }

        /// <summary>
        /// SQL Server updates the rows its FROM names the target by; SQLite joins a FROM's copy of the
        /// target as another table, so the two are tied by rowid.
        /// </summary>
        private static void CorrelateUpdateFrom(List<Token> t)
        {
            int first = NextSig(t, -1), target = first < 0 ? -1 : NextSig(t, first);
            if (target < 0 || !t[first].IsWord("UPDATE") || t[target].Kind is not (TokenKind.Word or TokenKind.QuotedName)) return;
            int depth = 0, from = -1, where = -1, end = t.Count;
            for (int j = target + 1; j < t.Count; j++)
            {
                if (t[j].IsSymbol("(")) depth++;
                else if (t[j].IsSymbol(")")) depth--;
                else if (depth == 0 && t[j].IsSymbol(";")) { end = j; break; }
                else if (depth == 0 && from < 0 && t[j].IsWord("FROM")) from = j;
                else if (depth == 0 && from >= 0 && t[j].IsWord("WHERE")) where = j;
            }
            string alias = null;
            for (int j = from + 1; from >= 0 && j < (where < 0 ? end : where) && alias == null; j++)
            {
                if (t[j].Kind is not (TokenKind.Word or TokenKind.QuotedName) || !t[j].NameText.Equals(t[target].NameText, StringComparison.OrdinalIgnoreCase)) continue;
                int a = NextSig(t, j);
                if (a >= 0 && t[a].IsWord("AS")) a = NextSig(t, a);
                if (a >= 0 && t[a].Kind is (TokenKind.Word or TokenKind.QuotedName) && !t[a].IsWordIn("INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "JOIN", "ON", "WHERE"))
                    alias = t[a].Text;
            }
            if (alias == null) return;
            string link = $"{t[target].Text}.rowid = {alias}.rowid";
            if (where < 0) { t.Insert(end, Raw(" WHERE " + link + " ")); return; }
            t.Insert(end, Raw(") AND " + link + " "));
            t.Insert(where + 1, Raw(" ("));
        }

        private static void AddMissingFromOrInto(List<Token> t)
        {
            int first = NextSig(t, -1);
            if (first < 0) return;
            int next = NextSig(t, first);
            if (next < 0 || (t[next].Kind != TokenKind.Word && t[next].Kind != TokenKind.QuotedName)) return;
            if (t[first].IsWord("DELETE") && !t[next].IsWordIn("FROM", "TOP"))
                t.Insert(next, Raw("FROM "));
            else if (t[first].IsWord("INSERT") && !t[next].IsWordIn("INTO", "OR"))
                t.Insert(next, Raw("INTO "));
        }
    }
}
