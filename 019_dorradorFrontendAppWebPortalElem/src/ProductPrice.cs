/*
 * Renders a product's current price and, optionally, a comparison old price, each piece written as
 * a label-tag element inside one wrapper tag. The current price is the product or variant price
 * with the product discount applied, rounded to 2 decimals or to the currency's CurrDecimals. The
 * old price comes either from the shop's OldPriceListID price list or from a second price lookup
 * made while a session-cache flag is set, and ShowOldPrice decides whether it appears. mAddText
 * writes each piece with an optional id and class.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Shop;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class ProductPrice : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (bReadProps() == false) return false;


            //Felder
            string htmlTag = oProps.get_sProp("HTMLTag", "");
            string labelTag = oProps.get_sProp("LabelTag", "");
            bool addBR = oProps.get_bProp("AddBR", false);
            int showOldPrice = oProps.get_lProp("ShowOldPrice", 0);
            int oldPriceOrigin = oProps.get_lProp("OldPriceOrigin", 0);
            bool bNoID = oProps.get_bProp("NoID", false);
            bool hidePreFieldOnVariant = oProps.get_bProp("HidePreFieldOnVariant", false);
            bool withVariants = oProps.get_bProp("WithVariants", false);
            bool noDiscount = oProps.get_bProp("NoDiscount", false);

            string wpFormatOldPrice = oProps.get_sProp("WPFormatOldPriceExt", "");
            if (wpFormatOldPrice.bIsNullOrEmpty()) wpFormatOldPrice = oProps.get_sProp("ClassOldPrice", ""); // deprecated

            string wpFormatOldPricePre = oProps.get_sProp("WPFormatOldPricePreExt", "");
            if (wpFormatOldPricePre.bIsNullOrEmpty()) wpFormatOldPricePre = oProps.get_sProp("ClassOldPricePre", ""); // deprecated

            string wpFormatOldPricePost = oProps.get_sProp("WPFormatOldPricePostExt", "");
            if (wpFormatOldPricePost.bIsNullOrEmpty()) wpFormatOldPricePost = oProps.get_sProp("ClassOldPricePost", ""); // deprecated

            string wpFormatPrice = oProps.get_sProp("WPFormatPriceExt", "");
            if (wpFormatPrice.bIsNullOrEmpty()) wpFormatPrice = oProps.get_sProp("ClassPrice", ""); // deprecated

            string wpFormatPricePre = oProps.get_sProp("WPFormatPricePreExt", "");
            if (wpFormatPricePre.bIsNullOrEmpty()) wpFormatPricePre = oProps.get_sProp("ClassPricePre", ""); // deprecated

            string wpFormatPricePost = oProps.get_sProp("WPFormatPricePostExt", "");
            if (wpFormatPricePost.bIsNullOrEmpty()) wpFormatPricePost = oProps.get_sProp("ClassPricePost", ""); // deprecated

            //Setzen,falls nicht definiert
            if (labelTag.bIsNullOrEmpty()) labelTag = moPortalInfo.sLabelTag;

            int intShopID = ShopFunctions.glGetCurrentShopID(moPortalInfo);
            // The shop's old price list ID, 0 when none is set; besides feeding OldPriceOrigin 0
            // it also allows ShowOldPrice 2.
            int intPriceListID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OldPriceListID", "tdWPShops", "ShopID=" + intShopID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int intProID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
            int intVarID = 0;
            if (withVariants)
                intVarID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID");
            // An invalid product/variant pair falls back to variant 0, so the product price is
            // shown instead.
            if (intVarID > 0 && !DataMethods.gbDBExists(moPortalInfo.oClientInfo, "ProductID", "tdProductVariants", "ProductID=" + intProID.ToString() + " AND VariantID=" + intVarID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) intVarID = 0;

            int intDecimals = 2;
            // With UseCurrencyDecimals, the currency's CurrDecimals replaces the default 2; the
            // lookup's default of 0 applies when no tdCurrencies row matches.
            if (oProps.get_bProp("UseCurrencyDecimals", false))
            {
                var currUnit = ShoppingCartFunctions.gsGetCurrUnit(moPortalInfo);
                if (!string.IsNullOrEmpty(currUnit))
                    intDecimals = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "CurrDecimals", "tdCurrencies", $"CurrUnit={currUnit.gs2Sql()}", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            decimal dPrice, dOldPrice;
            // The price is rounded before and after the percentage discount; e.g. 19.999 at 2
            // decimals becomes 20.00, and a discount of 10 gives 20.00 * 90 / 100 = 18.00.
            dPrice = ProductFunctions.gcGetProductPrice(moPortalInfo, intProID, intVarID);
            dPrice = DataTypeFunctions.gcRound(dPrice, intDecimals);
            var discount = ProductFunctions.gcGetProductDiscount(moPortalInfo, intProID, intVarID);
            dPrice = dPrice * (100 - discount) / 100;
            dPrice = DataTypeFunctions.gcRound(dPrice, intDecimals);

            switch (oldPriceOrigin)
            {
                // OldPriceOrigin 0 reads the shop's old price list and leaves the old price at 0
                // when the shop has none.
                case 0:
                    if (intPriceListID > 0)
                        dOldPrice = DataTypeFunctions.gcRound(ProductFunctions.gcGetProductPriceListPrice(moPortalInfo, intProID, intVarID, intPriceListID), intDecimals);
                    else
                        dOldPrice = 0;
                    break;
                case 1:
                    // OldPriceOrigin 1 sets IgnoreActionPriceList in the session cache only around
                    // this second price lookup and clears it straight after, so the flag is gone
                    // before any later lookup.
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("B2B", "ShopProductPrice", "IgnoreActionPriceList", -1);
                    dOldPrice = DataTypeFunctions.gcRound(ProductFunctions.gcGetProductPrice(moPortalInfo, intProID, intVarID, 1m, "", true), intDecimals);
                    moPortalInfo.oClientInfo.oSessionCache.gbClearValue("B2B", "ShopProductPrice", "IgnoreActionPriceList");
                    break;
                default:
                    dOldPrice = 0;
                    break;
            }
            // The discount also reduces the old price unless NoDiscount is set; e.g. an old price
            // of 25.00 with a discount of 10 shows 22.50, while an old price of 0 is left
            // untouched.
            if (dOldPrice > 0)
            {
                if(!noDiscount)
                    dOldPrice = dOldPrice * (100 - discount) / 100;
                dOldPrice = DataTypeFunctions.gcRound(dOldPrice, intDecimals);
            }

            bool isOldPriceToDraw = false;
            // ShowOldPrice 0 never shows the old price, 1 shows it whenever it is above 0, 2 only
            // when the current price is lower and an old-price source exists; any other value
            // shows nothing.
            switch (showOldPrice)
            {
                case 0: isOldPriceToDraw = false; break;
                case 1: isOldPriceToDraw = (dOldPrice > 0); break;
                case 2:
                    if (intPriceListID > 0 || oldPriceOrigin == 1) isOldPriceToDraw = (dPrice < dOldPrice); break;
            }

            string strText;
            // Without an HTMLTag the wrapper is a span, and its id is the element name unless NoID
            // is set.
            if (String.IsNullOrEmpty(htmlTag)) htmlTag = "span";
            osHTML.bAppend("<" + htmlTag);
            if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "\" ");
            osHTML.bAppend(">");
            if (isOldPriceToDraw)
            {
                // Pre texts are hidden only for a valid variant with HidePreFieldOnVariant set;
                // post texts are always written when they have a value.
                if ((intVarID > 0 && !hidePreFieldOnVariant) || intVarID <= 0)
                {
                    strText = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "OldPricePre");
                    // Pre and post pieces use their own class when set, otherwise the main
                    // old-price class.
                    if (!string.IsNullOrEmpty(strText)) mAddText(ref osHTML, labelTag, sElementName + "_OldPricePre", strText, (string.IsNullOrEmpty(wpFormatOldPricePre) ? wpFormatOldPrice : wpFormatOldPricePre), bNoID);
                }
                strText = DataTypeFunctions.gsFormatNumber(dOldPrice, intDecimals);
                if (!string.IsNullOrEmpty(strText)) mAddText(ref osHTML, labelTag, sElementName + "_OldPrice", strText, wpFormatOldPrice, bNoID);
                strText = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "OldPricePost");
                if (!string.IsNullOrEmpty(strText)) mAddText(ref osHTML, labelTag, sElementName + "_OldPricePost", strText, (string.IsNullOrEmpty(wpFormatOldPricePost) ? wpFormatOldPrice : wpFormatOldPricePost), bNoID);
            }
            if ((intVarID > 0 && !hidePreFieldOnVariant) || intVarID <= 0)
            {
                strText = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "PricePre");
                if (!string.IsNullOrEmpty(strText)) mAddText(ref osHTML, labelTag, sElementName + "_PricePre", strText, (string.IsNullOrEmpty(wpFormatPricePre) ? wpFormatPrice : wpFormatPricePre), bNoID);
            }
            // The price is formatted with the same decimal count it was rounded to, so 18 at 2
            // decimals is written with two decimal places.
            strText = DataTypeFunctions.gsFormatNumber(dPrice, intDecimals);
            if (!string.IsNullOrEmpty(strText)) mAddText(ref osHTML, labelTag, sElementName + "_Price", strText, wpFormatPrice, bNoID);
            strText = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "PricePost");
            if (!string.IsNullOrEmpty(strText)) mAddText(ref osHTML, labelTag, sElementName + "_PricePost", strText, (string.IsNullOrEmpty(wpFormatPricePost) ? wpFormatPrice : wpFormatPricePost), bNoID);
            osHTML.bAppend("</" + htmlTag + ">");

            // The optional line break follows the closing wrapper tag.
            if (addBR) osHTML.bAppend("<BR>");

            return true;
        }

        /// <summary>
        /// Writes one piece as a sLabelTag element, adding the id only when bNoID is false and the
        /// class only when it is non-empty; sText is appended exactly as given.
        /// </summary>
        private void mAddText(ref FastString osHTML, string sLabelTag, string sLabelID, string sText, string sClass, bool bNoID)
        {
            osHTML.bAppend("<" + sLabelTag);
            if (!bNoID) osHTML.bAppend(" id=\"" + sLabelID + "\" ");
            if (!String.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(sText);
            osHTML.bAppend("</" + sLabelTag + ">");
        }

    }
}
