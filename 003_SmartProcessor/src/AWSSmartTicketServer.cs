/*
 * Decides whether a card or ticket read at an access terminal opens the door, records each read in
 * the database, and also serves list queries, terminal maintenance, zone capacity messages and
 * web-service tokens. A read enters through Processar, which finds the terminal row and opens the
 * one SqlConnection that the private chain below shares. OnProcessarTicket sorts the code into
 * employee, client plan or standalone ticket, and each branch reaches an IN_ or OUT_ method that
 * inserts a MarcacoesAcesso row. Every refusal goes through SetMarcacaoIrregular. The AResultado
 * passed by ref gathers the message, door flag and counters that go back to the terminal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SmartProcessor
{
    /// <summary>
    /// All members are static and the class keeps no state of its own besides the constants below,
    /// so every call works only through the connection or connection string it is given.
    /// </summary>
    public class AWSSmartTicketServer
    {
        /// <summary>
        /// Return type of GenerateToken.
        /// </summary>
        public class Token
        {
            /// <summary>
            /// Base64 of the UTF-8 text "hmac:username:ticks" built by GenerateToken, and the exact
            /// string that IsTokenValid rebuilds and compares.
            /// </summary>
            public string strToken;

            /// <summary>
            /// GenerateToken leaves this field null.
            /// </summary>
            public string strDataBase;
        }

        /// <summary>
        /// Algorithm name passed to HMAC.Create in GenerateToken and GetHashedPassword; both must
        /// use the same algorithm, or IsTokenValid would rebuild a different token.
        /// </summary>
        private const string _alg     = "HmacSHA256";
        /// <summary>
        /// Used both as the HMAC key and as the suffix joined to the password in GetHashedPassword;
        /// changing it changes every token produced afterwards.
        /// </summary>
        private const string _salt    = "SALT_PLACEHOLDER";
        /// <summary>
        /// Used only as the upper bound, in minutes, of the short-stay refund window in
        /// ProcessarPlanoSaldo; IsTokenValid applies its own 10-minute test.
        /// </summary>
        private const int    _expirationMinutes = 10;

        /// <summary>Obtém os utilizadores</summary>
        /// <param name="strConn">String de ligação</param>
        /// <returns>Utilizadores</returns>
        public static List<SmartTermModel.AUtilizador> GetUtilizadores(string strConn)
        {
            // Users come back ordered by Nome, as the query sorts them, and a null IDPerfil
            // becomes 0.
            List<SmartTermModel.AUtilizador> listaUtilizadores = new List<SmartTermModel.AUtilizador>();
            System.Data.DataTable dt = new System.Data.DataTable();
            // A SqlDataAdapter built from a connection string creates its own connection and opens
            // and closes it around Fill, so the caller needs no open connection here.
            System.Data.SqlClient.SqlDataAdapter adpUtilizadores = new System.Data.SqlClient.SqlDataAdapter("SELECT IDPerfil, Nome, Password FROM Utilizadores ORDER BY Nome", strConn);
            adpUtilizadores.Fill(dt);

            foreach (System.Data.DataRow objUtilizador in dt.Rows)
            {
                // Nome and Password are read without a DBNull test; DBNull.ToString() yields an
                // empty string, so null columns arrive as "".
                listaUtilizadores.Add(new SmartTermModel.AUtilizador()
                {
                    IDPerfil = (objUtilizador["IDPerfil"] == System.DBNull.Value ? 0 : Convert.ToInt32(objUtilizador["IDPerfil"])),
                    Nome = objUtilizador["Nome"].ToString(),
                    Password = objUtilizador["Password"].ToString()
                });
            }

            return listaUtilizadores;
        }

        /// <summary>Obtém os terminais</summary>
        /// <param name="strConn">String de ligação</param>
        /// <param name="strFiltro">Filtro a aplicar</param>
        /// <returns>Terminais encontrados</returns>
        public static List<SmartTermModel.ATerminal> GetTerminais(string strConn, string strFiltro)
        {
            // Every terminal column is mapped with a fallback for DBNull, so callers never see
            // nulls in the returned objects.
            List<SmartTermModel.ATerminal> listaTerminais = new List<SmartTermModel.ATerminal>();

            System.Data.DataTable dt = new System.Data.DataTable();
            // strFiltro is placed as-is between the table name and ORDER BY, so it must be either
            // empty or a complete clause such as a WHERE condition; an empty string returns all
            // terminals.
            System.Data.SqlClient.SqlDataAdapter adpTerminais = new System.Data.SqlClient.SqlDataAdapter("SELECT * FROM Terminais " + strFiltro + " ORDER BY Nome", strConn);
            adpTerminais.Fill(dt);

            foreach (System.Data.DataRow item in dt.Rows)
            {
                // Non-obvious defaults for null columns: Comunicacao becomes "Ethernet",
                // TipoRecolha 3, TempoAberturaPorta 5 and ReleAberturaPortaSaida 1; the other
                // numbers default to 0 and the strings to "".
                listaTerminais.Add(new SmartTermModel.ATerminal()
                {
                    IDTerminal = (item["IDTerminal"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["IDTerminal"])),
                    Nome = (item["Nome"] == System.DBNull.Value ? "" : item["Nome"].ToString()),
                    Modelo = (item["Modelo"] == System.DBNull.Value ? "" : item["Modelo"].ToString()),
                    Porta = (item["Porta"] == System.DBNull.Value ? "" : item["Porta"].ToString()),
                    Endereco = (item["Endereco"] == System.DBNull.Value ? "" : item["Endereco"].ToString()),
                    NumeroSerie = (item["NumeroSerie"] == System.DBNull.Value ? "" : item["NumeroSerie"].ToString()),
                    CodigoRegisto = (item["CodigoRegisto"] == System.DBNull.Value ? "" : item["CodigoRegisto"].ToString()),
                    Grupo = (item["Grupo"] == System.DBNull.Value ? "" : item["Grupo"].ToString()),
                    Comunicacao = (item["Comunicacao"] == System.DBNull.Value ? "Ethernet" : item["Comunicacao"].ToString()),
                    TipoRecolha = (item["TipoRecolha"] == System.DBNull.Value ? 3 : Convert.ToInt32(item["TipoRecolha"])),
                    Marcacoes = (item["Marcacoes"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["Marcacoes"])),
                    TipoMarcacao = (item["TipoMarcacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["TipoMarcacao"])),
                    TempoAberturaPorta = (item["TempoAberturaPorta"] == System.DBNull.Value ? 5 : Convert.ToInt32(item["TempoAberturaPorta"])),
                    ReleAberturaPorta = (item["ReleAberturaPorta"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["ReleAberturaPorta"])),
                    LeitorAberturaPorta = (item["LeitorAberturaPorta"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["LeitorAberturaPorta"])),
                    IDZonaAcesso = (item["IDZonaAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["IDZonaAcesso"])),
                    ReleAberturaPortaSaida = (item["ReleAberturaPortaSaida"] == System.DBNull.Value ? 1 : Convert.ToInt32(item["ReleAberturaPortaSaida"])),
                    VerificarPassagens = (item["VerificarPassagens"] == System.DBNull.Value ? false : Convert.ToBoolean(item["VerificarPassagens"])),
                    SinalEntrada = (item["SinalEntrada"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["SinalEntrada"])),
                    SinalEntradaTipo = (item["SinalEntradaTipo"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["SinalEntradaTipo"])),
                });
            }

            return listaTerminais;
        }

        /// <summary>Obtem os grupos</summary>
        /// <param name="strConn">String de ligação</param>
        /// <returns>Grupos</returns>
        public static List<string> GetGrupos(string strConn)
        {
            // One entry per distinct group; the query has no ORDER BY, so the order is whatever
            // the server returns.
            List<string> listaGrupos = new List<string>();

            System.Data.DataTable dt = new System.Data.DataTable();
            // ISNULL folds null groups into '', so terminals without a group show up as a single
            // empty-string entry rather than being dropped.
            System.Data.SqlClient.SqlDataAdapter adpGrupos = new System.Data.SqlClient.SqlDataAdapter("SELECT DISTINCT ISNULL(Grupo,'') AS Grupo FROM Terminais", strConn);
            adpGrupos.Fill(dt);

            foreach (System.Data.DataRow item in dt.Rows)
            {
                listaGrupos.Add(item["Grupo"].ToString());
            }

            return listaGrupos;
        }

        /// <summary>Obtem as zonas de acesso</summary>
        /// <param name="strConn">String de ligação</param>
        /// <returns>Zonas de acesso</returns>
        public static List<SmartTermModel.AZonaAcesso> GetZonasAcesso(string strConn)
        {
            List<SmartTermModel.AZonaAcesso> listaZonas = new List<SmartTermModel.AZonaAcesso>();
            System.Data.DataTable dt = new System.Data.DataTable();
            // Sorted by Descricao; the adapter manages its own connection as in the methods above.
            new System.Data.SqlClient.SqlDataAdapter("SELECT * FROM ZonasAcesso ORDER BY Descricao", strConn).Fill(dt);

            foreach (System.Data.DataRow item in dt.Rows)
            {
                // The model's Nome is filled from the Codigo column and LotacaoMaxima from
                // Lotacao; IDZonaAcesso has no DBNull fallback and throws if it is null.
                listaZonas.Add(new SmartTermModel.AZonaAcesso()
                {
                    IDZonaAcesso = Convert.ToInt32(item["IDZonaAcesso"]),
                    Nome = (item["Codigo"] == System.DBNull.Value ? "" : item["Codigo"].ToString()),
                    Descricao = (item["Descricao"] == System.DBNull.Value ? "" : item["Descricao"].ToString()),
                    LotacaoMaxima = (item["Lotacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["Lotacao"])),
                });
            }

            return listaZonas;
        }

        /// <summary>Obtem as zonas de acesso com lotação</summary>
        /// <param name="strConn">String de ligação</param>
        /// <returns>Zonas de acesso com lotação</returns>
        public static List<SmartTermModel.AZonasAcessoLotacao> GetZonasAcessoLotacao(string strConn)
        {
            List<SmartTermModel.AZonasAcessoLotacao> listaZonas = new List<SmartTermModel.AZonasAcessoLotacao>();
            System.Data.DataTable dt = new System.Data.DataTable();
            // First collects the zone ids; the current occupancy of each is then looked up one
            // zone at a time.
            new System.Data.SqlClient.SqlDataAdapter("SELECT DISTINCT(IDZonaAcesso) FROM ZonasAcesso", strConn).Fill(dt);

            foreach (System.Data.DataRow item in dt.Rows)
            {
                System.Data.DataTable dtL = new System.Data.DataTable();
                // Takes only the most recent ZonasAcessoLotacao row per zone (highest id), the
                // same row that IN_Ticket checks and UpdateLotacaoEntrada increments.
                System.Data.SqlClient.SqlDataAdapter adpL = new System.Data.SqlClient.SqlDataAdapter("SELECT TOP 1 Lotacao,Entradas FROM ZonasAcessoLotacao WHERE IDZonaAcesso=" + item["IDZonaAcesso"] + " ORDER BY IDZonaAcessoLotacao DESC", strConn);
                adpL.Fill(dtL);
                // A zone with no occupancy row produces no entry, so the result may hold fewer
                // zones than ZonasAcesso.
                foreach (System.Data.DataRow item1 in dtL.Rows)
                {
                    listaZonas.Add(new SmartTermModel.AZonasAcessoLotacao()
                    {
                        IDZonaAcesso = Convert.ToInt32(item["IDZonaAcesso"]),
                        Lotacao = (item1["Lotacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(item1["Lotacao"])),
                        Entradas = (item1["Entradas"] == System.DBNull.Value ? 0 : Convert.ToInt32(item1["Entradas"])),
                    });
                }
            }

            return listaZonas;
        }

        /// <summary>Obtem as entidades</summary>
        /// <param name="strConn">String de ligação</param>
        /// <returns>Listagem de entidades</returns>
        public static List<SmartTermModel.AEntidade> GetEntidades(string strConn)
        {
            List<SmartTermModel.AEntidade> listaEntidades = new List<SmartTermModel.AEntidade>();

            System.Data.DataTable dt = new System.Data.DataTable();
            // Returns entities sorted by name; both columns are read without DBNull fallbacks.
            System.Data.SqlClient.SqlDataAdapter adpEntidades = new System.Data.SqlClient.SqlDataAdapter("SELECT IDEntidade,Nome FROM Entidades ORDER BY Nome", strConn);
            adpEntidades.Fill(dt);

            foreach (System.Data.DataRow linhaEntidade in dt.Rows)
            {
                // A null IDEntidade makes Convert.ToInt32 throw; a null Nome becomes "".
                listaEntidades.Add(new SmartTermModel.AEntidade()
                {
                    IDEntidade = Convert.ToInt32(linhaEntidade["IDEntidade"]),
                    Nome = linhaEntidade["Nome"].ToString()
                });
            }

            return listaEntidades;
        }

        /// <summary>Obtém as categorias de clientes</summary>
        /// <param name="strConn">String de ligação</param>
        /// <returns>Listagem de categorias</returns>
        public static List<SmartTermModel.AClientesCategorias> GetClientesCategorias(string strConn)
        {
            List<SmartTermModel.AClientesCategorias> listaClientesCategorias = new List<SmartTermModel.AClientesCategorias>();

            System.Data.DataTable dt = new System.Data.DataTable();
            // Sorted by Codigo; IDClienteCategoria has no DBNull fallback.
            System.Data.SqlClient.SqlDataAdapter adpClientesCategorias = new System.Data.SqlClient.SqlDataAdapter("SELECT * FROM ClientesCategorias ORDER BY Codigo", strConn);
            adpClientesCategorias.Fill(dt);

            foreach (System.Data.DataRow linhaCategoria in dt.Rows)
            {
                // Codigo and Descricao fall back to "" when null.
                listaClientesCategorias.Add(new SmartTermModel.AClientesCategorias()
                {
                    Codigo = (linhaCategoria["Codigo"] == System.DBNull.Value ? "" : linhaCategoria["Codigo"].ToString()),
                    Descricao = (linhaCategoria["Descricao"] == System.DBNull.Value ? "" : linhaCategoria["Descricao"].ToString()),
                    IDClienteCategoria = Convert.ToInt32(linhaCategoria["IDClienteCategoria"])
                });
            }

            return listaClientesCategorias;
        }

        /// <summary>Obtem os clientes</summary>
        /// <param name="strConn">String de ligação</param>
        /// <param name="strFiltro">Filtro a aplicar</param>
        /// <returns>Clientes encontrados</returns>
        public static List<SmartTermModel.ACliente> GetClientes(string strConn, string strFiltro)
        {
            List<SmartTermModel.ACliente> listaClientes = new List<SmartTermModel.ACliente>();

            System.Data.DataTable dt = new System.Data.DataTable();
            // strFiltro sits between the table name and ORDER BY, so it must be empty or a whole
            // clause; ISNULL turns a missing category into 0 on the server.
            System.Data.SqlClient.SqlDataAdapter adpClientes = new System.Data.SqlClient.SqlDataAdapter("SELECT IDCliente,Numero,Nome,ISNULL(IDClienteCategoria,0) AS IDClienteCategoria FROM Clientes " + strFiltro + " ORDER BY Numero", strConn);
            adpClientes.Fill(dt);

            foreach (System.Data.DataRow item in dt.Rows)
            {
                // IDCliente stays a string because client ids are built as "series-sequence" text
                // by SetCliente.
                listaClientes.Add(new SmartTermModel.ACliente()
                {
                    IDCliente = item["IDCliente"].ToString(),
                    Nome = (item["Nome"] == System.DBNull.Value ? "" : item["Nome"].ToString()),
                    Numero = (item["Numero"] == System.DBNull.Value ? "" : item["Numero"].ToString()),
                    IDClienteCategoria = (item["IDClienteCategoria"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["IDClienteCategoria"]))
                });
            }

            return listaClientes;
        }

        /// <summary>Cria ou atualiza um cliente</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="ob">Objeto com os dados do cliente</param>
        /// <param name="strIDCliente">Identificador do cliente</param>
        /// <param name="nIDClienteCategoria">Identificador da categoria do cliente</param>
        public static void SetCliente(SqlConnection myConn, SmartTermModel.Citizen ob, string strIDCliente, int nIDClienteCategoria)
        {
            // The string "0" is the marker for a new client; any other value is treated as an
            // existing IDCliente to update.
            if (strIDCliente == "0")
            {
                // The series of the first point-of-sale row becomes the prefix of the new
                // IDCliente; if PontosVenda is empty the scalar is null.
                object objSerie = new SqlCommand("SELECT TOP 1 Serie FROM PontosVenda", myConn).ExecuteScalar();

                // Builds the next Sequencia and Numero on the server: each is the current maximum
                // plus one within the series, and rows whose Serie is null count as belonging to
                // it. Example: series 3 with highest Sequencia 41 gives IDCliente "3-42". Numero
                // is counted only among clients of entity 1, and the insert always sets Estado 1
                // and IDEntidade 1.
                SqlCommand cmdInserir = new SqlCommand(@"DECLARE @Sequencia INT;
                    DECLARE @IDCliente NVARCHAR(50);
                    DECLARE @Numero INT;
                    SELECT @Sequencia = ISNULL(Max(Sequencia), 0) + 1 FROM Clientes WHERE ISNULL(Serie, @Serie)= @Serie;
                    SET @IDCliente = CAST(@Serie AS NVARCHAR) + '-' + CAST(@Sequencia AS NVARCHAR);                    
                    SELECT @Numero = ISNULL(MAX(Numero), 0) + 1 FROM Clientes WHERE IDEntidade=1 AND ISNULL(Serie, @Serie)= @Serie
INSERT INTO Clientes(IDCliente,Numero,Estado,Nome,Morada,Morada2,CodigoPostal,Localidade,IDClienteCategoria,Fotografia,DataNascimento,Sexo,NIF,CartaoCidadao,Serie,Sequencia,IDEntidade) 
VALUES(@IDCliente,@Numero,1,@Nome,@Morada,@Morada2,@CodigoPostal,@Localidade,@IDClienteCategoria,@Fotografia,@DataNascimento,@Sexo,@NIF,@CartaoCidadao,@Serie,@Sequencia,1)"
                    , myConn);

                // objSerie goes in untouched, so the series keeps the database type of
                // PontosVenda.Serie.
                cmdInserir.Parameters.AddWithValue("@Serie", objSerie);
                // Name and address lines are joined with single spaces, so empty parts leave extra
                // spaces in the stored text.
                cmdInserir.Parameters.AddWithValue("@Nome", ob.FirstName + " " + ob.LastName);
                cmdInserir.Parameters.AddWithValue("@Morada", ob.Address.StreetType + " " + ob.Address.Street);
                cmdInserir.Parameters.AddWithValue("@Morada2", ob.Address.Door + " " + ob.Address.Floor + " " + ob.Address.Side);
                cmdInserir.Parameters.AddWithValue("@Localidade", ob.Address.Locality);
                // The postal code is stored as ZipCode2, then a hyphen, then ZipCode1, in that
                // order.
                cmdInserir.Parameters.AddWithValue("@CodigoPostal", ob.Address.ZipCode2 + "-" + ob.Address.ZipCode1);
                cmdInserir.Parameters.AddWithValue("@IDClienteCategoria", nIDClienteCategoria);
                // BirthDate must be exactly "dd MM yyyy" (for example "07 11 1985"); any other
                // shape throws FormatException, and nothing is inserted.
                cmdInserir.Parameters.AddWithValue("@DataNascimento", DateTime.ParseExact(ob.BirthDate, "dd MM yyyy", CultureInfo.InvariantCulture));
                cmdInserir.Parameters.AddWithValue("@Sexo", ob.Genre);
                cmdInserir.Parameters.AddWithValue("@NIF", ob.TaxNumber);
                cmdInserir.Parameters.AddWithValue("@CartaoCidadao", ob.CardNumber);

                // ob.Picture must hold image bytes that GDI+ can decode; the stored photo is
                // always a 97 by 101 JPEG thumbnail.
                using (MemoryStream myStream = new MemoryStream(ob.Picture))
                {
                    // The outer Bitmap copies the one decoded from the stream, so the image no
                    // longer depends on the MemoryStream that GDI+ would otherwise keep reading.
                    using (Image originalImage = new Bitmap(new Bitmap(myStream)))
                    {
                        using (Image thumbImage = originalImage.GetThumbnailImage(97, 101, null, IntPtr.Zero))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // The JPEG bytes are copied out with ToArray while ms is still
                                // open and bound as an Image-typed parameter.
                                thumbImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                SqlParameter prmFoto = new SqlParameter("@Fotografia", System.Data.SqlDbType.Image);
                                prmFoto.Value = ms.ToArray();
                                cmdInserir.Parameters.Add(prmFoto);
                            }
                        }
                    }
                }

                // Runs the whole batch in one call, so the sequence, number and insert share a
                // single round trip.
                cmdInserir.ExecuteNonQuery();
            }
            else
            {
                // Updating leaves Numero, Serie, Sequencia, Estado and the category unchanged;
                // nIDClienteCategoria is not used on this branch.
                SqlCommand cmdUpdate = new SqlCommand(@"UPDATE Clientes SET Nome=@Nome,Morada=@Morada,Morada2=@Morada2,CodigoPostal=@CodigoPostal,Localidade=@Localidade,Fotografia=@Fotografia,DataNascimento=@DataNascimento,Sexo=@Sexo,NIF=@NIF,CartaoCidadao=@CartaoCidadao WHERE IDCliente=@IDCliente", myConn);

                cmdUpdate.Parameters.AddWithValue("@Nome", ob.FirstName + " " + ob.LastName);
                cmdUpdate.Parameters.AddWithValue("@Morada", ob.Address.StreetType + " " + ob.Address.Street);
                cmdUpdate.Parameters.AddWithValue("@Morada2", ob.Address.Door + " " + ob.Address.Floor + " " + ob.Address.Side);
                cmdUpdate.Parameters.AddWithValue("@Localidade", ob.Address.Locality);
                cmdUpdate.Parameters.AddWithValue("@CodigoPostal", ob.Address.ZipCode2 + "-" + ob.Address.ZipCode1);
                cmdUpdate.Parameters.AddWithValue("@DataNascimento", DateTime.ParseExact(ob.BirthDate, "dd MM yyyy", CultureInfo.InvariantCulture));
                // If no row has this IDCliente, the update changes nothing and raises no error.
                cmdUpdate.Parameters.AddWithValue("@IDCliente", strIDCliente);
                cmdUpdate.Parameters.AddWithValue("@Sexo", ob.Genre);
                cmdUpdate.Parameters.AddWithValue("@NIF", ob.TaxNumber);
                cmdUpdate.Parameters.AddWithValue("@CartaoCidadao", ob.CardNumber);

                // Same thumbnail step as on the insert branch, so the stored photo is always
                // replaced by a fresh 97 by 101 JPEG.
                using (MemoryStream myStream = new MemoryStream(ob.Picture))
                {
                    using (Image originalImage = new Bitmap(new Bitmap(myStream)))
                    {
                        using (Image thumbImage = originalImage.GetThumbnailImage(97, 101, null, IntPtr.Zero))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                thumbImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                SqlParameter prmFoto = new SqlParameter("@Fotografia", System.Data.SqlDbType.Image);
                                prmFoto.Value = ms.ToArray();
                                cmdUpdate.Parameters.Add(prmFoto);
                            }
                        }
                    }
                }

                cmdUpdate.ExecuteNonQuery();
            }
        }

        /// <summary>Processa o código do cartão ou ticket</summary>
        /// <param name="strConn">String de ligação</param>
        /// <param name="strEndereco">Endereço do leitor</param>
        /// <param name="strCartao">Código do cartão ou ticket</param>
        /// <param name="nLeitor">Número do leitor, utilizado no contexto do relé para decidir que porta abrir</param>
        /// <param name="nSinal">Utilizado por terminais com entrada de sinais e que podem abrir uma ou mais portas conforme o sinal recebido</param>
        /// <returns>Resultado do processamento</returns>
        public static SmartTermModel.AResultado Processar(string strConn, string strEndereco, string strNumeroSerie, string strCartao, int nLeitor, int nSinal)
        {
            // Every read is logged with its raw code before any lookup.
            ASmartProcessorObjects.WriteErrorInLog("Processar:" + strCartao);

            // Starts from a rejection: unless a later step sets otherwise, the terminal gets an
            // invalid event, the "Código inválido" message, the current time as the read time and
            // a closed door.
            SmartTermModel.AResultado obResultado = new SmartTermModel.AResultado();
            obResultado.eTipoEvento = SmartTermModel.TipoEvento.Invalido;
            obResultado.strCodigo = strCartao;
            obResultado.strMensagem = "Código inválido";
            obResultado.dtMarcacao = DateTime.Now;
            obResultado.strNome = "";
            obResultado.strNumero = "";
            obResultado.strPlano = "";
            obResultado.obTerminal = new SmartTermModel.ATerminal();
            obResultado.bAbrirPorta = false;

            // This connection is opened once here and passed to every private step below; the
            // finally block closes it whatever path is taken.
            SqlConnection myConn = new SqlConnection(strConn);

            try
            {
                myConn.Open();

                // Default terminal query by address; it stays in force for HIKVISION_DS terminals
                // and when no serial, reader or signal narrows it.
                string strSQLTerminal = "SELECT * FROM Terminais WHERE Endereco=@Endereco";

                // The model is found first, by serial number when one is given, otherwise by
                // address, because the model decides how the terminal row is looked up next.
                string strSQLModelo = "SELECT TOP 1 Modelo FROM Terminais WHERE Endereco=@Endereco";

                if (strNumeroSerie != "")
                    strSQLModelo = "SELECT TOP 1 Modelo FROM Terminais WHERE NumeroSerie=@NumeroSerie";

                SqlCommand cmdModelo = new SqlCommand(strSQLModelo, myConn);
                // Both parameters are always bound, even though each query uses only one, so
                // either text can run against this command.
                cmdModelo.Parameters.AddWithValue("@Endereco", strEndereco ?? "");
                cmdModelo.Parameters.AddWithValue("@NumeroSerie", strNumeroSerie ?? "");

                object objModelo = cmdModelo.ExecuteScalar();

                // No matching terminal means the read is rejected with "Terminal inválido!" and
                // nothing is written.
                if (objModelo == null)
                {
                    obResultado.strMensagem = "Terminal inválido!";
                    return obResultado;
                }

                // GetModel turns the stored model text into the Terminal enumeration used by the
                // switches below.
                SmartTermModel.ASmartTermModelObjects.Terminal nModelo = SmartTermModel.ASmartTermModelObjects.GetModel(objModelo.ToString());

                // Non-HIKVISION terminals can share a serial or an address across several rows, so
                // the row is chosen by reader (LeitorAberturaPorta) or input signal
                // (SinalEntrada). The branches are tried in order: serial with reader, serial
                // alone, address with reader, address with signal; with none of them the address
                // query stays.
                if (nModelo != SmartTermModel.ASmartTermModelObjects.Terminal.HIKVISION_DS)
                {
                    if (strNumeroSerie != "" && nLeitor > 0)
                        strSQLTerminal = "SELECT * FROM Terminais WHERE NumeroSerie=@NumeroSerie  AND LeitorAberturaPorta=" + nLeitor;
                    else if (strNumeroSerie != "" && nLeitor == 0)
                        strSQLTerminal = "SELECT * FROM Terminais WHERE NumeroSerie=@NumeroSerie";
                    else if (strEndereco != "" && nLeitor > 0)
                        strSQLTerminal = "SELECT * FROM Terminais WHERE Endereco=@Endereco  AND LeitorAberturaPorta=" + nLeitor;
                    else if (strEndereco != "" && nSinal > 0)
                        strSQLTerminal = "SELECT * FROM Terminais WHERE Endereco=@Endereco  AND SinalEntrada=" + nSinal;
                }

                // All terminal columns are loaded because later steps read many of them from this
                // row.
                DataTable dtTerminal = new DataTable();
                SqlDataAdapter adpTerminal = new SqlDataAdapter(strSQLTerminal, myConn);
                adpTerminal.SelectCommand.Parameters.AddWithValue("@Endereco", strEndereco ?? "");
                adpTerminal.SelectCommand.Parameters.AddWithValue("@NumeroSerie", strNumeroSerie ?? "");
                adpTerminal.Fill(dtTerminal);

                // When the filters match no row, the message names the address if one was sent,
                // otherwise the serial number and reader.
                if (dtTerminal.Rows.Count == 0)
                {
                    if (strEndereco != "")
                        obResultado.strMensagem = "Terminal com o endereço " + strEndereco + " não existe!";
                    else
                        obResultado.strMensagem = "Terminal com o nº série " + strNumeroSerie + " e leitor " + nLeitor + " não existe!";

                    return obResultado;
                }

                // TipoMarcacao chooses whether the read is evaluated at all; a null value counts
                // as 0.
                int nTipoMarcacao = (dtTerminal.Rows[0]["TipoMarcacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["TipoMarcacao"]));

                switch (nTipoMarcacao)
                {
                    // Types 0 to 2 skip evaluation: the result keeps its invalid defaults, and
                    // only the terminal data is filled in below.
                    case 0:
                    case 1:
                    case 2:
                        break;
                    // Type 3 evaluates the read, with the path chosen by terminal model; models
                    // not listed here leave the result at its defaults.
                    case 3:
                        {
                            switch (nModelo)
                            {
                                case SmartTermModel.ASmartTermModelObjects.Terminal.URANO_700_ETHERNET:
                                    {
                                        // On URANO_700_ETHERNET a positive signal number means the
                                        // read came from an input signal, and the terminal's
                                        // SinalEntradaTipo says what that signal does.
                                        if (nSinal > 0)
                                        {
                                            int nSinalEntradaTipo = (dtTerminal.Rows[0]["SinalEntradaTipo"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["SinalEntradaTipo"]));

                                            // Type 0 does nothing; type 1 marks a pass (recorded
                                            // but not opening the door) and evaluates the code;
                                            // type 2 starts new capacity counts for every
                                            // controlled zone.
                                            switch (nSinalEntradaTipo)
                                            {
                                                case 0: //Sem ação no relé
                                                    break;
                                                case 1: //Passagem
                                                    obResultado.bPassagem = true;
                                                    OnProcessarTicket(myConn, ref obResultado, dtTerminal.Rows[0]);
                                                    break;
                                                case 2: //Novas Lotações
                                                    OnNovasLotacoes(myConn, ref obResultado, dtTerminal.Rows[0]);
                                                    break;
                                            }
                                        }
                                        else
                                            OnProcessarTicket(myConn, ref obResultado, dtTerminal.Rows[0]);
                                        break;
                                    }
                                // These models always evaluate the code with no pass flag, so a
                                // valid read both opens the door and is recorded.
                                case SmartTermModel.ASmartTermModelObjects.Terminal.URANO_Q3_ETHERNET:
                                case SmartTermModel.ASmartTermModelObjects.Terminal.EURANO_LINK:
                                case SmartTermModel.ASmartTermModelObjects.Terminal.EURANO_LINK_PLUS:
                                    {
                                        OnProcessarTicket(myConn, ref obResultado, dtTerminal.Rows[0]);
                                        break;
                                    }
                                // With VerificarPassagens on, reader 2 sets bPassagem false (the
                                // door opens but the IN_/OUT_ methods record nothing) and any
                                // other reader sets it true (recorded without opening); with it
                                // off bPassagem stays null, meaning open and record.
                                case SmartTermModel.ASmartTermModelObjects.Terminal.HIKVISION_DS:
                                    {
                                        if (dtTerminal.Rows[0]["VerificarPassagens"] != System.DBNull.Value && Convert.ToBoolean(dtTerminal.Rows[0]["VerificarPassagens"]))
                                        {
                                            obResultado.bPassagem = (nLeitor == 2 ? false : true);
                                            OnProcessarTicket(myConn, ref obResultado, dtTerminal.Rows[0]);
                                        }
                                        else
                                            OnProcessarTicket(myConn, ref obResultado, dtTerminal.Rows[0]);
                                        break;
                                    }
                            }

                            break;
                        }
                    // Type 4 is evaluated only for EURANO_LINK_L terminals; other models keep the
                    // defaults.
                    case 4:
                        {
                            if (nModelo == SmartTermModel.ASmartTermModelObjects.Terminal.EURANO_LINK_L)
                                OnProcessarTicket(myConn, ref obResultado, dtTerminal.Rows[0]);

                            break;
                        }
                }

                // The terminal snapshot is always rebuilt from the row, whatever the outcome, so
                // the caller learns which relay and timing to use.
                obResultado.obTerminal = new SmartTermModel.ATerminal()
                {
                    IDTerminal = (dtTerminal.Rows[0]["IDTerminal"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["IDTerminal"])),
                    Nome = (dtTerminal.Rows[0]["Nome"] == System.DBNull.Value ? "" : dtTerminal.Rows[0]["Nome"].ToString()),
                    Modelo = (dtTerminal.Rows[0]["Modelo"] == System.DBNull.Value ? "" : dtTerminal.Rows[0]["Modelo"].ToString()),
                    Porta = (dtTerminal.Rows[0]["Porta"] == System.DBNull.Value ? "" : dtTerminal.Rows[0]["Porta"].ToString()),
                    Endereco = (dtTerminal.Rows[0]["Endereco"] == System.DBNull.Value ? "" : dtTerminal.Rows[0]["Endereco"].ToString()),
                    NumeroSerie = (dtTerminal.Rows[0]["NumeroSerie"] == System.DBNull.Value ? "" : dtTerminal.Rows[0]["NumeroSerie"].ToString()),
                    CodigoRegisto = (dtTerminal.Rows[0]["CodigoRegisto"] == System.DBNull.Value ? "" : dtTerminal.Rows[0]["CodigoRegisto"].ToString()),
                    Grupo = (dtTerminal.Rows[0]["Grupo"] == System.DBNull.Value ? "" : dtTerminal.Rows[0]["Grupo"].ToString()),
                    Comunicacao = (dtTerminal.Rows[0]["Comunicacao"] == System.DBNull.Value ? "Ethernet" : dtTerminal.Rows[0]["Comunicacao"].ToString()),
                    TipoRecolha = (dtTerminal.Rows[0]["TipoRecolha"] == System.DBNull.Value ? 3 : Convert.ToInt32(dtTerminal.Rows[0]["TipoRecolha"])),
                    Marcacoes = (dtTerminal.Rows[0]["Marcacoes"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["Marcacoes"])),
                    TipoMarcacao = (dtTerminal.Rows[0]["TipoMarcacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["TipoMarcacao"])),
                    TempoAberturaPorta = (dtTerminal.Rows[0]["TempoAberturaPorta"] == System.DBNull.Value ? 5 : Convert.ToInt32(dtTerminal.Rows[0]["TempoAberturaPorta"])),
                    ReleAberturaPorta = (dtTerminal.Rows[0]["ReleAberturaPorta"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["ReleAberturaPorta"])),
                    LeitorAberturaPorta = (dtTerminal.Rows[0]["LeitorAberturaPorta"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["LeitorAberturaPorta"])),
                    IDZonaAcesso = (dtTerminal.Rows[0]["IDZonaAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["IDZonaAcesso"])),
                    SinalEntrada = (dtTerminal.Rows[0]["SinalEntrada"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["SinalEntrada"])),
                    SinalEntradaTipo = (dtTerminal.Rows[0]["SinalEntradaTipo"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["SinalEntradaTipo"])),
                };

                // When the read was judged an exit, the exit relay replaces the normal relay, but
                // only if ReleAberturaPortaSaida is set on the terminal.
                if (obResultado.bSaida && dtTerminal.Rows[0]["ReleAberturaPortaSaida"] != System.DBNull.Value)
                    obResultado.obTerminal.ReleAberturaPorta = (dtTerminal.Rows[0]["ReleAberturaPortaSaida"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtTerminal.Rows[0]["ReleAberturaPortaSaida"]));
            }
            catch (Exception e)
            {
                // Any failure is logged, and the full exception text replaces the message sent
                // back to the terminal.
                ASmartProcessorObjects.WriteErrorInLog("Processar: " + e.ToString());
                obResultado.strMensagem = e.ToString();
            }
            finally
            {
                myConn.Close();
            }

            return obResultado;
        }

        /// <summary>Processa uma leitura</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        private static void OnProcessarTicket(SqlConnection myConn, ref SmartTermModel.AResultado ea, DataRow rowTerminal)
        {
            // Exceptions are caught here, so a failure in any branch ends with the exception text
            // as the message and leaves the other result fields as they stood.
            try
            {
                // Runs before the branches below, which fetch their terminal messages through
                // GetString.
                ASmartProcessorObjects.InitialiseResources();

                DataTable dtPlano = new DataTable();
                DataTable dt = new DataTable();

                // Employees (Autorizados) are checked first, so a card registered both as an
                // employee and as a client is always handled as an employee.
                SqlDataAdapter adpAutorizados = new SqlDataAdapter("SELECT IDAutorizado,Nome,IDEntidade,Cartao,Fotografia,Numero,IDHorario FROM Autorizados WHERE (Cartao = @Cartao)", myConn);
                adpAutorizados.SelectCommand.Parameters.AddWithValue("@Cartao", ea.strCodigo ?? "");
                adpAutorizados.Fill(dt);

                // Any matching employee row decides the event type; only the first row is used
                // later.
                if (dt.Rows.Count > 0)
                    ea.eTipoEvento = SmartTermModel.TipoEvento.Funcionario;
                else
                {
                    // Loads every plan line of the client holding this card, with client, tariff
                    // and title-type columns; title types flagged NaoValidarAcessos are excluded.
                    // One row per plan line means a client with several plans yields several rows.
                    SqlDataAdapter adpPlanos = new SqlDataAdapter(@"SELECT dbo.Clientes.ValidadeCartao, dbo.Clientes.IDEntidade, dbo.Clientes.Numero, dbo.Clientes.Nome, dbo.Clientes.Fotografia, dbo.Clientes.DataNascimento, dbo.Tarifas.Ativa AS PlanoAtivo, 
                         dbo.ClientesTarifas.IDCliente, dbo.ClientesTarifas.IDTarifaLinha, dbo.Tarifas.Descricao, dbo.TiposTitulo.Descricao AS DescricaoTipoTitulo, dbo.TiposTitulo.IDHorario, dbo.TiposTitulo.Periodicidade, dbo.Tarifas.IDRegra, 
                         dbo.TiposTitulo.IDRegra AS IDRegraTipoTitulo, dbo.Clientes.NIF, dbo.Clientes.SepaNIB, dbo.Clientes.SepaDebito, dbo.Clientes.AlargarDiasCortesia, dbo.Clientes.Estado AS EstadoCliente, dbo.TiposTitulo.IDPerfilAcesso, dbo.Clientes.Notas
FROM            dbo.Clientes INNER JOIN
                         dbo.ClientesTarifas ON dbo.Clientes.IDCliente = dbo.ClientesTarifas.IDCliente INNER JOIN
                         dbo.TarifasLinhas ON dbo.ClientesTarifas.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo WHERE (dbo.Clientes.Cartao = @Cartao) AND ISNULL(dbo.TiposTitulo.NaoValidarAcessos,0)=0", myConn);

                    adpPlanos.SelectCommand.Parameters.AddWithValue("@Cartao", ea.strCodigo);
                    adpPlanos.Fill(dtPlano);

                    // With no employee and no plan, the code is treated as a standalone ticket.
                    if (dtPlano.Rows.Count > 0)
                        ea.eTipoEvento = SmartTermModel.TipoEvento.Plano;
                    else
                        ea.eTipoEvento = SmartTermModel.TipoEvento.BilheticaAvulso;
                }

                switch (ea.eTipoEvento)
                {
                    case SmartTermModel.TipoEvento.Funcionario:
                        ea.nIDAutorizado = Convert.ToInt32(dt.Rows[0]["IDAutorizado"]);
                        // The name shown on the terminal is shortened through GetShortName with 20
                        // as the length argument.
                        ea.strNome = ASmartProcessorObjects.GetShortName(dt.Rows[0]["Nome"].ToString(), 20, false);
                        ea.strNumero = dt.Rows[0]["Numero"].ToString();

                        if (!dt.Rows[0]["Fotografia"].Equals(DBNull.Value))
                            ea.byFotografia = (byte[])dt.Rows[0]["Fotografia"];

                        // Decides entry or exit for the employee and writes the access mark.
                        IN_OUT_Funcionario(myConn, rowTerminal, dt.Rows[0], ref ea);

                        break;
                    case SmartTermModel.TipoEvento.Plano:
                        // dtPlano holds every plan line of the client; ProcessarPlanos chooses
                        // which one, if any, grants access.
                        ProcessarPlanos(myConn, dtPlano, rowTerminal, ref ea);

                        break;
                    case SmartTermModel.TipoEvento.BilheticaAvulso:
                        // The ticket path looks the code up in Titulos on its own, including
                        // zero-padded variants.
                        ProcessarBilhetica(myConn, rowTerminal, ref ea);

                        break;
                }
            }
            catch (Exception e)
            {
                // The log prefix names this method so failures in nested calls can be told apart
                // from those caught in Processar.
                ASmartProcessorObjects.WriteErrorInLog("OnProcessarTicket: " + e.ToString());
                ea.strMensagem = e.ToString();
            }
        }

        /// <summary>Processa os planos</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="dtPlano">Dados do plano</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void ProcessarPlanos(SqlConnection myConn, DataTable dtPlano, DataRow rowTerminal, ref SmartTermModel.AResultado ea)
        {
            try
            {
                // Client data comes from the first row; every row of dtPlano belongs to the same
                // client because the query filters on one card.
                ea.strIDCliente = dtPlano.Rows[0]["IDCliente"].ToString();
                ea.strNome = dtPlano.Rows[0]["Nome"].ToString();
                ea.strNumero = dtPlano.Rows[0]["Numero"].ToString();

                if (!dtPlano.Rows[0]["Fotografia"].Equals(DBNull.Value))
                    ea.byFotografia = (byte[])dtPlano.Rows[0]["Fotografia"];

                // 1900-01-01 stands for a missing birth date throughout this method.
                DateTime dtaNascimento = (dtPlano.Rows[0]["DataNascimento"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dtPlano.Rows[0]["DataNascimento"]));

                // The birthday flag compares month and day with today and ignores the placeholder
                // date.
                ea.bAniversario = (dtaNascimento != new DateTime(1900, 1, 1) && dtaNascimento.Month == DateTime.Now.Month && dtaNascimento.Day == DateTime.Now.Day);
                ea.strNotas = (dtPlano.Rows[0]["Notas"] == System.DBNull.Value ? "" : dtPlano.Rows[0]["Notas"].ToString());

                // Courtesy days added per client; they are added to the courtesy days of each
                // plan's rule further down.
                int nAlargarDiasCortesia = (dtPlano.Rows[0]["AlargarDiasCortesia"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtPlano.Rows[0]["AlargarDiasCortesia"]));
                int nEstadoCliente = (dtPlano.Rows[0]["EstadoCliente"] == DBNull.Value ? 0 : Convert.ToInt32(dtPlano.Rows[0]["EstadoCliente"]));

                // Client state 0 (inactive) and 5 (blocked) refuse the read at once; state 4 is
                // handled inside the plan loop, where it suppresses the unpaid-quota outcome.
                switch (nEstadoCliente)
                {
                    case 0:
                        ea.strMensagem = ASmartProcessorObjects.GetString("Cliente_inativo");
                        SetMarcacaoIrregular(myConn, ea, rowTerminal);
                        return;
                    case 5:
                        ea.strMensagem = ASmartProcessorObjects.GetString("Acesso_bloqueado");
                        SetMarcacaoIrregular(myConn, ea, rowTerminal);
                        return;
                }

                // At least one plan line must belong to an active tariff (PlanoAtivo=1); otherwise
                // the read is refused as an inactive plan.
                if (dtPlano.Select("PlanoAtivo=1").Length == 0)
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Plano_inativo");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                // Card expiry: a ValidadeCartao earlier than today refuses the read, while the
                // value 1900-1-1 means no expiry.
                if (dtPlano.Select("ValidadeCartao < '" + DateTime.Now.ToString("yyyy-MM-dd") + "' AND ValidadeCartao<>'1900-1-1'").Length > 0)
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Cartão_fora_de_validade");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }
                // Missing-data warnings share one field and are checked in order NIF, birth date,
                // IBAN, so when several are missing only the last one found is sent.
                if ((dtPlano.Rows[0]["NIF"] == System.DBNull.Value ? "" : dtPlano.Rows[0]["NIF"].ToString()) == "")
                    ea.strAvisoCampoEmFalta = ASmartProcessorObjects.GetString("NIF_por_preencher");

                if (dtaNascimento == new DateTime(1900, 1, 1))
                    ea.strAvisoCampoEmFalta = ASmartProcessorObjects.GetString("Data_de_nascimento_por_preencher");

                // The IBAN warning applies only to clients paying by SEPA debit.
                if (dtPlano.Rows[0]["SepaDebito"] != System.DBNull.Value && Convert.ToBoolean(dtPlano.Rows[0]["SepaDebito"]))
                {
                    if ((dtPlano.Rows[0]["SepaNIB"] == System.DBNull.Value ? "" : dtPlano.Rows[0]["SepaNIB"].ToString()) == "")
                        ea.strAvisoCampoEmFalta = ASmartProcessorObjects.GetString("IBAN_por_preencher");
                }

                // The three rule tables are loaded whole once and then filtered in memory by
                // IDRegra for each plan line.
                DataTable dtt = new DataTable();
                new SqlDataAdapter("SELECT * FROM RegrasAcessos", myConn).Fill(dtt);

                DataTable dtRegrasPermanencia = new DataTable();
                new SqlDataAdapter("SELECT * FROM RegrasPermanencia", myConn).Fill(dtRegrasPermanencia);

                DataTable dtRegrasSaldo = new DataTable();
                new SqlDataAdapter("SELECT * FROM RegrasSaldo", myConn).Fill(dtRegrasSaldo);

                // Extra state used in this method: 6 means the terminal's zone is not in the
                // plan's access profile.
                int iRespostaValidacao = 0;//0-> nenhuma; 1-> OK; 2-> Quotas por pagar

                // Collects the IDTarifaLinha of every plan line that passed the payment checks;
                // the second loop below only considers these.
                ArrayList alPlanosValidos = new ArrayList();

                // Each plan line is checked on its own; a line that fails moves on with continue,
                // and the final outcome is whatever iRespostaValidacao holds after the last line
                // processed.
                foreach (DataRow rowPlano in dtPlano.Rows)
                {
                    // A plan can carry a rule on the tariff and another on the title type; in
                    // every lookup below the title-type rule is read second and wins when both
                    // exist.
                    int nSeqRegra = (rowPlano["IDRegra"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegra"]));
                    int nSeqRegraTipoTitulo = (rowPlano["IDRegraTipoTitulo"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegraTipoTitulo"]));
                    bool bValidar = true;

                    //Validar dias e horas
                    switch (DateTime.Today.DayOfWeek)
                    {
                        // On weekdays a Fator 5 rule holds "start/end" hours; when the current
                        // hour is in [start, end) bValidar is cleared and the zone-profile check
                        // below is skipped. Example: "8/12" skips it from 08:00 to 11:59.
                        case DayOfWeek.Monday:
                        case DayOfWeek.Tuesday:
                        case DayOfWeek.Wednesday:
                        case DayOfWeek.Thursday:
                        case DayOfWeek.Friday:
                            {
                                string strValorHoras = "";

                                if (nSeqRegra > 0)
                                {
                                    DataRow[] dw = dtt.Select("IDRegra=" + nSeqRegra + " AND Fator=5");

                                    if (dw.Length > 0)
                                        strValorHoras = (dw[0]["Valor"] == System.DBNull.Value ? "" : dw[0]["Valor"].ToString());
                                }

                                if (nSeqRegraTipoTitulo > 0)
                                {
                                    DataRow[] dw = dtt.Select("IDRegra=" + nSeqRegraTipoTitulo + " AND Fator=5");

                                    if (dw.Length > 0)
                                        strValorHoras = (dw[0]["Valor"] == System.DBNull.Value ? "" : dw[0]["Valor"].ToString());
                                }

                                // An empty or malformed value does not split into two integers, so
                                // the zone check stays on.
                                string[] arrHoras = strValorHoras.Split('/');

                                int nHInicio, nHfim;

                                if (arrHoras.Length == 2 && int.TryParse(arrHoras[0], out nHInicio) && int.TryParse(arrHoras[1], out nHfim))
                                {
                                    if (DateTime.Now.Hour >= nHInicio && DateTime.Now.Hour < nHfim)
                                        bValidar = false;
                                }
                            }

                            break;
                        // On Saturday any Fator 4 rule clears bValidar, skipping the zone check;
                        // Sunday leaves it on.
                        case DayOfWeek.Saturday:
                            if (nSeqRegra > 0)
                            {
                                DataRow[] dw = dtt.Select("IDRegra=" + nSeqRegra + " AND Fator=4");

                                if (dw.Length > 0)
                                    bValidar = false;
                            }
                            if (nSeqRegraTipoTitulo > 0)
                            {
                                DataRow[] dw = dtt.Select("IDRegra=" + nSeqRegraTipoTitulo + " AND Fator=4");

                                if (dw.Length > 0)
                                    bValidar = false;
                            }

                            break;
                        default:
                            break;
                    }

                    // Only lines with an access profile are checked against the terminal's zone; a
                    // terminal with no zone is checked as zone 0.
                    if (bValidar)
                    {
                        int nIDPerfilAcesso = (rowPlano["IDPerfilAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDPerfilAcesso"]));
                        int nIDZonaAcesso = (rowTerminal["IDZonaAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTerminal["IDZonaAcesso"]));

                        if (nIDPerfilAcesso > 0)
                        {
                            object objVal = new SqlCommand("SELECT TOP 1 IDPerfilAcesso FROM PerfisAcessoZonasAcesso WHERE IDZonaAcesso=" + nIDZonaAcesso + " AND IDPerfilAcesso=" + nIDPerfilAcesso, myConn).ExecuteScalar();
                            if (objVal == null || objVal == System.DBNull.Value)
                            {
                                // The line's profile does not include this zone, so the line is
                                // dropped and 6 is kept as the latest outcome.
                                iRespostaValidacao = 6;

                                continue;
                            }
                        }
                    }

                    // Once an earlier line has validated (state 1), the remaining lines are not
                    // checked.
                    if (iRespostaValidacao == 1)
                        break;

                    // Courtesy days for payments come from the Fator 2 rule, with the title-type
                    // rule overriding the tariff rule.
                    int nValidacao = 0;

                    if (nSeqRegra > 0)
                    {
                        DataRow[] dw = dtt.Select("IDRegra=" + nSeqRegra + " AND Fator=2");

                        if (dw.Length > 0)
                            nValidacao = (dw[0]["Valor"] == System.DBNull.Value ? 0 : Convert.ToInt32(dw[0]["Valor"]));
                    }

                    if (nSeqRegraTipoTitulo > 0)
                    {
                        DataRow[] dw = dtt.Select("IDRegra=" + nSeqRegraTipoTitulo + " AND Fator=2");

                        if (dw.Length > 0)
                            nValidacao = (dw[0]["Valor"] == System.DBNull.Value ? 0 : Convert.ToInt32(dw[0]["Valor"]));
                    }

                    // Client courtesy days are added to the plan's. Example: rule 5 plus client 2
                    // gives 7 days.
                    nValidacao = nValidacao + nAlargarDiasCortesia;

                    // Balance rules are taken from the title-type rule when it has one, otherwise
                    // from the tariff rule.
                    DataRow[] rowsRegrasSaldo = null;

                    if (nSeqRegra > 0)
                        rowsRegrasSaldo = dtRegrasSaldo.Select("IDRegra=" + nSeqRegra);

                    if (nSeqRegraTipoTitulo > 0)
                        rowsRegrasSaldo = dtRegrasSaldo.Select("IDRegra=" + nSeqRegraTipoTitulo);

                    // A plan line with balance rules is pay-per-use: after the optional balance
                    // check it goes straight to IN_OUT_Plano and the payment checks below are
                    // skipped.
                    if (rowsRegrasSaldo != null && rowsRegrasSaldo.Length > 0)
                    {
                        // The balance check runs only on entry-only terminals (Marcacoes 1); an
                        // anticipated-discount rule turns it off.
                        bool bValidarNumeroEntradas = (rowTerminal["Marcacoes"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTerminal["Marcacoes"])) == 1;
                        decimal fPreco = 0;

                        foreach (DataRow rowRegraSaldo in rowsRegrasSaldo)
                        {
                            int nTipoRegra = Convert.ToInt32(rowRegraSaldo["Fator"]);
                            switch (nTipoRegra)
                            {
                                // Value "a/b/c": the price used for the balance check is the third
                                // part, the late price.
                                case 0: //Desconto por Antecipação
                                    {
                                        string[] arrInfoAnteciapacao = rowRegraSaldo["Valor"].ToString().Split('/');
                                        if (arrInfoAnteciapacao.Length == 3)
                                            decimal.TryParse(arrInfoAnteciapacao[2], out fPreco);

                                        bValidarNumeroEntradas = false;
                                        break;
                                    }
                                // Weekday price applies Monday to Friday; the weekend price below
                                // applies on Saturday and Sunday, both judged on the read time.
                                case 1: //Dia de Semana
                                    {
                                        if (ea.dtMarcacao.DayOfWeek != DayOfWeek.Saturday && ea.dtMarcacao.DayOfWeek != DayOfWeek.Sunday)
                                            decimal.TryParse(rowRegraSaldo["Valor"].ToString(), out fPreco);
                                    }
                                    break;
                                case 2: //Sábado
                                    {
                                        if (ea.dtMarcacao.DayOfWeek == DayOfWeek.Saturday || ea.dtMarcacao.DayOfWeek == DayOfWeek.Sunday)
                                            decimal.TryParse(rowRegraSaldo["Valor"].ToString(), out fPreco);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }

                        // Refuses when the client has no balance recorded or less than the day's
                        // price. Example: price 3 and balance 2 gives "Sem_saldo_disponível".
                        if (fPreco > 0 && bValidarNumeroEntradas)
                        {
                            SqlCommand cmdSaldo = new SqlCommand("SELECT Saldo FROM Clientes WHERE IDCliente=@IDCliente", myConn);
                            cmdSaldo.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                            object objSaldo = cmdSaldo.ExecuteScalar();

                            if (objSaldo == null || objSaldo == System.DBNull.Value)
                            {
                                ea.strMensagem = ASmartProcessorObjects.GetString("Sem_saldo");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                return;
                            }

                            decimal fSaldo = Convert.ToDecimal(objSaldo);

                            if (fSaldo < fPreco)
                            {
                                ea.strMensagem = ASmartProcessorObjects.GetString("Sem_saldo_disponível");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                return;
                            }
                        }

                        // The tariff line must be set before IN_OUT_Plano, because the entry and
                        // exit inserts and the entry counters use ea.nIDTarifaLinha.
                        ea.nIDTarifaLinha = Convert.ToInt32(rowPlano["IDTarifaLinha"]);
                        IN_OUT_Plano(myConn, rowTerminal, rowPlano, dtt, dtRegrasPermanencia, dtRegrasSaldo, ref ea);
                        return;
                    }

                    // Plan description shown on the terminal: tariff description, a pipe, then
                    // title type description.
                    ea.strPlano = (rowPlano["Descricao"] == DBNull.Value ? "" : rowPlano["Descricao"].ToString()) + " | " + (rowPlano["DescricaoTipoTitulo"] == DBNull.Value ? "" : rowPlano["DescricaoTipoTitulo"].ToString());

                    // State 4 starts each line as valid before the payment checks, and in the
                    // checks below it makes an overdue line continue without setting the unpaid
                    // outcome.
                    if (nEstadoCliente == 4)
                        iRespostaValidacao = 1;

                    bool bEntradaFeita = false;

                    DataTable dtValidade = new DataTable();
                    // Looks for a payment whose period covers today; a missing DataInicio or
                    // DataFim is treated as 1900-1-1.
                    SqlDataAdapter adpPagamentos = new SqlDataAdapter("SELECT TOP 1 ISNULL(Pendente,1) AS Pendente, DataInicio, DataFim FROM dbo.ClientesTarifasPagamentos WHERE IDTarifaLinha=@IDTarifaLinha AND IDCliente=@IDCliente AND (ISNULL(DataInicio,'1900-1-1') <= @Data) \r\nAND (ISNULL(DataFim, '1900-1-1') >= @Data)", myConn);

                    adpPagamentos.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", rowPlano["IDTarifaLinha"]);
                    adpPagamentos.SelectCommand.Parameters.AddWithValue("@IDCliente", rowPlano["IDCliente"]);
                    adpPagamentos.SelectCommand.Parameters.AddWithValue("@Data", DateTime.Today.Date);

                    adpPagamentos.Fill(dtValidade);

                    // A covering payment exists; it counts as unpaid (2) unless the client is in
                    // state 4.
                    if (dtValidade.Rows.Count > 0)
                    {
                        if (nEstadoCliente != 4)
                            iRespostaValidacao = 2;

                        // A paid covering payment validates the line immediately and skips the
                        // rest of the checks for it.
                        if (!Convert.ToBoolean(dtValidade.Rows[0]["Pendente"]))
                        {
                            iRespostaValidacao = 1;
                            alPlanosValidos.Add(rowPlano["IDTarifaLinha"]);
                            bEntradaFeita = true;

                            continue;
                        }
                    }

                    if (!bEntradaFeita)
                    {
                        // iniMes is zero here, so dtMesValidacao is today and the query below
                        // repeats the covering-payment lookup.
                        int iniMes = 0;

                        DateTime dtMesValidacao = DateTime.Today.AddMonths(iniMes * (-1));

                        SqlDataAdapter adpPagamentosValidos = new SqlDataAdapter("SELECT TOP 1 ISNULL(Pendente,1) AS Pendente, DataInicio, DataFim FROM dbo.ClientesTarifasPagamentos WHERE IDTarifaLinha=@IDTarifaLinha AND IDCliente=@IDCliente AND (ISNULL(DataInicio,'1900-1-1') <= @Data) \r\nAND (ISNULL(DataFim, '1900-1-1') >= @Data)", myConn);

                        adpPagamentosValidos.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", rowPlano["IDTarifaLinha"]);
                        adpPagamentosValidos.SelectCommand.Parameters.AddWithValue("@IDCliente", rowPlano["IDCliente"]);
                        adpPagamentosValidos.SelectCommand.Parameters.AddWithValue("@Data", dtMesValidacao);

                        // Fill adds rows to dtValidade without clearing it, so rows from the
                        // earlier query stay in place and row 0 is the first one found.
                        adpPagamentosValidos.Fill(dtValidade);

                        //Pagamento não existe este mês: Verificar se existem pagamentos pendentes ou utilizar último pagamento efetuado
                        if (iniMes == 0 && dtValidade.Rows.Count == 0)
                        {
                            // No payment covers today: falls back to the most recent paid payment
                            // that started on or before today, ordered by DataFim.
                            SqlDataAdapter adpPagamentosAnteriores = new SqlDataAdapter("SELECT TOP 1 ISNULL(Pendente,1) AS Pendente, DataInicio, DataFim FROM dbo.ClientesTarifasPagamentos WHERE Pendente=0 AND IDTarifaLinha=@IDTarifaLinha AND\r\nIDCliente=@IDCliente AND (ISNULL(DataInicio,'1900-1-1') <= @Data) ORDER BY DataFim DESC", myConn);

                            adpPagamentosAnteriores.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", rowPlano["IDTarifaLinha"]);
                            adpPagamentosAnteriores.SelectCommand.Parameters.AddWithValue("@IDCliente", rowPlano["IDCliente"]);
                            adpPagamentosAnteriores.SelectCommand.Parameters.AddWithValue("@Data", dtMesValidacao);

                            adpPagamentosAnteriores.Fill(dtValidade);

                            // No paid payment at all: the line gives "no quotas" (0).
                            if (dtValidade.Rows.Count == 0)
                            {
                                iRespostaValidacao = 0;
                                continue;
                            }
                            else
                            {
                                // A previous paid payment counts only while today is within
                                // DataFim plus the courtesy days. Example: DataFim on day D with 5
                                // courtesy days is accepted through D+5 and refused from D+6 as
                                // unpaid.
                                iRespostaValidacao = 1;

                                if (nValidacao >= 0)
                                {
                                    if (DateTime.Now.Date > Convert.ToDateTime(dtValidade.Rows[0]["DataFim"]).AddDays(nValidacao))
                                    {
                                        if (nEstadoCliente == 4)
                                            continue;

                                        iRespostaValidacao = 2;

                                        continue;
                                    }
                                }
                                // A paid payment that starts in the future does not count, and the
                                // line is treated as having no quota.
                                if (Convert.ToDateTime(dtValidade.Rows[0]["DataInicio"]) > DateTime.Now.Date)
                                {
                                    iRespostaValidacao = 0;
                                    continue;
                                }
                            }
                        }

                        if (dtValidade.Rows.Count > 0)
                        {
                            //Quotas em atraso
                            if (iniMes > 0 && Convert.ToBoolean(dtValidade.Rows[0]["Pendente"]))
                            {
                                if (nEstadoCliente == 4)
                                    continue;

                                iRespostaValidacao = 2;
                                continue;
                            }

                            if (iniMes > 0 && nValidacao > 0 && !Convert.ToBoolean(dtValidade.Rows[0]["Pendente"]))
                            {
                                if (DateTime.Now.Date > Convert.ToDateTime(dtValidade.Rows[0]["DataFim"]).AddDays(nValidacao))
                                {
                                    if (nEstadoCliente == 4)
                                        continue;

                                    iRespostaValidacao = 2;
                                    continue;
                                }
                            }

                            //Quotas em cortesia
                            if (iniMes == 0 && Convert.ToBoolean(dtValidade.Rows[0]["Pendente"]))
                            {
                                //Quotas cortesia: Período de dias após inicio da quota
                                if (DateTime.Now.Date > Convert.ToDateTime(dtValidade.Rows[0]["DataInicio"]).AddDays(nValidacao - 1))
                                {
                                    // Courtesy for a pending quota runs from its DataInicio for
                                    // nValidacao days counting the first day. Example: 5 courtesy
                                    // days from day D allow D through D+4; after that the line is
                                    // unpaid unless the client is in state 4.
                                    if (nEstadoCliente == 4)
                                        continue;

                                    iRespostaValidacao = 2;
                                    continue;
                                }
                            }

                            //Quotas em cortesia
                            if (iniMes == 0 && Convert.ToBoolean(dtValidade.Rows[0]["Pendente"]))
                            {
                                //Quotas cortesia: Período de dias após inicio da quota
                                if (DateTime.Now.Date <= Convert.ToDateTime(dtValidade.Rows[0]["DataInicio"]).AddDays(nValidacao - 1))
                                {
                                    // Within the courtesy window the line is valid, but only if no
                                    // older pending quota ended before the first day of this
                                    // month.
                                    iRespostaValidacao = 1;

                                    // Counts pending quotas for this line whose DataFim is before
                                    // the first of the current month; any such quota makes the
                                    // line unpaid.
                                    SqlCommand cmdPagamentos = new SqlCommand("SELECT COUNT(*) FROM ClientesTarifasPagamentos WHERE Pendente=1 AND DataFim < @QuotaValida AND IDTarifaLinha=@IDTarifaLinha AND IDCliente=@IDCliente", myConn);
                                    cmdPagamentos.Parameters.AddWithValue("@QuotaValida", new DateTime(dtMesValidacao.Year, dtMesValidacao.Month, 1));
                                    cmdPagamentos.Parameters.AddWithValue("@IDTarifaLinha", rowPlano["IDTarifaLinha"]);
                                    cmdPagamentos.Parameters.AddWithValue("@IDCliente", rowPlano["IDCliente"]);

                                    if (Convert.ToInt32(cmdPagamentos.ExecuteScalar()) > 0)
                                    {
                                        if (nEstadoCliente == 4)
                                            continue;

                                        iRespostaValidacao = 2;

                                        continue;
                                    }
                                }
                            }

                            if (iniMes > 0 && nValidacao > 0 && !Convert.ToBoolean(dtValidade.Rows[0]["Pendente"]))
                            {
                                if (DateTime.Now.Date <= Convert.ToDateTime(dtValidade.Rows[0]["DataFim"]).AddDays(nValidacao))
                                    iRespostaValidacao = 1;
                            }
                        }

                        // A line that ends in state 1 is added to the valid list.
                        if (iRespostaValidacao == 1)
                        {
                            alPlanosValidos.Add(rowPlano["IDTarifaLinha"]);
                            // Renewal warning when the quota is paid and its DataFim is at most
                            // two days away. Example: DataFim on day D sets the warning from D-2
                            // onward.
                            ea.bAvisoRenovacao = dtValidade.Rows.Count > 0 && !Convert.ToBoolean(dtValidade.Rows[0]["Pendente"]) && Convert.ToDateTime(dtValidade.Rows[0]["DataFim"]).AddDays(-2) <= DateTime.Now.Date;
                        }
                    }
                }

                // ValidarEntradas of the entity of the first plan line decides whether a failed
                // plan may fall back to one of the client's tickets.
                object objValidarEntradas = new SqlCommand("SELECT TOP 1 ValidarEntradas FROM DefinicoesGerais WHERE IDEntidade=" + dtPlano.Rows[0]["IDEntidade"], myConn).ExecuteScalar();

                // No valid line: the outcome of the last line processed picks the message.
                if (alPlanosValidos.Count == 0)
                {
                    switch (iRespostaValidacao)
                    {
                        // Outcome 0 means no quota was found.
                        case 0:
                            {
                                ea.strMensagem = ASmartProcessorObjects.GetString("Cartao_sem_quotas");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);

                                // With ValidarEntradas on, the client's newest ticket of type 'S'
                                // that still has entries left (marks recorded differ from
                                // NumeroEntradas times Saldo) replaces the code.
                                if (objValidarEntradas != null && objValidarEntradas != System.DBNull.Value && Convert.ToBoolean(objValidarEntradas))
                                {
                                    SqlCommand cmdCodigosValidos = new SqlCommand(@"SELECT  TOP 1 dbo.Titulos.Code FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha 
	INNER JOIN  dbo.TiposTitulo ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE (dbo.Titulos.IDCliente = @IDCliente) and dbo.TiposTitulo.Tipo='S' 
AND ((SELECT COUNT(*) AS Expr1  FROM  dbo.MarcacoesAcesso AS a 								
WHERE  (a.IDTitulo = dbo.Titulos.IDTitulo)) <> dbo.TiposTitulo.NumeroEntradas * dbo.Titulos.Saldo) 
ORDER BY dbo.Titulos.IDTitulo DESC", myConn);
                                    cmdCodigosValidos.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                                    object objCodigosValidos = cmdCodigosValidos.ExecuteScalar();

                                    // The read is evaluated again with the ticket code.
                                    // OnProcessarTicket checks employees and client cards first,
                                    // so the code takes the ticket path unless it also matches one
                                    // of those.
                                    if (objCodigosValidos != DBNull.Value && objCodigosValidos != null)
                                    {
                                        ea.strCodigo = objCodigosValidos.ToString();
                                        OnProcessarTicket(myConn, ref ea, rowTerminal);
                                    }
                                }
                                break;
                            }
                        // Outcome 2 means unpaid quotas; the same ticket fallback follows.
                        case 2:
                            ea.strMensagem = ASmartProcessorObjects.GetString("Quotas_por_pagar");
                            SetMarcacaoIrregular(myConn, ea, rowTerminal);

                            if (objValidarEntradas != null && objValidarEntradas != System.DBNull.Value && Convert.ToBoolean(objValidarEntradas))
                            {
                                SqlCommand cmdCodigosValidos = new SqlCommand(@"SELECT  TOP 1 dbo.Titulos.Code FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha 
	INNER JOIN  dbo.TiposTitulo ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE (dbo.Titulos.IDCliente = @IDCliente) and dbo.TiposTitulo.Tipo='S' 
AND ((SELECT COUNT(*) AS Expr1  FROM  dbo.MarcacoesAcesso AS a 								
WHERE  (a.IDTitulo = dbo.Titulos.IDTitulo)) <> dbo.TiposTitulo.NumeroEntradas * dbo.Titulos.Saldo) 
ORDER BY dbo.Titulos.IDTitulo DESC", myConn);
                                cmdCodigosValidos.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                                object objCodigosValidos = cmdCodigosValidos.ExecuteScalar();

                                if (objCodigosValidos != DBNull.Value && objCodigosValidos != null)
                                {
                                    ea.strCodigo = objCodigosValidos.ToString();
                                    OnProcessarTicket(myConn, ref ea, rowTerminal);
                                }
                            }
                            break;
                    }
                }
                else
                {
                    // -1 means a valid line passed its schedule; 0 means the last valid line tried
                    // was outside its schedule.
                    int nResposta = -1;//-1-> No horário;  0-> Fora do horário
                    
                    // Lines are tried in dtPlano order, and the first valid line whose schedule
                    // allows the read is used.
                    foreach (DataRow rowPlano in dtPlano.Rows)
                    {
                        if (alPlanosValidos.Contains(rowPlano["IDTarifaLinha"]))
                        {
                            bool bPassou = false;
                            // The schedule comes from the title type; a line without one passes at
                            // any time.
                            int nIDHorarioTipoPassagem = (rowPlano["IDHorario"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDHorario"]));

                            if (nIDHorarioTipoPassagem > 0)
                            {
                                // Needs a schedule line covering the read time on today's weekday.
                                // The weekday column name is the English DayOfWeek name, such as
                                // Monday, so HorariosLinhas must have columns with those names.
                                object objHorario = new SqlCommand("SELECT TOP 1 dbo.HorariosLinhas.IDHorarioLinha FROM dbo.Horarios INNER JOIN dbo.HorariosLinhas ON dbo.Horarios.IDHorario = dbo.HorariosLinhas.IDHorario \r\n" +
                                    "WHERE (dbo.Horarios.IDHorario = " + nIDHorarioTipoPassagem + ") AND  (dbo.HorariosLinhas.HoraInicio <= '" + ea.dtMarcacao.ToLongTimeString() + "') AND (dbo.HorariosLinhas.HoraFim >= '" + ea.dtMarcacao.ToLongTimeString() + "') AND (dbo.HorariosLinhas." + ea.dtMarcacao.Date.DayOfWeek + "= 1)", myConn).ExecuteScalar();

                                if (objHorario != null && objHorario != System.DBNull.Value)
                                    bPassou = true;
                            }
                            else
                                bPassou = true;

                            // Outside the schedule the next valid line is tried; nResposta ends at
                            // 0 only when none of them passed.
                            if (!bPassou)
                                nResposta = 0;
                            else
                            {
                                nResposta = -1;
                                ea.nIDTarifaLinha = Convert.ToInt32(rowPlano["IDTarifaLinha"]);

                                // Decides entry or exit for this plan line and writes the mark.
                                IN_OUT_Plano(myConn, rowTerminal, rowPlano, dtt, dtRegrasPermanencia, dtRegrasSaldo, ref ea);

                                // Stops here when the door opened or ticket fallback is off for
                                // the entity.
                                if (ea.bAbrirPorta || objValidarEntradas == null || objValidarEntradas == System.DBNull.Value || !Convert.ToBoolean(objValidarEntradas))
                                    break;

                                // Access was not granted on the plan, so the client's newest
                                // ticket with entries left is evaluated instead.
                                SqlCommand cmdCodigosValidos = new SqlCommand("SELECT  TOP 1 dbo.Titulos.Code FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha \r\n" +
                                    "INNER JOIN  dbo.TiposTitulo ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE (dbo.Titulos.IDCliente = @IDCliente) and dbo.TiposTitulo.Tipo='S' \r\n" +
                                    "AND ((SELECT COUNT(*) AS Expr1  FROM  dbo.MarcacoesAcesso AS a 								\r\n" +
                                    "WHERE  (a.IDTitulo = dbo.Titulos.IDTitulo)) <> dbo.TiposTitulo.NumeroEntradas * dbo.Titulos.Saldo) \r\n" +
                                    "ORDER BY dbo.Titulos.IDTitulo DESC", myConn);
                                cmdCodigosValidos.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                                object objCodigosValidos = cmdCodigosValidos.ExecuteScalar();

                                if (objCodigosValidos == DBNull.Value || objCodigosValidos == null)
                                    break;

                                ea.strCodigo = objCodigosValidos.ToString();
                                OnProcessarTicket(myConn, ref ea, rowTerminal);

                                // The nested evaluation has already filled ea, so nothing more is
                                // done here.
                                return;
                            }
                        }
                    }

                    // Reached only when every valid line was outside its schedule; the refusal is
                    // recorded and the ticket fallback is tried once.
                    if (nResposta > -1)
                    {
                        switch (nResposta)
                        {
                            case 0:
                                ea.strMensagem = ASmartProcessorObjects.GetString("Cartão_fora_do_horário");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                break;
                            case 1:
                                ea.strMensagem = ASmartProcessorObjects.GetString("Lotacao_esgotada");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                break;
                            case 3:
                                ea.strMensagem = ASmartProcessorObjects.GetString("Cartão_fora_do_horário");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                break;
                            case 4:
                                ea.strMensagem = ASmartProcessorObjects.GetString("Acesso_nao_permitido");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                break;
                            case 5:
                                ea.strMensagem = ASmartProcessorObjects.GetString("Aula_nao_permitida");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                break;
                            case 6:
                                ea.strMensagem = ASmartProcessorObjects.GetString("Acesso_negado");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                break;
                        }

                        // Same ticket fallback as above: the newest 'S' ticket with entries left
                        // is evaluated again through OnProcessarTicket.
                        if (objValidarEntradas != null && objValidarEntradas != System.DBNull.Value && Convert.ToBoolean(objValidarEntradas))
                        {
                            SqlCommand cmdCodigosValidos = new SqlCommand("SELECT  TOP 1 dbo.Titulos.Code FROM dbo.Titulos INNER JOIN dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha \r\n" +
                                "INNER JOIN  dbo.TiposTitulo ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo WHERE (dbo.Titulos.IDCliente = @IDCliente) and dbo.TiposTitulo.Tipo='S' \r\n" +
                                "AND ((SELECT COUNT(*) AS Expr1  FROM  dbo.MarcacoesAcesso AS a 								\r\n" +
                                "WHERE  (a.IDTitulo = dbo.Titulos.IDTitulo)) <> dbo.TiposTitulo.NumeroEntradas * dbo.Titulos.Saldo) \r\n" +
                                "ORDER BY dbo.Titulos.IDTitulo DESC", myConn);
                            cmdCodigosValidos.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                            object objCodigosValidos = cmdCodigosValidos.ExecuteScalar();

                            if (objCodigosValidos != DBNull.Value && objCodigosValidos != null)
                            {
                                ea.strCodigo = objCodigosValidos.ToString();
                                OnProcessarTicket(myConn, ref ea, rowTerminal);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception text replaces the message; writes already made by the plan steps
                // stay in the database.
                ASmartProcessorObjects.WriteErrorInLog("ProcessarPlanos: " + e.ToString());
                ea.strMensagem = e.ToString();
            }
        }

        /// <summary>Processa a bilhética</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void ProcessarBilhetica(SqlConnection myConn, DataRow rowTerminal, ref SmartTermModel.AResultado ea)
        {
            try
            {
                DataTable dt = new DataTable();
                // Finds the newest ticket matching the code as its IDTitulo, as its Code, or as
                // Code built from the ticket's date and time in yyyyMMddHHmmss digits followed by
                // the read code. Only active tariffs of type 'S' match.
                SqlDataAdapter adpTicket = new SqlDataAdapter(@"SELECT TOP 1 dbo.Titulos.IDTitulo, dbo.Titulos.IDEntidade, dbo.Titulos.Saldo, dbo.Titulos.Eliminado, dbo.Titulos.Data, 
dbo.Titulos.IDTarifaLinha, dbo.Tarifas.ValidadeHoraInicio, dbo.Tarifas.ValidadeHoraFim, dbo.Tarifas.ValidadeDataInicio, dbo.Tarifas.ValidadeDataFim, 
dbo.TiposTitulo.NumeroEntradas, dbo.Tarifas.IDPerfilAcesso, dbo.TiposTitulo.ValidarTerminaisCancela,dbo.Tarifas.IDRegra AS IDRegraTarifa, dbo.TiposTitulo.IDRegra AS IDRegraTipoTitulo, 
dbo.TiposTitulo.IDPerfilAcesso AS IDPerfilAcessoTitulo, dbo.TiposTitulo.ValidadeDias
FROM dbo.TiposTitulo INNER JOIN
                  dbo.TarifasLinhas ON dbo.TiposTitulo.IDTipoTitulo = dbo.TarifasLinhas.IDTipoTitulo LEFT OUTER JOIN
                  dbo.Tarifas ON dbo.TarifasLinhas.IDTarifa = dbo.Tarifas.IDTarifa RIGHT OUTER JOIN
                  dbo.Titulos ON dbo.TarifasLinhas.IDTarifaLinha = dbo.Titulos.IDTarifaLinha WHERE (dbo.Tarifas.Ativa = 1) AND (dbo.Tarifas.Tipo = 'S') 
AND (dbo.Titulos.IDTitulo=@IDTitulo OR dbo.Titulos.Code=@Code OR dbo.Titulos.Code = replace(replace(replace(convert(varchar, Data+Hora,120),'-',''),':',''),' ','') + @Code) ORDER BY IDTitulo DESC", myConn);

                // The code is bound as typed for Code and in upper case for IDTitulo.
                adpTicket.SelectCommand.Parameters.AddWithValue("@Code", ea.strCodigo);
                // Only @Code is changed in the retries below; @IDTitulo keeps the original code.
                adpTicket.SelectCommand.Parameters.AddWithValue("@IDTitulo", ea.strCodigo.ToUpper());
                adpTicket.Fill(dt);

                DataRow rowTicket = null;

                if (dt.Rows.Count > 0)
                    rowTicket = dt.Rows[0];
                else
                {
                    // Not found: retries with the code padded by one, two, then three leading
                    // zeros. Example: "123" is tried as "0123", "00123", "000123".
                    dt = new DataTable();
                    adpTicket.SelectCommand.Parameters["@Code"].Value = "0" + ea.strCodigo;
                    adpTicket.Fill(dt);

                    if (dt.Rows.Count > 0)
                        rowTicket = dt.Rows[0];
                    else
                    {
                        dt = new DataTable();
                        adpTicket.SelectCommand.Parameters["@Code"].Value = "00" + ea.strCodigo;
                        adpTicket.Fill(dt);

                        if (dt.Rows.Count > 0)
                            rowTicket = dt.Rows[0];
                        else
                        {
                            dt = new DataTable();
                            adpTicket.SelectCommand.Parameters["@Code"].Value = "000" + ea.strCodigo;
                            adpTicket.Fill(dt);

                            if (dt.Rows.Count > 0)
                                rowTicket = dt.Rows[0];
                        }
                    }
                }

                // After all four attempts fail, the read is refused as a missing ticket.
                if (rowTicket == null)
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Inválido_Não_existe");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                // A deleted ticket (Eliminado) is refused before any date check.
                if (rowTicket["Eliminado"] != System.DBNull.Value && Convert.ToBoolean(rowTicket["Eliminado"]))
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Inválido_Eliminado");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                // The tariff's date range must include the read date, both ends inclusive; null
                // dates make Convert throw, and the read then ends with the exception text.
                DateTime dVInicio = Convert.ToDateTime(rowTicket["ValidadeDataInicio"]);
                DateTime dVFim = Convert.ToDateTime(rowTicket["ValidadeDataFim"]);
                if (dVInicio > ea.dtMarcacao.Date || dVFim < ea.dtMarcacao.Date)
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Inválido_Datas_da_tarifa");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                // Both hours equal to 1900-01-01 00:00 mean no time limit.
                bool bTodosOsDias = false;

                if (Convert.ToDateTime(rowTicket["ValidadeHoraInicio"]) == new DateTime(1900, 1, 1, 0, 0, 0) && Convert.ToDateTime(rowTicket["ValidadeHoraFim"]) == new DateTime(1900, 1, 1, 0, 0, 0))
                    bTodosOsDias = true;

                // Start and end are built by adding the hours to the tariff dates, so the window
                // runs continuously from the start date and time to the end date and time, not
                // each day. Example: start day D at 09:00 and end day D+2 at 18:00 accept a read
                // on D+1 at 20:00.
                DateTime dVHInicio = Convert.ToDateTime(rowTicket["ValidadeDataInicio"]) + Convert.ToDateTime(rowTicket["ValidadeHoraInicio"]).Subtract(new DateTime(1900, 1, 1));
                DateTime dVHFim = Convert.ToDateTime(rowTicket["ValidadeDataFim"]) + Convert.ToDateTime(rowTicket["ValidadeHoraFim"]).Subtract(new DateTime(1900, 1, 1));

                if (!bTodosOsDias && dVHInicio <= ea.dtMarcacao && dVHFim >= ea.dtMarcacao)
                    bTodosOsDias = true;

                if (!bTodosOsDias)
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Inválido_Horas_da_tarifa");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                // Tickets flagged ValidarTerminaisCancela are accepted only on terminals whose
                // Cancela column is true.
                if (rowTicket["ValidarTerminaisCancela"] != System.DBNull.Value && Convert.ToBoolean(rowTicket["ValidarTerminaisCancela"]))
                {
                    bool bCancela = (rowTerminal["Cancela"] == System.DBNull.Value ? false : Convert.ToBoolean(rowTerminal["Cancela"]));

                    if (!bCancela)
                    {
                        ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Inválido_Cancela");
                        SetMarcacaoIrregular(myConn, ea, rowTerminal);
                        return;
                    }
                }

                // The profile check runs only when the terminal has a zone and the ticket carries
                // at least one profile.
                int nIDZonaAcesso = (rowTerminal["IDZonaAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTerminal["IDZonaAcesso"]));

                if (nIDZonaAcesso > 0)
                {
                    // Both the tariff profile and the title-type profile are gathered; a zone
                    // allowed by either one is enough.
                    List<int> listaPerfis = new List<int>();
                    int nIDPerfilAcessoTarifa = (rowTicket["IDPerfilAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTicket["IDPerfilAcesso"]));

                    if (nIDPerfilAcessoTarifa > 0)
                        listaPerfis.Add(nIDPerfilAcessoTarifa);

                    int nIDPerfilAcessoTipoTitulo = (rowTicket["IDPerfilAcessoTitulo"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTicket["IDPerfilAcessoTitulo"]));

                    if (nIDPerfilAcessoTipoTitulo > 0)
                        listaPerfis.Add(nIDPerfilAcessoTipoTitulo);

                    if (listaPerfis.Count > 0)
                    {
                        // The profile ids are integers joined with commas, for example "IN (4,7)".
                        object objVal = new SqlCommand("SELECT TOP 1 IDPerfilAcesso FROM PerfisAcessoZonasAcesso WHERE IDZonaAcesso=" + nIDZonaAcesso + " AND IDPerfilAcesso IN (" + String.Join(",", listaPerfis) + ")", myConn).ExecuteScalar();
                        if (objVal == null || objVal == System.DBNull.Value)
                        {
                            ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Inválido_Acesso_negado");
                            SetMarcacaoIrregular(myConn, ea, rowTerminal);
                            return;
                        }
                    }
                }

                // Only the access and stay rules are loaded; ticket paths do not use balance
                // rules.
                DataTable dtt = new DataTable();
                new SqlDataAdapter("SELECT * FROM RegrasAcessos", myConn).Fill(dtt);

                DataTable dtRegrasPermanencia = new DataTable();
                new SqlDataAdapter("SELECT * FROM RegrasPermanencia", myConn).Fill(dtRegrasPermanencia);
                // Must be set before IN_OUT_Ticket, because the entry counts and inserts below use
                // ea.strIDTitulo.
                ea.strIDTitulo = rowTicket["IDTitulo"].ToString();

                IN_OUT_Ticket(myConn, rowTerminal, rowTicket, dtt, dtRegrasPermanencia, ref ea);

            }
            catch (Exception e)
            {
                // The message becomes the exception text; checks already passed have written
                // nothing.
                ASmartProcessorObjects.WriteErrorInLog("ProcessarBilhetica: " + e.ToString());
                ea.strMensagem = e.ToString();
            }
        }

        /// <summary>Preenche a entrada/saída do ticket</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowTicket">Dados do ticket</param>
        /// <param name="dtRegrasAcessos">Regras de acesso</param>
        /// <param name="dtRegrasPermanencia">Regras de permanência</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void IN_OUT_Ticket(SqlConnection myConn, DataRow rowTerminal, DataRow rowTicket, DataTable dtRegrasAcessos, DataTable dtRegrasPermanencia, ref SmartTermModel.AResultado ea)
        {
            try
            {
                // Marcacoes chooses the direction: 0 alternates by the last mark, 1 is entry only,
                // 2 is exit only; other values do nothing.
                int nMarcacoes = (rowTerminal["Marcacoes"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTerminal["Marcacoes"]));
                string strUltimaMarcacao = "";

                switch (nMarcacoes)
                {
                    // Automatic mode takes the most recent mark of any type for this ticket, over
                    // every day and zone; only an "EN" turns the read into an exit.
                    case 0: //Automático
                        {
                            // @Data is bound but the query text does not use it.
                            SqlCommand cmdMarcacao = new SqlCommand("SELECT dbo.MarcacoesAcesso.Tipo FROM dbo.MarcacoesAcesso WHERE IDTitulo=@IDTitulo ORDER BY Data DESC, Hora DESC", myConn);
                            cmdMarcacao.Parameters.AddWithValue("@IDTitulo", rowTicket["IDTitulo"]);
                            cmdMarcacao.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                            object objMarcacao = cmdMarcacao.ExecuteScalar();

                            // With no earlier mark the read is an entry.
                            if (objMarcacao != null)
                            {
                                strUltimaMarcacao = objMarcacao.ToString();

                                switch (objMarcacao.ToString())
                                {
                                    case "EN":
                                        OUT_Ticket(myConn, strUltimaMarcacao, rowTerminal, rowTicket, dtRegrasPermanencia, ref ea);
                                        break;
                                    default:
                                        IN_Ticket(myConn, strUltimaMarcacao, rowTerminal, rowTicket, dtRegrasAcessos, ref ea);
                                        break;
                                }
                            }
                            else
                                IN_Ticket(myConn, strUltimaMarcacao, rowTerminal, rowTicket, dtRegrasAcessos, ref ea);

                            break;
                        }
                    // Entry-only terminals pass an empty last mark, so IN_Ticket does not see a
                    // previous type.
                    case 1: //Entrada
                        {
                            IN_Ticket(myConn, strUltimaMarcacao, rowTerminal, rowTicket, dtRegrasAcessos, ref ea);
                            break;
                        }
                    // Exit-only terminals likewise pass an empty last mark.
                    case 2: //Saída
                        {
                            OUT_Ticket(myConn, strUltimaMarcacao, rowTerminal, rowTicket, dtRegrasPermanencia, ref ea);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; ea keeps whatever the inner method set before the
                // failure.
                ASmartProcessorObjects.WriteErrorInLog("IN_OUT_Ticket: " + e.ToString());
            }
        }

        /// <summary>Preenche a entrada do ticket</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="strUltimaMarcacao">Tipo da última marcação do cliente na zona de acesso</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowTicket">Dados do ticket</param>
        /// <param name="dtRegrasAcessos">Regras de acesso</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void IN_Ticket(SqlConnection myConn, string strUltimaMarcacao, DataRow rowTerminal, DataRow rowTicket, DataTable dtRegrasAcessos, ref SmartTermModel.AResultado ea)
        {
            // A ticket without NumeroEntradas allows one entry per unit of Saldo.
            int nEntradasDisponiveis = (rowTicket["NumeroEntradas"] == System.DBNull.Value ? 1 : Convert.ToInt32(rowTicket["NumeroEntradas"]));

            //Assumir contexto de alargar dias de cortesia no plano
            bool bCortesia = false;

            // ValidadeDias counts days from the ticket's Data; 0 or null means no day limit.
            int validadeDias = (rowTicket["ValidadeDias"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTicket["ValidadeDias"]));
            int nSaldo = (rowTicket["Saldo"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTicket["Saldo"]));
            DateTime dtDataTicket = Convert.ToDateTime(rowTicket["Data"]);
            // Cyclic mode reports the entries left after this one back to the terminal.
            bool bModoCiclico = (rowTerminal["AtivarModoCiclico"] != System.DBNull.Value ? Convert.ToBoolean(rowTerminal["AtivarModoCiclico"]) : false);

            // Grouped validation counts entries per zone instead of over the whole ticket.
            bool bValidacaoAgrupada = (rowTerminal["ValidacaoAgrupada"] == System.DBNull.Value ? false : Convert.ToBoolean(rowTerminal["ValidacaoAgrupada"]));
            int nIDZonaAcesso = (rowTerminal["IDZonaAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTerminal["IDZonaAcesso"]));

            // Total entries the ticket allows. Example: NumeroEntradas 2 and Saldo 3 give 6.
            int nVs = nEntradasDisponiveis * nSaldo;

            // Grouped mode: the ticket may enter each zone up to NumeroEntradas times, regardless
            // of Saldo.
            if (bValidacaoAgrupada && nIDZonaAcesso > 0)
            {
                SqlCommand cmdEntradasZonaAcesso = new SqlCommand("SELECT COUNT(*) AS EntradasRegistadas FROM dbo.MarcacoesAcesso WHERE IDTitulo=@IDTitulo AND Tipo='EN' AND IDZonaAcesso=@IDZonaAcesso", myConn);
                cmdEntradasZonaAcesso.Parameters.AddWithValue("@IDTitulo", ea.strIDTitulo);
                cmdEntradasZonaAcesso.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);

                object objEntradasZonaAcesso = cmdEntradasZonaAcesso.ExecuteScalar();

                // Refuses once the entries already recorded in this zone reach NumeroEntradas; the
                // count appears in the message.
                if (!bCortesia && objEntradasZonaAcesso != null && Convert.ToInt32(objEntradasZonaAcesso) >= nEntradasDisponiveis)
                {
                    ea.strMensagem = String.Format(ASmartProcessorObjects.GetString("Bilhete_Inválido_0_Entradas_na_zona_de_acesso"), objEntradasZonaAcesso.ToString());
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                // In grouped mode no remaining figure is reported, so both the message and cyclic
                // mode see 0.
                nVs = 0;
            }
            else
            {
                // Ungrouped mode counts entries of the ticket in every zone.
                SqlCommand cmdEntradas = new SqlCommand("SELECT COUNT(*) AS EntradasRegistadas FROM dbo.MarcacoesAcesso WHERE IDTitulo=@IDTitulo AND Tipo='EN'", myConn);
                cmdEntradas.Parameters.AddWithValue("@IDTitulo", ea.strIDTitulo);

                object objEntradas = cmdEntradas.ExecuteScalar();

                // Entries left before this one. Example: 6 allowed and 4 recorded give 2.
                if (!bCortesia && objEntradas != null)
                    nVs = nVs - Convert.ToInt32(objEntradas);

                // Refuses when recorded entries have reached the total allowed.
                if (!bCortesia && objEntradas != null && Convert.ToInt32(objEntradas) >= (nEntradasDisponiveis * nSaldo))
                {
                    ea.strMensagem = String.Format(ASmartProcessorObjects.GetString("Bilhete_Inválido_0_Entradas"), objEntradas.ToString());
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }
            }

            // The ticket is valid through Data plus ValidadeDias. Example: issued on day D with 3
            // days it is accepted through D+3.
            if (validadeDias > 0)
            {
                if (dtDataTicket.AddDays(validadeDias) < DateTime.Today)
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Inválido_Fora_de_validade");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }
            }

            object objZonaAcessoControlaLotacao = null;

            // Capacity applies only when the terminal has a zone that has ControlarLotacao set.
            if (rowTerminal["IDZonaAcesso"] != System.DBNull.Value)
            {
                //Verificar se a zona de acesso controla a lotação
                objZonaAcessoControlaLotacao = new SqlCommand("SELECT ISNULL(ControlarLotacao,0) FROM ZonasAcesso WHERE IDZonaAcesso=" + rowTerminal["IDZonaAcesso"], myConn).ExecuteScalar();

                if (objZonaAcessoControlaLotacao != null && objZonaAcessoControlaLotacao != System.DBNull.Value && Convert.ToBoolean(objZonaAcessoControlaLotacao))
                {
                    DataTable dtZonasAcessoLotacao = new DataTable();
                    // Reads the latest occupancy row of the zone; with no row at all the capacity
                    // check is skipped.
                    SqlDataAdapter adpZonasAcessoLotacao = new SqlDataAdapter("SELECT TOP 1 Lotacao,Entradas FROM ZonasAcessoLotacao WHERE IDZonaAcesso=@IDZonaAcesso ORDER BY IDZonaAcessoLotacao DESC", myConn);
                    adpZonasAcessoLotacao.SelectCommand.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                    adpZonasAcessoLotacao.Fill(dtZonasAcessoLotacao);

                    if (dtZonasAcessoLotacao.Rows.Count > 0)
                    {
                        int nLotacao = (dtZonasAcessoLotacao.Rows[0]["Lotacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtZonasAcessoLotacao.Rows[0]["Lotacao"]));
                        int nEntradas = (dtZonasAcessoLotacao.Rows[0]["Entradas"] == System.DBNull.Value ? 0 : Convert.ToInt32(dtZonasAcessoLotacao.Rows[0]["Entradas"]));

                        // Refuses when entries have reached capacity. Example: capacity 50 and 50
                        // entries.
                        if (nEntradas >= nLotacao)
                        {
                            ea.strMensagem = ASmartProcessorObjects.GetString("Atingiu_a_lotação_máxima_da_zona_de_acesso");
                            SetMarcacaoIrregular(myConn, ea, rowTerminal);
                            return;
                        }
                    }
                }
            }

            // Counts this entry in the result before the message is built.
            ea.nEntradasEfetuadas++;
            ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Válido_Entrada_Disp") + nVs.ToString();
            // The door opens unless the read is a pass (bPassagem true); a pass is recorded
            // without opening.
            ea.bAbrirPorta = !ea.bPassagem.HasValue || !ea.bPassagem.Value;

            // The mark is written unless bPassagem is false; in that case the door opens and
            // nothing is recorded.
            if (!ea.bPassagem.HasValue || ea.bPassagem.Value)
            {
                if (ea.bPassagem.HasValue && ea.bPassagem.Value)
                    ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Válido_Passagem");

                SqlCommand cmdInserir = new SqlCommand("INSERT INTO MarcacoesAcesso(IDEntidade,IDTitulo,Data,Hora,Codigo,IDTerminal,Tipo,IDZonaAcesso) VALUES(@IDEntidade,@IDTitulo,@Data,@Hora,@Codigo,@IDTerminal,@Tipo,@IDZonaAcesso)", myConn);
                cmdInserir.Parameters.AddWithValue("@IDTitulo", ea.strIDTitulo);
                cmdInserir.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                // Times are stored on the 1900-01-01 base date, with the date kept in a separate
                // Data column; the other inserts in this file follow the same pattern.
                cmdInserir.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
                cmdInserir.Parameters.AddWithValue("@Codigo", ea.strCodigo);
                cmdInserir.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
                cmdInserir.Parameters.AddWithValue("@Tipo", "EN");
                // Uses the zone already read as an integer, so a terminal without a zone records
                // zone 0.
                cmdInserir.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                cmdInserir.Parameters.AddWithValue("@IDEntidade", rowTicket["IDEntidade"]);
                cmdInserir.ExecuteNonQuery();

                // Increments the zone's occupancy and sends the new free count over UDP, only for
                // capacity-controlled zones.
                if (objZonaAcessoControlaLotacao != null && objZonaAcessoControlaLotacao != System.DBNull.Value && Convert.ToBoolean(objZonaAcessoControlaLotacao))
                    UpdateLotacaoEntrada(myConn, Convert.ToInt32(rowTerminal["IDZonaAcesso"]));

                // When an operator entered the read manually, extra entries may be inserted at
                // once; see SetMarcacaoManual.
                SetMarcacaoManual(myConn, ea, nVs, "EN", rowTerminal, rowTicket);
                // Cyclic mode reports the entries still left after this one. Example: nVs 3
                // reports 2.
                if (!ea.nManualIDUtilizador.HasValue && bModoCiclico && (nVs - 1) > 0)
                {
                    int nEntradasDisponiveisModoCiclico = nVs - 1;
                    ea.nModoCiclicoEntradasDisponiveis = nEntradasDisponiveisModoCiclico;
                }
            }
        }

        /// <summary>Preenche a saída do bilhete</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="strUltimaMarcacao">Tipo da última marcação do cliente na zona de acesso</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowTicket">Dados do ticket</param>
        /// <param name="dtRegrasPermanencia">Regras de permanência</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void OUT_Ticket(SqlConnection myConn, string strUltimaMarcacao, DataRow rowTerminal, DataRow rowTicket, DataTable dtRegrasPermanencia, ref SmartTermModel.AResultado ea)
        {
            // Set before any check, so Processar switches to the exit relay even when the exit is
            // refused.
            ea.bSaida = true;

            if (strUltimaMarcacao == "SA")
            {
                ea.strMensagem = ASmartProcessorObjects.GetString("Saída_já_registada");
                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                return;
            }

            ea.strMensagem = ASmartProcessorObjects.GetString("Bilhete_Válido_Saída");
            // Same door and pass rules as on entry: a pass records without opening, bPassagem
            // false opens without recording.
            ea.bAbrirPorta = !ea.bPassagem.HasValue || !ea.bPassagem.Value;

            if (!ea.bPassagem.HasValue || ea.bPassagem.Value)
            {
                if (ea.bPassagem.HasValue && ea.bPassagem.Value)
                    ea.strMensagem = "Bilhete Válido : Passagem";

                SqlCommand cmdInserir = new SqlCommand("INSERT INTO MarcacoesAcesso(IDEntidade,IDTitulo,Data,Hora,Codigo,IDTerminal,Tipo,IDZonaAcesso) VALUES(@IDEntidade,@IDTitulo,@Data,@Hora,@Codigo,@IDTerminal,@Tipo,@IDZonaAcesso)", myConn);
                cmdInserir.Parameters.AddWithValue("@IDTitulo", ea.strIDTitulo);
                cmdInserir.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                cmdInserir.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
                cmdInserir.Parameters.AddWithValue("@Codigo", ea.strCodigo);
                cmdInserir.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
                cmdInserir.Parameters.AddWithValue("@Tipo", "SA");
                cmdInserir.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                cmdInserir.Parameters.AddWithValue("@IDEntidade", rowTicket["IDEntidade"]);
                cmdInserir.ExecuteNonQuery();

                // Remaining entries are counted after the exit is inserted; exits do not change
                // the entry count.
                int iEntradasTicket = (rowTicket["NumeroEntradas"] == System.DBNull.Value ? 1 : Convert.ToInt32(rowTicket["NumeroEntradas"]));
                int iSaldoTicket = (rowTicket["Saldo"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTicket["Saldo"]));

                SqlCommand cmdEntradas = new SqlCommand("SELECT COUNT(*) AS EntradasRegistadas FROM dbo.MarcacoesAcesso WHERE IDTitulo=@IDTitulo AND Tipo='EN'", myConn);
                cmdEntradas.Parameters.AddWithValue("@IDTitulo", ea.strIDTitulo);

                object objEntraradas = cmdEntradas.ExecuteScalar();
                // Example: 2 entries times Saldo 3 with 4 recorded gives 2.
                int nEntradasDisponiveis = iEntradasTicket * iSaldoTicket;

                if (objEntraradas != null)
                    nEntradasDisponiveis = nEntradasDisponiveis - Convert.ToInt32(objEntraradas);

                // Manual reads can insert extra exit marks here, typed "SA".
                SetMarcacaoManual(myConn, ea, nEntradasDisponiveis, "SA", rowTerminal, rowTicket);

                bool bModoCiclico = (rowTerminal["AtivarModoCiclico"] != System.DBNull.Value ? Convert.ToBoolean(rowTerminal["AtivarModoCiclico"]) : false);

                // Reports the remaining entries minus one to cyclic terminals when the read was
                // not manual.
                if (!ea.nManualIDUtilizador.HasValue && bModoCiclico && (nEntradasDisponiveis - 1) > 0)
                {
                    int nEntradasDisponiveisModoCiclico = nEntradasDisponiveis - 1;
                    ea.nModoCiclicoEntradasDisponiveis = nEntradasDisponiveisModoCiclico;
                }
            }
        }

        /// <summary>Preenche a entrada/saída do colaborador</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowAutorizado">Dados do funcionário</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void IN_OUT_Funcionario(SqlConnection myConn, DataRow rowTerminal, DataRow rowAutorizado, ref SmartTermModel.AResultado ea)
        {
            try
            {
                // 0 alternates, 1 is entry only, 2 is exit only; other values write nothing.
                int nMarcacoes = (rowTerminal["Marcacoes"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTerminal["Marcacoes"]));
                string strUltimaMarcacao = "";
                switch (nMarcacoes)
                {
                    case 0:
                        // Takes the employee's most recent mark today in this terminal's zone;
                        // marks from earlier days do not count.
                        SqlCommand cmdMarcacao = new SqlCommand("SELECT TOP 1 dbo.MarcacoesAcesso.Tipo FROM dbo.MarcacoesAcesso WHERE IDAutorizado=@IDAutorizado AND IDZonaAcesso=@IDZonaAcesso AND Data=@Data ORDER BY Data DESC, Hora DESC", myConn);
                        cmdMarcacao.Parameters.AddWithValue("@IDAutorizado", rowAutorizado["IDAutorizado"]);
                        cmdMarcacao.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                        cmdMarcacao.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                        object objMarcacao = cmdMarcacao.ExecuteScalar();

                        // No mark today, or any type other than "EN", makes the read an entry.
                        if (objMarcacao != null && objMarcacao != DBNull.Value)
                        {
                            strUltimaMarcacao = objMarcacao.ToString();

                            switch (objMarcacao.ToString())
                            {
                                case "EN":
                                    OUT_Funcionario(myConn, strUltimaMarcacao, rowTerminal, rowAutorizado, ref ea);
                                    break;
                                default:
                                    IN_Funcionario(myConn, strUltimaMarcacao, rowTerminal, rowAutorizado, ref ea);
                                    break;
                            }
                        }
                        else
                            IN_Funcionario(myConn, strUltimaMarcacao, rowTerminal, rowAutorizado, ref ea);

                        break;
                    // Entry-only terminals pass an empty last mark.
                    case 1:
                        IN_Funcionario(myConn, strUltimaMarcacao, rowTerminal, rowAutorizado, ref ea);
                        break;
                    // Exit-only terminals pass an empty last mark, so the repeated-exit check
                    // never triggers here.
                    case 2:
                        OUT_Funcionario(myConn, strUltimaMarcacao, rowTerminal, rowAutorizado, ref ea);
                        break;
                }
            }
            catch (Exception e)
            {
                ASmartProcessorObjects.WriteErrorInLog("IN_OUT_Funcionario: " + e.ToString());
            }
        }

        /// <summary>Preenche a entrada do colaborador</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="strUltimaMarcacao">Tipo da última marcação do colaborador na zona de acesso</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowAutorizado">Dados do funcionário</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void IN_Funcionario(SqlConnection myConn, string strUltimaMarcacao, DataRow rowTerminal, DataRow rowAutorizado, ref SmartTermModel.AResultado ea)
        {
            try
            {
                DataTable dtHorario = new DataTable();
                // An employee with no schedule may enter at any time.
                int nIDHorario = (rowAutorizado["IDHorario"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowAutorizado["IDHorario"]));

                if (nIDHorario > 0)
                {
                    // Needs a schedule line with both hours set that covers the read time on
                    // today's weekday, whose column is named by the English DayOfWeek name.
                    SqlDataAdapter adp = new SqlDataAdapter("SELECT dbo.HorariosLinhas.IDHorarioLinha FROM dbo.Horarios INNER JOIN dbo.HorariosLinhas ON dbo.Horarios.IDHorario = dbo.HorariosLinhas.IDHorario \r\n" +
    "WHERE (dbo.Horarios.IDHorario = " + nIDHorario + ") AND HoraInicio IS NOT NULL AND HoraFim IS NOT NULL AND (dbo.HorariosLinhas.HoraInicio <= '" + ea.dtMarcacao.ToLongTimeString() + "') AND (dbo.HorariosLinhas.HoraFim >= '" + ea.dtMarcacao.ToLongTimeString() + "') AND (dbo.HorariosLinhas." + ea.dtMarcacao.Date.DayOfWeek + "= 1)", myConn);
                    adp.Fill(dtHorario);
                }

                // A schedule with no covering line refuses the entry as out of schedule.
                if (nIDHorario > 0 && dtHorario.Rows.Count == 0)
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Cartão_fora_do_horário");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                if (strUltimaMarcacao == "EN")
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Entrada_já_registada");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                ea.strMensagem = ASmartProcessorObjects.GetString("Cartão_Válido_Entrada");
                // Same pass rules as for tickets: a pass records without opening, bPassagem false
                // opens without recording.
                ea.bAbrirPorta = !ea.bPassagem.HasValue || !ea.bPassagem.Value;

                if (!ea.bPassagem.HasValue || ea.bPassagem.Value)
                {
                    if (ea.bPassagem.HasValue && ea.bPassagem.Value)
                        ea.strMensagem = ASmartProcessorObjects.GetString("Cartão_Válido_Passagem");

                    // Employee marks fill IDAutorizado and leave IDCliente and IDTitulo out.
                    SqlCommand cmdInserir = new SqlCommand("INSERT INTO MarcacoesAcesso(IDEntidade,IDAutorizado,Data,Hora,Codigo,IDTerminal,Tipo,IDZonaAcesso) VALUES(@IDEntidade,@IDAutorizado,@Data,@Hora,@Codigo,@IDTerminal,@Tipo,@IDZonaAcesso)", myConn);
                    cmdInserir.Parameters.AddWithValue("@IDAutorizado", rowAutorizado["IDAutorizado"]);
                    cmdInserir.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                    cmdInserir.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
                    cmdInserir.Parameters.AddWithValue("@Codigo", ea.strCodigo);
                    cmdInserir.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
                    cmdInserir.Parameters.AddWithValue("@Tipo", "EN");
                    cmdInserir.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                    cmdInserir.Parameters.AddWithValue("@IDEntidade", rowAutorizado["IDEntidade"]);
                    cmdInserir.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ASmartProcessorObjects.WriteErrorInLog("IN_Funcionario: " + e.ToString());
            }
        }

        /// <summary>Preenche a saída do colaborador</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="strUltimaMarcacao">Tipo da última marcação do colaborador na zona de acesso</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowAutorizado">Dados do funcionário</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void OUT_Funcionario(SqlConnection myConn, string strUltimaMarcacao, DataRow rowTerminal, DataRow rowAutorizado, ref SmartTermModel.AResultado ea)
        {
            try
            {
                // Set before the checks so Processar uses the exit relay.
                ea.bSaida = true;

                if (strUltimaMarcacao == "SA")
                {
                    ea.strMensagem = ASmartProcessorObjects.GetString("Saída_já_registada");
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }

                ea.strMensagem = "Cartão Válido   Saída";
                // Exits are not checked against the employee's schedule.
                ea.bAbrirPorta = !ea.bPassagem.HasValue || !ea.bPassagem.Value;

                if (!ea.bPassagem.HasValue || ea.bPassagem.Value)
                {
                    if (ea.bPassagem.HasValue && ea.bPassagem.Value)
                        ea.strMensagem = ASmartProcessorObjects.GetString("Cartão_Válido_Passagem");

                    SqlCommand cmdInserir = new SqlCommand("INSERT INTO MarcacoesAcesso(IDEntidade,IDAutorizado,Data,Hora,Codigo,IDTerminal,Tipo,IDZonaAcesso) VALUES(@IDEntidade,@IDAutorizado,@Data,@Hora,@Codigo,@IDTerminal,@Tipo,@IDZonaAcesso)", myConn);
                    cmdInserir.Parameters.AddWithValue("@IDAutorizado", rowAutorizado["IDAutorizado"]);
                    cmdInserir.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                    cmdInserir.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
                    cmdInserir.Parameters.AddWithValue("@Codigo", ea.strCodigo);
                    cmdInserir.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
                    cmdInserir.Parameters.AddWithValue("@Tipo", "SA");
                    cmdInserir.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                    cmdInserir.Parameters.AddWithValue("@IDEntidade", rowAutorizado["IDEntidade"]);
                    cmdInserir.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ASmartProcessorObjects.WriteErrorInLog("OUT_Funcionario: " + e.Message);
            }
        }

        /// <summary>Preenche a entrada/saída do cliente</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowPlano">Dados do plano</param>
        /// <param name="dtRegrasAcessos">Regras de acesso</param>
        /// <param name="dtRegrasPermanencia">Regras de permanência</param>
        /// <param name="dtRegrasSaldo">Regras de saldo</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void IN_OUT_Plano(SqlConnection myConn, DataRow rowTerminal, DataRow rowPlano, DataTable dtRegrasAcessos, DataTable dtRegrasPermanencia, DataTable dtRegrasSaldo, ref SmartTermModel.AResultado ea)
        {
            try
            {
                // 0 alternates by today's last mark, 1 forces entry, 2 forces exit; other values
                // write nothing.
                int nMarcacoes = (rowTerminal["Marcacoes"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowTerminal["Marcacoes"]));
                string strUltimaMarcacao = "";

                switch (nMarcacoes)
                {
                    case 0:
                        // Takes the client's most recent mark today in this terminal's zone,
                        // across all plan lines.
                        SqlCommand cmdMarcacao = new SqlCommand("SELECT dbo.MarcacoesAcesso.Tipo FROM dbo.MarcacoesAcesso WHERE IDCliente=@IDCliente AND IDZonaAcesso=@IDZonaAcesso AND Data=@Data ORDER BY Data DESC, Hora DESC", myConn);

                        cmdMarcacao.Parameters.AddWithValue("@IDCliente", rowPlano["IDCliente"]);
                        cmdMarcacao.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                        cmdMarcacao.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);

                        object objMarcacao = cmdMarcacao.ExecuteScalar();

                        // ExecuteScalar returns null when there is no row, which starts an entry.
                        if (objMarcacao != null)
                        {
                            strUltimaMarcacao = objMarcacao.ToString();

                            switch (objMarcacao.ToString())
                            {
                                case "EN":
                                    {
                                        OUT_Plano(myConn, strUltimaMarcacao, rowTerminal, rowPlano, dtRegrasSaldo, dtRegrasPermanencia, ref ea);
                                        break;
                                    }
                                default:
                                    {
                                        IN_Plano(myConn, strUltimaMarcacao, rowTerminal, rowPlano, dtRegrasAcessos, dtRegrasSaldo, ref ea);
                                        break;
                                    }
                            }
                        }
                        else
                            IN_Plano(myConn, strUltimaMarcacao, rowTerminal, rowPlano, dtRegrasAcessos, dtRegrasSaldo, ref ea);

                        break;
                    // Forced entry passes an empty last mark, so the repeated-entry test in
                    // IN_Plano does not apply.
                    case 1: //Entrada
                        {
                            IN_Plano(myConn, strUltimaMarcacao, rowTerminal, rowPlano, dtRegrasAcessos, dtRegrasSaldo, ref ea);
                            break;
                        }
                    case 2: //Saída
                        {
                            OUT_Plano(myConn, strUltimaMarcacao, rowTerminal, rowPlano, dtRegrasSaldo, dtRegrasPermanencia, ref ea);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                ASmartProcessorObjects.WriteErrorInLog("IN_OUT_Plano: " + e.ToString());
            }
        }

        /// <summary>Preenche a entrada do cliente</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="strUltimaMarcacao">Tipo da última marcação do cliente na zona de acesso</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowPlano">Dados do plano</param>
        /// <param name="dtRegrasAcessos">Regras de acesso</param>
        /// <param name="dtRegrasSaldo">Regras de saldo</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void IN_Plano(SqlConnection myConn, string strUltimaMarcacao, DataRow rowTerminal, DataRow rowPlano, DataTable dtRegrasAcessos, DataTable dtRegrasSaldo, ref SmartTermModel.AResultado ea)
        {
            // Maximum number of entries in the control period (Fator 0); 0 turns entry counting
            // off.
            int nControloCortesia = 0;
            // Stays 4 (plan period) unless a Fator 3 rule sets day, week or month.
            int nValidarControloEntradas = 4; //0==Sem limite; 1==Diário; 2==Semanal; 3==Mensal; 4==Período do plano
            // Entries allowed per day (Fator 1); above 1 it switches to counting distinct days
            // instead of single entries.
            int nEntradasPermitidasPlanoDia = 0;
            int iPeriodicidade = (rowPlano["Periodicidade"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["Periodicidade"]));
            int nIDEntidade = (rowPlano["IDEntidade"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDEntidade"]));
            int nSeqRegra = (rowPlano["IDRegra"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegra"]));
            int nSeqRegraTipoTitulo = (rowPlano["IDRegraTipoTitulo"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegraTipoTitulo"]));

            // Tariff rules are applied first; title-type rules after them overwrite the same
            // factors.
            if (nSeqRegra > 0)
            {
                foreach (DataRow rowRegraAcesso in dtRegrasAcessos.Select("IDRegra=" + nSeqRegra))
                {
                    int nTipoRegra = Convert.ToInt32(rowRegraAcesso["Fator"]);

                    switch (nTipoRegra)
                    {
                        // Fator 0: entry limit for the period.
                        case 0:
                            {
                                nControloCortesia = Convert.ToInt32(rowRegraAcesso["Valor"]);
                                break;
                            }
                        // Fator 1: entries allowed per day.
                        case 1:
                            {
                                nEntradasPermitidasPlanoDia = Convert.ToInt32(rowRegraAcesso["Valor"]);
                                break;
                            }
                        // Fator 3: period letter; D, S and M map to 1, 2 and 3, and any other
                        // value leaves the current setting.
                        case 3: //Controlar Entradas
                            {
                                switch (rowRegraAcesso["Valor"].ToString())
                                {
                                    case "D": //Dia
                                        nValidarControloEntradas = 1;
                                        break;
                                    case "S": //Semana
                                        nValidarControloEntradas = 2;
                                        break;
                                    case "M": //Mês
                                        nValidarControloEntradas = 3;
                                        break;
                                }

                                break;
                            }
                    }
                }
            }

            if (nSeqRegraTipoTitulo > 0)
            {
                foreach (DataRow rowRegraAcesso in dtRegrasAcessos.Select("IDRegra=" + nSeqRegraTipoTitulo))
                {
                    int nTipoRegra = Convert.ToInt32(rowRegraAcesso["Fator"]);

                    switch (nTipoRegra)
                    {
                        case 0:
                            {
                                nControloCortesia = Convert.ToInt32(rowRegraAcesso["Valor"]);
                                break;
                            }
                        case 1:
                            {
                                nEntradasPermitidasPlanoDia = Convert.ToInt32(rowRegraAcesso["Valor"]);
                                break;
                            }
                        case 3: //Controlar Entradas
                            {
                                switch (rowRegraAcesso["Valor"].ToString())
                                {
                                    case "D": //Dia
                                        nValidarControloEntradas = 1;
                                        break;
                                    case "S": //Semana
                                        nValidarControloEntradas = 2;
                                        break;
                                    case "M": //Mês
                                        nValidarControloEntradas = 3;
                                        break;
                                }

                                break;
                            }
                    }
                }
            }

            // Remaining entries shown on the terminal; stays 0 when no limit applies.
            int nEntradasDisponiveis = 0;

            if (strUltimaMarcacao == "EN")
            {
                ea.strMensagem = ASmartProcessorObjects.GetString("Entrada_já_registada");

                SetMarcacaoIrregular(myConn, ea, rowTerminal);
            }

            // 1900-01-01 means no plan window, and ValidarControloEntradas then counts every entry
            // ever made.
            DateTime _dtInicioValidade = new DateTime(1900, 1, 1);
            DateTime _dtFimValidade = new DateTime(1900, 1, 1);

            // Entry limits are checked only when a Fator 0 rule set a positive limit.
            if (nControloCortesia > 0)
            {
                // The plan-period window comes from the last paid quotas of this tariff line.
                if (nValidarControloEntradas == 4)
                {
                    DataTable dtQuotas = new DataTable();
                    // Takes the last Periodicidade paid quotas, newest first. With Periodicidade
                    // 0, TOP 0 returns nothing and no window is set.
                    SqlDataAdapter adpQuotas = new SqlDataAdapter("SELECT TOP " + iPeriodicidade + " DataInicio,DataFim FROM ClientesTarifasPagamentos WHERE Pendente=0 AND IDTarifaLinha=" + ea.nIDTarifaLinha + " AND IDCliente = @IDCliente ORDER BY DataFim DESC", myConn);
                    adpQuotas.SelectCommand.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                    adpQuotas.Fill(dtQuotas);

                    // The window is set only when exactly Periodicidade quotas were found: from
                    // the oldest quota's DataInicio to the newest quota's DataFim. Example:
                    // Periodicidade 3 with three monthly quotas covers all three months.
                    if (dtQuotas.Rows.Count > 0 && iPeriodicidade == dtQuotas.Rows.Count)
                    {
                        _dtInicioValidade = (dtQuotas.Rows[dtQuotas.Rows.Count - 1]["DataInicio"] == System.DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dtQuotas.Rows[dtQuotas.Rows.Count - 1]["DataInicio"]));
                        _dtFimValidade = (dtQuotas.Rows[0]["DataFim"] == System.DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dtQuotas.Rows[0]["DataFim"]));
                    }
                }

                // At most one entry per day: count single entries in the period.
                if (nEntradasPermitidasPlanoDia <= 1)
                {
                    // The built query contains @IDCliente, @DataInicio and @DataFim as needed; the
                    // out dates are the window that ValidarControloEntradas worked out.
                    SqlCommand cmdMarcacaos = new SqlCommand(ValidarControloEntradas(myConn, DateTime.Now.Date, nIDEntidade, nValidarControloEntradas, out bool bValidarTipoEntrada, "dbo.MarcacoesAcesso", "IDTarifaLinha=" + ea.nIDTarifaLinha + " AND IDCliente = @IDCliente", out DateTime dtInicioControloEntradas, out DateTime dtFimControloEntradas, _dtInicioValidade, _dtFimValidade), myConn);

                    cmdMarcacaos.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                    cmdMarcacaos.Parameters.AddWithValue("@DataInicio", dtInicioControloEntradas.Date);
                    cmdMarcacaos.Parameters.AddWithValue("@DataFim", dtFimControloEntradas.Date);

                    object objMarcacaos = cmdMarcacaos.ExecuteScalar();

                    // Entries already made in the period.
                    ea.nEntradasEfetuadas = Convert.ToInt32(objMarcacaos);

                    // Period type 0 does not limit entries.
                    if (bValidarTipoEntrada)
                    {
                        // Refuses when the limit has been reached; otherwise the remaining figure
                        // discounts the entry being recorded now. Example: limit 8 with 5 used
                        // shows 2.
                        if (nControloCortesia <= ea.nEntradasEfetuadas)
                        {
                            ea.strMensagem = "0 " + ASmartProcessorObjects.GetString("Entradas_disponíveis");
                            SetMarcacaoIrregular(myConn, ea, rowTerminal);
                            return;
                        }
                        else
                            nEntradasDisponiveis = (nControloCortesia - ea.nEntradasEfetuadas - 1);
                    }
                }
                else
                {
                    // Several entries per day allowed: each result row is one day with entries, so
                    // the period limit counts days.
                    SqlCommand cmdEntradas = new SqlCommand(ValidarControloEntradasDia(myConn, DateTime.Now.Date, nIDEntidade, nValidarControloEntradas, out bool bValidarTipoEntrada, "dbo.MarcacoesAcesso", "IDTarifaLinha=" + ea.nIDTarifaLinha + " AND IDCliente = @IDCliente", out DateTime dtInicioControloEntradas, out DateTime dtFimControloEntradas, _dtInicioValidade, _dtFimValidade), myConn);

                    cmdEntradas.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                    cmdEntradas.Parameters.AddWithValue("@DataInicio", dtInicioControloEntradas.Date);
                    cmdEntradas.Parameters.AddWithValue("@DataFim", dtFimControloEntradas.Date);

                    // The query returns one row per date with its count in NumeroRegistos.
                    SqlDataAdapter adp = new SqlDataAdapter(cmdEntradas);
                    DataTable dt = new DataTable();
                    adp.Fill(dt);

                    // Number of days with entries in the period.
                    ea.nEntradasEfetuadas = Convert.ToInt32(dt.Rows.Count);

                    if (bValidarTipoEntrada)
                    {
                        // Once the day limit is reached, further entries are allowed only on a day
                        // already counted and only while that day stays under its per-day
                        // allowance.
                        if (nControloCortesia <= ea.nEntradasEfetuadas)
                        {
                            // Looks for today's row among the grouped results.
                            DataRow[] rowRegistos = dt.Select("Data='" + ea.dtMarcacao.Date.ToString("yyyy-MM-dd") + "'");

                            // Example: limit 8 days with 8 used and 2 per day: a second entry
                            // today is accepted, but a first entry on a new day is refused.
                            if (rowRegistos.Length == 0 || Convert.ToInt32(rowRegistos[0]["NumeroRegistos"]) >= nEntradasPermitidasPlanoDia)
                            {
                                ea.strMensagem = "0 " + ASmartProcessorObjects.GetString("Entradas_disponíveis");
                                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                                return;
                            }
                        }
                        else
                            nEntradasDisponiveis = (nControloCortesia - ea.nEntradasEfetuadas - 1);
                    }
                }
            }

            string strSaldoDisponivel = "";
            // The entry is always written, with the tariff line, and the door always opens; the
            // pass flag is not consulted on plan entries.
            SqlCommand cmdInserirEntrada = new SqlCommand("INSERT INTO MarcacoesAcesso(IDEntidade,IDCliente,IDTarifaLinha,Data,Hora,Codigo,IDTerminal,Tipo,IDZonaAcesso) VALUES(@IDEntidade,@IDCliente,@IDTarifaLinha,@Data,@Hora,@Codigo,@IDTerminal,@Tipo,@IDZonaAcesso)", myConn);
            cmdInserirEntrada.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
            cmdInserirEntrada.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha);
            cmdInserirEntrada.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
            cmdInserirEntrada.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
            cmdInserirEntrada.Parameters.AddWithValue("@Codigo", ea.strCodigo);
            cmdInserirEntrada.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
            cmdInserirEntrada.Parameters.AddWithValue("@Tipo", "EN");
            cmdInserirEntrada.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
            cmdInserirEntrada.Parameters.AddWithValue("@IDEntidade", nIDEntidade);
            cmdInserirEntrada.ExecuteNonQuery();

            // Charges the entry price, if any, and returns the " Saldo:" text appended to the
            // message.
            ProcessarPlanoSaldo(myConn, ea, true, null, null, rowPlano, dtRegrasSaldo, ref strSaldoDisponivel);
            // Counts this entry after the balance step.
            ea.nEntradasEfetuadas++;
            ea.strMensagem = "Cartão Válido : Entrada (Disp:" + (nEntradasDisponiveis).ToString() + ")" + strSaldoDisponivel;
            ea.bAbrirPorta = true;
        }

        /// <summary>Preenche a saída do cliente</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="strUltimaMarcacao">Tipo da última marcação do cliente na zona de acesso</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowPlano">Dados do plano</param>
        /// <param name="dtRegrasSaldo">Regras de saldo</param>
        /// <param name="dtRegrasPermanencia">Regras de permanência</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        private static void OUT_Plano(SqlConnection myConn, string strUltimaMarcacao, DataRow rowTerminal, DataRow rowPlano, DataTable dtRegrasSaldo, DataTable dtRegrasPermanencia, ref SmartTermModel.AResultado ea)
        {
            // Set before the checks, so Processar uses the exit relay.
            ea.bSaida = true;

            if (strUltimaMarcacao == "SA")
            {
                ea.strMensagem = "Cartão Inválido : Saída já registada";
                SetMarcacaoIrregular(myConn, ea, rowTerminal);
                return;
            }

            DataTable dt = new DataTable();
            // Finds today's latest entry on this tariff line; the stay is measured from it.
            SqlDataAdapter adpMarcacaoEntrada = new SqlDataAdapter("SELECT TOP 1 Data, Hora FROM dbo.MarcacoesAcesso WHERE IDTarifaLinha=@IDTarifaLinha AND Data=@Data AND IDCliente=@IDCliente AND Tipo='EN' ORDER BY Hora DESC", myConn);

            adpMarcacaoEntrada.SelectCommand.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
            adpMarcacaoEntrada.SelectCommand.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha);
            adpMarcacaoEntrada.SelectCommand.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);

            adpMarcacaoEntrada.Fill(dt);

            // Maximum stay; null means no limit.
            TimeSpan? nLimite = null;
            // Extra minutes added to the maximum stay.
            TimeSpan nLimiteAdicional = new TimeSpan(0);
            int nSeqRegra = (rowPlano["IDRegra"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegra"]));
            int nSeqRegraTipoTitulo = (rowPlano["IDRegraTipoTitulo"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegraTipoTitulo"]));

            // Tariff rules are applied first, then title-type rules, row by row in table order, so
            // a limit row read after a disabling row sets the limit again.
            if (nSeqRegra > 0)
            {
                foreach (DataRow rowRegraPermanencia in dtRegrasPermanencia.Select("IDRegra=" + nSeqRegra))
                {
                    int nTipoRegra = Convert.ToInt32(rowRegraPermanencia["Fator"]);

                    switch (nTipoRegra)
                    {
                        case 0:
                            // Fator 0 holds the stay limit as "HH:mm"; a value that does not parse
                            // is skipped.
                            if (!DateTime.TryParseExact(rowRegraPermanencia["Valor"].ToString(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtTempoPermanencia))
                                continue;

                            nLimite = new TimeSpan(dtTempoPermanencia.Hour, dtTempoPermanencia.Minute, 0);
                            break;
                        // Fator 2 adds whole minutes to the limit.
                        case 2: //Validação Adicional da Internet
                            nLimiteAdicional = TimeSpan.FromMinutes(Convert.ToInt32(rowRegraPermanencia["Valor"]));
                            break;
                        // Fator 3 drops the limit on Saturday and Sunday.
                        case 3: //Desativada nos Sábados
                            if (ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Saturday || ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Sunday)
                                nLimite = null;

                            break;
                        // Fator 4 drops the limit on Sunday.
                        case 4: //Desativada nos Domingos
                            if (ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Sunday)
                                nLimite = null;
                            break;

                        // Fator 5 drops the limit on Saturday when today's entry came after the
                        // given hour. The parsed "HH:mm" carries today's date, and the entry is
                        // from today, so effectively only times of day are compared.
                        case 5: //Validação Adicional Fim-de-semana
                            if (ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Saturday && DateTime.TryParseExact(rowRegraPermanencia["Valor"].ToString(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtHoraEntradaSabado) && dt.Rows.Count > 0)
                            {
                                DateTime dtHoraEntrada = Convert.ToDateTime(dt.Rows[0]["Data"]);
                                DateTime dtHoraMarcacaoEntrada = Convert.ToDateTime(dt.Rows[0]["Hora"]);

                                if (new DateTime(dtHoraEntrada.Year, dtHoraEntrada.Month, dtHoraEntrada.Day, dtHoraMarcacaoEntrada.Hour, dtHoraMarcacaoEntrada.Minute, 0) > dtHoraEntradaSabado)
                                    nLimite = null;
                            }
                            break;
                    }
                }
            }

            // Title-type rules run after the tariff rules and can override them; the factor
            // meanings are the same.
            if (nSeqRegraTipoTitulo > 0)
            {
                foreach (DataRow rowRegraPermanencia in dtRegrasPermanencia.Select("IDRegra=" + nSeqRegraTipoTitulo))
                {
                    int nTipoRegra = Convert.ToInt32(rowRegraPermanencia["Fator"]);

                    switch (nTipoRegra)
                    {
                        case 0:
                            if (!DateTime.TryParseExact(rowRegraPermanencia["Valor"].ToString(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtTempoPermanenciaTipoTitulo))
                                continue;

                            nLimite = new TimeSpan(dtTempoPermanenciaTipoTitulo.Hour, dtTempoPermanenciaTipoTitulo.Minute, 0); ;
                            break;
                        case 2: //Validação Adicional da Internet
                            nLimiteAdicional = TimeSpan.FromMinutes(Convert.ToInt32(rowRegraPermanencia["Valor"]));
                            break;
                        case 3: //Desativada nos Sábados
                            if (ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Saturday || ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Sunday)
                                nLimite = null;

                            break;
                        case 4: //Desativada nos Domingos
                            if (ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Sunday)
                                nLimite = null;

                            break;
                        case 5: //Validação Adicional Fim-de-semana
                            if (ea.dtMarcacao.Date.DayOfWeek == DayOfWeek.Saturday && DateTime.TryParseExact(rowRegraPermanencia["Valor"].ToString(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtHoraEntradaSabado) && dt.Rows.Count > 0)
                            {
                                DateTime dtHoraEntrada = Convert.ToDateTime(dt.Rows[0]["Data"]);
                                DateTime dtHoraMarcacaoEntrada = Convert.ToDateTime(dt.Rows[0]["Hora"]);

                                if (new DateTime(dtHoraEntrada.Year, dtHoraEntrada.Month, dtHoraEntrada.Day, dtHoraMarcacaoEntrada.Hour, dtHoraMarcacaoEntrada.Minute, 0) > dtHoraEntradaSabado)
                                    nLimite = null;
                            }
                            break;
                    }
                }
            }

            // Limit plus extra minutes, or zero when there is no limit, which disables the
            // duration check. Example: 01:30 plus 15 minutes gives 1:45.
            TimeSpan nLimiteTotal = (nLimite.HasValue ? nLimite.Value + nLimiteAdicional : TimeSpan.Zero);

            // Without an entry today nothing is recorded and the door stays closed.
            if (dt.Rows.Count > 0)
            {
                DateTime dMarcacao = Convert.ToDateTime(dt.Rows[0]["Data"]);
                DateTime hMarcacao = Convert.ToDateTime(dt.Rows[0]["Hora"]);

                // Seconds are dropped on both ends, so the stay is measured in whole minutes.
                DateTime dtMarcacaoEntrada = new DateTime(dMarcacao.Year, dMarcacao.Month, dMarcacao.Day, hMarcacao.Hour, hMarcacao.Minute, 0);
                DateTime dtMarcacaoSaida = new DateTime(ea.dtMarcacao.Date.Year, ea.dtMarcacao.Date.Month, ea.dtMarcacao.Date.Day, ea.dtMarcacao.Hour, ea.dtMarcacao.Minute, 0);

                TimeSpan nDuracao = dtMarcacaoSaida.Subtract(dtMarcacaoEntrada);

                // Refuses when the stay exceeds the limit. Example: limit 1:45, entry 10:00 and
                // exit 11:50 make 1:50, which is refused.
                if (nLimiteTotal.TotalSeconds > 0 && nLimiteTotal < nDuracao)
                {
                    ea.strMensagem = "Saída Inválida: Duração superior ao permitido";
                    SetMarcacaoIrregular(myConn, ea, rowTerminal);
                    return;
                }
                else
                {
                    // Valid exit: the mark is written first, then the balance is updated.
                    string strSaldoDisponivel = "";
                    SqlCommand cmdInserirSaida = new SqlCommand("INSERT INTO MarcacoesAcesso(IDEntidade,IDCliente,IDTarifaLinha,Data,Hora,Codigo,IDTerminal,Tipo,IDZonaAcesso) VALUES(@IDEntidade,@IDCliente,@IDTarifaLinha,@Data,@Hora,@Codigo,@IDTerminal,@Tipo,@IDZonaAcesso)", myConn);
                    cmdInserirSaida.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                    cmdInserirSaida.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha);
                    cmdInserirSaida.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                    cmdInserirSaida.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
                    cmdInserirSaida.Parameters.AddWithValue("@Codigo", ea.strCodigo);
                    cmdInserirSaida.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
                    cmdInserirSaida.Parameters.AddWithValue("@Tipo", "SA");
                    cmdInserirSaida.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                    cmdInserirSaida.Parameters.AddWithValue("@IDEntidade", rowPlano["IDEntidade"]);
                    cmdInserirSaida.ExecuteNonQuery();
                    // The measured stay and the base limit, without the extra minutes, go to the
                    // balance step for the overstay rule and the refund.
                    ProcessarPlanoSaldo(myConn, ea, false, nDuracao, nLimite, rowPlano, dtRegrasSaldo, ref strSaldoDisponivel);
                    ea.strMensagem = "Cartão Válido : Saída" + strSaldoDisponivel;
                    ea.bAbrirPorta = true;
                }
            }
        }

        /// <summary>Processa o saldo do cliente</summary>
        /// <param name="cnBaseDados">Ligação</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        /// <param name="bEntrada">Indica se está a processar uma entrada ou uma saída</param>
        /// <param name="tsDuracao">Duração da permanência para processar a saída</param>
        /// <param name="tsLimitePermanencia">Duração máxima da permanência para processar a saída</param>
        /// <param name="rowPlano">Dados do plano</param>
        /// <param name="dtRegrasSaldo">Regras de saldo</param>
        /// <param name="strSaldoDisponivel">Mensagem de confirmação a enviar para o terminal</param>
        public static void ProcessarPlanoSaldo(SqlConnection cnBaseDados, SmartTermModel.AResultado ea, bool bEntrada, TimeSpan? tsDuracao, TimeSpan? tsLimitePermanencia, DataRow rowPlano, DataTable dtRegrasSaldo, ref string strSaldoDisponivel)
        {
            // Balance rules come from the title type when it has one, otherwise from the tariff,
            // as in ProcessarPlanos.
            int nRegra = (rowPlano["IDRegra"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegra"]));
            int nRegraTipoTitulo = (rowPlano["IDRegraTipoTitulo"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowPlano["IDRegraTipoTitulo"]));
            // With no matching rules the method does nothing and the balance text stays as it was.
            DataRow[] rowRegrasSaldo = null;

            if (nRegra > 0)
                rowRegrasSaldo = dtRegrasSaldo.Select("IDRegra=" + nRegra);

            if (nRegraTipoTitulo > 0)
                rowRegrasSaldo = dtRegrasSaldo.Select("IDRegra=" + nRegraTipoTitulo);

            if (rowRegrasSaldo != null && rowRegrasSaldo.Length > 0)
            {
                // Each applicable rule overwrites the price or, for Fator 3, doubles it, so the
                // rule order decides the result.
                decimal fPreco = 0;

                foreach (DataRow rowRegraSaldo in rowRegrasSaldo)
                {
                    int nTipoRegra = Convert.ToInt32(rowRegraSaldo["Fator"]);
                    switch (nTipoRegra)
                    {
                        // Fator 0 prices exits only. Its value is "early/HH:mm/late": the early
                        // price applies, and after the given hour the late price replaces it.
                        // Example: "2/09:00/3" charges 2 at 08:45 and 3 at 09:30.
                        case 0: //Desconto por Antecipação
                            {
                                if (bEntrada)
                                    continue;

                                string[] arrInfoAnteciapacao = rowRegraSaldo["Valor"].ToString().Split('/');

                                if (arrInfoAnteciapacao.Length != 3)
                                    continue;

                                // decimal.TryParse sets the price to 0 when the text does not
                                // parse.
                                decimal.TryParse(arrInfoAnteciapacao[0], out fPreco);

                                if (!DateTime.TryParseExact(arrInfoAnteciapacao[1], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtHoraLimite))
                                    continue;

                                DateTime dtHoraActual = ea.dtMarcacao;

                                if (dtHoraActual.TimeOfDay > dtHoraLimite.TimeOfDay)
                                    decimal.TryParse(arrInfoAnteciapacao[2], out fPreco);
                            }
                            break;
                        // Fator 1 prices entries from Monday to Friday.
                        case 1: //Dia de Semana
                            {
                                if (!bEntrada || ea.dtMarcacao.DayOfWeek == DayOfWeek.Saturday || ea.dtMarcacao.DayOfWeek == DayOfWeek.Sunday)
                                    continue;

                                decimal.TryParse(rowRegraSaldo["Valor"].ToString(), out fPreco);
                            }
                            break;
                        // Fator 2 prices entries on Saturday and Sunday.
                        case 2: //Sábado
                            {
                                if (!bEntrada || ea.dtMarcacao.DayOfWeek != DayOfWeek.Saturday && ea.dtMarcacao.DayOfWeek != DayOfWeek.Sunday)
                                    continue;

                                decimal.TryParse(rowRegraSaldo["Valor"].ToString(), out fPreco);
                            }
                            break;
                        // Fator 3 doubles the price set by earlier rules when an exit overstayed
                        // the limit; a price of 0 stays 0.
                        case 3: //Debitar em caso de ultrapassar o tempo de permanência
                            {
                                if (bEntrada)
                                    continue;

                                if (!tsDuracao.HasValue || !tsLimitePermanencia.HasValue || tsDuracao.Value <= tsLimitePermanencia.Value)
                                    continue;

                                fPreco *= 2;
                            }
                            break;
                    }
                }

                // The balance is read before any refund.
                SqlCommand cmdSaldo = new SqlCommand("SELECT Saldo FROM Clientes WHERE IDCliente=@IDCliente", cnBaseDados);
                cmdSaldo.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                object objSaldo = cmdSaldo.ExecuteScalar();

                // Short-stay refund: an exit after more than 1 minute and at most
                // _expirationMinutes, with no exit price, credits back the latest charge on this
                // tariff line within the last ten minutes. Example: 2 charged on entry at 10:00
                // and exit at 10:05 add 2 back.
                if (!bEntrada && tsDuracao > new TimeSpan(0, 1, 0) && tsDuracao <= new TimeSpan(0, _expirationMinutes, 0) && fPreco == 0)
                {
                    SqlCommand cmdPreco = new SqlCommand("SELECT TOP 1 Valor FROM ClientesMovimentosSaldo WHERE IDCliente=@IDCliente AND Data=@Data AND IDTarifaLinha=@IDTarifaLinha AND Hora>=@Hora ORDER BY Hora DESC", cnBaseDados);

                    cmdPreco.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                    cmdPreco.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                    cmdPreco.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha);
                    DateTime dtHoraActual = new DateTime(1900, 1, 1);
                    dtHoraActual = dtHoraActual.Add(DateTime.Now.TimeOfDay);
                    // The ten-minute lookback is measured from the server clock, not from the read
                    // time.
                    cmdPreco.Parameters.AddWithValue("@Hora", dtHoraActual.AddMinutes(-10));

                    object objPreco = cmdPreco.ExecuteScalar();

                    if (objPreco != null && objPreco != DBNull.Value)
                    {
                        // The credit is recorded as a '+' movement whose final balance is the
                        // prior balance plus the refunded value.
                        SqlCommand cmdInserirMovimentoSaldo = new SqlCommand("INSERT INTO ClientesMovimentosSaldo(IDCliente,Data,Hora,SaldoAnterior,Valor,Sinal,SaldoFinal,IDTarifaLinha) VALUES(@IDCliente,@Data,@Hora,@SaldoAnterior,@Valor,'+',@SaldoAnterior+@Valor,@IDTarifaLinha)", cnBaseDados);

                        cmdInserirMovimentoSaldo.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                        cmdInserirMovimentoSaldo.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                        cmdInserirMovimentoSaldo.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, ea.dtMarcacao.Hour, ea.dtMarcacao.Minute, 0));
                        cmdInserirMovimentoSaldo.Parameters.AddWithValue("@SaldoAnterior", objSaldo);
                        cmdInserirMovimentoSaldo.Parameters.AddWithValue("@Valor", objPreco);
                        cmdInserirMovimentoSaldo.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha);
                        cmdInserirMovimentoSaldo.ExecuteNonQuery();

                        SqlCommand cmdUpdateSaldo = new SqlCommand("UPDATE Clientes SET Saldo=Saldo+@Valor WHERE IDCliente=@IDCliente", cnBaseDados);
                        cmdUpdateSaldo.Parameters.AddWithValue("@Valor", objPreco);
                        cmdUpdateSaldo.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                        cmdUpdateSaldo.ExecuteNonQuery();
                    }
                }

                // Reread so the charge below starts from the balance after any refund.
                objSaldo = cmdSaldo.ExecuteScalar();
                strSaldoDisponivel = "";

                // A positive price is recorded as a '-' movement and subtracted from the client's
                // balance.
                if (fPreco > 0)
                {
                    SqlCommand cmdInserirMovimentoSaldo = new SqlCommand(@"INSERT INTO ClientesMovimentosSaldo(IDCliente,Data,Hora,SaldoAnterior,Valor,Sinal,SaldoFinal,IDTarifaLinha) 
VALUES(@IDCliente,@Data,@Hora,@SaldoAnterior,@Valor,'-',@SaldoAnterior-@Valor,@IDTarifaLinha)", cnBaseDados);

                    cmdInserirMovimentoSaldo.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                    cmdInserirMovimentoSaldo.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                    cmdInserirMovimentoSaldo.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1, ea.dtMarcacao.Hour, ea.dtMarcacao.Minute, 0));
                    cmdInserirMovimentoSaldo.Parameters.AddWithValue("@SaldoAnterior", objSaldo);
                    cmdInserirMovimentoSaldo.Parameters.AddWithValue("@Valor", fPreco);
                    cmdInserirMovimentoSaldo.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha);
                    cmdInserirMovimentoSaldo.ExecuteNonQuery();

                    SqlCommand cmdUpdateSaldo = new SqlCommand("UPDATE Clientes SET Saldo=Saldo-@Desconto WHERE IDCliente=@IDCliente", cnBaseDados);
                    cmdUpdateSaldo.Parameters.AddWithValue("@Desconto", fPreco);
                    cmdUpdateSaldo.Parameters.AddWithValue("@IDCliente", ea.strIDCliente);
                    cmdUpdateSaldo.ExecuteNonQuery();

                    // The local copy is reduced by the same amount so the message shows the new
                    // balance without another query.
                    objSaldo = Convert.ToDecimal(objSaldo) - fPreco;
                }

                // Balance text appended to the terminal message, with two decimal places.
                strSaldoDisponivel = " Saldo:" + Convert.ToDecimal(objSaldo).ToString("0.00");
            }
        }

        /// <summary>Verifica o tipo de controlo de entradas</summary>
        /// <param name="cnBaseDados">Ligação</param>
        /// <param name="dtData">Data a validar</param>
        /// <param name="nIDEntidade">ID da entidade do cliente</param>
        /// <param name="nTipoEntrada">Tipo de validação das entradas: 0=Sem limite; 1=Dia; 2=Semana; 3=Mês; 4=Período do plano </param>
        /// <param name="bValidarTipoEntrada">Indica se se deve aplicar a validação </param>
        /// <param name="strTabela">Tabela de marcações</param>
        /// <param name="strCampo">Campo a verificar</param>
        /// <param name="dtDataInicio">Data inicial do período</param>
        /// <param name="dtDataFim">Data final do período</param>
        /// <param name="dtValidadeIni">Data inicial do plano</param>
        /// <param name="dtValidadeFim">Data final do plano</param>
        /// <returns>SQL Query</returns>
        private static string ValidarControloEntradas(SqlConnection cnBaseDados, DateTime dtData, int nIDEntidade, int nTipoEntrada, out bool bValidarTipoEntrada, string strTabela, string strCampo, out DateTime dtDataInicio, out DateTime dtDataFim, DateTime dtValidadeIni, DateTime dtValidadeFim)
        {
            // Builds a COUNT of "EN" marks for the period; strCampo is inserted as-is and must
            // bring its own parameters, which the caller binds with @DataInicio and @DataFim.
            bValidarTipoEntrada = true;
            dtDataInicio = dtData;
            dtDataFim = dtData;
            string strSQL = "";

            switch (nTipoEntrada)
            {
                // Type 0 counts everything and clears bValidarTipoEntrada, so the caller applies
                // no limit.
                case 0: //Sem limite
                    strSQL = "SELECT COUNT(*) AS NumeroRegistos FROM " + strTabela + " WHERE " + strCampo + " AND Tipo='EN' AND IDEntidade=" + nIDEntidade;
                    bValidarTipoEntrada = false;
                    break;
                // Type 1 counts entries on the given day only.
                case 1: //Dia
                    strSQL = "SELECT COUNT(*) AS NumeroRegistos FROM " + strTabela + " WHERE Data=@DataInicio AND Tipo='EN' AND " + strCampo + " AND IDEntidade=" + nIDEntidade;
                    break;
                // Type 2 widens the period to the Monday–Sunday week around the day. Example: a
                // Wednesday gives the preceding Monday through the following Sunday.
                case 2: //Semana
                    while (dtDataInicio.DayOfWeek != DayOfWeek.Monday)
                    {
                        dtDataInicio = dtDataInicio.AddDays(-1);
                    }
                    while (dtDataFim.DayOfWeek != DayOfWeek.Sunday)
                    {
                        dtDataFim = dtDataFim.AddDays(1);
                    }

                    strSQL = "SELECT COUNT(*) AS NumeroRegistos FROM " + strTabela + " WHERE Data>=@DataInicio AND Tipo='EN' AND Data<=@DataFim AND " + strCampo + " AND IDEntidade=" + nIDEntidade;
                    break;
                // Type 3 covers the whole calendar month: the first day to the day before the
                // first of the next month.
                case 3: //Mês
                    dtDataInicio = new DateTime(dtDataInicio.Year, dtDataInicio.Month, 1);
                    dtDataFim = dtDataInicio.AddMonths(1).AddDays(-1);
                    strSQL = "SELECT COUNT(*) AS NumeroRegistos FROM " + strTabela + " WHERE Data>=@DataInicio AND Tipo='EN' AND Data<=@DataFim AND " + strCampo + " AND IDEntidade=" + nIDEntidade;
                    break;
                // Type 4 uses the plan window when both ends are set; otherwise it counts every
                // entry of the line.
                case 4: //Período do plano
                    if (dtValidadeIni != new DateTime(1900, 1, 1) && dtValidadeFim != new DateTime(1900, 1, 1))
                    {
                        dtDataInicio = dtValidadeIni;
                        dtDataFim = dtValidadeFim;
                        strSQL = @"SELECT COUNT(*) AS NumeroRegistos FROM " + strTabela + " WHERE " +
                        " Data>=@DataInicio AND Tipo='EN' AND Data<=@DataFim AND " + strCampo + " AND IDEntidade=" + nIDEntidade;
                    }
                    else
                        strSQL = "SELECT COUNT(*) AS NumeroRegistos FROM " + strTabela + " WHERE " + strCampo + " AND Tipo='EN' AND IDEntidade=" + nIDEntidade;

                    break;
            }
            // An unknown type returns an empty string, and the caller's command then fails.
            return strSQL;
        }

        /// <summary>Verifica o tipo de controlo de entradas por dia</summary>
        /// <param name="cnBaseDados">Ligação</param>
        /// <param name="dtData">Data a validar</param>
        /// <param name="nIDEntidade">ID da entidade do cliente</param>
        /// <param name="nTipoEntrada">Tipo de validação das entradas: 0=Sem limite; 1=Dia; 2=Semana; 3=Mês; 4=Período do plano </param>
        /// <param name="bValidarTipoEntrada">Indica se se deve aplicar a validação </param>
        /// <param name="strTabela">Tabela de marcações</param>
        /// <param name="strCampo">Campo a verificar</param>
        /// <param name="dtDataInicio">Data inicial do período</param>
        /// <param name="dtDataFim">Data final do período</param>
        /// <param name="dtValidadeIni">Data inicial do plano</param>
        /// <param name="dtValidadeFim">Data final do plano</param>
        /// <returns>SQL Query</returns>
        private static string ValidarControloEntradasDia(SqlConnection cnBaseDados, DateTime dtData, int nIDEntidade, int nTipoEntrada, out bool bValidarTipoEntrada, string strTabela, string strCampo, out DateTime dtDataInicio, out DateTime dtDataFim, DateTime dtValidadeIni, DateTime dtValidadeFim)
        {
            // Same periods as ValidarControloEntradas, but grouped by Data, so the result has one
            // row per day with its count in NumeroRegistos.
            bValidarTipoEntrada = true;
            dtDataInicio = dtData;
            dtDataFim = dtData;
            string strSQL = "";

            switch (nTipoEntrada)
            {
                // Type 0 still groups by day but turns validation off.
                case 0: //Sem limite
                    strSQL = "SELECT COUNT(*) AS NumeroRegistos, Data FROM " + strTabela + " WHERE " + strCampo + " AND Tipo='EN' AND IDEntidade=" + nIDEntidade + " GROUP BY Data";
                    bValidarTipoEntrada = false;
                    break;
                case 1: //Dia
                    strSQL = "SELECT COUNT(*) AS NumeroRegistos, Data FROM " + strTabela + " WHERE Data=@DataInicio AND Tipo='EN' AND " + strCampo + " AND IDEntidade=" + nIDEntidade + " GROUP BY Data";
                    break;
                case 2: //Semana
                    while (dtDataInicio.DayOfWeek != DayOfWeek.Monday)
                    {
                        dtDataInicio = dtDataInicio.AddDays(-1);
                    }
                    while (dtDataFim.DayOfWeek != DayOfWeek.Sunday)
                    {
                        dtDataFim = dtDataFim.AddDays(1);
                    }

                    // Same Monday-to-Sunday widening as the single-count version.
                    strSQL = "SELECT COUNT(*) AS NumeroRegistos, Data FROM " + strTabela + " WHERE Data>=@DataInicio AND Tipo='EN' AND Data<=@DataFim AND " + strCampo + " AND IDEntidade=" + nIDEntidade + " GROUP BY Data";
                    break;
                case 3: //Mês
                    dtDataInicio = new DateTime(dtDataInicio.Year, dtDataInicio.Month, 1);
                    dtDataFim = dtDataInicio.AddMonths(1).AddDays(-1);
                    strSQL = "SELECT COUNT(*) AS NumeroRegistos, Data FROM " + strTabela + " WHERE Data>=@DataInicio AND Tipo='EN' AND Data<=@DataFim AND " + strCampo + " AND IDEntidade=" + nIDEntidade + " GROUP BY Data";
                    break;
                case 4: //Período do plano
                    if (dtValidadeIni != new DateTime(1900, 1, 1) && dtValidadeFim != new DateTime(1900, 1, 1))
                    {
                        dtDataInicio = dtValidadeIni;
                        dtDataFim = dtValidadeFim;
                        strSQL = @"SELECT COUNT(*) AS NumeroRegistos, Data FROM " + strTabela + " WHERE " +
                        "Data>=@DataInicio AND Tipo='EN' AND Data<=@DataFim AND " + strCampo + " AND IDEntidade=" + nIDEntidade + " GROUP BY Data";
                    }
                    else
                        strSQL = "SELECT COUNT(*) AS NumeroRegistos, Data FROM " + strTabela + " WHERE " + strCampo + " AND Tipo='EN' AND IDEntidade=" + nIDEntidade + " GROUP BY Data";

                    break;
            }
            return strSQL;
        }

        /// <summary>Preenche uma marcação irregular</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        private static void SetMarcacaoIrregular(SqlConnection myConn, SmartTermModel.AResultado ea, DataRow rowTerminal)
        {
            // Records a refused read with the message it received; callers set ea.strMensagem
            // first, because it becomes the Descricao.
            SqlCommand cmdInserirMarcacaoIrregular = new SqlCommand("INSERT INTO MarcacoesIrregulares(IDTerminal,Data,Hora,Codigo,Descricao,IDTarifaLinha,IDCliente,IDAutorizado,IDTitulo) VALUES (@IDTerminal,@Data,@Hora,@Codigo,@Descricao,@IDTarifaLinha,@IDCliente,@IDAutorizado,@IDTitulo)", myConn);
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@Codigo", ea.strCodigo);
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@Descricao", ea.strMensagem);
            // Missing ids are stored as -1 (and "-1" for the string client id) rather than as
            // null.
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha ?? -1);
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@IDCliente", string.IsNullOrEmpty(ea.strIDCliente) ? "-1" : ea.strIDCliente);
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@IDAutorizado", ea.nIDAutorizado ?? -1);
            // Only the ticket id is stored as null when missing.
            cmdInserirMarcacaoIrregular.Parameters.AddWithValue("@IDTitulo", (string.IsNullOrEmpty(ea.strIDTitulo) ? DBNull.Value : (object)ea.strIDTitulo));
            cmdInserirMarcacaoIrregular.ExecuteNonQuery();
        }

        /// <summary>Preenche um registo da tabela UtilizadoresMarcacoes</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        /// <param name="nEntradasDisponiveis">Número de entradas disponíveis</param>
        /// <param name="strTipo">Tipo da marcação (EN/SA)</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        /// <param name="rowTicket">Dados do ticket</param>
        private static void SetMarcacaoManual(SqlConnection myConn, SmartTermModel.AResultado ea, int nEntradasDisponiveis, string strTipo, DataRow rowTerminal, DataRow rowTicket)
        {
            // Applies only to reads entered by an operator and when at least two entries remain,
            // counting the one already inserted.
            if (ea.nManualIDUtilizador.HasValue && (nEntradasDisponiveis - 1) > 0)
            {
                int nEntradasDisponiveisManual = nEntradasDisponiveis - 1;

                if (nEntradasDisponiveisManual > 0)
                {
                    // The operator's requested count caps the extra marks: 1 means none, otherwise
                    // at most the count minus one. Example: 5 left and 3 requested insert 2 extra
                    // marks, 3 in all.
                    if (ea.nManualNumeroEntradas.HasValue)
                    {
                        if (ea.nManualNumeroEntradas.Value == 1)
                            nEntradasDisponiveisManual = 0;
                        else if (nEntradasDisponiveisManual > ea.nManualNumeroEntradas.Value - 1)
                            nEntradasDisponiveisManual = ea.nManualNumeroEntradas.Value - 1;
                    }

                    if (nEntradasDisponiveisManual > 0)
                    {
                        // Each extra mark copies the read's time, terminal and zone, with strTipo
                        // as its type.
                        for (int i = 0; i < nEntradasDisponiveisManual; i++)
                        {
                            ASmartProcessorObjects.WriteErrorInLog(ea.strIDTitulo + " : Registo manual imediato");
                            SqlCommand cmdInserirEntradaAntecipada = new SqlCommand("INSERT INTO MarcacoesAcesso(IDEntidade,IDTitulo,IDTarifaLinha,Data,Hora,Codigo,IDTerminal,Tipo,IDZonaAcesso) VALUES(@IDEntidade,@IDTitulo,@IDTarifaLinha,@Data,@Hora,@Codigo,@IDTerminal,@Tipo,@IDZonaAcesso)", myConn);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@IDTitulo", ea.strIDTitulo);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@IDTarifaLinha", ea.nIDTarifaLinha);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@Data", ea.dtMarcacao.Date);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(ea.dtMarcacao.TimeOfDay));
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@Codigo", ea.strCodigo);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@IDTerminal", rowTerminal["IDTerminal"]);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@Tipo", strTipo);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@IDZonaAcesso", rowTerminal["IDZonaAcesso"]);
                            cmdInserirEntradaAntecipada.Parameters.AddWithValue("@IDEntidade", rowTicket["IDEntidade"]);
                            cmdInserirEntradaAntecipada.ExecuteNonQuery();
                        }
                    }
                    // Logs the operator's action with the server's current time, separate from the
                    // read time.
                    SqlCommand cmdInserirRegistoManual = new SqlCommand("INSERT INTO UtilizadoresMarcacoes(IDUtilizador,Data,Hora,Codigo,Tipo) VALUES(@IDUtilizador,@Data,@Hora,@Codigo,@Tipo)", myConn);
                    cmdInserirRegistoManual.Parameters.AddWithValue("@IDUtilizador", ea.nManualIDUtilizador);
                    cmdInserirRegistoManual.Parameters.AddWithValue("@Data", DateTime.Today.Date);
                    cmdInserirRegistoManual.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(DateTime.Now.TimeOfDay));
                    cmdInserirRegistoManual.Parameters.AddWithValue("@Codigo", ea.strCodigo);
                    cmdInserirRegistoManual.Parameters.AddWithValue("@Tipo", 0);
                    cmdInserirRegistoManual.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Insere um terminal</summary>
        /// <param name="strConn">String de ligação</param>
        /// <param name="strNome">Nome</param>
        /// <param name="strModelo">Modelo</param>
        /// <param name="strPortas">Portas</param>
        /// <param name="strNumeroSerie">Número de série</param>
        /// <param name="strGrupo">Grupo</param>
        /// <param name="strComunicacao">Comunicação</param>
        /// <param name="strEndereco">Endereço</param>
        /// <param name="nTipoRecolha">Tipo de recolha</param>
        /// <returns>String vazia</returns>
        public static string InsertTerminal(string strConn, string strNome, string strModelo, string strPortas, string strNumeroSerie, string strGrupo, string strComunicacao, string strEndereco, int nTipoRecolha)
        {
            // Opens its own connection and closes it in finally.
            SqlConnection myConn = new SqlConnection(strConn);
            try
            {
                myConn.Open();

                SqlCommand cmdInserir = new SqlCommand(@"INSERT INTO Terminais(Nome,Modelo,Porta,NumeroSerie,Endereco,Grupo,Comunicacao,TipoRecolha) 
                                VALUES(@Nome,@Modelo,@Porta,@NumeroSerie,@Endereco,@Grupo,@Comunicacao,@TipoRecolha)", myConn);

                cmdInserir.Parameters.AddWithValue("@Nome", strNome);
                cmdInserir.Parameters.AddWithValue("@Modelo", strModelo);
                cmdInserir.Parameters.AddWithValue("@Porta", strPortas);
                cmdInserir.Parameters.AddWithValue("@NumeroSerie", strNumeroSerie);
                cmdInserir.Parameters.AddWithValue("@Endereco", strEndereco);
                cmdInserir.Parameters.AddWithValue("@Grupo", strGrupo);
                cmdInserir.Parameters.AddWithValue("@Comunicacao", strComunicacao);
                cmdInserir.Parameters.AddWithValue("@TipoRecolha", nTipoRecolha);

                cmdInserir.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Errors are only logged; the method returns "" either way.
                ASmartProcessorObjects.WriteErrorInLog(e.ToString());
            }
            finally
            {
                myConn.Close();
            }

            return "";
        }

        /// <summary>Atualiza um terminal</summary>
        /// <param name="strConn">String de ligação</param>
        /// <param name="_rowTerminal">Dados do terminal</param>
        /// <returns>String vazia ou mensagem de erro</returns>
        public static string UpdateTerminal(string strConn, SmartTermModel.ATerminal _rowTerminal)
        {
            SqlConnection myConn = new SqlConnection(strConn);

            try
            {
                myConn.Open();

                DataTable dt = new DataTable();
                // Reads one row only to learn the table's column names; the SET clause is built
                // from those.
                SqlDataAdapter adpTerminal = new SqlDataAdapter("SELECT TOP 1 * FROM Terminais", myConn);
                adpTerminal.Fill(dt);
                string strSet = "";
                // Every public property of the model whose name matches a column is written back.
                PropertyInfo[] objProperties = _rowTerminal.GetType().GetProperties();

                SqlCommand cmdTerminal = new SqlCommand("", myConn);

                foreach (PropertyInfo item in objProperties)
                {
                    // The key columns IDTerminal and IDTerminalRondas are never updated, and
                    // properties without a matching column are skipped.
                    if (item.Name == "IDTerminal" || item.Name == "IDTerminalRondas" || !dt.Columns.Contains(item.Name))
                        continue;

                    if (strSet != "")
                        strSet += ",";

                    strSet += item.Name + "=@" + item.Name;

                    // Null property values are bound as DBNull so they clear the column.
                    cmdTerminal.Parameters.AddWithValue("@" + item.Name, (item.GetValue(_rowTerminal) == null ? System.DBNull.Value : item.GetValue(_rowTerminal)));

                }

                // If no property matched a column, the SET clause is empty and the command fails,
                // and the exception text is returned.
                cmdTerminal.CommandText = "UPDATE Terminais SET " + strSet + " WHERE IDTerminal=@IDTerminal";
                cmdTerminal.Parameters.AddWithValue("@IDTerminal", _rowTerminal.IDTerminal);
                cmdTerminal.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Returns the exception text instead of throwing; "" means success.
                return e.ToString();
            }
            finally
            {
                myConn.Close();
            }

            return "";
        }

        /// <summary>Remove um terminal</summary>
        /// <param name="strConn">String de ligação</param>
        /// <param name="nIDTerminal">Identificador do terminal</param>
        /// <returns>String vazia ou mensagem de erro</returns>
        public static string DeleteTerminal(string strConn, int nIDTerminal)
        {
            SqlConnection myConn = new SqlConnection(strConn);

            try
            {
                myConn.Open();

                // The id is an int, so it is joined to the statement as a number.
                SqlCommand cmdTerminal = new SqlCommand("DELETE FROM Terminais WHERE IDTerminal=" + nIDTerminal, myConn);
                cmdTerminal.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                return e.ToString();
            }
            finally
            {
                myConn.Close();
            }

            return "";
        }

        /// <summary>Inicia as novas lotações</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="ea">Dados do resultado a enviar para o terminal</param>
        /// <param name="rowTerminal">Dados do terminal</param>
        private static void OnNovasLotacoes(SqlConnection myConn, ref SmartTermModel.AResultado ea, DataRow rowTerminal)
        {
            try
            {
                // Called for a URANO_700 signal of type 2; the message is set before the zones are
                // reset.
                ASmartProcessorObjects.InitialiseResources();

                ea.strMensagem = ASmartProcessorObjects.GetString("Novas_lotações");

                DataTable dtZonas = new DataTable();
                // Only zones that control capacity are reset.
                new SqlDataAdapter(@"SELECT IDZonaAcesso,Lotacao FROM ZonasAcesso WHERE ControlarLotacao=1", myConn).Fill(dtZonas);

                foreach (DataRow rowZona in dtZonas.Rows)
                {
                    int nLotacao = (rowZona["Lotacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowZona["Lotacao"]));
                    int nIDZonaAcesso = (rowZona["IDZonaAcesso"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowZona["IDZonaAcesso"]));

                    // Zones with capacity 0 or null are left untouched.
                    if (nLotacao > 0)
                    {
                        // A new row with zero entries becomes the latest row for the zone, so
                        // IN_Ticket and UpdateLotacaoEntrada start counting from it.
                        SqlCommand cmdInserirZonaAcessoLotacao = new SqlCommand("INSERT INTO ZonasAcessoLotacao(IDZonaAcesso,Data,Hora,Lotacao,Entradas) VALUES(@IDZonaAcesso,@Data,@Hora,@Lotacao,@Entradas)", myConn);

                        cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                        cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Data", DateTime.Now.Date);
                        cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(DateTime.Now.TimeOfDay));
                        cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Lotacao", nLotacao);
                        cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Entradas", 0);
                        cmdInserirZonaAcessoLotacao.ExecuteNonQuery();

                        // Sends the new state to the address given by GetEnderecoLotacao on UDP
                        // port 718.
                        UdpClient udp = new UdpClient();
                        IPEndPoint IP = new IPEndPoint(ASmartProcessorObjects.GetEnderecoLotacao(), 718);
                        // ASCII message "zone|capacity|free places"; after a reset the free places
                        // equal the capacity.
                        byte[] bMensagem = Encoding.ASCII.GetBytes(nIDZonaAcesso + "|" + nLotacao + "|" + nLotacao);
                        udp.Send(bMensagem, bMensagem.Length, IP);
                        udp.Close();
                    }
                }
            }
            catch (Exception e)
            {
                ASmartProcessorObjects.WriteErrorInLog("OnLimparLotacao: " + e.ToString());
                ea.strMensagem = e.ToString();
            }
        }

        /// <summary>Atualiza a lotação de entrada</summary>
        /// <param name="myConn">Ligação</param>
        /// <param name="nIDZonaAcesso">Identificador da zona de acesso</param>
        public static void UpdateLotacaoEntrada(SqlConnection myConn, int nIDZonaAcesso)
        {
            // Increments the zone's latest occupancy row, or creates one when the zone has none.
            object objIDZonaLotacao = new SqlCommand("SELECT TOP 1 IDZonaAcessoLotacao FROM ZonasAcessoLotacao WHERE IDZonaAcesso=" + nIDZonaAcesso + " ORDER BY IDZonaAcessoLotacao DESC", myConn).ExecuteScalar();

            if (objIDZonaLotacao != null && objIDZonaLotacao != DBNull.Value)
            {
                SqlCommand cmdUpdateZonaAcessoLotacao = new SqlCommand("UPDATE ZonasAcessoLotacao SET Entradas=ISNULL(Entradas,0)+1 WHERE IDZonaAcessoLotacao=@IDZonaAcessoLotacao", myConn);
                cmdUpdateZonaAcessoLotacao.Parameters.AddWithValue("@IDZonaAcessoLotacao", objIDZonaLotacao);
                cmdUpdateZonaAcessoLotacao.ExecuteNonQuery();
            }
            else
            {
                // The new row copies the zone's capacity and starts with one entry.
                object objLotacao = new SqlCommand("SELECT TOP 1 Lotacao FROM ZonasAcesso WHERE IDZonaAcesso=" + nIDZonaAcesso, myConn).ExecuteScalar();
                SqlCommand cmdInserirZonaAcessoLotacao = new SqlCommand("INSERT INTO ZonasAcessoLotacao(IDZonaAcesso,Data,Hora,Lotacao,Entradas) VALUES(@IDZonaAcesso,@Data,@Hora,@Lotacao,@Entradas);SELECT SCOPE_IDENTITY()", myConn);

                cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@IDZonaAcesso", nIDZonaAcesso);
                cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Data", DateTime.Now.Date);
                cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Hora", new DateTime(1900, 1, 1).Add(DateTime.Now.TimeOfDay));
                cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Lotacao", objLotacao);
                cmdInserirZonaAcessoLotacao.Parameters.AddWithValue("@Entradas", 1);
                // SCOPE_IDENTITY returns the new row id, used below to read the row back.
                objIDZonaLotacao = cmdInserirZonaAcessoLotacao.ExecuteScalar();
            }

            DataTable dtZonasAcessoLotacao = new DataTable();

            // Reads the row again so the broadcast reflects the stored values.
            SqlDataAdapter adpZonasAcessoLotacao = new SqlDataAdapter(@"SELECT * FROM ZonasAcessoLotacao WHERE IDZonaAcessoLotacao=@IDZonaAcessoLotacao", myConn);
            adpZonasAcessoLotacao.SelectCommand.Parameters.AddWithValue("@IDZonaAcessoLotacao", objIDZonaLotacao);
            adpZonasAcessoLotacao.Fill(dtZonasAcessoLotacao);

            foreach (DataRow rowCapacidadeZonaAcesso in dtZonasAcessoLotacao.Rows)
            {
                int nLotacao = (rowCapacidadeZonaAcesso["Lotacao"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowCapacidadeZonaAcesso["Lotacao"]));
                int nEntradas = (rowCapacidadeZonaAcesso["Entradas"] == System.DBNull.Value ? 0 : Convert.ToInt32(rowCapacidadeZonaAcesso["Entradas"]));
                // Free places = capacity minus entries, never below 0. Example: capacity 50 and 48
                // entries give 2.
                int nNumero = nLotacao - nEntradas;

                if (nNumero < 0)
                    nNumero = 0;

                UdpClient udp = new UdpClient();
                IPEndPoint IP = new IPEndPoint(ASmartProcessorObjects.GetEnderecoLotacao(), 718);
                // Same "zone|capacity|free" message and UDP port 718 as OnNovasLotacoes.
                byte[] bMensagem = Encoding.ASCII.GetBytes(nIDZonaAcesso + "|" + nLotacao + "|" + nNumero);
                udp.Send(bMensagem, bMensagem.Length, IP);
                udp.Close();
            }
        }

        /// <summary>Gera o token de acesso</summary>
        /// <param name="username">Utilizador</param>
        /// <param name="password">Password</param>
        /// <param name="ticks">Data token</param>
        /// <returns>Token</returns>
        public static Token GenerateToken(string username, string password, long ticks)
        {
            // The expected password is the string "SmartTicketWS" followed by today's UTC date as
            // yyyyMMdd, reversed character by character, so it changes at each UTC midnight.
            string hash = new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray());

            // Only the SmartTicketWS user is accepted, and the password is compared without regard
            // to case; anything else returns null.
            if (username == "SmartTicketWS" && password.ToLower().Equals(hash, StringComparison.InvariantCultureIgnoreCase))
            {
                // The HMAC input is "username:ticks".
                string stringHashing = string.Join(":", new string[] { username, ticks.ToString() });
                string hashedPassword = "";
                string strToken = "";

                using (HMAC hmac = HMAC.Create(_alg))
                {
                    // The HMAC key is the salted hash of the expected password, so both the key
                    // and the token change with the UTC date.
                    hmac.Key = Encoding.UTF8.GetBytes(GetHashedPassword(hash));
                    hmac.ComputeHash(Encoding.UTF8.GetBytes(stringHashing));

                    hashedPassword = Convert.ToBase64String(hmac.Hash);
                    strToken = string.Join(":", new string[] { username, ticks.ToString() });
                }

                Token t = new Token();
                // Final token: Base64 of "hmacBase64:username:ticks". The HMAC in Base64 contains
                // no colon, so IsTokenValid can split it into three parts.
                t.strToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(":", new string[] { hashedPassword, strToken })));
                return t;
            }

            // null signals bad credentials to the caller.
            return null;
        }

        /// <summary>Calcula o valor do hash da password</summary>
        /// <param name="password">Password</param>
        /// <returns>Hash da password</returns>
        public static string GetHashedPassword(string password)
        {
            // Hashes "password:salt" with the salt as the HMAC key and returns Base64.
            string saltedPassword = string.Join(":", new string[] { password, _salt });

            using (HMAC hmac = HMAC.Create(_alg))
            {
                hmac.Key = Encoding.UTF8.GetBytes(_salt);
                hmac.ComputeHash(Encoding.UTF8.GetBytes(saltedPassword));

                return Convert.ToBase64String(hmac.Hash);
            }
        }

        /// <summary>Verifica a validade de um token enviado pelo cliente</summary>
        /// <param name="token">Token</param>
        /// <returns>True caso o token seja válido</returns>
        public static bool IsTokenValid(string token)
        {
            bool result = false;

            try
            {
                //Devolve o hash, o username e o tempo em que o token foi gerado 
                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split(':');

                // A valid token decodes to exactly three parts: HMAC, user and ticks.
                if (parts.Length == 3)
                {
                    string hash = parts[0];
                    string user = parts[1];
                    // A bad number or out-of-range ticks throw, and the catch turns that into
                    // false.
                    long ticks = long.Parse(parts[2]);
                    DateTime dt = new DateTime(ticks);

                    //Token tem um tempo de validade de 10 minutos
                    if (!(Math.Abs(((DateTime.Now - dt).TotalMinutes)) > 10))
                    {
                        if (user == "SmartTicketWS")
                        {
                            // Recomputes the day's expected password on the UTC date, so a token
                            // issued before UTC midnight fails afterwards even inside its ten
                            // minutes.
                            string strSenha = new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray());
                            string strToken = AWSSmartTicketServer.GenerateToken(user, strSenha, ticks).strToken;

                            // Valid only when regenerating with the same user and ticks gives
                            // exactly the same string; the ticks must be within ten minutes of
                            // DateTime.Now in either direction. Example: ticks for 12:00 pass from
                            // 11:50 to 12:10.
                            result = (token == strToken);
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>Escreve o ficheiro Trace</summary>
        /// <param name="strText">Texto a ser registado</param>
        /// <returns>Texto</returns>
        public static string WriteErrorLog(string strText)
        {
            // The folder is created on first use.
            if (!Directory.Exists(@"C:\Windows\Temp\SmartTicketWS"))
                Directory.CreateDirectory(@"C:\Windows\Temp\SmartTicketWS");

            System.Diagnostics.Trace.WriteLine(strText);

            // One log file per day, named yyyy_MM_dd.log, appended to.
            String strFicheiro = @"C:\Windows\Temp\SmartTicketWS\" + DateTime.Now.ToString("yyyy_MM_dd") + ".log";

            try
            {
                // Write failures are swallowed, and the text is still returned to the caller.
                StreamWriter vStreamWriter = new StreamWriter(strFicheiro, true);
                vStreamWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " : " + strText);
                vStreamWriter.Flush();
                vStreamWriter.Close();
            }
            catch (Exception)
            {
            }

            return strText;
        }
    }
}
