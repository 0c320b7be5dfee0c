/*
 * Holds one payment's values in a lazily created DynamicObject and fills them from the payment
 * condition and bank data tables. gbSetPaymentCondition copies the condition's columns, and its
 * customer overload adds the default bank account. mbCollectionFlag reads a flag of the
 * condition's collection type for SalesOrderPayments.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Zahlungsbedingung eines Belegs (tdSalesOrderPayments).</summary>
    public class SalesOrderPayment
    {
        private DynamicObject moMember;
        /// <summary>
        /// Created on first access, so oMember is never null.
        /// </summary>
        public DynamicObject oMember => moMember ?? (moMember = new DynamicObject());

        /// <summary>Übernimmt die Konditionswerte aus tdPaymentConditions; false bei unbekannter Kondition.</summary>
        public bool gbSetPaymentCondition(ClientInfo oClientInfo, int lPaymentCondition)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "ConditionID,CollectionType,CashDiscountPercent1,CashDiscountPercent2,CashDiscountDuration1,CashDiscountDuration2,PaymentTarget",
                "tdPaymentConditions", "ConditionID=" + lPaymentCondition, "", "");
            // With no row for the condition ID, an error is added and oMember is left unchanged.
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei der Ermittlung der Zahlungskondition."));
                return false;
            }
            oMember.set_Prop("PaymentCondition", lPaymentCondition);
            // Every selected column except ConditionID, compared case-insensitively, is copied
            // under its own name. The ID itself is stored as PaymentCondition instead.
            foreach (Field oField in rs.Fields)
                if (oField.Name.ToLower() != "conditionid") oMember.set_Prop(oField.Name, oField.Value);
            return true;
        }

        /// <summary>Wie oben, dazu die Standardbankverbindung des Kunden (tdBankData.DefaultBank) für Einzug oder Überweisung.</summary>
        public bool gbSetPaymentCondition(ClientInfo oClientInfo, int lPaymentCondition, int lCustomerID)
        {
            if (!gbSetPaymentCondition(oClientInfo, lPaymentCondition)) return false;
            // The condition is applied first; if it fails, no bank data is looked up. BankDataID
            // gets the default 0 passed here when the customer has no default bank row.
            oMember.set_Prop("BankDataID", DataMethods.glGetDBValue(oClientInfo, "BankDataID", "tdBankData", "DefaultBank<>0 AND CustomerID=" + lCustomerID, 0));
            return true;
        }

        /// <summary>true, wenn die Einzugsart der Kondition (tdCollectionTypes) das Merkmal sField trägt.</summary>
        internal bool mbCollectionFlag(ClientInfo oClientInfo, string sField)
        {
            // Joins the stored condition to its collection type and returns true only when sField
            // is nonzero. The default 0 is passed for the case of no matching row.
            return DataMethods.glGetDBValue(oClientInfo, sField, "tdPaymentConditions pc INNER JOIN tdCollectionTypes ct ON pc.CollectionType=ct.CollectionTypeID",
                "pc.ConditionID=" + oMember.get_lProp("PaymentCondition", 0), 0) != 0;
        }
    }
}
