/*
 * Keeps a sales order line in step with product master data. gbSetProduct copies product columns,
 * reloads bill-of-material components, sets the tax key and optionally looks up the customer price
 * and discount. The other methods recompute single fields after a change of unit, variants,
 * delivery date, discount or attributes. gbResolveCombinations rebuilds the order's position list
 * so that kit lines are followed by generated component lines. Every method reads and writes the
 * position's oMember, and returns false only when the position or a required record is missing.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Prices;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Positionsbezogene Methoden: Artikel, Einheit, Preis, Steuer, Termine.</summary>
    public class SalesOrderPosMethods
    {
        /// <summary>Übernimmt den Artikel (tdProducts) in die Position; mit bGetPrices auch Preis und Rabatt des Kunden.</summary>
        public static bool gbSetProduct(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos, int lProductID, bool bGetPrices = true)
        {
            // A null position returns false before any database read.
            if (oPos == null) return false;
            // -1 re-reads the product already set on the position.
            if (lProductID == -1) lProductID = oPos.oMember.get_lProp("ProductID", 0);
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProducts", "ProductID=" + lProductID, "", "");
            // For an unknown product, the position is left unchanged.
            if (rs.EOF) return false;
            var o = oPos.oMember;
            o.set_Prop("ProductID", lProductID);
            foreach (var s in new[] { "ProductNumber", "ProductGroup", "Name2", "BaseUnit", "CostCenter", "CostObjective" })
                if (rs.get_Unsafe(s) != null) o.set_Prop(s, rs[s].sValue);
            string sName1 = rs.get_Unsafe("Name1") != null ? rs["Name1"].sValue : "";
            // Matchcode is used when Name1 is empty or absent.
            o.set_Prop("Name1", sName1 != "" ? sName1 : rs["Matchcode"].sValue);
            // The unit is reset to the product's base unit.
            o.set_Prop("Unit", o.get_sProp("BaseUnit", ""));
            // A missing or 0 price unit becomes 1.
            o.set_Prop("PriceUnit", rs.get_Unsafe("PriceUnit") != null && rs["PriceUnit"].cValue != 0 ? rs["PriceUnit"].cValue : 1m);
            foreach (var s in new[] { "HasVariants", "HasSerialNumbers", "IsInternalPos" })
                o.set_Prop(s, rs.get_Unsafe(s) != null ? rs[s].lValue : 0);
            // Weight is the product weight times the quantity already on the position, for example
            // 2.5 × 4 = 10. Quantity must therefore be set before this call.
            if (rs.get_Unsafe("ProductWeight") != null) o.set_Prop("PosWeight", rs["ProductWeight"].cValue * o.get_cProp("Quantity", 0));
            o.set_Prop("ProjectID", oSalesOrder.oMember.get_lProp("ProjectID", 0));
            // Components are replaced before tax and price are set, whatever bGetPrices says.
            mLoadCombinations(oClientInfo, oPos);
            gbRefreshPosTax(oClientInfo, oSalesOrder, oPos);
            // With bGetPrices false the result is true once master data is set.
            // gbResolveCombinations uses this and then sets the price to 0 itself.
            return !bGetPrices || gbRefreshProductPrice(oClientInfo, oSalesOrder, oPos);
        }

        /// <summary>Stücklistenartikel (tdProductCombinations): Bestandteile mit Menge je Einheit in Combinations, CombinationsMark 1.</summary>
        private static void mLoadCombinations(ClientInfo oClientInfo, SalesOrderPos oPos)
        {
            // Old components are dropped even when the product has none.
            oPos.Combinations = new Collection();
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "SubProductID, Quantity, VariantID", "tdProductCombinations", "MainProductID=" + oPos.oMember.get_lProp("ProductID", 0), "", "");
            for (; !rs.EOF; rs.MoveNext())
            {
                var oComb = new SalesOrderPosComb();
                oComb.oMember.set_Prop("ProductID", rs["SubProductID"].lValue);
                oComb.oMember.set_Prop("Quantity", rs["Quantity"].cValue);
                oComb.oMember.set_Prop("VariantID", rs["VariantID"].lValue);
                oPos.Combinations.Add(oComb);
            }
            // The mark becomes 1 only when components exist. Otherwise the earlier mark stays, so
            // a component line marked 2 keeps 2.
            oPos.oMember.set_Prop("CombinationsMark", oPos.Combinations.Count() > 0 ? 1 : oPos.oMember.get_lProp("CombinationsMark", 0));
        }

        /// <summary>
        /// Löst Stücklistenpositionen (CombinationsMark 1) in Bestandteilpositionen (CombinationsMark 2, MainPosID = Stücklistenposition)
        /// mit Menge × Bestandteilmenge auf, direkt hinter der Stücklistenposition; bRemoveMain entfernt die Stücklistenposition
        /// aus dem Beleg im Speicher. oOnlyPos beschränkt auf eine Position.
        /// </summary>
        public static bool gbResolveCombinations(ClientInfo oClientInfo, SalesOrder oSalesOrder, bool bRemoveMain, SalesOrderPos oOnlyPos = null)
        {
            // The list is copied first because Positions is cleared and refilled in the same pass.
            var aPos = new System.Collections.Generic.List<SalesOrderPos>();
            foreach (SalesOrderPos oPos in oSalesOrder.Positions) aPos.Add(oPos);
            oSalesOrder.Positions.bClear();
            foreach (var oPos in aPos)
            {
                // Only kit lines (mark 1) are expanded, and only oOnlyPos when it is given.
                // Component lines (mark 2) are never expanded again.
                bool bResolve = oPos.oMember.get_lProp("CombinationsMark", 0) == 1 && (oOnlyPos == null || ReferenceEquals(oPos, oOnlyPos));
                // Components are loaded on demand, for example for a line whose Combinations list
                // is still empty.
                if (bResolve && oPos.Combinations.Count() == 0) mLoadCombinations(oClientInfo, oPos);
                // A kept kit line is added before its components, so the components follow it
                // directly.
                if (!bResolve || !bRemoveMain) oSalesOrder.Positions.bAdd(oPos);
                if (!bResolve) continue;
                foreach (SalesOrderPosComb oComb in oPos.Combinations)
                {
                    var oSub = new SalesOrderPos();
                    oSub.gbNew(oClientInfo, PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                    // Component quantity is line quantity × quantity per unit, for example 3 × 2 =
                    // 6. The per-unit quantity defaults to 1.
                    oSub.oMember.set_Prop("Quantity", oPos.oMember.get_cProp("Quantity", 0) * oComb.oMember.get_cProp("Quantity", 1));
                    // false skips the customer price lookup, because the price is set to 0 just
                    // below.
                    if (!gbSetProduct(oClientInfo, oSalesOrder, oSub, oComb.oMember.get_lProp("ProductID", 0), false)) return false;
                    oSub.oMember.set_Prop("Price", 0m);
                    // MainPosID links back to the kit line. For an unsaved kit line it is 0.
                    oSub.oMember.set_Prop("MainPosID", oPos.oMember.get_lProp("OrderPosID", 0));
                    oSub.oMember.set_Prop("CombinationsMark", 2);
                    // Variants that gInheritCombVariants placed on the component are copied onto
                    // the new line.
                    foreach (SalesOrderPosCombVar oVar in oComb.Variants)
                    {
                        var oSubVar = new SalesOrderPosVar();
                        oSubVar.oMember.gbNew(oVar.oMember);
                        oSub.Variants.Add(oSubVar);
                    }
                    oSalesOrder.Positions.bAdd(oSub);
                }
            }
            return true;
        }

        /// <summary>Bezeichnungen der Position in der Sprache sLanguage (tdProductDesc), sonst aus dem Artikel.</summary>
        public static bool gbRefreshProductText(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos, string sLanguage)
        {
            int lProductID = oPos.oMember.get_lProp("ProductID", 0);
            // Without a product there is nothing to translate, and the result is true.
            if (lProductID == 0) return true;
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "Name1,Name2", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gsStr2Sql(sLanguage ?? ""), "", "");
            // When no description exists for the language, the product master texts are used
            // instead.
            if (rs.EOF) rs = DataMethods.grsGetDBRecordset(oClientInfo, "Name1,Name2,Matchcode", "tdProducts", "ProductID=" + lProductID, "", "");
            if (rs.EOF) return false;
            // Matchcode is used only when Name1 is empty and the row has that column, which only
            // the tdProducts query selects.
            oPos.oMember.set_Prop("Name1", rs["Name1"].sValue != "" || rs.get_Unsafe("Matchcode") == null ? rs["Name1"].sValue : rs["Matchcode"].sValue);
            oPos.oMember.set_Prop("Name2", rs["Name2"].sValue);
            return true;
        }

        /// <summary>Steuerschlüssel aus Steuergruppe des Artikels und Besteuerung des Belegs.</summary>
        internal static bool gbRefreshPosTax(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos)
        {
            int lProductID = oPos.oMember.get_lProp("ProductID", 0);
            if (lProductID == 0) return true;
            // The tax group depends on product, taxation, EU country and booking period; the
            // period is -1 when unset.
            int lTax = Sys.Main.Tax.glGetTaxGroup(oClientInfo, true, lProductID, oSalesOrder.oMember.get_lProp("Taxation", 0), oSalesOrder.oMember.get_sProp("TaxEUCountry", ""), oSalesOrder.oMember.get_lProp("BookingPeriod", -1));
            DateTime dt = oPos.oMember.get_dtProp("DeliveryDate", default(DateTime));
            // The tax key is chosen for the delivery date, else the order date, else today.
            if (dt == default(DateTime)) dt = oSalesOrder.oMember.get_dtProp("OrderDate", DateTime.Today);
            oPos.oMember.set_Prop("TaxKey", Sys.Main.Tax.glGetTaxKey(oClientInfo, lTax, oSalesOrder.oMember.get_sProp("TaxEUCountry", ""), dt));
            return true;
        }

        /// <summary>Preis und Rabatt des Kunden für Menge und Einheit der Position (Sales.Prices), außer bei Handpreis.</summary>
        public static bool gbRefreshProductPrice(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos)
        {
            var o = oPos.oMember;
            // With no product or a manual price, Price and Discount stay as they are and the
            // result is true.
            if (o.get_lProp("ProductID", 0) == 0 || o.get_lProp("ManualPrice", 0) != 0) return true;
            int lCustomerID = oSalesOrder.oMember.get_lProp("CustomerID", 0);
            // A variant-specific price is used only with exactly one variant. With none or
            // several, VariantID is 0.
            int lVariantID = oPos.Variants.Count() == 1 ? ((SalesOrderPosVar)oPos.Variants[0]).oMember.get_lProp("VariantID", 0) : 0;
            // A missing quantity prices as 1.
            decimal cQuantity = o.get_cProp("Quantity", 1);
            string sUnit = o.get_sProp("Unit", "");
            int lSource = 0;
            // A non-zero PriceType on the order is passed as the boolean flag.
            o.set_Prop("Price", SalesPrices.gcGetProductPrice(oClientInfo, lCustomerID, o.get_lProp("ProductID", 0), cQuantity, oSalesOrder.oMember.get_sProp("CurrUnit", ""),
                oSalesOrder.oMember.get_lProp("PriceType", 0) != 0, oSalesOrder.oMember.get_dtProp("OrderDate", DateTime.Today), oSalesOrder.oMember.get_lProp("Taxation", 0), ref lSource,
                oSalesOrder.oMember.get_lProp("ProjectID", 0), 0d, sUnit, lVariantID));
            bool bDiscount = false;
            // The discount is looked up separately, with the same quantity, unit and variant as
            // the price.
            o.set_Prop("Discount", SalesPrices.gcGetProductDiscount(oClientInfo, lCustomerID, o.get_lProp("ProductID", 0), cQuantity, oSalesOrder.oMember.get_dtProp("OrderDate", DateTime.Today), ref bDiscount, sUnit, lVariantID));
            return true;
        }

        /// <summary>Bewertungspreis (Einstandspreis) aus tdProducts.</summary>
        public static bool gbRefreshProductValuationPrice(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos)
        {
            // A missing product row yields 0.
            oPos.oMember.set_Prop("ValuationPrice", DataMethods.gcGetDBValue(oClientInfo, "ValuationPrice", "tdProducts", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0), 0));
            return true;
        }

        /// <summary>Setzt die Einheit; die Basismenge folgt dem Umrechnungsfaktor (tdProductUnits), danach neuer Preis.</summary>
        public static bool gbSetProductUnit(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos, string sUnit, bool bNoPriceRefresh = false)
        {
            var o = oPos.oMember;
            // An empty unit means the base unit.
            if (string.IsNullOrEmpty(sUnit)) sUnit = o.get_sProp("BaseUnit", "");
            // The base unit converts 1:1, and a unit missing from tdProductUnits also defaults to
            // 1.
            decimal cConversion = sUnit == o.get_sProp("BaseUnit", "") ? 1 : DataMethods.gcGetDBValue(oClientInfo, "Conversion", "tdProductUnits",
                "ProductID=" + o.get_lProp("ProductID", 0) + " AND Unit=" + DataTools.gsStr2Sql(sUnit), 1);
            o.set_Prop("Unit", sUnit);
            o.set_Prop("UnitConversion", cConversion);
            // For example, 2 boxes × conversion 12 gives BaseQuantity 24. Quantity must be set
            // before the unit.
            o.set_Prop("BaseQuantity", o.get_cProp("Quantity", 0) * cConversion);
            // With bNoPriceRefresh the price stays and the result is true.
            return bNoPriceRefresh || gbRefreshProductPrice(oClientInfo, oSalesOrder, oPos);
        }

        public static bool gbSetDeliveryDate(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos, DateTime dtDeliveryDate)
        {
            // Only the date is stored. gbRefreshPosTax, which reads this date, is not called here.
            oPos.oMember.set_Prop("DeliveryDate", dtDeliveryDate);
            return true;
        }

        /// <summary>Gewicht der Position als Summe der Variantengewichte (VariantWeight × Menge), sonst unverändert.</summary>
        public static bool gbRefreshPosVariantsWeight(ClientInfo oClientInfo, SalesOrderPos oPos)
        {
            decimal cWeight = 0;
            bool bAny = false;
            foreach (SalesOrderPosVar oVar in oPos.Variants)
            {
                decimal c = oVar.oMember.get_cProp("VariantWeight", 0);
                // A weight stored on the variant wins. A weight of 0 falls back to
                // tdProductVariants.
                if (c == 0) c = DataMethods.gcGetDBValue(oClientInfo, "VariantWeight", "tdProductVariants", "VariantID=" + oVar.oMember.get_lProp("VariantID", 0), 0);
                // Variants without a weight are skipped. For example, weights 0 and 1.5 with
                // quantity 4 each give 6.
                if (c == 0) continue;
                bAny = true;
                cWeight += c * oVar.oMember.get_cProp("Quantity", 0);
            }
            // When no variant has a weight, PosWeight keeps its earlier value, such as the one
            // from gbSetProduct.
            if (bAny) oPos.oMember.set_Prop("PosWeight", cWeight);
            return true;
        }

        /// <summary>Rabatt aus tdDiscounts (Prozent) an die Position.</summary>
        public static bool gbSetDiscount(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos, int lDiscountID)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDiscounts", "DiscountID=" + lDiscountID, "", "");
            // For an unknown discount the result is false and the position is unchanged.
            if (rs.EOF) return false;
            oPos.oMember.set_Prop("DiscountID", lDiscountID);
            // The discount text overwrites the position's Name1.
            oPos.oMember.set_Prop("Name1", rs["DiscountDesc"].sValue);
            oPos.oMember.set_Prop("Discount", rs["DiscountPercent"].cValue);
            return true;
        }

        /// <summary>Eigenschaften eines anderen Datensatzes (tdAttributeValues) als Attribute_* an die Position.</summary>
        public static bool gbTransferAttributes(ClientInfo oClientInfo, SalesOrderPos oPos, int lEntityID, int lRecordID, bool bOverwrite)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "EntityID=" + lEntityID + " AND RecordID=" + lRecordID, "", "");
            // With no attribute row, nothing is copied and the result is true.
            if (rs.EOF) return true;
            foreach (Field f in rs.Fields)
            {
                if (!f.Name.StartsWith("attr_", StringComparison.OrdinalIgnoreCase)) continue;
                // The prefix is matched case-insensitively and the rest is lower-cased, for
                // example attr_Color becomes Attribute_color.
                string sProp = "Attribute_" + f.Name.Substring(5).ToLower();
                // Without bOverwrite, existing properties are kept.
                if (bOverwrite || !oPos.oMember.bPropExists(sProp)) oPos.oMember.set_Prop(sProp, f.Value);
            }
            return true;
        }

        /// <summary>
        /// Returns the first position with that OrderPosID, or null. Unsaved positions all have
        /// OrderPosID 0.
        /// </summary>
        public static SalesOrderPos goGetPosition(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lOrderPosID) => oSalesOrder.Positions.goGetPosition(lOrderPosID);
    }
}
