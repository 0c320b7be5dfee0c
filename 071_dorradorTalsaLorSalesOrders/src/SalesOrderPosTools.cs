/*
 * Copies a position's variants onto each of its combination components, first clearing the
 * variants the component held. gbResolveCombinations can then carry them over to the generated
 * component lines.
 */
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    public class SalesOrderPosTools
    {
        /// <summary>Gibt die Varianten der Position an ihre Kombinationsbestandteile weiter (Menge × Bestandteilmenge).</summary>
        public static void gInheritCombVariants(Sys.Data.ClientInfo oClientInfo, SalesOrderPos oPos)
        {
            foreach (SalesOrderPosComb oComb in oPos.Combinations)
            {
                while (oComb.Variants.Count() > 0) oComb.Variants.Remove(0);
                foreach (SalesOrderPosVar oVar in oPos.Variants)
                {
                    var oCombVar = new SalesOrderPosCombVar();
                    oCombVar.oMember.set_Prop("VariantID", oVar.oMember.get_lProp("VariantID", 0));
                    // The component's per-unit quantity defaults to 1. For example, variant
                    // quantity 2 × component quantity 3 = 6.
                    oCombVar.oMember.set_Prop("Quantity", oVar.oMember.get_cProp("Quantity", 0) * oComb.oMember.get_cProp("Quantity", 1));
                    oComb.Variants.Add(oCombVar);
                }
            }
        }
    }
}
