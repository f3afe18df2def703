/*
 * Turns raw picks collected from time terminals into database records, and also maintains the
 * links between terminals and task codes and reads service codes for terminals.
 * OnProcessarMarcacoes groups the picks by device serial, resolves each group to a terminal row
 * and loads the employee, service-code and task-code tables once per group. It then walks the
 * picks in order, keeping state between them. A service-code or task-code card read just before an
 * employee card, within a 15-second window, is attached to that employee's marking. Each pick
 * becomes a point, access or task marking through the Inserir* helpers, or an event row when it is
 * invalid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Makes sure the link between a task code and a terminal exists when bAdicionar is true
        /// and is gone when it is false. Any exception from opening or executing is caught and
        /// ignored, so the caller gets no sign of failure; the connection is closed in finally
        /// either way.
        /// </summary>
        public static void UpdateTarefasTerminais(string strConn, int nIDTerminal, int nIDCodigoTarefa, bool bAdicionar)
        {
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();
                // Deleting before inserting means repeated calls with bAdicionar true still end
                // with exactly one matching row, even if duplicates existed before.
                string strCommand = @"DELETE FROM CodigosTarefaTerminais WHERE IDCodigoTarefa=@IDCodigoTarefa AND IDTerminal=@IDTerminal;
                        INSERT INTO CodigosTarefaTerminais(IDCodigoTarefa,IDTerminal) VALUES(@IDCodigoTarefa,@IDTerminal)";
                // Removal runs only the DELETE half of the batch.
                if (!bAdicionar)
                {
                    strCommand = @"DELETE FROM CodigosTarefaTerminais WHERE IDCodigoTarefa=@IDCodigoTarefa AND IDTerminal=@IDTerminal";
                }

                SqlCommand myCmd = new SqlCommand(strCommand, myConn);
                myCmd.Parameters.AddWithValue("@IDCodigoTarefa", nIDCodigoTarefa);
                myCmd.Parameters.AddWithValue("@IDTerminal", nIDTerminal);
                myCmd.ExecuteNonQuery();
            }
            catch
            {
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Returns active service codes of types 0, 1 and 3, ordered by Codigo. Null columns become
        /// 0 or an empty string, and IDNoTerminal is stored as text in strIDUtilizador.
        /// </summary>
        public static List<ACodigoServico> GetCodigosServicos(string strConn, string strModelo)
        {
            List<ACodigoServico> lCodigosServico = new List<ACodigoServico>();
            DataTable dtTable = new DataTable();
            string str = "SELECT * FROM CodigosServico WHERE Ativo=1 AND TipoCodigo IN (0,1,3) AND IDNoTerminal>0 ORDER BY Codigo";
            // The comparison is exact and case-sensitive, so any other spelling, or a null model,
            // gets the default query. For these four models the filter is IDNoTerminal<=20 instead
            // of >0, which also admits zero and negative values.
            if (strModelo == "S-BioII" || strModelo == "S-BioIII" || strModelo == "S-BioIV" || strModelo == "S-Finger")
            {
                str = "SELECT * FROM CodigosServico WHERE Ativo=1 AND TipoCodigo IN (0,1,3) AND IDNoTerminal<=20 ORDER BY Codigo";
            }
            new SqlDataAdapter(str, strConn).Fill(dtTable);
            foreach (DataRow rwDia in dtTable.Rows)
            {
                ACodigoServico nCod = new ACodigoServico();
                nCod.nIDCodigoServico = rwDia["IDCodigoServico"] == DBNull.Value ? 0 : Convert.ToInt32(rwDia["IDCodigoServico"]);
                nCod.strCodigo = rwDia["Codigo"] == DBNull.Value ? "" : rwDia["Codigo"].ToString();
                nCod.strDescricao = rwDia["Descricao"] == DBNull.Value ? "" : rwDia["Descricao"].ToString();
                nCod.strIDUtilizador = rwDia["IDNoTerminal"] == DBNull.Value ? "" : rwDia["IDNoTerminal"].ToString();
                lCodigosServico.Add(nCod);
            }
            return lCodigosServico;
        }

        /// <summary>
        /// Returns the IDs of the service codes linked to one terminal, or an empty list when there
        /// are none.
        /// </summary>
        public static List<int> GetCodigosServicosTerminais(string strConn, int nIDTerminal)
        {
            List<int> lCodigosServicoTerminais = new List<int>();
            DataTable dtTable = new DataTable();
            new SqlDataAdapter("SELECT IDCodigoServico FROM CodigosServicoTerminais WHERE IDTerminal=" + nIDTerminal, strConn).Fill(dtTable);
            foreach (DataRow rwCurr in dtTable.Rows)
            {
                lCodigosServicoTerminais.Add(Convert.ToInt32(rwCurr["IDCodigoServico"]));
            }
            return lCodigosServicoTerminais;
        }

        #region Processar Marcacoes
        /// <summary>
        /// Returns how many picks a helper flagged through its bDebug ref argument. Employees whose
        /// insert reported novo are collected in lIDFuncionariosNovos without duplicates. When an
        /// error is caught, its message goes into strExtraResult, so only the last error survives.
        /// </summary>
        public static int OnProcessarMarcacoes(SqlConnection myConn, ATerminal term, List<ACollectPick> lPicks, bool bDemo, ref string strExtraResult, out List<int> lIDFuncionariosNovos)
        {
            int nMarcacoesTerminal = 0;
            lIDFuncionariosNovos = new List<int>();
            #region Separar picks por Terminal
            // GroupBy keeps the order in which the groups first appear and the order of picks
            // inside each group. The per-pick state below depends on that sequence.
            IEnumerable<IGrouping<string, ACollectPick>> lPicksSeparated = lPicks.GroupBy(x => x.strDeviceID);
            #endregion
            foreach (IGrouping<string, ACollectPick> g in lPicksSeparated)
            {
                // The terminal passed in is the fallback. A non-empty device ID that matches a
                // terminal serial number replaces it for this group only.
                ATerminal currTerm = term;
                #region Devise ID
                if (!String.IsNullOrEmpty(g.Key))
                {
                    // Single quotes are doubled so that a serial containing a quote still forms a
                    // valid literal.
                    List<ATerminal> lTerminais = ABraredexTime.GetTerminais(myConn, " WHERE NumeroSerie='" + g.Key.Replace("'", "''") + "'");
                    if (lTerminais.Count > 0)
                    {
                        currTerm = lTerminais[0];
                    }
                }
                #endregion
                // Employees already seen in this group. The first pick for an employee starts with
                // novo true, and later picks start with false.
                List<int> lIDFuncsAux = new List<int>();
                // These defaults apply when no terminal resolves. The model stays NoTerminal, so
                // no model-specific case in the switch below matches.
                int _IDTerminal = -1;
                int _TipoMarcacao = 0;
                int _Marcacoes = 0;
                object _CentroCusto = DBNull.Value;
                object _Local = DBNull.Value;
                ASmartTermModelObjects.Terminal TipoModelo = ASmartTermModelObjects.Terminal.NoTerminal;
                bool bMarcacaoPortal = false;
                if (currTerm != null)
                {
                    if (currTerm.IDTerminal.GetValueOrDefault(0) > 0)
                    {
                        _IDTerminal = currTerm.IDTerminal.GetValueOrDefault(0);
                        _TipoMarcacao = currTerm.TipoMarcacao;
                        _Marcacoes = currTerm.Marcacoes;
                        // Empty cost-centre and location strings are stored as database NULL.
                        _CentroCusto = currTerm.CentroCusto == "" ? (object)DBNull.Value : currTerm.CentroCusto;
                        _Local = currTerm.Local == "" ? (object)DBNull.Value : currTerm.Local;
                        TipoModelo = ASmartTermModelObjects.GetModel(currTerm.Modelo);
                        bMarcacaoPortal = currTerm.MarcacoesPortal;
                    }
                }
                try
                {
                    // The short-circuit ensures currTerm is not null here, because _IDTerminal is
                    // only positive when a terminal was found.
                    if (_IDTerminal > 0 && currTerm.Sequencia > 0)
                    {
                        // Moves the stored sequence forward only. A stored NULL counts as 0, so
                        // with 40 stored a pick sequence of 35 changes nothing, while 45 replaces
                        // it.
                        new SqlCommand("UPDATE Terminais SET Sequencia=" + currTerm.Sequencia + " WHERE IDTerminal=" + _IDTerminal + " AND ISNULL(Sequencia,0) < " + currTerm.Sequencia, myConn).ExecuteNonQuery();
                    }
                    DataTable dtFunc = new DataTable();
                    // Prefixing twelve zeros and keeping the right 12 characters pads card numbers
                    // to 12 digits, so '1234' becomes '000000001234'. This matches the
                    // ToString("000000000000") form used for pick numbers in the in-memory Select
                    // filters below.
                    new SqlDataAdapter("SELECT IDFuncionario, RIGHT('000000000000'+Funcionarios.Cartao,12) AS Cartao, RIGHT('000000000000'+Funcionarios.CartaoAlternativo,12) AS CartaoAlternativo, CentroCusto, Local FROM Funcionarios", myConn).Fill(dtFunc);

                    DataTable dtCodigosServico = new DataTable();
                    // Service and task codes are padded the same way so that a card number read at
                    // the terminal can be matched against them.
                    new SqlDataAdapter("SELECT IDCodigoServico, IDNoTerminal, RIGHT('000000000000'+CodigosServico.IDNoTerminal,12) AS Cartao FROM CodigosServico", myConn).Fill(dtCodigosServico);

                    DataTable dtCodigosTarefa = new DataTable();
                    new SqlDataAdapter("SELECT IDCodigoTarefa, IDNoTerminal, RIGHT('000000000000'+CodigosTarefa.IDNoTerminal,12) AS Cartao, Codigo, TempoEstimado FROM CodigosTarefa", myConn).Fill(dtCodigosTarefa);
                    // State carried from pick to pick within one group. A time field still holding
                    // the 1900-01-01 sentinel counts as unset. picked holds the previous enroll
                    // number, idTerminal a pending service code, and
                    // taskCurr/codigoCurr/dteAux/terminou a pending task. oIDMarcacao and
                    // oIDMarcacaoAcesso hold marking IDs returned through ref by the insert
                    // helpers.
                    int picked = 0;
                    int nc = 0;
                    bool? terminou = null;
                    int? taskCurr = null;
                    DateTime? dteAux = null;
                    string codigoCurr = "";
                    string idTerminal = "";
                    DateTime dtServPickTime = new DateTime(1900, 1, 1);
                    DateTime dtTermPickTime = new DateTime(1900, 1, 1);
                    DateTime dtTaskPickTime = new DateTime(1900, 1, 1);
                    object oIDMarcacao = null;
                    object oIDMarcacaoAcesso = null;
                    foreach (ACollectPick pick in g)
                    {
                        // The check runs before nc is incremented, so demo mode handles at most
                        // five picks per group, including code-card picks that end early.
                        if (bDemo && nc == 5)
                        {
                            break;
                        }
                        nc++;

                        bool bValida = pick.bMarcacaoValida;
                        int iTipoEvento = pick.nTipoEvento;
                        int idFuncionario = 0;
                        int auxTipoMarc = _TipoMarcacao;
                        // This range test relies on the numeric order of the Terminal enum.
                        if ((int)TipoModelo >= (int)ASmartTermModelObjects.Terminal.S_INII && (int)TipoModelo <= (int)ASmartTermModelObjects.Terminal.S_Finger)
                        {
                            DataRow[] drCods = dtCodigosServico.Select("Cartao='" + pick.nEnrollNumber.ToString("000000000000") + "'");
                            // On these models a service-code card read within 15 seconds of the
                            // last marking stamps its code onto that marking and clears the
                            // pending state. If the card is read later, it falls through and is
                            // treated like any other card.
                            if (drCods.Length > 0 && oIDMarcacao != null)
                            {
                                 if ((pick.dtDataHora - dtServPickTime).TotalSeconds <= 15)
                                 {
                                     new SqlCommand("UPDATE TerminaisMarcacoes SET Codigo=" + drCods[0]["IDNoTerminal"] + " WHERE IDMarcacao=" + oIDMarcacao, myConn).ExecuteNonQuery();
                                        oIDMarcacao = null;
                                        idTerminal = "";
                                        continue;
                                 }
                            }
                        }
                        else
                        {
                            // On other models a service-code card is only remembered, and the next
                            // employee pick uses it.
                            DataRow[] drCods = dtCodigosServico.Select("Cartao='" + pick.nEnrollNumber.ToString("000000000000") + "'");
                            if (drCods.Length > 0)
                            {
                                idTerminal = drCods[0]["IDNoTerminal"].ToString();
                                dtTermPickTime = pick.dtDataHora;
                                continue;
                            }
                            else
                            {
                                // A non-code pick more than 15 seconds after the service card
                                // drops it. With the card at 08:00:00, an employee pick at
                                // 08:00:10 keeps it, but one at 08:00:20 clears it.
                                if(idTerminal != "" && dtTermPickTime != new DateTime(1900, 1, 1))
                                {
                                    if ((pick.dtDataHora - dtTermPickTime).TotalSeconds > 15)
                                    {
                                        idTerminal = "";
                                    }
                                }
                            }
                            // A task-code card stores the task's ID, code and estimated time for
                            // the following employee pick.
                            DataRow[] drTask = dtCodigosTarefa.Select("Cartao='" + pick.nEnrollNumber.ToString("000000000000") + "'");
                            if (drTask.Length > 0)
                            {
                                codigoCurr = drTask[0]["Codigo"] == DBNull.Value ? "" : drTask[0]["Codigo"].ToString();
                                taskCurr = Convert.ToInt32(drTask[0]["IDCodigoTarefa"]);
                                dteAux = Convert.ToDateTime(drTask[0]["TempoEstimado"]);
                                dtTaskPickTime = pick.dtDataHora;
                                continue;
                            }
                            else
                            {
                                if (taskCurr != null && dtTaskPickTime != new DateTime(1900, 1, 1))
                                {
                                    // Enroll number 3 after a task card sets terminou, and the
                                    // task is kept however much time has passed.
                                    if (pick.nEnrollNumber == 3)
                                    {
                                        terminou = true;
                                    }
                                    // Any other pick more than 15 seconds after the task card
                                    // clears the whole pending task.
                                    if ((pick.dtDataHora - dtTaskPickTime).TotalSeconds > 15 && pick.nEnrollNumber != 3)
                                    {
                                        dteAux = null;
                                        taskCurr = null;
                                        codigoCurr = "";
                                        terminou = null;
                                    }
                                }
                            }
                        }
                        // On S_BioLite the Sequencial and ServicoTarefa types are moved to the
                        // next TipoMarcacao value, for this pick only.
                        if(TipoModelo == ASmartTermModelObjects.Terminal.S_BioLite)
                        {
                            if (_TipoMarcacao == (int)ASmartTermModelObjects.TipoMarcacao.Sequencial || _TipoMarcacao == (int)ASmartTermModelObjects.TipoMarcacao.ServicoTarefa)
                            {
                                auxTipoMarc = _TipoMarcacao + 1;
                            }
                        }
                        // In task mode these models record access markings. Enroll number 1 within
                        // 15 seconds of the last marking turns the pending access marking into a
                        // point marking.
                        if (_TipoMarcacao == (int)ASmartTermModelObjects.TipoMarcacao.ServicoTarefa)
                        {
                            if((int)TipoModelo >= (int)ASmartTermModelObjects.Terminal.S_INII && (int)TipoModelo <= (int)ASmartTermModelObjects.Terminal.S_Finger)
                            {
                                auxTipoMarc = (int)ASmartTermModelObjects.TipoMarcacao.Acesso;
                                if (pick.nEnrollNumber == 1)
                                {
                                    if (oIDMarcacaoAcesso != null)
                                    {
                                        if ((pick.dtDataHora - dtServPickTime).TotalSeconds <= 15)
                                        {
                                            DataTable dtAux = new DataTable();
                                            // The access row is read back so its card and employee
                                            // can be reused for the point marking, which is
                                            // inserted with type 0.
                                            new SqlDataAdapter("SELECT Cartao,IDFuncionario FROM TerminaisMarcacoesAcesso WHERE IDMarcacaoAcesso=" + oIDMarcacaoAcesso, myConn).Fill(dtAux);
                                            if (dtAux.Rows.Count > 0)
                                            {
                                                int iCartaoAux = Convert.ToInt32(dtAux.Rows[0]["Cartao"]);
                                                idFuncionario = Convert.ToInt32(dtAux.Rows[0]["IDFuncionario"]);
                                                bool bDebug = true;
                                                // The employee's own cost centre and location
                                                // replace the current values. Empty or null values
                                                // become database NULL.
                                                DataRow[] f = dtFunc.Select("IDFuncionario=" + idFuncionario);
                                                if (f.Length > 0)
                                                {
                                                    _CentroCusto = f[0] == null || f[0]["CentroCusto"] == DBNull.Value || f[0]["CentroCusto"].ToString() == "" ? DBNull.Value : f[0]["CentroCusto"];
                                                    _Local = f[0] == null || f[0]["Local"] == DBNull.Value || f[0]["Local"].ToString() == "" ? DBNull.Value : f[0]["Local"];
                                                }
                                                bool novo = true;
                                                if (lIDFuncsAux.Contains(idFuncionario))
                                                {
                                                    novo = false;
                                                }
                                                else
                                                {
                                                    lIDFuncsAux.Add(idFuncionario);
                                                }
                                                InserirMarcacaoPonto(myConn, 0, _Marcacoes, _IDTerminal, pick.dtDataHora, iCartaoAux, "", idFuncionario, ref idTerminal, _CentroCusto, _Local, ref oIDMarcacao, ref bDebug, ref dtServPickTime, ref dtTermPickTime, ref novo);
                                                if(novo && idFuncionario > 0)
                                                {
                                                    if (!lIDFuncionariosNovos.Contains(idFuncionario))
                                                    {
                                                        lIDFuncionariosNovos.Add(idFuncionario);
                                                    }
                                                }
                                                // The access row is deleted once it has been
                                                // converted, and the pending ID is cleared so it
                                                // cannot be converted twice.
                                                new SqlCommand("DELETE FROM TerminaisMarcacoesAcesso WHERE IDMarcacaoAcesso=" + oIDMarcacaoAcesso, myConn).ExecuteNonQuery();
                                                oIDMarcacaoAcesso = null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Portal markings on BioLiteNet and BioLiteN2 skip enroll number 1. They
                        // also skip the pick that comes within 30 seconds after a 1. Picks 1 and
                        // then 1234 within 30 seconds are both skipped, and the pick after that is
                        // processed because picked is now 1234.
                        if(bMarcacaoPortal && ((int)TipoModelo == (int)ASmartTermModelObjects.Terminal.S_BioLiteNet || (int)TipoModelo == (int)ASmartTermModelObjects.Terminal.S_BioLiteN2))
                        {
                            if(pick.nEnrollNumber == 1 || (picked == 1 && (pick.dtDataHora - dtServPickTime).TotalSeconds <= 30))
                            {
                                picked = pick.nEnrollNumber;
                                continue;
                            }
                        }
                        picked = pick.nEnrollNumber;

                        // A pick matches an employee through either the main or the alternative
                        // card. The cost centre and location found here persist for later picks in
                        // the group.
                        DataRow[] dr = dtFunc.Select("Cartao='" + pick.nEnrollNumber.ToString("000000000000") + "' OR CartaoAlternativo='" + pick.nEnrollNumber.ToString("000000000000") + "'");
                        if (dr.Length > 0)
                        {
                            idFuncionario = Convert.ToInt32(dr[0]["IDFuncionario"]);
                            _CentroCusto = dr[0] == null || dr[0]["CentroCusto"] == DBNull.Value || dr[0]["CentroCusto"].ToString() == "" ? DBNull.Value : dr[0]["CentroCusto"];
                            _Local = dr[0] == null || dr[0]["Local"] == DBNull.Value || dr[0]["Local"].ToString() == "" ? DBNull.Value : dr[0]["Local"];
                        }
                        else
                        {
                            // An unknown card is not inserted as a marking. It is recorded as an
                            // unknown-employee event further down.
                            bValida = false;
                            iTipoEvento = (int)ASmartTermModelObjects.TipoEvento.FuncionarioDesconhecido;
                        }
                        string strTipoMarc = "";
                        switch (TipoModelo)
                        {
                            case ASmartTermModelObjects.Terminal.S_IN:
                            case ASmartTermModelObjects.Terminal.S_INII:
                            case ASmartTermModelObjects.Terminal.S_Pro:
                            case ASmartTermModelObjects.Terminal.S_ProII:
                            case ASmartTermModelObjects.Terminal.S_BioII:
                            case ASmartTermModelObjects.Terminal.S_BioIII:
                            case ASmartTermModelObjects.Terminal.S_BioIV:
                            case ASmartTermModelObjects.Terminal.S_Finger:
                                // On these models any pending service code is discarded before the
                                // pick's own modes are read.
                                idTerminal = "";
                                // In/out mode 1 swaps Entrada and Acesso and tags the marking as
                                // "A".
                                if (pick.nInOutMode > 0)
                                {
                                    switch (auxTipoMarc)
                                    {
                                        case (int)ASmartTermModelObjects.TipoMarcacao.Entrada:
                                            if (pick.nInOutMode == 1)
                                            {
                                                auxTipoMarc = (int)ASmartTermModelObjects.TipoMarcacao.Acesso;
                                                strTipoMarc = "A";
                                            }
                                            break;
                                        case (int)ASmartTermModelObjects.TipoMarcacao.Acesso:
                                            if (pick.nInOutMode == 1)
                                            {
                                                auxTipoMarc = (int)ASmartTermModelObjects.TipoMarcacao.Entrada;
                                                strTipoMarc = "A";
                                            }
                                            break;
                                    }
                                }
                                // A positive verify mode tags the marking as "D". If it also
                                // matches a service-code card, that code becomes the pending one.
                                if (pick.nVerifyMode > 0)
                                {
                                    strTipoMarc = "D";
                                    DataRow[] d = dtCodigosServico.Select("Cartao='" + pick.nVerifyMode.ToString("000000000000") + "'");
                                    if (d.Length > 0)
                                    {
                                        idTerminal = d[0]["IDNoTerminal"].ToString();

                                        // Removes earlier markings that are not "D" for the same
                                        // employee, card, date and minute. Hora has its seconds
                                        // zeroed, so the match is to the minute.
                                        SqlCommand myCmdDel = new SqlCommand("DELETE FROM TerminaisMarcacoes WHERE Data=@Data AND Hora=@Hora AND Cartao=@Cartao AND IDFuncionario=@IDFuncionario AND Tecla<>'D'", myConn);
                                        myCmdDel.Parameters.AddWithValue("@Data", pick.dtDataHora.Date);
                                        myCmdDel.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, pick.dtDataHora.Hour, pick.dtDataHora.Minute, 0));
                                        myCmdDel.Parameters.AddWithValue("@Cartao", pick.nEnrollNumber.ToString("000000000000"));
                                        myCmdDel.Parameters.AddWithValue("@IDFuncionario", idFuncionario);
                                        myCmdDel.ExecuteNonQuery();
                                    }
                                }
                                break;
                            case ASmartTermModelObjects.Terminal.S_BioLiteNB:
                            case ASmartTermModelObjects.Terminal.S_BioLiteNW:
                            case ASmartTermModelObjects.Terminal.S_BioNextII:
                            case ASmartTermModelObjects.Terminal.S_BioNextIIN:
                                // For MultiD on these models, verify mode 0 records access only.
                                // Modes 1 and 2 set _Marcacoes, which stays changed for later
                                // picks in the group. Higher values are looked up as service-code
                                // cards.
                                switch (auxTipoMarc)
                                {
                                    case (int)ASmartTermModelObjects.TipoMarcacao.MultiD:
                                        switch (pick.nVerifyMode)
                                        {
                                            case 0:
                                                auxTipoMarc = (int)ASmartTermModelObjects.TipoMarcacao.Acesso;
                                                break;
                                            case 1:
                                                _Marcacoes = 1;
                                                break;
                                            case 2:
                                                _Marcacoes = 2;
                                                break;
                                            default:
                                                if (pick.nVerifyMode > 2)
                                                {
                                                    DataRow[] d = dtCodigosServico.Select("Cartao='" + pick.nVerifyMode.ToString("000000000000") + "'");
                                                    if (d.Length > 0)
                                                    {
                                                        idTerminal = d[0]["IDNoTerminal"].ToString();
                                                    }
                                                }
                                                break;
                                        }
                                        break;

                                }
                                break;
                            case ASmartTermModelObjects.Terminal.S_BioFace:
                            case ASmartTermModelObjects.Terminal.S_BioFaceN:
                            case ASmartTermModelObjects.Terminal.S_BioFaceNB:
                            case ASmartTermModelObjects.Terminal.S_BioFaceNW:
                            case ASmartTermModelObjects.Terminal.S_BioFacePro:
                                // In MV mode a fingerprint verification records access only, and
                                // any other method records a point marking.
                                if (auxTipoMarc == (int)ASmartTermModelObjects.TipoMarcacao.MV)
                                {
                                    if (ASmartTermModelObjects.IsFingerprint(pick.nVerifyMode, TipoModelo))
                                    {
                                        auxTipoMarc = (int)ASmartTermModelObjects.TipoMarcacao.Acesso; // Apenas Acesso
                                    }
                                    else
                                    {
                                        auxTipoMarc = (int)ASmartTermModelObjects.TipoMarcacao.Entrada;
                                    }
                                }
                                break;
                            case ASmartTermModelObjects.Terminal.S_InBio:
                                if (pick.nInOutMode > 0)
                                {
                                    // The in/out mode selects the terminal at the same Endereco
                                    // whose ReleAberturaPorta equals it. _IDTerminal is then
                                    // replaced for this pick and all later picks in the group.
                                    object oDev = new SqlCommand("SELECT TOP 1 IDTerminal FROM Terminais WHERE ReleAberturaPorta=" + pick.nInOutMode + " AND Endereco IN (SELECT Endereco FROM Terminais WHERE IDTerminal=" + _IDTerminal + " )", myConn).ExecuteScalar();
                                    if (oDev != null && oDev != DBNull.Value)
                                    {
                                        _IDTerminal = Convert.ToInt32(oDev);
                                    }
                                }
                                break;
                        }
                        // A pick is skipped entirely when an event already exists for the same
                        // date, exact time of day, employee and terminal. Hora carries the time on
                        // the same base date used for the sentinels.
                        object oCheckMarc = new SqlCommand("SELECT TOP 1 IDEvento FROM TerminaisEventos WHERE Data=@Data AND Hora=@Hora AND IDFuncionario=@IDFuncionario AND IDTerminal=@IDTerminal", myConn);
                        ((SqlCommand)oCheckMarc).Parameters.AddWithValue("@Data", pick.dtDataHora.Date);
                        ((SqlCommand)oCheckMarc).Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(pick.dtDataHora.TimeOfDay));
                        ((SqlCommand)oCheckMarc).Parameters.AddWithValue("@IDFuncionario", idFuncionario);
                        ((SqlCommand)oCheckMarc).Parameters.AddWithValue("@IDTerminal", _IDTerminal);
                        object oChk = ((SqlCommand)oCheckMarc).ExecuteScalar();

                        if (oChk == null || oChk == DBNull.Value)
                        {
                            // A positive temperature is recorded whether or not the pick is valid.
                            if(pick.dTemperatura > (decimal)0.0)
                            {
                                InserirEventoTemperatura(myConn, pick.dtDataHora, _IDTerminal, pick.dTemperatura);
                            }
                            if (bValida)
                            {
                                try
                                {
                                    bool bDebug = false;
                                    bool novo = true;
                                    if (lIDFuncsAux.Contains(idFuncionario))
                                    {
                                        novo = false;
                                    }
                                    else
                                    {
                                        lIDFuncsAux.Add(idFuncionario);
                                    }
                                    // A per-employee validation mode set for this terminal
                                    // overrides the marking type worked out above.
                                    object oTMV = new SqlCommand("SELECT TOP 1 TipoMarcacao FROM FuncionariosTerminaisModoValidacao WHERE IDFuncionario=" + idFuncionario + " AND IDTerminal=" + _IDTerminal, myConn).ExecuteScalar();
                                    if (oTMV != null && oTMV != DBNull.Value)
                                    {
                                        auxTipoMarc = Convert.ToInt32(oTMV);
                                    }

                                    // MultiD appears in both tests, so it writes a point marking
                                    // and an access marking.
                                    if (auxTipoMarc == (int)ASmartTermModelObjects.TipoMarcacao.Entrada || auxTipoMarc == (int)ASmartTermModelObjects.TipoMarcacao.MultiD || auxTipoMarc == (int)ASmartTermModelObjects.TipoMarcacao.Sequencial)
                                    {
                                        InserirMarcacaoPonto(myConn, auxTipoMarc, _Marcacoes, _IDTerminal, pick.dtDataHora, pick.nEnrollNumber, strTipoMarc, idFuncionario, ref idTerminal, _CentroCusto, _Local, ref oIDMarcacao, ref bDebug, ref dtServPickTime, ref dtTermPickTime, ref novo);
                                    }
                                    if (auxTipoMarc == (int)ASmartTermModelObjects.TipoMarcacao.Acesso || auxTipoMarc == (int)ASmartTermModelObjects.TipoMarcacao.MultiD)
                                    {
                                        InserirMarcacaoAcesso(myConn, _Marcacoes, _IDTerminal, pick.dtDataHora, pick.nEnrollNumber, strTipoMarc, idFuncionario, ref oIDMarcacaoAcesso, ref bDebug, ref dtServPickTime, ref novo);
                                    }
                                    switch (auxTipoMarc)
                                    {
                                        // In task mode a marking is written only when a task card
                                        // is pending.
                                        case (int)ASmartTermModelObjects.TipoMarcacao.ServicoTarefa:
                                            if (taskCurr != null)
                                            {
                                                InserirMarcacaoTarefa(myConn, _IDTerminal, pick.dtDataHora, idFuncionario, ref taskCurr, ref dteAux, ref codigoCurr, ref terminou, _CentroCusto, _Local, ref bDebug, ref dtServPickTime, ref dtTaskPickTime);
                                            }
                                            break;
                                        // In MV mode the marking is a task marking when a task is
                                        // pending, and a point marking otherwise.
                                        case (int)ASmartTermModelObjects.TipoMarcacao.MV:
                                            if (taskCurr == null)
                                            {
                                                InserirMarcacaoPonto(myConn, auxTipoMarc, _Marcacoes, _IDTerminal, pick.dtDataHora, pick.nEnrollNumber, strTipoMarc, idFuncionario, ref idTerminal, _CentroCusto, _Local, ref oIDMarcacao, ref bDebug, ref dtServPickTime, ref dtTermPickTime, ref novo);
                                            }
                                            else
                                            {
                                                InserirMarcacaoTarefa(myConn, _IDTerminal, pick.dtDataHora, idFuncionario, ref taskCurr, ref dteAux, ref codigoCurr, ref terminou, _CentroCusto, _Local, ref bDebug, ref dtServPickTime, ref dtTaskPickTime);
                                            }
                                            break;
                                    }
                                    // Only picks that a helper flagged through bDebug are counted
                                    // in the result.
                                    if(bDebug)
                                    {
                                        nMarcacoesTerminal++;
                                    }
                                    if (novo && idFuncionario > 0)
                                    {
                                        if (!lIDFuncionariosNovos.Contains(idFuncionario))
                                        {
                                            lIDFuncionariosNovos.Add(idFuncionario);
                                        }
                                    }
                                }
                                catch(Exception erd)
                                {
                                    strExtraResult = erd.Message;
                                }
                                // A valid pick never reaches the event insert below.
                                continue;
                            }
                            try
                            {
                                // An invalid pick becomes an event row unless one already exists
                                // with the same date, time, card, event type and employee.
                                SqlCommand myCmdSel = new SqlCommand("SELECT TOP 1 IDEvento FROM TerminaisEventos WHERE Data=@Data AND Hora=@Hora AND Cartao=@Cartao \r\n                                        AND IDTipoEvento=@IDTipoEvento AND IDFuncionario=@IDFuncionario", myConn);
                                myCmdSel.Parameters.AddWithValue("@IDTerminal", _IDTerminal);
                                myCmdSel.Parameters.AddWithValue("@Data", pick.dtDataHora.Date);
                                myCmdSel.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(pick.dtDataHora.TimeOfDay));
                                myCmdSel.Parameters.AddWithValue("@Cartao", pick.nEnrollNumber.ToString("000000000000"));
                                myCmdSel.Parameters.AddWithValue("@IDTipoEvento", iTipoEvento);
                                myCmdSel.Parameters.AddWithValue("@IDFuncionario", idFuncionario);
                                object oExists = myCmdSel.ExecuteScalar();
                                if (oExists == null || oExists==DBNull.Value)
                                {
                                    // The existence check's command and parameters are reused for
                                    // the insert by swapping only the command text.
                                    myCmdSel.CommandText = @"INSERT INTO TerminaisEventos(IDTerminal,Data,Hora,Cartao,IDTipoEvento,IDFuncionario,DataInsercao) 
                                                    VALUES(@IDTerminal,@Data,@Hora,@Cartao,@IDTipoEvento,@IDFuncionario,GETDATE())";
                                    myCmdSel.ExecuteNonQuery();
                                }
                            }
                            catch (Exception erd)
                            {
                                strExtraResult = erd.Message;
                            }
                        }
                    }
                }
                catch (Exception erd)
                {
                    // An error here ends the remaining picks of this group, but the later groups
                    // are still processed.
                    strExtraResult = erd.Message;
                }
            }
            // The count covers all groups.
            return nMarcacoesTerminal;
        }
        #endregion
    }
}
