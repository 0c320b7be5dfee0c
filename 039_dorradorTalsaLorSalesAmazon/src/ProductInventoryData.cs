/*
 * Builds the inventory availability feed for one marketplace as an XML envelope. glGetAllRecords
 * counts the distinct marketplace product rows, and glGetRecordsToUpdate reports the same count.
 * moCreateXmlDocument reads a page of qualifying rows and writes the header and MessageType. It
 * then asks moCreateInventoryMessage for one Message per row. A row whose product or stock cannot
 * be loaded is logged and left out, and the rest of the document is still built. After each
 * message is added, its row can be tagged with the new call id and the submit time.
 */
using System;

using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;


namespace dorrador.TalsaLor.Sales.Amazon
{
    public class ProductInventoryData : AbstractSubmitFeed
    {
        /// <summary>
        /// Feed type reported for this feed; it pairs with the Inventory MessageType written into
        /// the envelope.
        /// </summary>
        public override String FEEDTYPE { get { return "_POST_INVENTORY_AVAILABILITY_DATA_"; } }

        /// <summary>
        /// Counts distinct MarketplaceProductID values for this marketplace whose Amazon product
        /// has InActive=0, so a marketplace row that the join repeats is still counted once.
        /// </summary>
        public override Int32 glGetAllRecords(ClientInfo oClientInfo)
        {
            String sFrom;
            String sWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.InActive=0");
            sFrom = "tdAmazonProducts ap";
            sFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            return DataMethods.glGetDBCount(oClientInfo, sFrom, sWhere, "DISTINCT amp.MarketplaceProductID");
        }
        /// <summary>
        /// Every counted row is treated as due, so the update count always equals the total count.
        /// </summary>
        public override Int32 glGetRecordsToUpdate(ClientInfo oClientInfo)
        {
            return glGetAllRecords(oClientInfo);
        }

