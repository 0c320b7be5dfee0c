/*
 * Mirrors a product change into the Amazon product tables and makes sure each active main variant
 * has a row on each Amazon marketplace. The single method first updates or inserts the product's
 * tdAmazonProducts row from the change's original and new XML values. It then gathers main-variant
 * IDs and creates any tdAmazonProductVariants and tdAmazonMarketplaceProducts rows that do not
 * exist yet. Finally it stamps LastChange on all marketplace rows of the product. Rows are only
 * inserted or updated here, never deleted.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

//Änderung in Produkt vom Typ Amazon in Produktquery für MarketplaceProducts zusammenstellen
namespace dorrador.TalsaLor.Sales.Amazon
{
    public class BaseUpdateAmazonProducts : IBaseUpdate
    {
        /// <summary>
        /// Returns true on every path, including an ID of 0, and ignores the return values of the
        /// database calls, so the caller never sees a failure from this handler.
        /// </summary>
        public bool gbBaseUpdate(ClientInfo oClientInfo, BaseUpdateInfo oUpdate)
        {
            int lProductID;
            string sFieldListNames = "";
            string sFieldListValues = "";
            // This table definition is passed to both expression builders below, together with the
            // converted XML values.
            string sProds = oClientInfo.sAppPath + "\\ie50\\Sales\\Amazon\\base\\Products\\tableProductMain.xml";

            //ProduktID einlesen
            lProductID = DataTypeFunctions.glCInt(oUpdate.sRecordID);
            // An ID of 0 ends the handler before any table is read or written.
            if (lProductID==0)
                return true;

            //Base-Updates auf Datenbank AmazonProducts durchführen
            if (DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonProducts",  "ProductID=" + lProductID.ToString(), wfEnumDataSources.wfDataSourceClient))
            {
                string sDummy = "";
                // For an existing row, the builder compares the original values with the new ones
                // and fills sFieldListValues with a SET list; sDummy receives an output that this
                // code does not use.
                DataTools.gbBuildUpdateExpression(XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlOrigValues), XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlNewValues), sProds, ref sFieldListValues, ref sDummy, false);
                // An empty list means no field differs, so no update runs and ChangeDate and
                // ChangeUser keep their old values.
                if (!string.IsNullOrEmpty(sFieldListValues))
                {
                    // The leading commas append the audit columns to the builder's list, so a list
                    // "A=1" becomes "A=1,ChangeDate=…,ChangeUser=…".
                    sFieldListValues += ",ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now);
                    sFieldListValues += ",ChangeUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonProducts", sFieldListValues, "ProductID=" + lProductID.ToString());
                }
            }
            else
            {
                string sDummy = "";
                // For a new row, the builder fills matching lists of column names and values, and
                // both must be non-empty for the INSERT to be well formed.
                DataTools.gbBuildInsertExpression(XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlNewValues), sProds, ref sFieldListNames, ref sFieldListValues, ref sDummy);
                if (!string.IsNullOrEmpty(sFieldListNames) && !string.IsNullOrEmpty(sFieldListValues))
                {
                    // Names and values are appended in the same order, which keeps each column
                    // aligned with its value.
                    sFieldListNames += ",CreationDate,CreationUser";
                    sFieldListValues += "," + DataTools.gsDateTime2Sql(DateTime.Now);
                    sFieldListValues += "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAmazonProducts(" + sFieldListNames + ")VALUES(" + sFieldListValues + ")");
                }
            }

            //List of active Variants (original Variant defined as main variant, all other active Variants as subvariants)
            string sVariantIDs = "";
            // Collects the main variant of each non-expired variant; several variants can yield
            // the same main ID, so the list may repeat IDs, which the IN clause below accepts.
            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "VariantID", "tdProductVariants", "IsExpired = 0 and ProductID=" + lProductID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            while (!oRs.EOF)
            {
                int lMainVariantID = Stock.StockVariants.StockVariant.glGetMainVariantID(oClientInfo, lProductID, oRs.get_Item("VariantID").lValue);
                // Zero results are skipped: results 7, 0 and 7 give the list "7,7".
                if (lMainVariantID != 0)
                {
                    if (!string.IsNullOrEmpty(sVariantIDs))
                        sVariantIDs += ",";
                    sVariantIDs += lMainVariantID.ToString();
                }
                oRs.MoveNext();
            }
            // With no main variants the list becomes "0", which keeps "IN (0)" valid SQL; it then
            // matches only a variant stored with ID 0.
            if (string.IsNullOrEmpty(sVariantIDs))
                sVariantIDs = "0";

            //Active product variants
            oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductVariants",
              "IsExpired = 0 and ProductID=" + lProductID.ToString() +
              " AND VariantID IN (" + sVariantIDs + ")", "", "", wfEnumDataSources.wfDataSourceClient);
            // All marketplaces are loaded once and reused for every variant below.
            Recordset oRsMarketPlaces = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketPlaces", "", "", "", wfEnumDataSources.wfDataSourceClient);

            //Ohne variante Sonderbehandlung
            if (oRs.EOF)
            {
                //Fügt für jeden marktplatz ein tdAmazonMarketplaceProduct ein
                while (!oRsMarketPlaces.EOF)
                {
                    // Without any active variant, the product gets one marketplace row per
                    // marketplace with VariantID 0, inserted only if it is missing, so repeated
                    // runs add no duplicates.
                    if (!DataMethods.gbDBExists(oClientInfo, "MarketplaceProductID",
                        "tdAmazonMarketplaceProducts", "ProductID=" + lProductID.ToString() +
                        " AND MarketplaceID=" + oRsMarketPlaces.get_Item("MarketplaceID").lValue.ToString() + " AND VariantID=0", wfEnumDataSources.wfDataSourceClient))
                    {
                        //Erstelle neues Produkt (ohne varianten)

                        string sStmt = "INSERT INTO tdAmazonMarketplaceProducts(MarketplaceProductID,MarketplaceID,ProductID,VariantID,CreationDate,CreationUser)" +
                        "VALUES($1$,$2$,$3$,$4$,$5$,$6$)";
                        // Each new row draws its own key from RecordID.glGetNextRecordID for this
                        // table.
                        sStmt = StringFunctions.Replace(sStmt, "$1$", RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMarketplaceProducts"), true);
                        sStmt = StringFunctions.Replace(sStmt, "$2$", oRsMarketPlaces.get_Item("MarketplaceID").lValue, true);
                        sStmt = StringFunctions.Replace(sStmt, "$3$", lProductID, true);
                        sStmt = StringFunctions.Replace(sStmt, "$4$", 0, true);
                        sStmt = StringFunctions.Replace(sStmt, "$5$", DataTools.gsDateTime2Sql(DateTime.Now), true);
                        sStmt = StringFunctions.Replace(sStmt, "$6$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), true);
                        DataMethods2.glDBExecute(oClientInfo, sStmt);
                    }
                    oRsMarketPlaces.MoveNext();
                }
            }
            else
                while (!oRs.EOF)
                {
                    // For each active main variant, the code first ensures a
                    // tdAmazonProductVariants row exists and then ensures one marketplace row per
                    // marketplace.
                    if (!DataMethods.gbDBExists(oClientInfo, "VariantID",
                        "tdAmazonProductVariants", "ProductID=" + lProductID.ToString() + " AND VariantID=" + oRs.get_Item("VariantID").lValue.ToString(), wfEnumDataSources.wfDataSourceClient))
                    {
                        //Erstelle fehlende Produktvariante
                        string sStmt = "INSERT INTO tdAmazonProductVariants(ProductID,VariantID,CreationDate,CreationUser)"+
                        "VALUES($1$,$2$,$3$,$4$)";
                        sStmt = StringFunctions.Replace(sStmt, "$1$", lProductID, true);
                        sStmt = StringFunctions.Replace(sStmt, "$2$", oRs.get_Item("VariantID").lValue, true);
                        sStmt = StringFunctions.Replace(sStmt, "$3$", DataTools.gsDateTime2Sql(DateTime.Now), true);
                        sStmt = StringFunctions.Replace(sStmt, "$4$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), true);
                        DataMethods2.glDBExecute(oClientInfo, sStmt);
                    }

                    //Fügt für jeden marktplatz ein tdAmazonMarketplaceProduct ein
                    oRsMarketPlaces.MoveFirst();
                    // The MoveFirst above is required because the inner loop leaves the
                    // marketplace recordset at EOF; without it, only the first variant would get
                    // marketplace rows.
                    while (!oRsMarketPlaces.EOF)
                    {
                        // The existence check includes the variant, so each product, marketplace
                        // and variant combination gets at most one row from this code.
                        if (!DataMethods.gbDBExists(oClientInfo, "MarketplaceProductID",
                            "tdAmazonMarketplaceProducts", "ProductID=" + lProductID.ToString() +
                            " AND MarketplaceID=" + oRsMarketPlaces.get_Item("MarketplaceID").lValue.ToString() +
                            " AND VariantID=" + oRs.get_Item("VariantID").lValue.ToString(), wfEnumDataSources.wfDataSourceClient))
                        {
                            //Erstelle neues Produkt
                            string sStmt = "INSERT INTO tdAmazonMarketplaceProducts(MarketplaceProductID,MarketplaceID,ProductID,VariantID,CreationDate,CreationUser)"+
                            "VALUES($1$,$2$,$3$,$4$,$5$,$6$)";
                            sStmt = StringFunctions.Replace(sStmt, "$1$", RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMarketplaceProducts"), true);
                            sStmt = StringFunctions.Replace(sStmt, "$2$", oRsMarketPlaces.get_Item("MarketplaceID").lValue, true);
                            sStmt = StringFunctions.Replace(sStmt, "$3$", lProductID, true);
                            sStmt = StringFunctions.Replace(sStmt, "$4$", oRs.get_Item("VariantID").lValue, true);
                            sStmt = StringFunctions.Replace(sStmt, "$5$", DataTools.gsDateTime2Sql(DateTime.Now), true);
                            sStmt = StringFunctions.Replace(sStmt, "$6$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), true);
                            DataMethods2.glDBExecute(oClientInfo, sStmt);
                        }
                        oRsMarketPlaces.MoveNext();
                    }

                    oRs.MoveNext();
                }

            //Updatezeit aktualisieren
            DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts", "LastChange=" + DataTools.gsDateTime2Sql(DateTime.Now), "ProductID=" + lProductID.ToString());
            // LastChange was just set on every marketplace row of the product, whether or not any
            // row was inserted or the product row changed.
            return true;
        }
    }
}
