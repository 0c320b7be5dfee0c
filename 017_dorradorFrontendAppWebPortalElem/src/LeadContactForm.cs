/*
 * Renders a post-back form that wraps its child elements and, when submitted, records a sales
 * contact against a lead. bExecuteCmd copies the posted fields into the session cache under a key
 * suffixed with this element's id before it validates anything. bDraw reads that per-element entry
 * and republishes it under the shared "CurrentDynValues" key before drawing the child elements, so
 * after a failed submit the entered values are still available. On success the command creates the
 * contact, updates the lead's due and last-contact dates, can create a task and save an info mail,
 * and then clears the cached entry. Both entry points call bReadProps first and fail when it
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Threading.Tasks;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Email;
using dorrador.TalsaLor.CRM.Sales;
using dorrador.TalsaLor.CRM.Marketing;
using dorrador.TalsaLor.Base.MailTools;
using static System.Collections.Specialized.BitVector32;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using ElementAttributes = dorrador.FrontendApp.WebPortal.Base.ElementAttributes;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    [ElementAttributes(
        sCateg     = "CRM",
        sName      = "LeadContactForm",
        sDescTS    = "@LeadContactForm",
        lLabelID   = 20105,
        lSortOrder = 5
    )]
    public class LeadContactForm : WPElement
    {
        /// <summary>
        /// Emits a div holding a form that posts back to the current page, with the child elements,
        /// a submit button and a hidden field carrying this element's id. It returns false only
        /// when the properties cannot be read.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;
            string         sClass, sClassButton,sURL,sText;

            // A format-extension property takes precedence, and the plain Class property is used
            // only when the extension one is empty. The button class below follows the same rule.
            sClass = oProps.get_sProp("WPFormatExt","");
            if (sClass.bIsNullOrEmpty())
                sClass = oProps.get_sProp("Class", "");
            sClassButton = oProps.get_sProp("WPFormatButtonExt", "");
            if (sClassButton.bIsNullOrEmpty())
                sClassButton = oProps.get_sProp("ClassButton", "");
            // Holds the fields saved by bExecuteCmd for this element id. It is null when nothing
            // has been saved, or once a successful submit has cleared the entry.
            DynamicObject oDynProps = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString());
            // Republished under a key without the element id, so the value here is whichever form
            // was drawn last in the session. CurrentRecord is reset as well, so the child elements
            // see no record.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDynProps);

            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord",null);

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
           
            // The form posts to the current page, and the SSL property (default false) is passed
            // to the link builder.
            sURL = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL", false));
            osHTML.bAppend("<form id=\"frm"+@sElementName+ "\"  method=\"post\" action=\"" + sURL + "\">");

            bDrawChildElements(osHTML);

            // The button caption comes from the element text CmdSend, falling back to the
            // translated default when that text is empty.
            sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend",false);
            if (sText.bIsNullOrEmpty())
                sText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);

            osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
            if (sClassButton.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClassButton + "\"");
            osHTML.bAppend(">");

            // The posted command value is this element's id.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
            
            osHTML.bAppend("</form>");

            osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
            return true;
        }

        /// <summary>
        /// Each failed check adds one translated error and returns false, leaving the cached form
        /// values in place for the next draw. On success the errors are cleared and the cached
        /// values are removed.
        /// </summary>
        public override bool bExecuteCmd()
        {
            ClientInfo oClientInfo      = moPortalInfo.oClientInfo;

            if (!bReadProps())
                return false;

            // A LeadID of 0 means the parameter is missing. Nothing is written in that case.
            int    lLeadID              = Toolfunctions.glGetWebPortalParam(moPortalInfo, "LeadID");
            int    lAddressID;

            if (lLeadID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Lead-ID wurde nicht gefunden"));
                return false;
            }
            
            // The contact is recorded against the lead's address from tdLeads, not against the
            // logged-in user's address.
            lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdLeads", "LeadID=" + lLeadID.ToString());
            if (lAddressID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Adress-ID wurde nicht gefunden"));
                return false;
            }
            DynamicObject   oDyn        = new DynamicObject();
            int             lC;

            // Copies every posted field except the last one, because the bound is Count-2. For
            // example, with 5 posted fields, indices 0 to 3 are copied. In bDraw's markup the
            // hidden txtWebPortalCmd input is the last named field.
            for (lC = 0; lC <= moPortalInfo.oRequest.Form.Count-2; lC++)
            {
                oDyn.set_Prop(moPortalInfo.oRequest.Form.Keys[lC], moPortalInfo.oRequest.Form[lC]);
            }

            // Saved before validation, so a rejected submit can be redrawn with the values the
            // user entered.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString(), oDyn);

            int             lContactType;
            string          sContactType;
            int             lTopic;
            string          sTopic;
            int             lResult;
            string          sResult;
            string          sAddress;
            string          sAddressPartner;
            int             lSalesContactID;
            string          sPrefix;
            DateTime        dtDate;
            DateTime        dtNextContactDate;
            DateTime        dtLastContactDate;
            string          sDesc;

            // A description is required, and the check happens before any lookup.
            if (oDyn.get_sProp("ContactDescText", "").bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Bemerkung an."));
                return false;
            }
            // Resolves the posted ContactType, or the DefaultContactType property when nothing is
            // posted. A value that converts to a nonzero number must exist as a TypeID. Otherwise
            // the value is looked up as a TypeDesc. For example, "12" with no TypeID 12 falls
            // through to a TypeDesc='12' lookup, and if that also gives 0 the submit is rejected.
            sContactType        = oDyn.get_sProp("ContactType");
            if (sContactType.bIsNullOrEmpty()) sContactType = moProps.get_sProp("DefaultContactType", "");
            lContactType        = DataTypeFunctions.glCInt(sContactType);
            if (lContactType != 0)
                lContactType    = DataMethods.glGetDBValue(oClientInfo, "TypeID", "tdSalesContactTypes", "TypeID=" + lContactType.ToString());
            if (lContactType == 0)
                lContactType    = DataMethods.glGetDBValue(oClientInfo, "TypeID", "tdSalesContactTypes", "TypeDesc=" + DataTools.gsStr2Sql(sContactType));

            if (lContactType == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Kontaktart an."));
                return false;
            }
            // Same resolution as the contact type, against tdSalesContactTopics using TopicID and
            // then TopicDesc.
            sTopic              = oDyn.get_sProp("ContactTopic");
            if (sTopic.bIsNullOrEmpty()) sTopic = moProps.get_sProp("DefaultContactTopic", "");
            lTopic              = DataTypeFunctions.glCInt(sTopic);
            if (lTopic != 0)
                lTopic          = DataMethods.glGetDBValue(oClientInfo, "TopicID", "tdSalesContactTopics", "TopicID=" + lTopic.ToString());
            if (lTopic == 0)
                lTopic          = DataMethods.glGetDBValue(oClientInfo, "TopicID", "tdSalesContactTopics", "TopicDesc=" + DataTools.gsStr2Sql(sTopic));
            if (lTopic == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Kontaktthema an."));
                return false;
            }
            // Same resolution again, against tdSalesContactResults using ResultID and then
            // ResultDesc.
            sResult             = oDyn.get_sProp("ContactResult");
            if (sResult.bIsNullOrEmpty()) sResult = moProps.get_sProp("DefaultContactResult", "");
            lResult             = DataTypeFunctions.glCInt(sResult);
            if (lResult != 0)
                lResult         = DataMethods.glGetDBValue(oClientInfo, "ResultID", "tdSalesContactResults", "ResultID=" + lResult.ToString());
            if (lResult == 0)
                lResult         = DataMethods.glGetDBValue(oClientInfo, "ResultID", "tdSalesContactResults", "ResultDesc=" + DataTools.gsStr2Sql(sResult));
            if (lResult == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Kontaktergebnis an."));
                return false;
            }

            // sAddress is the logged-in user's address matchcode and sAddressPartner is the
            // lead's. The type is then re-read as its description, whatever form it was entered
            // in.
            sAddress            = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdAddresses", "AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString());
            sAddressPartner     = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdAddresses", "AddressID=" + lAddressID.ToString());
            sContactType        = DataMethods.gsGetDBValue(oClientInfo, "TypeDesc", "tdSalesContactTypes", "TypeID=" + lContactType.ToString());

            sPrefix             = StringFunctions.Left(moProps.get_sProp("DescPrefix",""), 20);
            if (sPrefix.bIsNotNullOrEmpty()) sPrefix += " ";
            // Summary text built from fixed-width pieces: prefix 20 plus a space, type 15, user
            // address 25, "./", lead address 35, and ".". The longest possible result is 100
            // characters, for example "Web Phone ACME./Lead Ltd.".
            sDesc               = sPrefix + StringFunctions.Left(sContactType, 15) + " " + StringFunctions.Left(sAddress, 25) + "./" + StringFunctions.Left(sAddressPartner, 35) + ".";
            dtDate              = oDyn.get_dtProp("ContactDate");

            // A missing or invalid ContactDate falls back to today.
            if (!DataTypeFunctions.gbDate(dtDate))
                dtDate = DateTime.Today;
            

            // The returned id is used as the key for every later update, for the task link and as
            // the condition for the mail.
            lSalesContactID     = Activities.glCreateSalesContact(oClientInfo, lAddressID, lContactType, lTopic, sDesc, lResult, dtDate, 0);
            
            // The required description is written as a memo after creation. ContactPartnerDesc and
            // the creation stamp (current time and user) are written next.
            DataMethods2.gbUpdateMemo(oClientInfo, "tdSalesContacts", "ContactDescText", oDyn.get_sProp("ContactDescText", ""), "ContactID=" + lSalesContactID.ToString());

            DataMethods2.glDBUpdate(oClientInfo, "tdSalesContacts", "ContactPartnerDesc=" + sAddress.gs2Sql(50)
                                                                                + ",CreationDate=" + DateTime.Now.gs2Sql(true)
                                                                                + ",CreationUser=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), 
                                                                                "ContactID=" + lSalesContactID.ToString());

            // The lead's stored LastContactDate is only moved forward. A contact dated before it
            // changes only NextDueDate and the change stamp.
            dtLastContactDate   = DataMethods.gdtGetDBValue(oClientInfo, "LastContactDate", "tdLeads", "LeadID=" + lLeadID.ToString());
            dtNextContactDate   = oDyn.get_dtProp("NextContactDate");

            // Without a valid NextContactDate, the next due date defaults to three days from
            // today.
            if (!DataTypeFunctions.gbDate(dtNextContactDate))
                dtNextContactDate   = DateTime.Today.AddDays(3);

            string  sSQL        = "NextDueDate=" + DataTools.gsDate2Sql(dtNextContactDate);

            if (dtLastContactDate < dtDate) 
                sSQL            += ",LastContactDate=" + DataTools.gsDate2Sql(dtDate);
            sSQL                += ",ChangeDate=" + DataTools.gsDateTime2Sql(DateTime.Now);
            sSQL                += ",ChangeUser=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);

            DataMethods2.glDBUpdate(oClientInfo, "tdLeads", sSQL, "LeadID=" + lLeadID.ToString());

            // A task is created when either a task user or a team id greater than 0 is configured.
            // Its result does not affect the return value.
            if (!string.IsNullOrEmpty(oProps.get_sProp("CreateTaskUser","")) || oProps.get_lProp("CreateTaskTeam") > 0)
                mbCreateTask(oClientInfo, lSalesContactID, oProps.get_sProp("CreateTaskUser", ""), oProps.get_lProp("CreateTaskTeam"), oProps, oDyn, sDesc);

            // The info mail is saved only when a contact id was returned and a mail template is
            // configured.
            if (lSalesContactID != 0 && oProps.get_lProp("MailTemplateInfo") != 0)
                mbSendInfoMail(oClientInfo, oDyn, sDesc);

            string sMsg = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "InfoText", false);
            if (sMsg.bIsNotNullOrEmpty())
                Toolfunctions.gbSetInfoText(moPortalInfo, sMsg);

            // Errors are cleared and the cached values are removed, so the next bDraw finds no
            // saved values for this element.
            moPortalInfo.oClientInfo.oErrors.bClear();
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString());
            
            return true;
        }

        /// <summary>
        /// A newly inserted element gets DataSource set to SalesContacts.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "DataSource", "SalesContacts");
            return true;
        }

        /// <summary>
        /// Builds a task that refers back to the contact through TaskCommand
        /// "SalesContacts;&lt;id&gt;". The user and team are set only when they are given. The task
        /// and due dates are today, and the description is cut to 200 characters. The method
        /// returns true in every case.
        /// </summary>
        private bool mbCreateTask(ClientInfo oClientInfo, int lSalesContactID, string sTaskUser, int lTaskTeamID, DynamicObject oProps, DynamicObject oDynForm, string sTaskDesc)
        {
            dorrador.TalsaLor.Base.General.Task oTask = new dorrador.TalsaLor.Base.General.Task();
            oTask.gbNew(oClientInfo);
            DynamicObject oMember = oTask.oMember;

            if (!string.IsNullOrEmpty(sTaskUser))
                oMember.set_Prop("UserName", sTaskUser);
            if (lTaskTeamID > 0)
                oMember.set_Prop("TaskTeam", lTaskTeamID);

            oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("TaskDate", DateTime.Today);
            oMember.set_Prop("TaskDueDate", DateTime.Today);
            oMember.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oMember.set_Prop("TaskType", 2);
            oMember.set_Prop("TaskCommand", "SalesContacts;" + lSalesContactID.ToString());
            oMember.set_Prop("TaskDesc", StringFunctions.Left(sTaskDesc, 200));
            oTask.glSave(oClientInfo, false, false);
            return true;
        }

        /// <summary>
        /// Saves a mail whose body is the template text followed by one HTML-encoded "name: value"
        /// line per cached form field. The subject is the contact summary. Recipients are the
        /// MailTemplateInfo property plus the template's To addresses, and the template's CC and
        /// BCC lists. The sender comes from the template row, with a fixed fallback. It returns the
        /// result of gbSaveMail.
        /// </summary>
        private bool mbSendInfoMail(ClientInfo oClientInfo, DynamicObject oDyn, string sDesc)
        {
            FastString sbMsg= new FastString();
            string sSubject = "";
            string sFrom = "";
            string sHTMLFile = "";
            int lC;

            sbMsg.bAppend(MailTools.gsGetTemplateText(oClientInfo, oProps.get_lProp("MailTemplateInfo"), null, ref sSubject, ref sHTMLFile));
            // The subject supplied by the template through the ref argument is replaced by the
            // contact summary.
            sSubject = sDesc;

            sbMsg.bAppend("<br><br>");
            for (lC = 0; lC < oDyn.lPropertyCount; lC++)
            {
                DynamicObjectProperty oP = oDyn.get_oProperty(lC);
                // Names and values are HTML-encoded so that posted text cannot form markup in the
                // mail body.
                sbMsg.bAppend(HttpUtility.HtmlEncode(oP.sName) + ": " + HttpUtility.HtmlEncode(DataTypeFunctions.gsCStr(oP.vntValue)) + "<br>");
            }
            sbMsg.bAppend("<br><br>");

            Collection colTo = new Collection();
            Collection colBCC = new Collection();
            Collection colCC = new Collection();

            string sEMailTxtTO = "";
            string sEMailTxtCC = "";
            string sEMailTxtBCC = "";

            // The configured To value comes first, and the template addresses are appended with
            // ";". For example, "A" plus template addresses B and C gives "A;B;C".
            sEMailTxtTO = oProps.get_sProp("MailTemplateInfoTo");
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo"), ref colTo, ref colCC, ref colBCC);
            foreach (EMailAddress oA in colTo)
            {
                if (sEMailTxtTO.bIsNotNullOrEmpty()) sEMailTxtTO += ";";
                sEMailTxtTO += oA.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo"), ref colTo, ref colCC, ref colBCC);
            foreach (EMailAddress oA in colCC)
            {
                if (sEMailTxtCC.bIsNotNullOrEmpty()) sEMailTxtCC += ";";
                sEMailTxtCC += oA.sAddress;
            }
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo"), ref colTo, ref colCC, ref colBCC);
            foreach (EMailAddress oA in colBCC)
            {
                if (sEMailTxtBCC.bIsNotNullOrEmpty()) sEMailTxtBCC += ";";
                sEMailTxtBCC += oA.sAddress;
            }

            // The sender is read from the template's MailTemplateFrom column.
            sFrom = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + oProps.get_lProp("MailTemplateInfo"));
            if (sFrom.bIsNullOrEmpty()) sFrom = "info@mailhost.example";

            int lTimeToSend = 0, lGeneratedMail = 0;
            bool bSent= MailTools.gbSaveMail(oClientInfo, ref lTimeToSend, ref lGeneratedMail, sFrom, sEMailTxtTO, sEMailTxtCC, sEMailTxtBCC, sSubject, sbMsg.sString, 0, true);
	        return bSent;
        }
    }
}
