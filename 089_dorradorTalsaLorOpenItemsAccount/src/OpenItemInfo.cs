using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.OpenItems.Accounting
{
    /// <summary>A loaded customer or supplier open item (head row in oMember) with what is open and the cash discount it still allows.</summary>
    public class OpenItemInfo
    {
        public const string cnOpenItemNr = "OpenItemNr", cnCurrUnit = "CurrUnit", cnCustomerID = "CustomerID", cnSupplierID = "SupplierID";

        public DynamicObject oMember = new DynamicObject();
        public bool bCustomer { get; private set; }
        public bool bSupplier { get; private set; }
        private string msSub = "";
        private ClientInfo moClientInfo;
        private int mlOpenItemID;

        public bool bLoadOpenItemDebt(ClientInfo oClientInfo, int lOpenItemID) => mbLoad(oClientInfo, lOpenItemID, "Debt");

        public bool bLoadOpenItemCred(ClientInfo oClientInfo, int lOpenItemID) => mbLoad(oClientInfo, lOpenItemID, "Cred");

        private bool mbLoad(ClientInfo oClientInfo, int lOpenItemID, string sSide)
        {
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdOpenItems" + sSide + "Main", "OpenItemID=@ID", new QueryParams().AddParamInt("ID", lOpenItemID));
            if (oRs == null || oRs.EOF) return false;
            oMember = new DynamicObject();
            DynamicObjectTools.gbInit(oMember, oRs);
            bCustomer = sSide == "Debt";
            bSupplier = !bCustomer;
            msSub = "tdOpenItems" + sSide + "Sub";
            moClientInfo = oClientInfo;
            mlOpenItemID = lOpenItemID;
            return true;
        }

        /// <summary>Invoiced less paid and cash discount: in the item's currency, or in the internal one when sCurrUnit is another currency.</summary>
        public decimal cGetOpenAmount(string sCurrUnit) => mcSum(sCurrUnit, "Invoiced", "Payed", "CashDiscount");

        /// <summary>
        /// The cash discount a payment on dtPaymentDate may still take: percentage 1 up to its due date, else
        /// percentage 2 up to its date, of the cash-discountable invoiced amount (else all invoiced), never more than is open.
        /// </summary>
        public decimal cGetMaxCashDiscount(DateTime dtPaymentDate, string sCurrUnit)
        {
            decimal cPercent = dtPaymentDate.Date <= oMember.get_dtProp("DueDateCashDiscount1").Date ? oMember.get_cProp("CashDiscountPercentage1")
                : dtPaymentDate.Date <= oMember.get_dtProp("DueDateCashDiscount2").Date ? oMember.get_cProp("CashDiscountPercentage2") : 0;
            if (cPercent == 0) return 0;
            decimal cInvoiced = mcSum(sCurrUnit, "Invoiced");
            if (oMember.get_lProp("HasSumCashDiscountable") != 0 && mbOwnCurrency(sCurrUnit)) cInvoiced = oMember.get_cProp("SumInvoicedCashDiscountable");
            decimal cDiscount = Math.Round(cInvoiced * cPercent / 100, 2, MidpointRounding.AwayFromZero) - mcSum(sCurrUnit, "CashDiscount");
            decimal cOpen = cGetOpenAmount(sCurrUnit);
            return Math.Max(0, Math.Min(cDiscount, cOpen));
        }

        private bool mbOwnCurrency(string sCurrUnit) => string.IsNullOrEmpty(sCurrUnit) || sCurrUnit == oMember.get_sProp(cnCurrUnit);

        // Sum of the first column less the others over the item's lines (…Internal columns for a foreign sCurrUnit).
        private decimal mcSum(string sCurrUnit, string sPlus, params string[] asMinus)
        {
            string sSuffix = mbOwnCurrency(sCurrUnit) ? "" : "Internal";
            string sExpr = "ISNULL(" + sPlus + sSuffix + ",0)";
            foreach (string s in asMinus) sExpr += "-ISNULL(" + s + sSuffix + ",0)";
            return DataMethods.gcGetDBValuePQ(moClientInfo, "ISNULL(SUM(" + sExpr + "),0)", msSub, "OpenItemID=@ID", new QueryParams().AddParamInt("ID", mlOpenItemID));
        }
    }
}
