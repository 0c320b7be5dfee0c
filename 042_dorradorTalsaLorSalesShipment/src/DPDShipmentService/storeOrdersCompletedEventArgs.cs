/*
 * Event data for the completion of an asynchronous storeOrders call; the AsyncCompletedEventArgs
 * base holds the error, the cancellation flag and the user state.
 */
namespace dorrador.TalsaLor.Sales.Shipment.DPDShipmentService
{
    /// <remarks/>
    public partial class storeOrdersCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal storeOrdersCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState)
        {
        }
    }
}
