namespace SmartTermModel.HostWS {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WakeupStatusAction", Namespace="http://schemas.datacontract.org/2004/07/Host10.Interfaces.Api.Models")]
    public enum WakeupStatusAction : int {
    }
}
