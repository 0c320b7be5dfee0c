/*
 * Shows how many records a form list holds, as a label or link whose LabelText has "$1" replaced
 * by that count. It finds the form list placed beneath it (a child of element type 31) and sets
 * that list's OnlyCountElementID property to this element. It then draws its children, so the list
 * can store its count under "ListRecordCount_" plus the list ID, and reads that count back. That
 * order matters: the property must be set and the children drawn before the count is read.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


namespace dorrador.FrontendApp.WebPortal.Elements.Lists {
	public class FormListCounter : WPElement {

		public override bool bDraw(FastString osHTML) {

			if(!bReadProps())
				return false;

			DynamicObject props = oProps;


			bool lbAddBR = false;
			string lsCSSClass = "";
			string lsLabelTag = moPortalInfo.sLabelTag;
			int liTargetPageID = 0;
			bool lbHideWhenZero = false;

			lbAddBR = props.bProp("AddBR");
			lbHideWhenZero = props.bProp("HideWhenZero");
			liTargetPageID = props.lProp("TargetPageID");
			// The WPFormatMainExt class takes precedence; ClassMain is used only when it is empty.
			lsCSSClass = props.sProp("WPFormatMainExt");
			if(String.IsNullOrEmpty(lsCSSClass)) lsCSSClass = props.sProp("ClassMain");

			int liListElementID = moPortalInfo.oClientInfo.oDBHelpers.glGetDBValue("ElementID", "tdWPElements", "ParentElement=" + this.mlElementID.ToString() + " AND ElementType = 31", 0);

			FastString lsChildElementsHTML = new FastString();
			// Without a child form list nothing is drawn, apart from a German setup hint shown in
			// edit mode.
			if(liListElementID == 0) {
				if(moPortalInfo.bInEditMode) osHTML.bAppend(sElementName + ": Bitte fügen Sie unterhalb dieses Elements eine Formularliste ein welche gezählt werden soll.");
				return true;
			}

			EditTools.gbSetElementPropertyValue(moPortalInfo.oClientInfo, liListElementID, "OnlyCountElementID", this.mlElementID.ToString());


			// The children render into lsChildElementsHTML, which is never appended to osHTML, so
			// only the counter text reaches the page.
			bDrawChildElements(lsChildElementsHTML);

			int liListRecordCount = 0;
			string lsText = "";

			liListRecordCount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordCount_" + liListElementID.ToString());
			// With HideWhenZero, a count of 0 produces no output at all.
			if(liListRecordCount == 0 && lbHideWhenZero) return true;


			lsText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText");
			lsText = lsText.Replace("$1", liListRecordCount.ToString());

			string lsHref = "";

			// With a target page, the label tag is swapped for an anchor that links to that page.
			if(liTargetPageID > 0) {
				lsHref = Links.gsGetPageLink(moPortalInfo, liTargetPageID);
				lsLabelTag = "a";
			}

			osHTML.bAppend("<" + lsLabelTag + "");
			osHTML.bAppend(" id=\"" + sElementName + "\" ");
			if(!String.IsNullOrEmpty(lsCSSClass)) osHTML.bAppend(" class=\"" + lsCSSClass + "\" ");
			if(!String.IsNullOrEmpty(lsHref)) osHTML.bAppend(" href=\"" + lsHref + "\" ");
			osHTML.bAppend(">");
			osHTML.bAppend(lsText);
			osHTML.bAppend("</" + lsLabelTag + ">");

			if(lbAddBR) osHTML.bAppend("<BR>");

			return true;
		}


		public override bool bOnInsertNewElement(ClientInfo oClientInfo) {
			// A newly inserted element gets the text "$1", so it shows just the bare count.
			EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "LabelText", "$1");

			return true;
		}

	}

}
