/*
 * Encrypts and decrypts text through AEncript only while the static flag bRPGD is set. When the
 * flag is off or the cipher call throws, each method returns its input unchanged.
 */
using System;
using System.Web;
using System.Web.Services;

namespace SmartProcessor
{
    public class ARGPD
    {
        public static Boolean bRPGD;

        public static string Encrypt(string strTexto)
        {
            if (bRPGD)
            {
                try
                {
                    return AEncript.Encrypt(strTexto, "<passphrase>", "<salt>", "SHA1", 2, "<init-vector-16b>", 256);
                }
                catch { }
            }
            return strTexto;
        }


        public static string Decrypt(string strTexto)
        {
            if (bRPGD)
            {
                try
                {
                    // The arguments match those in Encrypt exactly, so text round-trips only while
                    // both calls share them.
                    return AEncript.Decrypt(strTexto, "<passphrase>", "<salt>", "SHA1", 2, "<init-vector-16b>", 256);
                }
                catch { }
            }
            return strTexto;
        }
    }
}
