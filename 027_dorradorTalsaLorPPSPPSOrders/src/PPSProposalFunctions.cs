/*
 * Keeps the quantities of production planning proposals in tdPPSProposals up to date. It can
 * create a proposal and, depending on the PPS configuration, turn it straight into a PPS order,
 * and it links proposals to planning rows. It also changes a proposal's quantity, variant or
 * project, creates purchase orders for it, closes or deletes it, and merges several proposals into
 * one. All methods share state only through the database: the Quantity, QuantityPPSOrder,
 * QuantityPurchaseOrder and IsClosed columns of a proposal, plus tdPPSProposalOrders link rows
 * that record how much went into each PPS order or purchase order. Every caller-supplied ID list
 * passes through gsGetIDList before it is put into an IN clause. Most methods report problems by
 * adding a translated message to oClientInfo.oErrors and returning 0 or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.Sys.Main;
using dorrador.TalsaLor.PPS.PPSEnums;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.TalsaLor.Purchase.Orders.PublicEnums;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.TalsaLor.Base.ProductUnits;


namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Stateless collection of static helpers; every method takes the ClientInfo that carries the
    /// data connection, the current user and the error list.
    /// </summary>
    public class PPSProposalFunctions
    {
        /// <summary>
        /// Gibt die noch offenen Mengen an PPS Dispos für ein Produkt/Variante zurück, die noch nicht bestellt oder gefertigt wurden.
        /// Hier reicht ein sehr simpler SQL Abfrage, da hier keine Menge in den Dispos liegen kann, die schon bestellt oder gefertigt wurden.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lProductID"></param>
        /// <param name="lVariantID"></param>
        /// <returns></returns>
        public static decimal gcGetOpenPPSProposalQuantity(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            // Division 0 means no division filter, so this sums open proposals for the product and
            // variant across all divisions.
            return gcGetOpenPPSProposalQuantity(oClientInfo, lProductID, lVariantID, 0);
        }

        /// <summary>
        /// Adds two figures. The first is the unprocessed rest of every open proposal, which is
        /// Quantity minus QuantityPPSOrder minus QuantityPurchaseOrder. The second is the
        /// outstanding State1-State2 of open, non-temporary PPS orders. Example: a proposal of 10
        /// with 4 already in a PPS order gives 6; an order with State1 5 and State2 2 adds 3, so
        /// the result is 9. The division number only narrows the proposal sum, because the PPS
        /// order query has no DivisionNr condition.
        /// </summary>
        public static decimal gcGetOpenPPSProposalQuantity(ClientInfo oClientInfo, int lProductID, int lVariantID, int lDivisionNr)
        {
            decimal cRetValue;
            string sWhere;

            // DivisionNr is added as a parameter even when it is 0 and the where clause does not
            // reference it.
            QueryParams Params = new QueryParams();
            Params.AddParamLong("ProductID", lProductID);
            Params.AddParamLong("VariantID", lVariantID);
            Params.AddParamLong("DivisionNr", lDivisionNr);

            // IsClosed=0 keeps closed proposals out of the sum.
            sWhere = "ProductID=@ProductID AND VariantID=@VariantID AND IsClosed=0";
            if(lDivisionNr != 0) sWhere += " AND DivisionNr=@DivisionNr";

            // ISNULL treats a missing processed quantity as zero, so a proposal that was never
            // processed contributes its full Quantity; 0 is passed as the fallback value.
            cRetValue = DataMethods.gcGetDBValuePQ(oClientInfo, "sum(Quantity - ISNULL(QuantityPPSOrder,0) - ISNULL(QuantityPurchaseOrder,0))", "tdPPSProposals", sWhere, Params, 0, wfEnumDataSources.wfDataSourceClient);

            //////////////////////////////////////////////////
            // Jetzt die Anzahl an bereits angelegten Aufträgen dazurechnen
            decimal cPPSOrders = DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(State1-State2)", "tdPPSOrders po " +
                                                                    "INNER JOIN tdPPSOrderStates pos ON po.PPSOrderID=pos.PPSOrderID", "po.ProductID=@ProductID AND po.VariantID=@VariantID " +
                                                                    "AND po.IsClosed=0 AND pos.State1>0 AND IsTemporary=0", Params, 0, wfEnumDataSources.wfDataSourceClient);

            // Only a positive PPS order total is added; a zero or negative sum leaves the proposal
            // figure unchanged.
            if (cPPSOrders > 0) cRetValue += cPPSOrders;
            ////////////////////////////////////////////////////

            return cRetValue;
        }

        /// <summary>
        /// Legt eine PPS Dispo zu einem Produkt an. Ist diese Funktion direkt aufgerufen führt sie nur das normale Anlegen einer Dispo durch.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lProductID"></param>
        /// <param name="lVariantID"></param>
        /// <param name="cQuantity"></param>
        /// <returns></returns>
        public static int glCreatePPSProposal(ClientInfo oClientInfo, int lProductID, int lVariantID, decimal cBaseQuantity)
        {
            // Passes an empty unit and no extra parameters, so the given quantity is stored as
            // both Quantity and BaseQuantity and the unit comes from the product's BaseUnit.
            return glCreatePPSProposal(oClientInfo, lProductID, lVariantID, cBaseQuantity, "", null);
        }

        /// <summary>
        /// Legt eine PPS Dispo zu einem Produkt an. Ist diese Funktion direkt aufgerufen führt sie nur das normale Anlegen einer Dispo durch.
        /// Menge und Einheit werden aus ArtikelListrendaten entnommen.
        /// </summary>
        /// <returns></returns>
        public static int glCreatePPSProposal(ClientInfo oClientInfo, int lProductID, int lVariantID, decimal cQuantity, string sUnit, DynamicObject oAddParams)
        {
            // Fills the proposal from product master data, converts the quantity to the base unit
            // when a unit is given, and resolves the PPS configuration. It then copies the extra
            // parameters onto the record, inserts it, and may create a PPS order straight away.
            // Any exception ends in a return of 0 without an error message.
            try
            {
                PPSProposal oPPSProposal = new PPSProposal();
                Recordset rsRecordSet;
                decimal cBaseQuantity = 0.0M;
                // A null parameter object is replaced so that the later bPropExists call and the
                // foreach over it work.
                if (oAddParams == null) oAddParams = new DynamicObject();

                oPPSProposal.oMember.set_Prop("ProductID", lProductID);
                oPPSProposal.oMember.set_Prop("VariantID", lVariantID);

                // Reads the product's base unit and main supplier; when the product row is
                // missing, Unit and SupplierID stay unset on the proposal.
                rsRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "BaseUnit,MainSupplier", "tdProducts", "ProductID=" + lProductID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);

                if (!rsRecordSet.EOF)
                {
                    oPPSProposal.oMember.set_Prop("Unit", rsRecordSet["BaseUnit"].sValue);
                    oPPSProposal.oMember.set_Prop("SupplierID", rsRecordSet["MainSupplier"].lValue);
                }

                // Both quantities start as the passed quantity; BaseQuantity is overwritten below
                // only when an explicit unit is given.
                oPPSProposal.oMember.set_Prop("BaseQuantity", cQuantity);
                oPPSProposal.oMember.set_Prop("Quantity", cQuantity);

                if (sUnit.bIsNotNullOrEmpty())
                {
                    oPPSProposal.oMember.set_Prop("Unit", sUnit);
                    // The return value of the conversion is not checked; BaseQuantity takes
                    // whatever cBaseQuantity holds afterwards, and that variable starts at 0.
                    ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, sUnit, lProductID, ref cBaseQuantity);
                    oPPSProposal.oMember.set_Prop("BaseQuantity", cBaseQuantity);
                }

                // PPS Einstellungen holen
                int lRequestPurchaseOrder = 0;
                int lComponentID = PPSOrderFunctions.glGetComponentID(oClientInfo, lProductID, lVariantID, 0);

                if (lComponentID != 0)
                {
                    int lPPSOrderConfigID = 0;

                    // A caller-supplied PPSOrderConfigID wins over the component and division
                    // templates.
                    if (oAddParams.bPropExists("PPSOrderConfigID"))
                    {
                        lPPSOrderConfigID = oAddParams.get_lProp("PPSOrderConfigID", 0);
                    }
                    else
                    {
                        // Fallback order: first the component's PPSConfigTemplateID, then the
                        // template of the current client's division, and 0 when neither is set.
                        lPPSOrderConfigID = DataMethods.glGetDBValue(oClientInfo, "PPSConfigTemplateID", "tdComponents", "ComponentID=" + lComponentID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                        // Wenn keine Konfig am Component hinterlegt ist, dann die Divisions-Konfig holen
                        if (lPPSOrderConfigID == 0) lPPSOrderConfigID = DataMethods.glGetDBValuePQ(oClientInfo, "PPSOrderConfigTemplateID", "tdDivisions", "DivisionID=@DivisionNr", new QueryParams("DivisionNr", oClientInfo.oClientProperties.lDivisionNr), 0, wfEnumDataSources.wfDataSourceClient);
                        // Written back into oAddParams so the copy loop below also stores the
                        // resolved config ID on the proposal.
                        oAddParams.set_Prop("PPSOrderConfigID", lPPSOrderConfigID);
                    }
                    // The value of PPSOrderPurchaseProposalCreateDirect in the resolved
                    // configuration decides whether a PPS order is created straight from this
                    // proposal.
                    lRequestPurchaseOrder = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderPurchaseProposalCreateDirect", 0, lPPSOrderConfigID);
                }

                // Runs after all defaults are set, so any entry in oAddParams overrides ProductID,
                // Unit, the quantities or SupplierID on the new proposal.
                foreach (DynamicObjectProperty oPPSProperty in oAddParams) oPPSProposal.oMember.set_Prop(oPPSProperty.sName, oPPSProperty.vntValue);

                // Nothing further happens when the insert fails; 0 means no proposal was created.
                if(!oPPSProposal.bInsert(oClientInfo)) return 0;

                // The ID is only known after bInsert, and everything below refers to it.
                int lRetValue = oPPSProposal.oMember.get_lProp("PPSProposalID", 0);

                // In either direct-creation mode, a product that has any row in tdProductSuppliers
                // gets lRequestPurchaseOrder reset to 0. Example: mode DirectPurchase plus one
                // supplier row means no PPS order is created and only the proposal remains.
                if (lRequestPurchaseOrder == (int)PPSEnums.wfEnumPPSProperty.E_OrderPurchaseProposalCreateDirect ||
                    lRequestPurchaseOrder == (int)PPSEnums.wfEnumPPSProperty.E_OrderPurchaseProposalCreateDirectPurchase)
                {
                    if (DataMethods.gbDBExists(oClientInfo, "*", "tdProductSuppliers", "ProductID="+ lProductID.ToString(), wfEnumDataSources.wfDataSourceClient))
                        lRequestPurchaseOrder = 0;
                }

                // Only the two direct-creation values act; any other configuration value leaves
                // just the inserted proposal.
                switch ((wfEnumPPSProperty)lRequestPurchaseOrder)
                {
                    case wfEnumPPSProperty.E_OrderPurchaseProposalCreateDirect:
                    case wfEnumPPSProperty.E_OrderPurchaseProposalCreateDirectPurchase:
                        // Turns the just-inserted proposal into a PPS order; a result of 0 or less
                        // means no order was created.
                        int lOrderID = PPSOrderFunctions.glCreatePPSOrderFromProposal(oClientInfo, lRetValue);
                        // In DirectPurchase mode, a successful order has its Purchase state set to
                        // the passed quantity, not to the converted base quantity.
                        if (lOrderID > 0 && lRequestPurchaseOrder == (int)wfEnumPPSProperty.E_OrderPurchaseProposalCreateDirectPurchase) PPSOrderStateFunctions.gbSetOrderState(oClientInfo, lOrderID, (int)wfEnumPPSPosState.Purchase, cQuantity, true);

                        // Nehmen wir schon mal alle auf "IsDirectProposal" gesetzt
                        DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrders", "IsDirectProposal=-1", "PPSOrderID=" + lOrderID.ToString());

                        // Jetzt muss noch der Eintrag aus den Edit-Tabellen gelöscht werden.
                        DataMethods2.glDBDelete(oClientInfo, "tsTempPPSProposalEdit", "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND PPSProposalID=" + lRetValue.ToString());
                        // Whatever happened in the direct-creation branch, the method still
                        // returns the proposal ID.
                        break;
                }

                // A positive result is the new PPSProposalID.
                return lRetValue;
            }
            catch 
            {
                return 0;
            }
        }

        /// <summary>
        /// Legt die Referenzen für den neuen Fertigungsdispoeintrag an.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lProposalID"></param>
        /// <param name="sPlanningIDs"></param>
        /// <returns></returns>
        public static bool gbInsertReferences(ClientInfo oClientInfo, int lProposalID, string sPlanningIDs)
        {
            // Creates one reference row for each planning row in the list. If exactly one of those
            // rows has PlanningType 0, its OrderPosID and OrderPosID2 are also written onto the
            // proposal as SalesOrderPosID and SalesOrderPosCombID.
            try
            {
                // An empty list is treated as success with nothing to link.
                if (sPlanningIDs.bIsNullOrEmpty()) return true;

                // gsGetIDList accepts semicolons or commas and reduces each entry to an integer
                // before it reaches the IN clause.
                Recordset rsRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "PlanningType,OrderPosID", "tdProductPlanning", "PlanningID IN (" + gsGetIDList(sPlanningIDs) + ")", "", "", wfEnumDataSources.wfDataSourceClient);

                while (!rsRecordSet.EOF)
                {
                    PPSProposalReference oPPSProposalReference = new PPSProposalReference();
                    // PlanningType and OrderPosID are read as strings and stored as given.
                    oPPSProposalReference.oMember.set_Prop("PlanningType", rsRecordSet["PlanningType"].sValue);
                    oPPSProposalReference.oMember.set_Prop("OrderPosID", rsRecordSet["OrderPosID"].sValue);
                    oPPSProposalReference.oMember.set_Prop("PPSProposalID", lProposalID);

                    // Returns false at the first failed insert; this method opens no transaction
                    // of its own, so earlier reference inserts are not undone here.
                    if (!oPPSProposalReference.bInsert(oClientInfo)) return false;
                    rsRecordSet.MoveNext();
                }

                // Wenn nur ein Eintrag und der ist auch Kundenauftrag, dann OrderPos direkt am PPSProposal ablegen
                rsRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "OrderPosID,OrderPosID2", "tdProductPlanning", "PlanningType=" + "0" + 
                                                            " " + " AND PlanningID IN (" + gsGetIDList(sPlanningIDs) + ")", "", "", wfEnumDataSources.wfDataSourceClient);

                // Needs exactly one type-0 row. Example: two planning rows with one of type 0 copy
                // that row's IDs; two rows of type 0 copy nothing.
                if (!rsRecordSet.EOF && rsRecordSet.RecordCount == 1)
                {
                    // OrderPosID2 ends up in SalesOrderPosCombID.
                    string sVal = "SalesOrderPosID=" + rsRecordSet["OrderPosID"].lValue.ToString() + ", SalesOrderPosCombID=" + rsRecordSet["OrderPosID2"].lValue.ToString();
                    DataMethods2.glDBUpdate(oClientInfo, "tdPPSProposals", sVal, "PPSProposalID=" + lProposalID.ToString());
                }

                return true;
            }
            catch (Exception oException)
            {
                // Exceptions are reported with the translated prefix plus the exception message,
                // and the method returns false.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler beim Setzten der Referenzen für die Fertigungsdispo:") +
                                    oException.Message);
                return false;
            }
        }

        /// <summary>
        /// Ändert die Menge in einer PPS-Dispo.
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="lMaterialProposalID"></param>
        /// <param name="cQuantity"></param>
        /// <returns></returns>
        public static bool gbChangePPSProposalQuantity(ClientInfo oClientinfo, int lPPSProposalID, decimal cNewQuantity)
        {
            // Sets Quantity and BaseQuantity to the same value without unit conversion, but only
            // if the new value still covers what was already processed.
            PPSProposal oPPSProposal = new PPSProposal();

            try
            {
                if (!oPPSProposal.bLoad(oClientinfo, lPPSProposalID)) return false;

                // Example: with 3 in PPS orders and 2 in purchase orders, a new quantity of 4 is
                // rejected and 5 is accepted.
                if (cNewQuantity < oPPSProposal.oMember.get_cProp("QuantityPPSOrder", decimal.Zero) + oPPSProposal.oMember.get_cProp("QuantityPurchaseOrder", decimal.Zero))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Menge des Fertigungsdispoeintrages kann nicht geändert werden, da die weiterverarbeitete Menge größer als die neue Menge ist."));
                    return false;
                }

                oPPSProposal.oMember.set_Prop("BaseQuantity", cNewQuantity);
                oPPSProposal.oMember.set_Prop("Quantity", cNewQuantity);
                // A false save result is passed on without an additional message.
                if (!oPPSProposal.bSave(oClientinfo)) return false;
                return true;
            }
            catch (Exception oException)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unerwarteter Fehler beim Ändern der Menge des Fertigungsdispoeintrages:") + oException.Message);
                return false;
            }
        }

        /// <summary>
        /// Ändert die Variante in einer PPS-Dispo.
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="lMaterialProposalID"></param>
        /// <returns></returns>
        public static bool gbChangePPSProposalVariantID(ClientInfo oClientInfo, int lPPSProposalID, int lVariantID)
        {
            // Changes the variant only on a proposal that is still open and unprocessed.
            PPSProposal oPPSProposal = new PPSProposal();

            try
            {
                if (!oPPSProposal.bLoad(oClientInfo, lPPSProposalID)) return false;

                // An unchanged variant returns true before the checks, so it succeeds even for a
                // closed or processed proposal.
                if (oPPSProposal.oMember.get_lProp("VariantID", 0) == lVariantID) return true;

                // Any quantity already moved into a PPS order or a purchase order blocks the
                // change.
                if (oPPSProposal.oMember.get_cProp("QuantityPPSOrder", 0.0M) > decimal.Zero || oPPSProposal.oMember.get_cProp("QuantityPurchaseOrder", 0.0M) > decimal.Zero)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Fertigungsdisposition wurde schon weiterverarbeitet und kann daher nicht mehr geändert werden"));
                    return false;
                }

                // Closed proposals cannot change their variant.
                if (oPPSProposal.oMember.get_bProp("IsClosed", false))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Fertigungsdisposition wurde schon abgeschlossen und kann daher nicht mehr geändert werden"));
                    return false;
                }

                oPPSProposal.oMember.set_Prop("VariantID", lVariantID);
                
                // The variant is written through bSave; a failed save returns false.
                if (!oPPSProposal.bSave(oClientInfo)) return false;
                return true;
            }
            catch (Exception oException)
            {
                // The error text for this method is the same one used when changing the quantity.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler beim Ändern der Menge des Fertigungsdispoeintrages:") + oException.Message);
                return false;
            }
        }

        /// <summary>
        /// Ändert das Projekt der Fertigungsaufträge einer PPS-Dispo.
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="lPPSProposalID"></param>
        /// <param name="lNewProjectID"></param>
        /// <returns></returns>
        public static bool gbChangePPSProposalProjectID(ClientInfo oClientinfo, int lPPSProposalID, int lNewProjectID)
        {
            // Pushes a new ProjectID onto every PPS order linked to the proposal; the proposal
            // record itself is not changed.
            PPSProposal oPPSProposal = new PPSProposal();

            try
            {
                // A project ID of 0 is ignored and reported as success before the proposal is even
                // loaded.
                if(lNewProjectID == 0) return true;

                if (!oPPSProposal.bLoad(oClientinfo, lPPSProposalID)) return false;

                // Links with PPSOrderID 0 stand for purchase orders, as created by
                // glCreatePurchaseOrder, and are skipped.
                foreach (PPSProposalOrder oPropOrder in oPPSProposal.oOrders)
                {
                    if (oPropOrder.oMember.get_lProp("PPSOrderID", 0) != 0)
                    {
                        PPSOrder oOrder = new PPSOrder();
                        oOrder.bLoad(oClientinfo, oPropOrder.oMember.get_lProp("PPSOrderID", 0), true, false);

                        // Orders that already carry the project are not saved again.
                        if(oOrder.oMember.get_lProp("ProjectID", 0) == lNewProjectID) continue;

                        oOrder.oMember.set_Prop("ProjectID", lNewProjectID);
                        // Stops at the first failed save; orders saved before it keep the new
                        // project.
                        if (!oOrder.bSave(oClientinfo)) return false;
                    }
                }

                return true;
            }
            catch (Exception oException)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unerwarteter Fehler beim Ändern des Projektes des Fertigungsdispoeintrages:") + oException.Message);
                return false;
            }
        }

        /// <summary>
        /// Erstellt eine Bestellung für den angegebenen PPS Vorschlag.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPPSProposalID"></param>
        /// <returns></returns>
        public static int glCreatePurchaseOrder(ClientInfo oClientInfo, int lPPSProposalID)
        {
            // A sub quantity of 0 means: order the whole still-open rest of the proposal.
            return glCreatePurchaseOrder(oClientInfo, lPPSProposalID, 0);
        }

        /// <summary>
        /// Erstellt eine Bestellung für den angegebenen PPS Vorschlag.
        /// </summary>
        /// <returns></returns>
        public static int glCreatePurchaseOrder(ClientInfo oClientInfo, int lPPSProposalID, decimal cSubQuantity)
        {
            // Orders part or all of a proposal from its supplier. It reuses a purchase order
            // listed in the client values when one has the same supplier, and otherwise creates a
            // new order. It then adds one product position, optionally takes the price from a
            // blanket order, saves, records the link, and raises the proposal's
            // QuantityPurchaseOrder. Finally, the proposal may be closed automatically. The result
            // is the purchase OrderID, or 0 on any failure.
            try
            {
                PPSProposal oPPSProposal = new PPSProposal();
                int lProductID, lVariantID, lSupplierID;
                decimal cQuantity;
                string sUnit;

                if (!oPPSProposal.bLoad(oClientInfo, lPPSProposalID)) return (0);

                lProductID = oPPSProposal.oMember.get_lProp("ProductID", 0);
                lVariantID = oPPSProposal.oMember.get_lProp("VariantID", 0);

                // Example: Quantity 10 with 3 already purchased and 2 in PPS orders leaves 5 to
                // order.
                if (cSubQuantity == 0)
                {
                    // Menge bestimmen
                    cQuantity = oPPSProposal.oMember.get_cProp("Quantity", 0.0M) - oPPSProposal.oMember.get_cProp("QuantityPurchaseOrder", 0.0M) - oPPSProposal.oMember.get_cProp("QuantityPPSOrder", 0.0M);

                    // Only a negative rest triggers this message; a rest of exactly 0 falls
                    // through to the next check and its message.
                    if (cQuantity < 0)
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnte keine offene Menge ermittelt werden."));
                        return (0);
                    }
                }
                else cQuantity = cSubQuantity;

                // This check also catches a negative explicit sub quantity.
                if (cQuantity <= 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Geben Sie eine Bestellmenge an."));
                    return (0);
                }

                // Einheit bestimmen
                sUnit = oPPSProposal.oMember.get_sProp("Unit", "");

                // Vorschlagsart bespielhaft hier wegen Zeitersparnis hardcoded:
                lSupplierID = oPPSProposal.oMember.get_lProp("SupplierID", 0);

                // SupplierID on the proposal normally comes from the product's MainSupplier when
                // the proposal is created; without it no order can be made.
                if (lSupplierID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde kein Lieferant für die Anlage der Bestellung hinterlegt"));
                    return (0);
                }

                // Suchen, ob ein Beleg existiert, für das man die Mengen hinzufügen kann
                bool bUseExistingOrder = false;
                int lUseExistingOrderOrderID = 0;
                // This client value holds purchase order IDs to collect into; the first listed
                // order whose supplier matches is reused.
                string sPurchaseOrderIDs = ClientValues.gsGetClientValue(oClientInfo, "PPSProposal_PurchaseOrderIDs", "");

                if (sPurchaseOrderIDs.bIsNotNullOrEmpty())
                {
                    Recordset rsPosCount = DataMethods.grsGetDBRecordset(oClientInfo, "OrderID,SupplierID", "tdPurchaseOrders", "OrderID IN(" + gsGetIDList(sPurchaseOrderIDs) + ")", "", "", wfEnumDataSources.wfDataSourceClient);
                    while (!rsPosCount.EOF)
                    {
                        // Columns are read by position, following the select list: 0 is OrderID
                        // and 1 is SupplierID.
                        if (rsPosCount[1].lValue == lSupplierID)
                        {
                            bUseExistingOrder = true;
                            lUseExistingOrderOrderID = rsPosCount[0].lValue;
                            break;
                        }

                        rsPosCount.MoveNext();
                    }
                }

                PurchaseOrder oOrder = null;
                if (bUseExistingOrder)
                {
                    oOrder = new PurchaseOrder();
                    // If the chosen order cannot be loaded, a new order is created instead.
                    if (!oOrder.gbLoad(oClientInfo, lUseExistingOrderOrderID, false)) bUseExistingOrder = false;
                }

                // Creates a new purchase order for the proposal's supplier.
                if (!bUseExistingOrder) oOrder = PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, 2, "", lSupplierID, false);

                PurchaseOrderPos oPosition = new PurchaseOrderPos();
                // The new position is of the product type.
                oPosition.gbNew(oClientInfo, wfEnumPurchasePosTypes.wfPurchasePosTypeProduct);

                // The product is set before the unit.
                PurchaseOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oPosition, lProductID, true);
                PurchaseOrderPosMethods.gbSetProductUnit(oClientInfo, oOrder, oPosition, sUnit);

                // Both quantities are set to cQuantity, which is in the proposal's unit, before
                // the minimum order quantities are applied.
                oPosition.oMember.set_Prop("BaseQuantity", cQuantity);
                oPosition.oMember.set_Prop("Quantity", cQuantity);

                // Mindestbestellmengen korrigieren
                Purchase.Proposals.PurchaseOrders.gCorrectPosMinQuantities(oClientInfo, oOrder, oPosition);

                // The variant row copies the position's quantities after the minimum-quantity
                // correction, so both stay equal.
                if (lVariantID != 0)
                {
                    PurchaseOrderPosVar oVariant = new PurchaseOrderPosVar();
                    oVariant.oMember.set_Prop("VariantID", lVariantID);
                    oVariant.oMember.set_Prop("BaseQuantity", oPosition.oMember.get_cProp("BaseQuantity", 0.0M));
                    oVariant.oMember.set_Prop("Quantity", oPosition.oMember.get_cProp("Quantity", 0.0M));
                    oPosition.Variants.Add(oVariant, "", -1, -1);
                }

                int lBlanketOrderProductID = 0;

                // Open blanket orders come back as a semicolon-separated string; only the first
                // one is used.
                string sBlanketOrderIDs = Purchase.BlanketOrders.OrderFunctions.gsGetOpenBlanketOrders(oClientInfo, lProductID, lSupplierID);

                if (sBlanketOrderIDs.bIsNotNullOrEmpty())
                {
                    // glCInt turns the first entry into an integer; 0 skips the blanket order
                    // lookup.
                    int lBlanketOrderID = DataTypeFunctions.glCInt(StringFunctions.Split(sBlanketOrderIDs, ";")[0]);

                    // The product has to be on that blanket order; otherwise
                    // lBlanketOrderProductID stays 0 and no link is made after saving.
                    if (lBlanketOrderID != 0) lBlanketOrderProductID = DataMethods.glGetDBValue(oClientInfo, "BlanketOrderProductID", "tdBlanketPurchaseOrderProducts", "ProductID=" + lProductID.ToString() + " AND BlanketOrderID=" + lBlanketOrderID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

                    // Die letzten Preise aus einer Einkaufsrahmenbestellung übernehmen.
                    if (lBlanketOrderProductID != 0)
                    {
                        // UseNewPrice false means the price and discount of the blanket order's
                        // initial position are reused.
                        bool bUseNewPrice = DataMethods.gbGetDBValue(oClientInfo, "UseNewPrice", "tdBlanketPurchaseOrderProducts", "BlanketOrderProductID=" + lBlanketOrderProductID.ToString(), false, wfEnumDataSources.wfDataSourceClient);

                        if (!bUseNewPrice)
                        {
                            int lPurchaseOrderPosID = DataMethods.glGetDBValue(oClientInfo, "InitialPurchaseOrderPosID", "tdBlanketPurchaseOrderProducts", "BlanketOrderProductID=" + lBlanketOrderProductID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                            decimal cPrice = DataMethods.gcGetDBValue(oClientInfo, "Price", "tdPurchaseOrderPos", "OrderPosID=" + lPurchaseOrderPosID.ToString(), 0.0M, wfEnumDataSources.wfDataSourceClient);
                            decimal cDiscount = DataMethods.gcGetDBValue(oClientInfo, "Discount", "tdPurchaseOrderPos", "OrderPosID=" + lPurchaseOrderPosID.ToString(), 0.0M, wfEnumDataSources.wfDataSourceClient);

                            // Only a positive price is taken over, and the discount is copied
                            // together with it.
                            if (cPrice > 0)
                            {
                                oPosition.oMember.set_Prop("Price", cPrice);
                                oPosition.oMember.set_Prop("Discount", cDiscount);
                            }
                        }
                    }
                }

                string sPosNumber = "";
                // The position number is built from an empty string.
                sPosNumber = PurchaseOrderTools.gsGetNextPositionNumber(sPosNumber);

                oPosition.oMember.set_Prop("PosNumber", sPosNumber);

                // Added as a top-level position of the order.
                oOrder.Positions.bAdd(oPosition, (int)wfEnumPurchaseOrderPosParentType.wfPurchasePosParentTypePosition);
                // The save returns the OrderID, which is also the result of this method.
                int lOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, true);

                // The order's Message property is appended to help explain the failed save.
                if (lOrderID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erzeugen des Belegs") + " " + oOrder.oMember.get_sProp("Message", ""));
                    return (0);
                }

                // Belegverknüpfung nach dem Speichern des neuen Belegs herstellen falls lBlanketOrderProductID gefüllt ist.
                if (lBlanketOrderProductID > 0)
                {
                    // Linking needs the position's OrderPosID, which exists only after the first
                    // save; the order is then saved once more.
                    Purchase.BlanketOrders.OrderFunctions.glCreateProductPos(oClientInfo, lBlanketOrderProductID, lOrderID, oPosition.oMember.get_lProp("OrderPosID", 0));
                    PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, true);
                }

                // PPSProposalOrder erzeugen
                PPSProposalOrder oPropOrder = new PPSProposalOrder();
                // The link object is new, so its QuantityPurchaseOrder starts from the default 0
                // and ends up equal to cQuantity.
                oPropOrder.oMember.set_Prop("QuantityPurchaseOrder", oPropOrder.oMember.get_cProp("QuantityPurchaseOrder", 0.0M) + cQuantity);
                oPropOrder.oMember.set_Prop("PPSProposalID", oPPSProposal.oMember.get_lProp("PPSProposalID", 0));
                // PPSOrderID 0 with a filled OrderID marks this link as a purchase order link, as
                // expected by gbDeletePPSProposal and gbChangePPSProposalProjectID.
                oPropOrder.oMember.set_Prop("PPSOrderID", 0);
                oPropOrder.oMember.set_Prop("OrderID", lOrderID);
                oPropOrder.oMember.set_Prop("BaseQuantity", cQuantity);
                // If the link cannot be inserted, 0 is returned although the purchase order has
                // already been saved.
                if (!oPropOrder.bInsert(oClientInfo)) return 0;

                // The ordered amount is added onto what was already purchased for this proposal.
                oPPSProposal.oMember.set_Prop("QuantityPurchaseOrder", oPPSProposal.oMember.get_cProp("QuantityPurchaseOrder", 0.0M) + cQuantity);
                if (!oPPSProposal.bSave(oClientInfo)) return 0;

                // Drops this proposal's edit entries once the order exists.
                PPSProposalEditFunctions.gbClearEntries(oClientInfo, lPPSProposalID);

                // Wenn alles bestellt oder gefertigt ist, kann die Dispo geschlossen werden.
                if (oPPSProposal.oMember.get_cProp("QuantityPurchaseOrder", 0) + oPPSProposal.oMember.get_cProp("QuantityPPSOrder", 0) >= oPPSProposal.oMember.get_cProp("Quantity", 0))
                {
                    // Auto-close happens only when the configured PPSProposalAutoClose value is
                    // -1, the same value IsClosed uses for closed. Example: Quantity 10 with 6
                    // purchased and 4 in PPS orders reaches 10 and closes.
                    if (PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSProposalAutoClose", 0, oPPSProposal.oMember.get_lProp("PPSOrderConfigID", 0)) == -1)
                    {
                        oPPSProposal.oMember.set_Prop("IsClosed", -1);
                        // The proposal was already saved, so the closed flag is written through
                        // gbSetClosed rather than another bSave.
                        if (!gbSetClosed(oClientInfo, lPPSProposalID, oPPSProposal.oMember.get_lProp("IsClosed", 0))) return 0;
                    }
                }

                // A positive result is the purchase OrderID, whether the order was reused or newly
                // created.
                return lOrderID;
            }
            catch (Exception oException)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler beim Erzeugen des Einkaufsbeleges:") + oException.Message);
                return 0;
            }
        }

        /// <summary>
        /// Setzt den IsClosed Wert.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPPSProposalID"></param>
        /// <param name="lIsClosed"></param>
        /// <returns></returns>
        public static bool gbSetClosed(ClientInfo oClientInfo, int lPPSProposalID, int lIsClosed)
        {
            // Loads the proposal only to make sure it exists, then writes IsClosed through a
            // direct update. Callers pass -1 to close and 0 to reopen.
            try
            {
                PPSProposal oPPSProposal = new PPSProposal();

                if (!oPPSProposal.bLoad(oClientInfo, lPPSProposalID)) return false;
                // An update that affects no rows is reported as a failure.
                if (DataMethods2.glDBUpdate(oClientInfo, "tdPPSProposals", "IsClosed=" + lIsClosed.ToString(), "PPSProposalID=" + lPPSProposalID.ToString()) == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Fertigungsdispositionseintrag konnte nicht abgeschlossen werden."));
                    return false;
                }
                return true;
            }
            catch (Exception oException)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Fertigungsdispositionseintrag konnte nicht abgeschlossen werden: unbekannter Fehler:") + oException.Message);
                return false;
            }
        }

        /// <summary>
        /// Löscht eine PPS Dispo
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lMaterialID"></param>
        /// <returns></returns>
        public static bool gbDeletePPSProposal(ClientInfo oclientinfo, int lPPSProposalID)
        {
            // Deletes without checking for linked orders.
            return gbDeletePPSProposal(oclientinfo, lPPSProposalID, false);
        }

        /// <summary>
        /// Löscht eine PPS Dispo
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lMaterialID"></param>
        /// <returns></returns>
        public static bool gbDeletePPSProposal(ClientInfo oclientinfo, int lPPSProposalID, bool bCheckUsage)
        {
            // Load, usage check and delete run in one transaction; every early exit rolls it back
            // before returning false.
            try
            {
                PPSProposal oPPSProposal = new PPSProposal();

                oclientinfo.oDataConn.gbBeginTrans(oclientinfo);
                if (!oPPSProposal.bLoad(oclientinfo, lPPSProposalID)) { oclientinfo.oDataConn.gbRollbackTrans(oclientinfo); return false; }

                if (bCheckUsage)
                {
                    foreach (PPSProposalOrder oPPSProposalOrder in oPPSProposal.oOrders)
                    {
                        // A link to either a PPS order or a purchase order counts as usage and
                        // blocks the delete.
                        if (oPPSProposalOrder.oMember.get_lProp("PPSOrderID", 0) != 0 || oPPSProposalOrder.oMember.get_lProp("OrderID", 0) != 0)
                        {
                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                            oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Der PPS Dispoeintrag konnte nicht gelöscht werden, da dieser schon verwendet wird."));
                            return false;
                        }
                    }
                }

                // Commit happens only after bDelete succeeds.
                if (!oPPSProposal.bDelete(oclientinfo)) { oclientinfo.oDataConn.gbRollbackTrans(oclientinfo); return false; }
                oclientinfo.oDataConn.gbCommitTrans(oclientinfo);
                return true;
            }
            catch (Exception oException)
            {
                // Exceptions roll back the transaction and add the message to the error list.
                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Der PPS Dispoeintrag konnte nicht gelöscht werden: unbekannter Fehler:") + oException.Message);
                return false;
            }
        }

        /// <summary>
        /// Löscht alle zur PPSOrderID zugeordneten Zuordnungseinträge von PPSProposals.
        /// </summary>
        /// <param name="oClienInfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <returns></returns>
        public static bool gbDeletePPSProposalOrder(ClientInfo oClienInfo, int lPPSOrderID)
        {
            // Undoes every proposal link to the given PPS order. Each linked proposal gets the
            // link's BaseQuantity subtracted from QuantityPPSOrder and is reopened with
            // IsClosed=0, and then the link row is deleted. Example: a link of 4 on a proposal
            // with QuantityPPSOrder 10 leaves 6. No transaction is opened here, and the method
            // returns true once the loop ends.
            Recordset rsPPSProposalsOrders = DataMethods.grsGetDBRecordset(oClienInfo, "PPSProposalOrderID, PPSProposalID, BaseQuantity", "tdPPSProposalOrders", "PPSOrderID=" + lPPSOrderID.ToString(), "",
                                                                       "", wfEnumDataSources.wfDataSourceClient);

            while (!rsPPSProposalsOrders.EOF)
            {
                // The link's BaseQuantity is formatted into the SQL text through
                // DataTypeFunctions.Str.
                string sVal = "IsClosed=0, QuantityPPSOrder=QuantityPPSOrder-" + DataTypeFunctions.Str(rsPPSProposalsOrders["BaseQuantity"].cValue);
                DataMethods2.glDBUpdate(oClienInfo, "tdPPSProposals", sVal, "PPSProposalID=" + rsPPSProposalsOrders["PPSProposalID"].lValue.ToString());


                // Each link row is deleted right after its proposal has been adjusted.
                DataMethods2.glDBDelete(oClienInfo, "tdPPSProposalOrders", "PPSProposalOrderID=" + rsPPSProposalsOrders["PPSProposalOrderID"].lValue.ToString());
                rsPPSProposalsOrders.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Merges the listed proposals into one new proposal. All of them must share the product,
        /// variant, unit and division of the first row. Their quantities are summed, their
        /// references and sales order positions are carried over to the new record, and the old
        /// proposals are closed, all inside one transaction. Returns the new PPSProposalID, or 0
        /// with an error message.
        /// </summary>
        public static int glMergePPSProposalOrders(ClientInfo oClientInfo, string sPPSProposalIDs)
        {
            Recordset rsRecordSet;
            DynamicObject oProp = new DynamicObject();
            bool bIdentical = true;
            decimal cQuantity = 0.0M;
            decimal cQuantityPPSOrder = 0.0M;
            decimal cQuantityPurchaseOrder = 0.0M;
            string sSql;
            string sReferenceList = "";

            // Proposals are read regardless of IsClosed.
            rsRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPPSProposals", "PPSProposalID IN (" + gsGetIDList(sPPSProposalIDs) + ")", "", "", wfEnumDataSources.wfDataSourceClient);

            // An ID list that matches no rows ends here with an error.
            if (rsRecordSet.EOF)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Keine Fertigungsdispositionseinträge gefunden"), "", wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            // oProp serves as the template: the loop compares each row with its values, and the
            // insert below writes them as the new record.
            DynamicObjectTools.gbInit(oProp, rsRecordSet);

            // The first row is compared with itself and summed as well.
            while (!rsRecordSet.EOF)
            {
                if (rsRecordSet["ProductID"].lValue != oProp.get_lProp("ProductID", 0))
                {
                    bIdentical = false;
                    break;
                }

                if (rsRecordSet["VariantID"].lValue != oProp.get_lProp("VariantID", 0))
                {
                    bIdentical = false;
                    break;
                }

                if (rsRecordSet["Unit"].sValue != oProp.get_sProp("Unit", ""))
                {
                    bIdentical = false;
                    break;
                }

                if (rsRecordSet["DivisionNr"].lValue != oProp.get_lProp("DivisionNr", 0))
                {
                    bIdentical = false;
                    break;
                }

                // Example: proposals of 5 and 7 give a merged Quantity of 12.
                cQuantity += rsRecordSet["Quantity"].cValue;
                cQuantityPPSOrder += rsRecordSet["QuantityPPSOrder"].cValue;
                cQuantityPurchaseOrder += rsRecordSet["QuantityPurchaseOrder"].cValue;

                // hier noch SalesOrderPosIDs sammeln.
                if (rsRecordSet["SalesOrderPosID"].lValue != 0)
                {
                    // Sales order positions are collected as a semicolon-separated list and become
                    // references further down.
                    if (!string.IsNullOrEmpty(sReferenceList)) sReferenceList += ";";
                    sReferenceList += rsRecordSet["SalesOrderPosID"].lValue.ToString();
                }

                rsRecordSet.MoveNext();
            }

            // Any mismatch stops the merge before the transaction starts.
            if (!bIdentical)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fertigungsdispositionseinträge sind nicht identisch"), "", wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            try
            {
                // Everything from the new record to closing the old ones is one transaction.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // The new record gets its ID from RecordID.
                oProp.set_Prop("PPSProposalID", RecordID.glGetNextRecordID(oClientInfo, "tdPPSProposals"));
                oProp.set_Prop("Quantity", cQuantity);
                // BaseQuantity is set to the summed Quantity, not to a sum of the old BaseQuantity
                // values.
                oProp.set_Prop("BaseQuantity", cQuantity);

                // Zero sums remove the property, so the column is left out of the insert
                // statement.
                if (cQuantityPPSOrder > 0) oProp.set_Prop("QuantityPPSOrder", cQuantityPPSOrder);
                else oProp.gbRemoveProperty("QuantityPPSOrder");

                if (cQuantityPurchaseOrder > 0) oProp.set_Prop("QuantityPurchaseOrder", cQuantityPurchaseOrder);
                else oProp.gbRemoveProperty("QuantityPurchaseOrder");

                // SalesOrderPosID is not carried onto the merged proposal; it becomes a reference
                // instead.
                oProp.gbRemoveProperty("SalesOrderPosID");

                oProp.set_Prop("IsClosed", 0);

                // The combined sales position is reset because several sales positions may now be
                // involved.
                oProp.set_Prop("SalesOrderPosCombID", 0);

                sSql = "";
                string sValues = "";

                // The 1=2 condition fetches no rows and only provides the column layout for
                // building the insert.
                rsRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPPSProposals", "1=2", "", "", wfEnumDataSources.wfDataSourceClient);

                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProp, rsRecordSet, "", ref sSql, ref sValues);
                // An empty column or value list rolls back and fails the merge.
                if (string.IsNullOrEmpty(sSql) || string.IsNullOrEmpty(sValues))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern des neuen Fertigungsdispositionseintrags"), "", wfEnumErrorTypes.wfErrorTypeError, 0);
                    return 0;
                }

                // Inserts the merged proposal through direct SQL rather than through a PPSProposal
                // object.
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdPPSProposals(" + sSql + ")" + "VALUES(" + sValues + ")");

                // Jetzt die Referenzen übertragen
                rsRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPPSProposalReferences", "PPSProposalID IN (" + gsGetIDList(sPPSProposalIDs) + ")", "", "", wfEnumDataSources.wfDataSourceClient);

                // Every existing reference of every merged proposal is copied to the new ID,
                // including repeated OrderPosIDs.
                while (!rsRecordSet.EOF)
                {
                    sSql = "INSERT INTO tdPPSProposalReferences(" +
                            "PPSProposalReferenceID," +
                            "PPSProposalID," +
                            "PlanningType," +
                            "OrderPosID)" +
                            "VALUES($1$,$2$,$3$,$4$)";

                    // Placeholders $1$ to $4$ are replaced one by one, with a fresh reference ID
                    // for each row.
                    sSql = StringFunctions.Replace(sSql, "$1$", RecordID.glGetNextRecordID(oClientInfo, "tdPPSProposalReferences"));
                    sSql = StringFunctions.Replace(sSql, "$2$", oProp.get_lProp("PPSProposalID", 0));
                    sSql = StringFunctions.Replace(sSql, "$3$", rsRecordSet["PlanningType"].lValue);
                    sSql = StringFunctions.Replace(sSql, "$4$", rsRecordSet["OrderPosID"].lValue);

                    DataMethods2.glDBExecute(oClientInfo, sSql);

                    rsRecordSet.MoveNext();
                }

                // Each collected sales order position is added as a PlanningType 0 reference, the
                // type that gbInsertReferences treats as a sales order.
                foreach (string sOrderPosID in StringFunctions.Split(sReferenceList, ";"))
                {
                    // Entries that do not convert to a positive integer are skipped.
                    if (DataTypeFunctions.glCInt(sOrderPosID) > 0)
                    {
                        sSql = "INSERT INTO tdPPSProposalReferences(" +
                                "PPSProposalReferenceID," +
                                "PPSProposalID," +
                                "PlanningType," +
                                "OrderPosID)" +
                                "VALUES($1$,$2$,$3$,$4$)";

                        sSql = StringFunctions.Replace(sSql, "$1$", RecordID.glGetNextRecordID(oClientInfo, "tdPPSProposalReferences"));
                        sSql = StringFunctions.Replace(sSql, "$2$", oProp.get_lProp("PPSProposalID", 0));
                        sSql = StringFunctions.Replace(sSql, "$3$", 0);
                        sSql = StringFunctions.Replace(sSql, "$4$", DataTypeFunctions.glCInt(sOrderPosID));
                        DataMethods2.glDBExecute(oClientInfo, sSql);
                    }
                }

                // Den oder die alten Dispos schließen
                DataMethods2.glDBUpdate(oClientInfo, "tdPPSProposals", "IsClosed=-1", "PPSProposalID IN (" + gsGetIDList(sPPSProposalIDs) + ")");

                // Commits only after the old proposals are closed.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch
            {
                // Any exception rolls back the whole merge and reports a general merge error.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Zusammenführen der Fertigungsdispositionseinträge"), "", wfEnumErrorTypes.wfErrorTypeError, 0);
                return 0;
            }

            // The after-event runs only after a successful commit and receives oProp with the new
            // ID and summed quantities.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "PPSProposalFunctions", "MergePPSProposalOrders", "", oProp);

            // A positive result is the ID of the merged proposal.
            return oProp.get_lProp("PPSProposalID", 0);
        }

        /// <summary>
        /// Wandelt eine durch Semikolon oder Komma getrennte ID-Liste in eine kommagetrennte Liste von Ganzzahlen um.
        /// </summary>
        private static string gsGetIDList(string sIDs)
        {
            // A null list gives an empty string.
            if (sIDs == null) return "";
            // Splits on semicolons and commas, drops empty entries, and prints each piece back as
            // an integer, so only digits and commas reach the SQL. Example: "12;7,,3" becomes
            // "12,7,3".
            return string.Join(",", sIDs.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => DataTypeFunctions.glCInt(s).ToString()));
        }
    }
}
