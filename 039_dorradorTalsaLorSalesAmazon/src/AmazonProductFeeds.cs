/*
 * Builds Amazon feed XML documents (an AmazonEnvelope root with a header, a MessageType and one
 * Message per item) from database rows, for product data and for product images. Each class
 * overrides AbstractSubmitFeed with a feed type, two count queries, and moCreateXmlDocument, which
 * selects up to lMaxRecordCount rows, appends messages and can stamp the source rows with the call
 * ID and submit time. For products, control runs moCreateXmlDocument → mbGenerateProductMessages →
 * moCreateProductMessageXML, and then the same message builder again for each variant. For images,
 * moCreateXmlDocument calls moCreateMessageNode once per matching marketplace product row. A
 * failure returns null and records the reason in oClientInfo.oErrors or the log.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Document;
using dorrador.TalsaLor.Stock.StockVariants;
using dorrador.TalsaLor.Stock;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Product data feed: one Update message per active Amazon product on this feed's
    /// MarketplaceID, plus one per eligible variant of products that have variants.
    /// </summary>
    public class ProductData : AbstractSubmitFeed
    {
        #region AbstractSubmitFeed Überschreibungen

        /// <summary>
        /// Feed type identifier that this class reports to the AbstractSubmitFeed base.
        /// </summary>
        public override string FEEDTYPE
        { 
            get
            {
                return "_POST_PRODUCT_DATA_";
            }
        }

        /// <summary>
        /// Counts products linked to this marketplace whose Amazon product row is not inactive.
        /// DISTINCT on ProductID means a product with several marketplace rows (for example one per
        /// variant) is counted once.
        /// </summary>
        public override int glGetAllRecords(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            string SQLWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "ap.InActive=0");

            string SQLFrom = "tdAmazonProducts ap";
            SQLFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            
            return DataMethods.glGetDBCount(oClientInfo, SQLFrom, SQLWhere, "DISTINCT ap.ProductID");
        }

        /// <summary>
        /// Narrows the count from glGetAllRecords to products whose marketplace row was never
        /// submitted or was submitted before the last change, and which are not already held by an
        /// active call.
        /// </summary>
        public override int glGetRecordsToUpdate(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            string SQLWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "ap.InActive=0");
            // LastSubmit NULL covers rows never sent, so new products qualify without a timestamp.
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "(amp.LastSubmit IS NULL OR amp.LastSubmit<LastChange)");
            // Rows with an ActiveCallID are being handled by another submission and are left out
            // until that ID is cleared.
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "amp.ActiveCallID IS NULL");

            string SQLFrom = "tdAmazonProducts ap";
            SQLFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            
            return DataMethods.glGetDBCount(oClientInfo, SQLFrom, SQLWhere, "DISTINCT ap.ProductID");
        }
       
        /// <summary>
        /// Selects the first page of pending products and builds the whole envelope. Any product
        /// that cannot be loaded, validated or turned into XML aborts the run and returns null.
        /// Marketplace rows already stamped for earlier products in the same run are not reset by
        /// this method.
        /// </summary>
        protected override XmlDocument moCreateXmlDocument(dorrador.Sys.Data.ClientInfo oClientInfo, int lNewCallID, bool bWithActiveEntry = true, bool bFlagAsUpdated = false)
        {
            XmlDocument oXML = new XmlDocument();
            String SQLWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            // Filters, in order: Amazon product active, base product not inactive, changed since
            // the last submit, not in an active call, and a marketplace row that is not inactive
            // (NULL counts as active).
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "ap.IsActive<>0");
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "p.InActive=0");
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "(amp.LastSubmit IS NULL OR amp.LastSubmit<LastChange)");
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "amp.ActiveCallID IS NULL");
            SQLWhere = DataTools.gsClauseAnd(SQLWhere, "ISNULL(amp.InActive,0)=0");

            string SQLFrom = "tdAmazonProducts ap";
            SQLFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            SQLFrom += " INNER JOIN tdProducts p ON p.ProductID=ap.ProductID";

            // Page 1 with lMaxRecordCount rows caps one envelope. Rows beyond the cap stay pending
            // and can be picked up by a later call, because they keep no LastSubmit/ActiveCallID
            // stamp.
            var rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lMaxRecordCount, "DISTINCT ap.ProductID,ap.FulfillmentType", SQLFrom, SQLWhere);
            // No pending products is reported as an error and yields null, not an envelope with no
            // messages.
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnten keine Artikel für ein Amazon Update ermittelt werden"));
                return null;
            }
            
            // Envelope root with the XSD schema instance namespace; header, MessageType and
            // PurgeAndReplace are appended before any Message, so messages always follow them in
            // the output.
            string sXML = "<?xml version=\"1.0\" ?>" +
                            "<AmazonEnvelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"" +
                            " xsi:noNamespaceSchemaLocation=\"amzn-envelope.xsd\"></AmazonEnvelope>";
            oXML.loadXML(sXML);
            XmlNode xHeader = Tools.goCreateXMLHeader(oClientInfo, oXML, MarketplaceID);
            oXML.selectSingleNode("//AmazonEnvelope").appendChild(xHeader);
            xHeader = oXML.createElement("MessageType");
            xHeader.text = "Product";
            oXML.selectSingleNode("//AmazonEnvelope").appendChild(xHeader);
            xHeader = oXML.createElement("PurgeAndReplace");
            // PurgeAndReplace false asks for an update of the listed items rather than a
            // replacement of the whole catalogue.
            xHeader.text = "false";
            oXML.selectSingleNode("//AmazonEnvelope").appendChild(xHeader);

            while (!rs.EOF)
            {
                // Both if blocks run independently. A product with eBoth passes both checks, so it
                // is loaded twice and produces two message sets for the same ProductID, one from
                // each kind of load.
                AmazonProduct oProduct;
                //Artikel ohne Varianten nutzen oder als Mutter für Varianten nutzen
                if(rs["FulFillmentType"].lValue == (long)Enums.AmazonFulfillmentType.eAmazonOnly || rs["FulFillmentType"].lValue == (long)Enums.AmazonFulfillmentType.eBoth)
                {
                    oProduct = new AmazonProduct();
                    // Default load of the product for this marketplace; failure logs the ProductID
                    // as well, because the translated text alone does not identify the item.
                    if (!oProduct.bLoad(oClientInfo, MarketplaceID, rs["ProductID"].lValue))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Artikelinformationen für Update bei Amazon konnte nicht gefunden werden."));
                        oClientInfo.oErrors.bAdd("ProductID: " + rs["ProductID"].lValue.ToString());
                        return null;
                    }
                    // Invalid product data stops the whole document, not just this product. The
                    // SKU is substituted into the translated text after translation so that the
                    // placeholder survives the dictionary lookup.
                    if (!oProduct.bIsValid(oClientInfo))
                    {
                        string sError = "Artikel $1 ist nicht korrekt und kann für Update bei Amazon nicht verwendet werden";
                        sError = Dictionary.gsTranslate(oClientInfo, sError);
                        sError = StringFunctions.Replace(sError, "$1", oProduct.sProperty("SKU"));
                        oClientInfo.oErrors.bAdd(sError);
                        return null;
                    }
                    if (!mbGenerateProductMessages(oClientInfo, oXML, oProduct, lNewCallID, bWithActiveEntry, bFlagAsUpdated))
                        return null;
                }
                //Artikel mit Varianten nutzen oder jede Variante einzeln hinzufügen
                if (rs["FulFillmentType"].lValue == (long)Enums.AmazonFulfillmentType.eFulfillingOnly || rs["FulFillmentType"].lValue == (long)Enums.AmazonFulfillmentType.eBoth)
                {
                    oProduct = new AmazonProduct();
                    // Second load of the same product for the fulfilling case, with variant 0 and
                    // the extra flag set; the resulting object then goes through the same
                    // validation and message path.
                    if (!oProduct.bLoad(oClientInfo, MarketplaceID, rs["ProductID"].lValue,0,true))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Artikelinformationen für Update bei Amazon konnte nicht gefunden werden."));
                        oClientInfo.oErrors.bAdd("ProductID: " + rs["ProductID"].lValue.ToString());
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
                    if (!mbGenerateProductMessages(oClientInfo, oXML, oProduct, lNewCallID, bWithActiveEntry, bFlagAsUpdated))
                        return null;
                }



                // Advances only after both fulfillment branches have run for this row.
                rs.MoveNext();
            }

            return oXML;

        }

        /// <summary>
        /// Builds one Message element for a single product or variant. It contains a MessageID,
        /// OperationType Update and a Product element with SKU, optional identifiers and dates,
        /// DescriptionData and ProductData. Returns null when the product is invalid or its detail
        /// type has no tag. The caller decides whether that aborts or skips.
        /// </summary>
        private XmlNode moCreateProductMessageXML(dorrador.Sys.Data.ClientInfo oClientInfo,XmlDocument oXml,AmazonProduct oProduct)
        {
            XmlNode xHeader;
            XmlNode xMessage;
            XmlNode xProduct;
            XmlNode xDescription;
            XmlNode xBullit;
            // Validation is repeated here so that every caller, including the variant loop, gets
            // the same guard and error text.
            if (!oProduct.bIsValid(oClientInfo))
            {
                string sError = "Artikel $1 ist nicht korrekt und kann für Update bei Amazon nicht verwendet werden";
                sError = Dictionary.gsTranslate(oClientInfo, sError);
                sError = StringFunctions.Replace(sError, "$1", oProduct.sProperty("SKU"));
                oClientInfo.oErrors.bAdd(sError);
                return null;
            }

            xMessage = oXml.createElement("Message");
            xHeader = oXml.createElement("MessageID");
            // Each message takes the next record ID of tdAmazonMWSMessageProtocol as its
            // MessageID. An ID is drawn even if the message is later abandoned at the detail-type
            // check.
            xHeader.text = DataTypeFunctions.gsCStr((object)RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol"));
            xMessage.appendChild(xHeader);
            xHeader = oXml.createElement("OperationType");
            xHeader.text = "Update";
            xMessage.appendChild(xHeader);
            xProduct = oXml.createElement("Product");
            xHeader = oXml.createElement("SKU");
            xHeader.text = oProduct.sProperty("SKU");
            xProduct.appendChild(xHeader);
            //Wenn nur Artikel und keine Mutter
            if (!oProduct.bHasVariants || oProduct.bIsVariant)
            {
                xHeader = oXml.createElement("StandardProductID");
                XmlNode xTagTemp = oXml.createElement("Type");
                xTagTemp.text = "EAN";
                xHeader.appendChild(xTagTemp);
                xTagTemp = oXml.createElement("Value");
                xTagTemp.text = oProduct.sProperty("EANNumber");
                xHeader.appendChild(xTagTemp);
                xProduct.appendChild(xHeader);
            }
            // Optional dates are formatted by Tools.gsDateToAmazon. Children appear in append
            // order, so moving these blocks changes the element order in the output.
            if (oProduct.PropertyExists("LaunchDate"))
            {
                xHeader = oXml.createElement("LaunchDate");
                xHeader.text = Tools.gsDateToAmazon(oProduct.dtProperty("LaunchDate"));
                xProduct.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("DiscontinueDate"))
            {
                xHeader = oXml.createElement("DiscontinueDate");
                xHeader.text = Tools.gsDateToAmazon(oProduct.dtProperty("DiscontinueDate"));
                xProduct.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("ReleaseDate"))
            {
                xHeader = oXml.createElement("ReleaseDate");
                xHeader.text = Tools.gsDateToAmazon(oProduct.dtProperty("ReleaseDate"));
                xProduct.appendChild(xHeader);
            }

            xDescription = oXml.createElement("DescriptionData");
            // Title is written unconditionally, even when the property is empty; the other
            // description fields appear only when the property exists.
            xHeader = oXml.createElement("Title");
            xHeader.text = oProduct.sProperty("Title");
            xDescription.appendChild(xHeader);
            if (oProduct.PropertyExists("Brand"))
            {
                xHeader = oXml.createElement("Brand");
                xHeader.text = oProduct.sProperty("Brand");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("Designer"))
            {
                xHeader = oXml.createElement("Designer");
                xHeader.text = oProduct.sProperty("Designer");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("Description"))
            {
                xHeader = oXml.createElement("Description");
                // Description goes into a CDATA section, so markup in the text is kept as raw text
                // instead of being escaped into entities.
                XmlNode xAmazonDescription = oXml.createCDataSection("");
                xAmazonDescription.text = oProduct.sProperty("Description");
                xHeader.appendChild(xAmazonDescription);
                xDescription.appendChild(xHeader);
            }
            // BulletPoint1 to BulletPoint5 each become a separate BulletPoint element with CDATA
            // content, in numeric order; missing numbers are simply skipped.
            if (oProduct.PropertyExists("BulletPoint1"))
            {
                xBullit = oXml.createElement("BulletPoint");
                XmlNode xAmazonDescription = oXml.createCDataSection("");
                xAmazonDescription.text = oProduct.sProperty("BulletPoint1");
                xBullit.appendChild(xAmazonDescription);
                xDescription.appendChild(xBullit);
            }
            if (oProduct.PropertyExists("BulletPoint2"))
            {
                xBullit = oXml.createElement("BulletPoint");
                XmlNode xAmazonDescription = oXml.createCDataSection("");
                xAmazonDescription.text = oProduct.sProperty("BulletPoint2");
                xBullit.appendChild(xAmazonDescription);
                xDescription.appendChild(xBullit);
            }
            if (oProduct.PropertyExists("BulletPoint3"))
            {
                xBullit = oXml.createElement("BulletPoint");
                XmlNode xAmazonDescription = oXml.createCDataSection("");
                xAmazonDescription.text = oProduct.sProperty("BulletPoint3");
                xBullit.appendChild(xAmazonDescription);
                xDescription.appendChild(xBullit);
            }
            if (oProduct.PropertyExists("BulletPoint4"))
            {
                xBullit = oXml.createElement("BulletPoint");
                XmlNode xAmazonDescription = oXml.createCDataSection("");
                xAmazonDescription.text = oProduct.sProperty("BulletPoint4");
                xBullit.appendChild(xAmazonDescription);
                xDescription.appendChild(xBullit);
            }
            if (oProduct.PropertyExists("BulletPoint5"))
            {
                xBullit = oXml.createElement("BulletPoint");
                XmlNode xAmazonDescription = oXml.createCDataSection("");
                xAmazonDescription.text = oProduct.sProperty("BulletPoint5");
                xBullit.appendChild(xAmazonDescription);
                xDescription.appendChild(xBullit);
            }
            if (oProduct.PropertyExists("LegalDisclaimer"))
            {
                xHeader = oXml.createElement("LegalDisclaimer");
                xHeader.text = oProduct.sProperty("LegalDisclaimer");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("Manufacturer"))
            {
                xHeader = oXml.createElement("Manufacturer");
                xHeader.text = oProduct.sProperty("Manufacturer");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("CountryOfOrigin"))
            {
                xHeader = oXml.createElement("CountryOfOrigin");
                xHeader.text = oProduct.sProperty("CountryOfOrigin");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("MfrPartNumber"))
            {
                xHeader = oXml.createElement("MfrPartNumber");
                xHeader.text = oProduct.sProperty("MfrPartNumber");
                xDescription.appendChild(xHeader);
            }
            // SearchTerms1 to SearchTerms5 are written as repeated SearchTerms elements with plain
            // text, not CDATA.
            if (oProduct.PropertyExists("SearchTerms1"))
            {
                xHeader = oXml.createElement("SearchTerms");
                xHeader.text = oProduct.sProperty("SearchTerms1");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("SearchTerms2"))
            {
                xHeader = oXml.createElement("SearchTerms");
                xHeader.text = oProduct.sProperty("SearchTerms2");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("SearchTerms3"))
            {
                xHeader = oXml.createElement("SearchTerms");
                xHeader.text = oProduct.sProperty("SearchTerms3");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("SearchTerms4"))
            {
                xHeader = oXml.createElement("SearchTerms");
                xHeader.text = oProduct.sProperty("SearchTerms4");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("SearchTerms5"))
            {
                xHeader = oXml.createElement("SearchTerms");
                xHeader.text = oProduct.sProperty("SearchTerms5");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("PlatinumKeywords"))
            {
                // Semicolon-separated keywords become one element each; "garden;tools" yields two
                // PlatinumKeywords elements, "garden" then "tools".
                foreach (string sKeyword in StringFunctions.Split(oProduct.sProperty("PlatinumKeywords"), ";"))
                {
                    xHeader = oXml.createElement("PlatinumKeywords");
                    xHeader.text = sKeyword;
                    xDescription.appendChild(xHeader);
                }
            }
            if (oProduct.PropertyExists("TSDAgeWarning"))
            {
                xHeader = oXml.createElement("TSDAgeWarning");
                xHeader.text = oProduct.sProperty("TSDAgeWarning");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("TSDWarning"))
            {
                xHeader = oXml.createElement("TSDWarning");
                xHeader.text = oProduct.sProperty("TSDWarning");
                xDescription.appendChild(xHeader);
            }
            if (oProduct.PropertyExists("TSDLanguage"))
            {
                xHeader = oXml.createElement("TSDLanguage");
                xHeader.text = oProduct.sProperty("TSDLanguage");
                xDescription.appendChild(xHeader);
            }

            xProduct.appendChild(xDescription);
            
            // ProductData is always appended to Product, even when it stays empty because no
            // detail type exists.
            XmlNode xProductData = oXml.createElement("ProductData");

            //wenn Produktkategorie-abhängige Daten vorhanden sind
            if (oProduct.PropertyExists("ProductDetailType"))
            {
                // Tag and XSD names are looked up from the numeric detail type. An empty tag means
                // the type cannot be mapped, which aborts this message with the SKU in the error.
                string sTag = Tools.gsGetProductDetailTypeTag(oClientInfo, oProduct.lProperty("ProductDetailType"));
                string sXSD = Tools.gsGetProductDetailXSDName(oClientInfo, oProduct.lProperty("ProductDetailType"));
                if (string.IsNullOrEmpty(sTag))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Produktdetails prüfen. SKU:" + oProduct.sProperty("SKU")));
                    return null;
                }
                XmlDialogGenerator oGenerator = new XmlDialogGenerator();
                // Category-specific data is generated from the "<tag>.xsd" schema and the XSD name
                // for this product and variant ID, so a variant object yields its own detail
                // values.
                XmlNode xProductDetail = oGenerator.goBuildProductDetailDataXmlNode(oClientInfo, sTag + ".xsd", sXSD, oXml, oProduct.lProductID,oProduct.lVariantID);
                //Zwingend benötigte Angabe prüfen
                if (oProduct.bHasVariants)
                {
                    if (oProduct.lVariantID == 0)
                    {
                        xHeader = oXml.createElement("Parentage");
                        xHeader.text = "parent";
                        try
                        {
                            xProductDetail.selectSingleNode("//VariationData").prependChild(xHeader);
                        }catch{}
                    }
                    else
                    {
                        xHeader = oXml.createElement("Parentage");
                        xHeader.text = "child";
                        xProductDetail.selectSingleNode("//VariationData").prependChild(xHeader);
                    }
                }
                xProductData.appendChild(xProductDetail);
            }
            xProduct.appendChild(xProductData);
            xMessage.appendChild(xProduct);
            return xMessage;
        }

        /// <summary>
        /// Appends the product's message, stamps its marketplace row (VariantID 0), then, if the
        /// product has variants, builds and stamps a message for each qualifying variant. Returns
        /// false only when the product's own message cannot be built; variants that fail to load,
        /// validate or build are skipped without an error.
        /// </summary>
        private bool mbGenerateProductMessages(dorrador.Sys.Data.ClientInfo oClientInfo, XmlDocument oXml, AmazonProduct oProduct, int lNewCallID, bool bWithActiveEntry = true, bool bFlagAsUpdated = false)
        {
            XmlNode xMessage;
            xMessage = moCreateProductMessageXML(oClientInfo, oXml, oProduct);
            if (xMessage == null)
                return false;
            // Appended before the database stamps, so the message is in the document even if
            // stamping fails.
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(xMessage);
            // Stamping errors are swallowed. A row can therefore end up in a sent document without
            // ActiveCallID or LastSubmit, and be selected again next time.
            try
            {
                // ActiveCallID keeps the row out of the pending queries while this call is in
                // progress; LastSubmit uses the current local time.
                if (bWithActiveEntry)
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts",
                        "ActiveCallID=" + lNewCallID.ToString(),
                        "ProductID=" + oProduct.lProductID.ToString() +
                        " AND MarketplaceID=" + MarketplaceID.ToString()+
                        " AND VariantID=0");
                if (bFlagAsUpdated)
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts", "LastSubmit=" + DataTools.gsDateTime2Sql(DateTime.Now),
                        "ProductID=" + oProduct.lProductID.ToString() +
                        " AND MarketplaceID=" + MarketplaceID.ToString()+
                        " AND VariantID=0");
            }catch{}

            //läuft hier nur, wenn Varianten vorhanden
            if (oProduct.bHasVariants)
            {
                // Collects the main variant ID of every non-expired variant as a comma list.
                // Variants 11 and 12 mapping to main IDs 10 and 0 give "10", since 0 is dropped;
                // repeated main IDs are listed repeatedly, which an IN clause accepts.
                string sVariantIDs = "";
                Recordset rsVarianten = DataMethods.grsGetDBRecordset(oClientInfo, "VariantID", "tdProductVariants",
                    "ProductID=" + oProduct.lProductID.ToString() +" AND IsExpired = 0");
                while (!rsVarianten.EOF)
                {
                    int lMainVariant = dorrador.TalsaLor.Stock.StockVariants.StockVariant.glGetMainVariantID(oClientInfo, oProduct.lProductID, rsVarianten["VariantID"].lValue);
                    if (lMainVariant != 0)
                    {
                        if (!string.IsNullOrEmpty(sVariantIDs))
                            sVariantIDs += ",";
                        sVariantIDs += lMainVariant.ToString();
                    }
                    rsVarianten.MoveNext();
                }

                // An empty list skips the query, which would otherwise contain an empty "IN ()"
                // clause and fail.
                if (!string.IsNullOrEmpty(sVariantIDs))
                {
                    string sWhere = "ap.ProductID=" + oProduct.lProductID.ToString();
                    sWhere = DataTools.gsClauseAnd(sWhere, "apv.InActive=0");
                    sWhere = DataTools.gsClauseAnd(sWhere, "amp.InActive=0");
                    sWhere = DataTools.gsClauseAnd(sWhere, "amp.VariantID IN (" + sVariantIDs + ")");
                    // Only main variants with both an active Amazon variant row and an active
                    // marketplace row are kept. The query itself does not filter on MarketplaceID;
                    // each variant is loaded with this feed's MarketplaceID.
                    rsVarianten = DataMethods.grsGetDBRecordset(oClientInfo, "amp.VariantID",
                        "tdAmazonProducts ap INNER JOIN tdAmazonMarketplaceProducts amp" +
                        " ON ap.ProductID=amp.ProductID" +
                        " INNER JOIN tdAmazonProductVariants apv" +
                        " ON apv.ProductID=ap.ProductID and apv.VariantID=amp.VariantID"
                        ,sWhere);
                    while (!rsVarianten.EOF)
                    {
                        AmazonProduct oVariant = new AmazonProduct();
                        // Each variant is loaded by its own VariantID, so bIsVariant/lVariantID
                        // drive the EAN and "child" Parentage branches in
                        // moCreateProductMessageXML.
                        if (oVariant.bLoad(oClientInfo, MarketplaceID, oProduct.lProductID,rsVarianten["VariantID"].lValue))
                        {
                            if (oVariant.bIsValid(oClientInfo))
                            {
                                xMessage = moCreateProductMessageXML(oClientInfo, oXml, oVariant);
                                // A null message here only drops this variant; the product and the
                                // remaining variants still go out.
                                if (xMessage != null)
                                {
                                    oXml.selectSingleNode("//AmazonEnvelope").appendChild(xMessage);
                                    try
                                    {
                                        // Stamps the marketplace row of this variant, using the
                                        // same swallowed-error handling as the parent row.
                                        if (bWithActiveEntry)
                                            DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts",
                                                "ActiveCallID=" + lNewCallID.ToString(),
                                                "ProductID=" + oProduct.lProductID.ToString() +
                                                " AND MarketplaceID=" + MarketplaceID.ToString() +
                                                " AND VariantID=" + rsVarianten["VariantID"].lValue.ToString());
                                        if (bFlagAsUpdated)
                                            DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts", "LastSubmit=" + DataTools.gsDateTime2Sql(DateTime.Now),
                                                "ProductID=" + oProduct.lProductID.ToString() +
                                                " AND MarketplaceID=" + MarketplaceID.ToString() +
                                                " AND VariantID=" + rsVarianten["VariantID"].lValue.ToString());
                                    }catch{}
                                }
                            }
                        }
                        rsVarianten.MoveNext();
                    }
                }
            }


            // True means the product message was added, regardless of how many variant messages
            // were added.
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Product image feed: one ProductImage message per pending image row and per matching
    /// marketplace product row, each pointing to the image document link.
    /// </summary>
    public class ProductImageData : AbstractSubmitFeed
    {
        #region AbstractSubmitFeed Überschreibungen


        /// <summary>
        /// Feed type identifier that this class reports to the AbstractSubmitFeed base.
        /// </summary>
        public override string FEEDTYPE
        {
            get
            {
                return "_POST_PRODUCT_IMAGE_DATA_";
            }
        }

        /// <summary>
        /// Counts every image row, with no filter.
        /// </summary>
        public override int glGetAllRecords(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            String SQLFrom = "tdAmazonProductImages";
            return DataMethods.glGetDBCount(oClientInfo, SQLFrom);
        }

        /// <summary>
        /// An image counts as pending when its change date is later than its last submit date, with
        /// NULL read as the current time on both sides. A row never submitted but with a past
        /// ChangeDate compares that date with the current time and is not counted.
        /// </summary>
        public override int glGetRecordsToUpdate(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            String SQLFrom = "tdAmazonProductImages";
            String SQLWhere = "ISNULL(ChangeDate,GETDATE())>ISNULL(LastSubmitDate,GETDATE())";
            return DataMethods.glGetDBCount(oClientInfo, SQLFrom, SQLWhere);
        }

        /// <summary>
        /// Selects the first page of pending image rows and appends messages for each marketplace
        /// product row they apply to. Unlike the product feed, an empty selection is not an error
        /// and returns an envelope holding only the header and MessageType. A null message aborts
        /// with null; image rows already stamped are not reset.
        /// </summary>
        protected override XmlDocument moCreateXmlDocument(dorrador.Sys.Data.ClientInfo oClientInfo, int lNewCallID, bool bWithActiveEntry = true, bool bFlagAsUpdated = false)
        {
            XmlDocument oXML = new XmlDocument();
            String SQLFrom = "tdAmazonProductImages";
            // NULL LastSubmitDate is read as a fixed early literal, so a never-submitted image
            // with any later ChangeDate qualifies. A NULL ChangeDate becomes the current time and
            // also qualifies.
            String SQLWhere = "ISNULL(ChangeDate,GETDATE())>ISNULL(LastSubmitDate,'20000101')";
            var rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lMaxRecordCount, "AmazonProductImageID, ProductID,VariantID,MarketplaceID", SQLFrom ,SQLWhere);

            string sXML = "<?xml version=\"1.0\" ?>" +
                            "<AmazonEnvelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"" +
                            " xsi:noNamespaceSchemaLocation=\"amzn-envelope.xsd\"></AmazonEnvelope>";
            oXML.loadXML(sXML);
            XmlNode xHeader = Tools.goCreateXMLHeader(oClientInfo, oXML, MarketplaceID);
            oXML.selectSingleNode("//AmazonEnvelope").appendChild(xHeader);
            xHeader = oXML.createElement("MessageType");
            xHeader.text = "ProductImage";
            oXML.selectSingleNode("//AmazonEnvelope").appendChild(xHeader);
            while (!rs.EOF)
            {
                // Finds the marketplace product rows an image applies to, with the Amazon product
                // required to be active.
                SQLFrom = "tdAmazonMarketplaceProducts inner join tdAmazonProducts as ap on ap.ProductID = tdAmazonMarketplaceProducts.ProductID";
                SQLWhere = "tdAmazonMarketplaceProducts.ProductID=" + rs["ProductID"].lValue.ToString();
                SQLWhere = DataTools.gsClauseAnd(SQLWhere, "ap.IsActive<>0");

                // VariantID or MarketplaceID of 0 on the image row adds no filter. An image for
                // product 5 with both at 0 yields one message per marketplace row of product 5
                // across all its variants and marketplaces.
                if (rs["VariantID"].lValue != 0)
                    SQLWhere = DataTools.gsClauseAnd(SQLWhere,"VariantID=" + rs["VariantID"].lValue.ToString());
                if(rs["MarketplaceID"].lValue != 0)
                    SQLWhere = DataTools.gsClauseAnd(SQLWhere,"MarketplaceID=" + rs["MarketplaceID"].lValue.ToString());
                Recordset rsMarketplaceProducts = DataMethods.grsGetDBRecordset(oClientInfo, "tdAmazonMarketplaceProducts.*", SQLFrom, SQLWhere);
                while(!rsMarketplaceProducts.EOF)
                {
                    // Passes the marketplace row's own IDs, so with VariantID 0 on the image each
                    // matched variant gets a message with its own SKU.
                    xHeader = moCreateMessageNode(oClientInfo, oXML, rs["AmazonProductImageID"].lValue, rsMarketplaceProducts["ProductID"].lValue,
                        rsMarketplaceProducts["VariantID"].lValue, rsMarketplaceProducts["MarketplaceID"].lValue);
                    if(xHeader == null)
                        return null;
                    oXML.selectSingleNode("//AmazonEnvelope").appendChild(xHeader);                
                    rsMarketplaceProducts.MoveNext();
                }
                // The image row is stamped once after all its messages are appended; stamping
                // errors are swallowed.
                try
                {
                    if(bWithActiveEntry)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonProductImages", "ActiveCallID=" + lNewCallID.ToString(), "AmazonProductImageID=" + rs["AmazonProductImageID"].lValue.ToString());
                    if (bFlagAsUpdated)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonProductImages", "LastSubmitDate=" + DataTools.gsDateTime2Sql(DateTime.Now), "AmazonProductImageID=" + rs["AmazonProductImageID"].lValue.ToString());
                }catch{}
                rs.MoveNext();
            }
            return oXML;
        }

        /// <summary>
        /// Builds one Message with a ProductImage element for a given image row and
        /// product/variant/marketplace. The SKU comes from the loaded AmazonProduct, ImageType from
        /// the usage-type enumeration, and ImageLocation from the linked document. Returns null
        /// after writing a log entry when the product cannot be loaded.
        /// </summary>
        protected XmlNode moCreateMessageNode(dorrador.Sys.Data.ClientInfo oClientInfo, XmlDocument oXml, int lAmazonImageID,int lProductID, int lVariantID, int lMarketplaceID)
        {
            XmlNode xHead;
            XmlNode xMessage;
            XmlNode xTemp;
            AmazonProduct oProduct = new AmazonProduct();
            // The image row is re-read by ID to get ImageUsageType, DocumentID and the ProductID
            // used in the log entry.
            Recordset rsAmazonImageHelper = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonProductImages", "AmazonProductImageID=" + lAmazonImageID.ToString());
                
            // Loaded with the marketplace and variant of the matched row, not the feed's
            // MarketplaceID, so the SKU matches that listing.
            if (!oProduct.bLoad(oClientInfo,lMarketplaceID, lProductID,lVariantID))
            {
                Tools.gWriteLog(oClientInfo, "Amazonartikel für Bildübergabe konnte nicht geladen werden", "Products", rsAmazonImageHelper["ProductID"].sValue);
                return null;
            }

            xMessage = oXml.createElement("Message");
            xTemp = oXml.createElement("MessageID");
            // MessageID comes from the same record ID sequence as the product feed messages.
            xTemp.text = DataTypeFunctions.gsCStr((object)RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol"));
            xMessage.appendChild(xTemp);
            xTemp = oXml.createElement("OperationType");
            xTemp.text = "Update";
            xMessage.appendChild(xTemp);

            xHead = oXml.createElement("ProductImage");
            xTemp = oXml.createElement("SKU");
            xTemp.text = oProduct.sProperty("SKU");
            xHead.appendChild(xTemp);

            xTemp = oXml.createElement("ImageType");
            // The usage type ID is mapped to its enumeration text from the system data source.
            xTemp.text = DataMethods.gsGetDBValue(oClientInfo, "EnumerationValue", "tdAmazonImageUsageTypes", "ImageUsageTypeID=" + rsAmazonImageHelper["ImageUsageType"].lValue.ToString(),"",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            xHead.appendChild(xTemp);

            string sDocLink;
            string tmp = "";
            // The link for the image's DocumentID becomes ImageLocation; the by-reference argument
            // is not used afterwards.
            sDocLink = DocDocumentsT.gsGetDocumentLink(oClientInfo, false, rsAmazonImageHelper["DocumentID"].lValue, false, "", ref tmp);
            xTemp = oXml.createElement("ImageLocation");
            xTemp.text = sDocLink;
            xHead.appendChild(xTemp);

            xMessage.appendChild(xHead);
            return xMessage;
        }
        #endregion
    }
}
