using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Positionen kopieren und einfügen über eine Zwischenablage je Sitzung (Session-Cache).</summary>
    public class SalesOrderPosMethods2
    {
        private static SalesOrderPos moCopy(SalesOrderPos oPos)
        {
            var oNew = new SalesOrderPos();
            oNew.oMember.gbNew(oPos.oMember);
            oNew.oMember.set_Prop("OrderPosID", 0);
            foreach (SalesOrderPosVar oVar in oPos.Variants)
            {
                var oNewVar = new SalesOrderPosVar();
                oNewVar.oMember.gbNew(oVar.oMember);
                foreach (var s in oVar.SerialNumbers) oNewVar.SerialNumbers.Add(s);
                oNew.Variants.Add(oNewVar);
            }
            return oNew;
        }

        /// <summary>Neue Position der Art lPosType an Stelle lPos (mit Artikel, wenn lProductID ≠ 0) und nächster Positionsnummer;
        /// der Beleg wird nicht gespeichert. false, wenn der Artikel nicht gesetzt werden kann.</summary>
        public static bool gbNewPos2NoSave(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lPos, PublicEnums.wfEnumSalesPosTypes lPosType, int lProductID, out SalesOrderPos oPos)
        {
            oPos = new SalesOrderPos();
            oPos.gbNew(oClientInfo, lPosType);
            if (lProductID != 0 && !SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPos, lProductID))
            {
                oPos = null;
                return false;
            }
            oPos.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumber(oClientInfo));
            return oSalesOrder.Positions.bAdd(oPos, lPos);
        }

        /// <summary>Legt eine Kopie der Position (mit Varianten) in die Zwischenablage von sClientID.</summary>
        public static bool gbCopyPosClipboard(ClientInfo oClientInfo, string sClientID, SalesOrder oSalesOrder, SalesOrderPos oPos) =>
            oClientInfo.oSessionCache.gbSetValue("SalesOrder", "PosClipboard", sClientID, moCopy(oPos));

        /// <summary>Hängt eine Kopie der Position aus der Zwischenablage mit neuer Positionsnummer an; false wenn die Ablage leer ist.</summary>
        public static bool gbPastePosClipboard(ClientInfo oClientInfo, string sClientID, SalesOrder oSalesOrder)
        {
            if (!(oClientInfo.oSessionCache.gvntGetValue("SalesOrder", "PosClipboard", sClientID, null) is SalesOrderPos oClip)) return false;
            var oPos = moCopy(oClip);
            oPos.oMember.set_Prop("PosNumber", oSalesOrder.gsGetNextPositionNumber(oClientInfo));
            return oSalesOrder.Positions.bAdd(oPos);
        }
    }
}
