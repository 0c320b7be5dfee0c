using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.ProductUnits
{
    /// <summary>
    /// Mengeneinheiten eines Artikels: tdProducts.BaseUnit/BaseDecimals ist die Basiseinheit, tdProductUnits
    /// (ProductID, Unit, UnitConversion, UnitDecimals) hält je weitere Einheit, wie viele Basiseinheiten eine Einheit ist.
    /// </summary>
    public static class ProductUnit
    {
        /// <summary>Faktor Einheit → Basiseinheit (leer/Basiseinheit: 1); false, wenn die Einheit beim Artikel fehlt.</summary>
        private static bool mbGetUnit(ClientInfo oClientInfo, int lProductID, string sUnit, ref string sBaseUnit, out decimal cFactor, out int lUnitDecimals, out int lBaseDecimals)
        {
            cFactor = 1; lUnitDecimals = 0; lBaseDecimals = 0;
            var qp = new QueryParams("ProductID", lProductID);
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "BaseUnit, BaseDecimals", "tdProducts", "ProductID=@ProductID", qp);
            if (!rs.EOF)
            {
                lBaseDecimals = rs["BaseDecimals"].lValue;
                if (string.IsNullOrEmpty(sBaseUnit)) sBaseUnit = rs["BaseUnit"].sValue;
            }
            lUnitDecimals = lBaseDecimals;
            if (string.IsNullOrEmpty(sUnit) || sUnit == sBaseUnit) return true;
            qp.AddParamString("Unit", sUnit);
            rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "UnitConversion, UnitDecimals", "tdProductUnits", "ProductID=@ProductID AND Unit=@Unit", qp);
            if (rs.EOF) return false;
            cFactor = rs["UnitConversion"].cValue;
            if (cFactor <= 0) cFactor = 1;
            lUnitDecimals = rs["UnitDecimals"].lValue;
            return true;
        }

        /// <summary>Menge in sUnit → Menge in der Basiseinheit.</summary>
        public static bool gbConvertToBaseUnit(ClientInfo oClientInfo, decimal cQuantity, string sUnit, int lProductID, ref decimal cBaseQuantity)
        {
            string sBaseUnit = ""; decimal cFactor = 0; int lBaseDecimals = 0;
            return gbConvertToBaseUnit(oClientInfo, cQuantity, sUnit, lProductID, ref cBaseQuantity, ref sBaseUnit, ref cFactor, ref lBaseDecimals);
        }

        /// <summary>Menge in sUnit → Basiseinheit; liefert Basiseinheit, Faktor und Nachkommastellen der Basiseinheit (bRound: darauf runden).</summary>
        public static bool gbConvertToBaseUnit(ClientInfo oClientInfo, decimal cQuantity, string sUnit, int lProductID, ref decimal cBaseQuantity, ref string sBaseUnit, ref decimal cFactor, ref int lBaseDecimals, bool bRound = false)
        {
            string sBase = "";
            if (!mbGetUnit(oClientInfo, lProductID, sUnit, ref sBase, out decimal cF, out int lUnitDec, out int lBaseDec))
            {
                cBaseQuantity = cQuantity;
                return false;
            }
            sBaseUnit = sBase; cFactor = cF; lBaseDecimals = lBaseDec;
            cBaseQuantity = cQuantity * cF;
            if (bRound) cBaseQuantity = DataTypeFunctions.gcRound(cBaseQuantity, lBaseDec);
            return true;
        }

        /// <summary>Menge in der Basiseinheit → Menge in sTargetUnit.</summary>
        public static bool gbConvertToTargetUnit(ClientInfo oClientInfo, decimal cQuantity, string sTargetUnit, int lProductID, ref decimal cTargetQuantity)
        {
            string sBaseUnit = "";
            return gbConvertToTargetUnit(oClientInfo, cQuantity, sTargetUnit, lProductID, ref cTargetQuantity, ref sBaseUnit);
        }

        public static bool gbConvertToTargetUnit(ClientInfo oClientInfo, decimal cQuantity, string sTargetUnit, int lProductID, ref decimal cTargetQuantity, ref string sBaseUnit)
        {
            decimal cFactor = 0; int lDecimals = 0;
            return gbConvertToTargetUnit(oClientInfo, cQuantity, sTargetUnit, lProductID, ref cTargetQuantity, ref sBaseUnit, ref cFactor, ref lDecimals);
        }

        /// <summary>Basiseinheit → sTargetUnit; liefert Basiseinheit, Faktor und Nachkommastellen der Zieleinheit (bRound: darauf runden).</summary>
        public static bool gbConvertToTargetUnit(ClientInfo oClientInfo, decimal cQuantity, string sTargetUnit, int lProductID, ref decimal cTargetQuantity, ref string sBaseUnit, ref decimal cFactor, ref int lDecimals, bool bRound = false)
        {
            string sBase = "";
            if (!mbGetUnit(oClientInfo, lProductID, sTargetUnit, ref sBase, out decimal cF, out int lUnitDec, out int lBaseDec))
            {
                cTargetQuantity = cQuantity;
                return false;
            }
            sBaseUnit = sBase; cFactor = cF; lDecimals = lUnitDec;
            cTargetQuantity = cQuantity / cF;
            if (bRound) cTargetQuantity = DataTypeFunctions.gcRound(cTargetQuantity, lUnitDec);
            return true;
        }

        /// <summary>Menge von sUnit nach sTargetUnit (über die Basiseinheit sBaseUnit; leer: die des Artikels).</summary>
        public static bool gbConvertUnitToUnit(ClientInfo oClientInfo, decimal cQuantity, string sUnit, int lProductID, ref decimal cTargetQuantity, string sBaseUnit, string sTargetUnit)
        {
            string sBase1 = sBaseUnit, sBase2 = sBaseUnit;
            if (!mbGetUnit(oClientInfo, lProductID, sUnit, ref sBase1, out decimal cFrom, out _, out _)) return false;
            if (!mbGetUnit(oClientInfo, lProductID, sTargetUnit, ref sBase2, out decimal cTo, out _, out _)) return false;
            cTargetQuantity = cQuantity * cFrom / cTo;
            return true;
        }

        /// <summary>
        /// Faktor zwischen sUnit und sTargetUnit (leer: Basiseinheit), immer ≥ 1: bMultiply true heißt Menge in sUnit × Faktor
        /// = Menge in sTargetUnit (ein Preis wird dann durch den Faktor geteilt), false das Umgekehrte. Fehlt eine Einheit: Faktor 0.
        /// </summary>
        public static bool gbGetUnitConversion(ClientInfo oClientInfo, int lProductID, ref decimal cFactor, ref bool bMultiply, string sUnit, string sTargetUnit = "", string sBaseUnit = "")
        {
            string sBase1 = sBaseUnit, sBase2 = sBaseUnit;
            if (!mbGetUnit(oClientInfo, lProductID, sUnit, ref sBase1, out decimal cFrom, out _, out _)
                || !mbGetUnit(oClientInfo, lProductID, sTargetUnit, ref sBase2, out decimal cTo, out _, out _))
            {
                cFactor = 0;
                return false;
            }
            bMultiply = cFrom >= cTo;
            cFactor = bMultiply ? cFrom / cTo : cTo / cFrom;
            return true;
        }

        /// <summary>Rundet eine Menge auf die Nachkommastellen der Einheit (leer: Basiseinheit).</summary>
        public static decimal gcRoundUnit(ClientInfo oClientInfo, int lProductID, string sUnit, decimal cQuantity)
        {
            string sBase = "";
            if (!mbGetUnit(oClientInfo, lProductID, sUnit, ref sBase, out _, out int lDecimals, out _)) return cQuantity;
            return DataTypeFunctions.gcRound(cQuantity, lDecimals);
        }

        /// <summary>Menge als Text mit den Nachkommastellen der Einheit.</summary>
        public static string gsFormatUnit(ClientInfo oClientInfo, int lProductID, string sUnit, decimal cQuantity)
        {
            string sBaseUnit = "";
            return gsFormatUnit(oClientInfo, lProductID, sUnit, cQuantity, -1, ref sBaseUnit);
        }

        /// <summary>Menge als Text; lDecimals ≥ 0 gibt die Nachkommastellen vor, -1 nimmt die der Einheit.</summary>
        public static string gsFormatUnit(ClientInfo oClientInfo, int lProductID, string sUnit, decimal cQuantity, int lDecimals, ref string sBaseUnit)
        {
            if (lDecimals < 0)
                lDecimals = mbGetUnit(oClientInfo, lProductID, sUnit, ref sBaseUnit, out _, out int lUnitDecimals, out _) ? lUnitDecimals : 2;
            return DataTypeFunctions.gsFormatNumber(cQuantity, lDecimals);
        }
    }
}
