/*
 * Builds the order-acknowledgement feed. moCreateContentXML selects a page of distinct Amazon
 * order IDs that have a linked sales order and no active call. For each ID it calls
 * moCreateOrderMessage, appends the returned Message under the AmazonEnvelope node and stamps the
 * order's LastSubmitDate with the current time. moCreateOrderMessage reads the order joined to its
 * positions and reserves a message ID. It records that ID against the sales order in moMessages
 * and writes one Item per joined row.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.DataMethods2;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.Sys.Data.Extensions;
using dorrador.Sys.Tools;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Main.Dictionary;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Amazon;
using static dorrador.TalsaLor.Sales.Amazon.SalesAmazonTools;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class OrderAcknowledgementSP : FeedHelper
    {
        public OrderAcknowledgementSP() : base()
        {
            moFeedType = PublicEnums.FeedTypes.POST_ORDER_ACKNOWLEDGEMENT_DATA;
        }

        protected override XmlDocument moCreateContentXML(ClientInfo oClientInfo)
        {
            //Amazon API unterstützt max. 10000 Bestellungen pro Feed
            int lMaxOrderRecordsPerFeed = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");
            string filter = "(LastSubmitDate IS NULL OR LastSubmitDate>=ISNULL(ChangeDate,CreationDate))";
            filter = filter.AddClause("ActiveCallID IS NULL");
            filter = filter.AddClause("ISNULL(SalesOrderID,0)<>0");
            // Only orders whose linked sales order has an order type with StateOutput above zero
            // qualify.
            filter = filter.AddClause("EXISTS(SELECT * FROM tdSalesOrders so INNER JOIN tdSalesOrderTypes sot ON so.OrderType=sot.OrderType WHERE sot.StateOutput>0 AND so.OrderID=tdAmazonOrders.SalesOrderID)");
            string table = "tdAmazonOrders";

            // Takes page 1 only, sized by the property value, so any further orders wait for a
            // later run.
            Recordset rs = grsGetDBRecordsetPage(oClientInfo, 1, lMaxOrderRecordsPerFeed, "DISTINCT AmazonOrderID", table, filter, "", "", wfEnumDataSources.wfDataSourceClient);
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(gsTranslate(oClientInfo, "Es konnten keine Belege für die Belegbestätigung ermittelt werden"));
                // An empty selection is reported through oErrors, and null is returned instead of
                // an envelope with no messages.
                return null;
            }

            XmlDocument oXml = moGetEnvelope(oClientInfo, "OrderAcknowledgement");
            XmlNode envelopeNode = oXml.selectSingleNode("//AmazonEnvelope");

            while (!rs.EOF)
            {
                XmlNode msgNode = moCreateOrderMessage(oClientInfo, oXml, rs["AmazonOrderID"].sValue);

                // A null message drops the whole feed, but orders already stamped in earlier
                // iterations keep their new LastSubmitDate.
                if (msgNode == null)
                    return null;

                envelopeNode.appendChild(msgNode);
                // The stamp is written right after the message is appended, so it is written once
                // per order in the document.
                glDBUpdate(oClientInfo, "tdAmazonOrders", "LastSubmitDate=" + System.DateTime.Now.gs2Sql(), "AmazonOrderID=" + rs["AmazonOrderID"].sValue.gs2Sql());
                rs.MoveNext();
            }
            return oXml;
        }

        private XmlNode moCreateOrderMessage(ClientInfo oClientInfo, XmlDocument oXml, string sAmazonOrderID)
        {
            // The LEFT JOIN gives at least one row even for an order without positions, so header
            // values come from the first row. In that case the loop below still emits one Item
            // with empty position values.
            Recordset rsOrder = grsGetDBRecordset(oClientInfo, "*", "tdAmazonOrders ao LEFT JOIN tdAmazonOrderPos aop ON ao.AmazonOrderID=aop.AmazonOrderID", "ao.AmazonOrderID=" + sAmazonOrderID.gs2Sql(), "", "", wfEnumDataSources.wfDataSourceClient);

            XmlNode messageNode = oXml.createElement("Message");
            XmlNode node = oXml.createElement("MessageID");
            // Each message takes a new record ID from tdAmazonMWSMessageProtocol; the same number
            // is the MessageID and the moMessages key.
            int messageID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol");
            node.text = messageID.ToString();
            messageNode.appendChild(node);

            moMessages.Add(messageID, new KeyValuePair<int, string>(rsOrder["SalesOrderID"].lValue, "SalesOrders"));

            XmlNode orderNode = oXml.createElement("OrderAcknowledgement");

            node = oXml.createElement("AmazonOrderID");
            node.text = rsOrder["AmazonOrderID"].sValue;
            orderNode.appendChild(node);

            node = oXml.createElement("MerchantOrderID");
            node.text = rsOrder["SalesOrderID"].sValue;
            orderNode.appendChild(node);

            node = oXml.createElement("StatusCode");
            // The selection filter already excludes orders with SalesOrderID 0, so orders coming
            // from moCreateContentXML always get Success here.
            if (rsOrder["SalesOrderID"].lValue != 0)
                node.text = "Success";
            else
                node.text = "Failure";

            orderNode.appendChild(node);

            while (!rsOrder.EOF)
            {
                XmlNode itemNode = oXml.createElement("Item");
                node = oXml.createElement("AmazonOrderItemCode");
                node.text = rsOrder["AmazonOrderItemCode"].sValue;
                itemNode.appendChild(node);

                node = oXml.createElement("MerchantOrderItemID");
                node.text = rsOrder["SalesOrderPosID"].lValue.gsCStr();
                itemNode.appendChild(node);

                // A CancelReason element is added only when the position has a positive
                // CancelReasonID and the lookup in tdAmazonOrderCancelReasons (read from the cache
                // source) returns non-empty text.
                if (rsOrder["CancelReasonID"].lValue > 0)
                {
                    string sCancelReason = DataMethods.gsGetDBValue(oClientInfo, "EnumerationValue", "tdAmazonOrderCancelReasons", "CancelReasonID=" + rsOrder["CancelReasonID"].lValue.ToString(), "", wfEnumDataSources.wfDataSourceCache);

                    if (!string.IsNullOrEmpty(sCancelReason))
                    {
                        node = oXml.createElement("CancelReason");
                        node.text = sCancelReason;
                        itemNode.appendChild(node);
                    }
                }
                orderNode.appendChild(itemNode);
                rsOrder.MoveNext();
            }
            messageNode.appendChild(orderNode);

            return messageNode;
        }
    }
}
