/*
 * Writes a back link to the page recorded in the PrevPageID portal parameter. Nothing is written
 * when there is no usable previous page. The link content is the stored text followed by the child
 * elements, and a new element gets a translated default text.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class LinkPrevPage : WPElement
    {

        #region Methods 

        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            string sLink;
            int lPageID;
            bool bUsePrevPage2;

            DynamicObject oProps = base.oProps;

            // Class
            string sClass = oProps.get_sProp("WPFormatExt", "");

            if (sClass.bIsNullOrEmpty())
            {
                sClass = oProps.get_sProp("Class", "");
            }

            // Zielseite
            bUsePrevPage2 = oProps.get_bProp("UsePrevPage2", false);
            lPageID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PrevPageID");

            // With no previous page recorded, nothing is written but true is still returned.
            if (lPageID == 0)
            {
                return true;
            }

            // A previous page equal to the current one is not linked. With UsePrevPage2 set,
            // PrevPageID2 is tried instead, and it too must be non-zero and different from the
            // current page.
            if (lPageID == moPage.lCurrentPageID)
            {
                if (!bUsePrevPage2)
                {
                    return true;
                }

                lPageID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PrevPageID2");

                if (lPageID == 0 || lPageID == moPage.lCurrentPageID)
                {
                    return true;
                }
            }

            // The built link sets both PrevPageID and PrevPageID2 to 0 as parameters for the
            // target page.
            sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "PrevPageID=0&PrevPageID2=0");

            // Erzeuge Link
            osHTML.bAppend("<a ");

            osHTML.bAppend(" id=\"" + sElementName + "\"");

            if (sClass.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" class=\"" + sClass + "\"");
            }

            if (sLink.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" href=\"" + sLink + "\"");
            }

            osHTML.bAppend(">");

            osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text"));

            bDrawChildElements(osHTML);

            osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Zurück");

            return true;
        }

        #endregion
    }
}
