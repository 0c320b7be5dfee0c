/*
 * After a login, ties the visitor's current shopping carts to the logged-in address and contact
 * and merges or deletes older carts of that address. OnAfter walks the cart types and loads the
 * current cart of each type. It sets the cart's address and contact, can reset conditions and
 * raise LoginConditionRefresh, and for type 1 reassigns coupon numbers and removes coupons the
 * address already redeemed. Prices, costs and totals are then refreshed and the cart saved. The
 * shop's DontCombineCarts flag decides whether other carts of that type and address are deleted or
 * merged in by mbCombineCarts, followed by another recalculation.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class LoginEvent : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // Vorhandenen Varenkorb laden und AddressID/ContactID setzen
            DynamicObject oParams = (DynamicObject)oParam;
            if (oParams == null)
                return;
            PortalInfo oPortalInfo = (PortalInfo)oParams.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;
            // Only a logged-in session has an address and contact to assign, so guest carts are
            // left unchanged.
            if (!oPortalInfo.oLogInInfo.bLoggedIn)
                return;

            int lAddressID = oPortalInfo.oLogInInfo.lAddressID;
            int lContactID = oPortalInfo.oLogInInfo.lContactID;
            // When this general property is true, prices are not recalculated at login; costs and
            // totals still are.
            bool bPriceRefreshNoLogin = GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalShop_NoLoginPriceRefresh", false);
            bool bPriceListRefresh, bConditionsRefresh;
            bConditionsRefresh = GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalShop_ConditionsUpdate", false);

            // Cart types are read in TypeID order and each is handled on its own; a type whose
            // current cart ID is 0 is skipped.
            FastRecordset orsTypes = DataMethods.gfrsGetFastRecordset(oClientInfo, "TypeID", "tdWPShoppingCartTypes", "", "", "TypeID");
            while (!orsTypes.EOF)
            {
                int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, orsTypes[0].lValue /* CartType */);
                if (lCartID != 0)
                {
                    // Preise neu rechnen bei geändertem AddressID
                    ShoppingCart oFirstCart = new ShoppingCart();
                    if (oFirstCart.bLoad(oPortalInfo, lCartID))
                    {
                        // The new address and contact are placed on the loaded cart before the
                        // default cart addresses are applied.
                        oFirstCart.oMember.set_Prop("AddressID", lAddressID);
                        oFirstCart.oMember.set_Prop("ContactID", lContactID);
                        ShoppingCartFunctions.gSetDefaultShoppingCartAddressIDs(oPortalInfo, oFirstCart, false, false);

                        if (bConditionsRefresh)
                        {
                            oFirstCart.bSetDefaultConditions(oPortalInfo);
                            DynamicObject oParamsCondition = new DynamicObject();
                            oParamsCondition.set_Prop("PortalInfo", oPortalInfo);
                            oParamsCondition.set_Prop("ShoppingCart", oFirstCart);
                            // Listeners receive the PortalInfo and this cart, after its default
                            // conditions are set, through a new parameter object.
                            SysEvents.gbRaiseAfterEventObject(oClientInfo, "Webportal", "LoginConditionRefresh", string.Empty, oParamsCondition);
                        }

                        // Bei Login 03.07.2019
                        if (orsTypes[0].lValue == 1) // Typ Warenkorb
                        {
                            string sInvalidList = string.Empty;
                            string sErrorText = string.Empty;
                            string sCouponID = string.Empty;
                            // Collects the coupon number IDs of this cart's positions into a comma
                            // list such as 12,15, and then rewinds the recordset to check each
                            // one.
                            FastRecordset orsCouponNumbers = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "PosID,CouponNumberID", "tdWPShoppingCartPos", "ShoppingCartID= " + lCartID + " AND CouponNumberId Is Not Null");
                            while (!orsCouponNumbers.EOF)
                            {
                                sCouponID += orsCouponNumbers[1].lValue.ToString() + ",";
                                orsCouponNumbers.MoveNext();
                            }
                            orsCouponNumbers.MoveFirst();
                            // Only coupon numbers without an address (NULL or 0) get the new
                            // address and contact; TrimEnd drops the trailing comma, turning
                            // 12,15, into 12,15.
                            if (!string.IsNullOrWhiteSpace(sCouponID))
                                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdCouponNumbers", "AddressID=" + lAddressID + ",ContactID=" + lContactID, "NumberID IN (" + sCouponID.TrimEnd(',') + ") AND (AddressID IS NULL OR AddressID = 0)");

                            while (!orsCouponNumbers.EOF)
                            {
                                if (orsCouponNumbers[1].lValue > 0)
                                {
                                    FastRecordset orsCouponCheck = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "N.CouponNumber,N.CouponID,C.MultiUse", "tdCouponNumbers N INNER JOIN tdCoupons C ON C.CouponID=N.CouponID", "NumberID=" + orsCouponNumbers[1].lValue);
                                    // Only coupons whose MultiUse value is 2 are checked for
                                    // earlier redemption by this address.
                                    if (orsCouponCheck[2].lValue == 2)
                                    {
                                        // The flag is true when the count is 0, that is, no
                                        // redeemed row exists for this coupon number and address;
                                        // when false, the position is removed and a translated
                                        // message naming the coupon is queued.
                                        bool bCouponUsed = DataMethods.glGetDBCount(oPortalInfo.oClientInfo, "tdCouponNumbers",
                                            "CouponUsed = -1 AND CouponNumber=" + orsCouponCheck[0].sValue.gs2Sql() + " AND AddressID= " + lAddressID,
                                            "*") == 0;
                                        if (!bCouponUsed)
                                        {
                                            sErrorText = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Der Gutschein $1 wurde bereits von Ihnen eingelöst und kann nicht erneut verwendet werden.", oPortalInfo.sLanguage);
                                            ShopFunctions.gbRemovePos(oPortalInfo, orsCouponNumbers[0].lValue);
                                            oPortalInfo.oClientInfo.oErrors.bAdd(sErrorText.Replace("$1", orsCouponCheck[0].sValue));
                                        }
                                    }
                                }
                                orsCouponNumbers.MoveNext();
                            }
                        }

                        // Prices, costs and totals are recomputed in this order before saving; the
                        // price step is skipped when WebportalShop_NoLoginPriceRefresh is set.
                        if (!bPriceRefreshNoLogin)
                            oFirstCart.bRefreshPrices(oPortalInfo);
                        oFirstCart.bRefreshCosts(oPortalInfo);
                        oFirstCart.bRecalc(oPortalInfo);
                        oFirstCart.lSave(oPortalInfo);
                    }

                    // Ignore Combine
                    bool bIgnoreCombination = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "DontCombineCarts", 
                        "tdWPShops", "ShopID=" + ShopFunctions.glGetCurrentShopID(oPortalInfo).ToString(), false);
                    // This runs whenever the cart ID is non-zero, even if loading the cart failed
                    // above.
                    if (bIgnoreCombination)
                    {
                        // Besetehende Carts der aktuellen Adresse werden gelöscht 
                        if (orsTypes[0].lValue >= 1 && orsTypes[0].lValue <= 3)
                        {
                            // Selects the other carts of this type for the same address and
                            // contact in shop 0 or the current shop, excluding the current cart,
                            // and deletes them instead of merging; only types 1 to 3 are handled.
                            string sCond = "CartType=" + orsTypes[0].lValue.ToString() + " AND AddressID=" + lAddressID 
                                + " AND ContactID=" + lContactID + " AND (ShopID=0 OR ShopID=" + ShopFunctions.glGetCurrentShopID(oPortalInfo).ToString() + ") AND ShoppingCartID<>" 
                                + lCartID.ToString() + ShoppingCartFunctions.msShoppingCartClause(oPortalInfo);
                            FastRecordset ors2 = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCarts", sCond);
                            while (!ors2.EOF)
                            {
                                ShoppingCartFunctions.gbDeleteCart(oPortalInfo, ors2[0].lValue /* ShoppingCartID */);
                                ors2.MoveNext();
                            }
                        }
                    }
                    else
                    {
                        // Carts der vorherigen Adressen in aktuellen Cart einbinden
                        bPriceListRefresh = mbCombineCarts(oPortalInfo, lCartID, orsTypes[0].lValue /* CartType */, lAddressID, lContactID);
                        // A reload follows only when at least one cart was merged in.
                        if (bPriceListRefresh)
                        {
                            // A new ShoppingCart is loaded so the object includes the positions
                            // moved in by mbCombineCarts before prices, costs and totals are
                            // recomputed.
                            oFirstCart = new ShoppingCart();
                            if (oFirstCart.bLoad(oPortalInfo, lCartID))
                            {
                                if (!bPriceRefreshNoLogin)
                                    oFirstCart.bRefreshPrices(oPortalInfo);
                                oFirstCart.bRefreshCosts(oPortalInfo);
                                oFirstCart.bRecalc(oPortalInfo);
                                oFirstCart.lSave(oPortalInfo);
                            }
                        }
                    }
                }
                orsTypes.MoveNext();
            }
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        // ###############################################################################################################
        private bool mbCombineCarts(PortalInfo oPortalInfo, int lTargetCartID, int lCartType, int lAddressID, int lContactID)
        {
            // Types outside 1 to 3 are never combined and return false, so the caller skips the
            // reload.
            if (lCartType < 1 || lCartType > 3) return false;

            bool bCombineCarts = false;

            // Uses the same selection as the deletion branch: same type, address, contact and shop
            // scope, excluding the target cart.
            string sCond = "CartType=" + lCartType.ToString() + " AND AddressID=" + lAddressID.ToString() + " AND ContactID=" + lContactID.ToString() + " AND (ShopID=0 OR ShopID=" + ShopFunctions.glGetCurrentShopID(oPortalInfo).ToString() + ") AND ShoppingCartID<>" + lTargetCartID.ToString() + ShoppingCartFunctions.msShoppingCartClause(oPortalInfo);
            FastRecordset ors = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCarts", sCond);
            while (!ors.EOF)
            {
                // The positions of each matching cart are moved to the target cart, and a single
                // match is enough to return true.
                ShoppingCartFunctions.gbMoveAllPosToCart(oPortalInfo, ors[0].lValue /* ShoppingCartID */, lTargetCartID, true);
                bCombineCarts = true;
                ors.MoveNext();
            }
            return bCombineCarts;
        }
        // ###############################################################################################################
    }
}
