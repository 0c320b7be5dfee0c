/*
 * Before an event runs, rewrites order-link placeholders in an object's text when the linked sales
 * order's type is an offer, then marks that order in the database. Only OnBefore does this work;
 * OnAfter and OnInfo do nothing.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Linq;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
	public class EventOfferLink : ISysEvents2
	{
		void ISysEvents2.OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
		{
		}

		void ISysEvents2.OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
		{
			DynamicObject oChild = oParam as DynamicObject;
			string sText = oChild.get_sProp("Text", "");
			int iOrderID = oChild.get_lProp("OrderID", 0);

			// A missing text or an OrderID of 0 leaves the object and database untouched.
			if (string.IsNullOrEmpty(sText) || iOrderID == 0) return;

			if (sText.Contains("wf_order_link_infos"))
			{
				// IsOffer is read from the order's type through the join; only a true result
				// rewrites and updates.
				if (DataMethods.gbGetDBValue(oClientInfo, "IsOffer", "tdSalesOrders O INNER JOIN tdSalesOrderTypes T ON O.OrderType=T.OrderType WHERE O.OrderID=" + iOrderID.ToString(), "", false, PublicEnums.wfEnumDataSources.wfDataSourceDefault))
				{
					sText = dorrador.FrontendApp.WebPortal.Base.Links.gsReplaceOrderLinks(oClientInfo, sText, iOrderID);
					// Setting the rewritten text back on the object passes the change on to the
					// caller.
					oChild.set_Prop("Text", sText);
					DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrders", "PortalOffer=-1", "OrderID=" + iOrderID.ToString());
				}
			}
		}

		void ISysEvents2.OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
		{
		}
	}
}
