/*
 * Renders the active texts of a catalog and/or text group in the current language as an HTML
 * table. It has an optional date column and a header column that links to a page when one is
 * configured. Unlike the paged list, it reads the whole result at once and narrows it only by
 * position with ShowFrom and ShowTo. Rows alternate between two CSS classes, counted over shown
 * rows only.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using static dorrador.Sys.Data.DataMethods;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class PortalTextTable : WPElement
    {
        /// <summary>
        /// Returns false only when properties cannot be read. The table and colgroup are written
        /// before the filter check, so an element with neither catalog nor group still produces an
        /// empty, closed table.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {

            string sFormat, sFormatLine, sFormatLineAlt, sFormatA;
            string sListCatalog, sListTextGroup;
            int lShowFrom, lShowTo, lLinkPageID;

            bool bHideDate;

            Recordset rsData;

            if (!bReadProps()) return false;

            DynamicObject oProps = base.oProps;

            // Each class prefers its WPFormat...Ext property and falls back to the Class...
            // property when that is empty. After the table tag is written, sFormat is reused as
            // the current row class.
            sFormat = oProps.get_sProp("WPFormatExt", "");
            if (sFormat.bIsNullOrEmpty())
                sFormat = oProps.get_sProp("Class", "");

            sFormatLine = oProps.get_sProp("WPFormatTRExt", "");
            if (sFormatLine.bIsNullOrEmpty())
                sFormatLine = oProps.get_sProp("ClassTR", "");

            sFormatLineAlt = oProps.get_sProp("WPFormatTRAExt", "");
            if (sFormatLineAlt.bIsNullOrEmpty())
                sFormatLineAlt = oProps.get_sProp("ClassTRA", "");

            sFormatA = oProps.get_sProp("WPFormatAExt", "");
            if (sFormatA.bIsNullOrEmpty())
                sFormatA = oProps.get_sProp("ClassA", "");

            sListCatalog = oProps.get_sProp("TextCatalog", "");
            sListTextGroup = oProps.get_sProp("TextGroup", "");
            lShowFrom = oProps.get_lProp("ShowFrom", 0);
            lShowTo = oProps.get_lProp("ShowTo", 0);
            lLinkPageID = oProps.get_lProp("LinkPageID", 0);
            bHideDate = oProps.get_bProp("HideDate", false);

            // TextOrder =
            // 0 - most recent text on top.
            // 1 - first text on top.
            // 2 sorted alphabetically
            int iTempTextOrder = oProps.get_lProp("TextOrder", 0);

            // Output the table header
            osHTML.bAppend("<table");
            osHTML.bAppend($" id=\"{sElementName}\"");
            if (sFormat.bIsNotNullOrEmpty())
                osHTML.bAppend($" class=\"{sFormat}\"");
            osHTML.bAppend($">{StringFunctions.vbCrLf()}");
            osHTML.bAppend($"<colgroup>{StringFunctions.vbCrLf()}");

            // The fixed 80-pixel date column is declared only when the date is shown, matching the
            // cells written for each row.
            if (!bHideDate)
                osHTML.bAppend($"<col width=\"80\" />{StringFunctions.vbCrLf()}");
            osHTML.bAppend($"<col width=\"*\" />{StringFunctions.vbCrLf()}");
            osHTML.bAppend($"</colgroup>{StringFunctions.vbCrLf()}");



            int lPosition = 0;
            bool bLineAlt = false;
            string sOrderBy = "";

            // Without an alternate row class, both row kinds share the line class and no
            // alternation is visible.
            if (sFormatLineAlt.bIsNullOrEmpty())
                sFormatLineAlt = sFormatLine;


            if (sListCatalog.bIsNullOrEmpty() && sListTextGroup.bIsNullOrEmpty())
            {
                osHTML.bAppend($"</table>{StringFunctions.vbCrLf()}");
                return true;
            }

            string sFrom = "tdWPTexts t  INNER JOIN tdWPTextContents tc ON t.TextID=tc.TextID";
            string sWhere = "tc.LanguageID=" + moPortalInfo.sLanguage.gsStr2Sql() + " AND t.InActive=0";
            if (sListCatalog.bIsNotNullOrEmpty())
            {
                sFrom = sFrom + " INNER JOIN tdWPTextCatalogTexts ct ON t.TextID=ct.TextID ";
                sWhere = sWhere.gsClauseAnd("ct.CatalogName=" + sListCatalog.gsStr2Sql());
            }

            if (sListTextGroup.bIsNotNullOrEmpty())
            {
                sWhere = sWhere.gsClauseAnd($"t.TextGroup={sListTextGroup.gsStr2Sql()}");
            }

            // A TextOrder outside 0 to 2 leaves sOrderBy empty, so the records are requested
            // without an explicit order.
            switch (iTempTextOrder)
            {
                case 0:
                    {
                        sOrderBy = "t.TextDate DESC";
                        break;
                    }

                case 1:
                    {
                        sOrderBy = "t.TextDate";
                        break;
                    }

                case 2:
                    {
                        sOrderBy = "t.TextDesc";
                        break;
                    }
            }

            rsData = grsGetDBRecordset(moPortalInfo.oClientInfo, "t.TextDate, tc.TextHeader, t.TextID", sFrom, sWhere, "", sOrderBy, PublicEnums.wfEnumDataSources.wfDataSourceCache);
            while (!rsData.EOF)
            {
                // lPosition is 1-based over all fetched rows. ShowFrom 3 hides rows 1 and 2, and
                // ShowTo 5 stops the loop on row 6.
                lPosition++;

                bool bShow = true;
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

                    // The first shown row gets sFormatLine, the second sFormatLineAlt, and so on.
                    // Hidden rows do not toggle bLineAlt.
                    if (bLineAlt)
                    {
                        sFormat = sFormatLineAlt;
                        bLineAlt = false;
                    }
                    else
                    {
                        sFormat = sFormatLine;
                        bLineAlt = true;
                    }

                    osHTML.bAppend("<tr");
                    if (sFormat.bIsNotNullOrEmpty())
                        osHTML.bAppend($" class=\"{sFormat}\"");
                    osHTML.bAppend(">");
                    if (!bHideDate)
                    {
                        osHTML.bAppend("<td>&nbsp;");
                        osHTML.bAppend(rsData[0].dtValue.ToShortDateString());
                        osHTML.bAppend("&nbsp;</td>");
                    }

                    osHTML.bAppend("<td>");

                    // Without a link page the header is written as plain text. Otherwise it is
                    // wrapped in an anchor whose link passes the text ID from column 2 to the
                    // target page.
                    if (lLinkPageID == 0)
                        osHTML.bAppend(rsData[1].sValue);
                    else
                    {
                        string sLink = Links.gsGetPageLink(moPortalInfo, lLinkPageID, rsData[2].lValue);

                        osHTML.bAppend("<a ");
                        // Every anchor reuses the element name as its id, the same id the table
                        // itself carries.
                        osHTML.bAppend($" id=\"{sElementName}\"");
                        if (sFormatA.bIsNotNullOrEmpty())
                            osHTML.bAppend($" class=\"{sFormatA}\"");
                        if (sLink.bIsNotNullOrEmpty())
                            osHTML.bAppend($" href=\"{sLink}\"");
                        osHTML.bAppend(">");
                        osHTML.bAppend(rsData[1].sValue);
                        osHTML.bAppend($"</a>{StringFunctions.vbCrLf()}");
                    }

                    osHTML.bAppend("</td>");

                    osHTML.bAppend($"</tr>{StringFunctions.vbCrLf()}");
                }

                rsData.MoveNext();
            }

            osHTML.bAppend($"</table>{StringFunctions.vbCrLf()}");


            return true;
        }
    }
}
