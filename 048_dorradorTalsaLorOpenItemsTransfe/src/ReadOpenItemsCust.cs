/*
 * Copies a customer's open items from an external accounting interface into the local tables
 * tdOpenItemsDebtMain and tdOpenItemsDebtSub as a batch server process. bOpenBatch gets the
 * interface and starts a transfer, then stores both plus the target application in the shared
 * oParams object. bGetItemList turns the filter XML into a list of customer IDs. bProcessItem runs
 * once per ID: it reads that customer's open items as XML and inserts or updates header and
 * sub-item rows. bCloseBatch hands the transfer back to the interface, so bProcessItem and
 * bCloseBatch both rely on the properties written by bOpenBatch.
 */
#region Imports

using System;

using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.Sys.Data.PublicEnums.wfEnumDataSources;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Xml.XmlFunctions;
using static dorrador.Sys.Main.Currencies;
using static dorrador.Sys.Main.Period;
using static dorrador.Sys.Data.Extensions;
using static dorrador.Sys.Data.DataTools;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.DataMethods2;
using static dorrador.Sys.Data.RecordID;
using static dorrador.TalsaLor.OpenItems.TransferAccounting.BatchTransfer;

#endregion

namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    #region Classes

    /// <summary>
    /// Batch process keyed by customer ID; the open and close hooks for the whole process always
    /// succeed and hold no state, so all per-batch state lives in the DynamicObject passed to the
    /// batch methods.
    /// </summary>
    public class ReadOpenItemsCust : IServerProcess
    {
        #region Functions

        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            // Without the parameter object there is no interface or transfer to close, so the
            // batch reports failure.
            if (oParams == null)
                return false;

            // Both values were stored under these keys by bOpenBatch; the transfer is kept as a
            // plain object and only passed back to the interface that created it.
            AccInterface oInterface = (AccInterface)oParams.get_vntProp("Interface", null);
            object oTransfer = oParams.get_vntProp("Transfer", null);

            oInterface.gCloseTransfer(oClientInfo, oTransfer);

            return true;
        }

        //-----

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            // Nothing is opened per process, so there is nothing to release or roll back on
            // cancel.
            return true;
        }

        //-----

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            // Builds a WHERE clause from the dialog XML in sParams and returns the matching
            // customer IDs, joined by semicolons and ordered by customer number.
            Recordset rsCustomers;
            string sClause = "";
            string sFilter;
            string sCustomerGroup;
            string sGroupTree;
            FastString fsItemList = new FastString();

            // Each entry maps a dialog control to a condition, with $1 taking the control's value,
            // so the from and to fields give an inclusive CustomerNumber range.
            sFilter = "txtCustomerFromExt:CustomerNumber>='$1';" +
                      "txtCustomerToExt:CustomerNumber<='$1'";

            // Starts from an empty clause, so with no filter set the clause stays as the range
            // conditions alone.
            sClause = gsClauseAnd(sClause, gsBuildClauseFromXML(sFilter, sParams));

            sCustomerGroup = gsGetXMLText(sParams, "cboCustomerGroup");
            // A customer group narrows the list further; with no group chosen all customers in the
            // range are listed.
            if (bIsNotNullOrEmpty(sCustomerGroup))
            {
                // An empty subgroup checkbox means only customers directly in the chosen group are
                // taken.
                if (bIsNullOrEmpty(gsGetXMLText(sParams, "chkSubGroups")))
                {
                    sClause = gsClauseAnd(sClause, "CustomerGroup=" + gs2Sql(sCustomerGroup));
                }
                else
                {
                    //Hole Code
                    sGroupTree = gsGetDBValue(oClientInfo, "CustomerGroupTree",
                                              "tdCustomerGroups",
                                              "CustomerGroupName=" + gs2Sql(sCustomerGroup), "");

                    // If the group has no tree path, the subgroup option falls back to the exact
                    // group match.
                    if (bIsNotNullOrEmpty(sGroupTree))
                    {
                        // Tree paths are matched by prefix, so a group with tree "01.03" also
                        // takes in groups with trees such as "01.03.02", and the group itself.
                        sClause = gsClauseAnd(sClause, "CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + gs2Sql(sGroupTree + "%") + ")");
                    }
                    else
                    {
                        sClause = gsClauseAnd(sClause, "CustomerGroup=" + gs2Sql(sCustomerGroup));
                    }
                }
            }

            // Only the CustomerID column is read; it is then taken by index 0 in the loop below.
            rsCustomers = grsGetDBRecordset(oClientInfo, "CustomerID", "tdCustomers", sClause, "", "CustomerNumber");
            while (!rsCustomers.EOF)
            {
                fsItemList.bAppend(";" + rsCustomers[0].sValue);
                rsCustomers.MoveNext();
            }

            sItemList = fsItemList.sString;
            // Every ID was appended with a leading separator, so customers 17 and 42 give
            // ";17;42", and dropping the first character leaves "17;42".
            sItemList = Mid(sItemList, 2);

            return true;
        }

        //-----

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            AccInterface oInterface;
            object oTransfer;
            // The interface and transfer are chosen for the current client's division, which also
            // becomes the division stamped on new open items in bProcessItem.
            int lDivision = oClientInfo.oClientProperties.lDivisionNr;
            int lTargetApp = 0;

            // lTargetApp is filled in by reference while the interface is looked up; a missing
            // interface stops the batch before any transfer starts.
            oInterface = moGetInterface(oClientInfo, lDivision, ref lTargetApp);
            if (oInterface == null)
                return false;

            // A null transfer means the interface could not start one, and the batch fails without
            // storing anything.
            oTransfer = oInterface.goInitTransfer(oClientInfo, lDivision);
            if (oTransfer == null)
                return false;

            // These properties are the only link between the batch methods; bProcessItem and
            // bCloseBatch read Interface and Transfer back under the same names.
            oParams.set_Prop("Interface", oInterface);
            oParams.set_Prop("Transfer", oTransfer);
            oParams.set_Prop("TargetApp", lTargetApp);

            return true;
        }

        //-----

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }

        //-----

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            // Reads the interface and transfer that bOpenBatch stored; sItemID is one customer ID
            // from the list built by bGetItemList.
            AccInterface oInterface = (AccInterface)oParams.get_vntProp("Interface", null);
            object oTransfer = oParams.get_vntProp("Transfer", null);
            string sOpenItems;
            XmlDocument oOpenItems = new XmlDocument();
            string sNumber;
            int lOpenItemID;
            string sCurrUnit;
            string sIns;
            string sSql;
            DateTime dtDueDate;
            DateTime dtInitialDate;
            bool bNewRecord;
            decimal dAmount;
            int lBookingID;
            string sDocumentNr;
            int lPeriodNr;
            int lOpenItemSubID;
            int lCustomerID;
            int lAddressID;

            // Without an open batch nothing is read or written for this customer.
            if (oInterface == null || oTransfer == null)
                return false;

            // The interface returns all open items of the customer as one XML string; an empty
            // result is reported as a read error for this customer.
            sOpenItems = oInterface.gsXmlGetOpenItemsCust(oClientInfo, oTransfer, glCInt(sItemID));
            if (bIsNullOrEmpty(sOpenItems))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Offenen Posten für Kunde ") + sItemID);
                return false;
            }

            // XML that does not parse is reported separately from an empty result, so the two
            // errors can be told apart.
            if (!oOpenItems.loadXML(sOpenItems))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Offenen Posten für Kunde ") + sItemID);
                return false;
            }

            // Each OpenItem element becomes one header row; its SubItem children become rows of
            // tdOpenItemsDebtSub linked by OpenItemID.
            foreach (XmlNode oOpenItem in oOpenItems.documentElement.selectNodes("OpenItem"))
            {
                // Items without a number are stored under "*", so all unnumbered items of one
                // customer map to the same header row.
                sNumber = gsGetXMLSubNodeText(oOpenItem, "Number", "");
                if (bIsNullOrEmpty(sNumber))
                    sNumber = "*";

                // A header row is found by open item number and customer; 0 means no row exists
                // yet.
                lOpenItemID = glGetDBValue(oClientInfo, "OpenItemID", "tdOpenItemsDebtMain", "OpenItemNr=" + gsStr2Sql(sNumber) + " AND CustomerID=" + glCInt(sItemID), 0, wfDataSourceClient);
                bNewRecord = (lOpenItemID == 0);

                if (bNewRecord)
                {
                    // New rows get their ID from the record ID counter before the insert, so the
                    // same ID can be used for the memo and the sub-items.
                    lOpenItemID = glGetNextRecordID(oClientInfo, "tdOpenItemsDebtMain");

                    sIns = "OpenItemID, OpenItemNr, BookingID, BookingSource, DivisionNr";
                    // The column list in sIns and the value list in sSql grow in the same order
                    // throughout; BookingID 0 and BookingSource 2 mark the row as coming from this
                    // transfer.
                    sSql = lOpenItemID + "," + gsStr2Sql(sNumber) + ",0,2," + oClientInfo.oClientProperties.lDivisionNr;

                    // Dates missing or invalid in the XML fall back to the client's booking date.
                    dtInitialDate = gdtCDate(gsGetXMLSubNodeText(oOpenItem, "InitialDate", ""));
                    if (!gbDate(dtInitialDate))
                        dtInitialDate = oClientInfo.oClientProperties.dtBookingDate;

                    sIns += ",InitialDate";
                    sSql += "," + gsDate2Sql(dtInitialDate);

                    // A missing or zero period is taken from the initial date.
                    lPeriodNr = glCInt(gsGetXMLSubNodeText(oOpenItem, "Period", ""));
                    if (lPeriodNr == 0)
                        lPeriodNr = glDate2Period(oClientInfo, dtInitialDate);

                    sIns += ",Period";
                    sSql += "," + lPeriodNr;

                    lCustomerID = glCInt(sItemID);

                    sIns += ",CustomerID";
                    sSql += "," + lCustomerID;

                    // The customer's address is copied from tdCustomers; an unknown customer
                    // yields 0.
                    lAddressID = glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID, 0, wfDataSourceClient);

                    sIns += ",AddressID";
                    sSql += "," + lAddressID;

                    sIns += ",DocumentNr";
                    sSql += "," + gsStr2Sql(gsGetXMLSubNodeText(oOpenItem, "DocumentNr", ""));

                    sIns += ",CollectionType";
                    sSql += "," + gsStr2Sql(gsGetXMLSubNodeText(oOpenItem, "CollectionType", ""));


                    dtDueDate = gdtCDate(gsGetXMLSubNodeText(oOpenItem, "DueDate", ""));
                    if (!gbDate(dtDueDate))
                        dtDueDate = oClientInfo.oClientProperties.dtBookingDate;

                    sIns += ",DueDate";
                    sSql += "," + gsDate2Sql(dtDueDate);

                    // The cash discount due dates are always inserted as 0.
                    sIns += ",DueDateCashDiscount1,DueDateCashDiscount2";
                    sSql += ",0,0";

                    // Without a currency in the XML the internal currency of the item's period is
                    // used.
                    sCurrUnit = gsGetXMLSubNodeText(oOpenItem, "CurrUnit", "");
                    if (bIsNullOrEmpty(sCurrUnit))
                        sCurrUnit = gsCurrUnitInternal(oClientInfo, lPeriodNr);

                    sIns += ",CurrUnit";
                    sSql += "," + gsStr2Sql(sCurrUnit);

                    // Amounts missing from the XML go through gcCCur before Str formats them into
                    // the statement.
                    sIns += ",SumInvoiced";
                    sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumInvoiced", "")));

                    sIns += ",SumPayed";
                    sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumPayed", "")));

                    sIns += ",SumCashDiscount";
                    sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumCashDiscount", "")));

                    sIns += ",SumInvoicedInternal";
                    sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumInvoicedInternal", "")));

                    sIns += ",SumPayedInternal";
                    sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumPayedInternal", "")));

                    sIns += ",Completed";
                    sSql += "," + glCInt(gsGetXMLSubNodeText(oOpenItem, "Completed", ""));

                    sIns += ",WaitState";
                    sSql += "," + glCInt(gsGetXMLSubNodeText(oOpenItem, "WaitState", ""));

                    // lBookingID holds the reminder level here; the sub-item loop assigns it again
                    // before it is used as a booking ID.
                    lBookingID = glCInt(gsGetXMLSubNodeText(oOpenItem, "ReminderLevel", ""));
                    if (lBookingID != 0)
                    {
                        sIns += ",ReminderLevel";
                        sSql += "," + lBookingID;

                        sIns += ",LastReminderDate";
                        sSql += "," + gsDate2Sql(gsGetXMLSubNodeText(oOpenItem, "LastReminderDate", ""));
                    }

                    // Reminder columns are left out of the insert when the level is 0.
                    sSql = "INSERT INTO tdOpenItemsDebtMain(" + sIns + ") VALUES(" + sSql + ")";
                    // A result of 0 is treated as a failed insert and stops processing of this
                    // customer.
                    if (glDBExecute(oClientInfo, sSql) == 0)
                    {
                        oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Einfügen des Offenen Posten für Kunde ") + sItemID);
                        return false;
                    }
                }
                else
                {
                    // Initial date and period are worked out only to find the default currency;
                    // the update does not write them.
                    dtInitialDate = gdtCDate(gsGetXMLSubNodeText(oOpenItem, "InitialDate", ""));
                    if (!gbDate(dtInitialDate))
                        dtInitialDate = oClientInfo.oClientProperties.dtBookingDate;

                    lPeriodNr = glCInt(gsGetXMLSubNodeText(oOpenItem, "Period", ""));
                    if (lPeriodNr == 0)
                        lPeriodNr = glDate2Period(oClientInfo, dtInitialDate);

                    sCurrUnit = gsGetXMLSubNodeText(oOpenItem, "CurrUnit", "");
                    if (bIsNullOrEmpty(sCurrUnit))
                        sCurrUnit = gsCurrUnitInternal(oClientInfo, lPeriodNr);

                    // The update rewrites only collection type, due date, currency, sums, status
                    // and reminder data; number, initial date, period, customer, address and
                    // division keep their inserted values.
                    sSql = "CollectionType=" + gsStr2Sql(gsGetXMLSubNodeText(oOpenItem, "CollectionType", ""));

                    dtDueDate = gdtCDate(gsGetXMLSubNodeText(oOpenItem, "DueDate", ""));
                    if (!gbDate(dtDueDate))
                        dtDueDate = oClientInfo.oClientProperties.dtBookingDate;

                    sSql += ",DueDate=" + gsDate2Sql(dtDueDate);

                    // The currency is resolved again with the same rule, giving the same value as
                    // above.
                    sCurrUnit = gsGetXMLSubNodeText(oOpenItem, "CurrUnit", "");
                    if (bIsNullOrEmpty(sCurrUnit))
                        sCurrUnit = gsCurrUnitInternal(oClientInfo, lPeriodNr);

                    sSql += ",CurrUnit=" + gsStr2Sql(sCurrUnit);

                    sSql += ",SumInvoiced=" + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumInvoiced", "")));
                    sSql += ",SumPayed=" + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumPayed", "")));
                    sSql += ",SumCashDiscount=" + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumCashDiscount", "")));
                    sSql += ",SumInvoicedInternal=" + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumInvoicedInternal", "")));
                    sSql += ",SumPayedInternal=" + Str(gcCCur(gsGetXMLSubNodeText(oOpenItem, "SumPayedInternal", "")));
                    sSql += ",Completed=" + glCInt(gsGetXMLSubNodeText(oOpenItem, "Completed", ""));
                    sSql += ",WaitState=" + glCInt(gsGetXMLSubNodeText(oOpenItem, "WaitState", ""));

                    // A level of 0 leaves the stored reminder level and date untouched instead of
                    // clearing them.
                    lBookingID = glCInt(gsGetXMLSubNodeText(oOpenItem, "ReminderLevel", ""));
                    if (lBookingID != 0)
                    {
                        sSql += ",ReminderLevel=" + lBookingID;
                        sSql += ",LastReminderDate=" + gsDate2Sql(gsGetXMLSubNodeText(oOpenItem, "LastReminderDate", ""));
                    }

                    // An update that reports 0 rows is treated as failure.
                    if (glDBUpdate(oClientInfo, "tdOpenItemsDebtMain", sSql, "OpenItemID=" + lOpenItemID) == 0)
                    {
                        oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Aktualisieren des Offenen Posten für Kunde ") + sItemID);
                        return false;
                    }
                }

                // The memo is written for new and existing headers alike, using an empty text when
                // the XML has none.
                gbUpdateMemo(oClientInfo, "tdOpenItemsDebtMain", "MemoText", gsGetXMLSubNodeText(oOpenItem, "MemoText", ""), "OpenItemID=" + lOpenItemID);

                // Sub-items are matched to existing rows in three steps: by booking ID, else by
                // document number, else by amount.
                foreach (XmlNode oSubItem in oOpenItem.selectNodes("SubItem"))
                {
                    // lBookingID now holds the sub-item's booking ID and is also the value
                    // inserted for a new row.
                    lBookingID = glCInt(gsGetXMLSubNodeText(oSubItem, "BookingID", ""));
                    sDocumentNr = gsGetXMLSubNodeText(oSubItem, "DocumentNr", "");

                    // Only rows from this transfer (BookingSource 2) under the same header are
                    // searched; with neither booking ID nor document number there is no direct
                    // match.
                    if (lBookingID != 0)
                        lOpenItemSubID = glGetDBValue(oClientInfo, "OpenItemSubID", "tdOpenItemsDebtSub", "BookingSource=2 AND BookingID=" + lBookingID + " AND OpenItemID=" + lOpenItemID, 0, wfDataSourceClient);
                    else if (bIsNotNullOrEmpty(sDocumentNr))
                        lOpenItemSubID = glGetDBValue(oClientInfo, "OpenItemSubID", "tdOpenItemsDebtSub", "BookingSource=2 AND DocumentNr=" + gsStr2Sql(sDocumentNr) + " AND OpenItemID=" + lOpenItemID, 0, wfDataSourceClient);
                    else
                        lOpenItemSubID = 0;

                    // As a last step, a locally booked row (BookingSource 0 with a booking ID)
                    // with the same invoiced amount is reused.
                    if (lOpenItemSubID == 0)
                    {
                        dAmount = gcCCur(gsGetXMLSubNodeText(oSubItem, "Invoiced", ""));
                        // Only positive amounts are matched this way, so a sub-item invoiced at 0
                        // or less never takes over a local row.
                        if (dAmount > 0m)
                            lOpenItemSubID = glGetDBValue(oClientInfo, "OpenItemSubID", "tdOpenItemsDebtSub", "BookingSource=0 AND BookingID<>0 AND OpenItemID=" + lOpenItemID + " AND Invoiced=" + Str(dAmount), 0, wfDataSourceClient);
                    }

                    // A row found by the amount step is updated in place; since BookingSource is
                    // not in the update list, it stays 0 while its BookingID is replaced.
                    bNewRecord = (lOpenItemSubID == 0);

                    if (bNewRecord)
                    {
                        lOpenItemSubID = glGetNextRecordID(oClientInfo, "tdOpenItemsDebtSub");

                        sIns = "OpenItemSubID, OpenItemID, BookingID, BookingSource";
                        // BookingSource 2 marks inserted sub-items as coming from the transfer, so
                        // the first two matching steps find them next time.
                        sSql = lOpenItemSubID + "," + lOpenItemID + "," + lBookingID + ",2";

                        sDocumentNr = gsGetXMLSubNodeText(oSubItem, "DocumentNr", "");
                        sIns += ",DocumentNr";
                        sSql += "," + gsStr2Sql(sDocumentNr);

                        // dtDueDate is reused here for the document date and then the booking
                        // date; both fall back to the client's booking date.
                        dtDueDate = gdtCDate(gsGetXMLSubNodeText(oSubItem, "DocumentDate", ""));
                        if (!gbDate(dtDueDate))
                            dtDueDate = oClientInfo.oClientProperties.dtBookingDate;

                        sIns += ",DocumentDate";
                        sSql += "," + gsDate2Sql(dtDueDate);

                        dtDueDate = gdtCDate(gsGetXMLSubNodeText(oSubItem, "BookingDate", ""));
                        if (!gbDate(dtDueDate))
                            dtDueDate = oClientInfo.oClientProperties.dtBookingDate;

                        sIns += ",BookingDate";
                        sSql += "," + gsDate2Sql(dtDueDate);


                        sIns += ",Invoiced";
                        sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Invoiced", "")));

                        sIns += ",Payed";
                        sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Payed", "")));

                        sIns += ",CashDiscount";
                        sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "CashDiscount", "")));

                        sIns += ",InvoicedInternal";
                        sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "InvoicedInternal", "")));

                        sIns += ",PayedInternal";
                        sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "PayedInternal", "")));

                        // The external currency is the one resolved for the parent open item, so
                        // all sub-items of one header share it.
                        sIns += ",CurrUnitExternal";
                        sSql += "," + gsStr2Sql(sCurrUnit);

                        // The external amounts repeat the Invoiced and Payed values of the XML,
                        // not separate elements.
                        sIns += ",InvoicedExternal";
                        sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Invoiced", "")));

                        sIns += ",PayedExternal";
                        sSql += "," + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Payed", "")));

                        sSql = "INSERT INTO tdOpenItemsDebtSub(" + sIns + ") VALUES(" + sSql + ")";
                        if (glDBExecute(oClientInfo, sSql) == 0)
                        {
                            oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Einfügen des Offenen Posten Satzes für Kunde ") + sItemID);
                            return false;
                        }
                    }
                    else
                    {
                        // The booking ID is read again from the XML, so a row matched by document
                        // number or amount gets the transferred booking ID, or 0 if none was
                        // given.
                        sSql = "BookingID=" + glCInt(gsGetXMLSubNodeText(oSubItem, "BookingID", ""));

                        sDocumentNr = gsGetXMLSubNodeText(oSubItem, "DocumentNr", "");
                        sSql += ",DocumentNr=" + gsStr2Sql(sDocumentNr);

                        dtDueDate = gdtCDate(gsGetXMLSubNodeText(oSubItem, "DocumentDate", ""));
                        if (!gbDate(dtDueDate))
                            dtDueDate = oClientInfo.oClientProperties.dtBookingDate;

                        sSql += ",DocumentDate=" + gsDate2Sql(dtDueDate);

                        dtDueDate = gdtCDate(gsGetXMLSubNodeText(oSubItem, "BookingDate", ""));
                        if (!gbDate(dtDueDate))
                            dtDueDate = oClientInfo.oClientProperties.dtBookingDate;

                        sSql += ",BookingDate=" + gsDate2Sql(dtDueDate);

                        sSql += ",Invoiced=" + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Invoiced", "")));
                        sSql += ",Payed=" + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Payed", "")));
                        sSql += ",CashDiscount=" + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "CashDiscount", "")));
                        sSql += ",InvoicedInternal=" + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "InvoicedInternal", "")));
                        sSql += ",PayedInternal=" + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "PayedInternal", "")));
                        // As in the insert, the external currency and amounts come from the parent
                        // currency and the plain Invoiced and Payed values.
                        sSql += ",CurrUnitExternal=" + gsStr2Sql(sCurrUnit);
                        sSql += ",InvoicedExternal=" + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Invoiced", "")));
                        sSql += ",PayedExternal=" + Str(gcCCur(gsGetXMLSubNodeText(oSubItem, "Payed", "")));

                        // A failure here stops the remaining sub-items and open items of this
                        // customer.
                        if (glDBUpdate(oClientInfo, "tdOpenItemsDebtSub", sSql, "OpenItemSubID=" + lOpenItemSubID) == 0)
                        {
                            oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Aktualisieren des Offenen Posten Satzes für Kunde ") + sItemID);
                            return false;
                        }
                    }
                }
            }
            // Reached only when every open item and sub-item of the customer was written; a
            // customer whose XML holds no OpenItem elements also succeeds without changes.
            return true;
        }

        #endregion
    }
    #endregion 
}
