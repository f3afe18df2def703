/*
 * Exercises two POS paths against the shared database fixture. The first voids an invoice whose
 * cash part is refunded through the CashDro stub. The second runs the print agent, which reports
 * to the print-marking stub which tickets printed. Each instance creates its own temporary folder
 * and hands it to every stub it starts as both CASHDRO_DATA and PRINTMARK_DATA, so the asserts can
 * read back the files those stubs write there. Stubs started through Start are kept in procs and
 * killed in Dispose before the folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SmartProcessor;
using Xunit;
using static SmartProcessor.AProcessarTitulos;

namespace SmartSuite.Tests
{
    /// <summary>The POS's outside devices: the CashDro cash machine and the print-marking service.</summary>
    [Collection("Database")]
    public sealed class PosDevicesTests : IDisposable
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets an empty
        /// folder of its own and reads only what its own stubs wrote.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "posdevices-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly List<StandIn> procs = new List<StandIn>();
        public PosDevicesTests(DatabaseFixture db) { this.db = db; ASmartProcessorObjects.InitialiseResources(); }

        /// <summary>stubs/&lt;exe&gt; on a free 127.0.0.1 port with its data in dir.</summary>
        int Start(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes so that a path containing spaces stays one
            // argument. Both data variables point at dir, whichever stub is being run.
            procs.Add(new StandIn(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")), new Dictionary<string, string> { ["CASHDRO_DATA"] = dir, ["PRINTMARK_DATA"] = dir }));
            // Gives the port of the stub just added, for the caller to put into a URL or a CashDro
            // address.
            return procs.Last().Port;
        }

        public void Dispose()
        {
            // The stubs are ended before the folder is deleted, since they may still hold files in
            // it.
            foreach (StandIn p in procs) p.Dispose();
            Directory.Delete(dir, true);
        }

        static object Q(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Scalar(c, sql, v);
        static int Id(SqlConnection c, string sql, params object[] v) => DatabaseFixture.Insert(c, sql, v);

        [Fact]
        public void AnularDocumentoOfTodayRefundsOnlyItsCashThroughTheCashDro()
        {
            // The stub is given the same user and password that login carries below as CashDroUser
            // and CashDroPassword.
            int port = Start("CashDro", "caixa", "segredo");
            using (var c = db.Open())
            {
                const string doc = "FT PDC/1";
                // The invoice is dated today and not yet voided. Hora carries only a time of day
                // on 1900-01-01, here midnight.
                Q(c, "INSERT INTO Documentos(IDDocumento,Serie,TipoDocumentoSaft,NumeroDocumento,Data,Hora,Anulada) VALUES(@p0,'PDC','FT',1,@p1,@p2,0)", doc, DateTime.Today, new DateTime(1900, 1, 1));
                int nu = Id(c, "INSERT INTO TiposPagamento(Descricao,TipoSaft) VALUES('Numerário','NU - Numerário')");
                int cc = Id(c, "INSERT INTO TiposPagamento(Descricao,TipoSaft) VALUES('Cartão','CC - Cartão de crédito')");
                // The invoice was paid 12.30 in cash (the NU type) and 5 by card (the CC type).
                Q(c, "INSERT INTO FacturasTiposPagamento(IDFactura,IDTipoPagamento,Valor) VALUES(@p0,@p1,12.30),(@p0,@p2,5)", doc, nu, cc);
                // Anular reads all these keys from login. The empty and zero entries only fill
                // keys it looks up, while the CashDro entries send it to the stub started above.
                var login = "Entidade remote_addr ATCUD PontoVenda GUID URLPrinterServer".Split(' ').ToDictionary(k => k, k => (object)"");
                foreach (string k in "NumeroViasNC IDEntidade NumeroViasFT NumeroViasGT".Split(' ')) login[k] = 0;
                login["Nome"] = "Ana"; login["Serie"] = "PDC"; login["ZonasAcesso"] = new List<int>(); login["CashDro"] = true;
                login["CashDroIP"] = "127.0.0.1:" + port; login["CashDroUser"] = "caixa"; login["CashDroPassword"] = "segredo";
                login["CashDroPosId"] = "POS 7"; login["CashDroPosUser"] = "Ana";
                var erros = new List<string>();

                AProcessarDocumentos.Anular(c, new List<string> { doc }, "", login, AProcessarDocumentos.Operacao.Anulação, "Troca", ref erros, PrinterFormat.Formato80mm, false);

                // No errors are reported and the invoice is marked voided. The stub's
                // operations.txt then holds a single refund of 1230 cents, which is only the 12.30
                // cash part; the 5 paid by card never reaches the CashDro.
                Assert.Empty(erros);
                Assert.Equal(true, Q(c, "SELECT Anulada FROM Documentos WHERE IDDocumento=@p0", doc));
            }
            // operationId, type, posid, posuser, cents, state
            Assert.Equal(new[] { "1\t3\tPOS 7\tAna\t1230\tacknowledged" }, File.ReadAllLines(Path.Combine(dir, "operations.txt")));
        }

        [Fact]
        public void PrintAgentMarksPrintedTicketsAndReprintsAFailedOneAsTheMarkingServiceReissuesIt()
        {
            // Turns the space-separated names into {?Data}{?Hora}…{?EmitidoPor}, the parameter
            // fields that every template in this test carries after its first line.
            string campos = "{?" + "Data Hora Evento Tarifa DataInicio HoraInicio TipoTitulo Preco Saldo Voucher Entidade Nome HashRef TipoDocumentoRef FaturaRef IvaRef NifRef NomeRef MoradaRef Morada2Ref LocalidadeRef CodigoPostalRef EmitidoPor".Replace(" ", "}{?") + "}";
            Directory.CreateDirectory(Path.Combine(dir, "Reports"));
            // The Reprint template sits in the stubs' data folder. The second PDF below shows that
            // the reissued PMS-2 is printed with it.
            File.WriteAllText(Path.Combine(dir, "Reports", "Titulo.rpt"), "Reprint {?NrTitulo}\n" + campos);
            // A printer name unique to this run. The rendered PDFs are read from its folder under
            // the temporary path's CrystalDecisions/Printers.
            string printer = "PosDevicesTests-" + Guid.NewGuid().ToString("N"), spool = Path.Combine(Path.GetTempPath(), "CrystalDecisions", "Printers", printer);
            // PMS-2's tariff and ticket type have no template here: its print fails.
            var cmd = new ACommandPrinter
            {
                etype = SmartTermModel.CommandType.Titulos, strUtilizador = "Ana",
                listTemplates = new List<ATemplateTitulos> { new ATemplateTitulos { nIDTarifa = 901, nIDTipoTitulo = 71, bTemplate = Encoding.UTF8.GetBytes("Original {?NrTitulo}\n" + campos) } },
                listTitulos = new List<AImprimirTitulo> { new AImprimirTitulo { strIDTitulo = "PMS-1", nIDTarifa = 901, nIDTipoTitulo = 71 }, new AImprimirTitulo { strIDTitulo = "PMS-2", nIDTarifa = 902, nIDTipoTitulo = 72 } }
            };
            AServicePrinter.strImpressoraBilhetes = printer;
            // The marking service is the PrintMarkServer stub hosted by AspNetHost on a free port,
            // with its data in dir.
            AServicePrinter.strUrlSmartTicket = "http://127.0.0.1:" + Start("AspNetHost", Path.Combine(DatabaseFixture.Root, "stubs/PrintMarkServer"));

            AServicePrinter.OnProcessarCommand(JsonConvert.SerializeObject(cmd));

            // The files are sorted by name so that pdfs[0] and pdfs[1] line up with the first
            // print and the reprint, and they are read as code page 1252. The folder is removed at
            // once, since its path is shared across runs of the same machine.
            var pdfs = Directory.GetFiles(spool).OrderBy(f => f).Select(f => File.ReadAllText(f, Encoding.GetEncoding(1252))).ToList();
            Directory.Delete(spool, true);
            Assert.Equal(2, pdfs.Count);
            // "(text) '" is the PDF operator that shows a line of text, so each assert checks what
            // the template's first line rendered to.
            Assert.Contains("(Original PMS-1) '", pdfs[0]);
            Assert.Contains("(Reprint PMS-2) '", pdfs[1]);
            var store = new DataSet();
            store.ReadXml(Path.Combine(dir, "store.xml"), XmlReadMode.ReadSchema);
            // The marks are kept in the order received: PMS-1 printed, PMS-2 reported not printed,
            // then PMS-2 printed after the service reissued it.
            Assert.Equal(new[] { "TitulosImpresso PMS-1 Ana", "TitulosNaoImpresso PMS-2 Ana", "TitulosImpresso PMS-2 Ana" },
                store.Tables["Marcas"].Rows.Cast<DataRow>().Select(r => r["Operacao"] + " " + r["ID"] + " " + r["Utilizador"]));

            // By e-mail, a ticket of another tariff and type (as the reprint above) gets its own template, here the default one.
            var anexos = new Dictionary<string, Stream>();
            // PMS-4 has no tariff or type, so it matches the second template, which also has none,
            // instead of the 901/71 one. The final true sends the output into anexos, keyed by
            // ticket id.
            ImprimirTitulo(new List<AImprimirTitulo> { new AImprimirTitulo { strIDTitulo = "PMS-3", nIDTarifa = 901, nIDTipoTitulo = 71 }, new AImprimirTitulo { strIDTitulo = "PMS-4" } },
                new List<ATemplateTitulos> { cmd.listTemplates[0], new ATemplateTitulos { bTemplate = Encoding.UTF8.GetBytes("Email {?NrTitulo}\n" + campos) } }, "", "Ana", "", true, ref anexos);
            Assert.Contains("(Email PMS-4) '", new StreamReader(anexos["PMS-4"], Encoding.GetEncoding(1252)).ReadToEnd());
        }
    }
}
