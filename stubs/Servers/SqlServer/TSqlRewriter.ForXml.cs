// Part of the SQL Server stand-in (TDS over SQLite): FOR XML PATH, as the data contexts write it.
//   SELECT cols FROM … [ORDER BY …] FOR XML PATH('row')[, ROOT('r')][, TYPE]
//   → SELECT '<r>' || group_concat(for_xml_row, '') || '</r>' AS [XML_F52E2B61-…]
//     FROM (SELECT '<row' || attributes || '>' || elements || '</row>' AS for_xml_row FROM … ORDER BY …)
//     HAVING count(*) > 0
// A column named '@a' becomes the attribute a of the row element, one named e (or a plain column
// reference) the element <e>…</e>, an unnamed one text (PATH('') leaves the row element out); NULLs
// are left out. Values are escaped (xml_escape of SqlStore) except a nested (SELECT … FOR XML …, TYPE)
// and a call of a function declared RETURNS XML, which go in as XML. Without rows the outermost
// FOR XML answers no row and a nested one NULL, as in SQL Server.
namespace StandIns.SqlServer
{
    internal static partial class TSqlRewriter
    {
        private const string ForXmlColumn = "[XML_F52E2B61-18A1-11d1-B105-00805F49916B]";

        /// <summary>Rewrites every FOR XML PATH, the outermost first (it must see its nested ones' TYPE).</summary>
        private static void RewriteForXml(List<Token> t, IReadOnlySet<string> xmlFunctions)
        {
            while (true)
            {
                int at = -1, atDepth = int.MaxValue, depth = 0;
                for (int i = 0; i < t.Count; i++)
                {
                    if (t[i].IsSymbol("(")) depth++;
                    else if (t[i].IsSymbol(")")) depth--;
                    else if (depth < atDepth && IsForXml(t, i)) { at = i; atDepth = depth; }
                }
                if (at < 0) return;
                RewriteForXmlAt(t, at, xmlFunctions);
            }
        }

        private static bool IsForXml(List<Token> t, int i)
        {
            int next = NextSig(t, i);
            return t[i].IsWord("FOR") && next >= 0 && t[next].IsWord("XML");
        }

        private static void RewriteForXmlAt(List<Token> t, int forAt, IReadOnlySet<string> xmlFunctions)
        {
            // The SELECT runs from the '(' around it (or the start) to its ')' (or ';' or the end).
            int start = 0, end = t.Count;
            for (int j = forAt - 1, depth = 0; j >= 0; j--)
            {
                if (t[j].IsSymbol(")")) depth++;
                else if (t[j].IsSymbol("(") && depth-- == 0) { start = j + 1; break; }
            }
            for (int j = forAt + 1, depth = 0; j < t.Count; j++)
            {
                if (t[j].IsSymbol("(")) depth++;
                else if ((t[j].IsSymbol(")") && depth-- == 0) || (depth == 0 && t[j].IsSymbol(";"))) { end = j; break; }
            }
            int select = NextSig(t, start - 1);
            if (select < 0 || select >= forAt || !t[select].IsWord("SELECT"))
                throw SqlErrorException.NotSupported("FOR XML after other than a plain SELECT");

            // FOR XML PATH[('row')] [, ROOT[('r')]] [, TYPE]
            var clause = TSqlLexer.Significant(t.GetRange(forAt, end - forAt)).Skip(2).ToList();
            if (clause.Count == 0 || !clause[0].IsWord("PATH"))
                throw SqlErrorException.NotSupported("FOR XML other than PATH");
            string row = "row", root = null;
            foreach (var option in TSqlLexer.SplitOnCommas(clause))
            {
                string name = option.FirstOrDefault(x => x.Kind == TokenKind.String)?.StringValue;
                if (option.Count > 0 && option[0].IsWord("PATH")) row = name ?? "row";
                else if (option.Count > 0 && option[0].IsWord("ROOT")) root = name ?? "root";
                else if (option.Count != 1 || !option[0].IsWord("TYPE"))
                    throw SqlErrorException.NotSupported($"FOR XML PATH option {TSqlLexer.Join(option)}");
            }

            // DISTINCT and TOP stay with the rows; the select list ends at the first clause.
            int list = NextSig(t, select);
            if (list >= 0 && t[list].IsWordIn("DISTINCT", "ALL")) list = NextSig(t, list);
            if (list >= 0 && t[list].IsWord("TOP"))
            {
                int value = NextSig(t, list);
                list = NextSig(t, t[value].IsSymbol("(") ? MatchingParen(t, value) : value);
                if (t[list].IsWord("PERCENT")) list = NextSig(t, list);
            }
            int listEnd = forAt;
            for (int j = list, depth = 0; j < forAt; j++)
            {
                if (t[j].IsSymbol("(")) depth++;
                else if (t[j].IsSymbol(")")) depth--;
                else if (depth == 0 && t[j].IsWordIn("FROM", "WHERE", "GROUP", "HAVING", "ORDER")) { listEnd = j; break; }
            }

            var attributes = new List<Token>();
            var content = new List<Token>();
            foreach (var column in TSqlLexer.SplitOnCommas(t.GetRange(list, listEnd - list)))
            {
                var (name, expression) = ForXmlColumnOf(TSqlLexer.Significant(column));
                if (expression.Count == 0) continue;
                bool attribute = name?.StartsWith("@") == true;
                var value = !attribute && IsXmlTyped(expression, xmlFunctions) ? Parenthesized(expression) : Call("xml_escape", expression, attribute ? "1" : "0");
                if (attribute)
                {
                    if (row.Length == 0) throw SqlErrorException.NotSupported("attributes under FOR XML PATH('')");
                    Append(attributes, attributes.Count > 0 ? "||" : "", $"IFNULL({Literal(" " + name.Substring(1) + "=\"")} ||", value, "|| '\"', '')");
                }
                else if (name == null)
                    Append(content, content.Count > 0 ? "||" : "", "IFNULL(", value, ", '')");
                else if (name.IndexOfAny(new[] { '/', '(' }) >= 0)
                    throw SqlErrorException.NotSupported($"FOR XML PATH column '{name}'");
                else
                    Append(content, content.Count > 0 ? "||" : "", $"IFNULL({Literal("<" + name + ">")} ||", value, $"|| {Literal("</" + name + ">")}, '')");
            }

