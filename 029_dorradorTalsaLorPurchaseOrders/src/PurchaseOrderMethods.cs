/*
 * Builds and recomputes purchase orders held in memory. Each PurchaseOrder carries a property bag
 * (oMember) plus Positions, Payments and Taxes collections, and every method here reads and writes
 * those bags together with database lookups. gbSetSupplier fills the header from a supplier
 * record, then chains into address attributes, contact and placeholder handling, payment setup and
 * project cost assignment. gbRecalcOrder walks the positions in several passes to derive position
 * sums, nested subtotal and charge multipliers, order totals, taxes, turnover, payment amounts and
 * weight. The copy and supplier-change routines load an order, rerun gbSetSupplier, restore chosen
 * source values and save through PurchaseOrderMethodsT, and many steps raise system events whose
 * handlers can veto a step or change its parameters.
 */
using System;
using System.Data;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using SysEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>
    /// Has only static methods and no fields; all state travels in the ClientInfo, the
    /// PurchaseOrder passed in, and the database.
    /// </summary>
    public class PurchaseOrderMethods
    {

        /// <summary>
        /// Copies supplier master data into the order header, then derives dependent values in a
        /// fixed order: address attributes, contact, payment, cost center, shipment and payment
        /// addresses, order state, default warehouse and project cost settings. The order matters
        /// because later steps read properties written by earlier ones, such as AddressID,
        /// DivisionNr and OrderType. Returns false with a logged error only when the supplier row
        /// is not found; otherwise it returns the outcome of the payment setup, which is true when
        /// no payment condition could be determined.
        /// </summary>
        public static bool gbSetSupplier(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lSupplierID)
        {
            Recordset oRecordset;
            string[] asFields;
            string sCurrUnit, sMatchcode;
            int lShipmentAddress;
            int lPaymentCondition;
            bool bPayment = false;

            try
            {
                // Each entry is both a column of the supplier/address join and, after the renaming
                // in the switch below, the name of the order property it fills. AddressID is
                // table-qualified because both joined tables have that column, and a column added
                // here is copied automatically unless it needs one of the special branches.
                asFields = new String[]{"SupplierID", "SupplierGroup", "Name1", "Name2", "Street", "Street2", "Country", "PostalCode", "City", "Taxation", "CurrencyUnit", "PriceType", "SupplierNumber", "Matchcode", "MatchcodeAdd", "TaxEUCountry", "EUVATNumber", "TourID", "PaymentConditions", "Language", "POBox", "POPostalCode", "POCity", "ReferenceNumber", "CostCenter", "CostObjective", "ExpenseCode", "tdSuppliers.AddressID", "DeliveryCondition", "ShipmentCondition", "Representative", "SalesDistrictID", "InvoiceFrom","Division"};

                // -1 means keep the supplier already on the order, so header data can be
                // re-derived without the caller knowing the ID.
                if (lSupplierID == -1)
                    lSupplierID = oPurchaseOrder.oMember.get_lProp("SupplierID");

                // The join condition sits in the WHERE clause, so a supplier without a matching
                // address row yields EOF just like an unknown supplier ID.
                oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, StringFunctions.Join(asFields, ","), "tdSuppliers,tdAddresses", "tdSuppliers.AddressID=tdAddresses.AddressID AND SupplierID=" + lSupplierID, "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                // Nothing on the order has been changed at this point, so on EOF the previous
                // header stays intact.
                if (oRecordset.EOF)
                {
                    oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler bei der Ermittlung des Lieferanten."), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                    return false;
                }

                // UBound returns the last index, which is why the loop bound below is inclusive.
                int index = BasicFunctions.UBound(asFields);
                for (int i = 0; i <= index; i++)
                {
                    // sCurrUnit is reused here as the target property name: CurrencyUnit is stored
                    // as CurrUnit and EUVATNumber as VATNumber, while every other column keeps its
                    // own name.
                    switch (asFields[i])
                    {
                        case "CurrencyUnit":
                            {
                                sCurrUnit = "CurrUnit";
                                break;
                            }

                        case "EUVATNumber":
                            {
                                sCurrUnit = "VATNumber";
                                break;
                            }

                        default:
                            {
                                sCurrUnit = asFields[i];
                                break;
                            }
                    }

                    // Matchcode and its addition are joined with " - " and cut to 100 characters,
                    // e.g. "Miller" plus "North" gives "Miller - North"; MatchcodeAdd is still
                    // copied on its own when the loop reaches its column.
                    if (sCurrUnit == "Matchcode")
                    {
                        sMatchcode = oRecordset.get_Fields("Matchcode").sValue;
                        if (!DataTypeFunctions.IsDBNull(oRecordset.get_Fields("MatchcodeAdd").Value))
                        {
                            sMatchcode += " - " + oRecordset.get_Fields("MatchcodeAdd").sValue;
                        }

                        oPurchaseOrder.oMember.set_Prop("Matchcode", StringFunctions.Left(sMatchcode, 100));
                    }
                    else if (sCurrUnit == "Representative")
                    {
                        // A NULL representative leaves RepresentativeID and RepresentativeGroup as
                        // they were on the order; otherwise the group is read from
                        // tdRepresentatives for that ID.
                        if (!DataTypeFunctions.IsDBNull(oRecordset.get_Fields("Representative").Value))
                        {
                            oPurchaseOrder.oMember.set_Prop("RepresentativeID", oRecordset.get_Fields("Representative").lValue);
                            oPurchaseOrder.oMember.set_Prop("RepresentativeGroup", DataMethods.gsGetDBValue(oClientInfo, "RepresentativeGroup", "tdRepresentatives", "RepresentativeID=" + oRecordset.get_Fields("Representative").lValue, "", SysEnums.wfEnumDataSources.wfDataSourceDefault));
                        }
                    }
                    else if (sCurrUnit == "tdSuppliers.AddressID")
                        oPurchaseOrder.oMember.set_Prop("AddressID", oRecordset.get_Fields("AddressID").lValue);
                    else
                    {
                        // The value is read by the original column name but stored under the
                        // renamed property; NULL becomes an empty string rather than being
                        // skipped, so an earlier value on the order is cleared.
                        if (DataTypeFunctions.IsDBNull(oRecordset.get_Fields(asFields[i]).Value))
                            oPurchaseOrder.oMember.set_Prop(sCurrUnit, "");
                        else
                            oPurchaseOrder.oMember.set_Prop(sCurrUnit, oRecordset.get_Fields(asFields[i]).Value);
                    }
                    // The generic branch has already stored the raw Division value; DivisionNr is
                    // overwritten only when the supplier's division is nonzero and the
                    // PurchaseOrders_SetSupplierDivision general property is on.
                    if (sCurrUnit == "Division")
                    {
                        if (oRecordset.get_Item("Division").lValue != 0 && GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrders_SetSupplierDivision", false, 0, 0))
                        {
                            oPurchaseOrder.oMember.set_Prop("DivisionNr", oRecordset.get_Fields("Division").lValue);
                        }
                    }

                }

                // Local fallback only: when the order has no DivisionNr, the client's division
                // drives the cost center and warehouse lookups below, but it is not written back
                // to the order.
                var uDivisionNr = oPurchaseOrder.oMember.get_lProp("DivisionNr");
                if (uDivisionNr == 0)
                    uDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

                // An empty supplier language falls back to the current client language, so the
                // text setup below always has a language.
                if (oPurchaseOrder.oMember.get_sProp("Language", "").bIsNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("Language", oClientInfo.oClientProperties.sCurrentLanguage);

                // A PO box replaces the street address: Street takes the PO box and Street2 is
                // cleared. PostalCode and City are replaced only when their PO variants are
                // filled, so a PO box without its own postal code keeps the street postal code.
                if (oPurchaseOrder.oMember.get_sProp("POBox", "").bIsNotNullOrEmpty())
                {
                    oPurchaseOrder.oMember.set_Prop("Street", oPurchaseOrder.oMember.get_sProp("POBox", ""));
                    oPurchaseOrder.oMember.set_Prop("Street2", "");
                    if (oPurchaseOrder.oMember.get_sProp("POPostalCode", "").bIsNotNullOrEmpty())
                        oPurchaseOrder.oMember.set_Prop("PostalCode", oPurchaseOrder.oMember.get_sProp("POPostalCode", ""));
                    if (oPurchaseOrder.oMember.get_sProp("POCity", "").bIsNotNullOrEmpty())
                        oPurchaseOrder.oMember.set_Prop("City", oPurchaseOrder.oMember.get_sProp("POCity", ""));
                }

                // The separate delivery address display is switched off; the steps after it set
                // the delivery date to the client booking date and record the current user.
                oPurchaseOrder.oMember.set_Prop("ShowDeliveryAddress", 0);

                oPurchaseOrder.oMember.set_Prop("DeliveryDate", oClientInfo.oClientProperties.dtBookingDate);

                oPurchaseOrder.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);

                // Texts are initialized before gbSetContact, because that call replaces
                // placeholders in HeaderText and FooterText using the new address and contact.
                oPurchaseOrder.gbInitTexts(oClientInfo);

                // Depends on the AddressID written in the loop above; copies the address's
                // attribute values into Attribute_ properties.
                mbSetAddressAttributes(oClientInfo, oPurchaseOrder);
                // -1 makes gbSetContact look up the contact assigned to this address and order
                // type, falling back to the address's own contact name.
                gbSetContact(oClientInfo, oPurchaseOrder, -1);

                // The supplier's own payment condition wins; NULL or 0 falls through to the search
                // up the supplier group hierarchy.
                if (!DataTypeFunctions.IsDBNull(oRecordset.get_Fields("PaymentConditions").Value))
                    lPaymentCondition = oRecordset.get_Fields("PaymentConditions").lValue;
                else
                    lPaymentCondition = 0;

                if (lPaymentCondition == 0)
                    lPaymentCondition = mlGetPaymentCondition(oClientInfo, oRecordset.get_Fields("SupplierGroup").sValue);

                // With a condition, gbSetPayment replaces all payments with one default payment;
                // without one, existing payments stay untouched and the method reports success.
                if (lPaymentCondition != 0)
                    bPayment = gbSetPayment(oClientInfo, oPurchaseOrder, lPaymentCondition);
                else
                    bPayment = true;

                // A cost center still at 0 after the copy takes the division's cost center, using
                // the client division when the order has none.
                if (oPurchaseOrder.oMember.get_lProp("CostCenter") == 0)
                    oPurchaseOrder.oMember.set_Prop("CostCenter", DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdDivisions", "DivisionID=" + uDivisionNr, 0, SysEnums.wfEnumDataSources.wfDataSourceDefault));

                // A supplier default shipment address fills one SA-prefixed property per selected
                // column (SAName1 through SAPOCity), as strings, and sets DeliveryAddressID;
                // without one, those properties keep their previous values.
                lShipmentAddress = DataMethods.glGetDBValue(oClientInfo, "DefaultShipmentAddress", "tdSuppliers", "SupplierID=" + lSupplierID, 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                if (lShipmentAddress != 0)
                {

                    // Get shipment address
                    oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "Name1,Name2,Street,Street2,Country,PostalCode,City,POBox,POPostalCode,POCity", "tdAddresses", "AddressID=" + lShipmentAddress, "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                    if (!oRecordset.EOF)
                    {
                        foreach (Field wffield in oRecordset.Fields)
                            oPurchaseOrder.oMember.set_Prop("SA" + wffield.Name, DataTypeFunctions.gsCStr(wffield.Value));

                        // Unlike the payment address below, the PO box replaces the shipment
                        // street only when both street lines are empty.
                        if (oRecordset.get_Item("POBox").sValue.bIsNotNullOrEmpty() && oRecordset.get_Item("Street").sValue.bIsNullOrEmpty() && oRecordset.get_Item("Street2").sValue.bIsNullOrEmpty())
                        {
                            oPurchaseOrder.oMember.set_Prop("SAStreet", oRecordset.get_Item("POBox").sValue);
                            if (oRecordset.get_Item("POPostalCode").sValue.bIsNotNullOrEmpty())
                                oPurchaseOrder.oMember.set_Prop("SAPostalCode", oRecordset.get_Item("POPostalCode").sValue);
                            if (oRecordset.get_Item("POCity").sValue.bIsNotNullOrEmpty())
                                oPurchaseOrder.oMember.set_Prop("SACity", oRecordset.get_Item("POCity").sValue);
                        }

                        // DeliveryAddressID is set only when the address row was found, so a
                        // default ID without a row leaves it unchanged.
                        oPurchaseOrder.oMember.set_Prop("DeliveryAddressID", lShipmentAddress);
                    }
                }

                // Follows the shipment-address pattern, writing PA-prefixed properties and
                // PaymentAddressID.
                int lPaymentAddress = DataMethods.glGetDBValue(oClientInfo, "DefaultPaymentAddress", "tdSuppliers", "SupplierID=" + lSupplierID, 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                if (lPaymentAddress != 0)
                {
                    // Get payment address
                    oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "Name1,Name2,Street,Street2,Country,PostalCode,City,POBox,POPostalCode,POCity", "tdAddresses", "AddressID=" + lPaymentAddress, "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                    if (!oRecordset.EOF)
                    {
                        foreach (Field wffield1 in oRecordset.Fields)
                            oPurchaseOrder.oMember.set_Prop("PA" + wffield1.Name, DataTypeFunctions.gsCStr(wffield1.Value));

                        // Here any filled PO box overrides PAStreet, even when a street exists;
                        // PAStreet2 keeps the copied value.
                        if (oRecordset.get_Item("POBox").sValue.bIsNotNullOrEmpty())
                        {
                            oPurchaseOrder.oMember.set_Prop("PAStreet", oRecordset.get_Item("POBox").sValue);
                            if (oRecordset.get_Item("POPostalCode").sValue.bIsNotNullOrEmpty())
                                oPurchaseOrder.oMember.set_Prop("PAPostalCode", oRecordset.get_Item("POPostalCode").sValue);

                            if (oRecordset.get_Item("POCity").sValue.bIsNotNullOrEmpty())
                                oPurchaseOrder.oMember.set_Prop("PACity", oRecordset.get_Item("POCity").sValue);
                        }

                        oPurchaseOrder.oMember.set_Prop("PaymentAddressID", lPaymentAddress);
                    }
                }

                // InvoiceFrom holds another supplier's ID; when set, the VAT number copied above
                // is replaced by that supplier's EUVATNumber.
                if (oPurchaseOrder.oMember.get_lProp("InvoiceFrom", 0) != 0)
                {
                    oPurchaseOrder.oMember.set_Prop("VATNumber", DataMethods.gsGetDBValue(oClientInfo, "EUVATNumber", "tdSuppliers", "SupplierID=" + oPurchaseOrder.oMember.get_lProp("InvoiceFrom", 0), "", SysEnums.wfEnumDataSources.wfDataSourceDefault));
                }

                // Only an empty OrderState is initialized, so an existing state survives a
                // supplier change.
                if (oPurchaseOrder.oMember.get_sProp("OrderState", "").bIsNullOrEmpty())
                    oPurchaseOrder.oMember.set_Prop("OrderState", 0);

                // ManualOrderState starts from the first state row whose DefaultState flag is
                // nonzero, and is then replaced by the order type's DefaultState when that is
                // nonzero.
                oPurchaseOrder.oMember.set_Prop("ManualOrderState", DataMethods.glGetDBValue(oClientInfo, "StateID", "tdPurchaseOrderStates", "DefaultState<>0", 0, SysEnums.wfEnumDataSources.wfDataSourceDefault));

                int lDefaultState = DataMethods.glGetDBValue(oClientInfo, "DefaultState", "tdPurchaseOrderTypes", "OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                if (lDefaultState != 0)
                    oPurchaseOrder.oMember.set_Prop("ManualOrderState", lDefaultState);  // Default-Status auf Belegtyp-Default setzen

                // Warehouse fallback chain: the order type's default, else the division's default,
                // else the Purchase_DefaultWarehouse general property; the result may still be 0
                // and is stored either way.
                int lDefaultWarehouse = DataMethods.glGetDBValue(oClientInfo, "DefaultWarehouse", "tdPurchaseOrderTypes", "OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);

                // No DefaultWarehouse maintained for PurchaseOrderType -> Get DefaultWarehouse from Division - if maintained
                if (lDefaultWarehouse == 0)
                {
                    lDefaultWarehouse = DataMethods.glGetDBValue(oClientInfo, "DefaultWarehouse", "tdDivisions", "DivisionID=" + uDivisionNr, 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                    if (lDefaultWarehouse == 0)
                        lDefaultWarehouse = GeneralProperties.glGetGeneralProperty(oClientInfo, "Purchase_DefaultWarehouse", null, 0, 0);
                }

                oPurchaseOrder.oMember.set_Prop("DefaultWarehouse", lDefaultWarehouse);

                // The forced refresh reapplies the project cost center and cost objective rules
                // even when ProjectID is unchanged, and can overwrite the CostCenter set above.
                gbSetProjectID(oClientInfo, oPurchaseOrder, oPurchaseOrder.oMember.get_lProp("ProjectID"), true);

                string sError = "";
                // Handlers of the after event report failure through sError; the error is added to
                // the client's error list and bPayment is still returned.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "SetSupplier", "", oPurchaseOrder, ref sError))
                {
                    oClientInfo.oErrors.bAdd(0, sError, "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                    return bPayment;
                }

                return bPayment;
            }
            catch (Exception exc)
            {
                // Logs the message and rethrows, so callers still receive the exception.
                oClientInfo.LogSysEvent("Error in gbSetSupplier: " + exc.Message);
                throw exc;
            }
        }

        /// <summary>
        /// Climbs the supplier group hierarchy until a group with a nonzero payment condition is
        /// found, and returns 0 when none is. A group's parent path is its SupplierGroupTree
        /// without the last five characters. Example: a group with a 15-character tree and no
        /// condition leads to the group whose tree is the first 10 characters; if that group has
        /// condition 7, 7 is returned.
        /// </summary>
        private static int mlGetPaymentCondition(ClientInfo oClientInfo, string sSupplierGroup)
        {
            int lPaymentCondition = 0;

            // An empty group name, whether passed in or returned by the parent lookup, ends the
            // loop with the last condition read, which is 0.
            while (sSupplierGroup.bIsNotNullOrEmpty())
            {
                lPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSupplierGroups", "SupplierGroupName=" + sSupplierGroup.gs2Sql(), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                if (lPaymentCondition != 0)
                {
                    break;
                }
                string sSupplierGroupTree = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + sSupplierGroup.gs2Sql(), "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                // Trees shorter than 10 characters stop the climb, so the shortest parent path
                // ever looked up has five characters.
                if (StringFunctions.Len(sSupplierGroupTree) < 10)
                {
                    break;
                }
                sSupplierGroupTree = StringFunctions.Left(sSupplierGroupTree, StringFunctions.Len(sSupplierGroupTree) - 5);
                sSupplierGroup = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupName", "tdSupplierGroups", "SupplierGroupTree=" + sSupplierGroupTree.gs2Sql(), "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
            }

            return lPaymentCondition;
        }

        /// <summary>
        /// Copies the attribute values stored for entity 6100 and the order's ProjectID into the
        /// order.
        /// </summary>
        public static bool gbSetProjectAttributes(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            return gbSetAttributes(oClientInfo, oPurchaseOrder, 6100, oPurchaseOrder.oMember.get_lProp("ProjectID", 0));
        }

        /// <summary>
        /// Public entry to the address attribute copy; it delegates to the method below.
        /// </summary>
        public static bool gbSetAddressAttributes(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            return mbSetAddressAttributes(oClientInfo, oPurchaseOrder);
        }

        /// <summary>
        /// Uses entity 1000 with the order's AddressID, so it must run after AddressID is set, as
        /// gbSetSupplier does.
        /// </summary>
        public static bool mbSetAddressAttributes(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            return gbSetAttributes(oClientInfo, oPurchaseOrder, 1000, oPurchaseOrder.oMember.get_lProp("AddressID", 0));
        }

        /// <summary>
        /// Copies attribute columns of one tdAttributeValues row into Attribute_ properties on the
        /// order. A column is copied only when its attribute name is registered in
        /// tdAttributeTargets for both entity 4000 and lEntityID. Always returns true; when no row
        /// exists nothing is set and older Attribute_ values stay on the order.
        /// </summary>
        public static bool gbSetAttributes(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lEntityID, int lRecordID)
        {
            Recordset oRecordset;
            // Only the first matching row is read.
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "EntityID=" + lEntityID + " AND RecordID=" + lRecordID, "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
            if (!oRecordset.EOF)
            {
                string sField;
                string sEntity;
                string sEntity2;
                foreach (Field gfield in oRecordset.Fields)
                {
                    // The column name is lowercased before the prefix test, so ATTR_Color and
                    // attr_color both match and both produce the property Attribute_color.
                    sField = StringFunctions.LCase(gfield.Name);
                    if (StringFunctions.Left(sField, 5) == "attr_")
                    {
                        // Mid is 1-based, so position 6 is the first character after the
                        // five-character "attr_" prefix.
                        sField = StringFunctions.Mid(sField, 6);
                        sEntity = "AttributeName=" + DataTools.gsStr2Sql(sField) + " AND AttributeEntity=4000";
                        sEntity2 = "AttributeName=" + DataTools.gsStr2Sql(sField) + " AND AttributeEntity=" + lEntityID;
                        // Two existence queries run for each attribute column of the row.
                        if (DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributeTargets", sEntity, SysEnums.wfEnumDataSources.wfDataSourceDefault) && DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributeTargets", sEntity2, SysEnums.wfEnumDataSources.wfDataSourceDefault))
                            oPurchaseOrder.oMember.set_Prop("Attribute_" + sField, gfield.Value);
                    }
                }
            }

            oRecordset.Close();
            return true;
        }


        /// <summary>
        /// Sets ContactID and ContactName, replaces text placeholders and, if configured, switches
        /// the order address to the contact's company address. With -1 the contact is looked up as
        /// the active contact linked to the order's AddressID and OrderType with TypeID 1, and 0
        /// means no contact. bTransfer applies to copies: the current contact is kept, with only
        /// placeholders replaced, when none is found and DeleteContact is off, or when one is found
        /// and TransferContact is on.
        /// </summary>
        public static bool gbSetContact(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lContactID, bool bTransfer = false)
        {
            string sContactName;
            bool bDelete, bRelation;
            // The old ID is captured before any change, so the address switch below runs only when
            // the contact actually changes.
            int lOldContactID = oPurchaseOrder.oMember.get_lProp("ContactID");

            if (lContactID == -1)
            {
                // sFilter addresses tdOrderTypeContacts without an alias and without the inactive
                // check; it reads the DeleteContact and TransferContact flags, while the aliased
                // filter selects the active contact.
                string sFilter = "AddressID=" + oPurchaseOrder.oMember.get_lProp("AddressID") + " AND TypeID=1 AND OrderTypeID=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0);
                string sOrderTypeContactsFilter = "otc.AddressID=" + oPurchaseOrder.oMember.get_lProp("AddressID") + " AND otc.TypeID=1 AND c.InActive=0 AND otc.OrderTypeID=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0);

                lContactID = DataMethods.glGetDBValue(oClientInfo, "c.ContactID", "tdOrderTypeContacts otc INNER JOIN tdContacts c ON otc.ContactID=c.ContactID", sOrderTypeContactsFilter, 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                if (bTransfer)
                {
                    if (lContactID == 0)
                    {
                        bDelete = DataMethods.gbGetDBValue(oClientInfo, "DeleteContact", "tdOrderTypeContacts", sFilter, false, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                        if (!bDelete)
                        {
                            gbReplacePlaceHolders(oClientInfo, oPurchaseOrder);
                            return true;
                        }
                    }
                    else
                    {
                        bRelation = DataMethods.gbGetDBValue(oClientInfo, "TransferContact", "tdOrderTypeContacts", sFilter, false, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                        if (bRelation)
                        {
                            gbReplacePlaceHolders(oClientInfo, oPurchaseOrder);
                            return true;
                        }
                    }
                }
            }

            // Contact 0 takes the contact name stored on the order's address record instead of a
            // contact row.
            if (lContactID == 0)
                sContactName = DataMethods.gsGetDBValue(oClientInfo, "ContactName", "tdAddresses", "AddressID=" + oPurchaseOrder.oMember.get_lProp("AddressID", 0), "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
            else
                sContactName = DataMethods.gsGetDBValue(oClientInfo, "ContactName", "tdContacts", "ContactID=" + lContactID, "", SysEnums.wfEnumDataSources.wfDataSourceDefault);

            oPurchaseOrder.oMember.set_Prop("ContactID", lContactID);
            oPurchaseOrder.oMember.set_Prop("ContactName", sContactName);

            // Runs after ContactID is set, so the replacement uses the new contact.
            gbReplacePlaceHolders(oClientInfo, oPurchaseOrder);

            // With PurchaseOrdersMain_UseContactAddress on, the order's Street, Street2,
            // PostalCode, Country and City are overwritten whenever the contact changed.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrdersMain_UseContactAddress", false, 0, 0))
            {

                // Kontakt wurde geändert
                if (lContactID != lOldContactID)
                {
                    Recordset rsAddress;
                    string addressStreet = "";
                    string addressStreet2 = "";
                    string addressCountry = "";
                    string addressPostal = "";
                    string addressCity = "";

                    // Adresse des Kontakts abfragen
                    rsAddress = DataMethods.grsGetDBRecordset(oClientInfo, "CompanyStreet,CompanyCountry,CompanyPostalCode,CompanyCity", "tdContacts", "ContactID=" + lContactID, "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);

                    if (!rsAddress.EOF)
                    {
                        // Values are read by position in the order of the selected columns;
                        // Street2 stays empty because the contact query does not select it.
                        addressStreet = rsAddress.get_Item(0).sValue;
                        addressCountry = rsAddress.get_Item(1).sValue;
                        addressPostal = rsAddress.get_Item(2).sValue;
                        addressCity = rsAddress.get_Item(3).sValue;
                    }

                    // Wenn Kontakt keine Straße und keinen Ort hat, Adresse des Auftrags nehmen
                    if (addressStreet.bIsNullOrEmpty() && addressCity.bIsNullOrEmpty())
                    {
                        // When the contact has neither street nor city, which includes contact 0
                        // or a missing row, the order's own address record is used, Street2
                        // included. If that lookup also returns nothing, all five fields end up
                        // empty.
                        rsAddress = DataMethods.grsGetDBRecordset(oClientInfo, "Street,Country,PostalCode,City,Street2", "tdAddresses", "AddressID=" + oPurchaseOrder.oMember.get_lProp("AddressID", 0), "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                        if (!rsAddress.EOF)
                        {
                            addressStreet = rsAddress.get_Item(0).sValue;
                            addressCountry = rsAddress.get_Item(1).sValue;
                            addressPostal = rsAddress.get_Item(2).sValue;
                            addressCity = rsAddress.get_Item(3).sValue;
                            addressStreet2 = rsAddress.get_Item(4).sValue;
                        }
                    }

                    oPurchaseOrder.oMember.set_Prop("Street", addressStreet);
                    oPurchaseOrder.oMember.set_Prop("Street2", addressStreet2);
                    oPurchaseOrder.oMember.set_Prop("PostalCode", addressPostal);
                    oPurchaseOrder.oMember.set_Prop("Country", addressCountry);
                    oPurchaseOrder.oMember.set_Prop("City", addressCity);
                }
            }

            return true;
        }

        /// <summary>
        /// Runs HeaderText and FooterText through the placeholder replacement for the current
        /// AddressID and ContactID and stores the results back on the order; always returns true.
        /// </summary>
        public static bool gbReplacePlaceHolders(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            oPurchaseOrder.oMember.set_Prop("HeaderText", PlaceHolders.gsReplacePlaceholders(oClientInfo, oPurchaseOrder.oMember.get_lProp("AddressID", 0), oPurchaseOrder.oMember.get_lProp("ContactID", 0), oPurchaseOrder.oMember.get_sProp("HeaderText", "")));
            oPurchaseOrder.oMember.set_Prop("FooterText", PlaceHolders.gsReplacePlaceholders(oClientInfo, oPurchaseOrder.oMember.get_lProp("AddressID", 0), oPurchaseOrder.oMember.get_lProp("ContactID", 0), oPurchaseOrder.oMember.get_sProp("FooterText", "")));
            return true;
        }

        /// <summary>
        /// Replaces all payments of the order with at most one: every payment is removed and, for a
        /// nonzero condition, one new payment built from that condition is added as the default. A
        /// condition of 0 leaves the order without payments.
        /// </summary>
        public static bool gbSetPayment(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPaymentCondition)
        {
            try
            {
                // Alle Zahlungen löschen
                int index = oPurchaseOrder.Payments.lCount() - 1;
                // Removal runs from the last index down, so the indexes still to be removed stay
                // valid.
                for (int i = index; i >= 0; i += -1)
                    oPurchaseOrder.Payments.bRemove(i);

                if (lPaymentCondition == 0)
                {
                    return true;
                }

                var oPayment = new PurchaseOrderPayment();
                oPayment.gbSetPaymentCondition(oClientInfo, lPaymentCondition);

                // IsDefault marks the payment that gbRecalcOrder fills with the gross sum minus
                // all other payments.
                oPayment.oMember.set_Prop("IsDefault", -1);
                oPurchaseOrder.Payments.bAdd(oPayment, -1);

                return true;
            }
            catch (Exception exc)
            {
                oClientInfo.LogSysEvent("Error in gbSetPayment: " + exc.Message);
                throw exc;
            }
        }

        /// <summary>
        /// Recomputes every derived amount of the order in fixed passes: position sums and
        /// discounts, subtotal levels, discount and charge multipliers (backwards), running
        /// subtotals and charge-line amounts (forwards), order sum, taxes and turnover (backwards),
        /// the cash-discountable sum, payment amounts and weight. Later passes read temporary
        /// properties written by earlier ones (tmpSumLevel, tmpSumDiscountMult, tmpSumChargeMult,
        /// tmpTaxValue), so the pass order must be kept. Returns false when a before or after event
        /// handler vetoes; the after event runs once all values are already written.
        /// </summary>
        public static bool gbRecalcOrder(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            try
            {
                string memo = "";
                // A vetoing before-handler stops the recalculation before any value changes.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "Recalc", oPurchaseOrder.lOrderID.ToString(), oPurchaseOrder, ref memo))
                {
                    oClientInfo.oErrors.bAdd(0, memo, "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                    return false;
                }

                // The order currency drives every currency and cash rounding below.
                var sCurrUnit = oPurchaseOrder.oMember.get_sProp("CurrUnit", "");
                int lCount = oPurchaseOrder.Positions.lCount();

                // Multipliers for discounts (position, begin sum, end sum)
                decimal cDiscountMultPos, cDiscountMultSub, cDiscountMultEnd;
                // Multipliers for charges (position, begin sum, end sum)
                decimal cChargeMultPos, cChargeMultSub, cChargeMultEnd;
                decimal cMult;

                // Per-level working arrays indexed by the subtotal nesting level iCount2, with 51
                // slots. In the multiplier pass S holds discount and A charge percentages of each
                // level's subtotal line; in the totals pass S and T hold running discountable and
                // total sums per level.
                decimal[] cChargeValueA = new decimal[51];
                decimal[] cChargeValueS = new decimal[51];
                decimal[] cChargeValueT = new decimal[51];
                decimal cDiscountableSum, cNetSum, cChargeSumS, cChargeSumT;

                int iCount2;
                int iPosType;
                PurchaseOrderPos oPos;
                PurchaseOrderPos oPos_p;
                PurchaseOrderPos oPos_l = null;
                decimal cPosSum, cValue, cDiscount, cPriceUnit, cMultiplier;
                decimal cTurnoverSum = decimal.Zero;
                decimal cTaxSum, cPaymentSum, cDifference;
                PurchaseOrderTaxes oTaxes;
                PurchaseOrderTax oTax = null;
                int lTaxKey;
                bool bPriceType;
                bool bBrutto;

                //#########################################################################
                //Calculating Position-Sum

                bool bShowPrices = !(DataMethods.gbGetDBValue(oClientInfo, "IsOffer", "tdPurchaseOrderTypes", "ShowPrices=0 AND OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0), false, SysEnums.wfEnumDataSources.wfDataSourceDefault));

                // bShowPrices is false only when the order type has ShowPrices=0 and its IsOffer
                // flag set; then Price, Discount and ValuationPrice are zeroed on every position,
                // deleted ones included, before anything is summed.
                foreach (PurchaseOrderPos oPoS1 in oPurchaseOrder.Positions)
                {
                    if (!bShowPrices)
                    {
                        oPoS1.oMember.set_Prop("Price", 0);
                        oPoS1.oMember.set_Prop("Discount", 0);
                        oPoS1.oMember.set_Prop("ValuationPrice", 0);
                    }

                    iPosType = oPoS1.oMember.get_lProp("PosType", 0);

                    if (oPoS1.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        // Only PosTypes 1, 2 and 3 get a position sum here; the later total passes
                        // use only types 1 and 2.
                        if (iPosType == 1 || iPosType == 2 || iPosType == 3)
                        {

                            // Positions that do not get discount have their percentage cleared, so
                            // their DiscountS below becomes 0.
                            if (oPoS1.oMember.get_lProp("GetsDiscount", 0) == 0)
                                oPoS1.oMember.set_Prop("Discount", 0);

                            // Quantity is rounded commercially to the position's QuantityDecimals
                            // and written back, so every later amount uses the rounded value.
                            cValue = DataTypeFunctions.gcRound(oPoS1.oMember.get_cProp("Quantity", decimal.Zero), oPoS1.oMember.get_lProp("QuantityDecimals", 0), DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                            oPoS1.oMember.set_Prop("Quantity", cValue);

                            // MULTIPLICATION WITH UNIT-CONVERSION-FACTOR -> ALL QUANTITIES ARE BASEQUANTITY
                            cMultiplier = oPoS1.oMember.get_cProp("UnitConversion", decimal.Zero);

                            // BaseQuantity is the quantity times UnitConversion, with 0 and 1 both
                            // meaning no conversion; e.g. 3 with conversion 12 gives 36. Variants
                            // use the parent position's factor.
                            if (cMultiplier == decimal.Zero || cMultiplier == decimal.One)
                                oPoS1.oMember.set_Prop("BaseQuantity", cValue);
                            else
                                oPoS1.oMember.set_Prop("BaseQuantity", cValue * cMultiplier);

                            if (oPoS1.oMember.get_lProp("HasVariants", 0) != 0)
                            {
                                foreach (PurchaseOrderPosVar oVariant1 in oPoS1.Variants)
                                {
                                    if (cMultiplier == decimal.Zero || cMultiplier == decimal.One)
                                        oVariant1.oMember.set_Prop("BaseQuantity", oVariant1.oMember.get_cProp("Quantity", decimal.Zero));
                                    else
                                        oVariant1.oMember.set_Prop("BaseQuantity", oVariant1.oMember.get_cProp("Quantity", decimal.Zero) * cMultiplier);
                                }
                            }

                            // Internal positions are forced to price 0, so they add nothing to the
                            // sums.
                            if (oPoS1.oMember.get_bProp("IsInternalPos", false))
                                oPoS1.oMember.set_Prop("Price", 0);

                            // The price applies per PriceUnit, e.g. 250 pieces at 8.40 per 100
                            // gives 21.00; a PriceUnit of 0 is treated like 1.
                            cPosSum = cValue * oPoS1.oMember.get_cProp("Price", decimal.Zero);
                            cPriceUnit = oPoS1.oMember.get_cProp("PriceUnit", decimal.Zero);

                            if (cPriceUnit != decimal.Zero)
                            {
                                cPosSum = cPosSum / cPriceUnit;
                            }

                            // With OrderPosCurrRoundPriceDiscount, the sum gets currency rounding
                            // and PriceS also includes RecalcAddPrice. A nonzero RecalcFixDiscount
                            // replaces the percentage discount. Discounts are negative: 10 percent
                            // of 200.00 gives -20.00.
                            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrderPosCurrRoundPriceDiscount", false, 0, 0))
                            {
                                cPosSum = Currencies.gcCurrRound(oClientInfo, cPosSum, sCurrUnit);
                                oPoS1.oMember.set_Prop("PriceS", cPosSum + oPoS1.oMember.get_cProp("RecalcAddPrice", decimal.Zero));

                                // Recalc discount
                                if (oPoS1.oMember.get_cProp("RecalcFixDiscount", decimal.Zero) == decimal.Zero)
                                    cDiscount = -cPosSum * oPoS1.oMember.get_cProp("Discount", decimal.Zero) / 100;
                                else
                                    cDiscount = oPoS1.oMember.get_cProp("RecalcFixDiscount", decimal.Zero);

                                decimal cDiscountRounded = Currencies.gcCurrRoundCash(oClientInfo, cDiscount, sCurrUnit);
                                oPoS1.oMember.set_Prop("DiscountS", cDiscountRounded);

                                // PriceS becomes the cash-rounded sum of PriceS and the unrounded
                                // discount, minus the rounded discount, so PriceS plus DiscountS
                                // equals that cash-rounded net and the rounding difference lands
                                // in PriceS.
                                oPoS1.oMember.set_Prop("PriceS", Currencies.gcCurrRoundCash(oClientInfo, oPoS1.oMember.get_cProp("PriceS", decimal.Zero) + cDiscount, sCurrUnit) - cDiscountRounded);
                            }
                            else
                            {
                                // Without the property, the position sum and the discount are each
                                // cash-rounded and stored separately, and RecalcAddPrice is not
                                // used.
                                cPosSum = Currencies.gcCurrRoundCash(oClientInfo, cPosSum, sCurrUnit);
                                oPoS1.oMember.set_Prop("PriceS", cPosSum);

                                // Recalc discount
                                if (oPoS1.oMember.get_cProp("RecalcFixDiscount", decimal.Zero) == decimal.Zero)
                                    cDiscount = -cPosSum * oPoS1.oMember.get_cProp("Discount", decimal.Zero) / 100;
                                else
                                    cDiscount = oPoS1.oMember.get_cProp("RecalcFixDiscount", decimal.Zero);

                                cDiscount = Currencies.gcCurrRoundCash(oClientInfo, cDiscount, sCurrUnit);
                                oPoS1.oMember.set_Prop("DiscountS", cDiscount);
                            }


                            // Calculate BasePrice for displaying
                            if (oPoS1.oMember.get_sProp("PriceBaseUnit", "").bIsNotNullOrEmpty())
                            {
                                // The per-base-unit price is shown only when the unit differs from
                                // PriceBaseUnit or a PriceUnit other than 0 and 1 is used. It is
                                // Price times PriceBaseUnitConversion divided by PriceUnit,
                                // rounded to two places, e.g. 5.00 × 2 / 10 = 1.00; otherwise it
                                // is 0.
                                if (oPoS1.oMember.get_sProp("Unit", "") != oPoS1.oMember.get_sProp("PriceBaseUnit", "") || (cPriceUnit != decimal.Zero && cPriceUnit != decimal.One))
                                {
                                    if (cPriceUnit != decimal.Zero)
                                        oPoS1.oMember.set_Prop("PriceBasePrice", DataTypeFunctions.gcRound(oPoS1.oMember.get_cProp("Price", decimal.Zero) * oPoS1.oMember.get_cProp("PriceBaseUnitConversion", decimal.Zero) / cPriceUnit, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial));
                                    else
                                        oPoS1.oMember.set_Prop("PriceBasePrice", DataTypeFunctions.gcRound(oPoS1.oMember.get_cProp("Price", decimal.Zero) * oPoS1.oMember.get_cProp("PriceBaseUnitConversion", decimal.Zero), 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial));

                                }
                                else
                                    oPoS1.oMember.set_Prop("PriceBasePrice", 0);

                            }
                            else
                                oPoS1.oMember.set_Prop("PriceBasePrice", 0);
                        }

                    }

                }


                // Set sum level of charge lines
                iCount2 = 0;

                // Gives each PosType 5 line its nesting level: PosType 7 raises the counter, and a
                // PosType 5 line with DiscountType 0 takes the current level and then lowers it,
                // never below 0. Example: 7, 1, 7, 1, 5, 5 (both DiscountType 0) gives the first 5
                // level 2 and the second level 1. Deleted lines are skipped.
                foreach (PurchaseOrderPos oLevelPos in oPurchaseOrder.Positions)
                {
                    if (oLevelPos.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        iPosType = oLevelPos.oMember.get_lProp("PosType", 0);

                        if (iPosType == 7)
                            iCount2++;
                        else if (iPosType == 5)
                        {
                            oLevelPos.oMember.set_Prop("tmpSumLevel", iCount2);
                            if (oLevelPos.oMember.get_lProp("DiscountType", 0) == 0 && iCount2 > 0)
                                iCount2 = iCount2 - 1;
                        }
                    }
                }


                // Set DiscountCalcType of consecutive charge lines on the top level
                bool bPreviousCharge = false;
                foreach (PurchaseOrderPos oPoS in oPurchaseOrder.Positions)
                {
                    if (oPoS.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        iPosType = oPoS.oMember.get_lProp("PosType", 0);

                        if (iPosType == 5)
                        {
                            int lDiscountCalcType = oPoS.oMember.get_lProp("DiscountCalcType", 0);

                            // A top-level closing line (DiscountType 0, level 0, DiscountCalcType
                            // 0) that directly follows another top-level closing line becomes a
                            // position-type calculation; any non-deleted line of another type in
                            // between breaks the chain.
                            if (bPreviousCharge && lDiscountCalcType == 0 && oPoS.oMember.get_lProp("DiscountType", 0) == 0 && oPoS.oMember.get_lProp("tmpSumLevel", 0) == 0)
                            {
                                oPoS.oMember.set_Prop("DiscountCalcType", (int)PublicEnums.wfEnumPurchasePosDiscountCalcType.wfPurchasePosDiscountCalcTypePos);
                            }

                            // The flag depends only on DiscountType and level, not on the calc
                            // type just changed, so in a chain of three such lines the second and
                            // third are converted.
                            bPreviousCharge = oPoS.oMember.get_lProp("DiscountType", 0) == 0 && oPoS.oMember.get_lProp("tmpSumLevel", 0) == 0;
                        }
                        else
                            bPreviousCharge = false;
                    }
                }

                // Calculate discount and charge multipliers, from the last position upwards
                cChargeMultPos = 100;
                // Multipliers are percentages with 100 as neutral and are built from the last
                // position upwards, so a charge line affects the products above it. Pos keeps
                // accumulating for all products above, Sub reaches only the nearest product above
                // and is then reset, and End accumulates until a line with PositionFlags bit 1.
                cChargeMultSub = 100;
                cDiscountMultPos = 100;
                cDiscountMultSub = 100;
                cDiscountMultEnd = 100;
                cChargeMultEnd = 100;
                iCount2 = 0;

                // Positions are read by index, using the count taken before the first pass.
                for (int i = lCount - 1; i >= 0; i += -1)
                {
                    oPos = oPurchaseOrder.Positions[i];

                    if (oPos.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        // Padding / margin
                        if ((oPos.oMember.get_lProp("PositionFlags", 0) & 1) != 0)
                        {
                            // A line with PositionFlags bit 1 keeps end-sum multipliers from
                            // reaching products above it; the reset happens before the line's own
                            // type is handled.
                            cDiscountMultEnd = 100;
                            cChargeMultEnd = 100;
                        }

                        iPosType = oPos.oMember.get_lProp("PosType", 0);

                        // Walking upward, a PosType 7 line leaves the current level, so the level
                        // drops by one and pending Sub multipliers are dropped.
                        if (iPosType == 7)
                        {
                            iCount2 = iCount2 - 1;
                            cDiscountMultSub = 100;
                            cChargeMultSub = 100;
                        }
                        else if (iPosType == 5)
                        {
                            // In this pass a PosType 5 line with DiscountType 2 counts as a
                            // charge, with factor 100 plus its percentage; any other DiscountType
                            // counts as a discount, with factor 100 minus its percentage.
                            cDiscount = oPos.oMember.get_cProp("Discount", decimal.Zero);

                            if (oPos.oMember.get_lProp("DiscountType", 0) == 2)
                            {
                                // DiscountCalcType 0 is a level subtotal: its percentage is stored
                                // for its tmpSumLevel instead of being multiplied in, and later
                                // products apply every stored level from 0 up to the current one.
                                if (oPos.oMember.get_lProp("DiscountCalcType", 0) == 0)
                                {
                                    iCount2 = oPos.oMember.get_lProp("tmpSumLevel", 0);
                                    // A charge is stored negated because products apply (100 -
                                    // A)/100; a 3 percent charge is stored as -3 and gives
                                    // 103/100.
                                    cChargeValueA[iCount2] = -cDiscount;
                                    cChargeValueS[iCount2] = decimal.Zero;

                                    // A pending Sub discount from a line below replaces the
                                    // level's discount value and is then cleared.
                                    if (cDiscountMultSub != 100)
                                    {
                                        cChargeValueS[iCount2] = 100 - cDiscountMultSub;
                                    }

                                    // A pending Sub charge combines with this charge: 3 percent
                                    // with pending Sub 102 gives A = 100 - 103 × 102 / 100 =
                                    // -5.06.
                                    if (cChargeMultSub != 100)
                                    {
                                        cChargeValueA[iCount2] = 100 - (100 + cDiscount) * cChargeMultSub / 100;
                                    }

                                    cChargeMultSub = 100;
                                    cDiscountMultSub = 100;
                                }
                                else if (oPos.oMember.get_lProp("DiscountCalcType", 0) == 2)
                                    cChargeMultSub = cChargeMultSub * (100 + cDiscount) / 100;
                                else if (oPos.oMember.get_lProp("DiscountCalcType", 0) == 3)
                                {
                                    // End-sum charges also absorb any pending Sub charge, which is
                                    // then reset.
                                    cChargeMultEnd = cChargeMultEnd * (100 + cDiscount) / 100;
                                    cChargeMultEnd = cChargeMultEnd * cChargeMultSub / 100;
                                    cChargeMultSub = 100;
                                }
                                else
                                {
                                    // Position charges accumulate in Pos for every product above,
                                    // e.g. two 2 percent charges give 100 × 1.02 × 1.02 = 104.04.
                                    cChargeMultPos = cChargeMultPos * (100 + cDiscount) / 100;
                                    cChargeMultPos = cChargeMultPos * cChargeMultSub / 100;
                                    cChargeMultSub = 100;
                                }
                            }
                            else
                            {
                                // Discount lines mirror the charge branch, using factor (100 -
                                // percentage).
                                if (oPos.oMember.get_lProp("DiscountCalcType", 0) == 0)
                                {
                                    iCount2 = oPos.oMember.get_lProp("tmpSumLevel", 0);
                                    cChargeValueS[iCount2] = cDiscount;
                                    cChargeValueA[iCount2] = decimal.Zero;

                                    // A pending Sub combines with the level discount: 10 percent
                                    // with pending Sub 95 gives S = 100 - 90 × 95 / 100 = 14.5.
                                    if (cDiscountMultSub != 100)
                                    {
                                        cChargeValueS[iCount2] = 100 - (100 - cDiscount) * cDiscountMultSub / 100;
                                    }

                                    if (cChargeMultSub != 100)
                                    {
                                        cChargeValueA[iCount2] = 100 - cChargeMultSub;
                                    }

                                    cDiscountMultSub = 100;
                                    cChargeMultSub = 100;
                                }
                                else if (oPos.oMember.get_lProp("DiscountCalcType", 0) == 2)
                                    // Vorsumme
                                    cDiscountMultSub = cDiscountMultSub * (100 - cDiscount) / 100;
                                else if (oPos.oMember.get_lProp("DiscountCalcType", 0) == 3)
                                {
                                    // Endsumme
                                    cDiscountMultEnd = cDiscountMultEnd * (100 - cDiscount) / 100;
                                    // The pending Sub discount is folded into End and then
                                    // cleared.
                                    cDiscountMultEnd = cDiscountMultEnd * cDiscountMultSub / 100;
                                    cDiscountMultSub = 100;
                                }
                                else
                                {
                                    // Position
                                    cDiscountMultPos = cDiscountMultPos * (100 - cDiscount) / 100;
                                    // Two position discounts of 10 and 5 percent give 100 × 0.90 ×
                                    // 0.95 = 85.5 for every discountable product above them.
                                    cDiscountMultPos = cDiscountMultPos * cDiscountMultSub / 100;
                                    cDiscountMultSub = 100;
                                }
                            }
                        }
                        else if (iPosType == 1 || iPosType == 2)
                        {
                            // Product lines (types 1 and 2) take the multipliers collected from
                            // the lines below them and store them as percentages for the tax pass.
                            cMult = 100;

                            // Only discountable products get discount multipliers; e.g. Pos 85.5
                            // with Sub and End at 100 and a stored level discount of 10 gives 85.5
                            // × 90 / 100 = 76.95.
                            if (oPos.oMember.get_lProp("GetsDiscount", 0) != 0)
                            {
                                cMult = cDiscountMultPos * cDiscountMultSub / 100;
                                cMult = cMult * cDiscountMultEnd / 100;

                                for (int k = 0; k <= iCount2; k++)
                                    cMult = cMult * (100 - cChargeValueS[k]) / 100;
                            }

                            // Sub is reset after the nearest product above the line that set it.
                            oPos.oMember.set_Prop("tmpSumDiscountMult", cMult);
                            cDiscountMultSub = 100;

                            // Charge multipliers reach every product, discountable or not.
                            cMult = cChargeMultPos * cChargeMultSub / 100;
                            cMult = cMult * cChargeMultEnd / 100;

                            for (int k = 0; k <= iCount2; k++)
                                cMult = cMult * (100 - cChargeValueA[k]) / 100;

                            oPos.oMember.set_Prop("tmpSumChargeMult", cMult);
                            cChargeMultSub = 100;
                        }
                    }
                }


                // #####################################################################################
                // CALCULATION OF TOTALSUM

                iCount2 = 0;
                // Forward pass that computes the base and amount of every PosType 5 line from
                // running sums. S sums discountable net amounts and T all net amounts for each
                // open level; cNetSum and cDiscountableSum cover the whole order so far, and the
                // ChargeSum pair covers the stretch since the last line with PositionFlags bit 1.
                // The arrays are reused with this meaning from here on.
                cChargeValueS[0] = decimal.Zero;
                cChargeValueT[0] = decimal.Zero;
                oPos_p = null;
                cDiscountableSum = decimal.Zero;
                cNetSum = decimal.Zero;
                cChargeSumS = decimal.Zero;
                cChargeSumT = decimal.Zero;

                foreach (PurchaseOrderPos oSumPos in oPurchaseOrder.Positions)
                {
                    if (oSumPos.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        // Padding / Margin
                        if ((oSumPos.oMember.get_lProp("PositionFlags", 0) & 1) != 0)
                        {
                            // Bit 1 restarts the end-sum totals used by DiscountCalcType 3.
                            cChargeSumS = decimal.Zero;
                            cChargeSumT = decimal.Zero;
                        }

                        iPosType = oSumPos.oMember.get_lProp("PosType", 0);

                        // Sum on each level
                        if (iPosType == 1 || iPosType == 2)
                        {
                            // A product's net (PriceS + DiscountS) is added to every open level
                            // from 0 up, so outer subtotals include inner ones.
                            for (int i = 0; i <= iCount2; i++)
                            {
                                cChargeValueT[i] = cChargeValueT[i] + oSumPos.oMember.get_cProp("PriceS", decimal.Zero) + oSumPos.oMember.get_cProp("DiscountS", decimal.Zero);

                                if (oSumPos.oMember.get_cProp("GetsDiscount", decimal.Zero) != decimal.Zero)
                                    cChargeValueS[i] = cChargeValueS[i] + oSumPos.oMember.get_cProp("PriceS", decimal.Zero) + oSumPos.oMember.get_cProp("DiscountS", decimal.Zero);
                            }

                            cNetSum = cNetSum + oSumPos.oMember.get_cProp("PriceS", decimal.Zero) + oSumPos.oMember.get_cProp("DiscountS", decimal.Zero);
                            cChargeSumT = cChargeSumT + oSumPos.oMember.get_cProp("PriceS", decimal.Zero) + oSumPos.oMember.get_cProp("DiscountS", decimal.Zero);

                            if (oSumPos.oMember.get_bProp("GetsDiscount", false))
                            {
                                // Sum of positions getting discount
                                cDiscountableSum = cDiscountableSum + oSumPos.oMember.get_cProp("PriceS", decimal.Zero) + oSumPos.oMember.get_cProp("DiscountS", decimal.Zero);
                                cChargeSumS = cChargeSumS + oSumPos.oMember.get_cProp("PriceS", decimal.Zero) + oSumPos.oMember.get_cProp("DiscountS", decimal.Zero);
                            }
                        }
                        else if (iPosType == 7)  // Summe Anfang
                        {
                            // A PosType 7 line opens a new level with zero sums.
                            iCount2 = iCount2 + 1;
                            cChargeValueS[iCount2] = decimal.Zero;
                            cChargeValueT[iCount2] = decimal.Zero;
                        }
                        else if (iPosType == 5)
                        {
                            // DiscountType 2 lines take total sums as their base; other lines take
                            // discountable sums for Price and total sums for PriceS.
                            bBrutto = oSumPos.oMember.get_lProp("DiscountType", 0) == 2;

                            // DiscountCalcType 1 takes the whole order so far as its base.
                            if (oSumPos.oMember.get_lProp("DiscountCalcType", 0) == 1)
                            {
                                oSumPos.oMember.set_Prop("Price", cDiscountableSum);
                                oSumPos.oMember.set_Prop("PriceS", cNetSum);

                                if (bBrutto)
                                    oSumPos.oMember.set_Prop("Price", cNetSum);
                            }
                            else if (oSumPos.oMember.get_lProp("DiscountCalcType", 0) == 2)
                            {
                                // DiscountCalcType 2 bases on the directly preceding non-deleted
                                // line; with no preceding line both prices stay 0.
                                oSumPos.oMember.set_Prop("Price", 0);
                                oSumPos.oMember.set_Prop("PriceS", 0);

                                if (oPos_p != null)
                                {
                                    cValue = decimal.Zero;

                                    // When the previous line is itself a PosType 5, its Price plus
                                    // DiscountS is the base, so chained lines compound; a previous
                                    // product counts only if it gets discount, unless this line is
                                    // DiscountType 2.
                                    if (oPos_p.oMember.get_lProp("PosType", 0) == 5)
                                        cValue = oPos_p.oMember.get_cProp("Price", decimal.Zero) + oPos_p.oMember.get_cProp("DiscountS", decimal.Zero);
                                    else if (oPos_p.oMember.get_bProp("GetsDiscount", false))
                                        cValue = oPos_p.oMember.get_cProp("PriceS", decimal.Zero) + oPos_p.oMember.get_cProp("DiscountS", decimal.Zero);

                                    if (bBrutto)
                                        cValue = oPos_p.oMember.get_cProp("PriceS", decimal.Zero) + oPos_p.oMember.get_cProp("DiscountS", decimal.Zero);

                                    oSumPos.oMember.set_Prop("Price", cValue);
                                    oSumPos.oMember.set_Prop("PriceS", oPos_p.oMember.get_cProp("PriceS", decimal.Zero) + oPos_p.oMember.get_cProp("DiscountS", decimal.Zero));
                                }
                            }
                            else if (oSumPos.oMember.get_lProp("DiscountCalcType", 0) == 3)
                            {
                                // Price = Endsum
                                oSumPos.oMember.set_Prop("Price", cChargeSumS);
                                // DiscountCalcType 3 uses the sums since the last bit-1 line.
                                oSumPos.oMember.set_Prop("PriceS", cChargeSumT);

                                if (bBrutto)
                                    oSumPos.oMember.set_Prop("Price", cChargeSumT);
                            }
                            else // Pos/SubTotal
                            {
                                // Any other calc type uses the sums of the current level.
                                oSumPos.oMember.set_Prop("Price", cChargeValueS[iCount2]);
                                oSumPos.oMember.set_Prop("PriceS", cChargeValueT[iCount2]);

                                if (bBrutto)
                                    oSumPos.oMember.set_Prop("Price", cChargeValueT[iCount2]);
                            }

                            // Calculate discounts based on calculated price
                            cDiscount = -oSumPos.oMember.get_cProp("Price", decimal.Zero) * oSumPos.oMember.get_cProp("Discount", decimal.Zero) / 100;
                            // The amount is minus base times percentage, cash-rounded: base 500.00
                            // at 2 gives -10.00, and DiscountType 2 flips it to +10.00.
                            cDiscount = Currencies.gcCurrRoundCash(oClientInfo, cDiscount, sCurrUnit);

                            if (oSumPos.oMember.get_lProp("DiscountType", 0) == 2)
                                cDiscount = -cDiscount;

                            oSumPos.oMember.set_Prop("DiscountS", cDiscount);

                            // The amount is added to every running sum, so later lines build on
                            // the discounted or charged total.
                            for (int i = 0; i <= iCount2; i++)
                            {
                                cChargeValueS[i] = cChargeValueS[i] + cDiscount;
                                cChargeValueT[i] = cChargeValueT[i] + cDiscount;
                            }

                            cDiscountableSum += cDiscount;
                            cNetSum += cDiscount;
                            cChargeSumS += cDiscount;
                            cChargeSumT += cDiscount;

                            // A DiscountType 0 line closes its level: the level sums are cleared
                            // and the level drops by one, never below 0, in step with the level
                            // pass above.
                            if (oSumPos.oMember.get_lProp("DiscountType", 0) == 0)
                            {
                                // Reset SubTotals
                                cChargeValueS[iCount2] = decimal.Zero;
                                cChargeValueT[iCount2] = decimal.Zero;

                                if (iCount2 > 0)
                                    iCount2 = iCount2 - 1;
                            }
                        }

                        // oPos_p tracks the last non-deleted line of any type, for
                        // DiscountCalcType 2.
                        oPos_p = oSumPos;
                    }
                }


                // Count completesum
                cPosSum = decimal.Zero;
                // The order sum is the net of all type 1 and 2 products plus the DiscountS of
                // every PosType 5 line, less the header Discount percentage: 1000.00 at 3 gives
                // 970.00.
                foreach (PurchaseOrderPos oTotalPos in oPurchaseOrder.Positions)
                {
                    if (oTotalPos.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        iPosType = oTotalPos.oMember.get_lProp("PosType", 0);

                        if (iPosType == 2 || iPosType == 1)
                            cPosSum = cPosSum + oTotalPos.oMember.get_cProp("PriceS", decimal.Zero) + oTotalPos.oMember.get_cProp("DiscountS", decimal.Zero);
                        else if (iPosType == 5)
                            cPosSum += oTotalPos.oMember.get_cProp("DiscountS", decimal.Zero);
                    }
                }

                oPurchaseOrder.oMember.set_Prop("OrderSum", cPosSum - cPosSum * oPurchaseOrder.oMember.get_cProp("Discount", decimal.Zero) / 100);
                // Tax entries are rebuilt from scratch, one per TaxKey.
                oTaxes = oPurchaseOrder.Taxes;
                oTaxes.bClear(oClientInfo);
                bPriceType = oPurchaseOrder.oMember.get_bProp("PriceType", false);

                // Backwards pass computing each product's turnover: net times discount multiplier
                // times charge multiplier, and for discountable products the header discount too,
                // rounded to two places. Example: 200.00 × 90% × 103% × 97% = 179.838, stored as
                // 179.84.
                for (int i = oPurchaseOrder.Positions.lCount() - 1; i >= 0; i += -1)
                {
                    oPos = oPurchaseOrder.Positions[i];
                    iPosType = oPos.oMember.get_lProp("PosType", 0);

                    if (oPos.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        if (iPosType == 1 || iPosType == 2)
                        {
                            cValue = oPos.oMember.get_cProp("PriceS", decimal.Zero) + oPos.oMember.get_cProp("DiscountS", decimal.Zero);
                            cValue = cValue * oPos.oMember.get_cProp("tmpSumDiscountMult", decimal.Zero) / 100;
                            cValue = cValue * oPos.oMember.get_cProp("tmpSumChargeMult", decimal.Zero) / 100;

                            if (oPos.oMember.get_lProp("GetsDiscount", 0) != 0)
                                cValue = cValue * (100 - oPurchaseOrder.oMember.get_cProp("Discount", decimal.Zero)) / 100;

                            // In gross-price mode the unrounded value feeds the tax base, so
                            // rounding happens once per tax key instead of once per position.
                            decimal cValueNoRound = cValue;
                            cValue = DataTypeFunctions.gcRound(cValue, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

                            lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
                            // A missing key makes the indexer fail; the exception is swallowed and
                            // a new tax entry is created below.
                            try
                            {
                                oTax = null;
                                oTax = oTaxes["KEY_" + lTaxKey];
                            }
                            catch
                            {
                            }

                            if (oTax == null)
                            {
                                oTax = new PurchaseOrderTax();
                                oTax.lTaxKey = lTaxKey;
                                oTaxes.bAdd(oTax, 0);
                            }

                            // In gross mode (PriceType set) cValue is a gross amount; the tax
                            // contained in it is removed below, so Turnover is always net.
                            if (bPriceType)
                                oTax.cTaxBase += cValueNoRound;
                            else
                                oTax.cTaxBase += cValue;

                            // gcGetTaxValue2 with false is used for the tax contained in a gross
                            // amount and with true for the tax on a net amount, the same pairing
                            // gbChangePriceType uses.
                            if (bPriceType)
                                cValue -= DataTypeFunctions.gcRound(Tax.gcGetTaxValue2(oClientInfo, lTaxKey, cValue, false), 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

                            // tmpTaxValue is read only by the cash-discount pass below.
                            oPos.oMember.set_Prop("tmpTaxValue", DataTypeFunctions.gcRound(Tax.gcGetTaxValue2(oClientInfo, lTaxKey, cValue, true), 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial));

                            oPos.oMember.set_Prop("Turnover", cValue);

                            // oPos_l ends as the position with the largest turnover; on ties the
                            // strict comparison keeps the first one met, which is the lowest in
                            // the list because this loop runs backwards.
                            if (oPos_l == null)
                                oPos_l = oPos;
                            else if (cValue > oPos_l.oMember.get_cProp("Turnover", decimal.Zero))
                                oPos_l = oPos;

                            cTurnoverSum += cValue;

                            // InternalTurnover is the turnover converted from the order currency
                            // at BookingDate and CurrRate.
                            cValue = Currencies.gcCurrConvert(oClientInfo, cValue, oPurchaseOrder.oMember.get_dtProp("BookingDate", new DateTime(0L)), sCurrUnit, oPurchaseOrder.oMember.get_dProp("CurrRate", 0d), "", 0d, true);

                            oPos.oMember.set_Prop("InternalTurnover", cValue);
                        }
                    }
                }

                // cValue starts as OrderSum and is turned into the gross sum below.
                cValue = oPurchaseOrder.oMember.get_cProp("OrderSum", decimal.Zero);
                cTaxSum = decimal.Zero;

                // In gross mode OrderSum is already gross. Tax bases are rounded to two places and
                // the largest absorbs any difference so they add up to OrderSum, e.g. bases 100.00
                // and 50.00 with OrderSum 150.01 make the larger one 100.01.
                if (bPriceType)
                {
                    PurchaseOrderTax oTMax = null;
                    decimal cBaseSum = decimal.Zero;
                    // Start value below any real base, so the first tax entry becomes the maximum.
                    decimal cTMax = new decimal(-999999999);

                    foreach (PurchaseOrderTax oTaxItem in oPurchaseOrder.Taxes)
                    {
                        oTaxItem.cTaxBase = DataTypeFunctions.gcRound(oTaxItem.cTaxBase, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

                        if (oTaxItem.cTaxBase > cTMax)
                        {
                            oTMax = oTaxItem;
                            cTMax = oTaxItem.cTaxBase;
                        }

                        cBaseSum += oTaxItem.cTaxBase;
                    }

                    if (cBaseSum != cValue && oTMax != null)
                        oTMax.cTaxBase += cValue - cBaseSum;

                    foreach (PurchaseOrderTax oTaxItem in oPurchaseOrder.Taxes)
                    {
                        // Each tax is extracted from its gross base and cash-rounded, and
                        // OrderSumGross stays equal to OrderSum.
                        oTaxItem.cTaxRate = Tax.gcGetTaxRate2(oClientInfo, oTaxItem.lTaxKey);
                        oTaxItem.cTaxValue = Tax.gcGetTaxValue2(oClientInfo, oTaxItem.lTaxKey, oTaxItem.cTaxBase, false);
                        oTaxItem.cTaxValue = Currencies.gcCurrRoundCash(oClientInfo, oTaxItem.cTaxValue, sCurrUnit);
                        cTaxSum += oTaxItem.cTaxValue;
                    }

                    oPurchaseOrder.oMember.set_Prop("OrderSumGross", cValue);
                    oPurchaseOrder.oMember.set_Prop("TaxSum", cTaxSum);
                }

                // The turnovers must add up to the net order total: OrderSum minus the tax sum in
                // gross mode, or OrderSum itself in net mode, where cTaxSum is still 0. A rounding
                // difference such as 0.02 is subtracted from the largest turnover.
                if (cTurnoverSum != cValue - cTaxSum)
                {
                    cDifference = cTurnoverSum - (cValue - cTaxSum);
                    if (oPos_l != null)
                    {
                        decimal cTurnover = oPos_l.oMember.get_cProp("Turnover", decimal.Zero) - cDifference;
                        oPos_l.oMember.set_Prop("Turnover", cTurnover);

                        cTurnover = Currencies.gcCurrConvert(oClientInfo, cTurnover, oPurchaseOrder.oMember.get_dtProp("BookingDate", new DateTime(0L)), oPurchaseOrder.oMember.get_sProp("CurrUnit", ""), oPurchaseOrder.oMember.get_dProp("CurrRate", 0d), "", 0d, false);

                        oPos_l.oMember.set_Prop("InternalTurnover", cTurnover);

                        // In net mode the matching tax base gets the same correction, so the tax
                        // below is computed on the adjusted figure.
                        if (!bPriceType)
                        {
                            lTaxKey = oPos_l.oMember.get_lProp("TaxKey", 0);

                            foreach (PurchaseOrderTax oTaxItem in oPurchaseOrder.Taxes)
                            {
                                if (oTaxItem.lTaxKey == lTaxKey)
                                    oTaxItem.cTaxBase = oTaxItem.cTaxBase - cDifference;
                            }
                        }
                    }
                }

                // In net mode the tax on each net base is cash-rounded and added to OrderSum to
                // form OrderSumGross.
                if (!bPriceType)
                {
                    foreach (PurchaseOrderTax oTaxItem in oPurchaseOrder.Taxes)
                    {
                        oTaxItem.cTaxRate = Tax.gcGetTaxRate2(oClientInfo, oTaxItem.lTaxKey);
                        oTaxItem.cTaxValue = Tax.gcGetTaxValue2(oClientInfo, oTaxItem.lTaxKey, oTaxItem.cTaxBase, true);
                        oTaxItem.cTaxValue = Currencies.gcCurrRoundCash(oClientInfo, oTaxItem.cTaxValue, sCurrUnit);
                        cValue += oTaxItem.cTaxValue;
                        cTaxSum += oTaxItem.cTaxValue;
                    }

                    oPurchaseOrder.oMember.set_Prop("OrderSumGross", cValue);
                    oPurchaseOrder.oMember.set_Prop("TaxSum", cTaxSum);
                }


                //#################################################################
                //Sum that is cash discountable

                foreach (PurchaseOrderPos p in oPurchaseOrder.Positions)
                {
                    // The cash-discountable sum starts from OrderSumGross and removes the turnover
                    // plus tax of products flagged NotCashDiscountable.
                    if (p.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        iPosType = p.oMember.get_lProp("PosType", 0);

                        if (iPosType == 2 || iPosType == 1)
                        {
                            if (p.oMember.get_bProp("NotCashDiscountable", false))
                                cValue = cValue - p.oMember.get_cProp("Turnover", decimal.Zero) - p.oMember.get_cProp("tmpTaxValue", decimal.Zero);
                        }
                    }
                }

                oPurchaseOrder.oMember.set_Prop("OrderSumCashDiscountable", cValue);


                //#########################################################################
                //Payments

                if (oPurchaseOrder.Payments.lCount() == 1)
                    oPurchaseOrder.Payments[0].oMember.set_Prop("IsDefault", true);

                // A single payment is always made the default. With several, only the first
                // default keeps the flag; later ones lose it and, like every other non-default
                // payment, add their PaymentSum to cPaymentSum.
                cPaymentSum = decimal.Zero;
                bool bDefault = false;
                foreach (PurchaseOrderPayment oPayment in oPurchaseOrder.Payments)
                {
                    if (bDefault)
                        oPayment.oMember.set_Prop("IsDefault", false);

                    if (!oPayment.oMember.get_bProp("IsDefault", false))
                        cPaymentSum += oPayment.oMember.get_cProp("PaymentSum", decimal.Zero);
                    else
                        bDefault = true;
                }

                foreach (PurchaseOrderPayment oPayment in oPurchaseOrder.Payments)
                {
                    // A payment without a fixed, valid date gets the supplier valuta date, else
                    // the supplier date, else the order date; a dynamic payment condition then
                    // derives the final date from that start.
                    if (!oPayment.oMember.get_bProp("IsFixedDate", false) || !DataTypeFunctions.gbDate(oPayment.oMember.get_dtProp("ValutaDate", new DateTime(0L))))
                    {
                        if (DataTypeFunctions.gbDate(oPurchaseOrder.oMember.get_dtProp("SupplierValutaDate", new DateTime(0L))))
                            oPayment.oMember.set_Prop("ValutaDate", oPurchaseOrder.oMember.get_dtProp("SupplierValutaDate", new DateTime(0L)));
                        else if (DataTypeFunctions.gbDate(oPurchaseOrder.oMember.get_dtProp("SupplierDate", new DateTime(0L))))
                            oPayment.oMember.set_Prop("ValutaDate", oPurchaseOrder.oMember.get_dtProp("SupplierDate", new DateTime(0L)));
                        else
                            oPayment.oMember.set_Prop("ValutaDate", oPurchaseOrder.oMember.get_dtProp("OrderDate", new DateTime(0L)));
                    }

                    if (PaymentConditions.gbDynamicValutaDate(oClientInfo, oPayment.oMember.get_lProp("PaymentCondition", 0)))
                        oPayment.oMember.set_Prop("ValutaDate", PaymentConditions.gdtGetValutaDate(oClientInfo, oPayment.oMember.get_lProp("PaymentCondition", 0), oPayment.oMember.get_dtProp("ValutaDate", new DateTime(0L))));

                    // The default payment takes the remainder: gross 1190.00 with other payments
                    // of 400.00 gives 790.00, and the result is negative when the others exceed
                    // the gross.
                    if (oPayment.oMember.get_bProp("IsDefault", false))
                        oPayment.oMember.set_Prop("PaymentSum", oPurchaseOrder.oMember.get_cProp("OrderSumGross", decimal.Zero) - cPaymentSum);
                }


                // Weight is recomputed as part of every recalculation.
                gbRecalcOrderWeight(oClientInfo, oPurchaseOrder);


                // A veto from an after-handler returns false although all values have already been
                // changed.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "Recalc", oPurchaseOrder.lOrderID.ToString(), oPurchaseOrder, ref memo))
                {
                    oClientInfo.oErrors.bAdd(0, memo, "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                    return false;
                }


                return true;
            }
            catch (Exception exc)
            {
                oClientInfo.LogSysEvent("Error in gbRecalcOrder: " + exc.Message);

                throw exc;
            }
        }

        /// <summary>
        /// Switches the order currency and converts each position's Price from the old currency and
        /// rate to the new ones at BookingDate. A dRate of 0 stores an empty CurrRate on the order.
        /// </summary>
        public static bool gbChangeCurrency(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, string sCurrUnit, double dRate = 0)
        {
            try
            {
                int lPeriodID = oPurchaseOrder.oMember.get_lProp("BookingPeriod", 0);
                string sOldCurrUnit;
                double dOldRate;
                decimal cPrice;

                DateTime dtOrderDate = oPurchaseOrder.oMember.get_dtProp("BookingDate", new DateTime(0L));
                sOldCurrUnit = oPurchaseOrder.oMember.get_sProp("CurrUnit", "");
                dOldRate = oPurchaseOrder.oMember.get_dProp("CurrRate", (double)0);

                oPurchaseOrder.oMember.set_Prop("CurrUnit", sCurrUnit);
                if (dRate == 0)
                    oPurchaseOrder.oMember.set_Prop("CurrRate", "");
                else
                    oPurchaseOrder.oMember.set_Prop("CurrRate", dRate);

                foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
                {
                    cPrice = oPos.oMember.get_cProp("Price", decimal.Zero);

                    // When the old rate is unknown (no stored rate, neither an internal nor an EMU
                    // currency, no rate on the booking date), prices cannot be converted:
                    // positions at price 0 get their product price reloaded and the others keep
                    // their number unchanged.
                    if (dOldRate == 0 && !Currencies.gbCurrUnitInternal(oClientInfo, lPeriodID, sOldCurrUnit) && !Currencies.gbCurrUnitEMU(oClientInfo, lPeriodID, sOldCurrUnit)
                        && Currencies.gdCurrRate(oClientInfo, dtOrderDate, sOldCurrUnit) == (double)0)
                    {
                        if (cPrice == decimal.Zero)
                        {
                            PurchaseOrderPosMethods.gbRefreshProductPrice(oClientInfo, oPurchaseOrder, oPos);
                        }
                    }
                    else
                    {
                        oPos.oMember.set_Prop("Price", Currencies.gcCurrConvert(oClientInfo, cPrice, dtOrderDate, sOldCurrUnit, dOldRate, sCurrUnit, dRate, true));
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                oClientInfo.LogSysEvent("Error in gbChangeCurrency: " + exc.Message);
                throw exc;
            }
        }

        /// <summary>
        /// Stores the new taxation and EU country and refreshes the tax of every position, deleted
        /// ones included; always returns true.
        /// </summary>
        public static bool gbChangeTaxation(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lTaxation, string sEUCountry)
        {
            oPurchaseOrder.oMember.set_Prop("Taxation", lTaxation);
            oPurchaseOrder.oMember.set_Prop("TaxEUCountry", sEUCountry);
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
                PurchaseOrderPosMethods.gbRefreshPosTax(oClientInfo, oPurchaseOrder, oPos);
            return true;
        }

        /// <summary>
        /// Converts every position price between net and gross when the order's PriceType changes;
        /// a call with the current type does nothing. 0 means net: with a 19 percent key 119.00
        /// becomes 100.00, and any other value converts the other way.
        /// </summary>
        public static bool gbChangePriceType(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lPriceType)
        {

            try
            {
                if (lPriceType == oPurchaseOrder.oMember.get_lProp("PriceType"))
                {
                    return true;
                }

                int lDecimals;
                decimal cPrice;
                string sCurrUnit = oPurchaseOrder.oMember.get_sProp("CurrUnit", "");
                foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
                {
                    cPrice = oPos.oMember.get_cProp("Price", decimal.Zero);

                    if (lPriceType == 0)
                        cPrice = cPrice - Tax.gcGetTaxValue2(oClientInfo, oPos.oMember.get_lProp("TaxKey"), cPrice, false);
                    else
                        cPrice = cPrice + Tax.gcGetTaxValue2(oClientInfo, oPos.oMember.get_lProp("TaxKey"), cPrice, true);

                    lDecimals = oPos.oMember.get_lProp("PriceDecimals");

                    // A negative PriceDecimals uses currency rounding; otherwise the price is
                    // rounded commercially to that many places.
                    if (lDecimals < 0)
                        cPrice = Currencies.gcCurrRound(oClientInfo, cPrice, sCurrUnit);
                    else
                        cPrice = DataTypeFunctions.gcRound(cPrice, lDecimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                    oPos.oMember.set_Prop("Price", cPrice);
                }

                // PriceType is stored only after every price has been converted.
                oPurchaseOrder.oMember.set_Prop("PriceType", lPriceType);
                return true;
            }
            catch (Exception exc)
            {
                oClientInfo.LogSysEvent("Error in gbChangePriceType: " + exc.Message);
                throw exc;
            }
        }

        /// <summary>
        /// Variant without a delivery contact; it passes contact 0 and an empty name.
        /// </summary>
        public static bool gbSetDeliveryAddress(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, string sName1, string sName2, string sStreet, string sStreet2, string sPostalCode, string sCity, string sCountry)
        {
            return gbSetDeliveryAddress(oClientInfo, oPurchaseOrder, sName1, sName2, sStreet, sStreet2, sPostalCode, sCity, sCountry, 0, "");
        }

        /// <summary>
        /// Writes the delivery address and delivery contact into the SA-prefixed properties;
        /// DeliveryAddressID and ShowDeliveryAddress are not touched. Always returns true.
        /// </summary>
        public static bool gbSetDeliveryAddress(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, string sName1, string sName2, string sStreet, string sStreet2, string sPostalCode, string sCity, string sCountry, int lContactID, string sContactName)
        {

            oPurchaseOrder.oMember.set_Prop("SAName1", sName1);
            oPurchaseOrder.oMember.set_Prop("SAName2", sName2);
            oPurchaseOrder.oMember.set_Prop("SAStreet", sStreet);
            oPurchaseOrder.oMember.set_Prop("SAStreet2", sStreet2);
            oPurchaseOrder.oMember.set_Prop("SAPostalCode", sPostalCode);
            oPurchaseOrder.oMember.set_Prop("SACity", sCity);
            oPurchaseOrder.oMember.set_Prop("SACountry", sCountry);
            oPurchaseOrder.oMember.set_Prop("SAContactID", lContactID);
            oPurchaseOrder.oMember.set_Prop("SAContactName", sContactName);

            return true;
        }

        /// <summary>
        /// Assigns hierarchical position numbers such as "2.1" to non-deleted positions. PosType 7
        /// opens a level, a PosType 5 with DiscountType 0 closes one, and a run of positions with
        /// PositionFlags bit 16 is numbered under the previous number. Example: product, 7,
        /// product, product, 5, product become 1, 2, 2.1, 2.2, 2, 3. A before-event handler can
        /// take over completely by setting Return and Result.
        /// </summary>
        public static bool gbRenumberPos(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            // iPosNr keeps one counter per level, and the depth is clamped to 20.
            int clPosNumberLength = 20;
            int iPosType;
            var iCount = 0;
            int i;

            int[] iPosNr = new int[clPosNumberLength + 1];
            string sPosNr;
            bool bIncrease;

            var oPar = new DynamicObject();
            oPar.set_Prop("Order", oPurchaseOrder);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderMethods", "RenumberPos", "", oPar);
            // With Return set, no position is renumbered and Result is returned.
            if (oPar.get_bProp("Return", false))
                return oPar.get_bProp("Result", false);
            else
            {
                // UsePosSysEvent lets a handler adjust each position's number and whether the
                // counter advances.
                bool bUsePosSysEvent = oPar.get_bProp("UsePosSysEvent", false);

                var bSubLevel = false;
                iPosNr[0] = 1;

                foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
                {
                    if (oPos.oMember.get_lProp("PosDeleted", 0) == 0)
                    {
                        iPosType = oPos.oMember.get_lProp("PosType", 0);

                        // Only types 1, 2, 5 and 7 get a number and advance the counter; other
                        // types get an empty number.
                        bIncrease = iPosType == 1 || iPosType == 2 || iPosType == 7 || iPosType == 5;

                        // Charge line closes the current level
                        bool bLevelClosed = false;
                        // A closing line steps up a level before its number is built, so it shares
                        // the number of the PosType 7 line that opened the level.
                        if (iPosType == 5 && oPos.oMember.get_lProp("DiscountType", 0) == 0)
                        {
                            if (iCount > 0)
                                iCount--;
                            bLevelClosed = true;
                        }

                        // End of a sub-numbered block
                        if (bSubLevel && (oPos.oMember.get_lProp("PositionFlags", 0) & 16) == 0 && bIncrease)
                        {
                            // Leaving a bit-16 run returns to the parent level and advances its
                            // counter, so after 3.1 and 3.2 the next product gets 4; when the same
                            // line already closed a level, that extra advance is skipped.
                            if (iCount > 0)
                                iCount--;
                            if (!bLevelClosed)
                                iPosNr[iCount]++;
                            bSubLevel = false;
                        }

                        // Start of a sub-numbered block
                        if (!bSubLevel && (oPos.oMember.get_lProp("PositionFlags", 0) & 16) != 0)
                        {
                            // Entering a run undoes the previous line's advance and starts a child
                            // counter at 1, so the run is numbered 3.1, 3.2 under the preceding 3.
                            iPosNr[iCount]--;
                            iCount++;

                            if (iCount > clPosNumberLength)
                                iCount = clPosNumberLength;

                            iPosNr[iCount] = 1;
                            bSubLevel = true;
                        }

                        sPosNr = "";

                        // Counters from level 0 to the current level are joined with dots.
                        if (bIncrease)
                        {
                            for (i = 0; i <= iCount; i++)
                            {
                                if (sPosNr.bIsNotNullOrEmpty())
                                    sPosNr += ".";
                                sPosNr += iPosNr[i].ToString();
                            }
                        }

                        // Internal positions get no number and do not advance the counter.
                        if (oPos.oMember.get_bProp("IsInternalPos", false))
                        {
                            sPosNr = "";
                            bIncrease = false;
                        }
                        if (bUsePosSysEvent)
                        {
                            oPar = new DynamicObject();
                            oPar.set_Prop("Order", oPurchaseOrder);
                            oPar.set_Prop("Pos", oPos);
                            oPar.set_Prop("Number", sPosNr);
                            oPar.set_Prop("IncNumber", bIncrease);
                            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderMethods", "RenumberPos_Pos", "", oPar);
                            sPosNr = oPar.get_sProp("Number", "");
                            bIncrease = oPar.get_bProp("IncNumber", false);
                        }

                        oPos.oMember.set_Prop("PosNumber", sPosNr);
                        // After a PosType 7 line has its number, a new level starts with counter
                        // 0, and the advance below makes its first child 1.
                        if (iPosType == 7)
                        {
                            iCount++;

                            if (iCount > clPosNumberLength)
                            {
                                iCount = clPosNumberLength;
                            }

                            iPosNr[iCount] = 0;
                        }


                        // The advance applies to the current level, which after a PosType 7 line
                        // is already the new child level.
                        if (bIncrease)
                            iPosNr[iCount] = iPosNr[iCount] + 1;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Copies without refreshing position or order texts.
        /// </summary>
        public static int glCopyOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, int lOrderType, bool bChangeConditions, bool bSaveFinal)
        {
            return glCopyOrder(oClientInfo, lOrderID, lSupplierID, lOrderType, bChangeConditions, bSaveFinal, false);
        }

        /// <summary>
        /// Copies without refreshing the header and footer texts.
        /// </summary>
        public static int glCopyOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, int lOrderType, bool bChangeConditions, bool bSaveFinal, bool bRefreshPosTexts)
        {
            return glCopyOrder(oClientInfo, lOrderID, lSupplierID, lOrderType, bChangeConditions, bSaveFinal, bRefreshPosTexts, false);
        }

        /// <summary>
        /// Creates a new order from lOrderID for lSupplierID and lOrderType and returns its ID, or
        /// 0 with an error. The source is loaded, cleared of links and completion state, passed
        /// through gbInitOrderType and gbSetSupplier, and then selected source values are put back
        /// before taxes are refreshed and the order is saved. With bChangeConditions, prices move
        /// to the new supplier's currency and price type and product prices are refreshed;
        /// otherwise the source payment conditions are kept.
        /// </summary>
        public static int glCopyOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, int lOrderType, bool bChangeConditions, bool bSaveFinal, bool bRefreshPosTexts, bool bRefreshOrderTexts)
        {
            PurchaseOrder PurchaseOrder;
            string sOrderHeader, sFooter;
            int lPaymentCondition = 0;
            string sCurrUnitSrc;
            bool bPriceTypeSrc;
            // PurchaseOrderCopy_NoDeliveryDates on means delivery dates are reset to the booking
            // date; off keeps the source delivery date.
            bool bDeliveryDateSrc = GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrderCopy_NoDeliveryDates", false, 0, 0);
            bool bShipSrc = GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrderCopy_ShipmentCond", false, 0, 0);
            bool bPaymentSrc = GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrderCopy_AllPayments", false, 0, 0);


            // Unlike the other loads here, this one passes true.
            PurchaseOrder = new PurchaseOrder();
            if (!PurchaseOrder.gbLoad(oClientInfo, lOrderID, true))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Urspungsbelegs."), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            string sError = "";
            var oPar = new DynamicObject();
            oPar.set_Prop("OrderID", lOrderID);
            oPar.set_Prop("Order", PurchaseOrder);
            oPar.set_Prop("SupplierID", lSupplierID);
            oPar.set_Prop("OrderType", lOrderType);
            oPar.set_Prop("ChangeConditions", bChangeConditions);
            oPar.set_Prop("SaveFinal", bSaveFinal);
            oPar.set_Prop("RefreshTexts", bRefreshPosTexts);
            oPar.set_Prop("RefreshOrderTexts", bRefreshOrderTexts);

            // Before-handlers can veto the copy or change any parameter in oPar; the possibly
            // changed values are read back below.
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "Copy", "", oPar, ref sError))
            {
                oClientInfo.oErrors.bAdd(0, sError, "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            lSupplierID = oPar.get_lProp("SupplierID");
            lOrderType = oPar.get_lProp("OrderType");
            bChangeConditions = oPar.get_bProp("ChangeConditions");
            bSaveFinal = oPar.get_bProp("SaveFinal");
            bRefreshPosTexts = oPar.get_bProp("RefreshTexts");
            bRefreshOrderTexts = oPar.get_bProp("RefreshOrderTexts");

            DateTime dtDeliveryDate = PurchaseOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
            string sShipSrc = PurchaseOrder.oMember.get_sProp("ShipmentCondition", "");

            // Alter Eintrag bei den Positionen löschen
            foreach (PurchaseOrderPos oPos in PurchaseOrder.Positions)
            {
                // Position links, completion state and delivery confirmation data belong to the
                // source and are cleared.
                oPos.oMember.set_Prop("MainPosID", 0);
                oPos.oMember.set_Prop("ReferencePosID", 0);
                oPos.oMember.set_Prop("PosCompleted", 0);
                oPos.oMember.set_Prop("PosCompleted1", 0);
                oPos.oMember.set_Prop("DeliveryDateConfirmed", 0);
                oPos.oMember.set_Prop("DeliveryRequestDate", "");
                oPos.oMember.set_Prop("DeliveryReminderDate", "");
                oPos.oMember.set_Prop("DeliveryDateConfirmationText", "");
            }

            PurchaseOrder.oMember.set_Prop("ReferenceOrderID", 0);
            PurchaseOrder.oMember.set_Prop("OrderCompleted", 0);
            PurchaseOrder.oMember.set_Prop("OrderCompleted1", 0);

            // Kept because gbSetSupplier reinitializes the texts.
            sOrderHeader = PurchaseOrder.oMember.get_sProp("HeaderText", "");
            sFooter = PurchaseOrder.oMember.get_sProp("FooterText", "");

            // Get Payment-Condition out of Source to assign Fixed Condition later
            if (PurchaseOrder.Payments.lCount() > 0)
                lPaymentCondition = PurchaseOrder.Payments[0].oMember.get_lProp("PaymentCondition");

            // Source currency and price type, captured before gbSetSupplier replaces them with
            // supplier values.
            sCurrUnitSrc = PurchaseOrder.oMember.get_sProp("CurrUnit", "");
            bPriceTypeSrc = PurchaseOrder.oMember.get_bProp("PriceType", false);


            // dPayment1 receives a copy of the first credit card payment's properties; cPayment1
            // keeps references to the source payments, which stay usable after gbSetSupplier
            // removes them from the order.
            DynamicObject dPayment1 = new DynamicObject();
            Collection cPayment1 = new Collection();
            // bCC is always true, so credit card data is carried over whenever conditions are
            // kept.
            bool bCC = true;
            if (!bChangeConditions)
            {
                if (bPaymentSrc)
                {
                    foreach (PurchaseOrderPayment oPayment1 in PurchaseOrder.Payments)
                        cPayment1.Add(oPayment1);
                }

                else if (PurchaseOrder.Payments.lCount() > 0)
                    lPaymentCondition = PurchaseOrder.Payments[0].oMember.get_lProp("PaymentCondition");

                if (bCC && PurchaseOrder.Payments.bCreditCard(oClientInfo))
                {
                    foreach (PurchaseOrderPayment oPayment in PurchaseOrder.Payments)
                    {
                        if (oPayment.bCreditCard(oClientInfo))
                        {
                            dPayment1 = new DynamicObject();
                            dPayment1.gbNew(oPayment.oMember);
                            break;
                        }
                    }
                }
            }

            string sLang = PurchaseOrder.oMember.get_sProp("Language", "");

            // Order type defaults are applied before the supplier; ManualOrderState and ContactID
            // are captured after this and before gbSetSupplier overwrites them.
            if (!PurchaseOrder.gbInitOrderType(oClientInfo, lOrderType))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Belegart."), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            int lManualOrderState = PurchaseOrder.oMember.get_lProp("ManualOrderState", 0);

            int lContactID = PurchaseOrder.oMember.get_lProp("ContactID", 0);

            bool bChangeSupplier = false;
            // The source supplier is still on the order here. When it equals the target and
            // PurchaseOrderCopy_KeepContactID is on, the old contact is reapplied by ID below,
            // skipping the order-type lookup.
            if (PurchaseOrder.oMember.get_lProp("SupplierID", 0) != lSupplierID)
                bChangeSupplier = true;

            // Overwrites address, contact, texts, delivery date, payments and more with supplier
            // defaults.
            if (!gbSetSupplier(oClientInfo, PurchaseOrder, lSupplierID))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen des Lieferanten."), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }


            // The manual state present after gbInitOrderType is restored over the one
            // gbSetSupplier chose, unless OrderCopyResetManualOrderState is on.
            if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrderCopyResetManualOrderState", false, 0, 0))
                PurchaseOrder.oMember.set_Prop("ManualOrderState", lManualOrderState);


            // Old contact if supplier of copy and source is the same
            if (!bChangeSupplier && GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrderCopy_KeepContactID", false, 0, 0))
                gbSetContact(oClientInfo, PurchaseOrder, lContactID);


            if (bRefreshPosTexts)
            {
                // The same setting decides whether gbRefreshProductText(int) clears product texts
                // first.
                bool bClearTextsOnCopy = GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesOrderCopyForceResetTexts", false, 0, 0);

                PurchaseOrder.gbInitTexts(oClientInfo);
                gbReplacePlaceHolders(oClientInfo, PurchaseOrder);

                sLang = PurchaseOrder.oMember.get_sProp("Language", "");
                int lPosType;

                foreach (PurchaseOrderPos oPos in PurchaseOrder.Positions)
                {
                    // PosType 5 lines get a fixed translated label in the order language; types
                    // below 4 get product texts.
                    lPosType = oPos.oMember.get_lProp("PosType", 0);
                    if (lPosType == 5)
                        oPos.oMember.set_Prop("Name1", Dictionary.gsTranslate(oClientInfo, "Zwischensumme", sLang));
                    else if (lPosType < 4)
                    {
                        if (bClearTextsOnCopy)
                        {
                            oPos.oMember.set_Prop("Name1", "");
                            oPos.oMember.set_Prop("Name2", "");
                            oPos.oMember.set_Prop("PosText", "");
                        }

                        PurchaseOrderPosMethods.gbRefreshProductText(oClientInfo, oPos, PurchaseOrder, sLang);
                    }
                }
            }

            // Undoes the booking-date delivery date set by gbSetSupplier.
            if (!bDeliveryDateSrc)
                PurchaseOrder.oMember.set_Prop("DeliveryDate", dtDeliveryDate);

            if (bShipSrc)
                PurchaseOrder.oMember.set_Prop("ShipmentCondition", sShipSrc);

            // Keep currency and price type of the source
            string sCurrUnit = PurchaseOrder.oMember.get_sProp("CurrUnit", "");
            // The supplier's currency and price type are kept as targets, and the source values
            // are put back, so that gbChangeCurrency and gbChangePriceType convert from source to
            // supplier values; without restoring first, they would find nothing to convert.
            bool bPriceType = PurchaseOrder.oMember.get_bProp("PriceType", false);

            PurchaseOrder.oMember.set_Prop("CurrUnit", sCurrUnitSrc);
            PurchaseOrder.oMember.set_Prop("PriceType", DataTypeFunctions.glCInt(bPriceTypeSrc));

            // Unless order texts are refreshed, header and footer revert to the source texts, even
            // when position texts were refreshed.
            if (!bRefreshOrderTexts)
            {
                PurchaseOrder.oMember.set_Prop("HeaderText", sOrderHeader);
                PurchaseOrder.oMember.set_Prop("FooterText", sFooter);
            }

            // Recalc prices from Source in Destination
            if (bChangeConditions)
            {
                // Recalc Conditions
                gbChangeCurrency(oClientInfo, PurchaseOrder, sCurrUnit);
                // After currency and price type are converted, every position below PosType 4 gets
                // its price refreshed for the new supplier.
                gbChangePriceType(oClientInfo, PurchaseOrder, DataTypeFunctions.glCInt(bPriceType));

                foreach (PurchaseOrderPos oPos in PurchaseOrder.Positions)
                {
                    if (oPos.oMember.get_lProp("PosType", 0) < 4)
                        PurchaseOrderPosMethods.gbRefreshProductPrice(oClientInfo, PurchaseOrder, oPos);
                }
            }

            else
            {
                // No new Conditions

                // Copy Paymentconditions
                if (bPaymentSrc)
                {
                    // Payments are rebuilt from the source list: each is initialized from its
                    // condition and the listed fields are copied over.
                    PurchaseOrder.Payments.bClear();

                    foreach (PurchaseOrderPayment oOldCondition in cPayment1)
                    {
                        var oPayment = new PurchaseOrderPayment();
                        oPayment.gbSetPaymentCondition(oClientInfo, oOldCondition.oMember.get_lProp("PaymentCondition"));
                        oPayment.oMember.set_Prop("CollectionType", oOldCondition.oMember.get_sProp("CollectionType", ""));
                        oPayment.oMember.set_Prop("CashDiscountPercent1", oOldCondition.oMember.get_cProp("CashDiscountPercent1", decimal.Zero));
                        oPayment.oMember.set_Prop("CashDiscountPercent2", oOldCondition.oMember.get_cProp("CashDiscountPercent2", decimal.Zero));
                        oPayment.oMember.set_Prop("CashDiscountDuration1", oOldCondition.oMember.get_lProp("CashDiscountDuration1", 0));
                        oPayment.oMember.set_Prop("CashDiscountDuration2", oOldCondition.oMember.get_lProp("CashDiscountDuration2", 0));
                        oPayment.oMember.set_Prop("PaymentTarget", oOldCondition.oMember.get_lProp("PaymentTarget", 0));
                        oPayment.oMember.set_Prop("ValutaDate", oOldCondition.oMember.get_dtProp("ValutaDate", new DateTime(0L)));
                        oPayment.oMember.set_Prop("IsDefault", oOldCondition.oMember.get_lProp("IsDefault", 0));
                        oPayment.oMember.set_Prop("PaymentSum", oOldCondition.oMember.get_cProp("PaymentSum", decimal.Zero));
                        oPayment.oMember.set_Prop("IsFixedDate", oOldCondition.oMember.get_lProp("IsFixedDate", 0));
                        oPayment.oMember.set_Prop("PaymentAccountID", oOldCondition.oMember.get_lProp("PaymentAccountID", 0));

                        PurchaseOrder.Payments.bAdd(oPayment, -1);
                    }
                }

                // No Copy of paymentconditions
                else
                {
                    // Set paymentcondition of the source
                    gbSetPayment(oClientInfo, PurchaseOrder, lPaymentCondition);
                }

                // Copy old Creditcard-Data, if existent, to new CreditcardData
                if (bCC)
                {
                    // Credit card data goes to the first credit card payment of the new order;
                    // when the source had none, dPayment1 is empty and its defaults are passed.
                    foreach (PurchaseOrderPayment oPayment in PurchaseOrder.Payments)
                    {
                        if (oPayment.bCreditCard(oClientInfo))
                        {
                            oPayment.gbSetCreditCard(oClientInfo, dPayment1.get_sProp("CreditCard"), dPayment1.get_sProp("CreditCardNumber"), dPayment1.get_lProp("CreditCardValidTo"), dPayment1.get_sProp("CreditCardPermission"), dPayment1.get_sProp("CreditCardHolder"));
                            break;
                        }
                    }
                }
            }

            if (bChangeSupplier)
            {
                // Reset purchase numbers when supplier changes
                foreach (PurchaseOrderPos oPos in PurchaseOrder.Positions)
                {
                    // When the supplier changes, each product's purchase number is read for the
                    // new supplier, or set empty when no link exists.
                    if (oPos.oMember.get_lProp("PosType", 0) < 4)
                        oPos.oMember.set_Prop("PurchaseNumber", DataMethods.gsGetDBValue(oClientInfo, "ProductPurchaseNumber", "tdProductSuppliers", "ProductID=" + oPos.oMember.get_lProp("ProductID") + " AND SupplierID=" + lSupplierID, "", SysEnums.wfEnumDataSources.wfDataSourceDefault));
                }
            }

            // The copy is dated to the client booking date, and the main reference number is
            // cleared.
            PurchaseOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
            PurchaseOrder.oMember.set_Prop("BookingDate", oClientInfo.oClientProperties.dtBookingDate);

            PurchaseOrder.oMember.set_Prop("MainReferenceNumber", "");

            // With PurchaseOrderCopy_NoDeliveryDates, header and positions get the booking date
            // and their confirmation data is removed.
            if (bDeliveryDateSrc)
            {
                PurchaseOrder.oMember.set_Prop("DeliveryDate", oClientInfo.oClientProperties.dtBookingDate);
                PurchaseOrder.oMember.gbRemoveProperty("DeliveryDateConfirmation");

                foreach (PurchaseOrderPos oPos in PurchaseOrder.Positions)
                {
                    PurchaseOrderPosMethods.gbSetDeliveryDate(oClientInfo, PurchaseOrder, oPos, oClientInfo.oClientProperties.dtBookingDate);
                    oPos.oMember.gbRemoveProperty("DeliveryDateConfirmationText");
                    oPos.oMember.gbRemoveProperty("DeliveryRequestDate");
                    oPos.oMember.set_Prop("DeliveryDateConfirmed", 0);
                }
            }

            //##########################
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrderCopy_NoMemoText", false, 0, 0))
            {
                PurchaseOrder.oMember.set_Prop("MemoText", "");
            }


            //##########################
            // Taxation setzen, Tax und Werte werden neu berechnet
            gbChangeTaxation(oClientInfo, PurchaseOrder, PurchaseOrder.oMember.get_lProp("Taxation", 0), PurchaseOrder.oMember.get_sProp("TaxEUCountry", ""));


            // Taxation and EU country come from the supplier via gbSetSupplier, so the call above
            // refreshes every position's tax for them. The order is then handed to the Copy_Save
            // before-event, which can still veto.
            oPar.set_Prop("PurchaseOrder", PurchaseOrder);

            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "Copy_Save", "", oPar, ref sError))
            {
                oClientInfo.oErrors.bAdd(0, sError, "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            // And save
            int lOrderReturn = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, PurchaseOrder, bSaveFinal);
            // 0 means the save failed, and the reason is in the order's Message property.
            if (lOrderReturn == 0)
                oClientInfo.oErrors.bAdd(0, PurchaseOrder.oMember.get_sProp("Message", ""), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);

            if (lOrderReturn != 0)
            {
                // With PurchaseOrderCopy_Documents, links of TypeID 12 are copied from the source
                // to the new order, skipping links that already exist.
                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseOrderCopy_Documents", false, 0, 0))
                {
                    FastRecordset frsDoc = DataMethods.gfrsGetFastRecordset(oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=" + lOrderID + " AND TypeID=12", "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                    while (!frsDoc.EOF)
                    {
                        if (!DataMethods.gbDBExists(oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=" + lOrderReturn + " AND TypeID=12 AND DocumentID=" + frsDoc[0].lValue, SysEnums.wfEnumDataSources.wfDataSourceDefault))
                            DataMethods2.glDBExecute(oClientInfo, " INSERT INTO tdDocumentReferences(DocumentID,ReferenceID,TypeID) VALUES(" + frsDoc[0].lValue + "," + lOrderReturn + ",12)");

                        frsDoc.MoveNext();
                    }
                }
            }

            // Raised after every save attempt that was not vetoed, with NewOrderID 0 when saving
            // failed.
            var par_CopyCompleted = new DynamicObject();
            par_CopyCompleted.set_Prop("SrcOrderID", lOrderID);
            par_CopyCompleted.set_Prop("NewOrderID", lOrderReturn);
            par_CopyCompleted.set_Prop("NewOrder", PurchaseOrder);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "Copy", "", par_CopyCompleted);

            return lOrderReturn;
        }

        // Refresh prices of an order
        public static bool gbRefreshPrices(ClientInfo oClientInfo, int lOrderID)
        {
            // Reloads prices of all PosType 1 positions, clears their manual flag and saves the
            // order as not final; returns false only when loading fails, and the save result is
            // not checked.
            PurchaseOrder PurchaseOrder = new PurchaseOrder();

            if (!PurchaseOrder.gbLoad(oClientInfo, lOrderID, false))
                return false;

            foreach (PurchaseOrderPos oPos in PurchaseOrder.Positions)
            {
                if (oPos.oMember.get_lProp("PosType") == 1) // Produkt
                {
                    PurchaseOrderPosMethods.gbRefreshProductPrice(oClientInfo, PurchaseOrder, oPos);
                    oPos.oMember.set_Prop("PriceManual", 0);
                }
            }

            var opar = new DynamicObject();
            opar.set_Prop("PurchaseOrder", PurchaseOrder);
            // Handlers can adjust the order before it is saved.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrder", "RefreshPrices", "", opar);

            PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, PurchaseOrder, false);
            return true;
        }

        // Refresh variants of an order
        public static bool gbRefreshVariants(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            // Runs only when edition WWS2 or WWS4 is present, refreshing the variant flags of
            // non-deleted positions of type 1 or 2; always returns true.
            if (Editions.gbCheckDBEditions(oClientInfo, "WWS2") || Editions.gbCheckDBEditions(oClientInfo, "WWS4"))
            {
                foreach (PurchaseOrderPos oPos in oOrder.Positions)
                {
                    if ((oPos.oMember.get_lProp("PosType") == 1 || oPos.oMember.get_lProp("PosType") == 2) && !oPos.oMember.get_bProp("PosDeleted"))
                        gbRefreshPosVariants(oClientInfo, oOrder, oPos);
                }
            }

            return true;
        }

        /// <summary>
        /// Sets HasVariants, HasMainVariants and HasSerialNumbers from the product's variant info
        /// as 0/1 integers; it does nothing outside those editions or for other position types, and
        /// always returns true.
        /// </summary>
        public static bool gbRefreshPosVariants(ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos)
        {
            bool bIsVariantProduct = false;
            bool bHasVariants = false;
            bool bHasSNs = false;

            if (Editions.gbCheckDBEditions(oClientInfo, "WWS2") || Editions.gbCheckDBEditions(oClientInfo, "WWS4"))
            {
                if (oPos.oMember.get_lProp("PosType") == 1 || oPos.oMember.get_lProp("PosType") == 2)
                {
                    PurchaseOrderPosTools.gbGetProductVariantInfo(oClientInfo, oPos.oMember.get_lProp("ProductID"), ref bIsVariantProduct, ref bHasVariants, ref bHasSNs);
                    oPos.oMember.set_Prop("HasVariants", DataTypeFunctions.glCInt(bIsVariantProduct));
                    oPos.oMember.set_Prop("HasMainVariants", DataTypeFunctions.glCInt(bHasVariants));
                    oPos.oMember.set_Prop("HasSerialNumbers", DataTypeFunctions.glCInt(bHasSNs));
                }
            }

            return true;
        }

        /// <summary>
        /// Recomputes the weight of each non-deleted type 1 or 2 position and stores the total in
        /// kilograms as WeightSum; always returns true.
        /// </summary>
        public static bool gbRecalcOrderWeight(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            decimal cWeight;
            // Damit Material-Gewicht bei allen Positionen neu berechnet wird

            cWeight = decimal.Zero;
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (oPos.oMember.get_lProp("PosDeleted", 0) == 0)
                {
                    if (oPos.oMember.get_lProp("PosType", 0) == 1 || oPos.oMember.get_lProp("PosType", 0) == 2)
                    {
                        PurchaseOrderPosMethods.gbRecalcPosWeight(oClientInfo, oPos, oPurchaseOrder);
                        // Each position's weight is converted from its own WeightUnit, so
                        // positions in different units can be summed.
                        cWeight = cWeight + TalsaLor.Base.ProductUnits.WeightUnits.gcConvertToKg(oClientInfo, oPos.oMember.get_cProp("WeightS", decimal.Zero), oPos.oMember.get_sProp("WeightUnit", ""));
                    }
                }
            }
            oPurchaseOrder.oMember.set_Prop("WeightSum", cWeight);
            return true;
        }

        /// <summary>
        /// Loads the order, refreshes position weights and saves; returns false when loading,
        /// refreshing or saving fails.
        /// </summary>
        public static bool gbRefreshOrderWeight(ClientInfo oClientInfo, int lOrderID)
        {
            PurchaseOrder PurchaseOrder = new PurchaseOrder();

            if (!PurchaseOrder.gbLoad(oClientInfo, lOrderID, false))
                return false;

            if (!gbRefreshOrderWeight(oClientInfo, PurchaseOrder))
                return false;

            if (PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, PurchaseOrder, false) == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Only refreshes position weights; WeightSum is not set here, unlike gbRecalcOrderWeight.
        /// </summary>
        public static bool gbRefreshOrderWeight(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (oPos.oMember.get_lProp("PosDeleted", 0) == 0)
                {
                    if (oPos.oMember.get_lProp("PosType", 0) == 1 || oPos.oMember.get_lProp("PosType", 0) == 2)
                        PurchaseOrderPosMethods.gbRefreshPosWeight(oClientInfo, oPos);
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts by text value.
        /// </summary>
        public static bool gbSortPos(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, string sProperty)
        {
            return gbSortPos(oClientInfo, oPurchaseOrder, sProperty, false);
        }

        /// <summary>
        /// Sorts without date conversion.
        /// </summary>
        public static bool gbSortPos(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, string sProperty, bool bNumbers)
        {
            return gbSortPos(oClientInfo, oPurchaseOrder, sProperty, bNumbers, false);
        }

        /// <summary>
        /// Sorts positions by sProperty while keeping PosType 7 and 5 lines fixed as separators.
        /// Each separator gets its own group number between the groups around it, e.g. types 1, 1,
        /// 7, 1, 5, 1 get groups 0, 0, 1, 2, 3, 4. A selection sort then repeatedly moves the
        /// position with the lowest group, and within it the smallest value, into cNewPos, and
        /// finally appends them back. Returns false on any exception.
        /// </summary>
        public static bool gbSortPos(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, string sProperty, bool bNumbers, bool bDate)
        {

            try
            {

                Collection cNewPos = new Collection();
                PurchaseOrderPos oOldP;
                PurchaseOrderPos oP;
                object vk, vp;
                int lGroup, i;

                // Set group-IDs

                int lNumber = oPurchaseOrder.Positions.lCount() - 1;
                lGroup = 0;

                int ubound = lNumber;
                for (i = 0; i <= ubound; i++)
                {
                    oOldP = oPurchaseOrder.Positions[i];

                    // Deleted positions are grouped and sorted like all others.
                    if (oOldP.oMember.get_lProp("PosType", 0) == 7 || oOldP.oMember.get_lProp("PosType", 0) == 5)
                    {
                        lGroup++;
                        oOldP.oMember.set_Prop("tmpGroupValue", lGroup);
                        lGroup++;
                    }

                    else
                        oOldP.oMember.set_Prop("tmpGroupValue", lGroup);
                }

                while (!(lNumber < 0))
                {
                    // Each round starts with the first remaining position as the candidate.
                    i = 0;
                    oOldP = oPurchaseOrder.Positions[i];
                    vk = oOldP.oMember.get_vntProp(sProperty);
                    lGroup = oOldP.oMember.get_lProp("tmpGroupValue", 0);
                    if (DataTypeFunctions.IsDBNull(vk))
                        vk = "";

                    int ubound1 = lNumber;
                    for (int i1 = 1; i1 <= ubound1; i1++)
                    {
                        oP = oPurchaseOrder.Positions[i1];
                        vp = oP.oMember.get_vntProp(sProperty);
                        // NULL values compare as empty strings; bNumbers and bDate convert each
                        // compared value to a number or a date.
                        if (DataTypeFunctions.IsDBNull(vp))
                            vp = "";
                        if (bNumbers)
                            vp = DataTypeFunctions.gcCCur(vp);
                        if (bDate)
                            vp = DataTypeFunctions.gdtCDate(vp);

                        // Only strictly smaller values win within a group, so equal values keep
                        // their order; a position from a lower group always wins.
                        if ((DataTypeFunctions.glCompareValues(vp, vk) < 0 && oP.oMember.get_lProp("tmpGroupValue", 0) == lGroup) || oP.oMember.get_lProp("tmpGroupValue", 0) < lGroup)
                        {
                            oOldP = oP;
                            vk = vp;
                            lGroup = oP.oMember.get_lProp("tmpGroupValue", 0);
                            i = i1;
                        }

                    }
                    // The chosen position is removed from the order and queued, shrinking the
                    // search range by one.
                    lNumber--;
                    oPurchaseOrder.Positions.bRemove(i);
                    cNewPos.Add(oOldP);
                }
                // All positions are re-added in sorted order.
                foreach (PurchaseOrderPos oP1 in cNewPos)
                    oPurchaseOrder.Positions.bAdd(oP1);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Changes the supplier without keeping documents or refreshing texts.
        /// </summary>
        public static int glChangeOrderSupplier(ClientInfo oClientInfo, int lOrderID, int lSupplier, bool bChangeConditions, bool bSaveFinal)
        {
            return glChangeOrderSupplier(oClientInfo, lOrderID, lSupplier, bChangeConditions, bSaveFinal, false);
        }

        /// <summary>
        /// Changes the supplier without refreshing texts.
        /// </summary>
        public static int glChangeOrderSupplier(ClientInfo oClientInfo, int lOrderID, int lSupplier, bool bChangeConditions, bool bSaveFinal, bool bKeepDocuments)
        {
            return glChangeOrderSupplier(oClientInfo, lOrderID, lSupplier, bChangeConditions, bSaveFinal, bKeepDocuments, false);
        }

        /// <summary>
        /// Moves an order to another supplier inside one database transaction: the order is copied
        /// for the new supplier, the copy gets the old number, creation data and optionally the
        /// document links, and the old order is deleted. Returns the new order ID, or 0 after an
        /// error or rollback. Rejects ID 0, read-only orders and orders that have an external
        /// production order.
        /// </summary>
        public static int glChangeOrderSupplier(ClientInfo oClientInfo, int lOrderID, int lSupplier, bool bChangeConditions, bool bSaveFinal, bool bKeepDocuments, bool bRefreshOrderTexts)
        {
            string sErrorDetail = "";

            if (lOrderID == 0)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Kein gültiger Beleg angegeben"), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }
            // Check if order is read-only
            else if (PurchaseOrderInfo.gbGetOrderInfoReadOnly(oClientInfo, lOrderID, ref sErrorDetail))
            {
                oClientInfo.oErrors.bAdd(0, sErrorDetail, "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }
            else if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdExternalProductionOrders", "PurchaseOrderID=" + lOrderID, SysEnums.wfEnumDataSources.wfDataSourceDefault))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Für diese Bestellung existiert bereits ein Fremdfertigungsauftrag. Bitte löschen Sie diesen, bevor der Lieferant geändert werden kann."), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            int lReturn;
            string sOldOrderNumber;
            // Type, number, state and creation data are read before the copy, because the old
            // order is deleted later.
            Recordset oR = DataMethods.grsGetDBRecordset(oClientInfo, "OrderType,OrderNumber,OrderState,CreationDate,CreationUser", "tdPurchaseOrders", "OrderID=" + lOrderID, "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
            if (oR.EOF)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs"), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            int lOrderType = oR.get_Item("OrderType").lValue;
            sOldOrderNumber = oR.get_Item("OrderNumber").sValue;
            int lOrderStateOld = oR.get_Item("OrderState").lValue;

            // This check runs only after the order lookup.
            if (lSupplier == 0)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Kein gültiger Empfänger angegeben"), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            // Every failure after this point rolls back.
            if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Öffnen der Transaktion"), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }


            // Create new order to supplier
            lReturn = glCopyOrder(oClientInfo, lOrderID, lSupplier, lOrderType, bChangeConditions, false, bRefreshOrderTexts, bRefreshOrderTexts);
            // The copy is saved as not final inside the transaction, and the same flag refreshes
            // both position and order texts.
            if (lReturn == 0)
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return 0;
            }

            // Load new order
            var oOrder = new PurchaseOrder();
            if (!oOrder.gbLoad(oClientInfo, lReturn, false))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Neu-Initialisieren des Belegs"), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return 0;
            }

            // Keep the old order number
            oOrder.oMember.set_Prop("OrderNumber", sOldOrderNumber);

            oOrder.oMember.set_Prop("CreationDate", oR.get_Item("CreationDate").dtValue);
            oOrder.oMember.set_Prop("CreationUser", oR.get_Item("CreationUser").sValue);

            // Number and creation data are written both to the loaded object and directly to the
            // new order's table row.
            DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "OrderNumber=" + DataTools.gsStr2Sql(sOldOrderNumber) + " ,CreationDate=" + DataTools.gsDateTime2Sql(oR.get_Item("CreationDate").dtValue) + " ,CreationUser=" + DataTools.gsStr2Sql(oR.get_Item("CreationUser").sValue), "OrderID=" + lReturn);

            // Set reference number (if order already booked)
            if (lOrderStateOld > 0)
            {
                // When the old order's state is above 0, the new order references it by number.
                oOrder.oMember.set_Prop("MainReferenceNumber", sOldOrderNumber);
            }

            if (PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, bSaveFinal) == 0)
            {
                oClientInfo.oErrors.bAdd(0, oOrder.oMember.get_sProp("Message", ""), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return 0;
            }

            if (bKeepDocuments)
            {
                FastRecordset frsDoc = DataMethods.gfrsGetFastRecordset(oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=" + lOrderID + " AND TypeID=12", "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                while (!frsDoc.EOF)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=" + lReturn + " AND TypeID=12 AND DocumentID=" + frsDoc[0].lValue, SysEnums.wfEnumDataSources.wfDataSourceDefault))
                        DataMethods2.glDBExecute(oClientInfo, " INSERT INTO tdDocumentReferences(DocumentID,ReferenceID,TypeID) VALUES(" + frsDoc[0].lValue + "," + lReturn + ",12)");

                    frsDoc.MoveNext();
                }
            }

            // The old order is deleted only after the new one is saved.
            if (!PurchaseOrderMethodsT.gbDeletePurchaseOrder(oClientInfo, lOrderID))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return 0;
            }

            // A failed commit is followed by a rollback.
            if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Abschließen der Transaktion"), "", SysEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            return lReturn;
        }

        // Refresh product texts of an order
        public static bool gbRefreshProductText(ClientInfo oClientInfo, int lOrderID)
        {
            // Reloads product texts for positions below PosType 4 in the order language and saves
            // as not final; SalesOrderCopyForceResetTexts clears Name1, Name2 and PosText first.
            PurchaseOrder oPurchaseOrder = new PurchaseOrder();

            if (!oPurchaseOrder.gbLoad(oClientInfo, lOrderID, false))
                return false;

            bool bClearTexts = GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesOrderCopyForceResetTexts", false, 0, 0);
            int lPosType;
            string sLang = oPurchaseOrder.oMember.get_sProp("Language", "");

            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                lPosType = oPos.oMember.get_lProp("PosType", 0);
                if (lPosType < 4)
                {
                    if (bClearTexts)
                    {
                        oPos.oMember.set_Prop("Name1", "");
                        oPos.oMember.set_Prop("Name2", "");
                        oPos.oMember.set_Prop("PosText", "");
                    }

                    PurchaseOrderPosMethods.gbRefreshProductText(oClientInfo, oPos, oPurchaseOrder, sLang);
                }
            }

            PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false);
            return true;
        }

        // Refresh product attributes of all positions
        public static bool gbRefreshPosAttributes(ClientInfo oClientInfo, int lOrderID)
        {
            // Refreshes product attributes of non-deleted positions with a product and saves. Once
            // one refresh returns false, the && skips the remaining positions, but the order is
            // still saved and false is returned.
            PurchaseOrder oPurchaseOrder = new PurchaseOrder();

            if (!oPurchaseOrder.gbLoad(oClientInfo, lOrderID, false))
                return false;

            bool bResult = true;
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (!oPos.oMember.get_bProp("PosDeleted", false) && oPos.oMember.get_lProp("ProductID", 0) > 0)
                    bResult = bResult && PurchaseOrderPosMethods.gbRefreshProductAttributes(oClientInfo, oPurchaseOrder, oPos);
            }

            PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false);
            return bResult;
        }

        // Refresh product details of all positions
        public static bool gbRefreshPosProducts(ClientInfo oClientInfo, int lOrderID)
        {
            // Same pattern as the attribute refresh, using product details.
            PurchaseOrder oPurchaseOrder = new PurchaseOrder();

            if (!oPurchaseOrder.gbLoad(oClientInfo, lOrderID, false))
                return false;

            bool bResult = true;
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (!oPos.oMember.get_bProp("PosDeleted", false) && oPos.oMember.get_lProp("ProductID", 0) > 0)
                    bResult = bResult && PurchaseOrderPosMethods.gbRefreshProductDetails(oClientInfo, oPurchaseOrder, oPos);
            }

            PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false);
            return bResult;
        }

        /// <summary>
        /// Sets OrderState to 3 directly in the table, whatever the current state, and raises the
        /// after event with the order ID; always returns true.
        /// </summary>
        public static bool gbSetPrintedState(ClientInfo oClientInfo, int lOrderID)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "OrderState=3", "OrderID=" + lOrderID);

            var par2 = new DynamicObject();
            par2.set_Prop("OrderID", lOrderID);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderMethods", "SetPrintedState", "", par2);

            return true;
        }

        /// <summary>
        /// Applies the cost center and cost objective rules and stores lProjectID on the order; an
        /// unchanged project does nothing unless forced. Each general property selects the target:
        /// 1 the header, 2 the positions with a product, 3 both, 0 neither. With no project the
        /// values come from the supplier and products; with a project, the project's value is
        /// applied only when it is nonzero.
        /// </summary>
        public static bool gbSetProjectID(ClientInfo oClientInfo, PurchaseOrder oOrder, int lProjectID, bool bForceRefresh)
        {
            if (!bForceRefresh && oOrder.oMember.get_lProp("ProjectID", 0) == lProjectID)
            {
                return true;
            }
            int lSetCostCenter;
            lSetCostCenter = GeneralProperties.glGetGeneralProperty(oClientInfo, "Projects_CostCenterPurchaseOrders", null, 0, 0);
            if (lSetCostCenter > 0)
            {
                if (lProjectID == 0)
                {
                    if (lSetCostCenter == 1 || lSetCostCenter == 3)
                    {
                        int lSupplierCostCenter;
                        lSupplierCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdSuppliers", "SupplierID=" + oOrder.oMember.get_lProp("SupplierID", 0), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                        // The supplier cost center falls back to the division's; the cost
                        // objective below has no such fallback.
                        if (lSupplierCostCenter == 0)
                            lSupplierCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdDivisions", "DivisionID=" + oOrder.oMember.get_lProp("DivisionNr", 0), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                        oOrder.oMember.set_Prop("CostCenter", lSupplierCostCenter);
                    }
                    if (lSetCostCenter == 2 || lSetCostCenter == 3)
                    {
                        foreach (PurchaseOrderPos oPos in oOrder.Positions)
                        {
                            if (oPos.oMember.get_lProp("ProductID", 0) != 0)
                            {
                                int lProductCostCenter;
                                lProductCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdProducts", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                                oPos.oMember.set_Prop("CostCenter", lProductCostCenter);
                            }
                        }
                    }
                }
                else
                {
                    int lProjectCostCenter;
                    lProjectCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdProjects", "ProjectID=" + lProjectID, 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                    // A project with cost center 0 leaves the existing values unchanged.
                    if (lProjectCostCenter != 0)
                    {
                        if (lSetCostCenter == 1 || lSetCostCenter == 3)
                        {
                            oOrder.oMember.set_Prop("CostCenter", lProjectCostCenter);
                        }
                        if (lSetCostCenter == 2 || lSetCostCenter == 3)
                        {
                            foreach (PurchaseOrderPos oPos in oOrder.Positions)
                            {
                                if (oPos.oMember.get_lProp("ProductID", 0) != 0)
                                {
                                    oPos.oMember.set_Prop("CostCenter", lProjectCostCenter);
                                }
                            }
                        }
                    }
                }
            }

            // The same rules for the cost objective, selected by a second general property.
            lSetCostCenter = GeneralProperties.glGetGeneralProperty(oClientInfo, "Projects_CostObjectivePurchaseOrders", null, 0, 0);
            if (lSetCostCenter > 0)
            {
                if (lProjectID == 0)
                {
                    if (lSetCostCenter == 1 || lSetCostCenter == 3)
                    {
                        int lSupplierCostCenter;
                        lSupplierCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostObjective", "tdSuppliers", "SupplierID=" + oOrder.oMember.get_lProp("SupplierID", 0), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                        oOrder.oMember.set_Prop("CostObjective", lSupplierCostCenter);
                    }
                    if (lSetCostCenter == 2 || lSetCostCenter == 3)
                    {
                        foreach (PurchaseOrderPos oPos in oOrder.Positions)
                        {
                            if (oPos.oMember.get_lProp("ProductID", 0) != 0)
                            {
                                int lProductCostCenter;
                                lProductCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostObjective", "tdProducts", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0), 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                                oPos.oMember.set_Prop("CostObjective", lProductCostCenter);
                            }
                        }
                    }
                }
                else
                {
                    int lProjectCostCenter;
                    lProjectCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostObjective", "tdProjects", "ProjectID=" + lProjectID, 0, SysEnums.wfEnumDataSources.wfDataSourceDefault);
                    if (lProjectCostCenter != 0)
                    {
                        if (lSetCostCenter == 1 || lSetCostCenter == 3)
                        {
                            oOrder.oMember.set_Prop("CostObjective", lProjectCostCenter);
                        }
                        if (lSetCostCenter == 2 || lSetCostCenter == 3)
                        {
                            foreach (PurchaseOrderPos oPos in oOrder.Positions)
                            {
                                if (oPos.oMember.get_lProp("ProductID", 0) != 0)
                                {
                                    oPos.oMember.set_Prop("CostObjective", lProjectCostCenter);
                                }
                            }
                        }
                    }
                }
            }

            // ProjectID is stored after the rules have run, in the forced case too.
            oOrder.oMember.set_Prop("ProjectID", lProjectID);
            return true;
        }

        /// <summary>
        /// Reads and recomputes the net weight of each non-deleted type 1 or 2 position, sums them
        /// in kilograms into NetWeightSum and sets NetWeightSumCalc to -1.
        /// </summary>
        public static bool gbCalcOrderNetWeight(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            decimal cWeight;
            // Damit Material-Gewicht bei allen Positionen neu berechnet wird

            cWeight = decimal.Zero;
            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (oPos.oMember.get_lProp("PosDeleted", 0) == 0)
                {
                    if (oPos.oMember.get_lProp("PosType", 0) == 1 || oPos.oMember.get_lProp("PosType", 0) == 2)
                    {
                        PurchaseOrderPosMethods.gbReadPosNetWeight(oClientInfo, oPos);
                        PurchaseOrderPosMethods.gbRecalcPosNetWeight(oClientInfo, oPos);
                        cWeight = cWeight + TalsaLor.Base.ProductUnits.WeightUnits.gcConvertToKg(oClientInfo, oPos.oMember.get_cProp("NetWeightS", decimal.Zero), oPos.oMember.get_sProp("NetWeightUnit", ""));
                    }
                }
            }
            oPurchaseOrder.oMember.set_Prop("NetWeightSum", cWeight);
            oPurchaseOrder.oMember.set_Prop("NetWeightSumCalc", -1);
            return true;
        }

        /// <summary>
        /// When PurchaseShowProductProducts is on, adds or updates the mandatory subproducts
        /// (relation type 5) of each non-deleted PosType 1 position not flagged
        /// NoMandatoryProducts. A product without such subproducts gets the flag, so later calls
        /// skip it; the first failing subproduct stops processing with false.
        /// </summary>
        public static bool gbSetProductProductsMandatory(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder)
        {
            if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchaseShowProductProducts", false, 0, 0))
                return true;

            foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions)
            {
                if (!oPos.oMember.get_bProp("PosDeleted", false) && oPos.oMember.get_lProp("PosType", 0) == 1)
                {
                    if (!oPos.oMember.get_bProp("NoMandatoryProducts", false))
                    {
                        // Subproducts are read in descending product number order.
                        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "pp.SubProductID, pp.Quantity, pp.Unit, pp.IsQuantityFixed, pp.IsInternal", "tdProductProducts pp INNER JOIN tdProducts p ON p.ProductID = pp.SubProductID", "pp.MainProductID=" + oPos.oMember.get_lProp("ProductID", 0) + " AND pp.RelationType=5", "", "p.ProductNumber DESC", SysEnums.wfEnumDataSources.wfDataSourceDefault);
                        if (rs.EOF)
                            oPos.oMember.set_Prop("NoMandatoryProducts", true);
                        else
                        {
                            while (!rs.EOF)
                            {
                                if (!gbSetProductProductMandatory(oClientInfo, oPurchaseOrder, oPos, rs.get_Item("SubProductID").lValue, rs.get_Item("Quantity").cValue, rs.get_Item("Unit").sValue, rs.get_Item("IsQuantityFixed").bValue, rs.get_Item("IsInternal").bValue))
                                    return false;

                                rs.MoveNext();
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Makes sure the subproduct lMandatoryProduct appears linked below oMainPos with the right
        /// quantity. It first updates a position already linked through LinkedRefPosID, then adopts
        /// a matching unlinked position in the run right after the main position, and otherwise
        /// inserts a new sub-numbered position. Every path recalculates the whole order once.
        /// </summary>
        public static bool gbSetProductProductMandatory(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oMainPos, int lMandatoryProduct, decimal cQuantity, string sUnit, bool bQuantityFixed, bool bInternal)
        {
            // A non-fixed quantity is per main unit: 2 per piece with a main quantity of 5 gives
            // 10.
            if (!bQuantityFixed)
                cQuantity = cQuantity * oMainPos.oMember.get_cProp("Quantity", decimal.Zero);

            var par2 = new DynamicObject();

            // The main position needs an OrderPosID for the links, so an unsaved one gets the next
            // record ID. lMainPosID was read before that, so for a new position it is 0 and the
            // linked search below is skipped.
            int lMainPosID = oMainPos.oMember.get_lProp("OrderPosID", 0);
            if (oMainPos.oMember.get_lProp("OrderPosID", 0) == 0)
                oMainPos.oMember.set_Prop("OrderPosID", RecordID.glGetNextRecordID(oClientInfo, "tdPurchaseOrderPos"));
            if(lMainPosID > 0)
            {
                foreach (PurchaseOrderPos oExistingPos in oPurchaseOrder.Positions)
                {
                    // A linked, non-deleted position for the same product is updated in place.
                    if(lMainPosID == oExistingPos.oMember.get_lProp("LinkedRefPosID", 0) && lMandatoryProduct == oExistingPos.oMember.get_lProp("ProductID", 0) && !oExistingPos.oMember.get_bProp("PosDeleted", false))
                    {
                        oExistingPos.oMember.set_Prop("BaseQuantity", cQuantity);
                        oExistingPos.oMember.set_Prop("Quantity", cQuantity);
                        if (!oExistingPos.oMember.get_bProp("PriceManual", false))
                            PurchaseOrderPosMethods.gbRefreshProductPrice(oClientInfo, oPurchaseOrder, oExistingPos);
                        par2 = new DynamicObject();
                        par2.set_Prop("Order", oPurchaseOrder);
                        par2.set_Prop("Pos", oExistingPos);
                        par2.set_Prop("MainPos", oMainPos);
                        SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderMethods", "SetProductProductMandatory1", "", par2);
                        gbRecalcOrder(oClientInfo, oPurchaseOrder);
                        return true;
                    }
                }
            }
            // Read again, so adoption and insertion link to the possibly new ID.
            lMainPosID = oMainPos.oMember.get_lProp("OrderPosID", 0);
            // Ends as one more than the number of positions before the main one, and is used as
            // the insertion index.
            int iLfdProductProductNr = 1;

            //Loop through complete list one time to look how many existing positions are before this position
            var lstMandatoryProduct = new System.Collections.Generic.List<int>();
            // All mandatory subproducts of the main product, used to recognise the run of
            // subproduct positions after it.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "SubProductID, Quantity, Unit", "tdProductProducts", "MainProductID=" + oMainPos.oMember.get_lProp("ProductID", 0) + " AND RelationType=5", "", "", SysEnums.wfEnumDataSources.wfDataSourceDefault);
            while(!rs.EOF)
            {
                lstMandatoryProduct.Add(rs.get_Item("SubProductID").lValue);
                rs.MoveNext();
            }
            int iPositions = lstMandatoryProduct.Count;
            bool bPosAfter = false;
            foreach(PurchaseOrderPos pos in oPurchaseOrder.Positions)
            {
                if(pos == oMainPos)
                {
                    bPosAfter = true;
                }
                if(!bPosAfter)
                {
                    iLfdProductProductNr++;
                    continue;
                }
                if(pos == oMainPos)
                {
                    continue;
                }
                // Within that run, the first non-deleted position of this product is adopted and
                // linked.
                if(lMandatoryProduct == pos.oMember.get_lProp("ProductID", 0) && !pos.oMember.get_bProp("PosDeleted", false))
                {
                    pos.oMember.set_Prop("BaseQuantity", cQuantity);
                    pos.oMember.set_Prop("Quantity", cQuantity);
                    pos.oMember.set_Prop("LinkedRefPosID", lMainPosID);
                    if (!pos.oMember.get_bProp("PriceManual", false))
                        PurchaseOrderPosMethods.gbRefreshProductPrice(oClientInfo, oPurchaseOrder, pos);
                    par2 = new DynamicObject();
                    par2.set_Prop("Order", oPurchaseOrder);
                    par2.set_Prop("Pos", pos);
                    par2.set_Prop("MainPos", oMainPos);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderMethods", "SetProductProductMandatory1", "", par2);
                    gbRecalcOrder(oClientInfo, oPurchaseOrder);
                    return true;
                }
                else if(pos.oMember.get_lProp("ProductID", 0) != 0 && !lstMandatoryProduct.Contains(pos.oMember.get_lProp("ProductID", 0)))
                {
                    // The first position whose product is outside the list ends the run; positions
                    // without a product do not.
                    break;
                }
            }

            // iPositions becomes the number of mandatory subproducts minus the non-deleted list
            // positions directly after the main one; with 3 subproducts and 1 present it is 2,
            // giving a number like "4.2" under main position "4".
            bPosAfter = false;
            foreach(PurchaseOrderPos pos in oPurchaseOrder.Positions)
            {
                if(pos == oMainPos) bPosAfter = true;
                if(!bPosAfter) continue;
                if(pos == oMainPos) continue;
                if(pos.oMember.get_bProp("PosDeleted", false)) continue;
                // Unlike the loop above, a position without a product also ends this count, as
                // long as 0 is not in the list.
                if(!lstMandatoryProduct.Contains(pos.oMember.get_lProp("ProductID", 0)))
                {
                    break;
                }
                iPositions--;
            }

            //no position with this mand.article found
            var oNewPos = new PurchaseOrderPos();
            oNewPos.gbNew(oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct);
            PurchaseOrderPosMethods.gbSetProduct(oClientInfo, oPurchaseOrder, oNewPos, lMandatoryProduct, true);
            oNewPos.oMember.set_Prop("BaseQuantity", cQuantity);
            oNewPos.oMember.set_Prop("Quantity", cQuantity);
            oNewPos.oMember.set_Prop("IsInternalPos", bInternal);
            oNewPos.oMember.set_Prop("PosNumber", oMainPos.oMember.get_sProp("PosNumber", "") + "." + iPositions.ToString());
            // Bit 16 makes gbRenumberPos number the new position under the main position's number.
            oNewPos.oMember.set_Prop("PositionFlags", 16); //line break
            oNewPos.oMember.set_Prop("LinkedRefPosID", lMainPosID);
            if (!string.IsNullOrEmpty(sUnit))
                PurchaseOrderPosMethods.gbSetProductUnit(oClientInfo, oPurchaseOrder, oNewPos, sUnit);
            // Inserted at the index counted above.
            oPurchaseOrder.Positions.bAdd(oNewPos, iLfdProductProductNr);
            par2 = new DynamicObject();
            par2.set_Prop("Order", oPurchaseOrder);
            par2.set_Prop("Pos", oNewPos);
            par2.set_Prop("MainPos", oMainPos);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderMethods", "SetProductProductMandatory2", "", par2);
            gbRecalcOrder(oClientInfo, oPurchaseOrder);
            return true;
        }
    }
}