        protected override XmlDocument moCreateXmlDocument(ClientInfo oClientInfo, Int32 lNewCallID, Boolean bWithActiveEntry = true, Boolean bFlagAsUpdated = false)
        {
            XmlDocument oXml = new XmlDocument();
            String sWhere;
            String sFrom;
            sWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            // Requires an active Amazon product and a base product in tdProducts that is not
            // inactive; the tdProducts join below exists only for this filter.
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.IsActive<>0");
            sWhere = DataTools.gsClauseAnd(sWhere, "p.InActive=0");
            // nur Artikel, die bei Amazon bestellbar sind
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.FulFillmentType IN (0,2)");
            sFrom = "tdAmazonProducts ap";
            sFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            sFrom += " INNER JOIN tdProducts p ON p.ProductID=ap.ProductID";
            XmlNode oXmlElement;
            // Only page 1 is read, with lMaxRecordCount as the page size, so one document holds at
            // most that many messages.
            Recordset oDataRecords = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lMaxRecordCount,
                "amp.MarketplaceProductID", sFrom, sWhere);
            String sFeedXml = "<?xml version=\"1.0\" ?>" +
                "<AmazonEnvelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"amzn-envelope.xsd\">" +
                "</AmazonEnvelope>";
            oXml.loadXML(sFeedXml);
            // The header from Tools and then MessageType are appended to the root before any
            // Message, so both precede the messages in the envelope.
            oXmlElement = Tools.goCreateXMLHeader(oClientInfo, oXml, MarketplaceID);
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
            oXmlElement = oXml.createElement("MessageType");
            oXmlElement.text = "Inventory";
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
            while (!oDataRecords.EOF)
            {
                oXmlElement = moCreateInventoryMessage(oClientInfo, oXml, oDataRecords["MarketplaceProductID"].lValue);
                // A null message skips only this row; MoveNext must run before continue, or the
                // loop would never reach EOF.
                if (oXmlElement == null)
                {
                    oDataRecords.MoveNext();
                    continue;
                }
                oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
                // The tag updates run only after the message is in the document, and any exception
                // they throw is swallowed, so the message stays in the feed even if its row could
                // not be tagged.
                try
                {
                    // ActiveCallID is keyed by the single MarketplaceProductID. LastSubmit is
                    // keyed by ProductID and MarketplaceID, so it stamps every marketplace row of
                    // that product. For example, two variant rows of product 7 would both get the
                    // time.
                    if (bWithActiveEntry)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts",
                            "ActiveCallID=" + lNewCallID.ToString(), "MarketplaceProductID=" + oDataRecords["MarketplaceProductID"].lValue.ToString());
                    if (bFlagAsUpdated)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts", "LastSubmit=" + DataTools.gsDateTime2Sql(DateTime.Now),
                            "ProductID=" + oDataRecords["ProductID"].lValue.ToString() + " AND MarketplaceID=" + MarketplaceID.ToString());
                }
                catch { }
                oDataRecords.MoveNext();
            }
            return oXml;
        }

        /// <summary>
        /// Loads the marketplace product by id and then its inventory. On either failure it logs
        /// against AmazonMarketplaceProducts with the id and returns null, which the caller treats
        /// as a skip. On success it returns an unattached Message with a MessageID, OperationType
        /// Update and an Inventory block.
        /// </summary>
        private XmlNode moCreateInventoryMessage(ClientInfo oClientInfo, XmlDocument oXml, Int32 lMarketplaceProductID)
        {
            XmlNode oXmlMessage;
            XmlNode oXmlInventory;
            XmlNode oXmlElement;
            AmazonProduct oAmazonProduct = new AmazonProduct();
            if (!oAmazonProduct.bLoad(oClientInfo, lMarketplaceProductID))
            {
                Tools.gWriteLog(oClientInfo, "Amazonartikel für Lagerbestandsübergabe konnte nicht geladen werden", "AmazonMarketplaceProducts", DataTypeFunctions.gsCStr(lMarketplaceProductID));
                return null;
            }
            // Lagerbestand laden
            if (!oAmazonProduct.bLoadInventory(oClientInfo))
            {
                Tools.gWriteLog(oClientInfo, "Lagerbestandsdaten des Amazonartikels konnten nicht geladen werden", "AmazonMarketplaceProducts", DataTypeFunctions.gsCStr(lMarketplaceProductID));
                return null;
            }
            oXmlMessage = oXml.createElement("Message");
            oXmlElement = oXml.createElement("MessageID");
            // Each message takes the next id from the tdAmazonMWSMessageProtocol counter, so every
            // built message consumes a new id even if the document is never sent.
            oXmlElement.text = DataTypeFunctions.gsCStr(RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol"));
            oXmlMessage.appendChild(oXmlElement);
            oXmlElement = oXml.createElement("OperationType");
            oXmlElement.text = "Update";
            oXmlMessage.appendChild(oXmlElement);
            oXmlInventory = oXml.createElement("Inventory");
            oXmlElement = oXml.createElement("SKU");
            oXmlElement.text = oAmazonProduct.sProperty("SKU");
            oXmlInventory.appendChild(oXmlElement);
            // FulfillmentCenterID is optional and is written only when the loaded product has that
            // property; SKU and Quantity are written in every case.
            if (oAmazonProduct.PropertyExists("FulfillmentCenterID"))
            {
                oXmlElement = oXml.createElement("FulfillmentCenterID");
                oXmlElement.text = oAmazonProduct.sProperty("FulfillmentCenterID");
                oXmlInventory.appendChild(oXmlElement);
            }
            oXmlElement = oXml.createElement("Quantity");
            oXmlElement.text = oAmazonProduct.sProperty("Quantity");
            oXmlInventory.appendChild(oXmlElement);
            // FulfillmentLatency is likewise written only when present; Quantity comes from the
            // product's properties once bLoadInventory has succeeded.
            if (oAmazonProduct.PropertyExists("FulfillmentLatency"))
            {
                oXmlElement = oXml.createElement("FulfillmentLatency");
                oXmlElement.text = oAmazonProduct.sProperty("FulfillmentLatency");
                oXmlInventory.appendChild(oXmlElement);
            }
            oXmlMessage.appendChild(oXmlInventory);
            return oXmlMessage;
        }
    }
}
