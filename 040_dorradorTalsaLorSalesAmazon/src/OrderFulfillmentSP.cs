/*
 * Builds the shipping-confirmation (order fulfillment) feed for non-FBA Amazon orders that have at
 * least one delivered position. moCreateContentXML selects the newest qualifying orders and reads
 * two tracking-number settings into instance fields. It then calls moCreateOrderMessage for each
 * order and appends every non-null result under the envelope, stamping LastSubmitDate.
 * moCreateOrderMessage can look up the latest outgoing-goods document among the sales order's
 * reference documents to add carrier and tracking data. It returns null to skip an order when
 * tracking numbers are mandatory but none is found. Failures for one order are logged and do not
 * stop the rest of the feed.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.DataMethods2;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.Sys.Data.Extensions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Main.Dictionary;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Amazon;
using dorrador.TalsaLor.Sales.Orders;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class OrderFulfillmentSP : FeedHelper
    {
        /// <summary>
        /// Versandbestätigungen mit dazugehöriger Parcel-Number übermitteln (nur falls relevantes Eigenschaftenfeld gesetzt ist).
        /// Dabei wird auch nach einem eventuell bestehenden Referenzbeleg gesucht, welcher die Parcel-Number hat. Ist in
        /// Zukunft ggf. noch erweiterbar, falls die Parcel-Numbers nicht in einem Kundenrechnungsbeleg mitgegeben werden.
        /// </summary>
        private bool mbWithParcelTrackingNumber = false;

        /// <summary>
        /// Versandbestätigungen mit dazugehöriger Parcel-Number übermitteln (nur falls relevantes Eigenschaftenfeld gesetzt ist).
        /// Dabei müssen aber alle Paketnummern gesetzt sein. Wenn nicht alle Belege eine Paketnummer haben, wird der
        /// Feed nicht übertragen.
        /// </summary>
        private bool mbOnlyParcelTrackingNumber = false;

        public OrderFulfillmentSP() : base() 
        {
            moFeedType = PublicEnums.FeedTypes.POST_ORDER_FULFILLMENT_DATA;
        }

        protected override XmlDocument moCreateContentXML(ClientInfo oClientInfo)
        {
            //Amazon API unterstützt max. 10000 Bestellungen pro Feed
            int lMaxOrderRecordsPerFeed = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");
            
            string filter = "(LastSubmitDate IS NULL OR LastSubmitDate>=ISNULL(ChangeDate,CreationDate))";
            filter = filter.AddClause("ActiveCallID IS NULL");
            filter = filter.AddClause("ISNULL(SalesOrderID,0)<>0");
            // An order qualifies only if at least one of its positions has a DeliveryDate.
            filter = filter.AddClause("EXISTS(SELECT * FROM tdAmazonOrderPos WHERE AmazonOrderID=tdAmazonOrders.AmazonOrderID AND DeliveryDate IS NOT NULL)");
            // Für FBA Aufträge gibt es eigenen Feed.
            filter = filter.AddClause("IsFBAOrder=0");

            //Amazon unterstützt keine Orders, die älter als 30 Tage sind
            filter = filter.AddClause($"CreationDate > {System.DateTime.Now.AddDays(-29).gs2Sql()}");

            string table = "tdAmazonOrders";

            // CreationDate is in the select list because a DISTINCT query can only be ordered by
            // selected columns. The DESC order fills the page with the newest orders first.
            Recordset rs = grsGetDBRecordsetPage(oClientInfo, 1, lMaxOrderRecordsPerFeed, "DISTINCT AmazonOrderID,CreationDate", table, filter, "", "CreationDate DESC", wfEnumDataSources.wfDataSourceClient);
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(gsTranslate(oClientInfo, "Es konnten keine Belege für die Versandbestätigung ermittelt werden"));
                return null;
            }

            // Both flags are set before the loop and stay on the instance, because
            // moCreateOrderMessage reads them for every order.
            mbWithParcelTrackingNumber = (Tools.glGetAmazonProperty(oClientInfo, "ShippingDataWithParcelTrackingNumber") != 0);
            mbOnlyParcelTrackingNumber = (Tools.glGetAmazonProperty(oClientInfo, "ShippingDataOnlyParcelTrackingNumber") != 0);

            XmlDocument oXml = moGetEnvelope(oClientInfo, "OrderFulfillment");
            XmlNode envelopeNode = oXml.selectSingleNode("//AmazonEnvelope");

            while (!rs.EOF)
            {
                // An exception while building or stamping one order is logged together with the
                // current oErrors text, and the loop moves on to the next order. In that case the
                // order is not stamped, unless the exception came from the stamp update itself.
                try
                {
                    XmlNode msgNode = moCreateOrderMessage(oClientInfo, oXml, rs["AmazonOrderID"].sValue);

                    //Wenn keine Daten erstellt werden konnten, dann weiter im Loop
                    if (msgNode == null)
                    {
                        rs.MoveNext();
                        // continue skips the MoveNext at the end of the loop, so the recordset
                        // still advances exactly once per order. The skipped order keeps its old
                        // LastSubmitDate.
                        continue;
                    }

                    envelopeNode.appendChild(msgNode);
                    glDBUpdate(oClientInfo, "tdAmazonOrders", "LastSubmitDate=" + System.DateTime.Now.gs2Sql(), "AmazonOrderID=" + rs["AmazonOrderID"].sValue.gs2Sql());
                }
                catch
                {
                    oClientInfo.LogSysEvent(gsTranslate(oClientInfo, $"Fehler beim Erstellen der Versandbestätigung für AmazonOrderID:{rs["AmazonOrderID"].sValue.gs2Sql()}"));
                    oClientInfo.LogSysEvent($"Amazon Versandbestätigung Fehlermeldung: {oClientInfo.oErrors.sErrText()}");
                }
                rs.MoveNext();
            }
            return oXml;
        }

        private XmlNode moCreateOrderMessage(ClientInfo oClientInfo, XmlDocument oXml, string sAmazonOrderID)
        {
            Recordset rsOrder;
            Recordset rsDelivery = new Recordset();

            rsOrder = grsGetDBRecordset(oClientInfo, "*", "tdAmazonOrders ao LEFT JOIN tdAmazonOrderPos aop ON ao.AmazonOrderID=aop.AmazonOrderID", "ao.AmazonOrderID=" + sAmazonOrderID.gs2Sql(), "", "", wfEnumDataSources.wfDataSourceClient);

            // Wenn Einstellung, dann soll die Tracking Nummer aus dem ersten Auftragsbeleg übernommen werden.
            // Wenn dort noch keine Nummer ist, dann sollen Belege aus der Belegreferenz herangezogen werden.
            // Zudem werden nur Warenausgänge geprüft.
            if (mbWithParcelTrackingNumber)
            {
                // The reference document IDs are inserted as-is into an IN list in the queries
                // below.
                string sReferenceOrderIDs = SalesOrderTools.gsGetAllReferenceOrders(oClientInfo, rsOrder["SalesOrderID"].lValue);

                // Only outgoing-goods order types (WarehouseStock = -1) are read, sorted by
                // BookingDate DESC so the current row is the latest booked document. In
                // only-tracking mode, documents without a ParcelTrackingNumber are filtered out as
                // well.
                if (mbOnlyParcelTrackingNumber)
                    rsDelivery = grsGetDBRecordset(oClientInfo, "*", "tdSalesOrders", $"OrderType IN (SELECT OrderType FROM tdSalesOrderTypes WHERE WarehouseStock=-1) AND OrderID IN ({sReferenceOrderIDs}) AND tdSalesOrders.ParcelTrackingNumber is not null", "", "BookingDate DESC");
                else
                    rsDelivery = grsGetDBRecordset(oClientInfo, "*", "tdSalesOrders", $"OrderType IN (SELECT OrderType FROM tdSalesOrderTypes WHERE WarehouseStock=-1) AND OrderID IN ({sReferenceOrderIDs})", "", "BookingDate DESC");

                // Event handlers receive the reference IDs, the Amazon order ID and the delivery
                // recordset. The recordset is read back afterwards, so a handler can replace it.
                DynamicObject oProp = new DynamicObject();
                oProp.set_Prop("sReferenceOrderIDs", sReferenceOrderIDs);
                oProp.set_Prop("sAmazonOrderID", sAmazonOrderID);
                oProp.set_Prop("rsDeliveryOrder", rsDelivery);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AmazonOrderFullfillment", "OrderFullfillmentFeed", "", oProp);
                rsDelivery = (Recordset)oProp.get_oProp("rsDeliveryOrder");
            }

            //Wenn Feldeinstellung auf nur Paketnummer wahr ist und keine gefunden werden konnte, dann null zurück geben, 
            //damit der Feed an Amazon nicht übertragen wird.
            if (rsDelivery.EOF && mbOnlyParcelTrackingNumber)
                return null;

            XmlNode messageNode = oXml.createElement("Message");
            XmlNode node = oXml.createElement("MessageID");
            // The message ID is reserved only after the skip check, so skipped orders use no ID.
            int messageID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol");
            node.text = messageID.ToString();
            messageNode.appendChild(node);

            moMessages.Add(messageID, new KeyValuePair<int, string>(rsOrder["SalesOrderID"].lValue, "SalesOrders"));

            XmlNode orderNode = oXml.createElement("OrderFulfillment");

            // Amazon order.
            node = oXml.createElement("AmazonOrderID");
            node.text = rsOrder["AmazonOrderID"].sValue;
            orderNode.appendChild(node);
            node = oXml.createElement("FulfillmentDate");
            // The date comes from the first joined row's DeliveryDate and is converted to UTC
            // before formatting.
            node.text = Tools.gsDateToAmazon(rsOrder["DeliveryDate"].dtValue.ToUniversalTime());
            orderNode.appendChild(node);

            // Only the first row of the delivery recordset, the latest booked document, supplies
            // tracking data.
            if (mbWithParcelTrackingNumber && !rsDelivery.EOF)
            {
                string sParcelTrackingNumber = rsDelivery["ParcelTrackingNumber"].sValue;
                string sShippingMethod = gsGetDBValue(oClientInfo, "ShipmentCondDesc", "tdShipmentConditions", $"ShipmentCondName={(rsDelivery["ShipmentCondition"].sValue).gs2Sql()}");
                string sAmazonCarrierCode = gsGetDBValue(oClientInfo, "AmazonCarrierCode", "tdShipmentConditions", $"ShipmentCondName={(rsDelivery["ShipmentCondition"].sValue).gs2Sql()}");

                // FulfillmentData is written only with a tracking number plus a shipment
                // description or an Amazon carrier code. Otherwise the message has no carrier
                // data.
                if (!string.IsNullOrEmpty(sParcelTrackingNumber) && (!string.IsNullOrEmpty(sShippingMethod) || !string.IsNullOrEmpty(sAmazonCarrierCode)))
                {
                    XmlNode fulFillmentDataNode = oXml.createElement("FulfillmentData");

                    if (sAmazonCarrierCode.bIsNotNullOrEmpty())
                    {
                        node = oXml.createElement("CarrierCode");
                        node.text = sAmazonCarrierCode;

                        // The comparison ignores case. With code "other" and description "Parcel
                        // X", node is replaced before it is appended, so only <CarrierName>Parcel
                        // X</CarrierName> is added and the CarrierCode element is never attached.
                        if (sAmazonCarrierCode.ToUpper() == "OTHER")
                        {
                            node = oXml.createElement("CarrierName");
                            node.text = sShippingMethod;
                        }
                    } 
                    else
                    {
                        // Without a carrier code, the shipment description is sent as CarrierName.
                        node = oXml.createElement("CarrierName");
                        node.text = sShippingMethod;
                    }
                    fulFillmentDataNode.appendChild(node);

                    // ShippingMethod always carries the description, which is empty when only a
                    // carrier code was found.
                    node = oXml.createElement("ShippingMethod");
                    node.text = sShippingMethod;
                    fulFillmentDataNode.appendChild(node);

                    node = oXml.createElement("ShipperTrackingNumber");
                    node.text = sParcelTrackingNumber;
                    fulFillmentDataNode.appendChild(node);

                    orderNode.appendChild(fulFillmentDataNode);
                }
            }
            
            while (!rsOrder.EOF)
            {
                XmlNode itemNode = oXml.createElement("Item");
                node = oXml.createElement("AmazonOrderItemCode");
                node.text = rsOrder["AmazonOrderItemCode"].sValue;
                itemNode.appendChild(node);

                node = oXml.createElement("MerchantFulfillmentItemID");
                // Items are identified by the delivery position ID rather than the sales order
                // position.
                node.text = rsOrder["DeliveryOrderPosID"].lValue.gsCStr();
                itemNode.appendChild(node);

                node = oXml.createElement("Quantity");
                // The quantity is looked up separately for each row from tdSalesOrderPos by the
                // delivery position ID and converted to an integer with glCInt.
                node.text = glCInt(DataMethods.gcGetDBValue(oClientInfo, "Quantity", "tdSalesOrderPos", "OrderPosID=" + rsOrder["DeliveryOrderPosID"].lValue.ToString())).gsCStr();
                itemNode.appendChild(node);

                orderNode.appendChild(itemNode);
                rsOrder.MoveNext();
            }

            messageNode.appendChild(orderNode);
            return messageNode;
        }
    }
}
