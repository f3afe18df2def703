/*
 * Shared definitions for terminal handling: the set of terminal models and their display names,
 * plus enums for verification mode, punch mode and event type. It also checks fingerprint
 * verification codes on some face models and turns a column type and size into SQL type text.
 * ListaTerminais builds the name-to-model map, and GetModel looks names up in it, falling back to
 * NoTerminal.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace SmartTermModel
{
    public class ASmartTermModelObjects
    {
        /// <summary>
        /// This field is static, so a single value is shared by every caller in the process.
        /// </summary>
        public static string strUtilizador = "";
        /// <summary>
        /// Values are implicit, starting with NoTerminal at 0, which is also the enum's default.
        /// Each member has one display name in ListaTerminais.
        /// </summary>
        public enum Terminal { NoTerminal, S_Tour, S_Patrol, S_Guard, S_GuardII, S_IN, S_INII, S_Pro, S_ProII, S_IP, S_IPII, S_BioII, S_BioIII, S_BioIV, S_Finger, S_BioLite, S_BioLiteNet, S_BioLiteN2, S_BioLiteNB, S_BioLiteNW, S_BioEntryPlus, S_BioEntryW2, S_BioStation, S_Xpass, S_BioDuo, S_BioSlim, S_BioSlimII, S_BioPlus, S_BioPlusII, S_BioNext, S_BioNextII, S_BioNextIIN, S_BioFace, S_BioFaceII, S_BioFaceIIPlus, S_BioFaceN, S_BioFaceNB, S_BioFaceNW, S_BioFacePro, S_BioFaceBT, S_BioFaceZK, S_BioPrime, S_BioZK, S_SpeedFaceBT, S_HIKVisionBT, S_IO, S_IOII, S_IOIII, S_WGTCP, S_InBio, S_RFIDAntenna, S_LPR, S_LPRII, S_LPRIII, S_R201, S_MobileII, S_NuxIO, S_T1000, S_Clock, S_BioAndroid, S_BioShock, S_MA310, S_MA510, S_U310C, S_BioScan, S_BioScan_Mini, S_BioScan_ZK, S_BioScan_DP, S_BioScan_N, S_QRCode, S_Counter, S_Pos, S_Mobile, S_Bridge, S_Bridge_Wifi, S_Bridge_GL, S_Bridge_Wifi_GL, HIKVISION_DS, URANO_700_ETHERNET, URANO_Q3_ETHERNET, EURANO_LINK, EURANO_LINK_PLUS, EURANO_LINK_L };

        /// <summary>
        /// Implicit values run from Any at 0 to Pin at 4.
        /// </summary>
        public enum VerificationMode { Any, Card, Finger, Face, Pin };

        /// <summary>
        /// A terminal's punch mode (Terminais.TipoMarcacao). Values are implicit and S-BioLite maps
        /// Sequencial and ServicoTarefa to the value after them, so the order must stay.
        /// </summary>
        public enum TipoMarcacao { Entrada, Acesso, MultiD, Sequencial, ServicoTarefa, MV };

        /// <summary>
        /// Event type ids stored in TerminaisEventos.IDTipoEvento.
        /// </summary>
        public enum TipoEvento { FuncionarioDesconhecido = 1 };

        /// <summary>
        /// Returns true only for the BioFace, BioFace N, BioFace NB and BioFace NW models, and only
        /// when the low byte of nVerifyMode is one of the listed codes. Every other model gets
        /// false whatever the mode.
        /// </summary>
        public static bool IsFingerprint(int nVerifyMode, Terminal emodelo)
        {
            if (emodelo == Terminal.S_BioFace || emodelo == Terminal.S_BioFaceN || emodelo == Terminal.S_BioFaceNB || emodelo == Terminal.S_BioFaceNW)
            {
                // Only the low eight bits are compared, so 0x165 is treated as 0x65 (101) and
                // returns true.
                switch (nVerifyMode & (int)0xFF)
                {
                    case 1: // SEFD_TA_FP             = 0x01, // fingerprint
                    case 4: // SEFD_TA_FP_OR_CARD     = 0x04, //fingerprint or card
                    // Codes 5 and 7 also count as fingerprint, although they carry no label.
                    case 5:
                    case 7:
                    case 51: // SEFD_TA_ALL_OR              = 0x33, // All(any verification)
                    case 101: // SEFD_TA_FP_OR_FACE     = 0x65,
                    case 151: // SEFD_TA_ALL_AND                 = 0x97, //Finger Print + Card + Face + Password (all required to pass)
                        return true;
                    default:
                        return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// A new dictionary is built on every call, so each lookup pays for the whole table. Keys
        /// are exact, case-sensitive display names. Adding a model means adding both the enum
        /// member and its entry here, and a duplicate key throws when the initializer runs.
        /// </summary>
        public static Dictionary<string, Terminal> ListaTerminais()
        {
            return new Dictionary<string, Terminal>() {
                { "", Terminal.NoTerminal },
                { "S-Tour", Terminal.S_Tour },
                { "S-Patrol", Terminal.S_Patrol },
                { "S-Guard", Terminal.S_Guard },
                { "S-Guard II", Terminal.S_GuardII },
                { "S-Mobile II", Terminal.S_MobileII },
                { "S-Clock", Terminal.S_Clock },
                { "S-IN", Terminal.S_IN },
                { "S-INII", Terminal.S_INII },
                { "S-Pro", Terminal.S_Pro },
                { "S-ProII", Terminal.S_ProII },
                { "S-IP", Terminal.S_IP },
                { "S-IP II", Terminal.S_IPII },
                { "S-BioII", Terminal.S_BioII },
                { "S-BioIII", Terminal.S_BioIII },
                { "S-BioIV", Terminal.S_BioIV },
                { "S-Finger", Terminal.S_Finger },
                { "S-BioLite", Terminal.S_BioLite },
                { "S-BioLiteNet", Terminal.S_BioLiteNet },
                { "S-BioLite N2", Terminal.S_BioLiteN2 },
                { "S-BioLite NB", Terminal.S_BioLiteNB },
                { "S-BioLite NW", Terminal.S_BioLiteNW },
                { "S-BioEntryPlus", Terminal.S_BioEntryPlus },
                { "S-BioEntry W2", Terminal.S_BioEntryW2 },
                { "S-BioStation", Terminal.S_BioStation },
                { "S-XPass", Terminal.S_Xpass },
                { "S-BioAndroid", Terminal.S_BioAndroid },
                { "S-BioShock", Terminal.S_BioShock },
                { "S-BioDuo", Terminal.S_BioDuo },
                { "S-BioSlim", Terminal.S_BioSlim },
                { "S-BioSlim II", Terminal.S_BioSlimII },
                { "S-BioPlus", Terminal.S_BioPlus },
                { "S-BioPlus II", Terminal.S_BioPlusII },
                { "S-BioNext", Terminal.S_BioNext },
                { "S-BioNext II", Terminal.S_BioNextII },
                { "S-BioNext II N", Terminal.S_BioNextIIN },
                { "S-BioFace", Terminal.S_BioFace },
                { "S-BioFace II", Terminal.S_BioFaceII },
                { "S-BioFace II+", Terminal.S_BioFaceIIPlus },
                { "S-BioFace N", Terminal.S_BioFaceN },
                { "S-BioFace NB", Terminal.S_BioFaceNB },
                { "S-BioFace NW", Terminal.S_BioFaceNW },
                { "S-BioFace Pro", Terminal.S_BioFacePro },
                { "S-BioFace BT", Terminal.S_BioFaceBT },
                { "S-BioFaceZK", Terminal.S_BioFaceZK },
                { "S-BioPrime", Terminal.S_BioPrime },
                { "S-BioZK", Terminal.S_BioZK },
                { "S-SpeedFace BT", Terminal.S_SpeedFaceBT },
                { "S-HIKVision BT", Terminal.S_HIKVisionBT },
                { "S-IO", Terminal.S_IO },
                { "S-IO II", Terminal.S_IOII },
                { "S-IO III", Terminal.S_IOIII },
                { "S-WG-TCP", Terminal.S_WGTCP },
                { "S-InBio", Terminal.S_InBio },
                { "S-RFID Antenna", Terminal.S_RFIDAntenna },
                { "S-LPR", Terminal.S_LPR },
                { "S-LPR II", Terminal.S_LPRII },
                { "S-LPR III", Terminal.S_LPRIII },
                { "S-R201", Terminal.S_R201 },
                { "S-NuxIO", Terminal.S_NuxIO },
                { "S-T1000", Terminal.S_T1000 },
                { "S-MA310", Terminal.S_MA310 },
                { "S-MA510", Terminal.S_MA510 },
                { "S-U310C", Terminal.S_U310C },
                { "S-BioScan", Terminal.S_BioScan },
                { "S-BioScan Mini", Terminal.S_BioScan_Mini },
                { "S-BioScan ZK", Terminal.S_BioScan_ZK },
                { "S-BioScan N", Terminal.S_BioScan_N },
                { "S-BioScan DP", Terminal.S_BioScan_DP },
                { "S-QRCode", Terminal.S_QRCode },
                { "S-Counter", Terminal.S_Counter },
                { "S-Pos", Terminal.S_Pos },
                { "S-Bridge", Terminal.S_Bridge },
                { "S-Bridge Wifi", Terminal.S_Bridge_Wifi },
                { "S-Bridge GL", Terminal.S_Bridge_GL },
                { "S-Bridge Wifi GL", Terminal.S_Bridge_Wifi_GL },
                { "HIKVISION DS", Terminal.HIKVISION_DS },
                { "URANO 700 ETHERNET", Terminal.URANO_700_ETHERNET },
                { "URANO Q3 ETHERNET", Terminal.URANO_Q3_ETHERNET },
                { "EURANO LINK", Terminal.EURANO_LINK },
                { "EURANO LINK PLUS", Terminal.EURANO_LINK_PLUS },
                { "EURANO LINK L", Terminal.EURANO_LINK_L },
                { "S-Mobile", Terminal.S_Mobile }
            };
        }

        /// <summary>
        /// Exact-match lookup: "S-BioFace N" gives S_BioFaceN, while "s-bioface n" or any unknown
        /// name gives NoTerminal. A null name makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static Terminal GetModel(string strModelo)
        {
            Dictionary<string, Terminal> dic = ListaTerminais();

            if (dic.ContainsKey(strModelo))
                return dic[strModelo];
            else
                return Terminal.NoTerminal;
        }

        /// <summary>
        /// Builds SQL column type text. "nvarchar" with size "50" gives nvarchar(50), "decimal"
        /// with "10" gives decimal(10,2), and "int" gives int identity(1,1) when bIdentificador is
        /// set. Any other type comes back unchanged, and strTamanho is inserted as given, without
        /// checks.
        /// </summary>
        public static string GetDataType(string strTipo, string strTamanho, bool bIdentificador)
        {
            switch (strTipo)
            {
                case "int":
                    if (bIdentificador)
                        return "int identity(1,1)";
                    // A plain int falls out of the switch to the final return.
                    break;
                case "nvarchar":
                    return @"nvarchar(" + strTamanho + ")";
                case "decimal":
                    return @"decimal(" + strTamanho + ",2)";
                default:
                    return strTipo;
            }
            // Reached only by "int" without bIdentificador.
            return @"int";
        }
    }
}
