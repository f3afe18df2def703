using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ASAFT_WDT
{
    /// <summary>
    /// Client of AT's transport document service (documentosTransporte), with the one operation
    /// used. The WS-Security header is not in the service description and is added here.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name = "documentosTransporteSOAP", Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")]
    public partial class documentosTransporte : SoapHttpClientProtocol
    {
        public Security SecurityValue;

        [SoapHeaderAttribute("SecurityValue")]
        [SoapDocumentMethodAttribute("https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElementAttribute("envioDocumentoTransporteResponseElem", Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")]
        public StockMovementResponse envioDocumentoTransporte([XmlElementAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")] StockMovement envioDocumentoTransporteRequestElem)
        {
            object[] results = this.Invoke("envioDocumentoTransporte", new object[] {
                        envioDocumentoTransporteRequestElem});
            return ((StockMovementResponse)(results[0]));
        }
    }

    [XmlTypeAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
    [XmlRootAttribute("Security", Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", IsNullable = false)]
    public partial class Security : SoapHeader
    {
        [XmlElementAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
        public UsernameToken UsernameToken;
    }

    [XmlTypeAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
    public partial class UsernameToken
    {
        [XmlElementAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
        public string Username;

        [XmlElementAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
        public string Password;

        [XmlElementAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
        public string Nonce;

        [XmlElementAttribute(Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")]
        public string Created;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")]
    public partial class StockMovement
    {
        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string TaxRegistrationNumber { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string CompanyName { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public AddressStructurePT CompanyAddress { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string DocumentNumber { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string ATCUD { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string MovementStatus { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified, DataType = "date")]
        public DateTime MovementDate { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string MovementType { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string CustomerTaxID { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public AddressStructurePT CustomerAddress { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string CustomerName { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public AddressStructurePT AddressTo { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public AddressStructurePT AddressFrom { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public DateTime MovementEndTime { get; set; }

        [XmlIgnoreAttribute()]
        public bool MovementEndTimeSpecified { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public DateTime MovementStartTime { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string VehicleID { get; set; }

        [XmlElementAttribute("Line", Form = XmlSchemaForm.Unqualified)]
        public Line[] Line { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")]
    public partial class AddressStructurePT
    {
        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string AddressDetail { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string City { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string PostalCode { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string Country { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")]
    public partial class Line
    {
        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string ProductDescription { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public decimal Quantity { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string UnitOfMeasure { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public decimal UnitPrice { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")]
    public partial class StockMovementResponse
    {
        [XmlElementAttribute("ResponseStatus", Form = XmlSchemaForm.Unqualified)]
        public ResponseStatus[] ResponseStatus { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string DocumentNumber { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string ATDocCodeID { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/")]
    public partial class ResponseStatus
    {
        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string ReturnCode { get; set; }

        [XmlElementAttribute(Form = XmlSchemaForm.Unqualified)]
        public string ReturnMessage { get; set; }
    }
}
