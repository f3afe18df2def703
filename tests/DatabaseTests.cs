using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using SmartProcessor;
using SmartTermModel;
using Xunit;

namespace SmartSuite.Tests
{
    [Collection("Database")]
    public class DatabaseTests
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// xUnit passes in the single fixture instance that the "Database" collection creates.
        /// </summary>
        public DatabaseTests(DatabaseFixture db) { this.db = db; }

        SqlConnection Open() => db.Open();
        static object Scalar(SqlConnection c, string sql, params object[] values) => DatabaseFixture.Scalar(c, sql, values);

        [Fact]
        public void UpdateDatabaseMakesEveryTableAndFieldOfTheShippedSchemas()
        {
            // ABraredexTime.UpdateDatabase reports the 006 schema steps that failed through this
            // list, so an empty list means all of them ran.
            Assert.Empty(db.Errors006);
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var c = Open())
            {
                // Collects every existing column as "Table.Column". The set ignores case, so a
                // difference only in case between the XML and the database still counts as a
                // match.
                using (var r = new SqlCommand("SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS", c).ExecuteReader())
                    while (r.Read()) have.Add(r.GetString(0) + "." + r.GetString(1));
                // 003 only logs what fails; its index pass runs last, first to last index.
                foreach (string ix in new[] { "IX_Titulos_Serie_Sequencia", "IX_TiposTitulo_IDFornecedor" })
                    Assert.Equal(1, Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM sys.indexes WHERE name=@p0", ix)));
            }
            // Starts with every field that either shipped XML declares. Removing those the
            // database has leaves only the fields that were never created.
            var missing = new List<string>();
            foreach (string xml in new[] { "003_SmartProcessor/smartticket.xml", "006_SmartTermModel/smartterminal.xml" })
            {
                var doc = new XmlDocument();
                doc.Load(Path.Combine(DatabaseFixture.Root, xml));
                // The XPath is relative to the document, so it finds fields only when the root
                // element is Tabelas.
                foreach (XmlElement f in doc.SelectNodes("Tabelas/Tabela/Campo"))
                    missing.Add(((XmlElement)f.ParentNode).GetAttribute("Nome") + "." + f.GetAttribute("Nome"));
            }
            missing.RemoveAll(have.Contains);
            Assert.Empty(missing);
        }

        [Fact]
        public void RegistrySettingsGiveAConnectionThatOpens()
        {
            string s = ASmartProcessorObjects.GetConnectionString();
            // The password the fixture stored encrypted in the registry has to come back decrypted
            // here. Contains lets GetConnectionString add further settings around this fragment.
            Assert.Contains("Server=127.0.0.1," + db.Port + ";user id=sa;Password=" + DatabaseFixture.Password + ";Database=smartticket;", s);
            using (var c = new SqlConnection(s))
            {
                c.Open();
                Assert.Equal(1, Convert.ToInt32(new SqlCommand("SELECT 1", c).ExecuteScalar()));
            }
        }

        [Fact]
        public void PosListsTheActiveEventAndItsValidRate()
        {
            DateTime d = DateTime.Today;
            using (var c = Open())
            {
                // Entity 71 gets three events. Only "Museu" is both active and valid today,
                // because "Fechado" is inactive and "Passado" ended yesterday. TarifasPorData 0
                // marks a plain event, not one with rates by date.
                const string ev = "INSERT INTO Eventos(Descricao,Ativo,DataInicio,DataFim,IDEntidade,IDTipoEvento,TarifasPorData) VALUES(@p0,@p1,@p2,@p3,71,1,0); SELECT CAST(SCOPE_IDENTITY() AS int)";
                int id = Convert.ToInt32(Scalar(c, ev, "Museu", true, d.AddDays(-1), d.AddDays(1)));
                Scalar(c, ev, "Fechado", false, d.AddDays(-1), d.AddDays(1));
                Scalar(c, ev, "Passado", true, d.AddDays(-9), d.AddDays(-1));
                // Of the three rates, only "Adulto" is both active and in its validity window.
                // ValidadeHoraInicio on 1900-01-01 is a time of day of 00:00.
                const string rate = "INSERT INTO Tarifas(IDEvento,Descricao,Ativa,ValidadeDataInicio,ValidadeDataFim,ValidadeHoraInicio) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)";
                Scalar(c, rate, id, "Adulto", true, d.AddDays(-1), d.AddDays(1), new DateTime(1900, 1, 1));
                Scalar(c, rate, id, "Inativa", false, d.AddDays(-1), d.AddDays(1), new DateTime(1900, 1, 1));
                Scalar(c, rate, id, "Expirada", true, d.AddDays(-9), d.AddDays(-1), new DateTime(1900, 1, 1));

                DataTable eventos = APos.GetEventos(c, 71, "Administrador", 0);
                // Each row is flattened into an [ID, Descricao] pair, so the assertion requires
                // exactly one row and checks both its id and its name.
                Assert.Equal(new object[] { id, "Museu" }, eventos.Rows.Cast<DataRow>().SelectMany(r => new[] { Convert.ToInt32(r["ID"]), r["Descricao"] }));
                DataTable tarifas = APos.GetTarifas(c, id, "Administrador", 0, DateTime.Now, out bool bPorData);
                Assert.False(bPorData);
                Assert.Equal(new[] { "Adulto" }, tarifas.Rows.Cast<DataRow>().Select(r => (string)r["Descricao"]));
            }
        }

