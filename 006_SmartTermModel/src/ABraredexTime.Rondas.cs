/*
 * Static helpers that move terminal data into a SQL Server database and adjust its schema.
 * OnProcessarMarcacoesRondas drops duplicate tag reads, copies each new read into
 * TerminaisMarcacoesTags, matches it as a guard, round or control point by a 12-digit zero-padded
 * card, inserts a round record and links it to the current round start. UpdateDatabase reads
 * smartterminal.xml and creates missing tables and columns. The remaining methods sync
 * employee–terminal links and their change log, deactivate LPR vehicles and employees, authorize
 * visitors to leave, and empty or fill the terminal schedule tables. Methods given a SqlConnection
 * expect it already open; those given a connection string open and close their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Returns how many round records were inserted for terminal nIDTerminal. No transaction
        /// wraps the loop, so if a command throws, rows already written stay, the remaining picks
        /// are skipped, the exception message goes to strExtraResult and the count so far is
        /// returned. strExtraResult is left unchanged when nothing fails.
        /// </summary>
        public static int OnProcessarMarcacoesRondas(SqlConnection myConn, int nIDTerminal, List<ACollectPick_Ronda> lPicks, bool bDemo, ref string strExtraResult)
        {
            int nCtd = 0;

            try
            {
                #region Load tables

                DataTable dtGuardas = new DataTable();
                // Guards are loaded once, before the loop. SQL pads each card with zeros and keeps
                // its last 12 characters, as strCard is built below, so both sides compare alike:
                // card '12345' becomes '000000012345'.
                new SqlDataAdapter("SELECT IDGuarda, RIGHT('000000000000'+Guardas.Cartao,12) AS Cartao, IDEntidade FROM Guardas", myConn).Fill(dtGuardas);

                DataTable dtRondas = new DataTable();
                new SqlDataAdapter("SELECT IDRonda, RIGHT('000000000000'+ Rondas.Numero,12) AS Numero, IDEntidade FROM Rondas", myConn).Fill(dtRondas);

                DataTable dtPontosControlo = new DataTable();
                new SqlDataAdapter("SELECT IDPontoControlo, RIGHT('000000000000'+ PontosControlo.Numero,12) AS Numero, IDEntidade, IDZonaArea FROM PontosControlo", myConn).Fill(dtPontosControlo);

                #endregion

                #region Set object's that will be empty and will be filled


                // These values are declared outside the loop and carry over between picks. A tag
                // that matches nothing is stored with the guard, round, point and zone of the
                // previous matched reads, so a guard, round, point sequence attributes each point
                // to that guard and round.
                object obGuarda = System.DBNull.Value;
                object obRonda = System.DBNull.Value;
                object obPontoControlo = System.DBNull.Value;
                // Holds the identity of the record that opened the current round. A round tag sets
                // it after its insert, and a guard tag clears it.
                object obInicioRonda = System.DBNull.Value;

                object obZona = System.DBNull.Value;

                #endregion

                #region List

                int nRecord = 0;

                foreach (ACollectPick_Ronda ob in lPicks)
                {
                    // The check runs before nRecord is incremented, so demo mode handles picks 1
                    // to 5 and stops at the sixth. Picks later skipped as duplicates still count
                    // toward the five.
                    if (bDemo && nRecord == 5)
                        break;

                    nRecord++;

                    Boolean bRonda = false;
                    // obEntidade is reset for each pick, unlike the values above, so a tag with no
                    // match is stored with a null IDEntidade.
                    object obEntidade = System.DBNull.Value;

                    // The date and the time are stored separately. The time goes on the 1900-01-01
                    // base with seconds dropped, so a read at 14:37:52 is stored as 14:37.
                    DateTime dtData = new DateTime(ob._dtDataHora.Year, ob._dtDataHora.Month, ob._dtDataHora.Day);
                    // Because seconds are dropped, a second read of the same tag within the same
                    // minute has the same Data and Hora and is skipped by the check below.
                    DateTime dtHora = new DateTime(1900, 1, 1, ob._dtDataHora.Hour, ob._dtDataHora.Minute, 0);

                    #region Verify if access exists

                    // Duplicates are detected by the raw tag, not the padded card. A skipped pick
                    // is not counted and does not change the carried guard or round values.
                    SqlCommand myCommandVerify = new SqlCommand("SELECT COUNT(*) FROM TerminaisMarcacoesRondas WHERE Cartao=@Cartao AND Data=@Data AND Hora=@Hora", myConn);
                    myCommandVerify.Parameters.AddWithValue("@Cartao", ob._strTag);
                    myCommandVerify.Parameters.AddWithValue("@Data", dtData);
                    myCommandVerify.Parameters.AddWithValue("@Hora", dtHora);
                    if (Convert.ToInt32(myCommandVerify.ExecuteScalar()) > 0)
                        continue;

                    #endregion

                    #region Inserir Marcação do Tag Real Time

                    // Each non-duplicate read is also written to TerminaisMarcacoesTags, at most
                    // once per tag, date and minute, whether or not it later matches a guard,
                    // round or point.
                    SqlCommand myCommandTagRealTime = new SqlCommand("SELECT COUNT(*) FROM TerminaisMarcacoesTags WHERE Cartao=@Cartao AND Data=@Data AND Hora=@Hora", myConn);
                    myCommandTagRealTime.Parameters.AddWithValue("@Cartao", ob._strTag);
                    myCommandTagRealTime.Parameters.AddWithValue("@Data", dtData);
                    myCommandTagRealTime.Parameters.AddWithValue("@Hora", dtHora);
                    if (Convert.ToInt32(myCommandTagRealTime.ExecuteScalar()) == 0)
                    {
                        SqlCommand cmdMarTagRT = new SqlCommand("INSERT INTO TerminaisMarcacoesTags(Data,Hora,IDTerminal,Cartao,DataInsercao) " +
                                "VALUES(@Data,@Hora,@IDTerminal,@Cartao,GETDATE())", myConn);

                        cmdMarTagRT.Parameters.AddWithValue("@Cartao", ob._strTag);
                        cmdMarTagRT.Parameters.AddWithValue("@Data", dtData);
                        cmdMarTagRT.Parameters.AddWithValue("@Hora", dtHora);
                        cmdMarTagRT.Parameters.AddWithValue("@IDTerminal", nIDTerminal);

                        cmdMarTagRT.ExecuteNonQuery();
                    }

                    #endregion

                    //Filtro o cartão para no máximo 12 dígitos
                    string strCard = "000000000000" + ob._strTag;
                    // Tags shorter than 12 characters get leading zeros, and longer tags keep only
                    // their last 12 characters: '1234567890123' becomes '234567890123'.
                    strCard = strCard.Substring(strCard.Length - 12, 12);

                    #region Load

                    // Guards are tried first, then rounds, then control points. When several rows
                    // share a card, the first row returned is used.
                    DataRow[] rGuardas = dtGuardas.Select("Cartao='" + strCard + "'");
                    if (rGuardas.Length > 0)
                    {
                        // A guard tag starts a new context. It clears the round, the round start,
                        // the point and the zone, so later points are not tied to the previous
                        // guard's round.
                        obGuarda = rGuardas[0]["IDGuarda"];
                        obEntidade = rGuardas[0]["IDEntidade"];

                        obRonda = System.DBNull.Value;
                        obInicioRonda = System.DBNull.Value;
                        obPontoControlo = System.DBNull.Value;
                        obZona = System.DBNull.Value;
                    }
                    else
                    {
                        //Ronda
                        DataRow[] rRondas = dtRondas.Select("Numero='" + strCard + "'");
                        if (rRondas.Length > 0)
                        {
                            // A round tag keeps the current guard but clears the point and zone.
                            // bRonda makes this record the new round start once its identity is
                            // known.
                            obRonda = rRondas[0]["IDRonda"];
                            obEntidade = rRondas[0]["IDEntidade"];

                            obPontoControlo = System.DBNull.Value;
                            obZona = System.DBNull.Value;

                            bRonda = true; //Serve para verificar no fim se atribui a Marcação como inicio da marcação
                        }
                        else
                        {
                            //PontoControlo
                            DataRow[] rPontosControlo = dtPontosControlo.Select("Numero='" + strCard + "'");
                            if (rPontosControlo.Length > 0)
                            {
                                // A control point keeps the current guard and round and sets its
                                // own zone.
                                obPontoControlo = rPontosControlo[0]["IDPontoControlo"];
                                obEntidade = rPontosControlo[0]["IDEntidade"];
                                obZona = rPontosControlo[0]["IDZonaArea"];
                            }
                        }
                    }

                    #endregion

                    // The batch ends with SELECT SCOPE_IDENTITY(), so ExecuteScalar returns the
                    // identity of the row just inserted.
                    SqlCommand myCommandInsert = new SqlCommand("INSERT INTO TerminaisMarcacoesRondas(IDTerminalRondas,IDGuarda,IDRonda,IDPontoControlo,Data,Hora,Cartao,IDEntidade,IDZonaArea) " +
                        "VALUES(@IDTerminalRondas,@IDGuarda,@IDRonda,@IDPontoControlo,@Data,@Hora,@Cartao,@IDEntidade,@IDZonaArea);SELECT SCOPE_IDENTITY()", myConn);

                    #region Add Parameters

                    myCommandInsert.Parameters.AddWithValue("@IDTerminalRondas", nIDTerminal);
                    myCommandInsert.Parameters.AddWithValue("@IDGuarda", obGuarda);
                    myCommandInsert.Parameters.AddWithValue("@IDRonda", obRonda);
                    myCommandInsert.Parameters.AddWithValue("@IDPontoControlo", obPontoControlo);
                    myCommandInsert.Parameters.AddWithValue("@Data", dtData);
                    myCommandInsert.Parameters.AddWithValue("@Hora", dtHora);
                    // The raw tag is stored, which is the value the duplicate check above queries.
                    myCommandInsert.Parameters.AddWithValue("@Cartao", ob._strTag);
                    myCommandInsert.Parameters.AddWithValue("@IDEntidade", obEntidade);
                    myCommandInsert.Parameters.AddWithValue("@IDZonaArea", obZona);

                    #endregion

                    // The new record id is used below both as a possible round start and as the
                    // row to update.
                    object obLastInsert = myCommandInsert.ExecuteScalar();

                    // The count rises as soon as the insert succeeds. If the update below then
                    // throws, this row is still counted in the returned value.
                    nCtd++;

                    //Damos update no inicio Ronda da Ronda, a Marcação deverá ser finalizada numa outra Marcação
                    if (bRonda && obLastInsert != null)
                        obInicioRonda = obLastInsert;

                    //Atualizar Marcação Inicial da Marcação
                    if (obInicioRonda != null && obInicioRonda != System.DBNull.Value
                        && obLastInsert != null && obLastInsert != System.DBNull.Value)
                    {
                        // The update runs for each record inserted while a round start is known,
                        // including the starting record itself, which points to itself. For
                        // example, round tag inserted as id 10 and a point as id 11: both get
                        // IDInicioRonda 10. Records after a guard tag get no update until the next
                        // round tag.
                        SqlCommand cmdUpd2 = new SqlCommand("UPDATE TerminaisMarcacoesRondas SET IDInicioRonda=@IDInicioRonda WHERE IDMarcacaoRonda=@IDMarcacaoRonda", myConn);
                        cmdUpd2.Parameters.AddWithValue("@IDInicioRonda", obInicioRonda);
                        cmdUpd2.Parameters.AddWithValue("@IDMarcacaoRonda", obLastInsert);
                        cmdUpd2.ExecuteNonQuery();
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                strExtraResult = ex.Message;
            }

            return nCtd;
        }

        /// <summary>
        /// Opens its own connection and does nothing more if smartterminal.xml is absent from
        /// strStartupPath. No exception escapes: each failed DDL statement adds a message and the
        /// full exception text to lErros and processing continues. An error outside those inner
        /// handlers, such as a missing XML attribute, ends the whole run. The connection is closed
        /// in finally.
        /// </summary>
        public static void UpdateDatabase(string strConn, string strStartupPath, out List<string> lErros)
        {
            lErros = new List<string>();

            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();

                if (File.Exists(strStartupPath + "\\smartterminal.xml"))
                {
                    DataTable dtCampos = new DataTable("TabelasCampos");

                    // A snapshot of every column in the database, used for the existence checks
                    // below. It is kept current only by adding a row for each created table.
                    new SqlDataAdapter("SELECT information_schema.columns.* FROM information_schema.columns", myConn).Fill(dtCampos);

                    XmlDocument myXD = new XmlDocument();
                    // With a null resolver, the load does not fetch external DTDs or entities
                    // referenced by the file.
                    myXD.XmlResolver = null;
                    myXD.Load(strStartupPath + "\\smartterminal.xml");
                    // Expects a Tabelas root whose Tabela elements carry Nome and whose Campo
                    // children carry Nome, Tipo, Tamanho and ID. Convert.ToBoolean accepts only
                    // "True" or "False", in any case, and throws on other values.
                    foreach (XmlNode xndbTables in myXD.SelectNodes("Tabelas/Tabela"))
                    {
                        string strTabelaNome = xndbTables.Attributes["Nome"].Value;
                        foreach (XmlNode xndCampo in xndbTables.SelectNodes("Campo"))
                        {
                            string strCampoNome = xndCampo.Attributes["Nome"].Value;
                            string strTipo = xndCampo.Attributes["Tipo"].Value;
                            string strTamanho = xndCampo.Attributes["Tamanho"].Value;
                            bool bID = Convert.ToBoolean(xndCampo.Attributes["ID"].Value);

                            // A missing table is created with only the current field. The
                            // in-memory row added after that has a null COLUMN_NAME, so later
                            // fields of the same table fail the column check and are added one by
                            // one with ALTER TABLE. For Tabela X with fields A and B, this creates
                            // X(A), then adds B.
                            if (dtCampos.Select("TABLE_NAME='" + strTabelaNome + "'").Length == 0)
                            {
                                StringBuilder sbCria = new StringBuilder();

                                // The SQL type comes from ASmartTermModelObjects.GetDataType. With
                                // ID set, the column becomes the primary key, and the constraint
                                // takes the column's name.
                                if (bID)
                                    sbCria.AppendFormat("CREATE TABLE dbo.{0} ( [{1}] {2} CONSTRAINT [{1}] PRIMARY KEY);", strTabelaNome, strCampoNome, ASmartTermModelObjects.GetDataType(strTipo, strTamanho, bID));
                                else
                                    sbCria.AppendFormat("CREATE TABLE dbo.{0} ( [{1}] {2} NULL) ;", strTabelaNome, strCampoNome, ASmartTermModelObjects.GetDataType(strTipo, strTamanho, bID));

                                try
                                {
                                    new SqlCommand(sbCria.ToString(), myConn).ExecuteNonQuery();

                                    // The table is recorded only after CREATE succeeds. If it
                                    // fails, the next field of the same table attempts CREATE
                                    // again.
                                    DataRow myDR = dtCampos.NewRow();
                                    myDR["TABLE_NAME"] = strTabelaNome;

                                    dtCampos.Rows.Add(myDR);
                                }
                                catch (Exception ob)
                                {
                                    lErros.Add("Erro ao inserir tabela " + strTabelaNome + ".");
                                    lErros.Add(ob.ToString());
                                }
                            }
                            else if (dtCampos.Select("TABLE_NAME='" + strTabelaNome + "' AND COLUMN_NAME='" + strCampoNome + "'").Length == 0)
                            {
                                StringBuilder sb = new StringBuilder();

                                // Unlike CREATE, ALTER names the table without the dbo schema, so
                                // it resolves against the connection's default schema.
                                if (bID)
                                    sb.AppendFormat("ALTER TABLE {0} ADD [{1}] {2} CONSTRAINT [{1}] PRIMARY KEY;", strTabelaNome, strCampoNome, ASmartTermModelObjects.GetDataType(strTipo, strTamanho, bID));
                                else
                                    sb.AppendFormat("ALTER TABLE {0} ADD [{1}] {2} NULL;", strTabelaNome, strCampoNome, ASmartTermModelObjects.GetDataType(strTipo, strTamanho, bID));

                                try
                                {
                                    new SqlCommand(sb.ToString(), myConn).ExecuteNonQuery();
                                }
                                catch (Exception ob)
                                {
                                    lErros.Add("Erro ao inserir campo " + strCampoNome + " na tabela " + strTabelaNome);
                                    lErros.Add(ob.ToString());
                                }
                            }
                            else
                            {
                                StringBuilder sb = new StringBuilder();
                                // An existing column is left as it is unless its name is PIN in
                                // any case. That column is redefined with the XML type and made
                                // nullable on every run.
                                if (strCampoNome.ToUpper() == "PIN")
                                {
                                    sb.AppendFormat("ALTER TABLE {0} ALTER COLUMN [{1}] {2} NULL;", strTabelaNome, strCampoNome, ASmartTermModelObjects.GetDataType(strTipo, strTamanho, bID));

                                    try
                                    {
                                        new SqlCommand(sb.ToString(), myConn).ExecuteNonQuery();
                                    }
                                    catch (Exception ob)
                                    {
                                        lErros.Add("Erro ao editar campo " + strCampoNome + " na tabela " + strTabelaNome);
                                        lErros.Add(ob.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ob)
            {
                lErros.Add(ob.ToString());
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// For each employee, adding deletes and re-inserts the link, so repeated sends leave one
        /// FuncionariosTerminais row. Removing only deletes the link. There is no error handling:
        /// an exception stops the loop, and employees already processed stay changed.
        /// </summary>
        public static void OnEnviarCartoes(SqlConnection myConn, List<int> lFuncionarios, bool bAdicionar, int nIDTerminal)
        {
            foreach (int nID in lFuncionarios)
            {
                if (bAdicionar)
                {
                    SqlCommand myCommand = new SqlCommand("DELETE FROM FuncionariosTerminais WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal;\r\n                        INSERT INTO FuncionariosTerminais(IDFuncionario,IDTerminal) VALUES(@IDFuncionario,@IDTerminal)", myConn);

                    myCommand.Parameters.AddWithValue("@IDFuncionario", nID);
                    myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);

                    myCommand.ExecuteNonQuery();
                }
                else
                {
                    SqlCommand myCommand = new SqlCommand("DELETE FROM FuncionariosTerminais WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal", myConn);

                    myCommand.Parameters.AddWithValue("@IDFuncionario", nID);
                    myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);

                    myCommand.ExecuteNonQuery();
                }

                // Replaces any earlier change row for the pair, so only the latest add or remove
                // action for each employee and terminal remains.
                SqlCommand myCommand2 = new SqlCommand("DELETE FROM FuncionariosTerminaisAlteracoes WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal;\r\n                        INSERT INTO FuncionariosTerminaisAlteracoes(IDFuncionario,IDTerminal,Adicionar) VALUES(@IDFuncionario,@IDTerminal,@Adicionar)", myConn);

                myCommand2.Parameters.AddWithValue("@IDFuncionario", nID);
                myCommand2.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCommand2.Parameters.AddWithValue("@Adicionar", bAdicionar);

                myCommand2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An empty list does nothing, so no statement is built with an empty IN (). The ids are
        /// joined as a list such as [3, 7] → "3,7". Vehicles are deactivated first, then the
        /// employees, with the column names each table uses (Ativo and Activo).
        /// </summary>
        public static void DeleteAccessLPR(SqlConnection myConn, List<int> lFuncionarios)
        {
            if (lFuncionarios.Count > 0)
            {
                string strExe = string.Join(",", lFuncionarios);

                new SqlCommand("UPDATE LPRVeiculos SET Ativo=0 WHERE IDFuncionario IN (" + strExe + ")", myConn).ExecuteNonQuery();
                new SqlCommand("UPDATE Funcionarios SET Activo=0 WHERE IDFuncionario IN (" + strExe + ")", myConn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Empty ids, such as those from a trailing separator in the split, are skipped. Before
        /// each update, the code counts the visit's visitors who are still not authorized. When
        /// that count was exactly 1, the visit's IDEstadoVisita is set to 4.
        /// </summary>
        public static void VisitaAutorizadaASair(SqlConnection myConn, string[] strVisitantesSplit, string strIDVisita, out List<string> lMensagens)
        {
            lMensagens = new List<string>();
            foreach (string strID in strVisitantesSplit)
            {
                if (strID == "")
                    continue;

                SqlCommand myCommandCount = new SqlCommand("SELECT COUNT(*) FROM VisitanteVisita WHERE AutorizadoASair=0 AND IDVisita=@IDVisita", myConn);
                myCommandCount.Parameters.AddWithValue("@IDVisita", strIDVisita);
                object obVisitantesSemAutorizacao = myCommandCount.ExecuteScalar();

                SqlCommand myCommand = new SqlCommand("UPDATE VisitanteVisita SET AutorizadoASair=@AutorizadoASair, DataAutorizacaoASair=@DataAutorizacaoASair WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);

                myCommand.Parameters.AddWithValue("@AutorizadoASair", true);
                // The authorization time is the server process's local clock.
                myCommand.Parameters.AddWithValue("@DataAutorizacaoASair", DateTime.Now);
                myCommand.Parameters.AddWithValue("@IDVisita", strIDVisita);
                myCommand.Parameters.AddWithValue("@IDVisitante", strID);

                myCommand.ExecuteNonQuery();

                if (Convert.ToInt32(obVisitantesSemAutorizacao) == 1)
                {
                    SqlCommand myCommandEstado = new SqlCommand("UPDATE Visita SET IDEstadoVisita=4 WHERE IDVisita=@IDVisita", myConn);
                    myCommandEstado.Parameters.AddWithValue("@IDVisita", strIDVisita);
                    myCommandEstado.ExecuteNonQuery();
                }

                // One message is added for each non-empty id, whether or not the update matched a
                // row.
                lMensagens.Add("Finalizar visita " + strIDVisita + " do visitante " + strID);
            }
        }

        public static void TruncateTerminaisToques(SqlConnection myConn)
        {
            // Removes all rows in a single statement, with no WHERE filter.
            new SqlCommand("TRUNCATE TABLE TerminaisToques", myConn).ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one row per call. Null day values are turned into DBNull because a parameter
        /// whose value is null counts as not supplied, and the command would fail.
        /// </summary>
        public static void InsertTerminaisToques(SqlConnection myConn, 
            string strNome, object obSegunda, object obTerca, object obQuarta, object obQuinta, 
            object obSexta, object obSabado, object obDomingo, object obFeriado)
        {
            SqlCommand myCommand = new SqlCommand("INSERT INTO TerminaisToques(Nome,Segunda,Terca,Quarta,Quinta,Sexta,Sabado,Domingo,Feriado) " +
                    "VALUES(@Nome,@Segunda,@Terca,@Quarta,@Quinta,@Sexta,@Sabado,@Domingo,@Feriado)", myConn);

            myCommand.Parameters.AddWithValue("@Nome", strNome);
            myCommand.Parameters.AddWithValue("@Segunda", obSegunda == null ? System.DBNull.Value : obSegunda);
            myCommand.Parameters.AddWithValue("@Terca", obTerca == null ? System.DBNull.Value : obTerca);
            myCommand.Parameters.AddWithValue("@Quarta", obQuarta == null ? System.DBNull.Value : obQuarta);
            myCommand.Parameters.AddWithValue("@Quinta", obQuinta == null ? System.DBNull.Value : obQuinta);
            myCommand.Parameters.AddWithValue("@Sexta", obSexta == null ? System.DBNull.Value : obSexta);
            myCommand.Parameters.AddWithValue("@Sabado", obSabado == null ? System.DBNull.Value : obSabado);
            myCommand.Parameters.AddWithValue("@Domingo", obDomingo == null ? System.DBNull.Value : obDomingo);
            myCommand.Parameters.AddWithValue("@Feriado", obFeriado == null ? System.DBNull.Value : obFeriado);

            myCommand.ExecuteNonQuery();
        }

        public static void TruncateTerminaisPerfis(SqlConnection myConn)
        {
            // Empties TerminaisPerfis, the table that UpdateTerminaisPerfis inserts into.
            new SqlCommand("TRUNCATE TABLE TerminaisPerfis", myConn).ExecuteNonQuery();
        }

        public static void TruncateTerminaisPerfisAcessoLivre(SqlConnection myConn)
        {
            // Empties TerminaisPerfisAcessoLivre, the table that UpdateTerminaisPerfisAcessoLivre
            // inserts into.
            new SqlCommand("TRUNCATE TABLE TerminaisPerfisAcessoLivre", myConn).ExecuteNonQuery();
        }

        /// <summary>
        /// Opens its own connection and inserts one row. Any exception is discarded, so a failed
        /// insert leaves no row and no message, and the connection is closed in finally.
        /// </summary>
        public static void UpdateTerminaisPerfisAcessoLivre(string strConn, string strNome, ATerminalPerfilAcessoLivre ob)
        {
            SqlConnection myConn = new SqlConnection(strConn);

            try
            {
                myConn.Open();

                SqlCommand myCommand = new SqlCommand("INSERT INTO TerminaisPerfisAcessoLivre"
                    + "(Nome,Inicio,Fim,Segunda,Terca,Quarta,Quinta,Sexta,Sabado,Domingo,Feriado) "
                    + "VALUES(@Nome,@Inicio,@Fim,@Segunda,@Terca,@Quarta,@Quinta,@Sexta,@Sabado,@Domingo,@Feriado)"
                    , myConn);

                myCommand.Parameters.AddWithValue("@Nome", strNome);

                // Only the time of day of Inicio and Fim is kept, on the 1900-01-01 base: 08:30 on
                // any date is stored as 1900-01-01 08:30. This matches the Hora values in the
                // round records.
                myCommand.Parameters.AddWithValue("@Inicio", new DateTime(1900, 1, 1).Add(ob.Inicio.TimeOfDay));
                myCommand.Parameters.AddWithValue("@Fim", new DateTime(1900, 1, 1).Add(ob.Fim.TimeOfDay));

                // The day flags are passed as they are. A null flag would not be converted to
                // DBNull here, unlike InsertTerminaisToques.
                myCommand.Parameters.AddWithValue("@Segunda", ob.Segunda);
                myCommand.Parameters.AddWithValue("@Terca", ob.Terca);
                myCommand.Parameters.AddWithValue("@Quarta", ob.Quarta);
                myCommand.Parameters.AddWithValue("@Quinta", ob.Quinta);
                myCommand.Parameters.AddWithValue("@Sexta", ob.Sexta);
                myCommand.Parameters.AddWithValue("@Sabado", ob.Sabado);
                myCommand.Parameters.AddWithValue("@Domingo", ob.Domingo);
                myCommand.Parameters.AddWithValue("@Feriado", ob.Feriado);


                myCommand.ExecuteNonQuery();
            }
            catch { }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Inserts one profile row with up to three day and hour ranges, using its own connection.
        /// Errors are discarded as in UpdateTerminaisPerfisAcessoLivre.
        /// </summary>
        public static void UpdateTerminaisPerfis(string strConn, string strNome, ATerminalPerfil ob)
        {
            SqlConnection myConn = new SqlConnection(strConn);

            try
            {
                myConn.Open();

                SqlCommand myCommand = new SqlCommand("INSERT INTO TerminaisPerfis"
                    + "(Nome,PerfilAcesso,DiaInicial1,DiaFinal1,HoraInicial1,HoraFinal1,DiaInicial2,DiaFinal2,HoraInicial2,HoraFinal2,"
                    + "DiaInicial3,DiaFinal3,HoraInicial3,HoraFinal3,Portas) "
                    + "VALUES(@Nome,@PerfilAcesso,@DiaInicial1,@DiaFinal1,@HoraInicial1,"
                    + "@HoraFinal1,@DiaInicial2,@DiaFinal2,@HoraInicial2,@HoraFinal2,@DiaInicial3,@DiaFinal3,@HoraInicial3,@HoraFinal3,@Portas)"
                    , myConn);

                myCommand.Parameters.AddWithValue("@Nome", strNome);
                myCommand.Parameters.AddWithValue("@PerfilAcesso", ob.PerfilAcesso);

                //+1 -> 0 a 6; -> 1 a 7
                myCommand.Parameters.AddWithValue("@DiaInicial1", !ob.DiaInicial1.HasValue ? System.DBNull.Value : (object)(((int)ob.DiaInicial1.Value) + 1));
                // Each unset range end becomes NULL, so a profile may fill only some of its three
                // ranges.
                myCommand.Parameters.AddWithValue("@DiaFinal1", !ob.DiaFinal1.HasValue ? System.DBNull.Value : (object)(((int)ob.DiaFinal1.Value) + 1));
                // Hours pass through unchanged. Only day values are shifted by one.
                myCommand.Parameters.AddWithValue("@HoraInicial1", !ob.HoraInicial1.HasValue ? System.DBNull.Value : (object)(ob.HoraInicial1.Value));
                myCommand.Parameters.AddWithValue("@HoraFinal1", !ob.HoraFinal1.HasValue ? System.DBNull.Value : (object)(ob.HoraFinal1.Value));

                myCommand.Parameters.AddWithValue("@DiaInicial2", !ob.DiaInicial2.HasValue ? System.DBNull.Value : (object)(((int)ob.DiaInicial2.Value) + 1));
                myCommand.Parameters.AddWithValue("@DiaFinal2", !ob.DiaFinal2.HasValue ? System.DBNull.Value : (object)(((int)ob.DiaFinal2.Value) + 1));
                myCommand.Parameters.AddWithValue("@HoraInicial2", !ob.HoraInicial2.HasValue ? System.DBNull.Value : (object)(ob.HoraInicial2.Value));
                myCommand.Parameters.AddWithValue("@HoraFinal2", !ob.HoraFinal2.HasValue ? System.DBNull.Value : (object)(ob.HoraFinal2.Value));

                myCommand.Parameters.AddWithValue("@DiaInicial3", !ob.DiaInicial3.HasValue ? System.DBNull.Value : (object)(((int)ob.DiaInicial3.Value) + 1));
                myCommand.Parameters.AddWithValue("@DiaFinal3", !ob.DiaFinal3.HasValue ? System.DBNull.Value : (object)(((int)ob.DiaFinal3.Value) + 1));
                myCommand.Parameters.AddWithValue("@HoraInicial3", !ob.HoraInicial3.HasValue ? System.DBNull.Value : (object)(ob.HoraInicial3.Value));
                myCommand.Parameters.AddWithValue("@HoraFinal3", !ob.HoraFinal3.HasValue ? System.DBNull.Value : (object)(ob.HoraFinal3.Value));

                // Portas is stored as an empty string rather than NULL when unset.
                myCommand.Parameters.AddWithValue("@Portas", ob.Portas ?? "");

                myCommand.ExecuteNonQuery();
            }
            catch { }
            finally
            {
                myConn.Close();
            }
        }
    }
}
