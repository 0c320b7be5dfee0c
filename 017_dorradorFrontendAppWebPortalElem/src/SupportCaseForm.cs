/*
 * Lets a logged-in portal user create a new support case through a multipart form, then runs the
 * follow-up steps. bDraw refuses anonymous users, republishes cached values from an earlier post,
 * and emits the form with a submit button and this element's ID as the command. bExecuteCmd copies
 * and caches the posted fields, then raises a cancellable before-event. It checks the required and
 * minimum-length fields and adds defaults from the element properties before creating and saving a
 * SupportCase. After saving, it stores attribute values, attaches uploads, may create a task and
 * send an info mail, then sets the success text or a redirect. Finally it raises an after-event
 * and clears the cached form values.
 */
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Base.MailTools;
using dorrador.TalsaLor.Base.Attributes;
using dorrador.TalsaLor.CRM.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class SupportCaseForm : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            string sContainerClass = dorrador.Sys.Data.Extensions.gsIfNullOrEmptyOtherwise(oProps.sProp("WPFormatContainerExt"), oProps.sProp("ClassContainer"));
            string sButtonClass = dorrador.Sys.Data.Extensions.gsIfNullOrEmptyOtherwise(oProps.sProp("WPFormatButtonExt"), oProps.sProp("ClassButton"));

            // Anonymous visitors get a translated sign-in hint instead of the form; returning true
            // still lets the rest of the page render.
            if (!moPortalInfo.oLogInInfo.bLoggedIn)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
                    "Bitte melden Sie sich an, um einen Supportfall erfassen zu können.", moPortalInfo.sLanguage));
                return true;
            }

            // Values cached by an earlier post under this element's key are republished under the
            // shared key before the child fields are drawn.
            DynamicObject oDynValues = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form",
                $"CurrentDynValues_{this.lElementID}");
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDynValues);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);

            osHTML.bAppend("<div");
            osHTML.bAppend($" id=\"{sElementName}\"");
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sContainerClass))
                osHTML.bAppend($" class=\"{sContainerClass}\"");
            osHTML.bAppend($">{StringFunctions.vbCrLf()}");

            string sPostBackURL = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
            // multipart/form-data is required for file inputs to be posted, which
            // gsUploadFormularDocuments later attaches to the case.
            osHTML.bAppend($"<form id=\"frm{sElementName}\" enctype=\"multipart/form-data\" method=\"post\" action=\"{sPostBackURL}\">");

            bDrawChildElements(osHTML);

            string sText = gsGetShortText("CmdSend");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sText))
                sText = dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
            osHTML.bAppend($"<button type=\"submit\"");
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sButtonClass))
                osHTML.bAppend($" class=\"{sButtonClass}\"");
            osHTML.bAppend($">{sText}</button>");

            // Unlike the edit form, no case ID is posted, because the case only comes into
            // existence in bExecuteCmd.
            osHTML.bAppend($"<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"{this.lElementID}\" >");

            osHTML.bAppend("</form>");

            osHTML.bAppend($"</div>{StringFunctions.vbCrLf()}");

            return true;
        }

        public override bool bExecuteCmd()
        {
            string sError = "";
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            if (!bReadProps())
                return false;

            // Login is checked again on post, because a post can arrive without this form having
            // been drawn.
            if (!moPortalInfo.oLogInInfo.bLoggedIn)
                return false;

            // Prüfungsroutine der Felder
            DynamicObject oDynForm = new DynamicObject();
            string stemp = string.Empty;
            // As in the edit element, the loop stops at Count - 2, so the last posted field is
            // skipped; each value is passed through gbRemoveXSS.
            for (int i = 0; i <= moPortalInfo.oRequest.Form.Count - 2; i++)
            {
                string svalue = moPortalInfo.oRequest.Form[i];
                StringFunctions.gbRemoveXSS(ref svalue);
                stemp = moPortalInfo.oRequest.Form.Keys[i];
                oDynForm.set_Prop(stemp, svalue);
            }
            // Caching before validation means that, when a check fails, the redrawn form still
            // holds what the user typed.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", $"CurrentDynValues_{this.lElementID}", oDynForm);

            // Event raisen
            DynamicObject oEventParams = new DynamicObject();
            oEventParams.set_Prop("PortalInfo", moPortalInfo);
            oEventParams.set_Prop("Params", oDynForm);
            oEventParams.set_Prop("Element", this);
            // Handlers receive the portal info, the posted fields and this element; setting Cancel
            // stops processing and returns their Result, which is false by default.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "SupportCaseFormExcecute", "", oEventParams);
            if (oEventParams.bProp("Cancel", false))
                return oEventParams.bProp("Result", false);

            for (int i = 0; i <= oDynForm.lPropertyCount - 1; i++)
            {
                var oProp = oDynForm.get_oProperty(i);
                string sName = oProp.sName;
                // A field counts as required only when the element has a property Check_<name>
                // whose value equals the field name, e.g. Check_CaseDesc = "CaseDesc".
                if (sName == oProps.sProp($"Check_{sName}"))
                {
                    string svalue = DataTypeFunctions.gsCStr(oProp.vntValue);
                    if (string.IsNullOrWhiteSpace(svalue))
                    {
                        // The element text CheckField_<name> is used first; otherwise a translated
                        // default is built, with $1 replaced by the field's FieldDesc from the
                        // SupportCases data source definition.
                        sError = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, $"CheckField_{sName}", false);
                        if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sError))
                        {
                            sError = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo,
                                "Bitte geben Sie einen Wert für das Feld $1 an.", moPortalInfo.sLanguage);
                            string sFieldDesc = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tdWPDataSourceFields",
                                $"DataSourceName='SupportCases' AND FieldName={DataTools.gsStr2Sql(sName)}", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            sFieldDesc = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, sFieldDesc, moPortalInfo.sLanguage);
                            sError = StringFunctions.Replace(sError, "$1", sFieldDesc);
                        }
                        oClientInfo.oErrors.bAdd(sError);
                        // Returning true with a queued error stops at the first failing field
                        // without creating a case, while the cached values stay for the redraw.
                        return true;
                    }
                    else
                    {
                        // A filled-in required field may also need at least CheckLen_<name>
                        // characters; with CheckLen_CaseDesc = 10, "Printer" (7 characters) fails
                        // and $2 becomes 10.
                        int lLen = oProps.lProp($"CheckLen_{sName}", 0);
                        if (lLen > 0 && StringFunctions.Len(svalue) < lLen)
                        {
                            sError = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, $"CheckFieldLen_{sName}", false);
                            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sError))
                            {
                                sError = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo,
                                    "Bitte geben Sie im Feld $1 mindestens $2 Zeichen an.", moPortalInfo.sLanguage);
                                string sFieldDesc = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tdWPDataSourceFields",
                                    $"DataSourceName='SupportCases' AND FieldName={DataTools.gsStr2Sql(sName)}", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                sFieldDesc = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, sFieldDesc, moPortalInfo.sLanguage);
                                sError = StringFunctions.Replace(sError, "$1", sFieldDesc);
                                sError = StringFunctions.Replace(sError, "$2", lLen);
                            }
                            oClientInfo.oErrors.bAdd(sError);
                            return true;
                        }
                    }
                }
            }

            int lCaseID = 0;
            string sCaseNumber = "";
            string sUploadDocsIDs = "";

            int lSetEMailType = moProps.lProp("SetEMailType", 0);

            // Address and contact of the logged-in user are attached to the case data.
            oDynForm.set_Prop("AddressID", moPortalInfo.oLogInInfo.lAddressID);
            oDynForm.set_Prop("ContactID", moPortalInfo.oLogInInfo.lContactID);

            // Department, handling user, priority, state and the three categories come from
            // element properties and are set only when configured (non-zero or non-empty);
            // unconfigured ones leave any posted value in place.
            if (oProps.lProp("SupportDepartment", 0) != 0)
                oDynForm.set_Prop("SupportDepartment", oProps.lProp("SupportDepartment", 0));
            if (oProps.sProp("HandlingUser").bIsNotNullOrEmpty())
                oDynForm.set_Prop("HandlingUser", oProps.sProp("HandlingUser"));
            if (oProps.lProp("CasePriority", 0) != 0)
                oDynForm.set_Prop("CasePriority", oProps.lProp("CasePriority", 0));
            if (oProps.lProp("CaseState", 0) != 0)
                oDynForm.set_Prop("CaseState", oProps.lProp("CaseState", 0));

            if (oProps.sProp("Category1").bIsNotNullOrEmpty())
                oDynForm.set_Prop("Category1", oProps.sProp("Category1"));
            if (oProps.sProp("Category2").bIsNotNullOrEmpty())
                oDynForm.set_Prop("Category2", oProps.sProp("Category2"));
            if (oProps.sProp("Category3").bIsNotNullOrEmpty())
                oDynForm.set_Prop("Category3", oProps.sProp("Category3"));

            // An empty CaseDesc gets a translated default title, so the case always has a
            // description.
            if (oDynForm.sProp("CaseDesc").bIsNullOrEmpty())
                oDynForm.set_Prop("CaseDesc", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Neuer Supportfall"));

            var oCase = new SupportCase();
            // ID and number are read from the new case right after gbNew, before the form values
            // are applied through XML and saved.
            if (!oCase.gbNew(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren des Supportfalles."));
                return false;
            }
            lCaseID = oCase.oMembers.lProp("CaseID", 0);
            sCaseNumber = oCase.oMembers.sProp("CaseNumber", "");

            oCase.gbSetXml(oClientInfo, oDynForm.gsXml());
            if (!oCase.gbSave(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern des Supportfalles."));
                return false;
            }

            // The new ID is stored as the portal parameter CaseID, which SupportCaseEdit reads to
            // find its case, and a log entry referencing the case is written.
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CaseID", lCaseID);
            Toolfunctions.gbSaveLogResult(moPortalInfo, dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Supportfall angelegt"), 7600, lCaseID);

            // The follow-up steps run only after a successful save; none of their results changes
            // the return value.
            mSaveSupportCaseAttributeValues(ref oDynForm, oClientInfo, lCaseID);

            // Uploaded files are attached to the new case, and the returned ID string is passed on
            // in the after-event.
            sUploadDocsIDs = Toolfunctions.gsUploadFormularDocuments(moPortalInfo, 10, lCaseID);

            // A task is created when either a task user or a positive team ID is configured.
            if (!string.IsNullOrEmpty(oProps.sProp("CreateTaskUser")) || oProps.lProp("CreateTaskTeam", 0) > 0)
                mbCreateTask(oClientInfo, lCaseID, oProps.sProp("CreateTaskUser"), oProps.lProp("CreateTaskTeam", 0), oDynForm);

            // The info mail is sent only when a mail template is configured.
            if (oProps.lProp("MailTemplateInfo", 0) != 0)
            {
                mbSendInfoMail(oClientInfo, oCase);
            }

            string sInfoTextSuccess = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "InfoTextSuccess", false);
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sInfoTextSuccess))
                Toolfunctions.gbSetInfoText(moPortalInfo, sInfoTextSuccess);
            // A positive TargetPageID sends the user to that page after creation.
            if (oProps.lProp("TargetPageID", 0) > 0)
                moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, oProps.lProp("TargetPageID", 0));

            // The after-event receives the saved case, its form data, ID, number and uploaded
            // document IDs.
            DynamicObject oEventData = new DynamicObject();
            oEventData.set_Prop("PortalInfo", moPortalInfo);
            oEventData.set_Prop("SupportCaseData", oDynForm);
            oEventData.set_Prop("SupportCase", oCase);
            oEventData.set_Prop("CaseID", lCaseID);
            oEventData.set_Prop("CaseNumber", sCaseNumber);
            oEventData.set_Prop("DocumentIDs", sUploadDocsIDs);
            string sResult = "";
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal",
                "SupportCaseForm_SupportCaseCreated", string.Empty, oEventData, ref sResult);

            // Clearing the errors and the cached values makes the next draw start with an empty
            // form.
            moPortalInfo.oClientInfo.oErrors.bClear();
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", $"CurrentDynValues_{this.lElementID}");
            return true;
        }

        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DataSource", "SupportCases");
            return true;
        }

        /// <summary>
        /// Stores every posted field whose name starts with "Attr_" as an attribute of the case,
        /// e.g. "Attr_Region" becomes attribute "Region". The attribute type is looked up in
        /// tdAttributes; type 4 values are converted with gbCBool, and all others are stored as
        /// posted.
        /// </summary>
        private void mSaveSupportCaseAttributeValues(ref DynamicObject oDyn, ClientInfo oClientInfo, int lCaseID)
        {
            if (oDyn == null) return;
            for (int i = 0; i <= oDyn.lPropertyCount - 1; i++)
            {
                DynamicObjectProperty oProp = oDyn.get_oProperty(i);
                string sName = oProp.sName;

                if (sName.StartsWith("Attr_"))
                {
                    sName = sName.Replace("Attr_", "");
                    int lType = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes",
                        $"AttributeName={sName.gs2Sql()}", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lType == 4)
                        AttributeFields.gbSetAttributeValue(oClientInfo, 7600, lCaseID, sName, DataTypeFunctions.gbCBool(oProp.vntValue));
                    else
                        AttributeFields.gbSetAttributeValue(oClientInfo, 7600, lCaseID, sName, oProp.vntValue);
                }
            }
        }

        /// <summary>
        /// Raises a before-event, then fills a new task for the case, assigned to the configured
        /// team and/or user, dated today and linked through TaskCommand. It returns true in every
        /// case, regardless of the result of glSave.
        /// </summary>
        private bool mbCreateTask(ClientInfo oClientInfo, int lCaseID, string sTaskUser, int lTaskTeamID, DynamicObject oDynForm)
        {
            Task oTask = new Task();
            string sTaskDesc;

            DynamicObject oEventParam = new DynamicObject();
            oEventParam.set_Prop("Props", oProps);
            oEventParam.set_Prop("PortalInfo", moPortalInfo);
            oEventParam.set_Prop("ElementID", lElementID);
            oEventParam.set_Prop("DynForm", oDynForm);
            // Handlers can put FormTaskText and FormTaskDesc into oEventParam; both are read back
            // below.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortalSupportCaseForm", "CreateTask", "", oEventParam);

            oTask.gbNew(oClientInfo);
            var oTaskDyn = oTask.oMember;
            if (lTaskTeamID > 0)
                oTaskDyn.set_Prop("TaskTeam", lTaskTeamID);
            if (!string.IsNullOrEmpty(sTaskUser))
                oTaskDyn.set_Prop("UserName", sTaskUser);
            oTaskDyn.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oTaskDyn.set_Prop("TaskDate", System.DateTime.Today);
            oTaskDyn.set_Prop("TaskDueDate", System.DateTime.Today);
            oTaskDyn.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oTaskDyn.set_Prop("TaskType", 2);
            // TaskCommand links the task to the case as "SupportCases;<id>", e.g.
            // "SupportCases;512".
            oTaskDyn.set_Prop("TaskCommand", "SupportCases;" + lCaseID.ToString());
            oTaskDyn.set_Prop("TaskText", oEventParam.sProp("FormTaskText"));
            if (oEventParam.sProp("FormTaskDesc").bIsNotNullOrEmpty())
                oTaskDyn.set_Prop("TaskDesc", oEventParam.sProp("FormTaskDesc"));
            else
            {
                // Without a handler-supplied description, CreateTaskDesc or a translated default
                // is used, with $1 replaced by the case's entity description and the result cut to
                // 200 characters.
                sTaskDesc = oProps.sProp("CreateTaskDesc");
                if (sTaskDesc.bIsNullOrEmpty())
                    sTaskDesc = Dictionary.gsTranslate(oClientInfo, "Supportfall $1 bearbeiten");
                string sCaseDesc = Entities.gsGetEntityDesc(oClientInfo, "SupportCases", lCaseID, 3);
                oTaskDyn.set_Prop("TaskDesc",
                    StringFunctions.Left(StringFunctions.Replace(sTaskDesc, "$1", sCaseDesc), 200));
            }

            oTask.glSave(oClientInfo);
            return true;
        }

        /// <summary>
        /// Builds the info mail from the template set in MailTemplateInfo, fills in the case
        /// placeholders, collects recipients from the element and the template, and saves the mail
        /// through gbSaveMail, returning its result.
        /// </summary>
        private bool mbSendInfoMail(ClientInfo oClientInfo, SupportCase oCase)
        {
            FastString oHTML = new FastString();
            string sSubject = "";
            string sFromName = "";
            int lMailTemplate = oProps.lProp("MailTemplateInfo", 0);

            DynamicObject oEventData = new DynamicObject();
            oEventData.set_Prop("CaseID", oCase.oMembers.lProp("CaseID", 0));
            oEventData.set_Prop("MailTemplateInfo", lMailTemplate);

            // Handlers may replace MailTemplateInfo in oEventData; the value is read back and used
            // for everything that follows.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "SupportCaseForm_SendInfoMail", "", oEventData);

            lMailTemplate = oEventData.lProp("MailTemplateInfo", 0);

            string sError = "";
            oHTML.bAppend(MailTools.gsGetTemplateText(oClientInfo, lMailTemplate, null, ref sSubject, ref sError));

            // The body replaces $CaseNumber$, $CaseDesc$ and $SupportQuestion$; the subject
            // replaces only the first two.
            oHTML.bReplace("$CaseNumber$", oCase.oMembers.sProp("CaseNumber", ""));
            oHTML.bReplace("$CaseDesc$", oCase.oMembers.sProp("CaseDesc", ""));
            oHTML.bReplace("$SupportQuestion$", oCase.oMembers.sProp("SupportQuestion", ""));

            sSubject = sSubject.Replace("$CaseNumber$", oCase.oMembers.sProp("CaseNumber", ""));
            sSubject = sSubject.Replace("$CaseDesc$", oCase.oMembers.sProp("CaseDesc", ""));

            Collection oCcList = new Collection();
            Collection oBccList = new Collection();
            Collection oReplyToList = new Collection();

            string sToList = "";
            string sCcList = "";
            string sBccList = "";

            // The recipient list starts with the MailTemplateInfoTo property; template addresses
            // are appended with a semicolon, added only when the list is already non-empty, e.g.
            // "a" plus "b" gives "a;b".
            sToList = oProps.sProp("MailTemplateInfoTo");

            MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplate, ref oCcList, ref oBccList, ref oReplyToList);
            foreach (EMailAddress oMail in oCcList)
            {
                if (sToList.bIsNotNullOrEmpty()) sToList += ";";
                sToList += oMail.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplate, ref oCcList, ref oBccList, ref oReplyToList);
            foreach (EMailAddress oMail in oBccList)
            {
                if (sCcList.bIsNotNullOrEmpty()) sCcList += ";";
                sCcList += oMail.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplate, ref oCcList, ref oBccList, ref oReplyToList);
            foreach (EMailAddress oMail in oReplyToList)
            {
                if (sBccList.bIsNotNullOrEmpty()) sBccList += ";";
                sBccList += oMail.sAddress;
            }

            // The sender comes from the template's MailTemplateFrom column, with a fixed fallback
            // when it is empty.
            sFromName = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", 
                $"MailTemplateID={lMailTemplate}", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (sFromName.bIsNullOrEmpty())
                sFromName = "info@supportdesk.example";

            string sMailText = oHTML.sString;
            int lEMailID = 0;
            int lAddressID = 0;
            // The saved-mail result is returned, but bExecuteCmd does not check it.
            bool bResult = MailTools.gbSaveMail(oClientInfo, ref lEMailID, ref lAddressID, sFromName, sToList, sBccList, sBccList, sSubject,
                sMailText, 0, true);
            return bResult;
        }
    }
}
