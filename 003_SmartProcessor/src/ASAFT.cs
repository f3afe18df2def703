using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SmartProcessor
{
    /// <summary>
    /// SAF-T (PT) duties of the issued documents: the chained document signature and the
    /// communication of transport documents to the tax authority (AT).
    /// Settings (HKLM\SOFTWARE\SeltaLia\SmartServices\):
    ///   SAFTChavePrivada     the installation's RSA private key, as .NET XML (&lt;RSAKeyValue&gt;);
    ///   ATEnderecoGuias      address of AT's transport document service;
    ///   ATUtilizador         AT user ("NIF/sub-user") and ATPassword its password.
    /// AT's public key certificate (ChaveCifraPublicaAT.cer) is read from the server path.
    /// </summary>
    public class ASAFT
    {
        private const string strChaveRegisto = @"SOFTWARE\SeltaLia\SmartServices\";

        private const string strCertificadoAT = "ChaveCifraPublicaAT.cer";

        /// <summary>
        /// Signs "InvoiceDate;SystemEntryDate;InvoiceNo;GrossTotal;PreviousHash" with RSA-SHA1 and
        /// returns it in Base64 (172 characters for a 1024-bit key). InvoiceNo is
        /// "Tipo Serie/Numero", the same form as the document IDs. With no key set the document
        /// is not signed and "" is returned, which the callers take as no hash.
        /// </summary>
        public static string GenerateHash(DateTime dtDataHora, DateTime dtDataDocumento, string strTipoDocumento, string strSerie, int nNumeroDocumento, decimal dValorTotal, string strHashAnterior)
        {
            string strChavePrivada = GetValorRegisto("SAFTChavePrivada");
            if (strChavePrivada == "")
                return "";

            string strMensagem = string.Join(";", new string[]
            {
                dtDataDocumento.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                dtDataHora.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                strTipoDocumento + " " + strSerie + "/" + nNumeroDocumento.ToString(CultureInfo.InvariantCulture),
                dValorTotal.ToString("0.00", CultureInfo.InvariantCulture),
                strHashAnterior
            });

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(strChavePrivada);
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(strMensagem), "SHA1"));
            }
        }

        /// <summary>
        /// Reads the transport document, its lines and the issuing entity with the caller's
        /// command (inside its transaction) and sends it to AT. Returns null, sending nothing, when
        /// no service address is set.
        /// </summary>
        public static ASAFT_WDT.StockMovementResponse SendGuiaTransporte(SqlCommand cmd, int nIDEntidade, string strIDDocumento, string strServerPath)
        {
            string strEndereco = GetValorRegisto("ATEnderecoGuias");
            if (strEndereco == "")
                return null;

            ASAFT_WDT.StockMovement obGuia = new ASAFT_WDT.StockMovement();

            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT NIF, Nome, Morada, Morada2, Localidade, CodigoPostal FROM Entidades WHERE IDEntidade=@IDEntidade";
            cmd.Parameters.AddWithValue("@IDEntidade", nIDEntidade);
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    obGuia.TaxRegistrationNumber = dr["NIF"].ToString();
                    obGuia.CompanyName = dr["Nome"].ToString();
                    obGuia.CompanyAddress = GetMorada((dr["Morada"].ToString() + " " + dr["Morada2"].ToString()).Trim(), dr["Localidade"], dr["CodigoPostal"], "PT");
                }
            }

            decimal dDescontoFinanceiro = 0;
            cmd.Parameters.Clear();
            cmd.CommandText = @"SELECT TipoDocumentoSaft, Serie, NumeroDocumento, ATCUD, Data, NIF, Nome, Morada, Localidade, CodigoPostal, Pais, Desconto,
