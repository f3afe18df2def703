/*
 * Exercises the POS client functions that manage clients' plans, monthly payments, linked clients
 * and attendance against the shared test database, plus one gate-opening check served by the
 * printer server host. Each test seeds its own client, tariff, ticket type and tariff line through
 * Plano with distinct ids, so the shared database never makes tests see each other's rows. The
 * functions report success as an empty string and failure as a message, and the client log they
 * write is read back newest first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SmartProcessor;
using Xunit;
using static SmartProcessor.APos;
using P = SmartProcessor.APosCliente;

namespace SmartSuite.Tests
{
    [Collection("Database")]
    public class PosClienteTests
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// The resource strings back the messages returned on failure, so they are loaded before
        /// any test runs.
        /// </summary>
        public PosClienteTests(DatabaseFixture db) { this.db = db; ASmartProcessorObjects.InitialiseResources(); }

        /// <summary>
        /// The client state the POS functions read, holding only the selected client's id under
        /// EstadoPos.Clientes.
        /// </summary>
        static Dictionary<EstadoPos, object> Cli(string id) => new Dictionary<EstadoPos, object> { { EstadoPos.Clientes, id } };
        /// <summary>
        /// Opens a fresh connection for each statement and returns the first column of the first
        /// row.
        /// </summary>
        object Q(string sql, params object[] v) { using (var c = db.Open()) return DatabaseFixture.Scalar(c, sql, v); }
        /// <summary>
        /// Appended to an INSERT so that Q returns the new row's identity as an int.
        /// </summary>
        const string Id = "; SELECT CAST(SCOPE_IDENTITY() AS int)";

        // A client of its own (numbered by the id's last part) and a plan 'Q' of its own ("Ginásio <id> | Mensal"); gives the plan line.
        int Plano(string id, string nome, DateTime nascimento, decimal valor = 40m, int idadeMinima = 0)
        {
            // The client number is the last '-'-separated part of the id, so "A-770501" gets
            // number 770501 and "770101" keeps 770101; that number appears in displays such as
            // "770501 | Eva".
            Q("INSERT INTO Clientes(IDCliente,Numero,Nome,DataNascimento,Estado) VALUES(@p0,@p3,@p1,@p2,1)", id, nome, nascimento, int.Parse(id.Split('-').Last()));
            // A tariff of type 'Q', described "Ginásio " plus the client id, so plan names read
            // "Ginásio <id> | Mensal".
            object t = Q("INSERT INTO Tarifas(Descricao,Tipo) VALUES(@p0,'Q')" + Id, "Ginásio " + id);
            // Periodicity 1 makes the title monthly; Idademinima is 0 unless a test checks the age
            // rule.
            object tt = Q("INSERT INTO TiposTitulo(Descricao,Periodicidade,Idademinima) VALUES('Mensal',1,@p0)" + Id, idadeMinima);
            // The tariff line's id is what the POS calls treat as the plan.
            return (int)Q("INSERT INTO TarifasLinhas(IDTarifa,IDTipoTitulo,Valor) VALUES(@p0,@p1,@p2)" + Id, t, tt, valor);
        }

        [Fact]
        public void PlanAddedToTheClientIsLoggedAndCanBeRemoved()
        {
            int linha = Plano("770101", "Ana", new DateTime(1990, 5, 1), 30m);
            // An administrator login with profile 0, used only to list the plans available to the
            // client.
            var login = new Dictionary<string, object> { { "Nome", "Administrador" }, { "IDPerfil", 0 } };
            Assert.Contains(linha, P.GetPlanosDisponiveis(db.Conn, login, Cli("770101")).Select(p => p.IDTarifaLinha));

            Assert.Equal("", P.AdicionarPlanos(db.Conn, "Rita", Cli("770101"), new List<object> { linha }));
            Assert.Equal(new[] { "Ginásio 770101 | Mensal" }, P.GetPlanosInscritos(db.Conn, "770101").Select(p => p.Plano));
            // After one addition the log holds exactly one line, ending with user, action, plan
            // name and the price with two decimals.
            Assert.EndsWith(" Rita : Adicionado o plano Ginásio 770101 | Mensal 30.00€", P.GetClienteLog(db.Conn, "770101").Single());

            Assert.Equal("", P.RemoverPlano(db.Conn, "Rita", Cli("770101"), linha));
            Assert.Empty(P.GetPlanosInscritos(db.Conn, "770101"));
            // The log is read newest first, so the removal line comes before the addition line.
            Assert.EndsWith(" Rita : Eliminado o plano Ginásio 770101 | Mensal 30.00€", P.GetClienteLog(db.Conn, "770101").First());
        }

        [Fact]
        public void PlanWithAPaidPeriodIsNotRemoved()
        {
            int linha = Plano("770201", "Bruno", new DateTime(1990, 5, 1));
            P.AdicionarPlanos(db.Conn, "Rita", Cli("770201"), new List<object> { linha });
            // A period with Pendente 0 and a title counts as paid, and RemoverPlano refuses to
            // drop a plan that has one.
            Q("INSERT INTO ClientesTarifasPagamentos(IDCliente,IDTarifaLinha,DataInicio,DataFim,Pendente,IDTitulo) VALUES('770201',@p0,@p1,@p1,0,'PCT-1')", linha, DateTime.Today);

            Assert.StartsWith("Não é possivel eliminar o plano", P.RemoverPlano(db.Conn, "Rita", Cli("770201"), linha));
            Assert.Single(P.GetPlanosInscritos(db.Conn, "770201"));
        }

        [Fact]
        public void LaunchedMonthlyPaymentsGoToTheBasketWithTheirDiscount()
        {
            int ano = DateTime.Today.Year;
            int linha = Plano("770301", "Carla", new DateTime(1990, 5, 1));
            // Launching January to March gives one pending period per month; the repeat call must
            // still succeed without doubling them.
            for (int n = 0; n < 2; n++) // the second launch over the same months adds nothing
                Assert.Equal("", P.LancarPagamentos(db.Conn, "Rita", "770301", new List<object> { linha }, new DateTime(ano, 1, 1), new DateTime(ano, 3, 31), false, 0, 0));
            var pendentes = P.GetEfetuarPagamentos(db.Conn, "770301");
            Assert.Equal(new[] { 1, 2, 3 }, pendentes.Select(p => p.DataInicio.Month));
            // Each period covers a calendar month, so January runs from the 1st to the 31st.
            Assert.Equal(new DateTime(ano, 1, 31), pendentes[0].DataFim);
            // The newest log line is the March launch, showing that months are launched in order
            // and that the log is read newest first.
            Assert.EndsWith("Lançado o pagamento ao plano Ginásio 770301 | Mensal 40.00€ 01/03/" + ano + "|31/03/" + ano, P.GetClienteLog(db.Conn, "770301").First());

            var ids = new List<object> { pendentes[0].IDClienteTarifaLinha };
            // A discount of 10 on a 40.00 plan gives 36.00, so the value acts as a percentage.
            object desconto = Q("INSERT INTO Descontos(Valor,Ativo) VALUES(10,1)" + Id);
            // Only the first period is in ids, so only January drops to 36.00€ while February and
            // March stay at 40.00€.
            Assert.Equal(new[] { "36.00€", "40.00€", "40.00€" }, P.AplicarDescontosPagamentos(db.Conn, "Rita", ids, desconto).Select(p => p.Valor));
            DataRow r = P.AddBasketPagamentos(db.Conn, ids, CreateDataTableBasket()).Rows.Cast<DataRow>().Single();
            // In the basket row the value stays the full 40 and the 10 is kept apart as Desconto;
            // the description is "Mensal | first-last day of the month nº<client number>".
            Assert.Equal(new object[] { linha, 40m, 10m, "Mensal | 01-01-" + ano + "/31-01-" + ano + " nº770301" }, new[] { r["ID"], r["Valor"], r["Desconto"], r["Descricao"] });
            var g = P.GetPagamentosGrafico(db.Conn, "770301", linha).Single(x => x.Ano == ano);
            // The three launched months read 0 and April, which has no period, reads -1.
            Assert.Equal(new[] { 0, 0, 0, -1 }, new[] { g.Mes1, g.Mes2, g.Mes3, g.Mes4 });

            // Removing the January period leaves February and March, the two periods the removal
            // list still shows.
            Assert.Equal("", P.RemoverPagamentos(db.Conn, "Rita", ids));
            Assert.Equal(2, P.GetRemoverPagamentos(db.Conn, Cli("770301")).Count);
        }

        [Fact]
        public void PaymentIsNotLaunchedBelowThePlansMinimumAge()
        {
            // A birth date 18 years ago plus one day makes the client 17 today, one day short of
            // the plan's minimum age of 18.
            int linha = Plano("770401", "Duarte", DateTime.Today.AddYears(-18).AddDays(1), idadeMinima: 18);
            Assert.Equal("Plano inválido pela idade minima", P.LancarPagamentos(db.Conn, "Rita", "770401", new List<object> { linha }, DateTime.Today, DateTime.Today.AddMonths(2), false, 0, 0));
            Assert.Empty(P.GetEfetuarPagamentos(db.Conn, "770401"));
        }

        [Fact]
        public void AggregateLinksTwoClientsAndPaysFromEitherSide()
        {
            Plano("A-770501", "Eva", new DateTime(1980, 1, 1));
            Plano("A-770502", "Filipe", new DateTime(2010, 1, 1));
            // A-770501 adds A-770502 as "Filho" with payment allowed and discount not allowed.
            Assert.Equal("", P.AdicionarAgregado(db.Conn, "Rita", Cli("A-770501"), "A-770502", true, false, "Filho"));
            // With false the link is listed from either client's side, and IDClienteA stays the
            // client who added it.
            var a = P.GetAgregadosAssociados(db.Conn, Cli("A-770502"), false).Single();
            Assert.Equal(new object[] { "A-770501", "A-770502", "Filho", true, false }, new object[] { a.IDClienteA, a.IDClienteB, a.Relacao, a.PermitirPagamento, a.PermitirDesconto });
            // With true the list names the other client of each link that allows payment, so from
            // A-770502's side it shows A-770501 as "number | name".
            var pagador = P.GetAgregadosAssociados(db.Conn, Cli("A-770502"), true).Single();
            Assert.Equal("A-770501 770501 | Eva", pagador.IDClienteA + " " + pagador.ClienteA);
            // From A-770501's side the same view puts A-770502 in IDClienteA, which is why either
            // side can pay.
            Assert.Equal("A-770502", P.GetAgregadosAssociados(db.Conn, Cli("A-770501"), true).Single().IDClienteA);
            Assert.EndsWith("Adicionado o agregado 770502 | Filipe Filho", P.GetClienteLog(db.Conn, "A-770501").Single());

            // Turning payment off (and discount on) empties the payment view while the link itself
            // remains until RemoverAgregado.
            Assert.Equal("", P.AlterarAgregado(db.Conn, "Rita", "A-770501", "A-770502", false, true));
            Assert.Empty(P.GetAgregadosAssociados(db.Conn, Cli("A-770501"), true));
            Assert.Equal("", P.RemoverAgregado(db.Conn, "Rita", "A-770501", "A-770502"));
            Assert.Empty(P.GetAgregadosAssociados(db.Conn, Cli("A-770501"), false));
        }

        [Fact]
        public void AttendanceShowsWhoIsInsideTodayAndEachClientsHistory()
        {
            int linha = Plano("A-770601", "Gil", new DateTime(1980, 1, 1));
            Plano("A-770602", "Helena", new DateTime(1980, 1, 1));
            // A terminal in access zone 7706, and the zone tied to point of sale 7706, which is
            // the id the attendance calls take.
            object t = Q("INSERT INTO Terminais(Nome,IDZonaAcesso) VALUES('Porta 7706',7706)" + Id);
            Q("INSERT INTO ZonasAcessoPontosVenda(IDPontoVenda,IDZonaAcesso) VALUES(7706,7706)");
            // Each entry is "client type minute": A-770601 enters at 9:00, A-770602 enters at 9:01
            // and leaves at 9:02. Hora is stored on 1900-01-01, and the card code is 'C' plus the
            // client id.
            foreach (var m in new[] { "A-770601 EN 0", "A-770602 EN 1", "A-770602 SA 2" }.Select(x => x.Split(' ')))
                Q("INSERT INTO MarcacoesAcesso(IDCliente,Codigo,Data,Hora,IDTerminal,IDTarifaLinha,Tipo) VALUES(@p0,'C'+@p0,@p1,@p2,@p3,@p4,@p5)", m[0], DateTime.Today, new DateTime(1900, 1, 1, 9, int.Parse(m[2]), 0), t, linha, m[1]);

            // Only the client whose last event is an entry is inside, so A-770602, who left, is
            // not counted.
            Assert.Equal(new[] { "770601 | Gil" }, P.GetLotacaoAtual(db.Conn, 7706).Select(a => a.Cliente));
            // One line per client with its latest event, newest first.
            Assert.Equal(new[] { "A-770602 SA", "A-770601 EN" }, P.GetPresencas(db.Conn, 7706).Select(a => a.IDCliente + " " + a.Evento));
            // Every event, newest first: the exit at 9:02, the entry at 9:01, then the entry at
            // 9:00.
            Assert.Equal(new[] { "A-770602", "A-770602", "A-770601" }, P.GetUltimosAcessos(db.Conn, 7706).Select(a => a.IDCliente));
            var hist = P.GetUltimosAcessosCliente(db.Conn, Cli("A-770602"));
            Assert.Equal(new[] { "SA Porta 7706 CA-770602", "EN Porta 7706 CA-770602" }, hist.Select(x => x.Tipo + " " + x.Terminal + " " + x.Cartao));
            // DataHora joins today's date with the 9:02 time of the newest event.
            Assert.Equal(DateTime.Today.AddHours(9).AddMinutes(2), hist[0].DataHora);
        }

        [Fact]
        public void CitizenCardClientsGetTheNextIdsAndNumbersOfTheSeries()
        {
            // A point of sale with series 'CC', and the assertion below uses whichever series the
            // following query returns.
            Q("INSERT INTO PontosVenda(Descricao,Serie) VALUES('Caixa CC','CC')");
            string serie = (string)Q("SELECT TOP 1 Serie FROM PontosVenda");
            byte[] foto;
            // A 4x4 PNG stands as the card photo.
            using (var b = new System.Drawing.Bitmap(4, 4)) using (var m = new System.IO.MemoryStream()) { b.Save(m, System.Drawing.Imaging.ImageFormat.Png); foto = m.ToArray(); }
            using (var c = db.Open())
            {
                // a table with no client of that entity and series yet, rolled back at the end
                DatabaseFixture.Scalar(c, "BEGIN TRAN; DELETE FROM Clientes WHERE IDEntidade=1");
                try
                {
                    // Two citizen cards that differ only in the card number.
                    foreach (string cartao in new[] { "CC-771", "CC-772" })
                        AWSSmartTicketServer.SetCliente(c, new SmartTermModel.Citizen { FirstName = "Rui", LastName = cartao, BirthDate = "01 02 1980", Genre = "M", TaxNumber = "", CardNumber = cartao, Picture = foto, Address = new SmartTermModel.CitizenAddress() }, "0", 0);
                    // Each card becomes its own client, both under the series read above.
                    Assert.Equal(2, Convert.ToInt32(DatabaseFixture.Scalar(c, "SELECT COUNT(DISTINCT IDCliente) FROM Clientes WHERE CartaoCidadao IN ('CC-771','CC-772') AND Serie=@p0", serie)));
                    // With no earlier clients of that entity the two cards get numbers 1 and 2.
                    Assert.Equal("1 2", DatabaseFixture.Scalar(c, "SELECT CAST(MIN(Numero) AS nvarchar) + ' ' + CAST(MAX(Numero) AS nvarchar) FROM Clientes WHERE CartaoCidadao IN ('CC-771','CC-772')"));
                }
                finally { DatabaseFixture.Scalar(c, "ROLLBACK"); }
            }
        }
    }

    /// <summary>
    /// Needs no database; it uses the printer server host so the gate command can be read back from
    /// the device side.
    /// </summary>
    public class PosClienteGateTests : IClassFixture<PrinterServerHost>
    {
        readonly string url;
        public PosClienteGateTests(PrinterServerHost host) { url = host.Url; }

        [Fact]
        public void ManualOpeningReachesTheTerminalsQueueAsAForcedExit()
        {
            string guid = Guid.NewGuid().ToString();
            // An empty GUID is refused before anything is sent.
            Assert.Equal("Sem GUID!", P.SetAberturaManual(new Dictionary<string, object> { ["GUID"] = "", ["URLPrinterServer"] = url }, "SA12", "", false));
            Assert.Equal("OK", P.SetAberturaManual(new Dictionary<string, object> { ["GUID"] = guid, ["URLPrinterServer"] = url }, "SA12", "", false));
            var t = new PrinterServerTests.Device(url);
            // The same daily token the printer server tests build.
            string token = t.GetToken("SmartTicketWS", new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray()));
            var c = Newtonsoft.Json.JsonConvert.DeserializeObject<SmartTermModel.ACommandTerm>(t.GetCommandTerm(token, guid));
            // "SA12" becomes terminal 12 with a forced exit, no forced entry and an empty code.
            Assert.Equal(new object[] { 12, "", false, true }, new object[] { c.nIDTerminal, c.strCodigo, c.bEntradaForcada, c.bSaidaForcada });
        }
    }
}
