/*
 * Builds the print model for one transport document and cancels a batch of transport documents,
 * reversing their stock movements. ImprimirTransporte reads the header, lines, entity and VAT rate
 * in one joined query. It copies header fields from the first row, then walks every row to build
 * '#'-joined column strings and per-rate VAT totals, and finally produces the QR/barcode bytes
 * from the filled model. AnularTransporte first rejects the call if the newest stored document is
 * dated after the current clock or the login's Serie matches a DocumentoManualSerie. It then loads
 * the lines of all requested documents and, inside one transaction, marks each document cancelled,
 * checks stock and posts reversing movements through ProcessarMovimentoStock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Diagnostics;
using System.Web;

namespace SmartProcessor
{
    public partial class AProcessarDocumentos
    {

        /// <summary>
        /// Groups the number, date and series of a manual document as plain public fields.
        /// </summary>
        public class DocumentoManual
        {

            public string strDocumentoManual;
            public DateTime dtDocumentoManualData;
            public string strDocumentoManualSerie;

        }

        /// <summary>
        /// Payment type record: an id, an amount stored as float and a description.
        /// </summary>
        public class TipoPagamento
        {
            public int IDTipoPagamento;
            public float dValor;
            public string strDescricao;
        }
        /// <summary>
        /// ImprimirTransporte compares the TipoDocumentoSaft column as a plain string rather than
        /// through this enum, and its switch also handles "GR", which is not a member here.
        /// </summary>
        public enum TipoDocumentoSaft
        {
            FT, NC, FS, RG, PF, NE, GT, GD, GC, GA
        }

        /// <summary>
        /// Returns a new AImprimirDocumento that is filled only when the query finds rows;
        /// otherwise only the field initialisers apply. nVia matters only for Emissao, where it
        /// replaces a stored print count of zero.
        /// </summary>
        public static AImprimirDocumento ImprimirTransporte(SqlConnection myConn, string strIDDocumento, Operacao op, int nVia, PrinterFormat f)
        {
            AImprimirDocumento AImprimir = new AImprimirDocumento();
            DataTable dtDocumento = new DataTable();

            // The INNER JOINs to the lines and Entidades mean a document without lines or without
            // an entity yields no rows. The LEFT JOIN keeps lines without a VAT rate, leaving
            // TaxaIva, Motivo and Saft null for them. Rows come back in line id order, which is
            // the printed order.
            SqlDataAdapter da = new SqlDataAdapter(@"SELECT        dbo.DocumentosTransporte.Data + dbo.DocumentosTransporte.Hora AS DataHora, dbo.DocumentosTransporte.Anulada, dbo.DocumentosTransporte.TipoDocumentoSaft, dbo.DocumentosTransporte.Serie, 
                         dbo.DocumentosTransporte.NumeroDocumento, dbo.DocumentosTransporte.NumImpressoes, dbo.DocumentosTransporteLinhas.Descricao, dbo.DocumentosTransporteLinhas.Valor, dbo.DocumentosTransporteLinhas.Qtd, 
                         dbo.Entidades.Nome AS Entidade, dbo.Entidades.Morada, dbo.Entidades.Morada2, dbo.Entidades.CodigoPostal, dbo.Entidades.Localidade, dbo.Entidades.NIF AS NIFEntidade, dbo.DocumentosTransporte.NIF, 
                         dbo.DocumentosTransporteLinhas.ValorImposto, dbo.TaxasIva.TaxaIva, dbo.DocumentosTransporte.EmitidoPor, dbo.DocumentosTransporte.Nome, dbo.DocumentosTransporteLinhas.Desconto, 
                         dbo.DocumentosTransporte.Desconto AS DescontoFinanceiro, dbo.DocumentosTransporte.Hash, dbo.DocumentosTransporte.DocumentoManual, dbo.DocumentosTransporte.Morada AS MoradaCliente, dbo.TaxasIva.Motivo, 
                         dbo.DocumentosTransporte.Localidade AS LocalidadeCliente, dbo.DocumentosTransporte.CodigoPostal AS CodigoPostalCliente, dbo.DocumentosTransporte.MoradaCarga, dbo.DocumentosTransporte.LocalidadeCarga, 
                         dbo.DocumentosTransporte.CodigoPostalCarga, dbo.DocumentosTransporte.MoradaDescarga, dbo.DocumentosTransporte.LocalidadeDescarga, dbo.DocumentosTransporte.CodigoPostalDescarga, 
                         dbo.DocumentosTransporte.MatriculaCarga, dbo.DocumentosTransporte.DataHoraCarga, dbo.DocumentosTransporte.DataHoraDescarga, dbo.DocumentosTransporte.CodigoAT, dbo.DocumentosTransporte.Observacoes, 
                         dbo.DocumentosTransporte.Pais, dbo.DocumentosTransporte.ATCUD, dbo.TaxasIva.Regiao, dbo.TaxasIva.Saft
FROM            dbo.DocumentosTransporte INNER JOIN
                         dbo.DocumentosTransporteLinhas ON dbo.DocumentosTransporte.IDDocumentoTransporte = dbo.DocumentosTransporteLinhas.IDDocumentoTransporte INNER JOIN
                         dbo.Entidades ON dbo.DocumentosTransporte.IDEntidade = dbo.Entidades.IDEntidade LEFT OUTER JOIN
                         dbo.TaxasIva ON dbo.DocumentosTransporteLinhas.IDTaxaIva = dbo.TaxasIva.IDTaxaIva
WHERE dbo.DocumentosTransporte.IDDocumentoTransporte=@IDDocumentoTransporte ORDER BY dbo.DocumentosTransporteLinhas.IDDocumentoTransporteLinha", myConn);
            da.SelectCommand.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
            da.Fill(dtDocumento);

            // Header columns repeat on every joined row, so header fields are read from the first
            // row only.
            if (dtDocumento.Rows.Count > 0)
            {
                AImprimir.strCodigoAT = dtDocumento.Rows[0]["CodigoAT"] == DBNull.Value ? "" : dtDocumento.Rows[0]["CodigoAT"].ToString();
                AImprimir.strIDDocumento = strIDDocumento;
                // DataHora is Data + Hora added in SQL; a null result prints as 1900-01-01.
                AImprimir.dtDataHora = dtDocumento.Rows[0]["DataHora"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dtDocumento.Rows[0]["DataHora"]);
                AImprimir.bAnulada = dtDocumento.Rows[0]["Anulada"] != DBNull.Value && Convert.ToBoolean(dtDocumento.Rows[0]["Anulada"]);

                string strDocumento = dtDocumento.Rows[0]["TipoDocumentoSaft"] == DBNull.Value ? "" : dtDocumento.Rows[0]["TipoDocumentoSaft"].ToString();
                string strNumero = dtDocumento.Rows[0]["NumeroDocumento"] == DBNull.Value ? "" : dtDocumento.Rows[0]["NumeroDocumento"].ToString();
                string strSerie = dtDocumento.Rows[0]["Serie"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Serie"].ToString();

                // With type "GT", series "A" and number "15" this gives "GT A/15". An empty type
                // yields an empty string even when a series and number exist.
                AImprimir.strNumeroDocumento = strDocumento.Length > 0 ? strDocumento + " " + strSerie + '/' + strNumero : "";

                // NumImpressoes is the stored print count and decides the copy label.
                int nVias = dtDocumento.Rows[0]["NumImpressoes"] == DBNull.Value ? 0 : Convert.ToInt32(dtDocumento.Rows[0]["NumImpressoes"]);
                if (op == Operacao.Emissao)
                {
                    // Only a stored count of zero is replaced, e.g. nVia 2 with NumImpressoes 0
                    // gives "Triplicado". A count of 3 or more matches no case below and leaves
                    // strNumImpressoes null.
                    if (nVia > 0 && nVias == 0)
                    {
                        nVias = nVia;
                    }
                    switch (nVias)
                    {
                        case 0:
                            AImprimir.strNumImpressoes = "Original";
                            break;
                        case 1:
                            AImprimir.strNumImpressoes = "Duplicado";
                            break;
                        case 2:
                            AImprimir.strNumImpressoes = "Triplicado";
                            break;
                    }

                }
                else
                {
                    // For any other operation, 0 prints "Original" and a count n prints (n+1)
                    // followed by "ªVia", e.g. 1 gives "2ªVia".
                    AImprimir.strNumImpressoes = nVias == 0 ? "Original" : (nVias + 1) + "ªVia";
                }

                AImprimir.strEntidade = dtDocumento.Rows[0]["Entidade"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Entidade"].ToString();
                // Because of operator precedence, a null Morada yields "" and Morada2 is ignored.
                // Otherwise Morada, a space and Morada2 (or "") are joined.
                AImprimir.strMoradaEntidade = dtDocumento.Rows[0]["Morada"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Morada"].ToString() + " " + (dtDocumento.Rows[0]["Morada2"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Morada2"].ToString());
                AImprimir.strCodigoPostalEntidade = dtDocumento.Rows[0]["CodigoPostal"] == DBNull.Value ? "" : dtDocumento.Rows[0]["CodigoPostal"].ToString();
                AImprimir.strLocalidadeEntidade = dtDocumento.Rows[0]["Localidade"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Localidade"].ToString();
                AImprimir.strNIFEntidade = dtDocumento.Rows[0]["NIFEntidade"] == DBNull.Value ? "" : dtDocumento.Rows[0]["NIFEntidade"].ToString();
                AImprimir.strEmitidoPor = dtDocumento.Rows[0]["EmitidoPor"] == DBNull.Value ? "" : dtDocumento.Rows[0]["EmitidoPor"].ToString();

                // Transport documents carry no customer number, so a fixed "0" is printed.
                AImprimir.strNumeroCliente = "0";
                AImprimir.strNIFCliente = dtDocumento.Rows[0]["NIF"] == DBNull.Value ? "" : dtDocumento.Rows[0]["NIF"].ToString();
                AImprimir.strNomeCliente = dtDocumento.Rows[0]["Nome"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Nome"].ToString();
                AImprimir.strMoradaCliente = dtDocumento.Rows[0]["MoradaCliente"] == DBNull.Value ? "" : dtDocumento.Rows[0]["MoradaCliente"].ToString();
                AImprimir.strLocalidadeCliente = dtDocumento.Rows[0]["LocalidadeCliente"] == DBNull.Value ? "" : dtDocumento.Rows[0]["LocalidadeCliente"].ToString();
                AImprimir.strCodigoPostalCliente = dtDocumento.Rows[0]["CodigoPostalCliente"] == DBNull.Value ? "" : dtDocumento.Rows[0]["CodigoPostalCliente"].ToString();

                AImprimir.strMatricula = dtDocumento.Rows[0]["MatriculaCarga"] == DBNull.Value ? "" : dtDocumento.Rows[0]["MatriculaCarga"].ToString();

                // The load place is composed only when MoradaCarga is non-empty; otherwise
                // strLocalCarga keeps its "" default. Address "A", postal code "B" and locality
                // "C" give "A - B C".
                string strMoradaCarga = dtDocumento.Rows[0]["MoradaCarga"] == DBNull.Value ? "" : dtDocumento.Rows[0]["MoradaCarga"].ToString();
                if (strMoradaCarga != "")
                {
                    string strLocalidadeCarga = dtDocumento.Rows[0]["LocalidadeCarga"] == DBNull.Value ? "" : dtDocumento.Rows[0]["LocalidadeCarga"].ToString();
                    string strCodigoPostalCarga = dtDocumento.Rows[0]["CodigoPostalCarga"] == DBNull.Value ? "" : dtDocumento.Rows[0]["CodigoPostalCarga"].ToString();
                    AImprimir.strLocalCarga = strMoradaCarga + " - " + strCodigoPostalCarga + " " + strLocalidadeCarga;
                }

                // Load and unload times use a 24-hour "yyyy-MM-dd HH:mm" layout, or "" when null.
                AImprimir.strDataHoraCarga = dtDocumento.Rows[0]["DataHoraCarga"] == DBNull.Value ? "" : Convert.ToDateTime(dtDocumento.Rows[0]["DataHoraCarga"]).ToString("yyyy-MM-dd HH:mm");

                // Same composition as the load place, for the unload address.
                string strMoradaDescarga = dtDocumento.Rows[0]["MoradaDescarga"] == DBNull.Value ? "" : dtDocumento.Rows[0]["MoradaDescarga"].ToString();
                if (strMoradaDescarga != "")
                {
                    string strLocalidadeDescarga = dtDocumento.Rows[0]["LocalidadeDescarga"] == DBNull.Value ? "" : dtDocumento.Rows[0]["LocalidadeDescarga"].ToString();
                    string strCodigoPostalDescarga = dtDocumento.Rows[0]["CodigoPostalDescarga"] == DBNull.Value ? "" : dtDocumento.Rows[0]["CodigoPostalDescarga"].ToString();
                    AImprimir.strLocalDescarga = strMoradaDescarga + " - " + strCodigoPostalDescarga + " " + strLocalidadeDescarga;
                }

                AImprimir.strDataHoraDescarga = dtDocumento.Rows[0]["DataHoraDescarga"] == DBNull.Value ? "" : Convert.ToDateTime(dtDocumento.Rows[0]["DataHoraDescarga"]).ToString("yyyy-MM-dd HH:mm");

                
                string strHash = dtDocumento.Rows[0]["Hash"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Hash"].ToString();
                // The stored hash must have at least 31 characters. Characters at positions 1, 11,
                // 21 and 31 are printed ahead of the certification text, so an empty or short hash
                // throws ArgumentOutOfRangeException.
                AImprimir.strSaft = strHash.Substring(0, 1) + strHash.Substring(10, 1) + strHash.Substring(20, 1) + strHash.Substring(30, 1) + "-" + "Processado por Programa Certificado n.º 2726/AT";

                // Document-level discount as a percentage, applied to every line after its own
                // line discount.
                decimal dDesconto = dtDocumento.Rows[0]["DescontoFinanceiro"] == DBNull.Value ? 0 : Convert.ToDecimal(dtDocumento.Rows[0]["DescontoFinanceiro"]);

                // Codes not listed here, such as FT or NC, leave strTipoDocumento null.
                switch (strDocumento)
                {
                    case "GR":
                        AImprimir.strTipoDocumento = "Guia de remessa";
                        break;
                    case "GT":
                        AImprimir.strTipoDocumento = "Guia de transporte";
                        break;
                    case "GA":
                        AImprimir.strTipoDocumento = "Guia de movimentação de ativos próprios";
                        break;
                    case "GC":
                        AImprimir.strTipoDocumento = "Guia de consignação";
                        break;
                    case "GD":
                        AImprimir.strTipoDocumento = "Guia de devolução";
                        break;
                }

                // These lists are parallel columns with one entry per printed row, so index i in
                // each list refers to the same row. lMotivos and lTaxasIva are not row-aligned:
                // they hold distinct notes and one entry per distinct rate.
                List<string> lQuantidades = new List<string>();
                List<string> lDescricoes = new List<string>();
                List<string> lValores = new List<string>();
                List<string> lDescontos = new List<string>();
                List<string> lTotais = new List<string>();
                List<string> lMotivos = new List<string>();
                List<string> lTaxas = new List<string>();
                List<TaxaIncidencia> lTaxasIva = new List<TaxaIncidencia>();
                List<string> lTotaisLinhas = new List<string>();
                decimal dTotalSemIva = 0;
                decimal dTotalIva = 0;
                decimal dDescontoFinanceiro = 0;
                // Each joined row is one document line.
                foreach (DataRow dr in dtDocumento.Rows)
                {
                    int nQuantidade = dr["Qtd"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Qtd"]);
                    decimal dValor = dr["Valor"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["Valor"]);
                    decimal dDesconto1 = dr["Desconto"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["Desconto"]);
                    decimal dTaxaIva = dr["TaxaIva"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["TaxaIva"]);

                    // Net line value after the line discount. Valor 10, Qtd 3 and Desconto 10 give
                    // 30 - 3 = 27; a document discount of 5 then gives 27 - 1.35 = 25.65.
                    decimal dTotalLinhaSemIva = (dValor * nQuantidade) - ((dValor * nQuantidade) * (dDesconto1 / 100));
                    decimal dTotalLinhaSemIvaComDesconto = dTotalLinhaSemIva - (dTotalLinhaSemIva * (dDesconto / 100));

                    string strMotivo = dr["Motivo"] == DBNull.Value ? "" : dr["Motivo"].ToString();
                    dValor = 0;
                    dTotalLinhaSemIva = 0;
                    dTotalLinhaSemIvaComDesconto = 0;
                    lQuantidades.Add(nQuantidade.ToString());
                    
                    // On 48-column thermal paper the description is cut into chunks of at most 36
                    // characters, each its own row. An 80-character text becomes rows of 36, 36
                    // and 8.
                    if (f == PrinterFormat.Thermal48)
                    {
                        string strDescricao = dr["Descricao"].ToString();
                        while (strDescricao != "")
                        {
                            if (strDescricao.Length > 36)
                            {
                                lDescricoes.Add(strDescricao.Substring(0, 36));
                                strDescricao = strDescricao.Substring(36);
                            }
                            else
                            {
                                lDescricoes.Add(strDescricao);
                                break;
                            }
                        }
                    }
                    else
                    {
                        lDescricoes.Add(dr["Descricao"].ToString());
                    }
                    lValores.Add(dValor.ToString("0.00"));
                    lDescontos.Add(dDesconto1.ToString("0.00"));
                    lTotais.Add(dTotalLinhaSemIva.ToString("0.00"));
                    // An exemption note is added once per distinct rate and reason text, however
                    // many lines share it.
                    if (strMotivo != "" && !lMotivos.Contains("Motivo de isenção do iva " + dTaxaIva.ToString("0.00") + "% : " + strMotivo))
                    {
                        lMotivos.Add("Motivo de isenção do iva " + dTaxaIva.ToString("0.00") + "% : " + strMotivo);
                    }
                    // The rate column shows the rate as a whole number with no decimals.
                    lTaxas.Add(dTaxaIva.ToString("0"));
                    // Net and VAT are rounded to two places separately and then added. 25.65 at
                    // 23% gives 25.65 + 5.90 = 31.55.
                    lTotaisLinhas.Add((Math.Round(dTotalLinhaSemIvaComDesconto, 2) + Math.Round(dTotalLinhaSemIvaComDesconto * (dTaxaIva / 100), 2)).ToString("0.00"));
                    // decimal.Equals compares numeric value, so 23 and 23.00 fall into the same
                    // rate entry.
                    TaxaIncidencia Taxa = lTaxasIva.Find(a => a.dTaxa.Equals(dTaxaIva));
                    if (Taxa != null)
                    {
                        // Rounded per-line amounts are summed, so each rate's totals equal the sum
                        // of the printed line figures.
                        Taxa.dIva += Math.Round(dTotalLinhaSemIvaComDesconto * (dTaxaIva / 100), 2);
                        Taxa.dIncidencia += Math.Round(dTotalLinhaSemIvaComDesconto, 2);

                    }
                    else
                    {
                        // A VAT rate gets its TaxaIncidencia entry the first time it appears. A
                        // line without a rate counts as exempt (ISE); otherwise Enum.Parse requires
                        // the line's Saft column to hold a TipoTaxa name, and throws on an unknown
                        // value. Later lines with the same rate never re-read Saft.
                        lTaxasIva.Add(new TaxaIncidencia { dTaxa = dTaxaIva, dIva = Math.Round(dTotalLinhaSemIvaComDesconto * (dTaxaIva / 100), 2), dIncidencia = Math.Round(dTotalLinhaSemIvaComDesconto, 2), eTipoTaxa = dr["Saft"] == DBNull.Value ? ASAFT_QRCODE.TipoTaxa.ISE : (ASAFT_QRCODE.TipoTaxa)Enum.Parse(typeof(ASAFT_QRCODE.TipoTaxa), dr["Saft"].ToString()) });
                    }

                    // When a description wrapped into several rows, every other column gets blank
                    // " " entries until it matches. Three chunks add two blanks to each column.
                    while (lQuantidades.Count < lDescricoes.Count)
                    {
                        lQuantidades.Add(" ");
                        lValores.Add(" ");
                        lDescontos.Add(" ");
                        lTotais.Add(" ");
                        lTotaisLinhas.Add(" ");
                        lTaxas.Add(" ");
                    }
                }
                // Each column becomes one string with '#' between rows.
                AImprimir.strQtd = String.Join("#", lQuantidades);
                AImprimir.strDescricao = String.Join("#", lDescricoes);
                AImprimir.strValor = String.Join("#", lValores);
                AImprimir.strDescontoComercial = String.Join("#", lDescontos);
                AImprimir.strTotal = String.Join("#", lTotais);
                AImprimir.strTotalLinha = String.Join("#", lTotaisLinhas);
                AImprimir.strMotivo = String.Join("#", lMotivos);
                AImprimir.strTaxaIva = String.Join("#", lTaxas);
                AImprimir.strDescontoFinanceiro = dDescontoFinanceiro.ToString("0.00");
                AImprimir.strValorSemIva = dTotalSemIva.ToString("0.00");
                AImprimir.strValorIva = dTotalIva.ToString("0.00");
                AImprimir.strValorTotal = (dTotalSemIva + dTotalIva).ToString("0.00");

                AImprimir.strTipoPagamento = "";
                // Any non-empty manual document reference is printed after the fixed "Cópia do
                // documento original - " prefix.
                AImprimir.strDocumentoManual = dtDocumento.Rows[0]["DocumentoManual"] == DBNull.Value || dtDocumento.Rows[0]["DocumentoManual"].ToString() == "" ? "" : "Cópia do documento original - " + dtDocumento.Rows[0]["DocumentoManual"].ToString();
                AImprimir.strObservacoes = dtDocumento.Rows[0]["Observacoes"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Observacoes"].ToString();

                // Rates appear in the order each was first met. Decimals are joined with their
                // default ToString, which uses the current culture's decimal separator.
                if (lTaxasIva.Count > 0)
                {
                    AImprimir.strTaxa = String.Join("#", lTaxasIva.Select(x => x.dTaxa).ToList());
                    AImprimir.strTaxaTotalIva = String.Join("#", lTaxasIva.Select(x => x.dIva).ToList());
                    AImprimir.strTaxaTotalIncidencia = String.Join("#", lTaxasIva.Select(x => x.dIncidencia).ToList());
                }

                // With no ATCUD the code passes "0"; otherwise the document number is appended
                // after a dash, e.g. "ABC" and "15" give "ABC-15".
                string strATCUD = dtDocumento.Rows[0]["ATCUD"] == DBNull.Value ? "" : dtDocumento.Rows[0]["ATCUD"].ToString();
                if (strATCUD == "")
                {
                    strATCUD = "0";
                }
                else
                {
                    strATCUD = strATCUD + '-' + strNumero;
                }

                string strPais = dtDocumento.Rows[0]["Pais"] == DBNull.Value ? "" : dtDocumento.Rows[0]["Pais"].ToString();
                // The barcode is built from the filled model, so this call must stay after every
                // field assignment above.
                AImprimir.byteBarCode = ASAFT_QRCODE.GetBarCodeTransporte(AImprimir, strATCUD, strPais);
            }
            return AImprimir;
        }
      
        /// <summary>
        /// Holds the values of a cash-box closing printout, mostly as preformatted strings, plus
        /// the closing date and the closing user.
        /// </summary>
        public class AImprimirFechoCaixa
        {
            public string strIDCaixa;
            public string strPontoVenda;
            public string strVendasTipoPagamento;
            public string strVendasTipoPagamentoValor;
            public string strVendasTotal;
            public string strDevolucoesTipoPagamento;
            public string strDevolucoesTipoPagamentoValor;
            public string strDevolucoesTotal;
            public string strTitulosEmitidos;
            public string strTitulosDevolvidos;
            public string strProdutosEmitidos;
            public string strProdutosDevolvidos;
            public string strSaldo;
            public DateTime dtDataFecho;
            public string strFechadoPor;

        }
        /// <summary>
        /// Print model for one document. Multi-row columns such as strQtd or strDescricao are
        /// '#'-joined strings aligned by index. Transport-only fields default to "" so they print
        /// blank when ImprimirTransporte does not set them.
        /// </summary>
        public class AImprimirDocumento
        {
            public string strIDDocumento;
            public string strNumImpressoes;
            public string strEntidade;
            public string strMoradaEntidade;
            public string strCodigoPostalEntidade;
            public string strLocalidadeEntidade;
            public string strNIFEntidade;
            public string strNumeroDocumento;
            public DateTime dtDataHora;
            public string strNIFCliente;
            public string strNomeCliente;
            public string strNumeroCliente;
            public string strMoradaCliente;
            public string strLocalidadeCliente;
            public string strCodigoPostalCliente;
            public string strTipoDocumento;
            public string strQtd;
            public string strDescricao;
            public string strValor;
            public string strDescontoComercial;
            public string strTotal;
            public string strEmitidoPor;
            public string strSaft;
            public bool bAnulada;
            public string strValorSemIva;
            public string strValorIva;
            public string strValorTotal;
            public string strTipoPagamento;
            public string strTaxaIva;
            public string strMotivo;
            public string strDocumentoManual;
            public string strDescontoFinanceiro;
            public string strTotalLinha;
            public string strTaxa;
            public string strTaxaTotalIva;
            public string strTaxaTotalIncidencia;
            public byte[] byteBarCode;
            public string strMatricula = "";
            public string strLocalCarga = "";
            public string strLocalDescarga = "";
            public string strDataHoraCarga = "";
            public string strDataHoraDescarga = "";
            public string strCodigoAT = "";
            public string strObservacoes = "";

        }
        /// <summary>
        /// One entry per distinct VAT rate. dIva and dIncidencia accumulate the rounded line VAT
        /// and net values, and eTipoTaxa is taken from the first line with that rate.
        /// </summary>
        public class TaxaIncidencia
        {
            public ASAFT_QRCODE.TipoTaxa eTipoTaxa { get; set; }
            public decimal dTaxa { get; set; }
            public decimal dIva { get; set; }
            public decimal dIncidencia { get; set; }
        }
        /// <summary>
        /// Impressao and Venda are aliases with the same value as Emissao, so a check for
        /// Operacao.Emissao also matches them.
        /// </summary>
        public enum Operacao
        {
            Emissao, ImpressaoEfetuada, Reimpressao, Anulação, Impressao = Emissao, Venda = Emissao
        }

        /// <summary>
        /// Validation failures add a localized message to lErros and return before anything is
        /// changed. Stock shortages and database errors roll back the whole transaction and are
        /// rethrown, so either every listed document is cancelled or none is.
        /// </summary>
        public static void AnularTransporte(SqlConnection myConn, List<string> listDocumentos, string strPath, Dictionary<string, object> dicLogin, Operacao op, string strMotivo, ref List<string> lErros, PrinterFormat eFormatoFatura, bool bLocalDatabase)
        {

            // Rejects the call when the newest stored document is later than the local clock. If
            // that document is today at 15:00 and now is 14:30, the time comparison below fails.
            SqlCommand cmdDataCorreta = new SqlCommand("SELECT TOP 1 Data+Hora AS DaraHora FROM DocumentosTransporte ORDER BY Data DESC, Hora DESC", myConn);
            object oResultData = cmdDataCorreta.ExecuteScalar();
            if (oResultData != null && oResultData != DBNull.Value)
            {

                if (Convert.ToDateTime(oResultData).Date > DateTime.Now.Date)
                {
                    lErros.Add(ASmartProcessorObjects.GetString("Data_inválida"));
                    return;
                }
            }
            // On the same calendar day only the time of day is compared.
            if (oResultData != null && oResultData != DBNull.Value)
            {
                if (Convert.ToDateTime(oResultData).Date == DateTime.Now.Date)
                {
                    if (Convert.ToDateTime(oResultData).TimeOfDay > DateTime.Now.TimeOfDay)
                    {
                        lErros.Add(ASmartProcessorObjects.GetString("Data_inválida"));
                        return;
                    }
                }

            }

            // Any transport document whose DocumentoManualSerie equals the login's Serie blocks
            // cancellation, reported as a closed series.
            SqlCommand cmdSerieFechada = new SqlCommand("SELECT TOP 1 IDDocumentoTransporte FROM DocumentosTransporte WHERE DocumentoManualSerie=@Serie", myConn);
            cmdSerieFechada.Parameters.AddWithValue("@Serie", Convert.ToString(dicLogin["Serie"]));
            object oResult = cmdSerieFechada.ExecuteScalar();
            if (oResult != null && oResult != DBNull.Value)
            {
                lErros.Add(ASmartProcessorObjects.GetString("Série_fechada"));
                return;
            }

            // Builds one named placeholder per id (@IDDocumento0, @IDDocumento1, …) so the ids go
            // into the IN list as parameters. An empty list becomes IN (''), which matches
            // nothing.
            List<string> lParametrosDocumentos = new List<string>();
            for (int nIndice = 0; nIndice < listDocumentos.Count; nIndice++)
            {
                lParametrosDocumentos.Add("@IDDocumento" + nIndice);
            }

            DataTable dtLinhas = new DataTable();
            // The INNER JOINs to TarifasLinhas and TiposTitulo drop lines without a tariff line or
            // title type, so those lines get no stock check or movement. These rows are read
            // before the transaction starts.
            SqlDataAdapter daLinhas = new SqlDataAdapter(@"SELECT   dbo.DocumentosTransporteLinhas.IDDocumentoTransporte, dbo.DocumentosTransporteLinhas.Descricao, dbo.DocumentosTransporteLinhas.Qtd, dbo.DocumentosTransporteLinhas.IDTarifaLinha, dbo.DocumentosTransporte.IDZonaAcessoCarga, 
                         dbo.DocumentosTransporte.IDZonaAcessoDescarga, dbo.TiposTitulo.SemControloQuantidade, dbo.TiposTitulo.ControlarQuantidadeZonaAcesso, dbo.TiposTitulo.ClassificacaoSaft
FROM            dbo.DocumentosTransporteLinhas INNER JOIN
                         dbo.DocumentosTransporte ON dbo.DocumentosTransporteLinhas.IDDocumentoTransporte = dbo.DocumentosTransporte.IDDocumentoTransporte INNER JOIN
                         dbo.TarifasLinhas ON dbo.DocumentosTransporteLinhas.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo
WHERE dbo.DocumentosTransporte.IDDocumentoTransporte IN (" + (lParametrosDocumentos.Count > 0 ? String.Join(",", lParametrosDocumentos) : "''") + ")", myConn);
            for (int nIndice = 0; nIndice < listDocumentos.Count; nIndice++)
            {
                // A null id is sent as an empty string.
                daLinhas.SelectCommand.Parameters.AddWithValue(lParametrosDocumentos[nIndice], (object)listDocumentos[nIndice] ?? "");
            }
            daLinhas.Fill(dtLinhas);

            // Start a local transaction.
            using (SqlCommand myCommandAux = myConn.CreateCommand())
            {
                try
                {
                    // Every later command runs through myCommandAux on this transaction, including
                    // those issued by ProcessarMovimentoStock, so one rollback undoes all of them.
                    myCommandAux.Transaction = myConn.BeginTransaction(IsolationLevel.ReadUncommitted);

                    foreach (string strIDDocumento in listDocumentos)
                    {
                        // Parameters are cleared on every pass because the same command object is
                        // reused for updates, stock queries and movements.
                        myCommandAux.Parameters.Clear();
                        // Only documents not yet cancelled are updated. The cancel reason
                        // overwrites Observacoes, and Sync is reset to 0.
                        myCommandAux.CommandText = "UPDATE DocumentosTransporte SET Anulada=1,DataHoraAnulacao=GETDATE(),UtilizadorAnulacao=@UtilizadorAnulacao,Observacoes=@Observacoes,Sync=0 WHERE IDDocumentoTransporte=@IDDocumentoTransporte AND ISNULL(Anulada,0)=0";
                        myCommandAux.Parameters.AddWithValue("@UtilizadorAnulacao", dicLogin["Nome"]);
                        myCommandAux.Parameters.AddWithValue("@Observacoes", strMotivo);
                        myCommandAux.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
                        myCommandAux.ExecuteNonQuery();

                        // Picks this document's preloaded lines. Single quotes in the id are
                        // doubled to keep the DataTable filter literal valid.
                        DataRow[] drsLinhas = dtLinhas.Select("IDDocumentoTransporte='" + (strIDDocumento ?? "").Replace("'", "''") + "'");
                        foreach (DataRow dr in drsLinhas)
                        {
                            int nQuantidade = Convert.ToInt32(dr["Qtd"]);
                            int nIDTarifaLinha = Convert.ToInt32(dr["IDTarifaLinha"]);
                            char cClassificacaoSaft;
                            // A null classification counts as 'P'. Char.Parse throws if the value
                            // is not exactly one character.
                            if (dr["ClassificacaoSaft"] != DBNull.Value) { cClassificacaoSaft = Char.Parse(dr["ClassificacaoSaft"].ToString()); } else { cClassificacaoSaft = 'P'; }
                            bool bSemControloQuantidade = dr["SemControloQuantidade"] != DBNull.Value ? Convert.ToBoolean(dr["SemControloQuantidade"]) : false;
                            bool bControlarQuantidadeZonaAcesso = dr["ControlarQuantidadeZonaAcesso"] != DBNull.Value ? Convert.ToBoolean(dr["ControlarQuantidadeZonaAcesso"]) : false;
                            string strDescricao = dr["Descricao"].ToString();
                            int nIDZonaDescarga = dr["IDZonaAcessoDescarga"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IDZonaAcessoDescarga"]);
                            int nIDZonaCarga = dr["IDZonaAcessoCarga"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IDZonaAcessoCarga"]);

                            // Stock is checked only for 'P' titles that keep quantity control.
                            if (cClassificacaoSaft == 'P' && !bSemControloQuantidade)
                            {
                                myCommandAux.Parameters.Clear();
                                // nIDTarifaLinha is an int, so the concatenation inserts only
                                // digits.
                                myCommandAux.CommandText = @"SELECT CASE 
WHEN Quantidade IS NULL THEN NULL 
ELSE Quantidade END AS Stock
FROM  dbo.TiposTitulo INNER JOIN dbo.TarifasLinhas ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE (dbo.TarifasLinhas.IDTarifaLinha =  " + nIDTarifaLinha + ")";
                                object oResult1 = myCommandAux.ExecuteScalar();

                                if (oResult1 != null && oResult1 != DBNull.Value)
                                {
                                    // With stock 5 and a line quantity of 7 this throws, and the
                                    // catch rolls back every document already processed in this
                                    // call.
                                    if (Convert.ToInt32(oResult1) - nQuantidade < 0)
                                    {
                                        throw new Exception(string.Format(ASmartProcessorObjects.GetString("Quantidade_disponivel_é_de_0_1"), Convert.ToInt32(oResult1), strDescricao));
                                    }
                                }

                                // The per-zone stock check applies only when the title controls
                                // quantity per zone and the document has an unload zone.
                                if (bControlarQuantidadeZonaAcesso && nIDZonaDescarga > 0)
                                {
                                    myCommandAux.Parameters.Clear();
                                    myCommandAux.CommandText = @"SELECT  
CASE WHEN Quantidade IS NULL THEN NULL ELSE Quantidade END AS Stock
FROM  dbo.TiposTituloZonasAcesso INNER JOIN dbo.TarifasLinhas ON dbo.TiposTituloZonasAcesso.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo
WHERE dbo.TarifasLinhas.IDTarifaLinha = " + nIDTarifaLinha + " AND dbo.TiposTituloZonasAcesso.IDZonaAcesso IN (" + nIDZonaDescarga + ")";
                                    oResult1 = myCommandAux.ExecuteScalar();

                                    if (oResult1 != null && oResult1 != DBNull.Value && Convert.ToInt32(oResult1) - nQuantidade < 0)
                                    {
                                        throw new Exception(string.Format(ASmartProcessorObjects.GetString("Quantidade_disponivel_é_de_0_1"), Convert.ToInt32(oResult1), strDescricao));
                                    }
                                }
                            }

                            // Reverses the transfer: the unload zone gets -quantity and the load
                            // zone gets +quantity. A line of 4 from zone 2 to zone 7 posts -4 to
                            // zone 7 and +4 to zone 2. Lines with zero quantity or no tariff line
                            // post nothing.
                            if (nQuantidade > 0 && nIDTarifaLinha > 0)
                            {
                                if (nIDZonaDescarga > 0)
                                {
                                    ProcessarMovimentoStock(myCommandAux, -nQuantidade, nIDTarifaLinha, dicLogin["Nome"].ToString(), Convert.ToInt32(dr["IDZonaAcessoDescarga"]), strIDDocumento, bLocalDatabase, "Anulação");
                                }
                                if (nIDZonaCarga > 0)
                                {
                                    ProcessarMovimentoStock(myCommandAux, nQuantidade, nIDTarifaLinha, dicLogin["Nome"].ToString(), Convert.ToInt32(dr["IDZonaAcessoCarga"]), strIDDocumento, bLocalDatabase, "Anulação");
                                }

                            }
                        }
                    }

                    // Commit happens only after every document and line has been processed.
                    myCommandAux.Transaction.Commit();
                }
                catch (Exception e)
                {

                    // Undoes every update and movement from this call, writes the exception to
                    // trace output and rethrows it to the caller.
                    myCommandAux.Transaction.Rollback();
                    Trace.WriteLine(e.ToString());
                    throw e;
                }
            }
        }
    }
}
