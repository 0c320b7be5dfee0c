/*
 * Two report sources turn filters from an XML parameter string into SQL over asset bookings joined
 * with their booking types, assets and asset groups, and they return header, body, footer, caption
 * and info texts through the IRptInterface contract. In both classes glGetRptPageCount must run
 * first: it parses the parameters into fields and sets the page size that later body calls rely
 * on. AssetBookingLog has the database return one page at a time, and it shows each net amount
 * under Soll or Haben according to the booking direction. AssetBookingLogExt loads every matching
 * row and carries a running book value per asset from row to row. It then cuts out the requested
 * page in memory and adds per-asset debit and credit sums as group footers.
 */
using System;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using static dorrador.Sys.Data.ClauseExtensions;
using static dorrador.Sys.Data.Extensions;
using static dorrador.Sys.Data.DataTools;
using dorrador.Sys.Tools;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Xml.XmlFunctions;

namespace dorrador.TalsaLor.Reporting.Assets
{

	/// <summary>
	/// Paged booking log with string filters. Its fields hold state between calls, so the filters
	/// and page size set in glGetRptPageCount are what grsGetRptBody and gsGetRptCaption later use.
	/// </summary>
	public class AssetBookingLog : dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface
	{

		/// <summary>
		/// Group name, asset ID and booking type arrive as raw strings; an empty string means that
		/// filter is not applied.
		/// </summary>
		string msAssetGroupName;
		string msAssetID;
		string msAssetBookingTypeID;
		/// <summary>
		/// The date fields stay at their default unless the parameter parses as a date, and gbDate
		/// decides whether a filter or caption part is emitted.
		/// </summary>
		DateTime mdtBookingDateFrom;
		DateTime mdtBookingDateTo;
		/// <summary>
		/// Set only in glGetRptPageCount; grsGetRptBody passes it to the paging query and has no
		/// default of its own.
		/// </summary>
		int mlPageSize;

		/// <summary>
		/// Parses the input and counts the matching rows with the same tables and clause as the
		/// body query, then rounds the count up to whole pages: 45 rows at 20 per page gives
		/// (44/20)+1 = 3, and 40 rows gives (39/20)+1 = 2.
		/// </summary>
		public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			mGetUserInput(oClientInfo, sParams);
			mlPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			int lCount = dorrador.Sys.Data.DataMethods.glGetDBCount(oClientInfo, msGetTables(), msGetClause(), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lCount > 0)
			{
				return (((lCount - 1) / mlPageSize) + 1);
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// No report footer: a null footer is returned.
		/// </summary>
		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter poRptFooter = null;
			return poRptFooter;
		}

		/// <summary>
		/// No group footers for this report; the group value is ignored.
		/// </summary>
		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptGroupFooter(Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter poRptFooter = null;
			return poRptFooter;
		}

