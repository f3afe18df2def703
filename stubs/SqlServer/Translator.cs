// Stand-in for Microsoft SQL Server: turns the T-SQL that the suite sends into SQLite statements
// (tokens, statement splitting, and the rewrites of T-SQL forms that SQLite lacks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStub
{
    enum K { Word, Name, Str, Num, Var, Op }

    class Tok
    {
        public string T; public K K;
        public Tok(string t, K k) { T = t; K = k; }
        public string U { get { return K == K.Word ? T.ToUpperInvariant() : T; } }
        public bool Is(string w) { return K == K.Word && string.Equals(T, w, StringComparison.OrdinalIgnoreCase); }
        public bool IsOp(string o) { return K == K.Op && T == o; }
        public override string ToString() { return T; }
    }

    static class Translator
    {
        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
                {
                    // The N prefix is dropped, so N'x' and 'x' yield the same text literal, unlike
                    // SQL Server, which types them as nvarchar and varchar.
                    if (c != '\'') i++;
                    var sb = new StringBuilder("'");
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append("''"); i += 2; continue; } i++; break; }
                        sb.Append(s[i++]);
                    }
                    r.Add(new Tok(sb.Append('\'').ToString(), K.Str));
                    continue;
                }
                if (c == '[') { int e = s.IndexOf(']', i); r.Add(new Tok("\"" + s.Substring(i + 1, e - i - 1) + "\"", K.Name)); i = e + 1; continue; }
                if (c == '"') { int e = s.IndexOf('"', i + 1); r.Add(new Tok(s.Substring(i, e - i + 1), K.Name)); i = e + 1; continue; }
                if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int st = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E') && i + 1 < s.Length && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+')) { i += 2; while (i < s.Length && char.IsDigit(s[i])) i++; }
                    r.Add(new Tok(s.Substring(st, i - st), K.Num));
                    continue;
                }
                if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
                {
                    int st = i;
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    string w = s.Substring(st, i - st);
                    r.Add(new Tok(w, c == '@' ? K.Var : c == '#' ? K.Name : K.Word));
                    continue;
                }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" || two == "+=" || two == "-=")
                { r.Add(new Tok(two, K.Op)); i += 2; continue; }
                r.Add(new Tok(c.ToString(), K.Op));
                i++;
            }
            return r;
        }

        public static string Join(IEnumerable<Tok> toks) { return string.Join(" ", toks.Select(t => t.T)); }

        // ---------- statement splitting ----------

        static readonly HashSet<string> Starters = new HashSet<string> {
            "INSERT", "UPDATE", "DELETE", "DECLARE", "IF", "ELSE", "BEGIN", "END", "RAISERROR", "TRUNCATE",
            "CREATE", "DROP", "EXEC", "EXECUTE", "RETURN", "WHILE", "PRINT", "SET", "SELECT", "ALTER", "COMMIT", "ROLLBACK", "SP_RENAME" };

        /// <summary>Splits a batch into simple statements (IF/ELSE/BEGIN/END/WHILE become their own pieces).</summary>
        public static List<List<Tok>> Split(List<Tok> toks)
        {
            var res = new List<List<Tok>>();
            var cur = new List<Tok>();
            int depth = 0, caseDepth = 0;
            Action flush = () => { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); };
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                if (t.IsOp("(")) depth++;
                if (t.IsOp(")")) depth--;
                if (depth == 0 && t.IsOp(";")) { flush(); continue; }
                if (t.Is("CASE")) caseDepth++;
                if (depth == 0 && t.K == K.Word && Starters.Contains(t.U) && !((t.Is("END") || t.Is("ELSE")) && caseDepth > 0) && StartsHere(cur, toks, i))
                {
                    flush();
                    cur.Add(t);
                    if (t.Is("BEGIN") || t.Is("END") || t.Is("ELSE"))
                    {
                        if (t.Is("BEGIN") && i + 1 < toks.Count && (toks[i + 1].Is("TRAN") || toks[i + 1].Is("TRANSACTION"))) continue;
                        flush();
                    }
                    continue;
                }
                if (t.Is("END") && caseDepth > 0) caseDepth--;
                cur.Add(t);
            }
            flush();
            return res;
        }

        static bool StartsHere(List<Tok> cur, List<Tok> toks, int i)
        {
            if (cur.Count == 0) return true;
            var t = toks[i];
            var first = cur[0];
            var prev = cur[cur.Count - 1];
            var next = i + 1 < toks.Count ? toks[i + 1] : null;
            switch (t.U)
            {
                case "SELECT":
                    if (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")) return false;
                    if (first.Is("INSERT") && !cur.Any(x => x.Is("VALUES") || x.Is("SELECT"))) return false;
                    if (first.Is("IF") || first.Is("WHILE")) return cur.Count > 1 && !IsOperator(prev);
                    return true;
                case "SET":
                    if (first.Is("UPDATE") && !cur.Any(x => x.Is("SET"))) return false;
                    return true;
                case "ALTER": return next != null && (next.Is("TABLE") || next.Is("INDEX"));
                case "DROP": return next != null && (next.Is("TABLE") || next.Is("INDEX"));
                case "DELETE": return !prev.Is("ON");
                case "UPDATE": return !prev.Is("ON") && !prev.Is("FOR");
                case "IF": return !prev.Is("TABLE") && !prev.Is("INDEX");
                default: return true;
            }
        }

        static bool IsOperator(Tok t) { return t.K == K.Op && t.T != ")" || t.Is("AND") || t.Is("OR") || t.Is("NOT") || t.Is("EXISTS"); }

        // ---------- expression rewrites ----------

        /// <summary>Rewrites the T-SQL forms of one statement into SQLite ones.</summary>
        public static List<Tok> Rewrite(List<Tok> t, Func<string, string> tableVar)
        {
            t = new List<Tok>(t);
            // dbo. and catalog prefixes; sys.* and INFORMATION_SCHEMA.* catalog views
            for (int i = 0; i < t.Count; i++)
            {
                if ((t[i].Is("dbo") || t[i].T == "\"dbo\"") && i + 1 < t.Count && t[i + 1].IsOp(".")) { t.RemoveRange(i, 2); i--; continue; }
                if ((t[i].Is("sys") || t[i].Is("information_schema")) && i + 2 < t.Count && t[i + 1].IsOp("."))
                { t[i] = new Tok(t[i].T.ToLowerInvariant() + "_" + t[i + 2].T.ToLowerInvariant(), K.Word); t.RemoveRange(i + 1, 2); continue; }
                if (t[i].K == K.Var && tableVar != null && tableVar(t[i].T) != null) t[i] = new Tok("\"" + tableVar(t[i].T) + "\"", K.Name);
                else if (t[i].K == K.Var && t[i].T.StartsWith("@@")) t[i] = new Tok("@__" + t[i].T.Substring(2).ToLowerInvariant(), K.Var);
                else if (t[i].Is("SCOPE_IDENTITY") && i + 2 < t.Count && t[i + 2].IsOp(")")) { t[i] = new Tok("@__identity", K.Var); t.RemoveRange(i + 1, 2); }
                if (t[i].K == K.Var && t[i].T == "@__identity") { t.Insert(i, W("tident")); t.Insert(i + 1, Op("(")); t.Insert(i + 3, Op(")")); i += 3; }
                else if (t[i].K == K.Name && t[i].T.StartsWith("#")) t[i] = new Tok("\"" + t[i].T + "\"", K.Name);
            }
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].K != K.Word || i + 1 >= t.Count || !t[i + 1].IsOp("(")) continue;
                int close = Match(t, i + 1);
                var args = Args(t, i + 1, close);
                string u = t[i].U;
                List<Tok> repl = null;
                switch (u)
                {
                    case "ISNULL": t[i] = W("ifnull"); break;
                    case "LEN": t[i] = W("tlen"); break;
                    case "SUBSTRING": t[i] = W("substr"); break;
                    case "LEFT": t[i] = W("tleft"); break;
                    case "RIGHT": t[i] = W("tright"); break;
                    case "CHARINDEX": t[i] = W("tcharindex"); break;
                    case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": t[i] = W("getdate"); break;
                    case "YEAR": case "MONTH": case "DAY": t[i] = W("t" + u.ToLowerInvariant()); break;
                    case "ROUND": t[i] = W("tround"); break;
                    case "CAST":
                        {
                            var inner = t.GetRange(i + 2, close - i - 2);
                            int asAt = LastTopLevel(inner, "AS");
                            repl = new List<Tok> { W("tcast"), Op("(") };
                            repl.AddRange(inner.Take(asAt)); repl.Add(Op(","));
                            repl.Add(S(Join(inner.Skip(asAt + 1)))); repl.Add(Op(")"));
                            break;
                        }
                    case "CONVERT":
                    case "TRY_CONVERT":
                        repl = new List<Tok> { W("tconvert"), Op("("), S(Join(args[0])) };
                        foreach (var a in args.Skip(1)) { repl.Add(Op(",")); repl.AddRange(a); }
                        repl.Add(Op(")"));
                        break;
                    case "DATEADD":
                    case "DATEDIFF":
                    case "DATEPART":
                        repl = new List<Tok> { W("t" + u.ToLowerInvariant()), Op("("), S(Join(args[0]).ToLowerInvariant()) };
                        foreach (var a in args.Skip(1)) { repl.Add(Op(",")); repl.AddRange(a); }
                        repl.Add(Op(")"));
                        break;
                }
                if (repl != null && (u == "CAST" || u.EndsWith("CONVERT")))
                {
                    // T-SQL compares a number with a string as numbers; SQLite does so when one side is CAST(... AS INTEGER/REAL)
                    string to = new string(repl[u == "CAST" ? repl.Count - 2 : 2].T.Trim('\'', ' ').TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant();
                    string aff = to.EndsWith("int") ? "INTEGER" : new[] { "decimal", "numeric", "money", "float", "real" }.Contains(to) ? "REAL" : null;
                    if (aff != null) { repl.InsertRange(0, new[] { W("CAST"), Op("(") }); repl.AddRange(new[] { W("AS"), W(aff), Op(")") }); }
                }
                if (repl != null) { t.RemoveRange(i, close - i + 1); t.InsertRange(i, repl); }
            }
            if (t.Count > 1 && t[0].Is("DELETE") && !t[1].Is("FROM") && !t[1].Is("TOP")) t.Insert(1, W("FROM"));
            if (t.Count > 1 && t[0].Is("INSERT") && !t[1].Is("INTO")) t.Insert(1, W("INTO"));
            t = NestedJoins(t);
            t = Top(t);
            t = AliasQualifiedColumns(t);
            DateLiterals(t);
            t = HavingWithoutGroup(t);
            t = Additive(t, 0, t.Count);
            return t;
        }

        static Tok W(string s) { return new Tok(s, K.Word); }
        static Tok Op(string s) { return new Tok(s, K.Op); }
        public static Tok S(string s) { return new Tok("'" + s.Replace("'", "''") + "'", K.Str); }

        public static int Match(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) d++;
                else if (t[i].IsOp(")") && --d == 0) return i;
            }
            return t.Count - 1;
        }

        public static List<List<Tok>> Args(List<Tok> t, int open, int close)
        {
            var res = new List<List<Tok>> { new List<Tok>() };
            int d = 0;
            for (int i = open + 1; i < close; i++)
            {
                if (t[i].IsOp("(")) d++;
                if (t[i].IsOp(")")) d--;
                if (d == 0 && t[i].IsOp(",")) { res.Add(new List<Tok>()); continue; }
                res[res.Count - 1].Add(t[i]);
            }
            return res;
        }

        static int LastTopLevel(List<Tok> t, string word)
        {
            int d = 0, at = -1;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) d++;
                if (t[i].IsOp(")")) d--;
                if (d == 0 && t[i].Is(word)) at = i;
            }
            return at;
        }

        /// <summary>SELECT [DISTINCT] TOP n ... becomes SELECT ... LIMIT n at the end of that query's scope.</summary>
        static List<Tok> Top(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!(t[i].Is("SELECT") || t[i].Is("UPDATE") || t[i].Is("DELETE"))) continue;
                int p = i + 1;
                if (p < t.Count && t[p].Is("DISTINCT")) p++;
                if (p >= t.Count || !t[p].Is("TOP")) continue;
                int end = p + 2;
                List<Tok> n;
                if (t[p + 1].IsOp("(")) { int c = Match(t, p + 1); n = t.GetRange(p + 2, c - p - 2); end = c + 1; }
                else n = new List<Tok> { t[p + 1] };
                bool percent = end < t.Count && t[end].Is("PERCENT");
                // PERCENT is removed and n still becomes a row count, so TOP 10 PERCENT gives ten
                // rows rather than SQL Server's tenth of the result.
                if (percent) end++;
                t.RemoveRange(p, end - p);
                // scope end: the ')' closing the group we are in, or the end
                int d = 0, j = p;
                for (; j < t.Count; j++)
                {
                    if (t[j].IsOp("(")) d++;
                    if (t[j].IsOp(")")) { if (d == 0) break; d--; }
                    if (d == 0 && t[j].Is("UNION")) break;
                }
                var lim = new List<Tok> { W("LIMIT") };
                lim.AddRange(n);
                // For UPDATE and DELETE the TOP clause is removed and no LIMIT takes its place, so
                // every matching row is changed, where SQL Server stops at n rows.
                if (t[i].Is("SELECT")) t.InsertRange(j, lim);
            }
            return t;
        }

        // ---------- FROM a JOIN b JOIN c ON x ON y  =>  FROM a JOIN (b JOIN c ON x) ON y ----------

        static readonly HashSet<string> FromEnd = new HashSet<string> { "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "LIMIT", "SET", "OUTPUT", "RETURNING", "SELECT", "INSERT", "UPDATE", "DELETE", "VALUES" };

        static bool JoinStart(Tok x) { return x.Is("INNER") || x.Is("LEFT") || x.Is("RIGHT") || x.Is("FULL") || x.Is("CROSS") || x.Is("JOIN"); }

        static List<Tok> NestedJoins(List<Tok> t)
        {
            var res = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) { int c = Match(t, i); res.Add(t[i]); res.AddRange(NestedJoins(t.GetRange(i + 1, c - i - 1))); res.Add(t[c]); i = c; }
                else res.Add(t[i]);
            }
            for (int i = 0; i < res.Count; i++)
            {
                if (!res[i].Is("FROM")) continue;
                int e = i + 1;
                while (e < res.Count && !(res[e].K == K.Word && FromEnd.Contains(res[e].U)) && !res[e].IsOp(";"))
                    e = res[e].IsOp("(") ? Match(res, e) + 1 : e + 1;
                var seg = res.GetRange(i + 1, e - i - 1);
                if (!seg.Any(JoinStart)) continue;
                int pos = 0;
                var outp = new List<Tok>();
                while (pos < seg.Count)
                {
                    outp.AddRange(ReadTable(seg, ref pos));
                    if (pos < seg.Count) outp.Add(seg[pos++]); // ','
                }
                res.RemoveRange(i + 1, seg.Count);
                res.InsertRange(i + 1, outp);
            }
            return res;
        }

        static List<Tok> ReadTable(List<Tok> s, ref int pos)
        {
            var o = ReadSource(s, ref pos);
            while (pos < s.Count && JoinStart(s[pos]))
            {
                o.AddRange(ReadOp(s, ref pos));
                o.AddRange(ReadRight(s, ref pos));
                if (pos < s.Count && s[pos].Is("ON")) { o.Add(s[pos++]); o.AddRange(ReadCond(s, ref pos)); }
            }
            return o;
        }

        static List<Tok> ReadRight(List<Tok> s, ref int pos)
        {
            var r = ReadSource(s, ref pos);
            bool nested = false;
            while (pos < s.Count && JoinStart(s[pos]))
            {
                nested = true;
                r.AddRange(ReadOp(s, ref pos));
                r.AddRange(ReadRight(s, ref pos));
                if (pos < s.Count && s[pos].Is("ON")) { r.Add(s[pos++]); r.AddRange(ReadCond(s, ref pos)); }
            }
            if (!nested) return r;
            var w = new List<Tok> { Op("(") };
            w.AddRange(r); w.Add(Op(")"));
            return w;
        }

        static List<Tok> ReadOp(List<Tok> s, ref int pos)
        {
            var o = new List<Tok>();
            while (pos < s.Count && !s[pos].Is("JOIN")) o.Add(s[pos++]);
            if (pos < s.Count) o.Add(s[pos++]);
            return o;
        }

        static List<Tok> ReadSource(List<Tok> s, ref int pos)
        {
            var o = new List<Tok>();
            if (pos < s.Count && s[pos].IsOp("(")) { int c = Match(s, pos); o.AddRange(s.GetRange(pos, c - pos + 1)); pos = c + 1; }
            else
            {
                if (pos < s.Count) o.Add(s[pos++]);
                while (pos + 1 < s.Count && s[pos].IsOp(".")) { o.Add(s[pos++]); o.Add(s[pos++]); }
            }
            if (pos < s.Count && s[pos].Is("AS")) o.Add(s[pos++]);
            if (pos < s.Count && (s[pos].K == K.Name || s[pos].K == K.Word) && !JoinStart(s[pos]) && !s[pos].Is("ON") && !s[pos].IsOp(",")) o.Add(s[pos++]);
            return o;
        }

        static List<Tok> ReadCond(List<Tok> s, ref int pos)
        {
            var o = new List<Tok>();
            while (pos < s.Count && !JoinStart(s[pos]) && !s[pos].Is("ON") && !s[pos].IsOp(","))
            {
                if (s[pos].IsOp("(")) { int c = Match(s, pos); o.AddRange(s.GetRange(pos, c - pos + 1)); pos = c + 1; }
                else o.Add(s[pos++]);
            }
            return o;
        }

        static readonly string[] DateForms = { "yyyy-M-d", "yyyy-M-d H:mm", "yyyy-M-d H:mm:ss", "yyyy-M-d H:mm:ss.fff", "yyyy-M-dTH:mm:ss", "yyyy-M-dTH:mm:ss.fff", "H:mm", "H:mm:ss", "H:mm:ss.fff", "h:mm tt", "h:mm:ss tt" };

        static bool IsCompare(Tok x) { return x.K == K.Op && (x.T == "=" || x.T == "<>" || x.T == "!=" || x.T == "<" || x.T == ">" || x.T == "<=" || x.T == ">=") || x.Is("BETWEEN"); }

        /// <summary>T-SQL compares a datetime with a date literal such as '1900-1-1' as a date; stored datetimes are
        /// 'yyyy-MM-dd HH:mm:ss.fff' text here, so a date literal beside a comparison is written in that form.</summary>
        static void DateLiterals(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].K != K.Str) continue;
                bool compared = (i > 0 && IsCompare(t[i - 1])) || (i + 1 < t.Count && IsCompare(t[i + 1]) && !t[i + 1].Is("BETWEEN"))
                    || (i > 2 && t[i - 1].Is("AND") && t[i - 3].Is("BETWEEN"));
                if (compared && DateTime.TryParseExact(t[i].T.Substring(1, t[i].T.Length - 2), DateForms, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var d))
                    t[i] = S(Values.FromDate(d.Year == 1 ? new DateTime(1900, 1, 1) + d.TimeOfDay : d)); // a time alone is on 1900-01-01
            }
        }

        /// <summary>T-SQL's ORDER BY finds a list item "t.col" by the name col; SQLite only by an AS alias, so such items get one.</summary>
        static List<Tok> AliasQualifiedColumns(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("SELECT")) continue;
                int start = i + 1 < t.Count && t[i + 1].Is("DISTINCT") ? i + 2 : i + 1;
                for (int j = start; j <= t.Count; j++)
                {
                    if (j < t.Count && t[j].IsOp("(")) { j = Match(t, j); continue; }
                    bool end = j == t.Count || t[j].IsOp(")") || t[j].IsOp(";") || (t[j].K == K.Word && FromEnd.Contains(t[j].U)) || t[j].Is("FROM") || t[j].Is("INTO");
                    if (!end && !t[j].IsOp(",")) continue;
                    if (j - start == 3 && t[start + 1].IsOp(".") && (t[start].K == K.Word || t[start].K == K.Name) && (t[start + 2].K == K.Word || t[start + 2].K == K.Name))
                    { t.InsertRange(j, new[] { W("AS"), t[start + 2] }); j += 2; }
                    if (end) break;
                    start = j + 1;
                }
            }
            return t;
        }

        /// <summary>SELECT x FROM t HAVING agg (no GROUP BY) is one group in T-SQL; SQLite needs an aggregate in the list for that.</summary>
        static List<Tok> HavingWithoutGroup(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("SELECT")) continue;
                int d = 0, from = -1;
                bool having = false, group = false;
                for (int j = i + 1; j < t.Count; j++)
                {
                    if (t[j].IsOp("(")) d++;
                    if (t[j].IsOp(")")) { if (d == 0) break; d--; }
                    if (d != 0) continue;
                    if (t[j].Is("SELECT") || t[j].Is("UNION")) break;
                    if (t[j].Is("FROM") && from < 0) from = j;
                    if (t[j].Is("HAVING")) having = true;
                    if (t[j].Is("GROUP")) group = true;
                }
                // The added COUNT(*) AS __agg comes back as an extra last column of the result,
                // which SQL Server's query would not return.
                if (having && !group && from > 0) t.InsertRange(from, Lex(", COUNT(*) AS __agg"));
            }
            return t;
        }

        static readonly HashSet<string> Bound = new HashSet<string> {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "ON", "SET", "WHEN", "THEN", "ELSE", "END", "CASE", "AS", "IN",
            "LIKE", "IS", "BETWEEN", "ORDER", "GROUP", "BY", "HAVING", "VALUES", "INTO", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER",
            "LIMIT", "DISTINCT", "UNION", "ALL", "EXISTS", "ASC", "DESC", "IF", "RETURN", "DECLARE", "INSERT", "UPDATE", "DELETE",
            "WHILE", "ESCAPE", "OUTPUT", "RETURNING", "CROSS", "FULL" };

        static bool IsBoundary(Tok t)
        {
            if (t.K == K.Word) return Bound.Contains(t.U);
            if (t.K == K.Op) return t.T == "," || t.T == "=" || t.T == "<" || t.T == ">" || t.T == "<=" || t.T == ">=" || t.T == "<>" || t.T == "!=" || t.T == ";";
            return false;
        }

        /// <summary>Binary + and - become tadd()/tsub(), which add numbers, join strings and add datetimes as T-SQL does.</summary>
        static List<Tok> Additive(List<Tok> t, int from, int to)
        {
            var outp = new List<Tok>();
            var seg = new List<Tok>();
            int i = from;
            Action flush = () => { outp.AddRange(Chain(seg)); seg = new List<Tok>(); };
            while (i < to)
            {
                var x = t[i];
                if (x.IsOp("("))
                {
                    int c = Match(t, i);
                    seg.Add(x);
                    seg.AddRange(Additive(t, i + 1, c));
                    seg.Add(t[c]);
                    i = c + 1;
                    continue;
                }
                if (IsBoundary(x)) { flush(); outp.Add(x); i++; continue; }
                seg.Add(x);
                i++;
            }
            flush();
            return outp;
        }

        static List<Tok> Chain(List<Tok> seg)
        {
            // split at top-level binary + / -
            var terms = new List<List<Tok>> { new List<Tok>() };
            var ops = new List<string>();
            int d = 0;
            for (int i = 0; i < seg.Count; i++)
            {
                var x = seg[i];
                if (x.IsOp("(")) d++;
                if (x.IsOp(")")) d--;
                bool binary = d == 0 && (x.IsOp("+") || x.IsOp("-")) && terms[terms.Count - 1].Count > 0
                    && !(terms[terms.Count - 1].Last().K == K.Op && terms[terms.Count - 1].Last().T != ")");
                if (binary) { ops.Add(x.T); terms.Add(new List<Tok>()); continue; }
                terms[terms.Count - 1].Add(x);
            }
            if (ops.Count == 0) return seg;
            var acc = terms[0];
            for (int k = 0; k < ops.Count; k++)
            {
                var n = new List<Tok> { W(ops[k] == "+" ? "tadd" : "tsub"), Op("(") };
                n.AddRange(acc); n.Add(Op(",")); n.AddRange(terms[k + 1]); n.Add(Op(")"));
                acc = n;
            }
            return acc;
        }

        // ---------- DDL types ----------

        /// <summary>SQL Server column types in DDL become SQLite declared types that keep the SQL Server name.</summary>
        public static List<Tok> DdlTypes(List<Tok> t)
        {
            var r = new List<Tok>();
            bool autoInc = false;
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                bool paren = i + 1 < t.Count && t[i + 1].IsOp("(");
                if (paren && (x.Is("nvarchar") || x.Is("varchar") || x.Is("varbinary") || x.Is("nchar") || x.Is("char") || x.Is("binary")) && t[i + 2].Is("MAX"))
                { r.Add(W(x.T.ToLowerInvariant() + "_max")); i += 3; if (!x.U.Contains("BINARY")) r.Add(W("COLLATE NOCASE")); continue; }
                if (paren && (x.Is("nvarchar") || x.Is("varchar") || x.Is("nchar") || x.Is("char")))
                { int c = Match(t, i + 1); r.AddRange(t.GetRange(i, c - i + 1)); r.Add(W("COLLATE NOCASE")); i = c; continue; }
                if ((x.Is("decimal") || x.Is("numeric") || x.Is("money")) && !(i > 0 && t[i - 1].IsOp(".")))
                {
                    // REAL affinity, with precision and scale kept in the name (SQLite reports no "(p,s)")
                    var ps = paren ? Args(t, i + 1, Match(t, i + 1)).Select(Join).ToList() : new List<string>();
                    string p = ps.Count > 0 ? ps[0] : x.Is("money") ? "19" : "18", s = ps.Count > 1 ? ps[1] : x.Is("money") ? "4" : "0";
                    // Decimal, numeric and money values are therefore held as binary floating
                    // point, not as the exact scaled integers SQL Server stores.
                    r.Add(W("decimal_float_" + p + "_" + s));
                    if (paren) i = Match(t, i + 1);
                    continue;
                }
                if (x.Is("identity"))
                {
                    int c = paren ? Match(t, i + 1) : i;
                    if (r.Count > 0 && r[r.Count - 1].Is("int")) r[r.Count - 1] = W("INTEGER");
                    autoInc = true;
                    i = c;
                    continue;
                }
                // Clustering keywords are dropped, so a CLUSTERED key sets no storage order here
                // as it does in SQL Server.
                if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) continue;
                r.Add(x);
                if (autoInc && x.Is("KEY")) { r.Add(W("AUTOINCREMENT")); autoInc = false; }
            }
            if (autoInc)
            {
                // identity without a key of its own: make it the rowid key
                int at = r.FindIndex(x => x.Is("INTEGER"));
                // The identity column becomes the primary key, so its values must be unique here,
                // whereas SQL Server makes an identity column neither a key nor unique.
                r.Insert(at + 1, W("PRIMARY KEY AUTOINCREMENT"));
            }
            return r;
        }
    }
}
