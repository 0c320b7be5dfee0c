/*
 * Renders two portal elements as HTML appended to a FastString. TextMenu reads its style classes
 * and menu settings from element properties, loads the active texts of a text group, and writes
 * one list item per text: the item shows the text's header in the portal language and links to a
 * configured page. CatalogStyleContainer looks up the current catalog, picks a CSS class for it
 * from a stored list, and wraps its child elements in a div with that class. Both draw methods
 * return false before writing anything when bReadProps fails.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class TextMenu:WPElement
    {
        /// <summary>
        /// These fields are set from properties at the start of each bDraw and read by mbAddEntry
        /// for every list item, so mbAddEntry depends on bDraw having run first.
        /// </summary>
        int mlDirection;
        string msClass;
        string msClassA;
        string msClassLI;
        string msClassLIAct;

        public override bool bDraw(FastString osHTML)
        {
            FastRecordset rsTextIDs;
            string sTextGroup,sWhere,sOrderBy;
            int lMenuTextOrder , lMenuLinkPageID;
            bool bShowActiveTextAsLink=false;
            
            if (bReadProps()==false) return false;
            //styleclasses
            msClass = oProps.get_sProp("WPFormatExt", "");
            // Each class first tries its WPFormat...Ext property and falls back to the matching
            // plain Class property only when that one is empty.
            if (msClass.bIsNullOrEmpty()) msClass = oProps.get_sProp("Class", "");
            msClassA = oProps.get_sProp("WPFormatAExt", ""); 
            if (msClassA.bIsNullOrEmpty()) msClassA = oProps.get_sProp("ClassA", "");
            msClassLI = oProps.get_sProp("WPFormatLIExt", "");  
            if (msClassLI.bIsNullOrEmpty()) msClassLI = oProps.get_sProp("ClassLI", "");
            msClassLIAct = oProps.get_sProp("WPFormatLIActExt", ""); 
            if (msClassLIAct.bIsNullOrEmpty()) msClassLIAct = oProps.get_sProp("ClassLIAct", "");
            mlDirection = (int)oProps.get_lProp("MenuDirection", 0);

            sTextGroup = oProps.get_sProp("TextGroup", "");
            lMenuTextOrder = (int)oProps.get_lProp("TextOrder", 0);
            lMenuLinkPageID = (int)oProps.get_lProp("LinkPageID", 0);
            bShowActiveTextAsLink = oProps.get_bProp("ShowActiveTextAsLink", false);

            // Without a text group nothing is written, but the element still reports success.
            if (sTextGroup.bIsNullOrEmpty()) return (true);
            
            // begin html menu
            osHTML.bAppend("<ul ");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (msClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClass + "\"");
            if (mlDirection == (int) wfWPPageMenuDirections.horizontal) osHTML.bAppend(" style=\"list-style:none\" ");  
            else osHTML.bAppend(" style=\"list-style:none\" ");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
    
            //Texteinträge
            sOrderBy = "";
            sWhere = "";
            // Only texts of this group with InActive=0 are listed, and the group name goes through
            // gsStr2Sql before it is joined into the SQL text.
            sWhere = "TextGroup=" + DataTools.gsStr2Sql(sTextGroup) + " AND InActive=0" ;

            // Any other TextOrder value leaves sOrderBy empty, so the query gets no sort column.
            switch (lMenuTextOrder)
            {
                case (int)wfWPMenuTextOrders.TextDate:
                    sOrderBy = "TextDate DESC";
                    break;
                case (int)wfWPMenuTextOrders.TextDateASC:
                    sOrderBy = "TextDate" ;
                    break;
                case (int)wfWPMenuTextOrders.TextDesc:
                    sOrderBy = "TextDesc" ;
                    break;
            }
            rsTextIDs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo,
                "TextID", "tdWPTexts", sWhere, "",
                sOrderBy, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Each returned TextID becomes one list item, in query order; an empty result still
            // produces an empty ul.
            while (!rsTextIDs.EOF)
            {
                mbAddEntry(moPortalInfo.oClientInfo ,osHTML , rsTextIDs[0].lValue , lMenuLinkPageID , bShowActiveTextAsLink);
                rsTextIDs.MoveNext();
            }

            osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
            return (true);
        }

        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, int lTextID, int lPageID ,bool bShowActiveTextAsLink)
        {
            
            string sLink = "";
            bool bThisPageIsActive=false;


            // An item counts as active only when it links to the page being shown and its TextID
            // equals the TextID kept in the session's page parameters, which defaults to 0.
            if (lPageID == moPage.lCurrentPageID)
            {
                bThisPageIsActive = (lTextID == moPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortal", "PageParams", "TextID",(int)0));
            }

            // Links zusammensetzen
            string sHeader;

            string sWhere = "TextID=" + lTextID.ToString() + " AND LanguageID=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage);

            sHeader = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "TextHeader", "tdWPTextContents", sWhere, "",
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // With a LinkPageID of 0 no link is built, and the anchor is written without an href.
            if ((lPageID != 0))
            {
                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, lTextID);
            }

            osHTML.bAppend("<li");
            if (bThisPageIsActive  )
            {
                if (msClassLIAct.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassLIAct +  "\"");
            }
            else
            {
                if(msClassLI.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassLI + "\"");
            }
            // The value 1 is horizontal in wfWPPageMenuDirections, so horizontal menus float their
            // items left.
            if (mlDirection == 1) osHTML.bAppend(" style=\"float:left\" ");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            
            // The active item is written as bare header text unless ShowActiveTextAsLink is set;
            // every other item is wrapped in an anchor.
            if (bThisPageIsActive && bShowActiveTextAsLink==false)
                osHTML.bAppend(sHeader);
            else
            {
                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName+ "_A" +lPageID.ToString() + "\"");
                if (msClassA.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + msClassA + "\"");
                if (sLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sHeader);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            }
            osHTML.bAppend("</li>" + StringFunctions.vbCrLf());
            return (true);
        }
    }

    public class CatalogStyleContainer : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (bReadProps() == false) return false;

            string style = "";

            int catalogId = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
            // A catalog ID of 0 means no catalog is selected, and nothing is drawn, child elements
            // included.
            if (catalogId == (int)0) return (true);

            string catalogStyles = DataMethods.gsGetDBValue(
                moPortalInfo.oClientInfo,
                "TextContentLong",
                "tdWPElementTexts",
                "TextName='CatalogStyles' AND ElementID=" + lElementID.ToString(),
                "",
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // CatalogStyles holds entries such as "12,redTheme;15,blueTheme". For catalogId 15,
            // the entry "15,blueTheme" splits into id "15" and class "blueTheme". Every entry is
            // checked, so a later match overrides an earlier one.
            string[] styles = catalogStyles.Split(';');
            string id;
            foreach (string catStyle in styles)
            {
                id = catStyle.Split(',')[0];
                if (id.Equals(catalogId.ToString())) style = catStyle.Split(',')[1];
            }

            osHTML.bAppend("<div id=\"" + sElementName + "\" ");
            // When no entry matches, no class attribute is written.
            if (!String.IsNullOrEmpty(style)) osHTML.bAppend(" Class=\"" + style + "\" ");
            osHTML.bAppend(">");

            // childs zeichnen
            bDrawChildElements(osHTML);

            osHTML.bAppend("</div>");

            return (true);
        }
    }
    
    /// <summary>
    /// MenuDirection property values; TextMenu tests horizontal both through this enum and through
    /// the literal 1.
    /// </summary>
    public enum wfWPPageMenuDirections:int
    {
        vertical = 0,
        horizontal = 1
    }
}
