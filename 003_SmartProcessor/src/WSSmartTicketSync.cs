using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace SmartProcessor.WSSync
{
    /// <summary>
    /// Client of the central sync service (wssmartticketsync.asmx), with the operations used;
    /// callers set Url.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name = "WSSmartTicketSyncSoap", Namespace = "http://tempuri.org/")]
    public partial class WSSmartTicketSync : SoapHttpClientProtocol
    {
        public WSSmartTicketSync()
        {
            this.Url = "http://localhost:65310/ws/wssmartticketsync.asmx";
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/GetToken", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Token GetToken(string strUsername, string strPassword)
        {
            object[] results = this.Invoke("GetToken", new object[] {
                        strUsername,
                        strPassword});
            return ((Token)(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/GetXmlSchema", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetXmlSchema(string strToken)
        {
            object[] results = this.Invoke("GetXmlSchema", new object[] {
                        strToken});
            return ((string)(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/GetTabelaTotal", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataTable GetTabelaTotal(string strToken, string strTabela, string strTipo, string strFiltro)
        {
            object[] results = this.Invoke("GetTabelaTotal", new object[] {
                        strToken,
                        strTabela,
                        strTipo,
                        strFiltro});
            return ((DataTable)(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/POST_REGISTOS", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string[] POST_REGISTOS(DataTable dtTabela, string strIDChave)
        {
            object[] results = this.Invoke("POST_REGISTOS", new object[] {
                        dtTabela,
                        strIDChave});
            return ((string[])(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/POST_REGISTOS_SYNC", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string[] POST_REGISTOS_SYNC(DataTable dtSync)
        {
            object[] results = this.Invoke("POST_REGISTOS_SYNC", new object[] {
                        dtSync});
            return ((string[])(results[0]));
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://tempuri.org/")]
    public partial class Token
    {
        public string strToken { get; set; }
    }
}
