/*
 * Validates and post-processes a saved Exchange connection record. It reads the submitted form
 * values from the new-values XML and rejects the save with an error message when a data-type rule
 * is broken. For an existing record, it clears the sync markers when a setting that shapes the
 * sync has changed. A newly entered password is encrypted and stored, and the error count is reset
 * on every accepted save, so the timer's back-off starts from zero.
 */
using dorrador.IBase.Inofmation;
using Microsoft.Exchange.WebServices.Data;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    public sealed class ExchangeConnectorUpdate : IBaseUpdate
    {
        /// <summary>
        /// Returns false after adding one message to oClientInfo.oErrors; only the block for the
        /// chosen data type applies.
        /// </summary>
        public bool gbBaseUpdate(ClientInfo oClientInfo, BaseUpdateInfo oUpdate)
        {
            int lConnectionID;
            // A positive new record ID is preferred, otherwise the existing record ID is used. For
            // an edit of record 12 with no new ID, lConnectionID is 12.
            if (DataTypeFunctions.glCInt(oUpdate.sNewRecordID) > 0)
                lConnectionID = DataTypeFunctions.glCInt(oUpdate.sNewRecordID);
            else
                lConnectionID = DataTypeFunctions.glCInt(oUpdate.sRecordID);

            string sOwnerUserInitial = XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "cboOwnerUserInitial", "");
            string sSyncDataType = XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "cboSyncDataType", "");
            string sAddressSyncFromDorrador = XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "cboAddressSyncFromDorrador", "");
            int lInActive = XmlFunctions.glGetXMLTextValue(oUpdate.sXmlNewValues, "chkInActive", 0);
            int lSyncDirection = DataTypeFunctions.glCInt(XmlFunctions.glGetXMLTextValue(oUpdate.sXmlNewValues, "cboSyncDirection", 0));

            // Address connections need an address selection. An active one must also be the only
            // active address connection of its owner user. The record itself is excluded by ID, so
            // saving it again passes.
            if (sSyncDataType == "Addresses")   // Prüfe aktive Verbindung für sohelliche Benutzer
            {
                if (sAddressSyncFromDorrador.bIsNullOrEmpty())
                {
                    oClientInfo.oErrors.bAdd("Adressauswahl muss ausgewählt werden");
                    return false;
                }

                if (lInActive == 0)
                {
                    if (DataMethods.gbDBExists(oClientInfo, "ExchangeConnectionID", "TdExchangeConnections",
                        "InActive=0 AND SyncDataType='Addresses'  AND OwnerUserInitial=" + sOwnerUserInitial.gs2Sql() + " AND ExchangeConnectionID<>" + lConnectionID.ToString(),
                        PublicEnums.wfEnumDataSources.wfDataSourceClient))

                    {
                        oClientInfo.oErrors.bAdd("Es darf nur eine aktive Verbindung für Adressen existieren.");
                        return false;
                    }
                }
            }
            // A calendar connection needs the resource field to parse to a non-zero ID.
            if (sSyncDataType == "Calendar")   // Prüfe Ressource für Kalender
            {
                int lResourceID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "txtResourceID", ""));
                if (lResourceID == 0)
                {
                    oClientInfo.oErrors.bAdd("Bei Datenart Kalender muss das Feld \"Ressource für Kalender\" ausgefüllt sein.");
                    return false;
                }
            }
            // Applies the same one-active-per-owner rule to tasks; a connection saved as inactive
            // skips the check.
            if (sSyncDataType == "Task")    //  Prüfe aktive Verbindung für Aufgaben
            {
                if (lInActive == 0)
                {
                    if (DataMethods.gbDBExists(oClientInfo, "ExchangeConnectionID", "TdExchangeConnections", "InActive=0 AND SyncDataType='Task' AND OwnerUserInitial=" + sOwnerUserInitial.gs2Sql() + " AND ExchangeConnectionID<>" + lConnectionID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        oClientInfo.oErrors.bAdd("Es darf nur eine aktive Verbindung für Aufgaben existieren.");
                        return false;
                    }
                }
            }

            // Only for an existing record. If the sync direction, address selection or calendar
            // folder differs from the original values, LastSyncDate and SyncState are set to NULL.
            // For example, changing direction from 1 to 2 clears them, while saving unchanged
            // values does not.
            if (DataTypeFunctions.glCInt(oUpdate.sRecordID) > 0)
            {
                int lSyncDirectionSource = DataTypeFunctions.glCInt(XmlFunctions.glGetXMLTextValue(oUpdate.sXmlOrigValues, "cboSyncDirection", 0));
                string sAddressSyncFromDorradorSource = XmlFunctions.gsGetXMLText(oUpdate.sXmlOrigValues, "cboAddressSyncFromDorrador", "");
                string sAddressSyncFromDorradorNew = XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "cboAddressSyncFromDorrador", "");
                string sCalendarExchangeFolderIDSource = XmlFunctions.gsGetXMLText(oUpdate.sXmlOrigValues, "cboCalendarExchangeFolderID", "");
                string sCalendarExchangeFolderIDNew = XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "cboCalendarExchangeFolderID", "");
                if ((lSyncDirectionSource == lSyncDirection && sAddressSyncFromDorradorSource == sAddressSyncFromDorradorNew && sCalendarExchangeFolderIDSource == sCalendarExchangeFolderIDNew) == false)
                {
                    DataMethods2.glDBUpdate(oClientInfo, "TdExchangeConnections", "LastSyncDate=NULL,SyncState=NULL", "ExchangeConnectionID=" + lConnectionID.ToString());
                    // Record items are cleared by entity ID: 1000 or 1050 for address connections,
                    // and 6600 for every other data type.
                    if (sSyncDataType == "Addresses")
                    {
                        DataMethods2.glDBUpdate(oClientInfo, "TdExchangeRecordItems", "LastSyncDate=NULL", "ExchangeConnectionID=" + lConnectionID.ToString() + " AND (EntityID=1000 OR EntityID=1050)");
                    }
                    else
                    {  // bei Wechsel der Art (Calendar/Task)
                        DataMethods2.glDBUpdate(oClientInfo, "TdExchangeRecordItems", "LastSyncDate=NULL", "ExchangeConnectionID=" + lConnectionID.ToString() + " AND EntityID=6600");
                    }
                }
            }

            string sDlgLoginPassword = XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "txtDlgLoginPassword", "");
            // An empty dialog field leaves the stored password as it is; a filled one is encrypted
            // before it is written.
            if (sDlgLoginPassword.bIsNotNullOrEmpty())    //  Prompt : Passwort wurde geändert
            {
                sDlgLoginPassword = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.gsEncryptPwd(sDlgLoginPassword);
                DataMethods2.glDBUpdate(oClientInfo, "tdExchangeConnections", "LoginPassword=" + sDlgLoginPassword.gs2Sql(), "ExchangeConnectionID=" + lConnectionID.ToString());
            }
            // Reached only when every rule passed, so each accepted save resets the count the
            // timer service uses for back-off and its inactive limit.
            ExchangeMethods.mEmptyErrorCount(oClientInfo, lConnectionID);  // reset error count

            return true;
        }


    }
}
