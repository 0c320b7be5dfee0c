/*
 * Builds the HTML for a tabbed dialog as strings that the caller concatenates in order:
 * gsWriteTabDialogHeader, then gsWriteTabPageHeader and gsWriteTabPageFooter for each page, then
 * gsWriteTabDialogFooter, which closes the tables the header leaves open. An optional dialog ID is
 * added as an "_ID" suffix to the element ids, so one dialog's tab cells and pages can be told
 * apart from another's. A UI version of 60 or higher changes the tab heights and padding, and
 * tablet mode drops the full-height sizing.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using static dorrador.Sys.Main.Tools;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.BasicFunctions;
namespace dorrador.FrontendSystem.AspDialog
{
	/// <summary>
	/// Die Klasse TabDialog steuert die Darstellung eines TabDialoges
	/// </summary>

	public class TabDialog
	{ //-->class definition

		/// <summary>
		/// schreibt die Überschrift/die Registerkarten des TabDialoges
		/// </summary>
		/// <param name="oClientInfo">Struktur mit Browser- und Benutzerinfo</param>
		/// <param name="bMargin">Mit oder ohne Abstand links/rechts vom Fenster</param>
		///<returns cref="String">HTML - Block X</returns>

		public static String gsWriteTabDialogHeader(ClientInfo oClientInfo, String sTabDesc)
		{
			// Default overload: the tab frame gets the 3px left and right padding.
			return gsWriteTabDialogHeader(oClientInfo, sTabDesc, true);
		}

		public static String gsWriteTabDialogHeader(ClientInfo oClientInfo, String sTabDesc, Boolean bMargin)
		{
			// An empty ID adds no suffix, and clicking a tab calls mTabClick(index) instead of
			// gTabDialogClick.
			return gsWriteTabDialogHeader(oClientInfo, sTabDesc, bMargin, "");
		}

		public static String gsWriteTabDialogHeader(ClientInfo oClientInfo, String sTabDesc, Boolean bMargin, String sTabDialogID)
		{
			FastString sSource = new FastString();
			long i;
			String[] sTab = new String[0];
			String sTabIDAdd = "";
			// The tab row is 22px high below UI version 60 and 32px from 60 up.
			int lUIVersion = glGetUIVersion(oClientInfo);
			int lTabHeight = 22;
			if (lUIVersion >= 60)
				lTabHeight = 32;

			if (Extensions.bIsNotNullOrEmpty(sTabDialogID))
				sTabIDAdd = "_" + sTabDialogID;

			// In tablet mode the frame has no height="100%", so it takes its height from its
			// content.
			if (oClientInfo.bTabletMode)
				sSource.bAppend("<TABLE id=tabFrame cellpadding=0 cellSpacing=0 width=\"100%\" ");
			else
				sSource.bAppend("<TABLE id=tabFrame cellpadding=0 cellSpacing=0 width=\"100%\" height=\"100%\" ");

			// Mit oder ohne Abstand links/rechts vom Fenster
			if (bMargin)
				sSource.bAppend(" style=\"padding-left:3;padding-right:3;width:100%\" ");

			// A 6px spacer row comes first, then the row that holds the tab strip.
			sSource.bAppend(">" + vbCrLf() + "<TR height=6><TD width=100% style=\"width:100%\"></TD></TR>" + vbCrLf() + "<TR height=" + lTabHeight.ToString() + "><TD width=100% style=\"width:100%; ");
			sSource.bAppend(" \" >" + vbCrLf());

			String sDivClass = "";
			// Only UI version 60 or higher gives the scrolling tab container the divTabDlg class.
			if (lUIVersion >= 60)
			{
				sDivClass = " class=\"divTabDlg\" ";
				lTabHeight = 32;
			}

			sSource.bAppend("<DIV id=\"divTabDlg" + sTabDialogID + "\" style=\"height:100%;overflow-x:auto\" " + sDivClass + " >");

			// Tablet mode fixes the tab row at 35px, whatever the UI version.
			if (oClientInfo.bTabletMode)
				sSource.bAppend("   <TABLE id=tabRegister cellpadding=0 cellSpacing=0 >" + vbCrLf() + "   <TR height=35>" + vbCrLf());
			else
				sSource.bAppend("   <TABLE id=tabRegister cellpadding=0 cellSpacing=0 >" + vbCrLf() + "   <TR height=" + lTabHeight.ToString() + ">" + vbCrLf());

			// Both entity forms become a plain apostrophe before the list is split.
			sTabDesc = Replace(sTabDesc, "&#180;", "'", true);
			sTabDesc = Replace(sTabDesc, "&#39;", "'", true);
			// Tabs are separated by ";", so "General;Address;Notes" gives three tabs with indices
			// 0 to 2, and UBound returns the last index.
			sTab = Split(sTabDesc, ";");
			for (i = 0; i <= UBound(sTab); i++)
			{
				String sOnClick = "mTabClick(" + Convert.ToString(i) + ")";
				String sTabACNT = "";
				if (Extensions.bIsNotNullOrEmpty(sTabDialogID))
				{
					sOnClick = "gTabDialogClick(\"" + sTabDialogID + "\"," + Convert.ToString(i) + ")";
					// With an ID, only the first tab gets the "Sel" classes (clsTabSel,
					// clsTabTextSel); without an ID no tab is marked here.
					if (i == 0)
					{
						sTabACNT = "Sel";
					}
				}

				// All tab cells share the same id and name, so only the index passed to the click
				// handler tells them apart; the anchor blurs itself and then calls the same
				// handler.
				sSource.bAppend("" +
                    "<TD class=clsTab" + sTabACNT + " id=tabPage" + sTabIDAdd + " name = tabPage" + sTabIDAdd + " onClick='" + sOnClick + "'>" + vbCrLf() + "<A class=clsTabText" + sTabACNT + vbCrLf() + " onclick='this.blur(); " + sOnClick + ";'>" + vbCrLf() + sTab[i] + "</A></TD>" + vbCrLf());
			}

			sSource.bAppend("" +
            "   </TR>" + vbCrLf() + "</TABLE>" + vbCrLf());

			sSource.bAppend("</DIV>");

			// Closes the tab strip row, draws a 2px line row and opens a content cell that stays
			// open until gsWriteTabDialogFooter.
			sSource.bAppend("" +
            "</TD></TR>" + vbCrLf() + "<TR height=\"*\"><TD width=100%>" + vbCrLf() + "   <TABLE id=tabRegisterLine cellpadding=0 cellSpacing=0 width=\"100%\" height=\"100%\">" + vbCrLf() + "   <TR height=2><TD class=clsTabLine><TD></TR>" + vbCrLf() + "   <TR height=\"100%\" valign=\"top\"><TD width=\"100%\" style=\"padding-left:0px\">" + vbCrLf());
			return sSource.sString;
		} // end of mdlTabDialog.gsWriteTabDialogHeader


		public static String gsWriteTabPageHeader(ClientInfo oClientInfo)
		{
			return gsWriteTabPageHeader(oClientInfo, "");
		}

		public static String gsWriteTabPageHeader(ClientInfo oClientInfo, String sTabDialogID)
		{
			return gsWriteTabPageHeader(oClientInfo, sTabDialogID, false);
		}

		public static String gsWriteTabPageHeader(ClientInfo oClientInfo, String sTabDialogID, Boolean bActive)
		{
			return gsWriteTabPageHeader(oClientInfo, sTabDialogID, bActive, false);
		}

		public static String gsWriteTabPageHeader(ClientInfo oClientInfo, String sTabDialogID, Boolean bActive, Boolean bNoMargins)
		{

			return gsWriteTabPageHeader(oClientInfo, sTabDialogID, bActive, bNoMargins, 0, 0);

		}

		public static String gsWriteTabPageHeader(ClientInfo oClientInfo, String sTabDialogID, Boolean bActive, Boolean bNoMargins, int lPaddingLeft, int lPaddingRight)
		{
			// This is the same "_ID" suffix as in the dialog header, so the page ids become
			// tabPageContent_ID.
			if (Extensions.bIsNotNullOrEmpty(sTabDialogID))
				sTabDialogID = "_" + sTabDialogID;

			String sSource = "<TABLE id=\"tabPageContent" + sTabDialogID + "\" name=\"tabPageContent" + sTabDialogID + "\" ";
			// An active page gets an explicit display:block only when gbIsIEAny is true; any
			// inactive page is hidden with display:none.
			if (bActive)
			{
				if (gbIsIEAny(oClientInfo))
					sSource = sSource + " style=\"display:block\" ";
			}
			else
				sSource = sSource + " style=\"display:none\" ";

			String sheight = "";
			string spaddingRight = "";
			if (oClientInfo.bTabletMode)
				sheight = "";
			else
				sheight = "height=\"100%\"";

			// Right padding is written only when it is non-zero, while left padding is always
			// written.
			if (lPaddingRight != 0)
				spaddingRight = spaddingRight + "padding-right:" + Convert.ToString(lPaddingRight) + "px;";

			// With bNoMargins the cell padding and spacing are 0 and the left padding is used as
			// given.
			if (bNoMargins)
				sSource = sSource + " class=\"borderTable\" cellpadding=0 cellspacing=0 width=\"100%\" " + sheight + " >" + vbCrLf() + "<TR " + sheight + " valign=\"top\">" + vbCrLf() + "   <TD id=\"PageContainer\" class=\"borderField\" width=\"100%\" style=\"padding-left:" + Convert.ToString(lPaddingLeft) + "px;" + spaddingRight + " \">" + vbCrLf();

			else
			{
				// A left padding of 0 becomes 2px below UI version 60; from 60 up it stays 0.
				if (lPaddingLeft == 0)
				{
					if (glGetUIVersion(oClientInfo) < 60)
						lPaddingLeft = 2;
				}

				sSource = sSource + " class=\"borderTable\" cellpadding=2 width=\"100%\" " + sheight + " >" + vbCrLf() + "<TR " + sheight + "  valign=\"top\">" + vbCrLf() + "   <TD id=\"PageContainer\" class=\"borderField\" width=\"100%\" style=\"padding-left:" + Convert.ToString(lPaddingLeft) + "px;" + spaddingRight + " \">" + vbCrLf();
			}
			return sSource;
		}

		public static String gsWriteTabPageFooter(ClientInfo oClientInfo)
		{
			// Closes the cell, row and table opened by gsWriteTabPageHeader.
			String sSource = "   </TD></TR>" + vbCrLf() + "</TABLE>" + vbCrLf();
			return sSource;
		}


		public static String gsWriteTabDialogFooter(ClientInfo oClientInfo)
		{
			// Closes, in order, the content cell and row, the tabRegisterLine table, and the outer
			// cell, row and tabFrame table opened by gsWriteTabDialogHeader.
			String sSource = "    </TD></TR>" + vbCrLf() +
			"</TABLE>" + vbCrLf() +
			"</TD></TR>" + vbCrLf() +
			"</TABLE>" + vbCrLf();
			return sSource;
		}
	}
}
