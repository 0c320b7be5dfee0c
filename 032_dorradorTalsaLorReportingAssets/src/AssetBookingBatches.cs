/*
 * Builds a paged report of one asset booking batch, grouped by batch, with an amount total and a
 * status icon per row. Page count, group footer and body all query the same FROM expression from
 * msGetTables and the same filter from msGetClause, so the count, the sum and the rows always
 * cover one selection. Both helpers read the batch number and the status filter from the sParams
 * XML, and the status value changes both the FROM and the WHERE. grsGetRptBody then fills
 * placeholder columns row by row after the page is fetched.
 */
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Assets
{
    public class AssetBookingBatches : IRptInterface
    {
        #region IRptInterface Members

        /// <summary>
        /// Rounds the row count up to whole pages, e.g. 45 rows at page size 20 gives 44 / 20 + 1 =
        /// 3, while 40 rows gives 39 / 20 + 1 = 2; an empty selection gives 0 pages.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            int lDBCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            if (lDBCount > 0)
                return (lDBCount - 1) / lPageSize + 1;
            else
                return 0;
        }

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {            
            return null;
        }

        /// <summary>
        /// Builds eight footer cells to match the eight header columns: three blanks, the
        /// translated label, the internal currency unit, the total, and two blanks. The total is a
        /// SUM over the whole selection from msGetTables and msGetClause, not over vntGroupValue.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            clsRptFooter oFooter = new clsRptFooter();
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(Currencies.gsCurrUnitInternal(oClientInfo), PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            decimal cValue = DataMethods.gcGetDBValue(oClientInfo, "SUM(tdAssetBookings.BookingAmount)", msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), decimal.Zero, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");            
            return oFooter;
        }
        
        /// <summary>
        /// The column order here must match the visible columns selected in grsGetRptBody and the
        /// eight cells of goGetRptGroupFooter. The "*" width lets the description column take the
        /// remaining space.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();
            oHeader.gAddItem("100", "Buchungsdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "Anlagennummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("*", "Beschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("250", "Abschreibungsvariante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("30", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "Abschreibungsbetrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderIsBold); 
            oHeader.gAddItem("100", "Restbuchwert", PublicEnums.wfEnumAligns.wfEnumAlignsRight , "", PublicEnums.wfEnumHeaderAttributes.wfHeaderIsBold);
            oHeader.gAddItem("30", "Zustand", PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", 0);
            oHeader.gbTranslateDescriptions(oClientInfo);            
            return oHeader;
        }

        /// <summary>
        /// RptGroupPosition carries the batch ID used for grouping, and Entity-prefixed and
        /// hidden-prefixed columns carry IDs and flags rather than display text. UnitInternal and
        /// State are selected as empty strings only to reserve columns that the loop fills in.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            StringBuilder oFields = new StringBuilder();
            oFields.Append("tdAssetBookingBatches.BatchID AS RptGroupPosition, tdAssetBookings.BookingDate,tdAssets.AssetID AS EntityAssets,");
            oFields.Append("tdAssets.AssetNumber, tdAssetBookings.BookingText, tdAssetAccrualVariants.AssetAccrualVariantDesc,");
            oFields.Append("'' As UnitInternal, tdAssetBookings.BookingAmount, tdAssets.CurrentValue,");
            oFields.Append("'' AS State, tdAssetBookings.BookingPosID AS hiddenBookingPosID, t.ErrorText AS hiddenErrorText");
            Recordset rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, oFields.ToString(), msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams), string.Empty, string.Empty);
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo);
            // Each row on the page gets the internal currency unit and a state icon. A row with
            // error text gets the error icon, otherwise a row with a nonzero booking position gets
            // the processed icon, otherwise State stays empty.
            while (!rs.EOF)
            {
                rs["UnitInternal"].Value = sCurrUnitInternal;
                if (rs["hiddenErrorText"].sValue.bIsNotNullOrEmpty() == true)
                {
                    rs["State"].Value = "<img SRC=\"../../images/stock/position_error.gif\">";
                    // Rows from the error-position table carry AssetBookingID 0, so the LEFT JOIN
                    // finds no booking and BookingDate is null. The error text is then shown in
                    // the description column instead.
                    if (DataTypeFunctions.IsNull(rs["BookingDate"].Value) ==true)
                    {
                        rs["BookingText"].Value = rs["hiddenErrorText"].sValue;
                    }
                }
                else if (rs["hiddenBookingPosID"].lValue != 0)
                {
                    rs["State"].Value = "<img SRC=\"../../images/stock/position_processed.gif\">";
                }
                rs.MoveNext();
            }
            return rs;
        }

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return string.Empty ;
        }

        /// <summary>
        /// For a group header, the batch ID comes from RptGroupValue and is converted to an integer
        /// before it is put into the lookup clause, so only a number reaches the SQL. Info kinds
        /// other than the group header and no-content return an empty string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                string sGroupValue = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue"); 
                 return DataMethods.gsGetDBValue(oClientInfo, "BatchDesc", "tdAssetBookingBatches", "BatchID=" + DataTypeFunctions.glCInt(sGroupValue), "");
            }
            else if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent)
               return Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
            else
             return string.Empty;
        }

        #endregion
        #region Helpers

        /// <summary>
        /// The derived table t lists the batch's bookings, and unless the status is 2 it appends
        /// that batch's error positions with AssetBookingID 0. The booking types 9, 12 and 16 sit
        /// in the LEFT JOIN condition, not in the WHERE, so a t row whose booking has another type
        /// still appears, with null booking columns.
        /// </summary>
        private string msGetTables(ClientInfo oClientInfo, string sParams)
        {
            int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAssetBookingBatch", ""));
            int lState = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboStatus", ""));

            StringBuilder sTables = new StringBuilder();
            sTables.Append("(SELECT AssetID, BatchID, ErrorText, AssetBookingID FROM tdAssetBookings WHERE tdAssetBookings.BatchID=");
            sTables.Append(lBatchID);
            if (lState != 2)
            {
                sTables.Append(" UNION ALL ");
                sTables.Append("SELECT AssetID, BatchID, ErrorText,0 AS AssetBookingID FROM tdAssetBookingBatchErrPos WHERE BatchID=");
                sTables.Append(lBatchID);
            }
            sTables.Append(") t ");
            sTables.Append("INNER JOIN tdAssetBookingBatches ON tdAssetBookingBatches.BatchID=t.BatchID ");
            sTables.Append("INNER JOIN tdAssets ON tdAssets.AssetID=t.AssetID ");
            sTables.Append("LEFT JOIN tdAssetAccrualVariants ON tdAssetAccrualVariants.AssetAccrualVariantName=tdAssets.AssetAccrualVariantName ");
            sTables.Append("LEFT JOIN tdAssetBookings ON tdAssetBookings.AssetBookingID=t.AssetBookingID ");
            sTables.Append("AND tdAssetBookings.BookingType IN(9,12,16)");
            return sTables.ToString();
        }

        /// <summary>
        /// Status 1 keeps rows with error text, status 2 keeps rows without it, and any other
        /// value, including a missing one, applies no status filter. When chkAllDivisions is empty,
        /// the batch must also belong to the user's division.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAssetBookingBatch", ""));
            string sClause = "tdAssetBookingBatches.BatchID=" + lBatchID;
            int lState = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboStatus", ""));
            if (lState == 1)
            {
                sClause = sClause.gsClauseAnd("t.ErrorText IS NOT NULL");
            }
            else if (lState == 2)
            {
                sClause = sClause.gsClauseAnd("t.ErrorText IS NULL");
            }

            if ((XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty() == true))
                sClause = DataTools.gsClauseAnd(sClause, "tdAssetBookingBatches.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
            return sClause;

        }

        #endregion
    }
}
