/*
 * Tests transport guides that InserirTransporte sends to the ATDocumentos stub and that
 * AnularTransporte voids. Before each test, a fresh folder receives a throwaway certificate and
 * key made with openssl and a credentials file. The stub is then started on that folder, and three
 * SmartServices settings point the code at it; all of these are undone in Dispose. Guia issues a
 * guide the way its caller would, inside a transaction that is committed or rolled back. The tests
 * check the AT code kept on a guide, the stock moved between zones and back, a guide shared by two
 * issuers, and a refused guide leaving no trace.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SmartProcessor;
using Xunit;
using static SmartProcessor.AProcessarDocumentos;

namespace SmartSuite.Tests
{
    /// <summary>Transport guides sent to AT (stubs/ATDocumentos, served by stubs/AspNetHost), and voided.</summary>
    [Collection("Database")]
    public sealed class TransportTests : IDisposable
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// xUnit constructs the class for each test, so every test gets a new folder and an empty
        /// documentos.xml history.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smartat-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly StandIn at;
        readonly Setting[] settings;
        static object Q(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Scalar(c, sql, v);
        static int I(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Insert(c, sql, v);

        public TransportTests(DatabaseFixture db)
        {
            this.db = db;
            ASmartProcessorObjects.InitialiseResources();
            // A throwaway AT key: the certificate in the server path (dir), the key with the stand-in (its data, also dir).
            Process.Start(new ProcessStartInfo("sh", "-c 'openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out ChaveCifraPublicaAT.cer -subj /CN=AT -days 1 && openssl pkcs12 -export -in ChaveCifraPublicaAT.cer " +
                "-inkey k.pem -out ChavePrivadaAT.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1' 2>/dev/null") { UseShellExecute = false, WorkingDirectory = dir }).WaitForExit();
            // The one user the stub accepts, matching the ATUtilizador and ATPassword settings
            // below.
            File.WriteAllText(Path.Combine(dir, "utilizadores.txt"), "509999999/1 segredo\n");
            at = new StandIn("AspNetHost", "\"" + Path.Combine(DatabaseFixture.Root, "stubs/ATDocumentos") + "\"", new Dictionary<string, string> { ["ATDOCUMENTOS_DATA"] = dir });
            // Setting saves each value it replaces, so Dispose can put back the machine's own
            // values.
            settings = new[] { new Setting("ATEnderecoGuias", "http://127.0.0.1:" + at.Port + "/documentosTransporte.asmx"), new Setting("ATUtilizador", "509999999/1"), new Setting("ATPassword", "segredo") };
        }

        public void Dispose()
        {
            // Settings are restored first, then the stub is ended, and only then is its folder
            // deleted.
            foreach (Setting s in settings) s.Dispose();
            at.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>Entity (NIF 509999999) and a "Palete" tariff line; gives (entity, ticket type, line).</summary>
        static int[] Seed(SqlConnection c)
        {
            // Pallets are sold without stock control.
            int tipo = I(c, "INSERT INTO TiposTitulo(Descricao,ClassificacaoSaft,SemControloQuantidade) VALUES('Palete','P',1)");
            // Each call adds a new entity and tariff line, so several Seed calls in one test do
            // not clash.
            return new[] { I(c, "INSERT INTO Entidades(Nome,NIF,Morada,Localidade,CodigoPostal) VALUES('Armazém','509999999','Rua A','Porto','4000-001')"), tipo, I(c, "INSERT INTO TarifasLinhas(IDTipoTitulo,Valor) VALUES(@p0,10)", tipo) };
        }

        /// <summary>Issues a guide of 2 pallets from each of the client's issuers, from zone carga (at address morada) to zone descarga, in a transaction as its caller would.</summary>
        string Guia(SqlConnection c, string serie, int[] s, string morada, int carga, int descarga, int emissores = 1)
        {
            var lista = new List<AEmissor>();
            // Every issuer has the same client id, "C-" plus the series, and 2 pallets at 10 each.
            for (int n = 0; n < emissores; n++)
                lista.Add(new AEmissor { strIDCliente = "C-" + serie, strNome = "Rui", Titulos = new List<ATitulo> { new ATitulo { nIDTarifaLinha = s[2], nSaldo = 2, strTipoTitulo = "Palete", ValorUnitario = 10m, eTipoProdutoSaft = TipoProdutoSaft.Produto, bSemControloQuantidade = true } },
                    obPontoVenda = new APos.PontoVenda { nIDEntidade = s[0], strUtilizador = "trp", listZonasAcesso = new List<int>() } });
            SqlCommand cmd = c.CreateCommand();
            // The transaction is opened here because InserirTransporte runs inside its caller's
            // transaction.
            cmd.Transaction = c.BeginTransaction();
            try
            {
                InserirTransporte(cmd, lista, serie, "", TipoDocumentoSaft.GT, out List<string> docs, null, 0, 0, "", false, "00-AA-00",
                    new AMorada { nIDZonaAcesso = carga, strMorada = morada, strLocalidade = "Porto", strCodigoPostal = "4000-001" },
                    new AMorada { nIDZonaAcesso = descarga, strMorada = "Rua B", strLocalidade = "Braga", strCodigoPostal = "4700-001" }, DateTime.Now.AddHours(1), null, dir);
                // The transaction is committed only after the guide has been issued and sent
                // without error.
                cmd.Transaction.Commit();
                // Returns the id of the first guide created.
                return docs[0];
            }
            catch { cmd.Transaction.Rollback(); throw; }
        }

        [Fact]
        public void IssuedGuideKeepsItsATCodeAndVoidingRevertsTheStock()
        {
            using (SqlConnection c = db.Open())
            {
                int[] s = Seed(c);
                // The first guide has zones 0 and 0. The second moves stock from zone 1 to zone 2
                // and becomes the second of the series.
                string g1 = Guia(c, "TRP", s, "Rua A", 0, 0), g2 = Guia(c, "TRP", s, "Rua A", 1, 2);
                Assert.Equal("GT TRP/2", g2);
                // The AT code is the one the stub returned for the second guide, kept on the
                // guide's row.
                Assert.Equal("000000000002", Q(c, "SELECT CodigoAT FROM DocumentosTransporte WHERE IDDocumentoTransporte=@p0", g2));
                string zona = "SELECT Quantidade FROM TiposTituloZonasAcesso WHERE IDTipoTitulo=@p0 AND IDZonaAcesso=@p1";
                // Two pallets left zone 1 and arrived in zone 2.
                Assert.Equal(new object[] { -2, 2 }, new[] { Q(c, zona, s[1], 1), Q(c, zona, s[1], 2) });
                // documentos.xml is where the stub stores what it received, which includes the AT
                // code, the user and the guide number.
                string enviado = File.ReadAllText(Path.Combine(dir, "documentos.xml"));
                foreach (string x in new[] { "<ATDocCodeID>000000000002</ATDocCodeID>", "<Utilizador>509999999/1</Utilizador>", "<DocumentNumber>GT TRP/2</DocumentNumber>" })
                    Assert.Contains(x, enviado);

                // Both in one call: the first, without zones, moves no stock before the second's update.
                var erros = new List<string>();
                // Voids both guides with reason "Devolvida". Passing an A4 format and false skips
                // printing.
                AnularTransporte(c, new List<string> { g1, g2 }, dir, new Dictionary<string, object> { { "Nome", "trp" }, { "Serie", "TRP" } }, Operacao.Anulação, "Devolvida", ref erros, PrinterFormat.FormatoA4, false);
                Assert.Empty(erros);
                Assert.Equal(2, Convert.ToInt32(Q(c, "SELECT COUNT(*) FROM DocumentosTransporte WHERE Serie='TRP' AND Anulada=1 AND Observacoes='Devolvida'")));
                // The void of the second guide returns the two pallets, so both zones are back to
                // 0.
                Assert.Equal(new object[] { 0, 0 }, new[] { Q(c, zona, s[1], 1), Q(c, zona, s[1], 2) });

                // Two issuers of one client share a guide, which holds the pallets of both.
                string g3 = Guia(c, "TRS", s, "Rua A", 0, 0, 2);
                // Two issuers with 2 pallets each add up to 4 on the one guide.
                Assert.Equal(4, Convert.ToInt32(Q(c, "SELECT SUM(Qtd) FROM DocumentosTransporteLinhas WHERE IDDocumentoTransporte=@p0", g3)));
                // and it reaches AT once, with the lines of both
                XElement comunicado = XDocument.Load(Path.Combine(dir, "documentos.xml")).Descendants().Single(x => x.Name.LocalName == "DocumentNumber" && x.Value == g3).Parent;
                // Single fails if g3 was sent more than once. Its Line elements add up to the same
                // 4.
                Assert.Equal(4, comunicado.Elements().Where(x => x.Name.LocalName == "Line").Sum(l => (decimal)l.Elements().Single(q => q.Name.LocalName == "Quantity")));
            }
        }

        [Fact]
        public void GuideRefusedByATIsNotKept()
        {
            using (SqlConnection c = db.Open())
            {
                // No loading address.
                Exception ex = Assert.Throws<Exception>(() => Guia(c, "TRR", Seed(c), "", 0, 0));
                Assert.Equal("-2 : Campo obrigatório em falta: AddressFrom", ex.Message);
                // The refusal rolls back Guia's transaction, so no guide of series TRR remains.
                Assert.Null(Q(c, "SELECT IDDocumentoTransporte FROM DocumentosTransporte WHERE Serie='TRR'"));
                // The stub stored nothing, since this test's folder started empty.
                Assert.False(File.Exists(Path.Combine(dir, "documentos.xml")));
            }
        }
    }
}
