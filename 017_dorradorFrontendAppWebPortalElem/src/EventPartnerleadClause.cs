/*
 * Event handler that adds a free-text search filter to the WebPortal data source "Partnerleads".
 * OnBefore reacts only to the DataSourceGeneralClause event for that data source. It takes
 * PortalInfo from the property bag passed as oParam and writes the resulting clause back as the
 * bag's "Clause" property. OnAfter and OnInfo do nothing.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Resources;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class EventPartnerleadClause : ISysEvents2
    {

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // Publisher, event name and data source name must all match; any other event passes
            // through untouched.
            if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause")
                return;

            if (sParams != "Partnerleads")
                return;

            DynamicObject PropertyBag = (DynamicObject)oParam;
            if (PropertyBag==null)
                return;

            PortalInfo oPortalInfo = (PortalInfo)PropertyBag.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;


            int lElementID = PropertyBag.get_lProp("ElementID", 0);
            string sClause="";

            // The search text is a portal-wide parameter with no element ID suffix, so every
            // Partnerleads element sees the same search.
            string sTemp = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "PartnerleadClause_SearchClause");
            if (sTemp.bIsNotNullOrEmpty())
            {
                // "*" acts as a wildcard and the text is wrapped in "%", so "ab*c" becomes
                // "%ab%c%". It is then passed through gs2Sql and inserted unquoted into six LIKE
                // comparisons over lead and address fields.
                sTemp = sTemp.Replace("*", "%");

                sTemp = '%' + sTemp + '%';
                sTemp = sTemp.gs2Sql();

                string sSearchClause = $"(tdLeads.LeadDesc like {sTemp} OR tdLeads.LeadNumber like {sTemp} OR tdAddresses.Matchcode like {sTemp} OR tdAddresses.Name1 like {sTemp} OR tdAddresses.Name2 like {sTemp} OR tdAddresses.City like {sTemp})";


                sClause = sClause.gsClauseAnd(sSearchClause);
            }

            // An existing Clause property is overwritten only when a search text produced a
            // clause.
            if (sClause.bIsNotNullOrEmpty())
                PropertyBag.set_Prop("Clause", sClause);

        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }



    }
}
