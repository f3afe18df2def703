// Stand-in for Microsoft SQL Server (the TDS side): packet framing, SMUX (MARS) sessions and the
// token stream that System.Data.SqlClient reads. The statements themselves go to SQLite (Server.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStub
{
    /// <summary>One logical TDS channel: the plain connection, or one SMUX session on it.</summary>
    class TdsSession
    {
        public ushort Sid;
        public bool Mars;
        public uint SendSeq, RecvSeq;
        public MemoryStream Message = new MemoryStream();
        public byte MessageType, FirstStatus;
        public byte PacketId;
    }

    class TdsConnection
    {
        readonly Stream _s;
        readonly Dictionary<ushort, TdsSession> _sessions = new Dictionary<ushort, TdsSession>();
        public int PacketSize = 4096;
        public Action<TdsSession, byte, byte, byte[]> OnMessage;
        public static bool Trace = Environment.GetEnvironmentVariable("SQLSTUB_TRACE") == "1";

        public TdsConnection(Stream s) { _s = s; }

        byte[] ReadExact(int n)
        {
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = _s.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return b;
        }

        public void Run()
        {
            var plain = new TdsSession();
            while (true)
            {
                byte first = ReadExact(1)[0];
                if (first == 0x53)
                {
                    byte[] h = ReadExact(15);
                    byte flags = h[0];
                    ushort sid = BitConverter.ToUInt16(h, 1);
                    int len = BitConverter.ToInt32(h, 3);
                    uint seq = BitConverter.ToUInt32(h, 7);
                    byte[] payload = ReadExact(len - 16);
                    if (Trace) Console.Error.WriteLine($"SMUX flags={flags} sid={sid} len={len} seq={seq}");
                    if ((flags & 1) != 0) { _sessions[sid] = new TdsSession { Sid = sid, Mars = true }; continue; }
                    if ((flags & 4) != 0) { _sessions.Remove(sid); continue; }
                    if ((flags & 8) == 0) continue; // ACK
                    var sess = _sessions[sid];
                    sess.RecvSeq = seq;
                    bool eom = Feed(sess, payload);
                    if (!eom) SendSmux(sess, 2, new byte[0]);
                }
                else
                {
                    byte[] h = ReadExact(7);
                    int len = (h[1] << 8) | h[2];
                    var pkt = new byte[len];
                    pkt[0] = first;
                    Array.Copy(h, 0, pkt, 1, 7);
                    Array.Copy(ReadExact(len - 8), 0, pkt, 8, len - 8);
                    Feed(plain, pkt);
                }
            }
        }

        bool Feed(TdsSession sess, byte[] pkt)
        {
            byte type = pkt[0], status = pkt[1];
            if (sess.Message.Length == 0) { sess.MessageType = type; sess.FirstStatus = status; }
            sess.Message.Write(pkt, 8, pkt.Length - 8);
            if ((status & 1) == 0) return false;
            byte[] msg = sess.Message.ToArray();
            sess.Message.SetLength(0);
            if (Trace) Console.Error.WriteLine($"TDS type={sess.MessageType} status={sess.FirstStatus} len={msg.Length}: {BitConverter.ToString(msg, 0, Math.Min(msg.Length, 512))}");
            OnMessage(sess, sess.MessageType, sess.FirstStatus, msg);
            return true;
        }

        public void Send(TdsSession sess, byte[] data)
        {
            int chunk = PacketSize - 8, off = 0;
            do
            {
                int n = Math.Min(chunk, data.Length - off);
                var pkt = new byte[n + 8];
                pkt[0] = 4;
                pkt[1] = (byte)(off + n >= data.Length ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                // Bytes 4 and 5, which carry the SPID in SQL Server's own packets, stay zero here.
                pkt[6] = ++sess.PacketId;
                Array.Copy(data, off, pkt, 8, n);
                if (sess.Mars) SendSmux(sess, 8, pkt); else _s.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
            _s.Flush();
        }

        void SendSmux(TdsSession sess, byte flags, byte[] payload)
        {
            var h = new byte[16 + payload.Length];
            h[0] = 0x53; h[1] = flags;
            BitConverter.GetBytes(sess.Sid).CopyTo(h, 2);
            BitConverter.GetBytes(h.Length).CopyTo(h, 4);
            BitConverter.GetBytes(flags == 8 ? ++sess.SendSeq : sess.SendSeq).CopyTo(h, 8);
            BitConverter.GetBytes(sess.RecvSeq + 4).CopyTo(h, 12);
            payload.CopyTo(h, 16);
            _s.Write(h, 0, h.Length);
            _s.Flush();
        }
    }

    /// <summary>SQL Server types as sent in COLMETADATA and ROW tokens.</summary>
    enum SqlT { Int, BigInt, SmallInt, TinyInt, Bit, Decimal, Float, Real, Money, DateTime, Date, NVarChar, VarBinary, Guid }

    class Column
    {
        public string Name;
        public SqlT Type;
        public byte Precision = 18, Scale = 2;
        public bool Max;     // nvarchar(max) / varbinary(max): sent as PLP
        public int Length;   // declared nvarchar/varbinary length
    }

    /// <summary>Writes TDS tokens (little-endian unless noted).</summary>
    class TokenWriter
    {
        public readonly MemoryStream M = new MemoryStream();
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS

        public void U8(int v) { M.WriteByte((byte)v); }
        public void U16(int v) { U8(v); U8(v >> 8); }
        public void I32(int v) { Raw(BitConverter.GetBytes(v)); }
        public void I64(long v) { Raw(BitConverter.GetBytes(v)); }
        public void Raw(byte[] b) { M.Write(b, 0, b.Length); }
        public void BVarChar(string s) { U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() { return M.ToArray(); }

        /// <summary>A token with a 2-byte length prefix.</summary>
        public void Sized(int token, Action<TokenWriter> body)
        {
            var t = new TokenWriter();
            body(t);
            U8(token); U16((int)t.M.Length); Raw(t.ToArray());
        }

        public void EnvChange(int type, string newV, string oldV)
        {
            Sized(0xE3, t => { t.U8(type); t.BVarChar(newV); t.BVarChar(oldV); });
        }

        public void EnvChangeBytes(int type, byte[] newV, byte[] oldV)
        {
            Sized(0xE3, t => { t.U8(type); t.U8(newV.Length); t.Raw(newV); t.U8(oldV.Length); t.Raw(oldV); });
        }

        public void Error(int number, int cls, string msg, bool info = false)
        {
            // State is always 1, the server name is the fixed SQLSTUB, the procedure name is empty
            // and the line number is 1, whereas SQL Server fills these from its own name and from
            // the batch that raised the message.
            Sized(info ? 0xAB : 0xAA, t => { t.I32(number); t.U8(1); t.U8(cls); t.UsVarChar(msg); t.BVarChar("SQLSTUB"); t.BVarChar(""); t.I32(1); });
        }

        public void Done(int token, int status, long rows, int curCmd = 0xC1)
        {
            U8(token); U16(status); U16(curCmd); I64(rows);
        }

        public void ColMetadata(IList<Column> cols)
        {
            U8(0x81); U16(cols.Count);
            foreach (var c in cols)
            {
                // Every column is flagged nullable here whatever its declaration, unlike SQL
                // Server, which reports each column's own nullability.
                I32(0); U16(0x09); // nullable, updateability unknown
                switch (c.Type)
                {
                    case SqlT.Int: U8(0x26); U8(4); break;
                    case SqlT.BigInt: U8(0x26); U8(8); break;
                    case SqlT.SmallInt: U8(0x26); U8(2); break;
                    case SqlT.TinyInt: U8(0x26); U8(1); break;
                    case SqlT.Bit: U8(0x68); U8(1); break;
                    case SqlT.Decimal: U8(0x6A); U8(17); U8(c.Precision); U8(c.Scale); break;
                    case SqlT.Float: U8(0x6D); U8(8); break;
                    // Real goes out as an 8-byte float, so clients read a double, whereas SQL
                    // Server sends real as a 4-byte float.
                    case SqlT.Real: U8(0x6D); U8(8); break;
                    case SqlT.Money: U8(0x6E); U8(8); break;
                    case SqlT.DateTime: U8(0x6F); U8(8); break;
                    case SqlT.Date: U8(0x28); break;
                    case SqlT.Guid: U8(0x24); U8(16); break;
                    case SqlT.NVarChar: U8(0xE7); U16(c.Max ? 0xFFFF : Math.Max(2, Math.Min(c.Length, 4000) * 2)); Raw(Collation); break;
                    case SqlT.VarBinary: U8(0xA5); U16(c.Max ? 0xFFFF : Math.Max(1, Math.Min(c.Length, 8000))); break;
                }
                BVarChar(c.Name ?? "");
            }
        }

        public void Value(Column c, object v)
        {
            if (v == null || v is DBNull)
            {
                if (c.Type == SqlT.Date) { U8(0); return; }
                if (c.Type == SqlT.NVarChar || c.Type == SqlT.VarBinary)
                {
                    if (c.Max) I64(-1); else U16(0xFFFF);
                    return;
                }
                U8(0);
                return;
            }
            switch (c.Type)
            {
                case SqlT.Int: U8(4); I32(Convert.ToInt32(Values.ToNumber(v))); break;
                case SqlT.BigInt: U8(8); I64(Convert.ToInt64(Values.ToNumber(v))); break;
                case SqlT.SmallInt: U8(2); U16(Convert.ToInt16(Values.ToNumber(v))); break;
                case SqlT.TinyInt: U8(1); U8(Convert.ToByte(Values.ToNumber(v))); break;
                case SqlT.Bit: U8(1); U8(Values.ToBool(v) ? 1 : 0); break;
                case SqlT.Float: U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(Values.ToNumber(v)))); break;
                case SqlT.Real: U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(Values.ToNumber(v)))); break;
                case SqlT.Money:
                    {
                        long m = (long)Math.Round(Convert.ToDecimal(Values.ToNumber(v)) * 10000m);
                        U8(8); I32((int)(m >> 32)); I32((int)m);
                        break;
                    }
                case SqlT.Decimal:
                    {
                        // the value as an integer with exactly c.Scale digits after the point
                        decimal d = Math.Round(Convert.ToDecimal(Values.ToNumber(v)), c.Scale, MidpointRounding.AwayFromZero);
                        decimal scaled = Math.Abs(decimal.Truncate(d * Pow10(c.Scale)));
                        var bits = decimal.GetBits(scaled);
                        U8(17); U8(d < 0 ? 0 : 1);
                        I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0);
                        break;
                    }
                case SqlT.DateTime:
                    {
                        DateTime dt = Values.ToDateTime(v);
                        var baseDay = new DateTime(1900, 1, 1);
                        int days = (int)(dt.Date - baseDay).TotalDays;
                        long ticks = (long)Math.Round((dt - dt.Date).TotalMilliseconds * 0.3);
                        if (ticks >= 25920000) { days++; ticks = 0; }
                        U8(8); I32(days); I32((int)ticks);
                        break;
                    }
                case SqlT.Date:
                    {
                        int days = (int)(Values.ToDateTime(v).Date - new DateTime(1, 1, 1)).TotalDays;
                        U8(3); U8(days); U8(days >> 8); U8(days >> 16);
                        break;
                    }
                case SqlT.Guid: U8(16); Raw(Values.ToGuid(v).ToByteArray()); break;
                case SqlT.NVarChar: Var(c, Encoding.Unicode.GetBytes(Values.ToText(v))); break;
                case SqlT.VarBinary: Var(c, v as byte[] ?? Encoding.UTF8.GetBytes(Values.ToText(v))); break;
            }
        }

        void Var(Column c, byte[] b)
        {
            if (!c.Max) { U16(b.Length); Raw(b); return; }
            I64(b.Length);
            if (b.Length > 0) { I32(b.Length); Raw(b); }
            I32(0);
        }

        static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }
    }
}
