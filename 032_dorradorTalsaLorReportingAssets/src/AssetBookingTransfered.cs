/*
 * Builds a paged report, for IRptInterface, of asset bookings that have a booking session
 * position, sorted by asset number and booking date. As in the protocol report, glGetRptPageCount
 * stores the page size that grsGetRptBody reads, so it must run first. Both methods share
 * msGetTables and msGetClause. The group header text turns an asset ID into that asset's
 * description and number.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;


namespace dorrador.TalsaLor.Reporting.Assets
{
	public class AssetBookingTransfered : IRptInterface
	{
		/// <summary>
		/// Set by glGetRptPageCount and zero until then.
		/// </summary>
		private int mlPageSize;

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			this.mlPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			int num = dorrador.Sys.Data.DataMethods.glGetDBCount(oClientInfo, this.msGetTables(oClientInfo, sParams), this.msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (num <= 0)
			{
				return 0;
			}
			// Rounds up: 21 rows at a page size of 10 give (21-1)/10+1 = 3 pages.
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
			clsRptHeader clsRptHeader = new clsRptHeader();
			// Five columns, matching the five fields in grsGetRptBody that are not aliased with an
			// Entity prefix.
			clsRptHeader.gAddItem("100", "Anlagennummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("100", "Buchungsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("100", "Dokumentnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("100", "Anlagenbeschreibung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gAddItem("100", "Buchungsbeschreibung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			clsRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return clsRptHeader;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			// Selects the booking's text and the position's text as separate fields. BookingDate
			// comes from the position, not from the booking.
			string fieldList = "a.AssetNumber,p.BookingDate,b.DocumentNumber, b.BookingText,b.BookingPosID AS EntityBookingSessionPos,p.BookingText";

			// Sorting by asset number first keeps each asset's bookings together.
			string sortClause = "a.AssetNumber,b.BookingDate";

			Recordset recordset = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, this.mlPageSize, fieldList,
			this.msGetTables(oClientInfo, sParams),
			 this.msGetClause(oClientInfo, sParams),
			  "", sortClause, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return recordset;

		}

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// string.Format with no arguments returns the text unchanged, so this is a plain
			// translation.
			return dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, string.Format("Übergebene Buchungen"));
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			string result = string.Empty;
			switch (nInfoString)
			{
			case wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
				result = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
				break;
			case wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
			{
				// RptGroupValue is converted with glCInt before it enters the SQL condition, so
				// the lookup uses a numeric AssetID. Two separate queries build a result of the
				// form "description (number)".
				string value = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", string.Empty);
				result = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "AssetDesc", "tdAssets", "AssetID=" + DataTypeFunctions.glCInt(value), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

				result = result + " (" + dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "AssetNumber", "tdAssets", "AssetID=" + DataTypeFunctions.glCInt(value), "",
				dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + ")";


				break;
			}
			}
			return result;
		}

		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			// Starts empty, so with no usable parameter the whole clause is empty. Each
			// gsClauseAnd call adds a condition joined with AND.
			string text = string.Empty;
			string xml = string.Empty;
			string text2 = string.Empty;
			xml = XmlFunctions.gsGetXMLText(sParams, "txtPurchaseDateFrom", "");
			text = DataTools.gsClauseAnd(text, "PurchaseDate>=" + DataTools.gsDate2Sql(xml), DataTypeFunctions.IsDate(xml));
			xml = XmlFunctions.gsGetXMLText(sParams, "txtPurchaseDateTo", "");
			text = DataTools.gsClauseAnd(text, "PurchaseDate<=" + DataTools.gsDate2Sql(xml), DataTypeFunctions.IsDate(xml));
			// Template for gsBuildClauseFromXML: each entry pairs a parameter name with a
			// condition in which $1 stands for that parameter's value.
			text2 = "txtAssetFromExt:AssetNumber>='$1';txtAssetToExt:AssetNumber<='$1'";
			text = DataTools.gsClauseAnd(text, XmlFunctions.gsBuildClauseFromXML(text2, sParams));

			// Without chkAllDivisions, assets are restricted to the client's division. Unlike the
			// protocol report there is no null allowance, since assets are inner joined here.
			if (string.IsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", ""))) text = DataTools.gsClauseAnd(text, "a.DivisionNr=" +

			(oClientInfo.oClientProperties.lDivisionNr.ToString()));
			return text;
		}

		private string msGetTables(ClientInfo oClientInfo, string sParams)
		{
			// Both joins are inner, so only bookings that have both an asset and a session
			// position are listed.
			return "tdAssets a inner join tdAssetBookings b on a.AssetID = b.AssetID inner join tdBookingSessionPos p on p.PosID=b.BookingPosID";
		}
	}
}
