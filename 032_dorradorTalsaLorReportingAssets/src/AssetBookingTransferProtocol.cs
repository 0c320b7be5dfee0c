/*
 * Builds a paged report of asset bookings and their transfer state for IRptInterface.
 * glGetRptPageCount must run before grsGetRptBody, because it stores the page size in mlPageSize
 * and the page query reads it. The count and the page query use the same join from msGetTables and
 * the same filter from msGetClause, so the page count and the rows agree. The optional cboUserID
 * parameter changes three things together: the header columns, the selected fields and the
 * caption.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;


namespace dorrador.TalsaLor.Reporting.Assets
{
	public class AssetBookingTransferProtocol : IRptInterface
	{
		/// <summary>
		/// Reporting page size. Only glGetRptPageCount sets it, and grsGetRptBody reads it.
		/// </summary>
		private int mlPageSize;

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			this.mlPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			int num = dorrador.Sys.Data.DataMethods.glGetDBCount(oClientInfo, this.msGetTables(oClientInfo), this.msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// A count of zero or less gives zero pages, so the division below is skipped.
			if (num <= 0)
			{
				return 0;
			}
			// Rounds up without floating point: 45 rows at a page size of 20 give (45-1)/20+1 = 3
			// pages, and 40 rows give 39/20+1 = 2.
			return (num - 1) / this.mlPageSize + 1;
		}

		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			string sUserID = XmlFunctions.gsGetXMLText(sParams, "cboUserID", "");
			clsRptHeader clsRptHeader = new clsRptHeader();
			clsRptHeader.gAddItem("100", "Buchungsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			// The user column is added only when no user is selected, matching the UserName field
			// added in grsGetRptBody. When a user is selected, the caption names that user
			// instead.
			if (sUserID.bIsNullOrEmpty()) clsRptHeader.gAddItem("100", "Benutzer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("100", "Typ", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("200", "Buchungsbeschreibung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("80", "Status", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("*", "Fehlermeldung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("100", "Belegnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("100", "Anlagennummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return clsRptHeader;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			// The order matters: entries 0, 1 and 2 are used for PosState 0, 1 and any other value
			// in the CASE below, after translation for the client.
			string[] stateTexts = new string[] {"Neue", "Verarbeitet", "Fehlerhaft"};
			Dictionary.gbTranslateArray(oClientInfo, ref stateTexts);
			string sUserID = XmlFunctions.gsGetXMLText(sParams, "cboUserID", "");
			FastString sString = new FastString();
			sString.bAppend("b.BookingDate");
			if (sUserID.bIsNullOrEmpty()) sString.bAppend(",p.UserName");
			sString.bAppend(",t.TypeDesc, p.PosID AS EntityBookingSessionPos, COALESCE(p.BookingText,b.BookingText), ");
			// The translated texts are written into the SQL as literals. The processed and error
			// states also carry an image tag, so the State column yields HTML.
			sString.bAppend("CASE p.PosState WHEN 0 THEN '");
			sString.bAppend(stateTexts[0]);
			sString.bAppend("' WHEN 1 THEN '");
			sString.bAppend(stateTexts[1]);
			sString.bAppend("  <img SRC=\"../../images/stock/position_processed.gif\">");
			sString.bAppend("' ELSE '");
			sString.bAppend(stateTexts[2]);
			sString.bAppend("  <img SRC=\"../../images/stock/position_error.gif\">");
			sString.bAppend("' END AS State");
			// COALESCE prefers the position's text and falls back to the booking's transfer error,
			// then to its general error. The left join leaves p columns null for bookings without
			// a position.
			sString.bAppend(",COALESCE(p.PosStateText,b.TransferErrorText,b.ErrorText), b.AssetBookingID AS EntityAssetBookings, b.DocumentNumber,b.AssetID AS EntityAssets, a.AssetNumber");


			string sortClause = "b.BookingDate";

			Recordset recordset = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, this.mlPageSize, sString.sString, this.msGetTables(oClientInfo), this.msGetClause(oClientInfo, sParams), "", sortClause, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Replaces each raw UserName on the page with the user's description. This runs only
			// when that field was selected above.
			if (sUserID.bIsNullOrEmpty())
			{
				while (!recordset.EOF)
				{
					recordset["UserName"].Value = dorrador.Sys.Main.User.gsGetUserDesc(oClientInfo, recordset["UserName"].sValue);
					recordset.MoveNext();
				}
			}
			return recordset;
		}

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string text = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Übergabeprotokoll");
			string bDescription = XmlFunctions.gsGetXMLText(sParams, "cboUserID", "");
			// With a user selected, the caption becomes the translated title, then ". ", the
			// translated user label and the user's description.
			if (bDescription.bIsNotNullOrEmpty()) text = text + ". " + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Benutzer") + ": " + dorrador.Sys.Main.User.gsGetUserDesc(oClientInfo, bDescription);
			return text;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			string result = string.Empty;
			switch (nInfoString)
			{
			// Only the no-content message is supplied. A group header request falls through to an
			// empty string.
			case wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
				result = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
				break;
			case wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
				break;
			}
			return result;
		}

		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			// This is the base condition. Each further filter is appended with AND only when its
			// parameter is usable, for example a date bound only when IsDate accepts the text.
			string text = "b.NotTransferable=0";
			string xml = string.Empty;
			xml = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			text = DataTools.gsClauseAnd(text, "b.BookingDate>=" + DataTools.gsDate2Sql(xml), DataTypeFunctions.IsDate(xml));
			xml = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			text = DataTools.gsClauseAnd(text, "b.BookingDate<=" + DataTools.gsDate2Sql(xml), DataTypeFunctions.IsDate(xml));
			xml = XmlFunctions.gsGetXMLText(sParams, "cboUserID", "");
			// Rows without a booking position have a null p.UserName from the left join, and they
			// are kept under any user filter.
			text = DataTools.gsClauseAnd(text, "(p.UserName IS NULL OR p.UserName=" + xml.gs2Sql() + ")", xml.bIsNotNullOrEmpty());
			// Unless chkAllDivisions has some value, rows are limited to the client's division,
			// again keeping rows without a position.
			if (string.IsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", ""))) text = DataTools.gsClauseAnd(text, "(p.DivisionNr IS NULL OR p.DivisionNr=" +
			(oClientInfo.oClientProperties.lDivisionNr.ToString() + ")"));
			// cboStatus defaults to 0, and 0 or any value other than -1, 1 or 2 adds no status
			// filter. -1 keeps rows with a position state or a transfer error. 2 counts a transfer
			// error as an error even without a position.
			int num = XmlFunctions.glGetXMLTextValue(sParams, "cboStatus", 0);
			switch (num)
			{
			case -1:
				text = DataTools.gsClauseAnd(text, "(p.PosState IS NOT NULL OR b.TransferErrorText IS NOT NULL)");
				break;
			case 1:
				text = DataTools.gsClauseAnd(text, "p.PosState=1");
				break;
			case 2:
				text = DataTools.gsClauseAnd(text, "(p.PosState=2 OR b.TransferErrorText IS NOT NULL)");
				break;
			}
			return text;
		}

		private string msGetTables(ClientInfo oClientInfo)
		{
			// The inner joins require an asset and a booking type for each booking. The left join
			// keeps bookings that have no session position.
			return "tdAssetBookings b inner join tdAssets a on b.AssetID=a.AssetID left join tdBookingSessionPos p on p.PosID=b.BookingPosID inner join tdAssetBookingTypes t on t.TypeID=b.BookingType";
		}
	}
}
