using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Orders
{
    /// <summary>Bestandteil einer Kombinationsposition (Menge je Einheit der Position) mit Varianten und Unterkombinationen.</summary>
    public class SalesOrderPosComb
    {
        private DynamicObject moMember;
        public DynamicObject oMember => moMember ?? (moMember = new DynamicObject());
        public Collection Variants { get; } = new Collection();
        public Collection Combinations { get; } = new Collection();
    }
}
