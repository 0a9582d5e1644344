// Part of the SQL Server stand-in (TDS over SQLite): splits T-SQL text into tokens, and a batch into
// statements (T-SQL needs no semicolons, so a statement also ends where the next one plainly starts).
using System.Text;

namespace StandIns.SqlServer
{
    internal enum TokenKind { Word, Number, String, QuotedName, Variable, Symbol, Space, Comment }

    internal sealed class Token
    {
        public TokenKind Kind { get; }
        public string Text { get; }

        public Token(TokenKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public bool IsTrivia => Kind == TokenKind.Space || Kind == TokenKind.Comment;
        public bool IsWord(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
        public bool IsWordIn(params string[] words) => Kind == TokenKind.Word && words.Any(w => Text.Equals(w, StringComparison.OrdinalIgnoreCase));
        public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;
        public string Upper => Text.ToUpperInvariant();

        /// <summary>A name without its [ ] or " " quoting.</summary>
        public string NameText => Kind == TokenKind.QuotedName ? Text.Substring(1, Text.Length - 2).Replace("]]", "]") : Text;

        /// <summary>The value of a string literal (N prefix and quotes removed, '' unescaped).</summary>
        public string StringValue
        {
            get
            {
                var body = Text.StartsWith("N", StringComparison.OrdinalIgnoreCase) ? Text.Substring(1) : Text;
                return body.Substring(1, body.Length - 2).Replace("''", "'");
            }
        }

        public override string ToString() => Text;
    }

    internal static class TSqlLexer
    {
        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                    tokens.Add(new Token(TokenKind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '-' && Peek(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    tokens.Add(new Token(TokenKind.Comment, sql.Substring(start, i - start)));
                }
                else if (c == '/' && Peek(sql, i + 1) == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    tokens.Add(new Token(TokenKind.Comment, sql.Substring(start, i - start)));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && Peek(sql, i + 1) == '\''))
                {
                    i = c == '\'' ? i + 1 : i + 2;
                    // A string with no closing quote runs to the end of the text without an error,
                    // whereas SQL Server reports an unclosed quotation mark.
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'' && Peek(sql, i + 1) == '\'') { i += 2; continue; }
                        if (sql[i] == '\'') { i++; break; }
                        i++;
                    }
                    tokens.Add(new Token(TokenKind.String, sql.Substring(start, i - start)));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    i++;
                    // An unclosed [ or " name likewise runs to the end of the text instead of
                    // raising a syntax error, as SQL Server would.
                    while (i < sql.Length)
                    {
                        if (sql[i] == close && Peek(sql, i + 1) == close) { i += 2; continue; }
                        if (sql[i] == close) { i++; break; }
                        i++;
                    }
                    tokens.Add(new Token(TokenKind.QuotedName, sql.Substring(start, i - start)));
                }
                else if (c == '@' && (IsWordChar(Peek(sql, i + 1)) || Peek(sql, i + 1) == '@'))
                {
                    i++;
                    if (sql[i] == '@') i++;
                    while (i < sql.Length && IsWordChar(sql[i])) i++;
                    tokens.Add(new Token(TokenKind.Variable, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(Peek(sql, i + 1))))
                {
                    if (c == '0' && (Peek(sql, i + 1) == 'x' || Peek(sql, i + 1) == 'X'))
                    {
                        i += 2;
                        while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                    }
                    else
                    {
                        while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                        if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E') &&
                            (char.IsDigit(Peek(sql, i + 1)) || ((Peek(sql, i + 1) == '-' || Peek(sql, i + 1) == '+') && char.IsDigit(Peek(sql, i + 2)))))
                        {
                            i += 2;
                            while (i < sql.Length && char.IsDigit(sql[i])) i++;
                        }
                    }
                    tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                }
                else if (IsWordChar(c))
                {
                    while (i < sql.Length && IsWordChar(sql[i])) i++;
                    tokens.Add(new Token(TokenKind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    if (two is "<>" or "!=" or "<=" or ">=" or "||" or "==" or "<<" or ">>" or "!<" or "!>" or "|=" or "&=")
                        i += 2;
                    else
                        i++;
                    tokens.Add(new Token(TokenKind.Symbol, sql.Substring(start, i - start)));
                }
            }
            return tokens;
        }

        private static char Peek(string s, int i) => i < s.Length ? s[i] : '\0';
        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$';

        public static string Join(IEnumerable<Token> tokens)
        {
            var sb = new StringBuilder();
            foreach (var t in tokens) sb.Append(t.Text);
            return sb.ToString();
        }

        public static List<Token> Significant(IEnumerable<Token> tokens) => tokens.Where(t => !t.IsTrivia).ToList();

        /// <summary>Splits token lists at top-level commas (parentheses nest).</summary>
        public static List<List<Token>> SplitOnCommas(IEnumerable<Token> tokens)
        {
            var parts = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            foreach (var t in tokens)
            {
                if (t.IsSymbol("(")) depth++;
                else if (t.IsSymbol(")")) depth--;
                if (depth == 0 && t.IsSymbol(",")) { parts.Add(new List<Token>()); continue; }
                parts[^1].Add(t);
            }
            return parts;
        }

        /// <summary>
        /// Splits a batch into statements: at top-level ';', and before a keyword that can only
        /// start a new statement (DECLARE, SET, EXEC, a SELECT not part of the current one …).
        /// CREATE PROCEDURE and CREATE FUNCTION take the rest of the batch, as in T-SQL. The BEGIN, ELSE
        /// and END of a block (not those of a CASE or BEGIN TRAN) are statements of their own.
        /// </summary>
        public static List<List<Token>> SplitStatements(List<Token> tokens)
        {
            var statements = new List<List<Token>>();
            var splitter = new StatementSplitter();
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (t.IsTrivia) { splitter.Current.Add(t); continue; }
                if (splitter.ProcedureMode) { splitter.Current.Add(t); continue; }

                if (splitter.Depth == 0 && splitter.BlockDepth == 0 && t.IsSymbol(";"))
                {
                    splitter.Flush(statements);
                    continue;
                }
                if (t.Kind == TokenKind.Word && splitter.Depth == 0 && splitter.IsBlockWord(t, NextSignificant(tokens, i)))
                {
                    splitter.Flush(statements);
                    splitter.Add(t);
                    splitter.Flush(statements);
                    continue;
                }
                if (t.Kind == TokenKind.Word && splitter.Depth == 0 && splitter.HasContent &&
                    splitter.StartsNewStatement(t, NextSignificant(tokens, i)))
                    splitter.Flush(statements);
                splitter.Add(t);
            }
            splitter.Flush(statements);
            return statements;
        }

