/*
 * Renders a lead-address entry form as a portal element and, when it is posted, turns the posted
 * values into new CRM records. bDraw reads the values cached under a per-element session key and
 * republishes them under a shared key, so the form can be redrawn with earlier input. bExecuteCmd
 * writes the posted values to that key before validating and clears it only on success, so a
 * rejected submit keeps what the user typed. After validation and a duplicate check, bExecuteCmd
 * inserts an address, an optional contact, a lead and a lead transfer, and then optional links,
 * history, sectors, attributes, tasks and an info mail. The private helpers do these side steps,
 * and msGetContactField builds the salutation fields for the contact.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    /// <summary>
    /// [summary type="new"] 
    /// HTML-Output of LeadAddressForm
    /// [/summary]
    /// </summary>
    public class LeadAddressForm : WPElement
    {
        /// <summary>
        /// Writes one div with a post form inside it to osHTML. It returns false only when
        /// bReadProps fails, before anything is written. Otherwise it returns true after emitting
        /// child elements, a submit button and a hidden txtWebPortalCmd field that carries
        /// mlElementID.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            string sClass = "";
            string sButClass = "";
            DynamicObject oDyn = null;

            // The WPFormatExt property wins. Class is read only when WPFormatExt is empty, and the
            // button class falls back from WPFormatButtonExt to ClassButton in the same way.
            sClass = oProps.get_sProp("WPFormatExt", "");
            if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");
            sButClass = oProps.get_sProp("WPFormatButtonExt", "");
            if (sButClass.bIsNullOrEmpty()) sButClass = oProps.get_sProp("ClassButton", "");

            //SessionCache
            oDyn = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString(), null);
            // Copies the values that bExecuteCmd cached for this element into the shared
            // CurrentDynValues key. oDyn is null when nothing was cached. CurrentRecord is reset
            // to null so no record from an earlier request stays in the session for this draw.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDyn);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);

            osHTML.bAppend("<div");

            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

            // The form posts back to the current page, and the SSL property is handed to the link
            // builder.
            string sEditLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL", false));
            osHTML.bAppend("<form id=\"frm" + sElementName + "\"  method=\"post\" action=\"" + sEditLink + "\">");

            // Children are drawn between the form tags so that their inputs are part of the post.
            bDrawChildElements(osHTML);

            //Send-Button
            string sSendText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend");
            // A CmdSend element text overrides the button label; only without one is the
            // translated default used.
            if (sSendText.bIsNullOrEmpty()) sSendText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
            osHTML.bAppend("<input type=\"submit\" value=\"" + sSendText + "\"");
            if (sButClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sButClass + "\"");
            osHTML.bAppend(">");

            //Command
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
            osHTML.bAppend("</form>");
            osHTML.bAppend("</div>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

            return true;
        }

        /// <summary>
        /// Returns false with one translated error for each failed step: not logged in, no partner,
        /// a missing required field, a duplicate, or a lead insert that could not be built. The
        /// order matters: values are cached first, the address ID from the insert feeds the
        /// contact, lead, transfer, link, history and sectors, and errors are cleared only at the
        /// end of a successful run.
        /// </summary>
        public override bool bExecuteCmd()
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            if (!bReadProps())
                return false;

            int lPartnerID = 0;

            DynamicObject oNewDynValues = new DynamicObject();
            // Copies every posted field except the last one, by index. With 5 posted fields,
            // indexes 0 to 3 are copied; with 0 or 1 posted fields the loop does not run at all.
            for (int lIdx = 0; lIdx <= moPortalInfo.oRequest.Form.Count - 2; lIdx++)
                oNewDynValues.set_Prop(moPortalInfo.oRequest.Form.Keys[lIdx], moPortalInfo.oRequest.Form[lIdx]);
            // Cached before any check, so a failed submit is redrawn by bDraw with the user's
            // input still in place.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString(), oNewDynValues);

            //Felder übernehmen
            if (!moPortalInfo.oLogInInfo.bLoggedIn)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Sie müssen angeldet sein, um eine Leadadresse erfassen zu können."));
                return false;
            }

            // The partner is the active tdPartners row for the logged-in user's address. The
            // default of 0 means none was found, and the submit stops here.
            lPartnerID = DataMethods.glGetDBValue(oClientInfo, "PartnerID", "tdPartners", "InActive=0 AND AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lPartnerID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ihre Partner-ID konnte nicht ermittelt werden."));
                return false;
            }

            //check mussfelder
            if (oNewDynValues.get_sProp("Name1", "").bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Namen an."));
                return false;
            }
            // Required fields are checked in a fixed order: Name1, Street, Country, PostalCode,
            // City and AddressMemo. Only the first missing one is reported before returning.
            if (oNewDynValues.get_sProp("Street", "").bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine Straße an."));
                return false;
            }
            if (oNewDynValues.get_sProp("Country", "").bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Land an."));
                return false;
            }
            if (oNewDynValues.get_sProp("PostalCode", "").bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine PLZ an."));
                return false;
            }
            if (oNewDynValues.get_sProp("City", "").bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Ort an."));
                return false;
            }
            if (oNewDynValues.get_sProp("AddressMemo", "").bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Memotext an."));
                return false;
            }

            //Eindeutiger Name
            oNewDynValues.set_Prop("Matchcode", oNewDynValues.get_sProp("Name1", ""));
            // Matchcode becomes Name1 plus ", " plus City. For example, "Muster GmbH" and "Berlin"
            // give "Muster GmbH, Berlin". The validation above already makes City non-empty here.
            if (oNewDynValues.get_sProp("City", "").bIsNotNullOrEmpty()) oNewDynValues.set_Prop("Matchcode", oNewDynValues.get_sProp("Matchcode", "") + ", " + oNewDynValues.get_sProp("City", ""));
            // Cut to 50 characters, so a 60-character name-and-city string keeps only its first
            // 50.
            if (oNewDynValues.get_sProp("Matchcode", "").Len() > 50) oNewDynValues.set_Prop("Matchcode", oNewDynValues.get_sProp("Matchcode", "").Left(50));

            //if ms-crm Adress, KontaktPos & Contact record null, fill in 
            if (oNewDynValues.get_sProp("AddressFax", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("FaxNr", oNewDynValues.get_sProp("ContactFax", ""));
            else oNewDynValues.set_Prop("FaxNr", oNewDynValues.get_sProp("AddressFax", ""));
            // The address-level fax and phone are preferred and the contact-level values are the
            // fallback. The result lands in FaxNr and PhoneNr whichever source was used.
            if (oNewDynValues.get_sProp("AddressPhone", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("PhoneNr", oNewDynValues.get_sProp("ContactPhone", ""));
            else oNewDynValues.set_Prop("PhoneNr", oNewDynValues.get_sProp("AddressPhone", ""));

            // These element properties replace the posted values only when they are configured; an
            // empty property leaves the posted value untouched.
            if (oProps.get_sProp("AdressSource", "").bIsNotNullOrEmpty()) oNewDynValues.set_Prop("AdressSource", oProps.get_sProp("AdressSource", ""));
            if (oProps.get_sProp("MarketingAttribute", "").bIsNotNullOrEmpty()) oNewDynValues.set_Prop("MarketingAttribute", oProps.get_sProp("MarketingAttribute", ""));

            //Language setzen
            oNewDynValues.set_Prop("Language", oNewDynValues.get_sProp("AddressLanguage", ""));
            // Language for the address falls back from AddressLanguage to ContactLanguage and then
            // to the portal language.
            if (oNewDynValues.get_sProp("Language", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("Language", oNewDynValues.get_sProp("ContactLanguage", ""));
            if (oNewDynValues.get_sProp("Language", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("Language", moPortalInfo.sLanguage);

            //Save AddressMemo for MarketingTransfer
            if (!string.IsNullOrEmpty(oNewDynValues.get_sProp("MemoText", ""))) oNewDynValues.set_Prop("OrigMemoText", oNewDynValues.get_sProp("MemoText", ""));
            else oNewDynValues.set_Prop("OrigMemoText", oNewDynValues.get_sProp("AddressMemo", ""));

            //Take ContactMemoText if Filled with value
            if (oNewDynValues.get_sProp("MemoText", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("MemoText", oNewDynValues.get_sProp("AddressMemo", ""));

            //Vertriebsgebietskennung
            string sCompanyNumber = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdAddresses", "AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // sMarketingDesc is built from an optional prefix of up to 20 characters plus a space,
            // up to 25 characters of the logged-in address's Matchcode, "./", up to 35 characters
            // of the new Matchcode, and a closing ".". For example, prefix "Web", company "ACME"
            // and matchcode "Muster GmbH, Berlin" give "Web ACME./Muster GmbH, Berlin.".
            string sPrefix = moProps.get_sProp("DescPrefix", "").Left(20);
            if (sPrefix.bIsNotNullOrEmpty()) sPrefix += " ";
            string sMarketingDesc = sPrefix + sCompanyNumber.Left(25) + "./" + oNewDynValues.get_sProp("Matchcode", "").Left(35) + ".";

            string sMessage = "";//DoubleCheck
            // When gbDoubleCheck reports a match, nothing is inserted. An optional fail task and
            // an optional info mail, whose subject is prefixed with "Leadanlage-Dublette: ", are
            // created, and the submit is rejected.
            if (TalsaLor.Base.General.DoubleCheck.gbDoubleCheck(oClientInfo, 1000, oNewDynValues, ref sMessage))
            {
                if (!string.IsNullOrEmpty(oProps.get_sProp("CreateTaskUser", "")) || oProps.get_lProp("CreateTaskTeam", 0) > 0)
                    mbCreateFailTask(oClientInfo, 0, oProps.get_sProp("CreateTaskUser", ""), oProps.get_lProp("CreateTaskTeam", 0), oProps, oNewDynValues, sMarketingDesc);

                //Infomail senden
                if (oProps.get_lProp("MailTemplateInfo", 0) != 0)
                    mbSendInfoMail(oClientInfo, oNewDynValues, "Leadanlage-Dublette: " + sMarketingDesc);

                // Earlier errors are cleared so the duplicate message is the only one shown.
                moPortalInfo.oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Diese Adresse ist bereits in der Datenbank hinterlegt und kann daher nicht neu registriert werden."));
                return false;
            }

            int lNextAddressID, lNextNumber;
            string sAddressKeys, sAddressValues, sNextAddressNumber;
            dorrador.Sys.Data.Recordset orsAddresses;
            bool blnInsert;

            sAddressKeys = "";
            sAddressValues = "";
            lNextAddressID = 0;
            sNextAddressNumber = "";

            // The "1=2" filter returns no rows. The recordset is used only for the column layout
            // of tdAddresses, against which gbBuildInsertExpression builds the key and value
            // lists.
            orsAddresses = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "1=2", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            blnInsert = dorrador.Sys.Data.DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oNewDynValues, orsAddresses, "AddressID", ref sAddressKeys, ref sAddressValues);
            if (blnInsert && sAddressKeys.bIsNotNullOrEmpty())
            {
                // IDs and numbers are drawn only when an insert can be built. Otherwise
                // lNextAddressID stays 0, which skips the contact and sector steps and gives the
                // lead an AddressID of 0.
                lNextAddressID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");

                // The address number comes from the Template_WebshopAddressNumber general
                // property, or "*" when that property is unset, and is then formatted by
                // BaseNumberFormat for Addresses.
                sNextAddressNumber = dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopAddressNumber");
                if (sNextAddressNumber.bIsNullOrEmpty()) sNextAddressNumber = "*";
                sNextAddressNumber = dorrador.Sys.Main.BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sNextAddressNumber, "Addresses");

                sAddressKeys = sAddressKeys + ",AddressID,AddressNumber";
                sAddressValues = sAddressValues + "," + lNextAddressID.ToString() + ", " + dorrador.Sys.Data.DataTools.gsStr2Sql(sNextAddressNumber);

                if (sAddressKeys.bIsNotNullOrEmpty())
                {
                    // InStr returns 0 when CreationDate is not yet in the key list. The column is
                    // added with the current time only then, so a value that is already present is
                    // not written twice. CreationUser follows the same rule.
                    if (dorrador.Sys.Tools.StringFunctions.InStr(1, sAddressKeys, "CreationDate", true) == 0)
                    {
                        sAddressKeys = sAddressKeys + ",CreationDate";
                        sAddressValues = sAddressValues + "," + dorrador.Sys.Data.DataTools.gsDateTime2Sql(DateTime.Now);
                    }
                    if (dorrador.Sys.Tools.StringFunctions.InStr(1, sAddressKeys, "CreationUser", true) == 0)
                    {
                        sAddressKeys = sAddressKeys + ",CreationUser";
                        sAddressValues = sAddressValues + "," + dorrador.Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    }
                }
                dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAddresses(" + sAddressKeys + ") VALUES(" + sAddressValues + ")");
                // The new ID is stored on the posted values so it also appears among the values
                // listed in the info mail.
                oNewDynValues.set_Prop("AddressID", lNextAddressID);
            }

            //Save MemoText for Contact
            oNewDynValues.set_Prop("MemoText", oNewDynValues.get_sProp("OrigMemoText", ""));

            // MemoText was set back to OrigMemoText just above. OrigMemoText is the posted
            // MemoText, or AddressMemo when that was empty, while the address insert used MemoText
            // falling back to AddressMemo. The company Matchcode is saved here because the contact
            // step overwrites it.
            string sMatchCode = oNewDynValues.get_sProp("Matchcode", "");
            //ContactRecord anlegen (tdContacts)
            if (lNextAddressID != 0 && oNewDynValues.get_sProp("LastName", "").bIsNotNullOrEmpty())
            {
                // The contact block runs only when an address row was inserted and a LastName was
                // posted, and it starts from empty key lists.
                sAddressKeys = ""; sAddressValues = "";
                // When no memo is left at this point, the contact takes ContactMemo instead.
                if (oNewDynValues.get_sProp("MemoText", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("MemoText", oNewDynValues.get_sProp("ContactMemo", ""));

                //Namen - Feld
                oNewDynValues.set_Prop("Matchcode", oNewDynValues.get_sProp("LastName", "") + ", " + oNewDynValues.get_sProp("FirstName", ""));

                // The contact number derives from the address number, so address number "10042"
                // gives contact number "10042.1".
                oNewDynValues.set_Prop("ContactNumber", sNextAddressNumber + ".1");
                // Salutation and contact name are rendered from the tdAddressTitles templates for
                // the posted AddrTitle; see msGetContactField.
                oNewDynValues.set_Prop("FormOfAddress", msGetContactField(oClientInfo, "FormOfAddress", oNewDynValues));
                oNewDynValues.set_Prop("ContactName", msGetContactField(oClientInfo, "ContactName", oNewDynValues));

                //Language setzen
                oNewDynValues.set_Prop("Language", oNewDynValues.get_sProp("ContactLanguage", ""));
                // For the contact the language order is reversed: ContactLanguage first, then
                // AddressLanguage, then the portal language.
                if (oNewDynValues.get_sProp("Language", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("Language", oNewDynValues.get_sProp("AddressLanguage", ""));
                if (oNewDynValues.get_sProp("Language", "").bIsNullOrEmpty()) oNewDynValues.set_Prop("Language", moPortalInfo.sLanguage);

                // Again an empty recordset, here used only for the tdContacts columns, with the
                // listed fields passed to gbBuildInsertExpression.
                orsAddresses = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "1=2", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                blnInsert = dorrador.Sys.Data.DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oNewDynValues, orsAddresses, "AddressID,ContactID,Street,Country,PostalCode,City", ref sAddressKeys, ref sAddressValues);
                if (blnInsert && sAddressKeys.bIsNotNullOrEmpty())
                {
                    lNextNumber = dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                    // Appends the new ContactID, the AddressID of the address inserted above, and
                    // a MainContact value of -1.
                    sAddressKeys = sAddressKeys + ",ContactID,AddressID,MainContact";
                    sAddressValues = sAddressValues + "," + lNextNumber.ToString() + "," + lNextAddressID.ToString() + ",-1";
                    if (sAddressKeys.bIsNotNullOrEmpty())
                    {
                        if (dorrador.Sys.Tools.StringFunctions.InStr(1, sAddressKeys, "CreationDate", true) == 0)
                        {
                            sAddressKeys = sAddressKeys + ",CreationDate";
                            sAddressValues = sAddressValues + "," + dorrador.Sys.Data.DataTools.gsDateTime2Sql(DateTime.Now);
                        }
                        if (dorrador.Sys.Tools.StringFunctions.InStr(1, sAddressKeys, "CreationUser", true) == 0)
                        {
                            sAddressKeys = sAddressKeys + ",CreationUser";
                            sAddressValues = sAddressValues + "," + dorrador.Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                        }
                    }
                    dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdContacts(" + sAddressKeys + ") VALUES(" + sAddressValues + ")");
                }
            }

            //Save MemoText for Lead
            oNewDynValues.set_Prop("MemoText", oNewDynValues.get_sProp("OrigMemoText", ""));
            // Restores the company Matchcode that the contact step replaced with "LastName,
            // FirstName", so LeadDesc shows the company name.
            oNewDynValues.set_Prop("Matchcode", sMatchCode);

            //Lead erstellen

            DynamicObject oDyn = new DynamicObject();

            // The lead is built in a fresh DynamicObject from computed values and element
            // properties, not from the posted fields.
            int lLeadID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdLeads");
            oDyn.set_Prop("LeadID", lLeadID);
            oDyn.set_Prop("LeadNumber", dorrador.Sys.Main.BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Leads"));
            // For example, "Portallead: Muster GmbH, Berlin" is kept whole because it is within 50
            // characters; longer text is cut to 50.
            oDyn.set_Prop("LeadDesc", ("Portallead: " + oNewDynValues.get_sProp("Matchcode", "")).Left(50));
            oDyn.set_Prop("LeadSource", moProps.get_lProp("LeadSource", 0));
            oDyn.set_Prop("LeadState", moProps.get_lProp("LeadState", 0));
            oDyn.set_Prop("AddressID", lNextAddressID);
            oDyn.set_Prop("FirstContactDate", DateTime.Today);
            oDyn.set_Prop("LastContactDate", DateTime.Today);
            // Next due date is three days after today, the same offset the transfer record uses.
            oDyn.set_Prop("NextDueDate", DateTime.Today.AddDays(3));
            oDyn.set_Prop("TransferDate", DateTime.Today);
            oDyn.set_Prop("Result", "0");
            oDyn.set_Prop("PartnerID", lPartnerID);
            oDyn.set_Prop("MemoText", oNewDynValues.get_sProp("MemoText", ""));
            oDyn.set_Prop("CreationDate", DateTime.Now);
            oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            oDyn.set_Prop("SenderPartnerID", lPartnerID);
            oDyn.set_Prop("ReceiverPartnerID", lPartnerID);
            oDyn.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oDyn.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);

            sAddressKeys = ""; sAddressValues = "";
            orsAddresses = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdLeads", "1=2", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // An empty list is passed, so every lead value that matches a tdLeads column goes into
            // the insert.
            blnInsert = dorrador.Sys.Data.DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDyn, orsAddresses, "", ref sAddressKeys, ref sAddressValues);
            if (blnInsert && sAddressKeys.bIsNotNullOrEmpty())
            {
                dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdLeads(" + sAddressKeys + ") VALUES(" + sAddressValues + ")");
                // Attribute values are written only after the lead row has been inserted, against
                // the new address ID.
                mSaveLeadAttributeValues(ref oNewDynValues, oClientInfo, lNextAddressID);
            }
            else
            {
                // Reached when no insert could be built for tdLeads. The address and contact steps
                // above have already run at this point.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Anlage des Lead-Datensatzes."));
                return false;
            }

            //TransferRecord erzeugen
            string sSQL = "INSERT INTO tdLeadTransfers(TransferID,LeadID,PartnerID,TransferDate, LastContactDate, NextContactDate)  VALUES ( " + dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdLeadTransfers") + ", " + lLeadID + ", " + lPartnerID + ", " + dorrador.Sys.Data.Extensions.gs2Sql(DateTime.Today) + "," + dorrador.Sys.Data.Extensions.gs2Sql(DateTime.Today) + "," + dorrador.Sys.Data.Extensions.gs2Sql(DateTime.Today.AddDays(3)) + ")";
            // The transfer row repeats the lead's partner and dates: transfer and last contact
            // today, next contact in three days.
            dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);

            //Verknüpfung herstellen
            int lAddressLinkType = moProps.get_lProp("AddressLinkType", 0);
            // Links the logged-in user's address to the new address only when AddressLinkType is
            // configured non-zero.
            if (lAddressLinkType != 0)
            {
                sSQL = "INSERT INTO tdDeliveryAddresses(AddressID,DeliveryAddressID,LinkType) VALUES(" + moPortalInfo.oLogInInfo.lAddressID.ToString() + ", " + lNextAddressID.ToString() + ", " + lAddressLinkType.ToString() + ") ";
                dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
            }

            //Adreßkontakt anlegen (Historie)
            int lContactType = moProps.get_lProp("DefaultContactType", 0);
            // All three values are read from DefaultContactType, so the sales contact is created
            // exactly when that property is non-zero.
            int lContactResult = moProps.get_lProp("DefaultContactType", 0);
            int lContactCause = moProps.get_lProp("DefaultContactType", 0);
            if (lContactCause != 0 && lContactType != 0 && lContactResult != 0)
            {
                // Creates the history entry on the new address with sMarketingDesc. Its memo is
                // then filled from the posted ContactDescText, and it is stamped with the
                // logged-in company's Matchcode (up to 50 characters) and creation data.
                int lNewSalesContact = TalsaLor.CRM.Marketing.Activities.glCreateSalesContact(oClientInfo, lNextAddressID, lContactType, lContactResult, sMarketingDesc, lContactCause, DateTime.Now, 0);
                dorrador.Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdSalesContacts", "ContactDescText", oNewDynValues.get_sProp("ContactDescText", ""), "ContactID=" + lNewSalesContact.ToString());
                dorrador.Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdSalesContacts", "ContactPartnerDesc=" + dorrador.Sys.Data.Extensions.gs2Sql(sCompanyNumber, 50) + ",CreationDate=" + dorrador.Sys.Data.Extensions.gs2Sql(DateTime.Now, true) + ",CreationUser=" + dorrador.Sys.Data.Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser), "ContactID=" + lNewSalesContact.ToString());
            }

            //Industry Sector adden
            if (lNextAddressID > 0) mSaveIndustrySectors(ref oNewDynValues, oClientInfo, lNextAddressID);

            //Task erstellen
            if (!string.IsNullOrEmpty(oProps.get_sProp("CreateTaskUser", "")) || oProps.get_lProp("CreateTaskTeam", 0) > 0)
                mbCreateTask(oClientInfo, lNextAddressID, oProps.get_sProp("CreateTaskUser", ""), oProps.get_lProp("CreateTaskTeam", 0), oProps, oNewDynValues, sMarketingDesc);

            //Infomail senden
            if (oProps.get_lProp("MailTemplateInfo", 0) != 0)
                mbSendInfoMail(oClientInfo, oNewDynValues, sMarketingDesc);

            //Infotext anzeigen
            string sInfoText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "InfoText");
            // A configured InfoText is shown after a successful submit; without one, no info text
            // is set.
            if (sInfoText.bIsNotNullOrEmpty()) Toolfunctions.gbSetInfoText(moPortalInfo, sInfoText);

            // Clears errors collected during the run so a successful submit shows none.
            moPortalInfo.oClientInfo.oErrors.bClear();

            // Removing the cached values makes the next draw of this element start with an empty
            // form.
            moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString());

            return true;
        }

        /// <summary>
        /// Scans every property for names of the form wfAddressIndustrySector_ followed by an ID
        /// whose value is true. For example, wfAddressIndustrySector_12 set to true links sector 12
        /// to the address. A null object does nothing.
        /// </summary>
        private void mSaveIndustrySectors(ref DynamicObject oDyn, ClientInfo oClientInfo, int lAddressID)
        {
            if (oDyn == null) return;

            DynamicObjectProperty oProperty;
            String sPropName;
            int lIndustrySectorID;

            for (int lLoop = 0; lLoop <= oDyn.lPropertyCount - 1; lLoop++)
            {
                oProperty = oDyn.get_oProperty(lLoop);
                sPropName = oProperty.sName;

                if (sPropName.StartsWith("wfAddressIndustrySector_"))
                {
                    if (DataTypeFunctions.gbCBool(oProperty.vntValue))
                    {
                        // IDs of 0 or below are ignored by the check that follows.
                        lIndustrySectorID = DataTypeFunctions.glCInt(sPropName.Replace("wfAddressIndustrySector_", string.Empty));
                        if (lIndustrySectorID > 0)
                        {
                            // The existence check keeps each pair of address and sector to one
                            // row, even when the same sector arrives again.
                            if (!dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, "*", "tdAddressSectors", "AddressID=" + lAddressID + " AND IndustrySectorID=" + lIndustrySectorID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                                dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAddressSectors (AddressID,IndustrySectorID) VALUES (" + lAddressID + "," + lIndustrySectorID + ")");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every property whose name starts with Attr_ is written as an attribute of the address.
        /// Replace removes all Attr_ occurrences, so "Attr_Color" becomes "Color". The attribute
        /// type is looked up by name; type 4 values are converted with gbCBool, and all other types
        /// pass the raw value.
        /// </summary>
        private void mSaveLeadAttributeValues(ref DynamicObject oDyn, ClientInfo oClientInfo, int lAddressID)
        {
            if (oDyn == null) return;

            DynamicObjectProperty oProperty;
            String sPropName;
            int lAttributeType;

            for (int lLoop = 0; lLoop <= oDyn.lPropertyCount - 1; lLoop++)
            {
                oProperty = oDyn.get_oProperty(lLoop);
                sPropName = oProperty.sName;

                if (sPropName.StartsWith("Attr_"))
                {
                    sPropName = sPropName.Replace("Attr_", "");
                    // An attribute name missing from tdAttributes gives the default 0, which takes
                    // the raw-value branch.
                    lAttributeType = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + sPropName.gs2Sql(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (lAttributeType == 4)
                        TalsaLor.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, 1000, lAddressID, sPropName, DataTypeFunctions.gbCBool(oProperty.vntValue));
                    else
                        TalsaLor.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, 1000, lAddressID, sPropName, oProperty.vntValue);
                }
            }

        }

        /// <summary>
        /// A newly inserted element of this kind gets its DataSource property set to "Contacts".
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DataSource", "Contacts");
            return true;
        }

        /// <summary>
        /// Creates a task for a rejected duplicate, assigned to the user and/or team given. Its
        /// description is "Dublette-" plus sTaskDesc, cut to 200 characters, and its text lists
        /// every posted value as "name: value" on its own line. It returns true once glSave has
        /// been called.
        /// </summary>
        private bool mbCreateFailTask(ClientInfo oClientInfo, int lAddressID, string sTaskUser, int lTaskTeamID, DynamicObject oProps, DynamicObject oDynForm, string sTaskDesc)
        {
            TalsaLor.Base.General.Task oTask = new TalsaLor.Base.General.Task();

            //Task-Info-Text
            FastString osTaskInfo = new FastString();
            DynamicObjectProperty oDynProp;
            for (int lLoop = 0; lLoop <= oDynForm.lPropertyCount - 1; lLoop++)
            {
                oDynProp = oDynForm.get_oProperty(lLoop);
                osTaskInfo.bAppend(oDynProp.sName + ": " + DataTypeFunctions.gsCStr(oDynProp.vntValue) + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            }

            //Anlegen
            oTask.gbNew(oClientInfo);
            DynamicObject oTaskProps = oTask.oMember;
            if (!string.IsNullOrEmpty(sTaskUser)) oTaskProps.set_Prop("UserName", sTaskUser);
            if (lTaskTeamID > 0) oTaskProps.set_Prop("TaskTeam", lTaskTeamID);
            oTaskProps.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oTaskProps.set_Prop("TaskDate", DateTime.Today);
            oTaskProps.set_Prop("TaskDueDate", DateTime.Today);
            oTaskProps.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oTaskProps.set_Prop("TaskType", 0);
            oTaskProps.set_Prop("TaskDesc", ("Dublette-" + sTaskDesc).Left(200));
            oTaskProps.set_Prop("TaskDescText", osTaskInfo.sString);

            oTask.glSave(oClientInfo, false, false);

            return true;
        }

        /// <summary>
        /// Creates an address task (type 2) due today for the user and/or team. TaskCommand points
        /// at the new address, so address 4711 gives "Addresses;4711", and the description is
        /// sTaskDesc cut to 200 characters. It returns true once glSave has been called.
        /// </summary>
        private bool mbCreateTask(ClientInfo oClientInfo, int lAddressID, string sTaskUser, int lTaskTeamID, DynamicObject oProps, DynamicObject oDynForm, string sTaskDesc)
        {
            TalsaLor.Base.General.Task oTask = new TalsaLor.Base.General.Task();

            //Anlegen
            oTask.gbNew(oClientInfo);
            DynamicObject oTaskProps = oTask.oMember;
            if (!string.IsNullOrEmpty(sTaskUser)) oTaskProps.set_Prop("UserName", sTaskUser);
            if (lTaskTeamID > 0) oTaskProps.set_Prop("TaskTeam", lTaskTeamID);
            oTaskProps.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oTaskProps.set_Prop("TaskDate", DateTime.Today);
            oTaskProps.set_Prop("TaskDueDate", DateTime.Today);
            oTaskProps.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oTaskProps.set_Prop("TaskType", 2); //Adresstask
            oTaskProps.set_Prop("TaskCommand", "Addresses;" + lAddressID.ToString());
            oTaskProps.set_Prop("TaskDesc", sTaskDesc.Left(200));

            oTask.glSave(oClientInfo, false, false);

            return true;
        }

        /// <summary>
        /// Sends the info mail for template MailTemplateInfo. The body is the template text
        /// followed by every value in oDyn, the subject is sDesc, and the recipients are joined
        /// with ";". It returns the result of gbSaveMail.
        /// </summary>
        private bool mbSendInfoMail(ClientInfo oClientInfo, DynamicObject oDyn, string sDesc)
        {
            FastString osBody = new FastString();
            string sSubject = "";
            string sQuote = "";
            string sSignature = "";

            osBody.bAppend(TalsaLor.Base.MailTools.MailTools.gsGetTemplateText(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), (dorrador.Sys.Email.EMailAddress)null, ref sSubject, ref sSignature));
            // The subject read from the template is replaced by the caller's description.
            sSubject = sDesc;

            //AdressInfo in HTML hängen...
            osBody.bAppend("<br><br>");
            DynamicObjectProperty oProperty;
            for (int lLoop = 0; lLoop <= oDyn.lPropertyCount - 1; lLoop++)
            {
                oProperty = oDyn.get_oProperty(lLoop);
                // Names and values are HTML-encoded because posted text is placed into the HTML
                // body.
                osBody.bAppend(System.Net.WebUtility.HtmlEncode(oProperty.sName) + ": " + System.Net.WebUtility.HtmlEncode(DataTypeFunctions.gsCStr(oProperty.vntValue)) + "<br>");
            }
            osBody.bAppend("<br><br>");

            Collection coTo = new Collection();
            Collection coCC = new Collection();
            Collection coBCC = new Collection();

            string sTo = "";
            string sCC = "";
            string sBCC = "";
            sTo = oProps.get_sProp("MailTemplateInfoTo", "");

            //To
            TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref coTo, ref coCC, ref coBCC);
            // Recipients from the MailTemplateInfoTo property come first and the template's To
            // addresses are appended. A property with one address and a template with two give
            // three entries separated by ";".
            foreach (dorrador.Sys.Email.EMailAddress oEmail in coTo)
            {
                if (sTo.bIsNotNullOrEmpty()) sTo += ";";
                sTo += oEmail.sAddress;
            }

            //CC
            TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref coTo, ref coCC, ref coBCC);
            foreach (dorrador.Sys.Email.EMailAddress oEmail in coCC)
            {
                if (sCC.bIsNotNullOrEmpty()) sCC += ";";
                sCC += oEmail.sAddress;
            }

            //BCC
            TalsaLor.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref coTo, ref coCC, ref coBCC);
            foreach (dorrador.Sys.Email.EMailAddress oEmail in coBCC)
            {
                if (sBCC.bIsNotNullOrEmpty()) sBCC += ";";
                sBCC += oEmail.sAddress;
            }

            // sSignature is reused as the sender address passed to gbSaveMail. It comes from the
            // template's MailTemplateFrom column, with a fixed fallback when that is empty.
            sSignature = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + oProps.get_lProp("MailTemplateInfo", 0).ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (sSignature.bIsNullOrEmpty()) sSignature = "info@portal.example";
            int lWorkflowID = 0;
            int lArtmailID = 0;
            return TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo, ref lWorkflowID, ref lArtmailID, sSignature, sTo, sCC, sBCC, sSubject, osBody.sString, 0, true);

        }

        /// <summary>
        /// Loads the StdFormOfAddress or StdContactName template for the posted AddrTitle, and
        /// returns "" when there is none or sField matches neither name. Otherwise it replaces the
        /// contact placeholders, with $ContactTitle$ taking the description from tdContactTitles,
        /// collapses spaces, and cuts the result to 100 characters.
        /// </summary>
        private object msGetContactField(ClientInfo oClientInfo, string sField, DynamicObject oDyn)
        {
            string sValue = "";
            if (sField == "FormOfAddress") sValue = DataMethods.gsGetDBValue(oClientInfo, "StdFormOfAddress", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else if (sField == "ContactName") sValue = DataMethods.gsGetDBValue(oClientInfo, "StdContactName", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (sValue.bIsNullOrEmpty()) return "";
            else
            {
                sValue = dorrador.Sys.Tools.StringFunctions.Replace(sValue, "$ContactLastName$", oDyn.get_sProp("LastName", ""), true);
                sValue = dorrador.Sys.Tools.StringFunctions.Replace(sValue, "$ContactFirstName$", oDyn.get_sProp("FirstName", ""), true);
                sValue = dorrador.Sys.Tools.StringFunctions.Replace(sValue, "$ContactAddrTitle$", oDyn.get_sProp("AddrTitle", ""), true);
                string sContactTitle = oDyn.get_sProp("ContactTitle", "");
                if (sContactTitle.bIsNotNullOrEmpty()) sContactTitle = DataMethods.gsGetDBValue(oClientInfo, "ContactTitleDesc", "tdContactTitles", "ContactTitleName=" + DataTools.gsStr2Sql(sContactTitle), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sValue = dorrador.Sys.Tools.StringFunctions.Replace(sValue, "$ContactTitle$", sContactTitle, true);
                // A placeholder that resolves to empty leaves a run of spaces. Replacing three
                // spaces and then two turns "Dear  Muster" into "Dear Muster".
                sValue = dorrador.Sys.Tools.StringFunctions.Replace(sValue, "   ", " ", true); //Remove double-spaces
                sValue = dorrador.Sys.Tools.StringFunctions.Replace(sValue, "  ", " ", true); //Remove double-spaces
                sValue = sValue.Left(100);
                return sValue;
            }
        }
    }
}
