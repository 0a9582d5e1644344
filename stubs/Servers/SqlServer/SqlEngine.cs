// Part of the SQL Server stand-in (TDS over SQLite): runs T-SQL batches and stored procedures against a
// store. SQLite runs the data statements (after TSqlRewriter); the engine itself runs what SQLite has no
// notion of: CREATE/ALTER/DROP PROCEDURE, CREATE TYPE … AS TABLE, DECLARE, SET @x = …, SELECT @x = …,
// EXEC (procedures, sp_executesql, dynamic SQL), RETURN, RAISERROR, THROW, IF … ELSE, BEGIN … END
// blocks and table variables. WHILE and cursors are not supported and say so; of MERGE, only an insert of
// the rows that have no match runs (TSqlRewriter).
using System.Text.RegularExpressions;

namespace StandIns.SqlServer
{
    internal sealed class Variable
    {
        public string Name;          // without '@'
        public string Type;          // declared type, null when unknown (sp_executesql)
        public object Value;         // SQLite-style value
        public TvpTable Table;       // a table-valued parameter
    }

    internal sealed class Scope
    {
        public readonly Dictionary<string, Variable> Vars = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> TempTables = new List<string>();
        public string ProcName = "";
        public int Depth;            // 0 = the client's batch; > 0 inside a procedure or sp_executesql

        public (bool Found, object Value) Lookup(string name) =>
            Vars.TryGetValue(name, out var v) ? (true, v.Value) : (false, null);

        public Variable Get(string nameWithAt)
        {
            if (!Vars.TryGetValue(nameWithAt.TrimStart('@'), out var v))
                throw new SqlErrorException(137, $"Must declare the scalar variable \"{nameWithAt}\".", 15);
            return v;
        }
    }

    /// <summary>An argument of a procedure call, from an RPC request or an EXEC statement.</summary>
    internal sealed class CallArgument
    {
        public string Name;          // as given (may carry '@' and trailing spaces); null when positional
        public object Value;         // .NET or SQLite value; a TvpTable for a table-valued parameter
        public bool IsOutput;
        public bool IsDefault;
    }

    internal sealed class SqlEngine
    {
        private const int MaxNesting = 32;

        private static readonly HashSet<string> StatementKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "REPLACE", "WITH", "CREATE", "ALTER", "DROP", "PRAGMA",
            "VACUUM", "ANALYZE", "ATTACH", "DETACH", "REINDEX", "EXPLAIN", "VALUES", "SAVEPOINT", "RELEASE",
        };

        private readonly SqlStore _store;
        private readonly IResultSink _sink;

        public SqlEngine(SqlStore store, IResultSink sink)
        {
            _store = store;
            _sink = sink;
        }

        // ---- entry points ------------------------------------------------------------------------

        /// <summary>Runs a batch of T-SQL text; returns the RETURN status (0 without RETURN).</summary>
        public int RunBatch(string sql, Scope scope)
        {
            try
            {
                return RunStatements(TSqlLexer.SplitStatements(TSqlLexer.Tokenize(sql)), scope);
            }
            finally
            {
                // Temporary tables and table variables of the scope are dropped when the batch
                // ends, so a #table made in one client batch is gone by the next. SQL Server, by
                // contrast, keeps a session's local temporary table until it is dropped or the
                // connection closes.
                DropTempTables(scope);
            }
        }

