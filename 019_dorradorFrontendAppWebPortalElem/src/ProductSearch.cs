/*
 * Draws a product search form that posts back to the current page, and handles that post. The form
 * carries this element's ID in txtWebPortalCmd. bExecuteCmd then stores the cleaned search text,
 * an SQL-ready copy, the search method, catalog flags and search fields in portal parameters. It
 * may clear the current catalog, set a redirect and raise an after-event. Drawing and executing
 * share state through portal parameters. ElementChecked_<id> restores the catalog checkbox.
 * CurrentProductSearchCatalogReset lets mResetSearchString clear a stored search once the visitor
 * moves to another catalog.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class ProductSearch : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            var sSearchString = string.Empty;

            if (!this.bReadProps())
                return false;

            // This must run before the search string is read below, so that a search tied to
            // another catalog is not shown again.
            mResetSearchString();

            // Each CSS class prefers the WPFormat…Ext property and falls back to the matching
            // Class… property when that is empty.
            var sClassButton = this.oProps.get_sProp("WPFormatButtonExt", "");
            if (sClassButton.bIsNullOrEmpty()) sClassButton = this.oProps.get_sProp("ClassButton", "");

            var sClassText = this.oProps.get_sProp("WPFormatTextExt", "");
            if (sClassText.bIsNullOrEmpty()) sClassText = this.oProps.get_sProp("ClassText", "");

            var sClassInput = this.oProps.get_sProp("WPFormatInputExt", "");
            if (sClassInput.bIsNullOrEmpty()) sClassInput = this.oProps.get_sProp("ClassInput", "");

            var sClassCatalog = this.oProps.get_sProp("WPFormatCatalogExt", "");
            if (sClassCatalog.bIsNullOrEmpty()) sClassCatalog = this.oProps.get_sProp("ClassCatalog", "");

            var sClassCatalogText = this.oProps.get_sProp("WPFormatCatalogTextExt", "");
            if (sClassCatalogText.bIsNullOrEmpty()) sClassCatalogText = this.oProps.get_sProp("ClassCatalogText", "");

            var sClassForm = this.oProps.get_sProp("WPFormatFormExt", "");
            if (string.IsNullOrEmpty(sClassForm)) sClassForm = this.oProps.get_sProp("ClassForm", "");


            // With DrawAsButton, a button element wraps the text. Otherwise an input element
            // carries the text as its value.
            var lOutputInCTag = this.oProps.get_bProp("DrawAsButton", false);
            var bDisableSpellcheck = this.oProps.get_bProp("DisableSpellcheck", false);
            var bDisableAutocomplete = this.oProps.get_bProp("DisableAutocomplete", false);

            bool bHideSearchString = this.oProps.get_bProp("HideSearchString", false);

            var iCatalogSearchType = this.oProps.get_lProp("CatalogSearchType", 0);

            var iCheckboxPosition = this.oProps.get_lProp("CheckboxPosition", 0);
            bool bSearchValueJavaScript = this.oProps.get_bProp("SearchValueJavaScript", false);
            bool bSearchValueJavaScriptEmpty = this.oProps.get_bProp("SearchValueJavaScriptEmpty", false);
            var bButtonOwnID = this.oProps.get_bProp("ButtonOwnID", false);

            // The target link is built while CurrentCatalogID is 0, so the form posts to the page
            // without a catalog. The old value is restored right after for the rest of the
            // request.
            var iCurrentCatalogID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CurrentCatalogID");
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentCatalogID", 0);
            var sTargetLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID);
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentCatalogID", iCurrentCatalogID);

            osHTML.bAppend("<form method=\"post\" action=\"" + sTargetLink + "\" ");
            osHTML.bAppend(" id=\"" + this.sElementName + "\" ");
            if (!string.IsNullOrEmpty(sClassForm))
                osHTML.bAppend(" class=\"" + sClassForm + "\" ");
            osHTML.bAppend(" >");

            // The catalog checkbox exists only for the IncludeInCatalog and ExcludeFromCatalog
            // types. Position 1 puts it before the description and text box, and position 0 puts
            // it after the text box.
            if (iCatalogSearchType == (int)wfEnumPortalSearchTypeFlags.IncludeInCatalog ||
                iCatalogSearchType == (int)wfEnumPortalSearchTypeFlags.ExcludeFromCatalog)
            {
                if (iCheckboxPosition == 1)
                    mbWriteCheckbox(osHTML, sClassCatalog, sClassCatalogText);
            }

            var sPlaceholderText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Placeholder",
                false);

            var sDescText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Desc",
                false);
            if (sDescText.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<" + this.moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + this.sElementName + "Desc\"");
                if (sClassText.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassText + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sDescText);
                osHTML.bAppend("</" + this.moPortalInfo.sLabelTag + ">");
            }

            var sInputText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "SearchValue",
                false);

            // The last search text is shown unless HideSearchString is set. When nothing is
            // stored, the configured SearchValue text is used instead.
            if (!bHideSearchString)
                sSearchString = Toolfunctions.gsGetWebPortalParam(this.moPortalInfo, "CurrentProductSearchString");
            if (sSearchString.bIsNullOrEmpty())
                sSearchString = sInputText;

            osHTML.bAppend("<input type=\"text\" name=\"txtText\"");
            osHTML.bAppend(" id=\"" + this.sElementName + "Text\"");
            if (bDisableSpellcheck)
                osHTML.bAppend("autocorrect=\"off\"");

            if (bDisableAutocomplete) osHTML.bAppend("autocomplete=\"off\"");

            if (!string.IsNullOrEmpty(sPlaceholderText))
                osHTML.bAppend(" placeholder=\"" + sPlaceholderText + "\" ");

            if (sClassInput.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClassInput + "\"");

            if (sSearchString.bIsNotNullOrEmpty())
            {
                // Double quotes become &quot; so the text cannot end the value attribute early.
                sSearchString = sSearchString.Replace("\"", "&quot;");
                osHTML.bAppend(" value=\"" + sSearchString + "\" ");

                // These handlers are added only when a value was written. On focus they clear the
                // box if it still holds the SearchValue text. On blur they refill it, unless
                // SearchValueJavaScriptEmpty is set. Single quotes are backslash-escaped for the
                // JavaScript string.
                if (bSearchValueJavaScript)
                {
                    if (sInputText.bIsNotNullOrEmpty())
                    {
                        sInputText = sInputText.Replace("'", "\\'");
                        osHTML.bAppend(" onfocus=\"if (this.value=='" + sInputText + "') this.value='';\" ");
                        if (!bSearchValueJavaScriptEmpty)
                            osHTML.bAppend(" onblur=\"if (this.value=='') this.value='" + sInputText + "';\" ");
                    }
                }
            }

            // The Events text is inserted raw inside the input tag, as further attributes.
            var sEvents = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Events", true);
            if (sEvents.bIsNotNullOrEmpty())
                osHTML.bAppend(" " + sEvents + " ");

            osHTML.bAppend(">");

            if (iCatalogSearchType == (int)wfEnumPortalSearchTypeFlags.IncludeInCatalog ||
                iCatalogSearchType == (int)wfEnumPortalSearchTypeFlags.ExcludeFromCatalog)
            {
                if (iCheckboxPosition == 0)
                    mbWriteCheckbox(osHTML, sClassCatalog, sClassCatalogText);
            }

            var sButtonText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Text",
                false);
            osHTML.bAppend("<" + (lOutputInCTag ? "button" : "input") + " type=\"submit\" value=\"" +
                           (lOutputInCTag ? string.Empty : sButtonText) + "\"");
            osHTML.bAppend(" id=\"" + this.sElementName + (bButtonOwnID ? "_Submit" : string.Empty) + "\"");
            if (sClassButton.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassButton + "\"");
            osHTML.bAppend(">");

            if (lOutputInCTag)
            {
                osHTML.bAppend(sButtonText);
                osHTML.bAppend("</button>");
            }

            // The hidden field sends this element's ID as txtWebPortalCmd along with the post.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() +
                           "\" >");
            osHTML.bAppend("</form>");

            return true;
        }

        /// <summary>
        /// Returns false only when the properties cannot be read. Otherwise it always returns true,
        /// after storing the search state and raising the after-event.
        /// </summary>
        public override bool bExecuteCmd()
        {
            var bCatalogSearch = false;

            if (!this.bReadProps()) return false;

            // txtText is the text box drawn by bDraw. It is cleaned in place before it is stored,
            // logged or echoed back.
            var sText = this.moPortalInfo.oRequest.Form["txtText"];
            StringFunctions.gbRemoveXSS(ref sText);

            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchString", sText);
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "IgnoreProductSearchGetParam", "-1");
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchMethodeType",
                this.oProps.get_lProp("SQLSearchMethode", 0));

            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "ProductSearchSubmitted", "-1");

            Toolfunctions.gbCreateSearchLog(this.moPortalInfo, sText, wfEnumPortalSearchType.Product);

            // Asterisks become SQL % wildcards and single quotes are doubled, so "o'ne*" is stored
            // as "o''ne%".
            var sEmbedded = StringFunctions.Replace(sText, "*", "%");
            sEmbedded = StringFunctions.Replace(sEmbedded, "'", "''");
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchStringSQL", sEmbedded);

            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchCatalogType",
                this.oProps.get_lProp("CatalogSearchType", 0));

            // The checkbox is read only for types that draw it or could. For IncludeAllCatalogs
            // and NextCatalog, bCatalogSearch stays false. The value is also saved as
            // ElementChecked_<id>, so mbWriteCheckbox shows it checked again.
            if (this.oProps.get_lProp("CatalogSearchType", 0) !=
                (int)wfEnumPortalSearchTypeFlags.IncludeAllCatalogs &&
                this.oProps.get_lProp("CatalogSearchType", 0) !=
                (int)wfEnumPortalSearchTypeFlags.NextCatalog)
            {
                bCatalogSearch = DataTypeFunctions.gbCBool(this.moPortalInfo.oRequest.Form["chkCatalogSearch"]);

                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchCatalogFlag",
                    DataTypeFunctions.glCInt(bCatalogSearch));

                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo,
                    "ElementChecked_" + this.lElementID.ToString(),
                    DataTypeFunctions.glCInt(bCatalogSearch));
            }

            var bResetCatalog = false;
            // IncludeInCatalog resets the catalog when the box is unchecked, ExcludeFromCatalog
            // when it is checked, and NextCatalog always. Any other type leaves the catalog alone.
            switch (this.oProps.get_lProp("CatalogSearchType", 0))
            {
                case (int)wfEnumPortalSearchTypeFlags.IncludeInCatalog:
                {
                    if (!bCatalogSearch)
                        bResetCatalog = true;
                    break;
                }
                case (int)wfEnumPortalSearchTypeFlags.ExcludeFromCatalog:
                {
                    if (bCatalogSearch)
                        bResetCatalog = true;
                    break;
                }
                case (int)wfEnumPortalSearchTypeFlags.NextCatalog:
                {
                    bResetCatalog = true;
                    break;
                }
            }

            if (bResetCatalog)
            {
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentCatalogID", 0);
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CatalogWasResettedByProductSearch", -1);
            }

            // This records the catalog that was current after any reset. A 0 is stored as -1,
            // because mResetSearchString reads 0 as "nothing recorded".
            if (this.oProps.get_bProp("ResetSearchOnCatalogChange", false))
            {
                var iCatalogID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CurrentCatalogID");
                if (iCatalogID == 0)
                    iCatalogID = -1;
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchCatalogReset", iCatalogID);
            }

            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchFields",
                this.oProps.get_sProp("SearchFields", ""));

            // When the portal's SearchGetParamUsage is above -1, the redirect goes to TargetPage,
            // or the current page when that is 0. The encoded text is added as a search query
            // parameter, using "&" if the link already has a "?". Otherwise a redirect is set only
            // for a nonzero TargetPage.
            if (DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "SearchGetParamUsage", "tdWPPortals",
                    "PortalID=" + this.moPortalInfo.lPortalID.ToString()) > -1)
            {
                var iTargetPage = this.oProps.get_lProp("TargetPage", 0);
                if (iTargetPage == 0)
                    iTargetPage = this.moPage.lCurrentPageID;

                var sTargetLink = Links.gsGetPageLink(this.moPortalInfo, iTargetPage);

                if (sTargetLink.Contains("?")) sTargetLink += "&";
                else sTargetLink += "?";

                sTargetLink += "search=" + StringFunctions.gsEncodeStringURL(sText);

                this.moPortalInfo.sRedirectLink = sTargetLink;
            }
            else if (this.oProps.get_lProp("TargetPage", 0) != 0)
            {
                this.moPortalInfo.sRedirectLink =
                    Links.gsGetPageLink(this.moPortalInfo, this.oProps.get_lProp("TargetPage", 0));
            }

            // Handlers of the after-event receive the portal info, the element properties and the
            // cleaned search text.
            var oTemp = new DynamicObject();
            oTemp.set_Prop("PortalInfo", this.moPortalInfo);
            oTemp.set_Prop("Props", this.oProps);
            oTemp.set_Prop("SearchString", sText);
            SysEvents.gbRaiseAfterEventObject(this.moPortalInfo.oClientInfo, "WebPortal", "ProductSearchElement", "",
                oTemp);

            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "Text", "Suchen");
            return true;
        }

        /// <summary>
        /// The input name chkCatalogSearch matches the form field read in bExecuteCmd. The method
        /// always returns true.
        /// </summary>
        private bool mbWriteCheckbox(FastString osHTML, string sClassCatalog, string sClassCatalogText)
        {
            var bChecked =
                DataTypeFunctions.gbCBool(Toolfunctions.glGetWebPortalParam(this.moPortalInfo,
                    "ElementChecked_" + this.lElementID.ToString()));

            osHTML.bAppend("<input type=\"checkbox\" ");
            osHTML.bAppend(" id=\"" + this.sElementName + "Chk\"");
            osHTML.bAppend(" name=\"chkCatalogSearch\" ");
            if (sClassCatalog.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClassCatalog + "\"");

            if (bChecked) osHTML.bAppend(" checked ");
            osHTML.bAppend("/>");

            var sCatalogText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "TextCatalog",
                false);
            if (sCatalogText.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<a");
                osHTML.bAppend(" id=\"" + this.sElementName + "CatalogText\"");
                if (sClassCatalogText.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassCatalogText + "\"");
                osHTML.bAppend(">");

                osHTML.bAppend(sCatalogText);
                osHTML.bAppend("</a>");
            }

            return true;
        }

        /// <summary>
        /// Clears the stored search once the visitor is in a catalog other than the one recorded at
        /// search time. For example, a search made without a catalog stores -1, which maps back to
        /// 0. If the visitor is later in catalog 7, 0 is not 7, so both search strings and the
        /// marker are cleared. In the same catalog, the search is kept.
        /// </summary>
        private void mResetSearchString()
        {
            var iCatalogID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CurrentCatalogID");

            var iCatalogReset = Toolfunctions.glGetWebPortalParam(this.moPortalInfo,
                "CurrentProductSearchCatalogReset");
            if (iCatalogReset != 0)
            {
                if (iCatalogReset == -1)
                    iCatalogReset = 0;

                if (iCatalogReset != iCatalogID)
                {
                    Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchString", "");
                    Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchStringSQL", "");
                    Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentProductSearchCatalogReset", 0);
                }
            }
        }
    }
}
