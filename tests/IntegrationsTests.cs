using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SmartTermModel;
using Xunit;

namespace SmartSuite.Tests
{
    /// <summary>006's integrations per Terminais.Integracao, against stubs/SmartTimeServer, stubs/HostPms and a 360City listener.</summary>
    [Collection("Database")]
    public sealed class IntegrationsTests : IDisposable
    {
        /// <summary>
        /// Tests in the "Database" collection share this fixture and do not run in parallel with
        /// each other, so rows seeded here can be counted afterwards without other tests
        /// interfering.
        /// </summary>
        readonly DatabaseFixture db;
        readonly List<StandIn> procs = new List<StandIn>();
        /// <summary>
        /// GetTempFileName creates the file at once, so it exists even in a test that never calls
        /// Start, and Dispose can delete it in every case.
        /// </summary>
        readonly string data = Path.GetTempFileName();
        public IntegrationsTests(DatabaseFixture db) { this.db = db; }

        public void Dispose()
        {
            foreach (StandIn p in procs) p.Dispose();
            File.Delete(data);
        }

        /// <summary>Runs stubs/&lt;exe&gt; on a free port with its data file named by the variable; gives the port.</summary>
        int Start(string exe, string variable, string facts, string app = "")
        {
            File.WriteAllText(data, facts);
            procs.Add(new StandIn(exe, app, new Dictionary<string, string> { [variable] = data }));
            // The port of the process just added, which the caller builds into the service URL.
            return procs.Last().Port;
        }

        /// <summary>
        /// Runs a scalar query and converts the result to int; inserts that end in SELECT
        /// CAST(SCOPE_IDENTITY() AS int) return the new row's id this way.
        /// </summary>
        static int N(SqlConnection c, string sql, params object[] v) => Convert.ToInt32(DatabaseFixture.Scalar(c, sql, v));

        ATerminal Terminal(SqlConnection c, string serial, string integracao, string parametros)
        {
            // An empty string means the insert succeeded. The name is "T" plus the serial, so
            // serial "INT-LPR" gives the terminal name "TINT-LPR" that appears in the LPR
            // messages.
            Assert.Equal("", ABraredexTime.InsertTerminal(db.Conn, "T" + serial, "S-BioPrime", "", serial, "INT", "Ethernet", "", 3, "", "", ""));
            // The serial is pasted into the WHERE clause, and Single fails unless exactly one
            // terminal has it.
            ATerminal t = ABraredexTime.GetTerminais(c, "WHERE NumeroSerie='" + serial + "'").Single();
            // These settings are put only on the object handed to the processing calls, so a test
            // can switch integration mode between readings without touching the table.
            t.Marcacoes = 1; t.TipoMarcacao = 1; t.Integracao = integracao; t.IntegracaoParametros = parametros;
            return t;
        }

        [Fact]
        public void TimeServerDecidesScheduleAbsenceAndLateness()
        {
            using (var c = db.Open())
            {
                int[] f = new[] { 1, 2, 1, 1 }.Select((linha, i) => N(c, "INSERT INTO Funcionarios(Nome,Numero,Cartao,Activo,IDPlanoHorarios,PlanosHorariosLinha) VALUES(@p0,@p0,@p0,1,76,@p1); SELECT CAST(SCOPE_IDENTITY() AS int)", "76000" + i, linha)).ToArray();
                string url = "url=http://127.0.0.1:" + Start("AspNetHost", "SMARTTIMESERVER_DATA",
                    $"Plano 76 1 1-7 00:00-23:59\nAusencia {f[2]} {DateTime.Today:yyyy-MM-dd} {DateTime.Today:yyyy-MM-dd}\nEntrada 1 {f[3]} 00:00\n",
                    "\"" + Path.Combine(DatabaseFixture.Root, "stubs/SmartTimeServer") + "\"") + "/wssmarttimeserver.asmx";
                ATerminal t = Terminal(c, "INT-STS", "Acessos por horário", url);
                // Makes the terminal check the access profile, which is what sends the schedule
                // and absence questions to the service.
                t.ValidarPerfilAcesso = true;
                // Links every seeded employee to the terminal, so a refusal below comes from the
                // integration and not from a missing link.
                foreach (int id in f) ABraredexTime.UpdateFuncionariosTerminais(db.Conn, t.IDTerminal.Value, id, true);
                // Every reading is timed now, so the outcome depends on the facts above, which all
                // use today and whole-day times.
                Func<string, AResultadoAcesso> read = card => ABraredexTime.OnProcessarCartaoAcessos(db.Conn, card, DateTime.Now, t, -1, -1);

                AResultadoAcesso r = read("760000");
                Assert.Equal(Comandos.AcessoPermitido, r.listTerminais.Single().cmd);
                r = read("760001");
                Assert.Equal((Comandos.AcessoNegado, true), (r.listTerminais.Single().cmd, r.listMensagens.Last().StartsWith("Acesso fora do horário")));
                // In this mode the third employee's absence today makes the reading invalid.
                t.Integracao = "Acessos sem ausências";
                Assert.StartsWith("Acesso inválido com ausência", read("760002").listMensagens.Last());
                // Lateness mode with TipoMarcacao 0 and the terminal named as its own integration
                // terminal; the fourth employee's expected entry was 00:00, so a reading now is
                // late but still allowed.
                t.Integracao = "Atrasos"; t.TipoMarcacao = 0; t.IntegracaoTerminal = t.IDTerminal.Value;
                r = read("760003");
                Assert.Equal(Comandos.AcessoPermitido, r.listTerminais.Single().cmd);
                Assert.StartsWith("Atraso no ponto", r.listMensagens.Last());
            }
        }

