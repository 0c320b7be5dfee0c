/*
 * Maintains tdPPSOrderFollowUpAssignments rows. Each row links a produced item of a production
 * order (product, variant, ident group) to a consumed journal stock position (position, product,
 * variant, ident group) and holds the quantity removed. gbSetFollowUpAssignment inserts or updates
 * one such link; for a new serialized item with a device dimension it also creates a device and a
 * part assignment, and it deletes zero-quantity links together with their part assignment.
 * gbFollowUpAutoAssignment reads the produced and consumed rows, spreads the consumed quantities
 * over the produced items in charge-date order, writes each share through gbSetFollowUpAssignment,
 * and ends with gIsCompleteAssigned. Fix, clear and remove-fix act on the FixDate column: fixed
 * links survive clearing and are counted as already allocated by the auto run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.TalsaLor.CRM.Devices;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Stateless static helpers. Every call receives the ClientInfo that carries the connection
    /// context, the booking date and the error list.
    /// </summary>
    public class PPSOrderFollowUpFunctions
    {
        /// <summary>
        /// The eight IDs together identify one link, and cQuantityRemove is its value. Returns
        /// false without writing when the product needs a variant and none was given. Also returns
        /// false after any exception, with the message added to oClientInfo.oErrors.
        /// </summary>
        public static bool gbSetFollowUpAssignment(ClientInfo oClientInfo, int lPPSOrderID,
                                                        int lPPSOrderAddPosProductID, int lPPSOrderAddPosVariantID, int lPPSOrderAddPosIdentGroup,
                                                        int lPPSOrderRemovePosID, int lPPSOrderRemovePosProductID, int lPPSOrderRemovePosVariantID, int lPPSOrderRemovePosIdentGroup,
                                                        decimal cQuantityRemove)
        {
            try
            {
                String sSQL;
                // Any dimension row for the produced product means it is managed in variants, so a
                // bare product reference is not enough.
                bool bProductVariant = DataMethods.gbDBExists(oClientInfo, "DimensionID", "tdProductDimensions",
                                                                "ProductID=" + lPPSOrderAddPosProductID.ToString(), wfEnumDataSources.wfDataSourceDefault);

                // Example: a product with dimensions, called with variant 0 and ident group 0, is
                // rejected. An ident group alone is accepted even when the variant is 0.
                if (bProductVariant && lPPSOrderAddPosVariantID == 0 && lPPSOrderAddPosIdentGroup == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie eine Variante des produzierten Artikels. Die Zuordnung kann nicht erstellt werden."));
                    return false;
                }
                //SQLWhere
                String sSQLWhere = "PPSOrderID=$1$ and PPSOrderAddPosProductID=$3$ and PPSOrderAddPosVariantID=$4$ and PPSOrderAddPosIdentGroup=$5$ and PPSOrderRemovePosID=$6$ and PPSOrderRemovePosProductID=$7$ and PPSOrderRemovePosVariantID=$8$ and PPSOrderRemovePosIdentGroup=$9$";
                // The same WHERE text is reused for the existence check, the update, the device
                // link update and the final zero-quantity cleanup. The numbers go straight into
                // the SQL text.
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$1$", lPPSOrderID, true);
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$3$", lPPSOrderAddPosProductID, true);
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$4$", lPPSOrderAddPosVariantID, true);
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$5$", lPPSOrderAddPosIdentGroup, true);
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$6$", lPPSOrderRemovePosID, true);
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$7$", lPPSOrderRemovePosProductID, true);
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$8$", lPPSOrderRemovePosVariantID, true);
                sSQLWhere = StringFunctions.Replace(sSQLWhere, "$9$", lPPSOrderRemovePosIdentGroup, true);

                // An existing link only gets its quantity and its device part quantity changed.
                // Device creation happens only on the insert branch.
                if (DataMethods.gbDBExists(oClientInfo, "PPSOrderID", "tdPPSOrderFollowUpAssignments", sSQLWhere, wfEnumDataSources.wfDataSourceDefault))
                {
                    // The quantity is overwritten, not added. An existing 3 called with 5 becomes
                    // 5, and a call with 0 keeps the row until the cleanup below removes it.
                    DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderFollowUpAssignments", "QuantityRemove=" + DataTypeFunctions.Str(cQuantityRemove), sSQLWhere);
                    // Returns 0 when the link has no device part assignment. In that case no
                    // device row is touched.
                    int DeviceAssignmentID = DataMethods.glGetDBValue(oClientInfo, "DevicePartAssignmentID", "tdPPSOrderFollowUpAssignments",
                                                                        sSQLWhere, 0, wfEnumDataSources.wfDataSourceDefault);
                    // Only positive quantities are copied to the device part. A zero quantity is
                    // handled by the deletion at the end instead.
                    if (DeviceAssignmentID > 0 & cQuantityRemove > 0)
                        DataMethods2.glDBUpdate(oClientInfo, "tdDevicePartAssignments", "Quantity=" + cQuantityRemove, "AssignmentID=" + DeviceAssignmentID);
                }
                else
                {
                    //SQLAdd
                    sSQL = "INSERT tdPPSOrderFollowUpAssignments(PPSOrderID,PPSOrderAddPosProductID,PPSOrderAddPosVariantID,PPSOrderAddPosIdentGroup," +
                        "PPSOrderRemovePosID,PPSOrderRemovePosProductID,PPSOrderRemovePosVariantID,PPSOrderRemovePosIdentGroup,QuantityRemove) " +
                        "VALUES($1$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$)";
                    // DevicePartAssignmentID is left out of the insert. It is filled in afterwards
                    // only if a device part assignment is created.
                    sSQL = StringFunctions.Replace(sSQL, "$1$", lPPSOrderID, true);
                    sSQL = StringFunctions.Replace(sSQL, "$3$", lPPSOrderAddPosProductID, true);
                    sSQL = StringFunctions.Replace(sSQL, "$4$", lPPSOrderAddPosVariantID, true);
                    sSQL = StringFunctions.Replace(sSQL, "$5$", lPPSOrderAddPosIdentGroup, true);
                    sSQL = StringFunctions.Replace(sSQL, "$6$", lPPSOrderRemovePosID, true);
                    sSQL = StringFunctions.Replace(sSQL, "$7$", lPPSOrderRemovePosProductID, true);
                    sSQL = StringFunctions.Replace(sSQL, "$8$", lPPSOrderRemovePosVariantID, true);
                    sSQL = StringFunctions.Replace(sSQL, "$9$", lPPSOrderRemovePosIdentGroup, true);
                    // The quantity goes through DataTypeFunctions.Str, while the IDs are passed as
                    // integers.
                    sSQL = StringFunctions.Replace(sSQL, "$10$", DataTypeFunctions.Str(cQuantityRemove), true);
                    //execute                                                
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                    // Device creation needs an ident group on the produced item. Items without one
                    // only get the link row.
                    if (lPPSOrderAddPosIdentGroup > 0)
                    {
                        // Finds the produced product's dimension flagged IsDevice=-1. Returns 0
                        // when there is none, which skips device handling.
                        int lStructureDimensionID = DataMethods.glGetDBValue(oClientInfo, "d.DimensionID", "tdProductDimensions pd INNER JOIN tdDimensions d on pd.DimensionID=d.DimensionID", "Productid=" +
                            lPPSOrderAddPosProductID.ToString() + " And IsDevice=-1", 0, wfEnumDataSources.wfDataSourceDefault);
                        if (lStructureDimensionID > 0)
                        {
                            // Reads the serial number of the produced item in the device
                            // dimension. An empty result means no device is created and the link
                            // stays without a part assignment.
                            String sStructureSN = DataMethods.gsGetDBValue(oClientInfo, "SerialNumber", "tdSerialNumbers", "IdentGroup=" + lPPSOrderAddPosIdentGroup +
                                    " AND ProductID=" + lPPSOrderAddPosProductID + " AND VariantID=" + lPPSOrderAddPosVariantID + " AND DimensionID=" + lStructureDimensionID, "", wfEnumDataSources.wfDataSourceDefault);
                            if (!String.IsNullOrEmpty(sStructureSN))
                            {
                                //Create Device
                                int lDeviceID = DeviceTools.glCreateDevice(oClientInfo, lPPSOrderAddPosIdentGroup, lPPSOrderAddPosProductID, lPPSOrderAddPosVariantID, lStructureDimensionID, sStructureSN);
                                int lDeviceAssignmentID = 0;
                                lDeviceAssignmentID = DeviceTools.glAssignPartToDevice(oClientInfo, lDeviceID, lPPSOrderRemovePosProductID, lPPSOrderRemovePosVariantID, lPPSOrderRemovePosIdentGroup, cQuantityRemove, oClientInfo.oClientProperties.dtBookingDate);
                                //update tdPPSOrderFollowUpAssignments
                                if (lDeviceAssignmentID > 0)
                                    DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderFollowUpAssignments", "DevicePartAssignmentID=" + lDeviceAssignmentID, sSQLWhere);
                            }
                        }
                    }
                }//ende Insert

                //delete empty entries (QuantityRemove=0)
                sSQLWhere += " and QuantityRemove=0";
                // Runs on both branches but matches only when the link's quantity is 0. The part
                // assignment must be deleted first, because the subquery finds it through the link
                // row that the next statement removes.
                DataMethods2.glDBDelete(oClientInfo, "tdDevicePartAssignments", "AssignmentID IN (SELECT DevicePartAssignmentID FROM tdPPSOrderFollowUpAssignments WHERE " + sSQLWhere + ")");
                DataMethods2.glDBDelete(oClientInfo, "tdPPSOrderFollowUpAssignments", sSQLWhere);
                return true;

            }
            catch (Exception ex)
            {
                // The message is the translated prefix followed by the exception text. Callers see
                // only false.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:") + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Deletes only the order's links with no FixDate. Fixed links stay untouched.
        /// </summary>
        public static bool gbFollowUpClearAssignment(ClientInfo oClientInfo, int lPPSOrderID)
        {
            try
            {
                //SQLWhere
                String sSQLWhere = "PPSOrderID=" + lPPSOrderID.ToString() + " AND FixDate IS NULL";

                // No device part assignments are deleted here. Only link rows are removed.
                DataMethods2.glDBDelete(oClientInfo, "tdPPSOrderFollowUpAssignments", sSQLWhere);
                return true;

            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:") + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Stamps the current time on every unfixed link of the order in one update. All rows fixed
        /// by one call therefore share one timestamp, which is the value
        /// gbFollowUpRemoveFixAssignment matches on.
        /// </summary>
        public static bool gbFollowUpFixAssignment(ClientInfo oClientInfo, int lPPSOrderID)
        {
            try
            {
                //SQLWhere
                String sSQLWhere = "FixDate IS NULL AND PPSOrderID=" + lPPSOrderID.ToString();

                // Links that are already fixed keep their earlier FixDate because of the FixDate
                // IS NULL condition.
                DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderFollowUpAssignments", "FixDate=" + DataTools.gsDateTime2Sql(DateTime.Now),
                                        sSQLWhere);
                return true;

            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:") + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// sFixDateToRemove is compared as text with FixDate formatted on the server as
        /// 'yyyyMMddhhmmss'. Only rows whose formatted stamp equals the string exactly are unfixed.
        /// Since stamps go down to the second, every row fixed by the same call is released
        /// together.
        /// </summary>
        public static bool gbFollowUpRemoveFixAssignment(ClientInfo oClientInfo, int lPPSOrderID, string sFixDateToRemove)
        {
            try
            {
                //SQLWhere
                String sSQLWhere = "FORMAT(FixDate,'yyyyMMddhhmmss')= " + DataTools.gsStr2Sql(sFixDateToRemove) + " AND PPSOrderID=" + lPPSOrderID.ToString();

                // Setting FixDate back to NULL makes these links clearable again and stops the
                // auto run from treating them as already allocated.
                DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderFollowUpAssignments", "FixDate = NULL", sSQLWhere);
                return true;

            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:") + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Allocates every consumed journal stock position of the order to the produced items and
        /// writes each share as a link. Returns the result of gIsCompleteAssigned, or false after
        /// an exception.
        /// </summary>
        public static bool gbFollowUpAutoAssignment(ClientInfo oClientInfo, int lPPSOrderID)
        {
            try
            {
                string SQLSelect = null;
                string SQLFrom = null;
                string SQLWhere = null;
                string SQLOrderBy = null;
                // Holds the quantity of the current single allocation handed to
                // gbSetFollowUpAssignment.
                Decimal cSourceQuantity;
                cSourceQuantity = 0;

                //Wenn keine SN/Lot verwaltet dann 1-Satz
                //Die Bestände von links nach rechts verbuchen
                SQLSelect = "pv.VariantDesc,pv.VariantID," + StringFunctions.vbCrLf() +
                            "pov.PPSOrderVariantID as RowKey,po.ProductID," + StringFunctions.vbCrLf() +
                            "CASE WHEN posn.IdentGroup IS NOT NULL THEN 1 ELSE pov.Quantity * po.UnitConversion END as QuantityVariant," + StringFunctions.vbCrLf() +
                            "sn.IdentGroup," + StringFunctions.vbCrLf() +
                            "sn.SerialNumber";
                // Produced rows come one per order variant, or one per serial number when ident
                // groups exist. A serial row counts 1; otherwise the variant quantity is
                // multiplied by UnitConversion. Charges are joined through dimension 2 only to
                // order the rows.
                SQLFrom = "tdPPSOrders po " + StringFunctions.vbCrLf() +
                            " INNER JOIN tdPPSOrderVariants pov " +
                            "ON po.PPSOrderID=pov.PPSOrderID " + StringFunctions.vbCrLf() +
                            " LEFT JOIN tdPPSOrderSerialNumbers posn " +
                            "ON pov.PPSOrderVariantID=posn.PPSOrderVariantID " + StringFunctions.vbCrLf() +
                            " LEFT JOIN tdProductVariants pv on pv.VariantID = pov.VariantID" +
                            StringFunctions.vbCrLf() +
                            " LEFT JOIN tdSerialNumbers sn on sn.identgroup = posn.IdentGroup" +
                            StringFunctions.vbCrLf() + " and sn.ProductID = po.ProductID" +
                            StringFunctions.vbCrLf() +
                            " LEFT JOIN tdDimensionCombinations dc ON pov.VariantID = dc.VariantID AND dc.DimensionID = 2 " +
                            StringFunctions.vbCrLf() +
                            " LEFT JOIN tdCharges c on dc.DimensionValueID = c.ChargeID" +
                            StringFunctions.vbCrLf();
                // SQLWhere is still null here, so gsClauseAnd gives a clause holding only the
                // order condition.
                SQLWhere = DataTools.gsClauseAnd(SQLWhere, "po.PPSOrderID = " + lPPSOrderID);
                // Rows with the earliest charge expiry come first. Missing dates fall back to a
                // far-future date and sort last. Ties are broken by production date, creation
                // date, charge, serial number and variant description.
                SQLOrderBy = "isNULL(c.ExpirationDate,'31.12.2099 23:59:59') ASC" +
                    ",isNULL(c.ProductionDate,'31.12.2099 23:59:59') ASC," + StringFunctions.vbCrLf() +
                    " isNULL(c.CreationDate,'31.12.2099 23:59:59') ASC, c.ChargeID ASC" +
                    ", sn.SerialNumber,pv.VariantDesc";
                //Dispositionsdaten lesen
                Recordset rstHave = DataMethods.grsGetDBRecordset(oClientInfo, SQLSelect,
                                        SQLFrom, SQLWhere, "", SQLOrderBy, wfEnumDataSources.wfDataSourceDefault);

                // Each consumed position is read with its BaseComponentQuantity, the per-item
                // factor from the order position. Positions are processed in ID order.
                SQLSelect = "js.PPSJournalStockPosID,js.Quantity,js.ProductID,pop.BaseComponentQuantity";
                SQLFrom = "tdPPSJournalStocks js INNER JOIN tdPPSOrderPositions pop on js.PPSOrderPosID=pop.PPSOrderPosID ";
                SQLWhere = "js.PPSOrderID = " + lPPSOrderID;
                SQLOrderBy = "js.PPSJournalStockPosID";

                Recordset rstShould = DataMethods.grsGetDBRecordset(oClientInfo, SQLSelect, SQLFrom,
                        SQLWhere, "", SQLOrderBy, wfEnumDataSources.wfDataSourceDefault);

                // Each pass handles one consumed position. The rstShould["Quantity"] value of that
                // position is reduced in memory as it is allocated.
                while (!rstShould.EOF)
                {
                    // A fresh copy of the produced rows is used for each consumed position. Each
                    // position therefore starts from the first produced item, and rstHave itself
                    // is never moved.
                    Recordset rstStructureDimensions = DataTools.grsCopyRecordset(rstHave);

                    // Takes the consumed product's first type 3 dimension by OrderIndex. It
                    // becomes the dimension used to join charges for sorting the consumed
                    // variants. When there is none, 0 is put into the join.
                    Recordset rstStructureDimension = DataMethods.grsGetDBRecordset(oClientInfo, "pd.DimensionID",
                        "tdProductDimensions pd " + StringFunctions.vbCrLf() +
                        " INNER JOIN tdDimensions d on pd.DimensionID = d.DimensionID " + StringFunctions.vbCrLf() , 
                        "pd.ProductID = " + rstShould["ProductID"].lValue + " AND d.DimensionType = 3", "", "OrderIndex",
                        wfEnumDataSources.wfDataSourceDefault);

                    int lStructureDimID = 0;

                    if (rstStructureDimension.RecordCount >= 1)
                    {
                        lStructureDimID = rstStructureDimension["DimensionID"].lValue;
                    }
                    // Consumed variants and serial numbers of this position, one row per serial
                    // number with quantity 1, or the variant quantity otherwise.
                    SQLSelect = "pjs.PPSJournalStockPosID, pjsv.VariantID,pjssn.IdentGroup,pjs.ProductID," + StringFunctions.vbCrLf() + 
                            "CASE WHEN pjssn.IdentGroup IS NOT NULL THEN 1 ELSE pjsv.Quantity END as QuantityVariant " + StringFunctions.vbCrLf();
                    SQLFrom = "tdPPSJournalStocks pjs " + StringFunctions.vbCrLf() +
                                    " LEFT JOIN tdPPSJournalStockVariants pjsv on pjs.PPSJournalStockPosID = pjsv.PPSJournalStockPosID " + StringFunctions.vbCrLf() +
                                    " LEFT JOIN tdProductVariants pv on pv.VariantID = pjsv.VariantID " + StringFunctions.vbCrLf() +
                                    " LEFT JOIN tdPPSJournalStockSerialNumbers pjssn on pjssn.PPSJournalStockPosVariantID = pjsv.PPSJournalStockPosVariantID " + StringFunctions.vbCrLf() + 
                                    " LEFT JOIN tdSerialNumbers sn on sn.identgroup = pjssn.IdentGroup" + StringFunctions.vbCrLf() +
                                    " and sn.ProductID = pjs.ProductID" +
                                    StringFunctions.vbCrLf() +
                                    " LEFT JOIN tdDimensionCombinations dc ON pjsv.VariantID = dc.VariantID AND dc.DimensionID = " + lStructureDimID.ToString() +
                                    StringFunctions.vbCrLf() +
                                    " LEFT JOIN tdCharges c on dc.DimensionValueID = c.ChargeID" + StringFunctions.vbCrLf();
                    SQLWhere = "pjs.PPSJournalStockPosID=" + rstShould["PPSJournalStockPosID"].lValue.ToString() + StringFunctions.vbCrLf();
                    SQLOrderBy = "isNULL(c.ExpirationDate,'31.12.2099 23:59:59') ASC" +
                    ",isNULL(c.ProductionDate,'31.12.2099 23:59:59') ASC," + StringFunctions.vbCrLf() +
                    " isNULL(c.CreationDate,'31.12.2099 23:59:59') ASC, c.ChargeID ASC" +
                    ", sn.SerialNumber,pv.VariantDesc";

                    Recordset rstShouldVariant = DataMethods.grsGetDBRecordset(oClientInfo, SQLSelect, SQLFrom,
                        SQLWhere, "", SQLOrderBy, wfEnumDataSources.wfDataSourceDefault);

                    // A position whose variant query returns no rows gets no links in this run.
                    if (!rstShouldVariant.EOF)
                    {
                        while (!rstStructureDimensions.EOF)
                        {
                            // Demand of one produced item for this component. Example: a
                            // QuantityVariant of 4 with a BaseComponentQuantity of 2.5 needs 10.
                            Decimal cHaveQuantity = rstStructureDimensions["QuantityVariant"].cValue * rstShould["BaseComponentQuantity"].cValue;
                            Decimal cHaveQuantityCorrection;
                            cHaveQuantityCorrection = 0;
                            // This is the position's remaining quantity after earlier produced
                            // items took their share. It is re-read for each produced item.
                            Decimal cHaveInventory = rstShould["Quantity"].cValue;
                            // Once the position is used up, the else branch leaves the
                            // produced-item loop, so later items get nothing from this position.
                            if (cHaveInventory > 0)
                            {
                                //es soll Bestand zugeordnet werden
                                //die bestehenden Zuordnungen berücksichtigen (wird bei "gbSetFollowUpAssignment" wieder richtig gesetzt, soll nur anzeigen dass noch etwas verbucht werden muss)

                                //Sollposition
                                Decimal cHaveDurchlaufMenge = DataMethods.gcGetDBValue(oClientInfo, "SUM(QuantityRemove)", "tdPPSOrderFollowUpAssignments",
                                                    "PPSOrderID = " + lPPSOrderID + " AND PPSOrderAddPosProductID = " + rstStructureDimensions["ProductID"].lValue + " AND PPSOrderAddPosVariantID = " + rstStructureDimensions["VariantID"].lValue +
                                                    " AND PPSOrderAddPosIdentGroup = " + rstStructureDimensions["IdentGroup"].lValue + " AND PPSOrderRemovePosID = " + rstShould["PPSJournalStockPosID"].lValue +
                                                    " AND FixDate IS NOT NULL ", 0, wfEnumDataSources.wfDataSourceDefault);
                                // Fixed links already cover part of this item's demand from this
                                // position. The amount is taken off the position's remainder and
                                // counted toward the item so it is not allocated again.
                                if (cHaveDurchlaufMenge > 0)
                                {
                                    cHaveInventory -= cHaveDurchlaufMenge;
                                    rstShould["Quantity"].Value = rstShould["Quantity"].cValue - cHaveDurchlaufMenge;
                                    cHaveQuantityCorrection += cHaveDurchlaufMenge;
                                }
                                //Pro Sollposition den sofort möglichen Bestand ermitteln
                                while (!rstShouldVariant.EOF)
                                {
                                    //Habenposition
                                    cHaveDurchlaufMenge = DataMethods.gcGetDBValue(oClientInfo, "SUM(QuantityRemove)", "tdPPSOrderFollowUpAssignments",
                                                    "PPSOrderID = " + lPPSOrderID + " AND PPSOrderAddPosProductID = " + rstStructureDimensions["ProductID"].lValue + " AND PPSOrderAddPosVariantID = " + rstStructureDimensions["VariantID"].lValue +
                                                    " AND PPSOrderAddPosIdentGroup = " + rstStructureDimensions["IdentGroup"].lValue + " AND PPSOrderRemovePosID = " + rstShouldVariant["PPSJournalStockPosID"].lValue +
                                                    " AND PPSOrderRemovePosProductID = " + rstShouldVariant["ProductID"].lValue + " AND PPSOrderRemovePosVariantID = " + rstShouldVariant["VariantID"].lValue + " AND PPSOrderRemovePosIdentGroup = " + rstShouldVariant["IdentGroup"].lValue +
                                                    " AND FixDate IS NOT NULL ", 0, wfEnumDataSources.wfDataSourceDefault);
                                    // The fixed amount already taken from this particular variant
                                    // or serial is removed from what it can still supply to this
                                    // item.
                                    if (cHaveDurchlaufMenge > 0)
                                    {
                                        rstShouldVariant["QuantityVariant"].Value = rstShouldVariant["QuantityVariant"].cValue - cHaveDurchlaufMenge;
                                    }
                                    //noch Bestand aufbrauchen
                                    while (cHaveQuantity > cHaveQuantityCorrection && rstShouldVariant["QuantityVariant"].cValue > 0 && cHaveInventory > decimal.Zero)
                                    {
                                        // Allocates the smaller of the item's open demand and the
                                        // variant's remaining quantity. Example: demand 10,
                                        // correction 3, variant 5 gives 5, and the next variant
                                        // with 8 then gives 2.
                                        if (cHaveQuantity - cHaveQuantityCorrection <= rstShouldVariant["QuantityVariant"].cValue)
                                            cSourceQuantity = cHaveQuantity - cHaveQuantityCorrection;
                                        else
                                            cSourceQuantity = rstShouldVariant["QuantityVariant"].cValue;

                                        if (cSourceQuantity > 0)
                                        {
                                            // All three counters move by the same amount. Without
                                            // this the while condition would never become false.
                                            cHaveInventory -= cSourceQuantity;
                                            rstShould["Quantity"].Value = rstShould["Quantity"].cValue - cSourceQuantity;
                                            rstShouldVariant["QuantityVariant"].Value = rstShouldVariant["QuantityVariant"].cValue - cSourceQuantity;
                                            cHaveQuantityCorrection += cSourceQuantity;
                                            // The removed product is the position's product, while
                                            // variant and ident group come from the consumed
                                            // variant row. The return value is not checked, so any
                                            // error message comes from gbSetFollowUpAssignment
                                            // itself.
                                            bool bAssigned = gbSetFollowUpAssignment(oClientInfo, lPPSOrderID,
                                                                    rstStructureDimensions["ProductID"].lValue,
                                                                    rstStructureDimensions["VariantID"].lValue, rstStructureDimensions["IdentGroup"].lValue,
                                                                    rstShould["PPSJournalStockPosID"].lValue, rstShould["ProductID"].lValue,
                                                                    rstShouldVariant["VariantID"].lValue, rstShouldVariant["IdentGroup"].lValue,
                                                                    cSourceQuantity);
                                        }
                                    }
                                    // Moves to the next consumed variant for the same produced
                                    // item.
                                    rstShouldVariant.MoveNext();
                                }//letzten Habensatz wieder auf Anfang
                                // Rewinds so the next produced item scans the variants from the
                                // start. The reduced QuantityVariant values stay in memory, so
                                // variants already used up are skipped.
                                rstShouldVariant.MoveFirst();

                                // Moves on to the next produced item in charge-date order.
                                rstStructureDimensions.MoveNext();
                            }//bis noch Bestand vorhanden ist
                            else
                            {
                                // The position is used up, so the remaining produced items are
                                // skipped for it.
                                break;
                            }
                        }
                    } //rstShouldVariant.EOF
                    // Moves to the next consumed journal stock position.
                    rstShould.MoveNext();
                }//weiter mit nächstem Sollsatz

                //Wenn alles zugeordnet wurde True zurückgeben
                if (gIsCompleteAssigned(oClientInfo, lPPSOrderID))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:") + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns true only when both checks pass: the optional shop-floor capture check and the
        /// final quantity check. It adds a translated error and returns false on the first failure.
        /// It has no try block, so database exceptions reach the caller.
        /// </summary>
        public static bool gIsCompleteAssigned(ClientInfo oClientInfo, int lPPSOrderID)
        {
            string SQLFrom = "";

            //Prüfung bei vorkommissionierung - hier können Differenzen zur Originalmenge auftreten - Lot/SN zur Prüfung gegen die BDE-Erfassung
            int lSession = DataMethods.glGetDBValue(oClientInfo, "StockSessionID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID, 0, wfEnumDataSources.wfDataSourceDefault);
            // The pre-picking check runs only when the order is linked to a stock session.
            if (lSession > 0)
            {
                // Collects the variant and ident group pairs booked in that session for this
                // order. An empty result skips the comparison.
                Recordset rstJournalLotNoVariants = DataMethods.grsGetDBRecordset(oClientInfo,
                    "sjw.VariantID,sjsn.IdentGroup",
                    " tdStockSessionPos ssp " + StringFunctions.vbCrLf() +
                    " INNER JOIN tdStockJournalMain sjm on ssp.PosID = sjm.PosID " + StringFunctions.vbCrLf() +
                     " LEFT JOIN tdStockJournalWarehouse sjw on sjm.JournalMainID = sjw.JournalMainID " + StringFunctions.vbCrLf() +
                     " LEFT JOIN tdStockJournalSerialNumbers sjsn on sjsn.JournalWarehouseID = sjw.JournalWarehouseID " + StringFunctions.vbCrLf(),
                    " SessionID = " + lSession + " AND ReferenceEntity = 'PPSOrders' AND ReferenceInfo = " + lPPSOrderID, "", "",
                    wfEnumDataSources.wfDataSourceDefault);
                //prüfe nur wenn BDE-Erfassung vorhanden
                if (rstJournalLotNoVariants.RecordCount > 0)
                {
                    Recordset rstPPSOrderVariants = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT pov.VariantID,posn.IdentGroup",
                " tdPPSOrders po " + StringFunctions.vbCrLf() +
                " LEFT join tdPPSOrderVariants pov on po.PPSOrderID = pov.PPSOrderID " + StringFunctions.vbCrLf() +
                " LEFT join tdPPSOrderSerialNumbers posn on posn.PPSOrderVariantID = pov.PPSOrderVariantID ",
                "po.PPSOrderID=" + lPPSOrderID, "", "", wfEnumDataSources.wfDataSourceDefault);
                    // Keys combine variant and ident group, for example variant 12 with ident
                    // group 0 gives "12-0". Journal rows are compared against the order's keys in
                    // this form.
                    HashSet<String> hsVarIDs = new HashSet<String>();
                    while (!rstPPSOrderVariants.EOF)
                    {
                        hsVarIDs.Add(rstPPSOrderVariants["VariantID"].lValue.ToString() + "-" + rstPPSOrderVariants["IdentGroup"].lValue.ToString());
                        rstPPSOrderVariants.MoveNext();
                    }
                    //alle von der SN/Lot-Journal von BDE müssen vorkommen
                    while (!rstJournalLotNoVariants.EOF)
                    {
                        // The first journal pair that is not among the order's variants or serial
                        // numbers ends the check with false.
                        if (!hsVarIDs.Contains(rstJournalLotNoVariants["VariantID"].lValue.ToString() + "-" + rstJournalLotNoVariants["IdentGroup"].lValue.ToString()))
                        {
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Nicht alle Seriennummern/Chargen in der Vorauswahl erfasst (Es werden nur Zuordnungen aus der Vorauswahl automatisch ausgeführt)."));
                            return false;
                        }
                        rstJournalLotNoVariants.MoveNext();
                    }
                }
            }
            //finale Prüfung (auch bei normaler Kommmissionierung ohne BDE-Erfassung
            SQLFrom = "tdPPSJournalStocks pjs " + StringFunctions.vbCrLf() +
                        "left join tdPPSJournalStockVariants pjsv on pjs.PPSJournalStockPosID = pjsv.PPSJournalStockPosID " + StringFunctions.vbCrLf() +
                        "left join tdPPSJournalStockSerialNumbers pjssn on pjssn.PPSJournalStockPosVariantID = pjsv.PPSJournalStockPosVariantID " + StringFunctions.vbCrLf() +
            " LEFT JOIN tdPPSOrderFollowUpAssignments fua ON pjs.PPSOrderID=isNull(fua.PPSOrderID,0) " + StringFunctions.vbCrLf() +
            " AND pjs.ProductID=isNull(fua.PPSOrderRemovePosProductID,0) " + StringFunctions.vbCrLf() +
            " AND isNull(pjsv.VariantID,0)= isNull(fua.PPSOrderRemovePosVariantID, 0) " + StringFunctions.vbCrLf() +
            " AND isNull(pjssn.IdentGroup,0)= isNull(fua.PPSOrderRemovePosIdentGroup, 0)" + StringFunctions.vbCrLf();
            // Groups the journal stocks by product and variant. It returns a group whenever the
            // summed QuantityRemove of matching links, with missing links counting 0, differs from
            // the variant quantity. Links are matched by order, product, variant and ident group,
            // not by position ID. Example: a quantity of 10 with links of 6 and 4 returns nothing,
            // while a single link of 6 returns the group.
            Recordset rst = DataMethods.grsGetDBRecordset(oClientInfo, "pjs.PPSOrderID",
                            SQLFrom,
                            "pjs.PPSOrderID = " + lPPSOrderID,
                            "pjs.PPSOrderID,pjs.ProductID,pjsv.VariantID HAVING SUM(isNull(fua.QuantityRemove, 0)) <> MAX(pjsv.Quantity)",
                            "", wfEnumDataSources.wfDataSourceDefault);
            //letzter Datensatz false, wenn Datensätze existieren nicht alles zugeordnet
            if (rst.EOF)
            {
                //End result true
                return true;
            }
            else
            {
                // At least one group is over- or under-allocated, so the order is reported as
                // incompletely assigned.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Nicht alle Positionen sind zugewiesen worden."));
                return false;
            }
        }
    }
}