        /// <summary>Calls a procedure (or sp_executesql) by name; output arguments get their values back.</summary>
        public int CallProcedure(string name, List<CallArgument> args, int depth)
        {
            if (depth > MaxNesting)
                throw new SqlErrorException(217, $"Maximum stored procedure, function, trigger, or view nesting level exceeded (limit {MaxNesting}).");
            // Only the last part of the name counts, so dbo.p and another schema's p reach the
            // same procedure here, whereas in SQL Server the schema selects the object.
            name = StripSchema(name);
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                return ExecuteSql(args, depth);
            if (!_store.Procedures.TryGetValue(name, out var proc))
                throw new SqlErrorException(2812, $"Could not find stored procedure '{name}'.");

            var scope = new Scope { ProcName = proc.Name, Depth = depth };
            var bound = BindArguments(proc, args);
            try
            {
                foreach (var p in proc.Parameters)
                {
                    var v = new Variable { Name = p.Name, Type = p.Type };
                    if (bound.TryGetValue(p, out var arg) && !arg.IsDefault)
                    {
                        if (arg.Value is TvpTable table) { v.Table = table; CreateTempTable(p.Name, table, p.Type, scope); }
                        else v.Value = SqlValues.ToDeclared(arg.Value, p.Type);
                    }
                    else if (p.DefaultExpression != null)
                        v.Value = SqlValues.ToDeclared(Evaluate(p.DefaultExpression, new Scope()), p.Type);
                    else if (p.IsReadOnly)
                        CreateTempTable(p.Name, new TvpTable { TypeName = p.Type }, p.Type, scope);
                    else
                        throw new SqlErrorException(201, $"Procedure or function '{proc.Name}' expects parameter '@{p.Name}', which was not supplied.");
                    scope.Vars[p.Name] = v;
                }

                int status = RunStatements(proc.Body, scope);
                foreach (var (p, arg) in bound)
                    if (arg.IsOutput) arg.Value = scope.Vars[p.Name].Value;
                return status;
            }
            catch (SqlErrorException e)
            {
                if (string.IsNullOrEmpty(e.ProcName)) e.ProcName = proc.Name;
                throw;
            }
            finally
            {
                DropTempTables(scope);
            }
        }

        private static Dictionary<ProcedureParameter, CallArgument> BindArguments(ProcedureDefinition proc, List<CallArgument> args)
        {
            var bound = new Dictionary<ProcedureParameter, CallArgument>();
            int position = 0;
            foreach (var arg in args)
            {
                ProcedureParameter p;
                string given = arg.Name?.Trim();
                if (!string.IsNullOrEmpty(given))
                {
                    string bare = given.TrimStart('@');
                    p = proc.Parameters.FirstOrDefault(x => x.Name.Equals(bare, StringComparison.OrdinalIgnoreCase))
                        ?? throw new SqlErrorException(8145, $"@{bare} is not a parameter for procedure {proc.Name}.", 11);
                }
                else
                {
                    if (position >= proc.Parameters.Count)
                        throw new SqlErrorException(8144, $"Procedure or function {proc.Name} has too many arguments specified.");
                    p = proc.Parameters[position++];
                }
                if (arg.IsOutput && !p.IsOutput)
                    throw new SqlErrorException(8162, $"The formal parameter \"@{p.Name}\" was not declared as an OUTPUT parameter, but the actual parameter passed in requested output.");
                bound[p] = arg;
            }
            return bound;
        }

