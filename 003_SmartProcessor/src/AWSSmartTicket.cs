/*
 * Builds a four-level catalogue of entities, events, tariffs and ticket lines for one active
 * user's profile. It validates a basket and submits it as a card-paid sale through
 * APos.EmitirVenda, and it issues and checks time-stamped HMAC-SHA256 tokens. GetTarifas and
 * SetVenda each open their own SqlConnection, run their lookups and close it in finally.
 * GenerateToken compares the credentials against a password that GetPassword derives from
 * ASmartProcessorObjects.strNumeroSerie, keys an HMAC with GetHashedPassword of that value, and
 * Base64-encodes "hash:username:ticks". IsTokenValid splits that string, checks its age and
 * regenerates the token to compare. Caught exceptions in these methods go to WriteErrorLog, which
 * writes to a daily file and to trace output.
 */
using SmartResources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Hosting;



namespace SmartProcessor
{
    /// <summary>
    /// Holds only static members and constants, so the methods share no state except what
    /// ASmartProcessorObjects holds.
    /// </summary>
    public class AWSSmartTicket
    {
        /*
            Token
        */
        private const string _alg = "HmacSHA256";
        /// <summary>
        /// Serves both as the HMAC key and as the suffix of the hashed string in GetHashedPassword.
        /// Changing it changes every token key, so tokens issued before the change stop validating.
        /// </summary>
        private const string _salt = "YOUR_SALT_HERE";
        /// <summary>
        /// IsTokenValid rejects a token whose ticks lie more than this many minutes from
        /// DateTime.Now in either direction, because the age is taken with Math.Abs.
        /// </summary>
        private const int _expirationMinutes = 10;

        /// <summary>
        /// strToken holds Base64 of the UTF-8 text "hash:username:ticks", as built in
        /// GenerateToken.
        /// </summary>
        public class Token
        {
            public string strToken;
        }

        /// <summary>
        /// Marks the level of an Item in the GetTarifas tree: Entidade at the root, then Evento,
        /// then Tarifa, with TipoTitulo as the leaves.
        /// </summary>
        public enum Tipo
        {
            Entidade,
            Evento,
            Tarifa,
            TipoTitulo
        }

        /// <summary>
        /// Which members are filled depends on the level. dValor, dDesconto and bFoto are set only
        /// on TipoTitulo leaves. Leaves leave lSubItens null, while the other levels get an empty
        /// list that is filled as children load.
        /// </summary>
        public class Item
        {
            public int nID { get; set; }
            public String strDescricao { get; set; }
            public String strTooltip { get; set; }
            public decimal dValor { get; set; }
            public decimal dDesconto { get; set; }
            public byte[] bFoto { get; set; }
            public String cCor { get; set; }
            public Tipo eTipo { get; set; }
            public List<Item> lSubItens { get; set; }
        }

