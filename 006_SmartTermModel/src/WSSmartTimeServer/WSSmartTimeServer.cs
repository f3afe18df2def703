namespace SmartTermModel.WSSmartTimeServer {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3761.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="WSSmartTimeServerSoap", Namespace="http://tempuri.org/")]
    public partial class WSSmartTimeServer : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public WSSmartTimeServer(string url) {
            this.Url = url;
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetToken", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Token GetToken(string strUser, string strPassword) {
            object[] results = this.Invoke("GetToken", new object[] {
                        strUser,
                        strPassword});
            return ((Token)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ValidarAcessosPorHorario", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ValidarAcessosPorHorario(string strToken, int nIDFuncionario, int nIDMunicipio, int nPlanosHorariosLinha, int nIDPlanoHorarios) {
            object[] results = this.Invoke("ValidarAcessosPorHorario", new object[] {
                        strToken,
                        nIDFuncionario,
                        nIDMunicipio,
                        nPlanosHorariosLinha,
                        nIDPlanoHorarios});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ValidarAcessosAusencias", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ValidarAcessosAusencias(string strToken, int nIDFuncionario) {
            object[] results = this.Invoke("ValidarAcessosAusencias", new object[] {
                        strToken,
                        nIDFuncionario});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/IsFuncionarioAtrasado", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool IsFuncionarioAtrasado(string strToken, int nIDEntidade, int nIDFuncionario) {
            object[] results = this.Invoke("IsFuncionarioAtrasado", new object[] {
                        strToken,
                        nIDEntidade,
                        nIDFuncionario});
            return ((bool)(results[0]));
        }
    }
}
