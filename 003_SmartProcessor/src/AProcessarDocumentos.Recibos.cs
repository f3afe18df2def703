/*
 * Creates invoice-style documents and receipts in SQL Server tables and renders documents through
 * a Crystal Reports template, either to a printer or as PDF streams. New rows are numbered as the
 * highest existing number plus one within the same series and document type. Their IDs are built
 * in SQL as type, space, series, slash and number: type NC, series 2 and a current maximum of 41
 * give "NC 2/42". AddFatura and AddNotaCredito write the header with zero totals through
 * AddDocumento, and SetTotais later sums the lines into that header and then hashes it, so it has
 * to run after the lines exist. Each new hash is chained to the stored hash of the row numbered
 * one below in the same series and type. Every database method except AnularDocumentoRecibo reuses
 * the caller's SqlCommand, clearing its parameters before each statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Data.SqlClient;
using System.Data;
using System.Management;
using SmartResources;
using CrystalDecisions.CrystalReports.Engine;
using System.IO;
using CrystalDecisions.Shared;

namespace SmartProcessor
{
    public partial class AProcessarDocumentos
    {
        #region Metodo Statics

        /// <summary>
        /// Loads the template once, then for each document sets the report parameters and either
        /// prints it to strPrinter or exports it as a PDF into dicAnexos. A failure on one document
        /// is logged and the loop moves on to the next, so one bad document does not stop the
        /// batch. Only documents sent to the printer are reported to the web service, in a single
        /// call after the loop.
        /// </summary>
        public static void Imprimir(List<AImprimirDocumento> listDocumentos, byte[] bTemplate, PrinterFormat ePrinterFormat, string strPrinter, string strNomeUtilizador, string strURLSmartTicket, bool bPorEmail, ref Dictionary<string, Stream> dicAnexos)
        {
            ReportDocument report = new ReportDocument();

            if (bTemplate != null && bTemplate.Length > 0)
            {
                // The first Format keeps a literal {0} and appends a random number from 0 to
                // 999999, giving for example "{0}FaturaTemplate4711.rpt". The second Format then
                // puts the temp folder into that placeholder. The random suffix makes it unlikely
                // that concurrent calls write the same file.
                string strFatura = string.Format("{{0}}FaturaTemplate{0}.rpt", ASmartProcessorObjects.RandomProvider.GetThreadRandom().Next(0, 1000000));
                strFatura = string.Format(strFatura, Path.GetTempPath());

                File.WriteAllBytes(strFatura, bTemplate);

                // The temporary .rpt is removed as soon as Load returns; from here on only the
                // loaded report object is used.
                report.Load(strFatura, OpenReportMethod.OpenReportByTempCopy);

                if (File.Exists(strFatura))
                    File.Delete(strFatura);
            }

            // Collects the IDs of documents actually sent to the printer. Emailed documents are
            // never added, so the web-service call at the end reports only printed ones.
            List<string> lDocumentos = new List<string>();

            foreach (var docFatura in listDocumentos)
            {
                // GetTempFileName creates an empty file; appending ".png" gives a second path, and
                // both paths are cleaned up below.
                string strTempBase = Path.GetTempFileName();
                string strCodePathTemp = strTempBase + ".png";

                try
                {
                    report.SetParameterValue("Anulada", docFatura.bAnulada);
                    report.SetParameterValue("DataHora", docFatura.dtDataHora);
                    report.SetParameterValue("CodigoPostalEntidade", docFatura.strCodigoPostalEntidade);
                    report.SetParameterValue("Desconto", docFatura.strDescontoComercial);
                    // Descricao is HTML-decoded first, so stored entities such as &amp; print as
                    // plain characters.
                    report.SetParameterValue("Descricao", System.Web.HttpUtility.HtmlDecode(docFatura.strDescricao));
                    report.SetParameterValue("EmitidoPor", docFatura.strEmitidoPor);
                    report.SetParameterValue("Entidade", docFatura.strEntidade);
                    report.SetParameterValue("LocalidadeEntidade", docFatura.strLocalidadeEntidade);
                    report.SetParameterValue("MoradaEntidade", docFatura.strMoradaEntidade);
                    report.SetParameterValue("NIFCliente", docFatura.strNIFCliente);
                    report.SetParameterValue("NIFEntidade", docFatura.strNIFEntidade);
                    report.SetParameterValue("NomeCliente", docFatura.strNomeCliente);
                    report.SetParameterValue("NumeroCliente", docFatura.strNumeroCliente);
                    report.SetParameterValue("NumeroDoc", docFatura.strNumeroDocumento);
                    report.SetParameterValue("NumImpressoes", docFatura.strNumImpressoes);
                    report.SetParameterValue("Qtd", docFatura.strQtd);
                    report.SetParameterValue("Saft", docFatura.strSaft);
                    report.SetParameterValue("TipoDocumento", docFatura.strTipoDocumento);
                    report.SetParameterValue("Total", docFatura.strTotal);
                    report.SetParameterValue("Valor", docFatura.strValor);
                    report.SetParameterValue("ValorIva", docFatura.strValorIva);
                    report.SetParameterValue("ValorSemIva", docFatura.strValorSemIva);
                    report.SetParameterValue("ValorTotal", docFatura.strValorTotal);
                    // The client address is joined into one field as street, postcode, " - ",
                    // town; for example "Rua X", "1000" and "Y" give "Rua X 1000 - Y". Null parts
                    // concatenate as empty strings, so the separators remain.
                    report.SetParameterValue("MoradaCliente", docFatura.strMoradaCliente + " " + docFatura.strCodigoPostalCliente + " - " + docFatura.strLocalidadeCliente);
                    report.SetParameterValue("Motivo", docFatura.strMotivo);
                    report.SetParameterValue("TipoPagamento", docFatura.strTipoPagamento);
                    report.SetParameterValue("DocumentoManual", docFatura.strDocumentoManual);
                    report.SetParameterValue("TaxaIva", docFatura.strTaxaIva);
                    report.SetParameterValue("DescontoFinanceiro", docFatura.strDescontoFinanceiro);
                    report.SetParameterValue("TotalLinha", docFatura.strTotalLinha);
                    report.SetParameterValue("Taxa", docFatura.strTaxa);
                    report.SetParameterValue("TaxaTotalIva", docFatura.strTaxaTotalIva);
                    report.SetParameterValue("TaxaTotalIncidencia", docFatura.strTaxaTotalIncidencia);
                    report.SetParameterValue("Matricula", docFatura.strMatricula);
                    report.SetParameterValue("LocalCarga", docFatura.strLocalCarga);
                    report.SetParameterValue("LocalDescarga", docFatura.strLocalDescarga);
                    report.SetParameterValue("DataHoraCarga", docFatura.strDataHoraCarga);
                    report.SetParameterValue("DataHoraDescarga", docFatura.strDataHoraDescarga);
                    report.SetParameterValue("CodigoAT", docFatura.strCodigoAT);

                    // Observacoes and CodePath are set only when the template defines them, so
                    // templates without those parameters still work. Every parameter above is set
                    // unconditionally.
                    if (report.ParameterFields.Find("Observacoes", "") != null)
                        report.SetParameterValue("Observacoes", docFatura.strObservacoes);

                    // The barcode bytes are written to the temporary .png path, and the report
                    // receives that file path rather than the bytes. Without barcode bytes,
                    // CodePath is left untouched.
                    if (docFatura.byteBarCode != null)
                    {
                        File.WriteAllBytes(strCodePathTemp, docFatura.byteBarCode);
                        if (report.ParameterFields.Find("CodePath", "") != null)
                            report.SetParameterValue("CodePath", strCodePathTemp);
                    }

                    if (!bPorEmail)
                    {
                        // PrintToPrinter(1, false, 0, 0) prints one uncollated copy, with 0, 0 as
                        // the page range for all pages.
                        report.PrintOptions.NoPrinter = false;
                        report.PrintOptions.PrinterName = strPrinter;
                        report.PrintToPrinter(1, false, 0, 0);
                        // The ID is recorded only after PrintToPrinter returns without throwing.
                        lDocumentos.Add(docFatura.strIDDocumento);
                    }
                    else
                    {
                        // The PDF stream stays in dicAnexos for the caller, keyed by document
                        // number. A repeated number makes Add throw; the catch below logs it and
                        // the document gets no attachment.
                        var documento = report.ExportToStream(ExportFormatType.PortableDocFormat);

                        if (documento != null)
                            dicAnexos.Add(docFatura.strNumeroDocumento, documento);
                    }
                }
                catch (Exception err)
                {
                    ASmartProcessorObjects.WriteErrorInLog(err.ToString());
                }

                // Both temporary files are deleted outside the try, so they are removed whether or
                // not the document failed.
                if (File.Exists(strCodePathTemp))
                    File.Delete(strCodePathTemp);

                if (File.Exists(strTempBase))
                    File.Delete(strTempBase);
            }

            // The report is closed and disposed only after every document has been processed,
            // because one loaded report serves the whole list.
            if (report != null)
            {
                report.Close();
                report.Dispose();
                report = null;
            }

            // The service is called once for the whole batch and only if something was printed. A
            // failure here is logged and does not affect the prints already made.
            if (lDocumentos.Count > 0)
            {
                try
                {
                    using (WSPrinter.WSPrint wsPrint = new WSPrinter.WSPrint())
                    {
                        wsPrint.Url = strURLSmartTicket + "/pos/WSPrint.asmx";
                        wsPrint.DocumentosImpresso(lDocumentos.ToArray(), strNomeUtilizador);
                    }
                }
                catch (Exception err)
                {
                    ASmartProcessorObjects.WriteErrorInLog(err.ToString());
                }
            }
        }

        /// <summary>
        /// Predicts the ID that the next RG receipt of strSerie would get, using the numbering
        /// AddDocumentoRecibo applies for RG, and inserts nothing. For example, series 1 with a
        /// highest RG number of 7 gives "RG 1/8". A series with no receipts gives "RG 1/1", because
        /// ISNULL turns the missing maximum into 0. The number is not reserved; a later insert
        /// computes it again.
        /// </summary>
        public static string GetIDDocumentoRecibo(SqlCommand cmd, string strSerie)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = @"DECLARE @NumeroDocumento INT;
                                DECLARE @IDDocumento NVARCHAR(50);
                                SELECT @NumeroDocumento = ISNULL(Max(NumeroDocumento),0) + 1 FROM DocumentosRecibos WHERE Serie=@Serie AND TipoDocumentoSaft=@TipoDocumentoSaft; 
                                SET @IDDocumento = @TipoDocumentoSaft+' '+CAST(@Serie AS NVARCHAR)+'/'+  CAST(@NumeroDocumento AS NVARCHAR);                               
                                SELECT @IDDocumento";

            cmd.Parameters.AddWithValue("@Serie", strSerie);
            cmd.Parameters.AddWithValue("@TipoDocumentoSaft", "RG");

            return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// Inserts a receipt header numbered as the next in its series and document type. It then
        /// reads the row numbered one below in the same series and type and stores a hash built
        /// from that row's hash. Returns the new ID, or an empty string when the scalar is null.
        /// </summary>
        public static string AddDocumentoRecibo(SqlCommand cmd, string strNif, string strNome, string strMorada, DateTime dtDataHora, decimal dValorTotal, bool bAnulado, int nNumImpressoes, string strEmitidoPor, int nIDEntidade, string strIDCliente, string strObservacoes, TipoDocumentoSaft tipoDocumento, string strSerie, string strATCUD, int nIDTipoPagamento, string strReferencia, DateTime dtDataVencimento)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = @"DECLARE @NumeroDocumento INT;
                                DECLARE @IDDocumentoRecibo NVARCHAR(50);
                                SELECT @NumeroDocumento = ISNULL(Max(NumeroDocumento),0) + 1 FROM DocumentosRecibos WHERE Serie=@Serie AND TipoDocumentoSaft=@TipoDocumentoSaft; 
                                SET @IDDocumentoRecibo = @TipoDocumentoSaft+' '+CAST(@Serie AS NVARCHAR)+'/'+  CAST(@NumeroDocumento AS NVARCHAR);
                                INSERT INTO DocumentosRecibos(IDDocumentoRecibo,NIF,Nome,Morada,Data,Hora,ValorTotal,Anulado,NumImpressoes,EmitidoPor,IDEntidade,IDCliente,
                Observacoes,Serie,TipoDocumentoSaft,NumeroDocumento,IDTipoPagamento,Referencia,DataVencimento,ATCUD)
                                VALUES (@IDDocumentoRecibo,@NIF,@Nome,@Morada,@Data,@Hora,@ValorTotal,@Anulado,@NumImpressoes,@EmitidoPor,@IDEntidade,@IDCliente,
                @Observacoes,@Serie,@TipoDocumentoSaft,@NumeroDocumento,@IDTipoPagamento,@Referencia,@DataVencimento,@ATCUD);
                                SELECT @IDDocumentoRecibo";

            cmd.Parameters.AddWithValue("@NIF", strNif == null ? (object)DBNull.Value : strNif);
            cmd.Parameters.AddWithValue("@Nome", strNome == null ? (object)DBNull.Value : strNome);
            cmd.Parameters.AddWithValue("@Morada", strMorada == null ? (object)DBNull.Value : strMorada);
            // Date and time go into separate columns: Data keeps only the date, and Hora stores
            // the time of day on 1900-01-01, so 14:30:05 on any day is stored as 1900-01-01
            // 14:30:05.
            cmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            cmd.Parameters.AddWithValue("@ValorTotal", dValorTotal);
            cmd.Parameters.AddWithValue("@Anulado", bAnulado);
            cmd.Parameters.AddWithValue("@NumImpressoes", nNumImpressoes);
            cmd.Parameters.AddWithValue("@EmitidoPor", strEmitidoPor);
            cmd.Parameters.AddWithValue("@IDEntidade", nIDEntidade);
            // IDCliente becomes NULL for both null and empty strings. For NIF, Nome and Morada,
            // only null becomes NULL and an empty string is stored as is.
            cmd.Parameters.AddWithValue("@IDCliente", string.IsNullOrEmpty(strIDCliente) ? (object)DBNull.Value : strIDCliente);
            cmd.Parameters.AddWithValue("@Observacoes", strObservacoes);
            // The enum member's name, for example NC, is stored in the column and also becomes the
            // ID prefix built in the SQL.
            cmd.Parameters.AddWithValue("@TipoDocumentoSaft", Enum.GetName(typeof(TipoDocumentoSaft), tipoDocumento));
            cmd.Parameters.AddWithValue("@Serie", strSerie);
            cmd.Parameters.AddWithValue("@IDTipoPagamento", nIDTipoPagamento);
            cmd.Parameters.AddWithValue("@Referencia", strReferencia);
            cmd.Parameters.AddWithValue("@DataVencimento", dtDataVencimento);
            cmd.Parameters.AddWithValue("@ATCUD", strATCUD);

            object IDDocumentoRecibo = cmd.ExecuteScalar();

            cmd.Parameters.Clear();
            // Looks up the new receipt's series, type and number by its ID, then selects the row
            // in the same series and type whose number is one lower.
            cmd.CommandText = @"(SELECT TOP 1 Hash, NumeroDocumento FROM DocumentosRecibos
                        WHERE Serie=(SELECT TOP 1 Serie FROM DocumentosRecibos WHERE IDDocumentoRecibo=@IDDocumentoRecibo)
                        AND   TipoDocumentoSaft =(SELECT TOP 1 TipoDocumentoSaft FROM DocumentosRecibos WHERE IDDocumentoRecibo=@IDDocumentoRecibo)
                        AND   NumeroDocumento = (SELECT TOP 1 NumeroDocumento FROM DocumentosRecibos WHERE IDDocumentoRecibo=@IDDocumentoRecibo) - 1)";
            cmd.Parameters.AddWithValue("@IDDocumentoRecibo", IDDocumentoRecibo);

            string strHash = "";

            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    // The hash is computed with the sequence number recomputed as the previous
                    // row's number plus one, and a fixed verification date of 1900-01-01; when no
                    // previous row exists the receipt is the first of its series, numbered 1, and
                    // is hashed with an empty previous hash.
                    strHash = ASAFT.GenerateHash(dtDataHora, new DateTime(1900, 1, 1), Enum.GetName(typeof(TipoDocumentoSaft), tipoDocumento), strSerie, Convert.ToInt32(dr["NumeroDocumento"]) + 1, dValorTotal, dr["Hash"].ToString());
                }
                else
                {
                    strHash = ASAFT.GenerateHash(dtDataHora, new DateTime(1900, 1, 1), Enum.GetName(typeof(TipoDocumentoSaft), tipoDocumento), strSerie, 1, dValorTotal, "");
                }
            }

            // An empty result from GenerateHash leaves the Hash column of the new row unset.
            if (strHash != "")
            {
                cmd.Parameters.Clear();
                cmd.CommandText = @"UPDATE DocumentosRecibos SET Hash=@Hash WHERE IDDocumentoRecibo=@IDDocumentoRecibo";
                cmd.Parameters.AddWithValue("@Hash", strHash);
                cmd.Parameters.AddWithValue("@IDDocumentoRecibo", IDDocumentoRecibo);
                cmd.ExecuteNonQuery();
            }

            return IDDocumentoRecibo != null ? IDDocumentoRecibo.ToString() : "";
        }

        public static void AddDocumentoReciboLinha(SqlCommand cmd, string strIDDocumentoRecibo, int nLinha, string strIDDocumento, string strDescricao, decimal dValor, decimal dValorPago)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "INSERT INTO DocumentosRecibosLinhas(IDDocumentoReciboLinha,IDDocumentoRecibo,IDDocumento,Valor,ValorPago,Descricao) VALUES(@IDDocumentoReciboLinha,@IDDocumentoRecibo,@IDDocumento,@Valor,@ValorPago,@Descricao)";
            cmd.Parameters.AddWithValue("@IDDocumentoRecibo", strIDDocumentoRecibo);
            cmd.Parameters.AddWithValue("@IDDocumento", strIDDocumento);
            cmd.Parameters.AddWithValue("@Valor", dValor);
            cmd.Parameters.AddWithValue("@ValorPago", dValorPago);
            cmd.Parameters.AddWithValue("@Descricao", strDescricao);
            cmd.Parameters.AddWithValue("@IDDocumentoReciboLinha", strIDDocumentoRecibo + "-" + nLinha);
            cmd.ExecuteNonQuery();

            cmd.Parameters.Clear();
            // ISNULL treats a document with no paid amount yet as 0, so a first payment of 5.00
            // stores 5.00 instead of NULL.
            cmd.CommandText = "UPDATE Documentos SET ValorPago=ISNULL(ValorPago,0)+@ValorPago,Sync=0 WHERE IDDocumento=@IDDocumento";
            cmd.Parameters.AddWithValue("@IDDocumento", strIDDocumento);
            cmd.Parameters.AddWithValue("@ValorPago", dValorPago);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Marks the receipt void, stamping it with the server's current time and the user's name.
        /// It then subtracts each line's ValorPago from the referenced document, reversing what
        /// AddDocumentoReciboLinha added. Nothing here checks whether the receipt is already void,
        /// so every call subtracts the line amounts again. Returns true whenever none of the
        /// statements throws.
        /// </summary>
        public static bool AnularDocumentoRecibo(SqlConnection myConn, string strIDDocumentoRecibo, Dictionary<string, object> dicLogin)
        {
            SqlCommand cmd = new SqlCommand("UPDATE DocumentosRecibos SET Anulado=1,DataHoraAnulacao=GETDATE(),UtilizadorAnulacao=@UtilizadorAnulacao WHERE IDDocumentoRecibo=@IDDocumentoRecibo", myConn);
            cmd.Parameters.AddWithValue("@IDDocumentoRecibo", strIDDocumentoRecibo);
            // dicLogin must contain a "Nome" entry; otherwise the indexer throws before any update
            // runs.
            cmd.Parameters.AddWithValue("@UtilizadorAnulacao", dicLogin["Nome"]);
            cmd.ExecuteNonQuery();

            DataTable dt = new DataTable();

            SqlDataAdapter da = new SqlDataAdapter("SELECT * FROM DocumentosRecibosLinhas WHERE IDDocumentoRecibo=@IDDocumentoRecibo", myConn);
            da.SelectCommand.Parameters.AddWithValue("@IDDocumentoRecibo", strIDDocumentoRecibo);
            da.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {
                // There is no ISNULL here, unlike in AddDocumentoReciboLinha, so a NULL ValorPago
                // stays NULL after the subtraction.
                SqlCommand cmd1 = new SqlCommand("UPDATE Documentos SET ValorPago=ValorPago-@Valor,Sync=0 WHERE IDDocumento=@IDDocumento", myConn);
                cmd1.Parameters.AddWithValue("@IDDocumento", dr["IDDocumento"]);
                cmd1.Parameters.AddWithValue("@Valor", dr["ValorPago"]);
                cmd1.ExecuteNonQuery();
            }
            return true;
        }

        /// <summary>
        /// Creates a credit note header of type NC through AddDocumento, with zero amounts, zero
        /// prints, not void and no manual document. SetTotais later overwrites the zero totals from
        /// the lines.
        /// </summary>
        public static string AddNotaCredito(SqlCommand cmd, DateTime dtDataHora, string strEmitidoPor, int nIDEntidade,
            string strIDCliente, string strNIF, string strNome, int? nNumero,
            AMorada obMorada, decimal dDescontoFinanceiro, string strSerie, string strATCUD, int nIDTarifa, string strObservacoes)
        {
            return AddDocumento(cmd, strNIF, strNome, obMorada,
            dtDataHora, decimal.Zero, decimal.Zero, decimal.Zero, false, 0, strEmitidoPor, nIDEntidade,
            strIDCliente, dDescontoFinanceiro, nNumero, strObservacoes, TipoDocumentoSaft.NC, strSerie, strATCUD, nIDTarifa, null);
        }

        /// <summary>
        /// Creates the header from the emitter's data, taking the tarifa from the first element of
        /// emissor.Titulos, so that list must not be empty. It then stores one
        /// DocumentosTiposPagamento row per payment type with a value above zero; zero and negative
        /// amounts are skipped.
        /// </summary>
        public static string AddFatura(SqlCommand cmd, AEmissor emissor, DateTime dtDataHora, decimal dDescontoFinanceiro, string strSerie, string strATCUD, TipoDocumentoSaft strTipoDocumento, List<TipoPagamento> lTiposPagamento, DocumentoManual obDocumentoManual)
        {
            string strIDDocumento = AddDocumento(cmd, emissor.strNIF, emissor.strNome, emissor.obMorada, dtDataHora, decimal.Zero, decimal.Zero, decimal.Zero, false, 0, emissor.obPontoVenda.strUtilizador, emissor.obPontoVenda.nIDEntidade,
            emissor.strIDCliente, dDescontoFinanceiro, emissor.nNumero, emissor.strObservacoes, strTipoDocumento, strSerie, strATCUD, emissor.Titulos[0].nIDTarifa, obDocumentoManual);

            foreach (TipoPagamento tipoPagamento in lTiposPagamento)
            {
                if (tipoPagamento.dValor > 0)
                {
                    cmd.CommandText = "INSERT INTO DocumentosTiposPagamento(IDDocumento,IDTipoPagamento,Valor,TipoPagamento) VALUES(@IDDocumento,@IDTipoPagamento,@Valor,@TipoPagamento)";
                    cmd.Parameters.Clear();

                    cmd.Parameters.AddWithValue("@IDDocumento", strIDDocumento);
                    cmd.Parameters.AddWithValue("@IDTipoPagamento", tipoPagamento.IDTipoPagamento);
                    cmd.Parameters.AddWithValue("@Valor", tipoPagamento.dValor);
                    cmd.Parameters.AddWithValue("@TipoPagamento", tipoPagamento.strDescricao);
                    cmd.ExecuteNonQuery();
                }
            }

            return strIDDocumento;
        }

        /// <summary>
        /// Recomputes Valor, ValorImposto and ValorTotal of one document from its lines, then
        /// hashes it, chaining to the hash of the previous number in the same series and type. Each
        /// line's net value is Valor*Qtd less the line discount percent, then less the header
        /// discount percent, rounded to 2 places. For example, 10.00 x 3 with a 10% line discount
        /// is 27.00, and with a 5% header discount it becomes 27.00 x 0.95 = 25.65. The line's
        /// ValorImposto is added to that for ValorTotal.
        /// </summary>
        public static void SetTotais(SqlCommand cmd, string strIDDocumento)
        {
            cmd.Parameters.Clear();

            // OUTPUT copies the updated row into @TabelaAux so the hash inputs are read back in
            // the same batch. A document without lines matches nothing in the join and leaves the
            // table empty; COUNT(*) is then 0, so RAISERROR fires. The second UPDATE writes the
            // previous document's Hash into @TabelaAux only, not into Documentos.
            cmd.CommandText = @"
                DECLARE @TabelaAux Table (Serie NVARCHAR(3), Data DateTime, DocumentoManualData DateTime, Hora DateTime, TipoDocumentoSaft varchar(2), NumeroDocumento int, ValorTotal decimal(18,2), Hash VARCHAR(172))

                UPDATE Documentos SET Documentos.Valor = [totais].[Valor], Documentos.ValorImposto = [totais].[ValorImposto], Documentos.ValorTotal =  [totais].[ValorTotal]
                OUTPUT INSERTED.Serie, INSERTED.Data,INSERTED.DocumentoManualData, INSERTED.Hora,INSERTED.TipoDocumentoSaft,INSERTED.NumeroDocumento,INSERTED.ValorTotal INTO @TabelaAux(Serie,Data,DocumentoManualData,Hora,TipoDocumentoSaft,NumeroDocumento,ValorTotal)
                FROM Documentos
                INNER JOIN (
SELECT        dbo.DocumentosLinhas.IDDocumento, 
SUM(ROUND((dbo.DocumentosLinhas.Valor * dbo.DocumentosLinhas.Qtd - dbo.DocumentosLinhas.Valor * dbo.DocumentosLinhas.Qtd * dbo.DocumentosLinhas.Desconto / 100) * (1 - dbo.Documentos.Desconto * 0.01), 2)) AS Valor, 
SUM(dbo.DocumentosLinhas.ValorImposto) AS ValorImposto, 
SUM(ROUND((dbo.DocumentosLinhas.Valor * dbo.DocumentosLinhas.Qtd - dbo.DocumentosLinhas.Valor * dbo.DocumentosLinhas.Qtd * dbo.DocumentosLinhas.Desconto / 100) * (1 - dbo.Documentos.Desconto * 0.01), 2) + dbo.DocumentosLinhas.ValorImposto) AS ValorTotal
FROM  dbo.DocumentosLinhas INNER JOIN  dbo.Documentos ON dbo.DocumentosLinhas.IDDocumento = dbo.Documentos.IDDocumento WHERE dbo.DocumentosLinhas.IDDocumento=@IDDocumento
GROUP BY dbo.DocumentosLinhas.IDDocumento
                ) AS totais
                ON Documentos.IDDocumento = [totais].[IDDocumento] WHERE Documentos.IDDocumento = @IDDocumento
                                
                IF EXISTS(SELECT 1 FROM @TabelaAux HAVING COUNT(*) != 1 )
                BEGIN
                    RAISERROR ('Error SetTotais',16,1);
                END     
            
                UPDATE d
                SET d.Hash = (SELECT TOP 1 Hash FROM Documentos WHERE Serie = (SELECT TOP 1 Serie FROM Documentos WHERE IDDocumento=@IDDocumento)
                                        AND TipoDocumentoSaft = (SELECT TOP 1 TipoDocumentoSaft FROM Documentos WHERE IDDocumento=@IDDocumento)
                                        AND NumeroDocumento = (SELECT TOP 1 NumeroDocumento FROM Documentos WHERE IDDocumento=@IDDocumento) - 1)   
                FROM @TabelaAux d
                
                SELECT Serie,Data,DocumentoManualData,Hora,TipoDocumentoSaft,NumeroDocumento,ValorTotal, Hash FROM @TabelaAux
            ";

            cmd.Parameters.AddWithValue("@IDDocumento", strIDDocumento);

            string strHash = "";


            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    // The verification date is the manual document's date when one was stored,
                    // otherwise the document's own Data. Both NULL and the 1900-01-01 marker count
                    // as no manual date.
                    DateTime dtDataVerificacao = dr["DocumentoManualData"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dr["DocumentoManualData"]);
                    if (dtDataVerificacao == new DateTime(1900, 1, 1))
                        dtDataVerificacao = Convert.ToDateTime(dr["Data"]);
                    // The issue timestamp is rebuilt from the date part of Data and the time part
                    // of Hora, reversing the split made at insert. For the first document of a
                    // series, Hash is NULL, and Convert.ToString turns it into an empty string.
                    strHash = ASAFT.GenerateHash(
                        new DateTime(Convert.ToDateTime(dr["Data"]).Year, Convert.ToDateTime(dr["Data"]).Month, Convert.ToDateTime(dr["Data"]).Day, Convert.ToDateTime(dr["Hora"]).Hour, Convert.ToDateTime(dr["Hora"]).Minute, Convert.ToDateTime(dr["Hora"]).Second),
                        dtDataVerificacao,
                        Convert.ToString(dr["TipoDocumentoSaft"]),
                        Convert.ToString(dr["Serie"]),
                        Convert.ToInt32(dr["NumeroDocumento"]),
                        Convert.ToDecimal(dr["ValorTotal"]),
                        Convert.ToString(dr["Hash"]));
                }
            }


            if (strHash != "")
            {
                cmd.Parameters.Clear();
                cmd.CommandText = @"UPDATE Documentos SET Hash=@Hash WHERE IDDocumento=@IDDocumento";
                cmd.Parameters.AddWithValue("@Hash", strHash);
                cmd.Parameters.AddWithValue("@IDDocumento", strIDDocumento);
                cmd.ExecuteNonQuery();
            }
        }

        #endregion

        #region Metodos Privados

        /// <summary>
        /// Inserts a document header numbered as the highest number plus one within its series and
        /// type. Returns the generated ID, or an empty string when the scalar is null. All four
        /// address columns become NULL when obMorada is null.
        /// </summary>
        private static string AddDocumento(SqlCommand cmd, string strNif, string strNome, AMorada obMorada, DateTime dtDataHora,
            decimal dValor, decimal dValorImposto, decimal dValorTotal, bool bAnulada, int nNumImpressoes, string strEmitidoPor, int nIDEntidade,
            string strIDCliente, decimal dDescontoFinanceiro, int? nNumero, string strObservacoes, TipoDocumentoSaft tipoDocumento,
            string strSerie, string strATCUD, int nIDTarifa, DocumentoManual obDocumentoManual)
        {
            cmd.Parameters.Clear();

            cmd.CommandText = @"DECLARE @NumeroDocumento INT;
                                DECLARE @IDDocumento NVARCHAR(50);
                                SELECT @NumeroDocumento = ISNULL(Max(NumeroDocumento),0) + 1 FROM Documentos WHERE Serie=@Serie AND TipoDocumentoSaft=@TipoDocumentoSaft; 
                                SET @IDDocumento = @TipoDocumentoSaft+' '+CAST(@Serie AS NVARCHAR)+'/'+  CAST(@NumeroDocumento AS NVARCHAR);
                                INSERT INTO Documentos(IDDocumento,NIF,Nome,Morada,Localidade,CodigoPostal,Pais,Data,Hora,Valor,ValorImposto,ValorTotal,Anulada,NumImpressoes,EmitidoPor,IDEntidade,IDCliente,Desconto,Numero,
                Observacoes,Serie,TipoDocumentoSaft,NumeroDocumento,IDTarifa,DocumentoManual,DocumentoManualData,DocumentoManualSerie,ATCUD)
                                VALUES (@IDDocumento,@NIF,@Nome,@Morada,@Localidade,@CodigoPostal,@Pais,@Data,@Hora,@Valor,@ValorImposto,@ValorTotal,@Anulada,@NumImpressoes,@EmitidoPor,@IDEntidade,@IDCliente,
                @Desconto,@Numero,@Observacoes,@Serie,@TipoDocumentoSaft,@NumeroDocumento,@IDTarifa,@DocumentoManual,@DocumentoManualData,@DocumentoManualSerie,@ATCUD);
                                SELECT @IDDocumento";

            cmd.Parameters.AddWithValue("@NIF", strNif == null ? (object)DBNull.Value : strNif);
            cmd.Parameters.AddWithValue("@Nome", strNome == null ? (object)DBNull.Value : strNome);
            cmd.Parameters.AddWithValue("@Morada", obMorada == null ? (object)DBNull.Value : obMorada.strMorada);
            cmd.Parameters.AddWithValue("@Localidade", obMorada == null ? (object)DBNull.Value : obMorada.strLocalidade);
            cmd.Parameters.AddWithValue("@CodigoPostal", obMorada == null ? (object)DBNull.Value : obMorada.strCodigoPostal);
            cmd.Parameters.AddWithValue("@Pais", obMorada == null ? (object)DBNull.Value : obMorada.strPais);
            cmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            cmd.Parameters.AddWithValue("@Valor", dValor);
            cmd.Parameters.AddWithValue("@ValorImposto", dValorImposto);
            cmd.Parameters.AddWithValue("@ValorTotal", dValorTotal);
            cmd.Parameters.AddWithValue("@Anulada", bAnulada);
            cmd.Parameters.AddWithValue("@NumImpressoes", nNumImpressoes);
            cmd.Parameters.AddWithValue("@EmitidoPor", strEmitidoPor);
            cmd.Parameters.AddWithValue("@IDEntidade", nIDEntidade);
            cmd.Parameters.AddWithValue("@IDCliente", string.IsNullOrEmpty(strIDCliente) ? (object)DBNull.Value : strIDCliente);
            cmd.Parameters.AddWithValue("@Desconto", dDescontoFinanceiro);
            cmd.Parameters.AddWithValue("@Numero", nNumero.HasValue ? (object)nNumero : DBNull.Value);
            cmd.Parameters.AddWithValue("@Observacoes", strObservacoes);
            cmd.Parameters.AddWithValue("@TipoDocumentoSaft", Enum.GetName(typeof(TipoDocumentoSaft), tipoDocumento));
            cmd.Parameters.AddWithValue("@Serie", strSerie);
            cmd.Parameters.AddWithValue("@IDTarifa", nIDTarifa);
            // A manual document whose name is an empty string is stored exactly like no manual
            // document, with all three columns NULL.
            if (obDocumentoManual == null || obDocumentoManual.strDocumentoManual == "")
            {
                cmd.Parameters.AddWithValue("@DocumentoManual", DBNull.Value);
                cmd.Parameters.AddWithValue("@DocumentoManualData", DBNull.Value);
                cmd.Parameters.AddWithValue("@DocumentoManualSerie", DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue("@DocumentoManual", obDocumentoManual.strDocumentoManual);
                // The 1900-01-01 marker date is stored as NULL, which SetTotais later treats as no
                // manual date.
                cmd.Parameters.AddWithValue("@DocumentoManualData", obDocumentoManual.dtDocumentoManualData == new DateTime(1900, 1, 1) ? DBNull.Value : (object)obDocumentoManual.dtDocumentoManualData);
                cmd.Parameters.AddWithValue("@DocumentoManualSerie", obDocumentoManual.strDocumentoManualSerie);
            }
            cmd.Parameters.AddWithValue("@ATCUD", strATCUD);


            object IDDocumento = cmd.ExecuteScalar();

            if (IDDocumento != null)
                return IDDocumento.ToString();
            else
                return "";
        }

        #endregion
    }
}
