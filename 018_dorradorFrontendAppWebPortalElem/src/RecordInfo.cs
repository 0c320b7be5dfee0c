/*
 * Shows which records of a paged list are on screen. It fills "$1", "$2" and "$3" in the element
 * text with the first record number, the last record number and the total. Page, page size and
 * count come from portal parameters stored under "ListPage_", "ListRecordsPerPageCurr_" and
 * "ListRecordCount_" keys. When the list has a parent list data source, the key also carries that
 * source's current record ID, so each nested list instance reads its own values.
 */
using System;
using System.Collections.Generic;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


namespace dorrador.FrontendApp.WebPortal.Elements.Lists {
	public class RecordInfo : WPElement {



		public override bool bDraw(FastString osHTML) {

			if (!bReadProps())
				return false;

			DynamicObject props = oProps;
			string lsCSSClass = "";
			string lsText = "";
			int liListID;
			string lsListID;
			string lsParentListDataSourceName;
			string lsParentListDataSourceRecordID;

			lsCSSClass = props.sProp("WPFormatExt");
			if(String.IsNullOrEmpty(lsCSSClass)) lsCSSClass = props.sProp("Class");

			liListID = props.lProp("ListID");

			lsListID = liListID.ToString();

			lsParentListDataSourceName = Toolfunctions.gsGetParentListDataSourceName(this.moPortalInfo, liListID);

			lsParentListDataSourceRecordID = string.Empty;

			// The suffix is added only when a parent list data source exists; otherwise the key is
			// the plain list ID.
			if (!string.IsNullOrEmpty(lsParentListDataSourceName))
			{
				lsParentListDataSourceRecordID = Toolfunctions.gsGetCurrentDataSourceAndRecordID(this.moPortalInfo, lsParentListDataSourceName);
				lsListID += "_" + lsParentListDataSourceRecordID;
			}

			// With no list chosen, nothing but an empty tag is output, or a translated hint in
			// edit mode.
			if(liListID == 0) {
				if(moPortalInfo.bInEditMode) lsText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Listen-Element aus");
				else lsText = "";
			} else {
				lsText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text");

				int liPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + lsListID);
				int liRecordsPerPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordsPerPageCurr_" + lsListID);
				int liRecordCount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordCount_" + lsListID);

				// Example: page 3, 20 per page and 45 records give from 41 and to 60, clamped to
				// 45, so the text reads 41-45 of 45. A page of 0 is raised to from 1, and a count
				// below 1 forces from 0 and to 0.
				int liRecordRangeFrom = (liPage - 1) * liRecordsPerPage + 1;
				if(liRecordRangeFrom < 1) liRecordRangeFrom = 1;
				if(liRecordCount < 1) liRecordRangeFrom = 0;

				int liRecordRangeTo = liRecordRangeFrom + liRecordsPerPage - 1;
				if(liRecordRangeTo > liRecordCount) liRecordRangeTo = liRecordCount;

				lsText = StringFunctions.Replace(lsText, "$1", liRecordRangeFrom, true);
				lsText = StringFunctions.Replace(lsText, "$2", liRecordRangeTo, true);
				lsText = StringFunctions.Replace(lsText, "$3", liRecordCount, true);
			}

			osHTML.bAppend("<" + moPortalInfo.sLabelTag + " ");
			osHTML.bAppend(" id=\"" + this.sElementName + "\"");
			if(!String.IsNullOrEmpty(lsCSSClass)) osHTML.bAppend(" class=\"" + lsCSSClass + "\"");
			osHTML.bAppend(">");
			osHTML.bAppend(lsText);
			osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			return true;
		}


		public override bool bOnInsertNewElement(ClientInfo oClientInfo) {
			// A newly inserted element gets this default German text pattern using the three
			// placeholders.
			EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Datensätze $1-$2 von $3");

			return true;
		}

	}

}
