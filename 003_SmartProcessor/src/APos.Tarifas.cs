/*
 * These are static data-access helpers of APos for a point-of-sale screen, each run on a
 * SqlConnection the caller has already opened. ProcessarFechoCaixaDiario closes pending titles and
 * cash lines of the login's sale point into a new Caixas record. The other methods return
 * DataTables for a selection grid that share the columns ID, PedirPais, Descricao, Cor, Tooltip,
 * Valor, Desconto, Foto and Badge, using SQL literals where a column has no data. For any user
 * other than "Administrador", each query joins a profile table and filters by @IDPerfil.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace SmartProcessor
{
    public partial class APos
    {
        /// <summary>
        /// Fecha os titulos e caixas linhas de POS que não estão ligados a nenhum caixa e actualiza a data de último fecho dos utilizadores (data para forçar o connect de todos os postos de venda iguais ao utilizador actual), 
        /// </summary>
        ///<returns>Retorna o ID do novo caixa criado</returns>
        public static int ProcessarFechoCaixaDiario(SqlConnection myConn, Dictionary<string, object> dicLogin, DateTime? dtFim)
        {
            // dtNow is the close timestamp written to the new cash record and to each title. When
            // dtFim is given, it replaces the current time.
            DateTime dtNow = DateTime.Now;
            string strCond = "";
            if (dtFim != null)
            {
                strCond = " AND Data<=@Fim";
                dtNow = dtFim.Value;
            }
            DataTable tbTitulos = new DataTable();
            // A title counts as pending when NumCaixa is NULL or 0, because ISNULL maps NULL to 0.
            SqlDataAdapter dat = new SqlDataAdapter("SELECT IDTitulo FROM dbo.Titulos WHERE ISNULL(NumCaixa,0)=0 AND PontoVenda=@PontoVenda" + strCond, myConn);
            dat.SelectCommand.Parameters.AddWithValue("@PontoVenda", dicLogin["PontoVenda"]);
            dat.SelectCommand.Parameters.AddWithValue("@Fim", dtFim != null ? dtFim.Value : DateTime.Today);
            dat.Fill(tbTitulos);

            DataTable tbArtigos = new DataTable();
            // A cash line counts as pending only when IDCaixa is exactly 0. Unlike titles, a NULL
            // IDCaixa does not match.
            SqlDataAdapter dat2 = new SqlDataAdapter("SELECT IDCaixaLinha FROM dbo.CaixasLinhas WHERE IDCaixa=0 AND PontoVenda=@PontoVenda" + strCond, myConn);
            dat2.SelectCommand.Parameters.AddWithValue("@PontoVenda", dicLogin["PontoVenda"]);
            dat2.SelectCommand.Parameters.AddWithValue("@Fim", dtFim != null ? dtFim.Value : DateTime.Today);
            dat2.Fill(tbArtigos);

            // When nothing is pending, no Caixas row is created and the method returns 0. Callers
            // can therefore read 0 as "no close took place".
            if (tbTitulos.Rows.Count > 0 || tbArtigos.Rows.Count > 0)
            {
                // One command object is reused for every statement. Each time the text changes,
                // Parameters.Clear runs first, so parameters from the previous statement are never
                // sent along.
                SqlCommand command = new SqlCommand("", myConn);

                //Criar novo caixa
                command.CommandText = "INSERT INTO Caixas(IDUtilizador,FechadoPor,DataFecho) VALUES(@IDUtilizador,@FechadoPor,@DataFecho);SELECT @@IDENTITY";
                command.Parameters.AddWithValue("@IDUtilizador", dicLogin["IDUtilizador"]);
                command.Parameters.AddWithValue("@FechadoPor", dicLogin["Nome"]);
                command.Parameters.AddWithValue("@DataFecho", dtNow);
                // The batch ends in SELECT @@IDENTITY, so ExecuteScalar returns the identity just
                // generated on this connection's session. That value, a SQL numeric boxed as an
                // object, becomes the new cash ID for every update below.
                object idCaixa = command.ExecuteScalar();

                // Titles are updated one at a time by IDTitulo. Each gets the cash ID, the close
                // time dtNow and the user's Nome, and Sync is reset to 0.
                foreach (DataRow r in tbTitulos.Rows)
                {
                    command.Parameters.Clear();
                    command.CommandText = "UPDATE Titulos SET NumCaixa=@NumCaixa, DataFecho=@DataFecho, FechadoPor=@FechadoPor, Sync=0 WHERE IDTitulo=@IDTitulo";
                    command.Parameters.AddWithValue("@NumCaixa", idCaixa);
                    command.Parameters.AddWithValue("@IDTitulo", r["IDTitulo"]);
                    command.Parameters.AddWithValue("@DataFecho", dtNow);
                    command.Parameters.AddWithValue("@FechadoPor", dicLogin["Nome"]);
                    command.ExecuteNonQuery();
                }
                // Cash lines only receive the cash ID; no close date or closer name is stored on
                // them.
                foreach (DataRow r in tbArtigos.Rows)
                {
                    command.Parameters.Clear();
                    command.CommandText = "UPDATE CaixasLinhas SET IDCaixa=@IDCaixa WHERE IDCaixaLinha=@IDCaixaLinha";
                    command.Parameters.AddWithValue("@IDCaixa", idCaixa);
                    command.Parameters.AddWithValue("@IDCaixaLinha", r["IDCaixaLinha"]);
                    command.ExecuteNonQuery();
                }
                // The user record gets the new cash number and a last-close date. That date is
                // today's date from DateTime.Now, not dtNow. So closing with a past dtFim still
                // records today, e.g. dtFim 2 days ago still writes the current date.
                command.Parameters.Clear();
                command.CommandText = "UPDATE Utilizadores SET DataUltimoFecho=@DataUltimoFecho, NumCaixa=@NumCaixa WHERE IDUtilizador=@IDUtilizador";
                command.Parameters.AddWithValue("@DataUltimoFecho", DateTime.Now.Date);
                command.Parameters.AddWithValue("@NumCaixa", idCaixa);
                command.Parameters.AddWithValue("@IDUtilizador", dicLogin["IDUtilizador"]);
                command.ExecuteNonQuery();
                // Convert.ToInt32 turns the numeric @@IDENTITY value into the int that is
                // returned.
                return Convert.ToInt32(idCaixa);
            }
            else
                return 0;
        }

        public static DataTable GetEventos(SqlConnection myConn, int nIDEntidade, string strUtilizador, int nIDPerfil)
        {
            string strSQL = "SELECT IDEvento AS ID, NULL AS PedirPais, Descricao, '' AS Tooltip, NULL AS Valor, 0 AS Desconto, Fotografia AS Foto, 'none' AS Cor, NULL AS Badge " +
                "\r\nFROM Eventos WHERE Ativo = 1 AND IDEntidade = " + nIDEntidade + " AND IDTipoEvento IS NOT NULL AND DataInicio <= GETDATE() AND DataFim>= GETDATE() ORDER BY Descricao";

            // The check is an exact, case-sensitive string comparison. Any other name, including
            // null, gets the query restricted to events linked to the profile in PerfisEventos.
            if (strUtilizador != "Administrador")
                strSQL = "SELECT Eventos.IDEvento AS ID, NULL AS PedirPais, Descricao, '' AS Tooltip, NULL AS Valor, 0 AS Desconto, Fotografia AS Foto, 'none' AS Cor, NULL AS Badge " +
                    "\r\nFROM Eventos INNER JOIN dbo.PerfisEventos ON dbo.Eventos.IDEvento = dbo.PerfisEventos.IDEvento " +
                    "\r\nWHERE Eventos.Ativo = 1 AND Eventos.IDEntidade = " + nIDEntidade + " AND Eventos.IDTipoEvento IS NOT NULL AND Eventos.DataInicio <= GETDATE() AND Eventos.DataFim>= GETDATE() AND IDPerfil=@IDPerfil ORDER BY Eventos.Descricao";

            DataTable dt = new DataTable();
            SqlDataAdapter dat = new SqlDataAdapter(strSQL, myConn);
            dat.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
            dat.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Returns the tariffs of an event that are valid at dtDataHora; bTarifasPorData tells the
        /// caller which of two row shapes came back. A missing Tipo is treated as 'S' by ISNULL.
        /// ValidadeHoraInicio = 1900-01-01 acts as "no start-hour limit"; otherwise the stored hour
        /// must be at or after the current hour. Non-administrators get rows sorted by
        /// ValidadeHoraInicio, then description.
        /// </summary>
        public static DataTable GetTarifas(SqlConnection myConn, int nIDEvento, string strUtilizador, int nIDPerfil, DateTime dtDataHora, out bool bTarifasPorData)
        {
            bTarifasPorData = false;
            string strSQL = "SELECT dbo.Tarifas.IDTarifa AS ID, NULL AS PedirPais, dbo.Tarifas.Descricao, ISNULL(dbo.Tarifas.Cor, 'none') AS Cor, '' AS Tooltip, NULL AS Valor, 0 AS Desconto, Fotografia AS Foto, NULL AS Badge, NULL AS IDTarifaSessao, NULL AS HoraInicio\r\n" +
            "FROM  dbo.Tarifas INNER JOIN  dbo.Eventos ON dbo.Tarifas.IDEvento = dbo.Eventos.IDEvento WHERE (dbo.Tarifas.IDEvento = @IDEvento) AND (Ativa = 1) AND ISNULL(Tipo,'S')='S' AND ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data AND (ValidadeHoraInicio>=@Hora OR ValidadeHoraInicio='1900-1-1')"+
                "  ORDER BY Descricao";

            if (strUtilizador != "Administrador")
                strSQL = "SELECT dbo.Tarifas.IDTarifa AS ID, NULL AS PedirPais, dbo.Tarifas.Descricao, ISNULL(dbo.Tarifas.Cor, 'none') AS Cor, '' AS Tooltip, NULL AS Valor, 0 AS Desconto, dbo.Eventos.Fotografia AS Foto, NULL AS Badge, NULL " +
                         "\r\n AS IDTarifaSessao, NULL AS HoraInicio FROM dbo.Tarifas INNER JOIN" +
                         "\r\n dbo.Eventos ON dbo.Tarifas.IDEvento = dbo.Eventos.IDEvento INNER JOIN" +
                         "\r\n dbo.PerfisTarifas ON dbo.Tarifas.IDTarifa = dbo.PerfisTarifas.IDTarifa WHERE (dbo.Tarifas.IDEvento = @IDEvento) AND (Ativa = 1) AND ISNULL(Tipo,'S')='S' AND IDPerfil=@IDPerfil" +
                    "\r\nAND ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data AND (ValidadeHoraInicio>=@Hora OR ValidadeHoraInicio='1900-1-1') ORDER BY ValidadeHoraInicio,Descricao";

            // The event's TarifasPorData flag is read by a separate scalar query. If no event row
            // exists, the result is null and the flag stays false, keeping the plain tariff query.
            object oTarifasPorData = new SqlCommand("SELECT ISNULL(TarifasPorData,0) FROM Eventos WHERE IDEvento=" + nIDEvento, myConn).ExecuteScalar();
            if (oTarifasPorData != null && oTarifasPorData != DBNull.Value && Convert.ToBoolean(oTarifasPorData))
            {
                bTarifasPorData = true;
                // In per-session mode, each row is one tariff session. ID becomes the string
                // "IDTarifa|IDTarifaSessao", e.g. "12|3", instead of an int. Descricao gets the
                // session start as HH:mm (style 108 cut to 5 characters), e.g. "Adulto 14:30".
                // Lotacao uses the session capacity, falling back to the tariff's. Emitidos sums
                // Saldo of non-deleted titles for that session on @Data. The weekday filter uses
                // DayOfWeek.ToString(), e.g. "Monday", as a column name. Only sessions starting at
                // or after the current time are returned.
                strSQL = "SELECT CAST(dbo.Tarifas.IDTarifa AS nvarchar) + '|' + CAST(dbo.TarifasSessoes.IDTarifaSessao AS nvarchar) AS ID, NULL AS PedirPais, dbo.Tarifas.Descricao + ' ' + CONVERT(nvarchar(5), dbo.TarifasSessoes.HoraInicio, 108) AS Descricao, ISNULL(dbo.Tarifas.Cor, 'none') AS Cor, \r\n                         '' AS Tooltip, NULL AS Valor, 0 AS Desconto, Fotografia AS Foto, NULL AS Badge, ISNULL(dbo.TarifasSessoes.Lotacao, dbo.Tarifas.Lotacao) AS Lotacao,\r\n                             (SELECT SUM(Saldo) FROM dbo.Titulos WHERE (IDTarifa = dbo.Tarifas.IDTarifa) AND (IDTarifaSessao = dbo.TarifasSessoes.IDTarifaSessao) AND (Eliminado = 0) AND (DataSessao = @Data)) AS Emitidos\r\n"+
                    " FROM dbo.Tarifas INNER JOIN  dbo.Eventos ON dbo.Tarifas.IDEvento = dbo.Eventos.IDEvento INNER JOIN\r\n                         dbo.TarifasSessoes ON dbo.Tarifas.IDTarifa = dbo.TarifasSessoes.IDTarifa " +
                "\r\nWHERE (dbo.Tarifas.IDEvento = @IDEvento) AND (Ativa = 1) AND ISNULL(Tipo,'S')='S' AND ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data AND (ValidadeHoraInicio>=@Hora OR ValidadeHoraInicio='1900-1-1') " +
                "\r\nAND " + dtDataHora.DayOfWeek.ToString() + "=1 AND dbo.TarifasSessoes.HoraInicio>=@Hora ORDER BY Descricao";
                if (strUtilizador != "Administrador")
                    strSQL = "SELECT CAST(dbo.Tarifas.IDTarifa AS nvarchar) + '|' + CAST(dbo.TarifasSessoes.IDTarifaSessao AS nvarchar) AS ID, NULL AS PedirPais, dbo.Tarifas.Descricao + ' ' + CONVERT(nvarchar(5), dbo.TarifasSessoes.HoraInicio, 108) AS Descricao, ISNULL(dbo.Tarifas.Cor, 'none') AS Cor, \r\n                         '' AS Tooltip, NULL AS Valor, 0 AS Desconto, Fotografia AS Foto, NULL AS Badge, ISNULL(dbo.TarifasSessoes.Lotacao, dbo.Tarifas.Lotacao) AS Lotacao,\r\n                             (SELECT SUM(Saldo) FROM dbo.Titulos WHERE (IDTarifa = dbo.Tarifas.IDTarifa) AND (IDTarifaSessao = dbo.TarifasSessoes.IDTarifaSessao) AND (Eliminado = 0) AND (DataSessao = @Data)) AS Emitidos FROM dbo.Tarifas " +
                        "\r\nINNER JOIN  dbo.Eventos ON dbo.Tarifas.IDEvento = dbo.Eventos.IDEvento INNER JOIN" +
                         "\r\n dbo.TarifasSessoes ON dbo.Tarifas.IDTarifa = dbo.TarifasSessoes.IDTarifa INNER JOIN dbo.PerfisTarifas ON dbo.Tarifas.IDTarifa = dbo.PerfisTarifas.IDTarifa " +
                        "\r\nWHERE (dbo.Tarifas.IDEvento = @IDEvento) AND (Ativa = 1) AND ISNULL(Tipo,'S')='S' AND IDPerfil=@IDPerfil" +
                        "\r\nAND ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data AND (ValidadeHoraInicio>=@Hora OR ValidadeHoraInicio='1900-1-1') AND " + dtDataHora.DayOfWeek.ToString() + "=1 AND dbo.TarifasSessoes.HoraInicio>=@Hora ORDER BY ValidadeHoraInicio,Descricao";
            }

            DataTable dt = new DataTable();
            SqlDataAdapter dat = new SqlDataAdapter(strSQL, myConn);
            dat.SelectCommand.Parameters.AddWithValue("@IDEvento", nIDEvento);
            dat.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
            dat.SelectCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            // The time of day is placed on 1900-01-01 so it compares with hour values stored as
            // datetimes on that base date. For example, 14:30 on any day becomes 1900-01-01 14:30.
            dat.SelectCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            
            dat.Fill(dt);

            // Only the per-session query has Lotacao and Emitidos columns, so this pass runs only
            // in that mode.
            if (bTarifasPorData)
            {
                //Calcula vagas e ocupação para o lugar marcado
                foreach (DataRow r in dt.Rows)
                {
                    int nLotacao = r["Lotacao"] == DBNull.Value ? 0 : Convert.ToInt32(r["Lotacao"]);
                    // Rows with no capacity or capacity 0 are skipped. Their Badge stays NULL and
                    // Desconto stays 0, and no division by zero occurs.
                    if (nLotacao > 0)
                    {
                        int nVendidos = r["Emitidos"] == DBNull.Value ? 0 : Convert.ToInt32(r["Emitidos"]);
                        // Badge holds the remaining places and Desconto is reused for the
                        // occupancy percentage. With Lotacao 50 and Emitidos 20, Badge is 30 and
                        // Desconto is 20/50*100 = 40. Badge goes negative if more were sold than
                        // capacity.
                        r["Badge"] = (nLotacao - nVendidos);
                        r["Desconto"] = (float)nVendidos / (float)nLotacao * 100f;
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns product tariffs (Tipo 'P') valid on the given date. A synthetic "search product"
        /// entry with ID 0 is always added first. The table schema is built by hand so that row can
        /// be added before Fill; Fill then appends query rows, matching columns by name, so the
        /// AddRange order need not follow the SELECT order.
        /// </summary>
        public static DataTable GetTarifasProdutos(SqlConnection myConn, string strUtilizador, int nIDPerfil, DateTime dtDataHora)
        {
            string strSQL = "SELECT dbo.Tarifas.IDTarifa AS ID, NULL AS PedirPais, Descricao, ISNULL(Cor,'none') AS Cor, '' AS Tooltip, NULL AS Valor, 0 AS Desconto, CAST(NULL AS Image) AS Foto, NULL AS Badge" +
                "\r\nFROM  dbo.Tarifas WHERE (Ativa = 1) AND ISNULL(Tipo,'S')='P' AND ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data ORDER BY Descricao";

            if (strUtilizador != "Administrador")
                strSQL = "SELECT dbo.Tarifas.IDTarifa AS ID, NULL AS PedirPais, Descricao, ISNULL(Cor,'none') AS Cor, '' AS Tooltip, NULL AS Valor, 0 AS Desconto, CAST(NULL AS Image) AS Foto, NULL AS Badge" +
                        "\r\nFROM dbo.Tarifas INNER JOIN dbo.PerfisTarifas ON dbo.Tarifas.IDTarifa = dbo.PerfisTarifas.IDTarifa WHERE (Ativa = 1) AND ISNULL(Tipo,'S')='P' AND IDPerfil=@IDPerfil "+
                "\r\nAND ValidadeDataInicio<=@Data AND ValidadeDataFim>=@Data ORDER BY ValidadeHoraInicio,Descricao";

            DataTable dt = new DataTable();
            DataColumn IDColumn = new DataColumn("ID", typeof(int));
            DataColumn PedirPaextColumn = new DataColumn("PedirPais", typeof(bool));
            DataColumn DescricaoColumn = new DataColumn("Descricao", typeof(string));
            DataColumn CorColumn = new DataColumn("Cor", typeof(string));
            CorColumn.DefaultValue = "none";
            DataColumn TooltipColumn = new DataColumn("Tooltip", typeof(string));
            DataColumn ValorColumn = new DataColumn("Valor", typeof(decimal));
            DataColumn DescontoColumn = new DataColumn("Desconto", typeof(decimal));
            DataColumn FotoColumn = new DataColumn("Foto", typeof(byte[]));
            DataColumn BadgeColumn = new DataColumn("Badge", typeof(int));
            PedirPaextColumn.DefaultValue = null;
            FotoColumn.DefaultValue = null;
            BadgeColumn.DefaultValue = null;
            DescontoColumn.DefaultValue = (decimal)0;
            // Cor defaults to "none" and Desconto to 0 for the synthetic row. The other columns
            // stay empty unless set below.
            dt.Columns.AddRange(new DataColumn[] { IDColumn, DescricaoColumn, CorColumn, TooltipColumn, ValorColumn, DescontoColumn, FotoColumn, BadgeColumn, PedirPaextColumn });

            // Because this row is added before Fill, it stays first whatever ORDER BY the query
            // uses. Callers can recognise it by ID 0.
            DataRow r=dt.NewRow();
            r["ID"] = 0; r["Descricao"] =ASmartProcessorObjects.GetString("Procurar_produto");
            dt.Rows.Add(r);
            object image = ASmartProcessorObjects.GetImage("procurar192");
            // GetImage may return null; in that case the search row simply has no Foto.
            if(image != null)
            {
                using (System.Drawing.Image img = (System.Drawing.Image)image)
                {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        // The image is saved in its own RawFormat, so the stored bytes keep the
                        // resource's original encoding.
                        img.Save(ms, img.RawFormat);
                        r["Foto"] = ms.ToArray();
                    }
                }
            }
            // @Hora is added here, but neither query text references it; only @Data and, for
            // non-administrators, @IDPerfil are used.
            SqlDataAdapter dat = new SqlDataAdapter(strSQL, myConn);
            dat.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
            dat.SelectCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            dat.SelectCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            dat.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Returns the lines of one tariff, one per ticket type, with its price. Desconto comes
        /// from the first active discount linked to the ticket type whose Inicio..Fim contains
        /// GETDATE(). If there is none, it falls back to the type's own Desconto, then to 0. TOP 1
        /// has no ORDER BY, so when several discounts apply, which one is used is not fixed. Cor
        /// falls back from ticket type to tariff to 'none'.
        /// </summary>
        public static DataTable GetTarifasLinhas(SqlConnection myConn, int nIDTarifa, string strUtilizador, int nIDPerfil)
        {
            string strSQL = "SELECT dbo.TarifasLinhas.IDTarifaLinha AS ID, ISNULL(dbo.TiposTitulo.PedirPais,0) AS PedirPais, dbo.TiposTitulo.Descricao, ISNULL(dbo.TiposTitulo.Cor, ISNULL(dbo.Tarifas.Cor, 'none')) AS Cor, '' AS Tooltip, ISNULL(dbo.TarifasLinhas.Valor,0) AS Valor, \r\n" +
                "ISNULL((SELECT TOP 1 dbo.Descontos.Valor\r\nFROM            dbo.Descontos INNER JOIN\r\n                         dbo.DescontosTiposTitulo ON dbo.Descontos.IDDesconto = dbo.DescontosTiposTitulo.IDDesconto\r\n" +
                "WHERE        (dbo.Descontos.Ativo = 1) AND (GETDATE() BETWEEN dbo.Descontos.Inicio AND dbo.Descontos.Fim) AND (dbo.DescontosTiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo)), ISNULL(dbo.TiposTitulo.Desconto,0)) AS Desconto, NULL AS Badge" +
                "\r\nFROM            dbo.TarifasLinhas INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN\r\n                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa WHERE dbo.TarifasLinhas.IDTarifa=@IDTarifa ORDER BY dbo.TiposTitulo.Descricao";

            // Non-administrators only see ticket types linked to their profile through
            // PerfisTiposTitulo.
            if (strUtilizador != "Administrador")
                strSQL = "SELECT        dbo.TarifasLinhas.IDTarifaLinha AS ID,  ISNULL(dbo.TiposTitulo.PedirPais,0) AS PedirPais, dbo.TiposTitulo.Descricao, ISNULL(dbo.TiposTitulo.Cor, ISNULL(dbo.Tarifas.Cor, 'none')) AS Cor, '' AS Tooltip, ISNULL(dbo.TarifasLinhas.Valor,0) AS Valor, \r\n" +
                    "ISNULL((SELECT TOP 1 dbo.Descontos.Valor\r\nFROM            dbo.Descontos INNER JOIN\r\n                         dbo.DescontosTiposTitulo ON dbo.Descontos.IDDesconto = dbo.DescontosTiposTitulo.IDDesconto\r\n" +
                    "WHERE        (dbo.Descontos.Ativo = 1) AND (GETDATE() BETWEEN dbo.Descontos.Inicio AND dbo.Descontos.Fim) AND (dbo.DescontosTiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo)), ISNULL(dbo.TiposTitulo.Desconto,0)) AS Desconto, NULL AS Badge" +
                    "\r\nFROM            dbo.TarifasLinhas INNER JOIN\r\n                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN\r\n                         dbo.PerfisTiposTitulo ON dbo.TiposTitulo.IDTipoTitulo = dbo.PerfisTiposTitulo.IDTipoTitulo INNER JOIN\r\n                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa WHERE dbo.TarifasLinhas.IDTarifa = @IDTarifa AND IDPerfil=@IDPerfil ORDER BY dbo.TiposTitulo.Descricao";

            DataTable dt = new DataTable();
            SqlDataAdapter dat = new SqlDataAdapter(strSQL, myConn);
            dat.SelectCommand.Parameters.AddWithValue("@IDTarifa", nIDTarifa);
            dat.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
            dat.Fill(dt);

            // Foto is added after Fill because the query returns no image. Every row, and any row
            // added later through the column default, gets the same ticket192 image bytes.
            DataColumn FotoColumn = dt.Columns.Add("Foto", typeof(byte[]));
            byte[] oFoto = null;
            using (System.Drawing.Image img = (System.Drawing.Image)ASmartProcessorObjects.GetImage("ticket192"))
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    img.Save(ms, img.RawFormat);
                    oFoto = ms.ToArray();
                }
            }
            FotoColumn.DefaultValue = oFoto;
            // The default only applies to rows created after it is set, so rows already filled are
            // assigned explicitly here.
            foreach (DataRow r in dt.Rows)
                r["Foto"] = oFoto;
            return dt;
        }
    }
}
