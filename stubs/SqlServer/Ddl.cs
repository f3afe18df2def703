// Stand-in for Microsoft SQL Server: DDL (CREATE/ALTER/DROP TABLE and INDEX, sp_rename, TRUNCATE),
// the SqlBulkCopy handshake (sp_tablecollations_100, INSERT BULK) on SQLite. SQLite cannot alter a
// column or a key in place, so those rebuild the table.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    partial class Server
    {
        void Ddl(List<Tok> s)
        {
            if (s[0].Is("CREATE") && s[1].Is("DATABASE")) { Done(); return; } // the one database file is the database named
            var t = Rw(s);
            bool index = t.Count > 1 && (t[1].Is("INDEX") || t[2].Is("INDEX") || t[3].Is("INDEX"));
            if (t[0].Is("ALTER") && t[1].Is("INDEX")) { Done(); return; } // REBUILD / REORGANIZE: nothing to do
            if (t[0].Is("ALTER") && t[1].Is("TABLE")) { AlterTable(t); Done(); return; }
            if (t[0].Is("DROP") && t[1].Is("INDEX"))
            {
                // DROP INDEX table.name | DROP INDEX name ON table
                string name = t.Count > 4 && t[3].IsOp(".") ? t[4].T : t[2].T;
                Exec("DROP INDEX IF EXISTS \"" + Unq(name) + "\"");
                Done();
                return;
            }
            if (t[0].Is("CREATE") && index)
            {
                // CLUSTERED and NONCLUSTERED are dropped and anything from WITH or INCLUDE onward
                // is cut off, so the SQLite index keeps neither the options nor the INCLUDE
                // columns that SQL Server stores at its leaf level.
                var r = t.Where(x => !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList();
                int with = TopIndex(r, x => x.Is("WITH") || x.Is("INCLUDE"));
                if (with >= 0) r = r.Take(with).ToList();
                Query(r);
                Done();
                return;
            }
            if (t[0].Is("CREATE") && t[1].Is("TABLE")) t = Translator.DdlTypes(t);
            Query(t);
            if (t[0].Is("CREATE") && t[1].Is("TABLE")) RoundDecimals(Unq(t[3].IsOp(".") ? t[4].T : t[2].T));
            Done();
        }

        /// <summary>
        /// SQL Server keeps a decimal(p,s) column at scale s (a float 24.6000003814697 written to a
        /// decimal(18,2) column is 24.60); SQLite keeps the REAL as given, so triggers round what
        /// INSERT and UPDATE write.
        /// </summary>
        void RoundDecimals(string table)
        {
            try
            {
                foreach (var c in Query(Translator.Lex("SELECT name, type FROM pragma_table_info('" + table.Replace("'", "''") + "')")).Rows)
                {
                    var m = System.Text.RegularExpressions.Regex.Match(Values.ToText(c[1]), @"^decimal_float_\d+_(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    string t = "\"" + table + "\"", col = "NEW.\"" + c[0] + "\"", r = "ROUND(" + col + "," + m.Groups[1].Value + ")";
                    string body = " WHEN typeof(" + col + ")='real' AND " + col + "<>" + r + " BEGIN UPDATE " + t + " SET \"" + c[0] + "\"=" + r + " WHERE rowid=NEW.rowid; END";
                    Exec("CREATE TRIGGER IF NOT EXISTS \"__round_" + table + "_" + c[0] + "_i\" AFTER INSERT ON " + t + body);
                    Exec("CREATE TRIGGER IF NOT EXISTS \"__round_" + table + "_" + c[0] + "_u\" AFTER UPDATE OF \"" + c[0] + "\" ON " + t + body);
                }
            }
            catch (SqliteException) { } // a table without rowid or in temp keeps its values as given
        }

        void Done() { _w.Done(DoneToken, 0x01, 0); }

        void AlterTable(List<Tok> t)
        {
            string table = Unq(t[2].T);
            var rest = t.Skip(3).ToList();
            var verb = rest[0];
            if (verb.Is("ADD"))
            {
                var def = rest.Skip(1).ToList();
                if (def[0].Is("CONSTRAINT") || def[0].Is("PRIMARY"))
                {
                    Rebuild(table, defs => { defs.Add(Translator.Join(Translator.DdlTypes(def))); return defs; });
                    return;
                }
                foreach (var col in SplitTop(def, ","))
                {
                    var d = Translator.DdlTypes(col);
                    if (d.Any(x => x.Is("PRIMARY")))
                        Rebuild(table, defs => { defs.Add(Translator.Join(d)); return defs; });
                    else Exec("ALTER TABLE \"" + table + "\" ADD COLUMN " + Translator.Join(d));
                }
                RoundDecimals(table);
                return;
            }
            if (verb.Is("ALTER") && rest[1].Is("COLUMN"))
            {
                string col = Unq(rest[2].T);
                var newDef = Translator.DdlTypes(rest.Skip(2).ToList());
                Rebuild(table, defs => defs.Select(d =>
                {
                    var dt = Translator.Lex(d);
                    if (!Unq(dt[0].T).Equals(col, StringComparison.OrdinalIgnoreCase)) return d;
                    int c = dt.FindIndex(x => x.Is("CONSTRAINT") || x.Is("PRIMARY"));
                    var keep = c < 0 ? new List<Tok>() : dt.Skip(c).ToList();
                    var nd = newDef.Concat(keep).ToList();
                    if (!newDef.Any(x => x.Is("INTEGER"))) nd = nd.Where(x => !x.Is("AUTOINCREMENT")).ToList();
                    return Translator.Join(nd);
                }).ToList());
                return;
            }
            if (verb.Is("DROP") && rest[1].Is("CONSTRAINT"))
            {
                string name = Unq(rest[2].T);
                Rebuild(table, defs => defs.Select(d =>
                {
                    var dt = Translator.Lex(d);
                    int c = dt.FindIndex(x => x.Is("CONSTRAINT"));
                    if (c < 0 || !Unq(dt[c + 1].T).Equals(name, StringComparison.OrdinalIgnoreCase)) return d;
                    if (c == 0) return null;
                    return Translator.Join(dt.Take(c));
                }).Where(d => d != null).ToList());
                return;
            }
            if (verb.Is("DROP"))
            {
                var cols = SplitTop(rest.Skip(rest[1].Is("COLUMN") ? 2 : 1).ToList(), ",").Select(c => Unq(c[0].T)).ToList();
                // A named column the table lacks is skipped here, whereas SQL Server fails ALTER
                // TABLE DROP COLUMN with an error.
                Rebuild(table, defs => defs.Where(d => !cols.Contains(Unq(Translator.Lex(d)[0].T), StringComparer.OrdinalIgnoreCase)).ToList());
                return;
            }
            throw new SqlError("ALTER TABLE form not supported by the stand-in: " + Translator.Join(t));
        }

        /// <summary>Recreates a table with edited column/constraint definitions, keeping rows and indexes.</summary>
        void Rebuild(string table, Func<List<string>, List<string>> edit)
        {
            string sql = null;
            var indexes = new List<string>();
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT type, sql FROM sqlite_master WHERE tbl_name = @t COLLATE NOCASE AND sql IS NOT NULL";
                cmd.Parameters.AddWithValue("@t", table);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) { if (r.GetString(0) == "table") sql = r.GetString(1); else if (r.GetString(0) == "index") indexes.Add(r.GetString(1)); }
            }
            if (sql == null) throw new SqlError("Cannot find the object \"" + table + "\".", 4902);
            var tk = Translator.Lex(sql);
            int open = tk.FindIndex(x => x.IsOp("("));
            int close = Translator.Match(tk, open);
            var oldDefs = Translator.Args(tk, open, close).Select(Translator.Join).ToList();
            Func<string, string> colName = d => { var x = Translator.Lex(d); return x[0].Is("CONSTRAINT") || x[0].Is("PRIMARY") || x[0].Is("UNIQUE") || x[0].Is("FOREIGN") || x[0].Is("CHECK") ? null : Unq(x[0].T); };
            var newDefs = edit(new List<string>(oldDefs));
            var common = oldDefs.Select(colName).Where(c => c != null)
                .Intersect(newDefs.Select(colName).Where(c => c != null), StringComparer.OrdinalIgnoreCase)
                .Select(c => "\"" + c + "\"").ToList();
            bool own = !_inTran;
            if (own) Exec("BEGIN IMMEDIATE");
            try
            {
                Exec("DROP TABLE IF EXISTS \"__rebuild\"");
                Exec("CREATE TABLE \"__rebuild\" (" + string.Join(", ", newDefs) + ")");
                if (common.Count > 0)
                    Exec("INSERT INTO \"__rebuild\" (" + string.Join(",", common) + ") SELECT " + string.Join(",", common) + " FROM \"" + table + "\"");
                Exec("DROP TABLE \"" + table + "\"");
                Exec("ALTER TABLE \"__rebuild\" RENAME TO \"" + table + "\"");
                // Indexes that no longer apply are dropped silently in this stub, whereas SQL
                // Server refuses to drop a column that an index depends on.
                foreach (var ix in indexes)
                    try { Exec(ix); } catch (SqliteException) { } // an index on a dropped column goes with it
                RoundDecimals(table);
                if (own) Exec("COMMIT");
            }
            catch
            {
                if (own) Exec("ROLLBACK");
                throw;
            }
        }

        void ExecProc(List<Tok> s)
        {
            // EXEC [catalog..]proc args
            int k = 0;
            while (k + 1 < s.Count && s[k + 1].IsOp(".")) k += 2;
            if (k < s.Count && s[k].IsOp(".")) k++;
            string proc = s[k].T.ToLowerInvariant();
            var args = SplitTop(s.Skip(k + 1).ToList(), ",").Select(a => Values.ToText(Scalar(Rw(a)))).ToList();
            if (proc == "sp_rename")
            {
                var from = args[0].Replace("[", "").Replace("]", "").Split('.');
                // Only COLUMN and the default OBJECT kind rename anything; other kinds such as
                // INDEX still report success without changing the database, while SQL Server
                // renames them.
                string kind = args.Count > 2 ? args[2].ToUpperInvariant() : "OBJECT";
                if (kind == "COLUMN")
                    Exec("ALTER TABLE \"" + from[from.Length - 2] + "\" RENAME COLUMN \"" + from[from.Length - 1] + "\" TO \"" + args[1] + "\"");
                else if (kind == "OBJECT")
                    Exec("ALTER TABLE \"" + from[from.Length - 1] + "\" RENAME TO \"" + args[1] + "\"");
                Done();
                return;
            }
            if (proc.StartsWith("sp_tablecollations"))
            {
                // one row per column: colid, name, tds_collation, collation_name
                string table = args[0].Replace("[", "").Replace("]", "").Split('.').Last();
                var r = new Result();
                r.Names.AddRange(new[] { "colid", "name", "tds_collation_100", "collation_name" });
                r.Decl.AddRange(new[] { "int", "nvarchar(128)", "varbinary(5)", "nvarchar(128)" });
                var cols = Query(Translator.Lex("SELECT name, type FROM pragma_table_info('" + table.Replace("'", "''") + "')"));
                int id = 0;
                foreach (var c in cols.Rows)
                {
                    bool text = IsText(Values.ToText(c[1]));
                    // Every text column reports Latin1_General_CI_AS and the same collation bytes,
                    // whereas SQL Server reports each column's own collation.
                    r.Rows.Add(new object[] { (long)++id, c[0], text ? TokenWriter.Collation : null, text ? "Latin1_General_CI_AS" : null });
                }
                Send(r);
                return;
            }
            // Only sp_rename and sp_tablecollations exist here, so any other procedure, including
            // SQL Server's own system procedures, gets error 2812.
            throw new SqlError("Could not find stored procedure '" + proc + "'.", 2812);
        }

        static bool IsText(string type)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(type ?? "", "char|text", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        void BeginBulk(List<Tok> s)
        {
            // INSERT BULK table (col type, ...)
            var t = Rw(s);
            int open = t.FindIndex(x => x.IsOp("("));
            _bulk = new BulkTarget
            {
                Table = Unq(t[open - 1].T),
                Columns = open < 0 ? new List<string>() : Translator.Args(t, open, Translator.Match(t, open)).Select(a => Unq(a[0].T)).ToList()
            };
            Done();
        }
    }
}
