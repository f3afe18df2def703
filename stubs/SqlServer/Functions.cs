// Stand-in for Microsoft SQL Server: the T-SQL built-ins (GETDATE, CAST/CONVERT, DATEADD/DATEDIFF,
// YEAR/MONTH/DAY, LEFT/RIGHT/LEN/CHARINDEX, DATALENGTH, ROUND, + and - on strings and datetimes, LIKE
// with T-SQL patterns) as SQLite functions, plus the catalog views (INFORMATION_SCHEMA.COLUMNS/TABLES,
// sys.indexes, sys.key_constraints).
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    static class Functions
    {
        static readonly DateTime Base = new DateTime(1900, 1, 1);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static bool Null(object v) { return v == null || v is DBNull; }

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction("getdate", () => Values.FromDate(DateTime.Now), false);
            c.CreateFunction<object, object, object>("tadd", Add, true);
            c.CreateFunction<object, object, object>("tsub", Sub, true);
            c.CreateFunction<object, string, object>("tcast", (v, t) => Cast(v, t, -1), true);
            c.CreateFunction<string, object, object>("tconvert", (t, v) => Cast(v, t, -1), true);
            c.CreateFunction<string, object, object, object>("tconvert", (t, v, s) => Cast(v, t, Null(s) ? -1 : Convert.ToInt32(s)), true);
            c.CreateFunction<string, object, object, object>("tdateadd", DateAdd, true);
            c.CreateFunction<string, object, object, object>("tdatediff", DateDiff, true);
            c.CreateFunction<string, object, object>("tdatepart", (p, d) => Null(d) ? null : (object)(long)Part(p, Values.ToDateTime(d)), true);
            c.CreateFunction<object, object>("tyear", d => Null(d) ? null : (object)(long)Values.ToDateTime(d).Year, true);
            c.CreateFunction<object, object>("tmonth", d => Null(d) ? null : (object)(long)Values.ToDateTime(d).Month, true);
            c.CreateFunction<object, object>("tday", d => Null(d) ? null : (object)(long)Values.ToDateTime(d).Day, true);
            c.CreateFunction<object, object, object>("tleft", (s, n) => Null(s) ? null : Left(Values.ToText(s), Convert.ToInt32(n)), true);
            c.CreateFunction<object, object, object>("tright", (s, n) => { if (Null(s)) return null; var t = Values.ToText(s); int k = Math.Min(t.Length, Convert.ToInt32(n)); return t.Substring(t.Length - k); }, true);
            c.CreateFunction<object, object>("tlen", s => Null(s) ? null : (object)(long)Values.ToText(s).TrimEnd(' ').Length, true);
            c.CreateFunction<object, object, object>("tcharindex", (f, s) => Null(f) || Null(s) ? null : (object)(long)(Values.ToText(s).IndexOf(Values.ToText(f), StringComparison.OrdinalIgnoreCase) + 1), true);
            c.CreateFunction<object, object, object>("tround", Round, true);
            // The third argument is ignored, so ROUND(v, n, 1) rounds here, whereas SQL Server
            // truncates when that argument is nonzero.
            c.CreateFunction<object, object, object, object>("tround", (v, n, f) => Round(v, n), true);
            // SQL Server returns an integer id, or NULL for an unknown object; this returns the
            // bare name, even for a missing table, and the views below use names as object ids
            // too.
            c.CreateFunction<string, object>("object_id", n => n == null ? null : n.Replace("[", "").Replace("]", "").Replace("dbo.", ""), true);
            c.CreateFunction<object, object>("tident", v => Null(v) ? null : (object)Convert.ToDouble(v), true);
            c.CreateFunction<string, object>("col_datatype", DataType, true);
            c.CreateFunction<string, object>("col_maxlen", MaxLen, true);
            c.CreateFunction<string, object>("pk_name", PkName, true);
            // Text counts two bytes per character whatever its type, while SQL Server counts one
            // per character for varchar in a single-byte collation.
            c.CreateFunction<object, object>("datalength", v => Null(v) ? null : (object)(long)(v is byte[] b ? b.Length : 2 * Values.ToText(v).Length), true);
            c.CreateFunction<object, object, object>("like", (p, v) => Like(p, v, null), true);
            c.CreateFunction<object, object, object, object>("like", Like, true);
            using (var cmd = c.CreateCommand())
            {
                // TABLE_SCHEMA is always dbo, and sys_key_constraints lists only primary keys
                // declared with CONSTRAINT name, whereas SQL Server also names unnamed keys itself
                // and lists UNIQUE constraints.
                cmd.CommandText = @"
CREATE TEMP VIEW IF NOT EXISTS information_schema_columns AS
  SELECT 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION,
         p.dflt_value AS COLUMN_DEFAULT, CASE WHEN p.""notnull"" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE,
         col_datatype(p.type) AS DATA_TYPE, col_maxlen(p.type) AS CHARACTER_MAXIMUM_LENGTH
  FROM main.sqlite_master m JOIN pragma_table_info(m.name) p
  WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite_%';
CREATE TEMP VIEW IF NOT EXISTS information_schema_tables AS
  SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';
CREATE TEMP VIEW IF NOT EXISTS sys_indexes AS
  SELECT name AS name, tbl_name AS object_id FROM main.sqlite_master WHERE type = 'index' AND sql IS NOT NULL;
CREATE TEMP VIEW IF NOT EXISTS sys_tables AS
  SELECT name AS name, name AS object_id FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';
CREATE TEMP VIEW IF NOT EXISTS sys_key_constraints AS
  SELECT pk_name(sql) AS name, 'PK' AS type, name AS parent_object_id FROM main.sqlite_master WHERE type = 'table' AND pk_name(sql) IS NOT NULL;";
                cmd.ExecuteNonQuery();
            }
        }

        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> Patterns = new System.Collections.Concurrent.ConcurrentDictionary<string, Regex>();

        /// <summary>v LIKE p [ESCAPE e] as T-SQL reads p (%, _, [abc], [a-z], [^a]), case-insensitive.</summary>
        static object Like(object p, object v, object e)
        {
            if (Null(p) || Null(v)) return null;
            string pat = Values.ToText(p), esc = Null(e) ? "" : Values.ToText(e);
            Regex rx = Patterns.GetOrAdd(esc + "\0" + pat, k =>
            {
                var sb = new System.Text.StringBuilder("^");
                for (int i = 0; i < pat.Length; i++)
                {
                    char ch = pat[i];
                    int close = ch == '[' ? pat.IndexOf(']', i + 2) : -1;
                    if (esc != "" && ch == esc[0] && i + 1 < pat.Length) sb.Append(Regex.Escape(pat[++i].ToString()));
                    else if (ch == '%') sb.Append(".*");
                    else if (ch == '_') sb.Append('.');
                    else if (close > 0) { string set = pat.Substring(i + 1, close - i - 1); sb.Append(set[0] == '^' ? "[^" : "[").Append(Regex.Escape(set.TrimStart('^'))).Append(']'); i = close; }
                    else sb.Append(Regex.Escape(ch.ToString()));
                }
                return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            });
            return rx.IsMatch(Values.ToText(v)) ? 1L : 0L;
        }

        static string Left(string s, int n) { return s.Substring(0, Math.Min(s.Length, Math.Max(0, n))); }

        static object Add(object a, object b)
        {
            if (Null(a) || Null(b)) return null;
            bool da = Values.IsDate(a), db = Values.IsDate(b);
            if (da && db) return Values.FromDate(Values.ToDateTime(a) + (Values.ToDateTime(b) - Base));
            if (da || db)
            {
                object other = da ? b : a;
                if (Values.TryNumber(other, out var n)) return Values.FromDate(Values.ToDateTime(da ? a : b).AddDays(Convert.ToDouble(n)));
            }
            if (a is string || b is string)
            {
                // A string that is not a number is concatenated with the number here, so 'a' + 1
                // gives a1, where SQL Server fails to convert it.
                if ((a is string ^ b is string) && Values.TryNumber(a, out var na) && Values.TryNumber(b, out var nb)) return Num(na, nb, 1);
                return Values.ToText(a) + Values.ToText(b);
            }
            return Num(Values.ToNumber(a), Values.ToNumber(b), 1);
        }

        static object Sub(object a, object b)
        {
            if (Null(a) || Null(b)) return null;
            bool da = Values.IsDate(a), db = Values.IsDate(b);
            if (da && db) return Values.FromDate(Base + (Values.ToDateTime(a) - Values.ToDateTime(b)));
            if (da) return Values.FromDate(Values.ToDateTime(a).AddDays(-Convert.ToDouble(Values.ToNumber(b))));
            return Num(Values.ToNumber(a), Values.ToNumber(b), -1);
        }

        static object Num(object a, object b, int sign)
        {
            if (a is long x && b is long y) return x + sign * y;
            return Convert.ToDouble(a) + sign * Convert.ToDouble(b);
        }

        static object Round(object v, object n)
        {
            if (Null(v)) return null;
            object x = Values.ToNumber(v);
            int d = Convert.ToInt32(n);
            if (x is long l) return d >= 0 ? l : (long)(Math.Round(l / Math.Pow(10, -d), MidpointRounding.AwayFromZero) * Math.Pow(10, -d));
            // A negative digit count rounds a non-integer to a whole number here: ROUND(123.45,
            // -1) gives 123, while SQL Server gives 120.00.
            return (double)Math.Round((decimal)Convert.ToDouble(x), Math.Max(0, d), MidpointRounding.AwayFromZero);
        }

        /// <summary>CAST(v AS type) and CONVERT(type, v, style).</summary>
        public static object Cast(object v, string type, int style)
        {
            if (Null(v)) return null;
            var m = Regex.Match(type.Trim().ToLowerInvariant(), @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+))?\s*\))?");
            string t = m.Groups[1].Value;
            string len = m.Groups[2].Value;
            switch (t)
            {
                case "int": case "bigint": case "smallint": case "tinyint":
                    {
                        object n = Values.ToNumber(v);
                        // No range check is made, so a value too large for smallint or tinyint
                        // passes through where SQL Server reports an arithmetic overflow.
                        return n is long ? n : (long)Math.Truncate(Convert.ToDouble(n));
                    }
                case "bit": return Values.ToBool(v) ? 1L : 0L;
                case "decimal": case "numeric": case "money":
                    {
                        int scale = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : t == "money" ? 4 : 0;
                        return (double)Math.Round(Convert.ToDecimal(Values.ToNumber(v)), scale, MidpointRounding.AwayFromZero);
                    }
                case "float": case "real": return Convert.ToDouble(Values.ToNumber(v));
                case "datetime": case "smalldatetime": case "datetime2": return Values.FromDate(Values.ToDateTime(v));
                case "date": return Values.FromDate(Values.ToDateTime(v).Date);
                case "time": return Values.FromDate(Base + Values.ToDateTime(v).TimeOfDay);
                // A string becomes its UTF-8 bytes, while SQL Server gives the UTF-16 bytes of
                // nvarchar and the code page bytes of varchar.
                case "image": case "varbinary": case "binary": return v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Values.ToText(v));
                case "uniqueidentifier": return Values.ToGuid(v).ToString("D").ToUpperInvariant();
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text":
                    {
                        string s;
                        if (Values.IsDate(v) || v is DateTime)
                        {
                            DateTime d = Values.ToDateTime(v);
                            switch (style)
                            {
                                case 108: case 8: s = d.ToString("HH:mm:ss", Inv); break;
                                case 120: case 20: s = d.ToString("yyyy-MM-dd HH:mm:ss", Inv); break;
                                case 121: case 21: s = d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv); break;
                                case 103: s = d.ToString("dd/MM/yyyy", Inv); break;
                                case 104: s = d.ToString("dd.MM.yyyy", Inv); break;
                                case 105: s = d.ToString("dd-MM-yyyy", Inv); break;
                                case 112: s = d.ToString("yyyyMMdd", Inv); break;
                                case 23: s = d.ToString("yyyy-MM-dd", Inv); break;
                                case 114: s = d.ToString("HH:mm:ss:fff", Inv); break;
                                // Unknown styles fall through to this format without error, and
                                // the day is not space-padded as in SQL Server's style 0.
                                default: s = d.ToString("MMM d yyyy h:mmtt", Inv); break;
                            }
                        }
                        else s = Values.ToText(v);
                        int max = len == "" ? 30 : len == "max" ? int.MaxValue : int.Parse(len);
                        return s.Length > max ? s.Substring(0, max) : s;
                    }
                default: return v;
            }
        }

        static int Part(string p, DateTime d)
        {
            switch (p)
            {
                case "year": case "yy": case "yyyy": return d.Year;
                case "month": case "mm": case "m": return d.Month;
                case "day": case "dd": case "d": return d.Day;
                case "hour": case "hh": return d.Hour;
                case "minute": case "mi": case "n": return d.Minute;
                case "second": case "ss": case "s": return d.Second;
                case "weekday": case "dw": return (int)d.DayOfWeek + 1;
                case "dayofyear": case "dy": case "y": return d.DayOfYear;
                default: throw new ArgumentException("Unsupported date part " + p);
            }
        }

        static object DateAdd(string p, object n, object d)
        {
            if (Null(n) || Null(d)) return null;
            DateTime x = Values.ToDateTime(d);
            // Convert.ToInt32 rounds a fraction, so DATEADD(day, 3.7, d) adds 4 days here, while
            // SQL Server truncates the fraction and adds 3.
            int k = Convert.ToInt32(Values.ToNumber(n));
            switch (p)
            {
                case "year": case "yy": case "yyyy": x = x.AddYears(k); break;
                case "month": case "mm": case "m": x = x.AddMonths(k); break;
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": case "weekday": case "dw": x = x.AddDays(k); break;
                case "week": case "wk": case "ww": x = x.AddDays(7 * k); break;
                case "hour": case "hh": x = x.AddHours(k); break;
                case "minute": case "mi": case "n": x = x.AddMinutes(k); break;
                case "second": case "ss": case "s": x = x.AddSeconds(k); break;
                case "millisecond": case "ms": x = x.AddMilliseconds(k); break;
                // Quarter, microsecond and nanosecond throw here though SQL Server accepts them;
                // quarter is missing from DATEDIFF and DATEPART too.
                default: throw new ArgumentException("Unsupported date part " + p);
            }
            return Values.FromDate(x);
        }

        static object DateDiff(string p, object a, object b)
        {
            if (Null(a) || Null(b)) return null;
            DateTime x = Values.ToDateTime(a), y = Values.ToDateTime(b);
            switch (p)
            {
                case "year": case "yy": case "yyyy": return (long)(y.Year - x.Year);
                case "month": case "mm": case "m": return (long)((y.Year - x.Year) * 12 + y.Month - x.Month);
                case "day": case "dd": case "d": return (long)(y.Date - x.Date).TotalDays;
                case "week": case "wk": case "ww": return (long)Math.Floor(((y.Date - x.Date).TotalDays + (int)x.DayOfWeek) / 7);
                case "hour": case "hh": return (long)(Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                case "minute": case "mi": case "n": return (long)(Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                case "second": case "ss": case "s": return (long)(Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                case "millisecond": case "ms": return (long)(y - x).TotalMilliseconds;
                default: throw new ArgumentException("Unsupported date part " + p);
            }
        }

        static long Trunc(DateTime d, long unit) { return d.Ticks - d.Ticks % unit; }

        public static object DataType(string decl)
        {
            if (decl == null) return null;
            string t = Regex.Match(decl.ToLowerInvariant(), @"^[a-z0-9]+").Value;
            if (t == "integer") return "int";
            return t.Replace("_float", "").Replace("_max", "");
        }

        static object MaxLen(string decl)
        {
            if (decl == null) return null;
            string d = decl.ToLowerInvariant();
            if (!Regex.IsMatch(d, @"^(n?varchar|n?char|varbinary|binary|text|ntext|image)")) return null;
            if (d.Contains("_max") || d == "text" || d == "ntext" || d == "image") return -1L;
            var m = Regex.Match(d, @"\(\s*(\d+)");
            return m.Success ? (object)long.Parse(m.Groups[1].Value) : 1L;
        }

        static readonly Regex PkRx = new Regex(@"CONSTRAINT\s+(""[^""]+""|\[[^\]]+\]|\w+)\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);

        static object PkName(string sql)
        {
            if (sql == null) return null;
            var m = PkRx.Match(sql);
            return m.Success ? m.Groups[1].Value.Trim('"', '[', ']') : null;
        }
    }
}
