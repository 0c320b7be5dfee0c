/*
 * Publishes support-case filter settings for one list as web portal parameters whose names end in
 * the ListID, and renders no markup.
 */
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class SupportCaseClause : WPElement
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
            
            // Nothing is stored for ListID 0. ListID 3 stores, for example,
            // "SupportCaseClause_CaseState_3". State, priority and department default to 0, and
            // the three categories default to empty strings.
            if (lListID != 0)
            {
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseClause_CaseState_" + lListID.ToString(), oProps.get_lProp("CaseState", 0));
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseClause_CasePriority_" + lListID.ToString(), oProps.get_lProp("CasePriority", 0));
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseClause_SupportDepartment_" + lListID.ToString(), oProps.get_lProp("SupportDepartment", 0));
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseClause_Category1_" + lListID.ToString(), oProps.get_sProp("Category1", ""));
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseClause_Category2_" + lListID.ToString(), oProps.get_sProp("Category2", ""));
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "SupportCaseClause_Category3_" + lListID.ToString(), oProps.get_sProp("Category3", ""));
               
            }


            return true;
        }
        #endregion

        #endregion
             
    }
}
