namespace SmartTermModel.HostWS {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="VehiclePlate", Namespace="http://schemas.datacontract.org/2004/07/Host10.Interfaces.Api.Models")]
    public partial class VehiclePlate : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime CheckinDate { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime CheckoutDate { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime EffectiveDate { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ExistsInCardex { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool HasParking { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LicensePlate { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ReservationNumber { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ReservationStatus { get; set; }
    }
}