        private static Token NextSignificant(List<Token> tokens, int i)
        {
            for (int j = i + 1; j < tokens.Count; j++)
                if (!tokens[j].IsTrivia) return tokens[j];
            return null;
        }

        private sealed class StatementSplitter
        {
            public List<Token> Current = new List<Token>();
            public int Depth;
            public int BlockDepth;          // BEGIN … END inside CREATE TRIGGER
            public int CaseDepth;           // CASE … END inside the current statement
            public bool ProcedureMode;
            private string _kind = "";
            private int _words;
            private Token _prev;
            private bool _updateSetSeen, _insertSourceSeen, _withMainSeen, _trigger;

            public bool HasContent => _prev != null;

            public void Flush(List<List<Token>> statements)
            {
                if (Current.Any(t => !t.IsTrivia)) statements.Add(Current);
                Current = new List<Token>();
                Depth = 0;
                BlockDepth = 0;
                CaseDepth = 0;
                ProcedureMode = false;
                _kind = "";
                _words = 0;
                _prev = null;
                _updateSetSeen = _insertSourceSeen = _withMainSeen = _trigger = false;
            }

            public bool IsBlockWord(Token t, Token next)
            {
                if (_trigger || CaseDepth > 0) return false;
                if (t.IsWordIn("ELSE", "END")) return true;
                return t.IsWord("BEGIN") && _kind != "CREATE" && !(next != null && next.IsWordIn("TRAN", "TRANSACTION", "DISTRIBUTED"));
            }