        [Fact]
        public void LprAdmitsAPlateWithAHotelReservationAndRefusesAnUnknownOne()
        {
            // Two reservations run from today to two days ahead with plates 77-HP-01 and 77-HP-02;
            // the test reads those plates without hyphens as 77HP01 and 77HP02.
            int port = Start("HostPms", "HOSTPMS_DATA", $"Ligacao HOTEL-INT K-INT\nReserva R77 10 {DateTime.Today:yyyy-MM-dd} {DateTime.Today.AddDays(2):yyyy-MM-dd} 1 77-HP-01\nReserva R78 10 {DateTime.Today:yyyy-MM-dd} {DateTime.Today.AddDays(2):yyyy-MM-dd} 1 77-HP-02\n");
            using (var c = db.Open())
            {
                ATerminal t = Terminal(c, "INT-LPR", "Host", $"url=http://127.0.0.1:{port}/ApiService.svc;connectionName=HOTEL-INT;apiKey=K-INT");
                // EnderecoAlternativo holds the terminal's own id as text.
                t.EnderecoAlternativo = t.IDTerminal.ToString();
                Func<string, AResultadoAcesso> lpr = plate => ABraredexTime.ProcessarLPR(db.Conn, plate, t);
                AResultadoAcesso r = lpr("77HP01");
                Assert.Equal("Host: Acesso permitido ao Veiculo :77HP01", r.listMensagens.Last());
                Assert.Equal(Comandos.AcessoPermitido, r.listTerminais.Single().cmd);
                // An admitted plate leaves one entry row of type 'EN' in the vehicle marks for
                // this terminal.
                Assert.Equal(1, N(c, "SELECT COUNT(*) FROM TerminaisMarcacoesVeiculos WHERE IDTerminal=@p0 AND Cartao='77HP01' AND Tipo='EN'", t.IDTerminal));
                Assert.Equal("Host: Acesso permitido ao Veiculo :77HP02", lpr("77HP02").listMensagens.Last());
                r = lpr("77HP99");
                // A plate with no reservation and no registered vehicle gets no terminal command
                // at all, only the not-registered message.
                Assert.Equal((0, "Veiculo com matricula 77HP99 não registado na base de dados"), (r.listTerminais.Count, r.listMensagens.Last()));
                // A vehicle registered locally, independent of the hotel service.
                N(c, "INSERT INTO LPRVeiculos(Descricao,Matricula,Ativo) VALUES('Carrinha','77-HQ-02',1)");
                t.CaracteresValidos = 5;
                // The reading 77HX02 differs from the registered 77HQ02 in one of six characters;
                // with CaracteresValidos at 5 the entry is granted under the registered plate and
                // the message names the terminal "TINT-LPR".
                Assert.Contains("Entrada permitida ao Veiculo 77HQ02 no terminal TINT-LPR!", lpr("77HX02").listMensagens);
            }
        }

        [Fact]
        public void A360CityOpensForATagItsServerAccepts()
        {
            var l = new HttpListener();
            // The listener prefix must end in '/', and the same string is given to the terminal as
            // its url parameter.
            string url = "http://127.0.0.1:" + StandIn.FreePort() + "/360/";
            l.Prefixes.Add(url);
            l.Start();
            // The background loop answers every request; success is true only when strID is the
            // terminal serial INT-360 and Tag is BE0001, otherwise success is false with a
            // message.
            Task.Run(() =>
            {
                while (l.IsListening)
                {
                    // Once l.Close runs in the finally block, GetContext throws and the background
                    // loop ends.
                    HttpListenerContext x = l.GetContext();
                    bool ok = x.Request.QueryString["strID"] == "INT-360" && x.Request.QueryString["Tag"] == "BE0001";
                    byte[] b = System.Text.Encoding.UTF8.GetBytes("{\"success\":" + (ok ? "true" : "false,\"message\":\"tag desconhecida\"") + "}");
                    x.Response.OutputStream.Write(b, 0, b.Length);
                    x.Response.Close();
                }
            });
            try
            {
                using (var c = db.Open())
                {
                    ATerminal t = Terminal(c, "INT-360", "360City", "url=" + url);
                    // The full card value 0xBE0001 is what reaches the service as Tag "BE0001" and
                    // what is stored as the access card.
                    AResultadoAcesso r = ABraredexTime.OnProcessarCartaoAcessos(db.Conn, "790001", DateTime.Now, t, -1, -1, lCartaoTodo: 0xBE0001);
                    Assert.Equal(Comandos.AcessoPermitido, r.listTerminais.Single().cmd);
                    Assert.Equal(1, N(c, "SELECT COUNT(*) FROM TerminaisMarcacoesAcesso WHERE IDTerminal=@p0 AND Cartao='BE0001'", t.IDTerminal));
                    // The service refuses tag BE0002, which yields the not-registered command
                    // rather than a plain denial.
                    r = ABraredexTime.OnProcessarCartaoAcessos(db.Conn, "790002", DateTime.Now, t, -1, -1, lCartaoTodo: 0xBE0002);
                    Assert.Equal(Comandos.AcessoCartaoNaoRegistado, r.listTerminais.Single().cmd);
                }
            }
            finally { l.Close(); }
        }
    }
}
