using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Purchase.Prices
{
    /// <summary>
    /// Purchase prices and discounts of a product at a supplier: the scale entry with the largest
    /// quantity not above the ordered one (tdProductSupplierPrices / tdProductSupplierDiscounts, the
    /// variant's own scale before the product's), else the supplier assignment (tdProductSuppliers).
    /// </summary>
    public static class PurchasePrices
    {
        /// <summary>Net price (gross with bGross: plus the tax of lTaxKeyID). lDecimals stays -1: a current price, rounded by the caller.</summary>
        public static decimal gcGetProductPrice(ClientInfo oClientInfo, int lSupplierID, int lProductID, decimal cQuantity, string sCurrUnit, bool bGross, DateTime dtDate,
            int lTaxKeyID, ref int lDecimals, int lProjectID, double dCurrRate, string sUnit, int lVariantID)
        {
            decimal cPrice = mcGetScaleValue(oClientInfo, "Price", "tdProductSupplierPrices", lSupplierID, lProductID, cQuantity, lVariantID, out bool bFound);
            if (!bFound) cPrice = DataMethods.gcGetDBValuePQ(oClientInfo, "Price", "tdProductSuppliers", "SupplierID=@Sup AND ProductID=@Prod", mParams(lSupplierID, lProductID));
            return bGross && lTaxKeyID > 0 ? cPrice * (100 + Tax.gcGetTaxRate2(oClientInfo, lTaxKeyID)) / 100 : cPrice;
        }

        public static decimal gcGetProductPrice(ClientInfo oClientInfo, int lSupplierID, int lProductID, decimal cQuantity, string sCurrUnit, bool bGross, DateTime dtDate,
            int lTaxKeyID, ref int lDecimals, int lProjectID, string sUnit, int lVariantID) =>
            gcGetProductPrice(oClientInfo, lSupplierID, lProductID, cQuantity, sCurrUnit, bGross, dtDate, lTaxKeyID, ref lDecimals, lProjectID, 0, sUnit, lVariantID);

        /// <summary>Discount percent; bIsDiscountable tells whether it may show on the position (tdProductSuppliers.Discountable) or goes into the price.</summary>
        public static decimal gcGetProductDiscount(ClientInfo oClientInfo, int lSupplierID, int lProductID, decimal cQuantity, DateTime dtDate, ref bool bIsDiscountable,
            int lProjectID, string sUnit, int lVariantID)
        {
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "Discount, Discountable", "tdProductSuppliers", "SupplierID=@Sup AND ProductID=@Prod", mParams(lSupplierID, lProductID));
            if (!oRs.EOF) bIsDiscountable = oRs["Discountable"].Value is DBNull || oRs["Discountable"].bValue;
            decimal cDiscount = mcGetScaleValue(oClientInfo, "Discount", "tdProductSupplierDiscounts", lSupplierID, lProductID, cQuantity, lVariantID, out bool bFound);
            return bFound ? cDiscount : oRs.EOF ? 0 : oRs["Discount"].cValue;
        }

        public static decimal gcGetProductDiscount(ClientInfo oClientInfo, int lSupplierID, int lProductID, decimal cQuantity, DateTime dtDate, ref bool bIsDiscountable,
            string sUnit, int lVariantID) =>
            gcGetProductDiscount(oClientInfo, lSupplierID, lProductID, cQuantity, dtDate, ref bIsDiscountable, 0, sUnit, lVariantID);

        private static QueryParams mParams(int lSupplierID, int lProductID) => new QueryParams().AddParamInt("Sup", lSupplierID).AddParamInt("Prod", lProductID);

        private static decimal mcGetScaleValue(ClientInfo oClientInfo, string sField, string sTable, int lSupplierID, int lProductID, decimal cQuantity, int lVariantID, out bool bFound)
        {
            var oParams = mParams(lSupplierID, lProductID).AddParamCurr("Qty", cQuantity).AddParamInt("Var", Math.Max(lVariantID, 0));
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, sField, sTable, "SupplierID=@Sup AND ProductID=@Prod AND Quantity<=@Qty AND ISNULL(VariantID,0) IN (0,@Var)",
                oParams, "", "ISNULL(VariantID,0) DESC, Quantity DESC");
            bFound = !oRs.EOF;
            return bFound ? oRs[0].cValue : 0;
        }
    }
}
