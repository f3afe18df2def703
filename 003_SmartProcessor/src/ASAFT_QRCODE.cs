using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static SmartProcessor.AProcessarDocumentos;
using Telerik.Web.UI;

namespace SmartProcessor
{
    /// <summary>
    /// Classe com funcionalidades para QRCODE
    /// </summary>
    public class ASAFT_QRCODE
    {
        /// <summary>
        /// Tipos de informação
        /// Modelo AT pode ser de 50% na largura e 20% na altura (A..R réplica da AT)
        /// </summary>
        public enum Tipo
        {
            /// <summary>
            /// NIF do emitente
            /// </summary>
            [System.ComponentModel.Description("NIF do emitente")]
            A,
            /// <summary>
            /// NIF do adquirente, se Consumidor final preencher 999999990
            /// </summary>
            [System.ComponentModel.Description("NIF do adquirente")]
            B,
            /// <summary>
            /// Se conhecido, caso contrário preencher PT
            /// </summary>
            [System.ComponentModel.Description("Pais do adquirente")]
            C,
            /// <summary>
            /// 2 letras do tipo de documento
            /// </summary>
            [System.ComponentModel.Description("Tipo de documento")]
            D,
            [System.ComponentModel.Description("Estado do documento")]
            E,
            /// <summary>
            /// AAAAMMDD
            /// </summary>
            [System.ComponentModel.Description("Data de documento")]
            F,
            /// <summary>
            /// Identificação única do documento atribuida pelo prestador.Campo obrigatório exceto para Prestador do regime transitório[1]
            /// </summary>
            [System.ComponentModel.Description("Identificação única do documento")]
            G,
            /// <summary>
            /// Prefixo Comunicado - Sequência
            /// </summary>
            [System.ComponentModel.Description("ATCUD")]
            H,
            /// <summary>
            /// Category AB - Escreva “0” (zero) ou deixe o campo vazio
            /// </summary>
            [System.ComponentModel.Description("Espaço fiscal")]
            I1,
            /// <summary>
            /// Category AC (Isenção IVA)
            /// </summary>
            [System.ComponentModel.Description("Base tributável isenta de IVA")]
            I2,
            /// <summary>
            /// Category AD (Taxa Reduzida ou Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa reduzida")]
            I3,
            /// <summary>
            /// Category AD (Taxa Reduzida)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa reduzida")]
            I4,
            /// <summary>
            /// Category AD (Taxa Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa intermédia")]
            I5,
            /// <summary>
            /// Category AD (Taxa Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa intermédia")]
            I6,
            /// <summary>
            /// Category AE (Taxa Normal)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa normal")]
            I7,
            /// <summary>
            /// Category AE (Taxa Normal) Preenche com o valor total de IVA
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa normal")]
            I8,
            /// <summary>
            /// Category BB - Escreva “0” (zero) ou deixe o campo vazio
            /// </summary>
            [System.ComponentModel.Description("Espaço fiscal")]
            J1,
            /// <summary>
            /// Category BC (Isenção IVA)
            /// </summary>
            [System.ComponentModel.Description("Base tributável isenta de IVA")]
            J2,
            /// <summary>
            /// Category BD (Taxa Reduzida ou Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa reduzida")]
            J3,
            /// <summary>
            /// Category BD (Taxa Reduzida)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa reduzida")]
            J4,
            /// <summary>
            /// Category BD (Taxa Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa intermédia")]
            J5,
            /// <summary>
            /// Category BD (Taxa Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa intermédia")]
            J6,
            /// <summary>
            /// Category BE (Taxa Normal)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa normal")]
            J7,
            /// <summary>
            /// Category BE (Taxa Normal)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa normal")]
            J8,
            /// <summary>
            /// Category CB - Escreva “0” (zero) ou deixe o campo vazio
            /// </summary>
            [System.ComponentModel.Description("Espaço fiscal")]
            K1,
            /// <summary>
            /// Category CC (Isenção IVA)
            /// </summary>
            [System.ComponentModel.Description("Base tributável isenta de IVA")]
            K2,
            /// <summary>
            /// Category CD (Taxa Reduzida ou Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa reduzida")]
            K3,
            /// <summary>
            /// Category CD (Taxa Reduzida)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa reduzida")]
            K4,
            /// <summary>
            /// Category CD (Taxa Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa intermédia")]
            K5,
            /// <summary>
            /// Category CD (Taxa Intermédia)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa intermédia")]
            K6,
            /// <summary>
            /// Category CE (Taxa Normal)
            /// </summary>
            [System.ComponentModel.Description("Base tributável de IVA à taxa normal")]
            K7,
            /// <summary>
            /// Category CE (Taxa Normal)
            /// </summary>
            [System.ComponentModel.Description("Total de IVA à taxa normal")]
            K8,
            /// <summary>
            /// Category NS, NC, OU, OS - Escreva “0” (zero) ou deixe o campo vazio
            /// </summary>
            [System.ComponentModel.Description("Não sujeito / não tributável em IVA / outras situações")]
            L,
            /// <summary>
            /// Para documentos que suportem o imposto do selo
            /// </summary>
            [System.ComponentModel.Description("Imposto do Selo")]
            M,
            /// <summary>
            /// Para documentos que suportem IVA e imposto do selo preencher o total de impostos
            /// </summary>
            [System.ComponentModel.Description("Total de impostos")]
            N,
            /// <summary>
            /// Para documentos que suportem IVA e imposto do selo preencher o total do documento com imposto
            /// </summary>
            [System.ComponentModel.Description("Total do documento com imposto")]
            O,
            /// <summary>
            /// Valor das retenções na fonte. *1
            /// </summary>
            [System.ComponentModel.Description("Retenções na fonte")]
            P,
            /// <summary>
            /// Obtido através do input do Hash
            /// </summary>
            [System.ComponentModel.Description("4 carateres do Hash")]
            Q,
            /// <summary>
            /// Número do certificado. Nos documentos que comprovem a comunicação de transporte de bens ao abrigo do dispositivo previsto no n.º 7 do artigo 36.º do Código do IVA, este campo
            ///            conterá o n.º que resulte da técnica que venha a ser definida por portaria do Ministro das Finanças. **
            /// </summary>
            [System.ComponentModel.Description("Nº do certificado")]
            R,
            /// <summary>
            /// Contém informação relevante, de acordo com o evento final, p.ex., baixa no inventário.
            /// </summary>
            [System.ComponentModel.Description("Outras informações")]
            S,
        }

