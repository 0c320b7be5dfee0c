/*
 * Checks, consumes and prices coupon numbers. glCheckCoupon tests that the number exists, its
 * validity window, and usage according to the campaign's MultiUse mode. glSetCouponUsed records a
 * use, in a way that lets the MultiUse 2 check count used rows per address. gcGetCouponPrice and
 * gbCheckMinPosSum express the campaign's value and minimum sum in the document's price type
 * through mcToPriceType. glCreateNewNumber issues fresh random numbers, and the remaining value of
 * MultiUse 3 coupons comes from CouponNumberMethods.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Coupons
{
    /// <summary>
    /// Gutscheine: tdCoupons (Aktion: Artikel, Gültigkeit, Wert oder Prozent, MultiUse 0 = einmal, 1 = beliebig,
    /// 2 = einmal je Adresse, 3 = Wertgutschein mit Restwert) und tdCouponNumbers (einzelne Nummern, CouponUsed, AddressID).
    /// </summary>
    public class CouponMethods
    {
        /// <summary>
        /// Result of glCheckCoupon, tested in the order invalid, expired, consumed. The first
        /// failing test decides.
        /// </summary>
        public enum wfSalesCouponErrors
        {
            wfCouponOk = 0,
            wfCouponInvalid = 1,
            wfCouponExpired = 2,
            wfCouponConsumed = 3
        }

        /// <summary>
        /// A null number is looked up as an empty string. An unknown number gives 0.
        /// </summary>
        public static int glGetNumberID(ClientInfo oClientInfo, string sCouponNumber) =>
            DataMethods.glGetDBValue(oClientInfo, "NumberID", "tdCouponNumbers", "CouponNumber=" + DataTools.gsStr2Sql(sCouponNumber ?? ""), 0);

        public static int glGetCouponID(ClientInfo oClientInfo, int lNumberID) => DataMethods.glGetDBValue(oClientInfo, "CouponID", "tdCouponNumbers", "NumberID=" + lNumberID, 0);

        public static int glGetProductID(ClientInfo oClientInfo, int lCouponID) => DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdCoupons", "CouponID=" + lCouponID, 0);

        /// <summary>Prüft Nummer, Gültigkeitszeitraum und Verbrauch (bei MultiUse 2 je Adresse).</summary>
        public static wfSalesCouponErrors glCheckCoupon(ClientInfo oClientInfo, string sCouponNumber, int lAddressID)
        {
            // Joins the number with its campaign. No row means the number is unknown.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "n.CouponUsed, c.MultiUse, c.ValidFrom, c.ValidTo", "tdCouponNumbers n INNER JOIN tdCoupons c ON c.CouponID=n.CouponID",
                "n.CouponNumber=" + DataTools.gsStr2Sql(sCouponNumber ?? ""), "", "");
            if (rs.EOF) return wfSalesCouponErrors.wfCouponInvalid;
            // Each bound is checked only when it holds a date. A ValidTo equal to today still
            // passes, and a ValidFrom after today counts as expired as well.
            if (DataTypeFunctions.gbDate(rs["ValidFrom"].Value) && rs["ValidFrom"].dtValue > DateTime.Today
                || DataTypeFunctions.gbDate(rs["ValidTo"].Value) && rs["ValidTo"].dtValue < DateTime.Today) return wfSalesCouponErrors.wfCouponExpired;
            int lMultiUse = rs["MultiUse"].lValue;
            // MultiUse 0 is consumed once its own row is marked used. MultiUse 1 gets no usage
            // check at all.
            if (lMultiUse == 0 && rs["CouponUsed"].lValue != 0) return wfSalesCouponErrors.wfCouponConsumed;
            // MultiUse 3 is consumed when the remaining value, counted over every order (except
            // order ID 0), is 0 or less.
            if (lMultiUse == 3 && CouponNumberMethods.gcGetCurrentCouponNumberValue(oClientInfo, glGetNumberID(oClientInfo, sCouponNumber), 0) <= 0) return wfSalesCouponErrors.wfCouponConsumed;
            // MultiUse 2 counts used rows with this number text and this address. Such rows are
            // the copies that glSetCouponUsed creates, so one address can use the number only
            // once.
            if (lMultiUse == 2 && DataMethods.glGetDBCount(oClientInfo, "tdCouponNumbers", "CouponUsed<>0 AND AddressID=" + lAddressID + " AND CouponNumber=" + DataTools.gsStr2Sql(sCouponNumber), "*") > 0)
                return wfSalesCouponErrors.wfCouponConsumed;
            return wfSalesCouponErrors.wfCouponOk;
        }

        /// <summary>
        /// Verbucht die Nummer für Adresse und Ansprechpartner. Bei mehrfach nutzbaren Aktionen (MultiUse 1, 2) entsteht
        /// eine eigene verbrauchte Nummer gleichen Texts, deren ID zurückgegeben wird; sonst die verbrauchte Nummer selbst.
        /// </summary>
        public static int glSetCouponUsed(ClientInfo oClientInfo, int lNumberID, int lAddressID, int lContactID = 0)
        {
            int lCouponID = glGetCouponID(oClientInfo, lNumberID);
            int lMultiUse = DataMethods.glGetDBValue(oClientInfo, "MultiUse", "tdCoupons", "CouponID=" + lCouponID, 0);
            // Marks the row as used with today's date and links address and contact. This SET text
            // is applied to whichever row ends up in lNumberID.
            string sSet = "CouponUsed=-1,UsedDate=" + DataTools.gsDate2Sql(DateTime.Today) + ",AddressID=" + lAddressID + ",ContactID=" + lContactID;
            // For MultiUse 1 and 2 the original row stays unused, so the number remains valid. A
            // copy with a new ID, the same CouponID and the same number text receives the use, and
            // its ID is returned.
            if (lMultiUse == 1 || lMultiUse == 2)
            {
                int lNew = RecordID.glGetNextRecordID(oClientInfo, "tdCouponNumbers");
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCouponNumbers (NumberID,CouponID,CouponNumber) SELECT " + lNew + ",CouponID,CouponNumber FROM tdCouponNumbers WHERE NumberID=" + lNumberID);
                lNumberID = lNew;
            }
            // MultiUse 0 and 3 mark the original row itself.
            DataMethods2.glDBUpdate(oClientInfo, "tdCouponNumbers", sSet, "NumberID=" + lNumberID);
            return lNumberID;
        }

        /// <summary>
        /// True only when exactly one row was updated. AddressID and ContactID are left in place.
        /// </summary>
        public static bool gbResetCouponUsed(ClientInfo oClientInfo, int lNumberID) =>
            DataMethods2.glDBUpdate(oClientInfo, "tdCouponNumbers", "CouponUsed=0,UsedDate=NULL", "NumberID=" + lNumberID) == 1;

        /// <summary>Neue Gutscheinnummer (10 Zeichen, eindeutig) zur Aktion; gibt die NumberID zurück.</summary>
        public static int glCreateNewNumber(ClientInfo oClientInfo, int lCouponID)
        {
            // An alphabet of 32 characters, from which each of the 10 positions is drawn.
            const string sChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            // A new Random per call, used only for drawing characters.
            var oRnd = new Random();
            string sNumber;
            do
            {
                var a = new char[10];
                for (int i = 0; i < a.Length; i++) a[i] = sChars[oRnd.Next(sChars.Length)];
                sNumber = new string(a);
            } while (glGetNumberID(oClientInfo, sNumber) != 0);
            int lNumberID = RecordID.glGetNextRecordID(oClientInfo, "tdCouponNumbers");
            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCouponNumbers (NumberID,CouponID,CouponNumber,CouponUsed) VALUES (" + lNumberID + "," + lCouponID + "," + DataTools.gsStr2Sql(sNumber) + ",0)");
            return lNumberID;
        }

        /// <summary>Betrag in der Preisart des Belegs: die Aktion speichert netto (PriceType 0) oder brutto.</summary>
        private static decimal mcToPriceType(ClientInfo oClientInfo, decimal c, bool bCouponGross, bool bNetPrices, int lTaxKey)
        {
            // The factor comes from lTaxKey. Conversion happens only when the campaign's price
            // type and the document's differ, and the result is rounded to 2 decimals. Example:
            // gross 11.90 at 19 % becomes net 10.00.
            decimal cFactor = 1 + Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey) / 100;
            if (bCouponGross && bNetPrices) return Math.Round(c / cFactor, 2);
            if (!bCouponGross && !bNetPrices) return Math.Round(c * cFactor, 2);
            return c;
        }

        /// <summary>Wert des Gutscheins (positiv; die Position trägt ihn negativ): Prozent der Positionssumme oder fester Wert der Aktion.</summary>
        public static decimal gcGetCouponPrice(ClientInfo oClientInfo, int lNumberID, decimal cPosSum, bool bNetPrices, int lTaxKey, string sCurrUnit)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "CouponValue, CouponPercent, PriceType", "tdCoupons", "CouponID=" + glGetCouponID(oClientInfo, lNumberID), "", "");
            if (rs.EOF) return 0;
            // A nonzero percentage takes priority over the fixed value. It applies to the
            // document's own sum, so no price-type conversion is needed: 10 % of 250 gives 25.00.
            if (rs["CouponPercent"].cValue != 0) return Math.Round(cPosSum * rs["CouponPercent"].cValue / 100, 2);
            // The fixed value is stored in the campaign's price type and is converted to the
            // document's.
            return mcToPriceType(oClientInfo, rs["CouponValue"].cValue, rs["PriceType"].lValue != 0, bNetPrices, lTaxKey);
        }

        /// <summary>true, wenn die Positionssumme die Mindestsumme der Aktion erreicht (oder keine gilt).</summary>
        public static bool gbCheckMinPosSum(ClientInfo oClientInfo, int lNumberID, decimal cPosSum, bool bNetPrices, int lTaxKey, string sCurrUnit)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "MinPosSum, PriceType", "tdCoupons", "CouponID=" + glGetCouponID(oClientInfo, lNumberID), "", "");
            if (rs.EOF) return false;
            // An unknown campaign returns false. A MinPosSum of 0 lets any non-negative sum pass.
            return cPosSum >= mcToPriceType(oClientInfo, rs["MinPosSum"].cValue, rs["PriceType"].lValue != 0, bNetPrices, lTaxKey);
        }
    }
}
