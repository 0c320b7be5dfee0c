/*
 * Static helpers for support cases. They fill mail templates from case data, rewrite case-rating
 * links, and send a template mail that is then recorded as a case position. They also read
 * category icons and descriptions, find mail texts, start and stop running time entries in
 * tdHiringTimes, and copy case data into sales and purchase orders. A template mail goes from
 * gbSendTemplateEMail through MailTools for the template text, then gbReplacePlaceholders, which
 * uses msFilterDocs and gsGetEMailText, and ends in gsReplaceCaseRatingLinks and
 * gsGetLinkByLinkInfoString. Each order helper first reads its switch from
 * tdSupportCaseGeneralProperties and returns true without changes when the switch is off.
 * Otherwise it changes the order object it was given in memory. Apart from the database, the only
 * state they share is the client values and session cache reached through ClientInfo.
 */
using dorrador.TalsaLor.Base.MailTools;
using dorrador.TalsaLor.CRM.Main;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Text;

namespace dorrador.TalsaLor.CRM.Main
{
    /// <summary>
    /// A stateless class whose members are all static. Every method gets the connection, current
    /// user, language and database from the ClientInfo passed in, so calls for different clients do
    /// not affect each other through this class.
    /// </summary>
    public class SupportCaseTools
    {
        #region public static bool gbReplacePlaceholders
        /// <summary>
        /// Text-only overload. It passes an empty subject, so the subject branch of the main
        /// overload is skipped and only sText is changed through ref.
        /// </summary>
        public static bool gbReplacePlaceholders(ClientInfo oClientInfo, ref string sText, Int32 lCaseID)
        {
            // An empty subject makes the check inside the loop skip all subject lookups and
            // replacements.
            string sSubject = string.Empty;
            return gbReplacePlaceholders(oClientInfo, ref sText, ref sSubject, lCaseID);
        }
        #endregion

        #region public static bool gbReplacePlaceholders(ClientInfo oClientInfo, ref string sText, ref string sSubject, int lCaseID)
        /// <summary>
        /// Reads every row of tsPlaceholdersSupport and makes two passes over them. Pass 0 looks
        /// for $PlaceholderName$ and pass 1 for $PlaceholderField$. Type 1 rows insert the column
        /// PlaceholderField of table PlaceholderTable for this case. Type 2 rows insert computed
        /// values chosen by name. Every return statement in the method returns true, so failed
        /// lookups are not reported through the result.
        /// </summary>
        public static bool gbReplacePlaceholders(ClientInfo oClientInfo, ref string sText, ref string sSubject, Int32 lCaseID)
        {
            // Nothing to replace when both strings are empty. If only one of them is empty,
            // processing goes on.
            if (String.IsNullOrEmpty(sText) && String.IsNullOrEmpty(sSubject))
            {
                return true;
            }

            // The columns are read by position below: 0 name, 1 description, 2 field, 3 table, 4
            // type. Changing the column order in this list changes what every get_Item index
            // means.
            FastRecordset oRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "PlaceholderName,PlaceholderDesc,PlaceholderField,PlaceholderTable,PlaceholderType", "tsPlaceholdersSupport");

            // With no placeholder rows the method returns before gsReplaceCaseRatingLinks runs, so
            // rating-link markers stay as they are in this case.
            if (oRecordset.EOF)
            {
                return true;
            }

            string sPlaceholder = null;
            string sValue = null;
            // Every type 1 lookup uses this filter, so each placeholder table is queried by a
            // CaseID column holding the case number.
            string sWhere = "CaseID=" + lCaseID.ToString();

