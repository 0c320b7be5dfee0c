/*
 * Generates JavaScript source text for a client-side context menu from two parallel
 * semicolon-separated lists: item keys in sData and captions in sDesc. The caller sets the public
 * fields first, or calls gbReadEntityMethods to fill them for an entity, then calls
 * gsWriteContextMenu. That method cleans the menu name and hands off to msWriteContextMenu. For
 * Internet Explorer clients with UI version 54 or lower, msWriteContextMenu emits a function that
 * opens a window.createPopup popup. All other clients get msWriteContextMenuOld, which builds a
 * div in the page DOM instead. Either way the emitted function is mOpenContextMenu plus the menu
 * name and takes sUserData.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
namespace dorrador.FrontendSystem.AspTools
{
	public class AspContextMenu
	{
		/// <summary>
		/// Becomes part of JavaScript identifiers and the DOM id, so gsWriteContextMenu replaces
		/// spaces, dots and backslashes with underscores; calling msWriteContextMenu directly skips
		/// that step.
		/// </summary>
		public string sMenuName;
		/// <summary>
		/// Item keys, matched to sDesc by position after splitting on ";"; an empty caption at a
		/// position still consumes that position's key.
		/// </summary>
		public string sData;
		public string sDesc;
		/// <summary>
		/// Set by gbReadEntityMethods; routes clicks to gOpenEntityMethod or gEntityContextSearch
		/// when no higher-priority handler option is set.
		/// </summary>
		public bool bEntityCommand;
		public string sEntityName;
		/// <summary>
		/// Menu width in pixels; bAdjustWidth may widen it from the longest caption.
		/// </summary>
		public int lWidth;
		/// <summary>
		/// When non-empty and neither default-function flag is set, every item calls this function
		/// with the menu name, the item key and sUserData.
		/// </summary>
		public string sEventFunction;
		public bool bDefaultFunction;
		public bool bDefaultFunction2;
		/// <summary>
		/// Only tested for being non-empty, which switches the popup variant to positioning below
		/// the clicked element.
		/// </summary>
		public string sParentElement;
		/// <summary>
		/// When true, the function header is left out (and, in the popup variant, the popup
		/// variable declaration), so only the braced body is emitted.
		/// </summary>
		public bool bWriteOnlyInnerCode;
		public AspContextMenu() : base()
		{
			lWidth = 140;
		}

		/// <summary>
		/// Returns "" or a function with an empty body in the cases the writers check for;
		/// otherwise returns the full script text.
		/// </summary>
		public string gsWriteContextMenu(ClientInfo oClientInfo)
		{
			sMenuName = StringFunctions.Replace(sMenuName, " ", "_");
			sMenuName = StringFunctions.Replace(sMenuName, ".", "_");
			sMenuName = StringFunctions.Replace(sMenuName, @"\", "_");
			return msWriteContextMenu(oClientInfo);
		}


		/// <summary>
		/// Clears both lists before the AspCombo call fills them by ref. It also sets up entity
		/// routing for later writes. The result of the AspCombo call is passed straight through.
		/// </summary>
		public bool gbReadEntityMethods(ClientInfo oClientInfo, string sEntity, bool bSearch = false, bool bEdit = true, bool bMethods = true)
		{
			sDesc = "";
			sData = "";
			bEntityCommand = true;
			sEntityName = sEntity;
			bool result = AspCombo.gbGetEntityContextMenuData(oClientInfo, sEntity, bSearch, bEdit, false, bMethods, ref sData, ref sDesc, false);
			// Runs after the fill so the width fits the new captions.
			bAdjustWidth(0);
			return result;
		}

		/// <summary>
		/// Widens only when the longest caption exceeds 20 characters, at 7 pixels per character.
		/// Example: a 25-character caption with lAddWidth 0 gives 175; captions of 20 characters or
		/// fewer keep the current width. Always returns true.
		/// </summary>
		public bool bAdjustWidth(int lAddWidth)
		{
			int i, j;
			int lMaxLen = 0;
			string[] asDesc;
			asDesc = StringFunctions.Split(sDesc, ";");
			int My_2_UBound = BasicFunctions.UBound(asDesc);
			for (i = 0; i <= My_2_UBound; i++)
			{
				j = StringFunctions.Len(asDesc[i]);
				if (j > lMaxLen)
				{
					lMaxLen = j;
				}
			}
			if (lMaxLen > 20)
			{
				lWidth = lMaxLen * 7 + lAddWidth;
			}
			return true;
		}

		/// <summary>
		/// The quotes are written as \' because these attributes end up inside a single-quoted
		/// JavaScript string literal. Keydown is forwarded to the opening page through parent.
		/// </summary>
		private static string msContextMenuEvents()
		{
			string functionReturnValue = "";
			functionReturnValue += " onmouseover=\"this.className=\\'clsContextMenuItemHover\\';this.focus();\"  ";
			functionReturnValue += " onmouseout=\"this.className=\\'clsContextMenuItem\\';this.blur();\" ";
			functionReturnValue += " onfocus=\"this.className=\\'clsContextMenuItemHover\\';\"  ";
			functionReturnValue += " onblur=\"this.className=\\'clsContextMenuItem\\';\" ";
			functionReturnValue += " onkeydown=\"parent.gOnContextMenuPopupKeyDown(event)\" ";
			return functionReturnValue;
		}

		public string msWriteContextMenu(ClientInfo oClientInfo)
		{
			FastString sb = new FastString();
			string[] asData;
			string[] asDesc;
			int i;
			string sFunctionName;
			int lHeight;
			bool bFirstEntry = false;
			string MenuNameOnly = sMenuName;
			string sHotData = "";
			string mySuffix = "";
			bool bNormal = true;
			int lPaddingLeft = 24;
			asData = StringFunctions.Split(sData, ";");
			asDesc = StringFunctions.Split(sDesc, ";");
			// Non-IE clients, and IE clients with UI version above 54, take the DOM-based writer
			// instead.
			if (!dorrador.Sys.Main.Tools.gbIsIEAny(oClientInfo) || dorrador.Sys.Main.Tools.glGetUIVersion(oClientInfo) > 54)
			{
				return msWriteContextMenuOld(oClientInfo);
			}
			// For names starting with mnuEntEmp, handler names use mnu plus the part of the name
			// from the tenth character on.
			if (Operators.CompareString(StringFunctions.Left(sMenuName, 9), "mnuEntEmp", false) == 0)
			{
				MenuNameOnly = "mnu" + StringFunctions.Mid(sMenuName, 10);
			}
			if (!bWriteOnlyInnerCode)
			{
				// Declared at page scope so item handlers running inside the popup can reach it as
				// parent.oPopup… to hide it.
				sb.bAppend("var oPopup" + sMenuName + ";" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
				sb.bAppend("function mOpenContextMenu" + sMenuName + "(sUserData)" + StringFunctions.vbCrLf());
			}
			sb.bAppend("{" + StringFunctions.vbCrLf());
			// With no captions, an empty function body is emitted and no popup is created.
			if (BasicFunctions.UBound(asDesc) < 0)
			{
				sb.bAppend("}" + StringFunctions.vbCrLf());
				return sb.sString;
			}
			sb.bAppend("    oPopup" + sMenuName + " = window.createPopup();" + StringFunctions.vbCrLf());
			sb.bAppend("    oPopup" + sMenuName + ".document.createStyleSheet('" + oClientInfo.sWebPageRoot + "/css/wfStyleDefault.css');" + StringFunctions.vbCrLf());
			sb.bAppend("    oPopup" + sMenuName + ".document.body.innerHTML = '' + " + StringFunctions.vbCrLf());
			// bNormal is set true above, so the mgrad3 background and a left padding of 8 are
			// used.
			if (bNormal)
			{
				sb.bAppend("        '<div class=\"clsContextMenu\" style=\"visibility:visible;background-Repeat: repeat-y;background-Image: url(" + oClientInfo.sWebPageRoot + "/images/mgrad3.png);}\" onContextMenu=\"return(false);\">' + " + StringFunctions.vbCrLf());
				lPaddingLeft = 8;
			}
			else
			{
				sb.bAppend("        '<div class=\"clsContextMenu\" style=\"visibility:visible;background-Repeat: repeat-y;background-Image: url(" + oClientInfo.sWebPageRoot + "/images/mgrad2.gif);}\" onContextMenu=\"return(false);\">' + " + StringFunctions.vbCrLf());
			}
			sb.bAppend("        '<table cellspacing=0 cellpadding=0 width=100% height=100%>' + " + StringFunctions.vbCrLf());
			// Height tally for show(): a base of 4, plus 16 per separator and 18 per item.
			// Example: three items and one separator give 4+54+16=74.
			lHeight = 4;
			int My_2_UBound1 = BasicFunctions.UBound(asDesc);
			for (i = 0; i <= My_2_UBound1; i++)
			{
				// Empty captions become separator rows.
				if (Operators.CompareString(asDesc[i], "", false) == 0)
				{
					sb.bAppend("        '<tr><td width=" + Conversions.ToString(lPaddingLeft) + "px></td><td><hr style=\"padding:3px;\"></td></tr>' + " + StringFunctions.vbCrLf());
					lHeight = lHeight + 16;
				}
				else
				{
					// If sData has fewer entries than sDesc, the exception is swallowed and
					// sHotData keeps the previous item's key, or "" for the first item.
					try
					{
						sHotData = asData[i];
					}
					catch (Exception exc)
					{
						ProjectData.SetProjectError(exc);
						ProjectData.ClearProjectError();
					}
					// Escaped because the caption is placed inside a single-quoted JavaScript
					// string.
					asDesc[i] = StringFunctions.Replace(asDesc[i], "'", "\\'");
					// Appended to every handler so a click also closes the popup.
					mySuffix = ";parent.oPopup" + sMenuName + ".hide()";
					// Handler choice follows this priority: default function, default function
					// with user data, event function, entity method, entity search, per-menu
					// handler. The ' + sUserData + ' pieces close the literal so the value is
					// concatenated when the menu opens.
					if (bDefaultFunction)
					{
						sFunctionName = "onClick=\"parent." + MenuNameOnly + "Click(\\'" + sHotData + "\\')" + mySuffix + "\" ";
					}
					else if (bDefaultFunction2)
					{
						sFunctionName = "onClick=\"parent." + MenuNameOnly + "Click(\\'" + sHotData + "\\',\\'' + sUserData  + '\\')" + mySuffix + "\" ";
					}
					else if (Operators.CompareString(sEventFunction, "", false) != 0)
					{
						sFunctionName = "onClick=\"parent." + sEventFunction + "(\\'" + sMenuName + "\\',\\'" + sHotData + "\\',\\'' + sUserData + '\\')" + mySuffix + "\" ";
					}
					else if (bEntityCommand && Operators.CompareString(StringFunctions.LCase(sHotData), "search", false) != 0)
					{
						sFunctionName = "onClick=\"parent.gOpenEntityMethod(\\'" + sEntityName + "\\',\\'" + sHotData + "\\',\\'' + sUserData + '\\')" + mySuffix + "\" ";
					}
					else if (bEntityCommand && Operators.CompareString(StringFunctions.LCase(sHotData), "search", false) == 0)
					{
						sFunctionName = "onClick=\"parent.gEntityContextSearch(\\'" + sMenuName + "\\',\\'' + sUserData + '\\')" + mySuffix + "\" ";
					}
					else
					{
						sFunctionName = "onClick=\"parent.mOnContextMenu" + MenuNameOnly + "(\\'" + sHotData + "\\',\\'' + sUserData + '\\')" + mySuffix + "\" ";
					}
					sb.bAppend("    '<tr><td width=" + Conversions.ToString(lPaddingLeft) + "px></td><td>' + " + StringFunctions.vbCrLf());
					// Inner width leaves room for the padding cell. With the default 140 and
					// padding 8, the width is 126.
					sb.bAppend("        '<INPUT   style=\"padding-left:3px;width=" + Conversions.ToString(lWidth - 6 - lPaddingLeft) + "\" readonly ");
					// The first item gets id lblFirst and the hover class so it can be focused
					// after show(). Later items get ids built from their keys.
					if (bFirstEntry == false)
					{
						sb.bAppend(" id=\"lblFirst\" ");
						sb.bAppend(" class=\"clsContextMenuItemHover\" ");
						bFirstEntry = true;
					}
					else
					{
						sb.bAppend(" id=\"lblContextMenuItem" + sHotData + "\" ");
						sb.bAppend(" class=\"clsContextMenuItem\" ");
					}
					// Translation runs on the quote-escaped caption.
					sb.bAppend(msContextMenuEvents() + sFunctionName + " Value=\"" + Dictionary.gsTranslate(oClientInfo, asDesc[i]) + "\"><BR>' +  " + StringFunctions.vbCrLf());
					sb.bAppend("    '</td></tr>' + " + StringFunctions.vbCrLf());
					lHeight = lHeight + 18;
				}
			}
			sb.bAppend("        '</table>' + " + StringFunctions.vbCrLf());
			sb.bAppend("        '</div>'; " + StringFunctions.vbCrLf());
			// Relies on the global event object of the triggering click.
			sb.bAppend("var oParent = event.srcElement; " + StringFunctions.vbCrLf());
			// With a parent element, the popup is placed at (0, clientHeight) relative to the
			// source element. Otherwise it opens at the mouse offset. Clicks on SPAN, NOBR or B
			// elements switch to screen coordinates and drop the parent.
			if (Operators.CompareString(sParentElement, "", false) != 0)
			{
				sb.bAppend("var lLeft = 0;" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
				sb.bAppend("var lTop = event.srcElement.clientHeight;" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
			}
			else
			{
				sb.bAppend("var lLeft = event.offsetX;" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
				sb.bAppend("var lTop = event.offsetY;" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
				sb.bAppend("if (oParent.tagName == 'SPAN' || oParent.tagName == 'NOBR' || oParent.tagName == 'B') " + StringFunctions.vbCrLf());
				sb.bAppend("{ " + StringFunctions.vbCrLf());
				sb.bAppend("    lLeft = event.screenX; " + StringFunctions.vbCrLf());
				sb.bAppend("    lTop = event.screenY" + StringFunctions.vbCrLf());
				sb.bAppend("    oParent = null;" + StringFunctions.vbCrLf());
				sb.bAppend("} " + StringFunctions.vbCrLf());
			}
			sb.bAppend("try {" + StringFunctions.vbCrLf());
			// prüft, ob das Popup nicht außerhalb des Bildschirms heraus gezeichnet wird
			sb.bAppend(" var lScreenWidth = screen.availWidth * screen.deviceXDPI/screen.logicalXDPI; " + StringFunctions.vbCrLf());
			sb.bAppend(" var lScreenHeight = screen.availHeight * screen.deviceYDPI/screen.logicalYDPI; " + StringFunctions.vbCrLf());
			// is too wide?
			sb.bAppend("if (((event.screenX + " + Conversions.ToString(lWidth) + ") > lScreenWidth ) && (event.screenX < lScreenWidth))" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf()); // space enough on screeen, but maybe window.top-value has to changed
			sb.bAppend("   lLeft = lLeft - (event.screenX + " + Conversions.ToString(lWidth) + ") + lScreenWidth;" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf()); // move it to the left for the missing distance to the right border.
			// is too high?
			sb.bAppend("if ((event.screenY + " + Conversions.ToString(lHeight) + ") > lScreenHeight)" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf()); // is out of the screen?
			sb.bAppend("   lTop = lTop - (event.screenY + " + Conversions.ToString(lHeight) + ") + lScreenHeight;" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
			sb.bAppend("} catch(e) {}" + StringFunctions.vbCrLf());
			sb.bAppend("try {" + StringFunctions.vbCrLf());
			// Optional page hook for adjusting the popup; the try keeps a missing hook from
			// stopping the menu.
			sb.bAppend(" mOnFrontEndEventPopupMenu(oPopup" + sMenuName + ");" + StringFunctions.vbCrLf());
			sb.bAppend("} catch(e) {}" + StringFunctions.vbCrLf());
			sb.bAppend("    oPopup" + sMenuName + ".show(lLeft, lTop," + Conversions.ToString(lWidth) + "," + Conversions.ToString(lHeight) + ",oParent); " + StringFunctions.vbCrLf());
			// Set only when at least one non-separator item was written.
			if (bFirstEntry == true)
			{
				sb.bAppend("    oPopup" + sMenuName + ".document.all.lblFirst.focus(); " + StringFunctions.vbCrLf());
			}
			sb.bAppend("}" + StringFunctions.vbCrLf());
			return sb.sString;
		}

		/// <summary>
		/// Emits nothing in developer design mode or when the menu name is empty. Otherwise it
		/// builds the menu as a div appended to the page body.
		/// </summary>
		private string msWriteContextMenuOld(ClientInfo oClientInfo)
		{
			string MenuNameOnly = sMenuName;
			FastString sb = new FastString();
			string[] asData;
			string[] asDesc;
			int i;
			string sItemDesc;
			string sFunctionName;
			string sHotData = "";
			string mySuffix = "";
			if (Operators.CompareString(oClientInfo.oSessionCache.gsGetValue("Developer", "DesignMode", "Active", ""), "True", false) == 0)
			{
				return "";
			}
			asData = StringFunctions.Split(sData, ";");
			asDesc = StringFunctions.Split(sDesc, ";");
			if (Operators.CompareString(StringFunctions.Left(sMenuName, 9), "mnuEntEmp", false) == 0)
			{
				MenuNameOnly = "mnu" + StringFunctions.Mid(sMenuName, 10);
			}
			if (Operators.CompareString(sMenuName, "", false) == 0)
			{
				return "";
			}
			if (!bWriteOnlyInnerCode)
			{
				sb.bAppend("function mOpenContextMenu" + sMenuName + "(sUserData)" + StringFunctions.vbCrLf());
			}
			sb.bAppend("{" + StringFunctions.vbCrLf());
			if (BasicFunctions.UBound(asDesc) < 0)
			{
				sb.bAppend("}" + StringFunctions.vbCrLf());
				return sb.sString;
			}
			// An existing div with this id is reused unless it was built for different sUserData,
			// in which case it is removed and rebuilt.
			sb.bAppend(" var oDiv = document.getElementById('" + sMenuName + "');" + StringFunctions.vbCrLf());
			sb.bAppend(" if (oDiv) " + StringFunctions.vbCrLf());
			sb.bAppend(" { " + StringFunctions.vbCrLf());
			sb.bAppend("     if (sUserData!=oDiv.getAttribute('wfUserData'))" + StringFunctions.vbCrLf());
			sb.bAppend("     { " + StringFunctions.vbCrLf());
			sb.bAppend("        document.body.removeChild(oDiv); " + StringFunctions.vbCrLf());
			sb.bAppend("        oDiv=null; " + StringFunctions.vbCrLf());
			sb.bAppend("     } " + StringFunctions.vbCrLf());
			sb.bAppend(" } " + StringFunctions.vbCrLf());
			sb.bAppend(" if (!oDiv) " + StringFunctions.vbCrLf());
			sb.bAppend(" { " + StringFunctions.vbCrLf());
			sb.bAppend("   oDiv = document.createElement('div'); " + StringFunctions.vbCrLf());
			sb.bAppend("   oDiv.className = 'clsContextMenu'; " + StringFunctions.vbCrLf());
			sb.bAppend("   oDiv.id = '" + sMenuName + "'; " + StringFunctions.vbCrLf());
			sb.bAppend("   oDiv.name = '" + sMenuName + "'; " + StringFunctions.vbCrLf());
			sb.bAppend("   oDiv.style.width = '" + Conversions.ToString(lWidth) + "'; " + StringFunctions.vbCrLf());
			sb.bAppend("   oDiv.setAttribute('wfUserData',sUserData); " + StringFunctions.vbCrLf());
			sb.bAppend("   document.body.appendChild(oDiv); " + StringFunctions.vbCrLf());
			int My_2_UBound = BasicFunctions.UBound(asDesc);
			for (i = 0; i <= My_2_UBound; i++)
			{
				if (Operators.CompareString(asDesc[i], "", false) == 0)
				{
					sb.bAppend("   oElem = document.createElement('hr'); " + StringFunctions.vbCrLf());
					sb.bAppend("   oElem.style.padding = '0px'; " + StringFunctions.vbCrLf());
					sb.bAppend("   oDiv.appendChild(oElem); " + StringFunctions.vbCrLf());
				}
				else
				{
					// Looked up here and inserted into innerHTML below.
					sItemDesc = Dictionary.gsTranslate(oClientInfo, asDesc[i]);
					try
					{
						sHotData = asData[i];
					}
					catch (Exception exc)
					{
						ProjectData.SetProjectError(exc);
						ProjectData.ClearProjectError();
					}
					// Same handler priority as the popup variant, but calls go directly to page
					// functions. mySuffix stays empty, so nothing is hidden on click.
					if (bDefaultFunction)
					{
						sFunctionName = MenuNameOnly + "Click('" + sHotData + "')" + mySuffix;
					}
					else if (bDefaultFunction2)
					{
						sFunctionName = MenuNameOnly + "Click('" + sHotData + "', sUserData)" + mySuffix;
					}
					else if (Operators.CompareString(sEventFunction, "", false) != 0)
					{
						sFunctionName = sEventFunction + "('" + sMenuName + "','" + sHotData + "', sUserData )" + mySuffix;
					}
					else if (bEntityCommand && Operators.CompareString(StringFunctions.LCase(sHotData), "search", false) != 0)
					{
						sFunctionName = "gOpenEntityMethod('" + sEntityName + "','" + sHotData + "', sUserData )" + mySuffix;
					}
					else if (bEntityCommand && Operators.CompareString(StringFunctions.LCase(sHotData), "search", false) == 0)
					{
						sFunctionName = "gEntityContextSearch('" + sMenuName + "', sUserData )" + mySuffix;
					}
					else
					{
						sFunctionName = "mOnContextMenu" + MenuNameOnly + "('" + sHotData + "', sUserData )" + mySuffix;
					}
					sb.bAppend("   oElem = document.createElement('a'); " + StringFunctions.vbCrLf());
					sb.bAppend("   oElem.className = 'clsContextMenuItem'; " + StringFunctions.vbCrLf());
					// Example: the default width 140 gives 127px per item.
					sb.bAppend("   oElem.style.width = '" + Conversions.ToString(lWidth - 13) + "px'; " + StringFunctions.vbCrLf());
					sb.bAppend("   oElem.style.display = 'inline-block'; " + StringFunctions.vbCrLf());
					sb.bAppend("   oElem.innerHTML = '" + sItemDesc + "'; " + StringFunctions.vbCrLf());
					// The closure reads sUserData from the enclosing generated function's
					// parameter.
					sb.bAppend("   oElem.onclick=function () {" + sFunctionName + "}; " + StringFunctions.vbCrLf());
					sb.bAppend("   oDiv.appendChild(oElem); " + StringFunctions.vbCrLf());
					sb.bAppend("   oElem = document.createElement('br'); " + StringFunctions.vbCrLf());
					sb.bAppend("   oDiv.appendChild(oElem); " + StringFunctions.vbCrLf());
				}
			}
			// Closes the if (!oDiv) block, so a reused div skips rebuilding.
			sb.bAppend(" } " + StringFunctions.vbCrLf());
			// Called every time the menu opens, whether the div was rebuilt or reused, with the
			// menu name.
			sb.bAppend(" EntityButtonClick('" + sMenuName + "');");
			sb.bAppend("}" + StringFunctions.vbCrLf());
			return sb.sString;
		}
	}
}
