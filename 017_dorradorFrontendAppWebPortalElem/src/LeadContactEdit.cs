/*
 * Renders and processes a web portal form that edits an existing sales contact. bDraw writes a
 * post form around the child elements, with a submit button and a hidden txtWebPortalCmd field
 * holding the element ID. bExecuteCmd takes the posted fields, compares them with the
 * tdSalesContacts row named by the SalesContactID portal parameter and writes the changed columns.
 * The two methods share posted values through the session key CurrentDynValues_ plus the element
 * ID. Two private helpers create a task for a contact and save an info mail listing form values.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Base.MailTools;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class LeadContactEdit : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) return false;

            string sClass;
            string sClassButton;

            DynamicObject oProps = base.oProps;
            // The extended format property wins, and the plain Class is used only when it is
            // empty; the button class follows the same rule.
            sClass = oProps.get_sProp("WPFormatExt", "");
            if (Extensions.bIsNullOrEmpty(sClass)) sClass = oProps.get_sProp("Class", "");

            sClassButton = oProps.get_sProp("WPFormatButtonExt", "");
            if (Extensions.bIsNullOrEmpty(sClassButton)) sClassButton = oProps.get_sProp("ClassButton", "");

            // Posted values are kept under a per-element key. Copying them to the shared
            // CurrentDynValues key and resetting CurrentRecord before bDrawChildElements runs
            // means the child drawing sees this element's values and no record. After a successful
            // bExecuteCmd the per-element entry has been cleared, so null is published.
            DynamicObject oDyn = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + base.lElementID.ToString(), null);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDyn);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (Extensions.bIsNotNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            // The form posts back to the current page, and the SSL property, false by default, is
            // passed on to the link builder.
            string sFormLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL", false));
            osHTML.bAppend("<form id=\"frm" + sElementName + "\"  method=\"post\" action=\"" + sFormLink + "\">");


            bDrawChildElements(osHTML);

            // The caption comes from the element text CmdSend, otherwise from the translated
            // default.
            string sSend = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend");
            if (Extensions.bIsNullOrEmpty(sSend)) sSend = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);

            osHTML.bAppend("<input type=\"submit\" value=\"" + sSend + "\"");
            if (Extensions.bIsNotNullOrEmpty(sClassButton)) osHTML.bAppend(" class=\"" + sClassButton + "\"");
            osHTML.bAppend(">");

            // This field is written last, so it is the last posted field, and the copy loop in
            // bExecuteCmd leaves it out.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
            osHTML.bAppend("</form>");


            osHTML.bAppend("</div>" + StringFunctions.vbCrLf());

            return true;
        }

        public override bool bExecuteCmd()
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            if (!bReadProps()) return false;

            string sInfo;

            // A value of 0 means no contact is selected: the method sets the info text, records an
            // error and stops before it reads the form.
            int lContactID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "SalesContactID");

            if (lContactID == 0)
            {
                sInfo = Dictionary.gsTranslate(oClientInfo, "Die Contact-ID wurde nicht gefunden");
                Toolfunctions.gbSetInfoText(moPortalInfo, sInfo);
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo,
                                          "Die Contact-ID wurde nicht gefunden"));
                return false;
            }

            DynamicObject oDyn;

            oDyn = new DynamicObject();

            // The loop runs to Count - 2, so the last posted field is skipped; in the form from
            // bDraw that is the hidden txtWebPortalCmd, and the nameless submit button is not
            // posted at all.
            for (int i = 0; i <= moPortalInfo.oRequest.Form.Count - 2; i++)
            {
                oDyn.set_Prop(moPortalInfo.oRequest.Form.Keys[i], (string)moPortalInfo.oRequest.Form[i]);
            }

            // The posted values are saved under this element's key before the update, and the key
            // is cleared at the end once the update has run.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + base.lElementID.ToString(), oDyn);

            string sUpdate = string.Empty;

            // Compares oDyn with the contact's current row, using ContactID as the key column, and
            // fills sUpdate by reference; an empty result means there is no column to write.
            DynamicObjectTools.gbBuildUpdateExpression(moPortalInfo.oClientInfo, oDyn, DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdSalesContacts", "ContactID=" + lContactID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient), "ContactID", ref sUpdate);

            if (!string.IsNullOrEmpty(sUpdate)) DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSalesContacts", sUpdate, "ContactID=" + lContactID.ToString());

            sInfo = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "InfoText");

            if (Extensions.bIsNotNullOrEmpty(sInfo)) Toolfunctions.gbSetInfoText(moPortalInfo, sInfo);

            // Clears the error messages collected earlier in the request before the element
            // reports success.
            moPortalInfo.oClientInfo.oErrors.bClear();

            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentDynValues_" + base.lElementID.ToString());

            return true;
        }

        /// <summary>
        /// Creates a task for the sales contact. The user is set only when given and the team only
        /// when above 0, the creator is the current session user, and both task and due date are
        /// today. TaskCommand links to the contact; for example, contact 42 gives SalesContacts;42.
        /// The description keeps its first 200 characters.
        /// </summary>
        private bool mbCreateTask(ClientInfo oClientInfo, int lSalesContactID, string sTaskUser, int lTaskTeamID, DynamicObject oProps, DynamicObject oDynForm,
                                           string sTaskDesc)
        {

            Task task;
            task = new Task();
            task.gbNew(oClientInfo);
            DynamicObject oData;
            oData = task.oMember;

            if (!string.IsNullOrEmpty(sTaskUser)) oData.set_Prop("UserName", sTaskUser);
            if (lTaskTeamID > 0) oData.set_Prop("TaskTeam", lTaskTeamID);

            oData.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oData.set_Prop("TaskDate", DateTime.Today);
            oData.set_Prop("TaskDueDate", DateTime.Today);
            oData.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oData.set_Prop("TaskType", 2);
            oData.set_Prop("TaskCommand", "SalesContacts;" + lSalesContactID.ToString());


            oData.set_Prop("TaskDesc", StringFunctions.Left(sTaskDesc, 200));

            task.glSave(oClientInfo, false);
            return true;
        }

        /// <summary>
        /// Saves an info mail based on the MailTemplateInfo template: the template body followed by
        /// one Name: value line per property of oDyn. The template's subject is replaced by sDesc,
        /// and the method returns what gbSaveMail returns.
        /// </summary>
        private bool mbSendInfoMail(ClientInfo oClientInfo, DynamicObject oDyn, string sDesc)
        {
            FastString osHTML;
            osHTML = new FastString();
            string sSubject = "";
            string sMailTo = "";
            string sMailFrom = "";
            string sCC = "";
            string sMailBCC = "";

            osHTML.bAppend(MailTools.gsGetTemplateText(oClientInfo, base.oProps.get_lProp("MailTemplateInfo"), null, ref sSubject, ref sMailTo));

            sSubject = sDesc;

            osHTML.bAppend("<br><br>");

            for (int i = 0, loopTo = oDyn.lPropertyCount - 1; i <= loopTo; i++)
            {
                DynamicObjectProperty oProp = oDyn.get_oProperty(i);
                osHTML.bAppend(oProp.sName + ": " + DataTypeFunctions.gsCStr(oProp.vntValue) + "<br>");
            }

            osHTML.bAppend("<br><br>");

            Collection colTo = new Collection();
            Collection colCC = new Collection();
            Collection colBCC = new Collection();

            // The To list starts from the MailTemplateInfoTo property, and the template's To
            // addresses are appended with ; separators, so property A plus template address B
            // gives A;B. CC and BCC are joined the same way but start empty.
            sMailTo = base.oProps.get_sProp("MailTemplateInfoTo", "");
            MailTools.gbGetTemplateAdresses(oClientInfo, base.oProps.get_lProp("MailTemplateInfo"), ref colTo, ref colCC, ref colBCC);

            foreach (EMailAddress mail in colTo)
            {
                if (Extensions.bIsNotNullOrEmpty(sMailTo)) sMailTo += ";";
                sMailTo += mail.sAddress;
            }

            MailTools.gbGetTemplateAdresses(oClientInfo, base.oProps.get_lProp("MailTemplateInfo"), ref colTo, ref colCC, ref colBCC);

            foreach (EMailAddress mail in colCC)
            {
                if (Extensions.bIsNotNullOrEmpty(sCC)) sCC += ";";
                sCC += mail.sAddress;
            }

            MailTools.gbGetTemplateAdresses(oClientInfo, base.oProps.get_lProp("MailTemplateInfo"), ref colTo, ref colCC, ref colBCC);

            foreach (EMailAddress mail in colBCC)
            {
                if (Extensions.bIsNotNullOrEmpty(sMailBCC)) sMailBCC += ";";
                sMailBCC += mail.sAddress;
            }

            // The sender comes from the template's MailTemplateFrom column, with a fixed portal
            // address when that column is empty.
            sMailFrom = DataMethods.gsGetDBValue(oClientInfo,"MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + base.oProps.get_lProp("MailTemplateInfo").ToString(), "", wfEnumDataSources.wfDataSourceClient);
            if (Extensions.bIsNullOrEmpty(sMailFrom)) sMailFrom = "info@webportal.example";

            int lInvoiceProcessID;
            int lReceiverID;
            lInvoiceProcessID = 0;
            lReceiverID = 0;
            var sender = MailTools.gbSaveMail(oClientInfo, ref lInvoiceProcessID, ref lReceiverID, sMailFrom, sMailTo, sCC, sMailBCC, sSubject, osHTML.sString, 0, true);
            return sender;
        }




        /// <summary>
        /// Überschreibt das Einfügen des Elements, ist für Zusatzeigenschaften gedacht
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {

            // New elements of this type get SalesContacts as their DataSource property.
            EditTools.gbSetElementPropertyValue(oClientInfo, base.lElementID, "DataSource", "SalesContacts");
            return true;
        }


    }

}
