/*
 * Builds two balance summary reports over booking journal positions: one for customer accounts
 * (account type 2) and one for supplier accounts (account type 3). Each class answers the
 * reporting interface with a caption, a seven-column header, one page of body rows per call, a
 * totals footer and a page count. The body, footer and page count all use the same WHERE text from
 * the private msGetClause, so every part covers the same journal rows. The body and page count
 * also append the HAVING text from the static BalanceCust.msGetHavingClause, which the supplier
 * class reuses. Amounts are the internal-currency columns, and the internal currency unit is shown
 * beside them.
 */
using wfSys = dorrador.Sys;
using tds = dorrador.TalsaLor.Reporting.wfIRptInterface;
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Reporting.Accounting
{
    /// <summary>
    /// Customer balance list: one row per customer account, with carry-forward, debit, credit and
    /// resulting balance summed over the filtered journal positions.
    /// </summary>
    public class BalanceCust : tds.IRptInterface
    {
        #region #gsGetRptCaption()
        /// <summary> 
        /// Überschrift des Reports 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public string gsGetRptCaption(wfSys.Data.ClientInfo oClientInfo, string sParams)
        {
            // The German caption is passed to the dictionary, which translates it for the client.
            return wfSys.Main.Dictionary.gsTranslate(oClientInfo, "Summenliste Debitoren");
        }
        #endregion

        #region #gsGetRptInfoString
        /// <summary> 
        /// Liefert bestimmte Textbausteine 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public string gsGetRptInfoString(wfSys.Data.ClientInfo oClientInfo, string sParams, tds.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Returns an empty string for every kind of info string.
            return "";
        }
        #endregion
        #region #goGetRptHeader()
        /// <summary> 
        /// Ermittelt den Kopf 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public tds.clsRptHeader goGetRptHeader(wfSys.Data.ClientInfo oClientInfo, string sParams)
        {
            // Seven columns, in the same order as the body's displayed fields: number, short name,
            // carry, debit, credit, balance and currency unit. The body's first field, the account
            // ID, has no column here. Widths are passed as strings.
            tds.clsRptHeader returnValue = new tds.clsRptHeader();

            // Columnlist
            returnValue.gAddItem("70", "Kundennr.", tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            returnValue.gAddItem("*", "Kurzbezeichnung", tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            returnValue.gAddItem("60", "Vortrag", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("60", "Soll", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("60", "Haben", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("60", "Saldo", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("40", "Wkz", tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            // Translates the column descriptions for the client; it runs after the seven gAddItem
            // calls.
            returnValue.gbTranslateDescriptions(oClientInfo);

            return returnValue;
        }
        #endregion
        #region #grsGetRptBody()
        /// <summary> 
        /// Ermittelt den Hauptteil 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public wfSys.Data.Recordset grsGetRptBody(wfSys.Data.ClientInfo oClientInfo, string sParams, int lPage)
        {
            wfSys.Data.Recordset returnValue;

            int lPageSize;

            string sSQLAmountFields;
            string sSQLTables;
            string sSQLClause;
            string sOrderBy;
            string sGroupBy;

            string sCurrUnit;

            // The internal currency unit is read once and added to every row as a literal column.
            sCurrUnit = wfSys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

            // Eight fields. The account ID comes first under the alias EntityCustomers, followed
            // by the seven header columns. Only the balance wraps each sum in ISNULL, so a missing
            // side counts as zero there. For example, carry 100, debit 50 and no credit rows give
            // a balance of 100 + 50 - 0 = 150, while the credit column itself stays NULL.
            sSQLAmountFields = "j.AccountID as EntityCustomers, c.CustomerNumber, a.Matchcode, SUM(BalanceCarryInternal), SUM(DebitAmountInternal), SUM(CreditAmountInternal), ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0), " + sCurrUnit.gs2Sql();
            // The account-type test sits inside the LEFT JOIN, so positions whose AccountID
            // matches no customer still appear, with NULL number and short name. msGetClause adds
            // j.AccountType=2 in the WHERE, which keeps only customer positions.
            sSQLTables = "tdBookingJournalPos j LEFT JOIN tdCustomers c on j.AccountType=2 AND j.AccountID=c.CustomerID LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID";
            // The sort order comes straight from the cboOrder parameter and defaults to empty.
            sOrderBy = wfSys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            sSQLClause = msGetClause(oClientInfo, sParams);
            // Grouping on number, short name and AccountID yields one row per account. The HAVING
            // text starts with a space and is appended to the group list, because the paging
            // helper takes grouping and HAVING as one string.
            sGroupBy = "c.CustomerNumber,a.Matchcode,j.AccountID";
            sGroupBy += msGetHavingClause(sParams);

            // Uses the same reporting page size as glGetRptPageCount, so the page numbers
            // requested here match the count reported there.
            lPageSize = wfSys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            returnValue = wfSys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSQLAmountFields, sSQLTables, sSQLClause, sGroupBy, sOrderBy);

            return returnValue;
        }
        #endregion
        #region #goGetRptFooter()
        /// <summary> 
        /// Ermittelt den Fuss des Reports 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public tds.clsRptFooter goGetRptFooter(wfSys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // The footer's seven cells line up under the header: one blank cell, the translated
            // "Summe" label, four totals and the currency unit.
            tds.clsRptFooter returnValue = new tds.clsRptFooter();

            string sSQLTables;
            string sSQLClause;
            string sSQLAmountFields;

            wfSys.Data.Recordset oRecordset;

            string sCurrUnit;

            sCurrUnit = wfSys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

            returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            returnValue.gAddItem(wfSys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Same four amount expressions as the body but without GROUP BY, so the query sums
            // every row that passes the filter into a single row.
            sSQLAmountFields = "SUM(BalanceCarryInternal), SUM(DebitAmountInternal), SUM(CreditAmountInternal), ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)";
            sSQLTables = "tdBookingJournalPos j LEFT JOIN tdCustomers c on j.AccountType=2 AND j.AccountID=c.CustomerID LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID";
            sSQLClause = msGetClause(oClientInfo, sParams);

            // An aggregate query without GROUP BY normally returns one row even when nothing
            // matches, with NULL sums. If it does report EOF, four blank cells keep the seven-cell
            // layout intact.
            oRecordset = wfSys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sSQLAmountFields, sSQLTables, sSQLClause);

            if (oRecordset.EOF)
            {
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                // Fields 0 to 3 are carry, debit, credit and balance, in the order of
                // sSQLAmountFields. Each is formatted in the internal currency unit.
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[0].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[1].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[2].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[3].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            // The currency unit fills the last, left-aligned column, matching the header's Wkz
            // column.
            returnValue.gAddItem(sCurrUnit, tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            return returnValue;
        }
        #endregion
        #region #glGetRptPageCount()
        /// <summary> 
        /// Anzahl der Seiten zurückliefern 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public int glGetRptPageCount(wfSys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            // Wraps the grouped query as the derived table m, so one row is counted per account.
            // It groups on AccountID alone. This matches the body's row count when each account
            // has a single number and short name. The HAVING text is applied here as in the body,
            // so accounts hidden there are not counted.
            string sSQLClause = "(SELECT j.AccountID FROM tdBookingJournalPos j LEFT JOIN tdCustomers c on j.AccountType=2 AND j.AccountID=c.CustomerID LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID WHERE " + msGetClause(oClientInfo, sParams) + " GROUP BY j.AccountID" + msGetHavingClause(sParams) + ") m";
            // glGetDBCount counts AccountID over the derived table; no extra filter is passed.
            int lRowCount = wfSys.Data.DataMethods.glGetDBCount(oClientInfo, sSQLClause, string.Empty, "AccountID");

            if (lRowCount > 0)
            {
                int lPageSize = wfSys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division with a positive page size. 45 rows at 20 per page give (44 /
                // 20) + 1 = 3, and 40 rows give (39 / 20) + 1 = 2.
                return ((lRowCount - 1) / lPageSize) + 1;

            }
            else
                return 0;
        }
        #endregion
        #region #goGetRptGroupFooter()
        /// <summary> 
        /// Ermittelt den Fuss eines Report-Gruppen 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public tds.clsRptFooter goGetRptGroupFooter(wfSys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // This report has no groups, so no group footer is returned.
            return null;
        }
        #endregion

        #region Internal function
        #region #msGetClause()
        /// <summary> 
        /// erstellt den Filter 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        private string msGetClause(wfSys.Data.ClientInfo oClientInfo, string sParams)
        {
            string sReturn;
            string sXMLDef;
            string sFilter;
            string sGroup;
            string sValue;

            // Every condition is ANDed onto this account-type test. The result is WHERE text
            // without the keyword; glGetRptPageCount prefixes "WHERE " itself.
            sReturn = "j.AccountType=2 ";

            // When chkAllDivisions is missing or empty, rows are limited to the client's current
            // division.
            if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
                sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

            // Each entry pairs a parameter name with a condition template, and $1 takes the
            // parameter's value. Together they give an inclusive customer-number range. The column
            // is unqualified here.
            sXMLDef = "txtCustomerFromExt:CustomerNumber>='$1';txtCustomerToExt:CustomerNumber<='$1'";
            sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, wfSys.Xml.XmlFunctions.gsBuildClauseFromXML(sXMLDef, sParams));

            sFilter = "";
            // The customer-group filter is built without a table prefix; the prefix is added after
            // the branches.
            sValue = wfSys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
            if (sValue.bIsNotNullOrEmpty())
            {
                // Without chkSubGroups, only the exact group matches. With it, the group's tree
                // value is looked up, and every group whose tree value starts with it matches. For
                // a tree value X, the pattern X% matches X itself and all its descendants.
                if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubGroups").bIsNullOrEmpty())
                    sFilter = "CustomerGroup=" + sValue.gs2Sql();
                else
                {
                    sGroup = wfSys.Data.DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + wfSys.Data.DataTools.gsStr2Sql(sValue));
                    // If the selected group has no tree value, the filter falls back to the exact
                    // group match.
                    if (sGroup.bIsNotNullOrEmpty())
                        sFilter = "CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sGroup + "%").gs2Sql() + ")";
                    else
                        sFilter = "CustomerGroup=" + wfSys.Data.DataTools.gsStr2Sql(sValue);
                }
            }

            if (sFilter.bIsNotNullOrEmpty())
            {
                // Only the leading column gets the c. alias. Names inside the subquery refer to
                // tdCustomerGroups and stay unqualified.
                sFilter = "c." + sFilter;
                sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, sFilter);
            }


            // Inclusive booking-date range. The $Date$ placeholder marks the value as a date for
            // the clause builder.
            sXMLDef = "txtDateFrom:j.BookingDate>=$Date$;txtDateTo:j.BookingDate<=$Date$";
            sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, wfSys.Xml.XmlFunctions.gsBuildClauseFromXML(sXMLDef, sParams));

            // Entity-Permissions filter
            string entityPermissionClause = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");                    // Get the permission clause for the entity "Customers", no additional join / prefix as Customers is used as a main table in the clause
            // No permission clause means no extra restriction.
            if (entityPermissionClause.bIsNotNullOrEmpty())
            {
                entityPermissionClause = dorrador.Sys.Tools.StringFunctions.Replace(entityPermissionClause, "tdCustomers.", "c.", false);                // Exchange the table name tdCustomers for the alias "c" used for the customers table in this report
                sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, entityPermissionClause);
            }

            // Returned to the body, footer and page count alike, so all three see the same rows.
            return sReturn;
        }
        #endregion

        #region #msGetHavingClause()
        /// <summary>
        /// Aggregate condition on result sets
        /// </summary>
        /// <param name="sParams">The parameter list</param>
        static internal string msGetHavingClause(String sParams)
        {
            // Returns an empty string unless chkNoNullValues is set, so zero-balance accounts are
            // kept by default.
            if (wfSys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkNoNullValues", "").bIsNullOrEmpty())
            {
                return String.Empty;
            }
            else
            {
                // Uses the same balance formula as the select list, with j.-qualified columns. For
                // example, carry 0, debit 80 and credit 80 give a balance of 0, and that account
                // is dropped. The leading space lets callers append this directly after a GROUP BY
                // column list.
                return " HAVING" + " (ISNULL(SUM(j.BalanceCarryInternal),0)" + " + ISNULL(SUM(j.DebitAmountInternal),0)" + " - ISNULL(SUM(j.CreditAmountInternal),0)) <> 0";
            }
        }

        #endregion
        #endregion

    }

    /// <summary>
    /// Supplier balance list, built like BalanceCust but over account type 3, tdSuppliers, supplier
    /// numbers and supplier groups. It borrows BalanceCust.msGetHavingClause for the zero-balance
    /// filter.
    /// </summary>
    public class BalanceSupp : tds.IRptInterface
    {
        #region #gsGetRptCaption()
        /// <summary> 
        /// Überschrift des Reports 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public string gsGetRptCaption(wfSys.Data.ClientInfo oClientInfo, string sParams)
        {
            // The German caption is passed to the dictionary for the client.
            return wfSys.Main.Dictionary.gsTranslate(oClientInfo, "Summenliste Kreditoren");
        }
        #endregion

        #region #gsGetRptInfoString
        /// <summary> 
        /// Liefert bestimmte Textbausteine 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public string gsGetRptInfoString(wfSys.Data.ClientInfo oClientInfo, string sParams, tds.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            // Returns an empty string for every kind of info string.
            return "";
        }
        #endregion
        #region #goGetRptHeader()
        /// <summary> 
        /// Ermittelt den Kopf 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public tds.clsRptHeader goGetRptHeader(wfSys.Data.ClientInfo oClientInfo, string sParams)
        {
            // Same seven-column layout as the customer header, with the first column labelled as
            // the supplier number.
            tds.clsRptHeader returnValue = new tds.clsRptHeader();

            // Columnlist
            returnValue.gAddItem("70", "Lieferantennr.", tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            returnValue.gAddItem("*", "Kurzbezeichnung", tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            returnValue.gAddItem("60", "Vortrag", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("60", "Soll", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("60", "Haben", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("60", "Saldo", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
            returnValue.gAddItem("40", "Wkz", tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            // Translates all column descriptions once every column has been added.
            returnValue.gbTranslateDescriptions(oClientInfo);

            return returnValue;
        }
        #endregion
        #region #grsGetRptBody()
        /// <summary> 
        /// Ermittelt den Hauptteil 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public wfSys.Data.Recordset grsGetRptBody(wfSys.Data.ClientInfo oClientInfo, string sParams, int lPage)
        {
            wfSys.Data.Recordset returnValue;

            int lPageSize;

            string sSQLAmountFields;
            string sSQLTables;
            string sSQLClause;
            string sOrderBy;
            string sGroupBy;

            string sCurrUnit;

            sCurrUnit = wfSys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

            // Same eight-field layout as the customer body. The account ID is aliased
            // EntitySuppliers, followed by supplier number, short name, three sums, the
            // ISNULL-based balance and the currency literal.
            sSQLAmountFields = "j.AccountID as EntitySuppliers, c.SupplierNumber, a.Matchcode, SUM(BalanceCarryInternal), SUM(DebitAmountInternal), SUM(CreditAmountInternal), ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0), " + sCurrUnit.gs2Sql();
            // The alias c now refers to tdSuppliers, so msGetClause and the permission replacement
            // below rely on that alias. Type 3 inside the join keeps unmatched positions, with
            // NULL supplier fields.
            sSQLTables = "tdBookingJournalPos j LEFT JOIN tdSuppliers c on j.AccountType=3 AND j.AccountID=c.SupplierID LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID";
            sOrderBy = wfSys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            sSQLClause = msGetClause(oClientInfo, sParams);
            sGroupBy = "c.SupplierNumber,a.Matchcode,j.AccountID";
            // Reuses the customer class's HAVING builder. It works here because it references only
            // j.-qualified journal columns.
            sGroupBy += BalanceCust.msGetHavingClause(sParams);

            lPageSize = wfSys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // Uses the same reporting page size as glGetRptPageCount below.
            returnValue = wfSys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSQLAmountFields, sSQLTables, sSQLClause, sGroupBy, sOrderBy);

            return returnValue;
        }
        #endregion
        #region #goGetRptFooter()
        /// <summary> 
        /// Ermittelt den Fuss des Reports 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public tds.clsRptFooter goGetRptFooter(wfSys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // Footer cells: one blank, the "Summe" label, four totals and the currency unit, in
            // header order.
            tds.clsRptFooter returnValue = new tds.clsRptFooter();

            string sSQLTables;
            string sSQLClause;
            string sSQLAmountFields;

            wfSys.Data.Recordset oRecordset;

            string sCurrUnit;

            sCurrUnit = wfSys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

            returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            returnValue.gAddItem(wfSys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // Ungrouped sums of the same four amounts over every filtered supplier position.
            sSQLAmountFields = "SUM(BalanceCarryInternal), SUM(DebitAmountInternal), SUM(CreditAmountInternal), ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)";
            sSQLTables = "tdBookingJournalPos j LEFT JOIN tdSuppliers c on j.AccountType=3 AND j.AccountID=c.SupplierID LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID";
            sSQLClause = msGetClause(oClientInfo, sParams);

            // Usually a single aggregate row. If it reports EOF, four blanks keep the footer
            // aligned.
            oRecordset = wfSys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sSQLAmountFields, sSQLTables, sSQLClause);

            if (oRecordset.EOF)
            {
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem("", tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }
            else
            {
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[0].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[1].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[2].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
                returnValue.gAddItem(wfSys.Main.Currencies.gsCurrFormat(oClientInfo, oRecordset[3].cValue, sCurrUnit), tds.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            }

            // The currency unit goes in the last column, under Wkz.
            returnValue.gAddItem(sCurrUnit, tds.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            return returnValue;
        }
        #endregion
        #region #glGetRptPageCount()
        /// <summary> 
        /// Anzahl der Seiten zurückliefern 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public int glGetRptPageCount(wfSys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            // Counts grouped supplier accounts through the derived table m, using the same WHERE
            // and HAVING text as the body.
            string sSQLClause = "(SELECT j.AccountID FROM tdBookingJournalPos j LEFT JOIN tdSuppliers c on j.AccountType=3 AND j.AccountID=c.SupplierID LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID WHERE " + msGetClause(oClientInfo, sParams) + " GROUP BY j.AccountID" + BalanceCust.msGetHavingClause(sParams) + ") m";
            int lRowCount = wfSys.Data.DataMethods.glGetDBCount(oClientInfo, sSQLClause, string.Empty, "AccountID");

            if (lRowCount > 0)
            {
                int lPageSize = wfSys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division with a positive page size; for example, 21 accounts at 20 per
                // page give (20 / 20) + 1 = 2 pages.
                return ((lRowCount - 1) / lPageSize) + 1;

            }
            else
                return 0;
        }
        #endregion
        #region #goGetRptGroupFooter()
        /// <summary> 
        /// Ermittelt den Fuss eines Report-Gruppen 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        public tds.clsRptFooter goGetRptGroupFooter(wfSys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // No grouping in this report, so there is no group footer.
            return null;
        }
        #endregion

        #region Internal function
        #region #msGetClause()
        /// <summary> 
        /// erstellt den Filter 
        /// </summary> 
        /// <returns>Der gewünschte Rückgabwert</returns>
        private string msGetClause(wfSys.Data.ClientInfo oClientInfo, string sParams)
        {
            string sReturn;
            string sXMLDef;
            string sFilter;
            string sGroup;
            string sValue;

            // Supplier positions are journal rows with account type 3; every filter below is ANDed
            // onto this test.
            sReturn = "j.AccountType=3 ";

            // Limits rows to the client's division unless chkAllDivisions is set.
            if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
                sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

            // Inclusive supplier-number range taken from the two text parameters.
            sXMLDef = "txtSupplierFromExt:SupplierNumber>='$1';txtSupplierToExt:SupplierNumber<='$1'";
            sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, wfSys.Xml.XmlFunctions.gsBuildClauseFromXML(sXMLDef, sParams));

            sFilter = "";
            sValue = wfSys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup", "");
            if (sValue.bIsNotNullOrEmpty())
            {
                // Exact supplier-group match, or, with chkSubGroups, every group whose tree value
                // starts with the selected group's tree value.
                if (dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubGroups").bIsNullOrEmpty())
                    sFilter = "SupplierGroup=" + sValue.gs2Sql();
                else
                {
                    sGroup = wfSys.Data.DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + wfSys.Data.DataTools.gsStr2Sql(sValue));
                    // Falls back to the exact group name when no tree value is found.
                    if (sGroup.bIsNotNullOrEmpty())
                        sFilter = "SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + (sGroup + "%").gs2Sql() + ")";
                    else
                        sFilter = "SupplierGroup=" + wfSys.Data.DataTools.gsStr2Sql(sValue);
                }
            }

            if (sFilter.bIsNotNullOrEmpty())
            {
                // Qualifies the leading SupplierGroup column with the supplier alias c.
                sFilter = "c." + sFilter;
                sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, sFilter);
            }
            // Inclusive booking-date range, as in the customer report.
            sXMLDef = "txtDateFrom:j.BookingDate>=$Date$;txtDateTo:j.BookingDate<=$Date$";
            sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, wfSys.Xml.XmlFunctions.gsBuildClauseFromXML(sXMLDef, sParams));

            // Entity-Permissions filter
            string entityPermissionClause = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Suppliers", "");                    // Get the permission clause for the entity "Suppliers", no additional join / prefix as Suppliers is used as a main table in the clause
            // The permission clause is ANDed on only when one exists for the Suppliers entity.
            if (entityPermissionClause.bIsNotNullOrEmpty())
            {
                entityPermissionClause = dorrador.Sys.Tools.StringFunctions.Replace(entityPermissionClause, "tdSuppliers.", "c.", false);                // Exchange the table name tdSuppliers for the alias "c" used for the suppliers table in this report
                sReturn = wfSys.Data.DataTools.gsClauseAnd(sReturn, entityPermissionClause);
            }

            // Shared WHERE text for this class's body, footer and page count.
            return sReturn;
        }
        #endregion
        #endregion
    }
}
