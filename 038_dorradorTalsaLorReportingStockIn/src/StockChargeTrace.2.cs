/*
 * Builds the report's column header and, as a side effect, fills the shared attribute-column
 * fields that the body query later appends. Fixed columns go in first, then attribute columns
 * keyed on c.ChargeID. A GetReportHeader after-event can then change the attribute strings before
 * the column descriptions are translated.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    /// <summary>
    /// Reporting for charge fitered by stock situation
    /// </summary>
    public partial class StockChargeTrace : IRptInterface
    {
        /// <summary>
        /// Returns the complete report headers as clsRptHeader object
        /// </summary>
        /// <param name="oClientInfo">Client-Info</param>
        /// <param name="sParams">Report settings</param>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRptHdr = new clsRptHeader();
            oRptHdr.gAddItem("220", "Bew.Art.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHdr.gAddItem("*", "Lagersitzung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHdr.gAddItem("100", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHdr.gAddItem("120", "Menge Zugang", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHdr.gAddItem("120", "Menge Abgang", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oRptHdr.gAddItem("70", "Einheit", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRptHdr.gAddItem("120", "Lager", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // The three attribute strings are passed by ref, so this call can set the instance
            // fields. They must be filled here before grsGetRptBody runs, because that method
            // appends them to its SELECT and FROM text.
            ReportingTools.gAddAttributeColumns(oClientInfo, 2400, oRptHdr, true, "c.ChargeID",
                    ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);

            DynamicObject oObj = new DynamicObject();
            oObj.set_Prop("Params", sParams);
            oObj.set_Prop("Header", oRptHdr);
            oObj.set_Prop("AttrFields", sAttrFields);
            oObj.set_Prop("AttrTables", sAttrTables);
            oObj.set_Prop("AttrGroupFields", sAttrGroupFields);

            // The event is raised under the name read from the Report element of sParams, with the
            // header and attribute strings packed into oObj.
            string sReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReport, "", oObj);

            // These are read back after the event because a handler may have replaced the values
            // stored in oObj. Without this, changes made by the handler would be lost.
            sAttrFields = oObj.get_sProp("AttrFields");
            sAttrTables = oObj.get_sProp("AttrTables");
            sAttrGroupFields = oObj.get_sProp("AttrGroupFields");

            oRptHdr.gbTranslateDescriptions(oClientInfo, "");

            return oRptHdr;
        }
    }
}