		/// <summary>
		/// Nine columns in the order of the visible body fields: width, label, alignment and data
		/// type. The German labels are passed through gbTranslateDescriptions before the header is
		/// returned.
		/// </summary>
		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader oRptHeader = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader();
			oRptHeader.gAddItem("50", "Buchungsdatum", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("100", "Anlagenbezeichnung", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("150", "Buchungstyp", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("150", "Buchungstext", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("70", "Belegnummer", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("50", "Soll", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oRptHeader.gAddItem("50", "Haben", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oRptHeader.gAddItem("30", "Wkz.", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("30", "Zustand", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gbTranslateDescriptions(oClientInfo);
			return oRptHeader;
		}

		/// <summary>
		/// Fetches one page from the database and then edits each row in place before returning the
		/// recordset.
		/// </summary>
		public dorrador.Sys.Data.Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
		{
			System.Text.StringBuilder sbFields = new System.Text.StringBuilder();
			// Aliases starting with hidden carry values that the loop below reads to set Soll,
			// Haben and State.
			sbFields.Append("b.AssetBookingID AS hiddenBookingID, b.AssetBookingID AS EntityAssetBookings,");
			sbFields.Append("b.BookingDate, a.AssetDesc, t.BookingText,");
			sbFields.Append("b.BookingText,");
			sbFields.Append("b.DocumentNumber,");
			sbFields.Append("t.BookingDirection AS hiddenBookingDirection,");
			// Soll and Haben both start as the net amount (booking minus tax, internal currency);
			// the loop then blanks the side that does not match the booking direction.
			sbFields.Append("(b.BookingAmountInternal-b.TaxAmountInternal) AS Soll, (b.BookingAmountInternal-b.TaxAmountInternal) AS Haben, b.CurrUnit,");
			// State is selected as an empty string so the loop can fill it with an image tag.
			sbFields.Append("'' AS State, b.BookingPosID AS hiddenBookingPosID, b.ErrorText AS hiddenErrorText");

			string sTables = msGetTables();
			string sClause = msGetClause();
			string sOrder = msGetOrder(sParams);

			// The database does the paging with mlPageSize, so glGetRptPageCount must have run on
			// this instance before this call.
			dorrador.Sys.Data.Recordset rsRow = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, mlPageSize, sbFields.ToString(), sTables, sClause, "", sOrder, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			while (!rsRow.EOF)
			{
				// Direction -1 keeps only Haben and direction 1 keeps only Soll; any other value
				// leaves the amount in both columns.
				if (rsRow["hiddenBookingDirection"].lValue == -1)
				{
					rsRow["Soll"].Value = null;
				}
				else if (rsRow["hiddenBookingDirection"].lValue == 1)
				{
					rsRow["Haben"].Value = null;
				}

				// A posting position ID wins over an error text: a row with both shows the
				// processed image, and a row with neither keeps an empty State.
				if (rsRow["hiddenBookingPosID"].lValue != 0)
				{
					rsRow["State"].Value = "<img SRC=\"../../images/stock/position_processed.gif\">";
				}
				else if (rsRow["hiddenErrorText"].sValue.bIsNotNullOrEmpty())
				{
					rsRow["State"].Value = "<img SRC=\"../../images/stock/position_error.gif\">";
				}

				rsRow.MoveNext();
			}

			return rsRow;

		}

		/// <summary>
		/// Builds "Buchungshistorie von X bis Y" from the translated words and the parsed dates,
		/// using DateTime.ToString for the date text.
		/// </summary>
		public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			string sCaption = string.Empty;

			sCaption = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, string.Format("Buchungshistorie"));
			if (dorrador.Sys.Tools.DataTypeFunctions.gbDate(mdtBookingDateFrom))
			{
				sCaption += " " + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "von") + " " + mdtBookingDateFrom.ToString();
			}
			// Without a valid To date the caption shows today's date, but msGetClause then applies
			// no upper bound, so later bookings still appear.
			if (dorrador.Sys.Tools.DataTypeFunctions.gbDate(mdtBookingDateTo))
			{
				sCaption += " " + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "bis") + " " + mdtBookingDateTo.ToString();
			}
			else
			{
				sCaption += " " + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "bis") + " " + DateTime.Now.Date.ToString();
			}

			return sCaption;
		}

		/// <summary>
		/// Returns the same translated "no records" text whatever nInfoString asks for.
		/// </summary>
		public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
		}

		/// <summary>
		/// Reads the filter values from the XML parameter string. A date that fails gbDate leaves
		/// the field at whatever value it already had.
		/// </summary>
		void mGetUserInput(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			msAssetGroupName = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtAssetGroup");
			msAssetID = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtAssetID");
			msAssetBookingTypeID = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboAssetBookingTypeID");

			string sBookingDateFrom = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom");
			if (sBookingDateFrom.gbDate())
			{
				mdtBookingDateFrom = sBookingDateFrom.gdtCDate();
			}

			string sBookingDateTo = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo");
			if (sBookingDateTo.gbDate())
			{
				mdtBookingDateTo = sBookingDateTo.gdtCDate();
			}

		}

		/// <summary>
		/// Joins each active filter with gsClauseAnd. An asset ID takes precedence, so the group
		/// name is used only when no asset ID was given.
		/// </summary>
		string msGetClause()
		{
			string sClause = string.Empty;

			// The comparison is against string.Empty, so this relies on gsGetXMLText returning an
			// empty string rather than null for a missing element.
			if (msAssetID != string.Empty)
			{
				sClause = sClause.gsClauseAnd("b.AssetID=" + msAssetID.gsStr2Sql());
			}
			else if (msAssetGroupName != string.Empty)
			{
				sClause = sClause.gsClauseAnd("a.AssetGroupName=" + msAssetGroupName.gsStr2Sql());
			}

			if (msAssetBookingTypeID != string.Empty)
			{
				sClause = sClause.gsClauseAnd("b.BookingType=" + msAssetBookingTypeID.gsStr2Sql());
			}

			if (mdtBookingDateFrom.gbDate())
			{
				sClause = sClause.gsClauseAnd("b.BookingDate>=" + mdtBookingDateFrom.gsDate2Sql());
			}
			// The upper bound is exclusive at the day after To, so bookings at any time on the To
			// day are still included.
			if (mdtBookingDateTo.gbDate())
			{
				sClause = sClause.gsClauseAnd("b.BookingDate<" + mdtBookingDateTo.AddDays(1).gsDate2Sql());
			}

			return sClause;
		}

		/// <summary>
		/// Inner joins, so a booking whose type, asset or asset group row is missing does not
		/// appear in either the count or the body.
		/// </summary>
		string msGetTables()
		{
			System.Text.StringBuilder sbTables = new System.Text.StringBuilder();

			sbTables.Append("tdAssetBookings b INNER JOIN tdAssetBookingTypes t ON ");
			sbTables.Append("b.BookingType=t.TypeID ");
			sbTables.Append("INNER JOIN tdAssets a ON a.AssetID=b.AssetID ");
			sbTables.Append("INNER JOIN tdAssetGroups g ON g.AssetGroupName=a.AssetGroupName");

			return sbTables.ToString();
		}

		/// <summary>
		/// Maps the cboOrder choice to an ORDER BY text; an unknown or empty choice yields an empty
		/// string and the query is left unordered.
		/// </summary>
		string msGetOrder(string sParams)
		{
			string sOrder = string.Empty;
			string sSelOrder = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder");

			switch (sSelOrder)
			{
				case "BookingDateASC":
					sOrder = "b.BookingDate ASC, a.AssetDesc ";
					break;
				case "BookingDateDESC":
					sOrder = "b.BookingDate DESC, a.AssetDesc ";
					break;
				case "BookingType":
					sOrder = "t.BookingText, b.BookingDate";
					break;
			}

			return sOrder;
		}

		public AssetBookingLog()
			: base()
		{
		}
	}

	/// <summary>
	/// Extended log that computes a running book value per asset. It also supports an optional
	/// column pair for the original currency and prints debit and credit sums per asset as group
	/// footers.
	/// </summary>
	public class AssetBookingLogExt : dorrador.TalsaLor.Reporting.wfIRptInterface.IRptInterface
	{

		string msAssetGroupName;
		/// <summary>
		/// Asset and booking type filters are integers converted with glCInt; 0 means the filter is
		/// off.
		/// </summary>
		int mlAssetID;
		int mlAssetBookingTypeID;
		DateTime mdtBookingDateFrom;
		DateTime mdtBookingDateTo;
		int mlPageSize;
		/// <summary>
		/// Running book value keyed by asset ID. It is filled on the first row of each asset and
		/// overwritten after every booking row of that asset.
		/// </summary>
		System.Collections.Generic.Dictionary<int, decimal> mdictAssetValueDictionary = new System.Collections.Generic.Dictionary<int, decimal>();

		/// <summary>
		/// Same round-up page count as AssetBookingLog, but the clause here also applies the
		/// division filter.
		/// </summary>
		public int glGetRptPageCount(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			mGetUserInput(oClientInfo, sParams);
			mlPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			int lCount = dorrador.Sys.Data.DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo), msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lCount > 0)
			{
				return (((lCount - 1) / mlPageSize) + 1);
			}
			else
			{
				return 0;
			}
		}

		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptFooter(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter poRptFooter = null;
			return poRptFooter;
		}

