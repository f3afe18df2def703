/*
 * Tests selling tickets online and at the till against the shared database. Seed builds a separate
 * shop for each series string (entity, event, tariff, Adulto and Sénior lines, till, cash payment
 * type and a profile that sees only Adulto), and since every test uses its own series, its first
 * invoice is numbered "FT <series>/1". Cesto and Vender build and pay a basket of Adulto tickets
 * at 12.30 each, and the tests then read the documents, hashes, titles and till totals that the
 * sales leave behind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SmartProcessor;
using Xunit;
using static SmartProcessor.AProcessarDocumentos;

namespace SmartSuite.Tests
{
    [Collection("Database")]
    public class SalesTests
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// The resource strings back the error messages the assertions compare.
        /// </summary>
        public SalesTests(DatabaseFixture db) { this.db = db; ASmartProcessorObjects.InitialiseResources(); }
        static object Q(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Scalar(c, sql, v);
        /// <summary>
        /// Runs an insert and returns the id of the new row.
        /// </summary>
        static int I(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Insert(c, sql, v);

        /// <summary>"Loja s" sells "Museu s", rate "Geral": Adulto 12.30 (23% VAT), and Sénior outside the user's profile; till "Caixa s", series s.</summary>
        class Loja { public int Perfil, Tarifa, Linha, Tp; public string User; public APos.PontoVenda Pv; }
        static Loja Seed(SqlConnection c, string s)
        {
            DateTime d = DateTime.Today;
            // The profile is named after the series, and the user "online.<series>" is the login
            // the online and POS calls take.
            var l = new Loja { User = "online." + s, Perfil = I(c, "INSERT INTO Perfis(Nome) VALUES(@p0)", s) };
            int ent = I(c, "INSERT INTO Entidades(Nome,NIF) VALUES(@p0,'500000000')", "Loja " + s);
            Q(c, "INSERT INTO Utilizadores(Nome,Ativo,IDPerfil) VALUES(@p0,1,@p1)", l.User, l.Perfil);
            // The event, like the tariff below, is valid from yesterday to tomorrow, so today's
            // sales fall inside both periods.
            int ev = I(c, "INSERT INTO Eventos(Descricao,Ativo,DataInicio,DataFim,IDEntidade,IDTipoEvento) VALUES(@p0,1,@p1,@p2,@p3,1)", "Museu " + s, d.AddDays(-1), d.AddDays(1), ent);
            l.Tarifa = I(c, "INSERT INTO Tarifas(IDEvento,IDEntidade,Descricao,Ativa,ValidadeDataInicio,ValidadeDataFim,ValidadeHoraInicio,IDTaxaIva) VALUES(@p0,@p1,'Geral',1,@p2,@p3,@p4,@p5)",
                ev, ent, d.AddDays(-1), d.AddDays(1), new DateTime(1900, 1, 1), I(c, "INSERT INTO TaxasIva(TaxaIva,Saft) VALUES(23,'NOR')"));
            int adulto = I(c, "INSERT INTO TiposTitulo(Descricao,Tipo) VALUES('Adulto','S')");
            l.Linha = I(c, "INSERT INTO TarifasLinhas(IDTarifa,IDTipoTitulo,Valor) VALUES(@p0,@p1,12.30)", l.Tarifa, adulto);
            // Sénior gets a line at 6.15 but is not linked to the profile, so the profile's lists
            // show only Adulto.
            Q(c, "INSERT INTO TarifasLinhas(IDTarifa,IDTipoTitulo,Valor) VALUES(@p0,@p1,6.15)", l.Tarifa, I(c, "INSERT INTO TiposTitulo(Descricao,Tipo) VALUES('Sénior','S')"));
            Q(c, "INSERT INTO PerfisEntidades(IDPerfil,IDEntidade) VALUES(@p0,@p1);INSERT INTO PerfisEventos(IDPerfil,IDEvento) VALUES(@p0,@p2);INSERT INTO PerfisTarifas(IDPerfil,IDTarifa) VALUES(@p0,@p3);INSERT INTO PerfisTiposTitulo(IDPerfil,IDTipoTitulo) VALUES(@p0,@p4)", l.Perfil, ent, ev, l.Tarifa, adulto);
            int pv = I(c, "INSERT INTO PontosVenda(Descricao,Serie,NumeroViasFT) VALUES(@p0,@p1,1)", "Caixa " + s, s);
            // LimiteTitulosOnline 4 is the cap behind the "Compra limitada a 4 títulos" refusal.
            Q(c, "INSERT INTO DefinicoesGerais(IDEntidade,IDPontoVendaOnline,LimiteTitulosOnline) VALUES(@p0,@p1,4)", ent, pv);
            l.Tp = I(c, "INSERT INTO TiposPagamento(Descricao,TipoSaft) VALUES(@p0,'NU - Numerário')", "Numerário " + s);
            // No access zones, so nothing about zones affects these sales.
            l.Pv = new APos.PontoVenda { nIDPontoVenda = pv, nIDEntidade = ent, strPontoVenda = "Caixa " + s, strSerie = s, strATCUD = "", strUtilizador = l.User, listZonasAcesso = new List<int>() };
            return l;
        }

        /// <summary>
        /// Columns: tariff line, quantity, description, an empty field, unit price 12.30 and
        /// discount 0.
        /// </summary>
        static DataTable Cesto(Loja l, int qtd) { DataTable b = APos.CreateDataTableBasket(); b.Rows.Add(l.Linha, qtd, "Adulto", null, 12.30m, 0m); return b; }

        /// <summary>A cash sale at the till (which prints no copies).</summary>
        static string Vender(SqlConnection c, Loja l, int qtd) => APos.EmitirVenda(c, false, Cesto(l, qtd), l.Pv, new Dictionary<string, string>(),
            new Dictionary<int, float> { { l.Tp, qtd * 12.30f } }, false, "", PrinterFormat.FormatoA4, "", "", "", 0, qtd * 12.30, PrinterFormat.FormatoA4, false);

        [Fact]
        public void OnlineSaleListsTheCatalogueRefusesWrongBasketsAndMailsTheInvoice()
        {
            Loja l;
            using (var c = db.Open())
            {
                l = Seed(c, "VOL");
                // The online sale pays by credit card, which needs a payment type with that SAF-T
                // code; it is added only once.
                if (Q(c, "SELECT TOP 1 1 FROM TiposPagamento WHERE TipoSaft='CC - Cartão crédito'") == null)
                    Q(c, "INSERT INTO TiposPagamento(Descricao,TipoSaft) VALUES('Cartão','CC - Cartão crédito')");
            }
            // The catalogue is a tree of entity, event, tariff and line, and this user sees
            // exactly one of each.
            var ent = AWSSmartTicket.GetTarifas(db.Conn, l.User, DateTime.Now).Single();
            var linha = ent.lSubItens.Single().lSubItens.Single().lSubItens.Single();
            Assert.Equal(new object[] { "Loja VOL", "Museu VOL", l.Linha, "Adulto", 12.30m }, new object[] { ent.strDescricao, ent.lSubItens[0].strDescricao, linha.nID, linha.strDescricao, linha.dValor });

            var cli = new AWSSmartTicket.Cliente { strNome = "Ana", strEmail = "ana@localhost" };
            var cesto = new List<AWSSmartTicket.ItemBasket> { new AWSSmartTicket.ItemBasket { nID = l.Linha, nQtd = 5, dValor = 12.30m } };
            Func<decimal, string> venda = t => AWSSmartTicket.SetVenda(db.Conn, l.User, cli, cesto, AWSSmartTicket.TipoPagamento.CartaoCredito, t, "").strErro;
            // 5 × 12.30 = 61.50 matches the total, but 5 titles exceed the limit of 4, so the
            // quantity rule fails first.
            Assert.Equal("Compra limitada a 4 títulos", venda(61.50m));
            cesto[0].nQtd = 2;
            // 2 × 12.30 = 24.60, so a stated total of 20 is refused with the expected amount.
            Assert.Equal("O valor total de venda esperado é de 24.60", venda(20m));

            // The web service's folder holds pos\Reports\DocumentoA4.rpt; a signed invoice is mailed through the SMTP server set.
            string app = Path.Combine(Path.GetTempPath(), "smartticketws-" + Guid.NewGuid().ToString("N"), "pos");
            Directory.CreateDirectory(Path.Combine(app, "Reports"));
            // The report file holds only {?name} placeholders, one for each parameter name listed.
            File.WriteAllText(Path.Combine(app, "Reports", "DocumentoA4.rpt"), string.Concat(("Anulada DataHora CodigoPostalEntidade Desconto Descricao EmitidoPor Entidade LocalidadeEntidade MoradaEntidade NIFCliente NIFEntidade NomeCliente NumeroCliente NumeroDoc NumImpressoes Qtd Saft " +
                "TipoDocumento Total Valor ValorIva ValorSemIva ValorTotal MoradaCliente Motivo TipoPagamento DocumentoManual TaxaIva DescontoFinanceiro TotalLinha Taxa TaxaTotalIva TaxaTotalIncidencia Matricula LocalCarga LocalDescarga DataHoraCarga DataHoraDescarga CodigoAT").Split(' ').Select(p => "{?" + p + "} ")));
            // .appPath is where the web service code finds the pos folder; it is cleared in
            // finally.
            AppDomain.CurrentDomain.SetData(".appPath", app + "/");
            // Port 0 lets the system pick a free loopback port, which is then given as EmailPorta.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            try
            {
                Task<string> mail = Smtp(smtp);
                // The settings hold only inside these usings, so the signing key and the mail
                // server apply to this one sale.
                using (var rsa = new RSACryptoServiceProvider(1024))
                using (new Setting("SAFTChavePrivada", rsa.ToXmlString(true)))
                using (new Setting("EmailServidor", "127.0.0.1"))
                using (new Setting("EmailPorta", ((IPEndPoint)smtp.LocalEndpoint).Port))
                using (new Setting("EmailRemetente", "loja@localhost"))
                    Assert.Null(venda(24.60m));
                // The mail is sent during the sale, so waiting up to ten seconds covers the SMTP
                // exchange finishing.
                Assert.True(mail.Wait(10000));
                Assert.Contains("ana@localhost", mail.Result);
                Assert.Contains("FT VOL/1", mail.Result);
                Assert.Contains("Subject: Fatura ", mail.Result);
            }
            finally { smtp.Stop(); AppDomain.CurrentDomain.SetData(".appPath", null); Directory.Delete(Path.GetDirectoryName(app), true); }

            using (var c = db.Open())
            {
                Assert.Equal(24.60m, Q(c, "SELECT ValorTotal FROM Documentos WHERE IDDocumento='FT VOL/1'"));
                Assert.Equal(24.60m, Q(c, "SELECT SUM(Valor) FROM DocumentosTiposPagamento WHERE IDDocumento='FT VOL/1'"));
                // The invoice created two titles, one for each Adulto ticket.
                Assert.Equal(2, Convert.ToInt32(Q(c, "SELECT SUM(Saldo) FROM Titulos WHERE IDDocumento='FT VOL/1' AND PontoVenda='Caixa VOL'")));
            }
        }

        /// <summary>A one-message SMTP server; gives what was sent after DATA.</summary>
        static Task<string> Smtp(TcpListener l) => Task.Run(() =>
        {
            // Accepts a single connection and answers 250 to every line, including DATA once the
            // message's closing "." has been read.
            using (TcpClient t = l.AcceptTcpClient())
            {
                var r = new StreamReader(t.GetStream());
                var w = new StreamWriter(t.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                var data = new StringBuilder();
                w.WriteLine("220 localhost");
                // The loop ends on QUIT or when the client closes the stream; in both cases 221 is
                // written and only the DATA text is returned.
                for (string s; (s = r.ReadLine()) != null && s != "QUIT"; w.WriteLine("250 ok"))
                    if (s == "DATA")
                        for (w.WriteLine("354 go on"); (s = r.ReadLine()) != null && s != ".";) data.AppendLine(s);
                w.WriteLine("221 bye");
                return data.ToString();
            }
        });

        [Fact]
        public void PosListsTheProfilesTicketTypesAndIssuesAProForma()
        {
            using (var c = db.Open())
            {
                Loja l = Seed(c, "VPF");
                // Only Adulto is listed, because Sénior is outside the profile.
                DataRow r = APos.GetTarifasLinhas(c, l.Tarifa, l.User, l.Perfil).Rows.Cast<DataRow>().Single();
                Assert.Equal(new object[] { l.Linha, "Adulto", 12.30m }, new[] { Convert.ToInt32(r["ID"]), r["Descricao"], r["Valor"] });
                // Each listed line comes with a non-empty photo.
                Assert.NotEmpty((byte[])r["Foto"]);

                // No copies to print for this pro-forma.
                l.Pv.nNumeroViasFT = 0;
                var cliente = new Dictionary<string, string> { { "NIF", "" }, { "Nome", "Rui" }, { "Morada", "" } };
                // 3 × 12.30 = 36.90 is the total; the 40 entered in cash is more than that and
                // still accepted.
                Assert.Equal("", APos.EmitirDocumentoConferencia(c, false, Cesto(l, 3), l.Pv, cliente, new Dictionary<int, float> { { l.Tp, 40f } }, "", "", 36.90, TipoDocumentoSaft.PF));
                Assert.Equal(36.90m, Q(c, "SELECT ValorTotal FROM DocumentosConferencias WHERE IDDocumentoConferencia='PF VPF/1' AND Nome='Rui'"));
                Assert.Equal(3, Convert.ToInt32(Q(c, "SELECT Qtd FROM DocumentosConferenciasLinhas WHERE IDDocumentoConferencia='PF VPF/1'")));

                // Without client data the dictionary is empty.
                Assert.Equal("", APos.EmitirDocumentoConferencia(c, false, Cesto(l, 1), l.Pv, new Dictionary<string, string>(), new Dictionary<int, float> { { l.Tp, 12.30f } }, "", "", 12.30, TipoDocumentoSaft.PF));
                // Numbering continues in the series, so the second pro-forma is PF VPF/2.
                Assert.Equal(12.30m, Q(c, "SELECT ValorTotal FROM DocumentosConferencias WHERE IDDocumentoConferencia='PF VPF/2'"));

                // A tariff for 2 people with no ticket sold yet takes no more than 2 in the basket.
                Q(c, "UPDATE Tarifas SET Lotacao=2 WHERE IDTarifa=@p0", l.Tarifa);
                APos.AddBasketBilhete(db.Conn, APos.CreateDataTableBasket(), null, new[] { l.Linha.ToString(), "3", "Adulto", "12.30€", "" }, "Geral", null, null, out string erro, false, false);
                Assert.Equal("Lotação disponivel é de 2 / Adulto", erro);
            }
        }

        [Fact]
        public void InvoicesChainTheirSignatureOnceAKeyIsSetAndAReceiptSettlesOne()
        {
            using (var c = db.Open())
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                Loja l = Seed(c, "VHS");
                // Without a private key the invoice is stored with a NULL hash.
                Assert.Equal("", Vender(c, l, 1));
                Assert.Equal(DBNull.Value, Q(c, "SELECT Hash FROM Documentos WHERE IDDocumento='FT VHS/1'"));
                // With a key set, invoices 2 and 3 are signed and each one chains the previous
                // invoice's hash.
                using (new Setting("SAFTChavePrivada", rsa.ToXmlString(true)))
                {
                    Assert.Equal("", Vender(c, l, 1));
                    Assert.Equal("", Vender(c, l, 2));
                }
                string h2 = (string)Q(c, "SELECT Hash FROM Documentos WHERE IDDocumento='FT VHS/2'");
                using (var dr = new SqlCommand("SELECT Data, Hora, Hash FROM Documentos WHERE IDDocumento='FT VHS/3'", c).ExecuteReader())
                {
                    Assert.True(dr.Read());
                    // The signed text is the invoice date, its date and time, the document id, the
                    // total 24.60 (2 × 12.30) and the previous hash, separated by semicolons.
                    string msg = dr.GetDateTime(0).ToString("yyyy-MM-dd;yyyy-MM-dd") + dr.GetDateTime(1).ToString("THH:mm:ss") + ";FT VHS/3;24.60;" + h2;
                    // The public half of the same key must accept the stored Base64 signature over
                    // that text with SHA-1.
                    Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(msg), "SHA1", Convert.FromBase64String(dr.GetString(2))));
                }

                var cmd = c.CreateCommand();
                // A receipt in series VHS for 24.60, numbered from 1 like any new series.
                string rg = AddDocumentoRecibo(cmd, "", "Cliente", "", DateTime.Now, 24.60m, false, 0, l.User, l.Pv.nIDEntidade, null, "", TipoDocumentoSaft.RG, "VHS", "", l.Tp, "", DateTime.Today);
                // The receipt line pays FT VHS/3 in full, and that amount is recorded as paid on
                // the invoice.
                AddDocumentoReciboLinha(cmd, rg, 1, "FT VHS/3", "FT VHS/3", 24.60m, 24.60m);
                Assert.Equal("RG VHS/1", rg);
                Assert.Equal(24.60m, Q(c, "SELECT ValorPago FROM Documentos WHERE IDDocumento='FT VHS/3'"));
            }
        }

        [Fact]
        public void TillClosingTakesTheOpenSalesOfItsPointOfSaleAndSumsThemByPayment()
        {
            using (var c = db.Open())
            {
                Loja l = Seed(c, "VCX");
                Assert.Equal("", Vender(c, l, 2));
                Assert.Equal("", Vender(c, l, 1));
                int user = Convert.ToInt32(Q(c, "SELECT IDUtilizador FROM Utilizadores WHERE Nome=@p0", l.User));
                var login = new Dictionary<string, object> { { "PontoVenda", "Caixa VCX" }, { "IDUtilizador", user }, { "Nome", l.User } };
                // The first closing takes the two open sales and returns the new closing's id.
                int caixa = APos.ProcessarFechoCaixaDiario(c, login, null);
                Assert.True(caixa > 0);
                // A second closing finds no open sales and returns 0.
                Assert.Equal(0, APos.ProcessarFechoCaixaDiario(c, login, null));

                AImprimirFechoCaixa f = ImprimirFechoCaixa(c, caixa, "Caixa VCX");
                // 2 + 1 = 3 titles, none returned, and 36.90 (3 × 12.30) all in the till's cash
                // payment type, closed by the seeded user.
                Assert.Equal(new[] { "3", "0", "Numerário VCX", "36.90", "36.90€", l.User }, new[] { f.strTitulosEmitidos, f.strTitulosDevolvidos, f.strVendasTipoPagamento, f.strVendasTotal, f.strSaldo, f.strFechadoPor });
            }
        }
    }
}
