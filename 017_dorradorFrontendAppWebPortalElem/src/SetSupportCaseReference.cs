/*
 * Adds or removes a reference from a support case to a product or an order, chosen by the RefType
 * property (0 = ProductID, 1 = OrderID). bDraw takes the case from the "CaseID" portal parameter
 * and the record from "ProductID" or "OrderID". It checks whether tdSupportCases already holds
 * that pair and renders a button or checkbox in the matching state. Clicking navigates to a link
 * carrying the element-prefixed parameters "_RefCaseID" and "_RefRecordID". bExecuteCmd reads
 * those parameters and writes the record ID into the case's reference column, or 0 when the pair
 * already exists, so each click toggles the reference.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class SetSupportCaseReference : WPElement
    {
        #region overrides

        #region public override bool bDraw(FastString osHTML)
        //************************************************************************************
        // 
        //************************************************************************************
        public override bool bDraw(FastString osHTML)
        {
            if (!this.bReadProps())
                return false;

            // Klassen
            string sClassName = Toolfunctions.gsGetClassName(this.oProps, "Ctl");
            // When the reference exists, the CtlActive class replaces the Ctl class.
            string sClassNameActive = Toolfunctions.gsGetClassName(this.oProps, "CtlActive");

            // Properties auswerten
            bool bAsCheckbox = this.oProps.get_bProp("AsCheckbox", false);
            bool bCtlDisableActive = this.oProps.get_bProp("DisableActive", false);
            bool bNoId = this.oProps.get_bProp("NoId", false);
            int lRefType = this.oProps.get_lProp("RefType", 0);
            // A TargetPageID of 0 makes the click link point back to the current page.
            int TargetPageID = this.oProps.get_lProp("TargetPageID", 0);

            int lRefCaseID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CaseID");
            int lRefRecordID = 0;
            // Both a case ID and a logged-in user are needed; otherwise nothing is drawn.
            if (lRefCaseID == 0) return true;

            // User prüfen!
            if (!this.moPortalInfo.oLogInInfo.bLoggedIn)
                return true;

            // Prüfen ob Eintrag bereits vorhanden ist
            string sRecFilter ="CaseID=" + lRefCaseID.ToString() ;
            
            // For RefType values other than 0 and 1, the filter keeps only the case condition and
            // lRefRecordID stays 0. bExecuteCmd then returns early on that 0, so the click changes
            // nothing.
            switch (lRefType)
            {
                case 0: // ProductID
                    lRefRecordID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "ProductID");
                    // The added condition limits the existence check to the current product, for
                    // example case 5 together with ProductID 8.
                    sRecFilter = sRecFilter.gsClauseAnd("ProductID=" + lRefRecordID.ToString());
                    break;
                case 1: // OrderID
                    lRefRecordID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "OrderID");
                    sRecFilter = sRecFilter.gsClauseAnd("OrderID=" + lRefRecordID.ToString());
                    break;
            }

            // bIsActive is true when a tdSupportCases row matches the filter. It decides the CSS
            // class, the checked and disabled state and the button caption.
            bool bIsActive = DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "1", "tdSupportCases", sRecFilter, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Link
            string sCmdValue = Links.gsGetPageLink(
                this.moPortalInfo, TargetPageID == 0 ? this.moPage.lCurrentPageID : TargetPageID, 0, false,                
                this.lElementID.ToString() + "_RefCaseID=" + lRefCaseID.ToString() + "&" +
                this.lElementID.ToString() + "_RefRecordID=" + lRefRecordID.ToString(),this.lElementID);

            // A checkbox gets no caption, because an input element has no content; only the button
            // variant writes text and a closing tag.
            if (bAsCheckbox)
                osHTML.bAppend("<input type=\"checkbox\" ");
            else
                osHTML.bAppend("<button ");

            if (!bNoId)
                osHTML.bAppend(" id=\"" + this.sElementName + "\" ");

            if (bIsActive)
            {
                sClassName = sClassNameActive;
                if (bAsCheckbox) osHTML.bAppend(" checked ");
                // DisableActive is applied only in the active state, so an existing reference can
                // be shown as locked.
                if (bCtlDisableActive) osHTML.bAppend(" disabled ") ;
            }
            if (!string.IsNullOrWhiteSpace(sClassName))
                osHTML.bAppend(" class=\"" + sClassName + "\" ");
            
            // Both variants navigate through the same onclick link; the checkbox state itself is
            // never posted.
            osHTML.bAppend(" onclick=\"window.location.href='" + sCmdValue + "'\" ");
            osHTML.bAppend(">");

            // The caption shows the action a click will perform: remove when the reference exists,
            // add when it does not.
            if (!bAsCheckbox)
            {
                if (bIsActive)
                    osHTML.bAppend(this.gsGetShortText("ButtonRemove"));
                else
                    osHTML.bAppend(this.gsGetShortText("ButtonAdd"));
                osHTML.bAppend("</button>");
            }          
         
            return true;
        }
        #endregion

        #region public override bool bExecuteCmd()
        //************************************************************************************
        public override bool bExecuteCmd()
        {
            if (!base.bReadProps())
                return false;

            int lRefType = this.oProps.get_lProp("RefType", 0);
            // The parameter names carry this element's ID, so element 42 reads "42_RefCaseID" and
            // "42_RefRecordID". This keeps several such elements on one page apart.
            int lRefCaseID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, this.lElementID.ToString() + "_RefCaseID");
            int lRefRecordID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, this.lElementID.ToString() + "_RefRecordID");

            // A zero case or record ID ends the command without an update.
            if (lRefCaseID == 0 || lRefRecordID == 0) return true;

            // User prüfen!
            if (!this.moPortalInfo.oLogInInfo.bLoggedIn)
                return true;

            // Prüfen ob Eintrag bereits vorhanden ist
            string sOrderByField = string.Empty;
            // sOrderByField holds the column name with a trailing "=", so that appending a number
            // gives a complete assignment or condition.
            switch (lRefType)
            {
                case 0:                    
                    sOrderByField = "ProductID=";
                    break;
                case 1:                    
                    sOrderByField = "OrderID=";
                    break;
            }

            // setzen auf 0 falls bereits vorhanden
            if (DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "1", "tdSupportCases",
                "CaseID=" + lRefCaseID + " AND " + sOrderByField + lRefRecordID, PublicEnums.wfEnumDataSources.wfDataSourceClient))                  
                lRefRecordID = 0;

            // Toggle: if case 5 already has ProductID 8, the column is set to 0; otherwise it is
            // set to 8. The update applies to every row with that CaseID.
            DataMethods2.glDBUpdate(this.moPortalInfo.oClientInfo, "tdSupportCases", sOrderByField + lRefRecordID, "CaseID=" + lRefCaseID);

            
            // No redirect link is set here.
            return true;
        }
        #endregion

        #region public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        //************************************************************************************
        // Anlegen der Standard-Elementkompomenten
        //************************************************************************************
        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            // Default captions for the add and remove states, stored when the element is created.
            EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "ButtonAdd", "Hinzufügen", false);
            EditTools.gbSetElementTextTrans(oClientInfo, this.lElementID, "ButtonRemove", "Entfernen", false);
            return true;
        }
        #endregion

        #endregion

    }
}
