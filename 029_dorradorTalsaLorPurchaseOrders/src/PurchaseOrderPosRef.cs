/*
 * Pairs a reference type with a reference ID in public fields.
 */
namespace dorrador.TalsaLor.Purchase.Orders
{
    public class PurchaseOrderPosRef
    {
        public int lReferenceType;
        public int lReferenceID;
    }
}
