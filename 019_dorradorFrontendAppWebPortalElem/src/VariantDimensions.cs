/*
 * Renders one HTML select per mandatory, non-expired product dimension of the product named by the
 * "ProductID" portal parameter, with one option per active dimension value. Element properties
 * control the CSS classes, the optional translated labels and line breaks, filtering against real
 * variants, and preselection of each dimension's default value. When a price element, a product
 * image element or update-panel roots are configured, each select gets an onchange script that
 * calls client-side functions through the VariantDimensionsScaleProcess page. The same script is
 * also scheduled once after load. mbCheckDimension supplies the variant-existence test that the
 * optional filtering relies on.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class VariantDimensions : WPElement
    {
        /// <summary>
        /// Returns false only when the properties cannot be read. A missing product, or a product
        /// with no mandatory dimensions, still counts as a successful draw that writes no markup.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            int lProductID;
            string sClass, sClassDesc;

            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            if (!bReadProps()) return false;

            lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
            // A product ID of 0 means no product is in context, so nothing is drawn.
            if (lProductID == 0) return true;

            // The extended format property takes precedence, and the plain "Class" property is the
            // fallback; the label class follows the same rule below.
            sClass = base.oProps.get_sProp("WPFormatExt", "");
            if (sClass.bIsNullOrEmpty()) sClass = base.oProps.get_sProp("Class", "");

            sClassDesc = base.oProps.get_sProp("WPFormatDescExt", "");
            if (sClassDesc.bIsNullOrEmpty()) sClassDesc = base.oProps.get_sProp("ClassDesc", "");

            bool lShowDesc = base.oProps.get_bProp("ShowDesc", false);
            bool lShowBR = base.oProps.get_bProp("ShowBR", false);
            bool lCheckExpired = base.oProps.get_bProp("CheckExpired", false);
            bool lUseDefaultVariante = base.oProps.get_bProp("UseDefaultVariante", false);
            int lPreisElementID = base.oProps.get_lProp("PreisElementID", 0);
            string sPreisElementName = "";
            // The configured element IDs are resolved to element names, because the client-side
            // scripts address the target elements by name.
            if (lPreisElementID > 0)
                sPreisElementName = DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lPreisElementID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            int lProductImageID = base.oProps.get_lProp("ProductImageID", 0);
            string sProductImageName = "";
            if (lProductImageID > 0)
                sProductImageName = DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lProductImageID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            string sandelTexteRootElementName = base.oProps.get_sProp("UpdatePanelElements", "");

            // The current image variant parameter is cleared to 0 before any selects are drawn.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo,"CurrentProductImgVariantID",0);

            FastRecordset rsTemp;
            // Dimensions are ordered by the product-specific OrderIndex, so the selects appear in
            // that order.
            rsTemp = DataMethods.gfrsGetFastRecordset(oClientInfo,
                                                      "d.DimensionID, d.DimensionDesc",
                                                      "tdDimensions d "+
                                                        " INNER JOIN tdProductDimensions pd ON d.DimensionID=pd.DimensionID ",
                                                      "pd.ProductID=" + lProductID + " AND d.Mandetory=-1  AND d.IsExpired=0 ",
                                                      "",
                                                      "pd.OrderIndex",
                                                      PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // With no mandatory, non-expired dimensions there is nothing to select.
            if (rsTemp.EOF) return true;

            int lDimensionID;
            int i = 0;

            string sValueDesc;
            String sAddEvents = "";

            // Get DimensionValue-string
            String sDimensionValueSelect = "";
            // Builds a semicolon-joined list of the dimension IDs in display order; for dimensions
            // 3 and 7 it becomes "3;7". The recordset is rewound afterwards so the drawing loop
            // can walk it again.
            while (!rsTemp.EOF)
            {
                if (string.IsNullOrEmpty(sDimensionValueSelect))
                    sDimensionValueSelect = rsTemp[0].lValue.ToString();
                else
                    sDimensionValueSelect = sDimensionValueSelect + ";" + rsTemp[0].lValue.ToString();
                rsTemp.MoveNext();
            }
            rsTemp.MoveFirst();

            // Lade selektierte Defaultwerte
            FastRecordset rsDefault = null;
            // Default values are loaded once per product and scanned for every option, rather than
            // queried per dimension.
            if (lUseDefaultVariante)
                rsDefault = DataMethods.gfrsGetFastRecordset(oClientInfo,
                                                             "DimensionID, DefaultValueID",
                                                             "tdProductDimensions",
                                                             "ProductID=" + lProductID,
                                                             "",
                                                             "",
                                                             PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rsTemp.EOF)
            {
                lDimensionID = rsTemp[0].lValue;

                FastRecordset rsValues = DataMethods.gfrsGetFastRecordset(oClientInfo,
                                                                          "ValueID,ValueDesc",
                                                                          "tdDimensionValues",
                                                                          "DimensionID=" + lDimensionID + " AND IsExpired=0 ",
                                                                          "",
                                                                          "OrderIndex",
                                                                          PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Dimensions without active values are skipped entirely, and i is not advanced for
                // them.
                if (!rsValues.EOF)
                {
                    // The counter advances only for dimensions that produce a select. The IDs are
                    // therefore consecutive: an element named "Var" yields "Var_1", "Var_2" and so
                    // on.
                    i++;
                    
                    // Auswahlbeschriftung
                    if (lShowDesc)
                    {
                        osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                        if (sClassDesc.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassDesc + "\" ");
                        osHTML.bAppend(">");
                        
                        sValueDesc = rsTemp[1].sValue;
                        sValueDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, sValueDesc, moPortalInfo.sLanguage);
                        osHTML.bAppend(sValueDesc);

                        osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
                    }

                    osHTML.bAppend("<select");
                    
                    // Unique ID
                    osHTML.bAppend(" id=\"" + base.sElementName + "_" + i + "\" ");

                    // The variant script file and the onchange handler are emitted only when at
                    // least one target element or update-panel root is configured.
                    if (!string.IsNullOrEmpty(sProductImageName) || !string.IsNullOrEmpty(sPreisElementName)
                            || !string.IsNullOrEmpty(sandelTexteRootElementName)) // Wenn ein JS benötigt wird, muss die Script-Datei eingebunden werden 
                    {
                        moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalVariantFunctions.js");

                        // The processing page URL carries the portal name in its Key parameter,
                        // and every client-side call receives it as its first argument.
                        string sProceed = oClientInfo.sWebPageRoot
                            + "/ie50/webportal/ElementTypes/Shop/VariantDimensionsScale/VariantDimensionsScaleProcess.aspx?Key=" + moPortalInfo.sPortalName + "/";

                        // Each handler call receives the product ID and the joined dimension list,
                        // so the client side can read the current value of every select.
                        if (!string.IsNullOrEmpty(sPreisElementName))
                            sAddEvents = "mUpdateProductPriceByCombiString('" + sProceed + "', '"
                                                + sPreisElementName + "','" + lProductID + "','" + sDimensionValueSelect + "'); ";

                        if (!string.IsNullOrEmpty(sProductImageName))
                            sAddEvents = sAddEvents + "mUpdateVariantImageByDimensionString('" + sProceed +
                                            "','" + sProductImageName + "','" + sDimensionValueSelect + "','" +  lProductID + "'); ";

                        if (!string.IsNullOrEmpty(sandelTexteRootElementName))
                            sAddEvents = sAddEvents + " mbReloadAllUpdatePanels('" + sProceed + "','" + sandelTexteRootElementName 
                                        + "','" + base.lPageID + "','" + lProductID + "','" +  sDimensionValueSelect + "'); ";

                        osHTML.bAppend(" onchange=\"" + sAddEvents + "\"");
                    }
                    
                    // Name
                    osHTML.bAppend(" name=\"DimensionID_" + lDimensionID + "\" ");
                    
                    if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
                    osHTML.bAppend(">" + StringFunctions.vbCrLf());

                    bool lUseValue;
                    while (!rsValues.EOF)
                    {
                        // With CheckExpired set, a value is listed only if some active, visible
                        // and currently valid variant of the product uses it. Without it, every
                        // non-expired value is listed.
                        if (lCheckExpired)
                            lUseValue = mbCheckDimension(oClientInfo, lProductID, lDimensionID, rsValues[0].lValue);
                        else
                            lUseValue = true;

                        if (lUseValue)
                        {
                            osHTML.bAppend("   <option value=\"" + rsValues[0].lValue + "\"");
                            sValueDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, rsValues[1].sValue, moPortalInfo.sLanguage);
                            // Angle brackets in the translated text are escaped so that a value
                            // description cannot open a tag inside the option.
                            sValueDesc = StringFunctions.Replace(sValueDesc, "<", "&lt;", true);
                            sValueDesc = StringFunctions.Replace(sValueDesc, ">", "&gt;", true);
                            // Every default row is scanned, and " selected " is written when the
                            // row's dimension matches and its default value equals this option.
                            // The recordset is rewound so the next option can scan it again.
                            if (lUseDefaultVariante)
                            {
                                if (rsDefault != null && !rsDefault.EOF)
                                {
                                    while (!rsDefault.EOF)
                                    {
                                        if (rsDefault[0].lValue == lDimensionID)
                                        {
                                            if (rsDefault[1].lValue == rsValues[0].lValue)
                                                osHTML.bAppend(" selected ");
                                        }
                                        rsDefault.MoveNext();
                                    }
                                    rsDefault.MoveFirst();
                                }
                            }
                            osHTML.bAppend(" >" + sValueDesc + "</option>" + StringFunctions.vbCrLf());
                        }
                        rsValues.MoveNext();
                    }
                    osHTML.bAppend("</select>" + StringFunctions.vbCrLf());
                    if (lShowBR) osHTML.bAppend("<br/>" + StringFunctions.vbCrLf());
                } // if !rsValues.EOF
                rsTemp.MoveNext();
            }
            // The last built handler string runs once, 10 ms after the page loads, so the price,
            // the image and the panels match the initially selected values.
            if (!string.IsNullOrEmpty(sAddEvents))
                osHTML.bAppend("  <script language=\"javascript\"> window.setTimeout(\"" + sAddEvents + "\", 10); </script>");

            return true;
        }

        // Gibt True zurück, wenn es eine Variante des Artikels gibt, bei der die Dimensionswerte dem Wert entsprechen
        private Boolean mbCheckDimension(ClientInfo oClientInfo, int lProductID, int lDimensionID, int lValueID)
        {
            // The query joins dimension combinations to product variants. A variant qualifies only
            // if it is not expired, not hidden in the web shop, and inside its validity window. A
            // NULL ValidFrom or ValidTo leaves that side of the window open; ValidFrom must be
            // strictly before now, and ValidTo may equal now.
            string sTableName, sRetCols;

            sTableName = "tdDimensionCombinations dc "+
                                 " INNER JOIN tdProductVariants pv ON dc.VariantID=pv.VariantID";
                        
            sRetCols = "pv.ProductID=" + lProductID +
                " AND pv.IsExpired=0 AND pv.HideInWebshop=0 AND "+
                "(pv.ValidFrom IS NULL OR pv.ValidFrom<GetDate()) AND (pv.ValidTo IS NULL OR pv.ValidTo>=GetDate())";

            // The dimension/value pair is ANDed onto the variant conditions, so a match needs one
            // combination row for exactly this dimension and value on a qualifying variant.
            sRetCols =  DataTools.gsClauseAnd(sRetCols, "dc.DimensionID=" + lDimensionID + " AND dc.DimensionValueID=" + lValueID);

            // Only existence is tested, so the number of matching variants makes no difference.
            Boolean bRet = DataMethods.gbDBExists(oClientInfo, "pv.VariantID", sTableName, sRetCols,
                                                    PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return bRet;
        }
    }
}
