/*
 * Writes an inline script that rounds a quantity input up to a multiple of the product's sales
 * bundle quantity. bDraw finds the input's id and the product in one of two ways: from a
 * form-input element and the shopping cart position, or from an add-to-cart element and the
 * ProductID parameter. It then reads SalesBundleQuantity and writes a change handler for that
 * input. If either element ID, the product or the input name is missing, or the bundle quantity is
 * zero, it returns true and writes nothing.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using SYSM = dorrador.Sys.Main;
using DAT = dorrador.Sys.Data.DataMethods;
using UT = dorrador.FrontendApp.WebPortal.Base.Toolfunctions;


namespace dorrador.FrontendApp.WebPortal.Elements.Shop;
public class ProductBundleCalculator : WebPortal.Base.WPElement {
    public override bool bDraw(FastString osHTML) {
        bool bln = bReadProps();
        if (!bln) {
            return false;
        }

        int lFormInputElementID = oProps.get_lProp("FormInputElementID");
        int lAddToCartElementID = oProps.get_lProp("AddToCartElementID");
        if (lAddToCartElementID == 0 && lFormInputElementID == 0) {
            return true;
        }

        string sInputId = string.Empty;
        int lProductID = 0;
        // A form-input element takes precedence: its element name is the input id, and the product
        // comes from the cart position in ShoppingCartPosID. Otherwise the input is the
        // add-to-cart element's name with an _Input suffix.
        if (lFormInputElementID > 0) {
            sInputId = DAT.gsGetDBValue(moPortalInfo.oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lFormInputElementID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            lProductID = DAT.glGetDBValue(moPortalInfo.oClientInfo, "ProductID", "tdWPShoppingCartPos", "PosID=" + UT.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID").ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        } else {
            lProductID = UT.glGetWebPortalParam(moPortalInfo, "ProductID");
            sInputId = DAT.gsGetDBValue(moPortalInfo.oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lAddToCartElementID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + "_Input";
        }

        if (lProductID == 0 || string.IsNullOrEmpty(sInputId)) {
            return true;
        }

        decimal bundleQuantity = DAT.gcGetDBValue(moPortalInfo.oClientInfo, "SalesBundleQuantity", "tdProducts", "ProductID=" + lProductID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (bundleQuantity == decimal.Zero)
            return true;

        string sInfoMessage = base.gsGetShortText("InfoMessage");
        // The $1 placeholder in the message is replaced with the bundle quantity.
        sInfoMessage = sInfoMessage.Replace("$1", bundleQuantity.ToString());
        osHTML.bAppend("<script> (function() {");
        // The handler looks for the input inside the parent of the script tag that is running, so
        // it only targets the input rendered next to this script.
        osHTML.bAppend(" var scriptParent = document.scripts[document.scripts.length - 1].parentNode;");
        osHTML.bAppend(" scriptParent.querySelector('#" + sInputId + "').addEventListener('change', function(e) { ");
        // Formats 1.1 with one decimal and takes the second character, which is the decimal
        // separator the formatter uses, e.g. "," from "1,1".
        var sep = 1.1M.gsFormatNumber(1).Substring(1, 1);
        osHTML.bAppend(" var newValue =  e.currentTarget.value;  ");
        // Commas become dots so that parseFloat can read input typed with a comma as the decimal
        // mark.
        osHTML.bAppend(" newValue = newValue.replace(/,/g, '.'); ");
        osHTML.bAppend(" newValue = parseFloat(newValue); ");
        osHTML.bAppend(" if(newValue > 0) { ");
        // The server's text for the bundle quantity has its decimal separator turned into a dot
        // before parsing.
        osHTML.bAppend(" var bundleQuantity = parseFloat('" + bundleQuantity.ToString() + "'.replace(/" + sep + "/g, '.')); ");
        osHTML.bAppend(" var overheadQuantity = newValue % bundleQuantity; ");
        osHTML.bAppend(" if(overheadQuantity > 0) {");
        // Rounds up to the next multiple. With bundle 6 and input 13 the remainder is 1 and
        // ceil(13/6) is 3, so the value becomes 18. Multiplying by 10000000, rounding and dividing
        // again trims floating-point noise from the quotient.
        osHTML.bAppend(" newValue = bundleQuantity * Math.round(Math.ceil(newValue / bundleQuantity) * 10000000) / 10000000;  ");
        osHTML.bAppend(" e.currentTarget.value = newValue.toString().replace('.','" + sep + "'); ");
        // The alert is deferred with setTimeout, so it runs after the change handler has returned.
        if (!string.IsNullOrEmpty(sInfoMessage)) osHTML.bAppend(" window.setTimeout(function() { alert('" + sInfoMessage + "'); },1); } ");
        // Zero, negative or unreadable input is reset to 0.
        osHTML.bAppend(" } else { e.currentTarget.value = 0; } ");
        osHTML.bAppend(" }, false); }()); </script>");
        return true;


    }


    public override bool bOnInsertNewElement(ClientInfo oClientInfo) {
        // Stores the default translatable info message, with $1 as the placeholder for the bundle
        // quantity.
        WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "InfoMessage", "Es ist nur ein Vielfaches der Menge $1 erlaubt! Ihre Eingabe wurde aufgerundet.", false);
        return true;
    }
}
