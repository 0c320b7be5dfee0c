namespace dorrador.TalsaLor.Sales.Orders
{
    public static class PublicEnums
    {
        /// <summary>tdSalesOrderTypes.OrderType of the types a BusinessLink partner order creates: 1 offer, 2 order.</summary>
        public enum wfEnumSalesOrderType
        {
            OfferOrder = 1,
            OrderOrder = 2
        }

        /// <summary>Positionsarten (tdSalesOrderPos.PosType, wie Sales.OrderTools.ZUGFeRDEnums.wfPosType); 3 ist die
        /// Alternativposition: bepreist, aber nicht in der Belegsumme.</summary>
        public enum wfEnumSalesPosTypes
        {
            wfSalesPosProduct = 1,
            wfSalesPosManual = 2,
            wfFreePos = 3,
            wfSalesPosText = 4,
            cgSalesPosTypeSumPos = 5,
            cgSalesPosTypeTitle = 7
        }

        /// <summary>tdSalesOrderPos.PositionFlags</summary>
        public enum wfEnumSalesPosFlags
        {
            wfSPFPackageCosts = 1
        }

        /// <summary>Versandart der Versandkostenberechnung: Versand in Paketen.</summary>
        public enum wfEnumShippingMethod
        {
            wfSMInPack = 1
        }
    }
}
