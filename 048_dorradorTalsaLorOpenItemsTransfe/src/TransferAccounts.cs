using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    #region abstract base class for accounting transfers
    /// <summary>
    /// Contract every connector to an external accounting program fulfils. The shown members are
    /// all abstract, so a connector supplies each of them; the object returned by goInitTransfer is
    /// the same untyped oTransfer handed back to the other calls, so each connector decides its own
    /// state type.
    /// </summary>
    public abstract class TransferAccounts : AccInterface
    {
        #region abstract transfer methods


        /// <summary>
        /// Transferes accounting data to external programm./n
        /// called from AccTransferAccount
        /// </summary>
        /// <param name = "oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        /// <param name="lAccountID">the caller account</param>
        /// <param name="sExternalID">id in the external system for this customer</param>
        /// <returns>success of the function</returns>
        public abstract bool gbTransferAccount(ClientInfo oClientInfo,
                                                          object oTransfer,
                                                          int lAccountID,
                                                          ref string sExternalID);

        /// <summary>
        /// checks all settings for first start./n
        /// called from xml module
        /// </summary>
        /// <param name = "oClientInfo">the client object</param>
        /// <param name="sTypes">the transfer types</param>
        /// <returns>success of the function</returns>
        public abstract bool gbCheckTransferTypes(ClientInfo oClientInfo,
                                                                ref string sTypes);

        /// <summary>
        /// transfers account-entries./n
        /// called from AccTransferAccount
        /// </summary>
        /// <param name = "oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        /// <param name="lTransferID">the corresponding id to the account who should be transfered</param>
        /// <param name="sExternalID">id in the external system for this customer</param>
        /// <returns>success of the function</returns>
        public abstract bool gbProcessTransfer(ClientInfo oClientInfo,
                                                          object oTransfer,
                                                          int lTransferID,
                                                          ref string sExternalID);

        /// <summary>
        /// initializes the transfer./n
        /// called from xml module
        /// </summary>
        /// <param name="oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        /// <param name="oProperties">the job properties of this transfer</param> 
        /// <returns>success of the function</returns>
        public abstract bool gbStartTransfer(ClientInfo oClientInfo,
                                                           object oTransfer,
                                                           DynamicObject oProperties,
                                                           bool bFirstBatch);

        /// <summary>
        /// transfers a customer./n
        /// called from AccTransferAccounts
        /// </summary>
        /// <param name = "oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        /// <param name="lCustomerID">the id of the customer</param>
        /// <param name="sExternalID">external id of customer</param>
        /// <returns>success of the function</returns>
        public abstract bool gbTransferCustomer(ClientInfo oClientInfo,
                                                           object oTransfer,
                                                           int lCustomerID,
                                                           ref string sExternalID);

        /// <summary>
        /// transfers a supplier./n
        /// called from AccTransferAccount
        /// </summary>
        /// <param name = "oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        /// <param name="lSupplierID">the id of the supplier</param>
        /// <param name="sExternalID">external id of supplier</param>
        /// <returns>success of the function</returns>
        public abstract bool gbTransferSupplier(ClientInfo oClientInfo,
                                                           object oTransfer,
                                                           int lSupplierID,
                                                           ref string sExternalID);

        /// <summary>
        /// performes an undo of a transfer./n
        /// called from xml module
        /// </summary>
        /// <param name = "oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        /// <param name="lBatchItemID">the id of the batch-item which should be undone</param>
        /// <returns>success of the function</returns>
        public abstract bool gbUndoProcess(ClientInfo oClientInfo,
                                                                object oTransfer,
                                                                int lBatchItemID);

        /// <summary>
        /// closes the transfer./n
        /// called from xml module
        /// </summary>
        /// <param name="oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        public abstract void gCloseTransfer(ClientInfo oClientInfo,
                                                       object oTransfer);

        /// <summary>
        /// initializes the transfer./n
        /// called from xml module
        /// </summary>
        /// <param name="oClientInfo">the client object</param>
        /// <param name="lDivisionNr">mandator number</param>
        /// <returns>a user-defined object for special transfer functions</returns>
        public abstract object goInitTransfer(ClientInfo oClientInfo, int lDivisionNr);

        /// <summary>
        /// gets all open items of the customer./n
        /// called from xml module
        /// </summary>
        /// <param name="oClientInfo">the client object</param>
        /// <param name="oTransfer">a user-defined object for special transfer functions</param>
        /// <param name="lCustomerID">the id of the customer</param>
        /// <returns>an xml-string contained the informations of all open items of the customer as xml-node</returns>
        public abstract string gsXmlGetOpenItemsCust(ClientInfo oClientInfo,
                                                     object oTransfer,
                                                     int lCustomerID);
        #endregion
    }    
    #endregion
}
