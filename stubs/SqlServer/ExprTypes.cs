// Stand-in for Microsoft SQL Server: the type of a computed result column when no row carries a
// value for it. SQL Server types the select list from the expression (Data + Hora is datetime,
// 1 is int) even for an empty result; SQLite only knows the values, so the expression is read here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStub
{
    partial class Server
    {
        static readonly string[] Storage = { "", "integer", "real", "text", "blob" };

        /// <summary>Sets r.Decl for value-less expression columns of the outermost select list.</summary>
        void GuessTypes(List<Tok> t, Result r)
        {
            var open = Enumerable.Range(0, r.Names.Count).Where(i => Storage.Contains((r.Decl[i] ?? "").ToLowerInvariant()) && r.Rows.All(x => x[i] == null)).ToList();
            if (open.Count == 0) return;
            var items = SelectList(t);
            if (items == null || items.Count != r.Names.Count) return;
            foreach (int i in open)
            {
                string d = Guess(StripAlias(items[i]), t);
                if (d != null) r.Decl[i] = d;
            }
        }

        static List<List<Tok>> SelectList(List<Tok> t)
        {
            int s = t.FindIndex(x => x.Is("SELECT"));
            if (s < 0) return null;
            var items = new List<List<Tok>> { new List<Tok>() };
            int d = 0;
            for (int i = s + 1; i < t.Count; i++)
            {
                var x = t[i];
                if (x.IsOp("(")) d++;
                if (x.IsOp(")")) d--;
                if (d == 0 && (x.Is("FROM") || x.Is("WHERE") || x.Is("ORDER") || x.Is("LIMIT") || x.Is("UNION") || x.IsOp(";"))) break;
                if (d == 0 && x.IsOp(",")) { items.Add(new List<Tok>()); continue; }
                if (!(items.Count == 1 && items[0].Count == 0 && x.Is("DISTINCT"))) items[items.Count - 1].Add(x);
            }
            return items.Any(it => it.Any(x => x.IsOp("*"))) ? null : items;
        }

        static List<Tok> StripAlias(List<Tok> e)
        {
            int n = e.Count;
            if (n > 2 && e[n - 2].Is("AS")) return e.Take(n - 2).ToList();
            if (n > 1 && (e[n - 1].K == K.Word || e[n - 1].K == K.Name) && !e[n - 2].IsOp(".") && !e[n - 2].IsOp("(")) return e.Take(n - 1).ToList();
            return e;
        }

        /// <summary>A declared type name for an expression (as MakeColumns reads it), or null when unknown.</summary>
        string Guess(List<Tok> e, List<Tok> query)
        {
            while (e.Count > 2 && e[0].IsOp("(") && Translator.Match(e, 0) == e.Count - 1) e = e.Skip(1).Take(e.Count - 2).ToList();
            // CAST and CONVERT: the type they name, also inside the CAST(... AS INTEGER/REAL) that compares numbers
            if (e.Count > 5 && e[0].Is("CAST") && e[1].IsOp("(") && Translator.Match(e, 1) == e.Count - 1 && e[e.Count - 3].Is("AS")) e = e.Skip(2).Take(e.Count - 5).ToList();
            if (e.Count > 3 && e[1].IsOp("(") && Translator.Match(e, 1) == e.Count - 1)
            {
                if (e[0].Is("tcast") && e[e.Count - 2].K == K.Str) return e[e.Count - 2].T.Trim('\'', ' ');
                if (e[0].Is("tconvert") && e[2].K == K.Str) return e[2].T.Trim('\'', ' ');
            }
            if (e.Count == 1 && e[0].K == K.Num) return e[0].T.Contains(".") ? "decimal_float_38_" + (e[0].T.Length - e[0].T.IndexOf('.') - 1) : "int";
            if (e.Count == 1 && e[0].K == K.Str) return "nvarchar(4000)";
            if (e.Count > 3 && (e[0].Is("tadd") || e[0].Is("tsub")) && e[1].IsOp("(") && Translator.Match(e, 1) == e.Count - 1)
            {
                // SQL Server's precedence: datetime over decimal over int over strings
                var args = new List<List<Tok>> { new List<Tok>() };
                int d = 0;
                for (int i = 2; i < e.Count - 1; i++)
                {
                    if (e[i].IsOp("(")) d++;
                    if (e[i].IsOp(")")) d--;
                    if (d == 0 && e[i].IsOp(",")) { args.Add(new List<Tok>()); continue; }
                    args[args.Count - 1].Add(e[i]);
                }
                var types = args.Select(a => Guess(a, query) ?? "").ToList();
                foreach (string p in new[] { "datetime", "date", "decimal", "float", "bigint", "int", "integer", "nvarchar", "varchar" })
                {
                    string hit = types.FirstOrDefault(x => x.StartsWith(p, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) return hit;
                }
                return null;
            }
            // a column: [table .] column, looked up in the tables the query names
            if (e.Count % 2 == 1 && e.Where((x, i) => i % 2 == 0 ? x.K == K.Word || x.K == K.Name : x.IsOp(".")).Count() == e.Count)
            {
                string col = e[e.Count - 1].T.Trim('"');
                var tables = e.Count > 1 ? new List<string> { e[e.Count - 3].T.Trim('"') } : new List<string>();
                tables.AddRange(query.Where(x => x.K == K.Word || x.K == K.Name).Select(x => x.T.Trim('"')).Distinct(StringComparer.OrdinalIgnoreCase));
                foreach (string tab in tables)
                    using (var cmd = _db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT type FROM pragma_table_info($t) WHERE name = $c COLLATE NOCASE";
                        cmd.Parameters.AddWithValue("$t", tab);
                        cmd.Parameters.AddWithValue("$c", col);
                        if (cmd.ExecuteScalar() is string type && type != "") return type;
                    }
            }
            return null;
        }
    }
}
