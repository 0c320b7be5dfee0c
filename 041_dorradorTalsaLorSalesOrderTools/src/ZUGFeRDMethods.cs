/*
 * Supplies two values for an order's electronic invoice: a tax key for a tax percent and a buyer
 * reference. The tax key is first looked up in tdTaxKeys by description and rate. Only if that
 * lookup gives nothing and the client's Country property is German does a fixed mapping by rate
 * apply, partly depending on the booking date and on which key rows exist. The buyer reference is
 * taken from the order, then from the invoice-to customer, then from the order's customer, and is
 * stored on the order.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;


namespace dorrador.TalsaLor.Sales.OrderTools
{
    public class ZUGFeRDMethods
    {

        public static string gsGetTaxKey(ClientInfo oClientInfo, decimal cTaxPercent )
        {
                string lsReturn="";
            // Positive rates match an input-tax key by description pattern and exact rate; zero or
            // negative rates match the key described as without input tax.
            if(cTaxPercent>0)
                lsReturn= DataMethods.gsGetDBValue(oClientInfo, "TaxKey", "tdTaxKeys"
                                        , $@"(TaxKeyDesc LIKE '%Vorsteuer%Invest%')  AND TaxRate ={cTaxPercent.gs2Sql()}");
            else
                lsReturn = DataMethods.gsGetDBValue(oClientInfo, "TaxKey", "tdTaxKeys"
                                        , $@"TaxKeyDesc ='ohne Vorsteuer' ");
            if (lsReturn.bIsNullOrEmpty() )
            {
                // Lowercasing lets "DE", "de", "D" and "d" all reach the fallback mapping; any
                // other country leaves the result as the lookup returned it.
                string tsLanguage = StringFunctions.LCase(GeneralProperties.gsGetGeneralProperty(oClientInfo, "Country"));
                if(tsLanguage=="de" || tsLanguage=="d")
                {
                    if(cTaxPercent==0)
                    {
                        lsReturn= "0";
                    }
                    else if(cTaxPercent == 19)
                    {
                        // Key 1004 is used only for bookings after the cutoff date and only if
                        // that row exists; otherwise 19 percent falls back to 1002.
                        if (oClientInfo.oClientProperties.dtBookingDate > new DateTime(2020, 12, 31))
                        {
                            if (DataMethods.gbDBExists(oClientInfo, "TaxKey", "tdTaxKeys", $"TaxKey=1004"))
                                lsReturn = "1004";
                        }
                        if( lsReturn.bIsNullOrEmpty())
                            lsReturn = "1002";
                    }
                    else if (cTaxPercent == 7)
                    {
                        // Same rule as for 19 percent: 2002 if booked after the cutoff and
                        // present, else 2000.
                        if (oClientInfo.oClientProperties.dtBookingDate > new DateTime(2020, 12, 31))
                        {
                            if (DataMethods.gbDBExists(oClientInfo, "TaxKey", "tdTaxKeys", $"TaxKey=2002"))
                                lsReturn = "2002";
                        }
                        if(lsReturn.bIsNullOrEmpty())
                            lsReturn = "2000";
                    }
                    else if (cTaxPercent == 16)
                        lsReturn = "1003";
                    else if (cTaxPercent == 5)
                        lsReturn = "2001";
                }
            }
            // A rate with no mapping, such as 10, returns the lookup's result, which may be empty.
            return lsReturn;
        }

        internal static string gsGetBuyerReference(ClientInfo oClientInfo, DynamicObject oOrderMembers)
        {
            string lsReturn= oOrderMembers.get_sProp("BuyerReference");
            // A reference that is only whitespace counts as missing.
            if(string.IsNullOrWhiteSpace(lsReturn))
            {
                int liInvoiceTo= oOrderMembers.get_lProp("InvoiceTo");
                // The invoice-to customer is checked first; zero or a negative value means none is
                // set.
                if(liInvoiceTo>0)
                {
                    lsReturn = DataMethods.gsGetDBValue(oClientInfo, "BuyerReference", "tdCustomers", $"CustomerID={liInvoiceTo}");
                }
                if (string.IsNullOrWhiteSpace(lsReturn))
                {
                    lsReturn = DataMethods.gsGetDBValue(oClientInfo, "BuyerReference", "tdCustomers", $"CustomerID={oOrderMembers.get_lProp("CustomerID")}");
                }
                // The result is stored even when empty, so the order carries the resolved value.
                oOrderMembers.set_Prop("BuyerReference", lsReturn);
            }
            return lsReturn;
        }
    }
}
