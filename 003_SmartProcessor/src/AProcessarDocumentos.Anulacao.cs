/*
 * Cancels sales documents and records ticket conference documents in a SQL Server database. The
 * public Anular first checks that the clock is not behind the newest stored document and that the
 * login's series is not closed. It then runs the private Anular inside one transaction. That
 * method either flags a same-day document as annulled or issues a credit note for what is still
 * open on it, and reverses the document's tickets, stock, customer balances and cash lines. After
 * the commit, the public method prints copies of the affected documents and, when a CashDro is
 * configured, passes it the cash total; separately, InserirConferencia groups issuers by customer
 * and calls AddConferencia to write headers and payment rows before adding lines and totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using Telerik.Web.UI;
using Newtonsoft.Json;

namespace SmartProcessor
{
	public partial class AProcessarDocumentos
	{
		#region Metodos

		#region Anular
		/// <summary>
		/// dicLogin must hold every key read below, such as Serie, Nome, IDEntidade, ATCUD,
		/// ZonasAcesso, NumeroViasNC and the CashDro fields. The casts (int) and (List&lt;int&gt;)
		/// need those exact runtime types. Problems found before the transaction are appended to
		/// lErros, and the method returns without writing anything.
		/// </summary>
		public static void Anular(SqlConnection myConn, List<string> listDocumentos, string strPath, Dictionary<string, object> dicLogin, Operacao op, string strMotivo, ref List<string> lErros, PrinterFormat eFormatoFatura, Boolean bLocalDatabase)
		{
			var dtDataHora = DateTime.Now;
			object oDataHoraUtimoDocumento = new SqlCommand("SELECT TOP 1 Data+Hora AS DaraHora FROM Documentos ORDER BY Data DESC, Hora DESC", myConn).ExecuteScalar();
			// Data+Hora adds the date column to the time column, giving one timestamp for the
			// newest document, ordered by date and then time. A newest document dated after today
			// stops the run with Data_inválida.
			if (oDataHoraUtimoDocumento != null && oDataHoraUtimoDocumento != DBNull.Value)
			{
				if (Convert.ToDateTime(oDataHoraUtimoDocumento).Date > DateTime.Now.Date)
				{
					lErros.Add(ASmartProcessorObjects.GetString("Data_inválida"));
					return;
				}
			}
			// A document from today with a later time is also rejected: a newest document at 15:30
			// with the clock at 15:10 gives Data_inválida. An empty Documentos table returns null
			// and passes both checks.
			if (oDataHoraUtimoDocumento != null && oDataHoraUtimoDocumento != DBNull.Value)
			{
				if (Convert.ToDateTime(oDataHoraUtimoDocumento).Date == DateTime.Now.Date)
				{
					if (Convert.ToDateTime(oDataHoraUtimoDocumento).TimeOfDay > DateTime.Now.TimeOfDay)
					{
						lErros.Add(ASmartProcessorObjects.GetString("Data_inválida"));
						return;
					}
				}
			}
			// A series that already appears as DocumentoManualSerie on any document is treated as
			// closed, and no annulment runs for it.
			SqlCommand cmdSerie = new SqlCommand("SELECT TOP 1 IDDocumento FROM Documentos WHERE DocumentoManualSerie=@Serie", myConn);
			cmdSerie.Parameters.AddWithValue("@Serie", Convert.ToString(dicLogin["Serie"]));
			object oJaExisteDocumento = cmdSerie.ExecuteScalar();
			if (oJaExisteDocumento != null && oJaExisteDocumento != DBNull.Value)
			{
				lErros.Add(ASmartProcessorObjects.GetString("Série_fechada"));
				return;
			}
			Dictionary<string, bool> dicFacturasFecho = new Dictionary<string, bool>();
			// One command and one ReadUncommitted transaction cover every document in the list, so
			// an exception on any of them rolls back the whole batch. Messages added to lErros
			// inside, such as for documents that were already annulled, do not stop the commit.
			using (SqlCommand cmd = myConn.CreateCommand())
			{
				try
				{
					cmd.Transaction = myConn.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					dicFacturasFecho = AProcessarDocumentos.Anular(cmd, listDocumentos, dicLogin["Nome"].ToString(), (int)dicLogin["IDEntidade"], dicLogin["Serie"].ToString(), dicLogin["ATCUD"].ToString(), dicLogin["PontoVenda"].ToString(), strMotivo, dtDataHora, ref lErros, bLocalDatabase, (List<int>)dicLogin["ZonasAcesso"]);
					// The commit happens before printing and CashDro, so those steps only see
					// committed changes, and an exception from them cannot undo the annulment.
					cmd.Transaction.Commit();
				}
				catch (Exception excp)
				{
					// After the rollback, the exception is traced and rethrown, so none of the
					// printing or CashDro steps below run.
					cmd.Transaction.Rollback();
					Trace.WriteLine(excp.ToString());

					throw excp;
				}
			}
			// NumeroViasNC is the number of copies. Each pass sends every affected ID, meaning
			// documents annulled in place and new credit notes, with the copy index i and a label
			// formatted with the total count. With 2 copies, two commands are sent, for i = 0 and
			// i = 1.
			Int32 nNumeroViasNC = Convert.ToInt32(dicLogin["NumeroViasNC"]);
			if (nNumeroViasNC > 0 && dicFacturasFecho.Count > 0)
			{
				for (int i = 0; i < nNumeroViasNC; i++)
				{
					ACommandPrinter obComandImprimir = AProcessarDocumentos.GerarImpressaoDocumento(myConn, dicFacturasFecho.Keys.ToList(), strPath, (int)dicLogin["IDPontoVenda"], dicLogin["Nome"].ToString(), Operacao.Emissao, string.Format(ASmartProcessorObjects.GetString("Emitida_0_via"), nNumeroViasNC), eFormatoFatura, i);

					if (obComandImprimir != null)
					{
						// The print command is serialized to JSON and sent on the "TCP9091"
						// channel to the client address and printer server URL taken from the
						// login.
						string strJsonResult = JsonConvert.SerializeObject(obComandImprimir);
						ASmartProcessorObjects.SendComand(dicLogin["remote_addr"].ToString(), "TCP9091", strJsonResult, dicLogin["GUID"].ToString(), dicLogin["URLPrinterServer"].ToString());
					}
				}
			}

			// The point-of-sale object is built only when at least one document was annulled or
			// credited, and it copies the login values, including the CashDro connection fields.
			if (dicFacturasFecho.Count > 0)
			{

				APos.PontoVenda obPontoVenda = new APos.PontoVenda()
				{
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

				if (obPontoVenda.bCashDro)
				{
					// dTotal collects the cash paid with the 'NU - Numerário' payment type. An
					// entry marked true is a document annulled in place, so its own payment rows
					// are read. An entry marked false is a credit note, so cash is read from the
					// invoices of the tickets whose IDNotaCreditoLinha points at that note's
					// lines.
					double dTotal = 0;
					foreach (var item in dicFacturasFecho)
					{
						if (item.Value == true)
						{
							SqlCommand cmdNumerario = new SqlCommand("SELECT  SUM(dbo.FacturasTiposPagamento.Valor) FROM dbo.TiposPagamento INNER JOIN \r\n" +
								"dbo.FacturasTiposPagamento ON dbo.TiposPagamento.IDTipoPagamento = dbo.FacturasTiposPagamento.IDTipoPagamento \r\n" +
								"WHERE dbo.TiposPagamento.TipoSaft='NU - Numerário' AND dbo.FacturasTiposPagamento.IDFactura=@IDFactura", myConn);
							cmdNumerario.Parameters.AddWithValue("@IDFactura", item.Key);
							object oTotalNumerarioFatura = cmdNumerario.ExecuteScalar();
							if (oTotalNumerarioFatura != null && oTotalNumerarioFatura != DBNull.Value)
							{
								// Each per-document cash amount is logged with ":T:" or ":F:" to
								// show which branch found it.
								ASmartProcessorObjects.WriteErrorInLog(item.Key + ":T: " + oTotalNumerarioFatura.ToString());
								dTotal += Convert.ToDouble(oTotalNumerarioFatura);
							}
						}
						else
						{
							SqlCommand cmdNumerario = new SqlCommand("SELECT SUM(dbo.FacturasTiposPagamento.Valor) \r\n" +
								"FROM            dbo.FacturasLinhas INNER JOIN\r\n                         dbo.Titulos ON dbo.FacturasLinhas.IDFacturaLinha = dbo.Titulos.IDNotaCreditoLinha INNER JOIN\r\n                         dbo.FacturasTiposPagamento ON dbo.Titulos.IDFactura = dbo.FacturasTiposPagamento.IDFactura INNER JOIN\r\n                         dbo.TiposPagamento ON dbo.FacturasTiposPagamento.IDTipoPagamento = dbo.TiposPagamento.IDTipoPagamento\r\n" +
									"WHERE        (dbo.FacturasLinhas.IDFactura=@IDFactura) AND (dbo.TiposPagamento.TipoSaft = 'NU - Numerário')", myConn);
							cmdNumerario.Parameters.AddWithValue("@IDFactura", item.Key);
							object oTotalNumerarioFatura = cmdNumerario.ExecuteScalar();
							if (oTotalNumerarioFatura != null && oTotalNumerarioFatura != DBNull.Value)
							{
								ASmartProcessorObjects.WriteErrorInLog(item.Key + ":F: " + oTotalNumerarioFatura.ToString());
								dTotal += Convert.ToDouble(oTotalNumerarioFatura);
							}
						}
					}
					// The CashDro is called only when some cash was found, and its strResult and
					// strErro outputs are not examined here.
					if (dTotal > 0)
					{
						string strResult = "", strErro = "";
						APos.SetCashDro_StartPaymentOperation(obPontoVenda, dTotal, out strResult, out strErro);
					}
				}
			}
		}

		/// <summary>
		/// Efetua a anulação de uma lista de documentos
		/// </summary>
		private static Dictionary<string, bool> Anular(SqlCommand cmd, List<string> lDocumentosParaAnular, string strUtilizador, int nIDEntidade, string strSerie, string strATCUD, string strPontoVenda, string strMotivo, DateTime dtDataHora, ref List<string> lErros, bool bLocalDatabase, List<int> listZonasAcesso)
		{
			// dicFacturasFecho maps each affected ID to true when the original document was
			// flagged annulled, and to false when the key is a new credit note ID. dtDataHoraNC
			// fixes one timestamp that every credit note of this call uses for its Data, its Hora
			// and its hash.
			Dictionary<string, bool> dicFacturasFecho = new Dictionary<string, bool>();
			var dtDataHoraNC = DateTime.Now;
			foreach (var IDDocumentoAnular in lDocumentosParaAnular)
			{
				Boolean bFatFecho = false;
				// This query looks for any line anywhere whose IDDocumentoLinhaAssociada points at
				// a line of this document, meaning part of the document was already credited. Only
				// a document with no such links can be annulled in place.
				cmd.CommandText = "SELECT  TOP 1 dbo.Documentos.IDDocumento FROM dbo.DocumentosLinhas INNER JOIN\r\n" +
							 "dbo.DocumentosLinhas AS DocumentosLinhas_1 ON dbo.DocumentosLinhas.IDDocumentoLinhaAssociada = DocumentosLinhas_1.IDDocumentoLinha INNER JOIN\r\n" +
							 "dbo.Documentos ON DocumentosLinhas_1.IDDocumento = dbo.Documentos.IDDocumento\r\n" +
					"WHERE (dbo.Documentos.IDDocumento = @IDDocumento)";
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
				object oTemNotas = cmd.ExecuteScalar();
				if (oTemNotas == null || oTemNotas == DBNull.Value)
				{
					cmd.Parameters.Clear();
					cmd.CommandText = "SELECT TOP 1 Anulada FROM Documentos WHERE IDDocumento=@IDDocumento";
					cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
					// An already annulled document is reported and skipped with continue, so its
					// tickets, balances and cash lines are not touched again.
					object oJaAnulado = cmd.ExecuteScalar();
					if (oJaAnulado != null && oJaAnulado != DBNull.Value && Convert.ToBoolean(oJaAnulado))
					{
						lErros.Add(string.Format(ASmartProcessorObjects.GetString("O_documento_0_já_foi_anulado"), IDDocumentoAnular));
						continue;
					}
					// The @IDDocumento parameter added for the Anulada check is still on the
					// command and is reused here. The Data=@Data filter limits in-place annulment
					// to documents dated today. An older document changes no rows, so bFatFecho
					// stays false and the document takes the credit note path below.
					cmd.CommandText = "UPDATE Documentos SET Anulada=1,DataHoraAnulacao=GETDATE(),UtilizadorAnulacao=@UtilizadorAnulacao,Observacoes=@Observacoes,Sync=0 WHERE IDDocumento=@IDDocumento AND Data=@Data";
					cmd.Parameters.AddWithValue("@Data", DateTime.Today);
					cmd.Parameters.AddWithValue("@UtilizadorAnulacao", strUtilizador);
					cmd.Parameters.AddWithValue("@Observacoes", strMotivo);
					Int32 nLinhasAfetadas = cmd.ExecuteNonQuery();
					if (nLinhasAfetadas > 0)
					{
						bFatFecho = true;
						dicFacturasFecho.Add(IDDocumentoAnular, true);
					}
				}
				// The steps from here run for each document that was not skipped, whether it was
				// annulled in place or is about to get a credit note. Its tickets are flagged
				// deleted and set to Sync=0.
				cmd.Parameters.Clear();
				cmd.CommandText = "UPDATE Titulos SET Eliminado=@Eliminado, Sync=0 WHERE IDDocumento=@IDDocumento";
				cmd.Parameters.AddWithValue("@Eliminado", true);
				cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
				cmd.ExecuteNonQuery();

				cmd.Parameters.Clear();
				// The tickets are read after being flagged. Each ticket's Saldo and tariff line go
				// to ProcessarMovimentoStock with the reason "Anulação", inside the same
				// transaction. The zone used is the first entry of the user's access list, or null
				// when that list is empty.
				cmd.CommandText = "SELECT Saldo,IDTarifaLinha FROM Titulos WHERE IDDocumento=@IDDocumento";
				cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
				DataTable dtTitulos = new DataTable();
				SqlDataAdapter da = new SqlDataAdapter(cmd);
				da.Fill(dtTitulos);

				foreach (DataRow dr in dtTitulos.Rows)
				{
					int? sqlIDZonaUtilizacao = listZonasAcesso.Count != 0 ? listZonasAcesso[0] : (int?)null;
					ProcessarMovimentoStock(cmd, Convert.ToInt32(dr["Saldo"]), Convert.ToInt32(dr["IDTarifaLinha"]), strUtilizador, sqlIDZonaUtilizacao, IDDocumentoAnular, ASmartProcessorObjects.bDatabaseLocal, "Anulação");
				}
				// The outer IN limits the update to customers who hold balance-loading tickets of
				// this document, so no other customer's Saldo is set to NULL by an empty SUM.
				cmd.Parameters.Clear();
				// Only tickets whose type loads a customer balance take their value back off that
				// customer; the inner SELECT sums those tickets of the document held by each customer.
				cmd.CommandText = "UPDATE Clientes SET Saldo=Saldo-(SELECT SUM(T.Valor) FROM dbo.Titulos AS T INNER JOIN dbo.TarifasLinhas AS TL ON T.IDTarifaLinha = TL.IDTarifaLinha INNER JOIN dbo.TiposTitulo AS TT ON TL.IDTipoTitulo = TT.IDTipoTitulo WHERE TT.EmissaoCarregamentoSaldo = 1 AND T.IDDocumento=@IDDocumento AND T.IDCliente=Clientes.IDCliente) WHERE IDCliente IN (SELECT dbo.Titulos.IDCliente\r\n" +
								   "FROM            dbo.Titulos INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo\r\nWHERE        (dbo.TiposTitulo.EmissaoCarregamentoSaldo = 1) AND (dbo.Titulos.IDDocumento = @IDDocumento))";

				cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
				cmd.ExecuteNonQuery();
				cmd.Parameters.Clear();
				// Payment records tied to the document's tickets go back to pending and lose their
				// ticket link, so they can be settled again.
				cmd.CommandText = "UPDATE ClientesTarifasPagamentos SET Pendente=1,IDTitulo=NULL WHERE IDTitulo IN (SELECT IDTitulo FROM Titulos WHERE IDDocumento=@IDDocumento)";
				cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
				cmd.ExecuteNonQuery();

				cmd.Parameters.Clear();
				// Cash register lines whose CodOrigem is one of the document's ticket IDs are
				// flagged annulled.
				cmd.CommandText = "UPDATE CaixasLinhas SET Anulada=1 WHERE CodOrigem IN (SELECT IDTitulo FROM Titulos WHERE IDDocumento=@IDDocumento)";
				cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
				cmd.ExecuteNonQuery();

				// The credit note path is reached when the document already has linked lines, or
				// when it was not dated today.
				if (!bFatFecho)
				{
					cmd.Parameters.Clear();
					// This query returns 1 when some line of the document is already covered by
					// its linked lines. For example, a line of 5.00 × 2 with linked lines
					// totalling quantity 2 at 5.00 gives 10 − 10 = 0, so the exception below rolls
					// back the batch. Because of the inner join, only lines that have links are
					// tested.
					cmd.CommandText = "SELECT 1 FROM dbo.DocumentosLinhas INNER JOIN (SELECT Valor, IDDocumentoLinhaAssociada, SUM(Qtd) as Qtd FROM dbo.DocumentosLinhas GROUP BY IDDocumentoLinhaAssociada,Valor) as  DocumentosLinhasNC\r\n" +
									"                                ON dbo.DocumentosLinhas.IDDocumentoLinha = DocumentosLinhasNC.IDDocumentoLinhaAssociada\r\n" +
									"                                WHERE ( (dbo.DocumentosLinhas.Valor * dbo.DocumentosLinhas.qtd) - (ISNULL(DocumentosLinhasNC.Valor * DocumentosLinhasNC.qtd,0))) <= 0  \r\n" +
									"                                AND dbo.DocumentosLinhas.IDDocumento = @IDDocumento";
					cmd.Parameters.AddWithValue("@IDDocumento", IDDocumentoAnular);
					object oNaoExistemFaturasParaEmitirNC = cmd.ExecuteScalar();
					if (oNaoExistemFaturasParaEmitirNC == null || oNaoExistemFaturasParaEmitirNC == DBNull.Value) //se existir as faturas para emitir as NC's
					{
						cmd.Parameters.Clear();
						// The batch numbers the credit note one above the highest NC number in the
						// series, or 1 when there is none. Its ID is the type, a space, the
						// series, a slash and the number, so series S with highest NC 41 gives "NC
						// S/42". The header copies the customer fields, Desconto and Numero from
						// the annulled document, starts with zero totals, and returns the new ID
						// and number.
						cmd.CommandText = @"DECLARE @NumeroDocumento INT;
                                DECLARE @IDDocumento NVARCHAR(50);
                                SELECT @NumeroDocumento = ISNULL(Max(NumeroDocumento),0) + 1 FROM Documentos WHERE Serie=@Serie AND TipoDocumentoSaft=@TipoDocumentoSaft; 
                                SET @IDDocumento = @TipoDocumentoSaft+' '+CAST(@Serie AS NVARCHAR)+'/'+  CAST(@NumeroDocumento AS NVARCHAR);                                    
                                    INSERT INTO Documentos(IDDocumento,NIF,Nome,Morada,Data,Hora,Valor,ValorImposto,ValorTotal,Anulada,NumImpressoes,EmitidoPor,IDEntidade,IDCliente,Desconto,Numero,Observacoes,Serie,TipoDocumentoSaft,NumeroDocumento,ATCUD)
                                                SELECT @IDDocumento,NIF,Nome,Morada,@Data,@Hora,0,0,0,0,0,@EmitidoPor,@IDEntidade,IDCliente,Desconto,Numero,@Observacoes,@Serie,@TipoDocumentoSaft,@NumeroDocumento,@ATCUD FROM dbo.Documentos WHERE IDDocumento=@IDDocumentoAnulada
                                    SELECT @IDDocumento as IDDocumento, @NumeroDocumento as NumeroDocumento";
						// Data keeps only the date, and Hora keeps the time on the 1900-01-01 base
						// date; the Data+Hora check at the top adds these two columns.
						cmd.Parameters.AddWithValue("@Data", new DateTime(dtDataHoraNC.Year, dtDataHoraNC.Month, dtDataHoraNC.Day));
						cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHoraNC.Hour, dtDataHoraNC.Minute, dtDataHoraNC.Second, dtDataHoraNC.Millisecond));
						cmd.Parameters.AddWithValue("@EmitidoPor", strUtilizador);
						cmd.Parameters.AddWithValue("@IDEntidade", nIDEntidade);
						cmd.Parameters.AddWithValue("@Observacoes", strMotivo);
						cmd.Parameters.AddWithValue("@Serie", strSerie);
						// The type stored is the enum name NC, which matches the literal 'NC' used
						// for the hash lookup in the next batch.
						cmd.Parameters.AddWithValue("@TipoDocumentoSaft", Enum.GetName(typeof(TipoDocumentoSaft), TipoDocumentoSaft.NC));
						cmd.Parameters.AddWithValue("@IDDocumentoAnulada", IDDocumentoAnular);
						cmd.Parameters.AddWithValue("@ATCUD", strATCUD);
						string IDDocumento = "";
						Int32 NumeroDocumento = -1;
						using (SqlDataReader dr = cmd.ExecuteReader())
						{
							if (dr.Read())
							{
								IDDocumento = dr["IDDocumento"].ToString();
								NumeroDocumento = Convert.ToInt32(dr["NumeroDocumento"]);
								bFatFecho = true;
							}
						}
						// bFatFecho is set only when the batch returned its ID row; without that
						// row, the exception rolls back every document of the call.
						if (!bFatFecho)
						{
							throw new Exception(String.Format(ASmartProcessorObjects.GetString("Não_foi_possível_anular_o_documento_0"), IDDocumentoAnular));
						}
						if (IDDocumento != "")
						{
							cmd.Parameters.Clear();
							// Each line of the annulled document with value still left is copied
							// into the credit note. The new line ID is the credit note ID plus the
							// original line ID with the original document ID removed. Qtd and
							// ValorImposto are what remains after earlier linked lines, and
							// IDDocumentoLinhaAssociada points back at the original line. For
							// example, Qtd 3 with 1 already credited gives Qtd 2.
							cmd.CommandText = @"INSERT INTO dbo.DocumentosLinhas(IDDocumento, IDDocumentoLinha, Descricao, Valor, Qtd, ValorImposto, IDTaxaIva, Desconto, IDDocumentoLinhaAssociada)
                                        SELECT 
                                            @IDDocumento,  
                                            @IDDocumento + replace(dbo.DocumentosLinhas.IDDocumentoLinha,dbo.DocumentosLinhas.IDDocumento,''),  
                                            'Ref:' + dbo.Documentos.TipoDocumentoSaft + ' ' + @Serie + '/' + CAST(dbo.Documentos.NumeroDocumento AS NVARCHAR)+ ' - ' + @DescricaoTipoAnulacao +  dbo.DocumentosLinhas.Descricao,
                                            dbo.DocumentosLinhas.Valor,
                                            dbo.DocumentosLinhas.Qtd - ISNULL(DocumentosLinhasNC.Qtd,0) as Qtd,
                                            dbo.DocumentosLinhas.ValorImposto - ISNULL(DocumentosLinhasNC.ValorImposto,0) as ValorImposto,
                                            dbo.DocumentosLinhas.IDTaxaIva,
                                            dbo.DocumentosLinhas.Desconto,
                                            dbo.DocumentosLinhas.IDDocumentoLinha
                                         FROM dbo.DocumentosLinhas INNER JOIN dbo.Documentos ON dbo.DocumentosLinhas.IDDocumento = dbo.Documentos.IDDocumento LEFT JOIN 
                                        (SELECT Valor, IDDocumentoLinhaAssociada, SUM(Qtd) as Qtd, SUM(ValorImposto) as ValorImposto FROM dbo.DocumentosLinhas GROUP BY IDDocumentoLinhaAssociada,Valor) as  DocumentosLinhasNC
                                        ON dbo.DocumentosLinhas.IDDocumentoLinha = DocumentosLinhasNC.IDDocumentoLinhaAssociada   
                                        WHERE dbo.Documentos.IDDocumento = @IDDocumentoAnular AND ( (dbo.DocumentosLinhas.Valor * dbo.DocumentosLinhas.Qtd) - (ISNULL(DocumentosLinhasNC.Valor * DocumentosLinhasNC.Qtd,0))  ) > 0    

                                        --Atualizar os totais
                                        DECLARE @TabelaAux TABLE(ValorTotal DECIMAL(18,2), Hash NVARCHAR(172))
                                     
                                        UPDATE [dbo].[Documentos] SET
                                            [dbo].[Documentos].[Valor] = [totais].[Valor],
                                            [dbo].[Documentos].[ValorImposto] = [totais].[ValorImposto],
                                            [dbo].[Documentos].[ValorTotal] = [totais].[ValorTotal]
                                        OUTPUT INSERTED.ValorTotal INTO @TabelaAux(ValorTotal) 
                                        FROM [dbo].[Documentos]
                                        INNER JOIN ( SELECT
                                            [dbo].[DocumentosLinhas].IDDocumento,
                                            SUM(ROUND(([dbo].[DocumentosLinhas].Valor * qtd)- ([dbo].[DocumentosLinhas].Valor * qtd * [dbo].[DocumentosLinhas].Desconto/100) ,2) * (1 - f.[Desconto]*0.01))  AS Valor,                                           
                                            SUM([dbo].[DocumentosLinhas].ValorImposto) AS ValorImposto,
                                            SUM(ROUND(([dbo].[DocumentosLinhas].Valor * qtd)- ([dbo].[DocumentosLinhas].Valor * qtd * [dbo].[DocumentosLinhas].Desconto/100) ,2) * (1 - f.[Desconto]*0.01) + ([dbo].[DocumentosLinhas].ValorImposto)) as ValorTotal
                                            FROM [dbo].[DocumentosLinhas] INNER JOIN dbo.Documentos AS f ON dbo.DocumentosLinhas.IDDocumento = f.IDDocumento
                                            GROUP BY [dbo].[DocumentosLinhas].[IDDocumento]
                                        ) AS totais
                                        ON [dbo].[Documentos].[IDDocumento] = [totais].[IDDocumento]
                                        WHERE [dbo].[Documentos].[IDDocumento] = @IDDocumento
                                        
                                        UPDATE @TabelaAux SET Hash = (SELECT TOP 1  [dbo].[Documentos].[Hash] FROM [dbo].[Documentos] WHERE [dbo].[Documentos].[Serie]=@Serie
                                                                        AND [dbo].[Documentos].[TipoDocumentoSaft] ='NC'
                                                                        AND [dbo].[Documentos].[NumeroDocumento] = (SELECT TOP 1 [NumeroDocumento] FROM [dbo].[Documentos] WHERE [IDDocumento] =@IDDocumento) - 1)  

                                        SELECT ValorTotal, Hash FROM @TabelaAux";
							// The same batch then recomputes the totals. Each line is Valor × Qtd
							// minus its line discount, rounded to 2 places, and then reduced by
							// the header discount. For example, 2.00 × 2 with 10% gives 3.60, and
							// a 5% header discount gives 3.42. ValorTotal adds the line tax and is
							// captured through OUTPUT together with the hash of the NC numbered
							// one lower in the same series.
							cmd.Parameters.AddWithValue("@Serie", strSerie);
							cmd.Parameters.AddWithValue("@IDDocumento", IDDocumento);
							cmd.Parameters.AddWithValue("@DescricaoTipoAnulacao", ASmartProcessorObjects.GetString("Anulacao_de_"));
							cmd.Parameters.AddWithValue("@IDDocumentoAnular", IDDocumentoAnular);

							// strHash holds the previous credit note's hash. When no NC with the
							// previous number exists in the series, the value read is DBNull.
							String strHash = "";
							decimal dValorTotal = 0;
							using (SqlDataReader sql = cmd.ExecuteReader())
							{
								if (sql.Read())
								{
									strHash = sql["Hash"].ToString();
									dValorTotal = Convert.ToDecimal(sql["ValorTotal"]);
								}
							}
							cmd.Parameters.Clear();
							cmd.CommandText = "UPDATE Documentos SET Hash=@Hash WHERE IDDocumento=@IDDocumento";
							// GenerateHash receives the note's date-time twice, the type NC, the
							// series, the number, the total and the previous hash, which chains
							// each credit note to the one before it in the series. The result is
							// stored on the new header.
							cmd.Parameters.AddWithValue("@Hash", ASAFT.GenerateHash(dtDataHoraNC, dtDataHoraNC, TipoDocumentoSaft.NC.ToString(), strSerie, NumeroDocumento, dValorTotal, strHash));
							cmd.Parameters.AddWithValue("@IDDocumento", IDDocumento);
							cmd.ExecuteNonQuery();

							// The credit note is recorded as false, so the caller reads its cash
							// through the linked tickets' invoices and prints it with the other
							// documents.
							dicFacturasFecho.Add(IDDocumento, false);
						}
						else
						{
							throw new Exception("Erro ao gerar Nota de Crédito");
						}
					}
					else
					{
						// This exception is reached when the coverage query found a covered line,
						// and it rolls back the whole batch.
						throw new Exception(String.Format(ASmartProcessorObjects.GetString("Não_foi_possível_anular_o_documento_0_já_anulado"), IDDocumentoAnular));
					}
				}
			}
			// Documents skipped because they were already annulled are not in the result; their
			// only trace is the message in lErros.
			return dicFacturasFecho;
		}

		#endregion

		#region "Inserir Conferencia"
		/// <summary>
		/// Builds conference documents from the issuers in list order and returns their IDs in
		/// lDocumentos, all through the caller's command. Consecutive issuers with the same
		/// strIDCliente share one document, unless bFaturaPorTitulo resets the running ID and
		/// customer so the issuer starts its own. lTiposPagamentos can be reduced in place by the
		/// per-ticket payment split.
		/// </summary>
		public static void InserirConferencia(SqlCommand cmd, List<AEmissor> listEmissores, string strSerie, string strATCUD, TipoDocumentoSaft strTipoDocumento, List<TipoPagamento> lTiposPagamentos, out List<string> lDocumentos, DocumentoManual obDocumentoManual, Decimal dDescontoFinanceiroPerc, Double dDescontoFinanceiroValor, string strCodigoDesconto, bool bLocalDatabase)
		{
			lDocumentos = new List<string>();
			DateTime dtDataHora = DateTime.Now;
			String IDDocumentoConferencia = "";
			// IDClienteAnterior starts at "-1", so the first issuer takes the new-customer branch
			// unless its strIDCliente is itself "-1".
			String IDClienteAnterior = "-1";
			// nLinhaInicial offsets line numbers so issuers that share a document do not reuse an
			// index. A first issuer with 3 tickets uses 0 to 2, and the next issuer of the same
			// customer starts at 3; the offset resets when the customer changes.
			int nLinhaInicial = 0;
			foreach (var obEmissor in listEmissores)
			{

				// dTotal sums the ValorUnitario of all of this issuer's tickets, and it decides
				// both whether a header is created and whether lines are added.
				Decimal dTotal = 0;
				if (obEmissor.bFaturaPorTitulo)
				{
					IDDocumentoConferencia = "";
					IDClienteAnterior = "-1";
				}
				for (int j = 0, Len = obEmissor.Titulos.Count; j < Len; j++)
				{
					dTotal += Convert.ToDecimal(obEmissor.Titulos[j].ValorUnitario);
				}
				// A new header is considered only when the customer differs from the previous
				// issuer's; otherwise this issuer adds lines to the current document.
				if (IDClienteAnterior.Equals(obEmissor.strIDCliente) == false)
				{
					nLinhaInicial = 0;
					IDDocumentoConferencia = "";
					// An issuer with no tickets or a total of zero or less creates no header and
					// takes no document ID.
					if (obEmissor.Titulos.Count > 0 && dTotal > 0)
					{

						/*  CAB */
						if (obEmissor.bFaturaPorTitulo && obEmissor.Titulos[0].ValorUnitario > 0)
						{
							// A per-ticket header gets only the portions split off here. For
							// example, types worth 10 and 5 against a net value of 12 give rows of
							// 10 and 2, and 3 is left on the second type for later tickets.
							List<TipoPagamento> lTipoPagamentoUsados = new List<TipoPagamento>();
							float dValorEmFalta = Convert.ToSingle(obEmissor.Titulos[0].ValorLiquido);
							foreach (TipoPagamento obTipoPagamento in lTiposPagamentos)
							{
								// Payment amounts are used up in order: each type gives at most
								// what remains of the first ticket's net value and is reduced by
								// what it gave, so later tickets draw on what is left.
								if (obTipoPagamento.dValor > 0 && dValorEmFalta > 0)
								{
									float dValorPagamento = obTipoPagamento.dValor;
									if (obTipoPagamento.dValor >= dValorEmFalta)
									{
										dValorPagamento = dValorEmFalta;
									}
									obTipoPagamento.dValor -= dValorPagamento;
									dValorEmFalta -= dValorPagamento;

									lTipoPagamentoUsados.Add(new TipoPagamento() { dValor = dValorPagamento, IDTipoPagamento = obTipoPagamento.IDTipoPagamento, strDescricao = obTipoPagamento.strDescricao });
								}
							}
							IDDocumentoConferencia = AddConferencia(cmd, obEmissor, dtDataHora, dDescontoFinanceiroPerc, strSerie, strATCUD, strTipoDocumento, lTipoPagamentoUsados, obDocumentoManual);
						}
						else if (obEmissor.bFaturaPorTitulo == false)
						{
							// A shared header gets every payment type with its current amount. A
							// per-ticket issuer whose first ticket has a ValorUnitario of 0 or
							// less gets no header.
							IDDocumentoConferencia = AddConferencia(cmd, obEmissor, dtDataHora, dDescontoFinanceiroPerc, strSerie, strATCUD, strTipoDocumento, lTiposPagamentos, obDocumentoManual);
						}
						/* FIM CAB*/

					}
					IDClienteAnterior = obEmissor.strIDCliente;
					// An ID is listed once, when its header is created; later issuers of the same
					// customer only receive it through strIDDocumento.
					if (IDDocumentoConferencia != "")
					{
						lDocumentos.Add(IDDocumentoConferencia);
					}
				}
				// Each issuer receives the current document ID, which is empty when no header
				// exists for its customer.
				obEmissor.strIDDocumento = IDDocumentoConferencia;
				//Totais da Conferencia
				Dictionary<string, List<ATitulo>> dicLinhasConferencia = new Dictionary<string, List<ATitulo>>();
				// dicLinhasConferencia belongs to this issuer alone and maps each line ID to the
				// tickets it covers, so a ticket already grouped into an earlier line is not added
				// again.
				for (int i = 0, Len = obEmissor.Titulos.Count; i < Len; i++)
				{
					string idLinha = "";
					bool bFound = false;
					// An issuer whose tickets total zero or less adds no lines.
					if (dTotal > 0)
					{

						/*  LIN */
						foreach (var item in dicLinhasConferencia)
						{
							if (item.Value.Contains(obEmissor.Titulos[i]))
							{
								bFound = true;
								idLinha = item.Key;
								break;
							}
						}
						if (bFound == false && IDDocumentoConferencia.Length > 0)
						{
							// For a new line, all tickets of the same type from GetTitulosByType
							// are grouped and their nSaldo summed into one quantity. That sum is
							// written back onto the current ticket, and the line is inserted at
							// index nLinhaInicial + i.
							int nSaldoByType = 0;

							List<ATitulo> lTitulos = new List<ATitulo>();
							foreach (var obTitulo in obEmissor.GetTitulosByType(obEmissor.Titulos[i]))
							{
								nSaldoByType += obTitulo.nSaldo;
								lTitulos.Add(obTitulo);
							}
							obEmissor.Titulos[i].nSaldo = nSaldoByType;
							idLinha = AProcessarDocumentos.AddDocumentoConferenciaLinha(cmd, IDDocumentoConferencia, nLinhaInicial + i, nSaldoByType,
							obEmissor.Titulos[i].strTipoTitulo,
							obEmissor.Titulos[i].ValorUnitario,
							obEmissor.Titulos[i].ValorIva,
							obEmissor.Titulos[i].nIDTaxaIva,
							obEmissor.Titulos[i].DescontoComercial, null,
							obEmissor.Titulos[i].nIDTarifaLinha);


							dicLinhasConferencia.Add(idLinha, lTitulos);

						}
						// With a positive total but no document or no line ID, the method throws.
						// A per-ticket issuer whose first ticket has no positive unit value while
						// the total is positive hits this.
						if (idLinha.Length == 0 || IDDocumentoConferencia.Length == 0)
						{
							throw new Exception(ASmartProcessorObjects.GetString("Erro_ao_inserir_linhas_do_documento"));
						}
						/* FIM LIN*/

					}
				}
				/*  FIM LINHAS CON */
				if (IDDocumentoConferencia != null && IDDocumentoConferencia.Length > 0)
				{
					// Totals are recomputed after each issuer, so a shared document's totals are
					// refreshed each time another issuer adds lines to it.
					AProcessarDocumentos.SetTotaisConferencia(cmd, IDDocumentoConferencia);
				}
				nLinhaInicial += obEmissor.Titulos.Count;
			}
		}
		/// <summary>
		/// Metodo que insere o cabeçalho de uma nova conferencia
		/// </summary>
		/// <param name="dtDataHora">Data e Hora da conferencia</param>
		public static string AddConferencia(SqlCommand cmd, AEmissor emissor, DateTime dtDataHora, decimal dDescontoFinanceiro, string strSerie, string strATCUD, TipoDocumentoSaft strTipoDocumento, List<TipoPagamento> lTiposPagamento, DocumentoManual obDocumentoManual)
		{
			// The header starts with zero totals, not annulled and with no prints. User and entity
			// come from the issuer's point of sale, and the tariff comes from the first ticket, so
			// the issuer must have at least one ticket.
			String IDDocumentoConferencia = AddDocumentoConferencia(cmd, emissor.strNIF, emissor.strNome,
						emissor.obMorada, dtDataHora, decimal.Zero, decimal.Zero,
						decimal.Zero, false, 0, emissor.obPontoVenda.strUtilizador, emissor.obPontoVenda.nIDEntidade,
						emissor.strIDCliente, dDescontoFinanceiro, emissor.nNumero, emissor.strObservacoes,
						strTipoDocumento, strSerie, strATCUD, emissor.Titulos[0].nIDTarifa, obDocumentoManual);
			// One payment row is written per type with a positive amount; types at zero, including
			// those used up by the per-ticket split, are skipped.
			foreach (var obTipoPagamento in lTiposPagamento)
			{
				if (obTipoPagamento.dValor > 0)
				{
					cmd.CommandText = "INSERT INTO DocumentosConferenciasTiposPagamento(IDDocumentoConferencia,IDTipoPagamento,Valor,TipoPagamento) VALUES(@IDDocumentoConferencia,@IDTipoPagamento,@Valor,@TipoPagamento)";
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@IDDocumentoConferencia", IDDocumentoConferencia);
					cmd.Parameters.AddWithValue("@IDTipoPagamento", obTipoPagamento.IDTipoPagamento);
					cmd.Parameters.AddWithValue("@Valor", obTipoPagamento.dValor);
					cmd.Parameters.AddWithValue("@TipoPagamento", obTipoPagamento.strDescricao);
					cmd.ExecuteNonQuery();
				}
			}

			// The returned header ID is what InserirConferencia uses for the lines, the totals and
			// lDocumentos.
			return IDDocumentoConferencia;
		}
		#endregion

		#endregion
	}
}
