/*
 * Builds a VAT journal report through the report interface: the caption, the tax-key group
 * headers, the column layout, paged body rows, the grand-total footer, the page count and
 * per-tax-key group footers. Every query gets its WHERE text from msGetClause, which reads the
 * period range, tax key, tax-free option and division option from the XML search parameters, so
 * body, totals and page count filter the same way. Each body row is one tax line of a journal
 * position. Rows are sorted by tax key, booking date and position and then post-processed in
 * memory. Amounts are negated when the position has no debit amount, and the footers sum the same
 * signed expressions.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using wfEnumAligns = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns;

namespace dorrador.TalsaLor.Reporting.Accounting
{
	/// <summary>
	/// Umsatzsteuerjournal
	/// </summary>
	public class VATJournal: wfIRptInterface.IRptInterface
	{
        #region IRptInterface Member
        
        /// <summary>
        /// Rückgabe der Suchbedingungen für den Header
        /// </summary>
        /// <param name="oClientInfo">oClientInfo</param>
        /// <param name="sParams">Suchbedingungen aus der Suchmaske</param>
        /// <returns>Überschrift des Reports</returns>
        public string gsGetRptCaption(Sys.Data.ClientInfo oClientInfo, string sParams)
        {            
            string msRptCaption;
            bool bMethodNotDue;

            // The caption is assembled as HTML-like text: the translated title, then a not-due
            // marker when it applies, then the periods and the division part on separate lines
            // joined by "<BR>".
            msRptCaption = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Umsatzsteuerjournal");
            bMethodNotDue = dorrador.TalsaLor.Accounting.Main.BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, true);
            // The marker in parentheses is only appended when the accounting helper reports the
            // taxation method as not due.
            if (bMethodNotDue)
            {
                msRptCaption = msRptCaption + " (" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nicht fällig") + ")";
            }
            msRptCaption = msRptCaption + "<BR>";

            // These are the same cboPeriodFrom and cboPeriodTo values that msGetClause turns into
            // the BookingPeriod range, so the caption names exactly the periods that are filtered.
            int lYearFrom = Sys.Tools.DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lYearTo = Sys.Tools.DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));

            msRptCaption = msRptCaption + Sys.Main.Period.gsGetPeriodsCaption(oClientInfo, lYearFrom, lYearTo);

            // An empty chkAllDivisions means msGetClause limits the data to the client's current
            // division, so the caption shows that division's description. Any non-empty value
            // means no division filter, and the caption says all divisions.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
            {
                msRptCaption = msRptCaption + "<BR>" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + Sys.Main.Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, wfEnumEntityDescType.wfEntityDescTypeEntityDescIndex); ;
            }
            else
            {
                msRptCaption = msRptCaption + "<BR>" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");
            }

            return msRptCaption;
        }

        /// <summary>
        /// Rückgabe des Zwischenheaderstring bei Gruppenwechsel
        /// </summary>
        /// <param name="oClientInfo">oClientInfo</param>
        /// <param name="sParams">Suchbedingungen aus der Suchmaske</param>
        /// <param name="nInfoString">Art des Infostrings</param>
        /// <returns>Text des Zwischenheaders</returns>
        public string gsGetRptInfoString(Sys.Data.ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            
            // Only the group header gets text: the translated word for tax key plus the group
            // value. The body selects the tax key as rptGroupValue, and that value comes back here
            // as RptGroupValue.
            if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Steuerschlüssel") + " " + Sys.Tools.DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")).ToString();
            }
            else
            {
                // Every other info string kind yields an empty string.
                return ""; //Kein Fußstring vorgesehen
            }
        }        
        
        /// <summary>
        /// Auswahl der anzuzeigenden Felder für den Header
        /// </summary>
        /// <param name="oClientInfo">oClientInfo</param>
        /// <param name="sParams">Suchbedingungen aus der Suchmaske</param>
        /// <returns>Enthält die anzuzeigenden Felder
        /// </returns>
        public wfIRptInterface.clsRptHeader goGetRptHeader(Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            // Defines nine columns in display order: date, document number, booking text, account,
            // contra account, net, tax, gross and currency unit. The footers fill their cells in
            // this same order, so adding or moving a column means changing both footers too. The
            // descriptions are German keys, which are translated in place at the end.
            wfIRptInterface.clsRptHeader oReturn = new wfIRptInterface.clsRptHeader();
            oReturn.gAddItem("70", "Datum", wfEnumAligns.wfEnumAlignsLeft);
            oReturn.gAddItem("60", "Belegnr.", wfEnumAligns.wfEnumAlignsLeft);
            oReturn.gAddItem("*", "Buchungstext", wfEnumAligns.wfEnumAlignsLeft);
            oReturn.gAddItem("80", "Konto", wfEnumAligns.wfEnumAlignsLeft);
            oReturn.gAddItem("80", "Gegenkonto", wfEnumAligns.wfEnumAlignsLeft);
            oReturn.gAddItem("60", "Netto", wfEnumAligns.wfEnumAlignsRight, "", 4);
            oReturn.gAddItem("60", "Steuer", wfEnumAligns.wfEnumAlignsRight, "", 4);
            oReturn.gAddItem("60", "Brutto", wfEnumAligns.wfEnumAlignsRight, "", 4);
            oReturn.gAddItem("30", "Wkz", wfEnumAligns.wfEnumAlignsRight, "", 0);
            oReturn.gbTranslateDescriptions(oClientInfo);
            return oReturn;
        }
         
        /// <summary>
        /// Auswahl der anzuzeigenden Felder für den Body
        /// </summary>
        /// <param name="oClientInfo">oClientInfo</param>
        /// <param name="sParams">Suchbedingungen aus der Suchmaske</param>
        /// <param name="lPage">Konkrete Seite, welche angezeigt wird. abhängig von den ausgegebenen Zeilen pro Seite</param>
        /// <returns>Enthält die ausgelesenen Datensätze der zu druckenden Seite.
        /// </returns>
        public Sys.Data.Recordset grsGetRptBody(Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
        {
            Sys.Data.Recordset rs;
            string msFields, msTables, msClause;
            int lMaxNrRows;
            // The internal currency unit is read once here. The query only selects an empty
            // placeholder for CurrUnit, and the loop below writes this value into every row.
            string msCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

            // AccountType and ContraAccountType 1, 2 and 3 select the impersonal account, customer
            // or supplier number. The same CASE also yields the entity name in a hidden column so
            // the account ID can be linked, and any other type gives NULL in both. The three
            // amount columns have no alias and are negated when DebitAmount is NULL: for example,
            // net 100.00 with no debit amount becomes -100.00. The split account columns are only
            // used by the loop below.
            msFields = "jt.TaxKey as rptGroupValue, j.BookingDate, j.DocumentNumber, j.SessionPosID AS EntityBookingSessionPos,j.BookingText, j.AccountID AS Entity_HiddenAccEntity,CASE j.AccountType " +
                            " WHEN 1 THEN i1.AccountNumber " +
                            " WHEN 2 THEN c1.CustomerNumber " +
                            " WHEN 3 THEN s1.SupplierNumber " +
                            "END AS AccNumber ,CASE j.AccountType " +
                            " WHEN 1 THEN 'ImpersonalAccounts' " +
                            " WHEN 2 THEN 'Customers' " +
                            " WHEN 3 THEN 'Suppliers' " +
                            "END AS HiddenAccEntity ,j.ContraAccountID AS Entity_HiddenContraEntity" +
                            ",CASE j.ContraAccountType " +
                            " WHEN 1 THEN i2.AccountNumber " +
                            " WHEN 2 THEN c2.CustomerNumber " +
                            " WHEN 3 THEN s2.SupplierNumber " +
                            "END AS ContraNumber ,CASE j.ContraAccountType " +
                            " WHEN 1 THEN 'ImpersonalAccounts' " +
                            " WHEN 2 THEN 'Customers' " +
                            " WHEN 3 THEN 'Suppliers' " +
                            "END AS HiddenContraEntity , " +
                            " jt.NetAmountInternal * " +
                            " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END, " +
                            " jt.TaxAmountInternal * " +
                            " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END, " +
                            " jt.GrossAmountInternal * " +
                            " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END, " +
                            "'' As CurrUnit" +
                            ", isp.AccountID AS SplitAccountID, isp.AccountNumber as SplitAccountNumber";

            // The INNER JOIN yields one row per tax line, so a position with several tax lines
            // appears several times, and positions without tax lines are left out. Each account
            // join also tests the type, so for each side only the matching master table can supply
            // a number. tdTaxKeys is joined because msGetClause may test k.TaxRate.
            msTables = "tdBookingJournalPos j " +

                "INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID " +    
                            "LEFT JOIN tdImpersonalAccounts i1 on j.AccountType=1 AND j.AccountID=i1.AccountID " +
                            "LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID " +
                            "LEFT JOIN tdSuppliers s1 on j.AccountType=3 AND j.AccountID=s1.SupplierID " +
                            "LEFT JOIN tdImpersonalAccounts i2 on j.ContraAccountType=1 AND j.ContraAccountID=i2.AccountID " +
                            "LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID " +
                            "LEFT JOIN tdSuppliers s2 on j.ContraAccountType=3 AND j.ContraAccountID=s2.SupplierID " +
                            "LEFT JOIN tdBookingSessionPosSplit sp ON jt.SplitPosID = sp.SplitPosID "+
                            "LEFT JOIN tdImpersonalAccounts isp ON sp.AccountID=isp.AccountID "+
                            "LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";
            msClause = msGetClause(oClientInfo, sParams);
            // This sort keeps the tax lines of one position within one tax key next to each other,
            // which the blanking loop below relies on. It also keeps each tax-key group together
            // for the group footers.
            string msSortierung = "jt.TaxKey, j.BookingDate, j.PosID";

            // This is the same reporting page size that glGetRptPageCount divides by, so the page
            // numbers the caller asks for line up with the page count.
            lMaxNrRows = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            rs = Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lMaxNrRows, msFields, msTables, msClause, "", msSortierung);

            // These start values cannot match the first row unless that row has position 0 and tax
            // key -2. They are reset on each call, so the first row of every page shows its
            // position details again, even when it continues a position from the previous page.
            int lPosIDRef = 0;
            int lTaxKey = -2;
            while (!rs.EOF)
            {
                // A row with the same position and tax key as the row before it has its date,
                // document number, position link and text cleared, so only the first line of that
                // position carries them. For example, position 17 with two rows under tax key 3
                // shows the text only on the first row.
                if (lPosIDRef == rs["EntityBookingSessionPos"].lValue && lTaxKey== rs["rptGroupValue"].lValue)
                {
                    ////Nur eine Positionszeile darf den BookingText enthalten
                    rs["BookingDate"].Value = "";
                    rs["DocumentNumber"].Value = "";
                    rs["EntityBookingSessionPos"].Value = 0;
                    rs["BookingText"].Value = "";
                }
                else
                {
                    // A new position or tax key becomes the reference for the rows that follow.
                    // The blanking branch does not change the reference, so a third or fourth row
                    // of the same position is also blanked.
                    lPosIDRef= rs["EntityBookingSessionPos"].lValue;
                    lTaxKey = rs["rptGroupValue"].lValue;
                }
                // For split bookings, an account side that is missing takes the split account's
                // number and ID. The contra side counts as missing when its ID is 0, and the
                // account side when its ID reads as empty text.
                if (rs["SplitAccountID"].lValue != 0)//Positionen mit Splitbuchungen: fehlende Konten durch das Splitkonto ersetzen
                {
                    if (rs["Entity_HiddenContraEntity"].lValue == 0)
                    {
                        rs["ContraNumber"].Value = rs["SplitAccountNumber"].sValue;
                        rs["Entity_HiddenContraEntity"].Value = rs["SplitAccountID"].lValue;
                    }
                    if (rs["Entity_HiddenAccEntity"].sValue.bIsNullOrEmpty())
                    {
                        rs["AccNumber"].Value = rs["SplitAccountNumber"].sValue;
                        rs["Entity_HiddenAccEntity"].Value = rs["SplitAccountID"].lValue;
                    }
                }
                rs["CurrUnit"].Value = msCurrUnit;
                rs.MoveNext();
            }
            // The loop leaves the recordset at EOF, so it is rewound before it is handed back to
            // the caller.
            rs.MoveFirst();
            return rs;
         }
        
        /// <summary>
        /// Summenzeile am Ende des Reports
        /// </summary>
        /// <param name="oClientInfo">oClientInfo</param>
        /// <param name="sParams">Suchbedingungen aus der Suchmaske</param>
        /// <param name="sRepeatParam">Wiederholungsparameter</param>
        /// <returns>Enthält den Inhalt der Summenzeile.
        /// </returns>
        public wfIRptInterface.clsRptFooter goGetRptFooter(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // Grand total of all filtered rows, not only the current page, using the same signed
            // sums as the body amounts.
            wfIRptInterface.clsRptFooter oReturn = new wfIRptInterface.clsRptFooter();
            Sys.Data.Recordset rsTotal;
            string msFields, msTables, msClause;
            string msCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

            // The three SUM expressions repeat the body's sign rule. A change to the sign logic in
            // one place needs the same change in the body and in the group footer.
            msFields =" SUM(jt.NetAmountInternal * " +
                           " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS NetAmount, " +
                           " SUM(jt.TaxAmountInternal * " +
                           " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS TaxAmount , " +
                           " SUM(jt.GrossAmountInternal * " +
                           " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS GrossAmount";

            // The split joins from the body are not part of this list. tdTaxKeys stays because
            // msGetClause may refer to k.TaxRate.
            msTables = "tdBookingJournalPos j " +
                "INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID " +    
                            "LEFT JOIN tdImpersonalAccounts i1 on j.AccountType=1 AND j.AccountID=i1.AccountID " +
                            "LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID " +
                            "LEFT JOIN tdSuppliers s1 on j.AccountType=3 AND j.AccountID=s1.SupplierID " +
                            "LEFT JOIN tdImpersonalAccounts i2 on j.ContraAccountType=1 AND j.ContraAccountID=i2.AccountID " +
                            "LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID " +
                            "LEFT JOIN tdSuppliers s2 on j.ContraAccountType=3 AND j.ContraAccountID=s2.SupplierID " +
                            "LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";

            msClause = msGetClause(oClientInfo, sParams);
            // Five leading cells match the header's date, document, text, account and contra
            // columns. The label therefore sits under the booking text, and the amounts land under
            // net, tax and gross.
            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            oReturn.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), wfEnumAligns.wfEnumAlignsRight);

            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);

            // The result is read by position: index 0 is net, 1 is tax and 2 is gross.
            rsTotal = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, msFields, msTables, msClause);
            // When no row comes back, the footer keeps only its five leading cells and has no
            // amounts or currency unit.
            if (!rsTotal.EOF)
            {
                oReturn.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, rsTotal[0].cValue, msCurrUnit), wfEnumAligns.wfEnumAlignsRight);
                oReturn.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, rsTotal[1].cValue, msCurrUnit), wfEnumAligns.wfEnumAlignsRight);
                oReturn.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, rsTotal[2].cValue, msCurrUnit), wfEnumAligns.wfEnumAlignsRight);
                oReturn.gAddItem(msCurrUnit, wfEnumAligns.wfEnumAlignsRight);
            }

            return oReturn;
        }
        
        /// <summary>
        /// Ermittlung der Anzahl der auszugebenden Seiten
        /// </summary>
        /// <param name="oClientInfo">oClientInfo</param>
        /// <param name="sParams">Suchbedingungen aus der Suchmaske</param>
        /// <param name="sInfoText">Infotext</param>
        /// <returns>Anzahl der Seiten</returns>
        public int glGetRptPageCount(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lMaxNrRows;
            int lNbrOfAllRows;
            // Anzahl der Datensätze lesen
            lMaxNrRows = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            string msTables, msClause;
                // Only the joins the filter needs are used. tdTaxKeys is joined because of the
                // optional k.TaxRate condition. The count is of journal-position and tax-line
                // rows, the same unit that the body pages through.
                msTables = "tdBookingJournalPos j " +
                "INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";
            msClause = msGetClause(oClientInfo, sParams);
            // The count uses the same WHERE text as the body, so the page count and the body pages
            // cover the same rows.
            lNbrOfAllRows = Sys.Data.DataMethods.glGetDBCount(oClientInfo, msTables, msClause);
            if (lNbrOfAllRows > 0)
            {
                // This is ceiling division. For example, with a page size of 50, 101 rows give 100
                // / 50 + 1 = 3 pages, 100 rows give 99 / 50 + 1 = 2, and 1 row gives 1.
                return (lNbrOfAllRows - 1) / lMaxNrRows + 1;
            }
            else
            {
                // With no matching rows, the report has zero pages.
                return 0;
            }
        }


        /// <summary>
        /// Summenzeile am Ende einer Gruppe (Steuerschlüssel)
        /// </summary>
        /// <param name="oClientInfo">oClientInfo</param>
        /// <param name="sParams">Suchbedingungen aus der Suchmaske</param>
        /// <param name="vntGroupValue">Steuerschlüssel der Gruppe</param>
        /// <returns>Enthält den Inhalt der Summenzeile der Gruppe.
        /// </returns>
        public wfIRptInterface.clsRptFooter goGetRptGroupFooter(Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // Builds the total row for one tax-key group, with the same layout and sums as the
            // grand total.
            wfIRptInterface.clsRptFooter oReturn = new wfIRptInterface.clsRptFooter();
            Sys.Data.Recordset rsTotal;
            string msFields, msTables, msClause;
            string msCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

            msFields =" SUM(jt.NetAmountInternal * " +
                           " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS NetAmount, " +
                           " SUM(jt.TaxAmountInternal * " +
                           " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS TaxAmount , " +
                           " SUM(jt.GrossAmountInternal * " +
                           " CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS GrossAmount";

            msTables = "tdBookingJournalPos j " +
                "INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID " +    
                            "LEFT JOIN tdImpersonalAccounts i1 on j.AccountType=1 AND j.AccountID=i1.AccountID " +
                            "LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID " +
                            "LEFT JOIN tdSuppliers s1 on j.AccountType=3 AND j.AccountID=s1.SupplierID " +
                            "LEFT JOIN tdImpersonalAccounts i2 on j.ContraAccountType=1 AND j.ContraAccountID=i2.AccountID " +
                            "LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID " +
                            "LEFT JOIN tdSuppliers s2 on j.ContraAccountType=3 AND j.ContraAccountID=s2.SupplierID " +
                            "LEFT JOIN tdTaxKeys k ON k.TaxKey=jt.TaxKey";
            msClause = msGetClause(oClientInfo, sParams);
            // The group's tax key is added with AND on top of the shared filter, so the period,
            // division and tax-free options still apply. The group value is converted to an
            // integer before it goes into the SQL text.
            msClause = Sys.Data.DataTools.gsClauseAnd(msClause,"jt.TaxKey=" + Sys.Tools.DataTypeFunctions.glCInt(vntGroupValue).ToString());

            // The cell order matches the grand total: two blanks, the translated label under the
            // booking text, then two more blanks.
            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            oReturn.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"), wfEnumAligns.wfEnumAlignsRight);

            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);
            oReturn.gAddItem("", wfEnumAligns.wfEnumAlignsRight);

            // The net, tax and gross sums are read by index 0, 1 and 2. If the query returns no
            // row, only the five leading cells are filled.
            rsTotal = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, msFields, msTables, msClause);
            if (!rsTotal.EOF)
            {
                oReturn.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, rsTotal[0].cValue, msCurrUnit), wfEnumAligns.wfEnumAlignsRight);
                oReturn.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, rsTotal[1].cValue, msCurrUnit), wfEnumAligns.wfEnumAlignsRight);
                oReturn.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, rsTotal[2].cValue, msCurrUnit), wfEnumAligns.wfEnumAlignsRight);
                oReturn.gAddItem(msCurrUnit, wfEnumAligns.wfEnumAlignsRight);
            }

            return oReturn;
        }
        #endregion
        

        /// <summary>
        /// Funktion fügt in Abhängigkeit der übergebenen Bedingungen, die Filter zusammen.
        /// </summary>
        /// <param name="oClientInfo">oClientInfo.</param>
        /// <param name="sParams">Bedingungen aus der Suchmaske.</param>
        /// <returns>Rückgabe der zusammengestellten Suchbedingungen als String.</returns>
        private string msGetClause(Sys.Data.ClientInfo oClientInfo, string sParams)
        {
            // where-Clause zusammenstellen
            string msClause = "jt.TaxType=1 AND jt.PrePayment=0";

            // When chkTaxFree is empty, tax keys with a rate of 0 are dropped. A tax line with no
            // matching tdTaxKeys row has a NULL rate, which does not pass the <> test, so it is
            // dropped too. This condition is why every table list joins tdTaxKeys as k.
            if (XmlFunctions.gsGetXMLText(sParams, "chkTaxFree", "").bIsNullOrEmpty()) //Steuersatzfreie Steuerschlüssel ausblenden
            {
                msClause = msClause + " AND k.TaxRate<>0";
            }
            // Both bounds are inclusive. For example, lFrom 3 and lTo 5 take booking periods 3, 4
            // and 5.
            int lFrom = Sys.Tools.DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
            int lTo = Sys.Tools.DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));
            msClause = Sys.Data.DataTools.gsClauseAnd(msClause, "j.BookingPeriod>=" + lFrom.ToString());
            msClause = Sys.Data.DataTools.gsClauseAnd(msClause, "j.BookingPeriod<=" + lTo.ToString());
            string msTax = XmlFunctions.gsGetXMLText(sParams, "txtTaxKey", "");
            // The third argument is false when txtTaxKey is empty, and the tax key is converted to
            // an integer before it is appended.
            msClause = Sys.Data.DataTools.gsClauseAnd(msClause, "jt.TaxKey=" + Sys.Tools.DataTypeFunctions.glCInt(msTax).ToString(), !string.IsNullOrEmpty(msTax));

            // With chkAllDivisions empty, the data is limited to the client's current division
            // number, which matches the division shown in the caption.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
            {
                msClause = Sys.Data.DataTools.gsClauseAnd(msClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            }
            return msClause;
        }
        
        
    }
}
