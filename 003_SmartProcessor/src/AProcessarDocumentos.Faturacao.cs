/*
 * Writes invoices and their lines for ticket sales, and reads a stored invoice back into a print
 * model. InserirFaturacao walks the issuers in order. Consecutive issuers with the same client
 * share one invoice, created through AddFatura, unless an issuer bills per ticket. It adds grouped
 * lines with AddDocumentoLinha, inserts the tickets through AProcessarTitulos.Inserir and calls
 * SetTotais after each issuer. All these writes go through the one SqlCommand passed in, so each
 * step clears its parameters before reuse. ImprimirFatura reads an invoice with its lines, entity
 * and VAT rates and flattens it into '#'-joined column strings, totals and a QR code, while AddLog
 * records an operation on a document.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SmartProcessor
{
    /// <summary>
    /// Summary description for AProcessarDocumentos
    /// </summary>
    public partial class AProcessarDocumentos
    {

        public static string AddDocumentoLinha(SqlCommand cmd,string strIDDocumento,int nLinha,
            int nQuantidade,string strDescricao,decimal dValor,decimal dValorImposto,
            int? nIDTaxaIva,decimal descontoComercial,string strIDDocumentoLinhaAssociada)
        {
            // The command is shared with the caller's other statements, so parameters left from
            // the previous statement are cleared first.
            cmd.Parameters.Clear();
            cmd.CommandText="INSERT INTO DocumentosLinhas(IDDocumentoLinha,IDDocumento,Descricao,Valor,Qtd,ValorImposto,IDTaxaIva,Desconto,IDDocumentoLinhaAssociada) \r\n            VALUES(@IDDocumentoLinha,@IDDocumento,@Descricao,@Valor,@Qtd,@ValorImposto,@IDTaxaIva,@Desconto,@IDDocumentoLinhaAssociada)";
            cmd.Parameters.AddWithValue("@IDDocumentoLinha",strIDDocumento+"-"+nLinha);
            cmd.Parameters.AddWithValue("@IDDocumento",strIDDocumento);            
            cmd.Parameters.AddWithValue("@Descricao",strDescricao);
            cmd.Parameters.AddWithValue("@Valor",dValor);
            cmd.Parameters.AddWithValue("@Qtd",nQuantidade);
            cmd.Parameters.AddWithValue("@ValorImposto",dValorImposto);
            cmd.Parameters.AddWithValue("@IDTaxaIva",nIDTaxaIva.HasValue?(object)nIDTaxaIva:DBNull.Value);
            cmd.Parameters.AddWithValue("@Desconto", descontoComercial);
            cmd.Parameters.AddWithValue("@IDDocumentoLinhaAssociada", strIDDocumentoLinhaAssociada!=null && strIDDocumentoLinhaAssociada!=""?(object)strIDDocumentoLinhaAssociada:(object)DBNull.Value);
            
            cmd.ExecuteNonQuery();

            return strIDDocumento + "-" + nLinha;
        }

        /// <summary>
        /// Returns every invoice ID it creates through lDocumentos, and the IDs of tickets marked
        /// for printing through lTitulos. All invoices written in one call get the same dtAgora
        /// timestamp.
        /// </summary>
        public static void InserirFaturacao(SqlCommand cmd,List<AEmissor> listEmissores,bool bAgrupado,
            string strSerie,string strATCUD,TipoDocumentoSaft strTipoDocumento,List<TipoPagamento> lTiposPagamentos,out List<string> lDocumentos,out List<string> lTitulos,DocumentoManual obDocumentoManual,
            decimal dDescontoFinanceiroPerc,double dDescontoFinanceiroValor,string strCodigoDesconto,bool bLocalDatabase,string strCodigoPostal)
        {
            lDocumentos=new List<string>();
            lTitulos=new List<string>();

            // The voucher's used amount grows by the financial discount value once per call,
            // before any invoice is written. A zero value or an empty code skips the update.
            if(dDescontoFinanceiroValor>0 && !string.IsNullOrEmpty(strCodigoDesconto))
            {
                cmd.Parameters.Clear();
                cmd.CommandText="UPDATE TaloesDesconto SET ValorUtilizado=ISNULL(ValorUtilizado,0)+@Desconto,UltimaUtilizacao=GETDATE() WHERE Codigo=@Codigo";
                cmd.Parameters.AddWithValue("@Desconto",dDescontoFinanceiroValor);
                cmd.Parameters.AddWithValue("@Codigo",strCodigoDesconto);
                cmd.ExecuteNonQuery();
            }

            DateTime dtAgora=DateTime.Now;

            // These three values carry over between loop passes: an issuer whose client equals the
            // previous one's keeps writing to the same invoice, and nLinhaInicial keeps its line
            // numbers from colliding with the earlier issuer's.
            string strIDDocumento="";
            string strIDEmissor="-1";
            int nLinhaInicial=0;

            foreach(AEmissor obEmissor in listEmissores)
            {
                // Sums unit values only. A zero total means no invoice and no lines for this
                // issuer, though its tickets are still inserted below with an empty document and
                // line ID.
                decimal ValorTotalTitulos = 0;
                for(int i=0,nCount= obEmissor.Titulos.Count;i<nCount;i++)
                    ValorTotalTitulos += System.Convert.ToDecimal(obEmissor.Titulos[i].ValorUnitario);
                // Per-ticket billing clears the carried state, so the client check below always
                // opens a new invoice for this issuer.
                if (obEmissor.bFaturaPorTitulo)
                {
                    strIDDocumento = "";
                    strIDEmissor = "-1";
                }

                // A new invoice is opened only when the client differs from the previous issuer's;
                // otherwise this issuer's lines go on the current invoice.
                if (strIDEmissor.Equals(obEmissor.strIDCliente) == false)
                {   
                    nLinhaInicial = 0;
                    strIDDocumento = "";

                    // Caso o emissor tenha titulos e o valor dos mesmos seja superior a 0!
                    if( obEmissor.Titulos.Count> 0  && ValorTotalTitulos > 0m)
                    {
                        // Caso a fatura de tenha de se realizar por titulo
                        // significa que ele vai fazer uma fatura por cada titulo!
                        if (obEmissor.bFaturaPorTitulo && obEmissor.Titulos[0].ValorUnitario > 0m)
                        {
                            List<TipoPagamento> listaTipoPagamentos = new List<TipoPagamento>();
                            // Only the first ticket's net value is billed against the payment
                            // methods here.
                            float ValorTituloRestante = System.Convert.ToSingle(obEmissor.Titulos[0].ValorLiquido);

                            // Splits the payments for a single ticket: the methods together give at
                            // most the ticket's net value and keep what is left over, so the shared
                            // list is changed in place for the following issuers.
                            foreach (TipoPagamento TipoPagamentoTitulo in lTiposPagamentos)
                            {
                                if (TipoPagamentoTitulo.dValor > 0f && ValorTituloRestante > 0f)
                                {
                                    float ValorParaAdicionar = TipoPagamentoTitulo.dValor;

                                    if (TipoPagamentoTitulo.dValor >= ValorTituloRestante)
                                        ValorParaAdicionar = ValorTituloRestante;

                                    TipoPagamentoTitulo.dValor -= ValorParaAdicionar;
                                    ValorTituloRestante -= ValorParaAdicionar;

                                    listaTipoPagamentos.Add(new TipoPagamento
                                    {
                                        dValor = ValorParaAdicionar,
                                        IDTipoPagamento = TipoPagamentoTitulo.IDTipoPagamento,
                                        strDescricao = TipoPagamentoTitulo.strDescricao
                                    });
                                }
                            }

                            // enviar a Serie para colocar correctamente a serie da PRT
                            strIDDocumento = AddFatura(cmd, obEmissor, dtAgora, dDescontoFinanceiroPerc, strSerie, strATCUD, strTipoDocumento, listaTipoPagamentos, obDocumentoManual);

                        }
                        else if (obEmissor.bFaturaPorTitulo == false)
                        {
                            // enviar a Serie para colocar correctamente a serie da PRT
                            strIDDocumento = AddFatura(cmd, obEmissor, dtAgora, dDescontoFinanceiroPerc, strSerie, strATCUD, strTipoDocumento, lTiposPagamentos, obDocumentoManual);
                        }
                    }

                    // An issuer that got no invoice still sets strIDEmissor, so a following issuer
                    // of the same client reuses the empty ID instead of opening one.
                    strIDEmissor = obEmissor.strIDCliente;

                    if (strIDDocumento != "")
                        lDocumentos.Add(strIDDocumento);
                }
                // Each issuer records the invoice ID it was billed on, which is empty when it got
                // none.
                obEmissor.strIDDocumento = strIDDocumento;

                // Maps each created line ID to the tickets it stands for, so later tickets of the
                // same group reuse that line instead of getting their own.
                Dictionary<string, List<ATitulo>> dictDocumentosLinhas = new Dictionary<string, List<ATitulo>>();
                for ( int j=0,jCount= obEmissor.Titulos.Count;j<jCount; ++j)
                {
                    string strIDDocumentoLinha="";

                    // Set when the ticket is already covered by an earlier line; such a ticket
                    // gets neither a line nor an insert of its own.
                    bool bTituloJaAgrupado = false;
                    if (ValorTotalTitulos > 0m)
                    {
                        foreach(var obDocLinha in dictDocumentosLinhas)
                        {
                            if (obDocLinha.Value.Contains(obEmissor.Titulos[j]))
                            {
                                bTituloJaAgrupado = true;
                                strIDDocumentoLinha = obDocLinha.Key;
                                break;
                            }
                        }

                        if (bTituloJaAgrupado == false)//verificar o titulo a mais que esta a ser lançado
                        {
                            if (strIDDocumento.Length > 0)
                            {
                                // Merges all tickets GetTitulosByType returns for this one: their
                                // nSaldo sum becomes the line quantity and replaces this ticket's
                                // nSaldo, so its insert loop below covers the whole group. E.g. if
                                // it returns A (saldo 2) and B (saldo 3), A gets line
                                // nLinhaInicial+j with quantity 5, and B, found later in the
                                // dictionary, inserts nothing; B's index then goes unused as a
                                // line number.
                                int fold = 0;
                                List<ATitulo> listTitulos = new List<ATitulo>();
                                foreach (ATitulo dadotitulo in obEmissor.GetTitulosByType(obEmissor.Titulos[j]))
                                {
                                    fold += dadotitulo.nSaldo;
                                    listTitulos.Add(dadotitulo);
                                }
                                obEmissor.Titulos[j].nSaldo = fold;
                                strIDDocumentoLinha = AddDocumentoLinha(cmd, strIDDocumento, nLinhaInicial + j, fold, obEmissor.Titulos[j].strTipoTitulo, obEmissor.Titulos[j].ValorUnitario, obEmissor.Titulos[j].ValorIva, obEmissor.Titulos[j].nIDTaxaIva, obEmissor.Titulos[j].DescontoComercial, null);
                                dictDocumentosLinhas.Add(strIDDocumentoLinha, listTitulos);
                            }

                            // Reached when the tickets total more than zero but no invoice exists.
                            // One case is per-ticket billing whose first ticket is valued at zero.
                            // The exception stops the whole run.
                            if (strIDDocumentoLinha.Length == 0 || strIDDocumento.Length == 0)
                            {
                                throw (new Exception(ASmartProcessorObjects.GetString("Erro_ao_inserir_linhas_de_fatura")));
                            }
                        }
                    }

                    // caso nao tenha sido agrupado ele vai fazer o insert do titulo!
                    if (!bTituloJaAgrupado)
                    {
                        // Verificar se o agrupamento esta ativado!
                        bool bTituloAgrupado = bAgrupado;

                        // caso seja identificado como nao para imprimir!
                        if (!obEmissor.Titulos[j].bImprimirTitulo)
                            bTituloAgrupado = true;

                        // caso tenha lotacao!
                        if (obEmissor.Titulos[j].bComLotacao.GetValueOrDefault(false))
                            bTituloAgrupado = false;

                        // caso em que se pretende alterar o valor ou a descricao de pagamento
                        if (obEmissor.Titulos[j].bAlterarValor || obEmissor.Titulos[j].bAlterarDescricao)
                            bTituloAgrupado = false;

                        // Percorrer o numero de saldo caso nao tenha sido agrupado para 
                        // fazer o insert do titulo dependendo do saldo
                        for (int cont = bTituloAgrupado ? obEmissor.Titulos[j].nSaldo : 1; cont <= obEmissor.Titulos[j].nSaldo; ++cont)
                        {
                            // Copiar o titulo
                            ATitulo obTitulo = obEmissor.Titulos[j].Copy();

                            // caso o titulo inclua uma lotacao vai ser carregada e acrescentada aos dados do titulo! 
                            // nao sera necessario carregar em todas as classes em que se nota titulos, pois o resto e copiado
                            // com o .Copy();
                            if (obTitulo.bComLotacao.GetValueOrDefault(false) && obTitulo.listCadeira != null && obTitulo.listCadeira.Count > 0)
                            {
                                // bComLotacao forces the ungrouped form, so cont starts at 1 and
                                // each unit takes seat cont-1: a saldo of 3 uses listCadeira[0] to
                                // [2]. The grouped form runs once, with cont equal to nSaldo, and
                                // inserts a single ticket for all units. When nSaldo is 0, the
                                // grouped form still runs once and the ungrouped form runs not at
                                // all.
                                obTitulo.obCadeira = obEmissor.Titulos[j].listCadeira[cont - 1];
                                // Only the copy's strTipoTitulo is extended, with sector, row and
                                // seat number.
                                obTitulo.strTipoTitulo += " " + obTitulo.obCadeira.strSetor + " > " + obTitulo.obCadeira.strFila + obTitulo.obCadeira.nCadeira;
                            }

                            // fazer o insert do titulo na base de dados com o obTitulo que contem os dados
                            string strIDTitulo = AProcessarTitulos.Inserir(cmd, obTitulo, obEmissor, strIDDocumento, strIDDocumentoLinha, strSerie, bTituloAgrupado, bLocalDatabase, strCodigoPostal);

                            // Tickets not marked for printing are still inserted but left out of
                            // lTitulos. The grouping flag set before the loop turns on for them,
                            // but lotação, or a change of value or description, turns it back off
                            // because those checks come last.
                            if (obEmissor.Titulos[j].bImprimirTitulo)
                                lTitulos.Add(strIDTitulo);
                        }
                    }
                }

                // SetTotais runs after each issuer, so an invoice shared by several consecutive
                // issuers gets it once per issuer, the last time after all its lines exist.
                if (strIDDocumento != null && strIDDocumento.Length > 0)
                    SetTotais(cmd, strIDDocumento);

                // Line numbers continue across issuers sharing an invoice: an issuer with 3
                // tickets uses offsets 0 to 2, and the next issuer on the same invoice starts at
                // 3. A new invoice resets the offset to 0.
                nLinhaInicial += obEmissor.Titulos.Count;

            }
        }

        /// <summary>
        /// Builds the print model for one invoice; with no matching rows it returns the object
        /// unfilled. The query gives one row per invoice line with the document, entity and VAT
        /// fields repeated, so header values come from row 0 and the loop below works line by line.
        /// </summary>
        public static AImprimirDocumento ImprimirFatura(SqlConnection myConn,string strIDDocumento,Operacao op,int nVia,PrinterFormat f)
        {
            AImprimirDocumento obJson=new AImprimirDocumento();

            DataTable dtDocumento=new DataTable();
            SqlDataAdapter myAdp=new SqlDataAdapter("SELECT        (SELECT        TOP (1) TipoPagamento\r\n                          FROM            dbo.Titulos\r\n                          WHERE        (IDDocumento = @IDDocumento)) AS TipoPagamento, dbo.Documentos.Data + dbo.Documentos.Hora AS DataHora, dbo.Documentos.Anulada, dbo.Documentos.TipoDocumentoSaft, dbo.Documentos.Serie, \r\n                         dbo.Documentos.NumeroDocumento, dbo.Documentos.NumImpressoes, dbo.DocumentosLinhas.Descricao, dbo.DocumentosLinhas.Valor, dbo.DocumentosLinhas.Qtd, dbo.Entidades.Nome AS Entidade, dbo.Entidades.Morada, \r\n                         dbo.Entidades.Morada2, dbo.Entidades.CodigoPostal, dbo.Entidades.Localidade, dbo.Entidades.NIF AS NIFEntidade, dbo.Documentos.NIF, dbo.DocumentosLinhas.ValorImposto, dbo.TaxasIva.TaxaIva, \r\n                         dbo.Documentos.EmitidoPor, dbo.Documentos.Nome, dbo.Documentos.Numero, dbo.DocumentosLinhas.Desconto, dbo.Documentos.Desconto AS DescontoFinanceiro, dbo.Documentos.Hash, \r\n                         dbo.Documentos.DocumentoManual, dbo.TaxasIva.Motivo, dbo.Documentos.Morada AS MoradaCliente, dbo.Documentos.CodigoPostal AS CodigoPostalCliente, dbo.Documentos.Localidade AS LocalidadeCliente, \r\n                         dbo.Documentos.Observacoes, dbo.Documentos.Pais, dbo.Documentos.ATCUD, dbo.TaxasIva.Regiao, dbo.TaxasIva.Saft\r\nFROM            dbo.Documentos INNER JOIN\r\n                         dbo.DocumentosLinhas ON dbo.Documentos.IDDocumento = dbo.DocumentosLinhas.IDDocumento INNER JOIN\r\n                         dbo.Entidades ON dbo.Documentos.IDEntidade = dbo.Entidades.IDEntidade LEFT OUTER JOIN\r\n                         dbo.TaxasIva ON dbo.DocumentosLinhas.IDTaxaIva = dbo.TaxasIva.IDTaxaIva\r\nWHERE dbo.Documentos.IDDocumento=@IDDocumento ORDER BY dbo.DocumentosLinhas.IDDocumentoLinha",myConn);
            myAdp.SelectCommand.Parameters.AddWithValue("@IDDocumento",strIDDocumento);
            myAdp.Fill(dtDocumento);

                   
            if(dtDocumento.Rows.Count>0)
            {
                obJson.strIDDocumento=strIDDocumento;
                obJson.dtDataHora=dtDocumento.Rows[0]["DataHora"]==DBNull.Value ? new DateTime(1900,1,1) : Convert.ToDateTime(dtDocumento.Rows[0]["DataHora"]);
                obJson.bAnulada=(dtDocumento.Rows[0]["Anulada"]!=DBNull.Value && Convert.ToBoolean(dtDocumento.Rows[0]["Anulada"]))?true:false;
                string strSaft=dtDocumento.Rows[0]["TipoDocumentoSaft"]==DBNull.Value ? "" : dtDocumento.Rows[0]["TipoDocumentoSaft"].ToString();
                string strNumero=dtDocumento.Rows[0]["NumeroDocumento"]==DBNull.Value ? "" : dtDocumento.Rows[0]["NumeroDocumento"].ToString();
                string strSerie=dtDocumento.Rows[0]["Serie"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Serie"].ToString();
                // Type FT, series A and number 12 give "FT A/12". Without a SAF-T type the number
                // is blank.
                obJson.strNumeroDocumento=strSaft.Length>0 ? strSaft+" "+ strSerie+"/"+strNumero : "";
                int nNumImpressoes=dtDocumento.Rows[0]["NumImpressoes"]==DBNull.Value ? 0 : Convert.ToInt32(dtDocumento.Rows[0]["NumImpressoes"]);
                if(op==Operacao.Impressao)
                {
                    // A requested copy number applies only when nothing has been printed yet: nVia
                    // 1 with no prior prints gives "Duplicado". Counts above 2 match no case and
                    // leave the label unset.
                    if(nVia>0 && nNumImpressoes==0)
                        nNumImpressoes=nVia;

                    switch(nNumImpressoes)
                    {
                        case 0:
                            obJson.strNumImpressoes="Original"; break;
                        case 1:
                            obJson.strNumImpressoes="Duplicado"; break;
                        case 2:
                            obJson.strNumImpressoes="Triplicado"; break;
                    }
                }
                else
                {
                    // Other operations label by count: 0 gives "Original" and 1 gives "2ªVia".
                    obJson.strNumImpressoes=nNumImpressoes==0 ? "Original" : (nNumImpressoes+1)+"ªVia";
                }
                obJson.strEntidade=dtDocumento.Rows[0]["Entidade"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Entidade"].ToString();
                // Morada2 is appended after a space only when Morada is present.
                obJson.strMoradaEntidade=dtDocumento.Rows[0]["Morada"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Morada"].ToString()+" "+(dtDocumento.Rows[0]["Morada2"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Morada2"].ToString());
                obJson.strCodigoPostalEntidade=dtDocumento.Rows[0]["CodigoPostal"]==DBNull.Value ? "" : dtDocumento.Rows[0]["CodigoPostal"].ToString();
                obJson.strLocalidadeEntidade=dtDocumento.Rows[0]["Localidade"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Localidade"].ToString();
                obJson.strNIFEntidade=dtDocumento.Rows[0]["NIFEntidade"]==DBNull.Value ? "" : dtDocumento.Rows[0]["NIFEntidade"].ToString();
                obJson.strNIFCliente=dtDocumento.Rows[0]["NIF"]==DBNull.Value ? "" : dtDocumento.Rows[0]["NIF"].ToString();
                obJson.strMoradaCliente=dtDocumento.Rows[0]["MoradaCliente"]==DBNull.Value ? "" : dtDocumento.Rows[0]["MoradaCliente"].ToString();
                obJson.strCodigoPostalCliente=dtDocumento.Rows[0]["CodigoPostalCliente"]==DBNull.Value ? "" : dtDocumento.Rows[0]["CodigoPostalCliente"].ToString();
                obJson.strLocalidadeCliente=dtDocumento.Rows[0]["LocalidadeCliente"]==DBNull.Value ? "" : dtDocumento.Rows[0]["LocalidadeCliente"].ToString();
                obJson.strEmitidoPor=dtDocumento.Rows[0]["EmitidoPor"]==DBNull.Value ? "" : dtDocumento.Rows[0]["EmitidoPor"].ToString();
                obJson.strNomeCliente=dtDocumento.Rows[0]["Nome"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Nome"].ToString();
                obJson.strNumeroCliente=dtDocumento.Rows[0]["Numero"]==DBNull.Value ? "0" : dtDocumento.Rows[0]["Numero"].ToString();

                string strHash=dtDocumento.Rows[0]["Hash"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Hash"].ToString();
                // Takes the characters at positions 1, 11, 21 and 31 of the stored hash; a hash
                // shorter than 31 characters throws ArgumentOutOfRangeException here, and an empty
                // one (Hash is DBNull) throws as well.
                obJson.strSaft=strHash.Substring(0,1)+strHash.Substring(10,1)+strHash.Substring(20,1)+strHash.Substring(30,1)+"-Processado por Programa Certificado n.º 2726/AT";

                // A percentage applied on top of every line's commercial discount in the loop
                // below.
                decimal dDescFinaceiroPerc=dtDocumento.Rows[0]["DescontoFinanceiro"]==DBNull.Value ? 0 : Convert.ToDecimal(dtDocumento.Rows[0]["DescontoFinanceiro"]);

                switch(strSaft)
                {
                    case "FT": obJson.strTipoDocumento="Fatura"; break;
                    case "FS": obJson.strTipoDocumento="Fatura Simplificada"; break;
                    case "NC": obJson.strTipoDocumento="Nota de Crédito"; break;
                    default: obJson.strTipoDocumento="Venda a Dinheiro"; break;
                }
                    
                List<string> listQtd=new List<string>();
                List<string> listDescricao=new List<string>();
                List<string> listValor=new List<string>();                    
                List<string> listDesconto=new List<string>();
                List<string> listTotal=new List<string>();
                List<string> listMotivos = new List<string>();
                List<string> listIVA = new List<string>();

                 List<TaxaIncidencia> listTIncidencia=new List<TaxaIncidencia>();
                 List<string> listTotalSemIvaComIVA = new List<string>();


                // Accumulators for the net after both discounts, the VAT, and the financial
                // discount including VAT.
                decimal dTotalSemIvaEDFin;
                dTotalSemIvaEDFin =0;

                decimal dTotalIva;
                dTotalIva =0;

                decimal dDescFinanceiro;
                dDescFinanceiro=0;

                foreach(DataRow dr in dtDocumento.Rows)
                {
                    int nQtd=dr["Qtd"]==DBNull.Value ? 0 : Convert.ToInt32(dr["Qtd"]);
                    decimal dValor=dr["Valor"]==DBNull.Value ? 0 : Convert.ToDecimal(dr["Valor"]);
                    decimal dDesconto=dr["Desconto"]==DBNull.Value ? 0 : Convert.ToDecimal(dr["Desconto"]);
                    decimal dTaxaIva=dr["TaxaIva"]==DBNull.Value ? 0 : Convert.ToDecimal(dr["TaxaIva"]);

                    // Worked case: Valor 10, Qtd 3 and Desconto 10 give 30 - 3 = 27. A 5%
                    // financial discount then gives dTotalComDF 25.65, and a 23% rate gives VAT
                    // 5.8995, rounded to 5.90, for a line total of 31.55.
                    decimal dTotal=(dValor*nQtd) - ((dValor*nQtd)*(dDesconto/100));
                    decimal dTotalComDF = dTotal - (dTotal*(dDescFinaceiroPerc/100));

                    // The financial discount shown is grossed up by each line's own rate, as the
                    // per-rate totals below also use dTaxaIva.
                    dDescFinanceiro +=(dTotal*(dDescFinaceiroPerc/100))*(1+dTaxaIva/100);
                    string strMotivo=dr["Motivo"]==DBNull.Value ? "" : dr["Motivo"].ToString();

                    // Each line is rounded to cents before summing, so the totals equal the sum of
                    // the printed line figures. Math.Round rounds to even at exact midpoints.
                    dTotalSemIvaEDFin += Math.Round(dTotalComDF,2);
                    dTotalIva += Math.Round(dTotalComDF*(dTaxaIva/100),2);

                    listQtd.Add(nQtd.ToString());
                    if (f == PrinterFormat.Red)
                    {
                        string strDescricao = dr["Descricao"].ToString();

                        // The Red format cuts descriptions into 36-character pieces, one printed
                        // row each: 80 characters become rows of 36, 36 and 8.
                        while (strDescricao != "")
                        {
                            if (strDescricao.Length > 36)
                            {
                                listDescricao.Add(strDescricao.Substring(0, 36));
                                strDescricao = strDescricao.Substring(36);
                            }
                            else
                            {
                                listDescricao.Add(strDescricao);
                                break;
                            }
                        }
                    }
                    else
                    {
                        listDescricao.Add(dr["Descricao"].ToString());
                    }
                    listValor.Add(dValor.ToString("0.00"));
                    listDesconto.Add(dDesconto.ToString("0.00"));
                    listTotal.Add(dTotal.ToString("0.00"));
                    // Exemption reasons are listed once per rate and text, not once per line, and
                    // are not padded with the other columns.
                    if (strMotivo != "")
                    {
                        if (!listMotivos.Contains("Motivo de isenção do iva " + dTaxaIva.ToString("0.00") + "% : " + strMotivo))
                            listMotivos.Add("Motivo de isenção do iva " + dTaxaIva.ToString("0.00") + "% : " + strMotivo);
                    }
                    listIVA.Add(dTaxaIva.ToString("0"));

                    listTotalSemIvaComIVA.Add((Math.Round(dTotalComDF, 2) + Math.Round(dTotalComDF * (dTaxaIva / 100), 2)).ToString("0.00"));

                    // Lines are grouped by rate. Decimal Equals compares values, so 23 and 23.00
                    // share one entry, and the tax type comes from the first line with that rate.
                    // Enum.Parse throws when the Saft text is not a TipoTaxa name.
                    TaxaIncidencia obTaxaIncidencia=listTIncidencia.Find(a=>(a.dTaxa.Equals(dTaxaIva)));
                    if(obTaxaIncidencia!=null)
                    {                            
                        obTaxaIncidencia.dIva+=Math.Round(dTotalComDF*(dTaxaIva/100),2);
                        obTaxaIncidencia.dIncidencia+=Math.Round(dTotalComDF,2);
                    }
                    else
                    {
                        listTIncidencia.Add(new TaxaIncidencia {
                            dTaxa=dTaxaIva,
                            dIva=Math.Round(dTotalComDF*(dTaxaIva/100),2),
                            dIncidencia=Math.Round(dTotalComDF,2),
                            eTipoTaxa=dr["Saft"]==DBNull.Value ? ASAFT_QRCODE.TipoTaxa.ISE : (ASAFT_QRCODE.TipoTaxa)Enum.Parse(typeof(ASAFT_QRCODE.TipoTaxa),dr["Saft"].ToString())});
                    }

                    // Pads every other column with blanks until it matches the description rows,
                    // so index i refers to the same printed row in all the joined strings. An
                    // 80-character Red description adds two blanks to each column.
                    while(listQtd.Count<listDescricao.Count)
                    {
                        listQtd.Add(" ");              
                        listValor.Add(" ");
                        listDesconto.Add(" ");
                        listTotal.Add(" ");
                        listTotalSemIvaComIVA.Add(" ");
                        listIVA.Add(" ");
                    }
                }

                // Each column string holds one '#'-separated entry per printed row, in the same
                // order across columns.
                obJson.strQtd=string.Join("#",listQtd);
                obJson.strDescricao=string.Join("#",listDescricao);
                obJson.strValor=string.Join("#",listValor);
                obJson.strDescontoComercial=string.Join("#",listDesconto);
                obJson.strTotal=string.Join("#",listTotal);
                obJson.strTotalLinha = string.Join("#", listTotalSemIvaComIVA);
                obJson.strMotivo=string.Join("#",listMotivos);
                obJson.strTaxaIva = string.Join("#", listIVA);
                // The grand total is the sum of the rounded net and the rounded VAT.
                obJson.strDescontoFinanceiro=dDescFinanceiro.ToString("0.00");
                obJson.strValorSemIva=dTotalSemIvaEDFin.ToString("0.00");
                obJson.strValorIva=dTotalIva.ToString("0.00");
                obJson.strValorTotal=(dTotalSemIvaEDFin+dTotalIva).ToString("0.00");
                obJson.strTipoPagamento=dtDocumento.Rows[0]["TipoPagamento"]==DBNull.Value ? "": dtDocumento.Rows[0]["TipoPagamento"].ToString();
                obJson.strDocumentoManual=dtDocumento.Rows[0]["DocumentoManual"]==DBNull.Value || dtDocumento.Rows[0]["DocumentoManual"].ToString()=="" ? "": "Cópia do documento original - "+ dtDocumento.Rows[0]["DocumentoManual"].ToString();
                obJson.strObservacoes=dtDocumento.Rows[0]["Observacoes"]==DBNull.Value ? "": dtDocumento.Rows[0]["Observacoes"].ToString();

                if(listTIncidencia.Count>0)
                {
                    obJson.strTaxa=string.Join("#",listTIncidencia.Select(x=>x.dTaxa).ToList());
                    obJson.strTaxaTotalIva=string.Join("#",listTIncidencia.Select(x=>x.dIva).ToList());
                    obJson.strTaxaTotalIncidencia=string.Join("#",listTIncidencia.Select(x=>x.dIncidencia).ToList());
                }

                // The ATCUD for the QR code is the stored code plus '-' and the document number,
                // or "0" when none is stored.
                string strATCUD=dtDocumento.Rows[0]["ATCUD"]==DBNull.Value ? "" : dtDocumento.Rows[0]["ATCUD"].ToString();
                if(strATCUD=="")
                    strATCUD="0";
                else
                    strATCUD=strATCUD+"-"+strNumero;

                string strPais=dtDocumento.Rows[0]["Pais"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Pais"].ToString();
                string strRegiao=dtDocumento.Rows[0]["Regiao"]==DBNull.Value ? "" : dtDocumento.Rows[0]["Regiao"].ToString();
                obJson.byteBarCode = ASAFT_QRCODE.GetBarCodeFaturacao(obJson, strATCUD, strPais, strRegiao, listTIncidencia);

                // Transport fields are filled only when the document carries a customer address.
                if (obJson.strMoradaCliente != "")
                {
                    obJson.strMatricula = "";
                    obJson.strLocalCarga = ASmartProcessorObjects.GetString("Morada_do_remetente");
                    obJson.strDataHoraCarga = Convert.ToDateTime(dtDocumento.Rows[0]["DataHora"]).ToString("yyyy-MM-dd HH:mm");
                    obJson.strLocalDescarga = ASmartProcessorObjects.GetString("Morada_do_destinatário");
                    obJson.strDataHoraDescarga = "";
                }
            }

            return obJson;
        }


        /// <summary>
        /// Cuts the reason to its first 100 characters before inserting it, so strMotivo must not
        /// be null. It runs its own command on myConn, which must already be open.
        /// </summary>
        public static void AddLog(SqlConnection myConn,string strIDDocumento,string strUtilizador,Operacao eOperacao,string strMotivo)
        {
            if(strMotivo.Length>100)
                strMotivo=strMotivo.Substring(0,100);

            SqlCommand cmd=new SqlCommand("INSERT INTO DocumentosLog(IDDocumento,Utilizador,Operacao,Motivo,DataHora) VALUES(@IDDocumento,@Utilizador,@Operacao,@Motivo,GETDATE())",myConn);
            cmd.Parameters.AddWithValue("@IDDocumento",strIDDocumento);
            cmd.Parameters.AddWithValue("@Utilizador",strUtilizador);
            // The enum is stored as its integer value.
            cmd.Parameters.AddWithValue("@Operacao",(int)eOperacao);
            cmd.Parameters.AddWithValue("@Motivo",strMotivo);
            cmd.ExecuteNonQuery();
        }
    }
}
