/*
 * Runs purchase order reminders as a server process. bGetItemList turns the selected order
 * positions into a list of work items, and bProcessItem is called per item to build, save and
 * optionally print one reminder. Both read the same underscore-separated parameter string: its
 * first part is a semicolon-separated list of order position IDs, the second a printer definition
 * ID, and the third a flag for combining reminders per supplier. With the flag set the items are
 * supplier IDs, otherwise order IDs. The open and close hooks do nothing and report success.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.TalsaLor.PrintServices;
using wfPurchaseOrders = dorrador.TalsaLor.Purchase.Orders;

namespace dorrador.TalsaLor.Purchase.OrderTools
{
    public class OrderReminderProcess : IServerProcess
    {
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            return true;
        }

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            FastString sbItemIDs = new FastString();
            Recordset rs;
            bool bCombineReminders;

            // A parameter string with fewer than three underscore-separated parts throws when
            // index 2 is read.
            string[] vntParams = sParams.Split('_');

            bCombineReminders = DataTypeFunctions.gbCBool(vntParams[2]);
            // The combine choice is stored as the user's preference before the item query runs.
            User.gbSetUserPreference(oClientInfo, "OrderReminder_CombineReminders", bCombineReminders, false, false);

            if (bCombineReminders)
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "distinct po.SupplierID",
                                                   $"{DBTables.tdPurchaseOrderPos} pop INNER JOIN {DBTables.tdPurchaseOrders} po ON pop.OrderID=po.OrderID",
                                                   $"pop.OrderPosID IN ({msGetIDList(vntParams[0])})");
            else
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "distinct OrderID", DBTables.tdPurchaseOrderPos,
                                                   $"OrderPosID IN ({msGetIDList(vntParams[0])})");

            // Items are joined with ';' without a leading separator, e.g. suppliers 4 and 9 give
            // "4;9"; an empty selection yields an empty item list.
            while (!rs.EOF)
            {
                if (sbItemIDs.sString.bIsNotNullOrEmpty())
                    sbItemIDs.bAppend(";");
                sbItemIDs.bAppend(rs[0].sValue);
                rs.MoveNext();
            }

            sItemList = sbItemIDs.sString;
            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            int lBatchID;
            PurchaseOrder oOrder;
            bool bCombineReminders;
            string[] vntParams = sParams.Split('_');

            bCombineReminders = DataTypeFunctions.gbCBool(vntParams[2]);

            if (bCombineReminders)
            {
                Recordset rs;
                string sOrderIDs = "";

                // Only orders of this supplier that contain one of the selected positions are
                // gathered, sorted by order number, and passed as a semicolon-separated ID list to
                // build one reminder covering all of them. If none match, the item counts as done
                // and nothing is created.
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "distinct po.OrderID, po.OrderNumber",
                                                   $"{DBTables.tdPurchaseOrderPos} pop INNER JOIN {DBTables.tdPurchaseOrders} po ON pop.OrderID=po.OrderID",
                                                   $"po.SupplierID={DataTypeFunctions.glCInt(sItemID)} AND pop.OrderPosID IN ({msGetIDList(vntParams[0])})",
                                                   "", "po.OrderNumber");

                while (!rs.EOF)
                {
                    if (sOrderIDs.bIsNotNullOrEmpty())
                        sOrderIDs += ";";
                    sOrderIDs += rs[0].lValue.ToString();
                    rs.MoveNext();
                }

                if (sOrderIDs.bIsNullOrEmpty())
                    return true;

                oOrder = PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, (int)wfPurchaseOrders.PublicEnums.wfEnumPurchaseOrderTypes.Reminder, sOrderIDs, 0, false);
            }
            else
                oOrder = PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, (int)wfPurchaseOrders.PublicEnums.wfEnumPurchaseOrderTypes.Reminder, sItemID);


            // The save result serves as the print batch ID, and 0 means the save did not succeed;
            // either way the item returns true, so the process moves on to the next item.
            lBatchID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, true);
            if (lBatchID == 0)
            {
                // ein Fehler ist aufgetreten
                lBatchID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder);
                return true;
            }
            else
            {
                //wenn kein error
                //Abfragen ob auch gespeichert und gleich gedruckt werden soll
                int lPrinterDefID;

                // A printer definition ID of 0 skips printing; a failed print job only adds an
                // error, and the item still reports success.
                lPrinterDefID = DataTypeFunctions.glCInt(vntParams[1]);
                if (lPrinterDefID != 0)
                {
                    string sTitle = Dictionary.gsTranslate(oClientInfo, "Bestellmahnung") + " " + oOrder.oMember.sProp("OrderNumber") + " " + oOrder.oMember.sProp("Matchcode");
                    if (!ToolFunctions.gbCreatBatchPrint(oClientInfo, lBatchID, lPrinterDefID, sTitle, "Purchase"))
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Hinzufügen der Bestellung zum Druckstapel."));
                }
                return true;
            }
        }

        /// <summary>
        /// Turns a semicolon-separated ID string into a comma-separated list for an SQL IN clause,
        /// e.g. "12;7" becomes "12,7". Each entry passes through glCInt, so only integer text is
        /// inserted.
        /// </summary>
        private static string msGetIDList(string sIDs)
        {
            FastString sb = new FastString();

            foreach (string sID in sIDs.Split(';'))
            {
                if (sb.sString.bIsNotNullOrEmpty())
                    sb.bAppend(",");
                sb.bAppend(DataTypeFunctions.glCInt(sID).ToString());
            }

            return sb.sString;
        }
    }
}
