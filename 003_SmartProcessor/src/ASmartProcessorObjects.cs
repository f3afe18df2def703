/*
 * Static helpers for a sales and access-control back end. They generate timestamped random codes,
 * look up localized resources and append errors to a log file in the temp folder. They also create
 * and upgrade the SQL Server schema from an XML description plus a fixed index list, send commands
 * to terminals (over TCP, a print-server web service or a serial display), format and parse
 * hour:minute spans, and check licenses into shared static limit fields. Other helpers export
 * Crystal reports by e-mail and reduce HTML to text. Schema setup runs CreateDataBase, then
 * UpdateDatabase (fed by GetDataType and MenuIndexes), then DefaultDatabase. Most database and
 * network failures are written to the log rather than thrown.
 */
using ALicenciador;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Microsoft.Win32;
using SmartProcessor.WSPrinterServer;
using SmartResources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Telerik.Web.UI;

namespace SmartProcessor
{
    /// <summary>
    /// Holds only static members and nested types; it keeps no instance state, but the license
    /// fields below are process-wide and shared by every caller.
    /// </summary>
    public class ASmartProcessorObjects
    {
        /// <summary>
        /// Returns the culture names the application offers; GetString and GetImage use whichever
        /// culture is set on the current thread's CurrentUICulture.
        /// </summary>
        public static List<string> CultureMode()
        {
            // A new list is built on each call, so a caller can add or remove entries without
            // affecting later calls.
            return new List<string>() { "pt-PT", "es-ES", "en-GB", "pl-PL", "fr-FR" };
        }
        /// <summary>
        /// Builds the code from the given time rather than the clock. yyyyMMddHHmmssfff yields 17
        /// digits and Next(100000, 999999) yields 100000 to 999998, always six digits, so every
        /// code is 23 digits long. Two calls in the same millisecond differ only if their random
        /// parts differ.
        /// </summary>
        public static string GerarCode(DateTime dtDataHora)
        {
            int nRandom = RandomProvider.GetThreadRandom().Next(100000, 999999);
            string strCode = dtDataHora.ToString("yyyyMMddHHmmssfff") + nRandom.ToString();
            return strCode;
        }

        /// <summary>
        /// Next(10000, 99999) has an exclusive upper bound, so the result is a five-digit string
        /// from 10000 to 99998. It has no time part, and nothing here checks it against numbers
        /// already issued.
        /// </summary>
        public static string GerarCartao()
        {
            int nRandom = RandomProvider.GetThreadRandom().Next(10000, 99999);
            return nRandom.ToString();
        }

        /// <summary>
        /// Same shape as GerarCode but stamped with DateTime.Now and a four-digit random part (1000
        /// to 9998), giving 21 digits.
        /// </summary>
        public static string GerarTalaoDesconto()
        {
            int nRandom = RandomProvider.GetThreadRandom().Next(1000, 9999);
            string strCode = DateTime.Now.ToString("yyyyMMddHHmmssfff") + nRandom.ToString();
            return strCode;
        }

        /// <summary>
        /// DateTime.Now stamp plus a three-digit random part (100 to 998), 20 digits in all.
        /// </summary>
        public static string GerarCB()
        {
            int nRandom = RandomProvider.GetThreadRandom().Next(100, 999);
            return DateTime.Now.ToString("yyyyMMddHHmmssfff") + nRandom.ToString();
        }

        /// <summary>
        /// Gives each thread its own Random, because a single System.Random instance must not be
        /// used from several threads at once.
        /// </summary>
        public static class RandomProvider
        {
            /// <summary>
            /// Starting seed shared by all threads; it only moves forward through
            /// Interlocked.Increment below.
            /// </summary>
            private static int seed = Environment.TickCount;
            /// <summary>
            /// Each thread's first access creates its Random with the next seed. The atomic
            /// increment gives threads that start in the same tick distinct seeds, and so distinct
            /// sequences.
            /// </summary>
            private static ThreadLocal<Random> randomWrapper = new ThreadLocal<Random>(() => 
                new Random(Interlocked.Increment(ref seed))
            );

            /// <summary>
            /// Returns the calling thread's instance. The result should not be handed to another
            /// thread, because that would defeat the per-thread split.
            /// </summary>
            public static Random GetThreadRandom()
            {
                return randomWrapper.Value;
            }
        }

        /// <summary>
        /// Index definitions for one table: key is the index name, value is the column list placed
        /// verbatim between the parentheses of CREATE INDEX.
        /// </summary>
        public class AIndex
        {
            public Dictionary<string, string> dicIndex { get; set; }
        }

