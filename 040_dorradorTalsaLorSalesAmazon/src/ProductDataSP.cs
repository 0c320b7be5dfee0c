/*
 * Builds the XML content of a product-data feed for one Amazon marketplace. moCreateContentXML
 * reads a page of changed, active products and hands each loaded AmazonProduct to
 * mbGenerateProductMessages. That method appends a Message built by moCreateProductMessageXML to
 * the shared envelope, stamps LastSubmit, and then does the same for the product's matching
 * variants. Each message ID is recorded in moMessages together with the product or variant it
 * belongs to. A failure on a main product returns null for the whole feed, while a failing variant
 * is only skipped.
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
    public class ProductDataSP : FeedHelper
    {
        public ProductDataSP()
        {
            // Sets the feed type this instance submits; moCreateContentXML below supplies its
            // content.
            moFeedType = PublicEnums.FeedTypes.POST_PRODUCT_DATA;
        }

        /// <summary>
        /// Returns null when nothing qualifies, or when any main product fails to load, validate or
        /// build; the reason is added to oClientInfo.oErrors first.
        /// </summary>
        protected override XmlDocument moCreateContentXML(ClientInfo oClientInfo)
        {
            string sWhere;
            int lMaxRecords;
            string sJoin;
            
            #region alle zu übermittelnden Artikel ermitteln
        
            //Artikel müssen für den Markteplatz asynchronisiert sein
            sWhere = "amp.MarketplaceID=" + mlMarketplaceID.ToString();
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.IsActive<>0");
            sWhere = DataTools.gsClauseAnd(sWhere, "p.InActive=0");
            // A row is due when it was never submitted or has changed since its last submission.
            sWhere = DataTools.gsClauseAnd(sWhere, "(amp.LastSubmit IS NULL OR amp.LastSubmit<LastChange)");
            // Rows that still carry an ActiveCallID are excluded until that value is cleared.
            sWhere = DataTools.gsClauseAnd(sWhere, "amp.ActiveCallID IS NULL");
            //Ausgelistete Artikel
            sWhere = DataTools.gsClauseAnd(sWhere, "ISNULL(amp.InActive,0)=0");
            // Joining the marketplace rows and tdProducts lets one filter combine the Amazon
            // active flag, the marketplace state and the master product's InActive flag.
            sJoin = "tdAmazonProducts ap";
            sJoin += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            sJoin += " INNER JOIN tdProducts p ON p.ProductID=ap.ProductID";
            // max Anzahl Records pro feed beachten
            lMaxRecords = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");
            // Only page 1, with at most MaxProductRecordsPerFeed rows, is read. Products beyond it
            // still match the filter on a later run because their LastSubmit is unchanged.
            // DISTINCT collapses the several marketplace rows of one product to a single
            // ProductID/FulfillmentType pair, so each product is handled once.
            Recordset oRs = DataMethods.grsGetDBRecordsetPage(
                oClientInfo,
                1,
                lMaxRecords,
                "DISTINCT ap.ProductID,ap.FulfillmentType",
                sJoin,
                sWhere);
            // An empty selection is reported as an error and yields no document.
            if (oRs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnten keine Artikel für ein Amazon Update ermittelt werden"));
                return null;
            }
            #endregion
            #region XML Generieren
            var oReturn = moGetEnvelope(oClientInfo, "Product");
            var oRoot = oReturn.selectSingleNode("//AmazonEnvelope");
            // PurgeAndReplace is added once with the value false, after the envelope's own content
            // and before any Message.
            var oMessage = oReturn.createElement("PurgeAndReplace");
            oMessage.text = "false";
            oRoot.appendChild(oMessage);
            while (!oRs.EOF)
            {
                //Standarditems sind an Produkt Multichannel gebunden
                if(oRs.get_Item("FulFillmentType").lValue == 0 || oRs.get_Item("FulFillmentType").lValue == 2)
                {
                    // FulfillmentType 0 and 2 enter this branch, and 1 and 2 enter the next one. A
                    // type-2 product therefore gets two messages in the same feed: one loaded with
                    // the plain bLoad and one with the (0, true) overload.
                    AmazonProduct oProduct = new AmazonProduct();
                    // A product that cannot be loaded aborts the whole feed; its ProductID is
                    // added as a second error line.
                    if (!oProduct.bLoad(oClientInfo, mlMarketplaceID, oRs.get_Item("ProductID").lValue))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Artikelinformationen für Update bei Amazon konnte nicht gefunden werden."));
                        oClientInfo.oErrors.bAdd("ProductID: " + oRs.get_Item("ProductID").lValue.ToString());
                        return null;
                    }

                    // The check is repeated inside moCreateProductMessageXML. $1 is replaced after
                    // translation so the translated text keeps the SKU slot, e.g. "Artikel $1 ..."
                    // becomes "Artikel ABC-1 ...".
                    if (!oProduct.bIsValid(oClientInfo))
                    {
                        string sError = "Artikel $1 ist nicht korrekt und kann für Update bei Amazon nicht verwendet werden";
                        sError = Dictionary.gsTranslate(oClientInfo, sError);
                        sError = StringFunctions.Replace(sError, "$1", oProduct.sProperty("SKU"));
                        oClientInfo.oErrors.bAdd(sError);
                        return null;
                    }
                    // False means the main message could not be built, so the feed is discarded.
                    if (!mbGenerateProductMessages(oClientInfo, mlMarketplaceID, oReturn, oProduct)) 
                        return null;
                }
                
                //Multichannel Items anlegen Produkt Fulfillment
                if (oRs.get_Item("FulFillmentType").lValue == 1 || oRs.get_Item("FulFillmentType").lValue == 2)
                {
                    AmazonProduct oProduct = new AmazonProduct();
                    // This overload is called with variant 0 and true; apart from that, the steps
                    // mirror the block above.
                    if (!oProduct.bLoad(oClientInfo, mlMarketplaceID, oRs.get_Item("ProductID").lValue, 0, true))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Artikelinformationen für Update bei Amazon konnte nicht gefunden werden."));
                        oClientInfo.oErrors.bAdd("ProductID: " + oRs.get_Item("ProductID").lValue.ToString());
                        return null;
                    }

                    if (!oProduct.bIsValid(oClientInfo))
                    {
                        string sError = "Artikel $1 ist nicht korrekt und kann für Update bei Amazon nicht verwendet werden";
                        sError = Dictionary.gsTranslate(oClientInfo, sError);
                        sError = StringFunctions.Replace(sError, "$1", oProduct.sProperty("SKU"));
                        oClientInfo.oErrors.bAdd(sError);
                        return null;
                    }
                    if (!mbGenerateProductMessages(oClientInfo, mlMarketplaceID, oReturn, oProduct))
                        return null;
                }

                // The cursor advances only after both fulfillment branches have run for the row.
                oRs.MoveNext();
            }
            #endregion
            return oReturn;
        }

        /// <summary>
        /// Appends the message for oProduct and stamps its LastSubmit; for products with variants
        /// it then appends messages for the active Amazon variant rows. Returns false only when the
        /// main message is null, and variant problems never change the result.
        /// </summary>
        private bool mbGenerateProductMessages(ClientInfo oClientInfo, int lMarketplaceID, XmlDocument oXml, AmazonProduct oProduct)
        {
            XmlNode oProductNode;
            string sWhere;

            // Erzeuge ProductMessage und gebe zurück
            oProductNode = moCreateProductMessageXML(oClientInfo, oXml, oProduct);
            // Null means validation or the detail-type lookup failed, and the error is already in
            // oClientInfo.oErrors.
            if (oProductNode == null)
                return false;
            //Transaction je Artikel
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oProductNode);

            //Produkt finalisieren
            try
            {
                // Only the VariantID=0 row is stamped; variant rows are stamped below, one by one,
                // as their messages are built. Any exception from the update is discarded, and the
                // message stays in the document.
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts",
                "LastSubmit=" + DataTools.gsDateTime2Sql(DateTime.Now),
                "ProductID=" + oProduct.lProductID.ToString() + " AND MarketplaceID=" + lMarketplaceID.ToString() + " AND VariantID=0");
            }
            catch { }

            #region Varianten
            if (oProduct.bHasVariants)
            {
                string ProductIDs = "";
                // Only variants with IsExpired = 0 are considered.
                Recordset rsVariant = DataMethods.grsGetDBRecordset(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + oProduct.lProductID.ToString() + " AND IsExpired = 0");
                while (!rsVariant.EOF)
                {

                    //Wenn eine Amazon Hauptvariante angelegt wurde verwende diese ProductID
                    int lProductID = TalsaLor.Stock.StockVariants.StockVariant.glGetMainVariantID(oClientInfo,oProduct.lProductID, rsVariant.get_Item("VariantID").lValue);
                    // glGetMainVariantID returns 0 when there is no main variant, and such
                    // variants are left out. Results are joined into a comma list, e.g. IDs 12 and
                    // 15 give "12,15"; a repeated ID simply appears twice, which the IN clause
                    // tolerates.
                    if (lProductID != 0)
                    {
                        if(!string.IsNullOrEmpty(ProductIDs))
                            ProductIDs+=",";
                        ProductIDs += lProductID.ToString();
                    }
                    rsVariant.MoveNext();
                }

                // With an empty list no IN clause is built, because "IN ()" would not be valid
                // SQL.
                if (!string.IsNullOrEmpty(ProductIDs))
                {
                    sWhere = "ap.ProductID=" + oProduct.lProductID.ToString();
                    sWhere = DataTools.gsClauseAnd(sWhere, "apv.InActive=0");
                    sWhere = DataTools.gsClauseAnd(sWhere, "amp.InActive=0");
                    // The collected IDs are matched against amp.VariantID, and both the
                    // marketplace row and the tdAmazonProductVariants row must be active.
                    sWhere = DataTools.gsClauseAnd(sWhere, "amp.VariantID IN (" + ProductIDs + ")");
                    sWhere = DataTools.gsClauseAnd(sWhere, "amp.MarketplaceID = " + lMarketplaceID.ToString());
                    // rsVariant is reused for this second query; the first recordset has been read
                    // to its end by this point.
                    rsVariant = DataMethods.grsGetDBRecordset(oClientInfo, "amp.VariantID", "tdAmazonProducts ap INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID INNER JOIN tdAmazonProductVariants apv ON apv.ProductID=ap.ProductID and apv.VariantID=amp.VariantID", sWhere);
                    while (!rsVariant.EOF)
                    {
                        AmazonProduct oProductVariant = new AmazonProduct();
                        // A variant that fails to load, validate or build is skipped here without
                        // aborting the feed and without a LastSubmit stamp.
                        if (oProductVariant.bLoad(oClientInfo, lMarketplaceID, oProduct.lProductID, rsVariant.get_Item("VariantID").lValue))
                        {
                            if (oProductVariant.bIsValid(oClientInfo))
                            {

                                // Erzeuge ProductMessage und gebe zurück
                                oProductNode = moCreateProductMessageXML(oClientInfo, oXml, oProductVariant);
                                if (oProductNode != null)
                                {
                                    //Transaction je Artikel

                                    oXml.selectSingleNode("//AmazonEnvelope").appendChild(oProductNode);

                                    //Produkt finalisieren
                                    try
                                    {
                                        // Stamps only the marketplace row of this variant;
                                        // exceptions are discarded as for the main product.
                                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts",
                                        "LastSubmit=" + DataTools.gsDateTime2Sql(DateTime.Now),
                                        "ProductID=" + oProduct.lProductID.ToString() + " AND MarketplaceID=" + lMarketplaceID.ToString() + " AND VariantID=" + rsVariant.get_Item("VariantID").lValue.ToString());
                                    }
                                    catch { }
                                }
                            }
                        }
                        rsVariant.MoveNext();
                    }
                }
            }
            #endregion
            return true;
        }

        /// <summary>
        /// Builds one detached Message (MessageID, OperationType Update, Product) for oProduct,
        /// which the caller appends. Elements appear in the output in the order they are appended
        /// here. Returns null when the product is invalid, before any message ID is drawn, or when
        /// its ProductDetailType has no tag; in that second case the ID has already been drawn and
        /// registered in moMessages.
        /// </summary>
        private XmlNode moCreateProductMessageXML(ClientInfo oClientInfo, XmlDocument oXml, AmazonProduct oProduct)
        {
            // Message Block
            XmlNode oMessage;
            XmlNode oNode;
            XmlNode oProductNode;
            XmlNode oDescriptionNode;
            XmlNode oDataNode;

            if (!oProduct.bIsValid(oClientInfo))
            {
                string sError = "Artikel $1 ist nicht korrekt und kann für Update bei Amazon nicht verwendet werden";
                sError = Dictionary.gsTranslate(oClientInfo, sError);
                sError = StringFunctions.Replace(sError, "$1", oProduct.sProperty("SKU"));
                oClientInfo.oErrors.bAdd(sError);
                return null;
            }
            // Message Container
            oMessage = oXml.createElement("Message");
            // MessageID
            oNode = oXml.createElement("MessageID");
            // Each message gets a fresh ID from the record counter of tdAmazonMWSMessageProtocol.
            int messageId = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol");
            oNode.text = messageId.ToString();
            oMessage.appendChild(oNode);
            // moMessages maps that ID to the variant ID with "ProductVariants", or for variant 0
            // to the product ID with "Products", so each message can be traced back to its record.
            if (oProduct.lVariantID > 0)
            {
                moMessages.Add(messageId, new KeyValuePair<int, string>(oProduct.lVariantID, "ProductVariants"));
            }
            else
            {
                moMessages.Add(messageId, new KeyValuePair<int, string>(oProduct.lProductID, "Products"));
            }

            // OperationType
            oNode = oXml.createElement("OperationType");
            oNode.text = "Update";
            oMessage.appendChild(oNode);
            //Product Block
            oProductNode = oXml.createElement("Product");
            //SKU
            oNode = oXml.createElement("SKU");
            oNode.text = oProduct.sProperty("SKU");
            oProductNode.appendChild(oNode);
            // A parent that has variants gets no StandardProductID; single products and variants
            // carry their EAN.
            if (!oProduct.bHasVariants || oProduct.bIsVariant)
            {
                //ProductID
                oNode = oXml.createElement("StandardProductID");
                XmlNode oType = oXml.createElement("Type");
                oType.text = "EAN";
                oNode.appendChild(oType);
                XmlNode oValue = oXml.createElement("Value");
                oValue.text = oProduct.sProperty("EANNumber");
                oNode.appendChild(oValue);
                oProductNode.appendChild(oNode);
            }
            // Each optional date is converted with Tools.gsDateToAmazon and written only if the
            // property exists.
            if (oProduct.PropertyExists("LaunchDate"))
            {
                oNode = oXml.createElement("LaunchDate");
                oNode.text = Tools.gsDateToAmazon(oProduct.dtProperty("LaunchDate"));
                oProductNode.appendChild(oNode);
            }
            if (oProduct.PropertyExists("DiscontinueDate"))
            {
                oNode = oXml.createElement("DiscontinueDate");
                oNode.text = Tools.gsDateToAmazon(oProduct.dtProperty("DiscontinueDate"));
                oProductNode.appendChild(oNode);
            }
            if (oProduct.PropertyExists("ReleaseDate"))
            {
                oNode = oXml.createElement("ReleaseDate");
                oNode.text = Tools.gsDateToAmazon(oProduct.dtProperty("ReleaseDate"));
                oProductNode.appendChild(oNode);
            }

            //DescriptionData
            oDescriptionNode = oXml.createElement("DescriptionData");
            //Title
            oNode = oXml.createElement("Title");
            // Title is written unconditionally, whether or not the property exists.
            oNode.text = oProduct.sProperty("Title");
            oDescriptionNode.appendChild(oNode);
            //Brand
            if (oProduct.PropertyExists("Brand"))
            {
                oNode = oXml.createElement("Brand");
                oNode.text = oProduct.sProperty("Brand");
                oDescriptionNode.appendChild(oNode);
            }
            //Designer
            if (oProduct.PropertyExists("Designer"))
            {
                oNode = oXml.createElement("Designer");
                oNode.text = oProduct.sProperty("Designer");
                oDescriptionNode.appendChild(oNode);
            }
            //Description
            if (oProduct.PropertyExists("Description"))
            {
                oNode = oXml.createElement("Description");
                // Description is placed in a CDATA section so that markup characters in the text
                // are not parsed as XML; the bullet points below follow the same pattern.
                XmlNode oNodeData = oXml.createCDataSection("");
                oNodeData.text = oProduct.sProperty("Description");
                oNode.appendChild(oNodeData);
                oDescriptionNode.appendChild(oNode);
            }
            //BulletPoint1
            if (oProduct.PropertyExists("BulletPoint1"))
            {
                // BulletPoint1 to BulletPoint5 each become a repeated BulletPoint element, in
                // numeric order, and absent ones are skipped.
                oNode = oXml.createElement("BulletPoint");
                XmlNode oNodeData = oXml.createCDataSection("");
                oNodeData.text = oProduct.sProperty("BulletPoint1");
                oNode.appendChild(oNodeData);
                oDescriptionNode.appendChild(oNode);
            }
            //BulletPoint2
            if (oProduct.PropertyExists("BulletPoint2"))
            {
                oNode = oXml.createElement("BulletPoint");
                XmlNode oNodeData = oXml.createCDataSection("");
                oNodeData.text = oProduct.sProperty("BulletPoint2");
                oNode.appendChild(oNodeData);
                oDescriptionNode.appendChild(oNode);
            }
            //BulletPoint3
            if (oProduct.PropertyExists("BulletPoint3"))
            {
                oNode = oXml.createElement("BulletPoint");
                XmlNode oNodeData = oXml.createCDataSection("");
                oNodeData.text = oProduct.sProperty("BulletPoint3");
                oNode.appendChild(oNodeData);
                oDescriptionNode.appendChild(oNode);
            }
            //BulletPoint4
            if (oProduct.PropertyExists("BulletPoint4"))
            {
                oNode = oXml.createElement("BulletPoint");
                XmlNode oNodeData = oXml.createCDataSection("");
                oNodeData.text = oProduct.sProperty("BulletPoint4");
                oNode.appendChild(oNodeData);
                oDescriptionNode.appendChild(oNode);
            }
            //BulletPoint5
            if (oProduct.PropertyExists("BulletPoint5"))
            {
                oNode = oXml.createElement("BulletPoint");
                XmlNode oNodeData = oXml.createCDataSection("");
                oNodeData.text = oProduct.sProperty("BulletPoint5");
                oNode.appendChild(oNodeData);
                oDescriptionNode.appendChild(oNode);
            }
            //LegalDisclaimer
            if (oProduct.PropertyExists("LegalDisclaimer"))
            {
                oNode = oXml.createElement("LegalDisclaimer");
                oNode.text = oProduct.sProperty("LegalDisclaimer");
                oDescriptionNode.appendChild(oNode);
            }
            //Manufacturer
            if (oProduct.PropertyExists("Manufacturer"))
            {
                oNode = oXml.createElement("Manufacturer");
                oNode.text = oProduct.sProperty("Manufacturer");
                oDescriptionNode.appendChild(oNode);
            }
            //CountryOfOrigin
            if (oProduct.PropertyExists("CountryOfOrigin"))
            {
                oNode = oXml.createElement("CountryOfOrigin");
                oNode.text = oProduct.sProperty("CountryOfOrigin");
                oDescriptionNode.appendChild(oNode);
            }
            //UnitCount
            oNode = oXml.createElement("UnitCount");
            // UnitCount and PPUCountType are fixed to 1 and Count for every product.
            oNode.text = "1";
            oDescriptionNode.appendChild(oNode);
            //PPUCountType
            oNode = oXml.createElement("PPUCountType");
            oNode.text = "Count";
            oDescriptionNode.appendChild(oNode);

            //MfrPartNumber
            if (oProduct.PropertyExists("MfrPartNumber"))
            {
                oNode = oXml.createElement("MfrPartNumber");
                oNode.text = oProduct.sProperty("MfrPartNumber");
                oDescriptionNode.appendChild(oNode);
            }
            //SearchTerms1
            if (oProduct.PropertyExists("SearchTerms1"))
            {
                // SearchTerms1 to SearchTerms5 become repeated SearchTerms elements in the same
                // way, without CDATA.
                oNode = oXml.createElement("SearchTerms");
                oNode.text = oProduct.sProperty("SearchTerms1");
                oDescriptionNode.appendChild(oNode);
            }
            //SearchTerms2
            if (oProduct.PropertyExists("SearchTerms2"))
            {
                oNode = oXml.createElement("SearchTerms");
                oNode.text = oProduct.sProperty("SearchTerms2");
                oDescriptionNode.appendChild(oNode);
            }
            //SearchTerms3
            if (oProduct.PropertyExists("SearchTerms3"))
            {
                oNode = oXml.createElement("SearchTerms");
                oNode.text = oProduct.sProperty("SearchTerms3");
                oDescriptionNode.appendChild(oNode);
            }
            //SearchTerms4
            if (oProduct.PropertyExists("SearchTerms4"))
            {
                oNode = oXml.createElement("SearchTerms");
                oNode.text = oProduct.sProperty("SearchTerms4");
                oDescriptionNode.appendChild(oNode);
            }
            //SearchTerms5
            if (oProduct.PropertyExists("SearchTerms5"))
            {
                oNode = oXml.createElement("SearchTerms");
                oNode.text = oProduct.sProperty("SearchTerms5");
                oDescriptionNode.appendChild(oNode);
            }
            //PlatinumKeywords
            if (oProduct.PropertyExists("PlatinumKeywords"))
            {
                // The property is split on ";" and each piece becomes its own element, e.g.
                // "red;blue" gives two PlatinumKeywords elements.
                foreach (string sKW in StringFunctions.Split(oProduct.sProperty("PlatinumKeywords"), ";"))
                {
                    oNode = oXml.createElement("PlatinumKeywords");
                    oNode.text = sKW;
                    oDescriptionNode.appendChild(oNode);
                }
            }
            //TSDAgeWarning
            if (oProduct.PropertyExists("TSDAgeWarning"))
            {
                oNode = oXml.createElement("TSDAgeWarning");
                oNode.text = oProduct.sProperty("TSDAgeWarning");
                oDescriptionNode.appendChild(oNode);
            }
            //TSDWarning
            if (oProduct.PropertyExists("TSDWarning"))
            {
                oNode = oXml.createElement("TSDWarning");
                oNode.text = oProduct.sProperty("TSDWarning");
                oDescriptionNode.appendChild(oNode);
            }
            //TSDLanguage
            if (oProduct.PropertyExists("TSDLanguage"))
            {
                oNode = oXml.createElement("TSDLanguage");
                oNode.text = oProduct.sProperty("TSDLanguage");
                oDescriptionNode.appendChild(oNode);
            }

            //Add in message block
            oProductNode.appendChild(oDescriptionNode);


            //DataNode
            oDataNode = oXml.createElement("ProductData");

            //ProductDetailType
            if (oProduct.PropertyExists("ProductDetailType"))
            {
                // The detail type supplies both the tag, which names the schema file sTag +
                // ".xsd", and the XSD name passed to the mapping generator.
                string sTag = Tools.gsGetProductDetailTypeTag(oClientInfo, oProduct.lProperty("ProductDetailType"));
                XmlNode DetailNode;
                string sActualReportType = Tools.gsGetProductDetailXSDName(oClientInfo, oProduct.lProperty("ProductDetailType"));
                // An empty tag means the detail type is not mapped; the message is abandoned with
                // an error that names the SKU.
                if (String.IsNullOrEmpty(sTag))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Produktdetails prüfen. SKU:" + oProduct.sProperty("SKU")));
                    return null;
                }
                else
                {
                    //Mapping Nodes generieren
                    XmlDialogGenerator oMapping = new XmlDialogGenerator();
                    DetailNode = oMapping.goBuildProductDetailDataXmlNode(oClientInfo, sTag + ".xsd", sActualReportType, oXml, oProduct.lProductID, oProduct.lVariantID);
                    //Parent Child Info wenn Artikel mehrere Varianten enthält
                    if (oProduct.bHasVariants)
                    {
                        // Parentage is prepended inside VariationData: "parent" for the main
                        // product (variant 0) and "child" for a variant. For the parent, a missing
                        // VariationData node is caught and ignored.
                        if (oProduct.lVariantID == 0)
                        {
                            //Parent
                            XmlNode oParent = oXml.createElement("Parentage");
                            oParent.text = "parent";
                            try
                            {
                                DetailNode.selectSingleNode("//VariationData").prependChild(oParent);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            //Child
                            XmlNode oParent = oXml.createElement("Parentage");
                            oParent.text = "child";
                            DetailNode.selectSingleNode("//VariationData").prependChild(oParent);
                        }
                    }

                    oDataNode.appendChild(DetailNode);
                }
            }
            // ProductData is appended even when there is no detail type, in which case it stays
            // empty.
            oProductNode.appendChild(oDataNode);

            //add to message
            oMessage.appendChild(oProductNode);
            return oMessage;
        }
    }
}
