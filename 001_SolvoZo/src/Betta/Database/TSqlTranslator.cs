using System;
using System.Collections.Generic;
using System.Text;

namespace SolvoZo.Betta.Database
{
    /// <summary>
    /// Rewrites the T-SQL forms that the program's statements use into SQLite's dialect. The
    /// statements stay as they are written; only these forms change:
    /// INSERT Table VALUES (no INTO), #temp tables, @@IDENTITY, DATEDIFF(ms, ...),
    /// CONVERT(DateTime, ...), '+' joining strings, and IF (condition) INSERT ... VALUES (...).
    /// [Bracketed] names and TRUE/FALSE are SQLite's own. YEAR, MONTH, DAY, DATEDIFF, CHARINDEX and
    /// CONVERT are functions that DBConnection adds to each connection.
    /// </summary>
    internal static class TSqlTranslator
    {
        enum Kind { Space, Text, Word, Variable, Quoted, Number, Symbol }

        struct Token
        {
            public Kind Kind;
            public string Value;
            public Token(Kind kind, string value) { Kind = kind; Value = value; }
            public bool Is(string word) { return Kind == Kind.Word && string.Equals(Value, word, StringComparison.OrdinalIgnoreCase); }
            public bool IsSymbol(string symbol) { return Kind == Kind.Symbol && Value == symbol; }
        }

