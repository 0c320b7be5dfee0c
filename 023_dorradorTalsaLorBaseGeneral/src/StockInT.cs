/*
 * Applies stock postings from an XML form payload to tdProducts inside one transaction.
 * gbUpdateProductStock reads up to ten rows of product ID, quantity and valuation. For each row
 * with a nonzero ID and quantity it calls mbUpdateProductStock, which adds the quantity to Stock
 * and adjusts ValuationPrice. Any exception rolls the transaction back and is rethrown.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Base.General
{
    public class StockInT
    {

        public static bool gbUpdateProductStock(ClientInfo oClientInfo, string sXmlValues)
        {
            try
            {
                int iStep = 0;
                int lProductID = 0;
                decimal cStockIn = 0;
                decimal cValuation = 0;
                XmlDocument getoXmlValues = new XmlDocument();

                // A parse failure returns false before any transaction is opened.
                if (!getoXmlValues.loadXML(sXmlValues))
                {
                    oClientInfo.LogSysEvent("StockInT: error parsing Values: " + getoXmlValues.parseError.reason);
                    return false;
                }

                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // Rows are read from elements suffixed _R0 to _R9, so at most ten products are
                // posted per call.
                for (iStep = 0; iStep <= 9; iStep++)
                {
                    lProductID = 0;
                    cStockIn = 0;
                    cValuation = 0;

                    // Each field has its own try, so a field that cannot be read stays 0. If that
                    // field is the ID or the quantity, the row is skipped.
                    try
                    {
                        lProductID = DataTypeFunctions.glCInt(getoXmlValues.documentElement.selectSingleNode("txtProductID_R" + iStep.ToString()).text);
                    }
                    catch { };

                    try
                    {
                        cStockIn = DataTypeFunctions.gcCCur(getoXmlValues.documentElement.selectSingleNode("txtStockIn_R" + iStep.ToString()).text);
                    }
                    catch { };

                    try
                    {
                        cValuation = DataTypeFunctions.gcCCur(getoXmlValues.documentElement.selectSingleNode("txtValuation_R" + iStep.ToString()).text);
                    }
                    catch { };

                    // The per-row result is ignored, so a product that is not found does not stop
                    // the commit.
                    if (lProductID != 0 && cStockIn != 0)
                        mbUpdateProductStock(oClientInfo, lProductID, cStockIn, cValuation);
                }

                return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception exc)
            {
                oClientInfo.LogSysEvent("Error in gbUpdateProductStock: " + exc.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                throw exc;
            }
        }

        private static bool mbUpdateProductStock(ClientInfo oClientInfo, int lProductID, decimal cQuantity, decimal cValuation)
        {
            string sSaveString;
            Recordset orsTmp;

            try
            {
                orsTmp = DataMethods.grsGetDBRecordset(oClientInfo, "Stock,ValuationPrice", "tdProducts", "ProductID=" + lProductID.ToString(), "", "",
                                             PublicEnums.wfEnumDataSources.wfDataSourceCache);

                if (orsTmp.EOF) return false;

                // For a negative quantity the posted valuation is replaced by the product's
                // current ValuationPrice, or by 0 when that is null.
                if (cQuantity < 0)
                {
                    if (!DataTypeFunctions.IsDBNull(orsTmp.get_Fields("ValuationPrice").Value))
                        cValuation = orsTmp.get_Fields("ValuationPrice").cValue;
                    else
                        cValuation = 0;
                }

                // The branch is chosen from the cached Stock value, but the SQL uses the row's
                // values at update time. With no positive stock, or when the posting brings stock
                // to exactly zero, the price is overwritten. Otherwise a weighted average is
                // stored, for example stock 10 at 5 plus 10 at 8 gives (50 + 80) / 20 = 6.5.
                if (orsTmp.get_Fields("Stock").cValue <= 0)
                    sSaveString = "Stock = Stock + " + cQuantity.Str() + ", ValuationPrice=" + cValuation.Str();
                else if (orsTmp.get_Fields("Stock").cValue + cQuantity == 0)
                    sSaveString = "Stock = Stock + " + cQuantity.Str() + ", ValuationPrice=" + cValuation.Str();
                else
                    sSaveString = "Stock = Stock + " + cQuantity.Str() + ", ValuationPrice= ( ValuationPrice * Stock + " + (cValuation * cQuantity).Str() + " ) /( Stock + " + cQuantity.Str() + " )";

                // Returns true when the update call reports a nonzero result.
                return DataMethods2.glDBUpdate(oClientInfo, "tdProducts", sSaveString, "Productid=" + lProductID.ToString()) != 0;
            }
            catch (Exception exc)
            {
                oClientInfo.LogSysEvent("Error in glCopyCustomerTemplate: " + exc.Message);
                throw exc;
            }
        }
    }
}
