/*
 * Holds one variant of a combination component. Its VariantID and Quantity live in oMember.
 */
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Variante eines Kombinationsbestandteils.</summary>
    public class SalesOrderPosCombVar
    {
        private DynamicObject moMember;
        public DynamicObject oMember => moMember ?? (moMember = new DynamicObject());
    }
}
