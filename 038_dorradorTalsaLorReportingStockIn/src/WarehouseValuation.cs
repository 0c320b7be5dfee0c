/*
 * Builds a paged stock valuation report that lists stock quantities per product, and per variant
 * when variants are shown, and values them with a price column picked from the valuation-type
 * parameter. Quantities are listed per warehouse or summed over all warehouses. The report host
 * calls the IRptInterface members. grsGetRptBody appends the attribute SQL fragments that
 * goGetRptHeader writes into the instance fields, so without that earlier call on the same
 * instance the attribute columns are left out. The body, the page count and mcGetSum each rebuild
 * nearly the same joins, grouping and HAVING from the XML parameters, and each takes its filter
 * from msGetClause. Both footers total the valuation through mcGetSum, either for the whole report
 * or for one warehouse group.
 */
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    /// <summary>
    /// Report implementation whose methods are stateless apart from the three attribute SQL
    /// fragments below.
    /// </summary>
    public class WarehouseValuation : IRptInterface
    {
        /// <summary>
        /// Extra select-list text for attribute columns, filled by reference in goGetRptHeader and
        /// appended to the body's field list.
        /// </summary>
        private string sAttrFields;
        /// <summary>
        /// Extra GROUP BY text for the attribute columns, appended after the body's grouping list
        /// so the attribute fields can be selected unaggregated.
        /// </summary>
        private string sAttrGroupFields;
        /// <summary>
        /// Extra FROM text, joined after the manufacturer lookup in the body query; mcGetSum and
        /// the page count never use these fragments.
        /// </summary>
        private string sAttrTables;

        #region IRptInterface Member

        /// <summary>
        /// The caption is a dictionary key translated for the client's language.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Lagerbewertungsliste");
        }

        /// <summary>
        /// Only the group header info string is built here; every other info kind returns an empty
        /// string. The group value is the RptGroupValue of the body rows, meaning the warehouse ID,
        /// or 0 in summed mode.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sRet = "";

            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // A group value of 0 means warehouses are summed, so no warehouse header is shown.
                if (DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")) == 0)
                {
                    return "";
                }

                // An unknown warehouse ID gives an empty description, but the header line is still
                // produced.
                string sWarehouseDesc = DataMethods.gsGetDBValue(oClientInfo, "WarehouseDesc", "tdWarehouses", "WarehouseID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")), "");
                sRet = "$EntityWarehouses$" + Dictionary.gsTranslate(oClientInfo, "Lagerort") + ": " + sWarehouseDesc;
            }
            return sRet;
        }

        /// <summary>
        /// Builds the visible columns. The thirteen fixed headers, fourteen with variants, match in
        /// order the body columns other than RptGroupValue, EntityProducts and the HIDDEN-prefixed
        /// ones, and the attribute columns follow them.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // Variants count as shown only when the client holds the WWS4 edition and the checkbox
            // value is exactly "-1". Every method repeats this test so that header, body, footers
            // and page count agree on the layout.
            bool bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";

            clsRptHeader objHeaderArr = new clsRptHeader();

            objHeaderArr.gAddItem("70", "Artikelnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NONE);
            objHeaderArr.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NONE);
            objHeaderArr.gAddItem("*", "Kurzbez. Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NORESULTS);
            objHeaderArr.gAddItem("120", "Bezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NORESULTS);
            objHeaderArr.gAddItem("120", "Bez. Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NORESULTS);
            objHeaderArr.gAddItem("150", "Hersteller", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NORESULTS);
            objHeaderArr.gAddItem("40", "Herstellernr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NORESULTS);
            objHeaderArr.gAddItem("100", "Artikelgruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NORESULTS);
            objHeaderArr.gAddItem("100", "Artikeltyp", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NORESULTS);
            if (bShowVariants)
            {
                // The variant column sits just before the quantity, matching the position of
                // pv.VariantDesc in the body's select list.
                objHeaderArr.gAddItem("27%", "Variante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NONE);
            }
            objHeaderArr.gAddItem("50", "Menge", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.STYLE_NONE);
            objHeaderArr.gAddItem("35", "LME", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.STYLE_NONE);
            objHeaderArr.gAddItem("80", "Wert", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.STYLE_NONE);
            objHeaderArr.gAddItem("100", "Lagerwert", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.STYLE_NONE);

            // Adds the attribute header items and, through the ref arguments, stores the SQL
            // fragments that grsGetRptBody appends to its fields, tables and grouping.
            ReportingTools.gAddAttributeColumns(oClientInfo, 2000, objHeaderArr, true, "p.ProductID", ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);

            objHeaderArr.gbTranslateDescriptions(oClientInfo, "", "*");

            return objHeaderArr;
        }

        /// <summary>
        /// Returns one page of rows. It builds a grouped SQL query from the parameters, fetches the
        /// requested page and then rewrites each row in place with the converted quantity, its unit
        /// and the formatted values.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            int lPageSize;
            int iProductID = 0;
            bool bShowVariants;
            string sField;
            string sUnitField;
            decimal cQuantity;
            // Receives the converted quantity from gbConvertToTargetUnit for each row in turn.
            cQuantity = 0.0m;
            string sPreLastWarehouse;
            int iLastWarehouse = 0;
            string sFields, sTable, sClause, sOrderBy;
            bool bAllDivisions;
            string sWhere = "";

            // When set, stock of all matching warehouses is summed into one row per product (and
            // variant) instead of one row per warehouse.
            bool bSumWarehouses = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkSumWarehouses", ""));

            lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            
            // The valuation-type code chosen in the combo box, mapped to a price column of
            // tdProductStockInfo further down.
            sPreLastWarehouse = XmlFunctions.gsGetXMLText(sParams, "cboValuationType", "");

            bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";


            // Division filter for the price rows. With all divisions, the division-0 price rows
            // are used; otherwise the rows of the client's division are used.
            bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1";
            if (bAllDivisions)
            {
                // The fragment is not placed in WHERE. It is appended to the psi1 and psi join
                // conditions behind the alias prefix, so it must stay a single bare condition such
                // as DivisionNr=3.
                sWhere = DataTools.gsClauseAnd(sWhere, "DivisionNr=0");
            }
            else
            {
                sWhere = DataTools.gsClauseAnd(sWhere, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
            }


            // -2 keeps groups whose stock total is positive and 0 keeps groups whose total is
            // non-zero. Any other value adds no HAVING, so zero-stock rows are listed too.
            int lShowZeroStock = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowZeroStock", ""));

            // The codes do not follow column order; for example "1" selects MeanPurchasePrice and
            // "2" selects AverageStockPrice. An unknown code leaves the column name empty.
            switch (sPreLastWarehouse)
            {
                case "0":
                    sField = "ValuationPrice";
                    break;
                case "2":
                    sField = "AverageStockPrice";
                    break;
                case "3":
                    sField = "LastPurchasePrice";
                    break;
                case "4":
                    sField = "AveragePurchasePrice";
                    break;
                case "1":
                    sField = "MeanPurchasePrice";
                    break;
                case "5":
                    sField = "CalcPurchasePrice";
                    break;
                case "6":
                    sField = "CalcPurchasePrice2";
                    break;
                default:
                    sField = "";
                    break;
            }

            //Felder
            if (bSumWarehouses)
            {
                // A constant group value puts all rows into one group. gsGetRptInfoString and
                // goGetRptGroupFooter treat 0 as "no group", so no warehouse header or subtotal
                // appears.
                sFields = "0 AS RptGroupValue,";
            }
            else
            {
                // Grouping by warehouse ID lets the host start a new group, with header and
                // subtotal, whenever the warehouse changes.
                sFields = "w.WarehouseID AS RptGroupValue,";
            }

            // EntityProducts carries the product ID. The row loop reads it for unit conversion and
            // sets it to 0 on repeated variant rows.
            sFields += "p.ProductID AS EntityProducts,";
            sFields += "p.ProductNumber,";
            sFields += "p.Matchcode,";
            sFields += "p.MatchcodeAdd,";
            sFields += "p.Name1,";
            sFields += "p.Name2,";
            // These lookup columns are not in the GROUP BY list, so they are wrapped in MIN to be
            // allowed in the select.
            sFields += "MIN(m.ManufacturerName),";
            sFields += "MIN(p.ManufacturerNumber),";
            sFields += "MIN(pg.ProductGroupDesc),";
            sFields += "MIN(pt.ProductTypeDesc),";

            if (bShowVariants)
            {
                sFields += "pv.VariantDesc, ";
            }
            // Empty placeholder columns that the row loop fills. The real quantity is the HIDDEN
            // sum over the stock-warehouse rows of the group.
            sFields += "'' AS WarehouseQuantity, ";
            sFields += "SUM(sw.WarehouseQuantity) AS HIDDENWarehouseQuantity, ";
            sFields += "'' AS WarehouseUnit, ";

            if (bShowVariants)
            {
                // With variants, a product whose VariantPrices is -1 uses the main-variant price
                // from psi and falls back to the product-level price in psi1 when that is null.
                // Other products always use psi1. The sum value is price times summed quantity;
                // for example, a price of 2.5 with stock rows of 4 and 6 gives 25.
                sFields += "case when p.VariantPrices=-1 then isnull(psi." + sField + ",psi1." + sField + ") else psi1." + sField + " end as HIDDENSingleValue,";
                sFields += "case when p.VariantPrices=-1 then (isnull(psi." + sField + ",psi1." + sField + ") * SUM(sw.WarehouseQuantity)) else (psi1." + sField + " * SUM(sw.WarehouseQuantity)) end as HIDDENSumValue,";
            }
            else
            {
                // Without variants, only the product-level price row psi1 is used.
                sFields += "psi1." + sField + " as HIDDENSingleValue,";
                sFields += "(psi1." + sField + " * SUM(sw.WarehouseQuantity)) as HIDDENSumValue,";
            }

            // Text columns cast to nvarchar(50) so the loop can store formatted numbers in them.
            sFields += "cast('' as nvarchar(50)) AS SingleValue, ";
            sFields += "cast('' as nvarchar(50)) AS Value, ";
            sFields += "p.BaseUnit AS HIDDENBaseUnit, ";
            // Unit columns used to choose the display unit per row, followed by any attribute
            // fields from goGetRptHeader.
            sFields += "p.StockUnit AS HIDDENStockUnit" + sAttrFields;

            //Tabellen
            sTable = "tdProducts p";
            // Nested inner joins: stock lines join their warehouse and the product-level
            // (VariantID=0) price row of the selected division. Stock without such a price row is
            // therefore dropped before the result is joined to the product.
            sTable += " INNER JOIN tdStockMain sm";
            sTable += "       INNER JOIN tdStockWarehouses sw";
            sTable += "           INNER JOIN tdWarehouses w ON sw.WarehouseID = w.WarehouseID";
            sTable += "       ON sm.StockMainID = sw.StockMainID";
            sTable += "       INNER JOIN tdProductStockInfo psi1";
            sTable += "       ON sm.ProductID = psi1.ProductID";
            sTable += "           AND psi1.VariantID=0";
            sTable += "           AND psi1." + sWhere;
            sTable += " ON p.ProductID = sm.ProductID";
            // Descriptive lookups are left joins, so a product without a group, type or
            // manufacturer is still listed.
            sTable += " LEFT JOIN tdProductGroups pg ON p.ProductGroup=pg.ProductGroupName ";
            sTable += " LEFT JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID ";
            sTable += " LEFT JOIN tdManufacturers m ON p.ManufacturerID=m.ManufacturerID " + sAttrTables;

            if (bShowVariants)
            {
                // The variant block is a left outer join, so stock lines without a variant keep
                // their row with null variant data. Inside it, each variant is inner-joined to the
                // price row of its main variant for the same division.
                sTable += "   LEFT OUTER JOIN tdProductVariants pv ";
                sTable += "       inner JOIN tdProductStockInfo psi     ";
                sTable += "               ON pv.ProductID = psi.ProductID";
                sTable += "               AND pv.MainVariantID = psi.VariantID";
                sTable += "       ON sw.VariantID = pv.VariantID ";
                sTable += "           AND sm.ProductID=pv.ProductID ";
                sTable += "           AND psi." + sWhere;
            }

            // Passing 0 means no fixed warehouse; the warehouse filter comes from the range, group
            // and sub-warehouse parameters.
            sClause = msGetClause(oClientInfo, sParams, 0);

            // sWhere is reused from here on as the GROUP BY list, because the division fragment is
            // already embedded in sTable.
            if (bSumWarehouses)
            {
                sWhere = " ";
            }
            else
            {
                sWhere = "w.WarehouseID, ";
            }
            sWhere += "p.ProductID, p.ProductNumber, p.Matchcode, p.MatchcodeAdd, p.Name1, p.Name2, ";

            if (bShowVariants) sWhere += "pv.VariantDesc, p.VariantPrices, ";
            // Unless the code is "single", the price columns are grouped, because they appear
            // unaggregated in the select.
            if (sPreLastWarehouse != "single")
            {
                if (bShowVariants) sWhere += "psi." + sField + ", psi1." + sField + ", ";
                else sWhere += "psi1." + sField + ", ";
            }

            sWhere += "p.BaseUnit, p.StockUnit";
            
            // WarehouseDesc is grouped so that it can be used in ORDER BY.
            if (!bSumWarehouses) sWhere += ", w.WarehouseDesc";
            sWhere += sAttrGroupFields;

            // The HAVING text is appended to the grouping list and tests the summed tdStockMain
            // quantity of the group.
            switch (lShowZeroStock)
            {
                case -2:
                    sWhere += " HAVING (SUM(sm.quantity) > 0) ";
                    break;
                case 0:
                    sWhere += " HAVING (SUM(sm.quantity) <> 0) ";
                    break;
            }

            // Ordering by warehouse description first keeps each warehouse's rows together, which
            // the group breaks and the variant blanking below compare against. The user's sort
            // column from cboOrder follows.
            if (bSumWarehouses)
            {
                sOrderBy = " ";
            }
            else
            {
                sOrderBy = " w.WarehouseDesc, ";
            }
            sOrderBy += XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");

            // Fetches only page lPage, using the page size from the reporting settings.
            Recordset rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTable, sClause, sWhere, sOrderBy);

            while (rs.EOF == false)
            {
                // The display unit is the stock unit when one is set, otherwise the base unit.
                if (DataTypeFunctions.gsCStr(rs["HIDDENStockUnit"]).bIsNullOrEmpty())
                {
                    sUnitField = rs["HIDDENBaseUnit"].sValue;
                }
                else
                {
                    sUnitField = rs["HIDDENStockUnit"].sValue;
                }
                // Converts the summed quantity into the display unit for this product; the result
                // lands in cQuantity.
                ProductUnit.gbConvertToTargetUnit(oClientInfo, rs["HIDDENWarehouseQuantity"].cValue, sUnitField, rs["EntityProducts"].lValue, ref cQuantity);

                rs["WarehouseUnit"].Value = sUnitField;
                rs["WarehouseQuantity"].Value = ProductUnit.gsFormatUnit(oClientInfo, rs["EntityProducts"].lValue, sUnitField, cQuantity);

                // With variants, a product can span several consecutive rows. The first row of a
                // product in a warehouse group keeps the product data, and later rows of the same
                // product in that group are blanked. For example, rows for product 10 variant A,
                // product 10 variant B and product 11 in warehouse 5 blank only the second row.
                // The tracking variables start fresh on each page.
                if (bShowVariants)
                {
                    // A new warehouse group always starts with a visible product row.
                    if (iLastWarehouse != rs["RptGroupValue"].lValue)
                    {
                        iProductID = rs["EntityProducts"].lValue;
                    }
                    else
                    {
                        if (iProductID == rs["EntityProducts"].lValue)
                        {
                            // Clearing EntityProducts and the name fields shows only the variant
                            // data on this row.
                            rs["EntityProducts"].Value = 0;
                            rs["ProductNumber"].Value = "";
                            rs["Matchcode"].Value = "";
                            rs["MatchcodeAdd"].Value = "";
                            rs["Name1"].Value = "";
                            rs["Name2"].Value = "";
                        }
                        else
                        {
                            iProductID = rs["EntityProducts"].lValue;
                        }
                    }
                }

                // Both values are formatted with four decimals. The single price is read as text
                // and the total as a decimal.
                rs["SingleValue"].Value = DataTypeFunctions.gsFormatNumber(rs["HIDDENSingleValue"].sValue, 4);
                rs["Value"].Value = DataTypeFunctions.gsFormatNumber(rs["HIDDENSumValue"].cValue, 4);

                // Remembers this row's group so the next row can detect a warehouse change.
                iLastWarehouse = rs["RptGroupValue"].lValue;
                rs.MoveNext();
            }

            return rs;
        }

        /// <summary>
        /// Grand-total footer. mcGetSum is called with warehouse 0, so the total covers every
        /// warehouse the parameters select.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            clsRptFooter objFooter;

            decimal cSum = mcGetSum(oClientInfo, sParams, 0);


            bool bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";

            objFooter = new clsRptFooter();
            // One blank cell and the label cell, then ten blanks, put the sum in the thirteenth
            // cell, or the fourteenth when the variant cell is added.
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            if (bShowVariants)
            {
                objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }

            objFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cSum, 4), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            return objFooter;
        }

        /// <summary>
        /// Subtotal footer for one warehouse group, valued with that warehouse as a fixed filter in
        /// mcGetSum.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter objFooter;
            decimal cSum;

            bool bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";


            // Group value 0 comes from summed mode, so no subtotal is returned.
            if (DataTypeFunctions.glCInt(vntGroupValue) == 0) return null;

            cSum = mcGetSum(oClientInfo, sParams, DataTypeFunctions.glCInt(vntGroupValue));

            objFooter = new clsRptFooter();
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            if (bShowVariants)
            {
                objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }

            objFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cSum, 4), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            objFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            return objFooter;
        }

        /// <summary>
        /// Counts the grouped rows of the report and turns the count into pages. It groups by
        /// product, by warehouse unless warehouses are summed, and by variant ID when variants are
        /// shown, using the same joins, filter and HAVING as the body.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lCount, lPageSize;
            string sFields, sFrom, sWhere, sGroupBy, sCmd;
            string sWhere2 = "";
            bool bShowVariants;
            bool bSumWarehouses = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkSumWarehouses", ""));
            bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";
            bool bAllDivisions;

            int lShowZeroStock = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowZeroStock", ""));


            bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1";
            // Same division fragment as in the body, embedded in the price-row join conditions.
            if (bAllDivisions) sWhere2 = DataTools.gsClauseAnd(sWhere2, "DivisionNr=0");
            else sWhere2 = DataTools.gsClauseAnd(sWhere2, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
            

            if (bSumWarehouses)
            {
                sFields = "p.ProductID";
            }
            else
            {
                sFields = "p.ProductID,w.WarehouseID";
            }



            //From-Teil
            sFrom = "tdProducts p";
            sFrom += " INNER JOIN tdStockMain sm";
            sFrom += "       INNER JOIN tdStockWarehouses sw";
            sFrom += "           INNER JOIN tdWarehouses w ON sw.WarehouseID = w.WarehouseID";
            sFrom += "       ON sm.StockMainID = sw.StockMainID";


            sFrom += "       INNER JOIN tdProductStockInfo psi1";
            sFrom += "       ON sm.ProductID = psi1.ProductID";
            sFrom += "           AND psi1.VariantID=0";
            sFrom += "           AND psi1." + sWhere2;

            sFrom += " ON p.ProductID = sm.ProductID";

            if (bShowVariants)
            {
                sFrom += "   LEFT OUTER JOIN tdProductVariants pv ";
                sFrom += "       inner JOIN tdProductStockInfo psi     ";
                sFrom += "               ON pv.ProductID = psi.ProductID";
                sFrom += "               AND pv.MainVariantID = psi.VariantID";
                sFrom += "       ON sw.VariantID = pv.VariantID ";
                sFrom += "           AND sm.ProductID=pv.ProductID ";
                sFrom += "           AND psi." + sWhere2;
            }

            sWhere = msGetClause(oClientInfo, sParams, 0);

            //Group-by-Teil
            if (bSumWarehouses)
            {
                sGroupBy = "p.ProductID";
            }
            else
            {
                sGroupBy = "p.ProductID,w.WarehouseID";
            }

            // Grouping by variant ID yields one counted row per variant, matching the variant rows
            // the body lists.
            if (bShowVariants) sGroupBy += ",PV.VariantID";


            switch (lShowZeroStock)
            {
                case -2:
                    sGroupBy += " HAVING (SUM(sm.quantity) > 0) ";
                    break;
                case 0:
                    sGroupBy += " HAVING (SUM(sm.quantity) <> 0) ";
                    break;
            }


            // WHERE is added only when msGetClause returned a non-empty filter.
            sCmd = "SELECT " + sFields + " FROM " + sFrom + BasicFunctions.IIf(sWhere.bIsNullOrEmpty(), "", " WHERE " + sWhere) + " GROUP BY " + sGroupBy;

            // The grouped query is wrapped as a derived table so that counting returns the number
            // of groups rather than stock rows.
            sCmd = "(" + sCmd + ") as temp";
            lCount = DataMethods.glGetDBCount(oClientInfo, sCmd, "", "*");
            if (lCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division; for example, 101 rows at page size 50 gives (100 / 50) + 1 = 3
                // pages, and exactly 100 rows gives 2.
                return ((lCount - 1) / lPageSize) + 1;
            }
            else
            {
                return 0;
            }
        }
        #endregion

        /// <summary>
        /// Builds the WHERE text shared by the body, the page count and the sums. First comes one
        /// of three warehouse filters: a fixed ID, expansion of sub-warehouses, or plain
        /// description range and group. Product range, product group, type, warehouse division
        /// membership, manufacturer and attribute filters are then added with AND. Event handlers
        /// may replace the final text.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams, int lFixWarehouseID)
        {
            string sRet = "";
            string sValue, sClause, sWarehouse;
            bool bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";
            bool bWarehouseFromTo;
            int lManufacturer;
            string sAttributeClause;
            int lProductType;


            if (lFixWarehouseID != 0)
            {
                // A fixed warehouse, used by the group footer, replaces the range, group and
                // sub-warehouse filters with that single warehouse.
                sRet = DataTools.gsClauseAnd(sRet, "w.WarehouseID=" + lFixWarehouseID);
            }
            else if (XmlFunctions.gsGetXMLText(sParams, "chkSubWarehouses", "") == "-1")
            {
                string sWhereWarehouseFromTo = "";

                Recordset versCrs;
                FastString osVal = new FastString();
                bool bDone = false;
                bool bFirst = true;
                // Each "name:condition" pair in the template names a parameter and a condition in
                // which $1 stands for its value, here an inclusive range on the warehouse
                // description.
                sClause = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                sWhereWarehouseFromTo = DataTools.gsClauseAnd(sWhereWarehouseFromTo, XmlFunctions.gsBuildClauseFromXML(sClause, sParams));
                sWhereWarehouseFromTo = DataTools.gsClauseAnd(sWhereWarehouseFromTo, msGetWarehouseGroupClause(oClientInfo, sParams));

                // Without a range or group, sub-warehouse expansion adds no warehouse restriction
                // at all.
                if (sWhereWarehouseFromTo.bIsNotNullOrEmpty())
                {
                    versCrs = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses as w", sWhereWarehouseFromTo);
                    // A single matching warehouse that is a root, meaning its ParentID is 0 or
                    // itself, is expanded through MainParentID without recursion. For example, ID
                    // 7 gives "(w.WarehouseID=7 OR w.MainParentID=7)".
                    if ((versCrs.RecordCount == 1))
                    {
                        int lParentID = DataMethods.glGetDBValue(oClientInfo, "ParentID", "tdWarehouses", "WarehouseID=" + versCrs[0].lValue, 0);
                        if ((lParentID == 0) | (lParentID == versCrs[0].lValue))
                        {
                            sRet = DataTools.gsClauseAnd(sRet, "(w.WarehouseID=" + versCrs[0].lValue + " OR w.MainParentID=" + versCrs[0].lValue + ")");
                            bDone = true;
                        }
                    }
                    // Otherwise each matched warehouse is listed together with all its
                    // descendants, collected recursively into a comma list. A warehouse reached
                    // twice simply repeats in the IN list, which SQL accepts.
                    if (bDone == false)
                    {
                        while (!versCrs.EOF)
                        {
                            if (bFirst)
                            {
                                bFirst = false;
                            }
                            else
                            {
                                osVal.bAppend(",");
                            }

                            osVal.bAppend(versCrs["WarehouseID"].sValue);
                            mGetSubWarehouses(oClientInfo, versCrs["WarehouseID"].lValue, osVal);
                            versCrs.MoveNext();
                        }

                        // When no warehouse matched, a single value is added so the IN list is
                        // never empty.
                        if (osVal.sString.bIsNullOrEmpty()) osVal.bAppend("-9999");
                        sRet = DataTools.gsClauseAnd(sRet, "w.WarehouseID in (" + osVal.sString + ")");
                    }
                }
            }
            else
            {
                sClause = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
                sRet = DataTools.gsClauseAnd(sRet, XmlFunctions.gsBuildClauseFromXML(sClause, sParams));
                sRet = DataTools.gsClauseAnd(sRet, msGetWarehouseGroupClause(oClientInfo, sParams));
            }

            // Inclusive ranges on product number and matchcode, each applied only when its
            // parameter is given.
            sClause = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            sRet = DataTools.gsClauseAnd(sRet, XmlFunctions.gsBuildClauseFromXML(sClause, sParams));


            sValue = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
            if (sValue.bIsNotNullOrEmpty())
            {
                // Any non-empty value of chkSubProductGroups, not only -1, switches to subtree
                // matching.
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups", "").bIsNullOrEmpty())
                {
                    sRet = DataTools.gsClauseAnd(sRet, "p.ProductGroup=" + sValue.gs2Sql());
                }
                else
                {
                    // Reads the chosen group's tree value. If it is T, every group whose tree
                    // starts with T, the group itself included, matches. An empty tree falls back
                    // to an exact group match.
                    sWarehouse = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sValue.gs2Sql(), "");
                    if (sWarehouse.bIsNotNullOrEmpty())
                    {
                        sRet = DataTools.gsClauseAnd(sRet, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sWarehouse + "%").gs2Sql() + ")");
                    }
                    else
                    {
                        sRet = DataTools.gsClauseAnd(sRet, "p.ProductGroup=" + sValue.gs2Sql());
                    }
                }
            }

            lProductType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboProductType", ""));
            // Product type 0 or a non-numeric value means no type filter.
            if (lProductType != 0)
            {
                sRet = sRet.gsClauseAnd("p.ProductType=" + lProductType);
            }


            // Unless all warehouses are allowed, a warehouse qualifies only when it, or its main
            // parent, is assigned to the client's division in tdWarehouseDivisions.
            bWarehouseFromTo = XmlFunctions.gsGetXMLText(sParams, "chkAllWarehouses", "") == "-1";
            if (!bWarehouseFromTo) sRet = DataTools.gsClauseAnd(sRet, " EXISTS(SELECT wd.DivisionID FROM tdWarehouseDivisions wd " +
                                                                        " WHERE wd.DivisionID=" + oClientInfo.oClientProperties.lDivisionNr +
                                                                        "   AND (wd.WarehouseID=w.WarehouseID OR wd.WarehouseID=w.MainParentID))");

            lManufacturer = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtManufacturer", ""));
            // Manufacturer 0 or a non-numeric value adds no filter.
            if (lManufacturer != 0) sRet = sRet.gsClauseAnd("p.ManufacturerID=" + lManufacturer);


            sAttributeClause = XmlFunctions.gsGetXMLText(sParams, "AttributeClause", "");
            if (sAttributeClause.bIsNotNullOrEmpty())
            {
                // The attribute clause refers to tdProducts, so its prefix is rewritten to the
                // alias p used in these queries.
                sAttributeClause = StringFunctions.Replace(sAttributeClause, "tdProducts.", "p.", false);
                sRet = DataTools.gsClauseAnd(sRet, sAttributeClause);
            }

            // Raises the ReportClause event with the parameters and the current clause. Whatever
            // handlers leave in Clause becomes the result, read back with an empty default.
            DynamicObject objParams = new DynamicObject();
            objParams.set_Prop("Params", sParams);
            objParams.set_Prop("Clause", sRet);
            var sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", objParams);
            sRet = objParams.get_sProp("Clause", "");


            return sRet;
        }

        /// <summary>
        /// Returns the warehouse-group filter, or an empty string when no group is chosen. It
        /// matches the exact group unless chkSubWarehouseGroups is -1 and the group has a tree
        /// value, in which case every group whose tree starts with that value is included.
        /// </summary>
        private string msGetWarehouseGroupClause(ClientInfo oClientInfo, string sParams)
        {
            string sWhereWarehouseGroup;
            string sWhere;

            sWhereWarehouseGroup = XmlFunctions.gsGetXMLText(sParams, "cboWarehouseGroup", "");
            if (sWhereWarehouseGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubWarehouseGroups", "") != "-1")
                {
                    return "w.WarehouseGroup=" + sWhereWarehouseGroup.gs2Sql();
                }
                else
                {
                    sWhere = DataMethods.gsGetDBValue(oClientInfo, "WarehouseGroupTree", "tdWarehouseGroups", "WarehouseGroupName=" + sWhereWarehouseGroup.gs2Sql(), "");
                    if (sWhere.bIsNotNullOrEmpty())
                    {
                        return "w.WarehouseGroup IN (SELECT WarehouseGroupName FROM tdWarehouseGroups WHERE WarehouseGroupTree LIKE " + (sWhere + "%").gs2Sql() + ")";
                    }
                    else
                    {
                        return "w.WarehouseGroup=" + sWhereWarehouseGroup.gs2Sql();
                    }
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Computes the valuation total for the whole report (lWarehouse 0) or for one warehouse.
        /// It runs the grouped query without paging and adds up each group's value. The price is
        /// multiplied per stock row inside SUM, which within a group equals the body's price times
        /// summed quantity; for example, rows of 4 and 6 at 2.5 give 25 in both.
        /// </summary>
        private decimal mcGetSum(ClientInfo oClientInfo, string sParams, int lWarehouse)
        {
            string sPreLastWarehouse = "";
            string sFields, sTable, sClause;
            string sWhere;
            bool bShowVariants;
            string sSLast;
            bool bAllDivisions;
            string sWhereExtended = "";

            bShowVariants = Editions.gbCheckUserEditions(oClientInfo, "WWS4") && XmlFunctions.gsGetXMLText(sParams, "chkShowVariants", "") == "-1";

            // Same code-to-column mapping as the body; an unknown code leaves the column name
            // empty.
            sSLast = XmlFunctions.gsGetXMLText(sParams, "cboValuationType", "");
            bAllDivisions = XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1";
            if (bAllDivisions) sWhereExtended = DataTools.gsClauseAnd(sWhereExtended, "DivisionNr=0");
            else sWhereExtended = DataTools.gsClauseAnd(sWhereExtended, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

           
            switch (sSLast)
            {
                case "0":
                    sPreLastWarehouse = "ValuationPrice";
                    break;
                case "2":
                    sPreLastWarehouse = "AverageStockPrice";
                    break;
                case "3":
                    sPreLastWarehouse = "LastPurchasePrice";
                    break;
                case "4":
                    sPreLastWarehouse = "AveragePurchasePrice";
                    break;
                case "1":
                    sPreLastWarehouse = "MeanPurchasePrice";
                    break;
                case "5":
                    sPreLastWarehouse = "CalcPurchasePrice";
                    break;
                case "6":
                    sPreLastWarehouse = "CalcPurchasePrice2";
                    break;
            }

            //Felder
            sFields = "SUM(sw.WarehouseQuantity * ";

            // Same price choice as the body: the main-variant price for products with
            // VariantPrices -1 when variants are shown, otherwise the product-level price.
            if (bShowVariants)
            {
                sFields += "case when p.VariantPrices=-1 then isnull(psi." + sPreLastWarehouse + ",psi1." + sPreLastWarehouse + ") else psi1." + sPreLastWarehouse + " end";
            }
            else
            {
                sFields += "psi1." + sPreLastWarehouse;
            }
            sFields += ")";


            //Tabellen
            sTable = "tdProducts p";
            sTable += " INNER JOIN tdStockMain sm";
            sTable += "       INNER JOIN tdStockWarehouses sw";
            sTable += "           INNER JOIN tdWarehouses w ON sw.WarehouseID = w.WarehouseID";
            sTable += "       ON sm.StockMainID = sw.StockMainID";
            sTable += "       INNER JOIN tdProductStockInfo psi1";
            sTable += "       ON sm.ProductID = psi1.ProductID";
            sTable += "           AND psi1.VariantID=0";
            sTable += "           AND psi1." + sWhereExtended;

            sTable += " ON p.ProductID = sm.ProductID";

            if (bShowVariants)
            {
                sTable += "   LEFT OUTER JOIN tdProductVariants pv ";
                sTable += "       inner JOIN tdProductStockInfo psi     ";
                sTable += "               ON pv.ProductID = psi.ProductID";
                sTable += "               AND pv.MainVariantID = psi.VariantID";
                sTable += "       ON sw.VariantID = pv.VariantID ";
                sTable += "           AND sm.ProductID=pv.ProductID ";
                sTable += "           AND psi." + sWhereExtended;
                
            }

            // A non-zero lWarehouse limits the sum to that warehouse through msGetClause.
            sClause = msGetClause(oClientInfo, sParams, lWarehouse);

            bool bSumWarehouses = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkSumWarehouses", ""));
            int lShowZeroStock = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboShowZeroStock", ""));
            // The grouping and HAVING follow the body, so the same groups are included in or
            // excluded from the total.
            if (bSumWarehouses)
            {
                sWhere = " ";
            }
            else
            {
                sWhere = "w.WarehouseID, ";
            }

            sWhere += "p.ProductID, p.ProductNumber, p.Matchcode,p.MatchcodeAdd, ";

            if (bShowVariants) sWhere += "pv.VariantDesc, p.VariantPrices, ";
            if (sSLast != "single")
            {
                if (bShowVariants) sWhere += "psi." + sPreLastWarehouse + ", psi1." + sPreLastWarehouse + ", ";
                else sWhere += "psi1." + sPreLastWarehouse + ", ";
            }

            sWhere += "p.BaseUnit, p.StockUnit";
            if (!bSumWarehouses) sWhere += ", w.WarehouseDesc";

            switch (lShowZeroStock)
            {
                case -2:
                    sWhere += " HAVING (SUM(sm.quantity) > 0) ";
                    break;
                case 0:
                    sWhere += " HAVING (SUM(sm.quantity) <> 0) ";
                    break;
            }

            decimal cSum = default(decimal);
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable, sClause, sWhere);

            // Each recordset row is one group's value; adding them gives the footer total.
            while (rs.EOF == false)
            {
                cSum += rs[0].cValue;
                rs.MoveNext();
            }
            return cSum;
        }

        /// <summary>
        /// Depth-first walk over the warehouses below lWarehouse. It appends ",ID" for each child
        /// and then descends into it, issuing one query per visited warehouse.
        /// </summary>
        private void mGetSubWarehouses(ClientInfo oClientInfo, int lWarehouse, FastString osVal)
        {
            Recordset versCrs;
            versCrs = DataMethods.grsGetDBRecordset(oClientInfo, "WarehouseID", "tdWarehouses", "ParentID=" + lWarehouse, "");
            while (!versCrs.EOF)
            {
                osVal.bAppend("," + versCrs[0].lValue);
                mGetSubWarehouses(oClientInfo, versCrs[0].lValue, osVal);
                versCrs.MoveNext();
            }
        }
    }
}
