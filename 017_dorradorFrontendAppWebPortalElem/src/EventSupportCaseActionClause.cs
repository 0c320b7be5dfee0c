/*
 * Event handler that filters the WebPortal data source "SupportCasePos" for one element. OnBefore
 * checks the publisher, event name and data source and gets PortalInfo from the property bag in
 * oParam. It then combines up to four per-element conditions: position types, sending mail ID,
 * receiving mail ID and the IsPublic flag. The combined clause is stored as the bag's "Clause"
 * property. OnAfter and OnInfo are empty.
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
    public class EventSupportCaseActionClause: ISysEvents2
    {

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause")
                return;

            if (sParams != "SupportCasePos")
                return;

            DynamicObject PropertyBag = (DynamicObject)oParam;
            if (PropertyBag==null)
                return;

            PortalInfo oPortalInfo = (PortalInfo)PropertyBag.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;


            int lElementID = PropertyBag.get_lProp("ElementID", 0);
            string sClause = string.Empty;

            // Parameter names end in "_" plus the element ID, so each element reads its own filter
            // settings.
            string sTemp = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "SupportCaseActionClause_Types_" + lElementID.ToString());
            if (sTemp.bIsNotNullOrEmpty())
            {
                // Semicolons are turned into commas, and one leading and one trailing comma are
                // cut off. The split then discards empty entries and non-integer entries. Example:
                // "3; x;5," becomes "3,x,5", filters to "3,5", and produces
                // "tdSupportCasePos.PosType IN  (3,5)".
                sTemp = sTemp.Replace(";",",");
                if (sTemp.Left(1) == ",")
                    sTemp = sTemp.Mid(2);
                if (sTemp.Right(1) == ",")
                    sTemp = sTemp.Left(sTemp.Len() - 1);
                sTemp = string.Join(",", sTemp.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(sType => sType.Trim()).Where(sType => { int lType; return int.TryParse(sType, out lType); }));
                if (sTemp.bIsNotNullOrEmpty())
                    sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCasePos.PosType IN  ({sTemp})");
            }

            // A value of 0 means no filter. Only non-zero IDs add an equality condition on MailID.
            int lUserID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SupportCaseActionClause_EmailFrom_" + lElementID.ToString());
            if (lUserID != 0)
            {
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCasePos.MailID={lUserID}");
            }

            // Same rule as the sender: a non-zero value filters on SendMailID.
            lUserID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SupportCaseActionClause_EmailTo_" + lElementID.ToString());
            if (lUserID != 0)
            {
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCasePos.SendMailID={lUserID}");
            }

            // Because 0 means "not set", this parameter can only select rows whose IsPublic equals
            // a non-zero value. It cannot filter for rows with IsPublic equal to 0.
            lUserID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "SupportCaseActionClause_IsPublic_" + lElementID.ToString());
            if (lUserID != 0)
            {
                sClause = DataTools.gsClauseAnd(sClause, $"tdSupportCasePos.IsPublic={lUserID}");
            }




            // When no condition was configured, the bag is left unchanged.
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