            // Two passes let a template use either form. For a row with name N and field F, pass 0
            // replaces $N$ and pass 1 replaces $F$, and both get the same value.
            for (int lSearch = 0; lSearch <= 1; lSearch++)
            {

                // Rewinds the recordset so that pass 1 sees all rows again after pass 0 reached
                // EOF.
                oRecordset.MoveFirst();
                while (!oRecordset.EOF)
                {
                    // Pass 0 builds the token from column 0 (name), pass 1 from column 2 (field).
                    if (lSearch == 0)
                        sPlaceholder = "$" + oRecordset.get_Item(0).sValue + "$";
                    else
                        sPlaceholder = "$" + oRecordset.get_Item(2).sValue + "$";

                    // Type 1 means the value comes straight from a database column. Rows with
                    // other type values than 1 or 2 are skipped.
                    if (oRecordset.get_Item(4).lValue == 1)
                    {
                        // InStr gives a 1-based position, so a result greater than 0 means the
                        // token occurs in the text. The lookup runs only when it does.
                        if (StringFunctions.InStr(1, sText, sPlaceholder, true) > 0)
                        {
                            // Reads column PlaceholderField from table PlaceholderTable, filtered
                            // by CaseID, from the client data source.
                            sValue = DataMethods.gsGetDBValue(oClientInfo, oRecordset.get_Item(2).sValue,
                                                               oRecordset.get_Item(3).sValue,
                                                               sWhere, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // The value is HTML-encoded before the line breaks are turned into
                            // <br> below. The inserted tags are therefore not escaped, while
                            // markup that came from the database is.
                            sValue = StringFunctions.gsEncodeStringHTML(sValue);

                            // UCase makes the cases match however the token is written in the
                            // placeholder table. Each case replaces CR LF first, then a lone CR,
                            // then a lone LF. With that order "a\r\nb" becomes "a<br>b" and not
                            // "a<br><br>b".
                            switch (StringFunctions.UCase(sPlaceholder))    //spezielle Behandlung der Placeholder, die auch in Mails verwendet werden in denen die verwende Crt-Lf korrekt ausgegeben werden soll
                            {
                                // Only the question text also goes through msFilterDocs, before
                                // the line breaks are converted.
                                case "$SUPPORTQUESTION$":
                                    sValue = msFilterDocs(oClientInfo, sValue, lCaseID);
                                    sValue = sValue.Replace(StringFunctions.vbCrLf(), "<br>");
                                    sValue = sValue.Replace('\r'.ToString(), "<br>");
                                    sValue = sValue.Replace('\n'.ToString(), "<br>");
                                    break;
                                case "$SUPPORTREPLY$":
                                    sValue = sValue.Replace(StringFunctions.vbCrLf(), "<br>");
                                    sValue = sValue.Replace('\r'.ToString(), "<br>");
                                    sValue = sValue.Replace('\n'.ToString(), "<br>");
                                    break;
                                case "$SUPPORTREPLYEXTERNAL$":
                                    sValue = sValue.Replace(StringFunctions.vbCrLf(), "<br>");
                                    sValue = sValue.Replace('\r'.ToString(), "<br>");
                                    sValue = sValue.Replace('\n'.ToString(), "<br>");
                                    break;
                                default:
                                    break;
                            }

                            // Replaces every occurrence of the token in the body with the prepared
                            // value.
                            sText = StringFunctions.Replace(sText, sPlaceholder, sValue, true);
                        }

                        // The subject is handled only if the caller passed one. The text-only
                        // overload never does.
                        if (!string.IsNullOrEmpty(sSubject))
                        {
                            if (StringFunctions.InStr(1, sSubject, sPlaceholder, true) > 0)
                            {
                                // The subject gets the raw database value, with no HTML encoding
                                // and no <br> conversion, unlike the body above.
                                sValue = DataMethods.gsGetDBValue(oClientInfo, oRecordset.get_Item(2).sValue,
                                                                   oRecordset.get_Item(3).sValue,
                                                                   sWhere, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                // Replaces every occurrence of the token in the subject.
                                sSubject = StringFunctions.Replace(sSubject, sPlaceholder, sValue, true);
                            }
                        }
                    }
                    else if (oRecordset.get_Item(4).lValue == 2)
                    {
                        // Type 2 values are only put into the body, never into the subject.
                        if (StringFunctions.InStr(1, sText, sPlaceholder, true) > 0)
                        {
                            // The switch uses column 0 (name) in both passes. In pass 1, a token
                            // built from the field column therefore still gets the value chosen by
                            // the row's name. The name match is exact and case-sensitive.
                            switch (oRecordset.get_Item(0).sValue)
                            {
                                case "SysUserFirstName":
                                    {
                                        // Reads the current user's UserName1 from tsUsers in the
                                        // system data source, looked up by the user's initials
                                        // quoted through gsStr2Sql.
                                        sValue = DataMethods.gsGetDBValue(oClientInfo, "UserName1", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), string.Empty, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                                        sText = StringFunctions.Replace(sText, sPlaceholder, sValue, true);
                                        break;
                                    }
                                case "SysUserLastName":
                                    {
                                        // Same lookup as above, but it reads UserName2.
                                        sValue = DataMethods.gsGetDBValue(oClientInfo, "UserName2", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), string.Empty, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                                        sText = StringFunctions.Replace(sText, sPlaceholder, sValue, true);
                                        break;
                                    }
                                case "SupportLastEMail":
                                    // Newest mail of the case with line-break conversion turned
                                    // on, then document markers are adjusted by msFilterDocs.
                                    sValue = gsGetLastEMailText(oClientInfo, lCaseID, true);
                                    sValue = msFilterDocs(oClientInfo, sValue, lCaseID);
                                    sText = StringFunctions.Replace(sText, sPlaceholder, sValue, true);
                                    break;
                                case "FirstInboundSupportMail":
                                    // Oldest matching mail of the case, handled the same way as
                                    // the last mail.
                                    sValue = gsGetFirstInboundMailText(oClientInfo, lCaseID, true);
                                    sValue = msFilterDocs(oClientInfo, sValue, lCaseID);
                                    sText = StringFunctions.Replace(sText, sPlaceholder, sValue, true);
                                    break;
                                case "SupportCurrentEMail":
                                    // The key names a client value that other code can set to
                                    // choose which mail to insert.
                                    string sKey = "CurrentSupportMailID";
                                    int lMailID = ClientValues.glGetClientValue(oClientInfo, sKey);
                                    // The value is read once and cleared right away. A later
                                    // replacement, including pass 1 of this call, sees 0 and falls
                                    // back to the last mail.
                                    ClientValues.gbClearClientValue(oClientInfo, sKey);
                                    // 0 means no mail was chosen, so the newest mail of the case
                                    // is used instead.
                                    if (lMailID != 0)
                                    {
                                        sValue = gsGetEMailText(oClientInfo, lMailID, lCaseID, true);
                                    }
                                    else
                                    {
                                        sValue = gsGetLastEMailText(oClientInfo, lCaseID, true);
                                    }
                                    sValue = msFilterDocs(oClientInfo, sValue, lCaseID);
                                    sText = StringFunctions.Replace(sText, sPlaceholder, sValue, true);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // Moves to the next placeholder row. At EOF the current pass ends and the
                    // outer for loop starts the next one.
                    oRecordset.MoveNext();
                }
            }

            // Closed only after both passes, because pass 1 rewinds the same recordset.
            oRecordset.Close();

            // Runs after all placeholders are replaced, so rating markers that placeholder values
            // brought in are handled too. The result is ignored because sText is updated through
            // ref.
            gsReplaceCaseRatingLinks(oClientInfo, ref sText, lCaseID);
            return true;
        }
        #endregion

        /// <summary>
        /// Finds each attribute wf_case_rating_link_infos="portal;page;rating" and turns its value
        /// into a real portal link. It then puts that link into the href of the nearest preceding
        /// &lt;a tag. Each call handles one marker and then calls itself from just after that tag,
        /// so the recursion is as deep as the number of markers. Example: &lt;a href="#"
        /// wf_case_rating_link_infos="3;12;5"&gt; gets href set to the page link for portal 3, page
        /// 12 with rating 5.
        /// </summary>
        public static string gsReplaceCaseRatingLinks(ClientInfo oClientInfo, ref string sHTML, Int32 lCaseID, int lStartIndex = 0)
        {
            // The search text includes the opening quote, so the index found points at the start
            // of the attribute name.
            string sSearchParamString = "wf_case_rating_link_infos=\"";
            int lWfCaseRatingLinkInfosIndex = sHTML.IndexOf(sSearchParamString, lStartIndex);
            // No more markers from lStartIndex on: this ends the recursion and returns the HTML as
            // changed so far.
            if(lWfCaseRatingLinkInfosIndex < 0)
            {
                return sHTML;
            }
            // The closing quote is searched after the prefix, so the opening quote inside the
            // prefix is not found again.
            int lWfCaseRatingLinkInfosEndIndex = sHTML.IndexOf("\"", lWfCaseRatingLinkInfosIndex + sSearchParamString.Length);
            // Moves the index past the prefix, so it now points at the first character of the
            // attribute value.
            lWfCaseRatingLinkInfosIndex += sSearchParamString.Length;

            int lCaseRatingValue = 0;
            // Takes the text between the quotes, for example "3;12;5".
            string sLinkInfoString = sHTML.Substring(lWfCaseRatingLinkInfosIndex, lWfCaseRatingLinkInfosEndIndex - lWfCaseRatingLinkInfosIndex);
            // Builds the full replacement, including href=" and the closing quote, with parameters
            // that tell the target page to store the rating for this case.
            string sRealLink = "href=\"" + gsGetLinkByLinkInfoString(oClientInfo, sLinkInfoString, "SaveCaseRatingValueByLink=-1&CaseID=" + lCaseID.ToString()) + "\"";
            // LastIndexOf searches backwards from the value start, so it finds the anchor tag that
            // contains the marker attribute.
            int lAnchorIndex = sHTML.LastIndexOf("<a ", lWfCaseRatingLinkInfosIndex);
            // First '>' after the anchor start, taken as the end of the tag.
            int lAnchorEndIndex = sHTML.IndexOf(">", lAnchorIndex);
            const string sSearchHrefString = "href=\"";
            // First href=" after the anchor start and its closing quote.
            int lHrefIndex = sHTML.IndexOf(sSearchHrefString, lAnchorIndex);
            int lHrefEndIndex = sHTML.IndexOf("\"", lHrefIndex + sSearchHrefString.Length);
            // The href is replaced only if its closing quote lies inside this tag. An href found
            // after the '>' belongs to later markup, so the anchor is left as it is.
            if(lHrefEndIndex <= lAnchorEndIndex)
            {
                // Length of the old URL alone, without href=" and the closing quote.
                int lHrefStringLength = lHrefEndIndex - lHrefIndex - sSearchHrefString.Length;
                // For href="#" starting at index 10, the closing quote is at 17 and Remove(10, 8)
                // takes out all of href="#".
                sHTML = sHTML.Remove(lHrefIndex, lHrefEndIndex - lHrefIndex + 1); // das Ende mit entfernen wegen Quote
                sHTML = sHTML.Insert(lHrefIndex, sRealLink);
                // Shifts the tag end by the change in length. With an old URL of length 1 and a
                // new href of length 30, the shift is -1 + 30 - 6 = 23, so the next search starts
                // near the rewritten tag's end.
                lAnchorEndIndex = lAnchorEndIndex -lHrefStringLength + sRealLink.Length - sSearchHrefString.Length;
            }

            // The marker attribute itself stays in the HTML. Searching from after the tag keeps it
            // from being processed again.
            return gsReplaceCaseRatingLinks(oClientInfo, ref sHTML, lCaseID, lAnchorEndIndex);
        }

        /// <summary>
        /// Turns "portal;page;rating" into a portal page link, adding the rating to sAddParams.
        /// Called by gsReplaceCaseRatingLinks with the attribute value and a CaseID parameter
        /// string.
        /// </summary>
        public static string gsGetLinkByLinkInfoString(ClientInfo oClientInfo, string sLinkInfos, string sAddParams)
        {
            // The padding makes sure Split returns at least three entries even for an empty
            // string. A missing part reaches glCInt as an empty string.
            string[] sLinkInfosSplit = (sLinkInfos + ";;;;;;;").Split(';');
            int lPortalID = DataTypeFunctions.glCInt(sLinkInfosSplit[0]);
            int lPageID = DataTypeFunctions.glCInt(sLinkInfosSplit[1]);
            int lCaseRatingValue = DataTypeFunctions.glCInt(sLinkInfosSplit[2]);

            // For example, with rating 5 the parameters become
            // "SaveCaseRatingValueByLink=-1&CaseID=42&CaseRatingValue=5" when the case ID is 42.
            sAddParams += "&CaseRatingValue=" + lCaseRatingValue;

            // The portal name comes from the system table tdWebPortals, filtered by the current
            // database name and the portal ID.
            string sPortalName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWebPortals", "DatabaseName=" + oClientInfo.oClientProperties.sCurrentDatabase.gs2Sql()
                + " AND  PortalID=" + lPortalID, string.Empty, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The link uses SSL if the current request is SSL or if the UseSSL setting is true.
            bool bUseSSL = oClientInfo.bSSLRequest || DataTypeFunctions.gbCBool(Settings.gsGetSetting(oClientInfo, "UseSSL"));
            // The portal context is filled with client, portal, language and SSL before
            // bInitDefaultValues, so those values are set before the defaults are computed.
            FrontendApp.WebPortal.Base.PortalInfo oPortalInfo = new FrontendApp.WebPortal.Base.PortalInfo();
            oPortalInfo.oClientInfo = oClientInfo;
            oPortalInfo.lPortalID = lPortalID;
            oPortalInfo.sPortalName = sPortalName;
            oPortalInfo.sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;
            oPortalInfo.bSSL = bUseSSL;
            
            // Removes the cached value stored under WebPortal/GetPageLink/URLRewrite in this
            // session before gsGetPageLink runs.
            oPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "GetPageLink", "URLRewrite");
            oPortalInfo.bUseCookies = true;
            oPortalInfo.bInitDefaultValues();

            // Builds the link to lPageID with the combined parameters. The SSL choice is passed
            // both through oPortalInfo and as an argument.
            return FrontendApp.WebPortal.Base.Links.gsGetPageLink(oPortalInfo, lPageID, 0, bUseSSL, sAddParams);
        }

        #region public static bool gbSendTemplateEMail(ClientInfo oClientInfo, int lTemplateID, int lCaseID)
        /// <summary>
        /// Overload with no explicit recipient. The address is then looked up from the case
        /// contact, or else from the case address.
        /// </summary>
        public static bool gbSendTemplateEMail(ClientInfo oClientInfo, Int32 lTemplateID, Int32 lCaseID)
        {
            return gbSendTemplateEMail(oClientInfo, lTemplateID, lCaseID, "");
        }
        #endregion

        #region public static bool gbSendTemplateEMail(ClientInfo oClientInfo, int lTemplateID, int lCaseID, string sEMailTo)
        /// <summary>
        /// Finds the recipient and sender, loads the template, replaces placeholders, and merges
        /// the template addresses. A before-event may then change the values. The mail is saved
        /// and, if it got an ID, recorded as an "EMail" position of the case. Each failure is
        /// logged as a system event and returns false, except a failing gbNew of the position,
        /// which throws.
        /// </summary>
        public static bool gbSendTemplateEMail(ClientInfo oClientInfo, Int32 lTemplateID, Int32 lCaseID, string sEMailTo)
        {
            int lMailID = 0;
            int lDBLogID = 0;
            string sSender;
            string sTo = string.Empty;
            string sSubject = string.Empty;
            string sText = string.Empty;
            int lAddressID = 0;
            int lContactID = 0;
            int lUserAccess = 0;
            string sEMailReplyTo = string.Empty;

            // Address and contact of the case. They are used to look up the recipient and are
            // stored in the EMailAddress object.
            lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSupportCases", "CaseID=" + lCaseID.ToString());
            lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSupportCases", "CaseID=" + lCaseID.ToString());

            Sys.Email.EMailAddress oEMailAddress;
            // An explicit recipient is used as given, with no database lookup for an e-mail
            // address.
            if (sEMailTo.bIsNotNullOrEmpty())
            {
                sTo = sEMailTo;
                oEMailAddress = new Sys.Email.EMailAddress(sTo, string.Empty, lAddressID, lContactID);
            }
            else
            {
                // Lookup order: contact e-mail first, then address e-mail if the contact has none
                // or there is no contact.
                if (lContactID != 0)
                    sTo = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdContacts", "ContactID=" + lContactID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (string.IsNullOrEmpty(sTo))
                    sTo = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Without any recipient the method logs and returns false before reading the
                // template, so no mail is saved.
                if (string.IsNullOrEmpty(sTo))
                {
                    BasicFunctions.LogSysEvent("E-Mail Adresse konnte nicht ermittelt werden!", "dorrador", Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, 0);
                    return false;
                }
                oEMailAddress = new Sys.Email.EMailAddress(sTo, string.Empty, lAddressID, lContactID);
            }

            // Uses the template's own sender, or the EMail_Support setting when the template has
            // none.
            sSender = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lTemplateID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (sSender.bIsNullOrEmpty())
                sSender = Settings.gsGetSetting(oClientInfo, "EMail_Support", "");

            // Returns the template body and fills subject and reply-to through ref. It also gets
            // the recipient object.
            sText = MailTools.gsGetTemplateText(oClientInfo, lTemplateID, oEMailAddress, ref sSubject, ref sEMailReplyTo);

            // Both body and subject get placeholder replacement here, unlike the text-only
            // overload.
            if (!gbReplacePlaceholders(oClientInfo, ref sText, ref sSubject, lCaseID))
            {
                BasicFunctions.LogSysEvent("Fehler beim Ersetzen der Platzhalter!", "dorrador", Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, 0);
                return false;
            }

            // The new mail object takes the template's configured To, CC and BCC addresses. CC and
            // BCC are passed on when the mail is saved.
            Sys.Email.EMail oMail = new Sys.Email.EMail();
            oMail.gAddTemplateAdresses(oClientInfo, lTemplateID);
            // Merges the recipients. With template To "a;b" and case recipient "c" the result is
            // "c;a;b". Recipient "a" leaves "a;b", because a case-insensitive substring match is
            // enough to skip adding it.
            string sTestMail = oMail.sTo;
            if (String.IsNullOrEmpty(sTestMail))
                sTestMail = sTo;
            else if (!sTestMail.ToLower().Contains(sTo.ToLower()))
                sTestMail = sTo + ";" + sTestMail;

            // --- PROCESS BEFOREEVENT ---

            dorrador.Sys.Tools.DynamicObject oDynData = new Sys.Tools.DynamicObject();
            // Handlers of the before-event get the mail, case and template and may change Sender,
            // To, Subject and Text. Only those four are read back.
            oDynData.set_Prop("Mail", oMail);
            oDynData.set_Prop("CaseID", lCaseID);
            oDynData.set_Prop("Sender", sSender);
            oDynData.set_Prop("To", sTestMail);
            oDynData.set_Prop("Subject", sSubject);
            oDynData.set_Prop("Text", sText);
            oDynData.set_Prop("TemplateID", lTemplateID);

            // The event is raised after placeholder replacement, so handlers see the final text
            // and can still change it.
            dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SupportCaseTools", "SendTemplateEMail", "", oDynData);

            // Values the handler set replace the local ones. If a property is missing, an empty
            // string is used.
            sSender = oDynData.get_sProp("Sender", "");
            sTestMail = oDynData.get_sProp("To", "");
            sSubject = oDynData.get_sProp("Subject", "");
            sText = oDynData.get_sProp("Text", "");

            // --- MAIL SEND ---

            if (!MailTools.gbSaveMail(oClientInfo, ref lMailID, ref lDBLogID, sSender, sTestMail, oMail.sCC, oMail.sBCC, sSubject, sText, 0, true, string.Empty, string.Empty, string.Empty, string.Empty, sEMailReplyTo))
            {
                // gbSaveMail got the merged recipients, template CC/BCC, reply-to and the
                // event-adjusted texts, and fills lMailID and lDBLogID through ref. If saving
                // fails, no case position is created.
                BasicFunctions.LogSysEvent("Fehler beim Versenden der E-Mail!", "dorrador", Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, 0);
                return false;
            }
            else
            {
                // A case position is written only when the save returned a mail ID. An ID of 0
                // still counts as success.
                if (lMailID != 0)
                {
                    SupportCase oSupportCase = new SupportCase();
                    // If the case cannot be loaded the mail is already saved, but no position
                    // links it to the case.
                    if (!oSupportCase.gbLoad(oClientInfo, lCaseID, true))
                    {
                        BasicFunctions.LogSysEvent("Fehler beim Ermitteln des Supportfalls!", "dorrador", Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, 0);
                        return false;
                    }
                    // A failing gbNew throws instead of returning false, so callers must expect an
                    // exception here as well as a false result.
                    SupportCasePos oPos = new SupportCasePos();
                    if (!oPos.gbNew(oClientInfo, oSupportCase, "EMail"))
                        throw new Exception("Fehler bei Setzen der Position!");

                    // The position stores the mail ID, the subject as description and the
                    // converted mail text as comment.
                    oPos.oMembers.set_Prop("SendMailID", lMailID);
                    oPos.oMembers.set_Prop("PosDesc", sSubject);
                    oPos.oMembers.set_Prop("PosComment", MailTools.gsConvertMailText(sText, false));

                    // If saving the position fails, false is returned even though the mail itself
                    // was already saved.
                    if (!SupportCasePosFunctions.gbCreatePosition(oClientInfo, oPos))
                    {
                        BasicFunctions.LogSysEvent("Fehler beim Speichern der Position!", "dorrador", Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, 0);
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion

        #region public static string gsGetMyCategoryImages(ClientInfo oClientInfo, int lCaseID)
        /// <summary>
        /// Shortcut for categories owned by the current user rather than the global ones.
        /// </summary>
        public static string gsGetMyCategoryImages(ClientInfo oClientInfo, Int32 lCaseID)
        {
            return gsGetCategoryImages(oClientInfo, lCaseID, false);
        }
        #endregion

        #region public static string gsGetCategoryImages(ClientInfo oClientInfo, int lCaseID, bool bGlobalCategory)
        /// <summary>
        /// Builds one &lt;IMG&gt; tag per category assigned to the case, ordered by CategoryOrder.
        /// Owner "*" selects global categories, otherwise the current user's. CategoryIcon is used
        /// as a document ID. Returns an empty string when no category matches.
        /// </summary>
        public static string gsGetCategoryImages(ClientInfo oClientInfo, Int32 lCaseID, bool bGlobalCategory)
        {
            string sOwner;
            if (bGlobalCategory)
                sOwner = "*";
            else
                sOwner = oClientInfo.oClientProperties.sCurrentUser;


            // FastString collects the tags piece by piece.
            FastString sResult = new FastString("");
            string sWhere;
            FastRecordset oRecordset;

            // The owner is quoted through gsStr2Sql. The case ID is an integer, so the condition
            // has no user text.
            sWhere = "ac.CaseID=" + lCaseID.ToString()
                + " AND mc.Owner=" + DataTools.gsStr2Sql(sOwner);

            oRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "mc.CategoryIcon",
                                                           "tdSupportCaseAssignCategories ac INNER JOIN tdSupportMyCategories mc ON mc.CategoryID=ac.MyCategoryID",
                                                              sWhere, "", "mc.CategoryOrder");
            while (!oRecordset.EOF)
            {
                // Each icon becomes a tag of the form <IMG src='root + link'></IMG>.
                sResult.bAppend("<IMG src='");
                sResult.bAppend(oClientInfo.sWebPageRoot);
                string sDocumentInfo = "";
                // The web root is removed from anywhere in the document link and written once in
                // front of it by the line above. A link that already contains the root therefore
                // does not get it twice.
                sResult.bAppend(StringFunctions.Replace(Sys.Document.DocDocumentsT.gsGetDocumentLink(oClientInfo, false, oRecordset.get_Item(0).lValue, false, string.Empty, ref sDocumentInfo, string.Empty, true), oClientInfo.sWebPageRoot, string.Empty, true));
                sResult.bAppend("'></IMG>");
                oRecordset.MoveNext();
            }
            oRecordset.Close();
            return sResult.sString;
        }
        #endregion

        #region public static string gsGetMyCategoryDesc(ClientInfo oClientInfo, int lCaseID)
        /// <summary>
        /// Shortcut for descriptions of the current user's categories.
        /// </summary>
        public static string gsGetMyCategoryDesc(ClientInfo oClientInfo, Int32 lCaseID)
        {
            return gsGetCategoryDesc(oClientInfo, lCaseID, false);
        }
        #endregion

        #region public static string gsGetCategoryDesc(ClientInfo oClientInfo, int lCaseID, bool bGlobalCategory)
        /// <summary>
        /// Joins the descriptions of the case's categories with ", " in CategoryOrder, using the
        /// same owner rule as gsGetCategoryImages.
        /// </summary>
        public static string gsGetCategoryDesc(ClientInfo oClientInfo, Int32 lCaseID, bool bGlobalCategory)
        {
            string sOwner;
            if (bGlobalCategory)
                sOwner = "*";
            else
                sOwner = oClientInfo.oClientProperties.sCurrentUser;

            FastRecordset oRecordset = null;
            string sWhere;
            string sIcons;

            sWhere = "ac.CaseID=" + lCaseID.ToString()
                + " AND mc.Owner=" + DataTools.gsStr2Sql(sOwner);

            sIcons = "";
            oRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "mc.CategoryDesc",
                                                           "tdSupportCaseAssignCategories ac INNER JOIN tdSupportMyCategories mc ON mc.CategoryID=ac.MyCategoryID",
                                                              sWhere, "", "mc.CategoryOrder");
            // Each row adds ", " before its description. The rows "A" and "B" give ", A, B", and
            // the leading separator is cut below to "A, B".
            while (!oRecordset.EOF)
            {
                sIcons += ", " + oRecordset.get_Fields(0).sValue;
                oRecordset.MoveNext();
            }
            oRecordset.Close();

            // ersten Trenner löschen
            if (sIcons.Length > 2)
                sIcons = sIcons.Substring(2);

            // With no rows the result is an empty string.
            return sIcons;
        }
        #endregion

        #region public static string gsGetLastEMailText(ClientInfo oClientInfo, int lCaseID)
        /// <summary>
        /// Public overload that returns the text without &lt;br&gt; conversion of the question
        /// fallback.
        /// </summary>
        public static string gsGetLastEMailText(ClientInfo oClientInfo, Int32 lCaseID)
        {
            return gsGetLastEMailText(oClientInfo, lCaseID, false);
        }
        #endregion

        #region internal static string gsGetLastEMailText(ClientInfo oClientInfo, int lCaseID, bool bReplaceCrLf)
        /// <summary>
        /// Finds the newest mail position of the case. The condition carries ORDER BY PosID DESC,
        /// so the single value read is the MailID of the highest position with BySupportMail=-1.
        /// </summary>
        internal static string gsGetLastEMailText(ClientInfo oClientInfo, Int32 lCaseID, bool bReplaceCrLf)
        {
            int lMailID;
            string sSQL;

            // MailID must be non-null here, while gsGetFirstInboundMailText asks for MailID>0
            // instead.
            sSQL = "CaseID=" + lCaseID.ToString() + " AND MailID IS NOT NULL  AND BySupportMail=-1 ORDER BY PosID DESC ";
            lMailID = DataMethods.glGetDBValue(oClientInfo, "MailID", "tdSupportCasePos", sSQL);

            // If no mail can be loaded or its body is empty, gsGetEMailText falls back to the case
            // question.
            return gsGetEMailText(oClientInfo, lMailID, lCaseID, bReplaceCrLf);
        }
        #endregion

        #region internal static string gsGetFirstInboundMailText(ClientInfo oClientInfo, int lCaseID, bool bReplaceCrLf)
        /// <summary>
        /// Same lookup as the last mail, but sorted by ascending PosID, so the lowest matching
        /// position wins.
        /// </summary>
        internal static string gsGetFirstInboundMailText(ClientInfo oClientInfo, Int32 lCaseID, bool bReplaceCrLf)
        {
            int lMailID;
            string sSQL;

            sSQL = "CaseID=" + lCaseID.ToString() + " AND MailID>0 AND BySupportMail=-1 ORDER BY PosID ASC";
            lMailID = DataMethods.glGetDBValue(oClientInfo, "MailID", "tdSupportCasePos", sSQL);

            return gsGetEMailText(oClientInfo, lMailID, lCaseID, bReplaceCrLf);
        }
        #endregion

        #region internal static string gsGetEMailText(ClientInfo oClientInfo, int lMailID, int lCaseID, bool bReplaceCrLf)
        /// <summary>
        /// Returns the body of the stored mail. If the mail is not found or its body is empty, it
        /// returns the case's SupportQuestion instead. Line-break conversion applies only to that
        /// fallback question, not to a mail body. Neither is HTML-encoded here.
        /// </summary>
        internal static string gsGetEMailText(ClientInfo oClientInfo, Int32 lMailID, Int32 lCaseID, bool bReplaceCrLf)
        {
            Sys.Email.EMail oEMail = new Sys.Email.EMail();
            string sText = "";
            // sText stays empty if gbLoadInfo fails, which leads into the fallback below.
            if (oEMail.gbLoadInfo(oClientInfo, lMailID))
                sText = oEMail.sContentBody();
            if (sText.bIsNullOrEmpty())
            {
                sText = DataMethods.gsGetDBValue(oClientInfo, "SupportQuestion", "tdSupportCases", "CaseID=" + lCaseID.ToString(), "");
                // Same CR LF, CR, LF order as in gbReplacePlaceholders, so a CR LF pair gives a
                // single <br>.
                if (bReplaceCrLf)
                {
                    sText = sText.Replace(StringFunctions.vbCrLf(), "<br>");
                    sText = sText.Replace('\r'.ToString(), "<br>");
                    sText = sText.Replace('\n'.ToString(), "<br>");
                }
            }
            return sText;
        }
        #endregion

        #region private static string msFilterDocs(ClientInfo oClientInfo, string sText, int lSupportCaseID)
        /// <summary>
        /// Scans the text for tokens "$DocMail,...$". A token whose first ';'-separated value is a
        /// non-zero number is renamed to "$Doc_Mail," when the case has no document reference of
        /// the type checked. Afterwards every "&amp;amp;DocMail=-1" is renamed regardless of that
        /// check.
        /// </summary>
        private static string msFilterDocs(ClientInfo oClientInfo, string sText, Int32 lSupportCaseID)
        {
            bool bEnd = false;
            int lIndex;
            // InStr positions are 1-based, so the scan starts at 1. After a match, lIndex2 holds
            // the token's closing '$', and the next search starts there.
            int lIndex2 = 1;
            while (!bEnd)
            {
                lIndex = StringFunctions.InStr(lIndex2, sText, "$DocMail,", true);
                if (lIndex > 0)
                {
                    // Finds the closing '$' after the token start. For "x $DocMail,5;a$ y" the
                    // token starts at 3 and the closing '$' is at 15.
                    lIndex2 = StringFunctions.InStr(lIndex + 1, sText, "$", true);
                    // Takes the part between "$DocMail," and the closing '$'. In the example above
                    // Mid(text, 12, 3) gives "5;a".
                    string sMail = StringFunctions.Mid(sText, lIndex + StringFunctions.Len("$DocMail,"),
                                                        lIndex2 - lIndex - StringFunctions.Len("$DocMail,"));
                    string[] sMails = StringFunctions.Split(sMail, ";");
                    int lEMailExist = 0;
                    try
                    {
                        // The first value decides. A value that cannot be converted, or a missing
                        // entry, is caught and leaves 0, so the token is left unchanged.
                        lEMailExist = DataTypeFunctions.glCInt(sMails[0]);
                    }
                    catch (Exception)
                    { }
                    if (lEMailExist != 0)
                    {
                        // The check depends only on the case, not on the token, so every token
                        // with a non-zero first value gets the same result.
                        bool bFileExists = DataMethods.gbDBExists(oClientInfo, "DocumentID", "tdDocumentReferences", "TypeID=10 " +
                                            " AND ReferenceID=" + lSupportCaseID);
                        if (!bFileExists)
                            sText = StringFunctions.ReplaceFirst(sText, "$DocMail,", "$Doc_Mail,", false, lIndex);
                    }
                }
                else
                    bEnd = true;
            }
            // This second form is renamed in every case, without the document check used for the
            // tokens.
            sText = StringFunctions.Replace(sText, "&amp;DocMail=-1", "&amp;Doc_Mail=-1",true);
            return sText;
        }
        #endregion

        /// <summary>
        /// Returns the number of a support case for which the current user has an open time entry:
        /// entity 7600 with no EndTime, joined through RecordID. Returns an empty string when none
        /// is open. All values are passed as query parameters.
        /// </summary>
        public static string gsGetAnyRunningTime(ClientInfo oClientInfo)
        {
            string sRelation = "tdHiringTimes ht inner join tdSupportCases sc on sc.CaseID=ht.RecordID";
            string sCondition = "ht.UserInitials=@UserInitials AND ht.EndTime IS NULL AND ht.EntityID=@EntityID";
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamLong("EntityID", 7600);

            return DataMethods.gsGetDBValuePQ(oClientInfo, "sc.CaseNumber", sRelation, sCondition, oParams, "");
        }

        #region public static bool gbAddTimeAutomatically(ClientInfo oClientInfo)
        /// <summary>
        /// Reads the CreateAutomatically property as a boolean, defaulting to false when it is
        /// missing.
        /// </summary>
        public static bool gbAddTimeAutomatically(ClientInfo oClientInfo)
        {
            string sCondition = "PropertyName=@PropertyName";
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("PropertyName", "CreateAutomatically");

            return DataMethods.gbGetDBValuePQ(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", sCondition, oParams, false);
        }
        #endregion

        #region public static bool gbAddHiringTime(ClientInfo oClientInfo, ref int lTimeTypeID, ref int lActivityID)
        /// <summary>
        /// Reads the default time type and activity through ref. Returns true only when both are
        /// greater than 0. If the time type is not positive, lActivityID is not changed.
        /// </summary>
        public static bool gbAddHiringTime(ClientInfo oClientInfo, ref int lTimeTypeID, ref int lActivityID)
        {
            string sCondition = "PropertyName=@PropertyName";
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("PropertyName", "DefaultTimeTypeID");
            lTimeTypeID = DataMethods.glGetDBValuePQ(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", sCondition, oParams, 0);

            if (lTimeTypeID > 0)
            {
                // A new parameter set is built for the second lookup, while the same condition
                // text is reused.
                oParams = new QueryParams();
                oParams.AddParamString("PropertyName", "DefaultActivityID");
                lActivityID = DataMethods.glGetDBValuePQ(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", sCondition, oParams, 0);
                if (lActivityID > 0)
                    return true;
            }
            return false;
        }
        #endregion

        #region public static bool gbStopHiringTime(ClientInfo oClientInfo, int lSupportCaseID)
        /// <summary>
        /// Closes every open time entry of this case for entity 7600, whoever created it. It sets
        /// IsRunning=2, EndTime to the current time of day and Amount in hours with two decimals.
        /// It returns true whether or not a row was updated.
        /// </summary>
        public static bool gbStopHiringTime(ClientInfo oClientInfo, Int32 lSupportCaseID)
        {
            DateTime dNow = DateTime.Now;
            // Times are stored as a time of day on the fixed base day 1900-01-01. At 14:30:05
            // dNow2 holds that time on the base day, matching how glAddHiringTime stores
            // StartTime.
            DateTime dNow2 = new DateTime(1900, 1, 1);
            dNow2 = dNow2.Add(dNow - dNow.Date);

            // StartTime<=@EndTime leaves open entries whose start time of day is later than now,
            // for example an entry started at 23:00 and stopped at 01:00.
            string sCondition = "RecordID=@RecordID AND EntityID=@EntityID AND EndTime IS NULL AND StartTime<=@EndTime";
            // Amount is seconds divided by 3600. For a start at 09:15:00 and an end at 10:45:00,
            // DATEDIFF gives 5400 and Amount is 1.50.
            string sFields = "IsRunning=2,EndTime=@EndTime,Amount=CAST(CAST(DATEDIFF(ss,StartTime,@EndTime) as DECIMAL(9,2))/3600 as DECIMAL(9,2))";
            QueryParams oParams = new QueryParams();
            oParams.AddParamLong("RecordID", lSupportCaseID);
            oParams.AddParamLong("EntityID", 7600);
            oParams.AddParamDateTime("EndTime", dNow2);
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdHiringTimes", sFields, sCondition, oParams);

            return true;
        }
        #endregion

        #region public static int glAddHiringTime(ClientInfo oClientInfo, int lSupportCaseID, int lTimeTypeID, int lActivityID)
        /// <summary>
        /// Starts a running time entry for the current user on the case. It reads the user's
        /// resource, checks the period lock, reserves an entry ID and inserts the row with
        /// IsRunning=-1. It may add a price. Returns the new EntryID, or 0 when the period is
        /// locked or the insert changed no row.
        /// </summary>
        public static int glAddHiringTime(ClientInfo oClientInfo, Int32 lSupportCaseID, Int32 lTimeTypeID, Int32 lActivityID)
        {
            // hole die ResourceID
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
            // ResourceID is 0 when the current user has no row in tdResources. The entry is still
            // inserted with that value.
            int lResourceID = DataMethods.glGetDBValuePQ(oClientInfo, "ResourceID", "tdResources", "UserInitials=@UserInitials", oParams, 0);

            // ermittle die aktuellen Daten
            DateTime dNow = DateTime.Now;
            // lösche Datum aus dNow
            DateTime dNow2 = new DateTime(1900, 1, 1);
            // Removes the date part, keeping only the time of day on the base day, as in
            // gbStopHiringTime.
            dNow2 = dNow2.Add(dNow - dNow.Date);

            // The lock check runs only when LockTimeEntriesInLockedPeriods is true. A locked
            // period adds a message to oClientInfo.oErrors and returns 0 with no insert.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "LockTimeEntriesInLockedPeriods", false))
            {
                int lPeriod = Period.glDate2Period(oClientInfo, dNow);
                if (Period.gbPeriodLocked(oClientInfo, lPeriod))
                {
                    oClientInfo.oErrors.bAdd("Periode ist gesperrt für das Datum: " + dNow.ToShortDateString());
                    return 0;
                }
            }

            // beschaffe NextRecordID für die tdHiringTimes-Tabelle
            int lNextEntryID = RecordID.glGetNextRecordID(oClientInfo, "tdHiringTimes");

            // trage Aufwand ein
            oParams = new QueryParams();
            // The date goes into WorkingDate and the time of day into StartTime, so the two
            // columns together give the full start moment.
            oParams.AddParamDate("WorkingDate", dNow);
            oParams.AddParamDateTime("StartTime", dNow2);
            oParams.AddParamLong("ActivityID", lActivityID);
            oParams.AddParamLong("EntityID", 7600);
            oParams.AddParamLong("RecordID", lSupportCaseID);
            oParams.AddParamLong("ResourceID", lResourceID);
            oParams.AddParamLong("TimeTypeID", lTimeTypeID);
            oParams.AddParamLong("EntryID", lNextEntryID);
            oParams.AddParamString("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
            string sFields = "WorkingDate,StartTime,ActivityID,EntityID,RecordID,ResourceID,TimeTypeID,EntryID,UserInitials,IsRunning";
            string sValues = "@WorkingDate,@StartTime,@ActivityID,@EntityID,@RecordID,@ResourceID,@TimeTypeID,@EntryID,@UserInitials,-1";
            // If HRMCostCalculationOnCreation is set, a Price column and parameter are added to
            // the insert. The price comes from the case, the time type and a unit cost of 0.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "HRMCostCalculationOnCreation", false))
            {
                Decimal cUnitCost;
                cUnitCost = 0;
                Decimal cPrice = Projects.CustomerOrders.gcGetHiringTimePriceSupportCase(oClientInfo, lSupportCaseID, lTimeTypeID, cUnitCost);
                sFields += ",Price";
                sValues += ",@Price";
                oParams.AddParamCurr("@Price", cPrice);
            }
            StringBuilder oSQL = new StringBuilder();
            oSQL.Append("INSERT tdHiringTimes (" + sFields + ") VALUES (" + sValues + ")");
            // More than 0 affected rows counts as success, and the reserved ID is returned.
            if (DataMethods2.glDBExecutePQ(oClientInfo, oSQL.ToString(), oParams) > 0)
                return lNextEntryID;

            return 0;
        }
        #endregion

        #region public static bool gbAddQuestionTextPosSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        /// <summary>
        /// If CreateOrderAddTextPositionSales is set, the case question is appended as a text
        /// position at the end of the current positions. An empty question adds nothing. Returns
        /// true on every path.
        /// </summary>
        public static bool gbAddQuestionTextPosSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        {
            bool bCreateAsTextPosition = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                "PropertyName='CreateOrderAddTextPositionSales'", false);
            if (!bCreateAsTextPosition)
                return true;

            string sQuestion = DataMethods.gsGetDBValue(oClientInfo, "SupportQuestion", "tdsupportCases", "CaseID=" + lCaseID.ToString(), "");
            if (!string.IsNullOrEmpty(sQuestion))
            {
                SalesOrderPos oPos = new SalesOrderPos();
                oPos.gbNew(oClientInfo, TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosText);
                oPos.oMember.set_Prop("PosText", sQuestion);
                oOrder.Positions.bAdd(oPos);
            }
            return true;
        }
        #endregion

        #region public static bool gbSetReferenceAddresAsDeliveryAddressSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        /// <summary>
        /// If UseReferenceAdressAsDeliveryAddress is set and the case has a reference address, it
        /// becomes the delivery address. Only then can the result be false, taken from
        /// gbSetDeliveryAddressID.
        /// </summary>
        public static bool gbSetReferenceAddresAsDeliveryAddressSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        {
            bool bUseReferenceAddressAsDeliveryAddress = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                "PropertyName='UseReferenceAdressAsDeliveryAddress'", false);
            if (!bUseReferenceAddressAsDeliveryAddress)
                return true;

            int lReferenceAddressID = DataMethods.glGetDBValue(oClientInfo, "ReferenceAddressID", "tdsupportCases","CaseID=" + lCaseID.ToString());
            if(lReferenceAddressID>0)
                return SalesOrderMethods.gbSetDeliveryAddressID(oClientInfo, oOrder, lReferenceAddressID);
            return true;
        }
        #endregion

        #region public static bool gbSetReferenceCustomerAsInvoiceToSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        /// <summary>
        /// If UseReferenceCustomerAsInvoiceTo is set and the case has a positive
        /// ReferenceCustomerID, the order's InvoiceTo is set to it. Returns true on every path.
        /// </summary>
        public static bool gbSetReferenceCustomerAsInvoiceToSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        {
            bool bUseReferenceCustomerAsInvoiceTo = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                "PropertyName='UseReferenceCustomerAsInvoiceTo'", false);
            if (!bUseReferenceCustomerAsInvoiceTo)
                return true;

            int lReferenceCustomerID = DataMethods.glGetDBValue(oClientInfo, "ReferenceCustomerID", "tdSupportCases", "CaseID=" + lCaseID.ToString(), 0);
            if (lReferenceCustomerID > 0)
            {
                oOrder.oMember.set_Prop("InvoiceTo", lReferenceCustomerID);
            }
            return true;
        }
        #endregion

        #region public static bool gbSetDueDateAsOrderDateSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        /// <summary>
        /// Turns the case due date into order and delivery dates, according to the mode in
        /// DueDateAsOrderDateSales. OrderDateInHeader sets OrderDate, header DeliveryDate and every
        /// position's DeliveryDate. OrderDateInPosition sets only OrderDate. DueDateInPosition sets
        /// only the delivery dates. Positions added to the order after this call do not get the
        /// date.
        /// </summary>
        public static bool gbSetDueDateAsOrderDateSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        {
            int lDueDateAsOrderDateSales = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                     "PropertyName='DueDateAsOrderDateSales'", 0);
            if (lDueDateAsOrderDateSales == 0) // nothing to do
                return true;

            // The default new DateTime(0) has zero ticks, the same as DateTime.MinValue, so a
            // missing row and an empty date both end here.
            DateTime dtDueDate = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdsupportCases", "CaseID=" + lCaseID.ToString(),
                                                     new DateTime(0));
            if (dtDueDate == DateTime.MinValue)  // no date set
                return true;

            // read settings for Karenz
            int lDueDateSalesKarenz = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                     "PropertyName='DueDateAsOrderDateKarenzSales'", 0);
            // For sales the grace days are added: with a due date D and a setting of 3, the dates
            // become D + 3 days. The purchase version subtracts them.
            DateTime dtDate = dtDueDate.AddDays(lDueDateSalesKarenz);

            if (lDueDateAsOrderDateSales == (int)PublicEnums.DueDateSales.OrderDateInPosition || lDueDateAsOrderDateSales == (int)PublicEnums.DueDateSales.OrderDateInHeader)
            {
                oOrder.oMember.set_Prop("OrderDate", dtDate);
            }

            if (lDueDateAsOrderDateSales == (int)PublicEnums.DueDateSales.DueDateInPosition || lDueDateAsOrderDateSales == (int)PublicEnums.DueDateSales.OrderDateInHeader)
            {   // if header is set, then positions are set to    
                oOrder.oMember.set_Prop("DeliveryDate", dtDate);
                foreach (SalesOrderPos oPos in oOrder.Positions)
                {
                    oPos.oMember.set_Prop("DeliveryDate", dtDate);
                }
            }

            return true;
        }
        #endregion

        #region public static bool gbSetEditor(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        /// <summary>
        /// If SetEditorInSalesOrder is set, the case's HandlingUser value is looked up as
        /// UserAccount in tdEmployees. The matching EmployeeID becomes the order's editor. If the
        /// case has no user or no employee matches, the order is left as it is.
        /// </summary>
        public static bool gbSetEditor(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        {
            bool bSetEditor = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                     "PropertyName='SetEditorInSalesOrder'", false);
            if (!bSetEditor)
                return true;

            string sEdit = DataMethods.gsGetDBValue(oClientInfo, "HandlingUser", "tdSupportCases",
                                                "CaseID=" + lCaseID.ToString(), "");
            if (string.IsNullOrEmpty(sEdit))    // no user set
                return true;

            int lEmployeeID = DataMethods.glGetDBValue(oClientInfo, "EmployeeID", "tdEmployees", "UserAccount=" +
                                                        sEdit.gs2Sql(), 0);
            if (lEmployeeID > 0)
                oOrder.oMember.set_Prop("EmployeeID", lEmployeeID);

            return true;
        }
        #endregion

        #region public static bool gbAddRepairProductsSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        /// <summary>
        /// fügt allen in der RepairProducts-Tabelle, und dem Hauptgerätetyps des SupportFalles zugeordneten Produkte
        /// als Hauptprodukt hinzu, und weist alle dazugehörigen, dem Gerät im Support-Fall zugeordneten Produkte
        /// dem Hauptprodukt als SubProdukt zu
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lCaseID"></param>
        /// <param name="oOrder"></param>
        /// <returns></returns>
        public static bool gbAddRepairProductsSales(ClientInfo oClientInfo, int lCaseID, SalesOrder oOrder)
        {
            // mache ein SQL auf die tdsupportCases Tabelle und tdRepairProduct zum either die im Fall angegebenen Produkte holen
            // falls dieses JOIN (tdRepairProducts ist UNION Statement ... hat nicht geklappt nimm die Reperaturprodukte direkt
            string sFields;
            // The dictionary below maps product IDs to the name parts used later in
            // gbSetNameSales. Adding an ID that is already a key throws. In the second query
            // ContainsKey prevents that.
            string sRelation;
            string sCondition;

            // Shows whether the case had a repair product row. That decides whether the default
            // repair product is used.
            bool bProductFound = false;

            // dictionary speichert für alle zum Produkt gehörenden Produkte (MainProduct und SubProducts) deren Bezeichnungen
            // sekundär werden auch die HAuptprodukte, die diesen Subprodukten zugeordnet sind, verwaltet,
            // so das alle Konstrukte durchlaufen werden können
            Dictionary<int, DynamicObject> oReplaceSupportProducts = new Dictionary<int, DynamicObject>();

            sFields = " p.Name1, p.ProductID";
            sRelation = "tdSupportCases sc INNER JOIN tdProducts p On sc.RepairProductID = p.ProductID";
            sCondition = "sc.CaseID=" + lCaseID.ToString();
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sRelation, sCondition);

            while (!oRecordset.EOF)
            {
                bProductFound = true;
                DynamicObject oNames = new DynamicObject();
                oNames.set_Prop("NameMainProduct", "");
                oNames.set_Prop("Name2MainProduct", "");
                oNames.set_Prop("NameCustomerProduct", "");
                // The repair product gets empty names, so in gbSetNameSales $2$ and $3$ become
                // empty and $4$ falls back to the product's own Name1.
                oReplaceSupportProducts.Add(oRecordset.get_Item("ProductID").lValue, oNames);
                oRecordset.MoveNext();
            }
            oRecordset.Close();
            // The DefaultRepairProduct setting is used only when the case itself has no repair
            // product.
            if (!bProductFound)
            {
           // mache das gleiche für den Standardreperaturwert, der in den tdSupportCaseGeneralProperties angegebenen ist
           int lProduct = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                    "PropertyName='DefaultRepairProduct'", 0);
           if (lProduct > 0)
           {
               DynamicObject oNames = new DynamicObject();
               oNames.set_Prop("NameMainProduct", "");
               oNames.set_Prop("Name2MainProduct", "");
               oNames.set_Prop("NameCustomerProduct", "");
               oReplaceSupportProducts.Add(lProduct, oNames);
           }
            }

            // frage alle zum HAuptgerätetyps auch die SubProductProductIDs ab, und fülle oReplaceSupportProducts entsprechend auf
            sFields = "pp.SubProductID,  d.CustomerProductName1, p.Name1";
            // Goes from the case's devices to their products and then to the sub products linked
            // with relation type 4 to that main product. Name1 is the main product's name.
            sRelation = " tdDeviceSupportCases sc INNER JOIN tdDevices d On sc.DeviceID = d.DeviceID inner join tdProductProducts pp On d.ProductID = pp.MainProductID And pp.RelationType = 4 INNER JOIN tdProducts p On pp.MainProductID = p.ProductID";
            sCondition = "SupportCaseID=" + lCaseID.ToString();
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sRelation, sCondition);
            while (!oRecordset.EOF)
            {
                // The first row for a sub product wins. A sub product that is already the repair
                // product keeps its empty names.
                if (!oReplaceSupportProducts.ContainsKey(oRecordset.get_Item("SubProductID").lValue))
                {
                    DynamicObject oNames = new DynamicObject();
                    oNames.set_Prop("NameMainProduct", oRecordset.get_Item("Name1").sValue);
                    oNames.set_Prop("NameCustomerProduct", oRecordset.get_Item("CustomerProductName1").sValue);
                    oReplaceSupportProducts.Add(oRecordset.get_Item("SubProductID").lValue, oNames);
                }
                oRecordset.MoveNext();
            }
            oRecordset.Close();


            // nun füge alle angesammelten Produkte als Hauptprodukt im Aufttag hinzu
            foreach (int lProductID in oReplaceSupportProducts.Keys)
            {
                SalesOrderPos oPos = new SalesOrderPos();
                oPos.gbNew(oClientInfo, TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                // The product data is loaded into the position first. The name calls below then
                // overwrite Name1, Name2 and PosText.
                SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oPos, lProductID, true);
                // setze bei Bedarf die Produktbeschreibungen neu
                gbSetNameSales(oClientInfo, oPos, oReplaceSupportProducts, lProductID, lCaseID, "Name1");
                gbSetNameSales(oClientInfo, oPos, oReplaceSupportProducts, lProductID, lCaseID, "Name2");
                gbSetNameSales(oClientInfo, oPos, oReplaceSupportProducts, lProductID, lCaseID, "PosText");

                oOrder.Positions.bAdd(oPos);
            }
            return true;
        }
        #endregion