MoradaCarga, LocalidadeCarga, CodigoPostalCarga, PaisCarga, MoradaDescarga, LocalidadeDescarga, CodigoPostalDescarga, PaisDescarga, MatriculaCarga, DataHoraCarga, DataHoraDescarga
FROM DocumentosTransporte WHERE IDDocumentoTransporte=@IDDocumentoTransporte";
            cmd.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                if (!dr.Read())
                    return null;

                obGuia.DocumentNumber = dr["TipoDocumentoSaft"] + " " + dr["Serie"] + "/" + dr["NumeroDocumento"];
                obGuia.ATCUD = dr["ATCUD"] == DBNull.Value || dr["ATCUD"].ToString() == "" ? null : dr["ATCUD"].ToString();
                obGuia.MovementStatus = "N";
                obGuia.MovementDate = Convert.ToDateTime(dr["Data"]).Date;
                obGuia.MovementType = dr["TipoDocumentoSaft"].ToString();
                // No tax number means a final consumer, as in the QR code.
                obGuia.CustomerTaxID = dr["NIF"] == DBNull.Value || dr["NIF"].ToString() == "" ? "999999990" : dr["NIF"].ToString();
                obGuia.CustomerName = dr["Nome"] == DBNull.Value || dr["Nome"].ToString() == "" ? null : dr["Nome"].ToString();
                obGuia.CustomerAddress = GetMorada(dr["Morada"], dr["Localidade"], dr["CodigoPostal"], dr["Pais"]);
                obGuia.AddressFrom = GetMorada(dr["MoradaCarga"], dr["LocalidadeCarga"], dr["CodigoPostalCarga"], dr["PaisCarga"]);
                obGuia.AddressTo = GetMorada(dr["MoradaDescarga"], dr["LocalidadeDescarga"], dr["CodigoPostalDescarga"], dr["PaisDescarga"]);
                obGuia.MovementStartTime = SemFracaoSegundo(Convert.ToDateTime(dr["DataHoraCarga"]));
                obGuia.MovementEndTimeSpecified = dr["DataHoraDescarga"] != DBNull.Value;
                if (obGuia.MovementEndTimeSpecified)
                    obGuia.MovementEndTime = SemFracaoSegundo(Convert.ToDateTime(dr["DataHoraDescarga"]));
                obGuia.VehicleID = dr["MatriculaCarga"] == DBNull.Value || dr["MatriculaCarga"].ToString() == "" ? null : dr["MatriculaCarga"].ToString();
                dDescontoFinanceiro = dr["Desconto"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["Desconto"]);
            }

            List<ASAFT_WDT.Line> listLinhas = new List<ASAFT_WDT.Line>();
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT Descricao, Qtd, Valor, Desconto FROM DocumentosTransporteLinhas WHERE IDDocumentoTransporte=@IDDocumentoTransporte ORDER BY IDDocumentoTransporteLinha";
            cmd.Parameters.AddWithValue("@IDDocumentoTransporte", strIDDocumento);
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    // Unit price without tax, after the line discount and the document discount,
                    // both in percent as in SetTotaisTransporte.
                    decimal dDesconto = dr["Desconto"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["Desconto"]);
                    listLinhas.Add(new ASAFT_WDT.Line()
                    {
                        ProductDescription = dr["Descricao"].ToString(),
                        Quantity = Convert.ToDecimal(dr["Qtd"]),
                        UnitOfMeasure = "UN",
                        UnitPrice = Convert.ToDecimal(dr["Valor"]) * (1 - dDesconto / 100) * (1 - dDescontoFinanceiro / 100)
                    });
                }
            }
            obGuia.Line = listLinhas.ToArray();

            using (ASAFT_WDT.documentosTransporte ws = new ASAFT_WDT.documentosTransporte())
            {
                ws.Url = strEndereco;
                ws.SecurityValue = GetSecurity(GetValorRegisto("ATUtilizador"), GetValorRegisto("ATPassword"), Path.Combine(strServerPath, strCertificadoAT));
                return ws.envioDocumentoTransporte(obGuia);
            }
        }

        /// <summary>
        /// AT's WS-Security user token: a fresh AES key encrypts the password and the creation
        /// time (ECB, PKCS7), and travels itself as the nonce, encrypted with AT's public key.
        /// </summary>
        private static ASAFT_WDT.Security GetSecurity(string strUtilizador, string strPassword, string strCertificado)
        {
            using (X509Certificate2 obCertificado = new X509Certificate2(strCertificado))
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                aes.KeySize = 128;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateKey();

                RSA rsa = (RSA)obCertificado.PublicKey.Key;

                return new ASAFT_WDT.Security()
                {
                    UsernameToken = new ASAFT_WDT.UsernameToken()
                    {
                        Username = strUtilizador,
                        Password = Cifrar(aes, strPassword),
                        Nonce = Convert.ToBase64String(rsa.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1)),
                        Created = Cifrar(aes, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
                    }
                };
            }
        }

        private static string Cifrar(SymmetricAlgorithm aes, string strTexto)
        {
            byte[] btTexto = Encoding.UTF8.GetBytes(strTexto);
            using (ICryptoTransform obEncryptor = aes.CreateEncryptor())
            {
                return Convert.ToBase64String(obEncryptor.TransformFinalBlock(btTexto, 0, btTexto.Length));
            }
        }

        private static ASAFT_WDT.AddressStructurePT GetMorada(object oMorada, object oLocalidade, object oCodigoPostal, object oPais)
        {
            if (oMorada == DBNull.Value || oMorada.ToString() == "")
                return null;
            return new ASAFT_WDT.AddressStructurePT()
            {
                AddressDetail = oMorada.ToString(),
                City = oLocalidade.ToString(),
                PostalCode = oCodigoPostal.ToString(),
                Country = oPais == DBNull.Value || oPais.ToString() == "" ? "PT" : oPais.ToString()
            };
        }

        private static DateTime SemFracaoSegundo(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        private static string GetValorRegisto(string strNome)
        {
            RegistryKey rkSmartServices = null;
            try
            {
                rkSmartServices = Registry.LocalMachine.OpenSubKey(strChaveRegisto);
            }
            catch
            {
                return "";
            }
            if (rkSmartServices == null)
                return "";

            string strValor = rkSmartServices.GetValue(strNome, "").ToString();
            rkSmartServices.Close();
            return strValor;
        }
    }
}
