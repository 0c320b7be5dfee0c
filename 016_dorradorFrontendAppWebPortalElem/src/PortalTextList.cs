/*
 * Renders a paged list of active texts in the current language, filtered by catalog and/or text
 * group and an optional date range. It builds one FROM/WHERE pair and uses it both to count
 * matching rows and to fetch the current page. The page number, page size, record count and page
 * count are stored as web portal parameters keyed by the element ID. Each row becomes an optional
 * container div holding a date label, a header anchor, the short text and an optional link to a
 * page that receives the text ID.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using System;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.FrontendApp.WebPortal.Base.Links;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class PortalTextList : WPElement

    {
        /// <summary>
        /// Returns false only when the properties cannot be read. With neither catalog nor text
        /// group set, it writes nothing and returns true.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {

            string sFormatDate, sFormatHead, sFormatText, sFormatLink;
            string sListCatalog, sListTextGroup;
            int lShowFrom, lShowTo, lLinkPageID;
            System.DateTime dtShowFromDate, dtShowToDate;

            // bContainerBox starts true but is always overwritten from the ContainerBox property,
            // whose default is false.
            bool bHideDate, bHideShortText, bContainerBox = true;
            bool bHeaderAsLink, bLinkIfLong;
            int lRecordsPerPage, lMaxTextLength;

            bool bMaxTextLengthAddDots;

            string sTextOrder;

            string sLinkText;

            string sFormatContainerBox = "";
            if (!this.bReadProps())
            {
                return false;
            }
            DynamicObject oProps = base.oProps;
            // Each format class prefers its WPFormat...Ext property and falls back to the matching
            // Class... property when that is empty.
            sFormatDate = oProps.get_sProp("WPFormatDateExt", "");
            if (sFormatDate.bIsNullOrEmpty())
            {
                sFormatDate = oProps.get_sProp("ClassDate", "");
            }

            sFormatHead = oProps.get_sProp("WPFormatHeadExt", "");
            if (sFormatHead.bIsNullOrEmpty())
            {
                sFormatHead = oProps.get_sProp("ClassHead", "");
            }

            sFormatText = oProps.get_sProp("WPFormatTextExt", "");
            if (sFormatText.bIsNullOrEmpty())
            {
                sFormatText = oProps.get_sProp("ClassText", "");
            }

            sFormatLink = oProps.get_sProp("WPFormatLinkExt", "");
            if (sFormatLink.bIsNullOrEmpty())
            {
                sFormatLink = oProps.get_sProp("ClassLink", "");
            }

            sFormatContainerBox = oProps.get_sProp("WPFormatContainerBoxExt", "");
            if (string.IsNullOrEmpty(sFormatContainerBox))
            {
                sFormatContainerBox = oProps.get_sProp("ClassContainerBox", "");
            }

            sListCatalog = oProps.get_sProp("TextCatalog", "");
            sListTextGroup = oProps.get_sProp("TextGroup", "");
            lShowFrom = oProps.get_lProp("ShowFrom", 0);
            lShowTo = oProps.get_lProp("ShowTo", 0);
            lLinkPageID = oProps.get_lProp("LinkPageID", 0);
            // default(DateTime) marks an unset date; gbDate decides below whether each bound is
            // applied.
            dtShowFromDate = oProps.get_dtProp("ShowFromDate", default(DateTime));
            dtShowToDate = oProps.get_dtProp("ShowToDate", default(DateTime));
            bHideDate = oProps.get_bProp("HideDate", false);
            bHideShortText = oProps.get_bProp("HideShortText", false);
            bContainerBox = oProps.get_bProp("ContainerBox", false);
            bHeaderAsLink = oProps.get_bProp("HeaderAsLink", false);
            bLinkIfLong = oProps.get_bProp("LinkIfLong", false);
            lRecordsPerPage = oProps.get_lProp("RecordsPerPage", 0);
            lMaxTextLength = oProps.get_lProp("MaxTextLength", 0);
            bMaxTextLengthAddDots = oProps.get_bProp("MaxTextLengthAddDots", false);
            sTextOrder = oProps.get_sProp("ListOrder", "");
            // The link text comes from the element's texts, not from the property set. When it is
            // non-empty, it enables a separate link below each entry.
            sLinkText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LinkText", false);
            int lPosition = 0;
            bool bShow;
            if (sListCatalog.bIsNullOrEmpty() && sListTextGroup.bIsNullOrEmpty())
            {
                return true;
            }
            else
            {
                // The catalog join is added only when a catalog is set, so filtering by text group
                // alone needs no catalog membership.
                string sFrom = "tdWPTexts t  INNER JOIN tdWPTextContents tc ON t.TextID=tc.TextID";
                string sWhere = "tc.LanguageID=" + moPortalInfo.sLanguage.gsStr2Sql() + " AND t.InActive=0";
                if (sListCatalog.bIsNotNullOrEmpty())
                {
                    sFrom += " INNER JOIN tdWPTextCatalogTexts ct ON t.TextID=ct.TextID ";
                    sWhere = sWhere.gsClauseAnd("ct.CatalogName=" + sListCatalog.gsStr2Sql());
                }

                if (sListTextGroup.bIsNotNullOrEmpty())
                {
                    sWhere = sWhere.gsClauseAnd("t.TextGroup=" + sListTextGroup.gsStr2Sql());
                }

                // Both bounds are inclusive, so texts dated exactly on ShowFromDate or ShowToDate
                // are kept.
                if (DataTypeFunctions.gbDate(dtShowFromDate))
                {
                    sWhere = sWhere.gsClauseAnd("t.TextDate>=" + DataTools.gsDate2Sql(dtShowFromDate));
                }

                if (DataTypeFunctions.gbDate(dtShowToDate))
                {
                    sWhere = sWhere.gsClauseAnd("t.TextDate<=" + DataTools.gsDate2Sql(dtShowToDate));
                }

                // Column order matters: the loop reads date, header, short text and ID by index 0
                // to 3. TextLong becomes index 4 only when bLinkIfLong is set.
                string sSelect = "t.TextDate, tc.TextHeader, tc.TextShort, t.TextID";
                if (bLinkIfLong)
                {
                    sSelect += ", tc.TextLong";
                }

                // The current page lives in a per-element web portal parameter. A value of 0 means
                // none is stored yet, so page 1 is stored and used.
                int lPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + base.lElementID);
                if (lPage == 0)
                {
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + base.lElementID, 1);
                    lPage = 1;
                }

                // A positive RecordsPerPage parameter overrides the property. If both are 0, the
                // page size falls back to 200, which also keeps the page count division from
                // dividing by zero.
                int lRecordsPerPageParam = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListRecordsPerPage_" + base.lElementID);
                if (lRecordsPerPageParam > 0)
                {
                    lRecordsPerPage = lRecordsPerPageParam;
                }

                if (lRecordsPerPage == 0)
                {
                    lRecordsPerPage = 200;
                }

                // Stores the effective page size, so readers of the parameters see the value
                // actually used.
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordsPerPageCurr_" + base.lElementID, lRecordsPerPage);
                int lRecordCount = glGetDBCount(moPortalInfo.oClientInfo, sFrom, sWhere, "*", PublicEnums.wfEnumDataSources.wfDataSourceCache);
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListRecordCount_" + base.lElementID, lRecordCount);
                // Integer division rounds the page count up. For example, 450 records at 200 per
                // page give 1 + 449/200 = 3. Zero records give 1 + (-1)/200 = 1, because C#
                // division truncates toward zero.
                int lPageCount = 1 + (lRecordCount - 1) / lRecordsPerPage;
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPageCount_" + base.lElementID, lPageCount);
                // A stored page beyond the last page is moved to the last page and written back.
                if (lPage > lPageCount)
                {
                    lPage = lPageCount;
                    Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + base.lElementID, lPage);
                }

                // Without a ListOrder property the newest texts come first. A set value is used
                // unchanged as the ORDER BY expression.
                if (sTextOrder.bIsNullOrEmpty())
                {
                    sTextOrder = "t.TextDate DESC";
                }

                Recordset rsData = grsGetDBRecordsetPage(moPortalInfo.oClientInfo, lPage, lRecordsPerPage, sSelect, sFrom, sWhere, "", sTextOrder, PublicEnums.wfEnumDataSources.wfDataSourceCache);
                while (!rsData.EOF)
                {
                    // lPosition is 1-based and counts rows within the fetched page only, so
                    // ShowFrom and ShowTo select positions on the current page. For example,
                    // ShowFrom 2 and ShowTo 4 hide row 1, show rows 2 to 4 and stop the loop at
                    // row 5.
                    lPosition++;

                    bShow = true;
                    if (lShowFrom != 0 && lPosition < lShowFrom)
                    {
                        bShow = false;
                    }

                    if (lShowTo != 0 && lPosition > lShowTo)
                    {
                        break;
                    }

                    if (bShow)
                    {
                        if (bContainerBox)
                        {
                            osHTML.bAppend("<div id=\"" + sElementName + "_Container\" ");
                            if (sFormatContainerBox.bIsNotNullOrEmpty())
                            {
                                osHTML.bAppend(" class=\"" + sFormatContainerBox + "\" ");
                            }

                            osHTML.bAppend(">");
                        }

                        if (!bHideDate)
                        {
                            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                            if (sFormatDate.bIsNotNullOrEmpty())
                            {
                                osHTML.bAppend(" class=\"" + sFormatDate + "\"");
                            }

                            osHTML.bAppend(">");
                            osHTML.bAppend(rsData[0].dtValue.ToShortDateString());
                            osHTML.bAppend($"</{moPortalInfo.sLabelTag}><br />{StringFunctions.vbCrLf()}");
                        }

                        string sLink = "";
                        // A link is built only when it will be used, either as the header link or
                        // with link text, and only when a target page is set. The text ID from
                        // column 3 is passed to the page link.
                        if ((bHeaderAsLink || sLinkText.bIsNotNullOrEmpty()) && lLinkPageID != 0)
                        {
                            sLink = Links.gsGetPageLink(moPortalInfo, lLinkPageID, rsData[3].lValue);
                        }

                        // With LinkIfLong, texts without a long text get no link at all. rsData[4]
                        // is read only here, where the short-circuit guarantees the column was
                        // selected.
                        if (bLinkIfLong && rsData[4].sValue.bIsNullOrEmpty())
                        {
                            sLink = "";
                        }

                        string sHeader = rsData[1].sValue;
                        // Re-read for every row because the dots branch below lowers the variable
                        // by 3. Without this, each later row would be cut three characters
                        // shorter.
                        lMaxTextLength = oProps.get_lProp("MaxTextLength", 0);
                        // Example: MaxTextLength 10 and a 15-character header give the first 7
                        // characters plus "...", 10 in total. Without AddDots the result is the
                        // first 10 characters. A limit of 3 or less with dots leaves only "...".
                        if (lMaxTextLength > 0 && StringFunctions.Len(sHeader) > lMaxTextLength)
                        {
                            if (bMaxTextLengthAddDots)
                            {
                                lMaxTextLength -= 3;
                                if (lMaxTextLength < 0)
                                {
                                    lMaxTextLength = 0;
                                }

                                sHeader = StringFunctions.Left(sHeader, lMaxTextLength) + "...";
                            }
                            else
                            {
                                sHeader = StringFunctions.Left(sHeader, lMaxTextLength);
                            }
                        }

                        // The header is always emitted as an anchor. It gets an href only when
                        // HeaderAsLink is on and a link exists; otherwise it just carries the head
                        // class.
                        osHTML.bAppend("<a");
                        if (sFormatHead.bIsNotNullOrEmpty())
                        {
                            osHTML.bAppend(" class=\"" + sFormatHead + "\"");
                        }

                        if (bHeaderAsLink && sLink.bIsNotNullOrEmpty())
                        {
                            osHTML.bAppend(" href=\"" + sLink + "\"");
                        }

                        osHTML.bAppend(">");
                        osHTML.bAppend(sHeader);
                        osHTML.bAppend("</a>");
                        if (!bHideShortText)
                        {
                            osHTML.bAppend($"<br />{StringFunctions.vbCrLf()}");
                            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                            if (sFormatText.bIsNotNullOrEmpty())
                            {
                                osHTML.bAppend(" class=\"" + sFormatText + "\"");
                            }

                            osHTML.bAppend(">");
                            // The short text is written as read from the recordset, without any
                            // link replacement.
                            osHTML.bAppend(rsData[2].sValue);
                            osHTML.bAppend($"</{moPortalInfo.sLabelTag}>{StringFunctions.vbCrLf()}");
                        }

                        // The separate link needs link text, a target page and a link that
                        // LinkIfLong did not clear. Every entry uses the same id,
                        // sElementName_Link.
                        if (sLink.bIsNotNullOrEmpty() && sLinkText.bIsNotNullOrEmpty() && lLinkPageID != 0)
                        {
                            osHTML.bAppend("<a ");
                            osHTML.bAppend(" id=\"" + sElementName + "_Link\"");
                            if (sFormatLink.bIsNotNullOrEmpty())
                            {
                                osHTML.bAppend(" class=\"" + sFormatLink + "\"");
                            }

                            if (sLink.bIsNotNullOrEmpty())
                            {
                                osHTML.bAppend(" href=\"" + sLink + "\"");
                            }

                            osHTML.bAppend(">");
                            osHTML.bAppend(sLinkText);
                            osHTML.bAppend($"</a>{StringFunctions.vbCrLf()}");
                        }

                        // Without a container box, entries are separated by a line break instead.
                        if (bContainerBox)
                        {
                            osHTML.bAppend("</div>");
                        }
                        else
                        {
                            osHTML.bAppend("<br />");
                        }
                    }

                    // Also reached for hidden rows, so skipped positions still advance the
                    // recordset.
                    rsData.MoveNext();
                }

                return true;
            }
        }
    }
}
