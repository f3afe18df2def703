// Stand-in for Microsoft SQL Server: runs a T-SQL batch statement by statement on SQLite
// (variables, IF/ELSE/BEGIN/END/WHILE, RAISERROR, table variables, OUTPUT ... INTO, UPDATE ... FROM,
// DDL) and writes result sets, row counts and errors as TDS tokens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>
    /// Carries the SQL Server error number and severity class that Batch writes into the ERROR
    /// token; the defaults 50000 and 16 are those of a user error raised by RAISERROR with message
    /// text.
    /// </summary>
    class SqlError : Exception
    {
        public int Number, Class;
        public SqlError(string msg, int number = 50000, int cls = 16) : base(msg) { Number = number; Class = cls; }
    }

    partial class Server
    {
        /// <summary>
        /// Scalar variable values for the current batch, with case-insensitive names; SQL NULL is
        /// held as null, never DBNull, because Assign converts it.
        /// </summary>
        Dictionary<string, object> _vars;
        Dictionary<string, string> _varTypes, _tableVars;
        object _identity;
        long _rowcount;
        /// <summary>
        /// _fmtOnly is set by SET FMTONLY and suppresses rows in Send; _rpc picks the per-statement
        /// DONE token and the closing tokens of Batch.
        /// </summary>
        bool _fmtOnly, _rpc;
        TokenWriter _w;
        /// <summary>
        /// Never reset, so every temp table made for a table variable gets a name not used before
        /// on this Server.
        /// </summary>
        int _tvCounter;

        /// <summary>
        /// In TDS, statements inside a procedure call end with DONEINPROC (0xFF) and statements of
        /// a plain batch with DONE (0xFD).
        /// </summary>
        int DoneToken { get { return _rpc ? 0xFF : 0xFD; } }

        /// <summary>
        /// Runs one batch: fresh variable state, lex and split into statements, then run them in
        /// order until the end or until Run returns false for RETURN.
        /// </summary>
        void Batch(string sql, Dictionary<string, object> vars, TokenWriter w, bool rpc)
        {
            _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in vars) _vars[kv.Key] = Values.ToSqlite(kv.Value);
            _varTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _tableVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _w = w; _rpc = rpc; _fmtOnly = false;
            bool failed = false;
            if (TdsConnection.Trace) Console.Error.WriteLine("SQL: " + sql);
            try
            {
                // Run advances i itself past each statement together with any block it controls.
                var stmts = Translator.Split(Translator.Lex(sql));
                int i = 0;
                while (i < stmts.Count && Run(stmts, ref i)) { }
            }
            catch (Exception ex)
            {
                var se = ex as SqlError;
                if (TdsConnection.Trace) Console.Error.WriteLine("ERROR: " + ex);
                // The first error stops the batch and is sent with status 0x03 (more, error). The
                // regex strips the provider's wrapper, so "SQLite Error 19: 'UNIQUE constraint
                // failed: T.Id'." becomes "UNIQUE constraint failed: T.Id"; errors that are not
                // SqlError go out as 50000, class 16.
                w.Error(se?.Number ?? 50000, se?.Class ?? 16, Regex.Replace(ex.Message, @"^SQLite Error \d+: '(.*)'\.$", "$1"));
                w.Done(DoneToken, 0x03, 0);
                failed = true;
            }
            // Temp tables of table variables are dropped even after a failure; a failing drop is
            // ignored so the closing tokens are still written.
            foreach (var t in _tableVars.Values)
                try { Exec("DROP TABLE IF EXISTS temp.\"" + t + "\""); } catch { }
            // A procedure call ends with RETURNSTATUS (0x79) of 0 and then DONEPROC; a plain batch
            // ends with a final DONE. Status 2 marks the failure in both.
            if (rpc) { w.U8(0x79); w.I32(0); w.Done(0xFE, failed ? 2 : 0, 0, 0xE0); }
            else w.Done(0xFD, failed ? 2 : 0, 0, 0);
        }

        // ---------- control flow ----------

        bool Run(List<List<Tok>> s, ref int i)
        {
            // Returns false only when a RETURN is reached, and every enclosing IF, block and loop
            // passes that on, so the whole batch stops there.
            var st = s[i];
            var f = st[0];
            if (f.Is("IF"))
            {
                // The condition is the rest of the IF statement; the body is the single next
                // statement, which may be a whole BEGIN...END block. The branch not taken is
                // passed over by Skip, so its nested blocks are not executed.
                bool c = Cond(st.Skip(1).ToList());
                i++;
                if (c) { if (!Run(s, ref i)) return false; } else Skip(s, ref i);
                // An ELSE statement right after the body makes the statement after it the other
                // branch.
                if (i < s.Count && s[i][0].Is("ELSE"))
                {
                    i++;
                    if (!c) { if (!Run(s, ref i)) return false; } else Skip(s, ref i);
                }
                return true;
            }
            // A lone BEGIN opens a block that runs up to its matching lone END; BEGIN TRAN and
            // similar have more tokens and reach Simple instead. The final i++ steps past the END.
            if (f.Is("BEGIN") && st.Count == 1)
            {
                i++;
                while (i < s.Count && !(s[i][0].Is("END") && s[i].Count == 1)) if (!Run(s, ref i)) return false;
                i++;
                return true;
            }
            // The condition is evaluated again before each pass, and each pass runs the body from
            // its fixed start index through a copy j. Past 100000 passes the loop raises an error;
            // afterwards Skip moves i beyond the body.
            if (f.Is("WHILE"))
            {
                var cond = st.Skip(1).ToList();
                int body = i + 1, guard = 0;
                while (Cond(cond))
                {
                    if (++guard > 100000) throw new SqlError("WHILE loop ran too long");
                    int j = body;
                    if (!Run(s, ref j)) return false;
                }
                i = body;
                Skip(s, ref i);
                return true;
            }
            i++;
            return Simple(st);
        }

        /// <summary>
        /// Moves past one statement by the same structure rules as Run, executing nothing, so a
        /// skipped IF with its ELSE, a block or a loop body is consumed as a unit.
        /// </summary>
        void Skip(List<List<Tok>> s, ref int i)
        {
            var f = s[i][0];
            if (f.Is("IF"))
            {
                i++; Skip(s, ref i);
                if (i < s.Count && s[i][0].Is("ELSE")) { i++; Skip(s, ref i); }
            }
            else if (f.Is("BEGIN") && s[i].Count == 1)
            {
                i++;
                while (i < s.Count && !(s[i][0].Is("END") && s[i].Count == 1)) Skip(s, ref i);
                i++;
            }
            else if (f.Is("WHILE")) { i++; Skip(s, ref i); }
            else i++;
        }

        bool Cond(List<Tok> cond)
        {
            var q = new List<Tok> { new Tok("SELECT", K.Word), new Tok("CASE", K.Word), new Tok("WHEN", K.Word) };
            q.AddRange(cond);
            q.AddRange(Translator.Lex("THEN 1 ELSE 0 END"));
            var r = Query(Rw(q));
            return r.Rows.Count > 0 && Convert.ToInt64(r.Rows[0][0]) == 1;
        }

        /// <summary>
        /// The callback replaces table variable names with their temp table names and leaves every
        /// other name to Translator.
        /// </summary>
        List<Tok> Rw(List<Tok> t)
        {
            return Translator.Rewrite(t, n => _tableVars.TryGetValue(n, out var tn) ? tn : null);
        }

        // ---------- simple statements ----------

        bool Simple(List<Tok> s)
        {
            var f = s[0];
            // A query in parentheses, "(SELECT ...)", runs as the query itself.
            if (f.IsOp("(") && s.Count > 2 && Translator.Match(s, 0) == s.Count - 1 && s[s.Count - 1].IsOp(")"))
                return Simple(s.Skip(1).Take(s.Count - 2).ToList());
            switch (f.U)
            {
                case "DECLARE": Declare(s); return true;
                case "SET": SetStmt(s); return true;
                case "SELECT": Select(s); return true;
                case "INSERT":
                    // INSERT BULK starts a bulk load instead of a statement.
                    if (s.Count > 1 && s[1].Is("BULK")) { BeginBulk(s); return true; }
                    Dml(s); return true;
                case "UPDATE": case "DELETE": Dml(s); return true;
                case "MERGE": Dml(s); return true;
                case "TRUNCATE":
                    {
                        // The table name is the token after TRUNCATE TABLE. Deleting its
                        // sqlite_sequence row restarts an AUTOINCREMENT counter. That table exists
                        // only once some table uses AUTOINCREMENT, hence the ignored
                        // SqliteException.
                        string table = Rw(s.Skip(2).ToList())[0].T;
                        var r = Query(Translator.Lex("DELETE FROM " + table));
                        try { Exec("DELETE FROM sqlite_sequence WHERE name = '" + table.Trim('"') + "'"); } catch (SqliteException) { }
                        _w.Done(DoneToken, 0x01, 0);
                        return true;
                    }
                case "CREATE": case "ALTER": case "DROP": Ddl(s); return true;
                // EXEC passes the procedure name and arguments without the keyword; sp_rename is
                // passed whole as its own name.
                case "EXEC": case "EXECUTE": case "SP_RENAME": ExecProc(f.Is("SP_RENAME") ? s : s.Skip(1).ToList()); return true;
                case "RAISERROR": RaisError(s); return true;
                case "PRINT":
                    {
                        // The PRINT expression is evaluated as a SELECT. Its text goes out through
                        // _w.Error with number 0, class 0 and the last flag set, as a message and
                        // not a failure.
                        var r = Query(Rw(new List<Tok> { new Tok("SELECT", K.Word) }.Concat(s.Skip(1)).ToList()));
                        _w.Error(0, 0, Values.ToText(r.Rows[0][0]), true);
                        return true;
                    }
                case "RETURN": return false;
                // Transactions do not nest. A second BEGIN TRAN is a no-op, and one COMMIT or
                // ROLLBACK ends the only SQLite transaction, so @__trancount is only ever 0 or 1.
                case "BEGIN": if (!_inTran) Exec("BEGIN IMMEDIATE"); _inTran = true; return true;
                case "COMMIT": if (_inTran) Exec("COMMIT"); _inTran = false; return true;
                case "ROLLBACK": if (_inTran) Exec("ROLLBACK"); _inTran = false; return true;
                // END and ELSE that reach this point have already been handled by Run's block
                // logic.
                case "END": case "ELSE": return true;
                default: Select(s); return true;
            }
        }

        void Declare(List<Tok> s)
        {
            var parts = SplitTop(s.Skip(1).ToList(), ",");
            foreach (var p in parts)
            {
                string name = p[0].T;
                int k = 1;
                if (k < p.Count && p[k].Is("AS")) k++;
                if (k < p.Count && p[k].Is("TABLE"))
                {
                    string tn = "__tv_" + name.TrimStart('@') + "_" + (++_tvCounter);
                    var def = Translator.DdlTypes(p.Skip(k + 1).ToList());
                    Exec("CREATE TEMP TABLE \"" + tn + "\" " + Translator.Join(def));
                    _tableVars[name] = tn;
                    continue;
                }
                int eq = p.FindIndex(x => x.IsOp("="));
                // The type text lies between the name (or AS) and the "=". The variable starts as
                // null, and an initial value goes through Assign so the declared type's cast
                // applies.
                _varTypes[name] = Translator.Join(eq < 0 ? p.Skip(k) : p.Skip(k).Take(eq - k)).ToLowerInvariant();
                _vars[name] = null;
                if (eq >= 0) Assign(name, Scalar(p.Skip(eq + 1).ToList()));
            }
        }

        /// <summary>
        /// A non-null value is cast to the variable's declared type. A variable without type text,
        /// such as an incoming parameter, keeps the value as given.
        /// </summary>
        void Assign(string name, object v)
        {
            if (v != null && !(v is DBNull) && _varTypes.TryGetValue(name, out var type) && type.Length > 0)
                v = Functions.Cast(v, type, -1);
            _vars[name] = v is DBNull ? null : v;
        }

        /// <summary>
        /// Evaluates the expression as SELECT expr and returns the first column of the first row,
        /// or null when there are no rows.
        /// </summary>
        object Scalar(List<Tok> expr)
        {
            var r = Query(Rw(new List<Tok> { new Tok("SELECT", K.Word) }.Concat(expr).ToList()));
            return r.Rows.Count > 0 ? r.Rows[0][0] : null;
        }

        void SetStmt(List<Tok> s)
        {
            if (s.Count > 2 && s[1].K == K.Var && (s[2].IsOp("=") || s[2].IsOp("+=") || s[2].IsOp("-=")))
            {
                var expr = s.Skip(3).ToList();
                if (!s[2].IsOp("="))
                {
                    var e = new List<Tok> { s[1], new Tok(s[2].T.Substring(0, 1), K.Op), new Tok("(", K.Op) };
                    e.AddRange(expr); e.Add(new Tok(")", K.Op));
                    expr = e;
                }
                Assign(s[1].T, Scalar(expr));
                return;
            }
            if (s.Count > 2 && s[1].Is("FMTONLY")) _fmtOnly = s[2].Is("ON");
            // other SET options (NOCOUNT, DATEFORMAT, ...) have no SQLite counterpart
        }

        void Select(List<Tok> s)
        {
            // SELECT @a = expr, @b = expr FROM ...
            var targets = new List<string>();
            var q = new List<Tok>();
            int d = 0;
            for (int i = 0; i < s.Count; i++)
            {
                if (s[i].IsOp("(")) d++;
                if (s[i].IsOp(")")) d--;
                bool itemStart = i > 0 && d == 0 && (s[i - 1].Is("SELECT") || s[i - 1].IsOp(",") || s[i - 1].Is("TOP") || (i > 1 && s[i - 2].Is("TOP")));
                if (itemStart && s[i].K == K.Var && i + 1 < s.Count && s[i + 1].IsOp("=") && !s[i].T.StartsWith("@@"))
                {
                    targets.Add(s[i].T);
                    i++;
                    continue;
                }
                q.Add(s[i]);
            }
            var r = Query(Rw(q));
            if (targets.Count > 0)
            {
                if (r.Rows.Count > 0)
                    for (int k = 0; k < targets.Count; k++) Assign(targets[k], r.Rows[r.Rows.Count - 1][k]);
                // An assigning SELECT sends no result set and no DONE token, only the row count
                // for @__rowcount.
                _rowcount = r.Rows.Count;
                return;
            }
            // A statement without result columns reports its change count in a DONE with status
            // 0x11 (more, count valid).
            if (r.Columns.Count > 0) Send(r);
            else { _rowcount = r.Changes; _w.Done(DoneToken, 0x11, r.Changes, 0xC3); }
        }

        void Send(Result r)
        {
            var cols = MakeColumns(r);
            _w.ColMetadata(cols);
            if (!_fmtOnly)
                foreach (var row in r.Rows)
                {
                    _w.U8(0xD1);
                    for (int k = 0; k < cols.Count; k++) _w.Value(cols[k], row[k]);
                }
            _rowcount = r.Rows.Count;
            _w.Done(DoneToken, 0x11, _fmtOnly ? 0 : r.Rows.Count, 0xC1);
        }

        /// <summary>
        /// Each argument in the parentheses is evaluated with Scalar. Index 0 is the message, 1 the
        /// severity (default 16), 2 the state, which is unused, and the rest fill the printf
        /// placeholders in order. RAISERROR('Row %d of %s', 16, 1, 5, 'T') sends "Row 5 of T"; a
        /// placeholder with no argument left stays as it is.
        /// </summary>
        void RaisError(List<Tok> s)
        {
            int open = s.FindIndex(x => x.IsOp("("));
            var args = Translator.Args(s, open, Translator.Match(s, open));
            var vals = args.Select(a => Scalar(a)).ToList();
            string msg = Values.ToText(vals[0]);
            int sev = vals.Count > 1 ? Convert.ToInt32(vals[1]) : 16;
            int argi = 3;
            msg = Regex.Replace(msg, @"%[-+ 0#]*\d*(?:\.\d+)?[dsiuxXo]", m => argi < vals.Count ? Values.ToText(vals[argi++]) : m.Value);
            // Severity 10 or less goes out as a message with no DONE. Above 10 comes an error plus
            // DONE status 0x03. In both cases the method returns normally, so the batch goes on.
            _w.Error(50000, sev, msg, sev <= 10);
            if (sev > 10) _w.Done(DoneToken, 0x03, 0);
        }

        // ---------- INSERT / UPDATE / DELETE ----------

        void Dml(List<Tok> s)
        {
            // Table variables are resolved first, so an INTO target is already a temp table name.
            // A top-level OUTPUT clause is cut out and its columns are appended as SQLite
            // RETURNING.
            var t = Rw(s);
            // OUTPUT INSERTED.x [, ...] [INTO target [(cols)]]
            List<Tok> output = null;
            string into = null;
            List<Tok> intoCols = null;
            int o = TopIndex(t, x => x.Is("OUTPUT"));
            if (o >= 0)
            {
                int j = o + 1, d = 0;
                output = new List<Tok>();
                for (; j < t.Count; j++)
                {
                    if (t[j].IsOp("(")) d++;
                    if (t[j].IsOp(")")) d--;
                    // The output list ends at the first top-level keyword that opens the next
                    // clause. INSERTED. and DELETED. prefixes are dropped, so OUTPUT INSERTED.Id
                    // becomes RETURNING Id.
                    if (d == 0 && (t[j].Is("INTO") || t[j].Is("FROM") || t[j].Is("WHERE") || t[j].Is("VALUES") || t[j].Is("SELECT") || t[j].Is("DEFAULT"))) break;
                    if ((t[j].Is("INSERTED") || t[j].Is("DELETED")) && j + 1 < t.Count && t[j + 1].IsOp(".")) { j++; continue; }
                    output.Add(t[j]);
                }
                int end = j;
                if (j < t.Count && t[j].Is("INTO"))
                {
                    // The INTO target is the single next token, optionally followed by a
                    // parenthesized column list. The removal below covers OUTPUT through the end
                    // of that list.
                    into = t[j + 1].T;
                    end = j + 2;
                    if (end < t.Count && t[end].IsOp("("))
                    {
                        int c = Translator.Match(t, end);
                        intoCols = t.GetRange(end + 1, c - end - 1);
                        end = c + 1;
                    }
                }
                t.RemoveRange(o, end - o);
            }
            if (t[0].Is("UPDATE")) t = UpdateFrom(t);
            if (output != null) { t.Add(new Tok("RETURNING", K.Word)); t.AddRange(output); }
            var r = Query(t);
            _rowcount = r.Changes;
            // Token 2 is the name after INSERT INTO. An insert into a table variable, quoted
            // "__tv_...", leaves _identity unchanged.
            if (t[0].Is("INSERT") && !(t.Count > 2 && t[2].T.StartsWith("\"__tv_")))
                _identity = Query(Translator.Lex("SELECT last_insert_rowid()")).Rows[0][0];
            if (output != null)
            {
                if (into != null)
                {
                    var cols = intoCols != null ? " (" + Translator.Join(intoCols) + ")" : "";
                    foreach (var row in r.Rows)
                        using (var cmd = _db.CreateCommand())
                        {
                            // Each returned row is inserted into the INTO target with values bound
                            // as @o0, @o1 ..., and nulls are bound as DBNull.
                            cmd.CommandText = "INSERT INTO " + into + cols + " VALUES (" + string.Join(",", row.Select((v, k) => "@o" + k)) + ")";
                            for (int k = 0; k < row.Length; k++) cmd.Parameters.AddWithValue("@o" + k, row[k] ?? DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                }
                else { Send(r); _rowcount = r.Rows.Count; return; }
            }
            _w.Done(DoneToken, 0x11, r.Changes, 0xC3);
        }

        /// <summary>UPDATE t SET ... FROM t [alias] [INNER] JOIN x ON c WHERE w  =>  UPDATE t AS alias SET ... FROM x WHERE c AND w</summary>
        List<Tok> UpdateFrom(List<Tok> t)
        {
            // SET targets may not be qualified in SQLite
            int set = TopIndex(t, x => x.Is("SET"));
            int from = TopIndex(t, x => x.Is("FROM"));
            int where = TopIndex(t, x => x.Is("WHERE"));
            int setEnd = from >= 0 ? from : where >= 0 ? where : t.Count;
            // A qualified SET item loses its qualifier, since SQLite rejects one: "a.Qty = 0"
            // becomes "Qty = 0". Only the form name.column = is recognised.
            var setList = SplitTop(t.GetRange(set + 1, setEnd - set - 1), ",")
                .Select(a => a.Count > 3 && a[1].IsOp(".") && a[3].IsOp("=") ? a.Skip(2).ToList() : a).ToList();
            var res = new List<Tok>();
            string target = Unq(t[1].T);
            var head = new List<Tok> { t[0], t[1] };
            var fromPart = new List<Tok>();
            var conds = new List<List<Tok>>();
            if (from >= 0)
            {
                var src = t.GetRange(from + 1, (where >= 0 ? where : t.Count) - from - 1);
                int k = 1;
                string alias = null;
                if (k < src.Count && src[k].Is("AS")) k++;
                // The alias is the next word or name after an optional AS, provided it is no join
                // keyword.
                if (k < src.Count && (src[k].K == K.Word || src[k].K == K.Name) && !IsJoinWord(src[k])) { alias = src[k].T; k++; }
                // The rewrite applies only when the FROM list starts with the target table or
                // names the target as its alias. The head then becomes UPDATE <table> AS <alias>.
                if (Unq(src[0].T).Equals(target, StringComparison.OrdinalIgnoreCase) || (alias != null && Unq(alias).Equals(target, StringComparison.OrdinalIgnoreCase)))
                {
                    head = new List<Tok> { t[0], src[0] };
                    if (alias != null) { head.Add(new Tok("AS", K.Word)); head.Add(new Tok(alias, K.Name)); }
                    var rest = src.Skip(k).ToList();
                    while (rest.Count > 0 && (rest[0].Is("INNER") || rest[0].Is("JOIN"))) rest.RemoveAt(0);
                    if (rest.Count > 0)
                    {
                        int on = TopIndex(rest, x => x.Is("ON"));
                        int next = on < 0 ? -1 : TopIndex(rest, x => IsJoinWord(x), on + 1);
                        if (on < 0) fromPart = rest;
                        else
                        {
                            fromPart = rest.Take(on).ToList();
                            conds.Add(rest.Skip(on + 1).Take((next < 0 ? rest.Count : next) - on - 1).ToList());
                            if (next >= 0) fromPart.AddRange(rest.Skip(next));
                        }
                    }
                }
                else fromPart = src; // not the shape above: hand it to SQLite as it is
            }
            // Every condition is parenthesized and joined with AND, so an OR inside one cannot
            // bind across them.
            if (where >= 0) conds.Add(t.Skip(where + 1).ToList());
            res.AddRange(head);
            res.Add(new Tok("SET", K.Word));
            for (int i = 0; i < setList.Count; i++) { if (i > 0) res.Add(new Tok(",", K.Op)); res.AddRange(setList[i]); }
            if (fromPart.Count > 0) { res.Add(new Tok("FROM", K.Word)); res.AddRange(fromPart); }
            for (int i = 0; i < conds.Count; i++)
            {
                res.Add(new Tok(i == 0 ? "WHERE" : "AND", K.Word));
                res.Add(new Tok("(", K.Op)); res.AddRange(conds[i]); res.Add(new Tok(")", K.Op));
            }
            return res;
        }

        /// <summary>
        /// WHERE and ON count as well, so they end alias detection and mark where an ON condition
        /// stops.
        /// </summary>
        static bool IsJoinWord(Tok x) { return x.Is("INNER") || x.Is("JOIN") || x.Is("LEFT") || x.Is("RIGHT") || x.Is("CROSS") || x.Is("FULL") || x.Is("OUTER") || x.Is("WHERE") || x.Is("ON"); }
        static string Unq(string s) { return s.Trim('"', '[', ']'); }

        /// <summary>
        /// Returns the first index from `from` onward where the predicate holds at parenthesis
        /// depth zero, or -1. Depth is counted from `from`, not from the start of the list.
        /// </summary>
        static int TopIndex(List<Tok> t, Func<Tok, bool> p, int from = 0)
        {
            int d = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) d++;
                if (t[i].IsOp(")")) d--;
                if (d == 0 && p(t[i])) return i;
            }
            return -1;
        }

        /// <summary>
        /// Splits at depth-zero separators and drops empty pieces, so "a,,b" gives two parts and an
        /// empty list gives none.
        /// </summary>
        static List<List<Tok>> SplitTop(List<Tok> t, string sep)
        {
            var res = new List<List<Tok>> { new List<Tok>() };
            int d = 0;
            foreach (var x in t)
            {
                if (x.IsOp("(")) d++;
                if (x.IsOp(")")) d--;
                if (d == 0 && x.IsOp(sep)) { res.Add(new List<Tok>()); continue; }
                res[res.Count - 1].Add(x);
            }
            return res.Where(r => r.Count > 0).ToList();
        }

        // ---------- SQLite ----------

        class Result
        {
            /// <summary>
            /// Names and Decl come from the reader per column, with Decl null when no declared type
            /// is available. Changes is the affected row count, never negative.
            /// </summary>
            public List<string> Names = new List<string>();
            public List<string> Decl = new List<string>();
            public List<object[]> Rows = new List<object[]>();
            public List<Column> Columns = new List<Column>();
            public int Changes;
        }

        Result Query(List<Tok> t)
        {
            var r = new Result();
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = Translator.Join(t);
                if (TdsConnection.Trace) Console.Error.WriteLine("SQLITE: " + cmd.CommandText);
                foreach (var v in t.Where(x => x.K == K.Var).Select(x => x.T).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    object val;
                    string lv = v.ToLowerInvariant();
                    if (lv == "@__identity") val = _identity;
                    else if (lv == "@__rowcount") val = _rowcount;
                    else if (lv == "@__trancount") val = _inTran ? 1L : 0L;
                    else if (lv == "@__error") val = 0L;
                    else if (!_vars.TryGetValue(v, out val)) throw new SqlError("Must declare the scalar variable \"" + v + "\".", 137, 15);
                    cmd.Parameters.AddWithValue(v, val ?? DBNull.Value);
                }
                using (var rd = cmd.ExecuteReader())
                {
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        r.Names.Add(rd.GetName(i));
                        string decl = null;
                        // Expression columns may have no declared type; the exception is swallowed
                        // and the type is guessed from the values.
                        try { decl = rd.GetDataTypeName(i); } catch { }
                        r.Decl.Add(decl);
                    }
                    while (rd.Read())
                    {
                        var row = new object[rd.FieldCount];
                        for (int i = 0; i < row.Length; i++) { var v = rd.GetValue(i); row[i] = v is DBNull ? null : v; }
                        r.Rows.Add(row);
                    }
                    if (rd.FieldCount > 0) { GuessTypes(t, r); r.Columns = MakeColumns(r); }
                    // The remaining results are drained so that RecordsAffected covers the whole
                    // command.
                    while (rd.NextResult()) { }
                    r.Changes = rd.RecordsAffected < 0 ? 0 : rd.RecordsAffected;
                }
            }
            return r;
        }

        /// <summary>
        /// A name that is not a plain identifier is sent empty, so COUNT(*) yields an unnamed
        /// column. Encoded types are read too: decimal_float_18_2 gives precision 18, scale 2, and
        /// a _max suffix sets Max.
        /// </summary>
        static List<Column> MakeColumns(Result r)
        {
            var cols = new List<Column>();
            for (int i = 0; i < r.Names.Count; i++)
            {
                // T-SQL leaves expressions without an alias unnamed
                var c = new Column { Name = Regex.IsMatch(r.Names[i], @"^[\p{L}_][\p{L}\p{N}_$#]*$") ? r.Names[i] : "" };
                string d = (r.Decl[i] ?? "").ToLowerInvariant();
                var vals = r.Rows.Select(x => x[i]).Where(v => v != null).ToList();
                // declared types: nvarchar(50), nvarchar_max, decimal_float_18_2, INTEGER; or a storage class for expressions
                var m = Regex.Match(d, @"^([a-z0-9]+)(?:_float_(\d+)_(\d+))?(_max)?\s*(?:\(\s*(\d+))?");
                string t = m.Groups[1].Value;
                if (m.Groups[4].Success) c.Max = true;
                // A declared real, text or blob is typed from its values, as an expression column
                // is.
                if (t == "real" || t == "text" || t == "blob") t = "";
                switch (t)
                {
                    case "int": c.Type = SqlT.Int; break;
                    case "bigint": c.Type = SqlT.BigInt; break;
                    case "smallint": c.Type = SqlT.SmallInt; break;
                    case "tinyint": c.Type = SqlT.TinyInt; break;
                    case "bit": c.Type = SqlT.Bit; break;
                    case "decimal": case "numeric":
                        c.Type = SqlT.Decimal;
                        // decimal without encoded precision becomes decimal(18,0); nvarchar
                        // without a length gets 4000.
                        c.Precision = m.Groups[2].Success ? byte.Parse(m.Groups[2].Value) : (byte)18;
                        c.Scale = m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)0;
                        break;
                    case "money": case "smallmoney": c.Type = SqlT.Decimal; c.Precision = 19; c.Scale = 4; break;
                    case "float": case "real": case "double": c.Type = SqlT.Float; break;
                    case "datetime": case "smalldatetime": case "datetime2": case "date": case "time": c.Type = SqlT.DateTime; break;
                    case "uniqueidentifier": c.Type = SqlT.Guid; break;
                    case "nvarchar": case "varchar": case "nchar": case "char":
                        c.Type = SqlT.NVarChar; c.Length = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 4000; break;
                    case "text": case "ntext": case "xml": c.Type = SqlT.NVarChar; c.Max = true; break;
                    case "varbinary": case "binary":
                        c.Type = SqlT.VarBinary; c.Length = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 8000; break;
                    case "image": case "blob": c.Type = SqlT.VarBinary; c.Max = true; break;
                    default:
                        // an expression: type from the values
                        if (vals.Count == 0) { c.Type = t == "integer" ? SqlT.Int : SqlT.NVarChar; c.Length = 4000; }
                        else if (vals.All(v => v is long)) c.Type = vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? SqlT.Int : SqlT.BigInt;
                        else if (vals.All(v => v is long || v is double))
                        {
                            c.Type = SqlT.Decimal; c.Precision = 38;
                            c.Scale = (byte)Math.Min(10, vals.Max(v => Scale(Convert.ToDouble(v))));
                        }
                        else if (vals.All(v => v is byte[])) { c.Type = SqlT.VarBinary; c.Max = true; }
                        else if (vals.All(Values.IsDate)) c.Type = SqlT.DateTime;
                        else { c.Type = SqlT.NVarChar; c.Length = 4000; }
                        break;
                }
                // A value longer than the declared length turns the column into a max type, for
                // example nvarchar(10) holding 12 characters.
                if (c.Type == SqlT.NVarChar && !c.Max && vals.Any(v => Values.ToText(v).Length > Math.Min(c.Length, 4000))) c.Max = true;
                if (c.Type == SqlT.VarBinary && !c.Max && vals.Any(v => v is byte[] b && b.Length > Math.Min(c.Length, 8000))) c.Max = true;
                cols.Add(c);
            }
            return cols;
        }

        /// <summary>
        /// Counts digits after the point in the decimal form of the double: 2.25 gives 2 and 3.0
        /// gives 0. A double outside decimal's range, or NaN, throws OverflowException in the cast.
        /// </summary>
        static int Scale(double d)
        {
            string s = ((decimal)d).ToString(System.Globalization.CultureInfo.InvariantCulture);
            int p = s.IndexOf('.');
            return p < 0 ? 0 : s.Length - p - 1;
        }
    }
}
