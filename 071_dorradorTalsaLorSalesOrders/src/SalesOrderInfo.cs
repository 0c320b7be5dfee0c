/*
 * Answers questions about stored sales documents without loading a full SalesOrder. One method
 * decides from permissions and the stored state whether a document is read-only and returns the
 * reason. The other lists a position's variants as text lines.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Auskünfte zu gespeicherten Verkaufsbelegen.</summary>
    public class SalesOrderInfo
    {
        /// <summary>true (mit Grund in sMsg), wenn der Beleg nicht geändert werden darf: fehlendes Recht, finalisiert oder erledigt.</summary>
        public static bool gbGetOrderInfoReadOnly(ClientInfo oClientInfo, int lOrderID, ref string sMsg)
        {
            // A new document (ID 0) needs the insert right. The update right below is checked for
            // new and existing documents alike.
            if (lOrderID == 0 && !Sys.Permissions.Permissions.gbCheckDataPermissionInsert(oClientInfo, "BaseEdit_SalesOrders", ""))
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Sie haben nicht das Recht, Verkaufsbelege zu erstellen.");
                return true;
            }
            if (!Sys.Permissions.Permissions.gbCheckDataPermissionUpdate(oClientInfo, "BaseEdit_SalesOrders", ""))
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Sie haben nicht das Recht, Verkaufsbelege zu verändern.");
                return true;
            }
            sMsg = "";
            // For ID 0, or an ID with no row, no state can block editing, so only the rights
            // checks above apply.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderState, OrderCompleted", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
            if (rs.EOF) return false;
            // Either a non-zero completed flag or a state at or beyond Finalized makes the
            // document read-only.
            if (rs["OrderCompleted"].lValue != 0 || rs["OrderState"].lValue >= (int)SalesOrderProperties.wfEnumSalesOrderState.Finalized)
            {
                sMsg = Dictionary.gsTranslate(oClientInfo, "Der Beleg ist abgeschlossen und kann nicht mehr geändert werden.");
                return true;
            }
            return false;
        }

        /// <summary>Varianten einer Position als Text, eine Zeile "Menge x Variante" je Variante.</summary>
        public static string gsGetMainVariantsText(ClientInfo oClientInfo, int lOrderID, int lOrderPosID)
        {
            // The join on tdSalesOrderPos makes sure the position belongs to this document. The
            // LEFT JOIN keeps variants without a product variant row, which then show an empty
            // description.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "v.Quantity, pv.VariantDesc",
                "tdSalesOrderPosVariants v INNER JOIN tdSalesOrderPos p ON v.OrderPosID=p.OrderPosID LEFT JOIN tdProductVariants pv ON v.VariantID=pv.VariantID",
                "p.OrderID=" + lOrderID + " AND p.OrderPosID=" + lOrderPosID, "", "v.PosVarID");
            var a = new System.Collections.Generic.List<string>();
            for (; !rs.EOF; rs.MoveNext()) a.Add(Sys.Tools.DataTypeFunctions.gsFormatNumber(rs["Quantity"].cValue) + " x " + rs["VariantDesc"].sValue);
            // Lines are joined with CRLF in PosVarID order. A position without variants gives an
            // empty string.
            return string.Join(Sys.Tools.StringFunctions.vbCrLf(), a);
        }
    }
}
