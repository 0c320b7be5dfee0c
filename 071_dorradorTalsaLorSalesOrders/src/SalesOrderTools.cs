using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    public class SalesOrderTools
    {
        /// <summary>Offene Belege: nicht erledigt und von keinem Folgebeleg übernommen (Spalten mit Tabellennamen tdSalesOrders.).</summary>
        public static string gsGetOpenOrdersClause(ClientInfo oClientInfo) =>
            "tdSalesOrders.OrderCompleted=0 AND tdSalesOrders.OrderState<" + (int)SalesOrderProperties.wfEnumSalesOrderState.Completed
            + " AND NOT EXISTS(SELECT OrderID FROM tdSalesOrders so2 WHERE so2.ReferenceOrderID=tdSalesOrders.OrderID)";

        /// <summary>Alle über ReferenceOrderID (Kopf) oder ReferencePosID (Positionen) verbundenen Belege, in beide Richtungen,
        /// durch Komma getrennt und einschließlich lOrderID. Ein Handler von SalesOrder GetAllReferenceOrders kann die Liste (OrderIDs) liefern.</summary>
        public static string gsGetAllReferenceOrders(ClientInfo oClientInfo, int lOrderID)
        {
            var oParams = new Sys.Tools.DynamicObject();
            oParams.set_Prop("OrderID", lOrderID);
            Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrder", "GetAllReferenceOrders", "", oParams);
            if (oParams.get_sProp("OrderIDs", "") != "") return oParams.get_sProp("OrderIDs", "");
            var a = new List<int>();
            var oStack = new Stack<int>();
            oStack.Push(lOrderID);
            while (oStack.Count > 0)
            {
                int l = oStack.Pop();
                if (l == 0 || a.Contains(l)) continue;
                a.Add(l);
                oStack.Push(DataMethods.glGetDBValue(oClientInfo, "ReferenceOrderID", "tdSalesOrders", "OrderID=" + l, 0));
                foreach (var sSql in new[] { "SELECT OrderID FROM tdSalesOrders WHERE ReferenceOrderID=" + l,
                    "SELECT p2.OrderID FROM tdSalesOrderPos p1 INNER JOIN tdSalesOrderPos p2 ON p1.OrderPosID=p2.ReferencePosID WHERE p1.OrderID=" + l,
                    "SELECT p2.OrderID FROM tdSalesOrderPos p1 INNER JOIN tdSalesOrderPos p2 ON p1.ReferencePosID=p2.OrderPosID WHERE p1.OrderID=" + l })
                {
                    var rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
                    for (; !rs.EOF; rs.MoveNext()) oStack.Push(rs["OrderID"].lValue);
                }
            }
            return string.Join(",", a);
        }

        /// <summary>Fügt die Belege hinzu, aus deren Positionen die Positionen von lOrderID übernommen wurden.</summary>
        public static void GetReferenceOrdersFromAllPos(ClientInfo oClientInfo, int lOrderID, HashSet<int> oOrderIDs)
        {
            var rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT DISTINCT p2.OrderID FROM tdSalesOrderPos p1 INNER JOIN tdSalesOrderPos p2 ON p1.ReferencePosID=p2.OrderPosID WHERE p1.OrderID=" + lOrderID);
            for (; !rs.EOF; rs.MoveNext()) oOrderIDs.Add(rs["OrderID"].lValue);
        }

        /// <summary>Staffelpreis: SalesAmount der höchsten Staffel ScaleAmount bis cBasis, sonst cDefault.</summary>
        private static decimal mcScale(ClientInfo oClientInfo, string sTable, string sWhere, decimal cBasis, decimal cDefault)
        {
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "SalesAmount", sTable, sWhere + " AND ScaleAmount<=" + DataTools.gsValue2Sql(cBasis), "", "ScaleAmount DESC");
            return rs.EOF ? cDefault : rs["SalesAmount"].cValue;
        }

        /// <summary>
        /// Versandkosten einer Versandart für ein Land: Staffel nach Gewicht (bUseWeight) oder Warenwert (netto bei bNetPrices)
        /// aus tdShipmentCountries/tdShipmentCountryScalePrices, sonst aus der Ländergruppe des Landes (tdCountries.CountryGroup,
        /// tdShipmentCountryGroups mit Grundpreis, tdShipmentCountryGroupPrices). Ab dem Freibetrag (ExemptAmount) des Warenwerts
        /// kostenlos; cExemptAmountTo ist der fehlende Betrag bis dahin. Preise enthalten die Steuer, wenn die Versandart
        /// IncludesVAT trägt. false, wenn die Versandart für das Land keine Kosten kennt.
        /// </summary>
        public static bool gbGetShipmentCostsGlobal(ClientInfo oClientInfo, int lShippingMethod, string sShipmentCondName, string sCountry, string sPostalCode, int lAddressID,
            decimal cSumGross, decimal cSumNet, bool bUseWeight, decimal cWeight, int lTaxKey, bool bNetPrices, string sCurrUnit,
            ref decimal cPrice, ref decimal cValue, ref string sCurrUnitOut, ref decimal cExemptAmount, ref decimal cExemptAmountTo, ref bool bCalcWithVAT, ref bool bIncludesVAT)
        {
            decimal cGoods = bNetPrices ? cSumNet : cSumGross, cBasis = bUseWeight ? cWeight : cGoods;
            string sCond = "ShipmentCondName=" + DataTools.gsStr2Sql(sShipmentCondName ?? "");
            cPrice = 0;
            cValue = 0;
            sCurrUnitOut = string.IsNullOrEmpty(sCurrUnit) ? Sys.Main.Settings.gsGetSetting(oClientInfo, "CurrUnit", "EUR") : sCurrUnit;
            bIncludesVAT = DataMethods.glGetDBValue(oClientInfo, "IncludesVAT", "tdShipmentConditions", sCond, 0) != 0;
            bCalcWithVAT = lTaxKey != 0 || bIncludesVAT;
            string sCountryWhere = sCond + " AND CountryID=" + DataTools.gsStr2Sql(sCountry ?? "");
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "ExemptAmount", "tdShipmentCountries", sCountryWhere, "", "");
            if (!rs.EOF)
            {
                cExemptAmount = rs["ExemptAmount"].cValue;
                cPrice = mcScale(oClientInfo, "tdShipmentCountryScalePrices", sCountryWhere, cBasis, 0);
            }
            else
            {
                string sGroup = DataMethods.gsGetDBValue(oClientInfo, "CountryGroup", "tdCountries", "CountryID=" + DataTypeFunctions.glCInt(sCountry), "");
                string sGroupWhere = sCond + " AND CountryGroupName=" + DataTools.gsStr2Sql(sGroup);
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "ExemptAmount, SalesAmount", "tdShipmentCountryGroups", sGroupWhere, "", "");
                if (rs.EOF) return false;
                cExemptAmount = rs["ExemptAmount"].cValue;
                cPrice = mcScale(oClientInfo, "tdShipmentCountryGroupPrices", sGroupWhere, cBasis, rs["SalesAmount"].cValue);
            }
            cExemptAmountTo = cExemptAmount > 0 ? Math.Max(0, cExemptAmount - cGoods) : 0;
            if (cExemptAmount > 0 && cGoods >= cExemptAmount) cPrice = 0;
            return true;
        }

        /// <summary>Wie oben für die Pakete eines Belegs: bGrossPrices ist die Preisart des Belegs.</summary>
        public static bool gbGetShipmentCostsGlobal(ClientInfo oClientInfo, int lShippingMethod, string sShipmentCondName, string sCountry, string sPostalCode, int lNumber,
            decimal cSumGross, decimal cSumNet, bool bUseWeight, decimal cWeight, int lTaxKey, bool bGrossPrices, string sCurrUnit,
            ref decimal cPrice, ref decimal cValue, ref string sCurrUnitOut, ref decimal cExemptAmount, ref bool bIncludesVAT)
        {
            decimal cExemptTo = 0;
            bool bCalcWithVAT = false;
            return gbGetShipmentCostsGlobal(oClientInfo, lShippingMethod, sShipmentCondName, sCountry, sPostalCode, 0, cSumGross, cSumNet, bUseWeight, cWeight, lTaxKey, !bGrossPrices, sCurrUnit,
                ref cPrice, ref cValue, ref sCurrUnitOut, ref cExemptAmount, ref cExemptTo, ref bCalcWithVAT, ref bIncludesVAT);
        }

        /// <summary>Anschriftzeilen einer Privatadresse: Zeile 1 Anrede (mit Titel), Zeile 2 Vor- und Nachname; ohne Anrede steht der Name in Zeile 1.</summary>
        public static void gGetPrivateAddressLines(Sys.Data.ClientInfo oClientInfo, string sName1, string sName2, string sTitle, string sContactTitle, ref string sLine1, ref string sLine2)
        {
            string sName = ((sName2 ?? "") + " " + (sName1 ?? "")).Trim();
            string sSalutation = ((sTitle ?? "") + " " + (sContactTitle ?? "")).Trim();
            sLine1 = sSalutation == "" ? sName : sSalutation;
            sLine2 = sSalutation == "" ? "" : sName;
        }
    }
}
