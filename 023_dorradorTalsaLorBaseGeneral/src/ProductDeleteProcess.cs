/*
 * Deletes products queued for the current user in tsTempProductDelete. bGetItemList reads the
 * queued ProductIDs and joins them with semicolons. bProcessItem takes one such ID and deletes the
 * product: on success it removes the queue row, and on failure it stores the error text on that
 * row. The open and close hooks do nothing and report success.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Base.General
{
	public class ProductDeleteProcess : IServerProcess
	{
		public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			return true;
		}
		public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
		{
			return true;
		}
		public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			return true;
		}
		public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
		{
			return true;
		}

		public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
		{
			// bFirst puts a separator only between IDs, so queued rows 5 and 9 give "5;9" and an
			// empty queue gives an empty list.
			bool bFirst = true;
			FastString osItemIDs = new FastString();
			Recordset rs;
			
			rs = DataMethods.grsGetDBRecordset(oClientInfo,"ProductID","tsTempProductDelete","UserName=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql());
			while(!rs.EOF)
			{
				if(bFirst) bFirst=false; else osItemIDs.bAppend(";");
				osItemIDs.bAppend(rs[0].sValue);
                rs.MoveNext();
			}

			sItemList = osItemIDs.sString;
			return true;
		}

		public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
		{
			int lProductID = DataTypeFunctions.glCInt(sItemID);
            string sErrorMessage = "";
            if(!EntitiesT.gbDeleteEntity(oClientInfo,"Products",lProductID, ref sErrorMessage))
            {
                // A failed delete keeps the queue row and records why it failed. The item reports
                // failure only when no row for this product and user could be updated.
                if(DataMethods2.glDBUpdate(oClientInfo,"tsTempProductDelete","ErrorText=" + sErrorMessage.gs2Sql(),"ProductID="+ lProductID.ToString() + " AND UserName=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql()) < 1) return false;
            }
            else
            {
                // The queue row is removed only after the product delete succeeds, so failed
                // products stay queued with their error text.
                DataMethods2.glDBDelete(oClientInfo,"tsTempProductDelete","ProductID=" + lProductID.ToString() + " AND UserName=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql());
            }

			return true;
		}

	}
}
