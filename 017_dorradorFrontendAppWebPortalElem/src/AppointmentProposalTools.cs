/*
 * Fills an appointment proposal's data into a text. Each column of the matching
 * tdAppointmentProposals row becomes a $ColumnName$ placeholder that is replaced by the column's
 * value, and then Links.gsReplaceAppointmentProposalLinks handles the proposal's links.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using dorrador.TalsaLor;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;


namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public static class AppointmentProposalTools
    {
        public static void gReplaceAppointmentProposalPlaceholders(ClientInfo oClientInfo, ref string sText, int lAppointmentProposalID)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAppointmentProposals", "AppointmentProposalID=" + lAppointmentProposalID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
            // If no row matches, sText is left unchanged, and that includes its link placeholders.
            if (rs.EOF) return;
            Dictionary<string, string> colReplace = new Dictionary<string, string>();
            foreach (dorrador.Sys.Data.Field fld in rs.Fields)
            {
                // Example: a column Subject holding Call maps the tag $Subject$ to Call.
                colReplace.Add("$" + fld.Name + "$", fld.sValue);
            }
            foreach (string sTag in colReplace.Keys)
            {
                sText = sText.Replace(sTag, colReplace[sTag]);
            }
            // Runs after the field replacement, with 0 as its last argument.
            sText = Links.gsReplaceAppointmentProposalLinks(oClientInfo, sText, lAppointmentProposalID, 0);
        }


    }


}
