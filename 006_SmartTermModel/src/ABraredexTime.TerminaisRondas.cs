/*
 * Static data-access helpers on the partial class ABraredexTime that read and write
 * terminal-related SQL Server tables: patrol terminals, lookup lists, bell schedules, access
 * profiles, device registration codes, a message log, administrator cards, holidays and clocking
 * records. Methods that take a connection string create, open and close their own SqlConnection
 * and report the outcome as a string, empty on success or the exception text on failure. Methods
 * that take a SqlConnection use it as given and never close it, so its lifetime stays with the
 * caller. Readers fill a DataTable and map each row to a model object, replacing DBNull with "",
 * 0, null, false or 1900-01-01 defaults. Several readers append a caller-built filter clause
 * straight after the table name, so that text must be empty or start with WHERE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using SmartTermModel;
using Microsoft.Azure.CognitiveServices.Vision.Face;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;
using Microsoft.Rest;
using System.ServiceModel;
using System.Globalization;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        #region Terminais de Ronda

            /// <summary>
            /// Inserts a patrol terminal row after refusing a duplicate non-empty serial number.
            /// Returns "" on success, a Portuguese duplicate message when the serial already
            /// exists, or the exception text if opening, counting or inserting fails.
            /// </summary>
            public static string InsertTerminalRondas(string strConn, string strNome, string strModelo,string strPorta,string strNumeroSerie,string strGrupo,string strComunicacao)
            {
                SqlConnection myConnection = new SqlConnection(strConn);
                try
                {
                    myConnection.Open();

                    #region Verificar se existe o mesmo número de série

                        // An empty serial skips the uniqueness check, so any number of rows may
                        // share an empty serial. A null serial passes this test and is counted as
                        // an empty string by the ?? below.
                        if (strNumeroSerie != "")
                        {
                            SqlCommand myCountCommand = new SqlCommand("SELECT COUNT(*) FROM TerminaisRondas WHERE NumeroSerie=@NumeroSerie", myConnection);
                            myCountCommand.Parameters.AddWithValue("@NumeroSerie", strNumeroSerie ?? "");

                            int nCount = Convert.ToInt32(myCountCommand.ExecuteScalar());

                            // This return happens inside try, so the finally block still closes
                            // the connection before the message reaches the caller.
                            if(nCount > 0)
                                return "Já existe um terminal registado com o número de série " + strNumeroSerie + "!";
                        }

                    #endregion
                    
                    #region Registar
                
                    // Every column is sent as a parameter, so the values are never spliced into
                    // the SQL text.
                    SqlCommand myCommand = new SqlCommand("INSERT INTO TerminaisRondas(Nome,Modelo,Porta,NumeroSerie,Grupo,Comunicacao) VALUES(@Nome,@Modelo,@Porta,@NumeroSerie,@Grupo,@Comunicacao)", myConnection);

                    myCommand.Parameters.AddWithValue("@Nome", strNome);
                    myCommand.Parameters.AddWithValue("@Modelo", strModelo);
                    myCommand.Parameters.AddWithValue("@Porta", strPorta);
                    myCommand.Parameters.AddWithValue("@NumeroSerie", strNumeroSerie);
                    myCommand.Parameters.AddWithValue("@Grupo", strGrupo);
                    myCommand.Parameters.AddWithValue("@Comunicacao", strComunicacao);

                    myCommand.ExecuteNonQuery();

                    #endregion
                }
                catch(Exception _ex)
                {
                    return _ex.ToString();
                }
                finally
                {
                    myConnection.Close();
                }
                // Callers tell success from failure only by comparing the result with "".
                return "";
            }

            public static string UpdateTerminalRondas(string strConn, ATerminal _rowTerminal)
            {
                SqlConnection myConnection = new SqlConnection(strConn);
                try
                {
                    myConnection.Open();

                    DataTable myTable = new DataTable();

                    // The TOP 1 query is only there to learn the table's column names. Fill still
                    // creates the columns when the table has no rows, so the Contains check below
                    // works on an empty table.
                    new SqlDataAdapter("SELECT TOP 1 * FROM TerminaisRondas", myConnection).Fill(myTable);

                    string strSQLUpdate = "";

                    var myCommand = new SqlCommand("", myConnection);

                    foreach (PropertyInfo propertyInfo in _rowTerminal.GetType().GetProperties())
                    {
                        // Both key properties are kept out of the SET list, so neither id is ever
                        // overwritten. IDTerminalRondas is used only in the WHERE clause.
                        if (propertyInfo.Name == "IDTerminal" || propertyInfo.Name == "IDTerminalRondas" || !myTable.Columns.Contains(propertyInfo.Name))
                            continue;

                        // The comma goes before every item except the first, so the list never
                        // starts or ends with a separator.
                        if (strSQLUpdate != "")
                            strSQLUpdate += ",";

                        strSQLUpdate += propertyInfo.Name + "=@" + propertyInfo.Name;

                        // A null property value is passed as DBNull.Value. SqlClient would
                        // otherwise treat the parameter as not supplied, instead of writing NULL.
                        myCommand.Parameters.AddWithValue("@" + propertyInfo.Name, (propertyInfo.GetValue(_rowTerminal, null) == null) ? DBNull.Value : propertyInfo.GetValue(_rowTerminal, null));
                    }

                    // If no property matched a column, the SET list is empty and the server
                    // rejects the statement. That error is caught and returned as text.
                    myCommand.CommandText = "UPDATE TerminaisRondas SET " + strSQLUpdate + " WHERE IDTerminalRondas = @IDTerminalRondas";

                    myCommand.Parameters.AddWithValue("@IDTerminalRondas", _rowTerminal.IDTerminalRondas);

                    myCommand.ExecuteNonQuery();
                }
                catch (Exception _ex)
                {
                    return _ex.ToString();
                }
                finally
                {
                    myConnection.Close();
                }
                return "";
            }

            /// <summary>
            /// Deletes one patrol terminal by id and returns "" or the exception text. The id is an
            /// int, so concatenating it can only produce a number in the WHERE clause.
            /// </summary>
            public static string DeleteTerminalRondas(string strConn, int nIDTerminalRondas)
            {
                SqlConnection myConnection = new SqlConnection(strConn);
                try
                {
                    myConnection.Open();

                    SqlCommand myCommand = new SqlCommand("DELETE FROM TerminaisRondas WHERE IDTerminalRondas=" + nIDTerminalRondas, myConnection);

                    myCommand.ExecuteNonQuery();
                }
                catch (Exception _ex)
                {
                    return _ex.ToString();
                }
                finally
                {
                    myConnection.Close();
                }
                return "";
            }

        #endregion

        #region Tabela Ajuda

            /// <summary>
            /// Returns the active cost centres for a selection list. The first entry is always a
            /// default-constructed ACentroCusto, so even an empty table yields a one-item list. The
            /// adapter opens and closes its own connection from the string, and query errors are
            /// not caught here.
            /// </summary>
            public static List<ACentroCusto> GetCentroCustos(string strConn)
            {
                List<ACentroCusto> listCentroCustos = new List<ACentroCusto> { new ACentroCusto() };

                DataTable myTable = new DataTable();

                // Descricao is built in SQL as code, " | " and description, so code "C1" with
                // "Obras" gives "C1 | Obras". With SQL Server's default concatenation rules, a
                // NULL description makes the whole value NULL, which ToString turns into "".
                new SqlDataAdapter("SELECT CentroCusto, CentroCusto + ' | ' + Descricao AS Descricao FROM CentrosCusto WHERE Ativo=1 ORDER BY CentroCusto,Descricao", strConn).Fill(myTable);

                foreach (DataRow myRow in myTable.Rows)
                {
                    listCentroCustos.Add(new ACentroCusto()
                    {
                        CentroCusto = myRow["CentroCusto"].ToString(),
                        Descricao = myRow["Descricao"].ToString()
                    });
                }

                return listCentroCustos;
            }

            /// <summary>
            /// Same pattern as GetCentroCustos for active Locais rows. The first item is always a
            /// blank ALocal, and Descricao comes from Local and DescricaoProjecto joined by " | ".
            /// </summary>
            public static List<ALocal> GetLocais(string strConn)
            {
                List<ALocal> listLocais = new List<ALocal> { new ALocal() };

                DataTable myTable = new DataTable();

                new SqlDataAdapter("SELECT Local, Local + ' | ' + DescricaoProjecto AS Descricao FROM Locais WHERE Ativo=1 ORDER BY Local,DescricaoProjecto", strConn).Fill(myTable);

                foreach (DataRow myRow in myTable.Rows)
                {
                    listLocais.Add(new ALocal()
                    {
                        Local = myRow["Local"].ToString(),
                        Descricao = myRow["Descricao"].ToString()
                    });
                }

                return listLocais;
            }

        #endregion

        #region TerminaisToques

            /// <summary>
            /// Reads bell schedules, optionally narrowed by strFiltro, ordered by name. Each
            /// weekday and holiday column stays as raw text (a "|"-separated list of times, as
            /// GetToquesOnline parses it), with NULL mapped to "". IDToque is not null-checked, so
            /// a NULL id would throw.
            /// </summary>
            public static List<AToque> GetTerminaisToques(SqlConnection myConn, string strFiltro)
            {
                List<AToque> listTerminaisToques = new List<AToque>();

                DataTable myTable = new DataTable();

                new SqlDataAdapter("SELECT * FROM TerminaisToques " + strFiltro + " ORDER BY Nome", myConn).Fill(myTable);

                foreach (DataRow myRow in myTable.Rows)
                {
                    listTerminaisToques.Add(new AToque()
                    {
                        IDToque = Convert.ToInt32(myRow["IDToque"]),
                        Nome = (myRow["Nome"] == DBNull.Value) ? "" : myRow["Nome"].ToString(),
                        Segunda = (myRow["Segunda"] == DBNull.Value) ? "" : myRow["Segunda"].ToString(),
                        Terca = (myRow["Terca"] == DBNull.Value) ? "" : myRow["Terca"].ToString(),
                        Quarta = (myRow["Quarta"] == DBNull.Value) ? "" : myRow["Quarta"].ToString(),
                        Quinta = (myRow["Quinta"] == DBNull.Value) ? "" : myRow["Quinta"].ToString(),
                        Sexta = (myRow["Sexta"] == DBNull.Value) ? "" : myRow["Sexta"].ToString(),
                        Sabado = (myRow["Sabado"] == DBNull.Value) ? "" : myRow["Sabado"].ToString(),
                        Domingo = (myRow["Domingo"] == DBNull.Value) ? "" : myRow["Domingo"].ToString(),
                        Feriado = (myRow["Feriado"] == DBNull.Value) ? "" : myRow["Feriado"].ToString()
                    });
                }

                return listTerminaisToques;
            }

        #endregion

        #region TerminaisPerfis

        /// <summary>
        /// Reads terminal access profiles with up to three day ranges and three time ranges each.
        /// The unboxing casts (int?) and (DateTime?) need the stored value to be exactly int or
        /// DateTime; any other column type throws InvalidCastException instead of converting. No
        /// ORDER BY is applied, so row order is whatever the server returns.
        /// </summary>
        public static List<ATerminalPerfil> GetTerminaisPerfis(SqlConnection myConn, string strFiltro)
        {
            List<ATerminalPerfil> listTerminaisPerfis = new List<ATerminalPerfil>();

            DataTable myTable = new DataTable();

            new SqlDataAdapter("SELECT * FROM TerminaisPerfis " + strFiltro, myConn).Fill(myTable);

            foreach (DataRow myRow in myTable.Rows)
            {
                listTerminaisPerfis.Add(new ATerminalPerfil()
                {
                    IDTerminalPerfil = Convert.ToInt32(myRow["IDTerminalPerfil"]),
                    Nome = (myRow["Nome"] == DBNull.Value) ? "" : myRow["Nome"].ToString(),
                    PerfilAcesso = (myRow["PerfilAcesso"] == DBNull.Value) ? 0 : Convert.ToInt32(myRow["PerfilAcesso"]),
                    DiaInicial1 = (myRow["DiaInicial1"] == DBNull.Value) ? (int?)null : (int?)myRow["DiaInicial1"],
                    DiaInicial2 = (myRow["DiaInicial2"] == DBNull.Value) ? (int?)null : (int?)myRow["DiaInicial2"],
                    DiaInicial3 = (myRow["DiaInicial3"] == DBNull.Value) ? (int?)null : (int?)myRow["DiaInicial3"],
                    DiaFinal1 = (myRow["DiaFinal1"] == DBNull.Value) ? (int?)null : (int?)myRow["DiaFinal1"],
                    DiaFinal2 = (myRow["DiaFinal2"] == DBNull.Value) ? (int?)null : (int?)myRow["DiaFinal2"],
                    DiaFinal3 = (myRow["DiaFinal3"] == DBNull.Value) ? (int?)null : (int?)myRow["DiaFinal3"],
                    HoraInicial1 = (myRow["HoraInicial1"] == DBNull.Value) ? (DateTime?)null : (DateTime?)myRow["HoraInicial1"],
                    HoraInicial2 = (myRow["HoraInicial2"] == DBNull.Value) ? (DateTime?)null : (DateTime?)myRow["HoraInicial2"],
                    HoraInicial3 = (myRow["HoraInicial3"] == DBNull.Value) ? (DateTime?)null : (DateTime?)myRow["HoraInicial3"],
                    HoraFinal1 = (myRow["HoraFinal1"] == DBNull.Value) ? (DateTime?)null : (DateTime?)myRow["HoraFinal1"],
                    HoraFinal2 = (myRow["HoraFinal2"] == DBNull.Value) ? (DateTime?)null : (DateTime?)myRow["HoraFinal2"],
                    HoraFinal3 = (myRow["HoraFinal3"] == DBNull.Value) ? (DateTime?)null : (DateTime?)myRow["HoraFinal3"],
                    Portas = (myRow["Portas"] == DBNull.Value) ? "" : myRow["Portas"].ToString()
                });
            }

            return listTerminaisPerfis;
        }

        #endregion

        #region TerminaisPerfisAcessoLivre

        /// <summary>
        /// Reads free-access profiles ordered by name and start. A NULL Inicio or Fim becomes
        /// 1900-01-01, and a NULL weekday or holiday flag becomes false, so callers never receive
        /// nulls from this method.
        /// </summary>
        public static List<ATerminalPerfilAcessoLivre> GetTerminaisPerfisAcessoLivre(SqlConnection myConn, string strFiltro)
        {
            List<ATerminalPerfilAcessoLivre> listTerminaisPerfisAcessoLivre = new List<ATerminalPerfilAcessoLivre>();

            DataTable myTable = new DataTable();

            new SqlDataAdapter("SELECT * FROM TerminaisPerfisAcessoLivre " + strFiltro + " ORDER BY Nome,Inicio", myConn).Fill(myTable);

            foreach (DataRow myRow in myTable.Rows)
            {
                listTerminaisPerfisAcessoLivre.Add(new ATerminalPerfilAcessoLivre()
                {
                    IDTerminalPerfilAcessoLivre = Convert.ToInt32(myRow["IDTerminalPerfilAcessoLivre"]),
                    Nome = (myRow["Nome"] == DBNull.Value) ? "" : myRow["Nome"].ToString(),
                    Inicio = (myRow["Inicio"] == DBNull.Value) ? new DateTime(1900, 1, 1) : Convert.ToDateTime(myRow["Inicio"]),
                    Fim = (myRow["Fim"] == DBNull.Value) ? new DateTime(1900, 1, 1) : Convert.ToDateTime(myRow["Fim"]),
                    Segunda = (myRow["Segunda"] != DBNull.Value && Convert.ToBoolean(myRow["Segunda"])),
                    Terca = (myRow["Terca"] != DBNull.Value && Convert.ToBoolean(myRow["Terca"])),
                    Quarta = (myRow["Quarta"] != DBNull.Value && Convert.ToBoolean(myRow["Quarta"])),
                    Quinta = (myRow["Quinta"] != DBNull.Value && Convert.ToBoolean(myRow["Quinta"])),
                    Sexta = (myRow["Sexta"] != DBNull.Value && Convert.ToBoolean(myRow["Sexta"])),
                    Sabado = (myRow["Sabado"] != DBNull.Value && Convert.ToBoolean(myRow["Sabado"])),
                    Domingo = (myRow["Domingo"] != DBNull.Value && Convert.ToBoolean(myRow["Domingo"])),
                    Feriado = (myRow["Feriado"] != DBNull.Value && Convert.ToBoolean(myRow["Feriado"]))
                });
            }

            return listTerminaisPerfisAcessoLivre;
        }

        #endregion

        #region PerfilTerminais

            /// <summary>
            /// Reads profile-to-terminal links that belong to this application. Each row carries
            /// either a regular terminal id or a patrol terminal id, with a NULL id mapped to 0.
            /// </summary>
            public static List<APerfilTerminais> GetPerfilTerminais(SqlConnection myConn, string strFiltro)
            {
                
                // An empty filter gets its own WHERE clause. A non-empty filter gets AND appended,
                // so it must already start with WHERE. ISNULL makes rows with a NULL Aplicacao
                // count as the default application value.
                if(String.IsNullOrEmpty(strFiltro))
                    strFiltro = " WHERE ISNULL(Aplicacao,'SmartTime')='SmartTime'";
                else
                    strFiltro += " AND ISNULL(Aplicacao,'SmartTime')='SmartTime'";

                List<APerfilTerminais> listPerfilTerminais = new List<APerfilTerminais>();
            
                DataTable myTable = new DataTable();

                new SqlDataAdapter("SELECT * FROM PerfisTerminais " + strFiltro, myConn).Fill(myTable);

                foreach (DataRow myRow in myTable.Rows)
                {
                    listPerfilTerminais.Add(new APerfilTerminais()
                    {
                        IDPerfil = Convert.ToInt32(myRow["IDPerfil"]),
                        IDTerminal = (myRow["IDTerminal"] == DBNull.Value) ? 0 : Convert.ToInt32(myRow["IDTerminal"]),
                        IDTerminalRondas = (myRow["IDTerminalRondas"] == DBNull.Value) ? 0 : Convert.ToInt32(myRow["IDTerminalRondas"])
                    });
                }

                return listPerfilTerminais;
            }

        #endregion

        #region CreateDefaultValue

        /// <summary>
        /// Inserts a row with two column values unless a row already has strValor in strCampo. The
        /// existence check looks only at the first column, so an existing match blocks the insert
        /// whatever its second column holds. Returns "" or the exception text.
        /// </summary>
        public static string CreateDefaultValue(string strConn, string strTabela, string strCampo, string strValor, string strCampo1, string strValor1)
        {
            SqlConnection myConnection = new SqlConnection(strConn);
            try
            {
                myConnection.Open();

                // The count and the conditional insert go to the server as one batch. Table and
                // column names are spliced into the text, while the values travel as parameters.
                SqlCommand myCommand = new SqlCommand(@"DECLARE @Count int;
                            SELECT @Count=COUNT(*) FROM " + strTabela + " WHERE " + strCampo + @"=@Valor;
                            IF @Count = 0 
                                INSERT INTO " + strTabela + "(" + strCampo + "," + strCampo1 + ") VALUES(@Valor,@Valor1)", myConnection);

                // Null values are stored and compared as empty strings rather than NULL.
                myCommand.Parameters.AddWithValue("@Valor", strValor ?? "");
                myCommand.Parameters.AddWithValue("@Valor1", strValor1 ?? "");

                myCommand.ExecuteNonQuery();
            }
            catch (Exception _ex)
            {
                return _ex.ToString();
            }
            finally
            {
                myConnection.Close();
            }

            return "";
        }

        /// <summary>
        /// One-column form of CreateDefaultValue: inserts strValor into strCampo only when no row
        /// already holds that value. Returns "" on success or the exception text.
        /// </summary>
        public static string CreateDefaultValue(string strConn, string strTabela, string strCampo, string strValor)
        {
            SqlConnection myConnection = new SqlConnection(strConn);
            try
            {
                myConnection.Open();

                SqlCommand myCommand = new SqlCommand(@"DECLARE @Count int;
                            SELECT @Count=COUNT(*) FROM " + strTabela + " WHERE " + strCampo + @"=@Valor;
                            IF @Count = 0 
                                INSERT INTO " + strTabela + "(" + strCampo + ") VALUES(@Valor)", myConnection);

                myCommand.Parameters.AddWithValue("@Valor", strValor ?? "");

                myCommand.ExecuteNonQuery();
            }
            catch (Exception _ex)
            {
                return _ex.ToString();
            }
            finally
            {
                myConnection.Close();
            }

            return "";
        }

        #endregion

        #region Terminais

            #region UpdateTerminal

                /// <summary>
                /// Stores a terminal's registration code, choosing the table and the columns from
                /// the model that ASmartTermModelObjects.GetModel derives from Modelo. The four
                /// S_Bridge variants update TerminaisRondas by IDTerminalRondas. S_IO always also
                /// writes NumeroSerie into Terminais. Any other model writes NumeroSerie only when
                /// bEmptyNumeroSerie is true. Returns "" on success or the exception text.
                /// </summary>
                public static string UpdateTerminal(string strConn, ATerminal _rowTerminal, bool bEmptyNumeroSerie)
                {
                    SqlConnection myConnection = new SqlConnection(strConn);
                    try
                    {
                        myConnection.Open();

                        ASmartTermModelObjects.Terminal eTerminalModel = ASmartTermModelObjects.GetModel(_rowTerminal.Modelo);

                        if (eTerminalModel == ASmartTermModelObjects.Terminal.S_Bridge || eTerminalModel == ASmartTermModelObjects.Terminal.S_Bridge_Wifi || eTerminalModel == ASmartTermModelObjects.Terminal.S_Bridge_Wifi_GL || eTerminalModel == ASmartTermModelObjects.Terminal.S_Bridge_GL)
                        {
                            SqlCommand myCommand = new SqlCommand("UPDATE TerminaisRondas SET CodigoRegisto=@CodigoRegisto WHERE IDTerminalRondas=@IDTerminalRondas", myConnection);
                            myCommand.Parameters.AddWithValue("@CodigoRegisto", _rowTerminal.CodigoRegisto);
                            // A missing IDTerminalRondas becomes 0, so the UPDATE changes only a
                            // row whose id is 0, if such a row exists.
                            myCommand.Parameters.AddWithValue("@IDTerminalRondas", _rowTerminal.IDTerminalRondas.GetValueOrDefault(0));
                            myCommand.ExecuteNonQuery();
                        }
                        else if (eTerminalModel == ASmartTermModelObjects.Terminal.S_IO)
                        {
                            SqlCommand myCommand = new SqlCommand("UPDATE Terminais SET CodigoRegisto=@CodigoRegisto, NumeroSerie=@NumeroSerie WHERE IDTerminal=@IDTerminal", myConnection);
                            myCommand.Parameters.AddWithValue("@CodigoRegisto", _rowTerminal.CodigoRegisto);
                            myCommand.Parameters.AddWithValue("@NumeroSerie", _rowTerminal.NumeroSerie);
                            myCommand.Parameters.AddWithValue("@IDTerminal", _rowTerminal.IDTerminal.GetValueOrDefault(0));
                            myCommand.ExecuteNonQuery();
                        }
                        else
                        {
                            // Both statement texts share the same parameter names, so one
                            // parameter set serves either branch.
                            SqlCommand myCommand = new SqlCommand(bEmptyNumeroSerie ? "UPDATE Terminais SET CodigoRegisto=@CodigoRegisto, NumeroSerie=@NumeroSerie WHERE IDTerminal=@IDTerminal" : "UPDATE Terminais SET CodigoRegisto=@CodigoRegisto WHERE IDTerminal=@IDTerminal", myConnection);
                            myCommand.Parameters.AddWithValue("@CodigoRegisto", _rowTerminal.CodigoRegisto);
                            myCommand.Parameters.AddWithValue("@IDTerminal", _rowTerminal.IDTerminal.GetValueOrDefault(0));
                            // @NumeroSerie is added in both cases. When the shorter UPDATE is
                            // chosen, the statement text does not reference it.
                            myCommand.Parameters.AddWithValue("@NumeroSerie", _rowTerminal.NumeroSerie);
                            myCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception _ex)
                    {
                        return _ex.ToString();
                    }
                    finally
                    {
                        myConnection.Close();
                    }

                    return "";
                }

            #endregion

        #endregion


        #region SmartTerminalLog

            /// <summary>
            /// Writes a log line on the caller's connection, which stays open afterwards. Returns
            /// "" on success or the exception text.
            /// </summary>
            public static string InsertSmartTerminalLog(SqlConnection myConn, string strMensagem)
            {
                try
                {
                    SqlCommand myCommand = new SqlCommand("INSERT INTO SmartTerminalLog(Data,Hora,Mensagem) VALUES(@Data,@Hora,@Mensagem)", myConn);

                    myCommand.Parameters.AddWithValue("@Data", DateTime.Now.Date);
                    // The time of day is stored on a 1900-01-01 base date, and the calendar date
                    // goes in the separate Data column.
                    myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900,1,1).Add(DateTime.Now.TimeOfDay));
                    // Messages longer than 150 characters are cut to their first 150; a
                    // 200-character message keeps characters 0 to 149. A null message throws on
                    // Length, and the catch returns that exception as text.
                    myCommand.Parameters.AddWithValue("@Mensagem", (strMensagem.Length > 150) ? strMensagem.Substring(0,150) : strMensagem);

                    myCommand.ExecuteNonQuery();
                }
                catch (Exception _ex)
                {
                    return _ex.ToString();
                }
                return "";
            }

        #endregion

        #region FuncionariosTerminaisAdministradores

            /// <summary>
            /// Returns the card numbers of active employees registered as administrators of one
            /// terminal. The id is an int concatenated into the query. An empty list means no
            /// active administrators for that terminal.
            /// </summary>
            public static List<string> GetFuncionariosAdministradores(SqlConnection myConn, int nIDTerminal)
            {
                List<string> listCartoes = new List<string>();
            
                DataTable myTable = new DataTable();

                new SqlDataAdapter(@"SELECT dbo.Funcionarios.Cartao FROM dbo.FuncionariosTerminaisAdministradores INNER JOIN
                         dbo.Funcionarios ON dbo.FuncionariosTerminaisAdministradores.IDFuncionario = dbo.Funcionarios.IDFuncionario WHERE dbo.Funcionarios.Activo = 1 AND IDTerminal = " + nIDTerminal, myConn).Fill(myTable);

                foreach (DataRow myRow in myTable.Rows)
                {
                    listCartoes.Add(myRow["Cartao"].ToString());
                }
            
                return listCartoes;
            }

        #endregion

        #region Feriados

            /// <summary>
            /// Reports whether any Feriados row matches strFiltro, which must be empty or begin
            /// with WHERE. ExecuteScalar gives null when no row matches. A matching first row whose
            /// IDMunicipio is NULL also yields false.
            /// </summary>
            public static bool GetFeriado(SqlConnection myConn, string strFiltro)
            {
                object myResult = new SqlCommand("SELECT Top 1 IDMunicipio FROM Feriados " + strFiltro, myConn).ExecuteScalar();

                if (myResult != null && myResult != DBNull.Value)
                    return true;
                else
                    return false;
            }


        #endregion


        #region GetToquesOnline

            /// <summary>
            /// Merges the bell times of every TerminaisToques row into one de-duplicated list per
            /// weekday. It also replaces listTerminais with the terminals that have the siren
            /// enabled, a non-empty Toques value, and a Modelo in strModelos. strModelos is spliced
            /// inside IN (...), so it must already be a valid SQL value list, quotes included where
            /// needed. Any exception is swallowed: the method then returns whatever times were
            /// collected before the failure, and listTerminais stays unchanged if the terminal
            /// query itself failed.
            /// </summary>
            public static Dictionary<DayOfWeek, List<TimeSpan>> GetToquesOnline(SqlConnection myConn, ref List<ATerminal> listTerminais, string strModelos)
            {
                // All seven weekdays are added up front, so the indexer lookups below never hit a
                // missing key.
                Dictionary<DayOfWeek, List<TimeSpan>> dicToquesTime = new Dictionary<DayOfWeek, List<TimeSpan>>();
                {
                    dicToquesTime.Add(DayOfWeek.Monday, new List<TimeSpan>());
                    dicToquesTime.Add(DayOfWeek.Tuesday, new List<TimeSpan>());
                    dicToquesTime.Add(DayOfWeek.Wednesday, new List<TimeSpan>());
                    dicToquesTime.Add(DayOfWeek.Thursday, new List<TimeSpan>());
                    dicToquesTime.Add(DayOfWeek.Friday, new List<TimeSpan>());
                    dicToquesTime.Add(DayOfWeek.Saturday, new List<TimeSpan>());
                    dicToquesTime.Add(DayOfWeek.Sunday, new List<TimeSpan>());
                }

                try
                {
                    // This query runs before the schedule rows are read. If it throws, no times
                    // are collected and all seven lists come back empty.
                    listTerminais = ABraredexTime.GetTerminais(myConn, "WHERE ActivarSirene=1 AND Toques<>'' AND Modelo IN (" + strModelos + ")");

                    DataTable myDataTable = new DataTable();

                    // All schedule rows are read without a filter, so times from every schedule
                    // end up in the same lists whichever terminal uses them.
                    new SqlDataAdapter("SELECT * FROM TerminaisToques", myConn).Fill(myDataTable);

                    foreach (DataRow datarow in myDataTable.Rows)
                    {
                        // A cell such as "8:00|12:30|" splits into "8:00" and "12:30";
                        // RemoveEmptyEntries drops the piece after the trailing bar. A NULL cell
                        // yields no entries.
                        string[] strToquesSegunda = ((datarow["Segunda"] == DBNull.Value) ? "" : datarow["Segunda"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesSegunda)
                        {
                            TimeSpan timeToque;

                            // The exact format is hours, a colon and two-digit minutes in the
                            // invariant culture. Entries that do not parse are skipped silently.
                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                // Contains keeps each time once per day even when several
                                // schedules list it. The lists keep the order of first appearance
                                // and are not sorted.
                                if (!dicToquesTime[DayOfWeek.Monday].Contains(timeToque))
                                    dicToquesTime[DayOfWeek.Monday].Add(timeToque);
                            }
                        }

                        string[] strToquesTerca = ((datarow["Terca"] == DBNull.Value) ? "" : datarow["Terca"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesTerca)
                        {
                            TimeSpan timeToque;

                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                if (!dicToquesTime[DayOfWeek.Tuesday].Contains(timeToque))
                                    dicToquesTime[DayOfWeek.Tuesday].Add(timeToque);
                            }
                        }

                        string[] strToquesQuarta = ((datarow["Quarta"] == DBNull.Value) ? "" : datarow["Quarta"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesQuarta)
                        {
                            TimeSpan timeToque;

                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                if (!dicToquesTime[DayOfWeek.Wednesday].Contains(timeToque))
                                    dicToquesTime[DayOfWeek.Wednesday].Add(timeToque);
                            }
                        }

                        string[] strToquesQuinta = ((datarow["Quinta"] == DBNull.Value) ? "" : datarow["Quinta"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesQuinta)
                        {
                            TimeSpan timeToque;

                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                if (!dicToquesTime[DayOfWeek.Thursday].Contains(timeToque))
                                    dicToquesTime[DayOfWeek.Thursday].Add(timeToque);
                            }
                        }

                        string[] strToquesSexta = ((datarow["Sexta"] == DBNull.Value) ? "" : datarow["Sexta"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesSexta)
                        {
                            TimeSpan timeToque;

                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                if (!dicToquesTime[DayOfWeek.Friday].Contains(timeToque))
                                    dicToquesTime[DayOfWeek.Friday].Add(timeToque);
                            }
                        }

                        string[] strToquesSabado = ((datarow["Sabado"] == DBNull.Value) ? "" : datarow["Sabado"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesSabado)
                        {
                            TimeSpan timeToque;

                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                if (!dicToquesTime[DayOfWeek.Saturday].Contains(timeToque))
                                    dicToquesTime[DayOfWeek.Saturday].Add(timeToque);
                            }
                        }

                        string[] strToquesDomingo = ((datarow["Domingo"] == DBNull.Value) ? "" : datarow["Domingo"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesDomingo)
                        {
                            TimeSpan timeToque;

                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                if (!dicToquesTime[DayOfWeek.Sunday].Contains(timeToque))
                                    dicToquesTime[DayOfWeek.Sunday].Add(timeToque);
                            }
                        }

                        string[] strToquesFeriado = ((datarow["Feriado"] == DBNull.Value) ? "" : datarow["Feriado"].ToString()).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string strTime in strToquesFeriado)
                        {
                            TimeSpan timeToque;

                            if (TimeSpan.TryParseExact(strTime, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, TimeSpanStyles.None, out timeToque))
                            {
                                // Holiday times are added to every weekday's list, not kept apart,
                                // so the result holds no separate holiday entry.
                                foreach (KeyValuePair<DayOfWeek, List<TimeSpan>> dayOfWeek in dicToquesTime)
                                {
                                    if (!dayOfWeek.Value.Contains(timeToque))
                                        dayOfWeek.Value.Add(timeToque);
                                }

                            }
                        }
                    }
                }
                catch { }

                return dicToquesTime;
            }

        #endregion

        #region TerminaisMarcacoes

            /// <summary>
            /// Records a vehicle clocking on the caller's connection. The plate goes into the
            /// Cartao column, and both IDFuncionario and IDVeiculo are fixed at -1. Exceptions are
            /// not caught and reach the caller.
            /// </summary>
            public static void InsertTerminaisMarcacoesVeiculos(SqlConnection myConn, DateTime dtDataHora, int nIDTerminal, string strMatricula, int nMarcacoes)
            {
                SqlCommand myCommand = new SqlCommand(@"INSERT INTO TerminaisMarcacoesVeiculos(IDTerminal,Data,Hora,Cartao,IDFuncionario,Tipo,DataInsercao,IDVeiculo) 
                                            VALUES(@IDTerminal,@Data,@Hora,@Cartao,@IDFuncionario,@Tipo,GETDATE(),@IDVeiculo)", myConn);

                myCommand.Parameters.AddWithValue("@IDVeiculo", -1);
                myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
                // Data keeps the date and Hora keeps hours, minutes and seconds on a 1900-01-01
                // base, dropping milliseconds. For example, 14:05:09.750 is stored as 1900-01-01
                // 14:05:09.
                myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));
                myCommand.Parameters.AddWithValue("@Cartao", strMatricula);
                myCommand.Parameters.AddWithValue("@IDFuncionario", -1);

                // nMarcacoes 1 maps to "EN" and 2 to "SA"; any other value, 0 included, stores an
                // empty Tipo.
                switch (nMarcacoes)
                {
                    default:
                        myCommand.Parameters.AddWithValue("@Tipo", "");
                        break;
                    case 1:
                        myCommand.Parameters.AddWithValue("@Tipo", "EN");
                        break;
                    case 2:
                        myCommand.Parameters.AddWithValue("@Tipo", "SA");
                        break;
                }

                myCommand.ExecuteNonQuery();
            }

        #endregion
        /// <summary>
        /// Records an access clocking on the caller's connection with the same date and time split
        /// as the vehicle insert. strTipo is stored as given, and errors propagate to the caller.
        /// </summary>
        public static void InsertTerminaisMarcacoesAcessos(SqlConnection myConn, DateTime dtDataHora, int nIDTerminal, string strCartao,string strTipo)
        {
            SqlCommand myCommand = new SqlCommand(@"INSERT INTO TerminaisMarcacoesAcesso(IDTerminal,Data,Hora,Cartao,Tipo,DataInsercao) 
                                            VALUES(@IDTerminal,@Data,@Hora,@Cartao,@Tipo,GETDATE())", myConn);

            myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
            myCommand.Parameters.AddWithValue("@Data", dtDataHora.Date);
            myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));
            myCommand.Parameters.AddWithValue("@Cartao", strCartao);
            myCommand.Parameters.AddWithValue("@Tipo", strTipo);
                
            myCommand.ExecuteNonQuery();
        }

    }
}