        [Fact]
        public void SessionFaresOfAnEventByDateAreListedForTodaysWeekday()
        {
            DateTime d = DateTime.Today;
            using (var c = Open())
            {
                // No IDEntidade is given here, so this event stays out of the entity 71 listing
                // above.
                int ev = DatabaseFixture.Insert(c, "INSERT INTO Eventos(Descricao,Ativo,TarifasPorData) VALUES('Cinema',1,1)");
                // One rate each for today and tomorrow, with only that weekday's column set to 1
                // (the column name is DayOfWeek, for example Monday). Each rate then gets one
                // session at 23:59:59. The inner Insert supplies the rate id that the session
                // insert uses as @p0, and ts keeps the session ids.
                int[] ts = new[] { d, d.AddDays(1) }.Select(dia => DatabaseFixture.Insert(c, "INSERT INTO TarifasSessoes(IDTarifa,HoraInicio) VALUES(@p0,@p1)",
                    DatabaseFixture.Insert(c, "INSERT INTO Tarifas(IDEvento,Descricao,Ativa,ValidadeDataInicio,ValidadeDataFim,ValidadeHoraInicio," + dia.DayOfWeek + ") VALUES(@p0,@p1,1,@p2,@p3,@p4,1)",
                        ev, dia.DayOfWeek.ToString(), d.AddDays(-1), d.AddDays(1), new DateTime(1900, 1, 1)), new DateTime(1900, 1, 1, 23, 59, 59))).ToArray();

                DataTable tarifas = APos.GetTarifas(c, ev, "Administrador", 0, DateTime.Now, out bool bPorData);
                Assert.True(bPorData);
                int tf = Convert.ToInt32(Scalar(c, "SELECT IDTarifa FROM TarifasSessoes WHERE IDTarifaSessao=@p0", ts[0]));
                // Only today's weekday rate is listed. Its ID reads "IDTarifa|IDTarifaSessao" and
                // its Descricao is the rate name plus the session time without seconds. For
                // example, rate 12 with session 4 on a Monday gives "12|4 Monday 23:59".
                Assert.Equal(new[] { tf + "|" + ts[0] + " " + d.DayOfWeek + " 23:59" }, tarifas.Rows.Cast<DataRow>().Select(r => r["ID"] + " " + r["Descricao"]));
            }
        }

        [Fact]
        public void InserirStoresTheTicketUnderTheNextNumberOfItsSeries()
        {
            var e = new AEmissor { obPontoVenda = new APos.PontoVenda { nIDEntidade = 71, strUtilizador = "Administrador", strPontoVenda = "Bilheteira", listZonasAcesso = new List<int>() } };
            var t = new ATitulo { nIDTarifa = 5, nIDTarifaLinha = 9, nSaldo = 1, strTarifa = "Adulto", strTipoTitulo = "Entrada", eTipoProdutoSaft = TipoProdutoSaft.Servico, dTaxaIva = 23, ValorUnitario = 10m, strTipoPagamento = "Numerario" };
            using (var c = Open())
            {
                // Each call stores the next number of series "TST" and returns "TST-n". Because
                // the database is fresh for the run and no other test uses this series, the first
                // call gets 1.
                Assert.Equal("TST-1", AProcessarTitulos.Inserir(c.CreateCommand(), t, e, "", "", "TST", false, false, "1000-001"));
                Assert.Equal("TST-2", AProcessarTitulos.Inserir(c.CreateCommand(), t, e, "", "", "TST", false, false, "1000-001"));
                var q = new SqlCommand("SELECT Sequencia, Saldo, Valor, ValorIVA, Tarifa, PontoVenda, CodigoPostal FROM Titulos WHERE IDTitulo=@p0", c);
                q.Parameters.AddWithValue("@p0", "TST-2");
                using (var r = q.ExecuteReader())
                {
                    Assert.True(r.Read());
                    // Valor is the unit price plus 23% VAT: 10 × 1.23 = 12.30, of which ValorIVA
                    // is 2.30. Sequencia 2 matches the second call, and Saldo, Tarifa, PontoVenda
                    // and the postal code come from the ticket and the emitter.
                    Assert.Equal(new object[] { 2, 1, 12.30m, 2.30m, "Adulto", "Bilheteira", "1000-001" }, Enumerable.Range(0, 7).Select(i => r.GetValue(i)));
                }
                // Its cash line, sign 'C'.
                Assert.Equal(12.30m, Scalar(c, "SELECT Valor FROM CaixasLinhas WHERE CodOrigem=@p0 AND Sinal=@p1", "TST-2", "C"));
            }
        }
    }
}
