/*
 * Lists the HTTP methods a restricted-resource entry can name, each serialized as its uppercase
 * verb through the EnumMember value.
 */
namespace dorrador.TalsaLor.Sales.Amazon.SellingPartnerTokenService {
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.1.0)")]
    
    public enum RestrictedResourceMethod {
        
        /// <summary>
        /// GET is 0, so an unset method defaults to GET.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute(Value="GET")]
        GET = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="PUT")]
        PUT = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="POST")]
        POST = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value="DELETE")]
        DELETE = 3,
    }
}
