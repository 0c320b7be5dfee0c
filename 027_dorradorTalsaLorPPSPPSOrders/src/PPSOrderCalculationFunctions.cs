/*
 * Rebuilds the tdPPSOrderCalculation rows of a production order, either as plan rows with
 * PPSJournalID 0 or as rows taken from booking journals with PPSJournalID above 0. Each public
 * entry point first deletes its own kind of rows for the order. It then walks the order's position
 * tree depth-first and dispatches each position by its type: product and component positions
 * produce material rows, and work-process positions produce cost and time rows. Every row is
 * written by one insert helper, which takes a fresh record ID and raises an event for each row.
 * Material values fall back to stock-info prices or a supplier purchase price for default cost
 * types that the product does not define itself.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share nothing in memory. The only state
    /// passed between the plan pass and the journal pass is what sits in tdPPSOrderCalculation, and
    /// the journal pass for product positions reads the plan rows back from there.
    /// </summary>
    public class PPSOrderCalculationFunctions
    {
        #region Kalkulationswerte zu PPSAuftrag holen

        /// <summary>
        /// Kalkulationswerte zu PPSAuftrag holen 
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="lPPSOrderID">ManufacturingOrderID</param>
        /// <returns>Funktionsergebnis</returns>
        public static bool gbSetJournalCostInfo(ClientInfo oclientinfo, Int32 lPPSOrderID)
        {
            // The order is loaded by ID first. If loading fails, false is returned before anything
            // is deleted, so existing journal rows stay as they are.
            PPSOrder oPPSOrder = new PPSOrder();
            if (!oPPSOrder.bLoad(oclientinfo, lPPSOrderID, false, true, true))
                return false;

            // Bestätigungsmenge des kompletten Auftrags holen
            Decimal cQuantity = oPPSOrder.oStates.get_cProp("State5", 0M);

            // The State5 value of the whole order is passed unchanged to every position as the
            // quantity of this journal run.
            return gbSetJournalCostInfo(oclientinfo, oPPSOrder, cQuantity);
        }

        /// <summary>
        /// Kalkulationswerte zu PPSAuftrag holen
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrder">PPSAuftrag</param>
        /// <param name="cQuantity">Menge für Berechnung der Kosten</param>
        /// <returns>Funktionsergebnis</returns>
        public static bool gbSetJournalCostInfo(ClientInfo oclientinfo, PPSOrder oPPSOrder, Decimal cQuantity)
        {
            // Alle Einträge für diesen Auftrag löschen
            DataMethods2.glDBDelete(oclientinfo, "tdPPSOrderCalculation", "PPSOrderID=" + oPPSOrder.oMember.get_lProp("PPSOrderID", 0).ToString() + " and PPSJournalID>0");

            // Für jede AuftragsPos PPS-Kalkulationseinträge erzeugen
            foreach (PPSOrderPos oposition in oPPSOrder.oPositions)
            {
                // The first position that reports failure ends the run with false. In that case
                // the RefreshCalculationValues event below is not raised.
                if (!mbSetJournalPosCostInfo(oclientinfo, oposition, cQuantity))
                    return false;
            }

            // Eventhandler aufrufen
            DynamicObject oPPSParams = new DynamicObject();
            // Handlers receive the loaded order object and the quantity used, under the property
            // names PPSOrder and Quantity.
            oPPSParams.set_Prop("PPSOrder", oPPSOrder);
            oPPSParams.set_Prop("Quantity", cQuantity);
            // Raised only after every top-level position and its children were processed without a
            // false result. The return value of the event call is not checked, so the method still
            // returns true.
            SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPSOrder", "RefreshCalculationValues", "", oPPSParams);

            return true;
        }
        #endregion

        #region Kalkulationswerte zu PPSAuftrag holen (Plan)

        /// <summary>
        /// Kalkulationswerte Plan für PPSAuftrag holen
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="lPPSOrderID">PPSOrderID</param>
        /// <returns>Funktionsergebnis</returns>
        public static bool gbSetPlanCostInfo(ClientInfo oclientinfo, Int32 lPPSOrderID)
        {
            // Plan counterpart of the ID overload. A failed load returns false and deletes
            // nothing.
            PPSOrder oPPSOrder = new PPSOrder();
            if (!oPPSOrder.bLoad(oclientinfo, lPPSOrderID, false, true, true))
                return false;
            else
                return gbSetPlanCostInfo(oclientinfo, oPPSOrder);
        }

        /// <summary>
        /// Kalkulationswerte Plan für PPSAuftrag holen
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrder">PPSAuftrag</param>
        /// <returns>Funktionsergebnis</returns>
        public static bool gbSetPlanCostInfo(ClientInfo oclientinfo, PPSOrder oPPSOrder)
        {
            // Alle Einträge für diesen Auftrag löschen
            DataMethods2.glDBDelete(oclientinfo, "tdPPSOrderCalculation", "PPSOrderID=" + oPPSOrder.oMember.get_lProp("PPSOrderID", 0).ToString() + " and PPSJournalID=0");

            // Für jede AuftragsPos PPS-Kalkulationseinträge erzeugen
            foreach (PPSOrderPos oposition in oPPSOrder.oPositions)
            {
                // The delete above removes only rows with PPSJournalID 0, and the journal delete
                // removes only rows above 0. This split keeps journal rows intact when the plan is
                // refreshed, and plan rows intact when journals are refreshed.
                if (!mbSetPlanPosCostInfo(oclientinfo, oposition))
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Recursive plan dispatcher. It handles the position's own type first and then descends
        /// into oPositions with the same rules. A position type other than the three listed adds no
        /// rows for itself, but its children are still visited.
        /// </summary>
        private static bool mbSetPlanPosCostInfo(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos)
        {
            // Nach AuftragsPosTyp entscheiden
            switch (oPPSOrderPos.lComponentPosTypeID)
            {
                // Product and component positions share the material routine. That routine picks
                // record type 1 or 6 from the same type check, so it also distinguishes the two
                // cases.
                case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct:	// Product
                    if (!mbSetCalculationMaterialPlan(oclientinfo, oPPSOrderPos))
                        return false;
                    break;
                case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess:	// WorkProcess
                    // Each cost entry of a work process yields one plan row, and after that each
                    // time entry yields one plan row.
                    foreach (PPSOrderPosCost oPPSOrderPosCost in oPPSOrderPos.oCosts)
                    {
                        if (!mbSetCalculationCostPlan(oclientinfo, oPPSOrderPos, oPPSOrderPosCost))
                            return true;
                    }
                    foreach (PPSOrderPosTime oPPSOrderPosTime in oPPSOrderPos.oTimes)
                    {
                        if (!mbSetCalculationTimePlan(oclientinfo, oPPSOrderPos, oPPSOrderPosTime))
                            return true;
                    }
                    break;
                case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent:	// Component
                    if (!mbSetCalculationMaterialPlan(oclientinfo, oPPSOrderPos))
                        return false;
                    break;
            }

            // Unter-AuftragsPos holen
            foreach (PPSOrderPos oposition in oPPSOrderPos.oPositions)
            {
                // Children are processed only after the parent's own rows exist. The first child
                // that fails ends the walk with false.
                if (!mbSetPlanPosCostInfo(oclientinfo, oposition))
                    return false;
            }

            return true;
        }
        #endregion

        #region Kalkulationswerte zu AuftragsPos Plan holen

        /// <summary>
        /// PPS-Kalkulationseinträge zu den Kostenvorgaben im Plan anhand der Fertigungsdaten erzeugen.
        /// Vorhandene Einträge für den Vorgang werden gelöscht
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrderPos">AuftragsPos</param>
        /// <param name="oPPSOrderPosCost">AuftragsPosCost</param>
        /// <returns>Funktionsergebnis</returns>
        private static bool mbSetCalculationCostPlan(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, PPSOrderPosCost oPPSOrderPosCost)
        {
            // Any exception raised in here becomes a translated message plus the exception text in
            // oclientinfo.oErrors, and the method returns false. This includes exceptions from the
            // cached cost-type lookup and from reading its flags.
            try
            {
                // Vorlagewerte aus Kostenfunktionsart holen
                Recordset rsCostTypes = DataMethods.grsGetDBRecordsetCache(oclientinfo, "*", "tdCostTypes",
                        "tdCostTypes.CostTypeID=" + oPPSOrderPosCost.oMember.get_lProp("CostTypeID", 0).ToString(), "", "",
                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                // RecordTypeID abhängig von Resource festlegen
                int lRecordTypeID;
                // Record type 4 marks a cost entry linked to a work-process resource, meaning
                // WorkProcessResourceCostID is nonzero. Record type 3 marks one that has no such
                // link.
                if (oPPSOrderPosCost.oMember.get_lProp("WorkProcessResourceCostID", 0) != 0)
                    lRecordTypeID = 4;
                else
                    lRecordTypeID = 3;

                // CostFactor 
                decimal cCostFactor = new decimal();
                // The three cost-type flags are tested in order, and a later true flag overwrites
                // an earlier one. If no flag is set, the factor keeps its initial 0. Example:
                // BaseQuantity 10, ComponentQuantity 4 and only IsFixedPerProcess set gives 10 / 4
                // = 2.5. If IsCostPerUnit is also set, the factor becomes 10.
                if (rsCostTypes.get_Item("IsFixedAll").bValue)
                    cCostFactor = 1M;
                if (rsCostTypes.get_Item("IsFixedPerProcess").bValue)
                {
                    // A ComponentQuantity of zero gives factor 0 instead of dividing by zero.
                    if (oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M) != 0M)
                        cCostFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M) / oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M);
                    else
                        cCostFactor = 0M;
                }
                // With IsCostPerUnit the factor is the position's BaseQuantity. The row then
                // stores the entry's CostValue unchanged, this factor as Quantity, journal ID 0,
                // the entry's ResourceID, and PPSOrderPosCostID as RecordTypeSubID.
                if (rsCostTypes.get_Item("IsCostPerUnit").bValue)
                    cCostFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M);

                // Kostenzeit eintragen
                mbInsertCostInformation(oclientinfo, lRecordTypeID,
                    oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0),
                    oPPSOrderPosCost.oMember.get_lProp("PPSOrderPosID", 0),
                    0,
                    oPPSOrderPosCost.oMember.get_lProp("CostTypeID", 0),
                    oPPSOrderPosCost.oMember.get_cProp("CostValue", 0M),
                    cCostFactor,
                    oPPSOrderPosCost.oMember.get_lProp("ResourceID", 0), oPPSOrderPosCost.oMember.get_lProp("PPSOrderPosCostID", 0));

                return true;
            }
            catch (Exception e)
            {
                // Fehler
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Setzen der Kalkulationseinträge - Plankosten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// PPS-Kalkulationseinträge zu den Zeitvorgaben im Plan anhand der Fertigungsdaten erzeugen.
        /// Vorhandene Einträge für den Vorgang werden gelöscht
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrderPos">AuftragsPos</param>
        /// <param name="oPPSOrderPosTime">AuftragsPosTime</param>
        /// <returns>Funktionsergebnis</returns>
        private static bool mbSetCalculationTimePlan(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, PPSOrderPosTime oPPSOrderPosTime)
        {
            // Follows the same pattern as the cost plan, with two differences. The value is a
            // converted time priced by WagePerTime, and the existing plan rows for this one time
            // entry are deleted before the new row is inserted.
            try
            {
                // Vorlagewerte aus Kostenfunktionsart holen
                Recordset rsTimeTypes = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdComponentTimeTypes", "ComponentTimeTypeID=" + oPPSOrderPosTime.oMember.get_lProp("TimeTypeID", 0).ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                // Auftragsvorgang-RecordTypeId abhängig von Resource festlegen
                String sWhere = "";
                int lRecordTypeID;
                // Record type 5 marks a time entry linked to a work-process resource, meaning
                // WorkProcessResourceTimeID is nonzero. Record type 2 marks one that has no such
                // link.
                if (oPPSOrderPosTime.oMember.get_lProp("WorkProcessResourceTimeID", 0) != 0)
                {
                    // AuftragsvorgangRessource
                    lRecordTypeID = 5;
                }
                else
                    lRecordTypeID = 2;

                // AuftragsVorgang: BD-PK setzen (vorhandene Einträge zum selectierten Vorgang löschen)
                sWhere = "RecordTypeID=" + lRecordTypeID +
                            " and PPSOrderID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString() +
                            " and PPSOrderPosID=" + oPPSOrderPosTime.oMember.get_lProp("PPSOrderPosID", 0).ToString() +
                            " AND RecordTypeSubID=" + oPPSOrderPosTime.oMember.get_lProp("PPSOrderPosTimeID", 0).ToString() +
                            " and PPSJournalID=0";
                // Removes the earlier plan rows for exactly this record type, order, position and
                // time entry, with PPSJournalID 0. Calling this for one entry on its own therefore
                // does not leave two plan rows for it.
                DataMethods2.glDBDelete(oclientinfo, "tdPPSOrderCalculation", sWhere);

                // CostFactor 
                decimal cCostFactor = new decimal();
                // Uses the same flag precedence as for costs, read from tdComponentTimeTypes. Here
                // the per-unit flag is IsTimePerUnit instead of IsCostPerUnit.
                if (rsTimeTypes.get_Item("IsFixedAll").bValue)
                    cCostFactor = 1M;
                if (rsTimeTypes.get_Item("IsFixedPerProcess").bValue)
                {
                    if (oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M) != 0M)
                        cCostFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M) / oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M);
                    else
                        cCostFactor = 0M;
                }
                // After the factor, BaseTimeValue is passed with its WageTimeUnit to
                // gcConvert2TargetTimeValue, and the result is multiplied by WagePerTime. For
                // example, a returned 1.5 with WagePerTime 40 is stored as CostValue 60, with
                // PPSOrderPosTimeID as RecordTypeSubID.
                if (rsTimeTypes.get_Item("IsTimePerUnit").bValue)
                    cCostFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M);

                // Kostenzeit in waehrungseinheit umrechnen
                decimal cCostsValueTime = PPSOrderScheduleFunctions.gcConvert2TargetTimeValue(oclientinfo, oPPSOrderPosTime.oMember.get_cProp("BaseTimeValue", 0M), oPPSOrderPosTime.oMember.get_sProp("WageTimeUnit", ""));

                // Kalkulationseintrag erzeugen
                cCostsValueTime *= oPPSOrderPosTime.oMember.get_cProp("WagePerTime", 0M);

                // Kostenzeit eintragen
                mbInsertCostInformation(oclientinfo, lRecordTypeID,
                    oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0),
                    oPPSOrderPosTime.oMember.get_lProp("PPSOrderPosID", 0),
                    0,
                    oPPSOrderPosTime.oMember.get_lProp("CostTypeID", 0),
                    cCostsValueTime,
                    cCostFactor,
                    oPPSOrderPosTime.oMember.get_lProp("ResourceID", 0),
                    oPPSOrderPosTime.oMember.get_lProp("PPSOrderPosTimeID", 0));

                return true;
            }
            catch (Exception e)
            {
                // Fehler
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Setzen der Kalkulationseinträge - Plankosten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// PPS-Kalkulationseinträge zu den Materialvorgaben im Plan anhand der Fertigungsdaten erzeugen.
        /// Vorhandene Einträge für den Auftragsposition werden gelöscht
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrderPos">Auftragsposition</param>
        /// <returns>Funktionsergebnis</returns>
        private static bool mbSetCalculationMaterialPlan(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos)
        {
            // Writes material plan rows in two groups. The first group has one row for each cost
            // type the product defines. The second has one row for each default cost type the
            // product does not define.
            int lPosTypeID;
            Recordset rs;

            try
            {
                // RecordTypeID je nach PosTyp
                lPosTypeID = 0;
                // Record type 1 is used for product positions and 6 for component positions. Any
                // other position type returns true without writing rows.
                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
                    lPosTypeID = 1;
                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                    lPosTypeID = 6;

                // keine Kosten, falls lPosTypeID=0
                if (lPosTypeID == 0)
                    return true;

                // Kalkulationsvorlagewerte zum Artikel-> Artikelkalkulationsarten holen
                int lProductID = oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0);
                // The position's ReferenceKeyID is used as the product ID for every lookup below.
                // The product's cost types are joined to tdCostTypes so the three factor flags
                // come along with each row.
                rs = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdProductCostTypes inner join tdCostTypes on tdProductCostTypes.CostTypeID = tdCostTypes.CostTypeID", "ProductID=" + lProductID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                // Alle vom Artikel geforderten Kalkulationen eintragen
                decimal costFactor = new decimal();
                // Each cost type defined for the product is entered with its stored CostValue. The
                // factor follows the same flag order as in the other plan methods: IsFixedAll
                // gives 1, fixed per process gives BaseQuantity / ComponentQuantity, and per unit
                // gives BaseQuantity.
                while (!rs.EOF)
                {
                    // CostFactor 
                    if (rs.get_Item("IsFixedAll").bValue)
                        costFactor = 1M;
                    if (rs.get_Item("isFixedperprocess").bValue)
                    {
                        if (oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M) != 0M)
                            costFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M) / oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M);
                        else
                            costFactor = 0M;
                    }
                    if (rs.get_Item("isCostperUnit").bValue)
                        costFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M);

                    // Kodtenzeit eintragen
                    mbInsertCostInformation(oclientinfo, lPosTypeID,
                        oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0),
                        oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0),
                        0,
                        rs.get_Item("CostTypeID").lValue,
                        rs.get_Item("CostValue").cValue,
                        costFactor,
                        0, 0);

                    rs.MoveNext();
                }

                // Default laden, falls keine Kalkulationsdaten zum Artikel vorhanden
                rs = DataMethods.grsGetDBRecordset(oclientinfo, "ValuationID,tdCostTypes.*,UseProductionPos", "tdCalculationCostTypeDefaults  LEFT JOIN tdProductCostTypes  ON tdProductCostTypes.CostTypeID = tdCalculationCostTypeDefaults.CostTypeID  and ProductID=" + lProductID.ToString() + " INNER JOIN tdCostTypes ON tdCostTypes.CostTypeID = tdCalculationCostTypeDefaults.CostTypeID ", "ProductID is null", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                // The left join with ProductID is null keeps only those default cost types that
                // have no tdProductCostTypes row for this product. A default therefore applies
                // only where the product does not define the cost type itself. Its value comes
                // from mcGetDefaultProductValue, which is called with the position's
                // BaseComponentQuantity.
                while (!rs.EOF)
                {
                    // Wert aus Akta bzw. Default holen
                    decimal cCostValue = mcGetDefaultProductValue(oclientinfo, rs, lProductID, oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0M));

                    // CostFactor 
                    if (rs.get_Item("IsFixedAll").bValue)
                        costFactor = 1M;
                    if (rs.get_Item("isFixedperprocess").bValue)
                    {
                        if (oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M) != 0M)
                            costFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M) / oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0M);
                        else
                            costFactor = 0M;
                    }
                    if (rs.get_Item("isCostperUnit").bValue)
                        costFactor = oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0M);

                    // Kodtenzeit eintragen
                    if (!mbInsertCostInformation(oclientinfo, lPosTypeID,
                                    oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0),
                                    oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0),
                                    0,
                                    rs.get_Item("CostTypeID").lValue,
                                    cCostValue,
                                    costFactor,
                                    0, 0))
                        return false;

                    rs.MoveNext();
                }

                // Reached only when every default row was inserted. A failed insert in this second
                // group returns false at once.
                return true;
            }
            catch (Exception e)
            {
                // Fehler
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Setzen der Kalkulationseinträge - Plankosten:") + e.Message);
                return false;
            }
        }

        #endregion

        #region Kalkulationswerte zu AuftragsPos Buchung holen

        /// <summary>
        /// Kalkulationswerte für AuftragsPos holen
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrderPos">AuftragsPos</param>
        /// <param name="cQuantity">Menge</param>
        /// <returns>Funktionsergebnis</returns>
        private static bool mbSetJournalPosCostInfo(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, decimal cQuantity)
        {
            // Nach AuftragsPosTyp entscheiden
            switch (oPPSOrderPos.lComponentPosTypeID)
            {
                // Product positions first get journal material rows from their stock bookings. The
                // block that follows covers positions that have no stock bookings at all.
                case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct:	// Product
                    if (!mbSetCalculationMaterialJournal(oclientinfo, oPPSOrderPos, cQuantity))
                        return false;

                    #region Konstruktionsmaterialkosten von Rückmeldungen übernehmen (PPS-07-063)
                    // This branch runs when the position has no row in tdPPSJournalStocks and
                    // bShowConfirm returns false. Material rows are then copied from this
                    // position's plan rows (PPSJournalID 0) instead of being built from bookings.
                    if (!DataMethods.gbDBExistsPQ(oclientinfo, "PPSJournalStockPosID", "tdPPSJournalStocks", "PPSOrderPosID=@PPSOrderPosID",
                        new QueryParams("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0)),
                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache))
                        if (!oPPSOrderPos.bShowConfirm(oclientinfo))
                        {
                            // The aggregate query gives two values. MAX(PPSJournalID) is the
                            // single journal ID under which all copied rows are filed, and the
                            // summed State4 is used as a quantity.
                            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oclientinfo,
                                "MAX(PPSJournalID) as PPSJournalID,SUM(State4) as State4", "tdPPSJournalOrderPosStates",
                                "PPSOrderPosID=@PPSOrderPosID", new QueryParams("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0)),
                                "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                            if (!rs.EOF)
                            {
                                // Reads the plan rows written by the plan pass for this position.
                                // Without an earlier plan run this recordset is empty and nothing
                                // is copied.
                                Recordset rsKalk = DataMethods.grsGetDBRecordsetPQ(oclientinfo, "*", "tdPPSOrderCalculation",
                                    "PPSOrderPosID=@PPSOrderPosID AND PPSJournalID=0",
                                    new QueryParams("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0)),
                                    "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                                // Each plan row keeps its cost type and CostValue. Only the
                                // quantity differs, depending on whether the cost type has
                                // IsCostPerUnit set.
                                while (!rsKalk.EOF)
                                {
                                    if (DataMethods.gbGetDBValuePQ(oclientinfo, "IsCostPerUnit", "tdCostTypes", "CostTypeID=@CostTypeID",
                                        new QueryParams("CostTypeID", rsKalk.get_Item("CostTypeID").lValue), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache))
                                    {
                                        // Per-unit cost types take the summed State4 value, read
                                        // as an integer, as their quantity; for example, a total
                                        // of 12 gives quantity 12. All other cost types get
                                        // quantity 1. All copied rows use record type 1.
                                        mbInsertCostInformation(oclientinfo, 1,
                                            oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0),
                                            oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0),
                                            rs.get_Item("PPSJournalID").lValue,
                                            rsKalk.get_Item("CostTypeID").lValue,
                                            rsKalk.get_Item("CostValue").cValue,
                                            rs.get_Item("State4").lValue, 0, 0);
                                    }
                                    else
                                    {
                                        mbInsertCostInformation(oclientinfo, 1,
                                            oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0),
                                            oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0),
                                            rs.get_Item("PPSJournalID").lValue,
                                            rsKalk.get_Item("CostTypeID").lValue,
                                            rsKalk.get_Item("CostValue").cValue,
                                            1, 0, 0);
                                    }
                                    rsKalk.MoveNext();
                                }
                            }
                        }
                    #endregion
                    break;
                case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess:	// WorkProcess
                    // Work-process positions get cost rows first and then time rows, both built
                    // from the journal entries booked for this position.
                    if (!mbSetCalculationCostJournal(oclientinfo, oPPSOrderPos, cQuantity))
                        return true;
                    if (!mbSetCalculationTimeJournal(oclientinfo, oPPSOrderPos, cQuantity))
                        return true;
                    break;
                case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent:	// Component
                    // Component positions use the same journal material routine as products, which
                    // gives them record type 6. They do not get the plan-copy step.
                    if (!mbSetCalculationMaterialJournal(oclientinfo, oPPSOrderPos, cQuantity))
                        return false;
                    break;
            }

            // Unter-AuftragsPos holen
            foreach (PPSOrderPos oposition in oPPSOrderPos.oPositions)
            {
                // Child positions get the same cQuantity and the same rules. The first child that
                // fails ends the walk with false.
                if (!mbSetJournalPosCostInfo(oclientinfo, oposition, cQuantity))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// PPS-Kalkulationseinträge zu den Kostenvorgaben im Buchungsjournal anhand der Fertigungsdaten erzeugen.
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrderPos">AuftragsPos</param>
        /// <param name="cQuantity">Konstroktionsmenge</param>
        /// <returns>Funktionsergebnis</returns>
        private static bool mbSetCalculationCostJournal(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, decimal cQuantity)
        {
            // Reads the booked journal costs of this position. They are joined to their plan cost
            // entry for WorkProcessResourceCostID and to the cost type for its flags. An empty
            // result counts as success and adds no rows.
            Recordset rsCalc;
            int lRecordTypeID;
            decimal cCostValue;
            decimal cCostFactor;

            // Alle Kalkulationseinträge zur Auftragsposition holen
            rsCalc = DataMethods.grsGetDBRecordset(oclientinfo, "tdPPSOrderPosCosts.WorkProcessResourceCostID, tdPPSJournalCosts.PPSOrderID,tdPPSJournalCosts.PPSOrderPosID,tdPPSJournalCosts.CostTypeID,tdPPSJournalCosts.CostValue,tdPPSJournalCosts.CostFactor,tdPPSJournalCosts.ResourceID,tdPPSJournalCosts.PPSOrderPosCostID,tdPPSJournalCosts.PPSJournalID,IsFixedAll,IsFixedPerProcess,IsCostPerUnit", "tdPPSJournalCosts inner join tdPPSOrderPosCosts on tdPPSJournalCosts.PPSOrderPosCostID = tdPPSOrderPosCosts.PPSOrderPosCostID inner join tdCostTypes on tdCostTypes.CostTypeID = tdPPSJournalCosts.CostTypeID", "tdPPSOrderPosCosts.PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
            // Returns true when nothing has been booked yet, so the order-wide run continues with
            // the time journal and the children.
            if (rsCalc.EOF)
                return true;

            // Diese Kalkulationseinträge durchgehen
            while (!rsCalc.EOF)
            {
                // RecordTypeID je nach Resource
                if (rsCalc.get_Item("WorkProcessResourceCostID").lValue != 0)
                    lRecordTypeID = 4;
                else
                    lRecordTypeID = 3;

                // CostValue is divided by CostFactor, so the stored value is per unit of the
                // stored quantity. For example, CostValue 120 with CostFactor 4 stores 30 with
                // Quantity 4. A zero factor stores value 0 together with quantity 0.
                if (rsCalc.get_Item("CostFactor").cValue != 0)
                    cCostValue = rsCalc.get_Item("CostValue").cValue / rsCalc.get_Item("CostFactor").cValue;
                else
                    cCostValue = 0;
                cCostFactor = rsCalc.get_Item("CostFactor").cValue;

                // The row takes the order, position and journal IDs from the journal record
                // itself, and uses PPSOrderPosCostID as RecordTypeSubID to match the plan row of
                // the same entry.
                mbInsertCostInformation(oclientinfo, lRecordTypeID,
                    rsCalc.get_Item("PPSOrderID").lValue,
                    rsCalc.get_Item("PPSOrderPosID").lValue,
                    rsCalc.get_Item("PPSJournalID").lValue,
                    rsCalc.get_Item("CostTypeID").lValue,
                    cCostValue,
                    cCostFactor, rsCalc.get_Item("ResourceID").lValue, rsCalc.get_Item("PPSOrderPosCostID").lValue);

                rsCalc.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// PPS-Kalkulationseinträge zu den Zeitvorgaben im Buchungsjournal anhand der Fertigungsdaten erzeugen.
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrderPos">AuftragsPos</param>
        /// <param name="cQuantity">Konstruktionsmenge</param>
        /// <returns>Funktionsergebnis</returns>
        private static bool mbSetCalculationTimeJournal(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, decimal cQuantity)
        {
            Recordset rsCalc;
            int lRecordTypeID;
            decimal cCostValueTime;
            decimal cCostFactor;

            // Alle Kalkulationseinträge zur Auftragsposition holen
            rsCalc = DataMethods.grsGetDBRecordset(oclientinfo, "tdPPSOrderPosTimes.WorkProcessResourceTimeID, tdPPSJournalTimes.PPSOrderID,tdPPSJournalTimes.PPSOrderPosID,tdPPSJournalTimes.CostTypeID,tdPPSJournalTimes.BaseTimeValue,tdPPSJournalTimes.WageTimeUnit,tdPPSJournalTimes.ResourceID,tdPPSJournalTimes.TimeFactor, tdPPSJournalTimes.PPSOrderPosTimeID, tdPPSJournalTimes.WagePerTime,tdPPSJournalTimes.PPSJournalID,IsFixedAll,IsFixedPerProcess,IsTimePerUnit", "tdPPSJournalTimes inner join tdPPSOrderPosTimes on tdPPSJournalTimes.PPSOrderPosTimeID = tdPPSOrderPosTimes.PPSOrderPosTimeID inner join tdComponentTimeTypes on tdComponentTimeTypes.ComponentTimeTypeID = tdPPSJournalTimes.TimeTypeID", "tdPPSJournalTimes.PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString() + " and tdPPSJournalTimes.CostTypeID > 0", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
            // Only journal time entries with a CostTypeID above 0 are read. If there are none, the
            // result is success with no rows.
            if (rsCalc.EOF)
                return true;

            // Diese Kalkulationseinträge durchgehen
            while (!rsCalc.EOF)
            {

                // RecordTypeID je nach Resource
                if (rsCalc.get_Item("WorkProcessResourceTimeID").lValue != 0)
                    lRecordTypeID = 5;
                else
                    lRecordTypeID = 2;

                // Kostenzeit in waehrungseinheit umrechnen
                cCostValueTime = PPSOrderScheduleFunctions.gcConvert2TargetTimeValue(oclientinfo, rsCalc.get_Item("BaseTimeValue").cValue, rsCalc.get_Item("WageTimeUnit").sValue);

                // Kalkulationseintrag erzeugen
                cCostValueTime *= rsCalc.get_Item("WagePerTime").cValue;
                // TimeFactor becomes the row's quantity, and the priced time is divided by it. For
                // example, a converted time of 2 × WagePerTime 30 = 60, with TimeFactor 3, stores
                // 20 with quantity 3. A zero TimeFactor stores value 0.
                cCostFactor = rsCalc.get_Item("TimeFactor").cValue;
                if (cCostFactor != 0)
                    if (cCostFactor != 0)
                        cCostValueTime /= cCostFactor;
                    else
                        cCostValueTime = 0;
                else
                    cCostValueTime = 0;

                // RecordTypeSubID is the PPSOrderPosTimeID, the same sub-ID the plan row of this
                // time entry carries.
                mbInsertCostInformation(oclientinfo, lRecordTypeID,
                    rsCalc.get_Item("PPSOrderID").lValue,
                    rsCalc.get_Item("PPSOrderPosID").lValue,
                    rsCalc.get_Item("PPSJournalID").lValue,
                    rsCalc.get_Item("CostTypeID").lValue,
                    cCostValueTime,
                    cCostFactor, rsCalc.get_Item("ResourceID").lValue, rsCalc.get_Item("PPSOrderPosTimeID").lValue);

                rsCalc.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// PPS-Kalkulationseinträge zu den Materialvorgaben im Buchungsjournal anhand der Fertigungsdaten erzeugen.
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrderPos">Auftragsposition</param>
        /// <param name="cQuantity">Kontruktionsmenge</param>
        /// <returns>Funktionsergebnis</returns>
        private static bool mbSetCalculationMaterialJournal(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, decimal cQuantity)
        {
            // Writes journal material rows from the stock bookings of this position. Each booking
            // produces up to three groups of rows. Every row in them carries the booking's order,
            // position and journal IDs, and the booking's BaseQuantity as quantity.
            int lPosTypeID;
            decimal cCostValue;
            int lProductID;
            Recordset rsCalcCosts, rsJournal, rs, rsCalc;

            // RecordTypeID je nach PosTyp
            lPosTypeID = 0;
            // Record type 1 is used for product positions and 6 for component positions. This
            // routine is only dispatched for those two position types.
            if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
                lPosTypeID = 1;
            if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                lPosTypeID = 6;

            // Kalkulationsarten holen, die die Buchung liefert
            rsCalcCosts = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdCalculationCostTypeDefaults", "UseProductionPos=-1", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

            // The default cost types flagged UseProductionPos -1 are read once, before the loop.
            // The stock bookings are then read, and each booking is handled in one pass of the
            // outer loop.
            rsJournal = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSJournalStocks", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

            decimal cCosts;
            while (!rsJournal.EOF)
            {
                // Kalkulationselemente, die die Buchung liefert, eintragen
                rsCalcCosts.MoveFirst();
                // The default cost-type recordset is rewound for every booking. Without the
                // rewind, only the first booking would get rows from this group.
                while (!rsCalcCosts.EOF)
                {
                    // Cost types delivered by the booking itself take the booking's Price as
                    // CostValue and its BaseQuantity as quantity.
                    cCosts = rsJournal.get_Item("BaseQuantity").cValue;

                    mbInsertCostInformation(oclientinfo, lPosTypeID,
                        rsJournal.get_Item("PPSOrderID").lValue,
                        rsJournal.get_Item("PPSOrderPosID").lValue,
                        rsJournal.get_Item("PPSJournalID").lValue,
                        rsCalcCosts.get_Item("CostTypeID").lValue,
                        rsJournal.get_Item("Price").cValue,
                        cCosts, 0, 0);

                    rsCalcCosts.MoveNext();
                }

                // Restliche enthaltene Kalkulationsarten eintragen
                lProductID = rsJournal.get_Item("ProductID").lValue;
                // Second group: default cost types the product does not define, limited to
                // UseProductionPos 0 or null so the -1 rows of the first group are not entered
                // again. Each is valued through mcGetDefaultProductValue with the booking's
                // BaseQuantity, and the product ID comes from the booking, not from the position.
                rs = DataMethods.grsGetDBRecordset(oclientinfo, "ValuationID,tdCostTypes.*,UseProductionPos", "tdCalculationCostTypeDefaults  LEFT JOIN tdProductCostTypes  ON tdProductCostTypes.CostTypeID = tdCalculationCostTypeDefaults.CostTypeID  and ProductID=" + lProductID.ToString() + " INNER JOIN tdCostTypes ON tdCostTypes.CostTypeID = tdCalculationCostTypeDefaults.CostTypeID ", "ProductID is null and (UseProductionPos=0 or UseProductionPos is null)", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                while (!rs.EOF)
                {
                    // Wert aus Akta bzw. Default holen
                    cCostValue = mcGetDefaultProductValue(oclientinfo, rs, lProductID, rsJournal.get_Item("BaseQuantity").cValue);

                    // Kodtenzeit eintragen
                    cCosts = rsJournal.get_Item("BaseQuantity").cValue;

                    // Kodtenzeit eintragen
                    if (!mbInsertCostInformation(oclientinfo, lPosTypeID,
                                    rsJournal.get_Item("PPSOrderID").lValue,
                                    rsJournal.get_Item("PPSOrderPosID").lValue,
                                    rsJournal.get_Item("PPSJournalID").lValue,
                                    rs.get_Item("CostTypeID").lValue,
                                    cCostValue,
                                    cCosts, 0, 0))
                        return false;

                    rs.MoveNext();
                }

                // Restliche enthaltene Kalkulationsarten eintragen, die weder aus Artikelkalkulationsart noch von Default stammen
                rsCalc = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdProductCostTypes", "ProductID=" + lProductID.ToString() + " AND CostTypeID NOT IN (SELECT CostTypeID FROM tdCalculationCostTypeDefaults WHERE ValuationID=-1)", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                // Third group: the product's own cost types, excluding those that appear among the
                // defaults with ValuationID -1. Each is entered with the product's stored
                // CostValue.
                while (!rsCalc.EOF)
                {
                    // Kosten
                    cCosts = rsJournal.get_Item("BaseQuantity").cValue;

                    if (!mbInsertCostInformation(oclientinfo, lPosTypeID,
                                rsJournal.get_Item("PPSOrderID").lValue,
                                rsJournal.get_Item("PPSOrderPosID").lValue,
                                rsJournal.get_Item("PPSJournalID").lValue,
                                rsCalc.get_Item("CostTypeID").lValue,
                                rsCalc.get_Item("CostValue").cValue,
                                cCosts, 0, 0))
                        return false;

                    rsCalc.MoveNext();
                }

                // Moves on to the next booking. A failed insert in the second or third group
                // returns false at once, and later bookings are then skipped.
                rsJournal.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// This is the only writer for tdPPSOrderCalculation in this class. It takes the next ID
        /// for that table from RecordID and inserts all ten columns as query parameters. It then
        /// raises InsertCostInformation with the same values, so handlers can react to each row.
        /// Exceptions become a translated error in oErrors and a false result.
        /// </summary>
        private static bool mbInsertCostInformation(ClientInfo oClientInfo, Int32 lRecordTypeID, Int32 lPPSOrderID, Int32 lPPSOrderPosID, Int32 lPPSJournalID, Int32 lCostTypeID, decimal cCostValue, decimal cQuantity, Int32 lResourceID, Int32 lRecordTypeSubID)
        {
            try
            {
                // Kalkulationseintrag erzeugen
                QueryParams oparam = new QueryParams();
                // An ID is requested for every row, so a run with many cost types and bookings
                // makes one ID request per inserted row.
                int lNextRecordID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSOrderCalculation");
                oparam.AddParam("PPSOrderCalculationID", lNextRecordID);
                oparam.AddParam("RecordTypeID", lRecordTypeID);
                oparam.AddParam("PPSOrderID", lPPSOrderID);
                oparam.AddParam("PPSOrderPosID", lPPSOrderPosID);
                oparam.AddParam("PPSJournalID", lPPSJournalID);
                oparam.AddParam("CostTypeID", lCostTypeID);
                oparam.AddParam("CostValue", cCostValue);
                oparam.AddParam("Quantity", cQuantity);
                oparam.AddParam("ResourceID", lResourceID);
                oparam.AddParam("RecordTypeSubID", lRecordTypeSubID);
                String sql = "INSERT tdPPSOrderCalculation (PPSOrderCalculationID,RecordTypeID,PPSOrderID,PPSOrderPosID,PPSJournalID,CostTypeID,CostValue,Quantity,ResourceID,RecordTypeSubID) VALUES(@PPSOrderCalculationID,@RecordTypeID,@PPSOrderID,@PPSOrderPosID,@PPSJournalID,@CostTypeID,@CostValue,@Quantity,@ResourceID,@RecordTypeSubID)";
                DataMethods2.glDBExecutePQ(oClientInfo, sql, oparam);

                // EventHandler aufrufen
                DynamicObject oEventParams = new DynamicObject();
                oEventParams.set_Prop("PPSOrderCalculationID", lNextRecordID);
                oEventParams.set_Prop("RecordTypeID", lRecordTypeID);
                oEventParams.set_Prop("PPSOrderID", lPPSOrderID);
                oEventParams.set_Prop("PPSOrderPosID", lPPSOrderPosID);
                oEventParams.set_Prop("PPSJournalID", lPPSJournalID);
                oEventParams.set_Prop("CostTypeID", lCostTypeID);
                oEventParams.set_Prop("CostValue", cCostValue);
                oEventParams.set_Prop("Quantity", cQuantity);
                oEventParams.set_Prop("ResourceID", lResourceID);
                oEventParams.set_Prop("RecordTypeSubID", lRecordTypeSubID);
                // Raised only after the insert finished without an exception. Handlers get the new
                // PPSOrderCalculationID along with every inserted value.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "PPSOrdersCalculationFunctions", "InsertCostInformation", "", oEventParams);

                return true;
            }
            catch (Exception e)
            {
                // Fehler
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "unbekannter Fehler bei dem Setzen der Kalkulationseinträge:") + e.Message);
                return false;
            }
        }

        #endregion

        #region Artikelwerte aus DefaultCostTypeArtikelsätze holen
        /// <summary>
        /// Maps the cost type's ValuationID to a price column of tdProductStockInfo. ValuationID
        /// 1000 asks for the main supplier's purchase price instead. Any value without a case
        /// leaves the field empty, so the result is 0.
        /// </summary>
        private static decimal mcGetDefaultProductValue(ClientInfo oclientinfo, Recordset rs, int lProductID, decimal cQuantity)
        {
            String sField = "";
            bool bProductWasHit = false;
            switch (rs.get_Item("ValuationID").lValue)
            {
                case -1:
                    sField = "ValuationPrice";
                    break;
                case 2:
                    sField = "AverageStockPrice";
                    break;
                case 3:
                    sField = "LastPurchasePrice";
                    break;
                case 4:
                    sField = "AveragePurchasePrice";
                    break;
                case 1:
                    sField = "MeanPurchasePrice";
                    break;
                case 5:
                    sField = "CalcPurchasePrice";
                    break;
                case 6:
                    sField = "AverageManufacturingPrice";
                    break;
                case 7:
                    sField = "LastManufacturingPrice";
                    break;
                case 8:
                    sField = "CalcPurchasePrice2";
                    break;
                case 1000:
                    bProductWasHit = true;
                    break;
                default:
                    sField = "";
                    break;
            }

            // Feld aus tdProductStockInfo holen
            decimal cValue = 0M;
            // The price is read for VariantID 0. If the product is division dependent, the
            // client's division number is used; otherwise division 0 is used. When no matching row
            // exists, the default 0 is returned.
            if (sField.bIsNotNullOrEmpty())
            {
                bool bIsDivisionDependent = DataMethods.gbGetDBValue(oclientinfo, "DivisionDependency", "tdProducts", "ProductID=" + lProductID.ToString(), false);
                cValue = DataMethods.gcGetDBValue(oclientinfo, sField, "tdProductStockInfo", "ProductID=" + lProductID.ToString() +
                            " AND VariantID=0 AND DivisionNr=" + (bIsDivisionDependent ? oclientinfo.oClientProperties.lDivisionNr : 0).ToString(), 0M);
            }
            // ValuationID 1000 leaves sField empty, so the stock lookup above is skipped. The
            // supplier price is computed with the quantity passed in by the caller.
            if (bProductWasHit)
                cValue = mcGetSupplierPrice(oclientinfo, lProductID, cQuantity);
            return cValue;
        }
        #endregion

        #region Einkaufspreis eines Artikels ermitteln
        /// <summary>
        /// Returns the purchase price from the product's main supplier, after discount and divided
        /// by the supplier's price unit. The result is 0 when the product has no main supplier.
        /// </summary>
        private static decimal mcGetSupplierPrice(ClientInfo oClientInfo, int lProductID, decimal cQuantity)
        {
            decimal cPrice;
            decimal cDiscount;
            int lTaxKeyID;
            int lSupplierID = 0;
            int lTaxation = 0;
            string sTaxEUCountry = "";
            int lAbroadTaxGroupID;
            Recordset rs;

            //get MainSupplier
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "MainSupplier", "tdProducts", "ProductID=" + lProductID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
            if (!rs.EOF)
                lSupplierID = rs.get_Item("MainSupplier").lValue;

            // A missing product row and a MainSupplier of 0 both end here with price 0, and no tax
            // or price lookup is made.
            if (lSupplierID == 0)
                return 0M;

            //taxation and tax eu country of supplierGroup
            rs = null;
            // The supplier's taxation value and EU country feed the tax group and tax key lookups
            // below. If the supplier row is missing, they stay 0 and empty.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "taxation,taxeucountry", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
            if (!rs.EOF)
            {
                lTaxation = rs.get_Item("taxation").lValue;
                sTaxEUCountry = rs.get_Item("taxeucountry").sValue;
            }
            rs = null;

            //get product price for Date and for client currency
            String sCurrencyUnit;
            // The price is requested in the internal currency unit of the client's current period,
            // and at the client's booking date.
            sCurrencyUnit = Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
            //get price unit
            decimal cPriceUnit = DataMethods.gcGetDBValue(oClientInfo, "PriceUnit", "tdProductSuppliers", "ProductID=" + lProductID.ToString() + " AND SupplierID=" + lSupplierID.ToString(), 0M);
            // A missing or zero PriceUnit counts as 1, so the final division never divides by
            // zero.
            if (cPriceUnit == 0M)
                cPriceUnit = 1M;

            //get taxkey
            //taxgroup of abroad if abroad-Flag is set
            lAbroadTaxGroupID = Tax.glGetTaxGroup(oClientInfo, false, lProductID, lTaxation, sTaxEUCountry);
            //taxkey to product taxg1roup and supplier taxgroup
            lTaxKeyID = Tax.glGetTaxKey(oClientInfo, lAbroadTaxGroupID, sTaxEUCountry, oClientInfo.oClientProperties.dtBookingDate);

            // Mengechecken unterdrucken
            int lMethodNr = 4; 

            // Preis ermitteln
            cPrice = dorrador.TalsaLor.Purchase.Prices.PurchasePrices.gcGetProductPrice(oClientInfo, lSupplierID, lProductID, cQuantity, sCurrencyUnit, false, oClientInfo.oClientProperties.dtBookingDate, lTaxKeyID, ref lMethodNr, 0, "", -1);
            
            // Rabatt ermitteln
            bool NotUsedParameter = true;
            // The discount is treated as a percentage of the price. Example: price 50, discount 10
            // and price unit 100 give 50 × 90 / 100 / 100 = 0.45.
            cDiscount = dorrador.TalsaLor.Purchase.Prices.PurchasePrices.gcGetProductDiscount(oClientInfo, lSupplierID, lProductID, cQuantity, oClientInfo.oClientProperties.dtBookingDate, ref NotUsedParameter, "", -1);

            //add bruttopercent if gross prices and subtract discount percent
            return cPrice * (100 - cDiscount) / 100 / cPriceUnit;
        }
        #endregion
    }
}
