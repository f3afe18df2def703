// Stand-in for the tax authority's (AT) transport document service (documentosTransporte), which
// 003's ASAFT.SendGuiaTransporte calls through ASAFT_WDT.documentosTransporte; that service is not
// in this repo. Only the operation the client calls, envioDocumentoTransporte. Served by
// stubs/AspNetHost. Its data is in the folder named by ATDOCUMENTOS_DATA (default
// <temp>/ATDocumentos):
//   ChavePrivadaAT.pfx  the certificate (no password) whose public part the clients hold as
//                       ChaveCifraPublicaAT.cer; its key opens the login's nonce;
//   utilizadores.txt    one "user password" a line (user as "NIF/sub-user");
//   documentos.xml      the documents accepted, each with the ATDocCodeID given.
// Return codes: 0 accepted (with a new ATDocCodeID); -1 login missing or wrong; -2 document
// refused (a required field missing, or another issuer's NIF); -3 already communicated (no code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ATDocumentos
{
    [WebService(Namespace = Ns.Servico)]
    [WebServiceBinding(Name = "documentosTransporteSOAP", Namespace = Ns.Servico)]
    public class DocumentosTransporte : WebService
    {
        static readonly object sync = new object();
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<Comunicacao>));

        public Security SecurityValue;

        static string DataDir => Environment.GetEnvironmentVariable("ATDOCUMENTOS_DATA") ?? Path.Combine(Path.GetTempPath(), "ATDocumentos");
        static string StoreFile => Path.Combine(DataDir, "documentos.xml");

        [WebMethod]
        [SoapHeader("SecurityValue", Direction = SoapHeaderDirection.In)]
        [SoapDocumentMethod(Ns.Servico, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("envioDocumentoTransporteResponseElem", Namespace = Ns.Servico)]
        public StockMovementResponse envioDocumentoTransporte([XmlElement(Namespace = Ns.Servico)] StockMovement envioDocumentoTransporteRequestElem)
        {
            StockMovement doc = envioDocumentoTransporteRequestElem;
            string strUtilizador;
            string strErro = Autenticar(out strUtilizador);
            if (strErro != null)
                return Resposta("-1", strErro, doc?.DocumentNumber, null);

            strErro = Validar(doc, strUtilizador);
            if (strErro != null)
                return Resposta("-2", strErro, doc?.DocumentNumber, null);

            lock (sync)
            {
                List<Comunicacao> lista = File.Exists(StoreFile) ? (List<Comunicacao>)serializer.Deserialize(new StringReader(File.ReadAllText(StoreFile))) : new List<Comunicacao>();
                if (lista.Any(c => c.Documento.TaxRegistrationNumber == doc.TaxRegistrationNumber && c.Documento.DocumentNumber == doc.DocumentNumber))
                    return Resposta("-3", "Documento já comunicado", doc.DocumentNumber, null);

                string strCodigo = (lista.Count + 1).ToString("D12");
                lista.Add(new Comunicacao { ATDocCodeID = strCodigo, Utilizador = strUtilizador, Recebido = DateTime.Now, Documento = doc });
                Directory.CreateDirectory(DataDir);
                using (StreamWriter w = new StreamWriter(StoreFile))
                    serializer.Serialize(w, lista);
                return Resposta("0", "Documento registado", doc.DocumentNumber, strCodigo);
            }
        }

        static StockMovementResponse Resposta(string strCodigo, string strMensagem, string strDocumento, string strATDocCodeID)
        {
            return new StockMovementResponse
            {
                ResponseStatus = new[] { new ResponseStatus { ReturnCode = strCodigo, ReturnMessage = strMensagem } },
                DocumentNumber = strDocumento,
                ATDocCodeID = strATDocCodeID
            };
        }

        /// <summary>
        /// The nonce is the client's AES key under this service's public key; with it the password
        /// and the creation time open (ECB, PKCS7). Null when the login holds, else the reason.
        /// </summary>
        string Autenticar(out string strUtilizador)
        {
            strUtilizador = null;
            UsernameToken t = SecurityValue?.UsernameToken;
            if (t == null || string.IsNullOrEmpty(t.Username) || t.Password == null || t.Nonce == null || t.Created == null)
                return "Autenticação em falta";
            strUtilizador = t.Username;

            string strPassword, strCriado;
            try
            {
                using (X509Certificate2 cert = new X509Certificate2(Path.Combine(DataDir, "ChavePrivadaAT.pfx"), ""))
                using (RijndaelManaged aes = new RijndaelManaged { Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                {
                    aes.Key = ((RSA)cert.PrivateKey).Decrypt(Convert.FromBase64String(t.Nonce), RSAEncryptionPadding.Pkcs1);
                    strPassword = Decifrar(aes, t.Password);
                    strCriado = Decifrar(aes, t.Created);
                }
            }
            catch (CryptographicException)
            {
                return "Autenticação inválida";
            }
            catch (FormatException)
            {
                return "Autenticação inválida";
            }

            string strLinha = t.Username + " " + strPassword;
            string strFicheiro = Path.Combine(DataDir, "utilizadores.txt");
            if (!File.Exists(strFicheiro) || !File.ReadAllLines(strFicheiro).Any(l => l.Trim() == strLinha))
                return "Utilizador ou senha inválidos";

            DateTime dtCriado;
            if (!DateTime.TryParse(strCriado, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dtCriado) || Math.Abs((DateTime.UtcNow - dtCriado).TotalMinutes) > 10)
                return "Pedido fora de prazo";
            return null;
        }

        static string Decifrar(SymmetricAlgorithm aes, string strTexto)
        {
            byte[] bt = Convert.FromBase64String(strTexto);
            using (ICryptoTransform d = aes.CreateDecryptor())
                return Encoding.UTF8.GetString(d.TransformFinalBlock(bt, 0, bt.Length));
        }

        /// <summary>Null when the document can be registered, else the reason.</summary>
        static string Validar(StockMovement doc, string strUtilizador)
        {
            if (doc == null)
                return "Documento em falta";
            var obrigatorios = new Dictionary<string, bool>
            {
                { "TaxRegistrationNumber", string.IsNullOrEmpty(doc.TaxRegistrationNumber) },
                { "CompanyName", string.IsNullOrEmpty(doc.CompanyName) },
                { "CompanyAddress", doc.CompanyAddress == null },
                { "DocumentNumber", string.IsNullOrEmpty(doc.DocumentNumber) },
                { "MovementStatus", string.IsNullOrEmpty(doc.MovementStatus) },
                { "MovementDate", doc.MovementDate == default(DateTime) },
                { "MovementType", string.IsNullOrEmpty(doc.MovementType) },
                { "CustomerTaxID", string.IsNullOrEmpty(doc.CustomerTaxID) },
                { "AddressFrom", doc.AddressFrom == null },
                { "MovementStartTime", doc.MovementStartTime == default(DateTime) },
                { "Line", doc.Line == null || doc.Line.Length == 0 || doc.Line.Any(l => string.IsNullOrEmpty(l.ProductDescription) || l.Quantity <= 0) }
            };
            string strFalta = obrigatorios.Where(o => o.Value).Select(o => o.Key).FirstOrDefault();
            if (strFalta != null)
                return "Campo obrigatório em falta: " + strFalta;
            if (strUtilizador.Split('/')[0] != doc.TaxRegistrationNumber)
                return "O NIF do emitente não é o do utilizador";
            return null;
        }
    }
}
