/*
 * Saves a snapshot of a purchase order as a numbered version, but only when the order's type has
 * SaveVersions enabled. gbInserNewVersion inserts a version row and then stores the order XML in
 * that row.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Purchase.Orders;

public class PurchaseOrderVersions
{
	public static bool gbInserNewVersion(Sys.Data.ClientInfo oClientInfo, PurchaseOrder oOrder)
	{
		bool flag = DataMethods.gbGetDBValue(oClientInfo, "SaveVersions", "tdPurchaseOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType", 0));
		// Returns true both when versioning is off and after a save, so callers cannot tell the
		// two apart.
		if (!flag)
		{
			return true;
		}
		// Each new version is numbered one past the highest stored for this order, so a highest of
		// 3 gives 4.
		int haystack = DataMethods.glGetDBValue(oClientInfo, "MAX(VersionNumber)", "tdPurchaseOrderVersions", "OrderID=" + oOrder.lOrderID);
		haystack++;
		int num = RecordID.glGetNextRecordID(oClientInfo, "tdPurchaseOrderVersions");
		string text = "INSERT INTO tdPurchaseOrderVersions(" + "VersionID, " + "OrderID, " + "VersionNumber, " + "VersionDate, " + "UserName" + ")  " + "VALUES(" + num + "," + oOrder.lOrderID + "," + haystack + "," + DataTools.gsDateTime2Sql(DateTime.Now) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ")";
		DataMethods2.glDBExecute(oClientInfo, text);
		// The XML is written after the INSERT because this update finds the row through the new
		// VersionID.
		DataMethods2.gbUpdateMemo(oClientInfo, "tdPurchaseOrderVersions", "OrderXml", oOrder.sXmlOrder, "VersionID=" + num);
		return true;
	}
}
