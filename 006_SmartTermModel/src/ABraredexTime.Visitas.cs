/*
 * Handles visitor card reads and terminal events against SQL Server tables. OnRegistarEvento
 * inserts a terminal event row unless an identical one already exists, using the caller's open
 * connection. OnProcessarVisitas and OnColetorVisitas each open their own connection from a
 * connection string and look up the latest visit linked to the card. They return an
 * AResultadoAcesso holding terminal commands and log messages, and write entry, pause and exit
 * times to VisitanteVisita along the way. Both close the connection in finally and rewrap any
 * failure as a plain Exception carrying the original's text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;


namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Requires myConn to be already open; it is neither opened nor closed here. Because the
        /// insert runs only when the lookup finds nothing, reading the same event again never
        /// produces a second row.
        /// </summary>
        public static void OnRegistarEvento(SqlConnection myConn, int nIDTerminal,DateTime dtDataHora, long lCartao, int nTipoEvento, int nIDFuncionario)
        {

            // The duplicate check matches on date, time, padded card, event type and employee but
            // not on terminal, so the same event read from two terminals yields one row.
            SqlCommand cmd = new SqlCommand("SELECT TOP 1 IDEvento FROM TerminaisEventos WHERE Data=@Data AND Hora=@Hora AND Cartao=@Cartao " +
                                    "AND IDTipoEvento=@IDTipoEvento AND IDFuncionario=@IDFuncionario" ,myConn);

            // The SELECT does not use @IDTerminal, but it stays on the command because the INSERT
            // below reuses the same parameter collection.
            cmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            cmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
            // Hora keeps only the time of day on the fixed base date, and the day lives in @Data
            // alone. A read at 14:30:05 is stored as that base date plus 14:30:05.
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            // The card is zero-padded to twelve digits, so 12345 becomes 000000012345. Lookup and
            // insert share this format, so they match each other.
            cmd.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
            cmd.Parameters.AddWithValue("@IDTipoEvento", nTipoEvento);
            cmd.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
           
            // ExecuteScalar returns null when no row matches and DBNull when IDEvento itself is
            // null; both count as no existing event.
            object oIDEvento = cmd.ExecuteScalar();
            if (oIDEvento == null || oIDEvento == DBNull.Value)
            {
                // Reusing cmd lets the parameters added above feed the INSERT. DataInsercao comes
                // from the database clock rather than from dtDataHora.
                cmd.CommandText = "INSERT INTO TerminaisEventos(IDTerminal,Data,Hora,Cartao,IDTipoEvento,IDFuncionario,DataInsercao) " +
                                                "VALUES(@IDTerminal,@Data,@Hora,@Cartao,@IDTipoEvento,@IDFuncionario,GETDATE())";
                cmd.ExecuteNonQuery();
            }
            
        }

        /// <summary>
        /// Decides a visitor card read at terminal t. bVisita becomes true only when the card's
        /// latest visit is still open, meaning it lacks an entry or an exit time. A card with no
        /// visit row, or whose latest visit has both times set, returns bVisita false and no
        /// terminal commands.
        /// </summary>
        public static AResultadoAcesso OnProcessarVisitas(string strConn, long lCartao, DateTime dtAgora, ATerminal t)
        {
            // Lists start empty and bVisita starts false, so every return path hands back non-null
            // lists.
            AResultadoAcesso result = new AResultadoAcesso() { listMensagens = new List<string>(), listTerminais = new List<ATerminalComando>(),bVisita=false };

            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Only the newest visit by IDVisita is considered. TipoVisita is left-joined, so
                // AcessoLivre can be DBNull.
                SqlDataAdapter da = new SqlDataAdapter("SELECT TOP 1 dbo.VisitanteVisita.IDVisita, dbo.VisitanteVisita.IDVisitante, dbo.VisitanteVisita.DataEntradaRecinto, " +
"dbo.VisitanteVisita.Pausa, dbo.TipoVisita.AcessoLivre, dbo.VisitanteVisita.PausaAutorizada,dbo.Visitante.Nome,dbo.VisitanteVisita.DataSaidaRecinto\r\n" +
"FROM            dbo.VisitanteVisita INNER JOIN\r\n" +
"                         dbo.Visita ON dbo.VisitanteVisita.IDVisita = dbo.Visita.IDVisita INNER JOIN\r\n" +
"                         dbo.Visitante ON dbo.VisitanteVisita.IDVisitante = dbo.Visitante.IDVisitante LEFT OUTER JOIN\r\n" +
"                         dbo.TipoVisita ON dbo.Visita.IDTipoVisita = dbo.TipoVisita.IDTipoVisita WHERE NumCartao=@Cartao ORDER BY dbo.Visita.IDVisita DESC", myConn);
                // Here the card is matched as its plain decimal text, without the twelve-digit
                // padding used in OnRegistarEvento.
                da.SelectCommand.Parameters.AddWithValue("@Cartao", lCartao.ToString());
                da.Fill(dt);

                if (dt.Rows.Count > 0)
                {
                    // True while the visit is unfinished. Once both entry and exit are written,
                    // later reads skip everything and return the empty result.
                    if (dt.Rows[0]["DataEntradaRecinto"]==DBNull.Value || dt.Rows[0]["DataSaidaRecinto"] == DBNull.Value)
                    {
                        result.bVisita = true;
                        result.listMensagens.Add("Visitante: " + dt.Rows[0]["Nome"].ToString());
                        if (dt.Rows[0]["DataEntradaRecinto"] == DBNull.Value)
                        {
                            // First entry is accepted only on terminals with Marcacoes 1. On any
                            // other terminal no command is added, and bVisita stays true with just
                            // the name message.
                            if (t.Marcacoes == 1)
                            {
                                result.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoPermitido });

                                SqlCommand cmd = new SqlCommand("UPDATE VisitanteVisita SET DataEntradaRecinto=@DataEntradaRecinto,IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                                cmd.Parameters.AddWithValue("@DataEntradaRecinto", dtAgora);
                                cmd.Parameters.AddWithValue("@IDVisitante", dt.Rows[0]["IDVisitante"]);
                                cmd.Parameters.AddWithValue("@IDVisita", dt.Rows[0]["IDVisita"]);
                                cmd.Parameters.AddWithValue("@IDZonaAcesso", t.IDZonaAcesso);
                                cmd.ExecuteNonQuery();
                                // Sets the visit's IDEstadoVisita to 2 on first entry, with the ID
                                // concatenated from the row just read.
                                new SqlCommand("UPDATE Visita SET IDEstadoVisita=2 WHERE IDVisita=" + dt.Rows[0]["IDVisita"], myConn).ExecuteNonQuery();

                                result.listMensagens.Add("Entrada do recinto do Cartão Visita " + lCartao.ToString() + " no terminal " + t.Nome);
                            }
                        }
                        else
                        {
                            bool bAcessoLivre;
                            // Null flags default to false, so a missing value never selects the
                            // free-access or pause path.
                            bool bPausa = (dt.Rows[0]["Pausa"] != DBNull.Value) ? Convert.ToBoolean(dt.Rows[0]["Pausa"]) : false;
                            bool bPausaAutorizada = (dt.Rows[0]["PausaAutorizada"] != DBNull.Value) ? Convert.ToBoolean(dt.Rows[0]["PausaAutorizada"]) : false;
                            bAcessoLivre = (dt.Rows[0]["AcessoLivre"] != DBNull.Value) ? Convert.ToBoolean(dt.Rows[0]["AcessoLivre"]) : false;

                            // Visitors with free access or an authorised pause move in and out by
                            // toggling Pausa. Everyone else can only leave through a finalising
                            // terminal in the else branch.
                            if (bAcessoLivre || bPausaAutorizada)
                            {
                                DateTime dtEntrada = (dt.Rows[0]["DataEntradaRecinto"] == DBNull.Value) ? new DateTime(1900,1,1) : Convert.ToDateTime(dt.Rows[0]["DataEntradaRecinto"]);
                                // Pausing and returning are limited to the day of first entry. For
                                // example, entry at 18:00 one day and a read at 08:00 the next
                                // have different dates, so the read is denied and returns early.
                                // The finally block still closes the connection.
                                if (dtEntrada.Date != dtAgora.Date)
                                {
                                    result.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                    result.listMensagens.Add("Acesso negado ao Cartão Visita " + lCartao.ToString() + " no terminal " + t.Nome);
                                    return result;
                                }

                                // Pausa true means the visitor is out, so this read is a return.
                                // It is accepted only on Marcacoes 1 and clears the pause.
                                if (bPausa)
                                {
                                    if (t.Marcacoes == 1)
                                    {                                        
                                        result.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoPermitido });
                                        SqlCommand cmd = new SqlCommand("UPDATE VisitanteVisita SET Pausa=0,IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                                        cmd.Parameters.AddWithValue("@IDVisitante", dt.Rows[0]["IDVisitante"]);
                                        cmd.Parameters.AddWithValue("@IDVisita", dt.Rows[0]["IDVisita"]);
                                        cmd.Parameters.AddWithValue("@IDZonaAcesso", t.IDZonaAcesso);
                                        cmd.ExecuteNonQuery();
                                        result.listMensagens.Add("Entrada do recinto do Cartão Visita " + lCartao.ToString() + " no terminal " + t.Nome);
                                    }
                                }
                                else
                                {
                                    // Pausa false means the visitor is inside. A read on a
                                    // Marcacoes 2 terminal sets the pause and DataPausa without
                                    // writing DataSaidaRecinto, so the visit stays open.
                                    if (t.Marcacoes == 2)
                                    {                                        
                                        result.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoPermitido });
                                        SqlCommand cmd = new SqlCommand("UPDATE VisitanteVisita SET Pausa=1, DataPausa=@DataPausa,IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                                        cmd.Parameters.AddWithValue("@IDVisitante", dt.Rows[0]["IDVisitante"]);
                                        cmd.Parameters.AddWithValue("@IDVisita", dt.Rows[0]["IDVisita"]);
                                        cmd.Parameters.AddWithValue("@DataPausa", dtAgora);
                                        cmd.Parameters.AddWithValue("@IDZonaAcesso", t.IDZonaAcesso);
                                        cmd.ExecuteNonQuery();
                                        result.listMensagens.Add("Saída do recinto do Cartão Visita " + lCartao.ToString() + " no terminal " + t.Nome);
                                    }
                                }
                            }
                            else // if (bAcessoLivre || bPausaAutorizada)
                            {
                                // A final exit needs a Marcacoes 2 terminal with FinalizarVisita
                                // set; on any other terminal nothing is added.
                                if(t.Marcacoes==2 && t.FinalizarVisita)
                                {
                                    result.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoPermitido });
                                    result.listMensagens.Add("Saída do recinto do Cartão Visita " + lCartao.ToString() + " no terminal " + t.Nome);

                                    // The count is taken before the update below. A count of 1
                                    // means this visitor is the last one in the visit still
                                    // without an exit time. Counting after the update would return
                                    // 0 in that case, and the visit would never be closed.
                                    object oNumSaida = new SqlCommand("SELECT COUNT(*) FROM VisitanteVisita WHERE DataSaidaRecinto IS NULL AND IDVisita=" + dt.Rows[0]["IDVisita"], myConn).ExecuteScalar();

                                    SqlCommand cmd = new SqlCommand("UPDATE VisitanteVisita SET DataSaidaRecinto=@DataSaidaRecinto,IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                                    cmd.Parameters.AddWithValue("@DataSaidaRecinto", dtAgora);
                                    cmd.Parameters.AddWithValue("@IDVisita", dt.Rows[0]["IDVisita"]);
                                    cmd.Parameters.AddWithValue("@IDVisitante", dt.Rows[0]["IDVisitante"]);
                                    cmd.Parameters.AddWithValue("@IDZonaAcesso", t.IDZonaAcesso);
                                    cmd.ExecuteNonQuery();

                                    if (Convert.ToInt32(oNumSaida) == 1)
                                    {
                                        // Closes the whole visit with IDEstadoVisita 5 and
                                        // DataFim. For example, with two visitors the first exit
                                        // counts 2 and skips this step; the second counts 1 and
                                        // runs it.
                                        SqlCommand cmdFinish = new SqlCommand($"UPDATE Visita SET IDEstadoVisita=5,DataFim=@DataFim WHERE IDVisita={ dt.Rows[0]["IDVisita"]}", myConn);
                                        cmdFinish.Parameters.AddWithValue("@DataFim", dtAgora);
                                        cmdFinish.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The new Exception's message is the original's full text including its stack
                // trace, so callers can no longer catch by the original exception type.
                throw new Exception(ex.ToString());
            }
            finally
            {
                // Runs on every path, including the early return, so the connection opened here is
                // always closed.
                myConn.Close();
            }

            return result;
        }

        /// <summary>
        /// Handles a card dropped into a collecting terminal. The card must belong to the newest
        /// visit with IDEstadoVisita 3 or 4 and AutorizadoASair set; otherwise the result is empty
        /// with bVisita false.
        /// </summary>
        public static AResultadoAcesso OnColetorVisitas(string strConn, long lCartao, DateTime dtAgora, ATerminal t)
        {
            AResultadoAcesso result = new AResultadoAcesso() { listMensagens = new List<string>(), listTerminais = new List<ATerminalComando>(), bVisita = false };

            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // The card number goes into the SQL text as its unpadded decimal digits, matching
                // the format used in OnProcessarVisitas.
                SqlDataAdapter da = new SqlDataAdapter("SELECT TOP 1 dbo.VisitanteVisita.IDVisita,dbo.VisitanteVisita.IDVisitante FROM dbo.VisitanteVisita INNER JOIN " +
"dbo.Visita ON dbo.VisitanteVisita.IDVisita = dbo.Visita.IDVisita\r\n" +
"WHERE (dbo.Visita.IDEstadoVisita IN " +
"(3,4)) AND (dbo.VisitanteVisita.NumCartao = '"+lCartao+"') AND (dbo.VisitanteVisita.AutorizadoASair = 1) ORDER BY dbo.Visita.IDVisita DESC", myConn);
                da.Fill(dt);

                if (dt.Rows.Count > 0)
                {
                    result.bVisita = true;
                    {
                        result.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoPermitido });
                        result.listMensagens.Add("Recolhido o cartão " + lCartao.ToString() + " com o IDVisita=" + dt.Rows[0]["IDVisita"] + " no terminal " + t.Nome);

                        // When no alternative address is set, t still gets AcessoPermitido, but no
                        // exit time is written and no second terminal is opened.
                        if (t.EnderecoAlternativo != "")
                        {
                            List<ATerminal> terms = new List<ATerminal>();
                            int nIDTerminalGerador = 0;
                            // EnderecoAlternativo names the terminal to open after collecting.
                            // Digits are read as an IDTerminal, so "12" gives WHERE IDTerminal=12.
                            // Any other text is matched against Endereco with single quotes
                            // doubled, so a'b becomes a''b.
                            if (int.TryParse(t.EnderecoAlternativo, out nIDTerminalGerador))
                            {
                                terms = GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminalGerador);
                            }
                            else
                            {
                                terms = GetTerminais(myConn, "WHERE Endereco='" + (t.EnderecoAlternativo ?? "").Replace("'", "''") + "'");
                            }

                            // Only the first matching terminal gets the open command. If none
                            // match, the card is still accepted at t, but the exit is not
                            // recorded.
                            if (terms.Count > 0)
                            {
                                result.listTerminais.Add(new ATerminalComando() { term = terms[0], cmd = Comandos.AcessoPermitido });
                                result.listMensagens.Add("Saída do recinto do Cartão Visita " + lCartao.ToString() + " no terminal " + t.Nome);

                                // The same count-before-update rule as in OnProcessarVisitas
                                // applies: a count of 1 means this exit finishes the visit.
                                object oNumSaida = new SqlCommand("SELECT COUNT(*) FROM VisitanteVisita WHERE DataSaidaRecinto IS NULL AND IDVisita=" + dt.Rows[0]["IDVisita"], myConn).ExecuteScalar();

                                // IDZonaAcesso comes from the collecting terminal t, not from the
                                // terminal being opened.
                                SqlCommand cmd = new SqlCommand("UPDATE VisitanteVisita SET DataSaidaRecinto=@DataSaidaRecinto,IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                                cmd.Parameters.AddWithValue("@DataSaidaRecinto", dtAgora);
                                cmd.Parameters.AddWithValue("@IDVisita", dt.Rows[0]["IDVisita"]);
                                cmd.Parameters.AddWithValue("@IDVisitante", dt.Rows[0]["IDVisitante"]);
                                cmd.Parameters.AddWithValue("@IDZonaAcesso", t.IDZonaAcesso);
                                cmd.ExecuteNonQuery();

                                if (Convert.ToInt32(oNumSaida) == 1)
                                {
                                    SqlCommand cmdFinish = new SqlCommand($"UPDATE Visita SET IDEstadoVisita=5,DataFim=@DataFim WHERE IDVisita={ dt.Rows[0]["IDVisita"]}", myConn);
                                    cmdFinish.Parameters.AddWithValue("@DataFim", dtAgora);
                                    cmdFinish.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rewraps the error the same way as OnProcessarVisitas, so callers see only a
                // plain Exception.
                throw new Exception(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }

            return result;
        }
    }
}
