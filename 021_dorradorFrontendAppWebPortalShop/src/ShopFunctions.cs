/*
 * Runs the web shop's cart logic. Products are added to the current shopping cart, with before and
 * after events, availability checks, merging into an existing position, pricing and tax. Positions
 * can be removed or have their quantity refreshed, and dependent child positions are kept in step
 * with their main position. The code also resolves the current shop and builds SQL clause
 * fragments for catalog, approval, shipment and payment filtering. It computes shipment and
 * payment costs, stores bank and card data, checks order quantities and sums cart weight. The
 * shared state is the database tables, the web portal parameters (such as Shop_CurrentShopID and
 * LastAddedCartPosID) and the session cache. Adding a main position calls
 * gRefreshDependentProducts, which calls back into glAddProductToCart and gbRefreshPos with
 * bDontCheckDependentProducts set to true so that the recursion stops after one level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Sales.Coupons;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.TalsaLor.Base.ProductUnits;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    /// <summary>
    /// Static helpers only; no instance state. Every method reads and writes through the
    /// PortalInfo/ClientInfo it is given, the client data source, the web portal parameters and the
    /// session cache.
    /// </summary>
    public class ShopFunctions
    {
        /// <summary>
        /// ProductType value that this code treats as a combination product. It is compared against
        /// tdProducts.ProductType when resolving dependent products and when weighing the cart.
        /// </summary>
        private const int mlProductTypeCombination = 7;

        /// <summary>
        /// Boolean form of glAddProduct: true when a position ID other than 0 came back. Error
        /// details are left in oClientInfo.oErrors by the called code.
        /// </summary>
        public static bool gbAddProduct(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartType)
        {
            int lPosID = glAddProduct(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartType);
            if (lPosID == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Overload chain: each step adds one default (no forced new position, empty unit, page 0)
        /// until the full glAddProduct is reached.
        /// </summary>
        public static int glAddProduct(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartType)
        {
            return glAddProduct(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartType, false);
        }

        public static int glAddProduct(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartType, bool bForceNewPos)
        {
            return glAddProduct(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartType, bForceNewPos, "");
        }

        public static int glAddProduct(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartType, bool bForceNewPos, string sUnit)
        {
            return glAddProduct(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartType, bForceNewPos, sUnit, 0);
        }

        /// <summary>
        /// Resolves the current cart of the requested type, creating it and making it current if
        /// none exists. It then delegates to glAddProductToCart with dependent-product handling and
        /// recalculation both enabled. Returns the new or updated PosID, or 0 with an error added.
        /// </summary>
        public static int glAddProduct(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartType, bool bForceNewPos, string sUnit, int lPageID)
        {
            int lShoppingCartID;
            lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, lShoppingCartType);
            if (lShoppingCartID == 0)
            {
                // Only a newly created cart is registered as current; an existing current cart is
                // used as found.
                lShoppingCartID = ShoppingCartFunctions.glCreateShoppingCart(oPortalInfo, lShoppingCartType);
                if (lShoppingCartID == 0)
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Erzeugen des Warenkorbs."));
                    return 0;
                }
                ShoppingCartFunctions.gbSetCurrentShoppingCart(oPortalInfo, lShoppingCartID, lShoppingCartType);
            }


            return glAddProductToCart(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartID, sUnit, bForceNewPos, false, false, lPageID);
        }

        /// <summary>
        /// Overload chain for glAddProductToCart: each step adds one default (empty unit, no forced
        /// new position, dependents checked, recalculation on, page 0).
        /// </summary>
        public static int glAddProductToCart(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartID)
        {
            return glAddProductToCart(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartID, "");
        }

        public static int glAddProductToCart(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartID, string sUnit)
        {
            return glAddProductToCart(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartID, sUnit, false);
        }

        public static int glAddProductToCart(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartID, string sUnit, bool bForceNewPos)
        {
            return glAddProductToCart(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartID, sUnit, bForceNewPos, false);
        }

        public static int glAddProductToCart(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartID, string sUnit, bool bForceNewPos, bool bDontCheckDependentProducts)
        {
            return glAddProductToCart(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartID, sUnit, bForceNewPos, bDontCheckDependentProducts, false);
        }

        public static int glAddProductToCart(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartID, string sUnit, bool bForceNewPos, bool bDontCheckDependentProducts, bool bSkipRecalc)
        {
            return glAddProductToCart(oPortalInfo, lProductID, lVariantID, cQuantity, lShoppingCartID, sUnit, bForceNewPos, bDontCheckDependentProducts, bSkipRecalc, 0);
        }

        /// <summary>
        /// Adds cQuantity of a product/variant to a given cart and returns the saved PosID, or 0
        /// after adding a translated error. Without bForceNewPos, a matching existing position is
        /// reused and its quantity increased. bDontCheckDependentProducts is set by
        /// gRefreshDependentProducts when it adds child positions; it suppresses the dependent
        /// refresh, the LastAddedCartPosID parameter and logging. bSkipRecalc leaves the cart
        /// totals for the caller to recalculate.
        /// </summary>
        public static int glAddProductToCart(PortalInfo oPortalInfo, int lProductID, int lVariantID, decimal cQuantity, int lShoppingCartID, string sUnit, bool bForceNewPos, bool bDontCheckDependentProducts, bool bSkipRecalc, int lPageID)
        {
            // If the target cart has CartType 1 and already carries an OrderID, its CartType is
            // set to 4 and a fresh type-1 cart is created. lShoppingCartID is switched to that new
            // cart, so the position and both events refer to it.
            if (DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CartType", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString(), 0, wfEnumDataSources.wfDataSourceClient) == 1 && lShoppingCartID > 0 &&
                 DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "OrderID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString(), 0, wfEnumDataSources.wfDataSourceClient) > 0)
            {
                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCarts", "CartType=4", "ShoppingCartID=" + lShoppingCartID.ToString());
                lShoppingCartID = ShoppingCartFunctions.glCreateShoppingCart(oPortalInfo, 1);
                if (lShoppingCartID == 0)
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Erzeugen des Warenkorbs."));
                    return 0;
                }
            }


            ShoppingCartPos oCartPos;
            int lPosID;
            oCartPos = new ShoppingCartPos();
            lPosID = 0;
            var oEvtParam = new DynamicObject();
            oEvtParam.set_Prop("ProductID", lProductID);
            oEvtParam.set_Prop("VariantID", lVariantID);
            oEvtParam.set_Prop("Quantity", cQuantity);
            oEvtParam.set_Prop("Unit", sUnit);
            oEvtParam.set_Prop("PortalInfo", oPortalInfo);
            oEvtParam.set_Prop("ShoppingCartID", lShoppingCartID);
            oEvtParam.set_Prop("ForceNewPos", bForceNewPos);
            // The before-event handler may cancel the add. In that case the PosID it puts into the
            // parameters (0 if none) is returned directly, and none of the checks, pricing or
            // saving below happens.
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "AddProductToCart", "", oEvtParam);
            if (oEvtParam.get_bProp("Cancel", false))
                return oEvtParam.get_lProp("PosID", 0);

            // A handler may also change ForceNewPos, so the flag is re-read from the event
            // parameters rather than kept from the argument.
            bForceNewPos = oEvtParam.get_bProp("ForceNewPos", false);
            // Unless the general property WebShop_AllowAllProductsInCart is set, a product must be
            // listed in tdWebShopProducts, with HideProduct and InActive both different from -1.
            // An unlisted product is still accepted when some coupon row references it. A listed
            // product is rejected if its product state has WebPortalLock = -1.
            if (GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebShop_AllowAllProductsInCart", false, 0, 0) == false)
            {
                if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "*", "tdProducts P INNER JOIN tdWebShopProducts WP ON WP.ProductID = P.ProductID", "P.ProductID=" + lProductID.ToString() + " AND WP.HideProduct <> -1 AND P.InActive <> -1", wfEnumDataSources.wfDataSourceClient) == false)
                {
                    if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "*", "tdCoupons C", "C.ProductID=" + lProductID.ToString(), wfEnumDataSources.wfDataSourceClient) == false)
                    {
                        oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Erstellen der Warenkorbposition"));
                        return 0;
                    }
                }
                else
                {
                    if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdProductStates S INNER JOIN tdProducts P ON P.ProductState=S.StateID", "P.ProductID=" + lProductID.ToString() + " AND S.WebPortalLock =-1", wfEnumDataSources.wfDataSourceClient))
                    {
                        oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Dieser Artikel ist leider nicht verfügbar."));
                        return 0;
                    }
                }
            }


            string sClause;
            // An existing position matches on cart, product and variant, and must have no
            // TextInfo. The unit is added to the match only when a unit was passed, so an empty
            // sUnit merges with a position of any unit.
            sClause = "ShoppingCartID=" + lShoppingCartID.ToString() + " AND ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND TextInfo IS NULL";
            if (sUnit.bIsNullOrEmpty() == false)
                sClause = sClause.gsClauseAnd("Unit=" + sUnit.gs2Sql());
            // With bForceNewPos the lookup is skipped and lPosID stays 0, so a new position is
            // created. If the found position fails to load, the code also falls back to a new one
            // instead of failing.
            if (bForceNewPos == false)
                lPosID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "PosID", "tdWPShoppingCartPos", sClause, 0, wfEnumDataSources.wfDataSourceClient);
            if (lPosID != 0)
            {
                if (oCartPos.bLoad(oPortalInfo, lPosID) == false)
                    lPosID = 0;
            }
            if (lPosID == 0)
            {
                if (oCartPos.bNew(oPortalInfo) == false)
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Initialieren der Position."));
                    return 0;
                }
            }


            // Variant 0 means no variant and skips the check. The status is tested with new
            // DateTime(), i.e. DateTime.MinValue. A session-cache message stored under
            // VariantExpired overrides the default error text.
            if (lVariantID != 0)
            {
                if (ProductFunctions.gbGetVariantStatus(oPortalInfo, lProductID, lVariantID, new DateTime()) == false)
                {
                    string sErrMsg = oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "ErrMessage", "VariantExpired", "");
                    if (sErrMsg.bIsNullOrEmpty())
                        sErrMsg = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Diese Variante kann leider nicht bestellt werden.");
                    oPortalInfo.oClientInfo.oErrors.bAdd(sErrMsg);
                    return 0;
                }
            }


            DynamicObject oMember;
            // Only after the existence checks is an empty unit replaced by the product's default
            // unit. The match clause above was therefore built without a unit.
            if (sUnit.bIsNullOrEmpty())
                sUnit = ProductFunctions.gsGetProductUnit(oPortalInfo, lProductID);
            // The added amount is first rounded to the unit's rules. It is then added to any
            // quantity already on a reused position; a new position reads 0. Example: existing 2,
            // adding 3 gives 5.
            cQuantity = ProductUnit.gcRoundUnit(oPortalInfo.oClientInfo, lProductID, sUnit, cQuantity);
            oMember = oCartPos.oMember;
            oMember.set_Prop("ShoppingCartID", lShoppingCartID);
            oMember.set_Prop("ProductID", lProductID);
            oMember.set_Prop("VariantID", lVariantID);
            cQuantity = oMember.get_cProp("Quantity", 0m) + cQuantity;
            oMember.set_Prop("Quantity", cQuantity);
            oMember.set_Prop("Unit", sUnit);
            // Price and discount are looked up for the accumulated quantity, not the added amount.
            // Quantity-dependent pricing therefore applies to the position's total.
            oMember.set_Prop("Price", ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, lVariantID, cQuantity, sUnit));
            oMember.set_Prop("Discount", ProductFunctions.gcGetProductDiscount(oPortalInfo, lProductID, lVariantID, cQuantity, sUnit));
            oMember.set_Prop("Name1", ProductFunctions.gsGetProductDesc(oPortalInfo, lProductID, lVariantID));
            int lTaxKey = ProductFunctions.glGetTaxKey(oPortalInfo, lProductID);
            oMember.set_Prop("TaxKey", lTaxKey);
            oMember.set_Prop("TaxRate", Tax.gcGetTaxRate2(oPortalInfo.oClientInfo, lTaxKey));
            // PriceS is price times quantity, reduced by the discount percentage and rounded to 2
            // places. Example: Price 10, Quantity 5, Discount 10 gives 10 * 5 * 90 / 100 = 45.00.
            oMember.set_Prop("PriceS", (oMember.get_cProp("Price", 0m) * oMember.get_cProp("Quantity", 0m) * (100m - oMember.get_cProp("Discount", 0m)) / 100m).gcRound(2));
            // The tax amount is computed on the discounted line sum. The shop's net-price flag
            // tells Tax.gcGetTaxValue2 whether PriceS is net or gross.
            oMember.set_Prop("TaxAmount", Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, lTaxKey, oMember.get_cProp("PriceS", 0m), ShoppingCartFunctions.gbNetPrices(oPortalInfo)));
            // lSave returns the position's ID; 0 signals a failed save. The event parameters carry
            // the saved ID rather than the possibly reused one.
            lPosID = oCartPos.lSave(oPortalInfo);
            if (lPosID == 0)
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Speichern der Position."));
                return 0;
            }
            // A new parameter object is built for the after event. It carries the final
            // accumulated quantity and the resolved unit, plus the PageID that the before event
            // did not get.
            oEvtParam = new DynamicObject();
            oEvtParam.set_Prop("PosID", lPosID);
            oEvtParam.set_Prop("ProductID", lProductID);
            oEvtParam.set_Prop("PortalInfo", oPortalInfo);
            oEvtParam.set_Prop("VariantID", lVariantID);
            oEvtParam.set_Prop("Quantity", cQuantity);
            oEvtParam.set_Prop("Unit", sUnit);
            oEvtParam.set_Prop("ShoppingCartID", lShoppingCartID);
            oEvtParam.set_Prop("PageID", lPageID);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "AddProductToCart", "", oEvtParam);

            // Only top-level adds refresh obligatory child positions, remember the position as
            // LastAddedCartPosID and log the product call. Child adds made by
            // gRefreshDependentProducts pass true here, which keeps them from recursing.
            if (bDontCheckDependentProducts == false)
            {
                gRefreshDependentProducts(oPortalInfo, lPosID, lShoppingCartID);
                Base.Toolfunctions.gbSetWebPortalParam(oPortalInfo, "LastAddedCartPosID", lPosID);
                Main.LogFunctions.gbLogProductCall(oPortalInfo, lPageID, 1, lShoppingCartID, lProductID, lVariantID);
            }

            // Recalculation runs after the dependent positions have been added, so the cart totals
            // include them.
            if (bSkipRecalc == false)
            {
                ShoppingCartFunctions.gbRecalcShoppingCart(oPortalInfo, lShoppingCartID);
            }


            return lPosID;
        }

        /// <summary>
        /// Deletes a position with its children and linked positions, then recalculates the cart
        /// and returns that result. It returns false without deleting for a child position
        /// (MainPosID &gt; 0), because children follow their main position. It also returns false
        /// for an unknown PosID, whose cart lookup yields 0.
        /// </summary>
        public static bool gbRemovePos(PortalInfo oPortalInfo, int lPosID)
        {
            if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdWPShoppingCartPos", "PosID=" + lPosID.ToString() + " AND MainPosID > 0 ", wfEnumDataSources.wfDataSourceClient))
                return false;
            int lShoppingCartID;
            lShoppingCartID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCartPos", "PosID=" + lPosID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            if (lShoppingCartID == 0)
                return false;

            var oEvtParams = new DynamicObject();
            oEvtParams.set_Prop("PortalInfo", oPortalInfo);
            oEvtParams.set_Prop("ShoppingCartID", lShoppingCartID);
            oEvtParams.set_Prop("PosID", lPosID);
            SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "RemovePos", "", oEvtParams);

            int lCouponNumberID;
            lCouponNumberID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CouponNumberID", "tdWPShoppingCartPos", "PosID=" + lPosID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            // A coupon redeemed on this position is marked unused again before the row disappears,
            // so the coupon number can be used later.
            if (lCouponNumberID != 0)
                CouponMethods.gbResetCouponUsed(oPortalInfo.oClientInfo, lCouponNumberID);


            // Children are deleted by MainPosID and linked positions by LinkedPosID before the
            // position itself, so no row is left pointing at a deleted PosID.
            DataMethods2.glDBDelete(oPortalInfo.oClientInfo, "tdWPShoppingCartPos", "MainPosID=" + lPosID.ToString());
            DataMethods2.glDBDelete(oPortalInfo.oClientInfo, "tdWPShoppingCartPos", "LinkedPosID=" + lPosID.ToString());
            DataMethods2.glDBDelete(oPortalInfo.oClientInfo, "tdWPShoppingCartPos", "PosID=" + lPosID.ToString());
            oEvtParams = new DynamicObject();
            oEvtParams.set_Prop("PortalInfo", oPortalInfo);
            oEvtParams.set_Prop("ShoppingCartID", lShoppingCartID);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "RemovePos", "", oEvtParams);
            return ShoppingCartFunctions.gbRecalcShoppingCart(oPortalInfo, lShoppingCartID);
        }


        /// <summary>
        /// Only for combination products: appends rows (sub-product, quantity, unit) to
        /// rsSubProducts for each component's RelationType 5 relations from tdProductProducts. Each
        /// quantity is scaled by the component's quantity in the combination, with 0 treated as 1.
        /// Example: a component used twice whose dependent has quantity 3 yields 6. Components that
        /// are themselves combinations are resolved recursively into the same recordset.
        /// </summary>
        private static void mResolvCombinationProductDependetProducts(ClientInfo oClientInfo, int lMainProduct, ref Recordset rsSubProducts)
        {
            if (DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts", "ProductID=" + lMainProduct.ToString(), 0, wfEnumDataSources.wfDataSourceClient) != mlProductTypeCombination)
                return;

            FastRecordset rsSubs;
            rsSubs = DataMethods.gfrsGetFastRecordset(oClientInfo, "PC.SubProductID,PC.Quantity,PC.Unit,P.ProductType", "tdProductCombinations PC INNER JOIN tdPRoducts P ON P.ProductID=PC.SubProductID", "MainProductID=" + lMainProduct.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            while (rsSubs.EOF == false)
            {
                FastRecordset rsSubDependents;
                rsSubDependents = DataMethods.gfrsGetFastRecordset(oClientInfo, "SubProductID, Quantity, Unit", "tdProductProducts", "RelationType = 5 AND MainProductID=" + rsSubs[0].lValue.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
                while (rsSubDependents.EOF == false)
                {
                    rsSubProducts.AddNew();
                    rsSubProducts.get_Item(0).Value = rsSubDependents[0].lValue;
                    rsSubProducts.get_Item(1).Value = (rsSubDependents[1].cValue * (rsSubs[1].cValue == 0m ? 1m : rsSubs[1].cValue));
                    rsSubProducts.get_Item(2).Value = rsSubDependents[2].sValue;
                    // MoveLast keeps the cursor on the row just added, so the next AddNew appends
                    // after it.
                    rsSubProducts.MoveLast();
                    rsSubDependents.MoveNext();
                }

                if (rsSubs[3].lValue == mlProductTypeCombination)
                {
                    mResolvCombinationProductDependetProducts(oClientInfo, rsSubs[0].lValue, ref rsSubProducts);
                }
                rsSubs.MoveNext();
            }
        }

        /// <summary>
        /// Keeps the child positions of one main position in line with its obligatory products. It
        /// runs only when the current shop has AddObligatoryProducts = -1. Missing children are
        /// added as new positions linked through MainPosID, and existing children get their
        /// quantity updated. Children whose product is no longer configured are not touched.
        /// </summary>
        public static void gRefreshDependentProducts(PortalInfo oPortalInfo, int lShoppingCartPosID, int lShoppingCartID)
        {
            int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
            if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdWPShops", "ShopID=" + lShopID.ToString() + " AND AddObligatoryProducts= -1", wfEnumDataSources.wfDataSourceClient) == false)
                return;

            Recordset rs;
            List<DynamicObject> rows;

            // All positions of the cart are loaded once into a list. Child lookups then work on
            // this snapshot, which does not contain positions added during the loop.
            rs = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "ShoppingCartID,PosID,MainPosID, ProductID, Quantity, Unit", "tdWPShoppingCartPos", "ShoppingCartID=" + lShoppingCartID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            if (rs.EOF)
                return;

            rows = rs.goDynObjectList();
            var pos = rows.Find(x => x.get_lProp("PosID", 0) == lShoppingCartPosID);
            if (pos == null)
                return;
            int lProductID = pos.get_lProp("ProductID", 0);
            decimal cQuantity = pos.get_cProp("Quantity", 0m);
            Recordset rsSubProducts;
            // The obligatory products come from direct RelationType 5 relations of the main
            // product, together with those found inside its combination components. The recordset
            // is rewound below because the resolver leaves its cursor at the end.
            rsSubProducts = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "SubProductID, Quantity, Unit, IsQuantityFixed", "tdProductProducts", "RelationType = 5 AND MainProductID=" + lProductID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            mResolvCombinationProductDependetProducts(oPortalInfo.oClientInfo, lProductID, ref rsSubProducts);
            if (rsSubProducts.RecordCount == 0)
                return;
            rsSubProducts.MoveFirst();
            while (rsSubProducts.EOF == false)
            {
                var oChildPos = rows.Find(x => x.get_lProp("MainPosID", 0) == lShoppingCartPosID && x.get_lProp("ProductID", 0) == rsSubProducts.get_Item(0).lValue);
                // The child quantity is the configured quantity (0 becomes 1). It is multiplied by
                // the main position's quantity unless IsQuantityFixed is set. Example: main
                // quantity 4 and configured 2 give 8 when not fixed, or 2 when fixed.
                decimal cChildQuantity = (rsSubProducts.get_Item(1).cValue == 0m ? 1m : rsSubProducts.get_Item(1).cValue);
                if (rsSubProducts.get_Item(3).bValue == false)
                    cChildQuantity *= cQuantity;

                if (oChildPos == null)
                {
                    // The child is added as a forced new position with dependent handling
                    // suppressed, so it neither merges with a normal position of the same product
                    // nor recurses. The MainPosID update afterwards turns it into a child that
                    // gbRemovePos and gbRefreshPos refuse to handle on their own.
                    int lPosID = glAddProductToCart(oPortalInfo, rsSubProducts.get_Item(0).lValue, 0, cChildQuantity, lShoppingCartID, rsSubProducts.get_Item(2).sValue, true, true);
                    DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCartPos", "MainPosID=" + lShoppingCartPosID.ToString(), "PosID=" + lPosID.ToString());
                }
                else
                {
                    int lPosID = oChildPos.get_lProp("PosID", 0);
                    decimal cActChildQuantity = oChildPos.get_cProp("Quantity", 0m);
                    // Only a changed quantity triggers an update. Passing true bypasses
                    // gbRefreshPos's refusal to touch child positions and stops it refreshing
                    // grandchildren.
                    if (cActChildQuantity != cChildQuantity)
                        gbRefreshPos(oPortalInfo, lPosID, cChildQuantity, true);
                }
                rsSubProducts.MoveNext();
            }
        }

        /// <summary>
        /// Overload chain: -99999 serves as "no new quantity", so the position keeps its stored
        /// quantity and only its prices are refreshed.
        /// </summary>
        public static bool gbRefreshPos(PortalInfo oPortalInfo, int lPosID)
        {
            return gbRefreshPos(oPortalInfo, lPosID, new decimal(-99999));
        }

        public static bool gbRefreshPos(PortalInfo oPortalInfo, int lPosID, decimal cNewQuantity)
        {
            return gbRefreshPos(oPortalInfo, lPosID, cNewQuantity, false);
        }

        /// <summary>
        /// Sets a position's quantity (unless the sentinel -99999 is given), refreshes its prices,
        /// saves it, updates its children and recalculates the cart. Returns false for unknown
        /// positions or failed saves.
        /// </summary>
        public static bool gbRefreshPos(PortalInfo oPortalInfo, int lPosID, decimal cNewQuantity, bool bDontCheckDependentProducts)
        {
            // Normal callers may not change a child position directly; only the dependent-product
            // refresh passes bDontCheckDependentProducts to get past this guard.
            if (!bDontCheckDependentProducts && DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdWPShoppingCartPos", "PosID=" + lPosID.ToString() + " AND MainPosID > 0", wfEnumDataSources.wfDataSourceClient))
                // Kind-Posis werden über den Mutterartikel angepasst
                return false;

            int lShoppingCartID;
            ShoppingCartPos oPos;

            lShoppingCartID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCartPos", "PosID=" + lPosID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            if (lShoppingCartID == 0)
                return false;
            oPos = new ShoppingCartPos();
            if (oPos.bLoad(oPortalInfo, lPosID) == false)
                return false; //Position existiert nicht!

            var oEvtParams = new DynamicObject();
            oEvtParams.set_Prop("PortalInfo", oPortalInfo);
            oEvtParams.set_Prop("ShoppingCartPos", oPos);
            oEvtParams.set_Prop("NewQuantity", cNewQuantity);
            // If the before event returns false, the quantity is taken from the event's
            // NewQuantity (0 if a handler removed it). Otherwise the caller's quantity is kept.
            if (!SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "RefreshPosQuantity", "", oEvtParams))
                cNewQuantity = oEvtParams.get_cProp("NewQuantity", 0m);

            if (cNewQuantity != new decimal(-99999))
                oPos.oMember.set_Prop("Quantity", cNewQuantity);
            // Prices are recomputed after the quantity change, so that quantity-dependent prices
            // match the new amount before saving.
            oPos.bRefreshPrices(oPortalInfo);
            lPosID = oPos.lSave(oPortalInfo);
            if (lPosID == 0)
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Speichern der Position."));
                return false;
            }
            // Children are resized only after the main position is saved, because
            // gRefreshDependentProducts reads quantities from the database.
            if (bDontCheckDependentProducts == false)
                gRefreshDependentProducts(oPortalInfo, lPosID, lShoppingCartID);

            return ShoppingCartFunctions.gbRecalcShoppingCart(oPortalInfo, lShoppingCartID);
        }

        /// <summary>
        /// Returns the shop stored in the web portal parameter Shop_CurrentShopID. If none is set,
        /// it uses the portal's FallbackShopID, and failing that the ShopID from tdWPShops ordered
        /// by ShopID. A positive result is stored, so later calls read the parameter directly.
        /// Returns 0 when no shop is found.
        /// </summary>
        public static int glGetCurrentShopID(PortalInfo oPortalInfo)
        {
            int lShopID;
            lShopID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "Shop_CurrentShopID");
            if (lShopID == 0)
            {
                lShopID = DataMethods.glGetDBValuePQ(oPortalInfo.oClientInfo, "FallbackShopID", "tdWPPortals", "PortalID=@PortalID", new QueryParams("PortalID", oPortalInfo.lPortalID), 0, wfEnumDataSources.wfDataSourceClient);
                if (lShopID == 0)
                    lShopID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShopID", "tdWPShops ORDER BY ShopID", "", 0, wfEnumDataSources.wfDataSourceClient);
                if (lShopID > 0)
                    gbSetCurrentShopID(oPortalInfo, lShopID);
            }
            return lShopID;
        }

        /// <summary>
        /// Stores the shop ID in the web portal parameter Shop_CurrentShopID and returns the result
        /// of that write.
        /// </summary>
        public static bool gbSetCurrentShopID(PortalInfo oPortalInfo, int lShopID)
        {
            bool bRetVal;
            bRetVal = Toolfunctions.gbSetWebPortalParam(oPortalInfo, "Shop_CurrentShopID", lShopID);
            for (int lShoppingCartType = 1; lShoppingCartType <= 4; lShoppingCartType++)
            {
                int lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, lShoppingCartType);
            }
            return bRetVal;
        }

        /// <summary>
        /// Sets the current cart's shipment condition and its computed cost fields, then
        /// recalculates and saves the cart. A before-event handler can cancel by setting Cancel,
        /// which returns true with nothing changed. An empty condition name skips both the event
        /// and the cost calculation, so the condition is cleared and all four shipment amounts are
        /// written as 0.
        /// </summary>
        public static bool gbSetShipmentCondition(PortalInfo oPortalInfo, string sShipmentCondName)
        {
            int lCartID;
            ShoppingCart oShoppingCart;
            decimal cDummy1 = 0m;
            decimal cDummy2 = 0m;
            decimal cDummy3 = 0m;
            decimal cDummy4 = 0m;

            lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
            if (lCartID == 0)
                return false;
            oShoppingCart = new ShoppingCart();
            if (oShoppingCart.bLoad(oPortalInfo, lCartID) == false)
                return false;

            if (!sShipmentCondName.bIsNullOrEmpty())
            {
                var oEvtParam = new DynamicObject();
                oEvtParam.set_Prop("ShipmentCondName", sShipmentCondName);
                oEvtParam.set_Prop("PortalInfo", oPortalInfo);
                oEvtParam.set_Prop("ShoppingCart", oShoppingCart);
                oEvtParam.set_Prop("CartID", lCartID);
                SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "SetShipmentCondition", "", oEvtParam);
                if (oEvtParam.get_bProp("Cancel", false))
                    return true;
                // The four outputs are, in order, cost, value, exemption threshold and the sum
                // still missing to reach that threshold. The success flag is not checked, so after
                // a failed calculation cost and value are written as the zeros the call set.
                gbGetShipmentCost(oPortalInfo, oShoppingCart, sShipmentCondName, ref cDummy1, ref cDummy2, ref cDummy3, ref cDummy4);
            }

            oShoppingCart.oMember.set_Prop("ShipmentCondition", sShipmentCondName);
            oShoppingCart.oMember.set_Prop("ShipmentCost", cDummy1);
            oShoppingCart.oMember.set_Prop("ShipmentValue", cDummy2);
            oShoppingCart.oMember.set_Prop("ShipmentExemptAmount", cDummy3);
            oShoppingCart.oMember.set_Prop("ShipmentExemptAmountMissingSum", cDummy4);
            oShoppingCart.bRecalc(oPortalInfo);
            if (oShoppingCart.lSave(oPortalInfo) == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Builds a WHERE fragment on tdProductCatalogs limiting catalogs to those assigned to the
        /// current shop. Returns an empty string, meaning no restriction, when there is no shop or
        /// the shop has no assignments.
        /// </summary>
        public static string gsGetCatalogAssignClause(PortalInfo oPortalInfo)
        {
            string sClause = string.Empty;
            int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
            if (lShopID <= 0)
                return sClause;

            if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "*", "tdWebShopCatalogAssigns", "ShopID=" + lShopID.ToString(), wfEnumDataSources.wfDataSourceClient) == false)
                return "";

            // Direct match: catalogs assigned with SubCatalogs = 0 are allowed only themselves.
            sClause += "( tdProductCatalogs.CatalogID IN (SELECT tdWebShopCatalogAssigns.CatalogID FROM tdWebShopCatalogAssigns WHERE ShopID=" + lShopID.ToString() + " AND tdWebShopCatalogAssigns.SubCatalogs=0)";
            // Subtree match: for assignments with SubCatalogs = -1, any catalog whose CatalogTree
            // starts with the assigned catalog's tree passes. Example: an assigned tree 001002
            // admits 001002 and 001002005 through LIKE '001002%'.
            sClause += "OR EXISTS (SELECT CatalogID FROM tdProductCatalogs pc1 WHERE tdProductCatalogs.CatalogTree LIKE pc1.CatalogTree + '%' and pc1.CatalogID IN  (SELECT CatalogID FROM tdWebShopCatalogAssigns WHERE tdWebShopCatalogAssigns.ShopID=" + lShopID.ToString() + " AND tdWebShopCatalogAssigns.SubCatalogs=-1))) ";
            return sClause;
        }

        public static Recordset grsGetAllowedShipmentConditions(PortalInfo oPortalInfo)
        {
            return grsGetAllowedShipmentConditions(oPortalInfo, false, 0m);
        }

        /// <summary>
        /// Returns the names of shipment conditions the current visitor may choose. Tables and
        /// WHERE clause are built step by step: country, country group and postal-zone exclusions,
        /// shop restriction, weight limits, then customer or customer-group restriction. The result
        /// is read through the cache.
        /// </summary>
        public static Recordset grsGetAllowedShipmentConditions(PortalInfo oPortalInfo, bool bCheckWeight, decimal cCartWeight)
        {
            string sTables;
            string sClause;

            sTables = "tdShipmentConditions";
            sClause = string.Empty;

            string sShipmentCountry;
            string sPostalCode;
            sShipmentCountry = gsGetShipmentConditionCountry(oPortalInfo, out sPostalCode);
            // Exclusions apply only when a shipment country is known. A condition is hidden if it
            // is marked HideInPortal = -1 for the country directly or for the country's group.
            if (!string.IsNullOrEmpty(sShipmentCountry))
            {
                sClause = sClause.gsClauseAnd("tdShipmentConditions.ShipmentCondName NOT IN (Select ShipmentCondName FROM tdShipmentCountries WHERE tdShipmentCountries.ShipmentCondName = tdShipmentConditions.ShipmentcondName AND tdShipmentCountries.CountryID = " + sShipmentCountry.gs2Sql() + " AND tdShipmentCountries.HideInPortal = -1)");
                sClause = sClause.gsClauseAnd("tdShipmentConditions.ShipmentCondName NOT IN (SELECT ShipmentCondName FROM tdShipmentCountryGroups INNER JOIN tdCountries ON tdCountries.CountryGroup=tdShipmentCountryGroups.CountryGroupName  WHERE tdShipmentCountryGroups.ShipmentCondName = tdShipmentConditions.ShipmentCondName AND tdShipmentCountryGroups.HideInPortal = -1 AND tdCountries.CountryID = " + sShipmentCountry.gs2Sql() + ")");

                if (!string.IsNullOrEmpty(sPostalCode))
                {
                    // Postal codes are compared as SQL strings against each zone's PostalCodeFrom
                    // and PostalCodeTo. A condition hidden for a zone whose range contains the
                    // code is excluded.
                    sClause = sClause.gsClauseAnd("NOT EXISTS (SELECT 1 FROM tdShipmentCountryZones CZ INNER JOIN tdShipmentCountryZonePostalCodes CZP ON CZ.ZoneID = CZP.ZoneID WHERE CZ.ShipmentCondName = tdShipmentConditions.ShipmentCondName AND CZ.CountryID = " + sShipmentCountry.gs2Sql() + " AND CZP.PostalCodeFrom <= " + sPostalCode.gs2Sql() + " AND CZP.PostalCodeTo >= " + sPostalCode.gs2Sql() + " AND CZ.HideInPortal = -1)");
                }
            }

            int lShopID = glGetCurrentShopID(oPortalInfo);
            if (lShopID > 0)
            {
                // A shop without rows in tdWPShopShipmentConditions allows all conditions; a shop
                // with rows allows only those listed.
                if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "*", "tdWPShopShipmentConditions", "ShopID=" + lShopID.ToString(), wfEnumDataSources.wfDataSourceClient))
                    sClause = sClause.gsClauseAnd("tdShipmentConditions.ShipmentCondName IN (SELECT ShipmentCondName from tdWPShopShipmentConditions WHERE ShopID=" + lShopID.ToString() + " )");
            }

            if (bCheckWeight)
            {
                // A MaxWeight or MinWeight that is NULL or 0 means no limit. The maximum is
                // checked only for a positive cart weight; the minimum is checked whenever
                // bCheckWeight is set. Example: weight 12 passes MaxWeight 0 or 20 and fails
                // MaxWeight 10.
                if (cCartWeight > 0m)
                    sClause = sClause.gsClauseAnd("(tdShipmentConditions.MaxWeight IS NULL OR tdShipmentConditions.MaxWeight = 0 OR tdShipmentConditions.MaxWeight >= " + cCartWeight.gs2Sql() + ")");
                sClause = sClause.gsClauseAnd("(tdShipmentConditions.MinWeight IS NULL OR tdShipmentConditions.MinWeight = 0 OR tdShipmentConditions.MinWeight <= " + cCartWeight.gs2Sql() + ")");
            }

            int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
            if (lCustomerID > 0)
            {
                // Customer-specific conditions take precedence: if the customer has any, only
                // those are joined in. Otherwise the customer group's list is used if it has one.
                // With neither, no customer filter is added.
                if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ShipmentCondName", "tdCustomerShipmentConditions", "CustomerID=" + lCustomerID.ToString(), wfEnumDataSources.wfDataSourceClient))
                    sTables += " INNER JOIN tdCustomerShipmentConditions ON tdCustomerShipmentConditions.ShipmentCondName=tdShipmentConditions.ShipmentCondName AND CustomerID=" + lCustomerID.ToString();
                else
                {
                    string sCustomerGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(sCustomerGroup))
                    {
                        if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ShipmentCondName", "tdCustomerGroupShipmentConditions", "CustomerGroupName=" + sCustomerGroup.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                            sTables += " INNER JOIN tdCustomerGroupShipmentConditions ON tdCustomerGroupShipmentConditions.ShipmentCondName=tdShipmentConditions.ShipmentCondName AND CustomerGroupName=" + sCustomerGroup.gs2Sql();
                    }
                }
            }
            return DataMethods.grsGetDBRecordsetCache(oPortalInfo.oClientInfo, "tdShipmentConditions.ShipmentCondName", sTables, sClause, "", "", wfEnumDataSources.wfDataSourceClient);
        }

        public static int glGetTemplateCustomerID(PortalInfo oPortalInfo, int lFixTemplateCustomerID, string sCountryID, bool bVAT)
        {
            return glGetTemplateCustomerID(oPortalInfo, oPortalInfo.oClientInfo, lFixTemplateCustomerID, sCountryID, bVAT);
        }

        /// <summary>
        /// Chooses a template customer ID through a fallback chain in which the first non-zero
        /// value wins. The chain is: fixed ID; with bVAT, the VAT defaults of the country and then
        /// of its country group; then the default customer of the country and of its country group;
        /// the current shop's TemplateCustomer (only when oPortalInfo is given); the division's
        /// template; and finally the general property Template_WebShopCustomer. Example: with bVAT
        /// false, no fixed ID and only the country group holding a default, that group default is
        /// returned.
        /// </summary>
        public static int glGetTemplateCustomerID(PortalInfo oPortalInfo, ClientInfo oClientInfo, int lFixTemplateCustomerID, string sCountryID, bool bVAT)
        {
            int lTemplateCustomerID;
            int lShopID;
            // Either context may be passed; the ClientInfo is taken from the PortalInfo when it is
            // missing. The shop step is skipped without PortalInfo.
            if (oClientInfo == null && oPortalInfo != null)
                oClientInfo = oPortalInfo.oClientInfo;
            lTemplateCustomerID = 0;
            if (lFixTemplateCustomerID != 0)
                lTemplateCustomerID = lFixTemplateCustomerID;
            if (bVAT)
            {
                if (lTemplateCustomerID == 0)
                    lTemplateCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "DefaultCustomerVATID", "tdCountries", "CountryID=" + sCountryID.gsStr2Sql(), "0", wfEnumDataSources.wfDataSourceClient));
                if (lTemplateCustomerID == 0)
                    lTemplateCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "cg.DefaultCustomerVATID", "tdCountryGroups cg INNER JOIN tdCountries c ON c.CountryGroup=cg.CountryGroupName", "c.CountryID=" + sCountryID.gsStr2Sql(), "0", wfEnumDataSources.wfDataSourceClient));
            }
            if (lTemplateCustomerID == 0)
                lTemplateCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "DefaultCustomer", "tdCountries", "CountryID=" + sCountryID.gsStr2Sql(), "0", wfEnumDataSources.wfDataSourceClient));
            if (lTemplateCustomerID == 0)
                lTemplateCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "cg.DefaultCustomer", "tdCountryGroups cg INNER JOIN tdCountries c ON c.CountryGroup=cg.CountryGroupName", "c.CountryID=" + sCountryID.gsStr2Sql(), "0", wfEnumDataSources.wfDataSourceClient));
            if ((lTemplateCustomerID == 0) && (oPortalInfo != null))
            {
                lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
                if (lShopID != 0)
                    lTemplateCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "TemplateCustomer", "tdWPShops", "ShopID=" + lShopID.ToString(), "", wfEnumDataSources.wfDataSourceClient));
            }
            if (lTemplateCustomerID == 0)
                lTemplateCustomerID = DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, "DivisionTemplateCustomer", "tdDivisions", "DivisionID=" + oClientInfo.oClientProperties.lDivisionNr.ToString(), "", wfEnumDataSources.wfDataSourceClient));
            if (lTemplateCustomerID == 0)
                lTemplateCustomerID = GeneralProperties.glGetGeneralPropertyCache(oClientInfo, "Template_WebShopCustomer", 0);
            return lTemplateCustomerID;
        }

        /// <summary>
        /// Returns ConditionID and the collection type's HasBankAccount for the payment conditions
        /// allowed to the current visitor. The LEFT JOIN keeps conditions without a collection
        /// type. Each INNER JOIN narrows the list: to the shop's conditions if the shop lists any,
        /// then to the customer's own conditions if there are any, otherwise to the customer
        /// group's.
        /// </summary>
        public static Recordset grsGetAllowedPaymentConditions(PortalInfo oPortalInfo)
        {
            int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);

            string sTables = "tdPaymentConditions LEFT JOIN tdCollectionTypes CT ON CT.CollectionTypeID=tdPaymentConditions.CollectionType ";
            int lShopID = glGetCurrentShopID(oPortalInfo);
            if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "*", "tdWPShopPaymentConditions", "ShopID=" + lShopID.ToString(), wfEnumDataSources.wfDataSourceClient))
                sTables += " INNER JOIN tdWPShopPaymentConditions ShopC ON ShopC.ConditionID=tdPaymentConditions.ConditionID AND ShopC.ShopID=" + lShopID.ToString();
            if (lCustomerID > 0)
            {
                if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerPaymentConditions", "CustomerID=" + lCustomerID.ToString(), wfEnumDataSources.wfDataSourceClient))
                    sTables += " INNER JOIN tdCustomerPaymentConditions ON tdCustomerPaymentConditions.ConditionID=tdPaymentConditions.ConditionID AND CustomerID= " + lCustomerID.ToString();
                else
                {
                    string sCustomerGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                    if (string.IsNullOrEmpty(sCustomerGroup) == false)
                    {
                        if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerGroupPaymentConditions", "CustomerGroupName =" + sCustomerGroup.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                        {
                            sTables += " INNER JOIN tdCustomerGroupPaymentConditions ON tdCustomerGroupPaymentConditions.ConditionID=tdPaymentConditions.ConditionID AND CustomerGroupName =" + sCustomerGroup.gs2Sql();
                        }
                    }
                }
            }
            return DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "tdPaymentConditions.ConditionID, CT.HasBankAccount", sTables, "", "", "", wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Builds a WHERE fragment on tdProductCatalogs for catalog permissions. Anonymous visitors
        /// (no template customer and no representative) only see catalogs with RequiresPermission =
        /// 0.
        /// </summary>
        public static string gsGetCatalogApprovalClause(PortalInfo oPortalInfo)
        {
            int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
            if (lCustomerID == 0 && oPortalInfo.oLogInInfo.lRepresentativeID == 0)
                return "tdProductCatalogs.RequiresPermission = 0";

            string sClause = string.Empty;
            string sCustomerGroup = string.Empty;
            // The login clause ORs the customer with its group and the representative with its
            // group. An approval row matching any of these grants access.
            if (lCustomerID > 0)
            {
                sCustomerGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                sClause = "CA.CustomerID=" + lCustomerID.ToString() + " OR CA.CustomerGroupName=" + sCustomerGroup.gs2Sql();
            }

            string sRepresentativeGroup = string.Empty;
            if (oPortalInfo.oLogInInfo.lRepresentativeID > 0)
            {
                sRepresentativeGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "RepresentativeGroup", "tdRepresentatives", "RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                sClause = sClause.gsClauseOr("CA.RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID.ToString() + " OR CA.RepresentativeGroupName=" + sRepresentativeGroup.gs2Sql());
            }

            // === Approvals Contactperson ==================================================

            string sClausePOP = "((tdProductCatalogs.RequiresPermission = 0) OR (tdProductCatalogs.RequiresPermission = -1 AND " +
                                    " ((tdProductCatalogs.CatalogID IN  (SELECT CA.CatalogID from tdWebShopCatalogApprovals CA WHERE CA.CatalogID = tdProductCatalogs.CatalogID AND (" + sClause + ") AND CA.ManualRemoved = 0)))))";

            // === Ende Approvals Contactperson =============================================

            var oEvtParams = new DynamicObject();
            // A catalog passes if it needs no permission, or if it needs permission (-1) and has
            // an approval row that matches the login clause and has ManualRemoved = 0. Handlers of
            // the after event may replace the clause. Since Clause is preset, it comes back
            // unchanged if they leave it alone.
            oEvtParams.set_Prop("PortalInfo", oPortalInfo);
            oEvtParams.set_Prop("Clause", sClausePOP);
            oEvtParams.set_Prop("LoginClause", sClause);
            oEvtParams.set_Prop("CustomerID", lCustomerID);
            oEvtParams.set_Prop("CustomerGroup", sCustomerGroup);
            oEvtParams.set_Prop("RepresentativeID", oPortalInfo.oLogInInfo.lRepresentativeID);
            oEvtParams.set_Prop("RepresentativeGroup", sRepresentativeGroup);
            SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortalShopFunctions", "GetCatalogApprovalClause", "", oEvtParams);
            sClausePOP = oEvtParams.get_sProp("Clause", "");

            return sClausePOP;
        }

        /// <summary>
        /// Stores the chosen payment condition and its cost on the current cart, then recalculates
        /// and saves. Only the price output is used. If no country-specific row exists,
        /// gbGetPaymentCost returns false with the price reset to 0, so a cost of 0 is stored.
        /// </summary>
        public static bool gbSetPaymentCondition(PortalInfo oPortalInfo, int lPaymentCondition)
        {
            int lCartID;
            ShoppingCart oShoppingCart;
            decimal cDummy1 = 0m;
            decimal cDummy2 = 0m;

            lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
            if (lCartID == 0)
                return false;
            oShoppingCart = new ShoppingCart();
            if (oShoppingCart.bLoad(oPortalInfo, lCartID) == false)
                return false;

            gbGetPaymentCost(oPortalInfo, oShoppingCart, lPaymentCondition, ref cDummy1, ref cDummy2);

            oShoppingCart.oMember.set_Prop("PaymentCondition", lPaymentCondition);
            oShoppingCart.oMember.set_Prop("PaymentCost", cDummy1);

            oShoppingCart.bRecalc(oPortalInfo);
            if (oShoppingCart.lSave(oPortalInfo) == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Overload without IBAN and BIC; it passes empty strings, so both columns are overwritten
        /// with empty values.
        /// </summary>
        public static bool gbSetBankData(PortalInfo oPortalInfo, string sBank, string sBankNumber, string sBankAccountNumber, string sBankAccountOwner)
        {
            return gbSetBankData(oPortalInfo, sBank, sBankNumber, sBankAccountNumber, sBankAccountOwner, "", "");
        }

        /// <summary>
        /// Writes bank details into the cart's tdWPShoppingCartPayment row, inserting an empty row
        /// first if none exists so that the UPDATE has a target. Spaces are removed from the
        /// account number and bank code. Each value is cut to its stored length (50, 20, 20, 50,
        /// 50, 50 characters) before it is quoted.
        /// </summary>
        public static bool gbSetBankData(PortalInfo oPortalInfo, string sBank, string sBankNumber, string sBankAccountNumber, string sBankAccountOwner, string sIBAN, string sBIC)
        {
            int lCartID;
            lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
            if (lCartID == 0)
                return false;
            if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCartPayment", "ShoppingCartID=" + lCartID.ToString(), wfEnumDataSources.wfDataSourceClient) == false)
            {
                string sSql;
                sSql = "INSERT INTO tdWPShoppingCartPayment(ShoppingCartID) VALUES (" + lCartID.ToString() + ") ";
                DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSql);
            }
            sBankAccountNumber = StringFunctions.Replace(sBankAccountNumber, " ", "", true);
            sBankNumber = StringFunctions.Replace(sBankNumber, " ", "", true);
            var sSetClause = "Bank=" + StringFunctions.Left(sBank, 50).gsStr2Sql() +
                ",BankNumber=" + StringFunctions.Left(sBankNumber, 20).gsStr2Sql() +
                ",BankAccountNumber=" + StringFunctions.Left(sBankAccountNumber, 20).gsStr2Sql() +
                ",BankAccountOwner=" + StringFunctions.Left(sBankAccountOwner, 50).gsStr2Sql() +
                ",BankIBAN=" + StringFunctions.Left(sIBAN, 50).gsStr2Sql() +
                ",BankBIC=" + StringFunctions.Left(sBIC, 50).gsStr2Sql();

            DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCartPayment", sSetClause,
                "ShoppingCartID=" + lCartID.ToString());

            return true;
        }

        /// <summary>
        /// Writes card details into the cart's payment row in the same way as gbSetBankData: the
        /// row is inserted if missing, and spaces are removed from the card number. Texts are cut
        /// to 10, 20, 50 and 4 characters, and month and year are written as integers.
        /// </summary>
        public static bool gbSetCreditCardData(PortalInfo oPortalInfo, string sCreditCard, string sCreditCardNumber, string sCreditCardHolder, int lCreditCardValidToMonth, int lCreditCardCalidToYear, string sCreditCardCheckNumber)
        {
            int lCartID;
            lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
            if (lCartID == 0)
                return false;
            if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCartPayment", "ShoppingCartID=" + lCartID.ToString(), wfEnumDataSources.wfDataSourceClient) == false)
            {
                string sSql;
                sSql = "INSERT INTO tdWPShoppingCartPayment(ShoppingCartID) VALUES (" + lCartID.ToString() + ") ";
                DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSql);
            }
            sCreditCardNumber = StringFunctions.Replace(sCreditCardNumber, " ", "", true);
            var sSetClause = "CreditCard=" + StringFunctions.Left(sCreditCard, 10).gsStr2Sql() +
                ",CreditCardNumber=" + StringFunctions.Left(sCreditCardNumber, 20).gsStr2Sql() +
                ",CreditCardHolder=" + StringFunctions.Left(sCreditCardHolder, 50).gsStr2Sql() +
                ",CreditCardCheckNumber=" + StringFunctions.Left(sCreditCardCheckNumber, 4).gsStr2Sql() +
                ",CreditCardValidToYear=" + lCreditCardCalidToYear.ToString() +
                ",CreditCardValidToMonth=" + lCreditCardValidToMonth.ToString();

            DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCartPayment", sSetClause,
                "ShoppingCartID=" + lCartID.ToString());

            return true;
        }

        public static string gsGetShipmentConditionCountry(PortalInfo oPortalInfo)
        {
            string sPostalCode;
            return gsGetShipmentConditionCountry(oPortalInfo, out sPostalCode);
        }

        /// <summary>
        /// Returns the country that shipment conditions are filtered by, plus the postal code
        /// through the out parameter. If the current shop has NoShipmentCondAdr set, both come from
        /// an address: the cart's delivery address, else its main address, else the template
        /// customer's address. Otherwise the country comes from the portal parameter
        /// ShopPriceCountry and the postal code stays empty.
        /// </summary>
        public static string gsGetShipmentConditionCountry(PortalInfo oPortalInfo, out string sPostalCode)
        {
            string sCountry = string.Empty;
            sPostalCode = string.Empty;

            int lShopID = glGetCurrentShopID(oPortalInfo);
            if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "NoShipmentCondAdr", "tdWPShops", "ShopID=" + lShopID.ToString(), false, wfEnumDataSources.wfDataSourceClient))
            {
                int lAddrSource = 0;
                ShoppingCart oCart;
                oCart = new ShoppingCart();
                int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
                if (lCartID > 0 && oCart.bLoad(oPortalInfo, lCartID))
                {
                    lAddrSource = oCart.oMember.get_lProp("DeliveryAddressID", 0);
                    if (lAddrSource == 0)
                        lAddrSource = oCart.oMember.get_lProp("AddressID", 0);
                }
                if (lAddrSource == 0)
                {
                    int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
                    if (lCustomerID != 0)
                        lAddrSource = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                }
                if (lAddrSource != 0)
                {
                    var rs = DataMethods.gfrsGetFastRecordsetCachePQ(oPortalInfo.oClientInfo, "Country,PostalCode", "tdAddresses", "AddressID=@AddressID", new QueryParams("AddressID", lAddrSource), "", "", wfEnumDataSources.wfDataSourceClient);
                    // An address ID with no matching row leaves both values empty, which turns off
                    // all country and zone exclusions in grsGetAllowedShipmentConditions.
                    if (!rs.EOF)
                    {
                        sCountry = rs[0].sValue;
                        sPostalCode = rs[1].sValue;
                    }
                }
            }
            else
                sCountry = Base.Toolfunctions.gsGetWebPortalParam(oPortalInfo, "ShopPriceCountry");

            return sCountry;
        }

        /// <summary>
        /// Convenience overloads that discard the exemption outputs into locals.
        /// </summary>
        public static bool gbGetShipmentCost(PortalInfo oPortalInfo, ShoppingCart oCart, string sShipmentCondName, ref decimal cPrice, ref decimal cValue)
        {
            decimal cExemptAmountDummy = 0m;
            decimal cMissingSum = 0m;
            return gbGetShipmentCost(oPortalInfo, oCart, sShipmentCondName, ref cPrice, ref cValue, ref cExemptAmountDummy, ref cMissingSum);
        }

        public static bool gbGetShipmentCost(PortalInfo oPortalInfo, ShoppingCart oCart, string sShipmentCondName, ref decimal cPrice, ref decimal cValue, ref decimal cExemptAmount, ref decimal cExemptAmountMissingSum)
        {
            decimal cExemptAmountTo = 0m;
            return gbGetShipmentCost(oPortalInfo, oCart, sShipmentCondName, ref cPrice, ref cValue, ref cExemptAmount, ref cExemptAmountTo, ref cExemptAmountMissingSum);
        }

        /// <summary>
        /// Computes the shipment cost (cPrice) and value for a condition in the cart's currency. A
        /// before or after event returning false makes the method return false. A handler that sets
        /// CostSet supplies price and value and ends the method early, without the conversion,
        /// exemption and cash rounding below. Otherwise the shared order calculation runs, followed
        /// by tax adjustment, the shop's free-shipping flag, currency conversion, exemption
        /// thresholds and cash rounding.
        /// </summary>
        public static bool gbGetShipmentCost(PortalInfo oPortalInfo, ShoppingCart oCart, string sShipmentCondName, ref decimal cPrice, ref decimal cValue, ref decimal cExemptAmount, ref decimal cExemptAmountTo, ref decimal cExemptAmountMissingSum)
        {
            string sCountryID;
            int lAddressID = 0;
            bool bCalculationBase = false;
            string sCurrUnit = string.Empty;
            int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);

            cPrice = 0m;
            cValue = 0m;

            var oEvtParams = new DynamicObject();
            oEvtParams.set_Prop("PortalInfo", oPortalInfo);
            oEvtParams.set_Prop("ShipmentCondName", sShipmentCondName);
            oEvtParams.set_Prop("ShoppingCart", oCart);
            oEvtParams.set_Prop("Price", cPrice);
            oEvtParams.set_Prop("Value", cValue);
            if (!SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetShipmentCosts", "", oEvtParams))
                return false;
            else if (oEvtParams.get_bProp("CostSet", false))
            {
                cPrice = oEvtParams.get_cProp("Price", 0m);
                cValue = oEvtParams.get_cProp("Value", 0m);
                return true;
            }

            // The address is chosen in this order: the address of the customer in the portal
            // parameter ShopOrderCustomer, the cart's delivery address, its main address, and the
            // template customer's address. Its country is what the global shipment calculation is
            // keyed on.
            if (Base.Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer") > 0)
                lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + Base.Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer").ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            if (lAddressID == 0)
                lAddressID = oCart.oMember.get_lProp("DeliveryAddressID", 0);
            if (lAddressID == 0)
                lAddressID = oCart.oMember.get_lProp("AddressID", 0);

            if (lAddressID == 0)
            {
                int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
                if (lCustomerID != 0)
                    lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            }

            if (DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CalculationBase", "tdShipmentConditions", "ShipmentCondName=" + sShipmentCondName.gsStr2Sql(), 0, wfEnumDataSources.wfDataSourceClient) == 1)
                bCalculationBase = true;
            sCountryID = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Country", "tdAddresses", "AddressID=" + lAddressID.ToString(), "", wfEnumDataSources.wfDataSourceClient);

            bool bCalcWithVAT;
            bool bIncludesVAT;

            bCalcWithVAT = false;
            bIncludesVAT = false;
            // Both cart sums and the weight are passed to the shared order calculation, with the
            // literal 2 as its second argument. It fills in price, value, its own currency unit,
            // the two exemption thresholds, whether thresholds compare against gross sums
            // (bCalcWithVAT), and whether the returned price includes VAT.
            SalesOrderTools.gbGetShipmentCostsGlobal(oPortalInfo.oClientInfo, 2, sShipmentCondName, sCountryID, "", lAddressID, oCart.oMember.get_cProp("CartSumGross", 0m), oCart.oMember.get_cProp("CartSumNet", 0m), bCalculationBase, oCart.oMember.get_cProp("WeightS", 0m), 0, dorrador.FrontendApp.WebPortal.Shop.ShoppingCartFunctions.gbNetPrices(oPortalInfo), dorrador.FrontendApp.WebPortal.Shop.ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo), ref cPrice, ref cValue, ref sCurrUnit, ref cExemptAmount, ref cExemptAmountTo, ref bCalcWithVAT, ref bIncludesVAT);

            // The price is brought to the shop's display basis. A net-price shop removes the tax
            // from a gross price; a gross shop adds tax to a net price. Example: a net shop whose
            // price of 11.90 includes VAT, with 1.90 tax computed, ends at 10.00.
            if (dorrador.FrontendApp.WebPortal.Shop.ShoppingCartFunctions.gbNetPrices(oPortalInfo))
            {
                if (bIncludesVAT)
                {
                    decimal cTax;
                    cTax = gcGetShipmentPaymentTax(oPortalInfo, true, cPrice, bIncludesVAT, oCart);
                    cTax = cTax.gcRound(2);
                    cPrice = cPrice - cTax;
                }
            }
            else if (!bIncludesVAT)
            {
                decimal cTax;
                cTax = gcGetShipmentPaymentTax(oPortalInfo, true, cPrice, bIncludesVAT, oCart);
                cTax = cTax.gcRound(2);
                cPrice = cPrice + cTax;
            }

            if (lShopID != 0)
            {
                bool bNoShippingCost = false;
                // Any exception from the NoShipmentCosts lookup is swallowed and leaves the flag
                // false, so costs are kept.
                try
                {
                    bNoShippingCost = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "NoShipmentCosts", "tdWPShops", "ShopID=" + lShopID.ToString(), false, wfEnumDataSources.wfDataSourceClient);
                }
                catch { }

                if (bNoShippingCost)
                    cPrice = 0;

            }

            oEvtParams = new DynamicObject();
            oEvtParams.set_Prop("PortalInfo", oPortalInfo);
            oEvtParams.set_Prop("ShipmentCondName", sShipmentCondName);
            oEvtParams.set_Prop("ShoppingCart", oCart);
            oEvtParams.set_Prop("Price", cPrice);
            oEvtParams.set_Prop("Value", cValue);
            if (!SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetShipmentCosts", "", oEvtParams))
                return false;
            else if (oEvtParams.get_bProp("CostSet", false))
            {
                cPrice = oEvtParams.get_cProp("Price", 0m);
                cValue = oEvtParams.get_cProp("Value", 0m);
                return true;
            }

            // Amounts come back in the unit reported by the global calculation and are converted
            // to the cart's unit. Thresholds are converted only when positive.
            cPrice = gcConvertPriceToCartCurrUnit(oPortalInfo, cPrice, sCurrUnit);
            cValue = gcConvertPriceToCartCurrUnit(oPortalInfo, cValue, sCurrUnit);
            if (cExemptAmount > 0m || cExemptAmountTo > 0m)
            {
                if (cExemptAmount > 0m)
                    cExemptAmount = gcConvertPriceToCartCurrUnit(oPortalInfo, cExemptAmount, sCurrUnit);
                if (cExemptAmountTo > 0m)
                    cExemptAmountTo = gcConvertPriceToCartCurrUnit(oPortalInfo, cExemptAmountTo, sCurrUnit);
                // Unless the shop sets IgnoreCouponForShippingCost, coupon amounts stored in
                // portal parameters are negated and count against the threshold. The gross
                // adjustment is the negated net sum plus the negated tax.
                decimal cCouponSumNet = 0m;
                decimal cCouponSumTax = 0m;
                if (!DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "IgnoreCouponForShippingCost", "tdWPShops", "ShopID=" + lShopID.ToString(), false, wfEnumDataSources.wfDataSourceClient))
                {
                    cCouponSumNet = -DataTypeFunctions.gcCCur(Base.Toolfunctions.gsGetWebPortalParam(oPortalInfo, "tmpCouponSumNet"));
                    cCouponSumTax = cCouponSumNet + -DataTypeFunctions.gcCCur(Base.Toolfunctions.gsGetWebPortalParam(oPortalInfo, "tmpCouponTax"));
                }

                // A positive cExemptAmount makes shipping free once the cart sum plus coupons
                // reaches it. Only when it is 0 does cExemptAmountTo apply, making shipping free
                // below that sum. Example: threshold 50, gross sum 55, coupon net 10 and tax 1.90
                // give 55 - 11.90 = 43.10, so the cost is kept.
                if (bCalcWithVAT)
                {
                    if (cExemptAmount > 0m)
                    {
                        if (oCart.oMember.get_cProp("CartSumGross", 0m) + cCouponSumTax >= cExemptAmount)
                            cPrice = 0m;
                    }
                    else if (cExemptAmountTo > 0m)
                    {
                        if (oCart.oMember.get_cProp("CartSumGross", 0m) + cCouponSumTax < cExemptAmountTo)
                            cPrice = 0m;
                    }
                }
                else
                {
                    if (cExemptAmount > 0m)
                    {
                        if (oCart.oMember.get_cProp("CartSumNet", 0m) + cCouponSumNet >= cExemptAmount)
                            cPrice = 0m;
                    }
                    else if (cExemptAmountTo > 0m)
                    {
                        if (oCart.oMember.get_cProp("CartSumNet", 0m) + cCouponSumNet < cExemptAmountTo)
                            cPrice = 0m;
                    }
                }

                // The missing sum ignores coupons and is set only when the cart is below
                // cExemptAmount. Example: threshold 50 and sum 40 give 10. Otherwise the caller's
                // value is left untouched.
                if (bCalcWithVAT)
                {
                    if (oCart.oMember.get_cProp("CartSumGross", 0m) < cExemptAmount)
                        cExemptAmountMissingSum = cExemptAmount - oCart.oMember.get_cProp("CartSumGross", 0m);
                }
                else
                {
                    if (oCart.oMember.get_cProp("CartSumNet", 0m) < cExemptAmount)
                        cExemptAmountMissingSum = cExemptAmount - oCart.oMember.get_cProp("CartSumNet", 0m);
                }
            }
            // Cash rounding uses the unit returned by the global calculation.
            cPrice = dorrador.Sys.Main.Currencies.gcCurrRoundCash(oPortalInfo.oClientInfo, cPrice, sCurrUnit);
            return true;
        }

        /// <summary>
        /// Returns 0 unchanged. An empty source unit falls back to the client's internal currency.
        /// Equal units (compared case-insensitively) skip conversion. Otherwise the price is passed
        /// to Currencies.gcCurrConvert with the given unit and the cart unit at the current time.
        /// </summary>
        public static decimal gcConvertPriceToCartCurrUnit(PortalInfo oPortalInfo, decimal cPrice, string sCurrUnitFrom)
        {
            if (cPrice == 0m)
                return cPrice;

            string sCartCurr;
            string sFromCurr;
            sCartCurr = sCurrUnitFrom;
            if (string.IsNullOrEmpty(sCartCurr))
                sCartCurr = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oPortalInfo.oClientInfo, -1);
            sFromCurr = ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);

            if (sCartCurr.ToUpper() == sFromCurr.ToUpper())
                return cPrice;

            decimal cPriceNew;
            cPriceNew = dorrador.Sys.Main.Currencies.gcCurrConvert(oPortalInfo.oClientInfo, cPrice, System.DateTime.Now, sCartCurr, 0, sFromCurr, 0, true);
            return cPriceNew;
        }

        /// <summary>
        /// Tax on a shipment or payment price, chosen by the shop's ShipmentTaxitionType or
        /// PaymentTaxitionType. Type 0 uses the cart's main tax key. Type 1 spreads the tax over
        /// the cart's tax keys. Type 2 uses the tax key of the product configured for the shipment
        /// condition or payment condition. Any other value yields 0.
        /// </summary>
        private static decimal gcGetShipmentPaymentTax(PortalInfo oPortalInfo, bool bShipment, decimal cPrice, bool bPriceIsGross, ShoppingCart oShoppingCart)
        {
            decimal cTax = 0;

            int lShopID;
            lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);

            int lTaxationType;
            if (bShipment)
                lTaxationType = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShipmentTaxitionType", "tdWPShops", "ShopID=" + lShopID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            else
                lTaxationType = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "PaymentTaxitionType", "tdWPShops", "ShopID=" + lShopID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

            switch (lTaxationType)
            {
                case 0:
                    int lTaxKey;
                    lTaxKey = oShoppingCart.glGetMainTaxKey(oPortalInfo);
                    // The last argument is the negated gross flag, i.e. whether cPrice is net,
                    // matching how position tax is computed when adding products.
                    cTax = Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, lTaxKey, cPrice, !bPriceIsGross);
                    break;
                case 1:
                    // automatisch bestimmen
                    cTax = mcGetSplittetTaxValue(oPortalInfo, cPrice, bPriceIsGross, oShoppingCart);
                    break;
                case 2:
                    int lProductID;
                    if (bShipment)
                        lProductID = glGetShipmentProduct(oPortalInfo, oShoppingCart.oMember.get_sProp("ShipmentCondition", ""));
                    else
                        lProductID = glGetPaymentProduct(oPortalInfo, oShoppingCart.oMember.get_lProp("PaymentCondition", 0));
                    lTaxKey = ProductFunctions.glGetTaxKey(oPortalInfo, lProductID);
                    cTax = Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, lTaxKey, cPrice, !bPriceIsGross);
                    break;
            }

            return cTax;
        }


        /// <summary>
        /// Splits a shipment or payment price across the cart's tax keys in proportion to each
        /// key's net share. Positions with NoOrderPos set are excluded. In a gross-price shop the
        /// net line sum is PriceS minus TaxAmount. Returns 0 when the net total is 0, which also
        /// avoids dividing by it.
        /// </summary>
        private static decimal mcGetSplittetTaxValue(PortalInfo oPortalInfo, decimal cPrice, bool bPriceIsGross, ShoppingCart oCart)
        {
            decimal cTax = 0m;
            decimal cFactor = 0m;
            string sSql;
            if (ShoppingCartFunctions.gbNetPrices(oPortalInfo))
                sSql = "SUM(PriceS)";
            else
                sSql = "SUM(PriceS) - SUM(TaxAmount)";

            decimal cPrice2;
            string sGroup = "TaxKey";
            Recordset rc = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, sSql + ",TaxKey", "tdWPShoppingCartPos", "ShoppingCartID=" + oCart.oMember.get_lProp("ShoppingCartID", 0).ToString() + " AND NoOrderPos=0", sGroup, sGroup, wfEnumDataSources.wfDataSourceClient);
            decimal cSum = DataMethods.gcGetDBValue(oPortalInfo.oClientInfo, sSql, "tdWPShoppingCartPos", "ShoppingCartID=" + oCart.oMember.get_lProp("ShoppingCartID", 0).ToString() + " AND NoOrderPos=0", 0m, wfEnumDataSources.wfDataSourceClient);
            if (cSum == 0m)
                return 0m;

            decimal cValue = 0m;
            if (bPriceIsGross)
            {
                while (!rc.EOF)
                {
                    // cFactor is the key's percentage share of the net total. For a gross price,
                    // cValue accumulates a weighted gross factor. Example: 60 percent at rate 19
                    // and 40 percent at rate 7 give 119 * 0.6 + 107 * 0.4 = 114.2.
                    cFactor = 100m / cSum * rc.get_Item(0).cValue;
                    cValue += (100m + Tax.gcGetTaxRate2(oPortalInfo.oClientInfo, rc.get_Item(1).lValue)) * cFactor / 100m;

                    rc.MoveNext();
                }
                rc.MoveFirst();
                // The net part is the gross price divided by the weighted factor. Example: 11.42 /
                // 114.2 * 100 = 10.00, so the tax returned is 1.42.
                cPrice2 = cPrice / cValue * 100;
                return (cPrice - cPrice2).gcRound(2);
            }
            else
            {
                // For a net price, each key's share of the price is taxed at that key's rate and
                // rounded separately. Example: 10 split 6 at 19 and 4 at 7 gives 1.14 + 0.28 =
                // 1.42.
                cPrice2 = cPrice;
                while (!rc.EOF)
                {
                    cFactor = 100m / cSum * rc.get_Item(0).cValue;
                    cTax += Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, rc.get_Item(1).lValue, (cPrice / 100m * cFactor), !bPriceIsGross).gcRound(2);
                    rc.MoveNext();
                }
                return cTax;
            }
        }

        /// <summary>
        /// Computes the payment surcharge for a condition from its row in
        /// tdPaymentConditionCountries for the payment address's country. That address is the
        /// cart's payment address, else its main address, else the template customer's address.
        /// Without such a row it returns false with both outputs at 0. cValue is reset but not
        /// otherwise set.
        /// </summary>
        public static bool gbGetPaymentCost(PortalInfo oPortalInfo, ShoppingCart oCart, int lConditionID, ref decimal cPrice, ref decimal cValue)
        {
            int lAddressID;
            string sCountry;
            string sCurrUnit;
            FastRecordset rs;
            decimal cAddPercent;

            cPrice = 0;
            cValue = 0;

            lAddressID = oCart.oMember.get_lProp("PaymentAddressID", 0);
            if (lAddressID == 0)
                lAddressID = oCart.oMember.get_lProp("AddressID", 0);

            if (lAddressID == 0)
            {
                int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
                if (lCustomerID != 0)
                    lAddressID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            }

            sCountry = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Country", "tdAddresses", "AddressID=" + lAddressID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
            rs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "PriceType,Price,CurrUnit,AddPercent", "tdPaymentConditionCountries", "ConditionID=" + lConditionID.ToString() + " AND CountryID=" + sCountry.gsStr2Sql(), "", "", wfEnumDataSources.wfDataSourceClient);
            if (rs.EOF)
                return false;
            cAddPercent = rs[3].cValue;
            // A positive AddPercent makes the surcharge a percentage of the gross cart sum plus
            // shipping. Example: gross 100, shipping 5 and 2 percent give 105 / 100 * 2 = 2.10.
            if (cAddPercent > 0m)
            {
                decimal cShippingCost;
                cShippingCost = 0m;
                int? lOldShopPriceType = null;
                // For the nested shipment calculation the session value PriceType is forced to -1.
                // Afterwards the previous value is restored, or the key is cleared if it did not
                // exist, so the visitor's pricing mode is left as before.
                if (oPortalInfo.oClientInfo.oSessionCache.gbExistsValue("WebPortal", "Shop", "PriceType"))
                    lOldShopPriceType = oPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortal", "Shop", "PriceType", 0);
                oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Shop", "PriceType", -1);
                decimal cValueDummy = 0m;
                gbGetShipmentCost(oPortalInfo, oCart, oCart.oMember.get_sProp("ShipmentCondition", ""), ref cShippingCost, ref cValueDummy);
                if (!lOldShopPriceType.HasValue)
                    oPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Shop", "PriceType");
                else
                    oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Shop", "PriceType", lOldShopPriceType);
                cPrice = ((oCart.oMember.get_cProp("CartSumGross", 0m) + cShippingCost) / 100m) * cAddPercent;
                // In a net-price shop the percentage surcharge is treated as gross and its tax is
                // removed, unrounded here unlike the fixed-price branch.
                if (dorrador.FrontendApp.WebPortal.Shop.ShoppingCartFunctions.gbNetPrices(oPortalInfo))
                {
                    decimal cTax;
                    cTax = gcGetShipmentPaymentTax(oPortalInfo, false, cPrice, true, oCart);
                    cPrice = cPrice - cTax;
                }
            }
            else
            {
                // A fixed price is converted from the row's currency. PriceType marks whether it
                // is gross, and it is adjusted to the shop's net or gross basis the same way as
                // shipment costs.
                sCurrUnit = rs[2].sValue;
                cPrice = gcConvertPriceToCartCurrUnit(oPortalInfo, rs[1].cValue, sCurrUnit);
                if (dorrador.FrontendApp.WebPortal.Shop.ShoppingCartFunctions.gbNetPrices(oPortalInfo))
                {
                    if (rs[0].bValue)
                    {
                        decimal cTax;
                        cTax = gcGetShipmentPaymentTax(oPortalInfo, false, cPrice, rs[0].bValue, oCart);
                        cTax = cTax.gcRound(2);
                        cPrice = cPrice - cTax;
                    }
                }
                else
                {
                    if (!rs[0].bValue)
                    {
                        decimal cTax;
                        cTax = gcGetShipmentPaymentTax(oPortalInfo, false, cPrice, rs[0].bValue, oCart);
                        cTax = cTax.gcRound(2);
                        cPrice = cPrice + cTax;
                    }
                }

            }
            return true;
        }

        public static string gsGetMainCatalogClause(PortalInfo oPortalInfo)
        {
            return msGetMainCatalogClause(oPortalInfo);
        }

        /// <summary>
        /// Builds a WHERE fragment on tdProducts from the current shop's start catalog. By default
        /// a product must belong to a catalog whose tree starts with the start catalog's tree; with
        /// no start catalog the pattern is just %, so any catalog qualifies. If the general
        /// property WebShopSearchWithoutCatalog is set, no clause is returned. With
        /// ShowNoSubCatalogsStart set, only products directly in the start catalog pass.
        /// </summary>
        internal static string msGetMainCatalogClause(PortalInfo oPortalInfo)
        {
            ClientInfo oClientInfo;
            int lShopID;
            string sCatalogTree;
            string sClause;
            bool bShowSubCatalogStart;
            int lStartCatalog;

            oClientInfo = oPortalInfo.oClientInfo;
            lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
            sClause = string.Empty;
            sCatalogTree = string.Empty;
            bShowSubCatalogStart = !DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "ShowNoSubCatalogsStart", "tdWPShops", "ShopID=" + lShopID.ToString(), false, wfEnumDataSources.wfDataSourceClient);
            lStartCatalog = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartCatalog", "tdWPShops", "ShopID=" + lShopID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            if (bShowSubCatalogStart)
            {
                if (lStartCatalog != 0)
                    sCatalogTree = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lStartCatalog.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                sCatalogTree += "%";

                if (GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebShopSearchWithoutCatalog", false) == false)
                    sClause = "EXISTS(SELECT pc.CatalogID " +
                                " FROM tdProductCatalogProducts pcp " +
                                "   INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID " +
                                " WHERE pcp.ProductID=tdProducts.ProductID And pc.CatalogTree like " + sCatalogTree.gsStr2Sql() + ")";
            }
            else
                sClause = "EXISTS(SELECT CatalogID FROM tdProductCatalogProducts pcp WHERE pcp.ProductID=tdProducts.ProductID and pcp.CatalogID=" + lStartCatalog.ToString() + ")";

            return sClause;
        }

        public static string gsGetApprovalClause(PortalInfo oPortalInfo)
        {
            return msGetApprovalClause(oPortalInfo);
        }

        /// <summary>
        /// Builds the product-permission fragment, used only when the portal has UseApprovals set;
        /// otherwise it returns an empty string. Anonymous visitors only get products with
        /// RequiresPermission = 0.
        /// </summary>
        internal static string msGetApprovalClause(PortalInfo oPortalInfo)
        {
            ClientInfo oClientInfo;
            string sClause;
            oClientInfo = oPortalInfo.oClientInfo;
            sClause = string.Empty;
            if (DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "UseApprovals", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString(), false, wfEnumDataSources.wfDataSourceClient))
            {
                int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
                if (lCustomerID == 0 && oPortalInfo.oLogInInfo.lRepresentativeID == 0)
                    return "tdWebshopProducts.RequiresPermission = 0";

                string sClausePOP = string.Empty;
                string sClausePCP = string.Empty;
                string sCustomerGroup;
                if (lCustomerID > 0)
                {
                    sCustomerGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                    sClausePOP = "CA.CustomerID=" + lCustomerID.ToString() + " OR CA.CustomerGroupName=" + sCustomerGroup.gs2Sql();
                }

                if (oPortalInfo.oLogInInfo.lRepresentativeID > 0)
                {
                    string sRepresentativeGroup;
                    sRepresentativeGroup = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "RepresentativeGroup", "tdRepresentatives", "RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                    sClausePOP = sClausePOP.gsClauseOr("CA.RepresentativeID=" + oPortalInfo.oLogInInfo.lRepresentativeID.ToString() + " OR CA.RepresentativeGroupName=" + sRepresentativeGroup.gs2Sql());
                }

                // === Approvals Contactperson ==================================================
                sClause = "((tdWebshopProducts.RequiresPermission = 0) OR (tdWebshopProducts.RequiresPermission = -1 AND " +
                           "((tdWebshopProducts.ProductID IN (SELECT CA.ProductID from tdWebShopProductApprovals CA WHERE CA.ProductID = tdWebshopProducts.ProductID AND (" + sClausePOP + ")))";
                // === Ende Approvals Contactperson ==================================================
                sClause += ")))";

                // The product clause passes products needing no permission, or those approved for
                // the login's customer, representative or their groups. It is ANDed with a catalog
                // condition requiring at least one catalog of the product that is free or approved
                // with ManualRemoved = 0.
                sClausePCP = "EXISTS(SELECT PC.CatalogID " +
                            " FROM tdProductCatalogProducts PCP " +
                            " INNER JOIN tdProductCatalogs PC ON PCP.CatalogID=PC.CatalogID " +
                            " WHERE PCP.ProductID=tdProducts.ProductID AND (PC.RequiresPermission=0 OR (PC.RequiresPermission=-1 AND " +
                                        " ((PC.CatalogID IN  (SELECT CA.CatalogID from tdWebShopCatalogApprovals CA WHERE CA.CatalogID = PC.CatalogID AND (" + sClausePOP + ") AND CA.ManualRemoved = 0))) ))) ";
                sClause = sClause.gsClauseAnd(sClausePCP);
            }

            return sClause;
        }

        /// <summary>
        /// Checks a quantity against the minimum order quantity and the bundle multiple. Returns
        /// false with a translated message in sErrMsg at the first failed check. The quantity is
        /// compared in the product's sales unit, or its base unit if no sales unit is set. A null
        /// unit means that unit already.
        /// </summary>
        public static bool gbCheckProductQuantity(PortalInfo oPortalInfo, int lProductID, int lCustomerID, decimal cQuantity, string sQuantityUnit, bool bCheckSalesMinQuantity, bool bCheckSalesBundleQuantity, ref string sErrMsg)
        {
            sErrMsg = string.Empty;

            string sUnitDesc = string.Empty;
            decimal cSalesMinQuantity = 0m;
            decimal cSalesBundleQuantity = 0m;

            var rsProduct = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "SalesUnit,BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            string sProductBaseUnit = string.IsNullOrEmpty(rsProduct[0].sValue) ? rsProduct[1].sValue : rsProduct[0].sValue;

            if (sQuantityUnit == null)
                sQuantityUnit = sProductBaseUnit;

            // Units are compared case-insensitively, and the quantity is converted only when they
            // differ. Limits in the message are converted back so the user sees them in the unit
            // they entered.
            if (sProductBaseUnit.ToLower() != sQuantityUnit.ToLower())
            {
                ProductUnit.gbConvertUnitToUnit(oPortalInfo.oClientInfo, cQuantity, sQuantityUnit, lProductID, ref cQuantity, string.Empty, sProductBaseUnit);
            }

            // Prüfung Mindestbestellmenge
            if (bCheckSalesMinQuantity)
            {
                // A minimum of 0 or less means no minimum. Below the minimum, $1$ becomes the
                // limit formatted with up to four decimals plus the unit description, and $2$
                // becomes the quoted product description.
                cSalesMinQuantity = gcGetProductMinQuantity(oPortalInfo, lCustomerID, lProductID);
                if (cSalesMinQuantity > 0m)
                {
                    if (cQuantity < cSalesMinQuantity)
                    {
                        sUnitDesc = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "UnitDesc", "tdUnits", "UnitName=" + sQuantityUnit.gs2Sql(), "", wfEnumDataSources.wfDataSourceClient);

                        sErrMsg = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Die Mindestbestellmenge des Artikels $2$ beträgt $1$.", oPortalInfo.sLanguage);
                        if (sProductBaseUnit.ToLower() != sQuantityUnit.ToLower())
                        {
                            ProductUnit.gbConvertUnitToUnit(oPortalInfo.oClientInfo, cSalesMinQuantity, sProductBaseUnit, lProductID, ref cSalesMinQuantity, string.Empty, sQuantityUnit);
                        }

                        sErrMsg = sErrMsg.Replace("$1$", cSalesMinQuantity.ToString("#.####") + " (" + sUnitDesc + ")");
                        sErrMsg = sErrMsg.Replace("$2$", "\"" + gsGetProductDesc(oPortalInfo, lProductID) + "\"");
                        return false;
                    }
                }

            }

            // Prüfung Abnahmemenge
            if (bCheckSalesBundleQuantity)
            {
                // A bundle of 0 disables the check. Any remainder fails. Example: bundle 6 accepts
                // 12 but rejects 14, since 14 % 6 = 2.
                cSalesBundleQuantity = gcGetProductBundleQuantity(oPortalInfo, lProductID);
                if (cSalesBundleQuantity > 0m)
                {
                    if ((cQuantity % cSalesBundleQuantity) != 0)
                    {
                        sUnitDesc = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "UnitDesc", "tdUnits", "UnitName=" + sQuantityUnit.gs2Sql(), "", wfEnumDataSources.wfDataSourceClient);

                        sErrMsg = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Die Bestellmenge des Artikels $2$ muss ein vielfaches von $1$ sein.", oPortalInfo.sLanguage);
                        if (sProductBaseUnit.ToLower() != sQuantityUnit.ToLower())
                        {
                            ProductUnit.gbConvertUnitToUnit(oPortalInfo.oClientInfo, cSalesBundleQuantity, sProductBaseUnit, lProductID, ref cSalesBundleQuantity, string.Empty, sQuantityUnit);
                        }

                        sErrMsg = sErrMsg.Replace("$1$", cSalesBundleQuantity.ToString("#.####") + " (" + sUnitDesc + ")");
                        sErrMsg = sErrMsg.Replace("$2$", "\"" + gsGetProductDesc(oPortalInfo, lProductID) + "\"");
                        return false;
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// Returns the web description in the portal language, else Name1, else the product number.
        /// Returns an empty string for an unknown product.
        /// </summary>
        public static string gsGetProductDesc(PortalInfo oPortalInfo, int lProductID)
        {
            string sDesc = string.Empty;
            var rs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "D.WebDescription,P.Name1,P.ProductNumber", "tdProducts P LEFT JOIN tdWebShopProductDesc D ON D.ProductID=P.ProductID AND D.Language=" + oPortalInfo.sLanguage.gs2Sql(), "P.ProductID=" + lProductID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            if (!rs.EOF)
            {
                sDesc = rs[0].sValue;
                if (string.IsNullOrEmpty(sDesc))
                    sDesc = rs[1].sValue;
                if (string.IsNullOrEmpty(sDesc))
                    sDesc = rs[2].sValue;
            }
            return sDesc;
        }

        /// <summary>
        /// Returns the product's SalesBundleQuantity; 0 means no bundle rule.
        /// </summary>
        public static decimal gcGetProductBundleQuantity(PortalInfo oPortalInfo, int lProductID)
        {
            decimal cSalesBundleQuantity;
            cSalesBundleQuantity = DataMethods.gcGetDBValue(oPortalInfo.oClientInfo, "SalesBundleQuantity", "tdProducts", "ProductID=" + lProductID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

            return cSalesBundleQuantity;
        }

        public static decimal gcGetProductMinQuantity(PortalInfo oPortalInfo, int lCustomerID, int lProductID)
        {
            decimal cSalesMinQuantity;
            cSalesMinQuantity = 0m;
            // Product 0 has no minimum. A customer-specific minimum from tdProductCustomers is
            // used only for a positive customer ID.
            if (lProductID == 0)
                return cSalesMinQuantity;

            //  Mindestbestellmenge Kunde-Artikel
            if (lCustomerID > 0)
                cSalesMinQuantity = DataMethods.gcGetDBValue(oPortalInfo.oClientInfo, "CustSalesMinQuantity", "tdProductCustomers", "ProductID=" + lProductID.ToString() + " AND CustomerID=" + lCustomerID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

            //  Mindestbestellmenge Artikel     
            if (cSalesMinQuantity == 0m)
                cSalesMinQuantity = DataMethods.gcGetDBValue(oPortalInfo.oClientInfo, "SalesMinQuantity", "tdProducts", "ProductID=" + lProductID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            // The product's general minimum applies whenever the customer-specific value is 0 or
            // missing.
            return cSalesMinQuantity;
        }

        /// <summary>
        /// Sums quantity times unit weight over all cart positions. Each quantity is converted to
        /// the product's base unit, and each weight is converted with WeightUnits.gcConvertToKg.
        /// Example: 3 pieces at 0.5 give 1.5. How combination products are weighed depends on the
        /// general property WebportalShop_CalcCombinationsWeight.
        /// </summary>
        public static decimal gcGetShoppingCartWeight(PortalInfo oPortalInfo, ShoppingCart oCart)
        {
            FastRecordset rs;
            FastRecordset rsProduct;
            decimal cWeight;
            cWeight = 0m;
            var combinationCalcType = DataTypeFunctions.glCInt(GeneralProperties.gsGetGeneralPropertyCache(oPortalInfo.oClientInfo, "WebportalShop_CalcCombinationsWeight", 0));
            rs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "ProductID,Quantity,Unit,VariantID", "tdWPShoppingCartPos", "ShoppingCartID=" + oCart.oMember.get_lProp("ShoppingCartID", 0).ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                rsProduct = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "ProductWeight,WeightUnit,ProductType, ProductNetWeight", "tdProducts", "ProductID=" + rs[0].lValue.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
                decimal cQuantity = rs[1].cValue;
                decimal cProductWeight;
                ProductUnit.gbConvertToBaseUnit(oPortalInfo.oClientInfo, cQuantity, rs[2].sValue, rs[0].lValue, ref cQuantity);
                cProductWeight = 0m;
                if (!rsProduct.EOF)
                {
                    // For non-combination products, or calculation type 0, a unit weight is looked
                    // up. The first non-zero of variant weight, variant net weight, product weight
                    // and product net weight is used. A variant weight is converted using the
                    // product's WeightUnit.
                    if (combinationCalcType == 0 || !(rsProduct[2].lValue == mlProductTypeCombination))
                    // 0 => nur den Variantenartikel selber wiegen, 
                    // sonst => auch Variante der Bestandteile beachten
                    {
                        if (rs[3].lValue > 0)
                        {
                            cProductWeight = DataMethods.gcGetDBValuePQ(oPortalInfo.oClientInfo, "VariantWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", rs[3].lValue), 0m, wfEnumDataSources.wfDataSourceClient);
                            if (cProductWeight == 0m)
                                cProductWeight = DataMethods.gcGetDBValuePQ(oPortalInfo.oClientInfo, "VariantNetWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", rs[3].lValue), 0m, wfEnumDataSources.wfDataSourceClient);
                        }

                        if (cProductWeight == 0)
                            cProductWeight = rsProduct[0].cValue;
                        if (cProductWeight == 0)
                            cProductWeight = rsProduct[3].cValue;

                        cProductWeight = WeightUnits.gcConvertToKg(oPortalInfo.oClientInfo, cProductWeight, rsProduct[1].sValue);
                    }
                    else if (combinationCalcType == -1)
                        cProductWeight = ProductFunctions.gcCalcCombinationsWeight(oPortalInfo.oClientInfo, rs[0].lValue, combinationCalcType);
                    else if (combinationCalcType == 2)
                    {
                        // Type -1 weighs a combination only by its components. Type 2 adds the
                        // components to the combination's own weight. Any other type gives a
                        // combination weight 0. A product missing from tdProducts also weighs 0.
                        if (rs[3].lValue > 0)
                        {
                            cProductWeight = DataMethods.gcGetDBValuePQ(oPortalInfo.oClientInfo, "VariantWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", rs[3].lValue), 0m, wfEnumDataSources.wfDataSourceClient);
                            if (cProductWeight == 0m)
                                cProductWeight = DataMethods.gcGetDBValuePQ(oPortalInfo.oClientInfo, "VariantNetWeight", "tdProductVariants", "VariantID=@VariantID", new QueryParams("VariantID", rs[3].lValue), 0m, wfEnumDataSources.wfDataSourceClient);
                        }

                        if (cProductWeight == 0)
                            cProductWeight = rsProduct[0].cValue;
                        if (cProductWeight == 0)
                            cProductWeight = rsProduct[3].cValue;

                        cProductWeight = WeightUnits.gcConvertToKg(oPortalInfo.oClientInfo, cProductWeight, rsProduct[1].sValue);
                        cProductWeight += ProductFunctions.gcCalcCombinationsWeight(oPortalInfo.oClientInfo, rs[0].lValue, combinationCalcType);
                    }
                }

                cWeight += cQuantity * cProductWeight;
                rs.MoveNext();
            }

            return cWeight;
        }


        /// <summary>
        /// Returns the product used for a shipment-cost position. The order is: the condition's
        /// ShipmentCondProductID, then the general property WebportalShop_ShipmentCondProductID,
        /// then Sales_ManualPosProduct. If none is set, a system event is logged and 0 returned. An
        /// empty condition name returns 0 without logging.
        /// </summary>
        public static int glGetShipmentProduct(PortalInfo oPortalInfo, string sShipmentCondName)
        {
            int lProductID;
            ClientInfo oClientInfo;
            oClientInfo = oPortalInfo.oClientInfo;
            if (sShipmentCondName.bIsNullOrEmpty())
                return 0;
            // Versandkostenposition gem. Versandart
            lProductID = DataMethods.glGetDBValue(oClientInfo, "ShipmentCondProductID", "tdShipmentConditions", "ShipmentCondName=" + sShipmentCondName.gsStr2Sql(), 0, wfEnumDataSources.wfDataSourceClient);
            if (lProductID != 0)
                return lProductID;

            // Versandkostenposition gem. Generaleigenschaft WebportalShop_ShipmentCondProductID
            lProductID = GeneralProperties.glGetGeneralProperty(oClientInfo, "WebportalShop_ShipmentCondProductID");
            if (lProductID != 0)
                return lProductID;

            // Versandkostenposition gem. Generaleigenschaft Sales_ManualPosProduct
            lProductID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Sales_ManualPosProduct");
            if (lProductID != 0)
                return lProductID;

            oClientInfo.LogSysEvent("Webportal: Versandkostenposition nicht hinterlegt. " + oPortalInfo.lPortalID.ToString());
            return 0;

        }

        /// <summary>
        /// Same fallback chain as glGetShipmentProduct for payment-cost positions, keyed by the
        /// payment condition. Condition 0 returns 0 without logging.
        /// </summary>
        public static int glGetPaymentProduct(PortalInfo oPortalInfo, int lConditionID)
        {
            int lProductID;
            ClientInfo oClientInfo;
            oClientInfo = oPortalInfo.oClientInfo;
            if (lConditionID == 0)
                return 0;
            // Zahlungskostenposition gem. Zahlungsbedingung
            lProductID = DataMethods.glGetDBValue(oClientInfo, "PaymentCondProductID", "tdPaymentConditions", "ConditionID=" + lConditionID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            if (lProductID != 0)
                return lProductID;

            // Zahlungskostenposition gem. Generaleigenschaft WebportalShop_PaymentCondProductID
            lProductID = GeneralProperties.glGetGeneralProperty(oClientInfo, "WebportalShop_PaymentCondProductID");
            if (lProductID != 0)
                return lProductID;

            // Zahlungskostenposition gem. Generaleigenschaft Sales_ManualPosProduct
            lProductID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Sales_ManualPosProduct");
            if (lProductID != 0)
                return lProductID;

            oClientInfo.LogSysEvent("Webportal: Zahlungskostenposition nicht hinterlegt. " + oPortalInfo.lPortalID.ToString());
            return 0;

        }

        /// <summary>
        /// Appends to sDocumentID, comma-separated, the document referenced (TypeID 50) by each
        /// cart position that carries both a sale coupon number and a layout. A comma is inserted
        /// only when the string is already non-empty. Example: "5" becomes "5,17,23". A position
        /// without a reference appends 0.
        /// </summary>
        public static void gAddSaleCouponDocuments(PortalInfo oPortalInfo, int lCartID, ref string sDocumentID)
        {
            var recCartPos = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*", "tdWPShoppingCartPos",
                                        "ShoppingCartID=" + lCartID.ToString() + " AND SaleCouponNumberID > 0 and SaleCouponLayoutID > 0", "", "", wfEnumDataSources.wfDataSourceClient);
            while (!recCartPos.EOF)
            {
                var lDocID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "DocumentID", "tdDocumentReferences", "TypeID=50 AND ReferenceID =" + recCartPos.get_Item("PosID").lValue.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                if (string.IsNullOrEmpty(sDocumentID) == false)
                    sDocumentID += ",";
                sDocumentID += lDocID.ToString();

                recCartPos.MoveNext();
            }
        }

    }
    
}
