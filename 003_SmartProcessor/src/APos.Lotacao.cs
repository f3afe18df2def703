/*
 * Static point-of-sale helpers built on ADO.NET: voucher checks against the current basket,
 * customer-display messages sent through a remote printer service, zone capacity reads and changes
 * that also broadcast the new figures by UDP, country lists with fallback images, edit rules for a
 * basket line, and a seat-map grid for one session. GetLotacao, AlterarLotacao, NovaLotacao and
 * GetEdicao open and close their own SqlConnection from a connection string. GetCodigoDesconto,
 * GetPaises and LoadMatriz use an open connection that the caller owns. The basket DataTable is
 * shared input: these methods read its Qtd, Valor, Desconto, ID, ComLotacao, IDTarifaSessao and
 * DataHoraSessao columns, and a Cadeiras column that holds List<Cadeira>.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SmartProcessor
{
    public partial class APos
    {
        public class ACliente
        {
            public string strIDCliente;
            public string strNumero;
            public string strNIF;
            public string strNome;
            public string strMorada;
            public string strMorada2;
            public string strLocalidade;
            public string strCodigoPostal;
            public string strPais;
            public string strEmail;
            public bool bFaturaEletronica;
        }

        /// <summary>
        /// Checks a voucher code against TaloesDesconto and the basket, in a fixed order: inactive,
        /// then expired, then fully used, otherwise valid. Desconto reports the whole remaining
        /// balance, while ValorUtilizado is that balance capped at the basket total and stays 0 in
        /// every invalid branch. Each branch returns an anonymous object with the same member
        /// names. Invalid branches build Desconto and ValorUtilizado from int literals and the
        /// others from decimals, so callers should read the members by name rather than rely on
        /// their type.
        /// </summary>
        public static System.Object GetCodigoDesconto(SqlConnection myConn, string strCodigoBarras, DataTable dtBasket)
        {
            DataTable dtVales = new DataTable();
            SqlDataAdapter myCommandVales = new SqlDataAdapter("SELECT TOP 1 * FROM TaloesDesconto WHERE Codigo=@CodigoBarras", myConn);

            myCommandVales.SelectCommand.Parameters.AddWithValue("@CodigoBarras", strCodigoBarras);
            myCommandVales.Fill(dtVales);

            if (dtVales.Rows.Count > 0)
            {
                // A null expiry becomes today, and because the later test is strictly Today >
                // expiry, such a voucher never expires.
                DateTime dtExpiracao = dtVales.Rows[0]["DataExpiracao"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(dtVales.Rows[0]["DataExpiracao"]);
                decimal dValor = dtVales.Rows[0]["Valor"] == DBNull.Value ? 0M : Convert.ToDecimal(dtVales.Rows[0]["Valor"]);
                decimal dValorUsado = dtVales.Rows[0]["ValorUtilizado"] == DBNull.Value ? 0M : Convert.ToDecimal(dtVales.Rows[0]["ValorUtilizado"]);
                // A null Ativo counts as inactive, so the voucher is rejected before the basket is
                // totalled.
                bool bAtivo = dtVales.Rows[0]["Ativo"] == DBNull.Value ? false : Convert.ToBoolean(dtVales.Rows[0]["Ativo"]);
                if (!bAtivo)
                {
                    return new { bValido = false, Codigo = strCodigoBarras, Desconto = 0, Mensagem = ASmartProcessorObjects.GetString("Cheque_prenda_inativo"), ValorUtilizado = 0 };
                }
                decimal dTotalVenda = 0M;
                foreach (DataRow dr in dtBasket.Rows)
                {
                    int nQtd = dr["Qtd"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Qtd"]);
                    decimal dValorIVA = dr["Valor"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Valor"]);
                    decimal dDescontoIVA = dr["Desconto"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Desconto"]);
                    // Line total after a percentage discount: Qtd 2, Valor 10 and Desconto 10 give
                    // 20 - 2 = 18. Qtd goes through Convert.ToInt32, so a fractional quantity is
                    // rounded first.
                    dTotalVenda += (nQtd * dValorIVA - nQtd * dValorIVA * dDescontoIVA / 100M);
                }
                // Example: Valor 50 and ValorUtilizado 20 leave a balance of 30. Against the 18
                // basket above, 18 is offered for use while Desconto still reports 30.
                decimal dSaldo = dValor - dValorUsado;
                decimal dSaldoUtilizado = dSaldo;
                if (dSaldoUtilizado > dTotalVenda)
                {
                    dSaldoUtilizado = dTotalVenda;
                }
                // Expiry is tested before the balance, so an expired voucher with money left still
                // reports that balance in Desconto.
                if (DateTime.Today > dtExpiracao)
                {
                    return new { bValido = false, Codigo = strCodigoBarras, Desconto = dSaldo, Mensagem = ASmartProcessorObjects.GetString("Cheque_prenda_fora_de_validade"), ValorUtilizado = 0 };
                }
                else if (dValorUsado == dValor)
                {
                    // Only exact equality of ValorUtilizado and Valor counts as exhausted here.
                    return new { bValido = false, Codigo = strCodigoBarras, Desconto = dSaldo, Mensagem = ASmartProcessorObjects.GetString("Cheque_prenda_sem_valor_disponivel"), ValorUtilizado = 0 };
                }
                else
                {
                    return new { bValido = true, Codigo = strCodigoBarras, Desconto = dSaldo, Mensagem = ASmartProcessorObjects.GetString("Desconto_válido"), ValorUtilizado = dSaldoUtilizado };
                }
            }
            else
            {
                // An unknown code returns the same shape with zero amounts.
                return new { bValido = false, Codigo = strCodigoBarras, Desconto = 0, Mensagem = ASmartProcessorObjects.GetString("Desconto_inválido"), ValorUtilizado = 0 };
            }
        }

        public enum EstadoPos
        {
            Eventos,
            Tarifas,
            Sessoes,
            Bilhetes,
            ProdutosTarifas,
            Produtos,
            Clientes
        }

        public class PontoVenda
        {
            public int nIDPontoVenda { get; set; }
            public string strSerie { get; set; }
            public string strPontoVenda { get; set; }
            public string strUtilizador { get; set; }
            public int nNumeroViasFT { get; set; }
            public int nNumeroViasGT { get; set; }
            public string strRemote_addr { get; set; }
            public int nIDEntidade { get; set; }
            public string strEntidade { get; set; }
            public string strEntidadeEmail { get; set; }
            public string strEntidadeWebsite { get; set; }
            public string strEntidadeContato { get; set; }
            public bool bCashDro { get; set; }
            public string strCashDroIP { get; set; }
            public string strCashDroUser { get; set; }
            public string strCashDroPassword { get; set; }
            public string strCashDroPosId { get; set; }
            public string strCashDroPosUser { get; set; }
            public string strGUID { get; set; }
            public string strURLPrinterServer { get; set; }
            public List<int> listZonasAcesso { get; set; }
            public string strATCUD { get; set; }
        }


        /// <summary>
        /// Sends two text lines to the customer display bound to the login's GUID, through the
        /// printer-server web service. It does nothing when the flag is off or when GUID or
        /// URLPrinterServer is empty. The key lookups run before the try block, so a login
        /// dictionary that lacks either key throws to the caller. Any failure inside the service
        /// calls is only logged.
        /// </summary>
        public static void SetMostradorCliente(Dictionary<string, object> dicLogin, string strLinha1, string strLinha2, bool bCustomerDisplay)
        {
            if (bCustomerDisplay && dicLogin["GUID"].ToString() != "" && dicLogin["URLPrinterServer"].ToString() != "")
            {
                try
                {
                    SmartProcessor.WSPrinterServer.WSPrinterServer ws = new SmartProcessor.WSPrinterServer.WSPrinterServer(dicLogin["URLPrinterServer"].ToString());
                    // The second argument depends on the current UTC date in yyyyMMdd form, so it
                    // changes at UTC midnight rather than local midnight.
                    string strToken = ws.GetToken("SmartTicketWS", new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray()));
                    // An empty token skips the display update silently, with nothing logged.
                    if (!string.IsNullOrEmpty(strToken))
                    {
                        ws.SetCustomerDisplay(strToken, dicLogin["GUID"].ToString(), strLinha1, strLinha2);
                    }
                }
                catch (Exception ex)
                {
                    ASmartProcessorObjects.WriteErrorInLog("SetMostradorCliente:" + ex.Message);
                }
            }
        }


        /// <summary>
        /// Reads a zone's configured capacity. It returns 0 when the zone is missing, its Lotacao
        /// is null, or any error occurs (errors are logged), so callers cannot tell those cases
        /// from a real capacity of zero.
        /// </summary>
        public static int GetLotacao(string strConnectionString, int nIDZonaAcesso)
        {
            SqlConnection myConn = new SqlConnection(strConnectionString);

            try
            {
                myConn.Open();

                object campo = new SqlCommand("SELECT Lotacao FROM ZonasAcesso WHERE IDZonaAcesso=" + nIDZonaAcesso, myConn).ExecuteScalar();

                // ExecuteScalar gives null when no row matches and DBNull when the column is null;
                // both fall through to 0.
                if (campo != null && campo != DBNull.Value)
                {
                    return Convert.ToInt32(campo);
                }
            }
            catch (Exception ex)
            {
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
            return 0;
        }


        /// <summary>
        /// Changes a zone's capacity in two places: the ZonasAcesso row, and the newest
        /// ZonasAcessoLotacao tracking row, whose Entradas is kept. It then pushes the new figures
        /// by UDP. Writes already made stay in place if a later step throws, and the method then
        /// returns the exception text instead of the localized success message.
        /// </summary>
        public static string AlterarLotacao(string strConnectionString, int nIDZonaAcesso, int nNovaLotacao)
        {
            SqlConnection myConn = new SqlConnection(strConnectionString);

            try
            {
                myConn.Open();

                SqlCommand myCommand = new SqlCommand("UPDATE ZonasAcesso SET Lotacao=@Lotacao WHERE IDZonaAcesso=@IDZonaAcesso", myConn);

                myCommand.Parameters.AddWithValue("@Lotacao", nNovaLotacao);
                myCommand.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                myCommand.ExecuteNonQuery();

                // The highest IDZonaAcessoLotacao for the zone is taken as its current tracking
                // row.
                object campo = new SqlCommand("SELECT TOP 1 IDZonaAcessoLotacao FROM ZonasAcessoLotacao WHERE IDZonaAcesso=" + nIDZonaAcesso + " ORDER BY IDZonaAcessoLotacao DESC", myConn).ExecuteScalar();

                if (campo != null && campo != DBNull.Value)
                {
                    myCommand.Parameters.Clear();
                    // Only Lotacao changes here; Entradas keeps the count already recorded, unlike
                    // in NovaLotacao, which resets it.
                    myCommand = new SqlCommand("UPDATE ZonasAcessoLotacao SET Lotacao=@Lotacao WHERE IDZonaAcessoLotacao=@IDZonaAcessoLotacao", myConn);
                    myCommand.Parameters.AddWithValue("@IDZonaAcessoLotacao", campo);
                    myCommand.Parameters.AddWithValue("@Lotacao", nNovaLotacao);
                    myCommand.ExecuteNonQuery();
                }
                else
                {
                    myCommand.Parameters.Clear();
                    // With no tracking row yet, one is created now with zero entries.
                    // SCOPE_IDENTITY returns its new key into campo so the re-read below finds it.
                    myCommand = new SqlCommand("INSERT INTO ZonasAcessoLotacao(IDZonaAcesso,Data,Hora,Lotacao,Entradas) " +
                        "VALUES(@IDZonaAcesso,@Data,@Hora,@Lotacao,@Entradas);SELECT SCOPE_IDENTITY()", myConn);

                    myCommand.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                    myCommand.Parameters.AddWithValue("@Data", DateTime.Now.Date);
                    // Hora stores the time of day on the fixed date 1900-01-01, so only its time
                    // part matters.
                    myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(DateTime.Now.TimeOfDay));
                    myCommand.Parameters.AddWithValue("@Lotacao", nNovaLotacao);
                    myCommand.Parameters.AddWithValue("@Entradas", 0);
                    campo = myCommand.ExecuteScalar();
                }

                // Re-reads the tracking row so the broadcast uses the stored Lotacao and the
                // current Entradas.
                DataTable dt = new DataTable();
                SqlDataAdapter myCommandLotacao = new SqlDataAdapter("SELECT * FROM ZonasAcessoLotacao WHERE IDZonaAcessoLotacao=@IDZonaAcessoLotacao", myConn);

                myCommandLotacao.SelectCommand.Parameters.AddWithValue("@IDZonaAcessoLotacao", campo);
                myCommandLotacao.Fill(dt);

                foreach (DataRow dr in dt.Rows)
                {
                    int nLotacao = dr["Lotacao"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Lotacao"]);
                    int nEntradas = dr["Entradas"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Entradas"]);

                    // Remaining places are capacity minus entries, floored at 0: Lotacao 100 with
                    // Entradas 30 gives 70, and with Entradas 120 gives 0.
                    int nEntradasActuais = nLotacao - nEntradas;

                    if (nEntradasActuais < 0)
                    {
                        nEntradasActuais = 0;
                    }

                    // A new UdpClient is created for each row and closed right after the send.
                    UdpClient udpClient = new UdpClient();

                    // The destination address comes from GetEnderecoLotacao; port 718 is fixed.
                    IPEndPoint RemoteIpEndPoint = new IPEndPoint(ASmartProcessorObjects.GetEnderecoLotacao(), 718);

                    // ASCII datagram in the form zone|capacity|remaining: zone 5, capacity 100 and
                    // remaining 70 send 5|100|70.
                    byte[] sendBytes = Encoding.ASCII.GetBytes(nIDZonaAcesso + "|" + nLotacao + "|" + nEntradasActuais);

                    udpClient.Send(sendBytes, sendBytes.Length, RemoteIpEndPoint);
                    udpClient.Close();
                }
            }
            catch (Exception ex)
            {
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                // After logging, the exception text goes back to the caller in place of the
                // success message.
                return ex.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return ASmartProcessorObjects.GetString("Lotação_alterada_com_sucesso");
        }

        /// <summary>
        /// Starts a fresh count for a zone. It follows the same flow as AlterarLotacao, but an
        /// existing tracking row also has Entradas reset to 0, and the broadcast reports the full
        /// capacity as remaining.
        /// </summary>
        public static string NovaLotacao(string strConnectionString, int nIDZonaAcesso, int nNovaLotacao)
        {
            SqlConnection myConn = new SqlConnection(strConnectionString);

            try
            {
                myConn.Open();

                SqlCommand myCommand = new SqlCommand("UPDATE ZonasAcesso SET Lotacao=@Lotacao WHERE IDZonaAcesso=@IDZonaAcesso", myConn);

                myCommand.Parameters.AddWithValue("@Lotacao", nNovaLotacao);
                myCommand.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                myCommand.ExecuteNonQuery();

                object campo = new SqlCommand("SELECT TOP 1 IDZonaAcessoLotacao FROM ZonasAcessoLotacao WHERE IDZonaAcesso=" + nIDZonaAcesso + " ORDER BY IDZonaAcessoLotacao DESC", myConn).ExecuteScalar();

                if (campo != null && campo != DBNull.Value)
                {
                    myCommand.Parameters.Clear();
                    // Setting Entradas=0 here is what separates this method from AlterarLotacao.
                    myCommand = new SqlCommand("UPDATE ZonasAcessoLotacao SET Entradas=0,Lotacao=@Lotacao WHERE IDZonaAcessoLotacao=@IDZonaAcessoLotacao", myConn);
                    myCommand.Parameters.AddWithValue("@IDZonaAcessoLotacao", campo);
                    myCommand.Parameters.AddWithValue("@Lotacao", nNovaLotacao);
                    myCommand.ExecuteNonQuery();
                }
                else
                {
                    myCommand.Parameters.Clear();
                    myCommand = new SqlCommand("INSERT INTO ZonasAcessoLotacao(IDZonaAcesso,Data,Hora,Lotacao,Entradas) " +
                        "VALUES(@IDZonaAcesso,@Data,@Hora,@Lotacao,@Entradas);SELECT SCOPE_IDENTITY()", myConn);

                    myCommand.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                    myCommand.Parameters.AddWithValue("@Data", DateTime.Now.Date);
                    myCommand.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(DateTime.Now.TimeOfDay));
                    myCommand.Parameters.AddWithValue("@Lotacao", nNovaLotacao);
                    myCommand.Parameters.AddWithValue("@Entradas", 0);
                    campo = myCommand.ExecuteScalar();
                }

                DataTable dt = new DataTable();
                SqlDataAdapter myCommandLotacao = new SqlDataAdapter("SELECT * FROM ZonasAcessoLotacao WHERE IDZonaAcessoLotacao=@IDZonaAcessoLotacao", myConn);

                myCommandLotacao.SelectCommand.Parameters.AddWithValue("@IDZonaAcessoLotacao", campo);
                myCommandLotacao.Fill(dt);

                foreach (DataRow dr in dt.Rows)
                {
                    int nLotacao = dr["Lotacao"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Lotacao"]);
                    int nEntradas = dr["Entradas"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Entradas"]);

                    UdpClient udpClient = new UdpClient();

                    IPEndPoint RemoteIpEndPoint = new IPEndPoint(ASmartProcessorObjects.GetEnderecoLotacao(), 718);

                    // Capacity is sent in both the second and third fields: for zone 5 with
                    // capacity 100 the datagram is 5|100|100.
                    byte[] sendBytes = Encoding.ASCII.GetBytes(nIDZonaAcesso + "|" + nLotacao + "|" + nLotacao);

                    udpClient.Send(sendBytes, sendBytes.Length, RemoteIpEndPoint);
                    udpClient.Close();
                }
            }
            catch (Exception ex)
            {
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                return ex.ToString();
            }
            finally
            {
                myConn.Close();
            }
            return ASmartProcessorObjects.GetString("Lotação_alterada_com_sucesso");
        }


        /// <summary>
        /// Lists countries with the most used first (a null Quantidade counts as 0), then by Codigo
        /// and Descricao. Each IDPais is prefixed with the cleaned caller ID and '#', so ID X and
        /// country 12 give X#12.
        /// </summary>
        public static DataTable GetPaises(SqlConnection myConn, string strID)
        {
            DataTable dtPaises = new DataTable();
            SqlDataAdapter myCommandPais = new SqlDataAdapter("SELECT @ID + '#' + Cast(IDPais as nvarchar) AS IDPais, Descricao, Fotografia AS Foto FROM Paises ORDER BY " + "ISNULL(Quantidade,0) DESC,Codigo,Descricao", myConn);

            // strID goes through StripHTML and loses newlines and tabs before use, so the prefix
            // can differ from the raw input.
            myCommandPais.SelectCommand.Parameters.AddWithValue("@ID", ASmartProcessorObjects.StripHTML(strID).Replace("\n", "").Replace("\t", ""));
            myCommandPais.Fill(dtPaises);

            // The blank image is encoded once in its own raw format, and those bytes are reused
            // for every country without a photo. The using blocks dispose the image and the
            // stream.
            byte[] imgWhiteArray = null;
            using (MemoryStream ms3 = new MemoryStream())
            {
                using (var imgW = (System.Drawing.Image)ASmartProcessorObjects.GetImage("blank"))
                {
                    imgW.Save(ms3, imgW.RawFormat);
                    imgWhiteArray = ms3.ToArray();
                }
            }
            foreach (DataRow dr in dtPaises.Rows)
            {
                if (dr["Foto"] == DBNull.Value) { dr["Foto"] = imgWhiteArray; }
            }
            return dtPaises;
        }


        public class AEdicao
        {
            public bool bAlterarValor;
            public bool bAlterarDescricao;
            public bool bSelecionarCadeiras;
        }

        /// <summary>
        /// Decides how a basket line may be edited. A basket line with ID strID marked ComLotacao=1
        /// allows seat selection only. Otherwise the flags come from the ticket type of tariff line
        /// strID. Returns an all-false AEdicao when no tariff line matches, and null after a logged
        /// error, such as the basket lacking the ID or ComLotacao column.
        /// </summary>
        public static AEdicao GetEdicao(string strConnectionString, string strID, DataTable dtBasKet)
        {
            SqlConnection myConn = new SqlConnection(strConnectionString);
            AEdicao obEdicao;

            try
            {
                myConn.Open();

                // Single quotes are doubled to fit DataTable.Select filter syntax, and a null
                // strID is compared as an empty ID.
                if (dtBasKet.Select("ID='" + (strID ?? "").Replace("'", "''") + "' AND ComLotacao=1").Length>0)
                {
                    obEdicao = new AEdicao();
                    obEdicao.bSelecionarCadeiras = true;
                    obEdicao.bAlterarValor = false;
                    obEdicao.bAlterarDescricao = false;

                    return obEdicao;
                }

                DataTable dtTarifa = new DataTable();
                SqlDataAdapter myCommand = new SqlDataAdapter("SELECT TOP 1 dbo.TiposTitulo.AlterarDescricao, dbo.TiposTitulo.AlterarValor FROM dbo.TiposTitulo INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE dbo.TarifasLinhas.IDTarifaLinha=@IDTarifaLinha", myConn);
                myCommand.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", strID);
                myCommand.Fill(dtTarifa);

                foreach (DataRow dr in dtTarifa.Rows)
                {
                    obEdicao = new AEdicao();
                    obEdicao.bSelecionarCadeiras = false;
                    // A null flag counts as false, as does a missing one.
                    obEdicao.bAlterarValor = dr["AlterarValor"] != DBNull.Value && Convert.ToBoolean(dr["AlterarValor"]) ? true : false;
                    obEdicao.bAlterarDescricao = dr["AlterarDescricao"] != DBNull.Value && Convert.ToBoolean(dr["AlterarDescricao"]) ? true : false;

                    return obEdicao;
                }
                return new AEdicao();
            }
            catch (Exception ex)
            {
                ASmartProcessorObjects.WriteErrorInLog(ex.ToString());
                return null;
            }
            finally
            {
                myConn.Close();
            }
        }

        public class AFechoCaixa
        {
            public List<string> listCaixaUtilizador;
            public List<string> listCaixaPontoVenda;
            public List<string> listTitulosEmitidos;
            public decimal dTotalCaixaUtilizador;
            public decimal dTotalCaixaPontoVenda;
            public int nTitulosEmitidos;
        }

        /// <summary>
        /// One seat as stored in a basket row's Cadeiras list; LoadMatriz matches seats on
        /// nIDEspacoSetor, strFila and nCadeira.
        /// </summary>
        public class Cadeira
        {
            public int nIDEspacoSetor { get; set; }
            public string strFila { get; set; }
            public int nCadeira { get; set; }
            public string strSetor { get; set; }
            public string strPorta { get; set; }
        }

        /// <summary>
        /// Builds a seat-map grid for one tariff line's sector and session date. Each grid row is
        /// one seat row, and each seat column has an S column with the seat number and a Css column
        /// with its style classes. Sold seats get _busy, and seats held by other basket lines for
        /// the same session and date get _basket. Returns null when the tariff line has no sector.
        /// nIndex is the basket row being edited, or negative for none, and that row's own seats
        /// are left unmarked.
        /// </summary>
        public static DataTable LoadMatriz(SqlConnection myConn, string strID, int nIDTarifaSessao, DateTime dtDataSessao, DataTable dtBasket, int nIndex, out int nMaxColunaComCadeira)
        {
            nMaxColunaComCadeira = 0;

            List<Cadeira> lst = new List<Cadeira>();
            if (nIndex >=0 &&  dtBasket.Rows[nIndex]["Cadeiras"] != DBNull.Value)
            {
                lst = (List<Cadeira>)dtBasket.Rows[nIndex]["Cadeiras"];
            }

            List<Cadeira> lstCartConReserva = new List<Cadeira>();

            for (int i = 0; i < dtBasket.Rows.Count; i++)
            {
                // Skips the edited row so its own seats are not shown as held by the basket.
                if (i != nIndex && dtBasket.Rows[i]["Cadeiras"] != DBNull.Value)
                {
                    if (dtBasket.Rows[i]["IDTarifaSessao"] != DBNull.Value && dtBasket.Rows[i]["DataHoraSessao"] != DBNull.Value && nIDTarifaSessao == Convert.ToInt32(dtBasket.Rows[i]["IDTarifaSessao"]))
                    {
                        // Only the date part of the basket's DataHoraSessao is compared with
                        // dtDataSessao as given, so dtDataSessao must carry no time of day for any
                        // match.
                        if (dtDataSessao == Convert.ToDateTime(dtBasket.Rows[i]["DataHoraSessao"]).Date)
                        {
                            lstCartConReserva.AddRange((List<Cadeira>)dtBasket.Rows[i]["Cadeiras"]);
                        }
                    }
                }
            }

            DataTable dtEspacosSetores = new DataTable();
            // Takes the first sector row returned for the tariff line's space. TOP 1 without ORDER
            // BY leaves the choice to the server when the space has several sectors.
            SqlDataAdapter myCommandSetores = new SqlDataAdapter("SELECT TOP 1  dbo.EspacosSetores.IDEspacoSetor, dbo.EspacosSetores.Setor, dbo.EspacosSetores.Porta\r\n" +
                "FROM            dbo.EspacosSetores INNER JOIN\r\n" +
                "                         dbo.Tarifas INNER JOIN\r\n" +
                "                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa ON dbo.EspacosSetores.IDEspaco = dbo.Tarifas.IDEspaco\r\n" +
                "WHERE        (dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha)", myConn);
            myCommandSetores.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", strID);
            myCommandSetores.Fill(dtEspacosSetores);
            if (dtEspacosSetores.Rows.Count>0)
            {
                DataTable dt = new DataTable();
                // Sold seats are keyed as row text plus seat number: Fila B and Cadeira 7 give B7,
                // the same key that is built for each grid cell below.
                SqlDataAdapter myCommand = new SqlDataAdapter("SELECT CAST(Fila as NVARCHAR) + CAST(Cadeira AS NVARCHAR) AS Lugar FROM Titulos WHERE Eliminado=0 AND " +
                    "IDTarifaSessao=@IDTarifaSessao AND DataSessao=@DataSessao AND IDEspacoSetor=@IDEspacoSetor", myConn);

                myCommand.SelectCommand.Parameters.AddWithValue("@IDTarifaSessao", nIDTarifaSessao);
                myCommand.SelectCommand.Parameters.AddWithValue("@DataSessao", dtDataSessao);
                myCommand.SelectCommand.Parameters.AddWithValue("@IDEspacoSetor", dtEspacosSetores.Rows[0]["IDEspacoSetor"]);
                
                myCommand.Fill(dt);

                // Maps each seat type to its colour name, which becomes part of a CSS class.
                Dictionary<int, string> dicTiposCadeira = new Dictionary<int, string>();

                DataTable dtCadeirasTipos = new DataTable();
                SqlDataAdapter myCommandCadeirasTipos = new SqlDataAdapter("SELECT IDEspacoCadeiraTipo,Cor FROM EspacosCadeirasTipos", myConn);

                myCommandCadeirasTipos.Fill(dtCadeirasTipos);

                foreach (DataRow dr in dtCadeirasTipos.Rows)
                {
                    dicTiposCadeira.Add(Convert.ToInt32(dr["IDEspacoCadeiraTipo"]), dr["Cor"].ToString());
                }

                // AEspacos.LoadMatriz supplies the sector's layout cells; this method reads Linha,
                // Coluna, Fila, Cadeira, IDEspacoCadeiraTipo and Rotacao from them.
                DataTable dtMatizC = AEspacos.LoadMatriz(myConn, Convert.ToInt32(dtEspacosSetores.Rows[0]["IDEspacoSetor"]));
                DataTable dtMatriz = new System.Data.DataTable();
                dtMatriz.Columns.Add("IDEspacoSetor", typeof(int));
                dtMatriz.Columns.Add("Fila", typeof(string));
                dtMatriz.Columns.Add("Linha", typeof(int));
                dtMatriz.Columns.Add("Setor", typeof(string));
                dtMatriz.Columns.Add("Porta", typeof(string));

                // One S/Css column pair is added per distinct Coluna, in ascending order, so every
                // grid row has the same shape even where a cell has no seat.
                foreach (DataRow drCol in dtMatizC.DefaultView.ToTable(true, new string[] { "Coluna" }).Select("", "Coluna"))
                {
                    dtMatriz.Columns.Add("S" + drCol["Coluna"], typeof(int));
                    dtMatriz.Columns.Add("Css" + drCol["Coluna"], typeof(string));
                }

                // One grid row per distinct Linha and Fila pair, in Linha order; a Linha that has
                // two Fila values yields two rows.
                foreach (DataRow drLinha in dtMatizC.DefaultView.ToTable(true, new string[] { "Linha", "Fila" }).Select("", "Linha"))
                {
                    DataRow rowLinha = dtMatriz.NewRow();
                    rowLinha["IDEspacoSetor"] = dtEspacosSetores.Rows[0]["IDEspacoSetor"];
                    rowLinha["Fila"] = drLinha["Fila"] == DBNull.Value ? "" : drLinha["Fila"].ToString();
                    rowLinha["Linha"] = drLinha["Linha"];
                    rowLinha["Setor"] = dtEspacosSetores.Rows[0]["Setor"];

                    foreach (DataRow drColuna in dtMatizC.DefaultView.ToTable(true, new string[] { "Coluna" }).Select("", "Coluna"))
                    {
                        // Cells without a Cadeira are skipped, which leaves S and Css null for
                        // gaps in the layout.
                        DataRow[] rowCadeira = dtMatizC.Select("Linha=" + drLinha["Linha"] + " AND coluna=" + drColuna["Coluna"] + " AND Cadeira IS NOT NULL");

                        if (rowCadeira.Length>0)
                        {
                            // Overwritten at every seat visited, with columns ascending within
                            // each row. After the loops it holds the rightmost seated column of
                            // the last row that has seats, or 0 when there are none.
                            nMaxColunaComCadeira = Convert.ToInt32(drColuna["Coluna"]);

                            rowLinha["S" + drColuna["Coluna"]] = rowCadeira[0]["Cadeira"];
                            // Default style. It is replaced by rcCadeira plus the type's colour
                            // when the type is known, so colour Red gives rcCadeiraRed.
                            rowLinha["Css" + drColuna["Coluna"]] = "rcCadeiraGray";

                            int nEspacoCadeiratipo = rowCadeira[0]["IDEspacoCadeiraTipo"] == DBNull.Value ? 0 : Convert.ToInt32(rowCadeira[0]["IDEspacoCadeiraTipo"]);
                            if (nEspacoCadeiratipo > 0 && dicTiposCadeira.ContainsKey(nEspacoCadeiratipo))
                            {
                                rowLinha["Css" + drColuna["Coluna"]] = "rcCadeira" + dicTiposCadeira[nEspacoCadeiratipo];
                            }
                            // Sold takes precedence over basket, so at most one of _busy or
                            // _basket is appended.
                            if (dt.Select("Lugar='" + (rowLinha["Fila"].ToString() + rowCadeira[0]["Cadeira"].ToString()).Replace("'", "''") + "'").Length > 0)
                            {
                                rowLinha["Css" + drColuna["Coluna"]] += "" + "_busy";
                            }
                            else if (lstCartConReserva.Find(x => x.nIDEspacoSetor.Equals(Convert.ToInt32(dtEspacosSetores.Rows[0]["IDEspacoSetor"])) && x.strFila.Equals(rowLinha["Fila"].ToString()) && x.nCadeira.Equals(Convert.ToInt32(rowCadeira[0]["Cadeira"]))) != null)
                            {
                                rowLinha["Css" + drColuna["Coluna"]] += "" + "_basket";
                            }
                            int nRotation = rowCadeira[0]["Rotacao"] == DBNull.Value ? 0 : Convert.ToInt32(rowCadeira[0]["Rotacao"]);
                            if (nRotation != 0)
                            {
                                // Rotation is added as a separate class: a sold Red seat with
                                // Rotacao 90 ends up as rcCadeiraRed_busy rcRotate90.
                                rowLinha["Css" + drColuna["Coluna"]] += " rcRotate" + nRotation;
                            }
                        }
                    }
                    dtMatriz.Rows.Add(rowLinha);
                }
                return dtMatriz;
            }
            else
            {
                return null;
            }
        }
    }
}
