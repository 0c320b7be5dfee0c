/*
 * Renders one select, named VariantID, listing the product's main variants ordered by description,
 * with variant IDs as option values. Only variants that aren't expired, aren't hidden in the
 * webshop and pass a count test on their dimension combinations are listed. A product without
 * mandatory dimensions gets no select, at most a script that hides the price pre-text. When price,
 * image or update-panel elements are configured, an onchange script calls the matching client
 * functions with the process page URL, and in some cases the same script is also run shortly after
 * load. With UseDefaultVariante, the variant that matches the product's default dimension values
 * is preselected.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Stock.StockVariants;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class VariantsCombo : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!this.bReadProps())
                return false;

            // Without a ProductID parameter nothing is drawn and the call still succeeds.
            int lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");

            if (lProductID == 0)
                return true;


          

            string strFormat = this.oProps.get_sProp("WPFormatExt", "");
            // The price and image elements are configured by ID and looked up in tdWPElements by
            // element name, because the client script addresses them by name.
            int lPriceElementID = this.oProps.get_lProp("PreisElementID", 0);
            int lProductImageElementID = this.oProps.get_lProp("ProductImageID", 0);


            ClientInfo oClientInfo = this.moPortalInfo.oClientInfo;

            string strPriceCtrlName = "";
            if (lPriceElementID > 0)
                strPriceCtrlName = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lPriceElementID.ToString());

            string strImageCtrlName = "";
            if (lProductImageElementID > 0)
                strImageCtrlName = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lProductImageElementID.ToString());

            bool bSetDefaultVariant = this.oProps.get_bProp("UseDefaultVariante", false);

            string sUpdatePanalId = this.oProps.get_sProp("UpdatePanelElements", "");

            // -1 hides the price pre-text; it is passed unquoted to the price update and hide
            // calls.
            int lUpdatePricePreText = 0;
            if (this.oProps.get_bProp("HidePrePriceText", false))
                lUpdatePricePreText = -1;

            if (string.IsNullOrEmpty(strFormat))
                strFormat = this.oProps.get_sProp("Class", "");

            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductImgVariantID", 0);

            string strInitScriptURL = oClientInfo.sWebPageRoot +
              "/ie50/webportal/ElementTypes/Shop/VariantDimensionsScale/VariantDimensionsScaleProcess.aspx?Key=" + this.moPortalInfo.sPortalName + "/";


            //no dimensions (normaly error, show no combo lis)
            if (!DataMethods.gbDBExists(oClientInfo, "d.DimensionID", " tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID ", " pd.ProductID=" + lProductID.ToString() + "  AND d.Mandetory=-1"))
            {
                //hide the pre price text at the begin (disable is not working for loaded page!
                if (lUpdatePricePreText == -1 && !string.IsNullOrEmpty(strPriceCtrlName))
                {
                    // When the pre-text is to be hidden and a price element exists, the script
                    // include is added and mHidePricePreTextDirekt runs after 10 ms; the method
                    // then returns without writing a select.
                    moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalVariantFunctions.js");
                    osHTML.bAppend("  <script language=\"javascript\"> window.setTimeout(\"mHidePricePreTextDirekt('" + strPriceCtrlName + "')\", 10); </script>");
                }
                return true;
            }

            // The count of the product's mandatory dimensions must equal the count of the
            // variant's combination rows whose value is a non-expired value of a dimension
            // assigned to the product. With two mandatory dimensions and a combination for each, 2
            // = 2 and the variant is listed; if one combination is missing, 2 ≠ 1 and the variant
            // is left out.
            string strSQLWhere = "(SELECT count(*) AS Count " + 
               " FROM tdProductDimensions pd    INNER JOIN tdDimensions ON pd.DimensionID = tdDimensions.DimensionID   " +
               " WHERE pd.productid=tdProductVariants.ProductID AND Mandetory=-1) " +
               " =    (SELECT Count(*) " +
               " FROM tdDimensionCombinations dc   " +
               " WHERE dc.Variantid=tdProductVariants.Variantid   " +
               " AND " +
               " EXISTS(SELECT * " +
               " FROM tdProductDimensions pd   " +
               " INNER JOIN tdDimensionValues dv ON pd.DimensionID = dv.DimensionID" +
               " AND dc.DimensionValueID=dv.ValueID" +
               " AND dv.isexpired=0   " +
               " WHERE(dc.DimensionID = pd.DimensionID) " +
               " AND pd.ProductID=tdProductVariants.ProductID" +
               " AND dv.isexpired=0   " +
               " )  " +
               ")";

            // Only main variants are listed, meaning those whose MainVariantID is 0 or equal to
            // their own VariantID.
            FastRecordset frsProducts = DataMethods.gfrsGetFastRecordset(oClientInfo, "VariantID,VariantDesc", "tdProductVariants",
                "(MainVariantID=0 OR MainVariantID=VariantID) "+
                "  AND ProductID=" + lProductID.ToString() +
                " AND IsExpired=0 " +
                " AND HideInWebshop=0 " +
                " AND " + strSQLWhere, "",  "VariantDesc");

            // With no qualifying variant, no select is written.
            if (frsProducts.EOF)
                return true;


            //******************************************
            //Default Variant
            FastRecordset frsDefVariants = null;
            int lDefaultVariantID = 0;

            if (bSetDefaultVariant)
            {
                // The default string joins the rows as dimension-value pairs with '_', for example
                // 3-10_4-22. With no rows, lDefaultVariantID stays 0 and nothing is preselected.
                frsDefVariants = DataMethods.gfrsGetFastRecordset(oClientInfo, "DimensionID, DefaultValueID", "tdProductDimensions", "ProductID=" + lProductID.ToString());
                string strDimensionValues = "";

                if (!frsDefVariants.EOF)
                {
                    while (!frsDefVariants.EOF)
                    {
                        if (!string.IsNullOrEmpty(strDimensionValues))
                            strDimensionValues += "_";

                        strDimensionValues = strDimensionValues + frsDefVariants[0].sValue + "-" + frsDefVariants[1].sValue;

                        frsDefVariants.MoveNext();
                    }
                    lDefaultVariantID = StockVariant.glGetVariantID(oClientInfo, lProductID, strDimensionValues);
                }
            }

            //script 2 call on change event
            string strJSOnChange = string.Empty;

            //*******************************************



            osHTML.bAppend("<select ");
            osHTML.bAppend(" id=\"" + this.sElementName + "\" ");

            if (bSetDefaultVariant && lDefaultVariantID > 0)
            {
                osHTML.bAppend(" value=\"" + lDefaultVariantID.ToString() + "\" ");
            }

            // The script include and onchange attribute are added only when at least one target is
            // configured, and the calls are appended in the order image, price, panel.
            if (!string.IsNullOrEmpty(strImageCtrlName) || !string.IsNullOrEmpty(strPriceCtrlName) || !string.IsNullOrEmpty(sUpdatePanalId))
            {
                moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalVariantFunctions.js");

                //OnChange Event to show changment of the variant over callback
                if (!string.IsNullOrEmpty(strImageCtrlName))
                    strJSOnChange = "mUpdateVariantImageByEventControlValue('" + strInitScriptURL + "', '" + strImageCtrlName + "','" + this.sElementName + "'); ";

                //UpdatePrics
                if (!string.IsNullOrEmpty(strPriceCtrlName))
                    strJSOnChange = strJSOnChange + "mUpdateProductPrice('" + strInitScriptURL + "', '" + strPriceCtrlName + "'," + lUpdatePricePreText.ToString() + ",'" + this.sElementName + "'); ";

                //update panel nachladen
                if (!string.IsNullOrEmpty(sUpdatePanalId))
                    strJSOnChange = strJSOnChange + " mbReloadUpdatePanelByVariantCombo('" + strInitScriptURL + "','" + sUpdatePanalId + "','" + this.lPageID.ToString() + "','" + this.sElementName + "'); ";

                //wenn nötig dann event hinzufügen
                if (!string.IsNullOrEmpty(strJSOnChange))
                    osHTML.bAppend(" onchange=\"" + strJSOnChange + "\"");



            }

            osHTML.bAppend(" name=\"VariantID\" ");

            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(strFormat))
                osHTML.bAppend(" class=\"" + strFormat + "\"");

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            string TmpVariantDesc;
            while (!frsProducts.EOF)
            {
                osHTML.bAppend("   <option value=\"" + frsProducts[0].lValue.ToString() + "\"");

                TmpVariantDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, frsProducts[1].sValue, this.moPortalInfo.sLanguage);
                // Angle brackets in the translated description are escaped before it is written
                // into the option.
                TmpVariantDesc = StringFunctions.Replace(TmpVariantDesc, "<", "&lt;", true);
                TmpVariantDesc = StringFunctions.Replace(TmpVariantDesc, ">", "&gt;", true);

                //for variant default
                if (bSetDefaultVariant && lDefaultVariantID > 0 && frsProducts[0].lValue == lDefaultVariantID)
                    osHTML.bAppend(" selected ");

                osHTML.bAppend(" >" + TmpVariantDesc + "</option>" + StringFunctions.vbCrLf());

                frsProducts.MoveNext();
            }
            osHTML.bAppend("</select>" + StringFunctions.vbCrLf());

            //for price or image direct select variant
            if ((!string.IsNullOrEmpty(strPriceCtrlName) && !string.IsNullOrEmpty(strJSOnChange)) || !string.IsNullOrEmpty(sUpdatePanalId))
            {
                osHTML.bAppend("  <script language=\"javascript\"> window.setTimeout(\"" + strJSOnChange + "\", 10); </script>");
            }
            return true;
        }
    }
}
