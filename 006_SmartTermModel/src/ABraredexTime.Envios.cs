/*
 * Reads from SQL Server what one terminal needs to receive, and writes back the results of a
 * terminal sync. The full and incremental user readers each first map every person to the door
 * relays of other terminals that share this terminal's Endereco, then build one AUser per result
 * row and attach that person's relay list. The full reader starts from the terminal's current
 * FuncionariosTerminais rows; the incremental reader starts from its
 * FuncionariosTerminaisAlteracoes rows. UpdateFuncionariosTerminais writes those change rows, and
 * the incremental reader later reads them back. Readers that take a SqlConnection let Fill open
 * and close it when it arrives closed. Methods that take a connection string open their own
 * connection and close it in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;


namespace SmartTermModel
    {
    public partial class ABraredexTime
        {
        #region ---------------------------- FUNÇÕES ------------------------------

        #region GetFuncionariosMinuciasEnviarTudo
        /// <summary>
        /// Builds the full user list for terminal nIDTerminal. The result has one AUser per row of
        /// the Funcionarios and FuncionariosTerminais join with Activo=1, so a person appears once
        /// for each matching assignment row. Because FuncionariosMinucias is LEFT OUTER joined, a
        /// person with no biometric row still comes back, with every blob null and strMinucia
        /// empty. The relay map is built first because the object initializer below reads from it.
        /// </summary>
        public static List<AUser> GetFuncionariosMinuciasEnviarTudo(SqlConnection myConn, int nIDTerminal)
            {
            // Keyed by person ID; each value holds distinct relay numbers taken from other
            // terminals at this terminal's Endereco. It is built once per call and is read only
            // while the AUser objects are being built.
            Dictionary<int, List<int>> listOutrosAcessosReles = new Dictionary<int, List<int>>();
            DataTable dt = new DataTable();
            // Returns one (relay, person) pair for each assignment to another terminal whose
            // ReleAberturaPorta is above zero and whose Endereco matches this terminal's. For
            // example, terminal 5 and terminal 7 share an Endereco, terminal 7 has relay 2, and
            // person 10 is assigned to 7; the query gives (2, 10). Terminal 5's own relay is
            // excluded by the <> test, and any terminal with relay 0 is filtered out.
            SqlDataAdapter myDataAdapter = new SqlDataAdapter("SELECT        dbo.Terminais.ReleAberturaPorta, dbo.FuncionariosTerminais.IDFuncionario\r\nFROM            dbo.FuncionariosTerminais INNER JOIN\r\n                         dbo.Terminais ON dbo.FuncionariosTerminais.IDTerminal = dbo.Terminais.IDTerminal\r\nWHERE        (dbo.Terminais.IDTerminal <> " + nIDTerminal + ") AND dbo.Terminais.ReleAberturaPorta>0 AND (dbo.Terminais.Endereco IN\r\n                             (SELECT        Endereco\r\n                               FROM            dbo.Terminais AS Terminais_1 WHERE IDTerminal=" + nIDTerminal + " ))", myConn);
            myDataAdapter.Fill(dt);
            foreach (DataRow row in dt.Rows)
                {
                int nIDFuncionario = Convert.ToInt32(row["IDFuncionario"]);
                int nRele = Convert.ToInt32(row["ReleAberturaPorta"]);
                // Creates the list the first time a person is seen, so the indexer on the next
                // line never meets a missing key.
                if (!listOutrosAcessosReles.ContainsKey(nIDFuncionario))
                    {
                    listOutrosAcessosReles.Add(nIDFuncionario, new List<int>());
                    }
                // Keeps relay numbers distinct per person. If terminals 7 and 8 are both at the
                // same Endereco, both use relay 2, and person 10 is assigned to both, the list is
                // [2] and not [2, 2].
                if (!listOutrosAcessosReles[nIDFuncionario].Contains(nRele))
                    {
                    listOutrosAcessosReles[nIDFuncionario].Add(nRele);
                    }
                }

            // Stays empty when the terminal has no active assigned people, so callers get an empty
            // list rather than null.
            List<AUser> m_oRegistosUtilizadores = new List<AUser>();
            DataTable dtFuncs = new DataTable();
            // AdministradorTerminais is the IDTerminal from FuncionariosTerminaisAdministradores
            // when such a row exists for this person and terminal, and otherwise the global flag.
            // The Convert.ToBoolean below turns an integer ID into true whenever it is nonzero.
            // For FotoAPP, ISNULL falls back to Funcionarios.Fotografia, so a person with no
            // FotoAPP still gets that photo when one is stored.
            SqlDataAdapter myDataAdapterFuncs = new SqlDataAdapter("SELECT   dbo.Funcionarios.IDFuncionario, dbo.Funcionarios.Nome, dbo.Funcionarios.Cartao, dbo.Funcionarios.CartaoAlternativo, dbo.Funcionarios.CartaoAlternativo1, dbo.Funcionarios.PIN, dbo.Funcionarios.IDPersonAPP, \r\ndbo.Funcionarios.PerfilAcesso, ISNULL((SELECT IDTerminal FROM FuncionariosTerminaisAdministradores WHERE IDTerminal= " + nIDTerminal + " AND IDFuncionario=dbo.Funcionarios.IDFuncionario), dbo.Funcionarios.AdministradorTerminais) AS AdministradorTerminais, dbo.Funcionarios.EnviarOffline,\r\ndbo.FuncionariosMinucias.Minucia8k, dbo.FuncionariosMinucias.Minucia8k1, dbo.FuncionariosMinucias.FotoFace, dbo.FuncionariosMinucias.FotoFaceII, dbo.FuncionariosMinucias.MinuciaFaceII, \r\ndbo.FuncionariosMinucias.MinuciaFace8k, dbo.FuncionariosMinucias.MinuciaFace8k1,\r\ndbo.FuncionariosMinucias.MinuciaFP8k, dbo.FuncionariosMinucias.MinuciaFP8k1, dbo.FuncionariosMinucias.FotoFaceBT, dbo.FuncionariosMinucias.FotoFaceBT1, dbo.FuncionariosMinucias.FotoZKFaceVL, dbo.FuncionariosMinucias.FotoZKFaceVL1, dbo.FuncionariosMinucias.MinuciaZKPalm,\r\ndbo.FuncionariosMinucias.MinuciaZKPalm1, dbo.FuncionariosMinucias.MinuciaZKPalm2, dbo.FuncionariosMinucias.MinuciaZKPalm3, dbo.FuncionariosMinucias.MinuciaZKPalm4, dbo.FuncionariosMinucias.FotoHIKVision, ISNULL(dbo.FuncionariosMinucias.FotoAPP, dbo.Funcionarios.Fotografia) AS FotoAPP, dbo.FuncionariosMinucias.FotoAPP1, dbo.FuncionariosMinucias.FotoAPP2, \r\ndbo.FuncionariosMinucias.MinuciaZK, dbo.FuncionariosMinucias.MinuciaZK1, dbo.FuncionariosMinucias.MinuciaZKFace,\r\ndbo.FuncionariosMinucias.MinuciaFP8kII, dbo.FuncionariosMinucias.MinuciaFP8kII1, dbo.FuncionariosMinucias.MinuciaFPIIN, dbo.FuncionariosMinucias.MinuciaFPIIN1, dbo.FuncionariosMinucias.MinuciaCard,\r\ndbo.FuncionariosMinucias.SupremaBioLiteNet, dbo.FuncionariosMinucias.SupremaFace, dbo.Funcionarios.NomeAbreviado, dbo.FuncionariosMinucias.Minucia\r\nFROM            dbo.Funcionarios INNER JOIN\r\n                         dbo.FuncionariosTerminais ON dbo.Funcionarios.IDFuncionario = dbo.FuncionariosTerminais.IDFuncionario LEFT OUTER JOIN\r\n                         dbo.FuncionariosMinucias ON dbo.Funcionarios.IDFuncionario = dbo.FuncionariosMinucias.IDFuncionario WHERE dbo.Funcionarios.Activo=1 AND FuncionariosTerminais.IDTerminal=" + nIDTerminal, myConn);
            myDataAdapterFuncs.Fill(dtFuncs);

            foreach (DataRow rowFunc in dtFuncs.Rows)
                {

                // NULL columns turn into neutral values: strings become "", PerfilAcesso becomes
                // 0, flags become false, blobs become null and IDPersonAPP becomes Guid.Empty.
                // Non-null blob columns are cast directly to byte[]. The relay list is the
                // dictionary's own List instance, not a copy, and people with no entry get a new
                // empty list.
                AUser oAUser = new AUser()
                    {
                    nIDFuncionario = Convert.ToInt32(rowFunc["IDFuncionario"]),
                    strNome = rowFunc["Nome"] == DBNull.Value ? "" : rowFunc["Nome"].ToString(),
                    strIDUtilizador = rowFunc["Cartao"] == DBNull.Value ? "" : rowFunc["Cartao"].ToString(),
                    strCartao = rowFunc["CartaoAlternativo"] == DBNull.Value ? "" : rowFunc["CartaoAlternativo"].ToString(),
                    strCartao1 = rowFunc["CartaoAlternativo1"] == DBNull.Value ? "" : rowFunc["CartaoAlternativo1"].ToString(),
                    strPIN = rowFunc["PIN"] == DBNull.Value ? "" : rowFunc["PIN"].ToString(),
                    nPerfilAcesso = rowFunc["PerfilAcesso"] == DBNull.Value ? 0 : Convert.ToInt32(rowFunc["PerfilAcesso"]),
                    bAdministradorTerminais = rowFunc["AdministradorTerminais"] != DBNull.Value && Convert.ToBoolean(rowFunc["AdministradorTerminais"]),
                    bEnviarOffline = rowFunc["EnviarOffline"] != DBNull.Value && Convert.ToBoolean(rowFunc["EnviarOffline"]),
                    byteMinucia8k = rowFunc["Minucia8k"] == DBNull.Value ? null : (byte[])rowFunc["Minucia8k"],
                    byteMinucia8k1 = rowFunc["Minucia8k1"] == DBNull.Value ? null : (byte[])rowFunc["Minucia8k1"],
                    byteMinuciaFP8k = rowFunc["MinuciaFP8k"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8k"],
                    byteMinuciaFP8k1 = rowFunc["MinuciaFP8k1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8k1"],
                    byteFotoFace = rowFunc["FotoFace"] == DBNull.Value ? null : (byte[])rowFunc["FotoFace"],
                    byteFotoFaceII = rowFunc["FotoFaceII"] == DBNull.Value ? null : (byte[])rowFunc["FotoFaceII"],
                    byteMinuciaFaceII = rowFunc["MinuciaFaceII"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFaceII"],
                    byteSupremaBioLiteNet = rowFunc["SupremaBioLiteNet"] == DBNull.Value ? null : (byte[])rowFunc["SupremaBioLiteNet"],
                    byteMinuciaZK = rowFunc["MinuciaZK"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZK"],
                    byteMinuciaZK1 = rowFunc["MinuciaZK1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZK1"],
                    byteMinuciaZKFace = rowFunc["MinuciaZKFace"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKFace"],
                    byteMinuciaFP8kII = rowFunc["MinuciaFP8kII"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8kII"],
                    byteMinuciaFP8kII1 = rowFunc["MinuciaFP8kII1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8kII1"],
                    byteMinuciaFPIIN = rowFunc["MinuciaFPIIN"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFPIIN"],
                    byteMinuciaFPIIN1 = rowFunc["MinuciaFPIIN1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFPIIN1"],
                    byteMinuciaCard = rowFunc["MinuciaCard"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaCard"],
                    strMinucia = rowFunc["Minucia"] == DBNull.Value ? "" : rowFunc["Minucia"].ToString(),
                    strNomeAbreviado = rowFunc["NomeAbreviado"] == DBNull.Value ? "" : rowFunc["NomeAbreviado"].ToString(),
                    byteMinuciaFace8k = rowFunc["MinuciaFace8k"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFace8k"],
                    byteMinuciaFace8k1 = rowFunc["MinuciaFace8k1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFace8k1"],
                    byteSupremaFace = rowFunc["SupremaFace"] == DBNull.Value ? null : (byte[])rowFunc["SupremaFace"],
                    byteFotoFaceBT = rowFunc["FotoFaceBT"] == DBNull.Value ? null : (byte[])rowFunc["FotoFaceBT"],
                    byteFotoFaceBT1 = rowFunc["FotoFaceBT1"] == DBNull.Value ? null : (byte[])rowFunc["FotoFaceBT1"],
                    byteFotoZKFaceVL = rowFunc["FotoZKFaceVL"] == DBNull.Value ? null : (byte[])rowFunc["FotoZKFaceVL"],
                    byteFotoZKFaceVL1 = rowFunc["FotoZKFaceVL1"] == DBNull.Value ? null : (byte[])rowFunc["FotoZKFaceVL1"],
                    byteMinuciaZKPalm = rowFunc["MinuciaZKPalm"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm"],
                    byteMinuciaZKPalm1 = rowFunc["MinuciaZKPalm1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm1"],
                    byteMinuciaZKPalm2 = rowFunc["MinuciaZKPalm2"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm2"],
                    byteMinuciaZKPalm3 = rowFunc["MinuciaZKPalm3"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm3"],
                    byteMinuciaZKPalm4 = rowFunc["MinuciaZKPalm4"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm4"],
                    byteFotoHIKVision = rowFunc["FotoHIKVision"] == DBNull.Value ? null : (byte[])rowFunc["FotoHIKVision"],
                    byteFotoAPP = rowFunc["FotoAPP"] == DBNull.Value ? null : (byte[])rowFunc["FotoAPP"],
                    byteFotoAPP1 = rowFunc["FotoAPP1"] == DBNull.Value ? null : (byte[])rowFunc["FotoAPP1"],
                    byteFotoAPP2 = rowFunc["FotoAPP2"] == DBNull.Value ? null : (byte[])rowFunc["FotoAPP2"],
                    listOutrosAcessosReles = listOutrosAcessosReles.ContainsKey(Convert.ToInt32(rowFunc["IDFuncionario"])) ? listOutrosAcessosReles[Convert.ToInt32(rowFunc["IDFuncionario"])] : new List<int>(),
                    gIDPersonAPP = rowFunc["IDPersonAPP"] == DBNull.Value ? Guid.Empty : (Guid)rowFunc["IDPersonAPP"]
                    };

                // Rows are added in the order the query returns them; the SQL has no ORDER BY.
                m_oRegistosUtilizadores.Add(oAUser);

                }

            return m_oRegistosUtilizadores;
            }

        #endregion

        #region GetCodigosServicosEnviarTudo
        /// <summary>
        /// Returns the service codes linked to terminal nIDTerminal through
        /// CodigosServicoTerminais. It selects every CodigosServico column but reads only four of
        /// them. A terminal with no links gives an empty list.
        /// </summary>
        public static List<ACodigoServico> GetCodigosServicosEnviarTudo(SqlConnection myConn, int nIDTerminal)
            {
            List<ACodigoServico> oRegistosCodigosServico = new List<ACodigoServico>();
            DataTable dt = new DataTable();
            // The INNER JOIN drops codes that have no link row for this terminal. A code linked
            // twice to the same terminal would appear twice in the result.
            SqlDataAdapter myDataAdapter = new SqlDataAdapter("SELECT dbo.CodigosServico.* FROM dbo.CodigosServico INNER JOIN\r\n                dbo.CodigosServicoTerminais ON dbo.CodigosServico.IDCodigoServico = dbo.CodigosServicoTerminais.IDCodigoServico " + " WHERE CodigosServicoTerminais.IDTerminal=" + nIDTerminal, myConn);
            myDataAdapter.Fill(dt);

            foreach (DataRow row in dt.Rows)
                {
                ACodigoServico oACodigoServico = new ACodigoServico();
                // A NULL IDCodigoServico becomes 0 and NULL text columns become "", so every field
                // of the result is non-null.
                oACodigoServico.nIDCodigoServico = row["IDCodigoServico"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDCodigoServico"]);
                oACodigoServico.strCodigo = row["Codigo"] == DBNull.Value ? "" : row["Codigo"].ToString();
                oACodigoServico.strDescricao = row["Descricao"] == DBNull.Value ? "" : row["Descricao"].ToString();
                // The IDNoTerminal column is stored in strIDUtilizador, the same field that holds
                // Cartao in AUser.
                oACodigoServico.strIDUtilizador = row["IDNoTerminal"] == DBNull.Value ? "" : row["IDNoTerminal"].ToString();
                oRegistosCodigosServico.Add(oACodigoServico);
                }

            // The list keeps the order the query returns, which the SQL leaves undefined.
            return oRegistosCodigosServico;
            }
        #endregion

        #region GetFuncionariosMinuciasEnviarAlteracoes
        /// <summary>
        /// Builds the incremental list for terminal nIDTerminal from its
        /// FuncionariosTerminaisAlteracoes rows. Each AUser also carries bAdicionar, so the caller
        /// can tell additions from removals. It returns one AUser per change row joined to
        /// Funcionarios. Since UpdateFuncionariosTerminais keeps one change row per person and
        /// terminal, this normally means one entry per person.
        /// </summary>
        public static List<AUser> GetFuncionariosMinuciasEnviarAlteracoes(SqlConnection myConn, int nIDTerminal)
            {
            // Built exactly as in the full upload, so an added person carries the same extra
            // relays in both paths.
            Dictionary<int, List<int>> listOutrosAcessosReles = new Dictionary<int, List<int>>();
            DataTable dt = new DataTable();
            // Same query as in the full upload: it pairs relays of other terminals at this
            // terminal's Endereco with the people assigned there, skipping relay 0 and this
            // terminal itself.
            SqlDataAdapter myDataAdapter = new SqlDataAdapter("SELECT        dbo.Terminais.ReleAberturaPorta, dbo.FuncionariosTerminais.IDFuncionario\r\nFROM            dbo.FuncionariosTerminais INNER JOIN\r\n                         dbo.Terminais ON dbo.FuncionariosTerminais.IDTerminal = dbo.Terminais.IDTerminal\r\nWHERE        (dbo.Terminais.IDTerminal <> " + nIDTerminal + ") AND dbo.Terminais.ReleAberturaPorta>0 AND (dbo.Terminais.Endereco IN\r\n                             (SELECT        Endereco\r\n                               FROM            dbo.Terminais AS Terminais_1 WHERE IDTerminal=" + nIDTerminal + " ))", myConn);
            myDataAdapter.Fill(dt);
            foreach (DataRow row in dt.Rows)
                {
                int nIDFuncionario = Convert.ToInt32(row["IDFuncionario"]);
                int nRele = Convert.ToInt32(row["ReleAberturaPorta"]);
                if (!listOutrosAcessosReles.ContainsKey(nIDFuncionario))
                    {
                    listOutrosAcessosReles.Add(nIDFuncionario, new List<int>());
                    }
                if (!listOutrosAcessosReles[nIDFuncionario].Contains(nRele))
                    {
                    listOutrosAcessosReles[nIDFuncionario].Add(nRele);
                    }
                }

            List<AUser> m_oRegistosUtilizadores = new List<AUser>();
            DataTable dtFuncs = new DataTable();
            // Unlike the full upload, there is no Activo filter and no join to
            // FuncionariosTerminais. Removed assignments therefore still come back, flagged by
            // Adicionar=false, so the terminal can delete them. AdministradorTerminais is the
            // per-terminal admin lookup, or the global flag when there is no such row, as in the
            // full upload.
            SqlDataAdapter myDataAdapterFuncs = new SqlDataAdapter("SELECT dbo.Funcionarios.IDFuncionario, dbo.Funcionarios.Nome, dbo.Funcionarios.Cartao, dbo.Funcionarios.CartaoAlternativo, dbo.Funcionarios.CartaoAlternativo1, dbo.Funcionarios.PIN, dbo.Funcionarios.PerfilAcesso, dbo.Funcionarios.IDPersonAPP,\r\nISNULL((SELECT IDTerminal FROM FuncionariosTerminaisAdministradores WHERE IDTerminal= " + nIDTerminal + " AND IDFuncionario=dbo.Funcionarios.IDFuncionario), dbo.Funcionarios.AdministradorTerminais) AS AdministradorTerminais, dbo.Funcionarios.EnviarOffline,\r\n                         dbo.FuncionariosMinucias.Minucia8k, dbo.FuncionariosMinucias.Minucia8k1, dbo.FuncionariosMinucias.FotoFace, dbo.FuncionariosMinucias.FotoFaceII, dbo.FuncionariosMinucias.MinuciaFaceII, dbo.FuncionariosMinucias.Minucia,\r\n                         dbo.FuncionariosMinucias.MinuciaFP8k, dbo.FuncionariosMinucias.MinuciaFP8k1, dbo.FuncionariosMinucias.MinuciaFace8k, dbo.FuncionariosMinucias.MinuciaFace8k1, dbo.FuncionariosMinucias.MinuciaCard,\r\n                         dbo.FuncionariosMinucias.MinuciaZK, dbo.FuncionariosMinucias.MinuciaZK1, dbo.FuncionariosMinucias.MinuciaZKFace,  dbo.FuncionariosMinucias.MinuciaFP8kII, dbo.FuncionariosMinucias.MinuciaFP8kII1, dbo.FuncionariosMinucias.MinuciaFPIIN, dbo.FuncionariosMinucias.MinuciaFPIIN1,\r\n                         dbo.FuncionariosMinucias.SupremaBioLiteNet, dbo.FuncionariosMinucias.SupremaFace, dbo.FuncionariosMinucias.FotoFaceBT, dbo.FuncionariosMinucias.FotoFaceBT1, dbo.FuncionariosMinucias.FotoZKFaceVL, dbo.FuncionariosMinucias.FotoZKFaceVL1, dbo.FuncionariosMinucias.MinuciaZKPalm,\r\n                         dbo.FuncionariosMinucias.MinuciaZKPalm1, dbo.FuncionariosMinucias.MinuciaZKPalm2, dbo.FuncionariosMinucias.MinuciaZKPalm3, dbo.FuncionariosMinucias.MinuciaZKPalm4, dbo.FuncionariosMinucias.FotoHIKVision, ISNULL(dbo.FuncionariosMinucias.FotoAPP,dbo.Funcionarios.Fotografia) AS FotoAPP,\r\n                         dbo.FuncionariosMinucias.FotoAPP1, dbo.FuncionariosMinucias.FotoAPP2,\r\n                         dbo.Funcionarios.NomeAbreviado, dbo.FuncionariosTerminaisAlteracoes.Adicionar\r\n                        FROM dbo.Funcionarios INNER JOIN\r\n                         dbo.FuncionariosTerminaisAlteracoes ON dbo.Funcionarios.IDFuncionario = dbo.FuncionariosTerminaisAlteracoes.IDFuncionario LEFT OUTER JOIN\r\n                         dbo.FuncionariosMinucias ON dbo.Funcionarios.IDFuncionario = dbo.FuncionariosMinucias.IDFuncionario WHERE FuncionariosTerminaisAlteracoes.IDTerminal=" + nIDTerminal, myConn);
            // Fill opens the connection when it is closed and closes it again afterwards; a
            // connection that is already open stays open.
            myDataAdapterFuncs.Fill(dtFuncs);

            foreach (DataRow rowFunc in dtFuncs.Rows)
                {

                // Same field mapping as the full upload, plus bAdicionar. A NULL Adicionar gives
                // false, the same value a removal row carries. People who are being removed still
                // get their relay list if they remain assigned at a terminal with the same
                // Endereco.
                AUser oAUser = new AUser()
                    {
                    nIDFuncionario = Convert.ToInt32(rowFunc["IDFuncionario"]),
                    strNome = rowFunc["Nome"] == DBNull.Value ? "" : rowFunc["Nome"].ToString(),
                    strIDUtilizador = rowFunc["Cartao"] == DBNull.Value ? "" : rowFunc["Cartao"].ToString(),
                    strCartao = rowFunc["CartaoAlternativo"] == DBNull.Value ? "" : rowFunc["CartaoAlternativo"].ToString(),
                    strCartao1 = rowFunc["CartaoAlternativo1"] == DBNull.Value ? "" : rowFunc["CartaoAlternativo1"].ToString(),
                    strPIN = rowFunc["PIN"] == DBNull.Value ? "" : rowFunc["PIN"].ToString(),
                    nPerfilAcesso = rowFunc["PerfilAcesso"] == DBNull.Value ? 0 : Convert.ToInt32(rowFunc["PerfilAcesso"]),
                    bAdministradorTerminais = rowFunc["AdministradorTerminais"] != DBNull.Value && Convert.ToBoolean(rowFunc["AdministradorTerminais"]),
                    bEnviarOffline = rowFunc["EnviarOffline"] != DBNull.Value && Convert.ToBoolean(rowFunc["EnviarOffline"]),
                    byteMinucia8k = rowFunc["Minucia8k"] == DBNull.Value ? null : (byte[])rowFunc["Minucia8k"],
                    byteMinucia8k1 = rowFunc["Minucia8k1"] == DBNull.Value ? null : (byte[])rowFunc["Minucia8k1"],
                    byteMinuciaFP8k = rowFunc["MinuciaFP8k"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8k"],
                    byteMinuciaFP8k1 = rowFunc["MinuciaFP8k1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8k1"],
                    byteFotoFace = rowFunc["FotoFace"] == DBNull.Value ? null : (byte[])rowFunc["FotoFace"],
                    byteFotoFaceII = rowFunc["FotoFaceII"] == DBNull.Value ? null : (byte[])rowFunc["FotoFaceII"],
                    byteMinuciaFaceII = rowFunc["MinuciaFaceII"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFaceII"],
                    byteSupremaBioLiteNet = rowFunc["SupremaBioLiteNet"] == DBNull.Value ? null : (byte[])rowFunc["SupremaBioLiteNet"],
                    byteMinuciaZK = rowFunc["MinuciaZK"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZK"],
                    byteMinuciaZK1 = rowFunc["MinuciaZK1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZK1"],
                    byteMinuciaZKFace = rowFunc["MinuciaZKFace"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKFace"],
                    byteMinuciaFP8kII = rowFunc["MinuciaFP8kII"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8kII"],
                    byteMinuciaFP8kII1 = rowFunc["MinuciaFP8kII1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFP8kII1"],
                    byteMinuciaFPIIN = rowFunc["MinuciaFPIIN"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFPIIN"],
                    byteMinuciaFPIIN1 = rowFunc["MinuciaFPIIN1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFPIIN1"],
                    byteMinuciaCard = rowFunc["MinuciaCard"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaCard"],
                    strMinucia = rowFunc["Minucia"] == DBNull.Value ? "" : rowFunc["Minucia"].ToString(),
                    strNomeAbreviado = rowFunc["NomeAbreviado"] == DBNull.Value ? "" : rowFunc["NomeAbreviado"].ToString(),
                    bAdicionar = rowFunc["Adicionar"] != DBNull.Value && Convert.ToBoolean(rowFunc["Adicionar"]),
                    byteMinuciaFace8k = rowFunc["MinuciaFace8k"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFace8k"],
                    byteMinuciaFace8k1 = rowFunc["MinuciaFace8k1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaFace8k1"],
                    byteSupremaFace = rowFunc["SupremaFace"] == DBNull.Value ? null : (byte[])rowFunc["SupremaFace"],
                    byteFotoFaceBT = rowFunc["FotoFaceBT"] == DBNull.Value ? null : (byte[])rowFunc["FotoFaceBT"],
                    byteFotoFaceBT1 = rowFunc["FotoFaceBT1"] == DBNull.Value ? null : (byte[])rowFunc["FotoFaceBT1"],
                    byteFotoZKFaceVL = rowFunc["FotoZKFaceVL"] == DBNull.Value ? null : (byte[])rowFunc["FotoZKFaceVL"],
                    byteFotoZKFaceVL1 = rowFunc["FotoZKFaceVL1"] == DBNull.Value ? null : (byte[])rowFunc["FotoZKFaceVL1"],
                    byteMinuciaZKPalm = rowFunc["MinuciaZKPalm"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm"],
                    byteMinuciaZKPalm1 = rowFunc["MinuciaZKPalm1"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm1"],
                    byteMinuciaZKPalm2 = rowFunc["MinuciaZKPalm2"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm2"],
                    byteMinuciaZKPalm3 = rowFunc["MinuciaZKPalm3"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm3"],
                    byteMinuciaZKPalm4 = rowFunc["MinuciaZKPalm4"] == DBNull.Value ? null : (byte[])rowFunc["MinuciaZKPalm4"],
                    byteFotoHIKVision = rowFunc["FotoHIKVision"] == DBNull.Value ? null : (byte[])rowFunc["FotoHIKVision"],
                    byteFotoAPP = rowFunc["FotoAPP"] == DBNull.Value ? null : (byte[])rowFunc["FotoAPP"],
                    byteFotoAPP1 = rowFunc["FotoAPP1"] == DBNull.Value ? null : (byte[])rowFunc["FotoAPP1"],
                    byteFotoAPP2 = rowFunc["FotoAPP2"] == DBNull.Value ? null : (byte[])rowFunc["FotoAPP2"],
                    listOutrosAcessosReles = listOutrosAcessosReles.ContainsKey(Convert.ToInt32(rowFunc["IDFuncionario"])) ? listOutrosAcessosReles[Convert.ToInt32(rowFunc["IDFuncionario"])] : new List<int>(),
                    gIDPersonAPP = rowFunc["IDPersonAPP"] == DBNull.Value ? Guid.Empty : (Guid)rowFunc["IDPersonAPP"]
                    };

                // Rows come out in query order, which the SQL leaves undefined.
                m_oRegistosUtilizadores.Add(oAUser);

                }

            // Returns an empty list when the terminal has no pending change rows.
            return m_oRegistosUtilizadores;
            }

        #endregion

        #region UpdateFuncionariosTerminais
        /// <summary>
        /// Records that a person was added to or removed from a terminal. First it updates
        /// FuncionariosTerminais, which the full upload reads. Then it replaces the
        /// FuncionariosTerminaisAlteracoes row, which the incremental upload reads. The two
        /// commands run one after the other on one connection and not inside a transaction. If the
        /// second command fails, the first command's change stays in place and the error is
        /// rethrown.
        /// </summary>
        public static void UpdateFuncionariosTerminais(string strConn, int nIDTerminal, int nIDFuncionario, bool bAdicionar)
            {
            SqlConnection myConn = new SqlConnection(strConn);
            try
                {
                myConn.Open();
                // Deleting before inserting keeps at most one assignment row per pair. Calling
                // twice with bAdicionar true still leaves exactly one row, so the full upload's
                // join does not return that person twice.
                string strSQL = "DELETE FROM FuncionariosTerminais WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal;\r\n        INSERT INTO FuncionariosTerminais(IDFuncionario, IDTerminal) VALUES(@IDFuncionario, @IDTerminal)";
                // When removing, only the DELETE runs, and a pair that was never assigned is
                // simply left alone.
                if (!bAdicionar)
                    {
                    strSQL = "DELETE FROM FuncionariosTerminais WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal";
                    }
                SqlCommand myCommand = new SqlCommand(strSQL, myConn);
                myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                myCommand.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCommand.ExecuteNonQuery();

                // Both branches assign the same statement. Only the @Adicionar value bound below
                // differs between the two cases.
                string strSqlEx;
                if (bAdicionar)
                    {
                    // Delete-then-insert means the latest call wins. For example, adding person 10
                    // to terminal 5 and then removing them leaves a single change row (10, 5,
                    // Adicionar=0), which the incremental upload reports as a removal.
                    strSqlEx = "DELETE FROM FuncionariosTerminaisAlteracoes WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal;\r\n                INSERT INTO FuncionariosTerminaisAlteracoes(IDFuncionario,IDTerminal,Adicionar) VALUES(@IDFuncionario,@IDTerminal,@Adicionar)";
                    }
                else
                    {
                    strSqlEx = "DELETE FROM FuncionariosTerminaisAlteracoes WHERE IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal;\r\n                INSERT INTO FuncionariosTerminaisAlteracoes(IDFuncionario,IDTerminal,Adicionar) VALUES(@IDFuncionario,@IDTerminal,@Adicionar)";
                    }

                SqlCommand myCommandEx = new SqlCommand(strSqlEx, myConn);
                myCommandEx.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                myCommandEx.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                // The bool parameter is stored in the Adicionar column, and
                // GetFuncionariosMinuciasEnviarAlteracoes reads it back into bAdicionar.
                myCommandEx.Parameters.AddWithValue("@Adicionar", bAdicionar);
                myCommandEx.ExecuteNonQuery();

                }
            catch (Exception ex)
                {
                // Wraps any failure with the method name as its message and keeps the underlying
                // SqlException or other error as InnerException.
                throw new Exception("UpdateFuncionariosTerminais", ex);
                }
            finally
                {
                // Runs on both success and failure, so the connection opened above is closed
                // either way.
                myConn.Close();
                }
            }
        #endregion

        #region UpdateFuncionario
        /// <summary>
        /// Writes only CartaoAlternativo1 for one person. An ID that matches no row updates nothing
        /// and raises no error.
        /// </summary>
        public static void UpdateFuncionario(string strConn, int nIDFuncionario, string strCartaoAlternativo1)
            {
            SqlConnection myConn = new SqlConnection(strConn);
            try
                {
                myConn.Open();
                SqlCommand myCommand = new SqlCommand("UPDATE Funcionarios SET CartaoAlternativo1=@CartaoAlternativo1 WHERE IDFuncionario=@IDFuncionario", myConn);
                // A null argument is stored as an empty string, not as SQL NULL. The readers above
                // would map either one to "".
                myCommand.Parameters.AddWithValue("@CartaoAlternativo1", (object)strCartaoAlternativo1 ?? "");
                myCommand.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                myCommand.ExecuteNonQuery();

                }
            catch (Exception ex)
                {
                // The message names the method; the original exception is kept in InnerException.
                throw new Exception("UpdateFuncionario", ex);
                }
            finally
                {
                myConn.Close();
                }
            }
        #endregion

        #region UpdateFuncionarioCampo
        /// <summary>
        /// Sets one column of Funcionarios, named at runtime by strCampo, for one person. The
        /// value's SQL type comes from AddWithValue and its runtime .NET type. An unknown column
        /// name makes the UPDATE fail, and that error is rethrown wrapped.
        /// </summary>
        public static void UpdateFuncionarioCampo(string strConn, int nIDFuncionario, string strCampo, Object obValor)
            {
            SqlConnection myConn = new SqlConnection(strConn);
            try
                {
                myConn.Open();
                // QuoteIdentifier wraps the name in square brackets and doubles any closing
                // bracket inside it. For example, "PIN" becomes [PIN], so the name is always read
                // as one identifier.
                string strSqlEx = "UPDATE Funcionarios SET " + new SqlCommandBuilder().QuoteIdentifier(strCampo) + "=@Campo WHERE IDFuncionario=@IDFuncionario";
                SqlCommand myCommandEx = new SqlCommand(strSqlEx, myConn);
                myCommandEx.Parameters.AddWithValue("@Campo", obValor);
                myCommandEx.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                myCommandEx.ExecuteNonQuery();

                }
            catch (Exception ex)
                {
                // The message names the method; the original exception is kept in InnerException.
                throw new Exception("UpdateFuncionarioCampo", ex);
                }
            finally
                {
                myConn.Close();
                }
            }
        #endregion

        #region GetLicenca
        /// <summary>
        /// Returns the NumeroSerie of the Licencas row with the latest DataHora for this
        /// application. It returns "" when there is no row or when the stored value is NULL. A null
        /// application name is matched as "".
        /// </summary>
        public static string GetLicenca(string strConn, string strAplicacao)
            {
            SqlConnection myConn = new SqlConnection(strConn);
            try
                {
                myConn.Open();
                // TOP 1 with ORDER BY DataHora DESC picks the newest row. If several rows share
                // the newest DataHora, which one is chosen is not defined.
                SqlCommand myCommand = new SqlCommand("SELECT TOP 1 NumeroSerie from Licencas where Aplicacao=@Aplicacao order by DataHora DESC", myConn);
                myCommand.Parameters.AddWithValue("@Aplicacao", (object)strAplicacao ?? "");
                // ExecuteScalar gives null when no row matches and DBNull.Value when the row's
                // NumeroSerie is NULL; the next check covers both cases.
                object obResult = myCommand.ExecuteScalar();
                if (obResult != null && obResult != DBNull.Value)
                    {
                    return obResult.ToString();
                    }
                }
            catch (Exception ex)
                {
                // The message names the method; the original exception is kept in InnerException.
                throw new Exception("GetLicenca", ex);
                }
            finally
                {
                myConn.Close();
                }
            // Reached only when nothing usable was found. The return inside try still passes
            // through finally first, so the connection is closed on every path.
            return "";
            }

        #endregion

        #region GetCodigosTarefas
        /// <summary>
        /// Returns every row of CodigosTarefa, with no terminal filter. The four used columns are
        /// mapped with NULL turned into 0 or "". GetCodigosTarefaTerminais supplies the IDs that
        /// belong to a given terminal.
        /// </summary>
        public static List<ACodigoTarefa> GetCodigosTarefas(SqlConnection myConn)
            {
            List<ACodigoTarefa> m_oRegistosCodigosTarefa = new List<ACodigoTarefa>();
            DataTable dtServicos = new DataTable();

            // Fill opens the connection when it is closed and closes it again, as in the other
            // readers that take a SqlConnection.
            SqlDataAdapter myDataAdapterServicos = new SqlDataAdapter("SELECT * FROM dbo.CodigosTarefa", myConn);
            myDataAdapterServicos.Fill(dtServicos);

            foreach (DataRow rowServico in dtServicos.Rows)
                {
                m_oRegistosCodigosTarefa.Add(new ACodigoTarefa()
                    {
                    nIDCodigoTarefa = rowServico["IDCodigoTarefa"] == DBNull.Value ? 0 : Convert.ToInt32(rowServico["IDCodigoTarefa"]),
                    strIDUtilizador = rowServico["IDNoTerminal"] == DBNull.Value ? "" : rowServico["IDNoTerminal"].ToString(),
                    strCodigo = rowServico["Codigo"] == DBNull.Value ? "" : rowServico["Codigo"].ToString(),
                    strDescricao = rowServico["Descricao"] == DBNull.Value ? "" : rowServico["Descricao"].ToString()
                    }
                );
                }

            // Returns an empty list when the table has no rows.
            return m_oRegistosCodigosTarefa;
            }
        #endregion

        #region GetCodigosTarefaTerminais
        /// <summary>
        /// Returns the IDCodigoTarefa values linked to one terminal. Unlike the other readers, it
        /// takes a connection string. The adapter builds its own connection from that string, and
        /// Fill opens and closes it.
        /// </summary>
        public static List<int> GetCodigosTarefaTerminais(string strConn, int nIDTerminal)
            {
            List<int> listIDs = new List<int>();
            DataTable dtServicos = new DataTable();

            SqlDataAdapter myDataAdapterServicos = new SqlDataAdapter("SELECT IDCodigoTarefa FROM CodigosTarefaTerminais WHERE IDTerminal=" + nIDTerminal, strConn);
            myDataAdapterServicos.Fill(dtServicos);

            foreach (DataRow rowServico in dtServicos.Rows)
                {
                // IDs are added in query order, and duplicate link rows give duplicate IDs.
                listIDs.Add(Convert.ToInt32(rowServico["IDCodigoTarefa"]));
                }

            // Returns an empty list when the terminal has no task codes.
            return listIDs;
            }
        #endregion

        #endregion
        }
    }
