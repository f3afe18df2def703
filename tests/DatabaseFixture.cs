using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;
using SmartProcessor;
using SmartTermModel;
using Xunit;

// One test class at a time: the settings in HKLM are machine-wide, and the stand-in servers the
// classes start share app folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartSuite.Tests
{
    /// <summary>
    /// One SQL Server stand-in for all database tests: started on a free 127.0.0.1 port with a
    /// fresh database file, named in HKLM\SOFTWARE\SeltaLia\SQL\ as 005 would write it, and given
    /// the 003 and 006 schemas by the programs' own UpdateDatabase from the shipped XML files.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        public const string Password = "SmartSuite#1";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly int Port;
        public readonly string Conn;
        public readonly List<string> Errors006;
        readonly string dbFile = Path.Combine(Path.GetTempPath(), "smartsuite-" + Guid.NewGuid().ToString("N") + ".db");
        readonly StandIn server;
        readonly Dictionary<string, object> saved = new Dictionary<string, object>();
        const string Key = "SOFTWARE\\SeltaLia\\SQL\\";

        public DatabaseFixture()
        {
            server = new StandIn("SqlServer", "\"" + dbFile + "\"");
            Port = server.Port;

            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key))
            {
                foreach (string n in k.GetValueNames()) saved[n] = k.GetValue(n);
                k.SetValue("Server", "127.0.0.1," + Port);
                k.SetValue("User", "sa");
                // The constants GetConnectionString hands to Decrypt.
                k.SetValue("Password", AEncript.Encrypt(Password, "<passphrase>", "<salt>", "SHA1", 2, "<init-vector>", 256));
                k.SetValue("Database", "smartticket");
                k.SetValue("WindowsAutentication", 0);
            }

            // Occupancy counts go to this machine, not to the network's broadcast address.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\SeltaLia\\SmartServices\\"))
                k.SetValue("LotacaoEndereco", "127.0.0.1");

            // Both append "\smartticket.xml" / "\smartterminal.xml" to the folder: MONO_IOMAP=all.
            Conn = ASmartProcessorObjects.GetConnectionString();
            ASmartProcessorObjects.UpdateDatabase(Path.Combine(Root, "003_SmartProcessor"), Conn, false);
            ABraredexTime.UpdateDatabase(Conn, Path.Combine(Root, "006_SmartTermModel"), out Errors006);
        }

        public SqlConnection Open()
        {
            var c = new SqlConnection(Conn);
            c.Open();
            return c;
        }

        /// <summary>Runs sql with @p0, @p1 … set from values; gives the first column of the first row.</summary>
        public static object Scalar(SqlConnection c, string sql, params object[] values)
        {
            var cmd = new SqlCommand(sql, c);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd.ExecuteScalar();
        }

        /// <summary>Runs an INSERT with @p0, @p1 … set from values; gives the new identity.</summary>
        public static int Insert(SqlConnection c, string sql, params object[] values) => Convert.ToInt32(Scalar(c, sql + ";SELECT CAST(SCOPE_IDENTITY() AS int)", values));

        public void Dispose()
        {
            server.Dispose();
            // The machine's own settings come back.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key))
            {
                foreach (string n in k.GetValueNames()) k.DeleteValue(n);
                foreach (var v in saved) k.SetValue(v.Key, v.Value);
            }
            foreach (string f in new[] { dbFile, dbFile + "-wal", dbFile + "-shm" })
                File.Delete(f);
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }
}
