/*
 * Renders one breadcrumb trail for the catalog in the CurrentCatalogID page parameter, inside a ul
 * or a div. bDraw reads the properties into fields, writes the container and the label, and calls
 * msGetBreadCrumb. msGetBreadCrumb walks up through the parents recursively and depends on those
 * fields. The walk stops at the start catalog, which ShowStartCatalog shows or hides.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using SYSM = dorrador.Sys.Main;
using DAT = dorrador.Sys.Data.DataMethods;
using DATTOOL = dorrador.Sys.Data.DataTools;
using UT = dorrador.FrontendApp.WebPortal.Base.Toolfunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop {
    public class ProductCatalogBreadcrumb : WebPortal.Base.WPElement {
        public override bool bDraw(FastString osHTML) {
            int lCurrentCatalogID;
            string sLabelText;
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
            mbShowStartCatalog = oProps.get_bProp("ShowStartCatalog");
            mbUL = oProps.get_bProp("DrawAsUL");

            msStartCatalogTree = DAT.gsGetDBValue(moPortalInfo.oClientInfo, "CatalogTree", "tdProductCatalogs",
                                                  "CatalogID=" + mlStartCatalogID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (mbUL) {
                osHTML.bAppend("<ul");
            } else {
                osHTML.bAppend("<div");
            }

            // The container and the label are always written, even when the trail itself turns out
            // empty.
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (msClass.bIsNotNullOrEmpty()) {
                osHTML.bAppend(" class=\"" + msClass + "\"");
            }

            osHTML.bAppend(">");

            sLabelText = UT.gsGetElementText(moPortalInfo, mlElementID, "LabelText", false);
            // In list mode the label becomes its own list item ahead of the crumbs.
            if (mbUL && sLabelText.bIsNotNullOrEmpty()) {
                sLabelText = "<li>" + sLabelText + "</li>";
            }

            osHTML.bAppend(sLabelText);

            // The trail is built upward from the current catalog in the page parameters.
            lCurrentCatalogID = UT.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
            osHTML.bAppend(msGetBreadCrumb(lCurrentCatalogID));
            if (mbUL) {
                osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
            } else {
                osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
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
        private string msStartCatalogTree;
        private bool mbShowStartCatalog;

        private string msDelimiter = "";

        private bool mbWithLinks = true;
        private bool mbUL;

        /// <summary>
        /// Returns the trail from the highest ancestor reached down to lCatalogID, joined by
        /// msDelimiter. It returns an empty string when the catalog has no row, or when it is the
        /// start catalog and ShowStartCatalog is off.
        /// </summary>
        private string msGetBreadCrumb(int lCatalogID) {
            int lParentCatalogID;
            string sText;

            // With ShowStartCatalog off, the start catalog gives an empty string, and the prefix
            // check in the caller then drops its delimiter too.
            if (lCatalogID == mlStartCatalogID && !mbShowStartCatalog) {
                return "";
            }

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
                // characters. For example, a path of length 20 looks for a path of length 15 with
                // the same first 15 characters.
                var sWhere = "LEN(CatalogTree)=" + (sCatalogTree.Length - 5);
                sWhere = DATTOOL.gsClauseAnd(sWhere, "LEFT(CatalogTree," + (sCatalogTree.Length - 5) + ")=" +
                                            DATTOOL.gsStr2Sql(StringFunctions.Left(sCatalogTree, sCatalogTree.Length - 5)));

                lParentCatalogID = DAT.glGetDBValue(moPortalInfo.oClientInfo, "CatalogID", "tdProductCatalogs", sWhere, 0,
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            } else {
                lParentCatalogID = 0;
            }

            // Crumbs become links only when links are switched on and a destination page is set;
            // the catalog ID is passed into the page link.
            if (mbWithLinks && mlDestinationPageID != 0) {
                string sUrl = "";
                FastString osHTML = new FastString();

                sUrl = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, mlDestinationPageID, 0, false, "", 0, 0, lCatalogID);
                osHTML.bAppend("<a ");
                osHTML.bAppend(" id=\"" + sElementName + "_A" + mlDestinationPageID.ToString() + "\"");
                if (msClassElement.bIsNotNullOrEmpty()) {
                    osHTML.bAppend(" class=\"" + msClassElement + "\"");
                }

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

            // The start catalog ends the walk even when it has a parent, so nothing above it
            // appears.
            if (lCatalogID == mlStartCatalogID) {
                return sText;
            } else if (lParentCatalogID != 0) {
                var sPrefix = msGetBreadCrumb(lParentCatalogID);
                // An empty prefix, from a hidden start catalog or a missing parent row, returns
                // the crumb alone, so the trail never begins with a delimiter.
                if (sPrefix.bIsNullOrEmpty()) {
                    return sText;
                } else {
                    return sPrefix + msDelimiter + sText;
                }
            } else {
                return sText;
            }

        }
    }
}
