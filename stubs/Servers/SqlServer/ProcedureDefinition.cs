// Part of the SQL Server stand-in (TDS over SQLite): stored procedures, table types and inline
// table-valued functions as created by
//   CREATE [OR ALTER] PROCEDURE name @p1 int, @p2 nvarchar(max) = NULL OUTPUT, @t SomeTableType READONLY AS body
//   CREATE TYPE name AS TABLE (col type, …)
//   CREATE FUNCTION name (@p type, …) RETURNS TABLE AS RETURN (SELECT …)
// A procedure body is SQLite SQL over the store's tables plus the few T-SQL statements the engine runs
// itself (DECLARE, SET @x = …, SELECT @x = …, EXEC, RETURN); it is split into statements once, here.
namespace StandIns.SqlServer
{
    internal sealed class ProcedureParameter
    {
        public string Name;          // without '@'
        public string Type;          // as declared, e.g. "nvarchar(max)" or a table type name
        public string DefaultExpression;
        public bool IsOutput;
        public bool IsReadOnly;      // table-valued
    }

    internal sealed class ProcedureDefinition
    {
        public string Name;
        public List<ProcedureParameter> Parameters = new List<ProcedureParameter>();
        public List<List<Token>> Body = new List<List<Token>>();

        /// <summary>Parses CREATE/ALTER PROCEDURE; <paramref name="replace"/> tells ALTER and CREATE OR ALTER.</summary>
        public static ProcedureDefinition Parse(List<Token> statement, out bool replace)
        {
            var tokens = statement;
            int i = 0;
            int Next(int from) { for (int j = from; j < tokens.Count; j++) if (!tokens[j].IsTrivia) return j; return -1; }

            i = Next(0);
            replace = tokens[i].IsWord("ALTER");
            i = Next(i + 1);
            if (tokens[i].IsWord("OR")) { i = Next(i + 1); i = Next(i + 1); replace = true; } // OR ALTER
            i = Next(i + 1); // past PROC / PROCEDURE

            // name: [schema.]name, brackets allowed
            var nameParts = new List<string>();
            while (i >= 0 && (tokens[i].Kind == TokenKind.Word || tokens[i].Kind == TokenKind.QuotedName))
            {
                nameParts.Add(tokens[i].NameText);
                int dot = Next(i + 1);
                if (dot < 0 || !tokens[dot].IsSymbol(".")) { i = Next(i + 1); break; }
                i = Next(dot + 1);
            }
            if (nameParts.Count == 0) throw new SqlErrorException(102, "Incorrect syntax near 'PROCEDURE'.", 15);
            var proc = new ProcedureDefinition { Name = nameParts[^1] };

            // the body starts at the first top-level AS not directly after a parameter name
            int depth = 0, asAt = -1;
            for (int j = i < 0 ? tokens.Count : i; j < tokens.Count; j++)
            {
                var t = tokens[j];
                if (t.IsTrivia) continue;
                if (t.IsSymbol("(")) depth++;
                else if (t.IsSymbol(")")) depth--;
                else if (depth == 0 && t.IsWord("AS"))
                {
                    int prev = j - 1;
                    while (prev >= 0 && tokens[prev].IsTrivia) prev--;
                    if (prev >= 0 && tokens[prev].Kind == TokenKind.Variable) continue;
                    asAt = j;
                    break;
                }
            }
            if (asAt < 0) throw new SqlErrorException(156, $"Incorrect syntax: procedure '{proc.Name}' has no AS.", 15);

            var header = tokens.GetRange(i < 0 ? asAt : i, asAt - (i < 0 ? asAt : i)).Where(t => !t.IsTrivia).ToList();
            int with = header.FindIndex(t => t.IsWord("WITH"));
            if (with >= 0) header = header.Take(with).ToList();
            if (header.Count >= 2 && header[0].IsSymbol("(") && header[^1].IsSymbol(")"))
                header = header.Skip(1).Take(header.Count - 2).ToList();
            foreach (var part in TSqlLexer.SplitOnCommas(header))
            {
                if (part.Count == 0) continue;
                proc.Parameters.Add(ParseParameter(part, proc.Name));
            }

            var body = tokens.Skip(asAt + 1).ToList();
            var sig = TSqlLexer.Significant(body);
            if (sig.Count >= 2 && sig[0].IsWord("BEGIN") && !sig[1].IsWordIn("TRAN", "TRANSACTION") && sig[^1].IsWord("END"))
            {
                body.Remove(sig[0]);
                body.RemoveAt(body.LastIndexOf(sig[^1]));
            }
            proc.Body = TSqlLexer.SplitStatements(body);
            return proc;
        }