        /// <summary>
        /// Returns an empty list when no active user matches. On any exception it logs and returns
        /// the part of the tree already built, because each node is attached to its parent before
        /// its children are queried. A caller therefore cannot tell a failed load from a short
        /// catalogue.
        /// </summary>
        public static List<Item> GetTarifas(String strConn, string strUtilizador, DateTime dtDataHora)
        {
            List<Item> lItens = new List<Item>();

            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();

                // Accepts either the user name or the email in strUtilizador and considers active
                // rows only; if several match, TOP 1 picks one.
                SqlCommand cmdUtilizador = new SqlCommand("SELECT TOP 1 IDPerfil FROM Utilizadores WHERE (Nome=@Nome OR Email=@Nome) AND Ativo=1", conn);
                cmdUtilizador.Parameters.AddWithValue("@Nome", strUtilizador);
                object nIDPerfil = cmdUtilizador.ExecuteScalar();
                // null means no row and DBNull means the row has a null IDPerfil; both return the
                // empty list, and finally still closes the connection.
                if (nIDPerfil == null || nIDPerfil == DBNull.Value)
                    return lItens;


                DataTable dtEntidades = new DataTable();
                // Entities are reached through PerfisEntidades for this profile and ordered by
                // name, so the root order follows Nome.
                SqlDataAdapter daEntidades = new SqlDataAdapter("SELECT dbo.Entidades.IDEntidade, dbo.Entidades.Nome FROM dbo.PerfisEntidades INNER JOIN\r\n                         dbo.Entidades ON dbo.PerfisEntidades.IDEntidade = dbo.Entidades.IDEntidade WHERE dbo.PerfisEntidades.IDPerfil=@IDPerfil ORDER BY Nome", conn);
                daEntidades.SelectCommand.Parameters.AddWithValue("@IDPerfil", nIDPerfil);
                daEntidades.Fill(dtEntidades);

                foreach (DataRow drEntidades in dtEntidades.Rows)
                {
                    Item pEntidadeView = new Item
                    {
                        nID = Convert.ToInt32(drEntidades["IDEntidade"]),
                        strDescricao = drEntidades["Nome"].ToString(),
                        cCor = "none",
                        eTipo = Tipo.Entidade,
                        lSubItens = new List<Item>()
                    };
                    // Added to the result before its events load, so an entity with no events
                    // still appears with an empty lSubItens.
                    lItens.Add(pEntidadeView);

                    //obter eventos desta entidade
                    DataTable dtEventos = APos.GetEventos(conn, Convert.ToInt32(drEntidades["IDEntidade"]), strUtilizador, Convert.ToInt32(nIDPerfil));

                    foreach (DataRow drEvento in dtEventos.Rows)
                    {
                        Item pEventoView = new Item
                        {
                            nID = Convert.ToInt32(drEvento["ID"]),
                            strDescricao = drEvento["Descricao"].ToString(),
                            cCor = "none",
                            eTipo = Tipo.Evento,
                            lSubItens = new List<Item>()
                        };
                        pEntidadeView.lSubItens.Add(pEventoView);

                        // Obter as tarifas
                        Boolean bEventoTemSessoes;
                        // Tariffs are filtered by dtDataHora together with the user and profile,
                        // so the same user can see different tariffs at different times.
                        DataTable dtTarifas = APos.GetTarifas(conn, Convert.ToInt32(drEvento["ID"]), strUtilizador, Convert.ToInt32(nIDPerfil),
                            dtDataHora, out bEventoTemSessoes);

                        foreach (DataRow drTarifa in dtTarifas.Rows)
                        {
                            Item pTarifaParaView = new Item
                            {
                                nID = Convert.ToInt32(drTarifa["ID"]),
                                strDescricao = drTarifa["Descricao"].ToString(),
                                cCor = drTarifa["Cor"].ToString(),
                                eTipo = Tipo.Tarifa,
                                lSubItens = new List<Item>()
                            };
                            pEventoView.lSubItens.Add(pTarifaParaView);

                            //Obter demais linhas
                            DataTable dtTarifasLinhas = APos.GetTarifasLinhas(conn, Convert.ToInt32(drTarifa["ID"]), strUtilizador, Convert.ToInt32(nIDPerfil));

                            foreach (DataRow drTarifasLinhas in dtTarifasLinhas.Rows)
                            {
                                Item pTarifaLinhaParaView = new Item
                                {
                                    nID = Convert.ToInt32(drTarifasLinhas["ID"]),
                                    strDescricao = drTarifasLinhas["Descricao"].ToString(),
                                    cCor = drTarifasLinhas["Cor"].ToString(),
                                    dValor = Convert.ToDecimal(drTarifasLinhas["Valor"]),
                                    dDesconto = drTarifasLinhas["Desconto"] == DBNull.Value ? 0 : Convert.ToDecimal(drTarifasLinhas["Desconto"]),
                                    bFoto = drTarifasLinhas["Foto"] == DBNull.Value ? null : (byte[])drTarifasLinhas["Foto"],
                                    eTipo = Tipo.TipoTitulo
                                };
                                pTarifaParaView.lSubItens.Add(pTarifaLinhaParaView);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the stack trace and swallowed, and the method falls
                // through to return the partial list.
                WriteErrorLog("GetTarifasLinhas:" + ex.ToString());
            }
            finally
            {
                conn.Close();
            }
            return lItens;
        }

        /// <summary>
        /// SetVenda uses nID as an IDTarifaLinha when it looks up the entity. It treats dDesconto
        /// as a percentage in its total formula.
        /// </summary>
        public class ItemBasket
        {
            public int nID { get; set; }
            public int nQtd { get; set; }
            public String strDescricao { get; set; }

            public decimal dValor { get; set; }
            public decimal dDesconto { get; set; }

        }

        public class Cliente
        {
            public String strNIF { get; set; }
            public bool bNIFEstrangeiro { get; set; }
            public String strNome { get; set; }
            public String strMorada { get; set; }
            public String strMorada2 { get; set; }
            public String strCodigoPostal { get; set; }
            public String strLocalidade { get; set; }
            public String strEmail { get; set; }
        }

        /// <summary>
        /// strErro stays null when SetVenda completes every step, so null means success.
        /// </summary>
        public class Resultado
        {
            public String strErro;
        }

        public enum TipoPagamento { CartaoCredito, CartaoDebito }

        /// <summary>
        /// Runs the same validations as a real sale and differs only in passing bCheckSystem=true
        /// to APos.EmitirVenda.
        /// </summary>
        public static Resultado CheckVenda(String strConn, string strUtilizador, Cliente cCli, List<ItemBasket> lCesto, TipoPagamento eTipoPagamento, decimal dValorTotal, string strObservacoes)
        {
            return SetVenda(strConn, strUtilizador, cCli, lCesto, eTipoPagamento, dValorTotal, strObservacoes, true);
        }

        /// <summary>
        /// Checks run in a fixed order and the method returns at the first failure: email,
        /// non-empty basket, entity of the first item, online point of sale, ticket limit, then the
        /// total. It then builds the client, basket, POS and payment data and calls
        /// APos.EmitirVenda.
        /// </summary>
        public static Resultado SetVenda(String strConn, string strUtilizador, Cliente cCli, List<ItemBasket> lCesto, TipoPagamento eTipoPagamento, decimal dValorTotal, string strObservacoes, bool bCheckSystem = false)
        {
            Resultado pRes = new Resultado();

            SqlConnection conn = new SqlConnection(strConn);
            try
            {
                conn.Open();

                // Resources must be initialised before any GetString call below.
                ASmartProcessorObjects.InitialiseResources();

                // A null cCli throws here; the catch block turns that into an error message in
                // strErro.
                if (String.IsNullOrEmpty(cCli.strEmail))
                {
                    pRes.strErro = ASmartProcessorObjects.GetString("Email_do_cliente_é_obrigatório");
                    return pRes;
                }

                // This check also guards the lCesto[0] access used in the entity lookup.
                if (lCesto.Count == 0)
                {
                    pRes.strErro = ASmartProcessorObjects.GetString("Cesto_vazio");
                    return pRes;
                }

                //Verificar e obter dados da entidade
                DataTable dtEntidadesPV = new DataTable();
                // The entity comes from the first basket item only; the other items are not
                // checked against it here.
                SqlDataAdapter daEntidadesPV = new SqlDataAdapter("SELECT  dbo.Entidades.IDEntidade, dbo.Entidades.Nome, dbo.Entidades.Email, dbo.Entidades.Telefone, dbo.Entidades.Website FROM dbo.Entidades INNER JOIN\r\n                         dbo.Tarifas ON dbo.Entidades.IDEntidade = dbo.Tarifas.IDEntidade INNER JOIN\r\n                         dbo.TarifasLinhas ON dbo.Tarifas.IDTarifa = dbo.TarifasLinhas.IDTarifa WHERE (dbo.TarifasLinhas.IDTarifaLinha = @IDTarifaLinha)", conn);
                daEntidadesPV.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", lCesto[0].nID);
                daEntidadesPV.Fill(dtEntidadesPV);
                if (dtEntidadesPV.Rows.Count == 0)
                {
                    pRes.strErro = ASmartProcessorObjects.GetString("Tarifa_inválida");
                    return pRes;
                }

                //Verificar ponto de venda
                DataTable dtPontosVenda = new DataTable();
                // The point of sale is the one DefinicoesGerais names as IDPontoVendaOnline for
                // the entity; only Rows[0] is used afterwards.
                SqlDataAdapter daPontosVenda = new SqlDataAdapter("SELECT dbo.PontosVenda.* FROM dbo.DefinicoesGerais INNER JOIN\r\n                         dbo.PontosVenda ON dbo.DefinicoesGerais.IDPontoVendaOnline = dbo.PontosVenda.IDPontoVenda WHERE dbo.DefinicoesGerais.IDEntidade = @IDEntidade", conn);
                daPontosVenda.SelectCommand.Parameters.AddWithValue("@IDEntidade", dtEntidadesPV.Rows[0]["IDEntidade"]);
                daPontosVenda.Fill(dtPontosVenda);
                if (dtPontosVenda.Rows.Count == 0)
                {
                    pRes.strErro = ASmartProcessorObjects.GetString("Ponto_de_venda_inválido");
                    return pRes;
                }

                //Verificar limitações do nr de títulos
                int nQtdTicketsConfirm = lCesto.Sum(x => x.nQtd);
                SqlCommand cmdLimiteTitulosOnline = new SqlCommand("SELECT TOP 1 LimiteTitulosOnline FROM dbo.DefinicoesGerais WHERE dbo.DefinicoesGerais.IDEntidade = @IDEntidade", conn);
                cmdLimiteTitulosOnline.Parameters.AddWithValue("@IDEntidade", dtEntidadesPV.Rows[0]["IDEntidade"]);
                object nLimiteTitulosOnline = cmdLimiteTitulosOnline.ExecuteScalar();
                // The limit applies only when it is present and greater than 0. For example, a
                // limit of 4 with quantities 3 and 2 sums to 5 and is refused; a null, DBNull or 0
                // limit means no limit.
                if (nLimiteTitulosOnline != null && nLimiteTitulosOnline != DBNull.Value && Convert.ToInt32(nLimiteTitulosOnline) > 0 && nQtdTicketsConfirm > Convert.ToInt32(nLimiteTitulosOnline))
                {
                    pRes.strErro = String.Format(ASmartProcessorObjects.GetString("Compra_limitada_a_0_bilhetes"), Convert.ToInt32(nLimiteTitulosOnline));
                    return pRes;
                }

                //Inserir cliente no campo apropriado
                Dictionary<string, string> dClientData = new Dictionary<string, string>();
                // Null or empty client fields become "", so every value is a string. Pais is
                // always empty, and both electronic flags are fixed to "True".
                dClientData.Add("NIF", String.IsNullOrEmpty(cCli.strNIF) ? "" : cCli.strNIF);
                dClientData.Add("NIFEstrangeiro", cCli.bNIFEstrangeiro.ToString());
                dClientData.Add("Nome", String.IsNullOrEmpty(cCli.strNome) ? "" : cCli.strNome);
                dClientData.Add("Morada", String.IsNullOrEmpty(cCli.strMorada) ? "" : cCli.strMorada);
                dClientData.Add("Morada2", String.IsNullOrEmpty(cCli.strMorada2) ? "" : cCli.strMorada2);
                dClientData.Add("CodigoPostal", String.IsNullOrEmpty(cCli.strCodigoPostal) ? "" : cCli.strCodigoPostal);
                dClientData.Add("Localidade", String.IsNullOrEmpty(cCli.strLocalidade) ? "" : cCli.strLocalidade);
                dClientData.Add("Pais", "");
                dClientData.Add("Email", String.IsNullOrEmpty(cCli.strEmail) ? "" : cCli.strEmail);
                dClientData.Add("FaturaEletronica", "True");
                dClientData.Add("TituloEletronico", "True");

                //Preparar cesto
                DataTable dtBasket = APos.CreateDataTableBasket();

                // Accumulates the discounted basket total, which is then compared with the
                // caller's figure and used as the payment value.
                decimal dValorCesto = 0;
                foreach (ItemBasket pItemBasket in lCesto)
                {
                    DataRow drCesto = dtBasket.NewRow();

                    drCesto["ID"] = pItemBasket.nID;
                    drCesto["Qtd"] = pItemBasket.nQtd;
                    drCesto["Descricao"] = pItemBasket.strDescricao;
                    drCesto["Valor"] = pItemBasket.dValor;
                    drCesto["Desconto"] = pItemBasket.dDesconto;
                    dtBasket.Rows.Add(drCesto);

                    // The discount is a percentage of the line value. For example, qty 2, valor 10
                    // and desconto 15 give 20 − 2·10·15/100 = 17.
                    dValorCesto = dValorCesto + pItemBasket.nQtd * pItemBasket.dValor - pItemBasket.nQtd * pItemBasket.dValor * pItemBasket.dDesconto / 100;
                }

                //Verificar total
                if (dValorTotal != dValorCesto)
                {
                    // Reached when the caller's total differs from the computed one by exact
                    // decimal comparison. The message appends the expected total with two
                    // decimals, for example "17.00".
                    pRes.strErro = ASmartProcessorObjects.GetString("O_valor_total_de_venda_esperado_é_de_") + dValorCesto.ToString("0.00");
                    return pRes;
                }

                //Ler zonas de acesso do ponto de venda
                List<int> lZonas = new List<int>();
                DataTable dtZonas = new DataTable();
                // Collects the access zones of the chosen point of sale, which go into
                // pontoVenda.listZonasAcesso.
                SqlDataAdapter daZonas = new SqlDataAdapter("SELECT IDZonaAcesso FROM ZonasAcessoPontosVenda WHERE IDPontoVenda=@IDPontoVenda", conn);
                daZonas.SelectCommand.Parameters.AddWithValue("@IDPontoVenda", dtPontosVenda.Rows[0]["IDPontoVenda"]);
                daZonas.Fill(dtZonas);
                // Rows with a null IDZonaAcesso are skipped rather than converted.
                foreach (DataRow drZona in dtZonas.Rows)
                    if (drZona["IDZonaAcesso"] != DBNull.Value)
                        lZonas.Add(Convert.ToInt32(drZona["IDZonaAcesso"]));

                //Configurar POS
                APos.PontoVenda pontoVenda = new APos.PontoVenda
                {
                    nIDPontoVenda = Convert.ToInt32(dtPontosVenda.Rows[0]["IDPontoVenda"]),
                    nIDEntidade = Convert.ToInt32(dtEntidadesPV.Rows[0]["IDEntidade"]),
                    strEntidade = dtEntidadesPV.Rows[0]["Nome"].ToString(),
                    strPontoVenda = dtPontosVenda.Rows[0]["Descricao"].ToString(),
                    strRemote_addr = "::1",	
                    strSerie = dtPontosVenda.Rows[0]["Serie"].ToString(),
                    strATCUD = dtPontosVenda.Rows[0]["ATCUD"] == DBNull.Value ? "" : dtPontosVenda.Rows[0]["ATCUD"].ToString(),
                    strUtilizador = strUtilizador,
                    nNumeroViasFT = dtPontosVenda.Rows[0]["NumeroViasFT"] == DBNull.Value ? 1 : Convert.ToInt32(dtPontosVenda.Rows[0]["NumeroViasFT"]),
                    nNumeroViasGT = dtPontosVenda.Rows[0]["NumeroViasGT"] == DBNull.Value ? 3 : Convert.ToInt32(dtPontosVenda.Rows[0]["NumeroViasGT"]),
                    strEntidadeContato = dtEntidadesPV.Rows[0]["Telefone"] == DBNull.Value ? "" : dtEntidadesPV.Rows[0]["Telefone"].ToString(),
                    strEntidadeEmail = dtEntidadesPV.Rows[0]["Email"] == DBNull.Value ? "" : dtEntidadesPV.Rows[0]["Email"].ToString(),
                    strEntidadeWebsite = dtEntidadesPV.Rows[0]["Website"] == DBNull.Value ? "" : dtEntidadesPV.Rows[0]["Website"].ToString(),

                    bCashDro = false,
                    strCashDroIP = "",
                    strCashDroUser = "",
                    strCashDroPassword = "",
                    strCashDroPosId = "",
                    strCashDroPosUser = "",

                    strGUID = "",
                    strURLPrinterServer = "",

                    listZonasAcesso = lZonas
                };

                //Configurar pagamentos
                Dictionary<int, float> diPDValores = new Dictionary<int, float>();
                // The payment type is looked up only for a positive total; a zero total sends an
                // empty payment dictionary to EmitirVenda.
                object nIDTPgto = null;
                if (dValorCesto > 0)
                {
                    if (eTipoPagamento == TipoPagamento.CartaoDebito)
                    {
                        // The payment type is found by its TipoSaft text; the credit-card query
                        // runs for every other value of eTipoPagamento.
                        nIDTPgto = new SqlCommand("SELECT TOP 1 IDTipoPagamento FROM TiposPagamento WHERE TipoSaft='CD - Cartão débito'", conn).ExecuteScalar();
                    }
                    else
                        nIDTPgto = new SqlCommand("SELECT TOP 1 IDTipoPagamento FROM TiposPagamento WHERE TipoSaft='CC - Cartão crédito'", conn).ExecuteScalar();

                    // Without a matching payment type the sale stops with a fixed, non-localised
                    // message.
                    if (nIDTPgto == null || nIDTPgto == DBNull.Value)
                    {
                        pRes.strErro = "Sem tipo de pagamento definido!";
                        return pRes;
                    }

                    // The whole basket total is booked against the one payment type, converted
                    // from decimal to float.
                    diPDValores.Add(Convert.ToInt32(nIDTPgto), (float)dValorCesto);
                }

                //Processar venda Confirmada
                String strSaleError = APos.EmitirVenda(conn, false, dtBasket, pontoVenda, dClientData, diPDValores, false, "", PrinterFormat.FormatoA4, strObservacoes, HostingEnvironment.ApplicationPhysicalPath.ToLower(), "", 0, Convert.ToDouble(dValorCesto), PrinterFormat.FormatoA4, bCheckSystem);
                if (strSaleError != "")
                {
                    pRes.strErro = strSaleError;
                    return pRes;
                }

            }
            catch (Exception ex)
            {
                // The full exception text goes to the log, and only ex.Message reaches the caller.
                WriteErrorLog("SetVenda:" + ex.ToString());
                pRes.strErro = ex.Message;
            }
            finally
            {
                conn.Close();
            }
            return pRes;
        }

        /// <summary>
        /// With a "Demo" or empty serial it first calls VerificarLicenca on its own connection.
        /// Failures there are logged, and the conversion below then uses whatever strNumeroSerie
        /// holds.
        /// </summary>
        public static string GetPassword(string strConn)
        {
            if (ASmartProcessorObjects.strNumeroSerie == "Demo" || ASmartProcessorObjects.strNumeroSerie == "")
            {
                SqlConnection conn = new SqlConnection(strConn);
                try
                {
                    conn.Open();

                    ASmartProcessorObjects.VerificarLicenca(conn, "SmartTicket");
                }
                catch (Exception ex)
                {
                    WriteErrorLog(ex.ToString());
                }
                finally
                {
                    conn.Close();
                }
            }

            // Reverses the serial's characters, parses them as a long and formats the value as
            // lowercase hex; for example "12345" becomes "54321", which is 0xD431, giving "d431".
            // A non-numeric serial makes long.Parse throw, and nothing here catches it.
            return (((long.Parse(new string(ASmartProcessorObjects.strNumeroSerie.ToArray().Reverse().ToArray()))))).ToString("X").ToLower();
        }
        /// <summary>
        /// Generate token using given USERNAME and PASSWORD.
        /// </summary>
        public static Token GenerateToken(string username, string password, long ticks, string strConn)
        {
            // Returns null when the credentials do not match; otherwise it returns the token.
            // IsTokenValid calls this method to rebuild a token for comparison.
            string hash = string.Empty;

            // The expected password is derived on every call, so each token generation and check
            // can trigger the license path in GetPassword.
            string password_wd_unsecure = GetPassword(strConn);

            //Check if username & password are validate or not.
            if (username != "SmartTicketWS" || !password.ToLower().Equals(password_wd_unsecure, StringComparison.InvariantCultureIgnoreCase))
                return null;

            //Create Hash using password and salt.
            using (HMAC hmac = HMACSHA256.Create(_alg))
            {
                //Setting hashed password as hash key.
                hmac.Key = Encoding.UTF8.GetBytes(GetHashedPassword(password_wd_unsecure));

                // The signed message is "username:ticks". The key is the Base64 text of
                // GetHashedPassword, so both the serial-derived password and _salt feed the
                // signature.
                hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join(":", new string[] { username, ticks.ToString() })));
                hash = Convert.ToBase64String(hmac.Hash);
            }
            {
                Token pRes = new Token();
                // The Base64 hash contains no colon, the username is fixed and ticks are digits,
                // so decoding and splitting on ':' yields exactly three parts.
                pRes.strToken =  Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(":", new string[] { hash, string.Join(":", new string[] { username, ticks.ToString() }) })));
                return pRes;
            }
        }

