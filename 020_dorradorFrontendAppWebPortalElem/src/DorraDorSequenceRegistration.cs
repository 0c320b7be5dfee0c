/*
 * Enrols a contact, found through the "EMail" web portal parameter, in mail sequence 5 when the
 * element's command runs; drawing only reads the element properties and outputs nothing. The
 * command reads AddressID and ContactID of a matching tdContacts row, checks
 * tdMailSequenceAddressAssignments for that address, contact and sequence, and inserts an
 * assignment dated today only if none exists yet.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    public class DorraDorSequenceRegistration : WPElement
    {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!bReadProps()) return false;
            
            return true;

        }

        public override bool bExecuteCmd()
        {
            // EMail holen
            string sEMail = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "EMail");
            // An empty or missing address ends the command as a success, so the page flow
            // continues without any database access.
            if (string.IsNullOrEmpty(sEMail)) return true; // nix zu tun

            // tdcontact holen
            FastRecordset rds = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "AddressID, ContactID", "tdContacts", "EMail=" + sEMail.gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lMailSequenceID = 5; // Newsletter-Sequenz
            // With no matching contact nothing is inserted and the command still returns true; if
            // several contacts share the address, only the first row read is used.
            if (!rds.EOF) 
            {
                // prüfen ob schon vorhanden
                if (DataMethods.gbDBExists(moPortalInfo.oClientInfo, "*", "tdMailSequenceAddressAssignments", "AddressID=" + rds[0].lValue.ToString() + " AND ContactID=" + rds[1].lValue.ToString() + " AND MailSequenceID=" + lMailSequenceID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) return true; // schon vorhanden

                // wenn nicht, neuen Eintrag erstellen
                string sSQL;
                // The key is obtained from RecordID.glGetNextRecordID for this table and written
                // explicitly into MailSequenceAssignID by the insert below.
                int lID = RecordID.glGetNextRecordID(moPortalInfo.oClientInfo, "tdMailSequenceAddressAssignments");
                sSQL = "INSERT INTO tdMailSequenceAddressAssignments(MailSequenceAssignID, MailSequenceID, AddressID, ContactID, AssignDate) VALUES(" + lID.ToString() + "," + lMailSequenceID.ToString() + "," + rds[0].lValue.ToString() + "," + rds[1].lValue.ToString() + "," + DataTools.gsDateTime2Sql(DateTime.Today) + ")";
                DataMethods2.glDBExecute(moPortalInfo.oClientInfo, sSQL);

            }

            return true;
        }

    }
}