            // <row attributes>content</row>, <row attributes/> without content, the content alone under PATH('').
            var rowExpression = new List<Token>();
            if (row.Length == 0)
                Append(rowExpression, content.Count > 0 ? content : TSqlLexer.Tokenize("''"));
            else
            {
                Append(rowExpression, Literal("<" + row));
                if (attributes.Count > 0) Append(rowExpression, "||", attributes);
                if (content.Count == 0) Append(rowExpression, "|| '/>'");
                else Append(rowExpression, "|| IFNULL(NULLIF('>' ||", content, $", '>') || {Literal("</" + row + ">")}, '/>')");
            }

            string all = "group_concat(for_xml_row, '')";
            if (root != null) all = $"{Literal("<" + root + ">")} || {all} || {Literal("</" + root + ">")}";
            var replacement = TSqlLexer.Tokenize($"SELECT {all} AS {ForXmlColumn} FROM (");
            replacement.AddRange(t.GetRange(select, list - select));
            Append(replacement, " ", rowExpression, " AS for_xml_row ");
            replacement.AddRange(t.GetRange(listEnd, forAt - listEnd));
            replacement.AddRange(TSqlLexer.Tokenize(") HAVING count(*) > 0"));
            t.RemoveRange(select, end - select);
            t.InsertRange(select, replacement);
        }

        /// <summary>A column's name ('@a', a, [a], 'a' = …, … AS a, … 'a', a plain column reference) and expression.</summary>
        private static (string Name, List<Token> Expression) ForXmlColumnOf(List<Token> s)
        {
            static string NameOf(Token x) => x.Kind == TokenKind.String ? x.StringValue : x.NameText;
            if (s.Count >= 3 && s[1].IsSymbol("=") && s[0].Kind is TokenKind.QuotedName or TokenKind.String or TokenKind.Word)
                return (NameOf(s[0]), s.Skip(2).ToList());
            if (s.Count >= 3 && s[^2].IsWord("AS"))
                return (NameOf(s[^1]), s.Take(s.Count - 2).ToList());
            if (s.Count >= 2 && s[^1].Kind is TokenKind.QuotedName or TokenKind.String or TokenKind.Word && !s[^1].IsWordIn("END", "NULL") &&
                (s[^2].Kind != TokenKind.Symbol || s[^2].IsSymbol(")")))
                return (NameOf(s[^1]), s.Take(s.Count - 1).ToList());
            bool columnReference = s.Count % 2 == 1 && !s[^1].IsWord("NULL") &&
                s.Select((x, i) => i % 2 == 1 ? x.IsSymbol(".") : x.Kind is TokenKind.Word or TokenKind.QuotedName).All(ok => ok);
            return (columnReference ? s[^1].NameText : null, s);
        }

        /// <summary>(SELECT … FOR XML …, TYPE), or name(…) of a function declared RETURNS XML.</summary>
        private static bool IsXmlTyped(List<Token> e, IReadOnlySet<string> xmlFunctions)
        {
            if (e[0].IsSymbol("(") && MatchingParen(e, 0) == e.Count - 1)
            {
                bool forXml = false;
                for (int j = 1, depth = 1; j < e.Count - 1; j++)
                {
                    if (e[j].IsSymbol("(")) depth++;
                    else if (e[j].IsSymbol(")")) depth--;
                    else if (depth == 1 && IsForXml(e, j)) forXml = true;
                    else if (depth == 1 && forXml && e[j].IsWord("TYPE")) return true;
                }
            }
            return xmlFunctions != null && e.Count >= 3 && e[0].Kind is TokenKind.Word or TokenKind.QuotedName &&
                   e[1].IsSymbol("(") && MatchingParen(e, 1) == e.Count - 1 && xmlFunctions.Contains(e[0].NameText);
        }

        private static string Literal(string text) => "'" + text.Replace("'", "''") + "'";

        private static List<Token> Parenthesized(List<Token> expression)
        {
            var tokens = new List<Token> { new Token(TokenKind.Symbol, "(") };
            Append(tokens, expression, ")");
            return tokens;
        }

        private static List<Token> Call(string function, List<Token> expression, string argument)
        {
            var tokens = TSqlLexer.Tokenize(function + "((");
            Append(tokens, expression, "), " + argument + ")");
            return tokens;
        }

        /// <summary>Appends SQL text (tokenized) and token lists (spaced) in turn.</summary>
        private static void Append(List<Token> tokens, params object[] parts)
        {
            foreach (var part in parts)
            {
                if (part is string text) { tokens.AddRange(TSqlLexer.Tokenize(" " + text + " ")); continue; }
                foreach (var x in (List<Token>)part)
                {
                    tokens.Add(x);
                    if (!x.IsTrivia) tokens.Add(new Token(TokenKind.Space, " "));
                }
            }
        }
    }
}
