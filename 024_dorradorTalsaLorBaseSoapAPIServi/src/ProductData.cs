/*
 * Serves the SOAP API's product operations against the client database. It reads products with
 * their descriptions, catalogs, attributes, prices, discounts, variants, documents and approvals,
 * computes available stock, maintains stock reservations, and imports products, supplier data and
 * stock values. Read methods build SQL clauses as strings, most product filters going through
 * msGetProductClause, then map recordset rows into API data types, often with further queries per
 * row. A reservation is a header per session ID, positions per product with optional variant rows,
 * and a planning row of type 4 per position, which mcGetProductAvailableStock subtracts from
 * stock. goPutProduct and goPutProductSupplierInformation validate inside a transaction and report
 * failures through the response's error code and message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using dorrador.TalsaLor.Base.Attributes;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Sales.Prices;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using Recordset = dorrador.Sys.Data.Recordset;
using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Holds only static methods and no state. Every call gets the ClientInfo that carries the data
    /// connection, the current user and the SoapAPI settings, and all database access goes through
    /// DataMethods or DataMethods2 with it.
    /// </summary>
    public class ProductData
    {
        /// <summary>
        /// Liste von Artikeln.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lstProductNumbers">Liste der Artikelnummern.</param>
        /// <param name="dtChangeDate">Minimale Änderungsdatum des Datensatzes.</param>
        /// <param name="oGetProductSettings">Die GetProductSettings.</param>
        /// <returns>Liste mit Artikeln</returns>
        public static List<Product> glstListProducts(ClientInfo oClientInfo, List<string> lstProductNumbers,
            DateTime dtChangeDate,
            GetProductSettings oGetProductSettings = null)
        {
            // Wraps each number in a Product that carries only ProductNumber, so the shared
            // overload filters by number. The caller's strings are not changed. The list passed on
            // is a new one, so clearing it in the shared overload does not touch the caller's
            // list.
            var lstProducts = new List<Product>();

            foreach (var sProductNumber in lstProductNumbers)
                lstProducts.Add(new Product { ProductNumber = sProductNumber });

            return glstListProducts(oClientInfo, lstProducts, dtChangeDate, oGetProductSettings);
        }

        /// <summary>
        /// Liste von Artikeln.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lstProductIDs">Liste von Artikel-IDs.</param>
        /// <param name="dtChangeDate">Minimale Änderungsdatum des Datensatzes.</param>
        /// <param name="oGetProductSettings">Die GetProductSettings.</param>
        /// <returns>Liste mit Artikeln</returns>
        public static List<Product> glstListProducts(ClientInfo oClientInfo, List<int> lstProductIDs, DateTime dtChangeDate,
            GetProductSettings oGetProductSettings = null)
        {
            // Wraps each ID in a Product that carries only ProductID. msGetProductClause falls
            // back to the ID when a product's number has no characters, so these products are
            // matched by p.ProductID.
            var lstProducts = new List<Product>();

            foreach (int lProductID in lstProductIDs)
                lstProducts.Add(new Product { ProductID = lProductID });

            return glstListProducts(oClientInfo, lstProducts, dtChangeDate, oGetProductSettings);
        }

        /// <summary>
        /// Liste von Artikeln.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lstProducts">Liste von Produkten.</param>
        /// <param name="dtChangeDate">Minimale Änderungsdatum des Datensatzes.</param>
        /// <param name="oGetProductSettings">Die GetProductSettings.</param>
        /// <returns>Liste mit Artikeln</returns>
        public static List<Product> glstListProducts(ClientInfo oClientInfo, List<Product> lstProducts, DateTime dtChangeDate,
            GetProductSettings oGetProductSettings = null)
        {
            // With no settings given, a default object built by GetProductSettings(true) is used.
            // In this method only its GetDocuments flag is read, at the document step for each
            // product.
            if (oGetProductSettings == null)
            {
                oGetProductSettings = new GetProductSettings(true);
            }

            string sTable;
            // With ShowAllProducts set, the LEFT JOIN lists every product and leaves the wp
            // columns null for products that have no tdWebshopProducts row. Otherwise the INNER
            // JOIN keeps only webshop products. The detail query repeats the same choice below, so
            // the count, the batch subqueries and the detail rows all cover the same product set.
            if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.ShowAllProducts))
            {
                sTable = "tdProducts p LEFT JOIN tdWebshopProducts wp ON wp.ProductID=p.ProductID";
            }
            else
            {
                sTable = "tdProducts p INNER JOIN tdWebshopProducts wp ON wp.ProductID=p.ProductID";
            }

            // Variants are left out because neither query in this method joins tdProductVariants
            // as pv. A variant condition would name a table alias that does not exist here.
            var sClause = msGetProductClause(oClientInfo, lstProducts, dtChangeDate, false);

            var lstProductID = new List<int>();
            Recordset rs;
            long lCount;

            rs = DataMethods.grsGetDBRecordset(oClientInfo, "p.ProductID", sTable, sClause, "", "",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                lstProductID.Add(rs["ProductID"].lValue);
                rs.MoveNext();
            }

            // The input list is reused as the result. It is emptied here and refilled with fully
            // loaded products, so the caller's own list object loses its request entries, which
            // may carry only a number or an ID. The null check covers callers that pass no list,
            // which msGetProductClause treats as no product restriction.
            if (lstProducts == null)
            {
                lstProducts = new List<Product>();
            }

            lstProducts.Clear();

            // The count uses the same table and clause as the detail query. When it is zero, the
            // method returns the emptied list at once and skips every secondary query.
            lCount = DataMethods.glGetDBCount(oClientInfo, sTable, sClause);

            if (lCount > 0)
            {
                // sClause2 turns the product filter into a subquery of matching IDs, so
                // descriptions and catalogs for all matching products load in one query each
                // instead of one per product. Example: clause "(p.ProductID=5)" with
                // ShowAllProducts off gives "SELECT p.ProductID FROM tdProducts p INNER JOIN
                // tdWebshopProducts wp ON wp.ProductID=p.ProductID WHERE (p.ProductID=5)".
                string sClause2 = "SELECT p.ProductID FROM " + sTable;
                if (sClause.bIsNotNullOrEmpty()) sClause2 += " WHERE " + sClause;

                // The internal language is handled apart from the others. Its description comes
                // from the detail row through the pd and wspd joins, while the batch query below
                // skips it with Language<> and collects every other language.
                string sLanguage =
                    GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage");

                // Maps ProductID to its descriptions in other languages. gAppendListValue fills it
                // in recordset order, and the detail loop reads each product's entries back with
                // glstDictionaryList.
                var dicProductDescs = new Dictionary<int, List<ProductDesc>>();

                rs = DataMethods.grsGetDBRecordset(oClientInfo,
                    "ProductID,Language,Name1,Name2,DescriptionText,AdditionalText",
                    "tdProductDesc pd", "ProductID IN (" + sClause2 + ") AND Language<>" + DataTools.gsStr2Sql(sLanguage), "",
                    "", wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    int lProductID = rs["ProductID"].lValue;
                    string sLang = rs["Language"].sValue;

                    SoapAPITools.gAppendListValue(dicProductDescs, lProductID, new ProductDesc
                    {
                        Language = sLang,
                        Name1 = rs["Name1"].sValue,
                        Name2 = rs["Name2"].sValue,
                        DescriptionText = rs["DescriptionText"].sValue,
                        AdditionalText = rs["AdditionalText"].sValue,
                        WebDescription = DataMethods.gsGetDBValue(oClientInfo, "WebDescription",
                            "tdWebShopProductDesc",
                            "ProductID=" + rs["ProductID"].lValue + " AND Language=" +
                            DataTools.gsStr2Sql(rs["Language"].sValue), "",
                            wfEnumDataSources.wfDataSourceClient)
                    });

                    rs.MoveNext();
                }


                var dicProductCatalogs = new Dictionary<int, List<ProductCatalog>>();
                // Ordered by CatalogID first, so each product's catalog list follows ascending
                // catalog ID, with ProductSortOrder only breaking ties within one catalog.
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID, CatalogID, ProductSortOrder",
                    "tdProductCatalogProducts", "ProductID IN (" + sClause2 + ")", "CatalogID, ProductID, ProductSortOrder", "",
                    wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    int lProductID = rs["ProductID"].lValue;

                    SoapAPITools.gAppendListValue(dicProductCatalogs, lProductID, new ProductCatalog
                    {
                        ProductCatalogID = rs["CatalogID"].lValue,
                        ProductSortOrder = rs["ProductSortOrder"].cValue
                    });

                    rs.MoveNext();
                }

                string sAttributes = string.Empty;



                // The attribute names registered for entity number 2000 become extra columns. A
                // name N is selected as av.Attr_N and read back under "Attr_" + N in the detail
                // loop. Both the column string and lstAttributes are filled in the same loop, so
                // they stay aligned.
                var lstAttributes = new List<string>();
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName",
                    "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName",
                    "AttributeEntity=2000", "",
                    "a.AttributeName", wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    sAttributes += ", av.Attr_" + rs["AttributeName"].sValue;
                    lstAttributes.Add(rs["AttributeName"].sValue);
                    rs.MoveNext();
                }

                string sFields = string.Empty;
                sFields += "p.ProductID,";
                sFields += "p.ProductNumber,";
                sFields += "p.InActive,";
                sFields += "p.Matchcode,";
                sFields += "p.MatchcodeAdd,";
                sFields += "p.Name1,";
                sFields += "p.Name2,";
                sFields += "p.ProductType,";
                sFields += "p.ProductGroup,";
                sFields += "p.Taxation,";
                sFields += "p.BaseUnit,";
                sFields += "p.BaseDecimals,";
                sFields += "pd.DescriptionText,";
                sFields += "pd.AdditionalText,";
                sFields += "wspd.WebDescription,";
                sFields += "p.PriceBaseUnit,";
                // COALESCE makes SalesUnit and StockUnit fall back to BaseUnit when they are null.
                // The sales-quantity check in the detail loop relies on this: an unset sales unit
                // compares equal to the base unit.
                sFields += "COALESCE(p.SalesUnit, p.BaseUnit) AS SalesUnit,";
                sFields += "COALESCE(p.StockUnit, p.BaseUnit) AS StockUnit,";
                sFields += "p.ManufacturerNumber,";
                sFields += "p.MainSupplier,";
                sFields += "p.ProductWeight,";
                sFields += "p.WeightUnit,";
                sFields += "wp.RequiresPermission,";
                sFields += "p.PriceGroup,";
                sFields += "wp.HideProduct,";
                // Yields -1 when the join found a tdWebshopProducts row and 0 otherwise. With the
                // LEFT JOIN, wp.ProductID is null for non-webshop products. bValue then reads the
                // -1/0 column as the flag.
                sFields += "(CASE WHEN ISNULL(wp.ProductID,0)<>0 THEN -1 ELSE 0 END) AS IsWebshopProduct,";
                sFields += "p.ProductState,";
                sFields += "p.ProductStateText,";
                sFields += "p.ProductLength,";
                sFields += "p.ProductWidth,";
                sFields += "p.ProductHeight,";
                sFields += "p.EANNumber,";
                sFields += "p.OriginCountry,";
                sFields += "p.RevenueBase,";
                sFields += "p.GetsDiscount";

                // Attribute columns are appended only when at least one attribute name was found.
                // The leading ", " of each fragment continues the field list after p.GetsDiscount.
                if (sAttributes.Length > 0 && sAttributes.Contains("Attr_"))
                {
                    sFields += sAttributes;
                }

                sTable = string.Empty;
                sTable += "tdProducts p ";

                // The setting is checked again because sTable was reset for the detail query. It
                // must match the choice made for the count and the subquery.
                if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.ShowAllProducts))
                {
                    sTable += "LEFT JOIN tdWebshopProducts wp On wp.ProductID=p.ProductID ";
                }
                else
                {
                    sTable += "INNER JOIN tdWebshopProducts wp On wp.ProductID=p.ProductID ";
                }

                // Attribute values are matched by the same entity number 2000 and by RecordID
                // equal to the product's ID. Products without an attribute row still appear
                // through the LEFT JOIN, with empty attribute columns.
                sTable += "LEFT JOIN tdAttributeValues av On av.EntityID=2000 And av.RecordID=p.ProductID ";
                // pd and wspd are joined for the internal language only. They supply
                // DescriptionText, AdditionalText and WebDescription for the first ProductDesc
                // entry of each product.
                sTable += "LEFT JOIN tdProductDesc pd On pd.ProductID=p.ProductID And pd.Language=" + DataTools.gsStr2Sql(sLanguage);
                sTable += "LEFT JOIN tdWebShopProductDesc wspd On wspd.ProductID=p.ProductID And wspd.Language=" + DataTools.gsStr2Sql(sLanguage);

                rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable, sClause, "", "",
                    wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    // For each detail row a Product is built. Several more queries follow per
                    // product: stock and sales unit conversion, prices, discounts, variants,
                    // additional products, and optionally documents and approvals.
                    int lProductID = rs["ProductID"].lValue;
                    var oProduct = new Product();

                    oProduct.ProductID = lProductID;
                    oProduct.ProductNumber = rs["ProductNumber"].sValue;
                    oProduct.InActive = rs["InActive"].bValue;
                    oProduct.Matchcode = rs["Matchcode"].sValue;
                    oProduct.MatchcodeAdd = rs["MatchcodeAdd"].sValue;
                    oProduct.Name1 = rs["Name1"].sValue;
                    oProduct.Name2 = rs["Name2"].sValue;
                    oProduct.ProductType = rs["ProductType"].lValue;
                    oProduct.ProductGroup = rs["ProductGroup"].sValue;
                    oProduct.Taxation = rs["Taxation"].lValue;

                    // The first description entry is in the internal language. Its Name1 and Name2
                    // come from tdProducts, because the selected name columns are p.Name1 and
                    // p.Name2, while its texts come from the pd and wspd joins.
                    oProduct.ProductDescs.Add(new ProductDesc
                    {
                        Language = sLanguage,
                        Name1 = rs["Name1"].sValue,
                        Name2 = rs["Name2"].sValue,
                        DescriptionText = rs["DescriptionText"].sValue,
                        AdditionalText = rs["AdditionalText"].sValue,
                        WebDescription = rs["WebDescription"].sValue
                    });

                    // Descriptions in the other languages, batch-loaded earlier for this ID, are
                    // appended after the internal-language entry.
                    foreach (var oProductDesc in SoapAPITools.glstDictionaryList(dicProductDescs, lProductID))
                        oProduct.ProductDescs.Add(oProductDesc);

                    oProduct.BaseUnit = rs["BaseUnit"].sValue;
                    oProduct.BaseDecimals = rs["BaseDecimals"].lValue;
                    oProduct.PriceBaseUnit = rs["PriceBaseUnit"].sValue;
                    oProduct.SalesUnit = rs["SalesUnit"].sValue;
                    oProduct.StockUnit = rs["StockUnit"].sValue;

                    // Reads the conversion factor for the product's stock unit from
                    // tdProductUnits. When StockUnit fell back to BaseUnit through COALESCE, this
                    // looks up a row for the base unit itself.
                    oProduct.StockUnitConversion = DataMethods.gcGetDBValue(oClientInfo, "UnitConversion", "tdProductUnits",
                        "ProductID=" + lProductID + " And Unit=" + DataTools.gsStr2Sql(rs["StockUnit"].sValue));

                    // The ?? "" makes null and empty units compare equal. Example: BaseUnit "Stk"
                    // and SalesUnit "Karton" with a tdProductUnits row whose UnitConversion is 12
                    // give SalesQuantity 12. A null SalesUnit turns into "Stk" through COALESCE
                    // and gives 1 without a lookup.
                    if ((rs["BaseUnit"].sValue ?? "") == (rs["SalesUnit"].sValue ?? ""))
                    {
                        oProduct.SalesQuantity = 1;
                    }
                    else
                    {
                        decimal cSalesQuantity = DataMethods.gcGetDBValue(oClientInfo, "UnitConversion", "tdProductUnits",
                            "ProductID=" + lProductID + " And Unit=" +
                            DataTools.gsStr2Sql(rs["SalesUnit"].sValue));

                        oProduct.SalesQuantity = cSalesQuantity;
                    }

                    // Catalog entries batch-loaded earlier for this product are attached in their
                    // query order.
                    foreach (var oProdCatalog in SoapAPITools.glstDictionaryList(dicProductCatalogs, lProductID))
                        oProduct.ProductCatalogs.Add(oProdCatalog);

                    oProduct.ManufacturerNumber = rs["ManufacturerNumber"].sValue;
                    oProduct.MainSupplier = rs["MainSupplier"].lValue;
                    oProduct.ProductWeight = rs["ProductWeight"].cValue;
                    oProduct.WeightUnit = rs["WeightUnit"].sValue;
                    oProduct.HideProduct = rs["HideProduct"].bValue;
                    oProduct.IsWebshopProduct = rs["IsWebshopProduct"].bValue;
                    oProduct.ProductState = rs["ProductState"].lValue;
                    oProduct.ProductStateText = rs["ProductStateText"].sValue;
                    oProduct.ProductLength = rs["ProductLength"].cValue;
                    oProduct.ProductWidth = rs["ProductWidth"].cValue;
                    oProduct.ProductHeight = rs["ProductHeight"].cValue;
                    oProduct.EANNumber = rs["EANNumber"].sValue;
                    oProduct.OriginCountry = rs["OriginCountry"].sValue;
                    oProduct.RevenueBase = rs["RevenueBase"].lValue;
                    oProduct.GetsDiscount = rs["GetsDiscount"].bValue;

                    // Only attributes with a non-empty value become Attribute entries. Empty
                    // columns, including those of products with no attribute row, are left out of
                    // the result.
                    if (lstAttributes.Count > 0)
                    {
                        foreach (string sAttribute in lstAttributes)
                        {
                            string sValue = rs["Attr_" + sAttribute].sValue;

                            if (sValue.Length > 0)
                            {
                                oProduct.Attributes.Add(new DataTypes.Attribute(sAttribute, sValue));
                            }
                        }
                    }

                    // Customer ID 0 makes glstGetProductPrice skip customer prices and read plain
                    // price list prices. Discounts come from discount lists only, with no
                    // customer.
                    oProduct.ProductPrices = glstGetProductPrice(oClientInfo, 0, lProductID);
                    oProduct.ProductDiscounts = glstGetProductDiscount(oClientInfo, lProductID);
                    oProduct.PriceGroup = rs["PriceGroup"].sValue;
                    oProduct.ProductVariants = glstGetProductVariant(oClientInfo, lProductID);
                    oProduct.AdditionalProducts = glstGetAdditionalProducts(oClientInfo, lProductID);

                    // Documents are loaded only when the settings ask for them. Each document may
                    // add a file read and a binary fetch, so this is the costliest step per
                    // product.
                    if (oGetProductSettings.GetDocuments)
                    {
                        oProduct.WebshopProductDocuments = glstGetWebshopProductDocuments(oClientInfo, lProductID);
                    }

                    // Approvals are read only for products whose webshop row has
                    // RequiresPermission set. Otherwise WebShopProductApprovals keeps its default.
                    if (rs["RequiresPermission"].bValue)
                    {
                        oProduct.WebShopProductApprovals = goGetWebshopProductApprovals(oClientInfo, lProductID);
                    }

                    SoapAPITools.gProcessDelay(oClientInfo);

                    lstProducts.Add(oProduct);
                    rs.MoveNext();
                }
            }

            return lstProducts;
        }

        /// <summary>
        /// Liste von Artikeln mit dem aktuellen Stock.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lstProducts">Liste von Produkten.</param>
        /// <param name="lWarehouseID">Die WarehouseID.</param>
        /// <returns>Liste mit Artikeln</returns>
        public static List<ProductStockInfo> glstListProductStockInfo(ClientInfo oClientInfo, List<Product> lstProducts,
            int lWarehouseID)
        {
            // Returns one entry per product and variant row. The LEFT JOIN to tdProductVariants
            // gives a row per variant, or a single row for a product without variants. The INNER
            // JOIN to tdProductTypes supplies the IsStock and IsCombination flags that choose how
            // the stock is computed.
            var lstProductStockInfo = new List<ProductStockInfo>();

            string sFields = "p.ProductID, p.ProductNumber, pv.VariantID,pv.VariantDesc, pt.IsStock, pt.IsCombination";
            string sTable = string.Empty;
            if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.ShowAllProducts))
            {
                sTable = "tdProducts p LEFT JOIN tdWebshopProducts wp ON wp.ProductID=p.ProductID";
            }
            else
            {
                sTable = "tdProducts p INNER JOIN tdWebshopProducts wp ON wp.ProductID=p.ProductID";
            }

            sTable += " LEFT JOIN tdProductVariants pv On pv.ProductID=p.ProductID";
            sTable += " INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID";
            // Variants are included, so requested VariantIDs restrict the pv rows, and those
            // products' rows exclude variants marked expired.
            var sClause = msGetProductClause(oClientInfo, lstProducts, withVariants: true);

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable, sClause, "", "",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                // Stays 0 for product types that are neither combination nor stock types, so such
                // rows report zero stock.
                decimal cStock = 0M;

                // Combination is tested before IsStock, so a type with both flags is computed from
                // its components. The helper's boolean result is ignored, and the value comes back
                // through the ref parameter.
                if (rs["IsCombination"].bValue)
                {
                    mbGetCombinationsStock(oClientInfo, rs["ProductID"].lValue, rs["VariantID"].lValue, ref cStock, lWarehouseID);
                }
                else if (rs["IsStock"].bValue)
                {
                    cStock = mcGetProductAvailableStock(oClientInfo, rs["ProductID"].lValue, rs["VariantID"].lValue,
                    lWarehouseID);
                }

                lstProductStockInfo.Add(new ProductStockInfo
                {
                    ProductID = rs["ProductID"].lValue,
                    VariantID = rs["VariantID"].lValue,
                    VariantDesc = rs["VariantDesc"].sValue,
                    ProductNumber = rs["ProductNumber"].sValue,
                    StockQuantity = cStock
                });

                rs.MoveNext();
            }

            return lstProductStockInfo;
        }

        /// <summary>
        /// Returns physical stock minus the summed planning quantities. Example: stock 50 and
        /// planning rows summing to 12 give 38. Rows of planning type 1 are never counted.
        /// Reservation rows of type 4, written by mlInsertReservationPosition, always are, so
        /// reservations lower the available stock.
        /// </summary>
        private static decimal mcGetProductAvailableStock(ClientInfo oClientInfo, int lProductID, int lVariantID,
            int lWarehouseID)
        {
            decimal cQuantity = 0M;

            // Warehouse 0 asks gcGetProductStock for the product with an empty string argument. If
            // that gives zero for a variant, it retries with gcGetWarehouseStock, passing
            // warehouse 0.
            if (lWarehouseID == 0)
            {
                cQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, "");

                if (cQuantity == decimal.Zero && lVariantID != 0)
                {
                    cQuantity = StockProductInfo.gcGetWarehouseStock(oClientInfo, lProductID, lVariantID, lWarehouseID);
                }
            }
            else
            {
                cQuantity = StockProductInfo.gcGetWarehouseStock(oClientInfo, lProductID, lVariantID, lWarehouseID);
            }

            // Type 1 rows are excluded in every case. The VariantID condition is added only for a
            // real variant, so a call with variant 0 sums the planning rows of all the product's
            // variants.
            string sPlanningClause = "tdProductPlanning.ProductID=" + lProductID + " And tdProductPlanning.PlanningType<>1";

            if (lVariantID != 0)
            {
                sPlanningClause += " And tdProductPlanning.VariantID=" + lVariantID;
            }

            string sPlanningtable;
            // With a warehouse given, type 0 rows count only when their sales order position
            // belongs to that warehouse. The LEFT JOIN to tdSalesOrderPos is what makes
            // WarehouseID reachable. Rows with no matching position keep null there and fail that
            // test.
            if (lWarehouseID > 0)
            {
                // With ProductStockDispoOnlySalesOrders set, only type 4 rows and the warehouse's
                // type 0 rows count. Otherwise every type except 0 and 1 counts, plus the
                // warehouse's type 0 rows.
                if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.ProductStockDispoOnlySalesOrders))
                {
                    sPlanningClause +=
                        " And (tdProductPlanning.PlanningType=4" +
                        " Or (tdProductPlanning.PlanningType=0" + " And tdSalesOrderPos.WarehouseID = " +
                        lWarehouseID + "))";
                }
                else
                {
                    sPlanningClause += " And (tdProductPlanning.PlanningType<>0" +
                                       " Or (tdProductPlanning.PlanningType=0" +
                                       " And tdSalesOrderPos.WarehouseID = " + lWarehouseID + "))";
                }

                sPlanningtable = "tdProductPlanning LEFT JOIN tdSalesOrderPos On tdProductPlanning.OrderPosID = tdSalesOrderPos.OrderPosID ";
            }
            else
            {
                // Without a warehouse there is no join and no warehouse filter. Every planning row
                // of the product except type 1 is summed, whatever its warehouse.
                sPlanningtable = "tdProductPlanning ";
            }

            // decimal.Zero is the fallback passed for the SUM, which SQL returns as null when no
            // planning row matches.
            decimal dPlanningQty = DataMethods.gcGetDBValue(oClientInfo, "SUM(tdProductPlanning.Quantity)", sPlanningtable,
                sPlanningClause,
                decimal.Zero, wfEnumDataSources.wfDataSourceClient);

            return cQuantity - dPlanningQty;
        }

        /// <summary>
        /// Computes how many units of a combination product can be built. The result is the
        /// smallest component stock divided by the component's BaseQuantity, rounded down to its
        /// BaseDecimals. Example: component A with 10 on stock and BaseQuantity 3 gives 3.33,
        /// rounded to 3. Component B with 7 and BaseQuantity 2 gives 3.5, rounded to 3. The result
        /// is 3. Nested combinations recurse. The method always returns true, and cStock stays as
        /// passed when no component has a positive BaseQuantity.
        /// </summary>
        private static bool mbGetCombinationsStock(ClientInfo oClientInfo, int lProductID, int lVariantID, ref decimal cStock, int lWarehouseID)
        {
            FastRecordset frsComb;
            bool bFirst = true;
            decimal cStock2;

            frsComb = DataMethods.gfrsGetFastRecordset(oClientInfo,
                "pc.SubProductID, pc.VariantID, pc.BaseQuantity, pt.IsStock, pt.IsCombination, p.BaseDecimals",
                "tdProductCombinations pc " +
                " INNER JOIN tdProducts p ON pc.SubProductID=p.ProductID " +
                " INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID ",
                "pc.MainProductID=" + lProductID,
                "", "pc.PosIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!frsComb.EOF)
            {
                // Columns are read by position in the field list: 0 SubProductID, 1 VariantID, 2
                // BaseQuantity, 3 IsStock, 4 IsCombination, 5 BaseDecimals.
                if (frsComb[4].bValue)       //IsCombination
                {
                    // A nested combination starts from a fresh zero and is computed recursively
                    // with the same warehouse.
                    cStock2 = 0;
                    mbGetCombinationsStock(oClientInfo, frsComb[0].lValue, frsComb[1].lValue, ref cStock2, lWarehouseID);
                }
                else if (frsComb[3].bValue)  //IsStock
                {
                    cStock2 = mcGetProductAvailableStock(oClientInfo, frsComb[0].lValue, frsComb[1].lValue, lWarehouseID);
                }
                else
                {
                    // A component that is neither combination nor stock type gets a very large
                    // stock, so it does not lower the minimum unless it is the only one.
                    cStock2 = new decimal(999999999);
                }

                // Components with BaseQuantity 0 or less are skipped. This avoids division by zero
                // and keeps them out of the minimum.
                if (frsComb[2].cValue > 0)
                {
                    cStock2 = cStock2 / frsComb[2].cValue;

                    cStock2 = DataTypeFunctions.gcRound(cStock2, frsComb[5].lValue, DataTypeFunctions.wfEnumRoundMode.wfRoundDown);

                    // bFirst makes the first qualifying component set the value, whatever cStock
                    // held on entry. Later ones only lower it.
                    if (bFirst)
                    {
                        cStock = cStock2;
                        bFirst = false;
                    }
                    else if (cStock2 < cStock) 
                        cStock = cStock2;
                }

                frsComb.MoveNext();
            }

            return true;
        }

        private static List<AdditionalProduct> glstGetAdditionalProducts(ClientInfo oClientInfo, int lMainProductID)
        {
            // Lists the products linked to this one in tdProductProducts as sub products, with the
            // relation's type, quantity, unit and extra text. The join to tdProducts supplies each
            // sub product's number. No order is requested.
            var lstAdditionalProducts = new List<AdditionalProduct>();

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "p.ProductID, p.ProductNumber, pp.RelationType, pp.Quantity, pp.Unit, pp.AdditionalInformation",
                "tdProductProducts pp INNER JOIN tdProducts p On p.ProductID=pp.SubProductID", "pp.MainProductID=" + lMainProductID, 
                "", "", wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                int lProductID = rs["ProductID"].lValue;
                string sProductNumber = rs["ProductNumber"].sValue;
                int lRelationType = rs["RelationType"].lValue;
                decimal cQuantity = rs["Quantity"].cValue;
                string sUnit = rs["Unit"].sValue;
                string sAdditionalInformation = rs["AdditionalInformation"].sValue;


                var oAdditionalProduct = new AdditionalProduct
                {
                    RelationType = lRelationType,
                    ProductID = lProductID,
                    ProductNumber = sProductNumber,
                    Quantity = cQuantity,
                    Unit = sUnit,
                    AdditionalInformation = sAdditionalInformation
                };

                lstAdditionalProducts.Add(oAdditionalProduct);
                rs.MoveNext();
            }

            return lstAdditionalProducts;
        }

        private static List<WebshopProductDocument> glstGetWebshopProductDocuments(ClientInfo oClientInfo, int lProductID)
        {
            // Reads the DocumentBinaryDataActive setting once per call to decide whether every
            // document's content is embedded as base64.
            bool bGetBinaryData = dorrador.Sys.Tools.DataTypeFunctions.gbCBool(SoapAPITools.gsGetSettingValue(oClientInfo,
                SoapAPITools.SoapAPISettings.DocumentBinaryDataActive));

            var lstWebshopProductDocument = new List<WebshopProductDocument>();

            string sFields;
            string sTables;

            sFields = "d.DocumentID, d.DocumentDesc, d.DocumentTypeDesc, wspd.PosID, wspd.Master, wspd.Detail, d.DocumentPath, d.DocumentType";

            string sAttrList = string.Empty;
            var lstAttributes = new List<string>();
            // Document attributes follow the same pattern as product attributes, under entity
            // number 6000: each name N is selected as av.Attr_N and read back under "Attr_" + N.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName",
                "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName",
                "AttributeEntity=6000", "",
                "a.AttributeName", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                sAttrList += ", av.Attr_" + rs["AttributeName"].sValue;
                lstAttributes.Add(rs["AttributeName"].sValue);

                rs.MoveNext();
            }

            if (sAttrList.Length > 0 && sAttrList.Contains("Attr_"))
            {
                sFields += sAttrList;
            }

            sTables = "tdWebShopProductDocuments wspd INNER JOIN tdDocuments d On d.DocumentID=wspd.DocumentID" +
                        " LEFT JOIN tdAttributeValues av On av.EntityID=6000" +
                        " And av.RecordID=d.DocumentID";

            // Only documents with PrivateDocID at or below zero and linked to this product are
            // returned, ordered by their PosID.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables,
                "d.PrivateDocID<=0" + " AND wspd.ProductID=" + lProductID, "",
                "wspd.PosID", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                int lDocumentID = rs["DocumentID"].lValue;
                string sDocumentDesc = rs["DocumentDesc"].sValue;
                string sDocumentTypeDesc = rs["DocumentTypeDesc"].sValue;
                int lPosID = rs["PosID"].lValue;
                bool bMaster = rs["Master"].bValue;
                bool bDetail = rs["Detail"].bValue;

                var oWebshopProductDocument = new WebshopProductDocument
                {
                    DocumentID = lDocumentID,
                    DocumentDesc = sDocumentDesc,
                    DocumentTypeDesc = sDocumentTypeDesc,
                    PosID = lPosID,
                    Master = bMaster,
                    Detail = bDetail
                };

                if (bGetBinaryData)
                {
                    // Only a NullReferenceException is caught and logged here. BinaryData then
                    // stays unset, and any other exception leaves the method.
                    try
                    {
                        var bd = DocumentTools.galGetDocumentBinaryData(oClientInfo, rs["DocumentID"].lValue);
                        var sBase64 = Convert.ToBase64String(bd);

                        oWebshopProductDocument.BinaryData = sBase64;
                    }
                    catch (NullReferenceException exp)
                    {
                        oClientInfo.LogSysEvent("SoapAPI - glstGetWebshopProductDocuments: " + exp.Message);
                    }
                }

                // The target is passed by reference to the link helper, which may change it. Only
                // the returned link is stored.
                string target = "_blank";
                oWebshopProductDocument.DirectDocumentURL = DocDocumentsT.gsGetDocumentLink(oClientInfo,
                    false, rs["DocumentID"].lValue, false, "", ref target);

                int lDocumentType = rs["DocumentType"].lValue;

                // Only these four document type values are probed as image files for their pixel
                // size. Other types keep the default width and height.
                if (lDocumentType == 1 || lDocumentType == 9 || lDocumentType == 27 ||
                    lDocumentType == 28)
                {
                    // The file path is the client's document path, the current database name and
                    // the stored relative DocumentPath, joined with backslashes.
                    string sPathAndFile = oClientInfo.sDocPath + @"\" +
                                          oClientInfo.oClientProperties.get_sCurrentDatabase(true) + @"\" +
                                          rs.get_Fields("DocumentPath").sValue;

                    var fiLocFileInfo = new FileInfo(sPathAndFile);

                    if (fiLocFileInfo.Exists)
                    {
                        try
                        {
                            // The using block disposes the Bitmap after its size is read. Any
                            // failure, such as a non-image file, is logged with the document ID
                            // and stack trace, and the size stays unset.
                            using (Bitmap file = (Bitmap)Image.FromFile(sPathAndFile))
                            {
                                oWebshopProductDocument.ImageWidth = file.Width;
                                oWebshopProductDocument.ImageHeight = file.Height;
                            }
                        }
                        catch (Exception exp)
                        {
                            oClientInfo.LogSysEvent("SoapAPI - glstGetWebshopProductDocuments" + Environment.NewLine +
                                                    "DocumentID: " + rs["DocumentID"].lValue + Environment.NewLine +
                                                    "Exception: " + exp.Message + Environment.NewLine +
                                                    "StackTrace: " + exp.StackTrace

                            );
                        }
                    }
                }

                // As for products, only non-empty document attribute values become entries.
                if (lstAttributes.Count > 0)
                {
                    foreach (string sAttribute in lstAttributes)
                    {
                        string sValue = rs["Attr_" + sAttribute].sValue;

                        if (sValue.Length > 0)
                        {
                            oWebshopProductDocument.Attributes.Add(new DataTypes.Attribute(sAttribute, sValue));
                        }
                    }
                }

                lstWebshopProductDocument.Add(oWebshopProductDocument);
                rs.MoveNext();
            }

            return lstWebshopProductDocument;
        }

        /// <summary>
        /// Liste von Lieferanten eines Artikel.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oProduct">Der Artikel.</param>
        /// <returns>Liste mit Lieferanten</returns>
        public static List<Supplier> glstGetProductSuppliers(ClientInfo oClientInfo, Product oProduct)
        {
            // When only a number is given, the ID is looked up and written back into the caller's
            // Product. An unknown number gives 0, and the supplier query then runs with ProductID
            // 0.
            if (oProduct.ProductID == 0)
            {
                oProduct.ProductID =
                    DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts",
                        "ProductNumber=" + DataTools.gsStr2Sql(oProduct.ProductNumber), 0);
            }

            string sAttributes = string.Empty;
            var lstAttributes = new List<string>();
            // Supplier attributes use entity number 1000 and are matched by the supplier's address
            // ID in the join below, not by SupplierID.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName",
                "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName",
                "AttributeEntity=1000", "",
                "a.AttributeName", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                sAttributes += ", av.Attr_" + rs["AttributeName"].sValue;
                lstAttributes.Add(rs["AttributeName"].sValue);
                rs.MoveNext();
            }

            // p.MainSupplier is selected so that each supplier row can be compared with the
            // product's main supplier.
            string sFields = "s.SupplierID, s.SupplierNumber, sg.SupplierGroupName, sg.SupplierGroupDesc, a.AddressID, a.AddressNumber, a.Name1, a.Name2, a.Street, a.Street2, a.PostalCode, a.City, a.Country, p.MainSupplier";

            if (sAttributes.Length > 0 && sAttributes.Contains("Attr_"))
            {
                sFields += sAttributes;
            }

            string sTable = string.Empty;
            sTable += "tdProductSuppliers ps ";
            sTable += "INNER JOIN tdProducts p ON p.ProductID=ps.ProductID ";
            sTable += "INNER JOIN tdSuppliers s ON s.SupplierID=ps.SupplierID ";
            sTable += "INNER JOIN tdAddresses a ON a.AddressID=s.AddressID ";
            sTable += "LEFT JOIN tdSupplierGroups sg ON sg.SupplierGroupName=s.SupplierGroup ";
            sTable += "LEFT JOIN tdAttributeValues av ON av.EntityID=1000" +
                      " and av.RecordID=a.AddressID";

            string sClause = "ps.ProductID=" + oProduct.ProductID;

            var lstSuppliers = new List<Supplier>();

            // Rows come ordered by SupplierNumber. The INNER JOINs drop supplier links whose
            // supplier or address row is missing.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable, sClause, "", "s.SupplierNumber", wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                var oSupplier = new Supplier
                {
                    SupplierNumber = rs["SupplierNumber"].sValue,
                    SupplierGroupName = rs["SupplierGroupName"].sValue,
                    SupplierGroupDesc = rs["SupplierGroupDesc"].sValue,
                    AddressID = rs["AddressID"].lValue,
                    AddressNumber = rs["AddressNumber"].sValue,
                    Name1 = rs["Name1"].sValue,
                    Name2 = rs["Name2"].sValue,
                    Street = rs["Street"].sValue,
                    Street2 = rs["Street2"].sValue,
                    PostalCode = rs["PostalCode"].sValue,
                    City = rs["City"].sValue,
                    Country = rs["Country"].sValue
                };

                bool bIsMainSupplier = false;
                // A supplier is the main one when tdProducts.MainSupplier holds its SupplierID.
                if (rs["MainSupplier"].lValue == rs["SupplierID"].lValue)
                {
                    bIsMainSupplier = true;
                }

                oSupplier.IsMainSupplier = bIsMainSupplier;

                if (lstAttributes.Count > 0)
                {
                    foreach (string sAttribute in lstAttributes)
                    {
                        string sValue = rs["Attr_" + sAttribute].sValue;

                        if (sValue.Length > 0)
                        {
                            oSupplier.Attributes.Add(new DataTypes.Attribute(sAttribute, sValue));
                        }
                    }
                }

                SoapAPITools.gProcessDelay(oClientInfo);

                lstSuppliers.Add(oSupplier);
                rs.MoveNext();
            }

            return lstSuppliers;
        }

        private static string msGetProductClause(ClientInfo oClientInfo, List<Product> lstProducts, DateTime dtChangeDate = default(DateTime), bool withVariants = true)
        {
            // Builds the WHERE fragment that selects the requested products. Example: products
            // {number "A"} and {ID 5} give "((p.ProductNumber='A') OR (p.ProductID=5))", to which
            // the change date and InActive conditions may be joined. A null or empty list adds no
            // product restriction, so only those optional conditions remain.
            string sClause = string.Empty;

            if (lstProducts != null)
            {
                // Under 1000 entries the filter is an OR chain written into the statement. At 1000
                // or more the IDs go to tsTempGeneral and are matched by subquery, so the
                // statement length no longer grows with the list.
                if (lstProducts.Count() < 1000)
                {
                    foreach (var product in lstProducts)
                    {
                        String sSubClause = string.Empty;

                        // A number with characters wins over the ID. Only a product with an empty
                        // number is matched by p.ProductID.
                        if (product.ProductNumber.Length > 0)
                        {
                            sSubClause = "p.ProductNumber=" + DataTools.gsStr2Sql(product.ProductNumber);
                        }
                        else
                        {
                            sSubClause = "p.ProductID=" + product.ProductID;
                        }

                        string sSubClauseVariants = string.Empty;
                        // Requested variants attach to their own product's condition. Example:
                        // variants 3 and 4 give "(pv.VariantID=3 OR pv.VariantID=4)", joined with
                        // pv.IsExpired=0 through gsClauseAnd. Callers passing withVariants must
                        // therefore join tdProductVariants as pv.
                        if (withVariants)
                        {
                            if (product.ProductVariants != null && product.ProductVariants.Count > 0)
                            {
                                foreach (var pVariant in product.ProductVariants)
                                {
                                    if (!String.IsNullOrEmpty(sSubClauseVariants))
                                    {
                                        sSubClauseVariants += " OR pv.VariantID=" + pVariant.VariantID;
                                    }
                                    else
                                    {
                                        sSubClauseVariants += "pv.VariantID=" + pVariant.VariantID;
                                    }
                                }

                                sSubClauseVariants = "(" + sSubClauseVariants + ")";
                                sSubClauseVariants = sSubClauseVariants.gsClauseAnd("pv.IsExpired=0");
                                sSubClauseVariants = "(" + sSubClauseVariants + ")";
                                sSubClause = "(" + sSubClause.gsClauseAnd(sSubClauseVariants) + ")";
                            }
                        }

                        if (!String.IsNullOrEmpty(sSubClause))
                        {
                            // The first sub-clause is only wrapped in parentheses. Each later one
                            // is prefixed with " OR ", so the products combine as alternatives.
                            if (!String.IsNullOrEmpty(sClause) & !String.IsNullOrEmpty(sSubClause))
                            {
                                sClause += " OR (" + sSubClause + ")";
                            }
                            else
                            {
                                sClause += "(" + sSubClause + ")";
                            }
                        }
                    }
                }
                else // Performance Fix
                {
                    // The temp rows are tagged with the current user's initials and one of two
                    // temp types, one for product IDs and one for variant IDs. The clause then
                    // selects MainID from the rows with that tag.
                    string sCacheType = "SoapAPI_ProductClause";
                    string sCacheTypeVariants = "SoapAPI_ProductClause_Var";
                    string sUserClause = "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND TempType=" + sCacheType.gs2Sql();
                    string sUserClauseVariants = "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND TempType=" + sCacheTypeVariants.gs2Sql();

                    // generelle R&uuml;cksetzung beim Versuch einer Verwendung innerhalb eines Service. 
                    DataMethods2.glDBDelete(oClientInfo, "tsTempGeneral", sUserClause);
                    DataMethods2.glDBDelete(oClientInfo, "tsTempGeneral", sUserClauseVariants);

                    // One parameterised INSERT serves both temp types. Only MainID is set anew for
                    // each row.
                    string sQuery = "INSERT INTO tsTempGeneral (UserInitials,TempType,MainID) VALUES (@UserInitials,@TempType,@MainID)";
                    var pQueryProduct = new QueryParams();
                    pQueryProduct.AddParam("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
                    pQueryProduct.AddParam("TempType", sCacheType);

                    var pQueryProductVariant = new QueryParams();
                    pQueryProductVariant.AddParam("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
                    pQueryProductVariant.AddParam("TempType", sCacheTypeVariants);

                    bool bHasVariants = false;

                    foreach (var product in lstProducts)
                    {

                        // This path prefers the ID and looks up the number only when the ID is not
                        // positive. A product that resolves to 0 adds no temp row and is thus not
                        // selected.
                        int iProductID = 0;
                        if (product.ProductID > 0)
                        {
                            iProductID = product.ProductID;
                        }
                        else
                        {
                            if (product.ProductNumber.bIsNotNullOrEmpty())
                            {
                                iProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + product.ProductNumber.gs2Sql(), 0);
                            }
                        }

                        if (iProductID > 0)
                        {
                            // A failed insert is swallowed, so that product is simply missing from
                            // the selection.
                            try
                            {
                                pQueryProduct.AddParam("MainID", iProductID);
                                DataMethods2.glDBExecutePQ(oClientInfo, sQuery, pQueryProduct);
                            }
                            catch
                            {
                            }
                        }

                        // Variant IDs of all products go into one shared temp set, not tied to
                        // their product as in the short path. Only positive IDs are stored.
                        if (withVariants && product.ProductVariants != null && product.ProductVariants.Count > 0)
                        {
                            foreach (var pVariant in product.ProductVariants)
                            {
                                if (pVariant.VariantID > 0)
                                { 
                                    pQueryProductVariant.AddParam("MainID", pVariant.VariantID);
                                    try
                                    {
                                        DataMethods2.glDBExecutePQ(oClientInfo, sQuery, pQueryProductVariant);
                                        bHasVariants = true;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // Restricts p.ProductID to this user's product temp rows. An empty temp set
                    // selects no product.
                    sClause = sClause.gsClauseAnd("p.ProductID IN (SELECT MainID FROM tsTempGeneral WHERE " + sUserClause + ")");

                    // The variant condition is added only when at least one variant row was
                    // stored, so a list without variants adds no pv condition.
                    if (bHasVariants)
                    {
                        // Keeps rows without a variant, where VariantID is null or 0, beside the
                        // listed variants. ISNULL makes products without any variant row pass the
                        // expiry test.
                        sClause = sClause.gsClauseAnd("ISNULL(pv.IsExpired,0)=0 AND (pv.VariantID IN (SELECT MainID FROM tsTempGeneral WHERE " + sUserClauseVariants + ") OR ISNULL(pv.VariantID,0)=0)");
                    }
                }
            }

            // The outer parentheses make later AND conditions bind to the whole OR chain. Without
            // them, "A OR B AND p.InActive=0" would apply the InActive check to B only.
            if (!string.IsNullOrEmpty(sClause))
            {
                sClause = "(" + sClause + ")";
            }

            // A product passes when it was created or changed on or after the date. The
            // default(DateTime) parameter equals DateTime.MinValue and adds no date condition.
            if (dtChangeDate > DateTime.MinValue)
            {
                sClause = sClause.gsClauseAnd("(p.CreationDate>=" + DataTools.gsDate2Sql(dtChangeDate) + " OR p.ChangeDate>=" +
                                              DataTools.gsDate2Sql(dtChangeDate) + ")");
            }

            // The setting's text is compared with "-1". Only that exact value adds the InActive=0
            // condition.
            if (SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.IgnoreInActiveProducts) == "-1")
                sClause = sClause.gsClauseAnd("p.InActive=0");

            return sClause;
        }

        private static List<ProductVariant> glstGetProductVariant(ClientInfo oClientInfo, int lProductID)
        {
            // Returns the product's non-expired variants. Each carries its dimension value pairs
            // from dimensions of type 1 that are not expired. One extra query runs per variant.
            var lstVariants = new List<ProductVariant>();

            var recVar = DataMethods.grsGetDBRecordset(oClientInfo, "VariantID, EANNumber", "tdProductVariants",
                "IsExpired=0 AND ProductID=" + lProductID, "", "",
                wfEnumDataSources.wfDataSourceClient);
            while (!recVar.EOF)
            {
                int lVariantID = recVar["VariantID"].lValue;
                string sEANNumber = recVar["EANNumber"].sValue;
                var oProductVariant = new ProductVariant(lVariantID, sEANNumber);

                var recDimComb = DataMethods.grsGetDBRecordset(oClientInfo, "dc.DimensionID, dc.DimensionValueID",
                    "tdDimensionCombinations dc INNER JOIN tdDimensions d ON d.DimensionID=dc.DimensionID",
                    "d.DimensionType=1 AND d.IsExpired=0 AND dc.VariantID=" + lVariantID, "", "",
                    wfEnumDataSources.wfDataSourceClient);
                while (!recDimComb.EOF)
                {
                    int lDimensionID = recDimComb["DimensionID"].lValue;
                    int lDimensionValueID = recDimComb["DimensionValueID"].lValue;
                    oProductVariant.DimensionCombinations.Add(new DimensionCombination(lDimensionID, lDimensionValueID));
                    recDimComb.MoveNext();
                }

                lstVariants.Add(oProductVariant);
                recVar.MoveNext();
            }

            return lstVariants;
        }

        /// <summary>
        /// Liste aller Dimensionen.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstListDimensions</returns>
        public static List<Dimension> glstListDimensions(ClientInfo oClientInfo)
        {
            // Descriptions fall back to DimensionName through COALESCE when DimensionDesc is null.
            // The list is ordered by DimensionID.
            var lstDimensions = new List<Dimension>();

            // DimensionType = 1 -> Variantsdimension
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "DimensionID, COALESCE(DimensionDesc, DimensionName) AS DimensionDesc", "tdDimensions",
                "IsExpired=0 AND DimensionType=1", "", "DimensionID", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                int lDimensionID = rs["DimensionID"].lValue;
                string sDimensionDesc = rs["DimensionDesc"].sValue;

                lstDimensions.Add(new Dimension(lDimensionID, sDimensionDesc));
                rs.MoveNext();
            }

            return lstDimensions;
        }

        /// <summary>
        /// Liste aller DimensionValues.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstListDimensionValues</returns>
        public static List<DimensionValue> glstListDimensionValues(ClientInfo oClientInfo)
        {
            // Returns every active value of active type-1 dimensions, each with descriptions per
            // language. The internal language always comes first. The layout of the translation
            // table decides which of two query paths is used.
            var lstDimensionValues = new List<DimensionValue>();

            string sLanguage = GeneralProperties.gsGetGeneralProperty(oClientInfo,
                "InternalLanguage", "D");

            // Looks in syscolumns for a Language column on idcTdDimensionTranslation. Only with
            // that column are translations read.
            bool bTransTableHasLanguageColumn = DataMethods.gbDBExists(oClientInfo, "*", "syscolumns",
                "id = OBJECT_ID('idcTdDimensionTranslation') AND name = 'Language'");

            if (!bTransTableHasLanguageColumn)
            {
                // Without a Language column, each value gets a single description in the internal
                // language, and ValueDesc serves as both the long and the short text.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                    "dv.DimensionID, dv.ValueID, dv.ValueDesc", "tdDimensions d " +
                    "INNER JOIN tdDimensionValues dv ON dv.DimensionID=d.DimensionID",
                    "d.DimensionType=1 AND d.IsExpired=0 AND dv.IsExpired=0", "", "", wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    int lValueID = rs["ValueID"].lValue;

                    var oDimensionValue = new DimensionValue(lValueID);

                    oDimensionValue.DimensionValueDescs.Add(new DimensionValueDesc(sLanguage, rs["ValueDesc"].sValue, rs["ValueDesc"].sValue));

                    lstDimensionValues.Add(oDimensionValue);
                    rs.MoveNext();
                }
            }
            else
            {
                // Translations are keyed by "DimensionID_ValueID", for example "3_17". The key is
                // built from string columns here and from int ToString in the loop below, so both
                // must produce the same text.
                var dicDescs = new Dictionary<string, List<DimensionValueDesc>>();

                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                    "dv.DimensionID, dv.ValueID, dt.Language, dt.TranslationDesc, dt.ShortTranslationDesc", "tdDimensions d " +
                    "INNER JOIN tdDimensionValues dv ON dv.DimensionID=d.DimensionID " +
                    "INNER JOIN idcTdDimensionTranslation dt ON dt.DimensionID=dv.DimensionID AND dt.ValueID=dv.ValueID",
                    "d.DimensionType=1 AND d.IsExpired=0 AND dv.IsExpired=0 AND dt.ValueID IS NOT NULL AND " +
                    "(dt.TranslationDesc IS NOT NULL OR dt.ShortTranslationDesc IS NOT NULL) AND Language<>" +
                    DataTools.gsStr2Sql(sLanguage), "", "", wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    SoapAPITools.gAppendListValue(dicDescs,
                        rs["DimensionID"].sValue + "_" + rs["ValueID"].sValue,
                        new DimensionValueDesc(rs["Language"].sValue, rs["TranslationDesc"].sValue, rs["ShortTranslationDesc"].sValue)
                    );

                    rs.MoveNext();
                }


                rs = DataMethods.grsGetDBRecordset(oClientInfo,
                    "dv.DimensionID, dv.ValueID", "tdDimensions d " +
                    "INNER JOIN tdDimensionValues dv ON dv.DimensionID=d.DimensionID",
                    "d.DimensionType=1 AND d.IsExpired=0 AND dv.IsExpired=0", "", "", wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    int lDimensionID = rs["DimensionID"].lValue;
                    int lValueID = rs["ValueID"].lValue;

                    var oDimensionValue = new DimensionValue(lValueID);
                    // For each value, a separate query LEFT JOINs the internal-language
                    // translation. COALESCE falls back to ValueDesc when no translation text
                    // exists. The short text may stay empty.
                    string sClause = "d.DimensionType=1 AND d.IsExpired=0 AND dv.IsExpired=0";

                    sClause = sClause.gsClauseAnd("dv.DimensionID=" + lDimensionID);
                    sClause = sClause.gsClauseAnd("dv.ValueID=" + lValueID);

                    var rsDesc = DataMethods.grsGetDBRecordset(oClientInfo,
                        "COALESCE(dt.TranslationDesc, dv.ValueDesc) AS TranslationDesc, dt.ShortTranslationDesc",

                        "tdDimensions d " +
                        "INNER JOIN tdDimensionValues dv ON dv.DimensionID=d.DimensionID " +
                        " LEFT JOIN idcTdDimensionTranslation dt ON dt.DimensionID=dv.DimensionID AND dt.ValueID=dv.ValueID AND dt.Language=" +
                        DataTools.gsStr2Sql(sLanguage),
                        sClause, "", "", wfEnumDataSources.wfDataSourceClient);

                    // The internal-language description is added first, followed by the
                    // other-language translations collected earlier.
                    oDimensionValue.DimensionValueDescs.Add(new DimensionValueDesc(sLanguage,
                        rsDesc["TranslationDesc"].sValue, rsDesc["ShortTranslationDesc"].sValue));

                    foreach (var oDimensionValueDesc in SoapAPITools.glstDictionaryList(dicDescs,
                                 lDimensionID.ToString() + "_" + lValueID.ToString()))
                        oDimensionValue.DimensionValueDescs.Add(oDimensionValueDesc);


                    lstDimensionValues.Add(oDimensionValue);
                    rs.MoveNext();
                }
            }

            return lstDimensionValues;
        }

        /// <summary>
        /// Reservierung eines Artikels.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oReservations">Reservierung.</param>
        /// <param name="oResponse">Die ResponseSetProductReservation.</param>
        /// <returns>goSetProductReservation</returns>
        public static ResponseSetProductReservation goSetProductReservation(ClientInfo oClientInfo, List<ProductStockReservation> oReservations,
            ResponseSetProductReservation oResponse)
        {
            // Checks every entry before anything is written. The first entry without a SessionID
            // returns ERROR with code 1, and the first with ProductID 0 returns code 2. In both
            // cases nothing is stored.
            foreach (var oReservation in oReservations)
            {
                if (oReservation.SessionID.Length == 0)
                {
                    oResponse.ErrCode = "1";
                    oResponse.ErrMsg = "SessionID ungültig, ProductID: " + oReservation.ProductID;
                    oResponse.ResponseCode = "ERROR";
                    return oResponse;
                }

                if (oReservation.ProductID == 0)
                {
                    oResponse.ErrCode = "2";
                    oResponse.ErrMsg = "ProductID ungültig, SessionID: " + oReservation.SessionID;
                    oResponse.ResponseCode = "ERROR";
                    return oResponse;
                }
            }

            foreach (var oReservation in oReservations)
            {
                // Missing dates get defaults. A reservation made at time T is held until T plus
                // one day and is due for delivery at T plus one day, where T may itself just have
                // been set to now.
                if (oReservation.ReservationDate == DateTime.MinValue)
                {
                    oReservation.ReservationDate = DateTime.Now;
                }

                if (oReservation.ReservationUntil == DateTime.MinValue)
                {
                    oReservation.ReservationUntil = oReservation.ReservationDate.AddDays(1);
                }

                if (oReservation.DeliveryDate == DateTime.MinValue)
                {
                    oReservation.DeliveryDate = oReservation.ReservationDate.AddDays(1);
                }

                // An empty Matchcode gets a fixed default text, which is stored on the reservation
                // header if one is created.
                if (oReservation.Matchcode.Length == 0)
                {
                    oReservation.Matchcode = "Reservierung Webshop";
                }

                // There is one header per SessionID. An existing header is reused and its number
                // read back. Otherwise a new header is inserted.
                oReservation.ReservationID = mlGetProductStockReservation(oClientInfo, oReservation);

                if (oReservation.ReservationID == 0)
                {
                    oReservation.ReservationID = mlInsertReservation(oClientInfo, oReservation);
                }
                else
                {
                    oReservation.ReservationNumber = DataMethods.gsGetDBValue(oClientInfo,
                        "ReservationNumber", "tdStockReservations", "ReservationID=" + oReservation.ReservationID, "",
                        wfEnumDataSources.wfDataSourceClient);
                }

                // A failed header insert returns 0, so that entry's position is skipped while the
                // loop goes on with the next one.
                if (oReservation.ReservationID > 0)
                {
                    if (mlInsertReservationPosition(oClientInfo, oReservation) > 0)
                    {
                        // The list is assigned once any position insert returns a planning ID. If
                        // none succeeds, ProductStockReservations keeps its previous value. A
                        // Quantity of 0 returns 0 after the old position has been removed.
                        oResponse.ProductStockReservations = oReservations;
                    }
                }
            }

            return oResponse;
        }

        /// <summary>
        /// Entfernen der Reservierung eines Artikels.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oReservations">Reservierung.</param>
        /// <param name="oResponse">Die ResponseDeleteProductReservation.</param>
        /// <returns>goDeleteProductReservation</returns>
        public static ResponseDeleteProductReservation goDeleteProductReservation(ClientInfo oClientInfo, List<ProductStockReservation> oReservations,
            ResponseDeleteProductReservation oResponse)
        {
            // Only the session IDs are validated here. The first empty one returns ERROR code 1
            // before any deletion.
            foreach (var oReservation in oReservations)
            {
                if (oReservation.SessionID.Length == 0)
                {
                    oResponse.ErrCode = "1";
                    oResponse.ErrMsg = "SessionID ungültig, ProductID: " + oReservation.ProductID;
                    oResponse.ResponseCode = "ERROR";
                    return oResponse;
                }
            }

            foreach (var oReservation in oReservations)
            {
                bool bRemoved = true;

                // ProductID 0 removes the whole session reservation. IsReservationRemoved is false
                // when the session, the reservation or the product's position is not found.
                if (mbRemoveReservation(oClientInfo, oReservation.ProductID, oReservation.VariantID,
                        oReservation.SessionID) == false)
                {
                    bRemoved = false;
                }

                oReservation.IsReservationRemoved = bRemoved;

                // If the product's position still exists, for example because other variants
                // remain, its quantities are recomputed from the remaining variant rows.
                int lReservationPosID = mlGetProductStockReservationPosition(oClientInfo, oReservation);
                if (lReservationPosID > 0)
                {
                    mUpdateReservationPosQuantityOnVariantChange(oClientInfo, lReservationPosID, oReservation);
                }
            }

            oResponse.ProductStockReservations = oReservations;

            return oResponse;
        }

        private static int mlInsertReservation(ClientInfo oClientInfo, ProductStockReservation oReservation)
        {
            // The header is tied to the template customer's address, which is also stored as
            // ShowReferenceID. The ID and number are allocated and written into the reservation
            // before the insert, so they stay set even when it fails and the method returns 0.
            int lTemplateCustomerID =
                AddressSupplierCustomerData.glGetTemplateCustomer(oClientInfo, "");

            int lTemplateCustomerAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers",
                "CustomerID=" + lTemplateCustomerID,
                0);

            oReservation.ReservationID = RecordID.glGetNextRecordID(oClientInfo, "tdStockReservations");
            oReservation.ReservationNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "StockReservations");

            try
            {
                string sQuery =
                    "INSERT INTO tdStockReservations (ReservationID,SoapAPIStockSessionID,ReservationNumber,ReservationDate,DivisionNr,AddressID,SavedMode,UserInitials,Matchcode,ChangeAvailable, ShowReferenceID, ShowReferenceEntityID) VALUES ($1$, $2$, $3$, $4$, $5$, $6$, $7$, $8$, $9$, $10$, $11$, $12$)";

                // Each placeholder ends with $, so "$1$" cannot match inside "$10$", "$11$" or
                // "$12$", and the order of the Replace calls does not matter.
                sQuery = sQuery.Replace("$1$", oReservation.ReservationID.ToString());
                sQuery = sQuery.Replace("$2$", DataTools.gsStr2Sql(oReservation.SessionID));
                sQuery = sQuery.Replace("$3$", DataTools.gsStr2Sql(oReservation.ReservationNumber));
                sQuery = sQuery.Replace("$4$", DataTools.gsDate2Sql(oReservation.ReservationDate));
                // DivisionNr is inserted as the raw text of the ReservationDivisionNr setting.
                sQuery = sQuery.Replace("$5$", SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.ReservationDivisionNr));
                sQuery = sQuery.Replace("$6$", lTemplateCustomerAddressID.ToString());
                sQuery = sQuery.Replace("$7$", "-1");
                sQuery = sQuery.Replace("$8$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
                sQuery = sQuery.Replace("$9$", DataTools.gsStr2Sql(oReservation.Matchcode));
                sQuery = sQuery.Replace("$10$", "-1");
                sQuery = sQuery.Replace("$11$", lTemplateCustomerAddressID.ToString());
                sQuery = sQuery.Replace("$12$", "1000");

                DataMethods2.glDBExecute(oClientInfo, sQuery);
            }
            catch
            {
                return 0;
            }
            return oReservation.ReservationID;
        }

        private static int mlInsertReservationPosition(ClientInfo oClientInfo, ProductStockReservation oReservation)
        {
            // Any existing entry for this product and variant in the session is removed first, so
            // a call replaces the earlier quantity instead of adding to it. A Quantity of 0 thus
            // only deletes.
            mbRemoveReservation(oClientInfo, oReservation.ProductID, oReservation.VariantID, oReservation.SessionID);

            if (oReservation.Quantity == decimal.Zero)
            {
                return 0;
            }

            int lTemplateCustomerID =
                AddressSupplierCustomerData.glGetTemplateCustomer(oClientInfo, "");

            int lTemplateCustomerAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers",
                "CustomerID=" + lTemplateCustomerID,
                0);

            // The next position index is the highest existing one plus 1, or 1 for a new
            // reservation. The position number appends it to the reservation number, for example
            // "R100" and index 3 give "R100.3".
            int lReservationPosIndex = DataMethods.glGetDBValue(oClientInfo, "ISNULL(MAX(ReservationPosIndex),0) + 1",
                "tdStockReservationPositions",
                "ReservationID=" + oReservation.ReservationID, 0);

            string sReservationNumber = DataMethods.gsGetDBValue(oClientInfo, "ReservationNumber", "tdStockReservations",
                "ReservationID=" + oReservation.ReservationID, "",
                wfEnumDataSources.wfDataSourceClient);
            sReservationNumber = sReservationNumber + "." + lReservationPosIndex;

            string sBaseUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts",
                "ProductID=" + oReservation.ProductID, "",
                wfEnumDataSources.wfDataSourceClient);

            string sQuery;
            int lRow = 0;

            try
            {
                // An existing position is reused when the product already has one in this
                // reservation, for example for another variant. Only then is no position row
                // inserted.
                int lReservationPosID = mlGetProductStockReservationPosition(oClientInfo, oReservation);

                if (lReservationPosID == 0)
                {
                    lReservationPosID = RecordID.glGetNextRecordID(oClientInfo, "tdStockReservationPositions");

                    sQuery =
                        "INSERT INTO tdStockReservationPositions (ReservationPosID,ReservationID,ProductID,RelReferenceID, RelReferenceEntityID,BaseQuantity,Quantity,Unit,ReservationUntil,DeliveryDate,ReservationPosIndex,ReservationPosNumber) VALUES ($1$, $2$, $3$, $4$, $5$, $6$, $7$, $8$, $9$, $10$, $11$, $12$)";

                    sQuery = sQuery.Replace("$1$", lReservationPosID.ToString());
                    sQuery = sQuery.Replace("$2$", oReservation.ReservationID.ToString());
                    sQuery = sQuery.Replace("$3$", oReservation.ProductID.ToString());
                    sQuery = sQuery.Replace("$4$", lTemplateCustomerAddressID.ToString());
                    sQuery = sQuery.Replace("$5$", "1000");
                    // A new position starts with BaseQuantity 1 and Quantity as requested. For
                    // variant positions, both are overwritten with the sum of the variant rows.
                    sQuery = sQuery.Replace("$6$", "1");
                    sQuery = sQuery.Replace("$7$", oReservation.Quantity.gs2Sql());
                    sQuery = sQuery.Replace("$8$", DataTools.gsStr2Sql(sBaseUnit));
                    sQuery = sQuery.Replace("$9$", DataTools.gsDate2Sql(oReservation.ReservationUntil));
                    sQuery = sQuery.Replace("$10$", DataTools.gsDate2Sql(oReservation.DeliveryDate));
                    sQuery = sQuery.Replace("$11$", lReservationPosIndex.ToString());
                    sQuery = sQuery.Replace("$12$", DataTools.gsStr2Sql(sReservationNumber));

                    DataMethods2.glDBExecute(oClientInfo, sQuery);
                }

                // Each variant gets its own row under the shared position, carrying its quantity.
                // The position's totals are then recomputed from all its variant rows.
                if (oReservation.VariantID > 0)
                {
                    sQuery =
                        "INSERT INTO tdStockReservationPositionVariants (ReservationPosID,MainVariantID,BaseQuantity) VALUES ($1$, $2$, $3$)";

                    sQuery = sQuery.Replace("$1$", lReservationPosID.ToString());
                    sQuery = sQuery.Replace("$2$", oReservation.VariantID.ToString());
                    sQuery = sQuery.Replace("$3$", oReservation.Quantity.gs2Sql());

                    DataMethods2.glDBExecute(oClientInfo, sQuery);
                    mUpdateReservationPosQuantityOnVariantChange(oClientInfo, lReservationPosID, oReservation);
                }

                // The planning row has type 4 and links OrderPosID to the position, with the
                // quantity, delivery date and variant. These rows are what lower available stock
                // in mcGetProductAvailableStock.
                lRow = RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning");

                sQuery =
                    "INSERT INTO tdProductPlanning (PlanningID,OrderPosID,PlanningType,DivisionNr,ProductID,DeliveryDate,Quantity,VariantID,MainPosID,AssignedQuantity) VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$)";

                sQuery = StringFunctions.Replace(sQuery, "$1$", lRow.ToString(), true);
                sQuery = StringFunctions.Replace(sQuery, "$2$", lReservationPosID.ToString(), true);
                sQuery = StringFunctions.Replace(sQuery, "$3$", "4", true);
                sQuery = StringFunctions.Replace(sQuery, "$4$", SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.ReservationDivisionNr), true);
                sQuery = StringFunctions.Replace(sQuery, "$5$", oReservation.ProductID.ToString(), true);
                sQuery = StringFunctions.Replace(sQuery, "$6$", DataTools.gsDate2Sql(oReservation.DeliveryDate), true);
                sQuery = StringFunctions.Replace(sQuery, "$7$", oReservation.Quantity.gs2Sql(), true);
                sQuery = StringFunctions.Replace(sQuery, "$8$", oReservation.VariantID.ToString(), true);
                sQuery = StringFunctions.Replace(sQuery, "$9$", "0", true);
                sQuery = StringFunctions.Replace(sQuery, "$10$", "0", true);

                DataMethods2.glDBExecute(oClientInfo, sQuery);
            }
            catch
            {
                return 0;
            }
            // Returns the planning row's ID, not the position ID, and 0 after any exception in the
            // block above.
            return lRow;
        }

        private static bool mbRemoveReservation(ClientInfo oClientInfo, int lProductID, int lVariantID, string sSessionID)
        {
            // Returns false when the session ID is empty, no reservation exists for it, or the
            // product has no position. Otherwise it deletes and returns true.
            string sClause = string.Empty;

            if (sSessionID.Length == 0)
            {
                return false;
            }

            int lReservationID = mlGetProductStockReservation(oClientInfo, sSessionID);

            if (lReservationID == 0)
            {
                return false;
            }

            if (lProductID == 0) // Entfernen der ganzen Reservierung
            {
                // Planning and variant rows are found through subqueries on the reservation's
                // positions, so they must be deleted before the positions. The header goes last.
                sClause = "PlanningType=4" +
                              " AND OrderPosID IN (SELECT ReservationPosID FROM tdStockReservationPositions WHERE ReservationID=" + lReservationID +
                              ")";

                DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", sClause);

                sClause = "DELETE FROM tdStockReservationPositionVariants WHERE ReservationPosID IN (SELECT ReservationPosID FROM tdStockReservationPositions WHERE ReservationID=" +
                          lReservationID + ")";
                DataMethods2.glDBExecute(oClientInfo, sClause);

                sClause = "DELETE FROM tdStockReservationPositions WHERE ReservationID=" + lReservationID;
                DataMethods2.glDBExecute(oClientInfo, sClause);

                sClause = "DELETE FROM tdStockReservations WHERE ReservationID=" + lReservationID;
                DataMethods2.glDBExecute(oClientInfo, sClause);
            }
            else
            {
                int lReservationPosID =
                    mlGetProductStockReservationPosition(oClientInfo, lReservationID, lProductID);

                if (lReservationPosID == 0)
                {
                    return false;
                }

                if (lVariantID > 0)
                {
                    // Removes only this variant's planning rows and variant row. The position
                    // itself is deleted only when no other variant row remains under it.
                    sClause = "PlanningType=4" +
                                  " AND VariantID=" + lVariantID + " AND OrderPosID=" + lReservationPosID;
                    DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", sClause);

                    sClause =
                        "DELETE FROM tdStockReservationPositionVariants WHERE MainVariantID=" + lVariantID +
                        " AND ReservationPosID=" + lReservationPosID;

                    DataMethods2.glDBExecute(oClientInfo, sClause);

                    if (!DataMethods.gbDBExists(oClientInfo, "MainVariantID", "tdStockReservationPositionVariants", "MainVariantID<>"+ lVariantID + " AND ReservationPosID=" +
                        lReservationPosID))
                    {
                        sClause = "DELETE FROM tdStockReservationPositions WHERE ReservationPosID=" + lReservationPosID;
                        DataMethods2.glDBExecute(oClientInfo, sClause);

                    }
                }
                else
                {
                    // Without a variant, the whole position goes, with all its planning and
                    // variant rows.
                    sClause = "PlanningType=4" +
                                  " AND OrderPosID=" + lReservationPosID;
                    DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", sClause);

                    sClause = "DELETE FROM tdStockReservationPositionVariants WHERE ReservationPosID=" +
                              lReservationPosID;
                    DataMethods2.glDBExecute(oClientInfo, sClause);
                    sClause = "DELETE FROM tdStockReservationPositions WHERE ReservationPosID=" + lReservationPosID;
                    DataMethods2.glDBExecute(oClientInfo, sClause);
                }
            }

            return true;
        }

        private static void mUpdateReservationPosQuantityOnVariantChange(ClientInfo oCLientInfo, int lReservationPosID,
            ProductStockReservation oReservation)
        {
            // Sums BaseQuantity over the position's variant rows and writes the total to both
            // BaseQuantity and Quantity. Example: variant rows of 2 and 3 give 5. With no rows,
            // the zero default is written.
            decimal dQty = DataMethods.gcGetDBValue(oCLientInfo, "SUM(BaseQuantity)", "tdStockReservationPositionVariants",
                "ReservationPosID=" + lReservationPosID, decimal.Zero);

            if (lReservationPosID > 0)
            {
                DataMethods2.glDBUpdate(oCLientInfo, "tdStockReservationPositions",
                    "BaseQuantity=" + dQty.gs2Sql() + ", Quantity=" + dQty.gs2Sql(),
                    "ReservationPosID=" + lReservationPosID);
            }
        }

        private static int mlGetProductStockReservation(ClientInfo oCLientInfo, ProductStockReservation oReservation)
        {
            // Resolves the reservation by the entry's SessionID only.
            return mlGetProductStockReservation(oCLientInfo, oReservation.SessionID);
        }

        private static int mlGetProductStockReservation(ClientInfo oCLientInfo, string sSessionID)
        {
            // Returns the ReservationID stored with the session ID, or 0 when none exists.
            return DataMethods.glGetDBValue(oCLientInfo, "ReservationID", "tdStockReservations",
                "SoapAPIStockSessionID=" + DataTools.gsStr2Sql(sSessionID), 0);
        }

        private static int mlGetProductStockReservationPosition(ClientInfo oCLientInfo, ProductStockReservation oReservation)
        {

            // Two lookups: first the session's reservation, then the product's position in it. A
            // missing reservation gives ID 0 and thus normally no position.
            int lReservationID = mlGetProductStockReservation(oCLientInfo, oReservation);

            return mlGetProductStockReservationPosition(oCLientInfo, lReservationID, oReservation.ProductID);
        }

        private static int mlGetProductStockReservationPosition(ClientInfo oCLientInfo, int lReservationID, int lProductID)
        {
            // The position is found by reservation and product only. All variants of a product
            // therefore share one position, which their variant rows hang under.
            return DataMethods.glGetDBValue(oCLientInfo, "ReservationPosID", "tdStockReservationPositions",
                "ReservationID=" + lReservationID + " AND ProductID=" + lProductID, 0);
        }

        /// <summary>
        /// Liste aller Preislisten.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstGetPriceLists</returns>
        public static List<PriceList> glstGetPriceLists(ClientInfo oClientInfo)
        {
            var lstPriceLists = new List<PriceList>();

            // Reads every column of every price list without filter or order. Inactive lists are
            // included, with their InActive flag set.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPriceLists", "", "", "",
                wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                int lPriceListID = rs["PriceListID"].lValue;
                int lActionPriceList = rs["ActionPriceList"].lValue;
                int lBasePriceList = rs["BasePriceList"].lValue;
                int lPriceDecimals = rs["PriceDecimals"].lValue;
                int lGrossTaxKey = rs["GrossTaxKey"].lValue;
                string sPriceListDesc = rs["PriceListDesc"].sValue;
                string sCurrUnit = rs["CurrUnit"].sValue;
                bool bPriceType = rs["PriceType"].bValue;
                bool bInActive = rs["InActive"].bValue;
                bool bIsFavorite = rs["IsFavorite"].bValue;
                bool bNoDiscounts = rs["NoDiscounts"].bValue;

                DateTime dtValidFrom = rs["ValidFrom"].dtValue;
                DateTime dtValidTo = rs["ValidTo"].dtValue;

                lstPriceLists.Add(new PriceList
                { 
                   PriceListID = lPriceListID, ActionPriceList = lActionPriceList, BasePriceList = lBasePriceList,
                   PriceDecimals = lPriceDecimals, GrossTaxKey = lGrossTaxKey, PriceListDesc = sPriceListDesc,
                   CurrUnit = sCurrUnit, PriceType = bPriceType, InActive = bInActive, IsFavorite = bIsFavorite,
                   NoDiscounts = bNoDiscounts, ValidFrom = dtValidFrom, ValidTo = dtValidTo
                });

                rs.MoveNext();
            }

            return lstPriceLists;
        }

        /// <summary>
        /// Liste aller Rabattlisten.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstGetDiscountLists</returns>
        public static List<DiscountList> glstGetDiscountLists(ClientInfo oClientInfo)
        {
            var lstDiscountLists = new List<DiscountList>();

            // Reads every discount list without filter. The boolean type column is converted to an
            // int for the API type.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDiscountLists", "", "", "",
                wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                int lDiscountListID = rs["DiscountListID"].lValue;
                string sDiscountListDesc = rs["DiscountListDesc"].sValue;
                bool bDiscountListType = rs["DiscountListType"].bValue;
                bool bInActive = rs["InActive"].bValue;

                DateTime dtValidFrom = rs["ValidFrom"].dtValue;
                DateTime dtValidTo = rs["ValidTo"].dtValue;

                lstDiscountLists.Add(new DiscountList
                {
                    DiscountListID = lDiscountListID,
                    DiscountListDesc = sDiscountListDesc,
                    DiscountListType = DataTypeFunctions.glCInt(bDiscountListType),
                    InActive = bInActive,
                    ValidFrom = dtValidFrom,
                    ValidTo = dtValidTo
                });

                rs.MoveNext();
            }

            return lstDiscountLists;
        }

        private static List<PriceListPrice> glstGetProductPrice(ClientInfo oClientInfo, int lCustomerID, int lProductID)
        {
            // Returns a price per price list and quantity step, variant 0 only. With a customer
            // who has positive customer prices, the steps are the customer's quantities plus the
            // price list quantities below the smallest of them. Example: customer steps 10 and 50
            // with list steps 1, 5, 10 and 100 give 1, 5, 10 and 50.
            var lstProductPrices = new List<PriceListPrice>();

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT PriceListID", "tdPriceListProducts",
                "ProductID=" + lProductID, "", "PriceListID",
                wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                int lPriceListID = rs["PriceListID"].lValue;

                bool bCustomerPrices = false;

                if (lCustomerID > 0)
                {
                    // Customer steps are used only when at least one variant-0 customer price
                    // above zero exists for this product.
                    if (DataMethods.glGetDBCount(oClientInfo, "tdProductCustomerPrices",
                            "CustomerID=" + lCustomerID + " AND ProductID=" + lProductID + " AND VariantID=0 AND Price>0") > 0)
                    {
                        bCustomerPrices = true;
                    }
                }

                Recordset rs2;
                string sField = string.Empty;
                string sTable = string.Empty;
                string sClause = string.Empty;
                var lstQuantities = new List<decimal>();

                if (bCustomerPrices)
                {
                    sField = "DISTINCT Quantity";
                    sTable = "tdProductCustomerPrices";
                    sClause = sClause.gsClauseAnd("CustomerID=" + lCustomerID);
                    sClause = sClause.gsClauseAnd("ProductID=" + lProductID);
                    sClause = sClause.gsClauseAnd("VariantID=0");

                    rs2 = DataMethods.grsGetDBRecordset(oClientInfo, sField, sTable, sClause, "", "",
                        wfEnumDataSources.wfDataSourceClient);

                    while (!rs2.EOF)
                    {
                        decimal cQty = rs2["Quantity"].cValue;
                        lstQuantities.Add(cQty);
                        rs2.MoveNext();
                    }
                }

                sField = "DISTINCT Quantity";
                sTable = "tdPriceListProducts";
                sClause = string.Empty;
                sClause = sClause.gsClauseAnd("ProductID=" + lProductID);
                sClause = sClause.gsClauseAnd("VariantID=0");
                sClause = sClause.gsClauseAnd("PriceListID=" + lPriceListID);

                // The cutoff makes the price list contribute only quantities smaller than the
                // first customer step.
                if (lstQuantities.Count > 0)
                {
                    sClause = sClause.gsClauseAnd("Quantity<" + lstQuantities.Min().gs2Sql());
                }

                rs2 = DataMethods.grsGetDBRecordset(oClientInfo, sField, sTable, sClause, "", "",
                    wfEnumDataSources.wfDataSourceClient);

                while (!rs2.EOF)
                {
                    decimal cQty = rs2["Quantity"].cValue;

                    // Skips quantities already present, so a step is listed only once before
                    // sorting.
                    if (lstQuantities.IndexOf(cQty) == -1)
                    {
                        lstQuantities.Add(cQty);
                    }

                    rs2.MoveNext();
                }

                lstQuantities.Sort();

                foreach (decimal cQuantity in lstQuantities)
                {
                    decimal cProductPrice = 0;

                    // With a customer, gcGetProductPrice computes the price including the customer
                    // discount. Without one, the stored price for that list and quantity is read
                    // directly, with zero as the fallback.
                    if (lCustomerID > 0)
                    {
                        cProductPrice = gcGetProductPrice(oClientInfo, lCustomerID, lProductID, cQuantity, lPriceListID);
                    }
                    else
                    {
                        cProductPrice = DataMethods.gcGetDBValue(oClientInfo, "Price", "tdPriceListProducts",
                          "VariantID=0 AND ProductID=" + lProductID + " AND Quantity=" + cQuantity.gs2Sql() + " AND PriceListID=" +
                          lPriceListID,
                          decimal.Zero);
                    }

                    lstProductPrices.Add(new PriceListPrice(lPriceListID, cQuantity, cProductPrice));
                }

                rs.MoveNext();
            }

            return lstProductPrices;
        }

        private static List<DiscountListDiscount> glstGetProductDiscount(ClientInfo oClientInfo, int lProductID)
        {
            // Returns the discount per discount list and quantity step for variant 0, with no
            // customer involved. The distinct quantities are sorted ascending, and each step's
            // discount is read with its own query, zero being the fallback.
            var lstProductDiscounts = new List<DiscountListDiscount>();

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT DiscountListID", "tdDiscountListProducts",
                "ProductID=" + lProductID,
                "", "DiscountListID", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                int lDiscountListID = rs["DiscountListID"].lValue;

                Recordset rs2;

                string sField;
                string sTable;
                string sClause;
                var lstQuantities = new List<decimal>();

                sField = "DISTINCT Quantity";
                sTable = "tdDiscountListProducts";
                sClause = string.Empty;
                sClause = sClause.gsClauseAnd("ProductID=" + lProductID);
                sClause = sClause.gsClauseAnd("VariantID=0");
                sClause = sClause.gsClauseAnd("DiscountListID=" + lDiscountListID);

                rs2 = DataMethods.grsGetDBRecordset(oClientInfo, sField, sTable, sClause, "", "",
                    wfEnumDataSources.wfDataSourceClient);

                while (!rs2.EOF)
                {
                    decimal cQty = rs2["Quantity"].cValue;

                    if (lstQuantities.IndexOf(cQty) == -1)
                    {
                        lstQuantities.Add(cQty);
                    }

                    rs2.MoveNext();
                }

                lstQuantities.Sort();

                foreach (decimal cQuantity in lstQuantities)
                {
                    decimal cDiscount = DataMethods.gcGetDBValue(oClientInfo, "Discount", "tdDiscountListProducts",
                        "VariantID=0 AND ProductID=" + lProductID + " AND Quantity=" + cQuantity.gs2Sql() + " AND DiscountListID=" +
                        lDiscountListID,
                        decimal.Zero);

                    lstProductDiscounts.Add(new DiscountListDiscount(lDiscountListID, cQuantity, cDiscount));
                }

                rs.MoveNext();
            }

            return lstProductDiscounts;
        }

        private static decimal gcGetProductPrice(ClientInfo oClientInfo, int lCustomerID, int lProductID, decimal cQuantity,
            int lPriceListID)
        {
            // Gathers the inputs for the price list path: the customer's currency, the product's
            // tax key at the current time, its sales unit and the current exchange rate. These are
            // read even when a customer price is found.
            string sCurrency = DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers",
                "CustomerID=" + lCustomerID,
                "", wfEnumDataSources.wfDataSourceClient);

            int lTaxKey = Tax.glGetTaxKey(oClientInfo, Tax.glGetTaxGroup(oClientInfo, true, lProductID, 1, "", -1),
                "", DateTime.Now);

            string sSalesUnit = DataMethods.gsGetDBValue(oClientInfo, "SalesUnit", "tdProducts",
                "ProductID=" + lProductID,
                "", wfEnumDataSources.wfDataSourceClient);


            double cCurrRate = Currencies.gdCurrRate(oClientInfo, DateTime.Now, sCurrency, true);


            decimal dReturnPrice = 0;
            if (lCustomerID > 0)
            {
                // The customer's own price is tried first. A result of zero makes the price list
                // path run.
                dReturnPrice = SalesPrices.gcGetProductPrice(oClientInfo, lCustomerID, lProductID, cQuantity, -1);
            }

            if (dReturnPrice == decimal.Zero)
            {
                // lCalcMode is passed by reference, so the price routine may change it. Its value
                // afterwards is not used.
                int lCalcMode = 2;
                dReturnPrice = SalesPrices.gcGetPriceListProductPrice(oClientInfo, lProductID, cQuantity,
                    sCurrency, false, DateTime.Now,
                    lTaxKey, ref lCalcMode, sSalesUnit, lPriceListID, cCurrRate, 0);
            }

            if (lCustomerID > 0)
            {
                // A positive customer discount in percent reduces the price. Example: a price of
                // 100 with discount 15 gives 100 × (1 − 0.15) = 85.
                decimal dDiscount = SalesPrices.gcGetProductDiscount(oClientInfo, lCustomerID, lProductID, cQuantity, -1);

                if (dDiscount > decimal.Zero)
                {
                    dReturnPrice *= decimal.One - (dDiscount /
                                                   new decimal(100));
                }
            }

            return dReturnPrice;
        }

        /// <summary>
        /// Liste aller Katalogen.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstListProductCatalogs</returns>
        public static List<ProductCatalog> glstListProductCatalogs(ClientInfo oClientInfo)
        {
            var lstProductCatalog = new List<ProductCatalog>();

            // Descriptions for all languages are gathered first, keyed by CatalogID. The condition
            // on pcd.CatalogDesc also drops the catalogs that have no description row from this
            // map.
            var dicProductCatalogs = new Dictionary<int, List<ProductCatalogDesc>>();
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "pc.CatalogID, pcd.CatalogDesc, pcd.Language",
                "tdProductCatalogs pc LEFT JOIN tdProductCatalogDesc pcd ON pcd.CatalogID=pc.CatalogID", "LEN(pc.CatalogTree)>0 AND LEN(pcd.CatalogDesc)>0", "",
                "pc.CatalogTree", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                SoapAPITools.gAppendListValue(dicProductCatalogs, rs["CatalogID"].lValue,
                    new ProductCatalogDesc
                    {
                        Language = rs["Language"].sValue,
                        CatalogDesc = rs["CatalogDesc"].sValue
                    }
                );

                rs.MoveNext();
            }

            // Only catalogs with a non-empty CatalogTree are returned, ordered by that tree
            // string.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "CatalogID, CatalogName, CatalogDesc, CatalogTree",
                "tdProductCatalogs", "LEN(CatalogTree)>0", "", "CatalogTree",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {

                var oProductCatalog = new ProductCatalog
                {
                    ProductCatalogID = rs["CatalogID"].lValue,
                    ProductCatalogName = rs["CatalogName"].sValue,
                    ProductCatalogTree = rs["CatalogTree"].sValue
                };

                // The internal language is read again for every catalog row, with "D" as the
                // fallback argument.
                string sLanguage = GeneralProperties.gsGetGeneralProperty(oClientInfo,
                    "InternalLanguage", "D");

                // The first entry uses the catalog's own CatalogDesc under the internal language.
                // Every tdProductCatalogDesc row follows, which may include the internal language
                // again.
                oProductCatalog.ProductCatalogDescs.Add(new ProductCatalogDesc
                {
                    Language = sLanguage,
                    CatalogDesc = rs["CatalogDesc"].sValue
                });


                foreach (ProductCatalogDesc oProdCatDesc in SoapAPITools.glstDictionaryList(dicProductCatalogs,
                             rs["CatalogID"].lValue))
                    oProductCatalog.ProductCatalogDescs.Add(oProdCatDesc);

                lstProductCatalog.Add(oProductCatalog);
                rs.MoveNext();
            }

            return lstProductCatalog;
        }

        /// <summary>
        /// Liste aller Produktgruppen.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstListProductGroups</returns>
        public static List<ProductGroup> glstListProductGroups(ClientInfo oClientInfo)
        {
            var lstProductGroup = new List<ProductGroup>();

            // Returns active groups only, ordered by name, with their description and tree.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "ProductGroupName,ProductGroupDesc,ProductGroupTree", "tdProductGroups", "InActive=0", "",
                "ProductGroupName",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                lstProductGroup.Add(new ProductGroup
                {
                    ProductGroupName = rs["ProductGroupName"].sValue,
                    ProductGroupDesc = rs["ProductGroupDesc"].sValue,
                    ProductGroupTree = rs["ProductGroupTree"].sValue
                });

                rs.MoveNext();
            }

            return lstProductGroup;
        }

        /// <summary>
        /// Liste aller Produktgruppenpreise/-rabatte.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lstProductGroups">Liste von Produktgruppen.</param>
        /// <param name="lstCustomers">Liste von Kunden.</param>
        /// <returns>glstGetProductGroupCustomerInformations</returns>
        public static List<ProductGroupCustomerInformation> glstGetProductGroupCustomerInformations(ClientInfo oClientInfo, List<ProductGroup> lstProductGroups, List<Customer> lstCustomers)
        {
            // Group and customer filters are joined with gsClauseAnd. Null or empty inputs, or
            // entries that resolve to nothing, add no condition, so the query then returns every
            // row.
            var lstProductGroupCustomerInformation = new List<ProductGroupCustomerInformation>();
            string sClause = string.Empty;

            if (lstProductGroups != null && lstProductGroups.Count > 0)
            {
                var lstProductGroupNames = new List<string>();

                foreach (var oProductGroup in lstProductGroups)
                {
                    if (oProductGroup.ProductGroupName.Length > 0)
                    {
                        // Names are turned into SQL literals, and empty names are skipped.
                        // Example: groups A and B give "ProductGroup IN ('A','B')".
                        lstProductGroupNames.Add(oProductGroup.ProductGroupName.gs2Sql());
                    }
                }

                if (lstProductGroupNames.Count > 0)
                {
                    sClause = sClause.gsClauseAnd("ProductGroup IN (" + string.Join(",", lstProductGroupNames.ToArray()) + ")");
                }
            }

            if (lstCustomers != null && lstCustomers.Count > 0)
            {
                var lstProdCustIDs = new List<int>();

                foreach (var oCustomer in lstCustomers)
                {
                    int lCustomerID = oCustomer.CustomerID;

                    // A customer given only by number is resolved to its ID. Customers that still
                    // have ID 0 are skipped.
                    if (lCustomerID == 0 && oCustomer.CustomerNumber.Length > 0)
                    {
                        lCustomerID = SoapAPITools.glGetCustomerIDFromCustomerNumber(oClientInfo, oCustomer.CustomerNumber);
                    }

                    if (lCustomerID > 0)
                    {
                        lstProdCustIDs.Add(lCustomerID);
                    }
                }

                if (lstProdCustIDs.Count > 0)
                {
                    sClause = sClause.gsClauseAnd("CustomerID IN (" + String.Join(",", lstProdCustIDs.ToArray()) + ")");
                }
            }

            // The alias makes the group column arrive as ProductGroupName, the name under which
            // gbInit receives it from the recordset.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "CustomerID, ProductGroup AS ProductGroupName, Discount",
                "tdProductGroupCustomers", sClause, "",
                "ProductGroup",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                var oProductGroupCustomerInformation = new ProductGroupCustomerInformation();
                DynamicObjectTools.gbInit(oProductGroupCustomerInformation.oDyn, rs);
                lstProductGroupCustomerInformation.Add(oProductGroupCustomerInformation);
                rs.MoveNext();
            }

            return lstProductGroupCustomerInformation;
        }

        /// <summary>
        /// Artikel importieren.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oProduct">Artikel.</param>
        /// <param name="lstAllowEmptyOrZeroAsFieldValue">Liste der Felder, dessen Inhalte auch Null oder 0 sein können.</param>
        /// <param name="bIsUpdateProductMethod">Neuanlage (false) oder Update (true) des Artikels.</param>
        /// <returns>ResponseProduct.</returns>
        public static ResponseProduct goPutProduct(ClientInfo oClientInfo, Product oProduct, List<DataTypes.Field> lstAllowEmptyOrZeroAsFieldValue = null,
            bool bIsUpdateProductMethod = false)
        {
            // Creates or updates one product with its units, attributes, descriptions, prices and
            // webshop data in one transaction. Any exception rolls everything back, sets the
            // response error and resets oProduct.ProductID to 0. The same Product object is
            // returned in the response either way.
            var oResponse = new ResponseProduct();
            Recordset rs = null;

            try
            {
                if (lstAllowEmptyOrZeroAsFieldValue == null)
                {
                    lstAllowEmptyOrZeroAsFieldValue = new List<DataTypes.Field>();
                }

                // The transaction starts before validation, so every throw below reaches a catch
                // that rolls it back.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                bool bNewProduct = false;

                if (oProduct == null)
                {
                    throw new Exception("ungültige Artikeldaten");
                }

                // New or existing is decided here. An ID above 0 must exist and needs a number.
                // Without an ID, the number "*" means new, and any other number is looked up and
                // treated as new when unknown. No ID and no number also mean new.
                if (oProduct.ProductID > 0)
                {
                    if (
                        !DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts",
                            "ProductID=" + oProduct.ProductID, wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(
                            "Artikel mit ArtikelID=" + oProduct.ProductID + " existiert nicht", "204");
                    }

                    if (oProduct.ProductNumber == null || oProduct.ProductNumber.Length == 0)
                    {
                        throw new ProcessException("Artikelnummer ist ungültig", "209");
                    }
                }
                else if (oProduct.ProductNumber != null && oProduct.ProductNumber.Length > 0)
                {
                    if (oProduct.ProductNumber == "*")
                    {
                        bNewProduct = true;
                    }
                    else
                    {
                        oProduct.ProductID =
                            DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts",
                                "ProductNumber=" + oProduct.ProductNumber.gs2Sql(), 0,
                                wfEnumDataSources.wfDataSourceClient);

                        if (oProduct.ProductID == 0)
                        {
                            bNewProduct = true;
                        }
                    }
                }
                else
                {
                    bNewProduct = true;
                }

                // The update method never creates products. Anything that would end up new is
                // rejected with code 229.
                if (bIsUpdateProductMethod && bNewProduct)
                {
                    throw new ProcessException("Es wurde kein Artikel übergeben", "229");
                }

                // On create, type, matchcode, name, base unit and group are mandatory.
                if (!bIsUpdateProductMethod)
                {
                    if (oProduct.ProductType == 0)
                    {
                        throw new ProcessException("Artikeltyp ist ein Pflichtfeld", "207");
                    }

                    if (oProduct.Matchcode.Length == 0)
                    {
                        throw new ProcessException("Kurzbezeichnung ist ein Pflichtfeld", "221");
                    }

                    if (oProduct.Name1.Length == 0)
                    {
                        throw new ProcessException("Bezeichnung ist ein Pflichtfeld", "222");
                    }

                    if (oProduct.BaseUnit.Length == 0)
                    {
                        throw new ProcessException("Basismengeneinheit ist ein Pflichtfeld", "200");
                    }

                    if (oProduct.ProductGroup.Length == 0)
                    {
                        throw new ProcessException("Artikelgruppe ist ein Pflichtfeld", "202");
                    }
                }
                else
                {
                    // On update, a mandatory field is rejected as empty only when the caller lists
                    // it among the fields allowed to be empty or zero. Otherwise an empty value
                    // there is not checked here.
                    foreach (var field in lstAllowEmptyOrZeroAsFieldValue)
                    {
                        if (field.FieldName == "ProductType" && oProduct.ProductType == 0)
                        {
                            throw new ProcessException("Artikeltyp ist ein Pflichtfeld", "207");
                        }
                        
                        if (field.FieldName == "Matchcode" && oProduct.Matchcode.Length == 0)
                        {
                            throw new ProcessException("Kurzbezeichnung ist ein Pflichtfeld", "221");
                        }
                        
                        if (field.FieldName == "Name1" && oProduct.Name1.Length == 0)
                        {
                            throw new ProcessException("Bezeichnung ist ein Pflichtfeld", "222");
                        }
                        
                        if (field.FieldName == "BaseUnit" && oProduct.BaseUnit.Length == 0)
                        {
                            throw new ProcessException("Basismengeneinheit ist ein Pflichtfeld", "200");
                        }
                        
                        if (field.FieldName == "ProductGroup"  && oProduct.ProductGroup.Length == 0)
                        {
                            throw new ProcessException("Artikelgruppe ist ein Pflichtfeld", "202");
                        }
                        
                        if (field.FieldName == "RevenueBase"  && oProduct.RevenueBase == 0)
                        {
                            throw new ProcessException("Basis Roherlösermittlung darf nicht leer sein", "230");
                        }
                    }
                }

                // Referenced values are checked against their master tables only when they are
                // given, so empty or zero values pass these checks.
                if (oProduct.ProductType != 0 &&
                    !DataMethods.gbDBExists(oClientInfo, "ProductTypeID", "tdProductTypes",
                        "ProductTypeID=" + oProduct.ProductType, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Artikeltyp " + oProduct.ProductType + " ist in dorrador nicht erfasst",
                        "208");
                }

                if (oProduct.BaseDecimals < 0)
                {
                    throw new ProcessException("Dezimalstellen BME darf nicht < 0 sein", "223");
                }

                if (oProduct.BaseUnit.Length > 0 &&
                    !DataMethods.gbDBExists(oClientInfo, "UnitName", "tdUnits",
                        "UnitName=" + oProduct.BaseUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException(
                        "Basismengeneinheit " + oProduct.BaseUnit +
                        " ist in dorrador nicht als Mengeneinheit erfasst",
                        "201");
                }

                if (oProduct.PriceBaseUnit.Length > 0 &&
                    !DataMethods.gbDBExists(oClientInfo, "UnitName", "tdUnits",
                        "UnitName=" + oProduct.PriceBaseUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException(
                        "ME für Preisangaben " + oProduct.PriceBaseUnit +
                        " ist in dorrador nicht als Mengeneinheit erfasst",
                        "201");
                }

                if (oProduct.SalesUnit.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "UnitName", "tdUnits",
                            "UnitName=" + oProduct.SalesUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(
                            "Verkaufsmengeneinheit " + oProduct.SalesUnit +
                            " ist in dorrador nicht als Mengeneinheit erfasst",
                            "218");
                    }

                    // A sales unit requires a positive SalesQuantity, because that value becomes
                    // the unit's conversion factor below.
                    if (oProduct.SalesQuantity <= 0)
                    {
                        throw new ProcessException("Verkaufmenge darf nicht kleiner oder gleich 0 sein", "217");
                    }
                }

                if (oProduct.ProductGroup.Length > 0 &&
                    !DataMethods.gbDBExists(oClientInfo, "ProductGroupName", "tdProductGroups",
                        "ProductGroupName=" + oProduct.ProductGroup.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException(
                        "Artikelgruppe " + oProduct.ProductGroup + " ist in dorrador nicht erfasst",
                        "203");
                }

                if (oProduct.ProductState > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "StateID", "tdProductStates", "StateID=" + oProduct.ProductState, wfEnumDataSources.wfDataSourceClient))
                        throw new ProcessException("Artikelstatuswert " + oProduct.ProductState + " ist in dorrador nicht erfasst", "224");
                }

                if (oProduct.OriginCountry.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "CountryID", "tdCountries", "CountryID=" + oProduct.OriginCountry.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                        throw new ProcessException("Ursprungsland " + oProduct.OriginCountry + " ist in dorrador nicht erfasst", "225");
                }

                if (oProduct.PriceGroup.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "PriceGroupName", "tdPriceGroupsProducts", "PriceGroupName=" + oProduct.PriceGroup.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                        throw new ProcessException("Preis-/Rabattgruppe " + oProduct.PriceGroup + " ist in dorrador nicht erfasst", "228");
                }

                // RevenueBase must lie in 1..8, but only when the request marks it as specified.
                if (oProduct.RevenueBaseSpecified)
                {
                    if (oProduct.RevenueBase < 1 || oProduct.RevenueBase > 8)
                        throw new ProcessException("Wert für Basis Roherlösermittlung existiert nicht", "231");
                }

                // tdProducts.BaseUnit darf nicht geändert werden, wenn der ArtikelID bereits
                // in einer Bestellung / Auftrag / Stockbestand enthalten ist
                if (!bNewProduct && oProduct.BaseUnit.Length > 0)
                {
                    // Only a real change of BaseUnit is checked. The tables are tried in order,
                    // and the first one with a row for this product blocks the change with code
                    // 205.
                    string sClause = "ProductID=" + oProduct.ProductID;
                    string sOldBaseUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", sClause, "",
                        wfEnumDataSources.wfDataSourceClient);

                    if (sOldBaseUnit != oProduct.BaseUnit)
                    {
                        bool bUsed = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdStockMain", sClause,
                            wfEnumDataSources.wfDataSourceClient);

                        if (!bUsed) bUsed = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdStockSessionPos", sClause,
                            wfEnumDataSources.wfDataSourceClient);

                        if (!bUsed) bUsed = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdSalesOrderPos", sClause,
                            wfEnumDataSources.wfDataSourceClient);

                        if (!bUsed) bUsed = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdPurchaseOrderPos", sClause,
                            wfEnumDataSources.wfDataSourceClient);

                        if (!bUsed) bUsed = DataMethods.gbDBExists(oClientInfo, "ReferenceKeyID", "tdComponentPos", "ReferenceKeyID=" + oProduct.ProductID + " and ComponentPosTypeID=2", wfEnumDataSources.wfDataSourceClient);

                        if (!bUsed) bUsed = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductionOrders inner join tdComponents on tdProductionOrders.ComponentID = tdComponents.ComponentID", sClause, wfEnumDataSources.wfDataSourceClient);

                        if (!bUsed) bUsed = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdPPSOrders", sClause,
                                wfEnumDataSources.wfDataSourceClient);

                        if (bUsed)
                        {
                            throw new ProcessException(
                                "Basismenge darf nicht geändert werden, der Artikel wird bereits verwendet", "205");
                        }
                    }
                }

                // tdProducts.ProductType darf nicht geändert werden, wenn der Artikel Lagerbestand hat
                if (!bNewProduct && oProduct.ProductType != 0)
                {
                    // A type change is blocked only when the new type is not a stock type and
                    // tdStockMain has rows for the product. A change to a stock type is not
                    // checked.
                    int lOldProductType =
                        DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts",
                            "ProductID=" + oProduct.ProductID, 0, wfEnumDataSources.wfDataSourceClient);

                    if (lOldProductType != oProduct.ProductType)
                    {
                        bool bIsStock =
                            DataMethods.gbGetDBValue(oClientInfo, "IsStock", "tdProductTypes",
                                "ProductTypeID=" + oProduct.ProductType, false, wfEnumDataSources.wfDataSourceClient);

                        if (!bIsStock)
                        {
                            string sClause = "ProductID=" + oProduct.ProductID;
                            bool bUsed = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdStockMain", sClause,
                                wfEnumDataSources.wfDataSourceClient);

                            if (bUsed)
                            {
                                throw new ProcessException(
                                    "Dieser Artikel hat Lagerbestand, die Änderung des Artikeltyps ist daher nicht möglich",
                                    "206");
                            }
                        }
                    }
                }

                if (bNewProduct)
                {
                    // The record ID is allocated before the number. The number is generated when
                    // it is null, empty or "*", otherwise the given number is kept.
                    oProduct.ProductID =
                        RecordID.glGetNextRecordID(oClientInfo, "tdProducts");

                    if (oProduct.ProductNumber == null || oProduct.ProductNumber == "" || oProduct.ProductNumber == "*")
                    {
                        oProduct.ProductNumber =
                            BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Products");
                    }

                    // Audit fields are written into oDyn so that the expression builders include
                    // them with the product data.
                    oProduct.oDyn.set_Prop("CreationDate", DateTime.Now);
                    oProduct.oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                }
                else
                {
                    oProduct.oDyn.set_Prop("ChangeDate", DateTime.Now);
                    oProduct.oDyn.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);
                }

                string sExpression = "";
                string sFields = "";
                Recordset rsTable;

                if (bNewProduct)
                {
                    // The "1=2" condition returns no rows but the column layout, so the insert
                    // expression covers only columns that exist in tdProducts.
                    rsTable = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProducts", "1=2", "", "",
                        wfEnumDataSources.wfDataSourceClient);

                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProduct.oDyn, rsTable, "", ref sFields, ref sExpression);
                    rsTable.Close();

                    string sQuery = "INSERT INTO tdProducts(" + sFields + ") VALUES(" + sExpression + ")";

                    if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                    {
                        oProduct.ProductID = 0;
                        throw new ProcessException("Fehler bei der Anlage des Artikels", "00");
                    }
                }
                else
                {
                    rsTable = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProducts",
                        "ProductID=" + oProduct.ProductID, "", "",
                        wfEnumDataSources.wfDataSourceClient);

                    // The import path uses the standard update builder. The update method uses the
                    // SoapAPITools builder, which also receives the list of fields allowed to be
                    // empty or zero.
                    if (!bIsUpdateProductMethod)
                    {
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oProduct.oDyn, rsTable, "ProductID", ref sExpression);
                    }
                    else
                    {
                        SoapAPITools.gbBuildUpdateExpression(oClientInfo, oProduct.oDyn, rsTable, "ProductID", ref sExpression, lstAllowEmptyOrZeroAsFieldValue);
                    }

                    rsTable.Close();

                    // An empty expression means nothing to write and skips the update. Otherwise
                    // exactly one row must change, or code 00 aborts.
                    if (!string.IsNullOrEmpty(sExpression))
                    {
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProducts", sExpression,
                            "ProductID=" + oProduct.ProductID) != 1)
                        {
                            oProduct.ProductID = 0;
                            throw new ProcessException("Fehler bei der Speichern des Artikels", "00");
                        }
                    }
                }

                // A conversion row is written only when the sent SalesUnit is non-empty and
                // differs from the sent BaseUnit. An existing row for that unit is updated,
                // otherwise a new one is inserted.
                if (oProduct.SalesUnit != oProduct.BaseUnit && oProduct.SalesUnit.Length > 0)
                {
                    var oDyn = new DynamicObject();
                    oDyn.set_Prop("UnitConversion", oProduct.SalesQuantity);

                    if (DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductUnits",
                            "ProductID=" + oProduct.ProductID + " AND Unit=" + oProduct.SalesUnit.gs2Sql(),
                            wfEnumDataSources.wfDataSourceClient))
                    {
                        string sClause = "ProductID=" + oProduct.ProductID + " AND Unit=" + oProduct.SalesUnit.gs2Sql();
                        if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDyn, "tdProductUnits", sClause, ""))
                        {
                            throw new ProcessException("Fehler beim Update der Verkaufsmenge:" + oClientInfo.oErrors.sErrText(), "219");
                        }
                    }
                    else
                    {
                        oDyn.set_Prop("ProductID", oProduct.ProductID);
                        oDyn.set_Prop("Unit", oProduct.SalesUnit);
                        if (!DynamicObjectTools.gbInsertTable(oClientInfo, oDyn, "tdProductUnits", ""))
                        {
                            throw new ProcessException("Fehler beim Einfügen der Verkaufsmenge:" + oClientInfo.oErrors.sErrText(), "220");
                        }
                    }
                }

                if (oProduct.Attributes.Count > 0)
                {
                    foreach (var oAttribute in oProduct.Attributes)
                    {
                        string sAttributeName = oAttribute.AttributeName;
                        string sValue = oAttribute.AttributeValue;
                        // Each value is first passed through gsCheckAttributeValue2. An attribute
                        // name that does not exist aborts the whole import with code 211.
                        sValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, sAttributeName, sValue);

                        if (SoapAPITools.gbAttributeExists(oClientInfo, sAttributeName))
                        {
                            if (!AttributeFields.gbSetAttributeValue(oClientInfo,
                                    2000, oProduct.ProductID,
                                    sAttributeName, sValue))
                            {
                                throw new ProcessException(
                                    "Fehler beim Speichern der Kennzeichen des Artikels", "210");
                            }
                        }
                        else
                        {
                            throw new ProcessException("Kennzeichen " + sAttributeName + " existiert nicht", "211");
                        }
                    }
                }

                if (oProduct.ProductDescs.Count > 0)
                {
                    // Collects the sent languages as SQL literals for removing the other languages
                    // afterwards.
                    string sClauseLanguage = "";

                    foreach (var oProdDesc in oProduct.ProductDescs)
                    {
                        // Every language must exist in tdUserLanguages. One unknown language
                        // aborts the import with code 216.
                        if (!DataMethods.gbDBExists(oClientInfo, "LanguageID", "tdUserLanguages",
                                "LanguageID=" + oProdDesc.Language.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                        {
                            throw new ProcessException(
                                "Sprache '" + oProdDesc.Language + "' in dorrador nicht vorhanden", "216");
                        }

                        if (sClauseLanguage.Length > 0)
                        {
                            sClauseLanguage += ",";
                        }

                        sClauseLanguage += oProdDesc.Language.gs2Sql();

                        var oDyn2 = new DynamicObject();
                        oDyn2.set_Prop("Name1", oProdDesc.Name1);
                        oDyn2.set_Prop("Name2", oProdDesc.Name2);
                        oDyn2.set_Prop("DescriptionText", oProdDesc.DescriptionText);
                        oDyn2.set_Prop("AdditionalText", oProdDesc.AdditionalText);

                        // tdProductDesc and tdWebShopProductDesc are each upserted for the
                        // language: updated when a row exists, inserted with ProductID and
                        // Language otherwise.
                        if (DataMethods.gbDBExists(oClientInfo, "Language", "tdProductDesc",
                                "ProductID=" + oProduct.ProductID + " AND Language=" + oProdDesc.Language.gs2Sql(),
                                wfEnumDataSources.wfDataSourceClient))
                        {
                            string sClause2 = "ProductID=" + oProduct.ProductID + " AND Language=" +
                                              oProdDesc.Language.gs2Sql();
                            if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDyn2, "tdProductDesc", sClause2, ""))
                            {
                                throw new ProcessException(
                                    "Fehler beim Update der Artikelbezeichnungen:" + oClientInfo.oErrors.sErrText(), "212");
                            }
                        }
                        else
                        {
                            oDyn2.set_Prop("ProductID", oProduct.ProductID);
                            oDyn2.set_Prop("Language", oProdDesc.Language);
                            if (!DynamicObjectTools.gbInsertTable(oClientInfo, oDyn2, "tdProductDesc", ""))
                            {
                                throw new ProcessException(
                                    "Fehler beim Einfügen der Artikelbezeichnungen:" + oClientInfo.oErrors.sErrText(), "213");
                            }
                        }

                        var oDyn3 = new DynamicObject();
                        oDyn3.set_Prop("WebDescription", oProdDesc.WebDescription);

                        if (DataMethods.gbDBExists(oClientInfo, "Language", "tdWebShopProductDesc",
                                "ProductID=" + oProduct.ProductID + " AND Language=" + oProdDesc.Language.gs2Sql(),
                                wfEnumDataSources.wfDataSourceClient))
                        {
                            string sClause3 = "ProductID=" + oProduct.ProductID + " AND Language=" +
                                              oProdDesc.Language.gs2Sql();
                            if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDyn3, "tdWebShopProductDesc", sClause3, ""))
                            {
                                throw new ProcessException(
                                    "Fehler beim Update der Webshop-Artikelbezeichnungen:" + oClientInfo.oErrors.sErrText(), "214");
                            }
                        }
                        else
                        {
                            oDyn3.set_Prop("ProductID", oProduct.ProductID);
                            oDyn3.set_Prop("Language", oProdDesc.Language);
                            if (!DynamicObjectTools.gbInsertTable(oClientInfo, oDyn3, "tdWebShopProductDesc", ""))
                            {
                                throw new ProcessException(
                                    "Fehler beim Einfügen der Webshop-Artikelbezeichnungen:" + oClientInfo.oErrors.sErrText(), "215");
                            }
                        }
                    }

                    // Löschen der nicht mehr verwendeten Sprachen, nicht beim Methodenaufruf von UpdateProduct
                    if (sClauseLanguage.Length > 0 && !bIsUpdateProductMethod)
                    {
                        // Example: languages D and E sent give "Language NOT IN ('D','E')". Only
                        // tdProductDesc is pruned, tdWebShopProductDesc rows of other languages
                        // remain.
                        DataMethods2.glDBDelete(oClientInfo, "tdProductDesc",
                            "ProductID=" + oProduct.ProductID + " AND Language NOT IN (" + sClauseLanguage + ")");
                    }
                }

                if (oProduct.ProductPrices.Count > 0)
                {
                    foreach (var oProdPrice in oProduct.ProductPrices)
                    {
                        // Prices for list IDs that are 0 or not in tdPriceLists are skipped
                        // without an error.
                        if (oProdPrice.PriceListID > 0 &&
                            DataMethods.gbDBExists(oClientInfo, "PriceListID", "tdPriceLists",
                                "PriceListID=" + oProdPrice.PriceListID, wfEnumDataSources.wfDataSourceClient))
                        {
                            oProdPrice.oDyn.set_Prop("ProductID", oProduct.ProductID);
                            oProdPrice.oDyn.set_Prop("VariantID", 0);

                            // A price row is identified by product, variant 0, list and quantity,
                            // so each quantity step is its own row.
                            string sClausePriceList = "ProductID=" + oProduct.ProductID + " AND VariantID=0 AND PriceListID=" + oProdPrice.PriceListID + " AND Quantity=" + oProdPrice.Quantity.gs2Sql();

                            if (DataMethods.gbDBExists(oClientInfo, "PriceID", "tdPriceListProducts",
                                sClausePriceList,
                                wfEnumDataSources.wfDataSourceClient))
                            {
                                // An existing row with positive quantity and a price of zero or
                                // less is deleted. A quantity-0 row is updated even with a zero
                                // price.
                                if (oProdPrice.Quantity > decimal.Zero && oProdPrice.Price <= decimal.Zero)
                                {
                                    DataMethods2.glDBDelete(oClientInfo, "tdPriceListProducts", sClausePriceList);
                                }
                                else if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oProdPrice.oDyn, "tdPriceListProducts", sClausePriceList, ""))
                                {
                                    throw new ProcessException("Fehler beim Update der Artikelpreise:" + oClientInfo.oErrors.sErrText(), "226");
                                }
                            }
                            else
                            {
                                // A new row is written only for a positive price, with a freshly
                                // allocated PriceID.
                                if (oProdPrice.Price > decimal.Zero)
                                {
                                    oProdPrice.oDyn.set_Prop("PriceID", RecordID.glGetNextRecordID(oClientInfo, "tdPriceListProducts"));
                                    if (!DynamicObjectTools.gbInsertTable(oClientInfo, oProdPrice.oDyn, "tdPriceListProducts", ""))
                                    {
                                        throw new ProcessException("Fehler beim Einfügen der Artikelpreise:" + oClientInfo.oErrors.sErrText(), "227");
                                    }
                                }
                            }
                        }
                    }
                }

                bool bIsWebshopProduct = DataMethods.gbDBExists(oClientInfo, "ProductID", "tdWebShopProducts",
                    "ProductID=" + oProduct.ProductID, wfEnumDataSources.wfDataSourceClient);

                // Webshop membership changes only when IsWebshopProduct is marked as specified. It
                // inserts with WebshopID 1 or deletes the tdWebShopProducts row.
                if (oProduct.IsWebshopProductSpecified)
                {
                    if (oProduct.IsWebshopProduct && !bIsWebshopProduct)
                    {
                        DataMethods2.glDBExecute(oClientInfo,
                            "INSERT INTO tdWebShopProducts (WebshopID, ProductID) VALUES (1, " +
                            oProduct.ProductID + ")");
                        bIsWebshopProduct = true;
                    }
                    else if (!oProduct.IsWebshopProduct && bIsWebshopProduct)
                    {
                        DataMethods2.glDBDelete(oClientInfo, "tdWebShopProducts",
                            "ProductID=" + oProduct.ProductID);
                        bIsWebshopProduct = false;
                    }
                }

                // For webshop products, HideProduct is written only when oDyn carries that
                // property, so an absent value leaves the stored flag unchanged.
                if (bIsWebshopProduct)
                {
                    string sField2 = string.Empty;
                    sExpression = string.Empty;

                    var oDyn = new DynamicObject();

                    if (oProduct.oDyn.bPropExists("HideProduct"))
                    {
                        oDyn.set_Prop("HideProduct", oProduct.HideProduct);
                        oDyn.set_Prop("HideProductSpecified", oProduct.HideProductSpecified);
                    }

                    rsTable = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWebShopProducts",
                        "ProductID=" + oProduct.ProductID, "", "",
                        wfEnumDataSources.wfDataSourceClient);

                    SoapAPITools.gbBuildUpdateExpression(oClientInfo, oDyn, rsTable, sField2, ref sExpression);
                    rsTable.Close();

                    if (!string.IsNullOrEmpty(sExpression))
                    {
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdWebShopProducts", sExpression,
                            "ProductID=" + oProduct.ProductID) != 1)
                        {
                            throw new ProcessException("Fehler bei der Aktualisierung des Webshopartikel-Daten", "232");
                        }
                    }
                }


                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (ProcessException exp)
            {
                // A ProcessException keeps its own error code, while any other exception is
                // reported with code "0". Both paths log the message, roll back and reset
                // ProductID.
                oClientInfo.LogSysEvent(exp.Message);
                oResponse.SetError(exp.sErrorCode, exp.Message);
                oProduct.ProductID = 0;
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }
            catch (Exception exp)
            {
                oClientInfo.LogSysEvent(exp.Message);
                oResponse.SetError("0", exp.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oProduct.ProductID = 0;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }
            }

            oResponse.Product = oProduct;
            return oResponse;
        }

        /// <summary>
        /// Liste aller ArtikelTypeID.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstListProductTypes</returns>
        public static List<ProductType> glstListProductTypes(ClientInfo oClientInfo)
        {
            var lstProductType = new List<ProductType>();

            // Returns every product type as ID and description, with the ID read as text.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProductTypeID,ProductTypeDesc", "tdProductTypes",
                "", "", "",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                lstProductType.Add(new ProductType(rs["ProductTypeID"].sValue, rs["ProductTypeDesc"].sValue));
                rs.MoveNext();
            }

            return lstProductType;
        }

        /// <summary>
        /// Nächster Liefertermin und Liefermenge eines Artikels aus Einkaufsbestellungen.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oProduct">Der Artikel.</param>
        /// <param name="oRes">Die Antwort.</param>
        /// <returns>goGetProductDeliveryInformations</returns>
        public static ResponseProductDeliveryInformations goGetProductDeliveryInformations(ClientInfo oClientInfo, Product oProduct,
            ResponseProductDeliveryInformations oRes)
        {
            // A product given only by number is resolved to its ID, written back into the caller's
            // object. An unknown number gives 0.
            if (oProduct.ProductID == 0)
            {
                oProduct.ProductID =
                    DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts",
                        "ProductNumber=" + DataTools.gsStr2Sql(oProduct.ProductNumber), 0);
            }

            // Rows are grouped by delivery date and order, sorted by date, and TOP 1 keeps the
            // earliest group. Example: two planning rows of order X on the earliest date with
            // quantities 4 and −6 give quantity 10. A second order on the same date is a separate
            // group and is not added.
            string sFields = "TOP 1 MIN(pp.DeliveryDate) AS DeliveryDate, SUM(ABS(pp.Quantity)) AS Quantity";
            string sTable = "tdProductPlanning pp " +
                            "JOIN tdPurchaseOrderPos pop ON pp.OrderPosID=pop.OrderPosID " +
                            "JOIN tdPurchaseOrders po on pop.OrderID=po.OrderID ";
            string sClause = "pp.ProductID=" + oProduct.ProductID + " AND pp.PlanningType=1";
            string sGroup = "pp.DeliveryDate, po.OrderID";
            string sOrder = "pp.DeliveryDate, po.OrderID";

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTable,
                sClause, sGroup, sOrder, wfEnumDataSources.wfDataSourceClient);

            // No matching row yields ERROR with code 1. The date and quantity are then left unset.
            if (!rs.EOF)
            {
                oRes.NextDeliveryDate = rs["DeliveryDate"].dtValue;
                oRes.NextDeliveryQuantity = rs["Quantity"].cValue;
            }
            else
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "1";
                oRes.ErrMsg = "Zu dem Artikel existiert keine Einkaufsbestellung";
            }

            return oRes;
        }

        private static WebshopProductApproval goGetWebshopProductApprovals(ClientInfo oClientInfo, int lProductID)
        {
            // Each approval row may carry a customer, a customer group or both. The LEFT JOIN
            // keeps group-only rows, whose CustomerID reads as 0 and adds no customer.
            var oWebshopProductApproval = new WebshopProductApproval();

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "c.CustomerID, c.CustomerNumber, wspa.CustomerGroupName",
                "tdWebShopProductApprovals wspa LEFT JOIN tdCustomers c ON c.CustomerID=wspa.CustomerID", "ProductID=" + lProductID,
                "", "",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                int lCustomerID = rs["CustomerID"].lValue;
                string sCustomerGroupName = rs["CustomerGroupName"].sValue;

                if (lCustomerID > 0)
                {
                    oWebshopProductApproval.Customers.Add(new Customer
                    {
                        CustomerID = lCustomerID,
                        CustomerNumber = rs["CustomerNumber"].sValue
                    });
                }

                if (sCustomerGroupName.Length > 0)
                {
                    oWebshopProductApproval.CustomerGroups.Add(new CustomerGroup
                    {
                        CustomerGroupName = sCustomerGroupName
                    });
                }

                rs.MoveNext();
            }

            return oWebshopProductApproval;
        }

        /// <summary>
        /// Liste aller Rabattmatrizen.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstGetDiscountMatrices</returns>
        public static List<DiscountMatrix> glstGetDiscountMatrices(ClientInfo oClientInfo)
        {
            var lstDiscountMatrix = new List<DiscountMatrix>();

            // Matrices are ordered by description. Each one loads its discount rows with a
            // separate query, ordered by product group, customer group and quantity.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "MainMatrixID, MainMatrixDesc, DiscountMatrixType, StartMatrix, InActive, ValidFrom, ValidTo",
                "tdDiscountMatrixMain", "", "",
                "MainMatrixDesc",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                var oDiscountMatrix = new DiscountMatrix
                {
                    MainMatrixID = rs["MainMatrixID"].lValue,
                    MainMatrixDesc = rs["MainMatrixDesc"].sValue,
                    DiscountMatrixType = rs["DiscountMatrixType"].lValue,
                    StartMatrix = rs["StartMatrix"].bValue,
                    InActive = rs["InActive"].bValue,
                    ValidFrom = rs["ValidFrom"].dtValue,
                    ValidTo = rs["ValidTo"].dtValue
                };

                Recordset rs2 = DataMethods.grsGetDBRecordset(oClientInfo, "PriceGroupProduct, PriceGroupCustomer, Quantity, Discount",
                    "tdDiscountMatrix", "MainMatrixID=" + rs["MainMatrixID"].lValue, "",
                    "PriceGroupProduct, PriceGroupCustomer, Quantity", wfEnumDataSources.wfDataSourceClient);

                while (!rs2.EOF)
                {
                    oDiscountMatrix.DiscountMatrixDiscounts.Add(new DiscountMatrixDiscount
                    {
                        PriceGroupProduct = rs2["PriceGroupProduct"].sValue,
                        PriceGroupCustomer = rs2["PriceGroupCustomer"].sValue,
                        Quantity = rs2["Quantity"].cValue,
                        Discount = rs2["Discount"].cValue
                    });

                    rs2.MoveNext();
                }

                SoapAPITools.gProcessDelay(oClientInfo);

                lstDiscountMatrix.Add(oDiscountMatrix);
                rs.MoveNext();
            }

            return lstDiscountMatrix;
        }

        /// <summary>
        /// Liste aller ProductCustomerInformation.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lstProducts">Liste von Artikeln.</param>
        /// <param name="lCustomerID">Die CustomerID.</param>
        /// <returns>glstGetProductCustomerInformations</returns>
        public static List<ProductCustomerInformation> glstGetProductCustomerInformations(ClientInfo oClientInfo, List<Product> lstProducts,
            int lCustomerID)
        {
            // The product clause includes variant conditions, and customer 0 means all customers.
            // Each matching row loads its variant-0 prices and discounts with two more queries.
            string sClause = msGetProductClause(oClientInfo, lstProducts, withVariants: true);

            if (lCustomerID > 0)
            {
                sClause = sClause.gsClauseAnd("pc.CustomerID=" + lCustomerID);
            }

            var lstProductCustomerInfo = new List<ProductCustomerInformation>();

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "pc.CustomerID, pc.ProductID, pc.ReferenceNumber, pc.Name1, pc.Name2, pc.CurrUnit, pc.PriceDecimals," +
                " pc.PriceDate, pc.PriceText, pc.DescriptionText, pc.CustomerUnit",
                "tdProducts p INNER JOIN tdProductCustomers pc ON pc.ProductID=p.ProductID",
                sClause, "", "pc.ProductID, pc.CustomerID",
                wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                var oProductCustomerInformation = new ProductCustomerInformation
                {
                    CustomerID = rs["CustomerID"].lValue,
                    ProductID = rs["ProductID"].lValue,
                    ReferenceNumber = rs["ReferenceNumber"].sValue,
                    Name1 = rs["Name1"].sValue,
                    Name2 = rs["Name2"].sValue,
                    CurrUnit = rs["CurrUnit"].sValue,
                    PriceDecimals = rs["PriceDecimals"].lValue,
                    PriceDate = rs["PriceDate"].dtValue,
                    PriceText = rs["PriceText"].sValue,
                    DescriptionText = rs["DescriptionText"].sValue,
                    CustomerUnit = rs["CustomerUnit"].sValue
                };

                Recordset rsQuantity = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity, Price",
                    "tdProductCustomerPrices",
                    "CustomerID=" + rs["CustomerID"].lValue + " AND ProductID=" + rs["ProductID"].lValue + " AND VariantID=0", "",
                    "Quantity", wfEnumDataSources.wfDataSourceClient);

                while (!rsQuantity.EOF)
                {
                    oProductCustomerInformation.ProductCustomerPrices.Add(new ProductCustomerPrice
                    {
                        Quantity = rsQuantity["Quantity"].cValue,
                        Price = rsQuantity["Price"].cValue
                    });


                    rsQuantity.MoveNext();
                }

                var rs2 = DataMethods.grsGetDBRecordset(oClientInfo, "Quantity, Discount", "tdProductCustomerDiscounts",
                    "CustomerID=" + rs["CustomerID"].lValue + " AND ProductID=" + rs["ProductID"].lValue + " AND VariantID=0", "",
                    "Quantity", wfEnumDataSources.wfDataSourceClient);

                while (!rs2.EOF)
                {
                    oProductCustomerInformation.ProductCustomerDiscounts.Add(new ProductCustomerDiscount
                    {
                        Quantity = rs2["Quantity"].cValue,
                        Discount = rs2["Discount"].cValue
                    });


                    rs2.MoveNext();
                }

                SoapAPITools.gProcessDelay(oClientInfo);

                lstProductCustomerInfo.Add(oProductCustomerInformation);
                rs.MoveNext();
            }

            return lstProductCustomerInfo;
        }

        /// <summary>
        /// Liste aller ProductStates.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <returns>glstGetProductStates</returns>
        public static List<ProductState> glstGetProductStates(ClientInfo oClientInfo)
        {
            var lstProdState = new List<ProductState>();

            // gbInit fills each state object from the recordset row, so the selected column list
            // decides which properties are set.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "StateID, StateDesc, SalesOrderLock, SalesOrderLockDesc, SalesDeliveryLock, SalesDeliveryLockDesc, PurchaseOrderLock, PurchaseOrderLock, PurchaseOrderLockDesc, WebPortalLock, PPSLock, PPSLockDesc",
                "tdProductStates", "", "",
                "StateID", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                var oState = new ProductState();
                DynamicObjectTools.gbInit(oState.oDyn, rs);
                lstProdState.Add(oState);
                rs.MoveNext();
            }

            return lstProdState;
        }

        /// <summary>
        /// Liste der Artikel-Lieferanten.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lstProducts">Liste von Artikeln.</param>
        /// <param name="lSupplierID">Lieferanten.</param>
        /// <returns>glstGetProductSupplierInformations</returns>
        public static List<ProductSupplierInformation> glstGetProductSupplierInformations(ClientInfo oClientInfo, List<Product> lstProducts,
            int lSupplierID)
        {
            // Supplier 0 means all suppliers of the matched products. Rows are ordered by product,
            // then supplier, and mapped by gbInit.
            string sClause = msGetProductClause(oClientInfo, lstProducts, withVariants: true);
            if (lSupplierID > 0)
            {
                sClause = sClause.gsClauseAnd("ps.SupplierID=" + lSupplierID);
            }

            var lstProdSuppInfo = new List<ProductSupplierInformation>();

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "ps.SupplierID, ps.ProductID, ps.ProductPurchaseNumber, ps.ProductPurchaseName1, ps.ProductPurchaseName2, ps.MinQuantity,"
                + " ps.PriceUnit, ps.ProcurementTime, ps.PriceDate, ps.CurrUnit, ps.Price, ps.Discount, ps.PurchaseUnit," +
                " ps.PriceDecimals, ps.ExternalProduction, ps.Comment, ps.DescriptionText, ps.OrderUnit, ps.PriceGroup, ps.BundleQuantity",
                
                "tdProducts p INNER JOIN tdProductSuppliers ps ON ps.ProductID=p.ProductID",
                
                sClause, "", "ps.ProductID, ps.SupplierID",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                var oProdSuppInfo = new ProductSupplierInformation();
                DynamicObjectTools.gbInit(oProdSuppInfo.oDyn, rs);

                SoapAPITools.gProcessDelay(oClientInfo);

                lstProdSuppInfo.Add(oProdSuppInfo);
                rs.MoveNext();
            }

            return lstProdSuppInfo;
        }

        /// <summary>
        /// Artikel-Lieferant importieren.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oProductSupplierInformation">Artikel-Lieferant.</param>
        /// <returns>goPutProductSupplierInformation.</returns>
        public static ResponseProductSupplierInformation goPutProductSupplierInformation(ClientInfo oClientInfo, ProductSupplierInformation oProductSupplierInformation)
        {
            var oResponse = new ResponseProductSupplierInformation();

            try
            {
                // The transaction starts before validation, so every throw rolls back. The caught
                // exception sets the response error, and the object is returned unchanged.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                if (oProductSupplierInformation == null)
                {
                    throw new Exception("Ungültige Artikel-Lieferanten-Daten");
                }

                // Both IDs are required, and each must exist in its master table.
                if (oProductSupplierInformation.SupplierID == 0 | oProductSupplierInformation.ProductID == 0)
                {
                    throw new ProcessException("SupplierID und ProductID müssen übergeben werden", "1");
                }
                else
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts",
                        "ProductID=" + oProductSupplierInformation.ProductID, wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(
                            "Artikel mit ArtikelID=" + oProductSupplierInformation.ProductID + " existiert nicht",
                            "9");
                    }

                    if (!DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers",
                        "SupplierID=" + oProductSupplierInformation.SupplierID, wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(
                            "Lieferant mit SupplierID=" + oProductSupplierInformation.SupplierID + " existiert nicht",
                            "10");
                    }
                }

                // Currency and purchase unit are mandatory and must exist in tdCurrencies and
                // tdUnits.
                if (oProductSupplierInformation.CurrUnit.Length == 0)
                {
                    throw new ProcessException("Währung ist ein Pflichtfeld", "6");
                }

                if (oProductSupplierInformation.PurchaseUnit.Length == 0)
                {
                    throw new ProcessException("Mengeneinheit ist ein Pflichtfeld", "7");
                }

                // Price decimals must lie in 0..4.
                if (oProductSupplierInformation.PriceDecimals < 0 | oProductSupplierInformation.PriceDecimals > 4)
                {
                    throw new ProcessException("Dezimalstellen Preis ist nur ein Wert von 0-4 möglich", "8");
                }

                // tdCurrencies.CurrUnit muss vorhanden sein
                if (!DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies",
                        "CurrUnit=" + oProductSupplierInformation.CurrUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException(
                        "Währung " + oProductSupplierInformation.CurrUnit + " ist in dorrador nicht erfasst", "2");
                }

                // tdUnits.UnitName muss vorhanden sein, falls angegeben
                if (oProductSupplierInformation.PurchaseUnit.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "UnitName", "tdUnits",
                            "UnitName=" + oProductSupplierInformation.PurchaseUnit.gs2Sql(),
                            wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(
                            "Mengeneinheit " + oProductSupplierInformation.PurchaseUnit +
                            " ist in dorrador nicht als Mengeneinheit erfasst", "3");
                    }
                }

                if (oProductSupplierInformation.OrderUnit.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "UnitName", "tdUnits",
                            "UnitName=" + oProductSupplierInformation.OrderUnit.gs2Sql(),
                            wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(
                            "Vorschlagseinheit " + oProductSupplierInformation.OrderUnit +
                            " ist in dorrador nicht als Mengeneinheit erfasst", "4");
                    }
                }

                if (oProductSupplierInformation.PriceGroup.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "PriceGroupName", "tdPriceGroupsProducts",
                            "PriceGroupName=" + oProductSupplierInformation.PriceGroup.gs2Sql(),
                            wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(
                            "Rabattgruppe " + oProductSupplierInformation.PriceGroup + " ist in dorrador nicht erfasst",
                            "5");
                    }
                }

                // tdProductSuppliers - entweder INSERT oder UPDATE
                Recordset rs;
                string sField = "";
                string sExpression = "";

                // The row is keyed by ProductID and SupplierID. It is inserted when missing and
                // updated otherwise, and the update must change exactly one row.
                if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductSuppliers",
                        "ProductID=" + oProductSupplierInformation.ProductID + " AND SupplierID=" +
                        oProductSupplierInformation.SupplierID, wfEnumDataSources.wfDataSourceClient))
                {
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductSuppliers", "1=2", "", "",
                        wfEnumDataSources.wfDataSourceClient);

                    // Here sExpression receives the column list and sField the values, which
                    // matches how the INSERT below places them.
                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProductSupplierInformation.oDyn, rs, "", ref sExpression,
                        ref sField);
                    rs.Close();

                    string sQuery = "INSERT INTO tdProductSuppliers(" + sExpression + ") VALUES(" + sField + ")";

                    if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                    {
                        throw new ProcessException("Fehler bei der Anlage der Artikel-Lieferanten-Daten", "0");
                    }
                }
                else
                {
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductSuppliers",
                        "ProductID=" + oProductSupplierInformation.ProductID + " AND SupplierID=" +
                        oProductSupplierInformation.SupplierID, "", "",
                        wfEnumDataSources.wfDataSourceClient);

                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oProductSupplierInformation.oDyn, rs, "ProductID,SupplierID",
                        ref sExpression);
                    rs.Close();

                    if (!string.IsNullOrEmpty(sExpression))
                    {
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductSuppliers", sExpression,
                                "ProductID=" + oProductSupplierInformation.ProductID + " AND SupplierID=" +
                                oProductSupplierInformation.SupplierID) != 1)
                        {
                            throw new ProcessException("Fehler bei der Speichern der Artikel-Lieferanten-Daten",
                                "0");
                        }
                    }
                }

                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (ProcessException exp)
            {
                oClientInfo.LogSysEvent(exp.Message);
                oResponse.SetError(exp.sErrorCode, exp.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }
            catch (Exception exp)
            {
                oClientInfo.LogSysEvent(exp.Message);
                oResponse.SetError("0", exp.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }

            oResponse.ProductSupplierInformation = oProductSupplierInformation;
            return oResponse;
        }

        /// <summary>
        /// Liste des Lagerbestandswerts.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="lProductID">ArtikelID.</param>
        /// <returns>glstGetProductStockValues</returns>
        public static List<ProductStockValue> glstGetProductStockValues(ClientInfo oClientInfo, int lProductID)
        {
            var lstStockVal = new List<ProductStockValue>();

            string sClause = string.Empty;
            if (lProductID > 0)
            {
                sClause = sClause.gsClauseAnd("ProductID=" + lProductID);
            }

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "ProductID, DivisionNr, VariantID, Stock, CalcPurchasePrice, CalcPurchasePrice2", "tdProductStockInfo",
                sClause, "", "DivisionNr, VariantID",
                wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                var oStockVal = new ProductStockValue();
                DynamicObjectTools.gbInit(oStockVal.oDyn, rs);

                SoapAPITools.gProcessDelay(oClientInfo);

                lstStockVal.Add(oStockVal);
                rs.MoveNext();
            }

            return lstStockVal;
        }

        /// <summary>
        /// Importieren des Wertes des Lagerbestands.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oProductStockValue">Wert des Lagerbestands.</param>
        /// <returns>goPutProductStockValue.</returns>
        public static ResponseProductStockValue goPutProductStockValue(ClientInfo oClientInfo, ProductStockValue oProductStockValue)
        {
            var oResponse = new ResponseProductStockValue();

            // Runs without a transaction. Each path issues a single INSERT or UPDATE, and errors
            // are only logged and reported. Exceptions other than ProcessException get code "1"
            // here.
            try
            {
                bool bNewRec = false;

                if (oProductStockValue == null)
                {
                    throw new Exception("Ungültige Lagerbestandswert-Daten");
                }

                if (oProductStockValue.ProductID == 0)
                {
                    throw new ProcessException("Artikel-ID ist ein Pflichtfeld", "2");
                }
                else
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts",
                        "ProductID=" + oProductStockValue.ProductID, wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException("Artikel existiert nicht", "3");
                    }
                }

                // A DivisionNr or VariantID of 0 is accepted without a lookup. Non-zero values
                // must exist, and the variant must belong to the product.
                if (oProductStockValue.DivisionNr != 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "DivisionID", "tdDivisions",
                        "DivisionID=" + oProductStockValue.DivisionNr, wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException("Betriebsstätte existiert nicht", "4");
                    }
                }

                if (oProductStockValue.VariantID != 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "VariantID", "tdProductVariants",
                        "ProductID=" + oProductStockValue.ProductID + " AND VariantID=" + oProductStockValue.VariantID,
                        wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException("Variante existiert nicht", "5");
                    }
                }

                // A stock value row is identified by product, division and variant together.
                string sClause = "ProductID=" + oProductStockValue.ProductID +
                                 " AND DivisionNr=" + oProductStockValue.DivisionNr +
                                 " AND VariantID=" + oProductStockValue.VariantID;

                if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductStockInfo", sClause, wfEnumDataSources.wfDataSourceClient))
                {
                    bNewRec = true;
                }

                string sExpression = "";
                string sField = "";

                string sFieldList;

                // The same field list "Stock" is passed to both the insert and the update builder.
                sFieldList = "Stock";

                if (bNewRec)
                {
                    Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                        "*", "tdProductStockInfo", "1=2", "", "", wfEnumDataSources.wfDataSourceClient);

                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProductStockValue.oDyn, rs, sFieldList, ref sField,
                        ref sExpression);
                    rs.Close();

                    string sQuery = "INSERT INTO tdProductStockInfo (" + sField + ") VALUES (" + sExpression +
                                    ")";

                    if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                    {
                        throw new ProcessException("Fehler bei der Anlage der Lagerbestandswert-Daten", "6");
                    }
                }
                else
                {
                    Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
                        "*", "tdProductStockInfo", sClause, "", "",
                        wfEnumDataSources.wfDataSourceClient);

                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oProductStockValue.oDyn, rs, sFieldList, ref sExpression);
                    rs.Close();

                    if (!string.IsNullOrEmpty(sExpression))
                    {
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProductStockInfo", sExpression,
                                sClause) != 1)
                        {
                            throw new ProcessException(
                                "Fehler bei der Aktualisierung der Lagerbestandswert-Daten", "7");
                        }
                    }
                }

                oResponse.ProductStockValue = oProductStockValue;
            }
            catch (ProcessException exp)
            {
                oClientInfo.LogSysEvent(exp.Message);
                oResponse.SetError(exp.sErrorCode, exp.Message);
            }
            catch (Exception exp)
            {
                oClientInfo.LogSysEvent(exp.Message);
                oResponse.SetError("1", exp.Message);
            }

            return oResponse;
        }

        /// <summary>
        /// Liste von Artikeln mit dem den angegebenen Suchparametern.
        /// </summary>
        /// <param name="oClientInfo">Die Mandanteninformationen.</param>
        /// <param name="oProductCondition">Die Suchparameter.</param>
        /// <returns>glstGetProductsByCondition.</returns>
        public static List<Product> glstGetProductsByCondition(ClientInfo oClientInfo, ProductCondition oProductCondition)
        {
            // Collects the IDs matching the condition, ordered by number, and loads them through
            // the ID overload with DataTypeFunctions.dtNull as the change date. The detail query
            // there has no ORDER BY, so the final order comes from the database.
            var products = new List<int>();

            string sClause = gsGetProductConditionClause(oClientInfo, oProductCondition);

            var rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ProductID", "tdProducts p", sClause, "", "p.ProductNumber", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                products.Add(rs[0].lValue);
                rs.MoveNext();
            }

            return glstListProducts(oClientInfo, products, DataTypeFunctions.dtNull);
        }
        
        private static string gsGetProductConditionClause(ClientInfo oClientInfo, ProductCondition oProductCondition)
        {
            // Each given criterion is joined with gsClauseAnd. Empty strings, non-positive IDs and
            // values that gbDate rejects add nothing.
            string sClause = string.Empty;

            if (!string.IsNullOrEmpty(oProductCondition.ProductGroup))
            {
                sClause = sClause.gsClauseAnd("p.ProductGroup=" + DataTools.gsStr2Sql(oProductCondition.ProductGroup));
            }

            if (oProductCondition.ProductID > 0)
            {
                sClause = sClause.gsClauseAnd("p.ProductID=" + oProductCondition.ProductID);
            }

            if (oProductCondition.ProductNumberFrom.bIsNotNullOrEmpty())
            {
                sClause = sClause.gsClauseAnd("p.ProductNumber>=" + DataTools.gsStr2Sql(oProductCondition.ProductNumberFrom));
            }

            if (oProductCondition.ProductNumberTo.bIsNotNullOrEmpty())
            {
                sClause = sClause.gsClauseAnd("p.ProductNumber<=" + DataTools.gsStr2Sql(oProductCondition.ProductNumberTo));
            }

            string sValue;

            if (oProductCondition.Name1.Length > 0)
            {
                sValue = oProductCondition.Name1;
                
                // An asterisk works as a wildcard. Example: "Schr*" becomes "p.Name1 like
                // 'Schr%'". Without an asterisk, the match is exact.
                if (sValue.Contains("*"))
                {
                    sValue = sValue.Replace("*", "%");
                    sClause = sClause.gsClauseAnd("p.Name1 like " + sValue.gs2Sql());
                }
                else
                {
                    sClause = sClause.gsClauseAnd("p.Name1=" + sValue.gs2Sql());
                }
            }

            if (oProductCondition.Name2.Length > 0)
            {
                sValue = oProductCondition.Name2;
                if (sValue.Contains("*"))
                {
                    sValue = sValue.Replace("*", "%");
                    sClause = sClause.gsClauseAnd("p.Name2 like " + sValue.gs2Sql());
                }
                else
                {
                    sClause = sClause.gsClauseAnd("p.Name2=" + sValue.gs2Sql());
                }
            }

            if (oProductCondition.Matchcode.Length > 0)
            {
                sValue = oProductCondition.Matchcode;
                if (sValue.Contains("*"))
                {
                    sValue = sValue.Replace("*", "%");
                    sClause = sClause.gsClauseAnd("p.Matchcode like " + sValue.gs2Sql());
                }
                else
                {
                    sClause = sClause.gsClauseAnd("p.Matchcode=" + sValue.gs2Sql());
                }
            }

            // Each date filter is applied only when gbDate accepts the value.
            // CreationOrChangeDateFrom matches either date.
            if (DataTypeFunctions.gbDate(oProductCondition.ChangeDateFrom))
            {
                sClause = sClause.gsClauseAnd("p.ChangeDate>=" +
                                              oProductCondition.ChangeDateFrom.gs2Sql(true));
            }

            if (DataTypeFunctions.gbDate(oProductCondition.CreationDateFrom))
            {
                sClause = sClause.gsClauseAnd("p.CreationDate>=" +
                                              oProductCondition.CreationDateFrom.gs2Sql(true));
            }
            if (DataTypeFunctions.gbDate(oProductCondition.CreationOrChangeDateFrom))
            {
                sClause = sClause.gsClauseAnd("(p.CreationDate>=" + oProductCondition.CreationOrChangeDateFrom.gs2Sql(true) + " OR p.ChangeDate>=" + oProductCondition.CreationOrChangeDateFrom.gs2Sql(true) + ")");
            }

            // InActive is stored as 0 or -1. Any other filter value adds no state condition.
            switch (oProductCondition.ProductStateFilter)
            {
                case wfEnumProductStateFilter.Only_Active:
                    sClause = sClause.gsClauseAnd("p.InActive=0");
                    break;

                case wfEnumProductStateFilter.Only_Inactive:
                    sClause = sClause.gsClauseAnd("p.InActive=-1");
                    break;

                default:
                    break;
            }

            return sClause;
        }
    }
}
