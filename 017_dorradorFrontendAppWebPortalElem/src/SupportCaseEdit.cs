/*
 * Renders an edit form for an existing support case and writes the posted changes back to
 * tdSupportCases. bDraw takes the case ID from the portal parameter CaseID. It fills the session
 * cache either with values from an earlier post or with the stored record, then emits a form whose
 * hidden fields carry the case ID and this element's ID. On post, bExecuteCmd copies the request
 * fields into a DynamicObject and caches them under the element-specific key, so the next draw
 * shows them. It then builds an update expression against the stored row, optionally marks the
 * case completed, and sets a redirect when a target page is configured.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class SupportCaseEdit : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            string sContainerClass = dorrador.Sys.Data.Extensions.gsIfNullOrEmptyOtherwise(oProps.sProp("WPFormatContainerExt"), oProps.sProp("ClassContainer"));
            string sButtonClass = dorrador.Sys.Data.Extensions.gsIfNullOrEmptyOtherwise(oProps.sProp("WPFormatButtonExt"), oProps.sProp("ClassButton"));

            int lCaseID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CaseID");
            // A zero ID means no case could be determined; a translated error is queued, and true
            // is returned so the page still renders, only without the form.
            if (lCaseID == 0)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
                    "Es konnte keine Supportfall-ID ermittelt werden.", moPortalInfo.sLanguage));
                return true;
            }

            // Values cached by bExecuteCmd under this element's key take precedence, so after a
            // post the form shows what was submitted rather than the stored record.
            DynamicObject oDynValues = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", $"CurrentDynValues_{this.lElementID}");
            if (oDynValues == null)
            {
                oDynValues = new DynamicObject();
                // Only the fields configured for the SupportCases data source are selected, for
                // the single row matching this CaseID.
                string sSQLFields = DataSourceFunctions.gsGetDataSourceSQLFields(moPortalInfo, "SupportCases");
                DynamicObjectTools.gbInit(oDynValues, dorrador.Sys.Data.DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, sSQLFields, "tdSupportCases", $"CaseID={lCaseID}",
                    "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
            }
            // Whichever values were chosen are republished under the element-independent key, and
            // CurrentRecord is reset to null, before the child elements are drawn.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDynValues);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);

            osHTML.bAppend("<div");
            osHTML.bAppend($" id=\"{sElementName}\"");
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sContainerClass))
                osHTML.bAppend($" class=\"{sContainerClass}\"");
            osHTML.bAppend($">{StringFunctions.vbCrLf()}");

            string sPostBackURL = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
            osHTML.bAppend($"<form id=\"frm{sElementName}\"  method=\"post\" action=\"{sPostBackURL}\">");

            // Child elements draw the input fields inside the form, before the submit button.
            bDrawChildElements(osHTML);

            string sText = gsGetShortText("CmdSend");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sText))
                sText = dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
            osHTML.bAppend($"<input type=\"submit\" value=\"{sText}\"");
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sButtonClass))
                osHTML.bAppend($" class=\"{sButtonClass}\"");
            osHTML.bAppend(">");

            // txtEditSupportCaseID carries the case to update back to bExecuteCmd, and
            // txtWebPortalCmd carries this element's ID as the command value.
            osHTML.bAppend($"<input type=\"hidden\" name=\"txtEditSupportCaseID\" value=\"{lCaseID}\" >");
            osHTML.bAppend($"<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"{this.lElementID}\" >");

            osHTML.bAppend("</form>");

            osHTML.bAppend($"</div>{StringFunctions.vbCrLf()}");

            return true;
        }

        public override bool bExecuteCmd()
        {
            if (!bReadProps())
                return false;

            int lCaseID = 0;
            // With InFormList set, everything from the last underscore on is stripped from a field
            // name, so "CaseDesc_12" is stored as "CaseDesc".
            bool bInFormList = oProps.bProp("InFormList", false);
            int lTargetPageID = oProps.lProp("TargetPageID", 0);
            bool bCompledCase = oProps.bProp("CompledCase", false);
            int lCompletedState = oProps.lProp("CompletedState", 0);

            DynamicObject oDynForm = new DynamicObject();
            string stemp = string.Empty;
            // The loop stops at Count - 2, so the last posted field is not copied; each value
            // passes through gbRemoveXSS first.
            for (int i = 0; i <= moPortalInfo.oRequest.Form.Count - 2; i++)
            {
                string svalue = moPortalInfo.oRequest.Form[i];
                StringFunctions.gbRemoveXSS(ref svalue);
                stemp = moPortalInfo.oRequest.Form.Keys[i];
                if (bInFormList && stemp.Contains("_"))
                    stemp = stemp.Substring(0, stemp.LastIndexOf('_'));
                oDynForm.set_Prop(stemp, svalue);
            }
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", $"CurrentDynValues_{this.lElementID}", oDynForm);

            // The case ID comes only from the hidden field; when it is missing or zero, the method
            // returns false and nothing is written.
            lCaseID = oDynForm.lProp("txtEditSupportCaseID", 0);
            if (lCaseID == 0)
            {
                lCaseID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CaseID");
                return false;
            }

            string sUpdate = string.Empty;
            // The posted values, the current row and the column list "CaseID, EMailCheck" go to
            // gbBuildUpdateExpression, which returns the assignment text through sUpdate.
            DynamicObjectTools.gbBuildUpdateExpression(moPortalInfo.oClientInfo, oDynForm,
                dorrador.Sys.Data.DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdSupportCases", $"CaseID={lCaseID}",
                "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient), "CaseID, EMailCheck", ref sUpdate);

            // With CompledCase set, the completion date and CompletedState are appended, with a
            // leading comma only if sUpdate already holds assignments; "CaseDesc='x'" becomes
            // "CaseDesc='x', CompletedDate=..., CaseState=...".
            if (bCompledCase)
            {
                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sUpdate))
                {
                    sUpdate += $", CompletedDate={System.DateTime.Now.gs2Sql()}, CaseState={lCompletedState.gs2Sql()}";
                }
                else
                {
                    sUpdate += $"CompletedDate={System.DateTime.Now.gs2Sql()}, CaseState={lCompletedState.gs2Sql()}";
                }
            }

            // The database update runs only when there is something to assign.
            if (!string.IsNullOrEmpty(sUpdate))
                dorrador.Sys.Data.DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSupportCases",
                    sUpdate, $"CaseID={lCaseID}");

            if (lTargetPageID > 0)
                moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, lTargetPageID);

            return true;
        }

        /// <summary>
        /// A newly inserted element is bound to the SupportCases data source.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DataSource", "SupportCases");
            return true;
        }
    }
}
