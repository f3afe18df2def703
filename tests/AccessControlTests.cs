/*
 * xUnit tests that drive the terminal and ticket access-control logic of ABraredexTime and
 * AWSSmartTicketServer against the database of the shared DatabaseFixture. Each test opens its own
 * connection with db.Open() to seed rows and count results, while the methods under test get
 * db.Conn or that connection. The database is shared by every test in the collection, so each test
 * uses its own serials, cards, addresses and codes (ACT-…, 7x0001) and checks only rows with those
 * values. Checks use return values, messages and commands, and row counts in the tables the calls
 * write to.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SmartProcessor;
using SmartTermModel;
using Xunit;

namespace SmartSuite.Tests
{
    /// <summary>
    /// xUnit does not run test classes of the same collection in parallel, so these tests never
    /// write to the shared database at the same time as another class in "Database".
    /// </summary>
    [Collection("Database")]
    public class AccessControlTests
    {
        /// <summary>
        /// The fixture is injected by xUnit; db.Conn goes to the methods under test and db.Open()
        /// gives the connection for seeding and checks.
        /// </summary>
        readonly DatabaseFixture db;
        public AccessControlTests(DatabaseFixture db) { this.db = db; }

        /// <summary>
        /// Runs the SQL through the fixture's Scalar and converts the result to int; used for
        /// COUNT(*) checks and also, ignoring the result, for plain INSERT and UPDATE statements.
        /// </summary>
        static int N(SqlConnection c, string sql, params object[] v) => Convert.ToInt32(DatabaseFixture.Scalar(c, sql, v));
        /// <summary>
        /// Its result is used as the key of the new row, e.g. a tariff id later put into
        /// TarifasLinhas.
        /// </summary>
        static int Id(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Insert(c, sql, v);
        /// <summary>
        /// H0 is the date part of every time-of-day value, so 08:00 is H0.AddHours(8); Today is
        /// taken once for the whole class.
        /// </summary>
        static readonly DateTime H0 = new DateTime(1900, 1, 1), Today = DateTime.Today;

        /// <summary>
        /// Registers the terminal as "T"+serial, expects "" (no error) and reads it back by serial;
        /// Marcacoes is set on the returned object only, not saved, and callers pass 1 for the
        /// entry terminal and 2 for the exit one.
        /// </summary>
        ATerminal Terminal(SqlConnection c, string serial, int marcacoes = 0)
        {
            Assert.Equal("", ABraredexTime.InsertTerminal(db.Conn, "T" + serial, "S-BioPrime", "", serial, "ACT", "Ethernet", "", 3, "", "", ""));
            ATerminal t = ABraredexTime.GetTerminais(c, "WHERE NumeroSerie='" + serial + "'").Single();
            t.Marcacoes = marcacoes;
            return t;
        }

        int Employee(SqlConnection c, string card, bool active = true, int profile = 0) =>
            Id(c, "INSERT INTO Funcionarios(Nome,Numero,Cartao,Activo,PerfilAcesso) VALUES(@p0,@p0,@p0,@p1,@p2)", card, active, profile);

        // A 003 turnstile at that address whose every read is an entry.
        void EntryTerminal(string endereco)
        {
            // Unlike Terminal, the reading type and Marcacoes are stored through UpdateTerminal,
            // because Processar looks the terminal up by its address.
            AWSSmartTicketServer.InsertTerminal(db.Conn, "Torniquete", "URANO Q3 ETHERNET", "", "", "ACT", "Ethernet", endereco, 3);
            ATerminal t = AWSSmartTicketServer.GetTerminais(db.Conn, "WHERE Endereco='" + endereco + "'").Single();
            t.TipoMarcacao = 3; t.Marcacoes = 1;
            Assert.Equal("", AWSSmartTicketServer.UpdateTerminal(db.Conn, t));
        }

        /// <summary>
        /// Four tickets of one type valid 3 days with one entry each; the zone takes two.
        /// </summary>
        [Fact]
        public void ProcessarAdmitsAValidTicketOnceAndRefusesUnknownAndExpiredOnes()
        {
            using (var c = db.Open())
            {
                EntryTerminal("127.0.0.9");
                // ValidadeDias 3 makes ACT-2, sold ten days ago, out of validity while the others,
                // sold today, are valid.
                int tipo = Id(c, "INSERT INTO TiposTitulo(Descricao,NumeroEntradas,ValidadeDias) VALUES('ACT',1,3)");
                int tarifa = Id(c, "INSERT INTO Tarifas(Ativa,Tipo,ValidadeDataInicio,ValidadeDataFim,ValidadeHoraInicio,ValidadeHoraFim) VALUES(1,'S',@p0,@p1,@p2,@p2)", Today.AddDays(-30), Today.AddDays(30), H0);
                int linha = Id(c, "INSERT INTO TarifasLinhas(IDTarifa,IDTipoTitulo) VALUES(@p0,@p1)", tarifa, tipo);
                N(c, "UPDATE Terminais SET IDZonaAcesso=@p0 WHERE Endereco='127.0.0.9'", Id(c, "INSERT INTO ZonasAcesso(Descricao,ControlarLotacao,Lotacao) VALUES('Sala',1,2)"));
                foreach (var (id, sold) in new[] { ("ACT-1", Today), ("ACT-2", Today.AddDays(-10)), ("ACT-3", Today), ("ACT-4", Today) })
                    N(c, "INSERT INTO Titulos(IDTitulo,IDEntidade,Saldo,Eliminado,Data,Hora,IDTarifaLinha,Code) VALUES(@p0,1,1,0,@p1,@p2,@p3,@p0)", id, sold, H0.AddHours(9), linha);

                // The code is given in lowercase and still finds ACT-1.
                AResultado r = AWSSmartTicketServer.Processar(db.Conn, "127.0.0.9", "", "act-1", 0, 0);
                Assert.True(r.bAbrirPorta, r.strMensagem);
                Assert.Equal("Bilhete Válido Entrada Disp1", r.strMensagem);
                Assert.Equal(1, N(c, "SELECT COUNT(*) FROM MarcacoesAcesso WHERE IDTitulo='ACT-1' AND Tipo='EN'"));
                // The zone holds two: the second entry fills it and the third is refused.
                Assert.True(AWSSmartTicketServer.Processar(db.Conn, "127.0.0.9", "", "act-3", 0, 0).bAbrirPorta);
                Assert.Equal("Atingiu a lotação máxima de entradas na zona de acesso", AWSSmartTicketServer.Processar(db.Conn, "127.0.0.9", "", "act-4", 0, 0).strMensagem);
                // ACT-1 is refused now for its single entry already used; each refusal must leave
                // exactly one MarcacoesIrregulares row for its code.
                foreach (var (code, msg) in new[] { ("ACT-1", "Bilhete Inválido 1 Entradas"), ("ACT-404", "Bilhete Inválido Não existe"), ("ACT-2", "Bilhete Inválido Fora de validade") })
                {
                    r = AWSSmartTicketServer.Processar(db.Conn, "127.0.0.9", "", code, 0, 0);
                    Assert.Equal((false, msg), (r.bAbrirPorta, r.strMensagem));
                    Assert.Equal(1, N(c, "SELECT COUNT(*) FROM MarcacoesIrregulares WHERE Codigo=@p0", code));
                }
            }
        }

        /// <summary>
        /// ACT-H1 may enter at any time of day, ACT-H2 only within a one-hour window that never
        /// holds the current hour.
        /// </summary>
        [Fact]
        public void ProcessarLetsAPersonInOnlyWithinTheirTimetable()
        {
            using (var c = db.Open())
            {
                EntryTerminal("127.0.0.10");
                // Before noon the window is 13:00–14:00, otherwise 01:00–02:00; e.g. at 10:15 it
                // is 13:00–14:00, at 12:40 it is 01:00–02:00.
                int inicio = DateTime.Now.Hour < 12 ? 13 : 1; // an hour away from now
                // The whole-day window ends at 23:59:59, one second before the next midnight.
                foreach (var (card, from, to) in new[] { ("ACT-H1", H0, H0.AddDays(1).AddSeconds(-1)), ("ACT-H2", H0.AddHours(inicio), H0.AddHours(inicio + 1)) })
                {
                    int horario = Id(c, "INSERT INTO Horarios(Descricao) VALUES(@p0)", card);
                    // All seven weekdays are set so the result does not depend on the day the test
                    // runs.
                    N(c, "INSERT INTO HorariosLinhas(IDHorario,HoraInicio,HoraFim,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday) VALUES(@p0,@p1,@p2,1,1,1,1,1,1,1)", horario, from, to);
                    N(c, "INSERT INTO Autorizados(Nome,Numero,Cartao,IDEntidade,IDHorario) VALUES(@p0,@p0,@p0,1,@p1)", card, horario);
                }
                AResultado r = AWSSmartTicketServer.Processar(db.Conn, "127.0.0.10", "", "ACT-H1", 0, 0);
                Assert.Equal((true, "Cartão Válido Entrada"), (r.bAbrirPorta, r.strMensagem));
                r = AWSSmartTicketServer.Processar(db.Conn, "127.0.0.10", "", "ACT-H2", 0, 0);
                Assert.Equal((false, "Cartão fora do horário"), (r.bAbrirPorta, r.strMensagem));
            }
        }

        /// <summary>
        /// A second terminal with the same serial must be refused with a message, and the first
        /// must then be renamed and removed.
        /// </summary>
        [Fact]
        public void TerminalRegistryRefusesADuplicateSerialAndUpdatesAndDeletes()
        {
            using (var c = db.Open())
            {
                Assert.Equal("", ABraredexTime.InsertTerminal(db.Conn, "Porta", "S-BioLite", "", "ACT-REG", "ACT", "Ethernet", "", 3, "", "", ""));
                Assert.StartsWith("Já existe um terminal registado", ABraredexTime.InsertTerminal(db.Conn, "Outra", "S-BioLite", "", "ACT-REG", "ACT", "Ethernet", "", 3, "", "", ""));
                ATerminal t = ABraredexTime.GetTerminais(c, "WHERE NumeroSerie='ACT-REG'").Single();
                t.Nome = "Porta norte";
                Assert.Equal("", ABraredexTime.UpdateTerminal(db.Conn, t));
                Assert.Equal("Porta norte", ABraredexTime.GetTerminais(c, "WHERE NumeroSerie='ACT-REG'").Single().Nome);
                Assert.Equal("", ABraredexTime.DeleteTerminal(db.Conn, t.IDTerminal.Value));
                Assert.Empty(ABraredexTime.GetTerminais(c, "WHERE NumeroSerie='ACT-REG'"));
            }
        }

        /// <summary>
        /// Both an active and an inactive employee are assigned to the terminal, but only the
        /// active one's card is sent.
        /// </summary>
        [Fact]
        public void OnlyActiveEmployeesAssignedToATerminalAreSentWithTheirCards()
        {
            using (var c = db.Open())
            {
                int t = Terminal(c, "ACT-SEND").IDTerminal.Value, on = Employee(c, "710001"), off = Employee(c, "710002", false);
                foreach (int f in new[] { on, off }) ABraredexTime.UpdateFuncionariosTerminais(db.Conn, t, f, true);
                Assert.Equal(new[] { "710001" }, ABraredexTime.GetFuncionariosMinuciasEnviarTudo(c, t).Select(u => u.strIDUtilizador));
                // GetFuncionario's result, converted to int, is the key of the employee with that
                // card.
                Assert.Equal(on, Convert.ToInt32(ABraredexTime.GetFuncionario(c, "710001")));
                N(c, "INSERT INTO FuncionariosMinucias(IDFuncionario,FotoFace) VALUES(@p0,@p1)", on, new byte[] { 1 });
                N(c, "INSERT INTO FuncionariosMinuciasTerminais(IDFuncionario,IDTerminal,FotoFaceII) VALUES(@p0,@p1,@p2)", on, t, new byte[] { 1 });
                // FotoFace is true from the FuncionariosMinucias row just written, Minucia8k false
                // since no such data was stored.
                Assert.Equal((true, false), ABraredexTime.GetFuncionariosMinuciasAcessos(c, " WHERE Funcionarios.IDFuncionario=" + on).Select(m => (m.FotoFace, m.Minucia8k)).Single());
                Assert.True(ABraredexTime.GetFuncionariosMinuciasTerminaisAcessos(c, t).Single().FotoFaceII);
                int admin = Id(c, "INSERT INTO Funcionarios(Nome,Numero,Cartao,Activo,AdministradorTerminais) VALUES('710003','710003','710003',1,1)");
                ABraredexTime.UpdateFuncionariosTerminais(db.Conn, t, admin, true);
                // An employee with AdministradorTerminais set must come with
                // bAdministradorTerminais in the changes sent.
                Assert.True(ABraredexTime.GetFuncionariosMinuciasEnviarAlteracoes(c, t).Single(u => u.nIDFuncionario == admin).bAdministradorTerminais);
                ABraredexTime.UpdateFuncionariosTerminais(db.Conn, t, admin, false);
                ABraredexTime.UpdateFuncionariosTerminais(db.Conn, t, on, false);
                // After the active employee and the administrator are unassigned only the inactive
                // one is left, so inactivity keeps the assignment and only filters the sending.
                Assert.Equal(new[] { off }, ABraredexTime.GetFuncionariosTerminais(c, t));
            }
        }

        /// <summary>
        /// Seven picks: index 0 is the unknown card 729999, indices 1–6 are punches of 720001 a
        /// minute apart from 08:01.
        /// </summary>
        [Fact]
        public void PunchesAreStoredAndUnknownCardsLoggedUpToTheDemoCap()
        {
            using (var c = db.Open())
            {
                ATerminal t = Terminal(c, "ACT-PICK");
                int f = Employee(c, "720001");
                var picks = Enumerable.Range(0, 7).Select(i => new ACollectPick { nEnrollNumber = i == 0 ? 729999 : 720001, dtDataHora = Today.AddHours(8).AddMinutes(i), bMarcacaoValida = true }).ToList();
                string err = "";
                // DEMO: five picks per terminal (one unknown card, four punches); the rest wait for a licence.
                Assert.Equal(4, ABraredexTime.OnProcessarMarcacoes(c, t, picks, true, ref err, out List<int> novos));
                Assert.Equal(("", f), (err, novos.Single()));
                // The card is stored padded to twelve digits, 720001 as 000000720001.
                Assert.Equal(4, N(c, "SELECT COUNT(*) FROM TerminaisMarcacoes WHERE IDTerminal=@p0 AND IDFuncionario=@p1 AND Cartao='000000720001'", t.IDTerminal, f));
                // The unknown card is logged once as an event of type 1.
                Assert.Equal(1, N(c, "SELECT COUNT(*) FROM TerminaisEventos WHERE IDTerminal=@p0 AND Cartao='000000729999' AND IDTipoEvento=1", t.IDTerminal));

                // An entity that keeps seconds stores the punch at its own second; its cost-centre record is kept once however often it comes.
                ATerminal s = Terminal(c, "ACT-SEG");
                int g = Id(c, "INSERT INTO Funcionarios(Nome,Numero,Cartao,Activo,IDEntidade,CentroCusto) VALUES('721001','721001','721001',1,7210,'CC1')");
                // MinimoMarcacoes 0 for the employee's entity 7210 is the setting under which the
                // punch keeps its seconds.
                N(c, "INSERT INTO DefinicoesGerais(IDEntidade,MinimoMarcacoes) VALUES(7210,0)");
                var pick = new List<ACollectPick> { new ACollectPick { nEnrollNumber = 721001, dtDataHora = Today.AddHours(8).AddSeconds(30), bMarcacaoValida = true } };
                // The same pick is processed twice; the Hora check expects its seconds kept,
                // 08:00:30, and TerminaisMarcacoesLocais must still hold one row.
                for (int i = 0; i < 2; i++) ABraredexTime.OnProcessarMarcacoes(c, s, pick, true, ref err, out _);
                Assert.Equal(H0.AddHours(8).AddSeconds(30), DatabaseFixture.Scalar(c, "SELECT Hora FROM TerminaisMarcacoes WHERE IDFuncionario=@p0", g));
                Assert.Equal(1, N(c, "SELECT COUNT(*) FROM TerminaisMarcacoesLocais WHERE IDFuncionario=@p0", g));
            }
        }

        /// <summary>
        /// The profile grants every day 1–7 from 08:00 to 18:00; the terminal checks that profile
        /// on each read.
        /// </summary>
        [Fact]
        public void OnlineAccessFollowsScheduleAndAntiPassback()
        {
            using (var c = db.Open())
            {
                ATerminal t = Terminal(c, "ACT-ONL", 1);
                t.TipoMarcacao = 1; t.ValidarPerfilAcesso = true; t.NomePerfilAcesso = "ACT-HOR";
                ABraredexTime.UpdateFuncionariosTerminais(db.Conn, t.IDTerminal.Value, Employee(c, "730001", profile: 7), true);
                N(c, "INSERT INTO TerminaisPerfis(Nome,PerfilAcesso,DiaInicial1,DiaFinal1,HoraInicial1,HoraFinal1) VALUES('ACT-HOR',7,1,7,@p0,@p1)", H0.AddHours(8), H0.AddHours(18));
                // Reads a card at the given hour of today and checks the single terminal command
                // and the start of the last message.
                void Read(string card, int hour, Comandos cmd, string msg)
                {
                    AResultadoAcesso r = ABraredexTime.OnProcessarCartaoAcessos(db.Conn, card, Today.AddHours(hour), t, -1, -1);
                    Assert.Equal(cmd, r.listTerminais.Single().cmd);
                    Assert.StartsWith(msg, r.listMensagens.Last());
                }
                Read("730001", 20, Comandos.AcessoNegado, "Acesso fora do horário");
                // 20:00 is outside 08:00–18:00; 10:00 is inside, and the next read at 11:00 is
                // refused because the entry is already registered.
                Read("730001", 10, Comandos.AcessoPermitido, "Entrada permitida");
                Read("730001", 11, Comandos.AcessoNegado, "Entrada já registada");
                Read("739999", 10, Comandos.AcessoCartaoNaoRegistado, "Cartão 739999 não registado");
                Assert.Equal(1, N(c, "SELECT COUNT(*) FROM TerminaisMarcacoesAcesso WHERE IDTerminal=@p0 AND Tipo='EN'", t.IDTerminal));
                // Only the granted read is stored as an entry; three events of types 1, 3 and 22
                // are expected, as many as the refused reads.
                Assert.Equal(3, N(c, "SELECT COUNT(*) FROM TerminaisEventos WHERE IDTerminal=@p0 AND IDTipoEvento IN (1,3,22)", t.IDTerminal));
            }
        }

        /// <summary>
        /// Task states: 1 from 08:00, 2 at 10:00, 1 again at 10:30, 3 at 12:00.
        /// </summary>
        [Fact]
        public void TaskTimesAreTheWorkedAndPausedSpansOfItsStates()
        {
            using (var c = db.Open())
            {
                int tarefa = Id(c, "INSERT INTO TarefasMarcacoes(Estado) VALUES(3)");
                foreach (var (estado, horas) in new[] { (1, 8.0), (2, 10.0), (1, 10.5), (3, 12.0) })
                    N(c, "INSERT INTO TarefasMarcacoesEstados(IDTarefaMarcacao,Data,Hora,Estado) VALUES(@p0,@p1,@p2,@p3)", tarefa, Today, H0.AddHours(horas), estado);
                ABraredexTime.CalcularTemposTarefa(c, tarefa);
                // Worked time is 08:00–10:00 plus 10:30–12:00 = 3.5 h, paused time 10:00–10:30 =
                // 0.5 h, both stored as H0 plus the span.
                Assert.Equal(new object[] { H0.AddHours(3.5), H0.AddHours(0.5) }, new[] { "TempoTerminado", "TempoParado" }.Select(f => DatabaseFixture.Scalar(c, "SELECT " + f + " FROM TarefasMarcacoes WHERE IDTarefaMarcacao=@p0", tarefa)));
            }
        }

        /// <summary>
        /// The visit starts in state 1; an entry read moves it to 2 and an exit read on a terminal
        /// with FinalizarVisita to 5.
        /// </summary>
        [Fact]
        public void VisitorAndVehicleCardsEnterAndLeave()
        {
            using (var c = db.Open())
            {
                int visita = Id(c, "INSERT INTO Visita(IDEstadoVisita) VALUES(1)");
                N(c, "INSERT INTO VisitanteVisita(IDVisita,IDVisitante,NumCartao) VALUES(@p0,@p1,'740001')", visita, Id(c, "INSERT INTO Visitante(Nome) VALUES('V')"));
                ATerminal entry = Terminal(c, "ACT-IN", 1), exit = Terminal(c, "ACT-OUT", 2);
                exit.FinalizarVisita = true;
                Assert.Equal(Comandos.AcessoPermitido, ABraredexTime.OnProcessarVisitas(db.Conn, 740001, Today.AddHours(9), entry).listTerminais.Single().cmd);
                Assert.Equal(2, N(c, "SELECT IDEstadoVisita FROM Visita WHERE IDVisita=@p0", visita));
                Assert.True(ABraredexTime.OnProcessarVisitas(db.Conn, 740001, Today.AddHours(10), exit).bVisita);
                Assert.Equal(5, N(c, "SELECT IDEstadoVisita FROM Visita WHERE IDVisita=@p0", visita));
                // Once the visit is finished, the same card at the entry terminal is no longer
                // treated as a visit.
                Assert.False(ABraredexTime.OnProcessarVisitas(db.Conn, 740001, Today.AddHours(11), entry).bVisita);

                // The vehicle is found by its RFID tag; the read at 10:00 is refused because the
                // one at 09:00 already entered, leaving a single entry row.
                N(c, "INSERT INTO LPRVeiculos(Descricao,TagRFID) VALUES('Carrinha',740002)");
                var msgs = new[] { 9, 10 }.SelectMany(h => ABraredexTime.OnProcessarCartaoAcessosVeiculos(db.Conn, 740002, Today.AddHours(h), entry).listMensagens).ToList();
                Assert.StartsWith("Entrada permitida", msgs[0]);
                Assert.StartsWith("Entrada já registada", msgs[1]);
                Assert.Equal(1, N(c, "SELECT COUNT(*) FROM TerminaisMarcacoesVeiculos WHERE IDTerminal=@p0 AND Tipo='EN'", entry.IDTerminal));
            }
        }

        /// <summary>
        /// Of two serials for the application the one with the later DataHora is returned; an
        /// application with none gives "".
        /// </summary>
        [Fact]
        public void LicenceReadGivesTheNewestSerialOfTheApplication()
        {
            using (var c = db.Open())
            {
                foreach (var (serie, dias) in new[] { ("ACT-OLD", -2), ("ACT-NEW", -1) })
                    N(c, "INSERT INTO Licencas(Aplicacao,DataHora,NumeroSerie) VALUES('SmartTermACT',@p0,@p1)", Today.AddDays(dias), serie);
                Assert.Equal("ACT-NEW", ABraredexTime.GetLicenca(db.Conn, "SmartTermACT"));
                Assert.Equal("", ABraredexTime.GetLicenca(db.Conn, "SmartTermACT-none"));
            }
        }

        [Fact]
        public void SmartClientTerminalAsksItsServerAndLogsTheGrantedCode()
        {
            // A local HTTP listener on a random port stands in for the SmartClient server and
            // answers one request with success, keeping its query string.
            var l = new HttpListener();
            string url = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/sc/", query = null;
            l.Prefixes.Add(url);
            l.Start();
            Task.Run(() =>
            {
                HttpListenerContext x = l.GetContext();
                query = x.Request.Url.Query;
                byte[] b = System.Text.Encoding.UTF8.GetBytes("{\"response\":{\"success\":true}}");
                x.Response.OutputStream.Write(b, 0, b.Length);
                x.Response.Close();
            });
            try
            {
                using (var c = db.Open())
                {
                    // The terminal's integration parameters point it at that listener, so a card
                    // read is decided by the HTTP answer.
                    ATerminal t = Terminal(c, "ACT-SC");
                    t.Integracao = "SmartClient"; t.IntegracaoParametros = "url=" + url;
                    AResultadoAcesso r = ABraredexTime.OnProcessarCartaoAcessos(db.Conn, "750001", DateTime.Now, t, -1, -1);
                    // The request carries the terminal serial as strID and the card as BarCode;
                    // the granted read is then stored as an access punch.
                    Assert.Equal("?strID=ACT-SC&BarCode=750001", query);
                    Assert.Equal(Comandos.AcessoPermitido, r.listTerminais.Single().cmd);
                    Assert.Equal(1, N(c, "SELECT COUNT(*) FROM TerminaisMarcacoesAcesso WHERE IDTerminal=@p0 AND Cartao='750001'", t.IDTerminal));
                }
            }
            finally { l.Close(); }
        }
    }
}
