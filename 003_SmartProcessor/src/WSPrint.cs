using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace SmartProcessor.WSPrinter
{
    /// <summary>
    /// Client of the point of sale's print-marking service (pos/WSPrint.asmx), with the
    /// operations used; callers set Url.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name = "WSPrintSoap", Namespace = "http://tempuri.org/")]
    public partial class WSPrint : SoapHttpClientProtocol
    {
        public WSPrint()
        {
            this.Url = "http://localhost/pos/WSPrint.asmx";
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/DocumentosImpresso", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DocumentosImpresso(string[] listIDDocumentos, string strUtilizador)
        {
            this.Invoke("DocumentosImpresso", new object[] {
                        listIDDocumentos,
                        strUtilizador});
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/TitulosImpresso", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void TitulosImpresso(string[] listIDTitulos, string strUtilizador)
        {
            this.Invoke("TitulosImpresso", new object[] {
                        listIDTitulos,
                        strUtilizador});
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/TitulosNaoImpresso", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string TitulosNaoImpresso(string[] listIDTitulos, string strUtilizador)
        {
            object[] results = this.Invoke("TitulosNaoImpresso", new object[] {
                        listIDTitulos,
                        strUtilizador});
            return ((string)(results[0]));
        }
    }
}
