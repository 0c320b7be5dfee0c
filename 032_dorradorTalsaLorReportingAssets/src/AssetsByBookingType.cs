/*
 * Builds a paged report of asset bookings for one chosen booking type, showing a net amount per
 * row, grouped by account. The query source (msGetTables) and filter (msGetClause) are shared by
 * the page count, the body, the group footer and the grand footer, so every total matches the rows
 * shown. The body returns each row's account under the alias RptGroupValue. That value comes back
 * as the group value for the group footer and as the RptGroupValue entry read for the group
 * heading. Until a booking type is selected, the filter matches nothing and the no-content text
 * asks for one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using CurrenimFunctions = dorrador.Sys.Main.Currencies;

namespace dorrador.TalsaLor.Reporting.Assets
{
	public class AssetsByBookingType : IRptInterface
	{
		#region IRptInterface-Members

		/// <summary>
		/// Counts the rows that the body query would return and turns them into a number of pages.
		/// </summary>
		public Int32 glGetRptPageCount(ClientInfo oClientInfo, String sParams, ref String sInfoText)
		{
			Int32 lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			Int32 lDBCount = DataMethods.glGetDBCount(oClientInfo, this.msGetTables(), this.msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Ceiling division: with 45 rows and a page size of 20, (44 / 20) + 1 = 3 pages; with
			// 40 rows, (39 / 20) + 1 = 2. When the count is 0, for example because no booking type
			// is chosen, the result is 0 pages.
			if (lDBCount > 0)
				return ((lDBCount-1) / lPageSize) + 1;
			else
				return 0;
		}

		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, String sParams, ref String sRepeatParam)
		{
			// The four items line up with the four header columns: a blank cell, the label, the
			// internal currency unit and the amount under the net value column.
			clsRptFooter oRptFooter = new clsRptFooter();
			
			//Trenner
			oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			//Anlagen gesamt
			oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, string.Format("Gesamtsumme")), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			//Währung
			oRptFooter.gAddItem(CurrenimFunctions.gsCurrUnitInternal(oClientInfo), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft); 
			//Betrag gesamt
			string sClause = msGetClause(oClientInfo, sParams);
			// Sums the same source and filter as the body, so the grand total covers the rows of
			// every page, not just the current one. The 0 passed in is used as the default.
			decimal cAmount = DataMethods.gcGetDBValue(oClientInfo, "SUM(Amount)",
								msGetTables(), sClause, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cAmount, 2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			return oRptFooter;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, String sParams, Object vntGroupValue)
		{
			clsRptFooter oRptFooter = new clsRptFooter();
			
			//Trenner
			oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			//Anlagen gesamt
			oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, string.Format("Summe")), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			//Währung
			oRptFooter.gAddItem(CurrenimFunctions.gsCurrUnitInternal(oClientInfo), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft); 
			//Betrag gesamt
			string sClause = msGetClause(oClientInfo, sParams);
			// The account restriction is added only when the user filter does not already limit to
			// one account. Here vntGroupValue, the current group's account, is converted to an
			// integer and added.
			if (!sClause.Contains("Account="))
				sClause = sClause.gsClauseAnd("Account=") + DataTypeFunctions.glCInt(vntGroupValue);
			decimal cAmount = DataMethods.gcGetDBValue(oClientInfo, "SUM(Amount)",
								msGetTables(), sClause, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cAmount, 2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			return oRptFooter;
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, String sParams)
		{
			clsRptHeader oRptHeader = new clsRptHeader();

			// Widths are passed as strings. The labels are German keys that
			// gbTranslateDescriptions translates afterwards.
			oRptHeader.gAddItem("100", "Anlagennr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("100", "Inventarnr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("60", "Bewegungsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("80", "Nettowert", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return oRptHeader;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, String sParams, Int32 lPage)
		{
			// The account is aliased to RptGroupValue so that it acts as the grouping value for
			// group headers and footers.
			string sFields = "Account AS RptGroupValue,a.AssetNumber,a.AssetInventoryNumber,PosDate,Amount";
			string sTables = msGetTables();
			string sClause = msGetClause(oClientInfo, sParams);
			// Sorting by account first keeps each group's rows together across pages.
			string sOrder = "Account,a.AssetNumber,PosDate";
			string sGroup = string.Empty;
			Int32 lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

			Recordset oRst = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroup, sOrder, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return oRst;
		}

		/// <summary>
		/// Diese Funktion liefert die vollständige Überschrift für den Report
		/// </summary>
		public String gsGetRptCaption(ClientInfo oClientInfo, String sParams)
		{
			// With a booking type chosen, the caption shows that type's TypeDesc from
			// tdAssetBookingTypes; otherwise a general title is shown.
			Int32 llBokTypeID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboAssetBookingTypeID"));
			if (llBokTypeID != 0)
				return Dictionary.gsTranslate(oClientInfo, "Buchungstyp") + ": " + DataMethods.gsGetDBValue(oClientInfo, "TypeDesc", "tdAssetBookingTypes", "TypeID=" + llBokTypeID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			else
				return Dictionary.gsTranslate(oClientInfo, "AnBu nach Buchungstyp");
		}

		/// <summary>
		/// Diese Funktion liefert die Infotexte für den Report (Fehlermeldungen, Gruppenüberschriften)
		/// </summary>
		/// <param name="oClientInfo">Enthält alle Mandantenparameter</param>
		/// <param name="sParams">dorrador-Filter mit benutzerdefinierten Variablen</param>
		/// <param name="nInfoString">Enum, welcher Infotext benötigt wird</param>
		public String gsGetRptInfoString(ClientInfo oClientInfo, String sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			switch (nInfoString)
			{
				case wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
					// The group's account number arrives as RptGroupValue and is used to look up
					// that account's description, defaulting to 0 if it is missing.
					Int32 lIsTermEntry = XmlFunctions.glGetXMLTextValue(sParams, "RptGroupValue", 0);
					return Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", lIsTermEntry, 3);

				case wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
				int llBokTypeID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboAssetBookingTypeID"));
				// Tells apart an empty result caused by no booking type, where msGetClause returns
				// "1=0", from a real selection that found nothing.
				if (llBokTypeID == 0)
					return Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie einen Buchungstyp.");
					
				return Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
			}
			return String.Empty;
		}
		#endregion

		#region private Functions
		private String msGetTables()
		{
			// Derived table t: debit-side bookings keep their positive net amount (booking amount
			// minus tax), and only those with account type 1 and a positive account number are
			// included.
			StringBuilder oTables = new StringBuilder("(select DebitAccount as Account,(BookingAmountInternal-TaxAmountInternal) as Amount,BookingType,PosDate,AssetID,BookingPeriod from");
			oTables.Append(" tdAssetBookings where DebitAccountType=1 and DebitAccount>0");
			oTables.Append(" union all ");
			// Credit-side bookings of the same kind are negated, so summing Amount gives debit
			// minus credit. A booking with both sides qualifying appears once on each side.
			oTables.Append("select CreditAccount as Account,-(BookingAmountInternal-TaxAmountInternal) as Amount,BookingType,PosDate,AssetID,BookingPeriod from");
			oTables.Append(" tdAssetBookings where CreditAccountType=1 and CreditAccount>0 ) t");
			// The inner join drops bookings whose asset is missing in tdAssets and supplies the
			// asset numbers and DivisionNr used by the body and the filter.
			oTables.Append(" INNER JOIN tdAssets a ON a.AssetID=t.AssetID");
			return oTables.ToString();
		}

		private String msGetClause(ClientInfo oClientInfo, String sParams)
		{
			string sClause = string.Empty;

			Int32 lBookingType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboAssetBookingTypeID"));
			// A booking type of 0, including a missing or non-numeric value converted by glCInt,
			// short-circuits to "1=0". This yields an always-false filter, so the count, the body
			// and the sums are all empty.
			if (lBookingType != 0)
				sClause = DataTools.gsClauseAnd(sClause, "t.BookingType=" + lBookingType);
			else
				return "1=0";

			Int32 lAccount = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtImpersonalAccount"));
			// Optional filters are only added when their value is non-zero.
			sClause = sClause.gsClauseAnd("Account=" + lAccount, lAccount != 0);
			
			Int32 lPeriodFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom"));
			// The period bounds are inclusive, and either one may be given alone.
			sClause = DataTools.gsClauseAnd(sClause, "BookingPeriod>=" + lPeriodFrom, lPeriodFrom != 0);

			Int32 lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo"));
			sClause = DataTools.gsClauseAnd(sClause, "BookingPeriod<=" + lPeriodTo, lPeriodTo != 0);

			// Unless the all-divisions box carries any text, rows are limited to the client's
			// current division.
			if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause, "a.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

			return sClause;
		}
		#endregion
	}
}
