/*
 * Saves, deletes and resets purchase orders kept as a dynamic property bag (oMember) with
 * collections of positions, variants, taxes and payments. glSavePurchaseOrder backs up identity
 * fields, recalculates, raises before-events, opens a transaction and writes the header. A draft
 * is then parked as XML, while a final save validates and books each position's state, stock and
 * planning, plus taxes, payments, statistics and financials, through the private helpers. Most
 * failures after the transaction starts roll back and call mRestoreOrderValues.
 * gbDeletePurchaseOrder reverses every position before deleting rows, and gbResetOrder returns a
 * processed order to state 1.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;

namespace dorrador.TalsaLor.Purchase.Orders
{
/// <summary>
/// Holds only static methods and no fields of its own. All working state travels in the ClientInfo
/// (connection, error list, session cache, client properties) and in the order's oMember bag,
/// including the Backup_ and tmp properties that these methods write and read across calls.
/// </summary>
public class PurchaseOrderMethodsT
{

    /// <summary>
    /// Returns the order ID when the transaction commits and 0 on any refusal, validation failure
    /// or failed commit; exceptions are rethrown after rollback. With bFinal false the header is
    /// written and the positions are parked in TmpXmlOrder as a draft. With bFinal true positions,
    /// stock, planning, taxes, payments, statistics and financials are booked, and the order
    /// reaches state 1. Reasons for refusal are appended to the order's Message property, so
    /// callers should read it whenever 0 comes back.
    /// </summary>
    public static Int32 glSavePurchaseOrder(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, Boolean bFinal = false)
    {
        try
        {

            // If the order was loaded with any child collection suppressed, or with only one
            // position, it is refused before anything changes. The save paths below delete and
            // rewrite taxes, payments, addresses and attributes from what is in memory. When no
            // options object is stored, the check is skipped and the order counts as fully loaded.
            PurchaseOrderLoadOptions oOptions = (PurchaseOrderLoadOptions)(oPurchaseOrder.oMember.get_oProp("LoadOptionsObject", null));
            if ((oOptions != null))
            {
                // The double negation makes the condition true as soon as any single bNo* flag is
                // set or bOnlyOnePos is set. For example, bNoTaxes true with all others false
                // gives !(false) = true and blocks the save.
                if ((!(!oOptions.bNoAdditionalAddresses 
                            && !oOptions.bNoAttributes 
                            && !oOptions.bNoPayments 
                            && !oOptions.bNoPosAttributes 
                            && !oOptions.bNoTaxes 
                            && !oOptions.bNoVariants)
                            || oOptions.bOnlyOnePos))
                {
                    // The translated refusal is placed both in the client error list and in
                    // Message. Here Message is overwritten rather than appended, unlike most other
                    // paths.
                    String sErr = Dictionary.gsTranslate(oClientInfo,
                        "Das Objekt wurde eingeschränkt geladen und kann daher nicht gespeichert werden.");
                    oClientInfo.oErrors.bAdd(sErr); oPurchaseOrder.oMember.set_Prop("Message", sErr);
                    return 0;
                }
            }

            // The order type supplies the switches used throughout: bSetCompleted, lStateOutput,
            // lWarehouseStock, lPlanningOperation, lRevenueStat, lQuantityStat, lFincancials and
            // bIsOffer. If it cannot be initialised, the save stops with 0 before any backup or
            // transaction.
            PurchaseOrderType oType = new PurchaseOrderType();
            if (!(oType.gbInit(oClientInfo, oPurchaseOrder.oMember.get_lProp("OrderType", 0))))
                return 0;

            // Types flagged bSetCompleted mark the whole order completed with -1, the value used
            // as true here. mbSavePositionState and mbSavePositionPlanning later read
            // OrderCompleted to force completion on main positions and to suppress planning
            // entries.
            if ((oType.bSetCompleted))
                oPurchaseOrder.oMember.set_Prop("OrderCompleted", -1);

            // This first read decides whether variants are refreshed. The ID is read again after
            // the Save before-events, because handlers receive the order object and run before the
            // new-or-existing decision is made.
            Int32 lOrderID = oPurchaseOrder.oMember.get_lProp("OrderID", 0);

            if (bFinal)
            {
                // The type-per-division rule is checked only on final saves.
                // mbCheckOrderTypeDivision may also move DivisionNr to a target division as a side
                // effect, which happens before the backup is taken.
                if (!(mbCheckOrderTypeDivision(oClientInfo, oPurchaseOrder)))
                {
                    String sErr = Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht verarbeitet werden!");
                    sErr = sErr + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Diese Belegart ist in dieser Betriebsstätte nicht zugelassen.");
                    oClientInfo.oErrors.bAdd(0, sErr, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                    oPurchaseOrder.oMember.set_Prop("Message", sErr);
                    return 0;
                }
            }

            // The backup must be taken before anything changes OrderID, OrderState, StockSessionID
            // or the position IDs. Every later rollback path relies on mRestoreOrderValues copying
            // exactly these values back.
            mBackupOrderValues(oClientInfo, oPurchaseOrder);

            // Variant data is refreshed for new orders and for final saves. A draft save of an
            // existing order keeps its variants as they were edited.
            if (bFinal || lOrderID == 0)
                PurchaseOrderMethods.gbRefreshVariants(oClientInfo, oPurchaseOrder);

            // Totals are recalculated before the first event so that handlers see current sums.
            // They are recalculated again later if the currency rate is refreshed.
            PurchaseOrderMethods.gbRecalcOrder(oClientInfo, oPurchaseOrder);

            // Before-Ereignis
            Boolean bRes = true;
            String sMsg = "";
            
            // SaveStart is raised before the transaction opens, and bFinal is passed as an integer
            // converted to text. A handler can veto the save by returning false, and can add text
            // through sMsg.
            bRes = SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "SaveStart", 
            DataTypeFunctions.gsCStr(DataTypeFunctions.glCInt(bFinal)), oPurchaseOrder, ref sMsg);
            // This merge pattern recurs after every event: sMsg is appended to Message with a
            // single space separator only when Message already has text. For example, Message "A"
            // and sMsg "B" give "A B", and an empty Message gives just "B".
            if (sMsg.bIsNotNullOrEmpty())
            {
                if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
            }
            // A veto from SaveStart returns 0 without a rollback or restore, since no transaction
            // has been opened yet.
            if (!bRes)
                return 0;

            // Transaction
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);


            // Before-Ereignis
            sMsg = "";
            // The Save before-event is raised after gbBeginTrans, so it runs inside the
            // transaction that every later write uses.
            bRes = SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "Save", 
            Convert.ToString(DataTypeFunctions.glCInt(bFinal)), oPurchaseOrder, ref sMsg);
            if (sMsg.bIsNotNullOrEmpty())
            {
                if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
                // sMsg is cleared after its text has been merged. Without this, the Save message
                // would be appended a second time by the SaveFinal handling below.
                sMsg = ""; //->again-event
            }
            // SaveFinal is raised only when Save accepted and the save is final. Its message text
            // is merged either in the refusal block or just after it.
            if (bRes && bFinal)
                bRes = SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "SaveFinal", "", oPurchaseOrder, 
                 ref sMsg);
            if (!bRes)
            {
                // On any before-event veto the transaction is rolled back, the identity fields are
                // restored, and the message is recorded. A SaveError after-event then receives a
                // small object carrying Order, Msg and Final, so listeners can react to the failed
                // save.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                mRestoreOrderValues(oClientInfo, oPurchaseOrder);
                oClientInfo.oErrors.bAdd(0, sMsg, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
                // Error-Event
                DynamicObject oInfo = new DynamicObject();
                oInfo.set_Prop("Order", oPurchaseOrder);
                oInfo.set_Prop("Msg", sMsg);
                oInfo.set_Prop("Final", bFinal);
                // SaveError is raised after the rollback, so anything its handlers do is outside
                // the rolled-back transaction. Its return value is not checked.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "SaveError", "", oInfo);
                return 0;
            }
            // When the events accepted but left text, it is merged into Message and sMsg is
            // cleared, so the variable starts empty for the next use.
            if (sMsg.bIsNotNullOrEmpty())
            {
                if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
                sMsg = "";
            }

            // The ID is re-read because a Save handler may have set OrderID. From here on,
            // lOrderID == 0 is what selects the new-order paths.
            lOrderID = oPurchaseOrder.oMember.get_lProp("OrderID", 0);

            // Berechtigung prüfen
            if (bFinal && lOrderID != 0)
            {
                // The write-permission check runs only on final saves of existing orders. On
                // denial it rolls back without calling mRestoreOrderValues and overwrites Message
                // instead of appending to it.
                if (!EntityPermissions.gbGetEntityWritePermission(oClientInfo, "PurchaseOrders", lOrderID, ""))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    sMsg = Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht verarbeitet werden!");
                    sMsg = sMsg + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, diesen Datensatz zu schreiben.");
                    oClientInfo.oErrors.bAdd(0, sMsg, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                    oPurchaseOrder.oMember.set_Prop("Message", sMsg);
                    return 0;
                }
            }
            
            // orderID
            Int32 lNewOrderID;
            // A new order gets its ID from RecordID before the header INSERT, and the ID is stored
            // in oMember so the insert expression picks it up. lOrderID stays 0, so the later
            // branches still treat the order as new, while lNewOrderID addresses the row that was
            // just written.
            if (lOrderID == 0)
            {
                // IDs come from RecordID rather than from a database identity column. The same
                // allocator supplies position, main-position, planning and history IDs further
                // down.
                lNewOrderID = RecordID.glGetNextRecordID(oClientInfo, "tdPurchaseOrders");
                oPurchaseOrder.oMember.set_Prop("OrderID", lNewOrderID);
            }
            else
                lNewOrderID = lOrderID;

            // language
            if (oPurchaseOrder.oMember.get_sProp("Language", "").bIsNullOrEmpty())
                oPurchaseOrder.oMember.set_Prop("Language", oClientInfo.oClientProperties.sCurrentLanguage);

            PurchaseOrderMethods.gbSetProductProductsMandatory(oClientInfo, oPurchaseOrder);

            // bookingdate, ordate
            System.DateTime dtBookingDate = oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue);
            // Date defaulting: a missing OrderDate takes BookingDate, or the client's booking date
            // when BookingDate is also missing. A missing BookingDate then copies OrderDate. For
            // example, when both are empty, both end up with the client's booking date.
            if (!(DataTypeFunctions.gbDate(oPurchaseOrder.oMember.get_dtProp("OrderDate", System.DateTime.MinValue))))
            {
                if (DataTypeFunctions.gbDate(dtBookingDate))
                    oPurchaseOrder.oMember.set_Prop("OrderDate", dtBookingDate);
                else
                    oPurchaseOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
            }
            // This runs after OrderDate has been defaulted, so it always copies a valid date when
            // OrderDate could be filled.
            if (!(DataTypeFunctions.gbDate(dtBookingDate)))
                oPurchaseOrder.oMember.set_Prop("BookingDate", oPurchaseOrder.oMember.get_dtProp("OrderDate", System.DateTime.MinValue));

            // period
            oPurchaseOrder.oMember.set_Prop("BookingPeriod", Period.glDate2Period(oClientInfo, dtBookingDate));

            // On final saves the header DeliveryDate can be derived from the positions. The
            // general property PurchaseOrderDeliveryDateOrigin chooses the rule, and its default
            // of 0 leaves the header unchanged.
            if (bFinal)
            {
                Int32 lDeliveryDateOrigin = 0;
                System.DateTime dtMaxDeliveryDate = System.DateTime.MinValue;

                // The property value selects the rule: 1 takes the latest position date, 2 the
                // earliest, and 3 the booking date. Any other value keeps whatever DeliveryDate
                // the header already has.
                lDeliveryDateOrigin = GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseOrderDeliveryDateOrigin", null, 0, 0);

                switch (lDeliveryDateOrigin)
                {
                    // MinValue serves as the start and as "none". Positions without a date read as
                    // MinValue and never win a maximum.
                    case 1: //max-date
                        foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
                        {
                            if (oPos.oMember.get_dtProp("DeliveryDate", System.DateTime.MinValue) > dtMaxDeliveryDate)
                                dtMaxDeliveryDate = oPos.oMember.get_dtProp("DeliveryDate", System.DateTime.MinValue);
                        }
                        break;
                    // For the minimum, MinValue in dtMaxDeliveryDate means nothing has been taken
                    // yet, so the first position's date is accepted unconditionally. A later
                    // position with a smaller real date replaces it, as does any position seen
                    // while the value is still MinValue.
                    case 2: //min-date
                        foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
                        {
                            if (oPos.oMember.get_dtProp("DeliveryDate", System.DateTime.MinValue) < dtMaxDeliveryDate
                                            || dtMaxDeliveryDate == System.DateTime.MinValue)
                                dtMaxDeliveryDate = oPos.oMember.get_dtProp("DeliveryDate", System.DateTime.MinValue);
                        }
                        break;
                    // The booking date used here was already defaulted above.
                    case 3: //bookingdate
                        dtMaxDeliveryDate = oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue);
                        break;
                    default:
                        break;
                }

                // The header is overwritten only when a rule produced a real date. For example,
                // with rule 1 and no position dates, the header keeps its old DeliveryDate.
                if (dtMaxDeliveryDate != System.DateTime.MinValue)
                {
                    oPurchaseOrder.oMember.set_Prop("DeliveryDate", dtMaxDeliveryDate);
                }
            }

            // refresh currrate
            Boolean bRefreshCurrRate = false;
            // The currency rate is refreshed either always, when OrdersRefreshCurrRateAlways is
            // set, or on a final save whose CurrRate is still 0.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrdersRefreshCurrRateAlways", false, 0, 0))
                bRefreshCurrRate = true;
            // A rate of 0 is treated as "not yet set". mbValidateOrder refuses a final save with
            // rate 0 if the currency needs a rate.
            if (bFinal && oPurchaseOrder.oMember.get_dProp("CurrRate", 0.0) == 0)
                bRefreshCurrRate = true;
            if (bRefreshCurrRate)
            {
                // The refresh is dropped when Currencies reports that no rate is needed for this
                // currency unit and booking period.
                if (!(Currencies.gbRateNeeded(oClientInfo, oPurchaseOrder.oMember.get_sProp("CurrUnit", ""), oPurchaseOrder.oMember.get_lProp("BookingPeriod", 0))))
                    bRefreshCurrRate = false;
            }
            if (bRefreshCurrRate)
            {
                // The rate is taken for the booking date, and the order is recalculated because
                // the amounts depend on it.
                oPurchaseOrder.oMember.set_Prop("CurrRate", Currencies.gdCurrRate(oClientInfo, oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue), oPurchaseOrder.oMember.get_sProp("CurrUnit", ""), true));

                PurchaseOrderMethods.gbRecalcOrder(oClientInfo, oPurchaseOrder);
            }

            // beleg erledigt wenn Beleg- und Lieferadress unterschiedlich
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrders_SetDiffShipmentOrderCompleted", false, 0, 0))
            {
                // When the general property is on and the shipping address has both a name and a
                // city that differ from the order's own name or city, OrderCompleted1 is set. For
                // example, Name1 "X" and SAName1 "Y" with SACity filled sets it.
                // mbSavePositionState later turns this into Completed1 on the main positions.
                if (oPurchaseOrder.oMember.get_sProp("SAName1", "").bIsNotNullOrEmpty()
                    && oPurchaseOrder.oMember.get_sProp("SACity", "").bIsNotNullOrEmpty()
                    && (oPurchaseOrder.oMember.get_sProp("Name1", "") != oPurchaseOrder.oMember.get_sProp("SAName1", "")
                        || oPurchaseOrder.oMember.get_sProp("City", "") != oPurchaseOrder.oMember.get_sProp("SACity", "")))
                {
                    oPurchaseOrder.oMember.set_Prop("OrderCompleted1", true);
                }
            }

            // order state
            Int32 lOldOrderState = oPurchaseOrder.oMember.get_lProp("OrderState", 0);

            // For new orders, sFields and sValues receive a column list and a value list from the
            // insert builder. For existing orders, sValues becomes the SET list of an UPDATE and
            // always starts with a DivisionNr assignment.
            String sFields = "";
            String sValues = "";

            // New-order branch: the header row is inserted, with DivisionNr, number, state and
            // creation stamps filled in first.
            if (lOrderID == 0)
            {
                // new order

                if (oPurchaseOrder.oMember.get_lProp("DivisionNr", 0) == 0)
                    oPurchaseOrder.oMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);

                // A final new order gets its real number from gsGetOrderNumber and state 1 at
                // once. MainReferenceNumber defaults to that number when empty.
                if (bFinal)
                {
                    // The number is drawn inside the transaction, so a later rollback also covers
                    // whatever gsGetOrderNumber wrote.
                    oPurchaseOrder.oMember.set_Prop("OrderNumber", PurchaseOrderMethods2.gsGetOrderNumber(oClientInfo, oPurchaseOrder));

                    oPurchaseOrder.oMember.set_Prop("OrderState", 1); // bestätigt

                    if (oPurchaseOrder.oMember.get_sProp("MainReferenceNumber", "").bIsNullOrEmpty())
                        oPurchaseOrder.oMember.set_Prop("MainReferenceNumber", oPurchaseOrder.oMember.get_sProp("OrderNumber", ""));
                }
                else
                    oPurchaseOrder.oMember.set_Prop("OrderNumber", oPurchaseOrder.oMember.get_sProp("OrderTypeInitials", "") + "*" + Dictionary.gsTranslate(oClientInfo, "neu") + "*");

                // Creation stamps are set only on insert. Updates set ChangeDate and ChangeUser
                // instead.
                oPurchaseOrder.oMember.set_Prop("CreationDate", DateTime.Now);
                oPurchaseOrder.oMember.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                // Two transfer fields are forced to null on every new order, so a copied order
                // never starts out looking already transferred.
                oPurchaseOrder.oMember.set_Prop("DATEVInvoice", null);
                oPurchaseOrder.oMember.set_Prop("DATEVTransferDate", null);

                // The condition 1=2 returns no rows. The recordset is opened only to supply the
                // table's columns for length fixing and for building the insert.
                Recordset rsOrders = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrders", "1=2",
                    "", "", wfEnumDataSources.wfDataSourceClient);

                // Text properties are trimmed to their column sizes before the SQL is built, using
                // the column sizes from the empty recordset.
                DynamicObjectTools.gbFixFieldLengths(oClientInfo, oPurchaseOrder.oMember, rsOrders);

                // TmpXmlOrder is excluded from the INSERT. The draft XML is written separately
                // through gbUpdateMemo further down.
                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oPurchaseOrder.oMember, rsOrders,
                                    "TmpXmlOrder", ref sFields, ref sValues);
                rsOrders.Close();

                String sSql = "INSERT INTO tdPurchaseOrders(" + sFields + ") VALUES(" + sValues + ")";

                // For a draft, the header now exists with a placeholder number of the form
                // initials*neu*, with "neu" translated. For example, initials "AB" give "AB*neu*",
                // and the final save recognises and replaces exactly this pattern.
                DataMethods2.glDBExecute(oClientInfo, sSql);

                // OrderStateLog
                OrderStateLog oLog = new OrderStateLog(oClientInfo);
                // A new order always writes a New entry to the state log, whether final or draft.
                oLog.bInit(oPurchaseOrder);
                oLog.bWrite(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionNew);
            }
            else
            {
                // changed order

                // update divisionnr and divisionnrlock
                if (lOldOrderState == 0)
                {
                    if (oPurchaseOrder.oMember.get_lProp("DivisionNr", 0) == 0)
                        oPurchaseOrder.oMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
                    // DivisionNr may change only while the order has never been processed (state
                    // 0). Otherwise the self-assignment DivisionNr=DivisionNr keeps the column and
                    // gives sValues a non-empty start, so the fragments appended with a leading
                    // comma stay valid SQL.
                    sValues = "DivisionNr=" + oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString();
                }
                else
                    sValues = "DivisionNr=DivisionNr";

                // Change stamps are set before the update expression is built, so they are
                // included in it.
                oPurchaseOrder.oMember.set_Prop("ChangeDate", DateTime.Now);
                oPurchaseOrder.oMember.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);

                // Final save of an existing order: the number is replaced if still a placeholder,
                // the state becomes 1, and old statistics are cleared for re-adding at the end.
                if (bFinal)
                {
                    String sOrderNumber = oPurchaseOrder.oMember.get_sProp("OrderNumber", "");
                    String sInitials = "";
                    if (sOrderNumber.bIsNotNullOrEmpty())
                        sInitials = oPurchaseOrder.oMember.get_sProp("OrderTypeInitials", "") + "*";

                    // The number is replaced when it is empty or begins with initials followed by
                    // "*". For example, "AB*neu*" with initials "AB" compares the first three
                    // characters "AB*" and is replaced, while "10023" is kept. OrderNumber is
                    // assigned explicitly because the update builder skips that column.
                    if (sOrderNumber.bIsNullOrEmpty() || StringFunctions.Left(sOrderNumber, StringFunctions.Len(sInitials)) == sInitials)
                    {
                        oPurchaseOrder.oMember.set_Prop("OrderNumber", PurchaseOrderMethods2.gsGetOrderNumber(oClientInfo, oPurchaseOrder));
                        // gs2Sql turns the number into a SQL literal before it is appended to the
                        // SET list.
                        sValues = sValues + ",OrderNumber=" + oPurchaseOrder.oMember.get_sProp("OrderNumber", "").gs2Sql();
                        if (oPurchaseOrder.oMember.get_sProp("MainReferenceNumber", "").bIsNullOrEmpty())
                            oPurchaseOrder.oMember.set_Prop("MainReferenceNumber", oPurchaseOrder.oMember.get_sProp("OrderNumber", ""));
                    }

                    // State 1 is set before the update expression is built, so it is written with
                    // the header. Revenue and history statistics of the previous final save are
                    // deleted here and added again after the positions are booked.
                    oPurchaseOrder.oMember.set_Prop("OrderState", 1); // bestätigt

                    // alte erlösstastistik löschen
                    if (oType.lRevenueStat != 0)
                        Stat.PurchaseStat.gbDeletePurchaseStat(oClientInfo, lOrderID);

                    // alte Statistikaufträge löschen
                    Stat.PurchaseStat.gbDeletePurchaseHistory(oClientInfo, lOrderID);
                }
                else
                {
                    // Saving a processed order as a draft moves it to state 2. Orders never
                    // processed stay at 0.
                    if (oPurchaseOrder.oMember.get_lProp("OrderState", 0) > 0)
                        oPurchaseOrder.oMember.set_Prop("OrderState", 2);
                }

                // Changing an order that was in state 1 or 3 clears its approval level and logs a
                // Change entry.
                if (lOldOrderState == 1 || lOldOrderState == 3)
                {
                    oPurchaseOrder.oMember.set_Prop("ApprovalLevelID", 0);

                    // OrderStateLog
                    OrderStateLog oLog = new OrderStateLog(oClientInfo);
                    oLog.bInit(oPurchaseOrder);
                    oLog.bWrite(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionChange);
                }
                else if (lOldOrderState == 0 || lOldOrderState == 2)
                {
                    // For states 0 and 2 the approval reset and log entry are skipped while the
                    // session cache value Purchase/OrderStateLog/Approval is set. Otherwise an
                    // existing approval level is cleared with a Change log, or the log is written
                    // only through bWriteIfNew.
                    if (oClientInfo.oSessionCache.glGetValue("Purchase", "OrderStateLog", "Approval", 0) == 0)
                    {
                        if (oPurchaseOrder.oMember.get_lProp("ApprovalLevelID", 0) != 0)
                        {
                            oPurchaseOrder.oMember.set_Prop("ApprovalLevelID", 0);

                            // OrderStateLog
                            OrderStateLog oLog = new OrderStateLog(oClientInfo);
                            oLog.bInit(oPurchaseOrder);

                            oLog.bWrite(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionChange);
                        }
                        else
                        {
                            // OrderStateLog
                            OrderStateLog oLog = new OrderStateLog(oClientInfo);
                            oLog.bInit(oPurchaseOrder);
                            oLog.bWriteIfNew(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionChange);
                        }
                    }
                }

                // The recordset for this order's row supplies the columns, and possibly the stored
                // values, for building the SET list.
                Recordset rsOrders = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrders", 
                    "OrderID=" + lOrderID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);

                // OrderID, DivisionNr, OrderNumber and TmpXmlOrder are excluded because they are
                // handled explicitly above or stored separately. The builder appends to the
                // sValues that already holds the DivisionNr fragment.
                DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oPurchaseOrder.oMember, rsOrders,
                    "OrderID,DivisionNr,OrderNumber,TmpXmlOrder", ref sValues);

                rsOrders.Close();

                // A draft of a processed order writes only OrderState=2, so the table keeps the
                // values of the last final save while the edited version lives in TmpXmlOrder.
                // Every other case writes the full SET list.
                if (!bFinal && oPurchaseOrder.oMember.get_lProp("OrderState", 0) == 2)
                    DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "OrderState=2",
                            "OrderID=" + lOrderID.ToString());
                else
                    DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", sValues, "OrderID=" + lOrderID.ToString());
            }

            // Only for new orders: tmpOrderDocumentsSource may hold a comma-separated list of
            // order IDs whose document links (TypeID 12) are copied to the new order.
            if (lOrderID == 0 && oPurchaseOrder.oMember.get_sProp("tmpOrderDocumentsSource", "").bIsNotNullOrEmpty())
            {
                // save order-documentlinks
                String sRefIDs = "";
                // Each entry is trimmed and kept only if it parses as Int32. For example, "12,
                // x,34" becomes "12,34", and a list with no valid entries produces no SQL.
                foreach (String sRefID in oPurchaseOrder.oMember.get_sProp("tmpOrderDocumentsSource", "").Split(','))
                {
                    Int32 lRefID;
                    // Only parsed integers reach the IN clause, never the raw text.
                    if (Int32.TryParse(sRefID.Trim(), out lRefID))
                        sRefIDs = sRefIDs + (sRefIDs.Length > 0 ? "," : "") + lRefID.ToString();
                }

                if (sRefIDs.Length > 0)
                {
                    // DISTINCT makes a document that is linked to several source orders get a
                    // single link to the new order.
                    String sSql =
                    "INSERT INTO tdDocumentReferences(DocumentID,ReferenceID,TypeID) " +
                    "SELECT DISTINCT DocumentID," + lNewOrderID.ToString() + ",12  FROM tdDocumentReferences " +
                    " WHERE TypeID=12 AND ReferenceID IN (" + sRefIDs + ")";

                    DataMethods2.glDBExecute(oClientInfo, sSql);
                }
            }

            // positions
            Int32 lPos = 0;
            // PosIndex is renumbered 0 to n-1 in collection order, and every position without an
            // ID gets one, including positions marked deleted. mbSavePurchaseOrderPos later
            // removes entries by this PosIndex.
            foreach (PurchaseOrderPos oPurchasePos in oPurchaseOrder.Positions)
            {
                oPurchasePos.oMember.set_Prop("PosIndex", lPos);
                lPos = lPos + 1;

                // Position IDs are allocated before the draft XML is stored and before any
                // position row exists. mbSavePurchaseOrderPos therefore decides "new" by checking
                // the table, not by looking for ID 0.
                if (oPurchasePos.oMember.get_lProp("OrderPosID", 0) == 0)
                    oPurchasePos.oMember.set_Prop("OrderPosID", RecordID.glGetNextRecordID(oClientInfo, "tdPurchaseOrderPos"));
            }

            // Draft path: nothing is booked. Deleted positions are pruned, the XML snapshot is
            // stored, and financial postings are reset.
            if (!bFinal)
            {
                // aus der verwalteten collection löschen
                if (lOldOrderState == 0)
                {
                    // Deleted positions are dropped from memory only while the order has never
                    // been processed. In processed orders they stay, so the next final save can
                    // pass them through mbSavePurchaseOrderPos to reverse their bookings. The loop
                    // runs backwards so that each removal leaves the indices still to be visited
                    // unchanged.
                    for (Int32 i = (oPurchaseOrder.Positions.lCount() - 1); (i >= 0); i = (i + -1))
                    {
                        if (oPurchaseOrder.Positions[i].oMember.get_bProp("PosDeleted", false))
                            oPurchaseOrder.Positions.bRemove(i);
                    }
                }

                // xml beleg speichern
                DataMethods2.gbUpdateMemo(oClientInfo, "tdPurchaseOrders", "TmpXmlOrder",
                    oPurchaseOrder.sXmlOrder, "OrderID=" + lNewOrderID.ToString());

                // For types with financials, a draft save resets the order's financial postings.
                // On failure the first client error text is appended to Message with a literal
                // backslash-n, not a line break, before rollback and restore.
                if ((oType.lFincancials != 0))
                {
                    if (!(PurchaseOrderFinancials.gbResetPurchaseOrderFinancials(oClientInfo, oPurchaseOrder, oType)))
                    {
                        // oItem(0) assumes the reset left at least one error in the list.
                        oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") + " " + oClientInfo.oErrors.oItem(0).sText + "\\n");                        
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        mRestoreOrderValues(oClientInfo, oPurchaseOrder);
                        return 0;
                    }
                }
            }
            else
            {
                // validation
                if (!(mbValidateOrder(oClientInfo, oPurchaseOrder, oType)))
                {
                    // mbValidateOrder has already appended its reason to Message. Here the order
                    // values are restored before the rollback, the reverse of the order used
                    // elsewhere, but both steps always run.
                    mRestoreOrderValues(oClientInfo, oPurchaseOrder);
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return 0;
                }

                // OrderStateLog
                OrderStateLog oLog = new OrderStateLog(oClientInfo);
                // The Save log entry is written before addresses, attributes and positions.
                oLog.bInit(oPurchaseOrder);
                oLog.bWrite(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionSave);

                // additional addresses
                mbSaveAdditionalAddresses(oClientInfo, oPurchaseOrder);

                // attributes
                mbSaveAttributes(oClientInfo, oPurchaseOrder, null);

                // stock session
                mbCreateStockSession(oClientInfo, oPurchaseOrder, oType);

                // Temporary dispo planning is cleared for the ID the order had before this save,
                // which is 0 for a new order.
                PurchaseOrderTools.gbClearTempDispoProductPlanning(oClientInfo, lOrderID);

                // positions
                Collection oSortedPositions = new Collection();
                // Positions are copied into a separate collection because mbSavePurchaseOrderPos
                // removes deleted positions from oPurchaseOrder.Positions. Looping over the copy
                // keeps the enumeration valid while the original shrinks.
                foreach (PurchaseOrderPos oOrderPos in oPurchaseOrder.Positions)
                    oSortedPositions.Add(oOrderPos);

                foreach (PurchaseOrderPos oPurchasePos in oSortedPositions)
                {
                    // The first position that fails stops the save. Message then carries the
                    // reason set by the stock booking.
                    if (!mbSavePurchaseOrderPos(oClientInfo, oPurchaseOrder, oPurchasePos, bFinal, oType))
                    {
                        mRestoreOrderValues(oClientInfo, oPurchaseOrder);
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return 0;
                    }
                }

                // stock
                mCheckStockSession(oClientInfo, oPurchaseOrder);

                // taxes
                DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderTaxes",
                    "OrderID=" + lOrderID.ToString());

                // Taxes and payments are delete-and-reinsert: all rows for the order are removed,
                // then one row is written per item in memory.
                foreach (PurchaseOrderTax oPurchaseTax in oPurchaseOrder.Taxes)
                    mbSavePurchaseOrderTax(oClientInfo, oPurchaseOrder, oPurchaseTax);

                // payments
                DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPayments", "OrderID=" + lOrderID.ToString());

                // PaymentIDs are numbered 1, 2, 3 and so on in collection order. The counter is
                // passed by ref but is only advanced here, so three payments give IDs 1 to 3.
                Int32 lPayment = 1;
                foreach (PurchaseOrderPayment oPurchasePayment in oPurchaseOrder.Payments)
                {
                    mbSavePurchaseOrderPayment(oClientInfo, oPurchaseOrder, oPurchasePayment, ref lPayment);
                    lPayment = lPayment + 1;
                }

                // update session-id and clear xml order
                DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders",
                    "StockSessionID=" + oPurchaseOrder.oMember.get_lProp("StockSessionID", 0).ToString() + ",TmpXmlOrder=NULL", "OrderID=" + lNewOrderID.ToString());

                // order state
                mbSaveOrderState(oClientInfo, oPurchaseOrder, oType);

                // revenue stat
                if ((oType.lRevenueStat != 0))
                {
                    // Revenue statistics are added only for types with lRevenueStat != 0. A
                    // negative value passes true, and lQuantityStat is handed through unchanged.
                    Stat.PurchaseStat.gbAddPurchaseStat(oClientInfo, lNewOrderID, 
                        (oType.lRevenueStat < 0), oType.lQuantityStat);

                    // For positive revenue types, the supplier's LastActivity moves to the booking
                    // date only when that is later or the field is null, so it never moves
                    // backwards.
                    if ((oType.lRevenueStat > 0))
                        DataMethods2.glDBUpdate(oClientInfo, "tdSuppliers",
                            "LastActivity=" +
                            DataTools.gsDate2Sql(oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue)),
                            "SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0) + " AND (LastActivity<" +
                            DataTools.gsDate2Sql(oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue)) + " OR LastActivity IS NULL)");
                }

                // Purchase history is added for every final save, independent of the revenue
                // setting, after being deleted earlier for existing orders.
                Stat.PurchaseStat.gbAddPurchaseHistory(oClientInfo, lNewOrderID);

                // finanical
                if ((oType.lFincancials != 0))
                {
                    // With no manual state the order is transferred to accounting. With a manual
                    // state, that state's TransferAccounting column decides. The same rule appears
                    // in gbResetOrder.
                    Int32 lManualState = oPurchaseOrder.oMember.get_lProp("ManualOrderState", 0);
                    Boolean bTransferState;
                    if ((lManualState == 0)) bTransferState = true; else 
                    bTransferState = DataMethods.glGetDBValue(oClientInfo, "TransferAccounting", "tdPurchaseOrderStates",
                        "StateID=" + lManualState.ToString(), 0, wfEnumDataSources.wfDataSourceClient) != 0;
                    if ((bTransferState))
                    {
                        // The third argument tells the financials whether the order had been
                        // processed before (old state > 0). Failure rolls back and restores.
                        if (!(PurchaseOrderFinancials.gbAddPurchaseOrderFinancials(oClientInfo, oPurchaseOrder, (lOldOrderState > 0), 
                                oType)))
                        {
                            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                            mRestoreOrderValues(oClientInfo, oPurchaseOrder);
                            return 0;
                        }
                    }
                }

                // stock valuation
                if ((oType.lFincancials != 0))
                    mbSaveValuation(oClientInfo, oPurchaseOrder);
            }

            // order history
            mbSaveOrderHistory(oClientInfo, lNewOrderID);


            // The state from before this save is kept in tmpOldState so the after-event handlers
            // can compare it with the new state.
            oPurchaseOrder.oMember.set_Prop("tmpOldState", lOldOrderState);


            // After-Ereignis
            sMsg = "";
            // The after-events run while the transaction is still open, so a veto from them still
            // rolls back every write of this save.
            bRes = SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "Save", 
                Convert.ToString(DataTypeFunctions.glCInt(bFinal)), oPurchaseOrder, ref sMsg);
            if (sMsg.bIsNotNullOrEmpty())
            {
                if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
                sMsg = "";
            }
            // SaveFinal after-event: raised only for final saves and only if Save did not veto.
            if (bRes && bFinal)
                bRes = SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "SaveFinal", "", oPurchaseOrder, 
                 ref sMsg);
            // After-event veto: rollback and restore, then an error entry only if text was given,
            // and a SaveError2 event with Order, Msg and Final.
            if (!bRes)
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                mRestoreOrderValues(oClientInfo, oPurchaseOrder);
                if (sMsg.bIsNotNullOrEmpty()) 
                {
                    oClientInfo.oErrors.bAdd(0, sMsg, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                    if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                        oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
                }

                // Error-Event
                DynamicObject oInfo = new DynamicObject();
                oInfo.set_Prop("Order", oPurchaseOrder);
                oInfo.set_Prop("Msg", sMsg);
                oInfo.set_Prop("Final", bFinal);
                // SaveError2 is raised after the rollback and its result is ignored.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "SaveError2", "", oInfo);

                return 0;
            }
            if (sMsg.bIsNotNullOrEmpty())
            {
                if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
            }

            // versioning
            if (bFinal) 
                PurchaseOrderVersions.gbInserNewVersion(oClientInfo, oPurchaseOrder);

            // The order ID is returned only if gbCommitTrans reports success; otherwise the method
            // returns 0.
            Int32 lResultID = 0;

            // commit transaction
            if (oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                lResultID = lNewOrderID;

            // workflow-event
            if (bFinal && lNewOrderID != 0)
            {
                DynamicObject oInfo = new DynamicObject();
                // Net sum is gross minus tax. For example, gross 119 and tax 19 give 100. The Ext
                // values keep the order's own currency.
                Decimal dblSumPurchase = oPurchaseOrder.oMember.get_cProp("OrderSumGross", 0) -
                    oPurchaseOrder.oMember.get_cProp("TaxSum", 0);
                Decimal dblSumPurchaseGross = oPurchaseOrder.oMember.get_cProp("OrderSumGross", 0);

                oInfo.set_Prop("OrderSumExt", dblSumPurchase);
                oInfo.set_Prop("OrderSumGrossExt", dblSumPurchaseGross);

                // The sums are then converted with the order's booking date, currency unit and
                // rate. OrderSum and OrderSumGross therefore carry the converted amounts.
                dblSumPurchase = Currencies.gcCurrConvert(oClientInfo, dblSumPurchase, oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue), 
                                        oPurchaseOrder.oMember.get_sProp("CurrUnit", ""), oPurchaseOrder.oMember.get_dProp("CurrRate", 0.0), "", 0, true);
                dblSumPurchaseGross = Currencies.gcCurrConvert(oClientInfo, dblSumPurchaseGross, oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue), 
                                        oPurchaseOrder.oMember.get_sProp("CurrUnit", ""), oPurchaseOrder.oMember.get_dProp("CurrRate", 0.0), "", 0, true);

                oInfo.set_Prop("EntityName", "PurchaseOrders");
                oInfo.set_Prop("RecordID", lNewOrderID);
                oInfo.set_Prop("OrderTypeDesc", oPurchaseOrder.oMember.get_sProp("OrderTypeDesc", ""));
                oInfo.set_Prop("OrderSum", dblSumPurchase);
                oInfo.set_Prop("OrderSumGross", dblSumPurchaseGross);
                oInfo.set_Prop("Matchcode", oPurchaseOrder.oMember.get_sProp("Matchcode", ""));
                oInfo.set_Prop("SupplierNumber", oPurchaseOrder.oMember.get_sProp("SupplierNumber", ""));
                oInfo.set_Prop("SupplierGroup", oPurchaseOrder.oMember.get_sProp("SupplierGroup", ""));
                oInfo.set_Prop("Country", oPurchaseOrder.oMember.get_sProp("Country", ""));
                oInfo.set_Prop("PostalCode", oPurchaseOrder.oMember.get_sProp("PostalCode", ""));
                oInfo.set_Prop("OrderDate", oPurchaseOrder.oMember.get_dtProp("OrderDate", System.DateTime.MinValue));
                oInfo.set_Prop("UserName", oPurchaseOrder.oMember.get_sProp("UserName", ""));
                oInfo.set_Prop("ShipmentCondition", oPurchaseOrder.oMember.get_sProp("ShipmentCondition", ""));
                oInfo.set_Prop("SalesDistrictID", oPurchaseOrder.oMember.get_lProp("SalesDistrictID", 0));
                oInfo.set_Prop("CurrUnit", oPurchaseOrder.oMember.get_sProp("CurrUnit", ""));
                // A manual state is passed to the workflow as its description text from
                // tdPurchaseOrderStates, not as its ID.
                Int32 lFinalState = oPurchaseOrder.oMember.get_lProp("ManualOrderState", 0);
                if (lFinalState != 0)
                    oInfo.set_Prop("ManualOrderState", DataMethods.gsGetDBValue(oClientInfo, "StateDesc", 
                       "tdPurchaseOrderStates", "StateID=" + lFinalState.ToString(), "", 
                        wfEnumDataSources.wfDataSourceClient));

                // Workflow event 200 is raised only for final saves, after the commit, with the
                // info object built above.
                dorrador.Sys.Workflow.WorkflowEvents.gbRaiseWorkflowEvent( oClientInfo,
                                200, oInfo);
            }

            // after save
            sMsg = "";
            // AfterSave runs after the commit. Its return value is ignored and only its message is
            // merged, so it cannot undo the save.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "AfterSave", 
                DataTypeFunctions.gsCStr(DataTypeFunctions.glCInt(bFinal)), oPurchaseOrder, ref sMsg);
            if (sMsg.bIsNotNullOrEmpty())
            {
                if (oPurchaseOrder.oMember.get_sProp("Message", "").bIsNotNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + " "));
                oPurchaseOrder.oMember.set_Prop("Message", (oPurchaseOrder.oMember.get_sProp("Message", "") + sMsg));
            }

            return lResultID;
        }
        catch (System.Exception ex)
        {
            // Any exception is logged, the transaction is rolled back, the backed-up identity
            // fields are restored, and the exception is rethrown to the caller.
            oClientInfo.LogSysEvent("Error in glSavePurchaseOrder: " + ex.Message);
            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            mRestoreOrderValues(oClientInfo, oPurchaseOrder);
            throw ex;
        }
    }

    /// <summary>
    /// Deletes one order by ID inside a transaction and returns the commit result, or false on any
    /// refusal. Positions are first saved as deleted with bFinal true so that their state, stock
    /// and planning bookings are reversed, and only then are the child and header rows removed.
    /// </summary>
    public static Boolean gbDeletePurchaseOrder(ClientInfo oClientInfo, Int32 lOrderID)
    {
        PurchaseOrder oPurchaseOrder;
        PurchaseOrderType oType;
        PurchaseOrderPos oPurchasePos;
        String sMsg = "";

        try
        {
            oPurchaseOrder = new PurchaseOrder();
            if (!(oPurchaseOrder.gbLoad(oClientInfo, lOrderID, false)))
                return false;

            oType = new PurchaseOrderType();
            if (!(oType.gbInit(oClientInfo, oPurchaseOrder.oMember.get_lProp("OrderType", 0))))
                return false;

            // The number-range and permission checks apply only to processed orders (state > 0). A
            // draft that was never processed can be deleted without them.
            if ((oPurchaseOrder.oMember.get_lProp("OrderState", 0) > 0))
            {
                // The number range's DeleteOrderMethod is read, and mode 2 forbids deleting
                // processed orders of that range.
                Int32 lMode = DataMethods.glGetDBValue(oClientInfo, "DeleteOrderMethod", "tdOrderNumberRanges", 
                    "NumberRange=" + DataTools.gsStr2Sql(oType.sNumberRange),
                    0, wfEnumDataSources.wfDataSourceClient);

                if ((lMode == 2))
                {
                    oClientInfo.oErrors.bAdd(0,
                        Dictionary.gsTranslate(oClientInfo, "Belege aus diesem Nummernkreis können nicht gelöscht werden."), "", wfEnumErrorTypes.wfErrorTypeError, 0);
                    return false;
                }

                // The data delete permission for purchase orders is required as well.
                if (!(dorrador.Sys.Permissions.Permissions.gbCheckDataPermissionDelete(oClientInfo, "BaseEdit_PurchaseOrders", ""))) 
                {
                    oClientInfo.oErrors.bAdd(0,
                        Dictionary.gsTranslate(oClientInfo, "Sie haben nicht das Recht, Einkaufsbelege zu löschen."), "", wfEnumErrorTypes.wfErrorTypeError, 0);
                    return false;
                }

            }

            // The Delete before-event can veto. No transaction has started yet, so the method just
            // records the message and returns.
            if (!(SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "Delete", "", oPurchaseOrder, ref sMsg))) 
            {
                oClientInfo.oErrors.bAdd(0, sMsg, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

            // alle Positionsobjektebelieben in der Object Pool gültig
            Collection oCol = new Collection();

            // Financial postings are removed first, and a failure aborts with rollback.
            if ((oType.lFincancials != 0))
            {
                if (!(PurchaseOrderFinancials.gbDeletePurchaseOrderFinancials(oClientInfo, oPurchaseOrder, 
                        oType)))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo); return false;
                }

                // For financial types the positions are copied before the reversal loop removes
                // them from the order, so mbSaveValuation can still see every position afterwards.
                foreach (object oPos in oPurchaseOrder.Positions)
                    oCol.Add(oPos);
            }

            // revenue stat
            if ((oType.lRevenueStat != 0))
            {
                // Statistics are removed for revenue types.
                Stat.PurchaseStat.gbDeletePurchaseStat(oClientInfo, lOrderID);

                if ((oType.lRevenueStat > 0))
                {
                    // For positive revenue types, the supplier's LastActivity is recomputed as the
                    // latest booking date among the supplier's other orders whose type has
                    // RevenueStat > 0. If there are none, dtNull is the fallback value.
                    System.DateTime dtLastActivity = DataMethods.gdtGetDBValue(oClientInfo, "MAX(so.BookingDate)",
                                                "tdPurchaseOrders" + 
                                                " so WITH (NOLOCK) INNER JOIN tdPurchaseOrderTypes sot WITH (NOLOCK) " +
                                                "ON so.OrderType=sot.OrderType", " so.SupplierID=" +
                                                oPurchaseOrder.oMember.get_lProp("SupplierID", 0) +
                                                " AND sot.RevenueStat>0 AND so.OrderID<>" +
                                                oPurchaseOrder.oMember.get_lProp("OrderID", 0),
                                                DataTypeFunctions.dtNull, wfEnumDataSources.wfDataSourceClient);

                    DataMethods2.glDBUpdate(oClientInfo, "tdSuppliers",
                        "LastActivity=" + dtLastActivity.gs2Sql(),
                        "SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0));
                }
            }

            // purchase-history
            Stat.PurchaseStat.gbDeletePurchaseHistory(oClientInfo, lOrderID);


            // berichtigung aufheben
            for (Int32 i = (oPurchaseOrder.Positions.lCount() - 1); (i >= 0); i = (i + -1))
            {
                // Each position is marked deleted with -1 and run through mbSavePurchaseOrderPos
                // as a final save, which reverses its bookings, deletes its rows and removes it
                // from Positions. Walking from the end keeps the indices still to be visited valid
                // after each removal.
                oPurchasePos = oPurchaseOrder.Positions[i];
                oPurchasePos.oMember.set_Prop("PosDeleted", -1);
                if (!(mbSavePurchaseOrderPos(oClientInfo, oPurchaseOrder, oPurchasePos, 
                        true, oType)))
                {
                    // On failure the error list is cleared and replaced by the order's Message,
                    // which holds the position-level reason.
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bClear();
                    oClientInfo.oErrors.bAdd(0,
                        oPurchaseOrder.oMember.get_sProp("Message", ""), "", wfEnumErrorTypes.wfErrorTypeError, 0);
                    return false;
                }
            }

            // Temporary dispo planning for the order is cleared.
            PurchaseOrderTools.gbClearTempDispoProductPlanning(oClientInfo, lOrderID);

            // stock session
            if (oPurchaseOrder.oMember.get_lProp("StockSessionID", 0) != 0)
            {
                // The order's stock session, if it has one, is removed directly.
                Stock.StockMain.StockSession oSession = new Stock.StockMain.StockSession();
                oSession.bRemoveSessionDirect(oClientInfo, oPurchaseOrder.oMember.get_lProp("StockSessionID", 0));
            }

            // Taxes, payments and extra addresses are deleted. Attributes use entity 4000, the
            // entity mbSaveAttributes uses for headers, and document links use TypeID 12.
            DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderTaxes", "OrderID=" + lOrderID.ToString());
            DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPayments", "OrderID=" + lOrderID.ToString());
            DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderAddresses", "OrderID=" + lOrderID.ToString());

            // attributes
            DataMethods2.glDBDelete(oClientInfo, "tdAttributeValues", "EntityID=4000 AND RecordID=" + lOrderID.ToString());

            // Dokument-Belegverknüpfung löschen
            DataMethods2.glDBDelete(oClientInfo, "tdDocumentReferences", 
                "ReferenceID=" + lOrderID.ToString() + " AND TypeID=12");

            // The header row goes last among the order's own rows.
            DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrders", "OrderID=" + lOrderID.ToString());

            // Valuation runs on the positions saved in oCol, because the reversal loop has emptied
            // oPurchaseOrder.Positions.
            if ((oType.lFincancials != 0))
                mbSaveValuation(oClientInfo, oCol, oPurchaseOrder);

            // wfTasks
            Recordset rsDel = DataMethods.grsGetDBRecordset(oClientInfo, "TaskID", "tsTasks", 
                "TaskCommand = 'PurchaseOrders;" + lOrderID.ToString() + "'" , "", "",
                                                wfEnumDataSources.wfDataSourceClient);
            // Tasks whose command text is "PurchaseOrders;" followed by the order ID are loaded
            // one by one and deleted. IDs that fail to load are skipped.
            while (!(rsDel.EOF))
            {
                TalsaLor.Base.General.Appointment oDel = new TalsaLor.Base.General.Appointment();
                Int32 lID = rsDel.get_Item("TaskID").lValue;
                if (oDel.gbLoad(oClientInfo, lID))
                {
                    oDel.gbDel();
                }
                rsDel.MoveNext();
            }

            // The Delete after-event can still veto, which rolls back the whole delete.
            if (!(SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "Delete", "", oPurchaseOrder, ref sMsg))) 
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(0,
                    sMsg, "", wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            // delete-journal
            if (oPurchaseOrder.oMember.get_lProp("OrderState", 0) > 0)
            {
                // Deletions of processed orders are journalled with number range, number, user,
                // time, type description, supplier number, matchcode and gross sum. Drafts leave
                // no journal entry.
                Int32 lDeleteID = RecordID.glGetNextRecordID(oClientInfo, "tdOrderDeleteJournal");
                String sSql = 
                "INSERT INTO tdOrderDeleteJournal(DeleteID, NumberRange, OrderNumber, UserName, DeleteDate, OrderTypeDesc,CustomerNumber,Matchcode,OrderSumGross) VALUES(" +
                lDeleteID.ToString() + "," +
                DataTools.gsStr2Sql(oType.sNumberRange) + "," +
                DataTools.gsStr2Sql(oPurchaseOrder.oMember.get_sProp("OrderNumber", "")) + "," +
                DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," +
                DataTools.gsDateTime2Sql(System.DateTime.Now) + "," +
                DataTools.gsStr2Sql(oPurchaseOrder.oMember.get_sProp("OrderTypeDesc", "")) + "," +
                DataTools.gsStr2Sql(oPurchaseOrder.oMember.get_sProp("SupplierNumber", "")) + "," +
                DataTools.gsStr2Sql(oPurchaseOrder.oMember.get_sProp("Matchcode", "")) + "," +
                DataTypeFunctions.Str(oPurchaseOrder.oMember.get_cProp("OrderSumGross", 0)) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSql);

                // memo
                sSql = ClientValues.gsGetClientValue(oClientInfo, "PurchaseOrderDeleteJournalMemoText", "");
                // An optional memo text is taken from the client value
                // PurchaseOrderDeleteJournalMemoText. It is stored with the journal row and then
                // cleared, so each text is used for one deletion only.
                if (sSql.bIsNotNullOrEmpty())
                {
                    DataMethods2.gbUpdateMemo(oClientInfo, "tdOrderDeleteJournal", "MemoText", sSql,
                        "DeleteID=" + lDeleteID.ToString());
                    ClientValues.gbClearClientValue(oClientInfo, "PurchaseOrderDeleteJournalMemoText");
                }
            }

            // The commit result is the method's result.
            return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
        }
        catch (System.Exception ex)
        {
            oClientInfo.LogSysEvent("Error in gbDeletePurchaseOrder: " + ex.Message);
            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            throw ex;
        }
    }

    /// <summary>
    /// Reverts a processed order without opening its own transaction: the draft XML is cleared, the
    /// state is set to 1 unless it is 3, and for financial types an accounting transfer item is
    /// queued. Returns false with sMsg set when the order was never processed or the transfer
    /// fails.
    /// </summary>
    public static Boolean gbResetOrder(ClientInfo oClientInfo, Int32 lOrderID, ref String sMsg)
    {
        Int32 lOrderState;
        String sCond = "OrderID=" + lOrderID.ToString();

        lOrderState = DataMethods.glGetDBValue(oClientInfo, "OrderState",
                                            "tdPurchaseOrders", sCond, 0, wfEnumDataSources.wfDataSourceClient);
        // State 0 means never processed, so there is nothing to reset.
        if (lOrderState == 0)
        {
            sMsg = Dictionary.gsTranslate(oClientInfo, "Dieser Beleg wurde noch nicht verarbeitet und kann daher nicht zurückgesetzt werden.");
            return false;
        }
        // Clearing TmpXmlOrder discards any pending draft, so the stored final values become
        // current again.
        DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders",
                        "tmpXmlOrder=NULL", sCond);
        // State 3 is left as it is. States 1 and 2 both become 1.
        if (lOrderState != 3)
            DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders",
                        "OrderState=1", sCond);

        Boolean bTransferState;
        PurchaseOrderType oType = new PurchaseOrderType();
        Int32 lType = DataMethods.glGetDBValue(oClientInfo, "OrderType", "tdPurchaseOrders", sCond, 0, wfEnumDataSources.wfDataSourceClient);
        // The result of gbInit is not checked. If it fails, the type's lFincancials decides what
        // happens next.
        oType.gbInit(oClientInfo, lType);

        if ((oType.lFincancials == 0))
            return true;

        // Same transfer gate as in the final save: no manual state, or a manual state with
        // TransferAccounting set.
        Int32 lManualState = DataMethods.glGetDBValue(oClientInfo, "ManualOrderState", "tdPurchaseOrders", sCond, 0, wfEnumDataSources.wfDataSourceClient);
        if ((lManualState == 0)) bTransferState = true; else
            bTransferState = DataMethods.glGetDBValue(oClientInfo, "TransferAccounting", "tdPurchaseOrderStates",
            "StateID=" + lManualState.ToString(), 0, wfEnumDataSources.wfDataSourceClient) != 0;
        if ((bTransferState))
        {
            System.DateTime dtBookingDate;
            Int32 lDivisionNr = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdPurchaseOrders", sCond, 0, wfEnumDataSources.wfDataSourceClient);
            dtBookingDate = DataMethods.gdtGetDBValue(oClientInfo, "BookingDate", "tdPurchaseOrders", sCond, System.DateTime.MinValue, wfEnumDataSources.wfDataSourceClient);
            // Queues the transfer with kind 2, the order ID, its booking date and its division.
            // The first error text becomes sMsg on failure.
            if (!OpenItems.TransferAccounting.AccTransfer.gbAddTransferItem(oClientInfo,
                                2, lOrderID, dtBookingDate, 
                                lDivisionNr))
            {
                sMsg = oClientInfo.oErrors.sErrText();
                return false;
            }
        }
        return true;
    }

    #region Helper Methods

    /// <summary>
    /// Final-save checks, in order: currency rate, payments, variant and serial completeness,
    /// fiscal-year permission, locked period, mandatory fields, locked products, and at least one
    /// position. Then a Validate event may override the result. The first failing check appends its
    /// reason to Message and returns false; variant and serial problems are collected for all
    /// positions before returning.
    /// </summary>
    private static Boolean mbValidateOrder(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderType oType)
    {
        // A zero rate fails only if the currency needs a rate for the booking period.
        if ((oPurchaseOrder.oMember.get_dProp("CurrRate", 0.0) == 0))
        {
            if ((Currencies.gbRateNeeded(oClientInfo, 
                oPurchaseOrder.oMember.get_sProp("CurrUnit", ""), oPurchaseOrder.oMember.get_lProp("BookingPeriod", 0)))) 
            {
                oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") 
                    + Dictionary.gsTranslate(oClientInfo, "Kein Währungskurs angegeben.") + StringFunctions.vbCrLf());
                return false;
            }
        }

        // At least one payment condition is required.
        if (oPurchaseOrder.Payments.lCount() < 1)
        {
            oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") 
                    + Dictionary.gsTranslate(oClientInfo, "Keine Zahlungskonditionen angegeben.") + StringFunctions.vbCrLf());
            return false;
        }

        Boolean bHasStock = (oType.lWarehouseStock != 0);

        String sMsg1 = ""; 
        String sMsg2 = "";
        foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
        {
            // Positions are checked when variant checking is not switched off, the type is below
            // 3, and the position is not deleted.
            if (!(oPos.oMember.get_bProp("NoVariantCheck", false)) 
                   && oPos.oMember.get_lProp("PosType", 0) < 3
                   && oPos.oMember.get_lProp("PosDeleted", 0) == 0)
            {
                if (bHasStock)
                {
                    // Stock
                    if ((oPos.oMember.get_lProp("HasVariants", 0) != 0))
                    {
                        // As a side effect, each variant's Quantity and BaseQuantity are replaced
                        // by their absolute values. Their sum must then equal the position's
                        // absolute BaseQuantity. For example, a position of -5 with variants 2 and
                        // -3 becomes 2 and 3, sums to 5 and passes.
                        Decimal dblVarQuantity = 0;
                        foreach (PurchaseOrderPosVar oPosVar in oPos.Variants)
                        {
                            oPosVar.oMember.set_Prop("BaseQuantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("BaseQuantity", 0)));
                            oPosVar.oMember.set_Prop("Quantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("Quantity", 0)));
                            dblVarQuantity = dblVarQuantity + oPosVar.oMember.get_cProp("BaseQuantity", 0);
                        }

                        if (dblVarQuantity != Math.Abs(oPos.oMember.get_cProp("BaseQuantity", 0)))
                            sMsg1 = sMsg1 + oPos.oMember.get_sProp("PosNumber", "") + " - " + oPos.oMember.get_sProp("ProductNumber", "") + StringFunctions.vbCrLf();
                    }

                    // For serial numbers, the count of serials across all variants must equal the
                    // absolute BaseQuantity. For example, 3 serials for a quantity of 4 lists the
                    // position.
                    if ((oPos.oMember.get_lProp("HasSerialNumbers", 0) != 0))
                    {
                        Decimal dblVarQuantity = 0;
                        foreach (PurchaseOrderPosVar oPosVar in oPos.Variants)
                        {
                            oPosVar.oMember.set_Prop("BaseQuantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("BaseQuantity", 0)));
                            oPosVar.oMember.set_Prop("Quantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("Quantity", 0)));
                            dblVarQuantity = dblVarQuantity + (Decimal)oPosVar.SerialNumbers.Count();
                        }

                        if (dblVarQuantity != Math.Abs(oPos.oMember.get_cProp("BaseQuantity", 0)))
                            sMsg2 = sMsg2 + oPos.oMember.get_sProp("PosNumber", "") + " - " + oPos.oMember.get_sProp("ProductNumber", "") + StringFunctions.vbCrLf();
                    }
                }
                else
                {
                    // No Stock
                    if ((oPos.oMember.get_lProp("HasMainVariants", 0) != 0))
                    {
                        // Without stock, main variants are checked strictly, just like stock
                        // variants.
                        Decimal dblVarQuantity = 0;
                        foreach (PurchaseOrderPosVar oPosVar in oPos.Variants)
                        {
                            oPosVar.oMember.set_Prop("BaseQuantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("BaseQuantity", 0)));
                            oPosVar.oMember.set_Prop("Quantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("Quantity", 0)));
                            dblVarQuantity = dblVarQuantity + oPosVar.oMember.get_cProp("BaseQuantity", 0);
                        }

                        if (dblVarQuantity != Math.Abs(oPos.oMember.get_cProp("BaseQuantity", 0)))
                            sMsg1 = sMsg1 + oPos.oMember.get_sProp("PosNumber", "") + " - " + oPos.oMember.get_sProp("ProductNumber", "") + StringFunctions.vbCrLf();
                    }
                    else if ((oPos.oMember.get_lProp("HasVariants", 0) != 0))
                    {
                        // Plain variants without stock are checked the same way, but only when
                        // they carry some quantity.
                        Decimal dblVarQuantity = 0;
                        foreach (PurchaseOrderPosVar oPosVar in oPos.Variants)
                        {
                            oPosVar.oMember.set_Prop("BaseQuantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("BaseQuantity", 0)));
                            oPosVar.oMember.set_Prop("Quantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("Quantity", 0)));
                            dblVarQuantity = dblVarQuantity + oPosVar.oMember.get_cProp("BaseQuantity", 0);
                        }
                        // A zero variant sum passes here. For example, BaseQuantity 4 with no
                        // variant quantities is accepted, while variants summing to 3 are
                        // reported.
                        if (dblVarQuantity != 0
                            && dblVarQuantity != Math.Abs(oPos.oMember.get_cProp("BaseQuantity", 0)))
                            sMsg1 = sMsg1 + oPos.oMember.get_sProp("PosNumber", "") + " - " + oPos.oMember.get_sProp("ProductNumber", "") + StringFunctions.vbCrLf();
                    }

                    if ((oPos.oMember.get_lProp("HasSerialNumbers", 0) != 0))
                    {
                        Decimal dblVarQuantity = 0;
                        foreach (PurchaseOrderPosVar oPosVar in oPos.Variants)
                        {
                            oPosVar.oMember.set_Prop("BaseQuantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("BaseQuantity", 0)));
                            oPosVar.oMember.set_Prop("Quantity", Math.Abs(
                                    oPosVar.oMember.get_cProp("Quantity", 0)));                            
                            dblVarQuantity = dblVarQuantity + (Decimal)oPosVar.SerialNumbers.Count();
                        }
                        if (dblVarQuantity != 0
                            && dblVarQuantity != Math.Abs(oPos.oMember.get_cProp("BaseQuantity", 0)))
                            sMsg2 = sMsg2 + oPos.oMember.get_sProp("PosNumber", "") + " - " + oPos.oMember.get_sProp("ProductNumber", "") + StringFunctions.vbCrLf();
                    }
                }
            }
        }

        // Variant problems are reported before serial problems. When both exist, only the variant
        // list reaches Message.
        if (sMsg1.bIsNotNullOrEmpty())
        {
            oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") + 
                Dictionary.gsTranslate(oClientInfo, "Unvollständige Varianten/Chargen-Definitionen:") 
                + StringFunctions.vbCrLf() + sMsg1);
            return false;
        }
        if (sMsg2.bIsNotNullOrEmpty())
        {
            oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") +
                Dictionary.gsTranslate(oClientInfo, "Unvollständige Seriennummnern:") 
                + StringFunctions.vbCrLf() + sMsg2);
            return false;
        }

        // The year is the first four characters of BookingPeriod. A result of 0 skips the
        // year-permission check.
        Int32 lYear = DataTypeFunctions.glCInt(StringFunctions.Left(oPurchaseOrder.oMember.get_sProp("BookingPeriod", ""), 4));
        if (lYear > 0)
        {
            if (!(dorrador.Sys.Permissions.Permissions.gbCheckYearPermissionWrite(oClientInfo, lYear, ""))) 
            {
                oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") + 
                    Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, Belege in diesem Geschäftsjahr zu verarbeiten.") + StringFunctions.vbCrLf());
                return false;
            }
        }

        // The locked-period check applies to types that output states, move stock or post
        // financials. For types with lStateOutput 1, the property
        // PurchaseOrders_ChangeOrdersInLockedPeriods alone decides. For example, with lStateOutput
        // 1, stock set and the property true, the check is skipped.
        Boolean bChangeOrderInLocked = !((oType.lStateOutput == 0) && (oType.lWarehouseStock == 0)
                                        && (oType.lFincancials == 0));
        if (bChangeOrderInLocked)
        {
            // This overrides the result computed above whenever lStateOutput is 1.
            if (oType.lStateOutput == 1)
                bChangeOrderInLocked = !GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrders_ChangeOrdersInLockedPeriods", false, 0, 0);
        }
        if (bChangeOrderInLocked && Period.gbPeriodLocked(oClientInfo, oPurchaseOrder.oMember.get_lProp("BookingPeriod", 0))) 
        {
            oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") + 
                Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode ist gesperrt.") + StringFunctions.vbCrLf());
            return false;
        }

        // Each mandatory-field rule is controlled by its own general property. All of them are
        // skipped when the order has DontCheckMandatoryFields set.
        if (!(oPurchaseOrder.oMember.get_bProp("DontCheckMandatoryFields", false)))
        {
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "Purchase_MandatoryFieldReferenceText", false, 0, 0))
            {
                if (oPurchaseOrder.oMember.get_sProp("ReferenceText", "").bIsNullOrEmpty())
                {
                    oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") +
                        Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Betreff für den Beleg an.") + StringFunctions.vbCrLf());
                    return false;
                }
            }
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "Purchase_MandatoryFieldReferenceSign", false, 0, 0))
            {
                if (oPurchaseOrder.oMember.get_sProp("ReferenceSign", "").bIsNullOrEmpty())
                {
                    oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") +
                        Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Wert für das Feld 'Ihr Zeichen' in den Belegdetails an.") + StringFunctions.vbCrLf());
                    return false;
                }
            }
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "Purchase_MandatoryFieldReferenceOrderNumber", false, 0, 0))
            {
                if (oPurchaseOrder.oMember.get_sProp("ReferenceOrderNumber", "").bIsNullOrEmpty())
                {
                    oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") +
                        Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Wert für das Feld 'Ihr Beleg' an.") + StringFunctions.vbCrLf());
                    return false;
                }
            }
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "Purchase_MandatoryFieldSupplierDateText", false, 0, 0))
            {
                if (!(DataTypeFunctions.gbDate(oPurchaseOrder.oMember.get_dtProp("SupplierDate", System.DateTime.MinValue))))
                {
                    oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") +
                        Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen gültigen Wert für das Feld 'Belegdatum Lieferant' in den Belegdetails an.") + StringFunctions.vbCrLf());
                    return false;
                }
            }
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "Purchase_MandatoryFieldShipmentCondition", false, 0, 0))
            {
                if (oPurchaseOrder.oMember.get_sProp("ShipmentCondition", "").bIsNullOrEmpty())
                {
                    oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "") +
                        Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Wert für das Feld 'Versandart' in den Belegdetails an.") + StringFunctions.vbCrLf());
                    return false;
                }
            }
        }

        // For offer types and types with lStateOutput 1, every undeleted product position (PosType
        // 1) is checked against its product's state.
        if (oType.bIsOffer || oType.lStateOutput == 1)
        {
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (oPos.oMember.get_lProp("PosType", 0) == 1 && oPos.oMember.get_lProp("PosDeleted", 0) == 0)
                {
                    Int32 lState = 0;
                    Int32 lProductID = oPos.oMember.get_lProp("ProductID", 0);
                    
                    if (lProductID != 0)
                    {
                        // Positions without a ProductID keep state 0 and are never locked.
                        lState = TalsaLor.Base.General.ProductTools.glGetProductState(oClientInfo, lProductID);
                    }

                    if (lState != 0)
                    {
                        Boolean bLocked = DataMethods.gbGetDBValue(oClientInfo, "PurchaseOrderLock", "tdProductStates",
                                                "StateID=" + lState.ToString(), false, wfEnumDataSources.wfDataSourceClient);

                        if (bLocked)
                        {
                            // The message text comes first from the product's ProductStateText,
                            // then from the state's PurchaseOrderLockDesc. If both are empty, a
                            // default sentence is built from the state description. Whatever text
                            // is chosen is passed through gsTranslate when it is appended.
                            String sMsgTmp = DataMethods.gsGetDBValue(oClientInfo, "ProductStateText",
                                                                    "tdProducts",
                                                                    "ProductID=" + lProductID.ToString(), "",
                                                                    wfEnumDataSources.wfDataSourceClient);
                            if (sMsgTmp.bIsNullOrEmpty())
                                sMsgTmp = DataMethods.gsGetDBValue(oClientInfo, "PurchaseOrderLockDesc",
                                                                    "tdProductStates",
                                                                    "StateID=" + lState.ToString(), "",
                                                                    wfEnumDataSources.wfDataSourceClient);
                            if (sMsgTmp.bIsNullOrEmpty())
                            {
                                sMsgTmp = DataMethods.gsGetDBValue(oClientInfo, "StateDesc", "tdProductStates",
                                    "StateID=" + lState.ToString(), "", wfEnumDataSources.wfDataSourceClient);
                                sMsgTmp = "Der Artikel hat den Status " + sMsgTmp + " und ist für diese Belegart gesperrt.";
                            }

                            // $1 is replaced by the position number, followed by a line with the
                            // product's entity description.
                            String sMsg = Dictionary.gsTranslate(oClientInfo, "Die Position $1 kann nicht verarbeitet werden.");
                            sMsg = StringFunctions.Replace(sMsg, "$1",
                                    oPos.oMember.get_sProp("PosNumber", ""), true) + StringFunctions.vbCrLf()
                                    + Entities.gsGetEntityDesc(oClientInfo, "Products", lProductID, 3);
                            oPurchaseOrder.oMember.set_Prop("Message", 
                                oPurchaseOrder.oMember.get_sProp("Message", "") + 
                                sMsg + StringFunctions.vbCrLf() +
                                Dictionary.gsTranslate(oClientInfo, sMsgTmp) + StringFunctions.vbCrLf());

                            return false;
                        }
                    }
                }
            }
        }

        // only process order with positions
        if ((GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrdersOnlyProcessWithPos", false, 0, 0)))
        {
            // With OrdersOnlyProcessWithPos set, an order needs at least one undeleted position.
            // An empty collection fails as well.
            Boolean bPosFound = false;
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (!oPos.oMember.get_bProp("PosDeleted", false))
                {
                    bPosFound = true;
                    break;
                }
            }
            if (!bPosFound)
            {
                oPurchaseOrder.oMember.set_Prop("Message", 
                    oPurchaseOrder.oMember.get_sProp("Message", "") +
                    Dictionary.gsTranslate(oClientInfo, "Dieser Beleg hat keine Positionen und kann daher nicht verarbeitet werden. (Administration/Grundlagen/Belegverarbeitung)")
                                                                + StringFunctions.vbCrLf());
                return false;
            }
        }

        // Validate is raised last, so handlers see an order that passed all built-in checks. If a
        // handler sets Return, its Result becomes the outcome; otherwise validation succeeds.
        DynamicObject oInfo = new DynamicObject();
        oInfo.set_Prop("Order", oPurchaseOrder);
        SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "Validate", "", oInfo);
        if (oInfo.get_bProp("Return", false))
            return oInfo.get_bProp("Result", false);
        return true;
    }

    /// <summary>
    /// Reads the first tdPurchaseOrderTypeDivisions row for the order's division and type and
    /// returns whether the type is allowed there, possibly moving DivisionNr. No row means allowed.
    /// A row not marked forbidden is allowed, and moves a never-processed order to TargetDivision
    /// when one is set. A forbidden row refuses, unless it names a target and the order is still in
    /// state 0, in which case the order is moved and allowed.
    /// </summary>
    private static Boolean mbCheckOrderTypeDivision(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
    {
        String sCond = "DivisionNr=" + oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString() +
            " AND OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0).ToString();
        FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo,
            "IsForbidden,TargetDivision",
            "tdPurchaseOrderTypeDivisions", sCond, "", 
            "", wfEnumDataSources.wfDataSourceClient);

        // rs[0] is IsForbidden and rs[1] is TargetDivision, in the column order of the SELECT.
        if ((rs.EOF))
            return true;
        else if (!(rs[0].bValue))
        {
            // Allowed and no target division: nothing changes.
            if ((rs[1].lValue == 0))
                return true;
            else
            {
                // The division moves only for orders in state 0. Processed orders keep theirs but
                // are still allowed.
                if ((oPurchaseOrder.oMember.get_lProp("OrderState", 0) == 0))
                    oPurchaseOrder.oMember.set_Prop("DivisionNr", rs[1].lValue);
                return true;
            }
        }
        else if ((rs[1].lValue == 0))
            return false;
        else if ((oPurchaseOrder.oMember.get_lProp("OrderState", 0) != 0))
            return false;
        else
        {
            // A forbidden type is accepted only by moving a state-0 order to the target division.
            oPurchaseOrder.oMember.set_Prop("DivisionNr", rs[1].lValue);
            return true;
        }
    }


    /// <summary>
    /// Writes one position row. On final saves it first books its state, stock and planning, and it
    /// deletes the row when the position is marked deleted. Returns false only when the stock
    /// booking fails; exceptions are logged and rethrown.
    /// </summary>
    private static Boolean mbSavePurchaseOrderPos (ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                                    PurchaseOrderPos oPurchasePos, Boolean bFinal, PurchaseOrderType oType)
    {
        try
        {
            Int32 lOrderID = oPurchaseOrder.oMember.get_lProp("OrderID", 0);
            Int32 lOrderPosID = oPurchasePos.oMember.get_lProp("OrderPosID", 0);
            // "New" means that no row with this OrderPosID exists yet. The ID itself was already
            // assigned by the caller.
            Boolean bNew = !(DataMethods.gbDBExists(oClientInfo, "OrderPosID",
                                    "tdPurchaseOrderPos", "OrderPosID=" + lOrderPosID.ToString(),
                                    wfEnumDataSources.wfDataSourceClient));

            // State, stock and planning all compare the current BaseQuantity with MainPosQuantity,
            // the quantity booked by the previous final save. For example, a first final save of
            // 10 books +10 and stores 10; a later change to 12 books only +2.
            if (bFinal)
            {
                // positionsstatus
                mbSavePositionState(oClientInfo, oPurchaseOrder, oPurchasePos, oType);

                // lagerzugang/abgang
                if (!(mbSavePositionStock(oClientInfo, oPurchaseOrder, oPurchasePos, oType)))
                    return false;

                // bedarfsliste
                mbSavePositionPlanning(oClientInfo, oPurchaseOrder, oPurchasePos, oType);

                // mainpos beleg -> auftragsbestätigung
                oPurchasePos.oMember.set_Prop("MainPosQuantity", 
                            oPurchasePos.oMember.get_cProp("BaseQuantity", 0));
            }

            // delete position
            if (oPurchasePos.oMember.get_lProp("PosDeleted", 0) != 0
                && (bFinal || oPurchasePos.oMember.get_cProp("MainPosQuantity", 0) == 0))
            {
                // A deleted position is removed when saving final, or when it was never booked
                // (MainPosQuantity 0). An existing row loses its serials, variants, references,
                // attributes (entity 4100) and the row itself, and blanket-order links to it are
                // set to null.
                if (!(bNew))
                {
                    // tdPurchaseOrderPosSerialNumbers
                    DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPosSerialNumbers", 
                        "OrderPosID=" + lOrderPosID.ToString());

                    // tdPurchaseOrderPosVariants
                    DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPosVariants", 
                        "OrderPosID=" + lOrderPosID.ToString());

                    // tdPurchaseOrderPosReferences
                    DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPosReferences", 
                        "OrderPosID=" + lOrderPosID.ToString());

                    // attributes
                    DataMethods2.glDBDelete(oClientInfo, "tdAttributeValues", 
                        "EntityID=4100 AND RecordID=" + lOrderPosID.ToString());

                    // tdPurchaseOrderPos
                    DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPos", "OrderPosID=" + lOrderPosID.ToString());

                    // tdBlanketPurchaseOrderProductPos
                    DataMethods2.glDBUpdate(oClientInfo, "tdBlanketPurchaseOrderProductPos",
                        "PurchaseOrderPosIDOrder=NULL", "PurchaseOrderPosIDOrder=" + lOrderPosID.ToString());
                    // Both blanket link columns are cleared, so a blanket position never keeps
                    // pointing at a removed order or delivery position.
                    DataMethods2.glDBUpdate(oClientInfo, "tdBlanketPurchaseOrderProductPos",
                        "PurchaseOrderPosIDDelivery=NULL", "PurchaseOrderPosIDDelivery=" + lOrderPosID.ToString());
                }

                // aus der verwalteten collection löschen
                oPurchaseOrder.Positions.bRemove(oPurchasePos.oMember.get_lProp("PosIndex", 0));
                // After the removal, PosIndex is renumbered so that the next removal by index hits
                // the right entry. The caller iterates over a separate copy.
                Int32 lPos = 0;
                foreach (PurchaseOrderPos oOrderPos in oPurchaseOrder.Positions)
                {
                    oOrderPos.oMember.set_Prop("PosIndex", lPos);
                    lPos = lPos + 1;
                }

                // Deleted positions stop here and skip the insert, attribute, reference and
                // variant steps.
                return true;
            }
            
            String sSql;
            String sFields;
            String sValues;

            // speichern
            if (bNew)
            {
                // DivisionNr and OrderID are taken from the order and excluded from the builder,
                // so a position always follows its header.
                sFields = "DivisionNr,OrderID";
                sValues = oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString() + "," + lOrderID.ToString();

                // The empty recordset (1=2) supplies the column sizes and the columns for the
                // insert.
                Recordset rsPosition = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderPos", "1=2",
                    "", "", wfEnumDataSources.wfDataSourceClient);
                // PosNumber is cut to its column size explicitly before the general length fix.
                oPurchasePos.oMember.set_Prop("PosNumber", StringFunctions.Left(oPurchasePos.oMember.get_sProp("PosNumber", ""), rsPosition.get_Item("PosNumber").Size));
                DynamicObjectTools.gbFixFieldLengths(oClientInfo, oPurchasePos.oMember, rsPosition);

                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oPurchasePos.oMember,
                    rsPosition, "DivisionNr,OrderID", ref sFields, ref sValues);
                rsPosition.Close();

                sSql = "INSERT INTO tdPurchaseOrderPos(" + sFields + ") VALUES(" + sValues + ")";
                DataMethods2.glDBExecute(oClientInfo, sSql);
            }
            else
            {
                // tdPurchaseOrderPos
                sValues = "";
                // The update path cuts PosNumber but does not call gbFixFieldLengths.
                Recordset rsPosition = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderPos", "OrderPosID=" + lOrderPosID.ToString(),
                    "", "", wfEnumDataSources.wfDataSourceClient);
                oPurchasePos.oMember.set_Prop("PosNumber", StringFunctions.Left(oPurchasePos.oMember.get_sProp("PosNumber", ""), rsPosition.get_Item("PosNumber").Size));
                DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oPurchasePos.oMember, rsPosition,
                                            "DivisionNr,OrderID", ref sValues);
                rsPosition.Close();
                
                // The UPDATE is skipped when the builder produced nothing to write.
                if (sValues.bIsNotNullOrEmpty())
                    DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderPos", sValues, "OrderPosID=" + lOrderPosID.ToString());
            }
            // attributes
            mbSaveAttributes(oClientInfo, oPurchaseOrder, oPurchasePos);

            // References of a new position are inserted in full. For existing positions they are
            // rewritten only when mbPosReferencesDirty is set.
            if (bNew)
            {
                // references
                foreach (PurchaseOrderPosRef oPosRef in oPurchasePos.PosReferences)
                {
                    sSql = "INSERT INTO tdPurchaseOrderPosReferences(OrderPosID,ReferenceType,ReferenceID)" +
                                "VALUES(" + lOrderPosID.ToString() + "," + oPosRef.lReferenceType.ToString()
                                + "," + oPosRef.lReferenceID.ToString() + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSql);
                }
            }
            else
            {
                // Dirty references are replaced by deleting all rows and inserting the current
                // list.
                if ((oPurchasePos.oMember.get_lProp("mbPosReferencesDirty", 0) != 0))
                {
                    sSql = "DELETE FROM tdPurchaseOrderPosReferences WHERE OrderPosID=" + lOrderPosID.ToString();
                    DataMethods2.glDBExecute(oClientInfo, sSql);

                    // references
                    foreach (PurchaseOrderPosRef oPosRef in oPurchasePos.PosReferences)
                    {
                        sSql = "INSERT INTO tdPurchaseOrderPosReferences(OrderPosID,ReferenceType,ReferenceID)" +
                                    "VALUES(" + lOrderPosID.ToString() + "," + oPosRef.lReferenceType.ToString()
                                    + "," + oPosRef.lReferenceID.ToString() + ")";
                        DataMethods2.glDBExecute(oClientInfo, sSql);
                    }
                }
            }

            // variants
            if (oPurchasePos.oMember.get_lProp("HasVariants", 0) != 0
                || oPurchasePos.oMember.get_lProp("HasSerialNumbers", 0) != 0)
                mbSavePosVariants(oClientInfo, oPurchaseOrder, oPurchasePos);

            return true;
        }
        catch (System.Exception ex)
        {
            oClientInfo.LogSysEvent("Error in mbSavePurchaseOrderPos: " + ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Adds this position's quantity change to its main position's State1 to State10 counters
    /// according to the type's lStateOutput bitmask, creating the main position on first use. It
    /// then recomputes the completion flags. Only product and text positions (PosType 1 or 2) are
    /// handled.
    /// </summary>
    private static Boolean mbSavePositionState(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos, 
                                    PurchaseOrderType oType)
    {
        String sSql = "";
        String sValues = "";
        String sFields = "";
        Decimal[] aState = new Decimal[11];

        try
        {
            Int32 i;
            Int32 lMainPosID;
            Boolean bDeleted;
            Boolean bSuccess = false;
            Int32 lPosType = oPurchasePos.oMember.get_lProp("PosType", 0);
            // All other position types return true without touching any main position.
            if (!(lPosType == 1 || lPosType == 2))
            {
                // nur Artikel- u. Textpositionen werden verarbeitet
                return true;
            }
            bDeleted = oPurchasePos.oMember.get_bProp("PosDeleted", false);
            lMainPosID = oPurchasePos.oMember.get_lProp("MainPosID", 0);

            // Types with lStateOutput 0 move no quantities. They only pass manual or order-level
            // completion on to an existing main position.
            if (oType.lStateOutput == 0)
            {
                // kein Update der Auftragspositionen

                if (lMainPosID != 0 && !bDeleted)
                {
                    // erledigt-markierungen nachziehen
                    if (oPurchasePos.oMember.get_bProp("PosCompleted", false)
                        || oPurchaseOrder.oMember.get_bProp("OrderCompleted", false))
                    {
                        // Full completion sets both Completed1 and Completed2. Completion of the
                        // first stage alone, handled in the next branch, sets only Completed1.
                        sSql = "UPDATE tdPurchaseOrderMainPos" +
                            " SET " + " Completed1 = -1 "
                            + ", Completed2 = -1 "
                            + " WHERE " + "MainPositionID" + "= " + lMainPosID.ToString();
                        DataMethods2.glDBExecute(oClientInfo, sSql);
                    }
                    else if (oPurchasePos.oMember.get_bProp("PosCompleted1", false)
                        || oPurchaseOrder.oMember.get_bProp("OrderCompleted1", false))
                    {
                        sSql = "UPDATE tdPurchaseOrderMainPos" +
                            " SET " + " Completed1 = -1 "
                            + " WHERE " + "MainPositionID" + "= " + lMainPosID.ToString();
                        DataMethods2.glDBExecute(oClientInfo, sSql);
                    }
                }

                return true;
            }

            // Bit i of the absolute lStateOutput selects column State(i+1), and the sign of
            // lStateOutput sets the direction. For example, 6 (binary 110) selects State2 and
            // State3; with BaseQuantity 12 and MainPosQuantity 10 each gets +2, and with -6 each
            // gets -2.
            for (i = 0; i <= 9; i++)
            {
                // A deleted position reverses everything it booked, using -MainPosQuantity in
                // place of the difference.
                if ((Math.Abs(oType.lStateOutput) & DataTypeFunctions.glCInt(Math.Pow(2.0, (Double)i))) != 0)
                {
                    if ((bDeleted))
                        aState[i] = Math.Sign(oType.lStateOutput) * -oPurchasePos.oMember.get_cProp("MainPosQuantity", 0);
                    else
                        aState[i] = Math.Sign(oType.lStateOutput) * (oPurchasePos.oMember.get_cProp("BaseQuantity", 0)
                                                        - oPurchasePos.oMember.get_cProp("MainPosQuantity", 0));
                }
            }

            // Without a main position, one is created with a new ID that is stored in the
            // position, so later documents can link to it. InitialOrderID records this order.
            if (lMainPosID == 0)
            {
                lMainPosID = RecordID.glGetNextRecordID(oClientInfo, "tdPurchaseOrderMainPos");
                oPurchasePos.oMember.set_Prop("MainPosID", (Object)lMainPosID);
                for (i = 0; i <= 9; i++)
                {
                    if (aState[i] != 0)
                    {
                        sFields = sFields + ",State" + (i + 1).ToString();
                        sValues = sValues + "," + DataTypeFunctions.Str(aState[i]);
                    }
                }
                // Only non-zero counters are listed. For example, a delta only in State1 inserts
                // just MainPositionID, InitialOrderID, ProductID and State1.
                sSql = "INSERT INTO tdPurchaseOrderMainPos(" + "MainPositionID" + ",InitialOrderID,ProductID"
                    + sFields + ") VALUES(" + lMainPosID.ToString() + "," + oPurchaseOrder.lOrderID.ToString() + "," +
                    oPurchasePos.oMember.get_lProp("ProductID", 0).ToString() + sValues + ")";
            }
            else
            {
                // Existing main positions get relative increments (State_n = State_n + delta), so
                // concurrent documents add up instead of overwriting each other's values.
                for (i = 0; i <= 9; i++)
                {
                    if (aState[i] != 0)
                    {
                        if (sValues.bIsNotNullOrEmpty())
                            sValues = sValues + ", ";
                        sValues = sValues + "State" + (i + 1).ToString() + 
                            " = State" + (i + 1).ToString() + "+" + DataTypeFunctions.Str(aState[i]);
                    }
                }

                // With no non-zero delta, no UPDATE is built and the method counts as successful.
                if (sValues.bIsNotNullOrEmpty())
                    sSql = "UPDATE tdPurchaseOrderMainPos SET " + sValues + " WHERE " +
                        "MainPositionID" + "=" + lMainPosID.ToString();
            }


            // Success means the statement reported at least one affected row.
            if (sSql.bIsNotNullOrEmpty())
                bSuccess = DataMethods2.glDBExecute(oClientInfo, sSql) != 0;
            else
                bSuccess = true;

            // Erledigt-Kennzeichen berechnen
            sSql = "UPDATE tdPurchaseOrderMainPos" +
                " SET " + " Completed1 = CASE WHEN State1 <= State2 THEN -1 ELSE 0 END "
                        + ", Completed2 = CASE WHEN State2 = State3 THEN -1 ELSE 0 END "
                + " WHERE " + "MainPositionID" + "= " + lMainPosID.ToString();
            // Completed1 is -1 when State1 <= State2, and Completed2 is -1 when State2 = State3.
            // For example, State1 10 and State2 10 give Completed1 -1.
            DataMethods2.glDBExecute(oClientInfo, sSql);

            // erledigt-markierungen nachziehen
            if (!bDeleted 
                && (oPurchasePos.oMember.get_bProp("PosCompleted", false)
                        || oPurchaseOrder.oMember.get_bProp("OrderCompleted", false)))
            {
                // Manual completion flags on the position or order are applied after the computed
                // flags, so they always win.
                sSql = "UPDATE tdPurchaseOrderMainPos" +
                    " SET " + " Completed1 = -1 "
                    + ", Completed2 = -1 "
                    + " WHERE " + "MainPositionID" + "= " + lMainPosID.ToString();
                DataMethods2.glDBExecute(oClientInfo, sSql);
            }
            // The first-stage completion is applied the same way, also after the computed flags.
            if (!bDeleted 
                && (oPurchasePos.oMember.get_bProp("PosCompleted1", false)
                    || oPurchaseOrder.oMember.get_bProp("OrderCompleted1", false)))
            {
                sSql = "UPDATE tdPurchaseOrderMainPos" +
                    " SET " + " Completed1 = -1 "
                    + " WHERE " + "MainPositionID" + "= " + lMainPosID.ToString();
                DataMethods2.glDBExecute(oClientInfo, sSql);
            }

            return bSuccess;
        }
        catch (System.Exception ex)
        {
            oClientInfo.LogSysEvent("Error in mbSavePositionState: " + ex.Message);
            throw ex;
        }
    }

    /// <summary>
    /// Books the position's stock movement and returns false only when a booking fails; the error
    /// text is appended to the order's Message. With one database edition check the movement goes
    /// through a stock session position; with the other the product's Stock and ValuationPrice
    /// columns are updated directly.
    /// </summary>
    private static Boolean mbSavePositionStock(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                    PurchaseOrderPos oPurchasePos, PurchaseOrderType oType)
    {
        String sSql, sMsg;
        Int32 lPosType;
        Decimal dblBookingQuantity, dblMEK;
        dblMEK = 0;
        Recordset rsProducts;
        Boolean bSuccess;
        Stock.StockMain.StockSessionPos oSessionPos;
        Boolean bNeedNewSession = false;
        DynamicObject oEventInfo;
        Boolean bHandled = false;

        // keine Bewegung
        if ((oPurchasePos.oMember.get_bProp("NoStockMovement", false)))
            return true;

        try
        {
            // Only product positions (PosType 1) of stock-moving types are booked.
            lPosType = oPurchasePos.oMember.get_lProp("PosType", 0);
            if ((oType.lWarehouseStock == 0) || !(lPosType == 1))
            {
                // nur Artikelpositionen werden verarbeitet
                return true;
            }

            // ProductType is refreshed from the product row before the stock check below uses it.
            oPurchasePos.oMember.set_Prop("ProductType",
                    DataMethods.glGetDBValue(oClientInfo, "ProductType", 
                    "tdProducts", "ProductID=" + oPurchasePos.oMember.get_lProp("ProductID", 0).ToString(),
                    0, wfEnumDataSources.wfDataSourceClient));

            // Products whose type is not a stock type are skipped.
            if (DataMethods.glGetDBValue(oClientInfo, "IsStock", "tdProductTypes",
                    "ProductTypeID=" + oPurchasePos.oMember.get_lProp("ProductType", 0).ToString(), 0, 
                    wfEnumDataSources.wfDataSourceClient) == 0)
            {
                // nur Lagerartikel werden verarbeitet
                return true;
            }

            // From here on, the early exits return true.
            bNeedNewSession = true;

            // A position with neither a current nor a previously booked quantity has nothing to
            // book or reverse.
            if (oPurchasePos.oMember.get_cProp("Quantity", 0) == 0 && oPurchasePos.oMember.get_cProp("MainPosQuantity", 0) == 0)
                return bNeedNewSession;

            // Session-based booking path.
            if (Editions.gbCheckDBEditions(oClientInfo, "WWS,KFM2"))
            {
                // Lager

                if (oPurchasePos.oMember.get_lProp("StockPosID", 0) != 0)
                {
                    // A StockPosID whose session position no longer exists is reset to 0, so a new
                    // booking is created instead of one being updated.
                    if (!(DataMethods.gbDBExists(oClientInfo, "PosID", "tdStockSessionPos", 
                                "PosID=" + oPurchasePos.oMember.get_lProp("StockPosID", 0).ToString(),
                                wfEnumDataSources.wfDataSourceClient)))
                        oPurchasePos.oMember.set_Prop("StockPosID", 0);
                }

                // A deleted position that never produced a booking has nothing to reverse.
                if ((oPurchasePos.oMember.get_lProp("PosDeleted", 0) != 0) && oPurchasePos.oMember.get_lProp("StockPosID", 0) == 0)
                    return bNeedNewSession;

                // The session position is filled from the order and the position. PosID 0 creates
                // a new entry, and an existing PosID updates that entry.
                oSessionPos = new Stock.StockMain.StockSessionPos();
                DynamicObject oSessionProp = oSessionPos.oProperties;
                oSessionProp.set_Prop("PosID", oPurchasePos.oMember.get_lProp("StockPosID", 0));
                oSessionProp.set_Prop("SessionID", oPurchaseOrder.oMember.get_lProp("StockSessionID", 0));
                // The property OrderStockBooking_UseSessionDivision books against the client's
                // current division rather than the order's division.
                if (GeneralProperties.gbGetGeneralPropertyCache(oClientInfo, "OrderStockBooking_UseSessionDivision", 0))
                    oSessionProp.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
                else
                    oSessionProp.set_Prop("DivisionNr", oPurchaseOrder.oMember.get_lProp("DivisionNr", 0));
                oSessionProp.set_Prop("ProductID", oPurchasePos.oMember.get_lProp("ProductID", 0));
                oSessionProp.set_Prop("SourceWarehouseID", oPurchasePos.oMember.get_lProp("WarehouseID", 0));
                oSessionProp.set_Prop("TargetWarehouseID", oPurchasePos.oMember.get_lProp("WarehouseID", 0));
                oSessionProp.set_Prop("Quantity", oPurchasePos.oMember.get_cProp("Quantity", 0));
                oSessionProp.set_Prop("Unit", oPurchasePos.oMember.get_sProp("Unit", ""));
                oSessionProp.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
                oSessionProp.set_Prop("MovementDate", oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue));
                oSessionProp.set_Prop("ReferenceInfo", oPurchaseOrder.lOrderID);
                oSessionProp.set_Prop("ReferenceEntity", "PurchaseOrders");
                oSessionProp.set_Prop("PosState", (Int32)Stock.StockMain.StockSessionPos.wfEnumPosStates.wfStatePosUnprocessed);

                // An order-level DefaultWarehouse overrides the position's warehouse for both the
                // source and the target side.
                if (oPurchaseOrder.oMember.get_lProp("DefaultWarehouse", 0) != 0)
                {
                    oSessionProp.set_Prop("SourceWarehouseID", oPurchaseOrder.oMember.get_lProp("DefaultWarehouse", 0));
                    oSessionProp.set_Prop("TargetWarehouseID", oPurchaseOrder.oMember.get_lProp("DefaultWarehouse", 0));
                }

                // With OrderStockBooking_UseDeliveryDate, the movement is dated by the position's
                // delivery date instead of the booking date.
                if (GeneralProperties.gbGetGeneralPropertyCache(oClientInfo, "OrderStockBooking_UseDeliveryDate", 0))
                    oSessionProp.set_Prop("MovementDate", oPurchasePos.oMember.get_dtProp("DeliveryDate", System.DateTime.MinValue));

                // StockInfoID is passed on only when the position has one.
                if ((oPurchasePos.oMember.get_lProp("StockInfoID", 0) != 0))
                    oSessionProp.set_Prop("StockInfoID", oPurchasePos.oMember.get_lProp("StockInfoID", 0));

                // if order is canceled and session is filled with the same process
                if ((oPurchasePos.oMember.get_cProp("Quantity", 0) >= 0 && oPurchasePos.oMember.get_cProp("MainPosQuantity", 0) < 0)
                    || (oPurchasePos.oMember.get_cProp("Quantity", 0) <= 0 && oPurchasePos.oMember.get_cProp("MainPosQuantity", 0) > 0))
                {
                    // operation opposite to the intitial

                    bSuccess = oSessionPos.bRemovePositionDirect(oClientInfo);
                    // When the sign of the quantity changes or drops to zero compared with what
                    // was booked, the old booking is removed first. For example, MainPosQuantity 5
                    // with Quantity -2 removes the +5 entry and then books 2 in the other
                    // direction.
                    if (!bSuccess)
                    {
                        // $1, $2 and $3 take position number, product number and name, with
                        // apostrophes in the name escaped as \'. The line ends with a literal
                        // backslash-n.
                        sMsg = Dictionary.gsTranslate(oClientInfo, "Position $1 ( $2, $3 ):");
                        sMsg = StringFunctions.Replace(sMsg, "$1", oPurchasePos.oMember.get_sProp("PosNumber", ""), true);
                        sMsg = StringFunctions.Replace(sMsg, "$2", oPurchasePos.oMember.get_sProp("ProductNumber", ""), true);
                        sMsg = StringFunctions.Replace(sMsg, "$3", StringFunctions.Replace(
                                    oPurchasePos.oMember.get_sProp("Name1", ""), "'", "\\'", true), true);
                        if ((oClientInfo.oErrors.lCount() > 0))                            
                            oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "")
                                    + sMsg + " " + oClientInfo.oErrors.oItem(0).sText + "\\n");
                        else
                            oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "")
                                    + sMsg + " " + Dictionary.gsTranslate(oClientInfo, "Fehler bei Lagerbuchung") + "\\n");
                        return false;
                    }
                    // bHandled records that the old booking is already gone, so the delete branch
                    // below does not remove it a second time.
                    bHandled = true;
                    oPurchasePos.oMember.set_Prop("StockPosID", 0);
                    if (oPurchasePos.oMember.get_cProp("Quantity", 0) == 0)
                    {
                        // nothing to do
                        return true;
                    }

                    // reset properties for new booking in different direction
                    oSessionProp.set_Prop("PosID", 0);
                    // PosID 0 makes the save create a new session position in the new direction.
                    oSessionProp.set_Prop("PosState", (Int32)Stock.StockMain.StockSessionPos.wfEnumPosStates.wfStatePosUnprocessed);
                }

                // Direction: a negative stock type books outgoing, and a negative quantity flips
                // the direction and is booked as its absolute value. For example, a positive type
                // with quantity -3 books 3 as a negative correction.
                Boolean bRevType = (oType.lWarehouseStock < 0);
                if (oSessionProp.get_cProp("Quantity", 0) < 0)
                {
                    oSessionProp.set_Prop("Quantity", -oSessionProp.get_cProp("Quantity", 0));
                    bRevType = !bRevType;
                }

                // Outgoing movements have no target warehouse.
                if (bRevType)
                {
                    oSessionProp.set_Prop("MovementType", (Int32)Stock.StockMovement.PublicEnums.wfEnumStockMovementTypes.wfMovementTypeNegativeCorrection);
                    oSessionProp.set_Prop("TargetWarehouseID", 0);
                }
                else
                {
                    // Incoming movements carry a price from mcGetPosStockInPrice and have no
                    // source warehouse.
                    oSessionProp.set_Prop("Price", mcGetPosStockInPrice(oClientInfo, oPurchaseOrder, oPurchasePos, oType));
                    oSessionProp.set_Prop("MovementType", (Int32)Stock.StockMovement.PublicEnums.wfEnumStockMovementTypes.wfMovementTypePositiveCorrection);
                    oSessionProp.set_Prop("SourceWarehouseID", 0);

                    // An existing incoming entry without a target warehouse keeps the target
                    // stored on its session position.
                    if (oSessionProp.get_lProp("TargetWarehouseID", 0) == 0 && oSessionProp.get_lProp("PosID", 0) != 0)
                        oSessionProp.set_Prop("TargetWarehouseID", DataMethods.glGetDBValue(oClientInfo, "TargetWarehouseID", 
                                            "tdStockSessionPos", "PosID=" + oSessionProp.get_lProp("PosID", 0).ToString(),
                                            0, wfEnumDataSources.wfDataSourceClient));
                }

                // Positions with variants or serial numbers pass their detail as XML in
                // ProductInfo.
                if ((oPurchasePos.oMember.get_lProp("HasVariants", 0) != 0) ||
                    (oPurchasePos.oMember.get_lProp("HasSerialNumbers", 0) != 0))
                    oSessionProp.set_Prop("ProductInfo", 
                        PurchaseOrderPosTools.gsGetStockVariantXml(oClientInfo, oPurchaseOrder, oPurchasePos, true));

                // A position-specific movement type overrides the direction-based one.
                if (oPurchasePos.oMember.get_lProp("CustomizedStockMovementType", 0) != 0)
                    oSessionProp.set_Prop("MovementType", oPurchasePos.oMember.get_lProp("CustomizedStockMovementType", 0));

                // The error list is cleared, so any entry read below comes from this booking.
                oClientInfo.oErrors.bClear();
                // A deleted or zero-quantity position removes its booking unless it was already
                // removed above. On success StockPosID is reset to 0.
                if ((oPurchasePos.oMember.get_bProp("PosDeleted", false)) || oPurchasePos.oMember.get_cProp("Quantity", 0) == 0)
                {
                    if (bHandled)
                        bSuccess = true;
                    else
                        bSuccess = oSessionPos.bRemovePositionDirect(oClientInfo);
                    if ((bSuccess))
                        oPurchasePos.oMember.set_Prop("StockPosID", 0);
                }
                else
                {
                    // The StockMovement before-event receives order, position and session
                    // position. A handler setting SkipDefaultBooking replaces the booking, and its
                    // Result becomes the success value.
                    oEventInfo = new DynamicObject();
                    oEventInfo.set_Prop("PurchaseOrder", oPurchaseOrder);
                    oEventInfo.set_Prop("PurchaseOrderPos", oPurchasePos);
                    oEventInfo.set_Prop("SessionPos", oSessionPos);
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, 
                        "PurchaseOrderPos", "StockMovement", "", oEventInfo);

                    // When the default booking is skipped, StockPosID is left unchanged.
                    if (oEventInfo.get_bProp("SkipDefaultBooking", false))
                        bSuccess = oEventInfo.get_bProp("Result", false);
                    else
                    {
                        // After a save, the session position's PosID is stored as StockPosID so
                        // that the next final save updates the same entry.
                        bSuccess = oSessionPos.bSavePositionDirect(oClientInfo, 
                                        oPurchaseOrder.oMember.get_lProp("StockSessionID", 0),
                                        Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.wfProcessModeOrder);
                        if ((oSessionPos.oProperties.get_lProp("PosID", 0) != 0))
                            oPurchasePos.oMember.set_Prop("StockPosID", oSessionPos.oProperties.get_lProp("PosID", 0));
                    }
                }

                if (!(bSuccess))
                {
                    sMsg = Dictionary.gsTranslate(oClientInfo, "Position $1 ( $2, $3 ):");
                    sMsg = StringFunctions.Replace(sMsg, "$1", oPurchasePos.oMember.get_sProp("PosNumber", ""), true);
                    sMsg = StringFunctions.Replace(sMsg, "$2", oPurchasePos.oMember.get_sProp("ProductNumber", ""), true);
                    sMsg = StringFunctions.Replace(sMsg, "$3", StringFunctions.Replace(
                                oPurchasePos.oMember.get_sProp("Name1", ""), "'", "\\'", true), true);
                    if ((oClientInfo.oErrors.lCount() > 0))                        
                        oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "")
                                                                + sMsg + " " + oClientInfo.oErrors.oItem(0).sText + "\\n");
                    else
                        oPurchaseOrder.oMember.set_Prop("Message", oPurchaseOrder.oMember.get_sProp("Message", "")
                                                                + sMsg + " " + Dictionary.gsTranslate(oClientInfo, "Fehler bei Lagerbuchung") + "\\n");
                    return false;
                }
            }
            else if (Editions.gbCheckDBEditions(oClientInfo, "KFM2,FIL"))
            {
                // Filialen

                // quantity
                if ((oPurchasePos.oMember.get_bProp("PosDeleted", false)))
                    dblBookingQuantity = -oPurchasePos.oMember.get_cProp("MainPosQuantity", 0);
                else
                    dblBookingQuantity = oPurchasePos.oMember.get_cProp("BaseQuantity", 0) -
                                            oPurchasePos.oMember.get_cProp("MainPosQuantity", 0);
                // Direct-update path: the booked difference is multiplied by the type's
                // lWarehouseStock. For example, BaseQuantity 12, MainPosQuantity 10 and type 1
                // give +2; a deleted position with 10 booked gives -10.
                dblBookingQuantity = oType.lWarehouseStock * dblBookingQuantity;

                // mean price
                if (oPurchasePos.oMember.get_cProp("BaseQuantity", 0) != 0)
                    dblMEK = Math.Abs(oPurchasePos.oMember.get_cProp("InternalTurnover", 0) / 
                            oPurchasePos.oMember.get_cProp("BaseQuantity", 0));

                // A missing product row returns true without any update.
                rsProducts = DataMethods.grsGetDBRecordset(oClientInfo, "Stock,ValuationPrice", 
                    "tdProducts",
                    "ProductID=" + oPurchasePos.oMember.get_lProp("ProductID", 0).ToString(), "",
                    "", wfEnumDataSources.wfDataSourceClient);
                if (rsProducts.EOF)
                    return bNeedNewSession;
                // Incoming stock is priced at |InternalTurnover / BaseQuantity|, and outgoing
                // stock at the product's current ValuationPrice.
                if ((dblBookingQuantity < 0))
                    dblMEK = rsProducts.get_Fields("ValuationPrice").cValue;
                // If stock is at or below 0, or would become 0, the price is replaced outright.
                // Otherwise it becomes the weighted mean (ValuationPrice*Stock +
                // MEK*qty)/(Stock+qty). For example, 10 units at 4 plus 5 at 7 give (40+35)/15 =
                // 5.
                if ((rsProducts.get_Fields("Stock").cValue <= 0))
                    sSql = "Stock = Stock + " + DataTypeFunctions.Str(dblBookingQuantity) 
                        + ", ValuationPrice=" + DataTypeFunctions.Str(dblMEK);
                else if ((rsProducts.get_Fields("Stock").cValue + dblBookingQuantity == 0))
                    sSql = "Stock = Stock + " + DataTypeFunctions.Str(dblBookingQuantity) 
                        + ", ValuationPrice=" + DataTypeFunctions.Str(dblMEK);
                else
                    sSql = "Stock = Stock + " + DataTypeFunctions.Str(dblBookingQuantity) 
                        + ", ValuationPrice= ( ValuationPrice * Stock + " + DataTypeFunctions.Str(
                        dblMEK * dblBookingQuantity) + " ) /( Stock + " + DataTypeFunctions.Str(dblBookingQuantity) + " )";
                rsProducts.Close();
                // The result reflects whether the product row was updated.
                bNeedNewSession = DataMethods2.glDBUpdate(oClientInfo, "tdProducts", sSql,
                                "ProductID=" + oPurchasePos.oMember.get_lProp("ProductID", 0).ToString()) != 0;
            }

            return bNeedNewSession;
        }
        catch (System.Exception ex)
        {
            oClientInfo.LogSysEvent(ex, "Error in PurchaseOrderMethods.mbSavePositionStock");
            throw ex;
        }
    }

    /// <summary>
    /// Maintains the planning rows (PlanningType 1) for the position's main position, which carry
    /// the quantity still open across all documents of that main position. A SavePositionPlanning
    /// before-event handler may take over by setting Return and Result.
    /// </summary>
    private static Boolean mbSavePositionPlanning(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                    PurchaseOrderPos oPurchasePos, PurchaseOrderType oType)
    {
        String sSql = "";
        String sCond;
        Decimal dblPlanningQuantity;
        Int32 lPosType;
        Int32 lMainPosID;
        Int32 lOrderPosID;
        String sTables;
        System.DateTime dtPlanningDate = System.DateTime.MinValue;
        Boolean bDeleted;
        Boolean bPlanningResult = false;
        Boolean bCompleted;
        Int32 lProjectID;
        Int32 lWarehouseID;
        Collection oVariants = null;

        // The event object carries order, position and type, so a handler has everything it needs
        // to do the planning itself.
        DynamicObject oEventInfo = new DynamicObject();
        oEventInfo.set_Prop("PurchaseOrder", oPurchaseOrder);
        oEventInfo.set_Prop("PurchasePos", oPurchasePos);
        oEventInfo.set_Prop("PurchaseOrderType", oType);
        SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "SavePositionPlanning", "", oEventInfo);
        if ((oEventInfo.get_bProp("Return", false)))
        {
            return oEventInfo.get_bProp("Result", false);
        }

        // The order's default warehouse wins over the position's warehouse.
        lWarehouseID = oPurchaseOrder.oMember.get_lProp("DefaultWarehouse", 0);
        if (lWarehouseID == 0)
            lWarehouseID = oPurchasePos.oMember.get_lProp("WarehouseID", 0);

        // The position's project wins over the order's project.
        lProjectID = oPurchasePos.oMember.get_lProp("ProjectID", 0);
        if (lProjectID == 0) lProjectID = oPurchaseOrder.oMember.get_lProp("ProjectID", 0);

        try
        {
            bDeleted = oPurchasePos.oMember.get_bProp("PosDeleted", false);
            // Any completion flag on position or order counts, but a deleted position is never
            // treated as completed, so its planning row can still be rewritten.
            bCompleted = oPurchasePos.oMember.get_bProp("PosCompleted", false)
                || oPurchaseOrder.oMember.get_bProp("OrderCompleted", false) || oPurchasePos.oMember.get_bProp("PosCompleted1", false) || oPurchaseOrder.oMember.get_bProp("OrderCompleted1", false);
            if (bDeleted) bCompleted = false;
            lPosType = oPurchasePos.oMember.get_lProp("PosType", 0);
            if (!((lPosType == 1 
                || lPosType == 2)))
            {
                // nur Artikel- u. Textpositionen werden verarbeitet
                return true;
            }

            // This position contributes its full BaseQuantity times the type's lPlanningOperation,
            // or 0 when deleted.
            if (bDeleted) dblPlanningQuantity = 0; 
            else dblPlanningQuantity = oPurchasePos.oMember.get_cProp("BaseQuantity", 0);

            // The sign comes from the type. A positive sum later means nothing is left open.
            dblPlanningQuantity = oType.lPlanningOperation * dblPlanningQuantity;

            lMainPosID = oPurchasePos.oMember.get_lProp("MainPosID", 0);

            // Without a main position and without a planning operation there is nothing to plan.
            if (lMainPosID == 0 && oType.lPlanningOperation == 0)
            {
                return true;
            }

            // The join reaches each position's type through its order, so the other documents can
            // be weighted by their own PlanningOperation.
            sTables = "tdPurchaseOrderPos sp " +
                " INNER JOIN tdPurchaseOrderMainPos mp ON sp.MainPosID=mp.MainPositionID " +
                " INNER JOIN tdPurchaseOrders so ON sp.OrderID=so.OrderID " +
                " INNER JOIN tdPurchaseOrderTypes ot ON so.OrderType=ot.OrderType";

            // Other undeleted positions of the same main position, in types with a planning
            // operation, contribute their last booked MainPosQuantity. This position uses its
            // current BaseQuantity, because MainPosQuantity is updated only after planning. For
            // example, this order with -1 and 10 plus a receipt with +1 and 4 gives -6.
            sCond = "sp.MainPosID=" + lMainPosID.ToString() +
                " AND mp.MainPositionID=" + lMainPosID.ToString() +
                " AND ot.PlanningOperation<>0 " +
                " AND sp.PosDeleted=0 AND sp.OrderPosID<>" + oPurchasePos.oMember.get_lProp("OrderPosID", 0).ToString();

            // bestellmengen des gesamten vorgangs ermitteln
            dblPlanningQuantity = dblPlanningQuantity + DataMethods.gcGetDBValue(oClientInfo,
                            "SUM(" + "MainPosQuantity" + " * ot.PlanningOperation)", sTables, 
                            sCond, (Decimal)0.0, wfEnumDataSources.wfDataSourceClient);

            // The initial position is the one belonging to the order that created the main
            // position. Planning rows are attached to it.
            lOrderPosID = DataMethods.glGetDBValue(oClientInfo, "OrderPosID", "tdPurchaseOrderPos"
                            + " sp INNER JOIN tdPurchaseOrderMainPos mp ON " + 
                    " sp.OrderID=mp.InitialOrderID AND sp.MainPosID=mp.MainPositionID", 
                    " mp.MainPositionID=" + lMainPosID.ToString() +
                    " AND sp.MainPosID=" + lMainPosID.ToString(),
                     0, wfEnumDataSources.wfDataSourceClient);
            // If no initial position is found, or this is the initial position, its own ID and
            // delivery date are used. Otherwise the initial position's delivery date is read.
            if (lOrderPosID == 0 || lOrderPosID == oPurchasePos.oMember.get_lProp("OrderPosID", 0))
            {
                // initialauftrag
                lOrderPosID = oPurchasePos.oMember.get_lProp("OrderPosID", 0);

                dtPlanningDate = oPurchasePos.oMember.get_dtProp("DeliveryDate", System.DateTime.MinValue);
            }
            else
                dtPlanningDate = (System.DateTime)DataMethods.gdtGetDBValue(oClientInfo, "DeliveryDate",
                    "tdPurchaseOrderPos", "OrderPosID" + "=" + lOrderPosID.ToString(),
                    System.DateTime.MinValue, wfEnumDataSources.wfDataSourceClient);            

            // Varianten prüfen
            if (PurchaseOrderPosVarTools.gbCheckPlanningVariants(oClientInfo, oPurchaseOrder, oPurchasePos))
            {
                // predict planning list

                // delete main pos list
                sCond = "MainPosID=" + lMainPosID.ToString() + " AND PlanningType=1";
                // On this path all planning rows of the main position are deleted and rebuilt per
                // variant.
                DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", sCond);

                // A non-negative remainder or a completed state leaves no planning rows.
                if (dblPlanningQuantity >= 0 || bCompleted)
                {
                    // nothing to do
                    return true;
                }

                // gbGetPlanningVariants fills oVariants with per-variant data for the remaining
                // quantity.
                if (PurchaseOrderPosVarTools.gbGetPlanningVariants(oClientInfo, oPurchaseOrder, oPurchasePos, oType,
                                                        ref oVariants, dblPlanningQuantity))
                {
                    foreach (DynamicObject oData in oVariants)
                    {
                        // Only variants with a negative quantity get a row.
                        if (oData.get_cProp("Quantity", 0) < 0)
                        {
                            sSql = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType, " +
                                "DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,ProjectID,IsConfirmed,WarehouseID)VALUES(" +
                                RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning").ToString() + "," +
                                lOrderPosID.ToString() + "," +
                                "1," + 
                                oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString() + "," +
                                oPurchasePos.oMember.get_lProp("ProductID", 0).ToString() + "," +
                                DataTools.gsDate2Sql(dtPlanningDate) + "," +
                                DataTypeFunctions.Str(oData.get_cProp("Quantity", 0)) + "," + 
                                lMainPosID.ToString() + "," + 
                                oData.get_lProp("VariantID", 0).ToString() + "," +
                                lProjectID.ToString() + ", " +
                                oPurchasePos.oMember.get_lProp("DeliveryDateConfirmed", 0).ToString() + "," + lWarehouseID.ToString() + ")";

                            DataMethods2.glDBExecute(oClientInfo, sSql);
                        }
                    }
                }

                bPlanningResult = true;
            }
            else
            {
                // with variants                

                sCond = "MainPosID=" + lMainPosID.ToString() + " AND PlanningType=1";

                // Otherwise a single planning row per main position is updated, deleted or
                // inserted.
                if (DataMethods.gbDBExists(oClientInfo, "PlanningID", "tdProductPlanning", sCond, 
                        wfEnumDataSources.wfDataSourceClient))
                {
                    // The row is updated while something remains open and the position is not
                    // completed. Otherwise it is deleted.
                    if ((dblPlanningQuantity < 0 && !bCompleted))
                    {
                        sSql = "Quantity = " + DataTypeFunctions.Str(dblPlanningQuantity) + ", DeliveryDate=" +
                            DataTools.gsDate2Sql((Object)dtPlanningDate) + ", ProjectID=" + lProjectID.ToString() +
                            ", WarehouseID=" + lWarehouseID.ToString();

                        if ((bDeleted))
                        {
                            // When the deleted position is the one the row points to, the row
                            // moves to another position of the same main position whose type has
                            // PlanningOperation -1, taking the first by StateInput.
                            if (oPurchasePos.oMember.get_lProp("OrderPosID", 0) == DataMethods.glGetDBValue(oClientInfo,
                                "OrderPosID", "tdProductPlanning WITH (NOLOCK)", sCond, 0, wfEnumDataSources.wfDataSourceClient))
                            {
                                // A result of 0 means no such position exists, and the row keeps
                                // its old OrderPosID.
                                Int32 lNewOrderPosID = DataMethods.glGetDBValue(oClientInfo,
                                        "pop.OrderPosID", "tdPurchaseOrderPos pop WITH (NOLOCK) " +
                                            " INNER JOIN tdPurchaseOrders po WITH (NOLOCK) ON pop.OrderID=po.OrderID " +
                                            " INNER JOIN tdPurchaseOrderTypes pot WITH (NOLOCK) ON po.OrderType=pot.OrderType",
                                            "pop.MainPosID=" + lMainPosID.ToString()
                                            + " AND pop.OrderPosID<>" + oPurchasePos.oMember.get_lProp("OrderPosID", 0).ToString()
                                            + " AND pot.PlanningOperation=-1"
                                            + " ORDER BY pot.StateInput", 0, wfEnumDataSources.wfDataSourceClient);
                                if (lNewOrderPosID > 0)
                                    sSql = sSql + ", OrderPosID=" + lNewOrderPosID.ToString();
                            }
                        }

                        // The update result is the method's result on this path.
                        bPlanningResult = DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning", sSql, sCond) != 0;
                    }
                    else
                        DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", sCond);
                }
                else
                {
                    // A new row is inserted only for a negative, uncompleted remainder.
                    if (dblPlanningQuantity >= 0 || bCompleted)
                    {
                        // nothing to do
                        return true;
                    }

                    // IsConfirmed comes from the position's DeliveryDateConfirmed.
                    sSql = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType, " +
                        "DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,ProjectID,IsConfirmed,WarehouseID)VALUES(" +
                        RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning").ToString() + "," +
                        lOrderPosID.ToString() + "," + 
                        "1," +
                        oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString() + "," +
                        oPurchasePos.oMember.get_lProp("ProductID", 0).ToString() + "," +
                        DataTools.gsDate2Sql((Object)dtPlanningDate) + "," +
                        DataTypeFunctions.Str(dblPlanningQuantity) + "," + 
                        lMainPosID.ToString() + "," +
                        lProjectID.ToString() + "," +
                        oPurchasePos.oMember.get_lProp("DeliveryDateConfirmed", 0).ToString() + "," + 
                        lWarehouseID.ToString() + ")";

                    bPlanningResult = DataMethods2.glDBExecute(oClientInfo, sSql) != 0;
                }
            }

            // For types with a negative operation, the confirmation flag of the initial position's
            // rows is synced with this position's DeliveryDateConfirmed.
            if (oType.lPlanningOperation < 0)
            {
                sCond = "OrderPosID=" + lOrderPosID.ToString() + " AND PlanningType=" + "1";
                DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning",
                            "IsConfirmed=" + oPurchasePos.oMember.get_lProp("DeliveryDateConfirmed", 0).ToString(), sCond);
            }

            return bPlanningResult;
        }
        catch (System.Exception ex)
        {
            oClientInfo.LogSysEvent("Error in mbSavePositionPlanning: " + ex.Message);
            throw ex;
        }
    }


    private static Boolean mbSaveOrderState(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                                      PurchaseOrderType oType)
    {
        if ((oType.lStateOutput == 0))
            return true;

        return true;
    }

    /// <summary>
    /// Keeps a per-user list of recently saved orders (HistoryType 1). An existing entry for the
    /// order only gets its date refreshed; otherwise, if the user already has more than lCount
    /// entries, the oldest is deleted before a new one is inserted. Always returns true.
    /// </summary>
    private static Boolean mbSaveOrderHistory(ClientInfo oClientInfo, Int32 lOrderID)
    {
        String sCond;
        String sSql;
        String sUser;
        Int32 lID;

        // zu behaltende anzahl einträge
        Int32 lCount = GeneralProperties.glGetGeneralProperty(oClientInfo, 
                        "Orders_OrderHistoryCount", null, 0, 0) - 1;
        // The limit is the general property minus one, and a negative value becomes 9. For
        // example, a property of 10 or an unset property both keep 10 entries.
        if (lCount < 0) lCount = 9;

        sUser = oClientInfo.oClientProperties.sCurrentUser;

        // history
        sCond = "HistoryType=1 AND OrderID=" + lOrderID.ToString() + " AND UserName=" + sUser.gs2Sql();

        // Re-saving an order already in the list only moves its timestamp.
        if (DataMethods.gbDBExists(oClientInfo, "HistoryID", "tdOrderHistory", sCond, wfEnumDataSources.wfDataSourceClient))
            DataMethods2.glDBUpdate(oClientInfo, "tdOrderHistory", "HistoryDate=" + DataTools.gsDateTime2Sql(System.DateTime.Now), sCond);
        else
        {
            // ggf. bisherige einträge löschen
            sCond = "HistoryType=1 AND UserName=" + sUser.gs2Sql();
            // Only one entry is removed per call, even if the user has several entries over the
            // limit.
            if (DataMethods.glGetDBCount(oClientInfo, "tdOrderHistory WITH (NOLOCK) ", sCond, "*", wfEnumDataSources.wfDataSourceClient) > lCount)
            {
                sCond = sCond + " ORDER BY HistoryDate";
                // With ORDER BY HistoryDate, the first row returned is the oldest entry.
                lID = DataMethods.glGetDBValue(oClientInfo, "HistoryID", "tdOrderHistory WITH (NOLOCK) ",
                                    sCond, 0, wfEnumDataSources.wfDataSourceClient);
                DataMethods2.glDBDelete(oClientInfo, "tdOrderHistory", "HistoryID=" + lID.ToString());
            }

            // neuer eintrag
            sSql = "INSERT INTO tdOrderHistory(HistoryID,HistoryType,UserName,OrderID,HistoryDate) " + 
            " VALUES (" + RecordID.glGetNextRecordID(oClientInfo, "tdOrderHistory").ToString() + ",1," + sUser.gs2Sql() + "," + 
            lOrderID.ToString() + "," + DataTools.gsDateTime2Sql(System.DateTime.Now) + ")";
            DataMethods2.glDBExecute(oClientInfo, sSql);
        }

        return true;
    }

    /// <summary>
    /// Inserts one tax row with key, rate, base and value. The numbers are formatted by
    /// DataTypeFunctions.Str.
    /// </summary>
    private static Boolean mbSavePurchaseOrderTax(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                                    PurchaseOrderTax oPurchaseTax)
    {
        String sFields = "OrderID,TaxKey,TaxRate,TaxBase,TaxValue";
        String sValues = oPurchaseOrder.lOrderID.ToString() + "," + oPurchaseTax.lTaxKey.ToString() + "," +
            DataTypeFunctions.Str(oPurchaseTax.cTaxRate) + "," + 
            DataTypeFunctions.Str(oPurchaseTax.cTaxBase) + "," +
            DataTypeFunctions.Str(oPurchaseTax.cTaxValue);

        DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdPurchaseOrderTaxes(" + sFields + ") VALUES(" + sValues + ")");

        return true;
    }

    /// <summary>
    /// Inserts one payment row. PaymentID and OrderID are set here and excluded from the builder,
    /// which fills the remaining columns from the payment's properties.
    /// </summary>
    private static Boolean mbSavePurchaseOrderPayment(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                                    PurchaseOrderPayment oPurchasePayment, ref Int32 lPayment)
    {
        String sSql;
        String sFields = "PaymentID,OrderID";
        // lPayment supplies the PaymentID. The caller advances it after each payment.
        String sValues = lPayment.ToString()  + "," + oPurchaseOrder.lOrderID.ToString();

        Recordset rsPayment = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderPayments", "1=2",
            "", "", wfEnumDataSources.wfDataSourceClient);
        DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oPurchasePayment.oMember,
            rsPayment, "PaymentID,OrderID", ref sFields, ref sValues);
        rsPayment.Close();

        sSql = "INSERT INTO tdPurchaseOrderPayments(" + sFields + ") VALUES(" + sValues + ")";

        DataMethods2.glDBExecute(oClientInfo, sSql);

        return true;
    }

    /// <summary>
    /// Keeps at most one extra-address row per order for the SA and PA addresses. The row is
    /// updated or inserted when any name, street, postal code or city field is filled, and deleted
    /// when all of them are empty.
    /// </summary>
    private static Boolean mbSaveAdditionalAddresses(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
    {
        try
        {
            String sCond;
            String sSql;
            String sSAName1 = oPurchaseOrder.oMember.get_sProp("SAName1", "");
            String sSAName2 = oPurchaseOrder.oMember.get_sProp("SAName2", "");
            String sSAStreet = oPurchaseOrder.oMember.get_sProp("SAStreet", "");
            String sSAStreet2 = oPurchaseOrder.oMember.get_sProp("SAStreet2", "");
            String sSACountry = oPurchaseOrder.oMember.get_sProp("SACountry", "");
            String sSAPostalCode = oPurchaseOrder.oMember.get_sProp("SAPostalCode", "");
            String sSACity = oPurchaseOrder.oMember.get_sProp("SACity", "");

            String sPAName1 = oPurchaseOrder.oMember.get_sProp("PAName1", "");
            String sPAName2 = oPurchaseOrder.oMember.get_sProp("PAName2", "");
            String sPAStreet = oPurchaseOrder.oMember.get_sProp("PAStreet", "");
            String sPAStreet2 = oPurchaseOrder.oMember.get_sProp("PAStreet2", "");
            String sPACountry = oPurchaseOrder.oMember.get_sProp("PACountry", "");
            String sPAPostalCode = oPurchaseOrder.oMember.get_sProp("PAPostalCode", "");
            String sPACity = oPurchaseOrder.oMember.get_sProp("PACity", "");

            sCond = "OrderID=" + oPurchaseOrder.lOrderID.ToString();

            // The countries, contact IDs and contact names do not count. For example, an order
            // with only SACountry set has its address row deleted.
            if (!(sSAName1.bIsNullOrEmpty() && sSAName2.bIsNullOrEmpty() && 
                    sSAStreet.bIsNullOrEmpty() && sSAStreet2.bIsNullOrEmpty() &&
                    sSAPostalCode.bIsNullOrEmpty() &&
                    sSACity.bIsNullOrEmpty() &&
                    sPAName1.bIsNullOrEmpty() && sPAName2.bIsNullOrEmpty() && 
                    sPAStreet.bIsNullOrEmpty() && sPAStreet2.bIsNullOrEmpty() &&
                    sPAPostalCode.bIsNullOrEmpty() && sPACity.bIsNullOrEmpty()))
            {
                // Whether to update or insert depends on whether a row already exists for the
                // order.
                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrderAddresses", sCond, 
                                        wfEnumDataSources.wfDataSourceClient))
                {
                    sSql = "SAName1=" + DataTools.gsStr2Sql(sSAName1) +
                        ",SAName2=" + DataTools.gsStr2Sql(sSAName2) +
                        ",SAStreet=" + DataTools.gsStr2Sql(sSAStreet) +
                        ",SAStreet2=" + DataTools.gsStr2Sql(sSAStreet2) +
                        ",SACountry=" + DataTools.gsStr2Sql(sSACountry) +
                        ",SAPostalCode=" + DataTools.gsStr2Sql(sSAPostalCode) +
                        ",SACity=" + DataTools.gsStr2Sql(sSACity) +
                        ",SAContactID=" + oPurchaseOrder.oMember.get_lProp("SAContactID", 0).ToString() + 
                        ",SAContactName=" + oPurchaseOrder.oMember.get_sProp("SAContactName", "").gs2Sql();

                    sSql = sSql + 
                        ",PAName1=" + DataTools.gsStr2Sql(sPAName1) +
                        ",PAName2=" + DataTools.gsStr2Sql(sPAName2) +
                        ",PAStreet=" + DataTools.gsStr2Sql(sPAStreet) +
                        ",PAStreet2=" + DataTools.gsStr2Sql(sPAStreet2) +
                        ",PACountry=" + DataTools.gsStr2Sql(sPACountry) +
                        ",PAPostalCode=" + DataTools.gsStr2Sql(sPAPostalCode) +
                        ",PACity=" + DataTools.gsStr2Sql(sPACity) +
                        ",PAContactID=" + oPurchaseOrder.oMember.get_lProp("PAContactID", 0).ToString() + 
                        ",PAContactName=" + oPurchaseOrder.oMember.get_sProp("PAContactName", "").gs2Sql();

                    DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderAddresses", sSql, sCond);
                }
                else
                {
                    // The INSERT repeats the UPDATE's columns plus OrderID, with strings quoted
                    // through gsStr2Sql.
                    sSql = "INSERT INTO tdPurchaseOrderAddresses" 
                        + "(SAName1,SAName2,SAStreet,SAStreet2,SACountry,SAPostalCode,SACity,SAContactID,SAContactName,"
                        + " PAName1,PAName2,PAStreet,PAStreet2,PACountry,PAPostalCode,PACity,PAContactID,PAContactName,OrderID) " +
                    "VALUES(" 
                        + DataTools.gsStr2Sql(sSAName1) + "," + DataTools.gsStr2Sql(sSAName2) + "," + 
                        DataTools.gsStr2Sql(sSAStreet) + "," + DataTools.gsStr2Sql(sSAStreet2) + "," +
                        DataTools.gsStr2Sql(sSACountry) + "," + DataTools.gsStr2Sql(sSAPostalCode) + "," +
                        DataTools.gsStr2Sql(sSACity) + "," +
                        oPurchaseOrder.oMember.get_lProp("SAContactID", 0).ToString() + ", " + 
                        oPurchaseOrder.oMember.get_sProp("SAContactName", "").gs2Sql() + ", "
                        + DataTools.gsStr2Sql(sPAName1) + "," + DataTools.gsStr2Sql(sPAName2) + "," +
                        DataTools.gsStr2Sql(sPAStreet) + "," + DataTools.gsStr2Sql(sPAStreet2) + ","
                        + DataTools.gsStr2Sql(sPACountry) + "," + DataTools.gsStr2Sql(sPAPostalCode) + "," +
                        DataTools.gsStr2Sql(sPACity) + "," +
                        oPurchaseOrder.oMember.get_lProp("PAContactID", 0).ToString() + ", " + 
                        oPurchaseOrder.oMember.get_sProp("PAContactName", "").gs2Sql()                        
                        + ", " + oPurchaseOrder.lOrderID.ToString() + ")";

                    DataMethods2.glDBExecute(oClientInfo, sSql);
                }
            }
            else
                DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderAddresses", sCond);

            return true;
        }
        catch (System.Exception ex)
        {
            oClientInfo.LogSysEvent("Error in mbSaveAdditionalAddresses: " + ex.Message);
            throw ex;
        }
    }

    #region Backup-Methods
    /// <summary>
    /// Copies OrderID, Completed, OrderState and StockSessionID of the header, and OrderPosID,
    /// MainPosID, MainPosQuantity and StockPosID of each position, into Backup_ properties. Only
    /// these fields are covered; other values changed during a save, such as OrderNumber or dates,
    /// stay as modified.
    /// </summary>
    private static void mBackupOrderValues(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
    {
        oPurchaseOrder.oMember.set_Prop("Backup_OrderID", oPurchaseOrder.oMember.get_lProp("OrderID", 0));
        oPurchaseOrder.oMember.set_Prop("Backup_Completed", oPurchaseOrder.oMember.get_lProp("Completed", 0));
        oPurchaseOrder.oMember.set_Prop("Backup_OrderState", oPurchaseOrder.oMember.get_lProp("OrderState", 0));
        oPurchaseOrder.oMember.set_Prop("Backup_StockSessionID", oPurchaseOrder.oMember.get_lProp("StockSessionID", 0));

        foreach (PurchaseOrderPos oPurchasePos in oPurchaseOrder.Positions)
        {
            oPurchasePos.oMember.set_Prop("Backup_OrderPosID", oPurchasePos.oMember.get_lProp("OrderPosID", 0));
            oPurchasePos.oMember.set_Prop("Backup_MainPosID", oPurchasePos.oMember.get_lProp("MainPosID", 0));
            oPurchasePos.oMember.set_Prop("Backup_MainPosQuantity", oPurchasePos.oMember.get_cProp("MainPosQuantity", 0));
            oPurchasePos.oMember.set_Prop("Backup_StockPosID", oPurchasePos.oMember.get_lProp("StockPosID", 0));
        }
    }

    /// <summary>
    /// Writes the Backup_ values back, undoing IDs, state and stock links that the save assigned.
    /// It runs over the positions currently in the collection.
    /// </summary>
    private static void mRestoreOrderValues(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
    {
        oPurchaseOrder.oMember.set_Prop("OrderID", oPurchaseOrder.oMember.get_lProp("Backup_OrderID", 0));
        oPurchaseOrder.oMember.set_Prop("Completed", oPurchaseOrder.oMember.get_lProp("Backup_Completed", 0));
        oPurchaseOrder.oMember.set_Prop("OrderState", oPurchaseOrder.oMember.get_lProp("Backup_OrderState", 0));
        oPurchaseOrder.oMember.set_Prop("StockSessionID", oPurchaseOrder.oMember.get_lProp("Backup_StockSessionID", 0));

        foreach (PurchaseOrderPos oPurchasePos in oPurchaseOrder.Positions)
        {
            oPurchasePos.oMember.set_Prop("OrderPosID", oPurchasePos.oMember.get_lProp("Backup_OrderPosID", 0));
            oPurchasePos.oMember.set_Prop("MainPosID", 
                            oPurchasePos.oMember.get_lProp("Backup_MainPosID", 0));
            oPurchasePos.oMember.set_Prop("MainPosQuantity", 
                oPurchasePos.oMember.get_cProp("Backup_MainPosQuantity", 0));
            oPurchasePos.oMember.set_Prop("StockPosID",
                            oPurchasePos.oMember.get_lProp("Backup_StockPosID", 0));
        }
    }
    #endregion
            
    /// <summary>
    /// Rewrites variant and serial rows for one position: both tables are cleared, then each
    /// variant is inserted. Its serial numbers follow only when the position has HasSerialNumbers
    /// set.
    /// </summary>
    private static Boolean mbSavePosVariants(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                                    PurchaseOrderPos oPurchasePos)
    {
        String sSql;
        Int32 lID = oPurchasePos.oMember.get_lProp("OrderPosID", 0);

        // karton-seriennummern
        DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPosSerialNumbers", "OrderPosID=" + lID.ToString());

        DataMethods2.glDBDelete(oClientInfo, "tdPurchaseOrderPosVariants", "OrderPosID=" + lID.ToString());

        // The loop also runs for positions that only have serial numbers, since serials are stored
        // per variant.
        foreach (PurchaseOrderPosVar oPosVar in oPurchasePos.Variants)
        {
            sSql = "INSERT INTO tdPurchaseOrderPosVariants"
                + "(OrderPosID,VariantID,Quantity,BaseQuantity,VariantWeight)VALUES(" + lID.ToString()
                + "," + oPosVar.oMember.get_lProp("VariantID", 0).ToString()
                + "," + oPosVar.oMember.get_cProp("Quantity", 0).gs2Sql()
                + "," + oPosVar.oMember.get_cProp("BaseQuantity", 0).gs2Sql()
                + "," + oPosVar.oMember.get_cProp("VariantWeight", 0).gs2Sql() + ")";

            DataMethods2.glDBExecute(oClientInfo, sSql);

            // Each serial object is converted to text and written as IdentGroup together with its
            // VariantID.
            if (oPurchasePos.oMember.get_lProp("HasSerialNumbers", 0) != 0)
            {
                foreach (Object oSN in oPosVar.SerialNumbers)
                {
                    sSql = "INSERT INTO tdPurchaseOrderPosSerialNumbers"
                        + "(OrderPosID,VariantID,IdentGroup)VALUES(" + lID.ToString()
                        + "," + oPosVar.oMember.get_lProp("VariantID", 0).ToString()
                        + "," + System.Convert.ToString(oSN) + ")";

                    DataMethods2.glDBExecute(oClientInfo, sSql);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Creates or updates the order's stock session before the positions are booked. Types without
    /// stock movement, or database editions other than those checked, need none. On success, the
    /// session ID is stored in the order.
    /// </summary>
    private static Boolean mbCreateStockSession(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, 
                                                PurchaseOrderType oType)
    {
        // Lagerbewegungssession

        if (oType.lWarehouseStock == 0)
        {
            // orders with no warehouse movements
            return true;
        }
        else if (!(Editions.gbCheckDBEditions(oClientInfo, "WWS,KFM2")))
        {
            // only WWS and KFM manage stock movements
            return true;
        }
        else
        {
            Boolean bSuccess = false;

            // A StockSessionID of 0 leads to a new session, and an existing ID reuses that
            // session.
            Stock.StockMain.StockSession oSession = new Stock.StockMain.StockSession();
            DynamicObject oProp = oSession.oProperties;
            oProp.set_Prop("SessionID", oPurchaseOrder.oMember.get_lProp("StockSessionID", 0));
            oProp.set_Prop("SessionDesc", Dictionary.gsTranslate(oClientInfo, "Einkaufsbeleg") + " " + 
                            oPurchaseOrder.oMember.get_sProp("OrderNumber", ""));
            oProp.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
            oProp.set_Prop("MovementDate", oPurchaseOrder.oMember.get_dtProp("BookingDate", System.DateTime.MinValue));
            oProp.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oProp.set_Prop("DivisionNr", oPurchaseOrder.oMember.get_lProp("DivisionNr", 0));
            // The session's movement type follows the sign of lWarehouseStock. The session is
            // marked ReadOnly with -1.
            oProp.set_Prop("MovementType", ((oType.lWarehouseStock > 0) ? (Int32)Stock.StockMovement.PublicEnums.wfEnumStockMovementTypes.wfMovementTypePositiveCorrection : (Int32)Stock.StockMovement.PublicEnums.wfEnumStockMovementTypes.wfMovementTypeNegativeCorrection));
            oProp.set_Prop("ProcessMode", (Int32)Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.wfProcessModeOrder);
            oProp.set_Prop("ReadOnly", -1);

            // The ID returned is stored so that every position booking below uses this session.
            bSuccess = oSession.bCreateSessionDirect(oClientInfo);
            if (bSuccess)
                oPurchaseOrder.oMember.set_Prop("StockSessionID", oSession.oProperties.get_lProp("SessionID", 0));

            return bSuccess;
        }
    }

    /// <summary>
    /// Called after all positions are booked. A session left without any positions is deleted and
    /// the order's StockSessionID reset to 0, so orders without stock movements keep no empty
    /// session.
    /// </summary>
    private static void mCheckStockSession(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
    {
        Int32 lSessionID;
        lSessionID = oPurchaseOrder.oMember.get_lProp("StockSessionID", 0);

        if (lSessionID == 0)
            return;

        // Any remaining session position keeps the session.
        if (DataMethods.gbDBExists(oClientInfo, "PosID", "tdStockSessionPos", 
                                    "SessionID=" + lSessionID.ToString(), wfEnumDataSources.wfDataSourceClient))
            return;

        // session leeren
        DataMethods2.glDBDelete(oClientInfo, "tdStockSessions", "SessionID=" + lSessionID.ToString());
        oPurchaseOrder.oMember.set_Prop("StockSessionID", 0);
    }

    /// <summary>
    /// Rewrites the attribute values of the header (entity 4000, when oPurchasePos is null) or of
    /// one position (entity 4100). All existing values are deleted, then each property whose name
    /// starts with "attribute_", in any case, and whose value is not DBNull or empty is saved.
    /// </summary>
    private static Boolean mbSaveAttributes(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos)
    {
        DynamicObject oObj = null;
        DynamicObjectProperty oProp;
        String sFilter;
        Int32 lEntityID;
        Int32 lRecordID;
        Int32 i;


        // A null position means the order header.
        if (oPurchasePos == null)
        {
            oObj = oPurchaseOrder.oMember;
            lEntityID = 4000;
            lRecordID = oPurchaseOrder.oMember.get_lProp("OrderID", 0);
        }
        else
        {
            oObj = oPurchasePos.oMember;
            lEntityID = 4100;
            lRecordID = oPurchasePos.oMember.get_lProp("OrderPosID", 0);
        }

        sFilter = "EntityID=" + lEntityID.ToString() + " AND RecordID=" + lRecordID.ToString();
        // The delete-then-insert means attributes missing from the object are removed from the
        // database.
        DataMethods2.glDBDelete(oClientInfo, "tdAttributeValues", sFilter);

        for (i = 0; i <= oObj.lPropertyCount - 1; ++i)
        {
            oProp = oObj.get_oProperty(i);
            // The prefix test is case-insensitive. The attribute name is the remainder after the
            // ten-character prefix, so "Attribute_Color" saves attribute "Color".
            if ((StringFunctions.LCase(StringFunctions.Left(oProp.sName, 10)) == "attribute_"
                && !(DataTypeFunctions.IsDBNull((object)oProp.vntValue))))
            {
                // Empty strings are skipped, so clearing an attribute leaves no row at all.
                if (System.Convert.ToString(oProp.vntValue).bIsNotNullOrEmpty())
                    TalsaLor.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, lEntityID, lRecordID,
                        StringFunctions.Mid(oProp.sName, 11), oProp.vntValue);
            }
        }
        return true;
    }

    /// <summary>
    /// Convenience overload that snapshots the order's current positions into a collection and
    /// delegates.
    /// </summary>
    private static Boolean mbSaveValuation(ClientInfo oClientInfo, PurchaseOrder oOrder)
    {
        Collection oCol = new Collection();
        foreach (PurchaseOrderPos oPos in oOrder.Positions)
            oCol.Add(oPos);
        return mbSaveValuation(oClientInfo, oCol, oOrder);
    }

    /// <summary>
    /// Triggers stock valuation for the products of the given positions. When the invoice-price
    /// recalculation setting is on, it also reprices the earlier stock receipt that a position
    /// refers to, and with it the mean and valuation prices. Always returns true.
    /// </summary>
    private static Boolean mbSaveValuation(ClientInfo oClientInfo, Collection oPosCol, PurchaseOrder oOrder)
    {
        Int32 lPurchaseValue;

        // StockValuationPurchasePriceType 1 values every product. Any other value values only
        // non-stock products.
        lPurchaseValue = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdStockProperties",
                            "PropertyName='StockValuationPurchasePriceType'", 0, wfEnumDataSources.wfDataSourceClient);

        Boolean bRecalcInvoice;
        bRecalcInvoice = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdStockProperties",
                            "PropertyName='StockValuationPurchaseRecalcInvoiceMEK'", false, wfEnumDataSources.wfDataSourceClient);

        foreach (PurchaseOrderPos oPos in oPosCol)
        {
            Int32 lProductID = oPos.oMember.get_lProp("ProductID", 0);

            if ((lProductID == 0))
                continue;
            
            // valuation
            Boolean bValuation;
            // The choice applies per position's product. Positions without a product are skipped.
            if (lPurchaseValue == 1)
            {
                bValuation = true;
            }
            else
            {
                Boolean bStock = DataMethods.gbGetDBValue(oClientInfo, "IsStock",
                                        "tdProducts p INNER JOIN " +
                                        "tdProductTypes pt ON p.ProductType = pt.ProductTypeID",
                                        "p.ProductID=" + lProductID.ToString(), false, wfEnumDataSources.wfDataSourceClient);
                // A product whose stock flag cannot be read counts as non-stock (default false)
                // and is valued.
                bValuation = !bStock;
            }

            if (bValuation)
            {
                // Valuation runs once for the product and again per variant, reusing the same info
                // object with VariantID added.
                DynamicObject oInfo = new DynamicObject();
                oInfo.set_Prop("FromInvoice", true);
                oInfo.set_Prop("ProductID", lProductID);
                oInfo.set_Prop("DivisionNr", oOrder.oMember.get_lProp("DivisionNr", 0));

                Stock.StockValuation.Valuation oValuation = new Stock.StockValuation.Valuation();
                oValuation.bSetValuation(oClientInfo, oInfo);
                // Only positions with HasVariants get the per-variant runs.
                if (oPos.oMember.get_bProp("HasVariants", false))
                {
                    foreach (PurchaseOrderPosVar oVar in oPos.Variants)
                    {
                        oInfo.set_Prop("VariantID", oVar.oMember.get_lProp("VariantID", 0));
                        oValuation = new Stock.StockValuation.Valuation();
                        oValuation.bSetValuation(oClientInfo, oInfo);
                    }
                }
            }

            // upd purchase-movement
            if (bRecalcInvoice)
            {
                // search for reference purchase-movement
                Boolean bNewCalc = false;
                // The position's ReferencePosID leads to the referenced position's StockPosID, the
                // stock movement to reprice. Positions without one are skipped.
                Int32 lCSPurchase = DataMethods.glGetDBValue(oClientInfo,
                    "StockPosID", "tdPurchaseOrderPos", "OrderPosID=" + 
                    oPos.oMember.get_lProp("ReferencePosID", 0).ToString(), 
                    0, wfEnumDataSources.wfDataSourceClient);

                // The continue statements in this block move on to the next position, skipping the
                // remaining steps for the current one.
                if (lCSPurchase == 0)
                {
                    // skip other references
                    continue;
                }
                
                Recordset rsCSPurchase = DataMethods.grsGetDBRecordset(oClientInfo, "QuantityAdded, Price, JournalMainID, StockMainID, ProductID",
                    "tdStockJournalMain", "PosID=" + lCSPurchase.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);

                if (rsCSPurchase.EOF)
                {
                    // skip
                    continue;
                }

                // The journal entry must belong to the same product.
                if (lProductID != rsCSPurchase.get_Item("ProductID").lValue)
                    continue;
                Decimal dblQuantity = oPos.oMember.get_cProp("BaseQuantity", 0);
                // Only a positive quantity equal to the journal's QuantityAdded is accepted. For
                // example, invoicing 10 against a receipt of 12 is skipped.
                if (dblQuantity <= 0 || rsCSPurchase.get_Item("QuantityAdded").cValue != dblQuantity)
                {
                    // We only accept those order-pos which have added the exact
                    // purchase-movement maintained in the invoice-pos
                    continue;
                }

                // mek from invoice
                Decimal dblMEK = oPos.oMember.get_cProp("InternalTurnover", 0) / dblQuantity;

                // Price recalculation from the client!
                DynamicObject oRecalcInfo = new DynamicObject();
                oRecalcInfo.set_Prop("Order", oOrder);
                oRecalcInfo.set_Prop("OrderPos", oPos);
                oRecalcInfo.set_Prop("StockPosID", lCSPurchase);
                oRecalcInfo.set_Prop("NewPrice", dblMEK);
                // The new price is InternalTurnover / quantity, for example 120 / 10 = 12. A
                // SaveValuation handler may replace it through NewPrice.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPos", "SaveValuation", "", oRecalcInfo);
                dblMEK = oRecalcInfo.get_cProp("NewPrice", 0);

                Decimal dblOldPrice = rsCSPurchase.get_Item("Price").cValue;
                // An unchanged price means nothing to recalculate.
                if (dblOldPrice == dblMEK)
                    continue;

                Int32 lJournalMainID = rsCSPurchase.get_Item("JournalMainID").lValue;
                // The lowest warehouse journal entry of the movement is used for the
                // recalculation.
                Int32 lJournalWarehouseID = DataMethods.glGetDBValue(oClientInfo, "MIN(JournalWarehouseID)", "tdStockJournalWarehouse",
                                    "JournalMainID=" + lJournalMainID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                Int32 lDivisionNr = oOrder.oMember.get_lProp("DivisionNr", 0);

                // recalc product mean price
                QueryParams oQPMP = new QueryParams();
                oQPMP.AddParamInt("ProductID", lProductID);

                String sMPMainQuery = "UPDATE tdProductStockInfo SET MeanPurchasePrice=@MEK WHERE DivisionNr=@DivisionNr AND ProductID=@ProductID AND VariantID=@VariantID";
                
                // The mean purchase price is recalculated for division 0 (all divisions) and then
                // for the order's division. A result of 0 leaves that row unchanged, while any
                // non-zero result updates it and sets bNewCalc.
                Decimal dblMeanPrice = Stock.StockValuation.Valuation.gcReCalcMeanPrice(oClientInfo, lJournalWarehouseID, 0, lProductID,
                                0, dblQuantity, dblOldPrice, dblQuantity, dblMEK);
                if (dblMeanPrice != 0)
                {
                    oQPMP.AddParamInt("DivisionNr", 0);
                    oQPMP.AddParamInt("VariantID", 0);
                    oQPMP.AddParamCurr("MEK", dblMeanPrice);
                    DataMethods2.glDBExecutePQ(oClientInfo, sMPMainQuery, oQPMP);
                    bNewCalc = true;
                }

                // Second pass for the order's own division, with the same parameters apart from
                // the division.
                dblMeanPrice = Stock.StockValuation.Valuation.gcReCalcMeanPrice(oClientInfo, lJournalWarehouseID, lDivisionNr, lProductID,
                                0, dblQuantity, dblOldPrice, dblQuantity, dblMEK);
                if (dblMeanPrice != 0)
                {
                    oQPMP.AddParamInt("DivisionNr", lDivisionNr);
                    oQPMP.AddParamInt("VariantID", 0);
                    oQPMP.AddParamCurr("MEK", dblMeanPrice);
                    DataMethods2.glDBExecutePQ(oClientInfo, sMPMainQuery, oQPMP);
                    bNewCalc = true;
                }

                Boolean bVariantPrice;
                bVariantPrice = DataMethods.gbGetDBValue(oClientInfo, "VariantPrices",
                                "tdProducts", "ProductID=" + 
                                lProductID.ToString(), false, wfEnumDataSources.wfDataSourceClient);
                Int32 lMainVariant = 0;
                // Variant mean prices are recalculated only for products with variant prices, per
                // variant's main variant. Variants without a main variant are skipped.
                if ((bVariantPrice) && (oPos.oMember.get_bProp("HasVariants", false)))
                {
                    foreach (PurchaseOrderPosVar oVar in oPos.Variants)
                    {
                        Int32 lVariantID = oVar.oMember.get_lProp("VariantID", 0);
                        // lMainVariant keeps the value from the last variant processed, and the
                        // refresh and valuation steps below use that value.
                        lMainVariant = Stock.StockVariants.StockVariant.glGetMainVariantID(oClientInfo, lProductID, lVariantID);
                        
                        if (lMainVariant == 0)
                            continue;

                        Int32 lJournalVariantWarehouseID = DataMethods.glGetDBValue(oClientInfo,
                                "JournalWarehouseID", "tdStockJournalWarehouse",
                                "JournalMainID=" + lJournalMainID.ToString() +
                                " AND VariantID=" + lVariantID.ToString(), 0, 
                                wfEnumDataSources.wfDataSourceClient);

                        dblQuantity = oVar.oMember.get_cProp("BaseQuantity", 0);

                        // recalc variant mean price
                        dblMeanPrice = Stock.StockValuation.Valuation.gcReCalcMeanPrice(oClientInfo, lJournalWarehouseID,
                                        0, lProductID, lMainVariant,
                                        dblQuantity, dblOldPrice, dblQuantity, dblMEK);
                        if (dblMeanPrice != 0)
                        {
                            oQPMP.AddParamInt("DivisionNr", 0);
                            oQPMP.AddParamInt("VariantID", lMainVariant);
                            oQPMP.AddParamCurr("MEK", dblMeanPrice);
                            DataMethods2.glDBExecutePQ(oClientInfo, sMPMainQuery, oQPMP);
                            bNewCalc = true;
                        }

                        dblMeanPrice = Stock.StockValuation.Valuation.gcReCalcMeanPrice(oClientInfo, lJournalWarehouseID,
                                        lDivisionNr, lProductID, lMainVariant,
                                        dblQuantity, dblOldPrice, dblQuantity, dblMEK);
                        if (dblMeanPrice != 0)
                        {
                            oQPMP.AddParamInt("DivisionNr", lDivisionNr);
                            oQPMP.AddParamInt("VariantID", lMainVariant);
                            oQPMP.AddParamCurr("MEK", dblMeanPrice);
                            DataMethods2.glDBExecutePQ(oClientInfo, sMPMainQuery, oQPMP);
                            bNewCalc = true;
                        }
                    }
                }
                
                // The stock entry's price is set to the new price regardless of bNewCalc.
                Int32 lStockMainID = rsCSPurchase.get_Item("StockMainID").lValue;
                // update stock price
                DataMethods2.glDBUpdate(oClientInfo, "tdStockMain", 
                    "Price=" + dblMEK.gs2Sql(), "StockMainID=" + lStockMainID.ToString());

                // refresh productstockinfo - only for base 'all quantity'
                Stock.StockValuation.Valuation.gbRefreshAverageStockPrice(oClientInfo, lProductID, 0);
                // Average stock prices are refreshed for the base product, and for the main
                // variant when one was found.
                if (lMainVariant != 0)
                    Stock.StockValuation.Valuation.gbRefreshAverageStockPrice(oClientInfo, lProductID, lMainVariant);

                #region check product valuation price 
                String sPriceField = "";
                // The product's RevenueBase selects which computed price becomes the valuation
                // price: the mean purchase price or the average stock price. Other bases leave the
                // field empty and skip the copy.
                Stock.StockValuation.Valuation.wfEnumStockRevenueBase bRevBase = (Stock.StockValuation.Valuation.wfEnumStockRevenueBase)
                            DataMethods.glGetDBValue(oClientInfo, "RevenueBase", 
                            "tdProducts", 
                            "ProductID=" + lProductID.ToString(), 
                            0, wfEnumDataSources.wfDataSourceClient);

                switch (bRevBase)
                {
                    case Stock.StockValuation.Valuation.wfEnumStockRevenueBase.wfBeachMEK_Product:
                        sPriceField = "MeanPurchasePrice";
                        break;
                    case Stock.StockValuation.Valuation.wfEnumStockRevenueBase.wfBeachEKD_Product:
                        sPriceField = "AverageStockPrice";
                        break;
                }

                // The copy happens only when some mean price was actually recalculated.
                if (bNewCalc && sPriceField.bIsNotNullOrEmpty())
                {
                    String sQuery = "ProductID=@ProductID AND VariantID=@VariantID";
                    oQPMP.AddParamInt("VariantID", 0);
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductStockInfo",
                        "ValuationPrice=" + sPriceField, sQuery, oQPMP);

                    if (lMainVariant != 0)
                    {
                        sQuery = "ProductID=@ProductID AND VariantID=@VariantID";
                        oQPMP.AddParamInt("VariantID", lMainVariant);
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductStockInfo", 
                            "ValuationPrice=" + sPriceField, sQuery, oQPMP);
                    }

                    // The product's own ValuationPrice is copied from its all-division,
                    // base-variant stock info row, and is 0 when no such row exists.
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tdProducts",
                                        "ValuationPrice = ISNULL(psi.ValuationPrice, 0) FROM tdProducts p LEFT JOIN tdProductStockInfo" + 
                                            " psi ON p.ProductID = psi.ProductID AND psi.DivisionNr = 0 AND psi.VariantID = 0",
                                            "p.ProductID=@ProductID", oQPMP);
                }
                #endregion

                // update journal price
                if (bNewCalc)
                {
                    // The journal price follows only when a recalculation happened.
                    DataMethods2.glDBUpdate(oClientInfo, "tdStockJournalMain",
                        "Price=" + dblMEK.gs2Sql(), "JournalMainID=" + lJournalMainID.ToString());
                }
            }
        }

        return true;

    }


    #region GetPrice &co
    /// <summary>
    /// Returns the unit price for an incoming stock booking. For types with lStateOutput 2 and
    /// invoice-price recalculation enabled, it prefers the price of a linked position in a type
    /// with StateOutput 4 that refers to this one. Otherwise it uses InternalTurnover / Quantity.
    /// </summary>
    private static Object mcGetPosStockInPrice(ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos, PurchaseOrderType oType)
    {
        Decimal dblPrice = 0;

        Boolean bRevise = false;
        // The linked price is looked up only for state output 2.
        if (oType.lStateOutput == 2)
        {
            bRevise = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdStockProperties", 
                    "PropertyName='StockValuationPurchaseRecalcInvoiceMEK'", false, wfEnumDataSources.wfDataSourceClient);
        }

        if (bRevise)
        {
            // Search for Sale-Order of reference order- pos

            String sTables = "tdPurchaseOrderPos pop " +
                        " INNER JOIN tdPurchaseOrders po ON pop.OrderID = po.OrderID " +
                        " INNER JOIN tdPurchaseOrderTypes pot ON po.OrderType = pot.OrderType";

            // The linked position must reference this position and share its main position.
            String sCond = " pot.StateOutput=4 " +
                    " AND pop.ReferencePosID = @OrderPosID " +
                    " AND pop.MainPosID = @MainPosID ";

            QueryParams oQParams = new QueryParams();
            oQParams.AddParam("OrderPosID", oPos.oMember.get_lProp("OrderPosID", 0));
            oQParams.AddParam("MainPosID", oPos.oMember.get_lProp("MainPosID", 0));

            Int32 lSaleOrderPos = DataMethods.glGetDBValuePQ(oClientInfo, "OrderPosID", sTables,
                                        sCond, oQParams, 0, wfEnumDataSources.wfDataSourceClient);
            // A match of 0 falls through to the default price.
            if (lSaleOrderPos != 0)
            {
                Recordset rsSalePos = DataMethods.grsGetDBRecordset(oClientInfo, "InternalTurnover, BaseQuantity, Quantity, Unit",
                    "tdPurchaseOrderPos", "OrderPosID = " + lSaleOrderPos.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);

                if (!rsSalePos.EOF)
                {
                    Decimal dblQuantity = rsSalePos.get_Item("Quantity").cValue;
                    // When units differ, the linked quantity is converted into this position's
                    // unit before dividing.
                    if (rsSalePos.get_Item("Unit").sValue != oPos.oMember.get_sProp("Unit", ""))
                    {
                        TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, dblQuantity,
                                                        oPos.oMember.get_sProp("Unit", ""), oPos.oMember.get_lProp("ProductID", 0),
                                                        ref dblQuantity, rsSalePos.get_Item("BaseUnit").sValue,
                                                        oPos.oMember.get_sProp("Unit", ""));
                    }

                    // A zero quantity falls through to the default instead of dividing by zero.
                    if (dblQuantity != 0)
                    {
                        dblPrice = rsSalePos.get_Item("InternalTurnover").cValue / dblQuantity;
                        return dblPrice;
                    }
                }
            }
        }

        // default: mek
        dblPrice = oPos.oMember.get_cProp("InternalTurnover", 0);
        // With quantity 0 the price is the raw InternalTurnover. For example, 50 over 5 gives 10,
        // and 50 over 0 gives 50.
        if (oPos.oMember.get_cProp("Quantity", 0) != 0)
            dblPrice = dblPrice / oPos.oMember.get_cProp("Quantity", 0);

        return dblPrice;
    }
    #endregion

    #endregion

}


}
