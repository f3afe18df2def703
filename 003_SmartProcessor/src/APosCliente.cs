/*
 * Static data-access helpers behind a point-of-sale client screen, covering tariff plans,
 * scheduled plan payments, linked clients, documents, access marks, balance movements and class
 * enrolments. Most methods open their own SQL Server connection from the given connection string,
 * run parameterised queries, and map the rows into the nested holder classes or into a caller's
 * DataTable. The current client id is read from dicEstados under APos.EstadoPos.Clientes, and
 * login details such as Nome, IDPerfil and IDEntidade come from dicLogin. Most readers return null
 * when an exception is logged, while writers return an empty string on success or the exception
 * text on failure. Data changes are recorded through SetClienteLog on the same open connection,
 * and GetClienteLog reads those lines back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using SmartTermModel;

namespace SmartProcessor
{
    /// <summary>
    /// Stateless container: every method is static and shares no fields, so calls can come in any
    /// order as long as the caller supplies the connection string and the state dictionaries each
    /// method reads.
    /// </summary>
    public class APosCliente
    {
        #region Classes

        /// <summary>
        /// Holder for a document's total and paid amounts with its type, payment days and date kept
        /// as strings; no method below fills it.
        /// </summary>
        public class ADocumentoPendente
        {
            public string IDDocumento;
            public decimal ValorTotal;
            public decimal ValorPago;
            public string TipoDocumentoSaft;
            public string DiasPagamento;
            public string Data;
        }

        /// <summary>
        /// Pairs a school-period id with its display text; no method below fills it.
        /// </summary>
        public class APeriodo
        {
            public int IDAtividadeLetiva;
            public string Periodo;
        }

        /// <summary>
        /// Class enrolment row shared by GetAulasDisponiveis and GetAulasInscricoes, which fill
        /// different subsets of these fields, so unset ones keep their default values.
        /// </summary>
        public class AInscricao
        {
            public int IDAtividadeLetiva;
            public int IDAula;
            public int IDAulaInscricao;
            public string Atividade;
            public string Aula;
            public string PeriodoLetivo;
            /// <summary>
            /// Capacity of the class as stored in AtividadesAulas.Lotacao.
            /// </summary>
            public int Lotacao;
            /// <summary>
            /// Count of enrolments for the class and period whose Pendente flag is 0.
            /// </summary>
            public int Inscritos;
            /// <summary>
            /// Count of enrolments for the class and period whose Pendente flag is 1; these are not
            /// subtracted from Vagas.
            /// </summary>
            public int Pendentes;
            /// <summary>
            /// Lotacao minus Inscritos, computed by a DataColumn expression; it can go below zero
            /// when confirmed enrolments exceed capacity.
            /// </summary>
            public int Vagas;
            public DateTime DataInscricao;
            /// <summary>
            /// True when the enrolment was stored as pending; AdicionarInscricao sets this when no
            /// places were free.
            /// </summary>
            public bool Pendente;
        }

        /// <summary>
        /// One access event shown at the point of sale, built by GetUltimosAcessos, GetLotacaoAtual
        /// and GetPresencas from merged access and irregular-mark queries.
        /// </summary>
        public class Acesso
        {
            /// <summary>
            /// True for rows from the access-mark queries and false for rows from the
            /// irregular-mark queries, since those SQL statements select the constants 1 and 0.
            /// </summary>
            public bool Validado;
            /// <summary>
            /// Client id as text, or "-1" when the mark has no client; the presence methods then
            /// fall back to Codigo to tell people apart.
            /// </summary>
            public string IDCliente;
            public DateTime DataHora;
            public string Codigo;
            public string Cliente;
            public string Tarifa;
            public string Terminal;
            public string Evento;
        }

        /// <summary>
        /// Link between two clients; with bPagamentos set, GetAgregadosAssociados fills only
        /// IDClienteA and ClienteA, holding whichever side is not the current client.
        /// </summary>
        public class Agregado
        {
            /// <summary>
            /// Holds the other client's id rather than side A when the list was built for payments.
            /// </summary>
            public string IDClienteA;
            public string IDClienteB;
            public string ClienteA;
            public string ClienteB;
            public string Relacao;
            /// <summary>
            /// Whether the linked client may pay on behalf of the other; GetAgregadosAssociados
            /// filters on this when asked for payment links.
            /// </summary>
            public bool PermitirPagamento;
            public bool PermitirDesconto;
        }

        /// <summary>
        /// Document attached to a client, with the expiry date already formatted for display.
        /// </summary>
        public class ADocumento
        {
            public int IDClienteDocumento;
            public string Descricao;
            /// <summary>
            /// Formatted as dd/MM/yyyy, or an empty string when the stored value is null or equals
            /// the fixed 1900 placeholder the reader checks for.
            /// </summary>
            public string DataValidade;
            public string Documento;
        }

        /// <summary>
        /// One access mark for the current client, with the terminal name from a left join.
        /// </summary>
        public class AMarcacaoAcesso
        {
            public DateTime DataHora;
            public string Cartao;
            public string Terminal;
            public string Tipo;
        }

        /// <summary>
        /// Balance movement for display; all amounts are preformatted strings with two decimals and
        /// a euro sign.
        /// </summary>
        public class AMovimentoSaldo
        {
            public DateTime DataHora;
            /// <summary>
            /// Balance before the movement, formatted like "12.50€".
            /// </summary>
            public string SaldoAnterior;
            public string Valor;
            /// <summary>
            /// Localised Debit text when the stored sign is "-", otherwise the Credit text.
            /// </summary>
            public string Sinal;
            public string SaldoFinal;
            public string Plano;
        }

        /// <summary>
        /// Recent paid ticket line for the client, as read by GetUltimosPagamentos.
        /// </summary>
        public class APagamento
        {
            public string Descricao;
            public DateTime Data;
            /// <summary>
            /// Kept separately from Data because the table stores date and time in two columns;
            /// only the time part of this value is meaningful.
            /// </summary>
            public DateTime Hora;
            public string Valor;
            /// <summary>
            /// Document id of the ticket, or an empty string when the ticket has none.
            /// </summary>
            public string Fatura;
        }

        /// <summary>
        /// Tariff plan option: the tariff line id plus "Tarifa | TipoTitulo" text.
        /// </summary>
        public class APlano
        {
            public int IDTarifaLinha;
            public string Plano;
            /// <summary>
            /// Only GetPlanosDisponiveis sets this, as the raw value followed by a euro sign;
            /// GetPlanosInscritos leaves it null.
            /// </summary>
            public string Valor;
        }

        /// <summary>
        /// One scheduled payment period of a plan for a client, keyed by IDClienteTarifaLinha, the
        /// ClientesTarifasPagamentos row id.
        /// </summary>
        public class APlanoPagamento
        {
            public int IDClienteTarifaLinha;
            public int IDTarifaLinha;
            public string Plano;
            public DateTime DataInicio;
            public DateTime DataFim;
            /// <summary>
            /// In GetEfetuarPagamentos this is the price after discount; in GetRemoverPagamentos it
            /// is the undiscounted line price.
            /// </summary>
            public string Valor;
            /// <summary>
            /// Discount percentage with two decimals and a percent sign; set only by
            /// GetEfetuarPagamentos.
            /// </summary>
            public string Desconto;
        }

        /// <summary>
        /// One calendar year of payment status for a single plan, one pair of fields per month for
        /// a grid display.
        /// </summary>
        public class APlanoGrafico
        {
            public int Ano;
            /// <summary>
            /// Each MesN holds -1 when no period starts in that month, 0 when the period is pending
            /// or its flag is null, and 1 when it is no longer pending.
            /// </summary>
            public int Mes1;
            public int Mes2;
            public int Mes3;
            public int Mes4;
            public int Mes5;
            public int Mes6;
            public int Mes7;
            public int Mes8;
            public int Mes9;
            public int Mes10;
            public int Mes11;
            public int Mes12;
            /// <summary>
            /// Each PeriodoN holds the start and end of that month's period as dd-MM-yy joined by
            /// an HTML line break, or an empty string.
            /// </summary>
            public string Periodo1;
            public string Periodo2;
            public string Periodo3;
            public string Periodo4;
            public string Periodo5;
            public string Periodo6;
            public string Periodo7;
            public string Periodo8;
            public string Periodo9;
            public string Periodo10;
            public string Periodo11;
            public string Periodo12;
        }
        #endregion

        /// <summary>
        /// Lists the tariff lines of tariffs of type 'Q' that the current client does not already
        /// hold, shaped as APlano with price and label; returns null after logging if the query
        /// fails.
        /// </summary>
        public static List<APlano> GetPlanosDisponiveis(string strConnectionString, Dictionary<string, object> dicLogin, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<APlano> newObjeto = new List<APlano>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // Default query used for the user named Administrador: every 'Q' tariff line
                // except those already in ClientesTarifas for this client.
                string cmdText = @"SELECT dbo.TarifasLinhas.IDTarifaLinha, dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor
FROM            dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo
WHERE        (dbo.Tarifas.Tipo = 'Q') AND (dbo.TarifasLinhas.IDTarifaLinha NOT IN
                             (SELECT IDTarifaLinha FROM dbo.ClientesTarifas WHERE (IDCliente = @IDCliente)))
ORDER BY dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao";

                // Any other user sees only title types linked to their profile through
                // PerfisTiposPlano, so the query gains that join and the @IDPerfil filter.
                if (dicLogin["Nome"].ToString() != "Administrador")
                {
                    cmdText = @"SELECT        dbo.TarifasLinhas.IDTarifaLinha, dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor
FROM            dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.PerfisTiposPlano ON dbo.TiposTitulo.IDTipoTitulo = dbo.PerfisTiposPlano.IDTipoTitulo
WHERE        (dbo.Tarifas.Tipo = 'Q') AND dbo.PerfisTiposPlano.IDPerfil=@IDPerfil AND (dbo.TarifasLinhas.IDTarifaLinha NOT IN
                             (SELECT IDTarifaLinha FROM dbo.ClientesTarifas WHERE (IDCliente = @IDCliente)))
ORDER BY dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao";
                }

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmdText, myConn);
                // The current client id comes from the shared POS state; the NOT IN subquery uses
                // it to hide plans already assigned.
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                // Added in both branches; the administrator query simply does not reference it.
                da.SelectCommand.Parameters.AddWithValue("@IDPerfil", dicLogin["IDPerfil"]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    APlano newObjetoLinha = new APlano();
                    newObjetoLinha.IDTarifaLinha = Convert.ToInt32(row["IDTarifaLinha"]);
                    // Value is appended as text with a euro sign, so its decimal formatting
                    // follows the default ToString of the database value.
                    newObjetoLinha.Valor = row["Valor"].ToString() + "€";
                    // Display label is tariff description and title type joined by " | ", the same
                    // label used in the log lines written elsewhere in this class.
                    newObjetoLinha.Plano = row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString();

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                // Null rather than an empty list signals failure to the caller.
                return null;
            }
            finally
            {
                // Runs on success and on failure, so the connection is closed even after the early
                // return in the catch block.
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Assigns each given tariff line to the current client, one delete-and-insert per id,
        /// logging each assignment; returns "" on success or the exception text.
        /// </summary>
        public static string AdicionarPlanos(string strConnectionString, string strUtilizador, Dictionary<APos.EstadoPos, object> dicEstados, List<object> lIDSPlanos)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // Each id is handled separately without a transaction, so if a later id fails, the
                // lines already added stay in ClientesTarifas.
                foreach (object ob in lIDSPlanos)
                {
                    // Deleting first keeps at most one ClientesTarifas row per client and tariff
                    // line, so adding an existing plan again only resets its creation date.
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"DELETE ClientesTarifas WHERE IDCliente=@IDCliente AND IDTarifaLinha=@IDTarifaLinha; 
                        INSERT INTO ClientesTarifas(IDCliente,IDTarifaLinha,DataCriacao) VALUES(@IDCliente,@IDTarifaLinha,@DataCriacao)", myConn);

                    cmd.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                    // Stores today's date with no time part as the creation date.
                    cmd.Parameters.AddWithValue("@DataCriacao", DateTime.Today);
                    cmd.Parameters.AddWithValue("@IDTarifaLinha", ob);

                    cmd.ExecuteNonQuery();

                    DataTable dt = new DataTable();
                    System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor
FROM            dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo
WHERE   dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha", myConn);
                    da.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", ob);
                    da.Fill(dt);

                    // The log line is written only when the tariff line still resolves to a
                    // description; an unknown id is inserted but not logged.
                    if (dt.Rows.Count > 0)
                    {
                        // Log text is the localised template filled with "Tarifa | TipoTitulo
                        // Valor€".
                        SetClienteLog(myConn, dicEstados[APos.EstadoPos.Clientes].ToString(), strUtilizador, string.Format(ASmartProcessorObjects.GetString("Adicionado_o_plano_0"), dt.Rows[0]["Tarifa"].ToString() + " | " + dt.Rows[0]["TipoTitulo"].ToString() + " " + dt.Rows[0]["Valor"].ToString() + "€"));
                    }
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                // The caller receives the full exception text in place of the empty success
                // string.
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            // Empty string is the success value that callers test for.
            return "";
        }

        /// <summary>
        /// Lists the tariff lines assigned to the given client, ordered by tariff and title type,
        /// without prices; returns null after logging on failure.
        /// </summary>
        public static List<APlano> GetPlanosInscritos(string strConnectionString, string strIDCliente)
        {
            List<APlano> newObjeto = new List<APlano>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Joins ClientesTarifas to get only this client's plans; DataCriacao is selected
                // but not copied into the result.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.TarifasLinhas.IDTarifaLinha, dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.ClientesTarifas.DataCriacao
FROM            dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.ClientesTarifas ON dbo.TarifasLinhas.IDTarifaLinha = dbo.ClientesTarifas.IDTarifaLinha
WHERE  IDCliente=@IDCliente ORDER BY dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    APlano newObjetoLinha = new APlano();
                    newObjetoLinha.IDTarifaLinha = Convert.ToInt32(row["IDTarifaLinha"]);
                    // Valor is left unset here, unlike GetPlanosDisponiveis.
                    newObjetoLinha.Plano = row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString();

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Removes one tariff line from the current client unless a non-pending payment already
        /// exists for it, then logs the removal; returns "", a localised refusal message, or
        /// exception text.
        /// </summary>
        public static string RemoverPlano(string strConnectionString, string strUtilizador, Dictionary<APos.EstadoPos, object> dicEstados, object obIDTarifaLinha)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // Looks for any payment period of this plan and client with Pendente=0;
                // ExecuteScalar returns the first IDTitulo found, or null when none.
                System.Data.SqlClient.SqlCommand cmdTitulo = new System.Data.SqlClient.SqlCommand("SELECT IDTitulo FROM dbo.ClientesTarifasPagamentos WHERE Pendente=0 AND IDTarifaLinha=@IDTarifaLinha AND IDCliente=@IDCliente", myConn);
                cmdTitulo.Parameters.AddWithValue("@IDTarifaLinha", obIDTarifaLinha);
                cmdTitulo.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                object obIDTitulo = cmdTitulo.ExecuteScalar();

                // Both null (no row) and DBNull (a row whose IDTitulo is null) count as nothing
                // found, so only a real title id blocks the removal.
                if (obIDTitulo != null && obIDTitulo != DBNull.Value)
                {
                    return ASmartProcessorObjects.GetString("Não_é_possivel_eliminar_o_plano");
                }

                // Deletes only the plan assignment; pending payment periods in
                // ClientesTarifasPagamentos are not touched here.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("DELETE ClientesTarifas WHERE IDCliente=@IDCliente AND IDTarifaLinha=@IDTarifaLinha", myConn);
                cmd.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                cmd.Parameters.AddWithValue("@IDTarifaLinha", obIDTarifaLinha);

                cmd.ExecuteNonQuery();

                // Reads the description after the delete, which still works because it comes from
                // the tariff tables, not from ClientesTarifas.
                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor
FROM            dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo
WHERE   dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", obIDTarifaLinha);
                da.Fill(dt);

                if (dt.Rows.Count > 0)
                {
                    // Here the client id is cast straight to string, so this line expects the POS
                    // state to hold the id as a string.
                    SetClienteLog(myConn, (string)dicEstados[APos.EstadoPos.Clientes], strUtilizador, string.Format(ASmartProcessorObjects.GetString("Eliminado_o_plano_0"), dt.Rows[0]["Tarifa"].ToString() + " | " + dt.Rows[0]["TipoTitulo"].ToString() + " " + dt.Rows[0]["Valor"].ToString() + "€"));
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                // Refusal message and exception text both travel as the return string, so callers
                // treat any non-empty result as failure.
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Creates pending payment periods in ClientesTarifasPagamentos for each plan line across
        /// the range dtDesde to dtAte, either monthly by periodicity or in day cycles, skipping
        /// periods that already exist and logging each insert.
        /// </summary>
        public static string LancarPagamentos(string strConnectionString, string strUtilizador, string strIDCliente, List<object> lIDSPlanosLinhas, DateTime dtDesde, DateTime dtAte, bool bDiaInicial, int nDiaInicial, int nCiclo)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Loads price, minimum age and periodicity for all requested plan lines in one
                // query using the generated parameter list.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.TarifasLinhas.IDTarifaLinha, dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor, dbo.TiposTitulo.Idademinima,  dbo.TiposTitulo.Periodicidade
FROM            dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo
WHERE   dbo.TarifasLinhas.IDTarifaLinha IN (" + GetParametrosLista("@IDTarifaLinha", lIDSPlanosLinhas) + ")", myConn);
                // Must follow GetParametrosLista with the same prefix and list so names like
                // @IDTarifaLinha0 line up with their values.
                AddParametrosLista(da.SelectCommand.Parameters, "@IDTarifaLinha", lIDSPlanosLinhas);
                da.Fill(dt);

                DataTable dtPeriodos = new DataTable();
                // Loads this client's existing payment periods for the same plan lines, used below
                // to avoid inserting a period that is already covered.
                System.Data.SqlClient.SqlDataAdapter daPeriodos = new System.Data.SqlClient.SqlDataAdapter("SELECT * FROM dbo.ClientesTarifasPagamentos WHERE IDCliente=@IDCliente AND IDTarifaLinha IN (" + GetParametrosLista("@IDTarifaLinha", lIDSPlanosLinhas) + ")", myConn);
                daPeriodos.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                AddParametrosLista(daPeriodos.SelectCommand.Parameters, "@IDTarifaLinha", lIDSPlanosLinhas);
                daPeriodos.Fill(dtPeriodos);

                // Processes plans one at a time on the open connection without a transaction; an
                // early return for one plan leaves inserts done for earlier plans in place.
                foreach (object ob in lIDSPlanosLinhas)
                {
                    int nPeriodicidade = 0;
                    // Plan lines not found in the first query are skipped silently.
                    DataRow[] rowsTarifa = dt.Select("IDTarifaLinha=" + ob);
                    if (rowsTarifa.Length > 0)
                    {
                        // Periodicity is read as a month count in the monthly branch and as a
                        // multiplier of nCiclo in the day branch.
                        nPeriodicidade = rowsTarifa[0]["Periodicidade"] == DBNull.Value ? 0 : Convert.ToInt32(rowsTarifa[0]["Periodicidade"]);
                        if (nPeriodicidade == 0)
                        {
                            // A null or zero periodicity aborts the whole call, because a zero
                            // step would never advance the loops below.
                            return "Erro na Periodicidade!";
                        }

                        // A null minimum age is treated as 0, which disables the age check.
                        int IdadeMinima = rowsTarifa[0]["IdadeMinima"] == DBNull.Value ? 0 : Convert.ToInt32(rowsTarifa[0]["IdadeMinima"]);
                        if (IdadeMinima > 0)
                        {
                            // Counts the client as under age when the days from birth to the date
                            // parameter, divided by the constant shown and cast to int, fall below
                            // the minimum; TOP 1 1 returns a value only in that case.
                            System.Data.SqlClient.SqlCommand cmdIdade = new System.Data.SqlClient.SqlCommand(@"SELECT TOP 1 1 FROM Clientes WHERE IDCliente=@IDCliente AND CAST(DATEDIFF(DAY, DataNascimento, @DataInicio) / 365.23076923074 AS int) < " + IdadeMinima, myConn);
                            cmdIdade.Parameters.AddWithValue("@IDCliente", strIDCliente);
                            cmdIdade.Parameters.AddWithValue("@DataInicio", DateTime.Today.Date);
                            object obExisteidade = cmdIdade.ExecuteScalar();
                            if (obExisteidade != null && obExisteidade != DBNull.Value)
                            {
                                return ASmartProcessorObjects.GetString("Plano_inválido_pela_idade_minima");
                            }
                        }

                        // Without bDiaInicial, periods follow calendar months in steps of the
                        // plan's periodicity.
                        if (!bDiaInicial)
                        {
                            // Example: dtDesde on the 1st of March, periodicity 3 and dtAte in
                            // August give starts on 1 March and 1 June; a third step to 1
                            // September passes dtAte and stops.
                            for (DateTime dtCicloIni = dtDesde; dtCicloIni <= dtAte; dtCicloIni = dtCicloIni.AddMonths(nPeriodicidade))
                            {
                                // Inserts only when no existing period for this plan contains the
                                // first day of the cycle's month, so rerunning over the same range
                                // does not duplicate periods.
                                if (dtPeriodos.Select(@"IDTarifaLinha=" + ob + " AND DataInicio<='" + dtCicloIni.ToString("01-MM-yyyy") + "' AND DataFim>='" + dtCicloIni.ToString("01-MM-yyyy") + "'").Length == 0)
                                {
                                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"INSERT INTO ClientesTarifasPagamentos(IDCliente,IDTarifaLinha,DataInicio,DataFim,Pendente) VALUES(@IDCliente,@IDTarifaLinha,@DataInicio,@DataFim,1)", myConn);
                                    cmd.Parameters.AddWithValue("@IDCliente", strIDCliente);
                                    cmd.Parameters.AddWithValue("@IDTarifaLinha", ob);
                                    cmd.Parameters.AddWithValue("@DataInicio", dtCicloIni);
                                    // End is start plus periodicity months minus one day: a 1
                                    // March start with periodicity 3 ends on 31 May, so
                                    // consecutive periods touch without overlapping.
                                    cmd.Parameters.AddWithValue("@DataFim", dtCicloIni.AddMonths(nPeriodicidade).AddDays(-1));

                                    cmd.ExecuteNonQuery();

                                    // Log line appends the period as dd/MM/yyyy|dd/MM/yyyy after
                                    // the plan description, matching the form RemoverPagamentos
                                    // and AplicarDescontosPagamentos write.
                                    SetClienteLog(myConn, strIDCliente, strUtilizador, string.Format(ASmartProcessorObjects.GetString("Lançado_o_pagamento_ao_plano_0"), (rowsTarifa[0]["Tarifa"].ToString() + " | " + rowsTarifa[0]["TipoTitulo"].ToString() + " " + rowsTarifa[0]["Valor"].ToString() + "€")) + " " + dtCicloIni.ToString("dd/MM/yyyy") + "|" + dtCicloIni.AddMonths(nPeriodicidade).AddDays(-1).ToString("dd/MM/yyyy"));
                                }
                            }
                        }
                        else
                        {
                            // Cycle length in days is periodicity times nCiclo; periodicity 1 with
                            // nCiclo 7 gives weekly periods.
                            int nCicloDias = nPeriodicidade * nCiclo;
                            DateTime dtDiaInicial=dtDesde;
                            // A positive nDiaInicial moves the first period to that day of
                            // dtDesde's month, which can fall before dtDesde; zero or less keeps
                            // dtDesde itself.
                            if (nDiaInicial > 0)
                            {
                                // A day number beyond the month's length makes the DateTime
                                // constructor throw, which the catch turns into the returned
                                // exception text.
                                dtDiaInicial = new DateTime(dtDesde.Year, dtDesde.Month, nDiaInicial);
                            }

                            // Example: start on the 3rd with a 7-day cycle yields starts on the
                            // 3rd, 10th, 17th and so on while they do not pass dtAte.
                            for (DateTime dtCicloIni = dtDiaInicial; dtCicloIni <= dtAte; dtCicloIni = dtCicloIni.AddDays(nCicloDias))
                            {
                                if (dtPeriodos.Select(@"IDTarifaLinha=" + ob + " AND DataInicio<='" + dtCicloIni.ToString("01-MM-yyyy") + "' AND DataFim>='" + dtCicloIni.ToString("01-MM-yyyy") + "'").Length == 0)
                                {
                                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"INSERT INTO ClientesTarifasPagamentos(IDCliente,IDTarifaLinha,DataInicio,DataFim,Pendente) VALUES(@IDCliente,@IDTarifaLinha,@DataInicio,@DataFim,1)", myConn);
                                    cmd.Parameters.AddWithValue("@IDCliente", strIDCliente);
                                    cmd.Parameters.AddWithValue("@IDTarifaLinha", ob);
                                    cmd.Parameters.AddWithValue("@DataInicio", dtCicloIni);
                                    // End date here is start plus the full cycle length, with no
                                    // day subtracted, unlike the monthly branch.
                                    cmd.Parameters.AddWithValue("@DataFim", dtCicloIni.AddDays(nCicloDias));

                                    cmd.ExecuteNonQuery();

                                    SetClienteLog(myConn, strIDCliente, strUtilizador, string.Format(ASmartProcessorObjects.GetString("Lançado_o_pagamento_ao_plano_0"), (rowsTarifa[0]["Tarifa"].ToString() + " | " + rowsTarifa[0]["TipoTitulo"].ToString() + " " + rowsTarifa[0]["Valor"].ToString() + "€")) + " " + dtCicloIni.ToString("dd/MM/yyyy") + "|" + dtCicloIni.AddDays(nCicloDias).ToString("dd/MM/yyyy"));
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any database or date error ends the run; periods inserted before it remain
                // stored.
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Lists the current client's pending payment periods with plan label, dates and
        /// undiscounted price, for choosing which ones to delete; returns null after logging on
        /// failure.
        /// </summary>
        public static List<APlanoPagamento> GetRemoverPagamentos(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<APlanoPagamento> newObjeto = new List<APlanoPagamento>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Pendente = 1 limits the list to unpaid periods, ordered by tariff, title type
                // and start date.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.ClientesTarifasPagamentos.IDClienteTarifaLinha, dbo.ClientesTarifasPagamentos.DataInicio, dbo.ClientesTarifasPagamentos.DataFim, 
dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor
FROM            dbo.ClientesTarifasPagamentos INNER JOIN
                         dbo.TarifasLinhas ON dbo.ClientesTarifasPagamentos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo
WHERE        (dbo.ClientesTarifasPagamentos.Pendente = 1) AND (dbo.ClientesTarifasPagamentos.IDCliente = @IDCliente) 
ORDER BY dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao, DataInicio", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    APlanoPagamento newObjetoLinha = new APlanoPagamento();

                    newObjetoLinha.IDClienteTarifaLinha = Convert.ToInt32(row["IDClienteTarifaLinha"]);
                    newObjetoLinha.Plano = row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString();
                    newObjetoLinha.DataInicio = Convert.ToDateTime(row["DataInicio"]);
                    newObjetoLinha.DataFim = Convert.ToDateTime(row["DataFim"]);
                    // Price is the tariff line value formatted with two decimals, for example 30
                    // becomes "30.00€"; any stored discount is not applied here.
                    newObjetoLinha.Valor = Convert.ToDecimal(row["Valor"]).ToString("0.00") + "€";

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Deletes the given payment periods by IDClienteTarifaLinha, except those tied to a direct
        /// debit, logging each deletion against the period's own client; returns "" or the
        /// exception text.
        /// </summary>
        public static string RemoverPagamentos(string strConnectionString, string strUtilizador, List<object> lIDSPlanos)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // The correlated subquery resolves the period's direct-debit line to its
                // IDDebitoDireto, which is null when the period has no direct-debit line.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT  dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor,
dbo.ClientesTarifasPagamentos.DataInicio, dbo.ClientesTarifasPagamentos.DataFim, dbo.ClientesTarifasPagamentos.IDCliente, dbo.ClientesTarifasPagamentos.IDClienteTarifaLinha,
(select IDDebitoDireto from ClientesDebitosDiretosLinhas where IDDebitoDiretoLinha=dbo.ClientesTarifasPagamentos.IDDebitoDiretoLinha) AS IDDebitoDireto
FROM dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.ClientesTarifasPagamentos ON dbo.TarifasLinhas.IDTarifaLinha = dbo.ClientesTarifasPagamentos.IDTarifaLinha
WHERE   dbo.ClientesTarifasPagamentos.IDClienteTarifaLinha IN (" + GetParametrosLista("@IDClienteTarifaLinha", lIDSPlanos) + ")", myConn);
                AddParametrosLista(da.SelectCommand.Parameters, "@IDClienteTarifaLinha", lIDSPlanos);
                da.Fill(dt);

                foreach (DataRow row in dt.Rows)
                {
                    // Periods with a direct debit are left in place without any message, so the
                    // caller gets "" even if some ids were not deleted.
                    if (row["IDDebitoDireto"] == DBNull.Value)
                    {
                        System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"DELETE FROM ClientesTarifasPagamentos WHERE IDClienteTarifaLinha=@IDClienteTarifaLinha", myConn);
                        cmd.Parameters.AddWithValue("@IDClienteTarifaLinha", row["IDClienteTarifaLinha"]);
                        cmd.ExecuteNonQuery();

                        // Dates are read from the row loaded before the delete, since the record
                        // no longer exists afterwards.
                        DateTime dtInicio = Convert.ToDateTime(row["DataInicio"]);
                        DateTime dtFim = Convert.ToDateTime(row["DataFim"]);

                        SetClienteLog(myConn, row["IDCliente"].ToString(), strUtilizador, string.Format(ASmartProcessorObjects.GetString("Eliminado_o_pagamento_ao_plano_0"), (row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString() + " " + row["Valor"].ToString() + "€")) + " " + dtInicio.ToString("dd/MM/yyyy") + "|" + dtFim.ToString("dd/MM/yyyy"));
                    }
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Returns up to 12 most recent non-deleted tickets of the current client with plan label,
        /// optional period, time and formatted price; returns null after logging on failure.
        /// </summary>
        public static List<APagamento> GetUltimosPagamentos(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<APagamento> newObjeto = new List<APagamento>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // The left join to ClientesTarifasPagamentos keeps tickets that were not issued
                // for a payment period; their DataInicio and DataFim come back null.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT TOP 12 dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.Titulos.Valor, dbo.Titulos.Data, 
dbo.Titulos.Hora, dbo.ClientesTarifasPagamentos.DataInicio, dbo.ClientesTarifasPagamentos.DataFim, dbo.Titulos.IDDocumento
FROM dbo.TarifasLinhas INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.Titulos ON dbo.TarifasLinhas.IDTarifaLinha = dbo.Titulos.IDTarifaLinha LEFT OUTER JOIN
                         dbo.ClientesTarifasPagamentos ON dbo.Titulos.IDTitulo = dbo.ClientesTarifasPagamentos.IDTitulo
WHERE (dbo.Titulos.IDCliente = @IDCliente) AND (dbo.Titulos.Eliminado = 0)
ORDER BY dbo.Titulos.Data DESC, dbo.Titulos.Hora DESC, dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    APagamento newObjetoLinha = new APagamento();

                    // Appends " > start | end" only when the ticket is linked to a period; MMM
                    // uses the current culture's abbreviated month name.
                    newObjetoLinha.Descricao = row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString() + (row["DataInicio"] == DBNull.Value ? "" :  (" > " + Convert.ToDateTime(row["DataInicio"]).ToString("dd/MMM/yyyy") + " | " + Convert.ToDateTime(row["DataFim"]).ToString("dd/MMM/yyyy")));
                    newObjetoLinha.Data = Convert.ToDateTime(row["Data"]);
                    newObjetoLinha.Hora = Convert.ToDateTime(row["Hora"]);
                    newObjetoLinha.Valor = Convert.ToDecimal(row["Valor"]).ToString("0.00") + "€";
                    // A ticket with no document id shows an empty invoice field.
                    newObjetoLinha.Fatura = row["IDDocumento"] == DBNull.Value ? "" : row["IDDocumento"].ToString();

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Lists the given client's pending payment periods with the discount already applied to
        /// the price; also used to refresh the list after AplicarDescontosPagamentos; returns null
        /// after logging on failure.
        /// </summary>
        public static List<APlanoPagamento> GetEfetuarPagamentos(string strConnectionString, string strIDCliente)
        {
            List<APlanoPagamento> newObjeto = new List<APlanoPagamento>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Desconto comes from ClientesTarifasPagamentos, where AplicarDescontosPagamentos
                // stores it as a percentage.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.ClientesTarifasPagamentos.DataInicio, dbo.ClientesTarifasPagamentos.DataFim, 
                         dbo.ClientesTarifasPagamentos.IDClienteTarifaLinha, dbo.TarifasLinhas.Valor,  dbo.ClientesTarifasPagamentos.IDTarifaLinha,  dbo.ClientesTarifasPagamentos.Desconto
FROM            dbo.TarifasLinhas INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.ClientesTarifasPagamentos ON dbo.TarifasLinhas.IDTarifaLinha = dbo.ClientesTarifasPagamentos.IDTarifaLinha
WHERE (dbo.ClientesTarifasPagamentos.IDCliente = @IDCliente) AND Pendente=1
ORDER BY dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao, DataInicio", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    decimal newValor = Convert.ToDecimal(row["Valor"]);
                    // A missing discount counts as 0 percent, leaving the price unchanged.
                    decimal newdesconto = row["Desconto"] == DBNull.Value ? (decimal)0 : Convert.ToDecimal(row["Desconto"]);
                    APlanoPagamento newObjetoLinha = new APlanoPagamento();

                    newObjetoLinha.IDClienteTarifaLinha = Convert.ToInt32(row["IDClienteTarifaLinha"]);
                    newObjetoLinha.IDTarifaLinha = Convert.ToInt32(row["IDTarifaLinha"]);
                    newObjetoLinha.Plano = row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString();
                    newObjetoLinha.DataInicio = Convert.ToDateTime(row["DataInicio"]);
                    newObjetoLinha.DataFim = Convert.ToDateTime(row["DataFim"]);
                    // Net price is value minus value times discount over 100: 30 with a 10 percent
                    // discount gives 30 - 3 = "27.00€".
                    newObjetoLinha.Valor = (newValor - ((decimal)0.01 * newdesconto * newValor)).ToString("0.00") + "€";
                    // Shown as the percentage with two decimals, for example "10.00%".
                    newObjetoLinha.Desconto = newdesconto.ToString("0.00") + "%";

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Builds a three-year month grid (previous, current and next year) of payment status for
        /// one plan line of a client; returns null after logging on failure.
        /// </summary>
        public static List<APlanoGrafico> GetPagamentosGrafico(string strConnectionString, string strIDCliente, int nIDTarifaLinha)
        {
            List<APlanoGrafico> newObjeto = new List<APlanoGrafico>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.ClientesTarifasPagamentos.DataInicio, dbo.ClientesTarifasPagamentos.DataFim, dbo.ClientesTarifasPagamentos.Pendente,
YEAR(DataInicio) AS Ano, MONTH(DataInicio) AS Mes
FROM  dbo.TarifasLinhas INNER JOIN dbo.ClientesTarifasPagamentos ON dbo.TarifasLinhas.IDTarifaLinha = dbo.ClientesTarifasPagamentos.IDTarifaLinha
WHERE (dbo.ClientesTarifasPagamentos.IDCliente = @IDCliente) AND (dbo.ClientesTarifasPagamentos.IDTarifaLinha = @IDTarifaLinha)
ORDER BY DataInicio", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                da.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", nIDTarifaLinha);
                da.Fill(dt);

                // Always produces exactly three rows, even when the client has no periods for the
                // plan, in which case every month is -1.
                for (int nAno = DateTime.Today.Year - 1; nAno <= DateTime.Today.Year + 1; nAno++)
                {
                    APlanoGrafico newObjetoLinha = new APlanoGrafico();
                    newObjetoLinha.Ano = nAno;
                    for (int nMes = 1; nMes <= 12; nMes++)
                    {
                        // Matches periods by the year and month of their start date, computed in
                        // SQL as Ano and Mes; a period that spans several months only marks its
                        // starting month.
                        DataRow[] rows = dt.Select("Ano=" + nAno + " AND Mes=" + nMes);
                        int nPendente = -1;
                        string strPeriodo="";
                        if (rows.Length > 0)
                        {
                            // When several periods start in the same month only the first, by
                            // start date order, is used; a null or true Pendente flag gives 0,
                            // false gives 1.
                            nPendente = rows[0]["Pendente"] == DBNull.Value ? 0 : (Convert.ToBoolean(rows[0]["Pendente"])?0:1);
                            DateTime dtInicio = Convert.ToDateTime(rows[0]["DataInicio"]);
                            DateTime dtFim = Convert.ToDateTime(rows[0]["DataFim"]);
                            // The HTML line break puts start and end on two lines in the grid
                            // cell, for example "01-03-24<br>31-05-24".
                            strPeriodo = dtInicio.ToString("dd-MM-yy") + "<br>" + dtFim.ToString("dd-MM-yy");
                        }

                        // Copies the month's status and period text into the matching MesN and
                        // PeriodoN fields, since the holder uses one field per month instead of an
                        // array.
                        switch (nMes)
                        {
                            case 1:
                                newObjetoLinha.Mes1 = nPendente;
                                newObjetoLinha.Periodo1 = strPeriodo;
                                break;
                            case 2:
                                newObjetoLinha.Mes2 = nPendente;
                                newObjetoLinha.Periodo2 = strPeriodo;
                                break;
                            case 3:
                                newObjetoLinha.Mes3 = nPendente;
                                newObjetoLinha.Periodo3 = strPeriodo;
                                break;
                            case 4:
                                newObjetoLinha.Mes4 = nPendente;
                                newObjetoLinha.Periodo4 = strPeriodo;
                                break;
                            case 5:
                                newObjetoLinha.Mes5 = nPendente;
                                newObjetoLinha.Periodo5 = strPeriodo;
                                break;
                            case 6:
                                newObjetoLinha.Mes6 = nPendente;
                                newObjetoLinha.Periodo6 = strPeriodo;
                                break;
                            case 7:
                                newObjetoLinha.Mes7 = nPendente;
                                newObjetoLinha.Periodo7 = strPeriodo;
                                break;
                            case 8:
                                newObjetoLinha.Mes8 = nPendente;
                                newObjetoLinha.Periodo8 = strPeriodo;
                                break;
                            case 9:
                                newObjetoLinha.Mes9 = nPendente;
                                newObjetoLinha.Periodo9 = strPeriodo;
                                break;
                            case 10:
                                newObjetoLinha.Mes10 = nPendente;
                                newObjetoLinha.Periodo10 = strPeriodo;
                                break;
                            case 11:
                                newObjetoLinha.Mes11 = nPendente;
                                newObjetoLinha.Periodo11 = strPeriodo;
                                break;
                            case 12:
                                newObjetoLinha.Mes12 = nPendente;
                                newObjetoLinha.Periodo12 = strPeriodo;
                                break;
                        }
                    }

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Adds the given payment periods to the caller's basket DataTable as one-unit lines,
        /// skipping periods already present, and returns the same table instance.
        /// </summary>
        public static DataTable AddBasketPagamentos(string strConnectionString, List<object> lIDsClienteTarifaLinha, DataTable dtBasket)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Joins Clientes to get the client number shown in the basket description, and
                // reads the stored discount for each period.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT        dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.ClientesTarifasPagamentos.DataInicio, dbo.ClientesTarifasPagamentos.DataFim, dbo.ClientesTarifasPagamentos.IDClienteTarifaLinha, 
                         dbo.ClientesTarifasPagamentos.IDTarifaLinha, dbo.TarifasLinhas.Valor, dbo.ClientesTarifasPagamentos.IDCliente, dbo.Clientes.Numero, dbo.ClientesTarifasPagamentos.Desconto
FROM            dbo.TarifasLinhas INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.ClientesTarifasPagamentos ON dbo.TarifasLinhas.IDTarifaLinha = dbo.ClientesTarifasPagamentos.IDTarifaLinha INNER JOIN
                         dbo.Clientes ON dbo.ClientesTarifasPagamentos.IDCliente = dbo.Clientes.IDCliente WHERE IDClienteTarifaLinha IN (" + GetParametrosLista("@IDClienteTarifaLinha", lIDsClienteTarifaLinha) + ")", myConn);
                AddParametrosLista(da.SelectCommand.Parameters, "@IDClienteTarifaLinha", lIDsClienteTarifaLinha);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    // Deduplicates on IDClienteTarifaLinha, so adding the same period twice leaves
                    // a single basket line.
                    if (dtBasket.Select(@"IDClienteTarifaLinha=" + row["IDClienteTarifaLinha"]).Length == 0)
                    {
                        DataRow newRow = dtBasket.NewRow();
                        // The basket ID column receives the tariff line id, not the payment period
                        // id, which goes into IDClienteTarifaLinha below.
                        newRow["ID"] = row["IDTarifaLinha"];
                        newRow["Qtd"] = 1;
                        newRow["Descricao"] = row["TipoTitulo"] + " | " + Convert.ToDateTime(row["DataInicio"]).ToString("dd-MM-yyyy") + "/" + Convert.ToDateTime(row["DataFim"]).ToString("dd-MM-yyyy") + " nº" + row["Numero"];
                        newRow["Valor"] = row["Valor"];
                        // A null discount becomes 0 so the basket's Desconto column always holds a
                        // number.
                        newRow["Desconto"] = row["Desconto"] == DBNull.Value ? (decimal)0 : Convert.ToDecimal(row["Desconto"]);
                        newRow["IDCliente"] = row["IDCliente"];
                        newRow["IDClienteTarifaLinha"] = row["IDClienteTarifaLinha"];
                        dtBasket.Rows.Add(newRow);
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors are logged but not reported; the basket is returned with whatever rows
                // were added before the failure.
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
            }
            finally
            {
                myConn.Close();
            }

            // The basket passed in is modified in place and returned, so callers may use either
            // reference.
            return dtBasket;
        }

        /// <summary>
        /// Links the current client (side A) to another client (side B) with a relation name and
        /// payment and discount permissions, replacing any existing link in either direction, then
        /// logs it; returns "" or the exception text.
        /// </summary>
        public static string AdicionarAgregado(string strConnectionString, string strUtilizador, Dictionary<APos.EstadoPos, object> dicEstados, string strIDCliente, bool bPermitirPagamento, bool bPermitirDesconto, string strRelacao)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // The delete matches both A-B and B-A, so after the insert each pair has a single
                // row whose side A is the current client.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"DELETE ClientesAgregados WHERE (IDClienteA=@IDClienteA AND IDClienteB=@IDClienteB) OR (IDClienteA=@IDClienteB AND IDClienteB=@IDClienteA); 
                    INSERT INTO ClientesAgregados(IDClienteA,IDClienteB,Relacao,PermitirPagamento,PermitirDesconto) VALUES(@IDClienteA,@IDClienteB,@Relacao,@PermitirPagamento,@PermitirDesconto)", myConn);

                // Side A is always the client currently selected in the POS state.
                cmd.Parameters.AddWithValue("@IDClienteA", dicEstados[APos.EstadoPos.Clientes]);
                cmd.Parameters.AddWithValue("@IDClienteB", strIDCliente);
                cmd.Parameters.AddWithValue("@PermitirPagamento", bPermitirPagamento);
                cmd.Parameters.AddWithValue("@PermitirDesconto", bPermitirDesconto);
                cmd.Parameters.AddWithValue("@Relacao", strRelacao);

                cmd.ExecuteNonQuery();

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT Numero,Nome FROM Clientes WHERE IDCliente=@IDCliente", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", strIDCliente);
                da.Fill(dt);

                // The log line goes only to the current client's history, naming the added client
                // by number, name and relation.
                if (dt.Rows.Count > 0)
                {
                    SetClienteLog(myConn, (string)dicEstados[APos.EstadoPos.Clientes], strUtilizador, string.Format(ASmartProcessorObjects.GetString("Adicionado_o_agregado_0"), dt.Rows[0]["Numero"].ToString() + " | " + dt.Rows[0]["Nome"].ToString() + " " + strRelacao));
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Lists the links in which the current client is either side; with bPagamentos it returns
        /// only links allowing payment, shaped as the other client, otherwise the full link;
        /// returns null after logging on failure.
        /// </summary>
        public static List<Agregado> GetAgregadosAssociados(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados, bool bPagamentos)
        {
            List<Agregado> newObjeto = new List<Agregado>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT Clientes_1.Numero AS NumeroB, Clientes_1.Nome AS NomeB, dbo.Clientes.Numero AS NumeroA, dbo.Clientes.Nome AS NomeA, dbo.ClientesAgregados.*
FROM            dbo.ClientesAgregados INNER JOIN
                         dbo.Clientes ON dbo.ClientesAgregados.IDClienteA = dbo.Clientes.IDCliente INNER JOIN
                         dbo.Clientes AS Clientes_1 ON dbo.ClientesAgregados.IDClienteB = Clientes_1.IDCliente WHERE (IDClienteA=@IDCliente OR IDClienteB=@IDCliente) ORDER BY dbo.Clientes.Numero, dbo.Clientes.Nome", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    // Payment mode is used to offer other clients on whose behalf the current
                    // client may pay.
                    if (bPagamentos)
                    {
                        bool bOk = row["PermitirPagamento"] == DBNull.Value ? false : Convert.ToBoolean(row["PermitirPagamento"]);
                        if (bOk)
                        {
                            // Chooses the side that is not the current client: if the current
                            // client is A, the result describes B, and vice versa, always stored
                            // in the A fields.
                            if ((string)dicEstados[APos.EstadoPos.Clientes] == row["IDClienteA"].ToString())
                            {
                                Agregado newObjetoLinha = new Agregado();

                                // IDClienteA here holds B's id, so callers of payment mode must
                                // read the A fields as "the other client".
                                newObjetoLinha.IDClienteA = row["IDClienteB"].ToString();
                                newObjetoLinha.ClienteA = row["NumeroB"].ToString() + " | " + row["NomeB"].ToString();
                                newObjeto.Add(newObjetoLinha);
                            }
                            else
                            {
                                // Current client is B, so side A of the row is the other client.
                                Agregado newObjetoLinha = new Agregado();

                                newObjetoLinha.IDClienteA = row["IDClienteA"].ToString();
                                newObjetoLinha.ClienteA = row["NumeroA"].ToString() + " | " + row["NomeA"].ToString();
                                newObjeto.Add(newObjetoLinha);
                            }
                        }
                    }
                    else
                    {
                        // Full mode keeps the stored direction and both sides' labels as "Numero |
                        // Nome".
                        Agregado newObjetoLinha = new Agregado();

                        newObjetoLinha.IDClienteA = row["IDClienteA"].ToString();
                        newObjetoLinha.IDClienteB = row["IDClienteB"].ToString();
                        newObjetoLinha.Relacao = row["Relacao"].ToString();
                        // Unlike payment mode, this converts the flags without a DBNull check.
                        newObjetoLinha.PermitirDesconto = Convert.ToBoolean(row["PermitirDesconto"]);
                        newObjetoLinha.PermitirPagamento = Convert.ToBoolean(row["PermitirPagamento"]);
                        newObjetoLinha.ClienteA = row["NumeroA"].ToString() + " | " + row["NomeA"].ToString();
                        newObjetoLinha.ClienteB = row["NumeroB"].ToString() + " | " + row["NomeB"].ToString();

                        newObjeto.Add(newObjetoLinha);

                    }
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Deletes the link stored with exactly these A and B ids and logs the removal on both
        /// clients; returns "" or the exception text.
        /// </summary>
        public static string RemoverAgregado(string strConnectionString, string strUtilizador, object obIDClienteA, object obIDClienteB)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // Only the stored direction is matched, so the ids must be passed in the same
                // order as the row holds them.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"DELETE FROM ClientesAgregados WHERE IDClienteA=@IDClienteA AND IDClienteB=@IDClienteB", myConn);
                cmd.Parameters.AddWithValue("@IDClienteA", obIDClienteA);
                cmd.Parameters.AddWithValue("@IDClienteB", obIDClienteB);

                cmd.ExecuteNonQuery();

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter("SELECT IDCliente,Numero,Nome FROM Clientes WHERE IDCliente IN (@IDClienteA,@IDClienteB)", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDClienteA", obIDClienteA);
                da.SelectCommand.Parameters.AddWithValue("@IDClienteB", obIDClienteB);
                da.Fill(dt);

                // Loads both clients; each row produces one log line.
                foreach (DataRow row in dt.Rows)
                {
                    // Each client's log records the other: the row for A is written to B's history
                    // naming A, and the row for B is written to A's history naming B.
                    SetClienteLog(myConn, row["IDCliente"].ToString() == obIDClienteA.ToString() ? obIDClienteB.ToString() : obIDClienteA.ToString(), strUtilizador, string.Format(ASmartProcessorObjects.GetString("Eliminado_o_agregado_0"), row["Numero"].ToString() + " | " + row["Nome"].ToString()));
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Updates the payment and discount permissions of the link stored as A to B and logs the
        /// change on both clients; returns "" or the exception text.
        /// </summary>
        public static string AlterarAgregado(string strConnectionString, string strUtilizador, object obIDClienteA, object obIDClienteB, object obPermitirPagamento, object obPermitirDesconto)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // The relation name and the link direction stay unchanged; an id pair stored in
                // the opposite direction updates nothing.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"UPDATE ClientesAgregados SET PermitirPagamento=@PermitirPagamento,PermitirDesconto=@PermitirDesconto WHERE IDClienteA=@IDClienteA AND IDClienteB=@IDClienteB", myConn);
                cmd.Parameters.AddWithValue("@IDClienteA", obIDClienteA);
                cmd.Parameters.AddWithValue("@IDClienteB", obIDClienteB);
                cmd.Parameters.AddWithValue("@PermitirPagamento", obPermitirPagamento);
                cmd.Parameters.AddWithValue("@PermitirDesconto", obPermitirDesconto);

                cmd.ExecuteNonQuery();

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter("SELECT IDCliente,Numero,Nome FROM Clientes WHERE IDCliente IN (@IDClienteA,@IDClienteB)", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDClienteA", obIDClienteA);
                da.SelectCommand.Parameters.AddWithValue("@IDClienteB", obIDClienteB);
                da.Fill(dt);

                foreach (DataRow row in dt.Rows)
                {
                    // As in RemoverAgregado, each client's history names the other client,
                    // followed by the new permission values as passed in.
                    SetClienteLog(myConn, row["IDCliente"].ToString() == obIDClienteA.ToString() ? obIDClienteB.ToString() : obIDClienteA.ToString(), strUtilizador, string.Format(ASmartProcessorObjects.GetString("Alterado_o_agregado_0_Pagamento_1_Desconto_2"), row["Numero"].ToString() + " | " + row["Nome"].ToString(),obPermitirPagamento,obPermitirDesconto));
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Lists the documents attached to the current client with formatted expiry dates; returns
        /// null after logging on failure.
        /// </summary>
        public static List<ADocumento> GetDocumentosAssociados(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<ADocumento> newObjeto = new List<ADocumento>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // No ordering is requested, so documents come back in whatever order the server
                // returns.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT * FROM ClientesDocumentos WHERE IDCliente=@IDCliente", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    ADocumento newObjetoLinha = new ADocumento();

                    newObjetoLinha.IDClienteDocumento = Convert.ToInt32(row["IDClienteDocumento"]);
                    newObjetoLinha.Descricao = row["Descricao"].ToString();
                    // Null and the fixed 1900 value both display as an empty expiry, so either one
                    // means no expiry date.
                    newObjetoLinha.DataValidade = row["DataValidade"] == DBNull.Value || Convert.ToDateTime(row["DataValidade"]) == new DateTime(1900,1,1) ? "" : Convert.ToDateTime(row["DataValidade"]).ToString("dd/MM/yyyy");
                    newObjetoLinha.Documento = row["Documento"].ToString();

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Deletes one client document by id and logs the removal with its description; returns ""
        /// or the exception text.
        /// </summary>
        public static string RemoverDocumento(string strConnectionString, string strUtilizador, object obIDClienteDocumento)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // Owner and description are read before the delete because the log needs them
                // after the row is gone.
                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT IDCliente, Descricao FROM dbo.ClientesDocumentos WHERE IDClienteDocumento=@IDClienteDocumento", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDClienteDocumento", obIDClienteDocumento);
                da.Fill(dt);


                // Runs even when the read found nothing; in that case nothing is deleted and
                // nothing is logged.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"DELETE FROM ClientesDocumentos WHERE IDClienteDocumento=@IDClienteDocumento", myConn);
                cmd.Parameters.AddWithValue("@IDClienteDocumento", obIDClienteDocumento);

                cmd.ExecuteNonQuery();

                // An unknown id produces no log line and still returns "".
                if(dt.Rows.Count>0)
                {
                    SetClienteLog(myConn, dt.Rows[0]["IDCliente"].ToString(), strUtilizador, string.Format(ASmartProcessorObjects.GetString("Eliminado_o_documento_0"), dt.Rows[0]["Descricao"].ToString()));
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Lists every access mark of the current client, newest first, with card code, terminal
        /// name and mark type; returns null after logging on failure.
        /// </summary>
        public static List<AMarcacaoAcesso> GetUltimosAcessosCliente(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<AMarcacaoAcesso> newObjeto = new List<AMarcacaoAcesso>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Data + Hora adds the stored time to the stored date in SQL to form one
                // timestamp; the left join keeps marks whose terminal is missing.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.MarcacoesAcesso.Data + dbo.MarcacoesAcesso.Hora AS DataHora, dbo.MarcacoesAcesso.*, dbo.Terminais.Nome
FROM dbo.MarcacoesAcesso LEFT OUTER JOIN dbo.Terminais ON dbo.MarcacoesAcesso.IDTerminal = dbo.Terminais.IDTerminal WHERE IDCliente=@IDCliente ORDER BY Data DESC,Hora DESC", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    AMarcacaoAcesso newObjetoLinha = new AMarcacaoAcesso();

                    newObjetoLinha.DataHora = Convert.ToDateTime(row["DataHora"]);
                    newObjetoLinha.Cartao = row["Codigo"].ToString();
                    // A missing terminal comes back as DBNull, which ToString turns into an empty
                    // string.
                    newObjetoLinha.Terminal = row["Nome"].ToString();
                    newObjetoLinha.Tipo = row["Tipo"].ToString();

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Lists the current client's balance movements, newest first, with plan label, balances
        /// and a localised debit or credit label; returns null after logging on failure.
        /// </summary>
        public static List<AMovimentoSaldo> GetUltimosMovimentosSaldo(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<AMovimentoSaldo> newObjeto = new List<AMovimentoSaldo>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // The right outer join keeps movements with no tariff line, for which the tariff
                // and title columns are null.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT  dbo.ClientesMovimentosSaldo.Data + dbo.ClientesMovimentosSaldo.Hora AS DataHora, dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.ClientesMovimentosSaldo.*
FROM            dbo.TiposTitulo INNER JOIN
                         dbo.TarifasLinhas ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa RIGHT OUTER JOIN
                         dbo.ClientesMovimentosSaldo ON dbo.TarifasLinhas.IDTarifaLinha = dbo.ClientesMovimentosSaldo.IDTarifaLinha WHERE IDCliente=@IDCliente ORDER BY Data DESC,Hora DESC", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    AMovimentoSaldo newObjetoLinha = new AMovimentoSaldo();

                    newObjetoLinha.DataHora = Convert.ToDateTime(row["DataHora"]);
                    // For movements without a tariff line the label is just " | ", because both
                    // null parts become empty strings.
                    newObjetoLinha.Plano = row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString();
                    newObjetoLinha.SaldoAnterior = Convert.ToDecimal(row["SaldoAnterior"]).ToString("0.00") + "€";
                    newObjetoLinha.Valor = Convert.ToDecimal(row["Valor"]).ToString("0.00") + "€";
                    // Only a "-" sign means debit; any other stored sign is shown as credit.
                    newObjetoLinha.Sinal = row["Sinal"].ToString() == "-" ?ASmartProcessorObjects.GetString("Débito"):ASmartProcessorObjects.GetString("Crédito");
                    newObjetoLinha.SaldoFinal = Convert.ToDecimal(row["SaldoFinal"]).ToString("0.00") + "€";

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Combines recent valid and irregular access events for one point of sale from four
        /// queries, sorts them newest first and maps them to Acesso; returns null after logging on
        /// failure.
        /// </summary>
        public static List<Acesso> GetUltimosAcessos(string strConnectionString, int nIDPontoVenda)
        {
            List<Acesso> newObjeto = new List<Acesso>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Valid marks tied directly to a client and tariff line, limited to the 25 newest
                // at terminals whose access zone belongs to this point of sale.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT TOP 25 dbo.Clientes.IDCliente, dbo.MarcacoesAcesso.Data + dbo.MarcacoesAcesso.Hora AS DataHora, dbo.MarcacoesAcesso.IDCliente AS Expr1, dbo.MarcacoesAcesso.Codigo, dbo.Terminais.Nome AS Terminal, 
                         1 AS Validado, dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesAcesso.Tipo AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.MarcacoesAcesso INNER JOIN
                         dbo.Clientes ON dbo.MarcacoesAcesso.IDCliente = dbo.Clientes.IDCliente INNER JOIN
                         dbo.TarifasLinhas ON dbo.MarcacoesAcesso.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.Terminais.IDTerminal = dbo.MarcacoesAcesso.IDTerminal WHERE IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesAcesso.Data DESC, dbo.MarcacoesAcesso.Hora DESC", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                da.Fill(dt);

                DataTable dtT = new DataTable();
                // Valid marks resolved through their ticket, with the client from the ticket's
                // left join, so anonymous tickets still appear with a null client.
                System.Data.SqlClient.SqlDataAdapter daT = new System.Data.SqlClient.SqlDataAdapter(@"SELECT TOP 25 dbo.Clientes.IDCliente, dbo.MarcacoesAcesso.Data + dbo.MarcacoesAcesso.Hora AS DataHora, dbo.MarcacoesAcesso.IDCliente AS Expr1, dbo.MarcacoesAcesso.Codigo, dbo.Terminais.Nome AS Terminal, 
                         1 AS Validado, dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesAcesso.Tipo AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.Titulos INNER JOIN
                         dbo.MarcacoesAcesso ON dbo.Titulos.IDTitulo = dbo.MarcacoesAcesso.IDTitulo INNER JOIN
                         dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha LEFT OUTER JOIN
                         dbo.Clientes ON dbo.Titulos.IDCliente = dbo.Clientes.IDCliente ON dbo.Terminais.IDTerminal = dbo.MarcacoesAcesso.IDTerminal WHERE IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesAcesso.Data DESC, dbo.MarcacoesAcesso.Hora DESC", myConn);
                daT.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                daT.Fill(dtT);


                DataTable dtI = new DataTable();
                // Irregular marks resolved through their ticket, flagged with Validado 0 and using
                // the irregular mark's description as the event text.
                System.Data.SqlClient.SqlDataAdapter daI = new System.Data.SqlClient.SqlDataAdapter(@"SELECT TOP 25 dbo.Clientes.IDCliente, dbo.MarcacoesIrregulares.Data + dbo.MarcacoesIrregulares.Hora AS DataHora, dbo.MarcacoesIrregulares.IDCliente AS Expr1, dbo.MarcacoesIrregulares.Codigo, 
                         dbo.Terminais.Nome AS Terminal, 0 AS Validado, dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesIrregulares.Descricao AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.Titulos INNER JOIN
                         dbo.MarcacoesIrregulares ON dbo.Titulos.IDTitulo = dbo.MarcacoesIrregulares.IDTitulo INNER JOIN
                         dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha LEFT OUTER JOIN
                         dbo.Clientes ON dbo.MarcacoesIrregulares.IDCliente = dbo.Clientes.IDCliente ON dbo.Terminais.IDTerminal = dbo.MarcacoesIrregulares.IDTerminal WHERE IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesIrregulares.Data DESC, dbo.MarcacoesIrregulares.Hora DESC", myConn);
                daI.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                daI.Fill(dtI);

                DataTable dtS = new DataTable();
                // Irregular marks tied directly to a tariff line and client, again flagged as not
                // validated.
                System.Data.SqlClient.SqlDataAdapter daS = new System.Data.SqlClient.SqlDataAdapter(@"SELECT TOP 25 dbo.Clientes.IDCliente, dbo.MarcacoesIrregulares.Data + dbo.MarcacoesIrregulares.Hora AS DataHora, dbo.MarcacoesIrregulares.IDCliente AS Expr1, dbo.MarcacoesIrregulares.Codigo, 
                         dbo.Terminais.Nome AS Terminal, 0 AS Validado, dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesIrregulares.Descricao AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.MarcacoesIrregulares INNER JOIN
                         dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.MarcacoesIrregulares.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.Clientes ON dbo.MarcacoesIrregulares.IDCliente = dbo.Clientes.IDCliente ON dbo.Terminais.IDTerminal = dbo.MarcacoesIrregulares.IDTerminal WHERE IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesIrregulares.Data DESC, dbo.MarcacoesIrregulares.Hora DESC", myConn);
                daS.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                daS.Fill(dtS);

                // All four queries return the same column list, so merging stacks up to 100 rows
                // into dt before the combined sort.
                dt.Merge(dtT);
                dt.Merge(dtI);
                dt.Merge(dtS);

                // An empty filter selects every merged row; the sort argument orders them by the
                // combined timestamp, newest first.
                foreach (DataRow
                    row in dt.Select("", "DataHora DESC"))
                {
                    if (newObjeto.Count > 25)
                    {
                        break;
                    }

                    Acesso newObjetoLinha = new Acesso();

                    // Rows without a client get an empty client label and, below, the id "-1".
                    newObjetoLinha.Cliente = row["IDCliente"] == DBNull.Value ? "":row["Numero"].ToString() + " | " + row["Nome"].ToString();
                    newObjetoLinha.Codigo = row["Codigo"].ToString();
                    // "-1" stands for "no client" across the presence methods, which test for it
                    // explicitly.
                    newObjetoLinha.IDCliente = row["IDCliente"] == DBNull.Value ? "-1" : row["IDCliente"].ToString();
                    newObjetoLinha.Evento = row["Evento"] == DBNull.Value ? "" : row["Evento"].ToString();
                    newObjetoLinha.Tarifa = row["Tarifa"] == DBNull.Value ? "" : row["Tarifa"].ToString();
                    // A null Validado counts as false.
                    newObjetoLinha.Validado = row["Validado"] != DBNull.Value && Convert.ToBoolean(row["Validado"]);
                    newObjetoLinha.DataHora = Convert.ToDateTime(row["DataHora"]);
                    newObjetoLinha.Terminal = row["Terminal"] == DBNull.Value ? "" : row["Terminal"].ToString();

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }
        
        /// <summary>
        /// Lists the classes of one activity and the login's entity that the current client has not
        /// yet joined for the given period, with capacity, enrolled, pending and free places;
        /// returns null after logging on failure.
        /// </summary>
        public static List<AInscricao> GetAulasDisponiveis(string strConnectionString, Dictionary<string, object> dicLogin, object obIDAtividadeLetiva, object obIDAtividade, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<AInscricao> newObjeto = new List<AInscricao>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // The two correlated counts split the class's enrolments for the period into
                // confirmed (Pendente=0) and pending (Pendente=1); classes the client already
                // joined for the period are excluded.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.AtividadesAulas.*, (SELECT COUNT(*) FROM AtividadesAulasInscricoes WHERE IDAula = dbo.AtividadesAulas.IDAula AND IDAtividadeLetiva=@IDAtividadeLetiva AND Pendente=0) AS Inscritos
, (SELECT COUNT(*) FROM AtividadesAulasInscricoes WHERE IDAula = dbo.AtividadesAulas.IDAula AND IDAtividadeLetiva=@IDAtividadeLetiva AND Pendente=1) AS Pendentes
FROM   dbo.AtividadesAulas  WHERE dbo.AtividadesAulas.IDEntidade=@IDEntidade AND IDAtividade=@IDAtividade AND IDAula NOT IN (SELECT IDAula FROM AtividadesAulasInscricoes WHERE IDCliente=@IDCliente AND IDAtividadeLetiva=@IDAtividadeLetiva) ORDER BY dbo.AtividadesAulas.Codigo,dbo.AtividadesAulas.Descricao", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDAtividadeLetiva", obIDAtividadeLetiva);
                da.SelectCommand.Parameters.AddWithValue("@IDAtividade", obIDAtividade);
                da.SelectCommand.Parameters.AddWithValue("@IDEntidade", dicLogin["IDEntidade"]);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);
                // Computed column: capacity 20 with 18 confirmed gives 2 places regardless of
                // pending count, and over-capacity gives a negative number.
                dt.Columns.Add("Vagas", typeof(int)).Expression = "Lotacao-Inscritos";
                foreach (DataRow
                    row in dt.Rows)
                {
                    AInscricao newObjetoLinha = new AInscricao();
                    // The period id comes from the argument, not the row, because AtividadesAulas
                    // has no period column in the select.
                    newObjetoLinha.IDAtividadeLetiva = Convert.ToInt32(obIDAtividadeLetiva);
                    newObjetoLinha.IDAula = Convert.ToInt32(row["IDAula"]);
                    newObjetoLinha.Aula = row["Codigo"].ToString() + " | " + row["Descricao"].ToString();
                    newObjetoLinha.Inscritos = Convert.ToInt32(row["Inscritos"]);
                    newObjetoLinha.Lotacao = Convert.ToInt32(row["Lotacao"]);
                    newObjetoLinha.Vagas = Convert.ToInt32(row["Vagas"]);
                    newObjetoLinha.Pendentes = Convert.ToInt32(row["Pendentes"]);

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }
        
        /// <summary>
        /// Lists all class enrolments of the current client, across periods, ordered by enrolment
        /// date; returns null after logging on failure.
        /// </summary>
        public static List<AInscricao> GetAulasInscricoes(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            List<AInscricao> newObjeto = new List<AInscricao>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // The joins add activity and class codes and descriptions plus the school period's
                // dates for display.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.AtividadesAulasInscricoes.IDAulaInscricao, dbo.Atividades.Codigo, dbo.Atividades.Descricao, dbo.AtividadesAulas.Codigo AS CodigoAula, dbo.AtividadesAulas.Descricao AS DescricaoAula, 
                         dbo.AtividadesAulasInscricoes.DataInscricao, dbo.AtividadesAulasInscricoes.Pendente, dbo.AtividadesLetivas.DataInicio, dbo.AtividadesLetivas.DataFim
FROM            dbo.AtividadesAulasInscricoes INNER JOIN
                         dbo.AtividadesAulas ON dbo.AtividadesAulasInscricoes.IDAula = dbo.AtividadesAulas.IDAula INNER JOIN
                         dbo.Atividades ON dbo.AtividadesAulas.IDAtividade = dbo.Atividades.IDAtividade INNER JOIN
                         dbo.AtividadesLetivas ON dbo.AtividadesAulasInscricoes.IDAtividadeLetiva = dbo.AtividadesLetivas.IDAtividadeLetiva 
WHERE IDCliente=@IDCliente ORDER BY DataInscricao", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                da.Fill(dt);

                foreach (DataRow
                    row in dt.Rows)
                {
                    AInscricao newObjetoLinha = new AInscricao();
                    newObjetoLinha.IDAulaInscricao = Convert.ToInt32(row["IDAulaInscricao"]);
                    newObjetoLinha.Atividade = row["Codigo"].ToString() + " | " + row["Descricao"].ToString();
                    newObjetoLinha.Aula = row["CodigoAula"].ToString() + " | " + row["DescricaoAula"].ToString();
                    // Period text is start and end with abbreviated month names from the current
                    // culture, joined by " | ".
                    newObjetoLinha.PeriodoLetivo = Convert.ToDateTime(row["DataInicio"]).ToString("dd/MMM/yyyy") + " | " + Convert.ToDateTime(row["DataFim"]).ToString("dd/MMM/yyyy");
                    newObjetoLinha.DataInscricao=Convert.ToDateTime(row["DataInscricao"]);
                    newObjetoLinha.Pendente=Convert.ToBoolean(row["Pendente"]);

                    newObjeto.Add(newObjetoLinha);
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }
        
        /// <summary>
        /// Deletes one class enrolment by id and logs it against the enrolled client; returns "" or
        /// the exception text.
        /// </summary>
        public static string RemoverAulaInscricao(string strConnectionString, string strUtilizador, object obIDAulaInscricao)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Reads the enrolment's client, labels and period before the delete, since the log
                // needs them afterwards.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Atividades.Codigo, dbo.Atividades.Descricao, dbo.AtividadesAulas.Codigo AS CodigoAula, dbo.AtividadesAulas.Descricao AS DescricaoAula, dbo.AtividadesAulasInscricoes.DataInscricao, 
                         dbo.AtividadesAulasInscricoes.Pendente, dbo.AtividadesLetivas.DataInicio, dbo.AtividadesLetivas.DataFim, dbo.AtividadesAulasInscricoes.IDCliente
FROM            dbo.AtividadesAulasInscricoes INNER JOIN
                         dbo.AtividadesAulas ON dbo.AtividadesAulasInscricoes.IDAula = dbo.AtividadesAulas.IDAula INNER JOIN
                         dbo.Atividades ON dbo.AtividadesAulas.IDAtividade = dbo.Atividades.IDAtividade INNER JOIN
                         dbo.AtividadesLetivas ON dbo.AtividadesAulasInscricoes.IDAtividadeLetiva = dbo.AtividadesLetivas.IDAtividadeLetiva
WHERE dbo.AtividadesAulasInscricoes.IDAulaInscricao=@IDAulaInscricao", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDAulaInscricao", obIDAulaInscricao);
                da.Fill(dt);

                // Deleting a confirmed enrolment frees a place, but no pending enrolment is
                // promoted here.
                System.Data.SqlClient.SqlCommand cmdD = new System.Data.SqlClient.SqlCommand(@"DELETE FROM AtividadesAulasInscricoes WHERE IDAulaInscricao=@IDAulaInscricao", myConn);
                cmdD.Parameters.AddWithValue("@IDAulaInscricao", obIDAulaInscricao);

                cmdD.ExecuteNonQuery();

                if (dt.Rows.Count > 0)
                {
                    SetClienteLog(myConn, dt.Rows[0]["IDCliente"].ToString(), strUtilizador, string.Format(ASmartProcessorObjects.GetString("Eliminada_a_inscrição_0_1_2"), dt.Rows[0]["Codigo"].ToString() + " | " + dt.Rows[0]["Descricao"].ToString(), dt.Rows[0]["CodigoAula"].ToString() + " | " + dt.Rows[0]["DescricaoAula"].ToString(), Convert.ToDateTime(dt.Rows[0]["DataInicio"]).ToString("dd/MMM/yyyy") + " | " + Convert.ToDateTime(dt.Rows[0]["DataFim"]).ToString("dd/MMM/yyyy")));
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Enrols a client in a class for a period, marking the enrolment pending when no places
        /// are left, then logs it; returns "" or the exception text.
        /// </summary>
        public static string AdicionarInscricao(string strConnectionString, string strUtilizador, object obIDCliente, object obIDAula, object obVagas, object obIDAtividadeLetiva)
        {
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // No check for an existing enrolment is made here; GetAulasDisponiveis already
                // hides classes the client joined for the period.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"INSERT INTO AtividadesAulasInscricoes(IDAula,IDCliente,DataInscricao,Pendente,IDAtividadeLetiva) VALUES(@IDAula,@IDCliente,@DataInscricao,@Pendente,@IDAtividadeLetiva)", myConn);

                cmd.Parameters.AddWithValue("@IDAula", obIDAula);
                cmd.Parameters.AddWithValue("@IDCliente", obIDCliente);
                // Uses the local date and time of the machine running this code, not the database
                // server time.
                cmd.Parameters.AddWithValue("@DataInscricao", DateTime.Now);
                // Pending exactly when the caller reports zero free places: 0 gives a pending
                // enrolment, 3 gives a confirmed one.
                cmd.Parameters.AddWithValue("@Pendente", Convert.ToInt32(obVagas)==0);
                cmd.Parameters.AddWithValue("@IDAtividadeLetiva", obIDAtividadeLetiva);

                cmd.ExecuteNonQuery();

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Atividades.Codigo, dbo.Atividades.Descricao, dbo.AtividadesAulas.Codigo AS CodigoAula, dbo.AtividadesAulas.Descricao AS DescricaoAula
FROM            dbo.AtividadesAulas INNER JOIN
                         dbo.Atividades ON dbo.AtividadesAulas.IDAtividade = dbo.Atividades.IDAtividade WHERE IDAula=@IDAula", myConn);
                da.SelectCommand.Parameters.AddWithValue("@IDAula", obIDAula);
                da.Fill(dt);
                
                // The log needs both the class labels and the period dates; if either lookup finds
                // nothing, the enrolment is still stored but not logged.
                if (dt.Rows.Count > 0)
                {
                    DataTable dtL = new DataTable();
                    System.Data.SqlClient.SqlDataAdapter daL = new System.Data.SqlClient.SqlDataAdapter(@"SELECT DataInicio, DataFim FROM dbo.AtividadesLetivas WHERE IDAtividadeLetiva=@IDAtividadeLetiva", myConn);
                    daL.SelectCommand.Parameters.AddWithValue("@IDAtividadeLetiva", obIDAtividadeLetiva);
                    daL.Fill(dtL);
                    if (dtL.Rows.Count > 0)
                    {
                        SetClienteLog(myConn, obIDCliente.ToString(), strUtilizador, string.Format(ASmartProcessorObjects.GetString("Adicionado_a_inscrição_0_1_2"), dt.Rows[0]["Codigo"].ToString() + " | " + dt.Rows[0]["Descricao"].ToString(), dt.Rows[0]["CodigoAula"].ToString() + " | " + dt.Rows[0]["DescricaoAula"].ToString(), Convert.ToDateTime(dtL.Rows[0]["DataInicio"]).ToString("dd/MMM/yyyy") + " | " + Convert.ToDateTime(dtL.Rows[0]["DataFim"]).ToString("dd/MMM/yyyy")));
                    }
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return exc.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return "";
        }

        /// <summary>
        /// Sends a manual open command for a terminal through the printer-server web service as
        /// JSON; returns "OK" once sent or attempted, or "Sem GUID!" when the login has no GUID or
        /// no server URL.
        /// </summary>
        public static string SetAberturaManual(Dictionary<string, object> dicLogin, string strIDTerminal, string strCodigo, bool bAberturaForcada)
        {
            // Both the installation GUID and the printer-server URL must be non-empty; otherwise
            // nothing is sent.
            if (dicLogin["GUID"].ToString() != "" && dicLogin["URLPrinterServer"].ToString() != "")
            {
                // The terminal id text starts with a two-character prefix followed by the number,
                // so "EN12" gives terminal 12 and "SA7" gives terminal 7.
                int nIDTerminal = Convert.ToInt32(strIDTerminal.Substring(2));
                bool bEntradaForcada = false;
                bool bSaidaForcada = false;
                // With no card code, the prefix decides a forced opening: "EN" forces entry, "SA"
                // forces exit, and any other prefix forces neither.
                if (strCodigo == "")
                {
                    bEntradaForcada = strIDTerminal.StartsWith("EN");
                    bSaidaForcada = strIDTerminal.StartsWith("SA");
                }
                ACommandTerm newObjeto = new ACommandTerm();
                newObjeto.nIDTerminal = nIDTerminal;
                newObjeto.strCodigo = strCodigo;
                newObjeto.bEntradaForcada = bEntradaForcada;
                newObjeto.bSaidaForcada = bSaidaForcada;

                // The command object is serialised with Newtonsoft.Json, so its public member
                // names become the JSON keys the service receives.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(newObjeto);

                // A new service proxy is created per call, pointed at the URL stored in the login
                // data.
                SmartProcessor.WSPrinterServer.WSPrinterServer myService = new SmartProcessor.WSPrinterServer.WSPrinterServer(dicLogin["URLPrinterServer"].ToString());
                // A token is requested first; the command is only sent when a non-empty token
                // comes back.
                string strToken = myService.GetToken("SmartTicketWS", new string((("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse()).ToArray()));
                if (!string.IsNullOrEmpty(strToken))
                {
                    myService.SetCommandTerm(strToken, dicLogin["GUID"].ToString(), json);
                }
                // "OK" is returned even when no token was obtained and the command was therefore
                // not sent.
                return "OK";
            }
            return "Sem GUID!";
        }

        /// <summary>
        /// Returns the card code of the current client, "" when no client is selected or the client
        /// has no card, or the exception text on failure.
        /// </summary>
        public static string GetCartaoCliente(string strConnectionString, Dictionary<APos.EstadoPos, object> dicEstados)
        {
            // The cast requires the POS state to hold the client id as a string; an empty or null
            // id skips the query.
            if (!string.IsNullOrEmpty((string)dicEstados[APos.EstadoPos.Clientes]))
            {
                System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
                try
                {
                    myConn.Open();

                    System.Data.SqlClient.SqlCommand cmdCartao = new System.Data.SqlClient.SqlCommand("SELECT Cartao FROM Clientes WHERE IDCliente=@IDCliente", myConn);
                    cmdCartao.Parameters.AddWithValue("@IDCliente", dicEstados[APos.EstadoPos.Clientes]);
                    object obCartao = cmdCartao.ExecuteScalar();

                    // A missing client row (null) and a null card (DBNull) both fall through to
                    // the final empty string.
                    if (obCartao != null && obCartao != DBNull.Value)
                    {
                        return obCartao.ToString();
                    }
                }
                catch (Exception exc)
                {
                    ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                    // The exception text is returned through the same string as a card code, after
                    // being logged.
                    return exc.ToString();
                }
                finally
                {
                    myConn.Close();
                }
            }
            return "";
        }

        /// <summary>
        /// Works out who is still inside today at one point of sale: collects each person's latest
        /// exit, then keeps each person's latest entry only if no exit happened after it; returns
        /// null after logging on failure.
        /// </summary>
        public static List<Acesso> GetLotacaoAtual(string strConnectionString, int nIDPontoVenda)
        {
            List<Acesso> newObjeto = new List<Acesso>();
            List<Acesso> newObjetoSaida = new List<Acesso>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Today's valid marks tied directly to a client, at terminals of this point of
                // sale; the Data filter compares with today's date at midnight.
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Clientes.IDCliente, dbo.MarcacoesAcesso.Data + dbo.MarcacoesAcesso.Hora AS DataHora, dbo.MarcacoesAcesso.IDCliente, dbo.MarcacoesAcesso.Codigo, dbo.Terminais.Nome AS Terminal, 1 AS Validado, 
                         dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesAcesso.Tipo AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.MarcacoesAcesso INNER JOIN
                         dbo.Clientes ON dbo.MarcacoesAcesso.IDCliente = dbo.Clientes.IDCliente INNER JOIN
                         dbo.TarifasLinhas ON dbo.MarcacoesAcesso.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.Terminais.IDTerminal = dbo.MarcacoesAcesso.IDTerminal WHERE dbo.MarcacoesAcesso.Data=@Data AND dbo.ZonasAcessoPontosVenda.IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesAcesso.Hora DESC", myConn);
                da.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Today.Date);
                da.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                da.Fill(dt);

                DataTable dtT = new DataTable();
                System.Data.SqlClient.SqlDataAdapter daT = new System.Data.SqlClient.SqlDataAdapter(@"SELECT  dbo.Clientes.IDCliente, dbo.MarcacoesAcesso.Data + dbo.MarcacoesAcesso.Hora AS DataHora, dbo.MarcacoesAcesso.IDCliente AS Expr1, dbo.MarcacoesAcesso.Codigo, dbo.Terminais.Nome AS Terminal, 1 AS Validado, 
                         dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesAcesso.Tipo AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.Titulos INNER JOIN
                         dbo.MarcacoesAcesso ON dbo.Titulos.IDTitulo = dbo.MarcacoesAcesso.IDTitulo INNER JOIN
                         dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha LEFT OUTER JOIN
                         dbo.Clientes ON dbo.Titulos.IDCliente = dbo.Clientes.IDCliente ON dbo.Terminais.IDTerminal = dbo.MarcacoesAcesso.IDTerminal WHERE dbo.MarcacoesAcesso.Data=@Data AND dbo.ZonasAcessoPontosVenda.IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesAcesso.Hora DESC", myConn);
                daT.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Today.Date);
                daT.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                daT.Fill(dtT);

                // Adds today's marks resolved through tickets, so anonymous ticket holders are
                // counted too, identified only by their code.
                dt.Merge(dtT);
                // First pass over exits, newest first, so the first exit kept for a person is
                // their latest one.
                foreach (DataRow row in dt.Select("Evento='SA'","DataHora DESC"))
                {
                    Acesso newObjetoLinha = new Acesso();

                    newObjetoLinha.Cliente = row["IDCliente"] == DBNull.Value ? "" : row["Numero"].ToString() + " | " + row["Nome"].ToString();
                    newObjetoLinha.Codigo = row["Codigo"].ToString();
                    newObjetoLinha.IDCliente = row["IDCliente"] == DBNull.Value ? "-1" : row["IDCliente"].ToString();
                    newObjetoLinha.Evento = row["Evento"] == DBNull.Value ? "" : row["Evento"].ToString();
                    newObjetoLinha.Tarifa = row["Tarifa"] == DBNull.Value ? "" : row["Tarifa"].ToString();
                    newObjetoLinha.Validado = row["Validado"] != DBNull.Value && Convert.ToBoolean(row["Validado"]);
                    newObjetoLinha.DataHora = Convert.ToDateTime(row["DataHora"]);
                    newObjetoLinha.Terminal = row["Terminal"] == DBNull.Value ? "" : row["Terminal"].ToString();

                    // Known clients are deduplicated by id; newObjeto here collects latest exits,
                    // not the result.
                    if (newObjetoLinha.IDCliente != "-1" && newObjeto.Count(x => x.IDCliente.Equals(newObjetoLinha.IDCliente)) == 0)
                    {
                        newObjeto.Add(newObjetoLinha);
                    }
                    // Marks without a client but with a code are deduplicated by code instead;
                    // marks with neither are ignored.
                    if (newObjetoLinha.IDCliente == "-1" && newObjetoLinha.Codigo != "" && newObjeto.Count(x => x.Codigo.Equals(newObjetoLinha.Codigo)) == 0)
                    {
                        newObjeto.Add(newObjetoLinha);
                    }
                }
                // Second pass over entries, newest first, building the result list newObjetoSaida.
                foreach (DataRow row in dt.Select("Evento='EN'", "DataHora DESC"))
                {
                    Acesso newObjetoLinha = new Acesso();

                    newObjetoLinha.Cliente = row["IDCliente"] == DBNull.Value ? "" : row["Numero"].ToString() + " | " + row["Nome"].ToString();
                    newObjetoLinha.Codigo = row["Codigo"].ToString();
                    newObjetoLinha.IDCliente = row["IDCliente"] == DBNull.Value ? "-1" : row["IDCliente"].ToString();
                    newObjetoLinha.Evento = row["Evento"] == DBNull.Value ? "" : row["Evento"].ToString();
                    newObjetoLinha.Tarifa = row["Tarifa"] == DBNull.Value ? "" : row["Tarifa"].ToString();
                    newObjetoLinha.Validado = row["Validado"] != DBNull.Value && Convert.ToBoolean(row["Validado"]);
                    newObjetoLinha.DataHora = Convert.ToDateTime(row["DataHora"]);
                    newObjetoLinha.Terminal = row["Terminal"] == DBNull.Value ? "" : row["Terminal"].ToString();

                    // Keeps a client's newest entry only when no exit of theirs is later: in at
                    // 09:00, out at 11:00, in at 14:00 keeps the 14:00 entry; another exit at
                    // 15:00 would exclude them.
                    if (newObjetoLinha.IDCliente != "-1" && newObjetoSaida.Count(x => x.IDCliente.Equals(newObjetoLinha.IDCliente)) == 0 && 
                        newObjeto.Count(x => x.DataHora > newObjetoLinha.DataHora && x.IDCliente.Equals(newObjetoLinha.IDCliente)) == 0)
                    {
                        newObjetoSaida.Add(newObjetoLinha);
                    }
                    // Anonymous entries are deduplicated by code and checked against later exits
                    // that also have no client.
                    if (newObjetoLinha.IDCliente == "-1" && newObjetoLinha.Codigo != "" && newObjetoSaida.Count(x => x.Codigo.Equals(newObjetoLinha.Codigo)) == 0 
                        && newObjeto.Count(x => x.DataHora > newObjetoLinha.DataHora && x.IDCliente.Equals(newObjetoLinha.IDCliente)) == 0)
                    {
                        newObjetoSaida.Add(newObjetoLinha);
                    }
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            // The returned list holds today's entries not followed by an exit, which is the
            // current occupancy.
            return newObjetoSaida;
        }

        /// <summary>
        /// Returns each person's most recent valid mark today at one point of sale, entry or exit,
        /// newest first; returns null after logging on failure.
        /// </summary>
        public static List<Acesso> GetPresencas(string strConnectionString, int nIDPontoVenda)
        {
            List<Acesso> newObjeto = new List<Acesso>();
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Clientes.IDCliente, dbo.MarcacoesAcesso.Data + dbo.MarcacoesAcesso.Hora AS DataHora, dbo.MarcacoesAcesso.IDCliente AS Expr1, dbo.MarcacoesAcesso.Codigo, dbo.Terminais.Nome AS Terminal, 1 AS Validado, 
                         dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesAcesso.Tipo AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.MarcacoesAcesso INNER JOIN
                         dbo.Clientes ON dbo.MarcacoesAcesso.IDCliente = dbo.Clientes.IDCliente INNER JOIN
                         dbo.TarifasLinhas ON dbo.MarcacoesAcesso.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.Terminais.IDTerminal = dbo.MarcacoesAcesso.IDTerminal WHERE dbo.MarcacoesAcesso.Data=@Data AND dbo.ZonasAcessoPontosVenda.IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesAcesso.Hora DESC", myConn);
                da.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Today.Date);
                da.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                da.Fill(dt);

                DataTable dtT = new DataTable();
                System.Data.SqlClient.SqlDataAdapter daT = new System.Data.SqlClient.SqlDataAdapter(@"SELECT dbo.Clientes.IDCliente, dbo.MarcacoesAcesso.Data + dbo.MarcacoesAcesso.Hora AS DataHora, dbo.MarcacoesAcesso.IDCliente AS Expr1, dbo.MarcacoesAcesso.Codigo, dbo.Terminais.Nome AS Terminal, 1 AS Validado, 
                         dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.MarcacoesAcesso.Tipo AS Evento, dbo.Tarifas.Descricao + ' | ' + dbo.TiposTitulo.Descricao AS Tarifa
FROM            dbo.ZonasAcessoPontosVenda INNER JOIN
                         dbo.Terminais ON dbo.ZonasAcessoPontosVenda.IDZonaAcesso = dbo.Terminais.IDZonaAcesso RIGHT OUTER JOIN
                         dbo.Titulos INNER JOIN
                         dbo.MarcacoesAcesso ON dbo.Titulos.IDTitulo = dbo.MarcacoesAcesso.IDTitulo INNER JOIN
                         dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha LEFT OUTER JOIN
                         dbo.Clientes ON dbo.Titulos.IDCliente = dbo.Clientes.IDCliente ON dbo.Terminais.IDTerminal = dbo.MarcacoesAcesso.IDTerminal WHERE dbo.MarcacoesAcesso.Data=@Data AND dbo.ZonasAcessoPontosVenda.IDPontoVenda=@IDPontoVenda
ORDER BY dbo.MarcacoesAcesso.Hora DESC", myConn);
                daT.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Today.Date);
                daT.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", nIDPontoVenda);
                daT.Fill(dtT);

                // Merging adds ticket-based marks to the direct client marks, as in
                // GetLotacaoAtual.
                dt.Merge(dtT);

                // Newest first, so the first row seen for each person is their latest event of the
                // day.
                foreach (DataRow
                    row in dt.Select("","DataHora DESC"))
                {
                    Acesso newObjetoLinha = new Acesso();

                    newObjetoLinha.Cliente = row["IDCliente"] == DBNull.Value ? "" : row["Numero"].ToString() + " | " + row["Nome"].ToString();
                    newObjetoLinha.Codigo = row["Codigo"].ToString();
                    newObjetoLinha.IDCliente = row["IDCliente"] == DBNull.Value ? "-1" : row["IDCliente"].ToString();
                    newObjetoLinha.Evento = row["Evento"] == DBNull.Value ? "" : row["Evento"].ToString();
                    newObjetoLinha.Tarifa = row["Tarifa"] == DBNull.Value ? "" : row["Tarifa"].ToString();
                    newObjetoLinha.Validado = row["Validado"] != DBNull.Value && Convert.ToBoolean(row["Validado"]);
                    newObjetoLinha.DataHora = Convert.ToDateTime(row["DataHora"]);
                    newObjetoLinha.Terminal = row["Terminal"] == DBNull.Value ? "" : row["Terminal"].ToString();

                    // Known clients appear once, with their latest mark.
                    if (newObjetoLinha.IDCliente != "-1" && newObjeto.Count(x => x.IDCliente.Equals(newObjetoLinha.IDCliente)) == 0)
                    {
                        newObjeto.Add(newObjetoLinha);
                    }
                    // Anonymous marks appear once per card code; those without a code are skipped.
                    if (newObjetoLinha.IDCliente == "-1" && newObjetoLinha.Codigo != "" && newObjeto.Count(x => x.Codigo.Equals(newObjetoLinha.Codigo)) == 0)
                    {
                        newObjeto.Add(newObjetoLinha);
                    }
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            return newObjeto;
        }

        /// <summary>
        /// Writes one history line for a client on an already open connection; the timestamp comes
        /// from the database server's GETDATE().
        /// </summary>
        public static void SetClienteLog(System.Data.SqlClient.SqlConnection myConn, string strIDCliente, string strUtilizador, string strOperacao)
        {
            // Callers pass the connection they used for the change, so the log insert runs right
            // after it; an exception here reaches the caller's catch.
            System.Data.SqlClient.SqlCommand cmdCliLog = new System.Data.SqlClient.SqlCommand(@"INSERT ClientesLog(IDCliente,DataHora,Utilizador,Operacao) VALUES(@IDCliente,GETDATE(),@Utilizador,@Operacao)", myConn);
            cmdCliLog.Parameters.AddWithValue("@IDCliente", strIDCliente);
            cmdCliLog.Parameters.AddWithValue("@Utilizador", strUtilizador);
            cmdCliLog.Parameters.AddWithValue("@Operacao", strOperacao);

            cmdCliLog.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Variant that reuses an existing command, keeping whatever connection and transaction it
        /// already carries.
        /// </summary>
        public static void SetClienteLog(System.Data.SqlClient.SqlCommand cmd, string strIDCliente, string strUtilizador, string strOperacao)
        {
            // Clearing parameters and replacing the text means the caller's command no longer
            // holds its previous statement after this call.
            cmd.Parameters.Clear();
            cmd.CommandText = @"INSERT ClientesLog(IDCliente,DataHora,Utilizador,Operacao) VALUES(@IDCliente,GETDATE(),@Utilizador,@Operacao)";
            cmd.Parameters.AddWithValue("@IDCliente", strIDCliente);
            cmd.Parameters.AddWithValue("@Utilizador", strUtilizador);
            cmd.Parameters.AddWithValue("@Operacao", strOperacao);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns a client's history lines, newest first, each formatted as "yyyy-mm-dd hh:mi:ss
        /// user : operation".
        /// </summary>
        public static List<string> GetClienteLog(string strConnectionString, object obIDCliente)
        {
            List<string> newList = new List<string>();

            DataTable dt = new DataTable();

            // Style 120 with VARCHAR(19) gives the timestamp as "yyyy-mm-dd hh:mi:ss"; passing the
            // connection string lets the adapter open and close its own connection.
            System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter("SELECT IDClienteLog, CONVERT(VARCHAR(19), DataHora, 120) + ' ' + Utilizador + ' : ' + Operacao AS Descricao FROM dbo.ClientesLog WHERE IDCliente=@IDCliente ORDER BY DataHora DESC", strConnectionString);
            da.SelectCommand.Parameters.AddWithValue("@IDCliente", obIDCliente);
            // There is no try block here, so a database error propagates to the caller instead of
            // returning null.
            da.Fill(dt);

            foreach (DataRow row in dt.Rows)
            {
                newList.Add(row["Descricao"].ToString());
            }

            return newList;
        }

        /// <summary>
        /// Applies the percentage of one discount to the given payment periods, logs each change,
        /// and returns the client's refreshed pending payments through GetEfetuarPagamentos;
        /// returns null after logging on failure.
        /// </summary>
        public static List<APlanoPagamento> AplicarDescontosPagamentos(string strConnectionString, string strUtilizador, List<object> obIDS, object obIDDesconto)
        {
            // Stays "0" when the discount does not exist or no period rows are found, and the
            // final refresh then queries client "0".
            string strIDCliente = "0";
            System.Data.SqlClient.SqlConnection myConn = new System.Data.SqlClient.SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                System.Data.SqlClient.SqlCommand cmdDesconto = new System.Data.SqlClient.SqlCommand("SELECT Valor FROM Descontos WHERE IDDesconto=@IDDesconto", myConn);
                cmdDesconto.Parameters.AddWithValue("@IDDesconto", obIDDesconto);
                // The discount's Valor is the percentage later stored on each period and applied
                // by GetEfetuarPagamentos.
                object obDesconto = cmdDesconto.ExecuteScalar();
                // An unknown discount id skips both the update and the logging.
                if (obDesconto != null && obDesconto != DBNull.Value)
                {
                    // Stores both the percentage and the discount id on every selected period in
                    // one statement, replacing any earlier discount.
                    System.Data.SqlClient.SqlCommand cmdD = new System.Data.SqlClient.SqlCommand(@"UPDATE ClientesTarifasPagamentos SET Desconto=@Desconto,IDDesconto=@IDDesconto WHERE IDClienteTarifaLinha IN(" + GetParametrosLista("@IDClienteTarifaLinha", obIDS) + ")", myConn);
                    cmdD.Parameters.AddWithValue("@Desconto", obDesconto);
                    cmdD.Parameters.AddWithValue("@IDDesconto", obIDDesconto);
                    AddParametrosLista(cmdD.Parameters, "@IDClienteTarifaLinha", obIDS);
                    cmdD.ExecuteNonQuery();

                    DataTable dt = new DataTable();
                    System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(@"SELECT  dbo.Tarifas.Descricao AS Tarifa, dbo.TiposTitulo.Descricao AS TipoTitulo, dbo.TarifasLinhas.Valor, 
dbo.ClientesTarifasPagamentos.DataInicio, dbo.ClientesTarifasPagamentos.DataFim, dbo.ClientesTarifasPagamentos.IDCliente FROM dbo.Tarifas INNER JOIN
                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.ClientesTarifasPagamentos ON dbo.TarifasLinhas.IDTarifaLinha = dbo.ClientesTarifasPagamentos.IDTarifaLinha
WHERE   IDClienteTarifaLinha IN (" + GetParametrosLista("@IDClienteTarifaLinha", obIDS) + ")", myConn);
                    AddParametrosLista(da.SelectCommand.Parameters, "@IDClienteTarifaLinha", obIDS);
                    da.Fill(dt);
                    
                    foreach (DataRow
                        row in dt.Rows)
                    {
                        // Each row overwrites the client id, so when periods of several clients
                        // are passed the refresh uses the last row's client.
                        strIDCliente = row["IDCliente"].ToString();
                        DateTime dtInicio = Convert.ToDateTime(row["DataInicio"]);
                        DateTime dtFim = Convert.ToDateTime(row["DataFim"]);
                        SetClienteLog(myConn,  strIDCliente, strUtilizador, string.Format(ASmartProcessorObjects.GetString("Aplicado_0_desconto_ao_pagamento_do_plano_1"), Convert.ToDecimal(obDesconto).ToString("0.00"),row["Tarifa"].ToString() + " | " + row["TipoTitulo"].ToString() + " " + row["Valor"].ToString() + "€") + " " + dtInicio.ToString("dd/MM/yyyy") + "|" + dtFim.ToString("dd/MM/yyyy"));
                    }

                    
                }
            }
            catch (Exception exc)
            {
                ASmartProcessorObjects.WriteErrorInLog(exc.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }

            // Runs after the connection is closed and opens its own, so the returned list reflects
            // the committed update.
            return GetEfetuarPagamentos(strConnectionString, strIDCliente);
        }

        private static string GetParametrosLista(string strPrefixo, List<object> lValores)
        {
            List<string> lParametros = new List<string>();
            for (int n = 0; n < lValores.Count; n++)
            {
                lParametros.Add(strPrefixo + n);
            }
            // An empty list gives an empty string, leaving "IN ()", which SQL Server rejects, so
            // the calling method's catch reports it.
            return string.Join(",", lParametros);
        }

        /// <summary>
        /// Binds each value to the name GetParametrosLista produced at the same index; both must
        /// receive the same prefix and list.
        /// </summary>
        private static void AddParametrosLista(System.Data.SqlClient.SqlParameterCollection parametros, string strPrefixo, List<object> lValores)
        {
            for (int n = 0; n < lValores.Count; n++)
            {
                // AddWithValue infers each parameter's SQL type from the runtime type of the
                // value.
                parametros.AddWithValue(strPrefixo + n, lValores[n]);
            }
        }
    }
}
