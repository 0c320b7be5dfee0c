using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>
    /// Connector to an external accounting program (tdTransferAccountingApps.AppComponent names the
    /// namespace of its AccInterface class). goInitTransfer returns the connector's own state object,
    /// handed back to every other call.
    /// </summary>
    public interface AccInterface
    {
        object goInitTransfer(ClientInfo oClientInfo, int lDivisionNr);
        bool gbCheckTransferTypes(ClientInfo oClientInfo, ref string sTypes);
        bool gbStartTransfer(ClientInfo oClientInfo, object oTransfer, DynamicObject oProperties, bool bFirstBatch);
        bool gbProcessTransfer(ClientInfo oClientInfo, object oTransfer, int lTransferID, ref string sExternalID);
        bool gbTransferCustomer(ClientInfo oClientInfo, object oTransfer, int lCustomerID, ref string sExternalID);
        bool gbTransferSupplier(ClientInfo oClientInfo, object oTransfer, int lSupplierID, ref string sExternalID);
        bool gbUndoProcess(ClientInfo oClientInfo, object oTransfer, int lBatchItemID);
        string gsXmlGetOpenItemsCust(ClientInfo oClientInfo, object oTransfer, int lCustomerID);
        void gCloseTransfer(ClientInfo oClientInfo, object oTransfer);
    }
}
