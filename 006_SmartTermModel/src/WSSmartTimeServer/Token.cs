namespace SmartTermModel.WSSmartTimeServer {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3761.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Token {
        
        private string strTokenField;
        
        /// <remarks/>
        public string strToken {
            get {
                return this.strTokenField;
            }
            set {
                this.strTokenField = value;
            }
        }
    }
}
