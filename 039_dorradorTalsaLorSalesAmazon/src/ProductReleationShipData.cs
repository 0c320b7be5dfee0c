/*
 * Builds the product relationship feed for one marketplace, listing the SKUs of each parent
 * product's variants. Only marketplace rows with a nonzero VariantID are considered.
 * glGetAllRecords further limits these to unsubmitted or changed rows not held by a call, while
 * glGetRecordsToUpdate only requires that no call holds them. moCreateXmlDocument reads rows keyed
 * by ProductID, and moCreateReleationShipMessage loads the parent (variant 0) and each non-expired
 * variant to write a Relationship with a ParentSKU and Variation relations. After each message,
 * every marketplace row of that product can be tagged with the call id and the submit time. The
 * ActiveCallID IS NULL filter then keeps these rows out of later counts and documents.
 */
using System;

using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;


namespace dorrador.TalsaLor.Sales.Amazon
{
    public class ProductReleationShipData : AbstractSubmitFeed
    {
        /// <summary>
        /// Feed type reported for this feed; it pairs with the Relationship MessageType written
        /// into the envelope.
        /// </summary>
        public override String FEEDTYPE { get { return "_POST_PRODUCT_RELATIONSHIP_DATA_"; } }

        public override Int32 glGetAllRecords(ClientInfo oClientInfo)
        {
            String sWhere;
            String sFrom;
            sWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.InActive=0");
            // A row is due if it was never submitted (LastSubmit NULL) or was submitted before
            // LastChange. ActiveCallID IS NULL leaves out rows already claimed by a call, and
            // VariantID<>0 keeps only variant rows, since only variants become relations.
            sWhere = DataTools.gsClauseAnd(sWhere, "(amp.LastSubmit IS NULL OR amp.LastSubmit<LastChange)");
            sWhere = DataTools.gsClauseAnd(sWhere, "amp.ActiveCallID IS NULL");

            sWhere = DataTools.gsClauseAnd(sWhere, "amp.VariantID<>0");
            sFrom = "tdAmazonProducts ap";
            sFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";

            return DataMethods.glGetDBCount(oClientInfo, sFrom, sWhere, "DISTINCT amp.MarketplaceProductID");
        }

        /// <summary>
        /// Uses the same marketplace, unclaimed and variant filters as glGetAllRecords, but without
        /// the InActive and LastSubmit conditions, so up-to-date rows are counted too.
        /// </summary>
        public override Int32 glGetRecordsToUpdate(ClientInfo oClientInfo)
        {
            String sWhere;
            String sFrom;
            sWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            
            sWhere = DataTools.gsClauseAnd(sWhere, "amp.ActiveCallID IS NULL");
            sWhere = DataTools.gsClauseAnd(sWhere, "amp.VariantID<>0");
            sFrom = "tdAmazonProducts ap";
            sFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";

            return DataMethods.glGetDBCount(oClientInfo, sFrom, sWhere, "DISTINCT amp.MarketplaceProductID");
        }

