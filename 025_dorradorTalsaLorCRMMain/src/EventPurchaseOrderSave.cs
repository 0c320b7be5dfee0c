/*
 * After a purchase order is saved, records it as a position on the support case named in its
 * SupportCaseID property. OnAfter passes the order's ID, number, case ID and tmpOldState to
 * glAddSupportCaseAction, which creates a position only when the case has none for this order yet.
 * OnBefore and OnInfo do nothing.
 */
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.CRM.Main
{
    public class EventPurchaseOrderSave : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            PurchaseOrder oPurchaseOrder = (PurchaseOrder)oParam;

            if (oPurchaseOrder == null)
                return;

            if (oPurchaseOrder.oMember.get_lProp("SupportCaseID") > 0)
                glAddSupportCaseAction(oClientInfo, oPurchaseOrder.lOrderID, oPurchaseOrder.oMember.get_sProp("OrderNumber"), oPurchaseOrder.oMember.get_lProp("SupportCaseID"), oPurchaseOrder.oMember.get_lProp("tmpOldState"));
        }

        public static int glAddSupportCaseAction(ClientInfo oClientInfo, int lOrderID, string sOrderNumber, int lCaseID, int lOldState)
        {
            // Returns the existing PosID when the case already links this order, so repeated saves
            // add no duplicate. In every other case the result is 0, whether a position gets
            // created or the case fails to load.
            int lPosID = DataMethods.glGetDBValue(oClientInfo, "PosID", "tdSupportCasePos", "CaseID=" + lCaseID + " AND PurchaseOrderID=" + lOrderID);
            if (lPosID > 0)
                return lPosID;

            SupportCase oCase = new SupportCase();
            if (!oCase.gbLoad(oClientInfo, lCaseID))
                return 0;

            SupportCasePos oPos = new SupportCasePos();
            oPos.gbNew(oClientInfo, oCase);
            oPos.oMembers.set_Prop("PosDesc", sOrderNumber);
            oPos.oMembers.set_Prop("PurchaseOrderID", lOrderID);
            // PosType depends only on whether tmpOldState is 0.
            if (lOldState == 0)
                oPos.oMembers.set_Prop("PosType", 10013);
            else
                oPos.oMembers.set_Prop("PosType", 10014);

            SupportCasePosFunctions.gbCreatePosition(oClientInfo, oPos);

            return 0;
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
