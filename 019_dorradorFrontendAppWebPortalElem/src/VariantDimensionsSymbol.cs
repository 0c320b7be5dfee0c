/*
 * Renders one selector for each mandatory, non-expired dimension of the product named by the web
 * portal's ProductID parameter. Each selector is either a dropdown or a set of clickable images,
 * as set by that dimension's settings text on the element. bDraw first fills the static fields
 * with this element's settings, and the drawing and event helpers read them back, so those fields
 * must be set before any helper runs. While drawing, each dimension adds its ID, display mode,
 * classes and value IDs to msAllDimensionDefinations. bDraw then writes that string, the process
 * page URL and a starting array of dimension-value pairs into page script. When a default variant
 * is requested and passes its checks, its values are preselected and its ID is stored as
 * VariantID; otherwise every dimension starts at -1.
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
    /// <summary>
    /// All fields are static, so every instance of the class shares them; bDraw overwrites them at
    /// the start of each call.
    /// </summary>
    public class VariantDimensionsSymbol : WPElement
    {

        /// <summary>
        /// Built up while drawing, one entry per dimension in the form
        /// dimensionID;displayMode;comboClass;activeClass;valueIDs|, for example
        /// 12;0;cbo;act;-1,5,7|, and written to msSymbolDimensionsDef at the end of bDraw.
        /// </summary>
        private static string msAllDimensionDefinations = string.Empty;
        /// <summary>
        /// Update panel list from UpdatePanelElements; when it is non-empty, msGetAdditionalEvents
        /// adds a panel reload call to every handler.
        /// </summary>
        private static string msUpdatePanals = string.Empty;
        /// <summary>
        /// Page ID of the element being drawn, passed to the panel reload script.
        /// </summary>
        private static int mlElementPageID = 0;
        /// <summary>
        /// Element name of the element configured as PreisElementID, or empty when none is set;
        /// when non-empty, the handlers get a price update call.
        /// </summary>
        private static string msPriceFieldID = string.Empty;
        /// <summary>
        /// Element name of the element configured as ProductImageID, or empty; when non-empty, the
        /// handlers get an image update call.
        /// </summary>
        private static string msProductImageID = string.Empty;
        /// <summary>
        /// -1 when HidePrePriceText is set for a configured price element, otherwise 0; it goes
        /// unquoted into the price update script call.
        /// </summary>
        private static int mlUpdatePricePreText = 0;
        /// <summary>
        /// DimensionID/DefaultValueID rows of the product, or null when no default is wanted or the
        /// default fails its check; mbSelectValue moves its cursor on every call, so readers rewind
        /// it first.
        /// </summary>
        private static FastRecordset mfrsDefaultVariant;

        public override bool bDraw(FastString osHTML)
        {
            // Drawing stops with failure when the element properties can't be read.
            if (!this.bReadProps())
                return false;

            // bShowDescription adds a caption label above each dimension.
            bool bShowDescription = this.oProps.get_bProp("ShowDimensionDesc", false);
            bool bDetailedHTMLOutput = true; // only for debugging purpose, false or true
            string strDescriptionFormat = this.oProps.get_sProp("WPFormatDimDescExt", "");
            bool bSetDefaultVariant = this.oProps.get_bProp("SetDefaultVariant", false);

            // WPFormatDimDescExt takes precedence; ClassDimDesc is only the fallback class for the
            // dimension captions.
            if (string.IsNullOrEmpty(strDescriptionFormat))
                strDescriptionFormat = this.oProps.get_sProp("ClassDimDesc", "");

            int lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");

            // With no product in context nothing is rendered, but the draw still counts as
            // successful.
            if (lProductID == 0)
                return true;

            // VariantID is cleared to -1 first; mbCheckDefaultVariantStatus may overwrite it with
            // the found default variant, so this line has to come before that call.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "VariantID", "-1");

            Recordset rsProductDimensions;
            FastRecordset frsDimensionValues;
            int lDimensionID;
            string strDimensionDesc = string.Empty;
            string strDimensionIDs = string.Empty;

            // Reset so that entries from an earlier draw don't carry over into this element's
            // definition string.
            msAllDimensionDefinations = string.Empty;
            mlElementPageID = this.lPageID;
            msUpdatePanals = this.oProps.get_sProp("UpdatePanelElements", "");
            // The image and price elements are configured by ID but used in script by their
            // element names, so each name is looked up in tdWPElements.
            if (this.oProps.get_lProp("ProductImageID", 0) > 0)
                msProductImageID = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ElementName", "tdWPElements", "ElementID=" + this.oProps.get_lProp("ProductImageID", 0).ToString());
            else
                msProductImageID = string.Empty;

            if (this.oProps.get_lProp("PreisElementID", 0) > 0)
            {
                msPriceFieldID = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ElementName", "tdWPElements", "ElementID=" + this.oProps.get_lProp("PreisElementID", 0).ToString());
                if (this.oProps.get_bProp("HidePrePriceText", false))
                    mlUpdatePricePreText = -1;
                else
                    mlUpdatePricePreText = 0;
            }
            else
            {
                msPriceFieldID = string.Empty;
                mlUpdatePricePreText = 0;
            }


            //wenn die Einstellung eines Default Variainten gesetzt ist, dann Werte holen die als Standard ausgewählt werden bzw. als Suchwert für den default
            //Preis bzw. Produktbild
            if (bSetDefaultVariant)
            {
                //dieser Datensatz wird weiter unten wieder verwendet und an den subs als Übergabeparameter mitgegeben
                mfrsDefaultVariant = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "DimensionID, DefaultValueID", "tdProductDimensions", "ProductID=" + lProductID.ToString());

                // If the default rows don't resolve to an existing variant with a positive status,
                // they are dropped; nothing gets preselected and the -1 fallback array is emitted
                // further down.
                if (!mbCheckDefaultVariantStatus(moPortalInfo, lProductID))
                {
                    mfrsDefaultVariant = null;
                }
            }
            else
            {
                mfrsDefaultVariant = null;
            }



            //Produktdimensionen zum Produkt ermitteln
            rsProductDimensions = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "D.DimensionID, D.DimensionDesc, '' AS SortIndex", "tdDimensions D INNER JOIN tdProductDimensions PD ON D.DimensionID=PD.DimensionID ", "PD.ProductID=" + lProductID.ToString() + " AND D.Mandetory=-1 AND D.IsExpired=0 ");
            // Only dimensions marked Mandetory=-1 and not expired are drawn; with none, no markup
            // or script is written at all.
            if (rsProductDimensions.EOF) //wenn es keine Dimensionen gibt dann raus aus der Sub
                return true;



            //Sind in den Wept_Texten eine Sortierung für die Dimensionen hinterlegt, dann...
            mReorderDimensionRS(moPortalInfo, this.lElementID, ref rsProductDimensions);

            // The variant functions script is added to the page header only after dimensions are
            // known to exist.
            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalVariantFunctions.js");
            // The wrapper div carries the element name, and every ID written by the helpers starts
            // with that same name.
            osHTML.bAppend("<div id=\"" + this.sElementName + "\"> ");
            while (!rsProductDimensions.EOF)
            {
                // Column 0 is the dimension ID and column 1 its description, translated into the
                // portal language.
                lDimensionID = (int)rsProductDimensions[0].lValue;
                strDimensionDesc = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, rsProductDimensions[1].sValue, moPortalInfo.sLanguage);

                //alle zu dieser Dimension gehörende DimensionWerte
                frsDimensionValues = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "DV.ValueID,DV.ValueDesc,DV.DocumentID", "tdDimensionValues DV",
                        "DV.DimensionID=" + lDimensionID.ToString() +
                        " AND DV.IsExpired=0 " +
                        " AND EXISTS(SELECT 1 FROM tdDimensionCombinations dc " +
                        " INNER JOIN tdProductVariants pv ON dc.VariantID=pv.VariantID " +
                        " WHERE pv.ProductID=" + lProductID.ToString() +
                        " AND pv.IsExpired=0 " +
                        " AND pv.HideInWebshop=0 " +
                        " AND (pv.ValidFrom IS NULL OR pv.ValidFrom<GetDate()) " +
                        " AND (pv.ValidTo IS NULL OR pv.ValidTo>=GetDate()) " +
                        " AND dc.DimensionID=DV.DimensionID AND dc.DimensionValueID=DV.ValueID)", "", "DV.OrderIndex");

                // The caption is written as a label and followed by a line break.
                if (bShowDescription)//first section
                {
                    mbDrawDimensionDesc(this.moPortalInfo, ref osHTML, lDimensionID, sElementName, strDimensionDesc, strDescriptionFormat);//symbol description

                    if (bDetailedHTMLOutput)
                        osHTML.bAppend("<BR>");
                }

                //draw symbols/diplaymode etc (com Combobox: display mode table)
                mbDrawDimension(moPortalInfo, ref osHTML, lElementID, sElementName, lProductID, lDimensionID, strDimensionDesc, ref frsDimensionValues);

                //records
                rsProductDimensions.MoveNext();
            }

            //end tag for this element
            osHTML.bAppend("</div>");

            //prepare at this point all information about the valid dimensions for new settings
            osHTML.bAppend("  <script language=\"javascript\"> "
                + "msSymbolDimensionsDef ='" + msAllDimensionDefinations + "'; "
                + "</script>");

            //prepare process page
            string strProcessPage = moPortalInfo.oClientInfo.sWebPageRoot +
                "/ie50/webportal/ElementTypes/Shop/VariantDimensionsScale/VariantDimensionsScaleProcess.aspx?Key=" + moPortalInfo.sPortalName + "/";

            // Process page URL for the client callbacks, keyed by the portal name.
            osHTML.bAppend("  <script language=\"javascript\"> "
                + "msSymbolProcessPage ='" + strProcessPage + "'; "
                + "</script>");



            //Set the variant default value with the settings from default variant (bunused the be set by setting javascript variablen)
            // default variant settings are load at begin in this sub
            //prepare the default combination
            string strCurrentSymbolValueArray = string.Empty;
            // A preselection array is built from the default rows only when the default variant
            // survived the status check.
            if (bSetDefaultVariant)
            {
                if (mfrsDefaultVariant != null)
                {
                    // Rewind, because mbSelectValue leaves the cursor at a match or at EOF.
                    mfrsDefaultVariant.MoveFirst();
                    if (!mfrsDefaultVariant.EOF)
                    {
                        while (!mfrsDefaultVariant.EOF)
                        {
                            if (!string.IsNullOrEmpty(strCurrentSymbolValueArray))
                                strCurrentSymbolValueArray += ",";

                            // Each entry is a quoted 'dimension-value' pair: rows (3,10) and
                            // (4,22) give '3-10','4-22'.
                            strCurrentSymbolValueArray = strCurrentSymbolValueArray + "'" + mfrsDefaultVariant[0].lValue.ToString() + "-" + mfrsDefaultVariant[1].lValue.ToString() + "'";

                            mfrsDefaultVariant.MoveNext();
                        }
                        //set the javascript array (it will be used for the first draw actions)
                        osHTML.bAppend("  <script language=\"javascript\"> "
                            + "msCurrentSymbolValueArray = ["
                            + strCurrentSymbolValueArray + "]; "
                            + "</script> ");

                        //specific events
                        string strAdditionalEvents = msGetAdditionalEvents(this.sElementName, lProductID);
                        // Only on the default path, the panel, price and image update calls are
                        // also run once for the preselected values.
                        if (!string.IsNullOrEmpty(strAdditionalEvents))
                            osHTML.bAppend("  <script language=\"javascript\"> "
                                  + strAdditionalEvents
                                  + "</script> ");
                    }
                }
            }

            //else (strCurrentSymbolValueArray is still empty) set the variant default value with the "first" (orderindex)
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(strCurrentSymbolValueArray))
            {
                // With no usable default, each dimension gets -1, meaning no value chosen:
                // dimensions 3 and 4 give '3--1','4--1'.
                string strFirstValue = "-1";
                //reset recordset
                rsProductDimensions.MoveFirst();
                // The rows are walked in the order left by mReorderDimensionRS, the same order in
                // which they were drawn.
                while (!rsProductDimensions.EOF)
                {
                    if (!string.IsNullOrEmpty(strCurrentSymbolValueArray))
                        strCurrentSymbolValueArray += ",";

                    strCurrentSymbolValueArray = strCurrentSymbolValueArray + "'" + rsProductDimensions[0].lValue.ToString() + "-" + strFirstValue + "'";

                    rsProductDimensions.MoveNext();
                }


                //set the javascript array (it will be used for the first draw actions)
                osHTML.bAppend("  <script language=\"javascript\"> "
                   + "msCurrentSymbolValueArray = ["
                   + strCurrentSymbolValueArray + "]; "
                   + "</script> ");
            }
            return true;
        }

        /// <summary>
        /// Reads this dimension's settings text, adds its entry to msAllDimensionDefinations and
        /// then draws it. Mode 0 draws a combobox and mode 1 draws symbols; any other mode draws
        /// only the trailing line break. Without a settings text all values stay 0 or empty, so the
        /// dimension is drawn as a plain combobox.
        /// </summary>
        private static bool mbDrawDimension(PortalInfo oPortalInfo, ref FastString osHTML, int lElementID, string sElementName, int lProductID, int lDimensionID, string sDimensionDesc, ref FastRecordset frsDimensionValues)
        {
            // infortions come from wfTexte ElementInformation ...
            string strDimensionElementTexte = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "TextContentLong", "tdWPElementTexts", "ElementID=" + lElementID.ToString() + " AND TextName='DimSymbolSettings_" + lDimensionID.ToString() + "' ");
            int lDisplayMode = 0;
            int lOrientation = 0;
            int lShowDesc = 0;
            string strClassCombobox = string.Empty;
            string strClassSymbol = string.Empty;
            string strClassSymbolActive = string.Empty;
            string strClassSymbolDisabled = string.Empty;

            if (!string.IsNullOrEmpty(strDimensionElementTexte))
            {
                // The settings text must have at least seven ';'-separated fields in this order:
                // display mode, orientation, show-description, combobox class, symbol class,
                // active class, disabled class; with fewer fields the indexing throws.
                string[] strDimXYZ = strDimensionElementTexte.Split(';');
                lDisplayMode = dorrador.Sys.Tools.DataTypeFunctions.glCInt(strDimXYZ[0]);
                lOrientation = dorrador.Sys.Tools.DataTypeFunctions.glCInt(strDimXYZ[1]);
                lShowDesc = dorrador.Sys.Tools.DataTypeFunctions.glCInt(strDimXYZ[2]);
                strClassCombobox = strDimXYZ[3];
                strClassSymbol = strDimXYZ[4];
                strClassSymbolActive = strDimXYZ[5];
                strClassSymbolDisabled = strDimXYZ[6];
            }
            msAllDimensionDefinations = msAllDimensionDefinations +
                            lDimensionID.ToString() + ";" + lDisplayMode.ToString() + ";" + strClassCombobox + ";" + strClassSymbolActive + ";";

            //append the last dimensionValueID = -1 wenn diensionvalue = 0 (nicht mandetory)
            bool blastValue = true;
            // In mode 0 the first pass writes -1 without advancing, to match the blank first
            // option of the combobox, and later passes write each value ID. Values 5 and 7 give
            // -1,5,7 in mode 0 and 5,7 in mode 1; with no values nothing is added, not even -1.
            frsDimensionValues.MoveFirst();
            while (!frsDimensionValues.EOF)
            {
                if (lDisplayMode == 0 & blastValue)
                {
                    msAllDimensionDefinations = msAllDimensionDefinations + "-1,";
                    blastValue = false;
                }
                else
                {
                    msAllDimensionDefinations = msAllDimensionDefinations + frsDimensionValues[0].lValue.ToString() + ",";
                    frsDimensionValues.MoveNext();
                }
            }
            frsDimensionValues.MoveFirst();

            // The trailing comma is removed and the entry is closed with '|', for example
            // 12;0;cbo;act;-1,5,7|.
            msAllDimensionDefinations = msAllDimensionDefinations.TrimEnd(',');
            msAllDimensionDefinations = msAllDimensionDefinations + "|";


            if (lDisplayMode == 0)
                mbDrawCombobox(oPortalInfo, ref osHTML, sElementName, lProductID, lDimensionID, ref frsDimensionValues, strClassCombobox);
            else if (lDisplayMode == 1)
                mbDrawSymbols(oPortalInfo, ref osHTML, sElementName, lElementID, lProductID, lDimensionID, ref frsDimensionValues, lOrientation, lShowDesc, strClassSymbolDisabled, strClassCombobox, strClassSymbol, strClassSymbolActive);

            osHTML.bAppend("<br>");
            return true;
        }
        /// <summary>
        /// Writes one wrapper div for each value, holding the image with an optional label before
        /// it (lShowDesc 1) or after it (lShowDesc 2); with orientation 1 the divs sit inline. IDs
        /// follow the pattern element, type, D, dimension, V, value: element ve1, dimension 3,
        /// value 10 gives ve1_vDivD3V10 and ve1_imgD3V10.
        /// </summary>
        private static bool mbDrawSymbols(PortalInfo oPortalInfo, ref FastString osHTML, string sElementName, int lElementID, int lProductID, int lDimensionID, ref FastRecordset frsDimensionValues, int lOrientation, int lShowDesc, string sClassDesc, string sClassSymbol, string sClassSymbolActiv, string sClassSymbolDisabled)
        {
            int lImgDocID;
            string IMGDocPath = string.Empty;
            string strValueDesc = string.Empty;
            string strJSAddEvent = "";

            frsDimensionValues.MoveFirst();
            while (!frsDimensionValues.EOF)
            {
                // Column 2 holds the image document ID; 0 means the value has no image.
                lImgDocID = frsDimensionValues[2].lValue;
                strValueDesc = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, frsDimensionValues[1].sValue, oPortalInfo.sLanguage);


                //item
                string strItemID = sElementName + "_imgD" + lDimensionID.ToString() + "V" + frsDimensionValues[0].lValue.ToString();

                //mousevent click
                strJSAddEvent = msGetSymbolOnClickEvent(sElementName, lDimensionID, frsDimensionValues[0].lValue, lProductID, sClassSymbol, sClassSymbolActiv);

                if (lImgDocID != 0)
                {
                    bool bUseSSL = false;
                    bool bIsWebPortal = true;

                    // With absolute links, the SSL flag follows the portal and the path is
                    // requested with the webportal flag off.
                    if (oPortalInfo.bUseAbsoluteLinks)
                    {
                        bUseSSL = oPortalInfo.bSSL;
                        bIsWebPortal = false;
                    }

                    string strFileExtension = "";
                    IMGDocPath = Toolfunctions.gsGetDocumentPortalPath(oPortalInfo, bUseSSL, lImgDocID, false, "", ref strFileExtension, "", bIsWebPortal);


                    osHTML.bAppend("<div id=\"" + sElementName + "_vDivD" + lDimensionID.ToString() + "V" + frsDimensionValues[0].lValue.ToString() + "\" ");
                    if (lOrientation == 1)
                        osHTML.bAppend(" style=\"display: inline-block;\" ");
                    osHTML.bAppend(">");

                    if (lShowDesc == 1)
                        mbDrawSymbolDesc(oPortalInfo, ref osHTML, lDimensionID, frsDimensionValues[0].lValue, sElementName, strValueDesc, sClassDesc);


                    osHTML.bAppend("<img align=\"absmiddle\" id=\"" + strItemID + "\" ");
                    osHTML.bAppend(strJSAddEvent); // jsevents in html object füllen
                    osHTML.bAppend(" style=\"cursor: pointer;\" ");
                    osHTML.bAppend(" title=\"" + strValueDesc + "\" ");
                    osHTML.bAppend(" alt=\"" + strValueDesc + "\" ");
                    osHTML.bAppend(" src=\"" + IMGDocPath + "\" ");

                    // The value preselected by the default variant gets the active class and the
                    // others get the normal class; no class attribute is written when the chosen
                    // class is empty.
                    if (mbSelectValue(lDimensionID, frsDimensionValues[0].lValue))
                    {
                        if (!string.IsNullOrEmpty(sClassSymbolActiv))
                            osHTML.bAppend(" class=\"" + sClassSymbolActiv + "\" ");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(sClassSymbol))
                            osHTML.bAppend(" class=\"" + sClassSymbol + "\" ");
                    }


                    osHTML.bAppend("/>");

                    if (lShowDesc == 2)
                        mbDrawSymbolDesc(oPortalInfo, ref osHTML, lDimensionID, frsDimensionValues[0].lValue, sElementName, strValueDesc, sClassDesc);
                    osHTML.bAppend("</div>");
                }
                else //zeige text statt document
                {
                    // A value without an image document gets only a text placeholder with its
                    // description, with no wrapper div and no click handler.
                    osHTML.bAppend(" Symbol fehlt: " + strValueDesc + " ");
                }

                //record
                frsDimensionValues.MoveNext();
            }


            return true;
        }

        /// <summary>
        /// Builds the extra update calls from the static fields: panel reload, then price update,
        /// then image update, each added only when its field is non-empty. It returns an empty
        /// string when none is configured, so it relies on bDraw having set the fields.
        /// </summary>
        private static string msGetAdditionalEvents(string sElementName, int lProductID)
        {
            string strJSAddEvent = string.Empty;
            if (!string.IsNullOrEmpty(msUpdatePanals))
                strJSAddEvent = " mSymbolUpdatePanalReload('" + sElementName + "','" + msUpdatePanals + "','" + mlElementPageID.ToString() + "','" + lProductID.ToString() + "'); ";

            if (!string.IsNullOrEmpty(msPriceFieldID))
                strJSAddEvent = strJSAddEvent + " mSymbolUpdateProductPrice('" + sElementName + "','" + msPriceFieldID + "','" + lProductID.ToString() + "'," + mlUpdatePricePreText.ToString() + "); ";

            if (!string.IsNullOrEmpty(msProductImageID))
                strJSAddEvent = strJSAddEvent + " mSymbolUpdateProductImage('" + msProductImageID + "','" + lProductID.ToString() + "'); ";

            return strJSAddEvent;
        }
        private static string msGetSymbolOnClickEvent(string sElementName, int lDimensionID, int lDimensionValueID, int lProductID, string sClassSymbol, string sClassSymbolActive)
        {
            // Arguments are placed in single-quoted JavaScript strings because the result ends up
            // inside a double-quoted onclick attribute.
            string strJSAddEvent = "mOnSymbolClick('" + sElementName + "','" + lDimensionID.ToString() + "','" + lDimensionValueID.ToString() + "','" + sClassSymbol + "','" + sClassSymbolActive + "'); ";
            // The click first marks the chosen value, then reports the change for this dimension
            // and product, and then runs the configured extra updates.
            strJSAddEvent = strJSAddEvent +
                " mOnSymbolElementValueChanged('" + sElementName +
                "','" + lDimensionID.ToString() + "','" + lProductID.ToString() + "'); ";

            strJSAddEvent = strJSAddEvent + msGetAdditionalEvents(sElementName, lProductID);

            string strEvent = " onclick=\"" + strJSAddEvent + "\" ";

            return strEvent;
        }
        private static string msGetComboboxOnChangeEvent(string sElementName, int lDimensionID, int lProductID)
        {
            // The dropdown handler follows the same order as the symbol click: the combobox
            // change, then the value-changed report, then the extra updates.
            string strJSAddEvent = "mOnSymbolComboboxChange('" + sElementName + "','" + lDimensionID.ToString() + "'); ";
            strJSAddEvent = strJSAddEvent +
                " mOnSymbolElementValueChanged('" + sElementName + "','" +
                lDimensionID.ToString() + "','" + lProductID.ToString() + "'); ";

            strJSAddEvent = strJSAddEvent + msGetAdditionalEvents(sElementName, lProductID);

            string strEvent = " onchange=\"" + strJSAddEvent + "\" ";

            return strEvent;

        }

        /// <summary>
        /// Writes a value caption inside the portal's label tag, with a class attribute only when a
        /// class is given.
        /// </summary>
        private static bool mbDrawSymbolDesc(PortalInfo oPortalInfo, ref FastString osHTML, int lDimensionValueID, int lDimensionID, string sElementName, string sValueDesc, string sClassDesc)
        {


            osHTML.bAppend("<" + oPortalInfo.sLabelTag);
            osHTML.bAppend(" id=\"" + sElementName + "_IMGdescD" + lDimensionID.ToString() + "V" + lDimensionValueID.ToString() + "\" ");
            if (!string.IsNullOrEmpty(sClassDesc))
                osHTML.bAppend(" class=\"" + sClassDesc + "\" ");


            osHTML.bAppend(">");
            osHTML.bAppend(sValueDesc);
            osHTML.bAppend("</" + oPortalInfo.sLabelTag + ">");


            return true;
        }
        /// <summary>
        /// Dimension caption label with the ID element_DimDesc followed by the dimension ID, for
        /// example ve1_DimDesc3.
        /// </summary>
        private static bool mbDrawDimensionDesc(PortalInfo oPortalInfo, ref FastString osHTML, int lDimensionID, string sElementName, string sDesc, string sClassDesc)
        {
            osHTML.bAppend("<" + oPortalInfo.sLabelTag);
            osHTML.bAppend(" id=\"" + sElementName + "_DimDesc" + lDimensionID.ToString() + "\" ");
            if (!string.IsNullOrEmpty(sClassDesc))
                osHTML.bAppend(" class=\"" + sClassDesc + "\" ");

            osHTML.bAppend(">");
            osHTML.bAppend(sDesc);
            osHTML.bAppend("</" + oPortalInfo.sLabelTag + ">");
            return true;
        }


        /// <summary>
        /// Draws a select named DimensionID_ plus the dimension ID, with a -1 option showing a
        /// non-breaking space before the first real value. That leading option is written only when
        /// at least one value exists, so an empty value list gives an empty select. Option IDs
        /// follow element_cboD, dimension, V, value, for example ve1_cboD3V10.
        /// </summary>
        private static bool mbDrawCombobox(PortalInfo oPortalInfo, ref FastString osHTML, string sElementName, int lProductID, int lDimensionID, ref FastRecordset frsDimensionValues, string sClassCombobox)
        {
            bool bOK = true;
            bool bDimensionValueOK = false;
            string strValueDesc = string.Empty;

            string strJSAddEvent = msGetComboboxOnChangeEvent(sElementName, lDimensionID, lProductID);

            osHTML.bAppend("<select ");
            osHTML.bAppend(strJSAddEvent);
            osHTML.bAppend(" id=\"" + sElementName + "_" + lDimensionID.ToString() + "\" ");
            osHTML.bAppend(" name=\"DimensionID_" + lDimensionID.ToString() + "\" ");

            if (!string.IsNullOrEmpty(sClassCombobox))
                osHTML.bAppend(" class=\"" + sClassCombobox + "\" ");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            frsDimensionValues.MoveFirst();
            while (!frsDimensionValues.EOF)
            {
                bDimensionValueOK = true;
                string strItemID = sElementName + "_cboD" + lDimensionID.ToString() + "V" + frsDimensionValues[0].lValue.ToString();

                if (bOK)
                {
                    osHTML.bAppend("   <option value=\"-1\"");

                    strValueDesc = "\u00A0";
                    osHTML.bAppend(" >" + strValueDesc + "</option>" + StringFunctions.vbCrLf());
                    bOK = false;
                }

                if (bDimensionValueOK)
                {
                    osHTML.bAppend("   <option value=\"" + frsDimensionValues[0].lValue.ToString() + "\"");
                    osHTML.bAppend(" id=\"" + strItemID + "\" ");

                    // The option that matches the default variant's value for this dimension is
                    // marked selected.
                    if (mbSelectValue(lDimensionID, frsDimensionValues[0].lValue))
                        osHTML.bAppend(" selected ");

                    strValueDesc = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, frsDimensionValues[1].sValue, oPortalInfo.sLanguage);
                    // Angle brackets in the translated description are escaped so the text can't
                    // open a tag inside the option.
                    strValueDesc = StringFunctions.Replace(strValueDesc, "<", "&lt;", true);
                    strValueDesc = StringFunctions.Replace(strValueDesc, ">", "&gt;", true);

                    osHTML.bAppend(" >" + strValueDesc + "</option>" + StringFunctions.vbCrLf());
                }
                frsDimensionValues.MoveNext();
            }
            osHTML.bAppend("</select>" + StringFunctions.vbCrLf());


            return true;
        }

        /// <summary>
        /// The DimensionSortOrder text lists dimension IDs separated by ';'. Each row's SortIndex
        /// column is set to the position of its ID in that list, and IDs not listed get -1: the
        /// list 7;3 gives dimension 7 index 0, dimension 3 index 1 and dimension 9 index -1. The
        /// IDs are matched as exact strings, and the recordset is then passed to
        /// DataTools.gbReOrderRs with column 2. With an empty setting the order is left unchanged.
        /// </summary>
        private static void mReorderDimensionRS(PortalInfo oPortalInfo, int lElementID, ref Recordset rsProductDimensions)
        {
            //Sind in den Wept_Texten eine Sortierung für die Dimensionen hinterlegt, dann...
            string strSortDimension = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "TextContentLong", "tdWPElementTexts", "ElementID=" + lElementID.ToString() + " AND TextName='DimensionSortOrder'");
            if (string.IsNullOrEmpty(strSortDimension))
                return;

            int lIndex;
            string[] arrSortDimension = strSortDimension.Split(';');
            //only dimensions are settet in the list get the index in the recordset
            while (!rsProductDimensions.EOF)
            {
                lIndex = Array.IndexOf(arrSortDimension, rsProductDimensions[0].sValue);
                rsProductDimensions[2].Value = lIndex;
                rsProductDimensions.MoveNext();
            }
            //reorder rs
            rsProductDimensions.MoveFirst();
            DataTools.gbReOrderRs(ref rsProductDimensions, 2);
        }
        private static bool mbCheckDimension(ClientInfo oClientInfo, int lProductID, int lDimensionID, int lValueID)
        {
            string sFrom;
            string sWhere;

            sFrom = "tdDimensionCombinations dc" +
                    " INNER JOIN tdProductVariants pv ON dc.VariantID=pv.VariantID";

            sWhere = "pv.ProductID=" + lProductID.ToString() +
                     " AND pv.IsExpired=0" +
                     " AND pv.HideInWebshop=0" +
                     " AND (pv.ValidFrom IS NULL OR pv.ValidFrom<GetDate())" +
                     " AND (pv.ValidTo IS NULL OR pv.ValidTo>=GetDate())";
            sWhere = DataTools.gsClauseAnd(sWhere, "dc.DimensionID=" + lDimensionID.ToString() + " AND dc.DimensionValueID=" + lValueID.ToString());

            bool dbExists = DataMethods.gbDBExists(oClientInfo, "pv.VariantID", sFrom, sWhere);
            return dbExists;
        }
        /// <summary>
        /// Returns true only when the default rows contain exactly this dimension/value pair; with
        /// null or empty default rows it returns false, and the cursor is left moved.
        /// </summary>
        private static bool mbSelectValue(int lDimensionID, int lDimensionValueID)
        {
            if (mfrsDefaultVariant != null)
            {
                mfrsDefaultVariant.MoveFirst();
                if (mfrsDefaultVariant.EOF)
                    return false;
                else
                {
                    while (!mfrsDefaultVariant.EOF)
                    {
                        if (mfrsDefaultVariant[0].lValue == lDimensionID && mfrsDefaultVariant[1].lValue == lDimensionValueID)
                            return true;

                        mfrsDefaultVariant.MoveNext();
                    }
                }
            }
            else
                return false;

            return false;
        }

        /// <summary>
        /// Joins the default rows into a dimension-value string and looks up the matching variant
        /// ID. It requires a positive ID and a true variant status, and only then stores the ID as
        /// VariantID and returns true. Any earlier exit leaves VariantID as the caller set it.
        /// </summary>
        private static bool mbCheckDefaultVariantStatus(PortalInfo oPortalInfo, int lProductID)
        {
            string strDimenstionValues = string.Empty;
            if (mfrsDefaultVariant == null)
            {
                return false;
            }
            else
            {
                mfrsDefaultVariant.MoveFirst();
                if (mfrsDefaultVariant.EOF)
                    return false;

                while (!mfrsDefaultVariant.EOF)
                {
                    //build the value string (like in the javascript functions) like: x1-y1_x2-y2_x3-y3
                    while (!mfrsDefaultVariant.EOF)
                    {
                        if (!string.IsNullOrEmpty(strDimenstionValues))
                            strDimenstionValues = strDimenstionValues + "_";

                        // Rows (3,10) and (4,22) give 3-10_4-22.
                        strDimenstionValues = strDimenstionValues + mfrsDefaultVariant[0].lValue.ToString() + "-" + mfrsDefaultVariant[1].lValue.ToString();

                        mfrsDefaultVariant.MoveNext();
                    }
                }

                int lDefaultVariantID = StockVariant.glGetVariantID(oPortalInfo.oClientInfo, lProductID, strDimenstionValues);

                if (lDefaultVariantID <= 0) // variant doesnt exists
                    return false;

                //check variant (status, date) to decide to show a var or not (picture price webshopstatus)
                if (ProductFunctions.gbGetVariantStatus(oPortalInfo, lProductID, lDefaultVariantID, new DateTime(0)) == false)
                    return false;

                //set varid for websession ... (without auto draw information)
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "VariantID", lDefaultVariantID);

                return true;
            }
        }
    }
}
