namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>Enums of the purchase documents.</summary>
    public static class PublicEnums
    {
        /// <summary>tdPurchaseOrderPos.PosType (as in sales: 1 product, 2 manual, 5 discount/charge, 7 sum start).</summary>
        public enum wfEnumPurchasePosTypes
        {
            wfPurchasePosTypeProduct = 1,
            wfPurchasePosTypeManual = 2,
            wfPurchasePosTypeAlternative = 3,
            wfPurchasePosTypeText = 4,
            wfPurchasePosTypeSum = 5,
            wfPurchasePosTypeGrouptitle = 7
        }

        /// <summary>tdPurchaseOrderPos.DiscountCalcType: on the sum before or on the line referred to.</summary>
        public enum wfEnumPurchasePosDiscountCalcType
        {
            wfPurchasePosDiscountCalcTypePos = 1,
            wfPurchasePosDiscountCalcTypeRefPos = 2
        }

        /// <summary>tdOrderStateLog.ActionType.</summary>
        public enum wfEnumOrderStateLogTypes
        {
            wfLogTypeActionNew = 1,
            wfLogTypeActionApprovalSend = 2,
            wfLogTypeActionApprovalOK = 3,
            wfLogTypeActionApprovalDeny = 4,
            wfLogTypeActionChange = 5,
            wfLogTypeActionSave = 6
        }

        /// <summary>tdPurchaseOrderTypes.OrderType of the types the tools create.</summary>
        public enum wfEnumPurchaseOrderTypes
        {
            PriceRequest = 1,
            Reminder = 5
        }
    }
}
