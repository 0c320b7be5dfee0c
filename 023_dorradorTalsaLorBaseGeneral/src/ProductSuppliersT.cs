/*
 * Saves supplier purchasing terms from form XML into tdProductSuppliers and its tiered price and
 * discount tables, and does the same for supplier projects in the tdSupplierProject tables. The
 * three grid methods walk ten numbered rows. For each row they compare the original key with the
 * current key to choose delete-and-insert, an in-place update, or nothing, and they run all of a
 * save inside one transaction on oClientInfo.oDataConn. gbUpdateProductSupplier saves a single
 * detail dialog instead. It builds its statements against a table definition file and records
 * snapshots through gbAddHistory, gbAddPriceHistory and gbAddDiscountHistory, which copy rows that
 * must already be written. Each of the four update methods rolls back and rethrows when an
 * exception reaches its outer handler.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace   dorrador.TalsaLor.Base.General
{
    /// <summary>
    /// Holds only static methods and no fields, so every call works from its ClientInfo and
    /// arguments alone. The three history helpers begin no transaction of their own; they run their
    /// statement through the same oClientInfo the callers use.
    /// </summary>
    public class ProductSuppliersT
    {
        // Aktualisieren von Muliselect-Registerkarte
        public static bool gbUpdateProductSuppliers(ClientInfo oClientInfo, int lProductID, string sXmlValues)
        {
            try
            {
                // Zero is rejected before parsing and before any transaction is opened, so this
                // early exit needs no rollback.
                if (lProductID == 0) return false;

                XmlDocument oXmlValues;
                XmlNode oValues, oElem, oElem2, oDetails;
                int i, j;

                // The grid row limit fixes the rows read to suffixes _R0 through _R9, so any later
                // rows in the XML are ignored. MaxStaggeredPrices limits the tiered price and
                // tiered discount pairs of each supplier row to _R0 through _R7.
                const int lnMaxRows = 10;
                const int MaxStaggeredPrices = 8;

                oXmlValues = new XmlDocument();
                // A parse failure logs the parser's reason and returns false. No transaction
                // exists yet, so nothing needs undoing.
                if (!oXmlValues.loadXML(sXmlValues))
                {
                    oClientInfo.LogSysEvent("ProductSuppliersT: error parsing Values: " +
                        oXmlValues.parseError.reason);
                    return false;
                }
                // From here on every exit must end the transaction. The before-event veto, the
                // after-event veto and the catch block each roll back, and the normal path
                // commits.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                int lSupplierIDOrig, lSupplierID;
                string sFields, sValues, sStatement, sWhereClause;

                // The before event receives the product ID and the parsed document under the
                // property names ProductID and Values.
                DynamicObject oEventParams_BeforeProductSupplierUpdate = new DynamicObject();
                oEventParams_BeforeProductSupplierUpdate.set_Prop("ProductID", lProductID);
                oEventParams_BeforeProductSupplierUpdate.set_Prop("Values", oXmlValues);
                // A false result from the before event aborts the whole save. The transaction is
                // rolled back although no row has been written yet.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ProductSuppliers", "Update", "",
                    oEventParams_BeforeProductSupplierUpdate))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // Every grid value is looked up as a direct child of the root element, named by
                // field, then _R, then the row index. For example, txtSupplierID_R3 holds the
                // supplier of the fourth row.
                oValues = oXmlValues.documentElement;

                int lnMaxRows1 = lnMaxRows - 1;
                // Each row is classified by its original and current supplier IDs, and a missing
                // node counts as 0. Orig 5 with current 7 deletes pairing 5 and inserts pairing 7.
                // Orig 5 with current 0 only deletes. Orig 0 with current 7 only inserts. Orig 7
                // with current 7 updates in place. Both 0 leaves the row untouched.
                for (i = 0; i <= lnMaxRows1; i++)
                {
                    oElem = oValues.selectSingleNode("txtSupplierIDOrig_R" + i.ToString());
                    if (oElem == null)
                        lSupplierIDOrig = 0;
                    else
                        lSupplierIDOrig = DataTypeFunctions.glCInt(oElem.text);
                    oElem = oValues.selectSingleNode("txtSupplierID_R" + i.ToString());
                    if (oElem == null)
                        lSupplierID = 0;
                    else
                        lSupplierID = DataTypeFunctions.glCInt(oElem.text);
                    // A supplier changed on a row is handled as remove plus add. The old pairing
                    // loses its tiers, and the new pairing is built from this row's values alone.
                    if (lSupplierIDOrig != lSupplierID)
                    {
                        if (lSupplierIDOrig != 0)
                        {
                            // The discount and price tiers of the old pairing are deleted before
                            // its tdProductSuppliers row. No VariantID filter is applied here, so
                            // tiers of every variant for that supplier and product are removed.
                            // The update branch further down deletes only VariantID 0.
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierDiscounts", "SupplierID=" + lSupplierIDOrig.ToString() + " AND ProductID=" + lProductID.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierPrices", "SupplierID=" + lSupplierIDOrig.ToString() + " AND ProductID=" + lProductID.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSuppliers", "SupplierID=" + lSupplierIDOrig.ToString() + " AND ProductID=" + lProductID.ToString());
                        }
                        if (lSupplierID != 0)
                        {
                            // sFields and sValues are parallel comma lists. Every optional column
                            // must append to both in the same step, or the INSERT's column count
                            // and order stop matching. Only SupplierID and ProductID are always
                            // present.
                            sFields = "SupplierID,ProductID";
                            sValues = lSupplierID.ToString() + "," + lProductID.ToString();
                            oElem = oValues.selectSingleNode("txtProductPurchaseNumber_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",ProductPurchaseNumber";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }
                            // PurchaseUnit is written on every insert. When the row has no
                            // txtPurchaseUnit node, the product's BaseUnit is read from tdProducts
                            // and used instead.
                            oElem = oValues.selectSingleNode("txtPurchaseUnit_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",PurchaseUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }
                            else
                            {
                                sFields = sFields + ",PurchaseUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                            }
                            // PriceDate is formatted with gsDate2Sql instead of gsStr2Sql, so the
                            // date helper decides its SQL literal.
                            oElem = oValues.selectSingleNode("txtPriceDate_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",PriceDate";
                                sValues = sValues + "," + DataTools.gsDate2Sql(oElem.text);
                            }

                            oElem = oValues.selectSingleNode("cboCurrUnit_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",CurrUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }

                            // Price and Discount are added only when their node exists and
                            // IsNumeric accepts the text. Otherwise the column is left out of the
                            // INSERT and the database default applies to the new row.
                            oElem = oValues.selectSingleNode("txtPrice_R" + i.ToString());
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                {
                                    sFields = sFields + ",Price";
                                    sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                }
                            }
                            oElem = oValues.selectSingleNode("txtDiscount_R" + i.ToString());
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                {
                                    sFields = sFields + ",Discount";
                                    sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                }
                            }
                            // Detail-dialog values arrive as a DlgParams element nested inside the
                            // row's txtXmlDetailValues node. If either level is absent, oDetails
                            // ends up null and the plain insert in the else branch runs, which
                            // writes no tier rows.
                            oDetails = oValues.selectSingleNode("txtXmlDetailValues_R" + i.ToString());
                            if (oDetails != null) oDetails = oDetails.selectSingleNode("DlgParams");
                            if (oDetails != null)
                            {
                                oElem = oDetails.selectSingleNode("txtProductPurchaseName1");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ProductPurchaseName1";
                                    sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                                }
                                oElem = oDetails.selectSingleNode("txtProductPurchaseName2");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ProductPurchaseName2";
                                    sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                                }
                                // PriceUnit, ProcurementTime and MinQuantity use the same numeric
                                // guard as Price. ExternalProduction and PriceDecimals below are
                                // converted with glCInt and have no numeric check.
                                oElem = oDetails.selectSingleNode("txtPriceUnit");
                                if (oElem != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",PriceUnit";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }
                                oElem = oDetails.selectSingleNode("txtProcurementTime");
                                if (oElem != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",ProcurementTime";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }
                                oElem = oDetails.selectSingleNode("txtMinQuantity");
                                if (oElem != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",MinQuantity";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }
                                oElem = oDetails.selectSingleNode("chkExternalProduction");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ExternalProduction";
                                    sValues = sValues + "," + DataTypeFunctions.glCInt(oElem.text).ToString();
                                }
                                oElem = oDetails.selectSingleNode("cboPriceDecimals");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",PriceDecimals";
                                    sValues = sValues + "," + DataTypeFunctions.glCInt(oElem.text).ToString();
                                }
                                // The supplier row is inserted first. The tier inserts that follow
                                // reuse lSupplierID and lProductID and do not change this row.
                                sStatement = "INSERT INTO tdProductSuppliers(" + sFields + ") VALUES (" + sValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sStatement);
                                //Staffelpreise
                                int lnMaxRows2 = MaxStaggeredPrices - 1;
                                // Index j runs from 0 to 7. A pair is inserted only when both
                                // nodes exist and both are numeric, so blank rows in between are
                                // allowed. For example, if R0 and R2 are filled and R1 is blank,
                                // two price rows are written.
                                for (j = 0; j <= lnMaxRows2; j++)
                                {
                                    oElem = oDetails.selectSingleNode("txtPriceQuantity_R" + j.ToString());
                                    // These txtPrice_R nodes are read under DlgParams, not under
                                    // the root. They therefore do not clash with the grid's own
                                    // txtPrice_R node for the supplier row.
                                    oElem2 = oDetails.selectSingleNode("txtPrice_R" + j.ToString());
                                    if (oElem != null && oElem2 != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                        {
                                            // Each tier row takes a fresh PriceID from
                                            // RecordID.glGetNextRecordID, with one call per
                                            // inserted row. Eight valid pairs therefore consume
                                            // eight IDs.
                                            sStatement = "INSERT INTO tdProductSupplierPrices(PriceID,SupplierID,ProductID,Quantity,Price) VALUES( " +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierPrices").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sStatement);
                                        }
                                    }
                                }
                                //Staffelrabatte
                                int lnMaxRows3 = MaxStaggeredPrices - 1;
                                // Tiered discounts follow the price loop exactly, pairing
                                // txtDiscountQuantity_Rj with txtDiscount_Rj inside DlgParams and
                                // taking a new DiscountID for each inserted row.
                                for (j = 0; j <= lnMaxRows3; j++)
                                {
                                    oElem = oDetails.selectSingleNode("txtDiscountQuantity_R" + j.ToString());
                                    oElem2 = oDetails.selectSingleNode("txtDiscount_R" + j.ToString());
                                    if (oElem != null && oElem2 != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                        {
                                            sStatement = "INSERT INTO tdProductSupplierDiscounts(DiscountID,SupplierID,ProductID,Quantity,Discount) VALUES( " +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierDiscounts").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sStatement);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without detail values only the grid columns are inserted, and
                                // the new pairing starts with no tier rows.
                                sStatement = "INSERT INTO tdProductSuppliers(" + sFields + ") VALUES (" + sValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sStatement);
                            }
                        }
                    }
                    else if (lSupplierID != 0)
                    {
                        //Update
                        sFields = "";
                        // The supplier is unchanged and non-zero, so the existing row is updated
                        // in place. Unlike the insert, missing grid nodes reset columns here:
                        // ProductPurchaseNumber and PriceDate become null, and Price and Discount
                        // become 0. A missing CurrUnit leaves the stored value untouched.
                        sWhereClause = "SupplierID=" + lSupplierID.ToString() + " AND ProductID=" + lProductID.ToString();
                        oElem = oValues.selectSingleNode("txtProductPurchaseNumber_R" + i.ToString());
                        // ProductPurchaseNumber is appended first and without a leading comma, so
                        // each later clause can begin with one. It also means sFields is never
                        // empty after this line.
                        if (oElem != null) sFields = sFields + "ProductPurchaseNumber=" + DataTools.gsStr2Sql(oElem.text); else sFields = sFields + "ProductPurchaseNumber=null";
                        oElem = oValues.selectSingleNode("txtPriceDate_R" + i.ToString());
                        if (oElem != null) sFields = sFields + ",PriceDate=" + DataTools.gsDate2Sql(oElem.text); else sFields = sFields + ",PriceDate=null";
                        oElem = oValues.selectSingleNode("cboCurrUnit_R" + i.ToString());
                        if (oElem != null) sFields = sFields + ",CurrUnit=" + DataTools.gsStr2Sql(oElem.text);
                        // Price text that is present but not numeric appends nothing, so the
                        // stored price is kept. Only an absent node writes 0. For example, "abc"
                        // keeps the old price, while no node at all sets Price=0.
                        oElem = oValues.selectSingleNode("txtPrice_R" + i.ToString());
                        if (oElem != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oElem.text)) sFields = sFields + ",Price=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                        }
                        else sFields = sFields + ",Price=0";
                        oElem = oValues.selectSingleNode("txtDiscount_R" + i.ToString());
                        if (oElem != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oElem.text))
                                sFields = sFields + ",Discount=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                        }
                        else
                            sFields = sFields + ",Discount=0";
                        // As on insert, a missing purchase unit falls back to the product's
                        // BaseUnit rather than to null.
                        oElem = oValues.selectSingleNode("txtPurchaseUnit_R" + i.ToString());
                        if (oElem != null) sFields = sFields + ",PurchaseUnit=" + DataTools.gsStr2Sql(oElem.text);
                        else sFields = sFields + ",PurchaseUnit=" + DataTools.gsStr2Sql(DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                        // When DlgParams is present, the full update and the tier replacement
                        // below both run. When it is absent, only the grid columns are updated, in
                        // the final else, and the stored tiers stay as they are.
                        oDetails = oValues.selectSingleNode("txtXmlDetailValues_R" + i.ToString());
                        if (oDetails != null) oDetails = oDetails.selectSingleNode("DlgParams");
                        // Detaildialog
                        if (oDetails != null)
                        {
                            // Any detail field missing from DlgParams is reset. The purchase names
                            // become null, PriceUnit, ProcurementTime, MinQuantity and
                            // ExternalProduction become 0, and PriceDecimals becomes 2.
                            oElem = oDetails.selectSingleNode("txtProductPurchaseName1");
                            if (oElem != null) sFields = sFields + ",ProductPurchaseName1=" + DataTools.gsStr2Sql(oElem.text);
                            else sFields = sFields + ",ProductPurchaseName1=null";
                            oElem = oDetails.selectSingleNode("txtProductPurchaseName2");
                            if (oElem != null) sFields = sFields + ",ProductPurchaseName2=" + DataTools.gsStr2Sql(oElem.text);
                            else sFields = sFields + ",ProductPurchaseName2=null";
                            oElem = oDetails.selectSingleNode("txtPriceUnit");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",PriceUnit=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",PriceUnit=0";
                            oElem = oDetails.selectSingleNode("txtProcurementTime");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",ProcurementTime=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",ProcurementTime=0";
                            oElem = oDetails.selectSingleNode("txtMinQuantity");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",MinQuantity=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",MinQuantity=0";
                            oElem = oDetails.selectSingleNode("chkExternalProduction");
                            if (oElem != null) sFields = sFields + ",ExternalProduction=" + DataTypeFunctions.glCInt(oElem.text).ToString();
                            else sFields = sFields + ",ExternalProduction=0";
                            oElem = oDetails.selectSingleNode("cboPriceDecimals");
                            if (oElem != null) sFields = sFields + ",PriceDecimals=" + DataTypeFunctions.glCInt(oElem.text).ToString();
                            else sFields = sFields + ",PriceDecimals=2";
                            // The row update uses the same sWhereClause as the tier deletes and
                            // inserts that follow. The replaced tiers therefore stay tied to
                            // exactly this supplier and product.
                            if (Extensions.bIsNotNullOrEmpty(sFields)) DataMethods2.glDBUpdate(oClientInfo, "tdProductSuppliers", sFields, sWhereClause);
                            //Staffelpreise
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierPrices", sWhereClause + " AND VariantID=0");
                            // The delete just above removes only tiers with VariantID 0, so
                            // variant-specific prices survive. Up to eight dialog pairs are then
                            // inserted, which makes the dialog the complete list of non-variant
                            // price tiers. A dialog with no valid pairs leaves none.
                            int lnMaxRows4 = MaxStaggeredPrices - 1;
                            for (j = 0; j <= lnMaxRows4; j++)
                            {
                                oElem = oDetails.selectSingleNode("txtPriceQuantity_R" + j.ToString());
                                oElem2 = oDetails.selectSingleNode("txtPrice_R" + j.ToString());
                                if (oElem != null && oElem2 != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                    {
                                        sStatement = "INSERT INTO tdProductSupplierPrices(PriceID,SupplierID,ProductID,Quantity,Price) VALUES( " +
                                            RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierPrices").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                            "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sStatement);
                                    }
                                }
                            }
                            // Staffelrabatte
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierDiscounts", sWhereClause + " AND VariantID=0");
                            // Discount tiers are replaced the same way: VariantID 0 rows are
                            // deleted, then the valid dialog pairs from R0 to R7 are inserted.
                            int lnMaxRows5 = MaxStaggeredPrices - 1;
                            for (j = 0; j <= lnMaxRows5; j++)
                            {
                                oElem = oDetails.selectSingleNode("txtDiscountQuantity_R" + j.ToString());
                                oElem2 = oDetails.selectSingleNode("txtDiscount_R" + j.ToString());
                                if (oElem != null && oElem2 != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                    {
                                        sStatement = "INSERT INTO tdProductSupplierDiscounts(DiscountID,SupplierID,ProductID,Quantity,Discount) VALUES( " +
                                            RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierDiscounts").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                            "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sStatement);
                                    }
                                }
                            }
                        }
                        else if (Extensions.bIsNotNullOrEmpty(sFields))
                        {
                            // This branch runs when the row has no detail dialog. Only the grid
                            // columns are written, and neither tier table is touched.
                            DataMethods2.glDBUpdate(oClientInfo, "tdProductSuppliers", sFields, sWhereClause);
                        }
                    }
                }
                // The after event runs once all ten rows are processed but before the commit. A
                // false result therefore rolls back every delete, insert and update made above.
                DynamicObject oEventParams_ProductSupplierUpdated = new DynamicObject();
                oEventParams_ProductSupplierUpdated.set_Prop("ProductID", lProductID);
                oEventParams_ProductSupplierUpdated.set_Prop("Values", oXmlValues);
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProductSuppliers", "Update", "", oEventParams_ProductSupplierUpdated))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                // The method returns the commit's own result, so a failed commit reports false
                // even though every statement succeeded.
                return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (System.Exception er)
            {
                // The exception is logged, the transaction rolled back, and the same exception
                // object rethrown. Callers must therefore treat both an exception and a false
                // return as failure.
                oClientInfo.LogSysEvent("Error in gbUpdateProductSuppliers: " + er.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);

                throw er;
            }
        }

        // Aktualisieren von Muliselect-Registerkarte
        public static bool gbUpdateSupplierProducts(ClientInfo oClientInfo, int lSupplierID, string sXmlValues)
        {
            try
            {
                // A zero supplier ID returns false before parsing or opening a transaction, so no
                // rollback is needed.
                if (lSupplierID == 0) return false;

                XmlDocument oXmlValues;
                XmlNode oValues, oElem, oElem2, oDetails;
                int i, j;

                const int lnMaxRows = 10;
                const int MaxStaggeredPrices = 8;

                oXmlValues = new XmlDocument();
                if (!oXmlValues.loadXML(sXmlValues))
                {
                    oClientInfo.LogSysEvent("SupplierProductsT: error parsing Values: " +
                        oXmlValues.parseError.reason);
                    return false;
                }
                // The transaction opens only after the XML has parsed. A veto from the before
                // event below rolls it back.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                int lProductIDOrig, lProductID;
                string sFields, sValues, sStatement, sWhereClause;
                DynamicObject oEventParams_BeforeSupplierProductUpdate = new DynamicObject();
                oEventParams_BeforeSupplierProductUpdate.set_Prop("SupplierID", lSupplierID);
                oEventParams_BeforeSupplierProductUpdate.set_Prop("Values", oXmlValues);
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SupplierProducts", "Update", "",
                    oEventParams_BeforeSupplierProductUpdate))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }

                oValues = oXmlValues.documentElement;

                int lnMaxRows1 = lnMaxRows - 1;
                // Rows R0 to R9 are compared by product key. Orig 12 with current 15 deletes the
                // pairing with product 12 and inserts one with product 15. Equal non-zero keys
                // update in place, and both zero does nothing.
                for (i = 0; i <= lnMaxRows1; i++)
                {
                    oElem = oValues.selectSingleNode("txtProductIDOrig_R" + i.ToString());
                    if (oElem == null)
                        lProductIDOrig = 0;
                    else
                        lProductIDOrig = DataTypeFunctions.glCInt(oElem.text);
                    oElem = oValues.selectSingleNode("txtProductID_R" + i.ToString());
                    if (oElem == null)
                        lProductID = 0;
                    else
                        lProductID = DataTypeFunctions.glCInt(oElem.text);
                    if (lProductID != lProductIDOrig)
                    {
                        if (lProductIDOrig != 0)
                        {
                            // The old product's discount tiers, price tiers and pairing row are
                            // deleted for this supplier in that order, with no VariantID filter.
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierDiscounts", "SupplierID=" + lSupplierID.ToString() + " AND ProductID=" + lProductIDOrig.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierPrices", "SupplierID=" + lSupplierID.ToString() + " AND ProductID=" + lProductIDOrig.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSuppliers", "SupplierID=" + lSupplierID.ToString() + " AND ProductID=" + lProductIDOrig.ToString());
                        }
                        if (lProductID != 0)
                        {
                            // The insert starts with the fixed supplier and the row's new product.
                            // Each optional column is appended to sFields and sValues together so
                            // the two lists stay aligned.
                            sFields = "SupplierID,ProductID";
                            sValues = lSupplierID.ToString() + "," + lProductID.ToString();
                            oElem = oValues.selectSingleNode("txtProductPurchaseNumber_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",ProductPurchaseNumber";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }
                            oElem = oValues.selectSingleNode("txtPriceDate_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",PriceDate";
                                sValues = sValues + "," + DataTools.gsDate2Sql(oElem.text);
                            }
                            oElem = oValues.selectSingleNode("cboCurrUnit_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",CurrUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);

                            }

                            oElem = oValues.selectSingleNode("txtPrice_R" + i.ToString());
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                {
                                    sFields = sFields + ",Price";
                                    sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                }
                            }
                            oElem = oValues.selectSingleNode("txtDiscount_R" + i.ToString());
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                {
                                    sFields = sFields + ",Discount";
                                    sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                }
                            }
                            // The PurchaseUnit fallback reads BaseUnit for the row's new product,
                            // lProductID, not for the original one.
                            oElem = oValues.selectSingleNode("txtPurchaseUnit_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",PurchaseUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }
                            else
                            {
                                sFields = sFields + ",PurchaseUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                            }
                            // Without a nested DlgParams the else branch inserts only the grid
                            // columns and writes no tiers.
                            oDetails = oValues.selectSingleNode("txtXmlDetailValues_R" + i.ToString());
                            if (oDetails != null) oDetails = oDetails.selectSingleNode("DlgParams");
                            if (oDetails != null)
                            {
                                oElem = oDetails.selectSingleNode("txtProductPurchaseName1");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ProductPurchaseName1";
                                    sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                                }
                                oElem = oDetails.selectSingleNode("txtProductPurchaseName2");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ProductPurchaseName2";
                                    sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                                }
                                oElem = oDetails.selectSingleNode("txtPriceUnit");
                                if (oElem != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",PriceUnit";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }

                                oElem = oDetails.selectSingleNode("txtProcurementTime");
                                if (oElem != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",ProcurementTime";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }

                                oElem = oDetails.selectSingleNode("txtMinQuantity");
                                if (oElem != null)
                                {

                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",MinQuantity";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }

                                oElem = oDetails.selectSingleNode("chkExternalProduction");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ExternalProduction";
                                    sValues = sValues + "," + DataTypeFunctions.glCInt(oElem.text).ToString();
                                }
                                oElem = oDetails.selectSingleNode("cboPriceDecimals");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",PriceDecimals";
                                    sValues = sValues + "," + DataTypeFunctions.glCInt(oElem.text).ToString();
                                }

                                // The pairing row goes in before its tiers. Every tier insert
                                // below reuses the same supplier and product IDs.
                                sStatement = "INSERT INTO tdProductSuppliers(" + sFields + ") VALUES (" + sValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sStatement);
                                //Staffelpreise

                                int lnMaxRows2 = MaxStaggeredPrices - 1;
                                // Price tiers R0 to R7 inside DlgParams are inserted only where
                                // both quantity and price are present and numeric, and each
                                // inserted row takes a new PriceID.
                                for (j = 0; j <= lnMaxRows2; j++)
                                {

                                    oElem = oDetails.selectSingleNode("txtPriceQuantity_R" + j.ToString());
                                    oElem2 = oDetails.selectSingleNode("txtPrice_R" + j.ToString());
                                    if (oElem != null && oElem2 != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                        {
                                            sStatement = "INSERT INTO tdProductSupplierPrices(PriceID,SupplierID,ProductID,Quantity,Price) VALUES( " +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierPrices").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";

                                            DataMethods2.glDBExecute(oClientInfo, sStatement);
                                        }
                                    }
                                }
                                //Staffelrabatte
                                int lnMaxRows3 = MaxStaggeredPrices - 1;
                                // Discount tiers follow the same pairing rule with
                                // txtDiscountQuantity_Rj and txtDiscount_Rj, and each inserted row
                                // takes a new DiscountID.
                                for (j = 0; j <= lnMaxRows3; j++)
                                {
                                    oElem = oDetails.selectSingleNode("txtDiscountQuantity_R" + j.ToString());
                                    oElem2 = oDetails.selectSingleNode("txtDiscount_R" + j.ToString());
                                    if (oElem != null && oElem2 != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                        {
                                            sStatement = "INSERT INTO tdProductSupplierDiscounts(DiscountID,SupplierID,ProductID,Quantity,Discount) VALUES( " +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierDiscounts").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sStatement);
                                        }
                                    }
                                }

                            }
                            else
                            {
                                sStatement = "INSERT INTO tdProductSuppliers(" + sFields + ") VALUES (" + sValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sStatement);
                            }
                        }
                    }

                    else
                        if (lProductID != 0)
                    {
                        //Update
                        sFields = "";
                        // The in-place update keys on the fixed supplier and the unchanged
                        // product. Absent grid nodes reset ProductPurchaseNumber and PriceDate to
                        // null and Price and Discount to 0. CurrUnit changes only when its node
                        // exists.
                        sWhereClause = "SupplierID=" + lSupplierID.ToString() + " AND ProductID=" + lProductID.ToString();
                        oElem = oValues.selectSingleNode("txtProductPurchaseNumber_R" + i.ToString());
                        if (oElem != null) sFields = sFields + "ProductPurchaseNumber=" + DataTools.gsStr2Sql(oElem.text); else sFields = sFields + "ProductPurchaseNumber=null";
                        oElem = oValues.selectSingleNode("txtPriceDate_R" + i.ToString());
                        if (oElem != null) sFields = sFields + ",PriceDate=" + DataTools.gsDate2Sql(oElem.text); else sFields = sFields + ",PriceDate=null";
                        oElem = oValues.selectSingleNode("cboCurrUnit_R" + i.ToString());
                        if (oElem != null) sFields = sFields + ",CurrUnit=" + DataTools.gsStr2Sql(oElem.text);
                        oElem = oValues.selectSingleNode("txtPrice_R" + i.ToString());
                        if (oElem != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oElem.text)) sFields = sFields + ",Price=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                        }
                        else sFields = sFields + ",Price=0";
                        oElem = oValues.selectSingleNode("txtDiscount_R" + i.ToString());
                        if (oElem != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oElem.text)) sFields = sFields + ",Discount=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                        }
                        else sFields = sFields + ",Discount=0";
                        oElem = oValues.selectSingleNode("txtPurchaseUnit_R" + i.ToString());
                        // A missing purchase unit again falls back to the product's BaseUnit from
                        // tdProducts.
                        if (oElem != null) sFields = sFields + ",PurchaseUnit=" + DataTools.gsStr2Sql(oElem.text); else sFields = sFields + ",PurchaseUnit=" + DataTools.gsStr2Sql(DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                        oDetails = oValues.selectSingleNode("txtXmlDetailValues_R" + i.ToString());
                        if (oDetails != null) oDetails = oDetails.selectSingleNode("DlgParams");
                        // With detail values, absent dialog fields reset to null, 0 or
                        // PriceDecimals 2, the row is updated, and the non-variant tiers are
                        // replaced.
                        if (oDetails != null)
                        {

                            oElem = oDetails.selectSingleNode("txtProductPurchaseName1");
                            if (oElem != null) sFields = sFields + ",ProductPurchaseName1=" + DataTools.gsStr2Sql(oElem.text);
                            else sFields = sFields + ",ProductPurchaseName1=null";
                            oElem = oDetails.selectSingleNode("txtProductPurchaseName2");
                            if (oElem != null) sFields = sFields + ",ProductPurchaseName2=" + DataTools.gsStr2Sql(oElem.text);
                            else sFields = sFields + ",ProductPurchaseName2=null";
                            oElem = oDetails.selectSingleNode("txtPriceUnit");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",PriceUnit=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",PriceUnit=0";
                            oElem = oDetails.selectSingleNode("txtProcurementTime");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",ProcurementTime=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",ProcurementTime=0";
                            oElem = oDetails.selectSingleNode("txtMinQuantity");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",MinQuantity=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",MinQuantity=0";

                            oElem = oDetails.selectSingleNode("chkExternalProduction");
                            if (oElem != null) sFields = sFields + ",ExternalProduction=" + DataTypeFunctions.glCInt(oElem.text).ToString();
                            else sFields = sFields + ",ExternalProduction=0";
                            oElem = oDetails.selectSingleNode("cboPriceDecimals");
                            if (oElem != null) sFields = sFields + ",PriceDecimals=" + DataTypeFunctions.glCInt(oElem.text).ToString();
                            else sFields = sFields + ",PriceDecimals=2";
                            if (Extensions.bIsNotNullOrEmpty(sFields))
                                DataMethods2.glDBUpdate(oClientInfo, "tdProductSuppliers", sFields, sWhereClause);

                            //Staffelpreise
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierPrices", sWhereClause + " AND VariantID=0");

                            // Only VariantID 0 price rows were deleted above. Rows for other
                            // variants stay, and up to eight valid dialog pairs are added back.
                            int lnMaxRows4 = MaxStaggeredPrices - 1;
                            for (j = 0; j <= lnMaxRows4; j++)
                            {
                                oElem = oDetails.selectSingleNode("txtPriceQuantity_R" + j.ToString());
                                oElem2 = oDetails.selectSingleNode("txtPrice_R" + j.ToString());
                                if (oElem != null && oElem2 != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                    {
                                        sStatement = "INSERT INTO tdProductSupplierPrices(PriceID,SupplierID,ProductID,Quantity,Price) VALUES( " +
                                            RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierPrices").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                            "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sStatement);
                                    }
                                }
                            }


                            //Staffelrabatte
                            DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierDiscounts", sWhereClause + " AND VariantID=0");

                            // The discount tiers get the same replacement: VariantID 0 rows are
                            // deleted and the valid dialog pairs from R0 to R7 are inserted.
                            int lnMaxRows5 = MaxStaggeredPrices - 1;
                            for (j = 0; j <= lnMaxRows5; j++)
                            {
                                oElem = oDetails.selectSingleNode("txtDiscountQuantity_R" + j.ToString());
                                oElem2 = oDetails.selectSingleNode("txtDiscount_R" + j.ToString());
                                if (oElem != null && oElem2 != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                    {
                                        sStatement = "INSERT INTO tdProductSupplierDiscounts(DiscountID,SupplierID,ProductID,Quantity,Discount) VALUES( " +
                                            RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierDiscounts").ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                            "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sStatement);
                                    }
                                }
                            }



                        }
                        else if (Extensions.bIsNotNullOrEmpty(sFields))
                        {
                            DataMethods2.glDBUpdate(oClientInfo, "tdProductSuppliers", sFields, sWhereClause);
                        }
                    }
                }
                // The after event carries the supplier ID and the document. A false result rolls
                // back every change made by the loop.
                DynamicObject oEventParams_SupplierProductUpdated = new DynamicObject();
                oEventParams_SupplierProductUpdated.set_Prop("SupplierID", lSupplierID);
                oEventParams_SupplierProductUpdated.set_Prop("Values", oXmlValues);
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupplierProducts", "Update", "",
                    oEventParams_SupplierProductUpdated))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }
                // The commit's result becomes the method's result.
                return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (System.Exception er)
            {
                // Logs the message, rolls back, and rethrows, so a failure never leaves a partial
                // set of rows committed.
                oClientInfo.LogSysEvent("Error in gbUpdateSupplierProducts: " + er.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw er;
            }
        }

        /// <summary>
        /// Applies the same ten-row product grid to a supplier project. It writes
        /// tdSupplierProjectProducts and its price and discount tier tables, all keyed by
        /// SupplierProjectID. It raises no events, and it has no PriceDate, ProcurementTime or
        /// PriceDecimals columns, so its result depends only on the statements and the commit.
        /// </summary>
        public static bool gbUpdateSupplierProjectProducts(ClientInfo oClientInfo, int lSupplierProjectID, string sXmlValues)
        {
            try
            {
                // A zero project ID returns false before any parsing or transaction.
                if (lSupplierProjectID == 0) return false;

                XmlDocument oXmlValues;
                XmlNode oValues, oElem, oElem2, oDetails;
                int i, j;

                const int lnMaxRows = 10;
                const int MaxStaggeredPrices = 8;

                oXmlValues = new XmlDocument();
                if (!oXmlValues.loadXML(sXmlValues))
                {
                    oClientInfo.LogSysEvent("SupplierProductsT: error parsing Values: " +
                        oXmlValues.parseError.reason);
                    return false;
                }
                // With no before event there is no veto. The transaction opens and the rows are
                // processed directly.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                oValues = oXmlValues.documentElement;
                int lProductIDOrig, lProductID;
                string sFields, sValues, sStatement, sWhereClause;
                int lnMaxRows1 = lnMaxRows - 1;
                for (i = 0; i <= lnMaxRows1; i++)
                {
                    oElem = oValues.selectSingleNode("txtProductIDOrig_R" + i.ToString());
                    if (oElem == null)
                        lProductIDOrig = 0;
                    else
                        lProductIDOrig = DataTypeFunctions.glCInt(oElem.text);
                    oElem = oValues.selectSingleNode("txtProductID_R" + i.ToString());
                    if (oElem == null)
                        lProductID = 0;
                    else
                        lProductID = DataTypeFunctions.glCInt(oElem.text);
                    // Row handling matches the other grids. A changed product deletes the old
                    // project pairing and its tiers, then inserts the new one. An unchanged
                    // non-zero product updates in place.
                    if (lProductID != lProductIDOrig)
                    {
                        if (lProductIDOrig != 0)
                        {

                            // The old product's project discounts, project prices and project
                            // pairing row are deleted in that order, across every VariantID.
                            DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductDiscounts", "SupplierProjectID=" + lSupplierProjectID.ToString() + " AND ProductID=" + lProductIDOrig.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductPrices", "SupplierProjectID=" + lSupplierProjectID.ToString() + " AND ProductID=" + lProductIDOrig.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProducts", "SupplierProjectID=" + lSupplierProjectID.ToString() + " AND ProductID=" + lProductIDOrig.ToString());
                        }
                        if (lProductID != 0)
                        {
                            // The insert begins with the project and product keys. Optional
                            // columns are appended to both lists together so columns and values
                            // stay in step.
                            sFields = "SupplierProjectID,ProductID";
                            sValues = lSupplierProjectID.ToString() + "," + lProductID.ToString();
                            oElem = oValues.selectSingleNode("txtProductPurchaseNumber_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",ProductPurchaseNumber";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }
                            // A missing CurrUnit node leaves the column out of the insert
                            // entirely.
                            oElem = oValues.selectSingleNode("cboCurrUnit_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",CurrUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }
                            oElem = oValues.selectSingleNode("txtPrice_R" + i.ToString());
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                {
                                    sFields = sFields + ",Price";
                                    sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                }
                            }
                            oElem = oValues.selectSingleNode("txtDiscount_R" + i.ToString());
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                {
                                    sFields = sFields + ",Discount";
                                    sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                }
                            }

                            // PurchaseUnit is always part of the insert, taken from the row or
                            // else from the product's BaseUnit.
                            oElem = oValues.selectSingleNode("txtPurchaseUnit_R" + i.ToString());
                            if (oElem != null)
                            {
                                sFields = sFields + ",PurchaseUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                            }
                            else
                            {
                                sFields = sFields + ",PurchaseUnit";
                                sValues = sValues + "," + DataTools.gsStr2Sql(DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                            }
                            // A nested DlgParams enables the detail columns and the tier loops.
                            // Without it the else branch inserts only the grid columns.
                            oDetails = oValues.selectSingleNode("txtXmlDetailValues_R" + i.ToString());
                            if (oDetails != null) oDetails = oDetails.selectSingleNode("DlgParams");
                            if (oDetails != null)
                            {
                                oElem = oDetails.selectSingleNode("txtProductPurchaseName1");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ProductPurchaseName1";
                                    sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                                }
                                oElem = oDetails.selectSingleNode("txtProductPurchaseName2");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ProductPurchaseName2";
                                    sValues = sValues + "," + DataTools.gsStr2Sql(oElem.text);
                                }
                                oElem = oDetails.selectSingleNode("txtPriceUnit");
                                if (oElem != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",PriceUnit";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }

                                oElem = oDetails.selectSingleNode("txtMinQuantity");
                                if (oElem != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text))
                                    {
                                        sFields = sFields + ",MinQuantity";
                                        sValues = sValues + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                                    }
                                }

                                oElem = oDetails.selectSingleNode("chkExternalProduction");
                                if (oElem != null)
                                {
                                    sFields = sFields + ",ExternalProduction";
                                    sValues = sValues + "," + DataTypeFunctions.glCInt(oElem.text).ToString();
                                }

                                // The project pairing row is written before its tier rows, which
                                // reuse the same project and product IDs.
                                sStatement = "INSERT INTO tdSupplierProjectProducts(" + sFields + ") VALUES (" + sValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sStatement);
                                //Staffelpreise
                                int lnMaxRows2 = MaxStaggeredPrices - 1;
                                // Price tiers R0 to R7 are read from DlgParams. A pair is inserted
                                // only when both quantity and price are present and numeric, with
                                // a new PriceID from tdSupplierProjectProductPrices for each row.
                                for (j = 0; j <= lnMaxRows2; j++)
                                {

                                    oElem = oDetails.selectSingleNode("txtPriceQuantity_R" + j.ToString());
                                    oElem2 = oDetails.selectSingleNode("txtPrice_R" + j.ToString());
                                    if (oElem != null && oElem2 != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                        {
                                            sStatement = "INSERT INTO tdSupplierProjectProductPrices(PriceID,SupplierProjectID,ProductID,Quantity,Price) VALUES( " +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductPrices").ToString() + "," + lSupplierProjectID.ToString() + "," + lProductID.ToString() +
                                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";

                                            DataMethods2.glDBExecute(oClientInfo, sStatement);
                                        }
                                    }
                                }
                                //Staffelrabatte
                                int lnMaxRows3 = MaxStaggeredPrices - 1;
                                // Discount tiers follow the same rule, with a new DiscountID for
                                // each inserted row.
                                for (j = 0; j <= lnMaxRows3; j++)
                                {
                                    oElem = oDetails.selectSingleNode("txtDiscountQuantity_R" + j.ToString());
                                    oElem2 = oDetails.selectSingleNode("txtDiscount_R" + j.ToString());
                                    if (oElem != null && oElem2 != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                        {
                                            sStatement = "INSERT INTO tdSupplierProjectProductDiscounts(DiscountID,SupplierProjectID,ProductID,Quantity,Discount) VALUES( " +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductDiscounts").ToString() + "," + lSupplierProjectID.ToString() + "," + lProductID.ToString() +
                                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sStatement);
                                        }
                                    }
                                }

                            }
                            else
                            {
                                // Without detail values only the grid columns are inserted, and no
                                // project tiers are created.
                                sStatement = "INSERT INTO tdSupplierProjectProducts(" + sFields + ") VALUES (" + sValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sStatement);
                            }
                        }
                    }
                    else if (lProductID != 0)
                    {
                        //Update
                        sFields = "";
                        // The in-place update keys on project and product. Absent grid nodes set
                        // ProductPurchaseNumber to null and Price and Discount to 0, while
                        // CurrUnit changes only when present.
                        sWhereClause = "SupplierProjectID=" + lSupplierProjectID.ToString() + " AND ProductID=" + lProductID.ToString();
                        oElem = oValues.selectSingleNode("txtProductPurchaseNumber_R" + i.ToString());
                        if (oElem != null) sFields = sFields + "ProductPurchaseNumber=" + DataTools.gsStr2Sql(oElem.text); else sFields = sFields + "ProductPurchaseNumber=null";
                        oElem = oValues.selectSingleNode("cboCurrUnit_R" + i.ToString());
                        if (oElem != null) sFields = sFields + ",CurrUnit=" + DataTools.gsStr2Sql(oElem.text);
                        oElem = oValues.selectSingleNode("txtPrice_R" + i.ToString());
                        if (oElem != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oElem.text)) sFields = sFields + ",Price=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                        }
                        else sFields = sFields + ",Price=0";
                        oElem = oValues.selectSingleNode("txtDiscount_R" + i.ToString());
                        if (oElem != null)
                        {
                            if (DataTypeFunctions.IsNumeric(oElem.text)) sFields = sFields + ",Discount=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                        }
                        else sFields = sFields + ",Discount=0";
                        oElem = oValues.selectSingleNode("txtPurchaseUnit_R" + i.ToString());
                        // A missing purchase unit falls back to the product's BaseUnit.
                        if (oElem != null) sFields = sFields + ",PurchaseUnit=" + DataTools.gsStr2Sql(oElem.text); else sFields = sFields + ",PurchaseUnit=" + DataTools.gsStr2Sql(DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                        oDetails = oValues.selectSingleNode("txtXmlDetailValues_R" + i.ToString());
                        if (oDetails != null) oDetails = oDetails.selectSingleNode("DlgParams");
                        // With DlgParams, absent detail fields reset: the names become null, and
                        // PriceUnit, MinQuantity and ExternalProduction become 0. The non-variant
                        // tiers are then replaced.
                        if (oDetails != null)
                        {

                            oElem = oDetails.selectSingleNode("txtProductPurchaseName1");
                            if (oElem != null) sFields = sFields + ",ProductPurchaseName1=" + DataTools.gsStr2Sql(oElem.text);
                            else sFields = sFields + ",ProductPurchaseName1=null";
                            oElem = oDetails.selectSingleNode("txtProductPurchaseName2");
                            if (oElem != null) sFields = sFields + ",ProductPurchaseName2=" + DataTools.gsStr2Sql(oElem.text);
                            else sFields = sFields + ",ProductPurchaseName2=null";
                            oElem = oDetails.selectSingleNode("txtPriceUnit");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",PriceUnit=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",PriceUnit=0";
                            oElem = oDetails.selectSingleNode("txtMinQuantity");
                            if (oElem != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oElem.text))
                                    sFields = sFields + ",MinQuantity=" + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text));
                            }
                            else sFields = sFields + ",MinQuantity=0";
                            oElem = oDetails.selectSingleNode("chkExternalProduction");
                            if (oElem != null) sFields = sFields + ",ExternalProduction=" + DataTypeFunctions.glCInt(oElem.text).ToString();
                            else sFields = sFields + ",ExternalProduction=0";
                            if (Extensions.bIsNotNullOrEmpty(sFields)) DataMethods2.glDBUpdate(oClientInfo, "tdSupplierProjectProducts", sFields, sWhereClause);
                            //Staffelpreise
                            DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductPrices", sWhereClause + " AND VariantID=0");
                            // The preceding delete removes only VariantID 0 project price tiers
                            // before up to eight valid pairs are reinserted.
                            int lnMaxRows4 = MaxStaggeredPrices - 1;
                            for (j = 0; j <= lnMaxRows4; j++)
                            {
                                oElem = oDetails.selectSingleNode("txtPriceQuantity_R" + j.ToString());
                                oElem2 = oDetails.selectSingleNode("txtPrice_R" + j.ToString());
                                if (oElem != null && oElem2 != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                    {
                                        sStatement = "INSERT INTO tdSupplierProjectProductPrices(PriceID,SupplierProjectID,ProductID,Quantity,Price) VALUES( " +
                                            RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductPrices").ToString() + "," + lSupplierProjectID.ToString() + "," + lProductID.ToString() +
                                            "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sStatement);
                                    }
                                }
                            }
                            // The discount tiers for VariantID 0 are cleared the same way, then
                            // rebuilt from the valid dialog pairs.
                            DataMethods2.glDBDelete(oClientInfo, "tdSupplierProjectProductDiscounts", sWhereClause + " AND VariantID=0");
                            int lnMaxRows5 = MaxStaggeredPrices - 1;
                            for (j = 0; j <= lnMaxRows5; j++)
                            {
                                oElem = oDetails.selectSingleNode("txtDiscountQuantity_R" + j.ToString());
                                oElem2 = oDetails.selectSingleNode("txtDiscount_R" + j.ToString());
                                if (oElem != null && oElem2 != null)
                                {
                                    if (DataTypeFunctions.IsNumeric(oElem.text) && DataTypeFunctions.IsNumeric(oElem2.text))
                                    {
                                        sStatement = "INSERT INTO tdSupplierProjectProductDiscounts(DiscountID,SupplierProjectID,ProductID,Quantity,Discount) VALUES( " +
                                            RecordID.glGetNextRecordID(oClientInfo, "tdSupplierProjectProductDiscounts").ToString() + "," + lSupplierProjectID.ToString() + "," + lProductID.ToString() +
                                            "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oElem2.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sStatement);
                                    }
                                }
                            }



                        }
                        else if (Extensions.bIsNotNullOrEmpty(sFields)) DataMethods2.glDBUpdate(oClientInfo, "tdSupplierProjectProducts", sFields, sWhereClause);
                    }
                }
                // With no after event, the result comes straight from the commit.
                return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (System.Exception er)
            {
                // The logged text names gbUpdateSupplierProducts, so failures from this method
                // appear in the log under that name before the rollback and rethrow.
                oClientInfo.LogSysEvent("Error in gbUpdateSupplierProducts: " + er.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);

                throw er;
            }
        }

        /// <summary>
        /// Saves one supplier pairing from a detail dialog. It reads the supplier and product IDs
        /// from DlgParams and loads the stored row as XML. It then either updates the row from the
        /// table definition at sPath or inserts a new one, and writes a history snapshot when
        /// pricing columns changed. Next it replaces the non-variant price and discount tiers, with
        /// one history row per inserted tier. Finally it lets an after-event handler cancel the
        /// save through Return and Result properties.
        /// </summary>
        public static bool gbUpdateProductSupplier(ClientInfo oClientInfo, string sXmlValues)
        {
            XmlDocument oDoc;
            XmlNode oDlgParams = null, oInputValueQuantity, oInputValue;
            int lProductID = 0;
            int lSupplierID = 0;
            int i, lnMaxRows;
            string sFields = "", sValues = "", sUpdateFields = "", sStatement, sWhereClauseX, sXmlExtra = "";
            string sPath;
            bool bChanged = false;
            try
            {
                // This dialog accepts twenty tier pairs, R0 to R19, where the grid methods accept
                // eight.
                lnMaxRows = 20;

                oDoc = new XmlDocument();
                if (!oDoc.loadXML(sXmlValues))
                {
                    oClientInfo.LogSysEvent("ProductSuppliersT: error parsing Values: " +
                        oDoc.parseError.reason);
                    return false;
                }
                // Parameters holen
                try
                {
                    // DlgParams is found with a descendant search anywhere in the document. The
                    // supplier and product IDs are then read from its direct children, and a zero
                    // in either returns false before any transaction starts.
                    oDlgParams = oDoc.documentElement;
                    oDlgParams = oDlgParams.selectSingleNode("//DlgParams");
                    lSupplierID = DataTypeFunctions.glCInt(oDlgParams.selectSingleNode("txtSupplierID").text);
                    lProductID = DataTypeFunctions.glCInt(oDlgParams.selectSingleNode("txtProductID").text);
                    if (lProductID == 0 || lSupplierID == 0) return false;
                }
                catch { }
                // This one where clause serves the read of the stored row, the existence test, the
                // update, and both tier deletes.
                sWhereClauseX = "SupplierID=" + lSupplierID.ToString() + " AND ProductID=" + lProductID.ToString();
                string sXmlOrig, sXmlNew;
                // The stored row is read before the transaction begins. When no row exists,
                // sXmlOrig becomes an empty root element, so the comparison has an original with
                // no fields.
                Recordset rsData = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductSuppliers",
                    sWhereClauseX, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (rsData.EOF) sXmlOrig = "<a></a>"; else sXmlOrig = DataTools.gsRecord2Xml(rsData);
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                // The table definition XML under the application path is the mapping that both
                // expression builders use to turn dialog fields into column clauses.
                sPath = oClientInfo.sAppPath + @"\ie50\purchase\purchaseorders\productsupplier\tableproductsuppliers.xml";
                // An existing pairing takes the update path, and a new one takes the insert path.
                // The choice comes from gbDBExists on the same where clause, not from rsData.
                if (DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductSuppliers", sWhereClauseX, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    // The dialog XML is converted by gsXmlConvertFromDialog before it is passed
                    // with the stored-row XML to gbBuildUpdateExpression. That builder fills
                    // sUpdateFields and sXmlExtra by reference, and a false return makes this
                    // method return false.
                    sXmlNew = dorrador.Sys.Xml.XmlFunctions.gsXmlConvertFromDialog(oDlgParams.xml);
                    if (!TableDefFunctions.gbBuildUpdateExpression(oClientInfo, sXmlOrig, sXmlNew, sPath, ref sUpdateFields, ref sXmlExtra, false, -1)) return false;
                    // An empty update expression skips the UPDATE, and bChanged then stays false.
                    if (Extensions.bIsNotNullOrEmpty(sUpdateFields)) DataMethods2.glDBUpdate(oClientInfo, "tdProductSuppliers", sUpdateFields, sWhereClauseX);

                    // History is triggered by text search on the update expression. A clause
                    // containing Price=, Discount=, PurchaseUnit= or CurrUnit= sets bChanged. For
                    // example, an update that sets only ProductPurchaseName1 writes no history
                    // row.
                    bChanged = StringFunctions.InStr(-1, sUpdateFields, "Price=", true) > 0;
                    bChanged = bChanged || StringFunctions.InStr(-1, sUpdateFields, "Discount=", true) > 0;
                    bChanged = bChanged || StringFunctions.InStr(-1, sUpdateFields, "PurchaseUnit=", true) > 0;
                    bChanged = bChanged || StringFunctions.InStr(-1, sUpdateFields, "CurrUnit=", true) > 0;
                }
                else
                {
                    // The insert builder returns matching column and value lists. The two keys are
                    // then placed at the front of both lists in the same order, which keeps each
                    // value aligned with its column.
                    if (!TableDefFunctions.gbBuildInsertExpression(oClientInfo, oDlgParams.xml, sPath, ref sFields, ref sValues, ref sXmlExtra, true, -1)) return false;
                    sFields = "SupplierID,ProductID," + sFields;
                    sValues = lSupplierID.ToString() + "," + lProductID.ToString() + "," + sValues;
                    sStatement = "INSERT INTO tdProductSuppliers(" + sFields + ") VALUES (" + sValues + ")";
                    DataMethods2.glDBExecute(oClientInfo, sStatement);
                    // A newly inserted pairing always counts as changed, so its first state gets a
                    // history snapshot.
                    bChanged = true;
                }
                // History is written after the UPDATE or INSERT, so gbAddHistory's INSERT…SELECT
                // copies the new values. Its boolean result does not affect the rest of the save.
                if (bChanged) gbAddHistory(oClientInfo, lProductID, lSupplierID, null);
                // Staffelpreise
                DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierPrices", sWhereClauseX + " AND VariantID=0");
                // Before this loop all price tiers with VariantID 0 were deleted. Up to twenty
                // valid dialog pairs then become the complete list of non-variant prices.
                int lPriceID;
                int lnMaxRows2 = lnMaxRows - 1;
                for (i = 0; i <= lnMaxRows2; i++)
                {
                    oInputValueQuantity = oDlgParams.selectSingleNode("txtPriceQuantity_R" + i.ToString());
                    oInputValue = oDlgParams.selectSingleNode("txtPrice_R" + i.ToString());
                    if (oInputValueQuantity != null && oInputValue != null)
                    {
                        if (DataTypeFunctions.IsNumeric(oInputValueQuantity.text) && DataTypeFunctions.IsNumeric(oInputValue.text))
                        {
                            // The new PriceID is kept in a variable because gbAddPriceHistory must
                            // find the same tier row by that ID.
                            lPriceID = RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierPrices");
                            sStatement = "INSERT INTO tdProductSupplierPrices(PriceID,SupplierID,ProductID,Quantity,Price) VALUES( " +
                                lPriceID.ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oInputValueQuantity.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oInputValue.text)) + ")";
                            // A history row is added only when the insert reports at least one
                            // affected row. The price snapshot joins the tier to its pairing row,
                            // which already exists at this point.
                            if (DataMethods2.glDBExecute(oClientInfo, sStatement) > 0)
                            {
                                gbAddPriceHistory(oClientInfo, lPriceID, null);
                            }
                        }
                    }
                }
                // Staffelrabatte
                DataMethods2.glDBDelete(oClientInfo, "tdProductSupplierDiscounts", sWhereClauseX + " AND VariantID=0");
                // The discount tiers use the same replace-then-record pattern: VariantID 0
                // discounts are deleted, then valid pairs R0 to R19 are inserted.
                int lDiscountID;
                int lnMaxRows3 = lnMaxRows - 1;
                for (i = 0; i <= lnMaxRows3; i++)
                {
                    oInputValueQuantity = oDlgParams.selectSingleNode("txtDiscountQuantity_R" + i.ToString());
                    oInputValue = oDlgParams.selectSingleNode("txtDiscount_R" + i.ToString());
                    if (oInputValueQuantity != null && oInputValue != null)
                    {
                        if (DataTypeFunctions.IsNumeric(oInputValueQuantity.text) && DataTypeFunctions.IsNumeric(oInputValue.text))
                        {
                            // The DiscountID is taken before the insert so that
                            // gbAddDiscountHistory can locate the new tier row afterwards.
                            lDiscountID = RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierDiscounts");
                            sStatement = "INSERT INTO tdProductSupplierDiscounts(DiscountID,SupplierID,ProductID,Quantity,Discount) VALUES( " +
                                lDiscountID.ToString() + "," + lSupplierID.ToString() + "," + lProductID.ToString() +
                                "," + DataTypeFunctions.Str(System.Convert.ToDouble(oInputValueQuantity.text)) + "," + DataTypeFunctions.Str(System.Convert.ToDouble(oInputValue.text)) + ")";
                            if (DataMethods2.glDBExecute(oClientInfo, sStatement) > 0)
                            {
                                gbAddDiscountHistory(oClientInfo, lDiscountID, null);
                            }
                        }
                    }
                }

                // The after event receives both IDs and the document. Its call result is ignored;
                // a handler instead sets Return to true to cancel, and Result to choose the
                // returned value. For example, Return true with Result true rolls everything back
                // yet reports true.
                var prodOB = new DynamicObject();
                prodOB.set_Prop("ProductID", lProductID);
                prodOB.set_Prop("SupplierID", lSupplierID);
                prodOB.set_Prop("Values", oDoc);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "BaseGeneral", "UpdateProductSupplier", "", prodOB);
                if (prodOB.get_bProp("Return", false))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return prodOB.get_bProp("Result", false);
                }
                // With no cancellation, the commit decides the result.
                return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }

            catch (System.Exception er)
            {
                // The exception is logged, the transaction rolled back, and the exception
                // rethrown, so no partial save is committed.
                oClientInfo.LogSysEvent("Error in gbUpdateProductSupplier: " + er.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw er;
            }
        }

        /// <summary>
        /// Copies the current pairing row from tdProductSuppliers into tdProductSupplierHistory
        /// with one INSERT…SELECT, stamped with the current user and a new history ID. It returns
        /// true only when exactly one row was inserted. If the pairing does not exist, the call
        /// returns false, but the history ID has already been drawn.
        /// </summary>
        public static bool gbAddHistory(ClientInfo oClientInfo, int lProductID, int lSupplierID, String sComment)
        {

            // The user name is bound as a query parameter, as are the keys, the new history ID and
            // any comment, so none of them is concatenated into the statement text.
            QueryParams oParameters = new QueryParams("User", oClientInfo.oClientProperties.sCurrentUser);
            oParameters.AddParamInt("ProductID", lProductID);
            oParameters.AddParamInt("SupplierID", lSupplierID);
            oParameters.AddParamInt("HistoryID", RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierHistory"));
            // The column list and the SELECT list below correspond by position. Adding a history
            // column means adding it to both in the same place.
            var sSql = new System.Text.StringBuilder("INSERT INTO tdProductSupplierHistory (ProductSupplierHistoryID,SupplierID,ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,UserName,Comment) ");

            sSql.Append(@"SELECT @HistoryID,@SupplierID,@ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,@User");
            // With no comment supplied, the Comment value is copied from the pairing row itself.
            // Otherwise the given text is bound as @Comment.
            if (string.IsNullOrEmpty(sComment))
            {
                sSql.Append(",Comment");
            }
            else
            {
                sSql.Append(",@Comment");
                oParameters.AddParamString("Comment", sComment);
            }
            sSql.Append(@" FROM tdProductSuppliers WHERE ProductID=@ProductID AND SupplierID=@SupplierID");

            // Exactly one inserted row counts as success. Zero rows, when the pairing is missing,
            // returns false.
            return DataMethods2.glDBExecutePQ(oClientInfo, sSql.ToString(), oParameters) == 1;
        }

        /// <summary>
        /// Records one price tier by joining tdProductSupplierPrices to its pairing row on supplier
        /// and product. The snapshot holds the tier's Price and Quantity plus the pairing's unit,
        /// decimals and currency, with Discount set to NULL. It must run after both rows exist, or
        /// nothing is inserted and false is returned.
        /// </summary>
        public static bool gbAddPriceHistory(ClientInfo oClientInfo, int lPriceID, string sComment)
        {
            QueryParams oParameters = new QueryParams("User", oClientInfo.oClientProperties.sCurrentUser);
            oParameters.AddParamInt("PriceID", lPriceID);
            oParameters.AddParamInt("HistoryID", RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierHistory"));
            var sSql = new System.Text.StringBuilder("INSERT INTO tdProductSupplierHistory (ProductSupplierHistoryID,SupplierID,ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,Quantity,UserName,Comment) ");
            // The tier's SupplierID, ProductID and Price are taken from psp, the price table,
            // while the other unqualified columns resolve through the join.
            sSql.Append(@"SELECT @HistoryID,psp.SupplierID,psp.ProductID,PurchaseUnit,psp.Price,PriceDecimals,CurrUnit,NULL,Quantity,@User");
            if (string.IsNullOrEmpty(sComment))
            {
                sSql.Append(",Comment");
            }
            else
            {
                sSql.Append(",@Comment");
                oParameters.AddParamString("Comment", sComment);
            }
            // The join finds at most one tier by its PriceID, so the count check below
            // distinguishes a single inserted snapshot from no match.
            sSql.Append(@" FROM tdProductSuppliers ps INNER JOIN tdProductSupplierPrices psp ON ps.SupplierID=psp.SupplierID AND ps.ProductID=psp.ProductID WHERE psp.PriceID=@PriceID");
            return DataMethods2.glDBExecutePQ(oClientInfo, sSql.ToString(), oParameters) == 1;
        }

        /// <summary>
        /// Records one discount tier the same way as gbAddPriceHistory, joining
        /// tdProductSupplierDiscounts to its pairing row. The snapshot keeps the tier's Discount
        /// and Quantity and sets Price to NULL.
        /// </summary>
        public static bool gbAddDiscountHistory(ClientInfo oClientInfo, int lDiscountID, String sComment)
        {
            QueryParams oParameters = new QueryParams("User", oClientInfo.oClientProperties.sCurrentUser);
            oParameters.AddParamInt("DiscountID", lDiscountID);
            oParameters.AddParamInt("HistoryID", RecordID.glGetNextRecordID(oClientInfo, "tdProductSupplierHistory"));
            var sSql = new System.Text.StringBuilder("INSERT INTO tdProductSupplierHistory (ProductSupplierHistoryID,SupplierID,ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,Quantity,UserName,Comment) ");
            // The supplier, product and discount come from psd, the discount table, while the
            // pairing row supplies the purchase unit, decimals and currency.
            sSql.Append(@"SELECT @HistoryID,psd.SupplierID,psd.ProductID,PurchaseUnit,NULL,PriceDecimals,CurrUnit,psd.Discount,Quantity,@User");
            if (string.IsNullOrEmpty(sComment))
            {
                sSql.Append(",Comment");
            }
            else
            {
                sSql.Append(",@Comment");
                oParameters.AddParamString("Comment", sComment);
            }
            sSql.Append(@" FROM tdProductSuppliers ps INNER JOIN tdProductSupplierDiscounts psd ON ps.SupplierID=psd.SupplierID AND ps.ProductID=psd.ProductID WHERE psd.DiscountID=@DiscountID");
            // A return of true means exactly one history row was inserted for the given
            // DiscountID.
            return DataMethods2.glDBExecutePQ(oClientInfo, sSql.ToString(), oParameters) == 1;
        }

    }
}