        /// <summary>
        /// Computing Hash - HMACSHA256("{password}:{salt}", Encoding.UTF8.GetBytes("{salt}"));
        /// </summary>
        /// <param name="password">Plain password</param>
        public static string GetHashedPassword(string password)
        {
            // The string hashed is "password:salt", keyed with the salt alone.
            string key = string.Join(":", new string[] { password, _salt });

            //Hmacsha256 always return 256 bit hash otherwise its wrong.
            using (HMAC hmac = HMACSHA256.Create(AWSSmartTicket._alg))
            {
                // Setting Key before ComputeHash ensures the salt keys this hash.
                hmac.Key = Encoding.UTF8.GetBytes(_salt);

                hmac.ComputeHash(Encoding.UTF8.GetBytes(key));

                //Returning the hashed password.
                return Convert.ToBase64String(hmac.Hash);
            }
        }

        /// <summary>
        /// Compute hash for the given token and check if it is valid or not.
        /// </summary>
        public static bool IsTokenValid(string token, string strConn)
        {
            // Any exception, such as invalid Base64, a non-numeric tick count or ticks outside the
            // DateTime range, leaves bRes false.
            bool bRes = false;

            try
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split(':');

                // Any count other than three parts fails without further checks.
                if (parts.Length == 3)
                {
                    string hash = parts[0];
                    string username = parts[1];
                    long ticks = long.Parse(parts[2]);
                    // The ticks are read as a DateTime and compared with the local DateTime.Now.
                    // Ticks taken from a UTC clock would be off by the time-zone offset and could
                    // fall outside the window.
                    DateTime generated = new DateTime(ticks);

                    // If the token is within 10 minutes of now, it is regenerated with the derived
                    // password, so the credential check inside GenerateToken passes. The token is
                    // valid only when the rebuilt string equals the one received; a token issued
                    // 11 minutes ago fails here without rehashing.
                    if (!(Math.Abs((DateTime.Now - generated).TotalMinutes) > _expirationMinutes) && username == "SmartTicketWS")
                    {
                        //Recreating hash by using token resource.
                        Token ti = AWSSmartTicket.GenerateToken(username, GetPassword(strConn), ticks, strConn);

                        //Validating the token
                        bRes = (token == ti.strToken);
                    }
                }
            }
            catch { }

