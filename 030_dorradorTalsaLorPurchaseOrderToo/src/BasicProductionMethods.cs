/*
 * Keeps basic production orders in tdBasicProductionOrders and the records built around them:
 * order creation and editing, the open base quantity, deletion, and planning of bill-of-materials
 * needs into tdProductPlanning rows with PlanningType 3. A production result (lot) is created for
 * an order with one position per exploded component. gbProcessOrderResult then turns a result into
 * a stock session that books the components out and the produced product in, recomputes the
 * order's ResultBaseQuantity and refreshes any planning. Variant and serial-number details of
 * results and positions travel as VariantInfo XML. The follow-up methods link consumed component
 * units to produced units and to device part assignments. Every method is static and takes a
 * ClientInfo that supplies the connection, the error list and the booking date.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Stock.StockValuation;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockVariants;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Manufacturing.Components;
using dorrador.TalsaLor.CRM.Devices;
using dorrador.Sys.Workflow;

namespace dorrador.TalsaLor.Purchase.OrderTools
{


    /// <summary>
    /// Has no fields, so no state is kept between calls. Orders, results, planning rows and stock
    /// sessions stay consistent only through the order in which these methods read and write the
    /// database.
    /// </summary>
    public class BasicProductionMethods
    {



        /// <summary>
        /// Passes no dynamic parameters, so the order number is always generated and never taken
        /// from the caller.
        /// </summary>
        public static int glCreateBasicProductionOrder(ClientInfo oClientInfo, int lProductID, int lVariantID, decimal cQuantity, string sUnit, DateTime dtDeliveryDate)
        {

            return BasicProductionMethods.glCreateBasicProductionOrder(oClientInfo, lProductID, lVariantID, cQuantity, sUnit, dtDeliveryDate, null);

        }

        /// <summary>
        /// Returns the new OrderID, or 0 after adding an error text. The order is not planned here;
        /// gbWriteDispo does that separately and also calls this method itself to create sub-orders
        /// when recursive planning is on. A normal return is preceded by two events: an after-event
        /// that always fires and a workflow event that fires only when the product row is found.
        /// </summary>
        public static int glCreateBasicProductionOrder(ClientInfo oClientInfo, int lProductID, int lVariantID, decimal cQuantity, string sUnit, DateTime dtDeliveryDate, DynamicObject oDynParams)
        {
            string sBPOrderNumber;
            decimal cBaseQuantity;

            // A missing parameter object is replaced by an empty one, so the lookup below yields
            // "" and the number is generated.
            if (oDynParams == null) { oDynParams = new DynamicObject(); }

            // When gbDate rejects the delivery date, the client's booking date is used, so the
            // inserted row always carries a date that gbDate accepts.
            if (!DataTypeFunctions.gbDate(dtDeliveryDate)) { dtDeliveryDate = oClientInfo.oClientProperties.dtBookingDate; }

            //generate
            cBaseQuantity = 0;
            // An empty unit is replaced by the product's BaseUnit from tdProducts. Both the
            // conversion and the stored Unit column then use that unit.
            if (sUnit.bIsNullOrEmpty()) { sUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString()); }
            // The base quantity comes back through the ref argument. It was preset to 0, so the
            // INSERT below always has a numeric value for it.
            ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, sUnit, lProductID, ref cBaseQuantity);


            // A caller can request a specific order number through the "BPOrderNumber" property.
            sBPOrderNumber = oDynParams.get_sProp("BPOrderNumber", "");

            if (sBPOrderNumber.bIsNullOrEmpty())
            {
                // With no requested number, "*" is passed to the formatter for the
                // BasicProductionOrder number format in place of a user value.
                sBPOrderNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "BasicProductionOrder");
            }
            else
            {
                // A requested number goes through the same formatter. An empty result means it
                // could not be formatted, and creation stops before anything is written.
                sBPOrderNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sBPOrderNumber, "BasicProductionOrder");
                if (sBPOrderNumber.bIsNullOrEmpty())
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Fertigungsauftragsnummer kann nicht korrekt formatiert werden, bitte prüfen Sie die Eingabe."));
                    return 0;
                }
            }

            // Order numbers are kept unique in the client data source. A duplicate is rejected
            // with 0 before an OrderID is drawn.
            if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdBasicProductionOrders", "BPOrderNumber=" + sBPOrderNumber.gs2Sql(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es existiert bereits ein Fertigungsauftrag mit dieser Nummer. Bitte wählen Sie eine andere Nummer."));
                return 0;
            }

            // The OrderID is drawn from the record ID counter only after every check has passed.
            int lOrderID = RecordID.glGetNextRecordID(oClientInfo, "tdBasicProductionOrders");
            // Both the entered quantity and unit and their base-unit equivalent are stored.
            // ResultBaseQuantity, IsCompleted and SubProposalDate are not listed, so they start
            // with the table's default or NULL. This means a new order counts as unplanned for
            // gcGetBaseQuantityOpen.
            string sSql = "INSERT INTO tdBasicProductionOrders(OrderID, DivisionNr, ProductID, BaseQuantity, Quantity, Unit, DeliveryDate, VariantID, BPOrderNumber)" +
                " VALUES( " + lOrderID.ToString() +
                "," + oClientInfo.oClientProperties.lDivisionNr.ToString() +
                "," + lProductID.ToString() +
                "," + DataTypeFunctions.Str(cBaseQuantity) +
                "," + DataTypeFunctions.Str(cQuantity) + "," + DataTools.gsStr2Sql(sUnit) +
                "," + DataTools.gsDate2Sql(dtDeliveryDate) +
                "," + lVariantID.ToString() +
                "," + sBPOrderNumber.gs2Sql() + ")";

            DataMethods2.glDBExecute(oClientInfo, sSql);

            // The after-create event receives only the new OrderID. The same object is reused for
            // the workflow event below, which therefore also carries OrderID.
            DynamicObject oEventObject = new DynamicObject();
            oEventObject.set_Prop("OrderID", lOrderID);							// ID
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "BasicProductionOrder", "Create", "", oEventObject);

            // The workflow event is raised only when the product row exists, because it carries
            // the product's number and group read here.
            var rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "ProductNumber,ProductGroup", "tdProducts", "ProductID=" + lProductID.ToString());
            if (!rsProduct.EOF)
            {
                oEventObject.set_Prop("EntityName", "BasicProductionOrder");					// Entity-Name
                oEventObject.set_Prop("RecordID", lOrderID);		    // Der/die zu bearbeitende Eintrag/Entity
                oEventObject.set_Prop("ProductNumber", rsProduct["ProductNumber"].sValue);
                oEventObject.set_Prop("ProductGroup", rsProduct["ProductGroup"].sValue);
                // Event number 3100 is passed as it stands, with the entity name and record ID set
                // just above.
                WorkflowEvents.gbRaiseWorkflowEvent(oClientInfo, 3100, oEventObject);
            }

            // The return value is the OrderID, not the order number. Callers that need the
            // formatted number read BPOrderNumber from the row.
            return lOrderID;

        }

        /// <summary>
        /// Division 0 means no division filter, so open quantity is summed over all divisions.
        /// </summary>
        public static decimal gcGetBaseQuantityOpen(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            return BasicProductionMethods.gcGetBaseQuantityOpen(oClientInfo, lProductID, lVariantID, 0);
        }


        /// <summary>
        /// Sums BaseQuantity minus ResultBaseQuantity over orders for the product and variant that
        /// are not completed, still have quantity left and are not planned. Example: unplanned open
        /// orders of 100 with 30 produced and 50 with 0 produced give 70 + 50 = 120. A planned
        /// order already has its need in tdProductPlanning from gbWriteDispo, so leaving it out
        /// keeps the two figures separate.
        /// </summary>
        public static decimal gcGetBaseQuantityOpen(ClientInfo oClientInfo, int lProductID, int lVariantID, int lDivisionNr)
        {
            decimal cRet;
            string sFilter;

            sFilter = "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() +
                " AND IsCompleted=0 " + //nicht als abgeschlossen markiert
                " AND BaseQuantity>ResultBaseQuantity " + //noch nicht teilgefertigt
                " AND SubProposalDate IS NULL";										// not yet subproposed
            // Only a non-zero division number narrows the sum to that division.
            if (lDivisionNr != 0) sFilter += " AND DivisionNr=" + lDivisionNr.ToString();
            // The subtraction happens inside SUM, so each order contributes only its unproduced
            // remainder and no order with a remainder of zero or less passes the filter.
            cRet = DataMethods.gcGetDBValue(oClientInfo, "SUM(BaseQuantity-ResultBaseQuantity)", "tdBasicProductionOrders", sFilter);

            return cRet;
        }


        //MAXIMAL aktualisierbaren Werte: Menge und Disponieren falls bereits disponiert

        public static bool gbUpdateProperties(ClientInfo oClientInfo, int lOrderID, decimal cQuantity, string sUnit, DateTime dtDeliveryDate, bool bIsCompleted)
        {
            // Compares each argument with the stored row and collects assignments only for columns
            // that changed, so an unchanged order causes no UPDATE. bUpdateNeeded records whether
            // anything changed, which decides whether planning is rebuilt at the end.
            bool bUpdateNeeded = false;
            decimal cBaseQuantity = 0;
            string sUpdate = "";

            // ProductID is read for the unit conversion and SubProposalDate to learn whether the
            // order is already planned. Quantity, Unit, DeliveryDate and IsCompleted serve the
            // comparisons.
            var rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity,Unit,DeliveryDate,IsCompleted,ProductID,SubProposalDate", "tdBasicProductionOrders", "OrderID=" + lOrderID.ToString());
            if (rsOrder.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ändern des Fertigungsauftrags: AuftragsID fehlt"));
                return false;
            }

            // Each changed column is added to the SET list with a leading comma only when the list
            // already holds an assignment.
            if (dtDeliveryDate != rsOrder["DeliveryDate"].dtValue)
            {
                bUpdateNeeded = true;
                //Update it now
                if (sUpdate.bIsNotNullOrEmpty()) sUpdate += ",";
                sUpdate += "DeliveryDate=" + DataTools.gsDate2Sql(dtDeliveryDate);
            }

            // IsCompleted is written as the integer that glCInt gives for the bool, matching how
            // the flag is stored and read as bValue.
            if (bIsCompleted != rsOrder["IsCompleted"].bValue)
            {
                bUpdateNeeded = true;
                //Update it now
                if (sUpdate.bIsNotNullOrEmpty()) sUpdate += ",";
                sUpdate += "IsCompleted=" + DataTypeFunctions.glCInt(bIsCompleted).ToString();
            }

            // A change in either quantity or unit triggers the recalculation. Quantity, Unit and
            // BaseQuantity are written together, so BaseQuantity always matches the pair. Example:
            // keeping quantity 10 but switching the unit still recomputes BaseQuantity with the
            // new unit's conversion.
            if (cQuantity != rsOrder["Quantity"].cValue || sUnit != rsOrder["Unit"].sValue)
            {
                bUpdateNeeded = true;
                //Update it now
                if (sUpdate.bIsNotNullOrEmpty()) sUpdate += ",";
                // The conversion uses the stored ProductID, because the product of an order cannot
                // be changed through this method.
                ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, sUnit, rsOrder["ProductID"].lValue, ref cBaseQuantity);
                sUpdate += "Quantity=" + DataTypeFunctions.Str(cQuantity) +
                    ",Unit=" + DataTools.gsStr2Sql(sUnit) +
                    ",BaseQuantity=" + DataTypeFunctions.Str(cBaseQuantity);
            }

            // One UPDATE covers every changed column.
            if (sUpdate.bIsNotNullOrEmpty()) DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionOrders", sUpdate, "OrderID=" + lOrderID.ToString());

            // Planning is rebuilt only for an order that already has a SubProposalDate.
            // gbWriteDispo replaces the old rows with ones for the new remaining quantity and
            // date, and writes none if the order was just marked completed. Its return value does
            // not change what this method returns.
            if (bUpdateNeeded && DataTypeFunctions.gbDate(rsOrder["SubProposalDate"].dtValue))
                BasicProductionMethods.gbWriteDispo(oClientInfo, lOrderID);

            // Returns true whenever the order row exists, whether or not anything changed.
            return true;
        }


        // Auftrag disponieren (vorher alte Disposition loeschen)


        public static bool gbWriteDispo(ClientInfo oClientInfo, int lOrderID)
        {
            // gbWriteDispo removes the order's PlanningType 3 rows and explodes the released bill
            // of materials for the remaining base quantity. It writes one row per member with a
            // positive quantity, unless the member becomes a sub-order, and then one row for the
            // order's own product with a negative quantity. Finally it stamps SubProposalDate with
            // the booking date. OrderPosID in tdProductPlanning holds the OrderID here.
            int lComponentID, lVariantComponentID, lPlanningID;
            Recordset rsBPOrder;
            Collection colProducts;
            string sql;
            decimal cBaseQuantity;
            bool bDispoRecursive;



            // When the general property BasicProduction_DispoRecursive is true, each member that
            // has its own released bill of materials becomes a new basic production order and is
            // planned recursively instead of getting a planning row.
            bDispoRecursive = GeneralProperties.gbGetGeneralProperty(oClientInfo, "BasicProduction_DispoRecursive", false);

            rsBPOrder = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID,VariantID,BaseQuantity,ResultBaseQuantity,DeliveryDate,DivisionNr,IsCompleted",
            "tdBasicProductionOrders", "OrderID=" + lOrderID.ToString());
            if (rsBPOrder.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Disponieren des Fertigungsauftrags: AuftragsID fehlt"));
                return false;
            }

            // Without a released bill of materials the method fails before deleting anything, so
            // existing planning rows and SubProposalDate stay unchanged.
            lComponentID = Functions.glGetReleasedComponent(oClientInfo, rsBPOrder["ProductID"].lValue, rsBPOrder["VariantID"].lValue);
            if (lComponentID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Disponieren des Fertigungsauftrags: keine freigegebene Stückliste vorhanden"));
                return false;
            }

            // Old rows are removed before the completion and quantity checks. A completed or fully
            // produced order therefore ends with no planning rows, while its SubProposalDate keeps
            // its earlier value because the final update is not reached.
            BasicProductionMethods.gbDeleteDispo(oClientInfo, lOrderID);
            if (rsBPOrder["IsCompleted"].bValue) return true; //nicht mehr disponieren weil abgeschlossen

            // The remaining quantity is BaseQuantity minus ResultBaseQuantity. Example: 100
            // ordered and 30 produced gives 70 to plan. With 100 ordered and 100 or 120 produced,
            // the result is 0 or -20 and nothing is written.
            cBaseQuantity = rsBPOrder["BaseQuantity"].cValue - rsBPOrder["ResultBaseQuantity"].cValue;
            if (cBaseQuantity <= 0) { return true; } // nichts (mehr) zu disponieren

            //Stueckliste auf höchster Ebene explodieren
            colProducts = Functions.gcolGetPlainComponentMembers(oClientInfo, lComponentID, cBaseQuantity, dorrador.TalsaLor.Manufacturing.Components.PublicEnums.wfEnumComponentPosTypes.ComponentPosTypeNormal, false, true);
            // A null collection returns true with the old rows already deleted and no target row
            // written.
            if (colProducts == null) return true;

            foreach (DynamicObject oMember in colProducts)
            {
                // Reset for every member, so with recursion off every member takes the
                // planning-row branch.
                lVariantComponentID = 0;
                if (bDispoRecursive)
                {
                    //Gibt es eine freigegebene Stueckliste?
                    lVariantComponentID = Functions.glGetReleasedComponent(oClientInfo, oMember.get_lProp("ReferenceKeyID", 0), oMember.get_lProp("ReferenceKeyVariantID", 0));
                }


                // Es gibt keine freigegeb. Stueckliste - es wird deshalb ein Eintrag in tdProductPlanning geschrieben

                if (lVariantComponentID == 0) //es gibt keine freigegebene Stueckliste
                {
                    // Each member gets its own PlanningID from the record ID counter.
                    lPlanningID = RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning");
                    // The member's base quantity is negated when ExternalProduction is 11, giving
                    // that row the same sign as the order's own target row. Example:
                    // CalcBaseQuantity 4 is written as -4.
                    decimal cPlanningQuantity = oMember.get_cProp("CalcBaseQuantity", 0);
                    if( oMember.get_lProp("ExternalProduction", 0) == 11)
                    {
                        cPlanningQuantity = -cPlanningQuantity; // need to negate planning quantity for abnormal BOM positions
                    }
                    
                    // MainPosID stores the bill-of-materials position ID. gbProcessOrderResult
                    // matches it against ComponentPosID of booked result positions to reduce these
                    // rows. DivisionNr and DeliveryDate are copied from the order.
                    sql = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID)" +
                    " VALUES(" + lPlanningID.ToString() + "," + lOrderID.ToString() +
                    ",3," + rsBPOrder["DivisionNr"].lValue.ToString() +
                    "," + oMember.get_lProp("ReferenceKeyID", 0).ToString() + "," + DataTools.gsDate2Sql(rsBPOrder["DeliveryDate"].dtValue) +
                    "," + DataTypeFunctions.Str(cPlanningQuantity) + "," + oMember.get_lProp("ComponentPosID", 0).ToString() +
                    "," + oMember.get_lProp("ReferenceKeyVariantID", 0) + ")";

                    DataMethods2.glDBExecute(oClientInfo, sql);

                }
                else //es gibt freigegebene Stueckliste
                {
                    // The sub-order gets the member's product, variant, calculated quantity in the
                    // member's BaseUnit and the parent's delivery date. No number is requested, so
                    // one is generated. lPlanningID holds the new OrderID here, or 0 on failure.
                    lPlanningID = BasicProductionMethods.glCreateBasicProductionOrder(oClientInfo, oMember.get_lProp("ReferenceKeyID", 0), oMember.get_lProp("ReferenceKeyVariantID", 0), oMember.get_cProp("CalcBaseQuantity", 0), oMember.get_sProp("BaseUnit", ""), rsBPOrder["DeliveryDate"].dtValue);

                    // The sub-order is planned at once. Recursion continues down the tree and ends
                    // at members without a released bill of materials. The parent writes no
                    // planning row for such a member.
                    if (lPlanningID != 0) BasicProductionMethods.gbWriteDispo(oClientInfo, lPlanningID);
                }
            }

            //und Zieleintrag in tdProductPlanning erstellen
            lPlanningID = RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning");
            // The row for the produced product itself carries the negated remaining quantity and
            // MainPosID 0. Example: 70 remaining is written as -70. MainPosID 0 keeps this row out
            // of the MainPosID>0 correction in gbProcessOrderResult.
            sql = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID)" +
            " VALUES(" + lPlanningID.ToString() + "," + lOrderID.ToString() +
            ",3," + rsBPOrder["DivisionNr"].lValue.ToString() +
            "," + rsBPOrder["ProductID"].lValue.ToString() + "," +
            DataTools.gsDate2Sql(rsBPOrder["DeliveryDate"].dtValue) + "," + DataTypeFunctions.Str(-cBaseQuantity) + ",0" +
            "," + rsBPOrder["VariantID"].lValue.ToString() + ")";

            DataMethods2.glDBExecute(oClientInfo, sql);

            // A SubProposalDate marks the order as planned. gbUpdateProperties,
            // gbDeleteOrderResult and gbProcessOrderResult test it to decide on re-planning, and
            // gcGetBaseQuantityOpen leaves such orders out.
            DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionOrders",
            "SubProposalDate=" + DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate),
            "OrderID=" + lOrderID.ToString());

            // Also reached when the order is completed or has nothing left, but in those cases
            // SubProposalDate is not touched.
            return true;
        }

        /// <summary>
        /// Deletes every PlanningType 3 row whose OrderPosID equals the order ID and always returns
        /// true. SubProposalDate is left as it is, so callers that keep the order planned follow
        /// this with new rows.
        /// </summary>
        public static bool gbDeleteDispo(ClientInfo oClientInfo, int lOrderID)
        {
            string sFilter;

            sFilter = "PlanningType=3 AND OrderPosID=" + lOrderID.ToString();
            // The filter matches both the member rows and the order's own target row written by
            // gbWriteDispo.
            DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", sFilter);

            return true;
        }

        /// <summary>
        /// Refuses deletion as soon as any result row exists for the order, processed or not.
        /// Otherwise it removes the planning rows and then the order row. Sub-orders created by
        /// recursive planning have their own OrderIDs and are not matched by this filter.
        /// </summary>
        public static bool gbDeleteOrder(ClientInfo oClientInfo, int lOrderID)
        {
            string sFilter;

            sFilter = "OrderID=" + lOrderID.ToString();

            // Existence of a result is enough to block deletion, so results have to be removed
            // first with gbDeleteOrderResult.
            if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdBasicProductionResults", sFilter))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dieser Fertigungsauftrag kann nicht gelöscht werden, da er bereits teilgefertigt ist."));
                return false;
            }

            // Planning rows go first, while the order's ID is still known to belong to an existing
            // order.
            BasicProductionMethods.gbDeleteDispo(oClientInfo, lOrderID);
            DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionOrders", sFilter);

            return true;
        }


        /// <summary>
        /// Reverses one result inside a transaction. It undoes its stock session, deletes its
        /// detail rows and the result, recomputes the order's ResultBaseQuantity from the remaining
        /// processed results, and rebuilds planning when the order was planned.
        /// </summary>
        public static bool gbDeleteOrderResult(ClientInfo oClientInfo, int lResultID)
        {
            // Set only after a successful begin, so the catch block rolls back only a transaction
            // this method opened.
            bool bTransactionOpened = false;
            try
            {
                //Get SessionID if it exists //return result...
                int lSessionID, lOrderID;
                DateTime dtProposalDate;
                StockSession oStockSession;
                string sql;

                // OrderID and SubProposalDate are read before the transaction starts. They are
                // needed after the result row itself is gone.
                lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdBasicProductionResults", "ResultID=" + lResultID.ToString());
                dtProposalDate = DataMethods.gdtGetDBValue(oClientInfo, "SubProposalDate", "tdBasicProductionOrders", "OrderID=" + lOrderID.ToString());

                if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Öffnen der Transaktion"));
                    return false;
                }

                bTransactionOpened = true;
                // StockSessionID is written by gbProcessOrderResult. A value of 0 means the result
                // was never processed, so there are no stock bookings to undo.
                lSessionID = DataMethods.glGetDBValue(oClientInfo, "StockSessionID", "tdBasicProductionResults", "ResultID=" + lResultID.ToString());

                if (lSessionID != 0)
                {
                    oStockSession = new StockSession();
                    // bRemoveSessionDirect undoes the session's stock bookings. On failure a
                    // generic text is added only when no more specific error was queued.
                    if (!oStockSession.bRemoveSessionDirect(oClientInfo, lSessionID))
                    {
                        if (oClientInfo.oErrors.sErrText().bIsNullOrEmpty()) oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Zurücksetzen der Lagerbuchung"));
                        return false;
                    }
                }

                // Serial-number and variant rows of positions are found through a subquery on
                // tdBasicProductionResultPos. They have to be deleted while those position rows
                // still exist, otherwise the subquery would match nothing.
                sql = "OrderPosID IN (SELECT OrderPosID FROM tdBasicProductionResultPos WHERE ResultID=" + lResultID.ToString() + ")";
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultPosSerialNumbers", sql);
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultPosVariants", sql);

                sql = "ResultID=" + lResultID.ToString();
                // After the children, the positions go, then the result-level serial-number and
                // variant rows, and last the result row itself.
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultPos", sql);
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultSerialNumbers", sql);
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultVariants", sql);
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResults", sql);


                // ResultBaseQuantity is recomputed from all remaining results that have a
                // ProductionDate, with ISNULL turning an empty sum into 0. Example: processed
                // results of 40 and 20, deleting the 20 one, leave 40. The planning rebuild that
                // follows uses this new value.
                DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionOrders", "ResultBaseQuantity = ISNULL((SELECT SUM(BaseQuantity) " +
                " FROM tdBasicProductionResults " +
                " WHERE tdBasicProductionResults.OrderID=tdBasicProductionOrders.OrderID " +
                "   AND tdBasicProductionResults.ProductionDate IS NOT NULL),0) ", "OrderID=" + lOrderID.ToString());

                // Noch ein bestehenden vor-Dispo wieder herstellen

                if (DataTypeFunctions.gbDate(dtProposalDate)) BasicProductionMethods.gbWriteDispo(oClientInfo, lOrderID);

                // The planning rebuild before this commit runs inside the same transaction.
                if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Schließen der Transaktion"));
                    return false;
                }

                return true;
            }
            catch (wfSysException e)
            {
                // Only wfSysException is caught here. Its message is added to the error list after
                // the rollback.
                if (bTransactionOpened) oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates an unbooked result for an order: a result row in the entered unit, an optional
        /// variant row, and one position per exploded bill-of-materials member with its own
        /// warehouse and variant. No stock is booked here, which is left to gbProcessOrderResult.
        /// Returns the new ResultID, or 0 when the order or its released bill of materials is
        /// missing.
        /// </summary>
        public static int glCreateOrderResult(ClientInfo oClientInfo, int lOrderID, decimal cQuantity, string sUnit)
        {
            int lResultID, lOrderPosID, lVariantComponentID;
            decimal cBaseQuantity;
            int lProductID, lVariantID;
            int lCurrentStockID;
            string sSql;
            Collection colComponent;

            // Preset so the INSERT always has a number even if the conversion does not set one.
            cBaseQuantity = 0;
            Recordset rsOrder;

            //Artikel und Variante	aus Auftrag holen
            rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID,VariantID", "tdBasicProductionOrders", "OrderID=" + lOrderID.ToString());
            // A missing order stops the method before any ID is drawn.
            if (rsOrder.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen des Fertigungsloses: AuftragsID fehlt"));
                return 0;
            }

            lProductID = rsOrder["ProductID"].lValue;
            lVariantID = rsOrder["VariantID"].lValue;

            //Stueckliste prüfen, für Fertigung notwendig
            lVariantComponentID = Functions.glGetReleasedComponent(oClientInfo, lProductID, lVariantID);
            // The same released bill of materials that gbWriteDispo plans from is needed here to
            // build the positions.
            if (lVariantComponentID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen des Fertigungsloses: keine freigegebene Stückliste vorhanden"));
                return 0;
            }

            //In Basis-Einheit umrechnen	
            ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, sUnit, lProductID, ref cBaseQuantity);

            //Neuer Satz in tdBasicProductionResults
            lResultID = RecordID.glGetNextRecordID(oClientInfo, "tdBasicProductionResults");
            // The produced product's warehouse is looked up with the stmSales movement kind, while
            // components below use smMaterialRequest, so product and components can resolve to
            // different warehouses.
            lCurrentStockID = dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.glGetMainWarehouseID(oClientInfo, lProductID, 0, dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.wfEnumStockMovements.stmSales);
            // StockPosID, StockSessionID and ProductionDate are left unset. Because ProductionDate
            // is NULL, this result does not count toward ResultBaseQuantity until it is processed.
            sSql = "INSERT INTO tdBasicProductionResults(ResultID,OrderID,BaseQuantity,Quantity,Unit,WarehouseID) " +
            " VALUES ( " + lResultID.ToString() + "," + lOrderID.ToString() + "," + DataTypeFunctions.Str(cBaseQuantity) + "," +
            DataTypeFunctions.Str(cQuantity) + "," + DataTools.gsStr2Sql(sUnit) + "," + lCurrentStockID.ToString() + ")";
            DataMethods2.glDBExecute(oClientInfo, sSql);

            //Variantendaten in tdBasicProductionResultVariants (Artikel hat Variante)
            if (lVariantID != 0)
            {
                //Menge in Fertigungseinheit
                sSql = "INSERT INTO tdBasicProductionResultVariants(ResultID,VariantID,Quantity,BaseQuantity) " +
                "VALUES(" + lResultID.ToString() + "," + lVariantID.ToString() + "," +
                DataTypeFunctions.Str(cQuantity) + "," + DataTypeFunctions.Str(cBaseQuantity) + ")";

                // Only when the order has a variant, one row holds the whole result quantity for
                // that variant. gsGetVariantXml and gbFollowUpAutoAssignment read these rows.
                DataMethods2.glDBExecute(oClientInfo, sSql);
            }

            //Stuecklistenauflösung holen (wie in gcolGetVariantProducts)	
            colComponent = Functions.gcolGetPlainComponentMembers(oClientInfo, lVariantComponentID, cBaseQuantity, dorrador.TalsaLor.Manufacturing.Components.PublicEnums.wfEnumComponentPosTypes.ComponentPosTypeNormal, false, true);
            //hier keine angebotsrelevante Stückliste !
            if (colComponent == null) return lResultID;
            // The produced product's PPSVariantMatching flag is read once and applies to every
            // member below.
            bool bPPSVariantMatching = DataMethods.gbGetDBValue(oClientInfo, "PPSVariantMatching", "tdProducts", "ProductID=" + lProductID.ToString(), false);
            //Erstelle Lageruebersicht und Varianteninfos fuer die Position
            foreach (DynamicObject oMember in colComponent)
            {
                // Each member gets its own OrderPosID, which links its variant and serial-number
                // rows.
                lOrderPosID = RecordID.glGetNextRecordID(oClientInfo, "tdBasicProductionResultPos");
                lCurrentStockID = dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.glGetMainWarehouseID(oClientInfo, oMember.get_lProp("ReferenceKeyID", 0), 0, dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.wfEnumStockMovements.smMaterialRequest);

                // Quantities come from the explosion scaled to this result's base quantity.
                // ComponentPosID is kept so processing can join tdComponentPos for
                // ExternalProduction and correct planning rows by MainPosID.
                sSql = "INSERT INTO tdBasicProductionResultPos(OrderPosID, ResultID, ComponentPosID,  " +
                        "ProductID, BaseQuantity, Quantity, Unit, WarehouseID)" +
                        "VALUES( " + lOrderPosID.ToString() + "," + lResultID.ToString() + ","
                        + oMember.get_lProp("ComponentPosID", 0).ToString() + ","
                        + oMember.get_lProp("ReferenceKeyID", 0).ToString()
                        + "," + DataTypeFunctions.Str(oMember.get_cProp("CalcBaseQuantity", 0)) + ","
                        + DataTypeFunctions.Str(oMember.get_cProp("CalcQuantity", 0)) + ","
                        + DataTools.gsStr2Sql(oMember.get_sProp("ComponentPosUnit", ""))
                        + "," + lCurrentStockID.ToString() + ")";

                DataMethods2.glDBExecute(oClientInfo, sSql);
                // Members without a variant get no position variant row.
                int childVariantId = oMember.get_lProp("ReferenceKeyVariantID", 0);
                if (childVariantId != 0)
                {
                    //bei Sonderfall: PPSVariantMatching ist eine Matchingfunktion notwendig
                    if (bPPSVariantMatching)
                    {
                        // With matching on, glGetVariantID derives the child variant from the
                        // produced variant. Only a positive result replaces the bill-of-materials
                        // variant.
                        int matchingChildVariantId = Functions.glGetVariantID(oClientInfo, lVariantID, oMember.get_lProp("ReferenceKeyID", 0), childVariantId);
                        if (matchingChildVariantId > 0)
                        {
                            //alternative Variante gefunden
                            childVariantId = matchingChildVariantId;
                        }
                        else
                        {
                            // No matching variant is found: an error text is queued, but the
                            // bill-of-materials variant is still written and the method goes on to
                            // return the ResultID.
                            oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Artikelvariante konnte nicht bestimmt werden"));
                        }
                    }

                    //Eintrag in tdBasicProductionResultPosVariants (Artikel hat Variante)
                    sSql = "INSERT INTO tdBasicProductionResultPosVariants(OrderPosID,VariantID,Quantity,BaseQuantity) " +
                    "VALUES(" + lOrderPosID.ToString() + "," + childVariantId.ToString() + "," +
                    DataTypeFunctions.Str(oMember.get_cProp("CalcQuantity", 0)) + "," +
                    DataTypeFunctions.Str(oMember.get_cProp("CalcBaseQuantity", 0)) + ")";

                    // The variant row repeats the member's full quantities, so each position has
                    // at most one variant row when created here.
                    DataMethods2.glDBExecute(oClientInfo, sSql);
                }
            }

            DynamicObject oEventObject = new DynamicObject();
            oEventObject.set_Prop("ResultID", lResultID);       // ID
            oEventObject.set_Prop("OrderID", lOrderID);         // Order
            oEventObject.set_Prop("Quantity", cQuantity);       // Quantity
            oEventObject.set_Prop("Unit", sUnit);               // Unit
            // The after-event carries the quantity in the entered unit, not the base quantity.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "BasicProduction", "CreateOrderResult", "", oEventObject);

            return lResultID;
        }


        /// <summary>
        /// Processes a result fully: components and the produced product are booked and the
        /// ProductionDate is set.
        /// </summary>
        public static bool gbProcessOrderResult(ClientInfo oClientInfo, int lResultID)
        {
            return BasicProductionMethods.gbProcessOrderResult(oClientInfo, lResultID, false);
        }

        /// <summary>
        /// Books one result within a single transaction. A stock session is created or reused, each
        /// stock-relevant component position is booked, and then the produced product is booked
        /// unless bOnlyPositions is set. Afterwards ProductionDate, the order's ResultBaseQuantity
        /// and any planning are refreshed. Events before and after let handlers change bookings or
        /// replace the result. Processing the same result again updates the existing stock
        /// positions through the stored StockPosIDs.
        /// </summary>
        public static bool gbProcessOrderResult(ClientInfo oClientInfo, int lResultID, bool bOnlyPositions)
        {
            Recordset rsResult, rsOrder, rsProduct, rsResultPos, rsQuantities;
            int lSessionID;
            StockSession oStockSession;
            bool bOk;
            bool bHasVariants;
            string sWhere;
            int lUnitDecimals = 0;
            decimal cFactor;
            // The same event object serves the before-event and both after-events, so a Return
            // flag set by one handler is still present for the later checks.
            DynamicObject oEventObject = new DynamicObject();

            oEventObject.set_Prop("ResultID", lResultID);
            oEventObject.set_Prop("OnlyPositions", bOnlyPositions);

            // A handler that sets Return ends the method with its Result value before anything is
            // read or written.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BasicProductionMethods", "ProcessOrderResult", "", oEventObject);
            if (oEventObject.get_bProp("Return", false)) return oEventObject.get_bProp("Result", false);

            // All columns are read because StockPosID, WarehouseID, Quantity, Unit and OrderID are
            // all used below, and the recordset is handed to event handlers.
            rsResult = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBasicProductionResults", "ResultID=" + lResultID.ToString());
            if (rsResult.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Daten"));
                return false;
            }

            rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "DivisionNr,ProductID,SubProposalDate,BPOrderNumber,IsCompleted,ResultBaseQuantity,BaseQuantity", "tdBasicProductionOrders"
            , "OrderID=" + rsResult["OrderID"].lValue.ToString());
            if (rsOrder.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Daten(2)"));
                return false;
            }

            rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "ProductNumber, Matchcode", "tdProducts", "ProductID=" + rsOrder["ProductID"].lValue.ToString());
            if (rsProduct.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Daten(3)"));
                return false;
            }

            // Data lookups that can fail happen before the transaction, so those failures need no
            // rollback.
            if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Starten der Transaktion"));
                return false;
            }

            // The first 20 characters of the product number are used only in the session
            // description.
            sWhere = StringFunctions.Left(rsProduct["ProductNumber"].sValue, 20);

            try
            {

                //Stocksession anlegen (falls noetig)
                lSessionID = DataMethods.glGetDBValue(oClientInfo, "StockSessionID", "tdBasicProductionResults", "ResultID=" + lResultID.ToString());
                // A session is created only the first time. Later runs reuse the stored
                // StockSessionID, so repeated processing books into the same session.
                if (lSessionID == 0)
                {
                    oStockSession = new StockSession();
                    DynamicObject oStockSessionData = oStockSession.oProperties;
                    // SessionID 0 makes bCreateSessionDirect create a new session and put its ID
                    // back into the properties.
                    oStockSessionData.set_Prop("SessionID", lSessionID);
                    // Example description: the translated label, then the order number, " - ", the
                    // first 20 characters of the product number and the booking date in short date
                    // format.
                    oStockSessionData.set_Prop("SessionDesc", Dictionary.gsTranslate(oClientInfo, "Stücklistenfertigung") + " " + rsOrder["BPOrderNumber"].sValue + " - "
                    + sWhere + " " + oClientInfo.oClientProperties.dtBookingDate.ToShortDateString());
                    oStockSessionData.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
                    oStockSessionData.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
                    oStockSessionData.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
                    oStockSessionData.set_Prop("DivisionNr", rsOrder["DivisionNr"].lValue);
                    oStockSessionData.set_Prop("MovementType", (int)dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.wfEnumStockMovements.smBasicProduction);
                    oStockSessionData.set_Prop("ProcessMode", (int)RecordEvents.wfEnumRecordStates.RSCreated);


                    DynamicObject oEventData = new DynamicObject();
                    oEventData.set_Prop("ResultID", lResultID);
                    oEventData.set_Prop("rsResult", rsResult);
                    oEventData.set_Prop("Session", oStockSession);
                    // Handlers get the session before it is created and can change its properties.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BasicProductionProcessOrderResult", "CreateStockSession", "", oEventData);

                    // The new session ID is stored on the result, where gbDeleteOrderResult and
                    // later runs find it.
                    if (oStockSession.bCreateSessionDirect(oClientInfo))
                    {
                        lSessionID = oStockSession.oProperties.get_lProp("SessionID", 0);
                        DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionResults", "StockSessionID=" + lSessionID.ToString(), "ResultID=" + lResultID.ToString());
                    }
                    else
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Lagersitzung"));
                        // Session creation failed, so the transaction is rolled back before
                        // returning.
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return false;
                    }


                }



                //Positionen buchen
                rsResultPos = DataMethods.grsGetDBRecordset(oClientInfo, "pos.*, cp.ExternalProduction", "tdBasicProductionResultPos pos LEFT JOIN tdComponentPos cp ON pos.ComponentPosID = cp.ComponentPosID", "ResultID=" + lResultID.ToString());
                // Positions are joined with tdComponentPos to read ExternalProduction. The LEFT
                // JOIN keeps positions even when no component position row matches.
                while (!rsResultPos.EOF)
                {
                    // Keine Null Buchungen von Lagerzubuchungen
                    if ((rsResultPos["Quantity"].cValue != 0 || rsResultPos["StockPosID"].lValue != 0) && BasicProductionMethods.gbStock(oClientInfo, rsResultPos["ProductID"].lValue))   // Artikelart muss Lagerartikel sein
                    {
                        // A position is booked only if its product type is a stock type (gbStock)
                        // and it has a quantity or an existing StockPosID. The second case lets a
                        // quantity set back to 0 remove its earlier booking.
                        StockSessionPos oPos = new StockSessionPos();
                        DynamicObject oPosProperties = oPos.oProperties;
                        // PosID 0 creates a new stock position, while a stored StockPosID updates
                        // the one booked before.
                        oPosProperties.set_Prop("PosID", rsResultPos["StockPosID"].lValue);
                        oPosProperties.set_Prop("SessionID", lSessionID);
                        oPosProperties.set_Prop("ProductID", rsResultPos["ProductID"].lValue);
                        // By default a component is issued from its warehouse: source set, target
                        // 0.
                        oPosProperties.set_Prop("SourceWarehouseID", rsResultPos["WarehouseID"].sValue);
                        oPosProperties.set_Prop("TargetWarehouseID", 0);
                        oPosProperties.set_Prop("Quantity", rsResultPos["Quantity"].cValue);
                        oPosProperties.set_Prop("Unit", rsResultPos["Unit"].sValue);
                        // Dates are set only for new positions, so reprocessing keeps the dates of
                        // existing bookings.
                        if (rsResultPos["StockPosID"].lValue == 0)
                        {
                            oPosProperties.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
                            oPosProperties.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
                        }
                        oPosProperties.set_Prop("ReferenceInfo", rsResult["OrderID"].lValue);
                        oPosProperties.set_Prop("ReferenceEntity", "BasicProductionOrders");
                        oPosProperties.set_Prop("PosState", (int)RecordEvents.wfEnumRecordStates.RSCreated);
                        oPosProperties.set_Prop("MovementType", (int)dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.wfEnumStockMovements.smBasicProduction);   //von Fertigung

                        // ExternalProduction 11 members go the other way: into the warehouse with
                        // the assembly movement type and the product's valuation price. This
                        // matches the negated planning quantity in gbWriteDispo and the negated
                        // price in mcGetSinglePrice.
                        if (rsResultPos["ExternalProduction"].lValue == 11) // abnormal BPOMember
                        {
                            oPosProperties.set_Prop("MovementType", (int)dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.wfEnumStockMovements.stmAssemblyWarehouse);
                            oPosProperties.set_Prop("TargetWarehouseID", rsResultPos["WarehouseID"].sValue);
                            oPosProperties.set_Prop("SourceWarehouseID", 0);
                            oPosProperties.set_Prop("Price", Valuation.gcGetProductValuationPrice(oClientInfo, rsResultPos["ProductID"].lValue));
                        }

                        // Menge auf Verbrauchseinheit umrechnen (wenn in tdProductUnits hinterlegt wird die Menge korrigiert)
                        string sConsUnit = DataMethods.gsGetDBValue(oClientInfo, "ConsumptionUnit", "tdProducts",
                        "ProductID=" + oPosProperties.get_lProp("ProductID", 0).ToString());
                        // A consumption unit that differs from the position unit and has a
                        // non-zero UnitConversion in tdProductUnits replaces quantity and unit.
                        // The new quantity is the base quantity divided by the conversion and
                        // rounded commercially to UnitDecimals.
                        if (sConsUnit.bIsNotNullOrEmpty() && sConsUnit != oPosProperties.get_sProp("Unit", ""))
                        {
                            //Mengeneinheitenumrechnung
                            decimal cFactorConv = 0;
                            // No matching unit row leaves cFactorConv at 0, so quantity and unit
                            // stay as stored.
                            rsQuantities = DataMethods.grsGetDBRecordset(oClientInfo, "UnitConversion,UnitDecimals", "tdProductUnits",
                            "ProductID=" + oPosProperties.get_lProp("ProductID", 0).ToString() + " AND Unit=" + DataTools.gsStr2Sql(sConsUnit));
                            if (!rsQuantities.EOF)
                            {
                                lUnitDecimals = rsQuantities["UnitDecimals"].lValue;
                                cFactorConv = rsQuantities["UnitConversion"].cValue; //Die Angaben in der "Mengeneinheit-Rubrik" müssen dem Artikel in WaWi entsprechend z.B. Basismengeneinheit ME
                                                                                     //ansonsten bringt die Scanösung keine neuen Zeilen im entsprechenden Angebot
                            }
                            if (cFactorConv != 0)
                            {
                                // Example: BaseQuantity 250 with UnitConversion 100 and
                                // UnitDecimals 1 gives 2.5 in the consumption unit.
                                cFactor = rsResultPos["BaseQuantity"].cValue / cFactorConv;
                                oPosProperties.set_Prop("Quantity", DataTypeFunctions.gcRound(cFactor, lUnitDecimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial));
                                oPosProperties.set_Prop("Unit", sConsUnit);
                            }
                        }


                        // Variant XML for the position is attached only when the component product
                        // has dimensions.
                        bHasVariants = DataMethods.gbDBExists(oClientInfo, "DimensionID", "tdProductDimensions",
                        "ProductID=" + rsResultPos["ProductID"].lValue.ToString());

                        //Hat der Artikel Varianten dann
                        if (bHasVariants) oPosProperties.set_Prop("ProductInfo", BasicProductionMethods.gsGetPosVariantXml(oClientInfo, rsResultPos["OrderPosID"].lValue, true));

                        // Errors are cleared before booking, so the count checked on failure
                        // reflects only this booking.
                        oClientInfo.oErrors.bClear();

                        DynamicObject oEventObject2 = new DynamicObject();
                        oEventObject2.set_Prop("ResultID", lResultID);
                        oEventObject2.set_Prop("SessionID", lSessionID);
                        oEventObject2.set_Prop("rsResult", rsResult);
                        oEventObject2.set_Prop("SessionPos", oPos);
                        // The per-position before-event can change oPos before it is saved or
                        // removed.
                        SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BasicProductionProcessOrderResult", "BookStockSessionPosPart", "", oEventObject2);

                        // Speichern/Löschen auf 0 gesetzter Mengen/StockPosID von 0
                        if (rsResultPos["StockPosID"].lValue != 0 && rsResultPos["Quantity"].cValue == 0)    // Menge von > 0 auf 0 zurückgesetzt -> deshalb Lagerposition löschen
                        {
                            // A position that was booked but now has quantity 0 loses its stock
                            // position, and StockPosID is reset to 0 so a later run would create a
                            // new one.
                            bOk = oPos.bRemovePositionDirect(oClientInfo);      // deshalb Lagerposition löschen 
                            if (bOk)
                                DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionResultPos", "StockPosID=0", "OrderPosID=" + rsResultPos["OrderPosID"].lValue.ToString());
                        }
                        else
                        {
                            // After saving, the PosID the stock layer assigned is written back so
                            // the next run updates the same stock position.
                            bOk = oPos.bSavePositionDirect(oClientInfo, lSessionID, dorrador.TalsaLor.Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.SPPSave);
                            if (oPos.oProperties.get_lProp("PosID", 0) != 0) DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionResultPos", "StockPosID=" + oPos.oProperties.get_lProp("PosID", 0).ToString(), "OrderPosID=" + rsResultPos["OrderPosID"].lValue.ToString());
                        }

                        // Any failed booking rolls back the whole result. The product description
                        // is appended after the error text.
                        if (!bOk)
                        {
                            if (oClientInfo.oErrors.lCount() == 0) oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei Lagerbuchung"));
                            oClientInfo.oErrors.bAdd(Entities.gsGetEntityDesc(oClientInfo, "Products", rsResultPos["ProductID"].lValue));
                            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                            return false;
                        }
                    }

                    rsResultPos.MoveNext();
                }


                //Artikel selbst buchen
                StockSessionPos oResultPos = new StockSessionPos();
                // The produced product is booked into the result's warehouse (source 0, target
                // set) with the assembly movement type.
                DynamicObject oResultPosProperties = oResultPos.oProperties;
                oResultPosProperties.set_Prop("PosID", rsResult["StockPosID"].lValue);
                oResultPosProperties.set_Prop("SessionID", lSessionID);
                oResultPosProperties.set_Prop("ProductID", rsOrder["ProductID"].lValue);
                oResultPosProperties.set_Prop("SourceWarehouseID", 0);
                // The target warehouse comes from the result row, which glCreateOrderResult filled
                // from the stmSales lookup.
                oResultPosProperties.set_Prop("TargetWarehouseID", rsResult["WarehouseID"].sValue);
                oResultPosProperties.set_Prop("Quantity", rsResult["Quantity"].cValue);
                oResultPosProperties.set_Prop("Unit", rsResult["Unit"].sValue);
                if (rsResult["StockPosID"].lValue == 0)
                {
                    oResultPosProperties.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
                    oResultPosProperties.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
                }

                oResultPosProperties.set_Prop("ReferenceInfo", rsResult["OrderID"].lValue);
                oResultPosProperties.set_Prop("ReferenceEntity", "BasicProductionOrders");
                oResultPosProperties.set_Prop("PosState", (int)RecordEvents.wfEnumRecordStates.RSCreated);
                oResultPosProperties.set_Prop("MovementType", (int)dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions.wfEnumStockMovements.stmAssemblyWarehouse);
                // The price is the component value per unit of the result quantity, as computed by
                // mcGetSinglePrice.
                oResultPosProperties.set_Prop("Price", BasicProductionMethods.mcGetSinglePrice(oClientInfo, lResultID, rsResult["Quantity"].cValue));
                // Variantenstruktur ggf. speichern

                bHasVariants = DataMethods.gbDBExists(oClientInfo, "DimensionID", "tdProductDimensions",
                "ProductID=" + rsOrder["ProductID"].lValue.ToString());

                // Variant XML for the product comes from the result's variant and serial-number
                // rows.
                if (bHasVariants) oResultPosProperties.set_Prop("ProductInfo", BasicProductionMethods.gsGetVariantXml(oClientInfo, lResultID, true));

                // Cleared again so the failure check below sees only errors from this booking.
                oClientInfo.oErrors.bClear();


                DynamicObject oEventObject3 = new DynamicObject();
                oEventObject3.set_Prop("ResultID", lResultID);
                oEventObject3.set_Prop("SessionID", lSessionID);
                oEventObject3.set_Prop("rsResult", rsResult);
                oEventObject3.set_Prop("SessionPos", oResultPos);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BasicProductionProcessOrderResult", "BookStockSessionPos", "", oEventObject3);

                // Speichern/Löschen auf 0 gesetzter Mengen/StockPosID von 0
                if (rsResult["StockPosID"].lValue != 0 && rsResult["Quantity"].cValue == 0)    // Menge von > 0 auf 0 zurückgesetzt -> deshalb Lagerposition löschen
                {
                    bOk = oResultPos.bRemovePositionDirect(oClientInfo);    // deshalb Lagerposition löschen 
                    if (bOk)
                        DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionResults", "StockPosID=0", "ResultID=" + lResultID.ToString());
                }
                else
                {
                    // With bOnlyPositions set, only the components are booked and bOk is forced
                    // true.
                    if (!bOnlyPositions)
                    {
                        // Speicherung der Lagerbuchung für das Fertigungslos im Lager nur dann erforderlich wenn dieses nicht aus einer Platzbuchung erstellt wird (dort findet die Lagerbuchung statt)
                        bOk = oResultPos.bSavePositionDirect(oClientInfo, lSessionID, dorrador.TalsaLor.Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.SPPSave);  // Save Fertigungslos ins Lager
                        if (oResultPos.oProperties.get_lProp("PosID", 0) != 0) DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionResults", "StockPosID=" + oResultPos.oProperties.get_lProp("PosID", 0).ToString(), "ResultID=" + lResultID.ToString());
                    }
                    else
                        bOk = true;
                }


                // On failure both the component bookings and the session creation are rolled back.
                if (!bOk)
                {
                    if (oClientInfo.oErrors.lCount() == 0) oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei Lagerbuchung"));
                    oClientInfo.oErrors.bAdd(Entities.gsGetEntityDesc(oClientInfo, "Products", rsOrder["ProductID"].lValue));
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }
                if (!bOnlyPositions)
                {

                    // ProductionDate is set only once (filter IS NULL) and only for full
                    // processing. Reprocessing keeps the first date, and a result booked with
                    // bOnlyPositions is not counted in the ResultBaseQuantity recomputed next.
                    DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionResults", "ProductionDate=" + DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate),
                        "ProductionDate IS NULL AND ResultID=" + lResultID.ToString());
                }
                //Artikelergebnismenge an der Stueckliste eintragen
                DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionOrders", "ResultBaseQuantity = ISNULL((SELECT SUM(BaseQuantity) " +
                     "FROM tdBasicProductionResults " +
                     "WHERE tdBasicProductionResults.OrderID=tdBasicProductionOrders.OrderID " +
                     "AND tdBasicProductionResults.ProductionDate IS NOT NULL),0) ",
                     "OrderID=" + rsResult["OrderID"].lValue.ToString());

                // SubProposalDate comes from the order row read before processing. gbWriteDispo
                // then rebuilds planning for the new remaining quantity.
                if (DataTypeFunctions.gbDate(rsOrder["SubProposalDate"].dtValue))  //Wenn der Auftrag vordisponiert ist
                {
                    int lOrderID = rsResult["OrderID"].lValue;
                    BasicProductionMethods.gbWriteDispo(oClientInfo, lOrderID); //alte Disponierung löschen und neu erstellen (mit bedachter Restmenge)
                    //Wenn der Produktionsauftrag noch nicht abgeschlossen ist, den entsprechenden Dispo-Eintrag korrigieren:
                    if (!rsOrder["IsCompleted"].bValue)
                    {
                        // Component planning rows (MainPosID>0) are reduced by what was already
                        // booked for the same bill-of-materials position over every result of the
                        // order. This step runs only for orders not completed.
                        Recordset rsProductPlanning = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity,MainPosID,PlanningID", "tdProductPlanning", "MainPosID>0 AND PlanningType=3" +
                                                                                    " AND OrderPosID=" + lOrderID.ToString());
                        while (!rsProductPlanning.EOF)
                        {
                            // Only positions with a StockPosID count as booked, and the sum is
                            // taken over the position Quantity column.
                            decimal sumOfAlreadyPossed = DataMethods.gcGetDBValue(oClientInfo, "SUM(p.Quantity)", "tdBasicProductionResultPos p INNER JOIN tdBasicProductionResults r ON p.ResultID=r.ResultID", "p.StockPosID>0 AND r.OrderID=" + lOrderID.ToString() +
                                                                                  " AND p.ComponentPosID=" + rsProductPlanning["MainPosID"].lValue.ToString());
                            QueryParams oQueryParams = new QueryParams();
                            oQueryParams.AddParamInt("PlanningID", rsProductPlanning["PlanningID"].lValue);
                            // Example: planned 40 and booked 15 leaves 25. Planned 10 and booked
                            // 12 deletes the row.
                            if (rsProductPlanning["Quantity"].cValue > sumOfAlreadyPossed)
                            {
                                oQueryParams.AddParamCurr("Quantity", sumOfAlreadyPossed);
                                DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductPlanning", "Quantity=Quantity-@Quantity", "PlanningID=@PlanningID", oQueryParams);
                            }
                            else
                            {
                                // The row is removed when what was booked reaches or exceeds the
                                // planned quantity.
                                DataMethods2.glDBDeletePQ(oClientInfo, "tdProductPlanning", "PlanningID=@PlanningID", oQueryParams);
                            }
                            rsProductPlanning.MoveNext();
                        }
                    }

                }
                // This after-event runs inside the open transaction. A handler setting Return ends
                // the method with Result before the commit call below.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "BasicProductionMethods", "ProcessOrderResult", "", oEventObject);
                if (oEventObject.get_bProp("Return", false)) return oEventObject.get_bProp("Result", false);

                // A failed commit returns false without adding an error text.
                if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo)) return false;

                // The second after-event runs after the commit, when the bookings are already
                // stored.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "BasicProductionMethods", "ProcessOrderResult2", "", oEventObject);
                if (oEventObject.get_bProp("Return", false)) return oEventObject.get_bProp("Result", false);
                return true;


            }
            catch (wfSysException e)
            {
                // Only wfSysException is caught. It is logged through LogSysEvent rather than
                // added to the error list.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent(e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Builds the VariantInfo XML for a result's produced product. The header comes from the
        /// result, its order and the product, followed by one position per result variant row with
        /// its serial ident groups. Line breaks are removed from the XML. Returns "" when the
        /// result does not exist.
        /// </summary>
        public static string gsGetVariantXml(ClientInfo oClientInfo, int lResultID, bool bOnlyConfigs)
        {
            VariantInfo oVariantInfo;
            VariantInfoPos oPos;
            Recordset rsConfig;
            Recordset rsSerNo;
            bool bHasVariants = false;
            bool bSerialNumberPossible = false;
            int lUnitDecimals;

            // The product is reached through the order, because the result row does not store a
            // ProductID.
            rsConfig = DataMethods.grsGetDBRecordset(oClientInfo, "p.ProductID, p.ProductNumber, p.Matchcode, r.Quantity, r.Unit, r.WarehouseID, r.StockPosID, p.BaseUnit, p.BaseDecimals",
                "tdBasicProductionResults r " +
                " INNER JOIN tdBasicProductionOrders o ON r.OrderID=o.OrderID " +
                " INNER JOIN tdProducts p ON o.ProductID=p.ProductID",
                "r.ResultID=" + lResultID.ToString());

            if (rsConfig.EOF) return "";

            // Fills whether the product has variants and whether serial numbers are possible; both
            // go into the header.
            StockProductInfo.gbGetVariantInfo(oClientInfo, rsConfig["ProductID"].lValue, ref bHasVariants, ref bSerialNumberPossible);

            //Anzahl der Unit-Dezimalstellen holen
            if (rsConfig["Unit"].sValue == rsConfig["BaseUnit"].sValue)
                lUnitDecimals = rsConfig["BaseDecimals"].lValue;
            else
                lUnitDecimals = DataMethods.glGetDBValue(oClientInfo, "UnitDecimals", "tdProductUnits", "ProductID=" + rsConfig["ProductID"].lValue.ToString()
                + " AND Unit=" + DataTools.gsStr2Sql(rsConfig["Unit"].sValue));

            // Decimal places come from BaseDecimals when the result unit is the base unit,
            // otherwise from the matching tdProductUnits row.
            oVariantInfo = new VariantInfo();
            oVariantInfo.oMember.set_Prop("ProductID", rsConfig["ProductID"].lValue);
            oVariantInfo.oMember.set_Prop("ProductNumber", rsConfig["ProductNumber"].sValue);
            oVariantInfo.oMember.set_Prop("Matchcode", rsConfig["Matchcode"].sValue);
            oVariantInfo.oMember.set_Prop("Quantity", rsConfig["Quantity"].cValue);
            oVariantInfo.oMember.set_Prop("Unit", rsConfig["Unit"].sValue);
            oVariantInfo.oMember.set_Prop("UnitDecimals", lUnitDecimals);
            oVariantInfo.oMember.set_Prop("HasVariants", DataTypeFunctions.glCInt(bHasVariants));
            oVariantInfo.oMember.set_Prop("HasSerialNumbers", DataTypeFunctions.glCInt(bSerialNumberPossible));
            oVariantInfo.oMember.set_Prop("WarehouseID", rsConfig["WarehouseID"].lValue);
            // This header uses AddQuantity -1, where gsGetPosVariantXml uses 0. Apart from that
            // and the source tables, the two builders fill the same fields.
            oVariantInfo.oMember.set_Prop("AddQuantity", (-1));
            oVariantInfo.oMember.set_Prop("DisableSerialNumbers", 0);
            oVariantInfo.oMember.set_Prop("ShowAllVariants", (-1));
            oVariantInfo.oMember.set_Prop("PosID", rsConfig["StockPosID"].lValue);
            oVariantInfo.oMember.set_Prop("ShowSingle", 0);


            //Clientkonfiguration holen:
            //Varianteninfos holen
            rsConfig = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBasicProductionResultVariants", "ResultID=" + lResultID.ToString());

            // rsConfig is reused for the variant rows after the header fields have been read from
            // it.
            while (!rsConfig.EOF)
            {
                oPos = new VariantInfoPos();
                oPos.cQuantity = rsConfig["Quantity"].cValue;
                oPos.lVariantID = rsConfig["VariantID"].lValue;
                oPos.sVariantDesc = DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + oPos.lVariantID.ToString());

                //Seriennummerngruppen holen
                rsSerNo = DataMethods.grsGetDBRecordset(oClientInfo, "IdentGroup", "tdBasicProductionResultSerialNumbers", "ResultID=" + lResultID.ToString()
                    + " AND VariantID=" + rsConfig["VariantID"].lValue.ToString());
                while (!rsSerNo.EOF)
                {
                    // Each ident group stored for this result and variant is added to the
                    // position, which is the form gbSetVariantXml reads back.
                    oPos.IdentGroups.Add(rsSerNo[0].sValue, "");
                    rsSerNo.MoveNext();
                }

                oVariantInfo.VariantPositions.Add(oPos);

                rsConfig.MoveNext();
            }

            // Line breaks are replaced with "" before the XML is returned.
            return StringFunctions.Replace(oVariantInfo.sXML(bOnlyConfigs), StringFunctions.vbCrLf(), "", true);
        }


        /// <summary>
        /// Replaces a result's variant and serial-number rows with the content of the XML. A parse
        /// failure returns false before anything is deleted. The result's own Quantity and
        /// BaseQuantity are not changed.
        /// </summary>
        public static bool gbSetVariantXml(ClientInfo oClientInfo, int lResultID, string sVariantsXml)
        {
            VariantInfo oVariantInfo;
            string sql;
            decimal cBaseQuantity = 0;

            oVariantInfo = new VariantInfo();
            // bSetXml fills oMember and VariantPositions, which the rest of the method reads.
            if (!oVariantInfo.bSetXml(sVariantsXml)) return false;

            //Alte Daten der Bsp löschen		
            string sql2 = "ResultID=" + lResultID.ToString();
            // All old rows for the result are deleted, so the XML has to hold the complete variant
            // set.
            DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultVariants", sql2);
            DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultSerialNumbers", sql2);

            //Varianten speichern
            foreach (VariantInfoPos oPos in oVariantInfo.VariantPositions)
            {
                // Each variant quantity is converted with the header's unit and ProductID taken
                // from the XML, not from the database.
                ProductUnit.gbConvertToBaseUnit(oClientInfo, oPos.cQuantity, oVariantInfo.oMember.get_sProp("Unit", ""), oVariantInfo.oMember.get_lProp("ProductID", 0), ref cBaseQuantity);

                sql = "INSERT INTO tdBasicProductionResultVariants(ResultID,VariantID,Quantity,BaseQuantity) " +
                " VALUES(" + lResultID.ToString() + "," + oPos.lVariantID.ToString() + "," +
                DataTypeFunctions.Str(oPos.cQuantity) + "," + DataTypeFunctions.Str(cBaseQuantity) + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);

                //Seriennummern speichern
                foreach (object objSerNoGroup in oPos.IdentGroups)
                {
                    // Each ident group becomes one row, converted to an integer by glCInt.
                    sql = "INSERT INTO tdBasicProductionResultSerialNumbers(ResultID,VariantID,IdentGroup) " +
                    " VALUES(" + lResultID.ToString() + "," + oPos.lVariantID.ToString() + "," +
                    DataTypeFunctions.glCInt(objSerNoGroup).ToString() + ")";
                    DataMethods2.glDBExecute(oClientInfo, sql);
                }
            }
            
            // Returns true once all inserts have run.
            return true;
        }


        /// <summary>
        /// Builds the same kind of XML as gsGetVariantXml for a single result position. The product
        /// comes directly from the position row, and variant and serial rows are read per
        /// OrderPosID.
        /// </summary>
        public static string gsGetPosVariantXml(ClientInfo oClientInfo, int lOrderPosID, bool bOnlyConfigs)
        {
            VariantInfo oVariantInfo;
            VariantInfoPos oPos;
            Recordset rsConfig;
            Recordset rsSerNo;
            bool bHasVariants = false;
            bool bSerialNumberPossible = false;
            int lUnitDecimals;

            // The position row supplies quantity, unit, warehouse and StockPosID, and the joined
            // product supplies number, matchcode and base-unit data.
            rsConfig = DataMethods.grsGetDBRecordset(oClientInfo, "p.ProductID, p.ProductNumber, p.Matchcode, r.Quantity, r.Unit, r.WarehouseID, r.StockPosID, p.BaseUnit, p.BaseDecimals",
                "tdBasicProductionResultPos r " +
                " INNER JOIN tdProducts p ON r.ProductID=p.ProductID ", "r.OrderPosID=" + lOrderPosID.ToString());
            if (rsConfig.EOF) return "";

            StockProductInfo.gbGetVariantInfo(oClientInfo, rsConfig["ProductID"].lValue, ref bHasVariants, ref bSerialNumberPossible);

            //Anzahl der Unit-Dezimalstellen holen
            if (rsConfig["Unit"].sValue == rsConfig["BaseUnit"].sValue)
                lUnitDecimals = rsConfig["BaseDecimals"].lValue;
            else
                lUnitDecimals = DataMethods.glGetDBValue(oClientInfo, "UnitDecimals", "tdProductUnits", "ProductID=" + rsConfig["ProductID"].lValue.ToString()
                    + " AND Unit=" + DataTools.gsStr2Sql(rsConfig["Unit"].sValue));

            oVariantInfo = new VariantInfo();
            oVariantInfo.oMember.set_Prop("ProductID", rsConfig["ProductID"].lValue);
            oVariantInfo.oMember.set_Prop("ProductNumber", rsConfig["ProductNumber"].sValue);
            oVariantInfo.oMember.set_Prop("Matchcode", rsConfig["Matchcode"].sValue);
            oVariantInfo.oMember.set_Prop("Quantity", rsConfig["Quantity"].cValue);
            oVariantInfo.oMember.set_Prop("Unit", rsConfig["Unit"].sValue);
            oVariantInfo.oMember.set_Prop("UnitDecimals", lUnitDecimals);
            oVariantInfo.oMember.set_Prop("HasVariants", DataTypeFunctions.glCInt(bHasVariants));
            oVariantInfo.oMember.set_Prop("HasSerialNumbers", DataTypeFunctions.glCInt(bSerialNumberPossible));
            oVariantInfo.oMember.set_Prop("WarehouseID", rsConfig["WarehouseID"].lValue);
            // This header uses AddQuantity 0, where the result-level builder uses -1.
            oVariantInfo.oMember.set_Prop("AddQuantity", (Object)0);
            oVariantInfo.oMember.set_Prop("DisableSerialNumbers", (Object)0);
            oVariantInfo.oMember.set_Prop("ShowAllVariants", (Object)(-1));
            oVariantInfo.oMember.set_Prop("PosID", rsConfig["StockPosID"].lValue);
            oVariantInfo.oMember.set_Prop("ShowSingle", (Object)0);

            //Clientkonfiguration holen:
            //Varianteninfos holen
            rsConfig = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBasicProductionResultPosVariants", "OrderPosID=" + lOrderPosID.ToString());

            while (!rsConfig.EOF)
            {
                oPos = new VariantInfoPos();
                oPos.cQuantity = rsConfig["Quantity"].cValue;
                oPos.lVariantID = rsConfig["VariantID"].lValue;
                oPos.sVariantDesc = DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + oPos.lVariantID.ToString());

                //Seriennummerngruppen holen
                rsSerNo = DataMethods.grsGetDBRecordset(oClientInfo, "IdentGroup", "tdBasicProductionResultPosSerialNumbers", "OrderPosID=" + lOrderPosID.ToString()
                    + " AND VariantID=" + rsConfig["VariantID"].lValue.ToString());
                while (!rsSerNo.EOF)
                {
                    oPos.IdentGroups.Add(rsSerNo[0].sValue, "");
                    rsSerNo.MoveNext();
                }

                oVariantInfo.VariantPositions.Add(oPos);

                rsConfig.MoveNext();
            }

            // Line breaks are replaced with "" here as well.
            return StringFunctions.Replace(oVariantInfo.sXML(bOnlyConfigs), StringFunctions.vbCrLf(), "", true);
        }

        /// <summary>
        /// The position counterpart of gbSetVariantXml: parses the XML and then replaces the
        /// variant and serial-number rows for one OrderPosID.
        /// </summary>
        public static bool gbSetPosVariantXml(ClientInfo oClientInfo, int lOrderPosID, string sVariantsXml)
        {
            VariantInfo oVariantInfo = null;
            string sql;
            decimal cBaseQuantity = 0;
            oVariantInfo = new VariantInfo();
            // A parse failure returns false before any delete.
            if (!oVariantInfo.bSetXml(sVariantsXml)) return false;

            //Alte Daten der Bsp löschen		
            string sql2 = "OrderPosID=" + lOrderPosID.ToString();
            DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultPosVariants", sql2);
            DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionResultPosSerialNumbers", sql2);

            //Varianten speichern
            foreach (VariantInfoPos oPos in oVariantInfo.VariantPositions)
            {
                // The base quantity is converted per variant with the unit and ProductID taken
                // from the XML header.
                ProductUnit.gbConvertToBaseUnit(oClientInfo, oPos.cQuantity, oVariantInfo.oMember.get_sProp("Unit", ""), oVariantInfo.oMember.get_lProp("ProductID", 0), ref cBaseQuantity);
                sql = "INSERT INTO tdBasicProductionResultPosVariants(OrderPosID,VariantID,Quantity,BaseQuantity) " +
                " VALUES(" + lOrderPosID.ToString() + "," + oPos.lVariantID.ToString() + "," +
                DataTypeFunctions.Str(oPos.cQuantity) + "," + DataTypeFunctions.Str(cBaseQuantity) + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);


                //Seriennummern speichern
                foreach (object objSerNoGroup in oPos.IdentGroups)
                {
                    sql = "INSERT INTO tdBasicProductionResultPosSerialNumbers(OrderPosID,VariantID,IdentGroup) " +
                    " VALUES(" + lOrderPosID.ToString() + "," + oPos.lVariantID.ToString() + "," +
                    DataTypeFunctions.glCInt(objSerNoGroup).ToString() + ")";
                    DataMethods2.glDBExecute(oClientInfo, sql);
                }
            }

            return true;
        }




        /// <summary>
        /// Reports whether the product's product type has IsStock set. gbProcessOrderResult books
        /// only positions for which this returns true.
        /// </summary>
        public static bool gbStock(ClientInfo oClientInfo, int lProductID)
        {
            int lProductType;

            // The product type ID is read first, and its tdProductTypes row then supplies the
            // flag.
            lProductType = DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts", "ProductID=" + lProductID.ToString()); //Artikelart des Bschuldigten
            return DataMethods.gbGetDBValue(oClientInfo, "IsStock", "tdProductTypes", "ProductTypeID=" + lProductType.ToString());
        }

        /// <summary>
        /// Sums the component value of a result and divides it by the result quantity. For each
        /// position a base-unit price is multiplied by the position's BaseQuantity, negated when
        /// ExternalProduction is 11. Example: positions 2 × 5.00 and 3 × 4.00 give 22.00. With a
        /// result quantity of 2 the price is 11.00. A quantity of 0 returns the undivided total.
        /// </summary>
        private static decimal mcGetSinglePrice(ClientInfo oClientinfo, int lResultID, decimal cQuantity)
        {
            decimal cSinglePrice = 0;
            decimal cPrice = 0;
            Recordset rsResultPos = DataMethods.grsGetDBRecordset(oClientinfo, "pos.ProductID, pos.BaseQuantity, pos.OrderPosID, pos.StockPosID, cp.ExternalProduction", "tdBasicProductionResultPos pos LEFT JOIN tdComponentPos cp ON pos.ComponentPosID = cp.ComponentPosID", "ResultID=" + lResultID.ToString());
            int lProductID;
            string sFilter;
            bool bDivDependent, bVariantPrices;
            Recordset rsVariant;
            // BasicProductionUseStockPrices switches on the price path that uses prices from stock
            // bookings.
            bool bSalesPricesFromStock = GeneralProperties.gbGetGeneralProperty(oClientinfo, "BasicProductionUseStockPrices", false);
            while (!rsResultPos.EOF)
            {
                lProductID = rsResultPos["ProductID"].lValue;
                rsVariant = null;
                // Division dependency and variant prices are read per product, and they choose the
                // tdProductStockInfo filter.
                bDivDependent = DataMethods.glGetDBValue(oClientinfo, "DivisionDependency", "tdProducts", "ProductID=" + lProductID.ToString()) != 0;
                bVariantPrices = DataMethods.glGetDBValue(oClientinfo, "VariantPrices", "tdProducts", "ProductID=" + lProductID.ToString()) != 0;

                if (bVariantPrices)
                {
                    rsVariant = DataMethods.grsGetDBRecordset(oClientinfo, "VariantID,BaseQuantity", "tdBasicProductionResultPosVariants", "OrderPosID=" + rsResultPos["OrderPosID"].lValue.ToString());
                    // With no variant rows, rsVariant becomes null, so the position falls through
                    // to the price without a variant.
                    if (rsVariant.EOF) rsVariant = null;
                }
                // The stock price path needs both the general property and the product's
                // SalesValuationPriceFromStock flag. It takes the price of the stock position
                // booked for this result position.
                if (bSalesPricesFromStock && DataMethods.gbGetDBValue(oClientinfo, "SalesValuationPriceFromStock", "tdProducts", "ProductID=" + lProductID.ToString()))
                {
                    // Problem here: if the bookings are posted on several different warehouses this logic breaks down
                    int lPosID = rsResultPos["StockPosID"].lValue;
                    cSinglePrice = DataMethods.gcGetDBValue(oClientinfo, "Price", "tdStockSessionPos WITH (NOLOCK)", "PosID=" + lPosID.ToString());
                    string sSessionPosUnit = DataMethods.gsGetDBValue(oClientinfo, "Unit", "tdStockSessionPos WITH (NOLOCK)", "PosID=" + lPosID.ToString());
                    //Zu korrigierender Faktor
                    decimal cFactor = 0;
                    bool bReciprocal = false;
                    ProductUnit.gbGetUnitConversion(oClientinfo, lProductID, ref cFactor, ref bReciprocal, sSessionPosUnit);

                    // Only a factor other than 0 and 1 changes the price. Example: price 10 with
                    // factor 12 gives 10 / 12 when reciprocal and 120 otherwise.
                    if (cFactor != 0 && cFactor != 1)
                    {
                        if (bReciprocal) cSinglePrice = cSinglePrice / cFactor; else cSinglePrice = cSinglePrice * cFactor;
                    }
                }
                else if (bVariantPrices && rsVariant != null)
                {
                    // Each variant row sets cSinglePrice again, so the price that gets multiplied
                    // is the one found for the last variant row.
                    while (!rsVariant.EOF)
                    {
                        sFilter = "ProductID=" + lProductID.ToString() + " AND VariantID=" + rsVariant["VariantID"].lValue.ToString();

                        if (bDivDependent)
                            sFilter += " AND DivisionNr=" + oClientinfo.oClientProperties.lDivisionNr.ToString();
                        else
                            sFilter += " AND DivisionNr=0";
                        // Division-dependent products use the client's division. All others use
                        // the row stored with DivisionNr 0.
                        cSinglePrice = DataMethods.gcGetDBValue(oClientinfo, "ValuationPrice", "tdProductStockInfo", sFilter);
                        rsVariant.MoveNext();
                    }
                }
                else
                {
                    sFilter = "ProductID=" + lProductID.ToString() + " AND VariantID=0";
                    if (bDivDependent)
                        sFilter += " AND DivisionNr=" + oClientinfo.oClientProperties.lDivisionNr.ToString();
                    else
                        sFilter += " AND DivisionNr=0";
                    cSinglePrice = DataMethods.gcGetDBValue(oClientinfo, "ValuationPrice", "tdProductStockInfo", sFilter);
                }
                // The sign flip matches the reversed booking direction that gbProcessOrderResult
                // uses for these members.
                if (rsResultPos["ExternalProduction"].lValue == 11) // abnormal BPOMember
                {
                    cSinglePrice = -cSinglePrice;                   // need to negate price value because positions are buy in complete value
                }
                // BaseQuantity is used because every price path yields a price per base unit.
                cPrice += cSinglePrice * rsResultPos["BaseQuantity"].cValue;    //cSinglePrice ist Basismengeneinheit
                rsResultPos.MoveNext();
            }
            // The total is divided by the quantity in the result's entered unit, which is the
            // quantity booked for the product.
            if (cQuantity != 0) cPrice = cPrice / cQuantity;
            return cPrice;
        }

        /// <summary>
        /// Updated a follow-up entry by removing assignment if any
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lBasicProductionResultID"></param>
        /// <returns>true if succeeded</returns>
        public static bool gbFollowUpClearAssignment(ClientInfo oClientInfo, int lBasicProductionResultID)
        {
            try
            {
                // Device part assignments are found through the follow-up rows, so they are
                // deleted first. Deleting the follow-up rows first would empty the subquery.
                DataMethods2.glDBDelete(oClientInfo, "tdDevicePartAssignments",
                    "AssignmentID IN " +
                        " (SELECT DevicePartAssignmentID FROM tdBasicProductionFollowUpAssignments " +
                        "  WHERE BasicProductionResultID=" + lBasicProductionResultID.ToString() + ")");
                // Every follow-up row of the result is removed, whatever its source or target.
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionFollowUpAssignments",
                    "BasicProductionResultID=" + lBasicProductionResultID.ToString());

                return true;

            }
            catch (Exception e)
            {
                // Any exception becomes an error text, and the method returns false instead of
                // throwing.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:") + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Set an assignment for the follow-up entry
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lBasicProductionResultID">The main entry in the follow up history</param>
        /// <param name="lAddPosProductID">Product ID of assign source</param>
        /// <param name="lAddPosVariantID">Product Variant ID of assign source</param>
        /// <param name="lAddPosIdentGroup">Variant Identification Group of assign source</param>
        /// <param name="lRemovePosID">Position in Product History</param>
        /// <param name="lRemovePosProductID">Product ID of assignment target</param>
        /// <param name="lRemovePosVariantID">Product Variant ID of assignment target</param>
        /// <param name="lRemovePosIdentGroup">Variant Identification Group of assignment target</param>
        /// <param name="cQuantityAssign">The assigned quantity</param>
        /// <param name="bAddQuantity">True if value is to be added to existing assignment, false if override</param>
        /// <returns>true if succeeded</returns>
        public static bool gbSetFollowUpAssignment(ClientInfo oClientInfo, int lBasicProductionResultID
              , int lAddPosProductID, int lAddPosVariantID, int lAddPosIdentGroup, int lRemovePosID
              , int lRemovePosProductID, int lRemovePosVariantID, int lRemovePosIdentGroup, decimal cQuantityAssign, bool bAddQuantity)
        {
            // sqlFilter identifies one follow-up row by all eight key values and is reused for the
            // update, the device link and the final cleanup.
            string sqlInsert = null, sqlFilter = null;
            bool bHasDimIDNr;
            try
            {
                // A product that has dimensions needs a variant or an ident group on the source
                // side. Without either, the assignment is refused.
                bHasDimIDNr = DataMethods.gbDBExists(oClientInfo, "DimensionID", "tdProductDimensions", "ProductID=" + lAddPosProductID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (bHasDimIDNr && lAddPosVariantID == 0 && lAddPosIdentGroup == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie eine Variante des produzierten Artikels. Die Zuordnung kann nicht erstellt werden."));
                    return false;
                }


                // Placeholders are replaced by number text. There is no $2$, and $10$ is left
                // alone when $1$ is replaced because the character after 1 in $10$ is 0, not $.
                sqlFilter = "BasicProductionResultID=$1$ and AddPosProductID=$3$ and AddPosVariantID=$4$ and AddPosIdentGroup=$5$"
                 + " and RemovePosID=$6$ and RemovePosProductID=$7$ and RemovePosVariantID=$8$ and RemovePosIdentGroup=$9$";

                // Replace is called with the integer values directly, producing unquoted numbers
                // in the SQL text.
                sqlFilter = StringFunctions.Replace(sqlFilter, "$1$", lBasicProductionResultID);
                sqlFilter = StringFunctions.Replace(sqlFilter, "$3$", lAddPosProductID);
                sqlFilter = StringFunctions.Replace(sqlFilter, "$4$", lAddPosVariantID);
                sqlFilter = StringFunctions.Replace(sqlFilter, "$5$", lAddPosIdentGroup);
                sqlFilter = StringFunctions.Replace(sqlFilter, "$6$", lRemovePosID);
                sqlFilter = StringFunctions.Replace(sqlFilter, "$7$", lRemovePosProductID);
                sqlFilter = StringFunctions.Replace(sqlFilter, "$8$", lRemovePosVariantID);
                sqlFilter = StringFunctions.Replace(sqlFilter, "$9$", lRemovePosIdentGroup);


                // With an existing row, bAddQuantity adds cQuantityAssign to QuantityRemove,
                // otherwise it overwrites it. Example: 3 stored and 2 assigned gives 5 when adding
                // and 2 when overwriting.
                if (DataMethods.gbDBExists(oClientInfo, "BasicProductionResultID", "tdBasicProductionFollowUpAssignments", sqlFilter, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    if (bAddQuantity)
                        DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionFollowUpAssignments", "QuantityRemove= QuantityRemove + "
                            + DataTypeFunctions.Str(cQuantityAssign), sqlFilter);
                    else
                        DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionFollowUpAssignments", "QuantityRemove="
                            + DataTypeFunctions.Str(cQuantityAssign), sqlFilter);

                    // A linked device part assignment gets cQuantityAssign as its quantity when
                    // both that ID and the quantity are positive.
                    int lDevicePartAssignmentID = DataMethods.glGetDBValue(oClientInfo, "DevicePartAssignmentID", "tdBasicProductionFollowUpAssignments", sqlFilter);
                    if (lDevicePartAssignmentID > 0 & cQuantityAssign > 0)
                        DataMethods2.glDBUpdate(oClientInfo, "tdDevicePartAssignments", "Quantity=" + DataTypeFunctions.Str(cQuantityAssign), "AssignmentID=" + lDevicePartAssignmentID);

                }
                else
		{
                    // A new row stores cQuantityAssign as QuantityRemove without a device link.
                    // The link is added below only when a device can be set up.
                    sqlInsert = "INSERT tdBasicProductionFollowUpAssignments(BasicProductionResultID,AddPosProductID,AddPosVariantID,AddPosIdentGroup,RemovePosID,RemovePosProductID,RemovePosVariantID,RemovePosIdentGroup,QuantityRemove)"
                    + " VALUES($1$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$)";
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$1$", lBasicProductionResultID);
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$3$", lAddPosProductID);
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$4$", lAddPosVariantID);
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$5$", lAddPosIdentGroup);
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$6$", lRemovePosID);
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$7$", lRemovePosProductID);
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$8$", lRemovePosVariantID);
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$9$", lRemovePosIdentGroup);
                    // $10$ is replaced last, after all shorter placeholders have been replaced.
                    sqlInsert = StringFunctions.Replace(sqlInsert, "$10$", DataTypeFunctions.Str(cQuantityAssign));

                    DataMethods2.glDBExecute(oClientInfo, sqlInsert);
                    
                    // Only a source with a positive ident group can get a device. It also needs a
                    // device dimension on its product and a serial number stored for that group,
                    // variant and dimension.
                    if (lAddPosIdentGroup >0)
                    {
                        //Make sure Serial Number already exist 
                        int lDeviceDimension = DataMethods.glGetDBValue(oClientInfo, "d.DimensionID", "tdProductDimensions pd INNER JOIN tdDimensions d on pd.DimensionID=d.DimensionID", "Productid=" + lAddPosProductID + " And IsDevice=-1");
                        if (lDeviceDimension>0)
                        {
                            string sSerialNumber = DataMethods.gsGetDBValue(oClientInfo, "SerialNumber", "tdSerialNumbers", "IdentGroup=" + lAddPosIdentGroup + " AND ProductID=" + lAddPosProductID + " AND VariantID=" + lAddPosVariantID + " AND DimensionID=" + lDeviceDimension);
                            if (!string.IsNullOrEmpty(sSerialNumber))
                            {
                                // A device is created from the source's serial number and the
                                // removed part is assigned to it with the booking date. The
                                // returned assignment ID is then stored on the follow-up row.
                                int lDeviceID = DeviceTools.glCreateDevice(oClientInfo, lAddPosIdentGroup, lAddPosProductID, lAddPosVariantID, lDeviceDimension, sSerialNumber);
                                int lDevicePartAssignmentID = 0;
                                lDevicePartAssignmentID = DeviceTools.glAssignPartToDevice(oClientInfo, lDeviceID, lRemovePosProductID, lRemovePosVariantID, lRemovePosIdentGroup, cQuantityAssign, oClientInfo.oClientProperties.dtBookingDate);
                                if (lDevicePartAssignmentID > 0) DataMethods2.glDBUpdate(oClientInfo, "tdBasicProductionFollowUpAssignments", "DevicePartAssignmentID=" + lDevicePartAssignmentID, sqlFilter);
                            }

                        }

                    }

                }

                // Rows whose QuantityRemove is now 0 are deleted together with their device part
                // assignments. Overwriting a row with 0 therefore removes the assignment.
                sqlFilter += " and QuantityRemove=0";
                DataMethods2.glDBDelete(oClientInfo, "tdDevicePartAssignments", "AssignmentID IN (SELECT DevicePartAssignmentID FROM tdBasicProductionFollowUpAssignments WHERE " + sqlFilter + ")");
                DataMethods2.glDBDelete(oClientInfo, "tdBasicProductionFollowUpAssignments", sqlFilter);

                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:") + e.Message);
                return false;
            }
        }

        public static bool gIsCompleteAssigned(ClientInfo oClientInfo, int lBasicProductionResultID)
        {

            // gIsCompleteAssigned returns true when every position, product and variant group of
            // the result has follow-up quantities that add up to the position's BaseQuantity.
            // Positions without a variant row are left out by the inner join.
            string sqlTable = "";
            sqlTable = "tdBasicProductionOrders o " + StringFunctions.vbCrLf()
                + " INNER JOIN tdBasicProductionResults r on o.OrderID=r.OrderID " + StringFunctions.vbCrLf()
                + " INNER JOIN tdBasicProductionResultPos rp ON r.ResultID=rp.ResultID " + StringFunctions.vbCrLf()
                + " INNER JOIN tdBasicProductionResultPosVariants rpv ON rp.OrderPosID=rpv.OrderPosID " + StringFunctions.vbCrLf()
                + " LEFT JOIN tdBasicProductionResultPosSerialNumbers rps ON rp.OrderPosID=rps.OrderPosID AND rpv.VariantID=rps.VariantID " + StringFunctions.vbCrLf()
                + " LEFT JOIN tdBasicProductionFollowUpAssignments fua ON rp.OrderPosID=isNull(fua.RemovePosID,0) " + StringFunctions.vbCrLf()
                + StringFunctions.vbCrLf() + " AND rp.ProductID=isNull(fua.RemovePosProductID,0) " + StringFunctions.vbCrLf()
                + " AND isNull(rpv.VariantID,0)= isNull(fua.RemovePosVariantID, 0) " + StringFunctions.vbCrLf()
                + " AND isNull(rps.IdentGroup,0)= isNull(fua.RemovePosIdentGroup, 0)" + StringFunctions.vbCrLf();


            // The grouping text carries the HAVING clause, so only groups whose assigned sum
            // differs from BaseQuantity are returned. Example: BaseQuantity 5 with 3 + 2 assigned
            // is excluded. An empty set means complete.
            Recordset rsResultPosBPO = DataMethods.grsGetDBRecordset(oClientInfo, "rp.OrderPosID", sqlTable,
             "r.ResultID = " + lBasicProductionResultID.ToString(), //Filter
              "rp.OrderPosID,rp.ProductID,rpv.VariantID HAVING SUM(isNull(fua.QuantityRemove, 0)) <> MAX(rp.BaseQuantity)"); //Gruppierung

            // EOF means no group has an open difference, so the result counts as fully assigned.
            if (rsResultPosBPO.EOF)
            {
                return true;
            }
            else
            {
                return false;
            }

        }



        public static bool gbFollowUpAutoAssignment(ClientInfo oClientInfo, int lBasicProductionResultID)
        {

            try
            {

                //Recordsets for Assignment
                string sqlFields = null, sqlTable = null, sqlFilter = null, sqlGroup = null;
                // Holds the quantity of the current single assignment. It is the smaller of the
                // remaining need and the target's available quantity.
                decimal cAssignVal;
                cAssignVal = 0;

                // Sources are the result's produced variants and ident groups. A unit that has a
                // serial number counts as 1, otherwise the variant's base quantity is used.
                sqlFields = "r.ResultID,o.ProductID,rv.VariantID,rsn.IdentGroup, pv.VariantDesc,CASE WHEN sn.SerialNumber IS NOT NULL THEN 1 ELSE rv.BaseQuantity END as BaseQuantity ,o.Unit";
                sqlTable = "tdBasicProductionOrders o "
                          + StringFunctions.vbCrLf() + " INNER JOIN tdProducts p on o.ProductID=p.ProductID  "
                          + StringFunctions.vbCrLf() + " INNER JOIN tdBasicProductionResults r on o.OrderID=r.OrderID  "
                          + StringFunctions.vbCrLf() + " LEFT JOIN tdBasicProductionResultVariants rv ON r.ResultID=rv.ResultID"
                          + StringFunctions.vbCrLf() + " LEFT JOIN tdProductVariants pv on pv.VariantID = rv.VariantID"
                          + StringFunctions.vbCrLf() + " LEFT JOIN tdBasicProductionResultSerialNumbers rsn on r.ResultID=rsn.ResultID"
                          + StringFunctions.vbCrLf() + " LEFT JOIN tdSerialNumbers sn on sn.IdentGroup = rsn.IdentGroup"
                          + StringFunctions.vbCrLf() + " AND sn.VariantID = rv.VariantID AND sn.ProductID=o.ProductID";

                sqlFilter = "r.ResultID = " + lBasicProductionResultID.ToString();
                sqlGroup = "rv.VariantID,rsn.IdentGroup";

                // Grouped by variant and ident group, so each serialized unit becomes its own
                // source row.
                Recordset rsVariantAssignSource = DataMethods.grsGetDBRecordset(oClientInfo, sqlFields, sqlTable, sqlFilter, "", sqlGroup);

                //Recordsets of Assignment target
                sqlFields = "rp.OrderPosID,rp.Quantity,rp.ProductID, cp.Quantity as ComponentQuantity";
                // Targets are the result's positions, with the component quantity needed per
                // produced unit taken from tdComponentPos.
                sqlTable = "tdBasicProductionResultPos rp "
                    + StringFunctions.vbCrLf() + " INNER JOIN tdComponentPos cp on rp.ComponentPosID=cp.ComponentPosID "
                    + StringFunctions.vbCrLf();

                sqlFilter = "rp.ResultID = " + lBasicProductionResultID.ToString();
                sqlGroup = "rp.OrderPosID";

                // Grouped by position, so each target position is handled once by the loop below.
                Recordset rsPositionAssignTarget = DataMethods.grsGetDBRecordset(oClientInfo, sqlFields, sqlTable, sqlFilter, "", sqlGroup);

                // For each target position, every source unit takes its share of the position's
                // variant and serial rows, and each share is recorded with gbSetFollowUpAssignment
                // in add mode.
                while (!rsPositionAssignTarget.EOF)
                {
                    // Each target position works on a recordset obtained from grsCopyRecordset of
                    // the source set.
                    Recordset rsVariant = DataTools.grsCopyRecordset(rsVariantAssignSource);

                    // A target row with an ident group offers quantity 1, otherwise the variant
                    // row's quantity is offered.
                    sqlFields = "rpv.VariantID,CASE WHEN rpsn.IdentGroup IS NOT NULL THEN 1 ELSE rpv.Quantity END as Quantity,rpsn.IdentGroup,cp.BaseQuantity as ComponentPosBaseQuantity";
                    sqlTable = "tdBasicProductionResultPos rp "
                        + StringFunctions.vbCrLf() + " INNER JOIN tdComponentPos cp on rp.ComponentPosID=cp.ComponentPosID "
                        + StringFunctions.vbCrLf() + " LEFT JOIN tdBasicProductionResultPosVariants rpv ON rp.OrderPosID=rpv.OrderPosID "
                        + StringFunctions.vbCrLf() + " LEFT JOIN tdBasicProductionResultPosSerialNumbers rpsn ON rp.OrderPosID=rpsn.OrderPosID AND rpv.VariantID=rpsn.VariantID "
                        + StringFunctions.vbCrLf();

                    // The OR condition takes the position's rows whether or not the position has
                    // variant rows.
                    sqlFilter = "(rp.OrderPosID=" + rsPositionAssignTarget["OrderPosID"].lValue.ToString() + " or rpv.OrderPosID=" + rsPositionAssignTarget["OrderPosID"].lValue.ToString() + ")";
                    sqlGroup = "rp.OrderPosID, rpv.VariantID,rpsn.IdentGroup";

                    Recordset rsVariantPosAssignTarget = DataMethods.grsGetDBRecordset(oClientInfo, sqlFields, sqlTable, sqlFilter, "", sqlGroup);

                    // Positions without target rows are skipped. A source whose need comes out as
                    // 0 or less ends the source loop for this position.
                    if (!rsVariantPosAssignTarget.EOF)
                    {
                        //Validate position for assignment #bm82996 Performence improve
                        while (!rsVariant.EOF)
                        {
                            //Check position for supported component
                            decimal cCountPosComponent = rsPositionAssignTarget["ComponentQuantity"].cValue * rsVariant["BaseQuantity"].cValue;
                            //Tabelle ResultPos tdBasicProductionResultPosVariants Keine Eingabe keine Variant -> Keine Assignment
                            if (cCountPosComponent > 0)
                            {
                                //Start assignment with open quantity
                                while (!rsVariantPosAssignTarget.EOF)
                                {
                                    // When the need reaches 0, the remaining target rows are
                                    // skipped for this source.
                                    if (cCountPosComponent > 0)
                                    {
                                        if (rsVariant["BaseQuantity"].cValue > 0)
                                        {
                                            if (rsVariant["BaseQuantity"].cValue > 0 && rsVariantPosAssignTarget["Quantity"].cValue > 0)
                                            {

                                                // Example: a need of 2 against targets offering 1
                                                // and 3 assigns 1 from the first and then 1 from the
                                                // second, leaving 2 on the second.
                                                if (cCountPosComponent <= rsVariantPosAssignTarget["Quantity"].cValue)
                                                    cAssignVal = cCountPosComponent;
                                                else
                                                    cAssignVal = rsVariantPosAssignTarget["Quantity"].cValue;

                                                if (cAssignVal > 0)
                                                {
                                                    cCountPosComponent = cCountPosComponent - cAssignVal;

                                                    // Available quantities are lowered in the
                                                    // recordsets, so later sources see less left on the
                                                    // same target rows.
                                                    rsPositionAssignTarget["Quantity"].Value = rsPositionAssignTarget["Quantity"].cValue - cAssignVal;
                                                    rsVariantPosAssignTarget["Quantity"].Value = rsVariantPosAssignTarget["Quantity"].cValue - cAssignVal;

                                                    // Add mode is used, so repeated assignments to the
                                                    // same key add up in QuantityRemove.
                                                    bool bAssigned = gbSetFollowUpAssignment(oClientInfo, lBasicProductionResultID, rsVariant["ProductID"].lValue, rsVariant["VariantID"].lValue, rsVariant["IdentGroup"].lValue
                                                        , rsPositionAssignTarget["OrderPosID"].lValue, rsPositionAssignTarget["ProductID"].lValue, rsVariantPosAssignTarget["VariantID"].lValue, rsVariantPosAssignTarget["IdentGroup"].lValue
                                                        , cAssignVal, true);
                                                }
                                            }

                                        }
                                    }
                                    else
                                    { break; }
                                    // The next target row is tried while need remains.
                                    rsVariantPosAssignTarget.MoveNext();
                                }
                                //Decrement the quantity remaining to assign
                                rsVariant["BaseQuantity"].Value = rsVariant["BaseQuantity"].cValue - 1;//decrement one by one
                                // Target rows are rewound, so the next source starts again from
                                // the first one.
                                rsVariantPosAssignTarget.MoveFirst();
                                rsVariant.MoveNext();
                            }
                            else
                            { break; }
                        }
                    }
                    rsPositionAssignTarget.MoveNext();
               }
                // The outcome is whatever gIsCompleteAssigned finds after all positions are
                // handled, so a partial distribution returns false without an error text.
                if (gIsCompleteAssigned(oClientInfo, lBasicProductionResultID))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            catch (Exception e)
            {
                // Any exception becomes an error text and a false return.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:")
                   + e.Message);
                return false;
            }
        }
    }
}
