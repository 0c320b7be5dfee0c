/*
 * Builds a sales-order report that lists open offers or open webshop orders, either one row per
 * order (print mode "1") or one row per order position (print mode "2"). Every public method reads
 * its settings from the same sParams XML, in particular Report, cboPrintMode and the filter
 * fields. The body query, the page count and the per-order group footer all append the WHERE text
 * returned by msGetClause, so they filter the same orders. The "WWS" user edition adds project and
 * representative joins, columns and filters, and the header, body and footer branch on it in step.
 * The finished clause is passed through a "ReportClause" after-event so that event handlers can
 * rewrite it before it is used.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    using dorrador.TalsaLor.Reporting.wfIRptInterface;

    /// <summary>
    /// Implements IRptInterface; the group header and group footer both treat the group value as an
    /// OrderID, which matches the OrderID the body selects as EntitySalesOrders or rptGroupOrderID.
    /// </summary>
    public class OpenOffers : IRptInterface
    {
        /// <summary>
        /// Picks the caption by the Report value and translates it with Dictionary.gsTranslate; any
        /// other Report value returns an empty caption.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string functionReturnValue = "";
            switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
            {
                case "WebShopOpenOrder":
                    functionReturnValue = Dictionary.gsTranslate(oClientInfo, "Offene Webshopbestellungen");
                    break;
                case "SalesOrdersOpenOffers":
                    functionReturnValue = Dictionary.gsTranslate(oClientInfo, "Offene Angebote");
                    break;
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Produces text only for the group-header info string and returns an empty string for
        /// every other kind, so no other info line is shown for this report.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                Recordset rsRec;
                string sSQL, sText;
                // The WWS branch also reads prospect and project data, so the header can show a
                // prospect number and a project number; the other branch reads only order fields.
                if (Editions.gbCheckUserEditions(oClientInfo, "WWS"))
                {
                    // Both tdProjects.Matchcode and tdSalesOrders.Matchcode are selected, but the
                    // text below reads the field named "Matchcode".
                    sSQL = "SELECT tdSalesOrders.BookingDate, tdSalesOrders.OrderNumber, tdSalesOrders.CustomerNumber, tdSalesOrders.Matchcode, tdSalesOrders.IsProspect, tdSalesOrders.ProspectID, tdProjects.ProjectNumber ,tdProjects.Matchcode ,tdSalesOrders.ReferenceText";
                    switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
                    {
                        case "WebshopOpenOrder":
                            //nothing
                            break;
                        case "SalesOrdersOpenOffers":
                            // ValidTo is selected only for the offers report because only the
                            // offers case further down reads it; adding the read for another
                            // report requires adding the column here as well.
                            sSQL += ", tdSalesOrders.ValidTo";
                            break;
                    }
                    // RptGroupValue holds the OrderID of the group, converted with glCInt, so the
                    // query reads at most the one order row whose fields are used below.
                    sSQL += ", tdSalesOrders.PriceType FROM tdSalesOrders LEFT JOIN tdProjects ON (tdSalesOrders.ProjectID=tdProjects.ProjectID) WHERE OrderID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));
                    rsRec = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                    // The text starts as "<BookingDate>; <OrderNumber>; ", and the customer or
                    // prospect number is added next.
                    sText = rsRec.get_Fields("BookingDate").sValue + "; " + rsRec.get_Fields("OrderNumber").sValue + "; ";
                    // For a prospect order (IsProspect not 0), the prospect number is looked up in
                    // tdProspects by ProspectID; otherwise the customer number stored on the order
                    // is used.
                    if (rsRec.get_Fields("IsProspect").lValue != 0) sText += DataMethods.gsGetDBValue(oClientInfo, "ProspectNumber", "tdProspects", "ProspectID=" + rsRec.get_Fields("ProspectID").lValue, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    else sText += rsRec.get_Fields("CustomerNumber").sValue;
                    sText += " - " + rsRec.get_Fields("Matchcode").sValue;
                    // The project part is added only when the LEFT JOIN found a project, giving
                    // for example "<CustomerNumber> - <Matchcode> (ProjektNr. <ProjectNumber>)"
                    // after translation.
                    if (!DataTypeFunctions.IsDBNull(rsRec.get_Fields("ProjectNumber").Value)) sText += " (" + Dictionary.gsTranslate(oClientInfo, "ProjektNr.") + " " + rsRec.get_Fields("ProjectNumber").sValue + ")";
                }
                else
                {
                    // Without WWS there is no project join and no prospect handling, so the
                    // customer number is always taken from the order.
                    sSQL = "SELECT BookingDate, OrderNumber, CustomerNumber, Matchcode, ReferenceText";
                    switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
                    {
                        case "WebshopOpenOrder":
                            //nothing
                            break;
                        case "SalesOrdersOpenOffers":
                            sSQL += ", ValidTo";
                            break;
                    }
                    sSQL += ", tdSalesOrders.PriceType FROM tdSalesOrders WHERE OrderID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""));
                    rsRec = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
                    sText = rsRec.get_Fields("BookingDate").sValue + "; " + rsRec.get_Fields("OrderNumber").sValue + "; " + rsRec.get_Fields("CustomerNumber").sValue + " - " + rsRec.get_Fields("Matchcode").sValue;
                }
                // Applies to both branches: the validity date is appended only for the offers
                // report and only when ValidTo is not NULL.
                switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
                {
                    case "WebshopOpenOrder":
                        //nothing
                        break;
                    case "SalesOrdersOpenOffers":
                        if (!DataTypeFunctions.IsDBNull(rsRec.get_Fields("ValidTo").Value)) sText += ", " + Dictionary.gsTranslate(oClientInfo, "gültig bis") + " " + rsRec.get_Fields("ValidTo").sValue;
                        break;
                }
                // The reference text is appended only when it is not empty, so no stray separator
                // ", " is added.
                if (!string.IsNullOrEmpty(rsRec.get_Fields("ReferenceText").sValue))
                {
                    sText +=  ", " + rsRec.get_Fields("ReferenceText").sValue;
                }
                // A PriceType of 0 labels the order as net ("netto"); any other value labels it as
                // gross ("brutto").
                if (rsRec.get_Fields("PriceType").lValue == 0) sText += ", (" + Dictionary.gsTranslate(oClientInfo, "netto") + ")";
                else sText += ", (" + Dictionary.gsTranslate(oClientInfo, "brutto") + ")";
                // The "$EntitySalesOrders$" prefix is part of the returned string, placed in front
                // of the assembled text.
                return "$EntitySalesOrders$" + sText;
            }
            else return "";
        }

        /// <summary>
        /// Builds the column list for the chosen print mode; the body's visible columns (excluding
        /// those aliased Entity..., rptGroup... or hidden...) appear in the same order, so columns
        /// must be added in both places at the same position.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader;
            bool bIsWWS;
            // The revenue columns start as wfiHidden and switch to wfiInvisible when the user
            // lacks the SalesRevenue task permission; the body still selects both values.
            PublicEnums.wfEnumStyles nStyleRevenue = PublicEnums.wfEnumStyles.wfiHidden;
            PublicEnums.wfEnumStyles nStyleRevenuePercent = PublicEnums.wfEnumStyles.wfiHidden;
            if (!Permissions.gbCheckTaskPermission(oClientInfo, "SalesRevenue", ""))
            {
                nStyleRevenue = PublicEnums.wfEnumStyles.wfiInvisible;
                nStyleRevenuePercent = PublicEnums.wfEnumStyles.wfiInvisible;
            }
            // The edition check is done once here and reused for the three WWS-only columns below.
            bIsWWS = Editions.gbCheckUserEditions(oClientInfo, "WWS");
            oRptHeader = new clsRptHeader();
            // Any print mode other than "1" or "2" leaves the header empty and stores no settings
            // name.
            switch (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
            {
                case "1":
                    // Stores a settings name per print mode in the session cache, so order mode
                    // and position mode each use their own name.
                    oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "SalesOrdersOpenOffersNoPos");
                    // The arguments to gAddItem are width, caption, alignment, an empty string and
                    // a style; the captions are German and are translated in one pass at the end.
                    oRptHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiNoSuppress);
                    // Project number and project description match tdProjects.ProjectNumber and
                    // Matchcode, which the body selects only under WWS.
                    if (bIsWWS) oRptHeader.gAddItem("50", "Projektnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    if (bIsWWS) oRptHeader.gAddItem("150", "Projektbez.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("50", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Kundennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    // This column corresponds to the address Matchcode (a.Matchcode) in the body,
                    // and the following "Kurzbezeichnung" corresponds to the order's own
                    // Matchcode.
                    oRptHeader.gAddItem("250", "Kurzbez. Kunde", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    if (bIsWWS) oRptHeader.gAddItem("50", "Vertreternr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Beleggruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("30", "WKZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    // The net amount column is filled by OrderSumGross minus TaxSum in the body;
                    // for example, a gross sum of 119 with a tax sum of 19 gives 100.
                    oRptHeader.gAddItem("50", "Nettobetrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Bruttobetrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Roherlös", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)nStyleRevenue);
                    oRptHeader.gAddItem("80", "Roherlös %", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)nStyleRevenuePercent);
                    // These five columns exist only for offers, in step with the offers-only
                    // select columns (RequestText, portal flag, ValidTo, ReferenceOrderNumber,
                    // ReferenceDate).
                    switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
                    {
                        case "WebshopOpenOrder":
                            //nichts
                            break;
                        case "SalesOrdersOpenOffers":
                            oRptHeader.gAddItem("*", "Kommentar", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                            oRptHeader.gAddItem("50", "Im Portal", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                            oRptHeader.gAddItem("80", "Gültig bis", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                            oRptHeader.gAddItem("80", "Ihr Beleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                            oRptHeader.gAddItem("80", "Ihr Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                            break;
                    }
                    // The trailing columns are shared by both reports and follow ReferenceText
                    // through ShipmentCondDesc, then RequestText and the portal flag at the end of
                    // the body's select list.
                    oRptHeader.gAddItem("150", "Betreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("150", "Memotext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("150", "Ansprechpartner", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("150", "Telefon Asp.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("150", "Bearbeiter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("50", "Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("100", "Belegherkunft", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("100", "Versandart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    break;
                case "2":
                    // Position mode lists product-level columns; the group header built by
                    // gsGetRptInfoString identifies the order above each group of positions.
                    oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "SalesOrdersOpenOffersPos");
                    oRptHeader.gAddItem("50", "Artikelnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("*", "Bezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("200", "Langtext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    // Without WWS this column is not added; the group footer then also omits one
                    // blank cell, so the totals stay under the same columns.
                    if (bIsWWS) oRptHeader.gAddItem("50", "Vertreternr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Beleggruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("80", "Belegbetreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiHidden);
                    oRptHeader.gAddItem("30", "ME", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Menge", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("30", "WKZ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Einzelpreis", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("30", "PE", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Rabatt", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Gesamtpreis", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumStyles.wfiAbsolute);
                    oRptHeader.gAddItem("50", "Roherlös", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)nStyleRevenue);
                    oRptHeader.gAddItem("80", "Roherlös %", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)nStyleRevenuePercent);
                    break;
            }
            // Translates all captions added above for the client's language.
            oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oRptHeader;
        }

        /// <summary>
        /// Returns one page of rows; the page size comes from the reporting page-size setting,
        /// which glGetRptPageCount also uses, so both methods agree on page boundaries.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rsRec;
            string sSQL, sSQLClause, sOrder;
            int lClientPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            // Position mode is chosen only by cboPrintMode "2"; every other value, including an
            // empty one, runs the per-order query.
            bool bIsPos = (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2");
            if (bIsPos)
            {
                if (Editions.gbCheckUserEditions(oClientInfo, "WWS"))
                {
                    // One row per position. The OrderID is selected as rptGroupOrderID, the group
                    // value later passed to the group header and footer. Total price is PriceS
                    // plus DiscountS, with NULL treated as 0. The revenue percent is
                    // InternalRevenue*100/InternalTurnover and is NULL when turnover is 0, which
                    // avoids dividing by zero; for example, revenue 25 on turnover 100 gives 25.
                    // poa1 takes the latest ActionDate per order, and poa2 joins every action row
                    // of that order with exactly that date.
                    sSQL = "SELECT " + 
                                   "tdSalesOrders.OrderID as rptGroupOrderID, "  +
                                   "tdSalesOrderPos.ProductID AS EntityProducts,"  + 
                                   "tdSalesOrderPos.ProductNumber,"  + 
                                   "tdSalesOrderPos.Name1 AS ProductName, " + 
                                   "tdSalesOrderPos.PosText, " + 
                                   "tdRepresentatives.RepresentativeNumber, " + 
                                   "tdSalesOrders.SalesOrderGroup," + 
                                   "tdSalesOrders.ReferenceText ," + 
                                   "tdSalesOrderPos.Unit, "  + 
                                   "tdSalesOrderPos.Quantity,"  + 
                                   "tdSalesOrders.CurrUnit," + 
                                   "tdSalesOrderPos.Price," + 
                                   "tdSalesOrderPos.PriceUnit, " + 
                                   "CONVERT(CHAR,tdSalesOrderPos.Discount) + ' %', " + 
                                   "tdSalesOrderPos.PriceS+ISNULL(tdSalesOrderPos.DiscountS,0)," +
                                   "InternalRevenue, "  + 
                                   "CASE InternalTurnover WHEN 0 THEN NULL ELSE ((InternalRevenue)*100)/(InternalTurnover) END AS RevenuePercent," +
                                   "poa2.RequestText, case tdSalesOrders.PortalOffer when -1 then 'Ja' else 'Nein' end " +
                             "FROM ((((tdSalesOrders INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) INNER JOIN tdSalesOrderPos ON tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID) LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID " + 
                             " left join (select max(ActionDate) md,OrderID from tdWPOfferActions  group by OrderID) poa1 on poa1.OrderID=tdSalesOrders.OrderID " +
                             "left join tdWPOfferActions poa2 on poa2.OrderID=poa1.OrderID and poa2.ActionDate=poa1.md) WHERE " + msGetClause(oClientInfo, sParams);
                } 
                else
                {
                    // Without WWS the tables are joined with commas and equality conditions in
                    // WHERE, so only orders with both an order type and a tdWPOfferActions row are
                    // returned.
                    sSQL = "SELECT " + 
                                     "tdSalesOrders.OrderID as rptGroupOrderID, " +
                                     "tdSalesOrderPos.ProductID AS EntityProducts, " +
                                     "tdSalesOrderPos.ProductNumber,tdSalesOrderPos.Name1 AS ProductName, " + 
                                     "tdSalesOrders.ReferenceText ," + 
                                     "tdSalesOrderPos.Unit, " + 
                                     "tdSalesOrderPos.Quantity, " + 
                                     "tdSalesOrders.CurrUnit,tdSalesOrderPos.Price, " + 
                                     "CONVERT(float,tdSalesOrderPos.PriceUnit), " + 
                                     "CONVERT(CHAR,tdSalesOrderPos.Discount) + ' %', "  +
                                     "tdSalesOrderPos.PriceS+ISNULL(tdSalesOrderPos.DiscountS,0), "  +
                                     "InternalRevenue, CASE InternalTurnover WHEN 0 THEN NULL ELSE ((InternalRevenue)*100)/(InternalTurnover) END AS RevenuePercent, poa2.RequestText,case tdSalesOrders.PortalOffer when -1 then 'Ja' else 'Nein' end " +
                                     "FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderPos, tdWPOfferActions WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) AND (tdWPOfferActions.OrderID=tdSalesOrders.OrderID) AND " + msGetClause(oClientInfo, sParams);
                }
            }
            else
            {
                if (Editions.gbCheckUserEditions(oClientInfo, "WWS"))
                {
                    // One row per order. Entity_hiddenEntityType holds the CustomerID or the
                    // ProspectID depending on IsProspect, and hiddenEntityType names the matching
                    // table ('Customers' or 'Prospects'). The customer number column takes the
                    // prospect number from tdProspects for prospects. Revenue and revenue percent
                    // are summed over the order's positions in subqueries, with the percent set to
                    // NULL when the summed turnover is 0.
                    sSQL = "SELECT " + 
                                     " tdSalesOrders.OrderID AS EntitySalesOrders, "  + 
                                     "tdSalesOrders.OrderNumber," + 
                                     " tdProjects.ProjectNumber, tdProjects.Matchcode," +
                                     " tdSalesOrders.BookingDate, CASE tdSalesOrders.IsProspect" +
                                     " WHEN 0" +
                                     " THEN tdSalesOrders.CustomerID" +
                                     " ELSE tdSalesOrders.ProspectID" +
                                     " END AS Entity_hiddenEntityType, "
                                + "CASE tdSalesOrders.IsProspect" +
                                " WHEN 0 " +
                                " THEN tdSalesOrders.CustomerNumber" +
                                " ELSE " +
                                " (SELECT ProspectNumber FROM tdProspects WHERE ProspectID=tdSalesOrders.ProspectID)" +
                                " END AS CustomerNumber, "  + 
                                " a.Matchcode,"  +
                                " tdSalesOrders.Matchcode," + 
                                " tdRepresentatives.RepresentativeNumber, " + 
                                " tdSalesOrders.SalesOrderGroup,"  + 
                                " tdSalesOrders.CurrUnit,"  + 
                                " tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum," + 
                                " tdSalesOrders.OrderSumGross," + 
                                " (SELECT SUM(InternalRevenue) FROM tdSalesOrderPos WHERE tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) AS Revenue," +
                                "(SELECT CASE SUM(InternalTurnover) WHEN 0 THEN NULL ELSE (SUM(InternalRevenue)*100) / (SUM(InternalTurnover)) END FROM tdSalesOrderPos WHERE tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) As RevenuePercent, " +
                                "CASE " +
                                " tdSalesOrders.IsProspect " +
                                "WHEN " +
                                " 0 " +
                                "THEN"  +
                                " 'Customers'"  +
                                "ELSE "  +
                                " 'Prospects'"  +
                                "END AS hiddenEntityType ";

                    // The offers-only columns are inserted before the shared tail, in the same
                    // order as the offers-only header items.
                    switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
                    {
                        case "WebshopOpenOrder":
                            //nothing
                            break;
                        case "SalesOrdersOpenOffers":
                            sSQL += " ,poa2.RequestText, case tdSalesOrders.PortalOffer when -1 then 'Ja' else 'Nein' end ";
                            sSQL += " , tdSalesOrders.ValidTo";
                            sSQL += " , tdSalesOrders.ReferenceOrderNumber, tdSalesOrders.ReferenceDate ";
                            break;
                    }
                    // The shared tail is appended for every report; RequestText and the portal
                    // flag come from poa2, the latest offer action, and appear again at the end of
                    // the list.
                    sSQL = sSQL + ", ReferenceText,"  + 
                                         "tdSalesOrders.MemoText,"  + 
                                         "tdContacts.ContactID AS EntityContacts," + 
                                         "tdContacts.Matchcode AS ContactMatchcode," + 
                                         "tdContacts.PhoneNr, " + 
                                         "du.UserName, " + 
                                         "tdSalesOrders.Country, " +
                                         "tdSalesOrders.OrderSource, "+
                                         "tdShipmentConditions.ShipmentCondDesc," + 
                                         "poa2.RequestText," + 
                                         "case tdSalesOrders.PortalOffer when -1 then 'Ja' else 'Nein' end";
                    // All joins except the order type are LEFT JOINs, so an order without a
                    // project, representative, contact, user, address, action or shipment
                    // condition still appears with NULLs. The user is matched by
                    // tdSalesOrders.UserName against UserInitials.
                    sSQL += " FROM (((tdSalesOrders INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID) LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID) " + 
                            " LEFT JOIN tdContacts ON tdSalesOrders.ContactID=tdContacts.ContactID " + 
                            " LEFT JOIN tsDatabaseUsers du ON tdSalesOrders.UserName=du.UserInitials " + 
                            " LEFT JOIN tdAddresses a ON tdSalesOrders.AddressID=a.AddressID " +
                            " left join (select max(ActionDate) md,OrderID from tdWPOfferActions  group by OrderID) poa1 on poa1.OrderID=tdSalesOrders.OrderID " +
                            "left join tdWPOfferActions poa2 on poa2.OrderID=poa1.OrderID and poa2.ActionDate=poa1.md "+
                            " LEFT JOIN tdShipmentConditions on tdSalesOrders.ShipmentCondition=tdShipmentConditions.ShipmentCondName " +
                             " WHERE " + msGetClause(oClientInfo, sParams);
                }
                else
                {
                    // Without WWS, the customer columns come straight from the order, with no
                    // prospect handling and no project or representative columns.
                    sSQL = "SELECT " + 
                                     "tdSalesOrders.OrderID AS EntitySalesOrders, "  + 
                                     "tdSalesOrders.OrderNumber," + 
                                     " tdSalesOrders.BookingDate, "  + 
                                     "tdSalesOrders.CustomerID AS EntityCustomers,"  + 
                                     "tdSalesOrders.CustomerNumber, " + 
                                     "a.Matchcode,"  + 
                                     "tdSalesOrders.Matchcode,"  + 
                                     "tdSalesOrders.SalesOrderGroup, " + 
                                     "tdSalesOrders.CurrUnit, " + 
                                     "tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum, " + 
                                     "tdSalesOrders.OrderSumGross," + 
                                     "(SELECT SUM(InternalRevenue) FROM tdSalesOrderPos WHERE tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) AS Revenue, " +
                                     "(SELECT CASE SUM(InternalTurnover) WHEN 0 THEN NULL ELSE (SUM(InternalRevenue)*100) / (SUM(InternalTurnover)) END FROM tdSalesOrderPos WHERE tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) As RevenuePercent";
                    switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
                    {
                        case "WebshopOpenOrder":
                            //nichts
                            break;
                        case "SalesOrdersOpenOffers":
                            sSQL += " , poa2.RequestText, case tdSalesOrders.PortalOffer when -1 then 'Ja' else 'Nein' end";
                            sSQL += " , tdSalesOrders.ValidTo";
                            sSQL += " , tdSalesOrders.ReferenceOrderNumber, tdSalesOrders.ReferenceDate ";
                            break;
                    }
                    sSQL += ", ReferenceText," + 
                                      "tdSalesOrders.MemoText," + 
                                      "tdContacts.ContactID AS EntityContacts," + 
                                      "tdContacts.Matchcode AS ContactMatchcode," + 
                                      "tdContacts.PhoneNr, " + 
                                      "du.UserName, " + 
                                      "tdSalesOrders.Country, " +
                                      "tdSalesOrders.OrderSource, "+
                                      "tdShipmentConditions.ShipmentCondDesc, " +
                                      "poa2.RequestText, "+
                                      "case tdSalesOrders.PortalOffer when -1 then 'Ja' else 'Nein' end ";
                    // Unlike the WWS query, this FROM also LEFT JOINs tdWPOfferActions without an
                    // alias, in addition to the poa1/poa2 joins that pick the latest action.
                    sSQL += "FROM tdSalesOrders " + 
                             "INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType " + 
                             "LEFT JOIN tdContacts ON tdSalesOrders.ContactID=tdContacts.ContactID " + 
                             "LEFT JOIN tsDatabaseUsers du ON tdSalesOrders.UserName=du.UserInitials " + 
                             "LEFT JOIN tdAddresses a ON tdSalesOrders.AddressID=a.AddressID " +
                             "left join tdWPOfferActions on tdWPOfferActions.OrderID=tdSalesOrders.OrderID " +
                             "left join (select max(ActionDate) md,OrderID from tdWPOfferActions  group by OrderID) poa1 on poa1.OrderID=tdSalesOrders.OrderID " +
                             "left join tdWPOfferActions poa2 on poa2.OrderID=poa1.OrderID and poa2.ActionDate=poa1.md "+
                             "LEFT JOIN tdShipmentConditions on tdSalesOrders.ShipmentCondition=tdShipmentConditions.ShipmentCondName " +
                             " WHERE " + msGetClause(oClientInfo, sParams);
                }
            }
            sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // cboOrder is placed into the SQL text only if it consists of word characters, dots,
            // whitespace and commas; anything else falls back to "OrderNumber".
            if (!System.Text.RegularExpressions.Regex.IsMatch(sOrder, @"^[\w\.\s,]*$")) sOrder = "OrderNumber";
            sSQL += " ORDER BY " + sOrder;
            // OrderNumber is added as a tie-breaker unless it is already the whole sort, so
            // "BookingDate DESC" becomes "ORDER BY BookingDate DESC, OrderNumber".
            if (sOrder != "OrderNumber") sSQL += ", OrderNumber";
            // lPage and the page size are passed through, and the paged fetch returns only the
            // rows of the requested page.
            rsRec = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lClientPageSize, sSQL);
            return rsRec;
        }

        /// <summary>
        /// This report has no report-wide footer: it returns null and leaves sRepeatParam
        /// unchanged.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        /// <summary>
        /// Builds one total line per order group, placed under the position columns of print mode
        /// "2".
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter oRptFooter;
            Recordset rsRec;
            string sSQL;
            bool bIsWWS;
            bIsWWS = Editions.gbCheckUserEditions(oClientInfo, "WWS");
            // The sums use the same total-price expression as the position body (PriceS plus
            // DiscountS, with NULL as 0) and the position revenue.
            sSQL = "SELECT SUM(tdSalesOrderPos.PriceS+ISNULL(tdSalesOrderPos.DiscountS,0)) AS OrderSum, SUM(tdSalesOrderPos.InternalRevenue) as RevenueSum, tdSalesOrders.CurrUnit";
            if (bIsWWS)
            {
                // The WWS joins and the msGetClause filter match the position body, so the total
                // covers only the positions that pass the same filters as the listed rows.
                sSQL += " FROM ((((tdSalesOrders INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) INNER JOIN tdSalesOrderPos ON tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID) LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID) " +
                            " left join (select max(ActionDate) md,OrderID from tdWPOfferActions  group by OrderID) poa1 on poa1.OrderID=tdSalesOrders.OrderID " + 
                            " left join tdWPOfferActions poa2 on poa2.OrderID = poa1.OrderID and poa2.ActionDate = poa1.md"+
                            " WHERE " + msGetClause(oClientInfo, sParams);
            }
            else
            {
                // The non-WWS form aliases tdWPOfferActions as poa2, so the poa2 conditions from
                // msGetClause refer to this table here.
                sSQL += " FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderPos, tdWPOfferActions poa2 " +
                            " WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (poa2.OrderID=tdSalesOrders.OrderID) AND (tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) AND " + msGetClause(oClientInfo, sParams);
            }
            // The group value is converted with glCInt and restricts the sums to that single
            // order.
            sSQL += " AND tdSalesOrders.OrderID=" + (DataTypeFunctions.glCInt(vntGroupValue));
            // Grouping by currency yields one row per currency; only the first row of the result
            // is read below.
            sSQL += " GROUP BY tdSalesOrders.CurrUnit";
            rsRec = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
            oRptFooter = new clsRptFooter();
            // The blank cells push the values under the matching header columns. With WWS, the
            // first seven blanks cover article number through unit, "Belegsumme" sits under the
            // quantity column, the currency under the currency column, three blanks cover price,
            // price unit and discount, and the sum falls under the total-price column.
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            // This extra blank stands for the WWS-only representative column, so the alignment
            // also holds without WWS.
            if (bIsWWS) oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Belegsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem(rsRec.get_Fields("CurrUnit").sValue, PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            // The order sum is formatted with two decimals and thousands grouping, for example
            // 1234.5 as "1,234.50" depending on culture.
            oRptFooter.gAddItem(StringFunctions.Format(rsRec.get_Fields("OrderSum").cValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            // The revenue sum is shown only with the SalesRevenue permission; without it an empty
            // cell keeps the final column in place.
            if (dorrador.Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "SalesRevenue", ""))
            {
                oRptFooter.gAddItem(StringFunctions.Format(rsRec.get_Fields("RevenueSum").cValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }
            else
            {
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }
            oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            return oRptFooter;
        }

        /// <summary>
        /// Counts matching rows with the same joins and clause as the body and turns the count into
        /// a number of pages; sInfoText is not set.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            Recordset rsRec;
            int lCount, lClientPageSize;
            string sSQL = "";
            if (Editions.gbCheckUserEditions(oClientInfo, "WWS"))
            {
                switch (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
                {
                    case "1":
                        // Order mode counts distinct OrderIDs, so duplicate rows from joins do not
                        // inflate the page count.
                        sSQL = "SELECT COUNT(DISTINCT tdSalesOrders.OrderID) FROM (((tdSalesOrders INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID) LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID) " +
                            " left join (select max(ActionDate) md,OrderID from tdWPOfferActions  group by OrderID) poa1 on poa1.OrderID=tdSalesOrders.OrderID " +
                            " left join tdWPOfferActions poa2 on poa2.OrderID=poa1.OrderID and poa2.ActionDate=poa1.md "+
                            " WHERE ";
                        break;
                    case "2": // bPOS = True 
                        // Position mode counts distinct OrderPosIDs, matching the
                        // one-row-per-position body.
                        sSQL = "SELECT COUNT(DISTINCT tdSalesOrderPos.OrderPosID) FROM ((((tdSalesOrders INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) INNER JOIN tdSalesOrderPos ON tdSalesOrderPos.OrderID=tdSalesOrders.OrderID) LEFT JOIN tdProjects ON tdSalesOrders.ProjectID=tdProjects.ProjectID) LEFT JOIN tdRepresentatives ON tdSalesOrders.RepresentativeID=tdRepresentatives.RepresentativeID) " + 
                            " left join (select max(ActionDate) md,OrderID from tdWPOfferActions  group by OrderID) poa1 on poa1.OrderID=tdSalesOrders.OrderID " + 
                            " left join tdWPOfferActions poa2 on poa2.OrderID=poa1.OrderID and poa2.ActionDate=poa1.md "+
                            " WHERE ";
                        break;
                }
            }
            else
            {
                switch (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", ""))
                {
                    case "1":
                        // Without WWS, the count inner-joins tdWPOfferActions as poa2, so only
                        // orders that have at least one action row are counted.
                        sSQL = "SELECT COUNT(DISTINCT tdSalesOrders.OrderID) FROM tdSalesOrders, tdSalesOrderTypes,tdWPOfferActions poa2 " + 
                            "  WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType and poa2.OrderID=tdSalesOrders.OrderID) AND ";
                        break;
                    case "2":
                        sSQL = "SELECT COUNT(DISTINCT tdSalesOrderPos.OrderPosID) FROM tdSalesOrders, tdSalesOrderTypes, tdSalesOrderPos,tdWPOfferActions poa2 " + 
                            " WHERE (tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType) AND (tdSalesOrderPos.OrderID=tdSalesOrders.OrderID and poa2.OrderID=tdSalesOrders.OrderID) " +
                            " AND ";
                        break;
                }
            }
            // Each branch above ends with "WHERE " or "AND ", so the clause completes the
            // statement.
            sSQL += msGetClause(oClientInfo, sParams);
            rsRec = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
            // The count is read from the first column of the single result row.
            lCount = rsRec.get_Fields(0).lValue;
            if (lCount > 0)
            {
                lClientPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up with integer division; for example, 101 rows at 50 per page give
                // (100/50)+1 = 3 pages, and 100 rows give (99/50)+1 = 2.
                return ((lCount - 1) / lClientPageSize) + 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Builds the WHERE text shared by the body, the page count and the group footer.
        /// Conditions are combined with AND; most come from optional XML fields and are skipped
        /// when those fields are empty. Some conditions name tdSalesOrderPos, tdProjects,
        /// tdRepresentatives or poa2, so every query using this clause must join those tables under
        /// these names.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause, sReport, sParam, sValue;

            string sSQL = "";

            // The report type sets the base condition: order type 7 for the webshop report, and
            // any order type flagged IsOffer for offers. Any other Report value adds no base
            // condition.
            switch (XmlFunctions.gsGetXMLText(sParams, "Report", ""))
            {
                case "WebShopOpenOrder":
                    sSQL = " tdSalesOrders.OrderType=7 ";
                    break;
                case "SalesOrdersOpenOffers":
                    sSQL = " tdSalesOrderTypes.IsOffer<>0 ";
                    break;
            }

            // With chkShowCompleted set, only the report condition is used, so completed orders
            // are included.
            if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowCompleted", "")))
                sClause = sSQL;
            else
            {
                // A leading AND is added only when there is a report condition, so the text stays
                // valid when sSQL is empty.
                if (sSQL.bIsNotNullOrEmpty())
                    sSQL = " AND " + sSQL;

                // An open order needs both Completed and OrderCompleted set to 0.
                sClause = " tdSalesOrders.Completed=0 AND tdSalesOrders.OrderCompleted=0 " + sSQL;
                // An order is also excluded when any of its positions is named as ReferencePosID
                // by some other position.
                sClause += " AND NOT EXISTS (SELECT sop2.OrderPosID FROM tdSalesOrderPos sop2 INNER JOIN tdSalesOrderPos sop ON sop.OrderPosID=sop2.ReferencePosID WHERE sop.OrderID=tdSalesOrders.OrderID)";
            }

            // Each entry maps an XML field to a condition in which $1 stands for the field's
            // value, and entries are separated by ";". The from/to pair gives an inclusive
            // customer number range.
            sParam = "txtCustomerFromExt:tdSalesOrders.CustomerNumber>='$1';txtCustomerToExt:tdSalesOrders.CustomerNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sParam, sParams));
            sParam = "txtSalesOrderGroupNameExt:tdSalesOrders.SalesOrderGroup='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sParam, sParams));
            sParam = "txtUserName:tdSalesOrders.UserName='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sParam, sParams));
            // Filters by customer group only when one is selected.
            sValue = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
            if (sValue.bIsNotNullOrEmpty())
            {
                // Without the subgroups checkbox, the customer group must match exactly; gs2Sql is
                // used to build the value.
                if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups", "").bIsNullOrEmpty())
                    sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.CustomerGroup=" + sValue.gs2Sql());
                else
                {
                    // With subgroups, the group's CustomerGroupTree is looked up, and every group
                    // whose tree starts with it matches, including the group itself.
                    string sGp = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sValue.gs2Sql());
                    // If no tree value is found, the filter falls back to an exact group match.
                    if (sGp.bIsNotNullOrEmpty())
                        sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sGp + "%").gs2Sql() + ")");

                    else
                        sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.CustomerGroup=" + sValue.gs2Sql());
                };
            }


            // Position-level filters apply only in print mode "2", because only those queries join
            // tdSalesOrderPos.
            if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2")
            {
                // The supplier range is checked through the product's supplier links, so a
                // position matches when any supplier of its product lies in the range.
                sParam = "txtSupplierFromExt:sup.SupplierNumber>='$1';txtSupplierToExt:sup.SupplierNumber<='$1'";
                sParam = XmlFunctions.gsBuildClauseFromXML(sParam, sParams);
                if (!string.IsNullOrEmpty(sParam))
                    sClause = sClause.gsClauseAnd("EXISTS (select 1 from tdProductSuppliers ps INNER JOIN tdSuppliers sup ON ps.SupplierID=sup.SupplierID WHERE ps.ProductID=tdSalesOrderPos.ProductID AND " + sParam + ")");

                // Only positions with PosType 1 or 2 are listed or counted in position mode.
                sClause += " AND (tdSalesOrderPos.PosType=1 OR tdSalesOrderPos.PosType=2)";
                sParam = "txtProductFromExt:tdSalesOrderPos.ProductNumber>='$1';txtProductToExt:tdSalesOrderPos.ProductNumber<='$1'";
                sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sParam, sParams));

                // Product group filtering follows the same exact-or-tree-prefix pattern as the
                // customer group filter above.
                sValue = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
                if (sValue.bIsNotNullOrEmpty())
                {
                    if (XmlFunctions.gsGetXMLText(sParams, "chkProductSubGroups", "").bIsNullOrEmpty())
                        sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.ProductGroup=" + sValue.gs2Sql());
                    else
                    {
                        string sGp = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sValue.gs2Sql());
                        if (sGp.bIsNotNullOrEmpty())
                            sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sGp + "%").gs2Sql() + ")");
                        else
                            sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.ProductGroup=" + sValue.gs2Sql());
                    }
                }
                // A catalog ID of 0, including an empty or non-numeric field, adds no catalog
                // condition.
                int lCatalogID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtProductCatalog", ""));
                if (lCatalogID != 0)
                {
                    // Without sub-catalogs, the product must be assigned directly to that catalog.
                    if (XmlFunctions.gsGetXMLText(sParams, "chkSubCatalogs", "").bIsNullOrEmpty())
                        sClause = sClause.gsClauseAnd(" EXISTS(SELECT * FROM tdProductCatalogProducts pcp WHERE tdSalesOrderPos.ProductID=pcp.ProductID AND pcp.CatalogID=" + lCatalogID + ")");
                    else
                    {
                        // With sub-catalogs, every catalog whose CatalogTree starts with the
                        // selected catalog's tree counts; an empty tree falls back to the direct
                        // check.
                        string sCatalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lCatalogID);
                        if (sCatalogTree.bIsNullOrEmpty())
                            sClause = sClause.gsClauseAnd(" EXISTS(SELECT * FROM tdProductCatalogProducts pcp WHERE tdSalesOrderPos.ProductID=pcp.ProductID AND pcp.CatalogID=" + lCatalogID + ")");
                        else
                            sClause = sClause.gsClauseAnd(" EXISTS(SELECT * FROM tdProductCatalogProducts pcp " +
                                " INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID " +
                                " WHERE tdSalesOrderPos.ProductID=pcp.ProductID AND pc.CatalogID IN " +
                                    "(SELECT CatalogID FROM tdProductCatalogs WHERE CatalogTree LIKE " + (sCatalogTree + "%").gs2Sql() + "))");
                    }
                }
            }

            string sDate = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");
            string sToDate = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");
            // Each booking-date bound is added only when its text is a valid date; the third
            // argument of gsClauseAnd controls whether the condition is appended.
            sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.BookingDate>=" + DataTools.gsDate2Sql(sDate), DataTypeFunctions.IsDate(sDate));
            sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.BookingDate<=" + DataTools.gsDate2Sql(sToDate), DataTypeFunctions.IsDate(sToDate));

            // Project and representative ranges are only possible under WWS, because only the WWS
            // queries join tdProjects and tdRepresentatives.
            if (Editions.gbCheckUserEditions(oClientInfo, "WWS"))
            {
                sParam = "txtProjectFromExt:tdProjects.ProjectNumber>='$1';txtProjectToExt:tdProjects.ProjectNumber<='$1';txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
                sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sParam, sParams));
            }

            // Unless all divisions are requested, only orders of the client's current division
            // number are included.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);


            string sValidTo = XmlFunctions.gsGetXMLText(sParams, "txtValidTo", "");
            string sValidFrom = XmlFunctions.gsGetXMLText(sParams, "txtValidFrom", "");
            // Orders without a ValidTo always pass the validity filters; each bound applies only
            // when it is a valid date.
            if (sValidFrom.bIsNotNullOrEmpty() || sValidTo.bIsNotNullOrEmpty())
            {
                sClause = DataTools.gsClauseAnd(sClause, "(tdSalesOrders.ValidTo IS NULL OR tdSalesOrders.ValidTo >= " + DataTools.gsDate2Sql(sValidFrom) + ")", DataTypeFunctions.IsDate(sValidFrom));
                sClause = DataTools.gsClauseAnd(sClause, "(tdSalesOrders.ValidTo IS NULL OR tdSalesOrders.ValidTo <=" + DataTools.gsDate2Sql(sValidTo) + ")", DataTypeFunctions.IsDate(sValidTo));
            }

            // When both bounds are filled in, a BETWEEN condition over the same range is added as
            // well.
            if (sValidTo.bIsNotNullOrEmpty() & sValidFrom.bIsNotNullOrEmpty())
            {
                sClause = DataTools.gsClauseAnd(sClause, "(tdSalesOrders.ValidTo IS NULL OR tdSalesOrders.ValidTo between " + DataTools.gsDate2Sql(sValidFrom) + " AND " + DataTools.gsDate2Sql(sValidTo) + ")");
            }

            // cboOfferType values: 1, 0 or any value not listed add no condition.
            int lCbo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboOfferType", ""));
            switch (lCbo)
            {
                case 1:
                    break;
                case 2:  // Angebote aus dem Portal
                    // Portal offers are stored with PortalOffer = -1, the same value the select
                    // lists show as 'Ja'.
                    sClause = sClause.gsClauseAnd("tdSalesOrders.PortalOffer = -1");
                    break;
                case 3:  // Angebote mit Angebotsanfragen
                    // Offers with a request need a latest action (poa2) that has request text and
                    // ActionType 3.
                    sClause = sClause.gsClauseAnd("poa2.RequestText is not null and poa2.ActionType=3");
                    break;
                case 4: // Auftragsvorstufen
                    // Order type 4 that is not a portal offer; a NULL PortalOffer counts as not a
                    // portal offer.
                    sClause = sClause.gsClauseAnd("tdSalesOrders.OrderType=4 and (tdSalesOrders.PortalOffer = 0 or tdSalesOrders.PortalOffer is null)");
                    break;
            }


            // Because poa2 is the latest action, an order passes only if it has no action or its
            // latest action has type 3.
            sClause = DataTools.gsClauseAnd(sClause, "(poa2.ActionType is null or poa2.ActionType in (3))");

            // A ready-made attribute condition from the parameters is appended as given.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));

            // The amount bounds compare against the net sum (gross minus tax); a bound that
            // converts to 0 adds no condition.
            decimal cVal = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLText(sParams, "txtOrderSumFrom", ""));
            if (cVal != 0)
                sClause = sClause.gsClauseAnd("(tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum)>=" + DataTypeFunctions.Str(cVal));

            cVal = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLText(sParams, "txtOrderSumTo", ""));
            if (cVal != 0)
                sClause = sClause.gsClauseAnd("(tdSalesOrders.OrderSumGross-tdSalesOrders.TaxSum)<=" + DataTypeFunctions.Str(cVal));


            // cboSalesOpportunities 1 keeps orders linked to a sales opportunity, 2 keeps orders
            // without one, and any other value adds no condition.
            int lAnd = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboSalesOpportunities", ""));
            if (lAnd == 1) sClause = sClause.gsClauseAnd("EXISTS( SELECT OpportunityID FROM tdSalesOpportunities WHERE tdSalesOpportunities.OrderID=tdSalesOrders.OrderID)");
            else if (lAnd == 2) sClause = sClause.gsClauseAnd("NOT EXISTS( SELECT OpportunityID FROM tdSalesOpportunities WHERE tdSalesOpportunities.OrderID=tdSalesOrders.OrderID)");

            // The entity permission clause for SalesOrders is added when it is not empty, so users
            // see only the orders they are permitted to.
            string sCond = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders");
            if (sCond.bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, sCond);

            // The parameters and the current clause are placed on a dynamic object so that
            // after-event handlers can read them and replace "Clause".
            DynamicObject oDynClause = new DynamicObject();
            oDynClause.set_Prop("Params", sParams);
            oDynClause.set_Prop("Clause", sClause);

            // The report name is passed to the event, so handlers can react to one report only.
            sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");

            //hook
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oDynClause);
            // The clause is read back after the event; if a handler removes it, the default "" is
            // returned.
            sClause = oDynClause.get_sProp("Clause", "");
            return sClause;
        }
    }
}
