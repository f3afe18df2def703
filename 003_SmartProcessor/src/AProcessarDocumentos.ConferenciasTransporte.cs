/*
 * Reads a conference document into an AImprimirDocumento for printing, cancels conference
 * documents in one transaction, and creates transport documents with their lines and stock
 * movements. ImprimirConferencia runs one joined query: its first row supplies the header, and
 * each row is one document line, turned into '#'-joined column strings, per-rate tax totals and a
 * barcode. AnularConferencia refuses to run when the newest stored conference lies ahead of the
 * clock, or when the login series is already in use as a manual series; otherwise it marks every
 * listed document as cancelled. InserirTransporte walks the issuers in order and shares one
 * document across consecutive issuers of the same client unless an issuer bills per title. It adds
 * lines and paired stock movements through the one SqlCommand it is given, then totals and sends
 * each document once and stores the returned code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.Collections;
using System.Web.UI;
using ASAFT_WDT;
using System.ServiceModel;
using System.Drawing.Printing;

namespace SmartProcessor
{
    public partial class AProcessarDocumentos
    {
		#region Conferencia

		/// <summary>
		/// Returns an AImprimirDocumento with nothing filled in when the ID matches no document, or
		/// matches one with no lines or no entity, because those joins are INNER. nVia only affects
		/// sales documents, and f decides whether descriptions are wrapped for thermal printers.
		/// </summary>
		public static AImprimirDocumento ImprimirConferencia(SqlConnection myConn,string strIDDocumento, Operacao op, int nVia ,PrinterFormat f)
		{
			AImprimirDocumento obImprimirCLFactura = new AImprimirDocumento();

			DataTable dtDocumentos = new DataTable();
			SqlDataAdapter daDocumentos = new SqlDataAdapter("SELECT dbo.DocumentosConferencias.Data + dbo.DocumentosConferencias.Hora AS DataHora, dbo.DocumentosConferencias.Anulada, dbo.DocumentosConferencias.TipoDocumentoSaft, dbo.DocumentosConferencias.Serie, " +
				"                         dbo.DocumentosConferencias.NumeroDocumento, dbo.DocumentosConferencias.NumImpressoes, dbo.DocumentosConferenciasLinhas.Descricao, dbo.DocumentosConferenciasLinhas.Valor, " +
				"                         dbo.DocumentosConferenciasLinhas.Qtd, dbo.Entidades.Nome AS Entidade, dbo.Entidades.Morada, dbo.Entidades.Morada2, dbo.Entidades.CodigoPostal, dbo.Entidades.Localidade, dbo.Entidades.NIF AS NIFEntidade, " +
				"                         dbo.DocumentosConferencias.NIF, dbo.DocumentosConferenciasLinhas.ValorImposto, dbo.TaxasIva.TaxaIva, dbo.DocumentosConferencias.EmitidoPor, dbo.DocumentosConferencias.Nome, " +
				"                         dbo.DocumentosConferencias.Numero, dbo.DocumentosConferenciasLinhas.Desconto, dbo.DocumentosConferencias.Desconto AS DescontoFinanceiro, dbo.DocumentosConferencias.Hash, " +
				"                         dbo.DocumentosConferencias.DocumentoManual, dbo.TaxasIva.Motivo, dbo.DocumentosConferencias.Morada AS MoradaCliente, dbo.DocumentosConferencias.CodigoPostal AS CodigoPostalCliente, " +
				"                         dbo.DocumentosConferencias.Localidade AS LocalidadeCliente, dbo.DocumentosConferencias.Observacoes, dbo.DocumentosConferencias.Pais, dbo.DocumentosConferencias.ATCUD, dbo.TaxasIva.Regiao, dbo.TaxasIva.Saft" +
				" " +
				"FROM            dbo.DocumentosConferencias INNER JOIN" +
				"                         dbo.DocumentosConferenciasLinhas ON dbo.DocumentosConferencias.IDDocumentoConferencia = dbo.DocumentosConferenciasLinhas.IDDocumentoConferencia INNER JOIN" +
				"                         dbo.Entidades ON dbo.DocumentosConferencias.IDEntidade = dbo.Entidades.IDEntidade LEFT OUTER JOIN" +
				"                         dbo.TaxasIva ON dbo.DocumentosConferenciasLinhas.IDTaxaIva = dbo.TaxasIva.IDTaxaIva" +
				" WHERE dbo.DocumentosConferencias.IDDocumentoConferencia=@IDDocumentoConferencia ORDER BY dbo.DocumentosConferenciasLinhas.IDDocumentoConferenciaLinha", myConn);

			daDocumentos.SelectCommand.Parameters.AddWithValue("@IDDocumentoConferencia", strIDDocumento);

			// Rows come back ordered by line ID, so every '#'-joined column keeps the document's
			// line order.
			daDocumentos.Fill(dtDocumentos);

			if (dtDocumentos.Rows.Count > 0)
			{
				obImprimirCLFactura.strIDDocumento = strIDDocumento;

				// DataHora is Data plus Hora added in SQL; a null result becomes 1900-01-01
				// instead of failing.
				obImprimirCLFactura.dtDataHora = dtDocumentos.Rows[0]["DataHora"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dtDocumentos.Rows[0]["DataHora"]);

				obImprimirCLFactura.bAnulada = dtDocumentos.Rows[0]["Anulada"] != DBNull.Value && Convert.ToBoolean(dtDocumentos.Rows[0]["Anulada"]);

				string strTipoDocumentoSaft = dtDocumentos.Rows[0]["TipoDocumentoSaft"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["TipoDocumentoSaft"].ToString(),
					strNumeroDocumento = dtDocumentos.Rows[0]["NumeroDocumento"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["NumeroDocumento"].ToString(),
					strSerie = dtDocumentos.Rows[0]["Serie"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Serie"].ToString();

				// Example: type "PF", series "A" and number "12" give "PF A/12". An empty type
				// leaves the number blank even when the series and number exist.
				obImprimirCLFactura.strNumeroDocumento = strTipoDocumentoSaft.Length > 0
					? strTipoDocumentoSaft + " " + strSerie + "/" + strNumeroDocumento
					: "";

				int nNumImpressoes = dtDocumentos.Rows[0]["NumImpressoes"] == DBNull.Value ? 0 : Convert.ToInt32(dtDocumentos.Rows[0]["NumImpressoes"]);

				// For sales the copy label comes from the print count, or from nVia when the
				// document was never printed. Example: nVia 1 with NumImpressoes 0 gives
				// "Duplicado". Counts above 2 match no case and leave strNumImpressoes unset.
				if (op == Operacao.Venda)
				{
					if (nVia > 0 && nNumImpressoes == 0)
					{
						nNumImpressoes = nVia;
					}

					switch (nNumImpressoes)
					{
						case 0:
							obImprimirCLFactura.strNumImpressoes = "Original";
							break;

						case 1:
							obImprimirCLFactura.strNumImpressoes = "Duplicado" ;
							break;

						case 2:
							obImprimirCLFactura.strNumImpressoes = "Triplicado";
							break;
					}
				}
				else
				{
					// Other operations number copies from two: NumImpressoes 1 gives "2ªVia" and 3
					// gives "4ªVia".
					obImprimirCLFactura.strNumImpressoes = nNumImpressoes == 0 ? "Original" : (nNumImpressoes + 1) + "ªVia";
				}


				obImprimirCLFactura.strEntidade = dtDocumentos.Rows[0]["Entidade"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Entidade"].ToString();

				// Morada2 is appended after a space only when Morada is present, so a null Morada
				// drops Morada2 as well.
				obImprimirCLFactura.strMoradaEntidade = dtDocumentos.Rows[0]["Morada"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Morada"].ToString() + " " + (dtDocumentos.Rows[0]["Morada2"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Morada2"].ToString());

				obImprimirCLFactura.strCodigoPostalEntidade = dtDocumentos.Rows[0]["CodigoPostal"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["CodigoPostal"].ToString();

				obImprimirCLFactura.strLocalidadeEntidade = dtDocumentos.Rows[0]["Localidade"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Localidade"].ToString();

				obImprimirCLFactura.strNIFEntidade = dtDocumentos.Rows[0]["NIFEntidade"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["NIFEntidade"].ToString();

				obImprimirCLFactura.strNIFCliente = dtDocumentos.Rows[0]["NIF"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["NIF"].ToString();

				obImprimirCLFactura.strMoradaCliente = dtDocumentos.Rows[0]["MoradaCliente"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["MoradaCliente"].ToString();

				obImprimirCLFactura.strCodigoPostalCliente = dtDocumentos.Rows[0]["CodigoPostalCliente"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["CodigoPostalCliente"].ToString();

				obImprimirCLFactura.strLocalidadeCliente = dtDocumentos.Rows[0]["LocalidadeCliente"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["LocalidadeCliente"].ToString();

				obImprimirCLFactura.strEmitidoPor = dtDocumentos.Rows[0]["EmitidoPor"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["EmitidoPor"].ToString();

				obImprimirCLFactura.strNomeCliente = dtDocumentos.Rows[0]["Nome"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Nome"].ToString();

				// A missing client number is printed as "0".
				obImprimirCLFactura.strNumeroCliente = dtDocumentos.Rows[0]["Numero"] == DBNull.Value ? "0" : dtDocumentos.Rows[0]["Numero"].ToString();

				string strHash = dtDocumentos.Rows[0]["Hash"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Hash"].ToString();

				// Takes the characters at positions 1, 11, 21 and 31 of the stored hash. A null or
				// short Hash (under 31 characters) makes Substring throw, so every document
				// reaching this point must carry a full hash.
				obImprimirCLFactura.strSaft = strHash.Substring(0, 1) + strHash.Substring(10, 1) + strHash.Substring(20, 1) + strHash.Substring(30, 1) + "-Processado por Programa Certificado n.º 2726/AT";

				// Document-level discount percentage, applied to every line after that line's own
				// commercial discount.
				decimal dDescontoFinanceiro = dtDocumentos.Rows[0]["DescontoFinanceiro"] == DBNull.Value ? 0 : Convert.ToDecimal(dtDocumentos.Rows[0]["DescontoFinanceiro"]);

				// Only PF and NE get a document type label; any other type leaves strTipoDocumento
				// unset.
				switch (strTipoDocumentoSaft)
				{
					case "PF":
						obImprimirCLFactura.strTipoDocumento = "Pró-forma";

						break;

					case "NE":
						obImprimirCLFactura.strTipoDocumento = "Nota de encomenda";

						break;
				}



				// Parallel column lists: entry k of each list becomes row k of the printed table
				// once joined with '#'.
				List<string> lQtd = new List<string>();
				List<string> lDescricao = new List<string>();
				List<string> lValor = new List<string>();
				List<string> lDescontoComercial = new List<string>();
				List<string> lTotal = new List<string>();
				List<string> lMotivo = new List<string>();
				List<string> lTaxaIva = new List<string>();

				List<TaxaIncidencia> lTaxas = new List<TaxaIncidencia>();

				List<string> lTotalLinha = new List<string>();
				decimal nValorSemIva = 0;
				decimal nValorIva = 0;
				decimal nDescontoFinanceiro = 0;

				foreach (DataRow drLinhas in dtDocumentos.Rows)
				{
					// The quantity is taken as a whole number, and Convert.ToInt32 rounds a
					// fractional stored value.
					int nQtd = drLinhas["Qtd"] == DBNull.Value ? 0 : Convert.ToInt32(drLinhas["Qtd"]);

					decimal nValor = drLinhas["Valor"] == DBNull.Value ? 0 : Convert.ToDecimal(drLinhas["Valor"]);

					decimal nDesconto = drLinhas["Desconto"] == DBNull.Value ? 0 : Convert.ToDecimal(drLinhas["Desconto"]);

					decimal dTaxaIva = drLinhas["TaxaIva"] == DBNull.Value ? 0 : Convert.ToDecimal(drLinhas["TaxaIva"]);

					// Line total before the financial discount. Example: price 10.00, Qtd 3 and a
					// 5% discount give 30 − 1.5 = 28.50; a 10% financial discount in the next step
					// then gives 25.65.
					decimal dValorTotal = nValor * nQtd - (nValor * nQtd) * (nDesconto / 100);

					decimal dValorTotalComDescontoFinanceiro = dValorTotal - dValorTotal * (dDescontoFinanceiro / 100);

					// The financial-discount total shown on the document is grossed up by each
					// line's own VAT rate. Example: a 100.00 line at 23% with 10% discount adds
					// 10 × 1.23 = 12.30.
					nDescontoFinanceiro += dValorTotal * (dDescontoFinanceiro / 100) * (1 + dTaxaIva / 100);

					string strMotivo = drLinhas["Motivo"] == DBNull.Value ? "" : drLinhas["Motivo"].ToString();

					// Net and VAT are rounded to cents on each line before summing, so the totals
					// equal the sum of the printed line figures.
					nValorSemIva += Math.Round(dValorTotalComDescontoFinanceiro, 2);
					nValorIva += Math.Round(dValorTotalComDescontoFinanceiro * (dTaxaIva / 100), 2);

					lQtd.Add(nQtd.ToString());

					// The thermal format cuts the description into 36-character chunks, one row
					// each; other formats keep one row per line.
					if (f == PrinterFormat.Termica)
					{
						string strDescricao = drLinhas["Descricao"].ToString();

						//spliting the strDescricao in alot of lDecricao's
						while (strDescricao != "")
						{
							// Example: a 50-character description yields rows of 36 and 14
							// characters. An empty or null description adds no row.
							if (strDescricao.Length > 36)
							{
								lDescricao.Add(strDescricao.Substring(0, 36));

								strDescricao = strDescricao.Substring(36);
							}
							else
							{
								lDescricao.Add(strDescricao);

								break;
							}
						}
					}
					else
					{
						lDescricao.Add(drLinhas["Descricao"].ToString());
					}

					lValor.Add(nValor.ToString("0.00"));

					lDescontoComercial.Add(nDesconto.ToString("0.00"));

					lTotal.Add(dValorTotal.ToString("0.00"));

					// Each distinct pair of rate and reason is listed once, in first-seen order;
					// lines without a reason add nothing.
					if (strMotivo != "" && !lMotivo.Contains("Motivo de isenção do iva " + dTaxaIva.ToString("0.00") + "% : " + strMotivo))
					{
						lMotivo.Add("Motivo de isenção do iva " + dTaxaIva.ToString("0.00") + "% : " + strMotivo);
					}

					// The rate is shown as a whole number, for example 23.
					lTaxaIva.Add(dTaxaIva.ToString("0"));

					// The line's gross value is rounded net plus rounded VAT, the same way the
					// document totals are summed.
					lTotalLinha.Add((Math.Round(dValorTotalComDescontoFinanceiro, 2) + Math.Round(dValorTotalComDescontoFinanceiro * (dTaxaIva / 100), 2)).ToString("0.00"));

					// Groups the lines by VAT rate for the tax summary and the barcode. The Saft
					// column is read only from the first line of each rate; a line without a
					// rate counts as exempt (ISE), and any other value must be a TipoTaxa name.
					TaxaIncidencia obTaxaIncidencia = lTaxas.Find(a => a.dTaxa.Equals(dTaxaIva));

					if (obTaxaIncidencia != null)
					{
						obTaxaIncidencia.dIva += Math.Round(dValorTotalComDescontoFinanceiro * (dTaxaIva / 100), 2);

						obTaxaIncidencia.dIncidencia += Math.Round(dValorTotalComDescontoFinanceiro, 2);
					}
					else
					{
						lTaxas.Add(new TaxaIncidencia() { dTaxa = dTaxaIva, dIva = Math.Round(dValorTotalComDescontoFinanceiro * (dTaxaIva / 100), 2), dIncidencia = Math.Round(dValorTotalComDescontoFinanceiro, 2), eTipoTaxa = drLinhas["Saft"] == DBNull.Value ? ASAFT_QRCODE.TipoTaxa.ISE : (ASAFT_QRCODE.TipoTaxa)Enum.Parse(typeof(ASAFT_QRCODE.TipoTaxa), drLinhas["Saft"].ToString()) });
					}

					// Pads the other columns with blank entries until they match the number of
					// description rows. Each wrapped chunk after the first gets a blank quantity,
					// price and total.
					while (lQtd.Count < lDescricao.Count)
					{
						lQtd.Add(" ");

						lValor.Add(" ");

						lDescontoComercial.Add(" ");

						lTotal.Add(" ");

						lTotalLinha.Add(" ");

						lTaxaIva.Add(" ");
					}
				}

				// The lists are flattened into '#'-separated strings on the returned object.
				obImprimirCLFactura.strQtd = string.Join("#", lQtd);

				obImprimirCLFactura.strDescricao = string.Join("#", lDescricao);

				obImprimirCLFactura.strValor = string.Join("#", lValor);

				obImprimirCLFactura.strDescontoComercial = string.Join("#", lDescontoComercial);

				obImprimirCLFactura.strTotal = string.Join("#", lTotal);

				obImprimirCLFactura.strTotalLinha = string.Join("#", lTotalLinha);

				obImprimirCLFactura.strMotivo = string.Join("#", lMotivo);

				obImprimirCLFactura.strTaxaIva = string.Join("#", lTaxaIva);

				// The VAT-inclusive financial discount is only rounded here, when formatted.
				obImprimirCLFactura.strDescontoFinanceiro = nDescontoFinanceiro.ToString("0.00");

				List<string> lTiposPagamento = new List<string>();

				DataTable dtTiposPagamento = new DataTable();

				// Payment types are read in a second query on the same connection.
				SqlDataAdapter daTiposPagamento = new SqlDataAdapter("SELECT TipoPagamento FROM dbo.DocumentosConferenciasTiposPagamento WHERE IDDocumentoConferencia=@IDDocumentoConferencia", myConn);

				daTiposPagamento.SelectCommand.Parameters.AddWithValue("@IDDocumentoConferencia", strIDDocumento);

				daTiposPagamento.Fill(dtTiposPagamento);

				foreach (DataRow drTiposPagamento in dtTiposPagamento.Rows)
				{
					// Skips payment types already listed, so each appears once in
					// strTipoPagamento, joined with commas.
					if (!((IEnumerable<object>)lTiposPagamento).Contains(drTiposPagamento["TipoPagamento"]))
					{
						lTiposPagamento.Add(drTiposPagamento["TipoPagamento"].ToString());
					}
				}

				obImprimirCLFactura.strValorSemIva = nValorSemIva.ToString("0.00");

				obImprimirCLFactura.strValorIva = nValorIva.ToString("0.00");

				// The total is the sum of the rounded net and VAT figures, not a separate rounding
				// of the gross amount.
				obImprimirCLFactura.strValorTotal = (nValorSemIva + nValorIva).ToString("0.00");

				obImprimirCLFactura.strTipoPagamento = string.Join(",", lTiposPagamento);

				// A null or empty DocumentoManual gives an empty string; otherwise the reference
				// is prefixed with the copy notice.
				obImprimirCLFactura.strDocumentoManual = dtDocumentos.Rows[0]["DocumentoManual"] == DBNull.Value || dtDocumentos.Rows[0]["DocumentoManual"].ToString() == "" ? "" : "Cópia do documento original - " + dtDocumentos.Rows[0]["DocumentoManual"].ToString();

				obImprimirCLFactura.strObservacoes = dtDocumentos.Rows[0]["Observacoes"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Observacoes"].ToString();

				// Rates, VAT amounts and bases are joined in the order each rate first appeared
				// among the lines, so entry k of all three strings describes the same rate.
				if (lTaxas.Count > 0)
				{
					obImprimirCLFactura.strTaxa = string.Join("#", lTaxas.Select(x => x.dTaxa).ToList());

					obImprimirCLFactura.strTaxaTotalIva = string.Join("#", lTaxas.Select(x => x.dIva).ToList());

					obImprimirCLFactura.strTaxaTotalIncidencia = string.Join("#", lTaxas.Select(x => x.dIncidencia).ToList());
				}

				string strATCUD = dtDocumentos.Rows[0]["ATCUD"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["ATCUD"].ToString();

				// A missing ATCUD is passed to the barcode as "0"; otherwise the document number
				// is appended, so "ABC" and number 12 give "ABC-12".
				if (strATCUD == "")
				{
					strATCUD = "0";
				}
				else
				{
					strATCUD = strATCUD + "-" + strNumeroDocumento;
				}

				string strPais = dtDocumentos.Rows[0]["Pais"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Pais"].ToString();

				// Regiao comes from the first row's VAT rate through a LEFT JOIN, so a first line
				// without a rate passes an empty region.
				string strRegiao = dtDocumentos.Rows[0]["Regiao"] == DBNull.Value ? "" : dtDocumentos.Rows[0]["Regiao"].ToString();

				// The barcode is built from the filled object plus the per-rate totals, so it has
				// to run after every other field is set.
				obImprimirCLFactura.byteBarCode = ASAFT_QRCODE.GetBarCodeConferencia(obImprimirCLFactura, strATCUD, strPais, strRegiao, lTaxas);
			}

			return obImprimirCLFactura;
		}

		/// <summary>
		/// Problems that stop the whole operation are added to lErros, and the method returns
		/// before any update. dicLogin must hold "Serie" and "Nome". A database error during the
		/// updates rolls back and rethrows.
		/// </summary>
		public static void AnularConferencia(SqlConnection myConn, List<string> listDocumentos, string strPath, Dictionary<string, object> dicLogin, Operacao op, string strMotivo, ref List<string> lErros,
			PrinterFormat eFormatoFatura, bool bLocalDatabase)
		{
			DateTime dt = DateTime.Now;

			// Takes the latest stored conference date and time. If it lies on a later day, or
			// later today than now, the clock is treated as wrong and nothing is cancelled.
			object objDateTemp = new SqlCommand("SELECT TOP 1 Data+Hora AS DaraHora FROM DocumentosConferencias ORDER BY Data DESC, Hora DESC", myConn).ExecuteScalar();

			if (objDateTemp != null && objDateTemp != DBNull.Value)
			{
				if (Convert.ToDateTime(objDateTemp).Date > DateTime.Now.Date)
				{
					lErros.Add(ASmartProcessorObjects.GetString("Data_inválida"));
					return;
				}
			}

			if (objDateTemp != null && objDateTemp != DBNull.Value)
			{
				if (Convert.ToDateTime(objDateTemp).Date == DateTime.Now.Date)
				{
					if (Convert.ToDateTime(objDateTemp).TimeOfDay > DateTime.Now.TimeOfDay)
					{
						lErros.Add(ASmartProcessorObjects.GetString("Data_inválida"));
						return;
					}
				}
			}

			// If any conference document already records the login's series as its manual series,
			// that series counts as closed and cancellation is refused.
			SqlCommand cmdSerieFechada = new SqlCommand("SELECT TOP 1 IDDocumentoConferencia FROM DocumentosConferencias WHERE DocumentoManualSerie=@Serie", myConn);
			cmdSerieFechada.Parameters.AddWithValue("@Serie", Convert.ToString(dicLogin["Serie"]));

			object objSerieFechada = cmdSerieFechada.ExecuteScalar();

			if (objSerieFechada != null && objSerieFechada != DBNull.Value)
			{
				lErros.Add(ASmartProcessorObjects.GetString("Série_fechada"));
				return;
			}
			using (SqlCommand cmd = myConn.CreateCommand())
			{
				try
				{
					// All updates share one transaction: either every listed document is cancelled
					// or, on any exception, none is.
					cmd.Transaction = myConn.BeginTransaction(IsolationLevel.ReadUncommitted);
					foreach (String strIDDocumentoConferencia in listDocumentos)
					{
						// The command is reused for each document, so its parameters are cleared
						// first; otherwise AddWithValue would add duplicate names.
						cmd.Parameters.Clear();
						// The ISNULL(Anulada,0)=0 guard makes an already-cancelled document a
						// no-op, so a repeated ID keeps the first cancellation's time, user and
						// reason. Observacoes is overwritten with the reason, and Sync is set to
						// 0.
						cmd.CommandText = "UPDATE DocumentosConferencias SET Anulada=1,DataHoraAnulacao=GETDATE(),UtilizadorAnulacao=@UtilizadorAnulacao,Observacoes=@Observacoes,Sync=0 WHERE IDDocumentoConferencia=@IDDocumentoConferencia AND ISNULL(Anulada,0)=0";
						cmd.Parameters.AddWithValue("@UtilizadorAnulacao", dicLogin["Nome"]);

						cmd.Parameters.AddWithValue("@Observacoes", strMotivo);
						cmd.Parameters.AddWithValue("@IDDocumentoConferencia", strIDDocumentoConferencia);

						cmd.ExecuteNonQuery();
					}
					cmd.Transaction.Commit();
				}
				catch (Exception ex)
				{
					// Rolls back every update made so far, logs the error and rethrows it to the
					// caller.
					cmd.Transaction.Rollback();
					Trace.WriteLine(ex.ToString());
					throw ex;
				}
			}
		}

		#endregion

		#region Transporte
		/// <summary>
		/// cmd must already carry the connection and any transaction. Every insert, stock query and
		/// update goes through it and replaces its CommandText and parameters. lDocumentos receives
		/// each new transport document ID once, in creation order.
		/// </summary>
		public static void InserirTransporte(SqlCommand cmd, List<AEmissor> listEmissores, string strSerie, string strATCUD, TipoDocumentoSaft strTipoDocumento,
			out List<string> lDocumentos, DocumentoManual obDocumentoManual, decimal dDescontoFinanceiroPerc, double dDescontoFinanceiroValor, string strCodigoDesconto, bool bLocalDatabase, string strMatricula, AMorada obCarga,
			AMorada obDescarga, DateTime dtDataHoraCarga, DateTime? dtDataHoraDescarga, string strServerPath)
		{
			lDocumentos = new List<string>();

			// One timestamp is shared by every document created in this call.
			DateTime dtDataHora = DateTime.Now;

			// These three values survive from one issuer to the next. Consecutive issuers with the
			// same client reuse the open document, and nLinhaInicial numbers their lines on from
			// the previous issuer's.
			string strIDDocumento = "";
			string strIDCliente = "-1";
			int nLinhaInicial = 0;

			foreach (AEmissor obEmissor in listEmissores)
			{
				decimal dValorTotalTitulos = 0;

				// An issuer billed per title always starts a new document: resetting the client to
				// "-1" forces the client-change branch below.
				if (obEmissor.bFaturaPorTitulo)
				{
					strIDDocumento = "";
					strIDCliente = "-1";
				}

				// Adds up unit prices only, without quantities, to decide whether the issuer has
				// anything chargeable. Example: titles priced 0 and 0 give a total of 0, so no
				// document and no lines are created.
				for (int y = 0; y < obEmissor.Titulos.Count; y++)
				{
					dValorTotalTitulos += Convert.ToDecimal(obEmissor.Titulos[y].ValorUnitario);
				}

				// On a new client the line numbering restarts. A document is created only when
				// there are titles with a positive total, and a per-title issuer also needs a
				// positive first title price; otherwise strIDDocumento stays empty.
				if (!strIDCliente.Equals(obEmissor.strIDCliente))
				{
					nLinhaInicial = 0;
					strIDDocumento = "";

					if (obEmissor.Titulos.Count > 0 && dValorTotalTitulos > 0)
					{
						if (obEmissor.bFaturaPorTitulo && obEmissor.Titulos[0].ValorUnitario > 0)
						{
							strIDDocumento = AddTransporte(cmd, obEmissor, dtDataHora, dDescontoFinanceiroPerc, strSerie, strATCUD, strTipoDocumento, obDocumentoManual,
								strMatricula, obCarga, obDescarga, dtDataHoraCarga, dtDataHoraDescarga);
						}
						else if (!obEmissor.bFaturaPorTitulo)
						{
							strIDDocumento = AddTransporte(cmd, obEmissor, dtDataHora, dDescontoFinanceiroPerc, strSerie, strATCUD, strTipoDocumento, obDocumentoManual,
								strMatricula, obCarga, obDescarga, dtDataHoraCarga, dtDataHoraDescarga);
						}
					}

					strIDCliente = obEmissor.strIDCliente;

					if (strIDDocumento != "")
					{
						lDocumentos.Add(strIDDocumento);
					}
				}
				//sets the idDOcument of the Emissor
				obEmissor.strIDDocumento = strIDDocumento;

				// Maps each inserted line ID to the titles it covers, so all titles of one type
				// become a single line. The map is rebuilt for each issuer.
				Dictionary<string, List<ATitulo>> dicStrIdLinhaDocumento_lTitulos = new Dictionary<string, List<ATitulo>>();

				for (int i = 0; i < obEmissor.Titulos.Count; i++)
				{
					string strIDLinhaDocumento = "";

					bool bJaEncontrado = false;

					if (dValorTotalTitulos > 0)
					{
						// A title already covered by an earlier line of this issuer reuses that
						// line's ID and adds no new line or stock movement.
						foreach (KeyValuePair<string, List<ATitulo>> kvp in dicStrIdLinhaDocumento_lTitulos)
						{
							if (kvp.Value.Contains(obEmissor.Titulos[i]))
							{
								bJaEncontrado = true;

								strIDLinhaDocumento = kvp.Key;

								break;
							}
						}

						if (!bJaEncontrado && strIDDocumento.Length != 0)
						{
							// Sums nSaldo over every title of the same type. Example: balances 2,
							// 1 and 4 become one line with quantity 7, and the current title's
							// nSaldo is overwritten with 7.
							int nCount = 0;

							List<ATitulo> listTemp = new List<ATitulo>();

							foreach (ATitulo obTituloLongoCurso in obEmissor.GetTitulosByType(obEmissor.Titulos[i]))
							{
								nCount += obTituloLongoCurso.nSaldo;
								listTemp.Add(obTituloLongoCurso);
							}

							obEmissor.Titulos[i].nSaldo = nCount;

							// The line number is the title's index offset by the titles of earlier
							// issuers sharing the document. Example: after an issuer with 3
							// titles, this issuer's second title is numbered 4.
							strIDLinhaDocumento = AddDocumentoTransporteLinha(cmd, strIDDocumento, nLinhaInicial + i, nCount, obEmissor.Titulos[i].strTipoTitulo, obEmissor.Titulos[i].ValorUnitario, obEmissor.Titulos[i].ValorIva,
								obEmissor.Titulos[i].nIDTaxaIva, obEmissor.Titulos[i].DescontoComercial, null, obEmissor.Titulos[i].nIDTarifaLinha);

							// Stock is checked only for products that are not balance top-ups or
							// gift cheques and that have quantity control. A null stock means
							// unlimited. Example: stock 5 with quantity 7 throws, reporting 5 and
							// the title type.
							if (obEmissor.Titulos[i].eTipoProdutoSaft == TipoProdutoSaft.Produto && !obEmissor.Titulos[i].bEmissaoCarregamentoSaldo &&
								!obEmissor.Titulos[i].bEmissaoChequePrenda && !obEmissor.Titulos[i].bSemControloQuantidade)
							{
								cmd.Parameters.Clear();
								cmd.CommandText = @"SELECT CASE 
WHEN Quantidade IS NULL THEN NULL 
ELSE Quantidade END AS Stock
FROM  dbo.TiposTitulo INNER JOIN dbo.TarifasLinhas ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE (dbo.TarifasLinhas.IDTarifaLinha =  " + obEmissor.Titulos[i].nIDTarifaLinha + ")";

								Object sTituloDisponivel = cmd.ExecuteScalar();

								if (sTituloDisponivel != null && sTituloDisponivel != DBNull.Value && Convert.ToInt32(sTituloDisponivel) - nCount < 0)
								{
									throw new Exception(String.Format(ASmartProcessorObjects.GetString("Quantidade_disponivel_é_de_0_1"), Convert.ToInt32(sTituloDisponivel), obEmissor.Titulos[i].strTipoTitulo));
								}

								// The zone check applies only when the title controls quantity per
								// zone and the point of sale has zones. No row or a null quantity
								// counts as 0, so any positive quantity then fails.
								if (obEmissor.Titulos[i].bControlarQuantidadeZonaAcesso && obEmissor.obPontoVenda.listZonasAcesso.Count > 0)
								{
									cmd.Parameters.Clear();
									cmd.CommandText = @"SELECT  
CASE WHEN Quantidade IS NULL THEN NULL ELSE Quantidade END AS Stock
FROM  dbo.TiposTituloZonasAcesso INNER JOIN dbo.TarifasLinhas ON dbo.TiposTituloZonasAcesso.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo
WHERE dbo.TarifasLinhas.IDTarifaLinha = " + obEmissor.Titulos[i].nIDTarifaLinha + " AND dbo.TiposTituloZonasAcesso.IDZonaAcesso IN (" + String.Join(",", obEmissor.obPontoVenda.listZonasAcesso) + ")";

									sTituloDisponivel = cmd.ExecuteScalar();

									int nQuantidade = sTituloDisponivel == null || sTituloDisponivel == DBNull.Value ? 0 : Convert.ToInt32(sTituloDisponivel);

									if (nQuantidade - nCount < 0)
									{
										throw new Exception(String.Format(ASmartProcessorObjects.GetString("Quantidade_disponivel_é_de_0_1"), nQuantidade, obEmissor.Titulos[i].strTipoTitulo));
									}
								}
							}

							//insert movimento do lado que saiu
							ProcessarMovimentoStock(cmd, -nCount, obEmissor.Titulos[i].nIDTarifaLinha, obEmissor.obPontoVenda.strUtilizador, obCarga.nIDZonaAcesso, strIDDocumento, bLocalDatabase, "");

							//insert movimento do lado que entrou
							ProcessarMovimentoStock(cmd, nCount, obEmissor.Titulos[i].nIDTarifaLinha, obEmissor.obPontoVenda.strUtilizador, obDescarga.nIDZonaAcesso, strIDDocumento, bLocalDatabase, "");

							// Recording the grouped titles makes later titles of the same type
							// reuse this line instead of adding another line and another pair of
							// stock movements.
							dicStrIdLinhaDocumento_lTitulos.Add(strIDLinhaDocumento, listTemp);
						}

						// Any chargeable issuer whose title ends up without a line or document
						// fails the whole call. Example: a per-title issuer with prices 0 and 5
						// creates no document, so its first title throws here.
						if (strIDLinhaDocumento.Length == 0 || strIDDocumento.Length == 0)
						{
							throw new Exception(ASmartProcessorObjects.GetString("Erro_ao_inserir_linhas_do_documento"));
						}
					}
				}

				//Send stock in movement 
				//Send informacao Documento de transporte 

				// A document shared by consecutive issuers of one client is totalled and sent once,
				// after the last of them.
				AEmissor obSeguinte = listEmissores.ElementAtOrDefault(listEmissores.IndexOf(obEmissor) + 1);
				// The next-issuer check mirrors the reuse rule: a next issuer that bills per
				// title, or that has a different client, means this document is complete.
				if (strIDDocumento != null && strIDDocumento.Length > 0 && (obSeguinte == null || obSeguinte.bFaturaPorTitulo || !strIDCliente.Equals(obSeguinte.strIDCliente)))
				{
					// Totals are written before the document is sent.
					SetTotaisTransporte(cmd, strIDDocumento);

					ASAFT_WDT.StockMovementResponse response = ASAFT.SendGuiaTransporte(cmd, obEmissor.obPontoVenda.nIDEntidade, strIDDocumento, strServerPath);
					if (response != null)
					{
						// A response whose status list is empty, and a null response, both throw
						// "No ATDocCodeID".
						if (response.ResponseStatus.Count() > 0)
						{
							if (!string.IsNullOrEmpty(response.ATDocCodeID))
							{
								cmd.Parameters.Clear();
								cmd.CommandText = "UPDATE DocumentosTransporte SET CodigoAT=@CodigoAT WHERE IDDocumentoTransporte=@IDDocumentoTransporte";
								cmd.Parameters.AddWithValue("@CodigoAT", response.ATDocCodeID);
								cmd.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
								cmd.ExecuteNonQuery();
							}
							else if (string.IsNullOrEmpty(response.ATDocCodeID) && response.ResponseStatus[0].ReturnCode == "-3")
							{
								// Return code "-3" without a code stores "0000000000", but only
								// when no code has been saved yet, so an existing CodigoAT is
								// kept.
								cmd.Parameters.Clear();
								cmd.CommandText = "UPDATE DocumentosTransporte SET CodigoAT=@CodigoAT WHERE IDDocumentoTransporte=@IDDocumentoTransporte AND ISNULL(CodigoAT,'')=''";

								cmd.Parameters.AddWithValue("@CodigoAT", "0000000000");
								cmd.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
								cmd.ExecuteNonQuery();
							}
							// Any return code other than "0", "-100" or "-3" throws with the code
							// and message, even after a code was stored.
							if (response.ResponseStatus[0].ReturnCode != "0" && response.ResponseStatus[0].ReturnCode != "-100" && response.ResponseStatus[0].ReturnCode != "-3")
							{
								throw new Exception(response.ResponseStatus[0].ReturnCode + " : " + response.ResponseStatus[0].ReturnMessage);
							}
						}
						else
						{
							throw new Exception("No ATDocCodeID");
						}
					}
					else
					{
						throw new Exception("No ATDocCodeID");
					}
				}
				// Advances the starting line number by this issuer's title count, so the next
				// issuer sharing the document continues the numbering.
				nLinhaInicial += obEmissor.Titulos.Count;
			}
		}



		/// <summary>
		/// Creates one transport document header from the issuer's NIF, name, address and
		/// observations and its point of sale's user and entity, plus the shared series, ATCUD,
		/// type, manual-document data, vehicle registration, addresses and times. It returns the
		/// new ID, which InserirTransporte uses for lines, stock movements and sending.
		/// </summary>
		public static string AddTransporte(SqlCommand cmd, AEmissor emissor, DateTime dtDataHora, decimal dDescontoFinanceiro, string strSerie, string strATCUD, TipoDocumentoSaft eTipoDocumento, DocumentoManual obDocumentoManual, string strMatricula,
			AMorada obCarga, AMorada obDescarga, DateTime dtDataHoraCarga, DateTime? dtDataHoraDescarga)
		{
			string strIDDocumento = AddDocumentoTransporte(cmd, emissor.strNIF, emissor.strNome, emissor.obMorada, dtDataHora, 0, 0, 0, false, 0, emissor.obPontoVenda.strUtilizador,
				emissor.obPontoVenda.nIDEntidade, dDescontoFinanceiro, emissor.strObservacoes, eTipoDocumento, strSerie, strATCUD, obDocumentoManual, obCarga, obDescarga, strMatricula, dtDataHoraCarga, dtDataHoraDescarga);
			return strIDDocumento;
		}

		#endregion
	}
}
