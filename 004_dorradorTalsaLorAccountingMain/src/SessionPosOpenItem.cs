using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>An open item created or paid by a session position (tdBookingSessionPosOpenItems).</summary>
    public class SessionPosOpenItem
    {
        public static class Properties
        {
            public const string OpenItemNumber = "OpenItemNumber", PayedAmount = "PayedAmount", ValutaDate = "ValutaDate";
        }

        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>A new item of the position: number and dates from its document, no amounts, no payment terms.</summary>
        public bool bInitCreation(ClientInfo oClientInfo, SessionPos oSessionPos)
        {
            var o = oSessionPos.oMember;
            oMember.set_Prop("SessionPosID", o.get_lProp("PosID", 0));
            oMember.set_Prop("OpenItemNumber", o.get_sProp("DocumentNumber", ""));
            oMember.set_Prop("TaxKey", o.get_lProp("TaxKey", 0));
            oMember.set_Prop("ValutaDate", o.get_dtProp("DocumentDate", o.get_dtProp("BookingDate", DateTime.Today)));
            foreach (string s in new[] { "InvoicedAmount", "InvoicedAmountInternal", "PayedAmount", "PayedAmountInternal", "CashDiscount", "CashDiscountInternal" })
                oMember.set_Prop(s, 0m);
            oMember.set_Prop("PaymentCondition", 0);
            oMember.set_Prop("SetCompleted", 0);
            return true;
        }

        /// <summary>Takes over the terms of payment condition lConditionID: collection type, target, cash discounts and the valuta date.</summary>
        public bool bSetPaymentCondition(ClientInfo oClientInfo, int lConditionID)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPaymentConditions", "ConditionID=" + lConditionID);
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Zahlungsbedingung existiert nicht.") + " " + lConditionID);
                return false;
            }
            oMember.set_Prop("PaymentCondition", lConditionID);
            foreach (string s in new[] { "CollectionType", "PaymentTarget", "CashDiscountPercent1", "CashDiscountDuration1", "CashDiscountPercent2", "CashDiscountDuration2" })
                oMember.set_Prop(s, rs[s].Value);
            DateTime dtBase = oMember.get_dtProp("ValutaDate", DateTime.Today);
            oMember.set_Prop("ValutaDate", Sys.Main.PaymentConditions.gdtGetValutaDate(oClientInfo, lConditionID, dtBase));
            return true;
        }

        /// <summary>The payment condition of the customer or supplier of the position (the side that is a personal account).</summary>
        public bool bSetPaymentCondition(ClientInfo oClientInfo, SessionPos oSessionPos)
        {
            int lCondition = oSessionPos.glGetPartnerPaymentCondition(oClientInfo);
            return lCondition == 0 || bSetPaymentCondition(oClientInfo, lCondition);
        }
    }
}
