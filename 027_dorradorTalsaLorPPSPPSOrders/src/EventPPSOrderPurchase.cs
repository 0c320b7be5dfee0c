using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using wfPurchaseOrders = dorrador.TalsaLor.Purchase.Orders;

namespace dorrador.TalsaLor.PPS.PPSOrders {
    /// <summary>
    /// Runs after a purchase order is removed. For each proposal linked to that order, it takes the
    /// order's quantity back off the proposal and then deletes the link.
    /// </summary>
    public class EventPPSOrderPurchase : dorrador.Sys.Main.ISysEvents2
    {

        #region dorrador-ObjectInterface
        
        #region ISysEvents2Members

        /// <param name="oClientInfo">Informationen zur Benutzersitzung und Datenbankverbindung.</param>
        /// <param name="sPublisher">Angabe des Publishers.</param>
        /// <param name="sEventName">Name des auslösenden Ereignisses.</param>
        /// <param name="sParams">Zusätzliche Infos.</param>
        /// <param name="oParam">Zusätzliche Parameterklasse (z.B. Transaktionsklasse).</param>
        /// <param name="bError">Fehler.</param>
        /// <param name="sMsg">Fehlernachricht.</param>
        public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // oParam must be a PurchaseOrder, or the cast throws. No exception is caught here.
            wfPurchaseOrders.PurchaseOrder oOrder = (wfPurchaseOrders.PurchaseOrder)oParam;
            Recordset oRS;

            // The links are read from the live data source, so rows deleted in the loop come from
            // the same set that was read.
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPPSProposalOrders", "OrderID=" + oOrder.lOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!oRS.EOF)                           
            {
                // Subtracts the link's BaseQuantity from the proposal's ordered quantity. For
                // example, 10 ordered with a link of 4 leaves 6. If the same link is processed
                // twice, the quantity is subtracted twice.
                DataMethods2.glDBUpdate(oClientInfo, "tdPPSProposals", "QuantityPurchaseOrder=(QuantityPurchaseOrder-"+ Extensions.gs2Sql(oRS["BaseQuantity"].cValue) +")", "PPSProposalID=" + oRS["PPSProposalID"].lValue.ToString());
                // The link is deleted only after its quantity has been taken back. If the order
                // were reversed, the BaseQuantity needed for the subtraction would be gone.
                DataMethods2.glDBDelete(oClientInfo, "tdPPSProposalOrders", "PPSProposalOrderID=" + oRS["PPSProposalOrderID"].lValue.ToString());
                oRS.MoveNext();
            } 
            // Always reports success. Update and delete results are not checked.
            bError = false;
        }

        /// <param name="oClientInfo">Informationen zur Benutzersitzung und Datenbankverbindung.</param>
        /// <param name="sPublisher">Angabe des Publishers.</param>
        /// <param name="sEventName">Name des auslösenden Ereignisses.</param>
        /// <param name="sParams">Zusätzliche Infos.</param>
        /// <param name="oParam">Zusätzliche Parameterklasse (z.B. Transaktionsklasse).</param>
        /// <param name="bCancel">Auslösendes Ereignis wird bei Rückgabe = "false" abgebrochen.</param>
        /// <param name="sMsg">Fehlernachricht.</param>
        public void OnBefore(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            
        }

        /// <param name="oClientInfo">Informationen zur Benutzersitzung und Datenbankverbindung.</param>
        /// <param name="sPublisher">Angabe des Publishers.</param>
        /// <param name="sEventName">Name des auslösenden Ereignisses.</param>
        /// <param name="sParams">Zusätzliche Infos.</param>
        /// <param name="oParam">Zusätzliche Parameterklasse (z.B. Transaktionsklasse).</param>
        /// <param name="sMsg">Informationsnachricht.</param>
        public void OnInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
            
        }

        #endregion ISysEvents2Members
        #endregion dorrador-ObjectInterface
    }
}