        private static ProcedureParameter ParseParameter(List<Token> part, string procName)
        {
            if (part[0].Kind != TokenKind.Variable)
                throw new SqlErrorException(102, $"Incorrect syntax near '{part[0].Text}' in the parameters of '{procName}'.", 15);
            var p = new ProcedureParameter { Name = part[0].Text.Substring(1) };
            int k = 1;
            if (k < part.Count && part[k].IsWord("AS")) k++;
            var type = new List<Token>();
            while (k < part.Count && !part[k].IsSymbol("=") && !part[k].IsWordIn("OUT", "OUTPUT", "READONLY", "VARYING"))
                type.Add(part[k++]);
            p.Type = string.Join("", type.Select(t => t.Text));
            if (k < part.Count && part[k].IsWord("VARYING")) k++;
            if (k < part.Count && part[k].IsSymbol("="))
            {
                k++;
                var def = new List<Token>();
                while (k < part.Count && !part[k].IsWordIn("OUT", "OUTPUT", "READONLY")) def.Add(part[k++]);
                p.DefaultExpression = string.Join(" ", def.Select(t => t.Text));
            }
            for (; k < part.Count; k++)
            {
                if (part[k].IsWordIn("OUT", "OUTPUT")) p.IsOutput = true;
                if (part[k].IsWord("READONLY")) p.IsReadOnly = true;
            }
            return p;
        }
    }

    /// <summary>An inline table-valued function: its parameters (without '@') and the tokens after RETURN.</summary>
    internal sealed record TableFunction(string[] Parameters, List<Token> Body);

    internal sealed class TableTypeDefinition
    {
        public string Name;
        public List<(string Name, string Type)> Columns = new List<(string, string)>();

        /// <summary>Parses CREATE TYPE name AS TABLE (col type [constraints], …).</summary>
        public static TableTypeDefinition Parse(List<Token> statement)
        {
            var sig = TSqlLexer.Significant(statement);
            int typeAt = sig.FindIndex(t => t.IsWord("TYPE"));
            int asAt = sig.FindIndex(t => t.IsWord("AS"));
            if (typeAt < 0 || asAt < 0 || asAt + 2 >= sig.Count || !sig[asAt + 1].IsWord("TABLE") || !sig[asAt + 2].IsSymbol("("))
                throw SqlErrorException.NotSupported("CREATE TYPE other than CREATE TYPE name AS TABLE (…)");
            var def = new TableTypeDefinition { Name = sig[asAt - 1].NameText };
            int close = sig.FindLastIndex(t => t.IsSymbol(")"));
            foreach (var column in TSqlLexer.SplitOnCommas(sig.GetRange(asAt + 3, close - asAt - 3)))
            {
                if (column.Count == 0 || column[0].IsWordIn("PRIMARY", "UNIQUE", "CHECK", "INDEX", "CONSTRAINT")) continue;
                string type = column.Count > 1 ? column[1].NameText : "";
                if (column.Count > 2 && column[2].IsSymbol("("))
                {
                    int end = column.FindIndex(2, t => t.IsSymbol(")"));
                    type += string.Concat(column.GetRange(2, end - 1).Select(t => t.Text));
                }
                def.Columns.Add((column[0].NameText, type));
            }
            return def;
        }
    }
}
