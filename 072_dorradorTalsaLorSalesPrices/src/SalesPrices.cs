/*
 * Resolves sales prices and discounts for a customer and product. The customer's price list, or
 * failing that the default list, is searched for the best row matching date, variant, unit and
 * quantity, and the product's base price is the fallback. mcPrice does that lookup and then
 * converts currency and net or gross. The gcGetProductPrice overloads only supply defaults and
 * forward to it. The remaining methods read scale quantities, discount percentages, and
 * replacement or action lists. All methods are static, share no state and read the database
 * through the ClientInfo passed in.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Prices
{
    /// <summary>
    /// Verkaufspreise: Preisliste des Kunden (tdCustomers.PriceList, sonst die Standardliste tdPriceLists.IsDefault),
    /// darin die Zeile des Artikels (tdPriceListProducts) mit passender Einheit/Variante, gültig am Datum und mit der
    /// höchsten Staffelmenge (MinQuantity) bis zur Menge; ohne Zeile der Grundpreis tdProducts.SalesPrice.
    /// </summary>
    public class SalesPrices
    {
        /// <summary>
        /// A customer ID of 0 or less skips the customer lookup. If the customer has no PriceList
        /// (0), the list flagged IsDefault is used. If there is no default list either, the result
        /// is 0 and the row lookup then runs against list 0.
        /// </summary>
        private static int mlPriceList(ClientInfo oClientInfo, int lCustomerID)
        {
            int l = lCustomerID > 0 ? DataMethods.glGetDBValue(oClientInfo, "PriceList", "tdCustomers", "CustomerID=" + lCustomerID, 0) : 0;
            return l != 0 ? l : DataMethods.glGetDBValue(oClientInfo, "PriceListID", "tdPriceLists", "IsDefault<>0", 0);
        }

        /// <summary>
        /// Builds the WHERE text shared by the price lookup and the scale-quantity lookup. A NULL
        /// ValidFrom or ValidTo leaves that side open. Generic rows (VariantID 0) always qualify,
        /// and a specific variant is added only when lVariantID &gt; 0, so -1 matches generic rows
        /// only. An empty sUnit adds no unit filter; otherwise rows with an empty Unit or exactly
        /// that unit qualify.
        /// </summary>
        private static string msClause(int lPriceList, int lProductID, DateTime dtDate, int lVariantID, string sUnit)
        {
            return "PriceListID=" + lPriceList + " AND ProductID=" + lProductID
                + " AND (ValidFrom IS NULL OR ValidFrom<=" + DataTools.gsDate2Sql(dtDate) + ") AND (ValidTo IS NULL OR ValidTo>=" + DataTools.gsDate2Sql(dtDate) + ")"
                + " AND (VariantID=0" + (lVariantID > 0 ? " OR VariantID=" + lVariantID : "") + ")"
                + (string.IsNullOrEmpty(sUnit) ? "" : " AND (Unit='' OR Unit=" + DataTools.gsStr2Sql(sUnit) + ")");
        }

        /// <summary>Preis der Liste für Menge und Datum, umgerechnet auf Währung und netto/brutto; lPriceSource: 2 = Preisliste, 3 = Grundpreis, 0 = keiner.</summary>
        private static decimal mcPrice(ClientInfo oClientInfo, int lPriceList, int lProductID, decimal cQuantity, string sCurrUnit, bool bGross, DateTime dtDate, int lTaxation, ref int lPriceSource, double dCurrRate, string sUnit, int lVariantID)
        {
            decimal cPrice = 0;
            bool bListGross = false;
            string sListCurr = "";
            // Only the first row is read. VariantID DESC puts a variant-specific row ahead of
            // generic ones, and MinQuantity DESC then picks the highest scale not above the
            // quantity. Example: scales 1, 10 and 50 with quantity 25 leave 1 and 10, and 10 wins.
            // Math.Abs lets negative (return) quantities use the same scales.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "Price", "tdPriceListProducts", msClause(lPriceList, lProductID, dtDate, lVariantID, sUnit)
                + " AND MinQuantity<=" + DataTools.gsValue2Sql(Math.Abs(cQuantity)), "", "VariantID DESC, MinQuantity DESC");
            if (!rs.EOF)
            {
                cPrice = rs["Price"].cValue;
                lPriceSource = 2;
                // List price type and currency are read only when a list row was found. For the
                // base-price fallback, bListGross stays false and sListCurr stays empty, so the
                // base price is treated as net and is never currency-converted.
                bListGross = DataMethods.glGetDBValue(oClientInfo, "PriceType", "tdPriceLists", "PriceListID=" + lPriceList, 0) != 0;
                sListCurr = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdPriceLists", "PriceListID=" + lPriceList, "");
            }
            else
            {
                cPrice = DataMethods.gcGetDBValue(oClientInfo, "SalesPrice", "tdProducts", "ProductID=" + lProductID, 0);
                // lPriceSource is 3 for a nonzero base price and 0 when the product has none.
                lPriceSource = cPrice != 0 ? 3 : 0;
            }
            // A zero price returns at once, skipping the currency and tax lookups.
            if (cPrice == 0) return 0;
            // Converts only when the caller asked for a currency, the list has one, and the two
            // differ ignoring case.
            if (!string.IsNullOrEmpty(sCurrUnit) && sListCurr != "" && !sCurrUnit.Equals(sListCurr, StringComparison.OrdinalIgnoreCase))
            {
                // Missing currencies default to rate 1. A nonzero dCurrRate from the caller
                // replaces the lookup of the target rate.
                decimal cFrom = DataMethods.gcGetDBValue(oClientInfo, "CurrRate", "tdCurrencies", "CurrUnit=" + DataTools.gsStr2Sql(sListCurr), 1);
                decimal cTo = dCurrRate != 0 ? (decimal)dCurrRate : DataMethods.gcGetDBValue(oClientInfo, "CurrRate", "tdCurrencies", "CurrUnit=" + DataTools.gsStr2Sql(sCurrUnit), 1);
                // Price is scaled by target rate over source rate: list rate 1, target rate 1.1
                // and price 100 give 110. A zero source rate leaves the price unconverted.
                if (cFrom != 0) cPrice = cPrice * cTo / cFrom;
            }
            // Tax is applied only when the requested price type differs from the list's. The
            // factor is 1 + rate/100, so at 19 % net 100 becomes 119 and gross 119 becomes 100.
            if (bGross != bListGross)
            {
                int lTax = Sys.Main.Tax.glGetTaxGroup(oClientInfo, true, lProductID, lTaxation, "");
                decimal cFactor = 1 + Sys.Main.Tax.gcGetTaxRate(oClientInfo, lTax, "", dtDate) / 100;
                cPrice = bGross ? cPrice * cFactor : cPrice / cFactor;
            }
            // The result is rounded to 4 decimals after both conversions.
            return Math.Round(cPrice, 4);
        }

        /// <summary>
        /// Short form: the customer's list, today, a net price and no currency. The price source is
        /// discarded.
        /// </summary>
        public static decimal gcGetProductPrice(ClientInfo oClientInfo, int lCustomerID, int lProductID, decimal cQuantity, int lVariantID, string sUnit = "")
        {
            int l = 0;
            return mcPrice(oClientInfo, mlPriceList(oClientInfo, lCustomerID), lProductID, cQuantity, "", false, DateTime.Today, 0, ref l, 0, sUnit, lVariantID);
        }

        /// <summary>
        /// Full form that the two shorter signatures below forward to.
        /// </summary>
        public static decimal gcGetProductPrice(ClientInfo oClientInfo, int lCustomerID, int lProductID, decimal cQuantity, string sCurrUnit, bool bGross, DateTime dtDate, int lTaxation, ref int lPriceSource, int lProjectID, int lDivision, double dCurrRate, string sUnit, int lVariantID)
            => mcPrice(oClientInfo, mlPriceList(oClientInfo, lCustomerID), lProductID, cQuantity, sCurrUnit, bGross, dtDate, lTaxation, ref lPriceSource, dCurrRate, sUnit, lVariantID);

        /// <summary>
        /// Forwards with division 0. The lVariantID default of -1 means generic rows only (see
        /// msClause).
        /// </summary>
        public static decimal gcGetProductPrice(ClientInfo oClientInfo, int lCustomerID, int lProductID, decimal cQuantity, string sCurrUnit, bool bGross, DateTime dtDate, int lTaxation, ref int lPriceSource, int lProjectID, double dCurrRate, string sUnit, int lVariantID = -1)
            => gcGetProductPrice(oClientInfo, lCustomerID, lProductID, cQuantity, sCurrUnit, bGross, dtDate, lTaxation, ref lPriceSource, lProjectID, 0, dCurrRate, sUnit, lVariantID);

        /// <summary>
        /// Forwards with project and division 0.
        /// </summary>
        public static decimal gcGetProductPrice(ClientInfo oClientInfo, int lCustomerID, int lProductID, decimal cQuantity, string sCurrUnit, bool bGross, DateTime dtDate, int lTaxation, ref int lPriceSource, double dCurrRate, string sUnit, int lVariantID)
            => gcGetProductPrice(oClientInfo, lCustomerID, lProductID, cQuantity, sCurrUnit, bGross, dtDate, lTaxation, ref lPriceSource, 0, 0, dCurrRate, sUnit, lVariantID);

        /// <summary>Preis einer bestimmten Preisliste (Steuer über lTaxKey bei Bruttopreisen).</summary>
        public static decimal gcGetPriceListProductPrice(ClientInfo oClientInfo, int lProductID, decimal cQuantity, string sCurrUnit, bool bGross, DateTime dtDate, int lTaxKey, ref int lPriceSource, string sUnit, int lPriceList, double dCurrRate, int lVariantID)
        {
            // mcPrice is asked for a net price with taxation 0, so a gross list is reduced to net
            // there, using the product's tax group.
            decimal c = mcPrice(oClientInfo, lPriceList, lProductID, cQuantity, sCurrUnit, false, dtDate, 0, ref lPriceSource, dCurrRate, sUnit, lVariantID);
            bool bListGross = DataMethods.glGetDBValue(oClientInfo, "PriceType", "tdPriceLists", "PriceListID=" + lPriceList, 0) != 0;
            // The net result is grossed up with the rate of lTaxKey only when the list itself is
            // net, and is rounded to 4 decimals again.
            if (bGross && !bListGross) c = Math.Round(c * (1 + Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey) / 100), 4);
            return c;
        }

        /// <summary>Staffelmengen (&gt; 1) der Preisliste des Kunden, durch ; getrennt; "0" wenn keine.</summary>
        public static string gsGetProductScaledPrice(ClientInfo oClientInfo, int lCustomerID, int lProductID, DateTime dtDate, int lVariantID)
        {
            // Uses msClause with an empty unit, so rows of every unit count. The quantities come
            // back distinct and ascending, and scale 1 and below are excluded.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT MinQuantity", "tdPriceListProducts", msClause(mlPriceList(oClientInfo, lCustomerID), lProductID, dtDate, lVariantID, "") + " AND MinQuantity>1", "", "MinQuantity");
            var a = new List<string>();
            while (!rs.EOF)
            {
                // The invariant culture with "0.####" drops trailing zeros and always uses a dot:
                // 10.5000 becomes "10.5" and 100 becomes "100".
                a.Add(rs["MinQuantity"].cValue.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
                rs.MoveNext();
            }
            // For example, scales 10 and 50 give "10;50". No scales give "0".
            return a.Count == 0 ? "0" : string.Join(";", a);
        }

        /// <summary>Rabatt in % aus der Rabattliste des Kunden (tdCustomers.DiscountList, tdDiscountListProducts) mit Staffel; bFound: ein Rabatt gilt.</summary>
        public static decimal gcGetProductDiscount(ClientInfo oClientInfo, int lCustomerID, int lProductID, decimal cQuantity, DateTime dtDate, ref bool bFound, string sUnit = "", int lVariantID = -1)
        {
            // A customer ID of 0 or less, or a customer without a discount list, returns 0 with
            // bFound false.
            int lList = lCustomerID > 0 ? DataMethods.glGetDBValue(oClientInfo, "DiscountList", "tdCustomers", "CustomerID=" + lCustomerID, 0) : 0;
            bFound = false;
            if (lList == 0) return 0;
            // Only ValidFrom is checked here. The row with the highest MinQuantity not above the
            // absolute quantity wins, as with prices.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "Discount", "tdDiscountListProducts", "DiscountListID=" + lList + " AND ProductID=" + lProductID
                + " AND MinQuantity<=" + DataTools.gsValue2Sql(Math.Abs(cQuantity)) + " AND (ValidFrom IS NULL OR ValidFrom<=" + DataTools.gsDate2Sql(dtDate) + ")", "", "MinQuantity DESC");
            if (rs.EOF) return 0;
            // bFound tells a matching 0 % row apart from no row at all, since both return 0.
            bFound = true;
            return rs["Discount"].cValue;
        }

        /// <summary>
        /// Short form for today. The found flag is discarded.
        /// </summary>
        public static decimal gcGetProductDiscount(ClientInfo oClientInfo, int lCustomerID, int lProductID, decimal cQuantity, int lVariantID)
        {
            bool b = false;
            return gcGetProductDiscount(oClientInfo, lCustomerID, lProductID, cQuantity, DateTime.Today, ref b, "", lVariantID);
        }

        /// <summary>Ersatzliste (tdPriceLists.ReplacePriceListID) ab ihrem Gültigkeitsdatum, sonst die Liste selbst.</summary>
        public static int glGetPriceListReplace(ClientInfo oClientInfo, int lPriceListID, DateTime dtDate)
        {
            // The replacement list counts only once its ReplaceDate is on or before dtDate. Before
            // that date, or with no replacement (0), the list itself is returned.
            int l = DataMethods.glGetDBValue(oClientInfo, "ReplacePriceListID", "tdPriceLists", "PriceListID=" + lPriceListID + " AND ReplaceDate<=" + DataTools.gsDate2Sql(dtDate), 0);
            return l != 0 ? l : lPriceListID;
        }

        /// <summary>Aktionsliste zur Liste (tdPriceLists.ActionOf), die am Datum gilt und den Artikel führt, sonst die Liste selbst.</summary>
        public static int glGetPriceListActionList(ClientInfo oClientInfo, int lPriceListID, DateTime dtDate, int lProductID)
        {
            // The join keeps only action lists that contain the product. Both pl.ValidFrom and
            // pl.ValidTo must hold dates, since SQL comparisons with NULL never match.
            int l = DataMethods.glGetDBValue(oClientInfo, "pl.PriceListID", "tdPriceLists pl INNER JOIN tdPriceListProducts pp ON pl.PriceListID=pp.PriceListID",
                "pl.ActionOf=" + lPriceListID + " AND pp.ProductID=" + lProductID + " AND pl.ValidFrom<=" + DataTools.gsDate2Sql(dtDate) + " AND pl.ValidTo>=" + DataTools.gsDate2Sql(dtDate), 0);
            return l != 0 ? l : lPriceListID;
        }
    }
}
