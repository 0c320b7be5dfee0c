/*
 * Builds a paged report of the bookings on one impersonal account over a date range inside a
 * single period year, with an opening-balance row, a running balance and a totals footer.
 * glGetRptPageCount is the only member that sets the account ID, the division flag and the page
 * size, so every other member sees the values left by its last call. mrsCreateBodyRecordset stores
 * the balance brought forward in mcSaldo, and the footer adds whatever mcSaldo holds at that
 * moment. Both the body and the footer filter rows through msGetClause, so they always cover the
 * same bookings.
 */
using System;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.TalsaLor.Accounting.Main;

namespace dorrador.TalsaLor.Reporting.Accounting
{
	public class AccountSheetPeriod : IRptInterface
	{
		/// <summary>
		/// Balance of the account up to the day before txtDateFrom, set by mrsCreateBodyRecordset;
		/// it stays 0 until a body has been built.
		/// </summary>
		private decimal mcSaldo = default(decimal);
		/// <summary>
		/// Taken from txtAccountID in glGetRptPageCount; 0 means no valid account and makes both
		/// msGetClause overloads return the always-false "1=2".
		/// </summary>
		private int mlAccountID;
		/// <summary>
		/// True when chkAllDivisions is empty; it limits the balance, the filter and the caption to
		/// the client's current division.
		/// </summary>
		private bool mbDivision;
		/// <summary>
		/// Set in glGetRptPageCount and used by mrsGetRecordsetPage to slice the body; it is 0
		/// before the first page count.
		/// </summary>
		private int mlPageSize = default(int);
		
