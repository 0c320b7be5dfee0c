/*
 * Holds a purchase order's payment data as dynamic properties and keeps payments in an ordered
 * list. A payment is filled in one of two ways. gbSetPaymentCondition reads a payment condition
 * row and also takes card data from the linked collection type. gbSetCreditCard sets the card
 * values directly. sXml then writes every property as an element. The list asks each payment
 * whether its condition is a card payment, costing one database lookup per payment, and picks a
 * default payment, marking the first one when none is flagged.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.TalsaLor.Purchase.Orders.PurchaseOrderTools;

namespace dorrador.TalsaLor.Purchase.Orders
{
    public class PurchaseOrderPayment
    {
        private DynamicObject moDynamic;
        /// <summary>
        /// Created on first access, so callers never get null and a fresh payment starts with no
        /// properties.
        /// </summary>
        public DynamicObject oMember => moDynamic ?? (moDynamic = new DynamicObject());

        /// <summary>
        /// Stores the five card values unchanged and always returns true; the client info is not
        /// used. The list calls it only for payments whose condition is a card payment.
        /// </summary>
        public bool gbSetCreditCard(ClientInfo oClientInfo, string sCreditCard, string sCreditCardNumber,
            int lCreditCardValidTo, string sCreditCardPermission = "", string sCreditCardHolder = "")
        {
            oMember.set_Prop("CreditCard", sCreditCard);
            oMember.set_Prop("CreditCardNumber", sCreditCardNumber);
            oMember.set_Prop("CreditCardValidTo", lCreditCardValidTo);
            oMember.set_Prop("CreditCardPermission", sCreditCardPermission);
            oMember.set_Prop("CreditCardHolder", sCreditCardHolder);
            return true;
        }

        public string sXml()
        {
            var oXml = new FastString();
            oXml.bAppend("<tdPurchaseOrderPayments>" + StringFunctions.vbCrLf());
            // Properties are written in the order the dynamic object enumerates them, and each
            // name is used as the element name unchanged.
            foreach (DynamicObjectProperty oProp in oMember)
                oXml.bAppend("<" + oProp.sName + ">" + gsFormatVariantValue(oProp.vntValue) + "</" + oProp.sName + ">" +
                             StringFunctions.vbCrLf());
            oXml.bAppend("</tdPurchaseOrderPayments>" + StringFunctions.vbCrLf());
            return oXml.sString;
        }

        public bool bCreditCard(ClientInfo oClientInfo)
        {
            // Looks up the flag through the condition's collection type. A payment with no
            // PaymentCondition property queries ConditionID=0. Any nonzero result counts as a card
            // payment.
            if (DataMethods.glGetDBValue(oClientInfo, "IsCreditCard",
                    "tdPaymentConditions INNER JOIN tdCollectionTypes ON tdPaymentConditions.CollectionType = tdCollectionTypes.CollectionTypeID",
                    "ConditionID=" + oMember.get_lProp("PaymentCondition", 0)) != 0)
                return true;
            return false;
        }

        public bool gbSetPaymentCondition(ClientInfo oClientInfo, int lPaymentCondition)
        {
            // Columns read from tdPaymentConditions. The loop below copies each into a property of
            // the same name, except ConditionID.
            var vntProps = new[]
            {
                "ConditionID", "CollectionType", "CashDiscountPercent1", "CashDiscountPercent2", "CashDiscountDuration1",
                "CashDiscountDuration2", "PaymentTarget"
            };
            var oRs = DataMethods.grsGetDBRecordset(oClientInfo, StringFunctions.Join(vntProps, ","),
                "tdPaymentConditions", "ConditionID=" + lPaymentCondition);
            // No row for the condition: a translated error is added to the client's error list and
            // no property is changed.
            if (oRs.EOF)
            {
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo,
                    "Fehler bei der Ermittlung der Zahlungskondition."));
                return false;
            }

            for (var i = 0; i <= BasicFunctions.UBound(vntProps); i++)
            {
                string sProp;
                switch (vntProps[i])
                {
                    case "ConditionID":
                        // Stored as PaymentCondition because bCreditCard and
                        // lDefaultPaymentCondition read that name.
                        sProp = "PaymentCondition";
                        break;
                    default:
                        sProp = vntProps[i];
                        break;
                }

                oMember.set_Prop(sProp, oRs.get_Fields(vntProps[i]).Value);
            }

            var sCollectionType = oRs.get_Item("CollectionType").sValue;
            // A missing collection type row is not an error: the method still returns true, with
            // only the condition values set.
            oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCollectionTypes",
                "CollectionTypeID=" + DataTools.gsStr2Sql(sCollectionType));
            if (!oRs.EOF)
                if (oRs.get_Item("IsCreditCard").bValue)
                {
                    oMember.set_Prop("CreditCard", oRs.get_Item("CreditCard").sValue);
                    oMember.set_Prop("CreditCardNumber", oRs.get_Item("CreditCardNumber").sValue);
                    oMember.set_Prop("CreditCardHolder", oRs.get_Item("CreditCardHolder").sValue);
                    // Packs year and month into one number, year times 1000 plus month, so year 25
                    // and month 7 give 25007.
                    oMember.set_Prop("CreditCardValidTo",
                        oRs.get_Item("CreditCardValidToYear").lValue * 1000 + oRs.get_Item("CreditCardValidToMonth").lValue);
                }

            return true;
        }
    } // class PurchaseOrderPayment

    public class PurchaseOrderPayments : IEnumerable
    {
        /// <summary>
        /// Created lazily by bAdd and GetEnumerator and set to null by bClear; lCount treats null
        /// as empty.
        /// </summary>
        private Collection mcolPositions;

        [IndexerName("oItem")]
        public PurchaseOrderPayment this[int lIndex]
        {
            get
            {
                // Any failure, such as a missing position or key, a null list or an item of
                // another type, returns null instead of throwing.
                try
                {
                    return (PurchaseOrderPayment)mcolPositions[lIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        [IndexerName("oItem")]
        public PurchaseOrderPayment this[string sIndex]
        {
            get
            {
                try
                {
                    return (PurchaseOrderPayment)mcolPositions[sIndex];
                }
                catch
                {
                    return null;
                }
            }
        }

        public int lCount()
        {
            if (mcolPositions == null) return 0;
            return mcolPositions.Count();
        }

        public bool bAdd(PurchaseOrderPayment oPurchasePayment, int lPos = -1)
        {
            if (mcolPositions == null) mcolPositions = new Collection();
            // A negative or too large position appends at the end; otherwise the payment is
            // inserted at lPos with an empty key.
            if (lPos < 0 || lPos > mcolPositions.Count())
                mcolPositions.Add(oPurchasePayment);
            else
                mcolPositions.Add(oPurchasePayment, "", lPos);
            return true;
        }

        public bool bRemove(int lIndex)
        {
            if (mcolPositions == null) return false;
            // Only indexes above the count are rejected here; any other invalid index is left to
            // Remove.
            if (lIndex > mcolPositions.Count()) return false;
            mcolPositions.Remove(lIndex);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            // Creates an empty list so foreach works on a payments object that never had an entry.
            if (mcolPositions == null) mcolPositions = new Collection();
            return mcolPositions.GetEnumerator();
        }

        public bool bClear()
        {
            mcolPositions = null;
            return true;
        }

        public bool get_bCreditCard(ClientInfo oClientInfo)
        {
            return bCreditCard(oClientInfo);
        }

        public bool bCreditCard(ClientInfo oClientInfo)
        {
            if (lCount() == 0) return false;
            for (var l = 0; l <= lCount() - 1; l++)
            {
                var oPayment = this[l];
                if (oPayment.bCreditCard(oClientInfo)) return true;
            }

            return false;
        }

        public bool gbSetCreditCard(ClientInfo oClientInfo, string sCreditCard, string sCreditCardNumber,
            int lCreditCardValidTo, string sCreditCardPermission, string sCreditCardHolder)
        {
            // Returns false only for an empty list. Otherwise it returns true, even when no
            // payment is a card payment and nothing was set.
            if (lCount() == 0) return false;
            for (var l = 0; l <= lCount() - 1; l++)
            {
                var oPayment = this[l];
                if (oPayment.bCreditCard(oClientInfo))
                    oPayment.gbSetCreditCard(oClientInfo, sCreditCard, sCreditCardNumber, lCreditCardValidTo,
                        sCreditCardPermission, sCreditCardHolder);
            }

            return true;
        }

        public PurchaseOrderPayment oDefaultPayment
        {
            get
            {
                if (lCount() == 0) return null;
                // A single payment is the default without its IsDefault flag being checked.
                if (lCount() == 1) return this[0];
                for (var l = 0; l <= lCount() - 1; l++)
                {
                    var oPayment = this[l];
                    if (oPayment.oMember.get_bProp("IsDefault")) return oPayment;
                }

                var oFirst = this[0];
                // When no payment is flagged, the first one gets IsDefault. Later calls then find
                // it in the loop, and its sXml output includes the flag.
                oFirst.oMember.set_Prop("IsDefault", -1);
                return oFirst;
            }
        }

        public int lDefaultPaymentCondition
        {
            get
            {
                var oPayment = oDefaultPayment;
                // 0 when the list is empty or the default payment has no PaymentCondition.
                if (oPayment != null) return oPayment.oMember.get_lProp("PaymentCondition", 0);
                return 0;
            }
        }
    } // class PurchaseOrderPayments
}
