namespace SmartTermModel.HostWS {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ImaRecord", Namespace="http://schemas.datacontract.org/2004/07/Host10.Interfaces.Api.Models")]
    public partial class ImaRecord : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime ArrivalDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CleanStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ClubCardField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CompanyIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime DepartureDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DummyRoomField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FileNameForInvoicePreviewField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FileNameForMessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest2_ArrivalDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest2_DepartureDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Guest2_FolioIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Guest2_LastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest3_ArrivalDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest3_DepartureDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Guest3_FolioIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Guest3_LastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest4_ArrivalDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest4_DepartureDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Guest4_FolioIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Guest4_LastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest5_ArrivalDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest5_DepartureDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Guest5_FolioIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Guest5_LastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest6_ArrivalDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime Guest6_DepartureDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Guest6_FolioIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string Guest6_LastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal GuestBalanceField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal GuestCreditLimitField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte GuestLanguageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Guest_FolioIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MainGuestTitleField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MessageHandlingField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NoPostFlagField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string OccupancyStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PackageCodeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PayTVParamsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte PersonsInRoomField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PhoneListField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RecordKeyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RoomDescriptionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RoomNumberField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TelephoneBarStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime UpdateDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string WakeCallTimeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string WakeUpCallStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int idField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long rownumberField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ArrivalDate {
            get {
                return this.ArrivalDateField;
            }
            set {
                if ((this.ArrivalDateField.Equals(value) != true)) {
                    this.ArrivalDateField = value;
                    this.RaisePropertyChanged("ArrivalDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CleanStatus {
            get {
                return this.CleanStatusField;
            }
            set {
                if ((object.ReferenceEquals(this.CleanStatusField, value) != true)) {
                    this.CleanStatusField = value;
                    this.RaisePropertyChanged("CleanStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClubCard {
            get {
                return this.ClubCardField;
            }
            set {
                if ((object.ReferenceEquals(this.ClubCardField, value) != true)) {
                    this.ClubCardField = value;
                    this.RaisePropertyChanged("ClubCard");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int CompanyID {
            get {
                return this.CompanyIDField;
            }
            set {
                if ((this.CompanyIDField.Equals(value) != true)) {
                    this.CompanyIDField = value;
                    this.RaisePropertyChanged("CompanyID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime DepartureDate {
            get {
                return this.DepartureDateField;
            }
            set {
                if ((this.DepartureDateField.Equals(value) != true)) {
                    this.DepartureDateField = value;
                    this.RaisePropertyChanged("DepartureDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DummyRoom {
            get {
                return this.DummyRoomField;
            }
            set {
                if ((object.ReferenceEquals(this.DummyRoomField, value) != true)) {
                    this.DummyRoomField = value;
                    this.RaisePropertyChanged("DummyRoom");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileNameForInvoicePreview {
            get {
                return this.FileNameForInvoicePreviewField;
            }
            set {
                if ((object.ReferenceEquals(this.FileNameForInvoicePreviewField, value) != true)) {
                    this.FileNameForInvoicePreviewField = value;
                    this.RaisePropertyChanged("FileNameForInvoicePreview");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileNameForMessage {
            get {
                return this.FileNameForMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.FileNameForMessageField, value) != true)) {
                    this.FileNameForMessageField = value;
                    this.RaisePropertyChanged("FileNameForMessage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest2_ArrivalDate {
            get {
                return this.Guest2_ArrivalDateField;
            }
            set {
                if ((this.Guest2_ArrivalDateField.Equals(value) != true)) {
                    this.Guest2_ArrivalDateField = value;
                    this.RaisePropertyChanged("Guest2_ArrivalDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest2_DepartureDate {
            get {
                return this.Guest2_DepartureDateField;
            }
            set {
                if ((this.Guest2_DepartureDateField.Equals(value) != true)) {
                    this.Guest2_DepartureDateField = value;
                    this.RaisePropertyChanged("Guest2_DepartureDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Guest2_FolioID {
            get {
                return this.Guest2_FolioIDField;
            }
            set {
                if ((this.Guest2_FolioIDField.Equals(value) != true)) {
                    this.Guest2_FolioIDField = value;
                    this.RaisePropertyChanged("Guest2_FolioID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Guest2_LastName {
            get {
                return this.Guest2_LastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Guest2_LastNameField, value) != true)) {
                    this.Guest2_LastNameField = value;
                    this.RaisePropertyChanged("Guest2_LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest3_ArrivalDate {
            get {
                return this.Guest3_ArrivalDateField;
            }
            set {
                if ((this.Guest3_ArrivalDateField.Equals(value) != true)) {
                    this.Guest3_ArrivalDateField = value;
                    this.RaisePropertyChanged("Guest3_ArrivalDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest3_DepartureDate {
            get {
                return this.Guest3_DepartureDateField;
            }
            set {
                if ((this.Guest3_DepartureDateField.Equals(value) != true)) {
                    this.Guest3_DepartureDateField = value;
                    this.RaisePropertyChanged("Guest3_DepartureDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Guest3_FolioID {
            get {
                return this.Guest3_FolioIDField;
            }
            set {
                if ((this.Guest3_FolioIDField.Equals(value) != true)) {
                    this.Guest3_FolioIDField = value;
                    this.RaisePropertyChanged("Guest3_FolioID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Guest3_LastName {
            get {
                return this.Guest3_LastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Guest3_LastNameField, value) != true)) {
                    this.Guest3_LastNameField = value;
                    this.RaisePropertyChanged("Guest3_LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest4_ArrivalDate {
            get {
                return this.Guest4_ArrivalDateField;
            }
            set {
                if ((this.Guest4_ArrivalDateField.Equals(value) != true)) {
                    this.Guest4_ArrivalDateField = value;
                    this.RaisePropertyChanged("Guest4_ArrivalDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest4_DepartureDate {
            get {
                return this.Guest4_DepartureDateField;
            }
            set {
                if ((this.Guest4_DepartureDateField.Equals(value) != true)) {
                    this.Guest4_DepartureDateField = value;
                    this.RaisePropertyChanged("Guest4_DepartureDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Guest4_FolioID {
            get {
                return this.Guest4_FolioIDField;
            }
            set {
                if ((this.Guest4_FolioIDField.Equals(value) != true)) {
                    this.Guest4_FolioIDField = value;
                    this.RaisePropertyChanged("Guest4_FolioID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Guest4_LastName {
            get {
                return this.Guest4_LastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Guest4_LastNameField, value) != true)) {
                    this.Guest4_LastNameField = value;
                    this.RaisePropertyChanged("Guest4_LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest5_ArrivalDate {
            get {
                return this.Guest5_ArrivalDateField;
            }
            set {
                if ((this.Guest5_ArrivalDateField.Equals(value) != true)) {
                    this.Guest5_ArrivalDateField = value;
                    this.RaisePropertyChanged("Guest5_ArrivalDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest5_DepartureDate {
            get {
                return this.Guest5_DepartureDateField;
            }
            set {
                if ((this.Guest5_DepartureDateField.Equals(value) != true)) {
                    this.Guest5_DepartureDateField = value;
                    this.RaisePropertyChanged("Guest5_DepartureDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Guest5_FolioID {
            get {
                return this.Guest5_FolioIDField;
            }
            set {
                if ((this.Guest5_FolioIDField.Equals(value) != true)) {
                    this.Guest5_FolioIDField = value;
                    this.RaisePropertyChanged("Guest5_FolioID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Guest5_LastName {
            get {
                return this.Guest5_LastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Guest5_LastNameField, value) != true)) {
                    this.Guest5_LastNameField = value;
                    this.RaisePropertyChanged("Guest5_LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest6_ArrivalDate {
            get {
                return this.Guest6_ArrivalDateField;
            }
            set {
                if ((this.Guest6_ArrivalDateField.Equals(value) != true)) {
                    this.Guest6_ArrivalDateField = value;
                    this.RaisePropertyChanged("Guest6_ArrivalDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Guest6_DepartureDate {
            get {
                return this.Guest6_DepartureDateField;
            }
            set {
                if ((this.Guest6_DepartureDateField.Equals(value) != true)) {
                    this.Guest6_DepartureDateField = value;
                    this.RaisePropertyChanged("Guest6_DepartureDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Guest6_FolioID {
            get {
                return this.Guest6_FolioIDField;
            }
            set {
                if ((this.Guest6_FolioIDField.Equals(value) != true)) {
                    this.Guest6_FolioIDField = value;
                    this.RaisePropertyChanged("Guest6_FolioID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Guest6_LastName {
            get {
                return this.Guest6_LastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.Guest6_LastNameField, value) != true)) {
                    this.Guest6_LastNameField = value;
                    this.RaisePropertyChanged("Guest6_LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal GuestBalance {
            get {
                return this.GuestBalanceField;
            }
            set {
                if ((this.GuestBalanceField.Equals(value) != true)) {
                    this.GuestBalanceField = value;
                    this.RaisePropertyChanged("GuestBalance");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal GuestCreditLimit {
            get {
                return this.GuestCreditLimitField;
            }
            set {
                if ((this.GuestCreditLimitField.Equals(value) != true)) {
                    this.GuestCreditLimitField = value;
                    this.RaisePropertyChanged("GuestCreditLimit");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte GuestLanguage {
            get {
                return this.GuestLanguageField;
            }
            set {
                if ((this.GuestLanguageField.Equals(value) != true)) {
                    this.GuestLanguageField = value;
                    this.RaisePropertyChanged("GuestLanguage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Guest_FolioID {
            get {
                return this.Guest_FolioIDField;
            }
            set {
                if ((this.Guest_FolioIDField.Equals(value) != true)) {
                    this.Guest_FolioIDField = value;
                    this.RaisePropertyChanged("Guest_FolioID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LastName {
            get {
                return this.LastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.LastNameField, value) != true)) {
                    this.LastNameField = value;
                    this.RaisePropertyChanged("LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MainGuestTitle {
            get {
                return this.MainGuestTitleField;
            }
            set {
                if ((object.ReferenceEquals(this.MainGuestTitleField, value) != true)) {
                    this.MainGuestTitleField = value;
                    this.RaisePropertyChanged("MainGuestTitle");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageHandling {
            get {
                return this.MessageHandlingField;
            }
            set {
                if ((object.ReferenceEquals(this.MessageHandlingField, value) != true)) {
                    this.MessageHandlingField = value;
                    this.RaisePropertyChanged("MessageHandling");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NoPostFlag {
            get {
                return this.NoPostFlagField;
            }
            set {
                if ((object.ReferenceEquals(this.NoPostFlagField, value) != true)) {
                    this.NoPostFlagField = value;
                    this.RaisePropertyChanged("NoPostFlag");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OccupancyStatus {
            get {
                return this.OccupancyStatusField;
            }
            set {
                if ((object.ReferenceEquals(this.OccupancyStatusField, value) != true)) {
                    this.OccupancyStatusField = value;
                    this.RaisePropertyChanged("OccupancyStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PackageCode {
            get {
                return this.PackageCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.PackageCodeField, value) != true)) {
                    this.PackageCodeField = value;
                    this.RaisePropertyChanged("PackageCode");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PayTVParams {
            get {
                return this.PayTVParamsField;
            }
            set {
                if ((object.ReferenceEquals(this.PayTVParamsField, value) != true)) {
                    this.PayTVParamsField = value;
                    this.RaisePropertyChanged("PayTVParams");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte PersonsInRoom {
            get {
                return this.PersonsInRoomField;
            }
            set {
                if ((this.PersonsInRoomField.Equals(value) != true)) {
                    this.PersonsInRoomField = value;
                    this.RaisePropertyChanged("PersonsInRoom");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PhoneList {
            get {
                return this.PhoneListField;
            }
            set {
                if ((object.ReferenceEquals(this.PhoneListField, value) != true)) {
                    this.PhoneListField = value;
                    this.RaisePropertyChanged("PhoneList");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RecordKey {
            get {
                return this.RecordKeyField;
            }
            set {
                if ((object.ReferenceEquals(this.RecordKeyField, value) != true)) {
                    this.RecordKeyField = value;
                    this.RaisePropertyChanged("RecordKey");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RoomDescription {
            get {
                return this.RoomDescriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.RoomDescriptionField, value) != true)) {
                    this.RoomDescriptionField = value;
                    this.RaisePropertyChanged("RoomDescription");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RoomNumber {
            get {
                return this.RoomNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.RoomNumberField, value) != true)) {
                    this.RoomNumberField = value;
                    this.RaisePropertyChanged("RoomNumber");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TelephoneBarStatus {
            get {
                return this.TelephoneBarStatusField;
            }
            set {
                if ((object.ReferenceEquals(this.TelephoneBarStatusField, value) != true)) {
                    this.TelephoneBarStatusField = value;
                    this.RaisePropertyChanged("TelephoneBarStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime UpdateDate {
            get {
                return this.UpdateDateField;
            }
            set {
                if ((this.UpdateDateField.Equals(value) != true)) {
                    this.UpdateDateField = value;
                    this.RaisePropertyChanged("UpdateDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WakeCallTime {
            get {
                return this.WakeCallTimeField;
            }
            set {
                if ((object.ReferenceEquals(this.WakeCallTimeField, value) != true)) {
                    this.WakeCallTimeField = value;
                    this.RaisePropertyChanged("WakeCallTime");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WakeUpCallStatus {
            get {
                return this.WakeUpCallStatusField;
            }
            set {
                if ((object.ReferenceEquals(this.WakeUpCallStatusField, value) != true)) {
                    this.WakeUpCallStatusField = value;
                    this.RaisePropertyChanged("WakeUpCallStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int id {
            get {
                return this.idField;
            }
            set {
                if ((this.idField.Equals(value) != true)) {
                    this.idField = value;
                    this.RaisePropertyChanged("id");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long rownumber {
            get {
                return this.rownumberField;
            }
            set {
                if ((this.rownumberField.Equals(value) != true)) {
                    this.rownumberField = value;
                    this.RaisePropertyChanged("rownumber");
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="PostRequest", Namespace="http://schemas.datacontract.org/2004/07/Host10.Interfaces.Api.Models")]
    public partial class PostRequest : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string AdditionalMessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ChargeCodeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ChargeDescriptionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FolioIdField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string InvoiceNumberField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string OriginHostNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PiecesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RecordTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RoomNumberField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal TotalAmountField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AdditionalMessage {
            get {
                return this.AdditionalMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.AdditionalMessageField, value) != true)) {
                    this.AdditionalMessageField = value;
                    this.RaisePropertyChanged("AdditionalMessage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ChargeCode {
            get {
                return this.ChargeCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.ChargeCodeField, value) != true)) {
                    this.ChargeCodeField = value;
                    this.RaisePropertyChanged("ChargeCode");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ChargeDescription {
            get {
                return this.ChargeDescriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.ChargeDescriptionField, value) != true)) {
                    this.ChargeDescriptionField = value;
                    this.RaisePropertyChanged("ChargeDescription");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FolioId {
            get {
                return this.FolioIdField;
            }
            set {
                if ((this.FolioIdField.Equals(value) != true)) {
                    this.FolioIdField = value;
                    this.RaisePropertyChanged("FolioId");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string InvoiceNumber {
            get {
                return this.InvoiceNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.InvoiceNumberField, value) != true)) {
                    this.InvoiceNumberField = value;
                    this.RaisePropertyChanged("InvoiceNumber");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OriginHostName {
            get {
                return this.OriginHostNameField;
            }
            set {
                if ((object.ReferenceEquals(this.OriginHostNameField, value) != true)) {
                    this.OriginHostNameField = value;
                    this.RaisePropertyChanged("OriginHostName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Pieces {
            get {
                return this.PiecesField;
            }
            set {
                if ((this.PiecesField.Equals(value) != true)) {
                    this.PiecesField = value;
                    this.RaisePropertyChanged("Pieces");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RecordType {
            get {
                return this.RecordTypeField;
            }
            set {
                if ((object.ReferenceEquals(this.RecordTypeField, value) != true)) {
                    this.RecordTypeField = value;
                    this.RaisePropertyChanged("RecordType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RoomNumber {
            get {
                return this.RoomNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.RoomNumberField, value) != true)) {
                    this.RoomNumberField = value;
                    this.RaisePropertyChanged("RoomNumber");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal TotalAmount {
            get {
                return this.TotalAmountField;
            }
            set {
                if ((this.TotalAmountField.Equals(value) != true)) {
                    this.TotalAmountField = value;
                    this.RaisePropertyChanged("TotalAmount");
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="RoomStatusRequest", Namespace="http://schemas.datacontract.org/2004/07/Host10.Interfaces.Api.Models")]
    public partial class RoomStatusRequest : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int AgentCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string AgentIdentificationField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MaintenanceRequestItemField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RoomNumberField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private RoomStatusAction SetActionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime TimestampField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int AgentCount {
            get {
                return this.AgentCountField;
            }
            set {
                if ((this.AgentCountField.Equals(value) != true)) {
                    this.AgentCountField = value;
                    this.RaisePropertyChanged("AgentCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AgentIdentification {
            get {
                return this.AgentIdentificationField;
            }
            set {
                if ((object.ReferenceEquals(this.AgentIdentificationField, value) != true)) {
                    this.AgentIdentificationField = value;
                    this.RaisePropertyChanged("AgentIdentification");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MaintenanceRequestItem {
            get {
                return this.MaintenanceRequestItemField;
            }
            set {
                if ((object.ReferenceEquals(this.MaintenanceRequestItemField, value) != true)) {
                    this.MaintenanceRequestItemField = value;
                    this.RaisePropertyChanged("MaintenanceRequestItem");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RoomNumber {
            get {
                return this.RoomNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.RoomNumberField, value) != true)) {
                    this.RoomNumberField = value;
                    this.RaisePropertyChanged("RoomNumber");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RoomStatusAction SetAction {
            get {
                return this.SetActionField;
            }
            set {
                if ((this.SetActionField.Equals(value) != true)) {
                    this.SetActionField = value;
                    this.RaisePropertyChanged("SetAction");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Timestamp {
            get {
                return this.TimestampField;
            }
            set {
                if ((this.TimestampField.Equals(value) != true)) {
                    this.TimestampField = value;
                    this.RaisePropertyChanged("Timestamp");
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
