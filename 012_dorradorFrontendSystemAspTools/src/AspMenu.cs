/*
 * Builds the HTML and script fragment for an application's main menu bar: stylesheet links, an
 * inline script with JavaScript globals, shared script includes, login actions that run once per
 * client session, and a table row. That row holds the page title or the XML menu, a division text
 * and the service and help buttons. The layout depends on the UI version from Tools.glGetUIVersion
 * (thresholds 60 and 80) and on whether the menu name is "MainMenuWorkplace". msOpenPageString
 * turns a page path and window mode into a JavaScript call, and msOpenPageStringTime delays that
 * call with a timer. mbWriteMenu and mWriteItems walk the menu XML recursively. Before- and
 * after-events let handlers change the stylesheet and the finished output.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.License;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendSystem.AspTools
{
    public partial class AspMenu
    {
        /// <summary>
        /// Renders the menu with an empty page title; the four-argument overload holds the whole
        /// behaviour.
        /// </summary>
        public static string gsWriteMainMenu(ClientInfo oClientInfo, HttpRequest oRequest, string sMenuName)
        {
            return gsWriteMainMenu(oClientInfo, oRequest, sMenuName, "");
        }

        /// <summary>
        /// Returns the finished fragment, or an empty string when the menu XML file cannot be
        /// loaded; the login actions may already have run and been marked done by then. oClientInfo
        /// must be non-null. oRequest may be null, in which case the support parameters stay empty
        /// and no favourite star is written.
        /// </summary>
        public static string gsWriteMainMenu(ClientInfo oClientInfo, HttpRequest oRequest, string sMenuName, string sPageTitle)
        {
            string sWebPageRoot;
            FastString oFastString;
            string sEdition;
            bool bSmallApplication = false;
            string sSupportParams;
            XmlDocument oXML;
            int lParm;
            Recordset rsLoginProcedures;
            int lUIVersion;
            bool bIE50;
            var bUI60 = false;
            int lCount = 0;

            // Layouts split at UI version 60 and 80. Because 80 and up also counts as 60 and up, a
            // UI80 page gets both the 60 and the 80 styling.
            lUIVersion = Tools.glGetUIVersion(oClientInfo);
            oFastString = new FastString();

            // bIE50 is set to true. It selects the default menu color, the page-title cell, the
            // text help cell and the gOpenWindowIFrame branch of msOpenPageString.
            bIE50 = true;

            bUI60 = lUIVersion >= 60;
            var bUI80 = lUIVersion >= 80;
            
            sWebPageRoot = oClientInfo.sWebPageRoot;

            string sStyle = sWebPageRoot + "/css/wfStyleMenu.css";

            // Before-event handlers may replace or clear the "Style" value; the possibly changed
            // value is read back right after the event.
            var oStyleProps = new DynamicObject();
            oStyleProps.set_Prop("Style", sStyle);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AspTools", "WriteMainMenu", "", oStyleProps);
            sStyle = oStyleProps.get_sProp("Style");

            oFastString.bAppend(StringFunctions.vbCrLf());
            // An empty style after the event suppresses every stylesheet link, including the UI60
            // and UI80 add-ons, because those are nested inside this check.
            if (StringFunctions.IsNotEQ(sStyle, ""))
            {
                oFastString.bAppend("<link REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + sStyle + "\">" + StringFunctions.vbCrLf());
                if (lUIVersion >= 60)
                {
                    sStyle = sWebPageRoot + "/css/wfUIVersion60menu.css";
                    oFastString.bAppend("<link REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + sStyle + "\">" + StringFunctions.vbCrLf());
                }

                if (lUIVersion >= 80)
                {
                    sStyle = sWebPageRoot + "/css/wfUIVersion80menu.css";
                    oFastString.bAppend("<link REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + sStyle + "\">" + StringFunctions.vbCrLf());
                }
            }

            // Defines global JavaScript variables for the page: msMainMenuWebRoot, and for the
            // workplace menu also msMenuDicTerms0 to 2 and msMnuAppType, then msMenuSupportParams.
            oFastString.bAppend("<script LANGUAGE=\"JavaScript\">" + StringFunctions.vbCrLf());
            oFastString.bAppend("msMainMenuWebRoot='" + oClientInfo.sAppName + "'" + StringFunctions.vbCrLf());
            // Only the workplace menu gets the translated prompt texts and the msMnuAppType
            // marker; other menus get just the web root and the support parameters.
            if (StringFunctions.IsEQ(sMenuName, "MainMenuWorkplace"))
            {
                oFastString.bAppend("msMenuDicTerms0='" + Dictionary.gsTranslate(oClientInfo, "Diese Funktion ist leider noch nicht implementiert !") + "'" + StringFunctions.vbCrLf());
                sEdition = oClientInfo.oClientProperties.sEditionFlags;
                // Edition checks run in order and the first match wins: bKaufmann gives '-1',
                // bFiliale gives '-2', anything else '-3'. Only the first branch sets
                // bSmallApplication, which stays false otherwise.
                if (EditionTools.bKaufmann(oClientInfo))
                {
                    oFastString.bAppend("msMenuDicTerms1='" + Dictionary.gsTranslate(oClientInfo, "Möchten Sie die dorrador beenden und sich neu anmelden ?") + "'" + StringFunctions.vbCrLf());
                    oFastString.bAppend("msMenuDicTerms2='" + Dictionary.gsTranslate(oClientInfo, "Möchten Sie die dorrador beenden ?") + "'" + StringFunctions.vbCrLf());
                    bSmallApplication = EditionTools.bSmall(oClientInfo);
                    oFastString.bAppend("var msMnuAppType='-1';" + StringFunctions.vbCrLf());
                }
                else if (EditionTools.bFiliale(oClientInfo))
                {
                    oFastString.bAppend("msMenuDicTerms1='" + Dictionary.gsTranslate(oClientInfo, "Möchten Sie die web-filiale beenden und sich neu anmelden ?") + "'" + StringFunctions.vbCrLf());
                    oFastString.bAppend("msMenuDicTerms2='" + Dictionary.gsTranslate(oClientInfo, "Möchten Sie die web-filiale beenden ?") + "'" + StringFunctions.vbCrLf());
                    oFastString.bAppend("var msMnuAppType='-2';" + StringFunctions.vbCrLf());
                }
                else
                {
                    // An empty general property "ExitApplicationDesc" falls back to a fixed name.
                    // The name is inserted before translation, so the dictionary lookup uses the
                    // full sentence with the name included.
                    var sAppName = Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "ExitApplicationDesc", null);
                    if (StringFunctions.IsEQ(sAppName, ""))
                        sAppName = "die dorrador";
                    oFastString.bAppend("msMenuDicTerms1='" + Dictionary.gsTranslate(oClientInfo, "Möchten Sie " + sAppName + " beenden und sich neu anmelden ?") + "'" + StringFunctions.vbCrLf());
                    oFastString.bAppend("msMenuDicTerms2='" + Dictionary.gsTranslate(oClientInfo, "Möchten Sie " + sAppName + " beenden ?") + "'" + StringFunctions.vbCrLf());
                    oFastString.bAppend("var msMnuAppType='-3';" + StringFunctions.vbCrLf());
                }
            }

            // With no request the parameters stay empty and the script gets
            // msMenuSupportParams=''.
            sSupportParams = "";
            if (oRequest != null)
            {
                // Collects every query-string pair except clientid as "key:value; ". Keys are
                // compared in lower case, so ClientID or CLIENTID are skipped as well. checked()
                // makes the counter throw on overflow instead of wrapping.
                for (lParm = 0; lParm <= oRequest.QueryString.Count - 1; lParm = checked(lParm + 1))
                {
                    if (StringFunctions.IsNotEQ(StringFunctions.LCase(oRequest.QueryString.GetKey(lParm)), "clientid"))
                        sSupportParams = sSupportParams + oRequest.QueryString.GetKey(lParm) + ":" + StringFunctions.gsXSSFilter(oRequest.QueryString.Get(lParm)) + "; ";
                }

                // The replacements run over the whole collected string, keys and values alike. '='
                // becomes ':', '&' becomes '_' and single quotes are backslash-escaped, so the
                // text fits the single-quoted JavaScript literal and cannot add extra parameters.
                // Example: a=1 and b=x&y give "a:1; b:x_y; ".
                sSupportParams = StringFunctions.Replace(sSupportParams, "=", ":", true);
                sSupportParams = StringFunctions.Replace(sSupportParams, "&", "_", true);
                sSupportParams = StringFunctions.Replace(sSupportParams, "'", "\\'", true);
                var sScriptName = StringFunctions.gsXSSFilter(oRequest.ServerVariables["SCRIPT_NAME"]);
                // The web root is cut from the script path. Root "/app" with SCRIPT_NAME
                // "/app/ie50/page.aspx" gives "Form=/ie50/page.aspx&Params=..." and the session's
                // client id is appended last.
                sSupportParams = "Form=" + StringFunctions.Replace(sScriptName, sWebPageRoot, "", true) + "&Params=" + sSupportParams;

                sSupportParams = sSupportParams + "&ClientID=" + oClientInfo.sClientID;
            }

            oFastString.bAppend("msMenuSupportParams='" + sSupportParams + "'" + StringFunctions.vbCrLf());
            oFastString.bAppend("</script>" + StringFunctions.vbCrLf());
            // Shared menu, window, XML and search scripts are included from the IE50 folder after
            // the globals above are defined.
            oFastString.bAppend("<script LANGUAGE=\"JavaScript\" SRC=\"" + sWebPageRoot + "/IE50/system/menu/SysMainMenu.js\"></script>" + StringFunctions.vbCrLf());
            oFastString.bAppend("<script LANGUAGE=\"JavaScript\" SRC=\"" + sWebPageRoot + "/IE50/js/wfMenu.js\"></script>" + StringFunctions.vbCrLf());
            oFastString.bAppend("<script LANGUAGE=\"JavaScript\" SRC=\"" + sWebPageRoot + "/IE50/js/wfWindow.js\"></script>" + StringFunctions.vbCrLf());
            oFastString.bAppend("<script LANGUAGE=\"JavaScript\" SRC=\"" + sWebPageRoot + "/IE50/js/wfXmlTools.js\"></script>" + StringFunctions.vbCrLf());
            oFastString.bAppend("<script LANGUAGE=\"JavaScript\" SRC=\"" + sWebPageRoot + "/IE50/js/wfSysSearch.js\"></script>" + StringFunctions.vbCrLf());
            oFastString.bAppend("<script LANGUAGE=\"JavaScript\">" + StringFunctions.vbCrLf());
            if (StringFunctions.IsEQ(sMenuName, "MainMenuWorkplace"))
            {
                // Opens the registration dialog when sAppName is not registered and the user lacks
                // the "KFM" edition. Both sides are always evaluated because & does not
                // short-circuit.
                if (!License.gbIsRegistered(oClientInfo.sAppName) & !Editions.gbCheckUserEditions(oClientInfo, "KFM"))
                    oFastString.bAppend("gCallModalWindow('" + sWebPageRoot + "/ie50/help/registration/registration.aspx" + "?ClientID=" + oClientInfo.sClientID + "','Registration','status=no', false, function(){});");
                // sEdition is reused here as the SQL filter for the VersionInfo row in tsSettings.
                sEdition = "Setting='VersionInfo'";
                // The stored number is read with 0 as default. When gbCheckVersionInfo rejects it,
                // a new value is computed by the license code and written back.
                lParm = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", sEdition, 0, PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                if (!License.gbCheckVersionInfo(lParm))
                {
                    // Creates the row when it is missing, so the UPDATE further down has a row to
                    // change.
                    if (!DataMethods.gbDBExists(oClientInfo, "Setting", "tsSettings", sEdition, PublicEnums.wfEnumDataSources.wfDataSourceGlobal))
                        DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsSettings(Setting) VALUES('VersionInfo')", PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                    var oXMLVersionInfo = new FastString();
                    var sReg = Sys.Main.Settings.gsGetSetting(oClientInfo, "EMail_Reg");
                    // Parameter XML for the version processing: web root, the EMail_Reg setting
                    // and the web root name, each XML-encoded.
                    oXMLVersionInfo.bAppend("<params>");
                    oXMLVersionInfo.bAppend("<WebPageRoot>" + XmlFunctions.gsXMLEncode(oClientInfo.sWebPageRoot) + "</WebPageRoot>");
                    oXMLVersionInfo.bAppend("<EMail>" + XmlFunctions.gsXMLEncode(sReg) + "</EMail>");
                    oXMLVersionInfo.bAppend("<WebRootName>" + XmlFunctions.gsXMLEncode(SysOptions.get_sWebRootName(false, oClientInfo.sAppName)) + "</WebRootName>");
                    License.gbProcessVersionInfo(oClientInfo.sAppName, oXMLVersionInfo.sString, oClientInfo.sAppPath);
                    lParm = License.glGetVersionInfo();
                    DataMethods2.glDBUpdate(oClientInfo, "tsSettings", "SettingValue=" + DataTools.gsStr2Sql(Conversions.ToString(lParm)), sEdition, PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                }

                // LoginProcedures stays empty only until it is set to "Done" at the end of this
                // block. The demo welcome, the new-task notice and the autostart favourites
                // therefore run once per client session, on the first workplace menu render.
                if (StringFunctions.IsEQ(ClientValues.gsGetClientValue(oClientInfo, "LoginProcedures"), ""))
                {
                    // The demo welcome needs ShowDemoWelcome set and a current database equal to
                    // the DemoDB_UserAccounts setting (default "wfData"). When gbIsIEAny is true
                    // it opens as a modeless dialog, otherwise as a 600x700 popup.
                    if (DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='ShowDemoWelcome'", false, PublicEnums.wfEnumDataSources.wfDataSourceGlobal))
                    {
                        if (StringFunctions.IsEQ(oClientInfo.oClientProperties.get_sCurrentDatabase(false), DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='DemoDB_UserAccounts'", "wfData", PublicEnums.wfEnumDataSources.wfDataSourceGlobal)))
                        {
                            if (Sys.Main.Tools.gbIsIEAny(oClientInfo))
                                oFastString.bAppend("window.showModelessDialog('" + sWebPageRoot + "/ie50/system/usermanagement/SaaS/dlgDemoWelcome.aspx" + "?ClientID=" + oClientInfo.sClientID + "','Edition','status=no');");
                            else
                            {
                                oFastString.bAppend("window.open('" + sWebPageRoot + "/ie50/system/usermanagement/SaaS/dlgDemoWelcome.aspx" + "?ClientID=" + oClientInfo.sClientID + "','Edition','status=no,width=600,height=700');");
                            }
                        }
                    }

                    // A positive task count opens a modal message box (mode 2). The count replaces
                    // $1 in the translated text, which is then URL-encoded into the Message
                    // parameter; msOpenPageString turns the ".asp" page into ".aspx".
                    lParm = TalsaLor.Base.General.TaskTools.glNewTasksAvail(oClientInfo);
                    if (lParm > 0)
                    {
                        var sdummy = Dictionary.gsTranslate(oClientInfo, "Sie haben $1 neue Aufgaben.");
                        sdummy = sdummy.Replace("$1", lParm.ToString());
                        sdummy = StringFunctions.gsEncodeStringURL(sdummy);
                        var sCommand = "system/tools/sysmessagebox.asp?Message=" + sdummy + "&Buttons=OK(1)";
                        var lMode = 2;
                        oFastString.bAppend(msOpenPageString(oClientInfo, sCommand, "", lMode, "", bIE50));
                    }
                    // The existence check comes first, so no recordset is opened when the user has
                    // no autostart favourites.
                    if (DataMethods.gbDBExists(oClientInfo, "FavoriteIndex", "tsFavorites", "FavoriteAutostart<>0 AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), PublicEnums.wfEnumDataSources.wfDataSourceGlobal))
                    {
                        rsLoginProcedures = DataMethods.grsGetDBRecordset(oClientInfo, "FavoriteCmdID", "tsFavorites", "FavoriteAutostart<>0 AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), "", "", PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                        // Each autostart favourite is looked up in tsMenuTree by ItemID. If no row
                        // matches, the command, description, edition, partner and module stay
                        // empty and mode 0 is used.
                        while (!rsLoginProcedures.EOF)
                        {
                            string sCommand = rsLoginProcedures.get_Fields("FavoriteCmdID").sValue;
                            var rsMenuTree = DataMethods.grsGetDBRecordset(oClientInfo, "ItemCommand,ItemDescription,WindowMode,Edition,PartnerID,ModuleID", "tsMenuTree", "ItemID=" + sCommand.gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                            string sCommand1 = "";
                            string sDescription = "";
                            sEdition = "";
                            string sPartner = "";
                            string sModule = "";
                            int lMode = 0;
                            if (!rsMenuTree.EOF)
                            {
                                sCommand1 = rsMenuTree.get_Item("ItemCommand").sValue;
                                sDescription = rsMenuTree.get_Item("ItemDescription").sValue;
                                sDescription = Dictionary.gsTranslate(oClientInfo, sDescription);
                                lMode = rsMenuTree.get_Item("WindowMode").lValue;
                                sEdition = rsMenuTree.get_Item("Edition").sValue;
                                sPartner = rsMenuTree.get_Item("PartnerID").sValue;
                                sModule = rsMenuTree.get_Item("ModuleID").sValue;
                            }

                            // Three checks run in turn: edition, task permission "WorkPlace_" plus
                            // the id, and add-in module permission. Any failure replaces the
                            // command with a modal message box naming the item. A later failure
                            // overwrites an earlier one, so each favourite opens at most one
                            // window.
                            if (!Editions.gbCheckUserEditions(oClientInfo, sEdition))
                            {
                                var sdummy = Dictionary.gsTranslate(oClientInfo, "Sie haben keine Berechtigung für $1.");
                                sdummy = sdummy.Replace("$1", sDescription);
                                sdummy = StringFunctions.gsEncodeStringURL(sdummy);
                                sCommand1 = "system/tools/sysdynmessagebox.asp?Message=" + sdummy + "&Buttons=OK(1)";
                                lMode = 2;
                            }

                            if (!Permissions.gbCheckTaskPermission(oClientInfo, "WorkPlace_" + sCommand, ""))
                            {
                                var sdummy = Dictionary.gsTranslate(oClientInfo, "Ihnen fehlt die Berechtigung für $1.");
                                sdummy = sdummy.Replace("$1", sDescription);
                                sdummy = StringFunctions.gsEncodeStringURL(sdummy);
                                sCommand1 = "system/tools/sysdynmessagebox.asp?Message=" + sdummy + "&Buttons=OK(1)";
                                lMode = 2;
                            }

                            if (!AddInModules.gbModulePermission(oClientInfo, sPartner, sModule, ""))
                            {
                                var sdummy = Dictionary.gsTranslate(oClientInfo, "Sie haben keine Berechtigung für $1.");
                                sdummy = sdummy.Replace("$1", sDescription);
                                sdummy = StringFunctions.gsEncodeStringURL(sdummy);
                                sCommand1 = "system/tools/sysdynmessagebox.asp?Message=" + sdummy + "&Buttons=OK(1)";
                                lMode = 2;
                            }

                            // Counts favourites in recordset order so each gets a later timer: the
                            // first opens after 1000 ms, the second after 1500 ms, and so on.
                            lCount = checked(lCount + 1);
                            oFastString.bAppend(msOpenPageStringTime(oClientInfo, sCommand1, sCommand, lMode, lCount, sDescription, bIE50));
                            rsLoginProcedures.MoveNext();
                        }

                        rsLoginProcedures.Close();
                    }

                    // Set even when no task or favourite was found, so later renders for the same
                    // client skip this block.
                    ClientValues.gbSetClientValue(oClientInfo, "LoginProcedures", "Done");
                }
            }

            oFastString.bAppend("</script>" + StringFunctions.vbCrLf());
            // The default name is used for the XML path and is also what the after-event receives.
            if (StringFunctions.IsEQ(sMenuName, ""))
                sMenuName = "MainMenu";
            oXML = new XmlDocument();
            // Loads <sAppPath>\ie50\System\Menu\<name>.xml. On failure the path is logged and an
            // empty string is returned, and everything built so far is dropped.
            if (!oXML.load(oClientInfo.sAppPath + "\\ie50\\System\\Menu\\" + sMenuName + ".xml"))
            {
                oClientInfo.LogSysEvent("Error loading XML file: " + oClientInfo.sAppPath + "\\ie50\\System\\Menu\\" + sMenuName + ".xml");
                return "";
            }

            // Bar height and id follow the UI version. Below 60 it is 25px with id "menu", from 60
            // it is 48px with "mainMenuLine", and from 80 it is 64px.
            var sHeight = "25px";
            if (bUI60)
                sHeight = "48px";
            if (bUI80)
                sHeight = "64px";
            var sID = "menu";
            if (bUI60)
                sID = "mainMenuLine";
            if (bUI60)
                oFastString.bAppend("<div id=\"divMainMenuBackground\" class=\"clsMainMenuBackground\"></div>");
            // The table start tag is built over several appends: attributes, then the style, then,
            // for pre-60 layouts only, the mouse and click handlers.
            oFastString.bAppend("<table height=\"" + sHeight + "\" id=\"" + sID + "\" cellspacing=\"1\" onselectstart=\"return false\"" + StringFunctions.vbCrLf());
            oFastString.bAppend(" class=\"clsMainMenuTable\" " + StringFunctions.vbCrLf());

            // Mandantenfarbe
            var sMenuColor = "";
            // Reads the division color from tdDivisions for the current division number; a failed
            // lookup leaves it empty.
            try { sMenuColor = DataMethods.gsGetDBValue(oClientInfo, "MenuColor", "tdDivisions", "DivisionID=" + Conversions.ToString(oClientInfo.oClientProperties.lDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient); }
            catch (Exception ex) { }
            // Keeps the configured color before any default is applied. The UI60 division text
            // uses it to decide whether to color and frame that text.
            var sMenuColorNoPreset = sMenuColor;
            // Resolution order: an empty color gets the fixed default because bIE50 is true, and
            // UI60 then overrides any value with transparent. The gradient image is written only
            // when the color is still empty at this point.
            if (bIE50 && StringFunctions.IsEQ(sMenuColor, ""))
                sMenuColor = "#009ee0";
            if (bUI60)
                sMenuColor = "transparent";
            if (StringFunctions.IsEQ(sMenuColor, ""))
                oFastString.bAppend(" style=\"background-Image: url(" + oClientInfo.sWebPageRoot + "/images/mgrad.gif)\" " + StringFunctions.vbCrLf());
            else
            {
                oFastString.bAppend(" style=\"background:" + sMenuColor + ";");
                if (bIE50)
                    oFastString.bAppend("font-weight:bold;width:100%");
                oFastString.bAppend("\" ");
            }

            if (!bUI60)
                oFastString.bAppend("onmouseover=\"menuOver()\" onmouseout=\"menuOut()\" onclick=\"menuClick()\">" + StringFunctions.vbCrLf());

            var padX = 5;

            oFastString.bAppend("<tr id=\"menubar\">" + StringFunctions.vbCrLf());
            // First cell. UI60 shows the page title in clsMainMenuTD, and the IE50 layout shows it
            // in a disabled cell with padX left padding. Both first remove double non-breaking
            // spaces from the title. Only the last branch writes the XML menu through mbWriteMenu.
            if (bUI60)
            {
                // UI60: Seitentitel
                sPageTitle = StringFunctions.Replace(sPageTitle, "&nbsp;&nbsp;", "", true);
                oFastString.bAppend("<td class=\"clsMainMenuTD\"><nobr>" + sPageTitle + " </nobr></td>" + StringFunctions.vbCrLf());
            }

            else if (bIE50)
            {
                sPageTitle = StringFunctions.Replace(sPageTitle, "&nbsp;&nbsp;", "", true);
                oFastString.bAppend("<td class=\"disabled\"  style=\"width:*;padding-left:" + padX + "px;color:white;\"><nobr>" + sPageTitle + " </nobr></td>" + StringFunctions.vbCrLf());
            }
            else
            {
                mbWriteMenu(oClientInfo, oFastString, oXML, bSmallApplication, sWebPageRoot, bIE50, false);
            }

            // Mandant/Bereich
            var sDivisionText = "";
            // Division text priority. It starts with MenuText from tdDivisions and is prefixed
            // with the database description when ShowDatabaseNameInMenu is true. A set
            // PermissionSimUser client value replaces it entirely with the translated simulation
            // notice and the user's description.
            try { sDivisionText = DataMethods.gsGetDBValue(oClientInfo, "MenuText", "tdDivisions", "DivisionID=" + Conversions.ToString(oClientInfo.oClientProperties.lDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient); }
            catch (Exception ex) { }
            if (DataTypeFunctions.gbCBool(Sys.Main.Settings.gsGetSetting(oClientInfo, "ShowDatabaseNameInMenu")))
                sDivisionText = DataMethods.gsGetDBValue(oClientInfo, "DatabaseDesc", "tsDatabases", "DatabaseName=" + oClientInfo.oClientProperties.get_sCurrentDatabase(false).gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceGlobal) + " " + sDivisionText;

            // Berechtigungssimulation
            var sActiveUser = ClientValues.gsGetClientValue(oClientInfo, "PermissionSimUser");
            if (StringFunctions.IsNotEQ(sActiveUser, ""))
            {
                sDivisionText = Dictionary.gsTranslate(oClientInfo, "Berechtigungssimulation $1");
                sDivisionText = StringFunctions.Replace(sDivisionText, "$1", Sys.Main.User.gsGetUserDesc(oClientInfo, sActiveUser), true);
            }

            // UI60: Mandantentext wenn nicht konfiguriert und Mandant qualifiziert
            if (bUI60 && StringFunctions.IsNotEQ(sMenuColorNoPreset, "") && StringFunctions.IsEQ(sDivisionText, ""))
                sDivisionText = DataMethods.gsGetDBValue(oClientInfo, "DivisionDesc", "tdDivisions", "DivisionID=" + Conversions.ToString(oClientInfo.oClientProperties.lDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (StringFunctions.IsNotEQ(sDivisionText, ""))
            {
                string sStyleText;
                // In UI60 a configured color makes the text that color and wraps it in a span with
                // a 3px border of the same color; without one, no inline style is written. Pre-60
                // uses white text at 90% width.
                if (bUI60)
                {
                    sStyleText = "";
                    if (StringFunctions.IsNotEQ(sMenuColorNoPreset, ""))
                    {
                        sStyleText += "color:" + sMenuColorNoPreset + ";";
                        sStyleText += "padding-bottom:9px;";
                        sDivisionText = "<span id=\"spanMenuDivisionText\" style=\"border: 3px solid " + sMenuColorNoPreset + ";\">" + sDivisionText + "</span>";
                    }
                }
                else
                    sStyleText = "width:90%;color:white;padding-left:6;padding-top:2;padding-right:6;padding-bottom:0;";
                oFastString.bAppend("<td align=\"center\" class=\"disabled\" width=\"90%\" style=\"" + sStyleText + "\" " + StringFunctions.vbCrLf());
                oFastString.bAppend(" id=\"divisionText\" ");
                oFastString.bAppend(" ><nobr> " + sDivisionText);
                oFastString.bAppend(" </nobr></td>" + StringFunctions.vbCrLf());
            }
            else
            {
                // Without division text, an empty cell of width 100% fills the row between the
                // first cell and the buttons.
                oFastString.bAppend("<td width=\"100%\" class=\"disabled\" id=\"dummyMenu\" tabindex=-1 align=\"right\">");
                oFastString.bAppend("</td>" + StringFunctions.vbCrLf());
            }

            // Service und Hilfebutton
            if (bUI60)
            {
                string sIconStyle = "";
                // The favourite star appears only when the request carries MFWorkplaceCmdName; a
                // null request yields null here and skips it.
                var sMFWorkplaceCmdName = oRequest != null ? oRequest.QueryString["MFWorkplaceCmdName"] : null;
                if (sMFWorkplaceCmdName.bIsNotNullOrEmpty())
                {
                    // Draws a filled star when this user already has the command as a favourite
                    // and an outline star otherwise; both call mMenuAddFavoritesButton with the
                    // name.
                    var bFavoriteExists = DataMethods.gbDBExists(oClientInfo, "FavoriteCmdID", "tsFavorites", "FavoriteCmdID=" + sMFWorkplaceCmdName.gs2Sql() + " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                    // The name is escaped for a JavaScript string literal first and then for an
                    // HTML attribute, matching the nesting inside onclick="...('name')".
                    var sMFWorkplaceCmdNameAttr = HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(sMFWorkplaceCmdName));
                    sIconStyle = " onclick=\"mMenuAddFavoritesButton('" + sMFWorkplaceCmdNameAttr + "');event.cancelBubble=true;return true;\" ";
                    sIconStyle += " class=\"MainMenuButton\" title=\"" + Dictionary.gsTranslate(oClientInfo, "Mein Favorit") + "\" ";

                    oFastString.bAppend("<td align=\"center\" style=\"padding-left:6;padding-top:1;padding-right:0;padding-bottom:0\" " + StringFunctions.vbCrLf());
                    oFastString.bAppend(" id=\"cmdMenuAddFavoritesButton\" onclick=\"mMenuAddFavoritesButton('" + sMFWorkplaceCmdNameAttr + "')\"> " + StringFunctions.vbCrLf());
                    if (bFavoriteExists)
                        oFastString.bAppend("<img id=\"imgMenuAddFavoritesButton\" src=\"" + oClientInfo.sWebPageRoot + "/images/workplace60/Fav/star-filled.svg\" style=\"padding-left:2px;filter:invert(0.7);\" " + sIconStyle + ">");
                    else
                    {
                        oFastString.bAppend("<img id=\"imgMenuAddFavoritesButton\" src=\"" + oClientInfo.sWebPageRoot + "/images/workplace60/Fav/star.svg\" style=\"padding-left:2px;filter:invert(0.7);\" " + sIconStyle + ">");
                    }

                    oFastString.bAppend("</td>" + StringFunctions.vbCrLf());
                }

                // The print button is written only when the user preference
                // WorkplaceMainShowPrintButton is true; it defaults to false.
                if (DataTypeFunctions.gbCBool(Sys.Main.User.gsGetUserPreference(oClientInfo, "WorkplaceMainShowPrintButton", false)))
                {
                    sIconStyle = " onclick=\"window.print();event.cancelBubble=true;return true;\" ";
                    sIconStyle += " class=\"MainMenuButton\" title=\"" + Dictionary.gsTranslate(oClientInfo, "Bildschirm drucken") + "\" ";
                    if (lUIVersion < 60)
                    {
                        sIconStyle += " onmouseover=\"this.style.backgroundColor='#ddd';\" ";
                        sIconStyle += " onmouseout=\"this.style.backgroundColor='#fff';\" ";
                    }

                    oFastString.bAppend("<td align=\"center\" style=\"padding-left:1;padding-top:3;padding-right:1;padding-bottom:0\" " + StringFunctions.vbCrLf());
                    oFastString.bAppend(" id=\"cmdMainMenuScreenPrint\" onclick=\"window.print();event.cancelBubble=true;return true;\"" + StringFunctions.vbCrLf());
                    oFastString.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/workplace60/print.gif\"  " + sIconStyle + ">");
                    oFastString.bAppend("</td>" + StringFunctions.vbCrLf());
                }

                // Support and help are always written in the UI60 layout as icon cells. The icon's
                // handler sets event.cancelBubble, so the click does not also trigger the cell's
                // own onclick with the same function.
                sIconStyle = " onclick=\"mSupportCall();event.cancelBubble=true;return true;\" ";
                sIconStyle += " class=\"MainMenuButton\" title=\"" + Dictionary.gsTranslate(oClientInfo, "Supportanfrage stellen") + "\" ";
                if (lUIVersion < 60)
                {
                    sIconStyle += " onmouseover=\"this.style.backgroundColor='#ddd';\" ";
                    sIconStyle += " onmouseout=\"this.style.backgroundColor='#fff';\" ";
                }

                oFastString.bAppend("<td align=\"center\" style=\"padding-left:6;padding-top:1;padding-right:6;padding-bottom:0\" " + StringFunctions.vbCrLf());
                oFastString.bAppend(" id=\"cmdSupport\" onclick=\"mSupportCall()\"" + StringFunctions.vbCrLf());
                oFastString.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/workplace60/mail-01.svg\" style=\"padding-left:2px;\" " + sIconStyle + ">");
                oFastString.bAppend("</td>" + StringFunctions.vbCrLf());

                sIconStyle = " onclick=\"mMainHelp();event.cancelBubble=true;return true;\" ";
                sIconStyle += " class=\"MainMenuButton\" title=\"" + Dictionary.gsTranslate(oClientInfo, "Online-Hilfe aufrufen") + "\" ";
                if (lUIVersion < 60)
                {
                    sIconStyle += " onmouseover=\"this.style.backgroundColor='#ddd';\" ";
                    sIconStyle += " onmouseout=\"this.style.backgroundColor='#fff';\" ";
                }

                oFastString.bAppend("<td align=\"center\" style=\"padding-left:4;padding-top:0;padding-right:0px;padding-bottom:0\" " + StringFunctions.vbCrLf());
                oFastString.bAppend(" id=\"cmdHelp\" onclick=\"mMainHelp()\"" + StringFunctions.vbCrLf());
                oFastString.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/workplace60/help-circle.svg\" style=\"padding-top:1px;\" " + sIconStyle + " >");
                oFastString.bAppend("</td>" + StringFunctions.vbCrLf());
            }
            else
            {
                // Pre-60 layout: an optional print cell, a text Service cell and, with bIE50, a
                // text help cell. padX is raised from 5 to 6 for that help cell's right padding.
                if (bIE50 && DataTypeFunctions.gbCBool(Sys.Main.User.gsGetUserPreference(oClientInfo, "WorkplaceMainShowPrintButton", false)))
                {
                    oFastString.bAppend("<td align=\"center\" width=\"20px\" style=\"width:20px;color:white;padding-left:1;padding-top:2;padding-right:1;padding-bottom:0\" " + StringFunctions.vbCrLf());
                    oFastString.bAppend(" id=\"cmdMainMenuScreenPrint\" onclick=\"window.print();event.cancelBubble=true;return true;\"" + StringFunctions.vbCrLf());
                    oFastString.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/workplace50/printMenu.png\" onclick=\"window.print();event.cancelBubble=true;return true;\" >");
                    oFastString.bAppend("</td>" + StringFunctions.vbCrLf());
                }

                oFastString.bAppend("<td align=\"center\" width=\"100px\" style=\"width:100px;color:white;padding-left:6;padding-top:2;padding-right:6;padding-bottom:0\" " + StringFunctions.vbCrLf());
                oFastString.bAppend(" id=\"cmdSupport\" onclick=\"mSupportCall()\"" + StringFunctions.vbCrLf());
                oFastString.bAppend(" ><nobr> " + Dictionary.gsTranslate(oClientInfo, "Service"));
                oFastString.bAppend(" </nobr></td>" + StringFunctions.vbCrLf());

                if (bIE50)
                {
                    padX = checked(padX + 1);
                    oFastString.bAppend("<td align=\"center\" width=\"100px\" style=\"width:100px;color:white;padding-left:6;padding-top:2;padding-right:" + Conversions.ToString(padX) + ";padding-bottom:0\" " + StringFunctions.vbCrLf());
                    oFastString.bAppend(" id=\"cmdHelp\" onclick=\"mMainHelp()\"" + StringFunctions.vbCrLf());
                    oFastString.bAppend(" ><nobr> " + Dictionary.gsTranslate(oClientInfo, "Hilfe"));
                    oFastString.bAppend(" </nobr></td>" + StringFunctions.vbCrLf());
                }
            }

            // The exit cell is written only for non-IE50 workplace menus; & evaluates both sides.
            if (!bIE50 & StringFunctions.IsEQ(sMenuName, "MainMenuWorkplace"))
            {
                oFastString.bAppend("<td align=\"center\" width=\"100px\" style=\"width:100px;color:white;padding-left:6;padding-top:2;padding-right:6;padding-bottom:0\" " + StringFunctions.vbCrLf());
                oFastString.bAppend(" id=\"cmdEnd\" onclick=\"MnuEndApplication(false)\"" + StringFunctions.vbCrLf());
                oFastString.bAppend(" ><nobr> " + Dictionary.gsTranslate(oClientInfo, "Beenden"));
                oFastString.bAppend(" </nobr></td>" + StringFunctions.vbCrLf());
            }

            oFastString.bAppend("</tr>" + StringFunctions.vbCrLf());
            oFastString.bAppend("</table>" + StringFunctions.vbCrLf());
            // The after-event receives the menu name and the builder itself. The returned text is
            // read from sString only after the handlers have run, so their changes are included.
            var oArgsSysEvents = new DynamicObject();
            oArgsSysEvents.set_Prop("MenuName", sMenuName);
            oArgsSysEvents.set_Prop("String", oFastString);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "AspTools", "WriteMainMenu", "", oArgsSysEvents);
            return oFastString.sString;
        }

        /// <summary>
        /// Wraps msOpenPageString in window.setTimeout so autostart favourites open one after
        /// another. The delay is 500 + lCount*500 ms: lCount 1 gives 1000, 2 gives 1500 and 3 gives
        /// 2000. Single quotes in the call are backslash-escaped because the call is placed inside
        /// a single-quoted string.
        /// </summary>
        private static string msOpenPageStringTime(ClientInfo oClientInfo, string sPage, string sCmdName, int lMode, int lCount, string sDesc, bool b50)
        {
            string msd;
            string sStr;
            int lMS;
            msd = msOpenPageString(oClientInfo, sPage, sCmdName, lMode, sDesc, b50);
            lMS = checked(500 + lCount * 500);
            msd = StringFunctions.Replace(msd, "'", "\\'", true);
            sStr = "window.setTimeout('" + msd + "'," + Conversions.ToString(lMS) + ");";
            return sStr;
        }

        /// <summary>
        /// Turns a command into one JavaScript statement. Backslashes become slashes, and pages not
        /// starting with "http:" are put under &lt;root&gt;/ie50/, with ".asp" changed to ".aspx"
        /// unless ".aspx" is already present. Every mode except 3 appends ClientID after '?' or
        /// '&amp;'. Example: "system\tools\box.asp?Message=x" with mode 2 gives
        /// gCallModalWindow('&lt;root&gt;/ie50/system/tools/box.aspx?Message=x&amp;ClientID=&lt;id&gt;','&lt;cmd&gt;','',false,function(){});
        /// </summary>
        private static string msOpenPageString(ClientInfo oClientInfo, string sPage, string sCmdName, int lMode, string sDesc, bool b50)
        {
            sPage = StringFunctions.Replace(sPage, "\\", "/", true);
            if (StringFunctions.IsNotEQ(StringFunctions.Left(sPage, 5), "http:"))
            {
                sPage = oClientInfo.sWebPageRoot + "/ie50/" + sPage;
                if (!sPage.Contains(".aspx"))
                    sPage = sPage.Replace(".asp", ".aspx");
            }

            if (lMode != 3)
            {
                if (sPage.Contains("?"))
                    sPage += "&";
                else
                {
                    sPage += "?";
                }

                sPage = sPage + "ClientID=" + oClientInfo.sClientID;
            }

            sPage = "'" + sPage + "'";
            sCmdName = "'" + sCmdName + "'";
            // Modes 1 and 3 open a plain new window and mode 2 a modal window. Modes 1024, 320,
            // 240, 640 and 480 open a fixed-size popup at the top-left corner with the sizes
            // written out. Any other mode uses gOpenWindowIFrame when b50 is true, with single
            // quotes removed from the description, and gOpenWindow otherwise.
            if (lMode == 1 | lMode == 3)
                return "window.open(" + sPage + ",'_blank');";
            else if (lMode == 2)
                return "gCallModalWindow(" + sPage + "," + sCmdName + ",'',false,function(){});";
            else if (lMode == 1024)
                return "window.open(" + sPage + ",'_blank','menubar=yes,toolbar=yes,resizable=no,left=0,top=0,width=1024,height=768');";
            else if (lMode == 320)
                return "window.open(" + sPage + ",'_blank','menubar=no,toolbar=no,resizable=no,left=0,top=0,width=320,height=240');";
            else if (lMode == 240)
                return "window.open(" + sPage + ",'_blank','menubar=no,toolbar=no,resizable=no,left=0,top=0,width=240,height=320');";
            else if (lMode == 640)
                return "window.open(" + sPage + ",'_blank','menubar=no,toolbar=no,resizable=no,left=0,top=0,width=640,height=480');";
            else if (lMode == 480)
                return "window.open(" + sPage + ",'_blank','menubar=no,toolbar=no,resizable=no,left=0,top=0,width=480,height=640');";
            else if (b50)
            {
                sDesc = "'" + StringFunctions.Replace(sDesc, "'", "", true) + "'";
                return "gOpenWindowIFrame(" + sPage + "," + sCmdName + "," + sDesc + ");";
            }
            else
            {
                return "gOpenWindow(" + sPage + "," + sCmdName + ");";
            }
        }

        /// <summary>
        /// Menüleiste aus der Menü-XML: jedes Element unter der Wurzel ist ein Menü, seine Kindelemente die Einträge
        /// (weitere Kinder = Untermenü). Attribute: ID, Text, Command, WindowMode, Edition; Einträge ohne Edition des
        /// Benutzers entfallen. bSubMenu schreibt nur die Einträge (ohne Menüleisten-Zellen).
        /// </summary>
        private static bool mbWriteMenu(ClientInfo oClientInfo, FastString oFastString, XmlDocument oXML, bool bSmallApplication, string sWebPageRoot, bool bIE50, bool bSubMenu)
        {
            // Returns false only when the document has no root element, otherwise true however
            // many menus pass the edition check. nodeType 1 marks element nodes, so text and
            // comment nodes are skipped.
            XmlNode oRoot = oXML.selectSingleNode("/*");
            if (oRoot == null) return false;
            foreach (XmlNode oMenu in oRoot.childNodes())
            {
                if (oMenu.nodeType != 1 || !Editions.gbCheckUserEditions(oClientInfo, oMenu.getAttribute("Edition") ?? "")) continue;
                // In bar mode each visible menu becomes a root cell with id "mnu" plus its
                // attribute-encoded ID, holding the title and the hidden item table.
                if (!bSubMenu) oFastString.bAppend("<td class=\"root\" nowrap id=\"mnu" + HttpUtility.HtmlAttributeEncode(oMenu.getAttribute("ID") ?? "") + "\">" + msText(oClientInfo, oMenu) + StringFunctions.vbCrLf());
                mWriteItems(oClientInfo, oFastString, oMenu, bIE50);
                if (!bSubMenu) oFastString.bAppend("</td>" + StringFunctions.vbCrLf());
            }
            return true;
        }

        /// <summary>
        /// A missing Text attribute is translated as an empty string. The translation is
        /// HTML-encoded because it is written as cell content.
        /// </summary>
        private static string msText(ClientInfo oClientInfo, XmlNode oItem) => HttpUtility.HtmlEncode(Dictionary.gsTranslate(oClientInfo, oItem.getAttribute("Text") ?? ""));

        /// <summary>
        /// Writes one hidden table (display:none) per level and leaves out non-element nodes and
        /// items failing the edition check. An item with any child element gets a nested table
        /// inside its cell by recursion, so the nesting depth follows the XML. Items without
        /// Command get no onclick.
        /// </summary>
        private static void mWriteItems(ClientInfo oClientInfo, FastString oFastString, XmlNode oParent, bool bIE50)
        {
            oFastString.bAppend("<table class=\"menu\" cellspacing=\"0\" style=\"display:none\">" + StringFunctions.vbCrLf());
            foreach (XmlNode oItem in oParent.childNodes())
            {
                if (oItem.nodeType != 1 || !Editions.gbCheckUserEditions(oClientInfo, oItem.getAttribute("Edition") ?? "")) continue;
                string sCommand = oItem.getAttribute("Command") ?? "";
                oFastString.bAppend("<tr><td class=\"item\" nowrap");
                if (sCommand.bIsNotNullOrEmpty())
                    oFastString.bAppend(" onclick=\"" + HttpUtility.HtmlAttributeEncode(msOpenPageString(oClientInfo, sCommand, oItem.getAttribute("ID") ?? "", DataTypeFunctions.glCInt(oItem.getAttribute("WindowMode")), Dictionary.gsTranslate(oClientInfo, oItem.getAttribute("Text") ?? ""), bIE50)) + "\"");
                oFastString.bAppend(">" + msText(oClientInfo, oItem));
                if (oItem.selectSingleNode("*") != null) mWriteItems(oClientInfo, oFastString, oItem, bIE50);
                oFastString.bAppend("</td></tr>" + StringFunctions.vbCrLf());
            }
            oFastString.bAppend("</table>" + StringFunctions.vbCrLf());
        }
    }
}
