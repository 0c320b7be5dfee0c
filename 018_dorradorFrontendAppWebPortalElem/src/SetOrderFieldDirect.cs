/*
 * Renders a link that switches a list's sort order between the two order fields Order1 and Order2.
 * bDraw reads the order stored in the ListOrderField_ web portal param. It shows the text and
 * image pair that matches that order, or the plain Text and Image when neither matches. The link
 * carries a ListOrderField_ parameter naming the other order.
 */
using dorrador.FrontendApp.WebPortal.Base;
using System.Runtime;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using BasicFunctions = dorrador.Sys.Tools.BasicFunctions;
using DataTypeFunctions = dorrador.Sys.Tools.DataTypeFunctions;
using wfEnumRoundMode = dorrador.Sys.Tools.DataTypeFunctions.wfEnumRoundMode;
using FastString = dorrador.Sys.Tools.FastString;
using StringFunctions = dorrador.Sys.Tools.StringFunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    public class SetOrderFieldDirect : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            // The image folder path is fetched before the props are read; it is joined to the
            // image name with a slash further down.
            string sImagePathLocal = Toolfunctions.gsGetImagePath(moPortalInfo, true, false);

            if (bReadProps() == false) return false;

            DynamicObject oProps = base.oProps;

            string sClassMain = oProps.sGetProp("WPFormatExt");
            if (sClassMain.bIsNullOrEmpty()) sClassMain = oProps.sGetProp("Class");
            string sClassImg = oProps.sGetProp("WPFormatImgExt");
            if (sClassImg.bIsNullOrEmpty()) sClassImg = oProps.sGetProp("ClassImg");

            int lListID = oProps.lGetProp("ListID");

            int lOrder1 = oProps.lGetProp("Order1");
            int lOrder2 = oProps.lGetProp("Order2");

            int lValue = 0;

            if (lListID != 0)
            {
                lValue = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListOrderField_" + lListID.ToString());
            }

            string sText;
            string sImage;
            int lOrder;
            sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "Text");
            sImage = base.oProps.sGetProp("Image");

            // Example with Order1 3 and Order2 4: stored 3 shows Text1/Image1 and links to 4, and
            // stored 4 shows Text2/Image2 and links to 3. Nothing stored, or any other value,
            // shows Text/Image and links to 3. When the other order is 0, the link keeps the
            // current order.
            if (lValue == 0)
            {
                lOrder = lOrder1;
            }
            else if (lValue == lOrder1)
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "Text1");
                sImage = base.oProps.sGetProp("Image1");

                if (lOrder2 != 0)
                    lOrder = lOrder2;
                else
                    lOrder = lOrder1;
            }
            else if (lValue == lOrder2)
            {
                sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "Text2");
                sImage = base.oProps.sGetProp("Image2");

                if (lOrder1 != 0)
                    lOrder = lOrder1;
                else
                    lOrder = lOrder2;
            }
            else
            {
                lOrder = lOrder1;
            }
            // Text1, Text2, Image1 and Image2 may be left empty; the plain Text and Image then
            // fill in.
            if (string.IsNullOrEmpty(sText)) sText = Toolfunctions.gsGetElementText(moPortalInfo, base.lElementID, "Text");
            if (string.IsNullOrEmpty(sImage)) sImage = base.oProps.sGetProp("Image");

            string sLink;
            sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, "ListOrderField_" + lListID.ToString() + "=" + lOrder.ToString(), base.lElementID);

            osHTML.bAppend("<a");
            osHTML.bAppend(" id=\"" + base.sElementName + "\"");
            osHTML.bAppend(" href=\"" + sLink + "\" ");
            if (sClassMain.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassMain + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sText);

            // The image sits inside the anchor after the text and is left out when no image name
            // is set.
            if (!string.IsNullOrEmpty(sImage))
            {
                osHTML.bAppend("<img id=\"" + base.sElementName + "_img\" ");
                if (!string.IsNullOrEmpty(sClassImg)) osHTML.bAppend(" class=\"" + sClassImg + "\" ");
                osHTML.bAppend(" src=\"" + sImagePathLocal + "/" + sImage + "\" ");
                osHTML.bAppend("></img>");
            }

            osHTML.bAppend("</a>");

            return true;
        }
    }
}
