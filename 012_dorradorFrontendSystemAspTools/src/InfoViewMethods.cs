using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendSystem.AspSystem
{
    /// <summary>Info views of the workplace tabs (tsInfoViews): a caption and a query shown as an HTML table.</summary>
    public static class InfoViewMethods
    {
        /// <summary>HTML of the info view; sClause narrows its query, bNoCaption leaves out the title,
        /// bPlain the frame. An unknown view gives "".</summary>
        public static string gsWriteInfoView(ClientInfo oClientInfo, string sInfoViewName, string sClause, bool bNoCaption, bool bPlain)
        {
            Recordset rsView = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "Caption, SqlFields, SqlFrom, SqlWhere, SqlOrder", "tsInfoViews", "InfoViewName=@Name", new QueryParams("Name", sInfoViewName));
            if (rsView.EOF) return "";
            FastString oHTML = new FastString();
            oHTML.bAppend("<div class=\"wfInfoView\"" + (bPlain ? "" : " style=\"border:1px solid #c0c0c0\"") + ">");
            if (!bNoCaption) oHTML.bAppend("<div class=\"wfInfoViewCaption\">" + HttpUtility.HtmlEncode(Dictionary.gsTranslate(oClientInfo, rsView[0].sValue)) + "</div>");
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, rsView[1].sValue, rsView[2].sValue, rsView[3].sValue.gsClauseAnd(sClause), "", rsView[4].sValue);
            oHTML.bAppend("<table class=\"wfInfoViewTable\" width=\"100%\"><tr>");
            foreach (Field oField in rs.Fields) oHTML.bAppend("<th>" + HttpUtility.HtmlEncode(Dictionary.gsTranslate(oClientInfo, oField.Name)) + "</th>");
            oHTML.bAppend("</tr>");
            while (!rs.EOF)
            {
                oHTML.bAppend("<tr>");
                foreach (Field oField in rs.Fields) oHTML.bAppend("<td>" + HttpUtility.HtmlEncode(oField.sValue) + "</td>");
                oHTML.bAppend("</tr>");
                rs.MoveNext();
            }
            oHTML.bAppend("</table></div>");
            return oHTML.sString;
        }
    }
}
