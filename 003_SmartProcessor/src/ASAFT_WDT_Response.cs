using System;

namespace SmartProcessor
{
    class ASAFT_WDT_Response
    {
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtpf/fileProcessingResult/")]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtpf/fileProcessingResult/", IsNullable = false)]
        public partial class FileProcResult
        {

            private DocumentInfoType[] documentInfoField;

            private ErrorType[] errorField;

            [System.Xml.Serialization.XmlElementAttribute("DocumentInfo")]
            public DocumentInfoType[] DocumentInfo
            {
                get
                {
                    return this.documentInfoField;
                }
                set
                {
                    this.documentInfoField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("Error")]
            public ErrorType[] Error
            {
                get
                {
                    return this.errorField;
                }
                set
                {
                    this.errorField = value;
                }
            }
        }

        /// <remarks/>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.SerializableAttribute()]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtpf/fileProcessingResult/")]
        public partial class DocumentInfoType
        {

            private string documentNumberField;

            private string aTDocCodeIDField;

            /// <remarks/>
            public string DocumentNumber
            {
                get
                {
                    return this.documentNumberField;
                }
                set
                {
                    this.documentNumberField = value;
                }
            }

            /// <remarks/>
            public string ATDocCodeID
            {
                get
                {
                    return this.aTDocCodeIDField;
                }
                set
                {
                    this.aTDocCodeIDField = value;
                }
            }
        }

        /// <remarks/>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.SerializableAttribute()]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace = "https://servicos.portaldasfinancas.gov.pt/sgdtpf/fileProcessingResult/")]
        public partial class ErrorType
        {

            private string errorMessageField;

            private long lineNumberField;

            /// <remarks/>
            public string ErrorMessage
            {
                get
                {
                    return this.errorMessageField;
                }
                set
                {
                    this.errorMessageField = value;
                }
            }

            /// <remarks/>
            public long LineNumber
            {
                get
                {
                    return this.lineNumberField;
                }
                set
                {
                    this.lineNumberField = value;
                }
            }
        }

    }
}
