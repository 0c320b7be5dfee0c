/*
 * Renders the sales order positions as a paged HTML table inside a POST form, with an add-to-cart
 * cell on each row, and handles that form's submission by adding the chosen position's product to
 * the shop cart. bDraw loads the SalesOrderPos list definition from tdWPDBLists (filter, fields,
 * tables, column widths, headers, formats) and keeps the page, page size, record count and page
 * count in web portal parameters keyed by element ID. Clicking a cart cell writes the position ID
 * into the hidden frmValue_ field and submits the form. bExecuteCmd reads that ID back and adds
 * the position's product, variant and quantity to the cart.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    /// <summary>
    /// Element for lists:
    /// - Element and his children for list elements 
    ///     (tdWpElements.Properties: ClassHead, Class, ClassTR, ClassA)
    /// </summary>
    // -------------------------------------------------------------------------
    public class SalesOrderPosList : WPElement
    {
        // ---------------------------------------------------------------------
        public override bool bDraw(FastString osHTML)
        {
            string sFormatExt;
            string sFormatTRExt;
            string sFormatTRAExt;
            string sFormatAExt;
            string sFormatHeadExt;
            string sDBListName;
            var bDetail = false;
            string sDetailText = "";

            string sImageShoppingCart;

            bool bTranslateHead;

            int lRecordsPerPage;
            int lLinkCol;
            int lIdx;

            if (!bReadProps()) return false;

            var oProps = this.oProps;

            // Each WPFormat*Ext property takes precedence; the matching Class* property is used
            // only when it is empty.
            sFormatExt = oProps.get_sProp("WPFormatExt", "");
            if (sFormatExt.bIsNullOrEmpty()) sFormatExt = oProps.get_sProp("Class", "");

            sFormatTRExt = oProps.get_sProp("WPFormatTRExt", "");
            if (sFormatTRExt.bIsNullOrEmpty()) sFormatTRExt = oProps.get_sProp("ClassTR", "");

            sFormatTRAExt = oProps.get_sProp("WPFormatTRAExt", "");
            if (sFormatTRAExt.bIsNullOrEmpty()) sFormatTRAExt = oProps.get_sProp("ClassTRA", "");

            sFormatAExt = oProps.get_sProp("WPFormatAExt", "");
            if (sFormatAExt.bIsNullOrEmpty()) sFormatAExt = oProps.get_sProp("ClassA", "");

            sFormatHeadExt = oProps.get_sProp("WPFormatHeadExt", "");
            if (sFormatHeadExt.bIsNullOrEmpty()) sFormatHeadExt = oProps.get_sProp("ClassHead", "");

            sImageShoppingCart = oProps.get_sProp("ImageShoppingCart", "");
            int lPageID = oProps.get_lProp("LinkPageID");
            bTranslateHead = oProps.get_bProp("TranslateHead");

            lRecordsPerPage = oProps.get_lProp("RecordsPerPage");
            // LinkCol is 1-based in the properties and 0-based here; an unset 0 becomes -1,
            // meaning no link column.
            lLinkCol = oProps.get_lProp("LinkCol") - 1;


            // A configured cart image is taken from the portal's img upload folder for the current
            // database; otherwise a default image under the web root is used.
            string sPath = moPortalInfo.oClientInfo.sWebPageRoot + "/Customupload/" +  moPortalInfo.oClientInfo.oClientProperties.get_sCurrentDatabase() + "/WebPortal/" + moPortalInfo.sPortalName + "/img/";
            if (!string.IsNullOrEmpty(sImageShoppingCart)) sImageShoppingCart = sPath + sImageShoppingCart;
            else sImageShoppingCart = moPortalInfo.oClientInfo.sWebPageRoot + "/web/Img/shopping_cart_empty.png";

            // The tooltip text ShoppingCartToolTip is emitted on the cart image only when it is
            // not empty.
            var sToolTip = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ShoppingCartToolTip");

            sDBListName = "SalesOrderPos";

            // This list definition row drives the rest of the draw; without it nothing is rendered
            // and false is returned.
            Recordset oListsRs = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdWPDBLists", "DBListName=" + DataTools.gsStr2Sql(sDBListName));

            if (oListsRs.EOF) return false;

            // A detail link needs a target page plus either detail text or a link column; it is
            // dropped again below if the list has no DetailField.
            if (lPageID != 0)
            {
                sDetailText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DetailDesc");
                if (sDetailText.bIsNotNullOrEmpty() || lLinkCol > -1) bDetail = true;
            }

            bool bWhite = false;

            string sWhere;
            string sFieldList;
            string sDetailField = "";

            // The filter is the list's DefaultClause combined with its processed SettingClause,
            // and web portal parameters are then substituted into the result.
            sWhere = oListsRs.get_Item("DefaultClause").sValue;
            string sSettingClause = oListsRs.get_Item("SettingClause").sValue;
            sSettingClause = ListFunctions.gsReplaceSettingClause(moPortalInfo, sSettingClause);
            sWhere = sWhere.gsClauseAnd(sSettingClause);
            sWhere = Toolfunctions.gsReplaceWPParams(moPortalInfo, sWhere);


            sFieldList = oListsRs.get_Item("FieldList").sValue;
            if (bDetail)
            {
                sDetailField = oListsRs.get_Item("DetailField").sValue;
                // The detail field is placed after the list's own fields and before the two ID
                // fields appended further down.
                if (sDetailField.bIsNotNullOrEmpty()) sFieldList += "," + sDetailField;
                else bDetail = false;
            }

            // The page number defaults to 1, and that default is written back to the parameter.
            var lListPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + lElementID.ToString());
            if (lListPage == 0)
            {
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + lElementID.ToString(), 1);
                lListPage = 1;
            }


            // Page size comes from the element's ListRecordsPerPage_ parameter if it is set, else
            // from the RecordsPerPage property, else 200; the result is stored as
            // ListRecordsPerPageCurr_.
            var lRecordsPerPageCurr = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordsPerPage_" + lElementID.ToString());
            if (lRecordsPerPageCurr > 0) lRecordsPerPage = lRecordsPerPageCurr;
            if (lRecordsPerPage == 0) lRecordsPerPage = 200;
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordsPerPageCurr_" + lElementID.ToString(), lRecordsPerPage);

            var lRecordCount = DataMethods.glGetDBCount(moPortalInfo.oClientInfo, oListsRs.get_Item("TableNames").sValue, sWhere, "*");
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordCount_" + lElementID.ToString(), lRecordCount);

            // Integer division rounds up here: 450 records at 200 per page gives 1 + 449 / 200 = 3
            // pages, and 0 records gives 1 + (-1) / 200 = 1, because C# division truncates toward
            // zero.
            var lPageCount = 1 + (lRecordCount - 1) / lRecordsPerPage;
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPageCount_" + lElementID.ToString(), lPageCount);

            // A stored page beyond the last page is pulled back to the last page and saved.
            if (lListPage > lPageCount)
            {
                lListPage = lPageCount;
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + lElementID.ToString(), lListPage);
            }

            // ReSharper disable once RedundantAssignment
            int lMax = 0;

            // Wenn keine Datenendlich ist aber ein EmpyElementID angegeben ist
            if (lRecordCount == 0)
            {
                // With no records and an EmptyElementID set, that element is drawn instead of the
                // table.
                int lEmptyElementID = base.oProps.get_lProp("EmptyElementID");
                if (lEmptyElementID != 0)
                {
                    bDrawElement(osHTML, lEmptyElementID);
                    return true;
                }
            }


            
            // The hidden frmValue_ field starts at -1 and is set to a position ID by a cart cell
            // click just before submit.
            osHTML.bAppend("<form method='POST' id='frm_" + lElementID.ToString() + "' action='' >");
            osHTML.bAppend("<input type='hidden' name='frmValue_" + lElementID.ToString() + "' id='frmValue_" + lElementID.ToString() + "' value='-1' >");

            osHTML.bAppend("<table");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sFormatExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatExt + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            string sColWidths = oListsRs.get_Item("ColWidths").sValue;

            // Holds a right-align attribute for each column, filled only for the first 100
            // columns; every access below is guarded by an index under 100.
            var sColAlignment = new string[100];

            if (sColWidths.bIsNotNullOrEmpty())
            {
                string[] sColWidth = StringFunctions.Split(sColWidths, ",");

                lMax = sColWidth.Length;
                osHTML.bAppend("<colgroup>" + StringFunctions.vbCrLf());
                for (lIdx = 0; lIdx <= (lMax - 1); lIdx++)
                {
                    // A negative width marks a right-aligned column, and its absolute value is the
                    // width. Example: "120,-60" gives widths 120 and 60, with the second column
                    // aligned right.
                    if (DataTypeFunctions.glCInt(sColWidth[lIdx]) < 0)
                    {
                        osHTML.bAppend("<col width=\"" + (-(DataTypeFunctions.glCInt(sColWidth[lIdx]))).ToString() + "\" />" + StringFunctions.vbCrLf());
                        if (lIdx < 100) sColAlignment[lIdx] = " align=\"right\" ";
                    }
                    else osHTML.bAppend("<col width=\"" + sColWidth[lIdx] + "\" />" + StringFunctions.vbCrLf());
                }

                // Adds a 20-wide column for the cart cell, plus a 30-wide column for the detail
                // link when that is enabled.
                osHTML.bAppend("<col width=\"20\" />" + StringFunctions.vbCrLf());
               
                if (bDetail) osHTML.bAppend("<col width=\"30\" />" + StringFunctions.vbCrLf());
                osHTML.bAppend("</colgroup>" + StringFunctions.vbCrLf());
            }

            // Without a separate alternate row class, every row uses the normal row class.
            if (sFormatTRAExt.bIsNullOrEmpty()) sFormatTRAExt = sFormatTRExt;

            if (oProps.get_bProp("ShowHead"))
            {
                string sHeaders = oListsRs.get_Item("Headers").sValue;
                if (sHeaders.bIsNotNullOrEmpty())
                {
                    string[] sCols = StringFunctions.Split(sHeaders, ",");

                    // lMax now holds the header count instead of the width count and later serves
                    // as the default link column.
                    lMax = sCols.Length;
                    osHTML.bAppend("<tr");
                    if (sFormatHeadExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatHeadExt + "\"");
                    osHTML.bAppend(">");
                    for (lIdx = 0; lIdx <= (lMax - 1); lIdx++)
                    {
                        osHTML.bAppend("<td");
                        if (lIdx < 100) osHTML.bAppend(sColAlignment[lIdx]);
                        osHTML.bAppend(">");
                        // translate Header
                        if (bTranslateHead)
                            osHTML.bAppend(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sCols[lIdx], moPortalInfo.sLanguage));
                        else osHTML.bAppend(sCols[lIdx]);

                        osHTML.bAppend("</td>");
                    }

                    osHTML.bAppend("<td align=\"center\">&nbsp;</td>");
                    // The extra empty header cell for the detail link is added only while no link
                    // column is set.
                    if (bDetail && lLinkCol == -1) osHTML.bAppend("<td>&nbsp;</td>");
                    osHTML.bAppend("</tr>" + StringFunctions.vbCrLf());
                }
            }

            // Appending 99 commas ensures every column index below 100 has a format entry even
            // when ColFormats is short; "0,2" yields 101 entries.
            var sColFormats = StringFunctions.Split(oListsRs.get_Item("ColFormats").sValue + new string(',', 99), ",");
            // The position and product IDs are appended as the last two fields; they drive the
            // cart button and the link but are not shown as columns.
            sFieldList += ",sop.orderposid AS SOPosID,sop.productid AS SOPProductID";

            // Positions without a ProductID above 0 are left off the page.
            sWhere = sWhere.gsClauseAnd("SOP.ProductID > 0"); // Schlüssel / Blanko Felder unterdrücken.
            var oListRs = DataMethods.grsGetDBRecordsetPage(moPortalInfo.oClientInfo, lListPage, lRecordsPerPage, sFieldList, oListsRs.get_Item("TableNames").sValue, sWhere, "", oListsRs.get_Item("OrderField").sValue);
            // A failed page query ends the draw with false, leaving the table and form unclosed in
            // osHTML.
            if (oListRs == null) return false;

            var bTranslateValues = base.oProps.get_bProp("TranslateValues");

            bool bEnableShoppingCartButton = true;
            if (bDetail)
            {
                // With a detail link but no LinkCol, the link goes into column lMax, the count
                // last taken from headers or column widths.
                if (lLinkCol == -1) lLinkCol = lMax;
            }

            string sValue;

            while (!oListRs.EOF)
            {
                var lSOPosID = oListRs.get_Item("SOPosID").lValue;
                var lSOPProductID = oListRs.get_Item("SOPProductID").lValue;

                // Rows alternate, starting with the normal row class and then the alternate class.
                if (bWhite)
                {
                    sFormatExt = sFormatTRAExt;
                    bWhite = false;
                }
                else
                {
                    sFormatExt = sFormatTRExt;
                    bWhite = true;
                }

                osHTML.bAppend("<tr");
                if (sFormatExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatExt + "\"");
                osHTML.bAppend(">");

                // Leaves out the two appended ID fields. When a detail field is present and the
                // link column lies before it (the last remaining field), the detail field is left
                // out as well.
                lMax = oListRs.Fields.Count() - 2;
                if (bDetail && lLinkCol < (lMax - 1)) lMax--;

                for (lIdx = 0; lIdx <= (lMax - 1); lIdx++)
                {
                    var oField = oListRs.get_Fields(lIdx);
                    osHTML.bAppend("<td");
                    if (lIdx < 100)
                    {
                        osHTML.bAppend(sColAlignment[lIdx]);
                        osHTML.bAppend(">");

                        // Columns with format "2" are shown as numbers with 2 decimals; columns
                        // from index 100 on are always shown as plain text.
                        if (sColFormats[lIdx] == "2") sValue = DataTypeFunctions.gsFormatNumber(oField.cValue, 2);
                        else sValue = oField.sValue;
                    }
                    else
                    {
                        osHTML.bAppend(">");
                        sValue = oField.sValue;
                    }

                    // Werte übersetzen
                    if (bTranslateValues)
                    {
                        // Only the Name1 and Unit fields are translated.
                        if (oField.Name == "Name1" || oField.Name == "Unit")
                        {
                            sValue = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sValue, moPortalInfo.sLanguage);
                        }
                    }

                    // ReSharper disable once InvertIf
                    if (lIdx == lLinkCol)
                    {
                        // The link target comes from the last field, the appended product ID, and
                        // is passed as a product parameter; a field with any other name is passed
                        // as a Name=Value replacement.
                        oField = oListRs.get_Fields(oListRs.Fields.Count() - 1);
                        string sPageLink;
                        if (oField.Name == "ProductID" || oField.Name == "SOPProductID") sPageLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", 0, oField.lValue);
                        else
                        {
                            string sReplaceExp = oField.Name + "=" + oField.sValue;
                            sPageLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sReplaceExp);
                        }

                        osHTML.bAppend("<a ");
                        if (sFormatAExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatAExt + "\"");
                        osHTML.bAppend(" href=\"" + sPageLink + "\"");
                        osHTML.bAppend(">");
                        // When the link sits on the detail field, that field's value is replaced
                        // by the DetailDesc text.
                        if (lIdx == oListRs.Fields.Count() - 3) sValue = sDetailText;
                        osHTML.bAppend(sValue);
                        osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
                    }
                    else osHTML.bAppend(sValue);

                    osHTML.bAppend("</td>");
                }

                // Quick- Add Funktion disablen wenn Shop Bedingung vorlieht
                if (DataMethods.gbDBExists(moPortalInfo.oClientInfo, "ProductID", "tdSalesOrderPos", "(ProductID IN (SELECT  ShipmentCondProductID from tdShipmentConditions) " +
                    "OR ProductID IN (SELECT PaymentCondProductID from tdPaymentConditions ) OR ProductID IN (SELECT ProductID from tdCoupons))  and OrderPosID = " + lSOPosID.gs2Sql()))
                    bEnableShoppingCartButton = false;

                // Quickadd wenn Produkt online (aktiv und nicht versteckt)
                if (lSOPProductID > 0)
                {
                    var lPaymentCondProductID = GeneralProperties.glGetGeneralProperty(moPortalInfo.oClientInfo, "WebportalShop_PaymentCondProductID");
                    var lShipmentCondProductID = GeneralProperties.glGetGeneralProperty(moPortalInfo.oClientInfo, "WebportalShop_ShipmentCondProductID");

                    // The configured payment and shipment products are excluded too. Otherwise the
                    // product must be in tdWebshopProducts, with neither InActive nor HidePRoduct
                    // set to -1.
                    if (lSOPProductID == lPaymentCondProductID || lSOPProductID == lShipmentCondProductID) bEnableShoppingCartButton = false;

                    if (bEnableShoppingCartButton)
                    {
                        bEnableShoppingCartButton = DataMethods.gbDBExists(moPortalInfo.oClientInfo,
                            "1", "tdWebshopProducts W INNER JOIN tdPRoducts P ON P.ProductID=W.ProductID", "P.ProductID=" + lSOPProductID + " AND P.InActive <> -1 AND W.HidePRoduct <>-1");

                    }
                }


                if (bEnableShoppingCartButton == true)
                {
                    // The click stores this position's ID in the hidden field and submits the form
                    // for bExecuteCmd to read.
                    var sClick = " document.all.frmValue_" + lElementID.ToString() + ".value='" + oListRs.get_Item("SOPosID").lValue + "' ; ";
                    sClick += "document.all.frm_" + lElementID.ToString() + ".submit();";

                    osHTML.bAppend("<td align=\"center\" onclick=\"" + sClick + "\" >");
                    osHTML.bAppend("<img ");
                    if (!string.IsNullOrEmpty(sToolTip)) osHTML.bAppend(" title='" + sToolTip + "' ");

                    osHTML.bAppend(" src='" + sImageShoppingCart + "' ");
                    osHTML.bAppend(">");

                    osHTML.bAppend("</td>" + StringFunctions.vbCrLf());
                }
                else
                {
                    osHTML.bAppend("<td>&nbsp;</td>" + StringFunctions.vbCrLf());
                }

                osHTML.bAppend("</tr>" + StringFunctions.vbCrLf());
      
                // Reset so that the next row is checked from scratch.
                bEnableShoppingCartButton = true;
                oListRs.MoveNext();
            }


            osHTML.bAppend("</table>" + StringFunctions.vbCrLf());
            // Sends this element's ID as txtWebPortalCmd along with the posted form.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID + "\" >");
            osHTML.bAppend("</form>" + StringFunctions.vbCrLf());


            return true;
        }
        // ---------------------------------------------------------------------
        public override bool bExecuteCmd()
        {
            if (!bReadProps()) return false;

            var oForm = new DynamicObject();

            bool bIgnorePosQuantity = base.oProps.get_bProp("IgnorePosQuantity");
            int lSOPosID;
            Recordset oRsOrderPos;
            decimal dQuantity;

            // Copies every posted field except the last into a DynamicObject so that values can be
            // read by name.
            for (int lIdx = 0; lIdx <= (moPortalInfo.oRequest.Form.Count - 2); lIdx++)
                oForm.set_Prop(moPortalInfo.oRequest.Form.Keys[lIdx], moPortalInfo.oRequest.Form[lIdx]);

            // 0 means no position was chosen, and nothing is added.
            lSOPosID = oForm.get_lProp("frmValue_" + lElementID.ToString(), 0);
            if (lSOPosID == 0) return false;

            int lVariantID = 0;
            int lProductID = 0;
            // The LEFT JOIN returns one row per variant of the position, or a single row without a
            // variant, and each row is added to the cart separately.
            oRsOrderPos = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "SOP.ProductID, SOP.Quantity, SOPV.VariantID",
                "tdSalesOrderPos SOP LEFT JOIN tdSalesOrderPosVariants SOPV ON Sopv.OrderPosID = SOP.OrderPosID", "SOP.OrderPosID=" + lSOPosID.gs2Sql());
            while (!oRsOrderPos.EOF)
            {
                // The position's quantity is used unless IgnorePosQuantity is set, in which case 1
                // is used.
                if(!bIgnorePosQuantity) dQuantity = oRsOrderPos.get_Item(1).cValue;
                else dQuantity = 1;

                lProductID = oRsOrderPos.get_Item(0).lValue;
                lVariantID = oRsOrderPos.get_Item(2).lValue;

                if (lVariantID > 0)
                {
                    // A variant above 0 is mapped to its MainVariantID for the same product before
                    // it is added.
                    lVariantID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "MainVariantID", "tdProductVariants", "VariantID=" + lVariantID.ToString() + " AND ProductID=" + lProductID.ToString());
                }
                
                ShopFunctions.glAddProduct(moPortalInfo, lProductID, lVariantID, dQuantity, 1);
              
                // Errors left by the add are cleared after each row.
                moPortalInfo.oClientInfo.oErrors.bClear();
                oRsOrderPos.MoveNext();
            }

            oRsOrderPos.Close();
            return true;
        }
    }
}