		/// <summary>
		/// Builds one footer row per asset group. The item count matches the header columns: 9
		/// items, or 11 when chkShowOICurr adds the currency and amount pair.
		/// </summary>
		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptGroupFooter(Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			string sSql;
			string tables;
			string Clause;
			decimal AmountInternalDebit = 0m;
			decimal AmountInternalCredit = 0m;
			dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter rptFooter = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptFooter();
			// The first cell shows the To date, which mGetUserInput defaults to today, so it is
			// always set here.
			rptFooter.gAddItem(mdtBookingDateTo.gsFormatDate(), PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
			rptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			rptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			if (sParams.gsGetXMLText("chkShowOICurr").bIsNotNullOrEmpty())
			{
				rptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				rptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}
			// "Summe" and the internal currency unit line up under Belegnummer and Wkz., just
			// before the Soll and Haben columns.
			rptFooter.gAddItem(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			rptFooter.gAddItem(dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo), PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");

			sSql = "SUM(b.BookingAmountInternal-b.TaxAmountInternal) ";
			tables = msGetTables(oClientInfo);
			// Restricts the sum to this group's asset (vntGroupValue converted to int) and to
			// direction 1, the rows that keep their amount in Soll.
			Clause = msGetClause(oClientInfo, sParams, vntGroupValue.glCInt(), 1);
			dorrador.Sys.Data.Recordset rs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sSql, tables, Clause, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (!rs.EOF)
			{
				AmountInternalDebit = rs[0].cValue;
			}
			// A zero sum, including the case where no row was found, prints an empty cell instead
			// of 0.00.
			if (AmountInternalDebit != 0m)
			{
				rptFooter.gAddItem(AmountInternalDebit.gsFormatNumber(2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}
			else
			{
				rptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}

			// Same query for direction -1, whose rows keep their amount in Haben, giving the
			// credit total.
			Clause = msGetClause(oClientInfo, sParams, vntGroupValue.glCInt(), -1);
			rs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sSql, tables, Clause, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (!rs.EOF)
			{
				AmountInternalCredit = rs[0].cValue;
			}
			if (AmountInternalCredit != 0m)
			{
				rptFooter.gAddItem(AmountInternalCredit.gsFormatNumber(2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}
			else
			{
				rptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}

			// Two empty cells fill the Buchwert and Zustand columns.
			for (int Count = 0; Count <= 1; Count++)
			{
				rptFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}

			return rptFooter;
		}

		/// <summary>
		/// The Buchungstyp, Buchungstext and Belegnummer columns follow the date; the optional
		/// currency pair appears only when chkShowOICurr is non-empty, and it must match the field
		/// list in grsGetRptBody and the footer.
		/// </summary>
		public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader goGetRptHeader(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader oRptHeader = new dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader();
			oRptHeader.gAddItem("50", "Buchungsdatum", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("150", "Buchungstyp", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("150", "Buchungstext", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("70", "Belegnummer", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			if (sParams.gsGetXMLText("chkShowOICurr").bIsNotNullOrEmpty())
			{
				oRptHeader.gAddItem("30", "Wkz. Buchung", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
				oRptHeader.gAddItem("50", "Buchungsbetrag", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			}
			oRptHeader.gAddItem("30", "Wkz.", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gAddItem("50", "Soll", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oRptHeader.gAddItem("50", "Haben", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oRptHeader.gAddItem("50", "Buchwert", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oRptHeader.gAddItem("30", "Zustand", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "", PublicEnums.wfEnumHeaderDataType.wfHeaderTypeString);
			oRptHeader.gbTranslateDescriptions(oClientInfo);
			return oRptHeader;
		}

		/// <summary>
		/// Loads all matching rows, not one page, because each asset's running book value must pass
		/// through every earlier row before the requested page can show correct values.
		/// </summary>
		public dorrador.Sys.Data.Recordset grsGetRptBody(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
		{
			System.Text.StringBuilder sbFields = new System.Text.StringBuilder();
			decimal AssetValue;
			decimal DiffValue = 0m;
			// RptGroupPosition carries the asset ID, which is used below as the key of the value
			// dictionary.
			sbFields.Append("a.AssetID AS RptGroupPosition, b.AssetBookingID AS hiddenBookingID,");
			sbFields.Append("b.AssetBookingID AS EntityAssetBookings, b.BookingDate,");
			sbFields.Append("t.BookingText, b.BookingText,");
			sbFields.Append("b.DocumentNumber");
			if (sParams.gsGetXMLText("chkShowOICurr").bIsNotNullOrEmpty())
			{
				// Original-currency unit and net amount; present only when the checkbox is set,
				// the same condition the header uses.
				sbFields.Append(",b.CurrUnit, (b.BookingAmount-b.TaxAmount) AS BookingAmountNetto");
			}
			// InternalUnit and CurrentAssetValue start as empty strings and are filled in the loop
			// below.
			sbFields.Append(", '' AS InternalUnit, t.BookingDirection AS hiddenBookingDirection, ");
			sbFields.Append("(b.BookingAmountInternal-b.TaxAmountInternal) AS Soll, (b.BookingAmountInternal-b.TaxAmountInternal) AS Haben, '' AS CurrentAssetValue,");
			sbFields.Append("'' AS State, b.BookingPosID AS hiddenBookingPosID, b.ErrorText AS hiddenErrorText");

			string sTables = msGetTables(oClientInfo);
			string sClause = msGetClause(oClientInfo, sParams);
			// Rows of an asset must come in booking order for the running value to make sense; the
			// AssetNumber and AssetDesc choices sort by BookingDate within each asset.
			string sOrder = msGetOrder(oClientInfo, sParams);

			dorrador.Sys.Data.Recordset rsRow = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sbFields.ToString(), sTables, sClause, "", sOrder, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			string sLocalUnit = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);
			while (!rsRow.EOF)
			{
				// The first row of an asset asks gcGetCurrentAssetValue for the value at that
				// row's booking date; later rows reuse the dictionary entry.
				int lAssetID = rsRow["RptGroupPosition"].lValue;
				if (mdictAssetValueDictionary.ContainsKey(lAssetID))
				{
					AssetValue = mdictAssetValueDictionary[lAssetID];
				}
				else
				{
					AssetValue = dorrador.TalsaLor.Accounting.Assets.AssetFunctions.gcGetCurrentAssetValue(oClientInfo, lAssetID, rsRow["BookingDate"].dtValue, true);
					mdictAssetValueDictionary.Add(lAssetID, AssetValue);
				}

				// Direction -1 subtracts the Haben amount and direction 1 adds the Soll amount:
				// from 1000, a credit of 300 gives 700, and a later debit of 200 gives 900.
				if (rsRow["hiddenBookingDirection"].lValue == -1)
				{
					DiffValue = AssetValue - rsRow["Haben"].cValue;
					rsRow["Soll"].Value = null;
				}
				else if (rsRow["hiddenBookingDirection"].lValue == 1)
				{
					DiffValue = AssetValue + rsRow["Soll"].cValue;
					rsRow["Haben"].Value = null;
				}

				// A negative result is clamped to 0, and the clamped value is what carries on to
				// the asset's next row.
				if (DiffValue < 0)
				{
					DiffValue = 0m;
				}

				mdictAssetValueDictionary[lAssetID] = DiffValue;

				// The value is stored as formatted text with two decimals, which is why the column
				// was selected as an empty string.
				rsRow["CurrentAssetValue"].Value = DiffValue.gsFormatNumber(2);

				rsRow["InternalUnit"].Value = sLocalUnit;

				if (rsRow["hiddenBookingPosID"].lValue != 0)
				{
					rsRow["State"].Value = "<img SRC=\"../../images/stock/position_processed.gif\">";
				}
				else if (rsRow["hiddenErrorText"].sValue.bIsNotNullOrEmpty())
				{
					rsRow["State"].Value = "<img SRC=\"../../images/stock/position_error.gif\">";
				}

				rsRow.MoveNext();
			}

			// A page number of -1 returns the full recordset; any other number is sliced in
			// memory.
			if (lPage == -1)
			{
				return rsRow;
			}
			else
			{
				return mrsGetRecordsetPage(rsRow, lPage);
			}
		}

		/// <summary>
		/// Copies mlPageSize rows starting at (lPage-1)*mlPageSize: with page 3 and size 20 that is
		/// rows 40 to 59. It depends on glGetRptPageCount having set the page size first.
		/// </summary>
		dorrador.Sys.Data.Recordset mrsGetRecordsetPage(dorrador.Sys.Data.Recordset rsSource, int lPage)
		{
			return rsSource.grsCopyRecordset((lPage - 1) * mlPageSize, mlPageSize);
		}

		public string gsGetRptCaption(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			string sCaption = string.Empty;

			sCaption = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, string.Format("Buchungsverlauf"));
			return sCaption;
		}

		/// <summary>
		/// Group headers show "AssetDesc (AssetNumber)" from two lookups on tdAssets, keyed by
		/// RptGroupValue converted to int. Info strings other than the two handled cases return an
		/// empty string.
		/// </summary>
		public string gsGetRptInfoString(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			string sInfoString = string.Empty;

			switch (nInfoString)
			{
				case dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
					string sGroupValue = sParams.gsGetXMLText("RptGroupValue");
					sInfoString = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "AssetDesc", "tdAssets", "AssetID=" + sGroupValue.glCInt().ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					sInfoString += " (" + dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "AssetNumber", "tdAssets", "AssetID=" + sGroupValue.glCInt().ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + ")";
					break;
				case dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
					sInfoString = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
					break;
			}

			return sInfoString;
		}

		/// <summary>
		/// Same parsing as AssetBookingLog, except that IDs become ints and the asset ID is read
		/// from txtAsset.
		/// </summary>
		void mGetUserInput(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			msAssetGroupName = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtAssetGroup");
			mlAssetID = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtAsset").glCInt();
			mlAssetBookingTypeID = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboAssetBookingTypeID").glCInt();

			string sBookingDateFrom = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom");
			if (sBookingDateFrom.gbDate())
			{
				mdtBookingDateFrom = sBookingDateFrom.gdtCDate();
			}

			string sBookingDateTo = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo");
			if (sBookingDateTo.gbDate())
			{
				mdtBookingDateTo = sBookingDateTo.gdtCDate();
			}

			// A missing To date becomes today. This keeps the footer date filled and caps the
			// clause at the end of today.
			if (mdtBookingDateTo == DateTime.MinValue)
			{
				mdtBookingDateTo = DateTime.Now.Date;
			}
		}

		/// <summary>
		/// The optional arguments let the group footer narrow the query to one asset and one
		/// booking direction. When they are left at 0, the fields decide the asset or group filter,
		/// as the body query does.
		/// </summary>
		string msGetClause(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams, int lAssetID = 0, int lBookingDirection = 0)
		{
			string sClause = string.Empty;

			// An explicit asset ID overrides both the user's asset filter and the group filter.
			if (lAssetID != 0)
			{
				sClause = sClause.gsClauseAnd("b.AssetID=" + lAssetID.ToString());
			}
			else if (mlAssetID != 0)
			{
				sClause = sClause.gsClauseAnd("b.AssetID=" + mlAssetID.ToString());
			}
			else if (msAssetGroupName != string.Empty)
			{
				sClause = sClause.gsClauseAnd("a.AssetGroupName=" + msAssetGroupName.gsStr2Sql());
			}

			if (mlAssetBookingTypeID != 0)
			{
				sClause = sClause.gsClauseAnd("b.BookingType=" + mlAssetBookingTypeID.ToString());
			}

			if (mdtBookingDateFrom.gbDate())
			{
				sClause = sClause.gsClauseAnd("b.BookingDate>=" + mdtBookingDateFrom.gsDate2Sql());
			}
			if (mdtBookingDateTo.gbDate())
			{
				sClause = sClause.gsClauseAnd("b.BookingDate<" + mdtBookingDateTo.AddDays(1).gsDate2Sql());
			}

			if (lBookingDirection != 0)
			{
				sClause = sClause.gsClauseAnd("t.BookingDirection=" + lBookingDirection.ToString());
			}

			// Unless chkAllDivisions is set, rows are limited to the division of the current
			// client.
			if (sParams.gsGetXMLText("chkAllDivisions").bIsNullOrEmpty())
			{
				sClause = sClause.gsClauseAnd("DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
			}

			return sClause;
		}

		/// <summary>
		/// $1 is a placeholder in the order templates, replaced by DESC or ASC depending on
		/// chkDescending. An empty template stays empty, so no sort order is applied.
		/// </summary>
		string msGetOrder(dorrador.Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			string sOrder;
			string sSelOrder = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder");

			switch (sSelOrder)
			{
				case "AssetNumber":
					sOrder = "a.AssetNumber $1, b.BookingDate ";
					break;
				case "AssetDesc":
					sOrder = "a.AssetDesc $1, b.BookingDate ";
					break;

				default:

					sOrder = string.Empty;

					break;
			}

			bool bOrderDesc = (sParams.gsGetXMLText("chkDescending") != string.Empty);
			if (bOrderDesc)
			{
				sOrder = sOrder.Replace("$1", "DESC");
			}
			else
			{
				sOrder = sOrder.Replace("$1", "ASC");
			}

			return sOrder;
		}

		/// <summary>
		/// Same joins as AssetBookingLog; the client info argument is not used.
		/// </summary>
		string msGetTables(dorrador.Sys.Data.ClientInfo oClientInfo)
		{
			System.Text.StringBuilder sbTables = new System.Text.StringBuilder("tdAssetBookings b ");

			sbTables.Append("INNER JOIN tdAssetBookingTypes t ON b.BookingType=t.TypeID ");
			sbTables.Append("INNER JOIN tdAssets a ON a.AssetID=b.AssetID ");
			sbTables.Append("INNER JOIN tdAssetGroups g ON g.AssetGroupName=a.AssetGroupName");

			return sbTables.ToString();
		}

		public AssetBookingLogExt()
			: base()
		{
		}
	}

}
