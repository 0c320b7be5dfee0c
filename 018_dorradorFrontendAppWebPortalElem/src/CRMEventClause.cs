/*
 * Stores a CRM event group for one list and later turns it into an SQL filter for that list's data
 * source. The element does the storing: it keeps the group in the portal parameter
 * "CRMEventClause_CRMEventGroup_" plus the list ID. The event handler answers the WebPortal
 * "DataSourceGeneralClause" event for "CRMEvent", reads that parameter back and sets a condition
 * on tdCRMEvents.CRMEventGroup. The two classes share only that parameter, so the element must be
 * drawn before the data source raises its event for the filter to apply.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;


namespace dorrador.FrontendApp.WebPortal.Elements.Lists {
	public class CRMEventClause : WPElement {

		/// <summary>
		/// Draws no HTML; its only effect is storing the group parameter, and it returns false only
		/// when the properties cannot be read.
		/// </summary>
		public override bool bDraw(FastString osHTML) {

			if (!bReadProps())
				return false;

			
			int liListID = 0;
			string lsCRMEventGroup = string.Empty;
			


			DynamicObject props = oProps;
			{
				liListID = props.lProp("ListID");
				lsCRMEventGroup = props.sProp("CRMEventGroup");
				
			}


			// A list ID of 0 means no list is chosen, so nothing is stored.
			if(liListID != 0) {
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CRMEventClause_CRMEventGroup_" + liListID.ToString(), lsCRMEventGroup);
			}

			
			return true;

		}

		

	}


	public class EventCRMEventClause : dorrador.Sys.Main.ISysEvents2 {

		public void OnBefore(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg) {
			// Every other publisher, event or data source passes through without touching oParams.
			if(sPublisher!="WebPortal" || sEventName != "DataSourceGeneralClause") return;
			if(sParams != "CRMEvent") return;

			DynamicObject oParams = (DynamicObject)oParam;
			if(oParams==null) return;

			PortalInfo oPortalInfo = (PortalInfo)oParams.oProp("PortalInfo");
			if(oPortalInfo == null) return;

			int liListID = 0;
			string lsClause = "";

			// The event's ElementID is the same list ID that the clause element used in its
			// parameter key.
			liListID = oParams.lProp("ElementID");

			lsClause = "";

			//Clause Add
			string lsCatalogGroup = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CRMEventClause_CRMEventGroup_" + liListID.ToString());
			if(lsCatalogGroup.bIsNotNullOrEmpty()) lsClause = DataTools.gsClauseAnd(lsClause, "tdCRMEvents.CRMEventGroup="+DataTools.gsStr2Sql(lsCatalogGroup));


			// The clause is set only when a group was stored, so without one any clause already in
			// oParams is left as it is.
			if(lsClause.bIsNotNullOrEmpty()) oParams.Prop("Clause", lsClause);
		}

		public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg) {
		}

		public void OnInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg) {
		}

	}

}
