namespace dorrador.TalsaLor.PPS.PPSEnums
{
    /// <summary>Werte der PPS-Eigenschaft PPSOrderPurchaseProposalCreateDirect (wie PPSCreateOrders: -1 direkt, -2 direkt mit Status)</summary>
    public enum wfEnumPPSProperty
    {
        E_OrderPurchaseProposalCreateDirect = -1,
        E_OrderPurchaseProposalCreateDirectPurchase = -2
    }
}