		/// <summary>
		/// The caption joins the account's description, a "&lt;BR&gt;", the from/to dates (each
		/// only if it parses as a date) and a division line; the break is added even when neither
		/// date is valid.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string sCaption = null;
			sCaption = Dictionary.gsTranslate(oClientInfo, "Kassenbuch für Sachkonto") + " " + Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", mlAccountID, wfEnumEntityDescType.wfEntityDescTypeIndexField2);
			string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			sCaption = sCaption + "<BR>";
			if (DataTypeFunctions.gbDate(sDateFrom))
				sCaption = sCaption + Dictionary.gsTranslate(oClientInfo, "von") + " " + sDateFrom;
			if (DataTypeFunctions.gbDate(sDateTo))
				sCaption = sCaption + " " + Dictionary.gsTranslate(oClientInfo, "bis") + " " + sDateTo;
			if (mbDivision)
				sCaption = sCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + Entities.gsGetEntityDesc(oClientInfo, "Divisions", oClientInfo.oClientProperties.lDivisionNr, wfEnumEntityDescType.wfEntityDescTypeRecordIndex);
			else
				sCaption = sCaption + "<BR>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");
			return sCaption;
		}
		
		/// <summary>
		/// Repeats the checks of glGetRptPageCount but does not read the account ID itself, so it
		/// tests mlAccountID as last set there; nInfoString is not consulted.
		/// </summary>
		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			if (mlAccountID == 0)
				return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Sachkonto an.");
			else if (!mbOneYear(oClientInfo, sParams))
				return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie Daten an, die sich innerhalb eines Geschäftsjahres befinden.");
			else
				return string.Empty;
		}
        /// <summary>
        /// Defines 14 columns; "*" gives the booking text the remaining width, and the German
        /// captions are translated by gbTranslateDescriptions.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
            clsRptHeader oRptHeader = new clsRptHeader();
			
			oRptHeader.gAddItem("70", "Datum",       wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft,   "",         512);
			oRptHeader.gAddItem("70", "Belegdatum",  wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("40", "Nr.",         wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oRptHeader.gAddItem("50", "Bu.Nr.",         wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oRptHeader.gAddItem("100", "Belegnr.",          wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("100", "Belegnr.2",          wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oRptHeader.gAddItem("*",   "Buchungstext", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oRptHeader.gAddItem("80",  "Gegenkonto",   wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oRptHeader.gAddItem("300", "Bezeichnung",  wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
			oRptHeader.gAddItem("60", "Einnahme",  wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("60", "Ausgabe",  wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("60", "Saldo",  wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 516);
			oRptHeader.gAddItem("60", "Lfd. Saldo",  wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oRptHeader.gAddItem("30", "Dok.",wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsCenter, "DocFlag", 512);
			oRptHeader.gbTranslateDescriptions(oClientInfo, "", "*");
			
			return oRptHeader;
		}
        /// <summary>
        /// The whole body recordset is rebuilt on every call, and one page is then copied out of
        /// it; page -1 returns it uncut.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset rsBody = mrsCreateBodyRecordset(oClientInfo, sParams);
			if (lPage == - 1)
				// exporting all rows
				return rsBody;
			else
				return mrsGetRecordsetPage(rsBody, lPage);
		}
		
		private Recordset mrsGetRecordsetPage(Recordset rsSource, int lPage)
		{
			// Pages are 1-based: with mlPageSize 50, page 3 copies 50 rows starting at offset 100.
			return DataTools.grsCopyRecordset(rsSource, ((lPage - 1) * mlPageSize), mlPageSize);
		}
		
		
		public Recordset mrsCreateBodyRecordset(ClientInfo oClientInfo, string sParams)
		{
			string sFields = null;
			string sFrom = "tdBookingJournalPos j";
			string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			int lDivisionNr = 0;
			if (mbDivision)
				lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
			string sContraEntity = string.Empty;
			// The opening balance is taken at the end of the day before the start date, for the
			// division filter chosen by mbDivision (0 when all divisions are shown).
			mcSaldo = Balance.gcGetAccountBalance(oClientInfo, mlAccountID,  wfEnumAccountTypes.wfEnumAccountTypeImpersonal, lDivisionNr, DataTypeFunctions.gdtCDate(sDateFrom).AddDays(-1), ref sContraEntity);
			string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
			// sOrder is later appended to the SQL as raw text, so only word characters, dots,
			// commas and spaces are accepted; anything else drops the ordering entirely.
			if (!System.Text.RegularExpressions.Regex.IsMatch(sOrder, @"^[\w\.\, ]*$"))
				sOrder = string.Empty;
			// The first SELECT makes a synthetic opening-balance row whose text and both balance
			// columns are bound parameters; it must keep the same 17 columns as the booking SELECT
			// for UNION ALL to work.
			System.Text.StringBuilder sbBuilder = new System.Text.StringBuilder("SELECT NULL AS BookingDate, NULL AS DocumentDate, NULL AS Number,NULL AS EntityBookingSessionPos,NULL,NULL,NULL,@BookingText");
			sbBuilder.Append(",NULL AS Entity_HiddenContraEntity,NULL,NULL,NULL AS HiddenContraEntity,NULL,NULL,@Saldo,@Saldo,NULL AS DocFlag UNION ALL ");
			// Number ranks rows by PosID and is reversed when the chosen ordering contains DESC,
			// so the numbering follows the display direction.
			sFields = "j.BookingDate,j.DocumentDate, rank() OVER (ORDER BY PosID";
			
			if (sOrder.Contains("DESC"))
			{
				sFields += " DESC";
			}
			// Contra number, description and entity name come from three CASE expressions on
			// ContraAccountType. Column 14 is each row's own change (carry + debit − credit, nulls
			// as 0). Column 15 starts as 0 and receives the running balance in the loop below.
			sFields += ") AS Number,j.SessionPosID AS EntityBookingSessionPos,j.SessionPosID,j.DocumentNumber,j.DocumentNumber2,j.BookingText,j.ContraAccountID AS Entity_HiddenContraEntity,CASE j.ContraAccountType " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeImpersonal).ToString() + " THEN i.AccountNumber " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeDebitor).ToString() + " THEN c.CustomerNumber " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeCreditor).ToString() + " THEN s.SupplierNumber END AS ContraNumber " + ", CASE j.ContraAccountType " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeImpersonal).ToString() + " THEN i.AccountDesc " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeDebitor).ToString() + " THEN a1.Matchcode " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeCreditor).ToString() + " THEN a2.Matchcode END AS ContraDesc " + ", CASE j.ContraAccountType " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeImpersonal).ToString() + " THEN 'ImpersonalAccounts' " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeDebitor).ToString() + " THEN 'Customers' " + " WHEN " + ((int) wfEnumAccountTypes.wfEnumAccountTypeCreditor).ToString() + " THEN 'Suppliers' END AS HiddenContraEntity " + ", j.DebitAmountInternal, j.CreditAmountInternal" + ",(ISNULL(j.BalanceCarryInternal,0) + ISNULL(j.DebitAmountInternal,0) - ISNULL(j.CreditAmountInternal,0)),0";
			string sRpt = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");
			// The document-flag subquery is only added when the report settings show the "Dok."
			// column; otherwise a NULL keeps the column count.
			if (ReportingTools.gbSettingShowCol(oClientInfo, sRpt, "Dok.", true))
			{
				sFields += ",(SELECT TOP 1 'x' FROM tdDocumentReferences dr WHERE dr.ReferenceID=j.SessionPosID AND dr.TypeID=45) AS DocFlag";
			}
			else
			{
				sFields += ",NULL AS DocFlag";
			}
			// The joins test contra types with the literals 1, 2 and 3, while the CASE expressions
			// use the enum values; the two must stay equal or the contra columns come back empty.
			sFrom += " LEFT JOIN tdImpersonalAccounts i on j.ContraAccountType=1 AND j.ContraAccountID=i.AccountID" + " LEFT JOIN tdCustomers c on j.ContraAccountType=2 AND j.ContraAccountID=c.CustomerID" + " LEFT JOIN tdSuppliers s on j.ContraAccountType=3 AND j.ContraAccountID=s.SupplierID" + " LEFT JOIN tdAddresses a1 ON c.AddressID=a1.AddressID" + " LEFT JOIN tdAddresses a2 ON s.AddressID=a2.AddressID";
			
			sbBuilder.Append("SELECT ");
			sbBuilder.Append(sFields);
			sbBuilder.Append(" FROM ");
			sbBuilder.Append(sFrom);
			sbBuilder.Append(" WHERE ");
			// With a "1=2" clause only the opening-balance row is returned.
			sbBuilder.Append(msGetClause(oClientInfo, sParams));
			// ORDER BY applies to the combined UNION ALL result, so the opening row, with its NULL
			// date, is sorted along with the bookings rather than pinned first.
			if (!string.IsNullOrEmpty(sOrder))
			{
				sbBuilder.Append(" ORDER BY ");
				sbBuilder.Append(sOrder);
			}

            int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            QueryParams oQueryParams = new QueryParams("BookingText", Dictionary.gsTranslate(oClientInfo, "Saldo des Kontos aus der Vorperiode"));
			oQueryParams.AddParamCurr("Saldo", mcSaldo);
            Recordset rsBody = DataMethods.grsGetDBRecordsetDirectPQ(oClientInfo, sbBuilder.ToString(), oQueryParams, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			decimal cSaldoDebit = default(decimal);
			// Accumulates column 14 into column 15 in recordset order. Example: opening row 100,
			// then a booking with debit 50 and credit 0 gives running values 100 and 150. The
			// opening balance is only included from the start if that row comes first.
			while (!rsBody.EOF)
			{
				cSaldoDebit += rsBody[14].cValue;
				rsBody[15].Value = cSaldoDebit;
				rsBody.MoveNext();
			}
			return rsBody;
		}
		
        /// <summary>
        /// Eight blank cells and "Summe" sit under the columns before Einnahme, then come four
        /// amount cells and one blank for Dok., which gives 14 cells to match the header.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
            clsRptFooter oRptFooter = new clsRptFooter();
			
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			
			string sSQLFields = "SUM(DebitAmountInternal),SUM(CreditAmountInternal),SUM(BalanceCarryInternal)";
            // Totals use the same WHERE as the body but without the contra joins, which add no
            // filtering.
            Recordset rsTotals = DataMethods.grsGetDBRecordset(oClientInfo, sSQLFields, "tdBookingJournalPos j", msGetClause(oClientInfo, sParams), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// When no totals row comes back, four empty cells keep the footer at 14 cells.
			if (rsTotals.EOF)
			{
				oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem(string.Empty, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}
			else
			{
				string sCurr = Currencies.gsCurrUnitInternal(oClientInfo, -1);
				oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rsTotals[0].cValue, sCurr, -1), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo, rsTotals[1].cValue, sCurr, -1), wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				// Closing balance = carry + debit − credit + mcSaldo. Example: carry 0, debit 300,
				// credit 120, opening 100 gives 280, shown under both Saldo and Lfd. Saldo.
				string sTotalCarryOver = Currencies.gsCurrFormat(oClientInfo, rsTotals[2].cValue + rsTotals[0].cValue - rsTotals[1].cValue + mcSaldo, sCurr, -1);
				oRptFooter.gAddItem(sTotalCarryOver, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem(sTotalCarryOver, wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}
			oRptFooter.gAddItem("", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			
			return oRptFooter;
		}
		
        /// <summary>
        /// Must run before the other members, because only here are mlAccountID, mbDivision and
        /// mlPageSize set from sParams; on invalid input it returns 0 pages together with an
        /// explanatory text.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			mlAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAccountID", ""));
			if (mlAccountID == 0)
			{
				sInfoText = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Sachkonto an.");
				return 0;
			}
			else if (!mbOneYear(oClientInfo, sParams))
			{
				sInfoText = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie Daten an, die sich innerhalb eines Geschäftsjahres befinden.");
				return 0;
			}
			else
			{
				// mbDivision is only refreshed once both checks pass, so after a failed check it
				// keeps its previous value.
				mbDivision = string.IsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", ""));
				// The +1 counts the synthetic opening-balance row. Example: 120 bookings give 121
				// rows, and with a page size of 50 that is (120 / 50) + 1 = 3 pages.
				int lCount = DataMethods.glGetDBCount(oClientInfo, "tdBookingJournalPos j", msGetClause(oClientInfo, sParams), "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + 1;
				if (lCount > 0)
				{
                    mlPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
					return ((lCount - 1) / mlPageSize) + 1;
				}
				else
					return 0;
			}
		}
        /// <summary>
        /// The report has no grouping, so there is no group footer.
        /// </summary>
        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}
		
		/// <summary>
		/// Filters journal positions of the impersonal account with both dates inclusive, an
		/// optional division limit and an exclusion of year-close carry positions.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			if (mlAccountID == 0)
				return "1=2";
			string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			// The clause only fails when both dates are invalid; if just one parses, the other
			// still goes through gdtCDate.
			if (!DataTypeFunctions.gbDate(sDateFrom) && !DataTypeFunctions.gbDate(sDateTo))
				return "1=2";
			DateTime dtDateFrom = DataTypeFunctions.gdtCDate(sDateFrom);
			DateTime dtDateTo = DataTypeFunctions.gdtCDate(sDateTo);
			string sClause = "j.AccountType=" + ((int) wfEnumAccountTypes.wfEnumAccountTypeImpersonal).ToString() + " AND j.AccountID=" + mlAccountID.ToString();
			sClause = sClause + " AND j.BookingDate>=" + Extensions.gs2Sql(dtDateFrom);
			sClause = sClause + " AND j.BookingDate<=" + Extensions.gs2Sql(dtDateTo);
			if (mbDivision)
				sClause = sClause + " AND j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;
			//' Kassenbuch für externe Erfolgsbuchungen im Abschlussjahr n.i.O.
			int lYear = dtDateFrom.Year - 1;
			// The excluded positions belong to year-close sessions for the year before the start
			// date, and they match on the client's division even when all divisions are shown.
			sClause = sClause + " AND NOT EXISTS(SELECT p.PosID FROM tdBookingSessionPos p INNER JOIN tdYearsCloseSessions s ON p.SessionID=s.SessionID AND j.SessionPosID=p.PosID AND p.BalanceCarry=-1 WHERE s.YearNumber=" + lYear.ToString() + " AND s.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr + ")";
			
			return sClause;
		}
		
		/// <summary>
		/// Selects the account's bookings before dtBookingDate, from the first period of that
		/// date's period year onward, with the division limit when mbDivision is set.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, DateTime dtBookingDate)
		{
			if (mlAccountID == 0)
				return "1=2";
			int lPeriod = Period.glDate2Period(oClientInfo, dtBookingDate);
			string sClause = "j.AccountType=" + ((int) wfEnumAccountTypes.wfEnumAccountTypeImpersonal).ToString() + " AND j.AccountID=" + mlAccountID.ToString();
			// The start period is lPeriod / 1000 with "001" appended: for example 123045 gives 123
			// and then 123001.
			sClause = sClause + " AND j.BookingDate<" + Extensions.gs2Sql(dtBookingDate) + " AND j.BookingPeriod>=" + DataTypeFunctions.glCInt(((int) lPeriod / 1000) + "001");
			if (mbDivision)
				sClause = sClause + " AND j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;
			return sClause;
		}

		/// <summary>
		/// Treats the range as one year when both dates map to periods with the same value of
		/// period / 1000; it is false when neither date is valid.
		/// </summary>
		private bool mbOneYear(ClientInfo oClientInfo, string sParams)
		{
			string sDateFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			string sDateTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			if (!DataTypeFunctions.gbDate(sDateFrom) && !DataTypeFunctions.gbDate(sDateTo))
				return false;
			int lPeriodFrom = Period.glDate2Period(oClientInfo, DataTypeFunctions.gdtCDate(sDateFrom));
			int lPeriodTo = Period.glDate2Period(oClientInfo, DataTypeFunctions.gdtCDate(sDateTo));
			if (DataTypeFunctions.glCInt((int) (lPeriodFrom / 1000)) != DataTypeFunctions.glCInt((int) (lPeriodTo / 1000)))
				return false;
			return true;
		}
	}
}
