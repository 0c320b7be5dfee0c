/*
 * Keeps one cart position as a property bag of tdWPShoppingCartPos columns. bNew or bLoad fill it,
 * bRefreshPrices recomputes price, discount, line total and tax, and lSave stores it, assigning a
 * new PosID on the first save. ShoppingCart.bRefreshPrices runs load, reprice and save in that
 * order for each position.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    /// <summary>Warenkorbposition: Spalten von tdWPShoppingCartPos in oMember.</summary>
    public class ShoppingCartPos
    {
        public DynamicObject oMember { get; private set; } = new DynamicObject();

        /// <summary>Leere Position.</summary>
        public bool bNew(PortalInfo oPortalInfo)
        {
            oMember = new DynamicObject();
            // PosID 0 makes the first lSave insert the position.
            oMember.set_Prop("PosID", 0);
            oMember.set_Prop("MainPosID", 0);
            oMember.set_Prop("LinkedPosID", 0);
            oMember.set_Prop("FixedPos", 0);
            oMember.set_Prop("NoOrderPos", 0);
            // With quantity 0 a fresh position's PriceS works out to 0 until a quantity is set.
            oMember.set_Prop("Quantity", 0m);
            oMember.set_Prop("CreationDate", DateTime.Now);
            return true;
        }

        public bool bLoad(PortalInfo oPortalInfo, int lPosID)
        {
            oMember = new DynamicObject();
            // Unlike the cart's bLoad there is no check for ID 0; oMember is replaced before the
            // query either way.
            return DynamicObjectTools.gbInit(oMember, DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*", "tdWPShoppingCartPos", "PosID=" + lPosID, "", ""));
        }

        /// <summary>Preis und Rabatt zur Menge neu, daraus Positionssumme und Steuer (Fest- und Gutscheinpositionen behalten ihren Preis).</summary>
        public bool bRefreshPrices(PortalInfo oPortalInfo)
        {
            int lProductID = oMember.get_lProp("ProductID", 0), lVariantID = oMember.get_lProp("VariantID", 0);
            decimal cQuantity = oMember.get_cProp("Quantity", 0m);
            string sUnit = oMember.get_sProp("Unit", "");
            // Only product positions that are neither fixed nor coupons are repriced; the others
            // keep their Price, Discount, TaxKey and TaxRate.
            if (oMember.get_lProp("FixedPos", 0) == 0 && oMember.get_lProp("CouponNumberID", 0) == 0 && lProductID != 0)
            {
                oMember.set_Prop("Price", ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, lVariantID, cQuantity, sUnit));
                oMember.set_Prop("Discount", ProductFunctions.gcGetProductDiscount(oPortalInfo, lProductID, lVariantID, cQuantity, sUnit));
                int lTaxKey = ProductFunctions.glGetTaxKey(oPortalInfo, lProductID);
                oMember.set_Prop("TaxKey", lTaxKey);
                oMember.set_Prop("TaxRate", Tax.gcGetTaxRate2(oPortalInfo.oClientInfo, lTaxKey));
            }
            // PriceS = Price × Quantity × (100 − Discount) / 100, rounded to 2 places. For
            // example, 12.50 × 3 = 37.50, and a 10 discount gives 33.75. A coupon position with
            // quantity 1 and discount 0 keeps PriceS equal to Price.
            oMember.set_Prop("PriceS", (oMember.get_cProp("Price", 0m) * cQuantity * (100m - oMember.get_cProp("Discount", 0m)) / 100m).gcRound(2));
            // Tax comes from the stored TaxKey and from whether the shop's prices are net or
            // gross.
            oMember.set_Prop("TaxAmount", Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, oMember.get_lProp("TaxKey", 0), oMember.get_cProp("PriceS", 0m), ShoppingCartFunctions.gbNetPrices(oPortalInfo)));
            return true;
        }

        /// <summary>Speichert die Position (neu: nächste PosID); gibt die PosID zurück, 0 bei Fehler.</summary>
        public int lSave(PortalInfo oPortalInfo)
        {
            var oCI = oPortalInfo.oClientInfo;
            int lPosID = oMember.get_lProp("PosID", 0);
            if (lPosID != 0) return DynamicObjectTools.gbUpdateTable(oCI, oMember, "tdWPShoppingCartPos", "PosID=" + lPosID, "PosID") ? lPosID : 0;
            // The new PosID is fetched before the insert and reset to 0 if the insert fails, so a
            // retry inserts again.
            lPosID = RecordID.glGetNextRecordID(oCI, "tdWPShoppingCartPos");
            oMember.set_Prop("PosID", lPosID);
            if (DynamicObjectTools.gbInsertTable(oCI, oMember, "tdWPShoppingCartPos", "")) return lPosID;
            oMember.set_Prop("PosID", 0);
            return 0;
        }
    }
}
