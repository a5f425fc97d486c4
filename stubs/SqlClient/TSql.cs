// Stands in for SQL Server: rewrites the T-SQL forms that the program's SQL uses into MariaDB's
// (the session runs with sql_mode MSSQL, which reads [bracketed] names and || joins strings).
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal static class TSql
    {
        const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // Function names, types and names that MariaDB spells otherwise, applied to the whole text.
        static readonly (Regex, string)[] Words = new (string, string)[]
        {
            (@"(?<![\w`])(##?\w+)", "`$1`"),                       // #temp and ##temp tables
            (@"\s+collate\s+database_default\b", ""),
            (@"\bdbo\.", ""),
            (@"\bgetutcdate\s*\(\s*\)", "UTC_TIMESTAMP()"),
            (@"\bscope_identity\s*\(\s*\)", "LAST_INSERT_ID()"),
            (@"\bisnull\s*\(", "IFNULL("),
            (@"\bdatepart\s*\(\s*(d|dd|day)\s*,", "DAYOFMONTH("),
            (@"\bdatepart\s*\(\s*(m|mm|month)\s*,", "MONTH("),
            (@"\bdatepart\s*\(\s*(yy|yyyy|year)\s*,", "YEAR("),
            (@"\bAS\s+nvarchar\b", "AS CHAR"),                     // in CAST
            (@"\bAS\s+bit\b", "AS UNSIGNED"),
            (@"\bnvarchar\b", "VARCHAR"),
            (@"\bbit\b", "BOOLEAN"),
            (@"\bINFORMATION_SCHEMA\.COLUMNS\b", "INFORMATION_SCHEMA_COLUMNS"),  // a view in schema.sql
        }.Select(w => (new Regex(w.Item1, Opt), w.Item2)).ToArray();

        static readonly Regex Quoted = new Regex(@"N?'(?:[^']|'')*'|\[[^\]]*\]|`[^`]*`", Opt);
        static readonly Regex Keyword = new Regex(@"[();]|\b(SELECT|INSERT|UPDATE|DELETE|DECLARE|SET|CREATE|DROP|WHILE|IF|BEGIN|END|BREAK|EXEC|EXECUTE|CASE|UNION|VALUES)\b", Opt);
        static readonly string[] Starts = { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "CREATE", "DROP", "WHILE", "IF", "BEGIN", "END", "BREAK", "EXEC", "EXECUTE" };

        /// <summary>
        /// Translates a T-SQL batch into MariaDB statements, in chunks: a chunk that ran under SET
        /// NOCOUNT ON does not count its rows. A batch with WHILE or IF runs as BEGIN NOT ATOMIC … END.
        /// </summary>
        internal static List<(string Sql, bool Count)> Translate(string tsql)
        {
            // Literals and quoted names are set aside as «n» so that no rewrite touches them.
            var quoted = new List<string>();
            string s = Quoted.Replace(tsql, m => { quoted.Add(m.Value); return "«" + (quoted.Count - 1) + "»"; });
            // scope_identity() is the identity that this batch inserted: NULL in a batch with no insert.
            if (!Regex.IsMatch(s, @"\binsert\b", Opt))
                s = Regex.Replace(s, @"\bscope_identity\s*\(\s*\)", "NULL", Opt);
            foreach (var (re, to) in Words)
                s = re.Replace(s, to);
            // '+' next to a string literal joins strings.
            s = Regex.Replace(s, @"(?<=«(\d+)»\s*)\+|\+(?=\s*«(\d+)»)",
                m => quoted[int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)].EndsWith("'") ? "||" : "+");
            // Table variables become temporary tables named `@name`.
            foreach (Match m in Regex.Matches(s, @"\bdeclare\s+(@\w+)\s+table\b", Opt))
                s = Regex.Replace(s, m.Groups[1].Value + @"\b", "`" + m.Groups[1].Value + "`");

            var chunks = new List<(string, bool)>();
            var block = new List<string>();
            bool count = true, compound = false;
            void Flush()
            {
                if (block.Count > 0)
                {
                    string sql = string.Join(";\n", block);
                    chunks.Add((Unquote(compound ? "BEGIN NOT ATOMIC\n" + sql + ";\nEND" : sql, quoted), count));
                }
                block.Clear();
                compound = false;
            }
            var stmts = Split(s);
            int i = 0, label = 0;
            while (i < stmts.Count)
            {
                var nocount = Regex.Match(stmts[i], @"^SET\s+NOCOUNT\s+(ON|OFF)$", Opt);
                if (nocount.Success)
                {
                    Flush();
                    count = nocount.Groups[1].Value.ToUpper() == "OFF";
                    i++;
                    continue;
                }
                compound |= Regex.IsMatch(stmts[i], @"^(WHILE|IF)\b", Opt);
                block.Add(Statement(stmts, ref i, ref label, null));
            }
            Flush();
            return chunks;
        }

        static string Unquote(string s, List<string> quoted) =>
            Regex.Replace(s, @"«(\d+)»", m => quoted[int.Parse(m.Groups[1].Value)]);

        /// <summary>
        /// Splits a batch into statements where T-SQL starts a new one without a semicolon. BEGIN
        /// and END of a block, and the condition of WHILE and IF, come as statements of their own.
        /// </summary>
        static List<string> Split(string s)
        {
            var list = new List<string>();
            int depth = 0, cases = 0, start = 0;
            string first = null;      // first keyword of the current statement
            bool open = false;        // an INSERT with no VALUES or SELECT yet, an UPDATE with no SET yet
            bool union = false;
            void Cut(int at)
            {
                string t = s.Substring(start, at - start).Trim();
                if (t.Length > 0)
                    list.Add(t);
                start = at;
                first = null;
            }
            foreach (Match m in Keyword.Matches(s))
            {
                string k = m.Value.ToUpper();
                if (k == "(") { depth++; continue; }
                if (k == ")") { depth--; continue; }
                if (depth > 0) continue;
                if (k == ";") { Cut(m.Index); start++; continue; }
                if (k == "CASE") { cases++; continue; }
                if (k == "END" && cases > 0) { cases--; continue; }
                if (k == "UNION") { union = true; continue; }
                if (k == "VALUES") { open = false; continue; }
                bool continues = (k == "SELECT" && (union || (first == "INSERT" && open)))
                    || (k == "SET" && first == "UPDATE" && open);
                union = false;
                if (continues) { open = false; continue; }
                if (!Starts.Contains(k)) continue;
                Cut(m.Index);
                first = k;
                open = k == "INSERT" || k == "UPDATE";
                if (k == "BEGIN" || k == "END" || k == "BREAK")
                {
                    Cut(m.Index + m.Length);
                }
            }
            Cut(s.Length);
            return list;
        }

        /// <summary>Translates the statement at i (with the block or statement that a WHILE or IF governs).</summary>
        static string Statement(List<string> stmts, ref int i, ref int label, string loop)
        {
            string s = stmts[i++];
            Match m;
            if ((m = Regex.Match(s, @"^WHILE\b(.*)$", Opt)).Success)
            {
                string name = "loop" + ++label;
                return $"{name}: WHILE {m.Groups[1].Value.Trim()} DO\n{Body(stmts, ref i, ref label, name)};\nEND WHILE {name}";
            }
            if ((m = Regex.Match(s, @"^IF\b(.*)$", Opt)).Success)
                return $"IF {m.Groups[1].Value.Trim()} THEN\n{Body(stmts, ref i, ref label, loop)};\nEND IF";
            if (Regex.IsMatch(s, @"^BREAK$", Opt))
                return "LEAVE " + loop;
            if ((m = Regex.Match(s, @"^EXEC(UTE)?\s+(\S+)\s*(.*)$", Opt)).Success)
                return $"CALL {m.Groups[2].Value}({m.Groups[3].Value})";
            if ((m = Regex.Match(s, @"^DECLARE\s+(\S+)\s+TABLE\b(.*)$", Opt)).Success)
                return $"CREATE OR REPLACE TEMPORARY TABLE {m.Groups[1].Value}{m.Groups[2].Value}";
            if ((m = Regex.Match(s, @"^DECLARE\s+(.*)$", Opt)).Success)
            {
                // declare @v type [= x], … : T-SQL variables live on as MariaDB user variables
                var sets = TopLevel(m.Groups[1].Value, ",").Select(d =>
                {
                    var v = Regex.Match(d.Trim(), @"^(@\w+)\s+\w+(?:\s*\([^)]*\))?\s*(?:=\s*(.*))?$", Opt);
                    return $"{v.Groups[1].Value} = {(v.Groups[2].Success ? v.Groups[2].Value : "NULL")}";
                });
                return "SET " + string.Join(", ", sets);
            }
            s = Regex.Replace(s, @"^(CREATE|DROP)\s+TABLE\s+(?=`#)", "$1 TEMPORARY TABLE ", Opt);
            s = Regex.Replace(s, @"^INSERT\s+(?!INTO\b)", "INSERT INTO ", Opt);
            s = Regex.Replace(s, @"^DELETE\s+FROM\s+(\S+)\s+FROM\b", "DELETE $1 FROM", Opt);
            if ((m = Regex.Match(s, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*)$", Opt)).Success)
                s = $"SELECT {m.Groups[2].Value} LIMIT {m.Groups[1].Value}";
            if ((m = Regex.Match(s, @"^SELECT\s+(@\w+)\s*=(?!=)(.*)$", Opt)).Success)
                s = $"SELECT {m.Groups[2].Value} INTO {m.Groups[1].Value}";
            if ((m = Regex.Match(s, @"^UPDATE\s+\S+\s+SET\s+(.*)$", Opt)).Success)
            {
                // UPDATE x SET … FROM t x JOIN … WHERE …  ->  UPDATE t x JOIN … SET … WHERE …
                var parts = TopLevel(m.Groups[1].Value, "FROM");
                if (parts.Count == 2)
                {
                    var where = TopLevel(parts[1], "WHERE");
                    s = $"UPDATE {where[0]} SET {parts[0]}" + (where.Count > 1 ? " WHERE " + where[1] : "");
                }
            }
            return s;
        }

        /// <summary>The statement or BEGIN … END block at i, translated, for the body of WHILE or IF.</summary>
        static string Body(List<string> stmts, ref int i, ref int label, string loop)
        {
            if (!Regex.IsMatch(stmts[i], @"^BEGIN$", Opt))
                return Statement(stmts, ref i, ref label, loop);
            var body = new List<string>();
            for (i++; !Regex.IsMatch(stmts[i], @"^END$", Opt);)
                body.Add(Statement(stmts, ref i, ref label, loop));
            i++;
            return string.Join(";\n", body);
        }

        /// <summary>Splits s at the separator (a comma or a keyword) where it stands outside parentheses.</summary>
        static List<string> TopLevel(string s, string separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            foreach (Match m in Regex.Matches(s, @"[()]|" + (separator == "," ? "," : @"\b" + separator + @"\b"), Opt))
            {
                if (m.Value == "(") depth++;
                else if (m.Value == ")") depth--;
                else if (depth == 0)
                {
                    parts.Add(s.Substring(start, m.Index - start).Trim());
                    start = m.Index + m.Length;
                }
            }
            parts.Add(s.Substring(start).Trim());
            return parts;
        }
    }
}