        /// <summary>
        /// O enumerado que define o tipo de taxa a utilizar no calculo dos valors no QRCode.
        /// </summary>
        public enum TipoTaxa
        {
            /// <summary>
            /// Tipo de taxa NOR
            /// </summary>
            NOR = 0,
            /// <summary>
            /// Tipo de taxa RED
            /// </summary>
            RED = 1,
            /// <summary>
            /// Tipo de taxa INT
            /// </summary>
            INT = 2,
            /// <summary>
            /// Tipo de taxa ISE
            /// </summary>
            ISE = 3,
            /// <summary>
            /// Tipo de taxa OUT
            /// </summary>
            OUT = 4,
        }


        /// <summary>
        /// Método para gerar o codigo de barras com as informações da fatura
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="strATCUD"></param>
        /// <param name="strPaisCliente"></param>
        /// <param name="strTaxCountryRegion"></param>
        /// <param name="lTaxasIva"></param>
        /// <returns></returns>
        public static byte[] GetBarCodeFaturacao(AImprimirDocumento doc, String strATCUD, String strPaisCliente, string strTaxCountryRegion, List<TaxaIncidencia> lTaxasIva)
        {
            String strTexto = "";

            // First throws if the code is not in the ISO 3166 collection, so an unknown client
            // country stops the QR code here; an empty one finds the blank entry and falls back to
            // PT below.
            var ts1 = AISO3166.GetCollection().Where(x => x.Alpha2.Equals(strPaisCliente)).First();
            var ts2 = AISO3166.GetCollection().Where(x => x.Alpha2.Equals(strTaxCountryRegion)).First();

            Dictionary<ASAFT_QRCODE.Tipo, String> lDics = new Dictionary<ASAFT_QRCODE.Tipo, String>();
            // Dictionary enumeration follows insertion order here because no key is ever removed,
            // so the Add order is the field order in the QR text (A, B, C … R).
            lDics.Add(ASAFT_QRCODE.Tipo.A, doc.strNIFEntidade);
            // An empty customer tax number is replaced by 999999990, the final-consumer number
            // named in the Tipo.B comment; a null one is passed through unchanged.
            lDics.Add(ASAFT_QRCODE.Tipo.B, (doc.strNIFCliente == "") ? "999999990" : doc.strNIFCliente);
            lDics.Add(ASAFT_QRCODE.Tipo.C, (ts1.Name != "") ? strPaisCliente : "PT");
            // The first two characters of the document id are taken as the document type; an id
            // shorter than two characters throws.
            lDics.Add(ASAFT_QRCODE.Tipo.D, doc.strIDDocumento.Substring(0, 2));
            lDics.Add(ASAFT_QRCODE.Tipo.E, doc.bAnulada == true ? "A" : "N");
            lDics.Add(ASAFT_QRCODE.Tipo.F, doc.dtDataHora.ToString("yyyyMMdd"));
            lDics.Add(ASAFT_QRCODE.Tipo.G, doc.strIDDocumento);
            lDics.Add(ASAFT_QRCODE.Tipo.H, strATCUD);
            lDics.Add(ASAFT_QRCODE.Tipo.I1, (ts2.Name != "") ? strTaxCountryRegion : "PT");

            // Each rate type may appear only once in lTaxasIva: a second entry of the same type
            // makes Add throw a duplicate-key exception.
            foreach (var TIva in lTaxasIva)
            {
                switch (TIva.eTipoTaxa)
                {
                    case TipoTaxa.ISE: //Isento ou sem taxa
                        // Amounts use two decimals and any comma becomes a dot, so 12,5 in a
                        // comma-decimal culture is written as 12.50.
                        lDics.Add(Tipo.I2, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.OUT: //Não sujeito / não tributável
                        lDics.Add(Tipo.L, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.RED: //Taxa reduzida
                        lDics.Add(Tipo.I3, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        lDics.Add(Tipo.I4, TIva.dIva.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.INT: //Taxa intermédia
                        lDics.Add(Tipo.I5, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        lDics.Add(Tipo.I6, TIva.dIva.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.NOR: //Taxa normal
                        lDics.Add(Tipo.I7, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        lDics.Add(Tipo.I8, TIva.dIva.ToString("0.00").Replace(",", "."));
                        break;
                }
            }

            // N and O come from pre-formatted strings, so only their decimal comma is normalised;
            // their digit count is whatever doc already holds.
            lDics.Add(Tipo.N, doc.strValorIva.Replace(",", "."));
            lDics.Add(Tipo.O, doc.strValorTotal.Replace(",", "."));
            // Q takes the first four characters of the stored hash; a hash shorter than four
            // characters throws.
            lDics.Add(Tipo.Q, doc.strSaft.Substring(0, 4));
            lDics.Add(Tipo.R, "2726");

            // Fields are joined as key:value with * between them, for example
            // A:500000000*B:999999990*C:PT; Tipo.ToString gives the bare key name.
            foreach (var KeyPair in lDics)
            {
                if (strTexto != "") strTexto += "*";
                strTexto += KeyPair.Key + ":" + KeyPair.Value;
            }
            return GetBarCode(strTexto);
        }

        /// <summary>
        /// Método para gerar o codigo de barras com as informações da conferência
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="strATCUD"></param>
        /// <param name="strPaisCliente"></param>
        /// <param name="strTaxCountryRegion"></param>
        /// <param name="lTaxasIva"></param>
        /// <returns></returns>
        public static byte[] GetBarCodeConferencia(AImprimirDocumento doc, String strATCUD, String strPaisCliente, string strTaxCountryRegion, List<TaxaIncidencia> lTaxasIva)
        {
            String strTexto = "";

            // Same lookup as in GetBarCodeFaturacao: a country code missing from the collection
            // throws instead of falling back to PT.
            var ts1 = AISO3166.GetCollection().Where(x => x.Alpha2.Equals(strPaisCliente)).First();
            var ts2 = AISO3166.GetCollection().Where(x => x.Alpha2.Equals(strTaxCountryRegion)).First();

            // The field list and order match GetBarCodeFaturacao exactly; keep both in step when
            // one changes.
            Dictionary<ASAFT_QRCODE.Tipo, String> lDics = new Dictionary<ASAFT_QRCODE.Tipo, String>();
            lDics.Add(ASAFT_QRCODE.Tipo.A, doc.strNIFEntidade);
            lDics.Add(ASAFT_QRCODE.Tipo.B, (doc.strNIFCliente == "") ? "999999990" : doc.strNIFCliente);
            lDics.Add(ASAFT_QRCODE.Tipo.C, (ts1.Name != "") ? strPaisCliente : "PT");
            lDics.Add(ASAFT_QRCODE.Tipo.D, doc.strIDDocumento.Substring(0, 2));
            lDics.Add(ASAFT_QRCODE.Tipo.E, doc.bAnulada == true ? "A" : "N");
            lDics.Add(ASAFT_QRCODE.Tipo.F, doc.dtDataHora.ToString("yyyyMMdd"));
            lDics.Add(ASAFT_QRCODE.Tipo.G, doc.strIDDocumento);
            lDics.Add(ASAFT_QRCODE.Tipo.H, strATCUD);
            lDics.Add(ASAFT_QRCODE.Tipo.I1, (ts2.Name != "") ? strTaxCountryRegion : "PT");
            // Duplicate rate types throw here as well, since each Tipo key can be added only once.
            foreach (var TIva in lTaxasIva)
            {
                switch (TIva.eTipoTaxa)
                {
                    case TipoTaxa.ISE: //Isento ou sem taxa
                        lDics.Add(Tipo.I2, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.OUT: //Não sujeito / não tributável
                        lDics.Add(Tipo.L, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.RED: //Taxa reduzida
                        lDics.Add(Tipo.I3, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        lDics.Add(Tipo.I4, TIva.dIva.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.INT: //Taxa intermédia
                        lDics.Add(Tipo.I5, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        lDics.Add(Tipo.I6, TIva.dIva.ToString("0.00").Replace(",", "."));
                        break;
                    case TipoTaxa.NOR: //Taxa normal
                        lDics.Add(Tipo.I7, TIva.dIncidencia.ToString("0.00").Replace(",", "."));
                        lDics.Add(Tipo.I8, TIva.dIva.ToString("0.00").Replace(",", "."));
                        break;
                }
            }

            lDics.Add(Tipo.N, doc.strValorIva.Replace(",", "."));
            lDics.Add(Tipo.O, doc.strValorTotal.Replace(",", "."));
            lDics.Add(Tipo.Q, doc.strSaft.Substring(0, 4));
            lDics.Add(Tipo.R, "2726");

            foreach (var KeyPair in lDics)
            {
                if (strTexto != "") strTexto += "*";
                strTexto += KeyPair.Key + ":" + KeyPair.Value;
            }
            return GetBarCode(strTexto);
        }

        /// <summary>
        /// Método para gerar o codigo de barras com as informações da guía transporte
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="strATCUD"></param>
        /// <param name="strPaisCliente"></param>
        /// <returns></returns>
        public static byte[] GetBarCodeTransporte(AImprimirDocumento doc, string strATCUD, string strPaisCliente)
        {
            string strTexto = "";

            // Only the client country is looked up; I1 is written as 0 because a transport guide
            // carries no tax values.
            var ts1 = AISO3166.GetCollection().Where(x => x.Alpha2.Equals(strPaisCliente)).First();

            // Initializer order is the output order: I1 and the zero totals sit between H and Q in
            // the text.
            var lDics = new Dictionary<ASAFT_QRCODE.Tipo, String>
            {
                { ASAFT_QRCODE.Tipo.A, doc.strNIFEntidade },
                { ASAFT_QRCODE.Tipo.B, (doc.strNIFCliente == "") ? "999999990" : doc.strNIFCliente },
                { ASAFT_QRCODE.Tipo.C, (ts1.Name != "") ? strPaisCliente : "PT" },
                { ASAFT_QRCODE.Tipo.D, doc.strIDDocumento.Substring(0, 2) },
                { ASAFT_QRCODE.Tipo.E, doc.bAnulada == true ? "A" : "N" },
                { ASAFT_QRCODE.Tipo.F, doc.dtDataHora.ToString("yyyyMMdd") },
                { ASAFT_QRCODE.Tipo.G, doc.strIDDocumento },
                { ASAFT_QRCODE.Tipo.H, strATCUD },
                { ASAFT_QRCODE.Tipo.I1, "0" },//Taxa de IVA
                { ASAFT_QRCODE.Tipo.N, "0.00" },//Valor IVA
                { ASAFT_QRCODE.Tipo.O, "0.00" },//Total com IVA
                { ASAFT_QRCODE.Tipo.Q, doc.strSaft.Substring(0, 4)},
                { ASAFT_QRCODE.Tipo.R, "2726" }
            };

            foreach (var KeyPair in lDics)
            {
                if (strTexto != "") strTexto += "*";
                strTexto += KeyPair.Key + ":" + KeyPair.Value;
            }
            return GetBarCode(strTexto);
        }



        /// <summary>
        /// Método para gerar um array de bites com o código a ser obtidi
        /// </summary>
        /// <param name="strCodigo"></param>
        /// <returns></returns>
        private static byte[] GetBarCode(String strCodigo)
        {
            System.Drawing.Image barcodeImg = null;
            // Fixed version 9 with level Q limits how many characters fit; a longer text, for
            // example from long ids or many rates, may produce no image.
            RadBarcode radBarcode = new RadBarcode()
            {
                Type = BarcodeType.QRCode,
                OutputType = BarcodeOutputType.EmbeddedPNG,
                Text = strCodigo,
                QRCodeSettings =
                {
                    DotSize = 2,
                    Mode = Telerik.Web.UI.Barcode.Modes.CodeMode.Byte,
                    Version =9,
                    ErrorCorrectionLevel = Telerik.Web.UI.Barcode.Modes.ErrorCorrectionLevel.Q
                }
            };
            barcodeImg = radBarcode.GetImage();

            // A null image returns null instead of throwing, so callers must handle a missing QR
            // code.
            if (barcodeImg != null)
            {
                using (MemoryStream imageStream = new MemoryStream())
                {
                    // The image is re-encoded as PNG into a new array that stays valid after the
                    // stream is disposed.
                    barcodeImg.Save(imageStream, System.Drawing.Imaging.ImageFormat.Png);
                    return imageStream.ToArray();
                }
            }
            return null;
        }
    }
}
