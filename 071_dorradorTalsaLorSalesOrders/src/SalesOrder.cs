/*
 * Holds a sales document in memory: header values as dynamic properties in oMember, plus
 * collections of positions, taxes and payments. gbNew or gbLoad reset everything first. gbNew sets
 * defaults for a fresh document, and gbInitOrderType, which calls gbInitTexts, then sets the
 * document type and its texts. gbLoad fills the header and the three collections from
 * tdSalesOrders and its child tables. The position-number helpers derive the next number from the
 * positions already in the list.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Verkaufsbeleg: Kopf in oMember (Spalten von tdSalesOrders), Positionen, Steuern, Zahlungen.</summary>
    public class SalesOrder
    {
        private DynamicObject moMember;
        /// <summary>
        /// The header object is created on first access, so oMember is never null.
        /// </summary>
        public DynamicObject oMember => moMember ?? (moMember = new DynamicObject());
        public SalesOrderPositions Positions { get; private set; } = new SalesOrderPositions();
        public SalesOrderTaxes Taxes { get; private set; } = new SalesOrderTaxes();
        public SalesOrderPayments Payments { get; private set; } = new SalesOrderPayments();
        /// <summary>
        /// An unsaved document or one that has not been loaded reports 0.
        /// </summary>
        public int lOrderID => oMember.get_lProp("OrderID", 0);

        /// <summary>
        /// New collection instances are created, so lists a caller obtained earlier keep the old
        /// contents.
        /// </summary>
        private void mClear()
        {
            moMember = new DynamicObject();
            Positions = new SalesOrderPositions();
            Taxes = new SalesOrderTaxes();
            Payments = new SalesOrderPayments();
        }

        /// <summary>Leerer Beleg mit Vorgaben: heutiges Datum, Benutzer, Betriebsstätte, Hauswährung.</summary>
        public bool gbNew(ClientInfo oClientInfo)
        {
            mClear();
            oMember.set_Prop("OrderID", 0);
            oMember.set_Prop("OrderDate", DateTime.Today);
            oMember.set_Prop("BookingDate", DateTime.Today);
            oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            // The currency comes from the CurrUnit setting with "EUR" as default. Its rate is 1
            // because it is the home currency.
            oMember.set_Prop("CurrUnit", Sys.Main.Settings.gsGetSetting(oClientInfo, "CurrUnit", "EUR"));
            oMember.set_Prop("CurrRate", 1m);
            oMember.set_Prop("PriceType", 0);
            oMember.set_Prop("OrderState", 0);
            oMember.set_Prop("Language", oClientInfo.oClientProperties.sCurrentLanguage);
            return true;
        }

        /// <summary>Übernimmt die Belegart (tdSalesOrderTypes); false bei unbekannter Art.</summary>
        public bool gbInitOrderType(ClientInfo oClientInfo, int lOrderType, bool bKeepTexts = false)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderTypes", "OrderType=" + lOrderType, "", "");
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Belegart nicht gefunden") + ": " + lOrderType);
                return false;
            }
            oMember.set_Prop("OrderType", lOrderType);
            oMember.set_Prop("OrderTypeInitials", rs["OrderTypeInitials"].sValue);
            oMember.set_Prop("IsOffer", rs["IsOffer"].lValue);
            // With bKeepTexts the current header and footer texts stay; otherwise they are
            // replaced by those of the new type.
            if (!bKeepTexts) gbInitTexts(oClientInfo);
            return true;
        }

        /// <summary>Kopf- und Fußtext aus der Belegart.</summary>
        public bool gbInitTexts(ClientInfo oClientInfo)
        {
            // This reads the OrderType already stored in the header, so it must run after
            // gbInitOrderType, or after a load, has set it.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "HeaderText,FooterText", "tdSalesOrderTypes", "OrderType=" + oMember.get_lProp("OrderType", 0), "", "");
            if (rs.EOF) return false;
            oMember.set_Prop("HeaderText", rs["HeaderText"].sValue);
            oMember.set_Prop("FooterText", rs["FooterText"].sValue);
            return true;
        }

        /// <summary>Lädt den Beleg mit Positionen (bOnlyInfos: ohne deren Varianten, bNoPositions: ohne Positionen), Steuern und Zahlungen.</summary>
        public bool gbLoad(ClientInfo oClientInfo, int lOrderID, bool bOnlyInfos = false, bool bNoPositions = false)
        {
            // The document is cleared before the lookup, so a failed load leaves an empty document
            // rather than the previous one.
            mClear();
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Beleg nicht gefunden") + ": " + lOrderID);
                return false;
            }
            DynamicObjectTools.gbInit(oMember, rs);
            // Positions come in PosIndex order. With bNoPositions the query still runs, but no
            // position is added.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderPos", "OrderID=" + lOrderID, "", "PosIndex");
            while (!bNoPositions && !rs.EOF)
            {
                var oPos = new SalesOrderPos();
                DynamicObjectTools.gbInit(oPos.oMember, rs);
                if (!bOnlyInfos) oPos.gbLoadVariants(oClientInfo);
                Positions.bAdd(oPos);
                rs.MoveNext();
            }
            // Taxes are loaded as stored and sorted by TaxKey. gbRecalcOrder rebuilds them from
            // the positions.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderTaxes", "OrderID=" + lOrderID, "", "TaxKey");
            while (!rs.EOF)
            {
                Taxes.bAdd(new SalesOrderTax { lTaxKey = rs["TaxKey"].lValue, cTaxRate = rs["TaxRate"].cValue, cTaxBase = rs["TaxBase"].cValue, cTaxValue = rs["TaxValue"].cValue });
                rs.MoveNext();
            }
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderPayments", "OrderID=" + lOrderID, "", "PaymentID");
            while (!rs.EOF)
            {
                var oPay = new SalesOrderPayment();
                DynamicObjectTools.gbInit(oPay.oMember, rs);
                Payments.bAdd(oPay);
                rs.MoveNext();
            }
            return true;
        }

        /// <summary>Nächste Positionsnummer nach der höchsten vorhandenen (Haupt-)Positionsnummer.</summary>
        public string gsGetNextPositionNumber(ClientInfo oClientInfo)
        {
            // Only the part before the first dot counts. For positions "3", "4.2" and "7.1" the
            // main numbers are 3, 4 and 7, giving "8"; with no positions the result is "1".
            int lMax = 0;
            foreach (SalesOrderPos oPos in Positions)
            {
                var s = oPos.oMember.get_sProp("PosNumber", "");
                int l = s.IndexOf('.');
                lMax = Math.Max(lMax, DataTypeFunctions.glCInt(l < 0 ? s : s.Substring(0, l)));
            }
            return (lMax + 1).ToString();
        }

        /// <summary>Positionsnummer für oPos: Nummer der vorigen Position plus eins, am Ende wie gsGetNextPositionNumber.</summary>
        public string gsGetNextPositionNumberPos(ClientInfo oClientInfo, SalesOrderPos oPos)
        {
            // Takes the last non-empty number before oPos. If oPos is not in the list, this is the
            // last numbered position overall.
            string sPrev = "";
            foreach (SalesOrderPos o in Positions)
            {
                if (ReferenceEquals(o, oPos)) break;
                if (o.oMember.get_sProp("PosNumber", "") != "") sPrev = o.oMember.get_sProp("PosNumber", "");
            }
            if (sPrev == "") return "1";
            int l = sPrev.LastIndexOf('.');
            // The last level is incremented: "4.2" gives "4.3" and "4" gives "5". No earlier
            // numbered position gives "1".
            return l < 0 ? (DataTypeFunctions.glCInt(sPrev) + 1).ToString() : sPrev.Substring(0, l + 1) + (DataTypeFunctions.glCInt(sPrev.Substring(l + 1)) + 1);
        }
    }
}
