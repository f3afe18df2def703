using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace SmartProcessor.WSPrinterServer
{
    /// <summary>
    /// Client of 007's WSPrinterServer.asmx (token and per-device queues), with the operations
    /// used; built on the service's address.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name = "WSPrinterServerSoap", Namespace = "http://tempuri.org/")]
    public partial class WSPrinterServer : SoapHttpClientProtocol
    {
        public WSPrinterServer(string url)
        {
            this.Url = url;
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/GetToken", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetToken(string strUsername, string strPassword)
        {
            object[] results = this.Invoke("GetToken", new object[] {
                        strUsername,
                        strPassword});
            return ((string)(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/SetCommandPrinter", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SetCommandPrinter(string strToken, string strGUID, string strJSONData)
        {
            object[] results = this.Invoke("SetCommandPrinter", new object[] {
                        strToken,
                        strGUID,
                        strJSONData});
            return ((string)(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/SetCommandTerm", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SetCommandTerm(string strToken, string strGUID, string strJSONData)
        {
            object[] results = this.Invoke("SetCommandTerm", new object[] {
                        strToken,
                        strGUID,
                        strJSONData});
            return ((string)(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/SetCustomerDisplay", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SetCustomerDisplay(string strToken, string strGUID, string strLinha1, string strLinha2)
        {
            object[] results = this.Invoke("SetCustomerDisplay", new object[] {
                        strToken,
                        strGUID,
                        strLinha1,
                        strLinha2});
            return ((string)(results[0]));
        }
    }
}
