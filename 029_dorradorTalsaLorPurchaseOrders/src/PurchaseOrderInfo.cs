/*
 * Decides whether a purchase order may be edited, checks that variant and serial-number quantities
 * in an order's positions add up, finds an open follow-up order, and builds the message shown when
 * one exists. The read-only check runs a fixed chain of tests and stops at the first one that
 * blocks editing. It then returns true with a translated reason in the ref message; false means
 * the order is editable. All methods are static, read through the client data source and keep no
 * state between calls. The two follow-up helpers work together: one yields the lowest ID of an
 * unprocessed order that references a given order, and the other turns an order's fields into a
 * user message.
 */
using System;
using System.Linq;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>
    /// Validierungslogik für Einkaufsbelege
    /// </summary>
    public class PurchaseOrderInfo
    {

        /// <summary>
        /// Ermitteln, ob eine Bearbeitung von Belegen ausgeschlossen ist.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="lOrderID">Beleg-ID</param>
        public static bool gbGetOrderInfoReadOnly(ClientInfo oClientInfo, Int32 lOrderID, ref String sMsg)
        {
            // Berechtigung prüfen: Anlegen eines neuen Belegs
            if (lOrderID == 0)
            {
                // For a new order (ID 0) the insert right is checked first, and the update right
                // below is still required as well; if the read further down then finds no row, the
                // method returns false, meaning editable.
                if (!Sys.Permissions.Permissions.gbCheckDataPermissionInsert(oClientInfo, "BaseEdit_PurchaseOrders", ""))
                {
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben nicht das Recht, Einkaufsbelege zu erstellen.");
                    // A true result means read-only, and the caller shows the message set just
                    // before it.
                    return true;
                }
            }

            // Berechtigung prüfen: Anlegen, Ändern, Löschen, ...
            if (!Sys.Permissions.Permissions.gbCheckDataPermissionUpdate(oClientInfo, "BaseEdit_PurchaseOrders", ""))
            {
                sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben nicht das Recht, Einkaufsbelege zu verändern.");
                return true;
            }


            // The message is cleared only after the general rights have passed, so a later false
            // result normally leaves it empty; the event call below may still write into it.
            sMsg = "";

            // Daten lesen
            Sys.Data.Recordset oRecordset = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo,
            "OrderNumber,BookingPeriod,OrderType,OrderState,DivisionNr,InvoiceJournal", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(),
            "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // With no order row there is nothing further to test, so the order counts as editable
            // with an empty message.
            if (oRecordset.EOF)
                return false;

            // Und dann noch genauer ...
            PurchaseOrderType oOrderType = new PurchaseOrderType();
            // The order type supplies the values that steer the rest of the chain: the
            // lStateOutput bits, lWarehouseStock, lFincancials and bIsOffer.
            oOrderType.gbInit(oClientInfo, oRecordset.get_Fields("OrderType").lValue);

            // Event : OrderInfoReadOnly
            Sys.Tools.DynamicObject oData = new Sys.Tools.DynamicObject();
            // Event handlers receive the order ID and the initialised type object; a handler that
            // vetoes can add its own text through the ref message.
            oData.set_Prop("OrderID", lOrderID);
            oData.set_Prop("OrderType", oOrderType);

            if (!Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "OrderInfoReadOnly", "", oData, ref sMsg))
            {
                String sMsg2 = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!");
                // The generic heading goes before whatever the handlers wrote, and each part is
                // followed by a line break.
                sMsg = sMsg2 + Sys.Tools.StringFunctions.vbCrLf() + sMsg + Sys.Tools.StringFunctions.vbCrLf();
                return true;
            }

            String sLastOrderNr;
            int iBuchungsjahr;

            // Prüfen, ob der Beleg bereits im endgültigen Rechnungseingangsbuch gedruckt wurde und nicht geändert werden kann

            if ((oOrderType.lStateOutput & 4) != 0 && oRecordset.get_Fields("OrderState").lValue > 0)
            {
                // Only types with bit 4 of lStateOutput set (the bit the permission blocks below
                // treat as invoices) and orders with a state above 0 get here. The last printed
                // number is first read with division 0, and its last argument is BookingPeriod /
                // 1000, e.g. 2024003 gives 2024.
                sLastOrderNr = Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "PurchaseInvoiceJournal_LastOrderNr", 
                    "", 0, Sys.Tools.DataTypeFunctions.glCInt(oRecordset.get_Fields("Bookingperiod").lValue / 1000));

                // String.Compare orders the two numbers as culture-sensitive text; a positive
                // result, e.g. "PO-0120" against this order's "PO-0100", means the stored number
                // sorts after this order, and the order is blocked.
                if (String.Compare(sLastOrderNr, oRecordset.get_Fields("OrderNumber").sValue) > 0)
                {
                    // The translated heading and the reason are joined with a line break; every
                    // blocking message further down uses the same two-part form.
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Er ist bereits im endgültigen Rechnungseingangsbuch gedruckt.");
                    return true;
                }

                // Divisions-spezifischen wert holen
                sLastOrderNr = Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "PurchaseInvoiceJournal_LastOrderNr", 
                    "", oRecordset.get_Item("DivisionNr").lValue, Sys.Tools.DataTypeFunctions.glCInt(oRecordset.get_Fields("Bookingperiod").lValue / 1000));

                // The same test is repeated against the value stored for the order's own division,
                // so either the general limit or the division limit can block the order.
                if (String.Compare(sLastOrderNr, oRecordset.get_Fields("OrderNumber").sValue) > 0)
                {
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Er ist bereits im endgültigen Rechnungseingangsbuch gedruckt.");
                    return true;
                }
            }
                
            // Prüfen, ob der Beleg bereits im endgültigen Rechnungseingangsbuch gedruckt wurde und nicht geändert werden kann

            if (oRecordset.get_Item("InvoiceJournal").bValue && oRecordset.get_Fields("OrderState").lValue > 0)
            {
                // Regardless of the type flags, a set InvoiceJournal flag on an order with a state
                // above 0 blocks editing with the same message.
                sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Er ist bereits im endgültigen Rechnungseingangsbuch gedruckt.");
                return true;
            }

            // Prüfen, ob der Beleg in die Finanzbuchhaltung überncommmen wurde
            if (oOrderType.lFincancials != 0)
            {
                // Only types with a financials setting consult the accounting transfer module,
                // passing the order ID to ask whether the transferred item may still change.
                if (!TalsaLor.OpenItems.TransferAccounting.AccTransfer.gbTransferItemChangeable(oClientInfo, 2, lOrderID))
                {
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Er ist bereits an die Finanzbuchhaltung übergeben worden.");
                    return true;
                }
            }

            // Prüfen, ob der Benutzer nicht die Berechtigung hat, verarbeitete/gedruckte Belege zu editieren
            if ( oRecordset.get_Fields("OrderState").lValue == 1)
            {
               // State 1 is tested against the "saved" rights, and state 3 further down against
               // the "printed" rights; holding the general right skips the per-kind checks
               // entirely.
               if (!Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangeSavedOrders", ""))
               {
                  bool bDenied = false;
                  // The absolute value of lStateOutput is used as a bit set, so a value of 6 asks
                  // for both the deliveries right and the invoices right.
                  int i = Sys.Tools.DataTypeFunctions.glCInt(Math.Abs(oOrderType.lStateOutput));

                  // Each further check runs only while nothing has been denied, so the first
                  // missing right decides. A type matching several kinds needs every matching
                  // right; e.g. an offer type with bit 1 needs both the offers right and the
                  // orders right.
                  if (oOrderType.bIsOffer)      // Angebote
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangeSaved_Offers", "");

                  if (!bDenied && (i & 1) != 0)  // Aufträge
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangeSaved_Orders", "");

                  if (!bDenied && (i & 2) != 0)  // Lieferungen
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangeSaved_Deliveries", "");

                  if (!bDenied && (i & 4) != 0)  // Rechnungen
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangeSaved_Invoices", "");

                  // Types with a financials setting are checked against the invoices right as
                  // well.
                  if (!bDenied && oOrderType.lFincancials != 0)  // Finanzbuchung
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangeSaved_Invoices", "");

                  // Being denied here ends the chain; when the general right is held or every
                  // matching right passes, testing continues below.
                  if (bDenied)
                  {
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") +
                     Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, verarbeitete Belege zu ändern.");
                     return true;
                  }
               }
            }
            else if (oRecordset.get_Fields("OrderState").lValue == 3)
            {
               // Mirrors the state-1 block using the printed-order rights; orders in any other
               // state skip both blocks.
               if (!Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangePrintedOrders", ""))
               {
                  bool bDenied = false;
                  int i = Sys.Tools.DataTypeFunctions.glCInt(Math.Abs(oOrderType.lStateOutput));

                  if (oOrderType.bIsOffer)      // Angebote
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangePrinted_Offers", "");

                  if (!bDenied && (i & 1) != 0)  // Aufträge
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangePrinted_Orders", "");

                  if (!bDenied && (i & 2) != 0)  // Lieferungen
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangePrinted_Deliveries", "");

                  if (!bDenied && (i & 4) != 0)  // Rechnungen
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangePrinted_Invoices", "");

                  if (!bDenied && oOrderType.lFincancials != 0)  // Finanzbuchung
                     bDenied = !Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangePrinted_Invoices", "");

                  if (bDenied)
                  {
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + 
                        Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, gedruckte Belege zu ändern.");
                    return true;
                  }
               }
            }


            // Jahr der Buchungsperioide
            iBuchungsjahr = Sys.Tools.DataTypeFunctions.glCInt( Sys.Tools.StringFunctions.Left( oRecordset.get_Item("BookingPeriod").sValue , 4));

            // Permission
            if (iBuchungsjahr > 0 && oRecordset.get_Fields("OrderState").lValue != 0)
            {
                // The year is taken from the first four characters of BookingPeriod; a year of 0,
                // or an order in state 0, skips the year-write check.
                if (!Sys.Permissions.Permissions.gbCheckYearPermissionWrite(oClientInfo, iBuchungsjahr, ""))
                {
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, Belege dieses Geschäftsjahres zu ändern.");
                    return true;
                }
            }

            // EntityPermission
            if (!Sys.Permissions.EntityPermissions.gbGetEntityWritePermission(oClientInfo, "PurchaseOrders", lOrderID, ""))
            {
                // Row-level write permission for this order ID in the PurchaseOrders entity is
                // checked after all type and state rules.
                sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, diesen Datensatz zu ändern.");
                return true;
            }

            // Prüfen, ob der Beleg von einem anderen Dialog bearbeitet wird

            Int32 lLockType = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "LockType", "tdPurchaseOrderLocks", "OrderID=" + lOrderID.ToString(), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Any lock row for the order with a non-zero lock type blocks editing; the lock type's
            // description is looked up and passed through the dictionary, and the result is the
            // reason shown.
            if (lLockType != 0) {

                var sLockTypeDesc = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, 
                 "LockTypeDesc", "tdPurchaseOrderLockTypes", "LockTypeID=" + lLockType.ToString(), 
                 "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
  
                sMsg =  
                    Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + 
                    Sys.Tools.StringFunctions.vbCrLf() + 
                    Sys.Main.Dictionary.gsTranslate(oClientInfo, sLockTypeDesc);
                return true;
            }

            // Prüfen, ob der Beleg bereits verarbeitet wurde (ausser Angebote!)
            // Offset: versuche bei verarbeitete Belege Felder zu suchen, die durch eine Änderung des Belegs ebenfalls geändert würden
            
            Boolean bPrüfeOffset = !(oOrderType.lStateOutput == 0 && oOrderType.lWarehouseStock == 0) || oOrderType.lFincancials != 0;

            // The period-lock test applies to types that output a state, move stock or post to
            // financials. For order-output types (lStateOutput 1) a general setting can switch it
            // off, and the list setting below can switch it off for named order types.
            if (bPrüfeOffset)
            {
                // Überspringe den Offset-Check, falls Einstellung gesetzt ist und ZielBelegtyp Auftrag ist
                if (oOrderType.lStateOutput == 1)
                    bPrüfeOffset = !Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrders_ChangeOrdersInLockedPeriods", false, 0, 0);

                // Prüfe für zielBelegart die Einstellung
                String sAllowedIf = Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "AllowedPurchaseOrderTypesInLockedPeriods", null, 0, 0);
                // The list is read with a null default, and an empty list leaves the decision
                // unchanged.
                if (sAllowedIf.bIsNotNullOrEmpty())
                {
                    // Wrapping the list in semicolons lets each entry match only as a whole:
                    // "3;15" becomes ";3;15;", which contains ";15;" but not ";5;", so type 5 is
                    // not exempted by an entry for type 15.
                    sAllowedIf = ";" + sAllowedIf + ";";
                    if (sAllowedIf.Contains( $";{oOrderType.lOrderType};"))
                        bPrüfeOffset = false;
                }
            }
            // Only orders with a state above 0, of a type that still needs the check, are blocked
            // when their booking period is locked.
            if ( bPrüfeOffset && oRecordset.get_Item("OrderState").lValue > 0)
            {
                if (Sys.Main.Period.gbPeriodLocked(oClientInfo, oRecordset.get_Fields("Bookingperiod").lValue))
                {
                    // Unlike most messages here, this one ends with an extra line break, as the
                    // event message does.
                    sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode ist gesperrt.") + Sys.Tools.StringFunctions.vbCrLf();
                    return true;
                }
            }

            // Folgebelege (Lieferung) prüfen
            if (oOrderType.lStateOutput == 2 || oOrderType.lStateOutput == 3 || oOrderType.lStateOutput == 6)
            {
                // For lStateOutput 2, 3 or 6, users without the right to change processed
                // deliveries are blocked once any position of this order is referenced by another
                // position.
                if (!Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "PurchaseOrders_ChangeTransferedDeliveries", "", "Weiterverarbeitete Wareneingänge ändern"))
                {
                    Boolean bExists = false;

                    // The self-join finds positions whose ReferencePosID points at one of this
                    // order's positions; a single such row is enough.
                    bExists = Sys.Data.DataMethods.gbDBExists(oClientInfo, 
                        "p2.OrderPosID", 
                        "tdPurchaseOrderPos p  INNER JOIN tdPurchaseOrderPos p2 ON p.OrderPosID=p2.ReferencePosID", 
                        $"p.OrderID={lOrderID.ToString()}", 
                        Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (bExists)
                    {
                        sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Beleg kann nicht geändert werden!") + Sys.Tools.StringFunctions.vbCrLf() + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, bereits weiterverarbeitete Wareneingangsbelege zu ändern.");
                        return true;
                    }
                }
            }

            // Every test passed, so the order is editable; sMsg holds only what event handlers may
            // have written.
            return false;
        }





        /// <summary>
        /// Prüfen, ob die Mengen aller Varianten und Seriennummern im Beleg vorhanden sind
        /// </summary>
        public static Boolean gbGetOrderInfoMissingVariants(ClientInfo oClientInfo, Int32 lOrderID, ref String sOrderPosIDs)
        {
            PurchaseOrder oOrder = new PurchaseOrder();
            
            sOrderPosIDs = "";

            // A failed load returns false with an empty ID list, the same result as a mismatch;
            // callers can tell the two apart only by the empty string.
            if (!oOrder.gbLoad(oClientInfo, lOrderID, false))
                return false;
            
            // Belegart BE_VariantPosting? dann Menge des Vorgangs prüfen
            Boolean bPostOrderOnly = Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "WarehouseStock", "tdPurchaseOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType").ToString(), false, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            
            // Menge der Variante mit Position vergleichen...sofern es Varianten in der Position gibt
            foreach (PurchaseOrderPos oPos in oOrder.Positions)
            {
                // Nur reine Artikelzeilen mit Menge
                if (oPos.oMember.get_lProp("PosType") < 3 && oPos.oMember.get_lProp("PosDeleted") == 0)
                {
                    // When the type's WarehouseStock flag is set, positions are checked by
                    // HasVariants and HasSerialNumbers; otherwise only positions with
                    // HasMainVariants have their variant totals compared.
                    if (bPostOrderOnly)
                    {
                        if (oPos.oMember.get_lProp("HasVariants") != 0)
                        {
                            // Variant quantities are summed with their signs, and only the two
                            // totals are compared as absolute values, so a position of -5 matches
                            // variants that add up to 5 or to -5.
                            decimal cVarMenge = 0;
                            foreach (PurchaseOrderPosVar oVar in oPos.Variants)
                                cVarMenge += oVar.oMember.get_cProp("BaseQuantity");

                            // Prüfe, ob die Menge in der Position und in den Variante gleich sind
                            if (cVarMenge.Abs() != oPos.oMember.get_cProp("BaseQuantity").Abs())
                                sOrderPosIDs += ";" + oPos.oMember.get_lProp("OrderPosID").ToString();
                        }

                        if (oPos.oMember.get_lProp("HasSerialNumbers") != 0)
                        {
                            // Serial numbers are counted across all variants and compared with the
                            // absolute base quantity, e.g. a quantity of -3 needs exactly 3 serial
                            // numbers. A position that fails both this check and the variant check
                            // is listed twice.
                            decimal cSerialNumberCount = 0;
                            foreach (PurchaseOrderPosVar oVar in oPos.Variants)
                                cSerialNumberCount += oVar.SerialNumbers.Count();

                            // Prüfe, ob die Menge in der Position und in den Variante gleich sind
                            if (cSerialNumberCount != oPos.oMember.get_cProp("BaseQuantity").Abs())
                                sOrderPosIDs += ";" + oPos.oMember.get_lProp("OrderPosID").ToString();
                        }
                    }
                    else
                    {
                        // Without warehouse stock, serial numbers are not counted at all.
                        if (oPos.oMember.get_lProp("HasMainVariants") != 0)
                        {
                            decimal cVarMenge = 0;
                            foreach (PurchaseOrderPosVar oVar in oPos.Variants)
                                cVarMenge += oVar.oMember.get_cProp("BaseQuantity");

                            // Prüfe, ob die Menge in der Position und in den Variante gleich sind
                            if (cVarMenge.Abs() != oPos.oMember.get_cProp("BaseQuantity").Abs())
                                sOrderPosIDs += ";" + oPos.oMember.get_lProp("OrderPosID").ToString();
                        }
                    }
                }
            }

            // Each mismatch was appended with a leading ";", so Mid(2) drops the first separator:
            // ";12;15" becomes "12;15".
            if (sOrderPosIDs.bIsNotNullOrEmpty())
                sOrderPosIDs = sOrderPosIDs.Mid(2);

            // True means no position mismatched.
            return sOrderPosIDs.bIsNullOrEmpty();
        }

        /// <summary>
        /// Erste noch nicht verarbeitete Folgebeleg-ID ermitteln
        /// </summary>
        public static Int32 glGetNewFollowOrderID(ClientInfo oClientInfo, Int32 lOrderID)
        {
            // Takes the lowest ID among orders in state 0 or 2 whose ReferenceOrderID is the given
            // order, with 0 passed as the default for no match. NOLOCK reads past row locks and
            // may see uncommitted rows.
            int iOrderID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, 
                "MIN(OrderID)", "tdPurchaseOrders WITH (NOLOCK) ", "OrderState IN (0,2) AND ReferenceOrderID=" + lOrderID.ToString(), 
                0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return iOrderID;
        }

        /// <summary>
        /// Meldung für bereits vorhandene unverarbeitete Beleg
        /// </summary>
        public static String gsGetNewFollowOrderMsg(ClientInfo oClientInfo, Int32 lOrderID)
        {
            String sMsg;
            // The state of the order passed in chooses the wording: state 0 yields the text naming
            // the creator and creation date, and any other state yields the text naming the order
            // number.
            Int32 iOrderState = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "OrderState", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (iOrderState == 0)
                sMsg = "Der Beleg kann nicht weiterverarbeitet werden, da es bereits einen neuen, noch nicht verarbeiteten Beleg vom Typ \"$1\" gibt, der am $3 vom Benutzer \"$2\" angelegt wurde.";
            else
                sMsg = "Der Beleg kann nicht weiterverarbeitet werden, da es bereits einen noch nicht verarbeiteten Beleg vom Typ \"$1\" mit der Nummer \"$4\" gibt.";

            // The template is translated before the placeholders are filled, so the dictionary
            // lookup sees the fixed text. Replace leaves the text unchanged for placeholders the
            // chosen wording lacks, so all four replacements can run unconditionally.
            sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, sMsg);

            // $1 takes OrderTypeDesc, read from the order row itself.
            sMsg = sMsg.Replace("$1", 
                Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "OrderTypeDesc", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));

            String sUser = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "CreationUser", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // An empty CreationUser falls back to the UserName column before the name is turned
            // into a display description.
            if (sUser.bIsNullOrEmpty())
                sUser = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "UserName", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            
            sMsg = sMsg.Replace("$2", Sys.Main.User.gsGetUserDesc(oClientInfo, sUser));
            
            DateTime dtCreationDate = Sys.Data.DataMethods.gdtGetDBValue(oClientInfo, "CreationDate", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), new DateTime(), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // A missing date falls back to default(DateTime), and ToShortDateString formats it
            // with the current culture.
            sMsg = sMsg.Replace("$3", dtCreationDate.ToShortDateString());

            String sNumber = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // $4 receives the order number; each placeholder value comes from its own query on the
            // same order row.
            sMsg = sMsg.Replace("$4", sNumber);

            return sMsg;
        }


    }

}
