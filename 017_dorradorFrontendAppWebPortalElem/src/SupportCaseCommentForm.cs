using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
      /// <summary>
      /// <element>
      ///     <element name="WPElement">FormSupportCaseComment</element>
      ///     <element_title lang="GER">Formular - CRM-Fall Kommentarerfassung</element_title>
      ///     <element_title lang="ENG">Form - CRM case comment</element_title>
      ///     <element_title lang="FRA">Formulaire - 'CRM-Fall comece le sujet'</element_title> 
      ///     <element_title lang="BGR">Формуляр - CRM Случай Коментар Заглавие</element_title>
      ///     <group type="Beschreibung">
      ///         <property name="Description">Erfassung von Kommentaren zu einem CRM-Fall</property>
      ///     </group>
      ///     <group type="Beispiel">
      ///         <property name="Example">
      ///             <example>
      ///                 <Initialization_sample>
      ///                     <wfcltSysElementProps.FormSupportCaseComment>
            ///                <wfcltWPFormatXLibrary.oWPFormatXLibrary />
            ///                <wfcltWPFormatXLibrary.oWPFormatXLibrary_Ext />
            ///                <ClassForm val="" />
            ///                <ClassContainer val="" />
            ///                <WPFormatFormExt val="" />
            ///                <WPFormatContainerExt val="" />
            ///                <Submit val="Abschicken" />
            ///                <TargetPageID val="0" />
            ///                <DataSource val="SupportCaseComments" />
            ///                <SystemFieldsRO val="CreationDate" />
            ///                <wfcltSimpleList.ClauseFormFields>
            ///                     <wfcltFormFieldClause.CommentText>
            ///                         <wfcltLookups.WPTemplate val="TextArea" />
            ///                         <WPFormatExt val="" />
            ///                         <FormLabel val="Kommentar" />
            ///                         <HTMLAttribs val="minlength=&quot;4&quot;" />
            ///                         <NotNull val="-1" />
            ///                     </wfcltFormFieldClause.CommentText>
            ///                 </wfcltSimpleList.ClauseFormFields>
            ///             </wfcltSysElementProps.FormSupportCaseComment>
            ///                 </Initialization_sample>
            ///                 <language lang="GER">Erfassung von Kommentaren zu einem CRM-Fall</language>
            ///                 <language lang="ENG">Form for collecting comments for a CRM-case</language>
            ///                 <language lang="BGR">Формуляр, за събиране на коментари за CRM-Случай</language>
            ///                 <language lang="FRA">Formulaire pour la collecte des commentaires pour une CRM-cas</language> 
            ///             </example>
            ///         </property>
            ///     </group>
            /// </element>
    internal class SupportCaseCommentForm : WPElement
    {
        #region overrides

        #region public override bool bDraw(FastString osHTML)
        //************************************************************************************
        // Layoutcode erstellen wichtiger Code !!!
        //************************************************************************************
        public override bool bDraw(FastString osHTML)
        {
            if (!this.bReadProps())
                return false;
            
            string FormClass = oProps.get_sProp("WPFormatFormExt", "");
            if (string.IsNullOrWhiteSpace(FormClass)) FormClass = oProps.get_sProp("ClassForm", "");

            string ContainerClass = oProps.get_sProp("WPFormatContainerExt", "");
            if (string.IsNullOrWhiteSpace(ContainerClass)) ContainerClass = oProps.get_sProp("ClassContainer", "");

            string ButtonClass = oProps.get_sProp("WPFormatButtonExt", "");
            if (string.IsNullOrWhiteSpace(ButtonClass)) ButtonClass = oProps.get_sProp("ClassButton", "");
            
            string SubmitText = this.gsGetShortText("Submit");
            
            int TargetPageID = oProps.get_lProp("TargetPageID", 0);
            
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
            osHTML.bAppend("<form id=\"" + this.sElementName + "_form\" ");
            if (!string.IsNullOrWhiteSpace(FormClass))
            {
                osHTML.bAppend(" class=\"" + FormClass + "\" ");
            }            

            // Formulardaten an sich selbst senden
            osHTML.bAppend(" METHOD=\"POST\" ACTION=\"" + FormActionLink + "\" >");

            // Unterelemente zeichnen
            this.bDrawChildElements(osHTML);

            // Submit Button
            osHTML.bAppend("<button id=\"" + this.sElementName + "_Button\" ");
            osHTML.bAppend(" type=\"submit\" ");
            if (!string.IsNullOrWhiteSpace(ButtonClass))
            {
                osHTML.bAppend(" class=\"" + ButtonClass + "\" ");
            }
            osHTML.bAppend(">");
            osHTML.bAppend(SubmitText);
            osHTML.bAppend("</button>");

            // Dieser Hidden Eintrag muss vorhanden sein <= dann erfolgt die aufruf der bExecuteCMD Routine
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID + "\" >");
            osHTML.bAppend("</form>");
            osHTML.bAppend("</div>");

            return true;
        }
        #endregion

        #region public override bool bExecuteCMD
        //************************************************************************************
        public override bool bExecuteCmd()
        {
            if (!this.bReadProps())
                return false;

            // CaseID holen
            int lCaseID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CaseID");
            if (lCaseID == 0)
                return true;                        

            int TargetPageID = oProps.get_lProp("TargetPageID", 0);
            if (TargetPageID == 0)
            {
                TargetPageID = moPage.lCurrentPageID;
            }

            // User prüfen!
            if (!this.moPortalInfo.oLogInInfo.bLoggedIn)
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
                    "Sie müssen am Portal angemeldet sein, um Kommentare erfassen zu können.", moPortalInfo.sLanguage));
                return true;
            }

            // get form values from user interface
            DynamicObject oDynValues = new DynamicObject();
            for (int i = 0; i <= moPortalInfo.oRequest.Form.Count - 2; i++)
            {
                string sFormValue = moPortalInfo.oRequest.Form[i];
                StringFunctions.gbRemoveXSS(ref sFormValue);
                oDynValues.set_Prop(moPortalInfo.oRequest.Form.Keys[i], sFormValue);
            }

            // Eingabewerte im SessionCache verfügbar machen
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal",
                "Form", "CurrentDynValues_" + this.lElementID.ToString(), oDynValues);
            
            // Eingabewert Kommentar abfragen
            string sCommentText = oDynValues.get_sProp("CommentText", "");

            if (sCommentText.bIsNullOrEmpty())
                return true;

            #region Einträge in tdSupportCaseComments schreiben

            // Kommentar erfassen
            int lCommentID = RecordID.glGetNextRecordID(moPortalInfo.oClientInfo, "tdSupportCaseComments");
            string sSqlStatement = "INSERT INTO tdSupportCaseComments " +
                "(CommentID, CaseID, UserName, AddressID, ContactID, CreationDate, CommentText) VALUES (" +
                lCommentID + "," +
                lCaseID + "," +
                moPortalInfo.oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
                moPortalInfo.oLogInInfo.lAddressID + "," +
                moPortalInfo.oLogInInfo.lContactID + "," +
                System.DateTime.Now.gs2Sql(true) + "," +
                sCommentText.gs2Sql() + ")";

            DataMethods2.glDBExecute(moPortalInfo.oClientInfo, sSqlStatement);

            // Zielseite holen                   
            moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, TargetPageID);

            return true;

            #endregion

        }
        #endregion
        #region public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        //************************************************************************************
        // Anlegen der Standard-Elementkompomenten
        //************************************************************************************
        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            // Datenquelle auf SupportCaseComments setzen
            EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "DataSource", "SupportCaseComments");

            // Button
            EditTools.gbSetElementText(oClientInfo, this.lElementID, "Submit", "Abschicken", oClientInfo.oClientProperties.sCurrentLanguage, false);
            return true;
        }
        #endregion
        #endregion

    }
}