        protected override XmlDocument moCreateXmlDocument(ClientInfo oClientInfo, Int32 lNewCallID, Boolean bWithActiveEntry = true, Boolean bFlagAsUpdated = false)
        {
            XmlDocument oXml = new XmlDocument();
            String sWhere;
            String sFrom;
            sWhere = "amp.MarketplaceID=" + MarketplaceID.ToString();
            sWhere = DataTools.gsClauseAnd(sWhere, "ap.IsActive<>0");
            sWhere = DataTools.gsClauseAnd(sWhere, "p.InActive=0");
            // Same due and unclaimed filters as the count, plus an active Amazon product and an
            // active base product. A product qualifies when at least one of its variant rows does.
            sWhere = DataTools.gsClauseAnd(sWhere, "(amp.LastSubmit IS NULL OR amp.LastSubmit<LastChange)");
            sWhere = DataTools.gsClauseAnd(sWhere, "amp.ActiveCallID IS NULL");
            sWhere = DataTools.gsClauseAnd(sWhere, "amp.VariantID<>0");
            sFrom = "tdAmazonProducts ap";
            sFrom += " INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID";
            sFrom += " INNER JOIN tdProducts p ON p.ProductID=ap.ProductID";
            XmlNode oXmlElement;
            // Page 1 is read with lMaxRecordCount as the page size; the loop reads only ProductID
            // from each row and builds one parent message per row.
            Recordset oDataRecords = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lMaxRecordCount,
                "ap.ProductID", sFrom, sWhere, "ap.ProductID", "");
            String sFeedXml = "<?xml version=\"1.0\" ?>" +
                "<AmazonEnvelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"amzn-envelope.xsd\">" +
                "</AmazonEnvelope>";
            oXml.loadXML(sFeedXml);
            oXmlElement = Tools.goCreateXMLHeader(oClientInfo, oXml, MarketplaceID);
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
            oXmlElement = oXml.createElement("MessageType");
            oXmlElement.text = "Relationship";
            oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
            while (!oDataRecords.EOF)
            {
                oXmlElement = moCreateReleationShipMessage(oClientInfo, oXml, oDataRecords["ProductID"].lValue);
                // One product that cannot be built discards the whole document and returns null;
                // tags already written for earlier products remain.
                if (oXmlElement == null)
                    return null;
                oXml.selectSingleNode("//AmazonEnvelope").appendChild(oXmlElement);
                try
                {
                    // Both updates are keyed by ProductID and MarketplaceID, so every row of the
                    // product in this marketplace is tagged, including rows that gave no relation.
                    // For example, a product with three variant rows gets all three set to
                    // lNewCallID. Exceptions are swallowed.
                    if (bWithActiveEntry)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts",
                            "ActiveCallID=" + lNewCallID.ToString(),
                            "ProductID=" + oDataRecords["ProductID"].lValue.ToString() + " AND MarketplaceID=" + MarketplaceID.ToString());
                    if (bFlagAsUpdated)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts", 
                            "LastSubmit=" + DataTools.gsDateTime2Sql(DateTime.Now),
                            "ProductID=" + oDataRecords["ProductID"].lValue.ToString() + " AND MarketplaceID=" + MarketplaceID.ToString());
                }
                catch { }
                oDataRecords.MoveNext();
            }
            return oXml;
        }

        /// <summary>
        /// Returns one Message whose Relationship names the base product's SKU as ParentSKU and
        /// adds one Variation relation per variant row. It returns null, after logging against
        /// Products, if the base product or any variant fails to load or validate.
        /// </summary>
        private XmlNode moCreateReleationShipMessage(ClientInfo oClientInfo, XmlDocument oXml, Int32 lProductID)
        {
            XmlNode oXmlMessage;
            XmlNode oXmlRelationShip;
            AmazonProduct oAmazonProduct;
            XmlNode oXmlElement;
            XmlNode oXmlRelation;

            AmazonProduct oAmazonProductTmp = new AmazonProduct();

            // Fetches this product's variant rows in this marketplace. Because pv.isexpired = 0
            // sits in the WHERE clause, rows without a matching variant are also dropped: the LEFT
            // JOIN leaves isexpired NULL for them, and NULL = 0 is not true.
            Recordset oVariants = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceProductID,tda.ProductID as ProductID,tda.VariantID as VariantID",
                "tdamazonmarketplaceproducts as tda left join tdProductVariants as pv " +
                " on tda.ProductID = pv.ProductID and tda.VariantID = pv.VariantID", 
                "pv.isexpired = 0 and pv.ProductID = " + lProductID.ToString()+ "and MarketplaceID =" + MarketplaceID.ToString(), "");
            // VariantID 0 loads the base product, whose SKU becomes ParentSKU; it must load and
            // validate before the message is started.
            if (!oAmazonProductTmp.bLoad(oClientInfo, MarketplaceID, lProductID, 0))
            {
                Tools.gWriteLog(oClientInfo, "Basis-Artikel konnte nicht geladen werden", "Products", DataTypeFunctions.gsCStr(lProductID));
                return null;
            }           
            if (!oAmazonProductTmp.bIsValid(oClientInfo))
            {
                Tools.gWriteLog(oClientInfo, "Basis-Artikel ist nicht korrekt", "Products", DataTypeFunctions.gsCStr(lProductID));
                return null;
            }

            oXmlMessage = oXml.createElement("Message");

            oXmlElement = oXml.createElement("MessageID");
            // The MessageID comes from the tdAmazonMWSMessageProtocol counter, so each parent
            // message consumes a new id.
            oXmlElement.text = DataTypeFunctions.gsCStr(RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSMessageProtocol"));
            oXmlMessage.appendChild(oXmlElement);
            oXmlElement = oXml.createElement("OperationType");
            oXmlElement.text = "Update";
            oXmlMessage.appendChild(oXmlElement);
            oXmlRelationShip = oXml.createElement("Relationship");
            oXmlElement = oXml.createElement("ParentSKU");
            oXmlElement.text = oAmazonProductTmp.sProperty("SKU");
            oXmlRelationShip.appendChild(oXmlElement);
            // Each variant row yields one Relation with the variant's SKU and Type Variation,
            // after its own load and validity check. With no variant rows, the Relationship
            // carries only ParentSKU.
            while (!oVariants.EOF)
            {
                oAmazonProduct = new AmazonProduct();

                if (!oAmazonProduct.bLoad(oClientInfo, MarketplaceID, lProductID, oVariants["VariantID"].lValue))
                {
                    Tools.gWriteLog(oClientInfo, "Variantenartikel konnte nicht geladen werden", "Products", DataTypeFunctions.gsCStr(lProductID));
                    return null;
                }
                if (!oAmazonProduct.bIsValid(oClientInfo))
                {
                    Tools.gWriteLog(oClientInfo, "Variantenartikel ist nicht korrekt", "Products", DataTypeFunctions.gsCStr(lProductID));
                    return null;
                }
                oXmlRelation = oXml.createElement("Relation");
                oXmlElement = oXml.createElement("SKU");
                oXmlElement.text = oAmazonProduct.sProperty("SKU");
                oXmlRelation.appendChild(oXmlElement);
                oXmlElement = oXml.createElement("Type");
                oXmlElement.text = "Variation";
                oXmlRelation.appendChild(oXmlElement);
                oXmlRelationShip.appendChild(oXmlRelation);
                oVariants.MoveNext();
            }
            oXmlMessage.appendChild(oXmlRelationShip);
            return oXmlMessage;
        }

    }

}
