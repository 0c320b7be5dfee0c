/*
 * Helpers for purchase orders. They turn field and loose values into display text, compute the
 * next position number, and collect every order linked to a given order. They check supplier
 * filters, minimum order value and product purchase locks, write order address data back to the
 * address tables, and restore an order from a stored version. They also mark an order completed,
 * find a likely reference main position, keep temporary planning rows, and build a SQL clause for
 * open orders. All members are static and share no fields; state lives in the database reached
 * through ClientInfo. Several methods raise SysEvents whose handlers can replace results, and the
 * add-planning method always clears its own earlier rows first.
 */
using System;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Base.Updates.General;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using System.Data;
using dorrador.TalsaLor.Base.Attributes;

namespace dorrador.TalsaLor.Purchase.Orders
{
	/// <summary>
	/// Stateless container: every member is static, so callers pass ClientInfo, IDs or loaded
	/// PurchaseOrder objects explicitly.
	/// </summary>
	public class PurchaseOrderTools
    {
        /// <summary>
        /// Builds display text from the Field's declared Type rather than from the runtime value.
        /// DBNull gives an empty string. Currency gets a fixed two-decimal pattern, date/time uses
        /// DateTime.ToString of the converted date, and every other type is XML-encoded. Only the
        /// fallback branch applies XML encoding.
        /// </summary>
        public static string gsFormatFieldValue(Field fld)
        {
            if (DataTypeFunctions.IsDBNull(fld.Value))
            {
                return "";
            }
            else if (fld.Type == DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency)
            {
                decimal val = Convert.ToDecimal(fld.Value);

                // The fixed pattern is used only when rounding to two places changes nothing. For
                // example 12.5 equals its rounding and takes "#,##0.00", while 12.345 does not and
                // goes through gsCStr, so its extra digits are not cut by the pattern.
                if (DataTypeFunctions.gcRound(val, 2) == val)
                {
                    return StringFunctions.Format(val, "#,##0.00");
                }
                else
                {
                    return DataTypeFunctions.gsCStr(val);
                }
            }
            else if (fld.Type == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime)
            {
                //Datum
                if (DataTypeFunctions.gbDate(fld.Value))
                {
                    // A date-typed field whose value gbDate rejects falls through to the empty
                    // string below instead of raising an error.
                    return DataTypeFunctions.gdtCDate(fld.Value).ToString();
                }
                return "";
            }
            else
            {
                // Integers, text and any other type all end up here, converted with gsCStr and
                // then XML-encoded.
                return XmlFunctions.gsXMLEncode(DataTypeFunctions.gsCStr(fld.Value));
            }
        }

        /// <summary>
        /// Like gsFormatFieldValue, but the type comes from glGetDataType on the runtime value,
        /// since there is no Field. Unlike the field version, integers are returned with
        /// Convert.ToString and are not XML-encoded.
        /// </summary>
        public static string gsFormatVariantValue(Object vntValue)
        {
            if (DataTypeFunctions.IsDBNull(vntValue))
            {
                return "";
            }

            DataTypeFunctions.wfEnumDataTypes elType = DataTypeFunctions.glGetDataType(vntValue);

            if (elType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime)
            {
                if (DataTypeFunctions.gbDate(vntValue))
                {
                    // The value is turned into a string, parsed as a date and turned back into a
                    // string, so the output uses gsCStr's date text.
                    return DataTypeFunctions.gsCStr(DataTypeFunctions.gdtCDate(DataTypeFunctions.gsCStr(vntValue)));
                }
            }
            else if (elType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger)
            {
                return Convert.ToString(vntValue);
            }
            else if (elType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency)
            {
                if (DataTypeFunctions.gcRound(Convert.ToDecimal(vntValue), 2) == Convert.ToDecimal(vntValue))
                {
                    return StringFunctions.Format(Convert.ToDecimal(vntValue), "#,##0.00");
                }
                else
                {
                    return DataTypeFunctions.gsCStr(Convert.ToDecimal(vntValue));
                }
            }
            else
            {
                return XmlFunctions.gsXMLEncode(DataTypeFunctions.gsCStr(vntValue));
            }
            // Reached only when the value is typed as a date but gbDate rejects it; every other
            // branch returns earlier.
            return "";
        }

        //string Nummer für neue Positionen
        public static string gsGetNextPositionNumber(String sPrevNumber)
        {
            // Passing null client info skips the after-event in the full overload, so the computed
            // number is returned exactly as derived from sPrevNumber.
            return gsGetNextPositionNumber(null, sPrevNumber);

        }

