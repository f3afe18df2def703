/*
 * Saves transport documents and their lines to SQL Server, recomputes each document's totals, and
 * chains a hash to the previous document of the same series and type. The calls fit together in
 * order: AddDocumentoTransporte returns the generated ID, AddDocumentoTransporteLinha adds lines
 * under that ID, and SetTotaisTransporte sums those lines into the header and stores the hash.
 * ProcessarMovimentoStock changes stock counts for the title type linked to a tariff line,
 * optionally per access zone. When bLocalDatabase is set, it also copies each statement it runs
 * into the Sync table. The methods that take a caller's SqlCommand clear its parameters before
 * each statement, so nothing from one statement carries into the next.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;

namespace SmartProcessor
{
    public partial class AProcessarDocumentos
    {
        
        /// <summary>
        /// The SQL batch numbers the document as one more than the highest NumeroDocumento for the
        /// same series and type. ISNULL makes the first document of a series number 1. The ID is
        /// built as type name, a space, the series, a slash and the number. For example, type name
        /// T, series A and a current highest number of 41 give "T A/42". The final SELECT returns
        /// that ID, which this method passes back, or an empty string if ExecuteScalar yields null.
        /// </summary>
        private static string AddDocumentoTransporte(SqlCommand cmd, string strNif, string strNome, AMorada obMoradaCliente, DateTime dtDataHora, decimal dValor, decimal dValorImposto, decimal dValorTotal, bool bAnulada, int nNumImpressoes, string strEmitidoPor, int nIDEntidade, decimal dDescontoFinanceiro, string strObservacoes, TipoDocumentoSaft tipoDocumento, string strSerie, string strATCUD, DocumentoManual obDocumentoManual, AMorada obMoradaCarga, AMorada obMoradaDescarga, string strMatriculaCarga, DateTime dtDataHoraCarga, DateTime? dtDataHoraDescarga)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = @"DECLARE @NumeroDocumento INT;
                                DECLARE @IDDocumentoTransporte NVARCHAR(50);
                                SELECT @NumeroDocumento = ISNULL(Max(NumeroDocumento),0) + 1 FROM DocumentosTransporte WHERE Serie=@Serie AND TipoDocumentoSaft=@TipoDocumentoSaft; 
                                SET @IDDocumentoTransporte = @TipoDocumentoSaft+' '+CAST(@Serie AS NVARCHAR)+'/'+  CAST(@NumeroDocumento AS NVARCHAR);
                                INSERT INTO DocumentosTransporte(IDDocumentoTransporte,NIF,Nome,Morada,Localidade,CodigoPostal,Pais,Data,Hora,Valor,ValorImposto,ValorTotal,Anulada,NumImpressoes,EmitidoPor,IDEntidade,Desconto,
                Observacoes,Serie,TipoDocumentoSaft,NumeroDocumento,DocumentoManual,DocumentoManualData,DocumentoManualSerie,MoradaCarga,LocalidadeCarga,CodigoPostalCarga,PaisCarga,MoradaDescarga,LocalidadeDescarga,
CodigoPostalDescarga,PaisDescarga,MatriculaCarga,DataHoraCarga,DataHoraDescarga,IDZonaAcessoCarga,IDZonaAcessoDescarga,ATCUD)
                                VALUES (@IDDocumentoTransporte,@NIF,@Nome,@Morada,@Localidade,@CodigoPostal,@Pais,@Data,@Hora,@Valor,@ValorImposto,@ValorTotal,@Anulada,@NumImpressoes,@EmitidoPor,@IDEntidade,@Desconto,
               @Observacoes,@Serie,@TipoDocumentoSaft,@NumeroDocumento,@DocumentoManual,@DocumentoManualData,@DocumentoManualSerie,@MoradaCarga,@LocalidadeCarga,@CodigoPostalCarga,@PaisCarga,@MoradaDescarga,@LocalidadeDescarga,
@CodigoPostalDescarga,@PaisDescarga,@MatriculaCarga,@DataHoraCarga,@DataHoraDescarga,@IDZonaAcessoCarga,@IDZonaAcessoDescarga,@ATCUD);
                                SELECT @IDDocumentoTransporte";
            // Null strings are turned into DBNull so the column receives SQL NULL. A plain C# null
            // value would leave the parameter without a value to send.
            cmd.Parameters.AddWithValue("@NIF", strNif == null ? (object)DBNull.Value : strNif);
            cmd.Parameters.AddWithValue("@Nome", strNome == null ? (object)DBNull.Value : strNome);
            // A null client address writes NULL to all four address columns. Otherwise each field
            // of the address is copied as it is.
            cmd.Parameters.AddWithValue("@Morada", obMoradaCliente == null ? (object)DBNull.Value : obMoradaCliente.strMorada);
            cmd.Parameters.AddWithValue("@Localidade", obMoradaCliente == null ? (object)DBNull.Value : obMoradaCliente.strLocalidade);
            cmd.Parameters.AddWithValue("@CodigoPostal", obMoradaCliente == null ? (object)DBNull.Value : obMoradaCliente.strCodigoPostal);
            cmd.Parameters.AddWithValue("@Pais", obMoradaCliente == null ? (object)DBNull.Value : obMoradaCliente.strPais);


            // Date and time go into separate columns. Data keeps only the date part, and Hora
            // keeps the time of day placed on 1900-01-01. For example, a time of 14:30:05 is
            // stored in Hora as 1900-01-01 14:30:05.
            cmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));

            cmd.Parameters.AddWithValue("@Valor", dValor);
            cmd.Parameters.AddWithValue("@ValorImposto", dValorImposto);
            cmd.Parameters.AddWithValue("@ValorTotal", dValorTotal);
            cmd.Parameters.AddWithValue("@Anulada", bAnulada);
            cmd.Parameters.AddWithValue("@NumImpressoes", nNumImpressoes);
            cmd.Parameters.AddWithValue("@EmitidoPor", strEmitidoPor == null ? (object)DBNull.Value : strEmitidoPor);
            cmd.Parameters.AddWithValue("@IDEntidade", nIDEntidade);
            cmd.Parameters.AddWithValue("@Desconto", dDescontoFinanceiro);
            cmd.Parameters.AddWithValue("@Observacoes", strObservacoes == null ? (object)DBNull.Value : strObservacoes);

            // The enum member's name is stored, not its numeric value. The same text becomes the
            // prefix of the generated ID.
            cmd.Parameters.AddWithValue("@TipoDocumentoSaft", Enum.GetName(typeof(TipoDocumentoSaft), tipoDocumento));
            cmd.Parameters.AddWithValue("@Serie", strSerie);

            // A manual document counts only when its number is non-null and non-empty; otherwise
            // all three manual columns are NULL. A manual date equal to 1900-01-01 is treated as
            // no date and stored as NULL.
            if (obDocumentoManual == null || obDocumentoManual.strDocumentoManual == "")
            {
                cmd.Parameters.AddWithValue("@DocumentoManual", DBNull.Value);
                cmd.Parameters.AddWithValue("@DocumentoManualData", DBNull.Value);
                cmd.Parameters.AddWithValue("@DocumentoManualSerie", DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue("@DocumentoManual", obDocumentoManual.strDocumentoManual);
                cmd.Parameters.AddWithValue("@DocumentoManualData", obDocumentoManual.dtDocumentoManualData == new DateTime(1900, 1, 1) ? DBNull.Value : (object)obDocumentoManual.dtDocumentoManualData);
                cmd.Parameters.AddWithValue("@DocumentoManualSerie", obDocumentoManual.strDocumentoManualSerie);
            }

            //Morada distribuição
            cmd.Parameters.AddWithValue("@MoradaCarga", obMoradaCarga == null ? (object)DBNull.Value : obMoradaCarga.strMorada);
            cmd.Parameters.AddWithValue("@LocalidadeCarga", obMoradaCarga == null ? (object)DBNull.Value : obMoradaCarga.strLocalidade);
            cmd.Parameters.AddWithValue("@CodigoPostalCarga", obMoradaCarga == null ? (object)DBNull.Value : obMoradaCarga.strCodigoPostal);
            cmd.Parameters.AddWithValue("@PaisCarga", obMoradaCarga == null ? (object)DBNull.Value : obMoradaCarga.strPais);

            // The load date and time is always written, unlike the unload time, which can be NULL.
            cmd.Parameters.AddWithValue("@DataHoraCarga", dtDataHoraCarga);

            cmd.Parameters.AddWithValue("@MatriculaCarga", strMatriculaCarga == null ? (object)DBNull.Value : strMatriculaCarga);
            // The zone ID is cast to object so both branches of the conditional expression have
            // the same type.
            cmd.Parameters.AddWithValue("@IDZonaAcessoCarga", obMoradaCarga == null ? (object)DBNull.Value : (object)obMoradaCarga.nIDZonaAcesso);

            //Morada entrega
            cmd.Parameters.AddWithValue("@MoradaDescarga", obMoradaDescarga == null ? (object)DBNull.Value : obMoradaDescarga.strMorada);
            cmd.Parameters.AddWithValue("@LocalidadeDescarga", obMoradaDescarga == null ? (object)DBNull.Value : obMoradaDescarga.strLocalidade);
            cmd.Parameters.AddWithValue("@CodigoPostalDescarga", obMoradaDescarga == null ? (object)DBNull.Value : obMoradaDescarga.strCodigoPostal);
            cmd.Parameters.AddWithValue("@PaisDescarga", obMoradaDescarga == null ? (object)DBNull.Value : obMoradaDescarga.strPais);

            // A missing unload time is stored as NULL.
            cmd.Parameters.AddWithValue("@DataHoraDescarga", dtDataHoraDescarga == null ? (object)DBNull.Value : (object)dtDataHoraDescarga.Value);
            cmd.Parameters.AddWithValue("@IDZonaAcessoDescarga", obMoradaDescarga == null ? (object)DBNull.Value : (object)obMoradaDescarga.nIDZonaAcesso);

            cmd.Parameters.AddWithValue("@ATCUD", strATCUD == null ? (object)DBNull.Value : strATCUD);

            // ExecuteScalar returns the first column of the first row, which here is the ID from
            // the batch's closing SELECT.
            object dObj = cmd.ExecuteScalar();
            if (dObj != null)
                return dObj.ToString();
            return "";
        }

        /// <summary>
        /// Doubles every single quote so the text can sit inside a quoted SQL literal, and turns
        /// null into an empty string. For example, it's becomes it''s.
        /// </summary>
        private static string EscaparSql(string strValor)
        {
            return (strValor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Adds nQuantidade, which may be negative, to the stock of the title type linked to the
        /// tariff line. Nothing happens when the tariff line ID is not positive, when the quantity
        /// is zero, or when the line has no title type. With a positive access zone, it also
        /// records a movement row and updates that zone's quantity.
        /// </summary>
        public static void ProcessarMovimentoStock(SqlCommand cmd, int nQuantidade, int nIDTarifaLinha, string strNomeUtilizador, int? nIDZonaAcesso,string strReferencia,bool bLocalDatabase,string strMotivo)
        {
            if (nIDTarifaLinha > 0 && nQuantidade != 0)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT TOP 1 IDTipoTitulo FROM dbo.TarifasLinhas WHERE IDTarifaLinha=@IDTarifaLinha";
                cmd.Parameters.AddWithValue("@IDTarifaLinha", nIDTarifaLinha);
                object dObj = cmd.ExecuteScalar();
                // Both a missing row and a NULL IDTipoTitulo stop the stock update here.
                if (dObj != null && dObj != DBNull.Value)
                {
                    cmd.Parameters.Clear();
                    // ISNULL counts a NULL quantity as 0, so adding 5 to a NULL quantity leaves 5.
                    cmd.CommandText = "UPDATE TiposTitulo SET Quantidade=ISNULL(Quantidade,0)+@Qtd WHERE IDTipoTitulo=@IDTipoTitulo";
                    cmd.Parameters.AddWithValue("@IDTipoTitulo", dObj);
                    cmd.Parameters.AddWithValue("@Qtd", nQuantidade);
                    cmd.ExecuteNonQuery();

                    // For a local database, the statement just run is saved into Sync as plain SQL
                    // text, with each parameter name replaced by its literal value.
                    if (bLocalDatabase)
                    {
                        // CommandText has to be read here, before it is overwritten with the Sync
                        // insert.
                        string strStatement = cmd.CommandText;

                        cmd.Parameters.Clear();
                        cmd.CommandText = "INSERT INTO Sync(Query) VALUES(@Query)";
                        cmd.Parameters.AddWithValue("@Query", strStatement.Replace("@IDTipoTitulo",dObj.ToString()).Replace("@Qtd",nQuantidade.ToString()));
                        cmd.ExecuteNonQuery();
                    }

                    // A null, zero or negative zone skips the movement record and the per-zone
                    // total.
                    if (nIDZonaAcesso.GetValueOrDefault(0) > 0)
                    {
                        cmd.Parameters.Clear();
                        // User name, reference and reason are written as quoted literals after
                        // EscaparSql, and today's date as yyyy-MM-dd. Valor is fixed at 0 and
                        // Gerado at 1. Because these values are already literal text, the Sync
                        // copy below only needs to replace the three parameters.
                        cmd.CommandText = "INSERT INTO TiposTituloQuantidades(IDTipoTitulo,Qtd,Valor,DataHora,Utilizador,IDZonaAcesso,Referencia,Data,Gerado,Motivo) VALUES(@IDTipoTitulo,@Qtd,0,GETDATE(),'" + EscaparSql(strNomeUtilizador) + "',@IDZonaAcesso,'" + EscaparSql(strReferencia) + "','" + DateTime.Today.ToString("yyyy-MM-dd") + "',1,'"+EscaparSql(strMotivo)+"')";
                        cmd.Parameters.AddWithValue("@IDTipoTitulo", dObj);
                        cmd.Parameters.AddWithValue("@Qtd", nQuantidade);
                        cmd.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                        cmd.ExecuteNonQuery();
                        if (bLocalDatabase)
                        {
                            string strStatement = cmd.CommandText;

                            cmd.Parameters.Clear();
                            cmd.CommandText = "INSERT INTO Sync(Query) VALUES(@Query)";
                            cmd.Parameters.AddWithValue("@Query", strStatement.Replace("@IDTipoTitulo", dObj.ToString()).Replace("@Qtd", nQuantidade.ToString()).Replace("@IDZonaAcesso",nIDZonaAcesso.ToString()));
                            cmd.ExecuteNonQuery();
                        }

                        cmd.Parameters.Clear();
                        // Updates the zone row and, if @@ROWCOUNT shows that no row was updated,
                        // inserts one that starts at the quantity. For example, the first movement
                        // of 3 into a zone creates a row holding 3.
                        cmd.CommandText = @"UPDATE TiposTituloZonasAcesso SET Quantidade=ISNULL(Quantidade,0)+@Qtd WHERE IDTipoTitulo=@IDTipoTitulo AND IDZonaAcesso=@IDZonaAcesso
                                                IF @@ROWCOUNT = 0 
                                                    INSERT INTO TiposTituloZonasAcesso(IDTipoTitulo,IDZonaAcesso,Quantidade) VALUES(@IDTipoTitulo,@IDZonaAcesso,@Qtd)";
                        cmd.Parameters.AddWithValue("@IDTipoTitulo", dObj);
                        cmd.Parameters.AddWithValue("@Qtd", nQuantidade);
                        cmd.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                        cmd.ExecuteNonQuery();
                        if (bLocalDatabase)
                        {
                            string strStatement = cmd.CommandText;

                            cmd.Parameters.Clear();
                            cmd.CommandText = "INSERT INTO Sync(Query) VALUES(@Query)";
                            cmd.Parameters.AddWithValue("@Query", strStatement.Replace("@IDTipoTitulo", dObj.ToString()).Replace("@Qtd", nQuantidade.ToString()).Replace("@IDZonaAcesso", nIDZonaAcesso.ToString()));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The line ID is the document ID, a hyphen and the line number given by the caller, such
        /// as "T A/42-1". The same string is returned to the caller.
        /// </summary>
        public static string AddDocumentoTransporteLinha(SqlCommand cmd, string strIDDocumento, int nLinha, int nQuantidade, string strDescricao, decimal dValor, decimal dValorImposto, int? nIDTaxaIva, decimal descontoComercial, string strIDDocumentoLinhaAssociada, int nIDTarifaLinha)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = @"INSERT INTO DocumentosTransporteLinhas(IDDocumentoTransporteLinha,IDDocumentoTransporte,Descricao,Valor,Qtd,ValorImposto,IDTaxaIva,Desconto,IDTarifaLinha) 
            VALUES(@IDDocumentoTransporteLinha,@IDDocumentoTransporte,@Descricao,@Valor,@Qtd,@ValorImposto,@IDTaxaIva,@Desconto,@IDTarifaLinha)";
            cmd.Parameters.AddWithValue("@IDDocumentoTransporteLinha", strIDDocumento + "-" + nLinha);
            cmd.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
            cmd.Parameters.AddWithValue("@Descricao", strDescricao);
            cmd.Parameters.AddWithValue("@Valor", dValor);
            cmd.Parameters.AddWithValue("@Qtd", nQuantidade);
            cmd.Parameters.AddWithValue("@ValorImposto", dValorImposto);
            // A tax rate with no value is stored as NULL.
            cmd.Parameters.AddWithValue("@IDTaxaIva", nIDTaxaIva.HasValue ? (object)nIDTaxaIva : DBNull.Value);
            cmd.Parameters.AddWithValue("@Desconto", descontoComercial);
            cmd.Parameters.AddWithValue("@IDTarifaLinha", nIDTarifaLinha);
            cmd.ExecuteNonQuery();
            return strIDDocumento+"-"+nLinha;
        }

        /// <summary>
        /// Each line's net value is Valor times Qtd, minus the line discount percentage, then
        /// reduced by the header discount percentage and rounded to 2 decimals. ValorTotal adds the
        /// line's tax to that net value. For example, Valor 10, Qtd 3, a line discount of 10 and a
        /// header discount of 5 give (30 - 3) * 0.95 = 25.65 net. A tax of 5.90 then makes the
        /// total 31.55.
        /// </summary>
        public static void SetTotaisTransporte(SqlCommand cmd, string strIDDocumento)
        {
            cmd.Parameters.Clear();
            // OUTPUT copies the updated header into @TabelaAux. If that table does not hold
            // exactly one row, RAISERROR at severity 16 makes ExecuteReader throw. A document with
            // no lines matches nothing in the inner join, so its count is 0 and the error is
            // raised. The next step copies in the hash of the document numbered one lower in the
            // same series and type. For document number 1 no such row exists, so Hash is NULL.
            cmd.CommandText = @"
                DECLARE @TabelaAux Table (Serie NVARCHAR(3), Data DateTime, DocumentoManualData DateTime, Hora DateTime, TipoDocumentoSaft varchar(2), NumeroDocumento int, ValorTotal decimal(18,2), Hash VARCHAR(172))

                UPDATE DocumentosTransporte SET DocumentosTransporte.Valor = [totais].[Valor], DocumentosTransporte.ValorImposto = [totais].[ValorImposto], DocumentosTransporte.ValorTotal =  [totais].[ValorTotal]
                OUTPUT INSERTED.Serie, INSERTED.Data,INSERTED.DocumentoManualData, INSERTED.Hora,INSERTED.TipoDocumentoSaft,INSERTED.NumeroDocumento,INSERTED.ValorTotal INTO @TabelaAux(Serie,Data,DocumentoManualData,Hora,TipoDocumentoSaft,NumeroDocumento,ValorTotal)
                FROM DocumentosTransporte
                INNER JOIN (
SELECT        dbo.DocumentosTransporteLinhas.IDDocumentoTransporte, 
SUM(ROUND((dbo.DocumentosTransporteLinhas.Valor * dbo.DocumentosTransporteLinhas.Qtd - dbo.DocumentosTransporteLinhas.Valor * dbo.DocumentosTransporteLinhas.Qtd * dbo.DocumentosTransporteLinhas.Desconto / 100) * (1 - dbo.DocumentosTransporte.Desconto * 0.01), 2)) AS Valor, 
SUM(dbo.DocumentosTransporteLinhas.ValorImposto) AS ValorImposto, 
SUM(ROUND((dbo.DocumentosTransporteLinhas.Valor * dbo.DocumentosTransporteLinhas.Qtd - dbo.DocumentosTransporteLinhas.Valor * dbo.DocumentosTransporteLinhas.Qtd * dbo.DocumentosTransporteLinhas.Desconto / 100) * (1 - dbo.DocumentosTransporte.Desconto * 0.01), 2) + dbo.DocumentosTransporteLinhas.ValorImposto) AS ValorTotal
FROM  dbo.DocumentosTransporteLinhas INNER JOIN  dbo.DocumentosTransporte ON dbo.DocumentosTransporteLinhas.IDDocumentoTransporte = dbo.DocumentosTransporte.IDDocumentoTransporte WHERE dbo.DocumentosTransporteLinhas.IDDocumentoTransporte=@IDDocumentoTransporte
GROUP BY dbo.DocumentosTransporteLinhas.IDDocumentoTransporte
                ) AS totais
                ON DocumentosTransporte.IDDocumentoTransporte = [totais].[IDDocumentoTransporte] WHERE DocumentosTransporte.IDDocumentoTransporte = @IDDocumentoTransporte
                                
                IF EXISTS(SELECT 1 FROM @TabelaAux HAVING COUNT(*) != 1 )
                BEGIN
                    RAISERROR ('Error SetTotais',16,1);
                END     
            
                UPDATE d
                SET d.Hash = (SELECT TOP 1 Hash FROM DocumentosTransporte WHERE Serie = (SELECT TOP 1 Serie FROM DocumentosTransporte WHERE IDDocumentoTransporte=@IDDocumentoTransporte)
                                        AND TipoDocumentoSaft = (SELECT TOP 1 TipoDocumentoSaft FROM DocumentosTransporte WHERE IDDocumentoTransporte=@IDDocumentoTransporte)
                                        AND NumeroDocumento = (SELECT TOP 1 NumeroDocumento FROM DocumentosTransporte WHERE IDDocumentoTransporte=@IDDocumentoTransporte) - 1)   
                FROM @TabelaAux d
                
                SELECT Serie,Data,DocumentoManualData,Hora,TipoDocumentoSaft,NumeroDocumento,ValorTotal, Hash FROM @TabelaAux
            ";
            // strHash stays empty when no row is read, so the update below is skipped.
            cmd.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
            string strHash = "";
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    // The emission date is the manual document's date, unless that date is NULL or
                    // 1900-01-01, in which case Data is used.
                    DateTime dtDataEmissao = dr["DocumentoManualData"] == DBNull.Value ? new DateTime(1900,1,1) : Convert.ToDateTime(dr["DocumentoManualData"]);
                    if(dtDataEmissao == new DateTime(1900, 1, 1))
                    {
                        dtDataEmissao = Convert.ToDateTime(dr["Data"]);
                    }
                    DateTime dtData = Convert.ToDateTime(dr["Data"]);
                    DateTime dtHora = Convert.ToDateTime(dr["Hora"]);
                    
                    // The timestamp passed to GenerateHash joins the date from Data with the hour,
                    // minute and second from Hora. A NULL previous hash reaches GenerateHash as an
                    // empty string, because DBNull.ToString() returns "".
                    strHash = ASAFT.GenerateHash(new DateTime(dtData.Year, dtData.Month, dtData.Day, dtHora.Hour, dtHora.Minute, dtHora.Second), dtDataEmissao, dr["TipoDocumentoSaft"].ToString(),
                        dr["Serie"].ToString(), Convert.ToInt32(dr["NumeroDocumento"]), Convert.ToDecimal(dr["ValorTotal"]), dr["Hash"].ToString());
                    
                }
                
            }
            // The hash is written in a separate statement, after the reader has been closed by its
            // using block.
            if (strHash != "")
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE DocumentosTransporte SET Hash=@Hash WHERE IDDocumentoTransporte=@IDDocumentoTransporte";
                cmd.Parameters.AddWithValue("@Hash", strHash);
                cmd.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates its own command on myConn rather than reusing a shared command. The reason is
        /// cut to its first 100 characters. The operation is stored as the enum's integer value,
        /// and the time comes from the server's GETDATE().
        /// </summary>
        public static void AddTransporteLog(System.Data.SqlClient.SqlConnection myConn, string strIDDocumento, string strUtilizador, AProcessarDocumentos.Operacao eOperacao, string strMotivo)
        {
            if (strMotivo.Length > 100)
                strMotivo = strMotivo.Substring(0, 100);

            System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand("INSERT INTO DocumentosTransporteLog(IDDocumentoTransporte,Utilizador,Operacao,Motivo,DataHora) VALUES(@IDDocumentoTransporte,@Utilizador,@Operacao,@Motivo,GETDATE())", myConn);
            myCommand.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
            myCommand.Parameters.AddWithValue("@Utilizador", strUtilizador);
            myCommand.Parameters.AddWithValue("@Operacao", (int)eOperacao);
            myCommand.Parameters.AddWithValue("@Motivo", strMotivo);
            myCommand.ExecuteNonQuery();
        }
        
       
    }
}
