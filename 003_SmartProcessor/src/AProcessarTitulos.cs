/*
 * Prepares, prints and cancels tickets held in the Titulos table of a SQL Server database.
 * GerarImpressao reads the chosen tickets with their tariff, event and ticket-type data and picks
 * report templates for them. For each ticket it stores a fresh code, renders a barcode and packs
 * the results into an ACommandPrinter. On the printing side, Imprimir and ImprimirTitulo load a
 * Crystal Reports template, fill its parameters and print or export to PDF, report the outcome to
 * a WSPrint web service and retry failures once. Inserir validates and inserts a sale on the
 * caller's command, and Anular reverses sales in one transaction and issues credit notes. The
 * static fields lastPrint and strlastNoPrint carry state from one ImprimirTitulo call to the next.
 */
using CrystalDecisions.CrystalReports.Engine;
using Newtonsoft.Json;
using SmartProcessor.WSPrinter;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Web.UI;
using CommandType = SmartTermModel.CommandType;

namespace SmartProcessor
{
    /// <summary>
    /// Holds only static members and nested data types, so the two static fields below are shared
    /// by every caller in the process, whatever thread or connection it uses.
    /// </summary>
    public class AProcessarTitulos
    {
        /// <summary>
        /// One report template in raw bytes, with the key it applies to. Key (0,0) is the default
        /// read from disk. A non-zero nIDTarifa with nIDTipoTitulo 0 comes from the tariff or from
        /// the event type, and nIDTarifa 0 with a non-zero nIDTipoTitulo comes from the ticket
        /// type. ImprimirTitulo picks a template by comparing these keys with each ticket's own
        /// IDs.
        /// </summary>
        public class ATemplateTitulos
        {
            public int nIDTarifa;
            public int nIDTipoTitulo;
            public Byte[] bTemplate;
        }

        /// <summary>
        /// Flat, already formatted values for one ticket, filled by the private Imprimir and
        /// consumed by ImprimirTitulo. The type also travels as JSON inside ACommandPrinter when
        /// the WSPrint service returns tickets to retry. Each string field feeds the report
        /// parameter of nearly the same name, and a null or empty field is printed as an empty
        /// string.
        /// </summary>
        public class AImprimirTitulo
        {
            /// <summary>
            /// Together with nIDTipoTitulo this chooses the template, and a change in either
            /// between consecutive tickets makes ImprimirTitulo reload the report.
            /// </summary>
            public int nIDTarifa;
            public int nIDTipoTitulo;
            public string strIDTitulo;
            public string strEvento;
            public string strTarifa;
            public string strTipoTitulo;
            public string strData;
            public string strHora;
            public string strPreco;
            public string strEntidade;
            public string strDataInicio;
            public string strHoraInicio;
            public string strNome;
            public string strVoucher;
            public string strSaldo;
            public string strEmitidoPor;
            /// <summary>
            /// PNG bytes of the barcode image. It stays null when the barcode control returns no
            /// image, and ImprimirTitulo then leaves the CodePath parameter unset for that ticket.
            /// </summary>
            public Byte[] byteBarCode;
            public string strValidade;
            public string strNotas;
            public string strEspaco;
            public string strSetor;
            public string strPorta;
            public string strFila;
            public string strCadeira;
            public string strTarifaLinha;
            public string strDataSessao;
            public string strHoraSessao;
            public string strTipoDocumentoRef;
            public string strIvaRef;
            public string strFaturaRef;
            /// <summary>
            /// The full document hash as read from Documentos. ImprimirTitulo prints only four of
            /// its characters.
            /// </summary>
            public string strHashRef;
            public string strNifRef;
            public string strNomeRef;
            public string strMoradaRef;
            public string strMorada2Ref;
            public string strCodigoPostalRef;
            public string strLocalidadeRef;
        }

        /// <summary>
        /// The numeric values are written as integers to TitulosLog.Operacao, both by AddLog and by
        /// the private Anular, so they must stay unchanged for rows already stored.
        /// </summary>
        public enum Operacao
        {
            Emissao = 0,
            ImpressaoEfetuada = 1,
            Reimpressao = 2,
            Anulação = 3
        }

        /// <summary>
        /// ID of the last ticket that failed in ImprimirTitulo, kept across calls. A failure of
        /// that same ticket right after it is logged but not added to the returned error list
        /// again, so Imprimir's single retry does not report it a second time.
        /// </summary>
        static string strlastNoPrint = "";
        /// <summary>
        /// Last ticket that ImprimirTitulo printed or exported, kept across calls and threads. Its
        /// tariff and ticket type are compared with the next ticket to decide whether the loaded
        /// report can be reused. It is set only after a success, so a failed ticket never becomes
        /// the reference.
        /// </summary>
        static AImprimirTitulo lastPrint = null;

