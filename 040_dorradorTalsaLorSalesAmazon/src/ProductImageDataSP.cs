/*
 * Builds the XML content of a product-image feed for one marketplace. moCreateContentXML reads a
 * page of changed image rows and finds the marketplace product rows each image belongs to. For
 * each row, moCreateMessageNode builds one Message giving the SKU, image type and image location,
 * and records its message ID in moMessages. Every image that is handled gets LastSubmitDate
 * stamped, and any message that cannot be built discards the whole feed.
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
    public class ProductImageDataSP : FeedHelper
    {
        public ProductImageDataSP()
        {
            moFeedType = PublicEnums.FeedTypes.POST_PRODUCT_IMAGE_DATA;
        }

        protected override XmlDocument moCreateContentXML(ClientInfo oClientInfo)
        {
            XmlDocument oReturn;
            XmlNode oRoot;
            Recordset oRs;
            string sJoin;
            string sWhere;
            int lMaxRecords;

            #region alle zu übermittelnden Bilder ermitteln
            // max Anzahl Records pro feed beachten
            lMaxRecords = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");
            sJoin = "tdAmazonProductImages pi";
            sJoin += " inner join tdAmazonProducts ap on ap.ProductID=pi.ProductID";

            // An image is due when its ChangeDate is later than its LastSubmitDate. A null
            // ChangeDate counts as now and a null LastSubmitDate as 2000-01-01, so an image
            // without a change date qualifies as long as its LastSubmitDate lies in the past.
            sWhere = "ISNULL(pi.ChangeDate,GETDATE())>ISNULL(pi.LastSubmitDate,'20000101')";
            sWhere = DataTools.gsClauseAnd(sWhere, "pi.MarketplaceID=" + mlMarketplaceID.ToString());
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.IsActive<>0");

            // Only page 1, with at most MaxProductRecordsPerFeed image rows, is read.
            oRs = DataMethods.grsGetDBRecordsetPage(
                oClientInfo,
                1,
                lMaxRecords,
                "pi.AmazonProductImageID,pi.ProductID,pi.VariantID",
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
            oReturn = moGetEnvelope(oClientInfo, "ProductImage");
            oRoot = oReturn.selectSingleNode("//AmazonEnvelope");

            while (!oRs.EOF)
            {
                sJoin = "tdAmazonMarketplaceProducts mp";
                sWhere = "mp.ProductID=" + oRs.get_Item("ProductID").lValue.ToString();
                sWhere = DataTools.gsClauseAnd(sWhere, "MarketplaceID=" + mlMarketplaceID.ToString());
                // With VariantID 0 no variant filter is added, so the image is sent for every
                // marketplace row of the product, variants included.
                if (oRs.get_Item("VariantID").lValue != 0)
                    sWhere = DataTools.gsClauseAnd(sWhere, "VariantID=" + oRs.get_Item("VariantID").lValue.ToString());

                Recordset oRS2 = DataMethods.grsGetDBRecordset(
                    oClientInfo,
                    "mp.*",
                    sJoin,
                    sWhere
                    );
                while (!oRS2.EOF)
                {
                    var oMessageNode = moCreateMessageNode(oClientInfo, oReturn, oRs.get_Item("AmazonProductImageID").lValue, oRS2.get_Item("ProductID").lValue, oRS2.get_Item("VariantID").lValue, oRS2.get_Item("MarketplaceID").lValue);
                    // A failed message returns null for the whole feed; LastSubmitDate stamps
                    // already written for earlier images remain.
                    if (oMessageNode == null)
                        return null;
                    // gebe die Messages aus
                    oRoot.appendChild(oMessageNode);
                    oRS2.MoveNext();
                }
                //Setze LastSubmit
                try
                {
                    // The image is stamped once, after all its messages, even if no marketplace
                    // row matched; update exceptions are discarded.
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonProductImages",
                    "LastSubmitDate=" + DataTools.gsDateTime2Sql(DateTime.Now),
                    "AmazonProductImageID=" + oRs.get_Item("AmazonProductImageID").lValue.ToString());
                }
                catch { }
                oRs.MoveNext();
            }
            // The document is returned only if the root holds more than two child nodes.
            if (oRoot.childNodes().length > 2)
            {
                return oReturn;
            }
            else
            {
                //Keine Daten
                return null;
            }
            #endregion
        }

        /// <summary>
        /// Builds one Message for an image and one marketplace product row. It returns null, after
        /// writing a log entry, when the product cannot be loaded.
        /// </summary>
        private XmlNode moCreateMessageNode(ClientInfo oClientInfo, XmlDocument oXml, int lAmazonImageID, int lProductID, int lVariantID, int lMarketplaceID)
        {
            // Message Block
            XmlNode oMessage;
            XmlNode oNode;
            XmlNode oImageNode;

            #region Produkt Objekt laden
            AmazonProduct oAP = new AmazonProduct();
            //Hole Bildinformationen
            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonProductImages", "AmazonProductImageID=" + lAmazonImageID.ToString());
            if (!oAP.bLoad(oClientInfo, lMarketplaceID, lProductID, lVariantID))
            {
                Tools.gWriteLog(oClientInfo, "Amazonartikel für Bildübergabe konnte nicht geladen werden", "Products", oRs.get_Item("ProductID").sValue);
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
            //Produktimage Block
            oImageNode = oXml.createElement("ProductImage");
            //SKU
            oNode = oXml.createElement("SKU");
            oNode.text = oAP.sProperty("SKU");
            oImageNode.appendChild(oNode);

            //ImageType
            oNode = oXml.createElement("ImageType");
            // ImageType is the EnumerationValue that tdAmazonImageUsageTypes holds for the row's
            // ImageUsageType.
            oNode.text = DataMethods.gsGetDBValue(oClientInfo, "EnumerationValue", "tdAmazonImageUsageTypes", "ImageUsageTypeID=" + oRs.get_Item("ImageUsageType").lValue.ToString());
            oImageNode.appendChild(oNode);

            //ImageLocation
            string sError="";
            // ImageLocation is the link that DocDocumentsT.gsGetDocumentLink returns for the
            // image's DocumentID.
            string sLocation = DocDocumentsT.gsGetDocumentLink(oClientInfo, false, oRs.get_Item("DocumentID").lValue, false, "", ref sError);
            oNode = oXml.createElement("ImageLocation");
            oNode.text = sLocation;
            oImageNode.appendChild(oNode);

            //Add in message block
            oMessage.appendChild(oImageNode);
            return oMessage;
        }
    }
}
