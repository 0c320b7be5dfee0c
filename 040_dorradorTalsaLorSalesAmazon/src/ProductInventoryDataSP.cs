/*
 * Builds the XML content of an inventory-availability feed for one marketplace. moCreateContentXML
 * selects a page of active marketplace product rows with fulfillment type 0 or 2. For each row,
 * moCreateInventoryMessage builds one Message from the loaded product and its stock data. A row
 * whose message cannot be built is skipped rather than ending the feed, and only rows that
 * produced a message get LastSubmit stamped.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Document;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class ProductInventoryDataSP : FeedHelper
    {
        public ProductInventoryDataSP()
        {
            moFeedType = PublicEnums.FeedTypes.POST_INVENTORY_AVAILABILITY_DATA;
        }

        protected override XmlDocument moCreateContentXML(ClientInfo oClientInfo)
        {
            XmlDocument oReturn;
            XmlNode oRoot;
            Recordset oRs;
            string sJoin;
            string sWhere;
            int lMaxRecords;

            #region alle zu übermittelnden Artikel ermitteln
            // max Anzahl Records pro feed beachten
            lMaxRecords = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");
            // Unlike the product-data feed, there is no LastSubmit or ActiveCallID filter, so
            // every qualifying row is selected on each run, up to the page size.
            sWhere = "amp.MarketplaceID=" + mlMarketplaceID.ToString();
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.IsActive<>0");
            sWhere = DataTools.gsClauseAnd(sWhere, "p.InActive=0");
            // Verkaufsartikel und Multichannel Artikel
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.FulFillmentType IN (0,2)");
            sJoin = "tdAmazonProducts ap";
            sJoin += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            sJoin += " INNER JOIN tdProducts p ON p.ProductID=ap.ProductID";
            // Only page 1, with at most MaxProductRecordsPerFeed MarketplaceProductID values, is
            // read.
            oRs = DataMethods.grsGetDBRecordsetPage(
                oClientInfo,
                1,
                lMaxRecords,
                "amp.MarketplaceProductID",
                sJoin,
                sWhere
            );
            if (oRs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnten keine Artikel für ein Amazon Update ermittelt werden"));
                return null;
            }
            #endregion
            #region Messages dokumentieren
            oReturn = moGetEnvelope(oClientInfo, "Inventory");
            oRoot = oReturn.selectSingleNode("//AmazonEnvelope");

            while (!oRs.EOF)
            {
                var oMessageNode = moCreateInventoryMessage(oClientInfo, oReturn, oRs.get_Item("MarketplaceProductID").lValue);
                // A null message is skipped: the cursor advances and no LastSubmit is written for
                // that row.
                if (oMessageNode == null)
                {
                    oRs.MoveNext();
                    continue;
                }

                // gebe die Messages aus
                oRoot.appendChild(oMessageNode);

                //Setze LastSubmit
                try
                {
                    // Update exceptions are discarded, and the message stays in the feed.
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts",
                    "LastSubmit=" + DataTools.gsDateTime2Sql(DateTime.Now),
                    "MarketplaceProductID=" + oRs.get_Item("MarketplaceProductID").lValue.ToString() + " AND MarketplaceID=" + mlMarketplaceID.ToString());
                }
                catch { }
                oRs.MoveNext();
            }
            #endregion
            // The envelope is returned even if every row was skipped.
            return oReturn;
        }

        /// <summary>
        /// Loads the Amazon product by its marketplace row ID, then its inventory. Either failure
        /// is logged against AmazonMarketplaceProducts with that ID, and null is returned.
        /// </summary>
        private XmlNode moCreateInventoryMessage(ClientInfo oClientInfo, XmlDocument oXml, int lMarketplaceProductID)
        {
            // Message Block
            XmlNode oMessage;
            XmlNode oNode;

            #region Produkt Objekt laden
            AmazonProduct oAP = new AmazonProduct();
            if (!oAP.bLoad(oClientInfo, lMarketplaceProductID))
            {
                Tools.gWriteLog(oClientInfo, "Amazonartikel für Lagerbestandsübergabe konnte nicht geladen werden", "AmazonMarketplaceProducts", DataTypeFunctions.gsCStr(lMarketplaceProductID));
                return null;
            }
            //Lagerbestände
            if (!oAP.bLoadInventory(oClientInfo))
            {
                Tools.gWriteLog(oClientInfo, "Lagerbestandsdaten des Amazonartikels konnten nicht geladen werden", "AmazonMarketplaceProducts", DataTypeFunctions.gsCStr(lMarketplaceProductID));
                return null;
            }
            #endregion

            // Message Container
            oMessage = oXml.createElement("Message");
            // MessageID
            oNode = oXml.createElement("MessageID");
            int messageId = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol");
            oNode.text = messageId.ToString();
            oMessage.appendChild(oNode);
            // The message ID is mapped to the variant ID with "ProductVariants", or for variant 0
            // to the product ID with "Products".
            if (oAP.lVariantID > 0)
            {
                moMessages.Add(messageId, new KeyValuePair<int, string>(oAP.lVariantID, "ProductVariants"));
            }
            else
            {
                moMessages.Add(messageId, new KeyValuePair<int, string>(oAP.lProductID, "Products"));
            }

            // OperationType
            oNode = oXml.createElement("OperationType");
            oNode.text = "Update";
            oMessage.appendChild(oNode);
            //Inventory Block
            XmlNode oInventoryNode = oXml.createElement("Inventory");
            //SKU
            oNode = oXml.createElement("SKU");
            oNode.text = oAP.sProperty("SKU");
            oInventoryNode.appendChild(oNode);
            //Fulfillment Center ID
            if(oAP.PropertyExists("FulfillmentCenterID"))
            {
                oNode = oXml.createElement("FulfillmentCenterID");
                oNode.text = oAP.sProperty("FulfillmentCenterID");
                oInventoryNode.appendChild(oNode);
            }
            //Quantity available
            oNode = oXml.createElement("Quantity");
            // Quantity is written unconditionally from the loaded property, while
            // FulfillmentCenterID and FulfillmentLatency appear only when present.
            oNode.text = oAP.sProperty("Quantity");
            oInventoryNode.appendChild(oNode);
            //Fulfillment Latency
            if(oAP.PropertyExists("FulfillmentLatency"))
            {
                oNode = oXml.createElement("FulfillmentLatency");
                oNode.text = oAP.sProperty("FulfillmentLatency");
                oInventoryNode.appendChild(oNode);
            }
            //Add in message block
            oMessage.appendChild(oInventoryNode);
            return oMessage;
        }
    }
}
