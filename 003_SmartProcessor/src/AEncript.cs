using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SmartProcessor
{
    /// <summary>
    /// Symmetric encryption of short texts (passwords in the registry, personal data): the key is
    /// derived from the pass phrase, salt, hash algorithm name and iterations, and the text is
    /// encrypted with Rijndael (AES block size) in CBC mode under the given initialisation vector.
    /// The result is Base64.
    /// </summary>
    public class AEncript
    {
        public static string Encrypt(string strTexto, string strPassPhrase, string strSalt, string strHashAlgorithm, int nIterations, string strInitVector, int nKeySize)
        {
            byte[] btTexto = Encoding.UTF8.GetBytes(strTexto);

            using (RijndaelManaged obRijndael = CreateRijndael(strPassPhrase, strSalt, strHashAlgorithm, nIterations, strInitVector, nKeySize))
            using (ICryptoTransform obEncryptor = obRijndael.CreateEncryptor())
            using (MemoryStream msCifra = new MemoryStream())
            {
                using (CryptoStream csCifra = new CryptoStream(msCifra, obEncryptor, CryptoStreamMode.Write))
                {
                    csCifra.Write(btTexto, 0, btTexto.Length);
                    csCifra.FlushFinalBlock();
                }
                return Convert.ToBase64String(msCifra.ToArray());
            }
        }

        /// <summary>
        /// A text that is not Base64 or does not decrypt under these values comes back unchanged.
        /// </summary>
        public static string Decrypt(string strTextoCifrado, string strPassPhrase, string strSalt, string strHashAlgorithm, int nIterations, string strInitVector, int nKeySize)
        {
            try
            {
                byte[] btCifra = Convert.FromBase64String(strTextoCifrado);

                using (RijndaelManaged obRijndael = CreateRijndael(strPassPhrase, strSalt, strHashAlgorithm, nIterations, strInitVector, nKeySize))
                using (ICryptoTransform obDecryptor = obRijndael.CreateDecryptor())
                using (MemoryStream msCifra = new MemoryStream(btCifra))
                using (CryptoStream csCifra = new CryptoStream(msCifra, obDecryptor, CryptoStreamMode.Read))
                using (StreamReader srTexto = new StreamReader(csCifra, Encoding.UTF8))
                {
                    return srTexto.ReadToEnd();
                }
            }
            catch (FormatException)
            {
                return strTextoCifrado;
            }
            catch (CryptographicException)
            {
                return strTextoCifrado;
            }
        }

        private static RijndaelManaged CreateRijndael(string strPassPhrase, string strSalt, string strHashAlgorithm, int nIterations, string strInitVector, int nKeySize)
        {
            // The vector is the ASCII bytes of the given text, cut or padded with zeros to the
            // 16-byte block, so a vector of any length gives the same block every time.
            byte[] btInitVector = Encoding.ASCII.GetBytes(strInitVector);
            Array.Resize(ref btInitVector, 16);

            byte[] btChave;
            using (PasswordDeriveBytes obPassword = new PasswordDeriveBytes(strPassPhrase, Encoding.ASCII.GetBytes(strSalt), strHashAlgorithm, nIterations))
            {
                btChave = obPassword.GetBytes(nKeySize / 8);
            }

            RijndaelManaged obRijndael = new RijndaelManaged();
            obRijndael.Mode = CipherMode.CBC;
            obRijndael.Padding = PaddingMode.PKCS7;
            obRijndael.Key = btChave;
            obRijndael.IV = btInitVector;
            return obRijndael;
        }
    }
}
