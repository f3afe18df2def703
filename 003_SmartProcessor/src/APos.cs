/*
 * Issues a conference document from a basket of ticket lines. It first rejects the request if the
 * clock is behind the latest stored document or if the point of sale's series is closed. It then
 * splits the total across the requested payment types and builds one line object per basket row,
 * filled from the tariff and VAT tables. It finds or creates the customer by NIF and groups the
 * lines into emitter objects. These are written inside a transaction through InserirConferencia,
 * and its output drives printing to the printer server or local rendering and emailing of the
 * copies.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Drawing.Printing;
using System.Text;
using System.Drawing.Imaging;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using System.Net.Mail;
using System.Linq.Expressions;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Web.UI;
using static SmartProcessor.AProcessarDocumentos;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SmartProcessor
{
    public partial class APos
    {
        /// <summary>
        /// Returns an empty string on success. Validation failures return a single message straight
        /// away, and failures after that return all collected messages joined by newlines. An empty
        /// basket returns an empty string and writes nothing. When dicFatura is not empty, it must
        /// hold the keys NIF, Nome, Morada, Morada2, CodigoPostal, Localidade, Pais, Email and
        /// FaturaEletronica, or the indexers below throw.
        /// </summary>
        public static string EmitirDocumentoConferencia(SqlConnection myConn, bool bLocalDatabase, System.Data.DataTable dtBasket, PontoVenda obPontoVenda, Dictionary<string, string> dicFatura, Dictionary<int, float> dicTiposPagamento, string strObservacoes, string strPath, double dValorTotal, TipoDocumentoSaft typeDoc, bool bGerarImpressao = true)
        {
            // InserirConferencia fills this through its out parameter. Printing runs only when it
            // holds entries, and the whole list is handed to GerarImpressaoDocumento.
            List<string> list_migration_return = new List<string>();
            List<string> list_errors = new List<string>();
            if (dtBasket.Rows.Count > 0)
            {
                // The SQL expression Data+Hora yields the timestamp of the newest stored document.
                // The two checks below refuse emission when the current clock is earlier than that
                // timestamp, so a new document can never be dated before an existing one.
                Object objDataHora = new SqlCommand("SELECT TOP 1 Data+Hora AS DaraHora FROM DocumentosConferencias ORDER BY Data DESC, Hora DESC", myConn).ExecuteScalar();
                if (objDataHora != null && objDataHora != DBNull.Value)
                {
                    if (Convert.ToDateTime(objDataHora).Date > DateTime.Now.Date) { return (ASmartProcessorObjects.GetString("Data_inválida")); }
                }
                if (objDataHora != null && objDataHora != DBNull.Value)
                {
                    // This covers the same calendar day with a later time. Example: the newest
                    // document is today at 14:30 and the clock reads 14:00, so the message from
                    // GetString("Data_inválida") is returned.
                    if (Convert.ToDateTime(objDataHora).Date == DateTime.Now.Date && Convert.ToDateTime(objDataHora).TimeOfDay > DateTime.Now.TimeOfDay)
                    { return (ASmartProcessorObjects.GetString("Data_inválida")); }
                }
                DocumentoManual doc = new DocumentoManual();
                // The manual-document number and series stay empty, with a 1900-01-01 date. The
                // object is passed to InserirConferencia as is.
                doc.strDocumentoManual = ""; doc.dtDocumentoManualData = new DateTime(1900, 1, 1); doc.strDocumentoManualSerie = "";
                // If any stored conference document already uses the point of sale's series as its
                // manual series, the series counts as closed and nothing is issued. A null series
                // is matched as an empty string.
                SqlCommand cmdSerie = new SqlCommand("SELECT TOP 1 IDDocumentoConferencia FROM DocumentosConferencias WHERE DocumentoManualSerie=@Serie", myConn);
                cmdSerie.Parameters.AddWithValue("@Serie", (object)obPontoVenda.strSerie ?? "");
                Object objU = cmdSerie.ExecuteScalar();
                if (objU != null && objU != DBNull.Value)
                {
                    //Encerrar série
                    return (ASmartProcessorObjects.GetString("Série_fechada"));
                }
                // sumPay starts at the document total and shrinks as amounts are assigned. Each
                // requested amount is capped at what is still unpaid. Example: total 50, card 30
                // and cash 40 give card 30, leaving 20, then cash capped to 20, leaving 0.
                float sumPay = (float)dValorTotal;
                List<TipoPagamento> listTP = new List<TipoPagamento>();
                // With no payment types, or a total of zero or less, listTP stays empty and the
                // lines below get an empty payment description.
                if (dicTiposPagamento.Count > 0 && dValorTotal > 0)
                {
                    System.Data.DataTable dtTiposPagamento = new System.Data.DataTable();
                    // Only IDs that exist in TiposPagamento take part. Within each pass, the order
                    // is whatever the query returns.
                    new SqlDataAdapter("SELECT IDTipoPagamento,Descricao,TipoSaft FROM TiposPagamento WHERE IDTipoPagamento IN (" + string.Join(",", dicTiposPagamento.Keys.ToList()) + ")", myConn).Fill(dtTiposPagamento);
                    // Non-cash types are allocated first and this pass does not stop at zero. A
                    // later non-cash entry with a positive request is still added, with its value
                    // capped to the remainder, which may be 0.
                    foreach (System.Data.DataRow dr in dtTiposPagamento.Select("TipoSaft<>'NU - Numerário'"))
                    {
                        if (dicTiposPagamento.ContainsKey(Convert.ToInt32(dr["IDTipoPagamento"])))
                        {
                            float f = dicTiposPagamento[Convert.ToInt32(dr["IDTipoPagamento"])];
                            if (f > 0)
                            {
                                if (f > sumPay)
                                {
                                    f = sumPay;
                                }
                                listTP.Add(new TipoPagamento() { IDTipoPagamento = Convert.ToInt32(dr["IDTipoPagamento"]), dValor = f, strDescricao = dr["Descricao"].ToString() });
                                sumPay -= f;
                            }
                        }
                    }
                    // Cash is allocated last, so it only covers what the other types left unpaid.
                    // This pass stops as soon as nothing remains.
                    foreach (System.Data.DataRow dr in dtTiposPagamento.Select("TipoSaft='NU - Numerário'"))
                    {
                        if (dicTiposPagamento.ContainsKey(Convert.ToInt32(dr["IDTipoPagamento"])))
                        {
                            float f = dicTiposPagamento[Convert.ToInt32(dr["IDTipoPagamento"])];
                            if (f > 0)
                            {
                                if (f > sumPay)
                                {
                                    f = sumPay;
                                }
                                listTP.Add(new TipoPagamento() { IDTipoPagamento = Convert.ToInt32(dr["IDTipoPagamento"]), dValor = f, strDescricao = dr["Descricao"].ToString() });
                                sumPay -= f;
                                if (sumPay <= 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                List<AEmissorLinha> list_emissor_linha = new List<AEmissorLinha>();
                // Every basket row must carry the columns ID, Qtd, Descricao, Valor, Desconto,
                // IDCliente, IDClienteTarifaLinha, DataHoraSessao, IDTarifaSessao, ComLotacao,
                // IDPais, ComGuia and Cadeiras. Cadeiras holds a List<Cadeira> object or DBNull.
                foreach (System.Data.DataRow dRow in dtBasket.Rows)
                {
                    AEmissorLinha alinha = new AEmissorLinha();
                    alinha.nIDTarifaLinha = Convert.ToInt32(dRow["ID"]);
                    alinha.nQtd = Convert.ToInt32(dRow["Qtd"]);
                    alinha.strDescricao = ASmartProcessorObjects.StripHTML(dRow["Descricao"].ToString());
                    alinha.dValor = Convert.ToDecimal(dRow["Valor"]);
                    alinha.dDescontoComercial = Convert.ToDecimal(dRow["Desconto"]);
                    alinha.dDescontoFinanceiro = 0;
                    // Gross line value minus the commercial discount percentage. The financial
                    // discount is then applied to that result, but it is always 0 here. Example:
                    // Qtd 2, Valor 10, Desconto 10 gives 20 - 2 = 18, and dTotal stays 18.
                    decimal d = (decimal)alinha.nQtd * alinha.dValor - (decimal)alinha.nQtd * alinha.dValor * alinha.dDescontoComercial / 100;
                    alinha.dTotal = d - d * alinha.dDescontoFinanceiro / 100;
                    alinha.strIDCliente = dRow["IDCliente"] == DBNull.Value ? null : dRow["IDCliente"].ToString();
                    alinha.nIDClienteTarifaLinha = dRow["IDClienteTarifaLinha"] == DBNull.Value ? (int?)null : (int?)dRow["IDClienteTarifaLinha"];
                    alinha.dtDataHoraSessao = dRow["DataHoraSessao"] == DBNull.Value ? (DateTime?)null : (DateTime?)dRow["DataHoraSessao"];
                    alinha.nIDTarifaSessao = dRow["IDTarifaSessao"] == DBNull.Value ? (int?)null : (int?)dRow["IDTarifaSessao"];
                    alinha.bComLotacao = dRow["ComLotacao"] == DBNull.Value ? (bool?)null : (bool?)dRow["ComLotacao"];
                    alinha.nIDPais = dRow["IDPais"] == DBNull.Value ? (int?)null : (int?)dRow["IDPais"];
                    alinha.bComGuia = dRow["ComGuia"] == DBNull.Value ? (bool?)null : (bool?)dRow["ComGuia"];

                    alinha.listCadeiras = dRow["Cadeiras"] == DBNull.Value ? null : (List<Cadeira>)dRow["Cadeiras"];

                    list_emissor_linha.Add(alinha);
                }
                DataTable dtTaxasIva = new DataTable();
                // The whole VAT table is loaded once so each line can look up its rate in memory.
                new SqlDataAdapter("SELECT IDTaxaIva,TaxaIva FROM TaxasIva", myConn).Fill(dtTaxasIva);
                DataTable dtTarifas = new DataTable();
                // One row is returned per distinct tariff line in the basket. The VAT rate id
                // comes from the title type, falling back to the tariff. The SAF-T product type
                // falls back from ClassificacaoSaft to Tipo and then to 'S', and TipoLotacao
                // defaults to 'P'. Basket lines whose ID returns no row keep these fields unset.
                new SqlDataAdapter("SELECT dbo.TarifasLinhas.IDTarifaLinha, ISNULL(dbo.TiposTitulo.TipoLotacao, 'P') AS TipoLotacao, " +
                " ISNULL(ISNULL(dbo.TiposTitulo.ClassificacaoSaft,dbo.TiposTitulo.Tipo), 'S') AS TipoProdutoSaft," +
                " dbo.Tarifas.FaturaPorTitulo, dbo.Tarifas.ImprimirSempreFatura,\r\n" +
                "                         ISNULL(dbo.TiposTitulo.IDTaxaIva, dbo.Tarifas.IDTaxaIva) AS IDTaxaIva, dbo.Tarifas.IDTarifa, dbo.Tarifas.ImprimirTitulo, dbo.Tarifas.Descricao, dbo.TiposTitulo.EmissaoChequePrenda, \r\n" +
                "dbo.TiposTitulo.EmissaoCarregamentoSaldo, dbo.TiposTitulo.SemControloQuantidade, dbo.TiposTitulo.ControlarQuantidadeZonaAcesso, dbo.TiposTitulo.AlterarValor, dbo.TiposTitulo.AlterarDescricao\r\n" +
                "FROM            dbo.TarifasLinhas INNER JOIN\r\n" +
                "                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN\r\n" +
                "                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa WHERE IDTarifaLinha IN (" + string.Join(",", list_emissor_linha.Select(x => x.nIDTarifaLinha)) + ")", myConn)
                    .Fill(dtTarifas);
                foreach (DataRow row in dtTarifas.Rows)
                {
                    // Several basket rows can share one tariff line, and each of them is filled
                    // from the same row.
                    foreach (AEmissorLinha el in list_emissor_linha.FindAll(x => x.nIDTarifaLinha == Convert.ToInt32(row["IDTarifaLinha"])))
                    {
                        // The enum value is the single character of the column. char.Parse throws
                        // if the text is not exactly one character long.
                        el.eTipoProdutoSaft = (TipoProdutoSaft)char.Parse(row["TipoProdutoSaft"].ToString());
                        el.eTipoLotacao = row["TipoLotacao"] != DBNull.Value && row["TipoLotacao"].ToString() != "" ? (TipoLotacao)(char.Parse(row["TipoLotacao"].ToString())) : (TipoLotacao)'P';
                        // Set to false here instead of being read from the selected
                        // FaturaPorTitulo column.
                        el.bFaturaPorTitulo = false;
                        el.bImprimirSempreFatura = row["ImprimirSempreFatura"] != DBNull.Value && Convert.ToBoolean(row["ImprimirSempreFatura"]);
                        // Every line gets the same comma-separated descriptions of all allocated
                        // payments.
                        el.strTipoPagamento = string.Join(",", listTP.Select(x => x.strDescricao));
                        el.nIDTaxaIva = row["IDTaxaIva"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDTaxaIva"]);
                        el.nIDTarifa = row["IDTarifa"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDTarifa"]);
                        el.bImprimirTitulo = row["ImprimirTitulo"] != DBNull.Value && Convert.ToBoolean(row["ImprimirTitulo"]);
                        el.strPontoVenda = obPontoVenda.strPontoVenda;
                        el.strTarifa = row["Descricao"].ToString();
                        DataRow[] rows;
                        // If no VAT row matches nIDTaxaIva, including the 0 used for a null id,
                        // dTaxaIva is left unchanged.
                        rows = dtTaxasIva.Select("IDTaxaIva=" + el.nIDTaxaIva);
                        if (rows.Length > 0)
                        {
                            el.dTaxaIva = rows[0]["TaxaIva"] == DBNull.Value ? 0
                                : Convert.ToDecimal(rows[0]["TaxaIva"]);
                        }
                        // Net unit price, with VAT removed from the gross value. Example: Valor
                        // 12.30 at a 23 rate gives 12.30 / 1.23 = 10.00.
                        el.dValorUnitario = el.dValor / (1 + el.dTaxaIva / 100);
                        el.bEmissaoCarregamentoSaldo = row["EmissaoCarregamentoSaldo"] != DBNull.Value && Convert.ToBoolean(row["EmissaoCarregamentoSaldo"]);
                        el.bSemControloQuantidade = row["SemControloQuantidade"] != DBNull.Value && Convert.ToBoolean(row["SemControloQuantidade"]);
                        el.bControlarQuantidadeZonaAcesso = row["ControlarQuantidadeZonaAcesso"] != DBNull.Value && Convert.ToBoolean(row["ControlarQuantidadeZonaAcesso"]);
                        el.bAlterarDescricao = row["AlterarDescricao"] != DBNull.Value && Convert.ToBoolean(row["AlterarDescricao"]);
                        el.bAlterarValor = row["AlterarValor"] != DBNull.Value && Convert.ToBoolean(row["AlterarValor"]);

                        el.bEmissaoChequePrenda = row["EmissaoChequePrenda"] != DBNull.Value && Convert.ToBoolean(row["EmissaoChequePrenda"]);
                        if (el.bEmissaoChequePrenda)
                        {
                            // The voucher number is the text after the first 'º' in the
                            // description, up to the next 'º' if there is one. A description
                            // without 'º' throws. A quantity above 1 returns a message before
                            // anything is written.
                            el.strNumeroDesconto = el.strDescricao.Split('º')[1];
                            if (el.nQtd > 1)
                            {
                                return (ASmartProcessorObjects.GetString("Qtd_inválida_no_cheque_prenda"));
                            }
                        }
                    }
                }
                // Stays null when there is no invoice data or the NIF is empty. In that case the
                // emitters below carry no customer.
                string IDCliente = null;
                if (dicFatura.Count > 0 && dicFatura["NIF"] != "")
                {
                    // The customer is matched by NIF within the point of sale's entity. The first
                    // match is used.
                    SqlCommand cmdCliente = new SqlCommand("SELECT TOP 1 IDCliente FROM Clientes WHERE NIF=@NIF AND IDEntidade=@IDEntidade", myConn);
                    cmdCliente.Parameters.AddWithValue("@NIF", (object)dicFatura["NIF"] ?? "");
                    cmdCliente.Parameters.AddWithValue("@IDEntidade", obPontoVenda.nIDEntidade);
                    Object objIDCliente = cmdCliente.ExecuteScalar();
                    if (objIDCliente != null && objIDCliente != DBNull.Value)
                    { IDCliente = objIDCliente.ToString(); }
                    else
                    {
                        // A new customer gets the ID "<series>-<sequence>", where the sequence is
                        // the highest one in that series plus 1. Example: series A with a highest
                        // sequence of 41 gives A-42. Rows with a null Serie also count toward the
                        // maximum because of the ISNULL comparison.
                        SqlCommand cmd = new SqlCommand("DECLARE @Sequencia INT;\r\n" +
                            "                                DECLARE @IDCliente NVARCHAR(50);\r\n" +
                            "                                SELECT @Sequencia = ISNULL(Max(Sequencia),0) + 1 FROM Clientes WHERE ISNULL(Serie,@Serie)=@Serie;\r\n" +
                            "                                SET @IDCliente = CAST(@Serie AS NVARCHAR) + '-' + CAST(@Sequencia AS NVARCHAR);\r\n" +
                            "INSERT INTO Clientes(IDCliente,Serie,Sequencia,NIF,Nome,Morada,Morada2,CodigoPostal,Localidade,Pais,Email,IDEntidade,Estado) VALUES(@IDCliente,@Serie,@Sequencia,@NIF,@Nome,@Morada,@Morada2,@CodigoPostal,@Localidade,@Pais,@Email,@IDEntidade,1);SELECT @IDCliente", myConn);
                        cmd.Parameters.AddWithValue("@NIF", dicFatura["NIF"]);
                        cmd.Parameters.AddWithValue("@Nome", dicFatura["Nome"]);
                        cmd.Parameters.AddWithValue("@Morada", dicFatura["Morada"]);
                        cmd.Parameters.AddWithValue("@Morada2", dicFatura["Morada2"]);
                        cmd.Parameters.AddWithValue("@CodigoPostal", dicFatura["CodigoPostal"]);
                        cmd.Parameters.AddWithValue("@Localidade", dicFatura["Localidade"]);
                        cmd.Parameters.AddWithValue("@Pais", dicFatura["Pais"]);
                        cmd.Parameters.AddWithValue("@Email", dicFatura["Email"]);
                        cmd.Parameters.AddWithValue("@IDEntidade", obPontoVenda.nIDEntidade);
                        cmd.Parameters.AddWithValue("@Serie", obPontoVenda.strSerie);
                        // This insert runs before the transaction below, so the new customer
                        // remains even if the document insert is rolled back.
                        IDCliente = cmd.ExecuteScalar().ToString();
                    }
                }
                bool bPagamentoEletronico = false;
                List<AEmissor> listEmissor = new List<AEmissor>();
                // Only lines with eTipoLotacao equal to TipoLotacao.Publico become titles. All
                // other basket lines are not included in any emitter.
                foreach (AEmissorLinha el in list_emissor_linha.FindAll(x => x.eTipoLotacao == TipoLotacao.Publico))
                {
                    AEmissor e = null;
                    // Every emitter created here carries the same IDCliente, whether null or set.
                    // So whenever the list is not empty, its first emitter is the one matched.
                    foreach (AEmissor item in listEmissor)
                    {
                        if (!string.IsNullOrEmpty(item.strIDCliente) && item.strIDCliente == IDCliente)
                        {
                            e = item;
                            break;
                        }
                        else if (string.IsNullOrEmpty(item.strIDCliente))
                        {
                            e = item;
                            break;
                        }
                    }

                    if (!el.bFaturaPorTitulo)
                    {
                        // The first grouped line creates the single shared emitter. An address is
                        // attached only when Morada is non-empty.
                        if (e == null)
                        {
                            e = new AEmissor();
                            e.strIDCliente = IDCliente;
                            e.strNIF = dicFatura.Count > 0 ? dicFatura["NIF"] : "";
                            e.strNome = dicFatura.Count > 0 ? dicFatura["Nome"] : "";
                            if (dicFatura.Count > 0 && dicFatura["Morada"] != "")
                            {
                                e.obMorada = new AMorada()
                                {
                                    strMorada = dicFatura["Morada"] + " " + dicFatura["Morada2"],
                                    strLocalidade = dicFatura["Localidade"],
                                    strCodigoPostal = dicFatura["CodigoPostal"],
                                    strPais = dicFatura["Pais"]
                                };
                            }
                            e.obPontoVenda = obPontoVenda;
                            e.bFaturaPorTitulo = false;
                            e.strObservacoes = strObservacoes;
                            e.Titulos = new List<ATitulo>();
                            listEmissor.Add(e);
                        }
                        e.Titulos.Add(ATitulo.GetTitulo(el));
                    }
                    else
                    {
                        // Per-title invoicing creates one emitter per unit. The loop count is
                        // taken from nQtd before nQtd is set to 1, so a quantity of 3 yields three
                        // emitters that each hold a title of quantity 1. Afterwards the line
                        // itself keeps nQtd = 1.
                        for (int i = el.nQtd; i-- > 0;)
                        {
                            e = new AEmissor();
                            e.strIDCliente = IDCliente;
                            e.strNIF = dicFatura.Count > 0 ? dicFatura["NIF"] : "";
                            e.strNome = dicFatura.Count > 0 ? dicFatura["Nome"] : "";
                            if (dicFatura.Count > 0)
                                e.obMorada = new AMorada()
                                {
                                    strMorada = dicFatura["Morada"] + " " + dicFatura["Morada2"],
                                    strLocalidade = dicFatura["Localidade"],
                                    strCodigoPostal = dicFatura["CodigoPostal"],
                                    strPais = dicFatura["Pais"]
                                };
                            e.obPontoVenda = obPontoVenda;
                            e.bFaturaPorTitulo = true;
                            e.strObservacoes = strObservacoes;
                            e.Titulos = new List<ATitulo>();
                            el.nQtd = 1;
                            listEmissor.Add(e);
                            e.Titulos.Add(ATitulo.GetTitulo(el));
                        }
                    }
                    // Any line whose tariff asks to always print the invoice forces at least one
                    // copy below, even when the point of sale is set to zero copies.
                    if (el.bImprimirSempreFatura) { bPagamentoEletronico = true; }
                }
                // InserirConferencia runs every write on this one command inside a ReadUncommitted
                // transaction. On any exception the transaction is rolled back, the error is
                // logged and its message is returned, and printing and email are skipped.
                SqlTransaction myTransaction = myConn.BeginTransaction(IsolationLevel.ReadUncommitted);
                SqlCommand myCommand = myConn.CreateCommand();
                myCommand.Transaction = myTransaction;
                try
                {
                    // Passes the series, ATCUD, document type, allocated payments and the empty
                    // manual-document data. It receives the list used for printing through the out
                    // parameter.
                    InserirConferencia(myCommand, listEmissor, obPontoVenda.strSerie, obPontoVenda.strATCUD, typeDoc, listTP, out list_migration_return, doc, 0m, 0, "", bLocalDatabase);
                    myTransaction.Commit();
                }
                catch (Exception ex)
                {
                    myTransaction.Rollback();
                    ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                    list_errors.Add(ex.Message);
                }

                if (list_errors.Count > 0) { return string.Join(Environment.NewLine, list_errors); }
                try
                {
                    Dictionary<string, Stream> dicInputFiles = new Dictionary<string, Stream>();
                    int nNumeroViasFT = obPontoVenda.nNumeroViasFT;
                    // Zero configured copies becomes one only when a line requires the invoice to
                    // be printed.
                    if (bPagamentoEletronico && nNumeroViasFT == 0) { nNumeroViasFT = 1; }

                    if (nNumeroViasFT > 0 && list_migration_return.Count > 0)
                    {
                        for (int i = 0; i < nNumeroViasFT; i++)
                        {
                            // Copy i is rendered with an A4 layout. Its label is the
                            // "Emitida_0_via" text formatted with the total number of copies.
                            ACommandPrinter obCommand = GerarImpressaoDocumento(myConn, list_migration_return, strPath, obPontoVenda.nIDPontoVenda, obPontoVenda.strUtilizador, Operacao.Emissao, string.Format(ASmartProcessorObjects.GetString("Emitida_0_via"), nNumeroViasFT), PrinterFormat.FormatoA4, i);
                            if (obCommand != null)
                            {
                                // An electronic invoice with a valid email turns printing off for
                                // this copy and every later one. The document is then rendered
                                // locally into dicInputFiles for the email instead of being sent
                                // to the printer server.
                                if (dicFatura.Count > 0 && Convert.ToBoolean(dicFatura["FaturaEletronica"]) && !string.IsNullOrEmpty(dicFatura["Email"]) && AAlertas.IsValidEmailAddress(dicFatura["Email"]))
                                {
                                    bGerarImpressao = false;
                                }
                                if (bGerarImpressao)
                                {
                                    // The print command is serialised to JSON and sent to the
                                    // point of sale's remote address through SendComand. The
                                    // print-server URL and GUID are passed along with it.
                                    string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(obCommand);
                                    ASmartProcessorObjects.SendComand(obPontoVenda.strRemote_addr, "TCP9091", strJson, obPontoVenda.strGUID, obPontoVenda.strURLPrinterServer);
                                }
                                else
                                { AProcessarDocumentos.Imprimir(obCommand.listDocumentos, obCommand.bTemplateFatura, PrinterFormat.FormatoA4, "", "", "", true, ref dicInputFiles); }
                            }
                        }
                    }
                    string body = "";
                    string strType = "";
                    // Only PF and NE get a label. For any other type the email subject and body
                    // use an empty type name.
                    if (typeDoc == TipoDocumentoSaft.PF) { strType = ASmartProcessorObjects.GetString("Pró_forma"); }
                    else if (typeDoc == TipoDocumentoSaft.NE) { strType = ASmartProcessorObjects.GetString("Nota_de_encomenda"); }

                    // An email is sent only when printing was switched off, an address exists and
                    // at least one rendered file was produced. The body lists the entity's email
                    // and contact.
                    if (!bGerarImpressao && dicFatura.Count > 0 && !string.IsNullOrEmpty(dicFatura["Email"]) && dicInputFiles.Count > 0)
                    {
                        body = "<p>Caro (a) Cliente,\r\n</p>\r\n<p>\r\nSegue a " + strType + " em anexo.\r\n</p>\r\n<p>\r\nCaso necessite, estamos ao seu dispor através de " + obPontoVenda.strEntidadeEmail + " e " + obPontoVenda.strEntidadeContato + ".\r\n</p>\r\n<p>\r\nAgradecemos a sua preferência.\r\n</p>\r\n<p>\r\nA Equipa da " + obPontoVenda.strEntidade + "</p>";
                        AAlertas.SendToEmail(strType + " " + obPontoVenda.strEntidade, body, new List<string>() { dicFatura["Email"] }, dicInputFiles, "", null);
                    }
                }
                catch (Exception ex)
                {
                    // Failures in printing or email are logged and returned, but the document
                    // itself has already been committed.
                    ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                    list_errors.Add(ex.Message);
                }
            }
            // Empty when neither the database step nor the output step failed, or when the basket
            // was empty.
            return string.Join(Environment.NewLine, list_errors);
        } // EmitirDocumentoConferencia
    } // APos
} // namespace