        /// <summary>
        /// Builds the fixed map of table name to wanted indexes that UpdateDatabase creates when
        /// missing. Every index name starts with "IX", so the "IX%" query in UpdateDatabase sees
        /// them. A duplicate key in any Add here would make Dictionary.Add throw and stop the whole
        /// map.
        /// </summary>
        private static Dictionary<string, AIndex> MenuIndexes()
        {
            Dictionary<string, AIndex> dicIndexes = new Dictionary<string, AIndex>();

            AIndex aTitulos = new AIndex();
            aTitulos.dicIndex = new Dictionary<string, string>();
            // The value is raw SQL column syntax: commas separate key columns and DESC sets the
            // sort order inside the index.
            aTitulos.dicIndex.Add("IX_Titulos_Serie_Sequencia", "Serie, Sequencia DESC");
            aTitulos.dicIndex.Add("IX_Titulos_Data", "Data DESC");
            aTitulos.dicIndex.Add("IX_Titulos_Code", "Code");
            aTitulos.dicIndex.Add("IX_Titulos_PontoVenda", "PontoVenda");
            aTitulos.dicIndex.Add("IX_Titulos_IDDocumento", "IDDocumento");
            aTitulos.dicIndex.Add("IX_Titulos_IDCliente", "IDCliente");
            aTitulos.dicIndex.Add("IX_Titulos_IDTarifa", "IDTarifa");
            aTitulos.dicIndex.Add("IX_Titulos_Utilizador", "Utilizador");
            aTitulos.dicIndex.Add("IX_Titulos_TipoPagamento", "TipoPagamento");
            aTitulos.dicIndex.Add("IX_Titulos_IDTarifaLinha", "IDTarifaLinha");
            aTitulos.dicIndex.Add("IX_Titulos_NumCaixa", "NumCaixa");
            aTitulos.dicIndex.Add("IX_Titulos_NumeroDesconto", "NumeroDesconto");
            aTitulos.dicIndex.Add("IX_Titulos_Serie", "Serie");
            aTitulos.dicIndex.Add("IX_Titulos_DataSessao_IDTarifaSessao", "DataSessao DESC, IDTarifaSessao");
            aTitulos.dicIndex.Add("IX_Titulos_DataSessao_IDTarifaSessao_IDEspacoSetor_Eliminado", "DataSessao DESC, IDTarifaSessao, IDEspacoSetor, Eliminado");
            aTitulos.dicIndex.Add("IX_Titulos_Data_Serie", "Data DESC,Serie");

            // The outer key must be the real table name, because UpdateDatabase puts it after ON
            // in CREATE INDEX.
            dicIndexes.Add("Titulos", aTitulos);

            AIndex aDocumentos = new AIndex();
            aDocumentos.dicIndex = new Dictionary<string, string>();
            aDocumentos.dicIndex.Add("IX_Documentos_Data", "Data DESC");
            aDocumentos.dicIndex.Add("IX_Documentos_Serie", "Serie");
            aDocumentos.dicIndex.Add("IX_Documentos_Serie_TipoDocumentoSaft_Numero", "Serie, TipoDocumentoSaft, NumeroDocumento DESC");

            dicIndexes.Add("Documentos", aDocumentos);

            AIndex aDocumentosLinhas = new AIndex();
            aDocumentosLinhas.dicIndex = new Dictionary<string, string>();
            aDocumentosLinhas.dicIndex.Add("IX_DocumentosLinhas_IDDocumento", "IDDocumento");
            dicIndexes.Add("DocumentosLinhas", aDocumentosLinhas);

            AIndex aCaixasLinhas = new AIndex();
            aCaixasLinhas.dicIndex = new Dictionary<string, string>();
            aCaixasLinhas.dicIndex.Add("IX_CaixasLinhas_Data", "Data DESC");
            aCaixasLinhas.dicIndex.Add("IX_CaixasLinhas_PontoVenda", "PontoVenda");
            aCaixasLinhas.dicIndex.Add("IX_CaixasLinhas_CriadoPor", "CriadoPor");
            aCaixasLinhas.dicIndex.Add("IX_CaixasLinhas_IDCaixa", "IDCaixa");
            dicIndexes.Add("CaixasLinhas", aCaixasLinhas);

            AIndex aTarifasLinhas = new AIndex();
            aTarifasLinhas.dicIndex = new Dictionary<string, string>();
            aTarifasLinhas.dicIndex.Add("IX_TarifasLinhas_IDTarifa", "IDTarifa");
            dicIndexes.Add("TarifasLinhas", aTarifasLinhas);

            AIndex aMarcacoesAcesso = new AIndex();
            aMarcacoesAcesso.dicIndex = new Dictionary<string, string>();
            // Only the key columns in the value reach SQL; the index name is just a label and may
            // repeat column words, as it does here.
            aMarcacoesAcesso.dicIndex.Add("IX_MarcacoesAcesso_IDTitulo_Tipo_Tipo", "IDTitulo,Tipo");
            aMarcacoesAcesso.dicIndex.Add("IX_MarcacoesAcesso_IDTitulo_Tipo_Data", "IDTitulo,Tipo,Data DESC");
            aMarcacoesAcesso.dicIndex.Add("IX_MarcacoesAcesso_IDAutorizado_IDZonaAcesso_Data", "IDAutorizado,IDZonaAcesso,Data DESC");
            aMarcacoesAcesso.dicIndex.Add("IX_MarcacoesAcesso_IDCliente_IDTarifaLinha_Data", "IDCliente,IDTarifaLinha,Data DESC");
            aMarcacoesAcesso.dicIndex.Add("IX_MarcacoesAcesso_IDCliente_IDTarifaLinha_Data_Tipo", "IDCliente,IDTarifaLinha,Tipo,Data DESC");
            aMarcacoesAcesso.dicIndex.Add("IX_MarcacoesAcesso_IDCliente_IDZonaAcesso_Data", "IDCliente,IDZonaAcesso,Data DESC");
            dicIndexes.Add("MarcacoesAcesso", aMarcacoesAcesso);

            AIndex aTitulosLog = new AIndex();
            aTitulosLog.dicIndex = new Dictionary<string, string>();
            aTitulosLog.dicIndex.Add("IX_TitulosLog_IDTitulo", "IDTitulo");
            dicIndexes.Add("TitulosLog", aTitulosLog);

            AIndex aDocumentosLog = new AIndex();
            aDocumentosLog.dicIndex = new Dictionary<string, string>();
            aDocumentosLog.dicIndex.Add("IX_DocumentosLog_IDDocumento", "IDDocumento");
            dicIndexes.Add("DocumentosLog", aDocumentosLog);

            AIndex aDocumentosTiposPagamento = new AIndex();
            aDocumentosTiposPagamento.dicIndex = new Dictionary<string, string>();
            aDocumentosTiposPagamento.dicIndex.Add("IX_DocumentosTiposPagamento_IDDocumento", "IDDocumento");
            dicIndexes.Add("DocumentosTiposPagamento", aDocumentosTiposPagamento);

            AIndex aTiposTituloQuantidades = new AIndex();
            aTiposTituloQuantidades.dicIndex = new Dictionary<string, string>();
            aTiposTituloQuantidades.dicIndex.Add("IX_TiposTituloQuantidades_IDTipoTitulo", "IDTipoTitulo");
            dicIndexes.Add("TiposTituloQuantidades", aTiposTituloQuantidades);

            AIndex aDescontosTiposTitulo = new AIndex();
            aDescontosTiposTitulo.dicIndex = new Dictionary<string, string>();
            aDescontosTiposTitulo.dicIndex.Add("IX_DescontosTiposTitulo_IDTipoTitulo", "IDTipoTitulo");
            dicIndexes.Add("DescontosTiposTitulo", aDescontosTiposTitulo);

            AIndex aPerfisJanelas = new AIndex();
            aPerfisJanelas.dicIndex = new Dictionary<string, string>();
            aPerfisJanelas.dicIndex.Add("IX_PerfisJanelas_IDPerfil", "IDPerfil");
            dicIndexes.Add("PerfisJanelas", aPerfisJanelas);

            AIndex aPerfisPontosVenda = new AIndex();
            aPerfisPontosVenda.dicIndex = new Dictionary<string, string>();
            aPerfisPontosVenda.dicIndex.Add("IX_PerfisPontosVenda_IDPerfil", "IDPerfil");
            dicIndexes.Add("PerfisPontosVenda", aPerfisPontosVenda);

            AIndex aPerfisTarifas = new AIndex();
            aPerfisTarifas.dicIndex = new Dictionary<string, string>();
            aPerfisTarifas.dicIndex.Add("IX_PerfisTarifas_IDPerfil", "IDPerfil");
            dicIndexes.Add("PerfisTarifas", aPerfisTarifas);

            AIndex aPerfisTiposTitulo = new AIndex();
            aPerfisTiposTitulo.dicIndex = new Dictionary<string, string>();
            aPerfisTiposTitulo.dicIndex.Add("IX_PerfisTiposTitulo_IDPerfil", "IDPerfil");
            dicIndexes.Add("PerfisTiposTitulo", aPerfisTiposTitulo);

            AIndex aUtilizadoresLog = new AIndex();
            aUtilizadoresLog.dicIndex = new Dictionary<string, string>();
            aUtilizadoresLog.dicIndex.Add("IX_UtilizadoresLog_IDJanela_Aplicacao", "IDJanela,Aplicacao");
            dicIndexes.Add("UtilizadoresLog", aUtilizadoresLog);

            AIndex aPerfisAcessoZonasAcesso = new AIndex();
            aPerfisAcessoZonasAcesso.dicIndex = new Dictionary<string, string>();
            // The name says IDPerfil but the indexed column is IDPerfilAcesso; SQL uses the column
            // list, and the name only decides whether the index counts as existing.
            aPerfisAcessoZonasAcesso.dicIndex.Add("IX_PerfisAcessoZonasAcesso_IDPerfil", "IDPerfilAcesso");
            aPerfisAcessoZonasAcesso.dicIndex.Add("IX_PerfisAcessoZonasAcesso_IDPerfil_IDZonaAcesso", "IDPerfilAcesso,IDZonaAcesso");
            dicIndexes.Add("PerfisAcessoZonasAcesso", aPerfisAcessoZonasAcesso);

            AIndex aTarifasReservasLog = new AIndex();
            aTarifasReservasLog.dicIndex = new Dictionary<string, string>();
            aTarifasReservasLog.dicIndex.Add("IX_TarifasReservasLog_IDTarifaReserva", "IDTarifaReserva");
            dicIndexes.Add("TarifasReservasLog", aTarifasReservasLog);

            AIndex aClientes = new AIndex();
            aClientes.dicIndex = new Dictionary<string, string>();
            aClientes.dicIndex.Add("IX_Clientes_Serie_Sequencia", "Serie, Sequencia DESC");
            aClientes.dicIndex.Add("IX_Clientes_Cartao", "Cartao");
            dicIndexes.Add("Clientes", aClientes);

            AIndex aTerminais = new AIndex();
            aTerminais.dicIndex = new Dictionary<string, string>();
            // Terminal lookups are indexed both by Endereco and by NumeroSerie, each alone and
            // combined with LeitorAberturaPorta.
            aTerminais.dicIndex.Add("IX_Terminais_Endereco", "Endereco");
            aTerminais.dicIndex.Add("IX_Terminais_Endereco_LeitorAberturaPorta", "Endereco,LeitorAberturaPorta");
            aTerminais.dicIndex.Add("IX_Terminais_NumeroSerie", "NumeroSerie");
            aTerminais.dicIndex.Add("IX_Terminais_NumeroSerie_LeitorAberturaPorta", "NumeroSerie,LeitorAberturaPorta");
            dicIndexes.Add("Terminais", aTerminais);

            AIndex aClientesTarifasPagamentos = new AIndex();
            aClientesTarifasPagamentos.dicIndex = new Dictionary<string, string>();
            aClientesTarifasPagamentos.dicIndex.Add("IX_ClientesTarifasPagamentos_IDTarifaLinha_IDCliente", "IDTarifaLinha,IDCliente");
            aClientesTarifasPagamentos.dicIndex.Add("IX_ClientesTarifasPagamentos_IDTarifaLinha_IDCliente_Pendente", "IDTarifaLinha,IDCliente,Pendente");
            dicIndexes.Add("ClientesTarifasPagamentos", aClientesTarifasPagamentos);

            AIndex aHorariosLinhas = new AIndex();
            aHorariosLinhas.dicIndex = new Dictionary<string, string>();
            aHorariosLinhas.dicIndex.Add("IX_HorariosLinhas_IDHorario", "IDHorario");
            dicIndexes.Add("HorariosLinhas", aHorariosLinhas);

            AIndex aTarifasSessoes = new AIndex();
            aTarifasSessoes.dicIndex = new Dictionary<string, string>();
            aTarifasSessoes.dicIndex.Add("IX_TarifasSessoes_IDTarifa", "IDTarifa");
            dicIndexes.Add("TarifasSessoes", aTarifasSessoes);

            AIndex aZonasAcessoLotacao = new AIndex();
            aZonasAcessoLotacao.dicIndex = new Dictionary<string, string>();
            aZonasAcessoLotacao.dicIndex.Add("IX_ZonasAcessoLotacao_IDZonaAcesso", "IDZonaAcesso");
            dicIndexes.Add("ZonasAcessoLotacao", aZonasAcessoLotacao);

            AIndex aTiposTituloZonasAcesso = new AIndex();
            aTiposTituloZonasAcesso.dicIndex = new Dictionary<string, string>();
            aTiposTituloZonasAcesso.dicIndex.Add("IX_TiposTituloZonasAcesso_IDTipoTitulo", "IDTipoTitulo");
            aTiposTituloZonasAcesso.dicIndex.Add("IX_TiposTituloZonasAcesso_IDZonaAcesso", "IDZonaAcesso");
            dicIndexes.Add("TiposTituloZonasAcesso", aTiposTituloZonasAcesso);

            AIndex aTarifas = new AIndex();
            aTarifas.dicIndex = new Dictionary<string, string>();
            aTarifas.dicIndex.Add("IX_Tarifas_IDEvento", "IDEvento");
            aTarifas.dicIndex.Add("IX_Tarifas_Tipo", "Tipo");
            aTarifas.dicIndex.Add("IX_Tarifas_ValidadeDataInicio", "ValidadeDataInicio DESC");
            aTarifas.dicIndex.Add("IX_Tarifas_ValidadeDataFim", "ValidadeDataFim DESC");
            dicIndexes.Add("Tarifas", aTarifas);

            AIndex aDescontos = new AIndex();
            aDescontos.dicIndex = new Dictionary<string, string>();
            aDescontos.dicIndex.Add("IX_Descontos_Ativo", "Ativo");
            aDescontos.dicIndex.Add("IX_Descontos_Inicio", "Inicio");
            aDescontos.dicIndex.Add("IX_Descontos_Fim", "Fim");
            dicIndexes.Add("Descontos", aDescontos);

            AIndex aPerfisTiposPagamento = new AIndex();
            aPerfisTiposPagamento.dicIndex = new Dictionary<string, string>();
            aPerfisTiposPagamento.dicIndex.Add("IX_PerfisTiposPagamento_IDPerfil", "IDPerfil");
            dicIndexes.Add("PerfisTiposPagamento", aPerfisTiposPagamento);

            AIndex aTiposTitulo = new AIndex();
            aTiposTitulo.dicIndex = new Dictionary<string, string>();
            aTiposTitulo.dicIndex.Add("IX_TiposTitulo_Tipo", "Tipo");
            aTiposTitulo.dicIndex.Add("IX_TiposTitulo_IDTipoFamilia", "IDTipoFamilia");
            aTiposTitulo.dicIndex.Add("IX_TiposTitulo_IDFornecedor", "IDFornecedor");
            dicIndexes.Add("TiposTitulo", aTiposTitulo);

            // A new map on every call, so UpdateDatabase can read it freely without affecting
            // later runs.
            return dicIndexes;
        }

