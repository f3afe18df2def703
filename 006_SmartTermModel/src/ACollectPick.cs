/*
 * Plain data holders with no logic beyond one constructor, passed between the punch-processing
 * code; AHost.Processar, for one, reports its results by appending to the two lists of an
 * AResultadoAcesso.
 */
using System;

namespace SmartTermModel
{
    public class ATemperature
    {
        /// <summary>
        /// The temperature starts at 0 and the abnormal flag at false until a reading is assigned.
        /// </summary>
        public decimal dTemperatura = 0;
        public bool bTemperaturaAnormal = false;
    }

    public class ACollectPick
    {
        public int nEnrollNumber { get; set; }
        public int nVerifyMode { get; set; }
        public int nInOutMode { get; set; }
        public DateTime dtDataHora { get; set; }
        public bool bMarcacaoValida { get; set; }
        public int nTipoEvento { get; set; }
        public decimal dTemperatura { get; set; }
        public string strDeviceID { get; set; }
    }

    public class ACollectPick_Ronda
    {
        public string _strTag;
        public DateTime _dtDataHora;

        /// <summary>
        /// Both values are stored as given, with no check on the tag text.
        /// </summary>
        public ACollectPick_Ronda(string strTag, DateTime dtDataHora)
        {
            _strTag = strTag;
            _dtDataHora = dtDataHora;
        }
    }

    public class AMarcacaoAcesso
    {
        public long lCartao { get; set; }
        public System.DateTime dtDataHora { get; set; }
        public ATerminal t { get; set; }
        public int nEntradasDia { get; set; }
        public int nEntradasAposAcessoLivre { get; set; }
        public bool bInserir { get; set; }
        /// <summary>
        /// The nullable members can be left unset, unlike the plain int and bool members above
        /// them.
        /// </summary>
        public long? lCartaoTodo { get; set; }
        public ASmartTermModelObjects.VerificationMode? eVerificationMode { get; set; }
        public bool? bValidacaoAcessos { get; set; }
        public bool? bEstadoAberturaPorta { get; set; }
    }

    public class ATerminalComando
    {
        public ATerminal term { get; set; }
        public Comandos cmd { get; set; }
    }

    public class AResultadoAcesso
    {
        /// <summary>
        /// The class never creates these lists, so a caller must assign both before anything adds
        /// to them; AHost.Processar adds to both without checking.
        /// </summary>
        public System.Collections.Generic.List<ATerminalComando> listTerminais { get; set; }
        public System.Collections.Generic.List<string> listMensagens { get; set; }
        public bool bVisita { get; set; }
        public bool bInserirAtivacao { get; set; }
        public string strMessagemTemperatura { get; set; }
    }

    public class ACommandTerm
    {
        public int nIDTerminal { get; set; }
        public string strCodigo { get; set; }
        public bool bEntradaForcada { get; set; }
        public bool bSaidaForcada { get; set; }
    }
}
