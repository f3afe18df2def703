/*
 * Runs the sync, report, SMS and update jobs end to end against real local processes and checks
 * their side effects. SyncJobTests starts two StandIn SQL processes on database files in its own
 * temp folder plus a sync web service host bound to the central one, seeds both sides, runs ASync
 * and reads both back. ServicesJobsTests shares DatabaseFixture through the "Database" collection,
 * sets registry values through Setting, installs a service with RunService and polls until a side
 * effect appears: a mail caught by the in-process Smtp listener or a file written for the GSM
 * port. The update test serves a zip from an HttpListener and waits for AUpdate's final progress
 * event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SmartProcessor;
using Xunit;

namespace SmartSuite.Tests
{
    /// <summary>001's sync against its own POS database and stubs/SyncServer on a central one (each a SQL stand-in).</summary>
    public sealed class SyncJobTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder; the GUID keeps concurrent runs apart, and
        /// Dispose deletes it recursively.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smartsync-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Every process started by Database or by the test itself, killed in Dispose.
        /// </summary>
        readonly List<StandIn> procs = new List<StandIn>();

        /// <summary>
        /// Starts a SQL StandIn whose database file lives in dir and returns a connection string to
        /// that process's port.
        /// </summary>
        string Database(string file)
        {
            procs.Add(new StandIn("SqlServer", "\"" + Path.Combine(dir, file) + "\""));
            // procs.Last() is the StandIn added on the line above, so the string targets that
            // process.
            return "Server=127.0.0.1," + procs.Last().Port + ";user id=sa;Password=x;Database=smartticket;MultipleActiveResultSets=True;";
        }

        static object Q(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Scalar(c, sql, v);

        public void Dispose()
        {
            // The processes are killed first because they hold the database files that the next
            // line deletes.
            foreach (StandIn p in procs) p.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SyncSendsUnsyncedRowsAndPullsTheCentralTables()
        {
            // The centre, a SmartTicket database: a country, a voucher (a table without key), this POS
            // (series A) in zone 5, and two shared tickets of today for zone 5: one of series B, one of A.
            string central = Database("central.db"), conn = Database("pos.db");
            // Builds the central schema from the 003_SmartProcessor folder before any rows are
            // inserted.
            ASmartProcessorObjects.UpdateDatabase(Path.Combine(DatabaseFixture.Root, "003_SmartProcessor"), central, false);
            // The sync host reads the central connection string from SYNCSERVER_SQL and runs with
            // dir as its working directory.
            procs.Add(new StandIn("AspNetHost", "\"" + Path.Combine(DatabaseFixture.Root, "stubs/SyncServer") + "\"", new Dictionary<string, string> { ["SYNCSERVER_SQL"] = central }, dir));
            // Must follow the line above: procs.Last() is now the sync host, not a database.
            string url = "http://127.0.0.1:" + procs.Last().Port + "/wssmartticketsync.asmx";
            using (var c = new SqlConnection(central))
            {
                c.Open();
                Q(c, "INSERT INTO Paises(IDPais,Codigo,Descricao) VALUES(1,'PT','Portugal')");
                Q(c, "INSERT INTO TaloesDesconto(Codigo,Ativo) VALUES('TD-1',1)");
                // HostName matches the name passed to Sync_BCK and Sync_POS, which is how the
                // centre identifies this POS and its series A.
                Q(c, "INSERT INTO PontosVenda(IDPontoVenda,HostName,Serie) VALUES(1,'pos-sync-test','A')");
                Q(c, "INSERT INTO ZonasAcessoPontosVenda(IDPontoVenda,IDZonaAcesso) VALUES(1,5)");
                Q(c, "INSERT INTO PerfisAcesso(IDPerfilAcesso) VALUES(3)");
                // Tariff 7 leads to profile 3, profile 3 to zone 5, so the tickets inserted below
                // belong to this POS's zone.
                Q(c, "INSERT INTO PerfisAcessoZonasAcesso(IDPerfilAcesso,IDZonaAcesso) VALUES(3,5)");
                Q(c, "INSERT INTO Tarifas(IDTarifa,IDPerfilAcesso,Tipo) VALUES(7,3,'S')");
                foreach (string serie in new[] { "B", "A" })
                    Q(c, "INSERT INTO Titulos(IDTitulo,Serie,Data,IDTarifa,Sync) VALUES(@p0,@p1,@p2,7,1)", serie + "-1", serie, DateTime.Today);
            }

            // The POS: a client not yet sent, a pending change to it, a country the centre no longer has.
            ASmartProcessorObjects.UpdateLocalDatabase(File.ReadAllText(Path.Combine(DatabaseFixture.Root, "003_SmartProcessor/smartticket.xml")), conn);
            // The POS schema comes from smartticket.xml, not from the central scripts.
            using (var c = new SqlConnection(conn))
            {
                c.Open();
                // Sync=0 marks a row as not yet sent; the assertions expect it to read true
                // afterwards.
                const string cli = "INSERT INTO Clientes(IDCliente,Nome,Sync) VALUES(@p0,@p1,0)";
                Q(c, cli, "SYNC-1", "Ana");
                // The Sync table queues raw SQL for the centre; it must be empty after the sync,
                // and its update must reach the centre after the insert of SYNC-1.
                Q(c, "INSERT INTO Sync(Query) VALUES(@p0)", "UPDATE Clientes SET Nome='Ana Lima' WHERE IDCliente='SYNC-1'");
                // Country 99 exists only locally; after the pull only PT remains, so pulled tables
                // are replaced rather than merged.
                Q(c, "INSERT INTO Paises(IDPais,Codigo,Descricao) VALUES(99,'XX','Antigo')");

                // Sync_BCK both pushes local changes and pulls the central tables.
                ASync.Sync_BCK(url, c, conn, "pos-sync-test");

                Assert.Equal(true, Q(c, "SELECT Sync FROM Clientes WHERE IDCliente=@p0", "SYNC-1"));
                Assert.Equal(0, Convert.ToInt32(Q(c, "SELECT COUNT(*) FROM Sync")));
                Assert.Equal(1, Convert.ToInt32(Q(c, "SELECT COUNT(*) FROM Paises")));
                Assert.Equal("PT Portugal", Q(c, "SELECT Codigo + ' ' + Descricao FROM Paises"));
                // TaloesDesconto has no key, yet its row still arrives.
                Assert.Equal(1, Convert.ToInt32(Q(c, "SELECT COUNT(*) FROM TaloesDesconto WHERE Codigo='TD-1' AND Ativo=1")));
                // The shared ticket of the other series arrives, not this POS's own.
                Assert.Equal("B-1", Q(c, "SELECT IDTitulo FROM Titulos"));
                // Exactly one ticket: A-1 is left out because series A is this POS's own.
                Assert.Equal(1, Convert.ToInt32(Q(c, "SELECT COUNT(*) FROM Titulos")));

                // The POS sync only sends.
                Q(c, cli, "SYNC-2", "Rui");
                // Sync_POS is only checked for sending; no pulled table is asserted after it.
                ASync.Sync_POS(url, c, conn, "pos-sync-test");
                Assert.Equal(true, Q(c, "SELECT Sync FROM Clientes WHERE IDCliente=@p0", "SYNC-2"));
            }
            // The clients arrived, and the pushed change took effect after the first.
            var clientes = new DataTable();
            // Read straight from the centre, after the POS connection is closed.
            new SqlDataAdapter("SELECT IDCliente + ' ' + Nome FROM Clientes ORDER BY IDCliente", central).Fill(clientes);
            // "Ana Lima" rather than "Ana" shows the queued update ran after SYNC-1 was inserted.
            Assert.Equal(new[] { "SYNC-1 Ana Lima", "SYNC-2 Rui" }, clientes.Rows.Cast<DataRow>().Select(r => r[0]));
        }
    }

    /// <summary>002's update, the SMS and the e-mailed report services' jobs.</summary>
    [Collection("Database")]
    public class ServicesJobsTests
    {
        /// <summary>
        /// Shared through the "Database" collection, so tests of that collection run one after
        /// another against the same database.
        /// </summary>
        readonly DatabaseFixture db;
        public ServicesJobsTests(DatabaseFixture db) { this.db = db; }

        static object Q(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Scalar(c, sql, v);
        /// <summary>
        /// Inserts a row and returns its id, which the tests use as a foreign key in later inserts.
        /// </summary>
        static int Id(SqlConnection c, string insert, params object[] v) => DatabaseFixture.Insert(c, insert, v);

        /// <summary>
        /// Runs a service from SmartServices.exe's folder through 005's AServiceInfo, as its tab does, until done() holds
        /// (at most 30 s); then stops and removes it.
        /// </summary>
        static void RunService(string name, Func<bool> done)
        {
            var s = new SmartServices.AServiceInfo();
            // The executable is taken from 005_SmartServices/bin/<Config>/net48, the same build
            // configuration as the tests.
            s.InstallService(Path.Combine(DatabaseFixture.Root, "005_SmartServices/bin", StandIn.Config, "net48", name + ".exe"), name, name);
            try
            {
                s.StartService(name);
                Assert.Equal("Iniciado", s.FindService(name));
                // At most 150 polls of 200 ms, 30 s in all; a timeout is not asserted here, so the
                // caller's assertions catch it.
                for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(200);
                s.StopService(name);
                Assert.Equal("Parado", s.FindService(name));
            }
            finally
            {
                // Reached when an assertion threw while the service was running; stops it so it
                // can be uninstalled.
                if (s.FindService(name) == "Iniciado") s.StopService(name);
                s.UnInstallService(name);
            }
        }

        /// <summary>A minimal SMTP server: each message as its RCPT lines and its data.</summary>
        static void Smtp(TcpListener l, List<string> mails)
        {
            try
            {
                // Loops until l.Stop() makes AcceptTcpClient throw the SocketException caught
                // below.
                while (true)
                {
                    TcpClient cl = l.AcceptTcpClient();
                    // Each connection is served on its own task so the accept loop stays free.
                    Task.Run(() =>
                    {
                        using (cl)
                        {
                            var r = new StreamReader(cl.GetStream());
                            var w = new StreamWriter(cl.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                            string line, mail = "";
                            // Greets with 220, answers every command with "250 ok", and ends on
                            // QUIT or when the client closes.
                            for (w.WriteLine("220 localhost"); (line = r.ReadLine()) != null && !line.StartsWith("QUIT"); w.WriteLine("250 ok"))
                            {
                                // Recipient lines are kept so a test can find a message by its
                                // RCPT TO address.
                                if (line.StartsWith("RCPT")) mail += line + "\n";
                                if (!line.StartsWith("DATA")) continue;
                                // After 354, lines up to a lone "." are the message body, joined
                                // with "\n".
                                for (w.WriteLine("354 go on"); (line = r.ReadLine()) != ".";) mail += line + "\n";
                                // Locked because the test's polling delegate reads the list from
                                // another thread.
                                lock (mails) mails.Add(mail);
                                // Cleared so a second message on the same connection starts empty.
                                mail = "";
                            }
                            w.WriteLine("221 bye");
                        }
                    });
                }
            }
            catch (SocketException) { }
        }

        [Fact]
        public void ReportServiceMailsTheConsignmentReportToEachSupplierThroughTheRegistrySmtpServer()
        {
            // name serves as the .rpt and .docx file name and as the expected PDF attachment name.
            string dir = Path.Combine(Path.GetTempPath(), "smartrel-" + Guid.NewGuid().ToString("N")), name = "4002_Vendas por consignante (JALLEREN)";
            Directory.CreateDirectory(Path.Combine(dir, "backoffice/Reports"));
            Directory.CreateDirectory(Path.Combine(dir, "backoffice/Templates"));
            // The report's two parameters; the assertions expect them filled as "Consignante
            // Teste: 2", the supplier and its two tickets.
            File.WriteAllText(Path.Combine(dir, "backoffice/Reports", name + ".rpt"), "{?Fornecedor}: {?Quantidade}");
            // A minimal .docx: a zip with only word/document.xml holding one paragraph, expected
            // in the mail as "<p>Segue o relatorio.</p>".
            using (var z = ZipFile.Open(Path.Combine(dir, "backoffice/Templates", name + ".docx"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("word/document.xml").Open()))
                w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Segue o relatorio.</w:t></w:r></w:p></w:body></w:document>");
            using (var c = db.Open())
            {
                int f = Id(c, "INSERT INTO Fornecedores(Nome,Email) VALUES(@p0,@p1)", "Consignante Teste", "consignante@example.test");
                // Supplier, ticket type and tariff line are chained so each ticket below traces
                // back to the supplier.
                int tl = Id(c, "INSERT INTO TarifasLinhas(IDTipoTitulo,Valor) VALUES(@p0,5)", Id(c, "INSERT INTO TiposTitulo(IDFornecedor) VALUES(@p0)", f));
                // Date: on 20 March, AddDays(1-20) gives 1 March, AddMonths(-1) gives 1 February,
                // AddDays(14) gives 15 February, inside last month.
                foreach (var t in new[] { "REL-1", "REL-2" }) // last month, the default period
                    Q(c, "INSERT INTO Titulos(IDTitulo,IDTarifaLinha,TipoTitulo,Valor,Data,Eliminado) VALUES(@p0,@p1,'Livro',5,@p2,0)", t, tl, DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1).AddDays(14));
            }

            // Port 0 lets the system choose a free port, read back from LocalEndpoint for
            // EmailPorta.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var mails = new List<string>();
            Task.Run(() => Smtp(l, mails));
            // 005's Reports tab: this month's day, the default period (last month), the reports' folder.
            var settings = new[] { new Setting("EmailServidor", "127.0.0.1"), new Setting("EmailPorta", ((IPEndPoint)l.LocalEndpoint).Port), new Setting("EmailSSL", false),
                new Setting("EmailUtilizador", ""), new Setting("EmailRemetente", "smartticket@example.test"), new Setting("EnviarVendasConsignadas", true),
                new Setting("PeriodoVendasConsignadas", 0), new Setting("DiaVendasConsignadas", DateTime.Today.Day), new Setting("RelatoriosPathTicket", dir) };
            // Each Setting writes the registry in its constructor, so the values are in place
            // before the service starts; DiaVendasConsignadas set to today makes the report due
            // now.
            try
            {
                // Done once a captured message mentions the supplier's address.
                RunService("AutoSmartReport", () => { lock (mails) return mails.Any(x => x.Contains("consignante@example.test")); });
            }
            finally
            {
                // Stopping the listener ends the Smtp accept loop.
                l.Stop();
                foreach (Setting s in settings) s.Dispose();
                Directory.Delete(dir, true);
            }
            // The template as body, the report as a PDF with the supplier's sales.
            string m = Assert.Single(mails, x => x.Contains("RCPT TO:<consignante@example.test>"));
            // The attachment is named after the report with a .pdf extension.
            Assert.Contains("filename=\"" + name + ".pdf\"", m);
            // Decodes every base64 MIME part (optionally after one content-disposition line) as
            // UTF-8 and joins them, so the body and the PDF are searched together.
            string text = string.Concat(Regex.Matches(m, "base64\n(?:content-disposition.*\n)?\n([A-Za-z0-9+/=\n]+)").Cast<Match>().Select(x => Encoding.UTF8.GetString(Convert.FromBase64String(x.Groups[1].Value))));
            Assert.Contains("<p>Segue o relatorio.</p>", text);
            // The parentheses are PDF literal string delimiters around the filled report text.
            Assert.Contains("(Consignante Teste: 2)", text);
        }

        [Fact]
        public void SmsServiceSendsTheReminderToEachActiveClientWithPaymentsDueAtTheConfiguredHour()
        {
            using (var c = db.Open())
            {
                // Tariff line of 20, the base for every payment below.
                int ent = Id(c, "INSERT INTO Entidades(Nome) VALUES('Ginasio SMS')"), linha = Id(c, "INSERT INTO TarifasLinhas(Valor) VALUES(20)");
                const string cli = "INSERT INTO Clientes(IDCliente,IDEntidade,Estado,Telemovel) VALUES(@p0,@p1,@p2,@p3)";
                // SMS-1 has Estado 1 and SMS-2 Estado 0; only SMS-1 receives a message.
                Q(c, cli, "SMS-1", ent, 1, "910000001");
                Q(c, cli, "SMS-2", ent, 0, "910000002");
                const string pag = "INSERT INTO ClientesTarifasPagamentos(IDCliente,IDTarifaLinha,Pendente,DataInicio,Desconto) VALUES(@p0,@p1,@p2,@p3,@p4)";
                // 20 with a 50% discount gives 10; with today's 20 the due total is 30, while the
                // paid, future and inactive-client rows add nothing.
                Q(c, pag, "SMS-1", linha, true, DateTime.Today.AddMonths(-1), 50m); // 10
                Q(c, pag, "SMS-1", linha, true, DateTime.Today, 0m);  // 20
                Q(c, pag, "SMS-1", linha, false, DateTime.Today, 0m);  // paid
                Q(c, pag, "SMS-1", linha, true, DateTime.Today.AddDays(1), 0m);  // not yet due
                Q(c, pag, "SMS-2", linha, true, DateTime.Today, 0m);  // inactive client
            }

            // 005's SMS tab: today's weekday, the reminder on today's day of the month, an hour a few seconds from now.
            string port = "sms-" + Guid.NewGuid().ToString("N"), sent = Path.Combine(Path.GetTempPath(), "GsmComm", port + ".txt");
            // The weekday key is the Portuguese day name indexed by DayOfWeek, Sunday being 0,
            // plus "SMS", so today is enabled; Hora1SMS is six seconds ahead so it falls while the
            // service is polled; the unique PortaGSM names the file the code waits for.
            var settings = new[] { new Setting(new[] { "Domingo", "Segunda", "Terça", "Quarta", "Quinta", "Sexta", "Sábado" }[(int)DateTime.Today.DayOfWeek] + "SMS", true),
                new Setting("CliPagamentosPendentesSMS", true), new Setting("CliPagamentosPendentesSMSDia", DateTime.Today.Day), new Setting("CliPagamentosPendentesSMSMensagem", "Em atraso: {0:0.00}"),
                new Setting("Hora1SMS", DateTime.Now.AddSeconds(6)), new Setting("PortaGSM", port) };
            try
            {
                // Done once the file for this port exists under the temp GsmComm folder.
                RunService("AutoSmartSms", () => File.Exists(sent));
            }
            finally
            {
                foreach (Setting s in settings) s.Dispose();
            }
            // Drops each line's text up to its first tab, leaving number, "1/1" and message.
            string[] sms = File.ReadAllLines(sent).Select(x => x.Substring(x.IndexOf('\t') + 1)).ToArray();
            File.Delete(sent);
            // Formatted with the same pattern as the setting, so the decimal separator follows the
            // current culture on both sides.
            Assert.Equal(new[] { "910000001\t1/1\t" + string.Format("Em atraso: {0:0.00}", 30m) }, sms);
        }

        [Fact]
        public void UpdateDownloadsThePackageAndInstallsItKeepingLocalReports()
        {
            // Creates target/Reports and returns target itself through Parent.
            string target = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smartupd-" + Guid.NewGuid().ToString("N"), "Reports")).Parent.FullName;
            // A local report that the package also carries; it must survive the update.
            File.WriteAllText(Path.Combine(target, "Reports/Titulo.rpt"), "local");
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed and writes its
            // directory.
            using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var e in new[] { "SmartTicket/SmartServices.exe.config", "SmartTicket/Reports/Titulo.rpt" })
                    using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write("v2 " + e);
            // Same loopback port lookup as the Smtp listener, but via StandIn.FreePort.
            int port = StandIn.FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Serves exactly one request with the zip, whatever path is asked.
            Task.Run(() =>
            {
                HttpListenerContext ctx = http.GetContext();
                ctx.Response.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length);
                ctx.Response.Close();
            });
            var done = new ManualResetEventSlim();
            // -1 in nProgressBar marks completion; the event stays set, so the wait succeeds
            // whether it fires before or after Update returns.
            AUpdate.ProcessarProgressBarEventHandler h = (s, e) => { if (e.nProgressBar == -1) done.Set(); };
            // ProgressBar is static, so the handler is removed in finally to keep it out of other
            // tests.
            AUpdate.ProgressBar += h;
            try
            {
                AUpdate.Update(target, "http://127.0.0.1:" + port + "/SmartTicket.zip");
                Assert.True(done.Wait(30000));
                // The SmartTicket/ prefix is stripped: the entry lands at the target's root.
                Assert.Equal("v2 SmartTicket/SmartServices.exe.config", File.ReadAllText(Path.Combine(target, "SmartServices.exe.config")));
                // The package's version of Titulo.rpt did not overwrite the local one.
                Assert.Equal("local", File.ReadAllText(Path.Combine(target, "Reports/Titulo.rpt")));
                // The extracted package folder is removed from the download path.
                Assert.False(Directory.Exists(Path.Combine(AUpdate.strDownloadToPath, "SmartTicket")));
            }
            finally
            {
                AUpdate.ProgressBar -= h;
                http.Close();
                Directory.Delete(target, true);
            }
        }
    }
}