        /// <summary>
        /// Delegates to ASmartResources; GetString and GetImage below read that class's
        /// rmSmartResources.
        /// </summary>
        public static void InitialiseResources()
        {
            ASmartResources.InitialiseResources();
        }

        /// <summary>
        /// Looks the name up for the current thread's UI culture. ResourceManager falls back to the
        /// neutral resources and returns null when the name is absent everywhere, so callers that
        /// concatenate the result get no text rather than an error.
        /// </summary>
        public static string GetString(string strName)
        {
            return ASmartResources.rmSmartResources.GetString(strName, Thread.CurrentThread.CurrentUICulture);
        }

        /// <summary>
        /// Returns the resource as object; the caller casts it to the image type it expects. A
        /// missing name gives null.
        /// </summary>
        public static object GetImage(string strImage)
        {
            return ASmartResources.rmSmartResources.GetObject(strImage, Thread.CurrentThread.CurrentUICulture);
        }

        /// <summary>
        /// Appends one timestamped line to SmartTicket.log in the process user's temp folder,
        /// opening and closing the file on every call. All exceptions are swallowed so that logging
        /// cannot interrupt the caller. A line that cannot be written, for example because another
        /// writer holds the file, is lost silently.
        /// </summary>
        public static void WriteErrorInLog(string strText)
        {
            try
            {
                StreamWriter swLog = new StreamWriter(Path.Combine(Path.GetTempPath(), "SmartTicket.log"), true);
                // Date and time use the current culture's short-date and long-time patterns, so
                // the log line format changes with the culture.
                swLog.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " : " + strText);
                swLog.Flush();
                swLog.Close();
            }
            catch { }
        }

        /// <summary>
        /// Creates the catalog named in the connection string, then fills it. The Database part is
        /// removed so the first connection goes to the login's default catalog, the only place
        /// CREATE DATABASE can run before the new catalog exists. It returns a localized message:
        /// the error text with the exception message if creation failed, or the success text
        /// otherwise.
        /// </summary>
        public static string CreateDataBase(string strPath, string strConnectionString, bool bLocalDatabase)
        {
            string strInitialCatalog = "";
            string strNewConnectionString = "";
            // Example: "Server=s;user id=u;Password=p;Database=shop" gives strInitialCatalog
            // "shop" and a new string with the other parts. Only parts beginning exactly with
            // "Database" are taken out; the catalog name is whatever follows "Database=".
            foreach (string strPart in strConnectionString.Split(';'))
            {
                if (!strPart.StartsWith("Database"))
                {
                    strNewConnectionString += strPart + ";";
                }
                else
                {
                    strInitialCatalog = strPart.Replace("Database=", "");
                }
            }

            // The connection uses the string without the catalog, so it does not fail just because
            // the catalog does not exist yet.
            SqlConnection myConn = new SqlConnection(strNewConnectionString);
            try
            {
                myConn.Open();
                // Doubling any closing bracket keeps the name inside one bracketed identifier. The
                // collation is case-insensitive and accent-sensitive, and every new table's text
                // comparisons inherit it.
                SqlCommand myCommand = new SqlCommand("CREATE DATABASE [" + strInitialCatalog.Replace("]", "]]") + "] COLLATE Latin1_General_CI_AS", myConn);
                myCommand.ExecuteNonQuery();
            }
            catch (Exception Err)
            {
                // A catalog that was not created gets no schema and no default rows.
                return GetString("Erro_ao_criar_base_de_dados") + Err.Message;
            }
            finally
            {
                myConn.Close();
            }
            // Blocks the calling thread for 40 seconds before any schema or default rows are
            // applied to the new catalog.
            Thread.Sleep(40000);
            // The full connection string, with the catalog, is used from here on. The schema must
            // exist before DefaultDatabase, because its inserts need the Entidades, Utilizadores
            // and Perfis tables.
            UpdateDatabase(strPath, strConnectionString, bLocalDatabase);
            DefaultDatabase(strConnectionString, bLocalDatabase);
            return GetString("Base_de_dados_criada_com_sucesso");
        }

        /// <summary>
        /// Maps an XML field type to SQL column syntax. Examples: int with ID on a server database
        /// gives "int identity(1,1)"; on a local database plain "int", so keys must be supplied by
        /// the inserter. nvarchar with "50" gives "nvarchar(50)" and with "MAX" "nvarchar(MAX)".
        /// decimal2 is fixed at (18,13), varbinary is always MAX, and unknown types such as
        /// datetime pass through unchanged.
        /// </summary>
        private static string GetDataType(string strTipo, string strTamanho, bool bIdentificador, bool bLocalDatabase)
        {
            switch (strTipo)
            {
                case "int":
                    if (bIdentificador && !bLocalDatabase)
                    {
                        return "int identity(1,1)";
                    }
                    return "int";
                case "nvarchar":
                    return "nvarchar(" + strTamanho + ")";
                case "decimal":
                    // Leaves the switch to reach the sizing code below, the only path that reads
                    // strTamanho as a number.
                    break;
                case "decimal2":
                    return "decimal(18,13)";
                case "varbinary":
                    return "varbinary(MAX)";
                default:
                    return strTipo;
            }
            // A non-numeric Tamanho throws FormatException here. The precision is capped at 18 and
            // 0 means 18: "10" gives decimal(10,2), "25" gives decimal(18,2) and "0" gives
            // decimal(18,2). The scale is always 2.
            int nTamanho = Convert.ToInt32(strTamanho);
            if (nTamanho > 18)
            {
                nTamanho = 18;
            }
            return "decimal(" + (nTamanho == 0 ? "18" : nTamanho.ToString()) + ",2)";
        }

        /// <summary>
        /// Entry point for a schema held in a string: no file path, and the database is treated as
        /// local, so the per-table Sync attributes decide identity columns.
        /// </summary>
        public static void UpdateLocalDatabase(string strXML, string strConnectionString)
        {
            UpdateDatabase(null, strConnectionString, true, strXML);
        }

