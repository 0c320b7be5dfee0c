using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Variante einer Position (VariantID, Quantity) mit ihren Seriennummern.</summary>
    public class SalesOrderPosVar
    {
        private DynamicObject moMember;
        public DynamicObject oMember => moMember ?? (moMember = new DynamicObject());
        public Collection SerialNumbers { get; } = new Collection();
    }
}
