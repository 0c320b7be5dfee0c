/*
 * Builds an order-fulfillment feed for Amazon from local order data. The two count methods report
 * how many non-FBA orders exist and how many are due for submission. moCreateXmlDocument selects
 * due orders, wraps them in an AmazonEnvelope and asks moCreateOrderMessage for one Message per
 * order, optionally marking each order with the call ID or a submit date. The two tracking flags
 * are read from the Amazon properties at the start of moCreateXmlDocument and then steer
 * moCreateOrderMessage, so the message builder relies on that method running first.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Sales.Orders;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Klasse für die Übergabe der Lieferdaten an Amazon
    /// </summary>
    public class OrderFulfillment : AbstractSubmitFeed
    {
        //Konstanten
        private const string WEBSERVICE = "SubmitFeed";

        //Membervariablen
        private bool mbWithParcelTrackingNumber = false;
        /// <summary>
        /// Both flags are overwritten on every moCreateXmlDocument call. With-tracking adds carrier
        /// and tracking data from the linked delivery order. Only-tracking additionally drops
        /// orders whose delivery order has no tracking number.
        /// </summary>
        private bool mbOnlyParcelTrackingNumber = false;

        /// <summary>
        /// Feedtype für diese Klasse
        /// </summary>
        public override string FEEDTYPE
        {
            get
            {
                // Fixed feed type string sent with the submit call for this feed.
                return "_POST_ORDER_FULFILLMENT_DATA_";
            }
        }

        /// <summary>
        /// gibt die Anzahl aller Datensätze für den Feed zurück
        /// für einen Feed werden alle vorhandenen Datensätze gezählt, die der Bedingung folgen
        /// die Änderungsdaten spielen bei diesem Feed keine Rolle
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public override int glGetAllRecords(ClientInfo oClientInfo)
        {
            string sTables = "tdAmazonOrders";
            // Counts only orders created in the last 60 days, while moCreateXmlDocument selects
            // orders from the last 90 days.
            string sClause = "CreationDate>=" + DataTools.gsDate2Sql(DateTime.Now.AddDays(-60));
            sClause = DataTools.gsClauseAnd(sClause, "IsFBAOrder=0");
            return DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// gibt die Anzahl der zu aktualisierenden Datensätze für eine Feed zurück
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public override int glGetRecordsToUpdate(ClientInfo oClientInfo)
        {
            string sTables = "tdAmazonOrders";
            // Same selection as moCreateXmlDocument without its 90-day limit, so this count can be
            // larger than what one call actually sends.
            string sClause = "(LastSubmitDate IS NULL OR LastSubmitDate>=ISNULL(ChangeDate,CreationDate))";
            // Orders still carrying an ActiveCallID belong to a call that is in progress and are
            // not counted.
            sClause = DataTools.gsClauseAnd(sClause, "ActiveCallID IS NULL");
            sClause = DataTools.gsClauseAnd(sClause, "ISNULL(SalesOrderID,0)<>0");
            // An order counts only when at least one of its positions has a delivery date.
            sClause = DataTools.gsClauseAnd(sClause, "EXISTS(SELECT * FROM tdAmazonOrderPos WHERE AmazonOrderID=tdAmazonOrders.AmazonOrderID AND DeliveryDate IS NOT NULL)");
            sClause = DataTools.gsClauseAnd(sClause, "IsFBAOrder=0");
            return DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// erstellt das XmlDocument für den Requestbody für eine Webservice-Anfrage 
        /// unter Verwendung der Daten des aktuellen ClientInfo-Objektes
        /// </summary>
        /// <param name="oClientInfo">ClientInfo-Objekt mit den Informationen des Benutzers</param>
        /// <param name="lNewCallID">ID des aktuellen Feed-Calls</param>
        /// <param name="bWithActiveEntry">gibt an, ob nur die mit dem letzten Call versendeten Datensätze berücksichtigt werden sollen</param>
        /// <param name="bFlagAsUpdated">gibt an, ob die mit dem letzten Call versendeten Datensätze als aktualisiert markiert werden sollen</param>
        /// <returns>XmlDocument</returns>
        protected override XmlDocument moCreateXmlDocument(ClientInfo oClientInfo, int lNewCallID, bool bWithActiveEntry = true, bool bFlagAsUpdated = false)
        {
            XmlDocument oXml = new XmlDocument();
            Recordset rs;
            XmlNode oNode;
            string sXml;

            // A property value of 0 means off, and any other value means on.
            mbWithParcelTrackingNumber = Tools.glGetAmazonProperty(oClientInfo, "ShippingDataWithParcelTrackingNumber") != 0;
            mbOnlyParcelTrackingNumber = Tools.glGetAmazonProperty(oClientInfo, "ShippingDataOnlyParcelTrackingNumber") != 0;

            //SQLClause anlegen
            string sClause = "(LastSubmitDate IS NULL OR LastSubmitDate>=ISNULL(ChangeDate,CreationDate))";
            // Excludes orders already tagged by an earlier call. The ActiveCallID update further
            // down is what makes an order drop out of later selections.
            sClause = DataTools.gsClauseAnd(sClause, "ActiveCallID IS NULL");
            // Orders without a linked sales order are skipped, because moCreateOrderMessage needs
            // SalesOrderID to find the delivery orders.
            sClause = DataTools.gsClauseAnd(sClause, "ISNULL(SalesOrderID,0)<>0");
            //der früheste Termin sollte auf jeden Fall erfasst sein, alle anderen sind dann aber optional
            sClause = DataTools.gsClauseAnd(sClause, "EXISTS(SELECT * FROM tdAmazonOrderPos WHERE AmazonOrderID=tdAmazonOrders.AmazonOrderID AND DeliveryDate IS NOT NULL)");
            sClause = DataTools.gsClauseAnd(sClause, "IsFBAOrder=0");
            // Limits the feed to orders created in the last 90 days.
            sClause = DataTools.gsClauseAnd(sClause, "CreationDate > " + DateTime.Now.AddDays(-90).gs2Sql());
            //Tabellen, die bei der Recordsetabfrage benötigt werden
            string sTables = "tdAmazonOrders";

            //Recordset holen - Begrenzt auf die Anzahl der möglichen Datensätze, die in einem Call versendet werden dürfen
            rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lMaxRecordCount, "DISTINCT AmazonOrderID,CreationDate", sTables, sClause, "", "CreationDate DESC",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            //einen EOF zurückgegeben: ohne die Daten brauchen wir gar nicht anfangen
            if (rs.EOF)
            {
                // An empty selection is reported as an error and the method returns null instead
                // of an empty envelope.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnten keine Belege für ein Amazon Update ermittelt werden"));
                return null;
            }

            sXml = "<?xml version=\"1.0\" ?><AmazonEnvelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"amzn-envelope.xsd\"></AmazonEnvelope>";
            oXml.loadXML(sXml);
            //Header anfügen
            oNode = Tools.goCreateXMLHeader(oClientInfo, oXml, MarketplaceID);
            // Header and MessageType are appended before the loop, so they come before every
            // Message element in the envelope.
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oNode);
            //MessageType anlegen
            oNode = oXml.createElement("MessageType");
            oNode.text = "OrderFulfillment";
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oNode);

            // Each row is one distinct AmazonOrderID from the first page, at most lMaxRecordCount
            // rows, with the newest CreationDate first.
            while (!rs.EOF)
            {
                try
                {
                    oNode = moCreateOrderMessage(oClientInfo, oXml, rs.get_Item("AmazonOrderID").sValue);
                    // A null message means only-tracking mode found no delivery order. The order
                    // is neither tagged nor flagged, so it stays eligible for a later call.
                    if (oNode == null)
                    {
                        rs.MoveNext();
                        continue;
                    }
                    oXml.selectSingleNode("//AmazonEnvelope").appendChild(oNode);
                    //das Feld ActiveCallID in der tdAmazonOrders wird mit der aktuellen callID versehen
                    if (bWithActiveEntry)
                    {
                        // Setting ActiveCallID removes the order from the "ActiveCallID IS NULL"
                        // selection in both this method and glGetRecordsToUpdate.
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "ActiveCallID=" + lNewCallID, "AmazonOrderID=" + DataTools.gsStr2Sql(rs.get_Item("AmazonOrderID").sValue));
                    }
                    if (bFlagAsUpdated)
                    {
                        // Sets LastSubmitDate to the current time for the order.
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "LastSubmitDate=" + DataTools.gsDateTime2Sql(DateTime.Now), "AmazonOrderID=" + DataTools.gsStr2Sql(rs.get_Item("AmazonOrderID").sValue));
                    }
                }
                catch
                {
                    // A failure on one order is logged and the loop moves on. Database updates
                    // that come after the failing step are not made for that order.
                    oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Versandbestätigung für AmazonOrderID:" + DataTools.gsStr2Sql(rs.get_Item("AmazonOrderID").sValue)));
                    oClientInfo.LogSysEvent("Amazon Versandbestätigung Fehlermeldung: " + oClientInfo.oErrors.sErrText());
                }
                rs.MoveNext();
            }

            // The document can hold no Message elements if every order was skipped or failed.
            return oXml;
        }

        /// <summary>
        /// erzeugt für die übergebene Bestellnummer das Message-Xml
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oXml"></param>
        /// <param name="sAmazonOrderID"></param>
        /// <returns></returns>
        private XmlNode moCreateOrderMessage(ClientInfo oClientInfo, XmlDocument oXml, string sAmazonOrderID)
        {
            XmlNode oNode, oFulfillmentNode, oSubNode, oItem, oTrackingInformationNode;
            Recordset rsOrders;
            int lDeliveryMessageID;
            Recordset rsDeliveryOrder = new Recordset();

            // The LEFT JOIN returns one row per order position. Order-level columns repeat on each
            // row, so the first row supplies the order data and the loop below supplies the items.
            rsOrders = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonOrders ao LEFT JOIN tdAmazonOrderPos aop ON ao.AmazonOrderID=aop.AmazonOrderID",
                "ao.AmazonOrderID=" + DataTools.gsStr2Sql(sAmazonOrderID), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (mbWithParcelTrackingNumber)
            {
                // The returned value is inserted directly into an SQL IN list below.
                string sReferenceOrderIDs = SalesOrderTools.gsGetAllReferenceOrders(oClientInfo, rsOrders.get_Item("SalesOrderID").lValue);
                // Only sales orders whose order type has WarehouseStock=-1 are taken. Sorting by
                // BookingDate descending makes the newest one the current row.
                if (!mbOnlyParcelTrackingNumber)
                    rsDeliveryOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrders", "OrderType IN (SELECT OrderType FROM tdSalesOrderTypes WHERE WarehouseStock=-1) AND OrderID IN (" + sReferenceOrderIDs + ")", "", "BookingDate DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else
                {
                    // Only-tracking mode also requires a ParcelTrackingNumber on the delivery
                    // order.
                    rsDeliveryOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrders", "OrderType IN (SELECT OrderType FROM tdSalesOrderTypes WHERE WarehouseStock=-1) AND OrderID IN (" + sReferenceOrderIDs + ") AND tdSalesOrders.ParcelTrackingNumber is not null", "", "BookingDate DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                dorrador.Sys.Tools.DynamicObject sendParameter = new dorrador.Sys.Tools.DynamicObject();
                sendParameter.set_Prop("sReferenceOrderIDs", sReferenceOrderIDs);
                sendParameter.set_Prop("sAmazonOrderID", sAmazonOrderID);
                sendParameter.set_Prop("rsDeliveryOrder", rsDeliveryOrder);

                // The before-event receives the reference IDs, the Amazon order ID and the
                // delivery recordset. A handler can swap in a different recordset, which is read
                // back on the next line.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AmazonOrderFullfillment", "OrderFullfillmentFeed", "", sendParameter);

                rsDeliveryOrder = (Recordset)sendParameter.get_oProp("rsDeliveryOrder", null);
            }

            // In only-tracking mode an order with no delivery order gets no message, and the
            // caller skips it.
            if (rsDeliveryOrder.EOF && mbOnlyParcelTrackingNumber)
            {
                return null;
            }

            //Message-Knoten anlegen
            oNode = oXml.createElement("Message");
            // The MessageID comes from the next record ID of the MWS message protocol table, so it
            // changes with every message built.
            lDeliveryMessageID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol");
            oSubNode = oXml.createElement("MessageID");
            oSubNode.text = DataTypeFunctions.gsCStr(lDeliveryMessageID);
            oNode.appendChild(oSubNode);
            oFulfillmentNode = oXml.createElement("OrderFulfillment");
            oSubNode = oXml.createElement("AmazonOrderID");
            oSubNode.text = rsOrders.get_Item("AmazonOrderID").sValue;
            oFulfillmentNode.appendChild(oSubNode);
            oSubNode = oXml.createElement("FulfillmentDate");
            // The fulfillment date is the DeliveryDate of the first joined row, converted to UTC
            // and formatted for Amazon.
            oSubNode.text = Tools.gsDateToAmazon(rsOrders.get_Item("DeliveryDate").dtValue.ToUniversalTime());
            oFulfillmentNode.appendChild(oSubNode);
            // Tracking data comes only from the first, newest delivery order.
            if (mbWithParcelTrackingNumber && !rsDeliveryOrder.EOF)
            {
                string sShipmentCondDesignation, sTrackingKey, sAmazonCarrierCode;
                sTrackingKey = rsDeliveryOrder.get_Item("ParcelTrackingNumber").sValue;
                sShipmentCondDesignation = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCondDesc", "tdShipmentConditions", "ShipmentCondName=" + Sys.Data.Extensions.gs2Sql(rsDeliveryOrder.get_Item("ShipmentCondition").sValue), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sAmazonCarrierCode = DataMethods.gsGetDBValue(oClientInfo, "AmazonCarrierCode", "tdShipmentConditions", "ShipmentCondName=" + Sys.Data.Extensions.gs2Sql(rsDeliveryOrder.get_Item("ShipmentCondition").sValue), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // FulfillmentData is written only when a tracking number exists and either a
                // shipment description or a carrier code exists.
                if (!string.IsNullOrEmpty(sTrackingKey) && (!string.IsNullOrEmpty(sShipmentCondDesignation) || !string.IsNullOrEmpty(sAmazonCarrierCode)))
                {
                    oTrackingInformationNode = oXml.createElement("FulfillmentData");
                    // A carrier code alone yields only CarrierCode. Code "OTHER" in any letter
                    // case, with description "Express", yields CarrierCode OTHER followed by
                    // CarrierName Express.
                    if (sAmazonCarrierCode.bIsNotNullOrEmpty())
                    {
                        oSubNode = oXml.createElement("CarrierCode");
                        oSubNode.text = sAmazonCarrierCode;

                        if (sAmazonCarrierCode.ToUpper() == "OTHER")
                        {
                            oTrackingInformationNode.appendChild(oSubNode);
                            oSubNode = oXml.createElement("CarrierName");
                            oSubNode.text = sShipmentCondDesignation;
                        }
                    }
                    else
                    {
                        // Without a carrier code, the shipment description is sent as the carrier
                        // name.
                        oSubNode = oXml.createElement("CarrierName");
                        oSubNode.text = sShipmentCondDesignation;
                    }
                    oTrackingInformationNode.appendChild(oSubNode);

                    oSubNode = oXml.createElement("ShippingMethod");
                    // ShippingMethod always takes the description, which can be empty when only a
                    // carrier code was found.
                    oSubNode.text = sShipmentCondDesignation;
                    oTrackingInformationNode.appendChild(oSubNode);

                    oSubNode = oXml.createElement("ShipperTrackingNumber");
                    oSubNode.text = sTrackingKey;
                    oTrackingInformationNode.appendChild(oSubNode);
                    oFulfillmentNode.appendChild(oTrackingInformationNode);
                }
            }
            // Builds one Item per joined position row.
            while (!rsOrders.EOF)
            {
                oItem = oXml.createElement("Item");
                //Items füllen
                oSubNode = oXml.createElement("AmazonOrderItemCode");
                oSubNode.text = rsOrders.get_Item("AmazonOrderItemCode").sValue;
                oItem.appendChild(oSubNode);
                oSubNode = oXml.createElement("MerchantFulfillmentItemID");
                // The delivery order position ID is sent as the merchant fulfillment item ID.
                oSubNode.text = DataTypeFunctions.gsCStr(rsOrders.get_Item("DeliveryOrderPosID").lValue);
                oItem.appendChild(oSubNode);
                oSubNode = oXml.createElement("Quantity");
                // Quantity is read from the sales order position with that ID, with 0 as the
                // fallback, and sent as an integer. A position with quantity 3.0 is sent as "3".
                oSubNode.text = DataTypeFunctions.gsCStr(DataTypeFunctions.glCInt(DataMethods.gcGetDBValue(oClientInfo, "Quantity", "tdSalesOrderPos", "OrderPosID=" + rsOrders.get_Item("DeliveryOrderPosID").lValue, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient)));
                oItem.appendChild(oSubNode);
                //das Item-Element im OrderFulfillment-Element hinzufügen
                oFulfillmentNode.appendChild(oItem);

                //Recordsetnavigation
                rsOrders.MoveNext();
            }

            // The OrderFulfillment node is attached only after all items are added, and the caller
            // appends the finished Message to the envelope.
            oNode.appendChild(oFulfillmentNode);
            return oNode;
        }
    }
}
