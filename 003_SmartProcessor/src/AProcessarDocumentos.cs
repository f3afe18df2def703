/*
 * Builds print commands for sales documents and cash-register closings, and prints closing reports
 * locally through Crystal Reports. GerarImpressaoDocumento sorts document IDs by their two-letter
 * type prefix and builds each printable document on parallel threads. It attaches a report
 * template, which a per-point-of-sale template from the database can override, then writes one log
 * entry per document in input order. The ImprimirFechoCaixa overload that takes a connection, and
 * ImprimirFechosEntreDatas, fill an AImprimirFechoCaixa with totals per payment type.
 * GerarImpressaoRelatorio serialises that object to JSON with a template and sends it to the
 * address in the login data. AbrirGaveta sends the same kind of command with every field blank.
 */
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Newtonsoft.Json;
using SmartTermModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SmartProcessor
{
    public partial class AProcessarDocumentos
    {

        /// <summary>
        /// Returns one ACommandPrinter holding every FT, NC, FS, PF, NE, GT, GD, GC and GA document
        /// from the list, plus the template bytes, or null for an empty list. The int i is only
        /// passed through to the builder methods. A prefix that is not a TipoDocumentoSaft member
        /// makes Enum.Parse throw. Inside Parallel.ForEach that throw surfaces as an
        /// AggregateException, and then no template is read and no log is written.
        /// </summary>
        public static ACommandPrinter GerarImpressaoDocumento(SqlConnection myConn, List<string> listIDDocumentos, string strPath, int nIDPontoVenda, string strUtilizador, Operacao op, string strMotivo, PrinterFormat eFormato, int i)
        {
            // An empty list returns before any template file is read or any log row is written.
            if (listIDDocumentos.Count == 0)
            {
                return null;
            }
            ACommandPrinter cmdDocumentos = new ACommandPrinter();
            cmdDocumentos.etype = SmartTermModel.CommandType.Documento;
            cmdDocumentos.listDocumentos = new List<AImprimirDocumento>();
            cmdDocumentos.strUtilizador = strUtilizador;
            // Any PF or NE document in the batch makes the whole batch A4, decided before the
            // parallel loop so every document and the template below use the same format.
            if (listIDDocumentos.Any(s => s.StartsWith("PF", StringComparison.Ordinal) || s.StartsWith("NE", StringComparison.Ordinal)))
            {
                eFormato = PrinterFormat.FormatoA4;
            }
            cmdDocumentos.ePrinterFormat = eFormato;

            // Templates are always read from the "pos" tree. For example, "C:\app\backoffice"
            // becomes "C:\app\pos", and "C:\site" becomes "C:\site\pos". The Contains checks are
            // ordinal and case-sensitive.
            if (strPath.Contains("backoffice"))
            {
                strPath = strPath.Replace(@"backoffice", @"pos");
            }
            if (!strPath.Contains("pos"))
            {
                strPath += "\\pos";
            }
            // Each builder call runs inside the lock, so builds never overlap across threads, and
            // the shared myConn is used by one build at a time. The order of listDocumentos
            // follows the order in which threads take the lock, not the input order.
            Parallel.ForEach(listIDDocumentos.AsEnumerable(), strIDDocumento =>
            {
                // Only the first two characters select the type. For example, "FT A/15" gives
                // "FT". An ID shorter than two characters makes Substring throw.
                switch ((TipoDocumentoSaft)Enum.Parse(typeof(TipoDocumentoSaft), strIDDocumento.Substring(0, 2)))
                {
                    case TipoDocumentoSaft.FT:
                    case TipoDocumentoSaft.NC:
                    case TipoDocumentoSaft.FS:
                        lock (cmdDocumentos.listDocumentos)
                        {
                            cmdDocumentos.listDocumentos.Add(ImprimirFatura(myConn, strIDDocumento, op, i, eFormato));
                        }
                        break;
                    case TipoDocumentoSaft.PF:
                    case TipoDocumentoSaft.NE:
                        // eFormato is already A4 here, set before the loop. Once any PF or NE
                        // document is in the list, the template chosen below is the A4 one, even
                        // for the other documents in the batch.
                        lock (cmdDocumentos.listDocumentos)
                        {
                            cmdDocumentos.listDocumentos.Add(ImprimirConferencia(myConn, strIDDocumento, op, i, eFormato));
                        }
                        break;
                    case TipoDocumentoSaft.GT:
                    case TipoDocumentoSaft.GD:
                    case TipoDocumentoSaft.GC:
                    case TipoDocumentoSaft.GA:
                        lock (cmdDocumentos.listDocumentos)
                        {
                            cmdDocumentos.listDocumentos.Add(ImprimirTransporte(myConn, strIDDocumento, op, i, eFormato));
                        }
                        break;
                    // RG entries, and any other parsed type not listed, add nothing to the
                    // command.
                    case TipoDocumentoSaft.RG:
                        break;
                    default:
                        break;
                }
            }); 

            // The file template is loaded first as the default and is replaced below only when the
            // point of sale has a non-null template in the database. The file is therefore read in
            // every case, and File.ReadAllBytes throws if it is missing.
            string sql = "SELECT TOP 1 TemplateDocumento FROM PontosVenda WHERE IDPontoVenda=@IDPontoVenda AND TemplateDocumento IS NOT NULL";
            if (eFormato == PrinterFormat.FormatoA4)
            {
                sql = "SELECT TOP 1 TemplateDocumentoA4 FROM PontosVenda WHERE IDPontoVenda=@IDPontoVenda AND TemplateDocumentoA4 IS NOT NULL";

                // With strPath "C:\app\pos", this reads "C:\app\pos\Reports\DocumentoA4.rpt".
                cmdDocumentos.bTemplateFatura = File.ReadAllBytes(string.Format(@"{0}\Reports\DocumentoA4.rpt", strPath));


            }
            else            {

                cmdDocumentos.bTemplateFatura = File.ReadAllBytes(string.Format(@"{0}\Reports\Documento.rpt", strPath));


            }
            SqlCommand myCmdTemplate = new SqlCommand(sql, myConn);
            myCmdTemplate.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
            // ExecuteScalar returns null when no row matches, and the default file template then
            // stays. A stored value is cast straight to byte[].
            object objTemplate = myCmdTemplate.ExecuteScalar();
            if (objTemplate != null && objTemplate != DBNull.Value)
            {
                cmdDocumentos.bTemplateFatura = (byte[])objTemplate;
            }

            // Logging runs on this thread, after every document has been built, in the same order
            // as the input list. A log is therefore written only when the whole batch has built
            // without an exception.
            foreach (string strIDDocumento in listIDDocumentos)
            {
                switch ((TipoDocumentoSaft)Enum.Parse(typeof(TipoDocumentoSaft), strIDDocumento.Substring(0, 2)))
                {
                    case TipoDocumentoSaft.FT:
                    case TipoDocumentoSaft.NC:
                    case TipoDocumentoSaft.FS:
                        AddLog(myConn, strIDDocumento, strUtilizador, op, strMotivo);
                        break;
                    case TipoDocumentoSaft.PF:
                    case TipoDocumentoSaft.NE:
                        AddConferenciaLog(myConn, strIDDocumento, strUtilizador, op, strMotivo);
                        break;
                    case TipoDocumentoSaft.GT:
                    case TipoDocumentoSaft.GD:
                    case TipoDocumentoSaft.GC:
                    case TipoDocumentoSaft.GA:
                        AddTransporteLog(myConn, strIDDocumento, strUtilizador, op, strMotivo);
                        break;
                    // RG and other unlisted types get no log entry.
                    default:
                        break;
                }
            }           

            return cmdDocumentos;
        }

        /// <summary>
        /// Adds the payment totals of every closing whose DataFecho falls in the range, across all
        /// points of sale, because the query has no filter on point of sale. strSerie is only
        /// copied into the label. The four counters stay at "0", since no per-title totals are
        /// gathered here.
        /// </summary>
        public static AImprimirFechoCaixa ImprimirFechosEntreDatas(SqlConnection myConn, string strSerie, DateTime dtDesde, DateTime dtAte, string strUtilizador)
        {
            AImprimirFechoCaixa fecho = new AImprimirFechoCaixa();

            // The date range takes the place of the closing number in the printed IDCaixa field,
            // as "dd/MM/yyyy a dd/MM/yyyy".
            fecho.strIDCaixa = dtDesde.ToString("dd/MM/yyyy") + " a " + dtAte.ToString("dd/MM/yyyy");
            fecho.strPontoVenda = strSerie;
            fecho.strFechadoPor = strUtilizador;
            fecho.dtDataFecho = DateTime.Today;
            fecho.strTitulosEmitidos = "0";
            fecho.strTitulosDevolvidos = "0";
            fecho.strProdutosEmitidos = "0";
            fecho.strProdutosDevolvidos = "0";

            Dictionary<string, decimal> dicVendas = new Dictionary<string, decimal>();
            Dictionary<string, decimal> dicDevolucoes = new Dictionary<string, decimal>();


            DataTable dtCaixas = new DataTable();
            SqlDataAdapter myDaCaixas = new SqlDataAdapter("SELECT IDCaixa FROM Caixas WHERE DataFecho>=@Inicio AND DataFecho<@Fim AND IDCaixa>0", myConn);
            myDaCaixas.SelectCommand.Parameters.AddWithValue("@Inicio", dtDesde);
            // The end bound is exclusive and one day later, so when dtAte is at midnight, closings
            // at any time on that last day are included. If dtAte carries a time of day, the
            // cutoff moves by the same time.
            myDaCaixas.SelectCommand.Parameters.AddWithValue("@Fim", dtAte.AddDays(1));
            myDaCaixas.Fill(dtCaixas);


            foreach (DataRow rwCaixa in dtCaixas.Rows)
            {

                DataTable dtVendas = new DataTable();
                // Sums every payment row of the documents behind this closing's non-cancelled 'C'
                // lines, grouped by payment type. DISTINCT makes a document with several titles in
                // one closing count once for that closing.
                SqlDataAdapter myDaVendas = new SqlDataAdapter("SELECT SUM(dbo.DocumentosTiposPagamento.Valor) AS Valor, dbo.DocumentosTiposPagamento.TipoPagamento\r\nFROM  dbo.DocumentosTiposPagamento WHERE IDDocumento IN  (\r\nSELECT DISTINCT dbo.Titulos.IDDocumento\r\nFROM            dbo.CaixasLinhas INNER JOIN\r\n                         dbo.Titulos ON dbo.CaixasLinhas.CodOrigem = dbo.Titulos.IDTitulo\r\n\t\t\t\t\t\t WHERE IDCaixa = @IDCaixa AND(Anulada = 0) AND Sinal = 'C'  )\r\nGROUP BY dbo.DocumentosTiposPagamento.TipoPagamento\r\nORDER BY dbo.DocumentosTiposPagamento.TipoPagamento", myConn);
                myDaVendas.SelectCommand.Parameters.AddWithValue("@IDCaixa", rwCaixa["IDCaixa"]);
                myDaVendas.Fill(dtVendas);
                foreach (DataRow rwTipoPagamento in dtVendas.Rows)
                {
                    string strTipoPagamento = rwTipoPagamento["TipoPagamento"].ToString();
                    decimal dValor = Convert.ToDecimal(rwTipoPagamento["Valor"]);
                    // Adds each closing's totals into one figure per payment type. For example,
                    // cash 10 in one closing and cash 5 in the next give cash 15.
                    if (dicVendas.ContainsKey(strTipoPagamento))
                    {
                        dicVendas[strTipoPagamento] += dValor;
                    }
                    else
                    {
                        dicVendas.Add(strTipoPagamento, dValor);
                    }
                }

                DataTable dtDevolcuoes = new DataTable();
                // The WHERE clause keeps only 'D' lines, so the CASE negates every value. Lines of
                // 4 and 6 for one payment type give -10.
                SqlDataAdapter myDaDevolcuoes = new SqlDataAdapter("SELECT SUM (CASE WHEN Sinal = 'D' THEN - Valor ELSE Valor END) AS Valor, TipoPagamento\r\n                FROM dbo.CaixasLinhas WHERE IDCaixa = @IDCaixa AND (Anulada = 0) AND Sinal = 'D'  GROUP BY TipoPagamento ORDER BY TipoPagamento", myConn);
                myDaDevolcuoes.SelectCommand.Parameters.AddWithValue("@IDCaixa", rwCaixa["IDCaixa"]);
                myDaDevolcuoes.Fill(dtDevolcuoes);
                foreach (DataRow rwTipoPagamento in dtDevolcuoes.Rows)
                {
                    string strTipoPagamento = rwTipoPagamento["TipoPagamento"].ToString();
                    decimal dValor = Convert.ToDecimal(rwTipoPagamento["Valor"]);
                    if (dicDevolucoes.ContainsKey(strTipoPagamento))
                    {
                        dicDevolucoes[strTipoPagamento] += dValor;
                    }
                    else
                    {
                        dicDevolucoes.Add(strTipoPagamento, dValor);
                    }
                }
            }

            // Keys and Values of one unchanged Dictionary enumerate in matching order, so the two
            // '#' lists line up by position. For example, "MB#NU" pairs with "12.50#30.00". The
            // values use decimal.ToString with the current culture. An empty dictionary gives ""
            // here and "0.00" for the total.
            fecho.strDevolucoesTipoPagamento = String.Join("#", dicDevolucoes.Keys.ToList());
            fecho.strDevolucoesTipoPagamentoValor = String.Join("#", dicDevolucoes.Values.ToList());
            fecho.strDevolucoesTotal = dicDevolucoes.Values.ToList().Sum().ToString("0.00");

            fecho.strVendasTipoPagamento = String.Join("#", dicVendas.Keys.ToList());
            fecho.strVendasTipoPagamentoValor = String.Join("#", dicVendas.Values.ToList());
            fecho.strVendasTotal = dicVendas.Values.ToList().Sum().ToString("0.00");
            // Math.Abs makes the sign of the returns total irrelevant. Sales of 100 and returns of
            // -20 give "80.00€".
            fecho.strSaldo = (dicVendas.Values.ToList().Sum() - Math.Abs(dicDevolucoes.Values.ToList().Sum())).ToString("0.00") + "€";
            return fecho;
        }

        /// <summary>
        /// Builds the figures for one closing. Four scalar sums of Titulos.Saldo split the titles
        /// by Eliminado (0 counts as issued, 1 as returned) and by whether the title type is 'P'.
        /// The payment breakdown that follows mirrors ImprimirFechosEntreDatas for a single
        /// closing.
        /// </summary>
        public static AImprimirFechoCaixa ImprimirFechoCaixa(SqlConnection myConn, int nIDCaixa, string strPontoVenda)
        {
            AImprimirFechoCaixa fecho = new AImprimirFechoCaixa();

            fecho.strIDCaixa = nIDCaixa.ToString();
            SqlCommand myCmdTitulosEmitidos = new SqlCommand("SELECT SUM(dbo.Titulos.Saldo) AS TituloEmitidos FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo WHERE (dbo.Titulos.Eliminado = 0) AND(dbo.Titulos.NumCaixa = @IDCaixa) AND (dbo.TiposTitulo.Tipo <> 'P')", myConn);
            myCmdTitulosEmitidos.Parameters.AddWithValue("@IDCaixa", nIDCaixa);
            object objTitulosEmitidos = myCmdTitulosEmitidos.ExecuteScalar();
            SqlCommand myCmdTitulosDevolvidos = new SqlCommand("SELECT SUM(dbo.Titulos.Saldo) AS TituloEmitidos FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo WHERE (dbo.Titulos.Eliminado = 1) AND(dbo.Titulos.NumCaixa = @IDCaixa) AND (dbo.TiposTitulo.Tipo <> 'P')", myConn);
            myCmdTitulosDevolvidos.Parameters.AddWithValue("@IDCaixa", nIDCaixa);
            object objTitulosDevolvidos = myCmdTitulosDevolvidos.ExecuteScalar();

            SqlCommand myCmdProdutosEmitidos = new SqlCommand("SELECT SUM(dbo.Titulos.Saldo) AS TituloEmitidos FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo WHERE (dbo.Titulos.Eliminado = 0) AND(dbo.Titulos.NumCaixa = @IDCaixa) AND (dbo.TiposTitulo.Tipo = 'P')", myConn);
            myCmdProdutosEmitidos.Parameters.AddWithValue("@IDCaixa", nIDCaixa);
            object objProdutosEmitidos = myCmdProdutosEmitidos.ExecuteScalar();
            SqlCommand myCmdProdutosDevolvidos = new SqlCommand("SELECT SUM(dbo.Titulos.Saldo) AS TituloEmitidos FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo WHERE (dbo.Titulos.Eliminado = 1) AND(dbo.Titulos.NumCaixa = @IDCaixa) AND (dbo.TiposTitulo.Tipo = 'P')", myConn);
            myCmdProdutosDevolvidos.Parameters.AddWithValue("@IDCaixa", nIDCaixa);
            object objProdutosDevolvidos = myCmdProdutosDevolvidos.ExecuteScalar();


            // SUM over no rows returns DBNull, which shows as "0". Other values use the culture's
            // default decimal text.
            fecho.strTitulosEmitidos = objTitulosEmitidos == null || objTitulosEmitidos == DBNull.Value ? "0" : objTitulosEmitidos.ToString();
            fecho.strTitulosDevolvidos = objTitulosDevolvidos == null || objTitulosDevolvidos == DBNull.Value ? "0" : objTitulosDevolvidos.ToString();
            fecho.strProdutosEmitidos = objProdutosEmitidos == null || objProdutosEmitidos == DBNull.Value ? "0" : objProdutosEmitidos.ToString();
            fecho.strProdutosDevolvidos = objProdutosDevolvidos == null || objProdutosDevolvidos == DBNull.Value ? "0" : objProdutosDevolvidos.ToString();

            Dictionary<string, decimal> dicVendas = new Dictionary<string, decimal>();
            Dictionary<string, decimal> dicDevolucoes = new Dictionary<string, decimal>();

            DataTable dt = new DataTable();
            // Only the first non-cancelled line with a positive Valor supplies FechadoPor and
            // DataFecho. When no such line exists, the payment breakdown is skipped entirely:
            // FechadoPor and dtDataFecho keep the object's defaults, the lists are "", the totals
            // are "0.00" and the balance is "0.00€".
            SqlDataAdapter myDa = new SqlDataAdapter("SELECT  dbo.Caixas.FechadoPor, dbo.Caixas.DataFecho FROM  dbo.CaixasLinhas INNER JOIN dbo.Caixas ON dbo.CaixasLinhas.IDCaixa = dbo.Caixas.IDCaixa\r\nWHERE (dbo.CaixasLinhas.Anulada = 0) AND dbo.Caixas.IDCaixa=@IDCaixa AND Valor>0", myConn);
            myDa.SelectCommand.Parameters.AddWithValue("@IDCaixa", nIDCaixa);
            myDa.Fill(dt);

            if (dt.Rows.Count > 0)
            {
                fecho.strFechadoPor = dt.Rows[0]["FechadoPor"] == DBNull.Value ? "" : dt.Rows[0]["FechadoPor"].ToString();
                // A null DataFecho becomes a fixed placeholder date instead of throwing in
                // Convert.ToDateTime.
                fecho.dtDataFecho = dt.Rows[0]["DataFecho"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dt.Rows[0]["DataFecho"]);

                DataTable dtVendas = new DataTable();
                SqlDataAdapter myDaVendas = new SqlDataAdapter("SELECT SUM(dbo.DocumentosTiposPagamento.Valor) AS Valor, dbo.DocumentosTiposPagamento.TipoPagamento\r\nFROM  dbo.DocumentosTiposPagamento WHERE IDDocumento IN  (\r\nSELECT DISTINCT dbo.Titulos.IDDocumento\r\nFROM            dbo.CaixasLinhas INNER JOIN\r\n                         dbo.Titulos ON dbo.CaixasLinhas.CodOrigem = dbo.Titulos.IDTitulo\r\n\t\t\t\t\t\t WHERE IDCaixa = @IDCaixa AND(Anulada = 0) AND Sinal = 'C'  )\r\nGROUP BY dbo.DocumentosTiposPagamento.TipoPagamento\r\nORDER BY dbo.DocumentosTiposPagamento.TipoPagamento", myConn);
                myDaVendas.SelectCommand.Parameters.AddWithValue("@IDCaixa", nIDCaixa);
                myDaVendas.Fill(dtVendas);
                foreach (DataRow rwTipoPagamento in dtVendas.Rows)
                {
                    string strTipoPagamento = rwTipoPagamento["TipoPagamento"].ToString();
                    decimal dValor = Convert.ToDecimal(rwTipoPagamento["Valor"]);
                    if (dicVendas.ContainsKey(strTipoPagamento))
                    {
                        dicVendas[strTipoPagamento] += dValor;
                    }
                    else
                    {
                        dicVendas.Add(strTipoPagamento, dValor);
                    }
                }

                DataTable dtDevolcuoes = new DataTable();
                SqlDataAdapter myDaDevolcuoes = new SqlDataAdapter("SELECT SUM (CASE WHEN Sinal = 'D' THEN - Valor ELSE Valor END) AS Valor, TipoPagamento\r\n                FROM dbo.CaixasLinhas WHERE IDCaixa = @IDCaixa AND (Anulada = 0) AND Sinal = 'D'  GROUP BY TipoPagamento ORDER BY TipoPagamento", myConn);
                myDaDevolcuoes.SelectCommand.Parameters.AddWithValue("@IDCaixa", nIDCaixa);
                myDaDevolcuoes.Fill(dtDevolcuoes);
                foreach (DataRow rwTipoPagamento in dtDevolcuoes.Rows)
                {
                    string strTipoPagamento = rwTipoPagamento["TipoPagamento"].ToString();
                    decimal dValor = Convert.ToDecimal(rwTipoPagamento["Valor"]);
                    if (dicDevolucoes.ContainsKey(strTipoPagamento))
                    {
                        dicDevolucoes[strTipoPagamento] += dValor;
                    }
                    else
                    {
                        dicDevolucoes.Add(strTipoPagamento, dValor);
                    }
                }
            }
            fecho.strDevolucoesTipoPagamento = String.Join("#", dicDevolucoes.Keys.ToList());
            fecho.strDevolucoesTipoPagamentoValor = String.Join("#", dicDevolucoes.Values.ToList());
            fecho.strDevolucoesTotal = dicDevolucoes.Values.ToList().Sum().ToString("0.00");

            fecho.strVendasTipoPagamento = String.Join("#", dicVendas.Keys.ToList());
            fecho.strVendasTipoPagamentoValor = String.Join("#", dicVendas.Values.ToList());
            fecho.strVendasTotal = dicVendas.Values.ToList().Sum().ToString("0.00");
            fecho.strSaldo = (dicVendas.Values.ToList().Sum() - Math.Abs(dicDevolucoes.Values.ToList().Sum())).ToString("0.00") + "€";
            fecho.strPontoVenda = strPontoVenda;

            return fecho;
        }


        /// <summary>
        /// Sends a closing report to the printer integrator instead of printing here. dicLogin must
        /// hold "Entidade", "remote_addr", "Nome", "GUID" and "URLPrinterServer". A missing key
        /// throws KeyNotFoundException before anything is sent, and a null value throws on
        /// ToString.
        /// </summary>
        public static void GerarImpressaoRelatorio(SqlConnection myConn, AImprimirFechoCaixa obFechoCaixa, string strPath, Dictionary<string, object> dicLogin, string strReport)
        {
            string strEntidade = dicLogin["Entidade"].ToString();
            string strIPIntegrator = dicLogin["remote_addr"].ToString();

            ASmartProcessorObjects.WriteErrorInLog("GerarImpressaoRelatorio:" + dicLogin["remote_addr"].ToString() + " | "+ strReport);

            ACommandPrinter cmd = new ACommandPrinter();
            cmd.etype = SmartTermModel.CommandType.FechoCaixa;
            cmd.obFechoCaixa = obFechoCaixa;
            cmd.strUtilizador = dicLogin["Nome"].ToString();
            if (!strPath.Contains("pos"))
            {
                strPath += "\\pos";
            }
            // strReport comes from the caller, so ObterCaminhoRelatorio resolves it and throws
            // ArgumentException before any file is read if it points outside the Reports folder.
            cmd.bTemplateFechoCaixa = File.ReadAllBytes(ObterCaminhoRelatorio(strPath, strReport));
            cmd.ePrinterFormat = PrinterFormat.Formato80mm;

            // The template bytes travel inside the JSON; Json.NET writes byte[] as a base64
            // string.
            string json = JsonConvert.SerializeObject(cmd);

            ASmartProcessorObjects.SendComand(strIPIntegrator, "TCP9091", json, dicLogin["GUID"].ToString(), dicLogin["URLPrinterServer"].ToString());
        }
        /// <summary>
        /// Prints a closing on a named local printer from the template bytes received. Every
        /// failure, including load, parameter and print errors, is written to the log and not
        /// rethrown, so the caller gets no signal that printing failed.
        /// </summary>
        public static void ImprimirFechoCaixa(AImprimirFechoCaixa obFechoCaixa, byte[] bTemplate, string strPrinter)
        {
            ReportDocument rptFechoCaixa = new ReportDocument();

            try
            {
                if (bTemplate != null && bTemplate.Length > 0)
                {
                    // The template is written to disk because ReportDocument.Load takes a file
                    // path. OpenReportByTempCopy makes the engine work on its own copy, which is
                    // why the file can be deleted right after loading.
                    string tempFile = string.Format(@"{0}FechoCaixaTemplate.rpt", Path.GetTempPath());
                    File.WriteAllBytes(tempFile, bTemplate);
                    rptFechoCaixa.Load(tempFile, OpenReportMethod.OpenReportByTempCopy);
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }


                // Each name must match a parameter field defined in the template, and each value
                // must fit that field's type.
                rptFechoCaixa.SetParameterValue("DataFecho", obFechoCaixa.dtDataFecho);
                rptFechoCaixa.SetParameterValue("DevolucoesTipoPagamento", obFechoCaixa.strDevolucoesTipoPagamento);
                rptFechoCaixa.SetParameterValue("DevolucoesTipoPagamentoValor", obFechoCaixa.strDevolucoesTipoPagamentoValor);
                rptFechoCaixa.SetParameterValue("DevolucoesTotal", obFechoCaixa.strDevolucoesTotal);
                rptFechoCaixa.SetParameterValue("FechadoPor", obFechoCaixa.strFechadoPor);
                rptFechoCaixa.SetParameterValue("IDCaixa", obFechoCaixa.strIDCaixa);
                rptFechoCaixa.SetParameterValue("PontoVenda", obFechoCaixa.strPontoVenda);
                rptFechoCaixa.SetParameterValue("ProdutosDevolvidos", obFechoCaixa.strProdutosDevolvidos);
                rptFechoCaixa.SetParameterValue("ProdutosEmitidos", obFechoCaixa.strProdutosEmitidos);
                rptFechoCaixa.SetParameterValue("Saldo", obFechoCaixa.strSaldo);
                rptFechoCaixa.SetParameterValue("TitulosDevolvidos", obFechoCaixa.strTitulosDevolvidos);
                rptFechoCaixa.SetParameterValue("TitulosEmitidos", obFechoCaixa.strTitulosEmitidos);
                rptFechoCaixa.SetParameterValue("VendasTipoPagamento", obFechoCaixa.strVendasTipoPagamento);
                rptFechoCaixa.SetParameterValue("VendasTipoPagamentoValor", obFechoCaixa.strVendasTipoPagamentoValor);
                rptFechoCaixa.SetParameterValue("VendasTotal", obFechoCaixa.strVendasTotal);

                rptFechoCaixa.PrintOptions.NoPrinter = false;
                rptFechoCaixa.PrintOptions.PrinterName = strPrinter;
                // Prints one copy, not collated; a start and end page of 0 print all pages.
                rptFechoCaixa.PrintToPrinter(1, false, 0, 0);


                
            }
            catch (Exception e)
            {
                ASmartProcessorObjects.WriteErrorInLog(e.ToString());
            }
            finally
            {
                // Closing and disposing in finally releases the report engine's resources even
                // when loading or printing throws.
                rptFechoCaixa.Close();
                rptFechoCaixa.Dispose();
                rptFechoCaixa = null;
            }
        }

        /// <summary>
        /// Sends a FechoCaixa-type command built from the template named by strReport, with every
        /// data field blank. The date is the same placeholder used for a missing closing date. Each
        /// field is set explicitly, so none is serialised as null. The same dicLogin keys as in
        /// GerarImpressaoRelatorio are needed, except that nothing is logged first.
        /// </summary>
        public static void AbrirGaveta(string strPath, Dictionary<string, object> dicLogin, string strReport)
        {            
            string strEntidade = dicLogin["Entidade"].ToString();
            string strIPIntegrator = dicLogin["remote_addr"].ToString();

            ACommandPrinter cmd = new ACommandPrinter();
            cmd.etype = SmartTermModel.CommandType.FechoCaixa;


            AImprimirFechoCaixa obFechoCaixa = new AImprimirFechoCaixa();
            obFechoCaixa.dtDataFecho = new DateTime(1900,1,1);
            obFechoCaixa.strDevolucoesTipoPagamento = "";
            obFechoCaixa.strDevolucoesTipoPagamentoValor = "";
            obFechoCaixa.strDevolucoesTotal = "";
            obFechoCaixa.strFechadoPor = "";
            obFechoCaixa.strIDCaixa = "";
            obFechoCaixa.strPontoVenda = "";
            obFechoCaixa.strProdutosDevolvidos = "";
            obFechoCaixa.strProdutosEmitidos = "";
            obFechoCaixa.strSaldo = "";
            obFechoCaixa.strTitulosDevolvidos = "";
            obFechoCaixa.strTitulosEmitidos = "";
            obFechoCaixa.strVendasTipoPagamento = "";
            obFechoCaixa.strVendasTipoPagamentoValor ="";
            obFechoCaixa.strVendasTotal = "";


            cmd.obFechoCaixa = obFechoCaixa;
            cmd.strUtilizador = dicLogin["Nome"].ToString();
            if (!strPath.Contains("pos"))
            {
                strPath += "\\pos";
            }
            cmd.bTemplateFechoCaixa = File.ReadAllBytes(ObterCaminhoRelatorio(strPath, strReport));
            cmd.ePrinterFormat = PrinterFormat.Formato80mm;

            string json = JsonConvert.SerializeObject(cmd);

            ASmartProcessorObjects.SendComand(strIPIntegrator, "TCP9091", json, dicLogin["GUID"].ToString(), dicLogin["URLPrinterServer"].ToString());
        }

        /// <summary>
        /// Resolves a report name against strPath\Reports and throws ArgumentException when the
        /// result leaves that folder. Path.GetFullPath collapses ".." segments before the check,
        /// and the folder text ends in a backslash, so a sibling folder such as "Reports2" fails
        /// the prefix test. For example, with strPath "C:\app\pos", "Fecho.rpt" gives
        /// "C:\app\pos\Reports\Fecho.rpt", while "..\x.rpt" gives "C:\app\pos\x.rpt" and throws.
        /// </summary>
        private static string ObterCaminhoRelatorio(string strPath, string strReport)
        {
            string strPasta = Path.GetFullPath(string.Format(@"{0}\Reports\", strPath));
            string strFicheiro = Path.GetFullPath(strPasta + strReport);
            // The comparison ignores case, because Windows paths that differ only in case name the
            // same file.
            if (!strFicheiro.StartsWith(strPasta, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Relatório inválido: " + strReport, "strReport");
            }
            return strFicheiro;
        }

    }
}
