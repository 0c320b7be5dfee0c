/*
 * Represents one sales order line. Its column values sit in a property bag that is created on
 * first use, beside its variants (each with serial numbers) and its combination components. gbNew
 * resets all three and seeds default values. gbLoadVariants reloads the variants from the database
 * by the line's OrderPosID. SalesOrderPosMethods fills product, tax and price into the same bag.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Belegposition: Felder in oMember (Spalten von tdSalesOrderPos), Varianten und Kombinationen.</summary>
    public class SalesOrderPos
    {
        private DynamicObject moMember;
        /// <summary>
        /// The bag is created on first access, so oMember is never null. gbNew replaces it with a
        /// fresh one.
        /// </summary>
        public DynamicObject oMember => moMember ?? (moMember = new DynamicObject());
        public Collection Variants { get; private set; } = new Collection();
        /// <summary>
        /// The internal setter lets mLoadCombinations swap in a new component list.
        /// </summary>
        public Collection Combinations { get; internal set; } = new Collection();
        /// <summary>Die zuletzt bearbeitete Unterposition (Lieferung in Teilen).</summary>
        public SalesOrderPosChild oActChildPosition { get; set; }

        public bool gbNew(ClientInfo oClientInfo, PublicEnums.wfEnumSalesPosTypes lPosType)
        {
            moMember = new DynamicObject();
            gClearVariants();
            Combinations = new Collection();
            oMember.set_Prop("OrderPosID", 0);
            oMember.set_Prop("PosType", (int)lPosType);
            // Product, manual and free lines start with quantity 1. Every other type, such as a
            // text line, starts at 0.
            oMember.set_Prop("Quantity", lPosType == PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct || lPosType == PublicEnums.wfEnumSalesPosTypes.wfSalesPosManual || lPosType == PublicEnums.wfEnumSalesPosTypes.wfFreePos ? 1m : 0m);
            oMember.set_Prop("PriceUnit", 1);
            return true;
        }

        public void gClearVariants() => Variants = new Collection();

        /// <summary>Varianten mit Seriennummern aus tdSalesOrderPosVariants.</summary>
        internal bool gbLoadVariants(ClientInfo oClientInfo)
        {
            gClearVariants();
            // Rows come back ordered by PosVarID. An unsaved line has OrderPosID 0.
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderPosVariants", "OrderPosID=" + oMember.get_lProp("OrderPosID", 0), "", "PosVarID");
            while (!rs.EOF)
            {
                var oVar = new SalesOrderPosVar();
                DynamicObjectTools.gbInit(oVar.oMember, rs);
                // Serial numbers are stored as one semicolon-separated string, and empty pieces
                // are skipped. For example, "A;;B;" yields A and B.
                foreach (var s in rs["SerialNumbers"].sValue.Split(';'))
                    if (s != "") oVar.SerialNumbers.Add(s);
                Variants.Add(oVar);
                rs.MoveNext();
            }
            return true;
        }
    }
}
