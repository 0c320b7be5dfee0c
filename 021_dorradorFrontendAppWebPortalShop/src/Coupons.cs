/*
 * Shop-side coupon handling built on CouponMethods: checking a coupon number, testing the cart's
 * position sum against a coupon minimum, redeeming a coupon by adding its product as a cart
 * position, and pricing that position. Redemption and the minimum check both work on the current
 * shopping cart from ShoppingCartFunctions, and redemption ends by recalculating the cart. The
 * price method lets WebPortal "GetCouponPrice" after-event handlers change the result before it is
 * capped at the position sum. Failures come back as false, some with a translated message in
 * oPortalInfo.oClientInfo.oErrors.
 */
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

using dorrador.TalsaLor.Sales.Coupons;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    /// <summary>
    /// Coupons-Funktionen im Shop
    /// </summary>
    public class Coupons
    {
        public static CouponMethods.wfSalesCouponErrors glCheckCoupon(PortalInfo oPortalInfo,
            string sCouponNumber)
        {
            // Passes the logged-in user's address ID along with the coupon number.
            return CouponMethods.glCheckCoupon(oPortalInfo.oClientInfo,
                sCouponNumber, oPortalInfo.oLogInInfo.lAddressID);
        }

        /// <summary>
        /// Nettopreissumme der positionen speichern und mit der minimalen Positionssumme von der Promotion vergleichen
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="sCouponNumber"></param>
        /// <returns></returns>
        public static bool gbCheckCouponMinPosSum(PortalInfo oPortalInfo, string sCouponNumber)
        {
            // Each early exit here returns false: an unknown coupon number (ID 0), no current
            // cart, or a cart that fails to load.
            int lCouponNumberID = CouponMethods.glGetNumberID(oPortalInfo.oClientInfo, sCouponNumber);
            if (lCouponNumberID == 0)
                return false;

            //Ist der Warenkorb leer?, true
            int lShoppingCart = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
            if (lShoppingCart == 0)
                return false;

            ShoppingCart oCart = new ShoppingCart();

            //Ist der Warenkorb nicht ladbar?, true
            if (!oCart.bLoad(oPortalInfo, lShoppingCart))
                return false;

            // The cart is recalculated first so that tmpPosSum reflects the current positions; the
            // sum is read with a default of 0.
            oCart.bRecalc(oPortalInfo);
            decimal cPosSum = oCart.oMember.cProp("tmpPosSum", 0);
            bool bNetPrices = ShoppingCartFunctions.gbNetPrices(oPortalInfo);
            int lTaxKey = oCart.glGetMainTaxKey(oPortalInfo);
            string sCurrUnit = ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);

            // The net-price flag, main tax key and currency unit are handed over with the sum; the
            // comparison itself happens in CouponMethods.
            return CouponMethods.gbCheckMinPosSum(oPortalInfo.oClientInfo, lCouponNumberID,
                cPosSum, bNetPrices, lTaxKey, sCurrUnit);
        }


        /// <summary>
        /// Fügt eine Aktion dem Warenkorb hinzu, d.h. trägt
        /// die Aktion im Bestellkorb ein und legt ggf. einen
        /// Bestellkorb an.
        /// </summary>
        /// <param name="sCouponNumber">
        /// Gutscheinnummer
        /// </param>
        /// <returns>
        /// True wenn o.k., Fehlertexte stehen ansonsten
        /// in oPortalInfo.oClientInfo.oErrors.
        /// </returns>
        public static bool gbAddCouponToCart(PortalInfo oPortalInfo,
           string sCouponNumber)
        {
            // * Auf Maximalen COUPON Betragmitglied checken

            // Parameter einlesen
            int lMaxUses = DataMethods.glGetDBValue(oPortalInfo.oClientInfo,
                "MaxCouponAmount", "tdWPShops",
                "ShopID=" + ShopFunctions.glGetCurrentShopID(oPortalInfo).ToString());

            // MaxCouponAmount is a per-shop limit on coupon positions in one cart: 0 rejects every
            // coupon with a message, a positive value is checked against the cart, and a negative
            // value skips the count check.
            if (lMaxUses == 0)
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo,
                    "Es können zur Zeit leider keine Gutscheine eingelöst werden.", oPortalInfo.sLanguage));
                return false;
            }
            // Anzahl an einlösbaren Gutscheinen checken
            else if (lMaxUses > 0)
            {
                // The cart selected with argument 1 is used, and it is created and made current
                // when missing, so the count below has a cart to look at.
                int lCurrCart = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 1);
                if (lCurrCart == 0)
                {
                    lCurrCart = ShoppingCartFunctions.glCreateShoppingCart(oPortalInfo, 1);
                    if (lCurrCart == 0)
                    {
                        oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo,
                            "Fehler beim Erzeugen des Warenkorbs.", oPortalInfo.sLanguage));
                        return false;
                    }

                    ShoppingCartFunctions.gbSetCurrentShoppingCart(oPortalInfo, lCurrCart, 1);
                }
                int lNumCoupons = DataMethods.glGetDBCount(oPortalInfo.oClientInfo,
                    "tdWPShoppingCartPos", "ShoppingCartID=" + lCurrCart.ToString() +
                    " AND CouponNumberID > 0");


                // Coupon positions are those with CouponNumberID > 0. For example, with a limit of
                // 2 and two such positions already in the cart, a third coupon is refused.
                if (lNumCoupons >= lMaxUses)
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo,
                        "Für diese Bestellung sind keine weiteren Gutscheine mehr möglich.", oPortalInfo.sLanguage));
                    return false;
                }
            }

            dorrador.Sys.Data.ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            // Detailinfos holen
            int lCouponNumberID = CouponMethods.glGetNumberID(oClientInfo, sCouponNumber);
            if (lCouponNumberID == 0)
                return false;

            int lCouponID = CouponMethods.glGetCouponID(oClientInfo, lCouponNumberID);
            if (lCouponID == 0)
                return false;

            int lProductID = CouponMethods.glGetProductID(oClientInfo, lCouponID);
            if (lProductID == 0)
                return false;

            // Artikel hinzufügen
            int lPosID = ShopFunctions.glAddProduct(oPortalInfo, lProductID, 0, 1, 1, true);
            if (lPosID == 0)
                return false;

            
            // * Gutschein-Nr. verbuchen
            lCouponNumberID = CouponMethods.glSetCouponUsed(oClientInfo, lCouponNumberID,
                oPortalInfo.oLogInInfo.lAddressID, oPortalInfo.oLogInInfo.lContactID);



            // Camp-Daten einstellen
            DataMethods2.glDBUpdate(oClientInfo, "tdWPShoppingCartPos",
                "CouponNumberID=" + lCouponNumberID.ToString() +
                ",TextInfo=" + DataTools.gsStr2Sql(sCouponNumber),
                "PosID=" + lPosID.ToString());


            // Warenkorb neu berechnen
            lCouponNumberID = DataMethods.glGetDBValue(oClientInfo,
                "ShoppingCartID", "tdWPShoppingCartPos", "PosID=" + lPosID.ToString());

            ShoppingCartFunctions.gbRecalcShoppingCart(oPortalInfo, lCouponNumberID);

            return true;
        }

        /// <summary>
        /// Methode zum Berechnen des Coupon Preises anhand der Coupon NumberID
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="lCouponNumberID"></param>
        /// <param name="cPosSum"></param>
        /// <param name="bNetPrices"></param>
        /// <param name="lTaxKey"></param>
        /// <param name="sCurrUnit"></param>
        /// <returns>Gutscheinpreis</returns>
        public static decimal gcGetCouponPrice(PortalInfo oPortalInfo,
            int lCouponNumberID, decimal cPosSum, bool bNetPrices,
            int lTaxKey, string sCurrUnit)
        {
            decimal cPrice;

            int lMultiUse = DataMethods.glGetDBValue(oPortalInfo.oClientInfo,
                "MultiUse", "tdCouponNumbers INNER JOIN tdCoupons " +
                    "ON tdCoupons.CouponID=tdCouponNumbers.CouponID",
                "NumberID = " + lCouponNumberID.ToString()); 

            //Prüfen on das Coupon MultiUse Häkchen gesetzt ist.
            if(lMultiUse == 3)
            {
                cPrice = CouponNumberMethods.gcGetCurrentCouponNumberValue(oPortalInfo.oClientInfo,
                    lCouponNumberID, 0);
            }
            //oder anstonsten den Couponwert in der jeweiligen Mengeneinheit zurück
            else
            {
                cPrice = CouponMethods.gcGetCouponPrice(oPortalInfo.oClientInfo,
                    lCouponNumberID, cPosSum, bNetPrices, lTaxKey, sCurrUnit);
            }

            // Inputs and the computed price are packed into a DynamicObject so "GetCouponPrice"
            // after-event handlers can read them and overwrite Price, which is read back
            // afterwards.
            DynamicObject oArgs = new DynamicObject();
            oArgs.set_Prop("PortalInfo", oPortalInfo);
            oArgs.set_Prop("CouponNumberID", lCouponNumberID);
            oArgs.set_Prop("PosSum", cPosSum);
            oArgs.set_Prop("NetPrices", bNetPrices);
            oArgs.set_Prop("TaxKey", lTaxKey);
            oArgs.set_Prop("CurrUnit", sCurrUnit);
            oArgs.set_Prop("Price", cPrice);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", 
                "GetCouponPrice", "", oArgs);
            // Result
            cPrice = oArgs.cProp("Price");
            // Prüfen ob der Gutscheinpreis nicht größer ist als der Warenwert
            if (cPrice > cPosSum)
                cPrice = cPosSum;

            return cPrice;

        }
    }
}
