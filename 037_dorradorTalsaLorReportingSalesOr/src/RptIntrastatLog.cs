/*
 * Builds an Intrastat log report from the table tdIntraExport by implementing the report
 * interface: a caption, a column header, a paged body, a totals footer and a page count. Every
 * filter comes from the XML parameter string. msGetClause turns type, year, month and commodity
 * number into one WHERE clause, and the body, footer and page count all use it, so their rows
 * agree. Header, body and footer all branch the same way: on cboFileFormat "DE" versus any other
 * value, and on cboDetail "BelegNr" (one row per document) versus grouped totals. Their column
 * orders must stay aligned across all three. In detail mode the body fills lookup columns row by
 * row and writes a validation message into each row.
 */
using System;
using System.Text.RegularExpressions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;


namespace dorrador.TalsaLor.Reporting.SalesOrders
{
    public class RptIntrastatLog : IRptInterface
    {
        /// <summary>
        /// Builds the caption from the raw month, year and commodity text. For example, Monat 3 and
        /// Jahr 2024 give "Intrastat Protokoll. Monat: 3 Jahr: 2024". When a commodity number is
        /// given, its name from tdIntraCommodity is appended after it.
        /// </summary>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sMonat = XmlFunctions.gsGetXMLText(sParams, "cboMonat");
            string sJahr = XmlFunctions.gsGetXMLText(sParams, "cboJahr");
            string sWarennummer = XmlFunctions.gsGetXMLText(sParams, "txtWarennummer");
            string sCaption;
            sCaption = "Intrastat Protokoll. Monat: " + sMonat + " Jahr: " + sJahr;
            if(sWarennummer.bIsNotNullOrEmpty()) {
                sCaption = sCaption + "   Warennummer: " + sWarennummer;
                // The name is found by an exact match of the number column against the quoted
                // commodity text, and whatever the lookup returns follows after a single space.
                sCaption = sCaption + " " + DataMethods.gsGetDBValue(oClientInfo, "name", "tdIntraCommodity", "number=" + sWarennummer.gs2Sql());
            }
            return sCaption;
        }
        /// <summary>
        /// No info strings are provided; null is returned for every requested kind.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return null;
        }
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHeader = new clsRptHeader();
            // The header, body and footer each read format, detail flag and type themselves from
            // sParams, so all three must receive the same parameter string for their columns to
            // line up.
            string sFileFormat = XmlFunctions.gsGetXMLText(sParams, "cboFileFormat");
            bool bDetails = XmlFunctions.gsGetXMLText(sParams, "cboDetail") == "BelegNr";
            // The settings key combines the Report value, "Details" in detail mode, the numeric
            // type and the file format. For example, Report "Log", detail mode, type 1 and format
            // DE give "LogDetails1DE", so each combination gets its own key in the session cache.
            string sKey = XmlFunctions.gsGetXMLText(sParams, "Report");
            if (bDetails) sKey += "Details";
            int nType = XmlFunctions.gsGetXMLText(sParams, "cboType").glCInt();
            sKey += nType;
            sKey += sFileFormat;
            oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", sKey);
            // DE columns follow the order of the visible columns of the DE select in
            // grsGetRptBody, leaving out the Entity_ and Hidden columns. Adding a column here
            // means adding it at the same position there and in the footer.
            if (sFileFormat == "DE")
            {
                if(bDetails)
                    oRptHeader.gAddItem("100", "Belegnummer");
                oRptHeader.gAddItem("60", "Land");
                oRptHeader.gAddItem("90", "Region");
                oRptHeader.gAddItem("60", "Art");
                oRptHeader.gAddItem("90", "Transport");
                oRptHeader.gAddItem("120", "Warennummer");
                // Kurzbezeichnung uses "*" as its width and exists only in detail mode, where the
                // body fills it from the product matchcode.
                if (bDetails)
                    oRptHeader.gAddItem("*", "Kurzbezeichnung");
                oRptHeader.gAddItem("90", "Verfahren");
                oRptHeader.gAddItem("90", "Gewicht", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptHeader.gAddItem("90", "Besondere Masseinheit", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptHeader.gAddItem("90", "Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptHeader.gAddItem("90", "Stat.Wert", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                if (bDetails)
                {
                    // Origin country and VAT id are marked hfNoFormat and map to Country_OriginID
                    // and VATNumber in the detail select.
                    oRptHeader.gAddItem("100", "Ursprungsland", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfHeaderFlags.hfNoFormat);
                    oRptHeader.gAddItem("100", "EU USt.ID", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfHeaderFlags.hfNoFormat);
                    oRptHeader.gAddItem("120", "Fehler", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                }
            }
            else
            {
                if(bDetails)
                    oRptHeader.gAddItem("100", "Belegnummer");
                oRptHeader.gAddItem("120", "Warennummer");
                oRptHeader.gAddItem("120", "Warenbezeichnung");
                // The caption of the country column depends on the type: type 1 gets
                // Bestimmungsland, every other type gets Versendungsland.
                if(nType == 1)
                    oRptHeader.gAddItem("100", "Bestimmungsland");
                else
                    oRptHeader.gAddItem("100", "Versendungsland");
                oRptHeader.gAddItem("100", "Ursprungsland");
                oRptHeader.gAddItem("60", "Art");
                // goAddItem returns the created item so its number format can be set. Both mass
                // columns show three decimals, matching the three-decimal totals of the non-DE
                // footer.
                clsRptHeaderItem oHeaderItem = oRptHeader.goAddItem("90", "Eigenmasse", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oHeaderItem.sNumberFormat = "#,##0.000";
                oHeaderItem = oRptHeader.goAddItem("90", "Besondere Masseinheit", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oHeaderItem.sNumberFormat = "#,##0.000";
                oRptHeader.gAddItem("90", "Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptHeader.gAddItem("90", "Stat.Wert", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptHeader.gAddItem("120", "Empfänger-UID");
                if (bDetails)
                {
                    oRptHeader.gAddItem("*", "Kurzbezeichnung");
                    oRptHeader.gAddItem("90", "Verfahren");
                    oRptHeader.gAddItem("90", "Transport");
                    oRptHeader.gAddItem("90", "Region");
                    oRptHeader.gAddItem("120", "Fehler", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                }
            }

            // Descriptions are translated once after every column is added, so any column added
            // after this call would keep its untranslated caption.
            oRptHeader.gbTranslateDescriptions(oClientInfo);

            return oRptHeader;
        }
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            string sSelect;
            string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            // sOrder is pasted into ORDER BY, so it must consist only of letters, digits,
            // underscore, dot, comma and whitespace. "Land, Warennummer" passes, while an empty
            // value or "Land;" falls back to BelegNr.
            if (!mbIsValidOrder(sOrder)) sOrder = "BelegNr";
            string sDetail = XmlFunctions.gsGetXMLText(sParams, "cboDetail");
            bool bDetails = sDetail == "BelegNr";
            int nType = XmlFunctions.gsGetXMLText(sParams, "cboType").glCInt();
            // Used when OrderType is NULL. Type 1 defaults to 0, which the CASE maps to
            // SalesOrders, and every other type defaults to 1, which maps to PurchaseOrders.
            int nDefaultOriginOrderType = nType == 1 ? 0 : 1;

            string sFileFormat = XmlFunctions.gsGetXMLText(sParams, "cboFileFormat");
            if (sFileFormat == "DE")
            {
                if(bDetails) {
                    sSelect = "SELECT OrderID AS Entity_HiddenOrderEntity";
                    // EntityProducts, Kurzbezeichnung and Error start as empty placeholders that
                    // the row loop below fills. Artikel and Type are selected only for that loop.
                    sSelect += ",BelegNr,Land, Region, Art, Transport,'' AS EntityProducts, Warennummer,'' AS Kurzbezeichnung, Verfahren, Gewicht, BesGewicht, Preis, StatiPreis, Country_OriginID,VATNumber,'' AS Error, Artikel, Type";
                    sSelect += ",(CASE ISNULL(OrderType," + nDefaultOriginOrderType + ") WHEN 0 THEN 'SalesOrders' ELSE 'PurchaseOrders' END) AS HiddenOrderEntity, FileFormat AS HiddenFileFormat";
                }
                else
                    sSelect = "SELECT Land, Region, Art, Transport, Warennummer, Verfahren, sum(Gewicht), sum(BesGewicht), sum(Preis), sum(StatiPreis)";
                sSelect += " FROM tdIntraExport";
                string sClause = msGetClause(oClientInfo, sParams);
                if (sClause.bIsNotNullOrEmpty()) sSelect += " WHERE " + sClause;
                if (bDetails)
                    sSelect += " ORDER BY " + sOrder;
                else
                {
                    // Country_OriginID and VATNumber are grouped but not selected. Rows with equal
                    // visible values but a different origin or VAT id therefore stay separate
                    // lines.
                    sSelect += " GROUP BY Land,Region,Country_OriginID,VATNumber,Art,Transport,Warennummer,Verfahren";
                    // In grouped mode the default order BelegNr is not a grouped column, so ORDER
                    // BY is added only for other orders.
                    if(sOrder != "BelegNr")
                        sSelect += " ORDER BY " + sOrder;
                }
            }
            else
            {
                if(bDetails) {
                    sSelect = "SELECT OrderID AS Entity_HiddenOrderEntity";
                    // c.name comes through the LEFT JOIN, so a commodity number missing from
                    // tdIntraCommodity still yields a row, with a NULL name.
                    sSelect += ",BelegNr,Warennummer,c.name,Land,Country_OriginID,Art,Gewicht,BesGewicht,Preis,StatiPreis,VATNumber,'' AS EntityProducts,NULL AS Kurzbezeichnung,Verfahren,Transport,Region,'' AS Error, Artikel, Type";
                    sSelect += ",(CASE ISNULL(OrderType,"+ nDefaultOriginOrderType + ") WHEN 0 THEN 'SalesOrders' ELSE 'PurchaseOrders' END) AS HiddenOrderEntity, FileFormat AS HiddenFileFormat";
                }
                else {
                    sSelect = "SELECT Warennummer,c.name,Land,Country_OriginID,Art,sum(Gewicht) AS Gewicht,sum(BesGewicht) AS BesGewicht,sum(Preis),sum(StatiPreis),VATNumber";
                }
                sSelect += " FROM tdIntraExport e LEFT JOIN tdIntraCommodity c ON c.number=e.Warennummer";
                string sClause = msGetClause(oClientInfo, sParams);
                if (sClause.bIsNotNullOrEmpty()) sSelect += " WHERE " + sClause;
                if (bDetails)
                    sSelect += " ORDER BY " + sOrder;
                else
                {
                    sSelect += " GROUP BY Warennummer,c.name,Land,Country_OriginID,Art,VATNumber";
                    if (sOrder != "BelegNr")
                        sSelect += " ORDER BY " + sOrder;
                }
            }

            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting); ;
            // Only page lPage of size lPageSize is fetched, so the enrichment loop below touches
            // at most one page of rows.
            Recordset rst = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSelect);

            if(bDetails && !rst.EOF) { 
                // The default file format is read once per page from the tdIntraTransferValues row
                // whose ID equals the type, using the client data source.
                string sDefaultFileFormat = DataMethods.gsGetDBValue(oClientInfo, "FileFormat", "tdIntraTransferValues", "ID=" + nType, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!rst.EOF)
                {
                    // The clause always contains Type=nType, so every row's Type equals the
                    // requested type.
                    int intraType = rst["Type"].lValue;

                    // A zero order id is resolved by matching BelegNr against OrderNumber: in
                    // tdSalesOrders for type 1, otherwise in tdPurchaseOrders.
                    if (rst["Entity_HiddenOrderEntity"].lValue == 0)
                    {
                        if (intraType == 1)
                            rst["Entity_HiddenOrderEntity"].Value = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdSalesOrders", "OrderNumber=" + rst["BelegNr"].sValue.gs2Sql());
                        else                            
                            rst["Entity_HiddenOrderEntity"].Value = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderNumber=" + rst["BelegNr"].sValue.gs2Sql());
                    }

                    // A row without its own file format takes the default. That value then decides
                    // below whether the region is checked.
                    if (string.IsNullOrEmpty(rst["HiddenFileFormat"].sValue))
                    {
                        rst["HiddenFileFormat"].Value = sDefaultFileFormat;
                    }

                    // Product id and matchcode are looked up by Artikel with two separate queries
                    // per row.
                    rst["EntityProducts"].Value = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + rst["Artikel"].sValue.gs2Sql());
                    rst["Kurzbezeichnung"].Value = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdProducts", "ProductNumber=" + rst["Artikel"].sValue.gs2Sql());

                    // Only the first failing check is reported, in this order: commodity number 8
                    // characters, country 2, region 2 for DE-format rows only, and origin country
                    // 2 for type 2 only. For example, a 7-character Warennummer reports the
                    // commodity error even when the country is also wrong.
                    string errorString = string.Empty;
                    if (StringFunctions.Len(rst["Warennummer"].sValue) != 8)
                        errorString = "Die Warennummer ist ungültig.";
                    else if (StringFunctions.Len(rst["Land"].sValue) != 2)
                        errorString = "Das Land ist ungültig.";
                    else if (rst["HiddenFileFormat"].sValue == "DE" && StringFunctions.Len(rst["Region"].sValue) != 2)
                        errorString = "Die Region ist ungültig.";
                    else if (intraType == 2)
                    {
                        if (StringFunctions.Len(rst["Country_OriginID"].sValue) != 2)
                            errorString = "Das Ursprungsland ist ungültig.";
                    }

                    // An empty string is written when every check passes.
                    rst["Error"].Value = errorString;
                    rst.MoveNext();
                }
            }

            return rst;
        }
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            string sDetail = XmlFunctions.gsGetXMLText(sParams, "cboDetail");
            bool bDetails = sDetail == "BelegNr";
            string sFileFormat = XmlFunctions.gsGetXMLText(sParams, "cboFileFormat");
            bool bDE = sFileFormat == "DE";

            // Only the grouped non-DE report has no footer. A non-DE detail report and both DE
            // reports get totals.
            if (!(bDE || bDetails)) return null;

            string sSelect;

            // The sums run over every row matching the clause without paging, so they are grand
            // totals, not page totals.
            sSelect = "SELECT sum(Gewicht) as SumGewicht, sum(BesGewicht) as SumBesGewicht, sum(Preis) as SumPreis, sum(StatiPreis) as SumStatiPreis ";
            sSelect += " FROM tdIntraExport ";
            string sClause = msGetClause(oClientInfo, sParams);
            if (sClause.bIsNotNullOrEmpty()) sSelect += " WHERE " + sClause;

            Recordset rst = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSelect);
            clsRptFooter oRptFooter = new clsRptFooter();

            // "Summe:" fills the first column, and the blank cells that follow push the four sums
            // under the weight, special unit, amount and statistical value columns.
            oRptFooter.gAddItem("Summe:", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            if (bDE)
            {
                // The DE detail header has Belegnummer and Kurzbezeichnung as two extra columns
                // before Gewicht, so two more blanks are needed here.
                if (bDetails)
                {
                    oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                }
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                // DE totals use two decimals for the masses. The non-DE branch uses three to match
                // its header format.
                oRptFooter.gAddItem(rst.get_Fields("SumGewicht").dValue.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(rst.get_Fields("SumBesGewicht").dValue.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(rst.get_Fields("SumPreis").dValue.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(rst.get_Fields("SumStatiPreis").dValue.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                if (bDetails)
                {
                    oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                    oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                }
            }
            else
            {
                // Only non-DE detail mode reaches this branch. Its five blanks match Belegnummer,
                // Warennummer, Warenbezeichnung, country and Ursprungsland after the label column.
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(rst.get_Fields("SumGewicht").dValue.Format("#,##0.000"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(rst.get_Fields("SumBesGewicht").dValue.Format("#,##0.000"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(rst.get_Fields("SumPreis").dValue.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem(rst.get_Fields("SumStatiPreis").dValue.Format("#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            return oRptFooter;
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
            string sClause = msGetClause(oClientInfo, sParams);
            int lCount = 0;
            // Grouped mode counts the records returned by a query whose column list matches the DE
            // GROUP BY columns. Detail mode counts all rows matching the clause.
            if (XmlFunctions.gsGetXMLText(sParams, "cboDetail") != "BelegNr")
            {
                FastRecordset rst = DataMethods.gfrsGetFastRecordset(oClientInfo, "1",
                                                                     "tdIntraExport", sClause,
                                                                     "Land,Region,Country_OriginID,VATNumber,Art,Transport,Warennummer,Verfahren");
                lCount = rst.RecordCount;
            }
            else
            {
                lCount = DataMethods.glGetDBCount(oClientInfo, "tdIntraExport", sClause, "*");
            }
            if (lCount > 0)
            {
                int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Integer ceiling division: 101 rows at page size 50 give (100 / 50) + 1 = 3
                // pages, and 100 rows give 99 / 50 + 1 = 2. No rows give 0 pages.
                return ((lCount - 1) / lPageSize) + 1;
            }
            else
                return 0;
        }
        /// <summary>
        /// The type condition is always present, even when cboType is empty or unparsable; year,
        /// month and commodity number are added only when given.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams, bool bFooter = false)
        {
            int nType = XmlFunctions.gsGetXMLText(sParams, "cboType").glCInt();
            string sClause = "Type=" + nType;

            int lMonth = XmlFunctions.gsGetXMLText(sParams, "cboMonat").glCInt();
            int lYear = XmlFunctions.gsGetXMLText(sParams, "cboJahr").glCInt();
            string sComNumber = XmlFunctions.gsGetXMLText(sParams, "txtWarennummer");

            // Jahr is compared as two-digit quoted text: 2024 becomes "24" and 2005 becomes "05".
            // A year of 0 adds no year condition.
            if (lYear > 0) sClause = sClause.gsClauseAnd("Jahr = " + (lYear - 2000).ToString("00").gs2Sql());
            // Monat is likewise two-digit text, so month 3 is compared as "03".
            if (lMonth > 0) sClause = sClause.gsClauseAnd("Monat = " + lMonth.ToString("00").gs2Sql());
            // The commodity number is matched exactly after quoting with gs2Sql.
            if (sComNumber.bIsNotNullOrEmpty()) sClause = sClause.gsClauseAnd(" Warennummer = " + sComNumber.gs2Sql());
            return sClause;
        }
        private static bool mbIsValidOrder(string sOrder)
        {
            return !string.IsNullOrEmpty(sOrder) && Regex.IsMatch(sOrder, @"^[A-Za-z0-9_.,\s]+$");
        }
    }
}
