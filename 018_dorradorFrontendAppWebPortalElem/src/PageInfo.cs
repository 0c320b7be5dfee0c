/*
 * Renders a label that shows which page of a list is current and how many pages there are. The
 * list's key is built from the ListID property, plus "_" and the current record ID when the list
 * has a parent data source. That key is then used to read the ListPage_ and ListPageCount_ portal
 * parameters. Those values replace $1 and $2 in the element's text, and the result is written
 * inside the portal's label tag. New elements get a default text containing both placeholders.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    /// <summary>
    /// Public Class PageInfo
    /// </summary>
    public class PageInfo : WPElement
    {
        /// <summary>
        /// Returns false only when the properties cannot be read; every other path writes a label,
        /// even an empty one.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!bReadProps()) return false;

            var oProps = base.oProps;

            // The WPFormatExt class wins, and "Class" is used only when it is empty.
            var sFormatExt = oProps.get_sProp("WPFormatExt", "");
            if ((sFormatExt.bIsNullOrEmpty())) sFormatExt = oProps.get_sProp("Class", "");

            int lListID = 0;
            string sText;
            string sListID;
            var sParentDS = ""; var sRecordID = "";
            int lPage = 0;
            int lCount = 0;

            lListID = oProps.get_lProp("ListID", Constants.cLngZero);

            sListID = lListID.ToString();
            // For a list nested under a parent data source, the key becomes e.g. "12_345", so each
            // parent record keeps its own page state.
            sParentDS = (string)Toolfunctions.gsGetParentListDataSourceName(moPortalInfo, lListID);
            if (sParentDS.bIsNotNullOrEmpty())
            {
                sRecordID = Toolfunctions.gsGetCurrentDataSourceAndRecordID(moPortalInfo, sParentDS);
                sListID = sListID + "_" + sRecordID;
            }

            // With no list chosen, editors see a translated hint, while visitors get an empty
            // label.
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

                // These parameter names must match the keys used by the navigation elements, which
                // write ListPage_ for the same key.
                lPage = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPage_" + sListID);
                lCount = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListPageCount_" + sListID);

                // For example, "$1 / $2" with page 2 of 5 becomes "2 / 5".
                sText = dorrador.Sys.Tools.StringFunctions.Replace(sText, "$1", lPage, true);
                sText = dorrador.Sys.Tools.StringFunctions.Replace(sText, "$2", lCount, true);
            }

            // The tag name comes from the portal settings, and the element name becomes the id.
            osHTML.bAppend("<" + moPortalInfo.sLabelTag + " ");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sFormatExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatExt + "\"");

            osHTML.bAppend(">");
            osHTML.bAppend(sText);
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Stores the default text with $1 and $2 placeholders so a freshly inserted element
            // already shows page and count.
            BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Seite $1 von $2", false);
            return true;
        }
    }
}
