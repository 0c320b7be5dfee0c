/*
 * Books material withdrawals for a production order from a per-user staging table
 * (tsTempPPSConfirmStock) into stock movements and a withdrawal journal, and also reverses and
 * corrects those bookings. gbSaveMovements walks the staged rows and gets or creates the order's
 * stock session through glGetSessionID. For stock-kept products it writes one movement per row
 * with glSaveMovement, then records a journal row, with its variant and serial-number rows,
 * through gbSaveJournal. gbDeleteMovements undoes bookings movement by movement, removes a session
 * once it is empty and clears the journal through gbDeleteJournal. Before booking, staged rows are
 * edited with gsGetVariantInfo, gbSetVariantInfo and gbUpdateQuantity and validated with
 * gbCheckMovment; gbChangeMovment rewrites an already booked movement and its journal entry from a
 * correction table. Positions whose external production type has IsStockReturn set run the other
 * way: target warehouse, add movement type and negated journal price.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Stock.StockVariants;


namespace dorrador.TalsaLor.PPS.PPSOrders
{
  /// <summary>
  /// Holds only static methods and no fields; every call works directly on the database through the
  /// ClientInfo it is given.
  /// </summary>
  public class PPSOrderConfirmStockFunctions
  {
        /// <summary>
        /// Bucht die Entnahme
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID">PPS-Auftrag</param>
        /// <param name="lPPSOrderPosID">Position PPS-Auftrag</param>
        /// <param name="lPPSJournalID">Journal</param>
        /// <returns>True=Buchung durchgeführt, False=Fehler</returns>
        /// <remarks></remarks>
        public static bool gbSaveMovements(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID, int lPPSJournalID)
        {
            int lSessionID, lProductID, lWarehouseID, lTempPPSConfirmStockID, lReservationPosID;
            // Stays 0 until glSaveMovement returns a position ID, and is passed to gbSaveJournal
            // as the journal row's StockPosID; cPrice is filled by reference from that same call
            // or from the valuation price branch.
            int lMovementID = 0;
            decimal cQuantity, cPrice = 0;
            string sUnit, sVariantInfo;
            Recordset rs;


            //Lagerbewegung Neu oder Fortschreiben
            lSessionID = glGetSessionID(oclientinfo, lPPSOrderID);

            // Only rows staged by the current user for this one order position are booked, so
            // several users can stage the same position without picking up each other's rows.
            rs = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tsTempPPSConfirmStock", "PPSOrderPosID=" + lPPSOrderPosID + " AND UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser));

            // A failing row ends the method with false at once; movements and journal rows written
            // for earlier rows are not undone by this method, which opens no transaction of its
            // own.
            while (!(rs.EOF))
            {
                //ID auslesen
                lProductID = rs["ProductID"].lValue;
                cQuantity = rs["Quantity"].cValue;
                sUnit = rs["Unit"].sValue;
                lWarehouseID = rs["WarehouseID"].lValue;
                lPPSOrderPosID = rs["PPSOrderPosID"].lValue;
                lTempPPSConfirmStockID = rs["TempPPSConfirmStockID"].lValue;
                lReservationPosID = rs["ReservationPosID"].lValue;
                // Decides the booking direction for the row; when the position has no matching
                // external production type the join finds nothing and the default false applies.
                bool IsStockReturn = DataMethods.gbGetDBValue(oclientinfo, "IsStockReturn", "tdPPSOrderPositions pop INNER JOIN tdComponentPosExternalProductionTypes ext ON pop.ExternalProduction=ext.ExternalProductionTypeID", "pop.PPSOrderPosID=" + rs["PPSOrderPosID"].lValue, false);
                // Rows tied to a reservation take their variant data from the reservation; others
                // use the staged VariantInfo, and gsGetVariantInfo gets the open recordset and the
                // row's own quantity so it keeps a stored value and only builds a provisional one
                // when none exists.
                if(lReservationPosID != 0)
					sVariantInfo = Stock.StockReservation.ReservationFunctions.gsXMLGetVariantInfo(oclientinfo, lReservationPosID);
                else
                    sVariantInfo = gsGetVariantInfo(oclientinfo, lTempPPSConfirmStockID, cQuantity, rs);

                // Only products whose product type is stock-kept get a stock movement; for all
                // other products no movement is written and only a valuation price is looked up
                // for the journal.
                if(DataMethods.gbGetDBValue(oclientinfo, "IsStock", "tdProductTypes inner join tdProducts on tdProductTypes.ProductTypeID = tdProducts.ProductType", "ProductID=" + lProductID, false))
                {
                    //Lagerbuchung vornehmen
                    if (cQuantity != 0)
                    {
                        // Zero quantities skip the movement entirely; gbSaveJournal also writes
                        // nothing for them, so such rows leave no trace.
                        DynamicObject oSaveMovement = new DynamicObject();

                        oSaveMovement["StockSessionID"] = lSessionID;
                        oSaveMovement["PPSOrderPosID"] = lPPSOrderPosID;
                        oSaveMovement["ProductID"] = lProductID;
                        oSaveMovement["VariantInfo"] = sVariantInfo;
                        oSaveMovement["WarehouseID"] = lWarehouseID;
                        oSaveMovement["Quantity"] = cQuantity;
                        oSaveMovement["Unit"] = sUnit;
                        oSaveMovement["ReservationPosID"] = lReservationPosID;

                        // Event handlers registered for SaveMovements may change the object before
                        // booking; only VariantInfo, WarehouseID, Quantity and Unit are read back
                        // afterwards, with "" or 0 when a handler removed the property.
                        SysEvents.gbRaiseBeforeEventObject(oclientinfo, nameof(PPSOrderConfirmStockFunctions), "SaveMovements", "", oSaveMovement);

                        sVariantInfo = oSaveMovement.get_sProp("VariantInfo", "");
                        lWarehouseID = oSaveMovement.get_lProp("WarehouseID", 0);
                        cQuantity = oSaveMovement.get_cProp("Quantity", 0);
                        sUnit = oSaveMovement.get_sProp("Unit", "");

                        // Returns the new movement position ID, or 0 when saving failed, and
                        // writes the stored movement price into cPrice.
                        lMovementID = glSaveMovement(oclientinfo, lSessionID, lPPSOrderPosID, lProductID, sVariantInfo, lWarehouseID, cQuantity, sUnit, lReservationPosID, ref cPrice);
                        if (lMovementID == 0)
                        {
                            // The placeholders $1 and $2 are replaced after translation, so any
                            // translation of this text has to keep both markers.
                            string sErrorText = "Fehler bei Position $1 (Artikel $2)";

                            sErrorText = Dictionary.gsTranslate(oclientinfo, sErrorText);
                            sErrorText = sErrorText.Replace("$1", DataMethods.gsGetDBValue(oclientinfo, "PosNumber", "tdPPSOrderPositions", "PPSOrderPosID = " + lPPSOrderPosID));
                            sErrorText = sErrorText.Replace("$2", DataMethods.gsGetDBValue(oclientinfo, "ProductNumber", "tdProducts", "ProductID = " + lProductID));

                            // Leaves "-1" under this client value key so the caller can tell after
                            // the fact that the booking stopped at a position.
                            ClientValues.gbSetClientValue(oclientinfo, "PPSOrderConfirmStockFunctions.SaveMovements", "-1");

                            // Fehlerausgabe
                            oclientinfo.oErrors.bAdd(sErrorText);

                            return false;
                        }
                    }
                }
                else
                {
                    // Products flagged as division dependent take their valuation price from the
                    // current division's row, all others from the row with DivisionNr 0; for
                    // example division 3 gives "ProductID = 42 AND VariantID= 7 AND DivisionNr=3".
                    bool bDivDependent = DataMethods.glGetDBValue(oclientinfo, "DivisionDependency", "tdProducts", "ProductID = " + lProductID, 0) != 0;                    
                    string whereClause = "ProductID = " + lProductID + " AND VariantID= " + rs["MainVariantID"].lValue;
                    if (bDivDependent)
                        whereClause += " AND DivisionNr=" + oclientinfo.oClientProperties.lDivisionNr;
                    else
                        whereClause += " AND DivisionNr=0";
                    // Without a matching stock info row the price is 0, and that 0 goes into the
                    // journal.
                    cPrice = DataMethods.gcGetDBValue(oclientinfo, "ValuationPrice", "tdProductStockInfo", whereClause, 0);
                }

                	// Eintrag im Journal
                if (IsStockReturn)
                {
                    // A return stores the price negated, so a price of 12.50 is journaled as
                    // -12.50 and return rows offset withdrawals when journal prices are summed.
                    if (!gbSaveJournal(oclientinfo, rs, lMovementID, lPPSJournalID, -1 * cPrice, sVariantInfo)) return false;
                }
                else
                {
                    if (!gbSaveJournal(oclientinfo, rs, lMovementID, lPPSJournalID, cPrice, sVariantInfo)) return false;
                }

                // Advances to the next staged row; reaching EOF ends the loop and the method
                // reports success.
                rs.MoveNext();
            }

            return true;
        }

		/// <summary>
		/// Löscht Eintrag im Pick-Journal und die verknüpften Lagerbewegungen.
		/// </summary>
		/// <param name="oclientinfo">ClientInfo</param>
		/// <param name="lPPSOrderID">PPS-Auftrag</param>
		/// <param name="lPPSOrderPosID">Position PPS-Auftrag; -1 = alle Positionen des Auftrags</param>
		/// <returns>Bool: True=gelöscht, False=nicht gelöscht.</returns>
		public static bool gbDeleteMovements(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
		{
			// With -1 the movements are selected by the order ID and the entity name PPSOrders,
			// otherwise by the position ID and PPSOrderPositions; ReferenceInfo is compared as
			// text, hence the quotes around the number.
			Recordset rs;

			// get all transactions
			if (lPPSOrderPosID == -1)
				rs = DataMethods.grsGetDBRecordset(oclientinfo, "PosID, SessionID", "tdStockSessionPos", "ReferenceInfo='" + lPPSOrderID + "'" + " AND ReferenceEntity='PPSOrders'");
			else
				rs = DataMethods.grsGetDBRecordset(oclientinfo, "PosID, SessionID", "tdStockSessionPos", "ReferenceInfo='" + lPPSOrderPosID + "'" + " AND ReferenceEntity='PPSOrderPositions'");

			// For each movement the order is fixed: remove the position, drop the session if it
			// became empty, then delete the journal entries keyed by that position ID; any failing
			// step returns false and leaves the remaining rows untouched.
			while (!(rs.EOF))
			{
				int posID = rs["PosID"].lValue;
				Stock.StockMain.StockSessionPos stockSessionPos;
				Stock.StockMain.StockSession stockSession;
				int sessionID = rs["SessionID"].lValue;
				
				// first delete posiiton
				stockSessionPos = new Stock.StockMain.StockSessionPos();
				// The position has to be loaded by its PosID before bRemovePositionDirect can
				// remove it.
				stockSessionPos.oProperties["PosID"] = posID;
				stockSessionPos.bLoad(oclientinfo);
				if (!stockSessionPos.bRemovePositionDirect(oclientinfo)) return false;

				// delete session if pos count is zero
				if (DataMethods.glGetDBCount(oclientinfo, "tdStockSessionPos", "SessionID=" + sessionID) == 0)
				{
					// The session is removed only after its last position is gone, and the order's
					// StockSessionID is cleared so that glGetSessionID creates a fresh session on
					// the next booking.
					stockSession = new Stock.StockMain.StockSession();
					if (!stockSession.bRemoveSessionDirect(oclientinfo, sessionID)) return false;
					DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrders", "StockSessionID=NULL", "PPSOrderID=" + lPPSOrderID);
				}

				// delete corresponding journal entry
				if (!gbDeleteJournal(oclientinfo, posID)) return false;

				// Moves on in the recordset read before the loop, so removing rows inside the loop
				// does not change which movements are visited.
				rs.MoveNext();
			}

			return true;
		}

        /// <summary>
        /// Gibt die SessionID zurück; bei Fehler = 0
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <returns></returns>
        /// <remarks></remarks>
        public static int glGetSessionID(ClientInfo oclientinfo, int lPPSOrderID)
        {
            // Reuses the session stored on the order while it still exists in tdStockSessions;
            // otherwise a new session is created and linked to the order, so all bookings of an
            // order share one session.
            Stock.StockMain.StockSession oStockSession = new Stock.StockMain.StockSession();
            Recordset rs = DataMethods.grsGetDBRecordset(oclientinfo, "PPSOrderNumber,StockSessionID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID);
            // An unknown order yields 0 with an error message; callers treat 0 as "no session".
            if (rs.EOF)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Lagerbuchung: Den PPSAuftrag gibt es nicht."));
                return 0;
            }

            string sSource;
            int lSessionID;

            lSessionID = rs["StockSessionID"].lValue;

            // A stored ID of 0, or one whose session has since been deleted, falls through to
            // creating a new session.
            if (lSessionID != 0)
            {
                // Existenz der Lagerbewegung im Auftrag prüfen
                if (DataMethods.gbDBExists(oclientinfo, "SessionID", "tdStockSessions", "SessionID=" + lSessionID))
                    return lSessionID;
            }

            // Lagerbewegungskopfdaten holen
            sSource = rs["PPSOrderNumber"].sValue;

            // Neu anlegen
            oStockSession.bInit(oclientinfo);
            // The session text is the translated "PPS Auftrag" followed by the order number, for
            // example "PPS Auftrag 10045".
            oStockSession.oProperties["SessionDesc"] = Dictionary.gsTranslate(oclientinfo, "PPS Auftrag") + " " + sSource;
            oStockSession.oProperties["EditDate"] = DateTime.Now;
            oStockSession.oProperties["MovementDate"] = DateTime.Now;
            // The session header always carries the remove movement type; each position sets its
            // own type in glSaveMovement, so return positions inside the same session book as
            // additions.
            oStockSession.oProperties["MovementType"] = PPSOrderFunctions.glGetStockMovementTypeRemove(oclientinfo);
            oStockSession.oProperties["Processmode"] = Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.ProcessIsIndependentMovement;
            oStockSession.oProperties["UserName"] = oclientinfo.oClientProperties.sCurrentUser;
            oStockSession.oProperties["DivisionNr"] = oclientinfo.oClientProperties.lDivisionNr;
            oStockSession.oProperties["ReadOnly"] = -1;

            // A failed creation returns 0 without adding a message here and without touching the
            // order.
            if (!oStockSession.bCreateSessionDirect(oclientinfo)) return 0;

            // The new ID is written back to tdPPSOrders next, so later calls for the same order
            // find and reuse this session.
            lSessionID = oStockSession.oProperties.get_lProp("SessionID", 0);

            // Übergabe der neuen SessionID
            DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrders", "StockSessionID=" + lSessionID, "PPSOrderID=" + lPPSOrderID);

            return lSessionID;
        }


        // Lagerbewegung schreiben
        public static int glSaveMovement(ClientInfo oclientinfo, int lStockSessionID, int lPPSOrderPosID, int lProductID, string sVariantInfo, int lWarehouseID, decimal cQuantity, string sUnit, int lReservationPosID, ref decimal cPrice)
        {
            // Creates one movement position in the given session and returns its PosID, or 0 when
            // saving fails; the direction follows the IsStockReturn flag of the order position's
            // external production type.
            Stock.StockMain.StockSessionPos oStockSessionPos = new Stock.StockMain.StockSessionPos();

            bool IsStockReturn = DataMethods.gbGetDBValue(oclientinfo, "IsStockReturn", "tdPPSOrderPositions pop INNER JOIN tdComponentPosExternalProductionTypes ext ON pop.ExternalProduction=ext.ExternalProductionTypeID", "pop.PPSOrderPosID=" + lPPSOrderPosID, false);

            oStockSessionPos.oProperties["SessionID"] = lStockSessionID;
            oStockSessionPos.oProperties["DivisionNr"] = oclientinfo.oClientProperties.lDivisionNr;
            oStockSessionPos.oProperties["ProductID"] = lProductID;

            // A return books the quantity into the warehouse as target; a normal withdrawal takes
            // it out of the warehouse as source.
            if (IsStockReturn)
                oStockSessionPos.oProperties["TargetWarehouseID"] = lWarehouseID;
            else
                oStockSessionPos.oProperties["SourceWarehouseID"] = lWarehouseID;

            oStockSessionPos.oProperties["Quantity"] = cQuantity;
            oStockSessionPos.oProperties["Unit"] = sUnit;

            // The movement type matches the warehouse role above: add for returns, remove
            // otherwise.
            if (IsStockReturn)
            {
                oStockSessionPos.oProperties["MovementType"] = PPSOrderFunctions.glGetStockMovementTypeAdd(oclientinfo);
            }
            else
            {
                oStockSessionPos.oProperties["MovementType"] = PPSOrderFunctions.glGetStockMovementTypeRemove(oclientinfo);
            }
            oStockSessionPos.oProperties["EditDate"] = DateTime.Now;
            oStockSessionPos.oProperties["MovementDate"] = DateTime.Now;
            // These two reference fields link the movement back to the order position;
            // gbDeleteMovements finds movements by exactly this pair.
            oStockSessionPos.oProperties["ReferenceInfo"] = lPPSOrderPosID;
            oStockSessionPos.oProperties["ReferenceEntity"] = "PPSOrderPositions";
            oStockSessionPos.oProperties["ReservationPosID"] = lReservationPosID;
            oStockSessionPos.oProperties["PosState"] = 0;
            oStockSessionPos.oProperties["ProductInfo"] = sVariantInfo;

            // Saved as an independent movement, the same process mode the session was created
            // with.
            if (!oStockSessionPos.bSavePositionDirect(oclientinfo, lStockSessionID, Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.ProcessIsIndependentMovement)) return 0;

            int result = oStockSessionPos.oProperties.get_lProp("PosID", 0);

            // The price is read back from the stored movement row and handed to the caller through
            // cPrice, 0 when no price was stored; gbSaveMovements puts it into the journal.
            cPrice = DataMethods.gcGetDBValue(oclientinfo, "Price", "tdStockSessionPos", "PosID=" + result, 0);
            
            return result;
        }

		/// <summary>
        /// Neuen Eintrag im Entnahmejournal anlegen.
        /// </summary>
        /// <param name="oclientinfo">ClientInfo</param>
        /// <param name="rs">Recordset mit den gefüllten Daten aus der temporären Tabelle</param>
        /// <param name="lPosID">PosID der Lagerbewegung (tdStockSessionPos)</param>
		/// <param name="lPPSJournalID">Journal</param>
		/// <param name="cPrice">Entnahmepreis</param>
        /// <returns>Bool: True=Eintrag angelegt, False=Fehler.</returns>
        public static bool gbSaveJournal(ClientInfo oclientinfo, Recordset rs, int lPosID, int lPPSJournalID, decimal cPrice, string sVariantInfo)
        {
			DynamicObject oInsert;
            Recordset rsJournal;
            string sFieldList = "";
			string sValueList = "";

            try
            {
                // Zero-quantity rows produce no journal entry and still count as success.
                if (rs["Quantity"].cValue == 0) return true;
                
                // The condition 1=2 returns no rows; the recordset only supplies the journal
                // table's columns, which decide which properties end up in the INSERT.
                rsJournal = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSJournalStocks", "1=2");

                // The staging recordset is positioned on the current row by the caller; at EOF
                // nothing is written and the method still returns true.
                if (!rs.EOF)
                {
                    sFieldList = "";
                    sValueList = "";

					// A new ID is drawn for each journal row; the variant rows below reference it.
					int lPPSJournalStocksID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSJournalStocks");

					oInsert = new DynamicObject();
                    // Copies all fields of the staging row, so PPSOrderPosID, ProductID, Quantity
                    // and Unit arrive under their column names; staging-only fields are dropped by
                    // the column list when the INSERT is built.
                    DynamicObjectTools.gbInit(oInsert, rs);
					oInsert["PPSJournalStockPosID"] = lPPSJournalStocksID;
                    oInsert["PPSJournalID"] = lPPSJournalID;
                    oInsert["StockPosID"] = lPosID;
                    // PPSOrderPosID, ProductID, Quantity und Unit sind schon vorhanden

					oInsert["Price"] = cPrice;

					decimal cQuantity = 0;
					// The quantity is also kept in the product's base unit, so journal rows staged
					// in different units can be compared.
					Base.ProductUnits.ProductUnit.gbConvertToBaseUnit(oclientinfo, oInsert.get_cProp("Quantity", 0), oInsert.get_sProp("Unit", ""), oInsert.get_lProp("ProductID", 0), ref cQuantity);
                    oInsert["BaseQuantity"] = cQuantity;

                    // Builds matching field and value lists from the properties that exist as
                    // columns in tdPPSJournalStocks.
                    DynamicObjectTools.gbBuildInsertExpression(oclientinfo, oInsert, rsJournal, "", ref sFieldList, ref sValueList);

                    string sCommand = "INSERT tdPPSJournalStocks(" + sFieldList + ") VALUES(" + sValueList + ")";

                    DataMethods2.glDBExecute(oclientinfo, sCommand);

                    // Each variant position becomes one tdPPSJournalStockVariants row under the
                    // new journal row, and its identification groups become serial-number rows
                    // under that variant row.
                    if (sVariantInfo.bIsNotNullOrEmpty())
                    {
                        VariantInfo variantInfo = new VariantInfo();
                        variantInfo.bSetXml(sVariantInfo, true);

                        foreach (VariantInfoPos variantPos in variantInfo.VariantPositions)
                        {
                            int lPPSJournalStockPosVariantID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSJournalStockVariants");
                            sCommand = "INSERT tdPPSJournalStockVariants(PPSJournalStockPosVariantID,PPSJournalStockPosID,PPSJournalID,VariantID,Quantity) VALUES($1$,$2$,$3$,$4$,$5$)";
                            sCommand = StringFunctions.Replace(sCommand, "$1$", lPPSJournalStockPosVariantID, true);
                            sCommand = StringFunctions.Replace(sCommand, "$2$", lPPSJournalStocksID, true);
                            sCommand = StringFunctions.Replace(sCommand, "$3$", lPPSJournalID, true);
                            sCommand = StringFunctions.Replace(sCommand, "$4$", variantPos.lVariantID, true);
                            sCommand = StringFunctions.Replace(sCommand, "$5$", DataTypeFunctions.Str(variantPos.cQuantity), true);
                            DataMethods2.glDBExecute(oclientinfo, sCommand);
                            
                            if (variantPos.sIdentGroups.bIsNotNullOrEmpty())
                            {
                                // Identification groups are separated by ";" with empty entries
                                // dropped, and entries that convert to 0 are skipped; for example
                                // "12;;0;7" inserts the groups 12 and 7.
                                string[] serials = variantPos.sIdentGroups.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string serial in serials)
                                {
                                    if (DataTypeFunctions.glCInt(serial) != 0)
                                    {
                                        sCommand = "INSERT tdPPSJournalStockSerialNumbers(PPSJournalStockPosVariantID ,IdentGroup ) VALUES($1$,$2$)";
                                        sCommand = StringFunctions.Replace(sCommand, "$1$", lPPSJournalStockPosVariantID, true);
                                        sCommand = StringFunctions.Replace(sCommand, "$2$", DataTypeFunctions.glCInt(serial), true);
                                        DataMethods2.glDBExecute(oclientinfo, sCommand);
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is reported with its message and gives false; rows inserted before
                // the exception stay in the database.
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Erstellen der Jourlaneinträge (Lager) ist ein unbekannter Fehler aufgeteten:") + ex.Message);
                return false;
            }
		}

		/// <summary>
		/// Löscht alle Jourlaneinträge für die entsprechende Lagerbewegung.
		/// </summary>
		/// <param name="oclientinfo">ClientInfo</param>
		/// <param name="lPosID">PosID der Lagerbewegung.</param>
		/// <returns>Bool: True=Eintrag gelöscht, False=Eintrag nicht gelöscht.</returns>
		public static bool gbDeleteJournal(ClientInfo oclientinfo, int lPosID)
		{
            try
            {
                // Children are deleted first: serial numbers and variant rows are found only
                // through their join to tdPPSJournalStocks on StockPosID, so deleting the journal
                // row first would leave them unreachable by this filter.
                DataMethods2.glDBDelete(oclientinfo, "tdPPSJournalStockSerialNumbers FROM tdPPSJournalStockSerialNumbers inner join tdPPSJournalStockVariants on tdPPSJournalStockSerialNumbers.PPSJournalStockPosVariantID = tdPPSJournalStockVariants.PPSJournalStockPosVariantID inner join tdPPSJournalStocks on tdPPSJournalStockVariants.PPSJournalStockPosID= tdPPSJournalStocks.PPSJournalStockPosID", "StockPosID=" + lPosID);
                DataMethods2.glDBDelete(oclientinfo, "tdPPSJournalStockVariants FROM tdPPSJournalStockVariants   inner join tdPPSJournalStocks on tdPPSJournalStockVariants.PPSJournalStockPosID= tdPPSJournalStocks.PPSJournalStockPosID", "StockPosID=" + lPosID);
                DataMethods2.glDBDelete(oclientinfo, "tdPPSJournalStocks", "StockPosID=" + lPosID);

                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der Jourlaneinträge (Lager) ist ein unbekannter Fehler aufgeteten:") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Passes no recordset, so the staging row is read by its ID.
        /// </summary>
        public static string gsGetVariantInfo(ClientInfo oclientinfo, int lTempPPSConfirmStockID, decimal cSetQuantity)
        {
            return gsGetVariantInfo(oclientinfo, lTempPPSConfirmStockID, cSetQuantity, null);
        }

        /// <summary>
        /// Returns the VariantInfo XML to use for a staged row, or "" for products without
        /// dimensions and on error. A stored value is kept only while the quantity is unchanged;
        /// otherwise a provisional one is built from the main variant.
        /// </summary>
        public static string gsGetVariantInfo(ClientInfo oclientinfo, int lTempPPSConfirmStockID, decimal cSetQuantity, Recordset rsTemp)
        {
            string sResult = "";

            try
            {
                //Temporären Datensatz holen
                if (rsTemp == null)
				{
					// Loaded only when the caller has no open recordset; gbSaveMovements passes
					// its own, already positioned on the row.
					rsTemp = DataMethods.grsGetDBRecordset(oclientinfo, "VariantInfo,Quantity,ProductID,MainVariantID,PPSOrderPosID", "tsTempPPSConfirmStock", "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);
				}

				decimal cQuantity;
                bool bReturnStock = false;

                // 18 is written as MovementTypeID into built VariantInfo and is replaced by 19 for
                // positions flagged as stock returns.
                int lMovementWithoutVariants = 18;

                //Info: cSetQuantity wird übergeben, wenn die Menge durch den Anwender geändert wird. In dem Fall ist der Datensatz dann noch nicht aktualisiert!
                if (!(rsTemp.EOF))
                {
                    // A quantity equal to the stored one means the stored VariantInfo is still
                    // valid; a different quantity, for example 3 against a stored 5, comes from a
                    // user edit that the row does not yet reflect, so the stored XML is ignored
                    // and a new one is built with 3.
                    if (rsTemp["Quantity"].cValue == cSetQuantity)
                    {
                        sResult = rsTemp["VariantInfo"].sValue;
                        cQuantity = rsTemp["Quantity"].cValue;
                    }
                    else
                    {
                        cQuantity = cSetQuantity;
                    }

                    bReturnStock = DataMethods.gbGetDBValue(oclientinfo, "t.IsStockReturn", "tdPPSOrderPositions p  INNER JOIN tdComponentPosExternalProductionTypes t ON p.ExternalProduction=t.ExternalProductionTypeID", "p.PPSOrderPosID=" + rsTemp["PPSOrderPosID"].lValue, false);

                    if (bReturnStock) lMovementWithoutVariants = 19;
                }
                else
                {
                    cQuantity = cSetQuantity;
                }

                // Wenn kein Varianteninfo vorhanden ist: VariantInfo erzeugen
                if (sResult.bIsNullOrEmpty())
                {
                    // Reached both when no VariantInfo was stored and when it was discarded
                    // because the quantity changed.
                    int lProductID = rsTemp["ProductID"].lValue;
                    int lMainVariantID = rsTemp["MainVariantID"].lValue;

					// The first call counts all dimensions of the product, the second the
					// dimensions with the flag set; with no flagged dimensions a single
					// main-variant position can carry the whole quantity.
					if (PPSOrderStockFunctions.glProductDimensions(oclientinfo, lProductID, false) > 0)
					{
						// Dimensionen prüfen
						// Es nur eine Variante gibt: Provisorische VariantInfo erzeugen (Können Artikelwerte oder Seriennummern sein)
						if (PPSOrderStockFunctions.glProductDimensions(oclientinfo, lProductID, true) == 0)
						{
							// The provisional VariantInfo holds one position for the main variant
							// with the full quantity, for example quantity 5 on variant 7.
							VariantInfo oVariantInfo = new VariantInfo();
							oVariantInfo.oMember["MainVariantID"] = lMainVariantID;
							oVariantInfo.oMember["MovementTypeID"] = lMovementWithoutVariants;
							VariantInfoPos oVariantPos = new VariantInfoPos();
							oVariantPos.cQuantity = cQuantity;
							oVariantPos.lVariantID = lMainVariantID;
							oVariantInfo.VariantPositions.Add(oVariantPos);
							return oVariantInfo.sXML();
						}
						else
						{
							//Wenn mehr als 1 Dimension verwendet wird, dann muss VariantInfo hier grundsätzlich leer sein, da eine Eingabe durch den Anwender erforderlich ist.
							VariantInfo oVariantInfo = new VariantInfo();
							// Only the header is filled and no position is added, so the user
							// still has to assign the quantity to variants.
							oVariantInfo.oMember["MainVariantID"] = lMainVariantID;
							oVariantInfo.oMember["MovementTypeID"] = lMovementWithoutVariants;
							return oVariantInfo.sXML();
						}
					}
					else
					{
						// Wenn artikel ohne Dimension: VariantInfo leer, da auch keine Eingabe erforderlich ist
						sResult = "";
					}
                }
                return sResult;
            }
            catch (Exception ex)
            {
                // Errors are reported and give "", the same result as a product without
                // dimensions.
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Ermitteln der Variantendefinition:") + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Opens the variant dialog for a staged row and returns its VariantInfo, or "" when the
        /// row is missing; the quantity passed in is replaced by the row's stored quantity, so
        /// callers must write a new quantity to the row first, as gbUpdateQuantity does.
        /// </summary>
        public static string gsGetVariantInfoDialog(ClientInfo oClientInfo, int lTempPPSConfirmStockID, string sVariantInfo, decimal cQuantity)
        {
            PPSOrderPos oPPSOrderPos = new PPSOrderPos();

            Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSConfirmStock", "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);
            if (rsTemp.EOF)
                return "";

            // Unit, warehouse, product and main variant also come from the staged row and are
            // handed on to the dialog in PPSOrderStockFunctions.
            cQuantity = rsTemp["Quantity"].cValue;
            string sUnit = rsTemp["Unit"].sValue;
            int lWarehouseID = rsTemp["WarehouseID"].lValue;
            int lProductID = rsTemp["ProductID"].lValue;
            int lMainVariantID = rsTemp["MainVariantID"].lValue;

            string sResult = PPSOrderStockFunctions.gsGetVariantInfoDialog(oClientInfo, sVariantInfo, lProductID, lMainVariantID, sUnit, lWarehouseID, cQuantity, false);

            return sResult;
        }

        /// <summary>
        /// Without a unit, the target unit conversion starts from an empty unit string.
        /// </summary>
        public static bool gbSetVariantInfo(ClientInfo oclientinfo, int lTempPPSConfirmStockID, string sVariantInfo)
        {
            return gbSetVariantInfo(oclientinfo, lTempPPSConfirmStockID, sVariantInfo, string.Empty);
        }

        /// <summary>
        /// Stores the VariantInfo on a staged row and recomputes the row's quantity from the XML's
        /// QuantitySelected, converted into the row's unit; an empty VariantInfo sets the quantity
        /// to 0.
        /// </summary>
        public static bool gbSetVariantInfo(ClientInfo oclientinfo, int lTempPPSConfirmStockID, string sVariantInfo, string sUnit)
        {
            XmlDocument oXmlDoc = new XmlDocument();
            XmlNode xNode;
            decimal cQuantitySelected = 0;
            decimal cQuantity = 0;

            try
            {
                // The row's unit is the target unit of the conversion, so the stored quantity
                // stays in the unit the row was staged with.
                Recordset rs = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tsTempPPSConfirmStock", "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);
                string sTargetUnit = rs["Unit"].sValue;
                int lProductID = rs["ProductID"].lValue;

				//Wenn Varianteninfo! (Chargen/Seriennummern...)
                DataMethods2.gbUpdateMemo(oclientinfo, "tsTempPPSConfirmStock", "VariantInfo", sVariantInfo, "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);

                // The VariantInfo has already been stored unchanged, whether empty or not, before
                // the quantity is recomputed here.
                if (sVariantInfo.bIsNotNullOrEmpty())
                {
                    //Menge gemäß Ziel-Einheit errechnen
                    oXmlDoc.loadXML(sVariantInfo);

                    // Without a QuantitySelected element cQuantity stays 0, so the row's quantity
                    // becomes 0 as well.
                    xNode = oXmlDoc.selectSingleNode("//*/QuantitySelected");
                    if (xNode != null)
                    {
                        // sUnit is passed by reference and may be changed by the conversion, but
                        // only the converted quantity is written to the row.
                        cQuantitySelected = DataTypeFunctions.gcCCur(xNode.text);
                        Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oclientinfo, cQuantitySelected, sTargetUnit, lProductID, ref cQuantity, ref sUnit);
                    }
                }
                else
                    cQuantity = 0;

                // DataTypeFunctions.Str writes the decimal into the SQL text; the method returns
                // true once this update ran without an exception.
                DataMethods2.glDBUpdate(oclientinfo, "tsTempPPSConfirmStock", "Quantity=" + DataTypeFunctions.Str(cQuantity), "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);
                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Setzen der Variantendefinition:") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets a new quantity on a staged row and keeps its VariantInfo consistent inside one
        /// transaction; every exit after the transaction begins either commits or rolls back.
        /// </summary>
        public static bool gbUpdateQuantity(ClientInfo oClientInfo, int lTempPPSConfirmStockID, decimal cSetQuantity)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSConfirmStock", "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);

            // A missing row is reported before any transaction is opened.
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Entnahmeeintrag konnte nicht geladen werden"));
                return false;
            }

            try
            {
                // The quantity update and the VariantInfo rewrite commit together or not at all.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // The quantity is written first; gsGetVariantInfoDialog below reads it back from
                // the row.
                DataMethods2.glDBUpdate(oClientInfo, "tsTempPPSConfirmStock", "Quantity=" + DataTypeFunctions.Str(cSetQuantity), "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);

                if (!string.IsNullOrEmpty(rs["VariantInfo"].sValue))
                {
                    // A stored VariantInfo with exactly one position gets the new quantity on that
                    // position and in its header; with several positions only the quantity column
                    // changes and the XML stays as it was.
                    VariantInfo oVariantInfo = new VariantInfo();

                    if (!oVariantInfo.bSetXml(rs["VariantInfo"].sValue))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Varianteninformationen konnten nicht geladen werden"));
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return false;
                    }

                    // This is a simple VariantInfo with just one position
                    if ((oVariantInfo.VariantPositions.Count() == 1))
                    {
                        ((VariantInfoPos)oVariantInfo.VariantPositions[0]).cQuantity = cSetQuantity;
                        // The rewritten XML replaces the stored VariantInfo within the same
                        // transaction.
                        oVariantInfo.oMember["Quantity"] = cSetQuantity;

                        DataMethods2.gbUpdateMemo(oClientInfo, "tsTempPPSConfirmStock", "VariantInfo", oVariantInfo.sXML(), "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);
                    }
                }
                else if (rs["MainVariantID"].lValue > 0)
                {
                    // In this case, there is currently no variant info (which is an error case), so set them up with the given quantity
                    VariantInfo tempVariantInfo = new VariantInfo();

                    // With no VariantInfo but a main variant, the dialog result is parsed first; a
                    // parse failure rolls back the quantity update as well.
                    if (!tempVariantInfo.bSetXml(gsGetVariantInfoDialog(oClientInfo, lTempPPSConfirmStockID, "", cSetQuantity)))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Varianteninformationen konnten nicht gesetzt werden"));
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return false;
                    }

                    // Same movement type choice as in gsGetVariantInfo: 18, or 19 for positions
                    // flagged as stock returns.
                    int lMovementWithoutVariants = 18;

                    bool bReturnStock = DataMethods.gbGetDBValue(oClientInfo, "t.IsStockReturn", "tdPPSOrderPositions p  INNER JOIN tdComponentPosExternalProductionTypes t ON p.ExternalProduction=t.ExternalProductionTypeID", "p.PPSOrderPosID=" + rs["PPSOrderPosID"].lValue, false);

                    if (bReturnStock) lMovementWithoutVariants = 19;

                    tempVariantInfo.oMember["MovementTypeID"] = lMovementWithoutVariants;

                    // One main-variant position with the new quantity is appended to whatever
                    // positions the dialog result already held.
                    VariantInfoPos oVariantInfoPos = new VariantInfoPos();
                    oVariantInfoPos.cQuantity = cSetQuantity;
                    oVariantInfoPos.lVariantID = rs["MainVariantID"].lValue;

                    tempVariantInfo.VariantPositions.Add(oVariantInfoPos);
                    tempVariantInfo.oMember["Quantity"] = cSetQuantity;
                    DataMethods2.gbUpdateMemo(oClientInfo, "tsTempPPSConfirmStock", "VariantInfo", tempVariantInfo.sXML(), "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);
                }

                // Rows with neither VariantInfo nor a main variant only get the quantity update
                // before the commit.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions roll back the whole change and are reported with their message.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Aktualisierung der Entnahmemenge konnte nicht durchgeführt werden") + ": " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Korrigiert eine gebuchte Entnahme (Lagerbewegung und Journal)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lTempPPSConfirmStockCorrectionID"></param>
        /// <returns></returns>
        /// <remarks></remarks>
        public static bool gbChangeMovment(ClientInfo oClientInfo, int lTempPPSConfirmStockCorrectionID)
        {
            // Applies a correction row to a booked withdrawal: the existing movement position is
            // reloaded and overwritten, then the linked journal row and its variant and serial
            // rows are rewritten.
            Stock.StockMain.StockSessionPos oStockSessionPos = new Stock.StockMain.StockSessionPos();
            DynamicObject oUpdate = new DynamicObject();

            decimal cBaseQuantity = 0;
            Recordset rsJournal;
            // A missing correction row gives false without a message.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSConfirmStockCorrection", "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID);
            if (rs.EOF) return false;

			int lPPSJournalStockPosID = rs["PPSJournalStockPosID"].lValue;
			
            // The journal row is loaded into oUpdate; its StockPosID leads to the movement
            // position to change.
            rsJournal = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPPSJournalStocks", "PPSJournalStockPosID=" + lPPSJournalStockPosID);
            DynamicObjectTools.gbInit(oUpdate, rsJournal);
            
            // The movement position is loaded by its PosID so its other stored values, including
            // its session, are kept.
            oStockSessionPos.oProperties["PosID"] = oUpdate.get_lProp("StockPosID", 0);
            oStockSessionPos.bLoad(oClientInfo);

            string sVariantInfo = rs["VariantInfo"].sValue;
            // The warehouse from the correction is set as the source warehouse, and quantity, unit
            // and variant data replace the booked ones.
            oStockSessionPos.oProperties["SourceWarehouseID"] = rs["WarehouseID"].lValue;
            oStockSessionPos.oProperties["EditDate"] = DateTime.Now;
            oStockSessionPos.oProperties["MovementDate"] = DateTime.Now;
            oStockSessionPos.oProperties["Quantity"] = rs["Quantity"].cValue;
            oStockSessionPos.oProperties["Unit"] = rs["Unit"].sValue;
            oStockSessionPos.oProperties["ProductInfo"] = sVariantInfo;

            // Only these fields and the correction date and user change; all other journal values,
            // such as PPSJournalID and Price, come from the loaded row unchanged.
            oUpdate["Quantity"] = rs["Quantity"].cValue;
            oUpdate["Unit"] = rs["Unit"].sValue;
            oUpdate["WarehouseID"] = rs["WarehouseID"].lValue;
            // The base quantity is recomputed from the corrected quantity and unit, as
            // gbSaveJournal does for new rows.
            Base.ProductUnits.ProductUnit.gbConvertToBaseUnit(oClientInfo, rs["Quantity"].cValue, rs["Unit"].sValue, rs["ProductID"].lValue, ref cBaseQuantity);
            oUpdate["BaseQuantity"] = cBaseQuantity;

            oUpdate["CorrectionDate"] = DateTime.Now;
            oUpdate["CorrectionUser"] = oClientInfo.oClientProperties.sCurrentUser;

            // The movement is saved back into its own session before the journal is touched; a
            // false return from the journal steps below does not restore the previous movement.
            if (!oStockSessionPos.bSavePositionDirect(oClientInfo, oStockSessionPos.oProperties.get_lProp("SessionID", 0), Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.ProcessIsIndependentMovement)) return false;

            string sUpdate = "";
			// An empty update expression, or an update that hits no row, ends with false.
			DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oUpdate, rsJournal, "", ref sUpdate);
           
            if (string.IsNullOrEmpty(sUpdate))
                return false;

            // The journal row is matched by the ID taken from the correction row.
            if (DataMethods2.glDBUpdate(oClientInfo, "tdPPSJournalStocks", sUpdate, "PPSJournalStockPosID = " + rs["PPSJournalStockPosID"].lValue) == 0)
                return false;

            // Update VariantInfo - delete the existing variant entries and insert the new variant info
            if (!string.IsNullOrEmpty(sVariantInfo))
            {
                VariantInfo oVariantInfo = new VariantInfo();
                // Variant rows are replaced only when the new VariantInfo parses and has at least
                // one position; otherwise the existing variant and serial rows stay.
                if (oVariantInfo.bSetXml(sVariantInfo, true) && oVariantInfo.VariantPositions.Count() > 0)
                {
                    // Serial numbers are deleted before their variant rows, because they are found
                    // through the join to tdPPSJournalStockVariants.
                    DataMethods2.glDBDelete(oClientInfo, "tdPPSJournalStockSerialNumbers FROM tdPPSJournalStockSerialNumbers n inner join tdPPSJournalStockVariants v on n.PPSJournalStockPosVariantID = v.PPSJournalStockPosVariantID", "v.PPSJournalStockPosID=" + lPPSJournalStockPosID);
                    DataMethods2.glDBDelete(oClientInfo, "tdPPSJournalStockVariants", "PPSJournalStockPosID=" + lPPSJournalStockPosID);

                    // Reinserts one variant row per position, with serial rows from the
                    // ";"-separated identification groups, as gbSaveJournal does; zero and empty
                    // entries are skipped.
                    foreach (VariantInfoPos variantInfoPos in oVariantInfo.VariantPositions)
                    {
                        int lPPSJournalStockPosVariantID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSJournalStockVariants");
                        string sCommand = "INSERT tdPPSJournalStockVariants(PPSJournalStockPosVariantID,PPSJournalStockPosID,PPSJournalID,VariantID,Quantity) VALUES($1$,$2$,$3$,$4$,$5$)";
                        sCommand = StringFunctions.Replace(sCommand, "$1$", lPPSJournalStockPosVariantID, true);
                        sCommand = StringFunctions.Replace(sCommand, "$2$", lPPSJournalStockPosID, true);
                        sCommand = StringFunctions.Replace(sCommand, "$3$", oUpdate.get_lProp("PPSJournalID", 0), true);
                        sCommand = StringFunctions.Replace(sCommand, "$4$", variantInfoPos.lVariantID, true);
                        sCommand = StringFunctions.Replace(sCommand, "$5$", DataTypeFunctions.Str(variantInfoPos.cQuantity), true);
                        DataMethods2.glDBExecute(oClientInfo, sCommand);

                        if (variantInfoPos.sIdentGroups.bIsNotNullOrEmpty())
                        {
                            // PPSJournalID for the new variant rows comes from the loaded journal
                            // row, so they stay attached to the same journal.
                            foreach (string serial in variantInfoPos.sIdentGroups.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (DataTypeFunctions.glCInt(serial) != 0)
                                {
                                    sCommand = "INSERT tdPPSJournalStockSerialNumbers(PPSJournalStockPosVariantID ,IdentGroup ) VALUES($1$,$2$)";
                                    sCommand = StringFunctions.Replace(sCommand, "$1$", lPPSJournalStockPosVariantID, true);
                                    sCommand = StringFunctions.Replace(sCommand, "$2$", DataTypeFunctions.glCInt(serial), true);
                                    DataMethods2.glDBExecute(oClientInfo, sCommand);
                                }
                            }
                        }
                    }
                }
            }
            // Returns true once the movement and the journal row have both been updated.
            return true;
        }
		/// <summary>
		/// Überprüft ob buchung komplett Buchungsfähig ist.
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lTempPPSConfirmStockID"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public static bool gbCheckMovment(ClientInfo oClientInfo, int lTempPPSConfirmStockID)
		{
			// Checks whether a staged row can be booked and adds a message prefixed with the
			// position label for the first problem found; non-stock products always pass.
			Recordset rs;
			decimal cStock, cCompareQuantity = 0;
			XmlDocument oXmlDoc = new XmlDocument();
			rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSConfirmStock", "TempPPSConfirmStockID=" + lTempPPSConfirmStockID);

			string sPos;

			// Both lookups use the staged row's product and order position; products whose type is
			// not stock-kept skip every further check.
			bool bIsStock = DataMethods.gbDBExists(oClientInfo, "*", "tdProductTypes pt INNER JOIN tdProducts p ON pt.ProductTypeID=p.ProductType", "IsStock<>0 AND p.ProductID=" + rs["ProductID"].lValue);
			bool IsStockReturn = DataMethods.gbGetDBValue(oClientInfo, "IsStockReturn", "tdPPSOrderPositions pop INNER JOIN tdComponentPosExternalProductionTypes ext ON pop.ExternalProduction=ext.ExternalProductionTypeID", "pop.PPSOrderPosID=" + rs["PPSOrderPosID"].lValue, false);

			// Builds a label such as "Position A.3: " from prefix and position number; ISNULL
			// drops the prefix and its dot when the order has no prefix.
			sPos = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(po.OrderPosPrefix + '.','') + pop.PosNumber", "tdPPSOrderPositions pop inner join tdPPSOrders po ON pop.PPSOrderID=po.PPSOrderID", "pop.PPSOrderPosID=" + rs["PPSOrderPosID"].lValue);
			sPos = Dictionary.gsTranslate(oClientInfo, "Position") + " " + sPos + ": ";
			//Artikel vorhanden
			if (rs.EOF)
			{
				// The record check is reported with the position label built above.
				oClientInfo.oErrors.bAdd(sPos + Dictionary.gsTranslate(oClientInfo, "Datensatz konnte nicht gefunden werden"));
				return false;
			}
				//Ist Artikel Lager relevant
			else if (!bIsStock)
			{
				//Wenn nicht dann unwichtig, wir aktualisieren nur den Auftrag
				return true;
			}

			//Lagerort gesetzt
			else if (rs["WarehouseID"].lValue == 0)
			{
				// Stock-kept products need a warehouse before anything else is checked.
				oClientInfo.oErrors.bAdd(sPos + Dictionary.gsTranslate(oClientInfo, "Kein Lagerort hinterlegt"));
				return false;
			}
			else
			{
				//Mengen und Einheiten prüfen. (ZiehMenge Zu VerbuchungsMenge gleich?)
				bool bLocation = false;
				// Location or batch management is read for the product and decides between the
				// variant quantity check and the warehouse stock check.
				bool bBatch = false;

				//Varianten notwendig?
				Stock.StockMain.StockProductInfo.gbGetVariantInfo(oClientInfo, rs["ProductID"].lValue, ref bLocation, ref bBatch);

				// Used only for the negative-stock rule of the row's warehouse in the final check.
				Stock.StockMovement.StockInfo oStockInfo = new Stock.StockMovement.StockInfo();
				oStockInfo.lCurrentProductID = rs["ProductID"].lValue;
				oStockInfo.oClientInfo = oClientInfo;

				// Variant-managed products need VariantInfo whose QuantitySelected covers the
				// row's quantity; for example 4 selected against 5 to book fails here, even for
				// returns.
				if (bBatch | bLocation)
				{
					//Gibt es überhaupt Varianten
					if (rs["VariantInfo"].sValue.bIsNullOrEmpty())
					{
						// An empty VariantInfo means the user has not yet assigned the quantity to
						// variants.
						oClientInfo.oErrors.bAdd(sPos + Dictionary.gsTranslate(oClientInfo, "Variantendefinitionen sind nicht hinterlegt"));
						return false;
					}
					// dann auslesen
					if (!oXmlDoc.loadXML(rs["VariantInfo"].sValue))
					{
						oClientInfo.oErrors.bAdd(sPos + Dictionary.gsTranslate(oClientInfo, "Variantendefinitionen konnten nicht geladen werden"));
						return false;
					}
					// The selected quantity becomes the comparison value for the shortage check
					// below.
					cCompareQuantity = DataTypeFunctions.gcCCur(oXmlDoc.selectSingleNode("//QuantitySelected").text);
					//prüfen ob ZiehMenge zu ControllingMenge gleich ist
					if (cCompareQuantity < rs["Quantity"].cValue)
					{
						oClientInfo.oErrors.bAdd(sPos + Dictionary.gsTranslate(oClientInfo, "Variantenmenge stimmt nicht mit Buchungsmenge überein"));
						return false;
					}
				}
				else
				{
					//Gibt es Einschränkungen beim Ort
					cStock = Stock.StockMain.StockProductInfo.gcGetWarehouseStock(oClientInfo, rs["ProductID"].lValue, 0, rs["WarehouseID"].lValue);
					// For products without variants the warehouse stock is converted into the
					// row's unit before it is compared with the quantity to book.
					if (!Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, cStock, rs["Unit"].sValue, rs["ProductID"].lValue, ref cCompareQuantity))
					{
						oClientInfo.oErrors.bAdd(sPos + Dictionary.gsTranslate(oClientInfo, "Menge in Zieleinheit konnte nicht bestimmt werden"));
						return false;
					}
				}

				// Only withdrawals into a warehouse that does not allow negative stock are blocked
				// when the comparison value is below the quantity; for example a stock of 3
				// against 5 to book fails, while returns always pass.
				if (!IsStockReturn && !oStockInfo.bAllowNegative(rs["WarehouseID"].lValue) && cCompareQuantity < rs["Quantity"].cValue)
				{
					oClientInfo.oErrors.bAdd(sPos + Dictionary.gsTranslate(oClientInfo, "Nicht genung der Zielmenge auf dem Lagerort"));
					return false;
				}
			}

			// Reached only when every check that applies to the row has passed.
			return true;
		}
    }
}
