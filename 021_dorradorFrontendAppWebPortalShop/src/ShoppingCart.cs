/*
 * Keeps a shopping cart header as a property bag and keeps it in step with its positions in the
 * database. bNew or bLoad fill oMember, and lSave writes it back, assigning an ID on the first
 * save. bRecalc prices the coupon positions and totals the orderable positions. bRefreshCosts runs
 * bRecalc before working out shipment and payment costs on those totals, and bRefreshPrices
 * reloads, reprices and saves each position through ShoppingCartPos. Every position query filters
 * on the ShoppingCartID held in oMember, so a cart that has not been saved (ID 0) matches no
 * positions.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    /// <summary>Warenkorb: Kopf (tdWPShoppingCarts) in oMember; Positionen liegen in tdWPShoppingCartPos.</summary>
    public class ShoppingCart
    {
        public DynamicObject oMember { get; private set; } = new DynamicObject();
        /// <summary>
        /// The ID is read from oMember on each access, so it follows the set_Prop changes made in
        /// lSave; 0 means the cart is not stored yet.
        /// </summary>
        private int mlID => oMember.get_lProp("ShoppingCartID", 0);

        /// <summary>Leerer Warenkorb (Typ 1) in der Währung des Shops, mit Anlagedatum.</summary>
        public bool bNew(PortalInfo oPortalInfo)
        {
            oMember = new DynamicObject();
            // ID 0 sends the first lSave down the insert path.
            oMember.set_Prop("ShoppingCartID", 0);
            oMember.set_Prop("CartType", 1);
            oMember.set_Prop("CurrUnit", ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo));
            oMember.set_Prop("CreationDate", DateTime.Now);
            return true;
        }

        public bool bLoad(PortalInfo oPortalInfo, int lShoppingCartID)
        {
            oMember = new DynamicObject();
            // ID 0 returns false without a query. oMember is replaced before loading, so the
            // previous cart's values are gone even when the load fails.
            return lShoppingCartID != 0 && DynamicObjectTools.gbInit(oMember, DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID, "", ""));
        }

        /// <summary>Speichert den Kopf (neu: nächste ID); gibt die ID zurück, 0 bei Fehler.</summary>
        public int lSave(PortalInfo oPortalInfo)
        {
            var oCI = oPortalInfo.oClientInfo;
            // ChangeDate is set before either branch, so both the update and the insert store it.
            oMember.set_Prop("ChangeDate", DateTime.Now);
            // An existing cart is updated under its own ID. A failed update returns 0 but leaves
            // the ID in oMember.
            if (mlID != 0) return DynamicObjectTools.gbUpdateTable(oCI, oMember, "tdWPShoppingCarts", "ShoppingCartID=" + mlID, "ShoppingCartID") ? mlID : 0;
            oMember.set_Prop("ShoppingCartID", RecordID.glGetNextRecordID(oCI, "tdWPShoppingCarts"));
            if (DynamicObjectTools.gbInsertTable(oCI, oMember, "tdWPShoppingCarts", "")) return mlID;
            // After a failed insert the ID goes back to 0, so the next lSave tries another insert
            // rather than an update of a row that was never written.
            oMember.set_Prop("ShoppingCartID", 0);
            return 0;
        }

        /// <summary>Gutscheinpositionen auf die Warensumme (tmpPosSum) bepreisen (negativ, Steuer des Hauptsteuerschlüssels), dann die Summen der bestellbaren
        /// Positionen: netto, brutto, Steuer (Positionssummen sind je nach Preisart netto oder brutto), Gewicht.</summary>
        public bool bRecalc(PortalInfo oPortalInfo)
        {
            var oCI = oPortalInfo.oClientInfo;
            bool bNet = ShoppingCartFunctions.gbNetPrices(oPortalInfo);
            // This is the merchandise sum: orderable positions that are not coupons (ISNULL counts
            // a NULL coupon number as 0). Coupons are priced against it, and it is kept as
            // tmpPosSum.
            decimal cPosSum = DataMethods.gcGetDBValue(oCI, "SUM(PriceS)", "tdWPShoppingCartPos", "ShoppingCartID=" + mlID + " AND NoOrderPos=0 AND ISNULL(CouponNumberID,0)=0", 0m);
            oMember.set_Prop("tmpPosSum", cPosSum);
            var frs = DataMethods.gfrsGetFastRecordset(oCI, "PosID, CouponNumberID", "tdWPShoppingCartPos", "ShoppingCartID=" + mlID + " AND CouponNumberID>0", "", "PosID");
            // The main tax key is taken once, before the coupons are repriced, over all orderable
            // positions, including the coupons' earlier amounts.
            int lTaxKey = glGetMainTaxKey(oPortalInfo);
            while (!frs.EOF)
            {
                // Each coupon is priced on the running sum, which shrinks after every coupon. If
                // each came to 10%, a sum of 100 gives -10 for the first coupon, leaving 90, and
                // the second is then priced on 90, giving -9.
                decimal cCoupon = -Coupons.gcGetCouponPrice(oPortalInfo, frs[1].lValue, cPosSum, bNet, lTaxKey, ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo));
                cPosSum += cCoupon;
                // Coupon positions get quantity 1 and no discount, so Price equals PriceS. The tax
                // rate and amount come from the main tax key, applied to the negative amount.
                DataMethods2.glDBUpdate(oCI, "tdWPShoppingCartPos", "Quantity=1, Discount=0, Price=" + cCoupon.gs2Sql() + ", PriceS=" + cCoupon.gs2Sql() + ", TaxKey=" + lTaxKey
                    + ", TaxRate=" + Tax.gcGetTaxRate2(oCI, lTaxKey).gs2Sql() + ", TaxAmount=" + Tax.gcGetTaxValue2(oCI, lTaxKey, cCoupon, bNet).gs2Sql(), "PosID=" + frs[0].lValue);
                frs.MoveNext();
            }
            // The totals are read after the coupon updates, so they include the new negative
            // coupon amounts; NoOrderPos positions are left out.
            var rs = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "SUM(PriceS) AS S, SUM(TaxAmount) AS T", "tdWPShoppingCartPos", "ShoppingCartID=" + mlID + " AND NoOrderPos=0", "", "");
            decimal cSum = rs.EOF ? 0m : rs[0].cValue, cTax = rs.EOF ? 0m : rs[1].cValue;
            // PriceS is net or gross depending on bNet. Net prices summing to 100 with tax 19 give
            // net 100 and gross 119; gross prices summing to 119 with tax 19 give the same
            // figures.
            oMember.set_Prop("CartSumNet", bNet ? cSum : cSum - cTax);
            oMember.set_Prop("CartSumGross", bNet ? cSum + cTax : cSum);
            oMember.set_Prop("TaxSum", cTax);
            oMember.set_Prop("WeightS", ShopFunctions.gcGetShoppingCartWeight(oPortalInfo, this));
            return true;
        }

        /// <summary>Preise aller Positionen neu.</summary>
        public bool bRefreshPrices(PortalInfo oPortalInfo)
        {
            var frs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "PosID", "tdWPShoppingCartPos", "ShoppingCartID=" + mlID, "", "PosID");
            bool bOk = true;
            while (!frs.EOF)
            {
                var oPos = new ShoppingCartPos();
                // &= runs every position and turns the result false if any one fails. Within a
                // position, && stops at the first failed step, so a position that was not repriced
                // is not saved. Header totals are not changed here.
                bOk &= oPos.bLoad(oPortalInfo, frs[0].lValue) && oPos.bRefreshPrices(oPortalInfo) && oPos.lSave(oPortalInfo) != 0;
                frs.MoveNext();
            }
            return bOk;
        }

        /// <summary>Versand- und Zahlungskosten zu den gewählten Bedingungen (auf die aktuellen Summen).</summary>
        public bool bRefreshCosts(PortalInfo oPortalInfo)
        {
            // Recalculating first means shipment and payment costs are based on current totals;
            // the result of bRecalc is not checked.
            bRecalc(oPortalInfo);
            decimal cPrice = 0m, cValue = 0m, cExempt = 0m, cMissing = 0m;
            string sShipment = oMember.get_sProp("ShipmentCondition", "");
            // Without a shipment condition all four values stay 0 and are stored as 0.
            if (sShipment != "") ShopFunctions.gbGetShipmentCost(oPortalInfo, this, sShipment, ref cPrice, ref cValue, ref cExempt, ref cMissing);
            oMember.set_Prop("ShipmentCost", cPrice);
            oMember.set_Prop("ShipmentValue", cValue);
            oMember.set_Prop("ShipmentExemptAmount", cExempt);
            oMember.set_Prop("ShipmentExemptAmountMissingSum", cMissing);
            // The reset keeps shipment figures out of the payment fields when there is no payment
            // condition.
            cPrice = 0m; cValue = 0m;
            int lCondition = oMember.get_lProp("PaymentCondition", 0);
            if (lCondition != 0) ShopFunctions.gbGetPaymentCost(oPortalInfo, this, lCondition, ref cPrice, ref cValue);
            oMember.set_Prop("PaymentCost", cPrice);
            oMember.set_Prop("PaymentValue", cValue);
            return true;
        }

        /// <summary>Versand- und Zahlungsbedingung des Shop-Bestellers, sonst des angemeldeten bzw. des Vorlagekunden.</summary>
        public bool bSetDefaultConditions(PortalInfo oPortalInfo)
        {
            // The customer is chosen in this order: the portal's ShopOrderCustomer parameter, then
            // the logged-in customer, then the template customer. Each 0 falls through to the next
            // step.
            int lCustomerID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer");
            if (lCustomerID == 0 && oPortalInfo.oLogInInfo.bLoggedIn) lCustomerID = oPortalInfo.oLogInInfo.lCustomerID;
            if (lCustomerID == 0) lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
            var rs = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "ShipmentCondition, PaymentConditions", "tdCustomers", "CustomerID=" + lCustomerID, "", "");
            // When no customer row is found, the conditions already in oMember stay unchanged.
            if (rs.EOF) return false;
            oMember.set_Prop("ShipmentCondition", rs[0].sValue);
            oMember.set_Prop("PaymentCondition", rs[1].lValue);
            return true;
        }

        /// <summary>Steuerschlüssel mit der größten Positionssumme (0 ohne Positionen).</summary>
        public int glGetMainTaxKey(PortalInfo oPortalInfo)
        {
            // Orderable positions are grouped by tax key and sorted by their sums in descending
            // order, so the first row is the key with the largest total.
            var rs = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "TaxKey, SUM(PriceS) AS S", "tdWPShoppingCartPos", "ShoppingCartID=" + mlID + " AND NoOrderPos=0", "TaxKey", "SUM(PriceS) DESC");
            return rs.EOF ? 0 : rs[0].lValue;
        }
    }
}
