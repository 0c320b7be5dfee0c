/*
 * Event handler that restricts the WebPortal data source "PublicAppointmentProposals" to a
 * configured set of appointment types. OnBefore checks the publisher, event name and data source,
 * gets PortalInfo from the property bag in oParam, and reads a per-element type list. It stores an
 * IN filter as the bag's "Clause" property. OnAfter and OnInfo are empty.
 */
using System;
using System.Linq;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Resources;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class EventPublicAppointmentClause : ISysEvents2
    {

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause")
                return;

            if (sParams != "PublicAppointmentProposals")
                return;

            DynamicObject PropertyBag = (DynamicObject)oParam;
            if (PropertyBag==null)
                return;

            PortalInfo oPortalInfo = (PortalInfo)PropertyBag.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;


            int lElementID = PropertyBag.get_lProp("ElementID", 0);
            string sClause = string.Empty;

            // The parameter name is the prefix followed directly by the element ID, with no
            // separator, so each element can have its own type list.
            string sTemp = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "PublicAppointmentClause_AppointmentTypes" + lElementID.ToString());
            if (!string.IsNullOrWhiteSpace(sTemp))
            {
                // Separators may be ";" or ",", blanks are trimmed, and entries that are not
                // integers are dropped. Example: "4; 7,x, ,9" splits into "4"," 7","x"," ","9".
                // The blank entry trims to "" and fails to parse, so the result is "4,7,9". Signed
                // values such as "-3" pass the integer check.
                sTemp = string.Join(",", sTemp.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(sType => sType.Trim()).Where(sType => { int lType; return int.TryParse(sType, out lType); }));
                if (sTemp.bIsNotNullOrEmpty())
                    sClause = DataTools.gsClauseAnd(sClause, "tdPublicAppointmentProposals.AppointmentType IN (" + sTemp + ")");
            }


            // If the type list yields no valid number, no clause is set and the data source stays
            // unfiltered by type.
            if (sClause.bIsNotNullOrEmpty())
            {
                PropertyBag.set_Prop("Clause", sClause);
            }






        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }



    }
}
