/*
 * Renders one portal text as HTML. It first picks a text ID from one of three sources: a fixed
 * property, the newest active text of a catalog, or a page parameter held in the session cache. It
 * then optionally wraps the output in a container div and appends the header, short text and long
 * text of that text in the current portal language. All three parts are read from tdWPTextContents
 * through the cache data source with the same TextID/LanguageID filter. In editorial mode the
 * container and part tags are forced so that each part carries an editor command, and empty parts
 * can be shown as placeholder text.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using static dorrador.Sys.Data.DataMethods;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class PortalText : WPElement
    {
        /// <summary>
        /// Returns false only when the element properties cannot be read. Every other path,
        /// including a missing text ID, returns true after writing at most an empty container.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {

            // Stays 0 when TextSource is not 0, 1 or 2, or when the chosen source yields nothing.
            // A value of 0 suppresses all text output below.
            int lTextID = 0;

            // Output string
            string sText = "";

            // Set only in editorial mode, when the client value "WebportalEditorialModeShowEmpty"
            // equals -1. It makes empty parts visible as placeholder text.
            bool bShowTitleEmpty = false;

            if (!bReadProps()) return false;

            DynamicObject oProps = base.oProps;

            // The WPFormatExt property takes precedence, and the Class property is used only when
            // it is empty. The header class below uses the same two-step fallback.
            string sFormatClass = oProps.get_sProp("WPFormatExt", "");
            if (sFormatClass.bIsNullOrEmpty())
                sFormatClass = oProps.get_sProp("Class", "");

            bool bShowHeader = oProps.get_bProp("ShowHeader", false);

            string sHTMLContainer;

            // Only the exact string "-1" suppresses the wrapper; any other value, including an
            // empty one, keeps the DIV.
            if (oProps.get_sProp("NoDiv", "") == "-1")
                sHTMLContainer = string.Empty;
                else
                sHTMLContainer = "DIV";

            string sTagShort = oProps.get_sProp("ShortTextTag", "");
            string sTagLong = oProps.get_sProp("LongTextTag", "");

            // Selection of the text; specifying the ID ("tdWPTexts") or the catalog ("tdWPTextCatalogs")
            switch (oProps.get_lProp("TextSource", 0))
            {
                // Selection of the text by specifying a text ID (tdWPTexts)
                case 0:
                    {
                        lTextID = oProps.get_lProp("TextID", 0);
                        break;
                    }

                // Latest text in catalog selected 
                case 1:
                    {
                        // An empty catalog name leaves lTextID at 0. The query joins texts to
                        // their catalog membership, keeps active texts and orders them newest
                        // first by TextDate, with 0 as the fallback when nothing matches.
                        string sCatalog = oProps.get_sProp("TextCatalog", "");
                        if (sCatalog.bIsNotNullOrEmpty())
                            lTextID = moPortalInfo.oClientInfo.glGetDBValue("t.TextID", "tdWPTexts t  INNER JOIN tdWPTextCatalogTexts ct ON t.TextID=ct.TextID ", $" t.InActive=0 AND ct.CatalogName={sCatalog.gsStr2Sql()} ORDER BY t.TextDate DESC", 0, PublicEnums.wfEnumDataSources.wfDataSourceCache);

                        break;
                    }

                // transferred
                case 2:
                    {
                        // Reads the TextID page parameter from the session cache, defaulting to 0.
                        lTextID = moPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortal", "PageParams", "TextID", 0);

                        break;
                    }
            }

            // Editorial mode overrides NoDiv, so the element always gets a container carrying the
            // element's id.
            if (moPortalInfo.bTextEditorialMode)
            {
                bShowTitleEmpty = ClientValues.glGetClientValue(moPortalInfo.oClientInfo, "WebportalEditorialModeShowEmpty") == -1;
                sHTMLContainer = "DIV";

            }

            // The opening div gets the element name as id, and a class attribute only when a
            // format class is set. The closing tag at the end is emitted under the same condition,
            // so the tags stay balanced.
            if (!string.IsNullOrEmpty(sHTMLContainer))
            {
                osHTML.bAppend("<div ");
                osHTML.bAppend($" id=\"{sElementName}\"");
                if (sFormatClass.bIsNotNullOrEmpty())
                    osHTML.bAppend($" class=\"{sFormatClass}\"");
                osHTML.bAppend(">");
            }


            if (lTextID != 0)
            {
                // Example: TextID 42 yields "TextID=42 AND LanguageID=" followed by the SQL-quoted
                // portal language. This one filter is shared by the header, short text and long
                // text lookups.
                string sWhere = $"TextID={lTextID}" + " AND LanguageID=" + moPortalInfo.sLanguage.gsStr2Sql();

                if (bShowHeader)
                {
                    int lHeaderLevel = base.oProps.get_lProp("HeaderLevel", 0);

                    // Values below 1, including the default 0, become h1; HeaderLevel 3 yields an
                    // h3 tag.
                    if (lHeaderLevel < 1) lHeaderLevel = 1;

                    string sHTMLTag = "h" + lHeaderLevel;

                    string sHeaderFormatClass = base.oProps.get_sProp("WPFormatHeaderExt", "");
                    if (sHeaderFormatClass.bIsNullOrEmpty())
                        sHeaderFormatClass = base.oProps.get_sProp("ClassHeader", "");

                    osHTML.bAppend($"<{sHTMLTag}");
                    osHTML.bAppend($" id=\"{sElementName}Head\"");
                    if (sHeaderFormatClass.bIsNotNullOrEmpty())
                        osHTML.bAppend($" class=\"{sHeaderFormatClass}\"");

                    // The editor command is inserted inside the opening header tag, before its
                    // closing bracket.
                    if (moPortalInfo.bTextEditorialMode)
                        osHTML.bAppend(Toolfunctions.gsGetEditorialEditorCmd(moPortalInfo, lTextID, "TextHeader"));

                    osHTML.bAppend(">");
                    // The header is written as read, without the page and document link
                    // replacement that is applied to the short and long texts.
                    sText = moPortalInfo.oClientInfo.gsGetDBValue("TextHeader", "tdWPTextContents", sWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceCache);
                    if (string.IsNullOrEmpty(sText) && bShowTitleEmpty)
                        sText = "{ leere Überschrift }";

                    osHTML.bAppend(sText);
                    osHTML.bAppend($"</{sHTMLTag}>{StringFunctions.vbCrLf()}");
                }

                // The short text passes through page link replacement and then document link
                // replacement before the empty check. The placeholder is therefore set afterwards
                // and is never run through the replacements.
                if (base.oProps.get_bProp("ShowShortText", false))
                {
                    // Output of the short text
                    sText = moPortalInfo.oClientInfo.gsGetDBValue("TextShort", "tdWPTextContents", sWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceCache);
                    sText = Toolfunctions.gsReplacePageLinks(moPortalInfo, sText);
                    sText = Toolfunctions.gsReplaceDocLinks(moPortalInfo, sText);
                    if (string.IsNullOrEmpty(sText) && bShowTitleEmpty)
                        sText = "{ leerer Kurztext }";
                    if (moPortalInfo.bTextEditorialMode)
                    {
                        // In editorial mode, a non-empty short text with no configured tag is
                        // wrapped in a DIV so the editor command has an element to sit on. An
                        // empty text stays untagged.
                        if (!string.IsNullOrEmpty(sText) && string.IsNullOrEmpty(sTagShort))
                            sTagShort = "DIV";
                    }
                    if (!string.IsNullOrEmpty(sTagShort))
                    {
                        osHTML.bAppend($"<{sTagShort} ");
                        osHTML.bAppend($" id=\"{sElementName}_short\" "); 
                        if (moPortalInfo.bTextEditorialMode)
                            osHTML.bAppend(Toolfunctions.gsGetEditorialEditorCmd(moPortalInfo, lTextID, "TextShort"));

                        osHTML.bAppend(">");
                    }

                    osHTML.bAppend(sText);

                    // The closing tag uses the same sTagShort value as the opening one, which may
                    // have been set to DIV just above.
                    if (!string.IsNullOrEmpty(sTagShort)) osHTML.bAppend($"</{sTagShort}>");
                }

                // Mirrors the short text path, but uses TextLong, the "_long" id suffix and
                // sTagLong.
                if (base.oProps.get_bProp("ShowLongText", false))
                {
                    // Output of the long text
                    sText = moPortalInfo.oClientInfo.gsGetDBValue("TextLong", "tdWPTextContents", sWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceCache);
                    sText = Toolfunctions.gsReplacePageLinks(moPortalInfo, sText);
                    sText = Toolfunctions.gsReplaceDocLinks(moPortalInfo, sText);
                    if (string.IsNullOrEmpty(sText) && bShowTitleEmpty)
                        sText = "{ leerer Langtext }";
                    if (moPortalInfo.bTextEditorialMode)
                    {
                        if (!string.IsNullOrEmpty(sText) && string.IsNullOrEmpty(sTagLong))
                            sTagLong = "DIV";
                    }
                    if (!string.IsNullOrEmpty(sTagLong))
                    {
                        osHTML.bAppend($"<{sTagLong} ");
                        osHTML.bAppend($" id=\"{sElementName}_long\" "); 
                        if (moPortalInfo.bTextEditorialMode)
                            osHTML.bAppend(Toolfunctions.gsGetEditorialEditorCmd(moPortalInfo, lTextID, "TextLong"));

                        osHTML.bAppend(">");
                    }

                    osHTML.bAppend(sText);

                    if (!string.IsNullOrEmpty(sTagLong)) osHTML.bAppend($"</{sTagLong}>");
                }

            }

            if (!string.IsNullOrEmpty(sHTMLContainer))
                osHTML.bAppend($"</div>{StringFunctions.vbCrLf()}");

            return true;
        }

        /// <summary>
        /// Runs when the element is newly inserted and stores "-1" for ShowHeader and
        /// ShowShortText, the same value the NoDiv check compares against. ShowLongText is left
        /// unset for a fresh element.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "ShowHeader", "-1");

            EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "ShowShortText", "-1");

            return true;
        }

    }
}
