/*
 * Synchronises the products assigned to one project, and their price and discount rows, with
 * values posted as an XML form. The single method parses the XML and opens a transaction on the
 * client's data connection. It then walks a fixed set of grid rows, comparing each row's original
 * product ID with its current one. That comparison decides whether to delete the old product's
 * rows, insert a new product with its base and quantity-scale prices and discounts, or update the
 * existing product in place. The transaction is committed at the end, or rolled back, logged and
 * rethrown on any exception.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;

namespace dorrador.TalsaLor.Base.General
{
    /// <summary>
    /// Holds only a static method, so it carries no state between calls.
    /// </summary>
    public class ProductProjectsT
    {

        /// <summary>
        /// Returns false without touching the database when the project ID is zero or the XML does
        /// not parse; otherwise returns whatever the commit reports. Child elements of the root are
        /// looked up by control name plus a row suffix such as _R0.
        /// </summary>
        public static bool gbUpdateProjectProducts(ClientInfo oClientInfo, int lProjectID, string sXmlValues)
        {
            try
            {
                // A zero project ID is rejected before parsing, so nothing is logged and no
                // transaction is opened.
                if (lProjectID == 0)
                    return false;

                XmlDocument oXmlDocument; XmlNode oXmlNode, oXmlChildNode, oXmlValueNode, oXmlDetailValues;

                int lProduct, lProductOrig;

                // Grid rows are read with suffixes _R0 to _R9; any elements with higher suffixes
                // are ignored.
                int lRows = 10;
                // Each DlgParams detail block is read for quantity lines _R0 to _R7, separately
                // for prices and for discounts.
                int lDetailRows = 8;

                oXmlDocument = new XmlDocument();
                // Parsing fails before the transaction begins, so this early return needs no
                // rollback; the parser's reason is written to the system log.
                if (!oXmlDocument.loadXML(sXmlValues))
                {
                    oClientInfo.LogSysEvent("ProjectProductsT: error parsing Values: " + oXmlDocument.parseError.reason);
                    return false;
                }

                // From here on, every path ends either in the commit at the end or in the catch
                // block's rollback, so all deletes, inserts and updates below succeed or fail
                // together.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                oXmlNode = oXmlDocument.documentElement;
                for (int lRow = 0; lRow <= lRows - 1; lRow++)
                {
                    // A missing original-ID element counts as 0, meaning the row held no product
                    // when the form was loaded. For example, a new row posting only
                    // txtProductID_R3=42 gives original 0 and product 42, so only the insert
                    // branch runs.
                    oXmlChildNode = oXmlNode.selectSingleNode("txtProductIDOrig_R" + lRow.ToString());
                    if (oXmlChildNode == null)
                        lProductOrig = 0;
                    else
                        lProductOrig = DataTypeFunctions.glCInt(oXmlChildNode.text);

                    // A missing or emptied current-ID element also counts as 0, which with a
                    // non-zero original means the product was removed from the row.
                    oXmlChildNode = oXmlNode.selectSingleNode("txtProductID_R" + lRow.ToString());
                    if (oXmlChildNode == null)
                        lProduct = 0;
                    else
                        lProduct = DataTypeFunctions.glCInt(oXmlChildNode.text);

                    // Three cases follow: the ID changed (drop the old product, add the new one),
                    // the ID is the same and non-zero (update in place), or both are zero (nothing
                    // happens). For example, original 5 and current 7 deletes every row for
                    // product 5 and then inserts product 7.
                    if (lProduct != lProductOrig)
                    {
                        if (lProductOrig != 0)
                        {
                            // The price and discount rows for the old product are removed before
                            // its tdProductProjects row. All three deletes match on project and
                            // original product only, so every quantity and variant row goes.
                            DataMethods2.glDBDelete(oClientInfo, "tdProductProjectDiscounts", "ProjectID=" + lProjectID.ToString() + " AND ProductID=" + lProductOrig.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdProductProjectPrices", "ProjectID=" + lProjectID.ToString() + " AND ProductID=" + lProductOrig.ToString());
                            DataMethods2.glDBDelete(oClientInfo, "tdProductProjects", "ProjectID=" + lProjectID.ToString() + " AND ProductID=" + lProductOrig.ToString());
                        }

                        if (lProduct != 0)
                        {
                            // The column list and value list are built side by side, so each
                            // optional column appended below must append its value in the same
                            // step.
                            string sInsFields, sInsValues, sCur;
                            sInsFields = "ProjectID,ProductID";
                            sInsValues = lProjectID.ToString() + "," + lProduct.ToString();

                            // The row's base price becomes a tdProductProjectPrices record with
                            // Quantity 0. Text that IsNumeric rejects is skipped silently, leaving
                            // the product without a base price.
                            oXmlChildNode = oXmlNode.selectSingleNode("txtPrice_R" + lRow.ToString());
                            if (oXmlChildNode != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oXmlChildNode.text))
                                {
                                    // Each price record gets its key from
                                    // RecordID.glGetNextRecordID for that table, fetched once per
                                    // insert.
                                    sCur = "INSERT INTO tdProductProjectPrices(PriceID," + sInsFields + ",Quantity,Price) VALUES (" +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectPrices").ToString() + "," + sInsValues + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + ")";
                                    DataMethods2.glDBExecute(oClientInfo, sCur);
                                }
                            }

                            // The base discount follows the same pattern as the base price, stored
                            // with Quantity 0 in tdProductProjectDiscounts.
                            oXmlChildNode = oXmlNode.selectSingleNode("txtDiscount_R" + lRow.ToString());
                            if (oXmlChildNode != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oXmlChildNode.text))
                                {
                                    sCur = "INSERT INTO tdProductProjectDiscounts(DiscountID," + sInsFields + ",Quantity,Discount) VALUES (" +
                                                RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectDiscounts").ToString() + "," + sInsValues + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + ")";
                                    DataMethods2.glDBExecute(oClientInfo, sCur);
                                }
                            }

                            oXmlChildNode = oXmlNode.selectSingleNode("txtReferenceNumber_R" + lRow.ToString());
                            if (oXmlChildNode != null)
                            {
                                // ReferenceNumber and CurrUnit are included only when their
                                // elements exist; otherwise the column is left out of the INSERT
                                // entirely.
                                sInsFields = sInsFields + ",ReferenceNumber";
                                sInsValues = sInsValues + "," + DataTools.gsStr2Sql(oXmlChildNode.text);
                            }

                            oXmlChildNode = oXmlNode.selectSingleNode("cboCurrUnit_R" + lRow.ToString());
                            if (oXmlChildNode != null)
                            {
                                sInsFields = sInsFields + ",CurrUnit";
                                sInsValues = sInsValues + "," + DataTools.gsStr2Sql(oXmlChildNode.text);
                            }

                            // The detail values travel as a nested element per row, and only its
                            // DlgParams child is used. If either level is missing, the simpler
                            // insert in the else branch runs.
                            oXmlDetailValues = oXmlNode.selectSingleNode("txtXmlDetailValues_R" + lRow.ToString());
                            if (oXmlDetailValues != null)
                                oXmlDetailValues = oXmlDetailValues.selectSingleNode("DlgParams");

                            if (oXmlDetailValues != null)
                            {
                                oXmlChildNode = oXmlDetailValues.selectSingleNode("txtName1");
                                if (oXmlChildNode != null)
                                {
                                    sInsFields = sInsFields + ",Name1";
                                    sInsValues = sInsValues + "," + DataTools.gsStr2Sql(oXmlChildNode.text);
                                }
                                oXmlChildNode = oXmlDetailValues.selectSingleNode("txtName2");
                                if (oXmlChildNode != null)
                                {
                                    sInsFields = sInsFields + ",Name2";
                                    sInsValues = sInsValues + "," + DataTools.gsStr2Sql(oXmlChildNode.text);
                                }

                                oXmlChildNode = oXmlDetailValues.selectSingleNode("cboPriceDecimals");
                                if (oXmlChildNode != null)
                                {
                                    sInsFields = sInsFields + ",PriceDecimals";
                                    // PriceDecimals is converted to an integer by glCInt and
                                    // written unquoted, unlike the text columns, which go through
                                    // gsStr2Sql.
                                    sInsValues = sInsValues + "," + DataTypeFunctions.glCInt(oXmlChildNode.text).ToString();
                                }

                                // In this branch the product row is inserted after its base price
                                // and discount rows but before the quantity-scale rows.
                                sCur = "INSERT INTO tdProductProjects(" + sInsFields + ") VALUES (" + sInsValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sCur);

                                // A detail price line is inserted only when both its quantity and
                                // price elements exist and both pass IsNumeric. Unlike the update
                                // path below, a quantity of zero is not excluded here.
                                for (int lDetailRow = 0; lDetailRow <= lDetailRows - 1; lDetailRow++)
                                {
                                    oXmlChildNode = oXmlDetailValues.selectSingleNode("txtPriceQuantity_R" + lDetailRow.ToString());
                                    oXmlValueNode = oXmlDetailValues.selectSingleNode("txtPrice_R" + lDetailRow.ToString());
                                    if (oXmlChildNode != null && oXmlValueNode != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oXmlChildNode.text) && DataTypeFunctions.IsNumeric(oXmlValueNode.text))
                                        {
                                            sCur = "INSERT INTO tdProductProjectPrices(PriceID,ProjectID,ProductID,Quantity,Price) VALUES( " +
                                                        RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectPrices").ToString() + "," + lProjectID.ToString() + "," + lProduct.ToString() +
                                                        "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlValueNode.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sCur);
                                        }
                                    }
                                }

                                // Discount scale lines follow the same rules as price lines, using
                                // the txtDiscountQuantity and txtDiscount element pairs.
                                for (int lDetailRow = 0; lDetailRow <= lDetailRows - 1; lDetailRow++)
                                {
                                    oXmlChildNode = oXmlDetailValues.selectSingleNode("txtDiscountQuantity_R" + lDetailRow.ToString());
                                    oXmlValueNode = oXmlDetailValues.selectSingleNode("txtDiscount_R" + lDetailRow.ToString());
                                    if (oXmlChildNode != null && oXmlValueNode != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oXmlChildNode.text) && DataTypeFunctions.IsNumeric(oXmlValueNode.text))
                                        {
                                            sCur = "INSERT INTO tdProductProjectDiscounts(DiscountID,ProjectID,ProductID,Quantity,Discount) VALUES( " +
                                                        RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectDiscounts").ToString() + "," + lProjectID.ToString() + "," + lProduct.ToString() +
                                                        "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlValueNode.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sCur);
                                        }
                                    }
                                }

                            }
                            else // no product dialog details
                            {
                                // Without detail values, the product row holds only the IDs plus
                                // any ReferenceNumber and CurrUnit found on the grid row.
                                sCur = "INSERT INTO tdProductProjects(" + sInsFields + ") VALUES (" + sInsValues + ")";
                                DataMethods2.glDBExecute(oClientInfo, sCur);
                            }
                        }  // if product exists on new row
                    }
                    else
                    {
                        // The product is unchanged and non-zero, so its existing rows are updated
                        // rather than recreated.
                        if (lProduct != 0)
                        {
                            //Update existing row
                            string sUpdFields, sUpdWhere, sCur;
                            sUpdFields = "";
                            // This filter selects the one product under this project. Later
                            // deletes and upserts extend it with Quantity and VariantID conditions
                            // to target specific price or discount rows.
                            sUpdWhere = "ProjectID=" + lProjectID.ToString() + " AND ProductID=" + lProduct.ToString();

                            oXmlChildNode = oXmlNode.selectSingleNode("txtReferenceNumber_R" + lRow.ToString());
                            // A missing reference number clears the column to null. This
                            // assignment always runs first, so every later fragment can safely
                            // begin with a comma.
                            if (oXmlChildNode != null)
                                sUpdFields = sUpdFields + "ReferenceNumber=" + DataTools.gsStr2Sql(oXmlChildNode.text);
                            else
                                sUpdFields = sUpdFields + "ReferenceNumber=null";

                            oXmlChildNode = oXmlNode.selectSingleNode("cboCurrUnit_R" + lRow.ToString());
                            // Unlike ReferenceNumber, a missing CurrUnit element leaves the stored
                            // currency unit unchanged.
                            if (oXmlChildNode != null)
                                sUpdFields = sUpdFields + ",CurrUnit=" + DataTools.gsStr2Sql(oXmlChildNode.text);

                            // When the row has no DlgParams block, names, decimals and
                            // quantity-scale rows are left as they are, and only ReferenceNumber
                            // and CurrUnit are updated.
                            oXmlDetailValues = oXmlNode.selectSingleNode("txtXmlDetailValues_R" + lRow.ToString());
                            if (oXmlDetailValues != null)
                                oXmlDetailValues = oXmlDetailValues.selectSingleNode("DlgParams");

                            if (oXmlDetailValues != null)
                            {
                                oXmlChildNode = oXmlDetailValues.selectSingleNode("txtName1");
                                if (oXmlChildNode != null)
                                    sUpdFields = sUpdFields + ",Name1=" + DataTools.gsStr2Sql(oXmlChildNode.text);
                                else
                                    sUpdFields = sUpdFields + ",Name1=null";

                                oXmlChildNode = oXmlDetailValues.selectSingleNode("txtName2");
                                if (oXmlChildNode != null)
                                    sUpdFields = sUpdFields + ",Name2=" + DataTools.gsStr2Sql(oXmlChildNode.text);
                                else
                                    sUpdFields = sUpdFields + ",Name2=null";

                                oXmlChildNode = oXmlDetailValues.selectSingleNode("cboPriceDecimals");
                                // A missing cboPriceDecimals element resets PriceDecimals to 2
                                // instead of keeping the stored value.
                                if (oXmlChildNode != null)
                                    sUpdFields = sUpdFields + ",PriceDecimals=" + DataTypeFunctions.glCInt(oXmlChildNode.text).ToString();
                                else
                                    sUpdFields = sUpdFields + ",PriceDecimals=2";

                                // Because ReferenceNumber is always appended, sUpdFields is never
                                // empty at this point and the update always runs.
                                if (sUpdFields.bIsNotNullOrEmpty())
                                    DataMethods2.glDBUpdate(oClientInfo, "tdProductProjects", sUpdFields, sUpdWhere);

                                DataMethods2.glDBDelete(oClientInfo, "tdProductProjectPrices", sUpdWhere + " AND Quantity>0 AND VariantID=0");
                                for (int lDetailRow = 0; lDetailRow <= lDetailRows - 1; lDetailRow++)
                                {
                                    oXmlChildNode = oXmlDetailValues.selectSingleNode("txtPriceQuantity_R" + lDetailRow.ToString());
                                    oXmlValueNode = oXmlDetailValues.selectSingleNode("txtPrice_R" + lDetailRow.ToString());
                                    if (oXmlChildNode != null && oXmlValueNode != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oXmlChildNode.text) && DataTypeFunctions.IsNumeric(oXmlValueNode.text) && Convert.ToDouble(oXmlChildNode.text) > 0)
                                        {
                                            sCur = "INSERT INTO tdProductProjectPrices(PriceID,ProjectID,ProductID,Quantity,Price) VALUES( " +
                                                        RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectPrices").ToString() + "," + lProjectID.ToString() + "," + lProduct.ToString() +
                                                        "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlValueNode.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sCur);
                                        }
                                    }
                                }

                                // Discount scale rows are replaced with the same
                                // delete-then-reinsert rule as prices, leaving the base discount
                                // and variant rows alone.
                                DataMethods2.glDBDelete(oClientInfo, "tdProductProjectDiscounts", sUpdWhere + " AND Quantity>0 AND VariantID=0");
                                for (int lDetailRow = 0; lDetailRow <= lDetailRows - 1; lDetailRow++)
                                {
                                    oXmlChildNode = oXmlDetailValues.selectSingleNode("txtDiscountQuantity_R" + lDetailRow.ToString());
                                    oXmlValueNode = oXmlDetailValues.selectSingleNode("txtDiscount_R" + lDetailRow.ToString());
                                    if (oXmlChildNode != null && oXmlValueNode != null)
                                    {
                                        if (DataTypeFunctions.IsNumeric(oXmlChildNode.text) && DataTypeFunctions.IsNumeric(oXmlValueNode.text) && Convert.ToDouble(oXmlChildNode.text) > 0)
                                        {
                                            sCur = "INSERT INTO tdProductProjectDiscounts(DiscountID,ProjectID,ProductID,Quantity,Discount) VALUES( " +
                                                        RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectDiscounts").ToString() + "," + lProjectID.ToString() + "," + lProduct.ToString() +
                                                        "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oXmlValueNode.text)) + ")";
                                            DataMethods2.glDBExecute(oClientInfo, sCur);
                                        }
                                    }
                                }
                            }
                            else if (sUpdFields.bIsNotNullOrEmpty())
                                DataMethods2.glDBUpdate(oClientInfo, "tdProductProjects", sUpdFields, sUpdWhere);

                            // Three cases apply to the base price. A numeric value is upserted
                            // into the Quantity 0, VariantID 0 row. A present but non-numeric
                            // value leaves that row untouched. An absent element deletes the row.
                            // For example, posting 12.5 updates the existing base row or creates
                            // one if none exists.
                            oXmlChildNode = oXmlNode.selectSingleNode("txtPrice_R" + lRow.ToString());
                            if (oXmlChildNode != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oXmlChildNode.text))
                                {
                                    // The existence check decides between insert and update, so at
                                    // most one base price row is created per call for this
                                    // product.
                                    if (!DataMethods.gbDBExists(oClientInfo, "Price", "tdProductProjectPrices", sUpdWhere + " AND Quantity=0  AND VariantID=0"))
                                    {
                                        sCur = "INSERT INTO tdProductProjectPrices(PriceID,ProjectID,ProductID,Quantity,Price) VALUES( " +
                                                    RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectPrices").ToString() + "," + lProjectID.ToString() + "," + lProduct.ToString() +
                                                    ",0," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sCur);
                                    }
                                    else
                                        DataMethods2.glDBUpdate(oClientInfo, "tdProductProjectPrices", "Price=" + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)), sUpdWhere + " AND Quantity=0  AND VariantID=0");
                                }
                            }
                            else
                                DataMethods2.glDBDelete(oClientInfo, "tdProductProjectPrices", sUpdWhere + " AND Quantity=0  AND VariantID=0");

                            // The base discount uses the same three cases as the base price:
                            // numeric upserts, non-numeric leaves it untouched, absent deletes.
                            oXmlChildNode = oXmlNode.selectSingleNode("txtDiscount_R" + lRow.ToString());
                            if (oXmlChildNode != null)
                            {
                                if (DataTypeFunctions.IsNumeric(oXmlChildNode.text))
                                {
                                    if (!DataMethods.gbDBExists(oClientInfo, "Discount", "tdProductProjectDiscounts", sUpdWhere + " AND Quantity=0  AND VariantID=0"))
                                    {
                                        sCur = "INSERT INTO tdProductProjectDiscounts(DiscountID,ProjectID,ProductID,Quantity,Discount) VALUES( " +
                                                    RecordID.glGetNextRecordID(oClientInfo, "tdProductProjectDiscounts").ToString() + "," + lProjectID.ToString() + "," + lProduct.ToString() +
                                                    ",0," + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)) + ")";
                                        DataMethods2.glDBExecute(oClientInfo, sCur);
                                    }
                                    else
                                        DataMethods2.glDBUpdate(oClientInfo, "tdProductProjectDiscounts", "Discount=" + DataTypeFunctions.Str(Convert.ToDouble(oXmlChildNode.text)), sUpdWhere + " AND Quantity=0  AND VariantID=0");
                                }
                            }
                            else
                                DataMethods2.glDBDelete(oClientInfo, "tdProductProjectDiscounts", sUpdWhere + " AND Quantity=0  AND VariantID=0");
                        }
                    }
                }

                // The method's result is the commit's result, so a failed commit surfaces to the
                // caller as false rather than as an exception.
                return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent("Error in gbUpdateProjectProducts: " + e.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw e;
            }
        }  // gbUpdateProjectProducts
    }
}
