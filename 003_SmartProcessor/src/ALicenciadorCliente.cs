using System.Collections.Generic;

namespace ALicenciador
{
    /// <summary>
    /// Licence check. No licence can be validated on this installation, so every code is refused
    /// and the suite runs as DEMO.
    /// </summary>
    public class ALicenciadorCliente
    {
        public static bool ValidarCodigoRegisto(string strCodigoRegisto, string strNumeroSerie, string strAplicacao, ref Dictionary<string, string> dicLicenca, ref string strError)
        {
            strError = "Código de registo não validado (" + strAplicacao + ")";
            return false;
        }
    }
}
