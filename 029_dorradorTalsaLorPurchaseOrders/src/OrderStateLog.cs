/*
 * Records purchase-order actions as rows of tdOrderStateLog under area 1. bInit must run first: it
 * copies the order's ID, state and approval level out of the order's member properties into the
 * instance. bWrite then inserts one row with those values plus the current user, sUserName2 and
 * the current time. bWriteIfNew inserts only when the order's newest row does not already hold the
 * same action by the same user.
 */
using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>Writes the history of a purchase order (tdOrderStateLog, AreaID 1): new, change, save, approvals.</summary>
    public class OrderStateLog
    {
        private const int mlAreaID = 1;
        private readonly ClientInfo moClientInfo;
        private int mlOrderID;
        private int mlOrderState;
        public string sUserName2 = "";
        public int lApprovalLevelID;

        public OrderStateLog(ClientInfo oClientInfo) { moClientInfo = oClientInfo; }

        /// <summary>Takes order, state and approval level of the order.</summary>
        public bool bInit(PurchaseOrder oOrder)
        {
            mlOrderID = oOrder.oMember.get_lProp("OrderID", 0);
            mlOrderState = oOrder.oMember.get_lProp("OrderState", 0);
            lApprovalLevelID = oOrder.oMember.get_lProp("ApprovalLevelID", 0);
            // Returns false when the order has no OrderID property or it is 0.
            return mlOrderID != 0;
        }

        /// <summary>Adds one entry of the action for the current user.</summary>
        public bool bWrite(PublicEnums.wfEnumOrderStateLogTypes nAction)
        {
            // The new LogID is drawn for tdOrderStateLog before the insert. The LevelID parameter
            // feeds the ApprovalLevelID column, and a null sUserName2 is written as an empty
            // string.
            var oParams = new QueryParams("LogID", RecordID.glGetNextRecordID(moClientInfo, "tdOrderStateLog"))
                .AddParamInt("OrderID", mlOrderID).AddParamInt("AreaID", mlAreaID).AddParamInt("ActionType", (int)nAction)
                .AddParamInt("OrderState", mlOrderState).AddParamInt("LevelID", lApprovalLevelID)
                .AddParamString("UserName", moClientInfo.oClientProperties.sCurrentUser).AddParamString("UserName2", sUserName2 ?? "")
                .AddParamDateTime("LogDate", DateTime.Now);
            // True when the insert changed at least one row.
            return DataMethods2.glDBExecutePQ(moClientInfo, "INSERT INTO tdOrderStateLog (LogID,OrderID,AreaID,ActionType,OrderState,ApprovalLevelID,UserName,UserName2,LogDate) " +
                "VALUES (@LogID,@OrderID,@AreaID,@ActionType,@OrderState,@LevelID,@UserName,@UserName2,@LogDate)", oParams) > 0;
        }

        /// <summary>Writes the action unless the order's last entry is already this action of the same user.</summary>
        public bool bWriteIfNew(PublicEnums.wfEnumOrderStateLogTypes nAction)
        {
            var oParams = new QueryParams("OrderID", mlOrderID).AddParamInt("AreaID", mlAreaID);
            // The highest LogID is taken as the newest entry, regardless of LogDate.
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(moClientInfo, "TOP 1 ActionType, UserName", "tdOrderStateLog",
                "OrderID=@OrderID AND AreaID=@AreaID", oParams, "", "LogID DESC");
            // A repeat returns true without writing anything. An order with no entries yet (EOF)
            // always gets its first row.
            if (!rs.EOF && rs["ActionType"].lValue == (int)nAction && rs["UserName"].sValue == moClientInfo.oClientProperties.sCurrentUser) return true;
            return bWrite(nAction);
        }
    }
}
