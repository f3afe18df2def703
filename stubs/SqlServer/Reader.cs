// Stand-in for Microsoft SQL Server: reads the typed values that SqlClient sends in RPC parameters
// and bulk-load rows (TYPE_INFO followed by the value).
using System;
using System.IO;
using System.Text;

namespace SqlServerStub
{
    class Reader
    {
        readonly byte[] _b;
        public int Pos;
        public Reader(byte[] b) { _b = b; }

        public class TypeInfoT { public int Type, Len, Precision, Scale; public string Name; }

        public int U8() { return _b[Pos++]; }
        public int U16() { int v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        public uint U32() { uint v = BitConverter.ToUInt32(_b, Pos); Pos += 4; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(_b, Pos, r, 0, n); Pos += n; return r; }
        public string Str(int chars) { string s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }

        public TypeInfoT TypeInfo()
        {
            var t = new TypeInfoT { Type = U8() };
            switch (t.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: t.Len = U8(); break;
                case 0x6A: case 0x6C: t.Len = U8(); t.Precision = U8(); t.Scale = U8(); break;
                case 0x28: break;
                case 0x29: case 0x2A: case 0x2B: t.Scale = U8(); break;
                // The five collation bytes are skipped, so non-Unicode text is always decoded with
                // the fixed Latin encoding below, whatever collation the client sent; SQL Server
                // decodes it with the code page of that collation.
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: t.Len = U16(); Pos += 5; break;
                case 0xA5: case 0xAD: t.Len = U16(); break;
                case 0x22: t.Len = (int)U32(); break;
                case 0x23: case 0x63: t.Len = (int)U32(); Pos += 5; break;
                case 0x30: t.Len = 1; break;
                case 0x32: t.Len = 1; break;
                case 0x34: t.Len = 2; break;
                case 0x38: t.Len = 4; break;
                case 0x7F: t.Len = 8; break;
                case 0x3E: t.Len = 8; break;
                case 0x3D: t.Len = 8; break;
                // Any type not listed here, such as xml, sql_variant or a table-valued parameter,
                // throws, while SQL Server accepts these.
                default: throw new NotSupportedException("TDS type 0x" + t.Type.ToString("X2"));
            }
            return t;
        }

        public object Value(TypeInfoT t)
        {
            switch (t.Type)
            {
                case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3E: case 0x3D:
                    return Fixed(t.Type, t.Len);
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        int n = U8();
                        return n == 0 ? null : Fixed(t.Type, n);
                    }
                case 0x6A: case 0x6C:
                    {
                        int n = U8();
                        if (n == 0) return null;
                        int sign = U8();
                        var mag = new byte[16];
                        Array.Copy(_b, Pos, mag, 0, n - 1);
                        Pos += n - 1;
                        var d = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), sign == 0, (byte)t.Scale);
                        return d;
                    }
                case 0x28:
                    {
                        int n = U8();
                        if (n == 0) return null;
                        int days = _b[Pos] | _b[Pos + 1] << 8 | _b[Pos + 2] << 16;
                        Pos += 3;
                        return new DateTime(1, 1, 1).AddDays(days);
                    }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int n = U8();
                        if (n == 0) return null;
                        int tlen = t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5;
                        long ticks = 0;
                        for (int i = 0; i < tlen; i++) ticks |= (long)_b[Pos + i] << (8 * i);
                        for (int i = t.Scale; i < 7; i++) ticks *= 10;
                        var time = new TimeSpan(ticks);
                        int end = Pos + n;
                        Pos += tlen;
                        if (t.Type == 0x29) { Pos = end; return new DateTime(1900, 1, 1) + time; }
                        int days = _b[Pos] | _b[Pos + 1] << 8 | _b[Pos + 2] << 16;
                        Pos = end;
                        return new DateTime(1, 1, 1).AddDays(days) + time;
                    }
                case 0xE7: case 0xEF:
                    {
                        byte[] b = t.Len == 0xFFFF ? Plp() : Short();
                        return b == null ? null : Encoding.Unicode.GetString(b);
                    }
                case 0xA7: case 0xAF:
                    {
                        byte[] b = t.Len == 0xFFFF ? Plp() : Short();
                        return b == null ? null : Latin.GetString(b);
                    }
                case 0xA5: case 0xAD:
                    return t.Len == 0xFFFF ? Plp() : Short();
                case 0x22: case 0x23: case 0x63:
                    {
                        uint n = U32();
                        if (n == 0xFFFFFFFF) return null;
                        var b = Bytes((int)n);
                        return t.Type == 0x22 ? (object)b : t.Type == 0x63 ? Encoding.Unicode.GetString(b) : Latin.GetString(b);
                    }
            }
            throw new NotSupportedException("TDS type 0x" + t.Type.ToString("X2"));
        }

        static readonly Encoding Latin = GetLatin();
        static Encoding GetLatin() { try { return Encoding.GetEncoding(1252); } catch { return Encoding.GetEncoding(28591); } }

        byte[] Short()
        {
            int n = U16();
            return n == 0xFFFF ? null : Bytes(n);
        }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(_b, Pos);
            Pos += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int n = (int)U32();
                if (n == 0) break;
                ms.Write(_b, Pos, n);
                Pos += n;
            }
            return ms.ToArray();
        }

        object Fixed(int type, int n)
        {
            object v;
            switch (type)
            {
                case 0x26: case 0x30: case 0x34: case 0x38: case 0x7F:
                    v = n == 1 ? _b[Pos] : n == 2 ? BitConverter.ToInt16(_b, Pos) : n == 4 ? BitConverter.ToInt32(_b, Pos) : (object)BitConverter.ToInt64(_b, Pos);
                    break;
                case 0x68: case 0x32: v = _b[Pos] != 0; break;
                case 0x6D: case 0x3E: v = n == 4 ? BitConverter.ToSingle(_b, Pos) : BitConverter.ToDouble(_b, Pos); break;
                case 0x6E: case 0x3C:
                    v = n == 4 ? BitConverter.ToInt32(_b, Pos) / 10000m : (((long)BitConverter.ToInt32(_b, Pos) << 32) | BitConverter.ToUInt32(_b, Pos + 4)) / 10000m;
                    break;
                case 0x6F: case 0x3D:
                    if (n == 4) v = new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(_b, Pos)).AddMinutes(BitConverter.ToUInt16(_b, Pos + 2));
                    else v = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(_b, Pos)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(_b, Pos + 4) * 10 / 3.0));
                    break;
                case 0x24: v = new Guid(Bytes(16)); Pos -= 16; break;
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
            Pos += n;
            return v;
        }
    }
}
