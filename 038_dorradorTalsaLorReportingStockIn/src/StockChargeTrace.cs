/*
 * Supplies the report caption and info strings and declares the attribute-column state shared by
 * the other parts of the class. The group-header info string takes the "ProductID;VariantID" group
 * value, looks up the product, variant and charge details, and adds a stock status derived from
 * the summed warehouse quantity. The no-content info string is a translated message.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    /// <summary>
    /// Reporting for charge fitered by stock situation
    /// </summary>
    public partial class StockChargeTrace : IRptInterface
    {
        /// <summary>
        /// Attribute SELECT, FROM and group text, set in goGetRptHeader. The fields and tables are
        /// later appended in grsGetRptBody. As instance fields, they keep their values between
        /// calls on the same object.
        /// </summary>
        private string sAttrFields;
        private string sAttrGroupFields;
        private string sAttrTables;

        /// <summary>
        /// Returns the caption of the window
        /// </summary>
        /// <param name="oClientInfo">Client-Info</param>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Artikel-Chargenverfolgung");
        }

        /// <summary>
        /// Returns an info string of the report
        /// </summary>
        /// <param name="oClientInfo">Client-Info</param>
        /// <param name="sParams">Report settings</param>
        /// <param name="nInfoString">Info-String to return</param>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams,
            PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sResult = "";
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                Recordset oRst;
                string sGroupValue = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue");
                string[] saGroupValue = StringFunctions.Split(sGroupValue, ";");

                // Index 0 is the product ID and index 1 the variant ID, matching the order in
                // which grsGetRptBody builds RptGroupValue. The charge is matched by comparing
                // variant description with charge number, and the LEFT JOIN keeps the product line
                // when no charge matches.
                oRst = DataMethods.grsGetDBRecordset(oClientInfo, "p.ProductNumber, p.Matchcode, pv.VariantDesc, c.ExpirationDate", "tdProducts p INNER JOIN tdProductVariants pv ON p.ProductID = pv.ProductID LEFT JOIN tdCharges c ON pv.VariantDesc = c.ChargeNumber", "pv.VariantID = " + DataTypeFunctions.glCInt(saGroupValue[1]) + " AND pv.ProductID = " + DataTypeFunctions.glCInt(saGroupValue[0]));
                var quantity = DataMethods.gcGetDBValue(oClientInfo, "sum(WarehouseQuantity)", "tdStockMain inner join tdStockWarehouses on tdStockWarehouses.StockMainID = tdStockMain.StockMainID", "ProductID=" + DataTypeFunctions.glCInt(saGroupValue[0]) + " and VariantID = " + DataTypeFunctions.glCInt(saGroupValue[1]));
                string stockStatus;
                // A positive total reads as in stock and a negative one as negative stock. Zero,
                // or any value not matched by the two relational patterns, falls to the Entnommen
                // status, mirroring cboSerialState values 1, 3 and 2 in msGetClause.
                switch (quantity)
                {
                    case  > 0:
                        stockStatus = Dictionary.gsTranslate(oClientInfo, "Auf Lager");
                        break;
                    case  < 0:
                        stockStatus = Dictionary.gsTranslate(oClientInfo, "Auf Lager (negativ)");
                        break;
                    default:
                        stockStatus = Dictionary.gsTranslate(oClientInfo, "Entnommen");
                        break;
                }

                // The status is built as its own "; Status: ..." segment so it can be appended
                // after the expiration date.
                stockStatus = $"; {Dictionary.gsTranslate(oClientInfo, "Status:")} {stockStatus}";

                sResult = "$EntityProducts$" + Dictionary.gsTranslate(oClientInfo, "Artikelnummer") + ": " +
                          oRst.get_Fields("ProductNumber").sValue + "; " + Dictionary.gsTranslate(oClientInfo, "Matchcode") + ": " +
                          oRst.get_Fields("Matchcode").sValue + "; " + Dictionary.gsTranslate(oClientInfo, "Charge") + ": " +
                          oRst.get_Fields("VariantDesc").sValue + "; " + Dictionary.gsTranslate(oClientInfo, "Verfallsdatum") + ": " +
                          oRst.get_Fields("ExpirationDate").sValue + stockStatus;
            }
            else if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Es wurden keine passenden Daten gefunden.");
            }

            // Any info-string kind other than group header or no content returns the empty
            // sResult.
            return sResult;
        }
    }
}
