/*
 * Turns a basket of tariff lines into an issued sale, and separately asks a CashDro machine for a
 * payout. CreateDataTableBasket defines the columns that EmitirVenda later reads by name, so the
 * two must change together. EmitirVenda checks the clock and the series, then splits the payments
 * and converts each basket row into an AEmissorLinha enriched from the tariff and VAT tables. It
 * groups those lines into issuers and passes them to InserirFaturacao in one transaction, and only
 * after the commit does it print or e-mail. The caller's SqlConnection must already be open, since
 * queries run on it directly and the transaction is begun on it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using static SmartProcessor.AProcessarDocumentos;

namespace SmartProcessor
{
    public partial class APos
    {
        /// <summary>
        /// An empty basket with the columns that the AddBasket* methods fill and the issuers read.
        /// Cadeiras holds a List&lt;Cadeira&gt; object for seated sessions.
        /// </summary>
        public static DataTable CreateDataTableBasket()
        {
            // EmitirVenda reads these columns by name, so renaming one here breaks the conversion
            // loop there.
            DataTable dtBasket = new DataTable("Basket");
            // ID is the tariff line id; EmitirVenda matches it against dbo.TarifasLinhas.
            dtBasket.Columns.Add("ID", typeof(int));
            // Qtd multiplies Valor. For a tariff invoiced per ticket, it also sets how many
            // separate issuers are created.
            dtBasket.Columns.Add("Qtd", typeof(int));
            dtBasket.Columns.Add("Descricao", typeof(string));
            dtBasket.Columns.Add("DescricaoOriginal", typeof(string));
            // Valor is the unit price with VAT included; EmitirVenda divides the tax rate out to
            // get the net unit price.
            dtBasket.Columns.Add("Valor", typeof(decimal));
            // Desconto is a commercial discount percentage, and DBNull counts as 0.
            dtBasket.Columns.Add("Desconto", typeof(decimal));
            // This column and the ones up to ComGuia may stay DBNull. Each is then copied as null
            // into the matching nullable field of AEmissorLinha.
            dtBasket.Columns.Add("IDCliente", typeof(string));
            dtBasket.Columns.Add("IDClienteTarifaLinha", typeof(int));
            dtBasket.Columns.Add("DataHoraSessao", typeof(DateTime));
            dtBasket.Columns.Add("IDTarifaSessao", typeof(int));
            dtBasket.Columns.Add("ComLotacao", typeof(bool));
            dtBasket.Columns.Add("IDPais", typeof(int));
            dtBasket.Columns.Add("ComGuia", typeof(bool));
            // A column typed as List<Cadeira> holds the list object itself, and EmitirVenda casts
            // it back without conversion.
            dtBasket.Columns.Add("Cadeiras", typeof(List<Cadeira>));
            return dtBasket;
        }

        /// <summary>
        /// Issues a sale: an invoice (FT) with its tickets for the basket, through InserirFaturacao,
        /// in one transaction. Returns an empty string on success, or the error text. With
        /// bCheckSystem every check and insert runs and is then rolled back, so nothing is kept,
        /// printed or sent. After the commit the invoice and the tickets go to the point of sale's
        /// print agent, or are rendered and e-mailed when the customer asked for electronic ones.
        /// nDescontoFinanceiro is a percentage on the whole sale; with strCodigoDesconto its
        /// amount is charged to that voucher.
        /// </summary>
        public static string EmitirVenda(SqlConnection myConn, bool bLocalDatabase, DataTable dtBasket, PontoVenda obPontoVenda, Dictionary<string, string> dicFatura, Dictionary<int, float> dicTiposPagamento,
            bool bAgrupado, string strCodigoDesconto, PrinterFormat eFormatoTitulo, string strObservacoes, string strPath, string strCodigoPostal, int nDescontoFinanceiro, double dValorTotal, PrinterFormat eFormatoFatura, bool bCheckSystem)
        {
            // An empty basket returns "", the same result as a successful sale, and touches
            // neither the database nor the printer.
            if (dtBasket.Rows.Count == 0)
                return "";

            // Documents stay in date order: a last invoice later than the local clock refuses the
            // sale.
            object objDataHora = new SqlCommand("SELECT TOP 1 Data+Hora AS DataHora FROM Documentos ORDER BY Data DESC, Hora DESC", myConn).ExecuteScalar();
            // The combined date and time of the newest document is compared with DateTime.Now. For
            // example, a last document at 18:00 refuses a sale made at 17:59 the same day. An
            // empty Documentos table returns null and lets the sale through.
            if (objDataHora != null && objDataHora != DBNull.Value && Convert.ToDateTime(objDataHora) > DateTime.Now)
                return ASmartProcessorObjects.GetString("Data_inválida");

            // A point of sale's series counts as closed once any document carries it as
            // DocumentoManualSerie. A null series is searched for as "".
            SqlCommand cmdSerie = new SqlCommand("SELECT TOP 1 IDDocumento FROM Documentos WHERE DocumentoManualSerie=@Serie", myConn);
            cmdSerie.Parameters.AddWithValue("@Serie", (object)obPontoVenda.strSerie ?? "");
            object objSerie = cmdSerie.ExecuteScalar();
            if (objSerie != null && objSerie != DBNull.Value)
                return ASmartProcessorObjects.GetString("Série_fechada");

            // Payments as in EmitirDocumentoConferencia: non-cash methods first, cash last, each
            // capped at what is still unpaid.
            float sumPay = (float)dValorTotal;
            List<TipoPagamento> listTP = new List<TipoPagamento>();
            // With no payment methods or a zero total, listTP stays empty and every line gets a
            // blank payment description.
            if (dicTiposPagamento.Count > 0 && dValorTotal > 0)
            {
                DataTable dtTiposPagamento = new DataTable();
                // The IN list is built from numbered parameters @IDTipoPagamento0,
                // @IDTipoPagamento1 and so on. The loop below adds them in the same key order, so
                // no id is written into the SQL text.
                SqlDataAdapter daTiposPagamento = new SqlDataAdapter("SELECT IDTipoPagamento,Descricao,TipoSaft FROM TiposPagamento WHERE IDTipoPagamento IN (" + string.Join(",", dicTiposPagamento.Keys.Select((k, n) => "@IDTipoPagamento" + n)) + ")", myConn);
                int nTP = 0;
                foreach (int nIDTipoPagamento in dicTiposPagamento.Keys)
                    daTiposPagamento.SelectCommand.Parameters.AddWithValue("@IDTipoPagamento" + nTP++, nIDTipoPagamento);
                daTiposPagamento.Fill(dtTiposPagamento);
                // A payment id with no row in TiposPagamento is dropped from listTP, along with
                // the amount given for it.
                foreach (DataRow dr in dtTiposPagamento.Select("TipoSaft<>'NU - Numerário'").Concat(dtTiposPagamento.Select("TipoSaft='NU - Numerário'")))
                {
                    // For a total of 30.00 with card 25.00 and cash 10.00, card takes 25.00 and
                    // cash takes min(10.00, 5.00) = 5.00. A method met by a zero balance adds
                    // nothing.
                    float f = Math.Min(dicTiposPagamento[Convert.ToInt32(dr["IDTipoPagamento"])], sumPay);
                    if (f > 0)
                    {
                        listTP.Add(new TipoPagamento() { IDTipoPagamento = Convert.ToInt32(dr["IDTipoPagamento"]), dValor = f, strDescricao = dr["Descricao"].ToString() });
                        sumPay -= f;
                    }
                }
            }

            // Each basket row becomes its own AEmissorLinha; rows that share a tariff line are not
            // merged.
            List<AEmissorLinha> list_emissor_linha = new List<AEmissorLinha>();
            decimal dTotalBruto = 0;
            foreach (DataRow dRow in dtBasket.Rows)
            {
                AEmissorLinha alinha = new AEmissorLinha();
                alinha.nIDTarifaLinha = Convert.ToInt32(dRow["ID"]);
                alinha.nQtd = Convert.ToInt32(dRow["Qtd"]);
                alinha.strDescricao = ASmartProcessorObjects.StripHTML(dRow["Descricao"].ToString());
                alinha.dValor = Convert.ToDecimal(dRow["Valor"]);
                alinha.dDescontoComercial = dRow["Desconto"] == DBNull.Value ? 0 : Convert.ToDecimal(dRow["Desconto"]);
                alinha.dDescontoFinanceiro = nDescontoFinanceiro;
                // Line total after the commercial discount: 2 × 10.00 at 10% gives 20.00 − 2.00 =
                // 18.00. With a 5% financial discount, dTotal becomes 18.00 − 0.90 = 17.10, while
                // dTotalBruto keeps 18.00 for the discount amount passed to InserirFaturacao.
                decimal d = alinha.nQtd * alinha.dValor - alinha.nQtd * alinha.dValor * alinha.dDescontoComercial / 100;
                dTotalBruto += d;
                alinha.dTotal = d - d * alinha.dDescontoFinanceiro / 100;
                // This is the line's own customer id from the basket. It is separate from the
                // invoice customer, which is resolved later from the NIF.
                alinha.strIDCliente = dRow["IDCliente"] == DBNull.Value ? null : dRow["IDCliente"].ToString();
                alinha.nIDClienteTarifaLinha = dRow["IDClienteTarifaLinha"] == DBNull.Value ? (int?)null : Convert.ToInt32(dRow["IDClienteTarifaLinha"]);
                alinha.dtDataHoraSessao = dRow["DataHoraSessao"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dRow["DataHoraSessao"]);
                alinha.nIDTarifaSessao = dRow["IDTarifaSessao"] == DBNull.Value ? (int?)null : Convert.ToInt32(dRow["IDTarifaSessao"]);
                alinha.bComLotacao = dRow["ComLotacao"] == DBNull.Value ? (bool?)null : Convert.ToBoolean(dRow["ComLotacao"]);
                alinha.nIDPais = dRow["IDPais"] == DBNull.Value ? (int?)null : Convert.ToInt32(dRow["IDPais"]);
                alinha.bComGuia = dRow["ComGuia"] == DBNull.Value ? (bool?)null : Convert.ToBoolean(dRow["ComGuia"]);
                alinha.listCadeiras = dRow["Cadeiras"] == DBNull.Value ? null : (List<Cadeira>)dRow["Cadeiras"];
                list_emissor_linha.Add(alinha);
            }

            DataTable dtTaxasIva = new DataTable();
            // All VAT rates are loaded once and looked up in memory for each line, rather than
            // queried per line.
            new SqlDataAdapter("SELECT IDTaxaIva,TaxaIva FROM TaxasIva", myConn).Fill(dtTaxasIva);
            DataTable dtTarifas = new DataTable();
            // Distinct ids keep the IN list short when several basket rows share a tariff line.
            List<int> listIDTarifaLinha = list_emissor_linha.Select(x => x.nIDTarifaLinha).Distinct().ToList();
            // The ISNULL defaults work as follows. A missing TipoLotacao reads as 'P'. The SAF-T
            // product type falls back from ClassificacaoSaft to Tipo and then to 'S'. The VAT rate
            // id comes from the title type, or else from the tariff.
            SqlDataAdapter daTarifas = new SqlDataAdapter("SELECT dbo.TarifasLinhas.IDTarifaLinha, ISNULL(dbo.TiposTitulo.TipoLotacao, 'P') AS TipoLotacao, " +
                " ISNULL(ISNULL(dbo.TiposTitulo.ClassificacaoSaft,dbo.TiposTitulo.Tipo), 'S') AS TipoProdutoSaft, dbo.Tarifas.FaturaPorTitulo, dbo.Tarifas.ImprimirSempreFatura," +
                " ISNULL(dbo.TiposTitulo.IDTaxaIva, dbo.Tarifas.IDTaxaIva) AS IDTaxaIva, dbo.Tarifas.IDTarifa, dbo.Tarifas.ImprimirTitulo, dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TiposTitulo.EmissaoChequePrenda," +
                " dbo.TiposTitulo.EmissaoCarregamentoSaldo, dbo.TiposTitulo.SemControloQuantidade, dbo.TiposTitulo.ControlarQuantidadeZonaAcesso, dbo.TiposTitulo.AlterarValor, dbo.TiposTitulo.AlterarDescricao" +
                " FROM dbo.TarifasLinhas INNER JOIN dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa" +
                " WHERE IDTarifaLinha IN (" + string.Join(",", listIDTarifaLinha.Select((x, n) => "@IDTarifaLinha" + n)) + ")", myConn);
            for (int n = 0; n < listIDTarifaLinha.Count; n++)
                daTarifas.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha" + n, listIDTarifaLinha[n]);
            daTarifas.Fill(dtTarifas);

            foreach (AEmissorLinha el in list_emissor_linha)
            {
                DataRow[] rowsTarifa = dtTarifas.Select("IDTarifaLinha=" + el.nIDTarifaLinha);
                // A basket line whose tariff line no longer exists cannot be invoiced.
                if (rowsTarifa.Length == 0)
                    return ASmartProcessorObjects.GetString("Tarifa_inválida");
                DataRow row = rowsTarifa[0];
                // The single character of TipoProdutoSaft is cast to the enum, so the enum values
                // must match those characters. char.Parse throws when the text is not exactly one
                // character, and this part runs before the transaction's try, so the exception
                // reaches the caller.
                el.eTipoProdutoSaft = (TipoProdutoSaft)char.Parse(row["TipoProdutoSaft"].ToString());
                // Only an empty string falls back to TipoLotacao.Publico, because the query has
                // already turned NULL into 'P'.
                el.eTipoLotacao = row["TipoLotacao"].ToString() != "" ? (TipoLotacao)char.Parse(row["TipoLotacao"].ToString()) : TipoLotacao.Publico;
                el.bFaturaPorTitulo = row["FaturaPorTitulo"] != DBNull.Value && Convert.ToBoolean(row["FaturaPorTitulo"]);
                el.bImprimirSempreFatura = row["ImprimirSempreFatura"] != DBNull.Value && Convert.ToBoolean(row["ImprimirSempreFatura"]);
                // Every line receives the same comma-separated list of payment descriptions from
                // listTP, for example "Card,Cash".
                el.strTipoPagamento = string.Join(",", listTP.Select(x => x.strDescricao));
                // A NULL rate id becomes 0. When no TaxasIva row matches the id, dTaxaIva is not
                // assigned in this loop.
                el.nIDTaxaIva = row["IDTaxaIva"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDTaxaIva"]);
                el.nIDTarifa = row["IDTarifa"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDTarifa"]);
                el.bImprimirTitulo = row["ImprimirTitulo"] != DBNull.Value && Convert.ToBoolean(row["ImprimirTitulo"]);
                el.strPontoVenda = obPontoVenda.strPontoVenda;
                el.strTarifa = row["Descricao"].ToString();
                el.strTipoTitulo = row["TipoTitulo"].ToString();
                DataRow[] rowsIva = dtTaxasIva.Select("IDTaxaIva=" + el.nIDTaxaIva);
                if (rowsIva.Length > 0 && rowsIva[0]["TaxaIva"] != DBNull.Value)
                    el.dTaxaIva = Convert.ToDecimal(rowsIva[0]["TaxaIva"]);
                // Basket prices include VAT: 12.30 at 23% is 10.00 net.
                el.dValorUnitario = el.dValor / (1 + el.dTaxaIva / 100);
                // As with the flags above, DBNull counts as false for each of these.
                el.bEmissaoCarregamentoSaldo = row["EmissaoCarregamentoSaldo"] != DBNull.Value && Convert.ToBoolean(row["EmissaoCarregamentoSaldo"]);
                el.bSemControloQuantidade = row["SemControloQuantidade"] != DBNull.Value && Convert.ToBoolean(row["SemControloQuantidade"]);
                el.bControlarQuantidadeZonaAcesso = row["ControlarQuantidadeZonaAcesso"] != DBNull.Value && Convert.ToBoolean(row["ControlarQuantidadeZonaAcesso"]);
                el.bAlterarDescricao = row["AlterarDescricao"] != DBNull.Value && Convert.ToBoolean(row["AlterarDescricao"]);
                el.bAlterarValor = row["AlterarValor"] != DBNull.Value && Convert.ToBoolean(row["AlterarValor"]);
                el.bEmissaoChequePrenda = row["EmissaoChequePrenda"] != DBNull.Value && Convert.ToBoolean(row["EmissaoChequePrenda"]);
                if (el.bEmissaoChequePrenda)
                {
                    // A gift voucher carries its number after the 'º' of its description and is
                    // issued one at a time.
                    el.strNumeroDesconto = el.strDescricao.Split('º')[1];
                    if (el.nQtd > 1)
                        return ASmartProcessorObjects.GetString("Qtd_inválida_no_cheque_prenda");
                }
            }

            List<string> list_documentos = new List<string>();
            List<string> list_titulos = new List<string>();
            // A single line with this flag turns it on for the whole sale.
            bool bImprimirSempreFatura = list_emissor_linha.Any(x => x.bImprimirSempreFatura);
            string strNIF = dicFatura.ContainsKey("NIF") ? dicFatura["NIF"] : "";
            // Under ReadUncommitted, queries in this transaction can see rows that other sessions
            // have not committed.
            SqlTransaction myTransaction = myConn.BeginTransaction(IsolationLevel.ReadUncommitted);
            // myCommand is handed to InserirFaturacao, which is how the invoice inserts join this
            // same transaction.
            SqlCommand myCommand = myConn.CreateCommand();
            myCommand.Transaction = myTransaction;
            try
            {
                // The customer is found by NIF within the entity, or created as "<series>-<next>";
                // without a NIF the invoice goes to the final consumer.
                string strIDCliente = null;
                if (strNIF != "")
                {
                    myCommand.CommandText = "SELECT TOP 1 IDCliente FROM Clientes WHERE NIF=@NIF AND IDEntidade=@IDEntidade";
                    myCommand.Parameters.AddWithValue("@NIF", strNIF);
                    myCommand.Parameters.AddWithValue("@IDEntidade", obPontoVenda.nIDEntidade);
                    object objIDCliente = myCommand.ExecuteScalar();
                    if (objIDCliente != null && objIDCliente != DBNull.Value)
                        strIDCliente = objIDCliente.ToString();
                    else
                    {
                        // The insert reuses @NIF and @IDEntidade, which were added for the lookup
                        // above and stay on myCommand; only the address fields and @Serie are
                        // added here. Sequencia is the highest in the series plus one, so with
                        // series "A" holding 1 to 41 the new id is "A-42". Through ISNULL,
                        // customers with a NULL Serie count toward every series.
                        myCommand.CommandText = "DECLARE @Sequencia INT;DECLARE @IDCliente NVARCHAR(50);" +
                            "SELECT @Sequencia = ISNULL(Max(Sequencia),0) + 1 FROM Clientes WHERE ISNULL(Serie,@Serie)=@Serie;" +
                            "SET @IDCliente = CAST(@Serie AS NVARCHAR) + '-' + CAST(@Sequencia AS NVARCHAR);" +
                            "INSERT INTO Clientes(IDCliente,Serie,Sequencia,NIF,Nome,Morada,Morada2,CodigoPostal,Localidade,Pais,Email,IDEntidade,Estado) VALUES(@IDCliente,@Serie,@Sequencia,@NIF,@Nome,@Morada,@Morada2,@CodigoPostal,@Localidade,@Pais,@Email,@IDEntidade,1);SELECT @IDCliente";
                        // Fields absent from dicFatura are stored as empty strings, not NULL.
                        foreach (string strCampo in new[] { "Nome", "Morada", "Morada2", "CodigoPostal", "Localidade", "Pais", "Email" })
                            myCommand.Parameters.AddWithValue("@" + strCampo, dicFatura.ContainsKey(strCampo) ? dicFatura[strCampo] : "");
                        myCommand.Parameters.AddWithValue("@Serie", obPontoVenda.strSerie);
                        strIDCliente = myCommand.ExecuteScalar().ToString();
                    }
                }

                // One issuer holds every line; a tariff invoiced per ticket gets one issuer per unit.
                List<AEmissor> listEmissor = new List<AEmissor>();
                AEmissor eVenda = null;
                foreach (AEmissorLinha el in list_emissor_linha)
                {
                    // For example, a per-ticket tariff with Qtd 3 creates three issuers of one
                    // ticket each, while all other lines join the single shared issuer eVenda.
                    int nEmissores = el.bFaturaPorTitulo ? el.nQtd : 1;
                    // The same AEmissorLinha is reused for every unit with its quantity set to 1,
                    // so ATitulo.GetTitulo sees one unit each time.
                    if (el.bFaturaPorTitulo)
                        el.nQtd = 1;
                    for (int i = 0; i < nEmissores; i++)
                    {
                        AEmissor e = el.bFaturaPorTitulo ? null : eVenda;
                        if (e == null)
                        {
                            e = new AEmissor()
                            {
                                strIDCliente = strIDCliente,
                                strNIF = strNIF,
                                strNome = dicFatura.ContainsKey("Nome") ? dicFatura["Nome"] : "",
                                obPontoVenda = obPontoVenda,
                                bFaturaPorTitulo = el.bFaturaPorTitulo,
                                strObservacoes = strObservacoes,
                                Titulos = new List<ATitulo>()
                            };
                            // The address is set only when Morada is non-empty, and Morada2 is
                            // joined to it with a space. The lookups of Morada2, Localidade,
                            // CodigoPostal and Pais then expect those keys in dicFatura; the
                            // indexer throws if one is missing.
                            if (dicFatura.ContainsKey("Morada") && dicFatura["Morada"] != "")
                                e.obMorada = new AMorada() { strMorada = dicFatura["Morada"] + " " + dicFatura["Morada2"], strLocalidade = dicFatura["Localidade"], strCodigoPostal = dicFatura["CodigoPostal"], strPais = dicFatura["Pais"] };
                            if (!el.bFaturaPorTitulo)
                                eVenda = e;
                            listEmissor.Add(e);
                        }
                        e.Titulos.Add(ATitulo.GetTitulo(el));
                    }
                }

                // The financial discount amount is dTotalBruto × nDescontoFinanceiro / 100, so
                // 18.00 at 5% gives 0.90. The manual-document fields are passed empty.
                // list_documentos and list_titulos come back filled for the printing step below.
                InserirFaturacao(myCommand, listEmissor, bAgrupado, obPontoVenda.strSerie, obPontoVenda.strATCUD, TipoDocumentoSaft.FT, listTP, out list_documentos, out list_titulos, new DocumentoManual() { strDocumentoManual = "", dtDocumentoManualData = new DateTime(1900, 1, 1), strDocumentoManualSerie = "" },
                    nDescontoFinanceiro, (double)(dTotalBruto * nDescontoFinanceiro / 100), strCodigoDesconto, bLocalDatabase, strCodigoPostal);

                // In check mode the lists are still filled, but the return after the try stops
                // before anything is printed.
                if (bCheckSystem)
                    myTransaction.Rollback();
                else
                    myTransaction.Commit();
            }
            catch (Exception ex)
            {
                // The rollback also undoes a customer inserted earlier in this transaction.
                myTransaction.Rollback();
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                return ex.Message;
            }
            if (bCheckSystem)
                return "";

            List<string> list_errors = new List<string>();
            try
            {
                string strEmail = dicFatura.ContainsKey("Email") ? dicFatura["Email"] : "";
                bool bEmailValido = !string.IsNullOrEmpty(strEmail) && AAlertas.IsValidEmailAddress(strEmail);
                // Electronic delivery needs a valid address; without one, both flags stay false
                // and the documents are printed instead. Convert.ToBoolean throws on any text
                // other than "true" or "false" in any case, and that error is reported like a
                // print failure.
                bool bFaturaEletronica = bEmailValido && dicFatura.ContainsKey("FaturaEletronica") && Convert.ToBoolean(dicFatura["FaturaEletronica"]);
                bool bTituloEletronico = bEmailValido && dicFatura.ContainsKey("TituloEletronico") && Convert.ToBoolean(dicFatura["TituloEletronico"]);
                // Both rendering calls add their files to this one dictionary, so the invoice and
                // the tickets go out in a single e-mail.
                Dictionary<string, Stream> dicInputFiles = new Dictionary<string, Stream>();

                // An electronic invoice is rendered once for the e-mail; a printed one goes to the
                // print agent in as many copies as the point of sale sets (at least one when a
                // tariff always prints its invoice).
                int nNumeroViasFT = bFaturaEletronica ? 1 : Math.Max(obPontoVenda.nNumeroViasFT, bImprimirSempreFatura ? 1 : 0);
                // Copies are numbered from 0 and the index is passed as the last argument of
                // GerarImpressaoDocumento. With 0 copies set on the point of sale and no
                // always-print tariff, no invoice is printed.
                for (int i = 0; i < nNumeroViasFT && list_documentos.Count > 0; i++)
                {
                    ACommandPrinter obCommand = GerarImpressaoDocumento(myConn, list_documentos, strPath, obPontoVenda.nIDPontoVenda, obPontoVenda.strUtilizador, Operacao.Emissao, string.Format(ASmartProcessorObjects.GetString("Emitida_0_via"), nNumeroViasFT), eFormatoFatura, i);
                    // A null command means there is nothing to print for this copy, and the loop
                    // moves on.
                    if (obCommand == null)
                        continue;
                    // An electronic invoice is rendered locally into dicInputFiles. A printed one
                    // is serialised to JSON and sent with SendComand to the point of sale's remote
                    // address.
                    if (bFaturaEletronica)
                        AProcessarDocumentos.Imprimir(obCommand.listDocumentos, obCommand.bTemplateFatura, eFormatoFatura, "", "", "", true, ref dicInputFiles);
                    else
                        ASmartProcessorObjects.SendComand(obPontoVenda.strRemote_addr, "TCP9091", Newtonsoft.Json.JsonConvert.SerializeObject(obCommand), obPontoVenda.strGUID, obPontoVenda.strURLPrinterServer);
                }

                // The tickets go as one command for the whole of list_titulos, not once per copy.
                ACommandPrinter obTitulos = AProcessarTitulos.GerarImpressao(myConn, list_titulos, strPath, obPontoVenda.nIDEntidade, obPontoVenda.strEntidade, obPontoVenda.strUtilizador, AProcessarTitulos.Operacao.Emissao, "", eFormatoTitulo);
                if (obTitulos != null)
                {
                    if (bTituloEletronico)
                        AProcessarTitulos.Imprimir(obTitulos.listTitulos, obTitulos.listTemplates, "", obPontoVenda.strUtilizador, "", true, ref dicInputFiles);
                    else
                        ASmartProcessorObjects.SendComand(obPontoVenda.strRemote_addr, "TCP9091", Newtonsoft.Json.JsonConvert.SerializeObject(obTitulos), obPontoVenda.strGUID, obPontoVenda.strURLPrinterServer);
                }

                // A mail is sent only when something was rendered, and it goes to the address
                // checked above. Passing null as the client makes SendToEmail build one from the
                // registry settings.
                if (dicInputFiles.Count > 0)
                {
                    // The body is fixed Portuguese HTML, with the entity's e-mail, contact and
                    // name inserted as they are.
                    string body = "<p>Caro (a) Cliente,\r\n</p>\r\n<p>\r\nSegue a " + ASmartProcessorObjects.GetString("Fatura") + " em anexo.\r\n</p>\r\n<p>\r\nCaso necessite, estamos ao seu dispor através de " + obPontoVenda.strEntidadeEmail + " e " + obPontoVenda.strEntidadeContato + ".\r\n</p>\r\n<p>\r\nAgradecemos a sua preferência.\r\n</p>\r\n<p>\r\nA Equipa da " + obPontoVenda.strEntidade + "</p>";
                    AAlertas.SendToEmail(ASmartProcessorObjects.GetString("Fatura") + " " + obPontoVenda.strEntidade, body, new List<string>() { strEmail }, dicInputFiles, "", null);
                }
            }
            catch (Exception ex)
            {
                // The sale stays committed; a print or e-mail failure is only reported.
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                list_errors.Add(ex.Message);
            }
            // Only one error can be collected, so this is empty when printing and mailing
            // succeeded, matching the earlier success returns.
            return string.Join(Environment.NewLine, list_errors);
        }

        /// <summary>
        /// Asks the CashDro cash machine at the point of sale's IP to pay out dValor (a refund),
        /// over its HTTP interface: startOperation (type 3, amount in cents), then
        /// acknowledgeOperationId. strResult is the machine's answer, or the error text when the
        /// call fails; strOperationId is the operation it opened ("" when none). Failures are
        /// logged, not thrown.
        /// </summary>
        public static void SetCashDro_StartPaymentOperation(PontoVenda obPontoVenda, double dValor, out string strResult, out string strOperationId)
        {
            // Both outputs start empty, so a failure before the machine answers leaves
            // strOperationId as "".
            strResult = "";
            strOperationId = "";
            try
            {
                // The user and password go URL-escaped in the query string, and null settings are
                // sent as empty values.
                string strURL = "http://" + obPontoVenda.strCashDroIP + "/Cashdro3WS/index.php?name=" + Uri.EscapeDataString(obPontoVenda.strCashDroUser ?? "") + "&password=" + Uri.EscapeDataString(obPontoVenda.strCashDroPassword ?? "");
                using (WebClient wc = new WebClient())
                {
                    // The amount goes in cents, so dValor 7.50 becomes "750". The JSON parameters
                    // are escaped as a single query value.
                    strResult = wc.DownloadString(strURL + "&operation=startOperation&type=3&posid=" + Uri.EscapeDataString(obPontoVenda.strCashDroPosId ?? "") + "&posuser=" + Uri.EscapeDataString(obPontoVenda.strCashDroPosUser ?? "") +
                        "&parameters=" + Uri.EscapeDataString("{\"amount\":\"" + Math.Round(dValor * 100) + "\"}"));
                    JObject obResult = JObject.Parse(strResult);
                    // Any code other than 1 is treated as a failure: the answer is thrown, caught
                    // below, and its message replaces strResult.
                    if ((int)obResult["code"] != 1)
                        throw new Exception("CashDro: " + strResult);
                    // The data field of a successful start is taken as the operation id and
                    // acknowledged at once. strResult keeps the start answer, not the
                    // acknowledgement's.
                    strOperationId = obResult["data"].ToString();
                    wc.DownloadString(strURL + "&operation=acknowledgeOperationId&operationId=" + Uri.EscapeDataString(strOperationId));
                }
            }
            catch (Exception ex)
            {
                // If the acknowledgement call fails, strOperationId is already set, while
                // strResult now holds the error text.
                strResult = ex.Message;
                ASmartProcessorObjects.WriteErrorInLog("SetCashDro_StartPaymentOperation: " + ex.ToString());
            }
        }
    }
}
