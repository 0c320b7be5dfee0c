/*
 * Provides two list-paging elements. PageNav draws first, previous, next and last as text arrows
 * around a page label; PageNavImg draws the same four links as configured images. Each link points
 * back to the current page and carries an encrypted command with "Page" and "ListIDString". When
 * the link is followed, bExecuteCmd decrypts the command and stores the page in the ListPage_
 * portal parameter under that key, and bDraw and the page-info label read it on the next render.
 * The key must be built identically when drawing and executing: ListID, or ListID_RecordID under a
 * parent data source.
 */
namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    using System;
    using dorrador.FrontendApp.WebPortal.Base;
    using dorrador.Sys.Data;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;

    /// <summary>
    /// Public Class PageNav
    /// </summary>
    public class PageNav : WPElement
    {
        /// <summary>
        /// Output order is first and previous links, then the label, then next and last links; the
        /// links appear only when a list is selected.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!bReadProps()) return false;

            var oProps = base.oProps;

            var sFormatExt = oProps.get_sProp("WPFormatExt", "");
            // Both the label and the links have their own CSS class, each with a fallback property
            // name.
            if ((sFormatExt.bIsNullOrEmpty())) sFormatExt = oProps.get_sProp("Class", "");

            var sFormatLinkExt = oProps.get_sProp("WPFormatLinkExt", "");
            if ((sFormatLinkExt.bIsNullOrEmpty())) sFormatLinkExt = oProps.get_sProp("ClassLink", "");

            int lListID = 0;
            string sText;
            int lPage = 0;
            int lCount = 0;

            // With AutoShow on, the element draws nothing when there are fewer than two pages.
            var bAutoShow = oProps.get_bProp("AutoShow", false);

            string sListID;

            var sParentDS = "";
            string sRecordID;

            lListID = oProps.get_lProp("ListID", Constants.cLngZero);

            sListID = lListID.ToString();
            // The nested-list key, e.g. "12_345", is what the links send as ListIDString, so page
            // state is per parent record.
            sParentDS = (string)Toolfunctions.gsGetParentListDataSourceName(moPortalInfo, lListID);
            if (sParentDS.bIsNotNullOrEmpty())
            {
                sRecordID = Toolfunctions.gsGetCurrentDataSourceAndRecordID(moPortalInfo, sParentDS);
                sListID = sListID + "_" + sRecordID;
            }

            // With no list chosen, no links are drawn; only the edit-mode hint can appear.
            if (lListID == 0)
            {
                if (moPortalInfo.bInEditMode)
                    sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Listen-Element aus");
                else
                    sText = "";
            }
            else
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text", false);

                // The values come from portal parameters written elsewhere: the page by
                // bExecuteCmd, and the count by whatever fills ListPageCount_.
                lPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + sListID);
                lCount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPageCount_" + sListID);

                sText = StringFunctions.Replace(sText, "$1", lPage, true);
                sText = StringFunctions.Replace(sText, "$2", lCount, true);
            }

            // For example, with AutoShow on and a count of 1, the method returns true having
            // appended nothing.
            if (bAutoShow && lCount < 2)
                return true;

            int lPageID;

            // Every link targets the page currently shown, so a click reloads it with the paging
            // command.
            lPageID = moPage.lCurrentPageID;

            if (lListID != 0)
            {
                var sLink = "";
                var sCMD = "";

                // The "first" link always requests page 1.
                sCMD = "Page=1";
                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                // The command string and this element's ID are passed to the link builder, which
                // returns the href.
                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_First\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");

                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");

                osHTML.bAppend("&lt;&lt;");
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());


                // Page 3 gives "Page=2", while page 1 or 0 stays at "Page=1", so the link never
                // asks for page 0.
                if (lPage > 1)
                    sCMD = "Page=" + (lPage - 1);
                else
                    sCMD = "Page=1";

                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_Prev\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");

                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");

                osHTML.bAppend("&lt;");
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            }

            // The label is skipped entirely when the text is empty, for example for visitors when
            // no list is chosen.
            if (sText.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag + " ");
                osHTML.bAppend(" id=\"" + sElementName + "\"");
                if (sFormatExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatExt + "\"");

                osHTML.bAppend(">");
                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            }

            if (lListID != 0)
            {
                var sLink = "";
                var sCMD = "";

                // Page 2 of 5 gives "Page=3", and page 5 of 5 stays at "Page=5". With a count of 0
                // this yields "Page=0", which bExecuteCmd ignores.
                if (lPage < lCount)
                    sCMD = "Page=" + (lPage + 1);
                else
                    sCMD = "Page=" + lCount;

                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_Next\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");

                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");

                osHTML.bAppend("&gt;");
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

                // The "last" link requests the page count itself.
                sCMD = "Page=" + lCount;
                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_Last\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");

                osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");

                osHTML.bAppend("&gt;&gt;");
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            }

            return true;
        }




        /// <summary>
        /// Seeds the same placeholder text as the page-info label.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Seite $1 von $2", false);
            return true;
        }

        /// <summary>
        /// Handles a click on one of the links: it reads the encrypted WPParams, takes the page
        /// number and list key, and saves the page for the next render. It returns false without
        /// changing state when the parameters are missing, cannot be decrypted, give page 0, or the
        /// element has no ListID.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps()) return false;

            var sQS = "";

            // Only the WPParams value is read, and it is decrypted before use.
            sQS = moPortalInfo.oRequest.QueryString["WPParams"];

            if (sQS.bIsNullOrEmpty()) return false;

            sQS = Toolfunctions.gsGetDecryptedParams(moPortalInfo, sQS);

            if (sQS.bIsNullOrEmpty())
                return false;

            var lPage = 0;

            // The parameter is converted to an integer, and a value of 0 stops the command.
            lPage = DataTypeFunctions.glCInt(Toolfunctions.gsGetParamValue(moPortalInfo, sQS, "Page"));

            if (lPage == 0)
                return false;

            var lListID = 0;
            // ListID only has to be set. The stored key is taken from ListIDString in the link,
            // not rebuilt here.
            lListID = oProps.get_lProp("ListID", Constants.cLngZero);

            if (lListID == 0)
                return false;

            var sListID = Toolfunctions.gsGetParamValue(moPortalInfo, sQS, "ListIDString");

            // The page is saved as sent, with no check against ListPageCount_. For example,
            // "Page=3&ListIDString=12_345" sets ListPage_12_345 to 3.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + sListID, lPage);

            return true;
        }
    }



    /// <summary>
    /// Public Class PageNavImg
    /// </summary>
    public class PageNavImg : WPElement
    {
        /// <summary>
        /// Follows the same flow as PageNav.bDraw, but each link wraps an img built from the
        /// ImageFirst, ImagePrev, ImageNext or ImageLast property. Each image also gets its own alt
        /// text and shared width and height values.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!bReadProps()) return false;

            var oProps = base.oProps;

            var sFormatExt = oProps.get_sProp("WPFormatExt", "");
            if ((sFormatExt.bIsNullOrEmpty())) sFormatExt = oProps.get_sProp("Class", "");

            var sFormatLinkExt = oProps.get_sProp("WPFormatLinkExt", "");
            if ((sFormatLinkExt.bIsNullOrEmpty())) sFormatLinkExt = oProps.get_sProp("ClassLink", "");

            var sFormatImgExt = oProps.get_sProp("WPFormatImgExt", "");
            // Images get a third class setting, separate from the label and link classes.
            if ((sFormatImgExt.bIsNullOrEmpty())) sFormatImgExt = oProps.get_sProp("ClassImg", "");

            int lListID = 0;
            string sText;
            int lPage = 0;
            int lCount = 0;

            var bAutoShow = oProps.get_bProp("AutoShow", false);

            // Width and height are copied as given onto all four images.
            string sWidth = oProps.get_sProp("Width", "");
            string sHeight = oProps.get_sProp("Height", "");

            string sListID;
            var sParentDS = "";
            string sRecordID;

            lListID = oProps.get_lProp("ListID", Constants.cLngZero);

            sListID = lListID.ToString();
            sParentDS = (string)Toolfunctions.gsGetParentListDataSourceName(moPortalInfo, lListID);
            if (sParentDS.bIsNotNullOrEmpty())
            {
                sRecordID = Toolfunctions.gsGetCurrentDataSourceAndRecordID(moPortalInfo, sParentDS);
                sListID = sListID + "_" + sRecordID;
            }

            if (lListID == 0)
            {
                if (moPortalInfo.bInEditMode)
                    sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Listen-Element aus");
                else
                    sText = "";
            }
            else
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text", false);

                lPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + sListID);
                lCount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPageCount_" + sListID);

                sText = StringFunctions.Replace(sText, "$1", lPage, true);
                sText = StringFunctions.Replace(sText, "$2", lCount, true);
            }

            // AutoShow hides everything, images included, when there are fewer than two pages.
            if (bAutoShow && lCount < 2)
                return true;

            int lPageID;

            lPageID = moPage.lCurrentPageID;

            if (lListID != 0)
            {
                var sImgSRC = "";

                var sLink = "";
                var sCMD = "";

                sCMD = "Page=1";
                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_First\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");
                // Unlike PageNav, href is written only when the link builder returns text.
                if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");

                osHTML.bAppend(">");

                sImgSRC = oProps.get_sProp("ImageFirst", "");
                // A configured file name is prefixed with the portal image path, e.g. "first.gif"
                // becomes "<imagepath>/first.gif". With no file name, the src attribute is
                // omitted.
                if (sImgSRC.bIsNotNullOrEmpty()) sImgSRC = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImgSRC;

                osHTML.bAppend("<img ");
                osHTML.bAppend(" id=\"" + sElementName + "_ImgFirst\"");
                if (sFormatImgExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatImgExt + "\"");
                if (sImgSRC.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sImgSRC + "\"");

                if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");
                if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");

                // Alt text is a translatable element text. Double quotes are turned into &quot; so
                // they cannot end the attribute.
                var sAlt = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltTextFirst", false);
                if (sAlt.bIsNotNullOrEmpty())
                {
                    sAlt = sAlt.Replace("\"", "&quot;");
                    osHTML.bAppend(" alt=\"" + sAlt + "\"");
                }

                // XHTML output needs the self-closing form of img.
                if (moPortalInfo.bXHTML)
                    osHTML.bAppend(" /");
                osHTML.bAppend(">");

                osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());


                // This uses the same clamp as PageNav, so page 1 or 0 links to page 1.
                if (lPage > 1)
                    sCMD = "Page=" + (lPage - 1);
                else
                    sCMD = "Page=1";

                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_Prev\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");
                if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");

                osHTML.bAppend(">");

                sImgSRC = oProps.get_sProp("ImagePrev", "");
                // The previous-page image follows the same path rule as the first-page image.
                if (sImgSRC.bIsNotNullOrEmpty()) sImgSRC = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImgSRC;

                osHTML.bAppend("<img ");
                osHTML.bAppend(" id=\"" + sElementName + "_ImgPrev\"");
                if (sFormatImgExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatImgExt + "\"");
                if (sImgSRC.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sImgSRC + "\"");

                if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");
                if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");

                sAlt = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltTextPrev", false);
                if (sAlt.bIsNotNullOrEmpty())
                {
                    sAlt = sAlt.Replace("\"", "&quot;");
                    osHTML.bAppend(" alt=\"" + sAlt + "\"");
                }

                if (moPortalInfo.bXHTML)
                    osHTML.bAppend(" /");
                osHTML.bAppend(">");

                osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            }

            if (sText.bIsNotNullOrEmpty())
            {
                // Here the label is wrapped in an a element without href, rather than the portal's
                // label tag.
                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "\"");
                if (sFormatExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatExt + "\"");
                osHTML.bAppend(">");

                osHTML.bAppend(sText);
                osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            }

            if (lListID != 0)
            {
                var sImgSRC = "";

                var sLink = "";
                var sCMD = "";

                // Page 4 of 4 links to page 4, and page 1 of 4 links to page 2.
                if (lPage < lCount)
                    sCMD = "Page=" + (lPage + 1);
                else
                    sCMD = "Page=" + lCount;

                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_Next\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");
                if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");

                osHTML.bAppend(">");

                sImgSRC = oProps.get_sProp("ImageNext", "");
                if (sImgSRC.bIsNotNullOrEmpty()) sImgSRC = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImgSRC;

                osHTML.bAppend("<img ");
                osHTML.bAppend(" id=\"" + sElementName + "_ImgNext\"");
                if (sFormatImgExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatImgExt + "\"");
                if (sImgSRC.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sImgSRC + "\"");

                if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");
                if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");

                // The next-page image uses its own alt text with the same quote escaping.
                var sAlt = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltTextNext", false);
                if (sAlt.bIsNotNullOrEmpty())
                {
                    sAlt = sAlt.Replace("\"", "&quot;");
                    osHTML.bAppend(" alt=\"" + sAlt + "\"");
                }

                if (moPortalInfo.bXHTML)
                    osHTML.bAppend(" /");
                osHTML.bAppend(">");

                osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());


                // The "last" link asks for the page count, e.g. "Page=7" for 7 pages.
                sCMD = "Page=" + lCount;
                sCMD = string.Concat(sCMD, "&ListIDString=", sListID);

                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sCMD, (int)lElementID);

                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_Last\"");
                if (sFormatLinkExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatLinkExt + "\"");
                if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");

                osHTML.bAppend(">");

                sImgSRC = oProps.get_sProp("ImageLast", "");
                if (sImgSRC.bIsNotNullOrEmpty()) sImgSRC = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImgSRC;

                osHTML.bAppend("<img ");
                osHTML.bAppend(" id=\"" + sElementName + "_ImgLast\"");
                if (sFormatImgExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatImgExt + "\"");
                if (sImgSRC.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sImgSRC + "\"");

                if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");
                if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");

                // The last-page alt text is read like the other three.
                sAlt = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltTextLast", false);
                if (sAlt.bIsNotNullOrEmpty())
                {
                    sAlt = sAlt.Replace("\"", "&quot;");
                    osHTML.bAppend(" alt=\"" + sAlt + "\"");
                }

                if (moPortalInfo.bXHTML)
                    osHTML.bAppend(" /");
                osHTML.bAppend(">");

                osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            }

            return true;
        }


        /// <summary>
        /// New image-navigation elements also get the placeholder text for the label between the
        /// images.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Seite $1 von $2", false);
            return true;
        }

        /// <summary>
        /// Works the same as PageNav.bExecuteCmd: the decrypted page is stored under the
        /// ListIDString key from the link.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps()) return false;

            var sQS = "";

            sQS = moPortalInfo.oRequest.QueryString["WPParams"];

            if (sQS.bIsNullOrEmpty()) return false;

            sQS = Toolfunctions.gsGetDecryptedParams(moPortalInfo, sQS);

            if (sQS.bIsNullOrEmpty())
                return false;

            var lPage = 0;

            lPage = DataTypeFunctions.glCInt(Toolfunctions.gsGetParamValue(moPortalInfo, sQS, "Page"));

            // Page 0, or a value that converts to 0, leaves the stored page unchanged.
            if (lPage == 0)
                return false;

            var lListID = 0;
            lListID = oProps.get_lProp("ListID", Constants.cLngZero);

            if (lListID == 0)
                return false;

            var sListID = Toolfunctions.gsGetParamValue(moPortalInfo, sQS, "ListIDString");

            // The stored value is read by both navigation elements and the page-info label on the
            // next draw.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + sListID, lPage);

            return true;
        }
    }
}
