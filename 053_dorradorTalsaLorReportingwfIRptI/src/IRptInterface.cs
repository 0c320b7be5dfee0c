using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Reporting.wfIRptInterface
{
    /// <summary>
    /// Vertrag eines Reports, den der Report-Runner (MainReporting/MainExport) ausführt:
    /// Seitenzahl, Titel, Spaltenkopf, Body, Fuß (wiederholt solange sRepeatParam gefüllt), Gruppenfuß.
    /// </summary>
    public interface IRptInterface
    {
        string gsGetRptCaption(ClientInfo oClientInfo, string sParams);
        string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString);
        clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams);
        Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage);
        clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam);
        clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue);
        int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText);
    }
}
