/*
 * Builds a report that lists storage devices, meaning warehouses whose device type is non-zero,
 * either as a plain list or, when the chkShowProducts parameter is "-1", as the stock of each
 * product per device, grouped by warehouse. The host reads the caption, header, body pages, page
 * count and group header texts through the interface methods. All of them read the same XML
 * parameters and use msGetClause for filtering, so the header columns, body fields and page count
 * have to agree on mode, variants and joins. In product mode the body edits each fetched row
 * before returning it: it converts and formats the quantity and blanks product data that repeats
 * within a warehouse group.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PE = dorrador.Sys.Main.PublicEnums;
using IntP = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using WXml = dorrador.Sys.Xml;
using Data = dorrador.Sys.Data;
using wfProductUnits = dorrador.TalsaLor.Base.ProductUnits;
using dorrador.Sys.Permissions;


namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class WarehouseDevices : IRptInterface
    {
        /// <summary>
        /// The caption is translated for the client and does not depend on sParams.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Lagermittelverzeichnis");
        }


        /// <summary>
        /// Only the group header request yields text. Every other info string kind returns an empty
        /// string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, IntP.wfEnumRptInfoStrings nInfoString)
        {
            string sInfoString = "";

            if (nInfoString == IntP.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // RptGroupValue is the warehouse ID that the product-mode body selects as
                // RptGroupValue. The host passes it back here for each group.
                int iWarehouseID = DataTypeFunctions.glCInt(WXml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")); 
                int iDeviceType;
                string sWarehouseDesc = DataMethods.gsGetDBValue(oClientInfo, "WarehouseDesc", "tdWarehouses", "WarehouseID=" + iWarehouseID, "", Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                // The device type is read first because the description lives in
                // tdWarehouseDeviceTypes and is keyed by that type. If no value is found, 0 is the
                // default.
                iDeviceType = DataMethods.glGetDBValue(oClientInfo, "WarehouseDeviceType", "tdWarehouses", "WarehouseID=" + iWarehouseID, 0, Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                string sDeviceTypeDesc = DataMethods.gsGetDBValue(oClientInfo, "DeviceTypeDesc", "tdWarehouseDeviceTypes", "DeviceType=" + iDeviceType, "", Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                // For example, "Shelf 3" with the type "Pallet" gives "Shelf 3(Pallet)", with no
                // space before the parenthesis.
                sInfoString = sWarehouseDesc + "(" + sDeviceTypeDesc + ")";
            }

            return sInfoString;
        }


        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // Only the text "-1" counts as checked. Any other value, including a missing one,
            // selects device mode.
            bool bShowProducts = WXml.XmlFunctions.gsGetXMLText(sParams, "chkShowProducts", "") == "-1";
            // Variants need both the WWS4 edition and the checkbox. The same expression appears in
            // grsGetRptBody and glGetRptPageCount, so the variant column appears and disappears
            // consistently.
            bool bWithVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && (WXml.XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1");

            clsRptHeader oHeader = new clsRptHeader();

            if (bShowProducts)
            {
                // In order, these columns line up with the body's ProductNumber, Matchcode,
                // optional VariantDesc, WarehouseQuantity and WarehouseUnit fields.
                oHeader.gAddItem("70", "Artikelnummer", IntP.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("*", "Kurzbezeichnung", IntP.wfEnumAligns.wfEnumAlignsLeft);
                if (bWithVariants)
                {
                    oHeader.gAddItem("27%", "Variante", IntP.wfEnumAligns.wfEnumAlignsLeft);
                }

                oHeader.gAddItem("50", "Menge", IntP.wfEnumAligns.wfEnumAlignsRight);
                oHeader.gAddItem("35", "ME", IntP.wfEnumAligns.wfEnumAlignsLeft);
            }
            else
            {
                // These four columns correspond to the device-mode fields: device description,
                // type description, parent description and main parent description.
                oHeader.gAddItem("120", "Lagermittel", IntP.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("120", "Typ", IntP.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("120", "Lagerplatz", IntP.wfEnumAligns.wfEnumAlignsLeft);
                oHeader.gAddItem("*", "Lagerort", IntP.wfEnumAligns.wfEnumAlignsLeft);
            }

            // The German captions are translated in one pass after every column has been added.
            oHeader.gbTranslateDescriptions(oClientInfo);
            return oHeader;
        }


        public Data.Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            string sFields;
            string sTables;
            string sClause;
            string sGroup = "";
            string sOrder;
            int lGroupSaver = 0;
            int lCounter = 0;
            int lPageSize;
            Recordset oRecordset;
            bool bWithVariants;
            bool bShowProducts;
            decimal decQuantity = 0;

            // This uses the reporting page size, the same one glGetRptPageCount divides by, so
            // page numbers match.
            lPageSize = Settings.glGetPageSize(oClientInfo, PE.wfEnumPageSize.wfPageSizeReporting);
            bWithVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && (WXml.XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1");
            bShowProducts = WXml.XmlFunctions.gsGetXMLText(sParams, "chkShowProducts", "") == "-1";

            if (!bShowProducts)
            {
                // tdWarehouses is joined three times. w is the device, wp is its direct parent and
                // wmp is its main parent. The inner joins drop devices that lack a parent, a main
                // parent or a known device type.
                sFields = "w.WarehouseDesc, wdt.DeviceType AS EntityWarehouseDeviceTypes," +
                    "wdt.DeviceTypeDesc,wp.WarehouseDesc, wmp.WarehouseID as EntityMainWarehouses, wmp.WarehouseDesc ";
                sTables = "tdWarehouses w " +
                            " INNER JOIN tdWarehouses wp ON w.ParentID=wp.WarehouseID " +
                            " INNER JOIN tdWarehouses wmp ON w.MainParentID=wmp.WarehouseID " +
                    " INNER JOIN tdWarehouseDeviceTypes wdt ON w.WarehouseDeviceType=wdt.DeviceType ";


                sClause = msGetClause(oClientInfo, sParams);
                sOrder = "w.WarehouseDesc";
                // Device-mode rows are returned without any post-processing.
                return DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroup, sOrder, Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }

            // WarehouseQuantity starts as an empty text column and is filled in the loop below.
            // The raw summed amount stays in HIDDENWarehouseQuantity.
            sFields = "w.WarehouseID AS RptGroupValue, " +
                " p.ProductID AS EntityProducts, p.ProductNumber, p.Matchcode, " +
                (BasicFunctions.IIf(bWithVariants, "pv.VariantDesc, ", "")) +
                " SUM(sw.WarehouseQuantity) AS HIDDENWarehouseQuantity, " +
                " CONVERT(nVarchar(50),'') AS WarehouseQuantity, " +
                " sw.WarehouseUnit, p.BaseUnit AS HIDDENBaseUnit, " +
                " p.StockUnit AS HIDDENStockUnit ";
            sTables = "tdProducts p " +
                " INNER JOIN tdStockMain sm ON p.ProductID = sm.ProductID " +
                " INNER JOIN tdStockWarehouses sw ON sm.StockMainID = sw.StockMainID " +
                " INNER JOIN tdWarehouses as w on sw.WarehouseID = w.WarehouseID " +
                " INNER JOIN tdWarehouses wmp ON w.MainParentID=wmp.WarehouseID ";
            if (bWithVariants)
            {
                // The outer join keeps stock rows that have no matching variant. For those rows
                // VariantDesc is null.
                sTables += "        LEFT OUTER JOIN tdProductVariants pv ON sw.VariantID = pv.VariantID ";
                sTables += "               AND sm.ProductID=pv.ProductID";
            }

            sClause = msGetClause(oClientInfo, sParams);

            // Every non-aggregated field is grouped, so quantities are summed per warehouse,
            // product, variant and stock unit. The same product stored in two units yields two
            // rows.
            sGroup = " w.WarehouseDesc, w.WarehouseID, p.ProductID, p.ProductNumber, p.Matchcode, " +
            (BasicFunctions.IIf(bWithVariants, "pv.VariantDesc, ", "")) +
            "sw.WarehouseUnit, p.BaseUnit, p.StockUnit";
            // Sorting by RptGroupValue after the description keeps each warehouse's rows together
            // even when two warehouses share a description.
            sOrder = " w.WarehouseDesc, RptGroupValue, ProductNumber";
            oRecordset = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroup, sOrder, Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);


            while (!oRecordset.EOF)
            {
                // Converts the summed quantity from the row's unit into decQuantity, which
                // gsFormatUnit uses below. The boolean result is ignored.
                wfProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, oRecordset.Fields["HIDDENWarehouseQuantity"].cValue, oRecordset.Fields["WarehouseUnit"].sValue, oRecordset.Fields["EntityProducts"].lValue, ref decQuantity);
                // diese Schleife dient zum gruppieren für dne Bericht im Lagermittelverzeichnis
                if (lCounter != oRecordset.Fields["RptGroupValue"].lValue)
                {
                    // This is the first row of a new warehouse, so the product stays visible and
                    // becomes the reference. lCounter starts at 0, so the first row of each page
                    // lands here.
                    lGroupSaver = oRecordset.Fields["EntityProducts"].lValue;
                }
                else
                {
                    // A repeat of the previous row's product in the same warehouse is blanked, so
                    // the product is shown once. For example, warehouse 5 with P1/red, P1/blue and
                    // P2 shows P1 only on the red row.
                    if (lGroupSaver == oRecordset.Fields["EntityProducts"].lValue)
                    {
                        oRecordset.Fields["EntityProducts"].Value = 0;
                        oRecordset.Fields["ProductNumber"].Value = "";
                        oRecordset.Fields["Matchcode"].Value = "";
                    }
                    else
                    {
                        // A different product in the same warehouse becomes the new reference and
                        // stays visible.
                        lGroupSaver = oRecordset.Fields["EntityProducts"].lValue;
                    }
                }
                string sBaseUnit = oRecordset.Fields["HIDDENBaseUnit"].sValue;

                // The formatted quantity text is written into the placeholder column that the
                // header labels Menge.
                oRecordset.Fields["WarehouseQuantity"].Value = wfProductUnits.ProductUnit.gsFormatUnit(oClientInfo, oRecordset.Fields["EntityProducts"].lValue, oRecordset.Fields["WarehouseUnit"].sValue, decQuantity, 0, ref sBaseUnit);

                // Remembers this row's warehouse for the group comparison on the next row.
                lCounter = oRecordset.Fields["RptGroupValue"].lValue;
                oRecordset.MoveNext();
            }

            return oRecordset;
        }


        /// <summary>
        /// The report has no footer.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }


        /// <summary>
        /// The report has no group footers.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }


        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lRecordCount;
            int lPageSize;
            bool bWithVariants;
            bool bShowProducts;
            string sTables;
            // The page count must use the same mode, filter and joins as grsGetRptBody, or the
            // number of pages will not match the body.
            bShowProducts = WXml.XmlFunctions.gsGetXMLText(sParams, "chkShowProducts", "") == "-1";
            string sClause = msGetClause(oClientInfo, sParams);

            bWithVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && (WXml.XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1");

            if (bShowProducts == false)
            {
                sTables = "tdWarehouses w " +
                    " INNER JOIN tdWarehouses wmp ON w.MainParentID=wmp.WarehouseID ";
                sClause = msGetClause(oClientInfo, sParams);
                lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }
            else
            {
                sTables = ("tdProducts p " +
                    " INNER JOIN tdStockMain sm ON p.ProductID = sm.ProductID " +
                    " INNER JOIN tdStockWarehouses sw ON sm.StockMainID = sw.StockMainID " +
                    " INNER JOIN tdWarehouses as w on sw.WarehouseID = w.WarehouseID " +
                    " INNER JOIN tdWarehouses wmp ON w.MainParentID=wmp.WarehouseID ");
                if (bWithVariants)
                {
                    sTables = sTables + (" LEFT OUTER JOIN tdProductVariants pv ON sw.VariantID = pv.VariantID ");
                    sTables = sTables + ("               AND sm.ProductID=pv.ProductID");
                }
                sClause = msGetClause(oClientInfo, sParams);
                string sFields = "p.ProductID,w.WarehouseID";
                if (bWithVariants)
                    sFields += ",PV.VariantID";
                // Appending GROUP BY to the clause counts one row per product, warehouse and, with
                // variants, variant, rather than counting raw stock rows.
                lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause + " GROUP BY " + sFields, "*", Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            }




            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, PE.wfEnumPageSize.wfPageSizeReporting);
                // This is ceiling division. For example, 45 records with a page size of 20 give
                // (44 / 20) + 1 = 3 pages.
                return (((lRecordCount - 1) / lPageSize) + 1);
            }
            else
            {
                // With no records the count is 0 pages, and the page size is never read.
                return 0;
            }
        }


        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause;
            string sGroupClause;
            string sCondition;
            bool bShowProducts = WXml.XmlFunctions.gsGetXMLText(sParams, "chkShowProducts", "") == "-1";
            //Abteilungen oder andere Lagerorte haben immer einen Device Typ gleich 0
            //auch neu angelegte Lagerorte haben den Wert 0
            //deshalb nur nach <>0 filtern
            sClause = "w.WarehouseDeviceType<>0 AND w.WarehouseDeviceType IS NOT NULL";
            // Each semicolon-separated entry pairs an XML parameter with a comparison in which $1
            // takes that parameter's value. Here the range filters the main parent warehouse
            // (wmp).
            sCondition = "txtWarehouseFromExt:wmp.WarehouseDesc>='$1';txtWarehouseToExt:wmp.WarehouseDesc<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, WXml.XmlFunctions.gsBuildClauseFromXML(sCondition, sParams));

            // This range applies to the device's own description (w) rather than to its main
            // parent.
            sCondition = "txtWarehouseDeviceFromExt:w.WarehouseDesc>='$1';txtWarehouseDeviceToExt:w.WarehouseDesc<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, WXml.XmlFunctions.gsBuildClauseFromXML(sCondition, sParams));

            // Device mode stops here because its queries have no p alias, so the product filters
            // below would not resolve.
            if (bShowProducts == false)
            {
                return sClause;
            }

            sCondition = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, WXml.XmlFunctions.gsBuildClauseFromXML(sCondition, sParams));
            // cboProductGroup holds a group name. An empty value adds no product group filter.
            sCondition = WXml.XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
            if (sCondition.bIsNotNullOrEmpty())
            {
                // Without the subgroup checkbox, only products of exactly this group match.
                if ((WXml.XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups", "") != "-1"))
                {
                    sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + sCondition.gs2Sql());
                }
                else
                {
                    // With subgroups, the group's ProductGroupTree path is used as a LIKE prefix.
                    // A tree of "01.03" matches "01.03" itself and "01.03.02". If no path is
                    // found, the filter falls back to an exact group match.
                    sGroupClause = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sCondition.gs2Sql(), "", Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (sGroupClause.bIsNotNullOrEmpty())
                        sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups" +
                            " WHERE ProductGroupTree LIKE " + (sGroupClause + "%").gs2Sql() + ")");
                    else
                        sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + sCondition.gs2Sql());

                }
            }

            return sClause;
        }
    }
}