        //string Nummer für neue Positionen
        public static string gsGetNextPositionNumber(ClientInfo oClientInfo, String sPrevNumber)
        {
            // Splits the previous number into prefix (sPrev1), digit run (sNum) and trailing
            // non-digit suffix (sPrev2), then rebuilds it with the digit run plus one. An empty
            // previous number gives "1".
            string sNum;
            int lPos;
            char vntChar;
            bool bNum;
            bool bLastWasNum = false;
            string sPrev1 = "";
            string sPrev2 = "";
            string sNext = "";

            sNum = sPrevNumber;

            if (sNum.bIsNotNullOrEmpty())
            {

                // Scans right to left with 1-based positions. Trailing non-digits are moved into
                // the suffix until the first digit is seen. The next non-digit after that run ends
                // the scan and marks the prefix. Examples: "1.2" gives prefix "1." and digits "2",
                // so the result is "1.3". "A10b" gives prefix "A", digits "10" and suffix "b", so
                // the result is "A11b". "10" has no non-digit and becomes "11".
                for (lPos = StringFunctions.Len(sNum); lPos >= 1; lPos += -1)
                {
                    vntChar = StringFunctions.Mid(sNum, lPos, 1).ToCharArray()[0];
                    // Only ASCII '0' to '9' count as digits, so letters, dots, dashes and spaces
                    // all act as separators.
                    bNum = (vntChar >= '0' & vntChar <= '9');
                    if (bNum == true)
                    {
                        bLastWasNum = true;
                    }
                    else
                    {
                        if (bLastWasNum == true)
                        {
                            // The prefix keeps the separator itself, so a leading part like "1."
                            // survives unchanged into the new number.
                            sPrev1 = StringFunctions.Left(sNum, lPos);
                            sNum = StringFunctions.Mid(sNum, lPos + 1);
                            break;
                        }
                        else
                        {
                            sPrev2 = vntChar.ToString() + sPrev2;
                            // The suffix character is replaced by a space instead of being
                            // removed, so sNum keeps its length and the 1-based positions used by
                            // later Mid/Left calls still line up.
                            sNum = StringFunctions.Left(sNum, lPos - 1) + " " + StringFunctions.Mid(sNum, lPos + 1);
                        }
                    }
                }

                // No digit was found, so sNum holds only the spaces left by the suffix handling.
                // For example "abc" becomes "abc1".
                if (StringFunctions.Trim(sNum).bIsNullOrEmpty())
                {
                    sNext = sPrev2 + "1";
                }
                else
                {
                    sNext = sPrev1 + (Convert.ToDouble(sNum)+1).ToString() + sPrev2;
                }
            }
            else
            {
                sNext = "1";
            }

            // With client info, handlers of the GetNextPositionNumber after-event see both
            // PosNumber and PrevNumber. Whatever they leave in PosNumber becomes the result, with
            // "" as the fallback passed to get_sProp.
            if (oClientInfo != null)
            {
                DynamicObject oEventParams = new DynamicObject();
                oEventParams.set_Prop("PosNumber", sNext);
                oEventParams.set_Prop("PrevNumber", sPrevNumber);

                SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderTools", "GetNextPositionNumber", "", oEventParams);

                sNext = oEventParams.get_sProp("PosNumber", "");
            }



            return sNext;
        }

		/// <summary>
		/// Returns a comma-separated list of order IDs connected to lOrderID, starting with
		/// lOrderID itself. A before-event handler can supply OrderIDs and fully replace the
		/// database walk; only a non-empty value counts. For lOrderID 0 the walk adds nothing and
		/// the result is "".
		/// </summary>
		public static string gsGetAllReferenceOrders(ClientInfo oClientInfo, int lOrderID)
        {
            string sOrderIDs = "";

            DynamicObject oEventParams = new DynamicObject();
            oEventParams.set_Prop("OrderID", lOrderID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "GetAllReferenceOrders", "", oEventParams);

            if (oEventParams.get_sProp("OrderIDs", "").bIsNotNullOrEmpty()) { return oEventParams.get_sProp("OrderIDs", ""); }

            // sOrderIDs starts empty and is grown by reference through the recursive walk, which
            // also serves as its visited set.
            mGetAllReferenceOrders(oClientInfo, lOrderID, ref sOrderIDs);

            return sOrderIDs;
        }

        #region "SupplierFilter"

        /// <summary>
        /// A supplier with no rows in the order-type filter table is unrestricted and passes any
        /// order type. Once it has at least one row, only order types listed for it pass.
        /// </summary>
        public static bool gbCheckSupplierFilterOrderType(ClientInfo oClientInfo, int lSupplier, int lOrderType)
        {
            string sTab = "tdSupplierFilterOrderTypes";
            if (!DataMethods.gbDBExists(oClientInfo, "SupplierID", sTab, "SupplierID=" + lSupplier.ToString()))
            {
                return true;
            }

            return DataMethods.gbDBExists(oClientInfo, "SupplierID", sTab, "SupplierID=" + lSupplier.ToString() + " AND OrderType=" + lOrderType.ToString());
        }

        /// <summary>
        /// Same rule as the order-type filter, but keyed by the product's ProductGroup. The group
        /// is read from tdProducts and quoted through gsStr2Sql before the existence check.
        /// </summary>
        public static bool gbCheckSupplierFilterProduct(ClientInfo oClientInfo, int lSupplier, int lProductID)
        {
            string sTab = "tdSupplierFilterProductGroups";
            if (!DataMethods.gbDBExists(oClientInfo, "SupplierID", sTab, "SupplierID=" + lSupplier.ToString()))
            {
                return true;
            }
            string sProdGroup = DataMethods.gsGetDBValue(oClientInfo, "ProductGroup", "tdProducts", "ProductID=" + lProductID.ToString());

            return DataMethods.gbDBExists(oClientInfo, "SupplierID", sTab, "SupplierID=" + lSupplier.ToString() + " AND ProductGroup=" + DataTools.gsStr2Sql(sProdGroup));
        }

        #endregion

