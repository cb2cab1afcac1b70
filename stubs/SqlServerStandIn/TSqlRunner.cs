// Stand-in for SQL Server's T-SQL engine: runs the T-SQL subset the collect service sends, on SQLite.
//
// Dialect (what this stand-in understands; everything else is passed to SQLite as written):
//  * Batches: statements end with ';' (the last one may omit it). `begin ... end` blocks,
//    `if <cond> <statement or begin-block> [else ...]`, `declare @v type [= expr]`, `set @v = expr`,
//    `select @a = expr[, @b = expr] [from ...]` (last row wins; no row leaves the variables as they were),
//    `exec[ute] name [@p =] expr [output], ...`, `return`; `print` and `set nocount on` etc. are ignored.
//  * `create|alter proc[edure] name [(]@p type [= default] [out|output], ...[)] as <batch>`: must be the
//    whole batch; its text is stored in table __procs and run statement by statement when called.
//    Parameters are bound as SQLite parameters (@p), coerced by the declared type (int/char/decimal);
//    OUTPUT parameters come back as the variable's final value.  Each `select` that returns columns is
//    one result set, so a procedure returns several sets, e.g. its data and a final `total_num` set.
//  * `create trigger|view ...` must be the whole batch and is passed to SQLite, so triggers are written
//    in SQLite form: `create trigger x after delete on t for each row begin insert ...; end`.
//  * Rewrites: object_id('x'[, 'U'|'P'|'TR'|'V']) -> lookup in view sysobjects (id, name, xtype, type:
//    tables, views, triggers, procedures); [x] -> "x"; dbo. dropped; N'..' -> '..'; getdate() ->
//    (datetime('now','localtime')); (max) dropped; isnull( -> ifnull(; len( -> length(; newid(); @@rowcount -> changes();
//    with (nolock) dropped; #t -> temp table tmp_t; `select ... into #t from ...` -> `create temp table
//    ... as select ...`; a leading `select [distinct] top n|(@n)` -> `... limit n` (not in subqueries).
//    Temp tables are dropped when a procedure call ends. Not translated: `+` on strings (use ||),
//    convert(), dateadd/datediff (use SQLite's date functions), cursors, while loops, transactions.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class TSqlRunner
    {
        private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "if", "begin", "select", "insert", "update", "delete", "create", "alter", "drop", "set", "declare", "exec", "execute", "return", "print", "truncate", "with" };
        private static readonly Regex ProcHead = new Regex(@"^\s*(create|alter)\s+proc(edure)?\s+([\w\.\[\]""]+)", Opt);
        private static readonly Regex ParamDecl = new Regex(@"^\s*@(\w+)\s+(\w+)(\s*\([^)]*\))?(\s*=\s*(.+?))?(\s+(out|output))?\s*$", Opt);

        private readonly SqliteConnection _db;
        private Dictionary<string, object> _vars = NewVars();
        private bool _returned;
        private int _depth;

        public readonly List<DataTable> Results = new List<DataTable>();
        public int Affected = -1;

        public TSqlRunner(SqliteConnection db) { _db = db; }

        public static Dictionary<string, object> NewVars() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Batch(string sql, Dictionary<string, object> vars)
        {
            _vars = vars ?? NewVars();
            Run(StripComments(sql));
        }

        /// <summary>Calls a stored procedure; returns its variables (OUTPUT parameters included).</summary>
        public Dictionary<string, object> Call(string name, IDictionary<string, object> args)
        {
            name = ObjectName(name);
            var text = Scalar("select body from __procs where name = @n collate nocase", ("n", name)) as string;
            if (text == null) throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
            text = StripComments(text);
            int headEnd = ProcHead.Match(text).Length, asAt = FindWord(text, headEnd, w => Is(w, "as"));
            var head = text.Substring(headEnd, asAt - headEnd).Trim();
            if (head.StartsWith("(") && head.EndsWith(")")) head = head.Substring(1, head.Length - 2);
            var vars = NewVars();
            var outer = _vars;
            _vars = vars;
            foreach (var m in SplitTop(head).Select(p => ParamDecl.Match(p)).Where(m => m.Success))
            {
                var p = m.Groups[1].Value;
                // A parameter with no argument and no default becomes null, where SQL Server
                // refuses the call for a missing parameter.
                object v = args.TryGetValue(p, out var given) ? given : m.Groups[5].Success ? Eval(m.Groups[5].Value) : null;
                vars[p] = Coerce(v, m.Groups[2].Value);
            }
            _depth++;
            try { Run(text.Substring(asAt + 2)); }
            finally
            {
                _vars = outer;
                _returned = false;
                // Temp tables are dropped only when the outermost call ends, and all of the
                // connection's temp tables go, including ones the calling batch made before the
                // call. SQL Server drops a procedure's temp tables when that procedure ends and
                // keeps the caller's.
                if (--_depth == 0) DropTempTables();
            }
            return vars;
        }

        private void Run(string s)
        {
            int i = 0;
            while (!_returned && (i = SkipWs(s, i)) < s.Length)
            {
                var w = WordAt(s, i);
                if (Is(w, "if"))
                {
                    int bodyAt = FindWord(s, i + 2, StatementWords.Contains), bodyEnd = Extent(s, bodyAt), j = SkipWs(s, bodyEnd);
                    bool hasElse = Is(WordAt(s, j), "else");
                    int end = hasElse ? Extent(s, SkipWs(s, j + 4)) : bodyEnd;
                    if (Truth(s.Substring(i + 2, bodyAt - i - 2))) Run(s.Substring(bodyAt, bodyEnd - bodyAt));
                    else if (hasElse) Run(s.Substring(j + 4, end - j - 4));
                    i = end;
                }
                else if (Is(w, "begin"))
                {
                    int end = Extent(s, i);
                    Run(s.Substring(i + 5, end - i - 8));
                    i = end;
                }
                else if ((Is(w, "create") || Is(w, "alter")) && Regex.IsMatch(s.Substring(i), @"^\w+\s+(proc|procedure|trigger|view)\b", Opt))
                {
                    Define(s.Substring(i).Trim());
                    return;
                }
                else
                {
                    int end = Extent(s, i);
                    Statement(s.Substring(i, end - i).Trim());
                    i = end;
                }
            }
        }

        /// <summary>End of the statement, block or if/else starting at i.</summary>
        private static int Extent(string s, int i)
        {
            var w = WordAt(s, i);
            if (Is(w, "begin"))
            {
                foreach (var t in Tokens(s, i))
                    if (t.depth == 1 && Is(t.word, "end")) return t.pos + 3;
                throw new InvalidOperationException("'begin' without 'end'.");
            }
            if (Is(w, "if"))
            {
                int e = Extent(s, FindWord(s, i + 2, StatementWords.Contains)), j = SkipWs(s, e);
                return Is(WordAt(s, j), "else") ? Extent(s, SkipWs(s, j + 4)) : e;
            }
            return FindWord(s, i, t => t == ";" || Is(t, "else"));
        }

        private void Define(string s)
        {
            var m = ProcHead.Match(s);
            if (!m.Success) { Query(Translate(s)); return; }
            // Altering a procedure that does not exist creates it, where SQL Server reports that
            // the object does not exist.
            var verb = m.Groups[1].Value.ToLowerInvariant() == "alter" ? "insert or replace" : "insert";
            Exec($"{verb} into __procs(name, body) values(@n, @b)", ("n", ObjectName(m.Groups[3].Value)), ("b", s));
        }

        private void Statement(string st)
        {
            var w = WordAt(st, 0).ToLowerInvariant();
            Match m;
            switch (w)
            {
                // Print sends nothing, so no informational message reaches the client as it would
                // from SQL Server.
                case "print": return;
                // Return ends the procedure but ignores any status value after it, which SQL
                // Server hands back as the return status.
                case "return": _returned = true; return;
                case "declare":
                    foreach (var d in SplitTop(st.Substring(7)))
                        if ((m = Regex.Match(d, @"^\s*@(\w+)\s+(\w+)(\s*\([^)]*\))?(\s*=\s*(.+))?$", Opt)).Success)
                            _vars[m.Groups[1].Value] = Coerce(m.Groups[5].Success ? Eval(m.Groups[5].Value) : null, m.Groups[2].Value);
                    return;
                case "set":
                    // Set needs no prior declare and stores the value without coercing it: after
                    // declare @i int, set @i = 2.7 leaves 2.7, where SQL Server stores 2 and
                    // rejects an undeclared variable.
                    if ((m = Regex.Match(st, @"^set\s+@(\w+)\s*=\s*(.+)$", Opt)).Success) _vars[m.Groups[1].Value] = Eval(m.Groups[2].Value);
                    return;
                case "exec":
                case "execute":
                    ExecProc(st.Substring(w.Length));
                    return;
                case "drop":
                    if ((m = Regex.Match(st, @"^drop\s+proc(edure)?\s+([\w\.\[\]""]+)\s*$", Opt)).Success)
                    {
                        // Dropping a procedure that does not exist deletes nothing and raises no
                        // error, where SQL Server fails.
                        Exec("delete from __procs where name = @n collate nocase", ("n", ObjectName(m.Groups[2].Value)));
                        return;
                    }
                    break;
                case "select":
                    if (Regex.IsMatch(st, @"^select\s+@\w+\s*=", Opt)) { Assign(st.Substring(6)); return; }
                    break;
            }
            var sql = Translate(st);
            var n = Query(sql);
            // Rows are still counted after set nocount on, which is ignored; with it, SQL Server
            // makes ExecuteNonQuery return -1.
            if (Regex.IsMatch(sql, @"^\s*(insert|update|delete)\b", Opt)) Affected = Math.Max(Affected, 0) + n;
        }

        private void Assign(string body)
        {
            int from = FindWord(body, 0, t => Is(t, "from"));
            var items = SplitTop(body.Substring(0, from)).Select(x => Regex.Match(x, @"^\s*@(\w+)\s*=\s*(.+)$", Opt)).ToList();
            var sql = Translate("select " + string.Join(", ", items.Select(x => x.Groups[2].Value)) + " " + body.Substring(from));
            using (var r = Command(sql).ExecuteReader())
                while (r.Read())
                    for (int k = 0; k < items.Count; k++) _vars[items[k].Groups[1].Value] = r.IsDBNull(k) ? null : r.GetValue(k);
        }

        private void ExecProc(string rest)
        {
            var m = Regex.Match(rest, @"^\s*([\w\.\[\]""]+)\s*(.*)$", Opt);
            var name = ObjectName(m.Groups[1].Value);
            var decl = ProcParams(name);
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var outs = new List<(string param, string variable)>();
            int pos = 0;
            foreach (var a in SplitTop(m.Groups[2].Value).Where(a => a.Trim().Length > 0))
            {
                var am = Regex.Match(a, @"^\s*(?:@(\w+)\s*=\s*)?(.+?)(\s+(out|output))?\s*$", Opt);
                // Call never reads named arguments the procedure does not declare, or positional
                // ones past its list (named p0, p1, ...), so no error is raised as it would be by
                // SQL Server.
                var p = am.Groups[1].Success ? am.Groups[1].Value : pos < decl.Count ? decl[pos] : "p" + pos;
                pos++;
                args[p] = Eval(am.Groups[2].Value);
                if (am.Groups[3].Success) outs.Add((p, am.Groups[2].Value.Trim().TrimStart('@')));
            }
            var result = Call(name, args);
            foreach (var o in outs) _vars[o.variable] = result.TryGetValue(o.param, out var v) ? v : null;
        }

        private List<string> ProcParams(string name)
        {
            var text = StripComments(Scalar("select body from __procs where name = @n collate nocase", ("n", name)) as string ?? "");
            var head = ProcHead.Match(text);
            if (!head.Success) return new List<string>();
            var part = text.Substring(head.Length, FindWord(text, head.Length, w => Is(w, "as")) - head.Length).Trim().Trim('(', ')');
            return SplitTop(part).Select(p => ParamDecl.Match(p)).Where(x => x.Success).Select(x => x.Groups[1].Value).ToList();
        }

        private object Eval(string expr) => Scalar(Translate("select " + expr));

        private bool Truth(string cond) => Convert.ToInt64(Eval("case when " + cond + " then 1 else 0 end") ?? 0L) == 1;

        /// <summary>Runs a translated statement; a statement that yields columns adds a result set.</summary>
        private int Query(string sql)
        {
            using (var r = Command(sql).ExecuteReader())
            {
                if (r.FieldCount == 0) return Math.Max(r.RecordsAffected, 0);
                var table = new DataTable("Table" + Results.Count);
                for (int k = 0; k < r.FieldCount; k++)
                {
                    var col = r.GetName(k);
                    while (table.Columns.Contains(col)) col += "1";
                    // Every column is typed object, so GetFieldType on the reader gives Object
                    // rather than the column's type as SqlDataReader would. Duplicate names get 1
                    // appended each time (x, x1, x11).
                    table.Columns.Add(col, typeof(object));
                }
                var row = new object[r.FieldCount];
                while (r.Read())
                {
                    r.GetValues(row);
                    table.Rows.Add(row);
                }
                Results.Add(table);
                return 0;
            }
        }

        private object Scalar(string sql, params (string, object)[] ps)
        {
            var v = Command(sql, ps).ExecuteScalar();
            return v is DBNull ? null : v;
        }

        private void Exec(string sql, params (string, object)[] ps) => Command(sql, ps).ExecuteNonQuery();

        /// <summary>A SQLite command with every @variable of the text bound from the current variables.</summary>
        private SqliteCommand Command(string sql, params (string name, object value)[] ps)
        {
            var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Outside(sql, seg => { foreach (Match v in Regex.Matches(seg, @"(?<![@\w])@(\w+)")) names.Add(v.Groups[1].Value); return seg; });
            foreach (var n in names)
            {
                var given = ps.FirstOrDefault(p => string.Equals(p.name, n, StringComparison.OrdinalIgnoreCase));
                var value = given.name != null ? given.value : _vars.TryGetValue(n, out var v) ? v : null;
                cmd.Parameters.Add(new SqliteParameter("@" + n, value ?? DBNull.Value));
            }
            return cmd;
        }

        private void DropTempTables()
        {
            var names = new List<string>();
            using (var r = Command("select name from sqlite_temp_master where type = 'table'").ExecuteReader())
                while (r.Read()) names.Add(r.GetString(0));
            foreach (var n in names) Exec($"drop table temp.\"{n}\"");
        }

        /// <summary>T-SQL statement -> SQLite statement (rules listed at the top of this file).</summary>
        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bobject_id\s*\(\s*N?'([^']*)'\s*(?:,\s*N?'(\w+)'\s*)?\)", m =>
                "(select id from sysobjects where name = '" + ObjectName(m.Groups[1].Value) + "' collate nocase" +
                (m.Groups[2].Success ? " and xtype = '" + m.Groups[2].Value.ToUpperInvariant() + "'" : "") + ")", Opt);
            sql = Regex.Replace(sql, @"^\s*select\s+(.*?)\s+into\s+(#?[\w\.\[\]""]+)\s+(from\b.*)$",
                m => "create " + (m.Groups[2].Value.StartsWith("#") ? "temp " : "") + "table " + m.Groups[2].Value + " as select " + m.Groups[1].Value + " " + m.Groups[3].Value, Opt);
            sql = Regex.Replace(sql, @"(?<![\w'])N('(?:[^']|'')*')|'(?:[^']|'')*'", m => m.Groups[1].Success ? m.Groups[1].Value : m.Value);
            sql = Outside(sql, seg =>
            {
                seg = Regex.Replace(seg, @"(\[dbo\]|\bdbo)\s*\.\s*", "", Opt);
                seg = Regex.Replace(seg, @"\[([^\]]*)\]", "\"$1\"");
                seg = Regex.Replace(seg, @"\bgetdate\s*\(\s*\)", "(datetime('now','localtime'))", Opt);
                seg = Regex.Replace(seg, @"\(\s*max\s*\)", "", Opt);
                seg = Regex.Replace(seg, @"\bisnull\s*\(", "ifnull(", Opt);
                seg = Regex.Replace(seg, @"\blen\s*\(", "length(", Opt);
                seg = Regex.Replace(seg, @"\bnewid\s*\(\s*\)", "lower(hex(randomblob(16)))", Opt);
                seg = Regex.Replace(seg, @"@@rowcount\b", "changes()", Opt);
                seg = Regex.Replace(seg, @"\bwith\s*\(\s*nolock\s*\)", "", Opt);
                seg = Regex.Replace(seg, @"\bcreate\s+table\s+#", "create temp table #", Opt);
                return Regex.Replace(seg, @"#(\w+)", "tmp_$1");
            });
            var top = Regex.Match(sql, @"\bselect\s+(distinct\s+)?(top\b\s*(?:\(\s*(@?\w+)\s*\)|(@?\w+)))", Opt);
            if (top.Success && sql.Take(top.Index).Count(c => c == '(') == sql.Take(top.Index).Count(c => c == ')'))
            {
                var n = top.Groups[3].Success ? top.Groups[3].Value : top.Groups[4].Value;
                sql = sql.Remove(top.Groups[2].Index, top.Groups[2].Length).TrimEnd().TrimEnd(';') + " limit " + n;
            }
            return sql;
        }

        // ---- text helpers ----

        /// <summary>Applies f to the parts of the text outside '...' literals.</summary>
        private static string Outside(string s, Func<string, string> f)
        {
            var sb = new StringBuilder();
            int last = 0;
            foreach (Match lit in Regex.Matches(s, @"'(?:[^']|'')*'"))
            {
                sb.Append(f(s.Substring(last, lit.Index - last))).Append(lit.Value);
                last = lit.Index + lit.Length;
            }
            return sb.Append(f(s.Substring(last))).ToString();
        }

        private static string StripComments(string s) =>
            Regex.Replace(s ?? "", @"'(?:[^']|'')*'|--[^\n]*|/\*.*?\*/", m => m.Value.StartsWith("'") ? m.Value : " ", RegexOptions.Singleline);

        /// <summary>Words and ';' with their nesting depth (parentheses, begin/case ... end); literals skipped.</summary>
        private static IEnumerable<(int pos, string word, int depth)> Tokens(string s, int i)
        {
            int depth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    i++;
                    while (i < s.Length && !(s[i] == close && !(close == '\'' && i + 1 < s.Length && s[i + 1] == '\''))) i += s[i] == '\'' && close == '\'' ? 2 : 1;
                    i++;
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    var w = s.Substring(start, i - start);
                    if (Is(w, "end")) depth--;
                    yield return (start, w, Is(w, "end") ? depth + 1 : depth);
                    if (Is(w, "begin") || Is(w, "case")) depth++;
                }
                else
                {
                    if (c == '(') depth++;
                    else if (c == ')') depth--;
                    else if (c == ';') yield return (i, ";", depth);
                    i++;
                }
            }
        }

        /// <summary>Position of the first top-level token matching stop, or the text's end.</summary>
        private static int FindWord(string s, int i, Func<string, bool> stop)
        {
            foreach (var t in Tokens(s, i))
                if (t.depth == 0 && stop(t.word)) return t.pos;
            return s.Length;
        }

        private static List<string> SplitTop(string s)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        private static int SkipWs(string s, int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ';')) i++;
            return i;
        }

        private static string WordAt(string s, int i) => Regex.Match(s.Substring(Math.Min(i, s.Length)), @"^[\w@#]*").Value;

        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>"[dbo].[name]" / "dbo.name" -> "name".</summary>
        internal static string ObjectName(string name) => name.Split('.').Last().Trim().Trim('[', ']', '"');

        /// <summary>
        /// Values are converted only for integer, bit, floating, decimal, money, char and text type
        /// names; other types such as datetime keep the value as given. Unlike SQL Server, integers
        /// are rounded rather than truncated (2.7 gives 3 where CAST(2.7 AS int) gives 2), decimals
        /// become doubles, char lengths are not enforced, and a bit OUTPUT parameter comes back as
        /// Int64 where SqlClient gives Boolean.
        /// </summary>
        private static object Coerce(object v, string type)
        {
            if (v == null || v is DBNull) return null;
            type = type.ToLowerInvariant();
            if (type.Contains("int") || type == "bit") return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            if (type == "decimal" || type == "numeric" || type == "float" || type == "real" || type.Contains("money"))
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (type.Contains("char") || type.Contains("text")) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return v;
        }
    }
}
