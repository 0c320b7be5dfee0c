/*
 * Names the feed types, and each EnumMember value makes a member serialize as its own name.
 */
using System.Runtime.Serialization;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class PublicEnums
    {
        public enum FeedTypes
        {
            [EnumMember(Value = "POST_ORDER_FULFILLMENT_DATA")]
            POST_ORDER_FULFILLMENT_DATA,
            [EnumMember(Value = "POST_ORDER_ACKNOWLEDGEMENT_DATA")]
            POST_ORDER_ACKNOWLEDGEMENT_DATA,
            [EnumMember(Value = "POST_PRODUCT_DATA")]
            POST_PRODUCT_DATA,
            [EnumMember(Value = "POST_PRODUCT_IMAGE_DATA")]
            POST_PRODUCT_IMAGE_DATA,
            [EnumMember(Value = "POST_PRODUCT_PRICING_DATA")]
            POST_PRODUCT_PRICING_DATA,
            [EnumMember(Value = "POST_INVENTORY_AVAILABILITY_DATA")]
            POST_INVENTORY_AVAILABILITY_DATA,
            [EnumMember(Value = "POST_PRODUCT_RELATIONSHIP_DATA")]
            POST_PRODUCT_RELATIONSHIP_DATA,
            /// <summary>
            /// OrderUploadSP sets this type for the PDF invoice upload.
            /// </summary>
            [EnumMember(Value = "UPLOAD_VAT_INVOICE")]
            UPLOAD_VAT_INVOICE,
        }
    }
}