        #region private static bool gbSetNameSales(ClientInfo oClientInfo, SalesOrderPos oPos, Dictionary<int,DynamicObject> oReplaceProducts, int lProductID, int lCaseID, string sField)
        /// <summary>
        /// Builds the value for Name1, Name2 or PosText from the template in the matching property.
        /// Any other field name returns false and leaves the position unchanged. Tokens $1$ to $4$
        /// come from the product and the dictionary entry. $5$ to $16$ come from the case, its
        /// address, contact, country and handling user. Example: template "$1$ ($3$)", product
        /// "Pump" and customer name "Unit A" give "Pump (Unit A)".
        /// </summary>
        private static bool gbSetNameSales(ClientInfo oClientInfo, SalesOrderPos oPos, Dictionary<int, DynamicObject> oReplaceProducts,
                                    int lProductID, int lCaseID, string sField)
        {
            string sName = "";
            if (sField == "Name1")
                sName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='ReplaceProductDesc'", "");
            else if (sField == "Name2")
                sName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='ReplaceProductDesc2'", "");
            else if (sField == "PosText")
                sName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='ReplaceProductPosText'", "");
            else
                return false;

            String sFields;
            String sRelation;
            String sCondition;

            string sNewName = sName;
            sNewName = sNewName.Replace("$1$", DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID.ToString(), ""));
            // The dictionary must contain lProductID. The indexer throws for a missing key, which
            // cannot happen for keys passed from the calling loop.
            sNewName = sNewName.Replace("$2$", oReplaceProducts[lProductID].get_sProp("NameMainProduct", ""));
            sNewName = sNewName.Replace("$3$", oReplaceProducts[lProductID].get_sProp("NameCustomerProduct", ""));

