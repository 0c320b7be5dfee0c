using dorrador.Sys.Data;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>Optional second contract of a connector: reading the supplier open items back (XML).</summary>
    public interface AccInterface2
    {
        string gsXmlGetOpenItemsSupp(ClientInfo oClientInfo, object oTransfer, int lSupplierID);
    }
}
