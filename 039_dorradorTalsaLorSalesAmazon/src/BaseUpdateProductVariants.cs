/*
 * Marks a product variant's Amazon marketplace rows as changed when the variant's data changes. If
 * no tdAmazonMarketPlaceProducts row has this VariantID, the method stops. Otherwise it compares
 * the original and new XML values and, when any field differs, sets only LastChange on those rows.
 */
using System;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

//Base-Update auf Produktvariante
namespace dorrador.TalsaLor.Sales.Amazon
{
    public class BaseUpdateProductVariants : IBaseUpdate
    {
        /// <summary>
        /// Returns true on every path; an ID of 0 is not rejected and matches rows stored with
        /// VariantID 0.
        /// </summary>
        public bool gbBaseUpdate(ClientInfo oClientInfo, BaseUpdateInfo oUpdate)
        {

            int lRecordID;
            string sProds = oClientInfo.sAppPath + "\\ie50\\Base\\Products\\ProductVariants\\TableProductVariants.xml";
            string sFieldListValues = "";

            //Produktvariantennummer lesen
            lRecordID = DataTypeFunctions.glCInt(oUpdate.sRecordID);
            
            //Aktualisiert das Datum, wenn Produktvariante bereits im Amazon-Produktkatalog vorhanden ist
            if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonMarketPlaceProducts", "VariantID=" + lRecordID.ToString(), wfEnumDataSources.wfDataSourceClient))
                return true;

            string sDummy = "";
            // The built SET list serves only as a change test; the changed values themselves are
            // not written here.
            DataTools.gbBuildUpdateExpression(XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlOrigValues), XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlNewValues), sProds, ref sFieldListValues, ref sDummy, false);
            if (!string.IsNullOrEmpty(sFieldListValues))
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketPlaceProducts", "LastChange=" + DataTools.gsDateTime2Sql(DateTime.Now), "VariantID=" + lRecordID.ToString());
            return true;
        }
    }
}
