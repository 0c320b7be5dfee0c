/*
 * Produces a paged list of net, gross and tax totals per tax key for a chosen range of booking
 * periods, booking dates or both. The list is limited to the current division unless all divisions
 * are requested. Body, footer and page count share the filter from msGetClause. The body groups by
 * tax key and description, the footer sums the same filter without grouping, and the page count
 * counts distinct tax keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting {
	public class VATJournalSum : IRptInterface {
		/// <summary>
		/// Adds a "not due" marker when that taxation method applies, then the date range, then the
		/// period range, with &lt;BR&gt; separating the lines. The period line appears whenever a
		/// period is set or no date is given at all.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams) {
			string sCaption = Dictionary.gsTranslate(oClientInfo, "Umsätze nach Steuerschlüssel");

			if (dorrador.TalsaLor.Accounting.Main.BasicFunctions.gbGetTaxationMethodNotDue(oClientInfo, true)) sCaption += " (" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "nicht fällig") + ")";

			sCaption += "<BR>";

			// A date left at DateTime.MinValue counts as not given, both here and in msGetClause.
			DateTime dtDateFrom = DateTime.MinValue, dtDateTo = DateTime.MinValue;
			string sDate = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			if (!string.IsNullOrEmpty(sDate)) { dtDateFrom = Sys.Tools.DataTypeFunctions.gdtCDate(sDate); }

			sDate = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			if (!string.IsNullOrEmpty(sDate)) { dtDateTo = Sys.Tools.DataTypeFunctions.gdtCDate(sDate); }

			if (dtDateFrom > DateTime.MinValue || dtDateTo > DateTime.MinValue) {
				sCaption += Dictionary.gsTranslate(oClientInfo, "Datum");
				if (dtDateFrom > DateTime.MinValue) sCaption += " " + Dictionary.gsTranslate(oClientInfo, "von") + " " + dtDateFrom.ToShortDateString();
				if (dtDateTo > DateTime.MinValue) sCaption += " " + Dictionary.gsTranslate(oClientInfo, "bis") + " " + dtDateTo.ToShortDateString();
				sCaption += "<BR>";
			}

			int lPeriodFrom = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
			int lPeriodTo = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));

			// With neither dates nor periods given, the period caption is still added, with both
			// period values at 0.
			if ((dtDateFrom == DateTime.MinValue && dtDateTo == DateTime.MinValue) || lPeriodFrom > 0 || lPeriodTo > 0) {
				sCaption += Dictionary.gsTranslate(oClientInfo, "Periode") + ": " + Period.gsGetPeriodsCaption(oClientInfo, lPeriodFrom, lPeriodTo);
			}

			if (Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty()) sCaption += "<BR>" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + Sys.Main.Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, Sys.Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndex);
			else sCaption += "<BR>" + Sys.Main.Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");

			return sCaption;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString) {
			return string.Empty;
		}

		/// <summary>
		/// Six columns. goGetRptFooter fills them in the same order, so the footer must list net,
		/// gross and tax in that order even though its query returns net, tax, gross.
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams) {
			clsRptHeader oHeader = new clsRptHeader();

			oHeader.gAddItem("70", "Steuerschlüssel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("60", "Bezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("60", "Nettoumsatz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("60", "Bruttoumsatz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("60", "Steuer", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			return oHeader;
		}

		/// <summary>
		/// Sums signed amounts per tax key: a tax line counts as negative when its journal position
		/// has no DebitAmount and as positive otherwise. The INNER JOIN on tdTaxKeys supplies the
		/// description used for grouping and sorting, so only lines whose key exists there appear.
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage) {
			string sBaseCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, -1);

			StringBuilder oSB = new StringBuilder("jt.TaxKey,k.TaxKeyDesc");
			oSB.Append(",SUM(jt.NetAmountInternal * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS NetAmount");
			oSB.Append(",SUM(jt.GrossAmountInternal * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS GrossAmount");
			oSB.Append(",SUM(jt.TaxAmountInternal * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS TaxAmount,");
			oSB.Append(sBaseCurrUnit.gs2Sql());
			string sTables = "tdBookingJournalPos j INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID";
			sTables += " INNER JOIN tdTaxKeys AS k ON k.TaxKey=jt.TaxKey";
			string sSortString = "k.TaxKeyDesc";
			string sClause = msGetClause(oClientInfo, sParams);

			int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			// Grouping by key and description, sorted by description, yields one row per key as
			// long as each key has a single description. The page count counts distinct keys on
			// that basis.
			Recordset oBody = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, oSB.ToString(), sTables, sClause, "jt.TaxKey,k.TaxKeyDesc", sSortString, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return oBody;
		}

		/// <summary>
		/// Takes the totals from one ungrouped query over all matching lines, not just the current
		/// page. The query returns net, tax, gross, so index 2 (gross) is written before index 1
		/// (tax) to match the header. If no row comes back, only the label is added.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam) {
			string sTaxFieldTotals = "SUM(jt.NetAmountInternal * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS NetAmount,SUM(jt.TaxAmountInternal * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS TaxAmount,SUM(jt.GrossAmountInternal * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END) AS GrossAmount";

			string sTaxTables = "tdBookingJournalPos j INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID";
			string sClause = msGetClause(oClientInfo, sParams);

			clsRptFooter oFooter = new clsRptFooter();
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			Recordset oTaxTotals = DataMethods.grsGetDBRecordset(oClientInfo, sTaxFieldTotals, sTaxTables, sClause, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (!oTaxTotals.EOF) {
				string sBaseCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, -1);
				oFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oTaxTotals[0].cValue, sBaseCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oTaxTotals[2].cValue, sBaseCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oTaxTotals[1].cValue, sBaseCurrUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem(sBaseCurrUnit, PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}

			return oFooter;
		}

		/// <summary>
		/// Rounds the distinct tax key count up to whole pages. For example, 41 keys at 20 per page
		/// give (40 / 20) + 1 = 3, and no keys give 0 pages.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText) {
			int lPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			string sTables = "tdBookingJournalPos j INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID";
			string sClause = msGetClause(oClientInfo, sParams);
			int lRecordCount = Sys.Data.DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "DISTINCT jt.TaxKey", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lRecordCount > 0) return ((lRecordCount - 1) / lPageSize) + 1;
			else return 0;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue) {
			return null;
		}

		string msGetClause(ClientInfo oClientInfo, string sParams) {
			// Only tax lines with a non-zero key, tax type 1 and no prepayment are summed. Each
			// period and date bound is added only when it is set, so they combine or drop out
			// independently.
			string sClause = "jt.TaxKey<>0 AND jt.TaxType=1 AND jt.PrePayment=0";

			int lPeriodFrom = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
			int lPeriodTo = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));

			sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod>=" + lPeriodFrom.ToString(), lPeriodFrom != 0);
			sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod<=" + lPeriodTo.ToString(), lPeriodTo != 0);

			DateTime dtDateFrom = DateTime.MinValue, dtDateTo = DateTime.MinValue;
			string sDate = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			if (!string.IsNullOrEmpty(sDate)) { dtDateFrom = Sys.Tools.DataTypeFunctions.gdtCDate(sDate); }

			sDate = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			if (!string.IsNullOrEmpty(sDate)) { dtDateTo = Sys.Tools.DataTypeFunctions.gdtCDate(sDate); }

			sClause = Extensions.gsClauseAnd(sClause , "j.BookingDate>=" + dtDateFrom.gs2Sql(), dtDateFrom > DateTime.MinValue);
			// The To date is moved to its last second, so a To date at midnight becomes 23:59:59
			// of that day. Bookings with a later time on that day therefore still count.
			sClause = Extensions.gsClauseAnd(sClause, "j.BookingDate<=" + dtDateTo.AddDays(1).AddSeconds(-1).gs2Sql(), dtDateTo > DateTime.MinValue);

			// As in the caption, an empty chkAllDivisions limits the totals to the current
			// division.
			if (Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

			return sClause;
		}
	}
}
