/*
 * Records the delivery position on the Amazon order position when a sales order is saved. OnAfter
 * runs only for databases that pass the edition check. It also requires that sParams converts to
 * true and that the order's type has a negative WarehouseStock in tdSalesOrderTypes. It then links
 * each qualifying position to its Amazon order item and stamps the Amazon order's ChangeDate.
 * OnBefore and OnInfo do nothing.
 */
using dorrador.Sys.Main;
using System;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

//Fülle goods issue auf dem Auftrag im Amazonmodell
namespace dorrador.TalsaLor.Sales.Amazon
{
    public class EventSaveSalesOrders : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            if (!Editions.gbCheckDBEditions(oClientInfo, "WWS1024"))
            {
                bError = false;
                return;
            }

            // oParam must be a SalesOrder; any other object type makes this cast throw an
            // InvalidCastException.
            SalesOrder oOrderObj = (SalesOrder)oParam;

            if (DataTypeFunctions.gbCBool(sParams) && DataMethods.gbDBExists(oClientInfo, "*", "tdSalesOrderTypes", "WarehouseStock<0 AND OrderType=" + oOrderObj.oMember.get_lProp("OrderType", 0).ToString(), wfEnumDataSources.wfDataSourceClient))
            {
                foreach (SalesOrderPos oOrderPosObj in oOrderObj.Positions)
                {
                    // Only positions with PosType 1 or 2 are considered; a position without
                    // PosType reads as 0 and is skipped.
                    if (oOrderPosObj.oMember.get_lProp("PosType", 0) == 1 || oOrderPosObj.oMember.get_lProp("PosType", 0) == 2)
                    {
                        // This is the Amazon item code of the tdAmazonOrderPos row that refers to
                        // this position's MainPosID; it is empty when no such row exists.
                        string sAmazonOrderItemCode = DataMethods.gsGetDBValue(oClientInfo, "AmazonOrderItemCode", "tdAmazonOrderPos", "SalesMainPosID=" + oOrderPosObj.oMember.get_lProp("MainPosID", 0).ToString(), "", wfEnumDataSources.wfDataSourceClient);
                        if (!string.IsNullOrEmpty(sAmazonOrderItemCode))
                        {
                            // The first save that reaches this point wins: once any row with this
                            // item code has a DeliveryOrderPosID, later saves leave the delivery
                            // date and position unchanged.
                            if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonOrderPos", "DeliveryOrderPosID IS NOT NULL AND AmazonOrderItemCode=" + DataTools.gsStr2Sql(sAmazonOrderItemCode), wfEnumDataSources.wfDataSourceClient))
                            {
                                string sFieldListValues = "DeliveryDate=$1,DeliveryOrderPosID=$2";
                                sFieldListValues = StringFunctions.Replace(sFieldListValues, "$1", DataTools.gsDateTime2Sql(DateTime.Now), true);
                                // The OrderPosID of this sales order position becomes the delivery
                                // reference; a missing property yields 0.
                                sFieldListValues = StringFunctions.Replace(sFieldListValues, "$2", oOrderPosObj.oMember.get_lProp("OrderPosID", 0), true);

                                //AmazonOrderPos aktualisieren
                                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrderPos", sFieldListValues, "AmazonOrderItemCode=" + DataTools.gsStr2Sql(sAmazonOrderItemCode));

                                //Update-Date im AmazonOrder-Table aktualisieren
                                string sAmazonOrderID = DataMethods.gsGetDBValue(oClientInfo, "AmazonOrderID", "tdAmazonOrderPos", "AmazonOrderItemCode=" + DataTools.gsStr2Sql(sAmazonOrderItemCode), "", wfEnumDataSources.wfDataSourceClient);
                                // The order ID is read back through the item code so that the
                                // matching tdAmazonOrders row gets a new ChangeDate.
                                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "ChangeDate="+DataTools.gsDateTime2Sql(DateTime.Now), "AmazonOrderID=" + DataTools.gsStr2Sql(sAmazonOrderID));
                                
                            }
                        }
                    }
                }
            }
            // bError is cleared on every path that completes; sMsg is left untouched.
            bError = false;
        }

        /// <summary>
        /// bCancel is never changed, so this handler cannot block the save.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
           
        }
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {           
        }
    }
}