        /// <summary>
        /// Returns the statement in SQLite's dialect and the parameter names it uses.
        /// </summary>
        public static string Translate(string sql, List<string> parameters)
        {
            // A null statement is treated as empty and gives an empty result.
            sql = sql ?? "";
            List<Token> tokens = Tokenize(sql);
            // The IF form is rearranged first, so the loop below still translates the parts it
            // moved.
            tokens = RewriteIf(tokens);

            StringBuilder result = new StringBuilder(sql.Length + 16);
            for (int i = 0; i < tokens.Count; i++)
            {
                Token t = tokens[i];
                // @@IDENTITY becomes last_insert_rowid(); any other @@ name throws rather than
                // passing through.
                if (t.Kind == Kind.Variable && t.Value.StartsWith("@@"))
                {
                    if (!string.Equals(t.Value, "@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                        throw new DBException("Unknown variable " + t.Value);
                    result.Append("last_insert_rowid()");
                }
                else if (t.Kind == Kind.Variable && t.Value.StartsWith("#"))
                {
                    // The name is put in double quotes so the # stays part of the table name.
                    result.Append('"').Append(t.Value).Append('"');
                }
                else if (t.Kind == Kind.Variable)
                {
                    // Each name is added once, in order of first use; a null list means names are
                    // not collected.
                    if (parameters != null && !parameters.Contains(t.Value))
                        parameters.Add(t.Value);
                    result.Append(t.Value);
                }
                else if (t.Is("INSERT"))
                {
                    result.Append(t.Value);
                    int next = NextSignificant(tokens, i + 1);
                    // For example, INSERT Log VALUES (1) becomes INSERT INTO Log VALUES (1).
                    // INSERT OR ... is left alone, and so is a [bracketed] or quoted table name,
                    // because it is not a Word.
                    if (next < tokens.Count && tokens[next].Kind == Kind.Word && !tokens[next].Is("INTO") && !tokens[next].Is("OR"))
                        result.Append(" INTO");
                }
                else if (t.Is("TABLE") && IsCreateOfTemp(tokens, i))
                {
                    // For example, CREATE TABLE #t (...) becomes CREATE TEMP TABLE "#t" (...).
                    result.Append("TEMP ").Append(t.Value);
                }
                else if ((t.Is("DATEDIFF") || t.Is("CONVERT")) && NextSignificant(tokens, i + 1) < tokens.Count && tokens[NextSignificant(tokens, i + 1)].IsSymbol("("))
                {
                    // The first argument is a unit or type name, not a column: pass it as text.
                    int open = NextSignificant(tokens, i + 1);
                    int first = NextSignificant(tokens, open + 1);
                    result.Append(t.Value).Append('(');
                    if (first < tokens.Count && tokens[first].Kind == Kind.Word)
                    {
                        result.Append('\'').Append(tokens[first].Value).Append('\'');
                        // Moving i past the unit word keeps it from being written a second time
                        // unquoted. For example, DATEDIFF(ms, a, b) becomes DATEDIFF('ms', a, b).
                        i = first;
                    }
                    else
                    {
                        // The '(' has already been written, so the loop resumes after it.
                        i = open;
                    }
                }
                else if (t.IsSymbol("+") && JoinsText(tokens, i))
                {
                    result.Append("||");
                }
                else
                {
                    result.Append(t.Value);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// IF (condition) INSERT INTO T (columns) VALUES (values) becomes
        /// INSERT INTO T (columns) SELECT values WHERE (condition).
        /// </summary>
        static List<Token> RewriteIf(List<Token> tokens)
        {
            // Only a statement that starts with IF is changed; every other statement comes back as
            // the same list.
            int start = NextSignificant(tokens, 0);
            if (start >= tokens.Count || !tokens[start].Is("IF"))
                return tokens;

            int insert = -1, values = -1, depth = 0;
            for (int i = start + 1; i < tokens.Count; i++)
            {
                // Depth is tracked so that an INSERT or VALUES inside the parenthesised condition
                // is not taken as the statement's own.
                if (tokens[i].IsSymbol("(")) depth++;
                else if (tokens[i].IsSymbol(")")) depth--;
                else if (depth == 0 && insert < 0 && tokens[i].Is("INSERT")) insert = i;
                else if (depth == 0 && insert >= 0 && tokens[i].Is("VALUES")) { values = i; break; }
            }
            // Any IF that is not followed by INSERT ... VALUES throws.
            if (insert < 0 || values < 0)
                throw new DBException("Unsupported IF statement");

            // For example, IF (@n > 0) INSERT INTO T (a) VALUES (@n) becomes INSERT INTO T (a)
            // SELECT @n WHERE (@n > 0). Any tokens after the VALUES list follow the condition.
            List<Token> result = new List<Token>();
            result.AddRange(tokens.GetRange(insert, values - insert));
            result.Add(new Token(Kind.Word, "SELECT"));
            int open = NextSignificant(tokens, values + 1);
            int close = MatchingClose(tokens, open);
            result.Add(new Token(Kind.Space, " "));
            result.AddRange(tokens.GetRange(open + 1, close - open - 1));
            result.Add(new Token(Kind.Space, " "));
            result.Add(new Token(Kind.Word, "WHERE"));
            result.Add(new Token(Kind.Space, " "));
            result.AddRange(tokens.GetRange(start + 1, insert - start - 1));
            result.AddRange(tokens.GetRange(close + 1, tokens.Count - close - 1));
            return result;
        }

        static bool IsCreateOfTemp(List<Token> tokens, int table)
        {
            int previous = PreviousSignificant(tokens, table - 1);
            int next = NextSignificant(tokens, table + 1);
            // TABLE changes only directly after CREATE and directly before a # name; other uses of
            // TABLE are untouched.
            return previous >= 0 && tokens[previous].Is("CREATE") && next < tokens.Count
                && tokens[next].Kind == Kind.Variable && tokens[next].Value.StartsWith("#");
        }

        /// <summary>
        /// A '+' joins strings when a side is a string literal, CAST(... AS VARCHAR) or
        /// COALESCE(..., 'text'); any other '+' adds numbers.
        /// </summary>
        static bool JoinsText(List<Token> tokens, int plus)
        {
            // Only the tokens directly beside the '+' are checked. In 'x' + @a + @b, the second
            // '+' has no text beside it, so it stays '+'.
            int left = PreviousSignificant(tokens, plus - 1);
            int right = NextSignificant(tokens, plus + 1);
            if (left >= 0 && tokens[left].Kind == Kind.Text) return true;
            if (right < tokens.Count && tokens[right].Kind == Kind.Text) return true;
            if (left >= 0 && tokens[left].IsSymbol(")"))
            {
                int open = MatchingOpen(tokens, left);
                int function = PreviousSignificant(tokens, open - 1);
                if (function >= 0 && tokens[function].Is("CAST"))
                {
                    int type = PreviousSignificant(tokens, left - 1);
                    // A substring test, so CHAR, VARCHAR and NVARCHAR all count.
                    return type >= 0 && tokens[type].Value.IndexOf("CHAR", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                if (function >= 0 && tokens[function].Is("COALESCE"))
                {
                    int last = PreviousSignificant(tokens, left - 1);
                    // The last argument must be a string literal, as in COALESCE(@a, '').
                    return last >= 0 && tokens[last].Kind == Kind.Text;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns tokens.Count when only spaces remain; callers check against Count before
        /// indexing.
        /// </summary>
        static int NextSignificant(List<Token> tokens, int i)
        {
            while (i < tokens.Count && tokens[i].Kind == Kind.Space) i++;
            return i;
        }

        /// <summary>
        /// Returns -1 when only spaces lie before; callers check for &gt;= 0.
        /// </summary>
        static int PreviousSignificant(List<Token> tokens, int i)
        {
            while (i >= 0 && tokens[i].Kind == Kind.Space) i--;
            return i;
        }

        /// <summary>
        /// open must be the index of a '('. Throws when no matching ')' is found.
        /// </summary>
        static int MatchingClose(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].IsSymbol("(")) depth++;
                else if (tokens[i].IsSymbol(")") && --depth == 0) return i;
            }
            throw new DBException("Unbalanced parentheses");
        }

        static int MatchingOpen(List<Token> tokens, int close)
        {
            int depth = 0;
            for (int i = close; i >= 0; i--)
            {
                if (tokens[i].IsSymbol(")")) depth++;
                else if (tokens[i].IsSymbol("(") && --depth == 0) return i;
            }
            throw new DBException("Unbalanced parentheses");
        }

        static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                    tokens.Add(new Token(Kind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    tokens.Add(new Token(Kind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '\'' || c == '"' || c == '[')
                {
                    // ']' has no doubled form: a bracketed name ends at the first ']'.
                    char end = c == '[' ? ']' : c;
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == end)
                        {
                            // A doubled quote stands for one quote inside the literal.
                            if (end != ']' && i + 1 < sql.Length && sql[i + 1] == end) { i += 2; continue; }
                            break;
                        }
                        i++;
                    }
                    // An unterminated literal runs to the end of the statement instead of
                    // throwing.
                    i = Math.Min(i + 1, sql.Length);
                    tokens.Add(new Token(c == '\'' ? Kind.Text : Kind.Quoted, sql.Substring(start, i - start)));
                }
                else if (c == '@' || c == '#')
                {
                    i++;
                    while (i < sql.Length && (IsWordChar(sql[i]) || sql[i] == '@')) i++;
                    tokens.Add(new Token(Kind.Variable, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Token(Kind.Number, sql.Substring(start, i - start)));
                }
                else if (IsWordChar(c))
                {
                    while (i < sql.Length && IsWordChar(sql[i])) i++;
                    tokens.Add(new Token(Kind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    i++;
                    tokens.Add(new Token(Kind.Symbol, sql.Substring(start, 1)));
                }
            }
            return tokens;
        }

        static bool IsWordChar(char c)
        {
            // '$' counts as part of a word.
            return char.IsLetterOrDigit(c) || c == '_' || c == '$';
        }
    }
}
