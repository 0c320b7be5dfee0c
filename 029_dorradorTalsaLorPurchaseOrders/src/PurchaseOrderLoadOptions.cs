namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>What gbLoad/gbInitFromXml leave out; an order loaded with any of these is only partial and is not saved.</summary>
    public class PurchaseOrderLoadOptions
    {
        public bool bNoAdditionalAddresses;
        public bool bNoAttributes;
        public bool bNoPayments;
        public bool bNoPosAttributes;
        public bool bNoTaxes;
        public bool bNoVariants;
        public bool bOnlyOnePos;
        public int lOrderPosID;
    }
}
