/*
 * Covers ticket sales, voids and printing against the shared database fixture. Vender seeds a
 * complete sale (entity, event, tariff, VAT rate, invoice, line and tickets) under a series unique
 * to each test, so tests do not meet each other's rows. Pos builds a throwaway POS folder whose
 * Reports holds one template. Other tests check the product catalogue and its stock limit, voiding
 * with a credit note, the invoice's QR code, the print agent listening on 9091, seat maps and the
 * AICA export. Every test cleans up the folders it creates itself.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using SmartProcessor;
using Xunit;

namespace SmartSuite.Tests
{
    [Collection("Database")]
    public class TicketsTests
    {
        readonly DatabaseFixture db;
        public TicketsTests(DatabaseFixture db) { this.db = db; ASmartProcessorObjects.InitialiseResources(); }

        static object Q(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Scalar(c, sql, v);
        static int Id(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Insert(c, sql, v);

        // n tickets (10.00 + 23%) of event "Concerto <serie>" sold on invoice "FT <serie>/1".
        static string[] Vender(SqlConnection c, string serie, int n, out int ent)
        {
            // Each call adds a new entity, event, tariff, tariff line and ticket type, so two
            // calls never share these rows. ent hands the entity back for logins and prints.
            ent = Id(c, "INSERT INTO Entidades(Nome,NIF) VALUES('Museu','500000000')");
            int ev = Id(c, "INSERT INTO Eventos(Descricao,Ativo) VALUES(@p0,1)", "Concerto " + serie);
            int tf = Id(c, "INSERT INTO Tarifas(IDEvento,Descricao) VALUES(@p0,'Adulto')", ev);
            int tl = Id(c, "INSERT INTO TarifasLinhas(IDTarifa,IDTipoTitulo) VALUES(@p0,@p1)", tf, Id(c, "INSERT INTO TiposTitulo(Descricao) VALUES('Entrada')"));
            string doc = "FT " + serie + "/1";
            // The invoice is dated today at midnight (time of day on 1900-01-01). The 40-character
            // Hash gives the QR code its Q field: akuE is its 1st, 11th, 21st and 31st characters.
            Q(c, "INSERT INTO Documentos(IDDocumento,Serie,TipoDocumentoSaft,NumeroDocumento,IDEntidade,Data,Hora,Desconto,Pais,Hash) VALUES(@p0,@p1,'FT',1,@p2,@p3,@p4,0,'PT',@p5)",
                doc, serie, ent, DateTime.Today, new DateTime(1900, 1, 1), "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMN");
            // One line of n units at 10.00 with 2.30 of VAT per unit, so for n = 1 the invoice
            // totals 12.30. The line's id is the invoice id plus "-0", the same id each ticket
            // gets below.
            Q(c, "INSERT INTO DocumentosLinhas(IDDocumentoLinha,IDDocumento,Valor,Qtd,ValorImposto,IDTaxaIva,Desconto) VALUES(@p0+'-0',@p0,10,@p1,@p2,@p3,0)",
                doc, n, 2.3m * n, Id(c, "INSERT INTO TaxasIva(TaxaIva,Saft,Regiao) VALUES(23,'NOR','PT')"));
            var e = new AEmissor { obPontoVenda = new APos.PontoVenda { nIDEntidade = ent, strUtilizador = "Ana", strPontoVenda = "Bilheteira", listZonasAcesso = new List<int>() } };
            var t = new ATitulo { nIDTarifa = tf, nIDTarifaLinha = tl, strTarifa = "Adulto", strTipoTitulo = "Entrada", strTipoPagamento = "Numerario", eTipoProdutoSaft = TipoProdutoSaft.Servico, dTaxaIva = 23, ValorUnitario = 10m };
            // Inserts n tickets one at a time and returns their ids.
            return Enumerable.Range(0, n).Select(_ => AProcessarTitulos.Inserir(c.CreateCommand(), t, e, doc, doc + "-0", serie, false, false, "")).ToArray();
        }

        [Fact]
        public void CatalogueListsAProductAndItsSaleIsHeldToTheStock()
        {
            using (var c = db.Open())
            {
                // A product tariff valid from yesterday to tomorrow, so DateTime.Now falls inside
                // it.
                int tf = Id(c, "INSERT INTO Tarifas(Descricao,Tipo,Ativa,ValidadeDataInicio,ValidadeDataFim) VALUES('Loja','P',1,@p0,@p1)", DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
                Q(c, "INSERT INTO PerfisTarifas(IDTarifa,IDPerfil) VALUES(@p0,7701)", tf);
                // Profile 7701 sees a row with ID 0 first and then the new tariff; the assert
                // fixes that order.
                var ecra = APos.GetTarifasProdutos(c, "Ana", 7701, DateTime.Now).Rows.Cast<System.Data.DataRow>().ToList();
                Assert.Equal(new object[] { 0, tf }, ecra.Select(x => (object)Convert.ToInt32(x["ID"])).ToArray());
                Assert.Equal("Loja", ecra[1]["Descricao"]);

                int tipo = Id(c, "INSERT INTO TiposTitulo(Descricao,ClassificacaoSaft,Quantidade,QuantidadeMinima,Fotografia) VALUES('Caneca','P',2,0,@p0)", new byte[] { 7 });
                int tl = Id(c, "INSERT INTO TarifasLinhas(IDTarifa,IDTipoTitulo,Valor) VALUES(@p0,@p1,5)", tf, tipo);
                // As Administrador with profile 0 the line is listed; Badge carries the stock of 2
                // and Foto the stored bytes.
                var row = APos.GetTarifasLinhasProdutos(c, tf, "Administrador", 0, "", new List<int>()).Rows.Cast<System.Data.DataRow>().Single();
                Assert.Equal(new object[] { tl, "Caneca", 5m, 2, (byte)7 }, new[] { Convert.ToInt32(row["ID"]), row["Descricao"], row["Valor"], Convert.ToInt32(row["Badge"]), ((byte[])row["Foto"])[0] });
                // a product sold without stock control shows no stock alert to a profile's user
                Id(c, "INSERT INTO TarifasLinhas(IDTarifa,IDTipoTitulo,Valor) VALUES(@p0,@p1,1)", tf, Id(c, "INSERT INTO TiposTitulo(Descricao,ClassificacaoSaft,Quantidade,SemControloQuantidade) VALUES('Saco','P',0,1)"));
                // Saco has no stock control and a stock of 0, yet a profile user sees it with an
                // empty Tooltip and Cor "none".
                var saco = APos.GetTarifasLinhasProdutos(c, tf, "Ana", 7701, "", new List<int>()).Rows.Cast<System.Data.DataRow>().Single(x => (string)x["Descricao"] == "Saco");
                Assert.Equal(new object[] { "", "none" }, new[] { saco["Tooltip"], saco["Cor"] });

                var e = new AEmissor { obPontoVenda = new APos.PontoVenda { nIDEntidade = 1, strUtilizador = "Ana", strPontoVenda = "Loja", listZonasAcesso = new List<int>() } };
                var t = new ATitulo { nIDTarifa = tf, nIDTarifaLinha = tl, nSaldo = 3, strTipoTitulo = "Caneca", eTipoProdutoSaft = TipoProdutoSaft.Produto, ValorUnitario = 5m, strTipoPagamento = "Numerario" };
                // Asking for 3 units with 2 in stock throws, and the message gives the available
                // quantity and the type.
                Assert.Equal("Quantidade disponivel é de 2 / Caneca", Assert.ThrowsAny<Exception>(() => AProcessarTitulos.Inserir(c.CreateCommand(), t, e, "", "", "TKS", true, false, "")).Message);
                t.nSaldo = 2;
                // Within stock, the first ticket of series TKS is "TKS-1".
                Assert.Equal("TKS-1", AProcessarTitulos.Inserir(c.CreateCommand(), t, e, "", "", "TKS", true, false, ""));
            }
        }

        // <temp>/<guid>/pos, whose Reports/<name> holds text.
        static string Pos(string name, string text)
        {
            string pos = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "pos");
            Directory.CreateDirectory(Path.Combine(pos, "Reports"));
            File.WriteAllText(Path.Combine(pos, "Reports", name), text);
            return pos;
        }

        [Fact]
        public void AnularIssuesACreditNoteButKeepsATicketWithARegisteredEntry()
        {
            using (var c = db.Open())
            {
                // Two tickets on invoice FT TKA/1. ent is reused as the issuing entity below.
                string[] ids = Vender(c, "TKA", 2, out int ent);
                int tipo = Id(c, "INSERT INTO TiposTitulo(Descricao,ClassificacaoSaft,Quantidade) VALUES('Cachecol','P',5)");
                var t = new ATitulo { nIDTarifaLinha = Id(c, "INSERT INTO TarifasLinhas(IDTipoTitulo,Valor) VALUES(@p0,5)", tipo), nSaldo = 2, strTipoTitulo = "Cachecol", eTipoProdutoSaft = TipoProdutoSaft.Produto, ValorUnitario = 5m, strTipoPagamento = "Numerario" };
                // A grouped product ticket of 2 Cachecol units with no invoice, which takes its
                // stock from 5 to 3.
                string grupo = AProcessarTitulos.Inserir(c.CreateCommand(), t, new AEmissor { obPontoVenda = new APos.PontoVenda { nIDEntidade = ent, strUtilizador = "Ana", strPontoVenda = "Loja", listZonasAcesso = new List<int>() } }, "", "", "TKA", true, false, "");
                DateTime entrada = DateTime.Today.AddHours(9.25);
                // An entry at 09:15 today is registered for the second ticket, which is what
                // blocks its void.
                Q(c, "INSERT INTO MarcacoesAcesso(IDTitulo,Data,Hora) VALUES(@p0,@p1,@p2)", ids[1], entrada.Date, new DateTime(1900, 1, 1).Add(entrada.TimeOfDay));
                // The login holds the keys Anular reads, with CashDro turned off, so no cash
                // refund is attempted.
                var login = "Entidade remote_addr Nome ATCUD PontoVenda CashDroIP CashDroUser CashDroPassword CashDroPosId CashDroPosUser GUID URLPrinterServer".Split(' ').ToDictionary(k => k, k => (object)"");
                foreach (string k in "NumeroViasNC IDPontoVenda NumeroViasFT NumeroViasGT".Split(' ')) login[k] = 0;
                login["Serie"] = "TKA"; login["IDEntidade"] = ent; login["ZonasAcesso"] = new List<int>(); login["CashDro"] = false;
                var erros = new List<string>();

                // The ids of both tickets and the grouped product are voided in a single call.
                AProcessarTitulos.Anular(c, ids.Append(grupo).ToList(), "", login, AProcessarTitulos.Operacao.Anulação, "Desistência", ref erros, PrinterFormat.Formato80mm, false, false);

                // Only the ticket with an entry fails. Its message gives the entry as DateTime
                // formatted in the current culture.
                Assert.Equal(new[] { string.Format("O bilhete n. {0} não pode ser anulado! Última entrada registada: {1}", ids[1], entrada) }, erros);
                Assert.Equal("NC TKA/1-0", Q(c, "SELECT IDDocumentoAnulacaoLinha FROM Titulos WHERE IDTitulo=@p0 AND Eliminado=1", ids[0]));
                Assert.Equal(false, Q(c, "SELECT Eliminado FROM Titulos WHERE IDTitulo=@p0", ids[1]));
                // The credit note totals one ticket's 12.30. The grouped ticket had no invoice, so
                // it adds no amount.
                Assert.Equal(12.30m, Q(c, "SELECT ValorTotal FROM Documentos WHERE IDDocumento='NC TKA/1'"));
                // the two units of the grouped ticket are back in stock
                Assert.Equal(5, Q(c, "SELECT Quantidade FROM TiposTitulo WHERE IDTipoTitulo=@p0", tipo));
            }
        }

        [Fact]
        public void GerarImpressaoDocumentoCarriesTheTemplateAndTheAtQrCode()
        {
            // The document template is just "{?Doc}", so its bytes can be compared as they are.
            string pos = Pos("Documento.rpt", "{?Doc}");
            using (var c = db.Open())
            {
                Vender(c, "TKD", 1, out _);
                // Prints FT TKD/1 for issue ("Original"). Its QR code image comes back in
                // byteBarCode.
                ACommandPrinter cmd = AProcessarDocumentos.GerarImpressaoDocumento(c, new List<string> { "FT TKD/1" }, pos, 0, "Ana", AProcessarDocumentos.Operacao.Emissao, "Original", PrinterFormat.Formato80mm, 0);

                Assert.Equal("{?Doc}", Encoding.UTF8.GetString(cmd.bTemplateFatura));
                var d = Assert.Single(cmd.listDocumentos);
                // The QR text is decoded with ZXing. I7 is the 10.00 base at the normal rate, I8
                // its 2.30 VAT, N the total tax and O the 12.30 total.
                using (var bmp = new Bitmap(new MemoryStream(d.byteBarCode)))
                    Assert.Equal("A:500000000*B:999999990*C:PT*D:FT*E:N*F:" + DateTime.Today.ToString("yyyyMMdd") + "*G:FT TKD/1*H:0*I1:PT*I7:10.00*I8:2.30*N:2.30*O:12.30*Q:akuE*R:2726",
                        new ZXing.BarcodeReader().Decode(bmp).Text);
                // a line stored without a VAT rate is printed as exempt
                Q(c, "INSERT INTO DocumentosLinhas(IDDocumentoLinha,IDDocumento,Valor,Qtd,ValorImposto,Desconto) VALUES('FT TKD/1-1','FT TKD/1',5,1,0,0)");
                // After the added line is printed again, its 5.00 goes to I2 as exempt, and O
                // rises to 17.30 while N stays 2.30.
                d = Assert.Single(AProcessarDocumentos.GerarImpressaoDocumento(c, new List<string> { "FT TKD/1" }, pos, 0, "Ana", AProcessarDocumentos.Operacao.Emissao, "Original", PrinterFormat.Formato80mm, 0).listDocumentos);
                using (var bmp = new Bitmap(new MemoryStream(d.byteBarCode)))
                    Assert.EndsWith("*I7:10.00*I8:2.30*I2:5.00*N:2.30*O:17.30*Q:akuE*R:2726", new ZXing.BarcodeReader().Decode(bmp).Text);
            }
            // Deletes the whole GUID folder that Pos created, not just pos.
            Directory.Delete(Path.GetDirectoryName(pos), true);
        }

        [Fact]
        public void PrintAgentOn9091RendersTheTicketCommandThatSendComandDelivers()
        {
            const string outros = "CodePath Data Hora DataInicio HoraInicio TipoTitulo Saldo Voucher Entidade Nome HashRef TipoDocumentoRef FaturaRef IvaRef NifRef NomeRef MoradaRef Morada2Ref LocalidadeRef CodigoPostalRef EmitidoPor";
            // The first line of the template shows the ticket number, event, tariff and price. The
            // second holds every other parameter field.
            string pos = Pos("Titulo.rpt", "{?NrTitulo} {?Evento} {?Tarifa} {?Preco}\n{?" + outros.Replace(" ", "}{?") + "}");
            string printer = "TicketsTests-" + Guid.NewGuid().ToString("N"), spool = Path.Combine(Path.GetTempPath(), "CrystalDecisions", "Printers", printer);
            using (var c = db.Open())
            {
                string id = Vender(c, "TKP", 1, out int ent)[0];
                // A reprint with reason "2a via" is logged in TitulosLog, whose Operacao the next
                // assert expects to be 2.
                ACommandPrinter cmd = AProcessarTitulos.GerarImpressao(c, new List<string> { id }, pos, ent, "Museu", "Ana", AProcessarTitulos.Operacao.Reimpressao, "2a via", PrinterFormat.TermicoPortrait);
                Assert.Equal(2, Q(c, "SELECT Operacao FROM TitulosLog WHERE IDTitulo=@p0 AND Motivo='2a via'", id));

                AServicePrinter.strImpressoraBilhetes = printer;
                AServicePrinter.strUrlSmartTicket = "http://127.0.0.1:9";
                // Starts the agent's listener on port 9091, printing to the unique printer set
                // above.
                AServicePrinter.OnStartListener();
                try
                {
                    // Retries a bare connection every 100 ms. The filter stops catching once i
                    // reaches 50, so a listener that never binds fails the test with the
                    // SocketException after about five seconds.
                    for (int i = 0; ; i++) // bound once a bare connection (an empty command) is taken
                        try { new TcpClient("127.0.0.1", 9091).Close(); break; }
                        catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                    // Delivers the serialized print command to the agent over TCP port 9091.
                    ASmartProcessorObjects.SendComand("127.0.0.1", "TCP9091", JsonConvert.SerializeObject(cmd), "", "");
                    // Waits up to about ten seconds for the first PDF to appear in the spool
                    // folder.
                    for (int i = 0; i < 100 && !(Directory.Exists(spool) && Directory.GetFiles(spool).Length > 0); i++)
                        Thread.Sleep(100);
                }
                finally { AServicePrinter.OnStopListener(); }

                string pdf = File.ReadAllText(Assert.Single(Directory.GetFiles(spool)), Encoding.GetEncoding(1252));
                // The price is formatted with the current culture, matching what the agent
                // rendered.
                Assert.Contains("(" + id + " Concerto TKP Adulto " + 12.30m.ToString("0.00") + ") '", pdf);
            }
            Directory.Delete(spool, true);
            Directory.Delete(Path.GetDirectoryName(pos), true);
        }

        [Fact]
        public void ExcluirCadeirasLeavesAGapAndRenumbersTheSeatsUpToTheLastColumn()
        {
            using (var c = db.Open())
            {
                // A 2 by 4 seat map for sector 7301, numbered 1 to 4 along each row.
                AEspacos.UpdateMatriz(c, 7301, 2, 4);
                AEspacos.ExcluirCadeiras(c, 7301, 0, 1);
                // Ordering by Linha, Coluna lists row 0 before row 1, left to right.
                var m = AEspacos.LoadMatriz(c, 7301).Select("", "Linha,Coluna");
                // Excluding row 0, column 1 leaves a null seat and renumbers the rest of row 0 as
                // 2 and 3. Row 1 keeps 1 to 4.
                Assert.Equal(new object[] { 1, DBNull.Value, 2, 3, 1, 2, 3, 4 }, m.Select(r => r["Cadeira"]));
                // the gap is restored as seat 0, which is then numbered
                AEspacos.AdicionarCadeiras(c, 7301, 0, 1);
                // The restored place is renumbered 2.
                AEspacos.AlterarCadeira(c, 7301, 0, 1, 2);
                Assert.Equal(2, Q(c, "SELECT Cadeira FROM EspacosCadeiras WHERE IDEspacoSetor=7301 AND Linha=0 AND Coluna=1"));
            }
        }

        [Fact]
        public void AicaExportarListsTheSessionsTheirFilmAndTickets()
        {
            using (var c = db.Open())
            {
                int filme = Id(c, "INSERT INTO Tarifas(Descricao) VALUES('Filme TKC')");
                Q(c, "INSERT INTO TarifasPaises(IDTarifa,Origem) VALUES(@p0,'Portugal')", filme);
                DateTime s = DateTime.Today.AddHours(21.5);
                Vender(c, "TKC", 2, out _);
                // Moves both TKC tickets to the film tariff's session 77 at 21:30 today, stored as
                // date plus time of day.
                Q(c, "UPDATE Titulos SET IDTarifa=@p0,IDTarifaSessao=77,DataSessao=@p1,HoraSessao=@p2 WHERE Serie='TKC'", filme, s.Date, new DateTime(1900, 1, 1).Add(s.TimeOfDay));

                // Each key reads tariff_session_number_ticks. The third part appears as Lotacao in
                // the export.
                byte[] xml = AICA.Exportar(c, 0, 500, 3, "ica", "pw", new List<string> { filme + "_77_120_" + s.Ticks, filme + "_78_80_" + s.AddDays(1).Ticks });

                XElement sala = XDocument.Load(new MemoryStream(xml)).Root.Element("Sala");
                // Both sessions are listed with their capacities of 120 and 80. The second, a day
                // later, is also at 21:30.
                Assert.Equal(new[] { filme + " 120 21:30", filme + " 80 21:30" }, sala.Elements("Sessao").Select(x => x.Attribute("FilmeID").Value + " " + x.Attribute("Lotacao").Value + " " + x.Attribute("Hora").Value));
                // Both sessions share one film, which is exported once with its country of origin.
                XElement f = Assert.Single(sala.Elements("Filme"));
                Assert.Equal("Filme TKC Portugal", f.Attribute("Titulo").Value + " " + f.Element("Origem").Attribute("Pais").Value);
                // Only session 77 has tickets: the two sold ones, numbered 1 and 2 at 12.30 each.
                Assert.Equal(new[] { "1 12.30", "2 12.30" }, sala.Elements("Sessao").First().Elements("Bilhete").Select(b => b.Attribute("BilheteID").Value + " " + b.Attribute("Preco").Value));
            }
        }
    }
}