            // False is returned for any token that fails a step above.
            return bRes;
        }


        /// <summary>
        /// Método para gerar a diretoria se não existir e escrever o erro no ficheiro.
        /// </summary>
        /// <param name="strText">Texto do erro</param>
        public static string WriteErrorLog(string strText)
        {
            // The directory is created outside the try block, so a failure here propagates,
            // including from the catch blocks that call this method.
            if (!Directory.Exists("C:\\Windows\\Temp\\SmartTicketWS"))
            {
                Directory.CreateDirectory("C:\\Windows\\Temp\\SmartTicketWS");
            }

            // Trace is written before the file, so the message still reaches trace listeners when
            // the file write fails.
            System.Diagnostics.Trace.WriteLine(strText);

            // One file per calendar day, named by date with underscores, for example
            // 2024_01_31.log.
            string strFile = "C:\\Windows\\Temp\\SmartTicketWS\\" + DateTime.Now.ToString("yyyy_MM_dd") + ".log";

            try
            {
                // Opens in append mode, so repeated calls on the same day add lines; errors while
                // writing are ignored.
                StreamWriter sw = new StreamWriter(strFile, true);
                sw.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " : " + strText);
                sw.Flush();
                sw.Close();
            }
            catch (Exception) { }
            // Returns its input unchanged, so callers can log and reuse the text in one
            // expression.
            return strText;
        }
    }
}
