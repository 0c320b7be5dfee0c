using System.Data.Common;

namespace dorrador.Sys.Data
{
    /// <summary>Recordset read in one pass, used forward (frs[i].sValue, MoveNext, EOF).</summary>
    public class FastRecordset : Recordset
    {
        public FastRecordset() { }
        internal FastRecordset(System.Data.IDataReader oRd) : base(oRd) { }
    }
}
