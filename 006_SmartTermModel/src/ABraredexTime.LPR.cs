/*
 * Decides whether a vehicle whose licence plate was read at a terminal may pass, records the pass
 * in the database and returns the messages and relay commands the caller should act on.
 * ProcessarLPR finds the plate among registered vehicles, falling back first to one-character
 * wildcard matching and then to today's visitor visits. A read then passes through checks for
 * repeated reads, antipassback and zone capacity, and any of them can end it early. Repeated-read
 * state lives in two class-level dictionaries keyed by plate, so it persists between calls. The
 * remaining static helpers run single queries or updates on a connection the caller has already
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Opens and closes its own connection from strConn. Each rejection adds a message and
        /// returns at once, and some also record a vehicle event through OnRegistarEventoVeiculo.
        /// Commands for other terminals (alternate doors, semaphores) are appended to
        /// listTerminais. No command for t itself is added here, except on a repeated-read denial.
        /// Exceptions never leave the method: they are turned into a message and the partial result
        /// is returned.
        /// </summary>
        public static AResultadoAcesso ProcessarLPR(string strConn, string strMatricula, ATerminal t)
        {
            AResultadoAcesso oResultado = new AResultadoAcesso();
            oResultado.listMensagens = new List<string>();
            oResultado.listTerminais = new List<ATerminalComando>();
            oResultado.bVisita = false;

            // Every return inside the try, including the early rejections, passes through the
            // finally block, which closes this connection.
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                DateTime dtMarcacao = DateTime.Now;
                // A terminal without an ID is treated as 0, and that 0 is then used in the event
                // rows and the mark rows.
                int idTerminal = t.IDTerminal ?? 0;
                int marcacoes = t.Marcacoes;
                int nIDZonaAcesso = t.IDZonaAcesso;
                bool ignorarMarcacoesRepetidas = t.IgnorarMarcacoesRepetidas;
                bool detetarVeiculo = t.DetetarVeiculo;
                string strEnderecoAlternativo = t.EnderecoAlternativo;
                int nSemLotacao = t.SemaforoLotacao;
                int nSemLotacaoVisitas = t.SemaforoLotacaoVisitas;
                bool nSemAntipassback = t.SemAntipassback;
                string strIntegracao = t.Integracao;
                string strIntegracao_Param = t.IntegracaoParametros;
                int numCaracteres = t.CaracteresValidos;

                // A plate read with exactly CaracteresValidos characters gets a trailing "A", so
                // it becomes one character longer. For example, with 6 valid characters "AB12CD"
                // becomes "AB12CDA". The exact lookup below uses this extended value.
                if (strMatricula.Length == numCaracteres)
                {
                    strMatricula += "A";
                }
                DataTable rs = new DataTable();
                // Stored plates are compared with dashes removed and in upper case. The parameter
                // carries no % wildcard, so LIKE matches only whole plates of the same length,
                // apart from any wildcard characters the read itself contains.
                SqlDataAdapter sqlVeiculos = new SqlDataAdapter("SELECT IDFuncionario, IDVeiculo, UPPER(REPLACE(Matricula,'-','')) AS Matricula, Descricao, AberturaDupla, Ativo, IgnorarLotacao FROM LPRVeiculos WHERE UPPER(REPLACE(Matricula,'-','')) LIKE @Matricula", myConn);
                sqlVeiculos.SelectCommand.Parameters.AddWithValue("@Matricula", strMatricula);
                sqlVeiculos.Fill(rs);

                if (rs.Rows.Count == 0)
                {
                    List<string> listVerificar = new List<string>();
                    List<string> listPadroes = new List<string>();
                    // Fuzzy matching runs only when the plate is now numCaracteres+1 long. That
                    // happens either because the "A" was appended or because the read already had
                    // that length. Any other length leaves both lists empty, so no second query is
                    // made.
                    if (strMatricula.Length == numCaracteres + 1)
                    {
                        for (int i = 0; i <= numCaracteres - 1; i++)
                        {
                            // One OR clause is built per position, each with its own numbered
                            // parameter, so there are numCaracteres clauses in all.
                            listVerificar.Add("UPPER(REPLACE(Matricula,'-','')) LIKE @Padrao" + i);
                            if (i == 0)
                            {
                                // Each pattern swaps one of the first numCaracteres characters for
                                // the class [A-Z0-9] and keeps the rest, including the last
                                // character. With "AB12CDA" the patterns run from "[A-Z0-9]B12CDA"
                                // and "A[A-Z0-9]12CDA" to "AB12C[A-Z0-9]A". A match therefore has
                                // the same length and differs from the read in at most that one
                                // position.
                                listPadroes.Add("[A-Z0-9]" + strMatricula.Substring(i + 1));
                            }
                            else
                            {
                                listPadroes.Add(strMatricula.Substring(0, i) + "[A-Z0-9]" + strMatricula.Substring(i + 1));
                            }
                        }
                    }
                    if (listVerificar.Count > 0)
                    {
                        rs = new DataTable();
                        // Only the clause text is concatenated here. The plate fragments
                        // themselves are bound through the @PadraoN parameters added below.
                        SqlDataAdapter sqlPadroes = new SqlDataAdapter("SELECT IDFuncionario, IDVeiculo, UPPER(REPLACE(Matricula,'-','')) AS Matricula, Descricao, AberturaDupla, Ativo, IgnorarLotacao FROM LPRVeiculos WHERE " + string.Join(" OR ", listVerificar), myConn);
                        for (int i = 0; i < listPadroes.Count; i++)
                        {
                            sqlPadroes.SelectCommand.Parameters.AddWithValue("@Padrao" + i, listPadroes[i]);
                        }
                        sqlPadroes.Fill(rs);
                    }
                }
                string strNomeFuncionario = "";
                int nIDVisitaVisitante = 0;
                int idVisita = 0;
                int nIDVisitante = 0;
                bool bAcesso = true;
                bool ignorarLotacao = false;
                bool permitirAberturaVeiculoDupla = false;

                //Pesquisa FuncionarioVeiculo
                int idVeiculo = 0;
                int idFuncionario = 0;
                // When several vehicles match, only the first row returned is used, and the query
                // has no ORDER BY.
                if (rs.Rows.Count > 0)
                {
                    idVeiculo = Convert.ToInt32(rs.Rows[0]["IDVeiculo"]);
                    // A null IDFuncionario becomes 0, which marks the vehicle as not tied to an
                    // employee. The later branches all test this 0. A null in AberturaDupla, Ativo
                    // or IgnorarLotacao counts as false.
                    idFuncionario = rs.Rows[0]["IDFuncionario"] == DBNull.Value ? 0 : Convert.ToInt32(rs.Rows[0]["IDFuncionario"]);
                    permitirAberturaVeiculoDupla = rs.Rows[0]["AberturaDupla"] != DBNull.Value && Convert.ToBoolean(rs.Rows[0]["AberturaDupla"]);
                    bool ativo = rs.Rows[0]["Ativo"] != DBNull.Value && Convert.ToBoolean(rs.Rows[0]["Ativo"]);
                    ignorarLotacao = rs.Rows[0]["IgnorarLotacao"] != DBNull.Value && Convert.ToBoolean(rs.Rows[0]["IgnorarLotacao"]);
                    // From here on the plate is the stored, normalized value rather than the raw
                    // read. The messages, the repeated-read dictionaries and the Cartao column all
                    // see the stored form.
                    strMatricula = rs.Rows[0]["Matricula"].ToString();
                    if (!ativo)
                    {
                        oResultado.listMensagens.Add("Veiculo com matricula " + strMatricula + " inativo na base de dados");
                        OnRegistarEventoVeiculo(myConn, idTerminal, dtMarcacao, strMatricula, (int)TipoMarcacaoVeiculo.Inativo, idVeiculo, idFuncionario);
                        return oResultado;
                    }
                    // Only vehicles without an employee, on terminals that belong to a zone, must
                    // be linked to this terminal in LPRVeiculosTerminais. Employee vehicles skip
                    // this check.
                    if (idFuncionario == 0 && nIDZonaAcesso > 0)
                    {
                        object r0 = new SqlCommand("SELECT TOP 1 IDVeiculo FROM dbo.LPRVeiculosTerminais WHERE IDTerminal=" + idTerminal + " AND IDVeiculo=" + idVeiculo, myConn).ExecuteScalar();
                        if (r0 == null || r0 == DBNull.Value)
                        {
                            oResultado.listMensagens.Add("Acesso negado ao veiculo " + strMatricula + " sem permissão de acesso ao terminal " + t.Nome);
                            OnRegistarEventoVeiculo(myConn, idTerminal, dtMarcacao, strMatricula, (int)TipoMarcacaoVeiculo.AcessoNegado_SemPermissao, idVeiculo, idFuncionario);
                            return oResultado;
                        }
                    }
                }
                else
                {
                    DataTable rs0 = new DataTable();
                    // When no vehicle matched, the plate may be a visitor's. This lookup still
                    // uses the read value, with the extra trailing character if one was appended.
                    // If the terminal ignores visits, rs0 stays empty and the read is treated as
                    // unknown.
                    if (!t.IgnorarVisitas)
                    {
                        // Selects visitor-visit rows for this plate that are scheduled for today
                        // and lack an entry or an exit date. The newest visit comes first, so row
                        // 0 is the most recent open visit.
                        SqlDataAdapter sql0 = new SqlDataAdapter("SELECT  dbo.VisitanteVisita.IDVisitaVisitante, dbo.VisitanteVisita.IDVisita, dbo.VisitanteVisita.IDVisitante, \r\ndbo.VisitanteVisita.DataEntradaRecinto, dbo.VisitanteVisita.Pausa, dbo.TipoVisita.AcessoLivre, dbo.VisitanteVisita.PausaAutorizada, dbo.Visitante.Nome FROM dbo.VisitanteVisita INNER JOIN\r\n                         dbo.Visita ON dbo.VisitanteVisita.IDVisita = dbo.Visita.IDVisita INNER JOIN\r\n                         dbo.Visitante ON dbo.VisitanteVisita.IDVisitante = dbo.Visitante.IDVisitante LEFT OUTER JOIN\r\n                         dbo.TipoVisita ON dbo.Visita.IDTipoVisita = dbo.TipoVisita.IDTipoVisita WHERE (DataEntradaRecinto IS NULL OR DataSaidaRecinto IS NULL) \r\nAND dbo.VisitanteVisita.Matricula=@Matricula\r\nAND YEAR(DataAgenda)=YEAR(GETDATE()) \r\nAND MONTH(DataAgenda)=MONTH(GETDATE()) \r\nAND DAY(DataAgenda)=DAY(GETDATE()) ORDER BY dbo.Visita.IDVisita DESC", myConn);
                        sql0.SelectCommand.Parameters.AddWithValue("@Matricula", strMatricula);
                        sql0.Fill(rs0);
                    }
                    if (rs0.Rows.Count > 0)
                    {
                        // On the visitor path idVeiculo and idFuncionario stay 0. Both
                        // antipassback blocks are therefore skipped, and no vehicle or employee
                        // mark is inserted later; only the visit rows are updated.
                        nIDVisitaVisitante = Convert.ToInt32(rs0.Rows[0]["IDVisitaVisitante"]);
                        idVisita = Convert.ToInt32(rs0.Rows[0]["IDVisita"]);
                        nIDVisitante = Convert.ToInt32(rs0.Rows[0]["IDVisitante"]);
                        strNomeFuncionario = rs0.Rows[0]["Nome"].ToString();
                    }
                    else
                    {
                        // An unknown plate is logged as DESCONHECIDO with vehicle and employee IDs
                        // 0. It is handed to AHost only when the terminal's Integracao is exactly
                        // "Host", and that call can modify oResultado through the ref parameter.
                        oResultado.listMensagens.Add("Veiculo com matricula " + strMatricula + " não registado na base de dados");
                        OnRegistarEventoVeiculo(myConn, idTerminal, dtMarcacao, strMatricula, (int)TipoMarcacaoVeiculo.DESCONHECIDO, idVeiculo, idFuncionario);

                        if (strIntegracao == "Host")
                        {
                            AHost.Processar(myConn, strMatricula, strIntegracao_Param, strEnderecoAlternativo, marcacoes, idTerminal, dtMarcacao, ref oResultado);
                        }

                        return oResultado;
                    }
                }

                // Repeated-read filtering needs both the terminal flag and a zone. The zone row
                // then decides whether the filter is actually on and how long its window is.
                if (ignorarMarcacoesRepetidas && nIDZonaAcesso > 0)
                {
                    DataTable rs1 = new DataTable();
                    SqlDataAdapter sql1 = new SqlDataAdapter("SELECT IgnorarMarcacoesRepetidas, IgnorarMarcacoesRepetidasTempo FROM ZonasAcesso WHERE IDZonaAcesso=" + nIDZonaAcesso,
                        myConn);
                    sql1.Fill(rs1);

                    if (rs1.Rows.Count > 0)
                    {
                        bool bIgnorarMarcacoesRepetidas = rs1.Rows[0]["IgnorarMarcacoesRepetidas"] != DBNull.Value && Convert.ToBoolean(rs1.Rows[0]["IgnorarMarcacoesRepetidas"]);
                        // The window is stored as a datetime offset from 1900-01-01. A null is
                        // mapped to that base date, which then fails the "greater than" test below
                        // and disables the filter.
                        DateTime dtIgnorarMarcacoesRepetidas = rs1.Rows[0]["IgnorarMarcacoesRepetidasTempo"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(rs1.Rows[0]["IgnorarMarcacoesRepetidasTempo"]);

                        if (bIgnorarMarcacoesRepetidas && dtIgnorarMarcacoesRepetidas > new DateTime(1900, 1, 1, 0, 0, 0))
                        {
                            // The time window is checked only when the plate is new to the
                            // terminal dictionary or was last recorded at a different terminal.
                            // The current terminal is stored before the check, so a second read at
                            // the same terminal skips this block and goes on.
                            if (!dicCodigosRepetidosTerminal.ContainsKey(strMatricula) ||
                                (dicCodigosRepetidosTerminal.ContainsKey(strMatricula) && dicCodigosRepetidosTerminal[strMatricula] != idTerminal))
                            {
                                if (!dicCodigosRepetidosTerminal.ContainsKey(strMatricula))
                                {
                                    dicCodigosRepetidosTerminal.Add(strMatricula, idTerminal);
                                }
                                else
                                {
                                    dicCodigosRepetidosTerminal[strMatricula] = idTerminal;
                                }
                                if (dicCodigosRepetidos.ContainsKey(strMatricula))
                                {
                                    DateTime dtUltima = dicCodigosRepetidos[strMatricula];
                                    TimeSpan ts = DateTime.Now.Subtract(dtUltima);
                                    // The window length is the offset from the base date. For
                                    // example, 1900-01-01 00:00:30 gives 30 seconds. A plate last
                                    // accepted 45 s ago refreshes its timestamp and passes, while
                                    // one accepted 10 s ago is denied and keeps its old timestamp.
                                    if (ts.TotalSeconds > (dtIgnorarMarcacoesRepetidas.Subtract(new DateTime(1900, 1, 1))).TotalSeconds)
                                    {
                                        dicCodigosRepetidos[strMatricula] = DateTime.Now;
                                    }
                                    else
                                    {
                                        oResultado.listMensagens.Add("Acesso negado ao veiculo " + strMatricula + " pela marcação repetida!");
                                        // This denial sends an AcessoNegado command straight to
                                        // the reading terminal and records no vehicle event,
                                        // unlike the other rejections.
                                        oResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                        return oResultado;
                                    }
                                }
                                else
                                {
                                    dicCodigosRepetidos.Add(strMatricula, DateTime.Now);
                                }
                            }
                        }
                    }
                }

                // Antipassback for vehicles without an employee looks at the latest vehicle mark
                // in the same zone. Terminals with a null zone count as zone 0, and the newest
                // mark is chosen by Data, then Hora, then ID.
                if (idFuncionario == 0 && idVeiculo > 0 && !nSemAntipassback)
                {
                    object objU = new SqlCommand("SELECT TOP 1 dbo.TerminaisMarcacoesVeiculos.Tipo FROM dbo.TerminaisMarcacoesVeiculos INNER JOIN dbo.Terminais ON \r\n                " +
                        "dbo.TerminaisMarcacoesVeiculos.IDTerminal = dbo.Terminais.IDTerminal WHERE ISNULL(dbo.Terminais.IDZonaAcesso,0)=" + nIDZonaAcesso + " AND IDVeiculo=" +
                        idVeiculo + " ORDER BY Data DESC,Hora DESC,IDMarcacaoVeiculo DESC", myConn).ExecuteScalar();
                    // Terminals that mark both directions skip the check entirely. A vehicle with
                    // no earlier mark (null result) always passes.
                    if (marcacoes != (int)TipoMarcacao.Ambos)
                    {
                        if (objU != null)
                        {
                            // A second entry after an entry ("EN"), or a second exit after an exit
                            // ("SA"), is refused. Rows exist here because idVeiculo > 0 comes from
                            // the vehicle lookup, so reading Descricao is valid.
                            if (objU.ToString() == "EN" && marcacoes == (int)TipoMarcacao.Entrada)
                            {
                                bAcesso = false;
                                oResultado.listMensagens.Add("Entrada já registada ao " + strMatricula + " " + rs.Rows[0]["Descricao"] + " na mesma zona de acesso!");
                                OnRegistarEventoVeiculo(myConn, idTerminal, dtMarcacao, strMatricula, (int)TipoMarcacaoVeiculo.AcessoNegado_AntipassBack, idVeiculo, idFuncionario);
                                return oResultado;
                            }
                            else if (objU.ToString() == "SA" && marcacoes == (int)TipoMarcacao.Saída)
                            {
                                bAcesso = false;
                                oResultado.listMensagens.Add("Saída já registada ao " + strMatricula + " " + rs.Rows[0]["Descricao"] + " na mesma zona de acesso!");
                                OnRegistarEventoVeiculo(myConn, idTerminal, dtMarcacao, strMatricula, (int)TipoMarcacaoVeiculo.AcessoNegado_AntipassBackSaida, idVeiculo, idFuncionario);
                                return oResultado;
                            }
                        }
                    }
                }

                // Vehicles tied to an employee are checked against the employee's access marks in
                // the zone instead of the vehicle marks. Because only Entrada and Saída are
                // compared, a terminal set to Ambos never refuses here.
                if (idFuncionario > 0 && !nSemAntipassback)
                {
                    object objU = new SqlCommand(@"SELECT TOP 1 dbo.TerminaisMarcacoesAcesso.Tipo FROM dbo.TerminaisMarcacoesAcesso INNER JOIN dbo.Terminais ON 
                dbo.TerminaisMarcacoesAcesso.IDTerminal = dbo.Terminais.IDTerminal WHERE ISNULL(dbo.Terminais.IDZonaAcesso,0)=" + nIDZonaAcesso + " AND IDFuncionario=" +
                        idFuncionario + " ORDER BY Data DESC,Hora DESC,IDMarcacaoAcesso DESC", myConn).ExecuteScalar();
                    if (objU != null)
                    {
                        if (objU.ToString() == "EN" && marcacoes == (int)TipoMarcacao.Entrada)
                        {
                            bAcesso = false;
                            oResultado.listMensagens.Add("Entrada já registada ao " + strMatricula + " " + rs.Rows[0]["Descricao"] + " na mesma zona de acesso!");
                            OnRegistarEventoVeiculo(myConn, idTerminal, dtMarcacao, strMatricula, (int)TipoMarcacaoVeiculo.AcessoNegado_AntipassBack, idVeiculo, idFuncionario);
                            return oResultado;
                        }
                        else if (objU.ToString() == "SA" && marcacoes == (int)TipoMarcacao.Saída)
                        {
                            bAcesso = false;
                            oResultado.listMensagens.Add("Saída já registada ao " + strMatricula + " " + rs.Rows[0]["Descricao"] + " na mesma zona de acesso!");
                            OnRegistarEventoVeiculo(myConn, idTerminal, dtMarcacao, strMatricula, (int)TipoMarcacaoVeiculo.AcessoNegado_AntipassBackSaida, idVeiculo, idFuncionario);
                            return oResultado;
                        }
                    }
                }

                int nLotacaoMaxima = 0;
                int nLotacaoVisitantes = 0;
                // Capacity limits are read only when the vehicle does not ignore capacity and the
                // terminal has a zone. Otherwise both limits stay 0, which also disables the
                // semaphore updates after the pass is recorded.
                if (!ignorarLotacao && nIDZonaAcesso > 0)
                {
                    DataTable rsDoor = new DataTable();
                    SqlDataAdapter sqlDoor = new SqlDataAdapter("SELECT LotacaoMaxima, LotacaoVisitantes FROM ZonasAcesso WHERE IDZonaAcesso=" + nIDZonaAcesso, myConn);
                    sqlDoor.Fill(rsDoor);
                    if (rsDoor.Rows.Count > 0)
                    {
                        nLotacaoMaxima = rsDoor.Rows[0]["LotacaoMaxima"] == DBNull.Value ? 0 : Convert.ToInt32(rsDoor.Rows[0]["LotacaoMaxima"]);
                        nLotacaoVisitantes = rsDoor.Rows[0]["LotacaoVisitantes"] == DBNull.Value ? 0 : Convert.ToInt32(rsDoor.Rows[0]["LotacaoVisitantes"]);
                        // Exits are never refused for capacity; only entries and two-way terminals
                        // are counted against the limits.
                        if (marcacoes != (int)TipoMarcacao.Saída)
                        {
                            // Applies to every read without an employee, so both plain registered
                            // vehicles and visitors. It counts visitor-visit rows currently inside
                            // the premises that have a non-empty plate. The count is not filtered
                            // by zone.
                            if (idFuncionario == 0 && nLotacaoVisitantes > 0)
                            {
                                SqlCommand cmdVisitas = new SqlCommand(@"SELECT  COUNT(*) 
FROM            dbo.Visita INNER JOIN
                         dbo.VisitanteVisita ON dbo.Visita.IDVisita = dbo.VisitanteVisita.IDVisita INNER JOIN
                         dbo.Visitante ON dbo.VisitanteVisita.IDVisitante = dbo.Visitante.IDVisitante
WHERE        (dbo.VisitanteVisita.DataEntradaRecinto IS NOT NULL) AND (dbo.VisitanteVisita.DataEntradaRecinto <= GETDATE()) AND (dbo.VisitanteVisita.DataSaidaRecinto IS NULL OR
                         dbo.VisitanteVisita.DataSaidaRecinto >= GETDATE()) AND (dbo.VisitanteVisita.Matricula <> '')", myConn);
                                object objB = cmdVisitas.ExecuteScalar();
                                // The limit is inclusive. With LotacaoVisitantes 20 and 20
                                // visitors already inside, the read is refused. Capacity refusals
                                // record no event and send no terminal command.
                                if (objB != null && objB != DBNull.Value && Convert.ToInt32(objB) >= nLotacaoVisitantes)
                                {
                                    oResultado.listMensagens.Add("Atingiu a lotação máxima para visitantes : " + strMatricula + " " + strNomeFuncionario);
                                    return oResultado;
                                }
                            }
                            if (idFuncionario > 0 && nLotacaoMaxima > 0)
                            {
                                // Counts distinct employees whose latest vehicle mark in this zone
                                // is "EN", meaning employees currently inside with a vehicle. A
                                // null count is treated as 0.
                                SqlCommand cmdFuncionarios = new SqlCommand(@"select COUNT(Distinct(IDFuncionario)) from LPRVeiculos as a
where idFuncionario > 0 And('EN' =
            (SELECT TOP 1  dbo.TerminaisMarcacoesVeiculos.Tipo
FROM            dbo.TerminaisMarcacoesVeiculos INNER JOIN
                         dbo.Terminais ON dbo.TerminaisMarcacoesVeiculos.IDTerminal = dbo.Terminais.IDTerminal
WHERE(dbo.Terminais.IDZonaAcesso = " + nIDZonaAcesso + ") AND(dbo.TerminaisMarcacoesVeiculos.IDFuncionario = a.IDFuncionario)\r\nORDER BY dbo.TerminaisMarcacoesVeiculos.Data DESC, dbo.TerminaisMarcacoesVeiculos.Hora DESC))", myConn);
                                object obj = cmdFuncionarios.ExecuteScalar();
                                int inLot = obj == null || obj == DBNull.Value ? 0 : Convert.ToInt32(obj);
                                // Uses the same inclusive limit: with LotacaoMaxima 50, the 50th
                                // employee already inside blocks the next entry.
                                if (inLot >= nLotacaoMaxima)
                                {
                                    oResultado.listMensagens.Add("Atingiu a lotação máxima para funcionários : " + strMatricula + " " + strNomeFuncionario);
                                    return oResultado;
                                }
                            }
                        }
                    }
                }

                // A marking mode other than the three known values adds no approval message.
                switch (marcacoes)
                {
                    case (int)TipoMarcacao.Ambos:
                        oResultado.listMensagens.Add("Acesso permitido ao Veiculo " + strMatricula + " no terminal " + t.Nome + "!");
                        break;
                    case (int)TipoMarcacao.Entrada:
                        oResultado.listMensagens.Add("Entrada permitida ao Veiculo " + strMatricula + " no terminal " + t.Nome + "!");
                        break;
                    case (int)TipoMarcacao.Saída:
                        oResultado.listMensagens.Add("Saída permitida ao Veiculo " + strMatricula + " no terminal " + t.Nome + "!");
                        break;
                    default:
                        break;
                }

                // A null EnderecoAlternativo also passes this test and is then looked up as an
                // empty address.
                if (strEnderecoAlternativo != "")
                {
                    int nIDTerminalAlt;
                    List<ATerminal> listTerminais = new List<ATerminal>();
                    // A numeric value is taken as a terminal ID and anything else as an address.
                    // Quotes in the address are doubled inside the literal, and only the first
                    // terminal found is given AcessoPermitido.
                    if (int.TryParse(strEnderecoAlternativo, out nIDTerminalAlt))
                    {
                        listTerminais = GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminalAlt);
                    }
                    else
                    {
                        listTerminais = GetTerminais(myConn, "WHERE Endereco='" + (strEnderecoAlternativo ?? "").Replace("'", "''") + "'");
                    }
                    if (listTerminais.Count > 0)
                    {
                        oResultado.listTerminais.Add(new ATerminalComando() { term = listTerminais[0], cmd = Comandos.AcessoPermitido });
                    }
                }

                string strEncAlt1 = t.EnderecoAlternativo1;
                // The second alternate door opens only for vehicles flagged AberturaDupla.
                if (permitirAberturaVeiculoDupla && strEncAlt1 != "")
                {
                    int nIDTerminalAlt;
                    List<ATerminal> listTerminais = new List<ATerminal>();
                    if (int.TryParse(strEncAlt1, out nIDTerminalAlt))
                    {
                        listTerminais = GetTerminais(myConn, "WHERE IDTerminal=" + nIDTerminalAlt);
                    }
                    else
                    {
                        listTerminais = GetTerminais(myConn, "WHERE Endereco='" + (strEncAlt1 ?? "").Replace("'", "''") + "'");
                    }
                    if (listTerminais.Count > 0)
                    {
                        oResultado.listTerminais.Add(new ATerminalComando() { term = listTerminais[0], cmd = Comandos.AcessoPermitido });
                    }
                }

                // bAcesso is set to false only on paths that also return, so every read that
                // reaches this point is recorded.
                if (bAcesso)
                {
                    // Stays DBNull when no vehicle row is inserted, so the employee access mark
                    // then stores a null IDMarcacaoVeiculo.
                    object o = DBNull.Value;
                    if (idVeiculo > 0)
                    {
                        SqlCommand cmd1 = new SqlCommand(@"INSERT INTO TerminaisMarcacoesVeiculos(IDTerminal,Data,Hora,Cartao,IDFuncionario,Tipo,DataInsercao,IDVeiculo) 
                                                VALUES(@IDTerminal, @Data, @Hora, @Cartao, @IDFuncionario, @Tipo, GETDATE(), @IDVeiculo); SELECT SCOPE_IDENTITY()", myConn);
                        cmd1.Parameters.AddWithValue("@IDVeiculo", idVeiculo);
                        cmd1.Parameters.AddWithValue("@IDTerminal", idTerminal);
                        // Data holds only the date, and Hora holds the time of day on the
                        // 1900-01-01 base date. For example, 14:05:09 is stored as 1900-01-01
                        // 14:05:09.
                        cmd1.Parameters.AddWithValue("@Data", dtMarcacao.Date);
                        cmd1.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtMarcacao.Hour, dtMarcacao.Minute, dtMarcacao.Second));
                        cmd1.Parameters.AddWithValue("@Cartao", strMatricula);
                        cmd1.Parameters.AddWithValue("@IDFuncionario", idFuncionario);
                        // Tipo is "" for two-way terminals, "EN" for entry and "SA" for exit.
                        // Those are the values the antipassback and capacity queries compare
                        // against. The switch adds @Tipo only for these three modes.
                        switch (marcacoes)
                        {
                            case (int)TipoMarcacao.Ambos:
                                cmd1.Parameters.AddWithValue("@Tipo", "");
                                break;
                            case (int)TipoMarcacao.Entrada:
                                cmd1.Parameters.AddWithValue("@Tipo", "EN");
                                break;
                            case (int)TipoMarcacao.Saída:
                                cmd1.Parameters.AddWithValue("@Tipo", "SA");
                                break;
                        }
                        // SCOPE_IDENTITY returns the ID of the vehicle mark just inserted. It
                        // links the employee access mark below to that vehicle mark.
                        o = cmd1.ExecuteScalar();

                        // An entry clears PermitirReserva on the vehicle. Exits and two-way reads
                        // leave it unchanged.
                        if (marcacoes == (int)TipoMarcacao.Entrada)
                        {
                            new SqlCommand("UPDATE LPRVeiculos SET PermitirReserva=0 WHERE IDVeiculo=" + idVeiculo, myConn).ExecuteNonQuery();
                        }
                    }
                    // The employee access mark mirrors the vehicle mark, with the same date, time,
                    // plate and type. This mark is what the employee antipassback check reads on
                    // the next pass.
                    if (idFuncionario > 0)
                    {
                        SqlCommand cmd = new SqlCommand(@"INSERT INTO TerminaisMarcacoesAcesso(IDTerminal,Data,Hora,Cartao,Tecla,IDFuncionario,Tipo,DataInsercao,IDVeiculo,IDMarcacaoVeiculo) 
                                                VALUES(@IDTerminal,@Data,@Hora,@Cartao,@Tecla,@IDFuncionario,@Tipo,GETDATE(),@IDVeiculo,@IDMarcacaoVeiculo)",
                            myConn);
                        cmd.Parameters.AddWithValue("@IDTerminal", idTerminal);
                        cmd.Parameters.AddWithValue("@Data", dtMarcacao.Date);
                        cmd.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtMarcacao.Hour, dtMarcacao.Minute, dtMarcacao.Second));
                        cmd.Parameters.AddWithValue("@Cartao", strMatricula);
                        cmd.Parameters.AddWithValue("@Tecla", "");
                        cmd.Parameters.AddWithValue("@IDFuncionario", idFuncionario);
                        cmd.Parameters.AddWithValue("@IDVeiculo", idVeiculo);
                        cmd.Parameters.AddWithValue("@IDMarcacaoVeiculo", o);
                        switch (marcacoes)
                        {
                            case (int)TipoMarcacao.Ambos:
                                cmd.Parameters.AddWithValue("@Tipo", "");
                                break;
                            case (int)TipoMarcacao.Entrada:
                                cmd.Parameters.AddWithValue("@Tipo", "EN");
                                break;
                            case (int)TipoMarcacao.Saída:
                                cmd.Parameters.AddWithValue("@Tipo", "SA");
                                break;
                        }
                        cmd.ExecuteNonQuery();
                    }

                    // Visit rows change only on entry or exit; a two-way terminal leaves them
                    // untouched.
                    if (nIDVisitaVisitante > 0)
                    {
                        switch (marcacoes)
                        {
                            case (int)TipoMarcacao.Entrada:
                                // Both the entry update and the exit update below match on the
                                // visit and visitor pair, not on IDVisitaVisitante. Every row for
                                // that pair is changed, and the zone of this terminal is recorded
                                // on it.
                                SqlCommand cmd2 = new SqlCommand("UPDATE VisitanteVisita SET DataEntradaRecinto=@DataEntradaRecinto, IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                                cmd2.Parameters.AddWithValue("@DataEntradaRecinto", DateTime.Now);
                                cmd2.Parameters.AddWithValue("@IDVisitante", nIDVisitante);
                                cmd2.Parameters.AddWithValue("@IDVisita", idVisita);
                                cmd2.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                                cmd2.ExecuteNonQuery();
                                new SqlCommand("UPDATE Visita SET IDEstadoVisita=2 WHERE IDVisita=" + idVisita, myConn).ExecuteNonQuery();
                                oResultado.listMensagens.Add("Entrada do recinto Visita " + strMatricula + " no terminal " + t.Nome);
                                break;
                            case (int)TipoMarcacao.Saída:
                                oResultado.listMensagens.Add("Saída do recinto Visita " + strMatricula + " no terminal " + t.Nome);
                                // Counts the visitors on this visit who have no exit yet, before
                                // this visitor's exit is written.
                                object roo = new SqlCommand("SELECT COUNT(*) FROM VisitanteVisita WHERE DataSaidaRecinto IS NULL AND IDVisita=" + idVisita, myConn).ExecuteScalar();
                                SqlCommand cmdSaida = new SqlCommand("UPDATE VisitanteVisita SET DataSaidaRecinto=@DataSaidaRecinto, IDZonaAcesso=@IDZonaAcesso WHERE IDVisita=@IDVisita AND IDVisitante=@IDVisitante", myConn);
                                cmdSaida.Parameters.AddWithValue("@DataSaidaRecinto", DateTime.Now);
                                cmdSaida.Parameters.AddWithValue("@IDVisita", idVisita);
                                cmdSaida.Parameters.AddWithValue("@IDVisitante", nIDVisitante);
                                cmdSaida.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                                cmdSaida.ExecuteNonQuery();
                                // A count of 1 means this visitor was the last one still inside.
                                // For example, with 3 visitors of whom 2 have already left, the
                                // count is 1, so the visit is closed with DataFim now.
                                if (Convert.ToInt32(roo) == 1)
                                {
                                    SqlCommand cmd3 = new SqlCommand("UPDATE Visita SET IDEstadoVisita=5,DataFim=@DataFim WHERE IDVisita=" + idVisita, myConn);
                                    cmd3.Parameters.AddWithValue("@DataFim", DateTime.Now);
                                    cmd3.ExecuteNonQuery();
                                }
                                break;
                        }
                    }

                    // Updates the employee semaphore relay only after a recorded pass. The relay
                    // is switched on when the count returned by SemaforoFuncionarios reaches
                    // LotacaoMaxima and off otherwise. For example, 50 of 50 switches it on.
                    if (nSemLotacao > 0 && nLotacaoMaxima > 0 && nIDZonaAcesso > 0)
                    {
                        int inLot = SemaforoFuncionarios(myConn, nIDZonaAcesso);
                        List<ATerminal> listTerminais = GetTerminais(myConn, "WHERE IDTerminal=" + nSemLotacao);
                        if (listTerminais.Count > 0)
                        {
                            oResultado.listMensagens.Add("Semáforo para funcionários : " + (inLot >= nLotacaoMaxima ? (Comandos.ReleLigado).ToString() : (Comandos.ReleDesligado).ToString()));
                            oResultado.listTerminais.Add(new ATerminalComando() { term = listTerminais[0], cmd = (inLot >= nLotacaoMaxima ? Comandos.ReleLigado : Comandos.ReleDesligado) });
                        }
                    }
                    // The visitor semaphore follows the same rule against LotacaoVisitantes.
                    // Unlike the employee semaphore, it does not also require the terminal to have
                    // a zone.
                    if (nSemLotacaoVisitas > 0 && nLotacaoVisitantes > 0)
                    {
                        int inLotV = SemaforoVisitantes(myConn);
                        List<ATerminal> listTerminais = GetTerminais(myConn, "WHERE IDTerminal=" + nSemLotacaoVisitas);
                        if (listTerminais.Count > 0)
                        {
                            oResultado.listMensagens.Add("Semáforo para visitantes : " + (inLotV >= nLotacaoVisitantes ? (Comandos.ReleLigado).ToString() : (Comandos.ReleDesligado).ToString()));
                            oResultado.listTerminais.Add(new ATerminalComando() { term = listTerminais[0], cmd = (inLotV >= nLotacaoVisitantes ? Comandos.ReleLigado : Comandos.ReleDesligado) });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including database errors, becomes a message holding the full
                // exception text. Commands and messages added before the failure stay in the
                // result.
                oResultado.listMensagens.Add("ProcessarLPR: " + ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
            return oResultado;
        }

        /// <summary>
        /// Stores a relay state on the Terminais rows that match the address and, when nRele is
        /// given, that relay number. The caller's connection must already be open.
        /// </summary>
        public static void UpdateTerminal(SqlConnection myConn, string strEndereco, bool bReleAtivo, int? nRele)
        {
            if (nRele.HasValue)
            {
                SqlCommand cmd = new SqlCommand(@"UPDATE Terminais SET ReleEstaticoEstado=@ReleEstaticoEstado WHERE Endereco=@Endereco AND ReleEstatico=1 AND ReleAberturaPorta=@ReleAberturaPorta", myConn);
                cmd.Parameters.AddWithValue("@Endereco", strEndereco);
                cmd.Parameters.AddWithValue("@ReleEstaticoEstado", bReleAtivo);
                cmd.Parameters.AddWithValue("@ReleAberturaPorta", nRele);

                // Terminals flagged ReleEstatico get the state in ReleEstaticoEstado. When no such
                // row was updated, the same state goes to ReleAtivo on every matching row instead.
                if (cmd.ExecuteNonQuery() <= 0)
                {
                    SqlCommand cmda = new SqlCommand(@"UPDATE Terminais SET ReleAtivo=@ReleAtivo WHERE Endereco=@Endereco AND ReleAberturaPorta=@ReleAberturaPorta", myConn);
                    cmda.Parameters.AddWithValue("@Endereco", strEndereco);
                    cmda.Parameters.AddWithValue("@ReleAtivo", bReleAtivo);
                    cmda.Parameters.AddWithValue("@ReleAberturaPorta", nRele);
                    cmda.ExecuteNonQuery();
                }
            }
            else
            {
                // Without a relay number the update covers every relay of that address, with the
                // same static-first fallback.
                SqlCommand cmd = new SqlCommand(@"UPDATE Terminais SET ReleEstaticoEstado=@ReleEstaticoEstado WHERE Endereco=@Endereco AND ReleEstatico=1", myConn);
                cmd.Parameters.AddWithValue("@Endereco", strEndereco);
                cmd.Parameters.AddWithValue("@ReleEstaticoEstado", bReleAtivo);

                if (cmd.ExecuteNonQuery() <= 0)
                {
                    SqlCommand cmda = new SqlCommand("UPDATE Terminais SET ReleAtivo=@ReleAtivo WHERE Endereco=@Endereco", myConn);
                    cmda.Parameters.AddWithValue("@Endereco", strEndereco);
                    cmda.Parameters.AddWithValue("@ReleAtivo", bReleAtivo);
                    cmda.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns "" both when the settings row is missing and when its CartaoTerminarTarefa value
        /// is null, so callers cannot tell the two cases apart.
        /// </summary>
        public static string GetCartaoTerminarTarefa(SqlConnection myConn)
        {
            DataTable rs = new DataTable();
            SqlDataAdapter sql = new SqlDataAdapter("SELECT CartaoTerminarTarefa FROM DefinicoesGerais WHERE IDEntidade=1", myConn);
            sql.Fill(rs);
            if (rs.Rows.Count > 0)
            {
                return rs.Rows[0]["CartaoTerminarTarefa"] != DBNull.Value ? rs.Rows[0]["CartaoTerminarTarefa"].ToString() : "";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the ID of an active employee whose Numero equals strNumero, or null when none
        /// matches.
        /// </summary>
        public static object GetFuncionario(SqlConnection myConn, string strNumero)
        {
            // The comparison is numeric, so "007" matches a Numero of "7". A value that cannot be
            // converted to INT makes the command raise a SQL error.
            SqlCommand cmd = new SqlCommand("SELECT TOP 1 IDFuncionario FROM Funcionarios WHERE CAST(Numero AS INT)=@Numero AND Activo=1", myConn);
            cmd.Parameters.AddWithValue("@Numero", (object)strNumero ?? DBNull.Value);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Among employees associated with this terminal who are not its administrators, returns
        /// the one with the oldest access mark at this terminal. Sorting is ascending by Data then
        /// Hora, so the earliest mark comes first. Returns null when there are no such marks.
        /// </summary>
        public static object GetFuncionarioMarcacaoAntiga(SqlConnection myConn, int nIDTerminal)
        {
            return new SqlCommand(@"SELECT TOP 1 dbo.FuncionariosTerminais.IDFuncionario
FROM            dbo.TerminaisMarcacoesAcesso INNER JOIN
                         dbo.FuncionariosTerminais ON dbo.TerminaisMarcacoesAcesso.IDTerminal = dbo.FuncionariosTerminais.IDTerminal AND dbo.TerminaisMarcacoesAcesso.IDFuncionario = dbo.FuncionariosTerminais.IDFuncionario INNER JOIN
                         dbo.Funcionarios ON dbo.FuncionariosTerminais.IDFuncionario = dbo.Funcionarios.IDFuncionario
WHERE (dbo.FuncionariosTerminais.IDTerminal = " + nIDTerminal + ") AND dbo.Funcionarios.IDFuncionario NOT IN (SELECT IDFuncionario FROM FuncionariosTerminaisAdministradores WHERE IDTerminal=" + nIDTerminal + ") ORDER BY dbo.TerminaisMarcacoesAcesso.Data, dbo.TerminaisMarcacoesAcesso.Hora", myConn).ExecuteScalar();
        }

        /// <summary>
        /// Returns null when no employee matches and DBNull when the employee's card column is
        /// null.
        /// </summary>
        public static object GetFuncionarioCartao(SqlConnection myConn, string strIDFuncionario)
        {
            SqlCommand cmd = new SqlCommand("SELECT TOP 1 Cartao FROM Funcionarios WHERE IDFuncionario=@IDFuncionario", myConn);
            cmd.Parameters.AddWithValue("@IDFuncionario", (object)strIDFuncionario ?? DBNull.Value);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Reads the card and the name with two separate queries on the caller's open connection.
        /// </summary>
        public static void GetFuncionarioCartao_Nome(SqlConnection myConn, string strIDFuncionario, out string strCartao, out string strNome)
        {
            SqlCommand cmdCartao = new SqlCommand("SELECT TOP 1 Cartao FROM Funcionarios WHERE IDFuncionario=@IDFuncionario", myConn);
            cmdCartao.Parameters.AddWithValue("@IDFuncionario", (object)strIDFuncionario ?? DBNull.Value);
            // A null column gives "", because DBNull converts to an empty string. When no employee
            // matches, ExecuteScalar returns null and the ToString call throws.
            strCartao = cmdCartao.ExecuteScalar().ToString();
            SqlCommand cmdNome = new SqlCommand("SELECT TOP 1 Nome FROM Funcionarios WHERE IDFuncionario=@IDFuncionario", myConn);
            cmdNome.Parameters.AddWithValue("@IDFuncionario", (object)strIDFuncionario ?? DBNull.Value);
            strNome = cmdNome.ExecuteScalar().ToString();
        }
    }
}
