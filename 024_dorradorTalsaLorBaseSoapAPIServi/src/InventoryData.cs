/*
 * Records counted stock quantities from a SOAP request into an inventory count that is still open.
 * goAddInventoryPositions first resolves the target inventory and rejects a missing or closed
 * inventory, or an empty position list, with coded ProcessExceptions. For each position it then
 * resolves product, warehouse and variant IDs, creates the inventory position if needed, and
 * writes the counted balance, the average value, variant rows and serial-number rows. A failure
 * inside one position is stored on that position's dynamic properties and counted, so the
 * remaining positions still run. A failure of the whole request becomes an error code on the
 * returned ResponseInventory.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Stock.StockInventory;
using dorrador.TalsaLor.Stock.StockVariants;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Stateless container: every member is static and all state lives in the database and in the
    /// request objects.
    /// </summary>
    public class InventoryData
    {

        /// <summary>
        /// Returns one InventoryPosResult per input position, in input order. Exceptions thrown in
        /// the body are turned into error codes on the response, so a position that fails halfway
        /// may already have written some rows.
        /// </summary>
        public static dorrador.TalsaLor.Base.SoapAPI.DataTypes.ResponseInventory goAddInventoryPositions(ClientInfo oClientInfo, Inventory oInventory)
        {
            ResponseInventory oResInventory = new ResponseInventory();
            try
            {
                // Parameter abrufen für ManufacturerNumber
                bool bSearchManufacturerNo = GeneralProperties.gbGetGeneralProperty(oClientInfo, "StockImportManufacturerNumber", false, 0, 0);
                // Parameter abrufen für EAN
                bool bSearchEAN = GeneralProperties.gbGetGeneralProperty(oClientInfo, "StockImportEANNumber", false, 0, 0);

                // A null inventory raises a plain Exception, which the outer catch reports with
                // code "1".
                if (oInventory == null)
                {
                    throw new Exception("Ungültige Inventurdaten");
                }
                // With no ID given, the inventory is looked up by its description. An open match
                // (IsClosed=0) is preferred.
                if (oInventory.InventoryID == 0)
                {
                    oInventory.InventoryID = DataMethods.glGetDBValue(oClientInfo, "InventoryID", "tdInventory", "IsClosed=0 AND InventoryDesc=" + oInventory.InventoryDesc.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                // Closed inventories are also resolved by description. The request then reaches
                // the "already closed" code 3 instead of "does not exist" code 2.
                if (oInventory.InventoryID == 0)
                {
                    oInventory.InventoryID = DataMethods.glGetDBValue(oClientInfo, "InventoryID", "tdInventory", "IsClosed=-1 AND InventoryDesc=" + oInventory.InventoryDesc.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                // Covers both an unresolved description and an explicit InventoryID that has no
                // row.
                if (oInventory.InventoryID == 0 || !DataMethods.gbDBExists(oClientInfo, "InventoryID", "tdInventory", "InventoryID=" + oInventory.InventoryID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Inventur existiert nicht", "2");
                }
                // Bereits abgeschlossen?
                if (DataMethods.gbDBExists(oClientInfo, "InventoryID", "tdInventory", "IsClosed=-1 AND InventoryID=" + oInventory.InventoryID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Inventur wurde bereits abgeschlossen", "3");
                }
                // Positionen übergeben?
                if (oInventory.InventoryPositions.Count == 0)
                {
                    throw new ProcessException("Keine Positionen übergeben", "4");
                }

                int lInventoryID = oInventory.InventoryID;
                bool bAddPositionQuantities = oInventory.AddPositionQuantities;

                // Holds the PosID whose BalanceCount was last written in this request. It starts
                // at -1 because that never matches a real PosID, so the first write to a position
                // replaces its count.
                int lPosInsertKey = -1;

                List<InventoryPosResult> oInvetoryPositionResults = new List<InventoryPosResult>();

                // Each position is processed on its own. bHasError only stops the database writes
                // for that position, never the loop.
                foreach (InventoryPos oInventoryPos in oInventory.InventoryPositions)
                {
                    // Every later mAddError call overwrites ErrCode and ErrMsg, so only the last
                    // recorded code is returned for a position.
                    bool bHasError = false;

                    // Berechnete Felder aktualisieren
                    if (oInventoryPos.ProductID == 0 && oInventoryPos.ProductNumber.Length > 0)
                    {
                        // Resolving by ProductNumber happens only when no ProductID was sent. A
                        // null ProductNumber here throws and aborts the whole request with code
                        // "1".
                        oInventoryPos.ProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + DataTools.gsStr2Sql(oInventoryPos.ProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                    // An unresolved or unknown product gives code 5. The warehouse and variant
                    // checks still run afterwards.
                    if (oInventoryPos.ProductID == 0 || !DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts", "ProductID=" + oInventoryPos.ProductID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        mAddError(oClientInfo, oInventoryPos, "5", Dictionary.gsTranslate(oClientInfo, "Artikel existiert nicht"));
                        bHasError = true;
                    }

                    if (oInventoryPos.WarehouseID == 0 && oInventoryPos.WarehouseDesc.Length > 0)
                    {
                        // Resolving by WarehouseDesc happens only when WarehouseID is 0.
                        oInventoryPos.WarehouseID = DataMethods.glGetDBValue(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseDesc=" + oInventoryPos.WarehouseDesc.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }

                    // An unresolved or unknown warehouse gives code 6.
                    if (oInventoryPos.WarehouseID == 0 || !DataMethods.gbDBExists(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseID=" + oInventoryPos.WarehouseID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        mAddError(oClientInfo, oInventoryPos, "6", Dictionary.gsTranslate(oClientInfo, "Lagerort existiert nicht"));
                        bHasError = true;
                    }

                    // Variante angegeben, aber nicht ermittelt worden?
                    if (oInventoryPos.VariantID == 0 && oInventoryPos.VariantDesc.Length > 0)
                    {
                        // The variant lookup is scoped to the already resolved ProductID. With an
                        // unknown product (ID 0) it finds nothing.
                        oInventoryPos.VariantID = DataMethods.glGetDBValue(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + oInventoryPos.ProductID.ToString() + " AND VariantDesc=" + DataTools.gsStr2Sql(oInventoryPos.VariantDesc), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }

                    // Only checked when a variant was asked for by ID or description. A
                    // description that did not resolve leaves VariantID at 0 and fails here with
                    // code 7, while sending no variant at all is accepted.
                    if (((oInventoryPos.VariantID > 0) || (oInventoryPos.VariantDesc.Length > 0)) && !DataMethods.gbDBExists(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + oInventoryPos.ProductID.ToString() + " AND VariantID=" + oInventoryPos.VariantID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        mAddError(oClientInfo, oInventoryPos, "7", Dictionary.gsTranslate(oClientInfo, "Variante existiert nicht"));
                        bHasError = true;
                    }

                    // Keine Fehler aufgetreten?
                    if (!bHasError)
                    {
                        int lWarehouseID = oInventoryPos.WarehouseID;
                        int lProductID = oInventoryPos.ProductID;
                        int lVariantID = oInventoryPos.VariantID;
                        string sSerialNumbers = oInventoryPos.SerialNumbers;
                        decimal dQuantity = oInventoryPos.Quantity;
                        decimal Price = oInventoryPos.Price;

                        int lMainVariantID = 0;
                        bool bVariantPrices = false;

                        if (lVariantID != 0)
                        {

                            // The product's VariantPrices flag decides whether variants of this
                            // product get separate inventory positions.
                            bVariantPrices = DataMethods.gbGetDBValue(oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + lProductID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // The main variant is the value matched against FixVariantID when
                            // positions are split per variant.
                            lMainVariantID = StockVariant.glGetMainVariantID(oClientInfo, lProductID, lVariantID);
                        }

                        // A position is keyed by inventory, warehouse and product. With variant
                        // prices, the main variant is added to the key, so each main variant has
                        // its own tdInventoryPos row.
                        string sWhere = "InventoryID=" + oInventory.InventoryID.ToString() + " AND WarehouseID=" + lWarehouseID.ToString() + " AND ProductID=" + lProductID.ToString();
                        if ((bVariantPrices && lVariantID != 0)) sWhere += " AND FixVariantID=" + lMainVariantID.ToString();

                        int lPosID = DataMethods.glGetDBValue(oClientInfo, "PosID", "tdInventoryPos", sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // A missing position is created only after the stockability check (code 8)
                        // and the check for locks held by other inventories (code 9).
                        if (lPosID == 0 && (lWarehouseID != 0 && lProductID != 0))
                        {
                            //Produkt einbuchen 

                            string Msg = "";

                            // Prüfen, ob Artikel lagerfähig ist
                            if (!mbCheckProductType(oClientInfo, lProductID))
                            {
                                mAddError(oClientInfo, oInventoryPos, "8", Dictionary.gsTranslate(oClientInfo, "Der Artikel kann nicht in der Inventur erfasst werden, da er nicht lagerfähig ist."));
                                bHasError = true;

                            }
                            else if (!mbCheckInventoryLock(oClientInfo, lProductID, lWarehouseID, lInventoryID, ref Msg))
                            {
                                // Msg was filled by mbCheckInventoryLock with the name of the
                                // inventory that already counts this product.
                                mAddError(oClientInfo, oInventoryPos, "9", Msg);
                                bHasError = true;
                            }
                            else
                            {
                                // The value returned by the insert is not used. The new PosID is
                                // read back with the same key as the first lookup.
                                mlInsertProduct(oClientInfo, lInventoryID, lProductID, lWarehouseID);
                                lPosID = DataMethods.glGetDBValue(oClientInfo, "PosID", "tdInventoryPos", sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            }

                        }

                        if (lPosID == 0)
                        {
                            // Code 10 is set whenever no position row exists or could be created.
                            mAddError(oClientInfo, oInventoryPos, "10", Dictionary.gsTranslate(oClientInfo, "Position nicht gefunden"));
                            bHasError = true;
                        }
                        else
                        {
                            // Variante einbuchen

                            bool bInsertVariant = false;

                            if (lVariantID != 0)
                            {
                                // A variant that has no row under this position yet counts as a
                                // new entry, and its quantity is added to the position's total.
                                bInsertVariant = !DataMethods.gbDBExists(oClientInfo, "PosVariantID ", "tdInventoryPosVariant", "PosID=" + lPosID.ToString() + " AND VariantID=" + lVariantID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            }

                            // The balance is added when the request asks for summing or when the
                            // variant is new. Otherwise it is added only when the previous
                            // position in this loop wrote the same PosID. Example: two consecutive
                            // positions with quantities 3 and 2 for the same product and warehouse
                            // give 3, then 3+2=5. Only the PosID written just before is
                            // remembered, so the order A, B, A replaces A's count again.
                            if (bAddPositionQuantities || bInsertVariant) lPosInsertKey = lPosID;
                            if (lPosInsertKey == lPosID)
                            {
                                // ISNULL treats a position that has never been counted as 0 before
                                // the quantity is added.
                                DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPos", "BalanceCount = ISNULL(BalanceCount,0) + " + DataTypeFunctions.Str(dQuantity), "PosID=" + lPosID.ToString());
                            }
                            else
                            {
                                // This is the first write to this PosID in the request. It
                                // replaces any earlier count, and the key is set so that following
                                // positions for the same PosID add to it.
                                DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPos", "BalanceCount=" + DataTypeFunctions.Str(dQuantity), "PosID=" + lPosID.ToString());
                                lPosInsertKey = lPosID;
                            }

                            // Preis aktualisieren
                            if (Price != decimal.Zero)
                            {
                                // A price of zero leaves the stored AverageValue unchanged.
                                DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPos", "AverageValue=" + DataTypeFunctions.Str(Price), "PosID=" + lPosID.ToString());
                            }

                            int lPosVariantID = 0;
                            if (lVariantID != 0)
                            {
                                // Reuses the variant row of this position if one exists.
                                lPosVariantID = DataMethods.glGetDBValue(oClientInfo, "PosVariantID", "tdInventoryPosVariant", "PosID=" + lPosID.ToString() + " AND VariantID=" + lVariantID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (lPosVariantID == 0)
                                {
                                    // A new PosVariantID is the highest one in the position plus
                                    // one. Example: existing IDs 1 and 2 give 3 for the new row.
                                    lPosVariantID = DataMethods.glGetDBValue(oClientInfo, "MAX(PosVariantID)", "tdInventoryPosVariant", "PosID=" + lPosID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    lPosVariantID++;
                                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdInventoryPosVariant(PosID,PosVariantID,VariantID,BalanceSystem) VALUES(" + lPosID.ToString() + ", " + lPosVariantID.ToString() + ", " + lVariantID.ToString() + ",0)");
                                }

                                // The variant row's count is replaced, not added, even when the
                                // position total was summed.
                                DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPosVariant", "BalanceCount=" + DataTypeFunctions.Str(dQuantity), "PosID=" + lPosID.ToString() + " AND PosVariantID=" + lPosVariantID.ToString());
                                // Sibling variant rows that were never counted get 0 instead of
                                // NULL.
                                DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPosVariant", "BalanceCount=0", "PosID=" + lPosID.ToString() + " AND BalanceCount IS NULL");
                            }

                            if (sSerialNumbers.Length > 0)
                            {
                                // Serial numbers are turned into ident groups of this product and
                                // variant. An empty result skips all serial-number writes.
                                List<int> oIdentGroups = SoapAPITools.glstGetIdentGroupsFromSerialNumbers(oClientInfo, lProductID, lVariantID, sSerialNumbers);

                                if (oIdentGroups.Count > 0)
                                {
                                    // tdInventoryPosVariant muss immer gefüllt werden, weil die Anzeige bei Seriennummern auf diesem Record und nicht auf der tdPosSerialNumbers aufbaut
                                    if (lPosVariantID == 0)
                                    {
                                        // For a product without variants, lVariantID is 0, so this
                                        // looks for the row stored with VariantID 0.
                                        lPosVariantID = DataMethods.glGetDBValue(oClientInfo, "PosVariantID", "tdInventoryPosVariant", "PosID=" + lPosID.ToString() + " AND VariantID=" + lVariantID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    }

                                    if (lPosVariantID == 0)
                                    {
                                        lPosVariantID = DataMethods.glGetDBValue(oClientInfo, "MAX(PosVariantID)", "tdInventoryPosVariant", "PosID=" + lPosID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        lPosVariantID++;
                                        // Unlike the insert above, this one writes the counted
                                        // quantity directly.
                                        DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdInventoryPosVariant(PosID,PosVariantID,VariantID,BalanceSystem,BalanceCount) VALUES(" + lPosID.ToString() + ", " + lPosVariantID.ToString() + ", " + lVariantID.ToString() + ",0," + DataTypeFunctions.Str(dQuantity) + ")");
                                    }

                                    foreach (int lIdentGroup in oIdentGroups)
                                    {
                                        // Each listed serial number is marked as counted once.
                                        // When the update does not report exactly one changed row,
                                        // a new row is inserted for that ident group.
                                        if (DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPosSerialNumbers", "BalanceCount=1", "PosID= " + lPosID.ToString() + " AND PosVariantID=" + lPosVariantID.ToString() + " AND IdentGroup=" + lIdentGroup.ToString()) != 1)
                                        {
                                            string Sql = string.Empty;
                                            // Values are filled in by replacing the $1$, $2$ and
                                            // $3$ placeholders with integer strings.
                                            Sql = "Insert tdInventoryPosSerialnumbers(PosID,PosVariantID,IdentGroup,BalanceCount,BalanceSystem) Values($1$,$2$,$3$,1,0)";
                                            Sql = StringFunctions.Replace(Sql, "$1$", lPosID.ToString(), true);
                                            Sql = StringFunctions.Replace(Sql, "$2$", lPosVariantID.ToString(), true);
                                            Sql = StringFunctions.Replace(Sql, "$3$", lIdentGroup.ToString(), true);
                                            DataMethods2.glDBExecute(oClientInfo, Sql);
                                        }
                                    }
                                    // Serial-number rows of the position that were not counted get
                                    // 0 instead of NULL.
                                    DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPosSerialNumbers", "BalanceCount=0", "PosID=" + lPosID.ToString() + " AND BalanceCount IS NULL");
                                    // The variant row is set to the quantity again, because the
                                    // insert at 191 creates it with a count of 0 before the serial
                                    // numbers are handled.
                                    DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPosVariant", "BalanceCount=" + DataTypeFunctions.Str(dQuantity), "PosID=" + lPosID.ToString() + " AND PosVariantID=" + lPosVariantID.ToString());
                                    DataMethods2.glDBUpdate(oClientInfo, "tdInventoryPosVariant", "BalanceCount=0", "PosID=" + lPosID.ToString() + " AND BalanceCount IS NULL");
                                }
                            }
                        }
                    }
                    InventoryPosResult oInventoryPosResult = new InventoryPosResult();
                    // The result carries the position's dynamic properties, including any ErrCode
                    // and ErrMsg set by mAddError.
                    oInventoryPosResult.oDyn = oInventoryPos.oDyn;

                    oInvetoryPositionResults.Add(oInventoryPosResult);
                    if (bHasError)
                    {
                        // A request can succeed overall while some positions fail. Callers read
                        // ErrPositionCount together with each result's ErrCode.
                        oResInventory.ErrPositionCount++;
                    }
                    // Runs after every position, whether it failed or not.
                    SoapAPITools.gProcessDelay(oClientInfo);
                }

                // Inventory und Response für die aktualisierten Positionen zurückgeben
                oResInventory.Inventory = oInventory;
                // The returned inventory includes the IDs resolved during the loop, since the loop
                // wrote them back into the input objects.
                oResInventory.InventoryPositionResults = oInvetoryPositionResults;
            }
            catch (ProcessException ex)
            {
                // Expected validation failures keep their own code (2 to 4) and clear the
                // collected client errors.
                oClientInfo.LogSysEvent(ex.Message);


                oResInventory.SetError(ex.sErrorCode, ex.Message);
                oClientInfo.oErrors.bClear();
            }
            catch (Exception ex)
            {
                // Any other exception is reported with code "1", and the client's error list is
                // left as it is.
                oClientInfo.LogSysEvent(ex.Message);

                oResInventory.SetError("1", ex.Message);
            }
            return oResInventory;
        }
        /// <summary>
        /// Reads the isStock flag of the product's type through a join. A product with no match
        /// yields the default false, so it is treated as not stockable.
        /// </summary>
        private static bool mbCheckProductType(ClientInfo oClientinfo, int lProductID)
        {
            return DataMethods.gbGetDBValue(oClientinfo, "isStock", "tdProducts " +
                                                                                        "inner join tdProductTypes on  tdProducts.ProductType = tdProductTypes.ProductTypeID",
                                                                                        "Productid=" + lProductID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }
        /// <summary>
        /// Writes the code and message into the position's dynamic property bag, and that bag is
        /// returned unchanged in InventoryPosResult.oDyn.
        /// </summary>
        private static void mAddError(ClientInfo oClientInfo, InventoryPos oInventoryPos, string sErrCode, string sError)
        {
            oInventoryPos.oDyn.set_Prop("ErrCode", sErrCode);
            oInventoryPos.oDyn.set_Prop("ErrMsg", sError);
        }
        /// <summary>
        /// Looks up the ProductNumber for the ID and passes it to
        /// InventoryOpen.lAddInventoryPosition, then converts that method's string result to an
        /// int.
        /// </summary>
        private static int mlInsertProduct(ClientInfo oclientinfo, int lInventoryID, int lProductID, int lWarehouseID)
        {
            InventoryOpen oInventory = new InventoryOpen();

            string sProductNumber;
            sProductNumber = DataMethods.gsGetDBValue(oclientinfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);


            string Sql = oInventory.lAddInventoryPosition(oclientinfo, lInventoryID, lWarehouseID, sProductNumber);
            return DataTypeFunctions.glCInt(Sql);
        }
        /// <summary>
        /// Looks for an open, unlocked inventory that already has a position for this product in
        /// this warehouse. Returns true when there is none or when it is the target inventory
        /// itself; otherwise it writes the translated message with that inventory's description
        /// into sErr.
        /// </summary>
        private static bool mbCheckInventoryLock(ClientInfo oClientinfo, int lProductID, int lWarehouseID, int lInventoryID, ref string sErr)
        {
            int lInventoryID_Lock;
            lInventoryID_Lock = DataMethods.glGetDBValue(oClientinfo, "tdInventory.InventoryID",
                "tdInventory " +
                " inner join tdInventoryPos on tdInventory.InventoryID = tdInventoryPos.InventoryID",
                "ProductID=" + lProductID.ToString() + " AND tdInventoryPos.WarehouseID=" + lWarehouseID.ToString() + " AND IsClosed=0  AND Locked=0", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Both comparisons are always evaluated, and the result is the same as with a
            // short-circuit or. Example: the product is counted in open inventory 7 and the target
            // is 9, so this is false and the message names inventory 7.
            if ((lInventoryID_Lock == 0 | lInventoryID_Lock == lInventoryID))
            {
                return true;
            }
            else
            {
                sErr = Dictionary.gsTranslate(oClientinfo, "Der Artikel wird zur Zeit in der Inventur '$1$' gezählt und kann daher nicht eingefügt werden.");
                sErr = StringFunctions.Replace(sErr, "$1$", DataMethods.gsGetDBValue(oClientinfo, "InventoryDesc", "tdInventory", "InventoryID=" + lInventoryID_Lock.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient), true);
                return false;
            }
        }
    }

  }
