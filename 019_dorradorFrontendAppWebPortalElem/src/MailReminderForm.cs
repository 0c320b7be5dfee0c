/*
 * Renders a form that lets a logged-in visitor turn reminder mails off, and saves the choice when
 * the form is posted. bDraw builds a div holding a POST form aimed at the current page, with its
 * checkbox ticked from the NoMailReminders flag of the visitor's contact row or, failing that,
 * their address row. bExecuteCmd reads the posted checkbox and writes it to the same table and
 * row, then sets the element's info text. Both methods return false, doing nothing, when
 * properties can't be read or no one is logged in.
 */
using System;
using System.Web;

using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class MailReminderForm : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            ClientInfo oCInf = moPortalInfo.oClientInfo;
            if (!bReadProps()) return false;
            if (!moPortalInfo.oLogInInfo.bLoggedIn) return false;

            // Each CSS class takes the WPFormat...Ext property first and falls back to the plain
            // Class... property only when that is empty; if both are empty, no class attribute is
            // written.
            String sClass = oProps.sProp("WPFormatExt", "");
            if (sClass.bIsNullOrEmpty()) sClass = oProps.sProp("Class", "");
            String sClassButton = oProps.sProp("WPFormatButtonExt", "");
            if (sClassButton.bIsNullOrEmpty()) sClassButton = oProps.sProp("ClassButton", "");
            String sClassLabel = oProps.sProp("WPFormatLabelExt", "");
            if (sClassLabel.bIsNullOrEmpty()) sClassLabel = oProps.sProp("ClassLabel", "");
            String sClassCheckbox = oProps.sProp("WPFormatCheckboxExt", "");
            if (sClassCheckbox.bIsNullOrEmpty()) sClassCheckbox = oProps.sProp("ClassCheckbox", "");

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            // The form posts back to the current page; the SSL property, false by default, is
            // passed on to the link builder.
            String sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.bProp("SSL", false));
            osHTML.bAppend("<form id=\"frm" + sElementName + "\"  method=\"post\" action=\"" + sLink + "\">");

            // The contact ID wins over the address ID; the address row is read only when the
            // contact ID is 0 or less. With neither ID, the box is drawn unchecked.
            String sChecked = String.Empty;
            if (moPortalInfo.oLogInInfo.lContactID > 0)
            {
                if (DataMethods.gbGetDBValue(oCInf, "NoMailReminders", "tdContacts",
                        "ContactID=" + moPortalInfo.oLogInInfo.lContactID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    sChecked = " checked=\"checked\"";
            }
            else if (moPortalInfo.oLogInInfo.lAddressID > 0)
            {
                if (DataMethods.gbGetDBValue(oCInf, "NoMailReminders", "tdAddresses",
                        "AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    sChecked = " checked=\"checked\"";
            }

            osHTML.bAppend("<label");
            if (sClassLabel.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassLabel + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend("<input type=\"checkbox\" name=\"NoMailReminders\"" + sChecked);
            if (sClassCheckbox.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassCheckbox + "\"");
            osHTML.bAppend(">");
            // A configured LabelText element text overrides the translated built-in caption; the
            // same pattern is used for the button text below.
            String sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText");
            if (sText.bIsNullOrEmpty()) sText = moPortalInfo.oClientInfo.gsTranslate("Erinnerungsmail deaktivieren", moPortalInfo.sLanguage);
            osHTML.bAppend(sText);
            osHTML.bAppend("</label>");

            sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend");
            if (sText.bIsNullOrEmpty()) sText = moPortalInfo.oClientInfo.gsTranslate("Absenden", moPortalInfo.sLanguage);
            osHTML.bAppend("<button type=\"submit\"");
            if (sClassButton.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassButton + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sText);
            osHTML.bAppend("</button>");

            // The hidden txtWebPortalCmd field carries this element's ID in the posted form.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
            osHTML.bAppend("</form>");

            osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
            return true;
        }

        public override bool bExecuteCmd()
        {
            ClientInfo oCInf = moPortalInfo.oClientInfo;
            if (!bReadProps()) return false;
            if (!moPortalInfo.oLogInInfo.bLoggedIn) return false;

            // Browsers leave an unchecked checkbox out of the post entirely, so the field is only
            // present when the box was ticked.
            bool bChecked = DataTypeFunctions.gbCBool(moPortalInfo.oRequest.Form["NoMailReminders"]);
            // This follows the same contact-before-address order as bDraw, so the row shown is the
            // row updated. The bool is written as an integer, and if neither ID is positive
            // nothing is written.
            if (moPortalInfo.oLogInInfo.lContactID > 0)
                DataMethods2.glDBUpdate(oCInf, "tdContacts", "NoMailReminders=" + DataTypeFunctions.glCInt(bChecked).ToString(),
                    "ContactID=" + moPortalInfo.oLogInInfo.lContactID.ToString());
            else if (moPortalInfo.oLogInInfo.lAddressID > 0)
                DataMethods2.glDBUpdate(oCInf, "tdAddresses", "NoMailReminders=" + DataTypeFunctions.glCInt(bChecked).ToString(),
                    "AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString());

            // The info text is set, and true returned, even when no row was updated.
            Toolfunctions.gbSetInfoText(moPortalInfo, Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "InfoText"));
            return true;
        }
    }
}
