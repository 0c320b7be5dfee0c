/*
 * Builds the order acknowledgement feed for the Amazon marketplace web service from rows in
 * tdAmazonOrders and their positions. The overridden members of AbstractSubmitFeed supply the feed
 * type, a count of recent orders, a count of orders waiting for an acknowledgement, and the XML
 * document itself. moCreateXmlDocument selects a page of pending order IDs using the same filter
 * as the pending count. It wraps them in an AmazonEnvelope with a header and a message type, and
 * gets one Message per order from moCreateOrderMessage. While looping, it can stamp each order
 * with the new call ID and a submit time, which keeps it out of later selections.
 */
using MarketplaceWebService;
using MarketplaceWebService.Model;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using Main = dorrador.Sys.Main;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Klasse zum Tranfer der Eingänge
    /// </summary>
    public class OrderAcknowledgement : AbstractSubmitFeed
    {
        public override string FEEDTYPE
        {
            // Feed type identifier that is passed to the service with the submission.
            get { return "_POST_ORDER_ACKNOWLEDGEMENT_DATA_"; }
        }

        /// <summary>
        /// Ermittlung der Aufträge mit Eingangsdatum in den letzten 60 Tagen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public override int glGetAllRecords(ClientInfo oClientInfo)
        {
            string lsFrom = "tdAmazonOrders";
            // The cut-off is 60 days before the current moment, converted to SQL by
            // DataTools.gsDate2Sql, and compared against CreationDate.
            string lsFilter = "CreationDate>=" + DataTools.gsDate2Sql(System.DateTime.Now.AddDays(-60));

            return DataMethods.glGetDBCount(oClientInfo, lsFrom, lsFilter);
        }

        /// <summary>
        /// Ermittlung der Aufträge, für die ein Update geschickt werden soll
        /// </summary>
        /// <returns></returns>
        public override int glGetRecordsToUpdate(ClientInfo oClientInfo)
        {
            string lsFrom = "tdAmazonOrders";
            // An order is pending when it has no LastSubmitDate yet or passes the date comparison;
            // the comparison uses ChangeDate, or CreationDate when no change date exists.
            // gsClauseAnd joins each further clause with AND.
            string lsFilter = "(LastSubmitDate IS NULL OR LastSubmitDate>=ISNULL(ChangeDate,CreationDate))";
            // Orders already attached to an active call are left out, so an order that is part of
            // a running feed is not counted again.
            lsFilter = lsFilter.gsClauseAnd("ActiveCallID IS NULL");
            // ISNULL turns a missing sales order ID into 0, so orders with no linked sales order
            // never qualify.
            lsFilter = lsFilter.gsClauseAnd("ISNULL(SalesOrderID,0)<>0");
            // Only orders whose sales order type has StateOutput above 0 qualify. This filter is
            // identical to the one in moCreateXmlDocument; keep the two in step, or this count
            // stops describing what that method picks up.
            lsFilter = lsFilter.gsClauseAnd("EXISTS(SELECT * FROM tdSalesOrders so INNER JOIN tdSalesOrderTypes sot ON so.OrderType=sot.OrderType WHERE sot.StateOutput>0 AND so.OrderID=tdAmazonOrders.SalesOrderID)");

            return DataMethods.glGetDBCount(oClientInfo, lsFrom, lsFilter);
        }

        /// <summary>
        /// XML-Dokument erstellen
        /// </summary>
        protected override XmlDocument moCreateXmlDocument(ClientInfo oClientInfo, int lNewCallID, bool bWithActiveEntry = true, bool bFlagAsUpdated = false)
        {
            XmlDocument poXml = new XmlDocument();
            Recordset orsOrders;
            string lsFilter = "(LastSubmitDate IS NULL OR LastSubmitDate>=ISNULL(ChangeDate,CreationDate))";
            lsFilter = lsFilter.gsClauseAnd("ActiveCallID IS NULL");
            lsFilter = lsFilter.gsClauseAnd("ISNULL(SalesOrderID,0)<>0");
            lsFilter = lsFilter.gsClauseAnd("EXISTS(SELECT * FROM tdSalesOrders so INNER JOIN tdSalesOrderTypes sot ON so.OrderType=sot.OrderType WHERE sot.StateOutput>0 AND so.OrderID=tdAmazonOrders.SalesOrderID)");
            // Reads only the first page, at most lMaxRecordCount distinct order IDs, so any
            // further pending orders wait for a later run.
            orsOrders = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lMaxRecordCount, "DISTINCT AmazonOrderID", "tdAmazonOrders", lsFilter);

            if (orsOrders.EOF)
            {
                // With no pending orders, a translated error is recorded and null is returned
                // instead of an empty envelope.
                oClientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oClientInfo, "Es konnten keine Belege für ein Amazon Update ermittelt werden"));
                return null;
            }

            //XML-Grundstruktur anlegen
            XmlNode poTempXml;

            string lsXMLTemplate = "<?xml version=\"1.0\" ?><AmazonEnvelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"amzn-envelope.xsd\">" +
                "</AmazonEnvelope>";

            poXml.loadXML(lsXMLTemplate);

            //Envelope.Header anlegen
            poTempXml = Tools.goCreateXMLHeader(oClientInfo, poXml, MarketplaceID);

            // The append order defines the element order of the envelope: the header first, then
            // MessageType, then one Message per order.
            poXml.selectSingleNode("//AmazonEnvelope").appendChild(poTempXml);

            //MessageType anlegen
            poTempXml = poXml.createElement("MessageType");
            poTempXml.text = "OrderAcknowledgement";
            poXml.selectSingleNode("//AmazonEnvelope").appendChild(poTempXml);

            //Alle Dokumente durchlaufen
            while (!orsOrders.EOF)
            {
                poTempXml = moCreateOrderMessage(oClientInfo, poXml, orsOrders["AmazonOrderID"].sValue);
                // A null message abandons the whole document, including the messages already
                // appended.
                if (poTempXml == null) return null;

                poXml.selectSingleNode("//AmazonEnvelope").appendChild(poTempXml);



                try
                {
                    // Setting ActiveCallID takes the order out of every later selection that uses
                    // the filter above, for as long as the column stays filled.
                    if (bWithActiveEntry)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "ActiveCallID=" + lNewCallID, "AmazonOrderID=" + orsOrders["AmazonOrderID"].sValue.gsStr2Sql());
                    // LastSubmitDate is set to the current time, so the next pending check
                    // compares against this submission.
                    if (bFlagAsUpdated)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "LastSubmitDate=" + DataTools.gsDateTime2Sql(System.DateTime.Now), "AmazonOrderID=" + orsOrders["AmazonOrderID"].sValue.gsStr2Sql());
                }
                catch { ;}
                orsOrders.MoveNext();
            }

            return poXml;
        }

        /// <summary>
        /// Inhalt von MessageType (Anzahl maximal wie Anzahl Aufträge)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oXml"></param>
        /// <param name="sAmazonOrderID"></param>
        /// <returns></returns>
        private XmlNode moCreateOrderMessage(ClientInfo oClientInfo, XmlDocument oXml, string sAmazonOrderID)
        {
            XmlNode poEntry, poMessage, poItem, poAcknowledgement;

            // The LEFT JOIN yields one row per position. An order without positions still yields
            // one row, with null position columns, and that row still produces one Item element
            // below.
            Recordset orsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonOrders ao LEFT JOIN tdAmazonOrderPos aop ON ao.AmazonOrderID=aop.AmazonOrderID", "ao.AmazonOrderID=" + sAmazonOrderID.gsStr2Sql());

            poMessage = oXml.createElement("Message");
            // Every message consumes the next record ID of tdAmazonMWSMessageProtocol as its
            // MessageID.
            int lAmazonMessageID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol");

            poEntry = oXml.createElement("MessageID");
            poEntry.text = DataTypeFunctions.gsCStr(lAmazonMessageID);
            poMessage.appendChild(poEntry);


            poAcknowledgement = oXml.createElement("OrderAcknowledgement");

            poItem = oXml.createElement("AmazonOrderID");
            poItem.text = orsOrder["AmazonOrderID"].sValue;
            poAcknowledgement.appendChild(poItem);

            poItem = oXml.createElement("MerchantOrderID");
            // Order-level fields are read from the first joined row; they are the same on every
            // row of the order.
            poItem.text = orsOrder["SalesOrderID"].sValue;
            poAcknowledgement.appendChild(poItem);

            poItem = oXml.createElement("StatusCode");
            // StatusCode is Success when the order has a non-zero sales order ID, and Failure
            // otherwise.
            if (orsOrder["SalesOrderID"].lValue != 0)
                poItem.text = "Success";
            else
                poItem.text = "Failure";
            poAcknowledgement.appendChild(poItem);

            while (!orsOrder.EOF)
            {
                poItem = oXml.createElement("Item");

                poEntry = oXml.createElement("AmazonOrderItemCode");
                poEntry.text = orsOrder["AmazonOrderItemCode"].sValue;
                poItem.appendChild(poEntry);

                poEntry = oXml.createElement("MerchantOrderItemID");
                // MerchantOrderItemID carries the sales order position ID as text.
                poEntry.text = DataTypeFunctions.gsCStr(orsOrder["SalesOrderPosID"].lValue);
                poItem.appendChild(poEntry);

                poEntry = oXml.createElement("CancelReason");
                // The CancelReason element is always added. It only gets text when CancelReasonID
                // is positive, and that text is the EnumerationValue looked up in
                // tdAmazonOrderCancelReasons.
                if (orsOrder["CancelReasonID"].lValue > 0)
                    poEntry.text = DataMethods.gsGetDBValue(oClientInfo, "EnumerationValue", "tdAmazonOrderCancelReasons", "CancelReasonID=" + orsOrder["CancelReasonID"].lValue, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                poItem.appendChild(poEntry);

                poAcknowledgement.appendChild(poItem);

                orsOrder.MoveNext();
            }

            poMessage.appendChild(poAcknowledgement);

            return poMessage;
        }
    }
}
