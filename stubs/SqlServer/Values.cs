// Stand-in for Microsoft SQL Server: value conversions between the T-SQL types the client sends and
// reads and what SQLite stores (datetime as 'yyyy-MM-dd HH:mm:ss.fff' text, uniqueidentifier as text,
// decimal as REAL, bit as 0/1).
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    static class Values
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly Regex DateRx = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string FromDate(DateTime d) { return d.ToString(DateFormat, Inv); }
        public static bool IsDate(object v) { return v is string s && DateRx.IsMatch(s); }

        public static DateTime ToDateTime(object v)
        {
            if (v is DateTime dt) return dt;
            if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
            string s = ToText(v).Trim();
            string[] formats = { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "HH:mm:ss", "HH:mm" };
            if (DateTime.TryParseExact(s, formats, Inv, DateTimeStyles.None, out var r))
                return s.Length <= 8 && s.Contains(":") ? new DateTime(1900, 1, 1) + r.TimeOfDay : r;
            return DateTime.Parse(s, Inv);
        }

        public static object ToNumber(object v)
        {
            if (v is long || v is double) return v;
            if (v is bool b) return b ? 1L : 0L;
            if (v is string s)
            {
                s = s.Trim();
                if (long.TryParse(s, NumberStyles.Integer, Inv, out var l)) return l;
                if (double.TryParse(s, NumberStyles.Float, Inv, out var d)) return d;
                if (IsDate(s)) return (ToDateTime(s) - new DateTime(1900, 1, 1)).TotalDays;
                throw new FormatException("Conversion failed when converting the nvarchar value '" + s + "' to data type int.");
            }
            return Convert.ToDouble(v, Inv);
        }

        public static bool TryNumber(object v, out object n)
        {
            n = null;
            if (v is long || v is double) { n = v; return true; }
            if (v is string s)
            {
                s = s.Trim();
                if (long.TryParse(s, NumberStyles.Integer, Inv, out var l)) { n = l; return true; }
                if (double.TryParse(s, NumberStyles.Float, Inv, out var d)) { n = d; return true; }
            }
            return false;
        }

        public static bool ToBool(object v)
        {
            // A string is true only when it is "1" or "true" in any case. So "2" or "-1" gives
            // false here, unlike SQL Server, which converts any nonzero numeric string to bit 1.
            if (v is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToDouble(ToNumber(v)) != 0;
        }

        public static Guid ToGuid(object v) { return v is byte[] b && b.Length == 16 ? new Guid(b) : new Guid(ToText(v)); }

        public static string ToText(object v)
        {
            switch (v)
            {
                case null: return null;
                case double d: return d.ToString("0.############", Inv);
                case byte[] b: return System.Text.Encoding.UTF8.GetString(b);
                case IFormattable f: return f.ToString(null, Inv);
                default: return v.ToString();
            }
        }

        /// <summary>A value the client sent, as SQLite keeps it.</summary>
        public static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case DateTime d: return FromDate(d);
                case Guid g: return g.ToString("D").ToUpperInvariant();
                case bool b: return b ? 1L : 0L;
                // A decimal becomes a double, so digits beyond double precision are lost, unlike
                // SQL Server, which stores decimal values exactly.
                case decimal m: return (double)m;
                case int i: return (long)i;
                case short i: return (long)i;
                case byte i: return (long)i;
                case float f: return (double)f;
                default: return v;
            }
        }
    }
}
