// Stand-in for the central sync server (wssmartticketsync.asmx) that 003's ASync talks to
// through SmartProcessor.WSSync.WSSmartTicketSync; that server is not in this repo. Only the
// operations the client calls. The central server is a SmartTicket database: its data is in the
// SQL Server database of the connection string SYNCSERVER_SQL (e.g. stubs/SqlServer, made by 003's
// UpdateDatabase), and the schema it hands out is 003's smartticket.xml (copied into bin/).
// Served by stubs/AspNetHost.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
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

        static SqlConnection Open()
        {
            SqlConnection myConn = new SqlConnection(Environment.GetEnvironmentVariable("SYNCSERVER_SQL"));
            myConn.Open();
            return myConn;
        }

        static string QuoteName(string strNome)
        {
            return "[" + strNome.Replace("]", "]]") + "]";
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
            return File.ReadAllText(Path.Combine(HttpRuntime.BinDirectory, "smartticket.xml"));
        }

        /// <summary>The table; for CUSTOM, with the filter given (" WHERE …") appended as given.</summary>
        [WebMethod]
        public DataTable GetTabelaTotal(string strToken, string strTabela, string strTipo, string strFiltro)
        {
            Check(strToken);
            if (!string.IsNullOrEmpty(strTipo) && strTipo != "CUSTOM")
                throw new SoapException("Filtro não suportado: " + strTipo, SoapException.ServerFaultCode);
            DataTable dtTabela = new DataTable(strTabela);
            using (SqlConnection myConn = Open())
                new SqlDataAdapter("SELECT * FROM " + QuoteName(strTabela) + (strTipo == "CUSTOM" ? strFiltro : ""), myConn).Fill(dtTabela);
            return dtTabela;
        }

        /// <summary>Updates each row by its key, or inserts it; gives back the keys it stored.</summary>
        [WebMethod]
        public string[] POST_REGISTOS(DataTable dtTabela, string strIDChave)
        {
            List<string> lIds = new List<string>();
            List<string> lCampos = dtTabela.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            string strQuery = "UPDATE " + QuoteName(dtTabela.TableName) + " SET " + string.Join(",", lCampos.Select((c, i) => QuoteName(c) + "=@p" + i))
                + " WHERE " + QuoteName(strIDChave) + "=@ID IF @@ROWCOUNT = 0 INSERT INTO " + QuoteName(dtTabela.TableName)
                + "(" + string.Join(",", lCampos.Select(QuoteName)) + ") VALUES(" + string.Join(",", lCampos.Select((c, i) => "@p" + i)) + ")";
            using (SqlConnection myConn = Open())
                foreach (DataRow row in dtTabela.Rows)
                {
                    SqlCommand cmd = new SqlCommand(strQuery, myConn);
                    for (int i = 0; i < lCampos.Count; i++)
                        cmd.Parameters.AddWithValue("@p" + i, row[i]);
                    cmd.Parameters.AddWithValue("@ID", row[strIDChave]);
                    cmd.ExecuteNonQuery();
                    lIds.Add(row[strIDChave].ToString());
                }
            return lIds.ToArray();
        }

        /// <summary>Runs the client's pending changes (IDSync, Query) in order up to the first that fails; gives back the IDSync of those that ran.</summary>
        [WebMethod]
        public string[] POST_REGISTOS_SYNC(DataTable dtSync)
        {
            List<string> lIds = new List<string>();
            using (SqlConnection myConn = Open())
                try
                {
                    foreach (DataRow row in dtSync.Rows)
                    {
                        new SqlCommand(row["Query"].ToString(), myConn).ExecuteNonQuery();
                        lIds.Add(row["IDSync"].ToString());
                    }
                }
                catch (SqlException) { }
            return lIds.ToArray();
        }
    }
}
