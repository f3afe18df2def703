// Stand-in for the tax authority's (AT) transport document service: the messages of its one
// operation, envioDocumentoTransporte, as 003's client (ASAFT_WDT.cs) writes and reads them.
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ATDocumentos
{
    public static class Ns
    {
        public const string Servico = "https://servicos.portaldasfinancas.gov.pt/sgdtws/documentosTransporte/";
        public const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    }

    [XmlType(Namespace = Ns.Wsse)]
    [XmlRoot("Security", Namespace = Ns.Wsse, IsNullable = false)]
    public class Security : System.Web.Services.Protocols.SoapHeader
    {
        [XmlElement(Namespace = Ns.Wsse)]
        public UsernameToken UsernameToken;
    }

    [XmlType(Namespace = Ns.Wsse)]
    public class UsernameToken
    {
        [XmlElement(Namespace = Ns.Wsse)] public string Username;
        [XmlElement(Namespace = Ns.Wsse)] public string Password;
        [XmlElement(Namespace = Ns.Wsse)] public string Nonce;
        [XmlElement(Namespace = Ns.Wsse)] public string Created;
    }

    [XmlType(Namespace = Ns.Servico)]
    public class StockMovement
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string TaxRegistrationNumber;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CompanyName;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public AddressStructurePT CompanyAddress;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string DocumentNumber;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ATCUD;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string MovementStatus;
        [XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "date")] public DateTime MovementDate;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string MovementType;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CustomerTaxID;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public AddressStructurePT CustomerAddress;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CustomerName;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public AddressStructurePT AddressTo;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public AddressStructurePT AddressFrom;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public DateTime MovementEndTime;
        [XmlIgnore] public bool MovementEndTimeSpecified;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public DateTime MovementStartTime;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string VehicleID;
        [XmlElement("Line", Form = XmlSchemaForm.Unqualified)] public Line[] Line;
    }

    [XmlType(Namespace = Ns.Servico)]
    public class AddressStructurePT
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string AddressDetail;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string City;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string PostalCode;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string Country;
    }

    [XmlType(Namespace = Ns.Servico)]
    public class Line
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ProductDescription;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public decimal Quantity;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string UnitOfMeasure;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public decimal UnitPrice;
    }

    [XmlType(Namespace = Ns.Servico)]
    public class StockMovementResponse
    {
        [XmlElement("ResponseStatus", Form = XmlSchemaForm.Unqualified)] public ResponseStatus[] ResponseStatus;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string DocumentNumber;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ATDocCodeID;
    }

    [XmlType(Namespace = Ns.Servico)]
    public class ResponseStatus
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ReturnCode;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ReturnMessage;
    }

    /// <summary>One accepted communication, as kept in documentos.xml.</summary>
    public class Comunicacao
    {
        public string ATDocCodeID;
        public string Utilizador;
        public DateTime Recebido;
        public StockMovement Documento;
    }
}
