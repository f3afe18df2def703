namespace SmartTermModel.HostWS
{
    using System;
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.ServiceModel;
    using System.Runtime.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name = "ReceivableRecord", Namespace = "http://schemas.datacontract.org/2004/07/Host10.Interfaces.FinDataExport.Model")]
    public class ReceivableRecord : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged
    {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int OperationIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ReceiptIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CreateDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CreateDateZField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ReceiptTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ReceiptPrefixField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ReceiptNumberField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ReceiptDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ReceiptDateZField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ReceiptVoidedByField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PaymentDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PaymentDateZField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PaymentTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PaymentDescriptionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UsedCreditNoteField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal PayedAmountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal NewBalanceDocumentField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ArDocumentIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal OriginalBalanceField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FolioIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int INVOICENOField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DocTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int InvoiceSerialIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DocDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DocNoFormattedField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DocDateZField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int EntityIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string InvoiceNameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string InvoiceNIFField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int InvoiceARNumberField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string VoucherNumberField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DueDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DueDateZField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int OperationId
        {
            get
            {
                return this.OperationIdField;
            }
            set
            {
                if ((this.OperationIdField.Equals(value) != true))
                {
                    this.OperationIdField = value;
                    this.RaisePropertyChanged("OperationId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ReceiptId
        {
            get
            {
                return this.ReceiptIdField;
            }
            set
            {
                if ((this.ReceiptIdField.Equals(value) != true))
                {
                    this.ReceiptIdField = value;
                    this.RaisePropertyChanged("ReceiptId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 2)]
        public string CreateDate
        {
            get
            {
                return this.CreateDateField;
            }
            set
            {
                if ((object.ReferenceEquals(this.CreateDateField, value) != true))
                {
                    this.CreateDateField = value;
                    this.RaisePropertyChanged("CreateDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
        public string CreateDateZ
        {
            get
            {
                return this.CreateDateZField;
            }
            set
            {
                if ((object.ReferenceEquals(this.CreateDateZField, value) != true))
                {
                    this.CreateDateZField = value;
                    this.RaisePropertyChanged("CreateDateZ");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 4)]
        public string ReceiptType
        {
            get
            {
                return this.ReceiptTypeField;
            }
            set
            {
                if ((object.ReferenceEquals(this.ReceiptTypeField, value) != true))
                {
                    this.ReceiptTypeField = value;
                    this.RaisePropertyChanged("ReceiptType");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 5)]
        public string ReceiptPrefix
        {
            get
            {
                return this.ReceiptPrefixField;
            }
            set
            {
                if ((object.ReferenceEquals(this.ReceiptPrefixField, value) != true))
                {
                    this.ReceiptPrefixField = value;
                    this.RaisePropertyChanged("ReceiptPrefix");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 6)]
        public int ReceiptNumber
        {
            get
            {
                return this.ReceiptNumberField;
            }
            set
            {
                if ((this.ReceiptNumberField.Equals(value) != true))
                {
                    this.ReceiptNumberField = value;
                    this.RaisePropertyChanged("ReceiptNumber");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 7)]
        public string ReceiptDate
        {
            get
            {
                return this.ReceiptDateField;
            }
            set
            {
                if ((object.ReferenceEquals(this.ReceiptDateField, value) != true))
                {
                    this.ReceiptDateField = value;
                    this.RaisePropertyChanged("ReceiptDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 8)]
        public string ReceiptDateZ
        {
            get
            {
                return this.ReceiptDateZField;
            }
            set
            {
                if ((object.ReferenceEquals(this.ReceiptDateZField, value) != true))
                {
                    this.ReceiptDateZField = value;
                    this.RaisePropertyChanged("ReceiptDateZ");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 9)]
        public int ReceiptVoidedBy
        {
            get
            {
                return this.ReceiptVoidedByField;
            }
            set
            {
                if ((this.ReceiptVoidedByField.Equals(value) != true))
                {
                    this.ReceiptVoidedByField = value;
                    this.RaisePropertyChanged("ReceiptVoidedBy");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 10)]
        public string PaymentDate
        {
            get
            {
                return this.PaymentDateField;
            }
            set
            {
                if ((object.ReferenceEquals(this.PaymentDateField, value) != true))
                {
                    this.PaymentDateField = value;
                    this.RaisePropertyChanged("PaymentDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 11)]
        public string PaymentDateZ
        {
            get
            {
                return this.PaymentDateZField;
            }
            set
            {
                if ((object.ReferenceEquals(this.PaymentDateZField, value) != true))
                {
                    this.PaymentDateZField = value;
                    this.RaisePropertyChanged("PaymentDateZ");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 12)]
        public string PaymentType
        {
            get
            {
                return this.PaymentTypeField;
            }
            set
            {
                if ((object.ReferenceEquals(this.PaymentTypeField, value) != true))
                {
                    this.PaymentTypeField = value;
                    this.RaisePropertyChanged("PaymentType");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 13)]
        public string PaymentDescription
        {
            get
            {
                return this.PaymentDescriptionField;
            }
            set
            {
                if ((object.ReferenceEquals(this.PaymentDescriptionField, value) != true))
                {
                    this.PaymentDescriptionField = value;
                    this.RaisePropertyChanged("PaymentDescription");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 14)]
        public string UsedCreditNote
        {
            get
            {
                return this.UsedCreditNoteField;
            }
            set
            {
                if ((object.ReferenceEquals(this.UsedCreditNoteField, value) != true))
                {
                    this.UsedCreditNoteField = value;
                    this.RaisePropertyChanged("UsedCreditNote");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 15)]
        public decimal PayedAmount
        {
            get
            {
                return this.PayedAmountField;
            }
            set
            {
                if ((this.PayedAmountField.Equals(value) != true))
                {
                    this.PayedAmountField = value;
                    this.RaisePropertyChanged("PayedAmount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 16)]
        public decimal NewBalanceDocument
        {
            get
            {
                return this.NewBalanceDocumentField;
            }
            set
            {
                if ((this.NewBalanceDocumentField.Equals(value) != true))
                {
                    this.NewBalanceDocumentField = value;
                    this.RaisePropertyChanged("NewBalanceDocument");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 17)]
        public int ArDocumentId
        {
            get
            {
                return this.ArDocumentIdField;
            }
            set
            {
                if ((this.ArDocumentIdField.Equals(value) != true))
                {
                    this.ArDocumentIdField = value;
                    this.RaisePropertyChanged("ArDocumentId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 18)]
        public decimal OriginalBalance
        {
            get
            {
                return this.OriginalBalanceField;
            }
            set
            {
                if ((this.OriginalBalanceField.Equals(value) != true))
                {
                    this.OriginalBalanceField = value;
                    this.RaisePropertyChanged("OriginalBalance");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 19)]
        public int FolioId
        {
            get
            {
                return this.FolioIdField;
            }
            set
            {
                if ((this.FolioIdField.Equals(value) != true))
                {
                    this.FolioIdField = value;
                    this.RaisePropertyChanged("FolioId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 20)]
        public int INVOICENO
        {
            get
            {
                return this.INVOICENOField;
            }
            set
            {
                if ((this.INVOICENOField.Equals(value) != true))
                {
                    this.INVOICENOField = value;
                    this.RaisePropertyChanged("INVOICENO");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 21)]
        public int DocType
        {
            get
            {
                return this.DocTypeField;
            }
            set
            {
                if ((this.DocTypeField.Equals(value) != true))
                {
                    this.DocTypeField = value;
                    this.RaisePropertyChanged("DocType");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 22)]
        public int InvoiceSerialId
        {
            get
            {
                return this.InvoiceSerialIdField;
            }
            set
            {
                if ((this.InvoiceSerialIdField.Equals(value) != true))
                {
                    this.InvoiceSerialIdField = value;
                    this.RaisePropertyChanged("InvoiceSerialId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 23)]
        public string DocDate
        {
            get
            {
                return this.DocDateField;
            }
            set
            {
                if ((object.ReferenceEquals(this.DocDateField, value) != true))
                {
                    this.DocDateField = value;
                    this.RaisePropertyChanged("DocDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 24)]
        public string DocNoFormatted
        {
            get
            {
                return this.DocNoFormattedField;
            }
            set
            {
                if ((object.ReferenceEquals(this.DocNoFormattedField, value) != true))
                {
                    this.DocNoFormattedField = value;
                    this.RaisePropertyChanged("DocNoFormatted");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 25)]
        public string DocDateZ
        {
            get
            {
                return this.DocDateZField;
            }
            set
            {
                if ((object.ReferenceEquals(this.DocDateZField, value) != true))
                {
                    this.DocDateZField = value;
                    this.RaisePropertyChanged("DocDateZ");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 26)]
        public int EntityId
        {
            get
            {
                return this.EntityIdField;
            }
            set
            {
                if ((this.EntityIdField.Equals(value) != true))
                {
                    this.EntityIdField = value;
                    this.RaisePropertyChanged("EntityId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 27)]
        public string InvoiceName
        {
            get
            {
                return this.InvoiceNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.InvoiceNameField, value) != true))
                {
                    this.InvoiceNameField = value;
                    this.RaisePropertyChanged("InvoiceName");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 28)]
        public string InvoiceNIF
        {
            get
            {
                return this.InvoiceNIFField;
            }
            set
            {
                if ((object.ReferenceEquals(this.InvoiceNIFField, value) != true))
                {
                    this.InvoiceNIFField = value;
                    this.RaisePropertyChanged("InvoiceNIF");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 29)]
        public int InvoiceARNumber
        {
            get
            {
                return this.InvoiceARNumberField;
            }
            set
            {
                if ((this.InvoiceARNumberField.Equals(value) != true))
                {
                    this.InvoiceARNumberField = value;
                    this.RaisePropertyChanged("InvoiceARNumber");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 30)]
        public string VoucherNumber
        {
            get
            {
                return this.VoucherNumberField;
            }
            set
            {
                if ((object.ReferenceEquals(this.VoucherNumberField, value) != true))
                {
                    this.VoucherNumberField = value;
                    this.RaisePropertyChanged("VoucherNumber");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 31)]
        public string DueDate
        {
            get
            {
                return this.DueDateField;
            }
            set
            {
                if ((object.ReferenceEquals(this.DueDateField, value) != true))
                {
                    this.DueDateField = value;
                    this.RaisePropertyChanged("DueDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 32)]
        public string DueDateZ
        {
            get
            {
                return this.DueDateZField;
            }
            set
            {
                if ((object.ReferenceEquals(this.DueDateZField, value) != true))
                {
                    this.DueDateZField = value;
                    this.RaisePropertyChanged("DueDateZ");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
