namespace dorrador.TalsaLor.Sales.Amazon.Types {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum ProcessingReportResultResultCode {
        
        Error,
        
        Warning,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum ProcessingReportStatusCode {
        
        Complete,
        
        Processing,
        
        Rejected,
    }
}
