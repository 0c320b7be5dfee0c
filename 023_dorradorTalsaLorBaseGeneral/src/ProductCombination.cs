/*
 * Derives stock, availability, price and valuation of combination products from the components
 * listed in tdProductCombinations. Each public method reads the component rows of one
 * MainProductID. It calls itself for any component that is itself a combination (IsCombination -1)
 * and not the product itself, so nested combinations are resolved depth first.
 * glProductCombinationStock and glProductCombinationAvailable return the smallest number of whole
 * combinations the components allow; the latter first subtracts planned quantities taken from
 * mcProductCombinationPlanning. gcProductCombinationPrice and gcProductCombinationValuationPrice
 * add up component prices weighted by BaseQuantity.
 */
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Stock.StockValuation;
using dorrador.Sys.Data;
using System;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{
    public class ProductCombination
    {
        // =======================================================================================
        // Prüfen des Mengenaufteilung in Kombinationen
        // =======================================================================================
        public static int glProductCombinationStock(ClientInfo oClientInfo, int lMainProductID, int lVariantID = 0)
        {
            // =========================================================
            // ZUNÄCHST FÜR *DEN* PRODUKATIONSLAGER OPTIMIERT
            // =========================================================

            string sSQL;
            Recordset rstMain;

            // HUGE is the starting minimum. If no component row passes the IsStock/IsCombination
            // test, 1000000 is returned unchanged.
            const int HUGE = 1000000;
            int lStatus = HUGE;
            int lStatusMin = 0;

            // Stock rows are joined by division: DivisionNr 0 for products with DivisionDependency
            // 0, and DivisionNr 1 for those with -1. Because this test sits in the WHERE clause, a
            // component without a matching stock row is not returned. Rows come sorted by
            // Quantity.
            sSQL = "SELECT SubProductID,tdProductStockInfo.Stock,Quantity,IsCombination,IsStock,tdProductCombinations.VariantID FROM tdProducts " +
                   " INNER JOIN tdProductCombinations ON tdProductCombinations.SubProductID=tdProducts.ProductID " +
                   " INNER JOIN tdProductTypes ON ProductType=ProductTypeID " +
                   " LEFT join tdProductStockInfo on tdProductStockInfo.ProductID = tdProducts.ProductID and tdProductCombinations.VariantID = tdProductStockInfo.VariantID" +
                   " WHERE MainProductID=" + lMainProductID.ToString() +
                   " AND ((DivisionDependency = 0 and tdProductStockInfo.DivisionNr = 0) or (DivisionDependency = -1 and tdProductStockInfo.DivisionNr = 1))" +
              " ORDER BY Quantity";

            if (lMainProductID == 0)
            {
                return 0;
            }

            rstMain = Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
            while (!rstMain.EOF)
            {
                // Components that are neither kept in stock nor combinations do not limit the
                // result.
                if (rstMain.GetItem("IsStock").bValue || rstMain.GetItem("IsCombination").bValue)
                {
                    if (rstMain.GetFields("Quantity").cValue > 0)
                    {
                        // A nested combination contributes its own computed count for the variant
                        // stored on this row. The self-reference test stops a product listed as
                        // its own component from recursing forever.
                        if (rstMain.GetFields("IsCombination").lValue == -1 &&
                            lMainProductID != rstMain.GetFields("SubProductID").lValue)
                        {
                            // rekursiv, Unterkombination hat Vorrang
                            lStatusMin = glProductCombinationStock(oClientInfo,
                                rstMain.GetFields("SubProductID").lValue, rstMain.GetFields("VariantID").lValue);
                        }
                        else
                        {
                            // Whole combinations this component allows: Stock 10 and Quantity 3
                            // give 3.33, which Fix cuts to 3.
                            lStatusMin =
                                DataTypeFunctions.glCInt(
                                    DataTypeFunctions.Fix(rstMain.GetFields("Stock").cValue /
                                                          rstMain.GetFields("Quantity").cValue));
                        }
                    }

                    // Keeping the smallest count lets the scarcest component decide: counts 3, 7
                    // and 5 give 3.
                    if (lStatusMin < lStatus)
                        lStatus = lStatusMin;
                }

                rstMain.MoveNext();
            }

            return lStatus;
        }
        public static int glProductCombinationAvailable(ClientInfo oClientInfo, int lMainProductID,
            string sDaysIn, string sDaysOut, int lVariantID = 0)
        {
            // =========================================================
            // ZUNÄCHST FÜR *DEN* PRODUKATIONSLAGER OPTIMIERT
            // =========================================================

            string sSQL;
            Recordset rstMain;
            // Unlike the stock method, the minimum starts at 0 and is seeded from the first row
            // below, so a product without component rows returns 0.
            int lStatus = 0;
            int lStatusMin = 0;

            // Same query as in glProductCombinationStock without IsStock, so every component row
            // is considered whether it is kept in stock or not.
            sSQL = "SELECT SubProductID,tdProductStockInfo.Stock,Quantity,IsCombination,tdProductCombinations.VariantID FROM tdProducts " +
                " INNER JOIN tdProductCombinations ON tdProductCombinations.SubProductID=tdProducts.ProductID " +
                " INNER JOIN tdProductTypes ON ProductType=ProductTypeID " +
                " LEFT join tdProductStockInfo on tdProductStockInfo.ProductID = tdProducts.ProductID and tdProductCombinations.VariantID = tdProductStockInfo.VariantID" +
                " WHERE MainProductID=" + lMainProductID.ToString() +
                " AND ((DivisionDependency = 0 and tdProductStockInfo.DivisionNr = 0) or (DivisionDependency = -1 and tdProductStockInfo.DivisionNr = 1))" +
                " ORDER BY Quantity";
            if (lMainProductID == 0)
            {
                return 0;
            }

            rstMain = Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
            // The first row, the one with the smallest Quantity, seeds lStatus. The loop then
            // visits it again together with the other rows and keeps the minimum.
            if (!rstMain.EOF)
            {
                // Bei einem Nachplanen von Buchungsvorgaben, die Kombinationsartikel beinhalten, würde der Kombinationsartikel als verfügbar angezeigt werden, obwohl die Teilartikel nicht verfügbar sind
                // Es dürfen aber nicht die Teilartikel einer Ebene tiefer zusätzlich angezeigt werden, da das den Kunden abschreckt.
                // => Fehlerhaft sind Artikel 3,4 und 5 insgesamt verfügbar, obwohl Artikel 5 nicht verfügbar ist. => 1 wird fälschlicherweise verfügbar angezeigt
                // => Korrekt sind Artikel 2,3 und 4 insgesamt nicht verfügbar, obwohl Artikel 5 verfügbar ist => Nullzeile bzw. nur Vorauswahlkomponenten werden in Artikeln angezeigt

                // Der Fehler ist auch nur speziell für die Reservationsanzeige wichtig, daher Sonderbehandlung dieser Fälle, normale Anzeige bleiben unverändert

                //          1
                //          |
                //        __|__
                //       2     3
                //       |    _|_
                //       5    4 5

                if (rstMain.GetFields("IsCombination").lValue == -1 && lMainProductID != rstMain.GetFields("SubProductID").lValue)
                {
                    // rekursiv, Unterkombination hat Vorrang
                    lStatus = glProductCombinationAvailable(oClientInfo, rstMain.GetFields("SubProductID").lValue,
                        sDaysIn, sDaysOut, rstMain.GetFields("VariantID").lValue);
                }
                else
                {
                    decimal curPlan;
                    curPlan = rstMain.GetFields("Stock").cValue;
                    // Available quantity is stock minus the planned movements in the given
                    // windows. Example: Stock 10, planning 3 and Quantity 2 give 7 / 2 = 3.5, cut
                    // to 3.
                    curPlan = curPlan - mcProductCombinationPlanning(
                        oClientInfo, rstMain.GetFields("SubProductID").lValue, sDaysIn, sDaysOut, rstMain.GetFields("VariantID").lValue);
                    lStatus = DataTypeFunctions.glCInt(
                        DataTypeFunctions.Fix(curPlan / rstMain.GetFields("Quantity").cValue));
                }
            }

            while (!rstMain.EOF)
            {
                // Quantity must be positive before it is used as the divisor below.
                if (rstMain.GetFields("Quantity").cValue > 0)
                {
                    if (rstMain.GetFields("IsCombination").lValue == -1 &&
                        lMainProductID != rstMain.GetFields("SubProductID").lValue)
                    {
                        // rekursiv, Unterkombination hat Vorrang
                        lStatusMin = glProductCombinationAvailable(oClientInfo, rstMain.GetFields("SubProductID").lValue,
                            sDaysIn, sDaysOut, rstMain.GetFields("VariantID").lValue);
                    }
                    else
                    {

                        decimal curPlan;
                        curPlan = rstMain.GetFields("Stock").cValue;
                        curPlan = curPlan - mcProductCombinationPlanning(
                            oClientInfo, rstMain.GetFields("SubProductID").lValue, sDaysIn, sDaysOut, rstMain.GetFields("VariantID").lValue);
                        lStatusMin = DataTypeFunctions.glCInt(
                            DataTypeFunctions.Fix(curPlan / rstMain.GetFields("Quantity").cValue));
                    }
                }

                if (lStatusMin < lStatus)
                    lStatus = lStatusMin;

                rstMain.MoveNext();
            }

            rstMain.Close();

            // curPlan is never clamped, so the result can be negative when planned quantities
            // exceed stock.
            return lStatus;
        }
        static decimal mcProductCombinationPlanning(ClientInfo oClientInfo, int lMainProductID,
            string sDaysIn, string sDaysOut, int lVariantID = 0)
        {
            // Sums Quantity of tdProductPlanning rows for one product and variant. sDaysIn selects
            // planningtype 1 and sDaysOut selects planningtype 0. For each, an empty string skips
            // that type, "*" takes all of its rows, and a number keeps only rows with DeliveryDate
            // before today plus that many days.
            string sFilter = "";

            decimal cPlanning;
            cPlanning = 0;

            switch (sDaysIn)
            {
                case "":
                    break;
                case "*":
                    sFilter = "(planningtype=1)";
                    break;
                default:
                    sFilter = "(planningtype=1";

                    sFilter += " and DeliveryDate < " +
                        Sys.Data.DataTools.gsDate2Sql(
                        DataTypeFunctions.DateAdd("d",
                        System.Convert.ToDouble(sDaysIn),
                        System.DateTime.Today));

                    sFilter += ")";

                    break;
            }

            switch (sDaysOut)
            {
                case "":
                    break;
                case "*":
                    // The two windows are joined with OR, so a row counts if it matches either
                    // type's condition.
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sFilter)) sFilter += " OR ";
                    sFilter += "(planningtype=0)";
                    break;
                default:
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sFilter)) sFilter += " OR ";
                    sFilter += "(planningtype=0";

                    sFilter += " and DeliveryDate < " +
                        Sys.Data.DataTools.gsDate2Sql(
                        DataTypeFunctions.DateAdd("d",
                        System.Convert.ToDouble(sDaysOut),
                        System.DateTime.Today));

                    sFilter += ")";
                    break;
            }

            // With both windows empty no filter exists, so nothing is queried and 0 is returned.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sFilter))
            {
                // Example result: ((planningtype=1 and DeliveryDate < d) OR (planningtype=0)) AND
                // (ProductID=5 AND VariantID=2). A variant of 0 adds no variant condition and
                // matches every variant of the product.
                sFilter = "(" + sFilter + ") AND (ProductID=" + lMainProductID.ToString();
                if (lVariantID != 0)
                    sFilter += " AND VariantID=" + lVariantID.ToString() + ")";
                else
                    sFilter += ")";

                // 0 is passed as the default value for the sum.
                cPlanning = Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "sum(Quantity)", "tdProductPlanning", sFilter,
                    Sys.Tools.DataTypeFunctions.gcCCur("0"),
                    Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            return cPlanning;
        }

        // ****************************************************************************
        // Berechnung des Summenpreis für Kombinationen
        // ****************************************************************************
        public static decimal gcProductCombinationPrice(ClientInfo oClientInfo, int lMainProductID, int lPriceListID)
        {
            // With an empty unit, the result is related at the end to the main product's own
            // SalesPriceUnit or SalesUnit.
            return gcProductCombinationPrice(oClientInfo, lMainProductID, lPriceListID, "");
        }

        public static decimal gcProductCombinationPrice(ClientInfo oClientInfo, int lMainProductID, int lPriceListID, string sUnit)
        {
            // =========================================================
            // 03-10-2007
            // =========================================================

            if (lMainProductID == 0)
            {
                return 0;
            }

            // Reads each component's price from the given price list, using only rows with
            // Quantity=0. Products without variant prices use the variant-0 price; products with
            // VariantPrices -1 use the price of the combination row's variant.
            string sSQL = "SELECT SubProductID,Price,PriceUnit,IsCombination,tdProductCombinations.Quantity,tdProductCombinations.BaseQuantity, tdProductCombinations.Unit, tdProducts.BaseUnit, tdProducts.SalesUnit, tdProducts.SalesPriceUnit FROM tdPriceListProducts " +
                " INNER JOIN tdProductCombinations ON tdProductCombinations.SubProductID=tdPriceListProducts.ProductID " +
                " INNER JOIN tdProducts ON tdPriceListProducts.ProductID=tdProducts.ProductID " +
                " INNER JOIN tdProductTypes ON ProductType=ProductTypeID" +
                " WHERE MainProductID=" + lMainProductID.ToString() +
                " AND PricelistID=" + lPriceListID.ToString() +
                " AND tdPriceListProducts.Quantity=0 " +
                "  AND ((tdProducts.VariantPrices=0 AND tdPriceListProducts.VariantID=0) " +
                "   OR (tdProducts.VariantPrices=-1 AND tdPriceListProducts.VariantID=tdProductCombinations.VariantID))";

            decimal cPrice = 0;
            Recordset rstMain = Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

            // The general property decides which components count. When true, any non-zero
            // BaseQuantity counts, negative ones included; when false, only positive ones count.
            bool bProductCombinationsCalcMode = oClientInfo.oClientApplication.GeneralProperties.
                gbGetGeneralProperty(oClientInfo, "ProductCombinationsCalcMode", false);

            while (!rstMain.EOF)
            {

                bool bCalculated = false;
                if (bProductCombinationsCalcMode)
                {
                    bCalculated = rstMain.GetFields("BaseQuantity").cValue != 0;
                }
                else
                {
                    bCalculated = rstMain.GetFields("BaseQuantity").cValue > 0;
                }

                if (bCalculated)
                {
                    // A nested combination is priced in this row's Unit and multiplied by
                    // Quantity, not by BaseQuantity as plain components are.
                    if (rstMain.GetFields("IsCombination").lValue == -1 &&
                        lMainProductID != rstMain.GetFields("SubProductID").lValue)
                    {
                        // rekursiv, Unterkombination hat Vorrang
                        cPrice = cPrice + gcProductCombinationPrice(oClientInfo, rstMain.GetFields("SubProductID").lValue, lPriceListID, rstMain.GetItem("Unit").sValue) *
                        rstMain.GetFields("Quantity").cValue;
                    }
                    else if (rstMain.GetFields("PriceUnit").lValue == 0)
                    {
                        //  DA ist was im Tbk nicht angelegt....
                        oClientInfo.oSysEvent.LogSysEvent("Error_No_PriceUnit_or_PriceUnit=0_ProductID:" + lMainProductID.ToString() + "-PriceListID:" + lPriceListID.ToString());
                    }
                    else
                    {
                        decimal Price = rstMain.GetItem("Price").cValue;
                        int productID = rstMain.GetItem("SubProductID").lValue;

                        // unit starts empty, so both lookups below always apply: SalesPriceUnit
                        // first, then SalesUnit if that is empty.
                        string unit = "";

                        if (Sys.Data.Extensions.bIsNullOrEmpty(unit)) unit = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SalesPriceUnit", "tdProducts", "ProductID=" + productID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (Sys.Data.Extensions.bIsNullOrEmpty(unit)) unit = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SalesUnit", "tdProducts", "ProductID=" + productID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(unit))
                        {
                            string baseUnit = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + productID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // The price is converted only when the sales unit differs from the
                            // base unit. The conversion works on the price times 10000, and the
                            // result is divided back afterwards.
                            if (baseUnit != unit)
                            {
                                Price = Price * 10000;
                                ProductUnit.gbConvertToTargetUnit(oClientInfo, Price, unit, productID, ref Price);
                                Price = Price / 10000;
                            }
                        }

                        // Price is stated per PriceUnit, and rows with PriceUnit 0 were logged and
                        // skipped above, so the divisor is non-zero. Example: Price 12, PriceUnit
                        // 100 and BaseQuantity 50 add 12 / 100 × 50 = 6.
                        cPrice = cPrice + (Price / rstMain.GetItem("PriceUnit").cValue) * rstMain.GetItem("BaseQuantity").cValue;
                    }

                }

                rstMain.MoveNext();
            }

            rstMain.Close();

            // The total is then related to the main product's unit: sUnit from the caller, else
            // its SalesPriceUnit, else its SalesUnit. Components use gbConvertToTargetUnit while
            // the total uses gbConvertToBaseUnit, both with the same 10000 scaling.
            if (Sys.Data.Extensions.bIsNullOrEmpty(sUnit)) sUnit = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SalesPriceUnit", "tdProducts", "ProductID=" + lMainProductID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (Sys.Data.Extensions.bIsNullOrEmpty(sUnit)) sUnit = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SalesUnit", "tdProducts", "ProductID=" + lMainProductID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sUnit))
            {
                string baseUnit = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lMainProductID.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (baseUnit != sUnit)
                {
                    cPrice = cPrice * 10000;
                    ProductUnit.gbConvertToBaseUnit(oClientInfo, cPrice, sUnit, lMainProductID, ref cPrice);
                    cPrice = cPrice / 10000;
                }
            }




            return cPrice;
        }

        public static decimal gcProductCombinationValuationPrice(ClientInfo oClientInfo, int lMainProductID)
        {
            if (lMainProductID == 0)
            {
                return 0;
            }

            // No price list or division filter applies here; every component of the main product
            // is read together with its variant.
            string sSQL = "SELECT SubProductID,IsCombination,tdProductCombinations.BaseQuantity,VariantID FROM tdProductCombinations " +
                          " INNER JOIN tdProducts ON tdProductCombinations.SubProductID=tdProducts.ProductID " +
                          " INNER JOIN tdProductTypes ON ProductType=ProductTypeID" +
                          " WHERE MainProductID=" + lMainProductID.ToString();

            Recordset rstMain;
            decimal cValuation;
            cValuation = 0;

            rstMain = Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
            while (!rstMain.EOF)
            {
                // Only a positive BaseQuantity counts, so components with zero or negative
                // quantities add nothing.
                if (rstMain.GetItem("BaseQuantity").cValue > 0)
                {
                    int lSubProductID = rstMain.GetItem("SubProductID").lValue;
                    int lVariantID = rstMain.GetItem("VariantID").lValue;
                    // A nested combination is valued by recursion without the variant and then
                    // weighted by BaseQuantity. Plain components use their stock valuation price
                    // for the row's variant.
                    if (rstMain.GetFields("IsCombination").lValue == -1 && lMainProductID != lSubProductID)
                    {
                        // rekursiv, Unterkombination hat Vorrang
                        cValuation = cValuation + gcProductCombinationValuationPrice(oClientInfo, lSubProductID) *
                        rstMain.GetItem("BaseQuantity").cValue;
                    }
                    else
                    {
                        decimal cSub = Valuation.gcGetProductValuationPrice(oClientInfo, lSubProductID, lVariantID);
                        // Example: a valuation price of 4.50 and BaseQuantity 2 add 9.00.
                        cValuation = cValuation + cSub * rstMain.GetItem("BaseQuantity").cValue;
                    }

                }

                rstMain.MoveNext();
            }

            rstMain.Close();

            return cValuation;
        }
    }
}
