/*
 * Renders text groups from tdWPTextGroups as nested unordered lists that link each group to a
 * configured page. GroupTree encodes the hierarchy: each level adds four characters and a dot, so
 * a parent's tree plus '____.' finds its children. bDraw fills the class fields, picks the start
 * level and calls mbAddEntry for each group on it. mbAddEntry writes one item and recurses into
 * children when the group is the current TextGroup, an ancestor of it, or within ShowLevels.
 */
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/TextGroupMenu
	//------------------------------------------------------
	public class TextGroupMenu : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		#region Fields (7) 

		/// <summary>
		/// Each class comes from a WPFormat...Ext property, falling back to the matching Class...
		/// property. bDraw sets them all before any mbAddEntry call reads them, and all recursive
		/// calls share them.
		/// </summary>
		private string msClass = "";
		private string msClassA = "";
		private string msClassLI = "";
		private string msClassLIAct = "";
		private string msClassASub = "";
		private string msClassLISub = "";
		private string msClassLIActSub = "";

		#endregion Fields 

		#region Methods (2) 

		// Public Methods (1) 

		public override bool bDraw(FastString osHTML)
		{
			FastRecordset oTBUEntries = null;
			string sGroupName = "";
			int lLinkPageID = 0;
			bool bCurrentAsLink = false;
			string sParentName = "";
			string sWhere = "";
			string sOrder = "";
			int lShowLevels = 0;
			
			if (! bReadProps()) return false;
			//General
			msClass = this.oProps.get_sProp("WPFormatExt", "");
			if (Extensions.bIsNullOrEmpty(msClass)) msClass = this.oProps.get_sProp("Class", "");
			msClassA = this.oProps.get_sProp("WPFormatAExt", "");
			if (Extensions.bIsNullOrEmpty(msClassA)) msClassA = this.oProps.get_sProp("ClassA", "");
			
			msClassLI = this.oProps.get_sProp("WPFormatLIExt", "");
			if(Extensions.bIsNullOrEmpty(msClassLI)) msClassLI = this.oProps.get_sProp("ClassLI", "");
			
			msClassASub = this.oProps.get_sProp("WPFormatASubExt", "");
			if (Extensions.bIsNullOrEmpty(msClassASub)) msClassASub = this.oProps.get_sProp("ClassASub", "");
			
			msClassLISub = this.oProps.get_sProp("WPFormatLISubExt", "");
			if(Extensions.bIsNullOrEmpty(msClassLISub)) msClassLISub = this.oProps.get_sProp("ClassLISub", "");
			
			msClassLIAct = this.oProps.get_sProp("WPFormatLIActExt", "");
			if(Extensions.bIsNullOrEmpty(msClassLIAct)) msClassLIAct = this.oProps.get_sProp("ClassLIAct", "");
			
			msClassLIActSub = this.oProps.get_sProp("WPFormatLIActSubExt", "");
			if(Extensions.bIsNullOrEmpty(msClassLIActSub)) msClassLIActSub = this.oProps.get_sProp("ClassLIActSub", "");
			
			// ShowLevels -1 skips the level rules, 0 suppresses all children, and values above 1
			// widen expansion as computed in mbAddEntry.
			lShowLevels = this.oProps.get_lProp("ShowLevels", 0);
			
			sGroupName = this.oProps.get_sProp("TextGroup", "");
			
			bool bCurrentGroupAsStartGroup = this.oProps.get_bProp("CurrentGroupAsStartGroup", false);
			lLinkPageID = this.oProps.get_lProp("LinkPageID", 0);
			
			bCurrentAsLink = this.oProps.get_bProp("CurrentAsLink", false);
			
			
			
			// CurrentGroupAsStartGroup overrides the TextGroup property with the current TextGroup
			// parameter.
			if(bCurrentGroupAsStartGroup) sGroupName = Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, "TextGroup");
			
			osHTML.bAppend("<ul ");
			osHTML.bAppend(" id=\"" + this.sElementName + "\"");
			if (Extensions.bIsNotNullOrEmpty(msClass)) osHTML.bAppend(" class=\"" + msClass + "\"");
			osHTML.bAppend(" style=\"list-style:none\" ");
			osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			
			
			sOrder = "";
			sWhere = "";
			
			//Parent-Zeug
			if (Extensions.bIsNullOrEmpty(sGroupName))
			{
				//Root
				sWhere = "(GroupTree like '____.' or GroupTree IS NULL)";
			}
			else
			{
				//Parent
				sParentName = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "GroupTree", "tdWPTextGroups", "GroupName=" + DataTools.gsStr2Sql(sGroupName));
				// The start group's children are its GroupTree plus one segment; for example, tree
				// '0001.' gives the pattern '0001.____.'. Without a start group, the roots are
				// groups with a one-segment tree or a NULL tree.
				sWhere = "GroupTree like " +  DataTools.gsStr2Sql(sParentName + "____.");
			}
			// Ordering by GroupTree lists siblings in the order of their segment values.
			sOrder = "GroupTree";
			
			oTBUEntries = DataMethods.gfrsGetFastRecordset(this.moPortalInfo.oClientInfo, "GroupName", "tdWPTextGroups", sWhere, "", sOrder);
			while (!(oTBUEntries.EOF))
			{
				// Top-level items pass bIsSub false, so they get the non-Sub classes.
				this.mbAddEntry(this.moPortalInfo.oClientInfo, osHTML, oTBUEntries[(int) 0].sValue, lLinkPageID, bCurrentAsLink, false, lShowLevels);
				oTBUEntries.MoveNext();
			}
			osHTML.bAppend("</ul>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			
			return true;		
		}
		// Private Methods (1) 

		private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, string sGroupName, int lPageID, bool bCurrentAsLink, bool bIsSub, int lShowLevels)
		{
			string sLinkText = "";
			string sLinkUrl = "";
			FastRecordset oChildRes = null;
			string sChildWhere = "";
			string sGroupTree = "";
			string sCurGroupTree = "";
			string sOrder = "";
			bool bIsActiveGroup = false;
			bool bCheckShowLevels = false;
			string sCurGroupName = "";
			
			// The current TextGroup is reread on every call. A group is active only when its name
			// equals it exactly.
			sCurGroupName = Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, "TextGroup");
			if (sCurGroupName == sGroupName) bIsActiveGroup = true;
			
			//Text: Holen
			sLinkText = DataMethods.gsGetDBValue(oClientInfo, "GroupDesc", "tdWPTextGroups", "GroupName=" + DataTools.gsStr2Sql(sGroupName));
			
			//URL
			if (lPageID != 0) sLinkUrl = Links.gsGetPageLink(this.moPortalInfo, lPageID, 0, false, string.Empty, 0, 0, 0, sGroupName);
			
			
			// The li class is chosen in the order active sub, active, sub, plain, each only if
			// configured. An active sub item without ClassLIActSub therefore falls back to
			// ClassLIAct.
			osHTML.bAppend("<li");
			if (bIsActiveGroup && bIsSub && Extensions.bIsNotNullOrEmpty(msClassLIActSub)) osHTML.bAppend(" class=\"" + msClassLIActSub + "\"");
			else if (bIsActiveGroup && Extensions.bIsNotNullOrEmpty(msClassLIAct)) osHTML.bAppend(" class=\"" + msClassLIAct + "\"");
			else if (bIsSub && Extensions.bIsNotNullOrEmpty(msClassLISub)) osHTML.bAppend(" class=\"" + msClassLISub + "\"");
			else if (Extensions.bIsNotNullOrEmpty(msClassLI)) osHTML.bAppend(" class=\"" + msClassLI + "\"");
			osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			
			//Link or only text
			if (bIsActiveGroup && !bCurrentAsLink)
			{
				// The active group is written as plain text unless CurrentAsLink is set.
				osHTML.bAppend(sLinkText);
			}
			else
			{
				osHTML.bAppend("<a ");
				// The anchor id is built from the link page ID, not the group, so anchors pointing
				// to the same page share it.
				osHTML.bAppend(" id=\"" + this.sElementName + "_A" + lPageID.ToString() + "\"");
				if (bIsSub && Extensions.bIsNotNullOrEmpty(msClassASub)) osHTML.bAppend(" class=\"" + msClassASub + "\"");
				else if (Extensions.bIsNotNullOrEmpty(msClassA)) osHTML.bAppend(" class=\"" + msClassA + "\"");
				// With LinkPageID 0 no URL is built and the anchor has no href.
				if (Extensions.bIsNotNullOrEmpty(sLinkUrl)) osHTML.bAppend(" href=\"" + sLinkUrl + "\"");
				osHTML.bAppend(">");
				osHTML.bAppend(sLinkText);
				osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			}
			
			//Check if we need to go deeper and show children too
			sChildWhere = "";
			sGroupTree = "";
			sCurGroupTree = "";


			// The trees of this group and of the current group decide whether this group expands.
			sGroupTree = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "GroupTree", "tdWPTextGroups", "GroupName=" + DataTools.gsStr2Sql(sGroupName));
			if (Extensions.bIsNotNullOrEmpty(sCurGroupName))
			{
				sCurGroupTree = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "GroupTree", "tdWPTextGroups", "GroupName=" + DataTools.gsStr2Sql(sCurGroupName));
			}

			// Expansion starts true for the active group or one of its ancestors, found by a
			// prefix match. For example, tree '0001.' is a prefix of the current '0001.0003.', so
			// group 0001 expands.
			if (bIsActiveGroup) bCheckShowLevels = true;
			else if (Extensions.bIsNotNullOrEmpty(sGroupTree) && sGroupTree == StringFunctions.Left(sCurGroupTree, StringFunctions.Len(sGroupTree))) bCheckShowLevels = true;
			
			// ShowLevels -1 and 1 leave that result unchanged.
			if (!(lShowLevels == -1))
			{
				// ShowLevels 0 turns expansion off. Above 1, a group also expands when its tree is
				// at most ShowLevels-1 segments longer than the current one. For example,
				// ShowLevels 3 allows 10 characters; with current '0001.' (5), group '0002.0001.'
				// (10) differs by 5 and expands.
				if (lShowLevels == 0) bCheckShowLevels = false;
				else if (!bCheckShowLevels && lShowLevels > 1 && !string.IsNullOrEmpty(sCurGroupTree) && !string.IsNullOrEmpty(sGroupTree))
				{
					//go deeper if showlevels are configured
					if (sGroupTree.Length - sCurGroupTree.Length <= 5 * (lShowLevels - 1)) bCheckShowLevels = true;
				}
			}
			
			if (bCheckShowLevels)
			{
				//Level+1
				sChildWhere = "GroupTree like " + DataTools.gsStr2Sql(sGroupTree + "____.");
				
				sOrder = "GroupTree";
				
				// Children extend this group's tree by one segment and are rendered recursively
				// with bIsSub true. They sit in a nested ul that reuses the element id and main
				// class, and that ul is only written when children exist.
				oChildRes = DataMethods.gfrsGetFastRecordset(this.moPortalInfo.oClientInfo, "GroupName", "tdWPTextGroups", sChildWhere, "", sOrder);
				if (!(oChildRes.EOF))
				{
					//Starting new List
					osHTML.bAppend("<ul ");
					osHTML.bAppend(" id=\"" + this.sElementName + "\"");
					if (Extensions.bIsNotNullOrEmpty(msClass)) osHTML.bAppend(" class=\"" + msClass + "\"");
					osHTML.bAppend(" style=\"list-style:none\" ");
					osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
					
					while (!(oChildRes.EOF))
					{
						this.mbAddEntry(this.moPortalInfo.oClientInfo, osHTML, oChildRes[(int) 0].sValue, lPageID, bCurrentAsLink, true, lShowLevels);
						
						oChildRes.MoveNext();
					}
					osHTML.bAppend("</ul>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
				}
			}
			
			// The li closes after any nested list, so children sit inside their parent's item.
			osHTML.bAppend("</li>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			
			return true;
		}
		#endregion Methods 
	}
}
