/*
 * Posts and removes the financial records of a purchase order: transfer-accounting items and
 * creditor open items. Each public method first resolves the order type from the order's OrderType
 * property when none is passed. It returns true at once when the type's lFincancials is 0. Edition
 * checks decide which steps run. Adding creates the transfer item, may stop on the division's FMS
 * settings, and then writes one open item per payment. Deleting removes both kinds of record,
 * while resetting removes only the transfer item. Failures return false, with text added to
 * oClientInfo.oErrors or to the order's Message property.
 */
using dorrador.TalsaLor.OpenItems;
using dorrador.TalsaLor.OpenItems.Accounting; // OpenItem

using dorrador.Sys.Data;                           // ClientInfo, DataMethods

using dorrador.Sys.Tools;                          // DynamicObject, DataTypeFunctions
using static dorrador.Sys.Tools.StringFunctions;   // vbCrlf
using seExtensions = dorrador.Sys.Data.Extensions; // seExtensions.bIsNotNullOrEmpty
using dorrador.Sys.Permissions;                    // Editions
using dorrador.Sys.Main;                           // Dictionary, Errors, Currencies, SysEvents
using SysMain = dorrador.Sys.Main;                 // SystemProperties
using static dorrador.Sys.Data.PublicEnums;               // wfEnumDataSources

namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>
    /// Stateless holder of static methods; every call works only on the ClientInfo, order and type
    /// passed in.
    /// </summary>
    public class PurchaseOrderFinancials
    {

        /// <summary>
        /// Returns true when the type needs no postings, when a settings check ends early, or when
        /// every step succeeds. Returns false at the first failure. With bEditBooking, the order's
        /// existing open items are deleted first and each new one goes through the edit path.
        /// </summary>
        public static bool gbAddPurchaseOrderFinancials(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder,
            bool bEditBooking,
            PurchaseOrderType oType = null)
        {
            // INFO die Kreditoren Buchungen müssen IMMER stattfinden, damit die Kreditoren Abrechnung möglich bleibt

            // Finanzsystem- Buchung ( Wenn das Finanzsystem die Schnittstelle FMS anbietet oder schon KFM Berechtigung hat)
            // Wenn FMS nicht die SChnittstelle ist, dann mit KFM Kreditorenbuchung, wenn es die Berechtigung schon gibt.

            string sMsg = "";

            // Picks the tax key of the tax line with the largest tax base; a strict comparison
            // keeps the first of equal bases. Example: bases 100 (key 1), 250 (key 3) and 250 (key
            // 5) give key 3. With no tax lines the key stays 0.
            int lTaxKey = 0;
            decimal cNetAmount = -999999;
            foreach (PurchaseOrderTax oOrderTax in oPurchaseOrder.Taxes)
            {
                if (oOrderTax.cTaxBase > cNetAmount)
                {
                    lTaxKey = oOrderTax.lTaxKey;
                    cNetAmount = oOrderTax.cTaxBase;
                }
            }


            if (oType == null)
            {
                oType = new PurchaseOrderType();
                // If the order type cannot be loaded, nothing is posted and false is returned.
                if (!oType.gbInit(oClientInfo, oPurchaseOrder.oMember.get_lProp("OrderType", 0))) return false;
            }


            // A zero lFincancials marks a type without financial postings, and the caller gets
            // success.
            if (oType.lFincancials == 0)
            {
                return true;
            }

            // Kreditorenbuchungen
            if (Editions.gbCheckDBEditions(oClientInfo, "WWS1,KFM"))
            {
                // LogDate starts as the order's BookingDate and goes to the before-event with the
                // order. The date read back from this object, possibly changed by a handler, is
                // the one used for the transfer item.
                DynamicObject dynFinParams = new DynamicObject();
                dynFinParams.set_Prop("LogDate", oPurchaseOrder.oMember.get_dtProp("BookingDate", new System.DateTime(0)));
                dynFinParams.set_Prop("Order", oPurchaseOrder);

                Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "AddTransferAccountingItem", "", dynFinParams);

                // Creates the order's transfer item for its division with the event's LogDate. On
                // failure the error text is appended to the order's Message and false is returned.
                if (!OpenItems.TransferAccounting.AccTransfer.gbAddTransferItem(oClientInfo, 2, oPurchaseOrder.lOrderID,
                    dynFinParams.get_dtProp("LogDate", new System.DateTime(0)), oPurchaseOrder.oMember.get_lProp("DivisionNr", 0)))
                {
                    oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") + Dictionary.gsTranslate(oClientInfo, "Fehler bei Fibu-Übergabe:") + vbCrLf() + oClientInfo.oErrors.sErrText() + vbCrLf());
                    return false;
                }
                // After a successful transfer, any errors present in oErrors are still appended to
                // Message, but booking goes on.
                if (oClientInfo.oErrors.lCount() > 0) oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") + Dictionary.gsTranslate(oClientInfo, "Fehler bei Fibu-Übergabe:") + vbCrLf() + oClientInfo.oErrors.sErrText() + vbCrLf());
            }

            if (Editions.gbCheckDBEditions(oClientInfo, "FMS,KFM2"))
            {
                // Reads the division's transfer application setting. When it equals 7 the method
                // ends with true and no open items are written.
                int lTransferAccountingSystem = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='Application' AND DivisionNr=" + oPurchaseOrder.oMember.get_lProp("DivisionNr", 0), 0, wfEnumDataSources.wfDataSourceSystem);
                if (lTransferAccountingSystem == 7) return true;

                // When the override switch is missing or false, the method ends with true here. So
                // under this edition check, open items are written only if
                // CreateOpenItemsWithoutFMSTransfer is set for the division.
                bool bCreditSettingsOverride = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='CreateOpenItemsWithoutFMSTransfer' AND DivisionNr=" + oPurchaseOrder.oMember.get_lProp("DivisionNr", 0), false, wfEnumDataSources.wfDataSourceSystem);
                if (!bCreditSettingsOverride) return true; // bei FMS2 System immer die Buchungen übernehmen, außer es ist ein externes Prog oder der Schalter explizit auf true gesetzt ist
            }

            // btest, wenn Force OpenItems existiert ... Buchungen machen, not KFM
            bool bForceOpenItems = SysMain.GeneralProperties.gbGetGeneralProperty(oClientInfo, "Sales_ForceOpenItems", false);

            // Open items are written when the edition check passes or the general property
            // Sales_ForceOpenItems is true.
            if (Editions.gbCheckDBEditions(oClientInfo, "KFM,WWS16") || bForceOpenItems)
            {
                if (bEditBooking)
                {
                    // In edit mode the order's existing open items are removed first, so the loop
                    // below replaces them. A failure stores any message in oErrors and aborts.
                    if (!OICredAccounting.gbDeleteOpenItem(oClientInfo, oPurchaseOrder.lOrderID, true, ref sMsg))
                    {
                        if (seExtensions.bIsNotNullOrEmpty(sMsg)) oClientInfo.oErrors.bAdd(1, sMsg);
                        return false;
                    }
                }

                // Counts payments already handled and drives the number suffix added to the open
                // item number.
                int lCount = 0;
                OpenItem oOpenItem;
                // One open item is built per payment. An order without payments writes none and
                // still returns true.
                foreach (PurchaseOrderPayment Payment in oPurchaseOrder.Payments)
                {
                    oOpenItem = new OpenItem();
                    // OpenItem.sOpenItemNr wird in der if Anweisung überschrieben
                    oOpenItem.sOpenItemNr = oPurchaseOrder.oMember.get_sProp("OrderNumber", "");
                    oOpenItem.lBookingID = oPurchaseOrder.lOrderID;
                    oOpenItem.dtBookingDate = oPurchaseOrder.oMember.get_dtProp("BookingDate", new System.DateTime(0));
                    oOpenItem.lDivisionNr = oPurchaseOrder.oMember.get_lProp("DivisionNr", 0);
                    oOpenItem.lPeriod = oPurchaseOrder.oMember.get_lProp("BookingPeriod", 0);
                    oOpenItem.dtInitialDate = Payment.oMember.get_dtProp("ValutaDate", new System.DateTime(0));
                    // If the payment has no valid ValutaDate, the booking date becomes the start
                    // date for all due dates.
                    if (!DataTypeFunctions.gbDate(oOpenItem.dtInitialDate)) oOpenItem.dtInitialDate = oOpenItem.dtBookingDate;

                    // house account or cash desk (override)
                    if (oPurchaseOrder.oMember.get_lProp("InvoiceFrom", 0) != 0)
                    {
                        // A non-zero InvoiceFrom replaces the supplier as account, and its address
                        // comes from tdSuppliers.
                        oOpenItem.lAccountID = oPurchaseOrder.oMember.get_lProp("InvoiceFrom", 0);
                        oOpenItem.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", "SupplierID=" + oOpenItem.lAccountID, 0, wfEnumDataSources.wfDataSourceSystem);
                    }

                    // Without an InvoiceFrom account, the order's SupplierID is used and its
                    // address is looked up the same way.
                    if (oOpenItem.lAccountID == 0)
                    {
                        oOpenItem.lAccountID = oPurchaseOrder.oMember.get_lProp("SupplierID", 0);
                        oOpenItem.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", "SupplierID=" + oOpenItem.lAccountID, 0, wfEnumDataSources.wfDataSourceSystem);
                    }

                    oOpenItem.sDocumentNr = oPurchaseOrder.oMember.get_sProp("OrderNumber", "");
                    oOpenItem.dtDocumentDate = oOpenItem.dtBookingDate;
                    oOpenItem.lPaymentCondition = Payment.oMember.get_lProp("PaymentCondition", 0);
                    oOpenItem.sCollectionType = Payment.oMember.get_sProp("CollectionType", "");
                    oOpenItem.lPaymentTarget = Payment.oMember.get_lProp("PaymentTarget", 0);
                    oOpenItem.lCashDiscountDuration1 = Payment.oMember.get_lProp("CashDiscountDuration1", 0);
                    oOpenItem.lCashDiscountDuration2 = Payment.oMember.get_lProp("CashDiscountDuration2", 0);
                    oOpenItem.cCashDiscountPercentage1 = Payment.oMember.get_cProp("CashDiscountPercent1", 0);
                    oOpenItem.cCashDiscountPercentage2 = Payment.oMember.get_cProp("CashDiscountPercent2", 0);

                    // Each due date is the initial date plus a number of days. Example: initial
                    // date 1 March with PaymentTarget 30 gives 31 March; with
                    // CashDiscountDuration1 10 it gives 11 March.
                    oOpenItem.dtDueDate = DataTypeFunctions.DateAdd("d", oOpenItem.lPaymentTarget, oOpenItem.dtInitialDate);
                    oOpenItem.dtDueDateCashDiscount1 = DataTypeFunctions.DateAdd("d", oOpenItem.lCashDiscountDuration1, oOpenItem.dtInitialDate);
                    oOpenItem.dtDueDateCashDiscount2 = DataTypeFunctions.DateAdd("d", oOpenItem.lCashDiscountDuration2, oOpenItem.dtInitialDate);

                    oOpenItem.lRepresentativeID = oPurchaseOrder.oMember.get_lProp("RepresentativeID", 0);

                    oOpenItem.sCurrUnit = oPurchaseOrder.oMember.get_sProp("CurrUnit", "");
                    oOpenItem.cInvoice = Payment.oMember.get_cProp("PaymentSum", 0);
                    // The internal amount is the payment sum converted from the order's currency
                    // at the booking date, using the order's CurrRate.
                    oOpenItem.cInvoiceInternal = SysMain.Currencies.gcCurrConvert(oClientInfo, oOpenItem.cInvoice, oOpenItem.dtBookingDate, oOpenItem.sCurrUnit, oPurchaseOrder.oMember.get_dProp("CurrRate", 0), "", 0, true);

                    oOpenItem.sMemo = "";

                    oOpenItem.sCreditCard = Payment.oMember.get_sProp("CreditCard", "");
                    oOpenItem.sCreditCardNumber = Payment.oMember.get_sProp("CreditCardNumber", "");
                    oOpenItem.lCreditCardValidTo = Payment.oMember.get_lProp("CreditCardValidTo", 0);
                    oOpenItem.sCreditCardPermission = Payment.oMember.get_sProp("CreditCardPermission", "");
                    oOpenItem.sCreditCardHolder = Payment.oMember.get_sProp("CreditCardHolder", "");

                    // All open items of the order get the single tax key chosen before the loop.
                    oOpenItem.lTaxKey = lTaxKey;

                    int lReferenceBookingID = 0;
                    // A positive lFincancials negates both amounts, for example 119.00 becomes
                    // -119.00. If ReferenceOrderID is set, the item takes the referenced order's
                    // number.
                    if (oType.lFincancials > 0)
                    {
                        oOpenItem.cInvoice = -oOpenItem.cInvoice;
                        oOpenItem.cInvoiceInternal = -oOpenItem.cInvoiceInternal;

                        lReferenceBookingID = oPurchaseOrder.oMember.get_lProp("ReferenceOrderID", 0);
                        if (lReferenceBookingID > 0)
                        {
                            oOpenItem.sOpenItemNr = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + lReferenceBookingID, "", wfEnumDataSources.wfDataSourceSystem);
                            // When the referenced order has no number, the item falls back to its
                            // own order number and the reference is dropped, so it is added as a
                            // new item.
                            if (seExtensions.bIsNullOrEmpty(oOpenItem.sOpenItemNr))
                            {
                                oOpenItem.sOpenItemNr = oPurchaseOrder.oMember.get_sProp("OrderNumber", "");
                                lReferenceBookingID = 0;
                            }
                        }
                    }

                    // The cash-discountable share is proportional to this payment and is skipped
                    // when the gross sum is 0, which avoids dividing by zero. Example: invoice
                    // -119, discountable 100 and gross 119 give -100.
                    if (oPurchaseOrder.oMember.get_cProp("OrderSumGross", 0) != 0)
                    {
                        oOpenItem.lHasSumCashDiscountable = -1;
                        oOpenItem.cSumInvoicedCashDiscountable = oOpenItem.cInvoice * oPurchaseOrder.oMember.get_cProp("OrderSumCashDiscountable", 0) / oPurchaseOrder.oMember.get_cProp("OrderSumGross", 0);
                    }

                    // Rechnungsnummer von Lieferantenreferenz überschreiben
                    if (seExtensions.bIsNotNullOrEmpty(oPurchaseOrder.oMember.get_sProp("ReferenceOrderNumber", ""))) oOpenItem.sOpenItemNr = oPurchaseOrder.oMember.get_sProp("ReferenceOrderNumber", "");

                    // wenn mehrere Payment, dann Nummer hochzählen
                    if (lCount > 0) oOpenItem.sOpenItemNr = oOpenItem.sOpenItemNr + "." + lCount;
                    // The counter is raised after the suffix is applied. The first payment keeps
                    // the plain number (a ReferenceOrderNumber replaces it), the second gets ".1"
                    // and the third ".2".
                    lCount++;

                    // Handlers of the AddOpenItem before-event receive the item, reference, order,
                    // payment and type. The Reference value is read back afterwards, so a handler
                    // can set or clear it.
                    DynamicObject oParams = new DynamicObject();
                    oParams.set_Prop("OpenItem", oOpenItem);
                    oParams.set_Prop("Reference", lReferenceBookingID);
                    oParams.set_Prop("Order", oPurchaseOrder);
                    oParams.set_Prop("Payment", Payment);
                    oParams.set_Prop("OrderType", oType);

                    Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, nameof(PurchaseOrderFinancials), "AddOpenItem", "", oParams);

                    lReferenceBookingID = oParams.get_lProp("Reference", 0);

                    bool bSuccess;
                    // A reference or edit mode sends the item through the edit path with the
                    // reference ID; otherwise it is added as new.
                    if (lReferenceBookingID > 0 || bEditBooking)
                        bSuccess = OICredAccounting.gbAddEditOpenItem(oClientInfo, oOpenItem, lReferenceBookingID, ref sMsg);
                    else
                        bSuccess = OICredAccounting.gbAddNewOpenItem(oClientInfo, oOpenItem, ref sMsg);

                    // A failed write stores any message in oErrors and stops the loop. Items
                    // written for earlier payments are not undone here.
                    if (!bSuccess)
                    {
                        if (seExtensions.bIsNotNullOrEmpty(sMsg)) oClientInfo.oErrors.bAdd(1, sMsg);
                        return false;
                    }
                }
            }


            return true;
        }


        /// <summary>
        /// Removes the order's transfer item and then its open items, under the same type and
        /// edition rules as posting. Unlike posting, it does not check the division's FMS settings.
        /// It stops with false at the first failure.
        /// </summary>
        public static bool gbDeletePurchaseOrderFinancials(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder,
            PurchaseOrderType oType = null)
        {
            string sMsg = "";

            if (oType == null)
            {
                oType = new PurchaseOrderType();
                if (!oType.gbInit(oClientInfo, oPurchaseOrder.oMember.get_lProp("OrderType", 0))) return false;
            }


            if (oType.lFincancials == 0)
            {
                return true;
            }


            if (Editions.gbCheckDBEditions(oClientInfo, "WWS1,KFM"))
            {
                // A failed transfer-item delete returns false without touching sMsg or oErrors
                // here.
                if (!OpenItems.TransferAccounting.AccTransfer.gbDeleteTransferItem(oClientInfo, 2, oPurchaseOrder.lOrderID)) return false;
            }


            // Kreditorenbuchungen
            // btest, wenn Force OpenItems existiert ... Buchungen machen, not KFM
            bool bForceOpenItems = SysMain.GeneralProperties.gbGetGeneralProperty(oClientInfo, "Sales_ForceOpenItems", false);

            if (Editions.gbCheckDBEditions(oClientInfo, "KFM,WWS16") || bForceOpenItems)
            {
                // The open items are deleted with the same call used before re-posting in edit
                // mode.
                if (!OICredAccounting.gbDeleteOpenItem(oClientInfo, oPurchaseOrder.lOrderID, true, ref sMsg))
                {
                    if (seExtensions.bIsNotNullOrEmpty(sMsg)) oClientInfo.oErrors.bAdd(1, sMsg);
                    return false;
                }
            }



            return true;
        }


        /// <summary>
        /// Removes only the transfer item and leaves the order's open items in place. The type
        /// check and its early return work as in the other two methods.
        /// </summary>
        public static bool gbResetPurchaseOrderFinancials(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder,
            PurchaseOrderType oType = null)
        {
            if (oType == null)
            {
                oType = new PurchaseOrderType();
                if (!oType.gbInit(oClientInfo, oPurchaseOrder.oMember.get_lProp("OrderType", 0))) return false;
            }


            if (oType.lFincancials == 0)
            {
                return true;
            }


            // Finanzsystem- Buchung ( Wenn das Finanzsystem die Schnittstelle FMS anbietet oder schon KFM Berechtigung hat)
            // Wenn FMS nicht die SChnittstelle ist, dann mit KFM Kreditorenbuchung, wenn es die Berechtigung schon gibt.


            // Kreditorenbuchungen
            if (Editions.gbCheckDBEditions(oClientInfo, "WWS1,KFM"))
            {
                if (!OpenItems.TransferAccounting.AccTransfer.gbDeleteTransferItem(oClientInfo, 2, oPurchaseOrder.lOrderID)) return false;
            }


            return true;
        }


    }


}
