/*
 * Renders breadcrumb trails for the product in the ProductID page parameter, one trail for each
 * catalog the product belongs to. bDraw reads the properties into fields and selects the product's
 * catalog assignments. The assignments can be limited to catalogs under a start catalog, and the
 * current catalog can be tried first. Each trail is wrapped in a ul or a div. msGetBreadCrumb
 * builds a trail recursively from a catalog up through its parents and reads the fields set in
 * bDraw, so it must run only after bDraw has set them.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using SYSM = dorrador.Sys.Main;
using DAT = dorrador.Sys.Data.DataMethods;
using DATTOOL = dorrador.Sys.Data.DataTools;
using UT = dorrador.FrontendApp.WebPortal.Base.Toolfunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop;

public class ProductBreadcrumb : WebPortal.Base.WPElement {
    public override bool bDraw(FastString osHTML) {
        int lProductID;
        bool bOnlyFirstCatalog;
        bool bCheckCurrentCatalog;
        FastRecordset oFRS;
        string sWhere;
        var bln = bReadProps();
        if (!bln) {
            return false;
        }

        // The extended format property overrides the plain class property; the same rule is
        // applied to the class of each crumb below.
        msClass = oProps.get_sProp("WPFormatExt");
        if (msClass.bIsNullOrEmpty()) {
            msClass = oProps.get_sProp("Class");
        }

        msClassElement = oProps.get_sProp("WPFormatElementExt");
        if (msClassElement.bIsNullOrEmpty()) {
            msClassElement = oProps.get_sProp("ClassElement");
        }

        msDelimiter = oProps.get_sProp("Delimiter");
        mbWithLinks = oProps.get_bProp("WithLinks");
        mlDestinationPageID = oProps.get_lProp("DestinationPageID");
        mlStartCatalogID = oProps.get_lProp("ProductCatalog");
        mbUL = oProps.get_bProp("DrawAsUL");
        bOnlyFirstCatalog = oProps.get_bProp("OnlyFirstCatalog");
        bCheckCurrentCatalog = oProps.get_bProp("CheckCurrentCatalog");

        lProductID = UT.glGetWebPortalParam(moPortalInfo, "ProductID");
        // Without a product in the page parameters, the element succeeds but draws nothing.
        if (lProductID == 0) {
            return true;
        }

        // The start catalog's tree path limits which assignments are listed. In msGetBreadCrumb it
        // also keeps the parent walk from climbing up to the start catalog.
        msStartCatalogTree = DAT.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + mlStartCatalogID.ToString(),
                                             "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        oFRS = null;
        sWhere = "pcp.ProductID = " + lProductID.ToString();
        // The LIKE prefix keeps only catalogs whose tree path starts with the start catalog's
        // path, so both the start catalog and everything below it match.
        if (mlStartCatalogID > 0) {
            sWhere = sWhere.gsClauseAnd("pc.CatalogTree like " + DATTOOL.gsStr2Sql(msStartCatalogTree + "%"));
        }

        // When this option is on, the current catalog from the page parameters is tried first, so
        // the trail follows the catalog the visitor is in.
        if (bCheckCurrentCatalog) {
            oFRS = DAT.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "pcp.CatalogID",
                                            "tdProductCatalogProducts pcp " +
                                            " INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID ",
                                            sWhere + " AND pcp.CatalogID = " + UT.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID").ToString(),
                                            "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        // Falls back to all matching assignments when the current-catalog query did not run or
        // found no row.
        if (oFRS == null||oFRS.EOF) {
            oFRS = DAT.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "pcp.CatalogID",
                                            "tdProductCatalogProducts pcp " +
                                            " INNER JOIN tdProductCatalogs pc ON pcp.CatalogID=pc.CatalogID ",
                                            sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }


        while (!oFRS.EOF) {
            if (mbUL) {
                osHTML.bAppend("<ul");
            } else {
                osHTML.bAppend("<div");
            }

            // The catalog ID is added to the id, so the trails drawn for one product get different
            // container ids.
            osHTML.bAppend(" id=\"" + sElementName + "_" + oFRS[0].lValue.ToString() + "\"");
            if (msClass.bIsNotNullOrEmpty()) {
                osHTML.bAppend(" class=\"" + msClass + "\"");
            }

            osHTML.bAppend(">");

            // The label is fetched inside the loop and repeated at the start of every trail.
            var sLabelText = UT.gsGetElementText(moPortalInfo, mlElementID, "LabelText", false);
            if (mbUL && sLabelText.bIsNotNullOrEmpty()) {
                sLabelText = "<li>" + sLabelText + "</li>";
            }

            osHTML.bAppend(sLabelText);
            osHTML.bAppend(msGetBreadCrumb(oFRS[0].lValue));
            if (mbUL) {
                osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
            } else {
                osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
            }

            // With OnlyFirstCatalog set, only the first returned assignment is drawn.
            if (bOnlyFirstCatalog) {
                break;
            }

            oFRS.MoveNext();
        }

        return true;
    }

    public override bool bOnInsertNewElement(ClientInfo oClientInfo) {
        // A new element gets " >> " as the default separator between crumbs.
        WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "Delimiter", " >> ");
        return true;
    }

    private string msClass = "";
    private string msClassElement = "";
    private int mlDestinationPageID;
    private int mlStartCatalogID;
    /// <summary>
    /// Set in bDraw and read by msGetBreadCrumb to end the parent walk below the start catalog.
    /// </summary>
    private string msStartCatalogTree;

    private string msDelimiter = "";

    private bool mbWithLinks = true;
    private bool mbUL;

    /// <summary>
    /// Returns the trail from the highest reachable ancestor down to lCatalogID, as crumb texts
    /// joined by msDelimiter. A catalog ID with no row gives an empty string.
    /// </summary>
    private string msGetBreadCrumb(int lCatalogID) {
        int lParentCatalogID;
        string sText;
        var oFRS =
            DAT.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "pc.CatalogID,pc.CatalogDesc,pcd.CatalogDesc,pc.CatalogTree",
                                     "tdProductCatalogs pc" +
                                     " LEFT JOIN tdProductCatalogDesc pcd ON pc.CatalogID=pcd.CatalogID AND pcd.Language=" +
                                     DATTOOL.gsStr2Sql(moPortalInfo.sLanguage),
                                     "pc.CatalogID=" + lCatalogID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (oFRS.EOF) {
            return "";
        }

        string sCatalogTree = oFRS[3].sValue;
        // The description in the portal language from the left join wins; the base catalog
        // description is the fallback.
        if (!string.IsNullOrEmpty(oFRS[2].sValue)) {
            sText = oFRS[2].sValue;
        } else {
            sText = oFRS[1].sValue;
        }

        if (!string.IsNullOrEmpty(sCatalogTree)) {
            // The parent is the catalog whose tree path equals this path minus its last five
            // characters. For example, a path of length 15 looks for a path of length 10 with the
            // same first 10 characters.
            var sWhere = "LEN(CatalogTree)=" + (sCatalogTree.Length - 5);
            sWhere = DATTOOL.gsClauseAnd(sWhere, "LEFT(CatalogTree," + (sCatalogTree.Length - 5) + ")=" +
                                        DATTOOL.gsStr2Sql(StringFunctions.Left(sCatalogTree, sCatalogTree.Length - 5)));
            // Leaving out the start catalog's path makes the lookup return 0 when the parent would
            // be the start catalog, so the trail ends just below it.
            if (msStartCatalogTree.bIsNotNullOrEmpty()) {
                sWhere = DATTOOL.gsClauseAnd(sWhere, "CatalogTree<>" + DATTOOL.gsStr2Sql(msStartCatalogTree));
            }

            lParentCatalogID = DAT.glGetDBValue(moPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogs", sWhere, 0,
                                                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        } else {
            lParentCatalogID = 0;
        }


        // Crumbs become links only when links are switched on and a destination page is set; the
        // catalog ID is passed into the page link.
        if (mbWithLinks && mlDestinationPageID != 0) {
            string sUrl;
            FastString osHTML = new FastString();

            sUrl = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, mlDestinationPageID, 0, false, "", 0, 0, lCatalogID);
            osHTML.bAppend("<a ");
            osHTML.bAppend(" id=\"" + sElementName + "_A" + mlDestinationPageID.ToString() + "\"");
            if (msClassElement.bIsNotNullOrEmpty()) {
                osHTML.bAppend(" class=\"" + msClassElement + "\"");
            }

            // An empty URL still gives an anchor, only without an href.
            if (sUrl.bIsNotNullOrEmpty()) {
                osHTML.bAppend(" href=\"" + sUrl + "\"");
            }

            osHTML.bAppend(">");
            osHTML.bAppend(sText);
            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            sText = osHTML.sString;
        }

        if (mbUL) {
            sText = "<li>" + sText + "</li>";
        }

        // The parent's trail is put in front of this crumb, so the result reads from the outermost
        // ancestor down to this catalog. The recursion stops once no parent is found.
        if (lParentCatalogID != 0) {
            return msGetBreadCrumb(lParentCatalogID) + msDelimiter + sText;
        } else {
            return sText;
        }
    }
}
