/*
 * Publishes support-case action filter settings for one list as web portal parameters and writes
 * no markup. The parameter names end in the ListID, so several lists on a page each get their own
 * set.
 */
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class SupportCaseActionClause : WPElement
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

            // Wenn der ListID nicht angegeben ist, wird der Filter bei dieser Auswahl ignoriert
            int lListID = this.oProps.get_lProp("ListID", 0);
            string sTypes = this.oProps.get_sProp("Types", "");

           
            // A ListID of 0 stores nothing. ListID 7 stores, for example,
            // "SupportCaseActionClause_EmailFrom_7".
            if (lListID != 0)
            {
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseActionClause_EmailFrom_" + lListID.ToString(), oProps.get_lProp("EmailFrom",0));
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseActionClause_EmailTo_" + lListID.ToString(), oProps.get_lProp("EmailTo", 0));                
                // IsPublic is stored as -1 for true and 0 for false, not as a boolean.
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseActionClause_IsPublic_" + lListID.ToString(), oProps.get_bProp("IsPublic", false) ? -1 : 0);
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseActionClause_Types_" + lListID.ToString(), sTypes);
               
            }
            return true;
        }
        #endregion

        #endregion

    }
}
