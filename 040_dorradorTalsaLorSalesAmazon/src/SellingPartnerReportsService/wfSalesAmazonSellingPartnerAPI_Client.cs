/*
 * Defines the string-valued enumerations that the Selling Partner reports client exchanges as
 * JSON: schedule periods, document compression and report processing state. Each member's
 * EnumMember value is the exact text on the wire. The integer values only fix declaration order.
 */
namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerReportsService {

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    
    public enum CreateReportScheduleSpecificationPeriod {
        
        /// <summary>
        /// Period strings are ISO 8601 durations: PT prefixes time parts and P prefixes date parts,
        /// so PT5M is five minutes and P1D is one day. The wire text comes from the EnumMember
        /// value, not the member name, so a member can be renamed without changing what is sent.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT5M")]
        PT5M = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT15M")]
        PT15M = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT30M")]
        PT30M = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT1H")]
        PT1H = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT2H")]
        PT2H = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT4H")]
        PT4H = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT8H")]
        PT8H = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT12H")]
        PT12H = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P1D")]
        P1D = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P2D")]
        P2D = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P3D")]
        P3D = 10,
        
        /// <summary>
        /// PT84H is 84 hours, or three and a half days, which is why it sits between P3D and P7D in
        /// the sequence.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PT84H")]
        PT84H = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P7D")]
        P7D = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P14D")]
        P14D = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P15D")]
        P15D = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P18D")]
        P18D = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P30D")]
        P30D = 16,
        
        /// <summary>
        /// P1M is a calendar month, so unlike P30D its length varies between 28 and 31 days.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute(Value="P1M")]
        P1M = 17,
    }

    /// <summary>
    /// The compression algorithm used to compress the report document for a report.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    
    public enum ReportDocumentCompressionAlgorithm {
        
        /// <summary>
        /// GZIP is the only member and has value 0, so a default or unset field of this type also
        /// reads as GZIP.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute(Value="GZIP")]
        GZIP = 0,
    }

    /// <summary>
    /// The processing status of the report.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    
    public enum ReportProcessingStatus {
        
        /// <summary>
        /// CANCELLED is 0, so a default-initialized status reads as CANCELLED rather than as a
        /// queued or running state.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute(Value="CANCELLED")]
        CANCELLED = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="DONE")]
        DONE = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="FATAL")]
        FATAL = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="IN_PROGRESS")]
        IN_PROGRESS = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="IN_QUEUE")]
        IN_QUEUE = 4,
    }
}
