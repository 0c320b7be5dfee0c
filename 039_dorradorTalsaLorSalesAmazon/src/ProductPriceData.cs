/*
 * Builds the product pricing feed for one marketplace as an XML envelope with MessageType Price.
 * glGetAllRecords counts the rows, and glGetRecordsToUpdate returns the same value.
 * moCreateXmlDocument selects rows whose product, variant and Amazon variant are still usable,
 * then calls moCreatePriceMessage for each row. If any single product fails to load or validate,
 * the whole method returns null. Each appended message may tag its row with the call id and the
 * submit time.
 */
using System;

using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;


namespace dorrador.TalsaLor.Sales.Amazon
{
    public class ProductPriceData : AbstractSubmitFeed
    {
        /// <summary>
        /// Feed type reported for this feed; it pairs with the Price MessageType written into the
        /// envelope.
        /// </summary>
        public override String FEEDTYPE { get { return "_POST_PRODUCT_PRICING_DATA_"; } }

        /// <summary>
        /// Counts distinct MarketplaceProductID values for this marketplace whose Amazon product
        /// has InActive=0.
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
        /// All counted rows are treated as due, so this mirrors glGetAllRecords.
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
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.IsActive<>0");
            sWhere = DataTools.gsClauseAnd(sWhere, "p.InActive=0");
            // The LEFT JOINs plus ISNULL keep rows that have no matching variant. For example, a
            // row with VariantID 0 and no tdProductVariants match gives a NULL IsExpired, read as
            // 0, so the row passes. An expired variant or an inactive Amazon variant is dropped.
            sWhere = DataTools.gsClauseAnd(sWhere, "ISNULL(pv.IsExpired,0)=0");
            sWhere = DataTools.gsClauseAnd(sWhere, "ISNULL(apv.InActive,0)=0");
            sFrom = "tdAmazonProducts ap";
            sFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            sFrom += " INNER JOIN tdProducts p ON p.ProductID=ap.ProductID";
            sFrom += " LEFT JOIN tdProductVariants pv ON p.ProductID=pv.ProductID AND pv.VariantID=amp.VariantID";
            sFrom += " LEFT JOIN tdAmazonProductVariants apv ON apv.VariantID=pv.VariantID";
            XmlNode oXmlElement;
            // Only page 1 is read, with lMaxRecordCount as the page size, so at most that many
            // price messages go into one document.
            Recordset oDataRecords = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lMaxRecordCount,
                "amp.MarketplaceProductID", sFrom, sWhere);
            String sFeedXml = "<?xml version=\"1.0\" ?>" +
                "<AmazonEnvelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"amzn-envelope.xsd\">" +
                "</AmazonEnvelope>";
            oXml.loadXML(sFeedXml);
            oXmlElement = Tools.goCreateXMLHeader(oClientInfo, oXml, MarketplaceID);
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
            oXmlElement = oXml.createElement("MessageType");
            oXmlElement.text = "Price";
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
            while (!oDataRecords.EOF)
            {
                oXmlElement = moCreatePriceMessage(oClientInfo, oXml, oDataRecords["MarketplaceProductID"].lValue);
                // One row that cannot be loaded or validated discards the document built so far
                // and returns null. Tags already written for earlier rows in this loop stay in the
                // table.
                if (oXmlElement == null)
                    return null;
                oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
                try
                {
                    // ActiveCallID is set on the one MarketplaceProductID row, while LastSubmit is
                    // set on every row of the product in this marketplace. Failures in either
                    // update are swallowed.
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
        /// Loads the product by MarketplaceProductID and then runs bIsValid. A load failure is
        /// logged against AmazonMarketplaceProducts with the id, and a validation failure against
        /// Products with the product id; both return null. The Message carries a MessageID and a
        /// Price block but no OperationType element.
        /// </summary>
        private XmlNode moCreatePriceMessage(ClientInfo oClientInfo, XmlDocument oXml, Int32 lMarketplaceProductID)
        {
            XmlNode oXmlMessage;
            XmlNode oXmlPrice;
            XmlNode oXmlElement;
            AmazonProduct oAmazonProduct = new AmazonProduct();
            if (!oAmazonProduct.bLoad(oClientInfo, lMarketplaceProductID))
            {
                Tools.gWriteLog(oClientInfo, "Amazonartikel für Lagerbestandsübergabe konnte nicht geladen werden", "AmazonMarketplaceProducts", DataTypeFunctions.gsCStr(lMarketplaceProductID));
                return null;
            }
            if (!oAmazonProduct.bIsValid(oClientInfo))
            {
                Tools.gWriteLog(oClientInfo, "Amazonartikel ist nicht korrekt", "Products", DataTypeFunctions.gsCStr(oAmazonProduct.lProductID));
                return null;
            }
            oXmlMessage = oXml.createElement("Message");
            oXmlElement = oXml.createElement("MessageID");
            oXmlElement.text = DataTypeFunctions.gsCStr(RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol"));
            oXmlMessage.appendChild(oXmlElement);
            oXmlPrice = oXml.createElement("Price");
            oXmlElement = oXml.createElement("SKU");
            oXmlElement.text = oAmazonProduct.sProperty("SKU");
            oXmlPrice.appendChild(oXmlElement);
            oXmlElement = oXml.createElement("StandardPrice");
            // SalesPrice is converted with gcCCur to a currency value and rendered with gs2Sql as
            // the StandardPrice text. The currency attribute takes the product's currency
            // property.
            oXmlElement.text = DataTypeFunctions.gcCCur(oAmazonProduct.sProperty("SalesPrice")).gs2Sql();
            XmlNode oXmlAttribute = oXml.createAttribute("currency");
            oXmlAttribute.text = oAmazonProduct.sProperty("currency");
            oXmlElement.attributes().setNamedItem(oXmlAttribute);
            oXmlPrice.appendChild(oXmlElement);
            oXmlMessage.appendChild(oXmlPrice);
            return oXmlMessage;
        }
    }
}
