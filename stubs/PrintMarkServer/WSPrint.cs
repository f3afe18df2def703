// Stand-in for the point of sale's print-marking service (pos/WSPrint.asmx) that 003's print
// agent reports to through SmartProcessor.WSPrinter.WSPrint; that server is not in this repo.
// Only the operations the client calls. It records every mark in the folder named by
// PRINTMARK_DATA (default <temp>/PrintMarkServer): store.xml, table Marcas (Operacao, ID,
// Utilizador, DataHora) as a DataSet with schema. TitulosNaoImpresso re-issues, as a ticket print
// command (the JSON of 003's ACommandPrinter), the tickets asked for that it has no
// TitulosImpresso mark for, printed with its own ticket template Reports/Titulo.rpt of that folder.
// Served by stubs/AspNetHost.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web.Services;

namespace PrintMarkServer
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(Name = "WSPrintSoap")]
    public class WSPrint : WebService
    {
        static readonly object sync = new object();

        static string DataDir => Environment.GetEnvironmentVariable("PRINTMARK_DATA") ?? Path.Combine(Path.GetTempPath(), "PrintMarkServer");
        static string StoreFile => Path.Combine(DataDir, "store.xml");

        static DataTable Marcas()
        {
            var store = new DataSet("Store");
            if (File.Exists(StoreFile))
                store.ReadXml(StoreFile, XmlReadMode.ReadSchema);
            if (!store.Tables.Contains("Marcas"))
                store.Tables.Add("Marcas").Columns.AddRange(new[] { new DataColumn("Operacao"), new DataColumn("ID"), new DataColumn("Utilizador"), new DataColumn("DataHora", typeof(DateTime)) });
            return store.Tables["Marcas"];
        }

        static void Marcar(DataTable marcas, string operacao, IEnumerable<string> ids, string utilizador)
        {
            foreach (string id in ids)
                marcas.Rows.Add(operacao, id, utilizador, DateTime.Now);
            Directory.CreateDirectory(DataDir);
            marcas.DataSet.WriteXml(StoreFile, XmlWriteMode.WriteSchema);
        }

        [WebMethod]
        public void DocumentosImpresso(string[] listIDDocumentos, string strUtilizador)
        {
            lock (sync)
                Marcar(Marcas(), "DocumentosImpresso", listIDDocumentos ?? new string[0], strUtilizador);
        }

        [WebMethod]
        public void TitulosImpresso(string[] listIDTitulos, string strUtilizador)
        {
            lock (sync)
                Marcar(Marcas(), "TitulosImpresso", listIDTitulos ?? new string[0], strUtilizador);
        }

        [WebMethod]
        public string TitulosNaoImpresso(string[] listIDTitulos, string strUtilizador)
        {
            List<string> ids;
            lock (sync)
            {
                DataTable marcas = Marcas();
                var impressos = new HashSet<string>(marcas.Rows.Cast<DataRow>().Where(r => (string)r["Operacao"] == "TitulosImpresso").Select(r => (string)r["ID"]));
                ids = (listIDTitulos ?? new string[0]).Where(id => !impressos.Contains(id)).Distinct().ToList();
                Marcar(marcas, "TitulosNaoImpresso", ids, strUtilizador);
            }
            string template = Path.Combine(DataDir, "Reports", "Titulo.rpt");
            var templates = new List<object>();
            if (File.Exists(template))
                templates.Add(new { nIDTarifa = 0, nIDTipoTitulo = 0, bTemplate = Convert.ToBase64String(File.ReadAllBytes(template)) });
            return new JavaScriptSerializer().Serialize(new
            {
                etype = 0,
                strUtilizador,
                listTitulos = ids.Select(id => new { strIDTitulo = id }),
                listTemplates = templates
            });
        }
    }
}
