/*
 * Renders a drop-down of sort fields for a list and stores the user's choice. bDraw builds one
 * option per ID in the semicolon-separated FieldIDs prop, labelled with the translated
 * OrderFieldDesc from tdWPDataSourceOrderFields. It preselects the field stored in the
 * ListOrderField_ web portal param, or DefaultFieldID when none is stored. ShowType 0 reloads the
 * page on change with SetOrderField in the query string; ShowType 1 posts a form with a submit
 * button. bExecuteCmd reads the value from either place and stores it, optionally resetting the
 * list to page 1.
 */
using dorrador.FrontendApp.WebPortal.Base;
using System;
using System.Collections.Generic;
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
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    public class SetOrderField : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            if (bReadProps() == false) return false;

            DynamicObject oProps = base.oProps;

            string sClassMain = oProps.sGetProp("WPFormatExt");
            if (sClassMain.bIsNullOrEmpty()) sClassMain = oProps.sGetProp("Class");
            string sClassButton = oProps.sGetProp("WPFormatButtonExt");
            if (sClassButton.bIsNullOrEmpty()) sClassButton = oProps.sGetProp("ClassButton");

            int lShowType = oProps.lGetProp("ShowType");
            int lListID = oProps.lGetProp("ListID");

            string sFieldIDs = oProps.sGetProp("FieldIDs");

            int lDefaultFieldID = oProps.lGetProp("DefaultFieldID");

            //bei Button kein onchange
            string sBtn;
            string sLink;
            // ShowType 0 navigates straight from the select's onchange, appending the selected
            // value as SetOrderField to this element's page link. Any other ShowType gets no
            // script.
            if (lShowType == 0)
            {
                sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, "", base.lElementID);
                sBtn = " onchange=\"window.location='" + sLink + "&SetOrderField=' + document.getElementById('" + base.sElementName + "').value;\" ";

            }
            else
            {
                sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
                sBtn = "";
            }


            // ShowType 1 wraps the select in a form posted to the current page. Values other than
            // 0 and 1 get neither a form nor an onchange script.
            if (lShowType == 1)
            {
                osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\" ");
                osHTML.bAppend(" id=\"" + base.sElementName + "_form\" ");
                osHTML.bAppend(" >");
            }

            osHTML.bAppend("<select");
            osHTML.bAppend(" id=\"" + base.sElementName + "\"");
            osHTML.bAppend(" name=\"SetOrderField\"");
            if (sClassMain.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassMain + "\"");
            osHTML.bAppend(sBtn);

            osHTML.bAppend(">");

            int lValue = 0;
            if (lListID != 0)
            {
                lValue = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ListOrderField_" + lListID.ToString());
            }
            // A stored choice wins. With none stored, or with no ListID, DefaultFieldID is
            // preselected, and a default of 0 preselects nothing.
            if (lValue == 0) lValue = lDefaultFieldID;

            // Split keeps empty entries, so an empty FieldIDs still yields one option. The loop
            // runs up to UBound inclusive.
            String[] sIDArray = (sFieldIDs.Split(";"));
            int lCount = (BasicFunctions.UBound(sIDArray));
            int lLoop;
            string sField;
            string sValue;
            for (lLoop = 0; lLoop <= lCount; lLoop++)
            {
                sField = sIDArray[lLoop];

                // The option value stays the raw entry text, while the database lookup and the
                // selected check use its integer conversion.
                sValue = DataMethods.gsGetDBValue(oClientInfo, "OrderFieldDesc", "tdWPDataSourceOrderFields", "OrderFieldID=" + DataTypeFunctions.glCInt(sField).ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sValue = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, sValue, moPortalInfo.sLanguage);

                osHTML.bAppend("   <option value=\"" + sField + "\"");
                if (lValue != 0)
                {
                    if (lValue == DataTypeFunctions.glCInt(sField)) osHTML.bAppend(" selected ");
                }
                // Angle brackets in the description are escaped before it is written as option
                // text.
                sValue = sValue.Replace("<", "&lt;", true);
                sValue = sValue.Replace(">", "&gt;", true);
                osHTML.bAppend(" >" + sValue + "</option>" + StringFunctions.vbCrLf());
            }

            osHTML.bAppend("</select>");

            if (lShowType == 1)
            {
                string sText = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "TextButton", false);

                osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
                osHTML.bAppend(" id=\"" + base.sElementName + "_button\"");
                if (sClassButton.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassButton + "\"");
                osHTML.bAppend(">");

                // The hidden txtWebPortalCmd field sends this element's ID along with the posted
                // form.
                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
                osHTML.bAppend("</form>");
            }

            return true;
        }

        /// <summary>
        /// Reads the query string first and then the posted form, matching the two ShowType modes.
        /// Nothing is stored unless both the value and ListID are non-zero, yet the method returns
        /// true either way.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (bReadProps() == false) return false;

            int lValue;

            int lListID = base.oProps.get_lProp("ListID", 0);

            lValue = DataTypeFunctions.glCInt(moPortalInfo.oRequest.QueryString["SetOrderField"]);
            if (lValue == 0)
                lValue = DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["SetOrderField"]);

            if (lValue != 0 && lListID != 0)
            {
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListOrderField_" + lListID.ToString(), lValue);
                // With ResetListPage set, a new sort also sends the list back to page 1.
                if (moProps.get_bProp("ResetListPage", false)) Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ListPage_" + lListID.ToString(), 1);
            }

            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Gives a new element a default label for its submit button.
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextButton", "Auswählen", false);
            return true;
        }
    }
}
