/*
 * Copies a supplier's open items (payables) from an external accounting interface into the local
 * tables tdOpenItemsCredMain and tdOpenItemsCredSub as a batched server process. bGetItemList
 * picks the suppliers to process. bOpenBatch acquires the two interface objects and a transfer
 * handle and stores them in the shared DynamicObject. bProcessItem reads them back for each
 * supplier ID and inserts or updates the open item header and sub-item rows from the returned XML.
 * bCloseBatch reads the interface and transfer from the same object to close the transfer, so it
 * depends on the properties bOpenBatch stored there.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    public class ReadOpenItemsSupp :
        IServerProcess
    {
        /// <summary>
        /// Ends the batch by handing the transfer object that bOpenBatch stored under "Transfer"
        /// back to the first interface; returns false only when no parameter object was passed.
        /// </summary>
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            AccInterface oInterface;
            object oTransfer;
            if ((oParams == null))
                return false;
            // Interface
            oInterface = (AccInterface)oParams.get_vntProp("Interface", null);
            // Transfer
            oTransfer = oParams.get_vntProp("Transfer", null);
            // The interface is cast from whatever bOpenBatch stored under "Interface", so this
            // call relies on bOpenBatch having succeeded for the same parameter object.
            oInterface.gCloseTransfer(oClientInfo, oTransfer);
            return true;
        }
        
        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            return true;
        }
        
        /// <summary>
        /// Builds the list of supplier IDs for the batch from the filter XML in sParams and returns
        /// them joined by semicolons, ordered by SupplierNumber; each ID later arrives in
        /// bProcessItem as sItemID.
        /// </summary>
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            Recordset oRecordset;
            string sClause = "";
            string sXMLClause;
            string sClauseSupplierGroup;
            string sClauseSupplierGroupTree;
            FastString oString = new FastString();
            // Each entry maps a filter control to a comparison where $1 is replaced by the
            // control's value, giving an inclusive SupplierNumber range; the clause is built from
            // the XML by XmlFunctions.gsBuildClauseFromXML and combined with the rest using AND.
            sXMLClause = "txtSupplierFromExt:SupplierNumber>=\'$1\';txtSupplierToExt:SupplierNumber<=\'$1\'";
            // txtSupplierFromExt
            // txtSupplierToExt
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sXMLClause, sParams));
            // cboSupplierGroup
            sClauseSupplierGroup = XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup", "");
            // Without a supplier group, only the number range (if any) restricts the suppliers.
            if (sClauseSupplierGroup.bIsNotNullOrEmpty())
            {
                // chkSubGroups
                if (XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", "").bIsNullOrEmpty())
                    sClause = DataTools.gsClauseAnd(sClause, "SupplierGroup=" + sClauseSupplierGroup.gs2Sql());
                else
                {
                    // With sub-groups requested, the group's SupplierGroupTree path is looked up
                    // so that every group whose tree path starts with it can be matched by a LIKE
                    // prefix query.
                    sClauseSupplierGroupTree = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + sClauseSupplierGroup.gs2Sql(), "");
                    // If the group has no tree value, the filter falls back to an exact match on
                    // the group, as when sub-groups are not requested.
                    if (sClauseSupplierGroupTree.bIsNotNullOrEmpty())
                        sClause = DataTools.gsClauseAnd(sClause, "SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + (sClauseSupplierGroupTree + "%").gs2Sql() + ")");
                    else
                        sClause = DataTools.gsClauseAnd(sClause, "SupplierGroup=" + sClauseSupplierGroup.gs2Sql());
                }
            }
            // Only SupplierID is selected, so get_Item(0) below reads that column.
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "SupplierID", "tdSuppliers", sClause, "", "SupplierNumber");
            while (!oRecordset.EOF)
            {
                // Every ID is prefixed with ";"; for IDs 5 and 9 the buffer becomes ";5;9".
                oString.bAppend(";" + oRecordset.get_Item(0).sValue);
                oRecordset.MoveNext();
            }
            sItemList = oString.sString;
            // Mid from position 2 removes the leading separator, so ";5;9" becomes "5;9".
            sItemList = StringFunctions.Mid(sItemList, 2);
            return true;
        }
        
        /// <summary>
        /// Prepares the shared state for the batch: both interfaces and a transfer handle are
        /// created for the client's current division and stored in oParams, where bProcessItem and
        /// bCloseBatch read them back.
        /// </summary>
        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            AccInterface oInterface;
            AccInterface2 oInterface2;
            int lDivisionNr;
            object oTransfer;
            int lAppID = 0;
            // The division comes from the client session, so the batch works on the division the
            // user is logged into.
            lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
            // Interface 1
            oInterface = BatchTransfer.moGetInterface(oClientInfo, lDivisionNr, ref lAppID);
            // A missing interface or transfer makes the batch fail to open, and nothing is stored
            // in oParams.
            if ((oInterface == null))
                return false;
            // Interface 2
            oInterface2 = BatchTransfer.moGetInterface2(oClientInfo, lDivisionNr, ref lAppID);
            if ((oInterface2 == null))
                return false;
            // Transfer
            oTransfer = oInterface.goInitTransfer(oClientInfo, lDivisionNr);
            if ((oTransfer == null))
                return false;
            // These property names must match the names read in bCloseBatch and bProcessItem.
            oParams.set_Prop("Interface", oInterface);
            oParams.set_Prop("Interface2", oInterface2);
            oParams.set_Prop("Transfer", oTransfer);
            oParams.set_Prop("TargetApp", lAppID);
            return true;
        }
        
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }
        
        /// <summary>
        /// Reads all open items for one supplier (sItemID is a SupplierID from bGetItemList)
        /// through the second interface and merges them into tdOpenItemsCredMain and
        /// tdOpenItemsCredSub. At the first read, parse, insert or update failure it adds a
        /// translated error to the client's error list and returns false, so any items after the
        /// failing one are left unprocessed.
        /// </summary>
        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            AccInterface2 oInterface;
            object oTransfer;
            string sResXML;
            XmlDocument oXMLData = default(XmlDocument);
            // OpenItem
            string sOpenItemNumber;
            int lOpenItemID;
            string sField;
            string sValues;
            string sNewCurrUnit;
            DateTime dtDate;
            int lPeriod;
            int lEntityPeriod;
            int lItemID;
            int lItemAppID;
            string sCondStmt;
            XmlNode oOpenItemNode;
            XmlNode oBookingNode;
            int lBookingID;
            int lOpenItemSubID;
            string sDocumentNr;
            decimal cInvoiced;
            // Interface 2
            oInterface = (AccInterface2)oParams.get_vntProp("Interface2", null);
            // Transfer
            oTransfer = oParams.get_vntProp("Transfer", null);
            // Both values come from bOpenBatch; if the batch was not opened they are absent and
            // the supplier is reported as not processed.
            if (((oInterface == null) 
                        || (oTransfer == null)))
                return false;
            // Load Items
            sResXML = oInterface.gsXmlGetOpenItemsSupp(oClientInfo, oTransfer, DataTypeFunctions.glCInt(sItemID));
            // An empty answer from the interface is treated as a read error for this supplier.
            if (sResXML.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(0, (Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Offenen Posten für Lieferant ") + sItemID), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }
            oXMLData = new XmlDocument();
            if (!oXMLData.loadXML(sResXML))
            {
                oClientInfo.oErrors.bAdd(0, (Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Offenen Posten für Lieferant ") + sItemID), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }
            // Each OpenItem child of the document root becomes one header row; a document without
            // OpenItem nodes writes nothing and returns true.
            foreach (XmlNode tempLoopVar_oOpenItemNode in oXMLData.documentElement.selectNodes("OpenItem"))
            {
                oOpenItemNode = tempLoopVar_oOpenItemNode;
                sOpenItemNumber = XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "Number", "");
                // Items without a number are stored and matched under "*", so all unnumbered items
                // of one supplier map onto the same header row.
                if (sOpenItemNumber.bIsNullOrEmpty())
                    sOpenItemNumber = "*";
                // Check for an existing item with the same number and supplier
                lOpenItemID = DataMethods.glGetDBValue(oClientInfo, "OpenItemID", "tdOpenItemsCredMain", ("OpenItemNr=" + (DataTools.gsStr2Sql(sOpenItemNumber) + (" AND SupplierID=" + DataTypeFunctions.glCInt(sItemID).ToString()))));
                
                // glGetDBValue yields 0 when no row matches, which is taken to mean a new header
                // row is needed.
                if ((lOpenItemID == 0))
                {
                    // Not existing -> Insert
                    lOpenItemID = RecordID.glGetNextRecordID(oClientInfo, "tdOpenItemsCredMain");
                    // Build
                    sField = "OpenItemID, OpenItemNr, BookingID, BookingSource, DivisionNr";
                    // New headers get BookingID 0 and BookingSource 2, plus the division of the
                    // current session.
                    sValues = lOpenItemID.ToString() + ("," + (DataTools.gsStr2Sql(sOpenItemNumber) + ",0,2," + oClientInfo.oClientProperties.lDivisionNr.ToString()));
                    // InitialDate -> if missing set to bookingdate
                    dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "InitialDate", ""));
                    // An InitialDate that is missing or not a valid date is replaced by the
                    // session's booking date.
                    if ((DataTypeFunctions.gbDate(dtDate) == false))
                        dtDate = oClientInfo.oClientProperties.dtBookingDate;
                    sField = (sField + ",InitialDate");
                    sValues = (sValues + ("," + DataTools.gsDate2Sql(dtDate)));
                    // Period -> compute period if missing
                    lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "Period", ""));
                    // A Period of 0 (missing or non-numeric) is derived from the InitialDate
                    // chosen above, so a missing date yields the booking date's period.
                    if ((lPeriod == 0))
                        lPeriod = Period.glDate2Period(oClientInfo, dtDate);
                    sField = (sField + ",Period");
                    sValues = (sValues + ("," + lPeriod.ToString()));
                    // The period is kept in lEntityPeriod because the internal currency is looked
                    // up for that period.
                    lEntityPeriod = lPeriod;
                    // Supplier and AddressID
                    lItemID = DataTypeFunctions.glCInt(sItemID);
                    sField = (sField + ",SupplierID");
                    sValues = (sValues + ("," + lItemID.ToString()));
                    // The supplier's AddressID is copied from tdSuppliers onto the open item.
                    lItemAppID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", ("SupplierID=" + lItemID.ToString()));
                    sField = (sField + ",AddressID");
                    sValues = (sValues + ("," + lItemAppID.ToString()));
                    // Document Nr
                    sField = (sField + ",DocumentNr");
                    sValues = (sValues + ("," + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "DocumentNr", ""))));
                    // Collection Type
                    sField = (sField + ",CollectionType");
                    sValues = (sValues + ("," + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "CollectionType", ""))));
                    // Due Date
                    dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "DueDate", ""));
                    // The due date falls back to the booking date the same way as the initial
                    // date.
                    if ((DataTypeFunctions.gbDate(dtDate) == false))
                        dtDate = oClientInfo.oClientProperties.dtBookingDate;
                    sField = (sField + ",DueDate");
                    sValues = (sValues + ("," + DataTools.gsDate2Sql(dtDate)));
                    // Cash discount due dates are not part of the transferred XML and are written
                    // as 0.
                    sField = (sField + ",DueDateCashDiscount1" + ",DueDateCashDiscount2");
                    sValues = (sValues + ",0,0");
                    // CurrUnit, internal if missing
                    sNewCurrUnit = XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "CurrUnit", "");
                    // With no currency in the XML, the internal currency valid for the item's
                    // period is used.
                    if (sNewCurrUnit.bIsNullOrEmpty())
                        sNewCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lEntityPeriod);
                    sField = (sField + ",CurrUnit");
                    sValues = (sValues + ("," + DataTools.gsStr2Sql(sNewCurrUnit)));
                    // From here on sOpenItemNumber holds the item's currency unit; the sub-item
                    // loop writes it as CurrUnitExternal. The number itself is no longer needed
                    // because lOpenItemID identifies the row.
                    sOpenItemNumber = sNewCurrUnit;
                    sField = (sField + ",SumInvoiced");
                    // Amounts are converted with gcCCur and written with DataTypeFunctions.Str, so
                    // a missing amount is written as whatever gcCCur returns for an empty string.
                    sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumInvoiced", "")))));
                    sField = (sField + ",SumPayed");
                    sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumPayed", "")))));
                    sField = (sField + ",SumCashDiscount");
                    sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumCashDiscount", "")))));
                    sField = (sField + ",SumInvoicedInternal");
                    sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumInvoicedInternal", "")))));
                    sField = (sField + ",SumPayedInternal");
                    sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumPayedInternal", "")))));
                    sField = (sField + ",Completed");
                    sValues = (sValues + ("," + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "Completed", "")).ToString()));
                    sField = (sField + ",WaitState");
                    sValues = (sValues + ("," + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "WaitState", "")).ToString()));
                    // lItemID is reused here for the reminder level; the reminder columns are only
                    // written when the level is non-zero, so level 0 leaves them at their column
                    // defaults.
                    lItemID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "ReminderLevel", ""));
                    if ((lItemID != 0))
                    {
                        sField = (sField + ",ReminderLevel");
                        sValues = (sValues + ("," + lItemID.ToString()));
                        sField = (sField + ",LastReminderDate");
                        sValues = (sValues + ("," + DataTools.gsDate2Sql(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "LastReminderDate", ""))));
                    }
                    sCondStmt = ("INSERT INTO tdOpenItemsCredMain(" + sField + ") VALUES(" + sValues + ")");
                    // A result of 0 from the insert is treated as failure for the whole supplier.
                    if ((DataMethods2.glDBExecute(oClientInfo, sCondStmt) == 0))
                    {
                        oClientInfo.oErrors.bAdd(0, (Dictionary.gsTranslate(oClientInfo, "Fehler beim Einfügen des Offenen Posten für Lieferant ") + sItemID), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                        return false;
                    }
                }
                else
                {
                    // Existing: always update the item data from the transferred XML
                    dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "InitialDate", ""));
                    if ((DataTypeFunctions.gbDate(dtDate) == false))
                        dtDate = oClientInfo.oClientProperties.dtBookingDate;
                    // We need period for internal currency
                    lPeriod = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "Period", ""));
                    if ((lPeriod == 0))
                        lPeriod = Period.glDate2Period(oClientInfo, dtDate);
                    lEntityPeriod = lPeriod;
                    sNewCurrUnit = XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "CurrUnit", "");
                    if (sNewCurrUnit.bIsNullOrEmpty())
                        sNewCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lEntityPeriod);
                    // As in the insert branch, the currency unit is kept in sOpenItemNumber for
                    // the sub-item rows.
                    sOpenItemNumber = sNewCurrUnit;
                    // Build
                    sCondStmt = ("CollectionType=" + DataTools.gsStr2Sql(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "CollectionType", "")));
                    dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "DueDate", ""));
                    if ((DataTypeFunctions.gbDate(dtDate) == false))
                        dtDate = oClientInfo.oClientProperties.dtBookingDate;
                    sCondStmt = (sCondStmt + (",DueDate=" + DataTools.gsDate2Sql(dtDate)));
                    // The currency is determined again with the same fallback, so it matches the
                    // value already held in sOpenItemNumber.
                    sNewCurrUnit = XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "CurrUnit", "");
                    if (sNewCurrUnit.bIsNullOrEmpty())
                        sNewCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lEntityPeriod);
                    sCondStmt = (sCondStmt + (",CurrUnit=" + DataTools.gsStr2Sql(sNewCurrUnit)));
                    sCondStmt = (sCondStmt + (",SumInvoiced=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumInvoiced", "")))));
                    sCondStmt = (sCondStmt + (",SumPayed=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumPayed", "")))));
                    sCondStmt = (sCondStmt + (",SumCashDiscount=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumCashDiscount", "")))));
                    sCondStmt = (sCondStmt + (",SumInvoicedInternal=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumInvoicedInternal", "")))));
                    sCondStmt = (sCondStmt + (",SumPayedInternal=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "SumPayedInternal", "")))));
                    sCondStmt = (sCondStmt + (",Completed=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "Completed", "")).ToString()));
                    sCondStmt = (sCondStmt + (",WaitState=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "WaitState", "")).ToString()));
                    lItemID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "ReminderLevel", ""));
                    // A reminder level of 0 leaves the stored ReminderLevel and LastReminderDate
                    // unchanged.
                    if ((lItemID != 0))
                    {
                        sCondStmt = (sCondStmt + (",ReminderLevel=" + lItemID.ToString()));
                        sCondStmt = (sCondStmt + (",LastReminderDate=" + DataTools.gsDate2Sql(XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "LastReminderDate", ""))));
                    }
                    // Update data
                    if ((DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemsCredMain", sCondStmt, ("OpenItemID=" + lOpenItemID.ToString())) == 0))
                    {
                        oClientInfo.oErrors.bAdd(0, (Dictionary.gsTranslate(oClientInfo, "Fehler beim Aktualisieren des Offenen Posten für Lieferant ") + sItemID), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                        return false;
                    }
                }
                // The memo is written after both branches, so new and existing headers both
                // receive the MemoText from the XML; lOpenItemID is set in either branch by now.
                DataMethods2.gbUpdateMemo(oClientInfo, "tdOpenItemsCredMain", "MemoText", XmlFunctions.gsGetXMLSubNodeText(oOpenItemNode, "MemoText", ""), ("OpenItemID=" + lOpenItemID.ToString()));
                // SubItems
                foreach (XmlNode tempLoopVar_oBookingNode in oOpenItemNode.selectNodes("SubItem"))
                {
                    oBookingNode = tempLoopVar_oBookingNode;
                    // Sub-items are matched first by BookingID among rows from this source
                    // (BookingSource 2), then by document number, and otherwise count as
                    // unmatched.
                    lBookingID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "BookingID", ""));
                    sDocumentNr = XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "DocumentNr", "");
                    // A BookingID of 0 means the XML carries none, so the document number is used
                    // instead; if that is empty too, no lookup is done.
                    if ((lBookingID != 0))
                        lOpenItemSubID = DataMethods.glGetDBValue(oClientInfo, "OpenItemSubID", "tdOpenItemsCredSub", ("BookingSource=2 AND BookingID=" + (lBookingID + (" AND OpenItemID=" + lOpenItemID.ToString())))
                            );
                    else if (sDocumentNr.bIsNotNullOrEmpty())
                        lOpenItemSubID = DataMethods.glGetDBValue(oClientInfo, "OpenItemSubID", "tdOpenItemsCredSub", ("BookingSource=2 AND DocumentNr=" + (DataTools.gsStr2Sql(sDocumentNr) + (" AND OpenItemID=" + lOpenItemID.ToString())))
                            );
                    else
                        lOpenItemSubID = 0;
                    // An unmatched sub-item may still correspond to a provisional row with
                    // BookingSource 0 and a non-zero BookingID that has the same invoiced amount;
                    // for example, Invoiced 150.00 finds such a row whose Invoiced is 150.00.
                    if ((lOpenItemSubID == 0))
                    {
                        // Check for a provisional SubItem with the same invoiced amount
                        cInvoiced = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Invoiced", ""));
                        // Only positive invoiced amounts are matched this way; zero or negative
                        // amounts always lead to an insert.
                        if ((cInvoiced > 0))
                            lOpenItemSubID = DataMethods.glGetDBValue(oClientInfo, "OpenItemSubID", "tdOpenItemsCredSub", ("BookingSource=0 AND BookingID<>0 AND OpenItemID=" + (lOpenItemID.ToString() + (" AND Invoiced=" + DataTypeFunctions.Str(cInvoiced)))));
                    }
                    // Still 0 after both lookups means a new sub-item row is inserted.
                    if ((lOpenItemSubID == 0))
                    {
                        // Not existing -> Insert
                        lOpenItemSubID = RecordID.glGetNextRecordID(oClientInfo, "tdOpenItemsCredSub");
                        sField = "OpenItemSubID, OpenItemID, BookingID, BookingSource";
                        // New sub-items carry the BookingID from the XML (0 if absent) and
                        // BookingSource 2, so a later transfer can match them by BookingID.
                        sValues = lOpenItemSubID.ToString() + ("," + (lOpenItemID.ToString() + ("," + (lBookingID.ToString() + ",2"))));
                        sDocumentNr = XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "DocumentNr", "");
                        sField = (sField + ",DocumentNr");
                        sValues = (sValues + ("," + DataTools.gsStr2Sql(sDocumentNr)));
                        dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "DocumentDate", ""));
                        // Document and booking dates fall back to the session's booking date when
                        // missing or invalid.
                        if ((DataTypeFunctions.gbDate(dtDate) == false))
                            dtDate = oClientInfo.oClientProperties.dtBookingDate;
                        sField = (sField + ",DocumentDate");
                        sValues = (sValues + ("," + DataTools.gsDate2Sql(dtDate)));
                        dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "BookingDate", ""));
                        if ((DataTypeFunctions.gbDate(dtDate) == false))
                            dtDate = oClientInfo.oClientProperties.dtBookingDate;
                        sField = (sField + ",BookingDate");
                        sValues = (sValues + ("," + DataTools.gsDate2Sql(dtDate)));
                        sField = (sField + ",Invoiced");
                        sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Invoiced", "")))));
                        sField = (sField + ",Payed");
                        sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Payed", "")))));
                        sField = (sField + ",CashDiscount");
                        sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "CashDiscount", "")))));
                        sField = (sField + ",InvoicedInternal");
                        sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "InvoicedInternal", "")))));
                        sField = (sField + ",PayedInternal");
                        sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "PayedInternal", "")))));
                        sField = (sField + ",CurrUnitExternal");
                        // CurrUnitExternal is the header's currency unit determined above, not a
                        // value from the SubItem node.
                        sValues = (sValues + ("," + DataTools.gsStr2Sql(sOpenItemNumber)));
                        sField = (sField + ",InvoicedExternal");
                        // The external amounts repeat the Invoiced and Payed values, so external
                        // and transferred amounts are the same figures in the header's currency.
                        sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Invoiced", "")))));
                        sField = (sField + ",PayedExternal");
                        sValues = (sValues + ("," + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Payed", "")))));
                        sCondStmt = ("INSERT INTO tdOpenItemsCredSub(" + sField + ") VALUES(" + sValues + ")");
                        // A failed sub-item insert stops processing for the supplier and returns
                        // false, leaving later sub-items and items untouched.
                        if ((DataMethods2.glDBExecute(oClientInfo, sCondStmt) == 0))
                        {
                            oClientInfo.oErrors.bAdd(0, (Dictionary.gsTranslate(oClientInfo, "Fehler beim Einfügen des Offenen Posten Satzes für Lieferant ") + sItemID), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                            return false;
                        }
                    }
                    else
                    {
                        // Existing: Update Data
                        sCondStmt = ("BookingID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "BookingID", "")).ToString());
                        sDocumentNr = XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "DocumentNr", "");
                        sCondStmt = (sCondStmt + (",DocumentNr=" + DataTools.gsStr2Sql(sDocumentNr)));
                        dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "DocumentDate", ""));
                        if ((DataTypeFunctions.gbDate(dtDate) == false))
                            dtDate = oClientInfo.oClientProperties.dtBookingDate;
                        sCondStmt = (sCondStmt + (",DocumentDate=" + DataTools.gsDate2Sql(dtDate)));
                        dtDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "BookingDate", ""));
                        if ((DataTypeFunctions.gbDate(dtDate) == false))
                            dtDate = oClientInfo.oClientProperties.dtBookingDate;
                        sCondStmt = (sCondStmt + (",BookingDate=" + DataTools.gsDate2Sql(dtDate)));
                        sCondStmt = (sCondStmt + (",Invoiced=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Invoiced", "")))));
                        sCondStmt = (sCondStmt + (",Payed=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Payed", "")))));
                        sCondStmt = (sCondStmt + (",CashDiscount=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "CashDiscount", "")))));
                        sCondStmt = (sCondStmt + (",InvoicedInternal=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "InvoicedInternal", "")))));
                        sCondStmt = (sCondStmt + (",PayedInternal=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "PayedInternal", "")))));
                        // The same currency and external amount rules as in the insert branch
                        // apply to updated sub-items.
                        sCondStmt = (sCondStmt + (",CurrUnitExternal=" + DataTools.gsStr2Sql(sOpenItemNumber)));
                        sCondStmt = (sCondStmt + (",InvoicedExternal=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Invoiced", "")))));
                        sCondStmt = (sCondStmt + (",PayedExternal=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oBookingNode, "Payed", "")))));
                        // A result of 0 from the sub-item update is treated as failure, as for the
                        // header update.
                        if ((DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemsCredSub", sCondStmt, ("OpenItemSubID=" + lOpenItemSubID.ToString())) == 0))
                        {
                            oClientInfo.oErrors.bAdd(0, (Dictionary.gsTranslate(oClientInfo, "Fehler beim Aktualisieren des Offenen Posten Satzes für Lieferant ") + sItemID), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                            return false;
                        }
                    }
                }
            }
            // Reached only when every header and sub-item of the supplier was written without a
            // reported failure.
            return true;
        }
    }
}