        /// <summary>sp_executesql: @stmt, @params (declarations, not needed here), then the named values.</summary>
        private int ExecuteSql(List<CallArgument> args, int depth)
        {
            var scope = new Scope { Depth = depth };
            string statement = null;
            int position = 0;
            var values = new List<CallArgument>();
            foreach (var arg in args)
            {
                string name = arg.Name?.Trim().TrimStart('@') ?? "";
                if ((name.Length == 0 && position == 0) || name.Equals("stmt", StringComparison.OrdinalIgnoreCase)) { statement = SqlValues.ToText(arg.Value); position++; }
                else if ((name.Length == 0 && position == 1) || name.Equals("params", StringComparison.OrdinalIgnoreCase)) position++;
                else values.Add(arg);
            }
            if (statement == null)
                throw new SqlErrorException(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
            try
            {
                // The @params declarations were skipped, so each value is stored as passed, with
                // no declared type (Type stays null). SQL Server instead converts each argument to
                // the type declared for it in @params.
                foreach (var arg in values)
                {
                    string name = arg.Name?.Trim().TrimStart('@') ?? "";
                    var v = new Variable { Name = name };
                    if (arg.Value is TvpTable table) { v.Table = table; CreateTempTable(name, table, table.TypeName, scope); }
                    else v.Value = SqlValues.ToSqlite(arg.Value);
                    scope.Vars[name] = v;
                }
                int status = RunBatch(statement, scope);
                foreach (var arg in values)
                    if (arg.IsOutput) arg.Value = scope.Vars[arg.Name.Trim().TrimStart('@')].Value;
                return status;
            }
            finally
            {
                DropTempTables(scope);
            }
        }

        // ---- statements --------------------------------------------------------------------------

        private int RunStatements(List<List<Token>> statements, Scope scope)
        {
            try
            {
                for (int i = 0; i < statements.Count;) RunNext(statements, ref i, scope, true);
                return 0;
            }
            catch (ReturnSignal r)
            {
                return r.Status;
            }
        }

        /// <summary>
        /// Runs (or, with <paramref name="run"/> false, passes over) the statement at <paramref name="i"/>:
        /// IF condition with its statement and ELSE statement, a BEGIN … END block, or a plain statement.
        /// </summary>
        private void RunNext(List<List<Token>> statements, ref int i, Scope scope, bool run)
        {
            var sig = TSqlLexer.Significant(statements[i]);
            int at = i++;
            if (sig[0].IsWord("IF"))
            {
                if (i == statements.Count) throw new SqlErrorException(102, "Incorrect syntax near 'IF'.", 15);
                bool condition = run && Evaluate(SpacedTokens(sig.Skip(1)), scope) is long value && value != 0;
                RunNext(statements, ref i, scope, condition);
                if (i < statements.Count && IsBlockWord(statements[i], "ELSE"))
                {
                    i++;
                    if (i == statements.Count) throw new SqlErrorException(102, "Incorrect syntax near 'ELSE'.", 15);
                    RunNext(statements, ref i, scope, run && !condition);
                }
            }
            else if (IsBlockWord(statements[at], "BEGIN"))
            {
                while (i < statements.Count && !IsBlockWord(statements[i], "END")) RunNext(statements, ref i, scope, run);
                if (i == statements.Count) throw new SqlErrorException(102, "Incorrect syntax near 'BEGIN'.", 15);
                i++;
            }
            else if (IsBlockWord(statements[at], "ELSE") || IsBlockWord(statements[at], "END"))
                throw new SqlErrorException(156, $"Incorrect syntax near the keyword '{sig[0].Upper}'.", 15);
            else if (run)
                RunStatement(statements[at], scope, at == 0);
        }

        private static bool IsBlockWord(List<Token> statement, string word)
        {
            var sig = TSqlLexer.Significant(statement);
            return sig.Count == 1 && sig[0].IsWord(word);
        }

        private void RunStatement(List<Token> statement, Scope scope, bool first)
        {
            var sig = TSqlLexer.Significant(statement);
            if (sig.Count == 0) return;
            var head = sig[0];
            string keyword = head.Kind == TokenKind.Word ? head.Upper : "";
            switch (keyword)
            {
                case "CREATE": case "ALTER":
                    if (sig.Take(5).Any(t => t.IsWordIn("PROC", "PROCEDURE"))) { DefineProcedure(statement); return; }
                    if (sig.Count > 1 && sig[1].IsWord("TYPE")) { DefineTableType(statement); return; }
                    if (sig.Count > 1 && sig[1].IsWordIn("FUNCTION")) { DefineFunction(statement, sig); return; }
                    if (sig.Count > 2 && sig[1].IsWord("TABLE") && sig[2].Text.StartsWith('#')) scope.TempTables.Add(Quoted(sig[2].Text));
                    break;
                case "DROP":
                    if (sig.Count > 1 && sig[1].IsWordIn("PROC", "PROCEDURE", "TYPE")) { Drop(sig); return; }
                    break;
                case "DECLARE": Declare(sig, scope); return;
                case "SET": Set(sig, scope); return;
                case "SELECT":
                    if (TryAssigningSelect(statement, scope)) return;
                    break;
                case "EXEC": case "EXECUTE": Exec(sig, 1, scope); return;
                case "RETURN":
                {
                    object status = sig.Count > 1 ? Evaluate(statement.SkipWhile(t => t != head).Skip(1), scope) : 0L;
                    throw new ReturnSignal(status == null ? 0 : Convert.ToInt32(SqlValues.ToDeclared(status, "int")));
                }
                case "RAISERROR": RaiseError(sig, scope); return;
                case "THROW": Throw(sig, scope); return;
                // PRINT sends nothing to the client and USE does not change the database here. SQL
                // Server returns the PRINT text as an informational message and switches the
                // database context on USE.
                case "PRINT": case "GO": case "USE": case "COMMIT": case "ROLLBACK": case "SAVE":
                    return; // transactions are not modelled: every statement commits at once
                case "BEGIN":
                    if (sig.Count > 1 && sig[1].IsWordIn("TRAN", "TRANSACTION", "DISTRIBUTED")) return;
                    throw SqlErrorException.NotSupported("BEGIN TRY and the like");
                case "MERGE": RunSqlite(statement, scope); return;
                case "WHILE": case "GOTO": case "WAITFOR": case "BREAK":
                case "CONTINUE": case "OPEN": case "FETCH": case "CLOSE": case "DEALLOCATE":
                    throw SqlErrorException.NotSupported($"{keyword} statements");
            }

            // A batch may start with a bare procedure name, as in "proc_name" or "dbo.proc_name 1, 2".
            if (first && (head.Kind == TokenKind.QuotedName || (head.Kind == TokenKind.Word && !StatementKeywords.Contains(keyword))))
            {
                Exec(sig, 0, scope);
                return;
            }
            RunSqlite(statement, scope);
        }

        /// <summary>A table-valued parameter or table variable used as a table (FROM @list) reads its temporary table.</summary>
        private static IEnumerable<Token> WithTables(IEnumerable<Token> tokens, Scope scope) =>
            tokens.Select(t =>
                t.Kind == TokenKind.Variable && !t.Text.StartsWith("@@") && scope.Vars.TryGetValue(t.Text.Substring(1), out var v) && v.Table != null
                    ? new Token(TokenKind.QuotedName, $"temp.\"{v.Name}\"")
                    : t);

        /// <summary>A statement (or expression) of the scope rewritten for SQLite with the store's functions.</summary>
        private string ToSqlite(IEnumerable<Token> tokens, Scope scope, bool isStatement = true) =>
            TSqlRewriter.ToSqlite(WithTables(tokens, scope), isStatement, _store.TableFunctions, _store.XmlFunctions);

        private void RunSqlite(List<Token> statement, Scope scope)
        {
            string sql = ToSqlite(statement, scope);
            bool inProc = scope.Depth > 0;
            _store.Execute(sql, scope.Lookup, rs => _sink.ResultSet(rs, inProc), (n, cmd) => _sink.RowsAffected(n, cmd, inProc));
        }

        private object Evaluate(IEnumerable<Token> expression, Scope scope) =>
            _store.Evaluate(ToSqlite(expression, scope, false), scope.Lookup);

        private object Evaluate(string expression, Scope scope) =>
            Evaluate(TSqlLexer.Tokenize(expression), scope);

        private void DefineProcedure(List<Token> statement)
        {
            var proc = ProcedureDefinition.Parse(statement, out bool replace);
            if (!replace && _store.Procedures.ContainsKey(proc.Name))
                throw new SqlErrorException(2714, $"There is already an object named '{proc.Name}' in the database.");
            _store.Procedures[proc.Name] = proc;
        }

        private void DefineTableType(List<Token> statement)
        {
            var type = TableTypeDefinition.Parse(statement);
            if (_store.TableTypes.ContainsKey(type.Name))
                throw new SqlErrorException(219, $"The type '{type.Name}' already exists, or you do not have permission to create it.");
            _store.TableTypes[type.Name] = type;
        }

        /// <summary>
        /// A scalar function: CREATE FUNCTION name (@p type, …) RETURNS type AS RETURN (expression);
        /// the expression (often a sub-select) is evaluated with the call's arguments bound. An inline
        /// table-valued one (… RETURNS TABLE AS RETURN (SELECT …)) is kept as tokens for the rewriter
        /// to put in place of name(args) after FROM or JOIN.
        /// </summary>
        private void DefineFunction(List<Token> statement, List<Token> sig)
        {
            int open = sig.FindIndex(t => t.Text == "(");
            int returns = sig.FindIndex(t => t.IsWord("RETURNS"));
            int body = sig.FindIndex(returns, t => t.IsWord("RETURN"));
            if (open == -1 || returns == -1 || body == -1)
                throw SqlErrorException.NotSupported("CREATE FUNCTION other than name (@p type, …) RETURNS type AS RETURN (expression)");
            string name = sig.Take(open).Last(t => t.Kind is TokenKind.Word or TokenKind.QuotedName).NameText;
            var parameters = sig.Skip(open).Take(returns - open).Where(t => t.Kind == TokenKind.Variable).Select(t => t.Text.Substring(1)).ToArray();
            var bodyTokens = statement.Skip(statement.IndexOf(sig[body]) + 1).ToList();
            if (sig[returns + 1].IsWord("TABLE"))
                _store.TableFunctions[name] = new TableFunction(parameters, bodyTokens);
            else
                _store.DefineFunction(name, parameters, TSqlRewriter.ToSqlite(bodyTokens, false, _store.TableFunctions));
            if (sig[returns + 1].IsWord("XML")) _store.XmlFunctions.Add(name);
        }

        private void Drop(List<Token> sig)
        {
            bool isType = sig[1].IsWord("TYPE");
            int k = 2;
            bool ifExists = sig.Count > 3 && sig[2].IsWord("IF") && sig[3].IsWord("EXISTS");
            if (ifExists) k = 4;
            foreach (var part in TSqlLexer.SplitOnCommas(sig.Skip(k)))
            {
                var nameToken = part.LastOrDefault(t => t.Kind is TokenKind.Word or TokenKind.QuotedName);
                if (nameToken == null) continue;
                bool removed = isType ? _store.TableTypes.Remove(nameToken.NameText) : _store.Procedures.Remove(nameToken.NameText);
                if (!removed && !ifExists)
                    throw new SqlErrorException(3701, $"Cannot drop the {(isType ? "type" : "procedure")} '{nameToken.NameText}', because it does not exist or you do not have permission.", 11);
            }
        }

        private void Declare(List<Token> sig, Scope scope)
        {
            foreach (var part in TSqlLexer.SplitOnCommas(sig.Skip(1)))
            {
                if (part.Count == 0) continue;
                if (part[0].Kind != TokenKind.Variable) throw SqlErrorException.NotSupported("DECLARE of cursors");
                int k = 1;
                if (k < part.Count && part[k].IsWord("AS")) k++;
                if (k < part.Count && part[k].IsWord("TABLE"))
                {
                    // A table variable is a temporary table named after it, dropped when the scope ends.
                    var table = new Variable { Name = part[0].Text.Substring(1), Type = "TABLE", Table = new TvpTable() };
                    string quoted = Quoted(table.Name);
                    RunPlain($"CREATE TEMP TABLE {quoted} {TSqlRewriter.ToSqlite(SpacedTokens(part.Skip(k + 1)), false)}");
                    scope.TempTables.Add(quoted);
                    scope.Vars[table.Name] = table;
                    continue;
                }
                int eq = part.FindIndex(k, t => t.IsSymbol("="));
                string type = string.Concat(part.Skip(k).Take((eq < 0 ? part.Count : eq) - k).Select(t => t.Text));
                var v = new Variable { Name = part[0].Text.Substring(1), Type = type };
                if (eq >= 0) v.Value = SqlValues.ToDeclared(Evaluate(SpacedTokens(part.Skip(eq + 1)), scope), type);
                scope.Vars[v.Name] = v;
            }
        }

        private void Set(List<Token> sig, Scope scope)
        {
            // Options such as NOCOUNT or XACT_ABORT are accepted and then ignored, so they change
            // nothing in this engine, while SQL Server applies them to the session.
            if (sig.Count < 3 || sig[1].Kind != TokenKind.Variable) return; // SET NOCOUNT ON and other options
            var v = scope.Get(sig[1].Text);
            IEnumerable<Token> expression;
            if (sig[2].IsSymbol("="))
                expression = SpacedTokens(sig.Skip(3));
            else if (sig.Count > 3 && sig[3].IsSymbol("=") && sig[2].Text is "+" or "-" or "*" or "/")
                expression = TSqlLexer.Tokenize($"{sig[1].Text} {sig[2].Text} (").Concat(SpacedTokens(sig.Skip(4))).Append(new Token(TokenKind.Symbol, ")"));
            else
                throw new SqlErrorException(102, $"Incorrect syntax near '{sig[2].Text}'.", 15);
            v.Value = SqlValues.ToDeclared(Evaluate(expression, scope), v.Type);
        }

        /// <summary>SELECT @a = expr, @b = expr [FROM …]: runs the query, the last row assigns.</summary>
        private bool TryAssigningSelect(List<Token> statement, Scope scope)
        {
            var sig = TSqlLexer.Significant(statement);
            int k = 1;
            if (k < sig.Count && sig[k].IsWordIn("DISTINCT", "ALL")) k++;
            if (k < sig.Count && sig[k].IsWord("TOP"))
            {
                k++;
                if (k < sig.Count && sig[k].IsSymbol("("))
                {
                    int depth = 0;
                    for (; k < sig.Count; k++)
                    {
                        if (sig[k].IsSymbol("(")) depth++;
                        else if (sig[k].IsSymbol(")") && --depth == 0) break;
                    }
                }
                k++;
            }
            if (k + 1 >= sig.Count || sig[k].Kind != TokenKind.Variable || !sig[k + 1].IsSymbol("=")) return false;

            // select list: up to the first top-level clause keyword
            int end = k, level = 0;
            for (; end < sig.Count; end++)
            {
                if (sig[end].IsSymbol("(")) level++;
                else if (sig[end].IsSymbol(")")) level--;
                else if (level == 0 && sig[end].IsWordIn("FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "LIMIT", "INTO")) break;
            }
            var targets = new List<Variable>();
            var rebuilt = new List<Token>(SpacedTokens(sig.Take(k)));
            bool firstItem = true;
            foreach (var item in TSqlLexer.SplitOnCommas(sig.Skip(k).Take(end - k)))
            {
                if (item.Count < 3 || item[0].Kind != TokenKind.Variable || !item[1].IsSymbol("="))
                    throw new SqlErrorException(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
                targets.Add(scope.Get(item[0].Text));
                if (!firstItem) rebuilt.Add(new Token(TokenKind.Symbol, ","));
                rebuilt.Add(new Token(TokenKind.Space, " "));
                rebuilt.AddRange(SpacedTokens(item.Skip(2)));
                firstItem = false;
            }
            rebuilt.Add(new Token(TokenKind.Space, " "));
            rebuilt.AddRange(SpacedTokens(sig.Skip(end)));

            var rows = _store.QueryRaw(ToSqlite(rebuilt, scope), scope.Lookup);
            if (rows.Count == 0) return true;
            var last = rows[^1];
            for (int i = 0; i < targets.Count; i++) targets[i].Value = SqlValues.ToDeclared(last[i], targets[i].Type);
            return true;
        }

        /// <summary>EXEC [@rc =] name [arg, …] | EXEC (sql) — <paramref name="k"/> is where the call starts.</summary>
        private void Exec(List<Token> sig, int k, Scope scope)
        {
            Variable statusTarget = null;
            if (k + 1 < sig.Count && sig[k].Kind == TokenKind.Variable && sig[k + 1].IsSymbol("="))
            {
                statusTarget = scope.Get(sig[k].Text);
                k += 2;
            }
            if (k < sig.Count && sig[k].IsSymbol("("))
            {
                string dynamicSql = SqlValues.ToText(Evaluate(SpacedTokens(sig.Skip(k)), scope));
                RunBatch(dynamicSql ?? "", new Scope { Depth = scope.Depth + 1 });
                return;
            }

            var nameParts = new List<string>();
            while (k < sig.Count && (sig[k].Kind == TokenKind.Word || sig[k].Kind == TokenKind.QuotedName))
            {
                nameParts.Add(sig[k].NameText);
                k++;
                if (k < sig.Count && sig[k].IsSymbol(".")) k++;
                else break;
            }
            if (nameParts.Count == 0) throw new SqlErrorException(102, "Incorrect syntax near 'EXEC'.", 15);

            var args = new List<CallArgument>();
            var outputTargets = new Dictionary<CallArgument, Variable>();
            if (k < sig.Count)
            {
                foreach (var part in TSqlLexer.SplitOnCommas(sig.Skip(k)))
                {
                    if (part.Count == 0) throw new SqlErrorException(102, "Incorrect syntax near ','.", 15);
                    var arg = new CallArgument();
                    var expression = part;
                    if (part.Count > 2 && part[0].Kind == TokenKind.Variable && part[1].IsSymbol("="))
                    {
                        arg.Name = part[0].Text;
                        expression = part.Skip(2).ToList();
                    }
                    if (expression.Count > 1 && expression[^1].IsWordIn("OUT", "OUTPUT"))
                    {
                        arg.IsOutput = true;
                        expression = expression.Take(expression.Count - 1).ToList();
                    }
                    if (expression.Count == 1 && expression[0].IsWord("DEFAULT"))
                        arg.IsDefault = true;
                    else if (expression.Count == 1 && expression[0].Kind == TokenKind.Variable && !expression[0].Text.StartsWith("@@"))
                    {
                        var v = scope.Get(expression[0].Text);
                        arg.Value = v.Table ?? v.Value;
                        if (arg.IsOutput) outputTargets[arg] = v;
                    }
                    else if (arg.IsOutput)
                        throw new SqlErrorException(179, "Cannot use the OUTPUT option when passing a constant to a stored procedure.", 15);
                    else
                        arg.Value = Evaluate(SpacedTokens(expression), scope);
                    args.Add(arg);
                }
            }

            int status = CallProcedure(nameParts[^1], args, scope.Depth + 1);
            foreach (var (arg, v) in outputTargets) v.Value = SqlValues.ToDeclared(arg.Value, v.Type);
            if (statusTarget != null) statusTarget.Value = (long)status;
        }

        private void RaiseError(List<Token> sig, Scope scope)
        {
            var inner = sig.Count > 2 && sig[1].IsSymbol("(") ? sig.Skip(2).Take(sig.Count - 3) : sig.Skip(1);
            var parts = TSqlLexer.SplitOnCommas(inner);
            // A numeric first argument is only turned into text and raised as error 50000. SQL
            // Server instead looks such a message id up in sys.messages.
            string message = SqlValues.ToText(Evaluate(SpacedTokens(parts[0]), scope)) ?? "";
            int severity = parts.Count > 1 ? Convert.ToInt32(Evaluate(SpacedTokens(parts[1]), scope) ?? 16L) : 16;
            int state = parts.Count > 2 ? Convert.ToInt32(Evaluate(SpacedTokens(parts[2]), scope) ?? 1L) : 1;
            if (parts.Count > 3)
            {
                var values = parts.Skip(3).Select(p => SqlValues.ToText(Evaluate(SpacedTokens(p), scope)) ?? "(null)").ToList();
                int next = 0;
                // Each placeholder is replaced by the argument's text as it is, so width,
                // precision and flags (as in %5d or %.3s) are ignored, while SQL Server applies
                // them when formatting the message.
                message = Regex.Replace(message, "%[-+ 0#]*\\d*(?:\\.\\d+)?(?:I64)?[disuxXoc]", m => next < values.Count ? values[next++] : m.Value);
            }
            // A severity of 10 or lower makes the statement do nothing at all, whereas SQL Server
            // still sends such a message to the client as an informational message.
            if (severity >= 11)
                throw new SqlErrorException(50000, message, (byte)Math.Min(severity, 25), (byte)state);
        }

        private void Throw(List<Token> sig, Scope scope)
        {
            var parts = TSqlLexer.SplitOnCommas(sig.Skip(1));
            if (parts.Count < 3) throw SqlErrorException.NotSupported("THROW without arguments");
            int number = Convert.ToInt32(Evaluate(SpacedTokens(parts[0]), scope));
            string message = SqlValues.ToText(Evaluate(SpacedTokens(parts[1]), scope)) ?? "";
            int state = Convert.ToInt32(Evaluate(SpacedTokens(parts[2]), scope));
            throw new SqlErrorException(number, message, 16, (byte)state);
        }

        // ---- table-valued parameters -------------------------------------------------------------

        /// <summary>Exposes a table-valued parameter as the temporary table "name" (the name without '@').</summary>
        private void CreateTempTable(string name, TvpTable table, string declaredType, Scope scope)
        {
            List<(string Name, string Type)> columns;
            if (_store.TableTypes.TryGetValue(StripSchema(declaredType ?? ""), out var def) ||
                _store.TableTypes.TryGetValue(StripSchema(table.TypeName ?? ""), out def))
            {
                columns = def.Columns;
                if (table.Columns.Count > 0 && table.Columns.Count != columns.Count)
                    throw new SqlErrorException(8032, $"The table-valued parameter @{name} has {table.Columns.Count} columns but type {def.Name} has {columns.Count}.");
            }
            else
            {
                if (table.Columns.Count == 0)
                    throw new SqlErrorException(2715, $"Column, parameter, or variable @{name}: cannot find data type {declaredType ?? table.TypeName}.");
                columns = table.Columns.Select((c, i) => (string.IsNullOrEmpty(table.ColumnNames[i]) ? $"c{i + 1}" : table.ColumnNames[i], c.SqlTypeName)).ToList();
            }

            string quoted = Quoted(name);
            RunPlain($"DROP TABLE IF EXISTS temp.{quoted}");
            string columnList = string.Join(", ", columns.Select(c => $"\"{c.Name}\" {Regex.Replace(c.Type, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase)}"));
            RunPlain($"CREATE TEMP TABLE {quoted} ({columnList})");
            scope.TempTables.Add(quoted);
            string insert = $"INSERT INTO temp.{quoted} VALUES ({string.Join(", ", columns.Select((_, i) => "?" + (i + 1)))})";
            foreach (var row in table.Rows)
                _store.ExecutePositional(insert, row.Select((value, i) => SqlValues.ToDeclared(value, columns[i].Type)).ToArray());
        }

        private void DropTempTables(Scope scope)
        {
            foreach (var quoted in scope.TempTables) RunPlain($"DROP TABLE IF EXISTS temp.{quoted}");
            scope.TempTables.Clear();
        }

        private static string Quoted(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        private void RunPlain(string sql) => _store.Execute(sql, _ => (false, null), _ => { }, (_, _) => { });

        // ---- helpers -----------------------------------------------------------------------------

        /// <summary>Significant tokens joined back with spaces between them (for re-parsing and SQLite).</summary>
        private static List<Token> SpacedTokens(IEnumerable<Token> tokens)
        {
            var list = new List<Token>();
            foreach (var t in tokens)
            {
                if (list.Count > 0) list.Add(new Token(TokenKind.Space, " "));
                list.Add(t);
            }
            return list;
        }

        public static string StripSchema(string name)
        {
            var parts = TSqlLexer.Significant(TSqlLexer.Tokenize(name ?? ""))
                .Where(t => t.Kind is TokenKind.Word or TokenKind.QuotedName).ToList();
            return parts.Count == 0 ? (name ?? "").Trim() : parts[^1].NameText;
        }
    }
}
