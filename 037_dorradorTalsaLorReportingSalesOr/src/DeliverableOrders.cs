/*
 * Builds a report of open sales order positions and whether each can be delivered, through the
 * IRptInterface members: caption, group-header text, column header, paged body rows and page
 * count. The footer members return null. grsGetRptBody and glGetRptPageCount take the same FROM
 * list and WHERE clause from msGetTables and msGetClause, so the page count and the paged rows
 * cover one row set. All options are read from the XML in sParams, and a checkbox counts as on
 * only when its text is exactly -1. chkNoGrouping and chkShowDispoDate change both the header
 * columns and the selected body columns, so those two methods follow the same flags. The body
 * walks the fetched page row by row, adds an extra line for variant or combination positions,
 * adjusts the stock figure, and sets a deliverable label.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    /// <summary>
    /// Holds no fields, so every call works only from its ClientInfo and the sParams XML it is
    /// given.
    /// </summary>
    public class DeliverableOrders : IRptInterface
    {
        /// <summary>
        /// sParams is not used; the caption is only the dictionary translation of the fixed label.
        /// </summary>
        public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            return dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Lieferbare Aufträge");
        }

        /// <summary>
        /// Only the group-header request produces text; every other info string returns an empty
        /// string. The group value comes from RptGroupValue in sParams, which grouped body rows
        /// fill with the order's OrderID.
        /// </summary>
        public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string retVal = "";
            if (nInfoString == dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                Recordset rs;
                // The shipment condition is LEFT JOINed so orders without one still return a row.
                // RptGroupValue passes through glCInt before concatenation, so only an integer's
                // text reaches the where clause.
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,c.CustomerNumber AS CN,a.Matchcode AS MC,DeliveryDate, sc.ShipmentCondDesc", "tdSalesOrders s " +
                                                   " INNER JOIN tdCustomers c ON s.CustomerID = c.CustomerID " +
                                                   " INNER JOIN tdAddresses a ON c.AddressID = a.AddressID" +
                                                   " LEFT JOIN tdShipmentConditions sc ON s.ShipmentCondition=sc.ShipmentCondName", "OrderID=" + DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString()
                                                   , "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                // If no order matches the id, retVal stays empty and the method returns an empty
                // string.
                if (!rs.EOF)
                {
                    // The code below reads these labels by index 0 to 4, so the translated array
                    // must stay in this order.
                    string[] sTranslate = { "Belegnummer", "Kundennummer", "Matchcode", "Liefertermin", "Versandart" };
                    Sys.Main.Dictionary.gbTranslateArray(oClientInfo, ref sTranslate);
                    
                    retVal = sTranslate[0] + ": " + rs.get_Fields("OrderNumber").sValue + " $entitySalesOrders$; " +
                        sTranslate[1] + ": " + rs.get_Fields("CN").sValue + "; " +
                        sTranslate[2] + ": " + rs.get_Fields("MC").sValue + "; " +
                        sTranslate[3] + ": " + rs.get_Fields("DeliveryDate").sValue;
                    // The shipment part is appended only when a description exists, so an order
                    // with no matching condition gets no trailing empty label.
                    if (rs.get_Item("ShipmentCondDesc").sValue.bIsNotNullOrEmpty())
                        retVal = retVal + "; " + sTranslate[4] + ": " + rs.get_Item("ShipmentCondDesc").sValue;

                    rs = null;

                }

            }
            // bIsNotNullOrEmpty turns a null or empty result into an empty string for the caller.
            return retVal.bIsNotNullOrEmpty() ? retVal : "";
        }

        /// <summary>
        /// Column order here follows the body's selected columns; each item gets a width string, a
        /// label and an alignment, and some items get extra arguments.
        /// </summary>
        public clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader retVal = new clsRptHeader();

            // Only the exact text -1 turns the option on; a missing node gives an empty string and
            // keeps grouping.
            bool blnNoGroup = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkNoGrouping", "") == "-1";
            
            // Without grouping, each row carries order number, customer number and matchcode,
            // matching the three leading fields the body selects in that mode. With grouping,
            // these values appear in the group header instead.
            if (blnNoGroup)
            {
                retVal.gAddItem("100", "Belegnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                retVal.gAddItem("100", "Kundennummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
                retVal.gAddItem("150", "Matchcode", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            }
            retVal.gAddItem("100", "Artikelnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            retVal.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            retVal.gAddItem("150", "Kurzbezeichnung Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("190", "Pos.-Bezeichnung 2", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("40", "Herstellernr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("80", "EAN", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            retVal.gAddItem("115", "Kunden-BestellNr.", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
            retVal.gAddItem("40", "ProjektNr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("100", "Wunschtermin", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("100", "Liefertermin", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            retVal.gAddItem("80", "Bestellt", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            retVal.gAddItem("80", "Geliefert", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            retVal.gAddItem("80", "Bestand", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            retVal.gAddItem("80", "Restmenge", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            retVal.gAddItem("80", "BME", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            retVal.gAddItem("80", "Lieferbar", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // Added under the same chkShowDispoDate flag that adds the DispoDate column to the
            // body's SELECT.
            if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowDispoDate", "") == "-1")
                retVal.gAddItem("80", "Zugang", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            retVal.gAddItem("100", "Erlöscode Pos", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("100", "Erlöscode Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("80", "Lieferant", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("80", "Hersteller", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            retVal.gAddItem("100", "Bearbeiter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            // The last two items name ReferenceText and ReferenceOrderNumber as the fourth
            // argument, the same names the body selects last.
            retVal.gAddItem("150", "Belegbetreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "ReferenceText", 512);
            retVal.gAddItem("150", "Ihr Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "ReferenceOrderNumber", 512);

            // Runs after every item is added, so all labels above are dictionary keys and not
            // final text.
            retVal.gbTranslateDescriptions(oClientInfo, "", "*");
            return retVal;
        }

        /// <summary>
        /// lPage selects which page of lPageSize rows grsGetDBRecordsetPageDirect returns.
        /// </summary>
        public Sys.Data.Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset retVal;       // the recordset to print
            Recordset rs;           // the recordset from the db
            string sSort;           // the sql sort order
            int lPageSize;          // the number of records one page
            string sClause;         // the sql where clause

            StringBuilder sb = new StringBuilder();     // the buffer for the sql statement
            string[] sDelorders;                           // field content (Deliverable)
            // Holds the HiddenOrderPosID of the previous source row; starting at -1 lets the first
            // row count as a new position.
            int lPosID = -1;        // current sales order positron id

            bool bDispoDate = (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowDispoDate", "") == "-1");

            bool bAllDivisions = (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1");
            // Stays 0 when all divisions are requested, and is passed that way to the stock lookup
            // without dispo.
            int lDivisionNr = 0;
            if (!bAllDivisions)
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;


            bool bNoGroup = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkNoGrouping", "") == "-1";
            // Sets the stock figure only; the separate txtOrderWarehouseID in msGetClause is what
            // filters orders.
            int lWarehouseId = DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtWarehouseID", ""));

            // Index 0 marks completed positions, 1 deliverable and 2 not deliverable in the
            // Deliverable column.
            sDelorders = new string[] { "Fertig", "Ja", "Nein" };
            dorrador.Sys.Main.Dictionary.gbTranslateArray(oClientInfo, ref sDelorders);

            lPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            sb.Append("SELECT ");
                                   

            // Grouped mode selects only the order id as RptGroupValue; the order and customer
            // columns appear only without grouping.
            if (bNoGroup)
                sb.Append("so.OrderID AS EntitySalesOrders,so.OrderNumber,c.CustomerID AS EntityCustomers, c.CustomerNumber,a.Matchcode as CustomerMatchcode");
            else
                sb.Append("so.OrderID AS RptGroupValue");

            sb.Append(",p.ProductID AS EntityProducts, p.ProductNumber, p.Matchcode, p.MatchcodeAdd, sop.Name2, p.ManufacturerNumber, ISNULL(pv.EANNumber, p.EANNUmber) AS EANNUmber, pc.ReferenceNumber, ");
            sb.Append("ISNULL(prj.ProjectID, 0) AS EntityProjects, prj.ProjectNumber, sop.DeliveryRequestDate, sop.DeliveryDate, somp.State1, somp.State2, ");
            sb.Append("ps.Stock, ");
            sb.Append("pp.Quantity AS RemQuantity, ");
            sb.Append("p.BaseUnit, ");
            // Empty placeholder columns make the copied recordset carry Deliverable and DispoDate
            // fields, which the loop fills later.
            sb.Append("'' AS Deliverable,");
            if (bDispoDate)
                sb.Append("'' AS DispoDate, ");
            sb.Append(" rcp.RevenueCodeDesc, rca.RevenueCodeDesc AS RevenueCodeDesc2, ");

            // hidden fields
            sb.Append("pv.VariantDesc AS HiddenVariantDesc, ");
            // The Hidden columns feed the row logic below: variant and combination text,
            // completion, position ids, division, address, stock type and the planned product id.
            sb.Append("p2.Matchcode AS HiddenCombMatchcode, ");
            sb.Append("somp.Completed1 AS HiddenCompleted, ");
            sb.Append("sop.OrderPosID AS HiddenOrderPosID, ");
            sb.Append("pv.VariantID AS HiddenVariantID, ");
            sb.Append("so.DivisionNr AS HiddenDivisionNr, ");
            sb.Append("pp.OrderPosID2 AS HiddenCombID, ");
            sb.Append("somp.MainPositionID AS HiddenMainPosID, ");
            sb.Append("so.AddressID AS HiddenAddressID, ");
            sb.Append("pt.IsStock AS HiddenIsStock");
            sb.Append(",p2.ProductID AS HiddenCombProductID ");
            

            sb.Append(",sup.SupplierNumber AS MainSupplierNumber ");
            sb.Append(",manu.ManufacturerName AS ManufacturerName ");
            sb.Append(",dbu.UserName AS UserName ");
            sb.Append(",so.ReferenceText");
            sb.Append(",so.ReferenceOrderNumber");

            // The product's own EAN is selected again so the main position line shows it, while
            // variant or combination lines use the ISNULL of the variant and product EAN.
            sb.Append(",p.EANNUmber AS ProductEANNUmber ");
            


            // Uses the same table list as glGetRptPageCount so both methods count and fetch the
            // same rows.
            sb.Append(" FROM " + msGetTables(oClientInfo, sParams));

            sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty())
                sb.Append(" WHERE " + sClause);

            sSort = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // The sort text is kept only if it has letters, digits, underscore, dot, comma and
            // whitespace; anything else, or an empty value, becomes so.OrderNumber.
            if (string.IsNullOrEmpty(sSort) || !System.Text.RegularExpressions.Regex.IsMatch(sSort, @"^[A-Za-z0-9_.,\s]+$"))
                sSort = "so.OrderNumber";

            // Adds order number as the next sort key unless the sort already is exactly it,
            // ignoring case. For example, p.ProductNumber in grouped mode gives " ORDER BY
            // p.ProductNumber,so.OrderNumber,RptGroupValue".
            if (! string.Equals("so.OrderNumber", sSort, StringComparison.CurrentCultureIgnoreCase))
                sSort += ",so.OrderNumber";

            sSort = " ORDER BY " + sSort;
            if (!bNoGroup)
                sSort += ",RptGroupValue";

            sb.Append(sSort);

            // A nonzero general property makes the loop subtract the no-dispo warehouse stock from
            // each row's stock.
            bool lUseStockWithoutLocked = dorrador.Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "SalesShowStockWithoutLocked", 0) != 0;
            // The edition check decides whether reserved quantities are taken off the stock below.
            bool bReservationFunctions = dorrador.Sys.Permissions.Editions.gbCheckDBEditions(oClientInfo, "WWS2048");

            rs = Sys.Data.DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sb.ToString());
            // retVal starts from rs through grsCopyRecordset, and rows are then added with AddNew,
            // so every field name written below must exist in the SELECT.
            retVal = Sys.Data.DataTools.grsCopyRecordset(rs, true);

            while (!rs.EOF)
            {
                
                // Each source row adds at least one output row; variant and combination positions
                // can add a second one below.
                retVal.AddNew();
                if (bNoGroup)
                {
                    retVal.get_Item("EntitySalesOrders").Value = rs.get_Item("EntitySalesOrders").lValue;
                    retVal.get_Item("OrderNumber").Value = rs.get_Item("OrderNumber").sValue;
                    retVal.get_Item("EntityCustomers").Value = rs.get_Item("EntityCustomers").lValue;
                    retVal.get_Item("CustomerNumber").Value = rs.get_Item("CustomerNumber").sValue;
                    retVal.get_Item("CustomerMatchcode").Value = rs.get_Item("CustomerMatchcode").sValue;

                }
                else
                {
                    retVal.get_Item("RptGroupValue").Value = rs.get_Item("RptGroupValue").lValue;
                }
                
                // Product and position fields are written only when the position id differs from
                // the previous row's. A later row of the same position gets only its order or
                // group fields plus the variant or combination values set below.
                if (lPosID != rs.get_Item("HiddenOrderPosID").lValue)
                {
                    retVal.get_Item("ProductNumber").Value = rs.get_Item("ProductNumber").sValue; 
                    retVal.get_Item("EntityProducts").Value = rs.get_Item("EntityProducts").lValue;
                    retVal.get_Item("Matchcode").Value = rs.get_Item("Matchcode").sValue;
                    retVal.get_Item("MatchcodeAdd").Value = rs.get_Item("MatchcodeAdd").sValue;
                    retVal.get_Item("Name2").Value = rs.get_Item("Name2").sValue;
                    retVal.get_Item("ManufacturerNumber").Value = rs.get_Item("ManufacturerNumber").sValue;
                    retVal.get_Item("EANNumber").Value = rs.get_Item("ProductEANNUmber").sValue;
                    retVal.get_Item("ReferenceNumber").Value = rs.get_Item("ReferenceNumber").sValue;
                    retVal.get_Item("ProjectNumber").Value = rs.get_Item("ProjectNumber").sValue;
                    retVal.get_Item("EntityProjects").Value = rs.get_Item("EntityProjects").sValue;
                    retVal.get_Item("DeliveryRequestDate").Value = rs.get_Item("DeliveryRequestDate").dtValue;
                    retVal.get_Item("DeliveryDate").Value = rs.get_Item("DeliveryDate").dtValue;
                    retVal.get_Item("State1").Value = rs.get_Item("State1").cValue;
                    retVal.get_Item("State2").Value = rs.get_Item("State2").cValue;
                    retVal.get_Item("BaseUnit").Value = rs.get_Item("BaseUnit").sValue;
                    retVal.get_Item("RevenueCodeDesc").Value = rs.get_Item("RevenueCodeDesc").sValue;
                    retVal.get_Item("RevenueCodeDesc2").Value = rs.get_Item("RevenueCodeDesc2").sValue;
                    retVal.get_Item("MainSupplierNumber").Value = rs.get_Item("MainSupplierNumber").sValue;
                    retVal.get_Item("ManufacturerName").Value = rs.get_Item("ManufacturerName").sValue;
                    retVal.get_Item("UserName").Value = rs.get_Item("UserName").sValue;
                    retVal.get_Item("ReferenceText").Value = rs.get_Item("ReferenceText").sValue;
                    retVal.get_Item("ReferenceOrderNumber").Value = rs.get_Item("ReferenceOrderNumber").sValue;
                }
                
                // Stock is looked up for the planned product p2 when it is known, and for the
                // position's product when that id is 0.
                int lProductId = rs.get_Item("HiddenCombProductID").lValue;
                if (lProductId == 0)
                    lProductId = rs.get_Item("EntityProducts").lValue;

                int lVariantId = rs.get_Item("HiddenVariantID").lValue;

                if (lUseStockWithoutLocked)                
                {
                    decimal cFullStock = Stock.StockMain.StockProductInfo.gcGetWarehouseStockNoDispo(oClientInfo, lProductId, lVariantId, lDivisionNr);
                    // The result is written back into the source row, so the later checks see the
                    // adjusted value. For example, a stock of 50 with 8 returned here becomes 42.
                    rs.get_Item("Stock").Value = rs.get_Item("Stock").cValue - cFullStock;
                }

                // remove assigned quantity from stock
                if (bReservationFunctions)
                {
                    // Takes the total assigned quantity and subtracts the parts returned for the
                    // row's address id and main position id, which are passed with 1000 and 3150.
                    // If the result is below zero it becomes 0, and the rest is taken off stock.
                    // For example, 10 total minus 4 and 3 leaves 3, so stock 50 becomes 47, while
                    // 10 minus 7 and 6 gives -3, which becomes 0.
                    decimal cReservedStockQuantity = Stock.StockReservation.ReservationFunctions.gcAssignedQuantity(oClientInfo, lProductId, lVariantId, 0, 0,
                                                        lUseStockWithoutLocked, bAllDivisions);

                    cReservedStockQuantity -= Stock.StockReservation.ReservationFunctions.gcAssignedQuantity(oClientInfo, lProductId, lVariantId, 1000,
                        rs.get_Item("HiddenAddressID").lValue, lUseStockWithoutLocked, bAllDivisions);
                    cReservedStockQuantity -= Stock.StockReservation.ReservationFunctions.gcAssignedQuantity(oClientInfo, lProductId, lVariantId, 3150,
                        rs.get_Item("HiddenMainPosID").lValue, lUseStockWithoutLocked, bAllDivisions);

                    if (cReservedStockQuantity < 0)
                        cReservedStockQuantity = 0;

                    rs.get_Item("Stock").Value = rs.get_Item("Stock").cValue - cReservedStockQuantity;
                }

                // A set warehouse id replaces the stock outright with that warehouse's figure,
                // discarding both adjustments above.
                if (lWarehouseId != 0)
                    rs.get_Item("Stock").Value = Stock.StockMain.StockProductInfo.gcGetWarehouseStock(oClientInfo, lProductId, lVariantId, lWarehouseId);
                
                
                // A plain product with no variant and no combination part keeps stock and
                // remaining quantity on its single row.
                if (lVariantId == 0 && rs.get_Item("HiddenCombID").lValue == 0)
                {
                    retVal.get_Item("Stock").Value = rs.get_Item("Stock").cValue;
                    retVal.get_Item("RemQuantity").Value = rs.get_Item("RemQuantity").cValue;
                }
                else
                {
                     // add combination line
                     if (lPosID != rs.get_Item("HiddenOrderPosID").lValue)  
                     {
                         // The main line's base unit is cleared, and the added line below carries
                         // the unit together with the variant or combination values.
                         retVal.get_Item("BaseUnit").Value = ""; // will be filled by the combinaiton line
                         retVal.AddNew();
                         if (bNoGroup)
                         {
                             retVal.get_Item("EntitySalesOrders").Value = rs.get_Item("EntitySalesOrders").lValue;
                             retVal.get_Item("OrderNumber").Value = rs.get_Item("OrderNumber").sValue;
                             retVal.get_Item("EntityCustomers").Value = rs.get_Item("EntityCustomers").lValue;
                             retVal.get_Item("CustomerNumber").Value = rs.get_Item("CustomerNumber").sValue;
                             retVal.get_Item("CustomerMatchcode").Value = rs.get_Item("CustomerMatchcode").sValue;
                         }
                         else
                             retVal.get_Item("RptGroupValue").Value = rs.get_Item("RptGroupValue").lValue;
                    }

                    // fill Name with matchcode of combination / variation
                    if (rs.get_Item("HiddenCombID").lValue == 0)
                        retVal.get_Item("Matchcode").Value = " - " + rs.get_Item("HiddenVariantDesc").sValue;
                    else
                        retVal.get_Item("Matchcode").Value = " - " + rs.get_Item("HiddenCombMatchcode").sValue;

                    // Unlike the main line, this line shows the ISNULL of the variant EAN and the
                    // product EAN.
                    retVal.get_Item("EANNumber").Value = rs.get_Item("EANNUmber").sValue; //ean of variant     
                    retVal.get_Item("Stock").Value = rs.get_Item("Stock").cValue;
                    retVal.get_Item("RemQuantity").Value = rs.get_Item("RemQuantity").cValue;
                    retVal.get_Item("BaseUnit").Value = rs.get_Item("BaseUnit").sValue;
                }



                // The first matching case wins: completed main position or delivered at least the
                // ordered amount gives label 0, a product type that is not stock gives label 1,
                // and enough stock for the remaining quantity gives label 1. For example, with
                // State1 10, State2 4, stock type and stock 5, a remaining quantity of 6 gives
                // label 2, while stock 6 gives label 1.
                if (rs.get_Item("HiddenCompleted").bValue)
                    retVal.get_Item("Deliverable").Value = sDelorders[0];
                else if (rs.get_Item("State2").cValue >= rs.get_Item("State1").cValue)
                    retVal.get_Item("Deliverable").Value = sDelorders[0];
                else if (! rs.get_Item("hiddenIsStock").bValue)//region of service, not a product
                    retVal.get_Item("Deliverable").Value = sDelorders[1];
                else if (rs.get_Item("Stock").cValue >= rs.get_Item("RemQuantity").cValue)
                    retVal.get_Item("Deliverable").Value = sDelorders[1]; // Ja
                else
                {
                    // The label goes on the current output row, which for a variant or combination
                    // position is its added line.
                    retVal.get_Item("Deliverable").Value = sDelorders[2]; // Nein
                    if (bDispoDate)
                    {
                        string sClauseDisp;
                        DateTime dtDispoDate;
                        // Looks for the earliest DeliveryDate among planning rows of this product
                        // with negative Quantity, limited to the row's division unless all
                        // divisions are requested, and to the variant when one is set.
                        sClauseDisp = "ProductID=" + lProductId.ToString()
                                  + " AND Quantity<0 ";

                        if (! bAllDivisions)
                            sClauseDisp +=  " AND DivisionNr=" + rs.get_Item("HiddenDivisionNr").lValue.ToString();

                        if (lVariantId > 0)
                            sClauseDisp += " AND VariantID=" + lVariantId.ToString();

                        dtDispoDate = Sys.Data.DataMethods.gdtGetDBValue(oClientInfo, "MIN(DeliveryDate)", "tdProductPlanning", sClauseDisp,
                                                    new DateTime(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                        // The date is shown only when gbDate accepts the value; the default passed
                        // to the lookup is new DateTime().
                        if (DataTypeFunctions.gbDate(dtDispoDate))
                            retVal.get_Item("DispoDate").Value = dtDispoDate.ToShortDateString();
                    }
                }
                        
                // Stored after the row is processed so the next row can tell whether it starts a
                // new position.
                lPosID = rs.get_Item("HiddenOrderPosID").lValue;
                rs.MoveNext();
            }
 
            return retVal;
        }

        public clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // The report has no page footer.
            return null;
        }

        public clsRptFooter goGetRptGroupFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // The report has no group footer.
            return null;
        }

        /// <summary>
        /// Counts the rows of the same FROM and WHERE as the body and rounds up to whole pages. For
        /// example, 101 rows at a page size of 50 give (100)/50+1 = 3 pages, 100 rows give 2, and 0
        /// rows give 0.
        /// </summary>
        public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lCount;       // the db result count
            int lPageSize;    // the page size


            string sClause = msGetClause(oClientInfo, sParams);

            lCount = Sys.Data.DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                        if (lCount > 0)
            {
                lPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                return (lCount - 1) / lPageSize + 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Division 0 is used in the stock join when all divisions are requested, and this method
        /// reads chkAllDivisions the same way msGetClause does.
        /// </summary>
        private string msGetTables(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            StringBuilder sbQuery = new StringBuilder();

            Int32 lDivisionNr = 0;
            if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") != "-1")
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

            // The INNER JOINs drop positions without a main position, a type-0 planning row, a
            // customer or an address. Each planning row of a main position yields its own result
            // row.
            sbQuery.Append("tdSalesOrders so ");
            sbQuery.Append("INNER JOIN tdSalesOrderPos sop ON so.OrderID = sop.OrderID ");
            sbQuery.Append("INNER JOIN tdCustomers c ON so.CustomerID = c.CustomerID ");
            sbQuery.Append("INNER JOIN tdAddresses a ON c.AddressID = a.AddressID ");
            sbQuery.Append("INNER JOIN tdSalesOrderMainPos somp ON sop.MainPosID = somp.MainPositionID ");
            sbQuery.Append("INNER JOIN tdProductPlanning pp ON pp.PlanningType=0 AND pp.MainPosID = somp.MainPositionID ");
            sbQuery.Append("INNER JOIN tdProducts p2 ON pp.ProductID = p2.ProductID ");
            sbQuery.Append("INNER JOIN tdProducts p ON sop.ProductID = p.ProductID ");
            // Stock is joined on the planned product p2 and the planning row's variant, not on the
            // position's product p.
            sbQuery.Append("LEFT JOIN tdProductStockInfo ps ON p2.ProductID=ps.ProductID AND ps.DivisionNr=");
            sbQuery.Append(lDivisionNr);
            sbQuery.Append(" AND ps.VariantID=pp.VariantID ");
            sbQuery.Append("LEFT JOIN tdProductVariants pv ON pp.VariantID=pv.VariantID ");
            sbQuery.Append("LEFT JOIN tdProductTypes pt ON p2.ProductType = pt.ProductTypeID ");
            sbQuery.Append("LEFT JOIN tdRevenueCodesProd rcp ON sop.RevenueCode=rcp.RevenueCode ");
            sbQuery.Append("LEFT JOIN tdRevenueCodesAddr rca ON so.RevenueCode=rca.RevenueCode ");
            sbQuery.Append("LEFT JOIN tdProductCustomers pc ON c.CustomerID = pc.CustomerID AND p.ProductID = pc.ProductID ");
            sbQuery.Append("LEFT JOIN tdProjects prj ON so.ProjectID = prj.ProjectID ");
            sbQuery.Append("LEFT JOIN tdSuppliers sup ON sup.SupplierID = p.MainSupplier ");
            sbQuery.Append("LEFT JOIN tdManufacturers AS manu ON manu.ManufacturerID = p.ManufacturerID ");
            sbQuery.Append("LEFT JOIN tsDatabaseUsers AS dbu ON so.UserName = dbu.UserInitials ");
                  
            return sbQuery.ToString();
        }

        /// <summary>
        /// Starts from a fixed filter for open positions, ANDs in each filter found in sParams,
        /// then the permission clauses, and finally lets a ReportClause event replace the result.
        /// </summary>
        private string msGetClause(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            string sClause;
            string sFormat;
            string sXml;

            // Report filter
            sClause = "completed <> -1 AND (somp.State1 - somp.State2) > 0  AND somp.completed1=0 AND so.OrderID=somp.InitialOrderID";

            if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") != "-1")
                sClause += " AND so.DivisionNr = " + oClientInfo.oClientProperties.lDivisionNr.ToString();

            // Customer range
            sFormat = "txtCustomerFromExt:c.CustomerNumber>='$1';txtCustomerToExt:c.CustomerNumber<='$1';txtMatchcodeCustomerFrom:a.Matchcode>='$1';txtMatchcodeCustomerTo:a.Matchcode<='$1'";
            // Each format pairs a parameter name with a condition template. gsBuildClauseFromXML
            // builds conditions from the parameters given in sParams, and gsClauseAnd joins them
            // to the clause.
            sClause = DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sFormat, sParams));

            // Order-nr range
            sFormat = "txtOrderNumberFromExt:so.OrderNumber>='$1';txtOrderNumberToExt:so.OrderNumber<='$1';";
            sClause = DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sFormat, sParams));

            // delivery term range
            sFormat = "txtDeliveryTimeFrom:sop.DeliveryDate>=$Date$;txtDeliveryTimeTo:sop.DeliveryDate<=$Date$";
            sClause = DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sFormat, sParams));

            // Product id range
            sFormat = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';txtMatchcodeProductFrom:p.Matchcode>='$1';txtMatchcodeProductTo:p.Matchcode<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sFormat, sParams));

            sFormat = "txtMainSupplierFromExt:sup.SupplierNumber>='$1';txtMainSupplierToExt:sup.SupplierNumber<='$1';";
            sClause = DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sFormat, sParams));

            sXml = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtManufacturerID", "");
            // The manufacturer id passes through glCInt, so only an integer's text is added.
            if (sXml.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "manu.ManufacturerID=" + DataTypeFunctions.glCInt(sXml).ToString());

            sXml = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrderState", "");
            if (sXml.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "so.ManualOrderState=" + DataTypeFunctions.glCInt(sXml).ToString());

            sXml = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrderStateNot", "");
            if (sXml.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "so.ManualOrderState<>" + DataTypeFunctions.glCInt(sXml).ToString());

            sXml = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtShipmentCondition", "");
            if (sXml.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "so.ShipmentCondition=" + DataTools.gsStr2Sql(sXml));
            

            int lWarehouseId = DataTypeFunctions.glCInt(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtOrderWarehouseID", ""));
            // Filters by the order's consignment warehouse; a missing or 0 value adds no filter.
            if (lWarehouseId != 0)
                sClause = DataTools.gsClauseAnd(sClause, "so.ConsignmentWarehouse=" + lWarehouseId.ToString());

            // permission support
            sFormat = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", "");
            if (sFormat.bIsNotNullOrEmpty())
            {
                // Permission clauses are written against full table names and are rewritten to the
                // aliases used in msGetTables.
                sFormat = Sys.Tools.StringFunctions.Replace(sFormat, "tdSalesOrders.", "so.", false);
                sClause = DataTools.gsClauseAnd(sClause, sFormat);
            }

            sFormat = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");
            if (sFormat.bIsNotNullOrEmpty())
            {
                sFormat = Sys.Tools.StringFunctions.Replace(sFormat, "tdCustomers.", "c.", false);
                sClause = DataTools.gsClauseAnd(sClause, sFormat);
            }

            sFormat = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Products", "");
            if (sFormat.bIsNotNullOrEmpty())
            {
                sFormat = Sys.Tools.StringFunctions.Replace(sFormat, "tdProducts.", "p.", false);
                sClause = DataTools.gsClauseAnd(sClause, sFormat);
            } 
                        
            // The event receives the parameters and the built clause. Whatever is in Clause after
            // the handlers run becomes the final clause, and the report name from sParams is
            // passed along with it.
            Sys.Tools.DynamicObject doEvtParameters = new Sys.Tools.DynamicObject();
            doEvtParameters.set_Prop("Params", sParams);
            doEvtParameters.set_Prop("Clause", sClause);

            string sReport = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "Report", "");
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", doEvtParameters);
            sClause = doEvtParameters.get_sProp("Clause");

            return sClause;
        }
    }
}