        /// <summary>
        /// Brings the connected database up to the XML schema, then makes sure every index from
        /// MenuIndexes exists. Tables and columns are only ever added, widened or turned from int
        /// to nvarchar; nothing is removed apart from indexes and keys rebuilt during a conversion.
        /// Each failing statement is logged and skipped. Any other exception, such as a missing XML
        /// attribute, is logged and ends the run, including the index step.
        /// </summary>
        public static void UpdateDatabase(string strPath, string strConnectionString, bool bLocalDatabaseBase, string strXML = null)
        {
            SqlConnection myConn = new SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                System.Xml.XmlDocument xDocument = null;


                // A path takes precedence over strXML even when smartticket.xml is missing there;
                // in that case no XML is applied and only the index step runs.
                if (!string.IsNullOrEmpty(strPath))
                {
                    // The file name is always smartticket.xml, joined to the folder with a
                    // backslash.
                    strPath += "\\smartticket.xml";
                    if (File.Exists(strPath))
                    {
                        xDocument = new System.Xml.XmlDocument();
                        xDocument.Load(strPath);
                    }
                }
                else if (!string.IsNullOrEmpty(strXML))
                {
                    xDocument = new System.Xml.XmlDocument();
                    xDocument.LoadXml(strXML);
                }


                if (xDocument != null)
                {
                    System.Data.DataTable dataTableTabelasCampos = new System.Data.DataTable("TabelasCampos");
                    // One snapshot of every table's columns is taken up front and queried in
                    // memory. Rows are added by hand below so that later fields see tables and
                    // columns created during this run.
                    new SqlDataAdapter("SELECT INFORMATION_SCHEMA.COLUMNS.TABLE_NAME, INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME, INFORMATION_SCHEMA.COLUMNS.CHARACTER_MAXIMUM_LENGTH, INFORMATION_SCHEMA.COLUMNS.DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS", myConn).Fill(dataTableTabelasCampos);

                    // Expected shape: root Tabelas, each Tabela carrying Nome, plus SyncGet and
                    // SyncPost in local mode, and each Campo carrying Nome, Tipo, Tamanho and ID.
                    // A missing attribute throws NullReferenceException, which the outer catch
                    // logs before stopping everything.
                    foreach (System.Xml.XmlNode xmlTabela in xDocument.SelectNodes("Tabelas/Tabela"))
                    {
                        string strTabela = xmlTabela.Attributes["Nome"].Value;

                        // A per-table copy, so turning local mode off for one table does not carry
                        // over to the next.
                        bool bLocalDatabase = bLocalDatabaseBase;

                        if (bLocalDatabase)
                        {
                            string strSyncGet = xmlTabela.Attributes["SyncGet"].Value;
                            string strSyncPost = xmlTabela.Attributes["SyncPost"].Value;

                            // Only a table with SyncPost "0" and SyncGet not "0" keeps local mode,
                            // and so gets plain int keys. SyncPost "1" drops local mode, as do
                            // both flags at "0"; those tables get identity keys even in a local
                            // database.
                            if (strSyncPost == "1" || (strSyncGet == "0" && strSyncPost == "0"))
                            {
                                bLocalDatabase = false;
                            }
                        }


                        foreach (System.Xml.XmlNode xmlCampo in xmlTabela.SelectNodes("Campo"))
                        {
                            string strCampo = xmlCampo.Attributes["Nome"].Value;
                            string strTipo = xmlCampo.Attributes["Tipo"].Value;
                            string strTamanho = xmlCampo.Attributes["Tamanho"].Value;
                            // Convert.ToBoolean accepts "True" or "False" in any case; a value
                            // such as "1" throws FormatException, which ends the whole run through
                            // the outer catch.
                            bool bIdentificador = Convert.ToBoolean(xmlCampo.Attributes["ID"].Value);

                            string strExecute;

                            //Verificar se a tabela existe
                            if (dataTableTabelasCampos.Select("TABLE_NAME='" + strTabela + "'").Length == 0)
                            {
                                // A table that does not exist yet is created with only the current
                                // field as its single column; later fields of the same table go
                                // through the add-column branch instead.
                                strExecute = "";
                                //Criação de tabela
                                if (bIdentificador)
                                {
                                    // An identifier field becomes the primary key at creation,
                                    // with a constraint named after the column.
                                    strExecute = string.Format("CREATE TABLE dbo.{0} ( [{1}] {2} CONSTRAINT [{1}] PRIMARY KEY);", strTabela, strCampo, GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase));
                                }
                                else
                                {
                                    strExecute = string.Format("CREATE TABLE dbo.{0} ( [{1}] {2} NULL) ;", strTabela, strCampo, GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase));
                                }
                                try
                                {
                                    new SqlCommand(strExecute, myConn).ExecuteNonQuery();
                                    // A row holding only TABLE_NAME is enough for the table-exists
                                    // test above to match from now on; its COLUMN_NAME is empty,
                                    // so later fields still count as missing and get added.
                                    var rowTemp = dataTableTabelasCampos.NewRow();
                                    rowTemp["TABLE_NAME"] = strTabela;
                                    dataTableTabelasCampos.Rows.Add(rowTemp);
                                }
                                catch (Exception ex)
                                {
                                    WriteErrorInLog(GetString("Erro_ao_inserir_tabela") + " " + strTabela + ".");
                                    WriteErrorInLog(ex.ToString());
                                    // When CREATE fails the table stays absent from the snapshot,
                                    // so the next field of the same table tries CREATE again with
                                    // its own column.
                                    continue;
                                }
                            }
                            else
                            {
                                //Verificar se campo existe
                                System.Data.DataRow[] drCampos = dataTableTabelasCampos.Select("TABLE_NAME='" + strTabela + "' AND COLUMN_NAME='" + strCampo + "'");

                                // Columns added here are not recorded in the snapshot, so the same
                                // Campo appearing twice in one table would attempt a second ADD,
                                // and that error would be logged.
                                if (drCampos.Length == 0)
                                {
                                    //Criação de campo
                                    try
                                    {
                                        string strQuery = "";
                                        if (bIdentificador)
                                        {
                                            // The key added to an existing table is named PK_ plus
                                            // the table name, which is the name the
                                            // int-to-nvarchar conversion recreates.
                                            strQuery = string.Format("ALTER TABLE {0} ADD [{1}] {2} CONSTRAINT [{3}] PRIMARY KEY", strTabela, strCampo, GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase), "PK_" + strTabela);
                                        }
                                        else
                                        {
                                            strQuery = string.Format("ALTER TABLE {0} ADD [{1}] {2} NULL;", strTabela, strCampo, GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase));
                                        }
                                        new SqlCommand(strQuery, myConn).ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteErrorInLog(GetString("Erro_ao_inserir_campo") + " " + strCampo + " na tabela " + strTabela);
                                        WriteErrorInLog(ex.ToString());
                                        continue;
                                    }
                                }
                                else
                                {
                                    //Mudar campo                       
                                    if (strTipo == "nvarchar"
                                        && !bIdentificador
                                        && drCampos[0]["CHARACTER_MAXIMUM_LENGTH"] != System.DBNull.Value
                                        && strTamanho != "MAX" && Convert.ToInt32(strTamanho) > Convert.ToInt32(drCampos[0]["CHARACTER_MAXIMUM_LENGTH"]))
                                    {
                                        // Widening only: the XML size must be a number larger than
                                        // the current one. For example, current 50 with XML 100
                                        // runs ALTER to nvarchar(100), while XML 30 leaves the
                                        // column unchanged. Identifier columns are never resized
                                        // here.
                                        try
                                        {
                                            new SqlCommand(string.Format("ALTER TABLE {0} ALTER COLUMN [{1}] {2} NULL;", strTabela, strCampo, GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase)), myConn).ExecuteNonQuery();
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteErrorInLog(GetString("Erro_ao_alterar_campo") + " " + strCampo + " na tabela " + strTabela);
                                            WriteErrorInLog(ex.ToString());
                                        }
                                    }

                                    // Autonumeração
                                    if (strTipo == "nvarchar"
                                        && drCampos[0]["DATA_TYPE"].ToString() == "int")
                                    {
                                        // Handles a field declared nvarchar that is still int in
                                        // the database. All IX_<table>_ indexes are dropped first,
                                        // because SQL Server refuses to alter or drop an indexed
                                        // column. Any failure in the sequence is logged once and
                                        // the remaining steps are skipped, so the table can be
                                        // left part-way converted.
                                        try
                                        {
                                            System.Data.DataTable dataTableIndexes = new System.Data.DataTable();
                                            // In LIKE, '_' matches any single character, so this
                                            // query can return more names than wanted; the
                                            // StartsWith check below keeps only the exact
                                            // IX_<table>_ prefix.
                                            new SqlDataAdapter("SELECT name FROM sys.indexes where name like 'IX_" + strTabela + "_%'", myConn).Fill(dataTableIndexes);
                                            foreach (System.Data.DataRow drIndexes in dataTableIndexes.Rows)
                                            {
                                                if (drIndexes["name"].ToString().StartsWith("IX_" + strTabela + "_"))
                                                {
                                                    // Dropped indexes are recreated by the index step at
                                                    // the end, because its list of existing names is
                                                    // read only after this loop.
                                                    new SqlCommand("DROP INDEX " + strTabela + "." + drIndexes["name"], myConn).ExecuteNonQuery();
                                                }
                                            }
                                            // A key column cannot change type in place. It is
                                            // copied to <field>Temp as nvarchar and to a new int
                                            // Sequencia, the original is dropped, the copy is
                                            // renamed back, made NOT NULL and turned into a
                                            // clustered PK_<table>. Sequencia keeps the old
                                            // numeric values.
                                            if (bIdentificador)
                                            {
                                                // ExecuteScalar returns null when the table has no
                                                // primary key, and then no DROP is attempted.
                                                var pkName = new SqlCommand("SELECT name FROM sys.key_constraints WHERE [type] = 'PK' AND [parent_object_id] = Object_id('dbo." + strTabela + "')", myConn).ExecuteScalar();
                                                if (pkName != null)
                                                {
                                                    new SqlCommand(string.Format("ALTER TABLE {0} DROP CONSTRAINT {1};", strTabela, pkName.ToString()), myConn).ExecuteNonQuery();
                                                }
                                                new SqlCommand(string.Format("ALTER TABLE {0} ADD [{1}] {2} NULL;", strTabela, strCampo + "Temp", GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase)), myConn).ExecuteNonQuery();
                                                new SqlCommand(string.Format("ALTER TABLE {0} ADD [{1}] {2} NULL;", strTabela, "Sequencia", GetDataType("int", "0", false, bLocalDatabase)), myConn).ExecuteNonQuery();
                                                new SqlCommand(string.Format("UPDATE {0} SET {1} = {2}", strTabela, strCampo + "Temp", strCampo), myConn).ExecuteNonQuery();
                                                new SqlCommand(string.Format("UPDATE {0} SET {1} = {2}", strTabela, "Sequencia", strCampo), myConn).ExecuteNonQuery();

                                                // Sequencia is recorded in the snapshot so that a
                                                // later Campo named Sequencia in the same table is
                                                // treated as existing and not added again.
                                                if (dataTableTabelasCampos.Select("TABLE_NAME='" + strTabela + "' AND COLUMN_NAME='Sequencia'").Length == 0)
                                                {
                                                    var rowTemp = dataTableTabelasCampos.NewRow();
                                                    rowTemp["TABLE_NAME"] = strTabela;
                                                    rowTemp["COLUMN_NAME"] = "Sequencia";
                                                    dataTableTabelasCampos.Rows.Add(rowTemp);
                                                }

                                                new SqlCommand(string.Format("ALTER TABLE {0} DROP COLUMN {1}", strTabela, strCampo), myConn).ExecuteNonQuery();
                                                // sp_rename gives the nvarchar copy the original
                                                // column name, so queries by that name keep working.
                                                new SqlCommand(string.Format("sp_rename '{0}.{1}', '{2}', 'COLUMN';", strTabela, strCampo + "Temp", strCampo), myConn).ExecuteNonQuery();
                                                // The column must be NOT NULL before it can carry
                                                // the primary key added on the next line.
                                                new SqlCommand(string.Format("ALTER TABLE {0} ALTER COLUMN [{1}] {2} NOT NULL", strTabela, strCampo, GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase)), myConn).ExecuteNonQuery();
                                                new SqlCommand(string.Format("ALTER TABLE {0} ADD CONSTRAINT {2} PRIMARY KEY CLUSTERED({1})", strTabela, strCampo, "PK_" + strTabela), myConn).ExecuteNonQuery();

                                            }
                                            else
                                            {
                                                // A non-key column has no key in the way, so its
                                                // type is changed in place; existing int values are
                                                // converted to text.
                                                new SqlCommand(string.Format("ALTER TABLE {0} ALTER COLUMN [{1}] {2} NULL;", strTabela, strCampo, GetDataType(strTipo, strTamanho, bIdentificador, bLocalDatabase)), myConn).ExecuteNonQuery();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteErrorInLog(GetString("Erro_ao_alterar_campo") + " " + strCampo + " na tabela " + strTabela);
                                            WriteErrorInLog(ex.ToString());
                                        }
                                    }
                                }
                            }

                        }
                    }
                }



                //Verificar indexes
                Dictionary<string, AIndex> dicIndexes = MenuIndexes();
                System.Data.DataTable dataTableIndexesBD = new System.Data.DataTable();
                // This read happens after all table work, so indexes dropped by conversions count
                // as missing and are rebuilt. It runs even when no XML was loaded.
                new SqlDataAdapter("SELECT name FROM sys.indexes where name like 'IX%'", myConn).Fill(dataTableIndexesBD);

                foreach (string strIndex in dicIndexes.Keys)
                {
                    AIndex aIndex = dicIndexes[strIndex];

                    foreach (string strCampo in aIndex.dicIndex.Keys)
                    {
                        // Presence is checked by name only, across the whole database, not per
                        // table.
                        if (dataTableIndexesBD.Select("name='" + strCampo + "'").Length == 0)
                        {
                            try
                            {
                                // One batch creates the index, rebuilds it with fill factor 100
                                // and then reorganizes it. If the table or a column does not
                                // exist, the error is logged and the loop continues with the next
                                // index.
                                new SqlCommand("CREATE INDEX " + strCampo + " ON " + strIndex + "(" + aIndex.dicIndex[strCampo] + ");\r\n" +
                                             "ALTER INDEX " + strCampo + " ON " + strIndex + " REBUILD WITH(FILLFACTOR = 100);\r\n" +
                                             "ALTER INDEX " + strCampo + " ON " + strIndex + " REORGANIZE", myConn).ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                WriteErrorInLog(GetString("Erro_ao_alterar_indice") + " " + strCampo + " na tabela " + strIndex);
                                WriteErrorInLog(ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by connection failures, XML load or parse errors and missing attributes;
                // everything left in the run is abandoned, but the caller sees no exception.
                WriteErrorInLog(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Seeds one entity, one administrator user and one administrator profile in a single
        /// batch. Nothing checks for existing rows first, so this is meant to follow creation of an
        /// empty catalog. Errors are logged, not thrown.
        /// </summary>
        public static void DefaultDatabase(string strConnectionString, bool bLocalDatabase)
        {
            SqlConnection myConn = new SqlConnection(strConnectionString);
            try
            {
                myConn.Open();

                // A local database has plain int keys (see GetDataType), so IDs are written
                // explicitly as 1. The server form leaves the keys to the identity columns.
                if (bLocalDatabase)
                {
                    new SqlCommand("INSERT INTO Entidades(IDEntidade,Nome,Email,Localidade) VALUES(1,'SeltaLia Lda','comercial@seltalia.example','Vila Exemplo');\r\n" +
                                 "INSERT INTO Utilizadores(IDUtilizador,Nome,Password,Ativo) VALUES(1,'Administrador','<admin-password-hash>',1);\r\n" +
                                 "INSERT INTO Perfis(IDPerfil,Nome) VALUES(1,'Administrador')", myConn).ExecuteNonQuery();
                }
                else
                {
                    new SqlCommand("INSERT INTO Entidades(Nome,Email,Localidade) VALUES('SeltaLia Lda','comercial@seltalia.example','Vila Exemplo');\r\n" +
                                 "INSERT INTO Utilizadores(Nome,Password,Ativo) VALUES('Administrador','<admin-password-hash>',1);\r\n" +
                                 "INSERT INTO Perfis(Nome) VALUES('Administrador')", myConn).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                WriteErrorInLog(ex.ToString());
            }
            finally
            {
                myConn.Close();
            }
        }

        /// <summary>
        /// Carries one terminal command request: target terminal, command, address, employee IDs,
        /// an add/remove flag and the connection string to use.
        /// </summary>
        public class ACommandWeb
        {    public int nIDTerminal { get; set; }
            public Comandos nComando { get; set; }
            public string strEndereco { get; set; }
            public List<int> lIDFuncionarios { get; set; }
            public bool bAdicionar { get; set; }
            public string strConnection { get; set; }
        }

        /// <summary>
        /// Terminal command codes. Each member has an explicit number, so reordering or inserting
        /// members does not change existing values.
        /// </summary>
        public enum Comandos
        {
            AcertarRelogio = 0,
            LerRelogio = 1,
            RecolherMarcacoes = 2,
            ImportarMarcacoes = 3,
            ApagarMarcacoes = 4,
            EnviarConfiguracoes = 5,
            EnviarConfiguracoesSireneParte1 = 6,
            EnviarConfiguracoesSireneParte2 = 7,
            AcessoPermitido = 8,
            AcessoPermitidoLow = 9,
            AcessoNegado = 10,
            AcessoCartaoNaoRegistado = 11,
            ReleLigado = 12,
            ReleDesligado = 13,
            RegistarTerminal = 14,
            RecolherBiometrias = 15,
            EnviarCartoes = 16,
            RecolherMarcacoesOnline = 17,
            RecolherMarcacoesOnlineRondas = 18,
            ValidarHorarioLivre = 19,
            PontoAcessos = 20,
            Rondas = 21,
            ReiniciarTerminal = 22,
            AbrirPorta = 23,
            AtualizarFirmware = 24,
            EnviarServicos = 25,
            EnviarVeiculos = 26
        }

        /// <summary>
        /// Sends a JSON command by one of two routes. With an empty address and a print-server URL
        /// it goes through the web service and returns without opening a socket. Otherwise the
        /// UTF-8 bytes are written once over TCP, with no length prefix and no reply read. TCP
        /// errors are logged by message only; web service exceptions are not caught.
        /// </summary>
        public static void SendComand(string strEndereco, string strPorta, string strDataJson, string strGUID, string strURLPrinterServer)
        {
            if (strEndereco == "" && strURLPrinterServer != "")
            {
                WSPrinterServer.WSPrinterServer wS = new WSPrinterServer.WSPrinterServer(strURLPrinterServer);
                // The second token argument is the same name followed by the current UTC date as
                // yyyyMMdd, reversed character by character, so it changes at each UTC midnight.
                string strToken = wS.GetToken("SmartTicketWS", new string(("SmartTicketWS" + DateTime.UtcNow.ToString("yyyyMMdd")).Reverse().ToArray()));
                if (!string.IsNullOrEmpty(strToken))
                {
                    // Without a token the command is dropped silently.
                    wS.SetCommandPrinter(strToken, strGUID, strDataJson);
                }
                return;
            }

            TcpClient tcpClient = null; NetworkStream nwStream = null;
            try
            {
                var data = Encoding.UTF8.GetBytes(strDataJson);

                System.Net.IPAddress ipNetwork;

                // A literal IP is used directly; a host name is resolved through DNS and the first
                // returned address is used, whatever its family.
                if (IPAddress.TryParse(strEndereco, out ipNetwork))
                {
                    // The port may carry a "TCP" prefix: "TCP5000" and "5000" both give 5000. The
                    // TcpClient constructor connects at once, so a refused or unreachable host
                    // throws here and is logged.
                    tcpClient = new TcpClient(strEndereco, int.Parse(strPorta.Replace("TCP", "")));
                }
                else
                {
                    IPHostEntry ipHostEntry = Dns.GetHostEntry(strEndereco);
                    if (ipHostEntry != null && ipHostEntry.AddressList.Length > 0)
                    {
                        tcpClient = new TcpClient(ipHostEntry.AddressList[0].ToString(), int.Parse(strPorta.Replace("TCP", "")));
                    }
                }

                if (tcpClient != null)
                {
                    nwStream = tcpClient.GetStream();
                    // Writing only when connected means a socket that has already closed sends
                    // nothing and raises no error.
                    if (tcpClient.Connected)
                    {
                        nwStream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorInLog(ex.Message);
            }
            finally
            {
                // The stream is closed first. The client is closed only while it still reports
                // Connected, and both references are cleared.
                if (nwStream != null)
                {
                    nwStream.Close();
                }
                nwStream = null;
                if (tcpClient != null && tcpClient.Connected)
                {
                    tcpClient.Close();
                }
                tcpClient = null;
            }
        }

        /// <summary>
        /// Same TCP send as SendComand, without the web-service route. It prefers the first IPv4
        /// address of a host name; when there is none, no socket is opened and nothing is sent or
        /// logged.
        /// </summary>
        public static void SendComandTerm(string strEndereco, string strPorta, string strDataJson)
        {
            TcpClient tcpClient = null; NetworkStream nwStream = null;
            try
            {
                var data = Encoding.UTF8.GetBytes(strDataJson);

                System.Net.IPAddress ipNetwork;

                if (IPAddress.TryParse(strEndereco, out ipNetwork))
                {
                    tcpClient = new TcpClient(strEndereco, int.Parse(strPorta.Replace("TCP", "")));
                }
                else
                {
                    IPHostEntry ipHostEntry = Dns.GetHostEntry(strEndereco);
                    if (ipHostEntry != null)
                    {
                        foreach (System.Net.IPAddress ip in ipHostEntry.AddressList)
                        {
                            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                tcpClient = new TcpClient(ip.ToString(), int.Parse(strPorta.Replace("TCP", "")));
                                break;
                            }
                        }
                    }
                }

                if (tcpClient != null)
                {
                    nwStream = tcpClient.GetStream();
                    if (tcpClient.Connected)
                    {
                        nwStream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorInLog(ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so every call blocks at least two seconds before
                // the stream and client are closed.
                Thread.Sleep(2000);
                if (nwStream != null)
                {
                    nwStream.Close();
                }
                nwStream = null;
                if (tcpClient != null && tcpClient.Connected)
                {
                    tcpClient.Close();
                }
                tcpClient = null;
            }
        }


        /// <summary>
        /// Writes two lines to a serial customer display. The port opens with SerialPort defaults
        /// (9600 baud, 8 data bits, no parity, one stop bit). Open and Write exceptions, including
        /// a missing or busy port and 500 ms write timeouts, reach the caller.
        /// </summary>
        public static void SendComandCustomerDisplay(string strPorta, ACustomerDisplay ob, int nMaximoPorLinha)
        {
            using (var sp = new SerialPort(strPorta))
            {
                sp.ReadTimeout = 500;
                sp.WriteTimeout = 500;
                sp.Open();
                if (sp.IsOpen)
                {
                    // The single byte 0x0C is written before any text.
                    byte[] data = new byte[] { 0x0c };
                    sp.Write(data, 0, data.Length);
                    string strLinha1 = StringUtils.left(ob.strLinha1, nMaximoPorLinha);
                    string strLinha2 = StringUtils.right(ob.strLinha2, nMaximoPorLinha);
                    sp.Write(strLinha1 + strLinha2);
                }
                sp.Close();
            }
        }



        /// <summary>
        /// Resolves this machine's own name through DNS and returns the HostName of the entry;
        /// lookup errors propagate.
        /// </summary>
        public static string GetLocalHostName()
        {
            return Dns.GetHostEntry(Dns.GetHostName()).HostName;
        }

        /// <summary>
        /// Reverse lookup; on any failure the input is returned unchanged, so the caller always
        /// gets a displayable string.
        /// </summary>
        public static string GetHostName(string strIP)
        {

            try
            {
                return Dns.GetHostEntry(strIP).HostName;
            }
            catch { }

            return strIP;
        }

        /// <summary>
        /// Each IPv4 address overwrites the previous one, so the last one in the DNS list wins. The
        /// result is "" when the host has only IPv6 addresses, and lookup errors propagate.
        /// </summary>
        public static string GetIPAddress(string strHostName)
        {
            string strIP = "";
            IPHostEntry iPHostEntry = Dns.GetHostEntry(strHostName);
            foreach (IPAddress iPAddress in iPHostEntry.AddressList)
            {

                if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    strIP = iPAddress.ToString();
                }
            }

            return strIP;
        }

        /// <summary>
        /// Formats a duration as [-]HH:MM with hours not wrapped at 24. null and DBNull give
        /// "00:00". A TimeSpan is used as is; any other value is converted to DateTime and measured
        /// from the fixed base date in the code. Examples: 25h30m gives "25:30", 100h gives
        /// "100:00", and 90 seconds gives "00:01" because seconds are truncated.
        /// </summary>
        public static string FormatTimeSpan(object obValue)
        {
            if (obValue == null || obValue == System.DBNull.Value)
            {
                return "00:00";
            }

            TimeSpan tsValue = TimeSpan.Zero;

            if (obValue.GetType() == typeof(TimeSpan))
            {
                tsValue = (TimeSpan)obValue;
            }
            else
            {
                tsValue = Convert.ToDateTime(obValue).Subtract(new DateTime(1900, 1, 1, 00, 00, 00));
            }

            // The sign is taken once here and the parts are formatted as absolute values: -5400 s
            // gives hour -1 and remainder -1800, which prints "-01:30". A value of -30 s prints
            // "-00:00".
            string strSinal = (tsValue.TotalSeconds < 0) ? "-" : "";

            long lRemainder = 0;
            // DivRem truncates toward zero, so the remainder has the sign of the total and needs
            // Math.Abs below.
            long lHour = Math.DivRem((long)tsValue.TotalSeconds, (long)3600, out lRemainder);

            return strSinal + Convert.ToInt32(Math.Abs(lHour)).ToString("00") + ":" + Convert.ToInt32(Math.Abs(lRemainder / 60)).ToString("00");
        }


        /// <summary>
        /// Parses "H" or "H:M", with '.' also accepted as separator. Examples: "8" gives 8h, "8:30"
        /// gives 8h30m, "-1.15" gives -1h15m, and "1:90" gives 2h30m because minutes are not
        /// range-checked. Three parts, empty text, non-numbers and null return false and leave
        /// tsTime unchanged.
        /// </summary>
        public static bool ParseTimeSpan(string strParseTime, ref TimeSpan tsTime)
        {
            try
            {
                // Every '-' is removed before splitting, so the sign is handled separately below
                // rather than by Convert.ToInt32.
                string[] strValues = strParseTime.Replace("-", "").Replace(".", ":").Split(':');

                switch (strValues.Length)
                {
                    case 1:
                        tsTime = TimeSpan.FromHours(Convert.ToInt32(strValues[0]));
                        break;
                    case 2:
                        tsTime = TimeSpan.FromHours(Convert.ToInt32(strValues[0])) + TimeSpan.FromMinutes(Convert.ToInt32(strValues[1]));
                        break;
                    default:
                        return false;
                }

                // The sign is applied to the whole value, so "-1:15" means minus 75 minutes, not
                // -60 + 15.
                if (strParseTime.StartsWith("-"))
                {
                    tsTime = tsTime.Negate();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one audit row with parameters, so the text values are never part of the SQL
        /// string. The caller's connection must already be open. The time is local, not UTC, and
        /// exceptions reach the caller.
        /// </summary>
        public static void SetUtilizadoresLog(SqlConnection myConn, int nIDJanela, string strIDRegisto, string strUtilizador, string strOperacao)
        {
            SqlCommand myCommandLog = new SqlCommand("INSERT INTO UtilizadoresLog(Aplicacao,DataHora,IDJanela,IDRegisto,Utilizador,Operacao) VALUES(@Aplicacao,@DataHora,@IDJanela,@IDRegisto,@Utilizador,@Operacao)", myConn);
            myCommandLog.Parameters.AddWithValue("Aplicacao", "SmartTicket");
            myCommandLog.Parameters.AddWithValue("DataHora", DateTime.Now);
            myCommandLog.Parameters.AddWithValue("IDJanela", nIDJanela);
            myCommandLog.Parameters.AddWithValue("IDRegisto", strIDRegisto);
            myCommandLog.Parameters.AddWithValue("Utilizador", strUtilizador);
            myCommandLog.Parameters.AddWithValue("Operacao", strOperacao);
            myCommandLog.ExecuteNonQuery();
        }

        /// <summary>
        /// Process-wide license state. It starts at the professional version with demo limits and
        /// is overwritten by the first VerificarLicenca overload; the second overload does not
        /// touch it.
        /// </summary>
        public static Versoes enLicencaVersao = Versoes.PROFISSIONAL;
        public static string strNumeroSerie = "Demo";
        public static string strNIF = "Demo";
        public static int nLimiteClientes = 5;
        public static int nLimiteUtilizadores = 5;
        public static int nLimiteEntidades = 1;
        public static int nLimiteTerminais = 1;
        /// <summary>
        /// Must be set before calling VerificarLicenca: when true, licenses are not filtered by
        /// computer name.
        /// </summary>
        public static bool bDatabaseLocal = false;

        public enum Versoes
        {
            DEMO = 0, PROFISSIONAL = 1
        }

        /// <summary>
        /// Reads this application's license rows, newest first, and validates each in turn until
        /// one passes. A valid row's details, returned through dicLicenca, are copied into the
        /// static fields; with no valid row the version becomes DEMO and demo limits are applied.
        /// It returns "" on success, or the last validation or no-license message.
        /// </summary>
        public static string VerificarLicenca(SqlConnection myConn, string strAplicacao)
        {
            bool bDemo = true;

            Dictionary<string, string> dicLicenca = new Dictionary<string, string>();

            // With a local database the computer filter is left out of the SQL. @Computador is
            // still added below; SQL Server ignores a parameter the text does not use.
            string strComputador = bDatabaseLocal ? "" : " AND Computador=@Computador";

            System.Data.DataTable dataTable = new System.Data.DataTable();
            SqlDataAdapter daLicencas = new SqlDataAdapter("SELECT * FROM Licencas WHERE Aplicacao=@Aplicacao" + strComputador + " ORDER BY DataHora DESC", myConn);
            daLicencas.SelectCommand.Parameters.AddWithValue("@Aplicacao", strAplicacao ?? "");
            daLicencas.SelectCommand.Parameters.AddWithValue("@Computador", Environment.MachineName);
            daLicencas.Fill(dataTable);
            string strError = "";
            foreach (System.Data.DataRow drLicenca in dataTable.Rows)
            {
                // The validator returns true for a valid code and fills dicLicenca and strError by
                // reference; bDemo is its negation.
                bDemo = !ALicenciador.ALicenciadorCliente.ValidarCodigoRegisto(drLicenca["CodigoRegisto"].ToString(), drLicenca["NumeroSerie"].ToString(), strAplicacao, ref dicLicenca, ref strError);
                if (strError != "")
                {
                    WriteErrorInLog("Nº Série :" + drLicenca["NumeroSerie"].ToString() + " | " + strError);
                }
                if (!bDemo)
                {
                    // Clears any message left by earlier failing rows, so a later valid row makes
                    // the method return "".
                    strError = "";
                    break;
                }
            }
            // With no rows, bDemo keeps its initial true and this message becomes the return
            // value.
            if (dataTable.Rows.Count == 0)
            {
                strError = "Não existe licença registada para o computador " + Environment.MachineName;
                WriteErrorInLog(strError);
            }

            // Demo values replace anything a failed validation left in dicLicenca, so the static
            // fields below always come from one consistent set.
            if (bDemo)
            {
                enLicencaVersao = Versoes.DEMO;
                dicLicenca.Clear();
                dicLicenca.Add("NumeroSerie", "Demo");
                dicLicenca.Add("NIF", "Demo");
                dicLicenca.Add("LimiteFuncionarios", "5");
                dicLicenca.Add("LimiteUtilizadores", "5");
                dicLicenca.Add("LimiteEntidades", "1");
                dicLicenca.Add("LimiteTerminais", "1");
                dicLicenca.Add("Modulos", "11111111111111");
            }

            // Only the listed keys are copied; others, such as Modulos, are ignored here. The
            // license key LimiteFuncionarios feeds nLimiteClientes, and a non-numeric limit makes
            // Convert.ToInt32 throw to the caller.
            foreach (string strKey in dicLicenca.Keys)
            {
                switch (strKey)
                {
                    case "NumeroSerie":
                        strNumeroSerie = dicLicenca["NumeroSerie"];
                        break;
                    case "NIF":
                        strNIF = dicLicenca["NIF"];
                        break;
                    case "LimiteFuncionarios":
                        nLimiteClientes = Convert.ToInt32(dicLicenca["LimiteFuncionarios"]);
                        break;
                    case "LimiteUtilizadores":
                        nLimiteUtilizadores = Convert.ToInt32(dicLicenca["LimiteUtilizadores"]);
                        break;
                    case "LimiteEntidades":
                        nLimiteEntidades = Convert.ToInt32(dicLicenca["LimiteEntidades"]);
                        break;
                    case "LimiteTerminais":
                        nLimiteTerminais = Convert.ToInt32(dicLicenca["LimiteTerminais"]);
                        break;
                }
            }

            // Set only after the limits are copied; in the demo case the version was already set
            // above.
            if (!bDemo)
            {
                enLicencaVersao = Versoes.PROFISSIONAL;
            }

            return strError;
        }

        /// <summary>
        /// Same validation loop, but always filtered by this computer and changing no static field.
        /// Results come back only through the ref arguments. With no rows, bDemo and dicLicenca
        /// keep whatever the caller passed in, and the return value is "".
        /// </summary>
        public static string VerificarLicenca(SqlConnection myConn, string strAplicacao, ref Dictionary<string, string> dicLicenca, ref bool bDemo)
        {
            System.Data.DataTable dataTable = new System.Data.DataTable();
            SqlDataAdapter daLicencas = new SqlDataAdapter("SELECT * FROM Licencas WHERE Aplicacao=@Aplicacao AND Computador=@Computador ORDER BY DataHora DESC", myConn);
            daLicencas.SelectCommand.Parameters.AddWithValue("@Aplicacao", strAplicacao ?? "");
            daLicencas.SelectCommand.Parameters.AddWithValue("@Computador", Environment.MachineName);
            daLicencas.Fill(dataTable);
            string strError = "";
            foreach (System.Data.DataRow drLicenca in dataTable.Rows)
            {
                bDemo = !ALicenciador.ALicenciadorCliente.ValidarCodigoRegisto(drLicenca["CodigoRegisto"].ToString(), drLicenca["NumeroSerie"].ToString(), strAplicacao, ref dicLicenca, ref strError);
                if (strError != "")
                {
                    WriteErrorInLog("Nº Série :" + drLicenca["NumeroSerie"].ToString() + " | " + strError);
                }
                if (!bDemo)
                {
                    strError = "";
                    break;
                }
            }


            return strError;
        }


        /// <summary>
        /// Tells a fresh session apart from an expired one. It is true only when ASP.NET has just
        /// created a new session while the request still carried a non-empty ASP.NET_SessionId
        /// cookie, which means the browser sent an ID the server no longer holds. A different
        /// session cookie name in configuration would make this return false.
        /// </summary>
        public static bool IsSessionTimedOut()
        {

            System.Web.HttpContext ctx = System.Web.HttpContext.Current;

            if (ctx == null)
            {
                throw new Exception("This method can only be used in a web application");
            }

            if (ctx.Session == null)
            {
                return false; //There is no session in place to determine if it expired
            }

            if (!ctx.Session.IsNewSession)
            {
                return false; //This is an old session so it hasnt expired
            }

            System.Web.HttpCookie cookie = ctx.Request.Cookies["ASP.NET_SessionId"];

            if (cookie == null)
            {
                return false;//There are not cookies used, so it cannot expire
            }

            if (!string.IsNullOrEmpty(cookie.Value))
            {
                return true;//The session timed out since the session cookie exists, but it is marked as new.
            }

            return false;
        }

        /// <summary>
        /// Shortens a person's name to at most nTamanhoMaximo characters. Example with a limit of
        /// 15: "Ana Maria Sousa Pereira" (23 characters) becomes "Ana Pereira" (11), then gains "
        /// M. " because "Ana M. Pereira" is 14; " S. " would reach 18 and is skipped. Any
        /// exception, such as a null name, is logged and "" is returned.
        /// </summary>
        public static string GetShortName(string strName, int nTamanhoMaximo, bool bReplaceChars = false)
        {
            string strNameCalc = "";
            try
            {
                // Only these exact lower- and upper-case connectors are removed, and only between
                // spaces, so "Da" or a leading "de" stays.
                strName = strName.Replace(" da ", " ");
                strName = strName.Replace(" DA ", " ");
                strName = strName.Replace(" de ", " ");
                strName = strName.Replace(" DE ", " ");
                strName = strName.TrimEnd(' ');

                if (strName.Length > nTamanhoMaximo)
                {
                    string strFirstName = "";
                    string strLastName = "";
                    ArrayList arMidleNames = new ArrayList();


                    string[] strNames = strName.Split(' ');

                    for (int i = 0; i < strNames.Length; i++)
                    {
                        // Empty parts from repeated spaces are skipped, but the first and last
                        // positions are still decided by index in the raw split.
                        if (strNames[i] != "")
                        {
                            if (i == 0)
                            {
                                strFirstName = strNames[0];
                            }
                            else if (i == strNames.Length - 1)
                            {
                                strLastName = strNames[i];
                            }
                            else
                            {
                                arMidleNames.Add(strNames[i]);
                            }
                        }
                    }

                    strNameCalc = strFirstName + " " + strLastName;

                    // When first plus last name alone is too long, the result is simply cut to the
                    // limit and middle names are not tried.
                    if (strNameCalc.Length > nTamanhoMaximo)
                    {
                        strNameCalc = strNameCalc.Substring(0, nTamanhoMaximo < strNameCalc.Length ? nTamanhoMaximo : strNameCalc.Length);
                    }
                    else
                    {
                        string strNewMidleName = "";
                        // Initials are tried in order and each is kept only if the whole name
                        // still fits; a skipped initial does not stop later, shorter attempts.
                        foreach (string strMidleName in arMidleNames)
                        {
                            string strChacFist = " " + strMidleName.Substring(0, 1).ToUpper() + ". ";
                            if ((strFirstName + strNewMidleName + strChacFist + strLastName).Length <= nTamanhoMaximo)
                            {
                                strNewMidleName += strChacFist;
                            }
                        }

                        if (strNewMidleName != "")
                        {
                            strNameCalc = strFirstName + strNewMidleName + strLastName;
                        }
                    }
                }
                else
                {
                    strNameCalc = strName;
                }

                // Replaces characters position by position using two parallel strings: each
                // character found in charsTraining is swapped for the character at the same index
                // of charsReplace. The strings must stay aligned. Symbols map to spaces, the
                // length never changes, and "João" becomes "Joao".
                if (bReplaceChars)
                {
                    int nPos = 0;
                    string charsTraining = "ÀÁÃÂÉÊÍÓÕÔÚÜÇàáãâéêíóõôúüçüäïöëÿ!#¬^´`¹²³ªº<>";
                    string charsReplace = "AAAAEEIOOOUUCaaaaeeiooouucuaioey             ";
                    for (int i = 0; i < strNameCalc.Length; i++)
                    {
                        if ((nPos = charsTraining.IndexOf(strNameCalc[i])) != -1)
                        {
                            strNameCalc = strNameCalc.Remove(i, 1);
                            strNameCalc = strNameCalc.Insert(i, charsReplace.Substring(nPos, 1));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorInLog(ex.ToString());
            }

            return strNameCalc;
        }

        /// <summary>
        /// Keeps one row per distinct reason text. Delete-then-insert avoids duplicates without
        /// needing a key. An empty text is ignored, a null text throws, and text longer than 50
        /// characters is cut to its first 50 before both statements.
        /// </summary>
        public static void SetMotivo(SqlConnection myConn, string strMotivo)
        {
            if (strMotivo != "")
            {
                if (strMotivo.Length > 50)
                {
                    strMotivo = strMotivo.Substring(0, 50);
                }
                SqlCommand cmdInsertMotivo = new SqlCommand("DELETE FROM Motivos WHERE Motivo=@Motivo; INSERT INTO Motivos(Motivo) VALUES(@Motivo)", myConn);
                cmdInsertMotivo.Parameters.AddWithValue("@Motivo", strMotivo);
                cmdInsertMotivo.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads a Crystal report from a temporary copy of the file and points every table,
        /// including subreport tables, at the given connection's server and catalog. It sets the
        /// parameters that the hashtable supplies, exports to the chosen format and mails the
        /// result as one attachment named strNome. The body is strNome when strCorpo is empty. Any
        /// error is rethrown wrapped with its full text, and the report is always closed and
        /// disposed.
        /// </summary>
        public static void ExportReportByEmail(SqlConnection myConn, string strEmailPara, string strFile, string strNome, Hashtable hReportParameters, ExportFormatType type, string strAssunto = "Smart TICKET", string strCorpo = "")
        {
            ReportDocument crystalReport = new CrystalDecisions.CrystalReports.Engine.ReportDocument();

            try
            {
                string[] strConnectionList = myConn.ConnectionString.Split(';');

                crystalReport.Load(strFile, OpenReportMethod.OpenReportByTempCopy);

                string strServerName = myConn.DataSource;
                string strDatabaseName = myConn.Database;

                // The user and password are taken by position: part 1 and part 2 of the connection
                // string, after the first '='. With "Server=s;user id=u;Password=p;Database=d"
                // this gives "u" and "p", the layout that GetConnectionString produces for SQL
                // logins.
                string strUserIDTemp = strConnectionList[1].Substring(strConnectionList[1].IndexOf('=') + 1);
                string strPasswordTemp = strConnectionList[2].Substring(strConnectionList[2].IndexOf('=') + 1);

                ConnectionInfo connectionInfo = new ConnectionInfo();

                connectionInfo.ServerName = strServerName;
                connectionInfo.DatabaseName = strDatabaseName;
                connectionInfo.UserID = strUserIDTemp;
                connectionInfo.Password = strPasswordTemp;

                // Subreports keep their own table lists, so they need the logon applied separately
                // as well as the main report.
                SetDBLogonForSubreports(connectionInfo, crystalReport);
                SetDBLogonForReport(connectionInfo, crystalReport);

                foreach (ParameterFieldDefinition parametro in crystalReport.DataDefinition.ParameterFields)
                {
                    // Only parameters present in the hashtable are set; report parameters without
                    // a matching key keep whatever value the report file holds.
                    if (hReportParameters.Contains(parametro.Name))
                    {
                        crystalReport.SetParameterValue(parametro.Name, hReportParameters[parametro.Name]);
                    }
                }

                Stream btFile = crystalReport.ExportToStream(type);

                // The export stream goes straight into the attachment map and is not disposed
                // here.
                AAlertas.SendToEmail(strAssunto, strCorpo == "" ? strNome : strCorpo, new List<string>() { strEmailPara }, new Dictionary<string, Stream>() { { strNome, btFile } }, "", null);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                crystalReport.Close();
                crystalReport.Dispose();
                crystalReport = null;
            }
        }

        /// <summary>
        /// Walks every object in every section and applies the logon to each embedded subreport it
        /// opens. Subreports are not searched for further subreports.
        /// </summary>
        private static void SetDBLogonForSubreports(ConnectionInfo connectionInfo, ReportDocument reportDocument)
        {
            CrystalDecisions.CrystalReports.Engine.Sections sections = reportDocument.ReportDefinition.Sections;
            foreach (CrystalDecisions.CrystalReports.Engine.Section section in sections)
            {
                CrystalDecisions.CrystalReports.Engine.ReportObjects reportObjects = section.ReportObjects;

                foreach (CrystalDecisions.CrystalReports.Engine.ReportObject reportObject in reportObjects)
                {
                    if (reportObject.Kind == CrystalDecisions.Shared.ReportObjectKind.SubreportObject)
                    {
                        CrystalDecisions.CrystalReports.Engine.SubreportObject subreportObject = ((CrystalDecisions.CrystalReports.Engine.SubreportObject)reportObject);
                        CrystalDecisions.CrystalReports.Engine.ReportDocument subRepDocument = subreportObject.OpenSubreport(subreportObject.SubreportName);
                        SetDBLogonForReport(connectionInfo, subRepDocument);
                    }
                }
            }
        }

        /// <summary>
        /// LogOnInfo is copied out, its connection replaced and written back with ApplyLogOnInfo;
        /// changing the copy alone would not reach the report.
        /// </summary>
        private static void SetDBLogonForReport(ConnectionInfo connectionInfo, ReportDocument reportDocument)
        {
            CrystalDecisions.CrystalReports.Engine.Tables tables = reportDocument.Database.Tables;
            foreach (CrystalDecisions.CrystalReports.Engine.Table table in tables)
            {
                TableLogOnInfo tableLogonInfo = table.LogOnInfo;
                tableLogonInfo.ConnectionInfo = connectionInfo;
                table.ApplyLogOnInfo(tableLogonInfo);
            }
        }

        /// <summary>
        /// Where the occupancy counts go (UDP port 718): the broadcast address, unless
        /// HKLM\SOFTWARE\SeltaLia\SmartServices\LotacaoEndereco names another.
        /// </summary>
        public static IPAddress GetEnderecoLotacao()
        {
            // A missing key gives null, and the ?. keeps that null, so the broadcast address is
            // used. A stored value that is not a valid address makes IPAddress.Parse throw. A
            // 32-bit process on 64-bit Windows reads the WOW6432Node view of this key.
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SeltaLia\\SmartServices\\"))
            {
                object o = rk?.GetValue("LotacaoEndereco");
                return o == null ? IPAddress.Broadcast : IPAddress.Parse(o.ToString());
            }
        }

        /// <summary>
        /// Builds the SQL Server connection string from machine-wide registry values and falls back
        /// to built-in defaults when the key is absent. The stored password is decrypted with
        /// AEncript.Decrypt. "" is returned only when opening the key throws, for example because
        /// access is denied.
        /// </summary>
        public static string GetConnectionString()
        {
            RegistryKey rkCompany = null;

            string strServer = "(local)\\SELTALIA", strUser = "sa", strPassWord = "<sql-password>", strDatabase = "smartticket";
            int nWindowsAutentication = 0;
            try
            {
                rkCompany = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SeltaLia\\SQL\\");
            }
            catch
            {
                return "";
            }

            if (rkCompany != null)
            {
                strServer = rkCompany.GetValue("Server", "(local)\\SELTALIA").ToString();
                strUser = rkCompany.GetValue("User", "sa").ToString();
                // The registry holds the password encrypted; the default is also in encrypted
                // form, so it goes through the same Decrypt call below.
                string strPass = rkCompany.GetValue("Password", "<encrypted-default-password>").ToString();
                strDatabase = rkCompany.GetValue("Database", "SmartTicket").ToString();
                strPassWord = AEncript.Decrypt(strPass, "<passphrase>", "<salt>", "SHA1", 2, "<init-vector>", 256);
                // Only the value 1 switches to Windows authentication; any other number keeps the
                // SQL login form.
                nWindowsAutentication = Convert.ToInt32(rkCompany.GetValue("WindowsAutentication", 0));
                rkCompany.Close();
            }

            // The order Server, user id, Password, Database matters: ExportReportByEmail reads the
            // user and password by position, and CreateDataBase strips the part that starts with
            // "Database".
            string strConnectionString = "Server=" + strServer + ";user id=" + strUser + ";Password=" + strPassWord + ";Database=" + strDatabase + ";Persist Security Info=False;Connection Timeout=10;MultipleActiveResultSets=True;";
            if (nWindowsAutentication == 1)
            {
                // The integrated form leaves out the user and password and names the catalog with
                // "Initial Catalog", replacing the string above completely.
                strConnectionString = "Data Source=" + strServer + ";Initial Catalog=" + strDatabase + ";Integrated Security=SSPI;MultipleActiveResultSets=true;";
            }

            return strConnectionString;
        }

        /// <summary>
        /// Turns HTML into plain text through a fixed sequence of replacements. The order matters:
        /// head, script and style blocks are removed with their contents before the generic tag
        /// strip, otherwise their inner text would survive. Any exception, including a null source,
        /// returns the source unchanged.
        /// </summary>
        public static string StripHTML(string source)
        {
            try
            {
                string result;

                // Remove HTML Development formatting
                // Replace line breaks with space
                // because browsers inserts space
                result = source.Replace("\r", " ");
                // Replace line breaks with space
                // because browsers inserts space
                result = result.Replace("\n", " ");
                // Remove step-formatting
                result = result.Replace("\t", string.Empty);

                // Remove repeating speces becuase browsers ignore them
                result = Regex.Replace(result, @"( )+", " ");

                // Remove the header (prepare first by clearing attributes)
                result = Regex.Replace(result,
                                      @"<( )*head([^>])*>", @"<head>",
                                      RegexOptions.IgnoreCase);

                // Closing tags with spaces, such as "</ head >", are normalized so the block
                // pattern below can match them.
                result = Regex.Replace(result,
                                      @"(<( )*(/)( )*head( )*>)", @"</head>",
                                      RegexOptions.IgnoreCase);

                // '.' does not match newlines, but newlines were already turned into spaces above,
                // so a block spanning several source lines is still removed. The match is greedy,
                // from the first opening tag to the last closing one.
                result = Regex.Replace(result,
                                      @"(<head>).*(</head>)", string.Empty,
                                      RegexOptions.IgnoreCase);

                // Remove all scripts (prepare first by clearing attributes)
                result = Regex.Replace(result,
                                     @"<( )*script([^>])*>", @"<script>",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"(<( )*(/)( )*script( )*>)", @"</script>",
                                     RegexOptions.IgnoreCase);

                // Same greedy block removal as for head: several script blocks are removed as one
                // span, together with anything between them.
                result = Regex.Replace(result,
                                     @"(<script>).*(</script>)", string.Empty,
                                     RegexOptions.IgnoreCase);

                // Remove all styles (prepare first by clearing attributes)
                result = Regex.Replace(result,
                                     @"<( )*style([^>])*>", @"<style>",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"(<( )*(/)( )*style( )*>)", @"</style>",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"(<style>).*(</style>)", string.Empty,
                                     RegexOptions.IgnoreCase);

                // insert tabs in spaces of <td> tags
                result = Regex.Replace(result,
                                     @"<( )*td([^>])*>", "\t",
                                     RegexOptions.IgnoreCase);

                // insert line breaks in places of <BR> and <LI> tags
                result = Regex.Replace(result,
                                     @"<( )*br( )*>", "\r",
                                     RegexOptions.IgnoreCase);

                // Each list item starts on a new line, like a br tag.
                result = Regex.Replace(result,
                                     @"<( )*li( )*>", "\r",
                                     RegexOptions.IgnoreCase);

                // insert line paragraphs (double line breaks) in place
                // if <P>, <DIV> and <TR> tags
                result = Regex.Replace(result,
                                     @"<( )*div([^>])*>", "\r\r",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"<( )*tr([^>])*>", "\r\r",
                                     RegexOptions.IgnoreCase);

                // Paragraph, div and row starts all become a double break, which the cleanup at
                // the end keeps at most two deep.
                result = Regex.Replace(result,
                                     @"<( )*p([^>])*>", "\r\r",
                                     RegexOptions.IgnoreCase);

                // Remove remaining tags like <a>, links, images,
                // comments etc - anything that's enclosed inside < >
                result = Regex.Replace(result,
                                     @"<[^>]*>", string.Empty,
                                     RegexOptions.IgnoreCase);

                // replace special characters:
                result = Regex.Replace(result,
                                     @" ", " ",
                                     RegexOptions.IgnoreCase);

                // Named entities become plain equivalents; &lt; and &gt; are decoded only after
                // tag stripping, so decoded brackets are not removed as tags.
                result = Regex.Replace(result,
                                     @"&bull;", " * ",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"&lsaquo;", "<",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"&rsaquo;", ">",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"&trade;", "(tm)",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"&frasl;", "/",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"&lt;", "<",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"&gt;", ">",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     @"&copy;", "(c)",
                                     RegexOptions.IgnoreCase);

                // Runs before the catch-all below, which deletes any entity still left with two to
                // six characters between '&' and ';'.
                result = Regex.Replace(result,
                                     @"&reg;", "(r)",
                                     RegexOptions.IgnoreCase);

                // Remove all others
                result = Regex.Replace(result,
                                     @"&(.{2,6});", string.Empty,
                                     RegexOptions.IgnoreCase);

                // make line breaking consistent
                result = result.Replace("\n", "\r");

                // Remove extra line breaks and tabs:
                // replace over 2 breaks with 2 and over 4 tabs with 4.
                // Prepare first to remove any whitespaces in between
                // the escaped characters and remove redundant tabs in between line breaks
                result = Regex.Replace(result,
                                     "(\r)( )+(\r)", "\r\r",
                                     RegexOptions.IgnoreCase);

                // This and the following replacements remove spaces or tabs trapped between breaks
                // and tabs, so the run-collapsing loop below sees pure runs.
                result = Regex.Replace(result,
                                     "(\t)( )+(\t)", "\t\t",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     "(\t)( )+(\r)", "\t\r",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     "(\r)( )+(\t)", "\r\t",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     "(\r)(\t)+(\r)", "\r\r",
                                     RegexOptions.IgnoreCase);

                result = Regex.Replace(result,
                                     "(\r)(\t)+", "\r\t",
                                     RegexOptions.IgnoreCase);

                // Each pass collapses runs of n breaks to two and runs of n tabs to four, then n
                // grows by one. Example: five breaks give four on the first pass (three plus two
                // become two plus two) and two on the next. The loop bound is re-read as the text
                // shrinks.
                string strBreaks = "\r\r\r";
                string strTabs = "\t\t\t\t\t";
                for (int index = 0; index < result.Length; index++)
                {
                    result = result.Replace(strBreaks, "\r\r");
                    result = result.Replace(strTabs, "\t\t\t\t");
                    strBreaks += "\r";
                    strTabs += "\t";
                }

                return result;
            }
            catch
            {
                // Falls back to the untouched input, so a caller never gets a partly converted
                // string.
                return source;
            }
        }

    }


}
