/*
 * Renders a rich-text editor as one HTML string. The output holds an outer DIV with a toolbar
 * built from an XML template, an editing surface (a contentEditable DIV or an iframe), two
 * optional side clipboards, and hidden inputs that client-side script reads. A caller constructs
 * it with a ClientInfo and an element ID, sets its properties, then calls sGetHTML. The template
 * is loaded lazily on the first template lookup and cached in moTemplateXML. The toolbar rows,
 * read-only flag, animation flag, frame style and initial text all come from that cached template.
 * Each toolbar cell becomes markup through a dispatcher keyed on the field's TYPE, and some cell
 * types query database tables for placeholder and font lists.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using static dorrador.Sys.Main.Tools;
using static dorrador.Sys.Main.Dictionary;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Data.DataMethods;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using PublicEnums = dorrador.Sys.Data.PublicEnums;



namespace dorrador.FrontendSystem.AspTools
{
/// <summary>
/// Holds rendering options as fields behind properties; nothing reaches the page until sGetHTML
/// builds the markup, so options only take effect when set before that call.
/// </summary>
public class ASPTextEdit
{
	
	/// <summary>
	/// Pixel fallbacks used only when sWidth/sHeight are empty; sGetHTML then writes them into
	/// msWidth/msHeight, e.g. 500 becomes "500px".
	/// </summary>
	private int mlWidth = 500;
	private int mlHeight = 300;
	private string msWidth = "";
	private string msHeight = "";
	private string msCustomFrameStyle = "";
	/// <summary>
	/// Put first in the outer DIV's style attribute, ahead of the computed width and height rules.
	/// </summary>
	private string msCustomDivStyle = "background-Color:white;font-family:Times;";
	/// <summary>
	/// Added to the editing DIV's style only when the template enables Animations.
	/// </summary>
	private string msCustomTextEditDivStyle = "font-family:Times;";
	/// <summary>
	/// Inserted verbatim among the outer layout table's attributes, so it must be complete
	/// attribute text such as a class= pair, not a CSS declaration.
	/// </summary>
	private string msCustomTableStyle = "class=\"dialogTable\"";
	/// <summary>
	/// When non-empty, replaces the whole default button attribute text (border style plus mouse
	/// handlers) on toolbar buttons and the clipboard close buttons.
	/// </summary>
	private string msCustomButtonStyle = "";
	/// <summary>
	/// Inserted verbatim among the toolbar table's attributes.
	/// </summary>
	private string msCustomButtonTableStyle = "class=\"dialogTable\"";
	/// <summary>
	/// Together with the template FrameStyle decides between custom and default styling of the
	/// editing surface; it is also serialised into the hidden parameter field.
	/// </summary>
	private string msCustomStyleIframe = "";
	/// <summary>
	/// Selects the template: "DEFAULT" in any case, or an empty name, loads the default template
	/// file; any other name, including this initial "ALL", is looked up in tsTextEditorTemplates.
	/// </summary>
	private string msTemplateName = "ALL";
	/// <summary>
	/// For non-default templates mbLoadTemplateXML overwrites this with the database column, so a
	/// value assigned through sTemplateXML before rendering is replaced by that lookup.
	/// </summary>
	private string msTemplateXML = "";
	/// <summary>
	/// Parsed template cache; null until the first template lookup calls mbLoadTemplateXML.
	/// </summary>
	private XmlDocument moTemplateXML;
	/// <summary>
	/// Combined with the template's DisableClipboards flag; either one being set suppresses the
	/// clipboard column.
	/// </summary>
	private bool mbNoClipboards = false;
	
	/// <summary>
	/// Initial editor content; a non-empty value also adds the content-init call for the iframe
	/// variant and sets txtUserDefaultText to -1.
	/// </summary>
	private string msHTMLText = "";
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sHTMLText {
		get { return msHTMLText; }
		// Each assignment creates a fresh GUID and stores the content in the client value store
		// under sID + "_" + GUID. For example, sID "txtBody" with text "Hello" stores
		// "<DIV>Hello</DIV>" under "txtBody_<guid>". The GUID is passed to the client init calls,
		// so the text must be set before sGetHTML, and a reassignment leaves earlier keys
		// unreferenced by this instance.
		set {
			msHTMLText = value;
			msGUID = System.Guid.NewGuid().ToString();
			// Content whose first five characters contain "<DIV" is stored as given; anything else
			// is wrapped in one DIV element.
			if (InStr(1, StringFunctions.Left(msHTMLText, 5), "<DIV", false) > 0)
			{
				ClientValues.gbSetClientValue(moClientInfo, sID + "_" + msGUID, msHTMLText);
			}
			else
			{
				ClientValues.gbSetClientValue(moClientInfo, sID + "_" + msGUID, "<DIV>" + msHTMLText + "</DIV>");
			}
		}
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public bool bNoClipboards {
		get { return mbNoClipboards; }
		set { mbNoClipboards = value; }
	}
	
	/// <summary>
	/// Empty until sHTMLText is first assigned; rendered into the client initialisation calls.
	/// </summary>
	private string msGUID = "";
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sGUID {
		get { return msGUID; }
	}
	
	/// <summary>
	/// True renders the editing surface and clipboards as contentEditable DIVs initialised by a
	/// delayed script; false renders iframes initialised from their onload handlers.
	/// </summary>
	private bool mbUseDivControl = true;
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public bool bUseDivControl {
		get { return mbUseDivControl; }
		set { mbUseDivControl = value; }
	}
	
	/// <summary>
	/// ORed with the template's ReadOnly flag: either one hides the toolbar and, in the iframe
	/// variant, appends the mSetReadOnly call; in the DIV variant the flag is also passed
	/// numerically to mInitTextEditCtl.
	/// </summary>
	private bool mbIsReadOnly = false;
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public bool bIsReadOnly {
		get { return mbIsReadOnly; }
		set { mbIsReadOnly = value; }
	}
	
	/// <summary>
	/// Rendered as -1 or 0 into the hidden txtSetNoFocus input and not consulted elsewhere on the
	/// server.
	/// </summary>
	private bool mbSetNoFocus = false;
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public bool bSetNoFocus {
		get { return mbSetNoFocus; }
		set { mbSetNoFocus = value; }
	}
	
	/// <summary>
	/// CSS width text for the outer DIV, e.g. "100%"; when empty, sGetHTML fills it from lWidth in
	/// pixels and keeps that value.
	/// </summary>
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sWidth {
		get { return msWidth; }
		set { msWidth = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sHeight {
		get { return msHeight; }
		set { msHeight = value; }
	}
	
	/// <summary>
	/// Pixel width fallback; once sGetHTML has filled sWidth from it, later changes here no longer
	/// affect the DIV size, though the parameter string still uses this number.
	/// </summary>
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public int lWidth {
		get { return mlWidth; }
		set { mlWidth = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public int lHeight {
		get { return mlHeight; }
		set { mlHeight = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sTemplateName {
		get { return msTemplateName; }
		set { msTemplateName = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sTemplateXML {
		get { return msTemplateXML; }
		set { msTemplateXML = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sCustomFrameStyle {
		get { return msCustomFrameStyle; }
		set { msCustomFrameStyle = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sCustomTableStyle {
		get { return msCustomTableStyle; }
		set { msCustomTableStyle = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sCustomButtonStyle {
		get { return msCustomButtonStyle; }
		set { msCustomButtonStyle = value; }
	}
	
	[Bindable(true), System.ComponentModel.Category("Appearance")]
	public string sCustomButtonTableStyle {
		get { return msCustomButtonTableStyle; }
		set { msCustomButtonTableStyle = value; }
	}
	
	/// <summary>
	/// Suffix for every generated element id and first argument of every client script call; fixed
	/// at construction.
	/// </summary>
	public string sID {
		get { return msID; }
	}
	private string msID = "";
	
	private ClientInfo moClientInfo;
	/// <summary>
	/// Both arguments are needed before anything else runs: the ClientInfo serves client values,
	/// paths, translation and data access, so even the sHTMLText setter depends on it being set
	/// here.
	/// </summary>
	public ASPTextEdit(ClientInfo oClientInfo, string sID)
	{
		msID = sID;
		moClientInfo = oClientInfo;
	}
	
	
	/// <summary>
	/// Builds the markup in one pass: script includes, outer DIV, layout table with the toolbar
	/// row, then the editing row with the optional clipboard column, the parameter field, and
	/// finally hidden state inputs after the outer DIV closes. As side effects it may fill
	/// msWidth/msHeight and loads the template on first use.
	/// </summary>
	public string sGetHTML()
	{
		FastString moSBuilder = new FastString();
		// Browser detection decides whether the clipboard column is visible; msGetObjectHTML
		// repeats it to decide whether the Save button is emitted.
		bool IsIE = gbIsIE(moClientInfo);
		string sID_Script;
		
		// alle Javascript- Events erhalten einen Ausgabe-
		// paramater <sID>,um den mehrmaligen Einsatz von ID's zu ermöglichen
		
		
		sID_Script = "'" + sID + "'";
		
		
		// The inline handlers generated below call client functions such as cmdExec, fraInit and
		// mInitTextEditCtl by name, so renaming on either side breaks the wiring.
		moSBuilder.bAppend("<Script LANGUAGE=\"JavaScript\" SRC=\"" + moClientInfo.sWebPageRoot + "/IE50/JS/wfASPTextEdit.js\"></Script>" + StringFunctions.vbCrLf());
		moSBuilder.bAppend("<Script LANGUAGE=\"JavaScript\" SRC=\"" + moClientInfo.sWebPageRoot + "/IE50/JS/wfServerMethod.js\"></Script>" + StringFunctions.vbCrLf());
		
		
		moSBuilder.bAppend("<DIV ");
		
		moSBuilder.bAppend("id=\"divTextEdit_" + sID + "\" ");
		// An empty string means no explicit CSS size; with the default mlWidth of 500 the width
		// becomes "500px", and because the field is overwritten, a later call reuses that text.
		if (msWidth == "")
			msWidth = gsCStr(mlWidth) + "px";
		if (msHeight == "")
			msHeight = gsCStr(mlHeight) + "px";
		
		// The custom style goes first, so the width and height that follow win over any width or
		// height it contains.
		moSBuilder.bAppend(" style='" + msCustomDivStyle + ";width:" + msWidth + ";height:" + msHeight + "'");
		moSBuilder.bAppend(" >");
		
		
		
		// The layout table fills the outer DIV; the toolbar sits in its first row and the editing
		// surface in the second.
		moSBuilder.bAppend("<table  " + msCustomTableStyle + " id=\"tblTextEdit\"" + "  style='width:100%;height:100%' " + " 1onclick='document.all.item(\"fraTextEdit_" + sID + "\").focus();' ");
		moSBuilder.bAppend(" cellpadding=\"1\" cellspacing=\"1\"  ");
		moSBuilder.bAppend(">");
		
		// Both flags are always evaluated (non-short-circuit |). In read-only mode the toolbar
		// markup is still emitted, only with display:none.
		if (!(mbCkeckTemplateValue(moClientInfo, "ReadOnly") | mbIsReadOnly)) {
			moSBuilder.bAppend("<TR><TD height='1%' style='width:100%' colspan=5 ");
			moSBuilder.bAppend(" ><table id=\"tblToolBar_" + sID + "\"" + " style='width:100%' " + msCustomButtonTableStyle + ">");
		} else {
			moSBuilder.bAppend("<TR><TD height='1%' style='width:100%' colspan=5 ");
			moSBuilder.bAppend(" ><table id=\"tblToolBar_" + sID + "\"" + " style='display:none;width:100%' " + msCustomButtonTableStyle + ">");

		}
		// Template rows are emitted as TR elements inside the toolbar table opened just above, and
		// that table is then closed.
		moSBuilder.bAppend(mfsRenderHTMLFromTemplate(moClientInfo).sString);
		moSBuilder.bAppend("</table></TD></TR>");
		
		// Default button attributes give a button-face border that looks raised on hover and
		// sunken on press, and block dragging of the image.
		string sButtonClass = "";
		if (msCustomButtonStyle != "") {
			sButtonClass = msCustomButtonStyle;
		} else {
			sButtonClass = "style='border:1px buttonface solid' " + "onmouseover=\"this.style.border = '1px buttonhighlight outset'; \" " + " onmouseout=\"this.style.border = '1px buttonface solid'; \" " + " onmousedown=\"this.style.border = '1px buttonhighlight inset'; \" " + " onmouseup=\"this.style.border = '1px buttonhighlight outset'; \" " + " onDragStart=\"return(false);\" " + " onDrag=\"return(false);\" ";
		}


		// The editing row takes the remaining height, since the toolbar row is sized to 1%.
		moSBuilder.bAppend("<tr style='height:100%'>");
		moSBuilder.bAppend("<td colspan=1 1align=\"center\" width=100% style='height:100%'>");
		
		// The style attribute opened in either branch is left unclosed and is closed by the
		// frame-style branch below, so these two steps must stay in this order.
		if (mbUseDivControl)
		{
			moSBuilder.bAppend("<DIV ContentEditable='true' style='padding:2px;");
			moSBuilder.bAppend("border-right:2px gray solid;border-top:1px gray solid;border-left:1px gray solid;border-top:1px gray solid;border-bottom:2px gray solid;");
			// With Animations the surface starts hidden under an alpha and blendTrans filter;
			// nothing on the server side makes it visible again.
			if (mbCkeckTemplateValue(moClientInfo, "Animations"))
			{
				moSBuilder.bAppend("visibility:hidden;");
				moSBuilder.bAppend(msCustomTextEditDivStyle);
				moSBuilder.bAppend(" filter:alpha(opacity=100) blendTrans(Duration=1); ");
			}
			
		}
		else
		{
			moSBuilder.bAppend("<iframe style='");
		}
		
		// Either a custom iframe style or a template FrameStyle selects the custom branch, which
		// appends both after a semicolon and closes the quote; otherwise a white, scrolling
		// default closes it.
		if ((msGetTemplateValue(moClientInfo, "FrameStyle") != "" | msCustomStyleIframe != ""))
			moSBuilder.bAppend(" ;" + msCustomStyleIframe + "; " + msGetTemplateValue(moClientInfo, "FrameStyle") + " ' ");
		else
		{
			moSBuilder.bAppend(" background-Color:white; overflow-X:auto; overflow-Y:auto;' ");
		}
		
		
		
		
		// The layout table's click handler above refers to this same fraTextEdit_ id.
		moSBuilder.bAppend(" id=\"fraTextEdit_" + sID + "\" ");
		// The DIV variant only hooks key presses here and is initialised by the timed script
		// below. The iframe variant initialises from its own onload: the content-init call is
		// added only when initial text exists, and mSetReadOnly only in read-only mode.
		if (mbUseDivControl)
		{
			moSBuilder.bAppend(" onkeydown=\"mOnKeyDown('" + sID + "');\" ");
		}
		else
		{
			if (!(mbCkeckTemplateValue(moClientInfo, "ReadOnly") | mbIsReadOnly))
			{
				if (msHTMLText != "")
					moSBuilder.bAppend(" onload=\"fraInit('" + sID + "');fraInitContent('" + sID + "','" + msGUID + "');\" ");
				else
					moSBuilder.bAppend(" onload=\"fraInit('" + sID + "');\" ");
			}
			else
			{
				if (msHTMLText != "")
					moSBuilder.bAppend(" onload=\"fraInit('" + sID + "');fraInitContent('" + sID + "','" + msGUID + "');mSetReadOnly('" + sID + "');\" ");
				else
					moSBuilder.bAppend(" onload=\"fraInit('" + sID + "');mSetReadOnly('" + sID + "');\" ");
			}
		}
		moSBuilder.bAppend(" style='height:100%' ");
		moSBuilder.bAppend(">");
		if (mbUseDivControl)
		{
			moSBuilder.bAppend("</DIV>");
			moSBuilder.bAppend("<SCRIPT Language=\"Javascript\">");
			// The timer defers initialisation by 100 ms, because markup written later in this
			// method, such as the hidden state inputs, is not yet parsed when this inline script
			// runs. The call passes the ID, the content GUID and the numeric read-only flag.
			if (!(mbCkeckTemplateValue(moClientInfo, "ReadOnly") | mbIsReadOnly))
				moSBuilder.bAppend("window.setTimeout(\"mInitTextEditCtl('" + sID + "','" + sGUID + "'," + gsCStr(glCInt(mbIsReadOnly)) + ");\",100);");
			else
			{
				moSBuilder.bAppend("window.setTimeout(\"mInitTextEditCtl('" + sID + "','" + sGUID + "'," + gsCStr(glCInt(mbIsReadOnly)) + ");\",100);");
			}
			// Per-instance undo stack and indexes, declared as page globals whose names carry the
			// ID suffix; they start empty at index 0.
			moSBuilder.bAppend("var sUndoState_" + sID + "=new Array(); ");
			moSBuilder.bAppend("var lCurrentUndoIndex_" + sID + "=0; ");
			moSBuilder.bAppend("var lLastUndoIndex_" + sID + "=0; ");
			moSBuilder.bAppend("</SCRIPT>");
		}
		else
		{
			moSBuilder.bAppend("</iframe> ");
		}
		moSBuilder.bAppend("</td>");
		
		// Silver-bordered variant used for the clipboard fill buttons; the close buttons use
		// sButtonClass instead.
		string sTransparentButtonClass = "style='border:1px silver solid' " + " onmouseover=\"this.style.border = '1px buttonhighlight outset'; \" " + " onmouseout=\"this.style.border = '1px silver solid'; \" " + " onmousedown=\"this.style.border = '1px buttonhighlight inset'; \" " + " onmouseup=\"this.style.border = '1px buttonhighlight outset'; \" " + " onDragStart=\"return(false);\" " + " onDrag=\"return(false);\" ";
		// The column is rendered only when neither the template DisableClipboards flag nor
		// bNoClipboards is set; non-IE browsers still receive it, but hidden.
		if (!mbCkeckTemplateValue(moClientInfo, "DisableClipboards") & !mbNoClipboards)
		{
			moSBuilder.bAppend("<td  id=\"Clipboards_" + sID + "\" " + " colspan=1 valign=top");
			if (!IsIE)
				moSBuilder.bAppend(" style=\"display:none\" ");
			moSBuilder.bAppend(" >");
			moSBuilder.bAppend("<table cellpadding=0 cellspacing=0 >");

			string sClipboard1 = "";
			string sClipboard1Disp = "none";
			// Clipboard contents persist in the client value store under fixed keys without the
			// instance ID, so all editor instances share them. A clipboard row is shown (inline)
			// only when its stored content is non-empty.
			sClipboard1 = ClientValues.gsGetClientValue(moClientInfo, "TextEditor_Clip1", "");
			if (sClipboard1 != "")
				sClipboard1Disp = "inline";
			moSBuilder.bAppend("<tr id=\"Clipboard1_" + sID + "\" colspan=1  style='display:" + sClipboard1Disp + "' >");
			// The header label is the translated key followed directly by the clipboard number,
			// with no space between.
			moSBuilder.bAppend("<td id=\"HeaderClipboard1a_" + sID + "\" colspan=1  style=\"font-size:8pt;color:white;background-Image: url(" + moClientInfo.sWebPageRoot + "/images/mgrad.gif);background-repeat:'repeat-x'\">");
			moSBuilder.bAppend(gsTranslate(moClientInfo, "Ablage") + gsCStr(1));
			moSBuilder.bAppend("</td>");
			// The fill button calls mFillClipboardFromClip with the quoted ID and clipboard number
			// 1; the close button calls mCloseClipboard with the same arguments.
			moSBuilder.bAppend("<td align=right id=\"HeaderClipboard1b_" + sID + "\" onClick=\"mFillClipboardFromClip(" + sID_Script + ",1)\" style=\"font-size:8pt;color:white;background-Image: url(" + moClientInfo.sWebPageRoot + "/images/mgrad.gif);background-repeat:'repeat-x'\">");
			moSBuilder.bAppend("<img id='imgCloseclipboard' hspace=\"1\" vspace=1 align=absmiddle " + sTransparentButtonClass + " src=\"" + moClientInfo.sWebPageRoot + "/images/textEditor/fillclipboard.gif\"  alt=\"" + gsTranslate(moClientInfo, "Inhalt in die Zwischenablage schreiben.(Alternativ: markieren Sie hier den Text und ziehen diesen mittels Maus an die einzufügende Position.)") + "\">");
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("<td align=right id=\"HeaderClipboard1c_" + sID + "\" onClick=\"mCloseClipboard(" + sID_Script + ",1)\" style=\"font-size:8pt;color:white;background-Image: url(" + moClientInfo.sWebPageRoot + "/images/mgrad.gif);background-repeat:'repeat-x'\">");
			moSBuilder.bAppend("<img id='imgCloseclipboard' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + moClientInfo.sWebPageRoot + "/images/textEditor/Closeclipboard.gif\"  alt=\"" + gsTranslate(moClientInfo, "Diese Zwischenablage schließen.") + "\">");
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("</tr>");
			moSBuilder.bAppend("<tr>");
			moSBuilder.bAppend("<td colspan=3>");
			// The clipboard surface uses the same DIV/iframe choice as the main editor, and the
			// stored content is written unencoded between its tags.
			if (mbUseDivControl)
				moSBuilder.bAppend("<DIV ContentEditable='true'  style='width:120px;height:150px;zoom:80%;background-Color:white;overflow-X:auto;overflow-Y:auto' ");
			else
			{
				moSBuilder.bAppend("<iframe ");
			}
			// Its display value matches the header row, so an empty clipboard is hidden entirely.
			moSBuilder.bAppend(" id=\"fraClipboard1_" + sID + "\"  style='display:" + sClipboard1Disp + "' " + " style='width:90px;height:100px;border-style:none;'  " + " frameborder=0 >");
			moSBuilder.bAppend(sClipboard1);
			if (mbUseDivControl)
			{
				moSBuilder.bAppend("</DIV>");
			}
			else
			{
				moSBuilder.bAppend("</iframe> ");
			}
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("</tr>");
			
			// The second clipboard repeats the first block with key TextEditor_Clip2, index 2 and
			// 2-suffixed ids; a change to one block normally needs mirroring in the other.
			string sClipboard2 = "";
			string sClipboard2Disp = "none";
			sClipboard2 = ClientValues.gsGetClientValue(moClientInfo, "TextEditor_Clip2", "");
			if (sClipboard2 != "")
				sClipboard2Disp = "inline";
			moSBuilder.bAppend("<tr id=\"Clipboard2_" + sID + "\" colspan=1  style='display:" + sClipboard2Disp + "' >");
			moSBuilder.bAppend("<td id=\"HeaderClipboard2a_" + sID + "\" colspan=1  style=\"font-size:8pt;color:white;background-Image: url(" + moClientInfo.sWebPageRoot + "/images/mgrad.gif);background-repeat:'repeat-x'\">");
			moSBuilder.bAppend(gsTranslate(moClientInfo, "Ablage") + gsCStr(2));
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("<td  align=right id=\"HeaderClipboard2b_" + sID + "\" onClick=\"mFillClipboardFromClip(" + sID_Script + ",2)\"  style=\"font-size:8pt;color:white;background-Image: url(" + moClientInfo.sWebPageRoot + "/images/mgrad.gif);background-repeat:'repeat-x'\">");
			moSBuilder.bAppend("<img id='imgCloseclipboard' hspace=\"1\" vspace=1 align=absmiddle " + sTransparentButtonClass + " src=\"" + moClientInfo.sWebPageRoot + "/images/textEditor/fillclipboard.gif\"  alt=\"" + gsTranslate(moClientInfo, "Inhalt in die Zwischenablage schreiben.(Alternativ: markieren Sie hier den Text und ziehen diesen mittels Maus an die einzufügende Position.)") + "\">");
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("<td  align=right id=\"HeaderClipboard2c_" + sID + "\" onClick=\"mCloseClipboard(" + sID_Script + ",2)\"  style=\"font-size:8pt;color:white;background-Image: url(" + moClientInfo.sWebPageRoot + "/images/mgrad.gif);background-repeat:'repeat-x'\">");
			moSBuilder.bAppend("<img id='imgCloseclipboard' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + moClientInfo.sWebPageRoot + "/images/textEditor/Closeclipboard.gif\"  alt=\"" + gsTranslate(moClientInfo, "Diese Zwischenablage schließen.") + "\">");
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("</tr>");
			moSBuilder.bAppend("<tr>");
			moSBuilder.bAppend("<td colspan=3 >");
			if (mbUseDivControl)
				moSBuilder.bAppend("<DIV ContentEditable='true' style='width:120px;height:150px;zoom:80%;background-Color:white;overflow-X:auto;overflow-Y:auto' ");
			else
			{
				moSBuilder.bAppend("<iframe ");
			}
			moSBuilder.bAppend(" id=\"fraClipboard2_" + sID + "\"   style='display:" + sClipboard2Disp + "'" + " style='width:90px;height:100px;border-style:none;'  " + " frameborder=0 >");
			moSBuilder.bAppend(sClipboard2);
			if (mbUseDivControl)
			{
				moSBuilder.bAppend("</DIV>");
			}
			else
			{
				moSBuilder.bAppend("</iframe> ");
			}
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("</tr>");
			
			//Leerer Raum unten (Dummy-Zeile,damit der Zwischenablage- Block rechts auch genügend Raum hat)
			moSBuilder.bAppend("<tr>");
			moSBuilder.bAppend("<td height=100%>");
			moSBuilder.bAppend("</td>");
			moSBuilder.bAppend("</tr>");
			moSBuilder.bAppend("</table>");
			moSBuilder.bAppend("</td>");
		}
		// Closes the editing row and the layout table whether or not the clipboard column was
		// added.
		moSBuilder.bAppend("</tr>");
		moSBuilder.bAppend("</table>");
		
		//Ausgabeparam ,der alle Ausgabeparamater kodiert
		string sParamString = "";
		// Fields are width;height;frame style;iframe style;. With the defaults and empty styles
		// this yields "500;300;;;" and the attribute value gets a trailing space. The pixel
		// numbers are used even when sWidth/sHeight were set as text.
		sParamString = sParamString + mlWidth.ToString() + ";";
		sParamString = sParamString + mlHeight.ToString() + ";";
		sParamString = sParamString + msCustomFrameStyle + ";";
		sParamString = sParamString + msCustomStyleIframe + ";";
		moSBuilder.bAppend("<INPUT id=\"txtTextEditParams_" + sID + "\" type='Hidden' value=\"" + sParamString + " \" >");
		
		
		// The state inputs come after the outer DIV closes, so they sit beside it rather than
		// inside; each has a name, so it is posted with the form.
		moSBuilder.bAppend("</DIV>");
		// Mode and state flags start at 0, except the current clipboard selector, which starts at
		// 1.
		moSBuilder.bAppend("<INPUT id=\"txtIsHTMLMode_" + sID + "\" name=\"txtIsHTMLMode_" + sID + "\" type='Hidden' value='0' >");
		
		moSBuilder.bAppend("<INPUT id=\"txtIsReadOnlyMode_" + sID + "\" name=\"txtIsReadOnlyMode_" + sID + "\" type='Hidden' value='0' >");
		// The no-focus setting is encoded as "-1" for true and "0" for false.
		moSBuilder.bAppend("<INPUT id=\"txtSetNoFocus_" + sID + "\" name=\"txtSetNoFocus_" + sID + "\" type='Hidden' value='" + IIf(mbSetNoFocus, "-1", "0") + "' >");
		moSBuilder.bAppend("<INPUT id=\"txtCurrentClipboard_" + sID + "\" name=\"txtCurrentClipboard_" + sID + "\" type='Hidden' value='1' >");
		
		moSBuilder.bAppend("<INPUT id=\"txtCurrentKeyCount_" + sID + "\" name=\"txtCurrentKeyCount_" + sID + "\" type='Hidden' value='0' >");
		// "-1" tells the client that initial content was supplied through sHTMLText.
		moSBuilder.bAppend("<INPUT id=\"txtUserDefaultText_" + sID + "\" name=\"txtUserDefaultText_" + sID + "\" type='Hidden' value='" + IIf(msHTMLText != "", "-1", "0") + "' >");
		moSBuilder.bAppend("<INPUT id=\"txtDirty_" + sID + "\" name=\"txtDirty_" + sID + "\" type='Hidden' value='0' >");
		
		// Template default text is HTML-encoded before it goes into the attribute value; it is
		// empty when the template has no InitHTMLText node.
		string sInitHTMLText = msGetTemplateValue(moClientInfo, "InitHTMLText");
		moSBuilder.bAppend("<INPUT id=\"txtInitHTMLText_" + sID + "\" name=\"txtInitHTMLText_" + sID + "\" type='Hidden' value='" + HttpUtility.HtmlEncode(sInitHTMLText) + "' >");
		
		
		return moSBuilder.sString;
	}
	
	
	
	// Holt aus einem Element ein CustomList- Control
	private string msGetCustomListComboHTML(ClientInfo oClientInfo, ref XmlNode oField)
	{
		string functionReturnValue = null;
		FastString moSBuilder = new FastString();
		// hier steht das fertige HTML- Dokument drin
		// das komplette Element

		XmlNode oCustomListComboElement;
		XmlNode oDescriptionTag;
		XmlNode oDataTag;
		string sID_Script;
		
		sID_Script = "'" + sID + "'";
		try
		{
			// Select the CustomListComboElement
			oCustomListComboElement = oField;
			
			// Get Memberentries for DataList and DescriptionList
			oDescriptionTag = oCustomListComboElement.selectSingleNode("DESC");
			oDataTag = oCustomListComboElement.selectSingleNode("DATA");
			
			//Format them as Arrays
			string[] sArrayData = null;
			string[] sArrayDesc = null;
			
			// Splitting on ";" means a semicolon cannot occur inside a single entry.
			sArrayData = Split(oDataTag.text, ";");
			sArrayDesc = Split(oDescriptionTag.text, ";");
			
			string sToolTip = "";
			
			string sName = "";
			if (!((oField.selectSingleNode("TOOLTIP") == null)))
				sToolTip = oCustomListComboElement.selectSingleNode("TOOLTIP").text;
			// The select id is "cbo" plus the NAME text, and empty when NAME is missing.
			if (!((oField.selectSingleNode("NAME") == null)))
				sName = "cbo" + oCustomListComboElement.selectSingleNode("NAME").text;
			
			moSBuilder.bAppend("<table>");
			moSBuilder.bAppend("<tr>");
			moSBuilder.bAppend("<TD COLSPAN='1' >");
			
			
			//Currently this control will only display the items as dropdown in
			//the future this might get a listview- like control for choosing
			//categorys
			moSBuilder.bAppend("<select id='" + sName + "' onchange=\"try{mOnCustomListComboChange(" + sID_Script + ",this[this.selectedIndex].value);}catch(e){}; ");
			// Only the exact, case-sensitive name cboLanguage also calls mChangeLanguage. Each
			// client call is wrapped in try/catch, so a missing client function does not stop the
			// other one.
			if (StringType.StrCmp(sName, "cboLanguage", false) == 0)
				moSBuilder.bAppend(" try{mChangeLanguage(this[this.selectedIndex].value);}catch(e){}; ");
			moSBuilder.bAppend("\"");
			moSBuilder.bAppend("            title=\"" + gsTranslate(oClientInfo, sToolTip) + "\" >");
			
			int i = 0;
			// Option values and captions are HTML-encoded; captions are translated first.
			for (i = 0; i <= sArrayData.Length - 1; i++)
				moSBuilder.bAppend("<option value='" + HttpUtility.HtmlEncode(sArrayData[i]) + "'>" + HttpUtility.HtmlEncode(gsTranslate(oClientInfo, sArrayDesc[i])) + "</option>");
			moSBuilder.bAppend("</select>");
			moSBuilder.bAppend("</TD>");
			moSBuilder.bAppend("</tr>");
			moSBuilder.bAppend("</table>");
			
			functionReturnValue = moSBuilder.sString;
		}
		catch (Exception ex)
		{
			
			functionReturnValue = "";
		}
		return functionReturnValue;
	}
	
	
	/// <summary>
	/// Builds a dropdown plus insert button from the template's CustomListCombo node, independent
	/// of the field being rendered; captions are encoded but not translated. A selection calls
	/// mOnCustomListComboSelectChange and the button calls mOnCustomListComboInsertClick, both with
	/// the ID. A missing node or a shorter Desc list yields an empty string through the catch.
	/// </summary>
	private string msGetCustomSelectHTML(ClientInfo oClientInfo)
	{
		string functionReturnValue = null;
		FastString moSBuilder = new FastString();
		// hier steht das fertige HTML- Dokument drin
		// das komplette Element
		
		XmlNode oCustomListComboElement;
		XmlNode oDescriptionTag;
		XmlNode oDataTag;
		string sID_Script;
		string sTransparentButtonClass = "";
		
		sID_Script = "'" + sID + "'";
		sTransparentButtonClass = "style='border:1px buttonface solid' " + "onmouseover=\"this.style.border = '1px buttonhighlight outset'; \" " + " onmouseout=\"this.style.border = '1px buttonface solid'; \" " + " onmousedown=\"this.style.border = '1px buttonhighlight inset'; \" " + " onmouseup=\"this.style.border = '1px buttonhighlight outset'; \" " + " onDragStart=\"return(false);\" " + " onDrag=\"return(false);\" ";
		try
		{
			
			// Select the CustomListComboElement
			oCustomListComboElement = moTemplateXML.selectSingleNode("//CustomListCombo");
			
			// Get Memberentries for DataList and DescriptionList
			oDescriptionTag = oCustomListComboElement.selectSingleNode("//Desc");
			oDataTag = oCustomListComboElement.selectSingleNode("//Data");
			
			//Format them as Arrays
			string[] sArrayData = Split(oDataTag.text, ";");
			string[] sArrayDesc = Split(oDescriptionTag.text, ";");


			moSBuilder.bAppend("<table>");
			moSBuilder.bAppend("<tr>");
			

			// The leading full-width empty cell pushes the dropdown and button to the right.
			moSBuilder.bAppend("<TD width=100%></TD>");
			moSBuilder.bAppend("<TD COLSPAN='1'>");
			
			
			//Currently this control will only display the items as dropdown in
			//the future this might get a listview- like control for choosing
			//categorys
			moSBuilder.bAppend("<select onchange=\"try{mOnCustomListComboSelectChange(" + sID_Script + ",this[this.selectedIndex].value);}catch(e){};\" >");
			
			int i = 0;
			for (i = 0; i <= sArrayData.Length - 1; i++)
				moSBuilder.bAppend("<option value='" + HttpUtility.HtmlEncode(sArrayData[i]) + "'>" + HttpUtility.HtmlEncode(sArrayDesc[i]) + "</option>");
			moSBuilder.bAppend("</select>");
			moSBuilder.bAppend("</TD>");

			moSBuilder.bAppend("<TD COLSPAN='1'>");
			moSBuilder.bAppend("<td><div class=\"cbtn\" onClick=\"try{mOnCustomListComboInsertClick(" + sID_Script + ");}catch(e){};\" > <img id='imgCut' hspace=\"1\" vspace=1 align=absmiddle " + sTransparentButtonClass + " src=\"" + oClientInfo.sWebPageRoot + "/images/textEditor/insertPlaceHolder.gif\"  alt=\"" + gsTranslate(oClientInfo, "Platzhalter einfügen") + "\"></div></td>");

			moSBuilder.bAppend("</tr>");
			moSBuilder.bAppend("</table>");
			
			functionReturnValue = moSBuilder.sString;
		}
		catch (Exception ex)
		{
			
			functionReturnValue = "";
		}
		return functionReturnValue;
	}
	
	/// <summary>
	/// Returns only &lt;option&gt; elements, which are appended inside the FontName select; without
	/// an AdditionalFonts node the null access is caught and nothing is added.
	/// </summary>
	private string msGetAdditionalFontOptions(ClientInfo oClientInfo)
	{
		string functionReturnValue = null;
		FastString moSBuilder = new FastString();
		// hier steht das fertige HTML- Dokument drin
		// das komplette Element
		
		try
		{
			
			// Select the CustomListComboElement
			XmlNode oAdditionalFontsElement = moTemplateXML.selectSingleNode("//AdditionalFonts");
			
			// Get Memberentries for DataList and DescriptionList
			XmlNode oDataTag;
			XmlNode oDescriptionTag = oAdditionalFontsElement.selectSingleNode("//Desc");
			oDataTag = oAdditionalFontsElement.selectSingleNode("//Data");
			
			//Format them as Arrays
			string[] sArrayData = Split(oDataTag.text, ";");
			string[] sArrayDesc = Split(oDescriptionTag.text, ";");
			
			int i = 0;
			// Each Data entry becomes an option value, with the Desc entry at the same index as
			// its caption.
			for (i = 0; i <= sArrayData.Length - 1; i++)
				moSBuilder.bAppend("<option value='" + HttpUtility.HtmlEncode(sArrayData[i]) + "'>" + HttpUtility.HtmlEncode(sArrayDesc[i]) + "</option>");
			
			functionReturnValue = moSBuilder.sString;
		}
		catch (Exception ex)
		{
			
			functionReturnValue = "";
		}
		return functionReturnValue;
	}
	
	
	
	/// <summary>
	/// Lists support placeholders from all rows of tsPlaceholdersSupport in a combo with an insert
	/// button that calls mcmdSupportPlaceholder. Unlike the general list, option values are
	/// PlaceholderName and captions are PlaceholderDesc, untranslated.
	/// </summary>
	private string msGetSupportPlaceHolderHTML(ClientInfo oClientInfo)
	{
		string functionReturnValue = null;
		FastString moSBuilder = new FastString();
		// hier steht das fertige HTML- Dokument drin
		// das komplette Element


		string sID_Script;
		string sTransparentButtonClass = "";
		
		sID_Script = "'" + sID + "'";
		
		sTransparentButtonClass = "style='border:1px buttonface solid' " + "onmouseover=\"this.style.border = '1px buttonhighlight outset'; \" " + " onmouseout=\"this.style.border = '1px buttonface solid'; \" " + " onmousedown=\"this.style.border = '1px buttonhighlight inset'; \" " + " onmouseup=\"this.style.border = '1px buttonhighlight outset'; \" " + " onDragStart=\"return(false);\" " + " onDrag=\"return(false);\" ";
		
		
		// No filter or order is given, so rows come back in whatever order the data source returns
		// them.
		Recordset oRecSelectGroups = DataMethods.grsGetDBRecordset(oClientInfo, "PlaceholderDesc,PlaceholderName", "tsPlaceholdersSupport", "","", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
		
		string sDescDatalist = "";
		string sDataDatalist = "";
		// Builds two parallel semicolon lists in row order; rows (A, a) and (B, b) give "A;B" and
		// "a;b". The first entry has no leading separator, and with no rows both lists stay empty.
		while (!(oRecSelectGroups.EOF))
		{
			if (StringType.StrCmp(sDescDatalist, "", false) == 0)
			{
				sDescDatalist = oRecSelectGroups.get_Item("PlaceholderDesc").sValue;
				sDataDatalist = oRecSelectGroups.get_Item("PlaceholderName").sValue;
			}
			else
			{
				sDescDatalist = sDescDatalist + ";" + oRecSelectGroups.get_Item("PlaceholderDesc").sValue;
				sDataDatalist = sDataDatalist + ";" + oRecSelectGroups.get_Item("PlaceholderName").sValue;
			}
			oRecSelectGroups.MoveNext();
		}
		
		FastString moSBTable = new FastString();
		
		moSBTable.bAppend("<table>");
		moSBTable.bAppend("<tr>");
		moSBTable.bAppend("<TD width=100%></TD>");
		moSBTable.bAppend("<TD COLSPAN='1'>");
		
		// The combo receives the values, the captions, a fixed 180px width style and ";" as
		// separator, so a semicolon inside a stored description would split that entry in two.
		moSBTable.bAppend(AspCombo.gsWriteListCombo(oClientInfo, "cboSupportPlaceholder_" + sID, sDataDatalist, sDescDatalist, "Style=\"width:180px;\"", "", ";"));
		
		moSBTable.bAppend("</TD>");
		moSBTable.bAppend("<TD COLSPAN='1'>");
		// The insert button passes the quoted ID to mcmdSupportPlaceholder.
		moSBTable.bAppend("<td><div class=\"cbtn\" onClick=\"mcmdSupportPlaceholder(" + sID_Script + ")\" > <img id='imgCut' hspace=\"1\" vspace=1 align=absmiddle " + sTransparentButtonClass + " src=\"" + oClientInfo.sWebPageRoot + "/images/textEditor/insertPlaceHolder.gif\"  alt=\"" + gsTranslate(oClientInfo, "Platzhalter einfügen") + "\"></div></td>");

		moSBTable.bAppend("</tr>");
		moSBTable.bAppend("</table>");
		
		
		moSBuilder.bAppend(moSBTable.sString);
		
		functionReturnValue = moSBuilder.sString;
		return functionReturnValue;
	}
	
	/// <summary>
	/// Lists general placeholders by their translated description, which serves as both combo value
	/// and caption, so the selected value is the translated text rather than a key. Both modes sort
	/// by PlaceholderDesc and keep only rows whose partner module is available. The default mode
	/// reads rows with Displayed = -1, the newsletter mode rows with Newsletter = -1.
	/// </summary>
	private string msGetGeneralPlaceHolderHTML(ClientInfo oClientInfo, bool bOnlyForNewsletter = false)
	{
		string functionReturnValue = null;
		FastString moSBuilder = new FastString();
		// hier steht das fertige HTML- Dokument drin
		// das komplette Element


		string sID_Script;
		string sTransparentButtonClass = "";
		
		sID_Script = "'" + sID + "'";
		
		sTransparentButtonClass = "style='border:1px buttonface solid' " + "onmouseover=\"this.style.border = '1px buttonhighlight outset'; \" " + " onmouseout=\"this.style.border = '1px buttonface solid'; \" " + " onmousedown=\"this.style.border = '1px buttonhighlight inset'; \" " + " onmouseup=\"this.style.border = '1px buttonhighlight outset'; \" " + " onDragStart=\"return(false);\" " + " onDrag=\"return(false);\" ";
		
		
		Recordset oRecSelectGroups;
		string sDescDatalist = "";

		if (!bOnlyForNewsletter)
		{
			// The sort happens in the query on the untranslated description, so the translated
			// list keeps the source-language order.
			oRecSelectGroups = DataMethods.grsGetDBRecordset(oClientInfo, "PlaceholderDesc,PlaceholderType,PartnerID,ModuleID", "tsPlaceholders", "Displayed = -1", "", "PlaceholderDesc", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			sDescDatalist = "";
			while (!(oRecSelectGroups.EOF))
			{
				// Each row's PartnerID and ModuleID decide through AddInModules whether the
				// placeholder is offered at all.
				bool IsModuleAvailable = AddInModules.gbModuleAvailable(oClientInfo, oRecSelectGroups.get_Item("PartnerID").sValue, oRecSelectGroups.get_Item("ModuleID").sValue);
				// The default mode also restricts PlaceholderType to -1, 1, 2 or 3; other types
				// are skipped even when their module is available.
				if (IsModuleAvailable && (oRecSelectGroups.get_Fields("PlaceholderType").lValue == 1 | oRecSelectGroups.get_Fields("PlaceholderType").lValue == -1 | oRecSelectGroups.get_Fields("PlaceholderType").lValue == 2 | oRecSelectGroups.get_Fields("PlaceholderType").lValue == 3))
				{
					if (StringType.StrCmp(sDescDatalist, "", false) == 0)
					{
						sDescDatalist = gsTranslate(oClientInfo, oRecSelectGroups.get_Fields("PlaceholderDesc").sValue);
					}
					else
					{
						sDescDatalist = sDescDatalist + ";" + gsTranslate(oClientInfo, oRecSelectGroups.get_Fields("PlaceholderDesc").sValue);
					}
				}
				
				
				oRecSelectGroups.MoveNext();
			}
		}
		// For the Newsletter TextEditor we only want placeholders which are marked with Newsletter = -1
		else if (bOnlyForNewsletter)
		{
			oRecSelectGroups = DataMethods.grsGetDBRecordset(oClientInfo, "PlaceholderDesc,PlaceholderType,PartnerID,ModuleID", "tsPlaceholders", "Newsletter = -1", "", "PlaceholderDesc", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			sDescDatalist = "";
			while (!(oRecSelectGroups.EOF))
			{
				bool IsModuleAvailable = AddInModules.gbModuleAvailable(oClientInfo, oRecSelectGroups.get_Item("PartnerID").sValue, oRecSelectGroups.get_Item("ModuleID").sValue);
				if (IsModuleAvailable)
				{
					if (StringType.StrCmp(sDescDatalist, "", false) == 0)
					{
						sDescDatalist = gsTranslate(oClientInfo, oRecSelectGroups.get_Fields("PlaceholderDesc").sValue);
					}
					else
					{
						sDescDatalist = sDescDatalist + ";" + gsTranslate(oClientInfo, oRecSelectGroups.get_Fields("PlaceholderDesc").sValue);
					}
				}
				
				
				oRecSelectGroups.MoveNext();
			}
		}
		
		FastString moSBTable = new FastString();
		
		moSBTable.bAppend("<table>");
		moSBTable.bAppend("<tr>");
		moSBTable.bAppend("<TD 1width=100%></TD>");
		moSBTable.bAppend("<TD COLSPAN='1'>");
		
		// The same list serves as values and captions.
		moSBTable.bAppend(AspCombo.gsWriteListCombo(oClientInfo, "cboPlaceholder_" + sID, sDescDatalist, sDescDatalist, "Style=\"width:180px;\"", "", ";"));
		
		moSBTable.bAppend("</TD>");
		moSBTable.bAppend("<TD height='10' COLSPAN='1'>");
		// The insert button passes the quoted ID to mcmdPlaceholder.
		moSBTable.bAppend("<td><div class=\"cbtn\" onClick=\"mcmdPlaceholder(" + sID_Script + ")\" > <img id='imgCut' hspace=\"1\" vspace=1 align=absmiddle " + sTransparentButtonClass + " src=\"" + oClientInfo.sWebPageRoot + "/images/textEditor/insertPlaceHolder.gif\"  alt=\"" + gsTranslate(oClientInfo, "Platzhalter einfügen") + "\"></div></td>");

		moSBTable.bAppend("</tr>");
		moSBTable.bAppend("</table>");
		
		
		moSBuilder.bAppend(moSBTable.sString);
		
		functionReturnValue = moSBuilder.sString;
		return functionReturnValue;
	}
	
	
	/// <summary>
	/// Fills moTemplateXML and returns false only when a non-default template fails to load or
	/// parse, after logging the parser's reason. Any exception is logged with the method name and
	/// control reaches the final return true.
	/// </summary>
	private bool mbLoadTemplateXML(ClientInfo oClientinfo)
	{
		// Die XM- TemplateXML kann auch direkt hier übergeben, bzw. ausgewählt werden
		// Das hat den Vorteil, dass mit wenig aufwand über eine Textbox verschieden
		// testbare Versioneen des TextEdit'külsystem erstellt werden
		try
		{
			string sTemplateNameUpper = null;
			sTemplateNameUpper = UCase(msTemplateName);
			// UCase makes the DEFAULT check case-insensitive; an empty name also selects the
			// default file under sAppPath.
			if (StringType.StrCmp(sTemplateNameUpper, "DEFAULT", false) == 0 | StringType.StrCmp(msTemplateName, "", false) == 0)
			{
				//hole die XML- Datei aus den Default- werten
				string sFileName = null;
				sFileName = oClientinfo.sAppPath + "/ie50/system/tools/TextEdit/defaultEditorTemplate.xml";
				moTemplateXML = new XmlDocument();
				// The default file's load result is not checked, so this branch reports true
				// regardless.
				moTemplateXML.load(sFileName);
				
				return true;
			}
			
			moTemplateXML = new XmlDocument();
			// The name is quoted through gsStr2Sql before it goes into the filter; the TemplateXML
			// column holds either inline XML or a path relative to sAppPath.
			msTemplateXML = DataMethods.gsGetDBValue(oClientinfo, "TemplateXML", "tsTextEditorTemplates", "TemplateName=" + DataTools.gsStr2Sql(msTemplateName), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			
			// A leading "<" marks inline XML, which is parsed directly; otherwise the text is a
			// path, so "templates/a.xml" is loaded from sAppPath + "/templates/a.xml".
			if (StringType.StrCmp(StringFunctions.Left(msTemplateXML, 1), "<", false) == 0)
			{
				//den xml wirklich aus dem feld
				if (!moTemplateXML.loadXML(msTemplateXML))
				{
					
					
					// The parse error reason is logged on a new line before reporting failure.
					oClientinfo.LogSysEvent(StringFunctions.vbCrLf() + moTemplateXML.parseError.reason);
					return false;
				}
				
				return true;
			}
			else
			{
				// On a successful file load this branch falls through to the final return true.
				if (!moTemplateXML.load(oClientinfo.sAppPath + "/" + msTemplateXML))
				{
					
					
					oClientinfo.LogSysEvent(StringFunctions.vbCrLf() + moTemplateXML.parseError.reason);
					return false;
				}
			}
			
		}
		catch (Exception ex)
		{
			
			oClientinfo.LogSysEvent("wfAspControls.wfTextEdit.mbLoadTemplateXML:" + ex.Message);
			
		}
		return true;
		
	}
	
	private string sNames = "";
	
	/// <summary>
	/// Returns true only when the node selected by "//" + sPropertyName exists and its text
	/// converts to true via gbCBool. A missing node or an unloaded template ends in the empty catch
	/// and gives false. It loads the template on first use, so the first flag check in sGetHTML is
	/// what normally triggers loading.
	/// </summary>
	private bool mbCkeckTemplateValue(ClientInfo oClientinfo, string sPropertyName)
	{
		// Prüft ob für den templatevalue 1 eingetragen ist
		bool functionReturnValue = false;
		sNames += "<" + sPropertyName + ">-1</" + sPropertyName + ">";
		try
		{
			
			if (moTemplateXML == null)
				mbLoadTemplateXML(oClientinfo);
			// A missing node makes the .text access throw, which the empty catch turns into false.
			if (gbCBool(moTemplateXML.selectSingleNode("//" + sPropertyName).text))
			{
				functionReturnValue = true;
				return functionReturnValue;
			}
		}
		catch (Exception ex)
		{
			
			
		}
		return functionReturnValue;
		
	}
	
	/// <summary>
	/// Same lookup as the flag check, but returns the raw node text; a missing node or any
	/// exception gives "".
	/// </summary>
	private string msGetTemplateValue(ClientInfo oClientInfo, string sPropertyName)
	{
		// holt den templatevalue aus der eingetragenen Template- Xml
		string functionReturnValue = null;
		functionReturnValue = "";
		
		if (moTemplateXML == null)
			mbLoadTemplateXML(oClientInfo);
		try
		{
			
			
			functionReturnValue = moTemplateXML.selectSingleNode("//" + sPropertyName).text;
			return functionReturnValue;
		}
		catch (Exception ex)
		{
			functionReturnValue = "";
			
		}
		return functionReturnValue;
		
	}
	
	/// <summary>
	/// Turns each wfDialogRow child of the template root into a TR and each child element of a row
	/// into a TD. It returns null when the template was not cached and loading reports failure.
	/// </summary>
	private FastString mfsRenderHTMLFromTemplate(ClientInfo oClientInfo)
	{
		FastString moSB = new FastString();
		
		
		if (moTemplateXML == null)
			if ((!mbLoadTemplateXML(oClientInfo)))
				return null;
		
		mbLoadTemplateXML(oClientInfo);
		// Only direct wfDialogRow children of the root element are rendered; rows nested deeper
		// are ignored.
		XmlNodeList nlRows = moTemplateXML.documentElement.selectNodes("wfDialogRow");
		//Jede Zeile
		foreach (XmlNode oRow in nlRows)
		{
			string sRowStyle = "";
			string sRowClass = "";
			// Missing STYLE or CLASS attributes render as empty style='' and class=''.
			if (!((oRow.getAttribute("STYLE") == null)))
				sRowStyle = oRow.getAttribute("STYLE").ToString();
			if (!((oRow.getAttribute("CLASS") == null)))
				sRowClass = oRow.getAttribute("CLASS").ToString();
			
			//erstmal die Zeile öffnen
			moSB.bAppend("<TR style='" + sRowStyle + "'  class='" + sRowClass + "'  >");
			
			//Spalten, die enthalten sind
			XmlNodeList oObjectNodes = oRow.childNodes();
			
			// Each child node of a row becomes one cell, in document order.
			foreach (XmlNode oFieldObject in oObjectNodes)
			{
				XmlNode oField = oFieldObject;
				string sCellStyle = "";
				string sCellClass = "";
				string sCellColSpan = "";
				string sCellWidth = "";
				// Cell attributes default to empty, so a cell without COLSPAN renders as colspan=
				// with no value.
				if (!((oField.getAttribute("COLSPAN") == null)))
					sCellColSpan = oField.getAttribute("COLSPAN").ToString();
				if (!((oField.getAttribute("STYLE") == null)))
					sCellStyle = oField.getAttribute("STYLE").ToString();
				if (!((oField.getAttribute("CLASS") == null)))
					sCellClass = oField.getAttribute("CLASS").ToString();
				if (!((oField.getAttribute("WIDTH") == null)))
					sCellWidth = oField.getAttribute("WIDTH").ToString();
				
				//Bearbeitung Sonderfälle Buttons und Datalisten, udn ganz normale Objects
				if (StringType.StrCmp(oField.selectSingleNode("TYPE").text, "BUTTON", false) == 0)
				{
					//Button Sonderfall
					string sEvent = "";
					string sImgSrcLocal = "";
					string sTooltip = "";
					if (!((oField.selectSingleNode("EVENT") == null)))
						sEvent = oField.selectSingleNode("EVENT").text;
					if (!((oField.selectSingleNode("IMAGESRC") == null)))
						sImgSrcLocal = oField.selectSingleNode("IMAGESRC").text;
					if (!((oField.selectSingleNode("TOOLTIP") == null)))
						sTooltip = oField.selectSingleNode("TOOLTIP").text;
					
					string sButtonClass = "";
					// Same default-or-custom button attribute choice as in sGetHTML and
					// msGetObjectHTML, so style changes need to be made in all three places.
					if (msCustomButtonStyle != "")
					{
						sButtonClass = msCustomButtonStyle;
					}
					else
					{
						sButtonClass = "style='border:1px buttonface solid' " + "onmouseover=\"this.style.border = '1px buttonhighlight outset'; \" " + " onmouseout=\"this.style.border = '1px buttonface solid'; \" " + " onmousedown=\"this.style.border = '1px buttonhighlight inset'; \" " + " onmouseup=\"this.style.border = '1px buttonhighlight outset'; \" " + " onDragStart=\"return(false);\" " + " onDrag=\"return(false);\" ";
					}

					moSB.bAppend("<TD colspan=" + sCellColSpan + "  style='" + sCellStyle + "' " + "class='" + sCellClass + "' width='" + sCellWidth + "' >");
					// EVENT is raw attribute text with $ID$ replaced by the instance ID, so
					// onClick="foo('$ID$')" with ID txt1 becomes onClick="foo('txt1')"; IMAGESRC
					// is appended to the web root after a slash.
					moSB.bAppend("<div class=\"cbtn\" " + Replace(sEvent, "$ID$", sID, false) + " > <img id='imgCut' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oClientInfo.sWebPageRoot + "/" + sImgSrcLocal + "\"  alt=\"" + gsTranslate(oClientInfo, sTooltip) + "\"></div>");
					moSB.bAppend("</TD>");
					
				}
				else
				{
					
					moSB.bAppend("<TD colspan=" + sCellColSpan + "  style='" + sCellStyle + "' " + "  class='" + sCellClass + "'  width='" + sCellWidth + "' >");
					// Passes the TYPE text and the field node so list-combo types can read their
					// own DATA/DESC children.
					moSB.bAppend(msGetObjectHTML(oClientInfo, oField.selectSingleNode("TYPE").text, "", ref oField));
					moSB.bAppend("</TD>");
				}
			}
			//Zeile wieder schliessen
			moSB.bAppend("</TR>");
		}
		
		return moSB;
	}
	
	/// <summary>
	/// Maps a template TYPE name to the HTML for one toolbar item; names the switch does not list
	/// produce an empty string. Most items are a cbtn DIV wrapping an image whose click calls
	/// cmdExec with the ID and a command name, or a named client function with the ID.
	/// </summary>
	private string msGetObjectHTML(ClientInfo oclientinfo, string sTypeName, [Optional, DefaultParameterValue("")] string sTagsAdd, [Optional, DefaultParameterValue(null)] ref XmlNode oField)
	{
		FastString moSBuilder = new FastString();
		string sID_Script;
		bool IsIE = gbIsIE(oclientinfo);
		
		sID_Script = "'" + sID + "'";
		string sButtonClass = "";
		if (msCustomButtonStyle != "")
		{
			sButtonClass = msCustomButtonStyle;
		}
		else
		{
			sButtonClass = "style='border:1px buttonface solid' " + "onmouseover=\"this.style.border = '1px buttonhighlight outset'; \" " + " onmouseout=\"this.style.border = '1px buttonface solid'; \" " + " onmousedown=\"this.style.border = '1px buttonhighlight inset'; \" " + " onmouseup=\"this.style.border = '1px buttonhighlight outset'; \" " + " onDragStart=\"return(false);\" " + " onDrag=\"return(false);\" ";
		}
		
		// A C# string switch compares exactly and case-sensitively, so "bold" would not match the
		// Bold case.
		switch (sTypeName)
		{
			case "FontName":
				
				// Font selects run the command with the chosen value, then reset to the caption
				// option at index 0, so the same choice can be picked again and still fire
				// onchange.
				moSBuilder.bAppend("<select style='width:100px' onchange=\"cmdExec(" + sID_Script + ",'fontname',this[this.selectedIndex].value);this.selectedIndex=0;\">");
				moSBuilder.bAppend("<option selected>" + gsTranslate(oclientinfo, "Schriftart") + "</option>");
				moSBuilder.bAppend("<option value=\"Arial,sans-serif\">Arial </option>");
				moSBuilder.bAppend("<option value=\"Arial Black\">Arial Black</option>");
				moSBuilder.bAppend("<option value=\"Arial Narrow\">Arial Narrow</option>");
				moSBuilder.bAppend("<option value=\"Comic Sans MS\">Comic Sans MS</option>");
				moSBuilder.bAppend("<option value=\"Courier New\">Courier New</option>");
				moSBuilder.bAppend("<option value=\"System\">System</option>");
				moSBuilder.bAppend("<option value=\"Tahoma\">Tahoma</option>");
				moSBuilder.bAppend("<option value=\"Times New Roman\">Times New Roman</option>");
				moSBuilder.bAppend("<option value=\"Verdana\">Verdana</option>");
				moSBuilder.bAppend("<option value=\"Wingdings\">Wingdings</option>");
				
				//AppendPrintFormFonts
				if (mbCkeckTemplateValue(oclientinfo, "AppendPrintFormFonts"))
				{
					Recordset oRecSet = DataMethods.grsGetDBRecordsetDirect(oclientinfo, "SELECT * FROM tdPrintFormFonts");
					while (!(oRecSet.EOF))
					{
						
						moSBuilder.bAppend("<option value='" + HttpUtility.HtmlEncode(oRecSet.get_Item("FontName").sValue) + "'>" + HttpUtility.HtmlEncode(oRecSet.get_Item("FontDesc").sValue) + "</option>");

						oRecSet.MoveNext();
					}
				}
				
				// Template AdditionalFonts options go last; on any template problem this adds
				// nothing.
				moSBuilder.bAppend(msGetAdditionalFontOptions(oclientinfo));
				moSBuilder.bAppend("</select>");
				
				break;
			case "FontSize":

				moSBuilder.bAppend("<select  style='width:80px' onchange=\"cmdExec(" + sID_Script + ",'fontsize',this[this.selectedIndex].value);this.selectedIndex=0;\">");
				moSBuilder.bAppend("<option selected>" + gsTranslate(oclientinfo, "Größe") + "</option>");
				// Values are the HTML font size steps 1 to 6 passed to the fontsize command, and
				// the captions show the matching point sizes.
				moSBuilder.bAppend("<option value=\"1\">1(8pt)</option>");
				moSBuilder.bAppend("<option value=\"2\">2(10pt)</option>");
				moSBuilder.bAppend("<option value=\"3\">3(12pt)</option>");
				moSBuilder.bAppend("<option value=\"4\">4(14pt)</option>");
				moSBuilder.bAppend("<option value=\"5\">5(18pt)</option>");
				moSBuilder.bAppend("<option value=\"6\">6(24pt)</option>");
				moSBuilder.bAppend("</select>");
				break;
			case "FontStyles":
				string sBlockName = gsTranslate(oclientinfo, "Formatvorlage");
				// formatBlock receives the translated block names themselves as values, except the
				// Normal entry, which is not translated.
				moSBuilder.bAppend("<select  style='width:100px' onchange=\"cmdExec(" + sID_Script + ",'formatBlock',this[this.selectedIndex].value);this.selectedIndex=0\">");
				moSBuilder.bAppend("<option selected>" + sBlockName + "</option>");
				moSBuilder.bAppend("<option value=\"Normal\">Normal</option>");
				sBlockName = gsTranslate(oclientinfo, "Überschrift 1");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Überschrift 2");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Überschrift 3");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Überschrift 4");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Überschrift 5");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Adresse");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Formatiert");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Aufzählung");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				sBlockName = gsTranslate(oclientinfo, "Nummerierte Liste");
				moSBuilder.bAppend("<option value=\"" + sBlockName + "\">" + sBlockName + "</option>");
				moSBuilder.bAppend("</select>");
				break;
			case "PlaceHolders":

				// Called without the newsletter flag, so this dispatcher always shows the general,
				// non-newsletter placeholder list.
				moSBuilder.bAppend(msGetGeneralPlaceHolderHTML(oclientinfo));
				break;
			case "SupportPlaceHolders":

				moSBuilder.bAppend(msGetSupportPlaceHolderHTML(oclientinfo));
				break;
			case "CustomSelect":

				moSBuilder.bAppend(msGetCustomSelectHTML(oclientinfo));
				break;
			case "CustomListCombo":

				// Only this type uses oField; every other case ignores the field node.
				moSBuilder.bAppend(msGetCustomListComboHTML(oclientinfo, ref oField));
				break;
			case "New":

				// mNew receives false as its second argument.
				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"mNew(" + sID_Script + ",false)\" > <img id='imgNew' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/newdoc.gif\"  alt=\"" + gsTranslate(oclientinfo, "Neu") + "\"></div>");
				break;
			case "Undo":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'Undo')\" > <img id='imgUndo' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/undo.gif\"  alt=\"" + gsTranslate(oclientinfo, "Rückgängig") + "\"></div>");
				break;
			case "Redo":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'Redo')\" > <img id='imgRedo' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/redo.gif\"  alt=\"" + gsTranslate(oclientinfo, "Wiederherstellen") + "\"></div>");
				break;
			case "Cut":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'cut')\" > <img id='imgCut' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/cut.gif\"  alt=\"" + gsTranslate(oclientinfo, "Ausschneiden") + "\"></div>");
				break;
			case "Copy":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'copy')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgCopy' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/copy.gif\"  alt=\"" + gsTranslate(oclientinfo, "Kopieren") + "\"></div>");
				break;
			case "Paste":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'paste')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgPaste' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/paste.gif\"  alt=\"" + gsTranslate(oclientinfo, "Einfügen") + "\"></div>");
				break;
			case "Bold":

				// Bold and Italic images go through gsTranslateImage, so their file can vary by
				// language; the other buttons use fixed image paths.
				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'bold')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgBold' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + gsTranslateImage(oclientinfo, "/images/textEditor/Bold_eng.gif") + "\"" + "  alt=\"" + gsTranslate(oclientinfo, "Fett") + "\"></div>");
				break;
			case "Italic":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'italic')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgItalic' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + gsTranslateImage(oclientinfo, "/images/textEditor/Italic_eng.gif") + "\"" + "  alt=\"" + gsTranslate(oclientinfo, "Kursiv") + "\"></div>");
				break;
			case "Underline":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'underline')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgunderline' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/underline.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Unterstrichen") + "\"></div>");
				break;
			case "JustifyLeft":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'justifyleft')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgjustifyleft' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/justifyleft.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Ausrichtung links") + "\"></div>");
				break;
			case "JustifyCenter":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'justifycenter')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgjustifycenter' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/justifycenter.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Ausrichtung Mitte") + "\"></div>");
				break;
			case "JustifyRight":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'justifyright')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgjustifyright' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/justifyright.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Ausrichtung rechts") + "\"></div>");
				break;
			case "JustifyBlock":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"mJustifyBlock(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgjustifyblock' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/justifyblock.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Ausrichtung block") + "\"></div>");
				break;
			case "InsertOrderedList":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'insertorderedlist')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imginsertorderedlist' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/insertorderedlist.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Geordnete Liste") + "\"></div>");
				break;
			case "Outdent":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'outdent')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgOutdent' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/Outdent.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Einzug verkleinern") + "\"></div>");
				break;
			case "Indent":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'indent')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgindent' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/indent.gif\" " + "   alt=\"" + gsTranslate(oclientinfo, "Einzug vergrößern") + "\"></div>");
				break;
			case "InsertUnOrderedList":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'insertunorderedlist')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imginsertunorderedlist' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/insertunorderedlist.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Ungeordnete Liste") + "\"></div>");
				break;
			case "ForeColor":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"foreColor(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgfontColor' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/fontcolor.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Zeichenfarbe") + "\"></div>");
				break;
			case "BackColor":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"backColor(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgbackColor' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/colorpen.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Hintergrundfarbe") + "\"></div>");
				break;
			case "VerticalMode":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"mVerticalMode(" + sID_Script + ",'Right')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgveticalModeRight' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/verticalModeRight.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Vertikalschrift") + "\"></div>");
				break;
			case "SuperScript":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'SuperScript')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgSuperScript' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/SuperScript.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Hochstellen") + "\"></div>");
				break;
			case "SubScript":

				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'SubScript')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgSubScript' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/SubScript.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Tiefstellen") + "\"></div>");
				break;
			case "Tables":

				// Inserts a table through mInsertTable with the fixed arguments 3 and 3.
				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mInsertTable(" + sID_Script + ",3,3)\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imginserttable' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/inserttable.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Tabelle einfügen") + "\"></TD>");
				break;
			case "Frames":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mInsertFrame(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imginsertFrame' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/insertFrame.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Textrahmen einfügen") + "\"></div>");
				break;
			case "CreateLink":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"createLink(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgcreateLink' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/link.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "markierten Text zu Hyperlink") + "\"></div>");
				break;
			case "SearchText":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"gsSearchText(" + sID_Script + ")\" " + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgsearch' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/Search.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Inhalt suchen") + "\"></div>");
				break;
			case "Save":
				// The Save button is emitted only for Internet Explorer; other browsers get
				// nothing for this TYPE.
				if (IsIE)
					moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"Save(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgsave' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/Save.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Inhalt lokal speichern") + "\"></div>");
				break;
			case "InsertDocument":
				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mInsertDocument(" + sID_Script + ")\" " + " onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imginsertdocument' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/insertdocument.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Dokument einfügen") + "\"></div>");
				break;
			case "InsertPublicDocument":
				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mInsertPublicDocument(" + sID_Script + ")\" " + " onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imginsertpublicdocument' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/insertdocument.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Öffenliches Dokument einfügen") + "\"></div>");
				break;
			case "PublishDocuments":
				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mPublishDocuments(" + sID_Script + ")\" " + " onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgdocumentspreview' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/documentspreview.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Voransicht mit Dokumenten") + "\"></div>");
				break;
			case "ResetFormat":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mResetFormat(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgunderline' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/formatReset.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Alle Formatierungen entfernen") + "\"></div>");
				break;
			case "SpellCheck":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mSwitchSpellCheckMode(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgspellcheck' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/spellcheck.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Rechtschreibprüfung") + "\"></div>");
				break;
			case "HTMLView":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"setMode(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imghtmlView' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/htmlView.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Wechsel HTML/Text Ansicht") + "\"></div>");
				break;

			case "TextComponents":

				moSBuilder.bAppend("<DIV class=\"cbtn\" onClick=\"mInsertTextComponent(" + sID_Script + ")\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgTextComponent' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/TextComponent.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Textbaustein einfügen") + "\"></div>");
				break;
				
			case "100Percent":
				
				// Emits a nested empty full-width cell inside the template cell, taking up the
				// free toolbar space.
				moSBuilder.bAppend("<td width='100%'></td>");
				break;
			case "PasteFF":
				
				//Die Sondertaste zum einfügen eines Seitenumbruches
				moSBuilder.bAppend("<div class=\"cbtn\" onClick=\"cmdExec(" + sID_Script + ",'pasteFF')\"" + "  onmousedown=\"button_down(this);\" onmouseup=\"button_up(this);\"" + "><img id='imgPaste' hspace=\"1\" vspace=1 align=absmiddle " + sButtonClass + " src=\"" + oclientinfo.sWebPageRoot + "/images/textEditor/pasteFF.gif\"" + "  alt=\"" + gsTranslate(oclientinfo, "Seitenumbruch einfügen") + "\"></div>");
				break;
		}
		
		return moSBuilder.sString;
	}
} //Class-end
} //Namespace-end
