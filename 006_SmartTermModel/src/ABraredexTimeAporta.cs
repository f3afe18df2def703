/*
 * Data-access helpers over SQL Server for card terminals. They read the latest access marking for
 * a card, count employees and visitors currently inside, load entity, location and cost-centre
 * lists, maintain the links between terminals and locations or cost centres, and record visitor,
 * assembly and vehicle readings. Methods that take a SqlConnection use the caller's connection as
 * given. Methods that take a connection string open their own connection, close it in finally, and
 * rethrow any failure as a new Exception whose message is the original's full text. The vehicle
 * card handler is the main flow: it resolves the card to a vehicle, filters repeated reads using
 * dictionaries kept across calls, checks entry/exit alternation in the access zone, picks which
 * terminals get an open command, and inserts the markings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Returns the Tipo of the newest access marking for the card among terminals in the given
        /// access zone. Rows are ordered by date, time and then marking ID, so two markings with
        /// the same timestamp resolve to the higher ID. Terminals with no zone count as zone 0, so
        /// passing 0 matches them. A null card is sent as "". When no row matches, ExecuteScalar
        /// yields null, and concatenating it with "" returns an empty string.
        /// </summary>
        public static string GetUltimaMarcacaoAcesso(SqlConnection myConn, int nIDZonaAcesso, string strCartao)
        {
            SqlCommand cmd = new SqlCommand(@"SELECT TOP 1 dbo.TerminaisMarcacoesAcesso.Tipo FROM dbo.TerminaisMarcacoesAcesso INNER JOIN dbo.Terminais ON 
                dbo.TerminaisMarcacoesAcesso.IDTerminal = dbo.Terminais.IDTerminal WHERE ISNULL(dbo.Terminais.IDZonaAcesso,0)=" + nIDZonaAcesso + " AND Cartao=@Cartao ORDER BY Data DESC,Hora DESC,IDMarcacaoAcesso DESC", myConn);
            cmd.Parameters.AddWithValue("@Cartao", (object)strCartao ?? "");
            return cmd.ExecuteScalar() + "";
        }

        /// <summary>
        /// Counts distinct employees (IDFuncionario &gt; 0) linked to vehicles in LPRVeiculos whose
        /// most recent vehicle marking on this zone's terminals has Tipo "EN". The correlated
        /// subquery takes the TOP 1 marking per employee, ordered by date and time descending. An
        /// employee with no marking in the zone gets NULL from the subquery, which does not equal
        /// 'EN', so that employee is not counted.
        /// </summary>
        public static int SemaforoFuncionarios(SqlConnection myConn, int nIDZonaAcesso)
        {
            object resultado = new SqlCommand(@"select COUNT(Distinct(IDFuncionario)) from LPRVeiculos as a
where idFuncionario > 0 And ('EN' =
            (SELECT TOP 1  dbo.TerminaisMarcacoesVeiculos.Tipo FROM dbo.TerminaisMarcacoesVeiculos INNER JOIN
                         dbo.Terminais ON dbo.TerminaisMarcacoesVeiculos.IDTerminal = dbo.Terminais.IDTerminal
WHERE (dbo.Terminais.IDZonaAcesso = " + nIDZonaAcesso + @") AND (dbo.TerminaisMarcacoesVeiculos.IDFuncionario = a.IDFuncionario)
ORDER BY dbo.TerminaisMarcacoesVeiculos.Data DESC, dbo.TerminaisMarcacoesVeiculos.Hora DESC))", myConn).ExecuteScalar();

            if (resultado != null || resultado != DBNull.Value)
                return Convert.ToInt32(resultado);
            else
                return 0;
        }

        /// <summary>
        /// Counts visitor-visit rows whose premises entry time is set and not in the future, whose
        /// exit time is either unset or not yet reached, and whose Matricula is non-empty. Both
        /// checks compare against the database server's GETDATE(), not the application clock.
        /// </summary>
        public static int SemaforoVisitantes(SqlConnection myConn)
        {
            DataTable dtTemp = new DataTable();
            new SqlDataAdapter(@"SELECT COUNT(*) FROM dbo.Visita INNER JOIN
                         dbo.VisitanteVisita ON dbo.Visita.IDVisita = dbo.VisitanteVisita.IDVisita INNER JOIN
                         dbo.Visitante ON dbo.VisitanteVisita.IDVisitante = dbo.Visitante.IDVisitante
WHERE        (dbo.VisitanteVisita.DataEntradaRecinto IS NOT NULL) AND (dbo.VisitanteVisita.DataEntradaRecinto <= GETDATE()) AND (dbo.VisitanteVisita.DataSaidaRecinto IS NULL OR
                         dbo.VisitanteVisita.DataSaidaRecinto >= GETDATE()) AND (dbo.VisitanteVisita.Matricula <> '')", myConn).Fill(dtTemp);

            // COUNT(*) yields a single row, but the row, null and DBNull checks still fall back to
            // 0 if that value is not there.
            if (dtTemp.Rows.Count > 0 && dtTemp.Rows[0][0] != null && dtTemp.Rows[0][0] != DBNull.Value)
                return Convert.ToInt32(dtTemp.Rows[0][0]);
            else
                return 0;
        }

        /// <summary>
        /// Returns every entity ordered by name when no user is set ("") or the user is
        /// "Administrador". Otherwise it returns only the entities linked through PerfisEntidades
        /// to the profile of the user named in ASmartTermModelObjects.strUtilizador.
        /// </summary>
        public static List<AEntidade> GetEntidades(string strConn)
        {
            string SQL = "SELECT IDEntidade,Nome FROM Entidades ORDER BY Nome";

            if (ASmartTermModelObjects.strUtilizador != "" && ASmartTermModelObjects.strUtilizador != "Administrador")
            {
                SQL = @"SELECT  dbo.Entidades.IDEntidade, dbo.Entidades.Nome
FROM            dbo.Entidades INNER JOIN
                         dbo.PerfisEntidades ON dbo.Entidades.IDEntidade = dbo.PerfisEntidades.IDEntidade INNER JOIN
                         dbo.Utilizadores ON dbo.PerfisEntidades.IDPerfil = dbo.Utilizadores.IDPerfil
WHERE        (dbo.Utilizadores.Nome=@Nome)
ORDER BY dbo.Entidades.Nome";
            }

            List<AEntidade> listEntidades = new List<AEntidade>();
            DataTable dtTemp = new DataTable();
            SqlDataAdapter adapter = new SqlDataAdapter(SQL, strConn);
            // The @Nome parameter is added in both cases. The unfiltered query does not reference
            // it, so it has no effect there.
            adapter.SelectCommand.Parameters.AddWithValue("@Nome", ASmartTermModelObjects.strUtilizador);
            adapter.Fill(dtTemp);
            foreach (DataRow linha in dtTemp.Rows)
            {
                // Each result row becomes one AEntidade, and the list is empty when no rows come
                // back.
                listEntidades.Add(new AEntidade
                {
                    IDEntidade = Convert.ToInt32(linha["IDEntidade"]),
                    Nome = linha["Nome"].ToString()
                });
            }
            return listEntidades;
        }


        /// <summary>
        /// Loads all locations, with root locations (null parent, sorted as 0) first, then sorted
        /// by Codigo, project description and name. The DescricaoLocal column is mapped to
        /// Descricao, a null Ativo becomes false and a null parent becomes 0.
        /// </summary>
        public static List<ALocal> GetLocaisAcessos(string strConn)
        {
            List<ALocal> listLocais = new List<ALocal>();
            DataTable dtTemp = new DataTable();
            new SqlDataAdapter("SELECT * FROM Locais ORDER BY ISNULL(IDLocaisPai, 0), Codigo, DescricaoProjecto, Local", strConn).Fill(dtTemp);

            foreach (DataRow linha in dtTemp.Rows)
            {
                listLocais.Add(new ALocal
                {
                    Local = linha["Local"].ToString(),
                    Descricao = linha["DescricaoLocal"].ToString(),
                    Ativo = linha["Ativo"] != DBNull.Value && Convert.ToBoolean(linha["Ativo"]),
                    IDLocais = Convert.ToInt32(linha["IDLocais"]),
                    IDLocaisPai = linha["IDLocaisPai"] == DBNull.Value ? 0 : Convert.ToInt32(linha["IDLocaisPai"]),
                    DescricaoProjecto = linha["DescricaoProjecto"].ToString()
                });
            }
            return listLocais;
        }

        /// <summary>
        /// Returns the IDs of the locations linked to the terminal in LocaisTerminais, or an empty
        /// list when there are none.
        /// </summary>
        public static List<int> GetLocaisTerminais(string strConn, int nIDTerminal)
        {
            List<int> listLocais = new List<int>();
            DataTable dtTemp = new DataTable();
            new SqlDataAdapter("SELECT IDLocais FROM LocaisTerminais WHERE IDTerminal=" + nIDTerminal, strConn).Fill(dtTemp);

            foreach (DataRow linha in dtTemp.Rows)
            {
                listLocais.Add(Convert.ToInt32(linha["IDLocais"]));
            }
            return listLocais;
        }

        /// <summary>
        /// Returns the IDs of the cost centres linked to the terminal in CentrosCustoTerminais, or
        /// an empty list when there are none.
        /// </summary>
        public static List<int> GetCentrosCustoTerminais(string strConn, int nIDTerminal)
        {
            List<int> listCentrosCusto = new List<int>();
            DataTable dtTemp = new DataTable();
            new SqlDataAdapter("SELECT IDCentroCusto FROM CentrosCustoTerminais WHERE IDTerminal=" + nIDTerminal, strConn).Fill(dtTemp);

            foreach (DataRow linha in dtTemp.Rows)
            {
                listCentrosCusto.Add(Convert.ToInt32(linha["IDCentroCusto"]));
            }
            return listCentrosCusto;
        }

        /// <summary>
        /// Loads all cost centres, with roots first (null parent sorted as 0) and then by
        /// CentroCusto code. The parent ID is used only for ordering and is not copied into the
        /// objects. A null Ativo becomes false.
        /// </summary>
        public static List<ACentroCusto> GetCentrosCustoAcessos(string strConn)
        { 
            List<ACentroCusto> listCentros = new List<ACentroCusto>();
            DataTable dtTemp = new DataTable();
            new SqlDataAdapter("SELECT * FROM CentrosCusto ORDER BY ISNULL(IDCentroCustoPai,0),CentroCusto", strConn).Fill(dtTemp);

            foreach (DataRow linha in dtTemp.Rows)
            {
                listCentros.Add(new ACentroCusto
                {
                    IDCentroCusto = Convert.ToInt32(linha["IDCentroCusto"]),
                    Ativo = linha["Ativo"] != DBNull.Value && Convert.ToBoolean(linha["Ativo"]),
                    CentroCusto = linha["CentroCusto"].ToString(),
                    Descricao = linha["Descricao"].ToString()
                });
            }
            return listCentros;
        }

        /// <summary>
        /// Removes every cost-centre link for the terminal. A caller replacing a terminal's set
        /// calls this first and then AddCentrosCustoTerminais once per cost centre. Each call runs
        /// on its own connection with no shared transaction.
        /// </summary>
        public static void DeleteCentrosCustoTerminais(string strConn, int nIDTerminal)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                SqlCommand myCmd = new SqlCommand("DELETE FROM CentrosCustoTerminais WHERE IDTerminal=@IDTerminal", myConn);
                myCmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Wrapping in a plain Exception keeps the original type, message and stack text in
                // the new message. Callers catching SqlException will not see that type.
                throw new Exception(ex.ToString());
            }
            finally
            {
                // Close runs in finally, so the connection is released on both success and
                // failure.
                myConn.Close();
            }
        }

        /// <summary>
        /// Inserts one link between a cost centre and a terminal. No existence check is made before
        /// the insert.
        /// </summary>
        public static void AddCentrosCustoTerminais(string strConn, int nIDTerminal, int nIDCentroCusto)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                SqlCommand myCmd = new SqlCommand(@"INSERT INTO CentrosCustoTerminais(IDCentroCusto, IDTerminal) VALUES(@IDCentroCusto, @IDTerminal)", myConn);
                myCmd.Parameters.AddWithValue("@IDCentroCusto", nIDCentroCusto);
                myCmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Removes every location link for the terminal. It is the counterpart of
        /// AddLocaisTerminais when a terminal's location set is rewritten.
        /// </summary>
        public static void DeleteLocaisTerminais(string strConn, int nIDTerminal)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                SqlCommand myCmd = new SqlCommand("DELETE FROM LocaisTerminais WHERE IDTerminal=@IDTerminal", myConn);
                myCmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCmd.ExecuteNonQuery();
            }
            catch(Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Inserts one link between a location and a terminal. No existence check is made before
        /// the insert.
        /// </summary>
        public static void AddLocaisTerminais(string strConn, int nIDTerminal, int nIDLocais)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                SqlCommand myCmd = new SqlCommand(@"INSERT INTO LocaisTerminais(IDLocais, IDTerminal) VALUES(@IDLocais, @IDTerminal)", myConn);
                myCmd.Parameters.AddWithValue("@IDLocais", nIDLocais);
                myCmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Records a card reading as an assembly marking, with employee ID 0 and an empty Tipo. It
        /// returns true after the insert. Failures are thrown instead of returning false.
        /// </summary>
        public static bool OnProcessarMarcacaoAssembleia(string strConn, int nIDTerminal, long lCartao, DateTime dtDataHora)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                SqlCommand myCmd = new SqlCommand(@"INSERT INTO TerminaisMarcacoesAssembleia(IDTerminal,Data,Hora,Cartao,IDFuncionario,Tipo,DataInsercao) 
                                    VALUES(@IDTerminal,@Data,@Hora,@Cartao,@IDFuncionario,@Tipo,GETDATE())", myConn);
                myCmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
                // The time is stored on the base date 1900-01-01 with seconds dropped. For
                // example, 14:30:45 is stored as 1900-01-01 14:30:00.
                myCmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, 0));
                // The card is zero-padded to 12 digits, for example 12345 becomes "000000012345".
                // This matches the card format used for vehicle markings below.
                myCmd.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
                myCmd.Parameters.AddWithValue("@IDFuncionario", 0);
                myCmd.Parameters.AddWithValue("@Tipo", "");
                myCmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Applies a visitor-terminal request to one visitor in one visit. "CTREN" stamps premises
        /// and meeting entry with dtAgora, stores the card and the terminal's zone, and sets the
        /// visit state to 3. "CTREX" stamps the exit, marks the visitor authorised to leave, and
        /// sets the state to 5. Any other request code changes nothing and returns false.
        /// </summary>
        public static bool OnProcessarSmartVisitor(string strConn, string strRequestSmartVisitor, int nIDVisita, int nIDVisitante, long lCartao, DateTime dtAgora, ATerminal t)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();

                switch (strRequestSmartVisitor)
                {
                    case "CTREN": //Entrada Teclado
                        SqlCommand command = new SqlCommand("UPDATE VisitanteVisita SET DataEntradaRecinto=@Data, DataEntradaReuniao=@Data, NumCartao=@NumCartao, IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                        command.Parameters.AddWithValue("@Data", dtAgora);
                        command.Parameters.AddWithValue("@IDVisita", nIDVisita);
                        command.Parameters.AddWithValue("@IDVisitante", nIDVisitante);
                        // The card is stored unpadded here, for example 12345 becomes "12345",
                        // unlike the 12-digit form used for markings.
                        command.Parameters.AddWithValue("@NumCartao", lCartao.ToString());
                        command.Parameters.AddWithValue("@IDZonaAcesso", t.IDZonaAcesso);
                        command.ExecuteNonQuery();
                        // Reusing the command keeps its parameters bound, so @IDVisita is already
                        // set for the second statement. The extra parameters are simply not
                        // referenced by it.
                        command.CommandText = "UPDATE Visita SET IDEstadoVisita=3 WHERE IDVisita=@IDVisita";
                        command.ExecuteNonQuery();
                        return true;

                    case "CTREX": //Sair Teclado
                        SqlCommand command2 = new SqlCommand("UPDATE VisitanteVisita SET DataSaidaRecinto=@Data,AutorizadoASair=1,DataAutorizacaoASair=@Data, IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                        command2.Parameters.AddWithValue("@Data", dtAgora);
                        command2.Parameters.AddWithValue("@IDVisita", nIDVisita);
                        command2.Parameters.AddWithValue("@IDVisitante", nIDVisitante);
                        command2.Parameters.AddWithValue("@IDZonaAcesso", t.IDZonaAcesso);
                        command2.ExecuteNonQuery();
                        command2.CommandText = "UPDATE Visita SET IDEstadoVisita=5 WHERE IDVisita=@IDVisita";
                        command2.ExecuteNonQuery();
                        return true;

                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
            // Reached only when no case matched. The returns inside the switch still run the
            // finally block before leaving.
            return false;
        }

        /// <summary>
        /// Stores the issued card on the visitor. If DefinicoesGerais says visits start
        /// automatically, this also marks entry and sets the visit to state 3.
        /// </summary>
        public static bool OnProcessarDispensadorVisitas(string strConn, int nIDVisita, int nIDVisitante, long lCartao)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                SqlCommand command = new SqlCommand("UPDATE VisitanteVisita SET NumCartao=@NumCartao WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                command.Parameters.AddWithValue("@IDVisita", nIDVisita);
                command.Parameters.AddWithValue("@IDVisitante", nIDVisitante);
                // The card is bound as a long here rather than as a formatted string.
                command.Parameters.AddWithValue("@NumCartao", lCartao);
                command.ExecuteNonQuery();

                //verificar se esta definido para iniciar a visita automaticamente


                bool IniciarVisitasMaquinas = false;
                // TOP 1 without ORDER BY reads whichever settings row the server returns first. A
                // missing row or a NULL value leaves automatic start off.
                object oRes = new SqlCommand("SELECT TOP 1 IniciarVisitaAutomaticamente FROM DefinicoesGerais", myConn).ExecuteScalar();
                if (oRes != null && oRes != DBNull.Value)
                    IniciarVisitasMaquinas = Convert.ToBoolean(oRes);


                if (IniciarVisitasMaquinas)
                {
                    // Entry times come from the server's GETDATE(), not from a time passed by the
                    // caller.
                    command = new SqlCommand("UPDATE VisitanteVisita SET DataEntradaRecinto=GETDATE(), DataEntradaReuniao=GETDATE() WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                    command.Parameters.AddWithValue("@IDVisitante", nIDVisitante);
                    command.Parameters.AddWithValue("@IDVisita", nIDVisita);
                    command.ExecuteNonQuery();
                    // Besides setting the state to 3, this also stamps the visit's DataInicio.
                    new SqlCommand("UPDATE Visita SET IDEstadoVisita=3,DataInicio=GETDATE() WHERE IDVisita=" + nIDVisita, myConn).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
            // Returns true whenever no exception occurred, whether or not the automatic start ran.
            return true;
        }

       
        /// <summary>
        /// Handles a vehicle card read on terminal t and returns the messages to show and the
        /// terminal commands to send. An unknown card or a repeated read returns early. A
        /// same-direction repeat in the zone still opens the barrier but is not stored as a new
        /// marking.
        /// </summary>
        public static AResultadoAcesso OnProcessarCartaoAcessosVeiculos(string strConn, long lCartao, DateTime dtDataHora, ATerminal t)
        {
            // Both lists are created up front, so callers can iterate them even after an early
            // return.
            AResultadoAcesso resultado = new AResultadoAcesso { listMensagens = new List<string>(), listTerminais = new List<ATerminalComando>() };
            SqlConnection myConn = new SqlConnection(strConn);

            try
            {
                myConn.Open();
                
                DataTable dtTemp = new DataTable();
                // Every vehicle is loaded, and its TagRFID is left-padded with zeros to 12
                // characters so it compares equal to lCartao formatted the same way. For example,
                // tag 12345 becomes "000000012345". Matching is then done in memory with
                // DataTable.Select.
                new SqlDataAdapter("SELECT IDFuncionario, IDVeiculo, RIGHT('000000000000'+CAST(LPRVeiculos.TagRFID AS NVARCHAR),12) AS Cartao, Descricao, AberturaDupla FROM LPRVeiculos", myConn).Fill(dtTemp);

                int nIDVeiculo = 0;
                int nIDFuncionario = 0;

                bool aberturadupla = false;

                // If several vehicles share a tag, the first returned row is used.
                DataRow[] linhas = dtTemp.Select("Cartao='" + lCartao.ToString("000000000000") + "'");
                if (linhas.Length > 0)
                {
                    nIDVeiculo = Convert.ToInt32(linhas[0]["IDVeiculo"]);
                    nIDFuncionario = linhas[0]["IDFuncionario"] == DBNull.Value ? 0 : Convert.ToInt32(linhas[0]["IDFuncionario"]);
                    aberturadupla = linhas[0]["AberturaDupla"] != DBNull.Value && Convert.ToBoolean(linhas[0]["AberturaDupla"]);
                }
                else //codigo nao existe na bd
                {
                    // For an unknown card, event type 28 is logged with vehicle and employee IDs
                    // 0, and no terminal command is returned, so nothing opens.
                    resultado.listMensagens.Add("Cartão veiculo " + lCartao.ToString() + " não registado no terminal " + t.Nome);
                    ABraredexTime.OnRegistarEventoVeiculo(myConn, t.IDTerminal ?? 0, dtDataHora, lCartao.ToString(), 28, nIDVeiculo, nIDFuncionario);
                    return resultado;
                }

                // A matched vehicle with ID 0 returns with no message and no command.
                if (nIDVeiculo == 0) return resultado;

                //*************************IGNORAR MARCACOES REPETIDAS****************************
                if (t.IDZonaAcesso > 0)
                {
                    DataTable dt = new DataTable();
                    // Repeat filtering applies only when the terminal has a zone above 0 and that
                    // zone enables it with a time later than 1900-01-01 00:00. The window length
                    // is the time's offset from that date. For example, 1900-01-01 00:00:30 gives
                    // a 30-second window.
                    SqlDataAdapter daiat = new SqlDataAdapter("SELECT IgnorarMarcacoesRepetidas, IgnorarMarcacoesRepetidasTempo FROM ZonasAcesso WHERE IDZonaAcesso=" + t.IDZonaAcesso, myConn);
                    daiat.Fill(dt);
                    if (dt.Rows.Count > 0)
                    {
                        bool IgnorarMarcacoesRepetidas = dt.Rows[0]["IgnorarMarcacoesRepetidas"] != DBNull.Value && Convert.ToBoolean(dt.Rows[0]["IgnorarMarcacoesRepetidas"]);
                        DateTime IgnorarMarcacoesRepetidasTempo = dt.Rows[0]["IgnorarMarcacoesRepetidasTempo"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dt.Rows[0]["IgnorarMarcacoesRepetidasTempo"]);
                        if (IgnorarMarcacoesRepetidas && IgnorarMarcacoesRepetidasTempo > new DateTime(1900,1,1,0,0,0))
                        {
                            // The dictionaries are static state shared by all calls. One records
                            // the last terminal per card and the other records the last accepted
                            // read time. A read on the same terminal as the card's previous one
                            // skips the time check and proceeds.
                            if (dicCodigosRepetidosTerminal.ContainsKey(lCartao.ToString()) && dicCodigosRepetidosTerminal[lCartao.ToString()] == (t.IDTerminal ?? 0))
                            {
                                //nothing
                            }
                            else
                            {
                                //atualiza-se o Terminal
                                if (!dicCodigosRepetidosTerminal.ContainsKey(lCartao.ToString()))
                                    dicCodigosRepetidosTerminal.Add(lCartao.ToString(), t.IDTerminal ?? 0);
                                else
                                    dicCodigosRepetidosTerminal[lCartao.ToString()] = t.IDTerminal ?? 0;

                                // The time check uses DateTime.Now, not dtDataHora. With a
                                // 30-second window and a last accepted read 10 seconds ago on
                                // another terminal, 10 ≤ 30, so access is denied with event 29 and
                                // an AcessoNegado command to t. At 45 seconds the stored time is
                                // refreshed and the read proceeds. A card's first read just stores
                                // the current time.
                                if (dicCodigosRepetidos.ContainsKey(lCartao.ToString()))
                                {
                                    DateTime dataMarcacao = dicCodigosRepetidos[lCartao.ToString()];
                                    TimeSpan tpantes = DateTime.Now.Subtract(dataMarcacao);
                                    if (tpantes.TotalSeconds > IgnorarMarcacoesRepetidasTempo.Subtract(new DateTime(1900,1,1)).TotalSeconds)
                                        dicCodigosRepetidos[lCartao.ToString()] = DateTime.Now;
                                    else
                                    {
                                        resultado.listMensagens.Add("Acesso negado ao veiculo " + lCartao.ToString() + " pela marcação repetida!");
                                        OnRegistarEvento(myConn, t.IDTerminal ?? 0, dtDataHora, lCartao, 29, nIDFuncionario);
                                        resultado.listTerminais.Add(new ATerminalComando { term = t, cmd = Comandos.AcessoNegado });
                                        return resultado;
                                    }
                                }
                                else
                                    dicCodigosRepetidos.Add(lCartao.ToString(), DateTime.Now);
                            }
                        }
                    }
                }
                //*******************************************************************************
                bool MarcarAcesso = true;
                //verificar se tem marcacoes anteriores para verificar entrada/saída
                if (t.Marcacoes != 0)
                {
                    // Only directional terminals (Marcacoes 1 for "EN", 2 for "SA") compare
                    // against the vehicle's latest marking type in this zone. A repeat of the same
                    // direction logs event 22 or 23 and clears MarcarAcesso. The permit message
                    // and the open commands below are still produced.
                    object oTemp = new SqlCommand(@"SELECT TOP 1 dbo.TerminaisMarcacoesVeiculos.Tipo FROM dbo.TerminaisMarcacoesVeiculos INNER JOIN dbo.Terminais ON 
                 dbo.TerminaisMarcacoesVeiculos.IDTerminal = dbo.Terminais.IDTerminal WHERE ISNULL(dbo.Terminais.IDZonaAcesso,0)=" + t.IDZonaAcesso + " AND IDVeiculo=" + nIDVeiculo + " ORDER BY Data DESC,Hora DESC,IDMarcacaoVeiculo DESC", myConn).ExecuteScalar();
                    // When the vehicle has no earlier marking in the zone the result is null, so
                    // its first marking is always stored.
                    if (oTemp != null)
                    {
                        if (oTemp.ToString() == "EN" && t.Marcacoes == 1)
                        {
                            MarcarAcesso = false;
                            resultado.listMensagens.Add("Entrada já registada ao " + lCartao.ToString() + " " + linhas[0]["Descricao"] + " na mesma zona de acesso!");
                            ABraredexTime.OnRegistarEventoVeiculo(myConn, t.IDTerminal ?? 0, dtDataHora, lCartao.ToString(), 22, nIDVeiculo, nIDFuncionario);
                        }
                        else if (oTemp.ToString() == "SA" && t.Marcacoes == 2)
                        {
                            MarcarAcesso = false;
                            resultado.listMensagens.Add("Saída já registada ao " + lCartao.ToString() + " " + linhas[0]["Descricao"] + " na mesma zona de acesso!");
                            ABraredexTime.OnRegistarEventoVeiculo(myConn, t.IDTerminal ?? 0, dtDataHora, lCartao.ToString(), 23, nIDVeiculo, nIDFuncionario);
                        }
                    }
                }

                #region resultado
                // Marcacoes selects the message wording, and any value other than 0, 1 or 2 adds
                // no message.
                switch (t.Marcacoes)
                {
                    case 0:
                        resultado.listMensagens.Add("Acesso permitido ao Veiculo " + lCartao.ToString() + " no terminal " + t.Nome + "!");
                        break;
                    case 1:
                        resultado.listMensagens.Add("Entrada permitida ao Veiculo " + lCartao.ToString() + " no terminal " + t.Nome + "!");
                        break;
                    case 2:
                        resultado.listMensagens.Add("Saída permitida ao Veiculo " + lCartao.ToString() + " no terminal " + t.Nome + "!");
                        break;
                }
                //Endereco alternativo para abertura de barreira
                if (t.EnderecoAlternativo != "")
                {
                    // EnderecoAlternativo holds either a terminal ID or an Endereco value. Numeric
                    // text is looked up by IDTerminal, and other text is looked up by Endereco
                    // with single quotes doubled. The first terminal found receives
                    // AcessoPermitido. If none is found, no open command is added at all, not even
                    // for t. A null value also enters this branch and searches for Endereco ''.
                    List<ATerminal> listTerminaisAux = new List<ATerminal>();
                    int nIDTerminalTemp;
                    //está preenchido um número do terminal
                    if (int.TryParse(t.EnderecoAlternativo, out nIDTerminalTemp))
                    {
                        listTerminaisAux = GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminalTemp);
                    }
                    else
                        listTerminaisAux = GetTerminais(myConn, "WHERE Endereco='" + (t.EnderecoAlternativo ?? "").Replace("'", "''") + "'");

                    if (listTerminaisAux.Count > 0) //encontrou terminal a abrir a barreira
                        resultado.listTerminais.Add(new ATerminalComando { term = listTerminaisAux[0], cmd = Comandos.AcessoPermitido });
                }
                else //abrir o proprio terminal
                    resultado.listTerminais.Add(new ATerminalComando { term = t, cmd = Comandos.AcessoPermitido });

                // For vehicles marked for double opening, a second AcessoPermitido goes to the
                // terminal named by EnderecoAlternativo1, resolved the same way. When that field
                // is empty, t itself is added, so t can appear twice in the command list.
                if (aberturadupla)
                {
                    //TERMINAL DOS FUNCIONARIOS 
                    if (t.EnderecoAlternativo1 != "")
                    {
                        List<ATerminal> listTerminaisAux = new List<ATerminal>();
                        int nIDTerminalTemp;
                        //está preenchido um número do terminal
                        if (int.TryParse(t.EnderecoAlternativo1, out nIDTerminalTemp))
                        {
                            listTerminaisAux = GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminalTemp);
                        }
                        else
                            listTerminaisAux = GetTerminais(myConn, "WHERE Endereco='" + (t.EnderecoAlternativo1 ?? "").Replace("'", "''") + "'");

                        if (listTerminaisAux.Count > 0) //encontrou terminal a abrir a barreira
                            resultado.listTerminais.Add(new ATerminalComando { term = listTerminaisAux[0], cmd = Comandos.AcessoPermitido });
                    }
                    else //abrir o proprio terminal
                        resultado.listTerminais.Add(new ATerminalComando { term = t, cmd = Comandos.AcessoPermitido });
                }
                #endregion
                // The vehicle marking is stored, and SCOPE_IDENTITY returns its new ID so the
                // employee marking below can point back to it.
                if (MarcarAcesso)
                {
                    //marcar o acesso (Entrada ou Saída)
                    SqlCommand oCmd = new SqlCommand(@"INSERT INTO TerminaisMarcacoesVeiculos(IDTerminal,Data,Hora,Cartao,IDFuncionario,Tipo,DataInsercao,IDVeiculo) 
                                            VALUES(@IDTerminal, @Data, @Hora, @Cartao, @IDFuncionario, @Tipo, GETDATE(), @IDVeiculo); SELECT SCOPE_IDENTITY()", myConn);
                    oCmd.Parameters.AddWithValue("@IDVeiculo", nIDVeiculo);
                    oCmd.Parameters.AddWithValue("@IDTerminal", t.IDTerminal ?? 0);
                    oCmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
                    // Unlike the assembly marking, seconds are kept here. For example, 14:30:45 is
                    // stored as 1900-01-01 14:30:45.
                    oCmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));
                    oCmd.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
                    oCmd.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                    switch (t.Marcacoes)
                    {
                        case 0:
                            oCmd.Parameters.AddWithValue("@Tipo", "");
                            break;
                        case 1:
                            oCmd.Parameters.AddWithValue("@Tipo", "EN");
                            break;
                        case 2:
                            oCmd.Parameters.AddWithValue("@Tipo", "SA");
                            break;
                    }
                    object IDMarcacaoVeiculo = oCmd.ExecuteScalar();

                    // A recorded entry clears the vehicle's PermitirReserva flag. Exits and
                    // non-directional reads leave it unchanged.
                    if (t.Marcacoes == 1)
                        new SqlCommand("UPDATE LPRVeiculos SET PermitirReserva=0 WHERE IDVeiculo=" + nIDVeiculo, myConn).ExecuteNonQuery();

                    // When the vehicle is linked to an employee, an access marking is also written
                    // with the same terminal, time, padded card and Tipo, an empty Tecla, and
                    // IDMarcacaoVeiculo pointing to the vehicle marking.
                    if (nIDFuncionario > 0) //funcionário tem de marcar
                    {
                        oCmd = new SqlCommand(@"INSERT INTO TerminaisMarcacoesAcesso(IDTerminal,Data,Hora,Cartao,Tecla,IDFuncionario,Tipo,DataInsercao,IDVeiculo,IDMarcacaoVeiculo) 
                                            VALUES(@IDTerminal,@Data,@Hora,@Cartao,@Tecla,@IDFuncionario,@Tipo,GETDATE(),@IDVeiculo,@IDMarcacaoVeiculo)", myConn);
                        oCmd.Parameters.AddWithValue("@IDTerminal", t.IDTerminal ?? 0);
                        oCmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
                        oCmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));
                        oCmd.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
                        oCmd.Parameters.AddWithValue("@Tecla", "");
                        oCmd.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                        oCmd.Parameters.AddWithValue("@IDVeiculo", nIDVeiculo);

                        oCmd.Parameters.AddWithValue("@IDMarcacaoVeiculo", IDMarcacaoVeiculo);
                        switch (t.Marcacoes)
                        {
                            case 0:
                                oCmd.Parameters.AddWithValue("@Tipo", "");
                                break;
                            case 1:
                                oCmd.Parameters.AddWithValue("@Tipo", "EN");
                                break;
                            case 2:
                                oCmd.Parameters.AddWithValue("@Tipo", "SA");
                                break;
                        }
                        oCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one raised after some inserts have run, is rethrown with
                // the original text. Rows already written stay in place because no transaction
                // wraps them.
                throw new Exception(ex.ToString());
            }
            finally
            {
                // Also runs on the early returns above, so the connection is closed on every path.
                myConn.Close();
            }
        
            return resultado;
        }

        /// <summary>
        /// Inserts a vehicle event only when no event already exists with the same date, time,
        /// card, event type and vehicle. Terminal and employee are bound but not part of that
        /// match, so the same event at the same instant on another terminal is not added again. The
        /// time keeps full TimeOfDay precision, so 14:30:45.250 becomes 1900-01-01 14:30:45.250. It
        /// uses the caller's open connection.
        /// </summary>
        public static void OnRegistarEventoVeiculo(SqlConnection myConn, int nIDTerminal, DateTime dtDataHora, string strCartao, int nTipoEvento, int nIDVeiculo, int nIDFuncionario)
        {
            SqlCommand cmd = new SqlCommand(@"SELECT TOP 1 IDEventoVeiculo FROM TerminaisEventosVeiculos WHERE Data=@Data AND Hora=@Hora AND Cartao=@Cartao 
                                AND IDTipoEvento=@IDTipoEvento AND IDVeiculo=@IDVeiculo", myConn);
            cmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            cmd.Parameters.AddWithValue("@Data", dtDataHora.Date);
            cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            cmd.Parameters.AddWithValue("@Cartao", strCartao);
            cmd.Parameters.AddWithValue("@IDTipoEvento", nTipoEvento);
            cmd.Parameters.AddWithValue("@IDVeiculo", nIDVeiculo);
            cmd.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
            object oRes = cmd.ExecuteScalar();
            if (oRes == null || oRes == DBNull.Value)
            {
                // Changing only CommandText reuses every parameter already bound for the lookup,
                // including @IDTerminal and @IDFuncionario, which the insert needs.
                cmd.CommandText = @"INSERT INTO TerminaisEventosVeiculos(IDTerminal,Data,Hora,Cartao,IDTipoEvento,IDFuncionario,DataInsercao,IDVeiculo) 
                                            VALUES(@IDTerminal,@Data,@Hora,@Cartao,@IDTipoEvento,@IDFuncionario,GETDATE(),@IDVeiculo)";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
