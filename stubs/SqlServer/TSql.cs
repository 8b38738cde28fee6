// Stand-in for SQL Server, its T-SQL translation: turns the T-SQL that the project and EF6's SqlServer provider send into
// SQLite statements (token level: statement split without semicolons, N'..', 0x.., TOP, OFFSET/FETCH, CONVERT/CAST,
// GETDATE(), CURRENT_TIMESTAMP, LEN(), [db].[dbo].[t], INSERT without INTO, DELETE without FROM, IDENTITY,
// INFORMATION_SCHEMA.TABLES, serverproperty). Procedural T-SQL is refused with an error naming the statement.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    class Tok
    {
        public string T;   // text as SQLite gets it
        public char K;     // w word, i quoted identifier, s string, n number, p punctuation
        public Tok(string t, char k) { T = t; K = k; }
        public string U => K == 'w' ? T.ToUpperInvariant() : T;
        public string Name => K == 'i' ? T.Substring(1, T.Length - 2) : T;
        public bool Is(string word) => K == 'w' && string.Equals(T, word, StringComparison.OrdinalIgnoreCase);
        public bool IsName => K == 'w' || K == 'i';
        public override string ToString() => T;
    }

    class Stmt
    {
        public List<Tok> Toks;
        public string First => Toks.Count > 0 ? Toks[0].U : "";
        public string Text => string.Join(" ", Toks.Select(t => t.T));
        public string[] Hints;                        // result column types guessed from the select list
        public List<string> IdentityColumns = new List<string>();
        public string Table;                          // table of CREATE TABLE / ALTER TABLE
        public List<string> Attach = new List<string>(); // other databases named as [db].[dbo].[t]
    }

    static class TSql
    {
        // the first procedural statement of each batch that src/ sends
        static readonly HashSet<string> Procedural = new HashSet<string> { "DECLARE", "EXEC", "IF" };
        static readonly HashSet<string> Starters = new HashSet<string> {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "USE", "BEGIN", "COMMIT", "DECLARE", "EXEC", "IF" };
        public static readonly HashSet<string> CharTypes = new HashSet<string> { "nvarchar" };
        static readonly HashSet<string> TypeNames = new HashSet<string> { "nvarchar", "int", "bigint", "bit", "datetime", "varbinary" };

        public static List<Tok> Tokenize(string s)
        {
            var r = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
                {
                    int st = c == '\'' ? i : i + 1, j = st + 1;
                    while (j < n) { if (s[j] == '\'') { if (j + 1 < n && s[j + 1] == '\'') { j += 2; continue; } break; } j++; }
                    r.Add(new Tok(s.Substring(st, Math.Min(j + 1, n) - st), 's')); i = j + 1; continue;
                }
                if (c == '[') { int j = s.IndexOf(']', i); if (j < 0) j = n - 1; r.Add(new Tok(s.Substring(i, j - i + 1), 'i')); i = j + 1; continue; }
                if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                {
                    int j = i + 2; while (j < n && Uri.IsHexDigit(s[j])) j++;
                    string hex = s.Substring(i + 2, j - i - 2);
                    if (hex.Length % 2 == 1) hex = "0" + hex;
                    r.Add(new Tok("X'" + hex + "'", 's')); i = j; continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    int j = i; while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                    r.Add(new Tok(s.Substring(i, j - i), 'n')); i = j; continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#' || c == '$')
                {
                    int j = i + 1; while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@' || s[j] == '#' || s[j] == '$')) j++;
                    r.Add(new Tok(s.Substring(i, j - i), 'w')); i = j; continue;
                }
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "||" || two == "!<" || two == "!>")
                { r.Add(new Tok(two, 'p')); i += 2; continue; }
                r.Add(new Tok(c.ToString(), 'p')); i++;
            }
            return r;
        }

        // Splits a batch into statements: at ';' and before a keyword that starts a statement (T-SQL needs no ';').
        public static List<Stmt> Split(string sql)
        {
            var all = Tokenize(sql);
            var res = new List<Stmt>();
            var cur = new List<Tok>();
            int depth = 0;
            bool sawValues = false, sawSelect = false;
            foreach (var t in all)
            {
                if (t.T == "(") depth++;
                if (t.T == ")") depth--;
                if (t.T == ";" && depth == 0) { Flush(res, ref cur); sawValues = sawSelect = false; continue; }
                if (t.K == 'w' && depth == 0 && cur.Count > 0 && Starters.Contains(t.U) && StartsHere(t.U, cur, sawValues, sawSelect))
                { Flush(res, ref cur); sawValues = sawSelect = false; }
                if (depth == 0 && t.Is("VALUES")) sawValues = true;
                if (depth == 0 && t.Is("SELECT")) sawSelect = true;
                cur.Add(t);
            }
            Flush(res, ref cur);
            return res;
        }

        static void Flush(List<Stmt> res, ref List<Tok> cur)
        {
            if (cur.Count > 0) res.Add(new Stmt { Toks = cur });
            cur = new List<Tok>();
        }

        static bool StartsHere(string k, List<Tok> cur, bool sawValues, bool sawSelect)
        {
            string first = cur[0].U, prev = cur[cur.Count - 1].U;
            switch (k)
            {
                case "SELECT":
                    if (prev == "UNION" || prev == "ALL" || prev == "AS") return false;
                    if (first == "INSERT" && !sawValues && !sawSelect) return false;
                    if (first == "CREATE" && !sawSelect) return false;
                    return !Procedural.Contains(first);
                case "INSERT": case "UPDATE": case "DELETE":
                    return prev != "ON";
                case "IF":
                    return prev != "TABLE";
                default:
                    return true;
            }
        }

        // A statement this stand-in does not run: procedural T-SQL.
        public static string Refused(Stmt st)
        {
            // Statements opening with DECLARE, EXEC or IF are not run here at all; the keyword is
            // handed back so the statement can be refused by name, while SQL Server executes such
            // procedural batches.
            return Procedural.Contains(st.First) ? st.First : null;
        }

        static int Match(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].T == "(") d++;
                else if (t[i].T == ")" && --d == 0) return i;
            }
            return t.Count - 1;
        }

        static List<Tok> W(params string[] words) => words.Select(x => new Tok(x, x == "(" || x == ")" || x == "," ? 'p' : 'w')).ToList();

        static string SqliteType(string tsql)
        {
            switch (tsql.ToLowerInvariant())
            {
                case "bit": case "int": case "bigint": return "INTEGER";
                case "varbinary": return "BLOB";
                // Any type not listed, such as decimal, float or datetime, becomes TEXT, so a CAST
                // or CONVERT to it gives text here, where SQL Server gives a value of that type.
                default: return "TEXT";
            }
        }

        // Result column types the select list names where SQLite keeps none (CAST, COUNT(*)).
        public static string[] SelectHints(List<Tok> t)
        {
            if (t.Count == 0 || !t[0].Is("SELECT")) return null;
            var items = new List<List<Tok>>();
            var cur = new List<Tok>();
            int d = 0, i = 1;
            if (i < t.Count && t[i].Is("DISTINCT")) i++;
            if (i < t.Count && t[i].Is("TOP")) { i++; if (i < t.Count && t[i].T == "(") i = Match(t, i) + 1; else i++; }
            for (; i < t.Count; i++)
            {
                if (t[i].T == "(") d++;
                if (t[i].T == ")") d--;
                if (d == 0 && (t[i].Is("FROM") || t[i].Is("INTO") || t[i].Is("WHERE") || t[i].Is("UNION") || t[i].Is("ORDER"))) break;
                if (d == 0 && t[i].T == ",") { items.Add(cur); cur = new List<Tok>(); continue; }
                cur.Add(t[i]);
            }
            items.Add(cur);
            var hints = new string[items.Count];
            for (int k = 0; k < items.Count; k++)
            {
                var it = items[k];
                if (it.Count == 0 || (it[it.Count - 1].T == "*" && (it.Count == 1 || it[it.Count - 2].T == "."))) return null;
                if (it[0].Is("CAST") && it.Count > 2)
                {
                    int close = Match(it, 1), dd = 0;
                    for (int j = 2; j < close; j++)
                    {
                        if (it[j].T == "(") dd++; else if (it[j].T == ")") dd--;
                        else if (dd == 0 && it[j].Is("AS")) hints[k] = it[j + 1].Name.ToLowerInvariant();
                    }
                }
                else if (it[0].Is("COUNT")) hints[k] = "int";
            }
            return hints;
        }

        // Rewrites one statement's tokens into SQLite's dialect; other databases named go to st.Attach.
        public static void Rewrite(Stmt st, string currentDb)
        {
            var t = st.Toks;
            st.Hints = SelectHints(t);
            // [db].[dbo].[t] and [dbo].[t]
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].IsName || i + 2 >= t.Count || t[i + 1].T != "." || (i > 0 && t[i - 1].T == ".")) continue;
                bool threePart = i + 3 < t.Count && t[i + 2].Name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && t[i + 3].T == ".";
                if (threePart && !t[i].Name.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                {
                    if (t[i].Name.Equals(currentDb, StringComparison.OrdinalIgnoreCase)) t.RemoveRange(i, 4);
                    else { st.Attach.Add(t[i].Name); t.RemoveRange(i + 2, 2); }
                    continue;
                }
                if (t[i].Name.Equals("dbo", StringComparison.OrdinalIgnoreCase)) t.RemoveRange(i, 2);
            }
            string first = st.First;
            if (first == "INSERT" && t.Count > 1 && !t[1].Is("INTO")) t.Insert(1, new Tok("INTO", 'w'));
            if (first == "DELETE" && t.Count > 1 && !t[1].Is("FROM")) t.Insert(1, new Tok("FROM", 'w'));
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                string u = x.U;
                bool call = i + 1 < t.Count && t[i + 1].T == "(";
                if ((x.K == 'w' && u == "GETDATE" && call) || u == "CURRENT_TIMESTAMP")
                {
                    if (call) t.RemoveRange(i + 1, Match(t, i + 1) - i);
                    // GETDATE() and CURRENT_TIMESTAMP become a local-time string from SQLite's
                    // strftime, so the result is text, not the datetime value SQL Server returns.
                    t[i] = new Tok("strftime('%Y-%m-%d %H:%M:%f','now','localtime')", 'w');
                }
                else if (u == "LEN" && call) t[i] = new Tok("LENGTH", 'w');
                else if (u == "SERVERPROPERTY" && call)
                {
                    int close = Match(t, i + 1);
                    string prop = close == i + 3 ? t[i + 2].T.Trim('\'') : "";
                    t.RemoveRange(i, close - i + 1);
                    // Only EngineEdition is answered, with a fixed 3; every other property name
                    // gives NULL here, whereas SQL Server returns values for other properties too,
                    // such as ProductVersion.
                    t.Insert(i, prop.Equals("EngineEdition", StringComparison.OrdinalIgnoreCase) ? new Tok("3", 'n') : new Tok("NULL", 'w'));
                }
                else if (u == "CONVERT" && call)
                {
                    // CONVERT(type, expr [, style]) -> CAST(expr AS type), dates stay text
                    int close = Match(t, i + 1), c1 = Comma(t, i + 1, close);
                    if (c1 < 0) continue;
                    int c2 = Comma(t, c1, close);
                    string type = t[i + 2].Name;
                    // The style argument after a second comma is dropped for every target type,
                    // whereas SQL Server uses it to read or format dates, so CONVERT(datetime, x,
                    // 103) gives x unchanged here.
                    var expr = t.GetRange(c1 + 1, (c2 > 0 ? c2 : close) - c1 - 1);
                    t.RemoveRange(i, close - i + 1);
                    if (type.ToLowerInvariant().StartsWith("date") || type.ToLowerInvariant().StartsWith("smalldate"))
                        t.InsertRange(i, new[] { new Tok("(", 'p') }.Concat(expr).Concat(new[] { new Tok(")", 'p') }));
                    else
                        t.InsertRange(i, new[] { new Tok("CAST", 'w'), new Tok("(", 'p') }.Concat(expr).Concat(W("AS", SqliteType(type), ")")));
                }
                else if (u == "CAST" && call)
                {
                    int close = Match(t, i + 1), asAt = -1, d = 0;
                    for (int j = i + 2; j < close; j++)
                    {
                        if (t[j].T == "(") d++; else if (t[j].T == ")") d--;
                        else if (d == 0 && t[j].Is("AS")) asAt = j;
                    }
                    if (asAt < 0) continue;
                    string type = t[asAt + 1].Name;
                    t.RemoveRange(asAt + 1, close - asAt - 1);
                    t.Insert(asAt + 1, new Tok(SqliteType(type), 'w'));
                }
                else if (x.K == 'p' && x.T == "+" && ((i > 0 && t[i - 1].K == 's') || (i + 1 < t.Count && t[i + 1].K == 's')))
                    t[i] = new Tok("||", 'p');
                else if (u == "INFORMATION_SCHEMA" && i + 2 < t.Count && t[i + 1].T == "." && t[i + 2].Is("TABLES"))
                {
                    t.RemoveRange(i, 3);
                    // Only tables are listed, and every row has TABLE_SCHEMA 'dbo' and TABLE_TYPE
                    // 'BASE TABLE', whereas SQL Server also lists views, with TABLE_TYPE 'VIEW'.
                    t.InsertRange(i, Tokenize("(SELECT '" + currentDb + "' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, " +
                        "'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')"));
                }
            }
            // SELECT TOP (n) ... -> SELECT ... LIMIT n
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("TOP") || i == 0 || !(t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT"))) continue;
                List<Tok> n;
                if (t[i + 1].T == "(") { int c = Match(t, i + 1); n = t.GetRange(i + 2, c - i - 2); t.RemoveRange(i, c - i + 1); }
                else { n = new List<Tok> { t[i + 1] }; t.RemoveRange(i, 2); }
                int d = 0, end = t.Count;
                for (int j = i; j < t.Count; j++)
                {
                    if (t[j].T == "(") d++;
                    else if (t[j].T == ")" && --d < 0) { end = j; break; }
                }
                t.InsertRange(end, new[] { new Tok("LIMIT", 'w') }.Concat(n));
            }
            // ORDER BY ... OFFSET x ROWS FETCH NEXT y ROWS ONLY -> LIMIT y OFFSET x
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("OFFSET")) continue;
                int j = i + 1;
                while (j < t.Count && !t[j].Is("ROWS")) j++;
                if (j >= t.Count) continue;
                var x = t.GetRange(i + 1, j - i - 1);
                int end = j + 1;
                List<Tok> y = new List<Tok> { new Tok("-1", 'n') };
                if (end < t.Count && t[end].Is("FETCH"))
                {
                    int k = end + 2;
                    while (k < t.Count && !t[k].Is("ROWS")) k++;
                    y = t.GetRange(end + 2, k - end - 2);
                    end = Math.Min(k + 2, t.Count);
                }
                t.RemoveRange(i, end - i);
                t.InsertRange(i, new[] { new Tok("LIMIT", 'w') }.Concat(y).Concat(new[] { new Tok("OFFSET", 'w') }).Concat(x));
            }
            if (first == "CREATE" || first == "ALTER") Ddl(st);
        }

        static int Comma(List<Tok> t, int from, int close)
        {
            int d = 0;
            for (int j = from + 1; j < close; j++)
            {
                if (t[j].T == "(") d++; else if (t[j].T == ")") d--;
                else if (d == 0 && t[j].T == ",") return j;
            }
            return -1;
        }

        // Column definitions: T-SQL type names kept (they are what the result columns answer in), (max) -> (-1),
        // character columns case-insensitive as SQL Server's default collation, IDENTITY noted for a trigger.
        static void Ddl(Stmt st)
        {
            var t = st.Toks;
            int k = 1;
            if (k < t.Count && t[k].Is("INDEX"))
            {
                // index names are per table in SQL Server, per database in SQLite
                int on = t.FindIndex(x => x.Is("ON"));
                if (on > 0 && on + 1 < t.Count) t[on - 1] = new Tok("[" + t[on + 1].Name + "." + t[on - 1].Name + "]", 'i');
                return;
            }
            if (k >= t.Count || !t[k].Is("TABLE")) return;
            int p = k + 1;
            if (p + 2 < t.Count && t[p].Is("IF")) p += t[p + 1].Is("NOT") ? 3 : 2;
            if (p >= t.Count) return;
            st.Table = t[p].Name;
            if (st.First == "ALTER") return;   // ALTER TABLE t ADD CONSTRAINT is handled by a rebuild
            int open = p + 1;
            if (open >= t.Count || t[open].T != "(") return;
            int close = Match(t, open);
            int start = open + 1;
            for (int j = start, d = 0; j <= close; j++)
            {
                if (t[j].T == "(") d++;
                else if (t[j].T == ")" && j != close) d--;
                if ((d == 0 && t[j].T == ",") || j == close)
                {
                    int before = t.Count;
                    ColumnDef(t, start, j, st);
                    j += t.Count - before; close += t.Count - before;
                    start = j + 1;
                }
            }
        }

        static void ColumnDef(List<Tok> t, int s, int e, Stmt st)
        {
            if (s + 1 >= e || !t[s].IsName) return;
            string f = t[s].U;
            if (f == "CONSTRAINT" || f == "PRIMARY" || f == "UNIQUE" || f == "FOREIGN" || f == "CHECK" || f == "INDEX") return;
            string type = t[s + 1].Name.ToLowerInvariant();
            if (!TypeNames.Contains(type)) return;
            var d = t.GetRange(s, e - s);
            d[1] = new Tok(type, 'w');
            int after = 2;
            if (after < d.Count && d[after].T == "(")
            {
                int c = Match(d, after);
                for (int j = after; j < c; j++) if (d[j].Is("MAX")) d[j] = new Tok("-1", 'n');
                after = c + 1;
            }
            int id = d.FindIndex(x => x.Is("IDENTITY"));
            if (id >= 0)
            {
                d.RemoveRange(id, id + 1 < d.Count && d[id + 1].T == "(" ? Match(d, id + 1) - id + 1 : 1);
                int nn = d.FindIndex(x => x.Is("NOT"));
                if (nn >= 0 && nn + 1 < d.Count && d[nn + 1].Is("NULL")) d.RemoveRange(nn, 2);
                st.IdentityColumns.Add(t[s].Name);
            }
            // SQLite's NOCASE folds only ASCII letters, so 'É' and 'é' compare unequal here,
            // though SQL Server's case-insensitive default collation treats them as equal.
            if (CharTypes.Contains(type)) d.InsertRange(after, W("COLLATE", "NOCASE"));
            t.RemoveRange(s, e - s);
            t.InsertRange(s, d);
        }
    }
}
