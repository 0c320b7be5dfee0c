using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Unterposition einer Position (tdSalesOrderPosChilds).</summary>
    public class SalesOrderPosChild
    {
        private DynamicObject moMember;
        public DynamicObject oMember => moMember ?? (moMember = new DynamicObject());
        /// <summary>Die Position, zu der die Unterposition gehört.</summary>
        public SalesOrderPos oParent { get; }

        public SalesOrderPosChild(SalesOrderPos oParentPos) => oParent = oParentPos;
    }
}
