/*
 * Builds a paged stock report for one product that lists its charges, grouped by product ID, by
 * implementing the report interface's caption, info-string, header, body and page-count calls.
 * grsGetRptBody and glGetRptPageCount both filter through msGetClause over the same join. That
 * join links charges to product dimensions whose type is flagged as a charge dimension, and
 * left-joins stock warehouses and variants. mlGetDimensionCount checks whether the entered product
 * number has any charge dimensions at all. The body reads one page, copies it, then for each row
 * appends optional charge details, sets a stock status text and converts the quantity unit before
 * returning the copy.
 */
using dorrador.Sys.Data;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Base.ProductUnits;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class StockChargeIndex : IRptInterface
    {
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            var sTranslationCategory = Dictionary.gsTranslate(oClientInfo, "Artikel-Chargenverzeichnis");
            return Dictionary.gsTranslate(oClientInfo, sTranslationCategory);
        }

        /// <summary>
        /// Answers only the group-header and no-content info strings; any other kind gets an empty
        /// string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string functionReturnValue = "";
            if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // The group value is the product ID from the RptGroupValue column, converted with
                // glCInt and looked up in the master data source.
                Recordset rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "ProductNumber,Matchcode", "tdProducts", "ProductID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                // The header text is the "$EntityProducts$" prefix followed by translated labels
                // with the product number and matchcode read from the product recordset.
                functionReturnValue = "$EntityProducts$" + Dictionary.gsTranslate(oClientInfo, "Artikelnummer") + ": " + rsProduct.get_Fields("ProductNumber").sValue + "; " + Dictionary.gsTranslate(oClientInfo, "Matchcode") + ": " + rsProduct.get_Fields("Matchcode").sValue;
            }
            else if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent)
            {
                //check parameter
                if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "")))
                {
                    // Chosen when txtProductNumber is missing or empty.
                    functionReturnValue = Dictionary.gsTranslate(oClientInfo, "Sie müssen eine gültige Artikelnummer angeben.");
                }
                else if (!(mlGetDimensionCount(oClientInfo, DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "0"))) > 0))
                {
                    // Reached when the product number, read as an integer with default "0", has no
                    // charge-type dimensions per mlGetDimensionCount; with one or more, no message
                    // is returned and the string stays empty.
                    functionReturnValue = Dictionary.gsTranslate(oClientInfo, "Sie müssen einen Artikel angeben, der Dimensionen vom Typ \"Charge\" besitzt.");
                }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Defines ten columns. Charge takes "*" as its width while the others have fixed numbers,
        /// and the German descriptions are translated at the end by gbTranslateDescriptions.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            var oHeader = new clsRptHeader();

            oHeader.gAddItem("100", "Status", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("*", "Charge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("100", "Erzeugungsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
            oHeader.gAddItem("100", "Produktionsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
            oHeader.gAddItem("100", "Verfallsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
            oHeader.gAddItem("130", "Lager", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            // Menge is the only right-aligned column.
            oHeader.gAddItem("100", "Menge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oHeader.gAddItem("80", "Mengeneinheit", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oHeader.gAddItem("100", "Liefersperre", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
            oHeader.gAddItem("250", "Sperrtext", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);

            oHeader.gbTranslateDescriptions(oClientInfo);
            return oHeader;
        }

        /// <summary>
        /// Returns one page of the report as the edited copy, not the recordset read from the
        /// database.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            var rs = default(Recordset);
            var rsDetails = default(Recordset);
            var rsTemp = default(Recordset);
            int lPageSize = 0;
            string sText = null;
            string[] arrChargeFields = null;
            string[] arrChargeFieldsDesc = null;
            int i = 0;
            string sFields = null;
            string sTables = null;
            string sClause = null;
            string sOrder = null;
            string sGroup = null;
            decimal iQuantity = 0;

            //page size
            lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            //create sql
            sFields = "p.ProductID AS RptGroupValue,";
            // SerialState starts as an empty VARCHAR(255) so the loop below has a column to write
            // the translated stock status into.
            sFields += "CAST('' AS VARCHAR(255)) AS SerialState ,";
            // VariantDesc is cast to VARCHAR(255) and receives the appended charge details in the
            // loop when chkShowDetails is set.
            sFields += "CAST(pv.VariantDesc AS VARCHAR(255)) AS VariantDesc,";
            sFields += "c.CreationDate,";
            sFields += "c.ProductionDate,";
            sFields += "c.ExpirationDate,";
            sFields += "w.WarehouseID AS EntityWarehouses,";
            sFields += "w.WarehouseDesc,";
            // Quantities are summed over the stock warehouse rows that share the grouped columns,
            // that is per charge, variant, warehouse and unit.
            sFields += "sum(sw.WarehouseQuantity) as WarehouseQuantity,";
            sFields += "sw.WarehouseUnit,";
            // A DeliveryLock of -1 shows as "x". The lock text is wrapped in MIN because it is not
            // in the GROUP BY.
            sFields += "CASE c.DeliveryLock WHEN -1 THEN 'x' ELSE '' END, MIN(c.DeliveryLockText),";
            // HIDDENChargeID is the key for the per-row detail lookup in the loop.
            sFields += "c.ChargeID AS HIDDENChargeID";

            // Only charges appear that match a dimension combination of the product whose
            // dimension type has IsCharge = -1 and whose DimensionValueID equals the ChargeID.
            sTables = " tdCharges As c";
            sTables += " inner join tdProducts as p on c.ProductID = p.ProductID";
            sTables += " inner join tdProductDimensions as pd on pd.ProductID = p.ProductID";
            sTables += " inner JOIN tdDimensionCombinations as dc";
            sTables += "     INNER JOIN tdDimensions d";
            sTables += "         INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID  AND (dt.IsCharge = -1)";
            sTables += "     ON dc.DimensionID = d.DimensionID";
            sTables += " ON DimensionValueID=c.ChargeID and dc.DimensionID = pd.DimensionID";
            // Stock, warehouses and variants are left joins, so a charge without matching stock
            // still yields a row with null warehouse and quantity.
            sTables += " left join tdStockMain as sm";
            sTables += "     left join tdStockWarehouses as sw on sw.StockMainID = sm.StockMainID";
            sTables += "     left join tdWarehouses as w on sw.WarehouseID = w.WarehouseID";
            sTables += " on sm.ProductID=p.ProductID and dc.VariantID = sw.VariantID";
            sTables += " left JOIN tdProductVariants as pv ON pd.ProductID = pv.ProductID  and pv.VariantID = dc.Variantid";

            // Lists every non-aggregated column of sFields; DeliveryLock is grouped so its CASE
            // expression is allowed.
            sGroup = "p.ProductID,";
            sGroup += "pv.VariantDesc,";
            sGroup += "c.CreationDate,";
            sGroup += "c.ProductionDate,";
            sGroup += "c.ExpirationDate,";
            sGroup += "w.WarehouseID,";
            sGroup += "w.WarehouseDesc,";
            sGroup += "sw.WarehouseUnit,";
            sGroup += "c.DeliveryLock,c.ChargeID";

            sClause = msGetClause(oClientInfo, sParams);

            // The sort order is taken from cboOrder as given and may be empty.
            sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");

            // lPage and lPageSize select the page; glGetRptPageCount uses the same clause to count
            // pages.
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroup, sOrder, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            // All later field edits are written to this copy.
            rsTemp = DataTools.grsCopyRecordset(rs);

            arrChargeFields = new[] { "ChargeName", "ChargeDescription", "ChargeMemo", "CreationDate", "ProductionDate", "ExpirationDate" };
            arrChargeFieldsDesc = new[] { "Name", "Beschreibung", "Memo", "Erzeugungsdatum", "Produktionsdatum", "Verfallsdatum" };
            // Labels are translated once, before the loop, and stay matched by index to
            // arrChargeFields.
            Dictionary.gbTranslateArray(oClientInfo, ref arrChargeFieldsDesc);
            while (!rsTemp.EOF)
            {
                // Details are appended only when chkShowDetails equals the string "-1".
                if (XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", "") == "-1")
                {
                    // Runs one extra query per row, by that row's charge ID.
                    rsDetails = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT * FROM tdCharges WHERE ChargeID = " + rsTemp.get_Fields("HIDDENChargeID").lValue.ToString());
                    var loopTo = BasicFunctions.UBound(arrChargeFields);
                    for (i = 0; i <= loopTo; i++)
                    {
                        // A field is appended only if it has text and is not database null.
                        if (Extensions.bIsNotNullOrEmpty(rsDetails.get_Fields(arrChargeFields[i]).sValue) && !DataTypeFunctions.IsDBNull(rsDetails.get_Fields(arrChargeFields[i]).Value))
                        {
                            // Example: a charge named A7 with only an expiration date appends
                            // "<BR>", vbCrLf and "Name: A7", then the same with the translated
                            // expiration label and its date.
                            sText = "<BR>" + StringFunctions.vbCrLf() + arrChargeFieldsDesc[i] + ": " + rsDetails.get_Fields(arrChargeFields[i]).sValue;
                            rsTemp.get_Fields("VariantDesc").Value = rsTemp.get_Fields("VariantDesc").sValue + sText;
                        }
                    }
                }

                //set status
                if (rsTemp.get_Fields("WarehouseQuantity").cValue == 0m)
                {
                    // The status uses the summed quantity before unit conversion: exactly zero
                    // counts as taken, and any other value as on stock.
                    rsTemp.get_Fields("SerialState").Value = Dictionary.gsTranslate(oClientInfo, "Entnommen");
                }
                else
                {
                    rsTemp.get_Fields("SerialState").Value = Dictionary.gsTranslate(oClientInfo, "Auf Lager");
                }

                //translate unit
                ProductUnit.gbConvertToTargetUnit(oClientInfo, rsTemp.get_Item("WarehouseQuantity").cValue, rsTemp.get_Item("WarehouseUnit").sValue, rsTemp.get_Item("RptGroupValue").lValue, ref iQuantity);
                // gbConvertToTargetUnit converts the summed quantity from the row's WarehouseUnit
                // for the product in RptGroupValue, and iQuantity replaces the column value.
                rsTemp.get_Item("WarehouseQuantity").Value = iQuantity;

                rsTemp.MoveNext();
            }

            return rsTemp;
        }

        /// <summary>
        /// Neither a report footer nor a group footer is produced.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Returns 0 pages when the product number has no charge dimensions, before any count query
        /// runs.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lRecordCount = 0;
            int lPageSize = 0;
            string sClause = null;

            //check parameter
            int lDimensionCount = mlGetDimensionCount(oClientInfo, DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductNumber", "0")));
            if (!(lDimensionCount > 0))
                return 0;

            //sql
            string sTables = " tdCharges As c";
            sTables += " inner join tdProducts as p on c.ProductID = p.ProductID";
            sTables += " inner join tdProductDimensions as pd on pd.ProductID = p.ProductID";
            sTables += " inner JOIN tdDimensionCombinations as dc";
            sTables += "     INNER JOIN tdDimensions d";
            sTables += "         INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID  AND (dt.IsCharge = -1)";
            sTables += "     ON dc.DimensionID = d.DimensionID";
            sTables += " ON DimensionValueID=c.ChargeID and dc.DimensionID = pd.DimensionID";
            sTables += " left join tdStockMain as sm";
            sTables += "     left join tdStockWarehouses as sw on sw.StockMainID = sm.StockMainID";
            sTables += "     left join tdWarehouses as w on sw.WarehouseID = w.WarehouseID";
            sTables += " on sm.ProductID=p.ProductID and dc.VariantID = sw.VariantID";
            sTables += " left JOIN tdProductVariants as pv ON pd.ProductID = pv.ProductID  and pv.VariantID = dc.Variantid";

            // Uses the same join and clause as the body, but counts rows without grouping.
            sClause = msGetClause(oClientInfo, sParams);

            //count lines
            lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);

            //check line count
            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division: 45 rows with a page size of 20 give (45 - 1) / 20 + 1 = 3
                // pages; exactly 40 give 39 / 20 + 1 = 2.
                return (lRecordCount - 1) / lPageSize + 1;
            }
            else
            {
                return 0;
            }
        }

        //--------------------------------------------------------------------
        // private methods                                                  --
        //--------------------------------------------------------------------
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string functionReturnValue = "";
            string sSubClause = null;
            // cboSerialState "onstock" keeps rows with a stock warehouse record and "taken" keeps
            // rows without one; any other value adds no state condition.
            switch (XmlFunctions.gsGetXMLText(sParams, "cboSerialState", ""))
            {
                case "onstock":
                    functionReturnValue = "(sw.StockWarehouseID IS NOT NULL)";
                    break;
                case "taken":
                    functionReturnValue = "((sw.StockWarehouseID IS NULL))";
                    break;
            }

            //Lager
            sSubClause = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1'";
            // Adds the warehouse description range from txtWarehouseFromExt and txtWarehouseToExt,
            // joined by AND with the state condition through gsClauseAnd.
            functionReturnValue = DataTools.gsClauseAnd(functionReturnValue, XmlFunctions.gsBuildClauseFromXML(sSubClause, sParams));

            //Artikel
            sSubClause = "txtProductNumberExt:p.ProductNumber='$1';txtMatchcodeFrom:p.Matchcode>='$1';txtMatchcodeTo:p.Matchcode<='$1'";
            // Adds an exact product number and a matchcode range. These filters are separate from
            // txtProductNumber, which drives only the dimension check.
            functionReturnValue = DataTools.gsClauseAnd(functionReturnValue, XmlFunctions.gsBuildClauseFromXML(sSubClause, sParams));

            return functionReturnValue;
        }

        /// <summary>
        /// Counts the product's dimensions whose type has IsCharge = -1, with 0 as the fallback
        /// passed to glGetDBValue.
        /// </summary>
        private int mlGetDimensionCount(ClientInfo oClientInfo, int lProductID)
        {
            var sFields = "COUNT(pd.ProductID) AS DimCount";
            var sTables = "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID = d.DimensionID INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID";
            var sClause = "(dt.IsCharge = - 1) AND (pd.ProductID = " + (lProductID) + ")";
            return DataMethods.glGetDBValue(oClientInfo, sFields, sTables, sClause, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
        }
    }
}
