/*
 * Writes clock-ins, access events, temperature readings and task events into SQL Server tables,
 * and reads employee and vehicle id lists for terminals. Each insert method first runs a SELECT
 * TOP 1 on the same keys and inserts only when nothing is found, so feeding the same event twice
 * leaves one row. The event methods take an already open connection and report back through ref
 * parameters whether a row was added and the event time, and they reset values the caller holds
 * between events. Task events add rows to a state history, and CalcularTemposTarefa replays that
 * history to store worked and paused time, while the Update methods open and close their own
 * connection from a connection string.
 */
using System;

using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Stores a clock-in for an employee, choosing the table by mode and checking for a
        /// duplicate before the insert. Mode 3 writes to TerminaisMarcacoesPrevistas keyed by
        /// IDMarcacaoPrevista, and any other mode uses TerminaisMarcacoes. On insert it sets
        /// obIDMarcacaoInseridaPonto to the new identity, bMarcacaoInserida to true and
        /// dtUltimaMarcacao to the event time; a duplicate leaves those three unchanged. strCodigo
        /// and dtUltimaMarcacaoServico are reset on every call, whether a row was inserted or not.
        /// </summary>
        private static void InserirMarcacaoPonto(SqlConnection myConn, int nTipoMarcacaoMode, int nMarcacoes, int nIDTerminal, DateTime dtDataHora, int nEnrollNumber, String strTecla, int nIDFuncionario, ref String strCodigo, object obCentroCusto, object obLocal, ref object obIDMarcacaoInseridaPonto, ref bool bMarcacaoInserida, ref DateTime dtUltimaMarcacao, ref DateTime dtUltimaMarcacaoServico, ref bool bPrimeiraMarcacao)
        {
            String TABLENAME = "TerminaisMarcacoes";
            String PK = "IDMarcacao";
            if (nTipoMarcacaoMode == 3)
            {
                TABLENAME = "TerminaisMarcacoesPrevistas";
                PK = "IDMarcacaoPrevista";
            }

            //verifica se é a primeira marcação do funcionário neste terminal
            if (bPrimeiraMarcacao)
            {
                // The flag is re-checked only while it is still true: once any earlier row exists
                // for this employee and terminal it becomes false, and a false value passed in is
                // never turned back to true here.
                SqlCommand cmnd = new SqlCommand("SELECT TOP 1 " + PK + " FROM " + TABLENAME + " WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal", myConn);
                cmnd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                cmnd.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                object obResult = cmnd.ExecuteScalar();
                if (obResult == null || obResult == DBNull.Value) bPrimeiraMarcacao = true; else bPrimeiraMarcacao = false;
            }

            //verificar se centro de custo e local de trabalho alterou
            SqlCommand myCommand = new SqlCommand("SELECT TOP 1 CentroCusto FROM FuncionariosCentrosCusto WHERE IDFuncionario = @IDFuncionario AND DataInicio <= @Data AND ISNULL(DataFim, @Data) >= @Data AND Afetacao = 100", myConn);
            myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
            myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            object obResultCentroCusto = myCommand.ExecuteScalar();
            // A cost centre with a full allocation (Afetacao = 100) valid on the event date wins
            // and clears the work location; a NULL DataFim counts as still open. The location
            // table is tried only when no cost centre is found, and a found location clears the
            // cost centre. With neither, the values passed in stay as they are. These are by-value
            // parameters, so the choice affects only what this method writes, not the caller's
            // variables.
            if (obResultCentroCusto != null && obResultCentroCusto != DBNull.Value)
            {
                obCentroCusto = obResultCentroCusto;
                obLocal = DBNull.Value;
            }
            else
            {
                myCommand = new SqlCommand("SELECT TOP 1 Local FROM FuncionariosLocais WHERE IDFuncionario = @IDFuncionario AND DataInicio <= @Data AND ISNULL(DataFim, @Data) >= @Data AND Afetacao = 100", myConn);
                myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
                object obResultLocal = myCommand.ExecuteScalar();
                if (obResultLocal != null && obResultLocal != DBNull.Value)
                {
                    obCentroCusto = DBNull.Value;
                    obLocal = obResultLocal;
                }
            }

            //verificar se a entidade obriga 
            myCommand = new SqlCommand(@"SELECT TOP 1 dbo.DefinicoesGerais.MinimoMarcacoes FROM dbo.DefinicoesGerais INNER JOIN
                         dbo.Funcionarios ON dbo.DefinicoesGerais.IDEntidade = dbo.Funcionarios.IDEntidade WHERE dbo.Funcionarios.IDFuncionario =@IDFuncionario", myConn);
            myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
            object obMinimoMarcacoes = myCommand.ExecuteScalar();
            bool bObrigaSegundosPonto = false;
            // Seconds are kept only when the employee's entity has MinimoMarcacoes equal to 0; a
            // missing row or NULL leaves them off, so the time is cut to the minute.
            if (obMinimoMarcacoes != null && obMinimoMarcacoes != DBNull.Value && Convert.ToInt32(obMinimoMarcacoes) == 0)
                bObrigaSegundosPonto = true;

            //SQL insert
            myCommand = new SqlCommand(@"SELECT TOP 1 " + PK + " FROM " + TABLENAME + @" WHERE Data=@Data AND Hora=@Hora 
                                        AND Cartao=@Cartao AND IDFuncionario=@IDFuncionario AND ISNULL(Codigo,@Codigo)=@Codigo", myConn);
            // The lookup matches on date, time, card, employee and code but not on terminal, so
            // the same event arriving through another terminal counts as a duplicate.
            // ISNULL(Codigo,@Codigo)=@Codigo lets a stored row with no code match any code passed
            // in.
            myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            // Times are stored as 1900-01-01 plus the time of day, with the date in its own
            // parameter. Example: an event at 14:07:35 becomes 1900-01-01 14:07:35 when seconds
            // are kept, or 1900-01-01 14:07:00 when they are not.
            myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, bObrigaSegundosPonto ? dtDataHora.Second : 0));
            // The enroll number is padded with zeros to twelve digits, so 4521 becomes
            // 000000004521; the lookups and the insert all match on this text.
            myCommand.Parameters.AddWithValue("@Cartao", nEnrollNumber.ToString("000000000000"));
            myCommand.Parameters.AddWithValue("@Tecla", strTecla);
            myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
            myCommand.Parameters.AddWithValue("@Codigo", strCodigo);
            myCommand.Parameters.AddWithValue("@CentroCusto", obCentroCusto);
            myCommand.Parameters.AddWithValue("@Local", obLocal);
            // Mode 1 is stored as EN, mode 2 as SA and mode 0 as an empty type.
            switch (nMarcacoes)
            {
                case 0:
                    myCommand.Parameters.AddWithValue("@Tipo", "");
                    break;
                case 1:
                    myCommand.Parameters.AddWithValue("@Tipo", "EN");
                    break;
                case 2:
                    myCommand.Parameters.AddWithValue("@Tipo", "SA");
                    break;
            }

            //verificar se existe a mesma marcação inserida (serve para validar duplicassão de bases de dados distintas com timezones diferentes á mesma hora)
            object obResultMarcacaoPonto = myCommand.ExecuteScalar();

            //caso obrigue a segundos e nao foi carregado ponto validar -1 e +1 segundos para ver se já foi inserido
            if(bObrigaSegundosPonto)
            {
                if (obResultMarcacaoPonto == null || obResultMarcacaoPonto == DBNull.Value)
                {
                    // When seconds are kept and the exact second found nothing, the second before
                    // and then the second after are tried, stopping at the first hit. Example: for
                    // 08:00:10 the lookups are 08:00:09 and then 08:00:11. AddSeconds can change
                    // the date, so an event at 00:00:00 also checks 23:59:59 of the previous day.
                    List<DateTime> listDatePlusAndMinusSeconds = new List<DateTime>
                {
                    dtDataHora.AddSeconds(-1),
                    dtDataHora.AddSeconds(1)
                };

                    // Each pass builds a fresh command with the full parameter set. If no
                    // neighbour matches, myCommand is left as the +1 second lookup, and the insert
                    // below reuses it after setting the date and time back.
                    foreach (DateTime dateTimeResult in listDatePlusAndMinusSeconds)
                    {
                        myCommand = new SqlCommand(@"SELECT TOP 1 " + PK + " FROM " + TABLENAME + @" WHERE Data=@Data AND Hora=@Hora 
                                        AND Cartao=@Cartao AND IDFuncionario=@IDFuncionario AND ISNULL(Codigo,@Codigo)=@Codigo", myConn);
                        myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                        myCommand.Parameters.AddWithValue("@Data", dateTimeResult.Date);
                        myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dateTimeResult.Hour, dateTimeResult.Minute, dateTimeResult.Second));
                        myCommand.Parameters.AddWithValue("@Cartao", nEnrollNumber.ToString("000000000000"));
                        myCommand.Parameters.AddWithValue("@Tecla", strTecla);
                        myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                        myCommand.Parameters.AddWithValue("@Codigo", strCodigo);
                        myCommand.Parameters.AddWithValue("@CentroCusto", obCentroCusto);
                        myCommand.Parameters.AddWithValue("@Local", obLocal);
                        switch (nMarcacoes)
                        {
                            case 0:
                                myCommand.Parameters.AddWithValue("@Tipo", "");
                                break;
                            case 1:
                                myCommand.Parameters.AddWithValue("@Tipo", "EN");
                                break;
                            case 2:
                                myCommand.Parameters.AddWithValue("@Tipo", "SA");
                                break;
                        }

                        obResultMarcacaoPonto = myCommand.ExecuteScalar();

                        if (!(obResultMarcacaoPonto == null || obResultMarcacaoPonto == DBNull.Value))
                            break;
                    }
                }
            }

            if (obResultMarcacaoPonto == null || obResultMarcacaoPonto == DBNull.Value)
            {
                // The INSERT reuses the parameters already added to the lookup command, which is
                // why the SELECT declares @IDTerminal, @Tecla, @CentroCusto, @Local and @Tipo
                // without using them. After the neighbouring-second lookups, the date and time are
                // set back to the clock-in's own.
                myCommand.Parameters["@Data"].Value = dtDataHora.Date;
                myCommand.Parameters["@Hora"].Value = new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, bObrigaSegundosPonto ? dtDataHora.Second : 0);
                // SELECT SCOPE_IDENTITY() after the INSERT makes ExecuteScalar return the new
                // row's identity as a numeric value, and GETDATE() stamps the server's insertion
                // time.
                myCommand.CommandText = @"INSERT INTO " + TABLENAME + @"(IDTerminal,Data,Hora,Cartao,Tecla,IDFuncionario,Tipo,DataInsercao,Codigo,CentroCusto,Local) 
                                        VALUES(@IDTerminal,@Data,@Hora,@Cartao,@Tecla,@IDFuncionario,@Tipo,GETDATE(),@Codigo,@CentroCusto,@Local);SELECT SCOPE_IDENTITY()";
                obIDMarcacaoInseridaPonto = myCommand.ExecuteScalar();
                bMarcacaoInserida = true;
                dtUltimaMarcacao = dtDataHora;
            }

            // These resets run whether or not a row was inserted, so through the ref parameters
            // the caller sees an empty code and a 1900-01-01 service time after every clock-in.
            strCodigo = "";
            dtUltimaMarcacaoServico = new DateTime(1900, 1, 1);
            //guardar a marcação de localizações
            if ((obCentroCusto != DBNull.Value && obCentroCusto.ToString() != "") ||
                (obLocal != DBNull.Value && obLocal.ToString() != ""))
            {
                // A second record goes to TerminaisMarcacoesLocais when a non-empty cost centre or
                // location remains after the lookups above. It is checked for a duplicate on date,
                // minute, card, employee and both values, and ISNULL(...,'') treats NULL and empty
                // text alike.
                myCommand = new SqlCommand(@"SELECT TOP 1 IDMarcacaoObra FROM TerminaisMarcacoesLocais WHERE Data=@Data AND Hora=@Hora 
                                        AND Cartao=@Cartao AND IDFuncionario=@IDFuncionario AND ISNULL(CentroCusto,'')=ISNULL(@CentroCusto,'') AND ISNULL(Local,'')=ISNULL(@Local,'')", myConn);
                myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
                // This table always keeps the time to the minute, even when the clock-in above
                // kept seconds, so 14:07:35 is stored here as 14:07:00.
                myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, 0));
                myCommand.Parameters.AddWithValue("@Cartao", nEnrollNumber.ToString("000000000000"));
                myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                // Empty text is sent as DBNull, so the stored column is NULL rather than an empty
                // string.
                myCommand.Parameters.AddWithValue("@CentroCusto", (obCentroCusto != DBNull.Value && obCentroCusto.ToString() != "") ? obCentroCusto : DBNull.Value);
                myCommand.Parameters.AddWithValue("@Local", (obLocal != DBNull.Value && obLocal.ToString() != "") ? obLocal : DBNull.Value);

                //verificar se existe a mesma marcação inserida (serve para validar duplicassão de bases de dados distintas com timezones diferentes á mesma hora)
                object obResult = myCommand.ExecuteScalar();

                if (obResult == null || obResult == DBNull.Value)
                {
                    // The insert reuses the lookup's parameters, and @IDTerminal was added above
                    // only for this statement.
                    myCommand.CommandText = @"INSERT INTO TerminaisMarcacoesLocais(IDTerminal,Data,Hora,Cartao,IDFuncionario,DataInsercao,CentroCusto,Local) 
                                        VALUES(@IDTerminal,@Data,@Hora,@Cartao,@IDFuncionario,GETDATE(),@CentroCusto,@Local);";
                    myCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Stores an access event in TerminaisMarcacoesAcesso with the same first-event check and
        /// check-then-insert steps as the clock-in path. It always keeps seconds and has no code,
        /// cost centre or location. On insert it returns the new identity and sets
        /// bMarcacaoInserida and dtUltimaMarcacao; a duplicate leaves all three untouched.
        /// </summary>
        private static void InserirMarcacaoAcesso(SqlConnection myConn, int nMarcacoes, int nIDTerminal, DateTime dtDataHora, int nEnrollNumber, String strTecla, int nIDFuncionario, ref object obIDMarcacaoInseridaAcessos, ref bool bMarcacaoInserida, ref DateTime dtUltimaMarcacao, ref bool bPrimeiraMarcacao)
        {
            //verifica se é a primeira marcação do funcionário neste terminal
            if (bPrimeiraMarcacao)
            {
                SqlCommand cmnd = new SqlCommand("SELECT TOP 1 IDMarcacaoAcesso FROM TerminaisMarcacoesAcesso WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal", myConn);
                cmnd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                cmnd.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                object obResult = cmnd.ExecuteScalar();
                if (obResult == null || obResult == DBNull.Value) bPrimeiraMarcacao = true; else bPrimeiraMarcacao = false;
            }

            // The duplicate check uses date, time to the second, card and employee. @IDTerminal,
            // @Tecla and @Tipo are added only for the INSERT that reuses this command.
            SqlCommand myCommand = new SqlCommand(@"SELECT TOP 1 IDMarcacaoAcesso FROM TerminaisMarcacoesAcesso WHERE Data=@Data AND Hora=@Hora AND Cartao=@Cartao AND IDFuncionario=@IDFuncionario", myConn);

            myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));
            myCommand.Parameters.AddWithValue("@Cartao", nEnrollNumber.ToString("000000000000"));
            myCommand.Parameters.AddWithValue("@Tecla", strTecla);
            myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
            switch (nMarcacoes)
            {
                case 0:
                    myCommand.Parameters.AddWithValue("@Tipo", "");
                    break;
                case 1:
                    myCommand.Parameters.AddWithValue("@Tipo", "EN");
                    break;
                case 2:
                    myCommand.Parameters.AddWithValue("@Tipo", "SA");
                    break;
            }
            object obResult2 = myCommand.ExecuteScalar();
            if (obResult2 == null || obResult2 == DBNull.Value)
            {
                myCommand.CommandText = @"INSERT INTO TerminaisMarcacoesAcesso(IDTerminal,Data,Hora,Cartao,Tecla,IDFuncionario,Tipo,DataInsercao) 
                                     VALUES(@IDTerminal, @Data, @Hora, @Cartao, @Tecla, @IDFuncionario, @Tipo, GETDATE()); SELECT SCOPE_IDENTITY()";
                obIDMarcacaoInseridaAcessos = myCommand.ExecuteScalar();
                bMarcacaoInserida = true;
                dtUltimaMarcacao = dtDataHora;
            }
        }

        private static void InserirEventoTemperatura(SqlConnection myConn, DateTime dtDataHora, int nIDTerminal, decimal dTemperatura)
        {
            SqlCommand myCommand = new SqlCommand(@"SELECT TOP 1 IDEventoTemperatura FROM TerminaisEventosTemperatura WHERE Data=@Data AND Hora=@Hora AND IDTerminal=@IDTerminal", myConn);
            myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));        
            myCommand.Parameters.AddWithValue("@Temperatura", dTemperatura);            
            object obResult = myCommand.ExecuteScalar();
            if (obResult == null || obResult == DBNull.Value)
            {
                myCommand.CommandText = @"INSERT INTO TerminaisEventosTemperatura(IDTerminal,Data,Hora,Temperatura,DataInsercao) VALUES(@IDTerminal, @Data, @Hora, @Temperatura, GETDATE())";
                myCommand.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Applies a task event to the employee's latest unfinished TarefasMarcacoes row for the
        /// task code (Estado other than 3, newest Data and Hora first). With no such row, a new one
        /// is created in state 1; otherwise the existing row moves to a new state. Every call then
        /// adds a history row to TarefasMarcacoesEstados, recomputes worked and paused time, marks
        /// the event as inserted and clears the pending task fields the caller holds.
        /// </summary>
        private static void InserirMarcacaoTarefa(SqlConnection myConn, int nIDTerminal, DateTime dtDataHora, int nIDFuncionario, ref int? nIDCodigoTarefa, ref DateTime? dtTempoEstimado, ref string strReferencia, ref bool? bTerminarTarefa, object obCentroCusto, object obLocal, ref bool bMarcacaoInserida, ref DateTime dtUltimaMarcacao, ref DateTime dtUltimaMarcacaoTarefa)
        {   
            SqlCommand myCommand = new SqlCommand(@"SELECT TOP 1 IDTarefaMarcacao FROM TarefasMarcacoes WHERE IDFuncionario=@IDFuncionario AND IDCodigoTarefa=@IDCodigoTarefa AND Estado<>3 ORDER BY Data DESC,HORA DESC", myConn);
            myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
            myCommand.Parameters.AddWithValue("@IDCodigoTarefa", nIDCodigoTarefa);
            object obTarefaMarcacao = myCommand.ExecuteScalar();

            // Defaults for a new task are state 1 (started) and 0 percent; the else branch
            // overrides them.
            int nEstado = 1;
            int nPercentagemConcluida = 0;
            //caso nao encontre a tarefa o é inserida por defeito (o estado é 1 = Inicio da tarefa)
            if (obTarefaMarcacao == null || obTarefaMarcacao == DBNull.Value)
            {
                myCommand = new SqlCommand(@"INSERT INTO TarefasMarcacoes(Referencia,Data,Hora,IDCodigoTarefa,IDFuncionario,Local,CentroCusto,DeviceID,Estado,
TempoEstimado,DataPrevista,Materiais,Documento,Observacoes) VALUES(@Referencia,@Data,@Hora,@IDCodigoTarefa,@IDFuncionario,@Local,@CentroCusto,@DeviceID,@Estado,
@TempoEstimado,@DataPrevista,@Materiais,@Documento,@Observacoes);SELECT SCOPE_IDENTITY()", myConn);
                myCommand.Parameters.AddWithValue("@Referencia", strReferencia);
                myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
                // Task times keep the full time of day, including fractions of a second, unlike
                // the clock-in tables.
                myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
                myCommand.Parameters.AddWithValue("@IDCodigoTarefa", nIDCodigoTarefa);
                myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                myCommand.Parameters.AddWithValue("@Local", obLocal);
                myCommand.Parameters.AddWithValue("@CentroCusto", obCentroCusto);
                myCommand.Parameters.AddWithValue("@DeviceID", "");
                myCommand.Parameters.AddWithValue("@Estado", nEstado);
                myCommand.Parameters.AddWithValue("@TempoEstimado", dtTempoEstimado);
                // DataPrevista is the current date on the machine running this code, not the event
                // date.
                myCommand.Parameters.AddWithValue("@DataPrevista", DateTime.Today.Date);
                myCommand.Parameters.AddWithValue("@Materiais", "");
                myCommand.Parameters.AddWithValue("@Documento", "");
                myCommand.Parameters.AddWithValue("@Observacoes", "");
                // ExecuteScalar returns the new identity, so from here on obTarefaMarcacao holds
                // the task row id on both branches.
                obTarefaMarcacao = myCommand.ExecuteScalar();
            }
            else
            {
                // bTerminarTarefa is nullable, and only an explicit true finishes the task with
                // state 3 and 100 percent. Null or false switches between running and paused.
                if (bTerminarTarefa == true)
                {
                    nEstado = 3;//Fim da tarefa
                    nPercentagemConcluida = 100;
                }
                else
                {
                    SqlCommand myCommand2 = new SqlCommand(@"SELECT TOP 1 Estado FROM TarefasMarcacoes WHERE IDTarefaMarcacao=@IDTarefaMarcacao", myConn);
                    myCommand2.Parameters.AddWithValue("@IDTarefaMarcacao", obTarefaMarcacao);
                    int nLastEstado = Convert.ToInt32(myCommand2.ExecuteScalar());
                    // A stored state of 0 or 2 (paused) resumes to 1, and any other stored state,
                    // such as 1, pauses to 2. Example: a task last at 1 gets 2 on this event, and
                    // the next event brings it back to 1.
                    if (nLastEstado == 0 || nLastEstado == 2)
                    {
                        nEstado = 1; //Inicio da tarefa
                    }
                    else
                    {
                        nEstado = 2; //Pausar a tarefa
                    }
                }

                // Moves the row's Data and Hora to this event, which are the columns the lookup
                // above sorts on. Observacoes is cleared, and the percentage stays 0 unless the
                // task was finished.
                myCommand = new SqlCommand("UPDATE TarefasMarcacoes SET Estado=@Estado,PercentagemConcluida=@PercentagemConcluida,Data=@Data,Hora=@Hora,Observacoes=@Observacoes WHERE IDTarefaMarcacao=@IDTarefaMarcacao", myConn);
                myCommand.Parameters.AddWithValue("@Estado", nEstado);
                myCommand.Parameters.AddWithValue("@PercentagemConcluida", nPercentagemConcluida);
                myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
                myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
                myCommand.Parameters.AddWithValue("@Observacoes", "");
                myCommand.Parameters.AddWithValue("@IDTarefaMarcacao", obTarefaMarcacao);
                myCommand.ExecuteNonQuery();
            }

            // One history row is written per event, with empty geolocation fields and NoGeo set to
            // false. This history is what CalcularTemposTarefa replays.
            myCommand = new SqlCommand(@"INSERT INTO TarefasMarcacoesEstados(IDTarefaMarcacao,Data,Hora,DeviceID,Estado,PercentagemConcluida,Longitude,Latitude,Localizacao,NoGeo,Observacoes) 
VALUES(@IDTarefaMarcacao,@Data,@Hora,@DeviceID,@Estado,@PercentagemConcluida,@Longitude,@Latitude,@Localizacao,@NoGeo,@Observacoes)", myConn);
            myCommand.Parameters.AddWithValue("@IDTarefaMarcacao", obTarefaMarcacao);
            myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(dtDataHora.TimeOfDay));
            myCommand.Parameters.AddWithValue("@DeviceID", "");
            myCommand.Parameters.AddWithValue("@Estado", nEstado);
            myCommand.Parameters.AddWithValue("@PercentagemConcluida", nPercentagemConcluida);
            myCommand.Parameters.AddWithValue("@Latitude", "");
            myCommand.Parameters.AddWithValue("@Longitude", "");
            myCommand.Parameters.AddWithValue("@Localizacao", "");
            myCommand.Parameters.AddWithValue("@NoGeo", false);
            myCommand.Parameters.AddWithValue("@Observacoes", "");
            myCommand.ExecuteNonQuery();

            // Runs after the history insert so the new state is counted in the totals.
            CalcularTemposTarefa(myConn, obTarefaMarcacao);

            bMarcacaoInserida = true;
            dtUltimaMarcacao = dtDataHora;
            nIDCodigoTarefa = null;
            dtTempoEstimado = null;
            strReferencia = "";
            dtUltimaMarcacaoTarefa = new DateTime(1900, 1, 1);
            bTerminarTarefa = null;
        }

        /// <summary>
        /// Rebuilds worked and paused time for one task from its whole state history, replaying
        /// rows oldest first and writing both totals to TarefasMarcacoes. Both totals are stored as
        /// 1900-01-01 plus the duration, the same time-only form used for Hora. Each call starts
        /// from zero and overwrites the stored totals, so it can be run again at any time.
        /// </summary>
        public static void CalcularTemposTarefa(SqlConnection myConn, object obIDTarefaMarcacao)
        {
            string strLastEstado = "";
            // 1900-01-01 marks "not set"; dtPausa holds it while no pause is open.
            DateTime dtInicio = new DateTime(1900, 1, 1);
            DateTime dtPausa = new DateTime(1900, 1, 1);

            TimeSpan tsTempoTotalPausa = new TimeSpan();
            TimeSpan tsTempoTotalRealizado = new TimeSpan();

            DataTable dt = new DataTable();
            // Data+Hora adds the time-only value, which is based on 1900-01-01 (day zero for SQL
            // Server datetime), to the date, giving one timestamp per row.
            SqlDataAdapter da = new SqlDataAdapter("SELECT Estado, Data+Hora AS DataHora FROM TarefasMarcacoesEstados WHERE IDTarefaMarcacao=@IDTarefaMarcacao ORDER BY Data,Hora", myConn);
            da.SelectCommand.Parameters.AddWithValue("@IDTarefaMarcacao", obIDTarefaMarcacao);
            da.Fill(dt);
            foreach (DataRow drHistory in dt.Rows)
            {
                // A NULL state reads as 0. It matches no case below but still becomes the last
                // state.
                string strEstado = drHistory["Estado"] == DBNull.Value ? "0" : drHistory["Estado"].ToString();
                DateTime dtDataHora = Convert.ToDateTime(drHistory["DataHora"]);
                switch (strEstado)
                {
                    //inicio
                    case "1":
                        dtInicio = dtDataHora;
                        // A start that follows an open pause adds the gap to paused time and
                        // closes the pause.
                        if (dtPausa != new DateTime(1900, 1, 1))
                        {
                            if (dtInicio > dtPausa)
                            {
                                tsTempoTotalPausa = tsTempoTotalPausa + (dtInicio - dtPausa);
                                dtPausa = new DateTime(1900, 1, 1);
                            }
                        }
                        break;
                    //pausa
                    case "2":
                        dtPausa = dtDataHora;
                        // A pause adds the time since the latest start to worked time.
                        tsTempoTotalRealizado = tsTempoTotalRealizado + (dtDataHora - dtInicio);
                        break;
                    //fim
                    case "3":
                        // A finish right after a start adds the time since that start. Example:
                        // start 09:00, pause 10:00, start 10:30, finish 12:00 gives worked 1:00 +
                        // 1:30 = 2:30 and paused 0:30, stored as 1900-01-01 02:30 and 1900-01-01
                        // 00:30.
                        if (strLastEstado == "1")
                        {
                            tsTempoTotalRealizado = tsTempoTotalRealizado + (dtDataHora - dtInicio);
                        }
                        else
                        {
                            if (dtPausa != new DateTime(1900, 1, 1))
                            {
                                tsTempoTotalRealizado = tsTempoTotalRealizado + (dtDataHora - dtPausa);
                            }
                        }
                        break;
                }
                // Kept so the finish case can tell whether it directly follows a start.
                strLastEstado = strEstado;
            }

            SqlCommand myCommand = new SqlCommand("UPDATE TarefasMarcacoes SET TempoTerminado=@TempoTerminado,TempoParado=@TempoParado WHERE IDTarefaMarcacao=@IDTarefaMarcacao", myConn);
            myCommand.Parameters.AddWithValue("@IDTarefaMarcacao", obIDTarefaMarcacao);
            myCommand.Parameters.AddWithValue("@TempoTerminado", new DateTime(1900, 1, 1).Add(tsTempoTotalRealizado));
            myCommand.Parameters.AddWithValue("@TempoParado", new DateTime(1900, 1, 1).Add(tsTempoTotalPausa));
            myCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the ids of active employees whose access profile matches and whose
        /// CST_FullControl is 0 or NULL. The inner join with FuncionariosMinucias keeps only
        /// employees that have at least one row there.
        /// </summary>
        public static List<int> GetFuncionariosByPerfilAcesso(SqlConnection myConn, int nPerfilAcesso)
        {
            List<int> list = new List<int>();

            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(@"SELECT  dbo.Funcionarios.IDFuncionario
FROM            dbo.Funcionarios INNER JOIN dbo.FuncionariosMinucias ON dbo.Funcionarios.IDFuncionario = dbo.FuncionariosMinucias.IDFuncionario WHERE PerfilAcesso=@PerfilAcesso AND Activo=1 AND ISNULL(CST_FullControl,0)=0", myConn);
            da.SelectCommand.Parameters.AddWithValue("@PerfilAcesso", nPerfilAcesso);
            da.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {
                list.Add(Convert.ToInt32(dr["IDFuncionario"]));
            }

            return list;
        }

        /// <summary>
        /// Returns, without repeats, the employees linked to the terminal whose dismissal date is
        /// before today. DATEADD(dd, 0, DATEDIFF(dd, 0, GETDATE())) is today at midnight on the
        /// server, so someone dismissed today is not included yet, and the 1900-01-01 value is
        /// excluded.
        /// </summary>
        public static List<int> GetFuncionariosDemitidos(SqlConnection myConn, int nIDTerminal)
        {
            List<int> list = new List<int>();

            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(@"SELECT DISTINCT Funcionarios.IDFuncionario FROM Funcionarios INNER JOIN FuncionariosTerminais ON Funcionarios.IDFuncionario = FuncionariosTerminais.IDFuncionario 
INNER JOIN Terminais ON FuncionariosTerminais.IDTerminal = Terminais.IDTerminal WHERE (Funcionarios.DataDemissao < DATEADD(dd, 0, DATEDIFF(dd, 0, GETDATE()))) AND (Funcionarios.DataDemissao <> '1900-1-1 00:00:00')
AND FuncionariosTerminais.IDTerminal=@IDTerminal", myConn);
            da.SelectCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            da.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {
                list.Add(Convert.ToInt32(dr["IDFuncionario"]));
            }

            return list;
        }

        //PARTE DO ALPR
        public static List<ALPRVeiculo> GetLPRVeiculos(string strConn)
        {
            // Loads every vehicle, ordered by description and then plate; SqlDataAdapter opens and
            // closes its own connection from the string. A missing plate or description becomes
            // empty text and a missing entity becomes 0, while IDVeiculo is read without a null
            // check.
            List<ALPRVeiculo> list = new List<ALPRVeiculo>();

            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter("SELECT * FROM LPRVeiculos ORDER BY Descricao,Matricula", strConn);
            da.Fill(dt);
            foreach (DataRow drLPRVeiculo in dt.Rows)
            {
                ALPRVeiculo lprVeiculo = new ALPRVeiculo();
                lprVeiculo.nIDVeiculo = Convert.ToInt32(drLPRVeiculo["IDVeiculo"]);
                lprVeiculo.strMatricula = drLPRVeiculo["Matricula"] == DBNull.Value ? "" : drLPRVeiculo["Matricula"].ToString();
                lprVeiculo.strDescricao = drLPRVeiculo["Descricao"] == DBNull.Value ? "" : drLPRVeiculo["Descricao"].ToString();

                lprVeiculo.nIDEntidade = drLPRVeiculo["IDEntidade"] == DBNull.Value ? 0 : Convert.ToInt32(drLPRVeiculo["IDEntidade"]);

                list.Add(lprVeiculo);
            }

            return list;
        }

        /// <summary>
        /// Returns the ids of the vehicles linked to a terminal, in the order the server returns
        /// them, since the query has no ORDER BY.
        /// </summary>
        public static List<int> GetLPRVeiculosTerminais(string strConn, int nIDTerminal)
        {
            List<int> list = new List<int>();

            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter("SELECT IDVeiculo FROM LPRVeiculosTerminais WHERE IDTerminal=@IDTerminal", strConn);
            da.SelectCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            da.Fill(dt);
            foreach (DataRow drLPRVeiculoTerminal in dt.Rows)
            {
                list.Add(Convert.ToInt32(drLPRVeiculoTerminal["IDVeiculo"]));
            }

            return list;
        }

        /// <summary>
        /// Adds or removes the link between a service code and a terminal. Adding deletes any
        /// existing link and then inserts, both in one batch, so repeated adds leave a single row;
        /// removing only deletes. Any error is rethrown wrapped, with the method name as the
        /// message and the original as the inner exception, and the connection is closed in finally
        /// either way.
        /// </summary>
        public static void UpdateServicosTerminais(string strConn, int nIDTerminal, int nIDCodigoServico, bool bAdicionar)
        {
            SqlConnection con = new SqlConnection(strConn);
            try
            {
                con.Open();

                String strCommand = @"DELETE FROM CodigosServicoTerminais WHERE IDCodigoServico=@IDCodigoServico AND IDTerminal=@IDTerminal;
                        INSERT INTO CodigosServicoTerminais(IDCodigoServico,IDTerminal) VALUES(@IDCodigoServico,@IDTerminal)";
                if (!bAdicionar)
                {
                    strCommand = @"DELETE FROM CodigosServicoTerminais WHERE IDCodigoServico=@IDCodigoServico AND IDTerminal=@IDTerminal";
                }

                SqlCommand myCommand3 = new SqlCommand(strCommand, con);
                myCommand3.Parameters.AddWithValue("@IDCodigoServico", nIDCodigoServico);
                myCommand3.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCommand3.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception("UpdateServicosTerminais", ex);
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// Uses the same add-or-remove steps as UpdateServicosTerminais, applied to the vehicle
        /// links in LPRVeiculosTerminais that GetLPRVeiculosTerminais reads.
        /// </summary>
        public static void UpdateVeiculosTerminais(string strConn, int nIDTerminal, int nIDVeiculo, bool bAdicionar)
        {
            SqlConnection con = new SqlConnection(strConn);
            try
            {
                con.Open();

                String strCommand = @"DELETE FROM LPRVeiculosTerminais WHERE IDVeiculo=@IDVeiculo AND IDTerminal=@IDTerminal;
                        INSERT INTO LPRVeiculosTerminais(IDVeiculo,IDTerminal) VALUES(@IDVeiculo,@IDTerminal)";
                if (!bAdicionar)
                {
                    strCommand = @"DELETE FROM LPRVeiculosTerminais WHERE IDVeiculo=@IDVeiculo AND IDTerminal=@IDTerminal";
                }

                SqlCommand myCommand3 = new SqlCommand(strCommand, con);
                myCommand3.Parameters.AddWithValue("@IDVeiculo", nIDVeiculo);
                myCommand3.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCommand3.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception("UpdateVeiculosTerminais", ex);
            }
            finally
            {
                con.Close();
            }
        }
    }
}
