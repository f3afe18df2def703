namespace SmartTermModel.HostWS {
    using System;
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;
    
    
    [Serializable()]
    [DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name="DocumentRecord", Namespace="http://schemas.datacontract.org/2004/07/Host10.Interfaces.FinDataExport.Model")]
    public class DocumentRecord : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [OptionalField()]
        private int hotelIdField;
        
        [OptionalField()]
        private string hotelCodeField;
        
        [OptionalField()]
        private string hotelName1Field;
        
        [OptionalField()]
        private string hotelName2Field;
        
        [OptionalField()]
        private string moduleField;
        
        [OptionalField()]
        private int documentUniqueIdField;
        
        [OptionalField()]
        private string outletField;
        
        [OptionalField()]
        private string documentNumberField;
        
        [OptionalField()]
        private string documentDateField;
        
        [OptionalField()]
        private string documentDateZField;
        
        [OptionalField()]
        private string revenueDateField;
        
        [OptionalField()]
        private string revenueDateZField;
        
        [OptionalField()]
        private string codeField;
        
        [OptionalField()]
        private string descriptionField;
        
        [OptionalField()]
        private decimal piecesField;
        
        [OptionalField()]
        private decimal unitPriceField;
        
        [OptionalField()]
        private decimal amountField;
        
        [OptionalField()]
        private bool officerCheckField;
        
        [OptionalField()]
        private decimal taxPercentField;
        
        [OptionalField()]
        private decimal discountField;
        
        [OptionalField()]
        private decimal discountLineField;
        
        [OptionalField()]
        private bool isOfferField;
        
        [OptionalField()]
        private bool isPaymentField;
        
        [OptionalField()]
        private string guestNameField;
        
        [OptionalField()]
        private string reservationNumberField;
        
        [OptionalField()]
        private string voucherNumberField;
        
        [OptionalField()]
        private string checkInField;
        
        [OptionalField()]
        private string checkInZField;
        
        [OptionalField()]
        private string checkOutField;
        
        [OptionalField()]
        private string checkOutZField;
        
        [OptionalField()]
        private string roomNumberField;
        
        [OptionalField()]
        private string roomCategoryField;
        
        [OptionalField()]
        private int adultsField;
        
        [OptionalField()]
        private int childrenField;
        
        [OptionalField()]
        private int infantsField;
        
        [OptionalField()]
        private string invoiceNameField;
        
        [OptionalField()]
        private string invoiceNIFField;
        
        [OptionalField()]
        private string invoiceAddress1Field;
        
        [OptionalField()]
        private string invoiceAddress2Field;
        
        [OptionalField()]
        private string invoiceZipCodeField;
        
        [OptionalField()]
        private string invoiceCountryCodeField;
        
        [OptionalField()]
        private string invoiceTownField;
        
        [OptionalField()]
        private string invoiceARNumberField;
        
        [OptionalField()]
        private string segmentCodeField;
        
        [OptionalField()]
        private string subSegmentCodeField;
        
        [OptionalField()]
        private string distributionChannelCodeField;
        
        [OptionalField()]
        private string uniqueTransactionIdField;
        
        [OptionalField()]
        private string postTicketDocumentNumberField;
        
        [OptionalField()]
        private string reasonField;
        
        [OptionalField()]
        private string depositInvoiceField;
        
        [OptionalField()]
        private string creditNoteReferenceField;
        
        [OptionalField()]
        private string priceListCodeField;
        
        [OptionalField()]
        private string agencyNameField;
        
        [OptionalField()]
        private string croNameField;
        
        [OptionalField()]
        private string houseTypeField;
        
        [OptionalField()]
        private decimal amountTaxField;
        
        [OptionalField()]
        private decimal amountNetField;
        
        [Browsable(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [DataMember()]
        public int HotelId {
            get {
                return this.hotelIdField;
            }
            set {
                if ((this.hotelIdField.Equals(value) != true)) {
                    this.hotelIdField = value;
                    this.RaisePropertyChanged("HotelId");
                }
            }
        }
        
        [DataMember(Order=1)]
        public string HotelCode {
            get {
                return this.hotelCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.hotelCodeField, value) != true)) {
                    this.hotelCodeField = value;
                    this.RaisePropertyChanged("HotelCode");
                }
            }
        }
        
        [DataMember(Order=2)]
        public string HotelName1 {
            get {
                return this.hotelName1Field;
            }
            set {
                if ((object.ReferenceEquals(this.hotelName1Field, value) != true)) {
                    this.hotelName1Field = value;
                    this.RaisePropertyChanged("HotelName1");
                }
            }
        }
        
        [DataMember(Order=3)]
        public string HotelName2 {
            get {
                return this.hotelName2Field;
            }
            set {
                if ((object.ReferenceEquals(this.hotelName2Field, value) != true)) {
                    this.hotelName2Field = value;
                    this.RaisePropertyChanged("HotelName2");
                }
            }
        }
        
        [DataMember(Order=4)]
        public string Module {
            get {
                return this.moduleField;
            }
            set {
                if ((object.ReferenceEquals(this.moduleField, value) != true)) {
                    this.moduleField = value;
                    this.RaisePropertyChanged("Module");
                }
            }
        }
        
        [DataMember(Order=5)]
        public int DocumentUniqueId {
            get {
                return this.documentUniqueIdField;
            }
            set {
                if ((this.documentUniqueIdField.Equals(value) != true)) {
                    this.documentUniqueIdField = value;
                    this.RaisePropertyChanged("DocumentUniqueId");
                }
            }
        }
        
        [DataMember(Order=6)]
        public string Outlet {
            get {
                return this.outletField;
            }
            set {
                if ((object.ReferenceEquals(this.outletField, value) != true)) {
                    this.outletField = value;
                    this.RaisePropertyChanged("Outlet");
                }
            }
        }
        
        [DataMember(Order=7)]
        public string DocumentNumber {
            get {
                return this.documentNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.documentNumberField, value) != true)) {
                    this.documentNumberField = value;
                    this.RaisePropertyChanged("DocumentNumber");
                }
            }
        }
        
        [DataMember(Order=8)]
        public string DocumentDate {
            get {
                return this.documentDateField;
            }
            set {
                if ((object.ReferenceEquals(this.documentDateField, value) != true)) {
                    this.documentDateField = value;
                    this.RaisePropertyChanged("DocumentDate");
                }
            }
        }
        
        [DataMember(Order=9)]
        public string DocumentDateZ {
            get {
                return this.documentDateZField;
            }
            set {
                if ((object.ReferenceEquals(this.documentDateZField, value) != true)) {
                    this.documentDateZField = value;
                    this.RaisePropertyChanged("DocumentDateZ");
                }
            }
        }
        
        [DataMember(Order=10)]
        public string RevenueDate {
            get {
                return this.revenueDateField;
            }
            set {
                if ((object.ReferenceEquals(this.revenueDateField, value) != true)) {
                    this.revenueDateField = value;
                    this.RaisePropertyChanged("RevenueDate");
                }
            }
        }
        
        [DataMember(Order=11)]
        public string RevenueDateZ {
            get {
                return this.revenueDateZField;
            }
            set {
                if ((object.ReferenceEquals(this.revenueDateZField, value) != true)) {
                    this.revenueDateZField = value;
                    this.RaisePropertyChanged("RevenueDateZ");
                }
            }
        }
        
        [DataMember(Order=12)]
        public string Code {
            get {
                return this.codeField;
            }
            set {
                if ((object.ReferenceEquals(this.codeField, value) != true)) {
                    this.codeField = value;
                    this.RaisePropertyChanged("Code");
                }
            }
        }
        
        [DataMember(Order=13)]
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.descriptionField, value) != true)) {
                    this.descriptionField = value;
                    this.RaisePropertyChanged("Description");
                }
            }
        }
        
        [DataMember(Order=14)]
        public decimal Pieces {
            get {
                return this.piecesField;
            }
            set {
                if ((this.piecesField.Equals(value) != true)) {
                    this.piecesField = value;
                    this.RaisePropertyChanged("Pieces");
                }
            }
        }
        
        [DataMember(Order=15)]
        public decimal UnitPrice {
            get {
                return this.unitPriceField;
            }
            set {
                if ((this.unitPriceField.Equals(value) != true)) {
                    this.unitPriceField = value;
                    this.RaisePropertyChanged("UnitPrice");
                }
            }
        }
        
        [DataMember(Order=16)]
        public decimal Amount {
            get {
                return this.amountField;
            }
            set {
                if ((this.amountField.Equals(value) != true)) {
                    this.amountField = value;
                    this.RaisePropertyChanged("Amount");
                }
            }
        }
        
        [DataMember(Order=17)]
        public bool OfficerCheck {
            get {
                return this.officerCheckField;
            }
            set {
                if ((this.officerCheckField.Equals(value) != true)) {
                    this.officerCheckField = value;
                    this.RaisePropertyChanged("OfficerCheck");
                }
            }
        }
        
        [DataMember(Order=18)]
        public decimal TaxPercent {
            get {
                return this.taxPercentField;
            }
            set {
                if ((this.taxPercentField.Equals(value) != true)) {
                    this.taxPercentField = value;
                    this.RaisePropertyChanged("TaxPercent");
                }
            }
        }
        
        [DataMember(Order=19)]
        public decimal Discount {
            get {
                return this.discountField;
            }
            set {
                if ((this.discountField.Equals(value) != true)) {
                    this.discountField = value;
                    this.RaisePropertyChanged("Discount");
                }
            }
        }
        
        [DataMember(Order=20)]
        public decimal DiscountLine {
            get {
                return this.discountLineField;
            }
            set {
                if ((this.discountLineField.Equals(value) != true)) {
                    this.discountLineField = value;
                    this.RaisePropertyChanged("DiscountLine");
                }
            }
        }
        
        [DataMember(Order=21)]
        public bool IsOffer {
            get {
                return this.isOfferField;
            }
            set {
                if ((this.isOfferField.Equals(value) != true)) {
                    this.isOfferField = value;
                    this.RaisePropertyChanged("IsOffer");
                }
            }
        }
        
        [DataMember(Order=22)]
        public bool IsPayment {
            get {
                return this.isPaymentField;
            }
            set {
                if ((this.isPaymentField.Equals(value) != true)) {
                    this.isPaymentField = value;
                    this.RaisePropertyChanged("IsPayment");
                }
            }
        }
        
        [DataMember(Order=23)]
        public string GuestName {
            get {
                return this.guestNameField;
            }
            set {
                if ((object.ReferenceEquals(this.guestNameField, value) != true)) {
                    this.guestNameField = value;
                    this.RaisePropertyChanged("GuestName");
                }
            }
        }
        
        [DataMember(Order=24)]
        public string ReservationNumber {
            get {
                return this.reservationNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.reservationNumberField, value) != true)) {
                    this.reservationNumberField = value;
                    this.RaisePropertyChanged("ReservationNumber");
                }
            }
        }
        
        [DataMember(Order=25)]
        public string VoucherNumber {
            get {
                return this.voucherNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.voucherNumberField, value) != true)) {
                    this.voucherNumberField = value;
                    this.RaisePropertyChanged("VoucherNumber");
                }
            }
        }
        
        [DataMember(Order=26)]
        public string CheckIn {
            get {
                return this.checkInField;
            }
            set {
                if ((object.ReferenceEquals(this.checkInField, value) != true)) {
                    this.checkInField = value;
                    this.RaisePropertyChanged("CheckIn");
                }
            }
        }
        
        [DataMember(Order=27)]
        public string CheckInZ {
            get {
                return this.checkInZField;
            }
            set {
                if ((object.ReferenceEquals(this.checkInZField, value) != true)) {
                    this.checkInZField = value;
                    this.RaisePropertyChanged("CheckInZ");
                }
            }
        }
        
        [DataMember(Order=28)]
        public string CheckOut {
            get {
                return this.checkOutField;
            }
            set {
                if ((object.ReferenceEquals(this.checkOutField, value) != true)) {
                    this.checkOutField = value;
                    this.RaisePropertyChanged("CheckOut");
                }
            }
        }
        
        [DataMember(Order=29)]
        public string CheckOutZ {
            get {
                return this.checkOutZField;
            }
            set {
                if ((object.ReferenceEquals(this.checkOutZField, value) != true)) {
                    this.checkOutZField = value;
                    this.RaisePropertyChanged("CheckOutZ");
                }
            }
        }
        
        [DataMember(Order=30)]
        public string RoomNumber {
            get {
                return this.roomNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.roomNumberField, value) != true)) {
                    this.roomNumberField = value;
                    this.RaisePropertyChanged("RoomNumber");
                }
            }
        }
        
        [DataMember(Order=31)]
        public string RoomCategory {
            get {
                return this.roomCategoryField;
            }
            set {
                if ((object.ReferenceEquals(this.roomCategoryField, value) != true)) {
                    this.roomCategoryField = value;
                    this.RaisePropertyChanged("RoomCategory");
                }
            }
        }
        
        [DataMember(Order=32)]
        public int Adults {
            get {
                return this.adultsField;
            }
            set {
                if ((this.adultsField.Equals(value) != true)) {
                    this.adultsField = value;
                    this.RaisePropertyChanged("Adults");
                }
            }
        }
        
        [DataMember(Order=33)]
        public int Children {
            get {
                return this.childrenField;
            }
            set {
                if ((this.childrenField.Equals(value) != true)) {
                    this.childrenField = value;
                    this.RaisePropertyChanged("Children");
                }
            }
        }
        
        [DataMember(Order=34)]
        public int Infants {
            get {
                return this.infantsField;
            }
            set {
                if ((this.infantsField.Equals(value) != true)) {
                    this.infantsField = value;
                    this.RaisePropertyChanged("Infants");
                }
            }
        }
        
        [DataMember(Order=35)]
        public string InvoiceName {
            get {
                return this.invoiceNameField;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceNameField, value) != true)) {
                    this.invoiceNameField = value;
                    this.RaisePropertyChanged("InvoiceName");
                }
            }
        }
        
        [DataMember(Order=36)]
        public string InvoiceNIF {
            get {
                return this.invoiceNIFField;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceNIFField, value) != true)) {
                    this.invoiceNIFField = value;
                    this.RaisePropertyChanged("InvoiceNIF");
                }
            }
        }
        
        [DataMember(Order=37)]
        public string InvoiceAddress1 {
            get {
                return this.invoiceAddress1Field;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceAddress1Field, value) != true)) {
                    this.invoiceAddress1Field = value;
                    this.RaisePropertyChanged("InvoiceAddress1");
                }
            }
        }
        
        [DataMember(Order=38)]
        public string InvoiceAddress2 {
            get {
                return this.invoiceAddress2Field;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceAddress2Field, value) != true)) {
                    this.invoiceAddress2Field = value;
                    this.RaisePropertyChanged("InvoiceAddress2");
                }
            }
        }
        
        [DataMember(Order=39)]
        public string InvoiceZipCode {
            get {
                return this.invoiceZipCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceZipCodeField, value) != true)) {
                    this.invoiceZipCodeField = value;
                    this.RaisePropertyChanged("InvoiceZipCode");
                }
            }
        }
        
        [DataMember(Order=40)]
        public string InvoiceCountryCode {
            get {
                return this.invoiceCountryCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceCountryCodeField, value) != true)) {
                    this.invoiceCountryCodeField = value;
                    this.RaisePropertyChanged("InvoiceCountryCode");
                }
            }
        }
        
        [DataMember(Order=41)]
        public string InvoiceTown {
            get {
                return this.invoiceTownField;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceTownField, value) != true)) {
                    this.invoiceTownField = value;
                    this.RaisePropertyChanged("InvoiceTown");
                }
            }
        }
        
        [DataMember(Order=42)]
        public string InvoiceARNumber {
            get {
                return this.invoiceARNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.invoiceARNumberField, value) != true)) {
                    this.invoiceARNumberField = value;
                    this.RaisePropertyChanged("InvoiceARNumber");
                }
            }
        }
        
        [DataMember(Order=43)]
        public string SegmentCode {
            get {
                return this.segmentCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.segmentCodeField, value) != true)) {
                    this.segmentCodeField = value;
                    this.RaisePropertyChanged("SegmentCode");
                }
            }
        }
        
        [DataMember(Order=44)]
        public string SubSegmentCode {
            get {
                return this.subSegmentCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.subSegmentCodeField, value) != true)) {
                    this.subSegmentCodeField = value;
                    this.RaisePropertyChanged("SubSegmentCode");
                }
            }
        }
        
        [DataMember(Order=45)]
        public string DistributionChannelCode {
            get {
                return this.distributionChannelCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.distributionChannelCodeField, value) != true)) {
                    this.distributionChannelCodeField = value;
                    this.RaisePropertyChanged("DistributionChannelCode");
                }
            }
        }
        
        [DataMember(Order=46)]
        public string UniqueTransactionId {
            get {
                return this.uniqueTransactionIdField;
            }
            set {
                if ((object.ReferenceEquals(this.uniqueTransactionIdField, value) != true)) {
                    this.uniqueTransactionIdField = value;
                    this.RaisePropertyChanged("UniqueTransactionId");
                }
            }
        }
        
        [DataMember(Order=47)]
        public string PostTicketDocumentNumber {
            get {
                return this.postTicketDocumentNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.postTicketDocumentNumberField, value) != true)) {
                    this.postTicketDocumentNumberField = value;
                    this.RaisePropertyChanged("PostTicketDocumentNumber");
                }
            }
        }
        
        [DataMember(Order=48)]
        public string Reason {
            get {
                return this.reasonField;
            }
            set {
                if ((object.ReferenceEquals(this.reasonField, value) != true)) {
                    this.reasonField = value;
                    this.RaisePropertyChanged("Reason");
                }
            }
        }
        
        [DataMember(Order=49)]
        public string DepositInvoice {
            get {
                return this.depositInvoiceField;
            }
            set {
                if ((object.ReferenceEquals(this.depositInvoiceField, value) != true)) {
                    this.depositInvoiceField = value;
                    this.RaisePropertyChanged("DepositInvoice");
                }
            }
        }
        
        [DataMember(Order=50)]
        public string CreditNoteReference {
            get {
                return this.creditNoteReferenceField;
            }
            set {
                if ((object.ReferenceEquals(this.creditNoteReferenceField, value) != true)) {
                    this.creditNoteReferenceField = value;
                    this.RaisePropertyChanged("CreditNoteReference");
                }
            }
        }
        
        [DataMember(Order=51)]
        public string PriceListCode {
            get {
                return this.priceListCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.priceListCodeField, value) != true)) {
                    this.priceListCodeField = value;
                    this.RaisePropertyChanged("PriceListCode");
                }
            }
        }
        
        [DataMember(Order=52)]
        public string AgencyName {
            get {
                return this.agencyNameField;
            }
            set {
                if ((object.ReferenceEquals(this.agencyNameField, value) != true)) {
                    this.agencyNameField = value;
                    this.RaisePropertyChanged("AgencyName");
                }
            }
        }
        
        [DataMember(Order=53)]
        public string CroName {
            get {
                return this.croNameField;
            }
            set {
                if ((object.ReferenceEquals(this.croNameField, value) != true)) {
                    this.croNameField = value;
                    this.RaisePropertyChanged("CroName");
                }
            }
        }
        
        [DataMember(Order=54)]
        public string HouseType {
            get {
                return this.houseTypeField;
            }
            set {
                if ((object.ReferenceEquals(this.houseTypeField, value) != true)) {
                    this.houseTypeField = value;
                    this.RaisePropertyChanged("HouseType");
                }
            }
        }
        
        [DataMember(Order=55)]
        public decimal AmountTax {
            get {
                return this.amountTaxField;
            }
            set {
                if ((this.amountTaxField.Equals(value) != true)) {
                    this.amountTaxField = value;
                    this.RaisePropertyChanged("AmountTax");
                }
            }
        }
        
        [DataMember(Order=56)]
        public decimal AmountNet {
            get {
                return this.amountNetField;
            }
            set {
                if ((this.amountNetField.Equals(value) != true)) {
                    this.amountNetField = value;
                    this.RaisePropertyChanged("AmountNet");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [Serializable()]
    [DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name="AuthenticationData", Namespace="http://schemas.datacontract.org/2004/07/Host10.Interfaces.FinDataExport.Model")]
    public class AuthenticationData : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [OptionalField()]
        private int companyIdField;
        
        [OptionalField()]
        private string hotelNameField;
        
        [OptionalField()]
        private System.DateTime hotelDateField;
        
        [OptionalField()]
        private string hotelDateZField;
        
        [OptionalField()]
        private System.DateTime currentServerTimeField;
        
        [OptionalField()]
        private string currentServerTimeZField;
        
        [OptionalField()]
        private bool successField;
        
        [OptionalField()]
        private string errorMessageField;
        
        [Browsable(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [DataMember()]
        public int CompanyId {
            get {
                return this.companyIdField;
            }
            set {
                if ((this.companyIdField.Equals(value) != true)) {
                    this.companyIdField = value;
                    this.RaisePropertyChanged("CompanyId");
                }
            }
        }
        
        [DataMember()]
        public string HotelName {
            get {
                return this.hotelNameField;
            }
            set {
                if ((object.ReferenceEquals(this.hotelNameField, value) != true)) {
                    this.hotelNameField = value;
                    this.RaisePropertyChanged("HotelName");
                }
            }
        }
        
        [DataMember(Order=2)]
        public System.DateTime HotelDate {
            get {
                return this.hotelDateField;
            }
            set {
                if ((this.hotelDateField.Equals(value) != true)) {
                    this.hotelDateField = value;
                    this.RaisePropertyChanged("HotelDate");
                }
            }
        }
        
        [DataMember(Order=3)]
        public string HotelDateZ {
            get {
                return this.hotelDateZField;
            }
            set {
                if ((object.ReferenceEquals(this.hotelDateZField, value) != true)) {
                    this.hotelDateZField = value;
                    this.RaisePropertyChanged("HotelDateZ");
                }
            }
        }
        
        [DataMember(Order=4)]
        public System.DateTime CurrentServerTime {
            get {
                return this.currentServerTimeField;
            }
            set {
                if ((this.currentServerTimeField.Equals(value) != true)) {
                    this.currentServerTimeField = value;
                    this.RaisePropertyChanged("CurrentServerTime");
                }
            }
        }
        
        [DataMember(Order=5)]
        public string CurrentServerTimeZ {
            get {
                return this.currentServerTimeZField;
            }
            set {
                if ((object.ReferenceEquals(this.currentServerTimeZField, value) != true)) {
                    this.currentServerTimeZField = value;
                    this.RaisePropertyChanged("CurrentServerTimeZ");
                }
            }
        }
        
        [DataMember(Order=6)]
        public bool Success {
            get {
                return this.successField;
            }
            set {
                if ((this.successField.Equals(value) != true)) {
                    this.successField = value;
                    this.RaisePropertyChanged("Success");
                }
            }
        }
        
        [DataMember(Order=7)]
        public string ErrorMessage {
            get {
                return this.errorMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.errorMessageField, value) != true)) {
                    this.errorMessageField = value;
                    this.RaisePropertyChanged("ErrorMessage");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
