/*
 * Saves the price and discount agreements that link products to customers, and copies their
 * current state into a history table. gbUpdateProductCustomers and gbUpdateCustomerProducts take a
 * form's values as XML and walk ten numbered rows. Inside one transaction they delete, insert or
 * update rows in tdProductCustomers, together with their base and quantity-tiered rows in
 * tdProductCustomerPrices and tdProductCustomerDiscounts. The two methods differ only in which
 * side of the link is fixed by the argument and which is read from each row; both raise an
 * after-event before committing, and roll back and rethrow on any exception. The three history
 * methods each run one parameterized INSERT ... SELECT into tdProductCustomerHistory and report
 * success only when exactly one row was written.
 */
using System;
using System.Text;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Base.General
{
  /// <summary>
  /// Holds only static methods and keeps no fields; all state lives in the database and in the
  /// transaction held by the ClientInfo's data connection.
  /// </summary>
  public class ProductCustomersT
  {
    /// <summary>
    /// Applies up to ten edited customer rows for one product. For each row index n, the XML root
    /// is searched for txtCustomerIDOrig_Rn (the customer shown when the form loaded) and
    /// txtCustomerID_Rn (the customer now entered). Comparing them picks one of three paths:
    /// replace the link, update it in place, or do nothing when both are 0. Returns the commit
    /// result, returns false for product 0 or unparsable XML, and rethrows any failure after
    /// rolling back.
    /// </summary>
    public static bool gbUpdateProductCustomers(ClientInfo oClientInfo, int lProductID, string sXmlValues)
    {
      try
      {
        // This check runs before the transaction begins, so returning here leaves nothing to roll
        // back.
        if (lProductID == 0)
          return false;
        XmlDocument xmlDocument = new XmlDocument();
        // A parse failure is logged and reported as false, also before the transaction starts.
        if (!xmlDocument.loadXML(sXmlValues))
        {
          oClientInfo.LogSysEvent("ProductCustomersT: error parsing Values: " + xmlDocument.parseError.reason);
          return false;
        }
        // Every delete, insert and update below, plus the after-event, runs in this transaction;
        // the catch block rolls it back.
        oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
        XmlNode documentElement = xmlDocument.documentElement;
        // Row indices are fixed at 0 to 9; a row whose nodes are absent resolves both IDs to 0 and
        // is skipped.
        for (int iRow = 0; iRow < 10; iRow++)
        {
          XmlNode oOrigNode = documentElement.selectSingleNode("txtCustomerIDOrig_R" + iRow.ToString());
          // A missing node counts as 0, meaning the row had no customer originally; present text
          // is converted with glCInt.
          int lOrigCustomerID = oOrigNode != null ? DataTypeFunctions.glCInt((object) oOrigNode.text) : 0;
          XmlNode oIdNode = documentElement.selectSingleNode("txtCustomerID_R" + iRow.ToString());
          int customerId = oIdNode != null ? DataTypeFunctions.glCInt((object) oIdNode.text) : 0;
          // Changed customer: orig 12 and current 15 for product 7 removes every row for customer
          // 12 and product 7, then builds a fresh link for customer 15. Orig 0 marks a newly added
          // row (insert only), and current 0 marks a cleared row (delete only).
          if (customerId != lOrigCustomerID)
          {
            if (lOrigCustomerID != 0)
            {
              // Child discount and price rows are deleted before the tdProductCustomers row. These
              // deletes have no Quantity or VariantID filter, so every tier and variant row of the
              // old link is removed.
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", "CustomerID=" + lOrigCustomerID.ToString() + " AND ProductID=" + lProductID.ToString());
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", "CustomerID=" + lOrigCustomerID.ToString() + " AND ProductID=" + lProductID.ToString());
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomers", "CustomerID=" + lOrigCustomerID.ToString() + " AND ProductID=" + lProductID.ToString());
            }
            if (customerId != 0)
            {
              // sFields and sValues grow in step, one column name and one value per optional node,
              // so they stay aligned for the INSERT built further down.
              string sFields = "CustomerID,ProductID";
              string sValues = customerId.ToString() + "," + lProductID.ToString();
              XmlNode oPriceNode = documentElement.selectSingleNode("txtPrice_R" + iRow.ToString());
              // The row-level price becomes the base price row with Quantity 0; a missing or
              // non-numeric value inserts no row. This row is written before the
              // tdProductCustomers row itself.
              if (oPriceNode != null && DataTypeFunctions.IsNumeric(oPriceNode.text))
              {
                // The price row's ID comes from RecordID.glGetNextRecordID for this table, and the
                // number is formatted with DataTypeFunctions.Str.
                string sSql = "INSERT INTO tdProductCustomerPrices(PriceID," + sFields + ",Quantity,Price) VALUES (" + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + sValues + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oPriceNode.text)) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSql);
              }
              // The row-level discount follows the same rule: numeric text gives a Quantity 0
              // discount row.
              XmlNode oDiscountNode = documentElement.selectSingleNode("txtDiscount_R" + iRow.ToString());
              if (oDiscountNode != null && DataTypeFunctions.IsNumeric(oDiscountNode.text))
              {
                string sSql = "INSERT INTO tdProductCustomerDiscounts(DiscountID," + sFields + ",Quantity,Discount) VALUES (" + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + sValues + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oDiscountNode.text)) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSql);
              }
              XmlNode oReferenceNode = documentElement.selectSingleNode("txtReferenceNumber_R" + iRow.ToString());
              // Only nodes that exist add a column, so absent fields are not named in the INSERT.
              // With a reference and a currency unit present, sFields becomes
              // CustomerID,ProductID,ReferenceNumber,CurrUnit, and sValues becomes 15,7 followed
              // by the two converted strings.
              if (oReferenceNode != null)
              {
                sFields += ",ReferenceNumber";
                sValues = sValues + "," + DataTools.gsStr2Sql(oReferenceNode.text);
              }
              XmlNode oCurrUnitNode = documentElement.selectSingleNode("cboCurrUnit_R" + iRow.ToString());
              if (oCurrUnitNode != null)
              {
                sFields += ",CurrUnit";
                sValues = sValues + "," + DataTools.gsStr2Sql(oCurrUnitNode.text);
              }
              // The detail values carry a nested DlgParams element; without it, only the columns
              // collected so far are inserted (the else branch).
              XmlNode oDetailNode = documentElement.selectSingleNode("txtXmlDetailValues_R" + iRow.ToString());
              XmlNode oDlgParams = oDetailNode == null ? (XmlNode) null : oDetailNode.selectSingleNode("DlgParams");
              if (oDlgParams != null)
              {
                XmlNode oName1Node = oDlgParams.selectSingleNode("txtName1");
                if (oName1Node != null)
                {
                  sFields += ",Name1";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oName1Node.text);
                }
                XmlNode oName2Node = oDlgParams.selectSingleNode("txtName2");
                if (oName2Node != null)
                {
                  sFields += ",Name2";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oName2Node.text);
                }
                XmlNode oPriceDecimalsNode = oDlgParams.selectSingleNode("cboPriceDecimals");
                if (oPriceDecimalsNode != null)
                {
                  sFields += ",PriceDecimals";
                  // PriceDecimals is written as an integer through glCInt, not as a converted
                  // string.
                  sValues = sValues + "," + DataTypeFunctions.glCInt((object) oPriceDecimalsNode.text).ToString();
                }
                XmlNode oPriceTextNode = oDlgParams.selectSingleNode("txtPriceText");
                if (oPriceTextNode != null)
                {
                  sFields += ",PriceText";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oPriceTextNode.text);
                }
                XmlNode oPriceDateNode = oDlgParams.selectSingleNode("txtPriceDate");
                // A price date is added only when gbDate accepts the text; otherwise the column is
                // left out.
                if (oPriceDateNode != null && DataTypeFunctions.gbDate(oPriceDateNode.text))
                {
                  sFields += ",PriceDate";
                  sValues = sValues + "," + DataTools.gsDate2Sql((object) oPriceDateNode.text);
                }
                XmlNode oDescriptionNode = oDlgParams.selectSingleNode("txtDescriptionText");
                if (oDescriptionNode != null)
                {
                  sFields += ",DescriptionText";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oDescriptionNode.text);
                }
                // The link row is inserted here, before the tier rows that share its CustomerID
                // and ProductID.
                string sInsertSql = "INSERT INTO tdProductCustomers(" + sFields + ") VALUES (" + sValues + ")";
                DataMethods2.glDBExecute(oClientInfo, sInsertSql);
                // Up to eight price tiers are read from the txtPriceQuantity_Rk / txtPrice_Rk
                // pairs inside DlgParams; both nodes must exist and be numeric. Unlike the update
                // path, this loop does not require the quantity to be above 0.
                for (int index1 = 0; index1 < 8; ++index1)
                {
                  XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtPriceQuantity_R" + index1.ToString());
                  XmlNode oValueNode = oDlgParams.selectSingleNode("txtPrice_R" + index1.ToString());
                  if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text))
                  {
                    string sSql = "INSERT INTO tdProductCustomerPrices(PriceID,CustomerID,ProductID,Quantity,Price) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + customerId.ToString() + "," + lProductID.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSql);
                  }
                }
                // Discount tiers follow the same eight-slot pattern, using txtDiscountQuantity_Rk
                // / txtDiscount_Rk.
                for (int index2 = 0; index2 < 8; ++index2)
                {
                  XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtDiscountQuantity_R" + index2.ToString());
                  XmlNode oValueNode = oDlgParams.selectSingleNode("txtDiscount_R" + index2.ToString());
                  if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text))
                  {
                    string sSql = "INSERT INTO tdProductCustomerDiscounts(DiscountID,CustomerID,ProductID,Quantity,Discount) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + customerId.ToString() + "," + lProductID.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSql);
                  }
                }
              }
              else
              {
                // With no dialog details, the link is inserted with only the key, reference number
                // and currency unit columns gathered above.
                string sInsertSql = "INSERT INTO tdProductCustomers(" + sFields + ") VALUES (" + sValues + ")";
                DataMethods2.glDBExecute(oClientInfo, sInsertSql);
              }
            }
          }
          else if (customerId != 0)
          {
            // Same customer as before, so the link is updated in place. The SET list starts with
            // ReferenceNumber, set to null when its node is absent, so the list always has at
            // least one assignment. CurrUnit is touched only when its node exists.
            string sql = "";
            // sWhere selects the link for this customer and product. It is reused for the link
            // update and, with extra Quantity and VariantID filters, for the price and discount
            // rows.
            string sWhere = "CustomerID=" + customerId.ToString() + " AND ProductID=" + lProductID.ToString();
            XmlNode oReferenceNode = documentElement.selectSingleNode("txtReferenceNumber_R" + iRow.ToString());
            sql = oReferenceNode == null ? sql + "ReferenceNumber=null" : sql + "ReferenceNumber=" + DataTools.gsStr2Sql(oReferenceNode.text);
            XmlNode oCurrUnitNode = documentElement.selectSingleNode("cboCurrUnit_R" + iRow.ToString());
            if (oCurrUnitNode != null)
              sql = sql + ",CurrUnit=" + DataTools.gsStr2Sql(oCurrUnitNode.text);
            XmlNode oDetailNode = documentElement.selectSingleNode("txtXmlDetailValues_R" + iRow.ToString());
            XmlNode oDlgParams = oDetailNode == null ? (XmlNode) null : oDetailNode.selectSingleNode("DlgParams");
            // With dialog details present, every detail column is rewritten. A missing node clears
            // Name1, Name2, PriceText, PriceDate and DescriptionText to null and resets
            // PriceDecimals to 2.
            if (oDlgParams != null)
            {
              XmlNode oName1Node = oDlgParams.selectSingleNode("txtName1");
              sql = oName1Node == null ? sql + ",Name1=null" : sql + ",Name1=" + DataTools.gsStr2Sql(oName1Node.text);
              XmlNode oName2Node = oDlgParams.selectSingleNode("txtName2");
              sql = oName2Node == null ? sql + ",Name2=null" : sql + ",Name2=" + DataTools.gsStr2Sql(oName2Node.text);
              XmlNode oPriceDecimalsNode = oDlgParams.selectSingleNode("cboPriceDecimals");
              sql = oPriceDecimalsNode == null ? sql + ",PriceDecimals=2" : sql + ",PriceDecimals=" + DataTypeFunctions.glCInt((object) oPriceDecimalsNode.text).ToString();
              XmlNode oPriceTextNode = oDlgParams.selectSingleNode("txtPriceText");
              sql = oPriceTextNode == null ? sql + ",PriceText=null" : sql + ",PriceText=" + DataTools.gsStr2Sql(oPriceTextNode.text);
              XmlNode oPriceDateNode = oDlgParams.selectSingleNode("txtPriceDate");
              // A date that gbDate rejects is treated like a missing one and clears PriceDate.
              sql = oPriceDateNode == null || !DataTypeFunctions.gbDate(oPriceDateNode.text) ? sql + ",PriceDate=null" : sql + ",PriceDate=" + DataTools.gsDate2Sql((object) oPriceDateNode.text);
              XmlNode oDescriptionNode = oDlgParams.selectSingleNode("txtDescriptionText");
              sql = oDescriptionNode == null ? sql + ",DescriptionText=null" : sql + ",DescriptionText=" + DataTools.gsStr2Sql(oDescriptionNode.text);
              if (Extensions.bIsNotNullOrEmpty(sql))
                DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomers", sql, sWhere);
              // Tier rows (Quantity>0) with VariantID 0 are deleted and rebuilt from the dialog.
              // The base row (Quantity 0) and rows with any other VariantID are kept.
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", sWhere + " AND Quantity>0  AND VariantID=0");
              for (int index3 = 0; index3 < 8; ++index3)
              {
                XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtPriceQuantity_R" + index3.ToString());
                XmlNode oValueNode = oDlgParams.selectSingleNode("txtPrice_R" + index3.ToString());
                // Here a tier needs a quantity above 0, so a zero quantity cannot add a second
                // base row. For example, quantity 10 with price 4.5 inserts a row with Quantity 10
                // and Price 4.5.
                if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text) && Convert.ToDouble(oQuantityNode.text) > 0.0)
                {
                  string sInsert = "INSERT INTO tdProductCustomerPrices(PriceID,CustomerID,ProductID,Quantity,Price) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + customerId.ToString() + "," + lProductID.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
              }
              // Discount tiers with VariantID 0 are replaced in the same delete-then-insert way.
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", sWhere + " AND Quantity>0  AND VariantID=0");
              for (int index = 0; index < 8; ++index)
              {
                XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtDiscountQuantity_R" + index.ToString());
                XmlNode oValueNode = oDlgParams.selectSingleNode("txtDiscount_R" + index.ToString());
                if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text) && Convert.ToDouble(oQuantityNode.text) > 0.0)
                {
                  string sInsert = "INSERT INTO tdProductCustomerDiscounts(DiscountID,CustomerID,ProductID,Quantity,Discount) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + customerId.ToString() + "," + lProductID.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
              }
            }
            else if (Extensions.bIsNotNullOrEmpty(sql))
              DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomers", sql, sWhere);
            // Base price row (Quantity 0, VariantID 0): a present, numeric node updates the
            // existing row, or inserts one when none exists. A present but non-numeric node leaves
            // it untouched, and an absent node deletes it.
            XmlNode oPriceNode = documentElement.selectSingleNode("txtPrice_R" + iRow.ToString());
            if (oPriceNode != null)
            {
              if (DataTypeFunctions.IsNumeric(oPriceNode.text))
              {
                // gbDBExists chooses between insert and update, so this step adds a base row only
                // when none matches.
                if (!DataMethods.gbDBExists(oClientInfo, "Price", "tdProductCustomerPrices", sWhere + " AND Quantity=0  AND VariantID=0"))
                {
                  string sInsert = "INSERT INTO tdProductCustomerPrices(PriceID,CustomerID,ProductID,Quantity,Price) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + customerId.ToString() + "," + lProductID.ToString() + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oPriceNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
                else
                  DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerPrices", "Price=" + DataTypeFunctions.Str(Convert.ToDouble(oPriceNode.text)), sWhere + " AND Quantity=0 AND VariantID=0");
              }
            }
            else
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", sWhere + " AND Quantity=0 AND VariantID=0");
            // The base discount follows the same three-way rule as the base price.
            XmlNode oDiscountNode = documentElement.selectSingleNode("txtDiscount_R" + iRow.ToString());
            if (oDiscountNode != null)
            {
              if (DataTypeFunctions.IsNumeric(oDiscountNode.text))
              {
                if (!DataMethods.gbDBExists(oClientInfo, "Discount", "tdProductCustomerDiscounts", sWhere + " AND Quantity=0 AND VariantID=0"))
                {
                  string sInsert = "INSERT INTO tdProductCustomerDiscounts(DiscountID,CustomerID,ProductID,Quantity,Discount) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + customerId.ToString() + "," + lProductID.ToString() + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oDiscountNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
                else
                  DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerDiscounts", "Discount=" + DataTypeFunctions.Str(Convert.ToDouble(oDiscountNode.text)), sWhere + " AND Quantity=0 AND VariantID=0");
              }
            }
            else
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", sWhere + " AND Quantity=0 AND VariantID=0");
          }
        }
        // After all rows, the product ID and the raw XML are passed to the UpdateProductCustomers
        // after-event, still inside the transaction.
        DynamicObject dynamicObject = new DynamicObject();
        dynamicObject.set_Prop("ProductID", (object) lProductID);
        dynamicObject.set_Prop("XmlValues", (object) sXmlValues);
        string sErrMessage = "";
        // A false result throws with the handler's message; the catch then rolls back all row
        // changes made above.
        if (!(SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProductCustomers", "UpdateProductCustomers", "", (object) dynamicObject, ref sErrMessage)))
          throw new Exception(sErrMessage);
        // Returns whatever the commit reports.
        return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
      }
      catch (Exception ex)
      {
        // Logs, rolls back, then rethrows so the caller still sees the failure.
        oClientInfo.LogSysEvent("Error in gbUpdateProductCustomers: " + ex.Message);
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        throw ex;
      }
    }

    /// <summary>
    /// Mirrors gbUpdateProductCustomers with the roles swapped: the customer is fixed, and each of
    /// the ten rows names a product through txtProductIDOrig_Rn and txtProductID_Rn. Row, dialog
    /// and tier handling, the after-event and the rollback otherwise follow the same steps.
    /// </summary>
    public static bool gbUpdateCustomerProducts(ClientInfo oClientInfo, int lCustomerID, string sXmlValues)
    {
      try
      {
        // Customer 0 returns false before any transaction is opened.
        if (lCustomerID == 0)
          return false;
        XmlDocument xmlDocument = new XmlDocument();
        if (!xmlDocument.loadXML(sXmlValues))
        {
          // A parse failure is logged and returns false without touching the database.
          oClientInfo.LogSysEvent("CustomProductsT: error parsing Values: " + xmlDocument.parseError.reason);
          return false;
        }
        // One transaction covers all ten rows and the event handler.
        oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
        XmlNode documentElement = xmlDocument.documentElement;
        for (int iRow = 0; iRow < 10; iRow++)
        {
          XmlNode oOrigNode = documentElement.selectSingleNode("txtProductIDOrig_R" + iRow.ToString());
          int lOrigProductID = oOrigNode != null ? DataTypeFunctions.glCInt((object) oOrigNode.text) : 0;
          XmlNode oIdNode = documentElement.selectSingleNode("txtProductID_R" + iRow.ToString());
          int productId = oIdNode != null ? DataTypeFunctions.glCInt((object) oIdNode.text) : 0;
          // Changed product: orig 30 and current 31 for customer 5 deletes all rows for customer 5
          // and product 30, then inserts a link for product 31. Orig 0 only inserts, and current 0
          // only deletes.
          if (productId != lOrigProductID)
          {
            if (lOrigProductID != 0)
            {
              // Deletes discounts, then prices, then the link row, with no Quantity or VariantID
              // filter.
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", "CustomerID=" + lCustomerID.ToString() + " AND ProductID=" + lOrigProductID.ToString());
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", "CustomerID=" + lCustomerID.ToString() + " AND ProductID=" + lOrigProductID.ToString());
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomers", "CustomerID=" + lCustomerID.ToString() + " AND ProductID=" + lOrigProductID.ToString());
            }
            if (productId != 0)
            {
              string sFields = "CustomerID,ProductID";
              string sValues = lCustomerID.ToString() + "," + productId.ToString();
              XmlNode oPriceNode = documentElement.selectSingleNode("txtPrice_R" + iRow.ToString());
              // A numeric row price becomes the Quantity 0 base price row, written before the link
              // row.
              if (oPriceNode != null && DataTypeFunctions.IsNumeric(oPriceNode.text))
              {
                string sSql = "INSERT INTO tdProductCustomerPrices(PriceID," + sFields + ",Quantity,Price) VALUES (" + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + sValues + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oPriceNode.text)) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSql);
              }
              XmlNode oDiscountNode = documentElement.selectSingleNode("txtDiscount_R" + iRow.ToString());
              // A numeric row discount becomes the Quantity 0 base discount row.
              if (oDiscountNode != null && DataTypeFunctions.IsNumeric(oDiscountNode.text))
              {
                string sSql = "INSERT INTO tdProductCustomerDiscounts(DiscountID," + sFields + ",Quantity,Discount) VALUES (" + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + sValues + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oDiscountNode.text)) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSql);
              }
              XmlNode oReferenceNode = documentElement.selectSingleNode("txtReferenceNumber_R" + iRow.ToString());
              // Optional columns are appended in pairs so that sFields and sValues stay aligned.
              if (oReferenceNode != null)
              {
                sFields += ",ReferenceNumber";
                sValues = sValues + "," + DataTools.gsStr2Sql(oReferenceNode.text);
              }
              XmlNode oCurrUnitNode = documentElement.selectSingleNode("cboCurrUnit_R" + iRow.ToString());
              if (oCurrUnitNode != null)
              {
                sFields += ",CurrUnit";
                sValues = sValues + "," + DataTools.gsStr2Sql(oCurrUnitNode.text);
              }
              XmlNode oDetailNode = documentElement.selectSingleNode("txtXmlDetailValues_R" + iRow.ToString());
              XmlNode oDlgParams = oDetailNode == null ? (XmlNode) null : oDetailNode.selectSingleNode("DlgParams");
              // Dialog details add the remaining columns and drive the tier inserts.
              if (oDlgParams != null)
              {
                XmlNode oName1Node = oDlgParams.selectSingleNode("txtName1");
                if (oName1Node != null)
                {
                  sFields += ",Name1";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oName1Node.text);
                }
                XmlNode oName2Node = oDlgParams.selectSingleNode("txtName2");
                if (oName2Node != null)
                {
                  sFields += ",Name2";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oName2Node.text);
                }
                XmlNode oPriceDecimalsNode = oDlgParams.selectSingleNode("cboPriceDecimals");
                if (oPriceDecimalsNode != null)
                {
                  sFields += ",PriceDecimals";
                  sValues = sValues + "," + DataTypeFunctions.glCInt((object) oPriceDecimalsNode.text).ToString();
                }
                XmlNode oPriceTextNode = oDlgParams.selectSingleNode("txtPriceText");
                if (oPriceTextNode != null)
                {
                  sFields += ",PriceText";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oPriceTextNode.text);
                }
                XmlNode oPriceDateNode = oDlgParams.selectSingleNode("txtPriceDate");
                if (oPriceDateNode != null && DataTypeFunctions.gbDate(oPriceDateNode.text))
                {
                  sFields += ",PriceDate";
                  sValues = sValues + "," + DataTools.gsDate2Sql((object) oPriceDateNode.text);
                }
                XmlNode oDescriptionNode = oDlgParams.selectSingleNode("txtDescriptionText");
                if (oDescriptionNode != null)
                {
                  sFields += ",DescriptionText";
                  sValues = sValues + "," + DataTools.gsStr2Sql(oDescriptionNode.text);
                }
                // Inserts the link row, then up to eight price tiers and eight discount tiers.
                string sInsertSql = "INSERT INTO tdProductCustomers(" + sFields + ") VALUES (" + sValues + ")";
                DataMethods2.glDBExecute(oClientInfo, sInsertSql);
                for (int index1 = 0; index1 < 8; ++index1)
                {
                  XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtPriceQuantity_R" + index1.ToString());
                  XmlNode oValueNode = oDlgParams.selectSingleNode("txtPrice_R" + index1.ToString());
                  // Tiers here need both nodes to be numeric, but not a positive quantity.
                  if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text))
                  {
                    string sSql = "INSERT INTO tdProductCustomerPrices(PriceID,CustomerID,ProductID,Quantity,Price) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + lCustomerID.ToString() + "," + productId.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSql);
                  }
                }
                for (int index2 = 0; index2 < 8; ++index2)
                {
                  XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtDiscountQuantity_R" + index2.ToString());
                  XmlNode oValueNode = oDlgParams.selectSingleNode("txtDiscount_R" + index2.ToString());
                  if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text))
                  {
                    string sSql = "INSERT INTO tdProductCustomerDiscounts(DiscountID,CustomerID,ProductID,Quantity,Discount) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + lCustomerID.ToString() + "," + productId.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSql);
                  }
                }
              }
              else
              {
                // Without details, only the key, reference number and currency unit are inserted.
                string sInsertSql = "INSERT INTO tdProductCustomers(" + sFields + ") VALUES (" + sValues + ")";
                DataMethods2.glDBExecute(oClientInfo, sInsertSql);
              }
            }
          }
          else if (productId != 0)
          {
            // Unchanged non-zero product: the link is updated in place. ReferenceNumber is cleared
            // when absent, and CurrUnit is set only when present.
            string sql = "";
            string sWhere = "CustomerID=" + lCustomerID.ToString() + " AND ProductID=" + productId.ToString();
            XmlNode oReferenceNode = documentElement.selectSingleNode("txtReferenceNumber_R" + iRow.ToString());
            sql = oReferenceNode == null ? sql + "ReferenceNumber=null" : sql + "ReferenceNumber=" + DataTools.gsStr2Sql(oReferenceNode.text);
            XmlNode oCurrUnitNode = documentElement.selectSingleNode("cboCurrUnit_R" + iRow.ToString());
            if (oCurrUnitNode != null)
              sql = sql + ",CurrUnit=" + DataTools.gsStr2Sql(oCurrUnitNode.text);
            XmlNode oDetailNode = documentElement.selectSingleNode("txtXmlDetailValues_R" + iRow.ToString());
            XmlNode oDlgParams = oDetailNode == null ? (XmlNode) null : oDetailNode.selectSingleNode("DlgParams");
            // Missing detail nodes reset their columns to null, and PriceDecimals to 2.
            if (oDlgParams != null)
            {
              XmlNode oName1Node = oDlgParams.selectSingleNode("txtName1");
              sql = oName1Node == null ? sql + ",Name1=null" : sql + ",Name1=" + DataTools.gsStr2Sql(oName1Node.text);
              XmlNode oName2Node = oDlgParams.selectSingleNode("txtName2");
              sql = oName2Node == null ? sql + ",Name2=null" : sql + ",Name2=" + DataTools.gsStr2Sql(oName2Node.text);
              XmlNode oPriceDecimalsNode = oDlgParams.selectSingleNode("cboPriceDecimals");
              sql = oPriceDecimalsNode == null ? sql + ",PriceDecimals=2" : sql + ",PriceDecimals=" + DataTypeFunctions.glCInt((object) oPriceDecimalsNode.text).ToString();
              XmlNode oPriceTextNode = oDlgParams.selectSingleNode("txtPriceText");
              sql = oPriceTextNode == null ? sql + ",PriceText=null" : sql + ",PriceText=" + DataTools.gsStr2Sql(oPriceTextNode.text);
              XmlNode oPriceDateNode = oDlgParams.selectSingleNode("txtPriceDate");
              sql = oPriceDateNode == null || !DataTypeFunctions.gbDate(oPriceDateNode.text) ? sql + ",PriceDate=null" : sql + ",PriceDate=" + DataTools.gsDate2Sql((object) oPriceDateNode.text);
              XmlNode oDescriptionNode = oDlgParams.selectSingleNode("txtDescriptionText");
              sql = oDescriptionNode == null ? sql + ",DescriptionText=null" : sql + ",DescriptionText=" + DataTools.gsStr2Sql(oDescriptionNode.text);
              if (Extensions.bIsNotNullOrEmpty(sql))
                DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomers", sql, sWhere);
              // Replaces the VariantID 0 tier rows; the base row and variant rows stay.
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", sWhere + " AND Quantity>0 AND VariantID=0");
              for (int index3 = 0; index3 < 8; ++index3)
              {
                XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtPriceQuantity_R" + index3.ToString());
                XmlNode oValueNode = oDlgParams.selectSingleNode("txtPrice_R" + index3.ToString());
                // Only quantities above 0 are re-inserted as tiers.
                if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text) && Convert.ToDouble(oQuantityNode.text) > 0.0)
                {
                  string sInsert = "INSERT INTO tdProductCustomerPrices(PriceID,CustomerID,ProductID,Quantity,Price) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + lCustomerID.ToString() + "," + productId.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
              }
              // Discount tiers are replaced the same way.
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", sWhere + " AND Quantity>0 AND VariantID=0");
              for (int index = 0; index < 8; ++index)
              {
                XmlNode oQuantityNode = oDlgParams.selectSingleNode("txtDiscountQuantity_R" + index.ToString());
                XmlNode oValueNode = oDlgParams.selectSingleNode("txtDiscount_R" + index.ToString());
                if (oQuantityNode != null && oValueNode != null && DataTypeFunctions.IsNumeric(oQuantityNode.text) && DataTypeFunctions.IsNumeric(oValueNode.text) && Convert.ToDouble(oQuantityNode.text) > 0.0)
                {
                  string sInsert = "INSERT INTO tdProductCustomerDiscounts(DiscountID,CustomerID,ProductID,Quantity,Discount) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + lCustomerID.ToString() + "," + productId.ToString() + "," + DataTypeFunctions.Str(Convert.ToDouble(oQuantityNode.text)) + "," + DataTypeFunctions.Str(Convert.ToDouble(oValueNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
              }
            }
            else if (Extensions.bIsNotNullOrEmpty(sql))
              DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomers", sql, sWhere);
            // Base price: upserted when numeric, untouched when non-numeric, and deleted when the
            // node is absent.
            XmlNode oPriceNode = documentElement.selectSingleNode("txtPrice_R" + iRow.ToString());
            if (oPriceNode != null)
            {
              if (DataTypeFunctions.IsNumeric(oPriceNode.text))
              {
                if (!DataMethods.gbDBExists(oClientInfo, "Price", "tdProductCustomerPrices", sWhere + " AND Quantity=0  AND VariantID=0"))
                {
                  string sInsert = "INSERT INTO tdProductCustomerPrices(PriceID,CustomerID,ProductID,Quantity,Price) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerPrices").ToString() + "," + lCustomerID.ToString() + "," + productId.ToString() + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oPriceNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
                else
                  DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerPrices", "Price=" + DataTypeFunctions.Str(Convert.ToDouble(oPriceNode.text)), sWhere + " AND Quantity=0  AND VariantID=0");
              }
            }
            else
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerPrices", sWhere + " AND Quantity=0  AND VariantID=0");
            // The base discount follows the same rule.
            XmlNode oDiscountNode = documentElement.selectSingleNode("txtDiscount_R" + iRow.ToString());
            if (oDiscountNode != null)
            {
              if (DataTypeFunctions.IsNumeric(oDiscountNode.text))
              {
                if (!DataMethods.gbDBExists(oClientInfo, "Discount", "tdProductCustomerDiscounts", sWhere + " AND Quantity=0  AND VariantID=0"))
                {
                  string sInsert = "INSERT INTO tdProductCustomerDiscounts(DiscountID,CustomerID,ProductID,Quantity,Discount) VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerDiscounts").ToString() + "," + lCustomerID.ToString() + "," + productId.ToString() + ",0," + DataTypeFunctions.Str(Convert.ToDouble(oDiscountNode.text)) + ")";
                  DataMethods2.glDBExecute(oClientInfo, sInsert);
                }
                else
                  DataMethods2.glDBUpdate(oClientInfo, "tdProductCustomerDiscounts", "Discount=" + DataTypeFunctions.Str(Convert.ToDouble(oDiscountNode.text)), sWhere + " AND Quantity=0  AND VariantID=0");
              }
            }
            else
              DataMethods2.glDBDelete(oClientInfo, "tdProductCustomerDiscounts", sWhere + " AND Quantity=0  AND VariantID=0");
          }
        }
        // Passes the customer ID and the raw XML to the UpdateCustomerProducts after-event; a
        // failure throws and rolls back.
        DynamicObject dynamicObject = new DynamicObject();
        dynamicObject.set_Prop("CustomerID", (object) lCustomerID);
        dynamicObject.set_Prop("XmlValues", (object) sXmlValues);
        string sErrMessage = "";
        if (!(SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProductCustomers", "UpdateCustomerProducts", "", (object) dynamicObject, ref sErrMessage)))
          throw new Exception(sErrMessage);
        // The commit result is the return value.
        return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
      }
      catch (Exception ex)
      {
        // Logs, rolls back and rethrows.
        oClientInfo.LogSysEvent("Error in gbUpdateCustomerProducts: " + ex.Message);
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        throw ex;
      }
    }

    /// <summary>
    /// Copies the current tdProductCustomers row for one product and customer into
    /// tdProductCustomerHistory, stamped with the current user and a comment. Returns true only
    /// when exactly one row was inserted, so it returns false when no such link exists. It opens no
    /// transaction of its own.
    /// </summary>
    public static bool gbAddHistory(
      ClientInfo oClientInfo,
      int lProductID,
      int lCustomerID,
      string sComment)
    {
      // Values are passed as query parameters, and the user name is taken from the client
      // properties.
      QueryParams oParams = new QueryParams("User", oClientInfo.oClientProperties.sCurrentUser);
      oParams.AddParamInt("ProductID", lProductID);
      oParams.AddParamInt("CustomerID", lCustomerID);
      // A history ID is requested from RecordID before the insert runs, even if the SELECT then
      // matches no row.
      oParams.AddParamInt("HistoryID", RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerHistory"));
      StringBuilder stringBuilder = new StringBuilder("INSERT INTO tdProductCustomerHistory (ProductCustomerHistoryID,CustomerID,ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,UserName,Comment) ");
      stringBuilder.Append("SELECT @HistoryID,@CustomerID,@ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,@User");
      // With a null or empty comment, the SELECT copies the link row's own Comment column instead,
      // so no Comment parameter is added.
      if (string.IsNullOrEmpty(sComment))
      {
        stringBuilder.Append(",Comment");
      }
      else
      {
        stringBuilder.Append(",@Comment");
        oParams.AddParamString("Comment", sComment);
      }
      // The WHERE clause reuses the ProductID and CustomerID parameters bound above.
      stringBuilder.Append(" FROM tdProductCustomers WHERE ProductID=@ProductID AND CustomerID=@CustomerID");
      // The result of glDBExecutePQ is compared with 1, the single history row expected.
      return DataMethods2.glDBExecutePQ(oClientInfo, stringBuilder.ToString(), oParams) == 1;
    }

    /// <summary>
    /// Records history for one price row. The price row is joined to its link row on CustomerID and
    /// ProductID, and the link's CustomerUnit is stored as PurchaseUnit. Discount is written as
    /// NULL, and the method returns true only when exactly one row is inserted.
    /// </summary>
    public static bool gbAddPriceHistory(
      ClientInfo oClientInfo,
      int lPriceID,
      string sComment)
    {
      QueryParams oParams = new QueryParams("User", oClientInfo.oClientProperties.sCurrentUser);
      oParams.AddParamInt("PriceID", lPriceID);
      oParams.AddParamInt("HistoryID", RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerHistory"));
      StringBuilder stringBuilder = new StringBuilder("INSERT INTO tdProductCustomerHistory (ProductCustomerHistoryID,CustomerID,ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,Quantity,UserName,Comment) ");
      // Unlike gbAddHistory, Quantity is included here, so the history row keeps the quantity of
      // the price row it came from.
      stringBuilder.Append("SELECT @HistoryID,psp.CustomerID,psp.ProductID,ps.CustomerUnit,psp.Price,PriceDecimals,CurrUnit,NULL,Quantity,@User");
      // With a null or empty comment, the existing Comment column from the joined rows is copied;
      // otherwise @Comment is bound.
      if (string.IsNullOrEmpty(sComment))
      {
        stringBuilder.Append(",Comment");
      }
      else
      {
        stringBuilder.Append(",@Comment");
        oParams.AddParamString("Comment", sComment);
      }
      // Because of the inner join, a price row whose link row is missing inserts nothing, and the
      // method returns false.
      stringBuilder.Append(" FROM tdProductCustomers ps INNER JOIN tdProductCustomerPrices psp ON ps.CustomerID=psp.CustomerID AND ps.ProductID=psp.ProductID WHERE psp.PriceID=@PriceID");
      return DataMethods2.glDBExecutePQ(oClientInfo, stringBuilder.ToString(), oParams) == 1;
    }

    /// <summary>
    /// Works like gbAddPriceHistory but for a discount row: the discount is copied and Price is
    /// written as NULL.
    /// </summary>
    public static bool gbAddDiscountHistory(
      ClientInfo oClientInfo,
      int lDiscountID,
      string sComment)
    {
      QueryParams oParams = new QueryParams("User", oClientInfo.oClientProperties.sCurrentUser);
      oParams.AddParamInt("DiscountID", lDiscountID);
      oParams.AddParamInt("HistoryID", RecordID.glGetNextRecordID(oClientInfo, "tdProductCustomerHistory"));
      StringBuilder stringBuilder = new StringBuilder("INSERT INTO tdProductCustomerHistory (ProductCustomerHistoryID,CustomerID,ProductID,PurchaseUnit,Price,PriceDecimals,CurrUnit,Discount,Quantity,UserName,Comment) ");
      // The discount row's Discount value and the link's CustomerUnit fill the history row,
      // alongside the selected Quantity.
      stringBuilder.Append("SELECT @HistoryID,psd.CustomerID,psd.ProductID,ps.CustomerUnit,NULL,PriceDecimals,CurrUnit,psd.Discount,Quantity,@User");
      // With a null or empty comment, the joined Comment column is copied; otherwise @Comment is
      // bound.
      if (string.IsNullOrEmpty(sComment))
      {
        stringBuilder.Append(",Comment");
      }
      else
      {
        stringBuilder.Append(",@Comment");
        oParams.AddParamString("Comment", sComment);
      }
      // Filters by DiscountID; with no matching joined row, 0 rows are inserted and the result is
      // false.
      stringBuilder.Append(" FROM tdProductCustomers ps INNER JOIN tdProductCustomerDiscounts psd ON ps.CustomerID=psd.CustomerID AND ps.ProductID=psd.ProductID WHERE psd.DiscountID=@DiscountID");
      return DataMethods2.glDBExecutePQ(oClientInfo, stringBuilder.ToString(), oParams) == 1;
    }
  }
}
