/*
 * Builds a paged report of asset additions and disposals grouped by account. Each row's net amount
 * is placed in an in or out column according to its booking type's direction. The query source and
 * filter are shared by the page count, the body and the group footer. The filter defaults to
 * booking types 1 and 6, which the caption names as additions and disposals. The body fills the in
 * and out columns row by row after fetching the page. No grand footer object is returned.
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
	public class AssetsByType : IRptInterface
	{
		#region IRptInterface-Members

		/// <summary>
		/// The page count uses ceiling division. For example, 21 rows with a page size of 10 give
		/// (20 / 10) + 1 = 3 pages, and 0 rows give 0 pages.
		/// </summary>
		public Int32 glGetRptPageCount(ClientInfo oClientInfo, String sParams, ref String sInfoText)
		{
			Int32 lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			Int32 lDBCount = DataMethods.glGetDBCount(oClientInfo, this.msGetTables(), this.msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (lDBCount > 0)
				return ((lDBCount-1) / lPageSize) + 1;
			else
				return 0;
		}

		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, String sParams, ref String sRepeatParam)
		{
			return null;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, String sParams, Object vntGroupValue)
		{
			clsRptFooter oRptFooter = new clsRptFooter();
			
			// The single label cell carries both the text and the currency unit. It is followed by
			// the amount and three blank cells, so the footer spans the five header columns.
			oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Differenz") + ", " + CurrenimFunctions.gsCurrUnitInternal(oClientInfo), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			string sClause = msGetClause(oClientInfo, sParams);
			// The current group's account is added only when the user filter has not already fixed
			// an account.
			if (!sClause.Contains("Account="))
				sClause = sClause.gsClauseAnd("Account=") + DataTypeFunctions.glCInt(vntGroupValue);

			string sTables = msGetTables();
			// The sum is taken in two parts, rows whose direction is not -1 and rows whose
			// direction is -1, and the parts are added. Under SQL comparison rules, a row with a
			// NULL BookingDirection matches neither condition.
			decimal cDiff = DataMethods.gcGetDBValue(oClientInfo, "SUM(Amount)",
								sTables, sClause.gsClauseAnd("abt.BookingDirection <> -1"), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			cDiff += DataMethods.gcGetDBValue(oClientInfo, "SUM(Amount)",
								sTables, sClause.gsClauseAnd("abt.BookingDirection = -1"), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oRptFooter.gAddItem(DataTypeFunctions.gsFormatNumber(cDiff, 2), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			//Zeilentrenner
			oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);


			return oRptFooter;
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, String sParams)
		{
			clsRptHeader oRptHeader = new clsRptHeader();

			oRptHeader.gAddItem("100", "Anlagennr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("100", "Inventarnr.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("60", "Bewegungsdatum", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("80", "Zugang", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptHeader.gAddItem("80", "Abgang", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			return oRptHeader;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, String sParams, Int32 lPage)
		{
			// AmountIn and AmountOut are selected as NULL placeholders, which the loop below
			// fills. Amount and BookingDirection are fetched to decide which column gets the
			// value.
			string sFields = "Account AS RptGroupValue,a.AssetNumber,a.AssetInventoryNumber,t.PosDate,NULL AS AmountIn,NULL AS AmountOut,t.Amount,abt.BookingDirection";
			string sTables = msGetTables();
			string sClause = msGetClause(oClientInfo, sParams);
			string sOrder = "Account,a.AssetNumber,PosDate";
			string sGroup = string.Empty;
			Int32 lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

			Recordset oRst = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroup, sOrder, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Walks every fetched row of the page. A direction of -1 puts the formatted amount
			// into AmountOut; any other value puts it into AmountIn. The recordset is returned
			// after the loop has reached its end.
			while (oRst.EOF == false)
			{
				if (oRst["BookingDirection"].lValue == -1)
				{
					oRst["AmountOut"].Value = DataTypeFunctions.gsFormatNumber(oRst["Amount"].cValue, 2);
				}
				else
				{
					oRst["AmountIn"].Value = DataTypeFunctions.gsFormatNumber(oRst["Amount"].cValue, 2);
				}

				oRst.MoveNext();
			}
			
			return oRst;
		}

		/// <summary>
		/// Diese Funktion liefert die vollständige Überschrift für den Report
		/// </summary>
		public String gsGetRptCaption(ClientInfo oClientInfo, String sParams)
		{
			// A booking type of 1 or 6 gives a caption for that type alone; any other value,
			// including none, gives the combined caption.
			Int32 lBookingType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboBookingType"));
			if (lBookingType == 1)
				return Dictionary.gsTranslate(oClientInfo, "AnBu Zugänge");
			else if (lBookingType == 6)
				return Dictionary.gsTranslate(oClientInfo, "AnBu Abgänge");
			else
				return Dictionary.gsTranslate(oClientInfo, "AnBu Zugänge und Abgänge");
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
					// RptGroupValue holds the group's account number, which is used to look up the
					// account's description.
					Int32 lIsTermEntry = XmlFunctions.glGetXMLTextValue(sParams, "RptGroupValue", 0);
					return Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", lIsTermEntry, 3);

				case wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
					return Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
			}
			return String.Empty;
		}
		#endregion

		#region private Functions
		private String msGetTables()
		{
			// Builds the same debit/credit union as in the booking-type report: debit amounts are
			// positive, credit amounts are negated, and both are net of tax.
			StringBuilder oTables = new StringBuilder("(select DebitAccount as Account,(BookingAmountInternal-TaxAmountInternal) as Amount,BookingType,PosDate,AssetID,BookingPeriod from");
			oTables.Append(" tdAssetBookings where DebitAccountType=1 and DebitAccount>0");
			oTables.Append(" union all ");
			oTables.Append("select CreditAccount as Account,-(BookingAmountInternal-TaxAmountInternal) as Amount,BookingType,PosDate,AssetID,BookingPeriod from");
			oTables.Append(" tdAssetBookings where CreditAccountType=1 and CreditAccount>0 ) t");
			oTables.Append(" INNER JOIN tdAssets a ON a.AssetID=t.AssetID");
			// This extra join supplies BookingDirection and the BookingType column that the filter
			// tests.
			oTables.Append(" INNER JOIN tdAssetBookingTypes abt ON t.BookingType=abt.TypeID");
			return oTables.ToString();
		}

		private String msGetClause(ClientInfo oClientInfo, String sParams)
		{
			string sClause = string.Empty;

			Int32 lBookingType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboBookingType"));
			// The filter checks abt.BookingType, not t.BookingType. When no type is chosen, types
			// 1 and 6 are included instead of returning no rows.
			if (lBookingType != 0)
				sClause = DataTools.gsClauseAnd(sClause, "abt.BookingType=" + lBookingType);
			else
				sClause = DataTools.gsClauseAnd(sClause, "abt.BookingType IN (1,6)");

			Int32 lAccount = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtImpersonalAccount"));
			// Account and period filters are added only when non-zero, and the period bounds are
			// inclusive.
			sClause = sClause.gsClauseAnd("Account=" + lAccount, lAccount != 0);
			
			Int32 lPeriodFrom = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom"));
			sClause = DataTools.gsClauseAnd(sClause, "BookingPeriod>=" + lPeriodFrom, lPeriodFrom != 0);

			Int32 lPeriodTo = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo"));
			sClause = DataTools.gsClauseAnd(sClause, "BookingPeriod<=" + lPeriodTo, lPeriodTo != 0);

			// Rows are limited to the client's current division unless the all-divisions box has
			// any text.
			if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
				sClause = DataTools.gsClauseAnd(sClause, "a.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

			return sClause;
		}
		#endregion
	}
}
