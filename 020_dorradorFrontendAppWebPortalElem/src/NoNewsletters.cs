/*
 * Handles a newsletter unsubscribe in two steps. bDraw decrypts the AddressInfo query value into
 * an address and a contact ID, keeps each only if its stored email matches the EMail query value
 * ignoring case, and saves the result as portal parameters keyed by the element ID before drawing
 * child elements and an unsubscribe link. bExecuteCmd reads those parameters, sets NoNewsletters
 * to -1 either on every active address and contact with that email or on the one verified record,
 * may create a task and a sales contact, and then picks the OK or error target page. The command
 * depends on bDraw having stored these parameters earlier.
 */
using dorrador.TalsaLor.Base.General;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Elements.Forms;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Newslettersystem: Kontakt/Adresse soll aus dem Abonnentenkreis entfernt werden
    /// </summary>
    public class NoNewsletters : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) return false;

            #region Member
            int lAddressID;
            int lContactID;

            string sEMail;
            string sTempString;
            string sClassName;
            string sNewsletterKey;
            string sEMailLink;
            #endregion


            #region Style Classes holen
            sClassName = oProps.get_sProp("WPFormatExt", "");
            // The extended format property wins over the plain Class property; the link class
            // below uses the same order.
            if (sClassName.bIsNullOrEmpty()) sClassName = oProps.get_sProp("Class", "");           

            sEMailLink = oProps.get_sProp("WPFormatLinkExt", "");
            if (sEMailLink.bIsNullOrEmpty()) sEMailLink = oProps.get_sProp("ClassLink", "");
            #endregion


            #region Gewünschte Adresse und Kontakt ermitteln

            lAddressID = 0;
            lContactID = 0;

            // Parameter holen
            sEMail = moPortalInfo.oRequest.QueryString["EMail"];
            // Both values come straight from the query string and are null when the key is absent.
            sNewsletterKey = moPortalInfo.oRequest.QueryString["AddressInfo"];

            // decodieren
            sNewsletterKey = BasicFunctions.gsDecrypt(sNewsletterKey, "MarketingKeyAddAddress");

            // If decryption yields nothing, both IDs stay zero and the error text is shown.
            if (sNewsletterKey.bIsNotNullOrEmpty())
            {
                string[] arr;

                arr = StringFunctions.Split(sNewsletterKey, ";");
                // UBound above zero means at least two parts, e.g. "1203;4" gives address 1203 and
                // contact 4; further parts are ignored, and a single part leaves both IDs at zero.
                if (BasicFunctions.UBound(arr) > 0)
                {
                    lAddressID = DataTypeFunctions.glCInt(arr[0]);
                    lContactID = DataTypeFunctions.glCInt(arr[1]);
                }
            }



            // Prüfung ob die angegebene EMail-Adresse und der ermittelte Kontakt übereinstimmen
            if (lContactID != 0)
            {
                sTempString = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "EMail", "tdContacts", $"ContactID={lContactID}");
                // Both sides are lowercased, so a difference only in letter case still matches; a
                // mismatch drops only the contact, and the address is then checked on its own.
                if (StringFunctions.LCase(sEMail) != StringFunctions.LCase(sTempString)) lContactID = 0; // Adresse stimmt nicht überein
            }

            // Prüfung ob die angegebene EMail-Adresse und die ermittelte Adresse übereinstimmen
            if (lContactID == 0 && lAddressID != 0)
            {
                // The address is checked only when no contact survived, so with a verified contact
                // the address ID is kept without comparing its email.
                sTempString = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "EMail", "tdAddresses", $"AddressID={lAddressID}");
                if (StringFunctions.LCase(sEMail) != StringFunctions.LCase(sTempString)) lAddressID = 0; // Adresse stimmt nicht überein
            }
            #endregion


            #region Ausagabe der Element-Inhalte
            osHTML.bAppend("<span");
            osHTML.bAppend($" id=\"{sElementName}\"");
            if (sClassName.bIsNotNullOrEmpty()) osHTML.bAppend($" class=\"{sClassName}\"");
            osHTML.bAppend(">");

            // Both IDs at zero means nothing was verified; then only the ErrText label is shown,
            // and no parameters are set for the command.
            if (lAddressID == 0 && lContactID == 0)
            {
                // Fehlertext:  Adresse konnte nicht (zweifelsfrei) ermittelt werden
                osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, this.lElementID, "ErrText"));
            }
            else
            {
                // WebPortal-Parameter setzen (werden dann im Updatedialog verwendet)
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, $"NoNewsletter_ContactID_{lElementID}", lContactID);
                // Keys carry the element ID so several unsubscribe elements keep separate values;
                // the unkeyed NoNewsletter_EMail copy is not read by this class.
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, $"NoNewsletter_AddressID_{lElementID}", lAddressID);
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, $"NoNewsletter_EMail_{lElementID}", sEMail);
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, $"NoNewsletter_EMail", sEMail);


                // Context-Datensätze setzen
                if (lContactID != 0)
                    FormTools.gbGetDataSourceRecord(moPortalInfo, "Contacts", lElementID, "", $"tdContacts.ContactID={lContactID}");
                else
                    FormTools.gbGetDataSourceRecord(moPortalInfo, "Contacts", lElementID, "", $"tdAddresses.AddressID={lAddressID}", "tdAddresses LEFT JOIN tdContacts ON tdAddresses.AddressID=tdContacts.AddressID AND tdContacts.ContactID=0");


                // Evt. eingebettete Elemente laden (z.B. Anzeige von Text- und Adressdaten)
                bDrawChildElements(osHTML);


                // Link zum Abmelden
                string fullURL = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, "", lElementID);

                // Before this link, the Contacts data source is loaded by the verified contact, or
                // else by the address through a left join limited to ContactID 0, so child
                // elements can show that record; the link itself is the current page built with
                // this element's ID.
                osHTML.bAppend("<a ");
                osHTML.bAppend($" id=\"{sElementName}\"");
                if (sEMailLink.bIsNotNullOrEmpty()) osHTML.bAppend($" class=\"{sEMailLink}\"");
                osHTML.bAppend($" href=\"{fullURL}\"");
                osHTML.bAppend(">");
                osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "LinkText"));
                osHTML.bAppend("</a>");
            }


            // The span is closed with a CRLF in both the error and the success case.
            osHTML.bAppend($"</span>{StringFunctions.vbCrLf()}");
            #endregion

            //---
            return true;
        }
        

        /// <summary>
        /// Neueinfügen -> Default-Werte setzen
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            #region Default-Werte setzen

            // Standard-Labels setzen
            EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "ErrText", "Fehler bei der Ermittlung der Adresse");
            // ErrText and LinkText are the two labels bDraw reads; the DataSource value matches
            // the "Contacts" name bDraw loads.
            EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "LinkText", "Abmelden");


            // Zuordung Datenquelle
            EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DataSource", "Contacts");
            #endregion

            // OK
            return true;
        }

        public override bool bExecuteCmd()
        {
            // Stays false in the DeactivateAll branch, so that branch always ends on TargetPageErr
            // and never creates a task or sales contact.
            bool bSuccess = false;


            if (!bReadProps()) return false;

            #region Member
            int lAddressID;
            int lContactID;
            string sEMail;
            string sTempString;
            #endregion


            #region infos laden
            bool bDeactivateAll = oProps.get_bProp("DeactivateAll", false);
            // These are the values bDraw stored under this element's ID after checking them
            // against the database.
            lContactID = Toolfunctions.glGetWebPortalParam(moPortalInfo, $"NoNewsletter_ContactID_{lElementID}");
            lAddressID = Toolfunctions.glGetWebPortalParam(moPortalInfo, $"NoNewsletter_AddressID_{lElementID}");
            sEMail = Toolfunctions.gsGetWebPortalParam(moPortalInfo, $"NoNewsletter_EMail_{lElementID}");
            #endregion


            #region Newsletter löschen
            if (bDeactivateAll) // grundsätzlich?
            {

                string sSQLUpdate;
                string sSQLWhere;


                // global deaktivieren
                sSQLUpdate = $"NoNewsletters=-1, NewsletterRegistrationDate={System.DateTime.Now.gs2Sql(false)}";
                // Every active address and contact row with this email is flagged, not only the
                // verified one, and NewsletterRegistrationDate is set to now.
                sSQLWhere = $"EMail={sEMail.gs2Sql()} AND InActive=0";

                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdAddresses", sSQLUpdate, sSQLWhere);
                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdContacts", sSQLUpdate, sSQLWhere);
            }
            else
            {
                // Adresse/ Kontakt entf.
                if (lContactID != 0)
                {
                    sTempString = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "EMail", "tdContacts", $"ContactID={lContactID}");
                    // The email is compared again at command time, so a contact whose email
                    // changed since drawing is left untouched.
                    if (StringFunctions.LCase(sEMail) == StringFunctions.LCase(sTempString))
                    {
                        DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdContacts", "NoNewsletters=-1", $"ContactID={lContactID}");
                        bSuccess = true;
                    }
                }
                else if (lAddressID != 0)
                {
                    // The address is flagged only when no contact ID was kept; a kept contact
                    // never updates its address row.
                    sTempString = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "EMail", "tdAddresses", $"AddressID={lAddressID}");
                    if (StringFunctions.LCase(sEMail) == StringFunctions.LCase(sTempString))
                    {
                        DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdAddresses", "NoNewsletters=-1", $"AddressID={lAddressID}");
                        bSuccess = true;
                    }
                }
            }
            #endregion


            #region ggf. Aufgabe und/oder Vertriebskontakt erstellen
            // A task is created after a successful update when a user name or a positive team ID
            // is configured.
            if (bSuccess && (!string.IsNullOrEmpty(oProps.get_sProp("CreateTaskUser", "")) || oProps.get_lProp("CreateTaskTeam", 0) > 0))
                mbCreateTask(moPortalInfo.oClientInfo, lAddressID, lContactID, sEMail, oProps.get_sProp("CreateTaskUser", ""), oProps.get_lProp("CreateTaskTeam", 0), oProps);

            if (bSuccess && oProps.get_bProp("CreateSalesContact", false))
            {
                string sSalesContactDesc = oProps.get_sProp("SalesContactDesc", "");
                int lSalesContactType = oProps.get_lProp("SalesContactType", 0);
                int lSalesContactTopic = oProps.get_lProp("SalesContactTopic", 0);
                int lContactResult = oProps.get_lProp("ContactResult", 0);

                // The sales contact uses the configured description, type, topic and result for
                // the same address, contact and email.
                Toolfunctions.gbCreateSalesContact(moPortalInfo, lAddressID, lContactID, sEMail, sSalesContactDesc, lSalesContactType, lSalesContactTopic, lContactResult);
            }
            #endregion


            #region Ziel anhand öb Erfolg festlegen
            // Either target is zero when its property is not set.
            if (bSuccess) moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageOK", 0);
            else moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageErr", 0);
            #endregion

            // OK
            return true;
        }

        /// <summary>
        /// Builds a new Task through gbNew, fills its member object and saves it through glSave; it
        /// returns true whatever the save returns. The description is CreateTaskDesc with "$1"
        /// replaced by the email and cut to 200 characters, e.g. "Unsubscribe $1" becomes
        /// "Unsubscribe " followed by the email.
        /// </summary>
        private bool mbCreateTask(ClientInfo oClientInfo, int lAddressID, int lContactID, string sEMail, string sTaskUser, int lTaskTeamID, DynamicObject oProps)
        {
            // NeutralTask-Objekt erstellen
            Task oTask = new Task();
            oTask.gbNew(oClientInfo);


            // Infos aufbereiten
            string sEntityDesc;
            DynamicObject oMember = oTask.oMember;

            // User and team are set only when configured, so either or both may stay unset on the
            // task.
            if (!string.IsNullOrEmpty(sTaskUser)) oMember.set_Prop("UserName", sTaskUser);
            if (lTaskTeamID > 0) oMember.set_Prop("TaskTeam", lTaskTeamID);
            oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("TaskDate", System.DateTime.Today);
            oMember.set_Prop("TaskDueDate", System.DateTime.Today);
            oMember.set_Prop("CreationDate", DataTools.gsDateTime2Sql(System.DateTime.Now));
            oMember.set_Prop("TaskType", 2);
            // TaskCommand points the task at the address, e.g. "Addresses;1203"; with address ID
            // zero it becomes "Addresses;0".
            oMember.set_Prop("TaskCommand", "Addresses;" + lAddressID);
            oMember.set_Prop("TaskDesc", StringFunctions.Left(StringFunctions.Replace(oProps.get_sProp("CreateTaskDesc", ""), "$1", sEMail), 200));
            oMember.set_Prop("TaskText", sEMail);
            // The address and contact descriptions are appended on new lines only when a contact
            // ID is present; otherwise the task text is the email alone.
            if (lContactID != 0)
            {
                sEntityDesc = Entities.gsGetEntityDesc(oClientInfo, "Addresses", lAddressID);
                oMember.set_Prop("TaskText", oMember.get_sProp("TaskText", "") + StringFunctions.vbCrLf() + sEntityDesc);

                sEntityDesc = Entities.gsGetEntityDesc(oClientInfo, "Contacts", lContactID);
                oMember.set_Prop("TaskText", oMember.get_sProp("TaskText", "") + StringFunctions.vbCrLf() + sEntityDesc);
            }

            // Task speichern
            oTask.glSave(oClientInfo, false, false);

            return true;
        }
    }    
}
