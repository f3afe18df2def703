/*
 * Reads rows from the Utilizadores, Terminais, TerminaisRondas and ZonasAcesso tables into lists
 * of model objects, inserts, updates or deletes Terminais rows, and shortens person names to a
 * length limit with optional accent removal. The readers take either a connection string or an
 * existing SqlConnection, plus in some cases a filter clause, and map DBNull to fixed per-column
 * defaults instead of null. The writers open their own connection from a string and close it in a
 * finally block. They report their outcome as a string: empty on success, a message or the
 * exception text otherwise. The methods share no state and can be called in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;

namespace SmartTermModel
{
    public partial class ABraredexTime
    {
        /// <summary>
        /// Returns the name unchanged when, after dropping the "da"/"de" words, it fits in
        /// nTamanhoMaximo characters. Otherwise it keeps the first and last tokens and cuts that
        /// pair if it is still too long, or adds middle-name initials from left to right while the
        /// whole stays within the limit. Example with limit 18: "Alpha Bravo Charlie Delta" (25)
        /// becomes "Alpha Delta" (11). " B. " fits (14) and " C. " fits (18), giving "Alpha B.  C.
        /// Delta", with two spaces between initials because each initial carries its own spaces.
        /// </summary>
        public static string GetShortName(string strName, int nTamanhoMaximo, bool bReplaceChars)
        {
            // Starts empty so that an exception caught below, such as a null strName failing at
            // the first Replace, makes the method return an empty string.
            string strReturn = "";
            try
            {
                // Only the exact lowercase and all-uppercase forms with a space on both sides are
                // removed. Mixed case such as " Da " stays, and a word at the very start or end is
                // not matched because it lacks a space on one side.
                strName = strName.Replace(" da ", " ");
                strName = strName.Replace(" DA ", " ");
                strName = strName.Replace(" de ", " ");
                strName = strName.Replace(" DE ", " ");
                // Trailing spaces are trimmed so they do not count toward the length test; leading
                // spaces are kept and affect the split below.
                strName = strName.TrimEnd(' ');
                // The test runs on the name with those words already removed, so a name may fit
                // only because they were dropped.
                if (strName.Length > nTamanhoMaximo)
                {
                    string strFirstName = "";
                    string strSurname = "";
                    ArrayList al = new ArrayList();
                    // Consecutive spaces produce empty tokens, which the loop skips. Tokens
                    // between the first and the last array position go into al in their original
                    // order as middle names.
                    string[] str = strName.Split(' ');
                    for (int x = 0; x < str.Length; x++)
                    {
                        if (str[x] != "")
                        {
                            // The role depends on the position in the split array, not among
                            // non-empty tokens. A leading space leaves strFirstName empty, and a
                            // one-word name only takes this branch, so strSurname stays empty.
                            if (x == 0)
                            {
                                strFirstName = str[0];
                            }
                            else if (x == str.Length - 1)
                            {
                                strSurname = str[x];
                            }
                            else
                            {
                                al.Add(str[x]);
                            }
                        }
                    }
                    // For a one-word name this is the word followed by a single space, which the
                    // cut below trims when it is over the limit.
                    strReturn = strFirstName + " " + strSurname;
                    // If even first plus last name exceed the limit, the pair is cut to
                    // nTamanhoMaximo characters and no initials are tried.
                    if (strReturn.Length > nTamanhoMaximo)
                    {
                        // Inside this branch the pair is always longer than nTamanhoMaximo, so the
                        // conditional resolves to nTamanhoMaximo. A negative limit makes Substring
                        // throw, and the catch then returns the uncut pair.
                        strReturn = strReturn.Substring(0, nTamanhoMaximo < strReturn.Length ? nTamanhoMaximo : strReturn.Length);
                    }
                    else
                    {
                        string middle = "";
                        foreach (string strMiddle in al)
                        {
                            // Each initial is a space, the uppercased first letter, a dot and a
                            // space. All initials are four characters, so once one does not fit,
                            // none of the later ones will either.
                            string strMiddleInit = " " + strMiddle.Substring(0, 1).ToUpper() + ". ";
                            if ((strFirstName + middle + strMiddleInit + strSurname).Length <= nTamanhoMaximo)
                            {
                                middle += strMiddleInit;
                            }
                        }
                        // When no initial fits, strReturn keeps the "first surname" pair built
                        // above.
                        if (middle != "")
                        {
                            strReturn = strFirstName + middle + strSurname;
                        }
                    }
                }
                else
                {
                    strReturn = strName;
                }
                // Accent replacement runs after shortening and swaps characters one for one, so
                // the length limit still holds.
                if (bReplaceChars)
                {
                    int count = 0;
                    // The two strings are parallel: a character found at index k of originalSigns
                    // is replaced by the character at index k of newSigns. IndexOf returns the
                    // first match, so a character listed twice uses its first position, and
                    // characters not listed are left as they are. Edits must keep both strings the
                    // same length and in matching order.
                    string originalSigns = "éíÉÁÃÂâÕÔôêÊÇóÓñÑçÇãÃáà";
                    string newSigns =      "eiEAAAaOOoeECoOnNcCaAaa";

                    for (int i = 0; i < strReturn.Length; i++)
                    {
                        if ((count = originalSigns.IndexOf(strReturn[i])) != -1)
                        {
                            // Remove followed by Insert at the same index keeps the string length,
                            // so i stays aligned with the next character to check.
                            strReturn = strReturn.Remove(i, 1);
                            strReturn = strReturn.Insert(i, newSigns.Substring(count, 1));
                        }
                    }
                }
            }
            catch { }
            // Any exception above is swallowed, and the caller gets whatever strReturn held when
            // it was thrown.
            return strReturn;
        }

        /// <summary>
        /// Uses the adapter constructor that takes a connection string, so Fill opens and closes
        /// its own connection. Exceptions from the query are not caught and reach the caller.
        /// </summary>
        public static List<AUtilizador> GetUtilizadores(string strConn)
        {
            List<AUtilizador> _lstUtilizadores = new List<AUtilizador>();

            DataTable dt = new DataTable();
            // Rows come back ordered by Nome, and the list keeps that order.
            SqlDataAdapter dsa = new SqlDataAdapter("SELECT IDPerfil, Nome, Password FROM Utilizadores ORDER BY Nome", strConn);

            dsa.Fill(dt);
            foreach (DataRow row in dt.Rows)
            {
                // Null IDPerfil becomes 0 and null Nome or Password become empty strings, so list
                // entries never hold DBNull.
                _lstUtilizadores.Add(new AUtilizador() { IDPerfil = row["IDPerfil"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDPerfil"]), Nome = row["Nome"] == DBNull.Value ? "" : row["Nome"].ToString(), Password = row["Password"] == DBNull.Value ? "" : row["Password"].ToString() });
            }

            return _lstUtilizadores;
        }

        /// <summary>
        /// strFiltro is inserted between the table name and ORDER BY, so it must be empty or a
        /// complete WHERE clause. For example, "WHERE Grupo='A'" gives SELECT * FROM Terminais
        /// WHERE Grupo='A' ORDER BY Modelo,Nome. Fill opens myConn only if it is closed and then
        /// returns it to its earlier state.
        /// </summary>
        public static List<ATerminal> GetTerminais(SqlConnection myConn, string strFiltro)
        {
            List<ATerminal> _lstTerminais = new List<ATerminal>();
            DataTable dt = new DataTable();

            SqlDataAdapter dsa = new SqlDataAdapter("SELECT * FROM Terminais " + strFiltro + " ORDER BY Modelo,Nome", myConn);
            // AddWithKey makes Fill also load primary-key and column constraint information into
            // dt; the loop below reads only the values.
            dsa.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            dsa.Fill(dt);

            foreach (DataRow row in dt.Rows)
            {
                // Every column named here must be in the SELECT * result, or the row indexer
                // throws. IDTerminal has no DBNull check, so it must not be null. DBNull otherwise
                // becomes "" for text and 0 or false for most numbers and flags, with these
                // exceptions: Brilho, CaracteresValidos, TempoAberturaPorta and
                // TempoActivacaoSirene get 5; IgnorarLeituras 35; LeitorAberturaPorta,
                // ReleAberturaPorta, ReleAberturaPortaSaida and TempoReverificacao 1;
                // NivelReconhecimento 70; TemperaturaMinima 37.3; MostrarFoto, Desconhecidos,
                // MostrarTemperatura and DetetarMascara true; IgnorarPerfilLivre a fixed 1900
                // DateTime.
                _lstTerminais.Add(new ATerminal()
                {
                    IDTerminal = Convert.ToInt32(row["IDTerminal"]),
                    Nome = row["Nome"] == DBNull.Value ? "" : row["Nome"].ToString(),
                    APN = row["APN"] == DBNull.Value ? "" : row["APN"].ToString(),
                    APNPassword = row["APNPassword"] == DBNull.Value ? "" : row["APNPassword"].ToString(),
                    APNUtilizador = row["APNUtilizador"] == DBNull.Value ? "" : row["APNUtilizador"].ToString(),
                    AtivarFusoHorario = row["AtivarFusoHorario"] != DBNull.Value ? Convert.ToBoolean(row["AtivarFusoHorario"]) : false,
                    CodigoRegisto = row["CodigoRegisto"] == DBNull.Value ? "" : row["CodigoRegisto"].ToString(),
                    Comunicacao = row["Comunicacao"] == DBNull.Value ? "" : row["Comunicacao"].ToString(),
                    Endereco = row["Endereco"] == DBNull.Value ? "" : row["Endereco"].ToString(),
                    FusoHorario = row["FusoHorario"] == DBNull.Value ? "" : row["FusoHorario"].ToString(),
                    Grupo = row["Grupo"] == DBNull.Value ? "" : row["Grupo"].ToString(),
                    Modelo = row["Modelo"] == DBNull.Value ? "" : row["Modelo"].ToString(),
                    NumeroSerie = row["NumeroSerie"] == DBNull.Value ? "" : row["NumeroSerie"].ToString(),
                    Porta = row["Porta"] == DBNull.Value ? "" : row["Porta"].ToString(),
                    ServerDNS = row["ServerDNS"] == DBNull.Value ? "" : row["ServerDNS"].ToString(),
                    ServerIP = row["ServerIP"] == DBNull.Value ? "" : row["ServerIP"].ToString(),
                    ServerPorta = row["ServerPorta"] == DBNull.Value ? "" : row["ServerPorta"].ToString(),
                    TipoTerminal = row["TipoTerminal"] == DBNull.Value ? 0 : Convert.ToInt32(row["TipoTerminal"]),
                    IDZonaAcesso = row["IDZonaAcesso"] == DBNull.Value ? 0 : Convert.ToInt32(row["IDZonaAcesso"]),
                    ActivarSirene = row["ActivarSirene"] != DBNull.Value ? Convert.ToBoolean(row["ActivarSirene"]) : false,
                    AntipassbackTipo = row["AntipassbackTipo"] == DBNull.Value ? 0 : Convert.ToInt32(row["AntipassbackTipo"]),
                    Atraso = row["Atraso"] == DBNull.Value ? 0 : Convert.ToInt32(row["Atraso"]),
                    Brilho = row["Brilho"] == DBNull.Value ? 5 : Convert.ToInt32(row["Brilho"]),
                    CaracteresValidos = row["CaracteresValidos"] == DBNull.Value ? 5 : Convert.ToInt32(row["CaracteresValidos"]),
                    CentroCusto = row["CentroCusto"] == DBNull.Value ? "" : row["CentroCusto"].ToString(),
                    CorAcessoNegado = row["CorAcessoNegado"] == DBNull.Value ? 0 : Convert.ToInt32(row["CorAcessoNegado"]),
                    CorAcessoPermitido = row["CorAcessoPermitido"] == DBNull.Value ? 0 : Convert.ToInt32(row["CorAcessoPermitido"]),
                    CorBaseFim = row["CorBaseFim"] == DBNull.Value ? "" : row["CorBaseFim"].ToString(),
                    CorBaseInicio = row["CorBaseInicio"] == DBNull.Value ? "" : row["CorBaseInicio"].ToString(),
                    CorCartaoNaoRegistado = row["CorCartaoNaoRegistado"] == DBNull.Value ? 0 : Convert.ToInt32(row["CorCartaoNaoRegistado"]),
                    DesactivarCardinal = row["DesactivarCardinal"] != DBNull.Value ? Convert.ToBoolean(row["DesactivarCardinal"]) : false,
                    DetetarVeiculo = row["DetetarVeiculo"] != DBNull.Value ? Convert.ToBoolean(row["DetetarVeiculo"]) : false,
                    EnderecoAlternativo = row["EnderecoAlternativo"] == DBNull.Value ? "" : row["EnderecoAlternativo"].ToString(),
                    EnderecoAlternativo1 = row["EnderecoAlternativo1"] == DBNull.Value ? "" : row["EnderecoAlternativo1"].ToString(),
                    EnderecoSmartVisitor = row["EnderecoSmartVisitor"] == DBNull.Value ? "" : row["EnderecoSmartVisitor"].ToString(),
                    EstadoAberturaPorta = row["EstadoAberturaPorta"] == DBNull.Value ? 0 : Convert.ToInt32(row["EstadoAberturaPorta"]),
                    ModoAberturaPorta = row["ModoAberturaPorta"] == DBNull.Value ? 0 : Convert.ToInt32(row["ModoAberturaPorta"]),
                    FinalizarVisita = row["FinalizarVisita"] != DBNull.Value ? Convert.ToBoolean(row["FinalizarVisita"]) : false,
                    Gateway = row["Gateway"] == DBNull.Value ? "" : row["Gateway"].ToString(),
                    IgnorarLeituras = row["IgnorarLeituras"] == DBNull.Value ? 35 : Convert.ToInt32(row["IgnorarLeituras"]),
                    IgnorarMarcacoesRepetidas = row["IgnorarMarcacoesRepetidas"] != DBNull.Value ? Convert.ToBoolean(row["IgnorarMarcacoesRepetidas"]) : false,
                    IgnorarPerfilLivre = row["IgnorarPerfilLivre"] == DBNull.Value ? (DateTime?)new DateTime(1900, 1, 1) : Convert.ToDateTime(row["IgnorarPerfilLivre"]),
                    Integracao = row["Integracao"] == DBNull.Value ? "" : row["Integracao"].ToString(),
                    IntegracaoParametros = row["IntegracaoParametros"] == DBNull.Value ? "" : row["IntegracaoParametros"].ToString(),
                    IntegracaoTerminal = row["IntegracaoTerminal"] == DBNull.Value ? 0 : Convert.ToInt32(row["IntegracaoTerminal"]),
                    LeitorAberturaPorta = row["LeitorAberturaPorta"] == DBNull.Value ? 1 : Convert.ToInt32(row["LeitorAberturaPorta"]),
                    Local = row["Local"] == DBNull.Value ? "" : row["Local"].ToString(),
                    Marcacoes = row["Marcacoes"] == DBNull.Value ? 0 : Convert.ToInt32(row["Marcacoes"]),
                    MarcacoesPortal = row["MarcacoesPortal"] != DBNull.Value ? Convert.ToBoolean(row["MarcacoesPortal"]) : false,
                    Mask = row["Mask"] == DBNull.Value ? "" : row["Mask"].ToString(),
                    MinuciaIndividual = row["MinuciaIndividual"] != DBNull.Value ? Convert.ToBoolean(row["MinuciaIndividual"]) : false,
                    ModoValidacao = row["ModoValidacao"] == DBNull.Value ? 0 : Convert.ToInt32(row["ModoValidacao"]),
                    MostrarFoto = row["MostrarFoto"] == DBNull.Value ? true : Convert.ToBoolean(row["MostrarFoto"]),
                    NaoEnviarBiometrias = row["NaoEnviarBiometrias"] != DBNull.Value ? Convert.ToBoolean(row["NaoEnviarBiometrias"]) : false,
                    NaoEnviarCartoes = row["NaoEnviarCartoes"] != DBNull.Value ? Convert.ToBoolean(row["NaoEnviarCartoes"]) : false,
                    NomePerfilAcesso = row["NomePerfilAcesso"] == DBNull.Value ? "" : row["NomePerfilAcesso"].ToString(),
                    NomePerfilAcessoLivre = row["NomePerfilAcessoLivre"] == DBNull.Value ? "" : row["NomePerfilAcessoLivre"].ToString(),
                    PerfilLivrePorCartao = row["PerfilLivrePorCartao"] != DBNull.Value ? Convert.ToBoolean(row["PerfilLivrePorCartao"]) : false,
                    PerfilLivrePorImpulso = row["PerfilLivrePorImpulso"] != DBNull.Value ? Convert.ToBoolean(row["PerfilLivrePorImpulso"]) : false,
                    ReleAberturaPorta = row["ReleAberturaPorta"] == DBNull.Value ? 1 : Convert.ToInt32(row["ReleAberturaPorta"]),
                    ReleAtivo = row["ReleAtivo"] != DBNull.Value ? Convert.ToBoolean(row["ReleAtivo"]) : false,
                    ReleEstatico = row["ReleEstatico"] != DBNull.Value ? Convert.ToBoolean(row["ReleEstatico"]) : false,
                    ReleEstaticoEstado = row["ReleEstaticoEstado"] != DBNull.Value ? Convert.ToBoolean(row["ReleEstaticoEstado"]) : false,
                    SemaforoLotacao = row["SemaforoLotacao"] == DBNull.Value ? 0 : Convert.ToInt32(row["SemaforoLotacao"]),
                    SemaforoLotacaoVisitas = row["SemaforoLotacaoVisitas"] == DBNull.Value ? 0 : Convert.ToInt32(row["SemaforoLotacaoVisitas"]),
                    SemAntipassback = row["SemAntipassback"] != DBNull.Value ? Convert.ToBoolean(row["SemAntipassback"]) : false,
                    SempreFechado = row["SempreFechado"] != DBNull.Value ? Convert.ToBoolean(row["SempreFechado"]) : false,
                    ServidorNTP = row["ServidorNTP"] == DBNull.Value ? "" : row["ServidorNTP"].ToString(),
                    SomAcessoNegado = row["SomAcessoNegado"] == DBNull.Value ? 0 : Convert.ToInt32(row["SomAcessoNegado"]),
                    SomAcessoPermitido = row["SomAcessoPermitido"] == DBNull.Value ? 0 : Convert.ToInt32(row["SomAcessoPermitido"]),
                    SomCartaoNaoRegistado = row["SomCartaoNaoRegistado"] == DBNull.Value ? 0 : Convert.ToInt32(row["SomCartaoNaoRegistado"]),
                    TempoAberturaPorta = row["TempoAberturaPorta"] == DBNull.Value ? 5 : Convert.ToInt32(row["TempoAberturaPorta"]),
                    TempoActivacaoSirene = row["TempoActivacaoSirene"] == DBNull.Value ? 5 : Convert.ToInt32(row["TempoActivacaoSirene"]),
                    TempoReverificacao = row["TempoReverificacao"] == DBNull.Value ? 1 : Convert.ToInt32(row["TempoReverificacao"]),
                    TextoEcran = row["TextoEcran"] == DBNull.Value ? "" : row["TextoEcran"].ToString(),
                    TipoMarcacao = row["TipoMarcacao"] == DBNull.Value ? 0 : Convert.ToInt32(row["TipoMarcacao"]),
                    TipoRecolha = row["TipoRecolha"] == DBNull.Value ? 0 : Convert.ToInt32(row["TipoRecolha"]),
                    Toques = row["Toques"] == DBNull.Value ? "" : row["Toques"].ToString(),
                    ValidarPerfilAcesso = row["ValidarPerfilAcesso"] != DBNull.Value ? Convert.ToBoolean(row["ValidarPerfilAcesso"]) : false,
                    VerificarVisita = row["VerificarVisita"] != DBNull.Value ? Convert.ToBoolean(row["VerificarVisita"]) : false,
                    ReleAberturaPortaSaida = row["ReleAberturaPortaSaida"] == DBNull.Value ? 1 : Convert.ToInt32(row["ReleAberturaPortaSaida"]),
                    VerificarPassagens = row["VerificarPassagens"] != DBNull.Value ? Convert.ToBoolean(row["VerificarPassagens"]) : false,
                    Username = row["Username"] == DBNull.Value ? "" : row["Username"].ToString(),
                    Password = row["Password"] == DBNull.Value ? "" : row["Password"].ToString(),
                    MifareUltralight = row["MifareUltralight"] != DBNull.Value && Convert.ToBoolean(row["MifareUltralight"]),
                    Desconhecidos = row["Desconhecidos"] == DBNull.Value ? true : Convert.ToBoolean(row["Desconhecidos"]),
                    TemperaturaMinima = row["TemperaturaMinima"] == DBNull.Value ? (float)37.3 : Convert.ToSingle(row["TemperaturaMinima"]),
                    MostrarTemperatura = row["MostrarTemperatura"] == DBNull.Value ? true : Convert.ToBoolean(row["MostrarTemperatura"]),
                    DetetarMascara = row["DetetarMascara"] == DBNull.Value ? true : Convert.ToBoolean(row["DetetarMascara"]),
                    Cloud = row["Cloud"] != DBNull.Value && Convert.ToBoolean(row["Cloud"]),
                    NivelReconhecimento = row["NivelReconhecimento"] == DBNull.Value ? 70 : Convert.ToInt32(row["NivelReconhecimento"]),
                    Sequencia = row["Sequencia"] == DBNull.Value ? 0 : Convert.ToInt32(row["Sequencia"]),
                    AtivarReleAuxiliar = row["AtivarReleAuxiliar"] != DBNull.Value && Convert.ToBoolean(row["AtivarReleAuxiliar"]),
                    IgnorarVisitas = row["IgnorarVisitas"] != DBNull.Value && Convert.ToBoolean(row["IgnorarVisitas"]),
                    NumeroSerieMaster = row["NumeroSerieMaster"] == DBNull.Value ? "" : row["NumeroSerieMaster"].ToString(),
                    ModoSlave = row["ModoSlave"] != DBNull.Value && Convert.ToBoolean(row["ModoSlave"])
                });
            }

            // An empty list means no row matched strFiltro; it is never null.
            return _lstTerminais;
        }

        /// <summary>
        /// Same pattern and strFiltro rule as GetTerminais, but over TerminaisRondas and without
        /// AddWithKey. Only the columns listed below are copied; every other ATerminal property
        /// keeps the value a new ATerminal starts with.
        /// </summary>
        public static List<ATerminal> GetTerminaisRondas(SqlConnection myConn, string strFiltro)
        {
            List<ATerminal> _lstTerminais = new List<ATerminal>();
            DataTable dt = new DataTable();

            SqlDataAdapter dsa = new SqlDataAdapter("SELECT * FROM TerminaisRondas " + strFiltro + " ORDER BY Modelo,Nome", myConn);

            dsa.Fill(dt);
            foreach (DataRow row in dt.Rows)
            {
                // IDTerminalRondas is set instead of IDTerminal and is read without a DBNull
                // check, so a null id makes Convert.ToInt32 throw.
                _lstTerminais.Add(new ATerminal()
                {
                    IDTerminalRondas = Convert.ToInt32(row["IDTerminalRondas"]),
                    Nome = (row["Nome"] == DBNull.Value ? "" : row["Nome"].ToString()),
                    APN = (row["APN"] == DBNull.Value ? "" : row["APN"].ToString()),
                    APNPassword = (row["APNPassword"] == DBNull.Value ? "" : row["APNPassword"].ToString()),
                    APNUtilizador = (row["APNUtilizador"] == DBNull.Value ? "" : row["APNUtilizador"].ToString()),
                    AtivarFusoHorario = (row["AtivarFusoHorario"] != DBNull.Value ? Convert.ToBoolean(row["AtivarFusoHorario"]) : false),
                    CodigoRegisto = (row["CodigoRegisto"] == DBNull.Value ? "" : row["CodigoRegisto"].ToString()),
                    Comunicacao = (row["Comunicacao"] == DBNull.Value ? "" : row["Comunicacao"].ToString()),
                    Endereco = (row["Endereco"] == DBNull.Value ? "" : row["Endereco"].ToString()),
                    FusoHorario = (row["FusoHorario"] == DBNull.Value ? "" : row["FusoHorario"].ToString()),
                    Grupo = (row["Grupo"] == DBNull.Value ? "" : row["Grupo"].ToString()),
                    Modelo = (row["Modelo"] == DBNull.Value ? "" : row["Modelo"].ToString()),
                    NumeroSerie = (row["NumeroSerie"] == DBNull.Value ? "" : row["NumeroSerie"].ToString()),
                    Porta = (row["Porta"] == DBNull.Value ? "" : row["Porta"].ToString()),
                    ServerDNS = (row["ServerDNS"] == DBNull.Value ? "" : row["ServerDNS"].ToString()),
                    ServerIP = (row["ServerIP"] == DBNull.Value ? "" : row["ServerIP"].ToString()),
                    ServerPorta = (row["ServerPorta"] == DBNull.Value ? "" : row["ServerPorta"].ToString()),
                    TipoTerminal = (row["TipoTerminal"] == DBNull.Value ? 0 : Convert.ToInt32(row["TipoTerminal"]))
                });
            }

            return _lstTerminais;
        }

        /// <summary>
        /// Returns the group names used across Terminais and TerminaisRondas. ISNULL turns a null
        /// Grupo into '', so terminals without a group add one empty-string entry, and UNION keeps
        /// a name found in both tables only once. The query has no ORDER BY, so the result order is
        /// not fixed by it.
        /// </summary>
        public static List<string> GetGrupos(SqlConnection myConn)
        {
            List<string> _lstGrupos = new List<string>();
            DataTable dt = new DataTable();

            SqlDataAdapter dsa = new SqlDataAdapter("SELECT DISTINCT ISNULL(Grupo,'') AS Grupo FROM Terminais UNION SELECT DISTINCT ISNULL(Grupo,'')  AS Grupo FROM TerminaisRondas", myConn);

            dsa.Fill(dt);
            foreach (DataRow row in dt.Rows)
            {
                // ISNULL in the query guarantees a non-null value, so no DBNull check is needed
                // before ToString.
                _lstGrupos.Add(row["Grupo"].ToString());
            }

            return _lstGrupos;
        }

        /// <summary>
        /// Same strFiltro rule as GetTerminais, ordered by Nome; IDZonaAcesso has no DBNull check
        /// and must not be null.
        /// </summary>
        public static List<AZonaAcesso> GetZonasAcesso(SqlConnection myConn, string strFiltro)
        {
            List<AZonaAcesso> _lstZonaAcessos = new List<AZonaAcesso>();
            DataTable dt = new DataTable();
            SqlDataAdapter dsa = new SqlDataAdapter("SELECT * FROM ZonasAcesso " + strFiltro + " ORDER BY Nome", myConn);

            dsa.Fill(dt);
            foreach (DataRow row in dt.Rows)
            {
                // Null flags become false, null counts 0, and the two null time columns become a
                // fixed 1900 DateTime rather than null.
                _lstZonaAcessos.Add(new AZonaAcesso()
                {
                    IDZonaAcesso = Convert.ToInt32(row["IDZonaAcesso"]),
                    Nome = (row["Nome"] == DBNull.Value ? "" : row["Nome"].ToString()),
                    Descricao = (row["Descricao"] == DBNull.Value ? "" : row["Descricao"].ToString()),
                    IgnorarMarcacoesRepetidas = row["IgnorarMarcacoesRepetidas"] == DBNull.Value ? false : Convert.ToBoolean(row["IgnorarMarcacoesRepetidas"]),
                    IgnorarMarcacoesRepetidasTempo = (row["IgnorarMarcacoesRepetidasTempo"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(row["IgnorarMarcacoesRepetidasTempo"])),
                    MaximoPermitido = (row["MaximoPermitido"] == DBNull.Value ? false : Convert.ToBoolean(row["MaximoPermitido"])),
                    MaximoPermitidoTempo = (row["MaximoPermitidoTempo"] == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(row["MaximoPermitidoTempo"])),
                    LotacaoMaxima = (row["LotacaoMaxima"] == DBNull.Value ? 0 : Convert.ToInt32(row["LotacaoMaxima"])),
                    LotacaoVisitantes = (row["LotacaoVisitantes"] == DBNull.Value ? 0 : Convert.ToInt32(row["LotacaoVisitantes"]))
                });
            }

            return _lstZonaAcessos;
        }

        /// <summary>
        /// Returns "" when the row is inserted, a message when a checked model's serial number is
        /// already registered, or the exception text on any failure. The new row gets the given
        /// values plus fixed starting colours, sounds, base colours and MostrarFoto true.
        /// </summary>
        public static string InsertTerminal(string strConn, string strNome, string strModelo, string strPortas, string strNumeroSerie, string strGrupo, string strComunicacao, string strEndereco, int nTipoRecolha, string strUserName, string strPassword, string strNumeroSerieMaster)
        {
            SqlConnection myconn = new SqlConnection(strConn);
            try
            {
                // Returning from inside try, whether on the duplicate path or in catch, still runs
                // the finally block, so the connection is closed on every path.
                myconn.Open();

                //se for IPII ou BioLite não pode haver mais que um terminal com o mesmo número de série
                ASmartTermModelObjects.Terminal eTerminalModel = ASmartTermModelObjects.GetModel(strModelo);
                // Only the models in the case list below get the serial-number check. Any other
                // value from GetModel falls out of the switch and is inserted even if the serial
                // number already exists.
                switch (eTerminalModel)
                {
                    case ASmartTermModelObjects.Terminal.S_IPII:
                    case ASmartTermModelObjects.Terminal.S_BioLite:
                    case ASmartTermModelObjects.Terminal.S_BioLiteNet:
                    case ASmartTermModelObjects.Terminal.S_BioLiteN2:
                    case ASmartTermModelObjects.Terminal.S_BioLiteNB:
                    case ASmartTermModelObjects.Terminal.S_BioLiteNW:
                    case ASmartTermModelObjects.Terminal.S_BioEntryPlus:
                    case ASmartTermModelObjects.Terminal.S_BioEntryW2:
                    case ASmartTermModelObjects.Terminal.S_BioStation:
                    case ASmartTermModelObjects.Terminal.S_Xpass:
                    case ASmartTermModelObjects.Terminal.S_BioDuo:
                    case ASmartTermModelObjects.Terminal.S_BioSlim:
                    case ASmartTermModelObjects.Terminal.S_BioSlimII:
                    case ASmartTermModelObjects.Terminal.S_BioPlus:
                    case ASmartTermModelObjects.Terminal.S_BioPlusII:
                    case ASmartTermModelObjects.Terminal.S_BioNext:
                    case ASmartTermModelObjects.Terminal.S_BioNextII:
                    case ASmartTermModelObjects.Terminal.S_BioNextIIN:
                    case ASmartTermModelObjects.Terminal.S_BioFace:
                    case ASmartTermModelObjects.Terminal.S_BioFaceII:
                    case ASmartTermModelObjects.Terminal.S_BioFaceN:
                    case ASmartTermModelObjects.Terminal.S_BioFaceNB:
                    case ASmartTermModelObjects.Terminal.S_BioFaceNW:
                    case ASmartTermModelObjects.Terminal.S_BioFacePro:
                    case ASmartTermModelObjects.Terminal.S_BioFaceZK:
                    case ASmartTermModelObjects.Terminal.S_BioPrime:
                    case ASmartTermModelObjects.Terminal.S_BioZK:
                    case ASmartTermModelObjects.Terminal.S_HIKVisionBT:
                    case ASmartTermModelObjects.Terminal.S_RFIDAntenna:
                    case ASmartTermModelObjects.Terminal.S_LPRII:
                    case ASmartTermModelObjects.Terminal.S_LPRIII:
                    case ASmartTermModelObjects.Terminal.S_MA310:
                    case ASmartTermModelObjects.Terminal.S_MA510:
                    case ASmartTermModelObjects.Terminal.S_U310C:
                    case ASmartTermModelObjects.Terminal.S_QRCode:
                        {
                            // An empty serial number skips the check, so several terminals without
                            // a serial number can be inserted.
                            if (strNumeroSerie != "")
                            {
                                SqlCommand cmdCount = new SqlCommand("SELECT COUNT(*) FROM Terminais WHERE NumeroSerie=@NumeroSerie", myconn);
                                cmdCount.Parameters.AddWithValue("@NumeroSerie", (object)strNumeroSerie ?? DBNull.Value);
                                // When the serial number is taken, nothing is inserted. If a
                                // master serial was given, the existing row or rows with that
                                // serial are updated to point to it with ModoSlave true. The same
                                // message is returned whether or not that update ran.
                                if (Convert.ToInt32(cmdCount.ExecuteScalar()) > 0)
                                {
                                    if (strNumeroSerieMaster != "")
                                    {
                                        SqlCommand cmd = new SqlCommand("UPDATE Terminais SET NumeroSerieMaster=@NumeroSerieMaster,ModoSlave=@ModoSlave WHERE NumeroSerie=@NumeroSerie", myconn);
                                        cmd.Parameters.AddWithValue("@NumeroSerieMaster", strNumeroSerieMaster);
                                        cmd.Parameters.AddWithValue("@ModoSlave", true);
                                        cmd.Parameters.AddWithValue("@NumeroSerie", (object)strNumeroSerie ?? DBNull.Value);

                                        cmd.ExecuteNonQuery();
                                    }
                                    return "Já existe um terminal registado com o número de série " + strNumeroSerie + "!";
                                }
                            }

                            break;
                        }
                }

                // The column list and the VALUES list must stay in the same order, and each @name
                // needs a matching AddWithValue below. Otherwise ExecuteNonQuery throws and the
                // error text is returned.
                SqlCommand myCommand = new SqlCommand("INSERT INTO Terminais(Nome,Modelo,Porta,NumeroSerie,Endereco,Grupo,Comunicacao,TipoRecolha,CorBaseInicio,CorBaseFim,CorAcessoNegado,CorAcessoPermitido,CorCartaoNaoRegistado,SomAcessoNegado,SomAcessoPermitido,SomCartaoNaoRegistado,MostrarFoto,Username,Password,NumeroSerieMaster,ModoSlave) \r\n" +
                                                                                     "VALUES(@Nome,@Modelo,@Porta,@NumeroSerie,@Endereco,@Grupo,@Comunicacao,@TipoRecolha,@CorBaseInicio,@CorBaseFim,@CorAcessoNegado,@CorAcessoPermitido,@CorCartaoNaoRegistado,@SomAcessoNegado,@SomAcessoPermitido,@SomCartaoNaoRegistado,@MostrarFoto,@Username,@Password,@NumeroSerieMaster,@ModoSlave)", myconn);
                myCommand.Parameters.AddWithValue("@Nome", strNome);
                myCommand.Parameters.AddWithValue("@Modelo", strModelo);
                myCommand.Parameters.AddWithValue("@Porta", strPortas);
                myCommand.Parameters.AddWithValue("@NumeroSerie", strNumeroSerie);
                myCommand.Parameters.AddWithValue("@Endereco", strEndereco);
                myCommand.Parameters.AddWithValue("@Grupo", strGrupo);
                myCommand.Parameters.AddWithValue("@Comunicacao", strComunicacao);
                myCommand.Parameters.AddWithValue("@TipoRecolha", nTipoRecolha);
                // Fixed starting values for the colour and sound columns, which GetTerminais later
                // reads back under the same column names.
                myCommand.Parameters.AddWithValue("@CorAcessoNegado", 4);
                myCommand.Parameters.AddWithValue("@CorAcessoPermitido", 2);
                myCommand.Parameters.AddWithValue("@CorCartaoNaoRegistado", 6);
                myCommand.Parameters.AddWithValue("@SomAcessoNegado", 4);
                myCommand.Parameters.AddWithValue("@SomAcessoPermitido", 5);
                myCommand.Parameters.AddWithValue("@SomCartaoNaoRegistado", 3);
                // Base colours are stored as colour names in text columns, matching the
                // string-typed CorBaseInicio and CorBaseFim that GetTerminais reads.
                myCommand.Parameters.AddWithValue("@CorBaseInicio", "Aqua");
                myCommand.Parameters.AddWithValue("@CorBaseFim", "White");
                myCommand.Parameters.AddWithValue("@MostrarFoto", true);
                myCommand.Parameters.AddWithValue("@Username", strUserName);
                myCommand.Parameters.AddWithValue("@Password", strPassword);
                myCommand.Parameters.AddWithValue("@NumeroSerieMaster", strNumeroSerieMaster);
                // ModoSlave is derived rather than passed in: it is true exactly when
                // strNumeroSerieMaster is non-empty.
                myCommand.Parameters.AddWithValue("@ModoSlave", strNumeroSerieMaster != "");

                myCommand.ExecuteNonQuery();
            }
            catch (Exception error)
            {
                // error.ToString() includes the exception type, message and stack trace, so any
                // non-empty return means the insert did not happen.
                return error.ToString();
            }
            finally
            {
                // Close runs even when Open failed; closing a connection that never opened does
                // nothing.
                myconn.Close();
            }

            return "";
        }

        /// <summary>
        /// Writes every public property of _rowTerminal whose name matches a Terminais column back
        /// to the row with the same IDTerminal. The SET list is built by reflection, so a property
        /// is saved once a column with its name exists. Returns "" on success, including when no
        /// row has that id, or the exception text on failure.
        /// </summary>
        public static string UpdateTerminal(string strConn, ATerminal _rowTerminal)
        {
            SqlConnection myconn = new SqlConnection(strConn);
            try
            {
                myconn.Open();

                DataTable dt = new DataTable();
                // Only the column set of dt is used, to decide which properties have a matching
                // column; TOP 1 keeps the read small.
                SqlDataAdapter dsa = new SqlDataAdapter("SELECT TOP 1 * FROM Terminais", myconn);
                dsa.Fill(dt);

                string strFields = "";
                SqlCommand myCommand = new SqlCommand("", myconn);
                foreach (PropertyInfo prop in _rowTerminal.GetType().GetProperties())
                {
                    // Both id properties are excluded so the key is never part of the SET list,
                    // and properties with no matching column are skipped.
                    if (prop.Name != "IDTerminal" && prop.Name != "IDTerminalRondas" && dt.Columns.Contains(prop.Name))
                    {
                        if (strFields != "") strFields += ",";
                        // For example, if only Nome and Modelo matched, the text becomes
                        // "Nome=@Nome,Modelo=@Modelo", each backed by the parameter added on the
                        // next line.
                        strFields += prop.Name + "=@" + prop.Name;

                        // A null property value is sent as DBNull, so the column is set to NULL;
                        // AddWithValue infers the SQL type from the runtime value.
                        myCommand.Parameters.AddWithValue("@" + prop.Name, prop.GetValue(_rowTerminal, null) == null ? DBNull.Value : prop.GetValue(_rowTerminal, null));
                    }
                }

                // CommandText is set only after the loop because the SET list is known only then.
                // If no property matched, strFields is empty, the statement is invalid, and the
                // resulting exception text is returned.
                myCommand.CommandText = "UPDATE Terminais SET " + strFields + " WHERE IDTerminal=@IDTerminal";
                // The WHERE parameter is added last, after all SET parameters, and uses IDTerminal
                // even for objects loaded through GetTerminaisRondas.
                myCommand.Parameters.AddWithValue("@IDTerminal", _rowTerminal.IDTerminal);

                myCommand.ExecuteNonQuery();
            }
            catch (Exception error)
            {
                return error.ToString();
            }
            finally
            {
                myconn.Close();
            }

            return "";
        }

        /// <summary>
        /// Deletes the Terminais row with the given id and returns "" on success, also when no row
        /// has that id, or the exception text on failure.
        /// </summary>
        public static string DeleteTerminal(string strConn, int nIDTerminal)
        {
            SqlConnection myconn = new SqlConnection(strConn);
            try
            {
                myconn.Open();

                // nIDTerminal is an int, so the appended text is always a number literal; for
                // example, 42 gives "DELETE FROM Terminais WHERE IDTerminal=42".
                SqlCommand myCommand = new SqlCommand("DELETE FROM Terminais WHERE IDTerminal=" + nIDTerminal, myconn);
                myCommand.ExecuteNonQuery();
            }
            catch (Exception error)
            {
                return error.ToString();
            }
            finally
            {
                // As in the other writers, the connection is closed here whether the delete
                // succeeded, failed or never ran because Open threw.
                myconn.Close();
            }

            return "";
        }
    }
}
