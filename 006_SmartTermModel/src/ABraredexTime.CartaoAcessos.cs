/*
 * Decides whether a card read at a terminal is accepted, writes the outcome to the database and
 * returns messages plus commands for one or more terminals. The single method opens its own
 * connection, finds the employee whose stored card matches either the full card number or its last
 * six digits, then runs a chain of checks: activity, terminal permission, dates, repeated reads,
 * zone capacity, anti-passback, daily limits, free-access periods, time profiles, web-service
 * rules and alarm state. Each failed check returns early with a message and usually an
 * AcessoNegado command and an event row. When every check passes, the terminal's mode decides
 * whether an attendance mark, an access passage or both are written, and which terminals receive
 * AcessoPermitido. Two dictionaries shared across calls keep, per card, the last terminal and the
 * time of the last counted read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Web;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Returns an AResultadoAcesso whose listMensagens explains the decision and whose
        /// listTerminais holds the commands to send. strCodigo must parse as a 64-bit integer.
        /// nEntradasDia and nEntradasAposAcessoLivre switch their limits off when set to -1.
        /// bInserir controls whether an attendance mark is written and which branch handles access
        /// passages. A negative result comes back as a normal return value; only database or
        /// parsing failures raise exceptions.
        /// </summary>
        public static AResultadoAcesso OnProcessarCartaoAcessos(string strConn, string strCodigo, DateTime dtDataHora, ATerminal t, int nEntradasDia, int nEntradasAposAcessoLivre, bool bInserir = true, long? lCartaoTodo = null, ASmartTermModelObjects.VerificationMode? eVerificationMode = null, bool? bValidacaoAcessos = false, bool? bEstadoAberturaPorta = false, ATemperature obTemperatura = null)
        {
            // Both lists are created before any early return, so callers can always iterate them,
            // even when the terminal is rejected before the database is opened.
            AResultadoAcesso obResultado = new AResultadoAcesso();
            obResultado.listMensagens = new List<string>();
            obResultado.listTerminais = new List<ATerminalComando>();
            obResultado.bVisita = false;
            // Terminals with TipoRecolha below 3 are rejected without any database access. The
            // four models named here always go on, whatever their TipoRecolha.
            if ((t.TipoRecolha < 3 && (t.Modelo != "S-NuxIO") && (t.Modelo != "S-T1000") && (t.Modelo != "S-QRCode")) && (t.Modelo != "S-WG-TCP"))
            {
                obResultado.listMensagens.Add("Terminal " + t.Nome + " sem recolha online");
                return obResultado;
            }
            // The connection is closed in the finally block, so every early return below still
            // releases it.
            SqlConnection connOrcamentos = new SqlConnection(strConn);
            try
            {
                connOrcamentos.Open();
                // SmartClient terminals hand the raw code to ASmartClient.Processar and return
                // whatever it placed in the result. For them no card parsing, lookup or check
                // below takes place.
                if (t.Integracao == "SmartClient")
                {
                    ASmartClient.Processar(connOrcamentos, strCodigo, t.IntegracaoParametros, t, ref obResultado);
                    return obResultado;
                }
                // A terminal with no ID is treated as terminal 0 in every query and event row
                // below.
                int nIDTerminal = t.IDTerminal.GetValueOrDefault(0);
                // Direction of the read: the inserts below map 0, 1 and 2 to Tipo '', 'EN' and
                // 'SA'. The anti-passback, capacity and limit checks only act on 1 or 2.
                int nTipoMarcacao = t.Marcacoes;
                // Every employee row is loaded into memory and then filtered with
                // DataTable.Select, instead of being filtered in SQL.
                DataTable dtFuncionarios = new DataTable();
                // Each card column is left-padded to 12 characters in SQL, so the in-memory filter
                // can compare against values formatted as twelve digits. RIGHT keeps the last 12
                // characters if a stored value is longer.
                new SqlDataAdapter(
                    "SELECT IDFuncionario,IDEntidade,Nome,PerfilAcesso,DataDemissao,DataAdmissao,DataExpiracao,PlanosHorariosLinha," +
                    "RIGHT('000000000000'+Funcionarios.Cartao,12) AS Cartao, " +
                    "RIGHT('000000000000'+Funcionarios.CartaoAlternativo,12) AS CartaoAlternativo, " +
                    "RIGHT('000000000000'+Funcionarios.CartaoAlternativo1,12) AS CartaoAlternativo1, " +
                    "CST_FullControl AS AcessoTotal, Alarme, Activo, Numero, IDPlanoHorarios, IDMunicipio, HorasSemanais FROM Funcionarios", connOrcamentos).Fill(dtFuncionarios);

                // A non-numeric or out-of-range code throws here, and the catch block rethrows it
                // as a plain Exception.
                long lCartao = Convert.ToInt64(strCodigo);
                string strCartao = lCartao.ToString("000000000000");
                // Keeps only the last six digits. For example, code 1234567 gives strCartao
                // 000001234567 and nCartao 234567. Six digits always fit in an Int32.
                long nCartao = Convert.ToInt32(strCartao.Substring(strCartao.Length - 6, 6));

                int nIDFuncionario = 0;
                // A card matches when any of the three card columns equals the full number or the
                // six-digit suffix. For example, code 1234567 matches both 000001234567 and
                // 000000234567.
                DataRow[] drFuncionarios = dtFuncionarios.Select("Cartao='" + lCartao.ToString("000000000000") +
                    "' OR Cartao='" + nCartao.ToString("000000000000") + "' OR CartaoAlternativo='" + lCartao.ToString("000000000000") + "' OR CartaoAlternativo='" + nCartao.ToString("000000000000") +
                    "' OR CartaoAlternativo1='" + lCartao.ToString("000000000000") + "' OR CartaoAlternativo1='" + nCartao.ToString("000000000000") + "'");
                // When several employees match, the first row returned by Select is used for the
                // rest of the method.
                if (drFuncionarios.Length > 0)
                {
                    nIDFuncionario = Convert.ToInt32(drFuncionarios[0]["IDFuncionario"]);
                }
                else
                {     
                    // Set only when an integration takes over an unknown card. Otherwise the read
                    // is recorded as an unregistered card.
                    bool bCartaoIntegracao = false;
                    switch(t.Integracao)
                    {
                        case "360City":
                            // On this path lCartaoTodo.Value is read, so 360City callers must pass
                            // the full card value. Its hexadecimal form is logged and then passed
                            // to A360CITY.Processar.
                            obResultado.listMensagens.Add("A360CITY TAG: " + lCartaoTodo.Value.ToString("X"));
                            bCartaoIntegracao = A360CITY.Processar(connOrcamentos, lCartaoTodo.Value.ToString("X"), t.IntegracaoParametros, t, ref obResultado);
                            break;
                    }
                    // If no integration took over, the read is recorded with event code 1 under
                    // employee ID 0, and the terminal receives AcessoCartaoNaoRegistado.
                    if (!bCartaoIntegracao)
                    { 
                        obResultado.listMensagens.Add("Cartão " + lCartao.ToString() + " não registado no terminal " + t.Nome);
                        OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 1, nIDFuncionario);
                        obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoCartaoNaoRegistado });
                    }
                    // Returns whether or not the integration handled the card. Any commands it
                    // added stay in the result.
                    return obResultado;
                }

                // The full card value is written into CartaoAlternativo1 of the matched employee
                // before any check. The write therefore happens even when the read is later
                // denied.
                if (lCartaoTodo.HasValue)
                {
                    new SqlCommand("UPDATE Funcionarios SET CartaoAlternativo1='" + lCartaoTodo.GetValueOrDefault(0) + "' WHERE IDFuncionario=" + nIDFuncionario, connOrcamentos).ExecuteNonQuery();
                }

                bool bValidarPerfilAcesso = t.ValidarPerfilAcesso;
                string strNomePerfilAcesso = t.NomePerfilAcesso;
                // Null columns fall back to defaults: profile 0 turns off the profile-window check
                // further down, and entity 1 is the default entity.
                int nPerfilAcessoFuncionario = drFuncionarios[0]["PerfilAcesso"] == DBNull.Value ? 0 : Convert.ToInt32(drFuncionarios[0]["PerfilAcesso"]);
                int nTempoAberturaPorta = t.TempoAberturaPorta;
                int nIDEntidadeFuncionario = drFuncionarios[0]["IDEntidade"] == DBNull.Value ? 1 : Convert.ToInt32(drFuncionarios[0]["IDEntidade"]);
                string strNome = drFuncionarios[0]["Nome"] == DBNull.Value ? "" : Convert.ToString(drFuncionarios[0]["Nome"]);
                // 1900-01-01 is the placeholder for a missing date. The admission, expiry and
                // dismissal checks below skip a date that equals it.
                DateTime dtAdmissao = drFuncionarios[0]["DataAdmissao"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(drFuncionarios[0]["DataAdmissao"]);
                DateTime dtExpiracao = drFuncionarios[0]["DataExpiracao"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(drFuncionarios[0]["DataExpiracao"]);
                int nIDZonaAcesso = t.IDZonaAcesso;
                int nTipoMarcacaoTerminal = t.TipoMarcacao;
                // AcessoTotal is read from the CST_FullControl column. When true, it bypasses the
                // terminal-link, anti-passback, capacity, entry-limit, free-access and
                // recent-access checks.
                bool bAcessoTotal = drFuncionarios[0]["AcessoTotal"] != DBNull.Value && Convert.ToBoolean(drFuncionarios[0]["AcessoTotal"]);
                bool bSemAntipassback = t.SemAntipassback;
                string strNomePerfilAcessoLivre = t.NomePerfilAcessoLivre;
                bool bTemAlarme = drFuncionarios[0]["Alarme"] != DBNull.Value && Convert.ToBoolean(drFuncionarios[0]["Alarme"]);
                bool bActivo = drFuncionarios[0]["Activo"] != DBNull.Value && Convert.ToBoolean(drFuncionarios[0]["Activo"]);
                DateTime dtDemissao = drFuncionarios[0]["DataDemissao"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(drFuncionarios[0]["DataDemissao"]);
                int nIDMunicipio = drFuncionarios[0]["IDMunicipio"] == DBNull.Value ? 0 : Convert.ToInt32(drFuncionarios[0]["IDMunicipio"]);
                int nPlanosHorariosLinha = drFuncionarios[0]["PlanosHorariosLinha"] == DBNull.Value ? 0 : Convert.ToInt32(drFuncionarios[0]["PlanosHorariosLinha"]);
                int nIDPlanoHorarios = drFuncionarios[0]["IDPlanoHorarios"] == DBNull.Value ? 0 : Convert.ToInt32(drFuncionarios[0]["IDPlanoHorarios"]);


                // An inactive employee gets the same AcessoCartaoNaoRegistado command as an
                // unknown card, but no event row is recorded.
                if (!bActivo)
                {
                    obResultado.listMensagens.Add("Cartão " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " inativo");
                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoCartaoNaoRegistado });
                    return obResultado;
                }

                // A FuncionariosTerminais row links the employee to this terminal. Without it, and
                // without full access, the read is denied with event code 28.
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 IDFuncionario FROM dbo.FuncionariosTerminais WHERE IDTerminal=" + nIDTerminal + " AND IDFuncionario=" + nIDFuncionario, connOrcamentos);
                object oFT = cmd.ExecuteScalar();
                if (!bAcessoTotal && oFT == null || oFT == DBNull.Value)
                {
                    obResultado.listMensagens.Add("Acesso negado ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " sem permissão de acesso ao terminal " + t.Nome);
                    OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 28, nIDFuncionario);
                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                    return obResultado;
                }
                // Only the date part of the event is compared. Someone admitted tomorrow is denied
                // today, and is allowed on the admission day itself.
                if (dtAdmissao != new DateTime(1900, 1, 1) && dtAdmissao > dtDataHora.Date)
                {
                    obResultado.listMensagens.Add("Acesso negado ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " pela data de admissão!");
                    OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 20, nIDFuncionario);
                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                    return obResultado;
                }
                // Expiry and dismissal allow the read on their own day: with an expiry of 10
                // March, a read on 10 March passes and a read on 11 March is denied.
                if (dtExpiracao != new DateTime(1900, 1, 1) && dtExpiracao < dtDataHora.Date)
                {
                    obResultado.listMensagens.Add("Acesso negado ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " pela data de validade!");
                    OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 21, nIDFuncionario);
                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                    return obResultado;
                }
                if (dtDemissao != new DateTime(1900, 1, 1) && dtDemissao < dtDataHora.Date)
                {
                    obResultado.listMensagens.Add("Acesso negado ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " pela data de demissão!");
                    OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 31, nIDFuncionario);
                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                    return obResultado;
                }
                {
                    // The zone-based repeat and capacity checks run only for terminals assigned to
                    // a zone (ID above 0) that do not turn off anti-passback, and only for
                    // employees without full access.
                    if (!bAcessoTotal && !bSemAntipassback && nIDZonaAcesso > 0)
                    {
                        DataTable dtZonaAcesso = new DataTable();
                        SqlDataAdapter da = new SqlDataAdapter("SELECT IgnorarMarcacoesRepetidas, IgnorarMarcacoesRepetidasTempo, LotacaoMaxima FROM ZonasAcesso WHERE IDZonaAcesso=" + nIDZonaAcesso, connOrcamentos);
                        da.Fill(dtZonaAcesso);
                        if (dtZonaAcesso.Rows.Count > 0)
                        {
                            // A missing zone row skips both the repeat check and the capacity
                            // check.
                            bool bIgnorarMarcacoesRepetidas = dtZonaAcesso.Rows[0]["IgnorarMarcacoesRepetidas"] != DBNull.Value && Convert.ToBoolean(dtZonaAcesso.Rows[0]["IgnorarMarcacoesRepetidas"]);
                            // The repeat window is stored as a datetime. Its offset from
                            // 1900-01-01 is the duration, so 1900-01-01 00:00:30 means 30 seconds.
                            DateTime dtIgnorarMarcacoesRepetidasTempo = dtZonaAcesso.Rows[0]["IgnorarMarcacoesRepetidasTempo"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dtZonaAcesso.Rows[0]["IgnorarMarcacoesRepetidasTempo"]);
                            if (bIgnorarMarcacoesRepetidas && dtIgnorarMarcacoesRepetidasTempo > new DateTime(1900, 1, 1, 0, 0, 0))
                            {
                                // The window is only tested when the card's last recorded terminal
                                // differs from this one. A second read on the same terminal skips
                                // the check and does not refresh the stored time.
                                if ((!dicCodigosRepetidosTerminal.ContainsKey(lCartao.ToString()) || dicCodigosRepetidosTerminal[lCartao.ToString()] != nIDTerminal))
                                {
                                    if (!dicCodigosRepetidosTerminal.ContainsKey(lCartao.ToString()))
                                    {
                                        dicCodigosRepetidosTerminal.Add(lCartao.ToString(), nIDTerminal);
                                    }
                                    else
                                    {
                                        dicCodigosRepetidosTerminal[lCartao.ToString()] = nIDTerminal;
                                    }

                                    // The last terminal was updated just above, before this time
                                    // test. After a denial here, the next read on the same
                                    // terminal skips the check.
                                    if (dicCodigosRepetidos.ContainsKey(lCartao.ToString()))
                                    {
                                        DateTime dtUltimoAcesso = dicCodigosRepetidos[lCartao.ToString()];
                                        // Measured against the server clock (DateTime.Now), not
                                        // against dtDataHora. Delayed readings are therefore
                                        // judged by the time they are processed.
                                        TimeSpan tsDiferenca = DateTime.Now - dtUltimoAcesso;
                                        // With a 20-second window, a read on another terminal 12
                                        // seconds after the stored time is denied with event 29,
                                        // and the stored time is left as it was. At 25 seconds the
                                        // stored time is refreshed and the read goes on.
                                        if (tsDiferenca.TotalSeconds > dtIgnorarMarcacoesRepetidasTempo.Subtract(new DateTime(1900, 1, 1)).TotalSeconds)
                                        {
                                            dicCodigosRepetidos[lCartao.ToString()] = DateTime.Now;
                                        }
                                        else
                                        {
                                            obResultado.listMensagens.Add("Acesso negado ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " pela marcação repetida!");
                                            OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 29, nIDFuncionario);
                                            obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                            return obResultado;
                                        }
                                    }
                                    else
                                    {
                                        // The first read of a card since the dictionaries were
                                        // filled only stores the current time and is never denied
                                        // here.
                                        dicCodigosRepetidos.Add(lCartao.ToString(), DateTime.Now);
                                    }
                                }
                            }
                            // Capacity is enforced only on entry terminals (direction 1) of zones
                            // with a positive LotacaoMaxima.
                            int nLotacaoMaxima = dtZonaAcesso.Rows[0]["LotacaoMaxima"] == DBNull.Value ? 0 : Convert.ToInt32(dtZonaAcesso.Rows[0]["LotacaoMaxima"]);
                            if (nLotacaoMaxima > 0 && nTipoMarcacao == 1)
                            {
                                DataTable dtEntradasSaidas = new DataTable();
                                // Counts today's access passages per type across every terminal of
                                // the zone. The day comes from the server clock.
                                SqlDataAdapter daES = new SqlDataAdapter("SELECT COUNT(*) AS Total, dbo.TerminaisMarcacoesAcesso.Tipo FROM dbo.TerminaisMarcacoesAcesso INNER JOIN dbo.Terminais ON dbo.TerminaisMarcacoesAcesso.IDTerminal = dbo.Terminais.IDTerminal WHERE Data=@Data AND IDZonaAcesso=@IDZonaAcesso GROUP BY dbo.TerminaisMarcacoesAcesso.Tipo", connOrcamentos);
                                daES.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Now.Date);
                                daES.SelectCommand.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                                daES.Fill(dtEntradasSaidas);
                                if (dtEntradasSaidas.Rows.Count > 0)
                                {
                                    int nTotalEntradas = 0;
                                    int nTotalSaidas = 0;
                                    // GROUP BY Tipo yields at most one row per type, so each loop
                                    // assigns its total at most once. A missing type leaves the
                                    // total at 0.
                                    foreach (DataRow drES in dtEntradasSaidas.Select("Tipo='EN'"))
                                    {
                                        nTotalEntradas = drES["Total"] == DBNull.Value ? 0 : Convert.ToInt32(drES["Total"]);
                                    }
                                    foreach (DataRow drES in dtEntradasSaidas.Select("Tipo='SA'"))
                                    {
                                        nTotalSaidas = drES["Total"] == DBNull.Value ? 0 : Convert.ToInt32(drES["Total"]);
                                    }
                                    // Exits are capped at entries so occupancy never goes
                                    // negative. For example, 10 entries and 4 exits give occupancy
                                    // 6, and with LotacaoMaxima 6 the read is denied with event
                                    // 30.
                                    if (nTotalSaidas > nTotalEntradas) { nTotalSaidas = nTotalEntradas; }
                                    if ((nTotalEntradas - nTotalSaidas) >= nLotacaoMaxima)
                                    {
                                        obResultado.listMensagens.Add("Acesso negado ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " pela lotação máxima da zona de acesso!");
                                        OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 30, nIDFuncionario);
                                        obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                        return obResultado;
                                    }
                                }
                            }
                        }
                    }
                    // This check also runs for zone 0. Terminals without a zone count as zone 0
                    // through ISNULL, so they share one passback history.
                    if (!bAcessoTotal && !bSemAntipassback && nTipoMarcacao != 0)
                    {
                        // Takes the employee's most recent passage in this zone. Ties on date and
                        // time are broken by the highest IDMarcacaoAcesso.
                        cmd = new SqlCommand("SELECT TOP 1 dbo.TerminaisMarcacoesAcesso.Tipo FROM dbo.TerminaisMarcacoesAcesso INNER JOIN dbo.Terminais ON " +
                            "dbo.TerminaisMarcacoesAcesso.IDTerminal = dbo.Terminais.IDTerminal WHERE ISNULL(dbo.Terminais.IDZonaAcesso,0)=" +
                            nIDZonaAcesso + " AND IDFuncionario=" + nIDFuncionario + " ORDER BY Data DESC,Hora DESC,IDMarcacaoAcesso DESC", connOrcamentos);
                        object oret = cmd.ExecuteScalar();
                        if (oret != null)
                        {
                            // Two entries in a row, or two exits in a row, in the same zone are
                            // refused (events 22 and 23). With no earlier passage the check
                            // passes.
                            if (oret.ToString() == "EN" && nTipoMarcacao == 1)
                            {
                                obResultado.listMensagens.Add("Entrada já registada ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " na mesma zona de acesso!");
                                OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 22, nIDFuncionario);
                                obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                return obResultado;
                            }
                            if (oret.ToString() == "SA" && nTipoMarcacao == 2)
                            {
                                obResultado.listMensagens.Add("Saída já registada ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " na mesma zona de acesso!");
                                OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 23, nIDFuncionario);
                                obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                return obResultado;
                            }

                        }
                        // The daily entry limit counts only 'EN' passages in this zone on the
                        // event's date. A limit of 2 with two entries already recorded denies the
                        // third with event 24.
                        if (nEntradasDia > -1 && nTipoMarcacao == 1)
                        {
                            SqlCommand cmdEN = new SqlCommand("SELECT COUNT(*) FROM dbo.TerminaisMarcacoesAcesso INNER JOIN dbo.Terminais ON " +
                                "dbo.TerminaisMarcacoesAcesso.IDTerminal = dbo.Terminais.IDTerminal WHERE Tipo='EN' AND ISNULL(dbo.Terminais.IDZonaAcesso, 0) = " +
                                nIDZonaAcesso + " AND IDFuncionario = " + nIDFuncionario
                                + " AND Data=@Data", connOrcamentos);
                            cmdEN.Parameters.AddWithValue("@Data", dtDataHora.Date);
                            if (Convert.ToInt32(cmdEN.ExecuteScalar()) >= nEntradasDia)
                            {
                                obResultado.listMensagens.Add("Atingiu limite de entradas ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + "!");
                                OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 24, nIDFuncionario);
                                obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                return obResultado;
                            }
                        }
                    }
                    // The free-access limit applies only to entry terminals that have a
                    // free-access profile name, and only when nEntradasAposAcessoLivre is not -1.
                    if (!bAcessoTotal && strNomePerfilAcessoLivre != "" && nEntradasAposAcessoLivre > -1 && nTipoMarcacao == 1)
                    {
                        DataTable dtPerfisAcessoLivre = new DataTable();
                        // Periods are ordered by Inicio, so the loop below visits them in time
                        // order.
                        SqlDataAdapter daPAL = new SqlDataAdapter("SELECT * FROM TerminaisPerfisAcessoLivre WHERE Nome=@Nome ORDER BY Inicio", connOrcamentos);
                        daPAL.SelectCommand.Parameters.AddWithValue("@Nome", strNomePerfilAcessoLivre ?? "");
                        daPAL.Fill(dtPerfisAcessoLivre);
                        // Starts at zero. If no period has begun yet today, entries are counted
                        // from midnight.
                        TimeSpan tsDisponivelAte = new TimeSpan();
                        bool bDentroAcessoLivre = false;
                        // Each row is one free-access period with a start, an end and one flag per
                        // weekday.
                        foreach (DataRow drPAL in dtPerfisAcessoLivre.Rows)
                        {
                            // Inicio and Fim are datetimes based on 1900-01-01, so subtracting
                            // that date gives a time of day. A null value becomes midnight.
                            TimeSpan tsInicio = drPAL["Inicio"] != DBNull.Value ? Convert.ToDateTime(drPAL["Inicio"]).Subtract(new DateTime(1900, 1, 1)) : new TimeSpan();
                            TimeSpan tsFim = drPAL["Fim"] != DBNull.Value ? Convert.ToDateTime(drPAL["Fim"]).Subtract(new DateTime(1900, 1, 1)) : new TimeSpan();
                            // The period bounds and the weekday are taken from the server clock,
                            // not from dtDataHora.
                            if (DateTime.Now.TimeOfDay >= tsInicio && tsFim >= DateTime.Now.TimeOfDay)
                            {
                                switch (DateTime.Now.DayOfWeek)
                                {
                                    case DayOfWeek.Monday:
                                        bDentroAcessoLivre = drPAL["Segunda"] != DBNull.Value && Convert.ToBoolean(drPAL["Segunda"]);
                                        break;
                                    case DayOfWeek.Tuesday:
                                        bDentroAcessoLivre = drPAL["Terca"] != DBNull.Value && Convert.ToBoolean(drPAL["Terca"]);
                                        break;
                                    case DayOfWeek.Wednesday:
                                        bDentroAcessoLivre = drPAL["Quarta"] != DBNull.Value && Convert.ToBoolean(drPAL["Quarta"]);
                                        break;
                                    case DayOfWeek.Thursday:
                                        bDentroAcessoLivre = drPAL["Quinta"] != DBNull.Value && Convert.ToBoolean(drPAL["Quinta"]);
                                        break;
                                    case DayOfWeek.Friday:
                                        bDentroAcessoLivre = drPAL["Sexta"] != DBNull.Value && Convert.ToBoolean(drPAL["Sexta"]);
                                        break;
                                    case DayOfWeek.Saturday:
                                        bDentroAcessoLivre = drPAL["Sabado"] != DBNull.Value && Convert.ToBoolean(drPAL["Sabado"]);
                                        break;
                                    case DayOfWeek.Sunday:
                                        bDentroAcessoLivre = drPAL["Domingo"] != DBNull.Value && Convert.ToBoolean(drPAL["Domingo"]);
                                        break;
                                }
                                // Leaving the loop here keeps bDentroAcessoLivre true and stops
                                // tsDisponivelAte from being updated. No limit is applied while
                                // inside free access.
                                if (bDentroAcessoLivre) { break; }//se já é dentro de acesso livre não é preciso processar mais
                            }
                            // Later rows overwrite earlier ones, so this ends as the end of the
                            // last period that has already started. With periods 08:00–09:00 and
                            // 12:00–13:00 at 10:30, it is 09:00.
                            if (DateTime.Now.TimeOfDay >= tsInicio)
                            {
                                tsDisponivelAte = tsFim;
                            }
                        }
                        // Outside free access, entries recorded after the last period ended are
                        // counted against nEntradasAposAcessoLivre.
                        if (!bDentroAcessoLivre && tsDisponivelAte >= new TimeSpan())
                        {
                            SqlCommand cmdENAL = new SqlCommand("SELECT COUNT(*) FROM dbo.TerminaisMarcacoesAcesso INNER JOIN dbo.Terminais ON " +
                                "dbo.TerminaisMarcacoesAcesso.IDTerminal = dbo.Terminais.IDTerminal WHERE Tipo='EN' AND ISNULL(dbo.Terminais.IDZonaAcesso, 0) = " +
                                nIDZonaAcesso + " AND IDFuncionario = " + nIDFuncionario + " AND Data=@Data AND Hora>=@Hora"
                                , connOrcamentos);
                            cmdENAL.Parameters.AddWithValue("@Data", dtDataHora.Date);
                            // The end time is put back on the 1900-01-01 base date so it compares
                            // with the stored Hora column.
                            cmdENAL.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(tsDisponivelAte));
                            object oreta = cmdENAL.ExecuteScalar();
                            // Continuing the 10:30 example with a limit of 1: one entry at 09:40
                            // gives a count of 1, so the read is denied with event 24.
                            if (Convert.ToInt32(oreta) >= nEntradasAposAcessoLivre)
                            {
                                // Minutes are not zero-padded, so 09:00 shows as 9h0.
                                obResultado.listMensagens.Add("Depois das " + tsDisponivelAte.Hours + "h" + tsDisponivelAte.Minutes + " tem " + Convert.ToInt32(oreta) + " entradas registadas!");
                                obResultado.listMensagens.Add("Atingiu limite de entradas fora do acesso livre ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + "!");
                                OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 24, nIDFuncionario);
                                obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                return obResultado;
                            }
                        }
                    }
                }
                

                // Profile time windows are checked only when the terminal asks for it, has a
                // profile name, and the employee's profile is above 0. Profile 0 skips this check.
                if (bValidarPerfilAcesso && strNomePerfilAcesso.Length > 0 && nPerfilAcessoFuncionario > 0)
                {
                    
                    bool bTemAcesso = false;
                    DataTable dtPerfilAcesso = new DataTable();
                    // Takes at most one profile row. If none matches the name and profile number,
                    // bTemAcesso stays false and the read is denied.
                    SqlDataAdapter daPerfilAcesso = new SqlDataAdapter("SELECT TOP 1 * FROM TerminaisPerfis WHERE Nome=@Nome AND PerfilAcesso=" + nPerfilAcessoFuncionario, connOrcamentos);
                    daPerfilAcesso.SelectCommand.Parameters.AddWithValue("@Nome", strNomePerfilAcesso);
                    daPerfilAcesso.Fill(dtPerfilAcesso);
                    //validar perfil e timeplano
                    foreach (DataRow drPerfilAcesso in dtPerfilAcesso.Rows)
                    {
                        // Converts the weekday to Monday = 1 through Sunday = 7, the numbering
                        // compared with the DiaInicial and DiaFinal columns.
                        int nDia = 0;
                        switch (dtDataHora.DayOfWeek)
                        {
                            case DayOfWeek.Monday:
                                nDia = 1;
                                break;
                            case DayOfWeek.Tuesday:
                                nDia = 2;
                                break;
                            case DayOfWeek.Wednesday:
                                nDia = 3;
                                break;
                            case DayOfWeek.Thursday:
                                nDia = 4;
                                break;
                            case DayOfWeek.Friday:
                                nDia = 5;
                                break;
                            case DayOfWeek.Saturday:
                                nDia = 6;
                                break;
                            case DayOfWeek.Sunday:
                                nDia = 7;
                                break;
                        }
                        // Places the event's time of day on 1900-01-01, so it can be compared
                        // directly with the profile's hour values.
                        DateTime dtHora = new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second);
                        // Each of the three windows is used only when all four of its columns are
                        // filled. Day and hour bounds are inclusive. Any one matching window
                        // grants access.
                        if (drPerfilAcesso["DiaInicial1"] != DBNull.Value && drPerfilAcesso["DiaFinal1"] != DBNull.Value && drPerfilAcesso["HoraInicial1"] != DBNull.Value && drPerfilAcesso["HoraFinal1"] != DBNull.Value)
                        {
                            int nDiaInicial1 = Convert.ToInt32(drPerfilAcesso["DiaInicial1"]);
                            int nDiaFinal1 = Convert.ToInt32(drPerfilAcesso["DiaFinal1"]);
                            DateTime dtHoraInicial1 = Convert.ToDateTime(drPerfilAcesso["HoraInicial1"]);
                            DateTime dtHoraFinal1 = Convert.ToDateTime(drPerfilAcesso["HoraFinal1"]);
                            if (nDia >= nDiaInicial1 && nDia <= nDiaFinal1 && dtHora >= dtHoraInicial1 && dtHora <= dtHoraFinal1) { bTemAcesso = true; }
                        }
                        if (drPerfilAcesso["DiaInicial2"] != DBNull.Value && drPerfilAcesso["DiaFinal2"] != DBNull.Value && drPerfilAcesso["HoraInicial2"] != DBNull.Value && drPerfilAcesso["HoraFinal2"] != DBNull.Value)
                        {
                            int nDiaInicial2 = Convert.ToInt32(drPerfilAcesso["DiaInicial2"]);
                            int nDiaFinal2 = Convert.ToInt32(drPerfilAcesso["DiaFinal2"]);
                            DateTime dtHoraInicial2 = Convert.ToDateTime(drPerfilAcesso["HoraInicial2"]);
                            DateTime dtHoraFinal2 = Convert.ToDateTime(drPerfilAcesso["HoraFinal2"]);
                            if (nDia >= nDiaInicial2 && nDia <= nDiaFinal2 && dtHora >= dtHoraInicial2 && dtHora <= dtHoraFinal2) { bTemAcesso = true; }
                        }
                        if (drPerfilAcesso["DiaInicial3"] != DBNull.Value && drPerfilAcesso["DiaFinal3"] != DBNull.Value && drPerfilAcesso["HoraInicial3"] != DBNull.Value && drPerfilAcesso["HoraFinal3"] != DBNull.Value)
                        {
                            int nDiaInicial3 = Convert.ToInt32(drPerfilAcesso["DiaInicial3"]);
                            int nDiaFinal3 = Convert.ToInt32(drPerfilAcesso["DiaFinal3"]);
                            DateTime dtHoraInicial3 = Convert.ToDateTime(drPerfilAcesso["HoraInicial3"]);
                            DateTime dtHoraFinal3 = Convert.ToDateTime(drPerfilAcesso["HoraFinal3"]);
                            if (nDia >= nDiaInicial3 && nDia <= nDiaFinal3 && dtHora >= dtHoraInicial3 && dtHora <= dtHoraFinal3) { bTemAcesso = true; }
                        }
                    }
                    // For example, window 1 set to days 1–5 and 08:00–18:00 denies a Saturday read
                    // at 10:00 (nDia 6) with event 3.
                    if (!bTemAcesso)
                    {
                        obResultado.listMensagens.Add("Acesso fora do horário ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + "!");
                        OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 3, nIDFuncionario);
                        obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                        return obResultado;
                    }
                }
                // The web-service rules run only with profile validation on and both integration
                // fields filled. The service URL comes from IntegracaoParametros with its url=
                // prefix removed.
                if (bValidarPerfilAcesso && t.Integracao != "" && t.IntegracaoParametros != "")
                {
                    switch (t.Integracao)
                    {
                        case "Acessos por horário":
                            using (WSSmartTimeServer.WSSmartTimeServer objWebService = new WSSmartTimeServer.WSSmartTimeServer(t.IntegracaoParametros.Replace("url=", "")))
                            {
                                // The password argument is the fixed service name followed by the
                                // current UTC date as yyyyMMdd, with the whole string reversed.
                                string strToken = objWebService.GetToken("SmartTimeWS", new string(("SmartTimeWS" + DateTime.UtcNow.ToString("yyyyMMdd")).ToArray().Reverse().ToArray())).strToken;
                                // If no token comes back, the check is skipped and the read goes
                                // on. Access is refused only when the service itself answers
                                // false.
                                if (!string.IsNullOrEmpty(strToken) && !objWebService.ValidarAcessosPorHorario(strToken, nIDFuncionario, nIDMunicipio, nPlanosHorariosLinha, nIDPlanoHorarios))
                                {
                                    obResultado.listMensagens.Add("Acesso fora do horário ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + "!");
                                    OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 3, nIDFuncionario);
                                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                    return obResultado;
                                }
                            }
                            break;
                        case "Acessos sem ausências":
                            using (WSSmartTimeServer.WSSmartTimeServer objWebService = new WSSmartTimeServer.WSSmartTimeServer(t.IntegracaoParametros.Replace("url=", "")))
                            {                                
                                string strToken = objWebService.GetToken("SmartTimeWS", new string(("SmartTimeWS" + DateTime.UtcNow.ToString("yyyyMMdd")).ToArray().Reverse().ToArray())).strToken;
                                if (!string.IsNullOrEmpty(strToken) && !objWebService.ValidarAcessosAusencias(strToken, nIDFuncionario))
                                {
                                    obResultado.listMensagens.Add("Acesso inválido com ausência ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + "!");
                                    OnRegistarEvento(connOrcamentos, nIDTerminal, dtDataHora, lCartao, 3, nIDFuncionario);
                                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                    return obResultado;
                                }
                            }
                            break;
                    }
                }


                // The alarm flag alone does not deny. The read is refused only when the caller
                // also reports the door opening state as true, and no event row is recorded.
                if (bTemAlarme && bEstadoAberturaPorta.GetValueOrDefault(false))
                {
                    obResultado.listMensagens.Add("Acesso negado pelo o alarme ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + "!");
                    obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                    return obResultado;
                }

                // In validation mode the terminal's own mode becomes 0, so only an attendance mark
                // is written. This holds unless the BioFace rule or a per-employee override below
                // sets another mode.
                if (bValidacaoAcessos.GetValueOrDefault(false))
                {
                    // Mode 0 matches only the attendance branch further down; the access switch
                    // ignores it.
                    nTipoMarcacaoTerminal = 0;

                    if (!bAcessoTotal)
                    {
                        // Adding the Data and Hora datetimes in SQL gives the full timestamp,
                        // because Hora sits on the 1900-01-01 base.
                        SqlCommand cmdValidarAcesso = new SqlCommand("SELECT TOP 1 Data+Hora FROM dbo.TerminaisMarcacoesAcesso WHERE IDFuncionario=@IDFuncionario AND Data=@Data ORDER BY Data DESC,Hora DESC",connOrcamentos);
                        cmdValidarAcesso.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                        cmdValidarAcesso.Parameters.AddWithValue("@Data", DateTime.Today.Date);
                        Object oUltimaMarcacao = cmdValidarAcesso.ExecuteScalar();
                        if (oUltimaMarcacao != null && oUltimaMarcacao != DBNull.Value)
                        {
                            // Requires an access passage within the last 15 seconds. With the last
                            // passage at 10:00:00, a read at 10:00:10 passes and one at 10:00:20
                            // is denied. With no passage today the check passes.
                            if (Convert.ToDateTime(oUltimaMarcacao).Add(TimeSpan.FromSeconds(15)) < DateTime.Now)
                            {
                                obResultado.listMensagens.Add("Sem marcação de Acesso ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + "!");
                                obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoNegado });
                                return obResultado;
                            }
                        }
                    }

                    // In validation mode, an alternative address sends AcessoPermitido to another
                    // terminal, for example the one that opens the door.
                    string strEnderecoAlternativo = t.EnderecoAlternativo;
                    if (strEnderecoAlternativo != "")
                    {
                        List<ATerminal> listTerminalDestino = new List<ATerminal>();
                        int nTerminal;
                        // A numeric address is looked up as a terminal ID. Any other value is
                        // matched against Endereco, with single quotes doubled.
                        if (int.TryParse(strEnderecoAlternativo, out nTerminal))
                        {
                            listTerminalDestino = GetTerminais(connOrcamentos, "WHERE IDTerminal=" + nTerminal);
                        }
                        else
                        {
                            listTerminalDestino = GetTerminais(connOrcamentos, "WHERE Endereco='" + (strEnderecoAlternativo ?? "").Replace("'", "''") + "'");
                        }
                        if (listTerminalDestino.Count > 0)
                        {
                            obResultado.listTerminais.Add(new ATerminalComando() { term = listTerminalDestino[0], cmd = Comandos.AcessoPermitido });
                        }
                    }
                }
                //BioFace Acessos 
                switch (t.Modelo)
                {
                    // BioFace models in mode 5 choose the mode from how the person was verified.
                    case "S-BioFace":
                    case "S-BioFace N":
                    case "S-BioFace NW":
                    case "S-BioFace NB":
                        // A face verification gives mode 2 (attendance and access). Any other
                        // verification mode gives mode 1 (access only).
                        if (t.TipoMarcacao == 5 && eVerificationMode != null)
                        {
                            switch (eVerificationMode.Value)
                            {
                            case ASmartTermModelObjects.VerificationMode.Face:
                                    nTipoMarcacaoTerminal = 2;
                                    break;
                            default:
                                nTipoMarcacaoTerminal = 1;
                                break;
                            }
                        }
                    break;
                }

                // A FuncionariosTerminaisModoValidacao row for this employee and terminal
                // overrides every mode chosen above.
                object oModo = new SqlCommand("SELECT TOP 1 TipoMarcacao FROM FuncionariosTerminaisModoValidacao WHERE IDFuncionario=" + nIDFuncionario + " AND IDTerminal=" + nIDTerminal, connOrcamentos).ExecuteScalar();
                if (oModo != null && oModo != DBNull.Value)
                {
                    nTipoMarcacaoTerminal = Convert.ToInt32(oModo);
                }
                // Modes 0 and 2 write an attendance mark. Modes 1, 2 and 3 are handled by the
                // access switch below, so mode 2 does both.
                if (nTipoMarcacaoTerminal == 0 || nTipoMarcacaoTerminal == 2)
                {
                    if (bInserir)
                    {
                        // Reads MinimoMarcacoes from the general settings of the employee's
                        // entity.
                        object oMinutosRepetidos = new SqlCommand("SELECT TOP 1 dbo.DefinicoesGerais.MinimoMarcacoes FROM dbo.DefinicoesGerais INNER JOIN" +
                            "                         dbo.Funcionarios ON dbo.DefinicoesGerais.IDEntidade = dbo.Funcionarios.IDEntidade WHERE dbo.Funcionarios.IDFuncionario =" + nIDFuncionario, connOrcamentos).ExecuteScalar();
                        // Seconds are kept only when the setting is exactly 0. A null or non-zero
                        // value truncates marks to the minute.
                        bool bValidarSegundos = oMinutosRepetidos != null && oMinutosRepetidos != DBNull.Value && Convert.ToInt32(oMinutosRepetidos) == 0;

                        // Parameters that this SELECT does not use are added anyway, so the same
                        // command can be turned into the INSERT below just by changing its text.
                        SqlCommand cmd1 = new SqlCommand("SELECT TOP 1 IDMarcacao FROM TerminaisMarcacoes WHERE Data=@Data AND Hora=@Hora AND Cartao=@Cartao AND IDFuncionario=@IDFuncionario", connOrcamentos);
                        cmd1.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                        cmd1.Parameters.AddWithValue("@Data", dtDataHora.Date);
                        // With seconds dropped, 08:15:42 is stored as 08:15:00, and a second read
                        // at 08:15:55 finds that row and is not inserted.
                        cmd1.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, bValidarSegundos ? dtDataHora.Second : 0));
                        cmd1.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
                        // Direction 0, 1 and 2 become Tipo '', 'EN' and 'SA'.
                        switch (nTipoMarcacao)
                        {
                            case 0: cmd1.Parameters.AddWithValue("@Tipo", ""); break;
                            case 1: cmd1.Parameters.AddWithValue("@Tipo", "EN"); break;
                            case 2: cmd1.Parameters.AddWithValue("@Tipo", "SA"); break;
                        }
                        cmd1.Parameters.AddWithValue("@Tecla", "");
                        cmd1.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                        cmd1.Parameters.AddWithValue("@Codigo", DBNull.Value);
                        cmd1.Parameters.AddWithValue("@CentroCusto", DBNull.Value);
                        cmd1.Parameters.AddWithValue("@Local", DBNull.Value);

                        object oIDMarcacao = cmd1.ExecuteScalar();
                        // When seconds are kept, reads one second before or after an existing mark
                        // also count as duplicates. For 08:15:42, the times 08:15:41 and 08:15:43
                        // are checked too.
                        if (bValidarSegundos)
                        {
                            if (oIDMarcacao == null || oIDMarcacao == DBNull.Value)
                            {
                                // Stops at the first neighbour found. cmd1 is replaced on each
                                // pass, so afterwards it holds the last neighbour's time values.
                                List<DateTime> listDatasRepeticao = new List<DateTime>();
                                listDatasRepeticao.Add(dtDataHora.AddSeconds(-1));
                                listDatasRepeticao.Add(dtDataHora.AddSeconds(1));                                
                                foreach (DateTime dtRepeticao in listDatasRepeticao)
                                {
                                    cmd1 = new SqlCommand("SELECT TOP 1 IDMarcacao FROM TerminaisMarcacoes WHERE Data=@Data AND Hora=@Hora AND Cartao=@Cartao AND IDFuncionario=@IDFuncionario", connOrcamentos);
                                    cmd1.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                                    cmd1.Parameters.AddWithValue("@Data", dtRepeticao.Date);
                                    cmd1.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtRepeticao.Hour, dtRepeticao.Minute, dtRepeticao.Second));
                                    cmd1.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
                                    switch (nTipoMarcacao)
                                    {
                                        case 0: cmd1.Parameters.AddWithValue("@Tipo", ""); break;
                                        case 1: cmd1.Parameters.AddWithValue("@Tipo", "EN"); break;
                                        case 2: cmd1.Parameters.AddWithValue("@Tipo", "SA"); break;
                                    }
                                    cmd1.Parameters.AddWithValue("@Tecla", "");
                                    cmd1.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                                    cmd1.Parameters.AddWithValue("@Codigo", DBNull.Value);
                                    cmd1.Parameters.AddWithValue("@CentroCusto", DBNull.Value);
                                    cmd1.Parameters.AddWithValue("@Local", DBNull.Value);
                                    oIDMarcacao = cmd1.ExecuteScalar();
                                    if (oIDMarcacao != null && oIDMarcacao != DBNull.Value)
                                    {
                                        break;
                                    }
                                }                        
                            }
                        }
                        // If an existing mark was found, nothing is inserted, and the lateness and
                        // temperature steps are skipped as well.
                        if(oIDMarcacao == null || oIDMarcacao == DBNull.Value)
                        { 
                            cmd1.CommandText = "INSERT INTO TerminaisMarcacoes(IDTerminal,Data,Hora,Cartao,Tecla,IDFuncionario,Tipo,DataInsercao,Codigo,CentroCusto,Local) " +
                                        "VALUES(@IDTerminal,@Data,@Hora,@Cartao,@Tecla,@IDFuncionario,@Tipo,GETDATE(),@Codigo,@CentroCusto,@Local)";
                            // Restores the event's own date and time, because the neighbour search
                            // above may have left cmd1 holding a shifted second.
                            cmd1.Parameters["@Data"].Value = dtDataHora.Date;
                            cmd1.Parameters["@Hora"].Value = new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, bValidarSegundos ? dtDataHora.Second : 0);
                            cmd1.ExecuteNonQuery();
                            obResultado.listMensagens.Add("Marcação de ponto ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!");
                            switch (t.Integracao)
                            {
                                // For the Atrasos integration, after a new mark the web service is
                                // asked whether the employee is late. If so, AcessoPermitido is
                                // sent to the terminal whose ID is IntegracaoTerminal.
                                case "Atrasos":
                                    if (t.IntegracaoParametros != "" && t.IntegracaoTerminal > 0)
                                    {
                                        using (WSSmartTimeServer.WSSmartTimeServer objWebService = new WSSmartTimeServer.WSSmartTimeServer(t.IntegracaoParametros.Replace("url=", "")))
                                        {                                            
                                            string strToken = objWebService.GetToken("SmartTimeWS", new string(("SmartTimeWS" + DateTime.UtcNow.ToString("yyyyMMdd")).ToArray().Reverse().ToArray())).strToken;
                                            // Lateness is checked per entity and employee. If no
                                            // token comes back, nothing further happens.
                                            if (!string.IsNullOrEmpty(strToken) && objWebService.IsFuncionarioAtrasado(strToken, nIDEntidadeFuncionario, nIDFuncionario))
                                            {

                                                List<ATerminal> listTerminalDestino = GetTerminais(connOrcamentos, "WHERE IDTerminal=" + t.IntegracaoTerminal);
                                                if (listTerminalDestino.Count > 0)
                                                {
                                                    obResultado.listTerminais.Add(new ATerminalComando() { term = listTerminalDestino[0], cmd = Comandos.AcessoPermitido });
                                                }

                                                obResultado.listMensagens.Add("Atraso no ponto ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!");
                                            }
                                        }
                                    }
                                    break;
                            }
                            //Temperatura
                            if (obTemperatura != null)
                            {
                                // The temperature event is stored for every new mark that carries
                                // a reading. Only an abnormal reading adds a message and fills
                                // strMessagemTemperatura.
                                InserirEventoTemperatura(connOrcamentos, dtDataHora, nIDTerminal, obTemperatura.dTemperatura);
                                if (obTemperatura.bTemperaturaAnormal)
                                {
                                    obResultado.listMensagens.Add("Temperatura anormal de " + obTemperatura.dTemperatura.ToString("0.00") + " ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!");
                                    obResultado.strMessagemTemperatura = lCartao.ToString() + " " + GetShortName(strNome, 18, false);
                                }
                            }
                        }
                    }
                }
                // Only modes 1, 2 and 3 produce an access passage or open commands. Mode 0 and any
                // other value stop here.
                switch (nTipoMarcacaoTerminal)
                {
                    case 1:
                    case 2:
                    case 3:    
                        //Sem inserção no módulo acesso
                        if (!bInserir)
                        {
                            // When bInserir is false, the passage is recorded and reported, but no
                            // terminal command is added.
                            obResultado.listMensagens.Add("Passagem efetuada do " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!");
                            SqlCommand cmd2 = new SqlCommand("INSERT INTO TerminaisMarcacoesAcesso(IDTerminal,Data,Hora,Cartao,Tecla,IDFuncionario,Tipo,DataInsercao) " +
                                        "VALUES(@IDTerminal,@Data,@Hora,@Cartao,@Tecla,@IDFuncionario,@Tipo,GETDATE())", connOrcamentos);
                            cmd2.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                            cmd2.Parameters.AddWithValue("@Data", dtDataHora.Date);
                            cmd2.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));
                            cmd2.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
                            switch (nTipoMarcacao)
                            {
                                case 0: cmd2.Parameters.AddWithValue("@Tipo", ""); break;
                                case 1: cmd2.Parameters.AddWithValue("@Tipo", "EN"); break;
                                case 2: cmd2.Parameters.AddWithValue("@Tipo", "SA"); break;
                            }
                            cmd2.Parameters.AddWithValue("@Tecla", "");
                            cmd2.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                            cmd2.ExecuteNonQuery();
                            //Temperatura
                            if (obTemperatura != null)
                            {
                                InserirEventoTemperatura(connOrcamentos, dtDataHora, nIDTerminal, obTemperatura.dTemperatura);
                                if (obTemperatura.bTemperaturaAnormal)
                                {
                                    obResultado.listMensagens.Add("Temperatura anormal de " + obTemperatura.dTemperatura.ToString("0.00'") + " ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!");
                                    obResultado.strMessagemTemperatura = lCartao.ToString() + " " + GetShortName(strNome, 18, false);
                                }
                            }
                        }
                        else
                        {
                            // Direction 0, 1 or 2 selects a generic, entry or exit message. Other
                            // values add no message.
                            switch (nTipoMarcacao)
                            {
                                case 0: obResultado.listMensagens.Add("Acesso permitido ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!"); break;
                                case 1: obResultado.listMensagens.Add("Entrada permitida ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!"); break;
                                case 2: obResultado.listMensagens.Add("Saída permitida ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!"); break;
                            }
                            // With an alternative address, the reading terminal gets
                            // AcessoPermitido unless it is one of the three models below. The
                            // command then goes to the resolved destination terminal.
                            string strEnderecoAlternativo = t.EnderecoAlternativo;
                            if (strEnderecoAlternativo != "")
                            {
                                switch (t.Modelo)
                                {
                                    case "S-BioLite N2":
                                    case "S-BioEntry W2":
                                    case "S-BioFace II+":
                                        //Se for igual a BioLite não envia saidas
                                        break;
                                    default:
                                        obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoPermitido });
                                        break;
                                }
                                // Resolved the same way as in validation mode: first by numeric
                                // ID, otherwise by Endereco with single quotes doubled.
                                List<ATerminal> listTerminalDestino = new List<ATerminal>();
                                int nTerminal;
                                if (int.TryParse(strEnderecoAlternativo, out nTerminal))
                                {
                                    listTerminalDestino = GetTerminais(connOrcamentos, "WHERE IDTerminal=" + nTerminal);
                                }
                                else
                                {
                                    listTerminalDestino = GetTerminais(connOrcamentos, "WHERE Endereco='" + (strEnderecoAlternativo ?? "").Replace("'", "''") + "'");
                                }
                                if (listTerminalDestino.Count > 0)
                                {
                                    obResultado.listTerminais.Add(new ATerminalComando() { term = listTerminalDestino[0], cmd = Comandos.AcessoPermitido });
                                    // For S-BioLite the method returns here after an Empty
                                    // command, so the passage row below is not written on this
                                    // path.
                                    switch (t.Modelo)
                                    {
                                        case "S-BioLite":
                                            obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.Empty });
                                            return obResultado;
                                    }
                                }
                                // A second alternative address sends one more AcessoPermitido to
                                // its own resolved terminal.
                                string strEnderecoAlternativo1 = t.EnderecoAlternativo1;
                                if (strEnderecoAlternativo1 != "")
                                {
                                    List<ATerminal> listTerminalDestino1 = new List<ATerminal>();
                                    int nTerminal1 = 0;
                                    if (int.TryParse(strEnderecoAlternativo1, out nTerminal1))
                                    {
                                        listTerminalDestino1 = GetTerminais(connOrcamentos, "WHERE IDTerminal=" + nTerminal1);
                                    }
                                    else
                                    {
                                        listTerminalDestino1 = GetTerminais(connOrcamentos, "WHERE Endereco='" + (strEnderecoAlternativo1 ?? "").Replace("'", "''") + "'");
                                    }
                                    if (listTerminalDestino1.Count > 0)
                                    {
                                        obResultado.listTerminais.Add(new ATerminalComando() { term = listTerminalDestino1[0], cmd = Comandos.AcessoPermitido });
                                    }
                                }
                            }
                            else
                            {
                                // Without an alternative address, the reading terminal itself
                                // receives AcessoPermitido. S-BioLite again returns after an Empty
                                // command, before the passage is written.
                                obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.AcessoPermitido });
                                switch (t.Modelo)
                                {
                                    case "S-BioLite":
                                        obResultado.listTerminais.Add(new ATerminalComando() { term = t, cmd = Comandos.Empty });
                                        return obResultado;
                                }
                            }
                            if (bInserir)
                            {
                                // Marks in the result that an access passage was recorded.
                                obResultado.bInserirAtivacao = true;
                                SqlCommand cmd2 = new SqlCommand("INSERT INTO TerminaisMarcacoesAcesso(IDTerminal,Data,Hora,Cartao,Tecla,IDFuncionario,Tipo,DataInsercao) " +
                                       "VALUES(@IDTerminal,@Data,@Hora,@Cartao,@Tecla,@IDFuncionario,@Tipo,GETDATE())", connOrcamentos);
                                cmd2.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                                cmd2.Parameters.AddWithValue("@Data", dtDataHora.Date);
                                cmd2.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, dtDataHora.Hour, dtDataHora.Minute, dtDataHora.Second));
                                cmd2.Parameters.AddWithValue("@Cartao", lCartao.ToString("000000000000"));
                                switch (nTipoMarcacao)
                                {
                                    case 0: cmd2.Parameters.AddWithValue("@Tipo", ""); break;
                                    case 1: cmd2.Parameters.AddWithValue("@Tipo", "EN"); break;
                                    case 2: cmd2.Parameters.AddWithValue("@Tipo", "SA"); break;
                                }
                                cmd2.Parameters.AddWithValue("@Tecla", "");
                                cmd2.Parameters.AddWithValue("@IDFuncionario", nIDFuncionario);
                                cmd2.ExecuteNonQuery();

                                //Temperatura
                                if (obTemperatura != null)
                                {
                                    InserirEventoTemperatura(connOrcamentos, dtDataHora, nIDTerminal, obTemperatura.dTemperatura);
                                    if (obTemperatura.bTemperaturaAnormal)
                                    {
                                        obResultado.listMensagens.Add("Temperatura anormal de " + obTemperatura.dTemperatura.ToString("0.00") + " ao " + lCartao.ToString() + " " + GetShortName(strNome, 18, false) + " no terminal " + t.Nome + "!");
                                        obResultado.strMessagemTemperatura = lCartao.ToString() + " " + GetShortName(strNome, 18, false);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                // The original exception type is lost, but its full text, including the stack
                // trace, becomes the new message.
                throw new Exception(exc.ToString());
            }
            finally
            {
                // Runs on every return inside the try, including all the denials, so the
                // connection is always closed.
                connOrcamentos.Close();
            }
            // Reached when no early return fired, for example after the attendance-only mode 0 or
            // after a passage that needs no further commands.
            return obResultado;
        }
    }
}
