/*
 * Builds a one-page aging summary of open-item balances for customers or suppliers, as they stood
 * on a key date. The REPORT parameter picks the side, and txtCalcDate sets the key date, falling
 * back to the client's booking date. The body has seven rows, one per due-date range, then a blank
 * row and a total. Each row sums InvoicedInternal minus PayedInternal over sub bookings dated up
 * to the key date. mlPageSize is set only in glGetRptPageCount and is read when a page is cut from
 * the body, so that call must come before any paged body request.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
	/// <summary>
	/// Report OpenItemsDueDateOverview
	/// </summary>
	public class OpenItemsDueDateOverview : IRptInterface
	{
		/// <summary>
		/// Reporting page size from the client settings; it is filled by glGetRptPageCount and used
		/// by mrsGetRecordsetPage to slice pages.
		/// </summary>
		private int mlPageSize;

		#region Implements IRptInterface
		/// <summary>
		/// Gets the report caption
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string report = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "REPORT");
			string sCaption = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Offene Posten - Fälligkeitsübersicht");

			// Only the exact value "OpenItemsDebtDueDateOverview" gives the customer caption; any
			// other REPORT value, including a missing one, falls to the supplier caption, matching
			// the table choice in msGetTables.
			switch (report)
			{
				case "OpenItemsDebtDueDateOverview":
					sCaption += " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Kunden");
					break;
				default:
					sCaption += " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Lieferanten");
					break;
			}
			sCaption += " " + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Historisch");
			// Caption lines are joined with the HTML break tag, so the key date and division
			// appear on their own lines.
			sCaption += "<BR>" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Stichtag") + ": ";

			string sCalcDate = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtCalcDate");
			// A valid typed date is shown as entered; otherwise the booking date is shown, the
			// same fallback that msGetMainClause applies to the query.
			if (!Sys.Tools.DataTypeFunctions.gbDate(sCalcDate))
			{
				sCalcDate = oClientInfo.oClientProperties.dtBookingDate.ToShortDateString();
			}
			sCaption += sCalcDate;

			// An empty chkAllDivisions limits the report to the client's current division, which
			// is then named in the caption.
			if (Sys.Data.Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
				sCaption += "<BR>" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + Sys.Main.Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, Sys.Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc);
			else
				sCaption += "<BR>" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");

			return sCaption;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return string.Empty;
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oRptHeader = new clsRptHeader();

			oRptHeader.gAddItem("200", "Zeitraum Fälligkeit", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("100", "Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			oRptHeader.gbTranslateDescriptions(oClientInfo);

			return oRptHeader;
		}

		/// <summary>
		/// Builds and returns a footer.
		/// repeatParam can be specified to indicate the caller on header level
		/// that it should be called again after calling this footer. See XReportInterface
		/// for more.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		 {
			return null;
		}

		/// <summary>
		/// Creates a footer for a group. Call gbCheckGroups first.
		/// </summary>
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}

		/// <summary>
		/// Returns the calculated pages based on the current settings.
		/// </summary>
		/// <param name="sInfoText">Report information text</param>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			mlPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			// Fixed at nine rows: seven ranges, one spacer and one total. With a page size of 20
			// this gives (9-1)/20+1 = 1 page; with a page size of 4 it gives 8/4+1 = 3.
			int rowCount = 9; // 7 rows + 1 empty row + 1 sum row

			return (rowCount - 1) / mlPageSize + 1;
		}
		#endregion

		/// <summary>
		/// Returns main and sub tables joined on OpenItemID under the aliases m and s, which the
		/// clauses and SUM expressions depend on.
		/// </summary>
		private string msGetTables(string sParams)
		{
			string report = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "REPORT");
			switch (report)
			{
				case "OpenItemsDebtDueDateOverview":
					return "tdOpenItemsDebtMain m INNER JOIN tdOpenItemsDebtSub s ON s.OpenItemID=m.OpenItemID";
				default:
					return "tdOpenItemsCredMain m INNER JOIN tdOpenItemsCredSub s ON s.OpenItemID=m.OpenItemID";
			}
		}

		private string msGetMainClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = string.Empty;

			if (Sys.Data.Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
				sClause = sClause.gsClauseAnd("m.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

			DateTime date = Sys.Tools.DataTypeFunctions.gdtCDate(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtCalcDate"));
			// A missing or unparsable key date converts to DateTime.MinValue, and the booking date
			// is used instead.
			if (date == DateTime.MinValue)
			{
				date = oClientInfo.oClientProperties.dtBookingDate;
			}
			// Only sub bookings up to the key date are counted, so the balances show the state on
			// that date rather than today.
			sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "s.BookingDate <= " + date.gs2Sql());

			return sClause;
		}

		/// <summary>
		/// Creates an empty three-column string recordset: caption, formatted amount and currency
		/// unit.
		/// </summary>
		private Recordset mrsCreateFormatRecordset()
		{
			Recordset recordset = new Recordset();
			recordset.AddField(new Sys.Data.Field(recordset, 0, "Caption", 100, Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
			recordset.AddField(new Sys.Data.Field(recordset, 1, "Value", 30, Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
			recordset.AddField(new Sys.Data.Field(recordset, 2, "CurrUnit", 3, Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
			
			return recordset;
		}

		private Recordset mrsGetRecordsetPage(Recordset rsSource, int lPage)
		{
			// Copies one page of rows; page 1 starts at row 0, and page 3 with a size of 4 starts
			// at row 8 and holds the total row.
			return Sys.Data.DataTools.grsCopyRecordset(rsSource, (lPage - 1) * mlPageSize, mlPageSize);
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset recordset = mrsCreateBodyRecordset(oClientInfo, sParams);

			// A page of -1 returns every row unpaged.
			if (lPage == -1)
				return recordset;

			return mrsGetRecordsetPage(recordset, lPage);
		}

		private Recordset mrsCreateBodyRecordset(ClientInfo oClientInfo, string sParams)
		{
			string sCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

			Recordset recordset = mrsCreateFormatRecordset();

			// Each entry is a "from,to" pair of day offsets from the key date, and an empty side
			// leaves that end open. "1," means due after the key date, "-30,0" means due from 30
			// days before up to the key date, and ",-361" means due 361 or more days before. The
			// ranges are contiguous, and their order must match defaultCaptions index for index.
			string dueDayRanges = "1,;-30,0;-60,-31;-90,-61;-180,-91;-360,-181;,-361";
			string[] dueDayRangesArray = dueDayRanges.Split(';');
			string defaultDaysString = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Tage");
			string[] defaultCaptions = {
				Sys.Main.Dictionary.gsTranslate(oClientInfo, "noch nicht fällig"),
				"0 - 30 " + defaultDaysString,
				"31 - 60 " + defaultDaysString,
				"61 - 90 " + defaultDaysString,
				"91 - 180 " + defaultDaysString,
				"181 - 360 " + defaultDaysString,
				"> 360 " + defaultDaysString
			};

			string tables = msGetTables(sParams);
			string mainClause = msGetMainClause(oClientInfo, sParams);

			DateTime date = Sys.Tools.DataTypeFunctions.gdtCDate(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtCalcDate"));
			if (date == DateTime.MinValue)
			{
				date = oClientInfo.oClientProperties.dtBookingDate;
			}

			for (int i = 0; i < dueDayRangesArray.Length; i++)
			{
				string[] ranges = dueDayRangesArray[i].Split(',');
				string clause = mainClause;
				// The boolean argument adds a bound only when that side of the range is given. For
				// a key date of 31 March and "-30,0", this yields DueDate>=1 March and DueDate<=31
				// March.
				clause = clause.gsClauseAnd("DueDate>=" + date.AddDays(Sys.Tools.DataTypeFunctions.glCInt(ranges[0])).gs2Sql(), !string.IsNullOrEmpty(ranges[0]));
				clause = clause.gsClauseAnd("DueDate<=" + date.AddDays(Sys.Tools.DataTypeFunctions.glCInt(ranges[1])).gs2Sql(), !string.IsNullOrEmpty(ranges[1]));
					
				recordset.AddNew();
				recordset[0].Value = defaultCaptions[i];
				recordset[1].Value = Sys.Main.Currencies.gsCurrFormat(oClientInfo, Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "SUM(s.InvoicedInternal-s.PayedInternal)", tables, clause), sCurrUnit);
				recordset[2].Value = sCurrUnit;
			}

			// The first AddNew leaves an empty spacer row, and the second starts the total row.
			recordset.AddNew();
			recordset.AddNew();
			recordset[0].Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Total");
			// The total reuses mainClause without any DueDate bounds, so it covers all open items
			// rather than adding up the formatted row texts.
			recordset[1].Value = Sys.Main.Currencies.gsCurrFormat(oClientInfo, Sys.Data.DataMethods.gcGetDBValue(oClientInfo, "SUM(s.InvoicedInternal-s.PayedInternal)", tables, mainClause), sCurrUnit);
			recordset[2].Value = sCurrUnit;
			return recordset;

    }

	}
}