            public bool StartsNewStatement(Token t, Token next)
            {
                if (BlockDepth > 0) return false;
                string prev = _prev?.Kind == TokenKind.Word ? _prev.Upper : _prev?.Text;
                switch (t.Upper)
                {
                    case "DECLARE": case "RETURN": case "PRINT": case "RAISERROR": case "THROW":
                    // GO is a batch separator of client tools, not a statement SQL Server itself
                    // accepts; here it only starts a new statement inside the batch.
                    case "USE": case "GO": case "CREATE": case "COMMIT": case "ROLLBACK": case "WHILE":
                    case "MERGE":
                        return true;
                    case "ALTER":
                        return true;
                    case "BEGIN":
                        return _kind != "CREATE";
                    case "DROP":
                        return _kind != "ALTER";
                    case "IF":
                        return _kind != "DROP" && _kind != "CREATE";
                    case "EXEC": case "EXECUTE":
                        return !(_kind == "INSERT" && !_insertSourceSeen);
                    case "SET":
                        if (_kind == "UPDATE" && !_updateSetSeen) return false;
                        if (prev == "UPDATE") return false;
                        return true;
                    case "SELECT":
                        if (prev is "(" or "UNION" or "ALL" or "EXCEPT" or "INTERSECT" or "AS") return false;
                        if (_kind == "INSERT" && !_insertSourceSeen) return false;
                        if (_kind == "WITH" && !_withMainSeen) return false;
                        if (_trigger) return false;
                        return true;
                    case "INSERT": case "UPDATE": case "DELETE": case "REPLACE":
                        if (next != null && next.IsSymbol("(")) return false;
                        if (_kind == "MERGE") return false;
                        if (prev is "OR" or "DO" or "INSTEAD" or "ON" or "OF" or "FOR" or "AFTER" or "BEFORE" or ",") return false;
                        if (_kind == "WITH" && !_withMainSeen) return false;
                        if (_trigger) return false; // CREATE TRIGGER … AFTER INSERT ON …
                        return true;
                    default:
                        return false;
                }
            }

            public void Add(Token t)
            {
                if (t.IsSymbol("(")) Depth++;
                else if (t.IsSymbol(")")) Depth--;

                if (t.Kind == TokenKind.Word)
                {
                    string w = t.Upper;
                    _words++;
                    if (_prev == null) _kind = w;
                    if (w == "CASE") CaseDepth++;
                    else if (w == "END" && CaseDepth > 0) CaseDepth--;
                    if ((_kind == "CREATE" || _kind == "ALTER") && _words <= 4 && (w == "PROC" || w == "PROCEDURE" || w == "FUNCTION"))
                        ProcedureMode = true;
                    if (Depth == 0)
                    {
                        if (_kind == "UPDATE" && w == "SET") _updateSetSeen = true;
                        if (_kind == "INSERT" && w is "SELECT" or "VALUES" or "EXEC" or "EXECUTE" or "DEFAULT") _insertSourceSeen = true;
                        if (_kind == "WITH" && _prev != null && w is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "REPLACE")
                        {
                            _withMainSeen = true;
                            _kind = w; // from here on the main statement's rules apply
                        }
                        if (_kind == "CREATE" && w == "TRIGGER") _trigger = true;
                        if (_trigger && w == "BEGIN") BlockDepth++;
                        else if (_trigger && BlockDepth > 0 && w == "CASE") BlockDepth++;
                        else if (_trigger && BlockDepth > 0 && w == "END" && --BlockDepth == 0) _trigger = false; // body done
                    }
                }
                else if (_prev == null)
                {
                    _kind = "";
                }
                Current.Add(t);
                _prev = t;
            }
        }
    }
}
