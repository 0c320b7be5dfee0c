/*
 * Renders a multipart POST form for adding an action entry to a support case and processes its
 * submission. bDraw copies this element's cached input values into the shared "CurrentDynValues"
 * session entry and clears "CurrentRecord". It then lets child elements draw the fields and adds a
 * hidden "txtWebPortalCmd" field holding the element ID. bExecuteCmd first raises a before-event
 * that handlers can use to take over the result. It then needs a "CaseID" parameter and a
 * logged-in user, and caches the posted values under "CurrentDynValues_<element ID>" so the form
 * can show them again. Finally it uploads attached documents, inserts a tdSupportCasePos row,
 * optionally reopens the case and sets the success redirect.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    /// <summary>
    /// <portaladmin role="Title">Frontend\Element\CRM-Supportfall-Aktion-Formular</portaladmin>
    /// <portaladmin role="Version">4.0.4</portaladmin>
    /// <portaladmin role="Notes">Ersatz für CF_SupportFallAktionAdd</portaladmin>
    /// </summary>
    public class SupportCaseActionForm : WPElement
    {
        #region overrides

        #region public override bool bDraw(FastString osHTML)
        //************************************************************************************
        // Layoutcode erstellen wichtiger Code !!!
        //************************************************************************************
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            
            // For form, container and button, the WPFormat…Ext property takes precedence; the
            // Class… property is used only when it is blank.
            string FormClass = oProps.get_sProp("WPFormatFormExt", "");

            if (string.IsNullOrWhiteSpace(FormClass)) FormClass = oProps.get_sProp("ClassForm", "");

            string ContainerClass = oProps.get_sProp("WPFormatContainerExt", "");

            if (string.IsNullOrWhiteSpace(ContainerClass)) ContainerClass = oProps.get_sProp("ClassContainer", "");

            string ButtonClass = oProps.get_sProp("WPFormatButtonExt", "");

            if (string.IsNullOrWhiteSpace(ButtonClass)) ButtonClass = oProps.get_sProp("ClassButton", "");
            
            int TargetPageSuccess = oProps.get_lProp("TargetPageSuccess", 0);
            
            // Actionlink
            string FormActionLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
            
            // Eingegebene Daten aus Session holen um Eingaben auch bei Fehleingaben oder fehlenden Pflichtfeldern immer anzuzeigen
            DynamicObject oDynValues = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal",
                    "Form", "CurrentDynValues_" + this.lElementID.ToString());
            // Eingabewerte in den Formular-Context muessen dynamisch Elementen in Unterknoten uebergeben werden
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDynValues);
            // Falls Bilder geloescht werden sollen Formularinformation weiterreichen
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
            
            // Container
            osHTML.bAppend("<div id=\"" + this.sElementName + "\" ");
            if (!string.IsNullOrWhiteSpace(ContainerClass))
            {
                osHTML.bAppend(" class=\"" + ContainerClass + "\" ");
            }
            osHTML.bAppend(">");

            // Form
            osHTML.bAppend("<form id=\"" + this.sElementName + "_form\" enctype=\"multipart/form-data\" ");
            // The form tag is written with multipart/form-data, so file inputs drawn by child
            // elements reach the upload step in bExecuteCmd.
            if (!string.IsNullOrWhiteSpace(FormClass))
            {
                osHTML.bAppend(" class=\"" + FormClass + "\" ");
            }            

            // Formulardaten an sich selbst senden
            osHTML.bAppend(" METHOD=\"POST\" ACTION=\"" + FormActionLink + "\" >");

            // Unterelemente zeichnen
            this.bDrawChildElements(osHTML);

            // Submit Button
            string ButtonText = this.gsGetShortText("ButtonText");
            // The button caption falls back from the element text to the ButtonText property, then
            // to a translated "Absenden".
            if (string.IsNullOrWhiteSpace(ButtonText)) ButtonText = this.oProps.get_sProp("ButtonText", "");
            if (ButtonText.bIsNullOrEmpty())
            {
                ButtonText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
            }

            osHTML.bAppend("<button id=\"" + sElementName + "_Button\" ");
            osHTML.bAppend(" type=\"submit\" ");

            if (!string.IsNullOrWhiteSpace(ButtonClass))
            {
                osHTML.bAppend(" class=\"" + ButtonClass + "\" ");
            }

            osHTML.bAppend(">");
            osHTML.bAppend(ButtonText);
            osHTML.bAppend("</button>");

            // Dieser Hidden Eintrag muss vorhanden sein <= dann erfolgt die aufruf der bExecuteCMD Routine
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID + "\" >");
            // The hidden command field is written as the last input of the form, just before it
            // closes.
            osHTML.bAppend("</form>");
            osHTML.bAppend("</div>");

            return true;
        }
        #endregion

        #region public override bool bExecuteCMD
        //************************************************************************************
        public override bool bExecuteCmd()
        {           
            if (!bReadProps())
            {
                return false;
            }

            // Handlers get the portal info and this element. Setting "Return" to true makes the
            // command return their "Result" and skip all processing below.
            DynamicObject oEventParam = new DynamicObject();
            oEventParam.set_Prop("PortalInfo", this.moPortalInfo);
            oEventParam.set_Prop("Element", this);

            SysEvents.gbRaiseBeforeEventObject(
                this.moPortalInfo.oClientInfo, "WebPortal_SupportCaseActionForm", "Execute", string.Empty, oEventParam);
            if (oEventParam.get_bProp("Return", false))
                return oEventParam.get_bProp("Result", false);

            int TargetPageSuccess = oProps.get_lProp("TargetPageSuccess", 0);
            // Without TargetPageSuccess, the redirect after saving goes to the current page.
            if (TargetPageSuccess == 0)
            {
                TargetPageSuccess = moPage.lCurrentPageID;
            }

            int lSupportCaseID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CaseID");

            // Errors are added to the client's error list, but true is returned, so the page
            // renders normally and shows them.
            if (lSupportCaseID == 0)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, 
                    "Es konnte keine Supportfall-ID ermittelt werden.", moPortalInfo.sLanguage));
                return true;
            }

            // User prüfen!
            if (!this.moPortalInfo.oLogInInfo.bLoggedIn)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
                    "Sie müssen am Portal angemeldet sein, um Kommentare erfassen zu können.", moPortalInfo.sLanguage));
                return true;
            }

            // sUpdateSql stays empty unless Reopen is set, and the case row is updated only when
            // it is non-empty.
            string sUpdateSql = string.Empty;
            
            // Wenn Fall wiedereröffnet wird = neuer Zustand und Bereich setzen (müssen in Properties definiert sein)
            bool bReopen = this.oProps.get_bProp("Reopen", false);
            if (bReopen)
            {                
                int lCaseDepart = this.oProps.get_lProp("SupportDepartment", 0);
                int lStateID = this.oProps.get_lProp("SupportCaseState", 0);                        

                // The update sets department and state from the element properties and clears
                // CompletedDate, for example "SupportDepartment=3, CaseState=2,
                // CompletedDate=null" with the numbers formatted by gs2Sql.
                sUpdateSql = "SupportDepartment=" + lCaseDepart.gs2Sql() + ", "
                    + "CaseState=" + lStateID.gs2Sql() + ", "
                    + "CompletedDate=null";                   
                }

            // get form values from user interface
            DynamicObject oDynValues = new DynamicObject();
            // The loop stops at Count - 2, so the last posted field is not copied. With fields
            // PosComment, PosDesc and txtWebPortalCmd, only indices 0 and 1 are read.
            for (int i = 0; i <= moPortalInfo.oRequest.Form.Count - 2; i++)
            {
                    string sFormValue = moPortalInfo.oRequest.Form[i];
                    // Each value passes through gbRemoveXSS by reference before it is stored.
                    StringFunctions.gbRemoveXSS(ref sFormValue);
                    string sFormName = moPortalInfo.oRequest.Form.Keys[i];
                    oDynValues.set_Prop(sFormName, sFormValue);
            }

            // Eingabewerte im SessionCache verfügbar machen
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal",
                "Form", "CurrentDynValues_" + this.lElementID.ToString(), oDynValues);

            #region Einträge in Daten schreiben

            {
                // Eingabefelder auswerten
                int lStateID = oDynValues.get_lProp("PosState", 0);
                // The action type comes from the element property; state, due date, comment and
                // description come from the posted fields.
                int lPosType = this.oProps.get_lProp("ActionType", 0);
                // A missing or unparsable PosDueDate falls back to the default DateTime value.
                System.DateTime dtDueDate = oDynValues.get_dtProp("PosDueDate", new System.DateTime());
                string sComment = oDynValues.get_sProp("PosComment", "");
                string sActionDesc = oDynValues.get_sProp("PosDesc", "");
                // An empty comment ends the command without an insert, but the posted values are
                // already cached, so the redrawn form keeps them.
                if (sComment.bIsNullOrEmpty())
                    return true;

                // The description falls back to the element's ActionDefaultDesc text, then to the
                // case's own CaseDesc.
                if (string.IsNullOrWhiteSpace(sActionDesc)) sActionDesc = this.gsGetShortText("ActionDefaultDesc");
                if (string.IsNullOrWhiteSpace(sActionDesc)) sActionDesc = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo,
                    "CaseDesc", "tdSupportCases", "CaseID=" + lSupportCaseID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                oDynValues.set_Prop("CaseDesc", DataMethods.gsGetDBValue(moPortalInfo.oClientInfo,
                    "CaseDesc", "tdSupportCases", "CaseID=" + lSupportCaseID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
                
                // Upload Dateien für Folgeaktion (0 = keine Angabe in der Aktion), für eine Aktion aufgerufen
                string sUploadList = Toolfunctions.gsUploadFormularDocuments(this.moPortalInfo, 10, lSupportCaseID);
                // Keine Anlagen am Formular
                if (!string.IsNullOrEmpty(sUploadList))
                {
                    // Ausgabetext
                    
                    string sAttachments = Dictionary.gsTranslate(
                        moPortalInfo.oClientInfo, "Dokument(e) angefügt:");

                    // sUploadList is a comma-separated list of document IDs from the upload step,
                    // inserted into the IN clause to read each document's description.
                    FastRecordset ors = DataMethods.gfrsGetFastRecordset(
                        moPortalInfo.oClientInfo, "DocumentDesc","tdDocuments", "DocumentID IN ("+sUploadList+")", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    while (!ors.EOF)
                    {
                        // Descriptions are joined with commas, each preceded by a space, after the
                        // translated heading.
                        if (ors.AbsolutePosition > 0)
                            sAttachments += ",";    
                        sAttachments += " "+ors[0].sValue;
                        ors.MoveNext();
                    }
                    // The attachment list is added to the comment after a blank line.
                    sComment +=  StringFunctions.vbCrLf()+StringFunctions.vbCrLf()+ sAttachments;
                }
              
                
               // Kommentar in SupportCasePosition einfügen
                int lPosID = RecordID.glGetNextRecordID(moPortalInfo.oClientInfo, "tdSupportCasePos");
                // The new row uses the next record ID, the current user name and the current time.
                // The description is cut to 150 characters, and IsPublic is -1 or 0 from the
                // Public property.
                string sSqlStatement = "INSERT INTO tdSupportCasePos " +
                    "(PosID, CaseID, UserName, PosType, PosComment, PosDate,PosDesc,PosState,PosDueDate,IsPublic) VALUES (" +
                    lPosID + "," +
                    lSupportCaseID + "," +
                    moPortalInfo.oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
                    lPosType.ToString() + "," +
                    sComment.gs2Sql() + "," +
                    System.DateTime.Now.gs2Sql(true) + "," +
                    StringFunctions.Left(sActionDesc, 150).gs2Sql() + "," +
                    lStateID.ToString() + "," +
                    dtDueDate.gs2Sql() + "," +                      
                    (this.oProps.get_bProp("Public", false) ? "-1" : "0") + ")";

                DataMethods2.glDBExecute(moPortalInfo.oClientInfo, sSqlStatement);

                // The reopen update runs only after the action row has been inserted.
                if (sUpdateSql.bIsNotNullOrEmpty())
                {
                    DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdSupportCases", sUpdateSql, "CaseID=" + lSupportCaseID.gs2Sql());
                }

                // Zielseite holen                   
                moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, TargetPageSuccess);
                
                // The success redirect is set for every completed insert.
                return true;
            }

            #endregion
        }

        #endregion

        #region public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        //************************************************************************************
        // Anlegen der Standard-Elementkompomenten
        //************************************************************************************
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Datenquelle
            EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, 
                "DataSource", "SupportCasePos");
            // Button-Element
            EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "ButtonText", "Absenden", false);
            // A new element starts with "SupportCasePos" as its DataSource property and "Absenden"
            // as its button text.
            return true;
        }
        #endregion

        #endregion
    }
}
