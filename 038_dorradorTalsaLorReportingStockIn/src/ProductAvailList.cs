/*
 * Builds a stock availability report for products and their main variants: current stock, planned
 * disposals and additions up to a reference date, available stock and reservations. The host calls
 * these members through the report interface. The page count and body share the same table joins
 * from msGetTables and the same filter from msGetClause, so the number of pages agrees with the
 * rows the body returns. The body runs one paged, grouped query, then fills the computed columns
 * row by row. For products whose type is a combination, it can insert one row per sub-product.
 * Events let handlers rewrite the header, the clause and the query parts before they are used.
 */
using System;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

using dorrador.TalsaLor.Reporting;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using RptHeaderEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockReservation;


namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class ProductAvailList : IRptInterface
    {
        /// <summary>
        /// Returns the number of report pages. It returns zero when the reference date lies before
        /// today; gsGetRptInfoString explains that case to the user.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            DateTime datDateTo;
            // The reference date is optional. If it is missing or unparsable, the date check is
            // skipped and the report runs without a date limit.
            if (DataTypeFunctions.gbDate(datDateTo = DataTypeFunctions.gdtCDate(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo"))))
            {
                if (DateTime.Today > datDateTo)
                {
                    // Zukunftsdatum
                    return 0;
                }
            }
            // Counts one key per product and main-variant pair, with ISNULL turning "no variant"
            // into 0. This mirrors the body's grouping by ProductID and MainVariantID, so the
            // count matches the grouped rows.
            string sFields = "DISTINCT CONVERT(nvarchar, p.productid) + '_' + CONVERT(nvarchar, ISNULL(pv.MainVariantID,0))";
            string sTable = msGetTables();
            int lCount = DataMethods.glGetDBCount(oClientInfo, sTable, msGetClause(oClientInfo, sParams), sFields);
            if (lCount > 0)
            {
                int lPageSize = 0;
                lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up to whole pages. For example, 45 rows at a page size of 20 give
                // (44/20)+1 = 3 pages, and 40 rows give (39/20)+1 = 2.
                return ((lCount - 1) / lPageSize) + 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// The report has no footer; returning null leaves it out.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, String sParams, ref String sRepeatParam)
        {

            return null;
        }

        /// <summary>
        /// The report has no group footers.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, String sParams, object vntGroupValue)
        {

            return null;
        }

        /// <summary>
        /// Builds the column header. The fourteen entries follow the order of the body's visible
        /// columns, from ProductNumber through BaseUnit, skipping EntityProducts and the
        /// Hidden-prefixed fields. A column added to the body therefore needs a matching entry here
        /// in the same place. Entries flagged gFormatHiddenLandscape are marked as hidden for
        /// landscape layout.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, String sParams)
        {
            clsRptHeader oRptHeader = new clsRptHeader();
            oRptHeader.gAddItem("70", "Artikelnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHeader.gAddItem("*", "Kurzbezeichnung");
            oRptHeader.gAddItem("150", "Kurzbez. Zusatz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)RptHeaderEnums.wfEnumRptHeaderItems.gFormatHiddenLandscape);
            oRptHeader.gAddItem("150", "Bezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)RptHeaderEnums.wfEnumRptHeaderItems.gFormatHiddenLandscape);
            oRptHeader.gAddItem("150", "Bez. Zusatz", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)RptHeaderEnums.wfEnumRptHeaderItems.gFormatHiddenLandscape);
            oRptHeader.gAddItem("90", "EAN-Nummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)RptHeaderEnums.wfEnumRptHeaderItems.gFormatHiddenLandscape);
            oRptHeader.gAddItem("80", "HSt-Nr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft ,"",(int)RptHeaderEnums.wfEnumRptHeaderItems.gFormatHiddenLandscape);
            oRptHeader.gAddItem("90", "Artikelgruppe", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft ,"" ,(int)RptHeaderEnums.wfEnumRptHeaderItems.gFormatHiddenLandscape);
            oRptHeader.gAddItem("140", "Lagerbestand", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHeader.gAddItem("140", "Disponierte Abgänge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHeader.gAddItem("140", "Disponierte Zugänge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHeader.gAddItem("140", "Verfügbar", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHeader.gAddItem("140", "Reservierungsbestand", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)RptHeaderEnums.wfEnumRptHeaderItems.gFormatHiddenLandscape);
            oRptHeader.gAddItem("35", "ME", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            DynamicObject oEventParams = new DynamicObject();
            oEventParams.set_Prop("Params", sParams);
            oEventParams.set_Prop("Header", oRptHeader);
            string sReport = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // An after-event handler may add or change header items before the captions are
            // translated on the next line.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReport, "", oEventParams);
            oRptHeader.gbTranslateDescriptions(oClientInfo);
            return oRptHeader;
        }

        /// <summary>
        /// Returns one page of report rows. It first queries the grouped product rows, then
        /// computes stock, available stock, reservations and formatted planning quantities per row
        /// in code. When requested, it expands combination products into their sub-products.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            string sDateClause = string.Empty;
            DateTime datDateTo = DataTypeFunctions.gdtCDate(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo"));
            if (DataTypeFunctions.gbDate(datDateTo))
            {
                // This condition limits the planning subqueries in the field list to deliveries up
                // to the reference date.
                sDateClause = "DeliveryDate<=" + datDateTo.gs2Sql();
            }

            bool bAll = DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions"));
            bool bResolveCombinations = DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkResolveCombinations"));

            int lDivisionNr = 0;
            // With all divisions selected, lDivisionNr stays 0 and no division condition is added.
            // The same 0 is passed to the stock functions below.
            if (!bAll)
            {
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
                sDateClause = sDateClause.gsClauseAnd("DivisionNr=" + lDivisionNr);
            }

            // The prefix is needed because the clause is appended after "Quantity>0" inside the
            // subqueries. When empty, the subqueries sum all planning rows.
            if (sDateClause.bIsNotNullOrEmpty())
                sDateClause = " AND " + sDateClause;

            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string sClause = msGetClause(oClientInfo, sParams);

            // Select-Felder und Tabellen:
            string sFields = "pv.MainVariantID AS HiddenMainVariantID, p.ProductID AS EntityProducts, p.ProductNumber,  p.Matchcode + ISNULL(', ' + MIN(pv2.VariantDesc),''),p.MatchcodeAdd,p.Name1,p.Name2, ISNULL(pv.EANNumber, p.EANNumber), ";
            sFields += " p.ManufacturerNumber, ";
            // HiddenDisposals sums positive planning quantities and HiddenAdditions negates the
            // sum of negative ones, so both come out positive. For example, planning rows +5, +3
            // and -4 give disposals 8 and additions 4.
            sFields += "pg.ProductGroupDesc,'' AS ProductStock,  (SELECT SUM(Quantity) FROM tdProductPlanning pp WHERE pp.ProductID=p.ProductID AND pp.VariantID=ISNULL(pv.MainVariantID,0) AND Quantity>0 " + sDateClause + ") AS  HiddenDisposals,  -(SELECT SUM(Quantity) FROM tdProductPlanning pp WHERE pp.ProductID=p.ProductID AND pp.VariantID=ISNULL(pv.MainVariantID,0) AND Quantity<0 " + sDateClause + ") AS HiddenAdditions, '' AS Disposals,'' AS Additions,'' AS ProductAvailableStock,'' AS ProductStockReservations, p.BaseUnit";
            string sTable = msGetTables();
            string sOrder = "p.ProductNumber, MIN(pv.VariantDesc)";

            // Gruppenfelder:
            string sGroup = "p.ProductID, p.ProductNumber, p.Matchcode,p.MatchcodeAdd,p.Name1,p.Name2, p.EANNumber, pv.EANNumber, pg.ProductGroupDesc, pv.MainVariantID, p.BaseUnit";
            sGroup += ",p.ManufacturerNumber ";

            // The product-type join and the HiddenCombination flag are only queried when
            // combinations are to be resolved. This is why the loop tests bResolveCombinations
            // before reading that field.
            if (bResolveCombinations)
            {
                sTable += " INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID";
                sFields += ", pt.IsCombination AS HiddenCombination";
                sGroup += ", pt.IsCombination";
            }

            DynamicObject oEventParams = new DynamicObject();
            oEventParams.set_Prop("Params", sParams);
            oEventParams.set_Prop("Fields", sFields);
            oEventParams.set_Prop("Table", sTable);
            oEventParams.set_Prop("Clause", sClause);
            oEventParams.set_Prop("Group", sGroup);
            oEventParams.set_Prop("Order", sOrder);
            string sReport = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "Report", "");
            // Handlers may rewrite any query part. The values are read back afterwards, and a part
            // removed from the event object becomes an empty string.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportBody", sReport, "", oEventParams);
            sFields = oEventParams.get_sProp("Fields", "");
            sTable = oEventParams.get_sProp("Table", "");
            sClause = oEventParams.get_sProp("Clause", "");
            sGroup = oEventParams.get_sProp("Group", "");
            sOrder = oEventParams.get_sProp("Order", "");

            Recordset rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, /*Page*/lPage, lPageSize, sFields, sTable, sClause, sGroup, sOrder);


            bool bInternalLanguage = false;
            // The flag is set when the current language differs from the InternalLanguage
            // property, which defaults to "D". Only then are product group descriptions
            // translated.
            if (oClientInfo.oClientProperties.sCurrentLanguage != GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage", "D", 0, 0))
                bInternalLanguage = true;
            while (!rs.EOF)
            {
                // The planning sums are formatted in the product's base unit for display, while
                // the raw sums stay in the Hidden columns.
                rs.get_Item("Disposals").Value = ProductUnit.gsFormatUnit(oClientInfo, rs.get_Unsafe("EntityProducts").lValue, rs.get_Unsafe("BaseUnit").sValue, DataTypeFunctions.gcCCur(rs.get_Unsafe("HiddenDisposals").sValue));
                rs.get_Item("Additions").Value = ProductUnit.gsFormatUnit(oClientInfo, rs.get_Unsafe("EntityProducts").lValue, rs.get_Unsafe("BaseUnit").sValue, DataTypeFunctions.gcCCur(rs.get_Unsafe("HiddenAdditions").sValue));

                if (bInternalLanguage)
                    rs.get_Item("ProductGroupDesc").Value = Dictionary.gsTranslate(oClientInfo, rs.get_Unsafe("ProductGroupDesc").sValue);

                rs.get_Item("ProductStock").Value = StockProductInfo.gcGetProductStock(oClientInfo, rs.get_Unsafe("EntityProducts").lValue, rs.get_Unsafe("HiddenMainVariantID").lValue, rs.get_Unsafe("BaseUnit").sValue, lDivisionNr);
                rs.get_Item("ProductAvailableStock").Value = StockProductInfo.gcGetProductAvailableStock(oClientInfo, rs.get_Unsafe("EntityProducts").lValue, rs.get_Unsafe("HiddenMainVariantID").lValue, rs.get_Unsafe("BaseUnit").sValue, -1, -1, -1, lDivisionNr, datDateTo);
                // Reservations take the all-divisions flag rather than the division number.
                rs.get_Item("ProductStockReservations").Value = ReservationFunctions.gcReservationQuantity(oClientInfo, rs.get_Unsafe("EntityProducts").lValue, rs.get_Unsafe("HiddenMainVariantID").lValue, 0, 0, bAll);

                // Sub-product rows are inserted directly after the combination row within the same
                // recordset.
                if (bResolveCombinations && rs.get_Unsafe("HiddenCombination").bValue)
                {
                    mAddCombinations(oClientInfo, rs, sDateClause, bInternalLanguage, lDivisionNr, datDateTo);
                }

                rs.MoveNext();
            }

            oEventParams = new DynamicObject();
            oEventParams.set_Prop("rs", rs);
            oEventParams.set_Prop("Params", sParams);
            oEventParams.set_Prop("Page", lPage);

            // A final event passes the filled recordset, the parameters and the page number so
            // handlers can adjust the rows before they are returned.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProductAvailList.cs", "GetRptBody", "", oEventParams);


            return rs;
        }

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Verfügbarkeitsliste");
        }

        /// <summary>
        /// Returns a user message when the reference date lies before today, which is the same case
        /// where the page count returns zero. Otherwise it returns an empty string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            DateTime datDateTo;
            if (DataTypeFunctions.gbDate(datDateTo = DataTypeFunctions.gdtCDate(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo"))))
            {
                if (DateTime.Today > datDateTo)
                {
                    // Der Stichtag für die Artikeldisposition muss in der Zukunft liegen.
                    return Dictionary.gsTranslate(oClientInfo, "Der Stichtag für die Artikeldisposition muss in der Zukunft liegen.");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The LEFT JOIN on variants keeps products without variants, giving them NULL variant
        /// columns. The second variant join, pv2, looks up the main variant's description.
        /// </summary>
        private string msGetTables()
        {
            string sTable = "tdProducts p " +
                " LEFT JOIN tdProductVariants pv on pv.ProductID = p.ProductID " +
                " LEFT JOIN tdProductGroups pg on p.ProductGroup=pg.ProductGroupName " +
                "LEFT JOIN tdProductVariants pv2 ON pv.MainVariantID = pv2.VariantID";
            return sTable;
        }

        /// <summary>
        /// Builds the WHERE condition shared by the page count and the body. It is assembled from
        /// fixed conditions and the XML parameters, then passed through a ReportClause event that
        /// may replace it.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = "";

            // Artikelvorgaben aus xml auslesen:
            sClause = "p.InActive=0";
            // The IS NULL branch keeps products that have no variant row from the LEFT JOIN.
            sClause = sClause.gsClauseAnd("(pv.IsExpired IS NULL OR pv.IsExpired=0)");

            string sAttributeClause = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "AttributeClause");
            if (sAttributeClause.bIsNotNullOrEmpty())
            {
                // Rewrites table-qualified column names to the alias p used in msGetTables;
                // otherwise the attribute condition would not match the query's table names.
                sAttributeClause = Sys.Tools.StringFunctions.Replace(sAttributeClause, "tdProducts.","p.", false);
                sClause = sClause.gsClauseAnd(sAttributeClause);
            }
            // Each entry pairs an XML parameter name with a condition template containing $1. The
            // pairs cover the product number range and the matchcode range, and the library builds
            // the conditions from the parameters that are present.
            string sXmlClauseMapping = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            sClause = sClause.gsClauseAnd(dorrador.Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sXmlClauseMapping, sParams));

            string sProductGroup = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboProductGroup");
            if (sProductGroup.bIsNotNullOrEmpty())
            {
                // Without the subgroup option, only the exact group matches.
                if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups").bIsNullOrEmpty())
                    sClause = sClause.gsClauseAnd("p.ProductGroup=" + sProductGroup.gs2Sql());
                else
                {
                    // With the subgroup option, the group's tree value T is looked up. Every group
                    // whose tree value starts with T matches, which includes the group itself.
                    string sProductGroupTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sProductGroup.gs2Sql());
                    if (sProductGroupTree.bIsNotNullOrEmpty())
                        sClause = sClause.gsClauseAnd("p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sProductGroupTree + "%").gs2Sql() + ")");
                    else
                        sClause = sClause.gsClauseAnd("p.ProductGroup=" + sProductGroup.gs2Sql());
                }
            }
            int lMainSupplierID = DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtMainSupplierID"));
            // A supplier ID of 0, which is also what a missing or non-numeric parameter yields if
            // glCInt returns 0 for it, adds no supplier filter.
            if (lMainSupplierID != 0)
            {
                sClause = sClause.gsClauseAnd("p.MainSupplier=" + lMainSupplierID);
            }

            DynamicObject oEventParams = new DynamicObject();
            oEventParams.set_Prop("Params", sParams);
            oEventParams.set_Prop("Clause", sClause);
            string sReport = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oEventParams);
            sClause = oEventParams.get_sProp("Clause", "");

            return sClause;
        }

        /// <summary>
        /// Inserts one row per sub-product of the combination at the current row and fills each
        /// through mSetCombData. The sub-product list comes from tdProductCombinations.
        /// </summary>
        private void mAddCombinations(ClientInfo oClientInfo, Recordset rsCpy, string sDateClause, bool bTranslate, int lDivisionNr, DateTime dtDate)
        {
            // The position is saved so that, after the inserts move the cursor, the caller's loop
            // resumes from the combination row itself.
            int lPosition = rsCpy.AbsolutePosition;
            int lProductID = rsCpy.get_Unsafe("EntityProducts").lValue;
            
            Recordset rsSub = DataMethods.grsGetDBRecordset(oClientInfo, "SubProductID", "tdProductCombinations", "MainProductID=" + lProductID);
            while (!rsSub.EOF)
            {
                rsCpy.Insert(rsCpy.AbsolutePosition + 1);

                mSetCombData(oClientInfo, rsCpy, rsSub.get_Item("SubProductID").lValue, sDateClause, bTranslate, lDivisionNr, dtDate);
                rsSub.MoveNext();
            }
            rsCpy.AbsolutePosition = lPosition;
        }

        /// <summary>
        /// Fills the current, newly inserted row of rsCpy for one sub-product. It uses a separate
        /// grouped query restricted to that product, with the same tables and the combination flag
        /// join.
        /// </summary>
        private void mSetCombData(ClientInfo oClientInfo, Recordset rsCpy, int lProductID, string sDateClause, bool bTranslate, int lDivisionNr, DateTime dtDate)
        {
            string sFields = "pv.MainVariantID AS HiddenMainVariantID, p.ProductID AS EntityProducts, p.ProductNumber,  p.Matchcode + ISNULL(', ' + MIN(pv2.VariantDesc),''),p.MatchcodeAdd,p.Name1,p.Name2, ISNULL(pv.EANNumber, p.EANNumber), pg.ProductGroupDesc,'' AS ProductStock,  (SELECT SUM(Quantity) FROM tdProductPlanning pp WHERE pp.ProductID=p.ProductID AND pp.VariantID=ISNULL(pv.MainVariantID,0) AND Quantity>0 " + sDateClause + ") AS  HiddenDisposals,  -(SELECT SUM(Quantity) FROM tdProductPlanning pp WHERE pp.ProductID=p.ProductID AND pp.VariantID=ISNULL(pv.MainVariantID,0) AND Quantity<0 " + sDateClause + ") AS HiddenAdditions, '' AS Disposals,'' AS Additions,'' AS ProductAvailableStock,'' AS ProductStockReservations, p.BaseUnit";
            string sTable = msGetTables();

            string sClause = "p.ProductID =" + lProductID;

            string sGroup = "p.ProductID, p.ProductNumber, p.Matchcode,p.MatchcodeAdd,p.Name1,p.Name2, p.EANNumber, pv.EANNumber, pg.ProductGroupDesc, pv.MainVariantID, p.BaseUnit";

            sTable += " INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID";
            sFields += ", pt.IsCombination AS HiddenCombination";
            sGroup += ", pt.IsCombination";

            Recordset rsSub = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable, sClause, sGroup);

            // Values are copied by column index. The column order of this field list therefore
            // decides which report column receives each value.
            foreach (Field oSubField in rsSub.Fields)
            {
                rsCpy.get_Item(oSubField.Index).Value = rsSub.get_Item(oSubField.Index).Value;
            }

            // As in the main loop, planning sums are formatted in the base unit, and group
            // descriptions are translated only when bTranslate is set.
            rsCpy.get_Item("Disposals").Value = ProductUnit.gsFormatUnit(oClientInfo, rsSub.get_Item("EntityProducts").lValue, rsSub.get_Item("BaseUnit").sValue, DataTypeFunctions.gcCCur(rsSub.get_Item("HiddenDisposals").sValue));
            rsCpy.get_Item("Additions").Value = ProductUnit.gsFormatUnit(oClientInfo, rsSub.get_Item("EntityProducts").lValue, rsSub.get_Item("BaseUnit").sValue, DataTypeFunctions.gcCCur(rsSub.get_Item("HiddenAdditions").sValue));
            if (bTranslate)
                rsCpy.get_Item("ProductGroupDesc").Value = Dictionary.gsTranslate(oClientInfo, rsSub.get_Item("ProductGroupDesc").sValue);

            rsCpy.get_Item("ProductStock").Value = StockProductInfo.gcGetProductStock(oClientInfo, rsSub.get_Item("EntityProducts").lValue, rsSub.get_Item("HiddenMainVariantID").lValue, rsSub.get_Item("BaseUnit").sValue, lDivisionNr);
            rsCpy.get_Item("ProductAvailableStock").Value = StockProductInfo.gcGetProductAvailableStock(oClientInfo, rsSub.get_Item("EntityProducts").lValue, rsSub.get_Item("HiddenMainVariantID").lValue, rsSub.get_Item("BaseUnit").sValue, -1, -1, -1, lDivisionNr, dtDate);
        }
    }
}
