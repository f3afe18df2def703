using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Xml;

namespace SmartProcessor
{
    /// <summary>
    /// E-mail alerts and reports. Mail goes through the SMTP server set in
    /// HKLM\SOFTWARE\SeltaLia\SmartServices\: EmailServidor, EmailPorta (25), EmailSSL,
    /// EmailUtilizador and EmailPassword (no credentials when the user is empty), and
    /// EmailRemetente, the sender address.
    /// </summary>
    public class AAlertas
    {
        /// <summary>
        /// Ligação à base de dados usada pelos relatórios
        /// </summary>
        public static string strConn = "";

        /// <summary>
        /// Indica se o relatório de vendas consignadas é enviado
        /// </summary>
        public static bool bBckVendasConsignadas = false;

        public static bool IsValidEmailAddress(string strEmail)
        {
            try
            {
                return new MailAddress(strEmail).Address == strEmail;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one HTML message to every address in lPara, copied to the ';'-separated
        /// addresses in strCC. Each attachment is named by its key (".pdf" is added when the key
        /// has no extension). With no client given, one is made from the settings.
        /// </summary>
        public static void SendToEmail(string strAssunto, string strCorpo, List<string> lPara, Dictionary<string, Stream> dicAnexos, string strCC, SmtpClient obSmtp)
        {
            using (MailMessage obMensagem = new MailMessage())
            {
                obMensagem.From = new MailAddress(GetValorRegisto("EmailRemetente", "").ToString());
                foreach (string strPara in lPara)
                    obMensagem.To.Add(strPara);
                foreach (string strCopia in strCC.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    obMensagem.CC.Add(strCopia.Trim());
                obMensagem.Subject = strAssunto;
                obMensagem.SubjectEncoding = Encoding.UTF8;
                obMensagem.Body = strCorpo;
                obMensagem.BodyEncoding = Encoding.UTF8;
                obMensagem.IsBodyHtml = true;

                if (dicAnexos != null)
                {
                    foreach (KeyValuePair<string, Stream> anexo in dicAnexos)
                        obMensagem.Attachments.Add(new Attachment(anexo.Value, Path.HasExtension(anexo.Key) ? anexo.Key : anexo.Key + ".pdf"));
                }

                if (obSmtp != null)
                {
                    obSmtp.Send(obMensagem);
                    return;
                }
                using (SmtpClient obSmtpDefinicoes = CreateSmtpClient())
                {
                    obSmtpDefinicoes.Send(obMensagem);
                }
            }
        }

        /// <summary>
        /// Sends each consignor (supplier of the sold title types) its sales in the period: the
        /// report strRelatorio with the period, the supplier and its sales per title type, as a
        /// PDF, with the text of the Word template strTemplate as body. strFiltro is the SQL
        /// condition on dbo.Titulos that selects the sales. Returns the errors, one per supplier
        /// that could not be sent; an empty list means everything was sent.
        /// </summary>
        public static List<string> BckVendasConsignadas(DateTime dtInicio, DateTime dtFim, string strAssunto, string strRelatorio, string strTemplate, string strFiltro)
        {
            List<string> lErros = new List<string>();
            if (!bBckVendasConsignadas)
                return lErros;

            DataTable dtVendas = new DataTable();
            string strCorpo;
            SmtpClient obSmtp;
            try
            {
                strCorpo = GetTextoTemplate(strTemplate);
                using (SqlConnection myConn = new SqlConnection(strConn))
                {
                    SqlDataAdapter daVendas = new SqlDataAdapter(@"SELECT dbo.Fornecedores.IDFornecedor, dbo.Fornecedores.Nome, dbo.Fornecedores.Email, dbo.Titulos.TipoTitulo, COUNT(*) AS Qtd, SUM(dbo.Titulos.Valor) AS Valor
FROM dbo.Titulos INNER JOIN
                         dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.Fornecedores ON dbo.TiposTitulo.IDFornecedor = dbo.Fornecedores.IDFornecedor
WHERE (dbo.Titulos.Eliminado = 0) AND (" + strFiltro + @")
GROUP BY dbo.Fornecedores.IDFornecedor, dbo.Fornecedores.Nome, dbo.Fornecedores.Email, dbo.Titulos.TipoTitulo
ORDER BY dbo.Fornecedores.Nome, dbo.Titulos.TipoTitulo", myConn);
                    daVendas.Fill(dtVendas);
                }
                obSmtp = CreateSmtpClient();
            }
            catch (Exception ex)
            {
                lErros.Add(ex.Message);
                return lErros;
            }

            using (obSmtp)
            {
                foreach (IGrouping<object, DataRow> fornecedor in dtVendas.AsEnumerable().GroupBy(x => x["IDFornecedor"]))
                {
                    DataRow drFornecedor = fornecedor.First();
                    string strFornecedor = drFornecedor["Nome"].ToString();
                    string strEmail = drFornecedor["Email"].ToString();
                    if (!IsValidEmailAddress(strEmail))
                    {
                        lErros.Add(strFornecedor + ": email inválido (" + strEmail + ")");
                        continue;
                    }

                    ReportDocument crystalReport = new ReportDocument();
                    try
                    {
                        crystalReport.Load(strRelatorio, OpenReportMethod.OpenReportByTempCopy);

                        Dictionary<string, object> dicParametros = new Dictionary<string, object>()
                        {
                            { "DataInicio", dtInicio },
                            { "DataFim", dtFim },
                            { "Fornecedor", strFornecedor },
                            { "Vendas", string.Join(Environment.NewLine, fornecedor.Select(x => x["TipoTitulo"] + "\t" + x["Qtd"] + "\t" + Convert.ToDecimal(x["Valor"]).ToString("0.00"))) },
                            { "Quantidade", fornecedor.Sum(x => Convert.ToInt32(x["Qtd"])) },
                            { "Total", fornecedor.Sum(x => Convert.ToDecimal(x["Valor"])) }
                        };
                        // Only the parameters the report defines are set.
                        foreach (KeyValuePair<string, object> parametro in dicParametros)
                        {
                            if (crystalReport.ParameterFields.Find(parametro.Key, "") != null)
                                crystalReport.SetParameterValue(parametro.Key, parametro.Value);
                        }

                        Stream stRelatorio = crystalReport.ExportToStream(ExportFormatType.PortableDocFormat);
                        SendToEmail(strAssunto, strCorpo, new List<string>() { strEmail }, new Dictionary<string, Stream>() { { Path.GetFileNameWithoutExtension(strRelatorio) + ".pdf", stRelatorio } }, "", obSmtp);
                    }
                    catch (Exception ex)
                    {
                        lErros.Add(strFornecedor + ": " + ex.Message);
                    }
                    finally
                    {
                        crystalReport.Close();
                        crystalReport.Dispose();
                    }
                }
            }
            return lErros;
        }

        /// <summary>
        /// The paragraphs of a .docx (word/document.xml), each as an HTML paragraph.
        /// </summary>
        private static string GetTextoTemplate(string strTemplate)
        {
            XmlDocument docTemplate = new XmlDocument();
            using (ZipArchive zipTemplate = ZipFile.OpenRead(strTemplate))
            using (Stream stDocumento = zipTemplate.GetEntry("word/document.xml").Open())
            {
                docTemplate.Load(stDocumento);
            }

            XmlNamespaceManager nsWord = new XmlNamespaceManager(docTemplate.NameTable);
            nsWord.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

            StringBuilder sbCorpo = new StringBuilder();
            foreach (XmlNode paragrafo in docTemplate.SelectNodes("//w:body//w:p", nsWord))
            {
                string strParagrafo = string.Concat(paragrafo.SelectNodes(".//w:t", nsWord).Cast<XmlNode>().Select(x => x.InnerText));
                sbCorpo.Append("<p>" + HttpUtility.HtmlEncode(strParagrafo) + "</p>");
            }
            return sbCorpo.ToString();
        }

        private static SmtpClient CreateSmtpClient()
        {
            SmtpClient obSmtp = new SmtpClient(GetValorRegisto("EmailServidor", "").ToString(), Convert.ToInt32(GetValorRegisto("EmailPorta", 25)));
            obSmtp.EnableSsl = Convert.ToBoolean(GetValorRegisto("EmailSSL", false));
            string strUtilizador = GetValorRegisto("EmailUtilizador", "").ToString();
            if (strUtilizador != "")
                obSmtp.Credentials = new NetworkCredential(strUtilizador, GetValorRegisto("EmailPassword", "").ToString());
            return obSmtp;
        }

        private static object GetValorRegisto(string strNome, object oDefeito)
        {
            RegistryKey rkSmartServices = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SeltaLia\SmartServices\");
            if (rkSmartServices == null)
                return oDefeito;
            object oValor = rkSmartServices.GetValue(strNome, oDefeito);
            rkSmartServices.Close();
            return oValor;
        }
    }
}
