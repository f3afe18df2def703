// Stand-in for the central sync server (wssmartticketsync.asmx) that 003's ASync talks to
// through SmartProcessor.WSSync.WSSmartTicketSync; that server is not in this repo. Only the
// operations the client calls. Its data lives in the folder named by SYNCSERVER_DATA (default
// <temp>/SyncServer): schema.xml, the Tabelas/Tabela/Campo schema it hands out, and store.xml,
// its tables as a DataSet with schema. Served by stubs/AspNetHost.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace SyncServer
{
    [XmlType(Namespace = "http://tempuri.org/")]
    public class Token
    {
        public string strToken { get; set; }
    }

    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(Name = "WSSmartTicketSyncSoap")]
    public class WSSmartTicketSync : WebService
    {
        static readonly object sync = new object();
        static readonly HashSet<string> tokens = new HashSet<string>();
        static DataSet store;

        static string DataDir => Environment.GetEnvironmentVariable("SYNCSERVER_DATA") ?? Path.Combine(Path.GetTempPath(), "SyncServer");
        static string StoreFile => Path.Combine(DataDir, "store.xml");

        static DataSet Store()
        {
            if (store == null)
            {
                store = new DataSet("Store");
                if (File.Exists(StoreFile))
                    store.ReadXml(StoreFile, XmlReadMode.ReadSchema);
            }
            return store;
        }

        static void Save()
        {
            Directory.CreateDirectory(DataDir);
            store.WriteXml(StoreFile, XmlWriteMode.WriteSchema);
        }

        static void Check(string strToken)
        {
            lock (sync)
                if (strToken == null || !tokens.Contains(strToken))
                    throw new SoapException("Token inválido", SoapException.ServerFaultCode);
        }

        /// <summary>The daily password is "SmartTicketWS" + UTC yyyyMMdd, reversed; otherwise an empty token.</summary>
        [WebMethod]
        public Token GetToken(string strUsername, string strPassword)
        {
            string strDiaria = new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray());
            if (strUsername != "SmartTicketWS" || strPassword != strDiaria)
                return new Token { strToken = "" };
            string strToken = Guid.NewGuid().ToString("N");
            lock (sync)
                tokens.Add(strToken);
            return new Token { strToken = strToken };
        }

        [WebMethod]
        public string GetXmlSchema(string strToken)
        {
            Check(strToken);
            return File.ReadAllText(Path.Combine(DataDir, "schema.xml"));
        }

        /// <summary>The whole table; a table it does not hold comes back empty. SQL filters (CUSTOM) are not run.</summary>
        [WebMethod]
        public DataTable GetTabelaTotal(string strToken, string strTabela, string strTipo, string strFiltro)
        {
            Check(strToken);
            if (!string.IsNullOrEmpty(strTipo) || !string.IsNullOrEmpty(strFiltro))
                throw new SoapException("Filtro não suportado: " + strTipo, SoapException.ServerFaultCode);
            lock (sync)
                return Store().Tables.Contains(strTabela) ? Store().Tables[strTabela].Copy() : new DataTable(strTabela);
        }

        /// <summary>Adds or replaces each row by its key; gives back the keys it stored.</summary>
        [WebMethod]
        public string[] POST_REGISTOS(DataTable dtTabela, string strIDChave)
        {
            return Merge(dtTabela, dtTabela.TableName, strIDChave);
        }

        /// <summary>Appends the client's pending changes (IDSync, Query) to its Sync table, as received; gives back their IDSync.</summary>
        [WebMethod]
        public string[] POST_REGISTOS_SYNC(DataTable dtSync)
        {
            return Merge(dtSync, "Sync", null);
        }

        static string[] Merge(DataTable dtTabela, string strTabela, string strIDChave)
        {
            List<string> lIds = new List<string>();
            lock (sync)
            {
                DataTable dtStore = Store().Tables.Contains(strTabela) ? Store().Tables[strTabela] : Store().Tables.Add(strTabela);
                foreach (DataColumn c in dtTabela.Columns)
                    if (!dtStore.Columns.Contains(c.ColumnName))
                        dtStore.Columns.Add(c.ColumnName, c.DataType);
                foreach (DataRow row in dtTabela.Rows)
                {
                    string strID = row[strIDChave ?? "IDSync"].ToString();
                    DataRow drStore = strIDChave == null ? null : dtStore.Rows.Cast<DataRow>().FirstOrDefault(x => x[strIDChave].ToString() == strID);
                    if (drStore == null)
                        dtStore.Rows.Add(drStore = dtStore.NewRow());
                    foreach (DataColumn c in dtTabela.Columns)
                        drStore[c.ColumnName] = row[c];
                    lIds.Add(strID);
                }
                Save();
            }
            return lIds.ToArray();
        }
    }
}
