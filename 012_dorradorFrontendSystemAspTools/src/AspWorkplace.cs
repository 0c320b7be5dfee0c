/*
 * Builds the HTML and JavaScript for a tabbed workplace view of CMS pages, and keeps the database
 * rows that decide which pages each user sees, in what order, and whether they can be customised.
 * sGetHTML loads one recordset of the user's pages through grsGetUserWorkplacePages and hands that
 * same recordset to three builders in turn: script, header tabs, then iframes. Each builder walks
 * the recordset and rewinds it with MoveFirst before returning. Per-page visibility, changeability
 * and order come from mbGetWorkplacePageSettings, which combines user rows, merged group rows,
 * per-user settings and the global UsePermissions flag. The public methods insert, update and
 * delete rows in the workplace tables and create copied CMS layouts, sites and site groups for
 * custom or global pages, reporting failure as false, 0, null or an empty string.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;

using dorrador.FrontendApp.CMS.ASPCMS;
using dorrador.FrontendApp.CMS;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// Holds only static methods and constants, with no instance state, so every call works solely
    /// from the ClientInfo or ASPCMSInfo passed in and from the database.
    /// </summary>
    public class AspWorkplace
    {
        /// <summary>
        /// CSS class names written into the generated markup. The JavaScript emitted by
        /// mbAddJavascript repeats some of these names as string literals (for example 'clsWPLink'
        /// and 'clsWPLinkSelectedUnderline'), so renaming a constant here does not change those
        /// script literals.
        /// </summary>
        private const string wfPageLink = "clsWPLink";
        private const string wfPageLinkSelected = "clsWPLinkSelected";
        private const string wfPageLinkUnderline = "clsWPLinkUnderline";
        private const string wfPageLinkSelectedUnderline = "clsWPLinkSelectedUnderline";

        /// <summary>
        /// Classes for the header cells. The selected class marks the tab of the page whose
        /// Selected field is set. The last header cell is written with the literal class name
        /// "clsWPHeaderLastColumn" rather than through this constant.
        /// </summary>
        private const string wfHeaderColumn = "clsWPHeaderColumn";
        private const string wfHeaderColumnSelected = "clsWPHeaderColumnSelected";
        private const string wfHeaderLastColumn = "clsWPHeaderLastColumn";

        /// <summary>
        /// wfTable styles the table that wraps the iframes. wfCmd and wfCmdUnderline are the normal
        /// and hover classes of the command links in the header, swapped by onmouseover/onmouseout
        /// only when the UI version is below 60.
        /// </summary>
        private const string wfTable = "clsWPTable";
        private const string wfCmd = "clsWPCmd";
        private const string wfCmdUnderline = "clsWPCmdUnderline";


        #region "Private Methods"
        /// <summary>
        /// Appends one iframe per page record, all inside a single table cell. Only the selected
        /// page gets its real CMS link as src. Every other frame starts on empty.htm with
        /// display:none, and the script from mbAddJavascript loads it the first time its tab is
        /// shown. Returns false if an exception is caught and logged, and oHTML is then left
        /// unchanged because the markup is built in a private buffer first.
        /// </summary>
        private static bool mbAddWorkplacePages(ASPCMSInfo oInfo, FastString oHTML, Recordset rsPages)
        {
            // Erstellt die Seiten
            FastString oString = new FastString();
            try
            {
                string sFrameScrolling = null, sFrameStyle = null;
                // Internet Explorer gets scrolling="no" plus hidden overflow on both axes. Other
                // browsers get no scrolling attribute and vertical auto overflow, so their frames
                // can scroll vertically.
                if (ToolFunctions.gbIsIE(oInfo.oClientInfo))
                {
                    sFrameScrolling = " scrolling=\"no\" ";
                    sFrameStyle = "overflow-y:hidden;overflow-x:hidden;";
                } // End If
                else
                {
                    sFrameScrolling = "";
                    sFrameStyle = "overflow-y:auto;overflow-x:hidden;";
                } // End If

                // All markup is built in oString and copied into oHTML only after the whole loop
                // succeeds, so a failure part-way leaves no half-written table in the caller's
                // buffer.
                oString.bAppend("<TABLE cellpadding=0 cellSpacing=0 class=\"" + wfTable + "\"><TR><TD>" + StringFunctions.vbCrLf());
                while (!rsPages.EOF)
                {
                    // The template is appended with $01 to $04 placeholders and then filled by
                    // bReplace before the next iteration appends another copy. This order is
                    // required: earlier copies have already been replaced, so only the newest
                    // template still holds placeholders. Moving the replacements after the loop
                    // would give every frame the first record's values. The frame id and name are
                    // "fra" plus PageName, which the script looks up with getElementById.
                    oString.bAppend("<iframe " + sFrameScrolling + " id=$01 name=$01 width=$03 height=$03 border=0 frameborder=0 src=\"$02\" style=\"$04\" ></iframe>" + StringFunctions.vbCrLf());
                    // Selected is set to -1 by grsGetUserWorkplacePages for exactly one record
                    // (the remembered last page or else the first row), so only that frame is
                    // loaded and visible when the page first renders.
                    if (Convert.ToBoolean((rsPages.get_Fields("Selected").bValue)))
                    {
                        oString.bReplace("$01", "fra" + rsPages.get_Fields("PageName").sValue);
                        oString.bReplace("$02", msGetWorkplacePageLink(oInfo, rsPages.get_Fields("CMSGroupID").lValue, rsPages.get_Fields("CMSSiteID").lValue));
                        oString.bReplace("$03", "100%");
                        oString.bReplace("$04", sFrameStyle + "background:transparent;");
                    } // End If
                    else
                    {
                        oString.bReplace("$01", "fra" + rsPages.get_Fields("PageName").sValue);
                        // The placeholder source must end in "/empty.htm". The generated
                        // mShowWorkplacePage compares the last 10 characters of a frame's src with
                        // '/empty.htm' to decide whether to load the real page.
                        oString.bReplace("$02", oInfo.oClientInfo.sWebPageRoot + "/empty.htm");
                        oString.bReplace("$03", "100%");
                        oString.bReplace("$04", sFrameStyle + "display:none;background:transparent;");
                    } // End If

                    rsPages.MoveNext();
                } // Wend
                // Rewinds the shared recordset, because sGetHTML passes the same instance to all
                // three builders and each one reads it from the first record.
                rsPages.MoveFirst();

                oString.bAppend("</TD></TR></TABLE>" + StringFunctions.vbCrLf());

                oHTML.bAppend(oString.sString);

                return true;
            } // End Try
            catch (Exception exc)
            {
                // Errors are logged with the message only. The caller sees false, and sGetHTML
                // turns that into an empty result.
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
            finally
            {
                // Clears and drops the buffer on success and on failure alike. The text has
                // already been copied into oHTML by then.
                if (oString != null)
                {
                    oString.bClear();
                    oString = null;
                } // End If
            } // End Finally
        } // End With

        /// <summary>
        /// Writes the tab row, one cell and link per page record, and then a last cell holding the
        /// command links. b50 selects between two layouts. When b50 is true, the last cell gets a
        /// refresh icon and a settings icon. When it is false, it gets a text link for register
        /// configuration and per-page "Standard"/"Layout" links instead. The column and link ids
        /// use the same PageName values as the frames, so the script can switch tabs by name.
        /// </summary>
        private static bool mbAddWorkplaceHeaders(ClientInfo oClientInfo, FastString oHTML, Recordset rsPages, bool b50)
        {
            FastString oString = new FastString();
            string sPageLink = string.Empty;
            string sHeaderTD = string.Empty;
            // UI versions below 60 get inline hover handlers and cursor styles. Versions 60 and
            // above rely on stylesheet classes alone.
            int iUIVersion = Tools.glGetUIVersion(oClientInfo);

            try
            {
                oString.bAppend("<TABLE width=\"100%\" cellpadding=0 cellSpacing=0 class=\"clsWPHeaderContainer\"><TR>" + StringFunctions.vbCrLf());
                while (!rsPages.EOF)
                {
                    // The selected page gets the selected link and header classes. Every other tab
                    // starts with the plain classes, and mShowWorkplacePage swaps them at runtime.
                    if ((Convert.ToBoolean((rsPages.get_Fields("Selected").bValue))) == true)
                    {
                        sPageLink = wfPageLinkSelected;
                        sHeaderTD = wfHeaderColumnSelected;
                    }
                    else
                    {
                        sPageLink = wfPageLink;
                        sHeaderTD = wfHeaderColumn;
                    } // End If

                    // Ids col<PageName> and lnk<PageName> must match the ids the generated script
                    // builds as 'col' + sPage and 'lnk' + sPage. Clicking the link calls
                    // mShowWorkplacePage with the raw PageName.
                    oString.bAppend("<TD id=col$01 width=\"1px\" class=\"$02\">" + StringFunctions.vbCrLf());
                    oString.bAppend("<A id=lnk$01 ");
                    oString.bAppend("class=\"$03\" onclick=\"mShowWorkplacePage('$01')\">");
                    oString.bAppend("<nobr>");
                    oString.bAppend("$04");
                    oString.bAppend("</nobr>");
                    oString.bAppend("</A></TD>" + StringFunctions.vbCrLf());
                    oString.bReplace("$01", rsPages.get_Fields("PageName").sValue);
                    oString.bReplace("$02", sHeaderTD);
                    oString.bReplace("$03", sPageLink);
                    // The page description is translated for the user's language and then
                    // HTML-encoded, so markup characters in a translation appear as text in the
                    // tab.
                    oString.bReplace("$04", HttpUtility.HtmlEncode(Dictionary.gsTranslate(oClientInfo, rsPages.get_Fields("PageDesc").sValue)));

                    rsPages.MoveNext();
                } // Wend
                // Rewinds the recordset for the non-b50 loop further down and for
                // mbAddWorkplacePages, which reads it after this method.
                rsPages.MoveFirst();

                oString.bAppend("<TD class=\"clsWPHeaderLastColumn\">" + StringFunctions.vbCrLf());

                // The labels for the Standard, Layout, register and refresh commands are
                // translated together in one call. Index 2 is switched to the longer "Register
                // anpassen" text for the b50 layout before translation, so the translated text
                // matches that layout.
                string[] sLang = { "Standard", "Layout", "Register", "Aktualisieren" };
                if (b50 == true)
                    sLang[2] = "Register anpassen";

                // The array is passed by ref and its entries are replaced by their translations.
                // Later code reads sLang[0] to sLang[3] and overwrites two of them with image
                // markup.
                Dictionary.gbTranslateArray(oClientInfo, ref sLang);

                // Refresh command for the b50 layout. The translated label becomes the title of a
                // refresh.svg image, and clicking the link calls mRefreshWorkplaceInfo, which is
                // not defined in the script this class emits.
                if (b50 == true)
                {
                    oString.bAppend("<nobr>");
                    string strhandCursor = ""; //cursor style=\"cursor:hand\" fehlt im chrome bei <img --> von 311158-01 übernommen
                    // With UI versions below 60 the icon also gets a hover background colour and a
                    // hand cursor. From 60 upward strhandCursor stays empty.
                    if (iUIVersion < 60) strhandCursor = "onmouseover=\"this.style.backgroundColor='#a0d0ff'\" onmouseout=\"this.style.backgroundColor=''\" style=\"cursor:hand\" ";
                    // Double quotes are turned into &quot; because the label is placed inside a
                    // title="..." attribute.
                    sLang[3] = StringFunctions.Replace(sLang[3], "\"", "&quot;", true);
                    sLang[3] = "<img src=\"" + oClientInfo.sWebPageRoot + "/images/workplace80/refresh.svg\" " + strhandCursor + " title=\"" + sLang[3] + "\" class=\"wpHeaderButton\" >";
                    oString.bAppend("<a id=cmdConfigure class='$01'");
                    // Below UI version 60 the link swaps between wfCmd and wfCmdUnderline on
                    // hover. The $01/$02 placeholders are filled by the replacements right after
                    // the link is appended.
                    if (iUIVersion < 60) oString.bAppend(" style=\"padding-right:0px\" onmouseover=\"this.className='$02';\" onmouseout=\"this.className='$01';\" ");
                    oString.bAppend(" onclick=\"mRefreshWorkplaceInfo();\">");

                    oString.bAppend(sLang[3] + "</a>" + StringFunctions.vbCrLf());
                    oString.bReplace("$01", wfCmd);
                    oString.bReplace("$02", wfCmdUnderline);
                } // End If

                // For the b50 layout the register label in sLang[2] is turned into a settings.svg
                // image in the same way as the refresh label. The permission check below then
                // decides whether this image is written as a link or left out.
                if (b50 == true)
                {
                    string strhandCursor = ""; //cursor style=\"cursor:hand\" fehlt im chrome bei <img --> von 311158-01 übernommen
                    if (iUIVersion < 60) strhandCursor = "onmouseover=\"this.style.backgroundColor='#a0d0ff'\" onmouseout=\"this.style.backgroundColor=''\" style=\"cursor:hand\" ";
                    // Quotes in the translated register label become &quot; because the label is
                    // placed inside the title attribute of the image.
                    sLang[2] = StringFunctions.Replace(sLang[2], "\"", "&quot;", true);
                    sLang[2] = "<img src=\"" + oClientInfo.sWebPageRoot + "/images/workplace80/settings.svg\" " + strhandCursor + " title=\"" + sLang[2] + "\" class=\"wpHeaderButton\" >";
                } // End If

                // Only users who pass the ChangeRegistersOnWorkplace task check get the link that
                // opens the configuration dialog. The extra strings are passed through to the
                // permission check as written.
                if (Permissions.gbCheckTaskPermission(oClientInfo, "ChangeRegistersOnWorkplace", "", "Register anpassen auf Arbeitsplatzfenster"))
                {
                    oString.bAppend("<a id=cmdConfigure class='$01'");
                    if (iUIVersion < 60) oString.bAppend("style=\"padding-left:2px\" onmouseover=\"this.className='$02';\" onmouseout=\"this.className='$01';\" ");
                    oString.bAppend("onclick=\"mOpenWorkplaceConfiguration();\">");
                    oString.bAppend(sLang[2] + "</a>" + StringFunctions.vbCrLf());
                } // End If
                else
                {
                    // Without the permission a non-breaking space span takes the link's place, so
                    // the cell is not left empty.
                    oString.bAppend("<span class='$01'>&nbsp</span>");
                } // End If

                // Fills the $01/$02 placeholders of the configuration link or span. In the b50
                // layout, the refresh link's placeholders were already filled earlier.
                oString.bReplace("$01", wfCmd);
                oString.bReplace("$02", wfCmdUnderline);

                // The b50 layout only closes the nobr opened for the icons. The else branch adds a
                // line break and the per-page Standard/Layout links.
                if (b50 == true)
                    oString.bAppend("</nobr>");

                else
                {
                    // Writes a Standard/Layout pair for every changeable page, all at once, and
                    // hides every pair except the selected page's with display:none.
                    // mShowWorkplacePage later hides and shows these pairs by the ids
                    // cmd<PageName>Standard and cmd<PageName>Adapt.
                    string sUserLayoutDisplay = string.Empty;
                    oString.bAppend("<br><nobr>");
                    while (!rsPages.EOF)
                    {
                        if (!Convert.ToBoolean(rsPages.get_Fields("Selected").bValue))
                        {
                            sUserLayoutDisplay = "style='display:none;'";
                        } // End If
                        else
                        {
                            sUserLayoutDisplay = string.Empty;
                        } // End If
                        // Changeable holds -1 when mbGetWorkplacePageSettings reported the page as
                        // changeable, because grsGetUserWorkplacePages stores it through glCInt. A
                        // page without that value gets no command links.
                        if (rsPages.get_Fields("Changeable").lValue == -1)
                        {
                            // The Standard link, which resets to the default layout, is written
                            // only when the user already has a personal CMS site for the page
                            // (CMSSiteID > 0). Pages reached only through a group row always carry
                            // CMSSiteID 0 from the query, so they show only the Layout link.
                            if (rsPages.get_Fields("CMSSiteID").lValue > 0)
                            {
                                oString.bAppend("<a id=cmd$01Standard $02 class='$03' ");
                                if (iUIVersion < 60) oString.bAppend(" onmouseover=\"this.className='$04';\" onmouseout=\"this.className='$03';\" ");
                                oString.bAppend(" onclick=\"mOnWorkplaceDefault('$05')\">" + sLang[0] + "</a>" + StringFunctions.vbCrLf());
                            } // End If
                            oString.bAppend("<a id=cmd$01Adapt $02 class='$03' ");
                            if (iUIVersion < 60) oString.bAppend(" onmouseover=\"this.className='$04';\" onmouseout=\"this.className='$03';\" ");
                            oString.bAppend(" onclick=\"mOnWorkplaceAdapt('$05');\">" + sLang[1] + "</a>" + StringFunctions.vbCrLf());

                            // Replacement follows each append, as in the iframe builder. $01 and
                            // $05 both receive PageName, one for the element id and one for the
                            // JavaScript call argument.
                            oString.bReplace("$01", rsPages.get_Fields("PageName").sValue);
                            oString.bReplace("$02", sUserLayoutDisplay);
                            oString.bReplace("$03", wfCmd);
                            oString.bReplace("$04", wfCmdUnderline);
                            oString.bReplace("$05", rsPages.get_Fields("PageName").sValue);
                        } // End If
                        rsPages.MoveNext();
                    } // Wend
                    rsPages.MoveFirst();

                    oString.bAppend("</nobr>");
                } // End If

                oString.bAppend("</TD>" + StringFunctions.vbCrLf());
                oString.bAppend("</TR></TABLE>" + StringFunctions.vbCrLf());

                oHTML.bAppend(oString.sString);

                return true;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
            finally
            {
                if (oString != null)
                {
                    oString.bClear();
                    oString = null;
                } // End If
            } // End Finally
        } // End With

        /// <summary>
        /// Emits one script block that defines mShowWorkplacePage, mRefreshWorkplacePage,
        /// mChangeMouseClass, mOnWorkplaceDefault, mOnWorkplaceAdapt and
        /// mOpenWorkplaceConfiguration. The first two are unrolled per page record, so their bodies
        /// contain one statement group per page from the recordset. The rest are fixed text apart
        /// from the configuration URL expression.
        /// </summary>
        private static bool mbAddJavascript(ASPCMSInfo oInfo, FastString oHTML, Recordset rsPages, bool b50)
        {
            FastString oContent = new FastString();

            try
            {
                oContent.bAppend("<script LANGUAGE=\"JavaScript\">" + StringFunctions.vbCrLf());
                // mShowWorkplacePage first hides every frame and resets every tab to the plain
                // classes, then shows the requested page. Because the hiding is written out for
                // each known page name, a page missing from the recordset at render time cannot be
                // switched to.
                oContent.bAppend("function mShowWorkplacePage(sPage){");
                //Frames verstecken, Header Links anpassen
                while (!rsPages.EOF)
                {
                    oContent.bAppend("document.getElementById(\"fra$01\").style.display = 'none';" + StringFunctions.vbCrLf());

                    oContent.bAppend("document.getElementById(\"lnk$01\").className = 'clsWPLink';" + StringFunctions.vbCrLf());
                    oContent.bAppend("document.getElementById(\"col$01\").className = 'clsWPHeaderColumn';" + StringFunctions.vbCrLf());
                    // The Standard/Adapt links exist only in the non-b50 header layout. Standard
                    // is hidden only for pages that got it (CMSSiteID > 0), mirroring the
                    // conditions in mbAddWorkplaceHeaders, so getElementById never returns null
                    // for these lines.
                    if (b50 == false)
                    {
                        if (rsPages.get_Fields("Changeable").lValue == -1)
                        {
                            if (rsPages.get_Fields("CMSSiteID").lValue > 0)
                                oContent.bAppend("document.getElementById(\"cmd$01Standard\").style.display='none';" + StringFunctions.vbCrLf());
                            oContent.bAppend("document.getElementById(\"cmd$01Adapt\").style.display='none';" + StringFunctions.vbCrLf());
                        } // End If
                    } // End If
                    // Fills $01 for the statements appended in this iteration. Statements from
                    // earlier iterations have already been filled, so each group refers to its own
                    // page.
                    oContent.bReplace("$01", rsPages.get_Fields("PageName").sValue);
                    oContent.bAppend("gSetUserPreference('Workplace_LastPage', sPage, false, false);" + StringFunctions.vbCrLf());

                    rsPages.MoveNext();
                } // Wend
                rsPages.MoveFirst();

                // Lazy loading: a frame whose src still ends in '/empty.htm' (10 characters, hence
                // gsRight(...,10)) has never been shown, so mRefreshWorkplacePage loads its real
                // link before the frame is made visible.
                oContent.bAppend("var sWPPageSrc = document.getElementById('fra' + sPage).src;" + StringFunctions.vbCrLf());
                oContent.bAppend("if(gsRight(sWPPageSrc,10) == '/empty.htm'){");
                oContent.bAppend("mRefreshWorkplacePage(sPage);");
                oContent.bAppend("}" + StringFunctions.vbCrLf());
                oContent.bAppend("document.getElementById('fra' + sPage).style.display = '';" + StringFunctions.vbCrLf());
                oContent.bAppend("document.getElementById('lnk' + sPage).className = 'clsWPLinkSelectedUnderline';" + StringFunctions.vbCrLf());
                oContent.bAppend("document.getElementById('col' + sPage).className = 'clsWPHeaderColumnSelected';" + StringFunctions.vbCrLf());
                // These calls are wrapped in try/catch because the Standard and Adapt elements may
                // not exist for the chosen page, for example when it is not changeable or when the
                // b50 layout is used.
                oContent.bAppend("try{document.getElementById('cmd' + sPage + 'Standard').style.display='';}catch(e){}" + StringFunctions.vbCrLf());
                oContent.bAppend("try{document.getElementById('cmd' + sPage + 'Adapt').style.display='';}catch(e){}" + StringFunctions.vbCrLf());

                // After MoveFirst this is the first record, so mOnChangeRegister always receives
                // the first page's frame name, whatever page was chosen. The call is wrapped in
                // try/catch so a missing function does not stop the tab switch. With an empty
                // recordset the call is not emitted.
                if (rsPages.EOF == false)
                {
                    oContent.bAppend("try{mOnChangeRegister('fra" + rsPages.get_Fields("PageName").sValue + "')}" + StringFunctions.vbCrLf());
                    oContent.bAppend("catch(e){}" + StringFunctions.vbCrLf());
                } // End If
                oContent.bAppend("}" + StringFunctions.vbCrLf());

                //Refresh
                oContent.bAppend("function mRefreshWorkplacePage(sPage){" + StringFunctions.vbCrLf());
                while (!rsPages.EOF)
                {
                    // The generated function is a chain of if-blocks, one per page, and each sets
                    // that page's frame src. An unknown sPage matches none of them and does
                    // nothing.
                    oContent.bAppend("if('fra' + sPage == 'fra" + rsPages.get_Fields("PageName").sValue + "'){" + StringFunctions.vbCrLf());
                    // The link is worked out on the server while the HTML is built, through the
                    // same msGetWorkplacePageLink used for the initially selected frame, so a
                    // refresh reloads the URL fixed at render time.
                    oContent.bAppend("document.getElementById(\"fra" + rsPages.get_Fields("PageName").sValue + "\").src = '" + msGetWorkplacePageLink(oInfo, rsPages.get_Fields("CMSGroupID").lValue, rsPages.get_Fields("CMSSiteID").lValue) + "';" + StringFunctions.vbCrLf());
                    oContent.bAppend("}" + StringFunctions.vbCrLf());

                    rsPages.MoveNext();
                } // Wend
                rsPages.MoveFirst();
                oContent.bAppend("}");

                //Enable Underline:
                oContent.bAppend("function mChangeMouseClass(oCtrl){" + StringFunctions.vbCrLf());
                // Swaps each link class for its underlined counterpart and back, so calling it on
                // mouseover and again on mouseout restores the original class. Classes other than
                // the four listed are left as they are.
                oContent.bAppend("if(oCtrl.className=='clsWPLink'){oCtrl.className='clsWPLinkUnderline'}" + StringFunctions.vbCrLf());
                oContent.bAppend("else if(oCtrl.className=='clsWPLinkSelected'){oCtrl.className='clsWPLinkSelectedUnderline'}" + StringFunctions.vbCrLf());
                oContent.bAppend("else if(oCtrl.className=='clsWPLinkSelectedUnderline'){oCtrl.className='clsWPLinkSelected'}" + StringFunctions.vbCrLf());
                oContent.bAppend("else if(oCtrl.className=='clsWPLinkUnderline'){oCtrl.className='clsWPLink'}}" + StringFunctions.vbCrLf());

                //Default Click:
                oContent.bAppend("function mOnWorkplaceDefault(sPage){" + StringFunctions.vbCrLf());
                // Asks WorkplaceInfoData.aspx to reset the page to its default, then calls
                // mRefreshWorkplaceInfo. The return value of the server call is ignored.
                oContent.bAppend("gsCallServerMethod('WorkplaceInfoData.aspx?Cmd=SetWorkplacePageDefault&PageName=' + sPage, '');" + StringFunctions.vbCrLf());
                oContent.bAppend("mRefreshWorkplaceInfo('');}" + StringFunctions.vbCrLf());

                //Adopt Page Click:
                oContent.bAppend("function mOnWorkplaceAdapt(sPage){" + StringFunctions.vbCrLf());
                // The server command returns a layout id. An empty string means nothing is opened,
                // otherwise the section designer is called with that id and the workplace info is
                // refreshed. In this class, glSetWorkplacePageCustom returns a layout id in the
                // same way, with 0 on failure.
                oContent.bAppend("var sLayoutID = gsCallServerMethod('WorkplaceInfoData.aspx?Cmd=SetWorkplacePageCustom&PageName=' + sPage, '');" + StringFunctions.vbCrLf());
                oContent.bAppend("if(sLayoutID != ''){" + StringFunctions.vbCrLf());
                oContent.bAppend("gbCallSectionDesigner(1000, sLayoutID, 1);" + StringFunctions.vbCrLf());
                oContent.bAppend("mRefreshWorkplaceInfo('');}" + StringFunctions.vbCrLf());
                oContent.bAppend("}" + StringFunctions.vbCrLf());

                //Open Configuration:
                string sURL = "msWebPageRoot + '/ie50/system/workplace/WorkplaceOptions/WorkplaceOptionsMain.aspx?ClientID=' + msClientID";
                oContent.bAppend("function mOpenWorkplaceConfiguration(){" + StringFunctions.vbCrLf());
                // sURL holds JavaScript source, not a URL: msWebPageRoot and msClientID are
                // client-side variables joined in the browser. The modal callback refreshes the
                // workplace only when the dialog returns exactly 'OK;'.
                oContent.bAppend("  gCallModalWindow(" + sURL + ",'WorkplaceOptions','',false, function(sRes){" + StringFunctions.vbCrLf());
                oContent.bAppend("if(sRes == 'OK;'){mRefreshWorkplaceInfo('');}" + StringFunctions.vbCrLf());
                oContent.bAppend("});" + StringFunctions.vbCrLf());
                oContent.bAppend("}" + StringFunctions.vbCrLf());
                oContent.bAppend("</script>" + StringFunctions.vbCrLf());

                // As in the other builders, the script is copied into oHTML only after every part
                // has been generated without an exception.
                oHTML.bAppend(oContent.sString);

                return true;
            }
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            }
            finally
            {
                if (oContent != null)
                {
                    oContent.bClear();
                    oContent = null;
                } // End If
            } // End Finally
        } // End Function

        /// <summary>
        /// Starts from the CMS action link for the given site and group, then rewrites it for the
        /// current client. The cached client id becomes the client's sClientID, the SSL web root
        /// becomes the final SSL root, and the generic web root becomes the client's own root. It
        /// then appends IsWorkplace=-1 as an extra query parameter. Each replacement is called with
        /// true as its last argument.
        /// </summary>
        private static string msGetWorkplacePageLink(ASPCMSInfo oInfo, int lCMSGroupID, int lCMSSiteID)
        {
            string sPageLink = ASPCMSFunctions.gsActionCMS(oInfo, lCMSSiteID, lCMSGroupID, oInfo.bSSL);
            sPageLink = StringFunctions.Replace(sPageLink, (string)oInfo.wfCacheClientID, (string)oInfo.oClientInfo.sClientID, true);
            sPageLink = StringFunctions.Replace(sPageLink, (string)oInfo.sWebPageRootSSL, (string)oInfo.sWebPageRootSSLFinal, true);
            sPageLink = StringFunctions.Replace(sPageLink, (string)oInfo.sWebPageRoot, (string)oInfo.oClientInfo.sWebPageRoot, true);
            sPageLink = sPageLink + "&IsWorkplace=-1";
            return sPageLink;
        } // End Function

        /// <summary>
        /// Convenience overload for callers that need neither ShowType nor ChangeType. It passes
        /// local dummies to the full overload and returns its result.
        /// </summary>
        private static bool mbGetWorkplacePageSettings(ClientInfo oClientInfo, string sPageName, ref bool bChangeable, ref bool bShowPage, ref Int32 lPageIndex)
        {
            Int32 lShowType = 0;
            Int32 lChangeType = 0;

            return mbGetWorkplacePageSettings(oClientInfo, sPageName, ref lShowType, ref lChangeType, ref bChangeable, ref bShowPage, ref lPageIndex);
        } // End Function

        /// <summary>
        /// Overload that also returns ShowType but discards ChangeType. grsGetUserWorkplacePages
        /// uses it to fill the ShowType column.
        /// </summary>
        private static bool mbGetWorkplacePageSettings(ClientInfo oClientInfo, string sPageName, ref Int32 lShowType, ref bool bChangeable, ref bool bShowPage, ref Int32 lPageIndex)
        {
            Int32 lChangeType = 0;
            return mbGetWorkplacePageSettings(oClientInfo, sPageName, ref lShowType, ref lChangeType, ref bChangeable, ref bShowPage, ref lPageIndex);
        } // End Sub

        /// <summary>
        /// Works out, for the current user and one page, the show type, change type, whether the
        /// page can be customised, whether it is shown, and its order index. The user's own row in
        /// tdWorkplacePageUsers takes priority over group rows. Per-user rows in
        /// tdWorkplaceUserSettings can then override visibility and index. When the UsePermissions
        /// property is off, a separate block near the end overwrites changeability and visibility.
        /// Returns false only when an exception is caught and logged.
        /// </summary>
        private static bool mbGetWorkplacePageSettings(ClientInfo oClientInfo, string sPageName, ref Int32 lShowType, ref Int32 lChangeType, ref bool bChangeable, ref bool bShowPage, ref Int32 lPageIndex)
        {
            FastRecordset oFastRecordset = null;

            // Defaults apply when nothing is found: show type 0, change type 0, not changeable,
            // shown. Show type 0 later forces bShowPage to false, so a page with no user or group
            // row ends up hidden unless the UsePermissions block changes it.
            lShowType = 0;
            lChangeType = 0;
            bChangeable = false;
            bShowPage = true;

            try
            {
                // Reads the current user's own assignment for the page. The string joins its
                // conditions with "AND" directly after the quoted value returned by gsStr2Sql.
                oFastRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "ShowType,ChangeType", "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName), "", "");
                if (oFastRecordset.EOF == true)
                {
                    // Without a personal row, both show and change type come from the user's
                    // groups. If no group row exists either, the zero defaults set above stay.
                    mbGetWorkplacePageGroupSettings(oClientInfo, sPageName, ref lShowType, ref lChangeType);
                } // End If
                else
                {
                    // Fields are read by position, in the order of the select list
                    // "ShowType,ChangeType": 0 is ShowType and 1 is ChangeType.
                    lShowType = oFastRecordset.get_Fields(0).lValue;
                    lChangeType = oFastRecordset.get_Fields(1).lValue;
                    // A personal change type of 1 is replaced by the merged group change type,
                    // while the personal show type is kept. If the user has no matching group
                    // rows, the value stays 1.
                    if (lChangeType == 1)
                        mbGetWorkplacePageGroupSettings(oClientInfo, sPageName, ref lChangeType);
                } // End If

                // The page-level Changeable flag in tdWorkplacePages, defaulting to false, is a
                // precondition: a page not changeable there cannot become changeable through user
                // or group rows.
                bChangeable = DataMethods.gbGetDBValue(oClientInfo, "Changeable", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName), false);
                // Resulting rules: page not changeable, or change type still 1, gives change type
                // 0 and not changeable. Page changeable with change type 0 gives not changeable.
                // Page changeable with any other change type, for example 2, stays changeable.
                if ((!bChangeable) | (lChangeType == 1))
                {
                    lChangeType = 0;
                    bChangeable = false;
                } // End If
                else
                {
                    if (lChangeType == 0) bChangeable = false;
                } // End If

                // Show type 1 means visible by default: a missing per-user settings row gives
                // true, and an existing row's ShowPage is read with true as its default.
                if (lShowType == 1)
                {
                    if (DataMethods.gbDBExists(oClientInfo, "UserName", "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName)) == false)
                        bShowPage = true;
                    else
                        bShowPage = DataMethods.gbGetDBValue(oClientInfo, "ShowPage", "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName), true);
                } // End If
                else if (lShowType == 3)
                {
                    // Show type 3 is the reverse: a missing settings row gives false, and an
                    // existing row's ShowPage is read with false as its default. Any other show
                    // type keeps the earlier value of bShowPage (true) until the check on show
                    // type 0.
                    if (DataMethods.gbDBExists(oClientInfo, "UserName", "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName)) == false)
                        bShowPage = false;
                    else
                        bShowPage = DataMethods.gbGetDBValue(oClientInfo, "ShowPage", "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName), false);
                } // End If

                // The user's own order index is read first, with 0 meaning no per-user index is
                // stored.
                lPageIndex = DataMethods.glGetDBValue(oClientInfo, "PageIndex", "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName), 0);
                // Show type 0 overrides every result above and hides the page, unless the
                // UsePermissions block below resets visibility.
                if (lShowType == 0) bShowPage = false;
                // Falls back to the page's global PageIndex when the user has none. For example,
                // with no settings row and a page index of 10200 in tdWorkplacePages, lPageIndex
                // becomes 10200.
                if (lPageIndex == 0) lPageIndex = DataMethods.glGetDBValue(oClientInfo, "PageIndex", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName), 0);

                // When tsSecBaseData's UsePermissions property is false, or missing and so
                // defaulting to false, the user and group rules are overruled for both
                // changeability and visibility.
                bool bNoPermissions = (DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tsSecBaseData", "PropertyName=" + DataTools.gsStr2Sql("UsePermissions"), false) == false);
                if (bNoPermissions == true)
                {
                    // Without permissions, changeability follows only the page-level flag. A
                    // changeable page gets change type 2 and any other gets 0.
                    bChangeable = DataMethods.gbGetDBValue(oClientInfo, "Changeable", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName), false);
                    if (bChangeable)
                    {
                        lChangeType = 2;
                    }
                    else { lChangeType = 0; }

                    // Show type 3 stays opt-in: the page is shown only if a settings row with
                    // ShowPage=-1 exists. Every other show type is rewritten to 1 and the page is
                    // shown unless a row with ShowPage=0 exists. Even a show type of 0 therefore
                    // yields a visible page here.
                    if (lShowType == 3)
                    {
                        bShowPage = DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName) + " AND ShowPage=-1");
                    }
                    else
                    {
                        lShowType = 1;
                        bShowPage = !(DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser) + "AND PageName=" + DataTools.gsStr2Sql(sPageName) + " AND ShowPage=0"));
                    } // End If
                } // End If


                return true;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
            finally
            {
                if (oFastRecordset != null)
                {
                    oFastRecordset.Close();
                    oFastRecordset = null;
                } // End If
            } // End Finally
        } // End Function

        /// <summary>
        /// Overload for callers that need only the merged group change type. The merged show type
        /// goes into a discarded local.
        /// </summary>
        private static bool mbGetWorkplacePageGroupSettings(ClientInfo oClientInfo, string sPageName, ref Int32 lChangeType)
        {
            Int32 lShowType = 0;
            return mbGetWorkplacePageGroupSettings(oClientInfo, sPageName, ref lShowType, ref lChangeType);
        } // End Function

        /// <summary>
        /// Merges the rows for one page from every group the current user belongs to. Show type and
        /// change type are merged separately by the same rule. The out values are written only when
        /// at least one row produced a result, so with no groups, no rows or an exception the
        /// caller's values stay as they were.
        /// </summary>
        private static bool mbGetWorkplacePageGroupSettings(ClientInfo oClientInfo, string sPageName, ref Int32 lShowType, ref Int32 lChangeType)
        {
            FastRecordset oFastRecordset = null;

            // -1 marks "no row seen yet". Because the merge replaces -1 with the first row's
            // value, any value a row holds is taken on the first step.
            Int32 lShowType_Temp = (Int32)(-1);
            Int32 lChangeType_Temp = (Int32)(-1);

            try
            {
                // The group list is inserted directly into an SQL IN (...) clause below. An empty
                // string means the user has no groups, and the method returns true without
                // changing anything.
                string sGroupName = PermissionInfos.gsGetUserGroups(oClientInfo, (string)oClientInfo.oClientProperties.sCurrentUser, false, true);
                if (sGroupName.Length == 0)
                    return true;

                // The select list "ShowType, ChangeType" fixes field 0 as ShowType and field 1 as
                // ChangeType for the loop.
                oFastRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "ShowType, ChangeType", "tdWorkplacePageUserGroups", "PageName=" + DataTools.gsStr2Sql(sPageName) + "AND GroupName IN (" + sGroupName + ")", "", "");
                if (oFastRecordset.EOF == true)
                    return true;

                // Merge rule for each value: 0 is final once reached; 2 can only be replaced by 0;
                // 1 or -1 is replaced by whatever the next row holds; any other value stays. For
                // example, rows 1, 2, 0 give -1→1→2→0, and rows 2, 1 give -1→2 and then stay 2
                // because 2 only gives way to 0.
                while (!oFastRecordset.EOF)
                {
                    if (lShowType_Temp != 0)
                        if (lShowType_Temp == 2 & oFastRecordset.get_Fields(0).lValue == 0)
                            lShowType_Temp = oFastRecordset.get_Fields(0).lValue;
                        else if (lShowType_Temp == 1 | lShowType_Temp == -1)
                            lShowType_Temp = oFastRecordset.get_Fields(0).lValue;
                    if (lChangeType_Temp != 0)
                        if ((lChangeType_Temp == 2 & oFastRecordset.get_Fields(1).lValue == 0))
                            lChangeType_Temp = oFastRecordset.get_Fields(1).lValue;
                        else if (lChangeType_Temp == 1 | lChangeType_Temp == -1)
                            lChangeType_Temp = oFastRecordset.get_Fields(1).lValue;
                    oFastRecordset.MoveNext();
                } // Wend
                oFastRecordset.Close();

                // Copies the merged values back only if they moved off the -1 sentinel. After at
                // least one row they always have, since the first row replaces -1.
                if (!(lShowType_Temp == -1))
                    lShowType = lShowType_Temp;
                if (!(lChangeType_Temp == -1))
                    lChangeType = lChangeType_Temp;

                return true;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
            finally
            {
                if (oFastRecordset != null)
                {
                    oFastRecordset.Close();
                    oFastRecordset = null;
                } // End If
            } // End Finally
        } // End Function

        /// <summary>
        /// Finds the CMS site whose description is the translated page description plus ":" plus
        /// the current user, for example "Sales:user1". It returns 0 when no such site exists.
        /// Unlike the lookup in glSetWorkplacePageCustom, it does not filter by site group.
        /// </summary>
        private static Int32 mlCheckUniqueCustomWorkplacePage(ClientInfo oClientInfo, string sPageDesc)
        {
            return DataMethods.glGetDBValue(oClientInfo, "SiteID", "tdCMSSites", "SiteDesc=" + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + oClientInfo.oClientProperties.sCurrentUser), 0);
        } // End Function

        #endregion

        #region "Public Methods"
        /// <summary>
        /// Returns the complete workplace fragment: stylesheet links, script, header tabs and
        /// iframes, in that order. Any builder that reports false raises an exception, which is
        /// caught, and the whole result becomes an empty string. A null recordset from
        /// grsGetUserWorkplacePages therefore also ends in an empty string, because the first
        /// builder's exception is caught and reported as false.
        /// </summary>
        public static string sGetHTML(ASPCMSInfo oInfo)
        {
            FastString oHTML = new FastString();
            bool bGoOn = true;
            // The UI version decides which extra stylesheets are linked: 60 or higher adds the
            // InfoView60 sheet, and 80 or higher adds both InfoView60 and InfoView80. For example,
            // version 80 gets both.
            int iUIVersion = Tools.glGetUIVersion(oInfo.oClientInfo);
            try
            {
                // bAll is false, so only pages the user may see are returned. The same recordset
                // is then shared, in order, by the three builders.
                Recordset rsWorkplace = grsGetUserWorkplacePages(oInfo.oClientInfo, false);

                oHTML.bAppend(StringFunctions.vbCrLf());
                // bGoOn is initialised to true and passed on as b50, so here the workplace50
                // stylesheet is linked and the builders produce the icon header layout.
                if (bGoOn == true)
                {
                    oHTML.bAppend("<link REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + oInfo.oClientInfo.sWebPageRoot + "/css/wfstyleworkplace50.css\">" + StringFunctions.vbCrLf());

                } // End If
                else
                {
                    oHTML.bAppend("<link REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + oInfo.oClientInfo.sWebPageRoot + "/css/wfstyleworkplace.css\">" + StringFunctions.vbCrLf());
                }
                if (!(iUIVersion < 60))
                    oHTML.bAppend("<link REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + oInfo.oClientInfo.sWebPageRoot + "/css/wfstyleworkplaceInfoView60.css\">" + StringFunctions.vbCrLf());
                if (!(iUIVersion < 80))
                    oHTML.bAppend("<link REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + oInfo.oClientInfo.sWebPageRoot + "/css/wfstyleworkplaceInfoView80.css\">" + StringFunctions.vbCrLf());
                //Mittelteil: Javascriptfunktionen
                if (mbAddJavascript(oInfo, oHTML, rsWorkplace, bGoOn) == false)
                    throw new Exception();
                //Kopfzeile: Titles
                if (mbAddWorkplaceHeaders(oInfo.oClientInfo, oHTML, rsWorkplace, bGoOn) == false)
                    throw new Exception();
                //Seitenabschnitte
                if (mbAddWorkplacePages(oInfo, oHTML, rsWorkplace) == false)
                    throw new Exception();

                // FastString output is returned only after all three builders succeeded. The catch
                // returns an empty string rather than a partial fragment.
                return oHTML.sString;
            } // End Try
            catch (Exception)
            {
                return string.Empty;
            } // End Catch
        } // End With        

        /// <summary>
        /// Returns the workplace pages assigned to a user directly or through groups, with the
        /// computed columns filled in, sorted by PageIndex, and with one row marked Selected=-1.
        /// Rows whose edition the user lacks are deleted, and with bAll false invisible pages are
        /// deleted too. Returns null after logging if anything fails. The caller owns the recordset
        /// and moves it with MoveFirst/MoveNext.
        /// </summary>
        public static Recordset grsGetUserWorkplacePages(ClientInfo oClientInfo, bool bAll)
        {
            Recordset rsPages = null;
            bool bChangeable = false;
            bool bShowPage = false;
            Int32 lPageIndex = 0;
            Int32 lShowType = 0;

            // The last page the user opened, saved by the generated mShowWorkplacePage under
            // Workplace_LastPage. An empty string matches no page.
            string sLastPage = User.gsGetUserPreference(oClientInfo, "Workplace_LastPage", false, false, "");
            bool bMergeLastPage = false;

            string sUsername = oClientInfo.oClientProperties.sCurrentUser;
            // When a simulated user is active, its name replaces the current user in the SQL below
            // and in the group lookup. The per-page settings read inside the loop use
            // oClientProperties.sCurrentUser.
            string sSimUser = Permissions.gsGetSimUser(oClientInfo);

            if (String.Compare(sSimUser, "", false) != 0) sUsername = sSimUser;

            string sGroupName = PermissionInfos.gsGetUserGroups(oClientInfo, sUsername, false, true);

            // The first SELECT takes pages assigned to the user personally, with their CMSSiteID.
            // The constant 0 columns (PageIndex, Changeable, ShowPage, ShowType, ChangeType,
            // Selected) are placeholders filled in the loop below.
            string sSql = "SELECT wpu.PageName,wp.PageDesc,wp.Edition,0 As PageIndex,0 As Changeable,0 As ShowPage,wp.CMSGroupID,wpu.CMSSiteID,0 AS ShowType,0 As ChangeType,0 As Selected,wp.PageType FROM tdWorkplacePageUsers wpu INNER JOIN tdWorkplacePages wp ON wp.PageName=wpu.PageName WHERE UserName=" + DataTools.gsStr2Sql(sUsername);
            // The UNION adds pages assigned through the user's groups, but only those without a
            // personal row for the same page (NOT EXISTS). Each page therefore appears once, and
            // group rows always carry CMSSiteID 0.
            if (sGroupName.Length > 0)
                sSql = sSql + " UNION SELECT wpg.PageName,wp.PageDesc,wp.Edition,0 As PageIndex,0 As Changeable,0 As ShowPage,wp.CMSGroupID,0 AS CMSSiteID,0 AS ShowType,0 As ChangeType,0 As Selected,wp.PageType FROM tdWorkplacePageUserGroups wpg INNER JOIN tdWorkplacePages wp ON wp.PageName=wpg.PageName WHERE GroupName IN (" + sGroupName + ") AND NOT EXISTS(SELECT wpu.PageName FROM tdWorkplacePageUsers wpu WHERE wpu.PageName=wpg.PageName AND UserName=" + DataTools.gsStr2Sql(sUsername) + ")";

            try
            {
                rsPages = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
                while (!rsPages.EOF)
                {
                    // Pages whose Edition the user does not hold are removed before their settings
                    // are read.
                    if (!Editions.gbCheckUserEditions(oClientInfo, rsPages.get_Fields("Edition").sValue))
                    {
                        rsPages.Delete();
                    }
                    else
                    {
                        // A failure in the settings lookup is turned into an exception. The catch
                        // below logs it and the method returns null instead of a partial list.
                        if (!mbGetWorkplacePageSettings(oClientInfo, rsPages.get_Fields("PageName").sValue, ref lShowType, ref bChangeable, ref bShowPage, ref lPageIndex))
                            throw new Exception("Fehler in mbGetWorkplacePageSettings!");

                        // Booleans are stored through glCInt. The header and script builders test
                        // Changeable against -1, so the stored true value must stay consistent
                        // with that check.
                        rsPages.get_Fields("Changeable").Value = DataTypeFunctions.glCInt(bChangeable);
                        rsPages.get_Fields("ShowPage").Value = DataTypeFunctions.glCInt(bShowPage);
                        rsPages.get_Fields("ShowType").Value = lShowType;
                        // PageIndex is stored as a six-digit zero-padded string so that reordering
                        // by text matches numeric order. For example, 200 becomes "000200" and
                        // 10000 becomes "010000", and "000200" sorts before "010000" as it should;
                        // without padding "200" would sort after "10000".
                        rsPages.get_Fields("PageIndex").Value = StringFunctions.Format(lPageIndex, "000000");
                        // With bAll false, hidden pages are deleted here, so a remembered last
                        // page that is now hidden can never be selected. With bAll true, hidden
                        // pages stay in the list, which gbSetWorkplacePageIndexUp needs in order
                        // to number every page.
                        if (!bAll & !bShowPage)
                        {
                            rsPages.Delete();
                        }
                        else
                        {
                            // A case-sensitive match on the remembered page name (ignoreCase
                            // false) marks that row as selected and notes that a selection was
                            // made.
                            if (String.Compare(sLastPage, rsPages.get_Fields("PageName").sValue, false) == 0)
                            {
                                rsPages.get_Fields("Selected").Value = -1;
                                bMergeLastPage = true;
                            } // End If

                            rsPages.MoveNext();
                        } // End If
                    } // End If
                } // Wend
                // The list is rewound and then reordered by the padded PageIndex text. Selected
                // flags were set before the reorder and travel with their rows.
                rsPages.MoveFirst();
                DataTools.gbReOrderRs(ref rsPages, "PageIndex", false);

                // If the remembered page was not in the list, the first row after reordering, the
                // one with the lowest index, becomes selected. An empty list gets no selection.
                if (!bMergeLastPage & rsPages.EOF == false)
                    rsPages.get_Fields("Selected").Value = -1;
                return rsPages;
            } // End Try
            catch (Exception exc)
            {
                // On any failure the error is logged and null is returned. Callers such as
                // sGetHTML and gbSetWorkplacePageIndexUp receive that null as their recordset.
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return null;
            } // End Catch
        } // End With Function

        /// <summary>
        /// Same as the eight-argument overload with page type 0.
        /// </summary>
        public static bool gbAddWorkplacePage(ClientInfo oClientInfo, string sPageName, string sPageDesc, Int32 lCMSGroupID, bool bChangeable, Int32 lPageIndex, string sEdition)
        {
            return gbAddWorkplacePage(oClientInfo, sPageName, sPageDesc, lCMSGroupID, bChangeable, lPageIndex, sEdition, 0);
        } // End Function

        /// <summary>
        /// Inserts one tdWorkplacePages row and returns true only if exactly one row was affected.
        /// A page index of 0 means "pick one": the search starts at 10000 and steps by 100 until it
        /// finds an unused value. An empty edition is stored as NULL.
        /// </summary>
        public static bool gbAddWorkplacePage(ClientInfo oClientInfo, string sPageName, string sPageDesc, Int32 lCMSGroupID, bool bChangeable, Int32 lPageIndex, string sEdition, Int32 lPageType)
        {
            // Example: with indexes 10000 and 10100 already taken, the loop stops at 10200.
            if (lPageIndex == 0)
            {
                lPageIndex = 10000;
                while (DataMethods.gbDBExists(oClientInfo, "PageIndex", "tdWorkplacePages", "PageIndex=" + Convert.ToString(lPageIndex)))
                {
                    lPageIndex = lPageIndex + 100;
                }
            } // End If

            // Placeholders $01 to $07 are replaced one by one. Text values go through gsStr2Sql,
            // numeric values are inserted as they are.
            string sQuery = "INSERT tdWorkplacePages(PageName,PageDesc,CMSGroupID,Changeable,PageIndex,Edition,PageType)VALUES($01,$02,$03,$04,$05,$06,$07)";
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(sPageName), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", DataTools.gsStr2Sql(sPageDesc), true);
            sQuery = StringFunctions.Replace(sQuery, "$03", lCMSGroupID, true);
            sQuery = StringFunctions.Replace(sQuery, "$04", DataTypeFunctions.glCInt(bChangeable), true);
            sQuery = StringFunctions.Replace(sQuery, "$05", lPageIndex, true);
            if (sEdition.Length > 0)
                sQuery = StringFunctions.Replace(sQuery, "$06", DataTools.gsStr2Sql(sEdition), true);
            else
            {
                sQuery = StringFunctions.Replace(sQuery, "$06", "NULL", true);
            }
            sQuery = StringFunctions.Replace(sQuery, "$07", lPageType, true);
            // glDBExecute returns the affected row count, and anything other than 1 is reported as
            // failure.
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Same as the eight-argument overload but also writes IsOptional. The index search, NULL
        /// edition handling and one-row success check are identical.
        /// </summary>
        public static bool gbAddWorkplacePage(ClientInfo oClientInfo, string sPageName, string sPageDesc, Int32 lCMSGroupID, bool bChangeable, Int32 lPageIndex, string sEdition, Int32 lPageType, bool bIsOptional)
        {
            if (lPageIndex == 0)
            {
                lPageIndex = 10000;
                while (DataMethods.gbDBExists(oClientInfo, "PageIndex", "tdWorkplacePages", "PageIndex=" + Convert.ToString(lPageIndex)))
                {
                    lPageIndex = lPageIndex + 100;
                }
            } // End If

            string sQuery = "INSERT tdWorkplacePages(PageName,PageDesc,CMSGroupID,Changeable,PageIndex,Edition,PageType,IsOptional)VALUES($01,$02,$03,$04,$05,$06,$07,$08)";
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(sPageName), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", DataTools.gsStr2Sql(sPageDesc), true);
            sQuery = StringFunctions.Replace(sQuery, "$03", lCMSGroupID, true);
            sQuery = StringFunctions.Replace(sQuery, "$04", DataTypeFunctions.glCInt(bChangeable), true);
            sQuery = StringFunctions.Replace(sQuery, "$05", lPageIndex, true);
            if (sEdition.Length > 0)
                sQuery = StringFunctions.Replace(sQuery, "$06", DataTools.gsStr2Sql(sEdition), true);
            else
            {
                sQuery = StringFunctions.Replace(sQuery, "$06", "NULL", true);
            }
            sQuery = StringFunctions.Replace(sQuery, "$07", lPageType, true);
            // IsOptional is converted through glCInt like the other booleans stored in this table.
            sQuery = StringFunctions.Replace(sQuery, "$08", DataTypeFunctions.glCInt(bIsOptional), true);
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Assigns a page to a group with the given show and change types. An existing row for the
        /// same group and page is treated as a duplicate: a translated error is added to
        /// oClientInfo.oErrors and nothing is inserted.
        /// </summary>
        public static bool gbAddWorkplacePageUserGroup(ClientInfo oClientInfo, string sGroupName, string sPageName, Int32 lShowType, Int32 lChangeType)
        {
            if (DataMethods.gbDBExists(oClientInfo, "GroupName", "tdWorkplacePageUserGroups", "GroupName=" + DataTools.gsStr2Sql(sGroupName) + " AND PageName=" + DataTools.gsStr2Sql(sPageName)))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Diese Gruppe existiert bereits!"));
                return false;
            } // End If

            string sQuery = "INSERT tdWorkplacePageUserGroups(GroupName,PageName,ShowType,ChangeType)VALUES($01,$02,$03,$04)";
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(sGroupName), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", DataTools.gsStr2Sql(sPageName), true);
            sQuery = StringFunctions.Replace(sQuery, "$03", lShowType, true);
            sQuery = StringFunctions.Replace(sQuery, "$04", lChangeType, true);
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Assigns a page to a user, optionally with a personal CMS site. A user/page pair that
        /// already exists adds a translated error and returns false, so callers that may meet an
        /// existing row must check first, as glSetWorkplacePageCustom does.
        /// </summary>
        public static bool gbAddWorkplacePageUser(ClientInfo oClientInfo, string sUserName, string sPageName, Int32 lCMSSiteID, Int32 lShowType, Int32 lChangeType)
        {
            if (DataMethods.gbDBExists(oClientInfo, "UserName", "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(sUserName) + " AND PageName=" + DataTools.gsStr2Sql(sPageName)))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dieser Benutzer existiert bereits!"));
                return false;
            } // End If

            // Only a single inserted row counts as success.
            string sQuery = "INSERT tdWorkplacePageUsers(UserName,PageName,CMSSiteID,ShowType,ChangeType)VALUES($01,$02,$03,$04,$05)";
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(sUserName), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", DataTools.gsStr2Sql(sPageName), true);
            sQuery = StringFunctions.Replace(sQuery, "$03", lCMSSiteID, true);
            sQuery = StringFunctions.Replace(sQuery, "$04", lShowType, true);
            sQuery = StringFunctions.Replace(sQuery, "$05", lChangeType, true);
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Rewrites every editable column of the page identified by sPageName. An empty edition is
        /// stored as NULL, and success requires exactly one updated row, so an unknown page name
        /// returns false.
        /// </summary>
        public static bool gbUpdateWorkplacePage(ClientInfo oClientInfo, string sPageName, string sPageDesc, Int32 lCMSGroupID, bool bChangeable, Int32 lPageIndex, string sEdition)
        {
            string sQuery = "PageDesc=$01,CMSGroupID=$02,Changeable=$03,PageIndex=$04,Edition=$05";
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(sPageDesc), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", lCMSGroupID, true);
            sQuery = StringFunctions.Replace(sQuery, "$03", DataTypeFunctions.glCInt(bChangeable), true);
            sQuery = StringFunctions.Replace(sQuery, "$04", lPageIndex, true);
            if (sEdition.Length > 0)
                sQuery = StringFunctions.Replace(sQuery, "$05", DataTools.gsStr2Sql(sEdition), true);
            else
            {
                sQuery = StringFunctions.Replace(sQuery, "$05", "NULL", true);
            }
            if (DataMethods2.glDBUpdate(oClientInfo, "tdWorkplacePages", sQuery, "PageName=" + DataTools.gsStr2Sql(sPageName)) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Same as the seven-argument update, with IsOptional added to the SET list.
        /// </summary>
        public static bool gbUpdateWorkplacePage(ClientInfo oClientInfo, string sPageName, string sPageDesc, Int32 lCMSGroupID, bool bChangeable, Int32 lPageIndex, string sEdition, bool bIsOptional)
        {
            string sQuery = "PageDesc=$01,CMSGroupID=$02,Changeable=$03,PageIndex=$04,Edition=$05,IsOptional=$06";
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(sPageDesc), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", lCMSGroupID, true);
            sQuery = StringFunctions.Replace(sQuery, "$03", DataTypeFunctions.glCInt(bChangeable), true);
            sQuery = StringFunctions.Replace(sQuery, "$04", lPageIndex, true);
            if (sEdition.Length > 0)
                sQuery = StringFunctions.Replace(sQuery, "$05", DataTools.gsStr2Sql(sEdition), true);
            else
            {
                sQuery = StringFunctions.Replace(sQuery, "$05", "NULL", true);
            }
            sQuery = StringFunctions.Replace(sQuery, "$06", DataTypeFunctions.glCInt(bIsOptional), true);
            if (DataMethods2.glDBUpdate(oClientInfo, "tdWorkplacePages", sQuery, "PageName=" + DataTools.gsStr2Sql(sPageName)) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Changes only the CMS group of one page. Success again means exactly one updated row.
        /// </summary>
        public static bool gbUpdateWorkplacePage(ClientInfo oClientInfo, string sPageName, Int32 lCMSGroupID)
        {
            if (DataMethods2.glDBUpdate(oClientInfo, "tdWorkplacePages", "CMSGroupID=" + Convert.ToString(lCMSGroupID), "PageName=" + DataTools.gsStr2Sql(sPageName)) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Sets only the personal CMSSiteID for the current user. Show and change types are passed
        /// as -1, which the full overload treats as "leave unchanged".
        /// </summary>
        public static bool gbUpdateWorkplacePageUsers(ClientInfo oClientInfo, string sPageName, Int32 lCMSSiteID)
        {
            return gbUpdateWorkplacePageUsers(oClientInfo, sPageName, (string)oClientInfo.oClientProperties.sCurrentUser, lCMSSiteID, -1, -1);
        } // End Function

        /// <summary>
        /// Updates a user's row for one page, where -1 in any of the three numbers leaves that
        /// column untouched. The SET list is built from the non -1 values, and success requires
        /// exactly one updated row.
        /// </summary>
        public static bool gbUpdateWorkplacePageUsers(ClientInfo oClientInfo, string sPageName, string sUserName, Int32 lCMSSiteID, Int32 lShowType, Int32 lChangeType)
        {
            string sQuery = string.Empty;
            // Each kept column adds a trailing comma, which the Mid call removes. For example,
            // CMSSiteID 42 with the other two at -1 gives "CMSSiteID=$01," and then
            // "CMSSiteID=42". Replacing a placeholder that was not added has no effect.
            if (!(lCMSSiteID == -1))
                sQuery = "CMSSiteID=$01,";
            if (!(lShowType == -1))
                sQuery += "ShowType=$02,";
            if (!(lChangeType == -1))
                sQuery += "ChangeType=$03,";
            sQuery = StringFunctions.Mid(sQuery, 1, sQuery.Length - 1);
            sQuery = StringFunctions.Replace(sQuery, "$01", lCMSSiteID, true);
            sQuery = StringFunctions.Replace(sQuery, "$02", lShowType, true);
            sQuery = StringFunctions.Replace(sQuery, "$03", lChangeType, true);

            if (DataMethods2.glDBUpdate(oClientInfo, "tdWorkplacePageUsers", sQuery, "UserName=" + DataTools.gsStr2Sql(sUserName) + " AND PageName=" + DataTools.gsStr2Sql(sPageName)) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Group counterpart of the user update: -1 leaves ShowType or ChangeType unchanged, and
        /// exactly one row for the group/page pair must be updated.
        /// </summary>
        public static bool gbUpdateWorkplacePageUserGroup(ClientInfo oClientInfo, string sGroupName, string sPageName, Int32 lShowType, Int32 lChangeType)
        {
            string sQuery = string.Empty;
            if (!(lShowType == -1))
                sQuery += "ShowType=$01,";
            if (!(lChangeType == -1))
                sQuery += "ChangeType=$02,";
            // Drops the last character, the trailing comma left by the last kept column.
            sQuery = StringFunctions.Mid(sQuery, 1, sQuery.Length - 1);
            sQuery = StringFunctions.Replace(sQuery, "$01", lShowType, true);
            sQuery = StringFunctions.Replace(sQuery, "$02", lChangeType, true);

            if (DataMethods2.glDBUpdate(oClientInfo, "tdWorkplacePageUserGroups", sQuery, "GroupName=" + DataTools.gsStr2Sql(sGroupName) + " AND PageName=" + DataTools.gsStr2Sql(sPageName)) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Stores the current user's order index for a page. It inserts a settings row when none
        /// exists, with ShowPage -1, and otherwise updates only PageIndex, so an existing ShowPage
        /// value is kept.
        /// </summary>
        public static bool gbUpdateWorkplacePageUserSettings(ClientInfo oClientInfo, string sPageName, Int32 lPageIndex)
        {
            string sQuery = string.Empty;

            // The existence check and the following write are separate statements, so the choice
            // between INSERT and UPDATE rests on the result of this query.
            if (!DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplaceUserSettings", "PageName=" + DataTools.gsStr2Sql(sPageName) + " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser)))
                sQuery = "INSERT tdWorkplaceUserSettings(UserName,PageName,PageIndex,ShowPage)VALUES($01,$02,$03,-1)";
            else
            {
                sQuery = "UPDATE tdWorkplaceUserSettings SET PageIndex=$03 WHERE UserName=$01 AND PageName=$02";
            } // End If
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", DataTools.gsStr2Sql(sPageName), true);
            sQuery = StringFunctions.Replace(sQuery, "$03", lPageIndex, true);
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Stores the current user's visibility choice for a page, inserting or updating as needed.
        /// A newly inserted row has no PageIndex value in the statement, so the page index lookup
        /// in mbGetWorkplacePageSettings reads it with its default of 0 and falls back to the
        /// page's global index.
        /// </summary>
        public static bool gbUpdateWorkplacePageUserSettings(ClientInfo oClientInfo, string sPageName, bool bShowPage)
        {
            string sQuery = string.Empty;

            if (!DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplaceUserSettings", "PageName=" + DataTools.gsStr2Sql(sPageName) + " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser)))
                sQuery = "INSERT tdWorkplaceUserSettings(UserName,PageName,ShowPage)VALUES($01,$02,$03)";
            else
            {
                sQuery = "UPDATE tdWorkplaceUserSettings SET ShowPage=$03 WHERE UserName=$01 AND PageName=$02";
            } // End If
            sQuery = StringFunctions.Replace(sQuery, "$01", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), true);
            sQuery = StringFunctions.Replace(sQuery, "$02", DataTools.gsStr2Sql(sPageName), true);
            // The boolean is stored through glCInt. mbGetWorkplacePageSettings reads ShowPage as a
            // boolean and, when UsePermissions is off, tests it against -1 and 0.
            sQuery = StringFunctions.Replace(sQuery, "$03", DataTypeFunctions.glCInt(bShowPage), true);
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) != 1)
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Removes a user's assignment of a page together with that user's settings row for it. The
        /// delete counts are not checked, so deleting rows that do not exist still returns true.
        /// Only an exception returns false.
        /// </summary>
        public static bool gbDeleteWorkplacePageUser(ClientInfo oClientInfo, string sPageName, string sUserName)
        {
            try
            {
                DataMethods2.glDBDelete(oClientInfo, "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(sUserName) + " AND PageName=" + DataTools.gsStr2Sql(sPageName));
                DataMethods2.glDBDelete(oClientInfo, "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql(sUserName) + " AND PageName=" + DataTools.gsStr2Sql(sPageName));

                return true;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
        } // End With Sub

        /// <summary>
        /// Removes one group's assignment of a page. Missing rows are not an error.
        /// </summary>
        public static bool gbDeleteWorkplacePageUserGroup(ClientInfo oClientInfo, string sPageName, string sGroupName)
        {
            try
            {
                DataMethods2.glDBDelete(oClientInfo, "tdWorkplacePageUserGroups", "GroupName=" + DataTools.gsStr2Sql(sGroupName) + " AND PageName=" + DataTools.gsStr2Sql(sPageName));

                return true;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
        } // End With Sub

        /// <summary>
        /// Removes the page's assignments for all groups at once. gbDeleteWorkplacePage uses it
        /// before deleting the page row.
        /// </summary>
        public static bool gbDeleteWorkplacePageUserGroup(ClientInfo oClientInfo, string sPageName)
        {
            try
            {
                DataMethods2.glDBDelete(oClientInfo, "tdWorkplacePageUserGroups", "PageName=" + DataTools.gsStr2Sql(sPageName));

                return true;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
        } // End With Sub

        /// <summary>
        /// Resets the current user's page to the default layout. If one of the user's groups is
        /// assigned the page, the personal row is deleted and the page still reaches the user
        /// through the group. Otherwise the personal row is kept, so the page stays assigned, and
        /// only its CMSSiteID is set to 0.
        /// </summary>
        public static bool gbSetWorkplacePageDefault(ClientInfo oClientInfo, string sPageName)
        {
            try
            {
                Int32 lCMSGroupID = DataMethods.glGetDBValue(oClientInfo, "CMSGroupID", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName));
                Int32 lCMSSiteID = DataMethods.glGetDBValue(oClientInfo, "CMSSiteID", "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND PageName=" + DataTools.gsStr2Sql(sPageName));
                string sGroupName = PermissionInfos.gsGetUserGroups(oClientInfo, (string)oClientInfo.oClientProperties.sCurrentUser, false, true);

                // Both conditions are evaluated, because & is the non-short-circuit operator. An
                // empty group list still reaches the IN () query, but the result of the whole test
                // is false in that case.
                if (sGroupName.Length > 0 & DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplacePageUserGroups", "PageName=" + DataTools.gsStr2Sql(sPageName) + " AND GroupName IN (" + sGroupName + ")"))
                    DataMethods2.glDBDelete(oClientInfo, "tdWorkplacePageUsers", "PageName=" + DataTools.gsStr2Sql(sPageName) + " AND UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser));
                else
                {
                    // CMSSiteID 0 means no personal site. mbAddWorkplaceHeaders then omits the
                    // Standard link and the page link uses the group's site.
                    DataMethods2.glDBUpdate(oClientInfo, "tdWorkplacePageUsers", "CMSSiteID=0", "PageName=" + DataTools.gsStr2Sql(sPageName) + " AND UserName=" + DataTools.gsStr2Sql((string)oClientInfo.oClientProperties.sCurrentUser));
                } // End If

                return true;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
        } // End With Sub

        /// <summary>
        /// Same as the three-argument overload with group id 0, which makes it read the page's own
        /// CMS group.
        /// </summary>
        public static Int32 glSetWorkplacePageCustom(ClientInfo oClientInfo, string sPageName)
        {
            return glSetWorkplacePageCustom(oClientInfo, sPageName, 0);
        } // End Sub

        /// <summary>
        /// Ensures the current user has a personal CMS site for the page and returns that site's
        /// LayoutID, or 0 after logging on failure. An existing personal site is reused. Otherwise
        /// a site named "&lt;translated description&gt;:&lt;user&gt;" in the same group is looked
        /// up, and if none exists a new layout, site and site-group link are created from a copy of
        /// the group's list layout designer. The user's assignment is then pointed at the site.
        /// </summary>
        public static Int32 glSetWorkplacePageCustom(ClientInfo oClientInfo, string sPageName, Int32 lCMSGroupID)
        {
            Recordset rsSiteGroup = null;
            Int32 lCMSSiteID = 0;
            Int32 lLayoutID = 0;
            Int32 lDesignerID = 0;

            string sQuery = string.Empty;

            try
            {
                // A group id of 0 means "use the page's CMSGroupID". gsCreateCustomWorkplacePage
                // passes the id explicitly because it has just inserted the page.
                if (lCMSGroupID == 0)
                    lCMSGroupID = DataMethods.glGetDBValue(oClientInfo, "CMSGroupID", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName));
                // A personal site already stored for the user skips all creation and goes straight
                // to reading its layout id.
                lCMSSiteID = DataMethods.glGetDBValue(oClientInfo, "CMSSiteID", "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND PageName=" + DataTools.gsStr2Sql(sPageName));
                if (lCMSSiteID == 0)
                {
                    string sPageDesc = DataMethods.gsGetDBValue(oClientInfo, "PageDesc", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName));
                    // Looks for a site created earlier for this user and page description within
                    // the same group, so a user whose row was reset to 0 gets the old site back
                    // rather than a new copy.
                    lCMSSiteID = DataMethods.glGetDBValue(oClientInfo, "SiteID", "tdCMSSites", "SiteDesc=" + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + oClientInfo.oClientProperties.sCurrentUser) + " AND MainSiteGroupID=" + Convert.ToString(lCMSGroupID), 0);
                    if (lCMSSiteID == 0)
                    {
                        // Reads the site type and designer of the group's list layout through the
                        // join on ListLayoutID. The copy below starts from that designer.
                        rsSiteGroup = DataMethods.grsGetDBRecordset(oClientInfo, "SiteTypeID, LayoutID,DesignerID", "tdCMSSiteGroups inner join tdcmsLayouts on tdCMSSiteGroups.ListLayoutID = tdcmsLayouts.LayoutID", "SiteGroupID = " + Convert.ToString(lCMSGroupID));

                        // The designer section is copied under the name "<translated
                        // description>:<user>". The new layout, and later the site, carry the same
                        // text as their description, which is the text the lookups by description
                        // search for.
                        lDesignerID = FrontendApp.Print.ToolFunctions.gnCopySection(oClientInfo, rsSiteGroup.get_Item("DesignerID").sValue, Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + oClientInfo.oClientProperties.sCurrentUser);
                        // New ids come from RecordID.glGetNextRecordID, first for the layout and
                        // then for the site.
                        lLayoutID = RecordID.glGetNextRecordID(oClientInfo, "tdCMSLayouts");

                        sQuery = "INSERT INTO tdCMSLayouts(LayoutID,LayoutDesc,SiteTypeID,DesignerID) VALUES($1$,$2$,$3$,$4$)";
                        sQuery = StringFunctions.Replace(sQuery, "$1$", lLayoutID, true);
                        sQuery = StringFunctions.Replace(sQuery, "$2$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + oClientInfo.oClientProperties.sCurrentUser), true);
                        sQuery = StringFunctions.Replace(sQuery, "$3$", rsSiteGroup.get_Item("SiteTypeID").lValue, true);
                        sQuery = StringFunctions.Replace(sQuery, "$4$", lDesignerID, true);
                        DataMethods2.glDBExecute(oClientInfo, sQuery);

                        lCMSSiteID = RecordID.glGetNextRecordID(oClientInfo, "tdCMSSites");

                        sQuery = "INSERT INTO tdCMSSites(SiteID,SiteDesc,LayoutID,MainSiteGroupID) VALUES($1$,$2$,$4$,$5$)";
                        sQuery = StringFunctions.Replace(sQuery, "$1$", lCMSSiteID, true);
                        sQuery = StringFunctions.Replace(sQuery, "$2$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + oClientInfo.oClientProperties.sCurrentUser), true);
                        sQuery = StringFunctions.Replace(sQuery, "$3$", rsSiteGroup.get_Item("SiteTypeID").lValue, true);
                        sQuery = StringFunctions.Replace(sQuery, "$4$", lLayoutID, true);
                        sQuery = StringFunctions.Replace(sQuery, "$5$", lCMSGroupID, true);
                        DataMethods2.glDBExecute(oClientInfo, sQuery);

                        // Links the new site into the group. Together with MainSiteGroupID this
                        // lets the lookup above find the site on later calls.
                        sQuery = "INSERT INTO tdCMSSiteGroupSites(SiteID,SiteGroupID) VALUES($1$,$2$)";
                        sQuery = StringFunctions.Replace(sQuery, "$1$", lCMSSiteID, true);
                        sQuery = StringFunctions.Replace(sQuery, "$2$", lCMSGroupID, true);
                        DataMethods2.glDBExecute(oClientInfo, sQuery);


                        rsSiteGroup.Close();
                    } // End If

                    // Updates the CMSSiteID of an existing user row, or inserts a new assignment
                    // with show type 1 and change type 2. Calling gbAddWorkplacePageUser directly
                    // on an existing row would fail its duplicate check.
                    if (DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND PageName=" + DataTools.gsStr2Sql(sPageName)))
                    {
                        if (!gbUpdateWorkplacePageUsers(oClientInfo, sPageName, lCMSSiteID))
                            throw new Exception("Fehler in gbUpdateWorkplacePageUsers!");
                    } // End If
                    else
                    {
                        if (!gbAddWorkplacePageUser(oClientInfo, (string)oClientInfo.oClientProperties.sCurrentUser, sPageName, lCMSSiteID, 1, 2))
                            throw new Exception("Fehler in gbAddWorkplacePageUser!");
                    } // End If
                } // End If

                // The return value is the layout of the resolved site, not the site id. A site id
                // of 0 or a missing site leads to the default 0, which callers treat as failure.
                lLayoutID = DataMethods.glGetDBValue(oClientInfo, "LayoutID", "tdCMSSites", "SiteID=" + Convert.ToString(lCMSSiteID));

                return lLayoutID;
            } // End Try
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return 0;
            } // End Catch
            finally
            {
                if (rsSiteGroup != null)
                {
                    rsSiteGroup.Close();
                    rsSiteGroup = null;
                } // End If
            } // End Finally
        } // End With Function

        /// <summary>
        /// Deletes every settings row of the current user, so visibility and order fall back to the
        /// rules in mbGetWorkplacePageSettings: for example, show type 1 pages become visible and
        /// each page uses its global PageIndex. The delete count is ignored and true is always
        /// returned.
        /// </summary>
        public static bool gbResetWorkplacePageUserSettings(ClientInfo oClientInfo)
        {
            DataMethods2.glDBDelete(oClientInfo, "tdWorkplaceUserSettings", "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));

            return true;
        } // End With Sub

        /// <summary>
        /// Deletes the settings rows for this page for every user, since no user name is in the
        /// filter, and always returns true.
        /// </summary>
        public static bool gbDeleteWorkplacePageUserSetting(ClientInfo oClientInfo, string sPageName)
        {
            DataMethods2.glDBDelete(oClientInfo, "tdWorkplaceUserSettings", "PageName=" + DataTools.gsStr2Sql(sPageName));

            return true;
        } // End With Sub

        /// <summary>
        /// Moves a page one place up in the current user's order. All pages, hidden ones included
        /// (bAll true), are first renumbered 100, 200, 300… in their present order. Then the page
        /// swaps index with the page whose index is 100 lower. Returns false if any settings write
        /// fails.
        /// </summary>
        public static bool gbSetWorkplacePageIndexUp(ClientInfo oClientInfo, string sPageName)
        {
            // Grundsetting herstellen
            Recordset rsUserWorkplacePages = grsGetUserWorkplacePages(oClientInfo, true);
            // Renumbering in steps of 100 makes "one place up" exactly index minus 100. For
            // example, pages A, B, C become 100, 200, 300, and moving C up gives C 200 and B 300.
            Int32 lPageIndexTemp = 100;
            while (!rsUserWorkplacePages.EOF)
            {
                if (!gbUpdateWorkplacePageUserSettings(oClientInfo, (string)rsUserWorkplacePages.get_Fields("PageName").sValue, lPageIndexTemp))
                    return false;
                lPageIndexTemp = lPageIndexTemp + 100;
                rsUserWorkplacePages.MoveNext();
            } // Wend
            rsUserWorkplacePages.Close();

            string sPageName2 = string.Empty;
            // Both lookups run after the renumbering, so they see the new 100-step values just
            // written.
            Int32 lPageIndex1 = DataMethods.glGetDBValue(oClientInfo, "PageIndex", "tdWorkplaceUserSettings", "PageName=" + DataTools.gsStr2Sql(sPageName) + " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
            // Finds the neighbour that currently holds the index 100 below the page, before the
            // page's own index is changed.
            sPageName2 = DataMethods.gsGetDBValue(oClientInfo, "PageName", "tdWorkplaceUserSettings", "PageIndex=" + Convert.ToString(lPageIndex1 - 100) + " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
            if (!gbUpdateWorkplacePageUserSettings(oClientInfo, sPageName, lPageIndex1 - 100))
                return false;
            // The neighbour takes over the page's old index, which completes the swap.
            if (!gbUpdateWorkplacePageUserSettings(oClientInfo, sPageName2, lPageIndex1))
                return false;
            return true;
        } // End With Function

        /// <summary>
        /// Creates a new global page named WorkplaceGlobal&lt;n&gt;, with n the first free number
        /// starting at 1, backed by a new CMS site group. The group uses a copy of the layout of
        /// the WorkplaceMyWorkplace page's group. Returns the new page name, or an empty string on
        /// failure.
        /// </summary>
        public static string gsCreateGlobalWorkplacePage(ClientInfo oClientInfo, string sPageDesc)
        {
            //Anlegen einer Globalen Seiten/Dieser Mandant/User
            string tempgsCreateGlobalWorkplacePage = string.Empty;
            Int32 i = 1;
            string sPageName = "WorkplaceGlobal" + Convert.ToString(i);
            Recordset rsSiteGroup = null;
            Int32 lDesignerID = 0;
            Int32 lLayoutID = 0;

            Int32 lCMSSiteGroupID = 0;
            string sQuery = string.Empty;

            try
            {
                // Names are tried in order: WorkplaceGlobal1, WorkplaceGlobal2, and so on, until
                // the name is not found in tdWorkplacePages.
                while (DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName)))
                    sPageName = "WorkplaceGlobal" + Convert.ToString(++i);

                // The template is the CMS group of the page named WorkplaceMyWorkplace. Its list
                // layout's designer and site type are copied below. The same variable is reused
                // later for the new group's id.
                lCMSSiteGroupID = DataMethods.glGetDBValue(oClientInfo, "CMSGroupID", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql("WorkplaceMyWorkplace"));
                rsSiteGroup = DataMethods.grsGetDBRecordset(oClientInfo, "SiteTypeID, LayoutID,DesignerID", "tdCMSSiteGroups inner join tdcmsLayouts on tdCMSSiteGroups.ListLayoutID = tdcmsLayouts.LayoutID", "SiteGroupID = " + Convert.ToString(lCMSSiteGroupID));

                // The designer copy is named after the translated description and the current
                // user, while the new site group's description below uses the translated word
                // "Global" in place of the user.
                lDesignerID = FrontendApp.Print.ToolFunctions.gnCopySection(oClientInfo, rsSiteGroup.get_Item("DesignerID").sValue, Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + oClientInfo.oClientProperties.sCurrentUser);
                lLayoutID = RecordID.glGetNextRecordID(oClientInfo, "tdCMSLayouts");

                sQuery = "INSERT INTO tdCMSLayouts(LayoutID,LayoutDesc,SiteTypeID,DesignerID) VALUES($1$,$2$,$3$,$4$)";
                sQuery = StringFunctions.Replace(sQuery, "$1$", lLayoutID, true);
                sQuery = StringFunctions.Replace(sQuery, "$2$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + oClientInfo.oClientProperties.sCurrentUser), true);
                sQuery = StringFunctions.Replace(sQuery, "$3$", rsSiteGroup.get_Item("SiteTypeID").lValue, true);
                sQuery = StringFunctions.Replace(sQuery, "$4$", lDesignerID, true);
                DataMethods2.glDBExecute(oClientInfo, sQuery);

                // After this assignment the variable holds the id of the newly created group, and
                // that id is the one stored with the page below.
                lCMSSiteGroupID = RecordID.glGetNextRecordID(oClientInfo, "tdCMSSiteGroups");
                sQuery = "INSERT INTO tdCMSSiteGroups(SiteGroupID,SiteGroupDesc,ListLayoutID) VALUES($1$,$2$,$3$)";
                sQuery = StringFunctions.Replace(sQuery, "$1$", lCMSSiteGroupID, true);
                sQuery = StringFunctions.Replace(sQuery, "$2$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, sPageDesc) + ":" + Dictionary.gsTranslate(oClientInfo, "Global")), true);
                sQuery = StringFunctions.Replace(sQuery, "$3$", lLayoutID, true);
                DataMethods2.glDBExecute(oClientInfo, sQuery);

                // The new group is placed in the CMS group tree under the group described as
                // System_Workplace. If that group is not found, the tree insert is skipped and the
                // page is still created.
                Int32 lCMSSiteGroupRootID = DataMethods.glGetDBValue(oClientInfo, "SiteGroupID", "tdCMSSiteGroups", "SiteGroupDesc=" + DataTools.gsStr2Sql("System_Workplace"));
                string sResult = string.Empty;
                // A failed tree insert logs the detailed result text and raises a generic
                // wfAppException, whose translated message goes to oClientInfo.oErrors.
                if (lCMSSiteGroupRootID > 0)
                    if (!TalsaLor.Base.General.GroupTreesT.gbInsertGroupTree(oClientInfo, "CMSSiteGroups", DataTypeFunctions.gsCStr(lCMSSiteGroupRootID), DataTypeFunctions.gsCStr(lCMSSiteGroupID), 3, ref sResult))
                    {
                        BasicFunctions.LogSysEvent(sResult, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        throw new wfAppException("Es ist ein Fehler bei der Verarbeitung aufgetreten!");
                    }
                // Registers the page as changeable, with an automatically chosen index, no edition
                // and page type 2.
                if (!gbAddWorkplacePage(oClientInfo, sPageName, sPageDesc, lCMSSiteGroupID, true, 0, string.Empty, 2))
                    throw new wfAppException("Es ist ein Fehler bei der Verarbeitung aufgetreten!");

                rsSiteGroup.Close();

                tempgsCreateGlobalWorkplacePage = sPageName;
                return tempgsCreateGlobalWorkplacePage;
            } // End Try
            catch (wfAppException exc)
            {
                // wfAppException messages are meant for the user and are translated into the error
                // collection. Other exceptions are only logged. Both paths return an empty string.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, exc.Message));
                return String.Empty;
            } // End Catch
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return String.Empty;
            } // End Catch
            finally
            {
                if (rsSiteGroup != null)
                {
                    rsSiteGroup.Close();
                    rsSiteGroup = null;
                } // End If
            } // End Finally
        } // End Function

        /// <summary>
        /// Gives the current user a personal page for the given description and returns its page
        /// name, or an empty string after reporting an error. If a CMS site for "&lt;translated
        /// description&gt;:&lt;user&gt;" already exists, the matching existing page is reattached
        /// to the user instead of creating new structures. Otherwise a new page
        /// WorkplaceMyWorkplace&lt;user&gt;&lt;n&gt; is created and its personal site is built
        /// through glSetWorkplacePageCustom.
        /// </summary>
        public static string gsCreateCustomWorkplacePage(ClientInfo oClientInfo, string sPageDesc)
        {
            string tempgsCreateCustomWorkplacePage = string.Empty;
            try
            {
                Int32 i = 1;
                // Candidate names are the fixed prefix, the current user name and a counter
                // starting at 1.
                string sPageName = "WorkplaceMyWorkplace" + oClientInfo.oClientProperties.sCurrentUser + Convert.ToString(i);
                Int32 lCMSSiteID = 0;
                // A non-zero result means a site for this description and user already exists,
                // which triggers the reuse path.
                lCMSSiteID = mlCheckUniqueCustomWorkplacePage(oClientInfo, sPageDesc);
                if (lCMSSiteID > 0)
                {

                    //Keine neue Struktur anlegen, lädt die alte im Designer
                    string sPagePrefix = "WorkplaceMyWorkplace" + oClientInfo.oClientProperties.sCurrentUser;
                    // Searches only this user's custom pages: the name must start with the
                    // per-user prefix, compared with LEFT(PageName, prefix length), and the
                    // description must be identical.
                    sPageName = DataMethods.gsGetDBValue(oClientInfo, "PageName", "tdWorkplacePages", "LEFT(PageName, " + Convert.ToString(sPagePrefix.Length) + ")=" + DataTools.gsStr2Sql(sPagePrefix) + " AND PageDesc=" + DataTools.gsStr2Sql(sPageDesc));
                    // A site exists but no custom page of this user has that description, so the
                    // description is treated as already taken and a translated error is returned.
                    if (sPageName.Length == 0)
                        throw new wfAppException("Eine Seite mit diesem Namen existiert bereits!");
                    // Re-adds the user's assignment only when it is missing, pointing it at the
                    // found site with show type 1 and change type 2.
                    if (!DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND PageName=" + DataTools.gsStr2Sql(sPageName)))
                        if (!gbAddWorkplacePageUser(oClientInfo, (string)oClientInfo.oClientProperties.sCurrentUser, sPageName, lCMSSiteID, 1, 2))
                            throw new wfAppException("Diese Seite konnte den aktiven Seiten nicht hinzugefügt werden!");

                    tempgsCreateCustomWorkplacePage = sPageName;
                    return tempgsCreateCustomWorkplacePage;
                } // End If

                // Counts upward until the name is free. For example, if …1 and …2 exist, the page
                // becomes …3.
                while (DataMethods.gbDBExists(oClientInfo, "PageName", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName)))
                {
                    sPageName = "WorkplaceMyWorkplace" + oClientInfo.oClientProperties.sCurrentUser + Convert.ToString(++i);
                } // Wend

                // New custom pages reuse the CMS group of the WorkplaceMyWorkplace page and are
                // stored as changeable with page type 1.
                Int32 lCMSGroupID = DataMethods.glGetDBValue(oClientInfo, "CMSGroupID", "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql("WorkplaceMyWorkplace"));
                if (!gbAddWorkplacePage(oClientInfo, sPageName, sPageDesc, lCMSGroupID, true, 0, string.Empty, 1))
                    throw new wfAppException("Es ist ein Fehler bei der Verarbeitung aufgetreten!");
                // glSetWorkplacePageCustom returns a layout id, not a site id, and 0 on failure.
                // Only the 0 check matters here. The page row inserted just before stays in place
                // if this step fails.
                lCMSSiteID = glSetWorkplacePageCustom(oClientInfo, sPageName, lCMSGroupID);

                if (lCMSSiteID == 0)
                    throw new wfAppException("Es ist ein Fehler bei der Verarbeitung aufgetreten!");

                tempgsCreateCustomWorkplacePage = sPageName;
                return tempgsCreateCustomWorkplacePage;
            } // End Try
            catch (wfAppException exc)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, exc.Message));
                return String.Empty;
            } // End Catch
            catch (Exception exc)
            {
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return String.Empty;
            } // End Catch
        } // End Function

        /// <summary>
        /// Detaches a page from the current user only. The tdWorkplacePages row and any settings
        /// rows stay, and true is always returned.
        /// </summary>
        public static bool gbDeleteCustomWorkplacePage(ClientInfo oClientInfo, string sPageName)
        {
            DataMethods2.glDBDelete(oClientInfo, "tdWorkplacePageUsers", "UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND PageName=" + DataTools.gsStr2Sql(sPageName));

            return true;
        } // End With Sub

        /// <summary>
        /// Deletes a page inside one transaction: settings rows of every user, the current user's
        /// assignment, every group assignment, and finally the page row. Any failure, including a
        /// page delete that does not affect exactly one row, rolls everything back and returns
        /// false.
        /// </summary>
        public static bool gbDeleteWorkplacePage(ClientInfo oClientInfo, string sPageName)
        {
            try
            {
                // The transaction is opened on the shared connection of oClientInfo, so the helper
                // deletes below run inside it.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                if (!gbDeleteWorkplacePageUserSetting(oClientInfo, sPageName))
                    throw new Exception("Fehler in gbDeleteWorkplacePageUserSetting!");
                if (!gbDeleteWorkplacePageUser(oClientInfo, sPageName, (string)oClientInfo.oClientProperties.sCurrentUser))
                    throw new Exception("Fehler in gbDeleteWorkplacePageUser!");
                if (!gbDeleteWorkplacePageUserGroup(oClientInfo, sPageName))
                    throw new Exception("Fehler in gbDeleteWorkplacePageUserGroup!");
                // The page row is deleted last, after its dependent rows, and exactly one deleted
                // row is required, so an unknown page name rolls back the earlier deletes too.
                if (DataMethods2.glDBDelete(oClientInfo, "tdWorkplacePages", "PageName=" + DataTools.gsStr2Sql(sPageName)) != 1)
                    throw new Exception("Fehler in delete tdWorkplacePages!");

                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                return true;
            } // End Try
            catch (Exception exc)
            {
                // Rollback comes before logging, so the transaction is closed even if the log call
                // itself fails.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                BasicFunctions.LogSysEvent(exc.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                return false;
            } // End Catch
        } // End With Sub
        #endregion   
    } // End Class
} // End Namespace