        /// <summary>
        /// Builds the print command for the given ticket IDs. It returns null for an empty list.
        /// Otherwise it reads the barcode type and templates, loads one row per ticket, and calls
        /// the private Imprimir for each row, which also rewrites that ticket's Code in the
        /// database. All commands here are created without a transaction, so myConn must not have a
        /// pending local transaction when this runs. A non-empty strMotivo adds one log row per
        /// requested ID.
        /// </summary>
        public static ACommandPrinter GerarImpressao(SqlConnection myConn, List<string> listIDTitulos, string strPath, int nIDEntidade, string strEntidade, string strUtilizador, AProcessarTitulos.Operacao op, string strMotivo, PrinterFormat eFormato)
        {
            // Callers must handle a null result, since nothing is queried or written for an empty
            // list.
            if (listIDTitulos.Count == 0)
                return null;

            ACommandPrinter cmdTitulos = new ACommandPrinter();
            cmdTitulos.etype = CommandType.Titulos;
            cmdTitulos.listTitulos = new List<AImprimirTitulo>();
            cmdTitulos.listTemplates = new List<AProcessarTitulos.ATemplateTitulos>();
            cmdTitulos.strUtilizador = strUtilizador;

            // The cast value is the fallback used when DefinicoesGerais has no row for the entity
            // or a NULL BarcodeTitulos. Otherwise the stored integer is cast to the barcode type.
            BarcodeType bBarCode = (BarcodeType)23;
            object oBarCode = new SqlCommand("SELECT TOP 1 BarcodeTitulos FROM dbo.DefinicoesGerais WHERE dbo.DefinicoesGerais.IDEntidade = " + nIDEntidade, myConn).ExecuteScalar();
            if (oBarCode != null && oBarCode != DBNull.Value)
                bBarCode = (BarcodeType)Convert.ToInt32(oBarCode);

            // The "\pos" folder is appended only when the path does not already contain "pos"
            // anywhere. For example, C:\app becomes C:\app\pos, while C:\app\pos is kept as it is.
            if (!strPath.Contains("pos"))
                strPath = strPath + "\\pos";

            object objTemplate = null;
            // Thermal portrait uses Titulo.rpt and every other format uses TituloA4.rpt. A missing
            // file throws here, before any ticket code is rewritten.
            if (eFormato == PrinterFormat.TermicoPortrait)
                objTemplate = File.ReadAllBytes(string.Format("{0}\\Reports\\Titulo.rpt", strPath));
            else
                objTemplate = File.ReadAllBytes(string.Format("{0}\\Reports\\TituloA4.rpt", strPath));

            // The default template is keyed (0,0) and is always the first entry. ImprimirTitulo
            // falls back to it when no tariff or ticket-type template matches.
            cmdTitulos.listTemplates.Add(new ATemplateTitulos() { nIDTarifa = 0, nIDTipoTitulo = 0, bTemplate = (byte[])objTemplate });

            DataTable dtT = new DataTable();
            // Returns one row per ticket, with every Titulos column plus tariff, event,
            // ticket-type and space data. The INNER JOINs drop any ticket whose tariff line,
            // tariff, event or ticket type is missing, so that ticket is not printed. The LEFT
            // JOIN on Espacos lets Espaco be NULL. The IN list has one parameter per ID; three IDs
            // give IN (@IDTitulo0,@IDTitulo1,@IDTitulo2).
            SqlCommand cmdSelect = new SqlCommand(@"SELECT dbo.Tarifas.ValidadeDataInicio, dbo.Tarifas.ValidadeHoraInicio, dbo.Tarifas.FaturaPorTitulo, dbo.Tarifas.ImprimirSempreFatura, dbo.TarifasLinhas.IDTipoTitulo, dbo.Eventos.Descricao AS Evento, 
                         dbo.TiposTitulo.ValidadeDias AS ValidadeDiasTiposTitulo, dbo.TiposTitulo.ValidadeDias, dbo.TiposTitulo.Notas, dbo.TiposTitulo.Descricao AS TarifaLinha, dbo.Espacos.Descricao AS Espaco, dbo.Titulos.*
FROM            dbo.Titulos INNER JOIN
                         dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.Tarifas ON dbo.Titulos.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.Eventos ON dbo.Tarifas.IDEvento = dbo.Eventos.IDEvento INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo LEFT OUTER JOIN
                         dbo.Espacos ON dbo.Tarifas.IDEspaco = dbo.Espacos.IDEspaco WHERE dbo.Titulos.IDTitulo IN (" + string.Join(",", listIDTitulos.Select((s, n) => "@IDTitulo" + n)) + ")", myConn);
            // Parameter names are built from the same index n as the placeholders above, so the
            // two must stay in step.
            for (int n = 0; n < listIDTitulos.Count; n++)
                cmdSelect.Parameters.AddWithValue("@IDTitulo" + n, listIDTitulos[n]);
            using (SqlDataAdapter a = new SqlDataAdapter(cmdSelect))
            {
                a.Fill(dtT);
            }

            // ToTable(true, ...) returns the distinct (IDTarifa, IDTipoTitulo) pairs, so templates
            // are looked up once per pair. For example, five tickets spread over two pairs give
            // two iterations.
            foreach (DataRow rowTarifa in dtT.DefaultView.ToTable(true, new String[] { "IDTarifa", "IDTipoTitulo" }).Rows)
            {
                // Template precedence: the ticket type's own template first, then the tariff's,
                // then the template of the event type of the tariff's event. IS NOT NULL makes
                // ExecuteScalar return null, not DBNull, when nothing is stored.
                SqlCommand cmdT = new SqlCommand("SELECT TOP 1 TemplateTitulo FROM TiposTitulo WHERE IDTipoTitulo=@IDTipoTitulo AND TemplateTitulo IS NOT NULL", myConn);
                cmdT.Parameters.AddWithValue("@IDTipoTitulo", rowTarifa["IDTipoTitulo"]);
                object oT = cmdT.ExecuteScalar();
                if (oT == DBNull.Value || oT == null)
                {
                    // The same command object is reused with a different parameter name, so the
                    // old @IDTipoTitulo parameter must be removed first.
                    cmdT.Parameters.Clear();
                    cmdT.CommandText = "SELECT TOP 1 TemplateTitulo FROM Tarifas WHERE IDTarifa=@IDTarifa AND TemplateTitulo IS NOT NULL";
                    cmdT.Parameters.AddWithValue("@IDTarifa", rowTarifa["IDTarifa"]);
                    oT = cmdT.ExecuteScalar();
                    // A tariff template is keyed by the tariff ID with ticket type 0, so it
                    // applies to every ticket type sold under that tariff.
                    if (oT != null && objTemplate != DBNull.Value)
                        cmdTitulos.listTemplates.Add(new ATemplateTitulos() { nIDTarifa = (int)rowTarifa["IDTarifa"], nIDTipoTitulo = 0, bTemplate = (Byte[])oT });
                    else
                    {
                        cmdT.Parameters.Clear();
                        // Last fallback: the template of the event type, reached through the
                        // tariff's event. It is also keyed by the tariff ID, so ImprimirTitulo
                        // cannot tell it apart from a tariff template.
                        cmdT.CommandText = @"SELECT TOP 1 dbo.TiposEvento.TemplateTitulo FROM  dbo.TiposEvento INNER JOIN
                         dbo.Eventos ON dbo.TiposEvento.IDTipoEvento = dbo.Eventos.IDTipoEvento INNER JOIN
                         dbo.Tarifas ON dbo.Eventos.IDEvento = dbo.Tarifas.IDEvento WHERE IDTarifa=@IDTarifa AND dbo.TiposEvento.TemplateTitulo IS NOT NULL";
                        cmdT.Parameters.AddWithValue("@IDTarifa", rowTarifa["IDTarifa"]);
                        oT = cmdT.ExecuteScalar();
                        if (oT != null && objTemplate != DBNull.Value)
                            cmdTitulos.listTemplates.Add(new ATemplateTitulos() { nIDTarifa = (int)rowTarifa["IDTarifa"], nIDTipoTitulo = 0, bTemplate = (Byte[])oT });
                    }
                }
                else
                {
                    // A ticket-type template is keyed with tariff 0, so it applies to that type
                    // under any tariff. Two pairs sharing a type add the same bytes twice, which
                    // ImprimirTitulo handles by keeping the last match.
                    if (oT != null && objTemplate != DBNull.Value)
                        cmdTitulos.listTemplates.Add(new ATemplateTitulos() { nIDTarifa = 0, nIDTipoTitulo = (int)rowTarifa["IDTipoTitulo"], bTemplate = (Byte[])oT });
                }
            }

            // Rows are processed in parallel, and each call runs an UPDATE on the shared myConn.
            // The lock is needed because List<T> is not thread-safe. The resulting order of
            // listTitulos does not follow the row order, and ImprimirTitulo prints in list order.
            Parallel.ForEach(dtT.AsEnumerable(), rowTitulo =>
            {
                lock (cmdTitulos.listTitulos)
                    cmdTitulos.listTitulos.Add(AProcessarTitulos.Imprimir(myConn, rowTitulo, strEntidade, bBarCode));
            });

            // An empty motive skips logging. Otherwise each requested ID gets a TitulosLog row
            // with the given operation, including IDs the query above did not return.
            if (strMotivo != "")
            {
                foreach (String strIDTitulo in listIDTitulos)
                {
                    AddLog(myConn, strIDTitulo, strUtilizador, op, strMotivo);
                }
            }

            return cmdTitulos;
        }

        /// <summary>
        /// Does not print anything. It generates a new code from the ticket's date and time, stores
        /// it, and maps the joined row onto an AImprimirTitulo with dates as dd-MM-yyyy and times
        /// as HH:mm. It adds invoice reference data when the tariff issues one invoice per ticket,
        /// and renders the barcode image. Data, Valor, IDTarifa and IDTipoTitulo are converted
        /// without NULL checks, so the row must have them.
        /// </summary>
        private static AImprimirTitulo Imprimir(SqlConnection myConn, DataRow rowTitulo, string strEntidade, BarcodeType type)
        {
            // Hora is stored as a datetime on 1900-01-01 (see Inserir), so subtracting that base
            // leaves the time of day. For example, a Hora of 14:30 adds 14 hours 30 minutes to
            // Data, and that instant is passed to GerarCode.
            string strCodigo = ASmartProcessorObjects.GerarCode(Convert.ToDateTime(rowTitulo["Data"]).Add(Convert.ToDateTime(rowTitulo["Hora"]).Subtract(new DateTime(1900, 1, 1))));

            // Every call overwrites Code and resets Sync to 0, so each generation, reprints
            // included, stores a new code for the ticket.
            SqlCommand cmdUpdate = new SqlCommand("UPDATE Titulos SET Code=@Code,Sync=0 WHERE IDTitulo=@IDTitulo", myConn);
            cmdUpdate.Parameters.AddWithValue("@Code", strCodigo);
            cmdUpdate.Parameters.AddWithValue("@IDTitulo", rowTitulo["IDTitulo"]);
            cmdUpdate.ExecuteNonQuery();

            // strNome is always empty. Valor is formatted with two decimals using the current
            // culture's separator, so 12.5 prints as 12.50 or 12,50.
            AImprimirTitulo strParametro = new AImprimirTitulo
            {
                nIDTipoTitulo = Convert.ToInt32(rowTitulo["IDTipoTitulo"]),
                nIDTarifa = Convert.ToInt32(rowTitulo["IDTarifa"]),
                strIDTitulo = rowTitulo["IDTitulo"].ToString(),
                strTarifa = rowTitulo["Tarifa"] == DBNull.Value ? string.Empty : rowTitulo["Tarifa"].ToString(),
                strData = rowTitulo["Data"] != DBNull.Value ? Convert.ToDateTime(rowTitulo["Data"]).ToString("dd-MM-yyyy") : string.Empty,
                strHora = rowTitulo["Hora"] != DBNull.Value ? Convert.ToDateTime(rowTitulo["Hora"]).ToString("HH:mm") : string.Empty,
                strNome = "",
                strTipoTitulo = rowTitulo["TipoTitulo"].ToString(),
                strPreco = Convert.ToDecimal(rowTitulo["Valor"]).ToString("0.00"),
                strEntidade = strEntidade,
                strDataInicio = rowTitulo["ValidadeDataInicio"] != DBNull.Value ? Convert.ToDateTime(rowTitulo["ValidadeDataInicio"]).ToString("dd-MM-yyyy") : string.Empty,
                strHoraInicio = rowTitulo["ValidadeHoraInicio"] != DBNull.Value ? Convert.ToDateTime(rowTitulo["ValidadeHoraInicio"]).ToString("HH:mm") : string.Empty,
                strEvento = rowTitulo["Evento"] == DBNull.Value ? string.Empty : rowTitulo["Evento"].ToString(),
                strSaldo = rowTitulo["Saldo"] == DBNull.Value ? string.Empty : rowTitulo["Saldo"].ToString(),
                strVoucher = rowTitulo["NumeroDesconto"] == DBNull.Value ? string.Empty : rowTitulo["NumeroDesconto"].ToString(),
            };

            // Both columns are read from TiposTitulo.ValidadeDias in the query, so the result is
            // that value, or 0 when it is NULL. The override on the next line applies only to a
            // positive value.
            int nValidadeDias = rowTitulo["ValidadeDias"] == DBNull.Value ? 0 : Convert.ToInt32(rowTitulo["ValidadeDias"]);
            if (rowTitulo["ValidadeDiasTiposTitulo"] != DBNull.Value && Convert.ToInt32(rowTitulo["ValidadeDiasTiposTitulo"]) > 0)
                nValidadeDias = Convert.ToInt32(rowTitulo["ValidadeDiasTiposTitulo"]);

            // Expiry is the ticket's Data plus the validity days. For example, 30 days on a ticket
            // issued on the 1st of a 31-day month gives the 31st, and 0 days gives the issue date
            // itself.
            strParametro.strValidade = Convert.ToDateTime(rowTitulo["Data"]).AddDays(nValidadeDias).ToString("dd-MM-yyyy");
            strParametro.strNotas = rowTitulo["Notas"] == DBNull.Value ? string.Empty : rowTitulo["Notas"].ToString();
            strParametro.strEspaco = rowTitulo["Espaco"] == DBNull.Value ? string.Empty : rowTitulo["Espaco"].ToString();
            strParametro.strSetor = rowTitulo["Setor"] == DBNull.Value ? string.Empty : rowTitulo["Setor"].ToString();
            strParametro.strPorta = rowTitulo["Porta"] == DBNull.Value ? string.Empty : rowTitulo["Porta"].ToString();
            strParametro.strFila = rowTitulo["Fila"] == DBNull.Value ? string.Empty : rowTitulo["Fila"].ToString();
            strParametro.strCadeira = rowTitulo["Cadeira"] == DBNull.Value ? string.Empty : rowTitulo["Cadeira"].ToString();
            strParametro.strTarifaLinha = rowTitulo["TarifaLinha"] == DBNull.Value ? string.Empty : rowTitulo["TarifaLinha"].ToString();
            strParametro.strDataSessao = rowTitulo["DataSessao"] != DBNull.Value ? Convert.ToDateTime(rowTitulo["DataSessao"]).ToString("dd-MM-yyyy") : string.Empty;
            strParametro.strHoraSessao = rowTitulo["HoraSessao"] != DBNull.Value ? Convert.ToDateTime(rowTitulo["HoraSessao"]).ToString("HH:mm") : string.Empty;

            // Invoice reference fields are filled only when the tariff is set to one invoice per
            // ticket and the ticket has a document line. In every other case they stay null and
            // print as empty strings.
            if (rowTitulo["FaturaPorTitulo"] != DBNull.Value && Convert.ToBoolean(rowTitulo["FaturaPorTitulo"]) && rowTitulo["IDDocumentoLinha"] != DBNull.Value)
            {
                DataTable dtDocLinha = new DataTable();
                // The INNER JOIN on TaxasIva means a line without a matching VAT rate yields no
                // row. The LEFT JOIN lets the client address fields be NULL for documents without
                // a client.
                using (SqlDataAdapter a = new SqlDataAdapter(@"SELECT dbo.Documentos.NIF, dbo.Documentos.Nome, dbo.Documentos.EmitidoPor, dbo.Documentos.TipoDocumentoSaft, dbo.Documentos.Serie, dbo.Documentos.NumeroDocumento, dbo.Documentos.Hash, dbo.TaxasIva.TaxaIva, 
                         dbo.Clientes.Morada, dbo.Clientes.Morada2, dbo.Clientes.CodigoPostal, dbo.Clientes.Localidade
FROM            dbo.DocumentosLinhas INNER JOIN
                         dbo.TaxasIva ON dbo.DocumentosLinhas.IDTaxaIva = dbo.TaxasIva.IDTaxaIva INNER JOIN
                         dbo.Documentos ON dbo.DocumentosLinhas.IDDocumento = dbo.Documentos.IDDocumento LEFT OUTER JOIN
                         dbo.Clientes ON dbo.Documentos.IDCliente = dbo.Clientes.IDCliente
                        WHERE (dbo.DocumentosLinhas.IDDocumentoLinha = @IDDocumentoLinha)", myConn))
                {
                    a.SelectCommand.Parameters.AddWithValue("@IDDocumentoLinha", rowTitulo["IDDocumentoLinha"].ToString());
                    a.Fill(dtDocLinha);

                    // With no matching row, every reference field keeps its null default.
                    if (dtDocLinha.Rows.Count > 0)
                    {
                        strParametro.strNifRef = dtDocLinha.Rows[0]["NIF"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["NIF"].ToString();
                        strParametro.strEmitidoPor = dtDocLinha.Rows[0]["EmitidoPor"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["EmitidoPor"].ToString();
                        strParametro.strHashRef = dtDocLinha.Rows[0]["Hash"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["Hash"].ToString();
                        strParametro.strIvaRef = dtDocLinha.Rows[0]["TaxaIva"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["TaxaIva"].ToString();
                        strParametro.strNomeRef = dtDocLinha.Rows[0]["Nome"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["Nome"].ToString();

                        string strTipoDocRef = dtDocLinha.Rows[0]["TipoDocumentoSaft"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["TipoDocumentoSaft"].ToString();
                        // Labels the source document from its SAF-T type. FT is labelled "Fatura"
                        // when there is a NIF and "Fatura Simplificada" without one, and FS is
                        // always "Fatura Simplificada". Any other type gets an empty label, but it
                        // still produces a FaturaRef below because only an empty type suppresses
                        // it.
                        switch (strTipoDocRef)
                        {
                            case "FT":
                                if (strParametro.strNifRef == "")
                                    strParametro.strTipoDocumentoRef = "Fatura Simplificada";
                                else
                                    strParametro.strTipoDocumentoRef = "Fatura";
                                break;
                            case "FS":
                                strParametro.strTipoDocumentoRef = "Fatura Simplificada";
                                break;
                            default:
                                strParametro.strTipoDocumentoRef = "";
                                break;
                        }

                        string strSerie = dtDocLinha.Rows[0]["Serie"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["Serie"].ToString();
                        string strNumeroDoc = dtDocLinha.Rows[0]["NumeroDocumento"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["NumeroDocumento"].ToString();
                        // Builds the reference as type, space, series, slash, number; for example
                        // type FT, series A and number 12 give "FT A/12". An empty type gives an
                        // empty reference.
                        strParametro.strFaturaRef = strTipoDocRef.Length > 0 ? strTipoDocRef + " " + strSerie + "/" + strNumeroDoc : "";
                        strParametro.strMoradaRef = dtDocLinha.Rows[0]["Morada"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["Morada"].ToString();
                        strParametro.strMorada2Ref = dtDocLinha.Rows[0]["Morada2"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["Morada2"].ToString();
                        strParametro.strCodigoPostalRef = dtDocLinha.Rows[0]["CodigoPostal"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["CodigoPostal"].ToString();
                        strParametro.strLocalidadeRef = dtDocLinha.Rows[0]["Localidade"] == DBNull.Value ? "" : dtDocLinha.Rows[0]["Localidade"].ToString();
                    }
                };
            }

            // The enum values are cast from integers and passed to the barcode control unchanged.
            // The barcode encodes Code from index 14 onward, so GerarCode must return at least 15
            // characters, otherwise Substring throws. The full Code is what is stored in the
            // database.
            Image barCode = new RadBarcode()
            {
                Type = type,
                OutputType = (BarcodeOutputType)1,
                QRCodeSettings = {
                    Mode = (Telerik.Web.UI.Barcode.Modes.CodeMode)1
                },
                PDF417Settings = {
                    EncodingMode = (Telerik.Web.UI.Barcode.PDF417ClassLibrary.EncodingMode)3
                },
                Text = strCodigo.Substring(14)
            }.GetImage();

            // When GetImage returns null, byteBarCode stays null and the report gets no CodePath
            // for this ticket.
            if (barCode != null)
            {
                using (var ms = new MemoryStream())
                {
                    // Saved as PNG in memory; ImprimirTitulo later writes these bytes to a
                    // temporary .png file for the report to read.
                    barCode.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    strParametro.byteBarCode = ms.ToArray();
                }
            }

            return strParametro;
        }

        /// <summary>
        /// Runs one print pass, and if any ticket failed, asks the WSPrint service for a new
        /// command covering the failed IDs and runs a single second pass with it. Failures in the
        /// second pass are discarded, so there is no further retry. Any exception from the service
        /// or the JSON is logged and swallowed. dicAnexos collects the PDF streams when bPorEmail
        /// is set.
        /// </summary>
        public static void Imprimir(List<AProcessarTitulos.AImprimirTitulo> listTitulos, List<AProcessarTitulos.ATemplateTitulos> listTemplates, string strPrinter, string strNomeUtilizador, string strUrlSmartTicket, bool bPorEmail, ref Dictionary<string, Stream> dicAnexos)
        {
            List<String> listErros = ImprimirTitulo(listTitulos, listTemplates, strPrinter, strNomeUtilizador, strUrlSmartTicket, bPorEmail, ref dicAnexos);
            if (listErros.Count > 0)
            {
                try
                {
                    using (var a = new WSPrint())
                    {
                        // The service address is the given base URL plus "/pos/WSPrint.asmx", so
                        // the base must not end with a slash.
                        a.Url = strUrlSmartTicket + "/pos/WSPrint.asmx";

                        // TitulosNaoImpresso receives the failed IDs and the user name and returns
                        // an ACommandPrinter serialized as JSON, with fresh ticket data and
                        // templates for the retry.
                        String strParametros = a.TitulosNaoImpresso(listErros.ToArray(), strNomeUtilizador);

                        var objParametros = JsonConvert.DeserializeObject<ACommandPrinter>(strParametros);
                        if (objParametros.listTitulos.Count > 0)
                        {
                            // The list of errors from this second pass is not used.
                            ImprimirTitulo(objParametros.listTitulos, objParametros.listTemplates, strPrinter, strNomeUtilizador, strUrlSmartTicket, bPorEmail, ref dicAnexos);
                        }
                    };
                }
                catch (Exception ex)
                {
                    ASmartProcessorObjects.WriteErrorInLog("TitulosImpresso:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Prints or exports tickets one by one, reusing one ReportDocument while consecutive
        /// tickets share tariff and ticket type. Printed IDs are reported afterwards to the
        /// service's TitulosImpresso in a single call. The returned list holds the IDs that failed.
        /// In e-mail mode each PDF goes into dicAnexos under the ticket ID. A duplicate ID makes
        /// Dictionary.Add throw, and that ticket then counts as failed.
        /// </summary>
        public static List<String> ImprimirTitulo(List<AProcessarTitulos.AImprimirTitulo> listTitulos, List<AProcessarTitulos.ATemplateTitulos> listTemplates, string strPrinter, string strNomeUtilizador, string strUrlSmartTicket, bool bPorEmail, ref Dictionary<string, Stream> dicAnexos)
        {
            List<string> listIDTitulos = new List<string>();
            List<string> listErros = new List<string>();
            // Starts empty and unloaded, so the first ticket always goes through the template
            // selection below.
            ReportDocument cr = new ReportDocument();
            foreach (AImprimirTitulo rowTitulo in listTitulos)
            {
                bool bPrint = false;
                // Each ticket gets its own temporary PNG path. The report reads the barcode from
                // that path through the CodePath parameter, and the file is deleted after the
                // ticket whatever the outcome, as is the empty file GetTempFileName creates.
                string strTempBase = Path.GetTempFileName();
                string strCodePath = strTempBase + ".png";
                ASmartProcessorObjects.WriteErrorInLog(strCodePath);
                try
                {
                    // The report is discarded when the tariff differs from the last successful
                    // ticket. For example, tickets with (tariff 1, type A), (1, A) and (2, A) load
                    // the report once for the first two and reload it for the third.
                    if (cr != null && lastPrint != null && lastPrint.nIDTarifa != rowTitulo.nIDTarifa)
                    {
                        cr.Close();
                        cr.Dispose();
                        cr = null;
                    }

                    // The same applies when the ticket type changes, even under the same tariff.
                    if (cr != null && lastPrint != null && lastPrint.nIDTipoTitulo != rowTitulo.nIDTipoTitulo)
                    {
                        cr.Close();
                        cr.Dispose();
                        cr = null;
                    }

                    // A fresh ReportDocument starts unloaded, which forces the template selection
                    // below.
                    if (cr == null)
                        cr = new ReportDocument();

                    // Template selection runs only when no report is loaded. A reused report keeps
                    // the template chosen for the earlier ticket with the same keys.
                    if (!cr.IsLoaded)
                    {
                        Byte[] bTemplate = null;
                        Byte[] bTemplateTarifa = null;
                        Byte[] bTemplateTipoTitulo = null;
                        // Scans every entry and keeps the last match in each of three slots:
                        // default (0,0), tariff match and ticket-type match. A ticket-type
                        // template beats a tariff template, which beats the default. For example,
                        // with entries (0,0), (7,0) and (0,3), a ticket of tariff 7 and type 3
                        // uses the (0,3) bytes, and one of tariff 7 and type 5 uses the (7,0)
                        // bytes.
                        foreach (AProcessarTitulos.ATemplateTitulos template in listTemplates)
                        {
                            if (template.nIDTarifa == 0 && template.nIDTipoTitulo == 0)
                                bTemplate = template.bTemplate;

                            if (template.nIDTarifa == rowTitulo.nIDTarifa)
                                bTemplateTarifa = template.bTemplate;

                            if (template.nIDTipoTitulo == rowTitulo.nIDTipoTitulo)
                                bTemplateTipoTitulo = template.bTemplate;
                        }

                        if (bTemplateTipoTitulo == null)
                        {
                            if (bTemplateTarifa != null)
                                bTemplate = bTemplateTarifa;
                        }
                        else
                        {
                            bTemplate = bTemplateTipoTitulo;
                        }

                        // The engine loads from a file path, so the bytes are written to a
                        // randomly named file in the temp folder. OpenReportByTempCopy makes the
                        // engine open its own temporary copy, which is why the written file can be
                        // deleted right after Load.
                        if (bTemplate != null && bTemplate.Length > 0)
                        {
                            // Path.GetTempPath ends with a directory separator, so
                            // "{0}Template<n>.rpt" forms a valid path. The per-thread random
                            // number lies between 0 and 999999.
                            String strPathFile = String.Format("{0}Template" + ASmartProcessorObjects.RandomProvider.GetThreadRandom().Next(0, 1000000) + ".rpt", Path.GetTempPath());
                            File.WriteAllBytes(strPathFile, bTemplate);
                            cr.Load(strPathFile, CrystalDecisions.Shared.OpenReportMethod.OpenReportByTempCopy);
                            if (File.Exists(strPathFile))
                                File.Delete(strPathFile);
                        }
                    }

                    ASmartProcessorObjects.WriteErrorInLog("P: " + rowTitulo.strIDTitulo);

                    // The barcode reaches the report only through this file path.
                    if (rowTitulo.byteBarCode != null)
                    {
                        File.WriteAllBytes(strCodePath, rowTitulo.byteBarCode);
                        cr.SetParameterValue("CodePath", strCodePath);
                    }

                    // Each value is passed as an empty string rather than null. The parameters
                    // from NrTitulo to Nome are set unconditionally, so every template must define
                    // them. Those from Validade to HoraSessao are set only when the template
                    // declares them, because Find returns null otherwise, so templates without
                    // those fields still print.
                    cr.SetParameterValue("NrTitulo", rowTitulo.strIDTitulo);
                    cr.SetParameterValue("Data", string.IsNullOrEmpty(rowTitulo.strData) ? "" : rowTitulo.strData);
                    cr.SetParameterValue("Hora", string.IsNullOrEmpty(rowTitulo.strHora) ? "" : rowTitulo.strHora);
                    cr.SetParameterValue("Evento", string.IsNullOrEmpty(rowTitulo.strEvento) ? "" : rowTitulo.strEvento);
                    cr.SetParameterValue("Tarifa", string.IsNullOrEmpty(rowTitulo.strTarifa) ? "" : rowTitulo.strTarifa);
                    cr.SetParameterValue("DataInicio", string.IsNullOrEmpty(rowTitulo.strDataInicio) ? "" : rowTitulo.strDataInicio);
                    cr.SetParameterValue("HoraInicio", string.IsNullOrEmpty(rowTitulo.strHoraInicio) ? "" : rowTitulo.strHoraInicio);
                    // Only TipoTitulo passes through StripHTML before printing; the other fields
                    // are passed unchanged.
                    cr.SetParameterValue("TipoTitulo", string.IsNullOrEmpty(rowTitulo.strTipoTitulo) ? "" : ASmartProcessorObjects.StripHTML(rowTitulo.strTipoTitulo));
                    cr.SetParameterValue("Preco", string.IsNullOrEmpty(rowTitulo.strPreco) ? "" : rowTitulo.strPreco);
                    cr.SetParameterValue("Saldo", string.IsNullOrEmpty(rowTitulo.strSaldo) ? "" : rowTitulo.strSaldo);
                    cr.SetParameterValue("Voucher", string.IsNullOrEmpty(rowTitulo.strVoucher) ? "" : rowTitulo.strVoucher);
                    cr.SetParameterValue("Saldo", string.IsNullOrEmpty(rowTitulo.strSaldo) ? "" : rowTitulo.strSaldo);
                    cr.SetParameterValue("Entidade", string.IsNullOrEmpty(rowTitulo.strEntidade) ? "" : rowTitulo.strEntidade);
                    cr.SetParameterValue("Nome", string.IsNullOrEmpty(rowTitulo.strNome) ? "" : rowTitulo.strNome);
                    if (cr.ParameterFields.Find("Validade", "") != null)
                        cr.SetParameterValue("Validade", string.IsNullOrEmpty(rowTitulo.strValidade) ? "" : rowTitulo.strValidade);
                    if (cr.ParameterFields.Find("Notas", "") != null)
                        cr.SetParameterValue("Notas", string.IsNullOrEmpty(rowTitulo.strNotas) ? "" : rowTitulo.strNotas);
                    if (cr.ParameterFields.Find("Espaco", "") != null)
                        cr.SetParameterValue("Espaco", string.IsNullOrEmpty(rowTitulo.strEspaco) ? "" : rowTitulo.strEspaco);
                    if (cr.ParameterFields.Find("Setor", "") != null)
                        cr.SetParameterValue("Setor", string.IsNullOrEmpty(rowTitulo.strSetor) ? "" : rowTitulo.strSetor);
                    if (cr.ParameterFields.Find("Porta", "") != null)
                        cr.SetParameterValue("Porta", string.IsNullOrEmpty(rowTitulo.strPorta) ? "" : rowTitulo.strPorta);
                    if (cr.ParameterFields.Find("Fila", "") != null)
                        cr.SetParameterValue("Fila", string.IsNullOrEmpty(rowTitulo.strFila) ? "" : rowTitulo.strFila);
                    if (cr.ParameterFields.Find("Cadeira", "") != null)
                        cr.SetParameterValue("Cadeira", string.IsNullOrEmpty(rowTitulo.strCadeira) ? "" : rowTitulo.strCadeira);
                    if (cr.ParameterFields.Find("TarifaLinha", "") != null)
                        cr.SetParameterValue("TarifaLinha", string.IsNullOrEmpty(rowTitulo.strTarifaLinha) ? "" : rowTitulo.strTarifaLinha);

                    if (cr.ParameterFields.Find("DataSessao", "") != null)
                        cr.SetParameterValue("DataSessao", string.IsNullOrEmpty(rowTitulo.strDataSessao) ? "" : rowTitulo.strDataSessao);
                    if (cr.ParameterFields.Find("HoraSessao", "") != null)
                        cr.SetParameterValue("HoraSessao", string.IsNullOrEmpty(rowTitulo.strHoraSessao) ? "" : rowTitulo.strHoraSessao);

                    // Only characters 1, 11, 21 and 31 of the document hash are shown, followed by
                    // the fixed certification text. A non-empty hash shorter than 31 characters
                    // makes Substring throw, and the ticket then counts as a failure.
                    cr.SetParameterValue("HashRef", string.IsNullOrEmpty(rowTitulo.strHashRef) ? "" : rowTitulo.strHashRef.Substring(0, 1) + rowTitulo.strHashRef.Substring(10, 1) + rowTitulo.strHashRef.Substring(20, 1) + rowTitulo.strHashRef.Substring(30, 1) + "-Processado por Programa Certificado n.º 2726/AT");
                    cr.SetParameterValue("TipoDocumentoRef", string.IsNullOrEmpty(rowTitulo.strTipoDocumentoRef) ? "" : rowTitulo.strTipoDocumentoRef);
                    cr.SetParameterValue("FaturaRef", string.IsNullOrEmpty(rowTitulo.strFaturaRef) ? "" : rowTitulo.strFaturaRef);
                    cr.SetParameterValue("IvaRef", string.IsNullOrEmpty(rowTitulo.strIvaRef) ? "" : rowTitulo.strIvaRef);
                    cr.SetParameterValue("NifRef", string.IsNullOrEmpty(rowTitulo.strNifRef) ? "" : rowTitulo.strNifRef);
                    cr.SetParameterValue("NomeRef", string.IsNullOrEmpty(rowTitulo.strNomeRef) ? "" : rowTitulo.strNomeRef);
                    cr.SetParameterValue("MoradaRef", string.IsNullOrEmpty(rowTitulo.strMoradaRef) ? "" : rowTitulo.strMoradaRef);
                    cr.SetParameterValue("Morada2Ref", string.IsNullOrEmpty(rowTitulo.strMorada2Ref) ? "" : rowTitulo.strMorada2Ref);
                    cr.SetParameterValue("LocalidadeRef", string.IsNullOrEmpty(rowTitulo.strLocalidadeRef) ? "" : rowTitulo.strLocalidadeRef);
                    cr.SetParameterValue("CodigoPostalRef", string.IsNullOrEmpty(rowTitulo.strCodigoPostalRef) ? "" : rowTitulo.strCodigoPostalRef);
                    cr.SetParameterValue("EmitidoPor", string.IsNullOrEmpty(rowTitulo.strEmitidoPor) ? "" : rowTitulo.strEmitidoPor);

                    // Only tickets sent to the printer set bPrint. An e-mail export is never
                    // reported as printed, but it becomes lastPrint too.
                    if (!bPorEmail)
                    {
                        // NoPrinter must be false and the printer named before printing.
                        // PrintToPrinter(1, false, 0, 0) prints one uncollated copy, and start and
                        // end page 0 mean all pages.
                        cr.PrintOptions.NoPrinter = false;
                        cr.PrintOptions.PrinterName = strPrinter;
                        cr.PrintToPrinter(1, false, 0, 0);
                        bPrint = true;
                        ASmartProcessorObjects.WriteErrorInLog(rowTitulo.strIDTitulo);
                    }
                    else
                    {
                        // The exported PDF stream is not disposed here. It is handed to the caller
                        // through dicAnexos, and the caller owns it from then on.
                        Stream stream = cr.ExportToStream(CrystalDecisions.Shared.ExportFormatType.PortableDocFormat);

                        if (stream != null)
                            dicAnexos.Add(rowTitulo.strIDTitulo, stream);
                        lastPrint = rowTitulo;
                    }

                    // Only tickets sent to the printer are collected for the TitulosImpresso
                    // report after the loop.
                    if (bPrint)
                    {
                        listIDTitulos.Add(rowTitulo.strIDTitulo);
                        lastPrint = rowTitulo;
                    }
                }
                catch (Exception Ex)
                {
                    // Any exception is logged with the ticket ID and the loop moves on to the next
                    // ticket. This covers loading, parameters, printing, export and a duplicate
                    // dicAnexos key. A failed ticket does not become lastPrint.
                    ASmartProcessorObjects.WriteErrorInLog(rowTitulo.strIDTitulo + ": " + Ex.ToString());
                    // The ID is returned as an error unless it matches the previous failure.
                    if (strlastNoPrint != rowTitulo.strIDTitulo)
                    {
                        listErros.Add(rowTitulo.strIDTitulo);
                        strlastNoPrint = rowTitulo.strIDTitulo;
                    }
                }

                // Runs after both success and failure, so each ticket's temporary files are
                // removed before the next one starts.
                if (File.Exists(strCodePath))
                    File.Delete(strCodePath);

                if (File.Exists(strTempBase))
                    File.Delete(strTempBase);
            }

            // Releases the report once the whole list is done; the next call starts with a new,
            // unloaded document.
            if (cr != null)
            {
                cr.Close();
                cr.Dispose();
                cr = null;
            }

            // Nothing is sent when no ticket went to the printer, for example in e-mail mode. A
            // service failure is only logged, and the printed IDs are not returned to the caller.
            if (listIDTitulos.Count > 0)
            {
                try
                {
                    using (var a = new WSPrint())
                    {
                        a.Url = strUrlSmartTicket + "/pos/WSPrint.asmx";
                        a.TitulosImpresso(listIDTitulos.ToArray(), strNomeUtilizador);
                    };
                }
                catch (Exception ex)
                {
                    ASmartProcessorObjects.WriteErrorInLog("TitulosImpresso:" + ex.ToString());
                }
            }

            return listErros;
        }

        /// <summary>
        /// Inserts one ticket on the caller's command, and so inside the caller's transaction if
        /// there is one. It first computes the amounts and runs capacity, seat and stock checks,
        /// which throw with a localized message before anything is written. It then inserts the row
        /// with the next number in the series and records the side effects: stock, country count,
        /// client balance, pending payment, cash movement and voucher activation. It returns the
        /// new IDTitulo.
        /// </summary>
        public static String Inserir(SqlCommand cmd, ATitulo t, AEmissor e, String strIDDocumento, String strIDDocumentoLinha, String strSerie, bool bAgrupar, bool bLocalDatabase, string strCodigoPostal)
        {
            // When grouping, one ticket carries all t.nSaldo units; otherwise each ticket counts
            // as one unit.
            int nSaldo = bAgrupar ? t.nSaldo : 1;
            // A missing date or time defaults to the current date or time of day.
            DateTime dtData = t.dtData ?? DateTime.Now.Date;
            TimeSpan tsHora = t.tsHora ?? DateTime.Now.TimeOfDay;

            // The commercial discount comes off first, then the financial discount, then VAT on
            // the rest, with only VAT and the gross value rounded. For example, unit 10, 3 units,
            // 10% and 5% discounts and 23% VAT give subTotal 27 and total 25.65. ValorIva is then
            // 5.8995, rounded to 5.90, and Valor is 31.55.
            decimal subTotal = t.ValorUnitario * nSaldo - (t.ValorUnitario * nSaldo) * t.DescontoComercial / 100;
            decimal total = subTotal - subTotal * t.DescontoFinanceiro / 100;
            decimal ValorIva = Math.Round(total * t.dTaxaIva / 100, 2, MidpointRounding.AwayFromZero);
            decimal Valor = Math.Round(total + ValorIva, 2, MidpointRounding.AwayFromZero);

            // Capacity and seat checks apply only to service products whose tariff has capacity
            // control.
            if (t.eTipoProdutoSaft == TipoProdutoSaft.Servico)
            {
                if (t.bComLotacao ?? false)
                {
                    // Available capacity is the tariff's Lotacao minus the Saldo of every
                    // non-deleted ticket on that tariff. With no tickets yet, SUM is NULL and the
                    // whole expression is NULL, so the check below is skipped.
                    string strQuery = @"SELECT Lotacao -
                             (SELECT        SUM(Saldo) AS Expr1
                               FROM            dbo.Titulos
                               WHERE        (Eliminado = 0) AND (IDTarifa = dbo.Tarifas.IDTarifa)) AS Lotacao FROM  dbo.Tarifas WHERE (IDTarifa = " + t.nIDTarifa + ")";

                    // With a session, the session's own Lotacao is used, falling back to the
                    // tariff's through ISNULL. Only tickets of that session on that calendar day,
                    // compared as yyyy-MM-dd, are counted.
                    if (t.nIDTarifaSessao != null && t.dtDataHoraSessao != null)
                    {
                        strQuery = @"SELECT        ISNULL
                             ((SELECT        Lotacao
                                 FROM            dbo.TarifasSessoes
                                 WHERE        (IDTarifaSessao = " + t.nIDTarifaSessao.Value + @")), Lotacao) -
                             (SELECT        SUM(Saldo) AS Expr1
                               FROM            dbo.Titulos
                               WHERE        (Eliminado = 0) AND (IDTarifa = dbo.Tarifas.IDTarifa) AND IDTarifaSessao=" + t.nIDTarifaSessao.Value + " AND DataSessao='" + t.dtDataHoraSessao.Value.ToString("yyyy-MM-dd") + @"') AS Lotacao
FROM  dbo.Tarifas WHERE (IDTarifa = " + t.nIDTarifa + ")";
                    }

                    cmd.Parameters.Clear();
                    cmd.CommandText = strQuery;
                    object oLotacao = cmd.ExecuteScalar();
                    // For example, capacity 100 with 98 sold leaves 2. A request for 3 units gives
                    // 2 - 3 < 0 and throws with 2 as the available amount.
                    if (oLotacao != null && oLotacao != DBNull.Value && Convert.ToInt32(oLotacao) - nSaldo < 0)
                        throw new Exception(string.Format(ASmartProcessorObjects.GetString("Lotação_disponivel_é_de_0_1"), Convert.ToInt32(oLotacao), t.strTarifa));

                    // Any non-deleted ticket for the same session, day, sector, row and seat
                    // blocks the sale. A null row is compared as an empty string.
                    if (t.obCadeira != null && t.nIDTarifaSessao != null && t.dtDataHoraSessao != null)
                    {
                        cmd.Parameters.Clear();
                        cmd.CommandText = "SELECT TOP 1 IDTitulo FROM Titulos WHERE Eliminado=0 AND IDTarifaSessao=" + t.nIDTarifaSessao.Value + " AND DataSessao='" + t.dtDataHoraSessao.Value.ToString("yyyy-MM-dd") + "' AND IDEspacoSetor=" + t.obCadeira.nIDEspacoSetor + " AND Fila=@Fila AND Cadeira=@Cadeira";
                        cmd.Parameters.AddWithValue("@Fila", t.obCadeira.strFila ?? "");
                        cmd.Parameters.AddWithValue("@Cadeira", t.obCadeira.nCadeira.ToString());
                        object oCadeira = cmd.ExecuteScalar();
                        if (oCadeira != null && oCadeira != DBNull.Value)
                            throw new Exception(string.Format(ASmartProcessorObjects.GetString("Cadeira_0_da_fila_1_ocupada"), t.obCadeira.nCadeira, t.obCadeira.strFila));
                    }
                }
            }

            // The stock check applies to products other than balance top-ups, gift vouchers and
            // items flagged as having no quantity control. A NULL Quantidade skips the check, so
            // it means no limit.
            if (t.eTipoProdutoSaft == TipoProdutoSaft.Produto && !t.bEmissaoCarregamentoSaldo && !t.bEmissaoChequePrenda && !t.bSemControloQuantidade)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = @"SELECT CASE 
WHEN Quantidade IS NULL THEN NULL 
ELSE Quantidade END AS Stock
FROM  dbo.TiposTitulo INNER JOIN dbo.TarifasLinhas ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE (dbo.TarifasLinhas.IDTarifaLinha =  " + t.nIDTarifaLinha + ")";

                object oStock = cmd.ExecuteScalar();
                if (oStock != null && oStock != DBNull.Value && Convert.ToInt32(oStock) - nSaldo < 0)
                    throw new Exception(string.Format(ASmartProcessorObjects.GetString("Quantidade_disponivel_é_de_0_1"), Convert.ToInt32(oStock), t.strTipoTitulo));

                // A second check against access-zone stock runs only when the ticket type asks for
                // it and the point of sale has zones. When several zones match, ExecuteScalar
                // takes the first row's value.
                if (t.bControlarQuantidadeZonaAcesso && e.obPontoVenda.listZonasAcesso.Count > 0)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = @"SELECT  
CASE WHEN Quantidade IS NULL THEN NULL ELSE Quantidade END AS Stock
FROM  dbo.TiposTituloZonasAcesso INNER JOIN dbo.TarifasLinhas ON dbo.TiposTituloZonasAcesso.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo
WHERE dbo.TarifasLinhas.IDTarifaLinha = " + t.nIDTarifaLinha + " AND dbo.TiposTituloZonasAcesso.IDZonaAcesso IN (" + String.Join(",", e.obPontoVenda.listZonasAcesso) + ")";

                    oStock = cmd.ExecuteScalar();
                    if (oStock != DBNull.Value && Convert.ToInt32(oStock) - nSaldo < 0)
                        throw new Exception(string.Format(ASmartProcessorObjects.GetString("Quantidade_disponivel_é_de_0_1"), Convert.ToInt32(oStock), t.strTipoTitulo));
                }
            }

            cmd.Parameters.Clear();
            // The next Sequencia is the series maximum plus one, or 1 for a new series. The ID is
            // "Serie-Sequencia"; for example, series B with a maximum of 41 gives "B-42". The
            // final SELECT returns that ID to ExecuteScalar.
            cmd.CommandText = @"DECLARE @Sequencia INT;
                                DECLARE @IDTitulo NVARCHAR(50);
                                SELECT @Sequencia = ISNULL(Max(Sequencia),0) + 1 FROM Titulos WHERE Serie=@Serie;
                                SET @IDTitulo = CAST(@Serie AS NVARCHAR) + '-' + CAST(@Sequencia AS NVARCHAR);
INSERT INTO Titulos(IDTitulo,Sequencia,Code,IDEntidade,Data,Hora,Saldo,Tarifa,TipoTitulo,IDTarifa,IDTarifaLinha,ValorIVA,Valor,TipoPagamento,IDCliente,Utilizador,PontoVenda,
IDDocumento,IDDocumentoLinha,Serie,NumeroDesconto,Desconto,DescontoFinanceiro,NumImpressoes,Eliminado,DataSessao,HoraSessao,IDTarifaSessao,IDPais,Guia,Fila,Cadeira,Porta,Setor,IDEspacoSetor,CodigoPostal) 
 VALUES(@IDTitulo,@Sequencia,@Code,@IDEntidade,@Data,@Hora,@Saldo,@Tarifa,@TipoTitulo,@IDTarifa,@IDTarifaLinha,@ValorIVA,@Valor,@TipoPagamento,@IDCliente,@Utilizador,@PontoVenda,
@IDDocumento,@IDDocumentoLinha,@Serie,@NumeroDesconto,@Desconto,@DescontoFinanceiro,@NumImpressoes,@Eliminado,@DataSessao,@HoraSessao,@IDTarifaSessao,@IDPais,@Guia,@Fila,@Cadeira,@Porta,@Setor,@IDEspacoSetor,@CodigoPostal);SELECT @IDTitulo";

            // The code is built from the same date and time stored in Data and Hora. The private
            // Imprimir later replaces it with a new code built the same way.
            cmd.Parameters.AddWithValue("@Code", ASmartProcessorObjects.GerarCode(dtData.Add(tsHora)));
            cmd.Parameters.AddWithValue("@IDEntidade", e.obPontoVenda.nIDEntidade);
            cmd.Parameters.AddWithValue("@Data", dtData);
            // The time is stored on a 1900-01-01 base, and the private Imprimir subtracts that
            // base to recover the time of day.
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(tsHora));
            cmd.Parameters.AddWithValue("@Saldo", nSaldo);
            cmd.Parameters.AddWithValue("@Tarifa", t.strTarifa);
            cmd.Parameters.AddWithValue("@TipoTitulo", t.strTipoTitulo);
            cmd.Parameters.AddWithValue("@IDTarifa", t.nIDTarifa);
            cmd.Parameters.AddWithValue("@IDTarifaLinha", t.nIDTarifaLinha);
            cmd.Parameters.AddWithValue("@ValorIVA", ValorIva);
            cmd.Parameters.AddWithValue("@Valor", Valor);
            cmd.Parameters.AddWithValue("@TipoPagamento", t.strTipoPagamento);
            cmd.Parameters.AddWithValue("@IDCliente", String.IsNullOrEmpty(t.strIDCliente) ? (object)DBNull.Value : t.strIDCliente);
            cmd.Parameters.AddWithValue("@Utilizador", e.obPontoVenda.strUtilizador);
            cmd.Parameters.AddWithValue("@PontoVenda", e.obPontoVenda.strPontoVenda);
            cmd.Parameters.AddWithValue("@IDDocumento", strIDDocumento);
            cmd.Parameters.AddWithValue("@IDDocumentoLinha", strIDDocumentoLinha);
            cmd.Parameters.AddWithValue("@Serie", strSerie);
            cmd.Parameters.AddWithValue("@NumeroDesconto", string.IsNullOrEmpty(t.strNumeroDesconto) ? "" : t.strNumeroDesconto);
            cmd.Parameters.AddWithValue("@Desconto", t.DescontoComercial);
            cmd.Parameters.AddWithValue("@DescontoFinanceiro", t.DescontoFinanceiro);
            cmd.Parameters.AddWithValue("@NumImpressoes", t.nNumImpressoes);
            cmd.Parameters.AddWithValue("@Eliminado", t.bEliminado);
            // Session fields are written only for a positive session ID, and dtDataHoraSessao must
            // then have a value, because .Value is read. Its date part goes to DataSessao and its
            // time, on the 1900-01-01 base, to HoraSessao.
            cmd.Parameters.AddWithValue("@DataSessao", t.nIDTarifaSessao == null || t.nIDTarifaSessao <= 0 ? (object)DBNull.Value : t.dtDataHoraSessao.Value.Date);
            cmd.Parameters.AddWithValue("@HoraSessao", t.nIDTarifaSessao == null || t.nIDTarifaSessao <= 0 ? (object)DBNull.Value : new DateTime(1900, 1, 1).Add(t.dtDataHoraSessao.Value.TimeOfDay));
            cmd.Parameters.AddWithValue("@IDTarifaSessao", t.nIDTarifaSessao == null || t.nIDTarifaSessao <= 0 ? (object)DBNull.Value : t.nIDTarifaSessao.Value);
            cmd.Parameters.AddWithValue("@IDPais", t.nIDPais == null || t.nIDPais <= 0 ? (object)DBNull.Value : t.nIDPais.Value);
            cmd.Parameters.AddWithValue("@Guia", t.bComGuia ?? false);
            // Seat columns stay NULL when no seat is chosen.
            cmd.Parameters.AddWithValue("@Fila", t.obCadeira == null ? (object)DBNull.Value : t.obCadeira.strFila);
            cmd.Parameters.AddWithValue("@Cadeira", t.obCadeira == null ? (object)DBNull.Value : t.obCadeira.nCadeira);
            cmd.Parameters.AddWithValue("@Porta", t.obCadeira == null ? (object)DBNull.Value : t.obCadeira.strPorta);
            cmd.Parameters.AddWithValue("@Setor", t.obCadeira == null ? (object)DBNull.Value : t.obCadeira.strSetor);
            cmd.Parameters.AddWithValue("@IDEspacoSetor", t.obCadeira == null ? (object)DBNull.Value : t.obCadeira.nIDEspacoSetor);
            cmd.Parameters.AddWithValue("@CodigoPostal", strCodigoPostal);
            string strIDTitulo = cmd.ExecuteScalar().ToString();

            // Stock moves by -nSaldo for every product with quantity control, including balance
            // top-ups and gift vouchers, which the check above skipped. The first access zone of
            // the point of sale is used, or null when it has none.
            if (t.eTipoProdutoSaft == TipoProdutoSaft.Produto && !t.bSemControloQuantidade)
                AProcessarDocumentos.ProcessarMovimentoStock(cmd, -nSaldo, t.nIDTarifaLinha, e.obPontoVenda.strUtilizador, e.obPontoVenda.listZonasAcesso.Count == 0 ? (int?)null : e.obPontoVenda.listZonasAcesso[0], strIDDocumento, ASmartProcessorObjects.bDatabaseLocal, "");

            // Adds the sold units to the country's running count.
            if (t.nIDPais != null)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE Paises SET Quantidade=ISNULL(Quantidade,0)+@Saldo WHERE IDPais=@IDPais";
                cmd.Parameters.AddWithValue("@Saldo", nSaldo);
                cmd.Parameters.AddWithValue("@IDPais", t.nIDPais.Value);
                cmd.ExecuteNonQuery();

                // For a local database, the same UPDATE is queued in Sync with its values written
                // inline. The text must be captured before CommandText is overwritten. For
                // example, 2 units for country 5 give "UPDATE Paises SET
                // Quantidade=ISNULL(Quantidade,0)+2 WHERE IDPais=5".
                if (bLocalDatabase)
                {
                    string strQueryAux = cmd.CommandText;
                    cmd.Parameters.Clear();
                    cmd.CommandText = "INSERT INTO Sync(Query) VALUES(@Query)";
                    cmd.Parameters.AddWithValue("@Query", strQueryAux.Replace("@Saldo", nSaldo.ToString()).Replace("@IDPais", t.nIDPais.Value.ToString()));
                    cmd.ExecuteNonQuery();
                }
            }

            // A balance top-up adds the gross Valor, VAT included, to the client's balance. Anular
            // subtracts Titulos.Valor again for the same ticket type.
            if (t.bEmissaoCarregamentoSaldo && !string.IsNullOrEmpty(t.strIDCliente))
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE Clientes SET Saldo=ISNULL(Saldo,0)+@Valor WHERE IDCliente=@IDCliente";
                cmd.Parameters.AddWithValue("@IDCliente", t.strIDCliente);
                cmd.Parameters.AddWithValue("@Valor", Valor);
                cmd.ExecuteNonQuery();
            }

            // Marks the client's pending tariff payment as settled by this ticket and logs it on
            // the client. Anular sets Pendente back to 1 and clears IDTitulo.
            if (t.nIDClienteTarifaLinha != null)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE ClientesTarifasPagamentos SET IDTitulo=@IDTitulo,Pendente=0 WHERE IDClienteTarifaLinha=@IDClienteTarifaLinha";
                cmd.Parameters.AddWithValue("@IDClienteTarifaLinha", t.nIDClienteTarifaLinha.Value);
                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                cmd.ExecuteNonQuery();

                if (!string.IsNullOrEmpty(t.strIDCliente))
                    APosCliente.SetClienteLog(cmd, t.strIDCliente, e.obPontoVenda.strUtilizador, string.Format(ASmartProcessorObjects.GetString("Pagamento_efetuado_0"), t.strTarifa + " | " + t.strTipoTitulo));
            }
            // Every ticket gets a cash line with origin 1 and sign 'C' for its gross value, even a
            // zero one. Anular writes origin 2 with sign 'D' for the reversal.
            InserirMovimentoCaixa(cmd, 1, strIDTitulo, "Titulo Nº: " + strIDTitulo, Valor, e.obPontoVenda.strPontoVenda, e.obPontoVenda.strUtilizador, t.strTipoPagamento, 'C');

            // Activates the gift voucher only when its TaloesDesconto row has a non-NULL
            // ValidadeEmissao. When that flag is false the voucher is just activated. The
            // @DataExpiracao parameter is still added, but the command text does not use it.
            if (t.bEmissaoChequePrenda && !string.IsNullOrEmpty(t.strNumeroDesconto))
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT TOP 1 ValidadeEmissao FROM TaloesDesconto WHERE Codigo=@CodigoBarras";
                cmd.Parameters.AddWithValue("@CodigoBarras", t.strNumeroDesconto);
                object oValidadeEmissao = cmd.ExecuteScalar();
                if (oValidadeEmissao != null && oValidadeEmissao != DBNull.Value)
                {
                    string strQueryDataValidade = "";
                    DateTime dtValidade = new DateTime(1900, 1, 1);
                    if (Convert.ToBoolean(oValidadeEmissao))
                    {
                        // The @CodigoBarras parameter from the query above is still on cmd, so
                        // this query needs no new parameter.
                        cmd.CommandText = "SELECT TOP 1 ValidadeEmissaoTipo FROM TaloesDesconto WHERE Codigo=@CodigoBarras";
                        object oValidadeTipo = cmd.ExecuteScalar();
                        // A type of 0 or NULL gives 3 months from today, 1 gives 6 months and 2
                        // gives one year. Any other value keeps the 1900-01-01 base as the expiry
                        // date.
                        switch (oValidadeTipo == null || oValidadeTipo == DBNull.Value ? 0 : Convert.ToInt32(oValidadeTipo))
                        {
                            case 0:
                                dtValidade = DateTime.Today.AddMonths(3);
                                break;
                            case 1:
                                dtValidade = DateTime.Today.AddMonths(6);
                                break;
                            case 2:
                                dtValidade = DateTime.Today.AddYears(1);
                                break;
                        }
                        strQueryDataValidade = ",DataExpiracao=@DataExpiracao";
                    }

                    cmd.Parameters.Clear();
                    cmd.CommandText = "UPDATE TaloesDesconto SET Ativo=1" + strQueryDataValidade + " WHERE Codigo=@CodigoBarras";
                    cmd.Parameters.AddWithValue("@CodigoBarras", t.strNumeroDesconto);
                    cmd.Parameters.AddWithValue("@DataExpiracao", dtValidade);
                    cmd.ExecuteNonQuery();
                }
            }

            return strIDTitulo;
        }

        /// <summary>
        /// Writes one TitulosLog row with the motive cut to 100 characters, the operation as an
        /// integer and the server's GETDATE() as timestamp. The command has no transaction, so it
        /// must not run while myConn has a pending local transaction.
        /// </summary>
        public static void AddLog(SqlConnection myConn, String strIDTitulo, String strUtilizador, Operacao nOperacao, String strMotivo)
        {
            if (strMotivo.Length > 100)
                strMotivo = strMotivo.Substring(0, 100);
            SqlCommand cmd = new SqlCommand("INSERT INTO TitulosLog(IDTitulo,Utilizador,Operacao,Motivo,DataHora) VALUES(@IDTitulo,@Utilizador,@Operacao,@Motivo,GETDATE())", myConn);
            cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
            cmd.Parameters.AddWithValue("@Utilizador", strUtilizador);
            cmd.Parameters.AddWithValue("@Operacao", (int)nOperacao);
            cmd.Parameters.AddWithValue("@Motivo", strMotivo);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one cash line with IDCaixa 0, the current date, the current time on the
        /// 1900-01-01 base and Anulada false. It clears cmd's parameters first and leaves cmd
        /// holding this INSERT, so callers must reset cmd before reusing it.
        /// </summary>
        private static void InserirMovimentoCaixa(SqlCommand cmd, int nOrigem, string strCodOrigem, string strNumDocumento, object obValor, string strPontoVenda, string strUtilizador, object obTipoPagamento, Char cSinal)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = @"INSERT INTO CaixasLinhas(IDCaixa,Data,Hora,Origem,CodOrigem,NumDocumento,Sinal,Valor,Anulada,PontoVenda,CriadoPor,TipoPagamento) 
VALUES (@IDCaixa,@Data,@Hora,@Origem,@CodOrigem,@NumDocumento,@Sinal,@Valor,@Anulada,@PontoVenda,@CriadoPor,@TipoPagamento)";
            cmd.Parameters.AddWithValue("@IDCaixa", 0);
            cmd.Parameters.AddWithValue("@Data", DateTime.Now.Date);
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(DateTime.Now.TimeOfDay));
            cmd.Parameters.AddWithValue("@Origem", nOrigem);
            cmd.Parameters.AddWithValue("@CodOrigem", strCodOrigem);
            cmd.Parameters.AddWithValue("@NumDocumento", strNumDocumento);
            cmd.Parameters.AddWithValue("@Sinal", cSinal);
            cmd.Parameters.AddWithValue("@Valor", obValor);
            cmd.Parameters.AddWithValue("@Anulada", false);
            cmd.Parameters.AddWithValue("@PontoVenda", strPontoVenda);
            cmd.Parameters.AddWithValue("@CriadoPor", strUtilizador);
            cmd.Parameters.AddWithValue("@TipoPagamento", obTipoPagamento);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Cancels tickets for the logged-in point of sale described by dicLogin. Unless cancelling
        /// registered tickets is allowed, it first refuses any ticket with an access record. The
        /// rest are cancelled and credited in one transaction. It then prints the configured number
        /// of credit-note copies and, for a CashDro point of sale, starts a refund of the cash
        /// paid. Errors are appended to lErros rather than thrown.
        /// </summary>
        public static void Anular(SqlConnection myConn, List<string> listIDTitulos, string strPath, Dictionary<string, object> dicLogin, Operacao op, string strMotivo, ref List<string> lErros, PrinterFormat eFormatoFatura, bool bLocalDatabase, bool bPermitirAnulacaoTitulosRegistados)
        {
            dicLogin["Entidade"].ToString();
            dicLogin["remote_addr"].ToString();
            ASmartProcessorObjects.WriteErrorInLog("Anular:" + dicLogin["remote_addr"].ToString());

            if (listIDTitulos.Count > 0)
            {
                List<string> listNotasCredito = new List<string>();
                using (SqlCommand cmd = myConn.CreateCommand())
                {
                    try
                    {
                        // One ReadUncommitted transaction covers the access checks and every
                        // cancellation. Any exception rolls all of it back and appends the
                        // exception text to lErros.
                        cmd.Transaction = myConn.BeginTransaction(IsolationLevel.ReadUncommitted);

                        List<string> lTitulosParaAnular = new List<string>();
                        // When cancelling registered tickets is not allowed, a ticket with any
                        // access record is rejected with a localized message that includes its
                        // latest entry. The other tickets go ahead.
                        if (bPermitirAnulacaoTitulosRegistados)
                        {
                            lTitulosParaAnular = listIDTitulos;
                        }
                        else
                        {
                            foreach (String strIDTitulo in listIDTitulos)
                            {
                                cmd.Parameters.Clear();
                                cmd.CommandText = "SELECT TOP 1 Data+Hora FROM dbo.MarcacoesAcesso WHERE IDTitulo=@IDTitulo ORDER BY Data+Hora DESC";
                                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                                object o = cmd.ExecuteScalar();
                                if (o != null && o != DBNull.Value)
                                {
                                    lErros.Add(string.Format(ASmartProcessorObjects.GetString("O_bilhete_n_0_não_pode_ser_anulado_Última_entrada_registada_1"), strIDTitulo, o.ToString()));
                                    continue;
                                }
                                lTitulosParaAnular.Add(strIDTitulo);
                            }
                        }

                        // Returns the IDs of the credit notes created, one per client group.
                        if (lTitulosParaAnular.Count > 0)
                            listNotasCredito = AProcessarTitulos.Anular(cmd, lTitulosParaAnular, dicLogin["Nome"].ToString(), (int)dicLogin["IDEntidade"], dicLogin["Serie"].ToString(), dicLogin["ATCUD"].ToString(), dicLogin["PontoVenda"].ToString(), strMotivo, bLocalDatabase, (List<int>)dicLogin["ZonasAcesso"]);

                        cmd.Transaction.Commit();
                    }
                    catch (Exception Ex)
                    {
                        lErros.Add(Ex.ToString());
                        cmd.Transaction.Rollback();
                    }
                }

                // For each copy index i, a print command is generated for all new credit notes and
                // sent to the terminal's address. Nothing is printed when the copy count is 0 or
                // no credit note was created.
                int nNumeroViasNC = Convert.ToInt32(dicLogin["NumeroViasNC"]);
                if (nNumeroViasNC > 0 && listNotasCredito.Count > 0)
                {
                    for (int i = 0; i < nNumeroViasNC; i++)
                    {
                        var strParametrosDoc = AProcessarDocumentos.GerarImpressaoDocumento(myConn, listNotasCredito, strPath, (int)dicLogin["IDPontoVenda"], dicLogin["Nome"].ToString(), AProcessarDocumentos.Operacao.Emissao, string.Format(ASmartProcessorObjects.GetString("Emitida_0_via"), nNumeroViasNC), eFormatoFatura, i);
                        if (strParametrosDoc != null)
                        {
                            string strParametros = JsonConvert.SerializeObject(strParametrosDoc);
                            ASmartProcessorObjects.SendComand(dicLogin["remote_addr"].ToString(), "TCP9091", strParametros, dicLogin["GUID"].ToString(), dicLogin["URLPrinterServer"].ToString());
                        }
                    }
                }

                if (listNotasCredito.Count > 0)
                {
                    // Every dicLogin key read here must exist, otherwise the indexer throws after
                    // the transaction has already been committed.
                    APos.PontoVenda pv = new APos.PontoVenda()
                    {
                        nIDPontoVenda = Convert.ToInt32(dicLogin["IDPontoVenda"]),
                        nIDEntidade = Convert.ToInt32(dicLogin["IDEntidade"]),
                        strEntidade = dicLogin["Entidade"].ToString(),
                        strPontoVenda = dicLogin["PontoVenda"].ToString(),
                        strRemote_addr = dicLogin["remote_addr"].ToString(),
                        strSerie = dicLogin["Serie"].ToString(),
                        strATCUD = dicLogin["ATCUD"].ToString(),
                        strUtilizador = dicLogin["Nome"].ToString(),
                        nNumeroViasFT = Convert.ToInt32(dicLogin["NumeroViasFT"]),
                        nNumeroViasGT = Convert.ToInt32(dicLogin["NumeroViasGT"]),
                        bCashDro = Convert.ToBoolean(dicLogin["CashDro"]),
                        strCashDroIP = dicLogin["CashDroIP"].ToString(),
                        strCashDroUser = dicLogin["CashDroUser"].ToString(),
                        strCashDroPassword = dicLogin["CashDroPassword"].ToString(),
                        strCashDroPosId = dicLogin["CashDroPosId"].ToString(),
                        strCashDroPosUser = dicLogin["CashDroPosUser"].ToString(),
                        strGUID = dicLogin["GUID"].ToString(),
                        strURLPrinterServer = dicLogin["URLPrinterServer"].ToString(),
                        listZonasAcesso = (List<int>)dicLogin["ZonasAcesso"]
                    };

                    if (pv.bCashDro)
                    {
                        double dbValorNumerario = 0;
                        // Sums the payment rows whose SAF-T type is 'NU - Numerário', taken from
                        // the invoices of tickets whose IDNotaCreditoLinha points at a line of one
                        // of the new credit notes. The IN list uses one parameter per credit-note
                        // ID, as in GerarImpressao.
                        SqlCommand cmdNC = new SqlCommand(@"SELECT SUM(dbo.FacturasTiposPagamento.Valor) 
FROM            dbo.FacturasLinhas INNER JOIN
                         dbo.Titulos ON dbo.FacturasLinhas.IDFacturaLinha = dbo.Titulos.IDNotaCreditoLinha INNER JOIN
                         dbo.FacturasTiposPagamento ON dbo.Titulos.IDFactura = dbo.FacturasTiposPagamento.IDFactura INNER JOIN
                         dbo.TiposPagamento ON dbo.FacturasTiposPagamento.IDTipoPagamento = dbo.TiposPagamento.IDTipoPagamento
WHERE        dbo.FacturasLinhas.IDFactura IN (" + string.Join(",", listNotasCredito.Select((s, n) => "@IDFactura" + n)) + ") AND dbo.TiposPagamento.TipoSaft='NU - Numerário'", myConn);
                        for (int n = 0; n < listNotasCredito.Count; n++)
                            cmdNC.Parameters.AddWithValue("@IDFactura" + n, listNotasCredito[n]);
                        object oNC = cmdNC.ExecuteScalar();
                        if (oNC != null && oNC != DBNull.Value)
                        {
                            ASmartProcessorObjects.WriteErrorInLog(oNC.ToString());
                            dbValorNumerario = Convert.ToDouble(oNC);
                        }

                        // A refund operation is started only for a positive cash amount, and its
                        // result strings are not used.
                        if (dbValorNumerario > 0)
                        {
                            string strCBResult, strOperationId;
                            APos.SetCashDro_StartPaymentOperation(pv, dbValorNumerario, out strCBResult, out strOperationId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction, using its command. For each ticket it marks the
        /// ticket deleted, logs the cancellation, returns stock, reverses a balance top-up and
        /// reopens the client payment. It also gathers the ticket's document line and writes a
        /// reversing cash line. The tickets are then grouped by client, or by anonymous public
        /// sale, and each group gets one credit note with one line per original document line. It
        /// returns the credit-note IDs.
        /// </summary>
        private static List<string> Anular(SqlCommand cmd, List<string> lTitulosParaAnular, string strUtilizador, int nIDEntidade, string strSerie, string strATCUD, string strPontoVenda, string strMotivo, bool bLocalDatabase, List<int> listZonasAcesso)
        {
            // The key is (Clientes, IDCliente) or (Publico, null). The value holds the group's
            // client data plus "DicFaturaLinhaID", which maps each original document line to the
            // tickets and units being credited. For example, tickets X (client C, line L1, Saldo
            // 1), Y (C, L1, Saldo 2) and Z (no client, L2, Saldo 1) give two credit notes: C with
            // L1 for 3 units, and public with L2 for 1 unit.
            Dictionary<KeyValuePair<TipoLotacao, string>, Dictionary<string, object>> dicUtilizadores = new Dictionary<KeyValuePair<TipoLotacao, string>, Dictionary<string, object>>();

            // One timestamp is shared by every credit note of this call.
            DateTime dtToday = DateTime.Now;

            List<String> listNotasCredito = new List<string>();
            foreach (string strIDTitulo in lTitulosParaAnular)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE Titulos SET Eliminado=1,Sync=0 WHERE IDTitulo=@IDTitulo";
                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                cmd.ExecuteNonQuery();

                cmd.Parameters.Clear();
                cmd.CommandText = "INSERT INTO TitulosLog(IDTitulo,Utilizador,Operacao,Motivo,DataHora) VALUES(@IDTitulo,@Utilizador,@Operacao,@Motivo,GETDATE())";
                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                cmd.Parameters.AddWithValue("@Utilizador", strUtilizador);
                cmd.Parameters.AddWithValue("@Operacao", Operacao.Anulação);
                cmd.Parameters.AddWithValue("@Motivo", strMotivo);
                cmd.ExecuteNonQuery();

                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT TOP 1 IDTarifaLinha FROM Titulos WHERE IDTitulo=@IDTitulo";
                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                object oIDTarifaLinha = cmd.ExecuteScalar();
                if (oIDTarifaLinha != null && oIDTarifaLinha != DBNull.Value)
                {
                    // The Saldo query next reuses the @IDTitulo parameter still on cmd from the
                    // query above, so no Clear is needed between them.
                    int? IDZonaAcesso = listZonasAcesso.Count == 0 ? (int?)null : listZonasAcesso[0];
                    // The units the ticket took from stock (its Saldo, more than one when grouped)
                    // are put back.
                    cmd.CommandText = "SELECT TOP 1 Saldo FROM Titulos WHERE IDTitulo=@IDTitulo";
                    AProcessarDocumentos.ProcessarMovimentoStock(cmd, Convert.ToInt32(cmd.ExecuteScalar()), Convert.ToInt32(oIDTarifaLinha), strUtilizador, IDZonaAcesso, strIDTitulo, ASmartProcessorObjects.bDatabaseLocal, "Anulação");
                }

                cmd.Parameters.Clear();
                // Subtracts the ticket's Valor from its client's balance only when its ticket type
                // is a balance top-up, undoing what Inserir added.
                cmd.CommandText = "UPDATE Clientes SET Saldo=Saldo-(SELECT Valor FROM Titulos WHERE IDTitulo=@IDTitulo) WHERE IDCliente IN (SELECT dbo.Titulos.IDCliente\r\nFROM            dbo.Titulos INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo\r\nWHERE        (dbo.TiposTitulo.EmissaoCarregamentoSaldo = 1) AND (dbo.Titulos.IDTitulo = @IDTitulo))";
                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                cmd.ExecuteNonQuery();

                cmd.Parameters.Clear();
                // Reopens any client tariff payment this ticket had settled.
                cmd.CommandText = "UPDATE ClientesTarifasPagamentos SET Pendente=1,IDTitulo=NULL WHERE IDTitulo=@IDTitulo";
                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                cmd.ExecuteNonQuery();

                DataTable dtTitulo = new DataTable();
                cmd.Parameters.Clear();
                // The INNER JOINs mean a ticket without a document line returns no row, so it gets
                // no credit-note line and no reversing cash line, although it is still marked
                // deleted above.
                cmd.CommandText = @"SELECT DISTINCT 
                         dbo.Documentos.IDCliente, dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.Clientes.NIF, dbo.Clientes.Morada, dbo.Clientes.Morada2, dbo.Clientes.CodigoPostal, dbo.Clientes.Localidade, dbo.Clientes.Pais, 
                         dbo.Documentos.IDTarifa, dbo.Documentos.Desconto, dbo.DocumentosLinhas.IDDocumentoLinha,
                         dbo.Titulos.Valor, dbo.Titulos.TipoPagamento, dbo.Titulos.Saldo
FROM dbo.Titulos INNER JOIN
                         dbo.DocumentosLinhas ON dbo.Titulos.IDDocumentoLinha = dbo.DocumentosLinhas.IDDocumentoLinha INNER JOIN
                         dbo.Documentos ON dbo.DocumentosLinhas.IDDocumento = dbo.Documentos.IDDocumento LEFT OUTER JOIN
                         dbo.Clientes ON dbo.Documentos.IDCliente = dbo.Clientes.IDCliente WHERE dbo.Titulos.IDTitulo = @IDTitulo";
                cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                // Fill completes before the loop, so cmd can be repointed inside the loop by
                // InserirMovimentoCaixa.
                using (SqlDataAdapter a = new SqlDataAdapter(cmd))
                {
                    a.Fill(dtTitulo);

                    foreach (DataRow rowTitulo in dtTitulo.Rows)
                    {
                        object oIDCliente = rowTitulo["IDCliente"] == DBNull.Value ? null : rowTitulo["IDCliente"];
                        // A ticket whose document has no client goes to the single public group.
                        KeyValuePair<TipoLotacao, string> kvParam = oIDCliente != null ? new KeyValuePair<TipoLotacao, string>(TipoLotacao.Clientes, (string)oIDCliente) : new KeyValuePair<TipoLotacao, string>(TipoLotacao.Publico, null);
                        if (!dicUtilizadores.ContainsKey(kvParam))
                        {
                            dicUtilizadores.Add(kvParam, new Dictionary<string, object>());
                            dicUtilizadores[kvParam].Add("IDCliente", oIDCliente);
                            // The first row of a group seeds its client fields and first document
                            // line, so client data, discount and tariff come from the first ticket
                            // seen. Later rows only add document lines.
                            dicUtilizadores[kvParam].Add("DicFaturaLinhaID", new Dictionary<string, FaturaLinha> { { rowTitulo["IDDocumentoLinha"].ToString(), new FaturaLinha() } });
                            dicUtilizadores[kvParam].Add("Numero", rowTitulo["Numero"] == DBNull.Value ? null : rowTitulo["Numero"]);
                            dicUtilizadores[kvParam].Add("Nome", rowTitulo["Nome"] == DBNull.Value ? "" : rowTitulo["Nome"]);
                            dicUtilizadores[kvParam].Add("Morada", rowTitulo["Morada"] == DBNull.Value ? "" : rowTitulo["Morada"]);
                            dicUtilizadores[kvParam].Add("Morada2", rowTitulo["Morada2"] == DBNull.Value ? "" : rowTitulo["Morada2"]);
                            dicUtilizadores[kvParam].Add("Localidade", rowTitulo["Localidade"] == DBNull.Value ? "" : rowTitulo["Localidade"]);
                            dicUtilizadores[kvParam].Add("CodigoPostal", rowTitulo["CodigoPostal"] == DBNull.Value ? "" : rowTitulo["CodigoPostal"]);
                            // NULL values are replaced here: the country defaults to "PT", the
                            // discount to zero and the tariff to -1.
                            dicUtilizadores[kvParam].Add("Pais", rowTitulo["Pais"] == DBNull.Value ? "PT" : rowTitulo["Pais"]);
                            dicUtilizadores[kvParam].Add("NIF", rowTitulo["NIF"] == DBNull.Value ? "" : rowTitulo["NIF"]);
                            dicUtilizadores[kvParam].Add("Desconto", rowTitulo["Desconto"] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(rowTitulo["Desconto"]));
                            dicUtilizadores[kvParam].Add("IDTarifa", rowTitulo["IDTarifa"] == null || rowTitulo["IDTarifa"] == DBNull.Value ? (object)(-1) : rowTitulo["IDTarifa"]);
                        }
                        else
                        {
                            if (!((Dictionary<string, FaturaLinha>)dicUtilizadores[kvParam]["DicFaturaLinhaID"]).ContainsKey(rowTitulo["IDDocumentoLinha"].ToString()))
                                ((Dictionary<string, FaturaLinha>)dicUtilizadores[kvParam]["DicFaturaLinhaID"]).Add(rowTitulo["IDDocumentoLinha"].ToString(), new FaturaLinha());
                        }

                        // Each ticket ID is listed once per document line, while the Saldo of
                        // every row adds to the line's unit count.
                        if (!((Dictionary<string, FaturaLinha>)dicUtilizadores[kvParam]["DicFaturaLinhaID"])[rowTitulo["IDDocumentoLinha"].ToString()].listTitulos.Contains(strIDTitulo))
                            ((Dictionary<string, FaturaLinha>)dicUtilizadores[kvParam]["DicFaturaLinhaID"])[rowTitulo["IDDocumentoLinha"].ToString()].listTitulos.Add(strIDTitulo);

                        ((Dictionary<string, FaturaLinha>)dicUtilizadores[kvParam]["DicFaturaLinhaID"])[rowTitulo["IDDocumentoLinha"].ToString()].nSaldo += Convert.ToInt32(rowTitulo["Saldo"]);

                        // Writes a cash line with origin 2 and sign 'D' for the ticket's gross
                        // value and payment type.
                        InserirMovimentoCaixa(cmd, 2, strIDTitulo, "Titulo Nº: " + strIDTitulo, rowTitulo["Valor"], strPontoVenda, strUtilizador, rowTitulo["TipoPagamento"], 'D');
                    }
                };
            }

            foreach (KeyValuePair<TipoLotacao, string> kvTipoLotacao in dicUtilizadores.Keys)
            {
                string strIDCliente = (string)dicUtilizadores[kvTipoLotacao]["IDCliente"];
                // Numero must be an integer column or NULL, because the value is unboxed directly
                // to int?.
                int? nNumeroFicha = (int?)dicUtilizadores[kvTipoLotacao]["Numero"];
                string strNIF = dicUtilizadores[kvTipoLotacao]["NIF"].ToString();
                string strNome = dicUtilizadores[kvTipoLotacao]["Nome"].ToString();
                int nIDTarifa = Convert.ToInt32(dicUtilizadores[kvTipoLotacao]["IDTarifa"]);
                decimal nDesconto = Convert.ToDecimal(dicUtilizadores[kvTipoLotacao]["Desconto"]);

                AMorada objMorada = null;
                // An address is attached only when Morada is non-empty. Morada and Morada2 are
                // joined with a space, so an empty Morada2 leaves a trailing space.
                if (dicUtilizadores[kvTipoLotacao]["Morada"].ToString() != "")
                {
                    objMorada = new AMorada
                    {
                        strMorada = dicUtilizadores[kvTipoLotacao]["Morada"].ToString() + " " + dicUtilizadores[kvTipoLotacao]["Morada2"].ToString(),
                        strLocalidade = dicUtilizadores[kvTipoLotacao]["Localidade"].ToString(),
                        strCodigoPostal = dicUtilizadores[kvTipoLotacao]["CodigoPostal"].ToString(),
                        strPais = dicUtilizadores[kvTipoLotacao]["Pais"].ToString()
                    };
                }

                // Creates the credit-note header for the group and returns its ID, which the lines
                // below are added to.
                string strIDNotaCredito = AProcessarDocumentos.AddNotaCredito(cmd, dtToday, strUtilizador, nIDEntidade, strIDCliente, strNIF, strNome, nNumeroFicha, objMorada, nDesconto, strSerie, strATCUD, nIDTarifa, ASmartProcessorObjects.GetString("Anulação_de_Titulos"));

                int nLinha = 0;
                foreach (KeyValuePair<string, FaturaLinha> kvDocLinha in (Dictionary<string, FaturaLinha>)dicUtilizadores[kvTipoLotacao]["DicFaturaLinhaID"])
                {
                    Dictionary<string, object> dicRow = new Dictionary<string, object>();
                    cmd.Parameters.Clear();
                    // Reads the original document line. A missing row throws, and the caller rolls
                    // back the whole cancellation.
                    cmd.CommandText = "SELECT dbo.Documentos.DocumentoManual, dbo.Documentos.TipoDocumentoSaft, dbo.Documentos.Serie, dbo.Documentos.NumeroDocumento, dbo.DocumentosLinhas.Descricao, dbo.DocumentosLinhas.Valor, \r\ndbo.DocumentosLinhas.IDTaxaIva, ISNULL(dbo.DocumentosLinhas.Desconto, 0) AS Desconto, ISNULL(dbo.Documentos.Desconto, 0) AS DescontoFinanceiro, dbo.DocumentosLinhas.IDDocumentoLinha, dbo.TaxasIva.TaxaIva\r\nFROM dbo.DocumentosLinhas INNER JOIN\r\n                         dbo.Documentos ON dbo.DocumentosLinhas.IDDocumento = dbo.Documentos.IDDocumento INNER JOIN\r\n                         dbo.TaxasIva ON dbo.DocumentosLinhas.IDTaxaIva = dbo.TaxasIva.IDTaxaIva WHERE IDDocumentoLinha=@IDDocumentoLinha";
                    cmd.Parameters.AddWithValue("@IDDocumentoLinha", kvDocLinha.Key);
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read())
                            throw new Exception("Erro ao obter dados da linha para anulação");

                        for (int i = 0; i < r.VisibleFieldCount; ++i)
                            dicRow.Add(r.GetName(i), r[i]);
                    };

                    // Valor is treated as a unit price, and VAT uses the same formula as Inserir.
                    // For example, 10 per unit, 3 units, 10% line discount, 5% document discount
                    // and 23% VAT give 27 after the line discount, 25.65 after the document
                    // discount, and VAT 5.8995, rounded to 5.90.
                    decimal nValor = dicRow["Valor"] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(dicRow["Valor"]);
                    decimal nDescontoComercial = dicRow["Desconto"] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(dicRow["Desconto"]);
                    decimal subTotalTitulo = nValor * kvDocLinha.Value.nSaldo;
                    decimal totalTitulo = subTotalTitulo - subTotalTitulo * nDescontoComercial / 100;
                    decimal nIVA = Math.Round((totalTitulo - totalTitulo * Convert.ToDecimal(dicRow["DescontoFinanceiro"]) / 100) * Convert.ToDecimal(dicRow["TaxaIva"]) / 100, 2, MidpointRounding.AwayFromZero);

                    string strNumeroManualDocOrigem = dicRow["DocumentoManual"] == DBNull.Value ? "" : dicRow["DocumentoManual"].ToString();
                    string strTipoDocumentoSaft = dicRow["TipoDocumentoSaft"] == DBNull.Value ? "" : dicRow["TipoDocumentoSaft"].ToString();
                    string strSerieDocOrigem = dicRow["Serie"] == DBNull.Value ? "" : dicRow["Serie"].ToString();
                    string strDescricaoTitulo = dicRow["Descricao"] == DBNull.Value ? "" : dicRow["Descricao"].ToString();
                    int nIDTaxaIVA = dicRow["IDTaxaIva"] == DBNull.Value ? 0 : Convert.ToInt32(dicRow["IDTaxaIva"]);
                    string strNumeroDocOrigem = dicRow["NumeroDocumento"] == DBNull.Value ? "" : dicRow["NumeroDocumento"].ToString();

                    string strIDDocumentoLinha = "";
                    // A manual source document is referenced by its manual number. Otherwise the
                    // reference is type, series and number; for example "Ref:FT  A/12 - " followed
                    // by the localized cancellation text and the line description.
                    if (strNumeroManualDocOrigem != "")
                        strIDDocumentoLinha = AProcessarDocumentos.AddDocumentoLinha(cmd, strIDNotaCredito, nLinha++, kvDocLinha.Value.nSaldo, string.Format("Ref:{0} - {1} {2}", strNumeroManualDocOrigem, ASmartProcessorObjects.GetString("Anulação_"), strDescricaoTitulo), nValor, nIVA, nIDTaxaIVA, nDescontoComercial, kvDocLinha.Key);
                    else
                        strIDDocumentoLinha = AProcessarDocumentos.AddDocumentoLinha(cmd, strIDNotaCredito, nLinha++, kvDocLinha.Value.nSaldo, string.Format("Ref:{0}  {1}/{2} - {3} {4}", strTipoDocumentoSaft, strSerieDocOrigem, strNumeroDocOrigem, ASmartProcessorObjects.GetString("Anulação_"), strDescricaoTitulo), nValor, nIVA, nIDTaxaIVA, nDescontoComercial, kvDocLinha.Key);

                    // Links each ticket to the credit-note line that reverses it and clears Sync
                    // again.
                    foreach (string strIDTitulo in kvDocLinha.Value.listTitulos)
                    {
                        cmd.Parameters.Clear();
                        cmd.CommandText = "UPDATE Titulos SET IDDocumentoAnulacaoLinha=@IDDocumentoAnulacaoLinha,Sync=0 FROM Titulos WHERE IDTitulo=@IDTitulo";
                        cmd.Parameters.AddWithValue("@IDDocumentoAnulacaoLinha", strIDDocumentoLinha);
                        cmd.Parameters.AddWithValue("@IDTitulo", strIDTitulo);
                        cmd.ExecuteNonQuery();
                    }

                    // The credit note's totals are recalculated after each added line, so they
                    // include every line added so far.
                    AProcessarDocumentos.SetTotais(cmd, strIDNotaCredito);
                }

                listNotasCredito.Add(strIDNotaCredito);
            }

            return listNotasCredito;
        }
    }
}
