/*
 * Changes the header of an in-memory SalesOrder and recalculates it. Partner setters copy the row
 * of a customer or prospect joined with its address into the header, and can also set the currency
 * and payment condition. Address setters fill the DA* and PA* field groups either from tdAddresses
 * or from free values. Currency, price-type and taxation changes rewrite position prices or taxes
 * and then call gbRecalcOrder. gbRecalcOrder computes position values, subtotals, per-key taxes
 * and the header sums. All methods act only on the object; none of them saves.
 */
using System;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using PT = dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Kopfbezogene Methoden des Verkaufsbelegs: Kunde, Adressen, Zahlung, Summen.</summary>
    public class SalesOrderMethods
    {
        /// <summary>
        /// These columns are never copied from a partner row, so the document keeps its own ID, its
        /// audit fields and its division.
        /// </summary>
        private static readonly string[] masNoCopy = { "OrderID", "UserName", "CreationDate", "ChangeDate", "InActive", "DivisionNr" };

        private static void mCopyRow(SalesOrder o, Recordset rs, string sPrefix = "")
        {
            // Every other column becomes a header property under its own name, with DBNull stored
            // as null. Columns of the partner and address tables therefore overwrite header values
            // of the same name.
            foreach (Field f in rs.Fields)
                if (!masNoCopy.Contains(f.Name, StringComparer.OrdinalIgnoreCase))
                    o.oMember.set_Prop(sPrefix + f.Name, f.Value is DBNull ? null : f.Value);
        }

        private static bool mbSetPartner(ClientInfo oClientInfo, SalesOrder o, string sTable, string sKey, int lID, string sErr)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "a.*, t.*", sTable + " t INNER JOIN tdAddresses a ON t.AddressID=a.AddressID", "t." + sKey + "=" + lID, "", "");
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, sErr));
                return false;
            }
            mCopyRow(o, rs);
            // get_Unsafe returning null means the column is missing. A missing or empty currency
            // keeps the document's currency, and a missing or zero payment condition keeps the
            // current payments.
            if (rs.get_Unsafe("CurrencyUnit") != null && rs["CurrencyUnit"].sValue != "") o.oMember.set_Prop("CurrUnit", rs["CurrencyUnit"].sValue);
            if (rs.get_Unsafe("PaymentConditions") != null && rs["PaymentConditions"].lValue != 0) gbSetPayment(oClientInfo, o, rs["PaymentConditions"].lValue);
            return true;
        }

        /// <summary>Übernimmt Kunde und Anschrift (tdCustomers, tdAddresses) sowie dessen Zahlungskondition.</summary>
        public static bool gbSetCustomer(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lCustomerID)
        {
            if (!mbSetPartner(oClientInfo, oSalesOrder, "tdCustomers", "CustomerID", lCustomerID, "Fehler bei der Ermittlung des Kunden.")) return false;
            // Customer and prospect exclude each other: a customer clears ProspectID and sets
            // IsProspect to 0, while gbSetProspect does the reverse with -1.
            oSalesOrder.oMember.set_Prop("CustomerID", lCustomerID);
            oSalesOrder.oMember.set_Prop("ProspectID", 0);
            oSalesOrder.oMember.set_Prop("IsProspect", 0);
            return true;
        }

        /// <summary>Wie oben; lInvoiceTo ist der abweichende Rechnungsempfänger (Kunde). bRefreshPrices holt die Positionspreise für den neuen Kunden.</summary>
        public static bool gbSetCustomer(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lCustomerID, bool bRefreshPrices, bool bKeepPayment, int lInvoiceTo)
        {
            // The current condition is only remembered if the document already has payments. It is
            // needed because gbSetCustomer may replace it with the customer's own condition.
            var oPayments = oSalesOrder.Payments.lCount() > 0 ? oSalesOrder.oMember.get_lProp("PaymentCondition", 0) : 0;
            if (!gbSetCustomer(oClientInfo, oSalesOrder, lCustomerID)) return false;
            if (bKeepPayment && oPayments != 0) gbSetPayment(oClientInfo, oSalesOrder, oPayments);
            oSalesOrder.oMember.set_Prop("InvoiceTo", lInvoiceTo);
            if (bRefreshPrices)
                foreach (SalesOrderPos oPos in oSalesOrder.Positions) SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPos);
            return true;
        }

        /// <summary>Übernimmt einen Interessenten (tdProspects) als Belegempfänger.</summary>
        public static bool gbSetProspect(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lProspectID)
        {
            if (!mbSetPartner(oClientInfo, oSalesOrder, "tdProspects", "ProspectID", lProspectID, "Fehler bei der Ermittlung des Interessenten.")) return false;
            oSalesOrder.oMember.set_Prop("ProspectID", lProspectID);
            oSalesOrder.oMember.set_Prop("CustomerID", 0);
            oSalesOrder.oMember.set_Prop("IsProspect", -1);
            return true;
        }

        public static bool gbSetContact(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lContactID, bool bTransfer = false)
        {
            oSalesOrder.oMember.set_Prop("ContactID", lContactID);
            return true;
        }

        /// <summary>Setzt die Zahlungskondition als einzige Zahlung des Belegs.</summary>
        public static bool gbSetPayment(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lPaymentCondition)
        {
            var oPay = new SalesOrderPayment();
            // The condition is checked before the existing payments are cleared, so an invalid
            // condition leaves them untouched.
            if (!oPay.gbSetPaymentCondition(oClientInfo, lPaymentCondition)) return false;
            oSalesOrder.Payments.bClear();
            oSalesOrder.Payments.bAdd(oPay);
            oSalesOrder.oMember.set_Prop("PaymentCondition", lPaymentCondition);
            return true;
        }

        private static readonly string[] masAddr = { "Name1", "Name2", "Street", "Street2", "PostalCode", "City", "Country" };

        private static bool mbSetAddressID(ClientInfo oClientInfo, SalesOrder o, string sPrefix, string sIDProp, int lAddressID)
        {
            // The ID is stored before the lookup. An ID that does not exist returns false with the
            // ID set and the old address fields still present.
            o.oMember.set_Prop(sIDProp, lAddressID);
            if (lAddressID == 0)
            {
                foreach (var s in masAddr) o.oMember.set_Prop(sPrefix + s, "");
                return true;
            }
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID, "", "");
            if (rs.EOF) return false;
            foreach (var s in masAddr)
                o.oMember.set_Prop(sPrefix + s, rs.get_Unsafe(s) == null ? "" : rs[s].sValue);
            return true;
        }

        /// <summary>Lieferanschrift aus tdAddresses (DA*-Felder); 0 = Rechnungsanschrift.</summary>
        public static bool gbSetDeliveryAddressID(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lAddressID) => mbSetAddressID(oClientInfo, oSalesOrder, "DA", "DeliveryAddressID", lAddressID);

        /// <summary>Zahlungsanschrift aus tdAddresses (PA*-Felder); 0 = keine abweichende.</summary>
        public static bool gbSetPaymentAddressID(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lAddressID) => mbSetAddressID(oClientInfo, oSalesOrder, "PA", "PaymentAddressID", lAddressID);

        private static bool mbSetAddress(SalesOrder o, string sPrefix, string sIDProp, params string[] asValues)
        {
            // A free address always clears the linked address ID. Values are matched to masAddr by
            // position, and missing or null values become "".
            o.oMember.set_Prop(sIDProp, 0);
            for (int i = 0; i < masAddr.Length; i++) o.oMember.set_Prop(sPrefix + masAddr[i], i < asValues.Length ? asValues[i] ?? "" : "");
            return true;
        }

        /// <summary>Freie Lieferanschrift (DA*-Felder).</summary>
        public static bool gbSetDeliveryAddress(ClientInfo oClientInfo, ref SalesOrder oSalesOrder, string sName1, string sName2, string sStreet, string sStreet2, string sPostalCode, string sCity, string sCountry)
            => mbSetAddress(oSalesOrder, "DA", "DeliveryAddressID", sName1, sName2, sStreet, sStreet2, sPostalCode, sCity, sCountry);

        /// <summary>Freie Zahlungsanschrift (PA*-Felder).</summary>
        public static bool gbSetPaymentAddress(ClientInfo oClientInfo, ref SalesOrder oSalesOrder, string sName1, string sName2, string sStreet, string sStreet2, string sPostalCode, string sCity, string sCountry)
            => mbSetAddress(oSalesOrder, "PA", "PaymentAddressID", sName1, sName2, sStreet, sStreet2, sPostalCode, sCity, sCountry);

        /// <summary>Eigenschaften des Projekts (Entität 6100) als Attribute_* an den Beleg.</summary>
        public static bool gbSetProjectAttributes(ClientInfo oClientInfo, SalesOrder oSalesOrder)
        {
            // The row for the header's ProjectID under entity 6100 is used. A project without
            // attribute values leaves the header unchanged and still returns true.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "EntityID=6100 AND RecordID=" + oSalesOrder.oMember.get_lProp("ProjectID", 0), "", "");
            if (rs.EOF) return true;
            foreach (Field f in rs.Fields)
                if (f.Name.StartsWith("attr_", StringComparison.OrdinalIgnoreCase)) oSalesOrder.oMember.set_Prop("Attribute_" + f.Name.Substring(5).ToLower(), f.Value);
            return true;
        }

        /// <summary>Setzt das Projekt am Kopf, mit bForceRefresh auch an allen Positionen.</summary>
        public static bool gbSetProjectID(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lProjectID, bool bForceRefresh)
        {
            oSalesOrder.oMember.set_Prop("ProjectID", lProjectID);
            if (bForceRefresh)
                foreach (SalesOrderPos oPos in oSalesOrder.Positions) oPos.oMember.set_Prop("ProjectID", lProjectID);
            return true;
        }

        /// <summary>Rechnet die Preise in die neue Währung um (Kurs aus tdCurrencies, wenn dRate 0).</summary>
        public static bool gbChangeCurrency(ClientInfo oClientInfo, SalesOrder oSalesOrder, string sCurrUnit, double dRate = 0)
        {
            decimal cOld = oSalesOrder.oMember.get_cProp("CurrRate", 1);
            // If dRate is 0, the rate is looked up in tdCurrencies, with 1 passed as the default
            // value.
            decimal cNew = dRate != 0 ? (decimal)dRate : DataMethods.gcGetDBValue(oClientInfo, "CurrRate", "tdCurrencies", "CurrUnit=" + DataTools.gsStr2Sql(sCurrUnit), 1);
            if (cOld == 0 || cNew == 0) return false;
            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                oPos.oMember.set_Prop("Price", Math.Round(oPos.oMember.get_cProp("Price", 0) * cNew / cOld, 4));
            oSalesOrder.oMember.set_Prop("CurrUnit", sCurrUnit);
            oSalesOrder.oMember.set_Prop("CurrRate", cNew);
            return gbRecalcOrder(oClientInfo, oSalesOrder);
        }

        /// <summary>Wechselt zwischen Netto- (0) und Bruttopreisen (-1) und rechnet die Positionspreise um.</summary>
        public static bool gbChangePriceType(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lPriceType)
        {
            bool bGross = lPriceType != 0;
            // If the document is already in the requested mode, nothing is converted or
            // recalculated. Any non-zero lPriceType counts as gross and is stored as -1.
            if (bGross == (oSalesOrder.oMember.get_lProp("PriceType", 0) != 0)) return true;
            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
            {
                // The factor uses each position's own tax key. At 19 % the factor is 1.19, so 100
                // net becomes 119 gross and 119 gross becomes 100 net.
                decimal cFactor = 1 + gcGetTaxRate(oClientInfo, oPos.oMember.get_lProp("TaxKey", 0)) / 100;
                decimal cPrice = oPos.oMember.get_cProp("Price", 0);
                oPos.oMember.set_Prop("Price", Math.Round(bGross ? cPrice * cFactor : cPrice / cFactor, 4));
            }
            oSalesOrder.oMember.set_Prop("PriceType", bGross ? -1 : 0);
            return gbRecalcOrder(oClientInfo, oSalesOrder);
        }

        /// <summary>Setzt die Besteuerungsart und den Steuerschlüssel der Positionen neu.</summary>
        public static bool gbChangeTaxation(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lTaxation, string sEUCountry)
        {
            oSalesOrder.oMember.set_Prop("Taxation", lTaxation);
            oSalesOrder.oMember.set_Prop("TaxEUCountry", sEUCountry);
            // Each position's tax key is refreshed for the new taxation before the totals are
            // rebuilt.
            foreach (SalesOrderPos oPos in oSalesOrder.Positions) SalesOrderPosMethods.gbRefreshPosTax(oClientInfo, oSalesOrder, oPos);
            return gbRecalcOrder(oClientInfo, oSalesOrder);
        }

        /// <summary>Ersetzt $Feld$ in Kopf- und Fußtext durch die Kopfwerte.</summary>
        public static bool gbReplacePlaceHolders(ClientInfo oClientInfo, SalesOrder oSalesOrder)
        {
            foreach (var sText in new[] { "HeaderText", "FooterText" })
            {
                string s = oSalesOrder.oMember.get_sProp(sText, "");
                // Every header property can be used as a placeholder: "$OrderID$" is replaced by
                // the document ID. Names must match exactly, and unknown placeholders stay in the
                // text.
                foreach (DynamicObjectProperty p in oSalesOrder.oMember)
                    s = s.Replace("$" + p.sName + "$", DataTypeFunctions.gsCStr(p.vntValue));
                oSalesOrder.oMember.set_Prop(sText, s);
            }
            return true;
        }

        /// <summary>PosIndex fortlaufend; Positionsnummern 1, 2, … für Artikel-, Frei- und Titelpositionen.</summary>
        public static bool gbRenumberPos(ClientInfo oClientInfo, SalesOrder oSalesOrder)
        {
            int lIndex = 0, lNumber = 0;
            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
            {
                // PosIndex counts every position, deleted ones included. PosNumber is given only
                // to non-deleted product, manual, free and title positions. Text and sum positions
                // keep whatever number they had: Title, Product, Text, Product gives 1, 2,
                // unchanged, 3.
                oPos.oMember.set_Prop("PosIndex", ++lIndex);
                if (oPos.oMember.get_lProp("PosDeleted", 0) != 0) continue;
                var n = (PT)oPos.oMember.get_lProp("PosType", 0);
                if (n == PT.wfSalesPosProduct || n == PT.wfSalesPosManual || n == PT.wfFreePos || n == PT.cgSalesPosTypeTitle)
                    oPos.oMember.set_Prop("PosNumber", (++lNumber).ToString());
            }
            return true;
        }

        /// <summary>Sortiert die Positionen nach einer Eigenschaft (Zahlen numerisch) und nummeriert neu.</summary>
        public static bool gbSortPos(ClientInfo oClientInfo, SalesOrder oSalesOrder, string sProperty)
        {
            // The sort is first by the property's numeric value and then by its text, so numbers
            // sort as numbers: "2" comes before "10".
            var a = oSalesOrder.Positions.Cast<SalesOrderPos>()
                .OrderBy(o => o.oMember.get_dProp(sProperty, 0)).ThenBy(o => o.oMember.get_sProp(sProperty, "")).ToList();
            // The collection is rebuilt in the new order, and then PosIndex and PosNumber are
            // reassigned to match it.
            oSalesOrder.Positions.bClear();
            foreach (var o in a) oSalesOrder.Positions.bAdd(o);
            return gbRenumberPos(oClientInfo, oSalesOrder);
        }

        /// <summary>
        /// Tax key 0 means no tax and skips the lookup.
        /// </summary>
        internal static decimal gcGetTaxRate(ClientInfo oClientInfo, int lTaxKey) => lTaxKey == 0 ? 0 : Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey);

        /// <summary>
        /// Positionswerte der Artikel-, manuellen und Alternativpositionen: PriceS = Menge × Preis / Preiseinheit, DiscountS = −PriceS × Rabatt %,
        /// Turnover = PriceS + DiscountS (je auf 2 Stellen). In die Summen gehen nur Artikel- und manuelle Positionen: Zwischensummen
        /// seit der letzten Summen- oder Titelposition, Steuern je Steuerschlüssel und die Kopfsummen OrderSum, TaxSum, OrderSumGross.
        /// Bei Bruttopreisen (PriceType ≠ 0) sind die Positionswerte brutto und die Steuer wird herausgerechnet.
        /// </summary>
        public static bool gbRecalcOrder(ClientInfo oClientInfo, SalesOrder oSalesOrder)
        {
            bool bGross = oSalesOrder.oMember.get_lProp("PriceType", 0) != 0;
            decimal cSum = 0, cPartial = 0;
            // Taxes are rebuilt from the positions every time, so stored or loaded tax rows do not
            // carry over.
            oSalesOrder.Taxes.bClear();
            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
            {
                var o = oPos.oMember;
                if (o.get_lProp("PosDeleted", 0) != 0) continue;
                var n = (PT)o.get_lProp("PosType", 0);
                if (n == PT.cgSalesPosTypeSumPos)
                {
                    // A sum position takes the turnover of the positions since the last sum or
                    // title position, then starts a new subtotal.
                    o.set_Prop("Price", cPartial);
                    o.set_Prop("Turnover", cPartial);
                    cPartial = 0;
                    continue;
                }
                if (n == PT.cgSalesPosTypeTitle) { cPartial = 0; continue; }
                if (n != PT.wfSalesPosProduct && n != PT.wfSalesPosManual && n != PT.wfFreePos) continue;
                decimal cPriceUnit = o.get_cProp("PriceUnit", 1);
                // A price unit of 0 is treated as 1 to avoid dividing by zero.
                if (cPriceUnit == 0) cPriceUnit = 1;
                // Quantity 3, price 10.00, price unit 1 and discount 10 give PriceS 30.00,
                // DiscountS -3.00 and Turnover 27.00, with each value rounded half away from zero.
                decimal cPriceS = Math.Round(o.get_cProp("Quantity", 0) * o.get_cProp("Price", 0) / cPriceUnit, 2, MidpointRounding.AwayFromZero);
                decimal cDiscountS = Math.Round(-cPriceS * o.get_cProp("Discount", 0) / 100, 2, MidpointRounding.AwayFromZero);
                decimal cTurnover = cPriceS + cDiscountS;
                o.set_Prop("PriceS", cPriceS);
                o.set_Prop("DiscountS", cDiscountS);
                o.set_Prop("Turnover", cTurnover);
                // Alternative positions get their values but are left out of the subtotal, the
                // order sum and the taxes.
                if (n == PT.wfFreePos) continue;
                cSum += cTurnover;
                cPartial += cTurnover;
                int lTaxKey = o.get_lProp("TaxKey", 0);
                // Turnover is summed per tax key, and tax is computed once on each key's total,
                // not per position.
                var oTax = oSalesOrder.Taxes.goGetTax(lTaxKey);
                if (oTax == null)
                {
                    oTax = new SalesOrderTax { lTaxKey = lTaxKey, cTaxRate = gcGetTaxRate(oClientInfo, lTaxKey) };
                    oSalesOrder.Taxes.bAdd(oTax);
                }
                oTax.cTaxBase += cTurnover;
            }
            decimal cTaxSum = 0;
            foreach (SalesOrderTax oTax in oSalesOrder.Taxes)
            {
                if (bGross)
                {
                    // In gross mode the key's total already includes tax. At 19 %, 119.00 gives
                    // net 100.00 and tax 19.00, the tax being the remainder so that the two add up
                    // exactly.
                    decimal cNet = Math.Round(oTax.cTaxBase * 100 / (100 + oTax.cTaxRate), 2, MidpointRounding.AwayFromZero);
                    oTax.cTaxValue = oTax.cTaxBase - cNet;
                    oTax.cTaxBase = cNet;
                }
                else oTax.cTaxValue = Math.Round(oTax.cTaxBase * oTax.cTaxRate / 100, 2, MidpointRounding.AwayFromZero);
                cTaxSum += oTax.cTaxValue;
            }
            // OrderSum is always net and OrderSumGross always gross. In gross mode 119.00 gives
            // 100.00 and 119.00; in net mode 100.00 gives 100.00 and 119.00.
            oSalesOrder.oMember.set_Prop("OrderSum", bGross ? cSum - cTaxSum : cSum);
            oSalesOrder.oMember.set_Prop("TaxSum", cTaxSum);
            oSalesOrder.oMember.set_Prop("OrderSumGross", bGross ? cSum : cSum + cTaxSum);
            return true;
        }
    }
}