        //Adressbasisdaten updaten
        public static bool gbUpdateAddressBaseData(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            // Copies the order's member address fields onto the tdAddresses row named by
            // AddressID, with optional change logging. It then makes sure the order's delivery
            // address (SA* properties) exists as a delivery address of that row.
            int lAddressID;
            int lDeliveryAddressID;

            string sSQL;

            bool updateMatchcode = false;

            lAddressID = oOrder.oMember.get_lProp("AddressID");
            // Without a linked address nothing is written, and false tells the caller no update
            // happened.
            if (lAddressID == 0) {
                return false;
            }

            var oMember = oOrder.oMember;
            // Current Name1 and City are read before the update; a difference from the order's
            // values is the only trigger for rebuilding Matchcode.
            var sName = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdAddresses", "AddressID=" + lAddressID.ToString());
            var sCity = DataMethods.gsGetDBValue(oClientInfo, "City", "tdAddresses", "AddressID=" + lAddressID.ToString());

            // When change logging with values is active, the row is read before and after the
            // update so the change log can compare both recordsets.
            bool bChangeLog = ChangeLogMethods.gbChangeLogWithValues(oClientInfo, 1000);
            Recordset rs = null;
            string sChange = null;
            string sCols = null;
            if (sName != oMember.get_sProp("Name1")
                || sCity != oMember.get_sProp("City"))
            {
                updateMatchcode = true;
            }

            sSQL = "Name1 = " + DataTools.gsStr2Sql(oMember.get_sProp("Name1")) +
                ",Name2 = " + DataTools.gsStr2Sql(oMember.get_sProp("Name2")) +
                ",Street = " + DataTools.gsStr2Sql(oMember.get_sProp("Street")) +
                ",Street2 = " + DataTools.gsStr2Sql(oMember.get_sProp("Street2")) +
                ",Country = " + DataTools.gsStr2Sql(oMember.get_sProp("Country")) +
                ",PostalCode = " + DataTools.gsStr2Sql(oMember.get_sProp("PostalCode")) +
                ",City = " + DataTools.gsStr2Sql(oMember.get_sProp("City"));

            // PhoneNr and EMail are written only when the order carries a value, so empty order
            // fields never wipe stored contact data.
            if (oOrder.oMember.get_sProp("PhoneNr").bIsNotNullOrEmpty()) { sSQL = sSQL + ",PhoneNr = " + DataTools.gsStr2Sql(oMember.get_sProp("PhoneNr")); }
            if (oOrder.oMember.get_sProp("EMail").bIsNotNullOrEmpty()) { sSQL = sSQL + ",EMail = " + DataTools.gsStr2Sql(oMember.get_sProp("EMail")); }

            if (bChangeLog)
            {
                sCols = "Name1,Name2,Street,Street2,Country,PostalCode,City,PhoneNr,EMail,Matchcode";
                rs = DataMethods.grsGetDBRecordset(oClientInfo, sCols, "tdAddresses", "AddressID=" + lAddressID.ToString());
                // In change-log mode the ChangeDate/ChangeUser stamp is held in sChange and
                // written later, only if the log reports changed columns. Otherwise it is appended
                // to the update directly and written every time.
                sChange = "ChangeDate=" + DateTime.Now.gs2Sql(true) + ",ChangeUser=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql();
            }
            else
            {
                sSQL = sSQL + ",ChangeDate = " + DataTools.gsDateTime2Sql(DateTime.Now) +
                ",ChangeUser = " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
            }
            
            if (updateMatchcode)
            {
                // Matchcode is Name1 and City joined by a comma and cut to 50 characters. For
                // example Name1 "Lane" and City "Town" give "Lane,Town".
                sSQL += ",Matchcode=" + DataTools.gsStr2Sql(StringFunctions.Left(oMember.get_sProp("Name1") + "," + oMember.get_sProp("City"), 50));

            }

            DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sSQL, "AddressID=" + lAddressID.ToString());
            if (rs !=null)
            {
                // Re-reads the same column list after the update. sCols is reset to null and
                // passed by reference to the change-log call, and only a non-empty result leads to
                // the stamp update.
                Recordset rsNew = DataMethods.grsGetDBRecordset(oClientInfo, sCols, "tdAddresses", "AddressID=" + lAddressID.ToString());
                if (!rsNew.EOF) {
                    sCols = null;
                    ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Addresses", lAddressID.ToString(), "", rs, rsNew, oClientInfo.oClientProperties.sCurrentUser, ref sCols);
                    if (!string.IsNullOrEmpty(sCols)) {
                        DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sChange, "AddressID=" + lAddressID.ToString());
                    }
                } 

            }

