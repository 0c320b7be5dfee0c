/*
 * Marks a product's Amazon marketplace rows as changed when the product's data changes. If no
 * tdAmazonMarketPlaceProducts row has this ProductID, the method stops. Otherwise it compares the
 * original and new XML values and, when any field differs, sets only LastChange on those rows.
 */
using System;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;


//Produktänderung in AmazonProduktliste nachziehen
namespace dorrador.TalsaLor.Sales.Amazon
{
    public class BaseUpdateProducts : IBaseUpdate
    {
        /// <summary>
        /// Returns true on every path; an ID of 0 is not rejected and is used as given in the
        /// lookup.
        /// </summary>
        public bool gbBaseUpdate(ClientInfo oClientInfo, BaseUpdateInfo oUpdate)
        {
            int lRecordID;
            string sProds = oClientInfo.sAppPath + "\\ie50\\base\\Products\\tableproducts.xml";
            string sFieldListValues = "";

            //ProduktID einlesen
            lRecordID = DataTypeFunctions.glCInt(oUpdate.sRecordID);

            //Aktualisiert das Datum, wenn Produkt bereits im Amazon-Produktkatalog vorhanden ist
            if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonMarketPlaceProducts", "ProductID=" + lRecordID.ToString(), wfEnumDataSources.wfDataSourceClient))
                return true;

            string sDummy = "";
            // The built SET list serves only as a change test; none of the product's changed
            // values are copied into the marketplace table.
            DataTools.gbBuildUpdateExpression(XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlOrigValues), XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlNewValues), sProds, ref sFieldListValues, ref sDummy, false);
            if (!string.IsNullOrEmpty(sFieldListValues))
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketPlaceProducts", "LastChange=" + DataTools.gsDateTime2Sql(DateTime.Now), "ProductID=" + lRecordID.ToString());
            return true;
        }
    }
}