            //Name2 of MainProduct not in Customer view, so 2 is 1
            string sTmp = oReplaceProducts[lProductID].get_sProp("NameMainProduct", "");
            // $4$ uses the main product name, or the product's own Name1 when the entry has none,
            // as for the repair product.
            if (string.IsNullOrEmpty(sTmp))
                sTmp = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID.ToString(), "");
            sNewName = sNewName.Replace("$4$", sTmp);

            sFields = "sc.CaseDesc, a.Name1, a.Name2, a.Street, a.PostalCode, a.City, co.CountryDesc As Country, a.ContactName, c.LastName, c.FirstName, c.ContactName as ContactNameAP,  u.UserName AS HandlingUser";
            sRelation = "tdSupportCases sc LEFT JOIN tdAddresses a ON sc.AddressID = a.AddressID LEFT JOIN tdContacts c ON sc.ContactID = c.ContactID LEFT JOIN tsDatabaseUsers u ON sc.HandlingUser=u.UserInitials LEFT JOIN tdCountries co ON a.Country = co.CountryID";
            sCondition = "CaseID=" + lCaseID.ToString();
            // LEFT JOINs keep the case row even without address, contact, user or country. Columns
            // with no match give their recordset value for a missing field.
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sRelation, sCondition);
            // Tokens $5$ to $16$ are replaced only when the case row is found. Otherwise they stay
            // in the text as written.
            if (!oRecordset.EOF)
            {
                sNewName = sNewName.Replace("$5$", oRecordset.get_Item("CaseDesc").sValue);
                sNewName = sNewName.Replace("$6$", oRecordset.get_Item("Name1").sValue);
                sNewName = sNewName.Replace("$7$", oRecordset.get_Item("Name2").sValue);
                sNewName = sNewName.Replace("$8$", oRecordset.get_Item("Street").sValue);
                // $9$ joins postal code and city with one space, for example "12345 City".
                sNewName = sNewName.Replace("$9$", oRecordset.get_Item("PostalCode").sValue + " " + oRecordset.get_Item("City").sValue);
                sNewName = sNewName.Replace("$10$", oRecordset.get_Item("Country").sValue);
                sNewName = sNewName.Replace("$11$", oRecordset.get_Item("ContactName").sValue);
                sNewName = sNewName.Replace("$12$", oRecordset.get_Item("LastName").sValue);
                sNewName = sNewName.Replace("$13$", oRecordset.get_Item("FirstName").sValue);
                sNewName = sNewName.Replace("$14$", oRecordset.get_Item("ContactNameAP").sValue);
                // $15$ inserts a line break tag.
                sNewName = sNewName.Replace("$15$", "<br>");

                // bei der internen AR-Frage nach Namensteil
                sNewName = sNewName.Replace("$16$", oRecordset.get_Item("HandlingUser").sValue); 
            }

            // Name fields are cut to 100 characters. PosText keeps its full length.
            if(sField != "PosText")
                sNewName = StringFunctions.Left(sNewName, 100);

            oPos.oMember.set_Prop(sField, sNewName);
            return true;
         }
        #endregion

        #region private static bool gbSetNamePurchase(ClientInfo oClientInfo, PurchaseOrderPos oPos, Dictionary<int, DynamicObject> oReplaceProducts, int lProductID, int lCaseID, string sField)
        /// <summary>
        /// Purchase counterpart of gbSetNameSales with the same properties, tokens and
        /// 100-character limit. It writes to a PurchaseOrderPos.
        /// </summary>
        private static bool gbSetNamePurchase(ClientInfo oClientInfo, dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPos oPos, Dictionary<int, DynamicObject> oReplaceProducts,
                                    int lProductID, int lCaseID, string sField)
        {
            string sName = "";
            if (sField == "Name1")
                sName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='ReplaceProductDesc'", "");
            else if (sField == "Name2")
                sName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='ReplaceProductDesc2'", "");
            else if (sField == "PosText")
                sName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='ReplaceProductPosText'", "");
            else
                return false;

            String sFields;
            String sRelation;
            String sCondition;

            string sNewName = sName;
            sNewName = sNewName.Replace("$1$", DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID.ToString(), ""));
            sNewName = sNewName.Replace("$2$", oReplaceProducts[lProductID].get_sProp("NameMainProduct", ""));
            sNewName = sNewName.Replace("$3$", oReplaceProducts[lProductID].get_sProp("NameCustomerProduct", ""));

            //Name2 of MainProduct not in Customer view, so 2 is 1
            string sTmp = oReplaceProducts[lProductID].get_sProp("NameMainProduct", "");
            if (string.IsNullOrEmpty(sTmp))
                sTmp = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID.ToString(), "");
            sNewName = sNewName.Replace("$4$", sTmp);

            sFields = "sc.CaseDesc, a.Name1, a.Name2, a.Street, a.PostalCode, a.City, co.CountryDesc As Country, a.ContactName, c.LastName, c.FirstName, c.ContactName as ContactNameAP, u.UserName AS HandlingUser";
            sRelation = "tdSupportCases sc LEFT JOIN tdAddresses a ON sc.AddressID = a.AddressID LEFT JOIN tdContacts c ON sc.ContactID = c.ContactID LEFT JOIN tsDatabaseUsers u ON sc.HandlingUser=u.UserInitials LEFT JOIN tdCountries co ON a.Country = co.CountryID";
            sCondition = "CaseID=" + lCaseID.ToString();
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sRelation, sCondition);
            if (!oRecordset.EOF)
            {
                sNewName = sNewName.Replace("$5$", oRecordset.get_Item("CaseDesc").sValue);
                sNewName = sNewName.Replace("$6$", oRecordset.get_Item("Name1").sValue);
                sNewName = sNewName.Replace("$7$", oRecordset.get_Item("Name2").sValue);
                sNewName = sNewName.Replace("$8$", oRecordset.get_Item("Street").sValue);
                sNewName = sNewName.Replace("$9$", oRecordset.get_Item("PostalCode").sValue + " " + oRecordset.get_Item("City").sValue);
                sNewName = sNewName.Replace("$10$", oRecordset.get_Item("Country").sValue);
                sNewName = sNewName.Replace("$11$", oRecordset.get_Item("ContactName").sValue);
                sNewName = sNewName.Replace("$12$", oRecordset.get_Item("LastName").sValue);
                sNewName = sNewName.Replace("$13$", oRecordset.get_Item("FirstName").sValue);
                sNewName = sNewName.Replace("$14$", oRecordset.get_Item("ContactNameAP").sValue);
                sNewName = sNewName.Replace("$15$", "<br>");

                // bei der internen AR-Frage nach Namensteil
                sNewName = sNewName.Replace("$16$", oRecordset.get_Item("HandlingUser").sValue); 
            }

            if (sField != "PosText")
                sNewName = StringFunctions.Left(sNewName, 100);

            oPos.oMember.set_Prop(sField, sNewName);
            return true;
        }
        #endregion
    
        #region public static bool gbAddQuestionTextPosPurchase(ClientInfo oClientInfo, int lCaseID, PurchaseOrder oOrder)
        /// <summary>
        /// If CreateOrderAddTextPositionPurchase is set, the case question is appended to the
        /// purchase order as a text position. An empty question adds nothing. Returns true on every
        /// path.
        /// </summary>
        public static bool gbAddQuestionTextPosPurchase(ClientInfo oClientInfo, int lCaseID, dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oOrder)
        {
            bool bCreateAsTextPosition = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                "PropertyName='CreateOrderAddTextPositionPurchase'", false);
            if (!bCreateAsTextPosition)
                return true;

            string sQuestion = DataMethods.gsGetDBValue(oClientInfo, "SupportQuestion", "tdsupportCases", "CaseID=" + lCaseID.ToString(), "");
            if (!string.IsNullOrEmpty(sQuestion))
            {
                dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPos oPos = new dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPos();    
                oPos.gbNew(oClientInfo, dorrador.TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeText);
                oPos.oMember.set_Prop("PosText", sQuestion);
                oOrder.Positions.bAdd(oPos);
            }
            return true;
        }
        #endregion

        #region public static bool gbSetDueDateAsOrderDatePurchase(ClientInfo oClientInfo, int lCaseID, PurchaseOrder oOrder)
        /// <summary>
        /// Purchase version of the due-date mapping, with modes from PublicEnums.DueDatePurchase
        /// applied the same way as for sales. Only positions already in the order get the delivery
        /// date.
        /// </summary>
        public static bool gbSetDueDateAsOrderDatePurchase(ClientInfo oClientInfo, int lCaseID, dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oOrder)
        {
            int lDueDateAsOrderDatePurchase = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                     "PropertyName='DueDateAsOrderDatePurchase'", 0);
            if (lDueDateAsOrderDatePurchase == 0) // nothing to do
                return true;

            DateTime dtDueDate = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdsupportCases", "CaseID=" + lCaseID.ToString(),
                                                     new DateTime(0));
            // As for sales, zero ticks equal DateTime.MinValue, so a missing due date leaves the
            // order unchanged.
            if (dtDueDate == DateTime.MinValue)  // no date set
                return true;

            // read settings for Karenz
            int lDueDatePurchaseKarenz = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                     "PropertyName='DueDateAsOrderDateKarenzPurchase'", 0);
            // For purchase the grace days are subtracted: with a due date D and a setting of 3,
            // the dates become D − 3 days.
            DateTime dtDate = dtDueDate.AddDays(lDueDatePurchaseKarenz*-1);

            if (lDueDateAsOrderDatePurchase == (int)PublicEnums.DueDatePurchase.OrderDateInPosition || lDueDateAsOrderDatePurchase == (int)PublicEnums.DueDatePurchase.OrderDateInHeader)
            {
                oOrder.oMember.set_Prop("OrderDate", dtDate);
            }

            if (lDueDateAsOrderDatePurchase == (int)PublicEnums.DueDatePurchase.DueDateInPosition || lDueDateAsOrderDatePurchase == (int)PublicEnums.DueDatePurchase.OrderDateInHeader)
            {   // if header is set, then positions are set to    
                oOrder.oMember.set_Prop("DeliveryDate", dtDate);
                foreach (dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPos oPos in oOrder.Positions)
                {
                    oPos.oMember.set_Prop("DeliveryDate", dtDate);
                }
            }

            return true;
        }
        #endregion

        #region public static bool gbAddRepairProductsPurchase(ClientInfo oClientInfo, int lCaseID, PurchaseOrder oOrder)
        /// <summary>
        /// fügt allen in der RepairProducts-Tabelle, und dem Hauptgerätetyps des SupportFalles zugeordneten Produkte
        /// als Hauptprodukt hinzu, und weist alle dazugehörigen, dem Gerät im Support-Fall zugeordneten Produkte
        /// dem Hauptprodukt als SubProdukt zu
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lCaseID"></param>
        /// <param name="oOrder"></param>
        /// <returns></returns>
        public static bool gbAddRepairProductsPurchase(ClientInfo oClientInfo, int lCaseID, dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oOrder)
        {
            // mache ein SQL auf die tdsupportCases Tabelle und tdRepairProduct zum either die im Fall angegebenen Produkte holen
            // falls dieses JOIN (tdRepairProducts ist UNION Statement ... hat nicht geklappt nimm die Reperaturprodukte direkt
            string sFields;
            // Same collection as gbAddRepairProductsSales: the repair product or the default
            // repair product, then device sub products. These become product positions of the
            // purchase order.
            string sRelation;
            string sCondition;

            // Set when the case query returns a row. It decides whether DefaultRepairProduct is
            // read.
            bool bProductFound = false;

            // dictionary speichert für alle zum Produkt gehörenden Produkte (MainProduct und SubProducts) deren Bezeichnungen
            // sekundär werden auch die HAuptprodukte, die diesen Subprodukten zugeordnet sind, verwaltet,
            // so das alle Konstrukte durchlaufen werden können
            Dictionary<int, DynamicObject> oReplaceSupportProducts = new Dictionary<int, DynamicObject>();

            // Case repair product and its name. The join returns nothing when the case has no
            // repair product.
            sFields = " p.Name1, p.ProductID";
            sRelation = "tdSupportCases sc INNER JOIN tdProducts p On sc.RepairProductID = p.ProductID";
            sCondition = "sc.CaseID=" + lCaseID.ToString();
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sRelation, sCondition);

            while (!oRecordset.EOF)
            {
                bProductFound = true;
                DynamicObject oNames = new DynamicObject();
                oNames.set_Prop("NameMainProduct", "");
                oNames.set_Prop("NameCustomerProduct", "");
                // Keyed by product ID with empty name parts, so $2$ and $3$ become empty for this
                // product.
                oReplaceSupportProducts.Add(oRecordset.get_Item("ProductID").lValue, oNames);
                oRecordset.MoveNext();
            }
            oRecordset.Close();
            // The default repair product is used only when the case has none of its own.
            if (!bProductFound)
            {
            // mache das gleiche für den Standardreperaturwert, der in den tdSupportCaseGeneralProperties angegebenen ist
            int lProduct = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties",
                                                     "PropertyName='DefaultRepairProduct'", 0);
            if (lProduct > 0)
            {
                DynamicObject oNames = new DynamicObject();
                oNames.set_Prop("NameMainProduct", "");
                oNames.set_Prop("Name2MainProduct", "");
                oNames.set_Prop("NameCustomerProduct", "");
                oReplaceSupportProducts.Add(lProduct, oNames);
            }
            }

            // frage alle zum HAuptgerätetyps auch die SubProductProductIDs ab, und fülle oReplaceSupportProducts entsprechend auf
            sFields = "pp.SubProductID,  d.CustomerProductName1, p.Name1";
            // Same device-to-sub-product path as in the sales version, filtered by the case
            // through SupportCaseID.
            sRelation = " tdDeviceSupportCases sc INNER JOIN tdDevices d On sc.DeviceID = d.DeviceID inner join tdProductProducts pp On d.ProductID = pp.MainProductID And pp.RelationType = 4 INNER JOIN tdProducts p On pp.MainProductID = p.ProductID";
            sCondition = "SupportCaseID=" + lCaseID.ToString();
            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sRelation, sCondition);
            while (!oRecordset.EOF)
            {
                // Keeps the first name parts found for a sub product and skips IDs that are
                // already collected.
                if (!oReplaceSupportProducts.ContainsKey(oRecordset.get_Item("SubProductID").lValue))
                {
                    DynamicObject oNames = new DynamicObject();
                    oNames.set_Prop("NameMainProduct", oRecordset.get_Item("Name1").sValue);
                    oNames.set_Prop("NameCustomerProduct", oRecordset.get_Item("CustomerProductName1").sValue);
                    oReplaceSupportProducts.Add(oRecordset.get_Item("SubProductID").lValue, oNames);
                }
                oRecordset.MoveNext();
            }
            oRecordset.Close();


            // nun füge alle angesammelten Produkte als Hauptprodukt im Aufttag hinzu
            foreach (int lProductID in oReplaceSupportProducts.Keys)
            {
                dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPos oPos = new dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPos();
                oPos.gbNew(oClientInfo, dorrador.TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct);
                // Loads the product into the position before gbSetNamePurchase overwrites its
                // names.
                dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oPos, lProductID, true);
                // setze bei Bedarf die Produktbeschreibungen neu
                gbSetNamePurchase(oClientInfo, oPos, oReplaceSupportProducts, lProductID, lCaseID, "Name1");
                gbSetNamePurchase(oClientInfo, oPos, oReplaceSupportProducts, lProductID, lCaseID, "Name2");
                gbSetNamePurchase(oClientInfo, oPos, oReplaceSupportProducts, lProductID, lCaseID, "PosText");
                // Appended after any positions already in the order. The delivery date from
                // gbSetDueDateAsOrderDatePurchase only reaches these if that method is called
                // afterwards.
                oOrder.Positions.bAdd(oPos);
            }
            return true;
        }
        #endregion
    }// END CLASS DEFINITION SupportCaseTools
    
    
}
