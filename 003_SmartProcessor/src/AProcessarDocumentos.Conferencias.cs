/*
 * Stores conferência documents and their lines in SQL Server, recomputes each header's totals from
 * its lines and chains a hash per series and document type. The usual order is:
 * AddDocumentoConferencia inserts the header and returns its generated ID,
 * AddDocumentoConferenciaLinha inserts each line under that ID, and SetTotaisConferencia then
 * writes the totals and the hash, so it has to run after the last line. Those three reuse the
 * caller's SqlCommand, clearing its parameters and replacing CommandText on every call, so they
 * run on whatever connection and transaction that command carries. AddConferenciaLog builds its
 * own command on the given connection.
 */
using SmartResources;
using System;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Security.Cryptography;
using Telerik.Web.UI;


namespace SmartProcessor
{
    public partial class AProcessarDocumentos
    {

        #region Conferências
        /// <summary>
        /// Inserts the header and returns the ID that SQL builds from the type name, the series and
        /// the next number, or "" when the scalar comes back null. For example, with type name T,
        /// series A and a current maximum of 6 for that pair, the number is 7 and the ID is "T
        /// A/7".
        /// </summary>
        private static string AddDocumentoConferencia(SqlCommand cmd, string strNif, string strNome, AMorada obMorada, DateTime dtDataHora, decimal dValor, decimal dValorImposto, decimal dValorTotal, bool bAnulada, int nNumImpressoes, string strEmitidoPor, int nIDEntidade, string strIDCliente, decimal dDescontoFinanceiro, int? nNumero, string strObservacoes, TipoDocumentoSaft tipoDocumento, string strSerie, string strATCUD, int nIDTarifa, DocumentoManual obDocumentoManual)
        {
            cmd.Parameters.Clear();
            // ISNULL makes the first document of a new series and type pair number 1. Numbering is
            // separate for each Serie and TipoDocumentoSaft pair, and the same number is stored in
            // NumeroDocumento, which SetTotaisConferencia uses to find the previous document.
            cmd.CommandText = @"DECLARE @NumeroDocumento INT;
                                DECLARE @IDDocumentoConferencia NVARCHAR(50);
                                SELECT @NumeroDocumento = ISNULL(Max(NumeroDocumento),0) + 1 FROM DocumentosConferencias WHERE Serie=@Serie AND TipoDocumentoSaft=@TipoDocumentoSaft; 
                                SET @IDDocumentoConferencia = @TipoDocumentoSaft+' '+CAST(@Serie AS NVARCHAR)+'/'+  CAST(@NumeroDocumento AS NVARCHAR);
                                INSERT INTO DocumentosConferencias(IDDocumentoConferencia,NIF,Nome,Morada,Localidade,CodigoPostal,Pais,Data,Hora,Valor,ValorImposto,ValorTotal,Anulada,NumImpressoes,EmitidoPor,IDEntidade,IDCliente,Desconto,Numero,
                Observacoes,Serie,TipoDocumentoSaft,NumeroDocumento,IDTarifa,DocumentoManual,DocumentoManualData,DocumentoManualSerie,ATCUD)
                                VALUES (@IDDocumentoConferencia,@NIF,@Nome,@Morada,@Localidade,@CodigoPostal,@Pais,@Data,@Hora,@Valor,@ValorImposto,@ValorTotal,@Anulada,@NumImpressoes,@EmitidoPor,@IDEntidade,@IDCliente,
                @Desconto,@Numero,@Observacoes,@Serie,@TipoDocumentoSaft,@NumeroDocumento,@IDTarifa,@DocumentoManual,@DocumentoManualData,@DocumentoManualSerie,@ATCUD);
                                SELECT @IDDocumentoConferencia";


            // ADO.NET does not send a parameter whose value is a plain null, so nullable inputs
            // are turned into DBNull to reach the column as NULL.
            cmd.Parameters.AddWithValue("@NIF", strNif ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Nome", strNome ?? (object)DBNull.Value);
            // A missing address sets all four address columns to NULL rather than only some of
            // them.
            cmd.Parameters.AddWithValue("@Morada", obMorada == null ? DBNull.Value : (object)obMorada.strMorada);
            cmd.Parameters.AddWithValue("@Localidade", obMorada == null ? DBNull.Value : (object)obMorada.strLocalidade);
            cmd.Parameters.AddWithValue("@CodigoPostal", obMorada == null ? DBNull.Value : (object)obMorada.strCodigoPostal);
            cmd.Parameters.AddWithValue("@Pais", obMorada == null ? DBNull.Value : (object)obMorada.strPais);
            // Date and time go to separate columns. The time is placed on the base day 1900-01-01,
            // so 14:30:05 is stored as that day at 14:30:05.
            cmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            cmd.Parameters.AddWithValue("@Valor", dValor);
            cmd.Parameters.AddWithValue("@ValorImposto", dValorImposto);
            cmd.Parameters.AddWithValue("@ValorTotal", dValorTotal);
            cmd.Parameters.AddWithValue("@Anulada", bAnulada);
            cmd.Parameters.AddWithValue("@NumImpressoes", nNumImpressoes);
            cmd.Parameters.AddWithValue("@EmitidoPor", strEmitidoPor);
            cmd.Parameters.AddWithValue("@IDEntidade", nIDEntidade);
            // An empty client ID is stored as NULL, the same as a null one.
            cmd.Parameters.AddWithValue("@IDCliente", string.IsNullOrEmpty(strIDCliente) ? (object)DBNull.Value : strIDCliente);
            cmd.Parameters.AddWithValue("@Desconto", dDescontoFinanceiro);
            cmd.Parameters.AddWithValue("@Numero", nNumero.HasValue ? (object)nNumero : DBNull.Value);
            cmd.Parameters.AddWithValue("@Observacoes", strObservacoes);
            // The enum's name, not its number, is stored. This same text is part of the generated
            // ID and is used when finding the next number.
            cmd.Parameters.AddWithValue("@TipoDocumentoSaft", Enum.GetName(typeof(TipoDocumentoSaft), tipoDocumento));
            cmd.Parameters.AddWithValue("@Serie", strSerie);
            cmd.Parameters.AddWithValue("@IDTarifa", nIDTarifa);

            // The manual-document columns are filled only when there is a non-empty manual number.
            // An empty string is treated the same as no manual document.
            if (obDocumentoManual == null || obDocumentoManual.strDocumentoManual == "")
            {
                cmd.Parameters.AddWithValue("@DocumentoManual", DBNull.Value);
                cmd.Parameters.AddWithValue("@DocumentoManualData", DBNull.Value);
                cmd.Parameters.AddWithValue("@DocumentoManualSerie", DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue("@DocumentoManual", obDocumentoManual.strDocumentoManual);
                // 1900-01-01 is the no-date value and becomes NULL. SetTotaisConferencia uses the
                // same value when it reads the column back.
                cmd.Parameters.AddWithValue("@DocumentoManualData", (obDocumentoManual.dtDocumentoManualData == new DateTime(1900, 1, 1)) ? (object)DBNull.Value : (object)obDocumentoManual.dtDocumentoManualData);
                cmd.Parameters.AddWithValue("@DocumentoManualSerie", obDocumentoManual.strDocumentoManualSerie);
            }
            cmd.Parameters.AddWithValue("@ATCUD", strATCUD);

            // ExecuteScalar reads the final SELECT of the batch, which is the ID that was just
            // inserted.
            object result = cmd.ExecuteScalar();
            if (result != null)
                return result.ToString();
            else
                return "";
        }

        /// <summary>
        /// Inserts one line. Its ID is the document ID, a hyphen and the line number, for example
        /// "T A/7-3", so nLinha is what keeps the lines of one document apart. It returns that ID
        /// so a later line can pass it as its associated line.
        /// </summary>
        public static string AddDocumentoConferenciaLinha(SqlCommand cmd, string strIDDocumento, int nLinha, int nQuantidade, string strDescricao, decimal dValor, decimal dValorImposto, int? nIDTaxaIva, decimal descontoComercial, string strIDDocumentoLinhaAssociada, int nIDTarifaLinha)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "INSERT INTO DocumentosConferenciasLinhas(IDDocumentoConferenciaLinha,IDDocumentoConferencia,Descricao,Valor,Qtd,ValorImposto,IDTaxaIva,Desconto,IDDocumentoConferenciaLinhaAssociada,IDTarifaLinha) \r\n            VALUES(@IDDocumentoConferenciaLinha,@IDDocumentoConferencia,@Descricao,@Valor,@Qtd,@ValorImposto,@IDTaxaIva,@Desconto,@IDDocumentoConferenciaLinhaAssociada,@IDTarifaLinha)";
            cmd.Parameters.AddWithValue("@IDDocumentoConferenciaLinha", strIDDocumento + "-" + nLinha);
            cmd.Parameters.AddWithValue("@IDDocumentoConferencia", strIDDocumento);
            cmd.Parameters.AddWithValue("@Descricao", strDescricao);
            cmd.Parameters.AddWithValue("@Valor", dValor);
            cmd.Parameters.AddWithValue("@Qtd", nQuantidade);
            cmd.Parameters.AddWithValue("@ValorImposto", dValorImposto);
            cmd.Parameters.AddWithValue("@IDTaxaIva", nIDTaxaIva.HasValue ? (object)nIDTaxaIva : DBNull.Value);
            cmd.Parameters.AddWithValue("@Desconto", descontoComercial);
            // A null or empty associated line ID is stored as NULL.
            cmd.Parameters.AddWithValue("@IDDocumentoConferenciaLinhaAssociada", strIDDocumentoLinhaAssociada != null && strIDDocumentoLinhaAssociada != "" ? strIDDocumentoLinhaAssociada : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@IDTarifaLinha", nIDTarifaLinha);
            cmd.ExecuteNonQuery();

            return strIDDocumento + "-" + nLinha;
        }

        /// <summary>
        /// Overwrites the header's Valor, ValorImposto and ValorTotal with sums of its lines, then
        /// computes and stores the hash that links this document to the previous number in its
        /// series.
        /// </summary>
        public static void SetTotaisConferencia(SqlCommand cmd, string strIDDocumento)
        {
            cmd.Parameters.Clear();
            // Each line's net value is round((Valor*Qtd - Valor*Qtd*line Desconto/100) * (1 -
            // header Desconto*0.01), 2). For example, Valor 10, Qtd 3, line discount 10 and header
            // discount 5 give (30 - 3) * 0.95 = 25.65. Tax is summed as stored, and ValorTotal
            // adds it to the net value. OUTPUT copies the updated row into @TabelaAux. When no row
            // is updated, for instance when the document has no lines, COUNT(*) is 0 and RAISERROR
            // stops the call with a SqlException. The previous hash is taken from the same series
            // and type at NumeroDocumento - 1, and stays NULL for number 1.
            cmd.CommandText = @"
                DECLARE @TabelaAux Table (Serie NVARCHAR(3), Data DateTime, DocumentoManualData DateTime, Hora DateTime, TipoDocumentoSaft varchar(2), NumeroDocumento int, ValorTotal decimal(18,2), Hash VARCHAR(172))

                UPDATE DocumentosConferencias SET DocumentosConferencias.Valor = [totais].[Valor], DocumentosConferencias.ValorImposto = [totais].[ValorImposto], DocumentosConferencias.ValorTotal =  [totais].[ValorTotal]
                OUTPUT INSERTED.Serie, INSERTED.Data,INSERTED.DocumentoManualData, INSERTED.Hora,INSERTED.TipoDocumentoSaft,INSERTED.NumeroDocumento,INSERTED.ValorTotal INTO @TabelaAux(Serie,Data,DocumentoManualData,Hora,TipoDocumentoSaft,NumeroDocumento,ValorTotal)
                FROM DocumentosConferencias
                INNER JOIN (
SELECT        dbo.DocumentosConferenciasLinhas.IDDocumentoConferencia, 
SUM(ROUND((dbo.DocumentosConferenciasLinhas.Valor * dbo.DocumentosConferenciasLinhas.Qtd - dbo.DocumentosConferenciasLinhas.Valor * dbo.DocumentosConferenciasLinhas.Qtd * dbo.DocumentosConferenciasLinhas.Desconto / 100) * (1 - dbo.DocumentosConferencias.Desconto * 0.01), 2)) AS Valor, 
SUM(dbo.DocumentosConferenciasLinhas.ValorImposto) AS ValorImposto, 
SUM(ROUND((dbo.DocumentosConferenciasLinhas.Valor * dbo.DocumentosConferenciasLinhas.Qtd - dbo.DocumentosConferenciasLinhas.Valor * dbo.DocumentosConferenciasLinhas.Qtd * dbo.DocumentosConferenciasLinhas.Desconto / 100) * (1 - dbo.DocumentosConferencias.Desconto * 0.01), 2) + dbo.DocumentosConferenciasLinhas.ValorImposto) AS ValorTotal
FROM  dbo.DocumentosConferenciasLinhas INNER JOIN  dbo.DocumentosConferencias ON dbo.DocumentosConferenciasLinhas.IDDocumentoConferencia = dbo.DocumentosConferencias.IDDocumentoConferencia WHERE dbo.DocumentosConferenciasLinhas.IDDocumentoConferencia=@IDDocumentoConferencia
GROUP BY dbo.DocumentosConferenciasLinhas.IDDocumentoConferencia
                ) AS totais
                ON DocumentosConferencias.IDDocumentoConferencia = [totais].[IDDocumentoConferencia] WHERE DocumentosConferencias.IDDocumentoConferencia = @IDDocumentoConferencia
                                
                IF EXISTS(SELECT 1 FROM @TabelaAux HAVING COUNT(*) != 1 )
                BEGIN
                    RAISERROR ('Error SetTotais',16,1);
                END     
            
                UPDATE d
                SET d.Hash = (SELECT TOP 1 Hash FROM DocumentosConferencias WHERE Serie = (SELECT TOP 1 Serie FROM DocumentosConferencias WHERE IDDocumentoConferencia=@IDDocumentoConferencia)
                                        AND TipoDocumentoSaft = (SELECT TOP 1 TipoDocumentoSaft FROM DocumentosConferencias WHERE IDDocumentoConferencia=@IDDocumentoConferencia)
                                        AND NumeroDocumento = (SELECT TOP 1 NumeroDocumento FROM DocumentosConferencias WHERE IDDocumentoConferencia=@IDDocumentoConferencia) - 1)   
                FROM @TabelaAux d
                
                SELECT Serie,Data,DocumentoManualData,Hora,TipoDocumentoSaft,NumeroDocumento,ValorTotal, Hash FROM @TabelaAux
            ";

            cmd.Parameters.AddWithValue("@IDDocumentoConferencia", strIDDocumento);

            // An empty hash means nothing is updated afterwards.
            string hash = "";
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // The manual-document date, when there is one, is passed to the hash as the
                    // second date. Otherwise the document's own Data is passed.
                    DateTime dtData = (reader["DocumentoManualData"] == DBNull.Value) ? new DateTime(1900, 1, 1) : Convert.ToDateTime(reader["DocumentoManualData"]);

                    if (dtData == new DateTime(1900, 1, 1))
                        dtData = Convert.ToDateTime(reader["Data"]);

                    // The hash timestamp is rebuilt from the date in Data and the hour, minute and
                    // second in Hora, undoing the split made when the header was inserted.
                    DateTime dataSemHora = Convert.ToDateTime(reader["Data"]);
                    DateTime dataAux = Convert.ToDateTime(reader["Hora"]);
                    // A NULL previous hash reaches GenerateHash as an empty string, because
                    // DBNull.ToString() returns "".
                    hash = ASAFT.GenerateHash(new DateTime(dataSemHora.Year, dataSemHora.Month, dataSemHora.Day, dataAux.Hour, dataAux.Minute, dataAux.Second), dtData, reader["TipoDocumentoSaft"].ToString(), reader["Serie"].ToString(), Convert.ToInt32(reader["NumeroDocumento"]), Convert.ToDecimal(reader["ValorTotal"]), reader["Hash"].ToString());
                }
            }

            // The second statement runs only when a row was read and GenerateHash returned
            // non-empty text.
            if (hash != "")
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE DocumentosConferencias SET Hash=@Hash WHERE IDDocumentoConferencia=@IDDocumentoConferencia";
                cmd.Parameters.AddWithValue("@Hash", hash);
                cmd.Parameters.AddWithValue("@IDDocumentoConferencia", strIDDocumento);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Logs an operation on a document with its own command. The operation is stored as the
        /// enum's integer value and the timestamp is the server's GETDATE().
        /// </summary>
        public static void AddConferenciaLog(SqlConnection myConn, string strIDDocumento, string strUtilizador, Operacao eOperacao, string strMotivo)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = myConn;

            // The reason is cut to its first 100 characters, so a longer text is stored shortened
            // instead of being sent whole.
            if (strMotivo.Length > 100)
                strMotivo = strMotivo.Substring(0, 100);

            cmd.CommandText = "INSERT INTO DocumentosConferenciasLog(IDDocumentoConferencia,Utilizador,Operacao,Motivo,DataHora) VALUES(@IDDocumentoConferencia,@Utilizador,@Operacao,@Motivo,GETDATE())";
            cmd.Parameters.AddWithValue("@IDDocumentoConferencia", strIDDocumento);
            cmd.Parameters.AddWithValue("@Utilizador", strUtilizador);
            cmd.Parameters.AddWithValue("@Operacao", (int)eOperacao);
            cmd.Parameters.AddWithValue("@Motivo", strMotivo);

            cmd.ExecuteNonQuery();
        }
        #endregion
    }


}
