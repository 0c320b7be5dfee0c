/*
 * Renders a stored text element as raw HTML after expanding the tokens in it. bDraw loads the
 * element's "Text" and turns "$textarea$" into "textarea". msReplaceElements then swaps each
 * "$WPElement,name$" for the HTML of the named element on the same page. msReplacePlaceholders
 * then swaps each "$WPPlaceholder,name$" for a page path or a language code. Portal parameters are
 * resolved last, only when the ResolveWPParams property is set. Both replacers call themselves
 * again after each substitution until no further marker is found.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Web.Caching;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class HTMLTemplate : WPElement
    {

        #region Methods 
        public override bool bDraw(FastString osHTML)
        {
            // If the properties cannot be read, nothing is appended and false goes back to the
            // caller.
            if (!bReadProps())
            {
                return false;
            }

            string sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text", true);

            if (!string.IsNullOrEmpty(sText))
            {
                sText = sText.Replace("$textarea$", "textarea");
            }

            // Elements are expanded before placeholders, so any placeholder markers that appear in
            // the drawn element HTML are replaced in the next step as well.
            sText = msReplaceElements(sText);

            sText = msReplacePlaceholders(sText);

            if (oProps.get_bProp("ResolveWPParams", false))
            {
                sText = Toolfunctions.gsReplaceWPParams(moPortalInfo, sText);
            }

            osHTML.bAppend(sText);

            return true;
        }


        /// <summary>
        /// Finds the first "$WPPlaceholder," and reads the name up to the next "$". InStr gives a
        /// position counted from 1, or 0 when the marker is absent. PagePath yields the
        /// HTML-encoded request URL without its query string. Language maps the portal's one-letter
        /// code, e.g. "E" to "en". An unmapped letter, an empty name or any other name yields an
        /// empty string. Every copy of that exact marker is then replaced.
        /// </summary>
        private string msReplacePlaceholders(string sText)
        {
            int lPos = 0, i = 0, iLen = 0;
            string sChar;
            string sPlaceholder = string.Empty;
            string sValue = string.Empty;

            lPos = StringFunctions.InStr(-1, sText, "$WPPlaceholder,", false);

            if (lPos == 0)
            {
                return sText;
            }

            // 15 is the length of "$WPPlaceholder,". With the marker at position 3, reading starts
            // at 18, the first character of the name.
            i = 15;
            iLen = StringFunctions.Len(sText);

            while (true)
            {
                sChar = StringFunctions.Mid(sText, lPos + i, 1);

                if (sChar == "$")
                {
                    break;
                }

                i++;

                // Without a closing "$" the name runs to the end of the text, so the rebuilt
                // marker does not occur. The text then stays unchanged and the next search finds
                // the same position, so the method returns.
                if (i > iLen)
                {
                    break;
                }

                sPlaceholder = sPlaceholder + sChar;
            }

            if (!string.IsNullOrEmpty(sPlaceholder))
            {
                switch (sPlaceholder)
                {
                    case "PagePath":
                        string sUrlPath = moPortalInfo.oRequest.RawUrl;

                        // For a raw URL "/portal/page.aspx?id=5", only "/portal/page.aspx" is
                        // kept.
                        if (sUrlPath.Contains("?"))
                        {
                            sUrlPath = sUrlPath.Substring(0, sUrlPath.IndexOf('?'));
                        }

                        sValue = System.Web.HttpUtility.HtmlEncode(sUrlPath);
                        break;

                    case "Language":
                        switch (moPortalInfo.sLanguage.ToLower())
                        {
                            case "d":
                                sValue = "de";
                                break;

                            case "e":
                                sValue = "en";
                                break;

                            case "i":
                                sValue = "it";
                                break;

                            case "s":
                                sValue = "es";
                                break;

                            case "f":
                                sValue = "fr";
                                break;

                            case "r":
                                sValue = "ru";
                                break;
                        }
                        break;

                    default:
                        sValue = string.Empty;
                        break;
                }
            }

            sText = StringFunctions.Replace(sText, "$WPPlaceholder," + sPlaceholder + "$", sValue, false);

            int lPos2 = StringFunctions.InStr(-1, sText, "$WPPlaceholder,", false);

            // Recursion continues only when the next marker lies to the right of the one just
            // handled. A marker found at the same spot or earlier ends the loop.
            if (lPos2 > lPos)
            {
                return msReplacePlaceholders(sText);
            }
            else
            {
                return sText;
            }
        }

        /// <summary>
        /// Expands "$WPElement,name$" markers, which are located without regard to case. The name
        /// is looked up in tdWPElements for this page. A hit is drawn into its own buffer and that
        /// HTML replaces the marker. A miss yields a translated notice naming the element in edit
        /// mode, and an empty string otherwise. An empty name simply removes the marker.
        /// </summary>
        private string msReplaceElements(string sText)
        {
            string sElementName = string.Empty;
            string sElementText = string.Empty;

            string sMarker = "$WPElement,";
            int iPos1 = sText.IndexOf(sMarker, System.StringComparison.CurrentCultureIgnoreCase);
            int iPos2 = 0;
            if (iPos1 > -1)
            {
                // The search starts one past the marker's leading "$", so it finds the "$" that
                // closes the name.
                iPos2 = sText.IndexOf("$", iPos1 + 1);

                if (iPos2 == -1)
                {
                    return sText;
                }

                sElementName = sText.Substring(iPos1 + sMarker.Length, iPos2 - (iPos1 + sMarker.Length));

                if (!string.IsNullOrEmpty(sElementName))
                {
                    FastString oElementText = new FastString();

                    // The name goes through DataTools.gsStr2Sql before being placed in the filter.
                    // A result of 0 is treated as no matching element.
                    int lElementID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ElementID", "tdWPElements", "PageID=" + this.lPageID + " AND ElementName=" + DataTools.gsStr2Sql(sElementName), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (lElementID != 0)
                    {
                        bDrawElement(oElementText, lElementID);

                        sElementText = oElementText.sString;
                    }
                    else
                    {
                        if (moPortalInfo.bInEditMode)
                        {
                            sElementText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Element '$1' nicht ermittelbar");
                            sElementText = StringFunctions.Replace(sElementText, "$1", sElementName, true);
                        }
                    }
                }

                sText = StringFunctions.Replace(sText, sMarker + sElementName + "$", sElementText, false);

                // The whole new text is searched again, so further markers, including any in the
                // inserted element HTML, are handled by the next call.
                return msReplaceElements(sText);
            }
            else
            {
                //nothing to do
                return sText;
            }
        }

        #endregion
    }
}
