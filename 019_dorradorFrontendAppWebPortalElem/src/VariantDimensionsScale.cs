/*
 * Renders dimension selects for the product in the "ProductID" portal parameter, like
 * VariantDimensions, but built around a single client-side handler, mOnDimensionSelectChanged,
 * that each select calls with its own dimension ID and flags. The variant script file is always
 * included. When price-zero and price-not-zero elements are configured, a script toggles between
 * them according to the product price, whether or not the product has dimensions. Each select
 * starts with a blank placeholder option and lists only values that mbCheckDimension finds in an
 * active, valid variant. An initial run of the last handler is scheduled when defaults are
 * preselected or update panels are configured.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class VariantDimensionsScale : WPElement
    {
        /// <summary>
        /// Returns false only when the properties cannot be read; every other path returns true,
        /// with or without markup.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            int lProductID;
            string sClass, sClassDesc;

            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            if (!bReadProps()) return false;

            lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
            if (lProductID == 0) return true;

            sClass = base.oProps.get_sProp("WPFormatExt", "");
            if (sClass.bIsNullOrEmpty()) sClass = base.oProps.get_sProp("Class", "");

            sClassDesc = base.oProps.get_sProp("WPFormatDescExt", "");
            if (sClassDesc.bIsNullOrEmpty()) sClassDesc = base.oProps.get_sProp("ClassDesc", "");

            bool lShowDesc = base.oProps.get_bProp("ShowDesc", false);
            bool lShowBR = base.oProps.get_bProp("ShowBR", false);
            bool lCheckExpired = base.oProps.get_bProp("CheckExpired", false);
            bool lUseDefaultVariante = base.oProps.get_bProp("UseDefaultVariante", false);

            int lProductImageID = base.oProps.get_lProp("ProductImageID", 0);
            string sProductImageName = "";
            if (lProductImageID > 0)
                sProductImageName = DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lProductImageID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            int lPreisElementID = base.oProps.get_lProp("PreisElementID", 0);
            string sPreisElementName = "";
            if (lPreisElementID > 0)
                sPreisElementName = DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lPreisElementID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            int lDivPriceNotZero = base.oProps.get_lProp("DivPriceNotZero", 0);
            string sDivPriceNotZero = "";
            if (lDivPriceNotZero > 0)
                sDivPriceNotZero = DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lDivPriceNotZero, "", PublicEnums.wfEnumDataSources.wfDataSourceClient); ;

            int lDivPriceIsZero = base.oProps.get_lProp("DivPriceIsZero", 0);
            string sDivPriceIsZero = "";
            if (lDivPriceIsZero > 0)
                sDivPriceIsZero = DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lDivPriceIsZero, "", PublicEnums.wfEnumDataSources.wfDataSourceClient); ;

            string sandelTexteRootElementName = base.oProps.get_sProp("UpdatePanelElements", "");

            // The two boolean properties become -1 or 0 because they are written as integer
            // arguments into the JavaScript handler call.
            int lCheckAllVariants = 0;
            if (base.oProps.get_bProp("CheckAllVariants", false))
                lCheckAllVariants = -1;

            int lHidePrePriceText = 0;
            if (base.oProps.get_bProp("HidePrePriceText", false))
                lHidePrePriceText = -1;

            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentProductImgVariantID", 0);

            FastRecordset rsTemp;
            rsTemp = DataMethods.gfrsGetFastRecordset(oClientInfo,
                                                      "d.DimensionID, d.DimensionDesc",
                                                      "tdDimensions d "+
                                                        " INNER JOIN tdProductDimensions pd ON d.DimensionID=pd.DimensionID ",
                                                      "pd.ProductID=" + lProductID + " AND d.Mandetory=-1  AND d.IsExpired=0 ",
                                                      "",
                                                      "pd.OrderIndex",
                                                      PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // keine Dimensionsauswahl vorhanden
            if (rsTemp.EOF) 
            {
                // nur JS laden
                moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalVariantFunctions.js");

                // When pre-price text should be hidden, it is hidden directly on the named price
                // element 10 ms after load.
                if (lHidePrePriceText == -1 && !string.IsNullOrEmpty(sPreisElementName))
                    osHTML.bAppend("  <script language=\"javascript\"> window.setTimeout(\"mHidePricePreTextDirekt('" + sPreisElementName + "')\", 10); </script>");

                // The product price is read with 0 as the third argument. A zero price calls
                // mTogglePriceDiv(false), and any other price calls mTogglePriceDiv(true), after
                // the two element names are stored in global script variables. The block runs only
                // when the price-is-zero element name was resolved.
                if (!string.IsNullOrEmpty(sDivPriceIsZero) && !string.IsNullOrEmpty(sDivPriceIsZero))
                {
                    decimal dPrice = ProductFunctions.gcGetProductPrice(moPortalInfo, lProductID, 0);
                    if (dPrice == 0)
                        osHTML.bAppend("  <script language=\"javascript\"> sPriceNotZeroDiv ='" + sDivPriceNotZero + "';  sPriceIsZeroDiv ='" + sDivPriceIsZero + "'; window.setTimeout(\"mTogglePriceDiv(false)\", 10); </script>");
                    else
                        osHTML.bAppend("  <script language=\"javascript\"> sPriceNotZeroDiv ='" + sDivPriceNotZero + "';  sPriceIsZeroDiv ='" + sDivPriceIsZero + "'; window.setTimeout(\"mTogglePriceDiv(true)\", 10); </script>");
                }

                return true;
            }
            else
            {
                // The processing page URL carries the portal name as its Key and is passed as the
                // first argument of every client-side call.
                string sProceed = oClientInfo.sWebPageRoot
                    + "/ie50/webportal/ElementTypes/Shop/VariantDimensionsScale/VariantDimensionsScaleProcess.aspx?Key=" + moPortalInfo.sPortalName + "/";

                // nur JS laden
                moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalVariantFunctions.js");

                // This is the same price toggle as in the no-dimension branch, so the initial
                // state matches the price before any selection is made.
                if (!string.IsNullOrEmpty(sDivPriceIsZero) && !string.IsNullOrEmpty(sDivPriceIsZero))
                {
                    decimal dPrice = ProductFunctions.gcGetProductPrice(moPortalInfo, lProductID, 0);
                    if (dPrice == 0)
                        osHTML.bAppend("  <script language=\"javascript\"> sPriceNotZeroDiv ='" + sDivPriceNotZero + "';  sPriceIsZeroDiv ='" + sDivPriceIsZero + "'; window.setTimeout(\"mTogglePriceDiv(false)\", 10); </script>");
                    else
                        osHTML.bAppend("  <script language=\"javascript\"> sPriceNotZeroDiv ='" + sDivPriceNotZero + "';  sPriceIsZeroDiv ='" + sDivPriceIsZero + "'; window.setTimeout(\"mTogglePriceDiv(true)\", 10); </script>");
                }

                int lDimensionID;
                int i = 0;

                string sValueDesc;
                String sAddEvents = "";

                // Get DimensionValue-string
                String sDimensionValueSelect = "";
                List<int> lstDimensionID = new List<int>();
                // Collects the dimension IDs in display order and joins them with semicolons, for
                // example "3;7", then rewinds the recordset for the drawing loop.
                while (!rsTemp.EOF)
                {
                    lstDimensionID.Add(rsTemp[0].lValue);
                    if (string.IsNullOrEmpty(sDimensionValueSelect))
                        sDimensionValueSelect = rsTemp[0].lValue.ToString();
                    else
                        sDimensionValueSelect = sDimensionValueSelect + ";" + rsTemp[0].lValue.ToString();
                    rsTemp.MoveNext();
                }
                rsTemp.MoveFirst();

                // Lade selektierte Defaultwerte
                FastRecordset rsDefault = null;
                // Default values for all dimensions of the product are loaded once and rescanned
                // for each option.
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

                    if (!rsValues.EOF)
                    {
                        // i counts only dimensions that have active values, which keeps the select
                        // IDs consecutive, such as "Var_1" and "Var_2".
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

                        // The handler string is rebuilt from scratch for each dimension, so every
                        // select passes its own dimension ID together with the shared dimension
                        // list and flags. After the loop, it holds the last dimension's handler.
                        sAddEvents = "mOnDimensionSelectChanged('" + sProceed + "','" + sDimensionValueSelect + "'," + lProductID+","+ lDimensionID +","+ lCheckAllVariants + ",'" + sPreisElementName + "'," + lHidePrePriceText +"); ";
                        // The image update and the panel reload are appended only when their
                        // targets are configured.
                        if (!string.IsNullOrEmpty(sProductImageName))
                            sAddEvents = sAddEvents + "mUpdateVariantImageByDimensionString('" + sProceed +
                                            "','" + sProductImageName + "','" + sDimensionValueSelect + "','" + lProductID + "'); ";

                        if (!string.IsNullOrEmpty(sandelTexteRootElementName))
                            sAddEvents = sAddEvents + " mbReloadAllUpdatePanels('" + sProceed + "','" + sandelTexteRootElementName
                                        + "','" + base.lPageID + "','" + lProductID + "','" + sDimensionValueSelect + "'); ";

                        // Unlike VariantDimensions, the onchange attribute is always written,
                        // because mOnDimensionSelectChanged is always part of the handler.
                        osHTML.bAppend("<select "
                                            + " onchange=\"" + sAddEvents + "\"");

                        osHTML.bAppend(" id=\"" + base.sElementName + "_" + i + "\" ");
                        // The field name embeds the dimension ID, so a posted form carries one
                        // value per dimension.
                        osHTML.bAppend(" name=\"DimensionID_" + lDimensionID + "\" ");
                        if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
                        osHTML.bAppend(">" + StringFunctions.vbCrLf());

                        bool lUseValue;
                        bool lFirstDimension = true;
                        while (!rsValues.EOF)
                        {

                            // Every value is checked here, whatever the CheckExpired setting, so
                            // each select lists only values used by some active, visible,
                            // currently valid variant.
                            lUseValue = mbCheckDimension(oClientInfo, lProductID, lDimensionID, rsValues[0].lValue);

                            // Leerer Eintrag ohne Value
                            if (lFirstDimension)
                            {
                                osHTML.bAppend("   <option value=\"-1\"");
                                sValueDesc = "\u00A0";
                                osHTML.bAppend(" >" + sValueDesc + "</option>" + StringFunctions.vbCrLf());
                                lFirstDimension = false;
                            }

                            if (lUseValue)
                            {
                                osHTML.bAppend("   <option value=\"" + rsValues[0].lValue + "\"");

                                sValueDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, rsValues[1].sValue, moPortalInfo.sLanguage);
                                // Angle brackets in the translated description are escaped so that
                                // it cannot open a tag inside the option.
                                sValueDesc = StringFunctions.Replace(sValueDesc, "<", "&lt;", true);
                                sValueDesc = StringFunctions.Replace(sValueDesc, ">", "&gt;", true);
                                // " selected " is written when a default row matches both this
                                // dimension and this value. The default recordset is rewound after
                                // each scan so the next option can scan it again.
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

                // The handler runs once after load only when defaults may have been preselected or
                // panels must be filled. Otherwise the placeholder state needs no initial update.
                if ((lUseDefaultVariante || !string.IsNullOrEmpty(sandelTexteRootElementName)) && !string.IsNullOrEmpty(sAddEvents))
                {
                    // Funktion direkt aufrufen
                    osHTML.bAppend(" <script text=\"javascript\">");
                    osHTML.bAppend("window.setTimeout(\"" + sAddEvents + "\", 10);");
                    osHTML.bAppend(" </script> ");             
                }
                return true;
            } // if rsTemp.EOF - else
        }

        // Gibt True zurück, wenn es eine Variante des Artikels gibt, bei der die Dimensionswerte dem Wert entsprechen
        private Boolean mbCheckDimension(ClientInfo oClientInfo, int lProductID, int lDimensionID, int lValueID)
        {
            // The query joins dimension combinations to product variants. A variant counts only if
            // it is not expired, not hidden in the web shop, and inside its validity window, where
            // a NULL bound leaves that side open. ValidFrom must be strictly before now, and
            // ValidTo may equal now.
            string sTableName, sRetCols;

            sTableName = "tdDimensionCombinations dc "+
                                " INNER JOIN tdProductVariants pv ON dc.VariantID=pv.VariantID";
                        
            sRetCols = "pv.ProductID=" + lProductID +
                " AND pv.IsExpired=0 AND pv.HideInWebshop=0 AND "+
                "(pv.ValidFrom IS NULL OR pv.ValidFrom<GetDate()) AND (pv.ValidTo IS NULL OR pv.ValidTo>=GetDate())";
                                
            // The dimension/value condition is ANDed on, so a match requires a combination row for
            // exactly this dimension and value on a qualifying variant.
            sRetCols =  DataTools.gsClauseAnd(sRetCols, "dc.DimensionID=" + lDimensionID + " AND dc.DimensionValueID=" + lValueID);

            // Only existence is tested, so one matching variant is enough to make the value
            // selectable.
            Boolean bRet = DataMethods.gbDBExists(oClientInfo, "pv.VariantID", sTableName, sRetCols,
                                                        PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return bRet;
        }
    }
}
