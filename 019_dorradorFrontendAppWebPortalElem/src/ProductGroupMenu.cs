/*
 * Renders a product group menu as nested HTML lists that unfold along the path to the current
 * product group. bDraw resolves the CSS classes into the fields, opens the outer list and passes
 * each direct child of the configured group, or each top-level group, to mbAddEntry. mbAddEntry
 * writes the group's item. When that group is the current one or an ancestor of it, mbAddEntry
 * also queries the group's direct children and calls itself for each, so the depth follows the
 * current group's tree path. The class fields must be set by bDraw before mbAddEntry runs, since
 * every level reads them.
 */
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /*******************************************************************************
     * Name        : ProductGroupMenu
     * Description : liefert ein Produktgruppen-Menü für die WebPortal-Anwendung
     * Props       :   - ProductGroup = sProductGroupName des MainProduktGroup im Menu (Leer=RootProdGroup)
     *                 - LinkPageID = lPageID der aufzurufenden Seite (0=nichts auzurufen)
     *                 - Class = css Klasse für die Zuweisung des Gruppen-Style
     *                 - ClassA = css Klasse für den aktiven Punkt 
     *                 - ClassLI = css Klasse für das eigentliche Element (>Gruppe)
     *                 - ClassLIAct = css Klasse für das eigentliche Element (>Gruppe) aktiv
     * created     : 30.08.2019
     ******************************************************************************/
    public class ProductGroupMenu : WPElement
    {

        /// <summary>
        /// CSS classes resolved in bDraw and read by every mbAddEntry call: msClass for each ul,
        /// msClassA for anchors, msClassLI and msClassLIAct for inactive and active items.
        /// </summary>
        private string msClass;
        private string msClassA;
        private string msClassLI;
        private string msClassLIAct;


        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            // The WPFormat...Ext property overrides its Class... counterpart whenever it is not
            // null or empty.
            msClass = oProps.sProp("WPFormatExt");
            if (msClass.bIsNullOrEmpty()) msClass = oProps.sProp("Class");

            msClassA = oProps.sProp("WPFormatAExt");
            if (msClassA.bIsNullOrEmpty()) msClassA = oProps.sProp("ClassA");
            msClassLI = oProps.sProp("WPFormatLIExt");
            if (msClassLI.bIsNullOrEmpty()) msClassLI = oProps.sProp("ClassLI");
            msClassLIAct = oProps.sProp("WPFormatLIActExt");
            if (msClassLIAct.bIsNullOrEmpty()) msClassLIAct = oProps.sProp("ClassLIAct");

            string sProductGroup = oProps.sProp("ProductGroup");
            int lLinkPageID = oProps.lProp("LinkPageID");
            // CurrentAsLink decides whether the current group is still drawn as a link or as plain
            // text.
            bool bCurrentAsLink = oProps.bProp("CurrentAsLink");


            osHTML.bAppend("<ul ");
            osHTML.bAppend(" id=\"" + base.sElementName + "\"");
            if (msClass.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + msClass + "\"");
            osHTML.bAppend(" style=\"list-style:none\" ");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            string sWhere = "";
            string sQuery = "";

            // Produktgruppe
            if (sProductGroup.bIsNullOrEmpty())
                sWhere = "(ProductGroupTree like '____.' or ProductGroupTree IS NULL)";
            else
            {
                // holen des BaseTrees
                string sGroupTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + DataTools.gsStr2Sql(sProductGroup));
                // An empty ProductGroup matches top-level groups ('____.' is four single-character
                // wildcards plus a dot) and groups whose tree is NULL. Otherwise only direct
                // children of the named group match; for example, "0002." gives "0002.____.".
                sWhere = "ProductGroupTree like " + DataTools.gsStr2Sql(sGroupTree + "____.");
            }

            // Sortierung auf Ordnungsnummern bzw. auf Sprache
            sQuery = "ProductGroupTree";

            // Ordered by ProductGroupTree so siblings follow their path order.
            FastRecordset frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "ProductGroupName", "tdProductGroups", sWhere, "", sQuery);
            while (!frs.EOF)
            {
                mbAddEntry(moPortalInfo.oClientInfo, osHTML, frs[0].sValue, lLinkPageID, bCurrentAsLink);

                frs.MoveNext();
            }



            osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());

            return true;
        }

        private bool mbAddEntry(ClientInfo oClientInfo, FastString osHTML, string sGroupName, int lPageID, bool bCurrentAsLink)
        {
            string sLink = "";
            bool bActive = false;

            string sCurrentGroup = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "CurrentProductGroup");
            // Active means an exact, case-sensitive string match with the CurrentProductGroup web
            // portal parameter.
            if (sCurrentGroup == sGroupName)
                bActive = true;

            // hole ProductGroupDesc
            string sWhere = "ProductGroupName=" + DataTools.gsStr2Sql(sGroupName) + " AND Language=" + DataTools.gsStr2Sql(moPortalInfo.sLanguage);
            // The description in the portal's language comes first. The base description in
            // tdProductGroups is used when that is null or empty.
            string sGroupDesc = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ProductGroupDesc", "tdProductGroupDesc", sWhere);
            if (sGroupDesc.bIsNullOrEmpty())
                sGroupDesc = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupDesc", "tdProductGroups", "ProductGroupName=" + DataTools.gsStr2Sql(sGroupName));


            if (lPageID != 0)
            {
                // The group name goes into the link as CurrentProductGroup, the same parameter the
                // active check above compares against. With lPageID 0 the anchor gets no href.
                sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "CurrentProductGroup=" + sGroupName);
            }

            osHTML.bAppend("<li");
            // An active item gets only msClassLIAct. If that is empty, the item has no class, even
            // when msClassLI is set.
            if (bActive)
            {
                if (msClassLIAct.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + msClassLIAct + "\"");
            }
            else if (msClassLI.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + msClassLI + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            // Unless CurrentAsLink is set, the current group is written as plain text instead of
            // an anchor.
            if (bActive && !bCurrentAsLink)
            {
                //Ohne Link bei Current
                osHTML.bAppend(sGroupDesc);
            }
            else
            {
                osHTML.bAppend("<a ");
                // The anchor id is built from the element name and the page ID, so it is the same
                // for every entry of the menu.
                osHTML.bAppend(" id=\"" + base.sElementName + "_A" + lPageID.ToString() + "\""); // für Ajax Redraw
                if (!string.IsNullOrEmpty(msClassA))
                    osHTML.bAppend(" class=\"" + msClassA + "\"");
                if (!string.IsNullOrEmpty(sLink))
                    osHTML.bAppend(" href=\"" + sLink + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sGroupDesc);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            }
            // Subkategorie hinzufügen


            string sCurrParentTree = "";
            string sCurrTree = "";
            sCurrParentTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + DataTools.gsStr2Sql(sGroupName));
            // The current group's tree is looked up only when a current group is set; otherwise
            // sCurrTree stays empty.
            if (!string.IsNullOrEmpty(sCurrentGroup))
                sCurrTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + DataTools.gsStr2Sql(sCurrentGroup));

            bool bExpand = false;

            // Expand when this is the current group, or when this group's tree is a prefix of the
            // current group's tree. For example, "0002." against "0002.0005." matches. A group
            // with an empty tree never expands through the prefix check.
            if (bActive)
                bExpand = true;
            else if (!string.IsNullOrEmpty(sCurrParentTree) && sCurrParentTree == StringFunctions.Left(sCurrTree, StringFunctions.Len(sCurrParentTree)))
                bExpand = true;



            if (bExpand)
            {
                // hole Subkategorien
                sWhere = "ProductGroupTree like " + DataTools.gsStr2Sql(sCurrParentTree + "____.");
                string sQuery = "ProductGroupTree";

                FastRecordset frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "ProductGroupName", "tdProductGroups", sWhere, "", sQuery);
                if (!frs.EOF)
                {
                    osHTML.bAppend("<ul ");
                    // The nested list reuses the element name as its id and the outer list's
                    // class.
                    osHTML.bAppend(" id=\"" + base.sElementName + "\"");
                    if (msClass.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + msClass + "\"");
                    osHTML.bAppend(" style=\"list-style:none\" ");
                    osHTML.bAppend(">" + StringFunctions.vbCrLf());
                    while (!frs.EOF)
                    {
                        // Each child expands only if it is itself current or an ancestor of the
                        // current group, so recursion stops at the current group's children.
                        mbAddEntry(moPortalInfo.oClientInfo, osHTML, frs[0].sValue, lPageID, bCurrentAsLink);
                        frs.MoveNext();
                    }
                    osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
                }
            }

            // The li is closed after any nested list, keeping the sub list inside its parent item.
            osHTML.bAppend("</li>" + StringFunctions.vbCrLf());



            return true;
        }
    }
}
