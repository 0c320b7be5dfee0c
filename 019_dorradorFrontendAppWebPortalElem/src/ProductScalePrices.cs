/*
 * Builds an HTML table of a product's quantity-scale prices. It reads its display options, splits
 * the product's semicolon-separated scale quantities and works out one rounded price per distinct
 * quantity, with an optional percentage discount. Quantities that share a price are collapsed to
 * the smallest one. Optionally only the first or last scale is kept. Each remaining quantity
 * becomes a row whose label and price cells come from templates with $1 to $4 placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class ProductScalePrices : WPElement
    {
        private class ScalePrice
        {
            public decimal cQuantity { get; set; }
            public decimal cPrice { get; set; }
        }

        /// <summary>
        /// Returns false only when the properties cannot be read. A product with no scale
        /// quantities returns true and writes nothing.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!this.bReadProps())
                return false;

            var sClassTable = Toolfunctions.gsGetClassName(this.oProps, "Table");
            var sClassTR = Toolfunctions.gsGetClassName(this.oProps, "Row");
            var sClassLabel = Toolfunctions.gsGetClassName(this.oProps, "Label");
            var sClassPrice = Toolfunctions.gsGetClassName(this.oProps, "Price");
            var bSkipFirstEntry = this.oProps.get_bProp("SkipFirstEntry", false);
            var bDontDrawTableTag = this.oProps.get_bProp("DontDrawTableTag", false);
            var bUseDiscounts = this.oProps.get_bProp("UseDiscounts", false);
            var iDrawSubScale = this.oProps.get_lProp("DrawSubScale", 0);

            var lProductID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "ProductID");
            // The variant ID is taken from the portal parameters only when UseVariants is set.
            // Otherwise it is 0, and that 0 is passed to every product lookup below.
            var lVariantID = this.oProps.get_bProp("UseVariants", false)
                ? Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "VariantID")
                : 0;
            var sScaleQuantities =
                ProductFunctions.gsGetProductScaleQuantities(this.moPortalInfo, lProductID, lVariantID);
            sScaleQuantities =
                ProductFunctions.gsGetProductScaleQuantities(this.moPortalInfo, lProductID, lVariantID);

            if (string.IsNullOrEmpty(sScaleQuantities))
                return true;

            var sLabelTemplate = this.gsGetShortText("LabelTemplate");
            var sPriceTemplate = this.gsGetShortText("PriceTemplate");

            if (string.IsNullOrWhiteSpace(sLabelTemplate))
                sLabelTemplate = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "ab",
                                     this.moPortalInfo.sLanguage) + " $1 $2";
            if (string.IsNullOrWhiteSpace(sPriceTemplate))
                sPriceTemplate = "$1 $2";

            var oScalePrices = new List<ScalePrice>();
            // Two decimals are used when no currency unit is found. Otherwise the currency's
            // CurrDecimals value is used for the price column.
            var iCurrDecimals = 2;
            var sCurrUnit = ShoppingCartFunctions.gsGetCurrUnit(this.moPortalInfo);
            if (!string.IsNullOrEmpty(sCurrUnit))
                iCurrDecimals = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "CurrDecimals",
                    "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql());

            // Any entry that converts to 0 is treated as quantity 1, or dropped when
            // SkipFirstEntry is set. This applies to every zero entry, not only the first.
            foreach (var sQuantity in sScaleQuantities.Split(';'))
            {
                var cQuantity = DataTypeFunctions.gcCCur(sQuantity);
                if (cQuantity == 0)
                {
                    if (bSkipFirstEntry)
                        continue;
                    cQuantity = 1;
                }

                // Repeated quantities are priced once. For example, "0;1;10" without
                // SkipFirstEntry yields 1 twice, and the second 1 is ignored.
                if (!oScalePrices.Exists(x => x.cQuantity == cQuantity))
                {
                    var cPrice = ProductFunctions.gcGetProductPrice(this.moPortalInfo, lProductID, lVariantID,
                        cQuantity);

                    if (bUseDiscounts)
                    {
                        var cDiscount = ProductFunctions.gcGetProductDiscount(this.moPortalInfo, lProductID,
                            lVariantID, cQuantity);
                        // The discount is a percentage, so a price of 20 with a discount of 10
                        // becomes 20 * 90 / 100 = 18, and is then cash-rounded.
                        cPrice = cPrice * (100 - cDiscount) / 100;
                    }

                    cPrice = Currencies.gcCurrRoundCash(this.moPortalInfo.oClientInfo, cPrice, sCurrUnit);

                    oScalePrices.Add(new ScalePrice { cQuantity = cQuantity, cPrice = cPrice });
                }
            }

            // GroupBy keeps the order of first appearance. For quantities 1, 5, 10 priced 10, 10,
            // 8, the list holds 1 and 10, so a row appears only where the price changes.
            var oMin = oScalePrices.GroupBy(x => x.cPrice).Select(y => y.Min(k => k.cQuantity)).ToList();

            // Despite its name, this holds a quantity. Mode 1 keeps the first computed scale and
            // mode 2 the last. If the last scale shares its price with an earlier one, it is not
            // in oMin and no row is drawn.
            decimal? cSingleScalePrice = null;
            if (iDrawSubScale == 1)
            {
                cSingleScalePrice = oScalePrices.First().cQuantity;
            }
            else if (iDrawSubScale == 2)
            {
                cSingleScalePrice = oScalePrices.Last().cQuantity;
            }

            // $2 in the label becomes the description of the product's base unit, and $2 in the
            // price becomes the currency unit.
            var sUnitDesc = DataMethods.gsGetDBValueCache(this.moPortalInfo.oClientInfo, "U.UnitDesc",
                "tdProducts P INNER JOIN tdUnits U ON U.UnitName = P.BaseUnit", "P.ProductID=" + lProductID);
            sLabelTemplate = sLabelTemplate.Replace("$2", sUnitDesc);
            sPriceTemplate = sPriceTemplate.Replace("$2", sCurrUnit);

            // The currency record is read only when the template uses $3 or $4. Column 0
            // (CurrSign) fills $3 and column 1 (CurrDesc) fills $4.
            if (sPriceTemplate.Contains("$3") || sPriceTemplate.Contains("$4"))
            {
                var oRSCurr = DataMethods.gfrsGetFastRecordsetCache(this.moPortalInfo.oClientInfo, "CurrSign, CurrDesc",
                    "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql());
                sPriceTemplate = sPriceTemplate.Replace("$3", oRSCurr[0].sValue);
                sPriceTemplate = sPriceTemplate.Replace("$4", oRSCurr[1].sValue);
            }

            // When the table tag is omitted, each row gets its own id of element name, underscore
            // and quantity, such as "Name_10".
            if (!bDontDrawTableTag)
            {
                osHTML.bAppend("<table id=\"" + this.sElementName + "\" ");
                if (!string.IsNullOrWhiteSpace(sClassTable))
                    osHTML.bAppend(" class=\"" + sClassTable + "\" ");
                osHTML.bAppend(">");
            }

            foreach (var cQuant in oMin)
            {
                if (cSingleScalePrice != null && cQuant != cSingleScalePrice.Value)
                    continue;

                var cPrice = oScalePrices.First(x => x.cQuantity == cQuant).cPrice;

                osHTML.bAppend("<tr ");
                if (bDontDrawTableTag)
                {
                    osHTML.bAppend(" id=\"" + this.sElementName + "_" + cQuant + "\" ");
                }

                if (!string.IsNullOrWhiteSpace(sClassTR))
                    osHTML.bAppend(" class=\"" + sClassTR + "\" ");
                osHTML.bAppend(">");

                osHTML.bAppend("<td ");
                if (!string.IsNullOrWhiteSpace(sClassLabel))
                    osHTML.bAppend(" class=\"" + sClassLabel + "\" ");
                osHTML.bAppend(">");
                // The quantity uses the decimal's default ToString format, while the price is
                // formatted with the currency's decimal count.
                osHTML.bAppend(sLabelTemplate.Replace("$1", cQuant.ToString()));
                osHTML.bAppend("</td>");

                osHTML.bAppend("<td ");
                if (!string.IsNullOrWhiteSpace(sClassPrice))
                    osHTML.bAppend(" class=\"" + sClassPrice + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sPriceTemplate.Replace("$1", cPrice.gsFormatNumber(iCurrDecimals)));
                osHTML.bAppend("</td>");

                osHTML.bAppend("</tr>");
            }

            if (!bDontDrawTableTag)
                osHTML.bAppend("</table>");
            return true;
        }

        /// <summary>
        /// Seeds new elements with default label and price templates, so a fresh element shows text
        /// before anyone edits it.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "LabelTemplate",
                "ab $1 $2");
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "PriceTemplate",
                "$1 $2");
            return true;
        }
    }
}
