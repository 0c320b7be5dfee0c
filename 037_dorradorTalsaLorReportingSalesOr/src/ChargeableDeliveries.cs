/*
 * Builds the pieces of a chargeable-deliveries report over sales orders that a report host asks
 * for through IRptInterface: a caption with currency and rate, a heading line for each order
 * group, and column headers for two print modes. The page count, the footers and the body return 0
 * or null. Two private helpers turn the XML parameter string into a SQL WHERE clause and a
 * currency multiplier suffix. They use the same parameter names (cboPrintMode, cboCurrency) as the
 * public methods. Every method reads its input from sParams and from the client's current period
 * and division.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Permissions;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    public class ChargeableDeliveries : dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface
    {
        /// <summary>
        /// Starts from the translated report title and appends the chosen currency in parentheses,
        /// plus the exchange-rate text when there is one. For currency USD and rate text 1.1 the
        /// result is "&lt;title&gt; (in USD - Kurs: 1.1)", with "in" and "Kurs" translated.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sRptCaption = "";
            string sCurrExchText;

            sRptCaption = Dictionary.gsTranslate(oClientInfo, "Abrechenbare Lieferungen");

            string sCurrency = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
            // The rate is looked up for the client's current period, the same period
            // msGetCurrencyMultiplier uses.
            sCurrExchText = Currencies.gsCurrRateInfo(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod, sCurrency, 0d);
            sRptCaption += " (" + Dictionary.gsTranslate(oClientInfo, "in") + " " + sCurrency;
            // The rate part is added only when the rate text is not empty, so equal or unknown
            // rates leave just "(in USD)".
            if (sCurrExchText.bIsNotNullOrEmpty()) sRptCaption += " - " + Dictionary.gsTranslate(oClientInfo, "Kurs") + ": " + sCurrExchText;
            sRptCaption += ")";

            // The whole caption, already partly translated, is passed through the dictionary once
            // more.
            return Dictionary.gsTranslate(oClientInfo, sRptCaption);
        }


        /// <summary>
        /// Only the group-header request gets text; every other info-string kind returns an empty
        /// string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            Recordset rs;
            string sSql;
            string sInfoString = "";

            if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                long lOrderID;
                // RptGroupValue carries the order ID of the group; if it does not parse, lOrderID
                // stays 0 and the query asks for OrderID=0.
                long.TryParse(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", ""), out lOrderID);
                // LEFT JOIN keeps orders without a project, whose project fields then come back as
                // DB null.
                sSql = "SELECT tdSalesOrders.BookingDate, tdSalesOrders.OrderTypeDesc, tdSalesOrders.OrderNumber, tdSalesOrders.CustomerNumber, tdSalesOrders.Matchcode, tdProjects.ProjectNumber, " +
                        " tdProjects.Matchcode AS ProjectMatchcode " +
                        " FROM tdSalesOrders LEFT JOIN tdProjects ON (tdSalesOrders.ProjectID=tdProjects.ProjectID) WHERE OrderID=" + lOrderID.ToString();
                rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
                // The result reads like "$EntitySalesOrders$<date>; <order type> <number>;
                // <customer no> - <matchcode>", with the prefix kept exactly as written.
                sInfoString = "$EntitySalesOrders$" + rs.Fields["BookingDate"].sValue + "; " + rs.Fields["OrderTypeDesc"].sValue + " " +
                    rs.Fields["OrderNumber"].sValue + "; ";
                sInfoString += rs.Fields["CustomerNumber"].sValue + " - " + rs.Fields["Matchcode"].sValue;
                // The project part is appended only when the order has a project, checked through
                // DBNull on ProjectNumber.
                if (!(DataTypeFunctions.IsDBNull(rs.Fields["ProjectNumber"].Value))) sInfoString += " (" + Dictionary.gsTranslate(oClientInfo, "Projektnr.") + " " + rs.Fields["ProjectNumber"].sValue + ", " + rs.Item("ProjectMatchcode").sValue + ")";
            }

            return sInfoString;

        }


        /// <summary>
        /// Column set depends on cboPrintMode; any value other than "1" or "2" yields a header with
        /// no columns, which is still translated and returned.
        /// </summary>
        public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            wfIRptInterface.clsRptHeader oHeader = new wfIRptInterface.clsRptHeader();
            string sPrintMode;

            sPrintMode = XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "");

            switch (sPrintMode)
            {
                case "1":
                    // Mode 1 is order level, with 11 columns from document number to the remaining
                    // value to be charged; "*" is the one width not given as a number.
                    oHeader.gAddItem("50", "Belegnr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 2);
                    oHeader.gAddItem("50", "Projektnr.");
                    oHeader.gAddItem("50", "Belegart");
                    oHeader.gAddItem("50", "Datum");
                    oHeader.gAddItem("50", "Kundennr.");
                    oHeader.gAddItem("*", "Kurzbezeichnung");
                    oHeader.gAddItem("30", "Land");
                    oHeader.gAddItem("50", "Vertreternr.");
                    oHeader.gAddItem("50", "Liefertermin");
                    oHeader.gAddItem("50", "Belegsumme", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    // The <nobr> markup keeps "zu berechnen" on one line when the header is
                    // rendered as HTML.
                    oHeader.gAddItem("50", "Restwert <nobr>zu berechnen</nobr>", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    break;

                // Mode 2 is position level, with 9 columns from product number through ordered and
                // remaining quantity to ordered and remaining value.
                case "2":
                    oHeader.gAddItem("50", "Artikelnr.");
                    oHeader.gAddItem("*", "Bezeichnung");
                    oHeader.gAddItem("50", "Vertreternr.");
                    oHeader.gAddItem("50", "Liefertermin");
                    oHeader.gAddItem("30", "ME");
                    oHeader.gAddItem("50", "Auftragsmenge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oHeader.gAddItem("50", "Restmenge <nobr>zu berechnen</nobr>", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oHeader.gAddItem("50", "Auftragswert", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oHeader.gAddItem("50", "Restwert <nobr>zu berechnen</nobr>", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    break;
            }

            // Translation runs after all columns are added, so the German captions above are the
            // dictionary keys.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

            return oHeader;
        }


        /// <summary>
        /// Returns 0 and leaves sInfoText as it was.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            return 0;
        }


        /// <summary>
        /// Returns null and leaves sRepeatParam as it was.
        /// </summary>
        public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }


        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }


        /// <summary>
        /// Returns null for every page; lPage is not read.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            return null;
        }

        /// <summary>
        /// Builds the WHERE clause for the report from sParams. It names tdSalesOrders,
        /// tdSalesOrderPos, tdSalesOrderMainPos, tdProjects and tdRepresentatives, so the query
        /// using it must join all five.
        /// </summary>
        string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause;

            string sSql;
            string sCustomerGroup;
            string sTree;
            string sProductGroup;
            string sFromDate;
            string sToDate;
            bool bAllDivisions;
            DynamicObject oSysEventData;
            string sContext;

            // Base filter: open orders and positions with a non-zero base quantity.
            sClause = "tdSalesOrders.Completed=0 AND tdSalesOrderPos.BaseQuantity<>0";
            // Division restriction is dropped only when the checkbox value is exactly "-1"; any
            // other value limits orders to the client's division.
            bAllDivisions = (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "") == "-1");
            if (!bAllDivisions) sClause += " AND tdSalesOrders.DivisionNr = " + oClientInfo.oClientProperties.lDivisionNr.ToString();
            // A main position qualifies only while State2 exceeds State3 and Completed2 is 0.
            sClause += " AND tdSalesOrderMainPos.State2>tdSalesOrderMainPos.State3 AND tdSalesOrderMainPos.Completed2=0";

            // Each entry maps an XML field to an expression whose $1 takes the field value; the
            // customer range compares customer numbers as strings.
            sSql = "txtCustomerFromExt:tdSalesOrders.CustomerNumber>='$1';txtCustomerToExt:tdSalesOrders.CustomerNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sSql, sParams));

            sCustomerGroup = XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
            // With subgroups unchecked the customer group must match exactly. Otherwise the
            // group's tree path is looked up and all groups whose tree starts with it are
            // included; a tree path T becomes LIKE 'T%'. If no tree is found, the exact match is
            // used.
            if (sCustomerGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sParams, "chkCustomerSubGroups", "").bIsNullOrEmpty())
                {
                    sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.CustomerGroup=" + sCustomerGroup.gs2Sql());
                }
                else
                {
                    //Customer group subordination
                    sTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups",
                            "CustomerGroupName=" + sCustomerGroup.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // If no record has been found - normal comparison
                    if (sTree.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause,
                            "tdSalesOrders.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " +
                            (sTree + "%").gs2Sql() + ")");
                    else sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.CustomerGroup=" + sCustomerGroup.gs2Sql());
                }
            }

            // Product range and product group apply only in mode 2, since only that mode works on
            // positions.
            if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2")
            {
                sSql = "txtProductFromExt:tdSalesOrderPos.ProductNumber>='$1';txtProductToExt:tdSalesOrderPos.ProductNumber<='$1'";
                sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sSql, sParams));
                // Product group uses the same exact-or-subtree rule as the customer group.
                sProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
                if (sProductGroup.bIsNotNullOrEmpty())
                {
                    if (XmlFunctions.gsGetXMLText(sParams, "chkProductSubGroups", "").bIsNullOrEmpty())
                        sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.ProductGroup=" + sProductGroup.gs2Sql());
                    else
                    {
                        //Product group subordination
                        sTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups",
                                "ProductGroupName=" + sProductGroup.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // If no record has been found - normal comparison
                        if (sTree.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause,
                                "tdSalesOrderPos.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " +
                                (sTree + "%").gs2Sql() + ")");
                        else sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.ProductGroup=" + sProductGroup.gs2Sql());
                    }
                }
            }

            sFromDate = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");
            sToDate = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");
            // Each date bound is passed with IsDate of its text as the condition, so a bound that
            // is empty or not a date does not restrict the booking date.
            sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.BookingDate>=" + DataTools.gsDate2Sql(sFromDate), DataTypeFunctions.IsDate(sFromDate));
            sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.BookingDate<=" + DataTools.gsDate2Sql(sToDate), DataTypeFunctions.IsDate(sToDate));
            //Wenn Artikel-Modus, immer auf der Position filtern
            sFromDate = XmlFunctions.gsGetXMLText(sParams, "txtDeliveryDateFrom", "");
            sToDate = XmlFunctions.gsGetXMLText(sParams, "txtDeliveryDateTo", "");
            // Mode 2 filters the delivery date of the position; every other mode filters the
            // delivery date of the order header.
            if (XmlFunctions.gsGetXMLText(sParams, "cboPrintMode", "") == "2")
            {
                sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.DeliveryDate>=" + DataTools.gsDate2Sql(sFromDate), DataTypeFunctions.IsDate(sFromDate));
                sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrderPos.DeliveryDate<=" + DataTools.gsDate2Sql(sToDate), DataTypeFunctions.IsDate(sToDate));
            }
            else
            {
                sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.DeliveryDate>=" + DataTools.gsDate2Sql(sFromDate), DataTypeFunctions.IsDate(sFromDate));
                sClause = DataTools.gsClauseAnd(sClause, "tdSalesOrders.DeliveryDate<=" + DataTools.gsDate2Sql(sToDate), DataTypeFunctions.IsDate(sToDate));
            }

            // Project and representative ranges are string comparisons on the joined tables.
            sSql = "txtProjectFromExt:tdProjects.ProjectNumber>='$1';txtProjectToExt:tdProjects.ProjectNumber<='$1';" +
                    "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';" +
                    "txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sSql, sParams));

            // AttributeClause from the parameters is ANDed in as raw SQL text.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));

            // Each permission clause is fetched once to test it and again to append it, and only a
            // non-empty one is added.
            if (EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", "").bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", ""));
            if (EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "").bIsNotNullOrEmpty())
                sClause = DataTools.gsClauseAnd(sClause, EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", ""));

            // The built clause goes to "ReportClause" event handlers together with the parameters,
            // with the Report value as the context.
            oSysEventData = new dorrador.Sys.Tools.DynamicObject();
            oSysEventData.set_Prop("Params", sParams);
            oSysEventData.set_Prop("Clause", sClause);

            sContext = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", sContext, "", oSysEventData);
            // Handlers may replace the clause, so the value read back from the event object is the
            // one returned.
            sClause = oSysEventData.get_sProp("Clause", "");

            return sClause;
        }

        /// <summary>
        /// Returns a SQL multiplier suffix for amounts in the internal currency of the current
        /// period. It returns "" when the selected currency is that currency; otherwise it returns
        /// "*" and the conversion factor, so a factor of 1.1 gives "*1.1".
        /// </summary>
        private string msGetCurrencyMultiplier(ClientInfo oClientInfo, string sParams)
        {
            string sCurrency;
            string sCurrentCurrency;
            int lPeriod;

            sCurrency = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");

            lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
            sCurrentCurrency = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
            if (sCurrency == sCurrentCurrency) return "";
            else return "*" + DataTypeFunctions.Str(Currencies.gdCurrConvertMultiplier(oClientInfo, lPeriod, sCurrentCurrency, 0, sCurrency, 0));
        }
    }
}
