/*
 * Shows a paged list of products and variants with first booking, initial and average stock,
 * removals, turnover and average storage duration. The figures are read from rows that already sit
 * in the shared temp table for the current user. Nothing in this class computes them;
 * grsGetRptBody and glGetRptPageCount only read them through msGetTempTableClause. The body
 * reshapes each stored row into the report columns, splitting the packed Desc1 to Desc3 values and
 * turning error markers into an icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using static dorrador.Sys.Main.PublicEnums;
using static dorrador.Sys.Xml.XmlFunctions;
using System.Xml;
using System.Data.SqlClient;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
    public class StockShelfLifeList : IRptInterface
    {
        #region Interface

        /// <summary>
        /// Shared temp table; rows of this report are told apart by TempType and by the user's
        /// initials.
        /// </summary>
        private string msTempTable = "tsTempGeneral";
        private string msTempType = "StockShelfLifeList";

        /// <summary>
        /// Limits temp rows to the current user and this report's type, keeping rows of other users
        /// and other temp types out.
        /// </summary>
        private string msGetTempTableClause(ClientInfo oClientInfo)
        {
            return "UserInitials = " + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND TempType = " + msTempType.gs2Sql();
        }

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            string sBase = Dictionary.gsTranslate(oClientInfo, "Umschlagshäufigkeit und Lagerdauer von Artikeln");
            return Dictionary.gsTranslate(oClientInfo, sBase);
        }

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
        {
            return null;
        }

        /// <summary>
        /// Eleven columns, in the same order as the fields of the recordset returned by
        /// grsGetRptBody from ProductNumber on.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oRV = new clsRptHeader();
            oRV.gAddItem("50", "Artikelnummer");
            oRV.gAddItem("*", "Kurzbezeichnung");
            oRV.gAddItem("200", "Variante");
            oRV.gAddItem("50", "Erstbuchung");
            oRV.gAddItem("50", "Anfangsbestand", wfEnumAligns.wfEnumAlignsRight, "", wfEnumNumberDecimals.wfNumberDecimals4);
            oRV.gAddItem("100", "Ø Lagerbestand", wfEnumAligns.wfEnumAlignsRight, "", wfEnumNumberDecimals.wfNumberDecimals4);
            oRV.gAddItem("25", "ME");
            oRV.gAddItem("75", "Entnahmen", wfEnumAligns.wfEnumAlignsRight);
            oRV.gAddItem("115", "Umschl. / Zeitraum", wfEnumAligns.wfEnumAlignsRight);
            oRV.gAddItem("90", "Umschl. / Jahr", wfEnumAligns.wfEnumAlignsRight);
            oRV.gAddItem("90", "Ø Lagerdauer", wfEnumAligns.wfEnumAlignsRight);
            oRV.gbTranslateDescriptions(oClientInfo);
            return oRV;
        }

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Recordset rsRV, rsTemp;
            int lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
            string sFields, sTables, sValue;
            string sDelimiter = "$;$";
            string sErrHTML = "<div width=\"100%\" title=\"" + Dictionary.gsTranslate(oClientInfo, "Berechnung nicht möglich") + "\"><img SRC=\"../../images/Stock/Position_Error.gif\"></div>";
            // Column layout of the returned recordset; the empty string literals only name the
            // columns.
            sFields = "'' AS EntityProducts, '' AS ProductNumber, '' AS Matchcode, '' AS VariantDesc, '' AS InitialBooking, '' AS InitialStock, '' AS AverageStock, '' AS BaseUnit, '' AS Removal, '' AS TurnOverFrequ, '' AS TurnOverFequPerYear, '' AS AverageStockPeriod";
            sTables = msTempTable + " t JOIN tdProducts p ON p.ProductID =  t.ID1 LEFT JOIN tdProductVariants pv ON p.ProductID = pv.ProductID AND pv.VariantID = t.ID2";
            sValue = gsGetXMLText(sParams, "cboOrder").gsCStr();
            if (sValue.bIsNullOrEmpty()) sValue = "ProductNumber";
            // VariantID is appended as a tie-breaker, so the variants of one product keep a fixed
            // order whichever sort the user chose.
            sValue = sValue + ", VariantID";
            rsRV = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, "*", sTables, msGetTempTableClause(oClientInfo), "", sValue);
            // The clause 1=2 matches no row, so this call only yields an empty recordset with the
            // layout of sFields; rows are added to it below.
            rsTemp = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, msTempTable, "1=2");
            while (!rsRV.EOF)
            {
                int i;
                // Every field of the row is checked, and an <ERROR/> marker is replaced by an
                // error icon whose tooltip says the calculation was not possible. This happens
                // before the copy, so packed values carry the icon too.
                for (i = 0; i <= rsRV.Fields.Count() - 1; i++)
                {
                    if (rsRV.get_Fields(i).sValue.Contains("<ERROR/>"))
                        rsRV.get_Fields(i).Value = rsRV.get_Fields(i).sValue.Replace("<ERROR/>", sErrHTML);
                }
                rsTemp.AddNew();
                rsTemp.get_Fields("EntityProducts").Value = rsRV.get_Item("ID1").sValue;
                rsTemp.get_Fields("ProductNumber").Value = rsRV.get_Item("ProductNumber").sValue;
                rsTemp.get_Fields("Matchcode").Value = rsRV.get_Item("Matchcode").sValue;
                rsTemp.get_Fields("VariantDesc").Value = rsRV.get_Item("VariantDesc").sValue;
                rsTemp.get_Fields("InitialBooking").Value = rsRV.get_Item("Date1").sValue;
                // Desc1, Desc2 and Desc3 each hold two values joined by "$;$"; e.g. Desc1
                // "12$;$8.5" gives InitialStock "12" and AverageStock "8.5". A value without the
                // delimiter has no element [1], and indexing it throws.
                rsTemp.get_Fields("InitialStock").Value = rsRV.get_Item("Desc1").sValue.Split(new string[] { sDelimiter }, StringSplitOptions.None)[0];
                rsTemp.get_Fields("AverageStock").Value = rsRV.get_Item("Desc1").sValue.Split(new string[] { sDelimiter }, StringSplitOptions.None)[1];
                rsTemp.get_Fields("BaseUnit").Value = rsRV.get_Item("BaseUnit").sValue;
                rsTemp.get_Fields("Removal").Value = rsRV.get_Item("Desc2").sValue.Split(new string[] { sDelimiter }, StringSplitOptions.None)[0];
                rsTemp.get_Fields("TurnOverFrequ").Value = rsRV.get_Item("Desc2").sValue.Split(new string[] { sDelimiter }, StringSplitOptions.None)[1];
                rsTemp.get_Fields("TurnOverFequPerYear").Value = rsRV.get_Item("Desc3").sValue.Split(new string[] { sDelimiter }, StringSplitOptions.None)[0];
                rsTemp.get_Fields("AverageStockPeriod").Value = rsRV.get_Item("Desc3").sValue.Split(new string[] { sDelimiter }, StringSplitOptions.None)[1];
                rsRV.MoveNext();
            }
            // Rewinds the built recordset so the caller reads from its first row.
            rsTemp.MoveFirst();
            return rsTemp;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Loads every temp row of this user and type just to read RecordCount; a null result
        /// counts as zero rows.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lRecordCount;
            int lPageSize;
            Recordset rsTempTable;
            rsTempTable = DataMethods.grsGetDBRecordset(oClientInfo, "*", msTempTable, msGetTempTableClause(oClientInfo));
            if (rsTempTable == null)
                lRecordCount = 0;
            else
                lRecordCount = rsTempTable.RecordCount;
            if (lRecordCount > 0)
            {
                lPageSize = Settings.glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division, e.g. 120 rows with page size 50 gives (119 / 50) + 1 = 3
                // pages.
                return ((lRecordCount - 1) / lPageSize) + 1;
            }
            else
                return 0;
        }
        #endregion
    }
}
