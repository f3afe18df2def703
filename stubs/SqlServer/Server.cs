// Stand-in for Microsoft SQL Server: one client connection. Answers PRELOGIN/LOGIN7, runs SQL batches,
// sp_executesql RPCs, transaction requests and bulk loads on SQLite, and writes the results back as
// TDS tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    partial class Server : IDisposable
    {
        readonly TdsConnection _tds;
        readonly SqliteConnection _db;
        string _database = "master";
        long _tranId;
        bool _inTran;
        BulkTarget _bulk;

        public Server(Stream s, string dbFile)
        {
            _tds = new TdsConnection(s) { OnMessage = OnMessage };
            _db = new SqliteConnection("Data Source=" + dbFile);
            _db.Open();
            Exec("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=15000;");
            Functions.Register(_db);
        }

        public void Run() { _tds.Run(); }
        public void Dispose() { _db.Dispose(); }

        void Exec(string sql)
        {
            using (var c = _db.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); }
        }

        void OnMessage(TdsSession sess, byte type, byte status, byte[] msg)
        {
            var w = new TokenWriter();
            switch (type)
            {
                case 0x12: _tds.Send(sess, PreLogin()); return;
                case 0x10: Login(msg, w); break;
                case 0x01: Batch(Encoding.Unicode.GetString(msg, SkipHeaders(msg), msg.Length - SkipHeaders(msg)), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), w, false); break;
                case 0x03: Rpc(msg, w); break;
                case 0x0E: TransactionRequest(msg, w); break;
                case 0x07: BulkLoad(msg, w); break;
                case 0x06: w.Done(0xFD, 0x20, 0); break;
                default: w.Error(50000, 16, "Unsupported TDS message type " + type); w.Done(0xFD, 2, 0); break;
            }
            _tds.Send(sess, w.ToArray());
        }

        static int SkipHeaders(byte[] msg) { return BitConverter.ToInt32(msg, 0); }

        byte[] PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (on), terminator
            var opts = new List<Tuple<byte, byte[]>> {
                Tuple.Create((byte)0, new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }),
                Tuple.Create((byte)1, new byte[] { 2 }),
                Tuple.Create((byte)2, new byte[] { 0 }),
                Tuple.Create((byte)3, new byte[0]),
                Tuple.Create((byte)4, new byte[] { 1 }) };
            var head = new MemoryStream();
            var data = new MemoryStream();
            int off = opts.Count * 5 + 1;
            foreach (var o in opts)
            {
                head.WriteByte(o.Item1);
                head.WriteByte((byte)((off + data.Length) >> 8)); head.WriteByte((byte)(off + data.Length));
                head.WriteByte(0); head.WriteByte((byte)o.Item2.Length);
                data.Write(o.Item2, 0, o.Item2.Length);
            }
            head.WriteByte(0xFF);
            data.WriteTo(head);
            return head.ToArray();
        }

        /// <summary>
        /// This stub accepts any login: it never reads or checks the user name or password, and it
        /// takes the requested database name as given without checking that it exists, whereas SQL
        /// Server rejects wrong credentials or an unknown database.
        /// </summary>
        void Login(byte[] m, TokenWriter w)
        {
            int packetSize = BitConverter.ToInt32(m, 8);
            int dbOff = BitConverter.ToUInt16(m, 68), dbLen = BitConverter.ToUInt16(m, 70);
            if (dbLen > 0) _database = Encoding.Unicode.GetString(m, dbOff, dbLen * 2);
            if (packetSize >= 512 && packetSize <= 32767) _tds.PacketSize = packetSize;
            w.EnvChange(1, _database, "master");
            w.EnvChangeBytes(7, TokenWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.Sized(0xAD, t =>
            {
                t.U8(1); t.Raw(new byte[] { 0x74, 0, 0, 4 });
                t.BVarChar("Microsoft SQL Server"); t.Raw(new byte[] { 12, 0, 0x07, 0xD0 });
            });
            w.EnvChange(4, _tds.PacketSize.ToString(), "4096");
            w.Done(0xFD, 0, 0, 0);
        }

        // ---------- transactions ----------

        void TransactionRequest(byte[] m, TokenWriter w)
        {
            int p = SkipHeaders(m);
            int req = BitConverter.ToUInt16(m, p);
            try
            {
                // Only begin, commit and rollback requests act here; any other transaction
                // request, such as a savepoint, just gets DONE, whereas SQL Server carries it out.
                if (req == 5)
                {
                    if (!_inTran) Exec("BEGIN IMMEDIATE");
                    _inTran = true;
                    w.EnvChangeBytes(8, BitConverter.GetBytes(++_tranId), new byte[0]);
                }
                else if (req == 7 || req == 8)
                {
                    if (_inTran) Exec(req == 7 ? "COMMIT" : "ROLLBACK");
                    _inTran = false;
                    w.EnvChangeBytes(req == 7 ? 9 : 10, new byte[0], BitConverter.GetBytes(_tranId));
                }
                w.Done(0xFD, 0, 0, 0);
            }
            catch (SqliteException ex)
            {
                w.Error(3902, 16, ex.Message);
                w.Done(0xFD, 2, 0, 0);
            }
        }

        // ---------- RPC (sp_executesql) ----------

        void Rpc(byte[] m, TokenWriter w)
        {
            var r = new Reader(m) { Pos = SkipHeaders(m) };
            int nameLen = r.U16();
            string proc = nameLen == 0xFFFF ? "#" + r.U16() : r.Str(nameLen);
            r.U16(); // option flags
            var pars = new List<KeyValuePair<string, object>>();
            while (r.Pos < m.Length && m[r.Pos] != 0xFF && m[r.Pos] != 0x80)
            {
                string name = r.Str(r.U8());
                r.U8(); // status
                var ti = r.TypeInfo();
                pars.Add(new KeyValuePair<string, object>(name, r.Value(ti)));
            }
            var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string sql;
            if (proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                sql = Values.ToText(pars[0].Value);
                foreach (var p in pars.Skip(2))
                {
                    // As SQL Server: a parameter declared twice (one added twice to a command) fails with error 134.
                    if (vars.ContainsKey(p.Key))
                    {
                        w.Error(134, 15, "The variable name '" + p.Key + "' has already been declared. Variable names must be unique within a query batch or stored procedure.");
                        w.Done(0xFF, 0x03, 0); w.U8(0x79); w.I32(0); w.Done(0xFE, 2, 0, 0xE0);
                        return;
                    }
                    vars[p.Key] = p.Value;
                }
            }
            else
            {
                // Any procedure other than sp_executesql is not looked up. It is rewritten into an
                // EXEC text batch that names its parameters, and that batch then runs on SQLite
                // like any other batch.
                sql = "EXEC " + proc + " " + string.Join(", ", pars.Select(p => p.Key));
                foreach (var p in pars) vars[p.Key] = p.Value;
            }
            Batch(sql, vars, w, true);
        }

        class BulkTarget { public string Table; public List<string> Columns; }

        void BulkLoad(byte[] m, TokenWriter w)
        {
            var r = new Reader(m);
            var cols = new List<Reader.TypeInfoT>();
            long rows = 0;
            try
            {
                using (var cmd = _db.CreateCommand())
                {
                    while (r.Pos < m.Length)
                    {
                        int tok = r.U8();
                        if (tok == 0x81)
                        {
                            int n = r.U16();
                            for (int i = 0; i < n; i++)
                            {
                                r.U32(); r.U16();
                                var ti = r.TypeInfo();
                                if (ti.Type == 0x22 || ti.Type == 0x23 || ti.Type == 0x63) { int parts = r.U8(); for (int k = 0; k < parts; k++) r.Str(r.U16()); }
                                ti.Name = r.Str(r.U8());
                                cols.Add(ti);
                            }
                            cmd.CommandText = "INSERT INTO \"" + _bulk.Table + "\" (" + string.Join(",", cols.Select(c => "\"" + c.Name + "\"")) + ") VALUES (" + string.Join(",", cols.Select((c, i) => "@p" + i)) + ")";
                        }
                        else if (tok == 0xD1)
                        {
                            cmd.Parameters.Clear();
                            for (int i = 0; i < cols.Count; i++)
                            {
                                if (cols[i].Type == 0x22 || cols[i].Type == 0x23 || cols[i].Type == 0x63)
                                {
                                    int tp = r.U8();
                                    if (tp == 0) { cmd.Parameters.AddWithValue("@p" + i, DBNull.Value); continue; }
                                    r.Pos += tp + 8;
                                }
                                cmd.Parameters.AddWithValue("@p" + i, Values.ToSqlite(r.Value(cols[i])));
                            }
                            cmd.ExecuteNonQuery();
                            rows++;
                        }
                        else break; // DONE
                    }
                }
                w.Done(0xFD, 0x10, rows);
            }
            catch (Exception ex)
            {
                w.Error(4815, 16, ex.Message);
                w.Done(0xFD, 2, 0);
            }
            _bulk = null;
        }
    }
}