            //nur wenn adresse da und noch nicht zur zur Auswahl Lieferadresse verfügbar
            if (oMember.get_sProp("SAName1").bIsNotNullOrEmpty() || oMember.get_sProp("SAStreet1").bIsNotNullOrEmpty())
            {
                //nur wenn nicht vorhanden in LieferAdressen
                if (oMember.get_sProp("SAName1").bIsNullOrEmpty()) {
                    // When only a delivery street is given, the delivery name falls back to the
                    // main address's Name1 before the match and insert below.
                    oMember.set_Prop("SAName1", oMember.get_sProp("Name1"));
                }
                // Looks for a delivery address already linked to this address whose every field
                // matches the SA* values through gsStr2SqlClause. A new address and link are
                // created only when none matches, which keeps repeated calls from adding
                // duplicates.
                if (!DataMethods.gbDBExists(oClientInfo, "a.AddressID", "tdDeliveryAddresses da INNER JOIN tdAddresses a ON da.DeliveryAddressID=a.AddressID"
                    , " da.AddressID=" + lAddressID.ToString()
                    + " AND a.Name1" + DataTools.gsStr2SqlClause(oMember.get_sProp("SAName1"))
                    + " AND a.Name2" + DataTools.gsStr2SqlClause(oMember.get_sProp("SAName2"))
                    + " AND a.Street" + DataTools.gsStr2SqlClause(oMember.get_sProp("SAStreet"))
                    + " AND a.Street2" + DataTools.gsStr2SqlClause(oMember.get_sProp("SAStreet2"))
                    + " AND a.Country" + DataTools.gsStr2SqlClause(oMember.get_sProp("SACountry"))
                    + " AND a.PostalCode" + DataTools.gsStr2SqlClause(oMember.get_sProp("SAPostalCode"))
                    + " AND a.City" + DataTools.gsStr2SqlClause(oMember.get_sProp("SACity"))
                    ))
                {
                    // The new address gets a fresh record ID and a number from BaseNumberFormat.
                    // Its Matchcode joins name and city with ", " (comma and space), unlike the
                    // plain comma used for the main address.
                    lDeliveryAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                    sSQL = "INSERT INTO tdAddresses(AddressID,AddressNumber,Matchcode,Name1,Name2,Street,Street2,Country,PostalCode,City,Language) VALUES(" + lDeliveryAddressID.ToString()
                        + ", " + DataTools.gsStr2Sql(BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses"))
                        + ", " + DataTools.gsStr2Sql(StringFunctions.Left(oMember.get_sProp("SAName1") + ", " + oMember.get_sProp("SACity"),50))
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("SAName1")) 
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("SAName2")) 
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("SAStreet")) 
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("SAStreet2")) 
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("SACountry")) 
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("SAPostalCode")) 
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("SACity")) 
                        + ", " + DataTools.gsStr2Sql(oMember.get_sProp("Language")) + ") ";

                    DataMethods2.glDBExecute(oClientInfo, sSQL);

                    sSQL = "INSERT INTO tdDeliveryAddresses(AddressID, DeliveryAddressID)  VALUES (" + lAddressID.ToString()
                        + ", " + lDeliveryAddressID.ToString() + ")";
                    // The tdDeliveryAddresses row links the main address to the new one, so the
                    // existence check above finds it on the next call.
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
            }

            // Returns true whenever an address was linked, whether or not a delivery address was
            // inserted.
            return true;
        }

        //Version zurückkopieren
        public static bool gbResetOrderVersion(ClientInfo oClientInfo, int lOrderID, int lVersionID)
        {
            // Both the order and the version ID must be non-zero; otherwise nothing is loaded and
            // false is returned.
            if (lOrderID == 0 || lVersionID == 0)
            {
                return false;
            }

            PurchaseOrder oNewOrder = new PurchaseOrder();
            if (!oNewOrder.gbLoad(oClientInfo, lOrderID, false))
            {
                // A load failure is only added to the client's error list; the steps below still
                // run with whatever the order object holds.
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs"), "");
            }

            PurchaseOrder oVersionOrder = new PurchaseOrder();
            if (!oVersionOrder.gbLoadVersion(oClientInfo, lOrderID, lVersionID, false))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der Version"), "");
            }

            foreach (PurchaseOrderPos oPos in oNewOrder.Positions)
            {
                // Current positions are flagged PosDeleted rather than removed from the
                // collection. The version's positions are then added beside them, so one save
                // handles both.
                oPos.oMember.set_Prop("PosDeleted", true);
            }

            foreach (PurchaseOrderPos oVersionPos in oVersionOrder.Positions)
            {
                // Each version position gets MainPosQuantity 0 before it joins the current order's
                // collection.
                oVersionPos.oMember.set_Prop("MainPosQuantity", 0);

                oNewOrder.Positions.bAdd(oVersionPos);
            }
            //KopfProperties kopieren
            for (int i = 0; i <= oVersionOrder.oMember.lPropertyCount -1; i++)
            {
                // Every header property of the version overwrites the same-named property of the
                // current order, by index from 0 to lPropertyCount - 1.
                DynamicObjectProperty oP = oVersionOrder.oMember.get_oProperty(i);
                oNewOrder.oMember.set_Prop(oP.sName, oP.vntValue);
            }

            //Zahlungsbedingungen
            oNewOrder.Payments.bClear();
            // Payments are cleared first, so after this loop the order holds only the version's
            // payment objects.
            foreach (PurchaseOrderPayment oPayment in oVersionOrder.Payments)
            {
                oNewOrder.Payments.bAdd(oPayment);
            }

            // A save result of 0 counts as failure. The order's Message property is reported if
            // set, and a generic translated error is added only when no error text exists yet, so
            // a more specific message is not buried.
            if (PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oNewOrder) == 0)
            {
                if(oNewOrder.oMember.get_sProp("Message").bIsNotNullOrEmpty())oClientInfo.oErrors.bAdd(0, oNewOrder.oMember.get_sProp("Message"), "");
                if(oClientInfo.oErrors.sErrText().bIsNullOrEmpty())oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der neuen Version"), "");
                return false;
            }

            return true;

        }


        /// <summary>
        /// Marks an order completed when its OrderState is 1 or 3 and the user may write it. Inside
        /// one transaction it sets OrderCompleted, marks each linked main position completed and
        /// deletes their planning rows of type 1, raises an after-event, then commits.
        /// </summary>
        public static bool gbSetOrderCompleted(ClientInfo oClientInfo, int lOrderID)
        {
            //ordercompleted setzen
            var iState = DataMethods.glGetDBValue(oClientInfo, "OrderState", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString());

            // Any OrderState other than 1 or 3, including a missing order read as 0, stops with a
            // translated error before anything is written.
            if (iState != 1 && iState != 3)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte verarbeiten Sie den Beleg vor dieser Aktion"));
                return false;
            }

            if (!EntityPermissions.gbGetEntityWritePermission(oClientInfo, "PurchaseOrders", lOrderID, ""))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Sie haben nicht die Berechtigung, diesen Datensatz zu ändern."));
                return false;
            }

            // All writes below depend on this transaction; if it cannot be started the method
            // returns false with no changes.
            if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo)) { return false; }

            DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "OrderCompleted=-1", "OrderID=" + lOrderID.ToString());

            // Positions are read in PosIndex order. Only positions with a MainPosID above 0 update
            // main-position flags and delete planning rows.
            FastRecordset rsMpP = DataMethods.gfrsGetFastRecordset(oClientInfo, "MainPosID", "tdPurchaseOrderPos", "OrderID=" + lOrderID.ToString(), "", "PosIndex");
            while (!rsMpP.EOF) {
                int lMainPosID = rsMpP[0].lValue;
                if (lMainPosID > 0) {
                    DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderMainPos", "Completed1=-1,Completed2=-1", "MainPositionID="
                        + lMainPosID.ToString());

                DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", "PlanningType=1 AND MainPosID="
                    + lMainPosID.ToString());
                }
                rsMpP.MoveNext();
            }

            DynamicObject oEventParams = new DynamicObject();
            oEventParams.set_Prop("OrderID", lOrderID);
            // The SetOrderCompleted after-event is raised before the commit, while the transaction
            // is still open.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderTools", "SetOrderCompleted", "", oEventParams);

            // The method's result is the commit result, so true means the commit reported success.
            return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);


        }

        /// <summary>
        /// Loads the order and delegates to the object overload. The outputs start as 0 and "", and
        /// an order that fails to load counts as passing.
        /// </summary>
        public static bool gbCheckSupplierMinOrderValue(ClientInfo oClientInfo, int lOrderID, ref decimal cMinOrderValue, ref string sCurrUnit)
        {
            var oOrder = new PurchaseOrder();
            cMinOrderValue = 0;
            sCurrUnit = "";
            if (!oOrder.gbLoad(oClientInfo, lOrderID, true))
            {
                return true;
            }
            return PurchaseOrderTools.gbCheckSupplierMinOrderValue(oClientInfo, oOrder, ref cMinOrderValue, ref sCurrUnit);
        }

        /// <summary>
        /// Returns false only when the supplier has a non-zero MinOrderValue, the order type's
        /// StateOutput is 1, and the order's net sum in the supplier's currency is below that
        /// minimum. Once the supplier row is found, the outputs carry its minimum and currency even
        /// when true is returned.
        /// </summary>
        public static bool gbCheckSupplierMinOrderValue(ClientInfo oClientInfo, PurchaseOrder oOrder, ref decimal cMinOrderValue, ref string sCurrUnit)
        {
            cMinOrderValue = 0;
            sCurrUnit = "";
            if (oOrder == null) return true;
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "CurrencyUnit,MinOrderValue", "tdSuppliers", "SupplierID=" + oOrder.oMember.get_lProp("SupplierID").ToString());
            // An unknown supplier has no minimum, so the check passes with the outputs left at 0
            // and "".
            if (rs.EOF)
            {
                return true;
            }
            cMinOrderValue = rs.get_Item("MinOrderValue").cValue;
            sCurrUnit = rs.get_Item("CurrencyUnit").sValue;

            if (cMinOrderValue == 0)
            {
                return true;
            }

            int lState = DataMethods.glGetDBValue(oClientInfo, "StateOutput", "tdPurchaseOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType").ToString());
            if (lState != 1)
            {
                return true;
            }

            // The net sum is OrderSumGross minus TaxSum. For example gross 119 with tax 19 gives
            // 100, which passes a minimum of 100 since only a smaller value fails.
            decimal cOrderSumGros = oOrder.oMember.get_cProp("OrderSumGross") - oOrder.oMember.get_cProp("TaxSum");

            // Converts the net sum from the order's CurrUnit to the supplier's CurrencyUnit at the
            // OrderDate before comparing.
            cOrderSumGros = Currencies.gcCurrConvert(oClientInfo, cOrderSumGros, oOrder.oMember.get_dtProp("OrderDate"), oOrder.oMember.get_sProp("CurrUnit"), 0, sCurrUnit);

            if (cOrderSumGros < cMinOrderValue)
            {
                return false;
            }
            return true;
        }

		/// <summary>
		/// Depth-first walk that adds lOrderID and every order reachable from it to sOrderIDs. It
		/// follows the header ReferenceOrderID both ways, position references both ways, and shared
		/// main positions. sOrderIDs is both the result and the visited set.
		/// </summary>
		public static void mGetAllReferenceOrders(ClientInfo oClientInfo, int lOrderID, ref string sOrderIDs)
        {
            if (lOrderID == 0) return;
            // The list and the ID are wrapped in commas so only whole IDs match. For example
            // ",5,112," does not contain ",12,", so 12 is still added.
            if (StringFunctions.InStr(1, "," + sOrderIDs + ",", "," + lOrderID.ToString() + ",", true) != 0) return;

            Recordset rs;
            int lRefOrderID;

            string[] arrOrderIDs = StringFunctions.Split(sOrderIDs,",");
            // Once the list holds more than 200 entries, the session cache flag ToManyOrders is
            // set to -1 under Purchase/References and this ID is not added. Every further branch
            // hits the same check, so the walk winds down.
            if (arrOrderIDs.Length > 200) {
                oClientInfo.oSessionCache.gbSetValue("Purchase", "References", "ToManyOrders", -1);
                return;
            }

            // The ID is appended before any recursion, so cycles between linked orders end at the
            // duplicate check above.
            if (sOrderIDs.bIsNotNullOrEmpty()) { sOrderIDs = sOrderIDs + ","; }
            sOrderIDs = sOrderIDs + lOrderID.ToString();

            // Follows the header link upward; a ReferenceOrderID of 0 returns at the first check.
            lRefOrderID = DataMethods.glGetDBValue(oClientInfo, "ReferenceOrderID", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString());
            mGetAllReferenceOrders(oClientInfo, lRefOrderID, ref sOrderIDs);

            // Follows the header link downward to every order that names this one as
            // ReferenceOrderID.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderID", "tdPurchaseOrders", "ReferenceOrderID=" + lOrderID.ToString());

            while (!rs.EOF)
            {
                mGetAllReferenceOrders(oClientInfo, rs.get_Item("OrderID").lValue, ref sOrderIDs);
                rs.MoveNext();
            }
            rs.Close();

            // Orders whose positions reference a position of this order, i.e. successors linked at
            // position level.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "p2.OrderID", "tdPurchaseOrderPos p1 INNER JOIN tdPurchaseOrderPos p2 ON p1.OrderPosID=p2.ReferencePosID", "p1.OrderID=" + lOrderID.ToString());

            while (!rs.EOF)
            {
                mGetAllReferenceOrders(oClientInfo, rs.get_Item("OrderID").lValue, ref sOrderIDs);
                rs.MoveNext();
            }
            rs.Close();

            // Orders owning the positions that this order's positions reference, i.e. predecessors
            // linked at position level.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "p2.OrderID", "tdPurchaseOrderPos p1 INNER JOIN tdPurchaseOrderPos p2 ON p1.ReferencePosID=p2.OrderPosID", "p1.OrderID=" + lOrderID.ToString());

            while (!rs.EOF)
            {
                mGetAllReferenceOrders(oClientInfo, rs.get_Item("OrderID").lValue, ref sOrderIDs);
                rs.MoveNext();
            }
            rs.Close();

            // Orders sharing a main position with this order. MainPosID 0 is excluded so unlinked
            // positions do not tie unrelated orders together; this order's own rows return at the
            // duplicate check.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "p2.OrderID", "tdPurchaseOrderPos p1 INNER JOIN tdPurchaseOrderPos p2 ON p1.MainPosID=p2.MainPosID", "p1.OrderID=" + lOrderID.ToString() +" AND p1.MainPosID<>0");

            while (!rs.EOF)
            {
                mGetAllReferenceOrders(oClientInfo, rs.get_Item("OrderID").lValue, ref sOrderIDs);
                rs.MoveNext();
            }
            rs.Close();

        }

        //Mögliche Referenzpositionen aus der Orderstatistik finden
        //oPos ist Position zu der wir den Eintrag suchen.
        public static int glGetPossibleReferencePos(ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos)
        {
            //Identifizierung nach ProductID,

            //Nur Artikelpositionen
            //Keine Positionen mit Bereitstellungsmengen
            int iPosType = oPos.oMember.get_lProp("PosType");
            // Only positions of PosType 1 with a product and no main position yet are candidates;
            // anything else returns 0.
            if (iPosType != 1)
                return 0;

            if (oPos.oMember.get_lProp("ProductID") == 0)
                return 0;

            if (oPos.oMember.get_lProp("MainPosID") != 0)
                return 0;

            //Notwendigkeit bestimmen anhand der Bestellart
            int lState = DataMethods.glGetDBValue(oClientInfo, "StateInput", "tdPurchaseOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType").ToString());
            // The lookup runs only for order types whose StateInput is 1, 2 or 4; any other value
            // returns 0.
            switch(lState) {
                case 1:
                case 2:
                case 4:
                    break;

                default:
                    return 0;


            }

            // Candidate predecessor orders are the header ReferenceOrderID plus the distinct
            // orders owning any position referenced by this order's positions. The comma-wrapped
            // check keeps each ID once.
            string sOrderIDs = "";

            //Vorgänger Orders bestimmen
            var IReferenceOrderID = oOrder.oMember.get_lProp("ReferenceOrderID");
            if (IReferenceOrderID != 0)
                sOrderIDs = IReferenceOrderID.ToString();


            //Vorgänger über Positionen, bestimmen
            string sRefPosIDs = "";
            foreach (PurchaseOrderPos oOrderPos in oOrder.Positions)
            {
                if (oOrderPos.oMember.get_lProp("ReferencePosID") != 0)
                {
                    if (sRefPosIDs.bIsNotNullOrEmpty())
                        sRefPosIDs = sRefPosIDs + ",";
                    sRefPosIDs = sRefPosIDs + oOrderPos.oMember.get_lProp("ReferencePosID").ToString();
                }
            }

            if (sRefPosIDs.bIsNotNullOrEmpty())
            {
                var rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "DISTINCT OrderID", "tdPurchaseOrderPos", "OrderPosID IN(" + sRefPosIDs + ")");
                while (!rs.EOF)
                {
                    if (!("," + sOrderIDs + ",").Contains("," + rs[0].sValue + ","))
                    {
                        if (sOrderIDs.bIsNotNullOrEmpty())
                            sOrderIDs = sOrderIDs + ",";
                        sOrderIDs = sOrderIDs + rs[0].sValue;
                    }
                    rs.MoveNext();
                }
            }

            if (sOrderIDs.bIsNullOrEmpty()) return 0;

            // Among those orders, the newest position (highest OrderPosID) with the same product
            // and a non-zero main position wins, and its MainPosID is returned. 0 means no match.
            var rs2 = DataMethods.gfrsGetFastRecordset(oClientInfo, "MainPosID", "tdPurchaseOrderPos"
                , "ProductID=" + oPos.oMember.get_lProp("ProductID").ToString() + " AND MainPosID<>0"
                + " AND OrderID IN (" + sOrderIDs + ")", "", "OrderPosID DESC");
            if (!rs2.EOF)
                return rs2[0].lValue;

            return 0;
        }

        /// <summary>
        /// Deletes the type-10 planning rows whose OrderPosID2 holds this order ID, which is where
        /// gbAddTempDispoProductPlanning stores it. Always returns true.
        /// </summary>
        public static bool gbClearTempDispoProductPlanning(ClientInfo oClientInfo, int lOrderID)
        {
            DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", "PlanningType=10 AND OrderPosID2=" + lOrderID.ToString());
            return true;
        }

        //Dispoliste Merken
        public static bool gbAddTempDispoProductPlanning(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            // Clearing first makes repeated calls replace the order's rows rather than add more.
            // It also runs when the checks below reject the order, so such an order ends with no
            // temporary rows.
            gbClearTempDispoProductPlanning(oClientInfo, oOrder.lOrderID);

            // Only orders with OrderType 2 and OrderState 0 get planning rows; otherwise false is
            // returned.
            if (oOrder.oMember.get_lProp("OrderType") != 2)
                return false;
            if (oOrder.oMember.get_lProp("OrderState") != 0)
                return false;

            foreach (PurchaseOrderPos oPos in oOrder.Positions)
            {
                int iPosType = oPos.oMember.get_lProp("PosType");
                if (iPosType != 1)
                    continue;

                if (oPos.oMember.get_lProp("PosDeleted") != 0)
                    continue;

                // A position is skipped when any of the four completion flags on the position or
                // the order is set.
                if (oPos.oMember.get_bProp("PosCompleted") == true || oOrder.oMember.get_bProp("OrderCompleted") == true || oPos.oMember.get_bProp("PosCompleted1")==true || oOrder.oMember.get_bProp("OrderCompleted1") == true)
                    continue;

                // The quantity is stored negated. For example BaseQuantity 5 becomes a planning
                // quantity of -5.
                Decimal cQty = - oPos.oMember.get_cProp("BaseQuantity");
                DateTime dtDate = oPos.oMember.get_dtProp("DeliveryDate");
                // The order's DefaultWarehouse takes precedence; the position's WarehouseID is
                // used only when the default is 0.
                int lWH = oOrder.oMember.get_lProp("DefaultWarehouse");
                if (lWH == 0)
                    lWH = oPos.oMember.get_lProp("WarehouseID");

                // With variant planning, one row per variant is written with its VariantID.
                // Otherwise the position gives one row without a VariantID.
                if (PurchaseOrderPosVarTools.gbCheckPlanningVariants(oClientInfo, oOrder, oPos))
                {
                    Collection cVariants = null;
                    PurchaseOrderType oOrderType = new PurchaseOrderType();
                    // If the order type cannot be initialised the method returns false at once,
                    // keeping rows already inserted for earlier positions.
                    if (oOrderType.gbInit(oClientInfo, oOrder.oMember.get_lProp("OrderType")) == false)
                        return false;
                    if (PurchaseOrderPosVarTools.gbGetPlanningVariants(oClientInfo, oOrder, oPos, oOrderType, ref cVariants, cQty))
                    {

                        foreach (DynamicObject oVariant in cVariants)
                        {
                            // Only variants with a negative quantity produce a row, matching the
                            // negated quantity passed in.
                            if (oVariant.get_cProp("Quantity") < 0) {
                                // PlanningType 10 and the order ID in OrderPosID2 are the keys
                                // gbClearTempDispoProductPlanning deletes by.
                                // DeliveryDateConfirmed is written as IsConfirmed.
                                string sSQL = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,   DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,ProjectID,IsConfirmed,WarehouseID,OrderPosID2)"
                                + "VALUES(" + RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning").ToString()
                                + "," + oPos.oMember.get_lProp("OrderPosID").ToString() + ",10,"
                                + oOrder.oMember.get_lProp("DivisionNr").ToString() + ","
                                + oPos.oMember.get_lProp("ProductID").ToString() + "," + DataTools.gsDate2Sql(dtDate) + "," + DataTypeFunctions.Str(oVariant.get_cProp("Quantity")) + ","
                                + oPos.oMember.get_lProp("MainPosID").ToString() + "," + oVariant.get_lProp("VariantID").ToString()
                                + "," + oOrder.oMember.get_lProp("ProjectID").ToString() + ", " + oPos.oMember.get_lProp("DeliveryDateConfirmed").ToString() + "," + lWH.ToString()
                                + "," + oOrder.lOrderID.ToString() + ")";
                                DataMethods2.glDBExecute(oClientInfo, sSQL);
                            }
                        }
                    }
                }
                else {

                    // Same row layout as the variant insert, minus VariantID, using the whole
                    // negated quantity.
                    string sSQL = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,   DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,ProjectID,IsConfirmed,WarehouseID,OrderPosID2)"
                        + "VALUES(" + RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning").ToString()
                        + "," + oPos.oMember.get_lProp("OrderPosID").ToString() + ",10,"
                        + oOrder.oMember.get_lProp("DivisionNr").ToString() + ","
                        + oPos.oMember.get_lProp("ProductID").ToString() + "," + DataTools.gsDate2Sql(dtDate) + "," + DataTypeFunctions.Str(cQty) + ","
                        + oPos.oMember.get_lProp("MainPosID").ToString()
                        + "," + oOrder.oMember.get_lProp("ProjectID").ToString() + "," + oPos.oMember.get_lProp("DeliveryDateConfirmed").ToString() + "," + lWH.ToString()
                        + "," + oOrder.lOrderID.ToString() + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
            }


            return true;

        }

        public static bool gbCheckProductPurchaseState(ClientInfo oClientInfo, int lProductID, int lOrderID, ref string sMsg)
        {
            // sMsg is always reset, so it is empty whenever the method returns true.
            sMsg = "";

            int lType = DataMethods.glGetDBValue(oClientInfo, "OrderType", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString());
            // The lock applies only when the order type's StateOutput is 0 or 1. The type is read
            // through the stored order, so lOrderID must exist in tdPurchaseOrders.
            int lState = DataMethods.glGetDBValue(oClientInfo, "StateOutput", "tdPurchaseOrderTypes", "OrderType=" + lType.ToString());

            int lProdState = ProductTools.glGetProductState(oClientInfo, lProductID);
            if (lProdState != 0)
            {
                if (lState == 0 || lState == 1)
                {
                    // A product state of 0 never blocks. For any other state, the
                    // PurchaseOrderLock flag of that state decides.
                    bool bBlock = DataMethods.gbGetDBValue(oClientInfo, "PurchaseOrderLock", "tdProductStates", "StateID=" + lProdState.ToString());
                    if (bBlock)
                    {
                        // The message comes from the product's ProductStateText, then the state's
                        // PurchaseOrderLockDesc, and finally a fixed prefix plus the state's
                        // StateDesc.
                        sMsg = DataMethods.gsGetDBValue(oClientInfo, "ProductStateText", "tdProducts", "ProductID=" + lProductID.ToString());
                        if (sMsg.bIsNullOrEmpty())
                            sMsg = DataMethods.gsGetDBValue(oClientInfo, "PurchaseOrderLockDesc", "tdProductStates", "StateID=" + lProdState.ToString());
                        if (sMsg.bIsNullOrEmpty())
                        {
                            sMsg = DataMethods.gsGetDBValue(oClientInfo, "StateDesc", "tdProductStates", "StateID=" + lProdState.ToString());
                            sMsg = "Der Artikel hat den Status " + sMsg;
                        }

                        // The chosen text is translated into the user's language, then prefixed
                        // with the product's entity description and a line break.
                        sMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, sMsg);
                        sMsg = Entities.gsGetEntityDesc(oClientInfo, "Products", lProductID, 3) + StringFunctions.vbCrLf() + sMsg;
                        return false;
                    }
                }
            }
            return true;
        }

        //Clause zum offene Aufträge finden (für StandardVersand)

        public static string gsGetOpenOrdersClause(ClientInfo oClientInfo)
        {
            // Builds a parenthesised WHERE fragment that ORs four conditions, plus a fifth when
            // enabled. It refers to tdPurchaseOrders by name and to an alias pot carrying
            // StateInput and StateOutput, so the caller's query must provide both.
            var sClause = "";

            //Kopfebene
            var sClause1 = "tdPurchaseOrders.OrderState NOT IN (1,3)";
            // Orders whose type has StateInput -1, that are open on all three completion flags and
            // that no other order references yet.
            var sClause2 =
                "pot.StateInput=-1" +
                " AND tdPurchaseOrders.Completed=0 AND tdPurchaseOrders.OrderCompleted=0 AND tdPurchaseOrders.OrderCompleted1=0" +
                " AND NOT EXISTS(SELECT OrderID FROM tdPurchaseOrders so2 WHERE so2.ReferenceOrderID=tdPurchaseOrders.OrderID)";
            // Orders whose type has StateOutput 1 and that have a main position with State1 above
            // State2 and Completed1 still 0.
            var sClause3 =
                "pot.StateOutput=1" +
                " AND tdPurchaseOrders.Completed=0 AND tdPurchaseOrders.OrderCompleted=0 AND tdPurchaseOrders.OrderCompleted1=0" +
                " AND EXISTS(SELECT OrderPosID FROM tdPurchaseOrderPos sop"+
                " INNER JOIN tdPurchaseOrderMainPos somp ON sop.MainPosID=somp.MainPositionID" +
                " WHERE sop.OrderID=tdPurchaseOrders.OrderID AND somp.State1>somp.state2" +
                " AND somp.Completed1=0" +
                " )";
            // Orders whose type has StateOutput 2 or 3 and that have an open main position with
            // State2 above State3. Such a position drops out once a follow-up position with at
            // least the same BaseQuantity, in an order type with non-zero Fincancials and itself
            // unreferenced, covers it.
            var sClause4 =
                "pot.StateOutput IN (2,3)" +
                " AND tdPurchaseOrders.Completed=0 AND tdPurchaseOrders.OrderCompleted=0" +
                " AND EXISTS(SELECT OrderPosID FROM tdPurchaseOrderPos sop" +
                " INNER JOIN tdPurchaseOrderMainPos somp ON sop.MainPosID=somp.MainPositionID" +
                " WHERE sop.OrderID=tdPurchaseOrders.OrderID AND somp.State2>somp.state3" +
                " AND somp.Completed2=0" +
                " AND  NOT EXISTS(SELECT OrderPosID " +
                " FROM tdPurchaseOrderPos sop2" +
                " INNER JOIN tdPurchaseOrders so2 ON sop2.OrderID=so2.OrderID" +
                " INNER JOIN tdPurchaseOrderTypes sot2 ON so2.OrderType=sot2.OrderType" +
                " WHERE sop2.ReferencePosID=sop.OrderPosID AND sop2.BaseQuantity>=sop.BaseQuantity" +
                " AND sot2.Fincancials<>0" +
                " AND NOT EXISTS(SELECT OrderPosID FROM tdPurchaseOrderPos sop3 WHERE sop3.ReferencePosID=sop2.OrderPosID)" +
                " ))";

            // The first condition, OrderState outside 1 and 3, matches on its own, so such orders
            // count as open without any of the other tests.
            sClause = "(" + sClause1 + ") OR (" + sClause2 + ") OR (" + sClause3 + ") OR (" + sClause4 + ")";


            // Same shape as the StateOutput 2/3 condition but without the follow-up coverage test.
            // It is added only when the general property PurchaseOrderInfo_OpenOrders67 is set,
            // which defaults to false.
            var sClause5 =
                "pot.StateOutput IN (6,7)" +
                " AND tdPurchaseOrders.Completed=0 AND tdPurchaseOrders.OrderCompleted=0" +
                " AND EXISTS(SELECT OrderPosID FROM tdPurchaseOrderPos sop" +
                " INNER JOIN tdPurchaseOrderMainPos somp ON sop.MainPosID=somp.MainPositionID" +
                " WHERE sop.OrderID=tdPurchaseOrders.OrderID AND somp.State2>somp.state3" +
                " AND somp.Completed2=0" +
                " )";

            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrderInfo_OpenOrders67", false))
            {
                sClause = sClause + " OR (" + sClause5 + ")";
            }


            // The outer parentheses let the caller AND the whole fragment with other conditions
            // without the OR parts leaking out.
            sClause = "(" + sClause + ")";
            return sClause;
        }

	}
}
