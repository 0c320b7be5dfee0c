/*
 * Draws no markup. When ListID is nonzero, it stores the AppointmentTypes property in a portal
 * parameter named with the list id directly appended; for example, ListID 12 gives
 * "PublicAppointmentClause_AppointmentTypes12".
 */
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using ElementAttributes = dorrador.FrontendApp.WebPortal.Base.ElementAttributes;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    [ElementAttributes(
        sCateg     = "CRM",
        sName      = "PublicAppointmentClause",
        sDescTS    = "@PublicAppointmentClause",
        lLabelID   = 70409,
        lSortOrder = 10
    )]
    public class PublicAppointmentClause : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            int lListID = oProps.get_lProp("ListID");

            if (lListID != 0)
            {
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "PublicAppointmentClause_AppointmentTypes" + lListID.ToString(), oProps.get_sProp("AppointmentTypes"));
            }

            return true;
        }
    }
}
